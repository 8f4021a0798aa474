/*
 * Reads and changes sub-role data in SQL Server through Dapper, with every method sharing the one
 * connection each instance creates from the FabApprovalConnection string. GetSubRoles opens and
 * closes that connection itself, while the other methods pass it to Dapper as is. Add and delete
 * take user IDs as one '~'-separated string and run one statement per ID.
 */
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Configuration;
using Dapper;
using System.Linq;
using System.Text;
using Fab2ApprovalSystem.Models;

namespace Fab2ApprovalSystem.DMO
{
    public class AdminDMO
    {
        IDbConnection db = new SqlConnection(ConfigurationManager.ConnectionStrings["FabApprovalConnection"].ConnectionString);

        public List<Fab2ApprovalSystem.Models.Role> GetSubRoles()
        {
            StringBuilder sbQry = new StringBuilder();
            sbQry.Append("SELECT  R.RoleID, R.RoleName, SubRoleID, SubRoleCategoryItem, SR.RoleID, SR.Inactive ");
            sbQry.Append("FROM vSubRoles SR ");
            sbQry.Append("INNER JOIN Role R ON R.RoleID =  SR.RoleID ");
            sbQry.Append("ORDER BY R.RoleID, SubRoleCategoryItem ");
            db.Open();
            var lookup = new Dictionary<int, Fab2ApprovalSystem.Models.Role>();
            // Columns from SubRoleID onward map to the SubRole, so SR.RoleID and Inactive land on
            // the child; the lookup folds rows of one RoleID into one Role, relying on SubRoles
            // already being a list; e.g. role 5 with three sub-roles yields three rows that all
            // return the same object, and Distinct leaves one.
            var roles = db.Query<Fab2ApprovalSystem.Models.Role, Fab2ApprovalSystem.Models.SubRole, Fab2ApprovalSystem.Models.Role>(sbQry.ToString(),
                (parent, child) =>
                {
                    Role role;
                    if (!lookup.TryGetValue(parent.RoleID, out role))
                        lookup.Add(parent.RoleID, role = parent);
                    role.SubRoles.Add(child);
                    return role;
                }, splitOn: "SubRoleID").Distinct().ToList();
            db.Close();
            return roles;
        }

        public IEnumerable<LoginModel> GetAllUsersBySubRole(int subRole)
        {
            StringBuilder sbQry = new StringBuilder();
            sbQry.Append("SELECT FirstName + ' ' + LastName AS FullName , LoginID, FirstName, LastName, U.UserID,  SubRoleID ");
            sbQry.Append("FROM UserSubRole UR ");
            sbQry.Append("INNER JOIN Users U ON  UR.UserID = U.UserID ");
            sbQry.Append("WHERE UR.SubRoleID = " + subRole.ToString() + " ");
            sbQry.Append("ORDER BY FirstName");
            return db.Query<LoginModel>(sbQry.ToString()).ToList();
        }

        public void AddUserRoles(int subRole, string userids)
        {
            var param = new DynamicParameters();
            // "12~34" gives two rows, while an empty string or trailing '~' yields an empty ID.
            string[] users = userids.Split('~');

            string sql;
            for (int i = 0; i < users.Length; i++)
            {
                sql = "INSERT INTO UserSubRole (UserID, SubRoleID) VALUES (@UserID, @SubRoleID )";
                // Adding the same names again replaces the earlier values, so one parameter set
                // serves each pass; each statement runs on its own, so an error partway keeps the
                // rows already done.
                param.Add("@UserID", users[i]);
                param.Add("@SubRoleID", subRole);
                db.Execute(sql, param);
            }
        }

        public void DeleteUserRoles(int subRole, string userids)
        {
            var param = new DynamicParameters();
            string[] users = userids.Split('~');

            string sql;
            for (int i = 0; i < users.Length; i++)
            {
                sql = "DELETE FROM UserSubRole WHERE UserID = @UserID AND SubRoleID = @SubRoleID";
                param.Add("@UserID", users[i]);
                param.Add("@SubRoleID", subRole);
                db.Execute(sql, param);
            }
        }
    }

}
