/*
 * Holds one D7 preventive action row keyed by CANo, with its result, ECN and attachment link
 * texts, owners, dates and one attachment. Owner IDs are plain ints, so they read 0 when unset.
 */
using System;

namespace Fab2ApprovalSystem.Models
{
    public class D7PreventiveAction
    {
        public int ID { get; set; }
        public int CANo { get; set; }
        public string PreventiveAction { get; set; }
        public string Result { get; set; }
        public string ECNLinks { get; set; }
        public string AttachmentLinks { get; set; }
        public int ResponsibilityOwnerID { get; set; }
        public int CurrentResponsibilityOwnerID { get; set; }
        public string ResponsibilityOwnerName { get; set; }
        public DateTime? ECD { get; set; }
        public DateTime? ImplementedDate { get; set; }
        public CA_Attachment CA_Attachment { get; set; }
        public DateTime AssignedDate { get; set; }

        /// <summary>
        /// Creates the attachment up front, so a new row never has a null CA_Attachment.
        /// </summary>
        public D7PreventiveAction()
        {
            CA_Attachment = new CA_Attachment();
        }
    }
}
