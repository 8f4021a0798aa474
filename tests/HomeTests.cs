/*
 * Exercises the Home controller's pages and grid endpoints through signed-in Site sessions, and
 * checks grid rows, database rows and captured mail. Lists is the shared check: it reads a grid
 * and reports whether a row with the given DocumentType and IssueID is there. Tests therefore
 * assert presence before an action and absence after it. Some tests seed their own document
 * through Database or raw SQL. Others rely on seeded rows such as ECN 1, which is pending with
 * adam, and Parts Request 1 of olivia's.
 */
using System;
using System.Linq;
using System.Net;
using Xunit;

namespace Fab2ApprovalSystem.Tests
{
    /// <summary>
    /// The Home pages, signed in as the seeded users: adam and beth approve, olivia originates.
    /// </summary>
    public class HomeTests
    {
        /// <summary>
        /// User IDs of the seeded approvers, posted as form values by the delegation and
        /// out-of-office tests.
        /// </summary>
        private const int Adam = 3, Beth = 4;

        private static bool Lists(Site site, string path, string documentType, int issueID)
        {
            // Reads the grid with no filter arguments. The casts expect DocumentType as a string
            // and IssueID as an int in each row.
            return site.Rows(path).Any(r => (string)r["DocumentType"] == documentType && (int)r["IssueID"] == issueID);
        }

        [Fact]
        public void MyTasksListPendingApprovalsActionItemsAndPartsRequests()
        {
            using (var adam = Site.SignedIn("adam"))
            using (var olivia = Site.SignedIn("olivia"))
            {
                Assert.Equal(HttpStatusCode.OK, adam.Get("/Home/Index").StatusCode);
                Assert.Equal(HttpStatusCode.OK, adam.Get("/Home/MyTasks").StatusCode);
                // Seeded ECN 1 waits on adam, so it appears in his task list and not in olivia's.
                Assert.True(Lists(adam, "/Home/GetTaskList", "ECN", 1));
                Assert.False(Lists(olivia, "/Home/GetTaskList", "ECN", 1));
                // Single requires adam to have exactly one open action item, a ChangeControl one.
                Assert.Equal("ChangeControl", adam.Rows("/Home/GetMyOpenActionItems").Single()["DocumentType"]);
                Assert.Contains(olivia.Rows("/Home/GetMyPartsRequestsList"), r => (int)r["PRNumber"] == 1);
            }
        }

        [Fact]
        public void AllDocumentsListsEveryTypeAndKeepsItsFilter()
        {
            using (var site = Site.SignedIn("admin"))
            {
                Assert.Equal(HttpStatusCode.OK, site.Get("/Home/AllDocuments").StatusCode);
                // Every one of the eight document types must appear at least once among the
                // distinct types the admin's grid returns.
                var types = site.Rows("/Home/GetDocuments").Select(r => (string)r["DocumentType"]).Distinct().ToList();
                foreach (var type in new[] { "LotDisposition", "MRB", "ECN", "LotTraveler", "ChangeControl", "Audit", "CorrectiveAction", "PartsRequest" })
                {
                    Assert.Contains(type, types);
                }

                // The filter is saved as JSON text. LoadAllDocumentsFilter returns that text
                // JSON-encoded once more, so the body is a quoted string with escaped inner
                // quotes.
                site.Post("/Home/SaveAllDocumentsFilter", "data", "{\"text\":\"litho\"}");
                Assert.Equal("\"{\\\"text\\\":\\\"litho\\\"}\"", site.Text(site.Get("/Home/LoadAllDocumentsFilter")));
            }
        }

        [Fact]
        public void DeleteItemRemovesTheDocumentFromTheLists()
        {
            int issueID = Database.LotDispositionPendingWith(Beth);
            using (var beth = Site.SignedIn("beth"))
            using (var site = Site.SignedIn("admin"))
            {
                // beth is refused with any non-OK status, and the document is still listed. Only
                // the admin's request removes it from both grids.
                Assert.NotEqual(HttpStatusCode.OK, beth.Post("/Home/DeleteItem", "IssueID", issueID, "DocumentType", "LotDisposition").StatusCode);
                Assert.True(Lists(site, "/Home/GetDocuments", "LotDisposition", issueID));

                var response = site.Post("/Home/DeleteItem", "IssueID", issueID, "DocumentType", "LotDisposition");

                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                Assert.False(Lists(site, "/Home/GetDocuments", "LotDisposition", issueID));
                Assert.False(Lists(site, "/Home/GetLotDispositionList", "LotDisposition", issueID));
            }
        }

        [Fact]
        public void AnETECNDraftIsDeletedFromTheECNList()
        {
            // An E-TECN draft is inserted directly with originator 2, and GetECNList reports it
            // under the type "EECN". RETURNING hands back its new number.
            int etecn = Database.Scalar<int>("INSERT INTO ECN (Title, IssueDate, OriginatorID, IsEmergencyTECN) VALUES ('E-TECN draft', now(), 2, true) RETURNING ECNNumber");
            using (var site = Site.SignedIn("olivia"))
            {
                Assert.True(Lists(site, "/Home/GetECNList", "EECN", etecn));

                Assert.Equal(HttpStatusCode.OK, site.Post("/Home/DeleteItem", "IssueID", etecn, "DocumentType", "EECN").StatusCode);
                Assert.False(Lists(site, "/Home/GetECNList", "EECN", etecn));
            }
        }

