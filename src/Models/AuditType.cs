/*
 * Pairs an audit type's integer ID with its display name.
 */
namespace Fab2ApprovalSystem.Models
{
    public class AuditType
    {
        public int AuditTypeID { get; set; }
        public string AuditTypeName { get; set; }
    }
}
