using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Data.SqlClient;
using Dapper;

namespace Fab2ApprovalSystem.Tests
{
    /// <summary>
    /// Reads the database directly, to check what a job left there, and adds what a test needs.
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

        /// <summary>
        /// The first column of each row.
        /// </summary>
        public static List<string> Values(string sql, object parameters = null)
        {
            using (var db = new SqlConnection(ConfigurationManager.ConnectionStrings["FabApprovalConnection"].ConnectionString))
            {
                return db.Query<string>(sql, parameters).ToList();
            }
        }

        /// <summary>
        /// A new lot disposition of olivia's with a pending approval of the user at step 1.
        /// </summary>
        public static int LotDispositionPendingWith(int userID)
        {
            var lotDispo = new Models.LotDisposition { Title = "pending with " + userID, OriginatorID = 2 };
            new DMO.LotDispositionDMO().InsertLotDisposition(lotDispo);
            Scalar<int>("INSERT INTO Approval (IssueID, DocumentTypeID, Step, UserID, ItemStatus, AssignedDate) VALUES (@IssueID, 1, 1, @UserID, 0, GETDATE())",
                new { lotDispo.IssueID, UserID = userID });
            return lotDispo.IssueID;
        }
    }
}
