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
        /// One connection object, created when the class is first used, is shared by every call;
        /// Dapper opens and closes it around each Execute when it starts closed.
        /// </summary>
        static IDbConnection db = new SqlConnection(ConfigurationManager.ConnectionStrings["FabApprovalConnection"].ConnectionString);


        public static void Add(ECNTypeChangeLog changeLog)
        {
            var param = new DynamicParameters();
            param.Add("@ECNNumber", changeLog.ECNNumber);
            param.Add("@UserID", changeLog.UserID);
            param.Add("@ECNTypeFrom", changeLog.ECNTypeFrom);
            param.Add("@ECNTypeTo", changeLog.ECNTypeTo);


            // The stored procedure receives exactly these four named parameters.
            db.Execute("ECNInsertECNTypeChangeLog", param, commandType: CommandType.StoredProcedure);

        }


    }
}
