/*
 * Drives the Lot Disposition pages over HTTP with signed-in sessions and checks the results both
 * through the pages' JSON and by reading the saved record straight from LotDispositionDMO. The
 * helpers chain: Create opens a new disposition and yields its ID, Submitted adds one lot and
 * submits it, and Pending and Summary read back a user's task list and the lot totals. Every test
 * starts from its own new disposition, so the tests share only the seeded users, lots and file
 * folders. In the routing tests, the step 1 approvals must all be given before the step 2 approver
 * sees the task.
 */
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using Fab2ApprovalSystem.DMO;
using Xunit;

namespace Fab2ApprovalSystem.Tests
{
    /// <summary>
    /// Lot Disposition through the site, as its pages use it: olivia originates; a lot in the fab
    /// at 4200 (HEXFET-7) routes step 1 to adam (YE HEXFET) and beth (Fab), step 2 to admin (QA).
    /// </summary>
    public class LotDispositionTests
    {
        /// <summary>
        /// Grid endpoint used to list a disposition's lots. Each test reads its rows again after
        /// every change instead of reusing an earlier list.
        /// </summary>
        private const string Lots = "/LotDisposition/EditingCustom_Read";

        /// <summary>
        /// Creating answers with a redirect, and the ID is read from the location text after its
        /// last '='; a location ending "issueID=57" would give 57, and a redirect without an '='
        /// would fail in int.Parse.
        /// </summary>
        private static int Create(Site site)
        {
            var response = site.Get("/LotDisposition/Create");
            Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
            return int.Parse(response.Headers.Location.OriginalString.Split('=').Last());
        }

        /// <summary>
        /// Reads the stored record straight from the DMO rather than a rendered page, so the
        /// assertions check what was saved. The ITAR out value is discarded.
        /// </summary>
        private static Models.LotDisposition Read(int issueID)
        {
            int isITAR;
            return new LotDispositionDMO().GetLotDispositionItemForRead(issueID, out isITAR, 2);
        }

        /// <summary>
        /// True when the user's task list has a row for this disposition. A wrong DocumentType or
        /// IssueID match gives false, which the routing tests use to show that a task has gone.
        /// </summary>
        private static bool Pending(Site site, int issueID)
        {
            return site.Rows("/Home/GetTaskList").Any(r => (string)r["DocumentType"] == "LotDisposition" && (int)r["IssueID"] == issueID);
        }

        /// <summary>
        /// Lot totals of the disposition. Their keys (ScrapWaferCount, ReleaseWaferCount,
        /// ScrapCost) are what the scrap and release tests compare.
        /// </summary>
        private static Dictionary<string, object> Summary(Site site, int issueID)
        {
            return site.Json<Dictionary<string, object>>("/LotDisposition/GetLotDispositionLotSummary?issueID=" + issueID);
        }

        /// <summary>
        /// A disposition of olivia's with lot L12341.1, submitted for approval.
        /// </summary>
        private static int Submitted(Site olivia)
        {
            // The new disposition gets exactly one lot before it is submitted, so the step 1
            // approvers are the ones that this lot's location routes to.
            int issueID = Create(olivia);
            olivia.Get("/LotDisposition/AddLots?lotNumbers=L12341.1&issueID=" + issueID);
            // With PE and MRB marked as not required, the submit only needs to answer OK; the
            // routing itself is checked by the tests that call this.
            var answer = olivia.Post("/LotDisposition/SubmitDocument", "issueID", issueID, "peRequired", false, "mrbRequired", false);
            Assert.Equal(HttpStatusCode.OK, answer.StatusCode);
            return issueID;
        }

