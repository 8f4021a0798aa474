/*
 * Asks the SAM database whether a user is ITAR compliant. HasITARAccess returns the row count of
 * fnIsUserITARCompliant for that user.
 */
using Dapper;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Web;

namespace Fab2ApprovalSystem.DMO
{
    public class SAM_DMO
    {
        IDbConnection db = new SqlConnection(ConfigurationManager.ConnectionStrings["SAMDBConnectionString"].ConnectionString);

        public int HasITARAccess(string userID)
        {
            StringBuilder sb = new StringBuilder(@"SELECT COUNT(*) FROM dbo.fnIsUserITARCompliant(@UserID) ");

            // COUNT(*) always yields one row, so the result is that count.
            return db.Query<int>(sb.ToString(), new { @UserID = userID }).SingleOrDefault();
        }
    }
}
