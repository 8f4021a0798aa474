/*
 * Holds one audit finding with its corrective action, result, owners, dates and one attachment.
 * Owner IDs and dates are nullable, so an unassigned or unfinished finding has no value in them.
 */
using System;

namespace Fab2ApprovalSystem.Models
{
    public class CAFindings
    {
        public int ID { get; set; }
        public int AuditNo { get; set; }
        public string CAFinding { get; set; }
        public string CorrectiveAction { get; set; }
        public string Result { get; set; }

        public string AttachmentLinks { get; set; }
        
        public int? CurrentResponsibilityOwnerID { get; set; }
        public int? ResponsibilityOwnerID { get; set; }
        public string ResponsibilityOwnerName { get; set; }
        public DateTime? ECD { get; set; }
        public DateTime? ImplementedDate { get; set; }
        public AuditReportAttachment Audit_Attachment { get; set; }
        public DateTime AssignedDate { get; set; }

        /// <summary>
        /// Creating Audit_Attachment here means a new finding always has an attachment object whose
        /// upload fields can be set straight away.
        /// </summary>
        public CAFindings()
        {
            Audit_Attachment = new AuditReportAttachment();
        }
    }
}
