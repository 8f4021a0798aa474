using System;

namespace Fab2ApprovalSystem.ViewModels
{
    /// <summary>
    /// A row of the Home list of the user's open action items: what is to be done, and the
    /// document it belongs to.
    /// </summary>
    public class OpenActionItemViewModel
    {
        public int IssueID { get; set; }
        public string DocumentType { get; set; }
        public string Title { get; set; }
        public string ActionItem { get; set; }
        public DateTime? DueDate { get; set; }
    }
}
