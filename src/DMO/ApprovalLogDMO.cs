/*
 * Records one approval log entry by passing the six ApprovalLog fields to the
 * InsertApprovalLogByDocument stored procedure. Each call builds its own connection rather than
 * sharing one, and Dapper opens it for the execution.
 */
using System.Data;
using System.Data.SqlClient;
using System.Configuration;
using Dapper;
using Fab2ApprovalSystem.Models;

namespace Fab2ApprovalSystem.DMO
{
    public static class ApprovalLogDMO
    {
        public static void Add(ApprovalLog appLog)
        {
            IDbConnection db = new SqlConnection(ConfigurationManager.ConnectionStrings["FabApprovalConnection"].ConnectionString);
            var param = new DynamicParameters();
            param.Add("@IssueID", appLog.IssueID);
            param.Add("@UserID", appLog.UserID);
            param.Add("@OperationType", appLog.OperationType);
            param.Add("@SubRoleID", appLog.SubRoleID);
            param.Add("@OperationLog", appLog.OperationLog);
            param.Add("@DocumentTypeID", appLog.DocumentTypeID);
            db.Execute("InsertApprovalLogByDocument", param,
                commandType: CommandType.StoredProcedure);
        }
    }

}
