/*
 * Pairs a technology's integer ID with its display name.
 */
namespace Fab2ApprovalSystem.Models
{
    public class ECNTechnology
    {
        public int TechnologyID { get; set; }
        public string Technology { get; set; }
    }
}
