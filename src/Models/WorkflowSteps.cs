/*
 * Describes one step of a workflow: its number and name, the role it needs, whether rules apply,
 * an approval type code and a nullable reject flag.
 */
using System.Web;

namespace Fab2ApprovalSystem.Models
{
    /// <summary>
    /// Workflow steps
    /// </summary>
    public class WorkflowSteps
    {
        public int WorkflowStepID { get; set; }

        public int WorkflowID { get; set; }

        public int WorkflowStepNumber { get; set; }

        public string WorkFlowStepName { get; set; }

        public int RoleID { get; set; }

        public bool RulesApply { get; set; }

        public int ApprovalType { get; set; }

        public bool? AllowReject { get; set; }
    }
}
