/*
 * Pairs a D5D6 improvement's integer ID with its display name.
 */
namespace Fab2ApprovalSystem.Models
{
    public class D5D6Improvement
    {
        public int D5D6ImprovementID { get; set; }
        public string D5D6ImprovementName { get; set; }
    }
}
