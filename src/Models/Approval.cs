/*
 * Carries one approval record: the issue, user and sub-role it belongs to, its status and step,
 * and nullable timestamps that stay null until set.
 */
using System;
using System.Web;

namespace Fab2ApprovalSystem.Models
{
    public class Approval
    {

        public int ApprovalID { get; set; }

        public int IssueID { get; set; }

        /// <summary>
        /// Private, so only code inside this class can read or set it.
        /// </summary>
        private string StateName { get; set; }

        public int UserID { get; set; }

        public int SubRoleID { get; set; }

        public int ItemStatus { get; set; }

        public int Step { get; set; }

        public DateTime? NotifyDate { get; set; }

        public DateTime? AssignedDate { get; set; }

        public DateTime? RoleAssignedDate { get; set; }

        public DateTime? CompleteDateTime { get; set; }

        public string UserComments { get; set; }
    }
}
