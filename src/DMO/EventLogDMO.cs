using Dapper;
using Fab2ApprovalSystem.Models;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Web;

namespace Fab2ApprovalSystem.DMO
{
    /// <summary>
    /// Writes workflow audit entries through the InsertEventLogByDocument stored procedure; each
    /// call has its own connection.
    /// </summary>
    public static class EventLogDMO
    {
        public static void Add(WinEventLog eventLog)
        {
            IDbConnection db = new SqlConnection(ConfigurationManager.ConnectionStrings["FabApprovalConnection"].ConnectionString);
            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@IssueID", eventLog.IssueID);
            parameters.Add("@UserID", eventLog.UserID);

            parameters.Add("@DocumentType", eventLog.DocumentType);
            parameters.Add("@OperationType", eventLog.OperationType);
            parameters.Add("@Comments", eventLog.Comments);
            // Dapper opens the connection for this call and closes it again afterwards.
            db.Execute("InsertEventLogByDocument", parameters, null, null, System.Data.CommandType.StoredProcedure);
        }
    }
}