        [Fact]
        public void TheOriginatorCreatesADispositionAndSavesItsHeader()
        {
            using (var olivia = Site.SignedIn("olivia"))
            {
                int issueID = Create(olivia);
                var issues = olivia.Json<List<Dictionary<string, object>>>("/LotDisposition/GetResponsibilityIssue?responsibilityID=1");
                // The list's Value is a string, so it is posted as text here and compared after
                // int.Parse below.
                string litho = (string)issues.Single(i => (string)i["Text"] == "Litho")["Value"];

                // DepartmentIDs is posted twice so that the form carries two values for one field.
                // The saved list is sorted before comparing, because the order of the stored
                // departments is not asserted.
                olivia.Post("/LotDisposition/Edit", "IssueID", issueID, "Title", "Scratches", "IssueDescription", "Found at inspection",
                    "PERequired", true, "DispositionByOCAP", false, "CANo", 42, "ResponsibilityID", 1, "ResponsibilityIssueID", litho,
                    "DepartmentIDs", 1, "DepartmentIDs", 3, "SPNScrapCode", "S7", "IssueDate", "2026-12-01");
                // The reason is saved through its own endpoint and not through Edit, so the check
                // on ReasonForDisposition covers this second call.
                olivia.Post("/LotDisposition/UpdateReasonForDisposition", "issueID", issueID, "reasonForDisposition", "Out of spec");

                var saved = Read(issueID);
                Assert.Equal("Scratches", saved.Title);
                Assert.True(saved.PERequired);
                Assert.Equal(42, saved.CANo);
                Assert.Equal(int.Parse(litho), saved.ResponsibilityIssueID);
                Assert.Equal(new[] { 1, 3 }, saved.DepartmentIDs.OrderBy(d => d));
                Assert.Equal("Out of spec", saved.ReasonForDisposition);
                // Also checks that the Edit page renders the saved title back into its input.
                Assert.Contains("value=\"Scratches\"", olivia.Text(olivia.Get("/LotDisposition/Edit?issueID=" + issueID)));
                Assert.Contains(olivia.Json<List<Dictionary<string, object>>>("/LotDisposition/GetDepartments"), d => (string)d["DepartmentName"] == "Quality");
            }
        }

        [Fact]
        public void LotsAreAddedFromSPNByNumberLocationAndExcelFile()
        {
            using (var olivia = Site.SignedIn("olivia"))
            {
                int issueID = Create(olivia);
                // LotNo search matches a prefix and answers "lot/other" strings. The Location
                // search for QDB must find exactly one lot.
                Assert.Contains("L12341.1/D12341", olivia.Json<List<string>>("/LotDisposition/SearchLots?searchText=L1234&searchBy=LotNo"));
                Assert.Equal(new[] { "L12344.1/D12344" }, olivia.Json<List<string>>("/LotDisposition/SearchLots?searchText=QDB&searchBy=Location"));

                // AddLots takes a '~'-joined list and answers '~'-joined LotList and IssuesList
                // strings, which are split before their members are checked.
                var added = olivia.Json<Dictionary<string, object>>("/LotDisposition/AddLots?lotNumbers=L12341.1~L12340.1&issueID=" + issueID);
                Assert.Contains("L12340.1", ((string)added["LotList"]).Split('~'));
                Assert.Contains("1", ((string)added["IssuesList"]).Split('~'));
                var lot = olivia.Rows(Lots, "issueID", issueID).Single(r => (string)r["LotNumber"] == "L12341.1");
                Assert.Equal(24, lot["WaferCount"]);
                Assert.Equal("4200", lot["Location"]);
                // Convert.ToDecimal lets the cost compare equal whatever numeric type the row
                // holds. 2892 over 24 wafers is 120.50 a wafer, the figure the scrap test later
                // expects for one wafer.
                Assert.Equal(2892m, System.Convert.ToDecimal(lot["TotalCost"]));

                // The workbook is read from a data folder one level above the test binaries. An
                // empty answer body is the success case.
                var excel = olivia.Upload("/LotDisposition/ExcelLotOpen", "Lotfile", "lots.xlsx",
                    File.ReadAllBytes(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "..", "data", "lots.xlsx")), "issueID", issueID);
                Assert.Equal("", olivia.Text(excel));
                var imported = olivia.Rows(Lots, "issueID", issueID).Single(r => (string)r["LotNumber"] == "L12346.1");
                Assert.Equal(1, ((Dictionary<string, object>)imported["LotStatusOption"])["LotStatusOptionID"]);

                olivia.Get("/LotDisposition/AddLot?LotNumber=TYPED.1&IssueID=" + issueID);
                // The four rows are the two lots added by number, L12346.1 from the workbook and
                // TYPED.1, so the workbook adds no other new row.
                Assert.Equal(4, olivia.Rows(Lots, "issueID", issueID).Count);

                // One DMO reads the lots, then saves the header in its transaction.
                var dmo = new LotDispositionDMO();
                Assert.Equal(4, dmo.GetLotDispositionLots(issueID).Count());
                // The only assertion is that this update does not throw after the same instance
                // has read the lots.
                dmo.UpdateLotDisposition(Read(issueID));
            }
        }

