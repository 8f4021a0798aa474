/*
 * Calls UserAccountDMO and MiscDMO directly against the test database and checks their results:
 * the user list ordered by first name with delegate names, lookups that find active users only,
 * insert and delete by ID, ITAR access per user, and an SQL failure surfacing as SqlException. The
 * seeded users are looked up by login ID, so the tests depend on those rows.
 */
using System.Data.SqlClient;
using System.Linq;
using Fab2ApprovalSystem.DMO;
using Fab2ApprovalSystem.Models;
using Xunit;

namespace Fab2ApprovalSystem.Tests
{
    /// <summary>
    /// The users' data as the DMOs reach it, through SqlClient and the SQL Server stand-in.
    /// </summary>
    public class UserAccountTests
    {
        /// <summary>
        /// xUnit creates a new instance of the test class for each test, so each test gets its own
        /// DMO.
        /// </summary>
        private readonly UserAccountDMO dmo = new UserAccountDMO();

        private static LoginModel NewUser(string loginID)
        {
            return new LoginModel { LoginID = loginID, FirstName = "Test", LastName = loginID, Email = loginID + "@fab.example" };
        }

        [Fact]
        public void GetAllUsersNamesEachUserAndTheirDelegate()
        {
            var users = dmo.GetAllUsers().ToList();

            // Sorting by first name must leave the order unchanged, so GetAllUsers has to return
            // users already ordered by FirstName.
            Assert.Equal(users.OrderBy(u => u.FirstName).Select(u => u.UserID), users.Select(u => u.UserID));
            var gone = users.Single(u => u.LoginID == "gone");
            Assert.Equal("Gary Gone", gone.FullName);
            Assert.Equal("Adam Approver", gone.DelegatedToFullName);
            // A user without a delegate gets null, not an empty string.
            Assert.Null(users.Single(u => u.LoginID == "adam").DelegatedToFullName);
        }

        [Fact]
        public void GetUserFindsActiveUsersOnly()
        {
            var admin = dmo.GetUser("admin");

            Assert.Equal("Ada Admin", admin.FullName);
            Assert.True(admin.IsAdmin);
            Assert.False(dmo.GetUser("olivia").IsAdmin);
            // The login gone exists but is inactive, so GetUser returns null for it just as for an
            // unknown login.
            Assert.Null(dmo.GetUser("gone"));
            Assert.Null(dmo.GetUser("nobody"));
        }

        [Fact]
        public void InsertUserGetsItsNewIdAndDeleteUserRemovesIt()
        {
            var user = NewUser("inserted");

            dmo.InsertUser(user);

            // InsertUser writes the generated ID back into the model, and GetUserByID and
            // DeleteUser then use that ID.
            Assert.True(user.UserID > 0);
            Assert.Equal("Test inserted", dmo.GetUserByID(user.UserID).FullName);
            dmo.DeleteUser(user);
            Assert.Null(dmo.GetUserByID(user.UserID));
        }

        [Fact]
        public void ITARAccessComesFromTheSAMUsersOfTheLoginID()
        {
            Assert.True(dmo.GetITARAccess(dmo.GetUser("admin").UserID));
            Assert.False(dmo.GetITARAccess(dmo.GetUser("olivia").UserID));
            Assert.False(dmo.GetITARAccess(dmo.GetUser("beth").UserID));
        }

        [Fact]
        public void UserListGivesFullNamesAndIds()
        {
            var adam = MiscDMO.GetUserList().Single(u => u.FullName == "Adam Approver");

            Assert.Equal(dmo.GetUser("adam").UserID, adam.UserId);
        }

        [Fact]
        public void AnSqlErrorArrivesAsSqlException()
        {
            // A null LoginID makes the insert fail in the database, and that failure must arrive
            // as SqlException; the lookup afterwards shows the DMO still works.
            Assert.Throws<SqlException>(() => dmo.InsertUser(NewUser(null)));
            Assert.NotNull(dmo.GetUser("admin"));
        }
    }
}