        [Theory]
        [InlineData("MRBList", "GetMRBList", "IssueID")]
        [InlineData("ECNList", "GetECNList", "IssueID")]
        [InlineData("LotDispositionList", "GetLotDispositionList", "IssueID")]
        [InlineData("SpecialWorkRequestList", "GetWorkRequests", "IssueID")]
        [InlineData("AuditList", "GetAuditList", "AuditNo")]
        [InlineData("CorrectiveActionList", "GetCorrectiveActionList", "CANo")]
        [InlineData("ChangeControlList", "GetChangeControlList", "IssueID")]
        [InlineData("PartsRequestList", "GetPartsRequestList", "PRNumber")]
        [InlineData("ECN_TECN", "GetMyExpiringTECNs", "IssueID")]
        [InlineData("MyECNsTECNs", "GetECN_TECNsPendingApproval", "IssueID")]
        public void EachListShowsItsDocuments(string page, string grid, string number)
        {
            using (var site = Site.SignedIn("olivia"))
            {
                Assert.Equal(HttpStatusCode.OK, site.Get("/Home/" + page).StatusCode);
                Assert.NotEmpty(site.Rows("/Home/" + grid).Select(r => r[number]));
            }
        }

        [Fact]
        public void TheLotsOfAWorkRequestAreListedBySWRNumber()
        {
            using (var site = Site.SignedIn("olivia"))
            {
                Assert.Equal("L12345.1", site.Rows("/Home/GetLotList", "workRequestID", 1).Single()["LotNumber"]);
            }
        }

        [Fact]
        public void OnlyAPartsRequestOriginatorMayDeleteOne()
        {
            // The insert is followed by SELECT MAX(PRNumber), so Scalar returns the number just
            // created.
            int prNumber = Database.Scalar<int>("INSERT INTO PartsRequest (Title, OriginatorID) VALUES ('to delete', 2); SELECT MAX(PRNumber) FROM PartsRequest");
            using (var adam = Site.SignedIn("adam"))
            using (var olivia = Site.SignedIn("olivia"))
            {
                // adam, who is not the originator, gets 400 and the request stays listed. olivia's
                // delete succeeds and removes it.
                Assert.Equal(HttpStatusCode.BadRequest, adam.Post("/Home/DeletePR", "PRNumber", prNumber).StatusCode);
                Assert.Contains(olivia.Rows("/Home/GetPartsRequestList"), r => (int)r["PRNumber"] == prNumber);

                Assert.Equal(HttpStatusCode.OK, olivia.Post("/Home/DeletePR", "PRNumber", prNumber).StatusCode);
                Assert.DoesNotContain(olivia.Rows("/Home/GetPartsRequestList"), r => (int)r["PRNumber"] == prNumber);
            }
        }

        [Fact]
        public void OutOfOfficeMovesPendingApprovalsToTheDelegateAndBack()
        {
            string today = DateTime.Today.ToString("yyyy-MM-dd"), later = DateTime.Today.AddDays(3).ToString("yyyy-MM-dd");
            using (var adam = Site.SignedIn("adam"))
            using (var beth = Site.SignedIn("beth"))
            {
                // Delegating to oneself is answered "3", not the empty body that an accepted
                // delegation returns.
                Assert.Equal("3", adam.Text(adam.Post("/Home/SetOOOStatus", "delegatedTo", Adam, "startDate", today, "endDate", later)));

                // Delegating to beth moves adam's pending ECN 1 into beth's task list and marks
                // adam out of office on Index. ExpireOOOStatus moves the task back.
                Assert.Equal("", adam.Text(adam.Post("/Home/SetOOOStatus", "delegatedTo", Beth, "startDate", today, "endDate", later)));
                Assert.Empty(adam.Rows("/Home/GetTaskList"));
                Assert.True(Lists(beth, "/Home/GetTaskList", "ECN", 1));
                Assert.Contains("(out of office)", adam.Text(adam.Get("/Home/Index")));

                adam.Post("/Home/ExpireOOOStatus");
                Assert.True(Lists(adam, "/Home/GetTaskList", "ECN", 1));
                Assert.False(Lists(beth, "/Home/GetTaskList", "ECN", 1));
            }
        }

        [Fact]
        public void DelegatingADocumentsApprovalMovesItAndMailsTheDelegate()
        {
            int issueID = Database.LotDispositionPendingWith(Adam);
            var mail = new Mail();
            using (var adam = Site.SignedIn("adam"))
            using (var beth = Site.SignedIn("beth"))
            {
                // Delegation moves the lot-disposition task from adam to beth, mails beth a link
                // to its edit page, and writes exactly two EventLog rows for the issue.
                var response = adam.Post("/Home/DelegateDocumentApproval", "issueID", issueID, "delegateTo", Beth, "ecnTypeString", "LotDisposition", "title", "test");

                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                Assert.False(Lists(adam, "/Home/GetTaskList", "LotDisposition", issueID));
                Assert.True(Lists(beth, "/Home/GetTaskList", "LotDisposition", issueID));
                Assert.True(mail.SentTo("beth@fab.example", "/LotDisposition/Edit?issueID=" + issueID));
                Assert.Equal(2, Database.Scalar<int>("SELECT COUNT(*) FROM EventLog WHERE IssueID = @issueID AND DocumentType = 'LotDisposition'", new { issueID }));
            }
        }

        [Fact]
        public void AboutContactAndTheEditDemoPage()
        {
            using (var site = Site.SignedIn("olivia"))
            {
                Assert.Contains("Your application description page.", site.Text(site.Get("/Home/About")));
                Assert.Contains("Your contact page.", site.Text(site.Get("/Home/Contact")));

                // The demo Edit form redirects after the post, then renders the saved name and the
                // selected country.
                var saved = site.Post("/Home/Edit", "Name", "Edited name", "Countries", "France");

                Assert.Equal(HttpStatusCode.Redirect, saved.StatusCode);
                string edit = site.Text(site.Get("/Home/Edit"));
                Assert.Contains("value=\"Edited name\"", edit);
                Assert.Contains("<option selected=\"selected\">France</option>", edit);
            }
        }
    }
}