        [Fact]
        public void LotsAreScrappedAndReleasedWholeOrWaferByWafer()
        {
            using (var olivia = Site.SignedIn("olivia"))
            {
                int issueID = Create(olivia);
                olivia.Get("/LotDisposition/AddLots?lotNumbers=L12341.1~L12343.1&issueID=" + issueID);
                var lot = olivia.Rows(Lots, "issueID", issueID).Single(r => (string)r["LotNumber"] == "L12341.1");

                // Status option 2 on the whole lot puts all 24 wafers into the scrap count, at the
                // lot's full cost of $2,892.00.
                olivia.Post("/LotDisposition/EditingCustom_Update", "LotID", lot["LotID"], "LotNumber", "L12341.1", "IssueID", issueID,
                    "WaferCount", 24, "Location", "4200", "TotalCost", 2892, "LotStatusOption.LotStatusOptionID", 2);
                Assert.Equal(24, Summary(olivia, issueID)["ScrapWaferCount"]);
                Assert.Equal("$2,892.00", Summary(olivia, issueID)["ScrapCost"]);

                // The wafer detail page lists one entry for each wafer, up to 24 for this lot.
                Assert.Contains("Wafer 24", olivia.Text(olivia.Get("/LotDisposition/LotStatusDetail?issueID=" + issueID + "&lotNumber=L12341.1&readonlyView=false")));
                // Per-wafer states are posted as Lot1State to Lot24State. Wafer 1 gets state 2,
                // wafer 2 gets 7, and wafers 3 to 24 get 1.
                var wafers = new List<object> { "IssueID", issueID, "LotNo", "L12341.1", "Lot1State", 2, "Lot2State", 7 };
                for (int slot = 3; slot <= 24; slot++) wafers.AddRange(new object[] { "Lot" + slot + "State", 1 });
                olivia.Post("/LotDisposition/UpdateLotScrapReleaseStatus", wafers.ToArray());
                // With those states, one wafer is scrapped (2892 / 24 = $120.50) and 22 are
                // released (wafers 3 to 24). The wafer in state 7 counts toward neither.
                var summary = Summary(olivia, issueID);
                Assert.Equal(1, summary["ScrapWaferCount"]);
                Assert.Equal(22, summary["ReleaseWaferCount"]);
                Assert.Equal("$120.50", summary["ScrapCost"]);

                olivia.Post("/LotDisposition/ReleaseAll", "issueID", issueID);
                // 49 counts every wafer of both lots, 24 of L12341.1 plus 25 of L12343.1, so
                // ReleaseAll and ScrapAll act on the whole disposition and not on one lot.
                Assert.Equal(49, Summary(olivia, issueID)["ReleaseWaferCount"]);
                olivia.Post("/LotDisposition/ScrapAll", "issueID", issueID);
                Assert.Equal(49, Summary(olivia, issueID)["ScrapWaferCount"]);

                // Removing one lot leaves just the other lot; DeleteAllLots then empties the
                // disposition.
                olivia.Post("/LotDisposition/EditingCustom_Destroy", "LotID", lot["LotID"]);
                Assert.Single(olivia.Rows(Lots, "issueID", issueID));
                olivia.Post("/LotDisposition/DeleteAllLots", "issueID", issueID);
                Assert.Empty(olivia.Rows(Lots, "issueID", issueID));
            }
        }

