namespace Fab2ApprovalSystem.ViewModels
{
    /// <summary>
    /// The lots just added that already stand in other open documents, and those documents.
    /// </summary>
    public class IssueWithExistingLotsViewModel
    {
        public string LotList { get; set; }
        public string IssuesList { get; set; }
    }
}
