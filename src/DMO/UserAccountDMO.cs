/*
 * Manages Users rows in the FabApprovalConnection database through Dapper and answers ITAR and
 * EC_AD_Users membership questions. Reads use inline SQL that prepends a computed FullName column.
 * Inserts go through the InsertUsers procedure, which returns the new UserID into the passed
 * model.
 */
using Dapper;
using Fab2ApprovalSystem.Models;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Web;

namespace Fab2ApprovalSystem.DMO
{
    public class UserAccountDMO
    {
        IDbConnection db = new SqlConnection(ConfigurationManager.ConnectionStrings["FabApprovalConnection"].ConnectionString);

        public IEnumerable<LoginModel> GetAllUsers()
        {
            StringBuilder sb = new StringBuilder();

            // The LEFT JOIN keeps users with no delegate, and for them DelegatedToFullName comes
            // back null.
            sb.Append("  SELECT U.FirstName + ' ' + U.LastName AS FullName, U.* , U1.FirstName + ' ' + U1.LastName AS DelegatedToFullName ");
            sb.Append("FROM Users U LEFT JOIN Users U1 ON U.DelegatedTo  = U1.UserID ");
            sb.Append("ORDER BY FirstName ");

            return db.Query<LoginModel>(sb.ToString()).ToList();
        }

        public LoginModel GetUser(string loginID)
        {

            // Matches active users only. Take(1) followed by SingleOrDefault returns the first
            // match or null, so duplicate login IDs do not throw.
            var result = db.Query<LoginModel>(
                "SELECT FirstName + ' ' + LastName AS FullName, * FROM Users WHERE LoginID = @loginID AND IsActive = 1 ", new { @loginID = loginID }).Take(1);

            return result.SingleOrDefault();
        }

        public LoginModel GetUserByID(int userID)
        {
            // Unlike GetUser, this has no IsActive filter, so inactive users are returned too.
            var result = db.Query<LoginModel>(
                "SELECT FirstName + ' ' + LastName AS FullName, * FROM Users WHERE UserID = @UserID ", new { UserID = userID }).Take(1);

            return result.SingleOrDefault();
        }

        internal void UpdateUser(LoginModel model)
        {
            // Every listed column is overwritten from the model, so null model fields become NULL
            // in the row.
            string sql = "UPDATE Users SET LoginID = @LoginID, FirstName = @FirstName, LastName = @LastName, Email =  @Email, IsAdmin = @IsAdmin WHERE UserID = @UserID";

            var p = new DynamicParameters();
            p.Add("@UserID", model.UserID);
            p.Add("@LoginID", model.LoginID);
            p.Add("@FirstName", model.FirstName);
            p.Add("@LastName", model.LastName);
            p.Add("@Email", model.Email);
            p.Add("@IsAdmin", model.IsAdmin);

            db.Execute(sql, p);
        }

        internal void DeleteUser(LoginModel model)
        {
            // Only model.UserID is used; the other fields are ignored.
            string sql = "DELETE Users WHERE UserID = @UserID";

            var p = new DynamicParameters();
            p.Add("@UserID", model.UserID);

            db.Execute(sql, p);
        }

        internal void InsertUser(LoginModel model)
        {
            var p = new DynamicParameters();
            // InputOutput lets the procedure return the new ID in the same parameter. The code
            // then copies it into model.UserID.
            p.Add("@UserID", model.UserID, DbType.Int32, ParameterDirection.InputOutput);
            p.Add("@LoginID", model.LoginID);
            p.Add("@FirstName", model.FirstName);
            p.Add("@LastName", model.LastName);
            p.Add("@Email", model.Email);
            p.Add("@IsAdmin", model.IsAdmin);
            db.Execute("InsertUsers", p, commandType: CommandType.StoredProcedure);
            model.UserID = p.Get<int>("@UserID");
        }
        internal void UpdateInsertITARAccess(string userID, string hasITARAccess)
        {
            var p = new DynamicParameters();
            p.Add("@UserID", userID);
            p.Add("@HasITARAccess", hasITARAccess);
            db.Execute("ITARAccessUpdateInsert", p, commandType: CommandType.StoredProcedure);

        }
        internal bool GetITARAccess(int userID)
        {
            var p = new DynamicParameters();
            p.Add("@UserID", userID);

            // The comma join with WHERE links SAMUsers.UserID to the user's LoginID, not to the
            // numeric UserID.
            var result = db.Query<string>("SELECT HasITARAccess FROM SAMUsers, Users WHERE Users.UserID = @UserID AND SAMUsers.UserID = Users.LoginID", p, null, commandType: CommandType.Text);
            // Returns true only if the first value is exactly "1". No row, null, or any other text
            // gives false.
            if (result != null && result.Count() > 0 && result.First() == "1")
            {
                return true; 
            }
            return false;
        }

        internal bool GetEC_AD_Users(string userID)
        {
            var p = new DynamicParameters();
            p.Add("@UserID", userID);

            var result = db.Query<string>("SELECT UserID FROM EC_AD_Users WHERE UserID = @UserID", p, null, commandType: CommandType.Text);
            // Any matching row counts as membership; the value itself is not checked.
            if (result != null && result.Count() > 0)
            {
                return true;
            }
            return false;
        }
    }
}