        [Fact]
        public void AttachmentsAreUploadedDownloadedAndDeleted()
        {
            using (var olivia = Site.SignedIn("olivia"))
            {
                int issueID = Create(olivia);
                // The file names carry the issue ID, so runs against the same attachment folder do
                // not find each other's files.
                olivia.Upload("/LotDisposition/AttachSave", "files", "report" + issueID + ".txt", System.Text.Encoding.ASCII.GetBytes("measured"), "issueID", issueID);
                olivia.Upload("/LotDisposition/AttachSave", "files", "photo" + issueID + ".txt", System.Text.Encoding.ASCII.GetBytes("picture"), "issueID", issueID);
                // A second disposition gets a file with the same name as the first one's report,
                // so the delete below can be shown to touch only the first disposition's file.
                int other = Create(olivia);
                olivia.Upload("/LotDisposition/AttachSave", "files", "report" + issueID + ".txt", System.Text.Encoding.ASCII.GetBytes("other's"), "issueID", other);
                var rows = olivia.Rows("/LotDisposition/Attachment_Read", "issueID", issueID);
                var report = rows.Single(r => (string)r["FileName"] == "report" + issueID + ".txt");
                Assert.Equal("Olivia Originator", report["FullName"]);
                // The count of 2 covers only the first disposition, so attachments are listed per
                // disposition and not per file name.
                Assert.Equal(2, olivia.Json<ArrayList>("/LotDisposition/GetLotDispoAttachments?issueID=" + issueID).Count);

                Assert.Equal("measured", olivia.Text(olivia.Get("/LotDisposition/DownloadFile?attachmentID=" + report["AttachmentID"])));

                // The delete posts both the attachment ID and the file name. The checks that
                // follow show that the other disposition's same-named file stays readable and is
                // the only match left on disk.
                olivia.Post("/LotDisposition/DeleteAttachment", "attachmentID", report["AttachmentID"], "fileName", report["FileName"]);
                var othersReport = olivia.Rows("/LotDisposition/Attachment_Read", "issueID", other).Single();
                Assert.Equal("other's", olivia.Text(olivia.Get("/LotDisposition/DownloadFile?attachmentID=" + othersReport["AttachmentID"])));
                // The leading wildcard matches whatever the stored name puts before the uploaded
                // name.
                Assert.Single(Directory.GetFiles(Path.Combine(ConfigurationManager.AppSettings["AttachmentFolder"], "LotDisposition"), "*report" + issueID + ".txt"));
                var photo = olivia.Rows("/LotDisposition/Attachment_Read", "issueID", issueID).Single();
                // After the report is deleted, the photo is the single remaining row, and the
                // grid's destroy action removes it.
                olivia.Post("/LotDisposition/Attachment_Destroy", "AttachmentID", photo["AttachmentID"]);
                Assert.Empty(olivia.Rows("/LotDisposition/Attachment_Read", "issueID", issueID));
            }
        }

