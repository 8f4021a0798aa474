using System.Configuration;
using System.Data.SqlClient;
using Dapper;

namespace Fab2ApprovalSystem.Tests
{
    /// <summary>
    /// Reads the database directly, to check what a job left there.
    /// </summary>
    public static class Database
    {
        public static T Scalar<T>(string sql, object parameters = null)
        {
            using (var db = new SqlConnection(ConfigurationManager.ConnectionStrings["FabApprovalConnection"].ConnectionString))
            {
                return db.ExecuteScalar<T>(sql, parameters);
            }
        }
    }
}
