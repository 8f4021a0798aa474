/*
 * Pairs an audit finding category's integer ID with its display name.
 */
namespace Fab2ApprovalSystem.Models
{
    public class AuditFindingCategory
    {
        public int AuditFindingCategoryID { get; set; }
        public string AuditFindingCategoryName { get; set; }
    }
}