        [Fact]
        public void SubmittingRoutesStepOneToTheSubRolesOfItsLotsAndMailsThem()
        {
            // The Mail object is made before the submit, whose mails SentTo then checks by
            // recipient and by the edit link in the text.
            var mail = new Mail();
            using (var olivia = Site.SignedIn("olivia"))
            using (var adam = Site.SignedIn("adam"))
            using (var beth = Site.SignedIn("beth"))
            using (var admin = Site.SignedIn("admin"))
            {
                int issueID = Submitted(olivia);

                // After submitting, the document is at step 1. Its two approvers have tasks, and
                // the step 2 approver has none yet.
                Assert.Equal(1, Read(issueID).CurrentStep);
                Assert.True(Pending(adam, issueID));
                Assert.True(Pending(beth, issueID));
                Assert.False(Pending(admin, issueID));
                Assert.True(mail.SentTo("adam@fab.example", "/LotDisposition/Edit?issueID=" + issueID));
                Assert.True(mail.SentTo("beth@fab.example", "/LotDisposition/Edit?issueID=" + issueID));
            }
        }

        [Fact]
        public void AStepClosesWithItsLastApproverAndTheLastStepClosesTheDocument()
        {
            var mail = new Mail();
            using (var olivia = Site.SignedIn("olivia"))
            using (var adam = Site.SignedIn("adam"))
            using (var beth = Site.SignedIn("beth"))
            using (var admin = Site.SignedIn("admin"))
            {
                int issueID = Submitted(olivia);

                // One approval out of two keeps the document at step 1. It takes the approver's
                // own task away without yet reaching step 2.
                adam.Post("/LotDisposition/Approve", "issueID", issueID, "currentStep", 1, "comments", "ok by YE");
                Assert.Equal(1, Read(issueID).CurrentStep);
                Assert.False(Pending(adam, issueID));
                Assert.False(Pending(admin, issueID));

                // The last step 1 approval moves the document to step 2, creates the step 2 task
                // and mails its approver.
                beth.Post("/LotDisposition/Approve", "issueID", issueID, "currentStep", 1, "comments", "ok by fab");
                Assert.Equal(2, Read(issueID).CurrentStep);
                Assert.True(Pending(admin, issueID));
                Assert.True(mail.SentTo("admin@fab.example", "/LotDisposition/Edit?issueID=" + issueID));
                // The first approver's comment is kept in the step 1 list with ItemStatus 1.
                Assert.Contains(admin.Rows("/LotDisposition/GetApproversList", "issueID", issueID, "step", 1), r => (string)r["Comments"] == "ok by YE" && (int)r["ItemStatus"] == 1);

                // For the current step's approver, Edit redirects to EditStep, where the step is
                // approved.
                Assert.Equal("/LotDisposition/EditStep?issueID=" + issueID, admin.Get("/LotDisposition/Edit?issueID=" + issueID).Headers.Location.OriginalString);
                Assert.Equal(HttpStatusCode.OK, admin.Get("/LotDisposition/EditStep?issueID=" + issueID).StatusCode);
                // An empty comment is enough to approve. Approving the last step sets CloseDate
                // and removes the task.
                admin.Post("/LotDisposition/Approve", "issueID", issueID, "currentStep", 2, "comments", "");

                Assert.NotNull(Read(issueID).CloseDate);
                Assert.False(Pending(admin, issueID));
                // Once the document is closed, even its originator's Edit redirects to the
                // read-only page.
                Assert.Equal("/LotDisposition/ReadOnly?issueID=" + issueID, olivia.Get("/LotDisposition/Edit?issueID=" + issueID).Headers.Location.OriginalString);
                Assert.Equal(HttpStatusCode.OK, olivia.Get("/LotDisposition/ReadOnly?issueID=" + issueID).StatusCode);
            }
        }

        [Fact]
        public void ARejectionReturnsTheDocumentToItsOriginator()
        {
            var mail = new Mail();
            using (var olivia = Site.SignedIn("olivia"))
            using (var adam = Site.SignedIn("adam"))
            using (var beth = Site.SignedIn("beth"))
            {
                int issueID = Submitted(olivia);

                // One rejection at step 1 is enough to set CurrentStep to 0. It also removes the
                // other step 1 task and mails the originator with the rejecting approver's name.
                adam.Post("/LotDisposition/Reject", "issueID", issueID, "currentStep", 1, "comments", "wrong lot");

                Assert.Equal(0, Read(issueID).CurrentStep);
                Assert.False(Pending(beth, issueID));
                Assert.True(mail.SentTo("olivia@fab.example", "rejected by Adam Approver"));
            }
        }

