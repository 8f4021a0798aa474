/*
 * Holds one D5/D6 corrective action row keyed by CANo, with its result, link texts, owners, dates,
 * improvement fields and one attachment.
 */
using System;

namespace Fab2ApprovalSystem.Models
{
    public class D5D6CorrectivetAction
    {
        public int ID { get; set; }
        public int CANo { get; set; }
        public string CorrectiveAction { get; set; }
        public string CARequired { get; set; }
        public string Result { get; set; }
        public string ECNLinks { get; set; }
        public string AttachmentLinks { get; set; }
        public int ResponsibilityOwnerID { get; set; }
        public int CurrentResponsibilityOwnerID { get; set; }
        public string ResponsibilityOwnerName { get; set; }
        public DateTime? ECD { get; set; }
        public DateTime? ImplementedDate { get; set; }
        public string ImprovementID { get; set; }
        public string Improvement { get; set; }
        public CA_Attachment CA_Attachment { get; set; }
        public DateTime AssignedDate { get; set; }

        /// <summary>
        /// Creating CA_Attachment here lets attachment fields be set on a new row without a null
        /// check. CorrectiveAction's constructor gets a non-null attachment through this.
        /// </summary>
        public D5D6CorrectivetAction()
        {
            CA_Attachment = new CA_Attachment();
        }
    }
}
