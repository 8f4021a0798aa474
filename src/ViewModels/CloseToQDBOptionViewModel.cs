/*
 * Pairs one close-to-QDB option's numeric ID with its display text.
 */
namespace Fab2ApprovalSystem.ViewModels
{
    public class CloseToQDBOptionViewModel
    {
        public int CloseToQDBOptionID { get; set; }
        public string CloseToQDBOption { get; set; }
    }
}
