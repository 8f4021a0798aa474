namespace Fab2ApprovalSystem.ViewModels
{
    /// <summary>
    /// A row of the Home document lists: any document type, told apart by DocumentType.
    /// </summary>
    public class IssuesViewModel
    {
        public int IssueID { get; set; }
        public string DocumentType { get; set; }
    }
}
