/*
 * Drives the ECN controller through HTTP sessions of seeded users (Site), then checks the results
 * in the database, in the attachment folder on disk and in captured mail. The private helpers give
 * the shared path. Create gets a new number from a redirect, and Draft fills that number in
 * through Edit. Submit and Approve move the notice along one step at a time. Pending lists the
 * open approvals as sorted "login step" strings. Most tests build their own notice this way; the
 * expiration check uses seeded notice 3 instead. Two tests call the DMO layer from parallel
 * threads to show that concurrent inserts are all kept.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using ICSharpCode.SharpZipLib.Zip;
using Xunit;

namespace Fab2ApprovalSystem.Tests
{
    /// <summary>
    /// ECN, TECN and E-TECN through the site, as their pages use them: olivia originates; an ECN goes to adam (QA
    /// pre-approval), then to the sub-roles of its departments, modules and flags (Engineering: adam, module Etch:
    /// beth, training: admin), then to beth (document control); a TECN's cancellation or expiration goes to beth.
    /// </summary>
    public class ECNTests
    {
        private static readonly string Attachments = ConfigurationManager.AppSettings["AttachmentFolder"];

        /// <summary>
        /// A new notice exists only as a number. GET /ECN/Create must redirect, and the number is
        /// the text after the last '=' of the Location, so a Location ending in "=42" yields 42.
        /// int.Parse throws if that text is not a number.
        /// </summary>
        private static int Create(Site site)
        {
            var response = site.Get("/ECN/Create");
            Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
            return int.Parse(response.Headers.Location.OriginalString.Split('=').Last());
        }

        /// <summary>
        /// A draft of olivia's: an ECN of the Engineering department and module Etch with training, or a TECN
        /// expiring in 30 days that names none, or an E-TECN.
        /// </summary>
        private static int Draft(Site olivia, string type)
        {
            // The field list alternates names and values. Each Is* flag is true only when type
            // matches exactly, so any other type string leaves all three false.
            int ecn = Create(olivia);
            var fields = new List<object> { "ECNNumber", ecn, "Title", type + " draft " + ecn, "IsECN", type == "ECN", "IsTECN", type == "TECN",
                "IsEmergencyTECN", type == "E-TECN", "ExpirationDate", DateTime.Today.AddDays(30).ToString("yyyy-MM-dd"),
                "ReasonForChange", "Lower via resistance", "DescriptionOfChange", "Anneal at 400 C", "AreaIDs", 2, "ProductFamilyIDs", 1 };
            // Only an ECN names a department, a module and training, and those are what give it
            // step-two approvers. TECN and E-TECN drafts name none, so nothing waits for them at
            // step two.
            if (type == "ECN") fields.AddRange(new object[] { "TrainingRequired", true, "DepartmentIDs", 1, "ModuleIDs", 1 });
            // Edit must answer OK. A redirect or an error here means the draft was not saved.
            Assert.Equal(HttpStatusCode.OK, olivia.Post("/ECN/Edit", fields.ToArray()).StatusCode);
            return ecn;
        }

        private static string Submit(Site site, int ecn, string type)
        {
            // Returns the response body so callers can check the outcome text, such as "Redirect"
            // on success or "ITAR" for an export-controlled notice. X-Requested-With is sent in
            // the query string so the call is handled as an Ajax request.
            return site.Text(site.Post("/ECN/SubmitDocument?X-Requested-With=XMLHttpRequest", "ecnNumber", ecn, "documentType", 3, "ecnTypeString", type));
        }

        /// <summary>
        /// step must be the step at which this user's approval is open. documentType defaults to 3,
        /// and E-TECN calls pass 4. Only the OK status is checked here; callers confirm with
        /// Pending whether the notice moved on.
        /// </summary>
        private static void Approve(Site site, int ecn, int step, string type, int documentType = 3)
        {
            var response = site.Post("/ECN/Approve", "ecnNumber", ecn, "currentStep", step, "comments", "ok", "documentType", documentType, "ecnTypeString", type);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        }

        private static List<string> Pending(int ecn, int documentType = 3)
        {
            // Only open rows (ItemStatus 0) of the given document type are read. Each row is
            // joined into "login step" with SQL string concatenation and ordered by that text, so
            // a result compares directly with a sorted array such as { "adam 2", "admin 2", "beth
            // 2" }.
            return Database.Values("SELECT U.LoginID || ' ' || A.Step FROM Approval A INNER JOIN Users U ON U.UserID = A.UserID " +
                "WHERE A.IssueID = @ecn AND A.DocumentTypeID = @documentType AND A.ItemStatus = 0 ORDER BY 1", new { ecn, documentType });
        }

        private static T Column<T>(int ecn, string column)
        {
            // The column name is pasted into the SQL, so callers pass only literal names. T must
            // match the column, for example DateTime? for the nullable CloseDate.
            return Database.Scalar<T>("SELECT " + column + " FROM ECN WHERE ECNNumber = @ecn", new { ecn });
        }

        /// <summary>
        /// An approved TECN of olivia's.
        /// </summary>
        private static int ApprovedTECN(Site olivia, Site adam, Site beth)
        {
            // A TECN has no step-two approvers, so adam at step 1 and beth at step 3 are enough to
            // approve it fully. The CloseDate assertion confirms that.
            int tecn = Draft(olivia, "TECN");
            Submit(olivia, tecn, "TECN");
            Approve(adam, tecn, 1, "TECN");
            Approve(beth, tecn, 3, "TECN");
            Assert.NotNull(Column<DateTime?>(tecn, "CloseDate"));
            return tecn;
        }

        [Fact]
        public void ApprovalLogEntriesWrittenAtOnceAreAllKept()
        {
            using (var olivia = Site.SignedIn("olivia"))
            {
                int ecn = Create(olivia);
                // Twenty notes with distinct text are inserted at once. The count must be exactly
                // 20, so any lost or doubled write fails the test.
                System.Threading.Tasks.Parallel.For(0, 20, i => DMO.ApprovalLogDMO.Add(new Models.ApprovalLog
                    { IssueID = ecn, DocumentTypeID = 3, UserID = 2, OperationType = "Note", OperationLog = "Note " + i }));
                Assert.Equal(20, Database.Scalar<int>("SELECT COUNT(*) FROM ApprovalLog WHERE IssueID = @ecn AND OperationType = 'Note'", new { ecn }));
            }
        }

        [Fact]
        public void ADraftIsSavedWithItsListsAndAttachments()
        {
            using (var olivia = Site.SignedIn("olivia"))
            {
                int ecn = Draft(olivia, "ECN");
                // PCRBExists answers "1" or "0" as plain text. PCRB 1 is seeded and 999 is not.
                Assert.Equal("1", olivia.Text(olivia.Get("/ECN/PCRBExists?pcrb=1")));
                Assert.Equal("0", olivia.Text(olivia.Get("/ECN/PCRBExists?pcrb=999")));
                // The AreaIDs value 2 posted by Draft must come back as the one affected area.
                Assert.Equal(2, Database.Scalar<int>("SELECT AreaID FROM ECNAffectedArea WHERE ECNNumber = @ecn", new { ecn }));
                Assert.Contains("value=\"ECN draft " + ecn + "\"", olivia.Text(olivia.Get("/ECN/Edit?issueID=" + ecn)));
                // A 51-character PCRB number must make Edit fail with a server error instead of
                // being saved.
                Assert.Equal(HttpStatusCode.InternalServerError, olivia.Post("/ECN/Edit", "ECNNumber", ecn, "Title", "ECN draft " + ecn,
                    "PCRBNumber", new string('1', 51)).StatusCode);

                // Two files are uploaded so each removal route can be tested. DeleteAttachment
                // removes spec.txt, file on disk included, and Attachment_Destroy removes
                // photo.txt, after which the grid is empty.
                olivia.Upload("/ECN/AttachSave", "files", "spec.txt", System.Text.Encoding.ASCII.GetBytes("the spec"), "ecnNumber", ecn);
                olivia.Upload("/ECN/AttachSave", "files", "photo.txt", System.Text.Encoding.ASCII.GetBytes("a photo"), "ecnNumber", ecn);
                var rows = olivia.Rows("/ECN/Attachment_Read", "ecnNumber", ecn);
                var spec = rows.Single(r => (string)r["FileName"] == "spec.txt");
                // The download must return exactly the uploaded bytes.
                Assert.Equal("the spec", olivia.Text(olivia.Get("/ECN/DownloadFile?attachmentID=" + spec["AttachmentID"] + "&ecnNumber=" + ecn)));
                olivia.Post("/ECN/DeleteAttachment", "attachmentID", spec["AttachmentID"], "fileName", "spec.txt", "ecnNumber", ecn);
                Assert.False(File.Exists(Path.Combine(Attachments, "ECN", ecn.ToString(), "spec.txt")));
                olivia.Post("/ECN/Attachment_Destroy", "AttachmentID", rows.Single(r => (string)r["FileName"] == "photo.txt")["AttachmentID"]);
                Assert.Empty(olivia.Rows("/ECN/Attachment_Read", "ecnNumber", ecn));
            }
        }

        [Fact]
        public void AnECNGoesToTheSubRolesOfItsDepartmentsModulesAndFlagsAndItsLastApprovalMakesThePdfAndZip()
        {
            var mail = new Mail();
            using (var olivia = Site.SignedIn("olivia"))
            using (var adam = Site.SignedIn("adam"))
            using (var beth = Site.SignedIn("beth"))
            using (var admin = Site.SignedIn("admin"))
            {
                int ecn = Draft(olivia, "ECN");
                olivia.Upload("/ECN/AttachSave", "files", "spec.txt", System.Text.Encoding.ASCII.GetBytes("the spec"), "ecnNumber", ecn);
                // CheckCanSubmit answers OK when nothing blocks a submit. A pending TECN extension
                // makes it answer 500 (see the extension test).
                Assert.Equal(HttpStatusCode.OK, olivia.Post("/ECN/CheckCanSubmit", "ecnNumber", ecn).StatusCode);
                Assert.Equal("Redirect", Submit(olivia, ecn, "ECN"));
                // Right after submit, only adam's step-1 pre-approval is open, and he is mailed a
                // link to the edit page.
                Assert.Equal(new[] { "adam 1" }, Pending(ecn));
                Assert.True(mail.SentTo("adam@fab.example", "/ECN/Edit?issueID=" + ecn));

                Approve(adam, ecn, 1, "ECN");
                // Step two opens one approval per sub-role: adam for Engineering, beth for module
                // Etch and admin for training. All three must approve before step three opens.
                Assert.Equal(new[] { "adam 2", "admin 2", "beth 2" }, Pending(ecn));
                // An approver may add implementation details after submit. The ReadOnly page
                // checked at the end must show them.
                adam.Post("/ECN/SaveAfterSubmitByApprover", "ecnNumber", ecn, "implementationDetails", "On all etchers");
                Approve(adam, ecn, 2, "ECN");
                Approve(admin, ecn, 2, "ECN");
                Approve(beth, ecn, 2, "ECN");
                Assert.Equal(new[] { "beth 3" }, Pending(ecn));
                // Admin's step-two row must now show ItemStatus 1, that is, no longer open.
                Assert.Contains(beth.Rows("/ECN/GetApproversList", "issueID", ecn, "step", 2, "isTECN", false, "isEmergrncyTECN", false),
                    r => (string)r["FullName"] == "Ada Admin" && (int)r["ItemStatus"] == 1);

                // The step-3 approval closes the ECN, mails olivia, and writes the form PDF, the
                // approval-log PDF and the zip of the notice.
                Approve(beth, ecn, 3, "ECN");
                Assert.NotNull(Column<DateTime?>(ecn, "CloseDate"));
                Assert.True(mail.SentTo("olivia@fab.example", "Your ECN number " + ecn + " is approved"));
                string folder = Path.Combine(Attachments, "ECN", ecn.ToString());
                Assert.True(File.Exists(Path.Combine(folder, "ECNForm_" + ecn + ".pdf")));
                Assert.True(File.Exists(Path.Combine(folder, "ECNApprovalLog_" + ecn + ".pdf")));
                Assert.True(File.Exists(Path.Combine(Attachments, "ECNZipped", "ECN_" + ecn + ".zip")));
                Assert.Contains(olivia.Rows("/ECN/ApprovalLogHistory_Read", "ecnNumber", ecn), r => (string)r["FullName"] == "Beth Approver");

                // The printed form must be served as application/pdf, with a body that starts with
                // the %PDF signature.
                var pdf = olivia.Get("/ECN/PrintECNPdf?ecnNumber=" + ecn);
                Assert.Equal("application/pdf", pdf.Content.Headers.ContentType.MediaType);
                Assert.StartsWith("%PDF", olivia.Text(pdf));
                Assert.Contains("On all etchers", olivia.Text(olivia.Get("/ECN/ReadOnly?issueID=" + ecn)));
            }
        }

        [Fact]
        public void ATECNThatNamesNoSubRolesPassesStepTwoAndAnExportControlledNoticeIsNotSubmitted()
        {
            var mail = new Mail();
            using (var olivia = Site.SignedIn("olivia"))
            using (var adam = Site.SignedIn("adam"))
            {
                int tecn = Draft(olivia, "TECN");
                Submit(olivia, tecn, "TECN");
                Approve(adam, tecn, 1, "TECN");
                // A TECN with no sub-roles passes straight from step 1 to beth at step 3, and beth
                // is mailed.
                Assert.Equal(new[] { "beth 3" }, Pending(tecn));
                Assert.True(mail.SentTo("beth@fab.example", "TECN number " + tecn));

                int itar = Draft(olivia, "ECN");
                // The draft is re-saved with IsRH set. Submitting it is then answered "ITAR", and
                // CurrentStep stays 0, so no approval is opened.
                olivia.Post("/ECN/Edit", "ECNNumber", itar, "Title", "Export controlled", "IsECN", true, "IsRH", true);
                Assert.Equal("ITAR", Submit(olivia, itar, "ECN"));
                Assert.Equal(0, Column<int>(itar, "CurrentStep"));
            }
        }

        [Fact]
        public void AnEmergencyTECNGoesToTheApproversItsOriginatorPicks()
        {
            var mail = new Mail();
            using (var olivia = Site.SignedIn("olivia"))
            using (var adam = Site.SignedIn("adam"))
            using (var beth = Site.SignedIn("beth"))
            {
                int etecn = Draft(olivia, "E-TECN");
                // An E-TECN is submitted through its own action under document type 4. Its
                // approvers are then chosen by the originator instead of by sub-role.
                Assert.Equal("Redirect", olivia.Text(olivia.Post("/ECN/SubmitDocument_EmergencyTECN?X-Requested-With=XMLHttpRequest", "ecnNumber", etecn, "documentType", 4)));
                // User IDs 3 and 4 are adam and beth, matching the Adam and Beth constants in
                // HomeTests. Both are placed at step 1.
                olivia.Post("/ECN/AddEECNApproval", "ecnNumber", etecn, "step", 1, "engUserIDs", "3", "OpUserIDs", "4~");
                Assert.Equal(new[] { "adam 1", "beth 1" }, Pending(etecn, 4));
                Assert.True(mail.SentTo("beth@fab.example", "E-TECN number " + etecn));

                Approve(adam, etecn, 1, "E-TECN", 4);
                Approve(beth, etecn, 1, "E-TECN", 4);
                // Once both step-1 approvals are in, the E-TECN is zipped under E-TECNZipped, and
                // the zip is mailed as an attachment to the approvers, adam included.
                Assert.True(File.Exists(Path.Combine(Attachments, "E-TECNZipped", "ETECN_" + etecn + ".zip")));
                Assert.Contains(mail.Sent(), m => m.Contains("adam@fab.example") && m.Contains("filename=ETECN_" + etecn + ".zip"));
            }
        }

        [Fact]
        public void ARejectionReturnsTheNoticeToItsOriginator()
        {
            var mail = new Mail();
            using (var olivia = Site.SignedIn("olivia"))
            using (var adam = Site.SignedIn("adam"))
            {
                int ecn = Draft(olivia, "ECN");
                Submit(olivia, ecn, "ECN");
                // Reject takes the type under the name docType, where Approve uses documentType. A
                // step-1 rejection sets CurrentStep back to 0, closes every open approval, and
                // mails olivia the name of the rejecting user.
                adam.Post("/ECN/Reject", "ecnNumber", ecn, "currentStep", 1, "comments", "incomplete", "docType", 3, "ecnTypeString", "ECN");
                Assert.Equal(0, Column<int>(ecn, "CurrentStep"));
                Assert.Empty(Pending(ecn));
                Assert.True(mail.SentTo("olivia@fab.example", "rejected by Adam Approver"));
            }
        }

        [Fact]
        public void ApproversAreReAssignedAndAddedAndTheAdminGivesTheNoticeAnotherOriginator()
        {
            var mail = new Mail();
            using (var olivia = Site.SignedIn("olivia"))
            using (var adam = Site.SignedIn("adam"))
            using (var admin = Site.SignedIn("admin"))
            {
                int ecn = Draft(olivia, "ECN");
                Submit(olivia, ecn, "ECN");
                // GetAllUsersList answers a JSON array, read here as one dictionary per user.
                Assert.Contains(adam.Json<ArrayList>("/ECN/GetAllUsersList").Cast<Dictionary<string, object>>(), u => (string)u["FullName"] == "Ada Admin");

                // adam hands his step-1 approval to user 1. Pending then shows only admin, and
                // admin is mailed about the re-assignment.
                adam.Post("/ECN/ReAssignApproval", "issueID", ecn, "userIDs", 1, "step", 1, "docType", 3, "ecnTypeString", "ECN");
                Assert.Equal(new[] { "admin 1" }, Pending(ecn));
                Assert.True(mail.SentTo("admin@fab.example", "re-assigned to you"));
                // admin adds beth (4) as a further step-1 approver, and she is mailed that the ECN
                // waits for her. That mail is checked below, after her approval has moved on.
                admin.Post("/ECN/AddAdditionalApproval", "issueID", ecn, "step", 1, "userIDs", "4~", "docType", 3, "ecnTypeString", "ECN");
                // ReAssignApproverByAdmin must fail for olivia, who is not the admin. Called by
                // admin, it moves beth's approval to adam (3).
                Assert.Equal(HttpStatusCode.InternalServerError, olivia.Post("/ECN/ReAssignApproverByAdmin", "issueID", ecn, "reAssignApproverFrom", 4,
                    "reAssignApproverTo", 2, "step", 1, "docType", 3, "ecnTypeString", "ECN").StatusCode);
                admin.Post("/ECN/ReAssignApproverByAdmin", "issueID", ecn, "reAssignApproverFrom", 4, "reAssignApproverTo", 3, "step", 1, "docType", 3, "ecnTypeString", "ECN");
                Assert.Equal(new[] { "adam 1", "admin 1" }, Pending(ecn));
                Assert.True(mail.SentTo("beth@fab.example", "ECN number " + ecn + " is waiting for your approval"));

                // The new originator must be stored as OriginatorID 3.
                admin.Post("/ECN/ReAssignOriginatorByAdmin", "ecnNumber", ecn, "comments", "olivia moved", "newOriginatorId", 3);
                Assert.Equal(3, Column<int>(ecn, "OriginatorID"));
            }
        }

        [Fact]
        public void AnExtensionBlocksASubmitAndIsApprovedOrRejected()
        {
            var mail = new Mail();
            using (var olivia = Site.SignedIn("olivia"))
            using (var adam = Site.SignedIn("adam"))
            using (var beth = Site.SignedIn("beth"))
            {
                int tecn = ApprovedTECN(olivia, adam, beth);
                DateTime extended = DateTime.Today.AddDays(60);
                // An extension to 60 days from today is submitted. While it is pending,
                // CheckCanSubmit answers 500.
                olivia.Post("/ECN/SubmitTECNExtension", "ecnNumber", tecn, "documentType", 3, "ecnTypeString", "TECN", "extensionDate", extended.ToString("yyyy-MM-dd"));
                Assert.Equal(HttpStatusCode.InternalServerError, olivia.Post("/ECN/CheckCanSubmit", "ecnNumber", tecn).StatusCode);
                // The extension follows the same steps 1 and 3 as the TECN. Once approved,
                // ExtensionDate holds the new date and a separate _Extension zip is written.
                Approve(adam, tecn, 1, "TECN");
                Approve(beth, tecn, 3, "TECN");
                Assert.Equal(extended, Column<DateTime>(tecn, "ExtensionDate"));
                Assert.True(File.Exists(Path.Combine(Attachments, "ECNZipped", "TECN_" + tecn + "_Extension.zip")));

                // A second extension, to 90 days, is rejected at step 1. ExtensionDate keeps the
                // 60-day value, the TECN stays closed, TECNExtensionState is false, no approvals
                // remain open, and olivia is mailed.
                olivia.Post("/ECN/SubmitTECNExtension", "ecnNumber", tecn, "documentType", 3, "ecnTypeString", "TECN", "extensionDate", extended.AddDays(30).ToString("yyyy-MM-dd"));
                adam.Post("/ECN/Reject", "ecnNumber", tecn, "currentStep", 1, "comments", "too long", "docType", 3, "ecnTypeString", "TECN");
                Assert.Equal(extended, Column<DateTime>(tecn, "ExtensionDate"));
                Assert.NotNull(Column<DateTime?>(tecn, "CloseDate"));
                Assert.False(Column<bool>(tecn, "TECNExtensionState"));
                Assert.Empty(Pending(tecn));
                Assert.True(mail.SentTo("olivia@fab.example", "The extension of TECN number " + tecn + " was rejected by Adam Approver"));
            }
        }

        [Fact]
        public void ATECNIsCancelledAndTheSeededExpirationApproved()
        {
            var mail = new Mail();
            using (var olivia = Site.SignedIn("olivia"))
            using (var adam = Site.SignedIn("adam"))
            using (var beth = Site.SignedIn("beth"))
            {
                int tecn = ApprovedTECN(olivia, adam, beth);
                // A cancellation runs under document type 5. It opens one approval for beth at
                // step 1, and beth is mailed.
                olivia.Post("/ECN/CancelDocument?X-Requested-With=XMLHttpRequest", "ecnNumber", tecn, "currentStep", 1, "documentType", 5, "ecnTypeString", "TECN");
                Assert.Equal(new[] { "beth 1" }, Pending(tecn, 5));
                Assert.True(mail.SentTo("beth@fab.example", "The cancellation of TECN number " + tecn));
                // ApproveCancellation answers the text "True" and sets Cancelled. olivia then
                // receives the notice with the TECN zip attached.
                Assert.Equal("True", beth.Text(beth.Post("/ECN/ApproveCancellation", "ecnNumber", tecn, "currentStep", 1, "comments", "", "documentType", 5, "ecnTypeString", "TECN")));
                Assert.True(Column<bool>(tecn, "Cancelled"));
                Assert.Contains(mail.Sent(), m => m.Contains("olivia@fab.example") && m.Contains("TECN Cancellation Approved Notice - " + tecn + " ")
                    && m.Contains("filename=TECN_" + tecn + ".zip"));
                // The cancellation zip is opened from disk and disposed after its entry names are
                // read. It must hold both the form PDF and the approval-log PDF.
                using (var zip = new ZipFile(Path.Combine(Attachments, "TECNCancelledZipped", "TECN_" + tecn + ".zip")))
                {
                    var names = zip.Cast<ZipEntry>().Select(entry => entry.Name).ToList();
                    Assert.Contains("ECNForm_" + tecn + ".pdf", names);
                    Assert.Contains("ECNApprovalLog_" + tecn + ".pdf", names);
                }

                // The expiration is approved for seeded notice 3, not for the TECN made above. The
                // approval sets ExpirationProcessed, writes TECN_3.zip under TECNExpiredZipped,
                // and mails olivia.
                beth.Post("/ECN/ApproveExpiration", "ecnNumber", 3, "currentStep", 1, "comments", "", "documentType", 5, "ecnTypeString", "TECN");
                Assert.True(Column<bool>(3, "ExpirationProcessed"));
                Assert.True(File.Exists(Path.Combine(Attachments, "TECNExpiredZipped", "TECN_3.zip")));
                Assert.Contains(mail.Sent(), m => m.Contains("olivia@fab.example") && m.Contains("TECN number 3 expired on"));
            }
        }

        [Fact]
        public void AConvertedTECNGetsANewNumberWithItsAttachmentsAndIsCancelledWhenTheECNIsApproved()
        {
            var mail = new Mail();
            using (var olivia = Site.SignedIn("olivia"))
            using (var adam = Site.SignedIn("adam"))
            using (var beth = Site.SignedIn("beth"))
            {
                int tecn = Draft(olivia, "TECN");
                olivia.Upload("/ECN/AttachSave", "files", "spec.txt", System.Text.Encoding.ASCII.GetBytes("the spec"), "ecnNumber", tecn);
                Submit(olivia, tecn, "TECN");
                Approve(adam, tecn, 1, "TECN");
                Approve(beth, tecn, 3, "TECN");

                // ReSubmitDocument with oldECNTypeString TECN and ecnTypeString ECN converts the
                // notice. The answer is '~'-separated, and its second field is the new number.
                string answer = olivia.Text(olivia.Post("/ECN/ReSubmitDocument?X-Requested-With=XMLHttpRequest", "ecnNumber", tecn, "documentType", 3,
                    "ecnTypeString", "ECN", "oldECNTypeString", "TECN", "descriptionOfChange", "Made permanent", "reasonForChange", "It works", "categoryId", "1"));
                int ecn = int.Parse(answer.Split('~')[1]);
                // The new ECN has a higher number and points back to the TECN through
                // ConvertedFromNumber. The attachment is copied both in the grid and on disk, and
                // the type change is logged under the old TECN number.
                Assert.True(ecn > tecn);
                Assert.Equal(tecn, Column<int>(ecn, "ConvertedFromNumber"));
                Assert.Equal("spec.txt", olivia.Rows("/ECN/Attachment_Read", "ecnNumber", ecn).Single()["FileName"]);
                Assert.True(File.Exists(Path.Combine(Attachments, "ECN", ecn.ToString(), "spec.txt")));
                Assert.Equal("ECN", Database.Scalar<string>("SELECT ECNTypeTo FROM ECNTypeChangeLog WHERE ECNNumber = @tecn", new { tecn }));

                // Approving the converted ECN at steps 1 and 3 must mark the original TECN
                // Cancelled and mail olivia that it was converted.
                Approve(adam, ecn, 1, "ECN");
                Approve(beth, ecn, 3, "ECN");
                Assert.True(Column<bool>(tecn, "Cancelled"));
                Assert.Contains(mail.Sent(), m => m.Contains("olivia@fab.example") && m.Contains("was converted to ECN " + ecn));
            }
        }

        [Fact]
        public void ADraftIsLockedWhileEditedAndDeleted()
        {
            using (var olivia = Site.SignedIn("olivia"))
            using (var admin = Site.SignedIn("admin"))
            {
                int ecn = Draft(olivia, "ECN");
                // Opening Edit locks the draft for olivia, so admin's Edit redirects to ReadOnly
                // until ReleaseLockOnDocument frees the lock.
                Assert.Equal(HttpStatusCode.OK, olivia.Get("/ECN/Edit?issueID=" + ecn).StatusCode);
                Assert.Equal("/ECN/ReadOnly?issueID=" + ecn, admin.Get("/ECN/Edit?issueID=" + ecn).Headers.Location.OriginalString);
                olivia.Post("/ECN/ReleaseLockOnDocument", "issueID", ecn);
                Assert.Equal(HttpStatusCode.OK, admin.Get("/ECN/Edit?issueID=" + ecn).StatusCode);

                // After the draft is deleted, Deleted is set, even the originator is redirected to
                // ReadOnly, and the draft leaves the Home ECN list.
                olivia.Post("/ECN/DeleteDocument", "ecnNumber", ecn, "ecnTypeString", "ECN");
                Assert.True(Column<bool>(ecn, "Deleted"));
                Assert.Equal("/ECN/ReadOnly?issueID=" + ecn, olivia.Get("/ECN/Edit?issueID=" + ecn).Headers.Location.OriginalString);
                Assert.DoesNotContain(olivia.Rows("/Home/GetECNList"), r => (int)r["IssueID"] == ecn);
            }
        }

        [Fact]
        public void TypeChangesLoggedAtOnceAreAllKept()
        {
            using (var olivia = Site.SignedIn("olivia"))
            {
                int ecn = Create(olivia);
                // Same concurrency check as for the approval log: twenty parallel inserts must all
                // be kept.
                Parallel.For(0, 20, i => DMO.ECNTypeChangeLogDMO.Add(new Models.ECNTypeChangeLog { ECNNumber = ecn, UserID = 2, ECNTypeFrom = "TECN", ECNTypeTo = "ECN" }));
                Assert.Equal(20, Database.Scalar<int>("SELECT COUNT(*) FROM ECNTypeChangeLog WHERE ECNNumber = @ecn", new { ecn }));
            }
        }

        [Fact]
        public void NoticesAlikeWithTheirOwnListsAreEqual()
        {
            // The list initializers add to lists the model already holds. Equals must compare list
            // contents, not references, so the two separately built notices are equal until module
            // 3 is added to one of them.
            var first = new Models.ECN { ECNNumber = 1, Title = "Anneal", DepartmentIDs = { 1 }, ModuleIDs = { 1, 2 } };
            var second = new Models.ECN { ECNNumber = 1, Title = "Anneal", DepartmentIDs = { 1 }, ModuleIDs = { 1, 2 } };
            Assert.True(first.Equals(second));
            second.ModuleIDs.Add(3);
            Assert.False(first.Equals(second));
        }
    }
}
