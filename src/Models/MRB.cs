/*
 * Holds one MRB record: title, raised area and date, originator and owner, process and tool,
 * counts of affected lots, wafers and dies, issue dates, approver names, step and workflow number.
 * The constructor starts the four ID lists empty so callers can add to them at once, while strings
 * and nullable dates stay null. ApprovalStatus is a plain int, and ApprovalStatusString maps it to
 * text through GlobalVars.ApprovalOption.
 */
using System;
using System.Collections.Generic;
using Fab2ApprovalSystem.Misc;

namespace Fab2ApprovalSystem.Models
{
    [Serializable]
    public class MRB
    {

        #region Constructor
        public MRB()
        {
            PartGroupIDs = new List<int>();
            ModuleIDs = new List<int>();
            DispositionIDs = new List<int>();
            RiskAssessmentIDs = new List<int>();
        }
        #endregion

        #region Properties

        public int MRBNumber { get; set; }

        public string Title { get; set; }

        public int MRBRaisedAreaID { get; set; }

        public int OriginatorID { get; set; }

        public int Owner { get; set; }

        public int Module { get; set; }

        public DateTime? MRBRaisedDate { get; set; }

        public string Process { get; set; }

        public int ApprovalStatus { get; set; }   //  { PENDING, APPROVED,CLOSED }

        public string Tool { get; set; }

        public string ToolCSV { get; set; }

        public int NumberOfLotsAffected { get; set; }

        public int NumberOfWafersAffected { get; set; }

        public int NumberOfDiesAffected { get; set; }

        public DateTime? ApprovalDate { get; set; }

        public int CANo { get; set; }

        public string IssueDescription { get; set; }

        public DateTime? IssueDetectedDate { get; set; }

        public DateTime? IssueStartDate { get; set; }

        public DateTime? IssueEndDate { get; set; }

        public string OwnerName { get; set; }

        public List<int> PartGroupIDs { get; set; }

        public List<int> ModuleIDs { get; set; }

        public List<int> DispositionIDs { get; set; }

        public List<int> RiskAssessmentIDs { get; set; }

        public string Notes { get; set; }

        public string OwnerApprover { get; set; }

        public string MfgEngineeringAppover { get; set; }

        public string YEApprover { get; set; }

        public string PEApprover { get; set; }

        public string OtherApprovers { get; set; }

        public string QualityApprovers { get; set; }

        /// <summary>
        /// A byte, so the step holds 0 to 255 and starts at 0.
        /// </summary>
        public byte CurrentStep { get; set; }

        public string DetailsFolder { get; set; }

        public bool CustomerImpacted { get; set; }

        public int WorkFlowNumber { get; set; }

        #endregion

        public string ApprovalStatusString
        {
            get
            {
                // Only the Pending and Approved enum values get their own text. Every other int,
                // including values outside the enum such as 99, reads as CLOSED.
                switch (ApprovalStatus)
                {
                    case (int)GlobalVars.ApprovalOption.Pending: return "PENDING";
                    case (int)GlobalVars.ApprovalOption.Approved: return "APPROVED";
                    default: return "CLOSED";
                }
            }
        }
    }
}
