/*
 * Inserts lot dispositions through the DMO and counts rows in the database to show that a header
 * and its department rows are saved together or not at all. Headers are found by title, which each
 * test keeps unique, since a failed insert leaves no IssueID to look up.
 */
using System.Data.SqlClient;
using Fab2ApprovalSystem.DMO;
using Fab2ApprovalSystem.Models;
using Xunit;

namespace Fab2ApprovalSystem.Tests
{
    /// <summary>
    /// A save that runs in a TransactionScope (here a new lot disposition with its departments)
    /// is kept whole, or not at all.
    /// </summary>
    public class TransactionTests
    {
        private static int CountByTitle(string title)
        {
            return Database.Scalar<int>("SELECT COUNT(*) FROM LotDisposition WHERE Title = @Title", new { Title = title });
        }

        [Fact]
        public void ACompletedScopeKeepsTheHeaderAndItsDepartments()
        {
            var lotDispo = new LotDisposition { Title = "scope kept", OriginatorID = 2 };
            lotDispo.DepartmentIDs.AddRange(new[] { 1, 3 });

            new LotDispositionDMO().InsertLotDisposition(lotDispo);

            Assert.Equal(1, CountByTitle("scope kept"));
            // InsertLotDisposition sets IssueID on the model passed in, which is how the
            // department rows are found: one per listed department, so two here.
            Assert.Equal(2, Database.Scalar<int>("SELECT COUNT(*) FROM LotDispositionDepartment WHERE IssueID = @IssueID", new { lotDispo.IssueID }));
        }

        [Fact]
        public void AFailureInsideTheScopeRollsTheHeaderBack()
        {
            var lotDispo = new LotDisposition { Title = "scope dropped", OriginatorID = 2 };
            lotDispo.DepartmentIDs.Add(999);

            // With department 999 listed the insert throws SqlException, and afterwards no header
            // with this title may remain.
            Assert.Throws<SqlException>(() => new LotDispositionDMO().InsertLotDisposition(lotDispo));

            Assert.Equal(0, CountByTitle("scope dropped"));
        }
    }
}
