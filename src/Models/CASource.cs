/*
 * Pairs a CASource integer ID with its display name.
 */
namespace Fab2ApprovalSystem.Models
{
    public class CASource
    {
        public int CASourceID { get; set; }
        public string CASourceName { get; set; }
    }
}
