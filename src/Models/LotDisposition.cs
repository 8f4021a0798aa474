/*
 * Holds one lot disposition issue with its dates, originator, reason, responsibility, scrap code,
 * step, lot, attachments, approvals, scrap lots and record-lock fields. The constructor gives each
 * list and each Lot or Attachment property a fresh empty value and stamps IssueDate, so a new
 * instance can be bound or filled without null checks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Fab2ApprovalSystem.Models
{
    [Serializable]
    public class LotDisposition
    {
        #region Constructor
        public LotDisposition()
        {
            DepartmentIDs = new List<int>();
            Lot = new Lot();
            DocumentAttachment = new Attachment();
            Attachments = new List<Attachment>();
            Approvals = new List<Approval>();
            ScrapLots = new List<ScrapLot>();
            // Uses DateTime.Now, so the value is local server time. Every new instance gets the
            // time it was built, including one a model binder creates before it fills in the
            // fields.
            IssueDate = DateTime.Now;
            // Starts at step 0; the type is byte, so the step can hold 0 to 255.
            CurrentStep = 0;
        }
        #endregion
        #region "Public Properties"
        [System.ComponentModel.DataAnnotations.Display(Name = "Issue Number")]
        public int IssueID { get; set; }

        public string Title { get; set; }

        public bool PERequired { get; set; }

        public string IssueDescription { get; set; }

        /// <summary>
        /// ReadOnly(true) marks the date as not editable for components that honor ComponentModel
        /// attributes; it does not stop code from setting it.
        /// </summary>
        [ReadOnly(true)]
        public DateTime? IssueDate { get; set; }

        public DateTime? SubmitedDate { get; set; }

        public DateTime? CloseDate { get; set; }

        public int OriginatorID { get; set; }

        public string OriginatorName { get; set; }

        public string ReasonForDisposition { get; set; }

        public int ResponsibilityID { get; set; }
        public int ResponsibilityIssueID { get; set; }

        public string SPNScrapCode { get; set; }

        public byte CurrentStep { get; set; }

        public Lot Lot { get; set; }

        public Attachment DocumentAttachment { get; set; }

        public List<int> DepartmentIDs { get; set; }

        public List<Attachment> Attachments { get; set; }

        public List<Approval> Approvals { get; set; }

        public List<ScrapLot> ScrapLots { get; set; }

        public int CANo { get; set; }
        [System.ComponentModel.DataAnnotations.Display(Name = "MRB Required")]
        public bool MRBRequired { get; set; }

        public int WorkFlowNumber { get; set; }
        [System.ComponentModel.DataAnnotations.Display(Name = "Dispositon By OCAP")]
        public bool DispositionByOCAP { get; set; }

        //for lock record functionality
        public bool RecordLockIndicator { get; set; }

        public int RecordLockedBy { get; set; }

        public string RecordLockByName { get; set; }

        public DateTime? RecordLockedDate { get; set; }

        public int LastUpdatedBy { get; set; }

        public DateTime? LastUpdateDate { get; set; }

        #endregion
    }
}
