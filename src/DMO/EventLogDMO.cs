using Dapper;
using Fab2ApprovalSystem.Models;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Web;

namespace Fab2ApprovalSystem.DMO
{
    /// <summary>
    /// Writes workflow audit entries through the InsertEventLogByDocument stored procedure; every
    /// call shares the one connection held in a static field.
    /// </summary>
    public static class EventLogDMO
    {
        /// <summary>
        /// Read once when the class is first used, so a missing "FabApprovalConnection" entry fails
        /// then rather than on each call.
        /// </summary>
        private static IDbConnection db = new SqlConnection(ConfigurationManager.ConnectionStrings["FabApprovalConnection"].ConnectionString);
        public static void Add(WinEventLog eventLog)
        {
            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@IssueID", eventLog.IssueID);
            parameters.Add("@UserID", eventLog.UserID);

            parameters.Add("@DocumentType", eventLog.DocumentType);
            parameters.Add("@OperationType", eventLog.OperationType);
            parameters.Add("@Comments", eventLog.Comments);
            // Dapper opens the closed shared connection for this call and closes it again
            // afterwards.
            db.Execute("InsertEventLogByDocument", parameters, null, null, System.Data.CommandType.StoredProcedure);
        }
    }
}