        [Fact]
        public void ApproversAreReAssignedAndAdded()
        {
            var mail = new Mail();
            using (var olivia = Site.SignedIn("olivia"))
            using (var adam = Site.SignedIn("adam"))
            using (var beth = Site.SignedIn("beth"))
            using (var admin = Site.SignedIn("admin"))
            {
                int issueID = Submitted(olivia);
                Assert.Contains(adam.Json<ArrayList>("/LotDisposition/GetAllUsersList").Cast<Dictionary<string, object>>(), u => (string)u["FullName"] == "Ada Admin");

                // Reassigning to user ID 1 moves the task to the admin session's user and mails
                // them.
                adam.Post("/LotDisposition/ReAssignApproval", "issueID", issueID, "userIDs", 1, "step", 1);
                Assert.False(Pending(adam, issueID));
                Assert.True(Pending(admin, issueID));
                Assert.True(mail.SentTo("admin@fab.example", "re-assigned to you"));

                // The same reassignment by a non-admin answers a server error and leaves the
                // approver in place. Only the admin's call moves the task from user 4 to user 3.
                Assert.Equal(HttpStatusCode.InternalServerError, adam.Post("/LotDisposition/ReAssignApproverByAdmin", "issueID", issueID,
                    "reAssignApproverFrom", 4, "reAssignApproverTo", 3, "step", 1).StatusCode);
                Assert.True(Pending(beth, issueID));
                admin.Post("/LotDisposition/ReAssignApproverByAdmin", "issueID", issueID, "reAssignApproverFrom", 4, "reAssignApproverTo", 3, "step", 1);
                Assert.False(Pending(beth, issueID));
                Assert.True(Pending(adam, issueID));

                // A second Mail is made here, after the submit mail with the same edit link had
                // gone out, for the check on the added approver's mail.
                var addedMail = new Mail();
                // User IDs are '~'-joined; the trailing '~' ends a one-member list.
                admin.Post("/LotDisposition/AddAdditionalApproval", "issueID", issueID, "step", 1, "userIDs", "4~");
                Assert.True(Pending(beth, issueID));
                Assert.True(addedMail.SentTo("beth@fab.example", "/LotDisposition/Edit?issueID=" + issueID));
            }
        }

        [Fact]
        public void CommentsTheEditLockAndTheReadOnlyView()
        {
            using (var olivia = Site.SignedIn("olivia"))
            using (var admin = Site.SignedIn("admin"))
            {
                int issueID = Create(olivia);
                olivia.Post("/LotDisposition/InsertComments", "issueID", issueID, "Comments", "Please check lot 2");
                Assert.Equal("Please check lot 2", olivia.Rows("/LotDisposition/GetComments", "issueID", issueID).Single()["UserComments"]);

                // The originator's Edit must come before the admin's, because the admin's redirect
                // and the "Being edited by" text only hold while her edit lock is in place.
                Assert.Equal(HttpStatusCode.OK, olivia.Get("/LotDisposition/Edit?issueID=" + issueID).StatusCode);
                Assert.Equal("/LotDisposition/ReadOnly?issueID=" + issueID, admin.Get("/LotDisposition/Edit?issueID=" + issueID).Headers.Location.OriginalString);
                Assert.Contains("Being edited by Olivia Originator", admin.Text(admin.Get("/LotDisposition/ReadOnly?issueID=" + issueID)));

                // Releasing her lock is what lets the admin's Edit open with OK afterward.
                olivia.Post("/LotDisposition/ReleaseLockOnDocument", "issueID", issueID);
                Assert.Equal(HttpStatusCode.OK, admin.Get("/LotDisposition/Edit?issueID=" + issueID).StatusCode);
            }
        }
    }
}
