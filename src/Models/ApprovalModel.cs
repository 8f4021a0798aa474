/*
 * Carries approval data much like Approval, but adds role and sub-role names, approval type, a
 * back-link ID, document type and denial and delegation flags. Here IssueID, ItemStatus and Step
 * are nullable while the four dates are not, so an unset date holds DateTime.MinValue.
 */
using System;
using System.Web;

namespace Fab2ApprovalSystem.Models
{
    public class ApprovalModel
    {
        public int ApprovalID { get; set; }
        public int? IssueID { get; set; }
        public String RoleName { get; set; }
        public String SubRole { get; set; }
        public int UserID { get; set; }
        public int SubRoleID { get; set; }
        public int? ItemStatus { get; set; }
        public int? Step { get; set; }
        public DateTime NotifyDate { get; set; }
        public DateTime AssignedDate { get; set; }
        public DateTime RoleAssignedDate { get; set; }
        public DateTime CompletedDate { get; set; }
        public String Comments { get; set; }
        public byte? ApprovalType { get; set; }
        public Guid? BackToApprovalID { get; set; }
        public int DocumentTypeID { get; set; }
        public Boolean DisplayDeniedDocument { get; set; }
        public Boolean Delegated { get; set; }
    }
}
