/*
 * Reads Parts Request workflow data from SQL Server through Dapper on one shared connection. One
 * method turns a database function's sub-role string into a quoted, parenthesized form; the other
 * fetches a single workflow step.
 */
using Dapper;
using Fab2ApprovalSystem.Models;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Web;

namespace Fab2ApprovalSystem.DMO
{
    public partial class WorkflowDMO
    {
        IDbConnection db = new SqlConnection(ConfigurationManager.ConnectionStrings["FabApprovalConnection"].ConnectionString);

        public string GetSubRolesForPartsRequestNextStep(int prNumber)
        {
            // A null result from the function still yields "('')" after wrapping.
            string roles = db.Query<string>("SELECT dbo.fnPartsRequestGetSubRolesForNextStep(@PRNumber)", new { PRNumber = prNumber }).First();

            //wrap roles in quotes and parenthesis
            roles = "('" + roles + "')";

            return roles;
        }

        public WorkflowSteps GetWorkflowStep(int docTypeID, int wfNumber, int stepNumber)
        {
            // Returns null when no step matches.
            return db.Query<WorkflowSteps>("SELECT s.* FROM WorkflowSteps s INNER JOIN Workflows w ON w.WorkflowID = s.WorkflowID WHERE w.DocumentTypeID = @docTypeID AND w.WorkFlowNumber = @wfNumber AND s.WorkflowStepNumber = @stepNumber", new { docTypeID, wfNumber, stepNumber }).FirstOrDefault();
        }
    }
}
