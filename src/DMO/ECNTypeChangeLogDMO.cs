/*
 * Saves one ECN type change by sending the ECN number, user and the old and new types to a stored
 * procedure; nothing is read back.
 */
using Fab2ApprovalSystem.Models;
using Dapper;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;

namespace Fab2ApprovalSystem.DMO
{
    public static class ECNTypeChangeLogDMO
    {
        /// <summary>
        /// Each call has its own connection; Dapper opens and closes it around the Execute.
        /// </summary>
        public static void Add(ECNTypeChangeLog changeLog)
        {
            // The config file must define FabApprovalConnection, because a missing entry makes the
            // indexer return null and reading ConnectionString throws.
            IDbConnection db = new SqlConnection(ConfigurationManager.ConnectionStrings["FabApprovalConnection"].ConnectionString);
            var param = new DynamicParameters();
            param.Add("@ECNNumber", changeLog.ECNNumber);
            param.Add("@UserID", changeLog.UserID);
            param.Add("@ECNTypeFrom", changeLog.ECNTypeFrom);
            param.Add("@ECNTypeTo", changeLog.ECNTypeTo);


            // SQL Server binds these parameters by name, so each key above must match the
            // procedure's parameter names.
            db.Execute("ECNInsertECNTypeChangeLog", param, commandType: CommandType.StoredProcedure);

        }


    }
}
