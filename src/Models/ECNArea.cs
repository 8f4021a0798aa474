/*
 * Pairs an area's integer ID with its display name.
 */
namespace Fab2ApprovalSystem.Models
{
    public class ECNArea
    {
        public int AreaID { get; set; }
        public string Area { get; set; }

    }
}
