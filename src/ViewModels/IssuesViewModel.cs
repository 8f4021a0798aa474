using System;

namespace Fab2ApprovalSystem.ViewModels
{
    /// <summary>
    /// A row of the Home document lists: any document type, told apart by DocumentType (the name
    /// of its GlobalVars.DocumentType).
    /// </summary>
    public class IssuesViewModel
    {
        public int IssueID { get; set; }
        /// <summary>The current revision of a special work request, whose IssueID is its SWR number.</summary>
        public int WorkRequestID { get; set; }
        public string DocumentType { get; set; }
        public string Title { get; set; }
        public string Originator { get; set; }
        public DateTime? IssueDate { get; set; }
        public DateTime? SubmitedDate { get; set; }
        public DateTime? CloseDate { get; set; }
        public DateTime? ExpirationDate { get; set; }
        public string Status { get; set; }
        public string PendingApprovers { get; set; }
    }
}
