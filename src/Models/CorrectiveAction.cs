/*
 * Holds a whole corrective action record as steps D0 to D8, most with a completed flag and date,
 * plus requestor, assignee, source, status, approval, workflow and record-lock fields. The D5/D6
 * and D7 entries travel as one nested D5D6CorrectivetAction and one D7PreventiveAction. Team
 * members, modules and risk assessment areas are carried as lists of IDs. The constructor creates
 * all five of these, so a new record never starts with a null list or nested object.
 */
using System;
using System.Collections.Generic;

namespace Fab2ApprovalSystem.Models
{
    public class CorrectiveAction
    {
        public int CANo { get; set; }
        public string CANoDisp { get; set; }
        public int AuditNo { get; set; }
        public int RequestorID { get; set; }
        public string RequestorName { get; set; }
        public string CATitle { get; set; }
        public bool D0Completed { get; set; }
        public DateTime? D0CompleteDate { get; set; }
        public bool TriggerApproval { get; set; }
        public DateTime? IssueDate { get; set; }
        public string CAType { get; set; }
        public bool IsCACompleted { get; set; }
        /// <summary>
        /// Unlike the nullable step dates, CACompletedDate is a plain DateTime, so a record that is
        /// not completed holds DateTime.MinValue rather than null.
        /// </summary>
        public DateTime CACompletedDate { get; set; }
        public int ApprovalStatus { get; set; }
        public int WorkFlowNumber { get; set; }
        /// <summary>
        /// Byte keeps CurrentStep between 0 and 255. Assigning an int needs an explicit cast, and
        /// in an unchecked context that cast wraps around, so 256 becomes 0.
        /// </summary>
        public Byte CurrentStep { get; set; }
        public int D1AssigneeID { get; set; }
        public int CurrentD1AssigneeID { get; set; }
        public string D1AssigneeName { get; set; }
        public int CASourceID { get; set; }
        public string CASource { get; set; }
        public int ModuleID { get; set; }
        public int Status { get; set; }
        public string StatusName { get; set; }
        public string Stage { get; set; }
        public int QAID { get; set; }
        public string PendingApprovers { get; set; }
        public string PendingAIOwners { get; set; }
        public string Tools { get; set; }
        public string RelatedMRB { get; set; }
        public int RelatedAudit { get; set; }
        public string D2ProblemDescription { get; set; }
        /// <summary>
        /// Selected risk assessment areas as IDs, kept alongside the free-text
        /// D3RiskAssessmentNotes. The list is empty, not null, on a new record.
        /// </summary>
        public List<int> RiskAssessmentAreaIDs { get; set; }

        public List<int> ModuleIDs { get; set; }
        public string D3RiskAssessmentNotes { get; set; }
        public bool D3Completed { get; set; }
        public DateTime? D3CompleteDate { get; set; }
        /// <summary>
        /// Root causes sit in four fixed string slots. A fifth cause has no field of its own and
        /// would have to be written into one of these strings.
        /// </summary>
        public string D4RootCause1 { get; set; }
        public string D4RootCause2 { get; set; }
        public string D4RootCause3 { get; set; }
        public string D4RootCause4 { get; set; }
        public DateTime? D4CompleteDate { get; set; }
        public bool D4Completed { get; set; }
        public DateTime? D5CompleteDate { get; set; }
        public bool D5Completed { get; set; }
        public DateTime? D6ValidatedDate { get; set; }
        public bool D6Validated { get; set; }
        public DateTime? D7CompleteDate { get; set; }
        public bool D7Completed { get; set; }
        public DateTime? D8DueDate { get; set; }
        public DateTime? D8CompletedDate { get; set; }
        public bool D8Completed { get; set; }
        public string D8TeamRecognition { get; set; }
        public string D8LessonsLearned { get; set; }
        public string TeamMembers { get; set; }
        public DateTime? ApprovedDate { get; set; }
        public bool RecordLockIndicator { get; set; }
        public int RecordLockedBy { get; set; }
        public bool RecordLocked { get; set; }
        public DateTime RecordLockedDate { get; set; }
        public DateTime LastUpdateDate { get; set; }
        public List<int> TeamMemberIDs { get; set; }
        public D5D6CorrectivetAction D5D6CorrectivetAction { get; set; }
        public D7PreventiveAction D7PreventiveAction { get; set; }
        public DateTime? ClosedDate { get; set; }
        /// <summary>
        /// Creating the nested D5D6CorrectivetAction and D7PreventiveAction here also runs their
        /// constructors, which create their CA_Attachment objects, so a new CorrectiveAction is
        /// non-null all the way down to the attachments.
        /// </summary>
        public CorrectiveAction()
        {
            TeamMemberIDs = new List<int>();
            ModuleIDs = new List<int>();
            RiskAssessmentAreaIDs = new List<int>();
            D5D6CorrectivetAction = new D5D6CorrectivetAction();
            D7PreventiveAction = new D7PreventiveAction();
        }
    }
}
