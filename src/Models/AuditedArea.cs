/*
 * Pairs an audited area's integer ID with its display name.
 */
namespace Fab2ApprovalSystem.Models
{
    public class AuditedArea
    {
        public int AuditedAreaID { get; set; }
        public string AuditedAreaName { get; set; }
    }
}
