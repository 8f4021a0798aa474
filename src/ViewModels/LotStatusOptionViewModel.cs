/*
 * Pairs one lot status option's numeric ID with its display text.
 */
namespace Fab2ApprovalSystem.ViewModels
{
    public class LotStatusOptionViewModel
    {
        public int LotStatusOptionID { get; set; }
        public string LotStatusOption { get; set; }
    }
}
