using System.Web;

namespace Fab2ApprovalSystem.Models
{
    /// <summary>
    /// Workflow steps
    /// </summary>
    public class WorkFlowSteps
    {
    }
}
