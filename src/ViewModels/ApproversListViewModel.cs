using Fab2ApprovalSystem.Models;

namespace Fab2ApprovalSystem.ViewModels
{
    /// <summary>
    /// An approval row of a document, as the approver list procedures return it, with the
    /// approver's name.
    /// </summary>
    public class ApproversListViewModel : ApprovalModel
    {
        public string FullName { get; set; }
    }
}
