/*
 * Pairs an ECN category's integer ID with its display name.
 */
namespace Fab2ApprovalSystem.Models
{
    public class ECNCategory
    {
        public int CategoryID { get; set; }
        public string CategoryName { get; set; }
    }
}
