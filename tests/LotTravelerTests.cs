/*
 * Drives the special work request and lot traveler pages over HTTP with signed-in sessions, and
 * checks stored state both through the pages and with direct SQL via Database. The helpers build
 * on each other. Draft creates a request with a material and a hold step and releases its lock.
 * InExecution submits it and approves steps 1 and 2, leaving only the step 3 approval pending.
 * Traveler then adds a lot to such a request and opens its traveler. Edit locks matter throughout:
 * an OK Edit or a Where call can lock the request for that user, so the tests release the lock
 * before another user or an approval needs the request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Xunit;

namespace Fab2ApprovalSystem.Tests
{
    /// <summary>
    /// Special work requests and lot travelers through the site, as their pages use them: olivia originates; a
    /// request of module Etch with an engineering lot start goes to adam (Engineering, Etch) and admin
    /// (Operations), then to beth (fab planner), then to admin for its execution, when he may revise it. Lot
    /// L12345.1 is at sequence 20 of the HEXFET flow.
    /// </summary>
    public class LotTravelerTests
    {
        /// <summary>
        /// Creating answers with a redirect, and the request ID is the location text after its last
        /// '='.
        /// </summary>
        private static int Create(Site site)
        {
            var response = site.Get("/LotTraveler/CreateWorkRequest");
            Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
            return int.Parse(response.Headers.Location.OriginalString.Split('=').Last());
        }

        /// <summary>
        /// A draft of olivia's with its header, a material and a hold step at gate etch (sequence 40); her edit lock
        /// is released, as leaving the page does.
        /// </summary>
        private static int Draft(Site olivia)
        {
            // Saving the header answers the text "Successfully Saved". The title carries the ID so
            // that page text checks find this request and no other.
            int wr = Create(olivia);
            Assert.Equal("Successfully Saved", olivia.Text(olivia.Post("/LotTraveler/Edit", "ID", wr, "Title", "Implant split " + wr,
                "WIPPartNumber", "WIP-1001", "ProcessFlow", "HEXFET-FLOW", "EngLotStartRequired", 1, "LotTypeConversion", 0,
                "ModuleIDs", 1, "DepartmentIDs", 2, "PurposeOfRequest", "Dose study", "SiliconOnHand", true)));
            olivia.Post("/LotTraveler/InsertMaterialDetail", "EPISiliconPartNumber", "EPI-100", "Quantity", 25, "Source", "Stock",
                "Supplier", "Acme", "LTWorkRequestID", wr);
            // The hold step is at operation sequence 40, after the lot's current sequence, which
            // the traveler tests rely on when they execute it.
            olivia.Post("/LotTraveler/InsertHoldStep", "BaseFlow", "HEXFET-FLOW", "Location", "4200", "OperSequence", "40", "Operation", "2000",
                "OperationDescription", "Gate etch", "ChangeInstructions", "Hold for review", "LTWorkRequestID", wr);
            olivia.Post("/LotTraveler/ReleaseLockOnDocument", "workRequestID", wr);
            return wr;
        }

        private static void Submit(Site olivia, int wr)
        {
            // The request is posted as an XMLHttpRequest and answers the text "Redirect". Document
            // type 6 matches the filter in Pending.
            Assert.Equal("Redirect", olivia.Text(olivia.Post("/LotTraveler/SubmitDocument?X-Requested-With=XMLHttpRequest", "workRequestID", wr, "documentType", 6)));
            // Her lock is released after submitting as well as after drafting.
            olivia.Post("/LotTraveler/ReleaseLockOnDocument", "workRequestID", wr);
        }

        private static void Approve(Site site, int wr, int step)
        {
            // Only an OK status is checked here; each test checks the resulting steps through
            // Pending or CloseDate.
            Assert.Equal(HttpStatusCode.OK, site.Post("/LotTraveler/Approve", "workRequestID", wr, "currentStep", step, "comments", "ok", "documentType", 6).StatusCode);
        }

        private static List<string> Pending(int wr)
        {
            // One "login step" string for each approval row still at ItemStatus 0, sorted. A user
            // holding two roles at a step appears twice: after a submit the list is "adam 1",
            // "adam 1", "admin 1".
            return Database.Values("SELECT U.LoginID || ' ' || A.Step FROM Approval A INNER JOIN Users U ON U.UserID = A.UserID " +
                "WHERE A.IssueID = @wr AND A.DocumentTypeID = 6 AND A.ItemStatus = 0 ORDER BY 1", new { wr });
        }

        private static string Where(Site site, int wr)
        {
            var response = site.Get("/LotTraveler/Edit?issueID=" + wr);
            // OK means the Edit page itself opened; otherwise the redirect names the action. For
            // example, "/LotTraveler/WorkRequestReadOnly?issueID=5" splits into "", "LotTraveler",
            // "WorkRequestReadOnly", "issueID=5", and index 2 is returned. An OK Edit leaves the
            // request locked by that user.
            return response.StatusCode == HttpStatusCode.OK ? "Edit" : response.Headers.Location.OriginalString.Split('/', '?')[2];
        }

        /// <summary>
        /// A request approved through steps 1 and 2, in its execution (step 3) with admin.
        /// </summary>
        private static int InExecution(Site olivia, Site adam, Site beth, Site admin)
        {
            int wr = Draft(olivia);
            Submit(olivia, wr);
            // Both step 1 approvers must approve before step 2 approves; the assertion shows that
            // only the step 3 task is left.
            Approve(adam, wr, 1);
            Approve(admin, wr, 1);
            Approve(beth, wr, 2);
            Assert.Equal(new[] { "admin 3" }, Pending(wr));
            return wr;
        }

        /// <summary>
        /// A lot of the request with its traveler, opened for revising by admin.
        /// </summary>
        private static int Traveler(Site admin, int wr, string lotNumber)
        {
            admin.Get("/LotTraveler/AddLots?lotNumbers=" + lotNumber + "&workRequestID=" + wr);
            // The lot's row ID, not its number, is what the traveler endpoints take.
            int lot = (int)admin.Rows("/LotTraveler/GetLotList", "workRequestID", wr).Single(l => (string)l["LotNumber"] == lotNumber)["ID"];
            admin.Post("/LotTraveler/CreateTaveler", "ltLotID", lot, "workRequestID", wr);
            // For the step 3 user, the display answers "Update", and the update page opens.
            Assert.Equal("Update", admin.Text(admin.Get("/LotTraveler/DisplayLotTraveler?ltLotID=" + lot)));
            Assert.Equal(HttpStatusCode.OK, admin.Get("/LotTraveler/LotTravelerUpdate?ltLotID=" + lot).StatusCode);
            return lot;
        }

        [Fact]
        public void ADraftIsSavedWithItsMaterialsHoldStepsAndAttachments()
        {
            using (var olivia = Site.SignedIn("olivia"))
            {
                int wr = Draft(olivia);
                Assert.Contains("value=\"Implant split " + wr + "\"", olivia.Text(olivia.Get("/LotTraveler/Edit?issueID=" + wr)));
                // SiliconOnHand is checked in the table because the Edit page text is only
                // searched for the title.
                Assert.True(Database.Scalar<bool>("SELECT SiliconOnHand FROM LTWorkRequest WHERE ID = @wr", new { wr }));
                // Part search answers '~'-joined fields, so one string holds the WIP part, the EPI
                // part, the flow and a description.
                Assert.Contains("WIP-1001~EPI-100~HEXFET-FLOW~HEXFET G7 100V", olivia.Json<List<string>>("/LotTraveler/SearchParts?searchText=WIP-10"));
                Assert.Contains(olivia.Json<List<Dictionary<string, object>>>("/LotTraveler/GetPartNumbers"), p => (string)p["PartNumber"] == "EPI-200");
                // Index 1 is the second operation of the flow at location 2100.
                Assert.Equal("1300", olivia.Json<List<Dictionary<string, object>>>("/LotTraveler/GetBaseFlowOperations?baseFlow=HEXFET-FLOW&location=2100")[1]["OperCode"]);

                var material = olivia.Rows("/LotTraveler/GetMaterialDetails", "workRequestID", wr).Single();
                // The material record read back after the update shows the new quantity of 20.
                olivia.Post("/LotTraveler/UpdateMaterialDetail", "ID", material["ID"], "EPISiliconPartNumber", "EPI-200", "Quantity", 20, "LTWorkRequestID", wr);
                Assert.Equal(20, olivia.Json<Dictionary<string, object>>("/LotTraveler/GetMaterialRecord?materialID=" + material["ID"])["Quantity"]);
                olivia.Post("/LotTraveler/DeleteMaterialDetail", "ID", material["ID"]);
                Assert.Empty(olivia.Rows("/LotTraveler/GetMaterialDetails", "workRequestID", wr));

                var step = olivia.Rows("/LotTraveler/GetHoldSteps", "workRequestID", wr).Single();
                // Changing the location to 5100 is checked in the list below, and the step row is
                // kept for the attachment checks.
                olivia.Post("/LotTraveler/UpdateHoldStep", "ID", step["ID"], "BaseFlow", "HEXFET-FLOW", "Location", "5100", "OperSequence", "50",
                    "Operation", "3000", "LTWorkRequestID", wr);
                Assert.Equal("5100", olivia.Rows("/LotTraveler/GetHoldSteps", "workRequestID", wr).Single()["Location"]);

                // The SWR number is read from the table because both attachment uploads need it.
                int swr = Database.Scalar<int>("SELECT SWRNumber FROM LTWorkRequest WHERE ID = @wr", new { wr });
                olivia.Upload("/LotTraveler/AttachSaveWorkRequest", "files", "plan.txt", System.Text.Encoding.ASCII.GetBytes("the plan"),
                    "workRequestID", wr, "currentRevision", 1, "swrNo", swr, "comments", "first", "docType", "Plan");
                olivia.Upload("/LotTraveler/HoldStepAttachSave", "HoldStepAttachment", "recipe.txt", System.Text.Encoding.ASCII.GetBytes("the recipe"),
                    "holdStepID", step["ID"], "currentRevision", 1, "swrNo", swr, "docType", "Recipe", "comments", "");
                var plan = olivia.Rows("/LotTraveler/GetWorkRequestAttachments", "workRequestID", wr).Single();
                // typeOfDoc=0 picks the request attachment, which is found by its GUID and SWR
                // number.
                Assert.Equal("the plan", olivia.Text(olivia.Get("/LotTraveler/DownloadFile?fileGuid=" + plan["FileGUID"] + "&swrNumber=" + plan["SWRNumber"] + "&typeOfDoc=0")));
                olivia.Post("/LotTraveler/UpdateWorkRequestAttachment", "ID", plan["ID"], "DocType", "Layout", "Comments", "second");
                Assert.Equal("second", olivia.Json<Dictionary<string, object>>("/LotTraveler/GetWorkRequestAttachDetail?wrAttachmentID=" + plan["ID"])["Comments"]);
                olivia.Post("/LotTraveler/DeleteWorkRequestAttachment", "ID", plan["ID"]);
                Assert.Empty(olivia.Rows("/LotTraveler/GetWorkRequestAttachments", "workRequestID", wr));

                // The hold step page carries the SWR number in its hidden swrNo field, the same
                // number the attachment row holds.
                Assert.Contains("name=\"swrNo\" value=\"" + plan["SWRNumber"] + "\"", olivia.Text(olivia.Get("/LotTraveler/GetHoldStep?holdStepID=" + step["ID"])));
                var recipe = olivia.Rows("/LotTraveler/GetHoldStepAttachments", "holdStepID", step["ID"]).Single();
                olivia.Post("/LotTraveler/DeleteHoldStepAttachment", "ID", recipe["ID"]);
                Assert.Empty(olivia.Rows("/LotTraveler/GetHoldStepAttachments", "holdStepID", step["ID"]));
            }
        }

        [Fact]
        public void EditGoesToThePageOfTheRequestsStateAndItsLock()
        {
            using (var olivia = Site.SignedIn("olivia"))
            using (var adam = Site.SignedIn("adam"))
            using (var beth = Site.SignedIn("beth"))
            using (var admin = Site.SignedIn("admin"))
            {
                int wr = Draft(olivia);
                // The draft opens for its originator and stays locked to her. The next user is
                // sent to the read-only page until she releases it.
                Assert.Equal("Edit", Where(olivia, wr));
                Assert.Equal("True", olivia.Text(olivia.Get("/LotTraveler/IsWorkRequestDocLockedByUser?workRequestID=" + wr)));
                Assert.Equal("WorkRequestReadOnly", Where(adam, wr));
                olivia.Post("/LotTraveler/ReleaseLockOnDocument", "workRequestID", wr);

                Submit(olivia, wr);
                // After submit, a step 1 approver gets the approval page, while the step 2
                // approver only sees the request read-only.
                Assert.Equal("WorkRequestApproval", Where(adam, wr));
                Assert.Equal("WorkRequestReadOnly", Where(beth, wr));
                Approve(adam, wr, 1);
                Approve(admin, wr, 1);
                Approve(beth, wr, 2);
                // At step 3 its approver gets the revision page, and the originator is only shown
                // the request read-only.
                Assert.Equal("WorkRequestRevision", Where(admin, wr));
                Assert.Equal("WorkRequestReadOnly", Where(olivia, wr));

                // The Where call above left the request locked by the step 3 approver, so the lock
                // is released before the step 3 approval.
                admin.Post("/LotTraveler/ReleaseLockOnDocument", "workRequestID", wr);
                // Once step 3 is approved, even its approver is sent to the read-only page.
                Approve(admin, wr, 3);
                Assert.Equal("WorkRequestReadOnly", Where(admin, wr));
            }
        }

        [Fact]
        public void ARequestIsApprovedStepByStepWithItsMailsAndPrinted()
        {
            var mail = new Mail();
            using (var olivia = Site.SignedIn("olivia"))
            using (var adam = Site.SignedIn("adam"))
            using (var beth = Site.SignedIn("beth"))
            using (var admin = Site.SignedIn("admin"))
            {
                int wr = Draft(olivia);
                Submit(olivia, wr);
                // The module and department choices of the draft give two step 1 rows to the same
                // user and one to the other approver.
                Assert.Equal(new[] { "adam 1", "adam 1", "admin 1" }, Pending(wr));
                Assert.True(mail.SentTo("adam@fab.example", "/LotTraveler/Edit?issueID=" + wr));
                Assert.Equal(HttpStatusCode.OK, adam.Get("/LotTraveler/WorkRequestApproval?issueID=" + wr).StatusCode);
                Approve(adam, wr, 1);
                Approve(admin, wr, 1);
                Assert.True(mail.SentTo("beth@fab.example", "/LotTraveler/Edit?issueID=" + wr));
                Approve(beth, wr, 2);
                Assert.True(mail.SentTo("admin@fab.example", "/LotTraveler/Edit?issueID=" + wr));
                // Same lock release as in the state test. Approving step 3 sets CloseDate and
                // mails the originator with the request's SWR number.
                admin.Post("/LotTraveler/ReleaseLockOnDocument", "workRequestID", wr);
                Approve(admin, wr, 3);
                Assert.NotNull(Database.Scalar<DateTime?>("SELECT CloseDate FROM LTWorkRequest WHERE ID = @wr", new { wr }));
                int swr = Database.Scalar<int>("SELECT SWRNumber FROM LTWorkRequest WHERE ID = @wr", new { wr });
                Assert.True(mail.SentTo("olivia@fab.example", "Work Request " + swr + " is approved"));
                // The approval log is keyed by SWR number, so it covers every revision of the
                // request.
                Assert.Contains(olivia.Rows("/LotTraveler/ApprovalLogHistory_Read", "swrNumber", swr), r => ((string)r["Operation"]).StartsWith("Approve"));
                Assert.Contains("Implant split " + wr, olivia.Text(olivia.Get("/LotTraveler/WorkRequestReadOnly?issueID=" + wr)));
                // The PDF is checked by its content type and its leading "%PDF" bytes.
                var pdf = olivia.Get("/LotTraveler/DisplayWorkRequestPDF?workRequestID=" + wr);
                Assert.Equal("application/pdf", pdf.Content.Headers.ContentType.MediaType);
                Assert.StartsWith("%PDF", olivia.Text(pdf));
            }
        }

        [Fact]
        public void ARequestIsRejectedToItsOriginatorAndItsApproversAndOriginatorChanged()
        {
            var mail = new Mail();
            using (var olivia = Site.SignedIn("olivia"))
            using (var adam = Site.SignedIn("adam"))
            using (var admin = Site.SignedIn("admin"))
            {
                int wr = Draft(olivia);
                Submit(olivia, wr);
                // Both of the approver's step 1 rows move to user 4, who then holds two pending
                // rows.
                adam.Post("/LotTraveler/ReAssignApproval", "workRequestID", wr, "userIDs", 4, "step", 1, "docType", 6);
                Assert.Equal(new[] { "admin 1", "beth 1", "beth 1" }, Pending(wr));
                Assert.True(mail.SentTo("beth@fab.example", "was re-assigned to you"));
                // The originator is not an admin, so the admin reassignment answers a server
                // error.
                Assert.Equal(HttpStatusCode.InternalServerError, olivia.Post("/LotTraveler/ReAssignApproverByAdmin", "workRequestID", wr,
                    "reAssignApproverFrom", 4, "reAssignApproverTo", 2, "step", 1, "docType", 6).StatusCode);
                // All of user 4's rows go to user 3. Adding user 4 back gives them one new row,
                // which leads to the four sorted rows asserted below.
                admin.Post("/LotTraveler/ReAssignApproverByAdmin", "workRequestID", wr, "reAssignApproverFrom", 4, "reAssignApproverTo", 3, "step", 1, "docType", 6);
                admin.Post("/LotTraveler/AddAdditionalApproval", "workRequestID", wr, "step", 1, "userIDs", "4~", "docType", 6);
                Assert.Equal(new[] { "adam 1", "adam 1", "admin 1", "beth 1" }, Pending(wr));
                admin.Post("/LotTraveler/ReAssignOriginatorByAdmin", "workRequestID", wr, "comments", "moved", "newOriginatorId", 3);
                // The new originator is user 3, so the rejection mail below goes to that
                // approver's session user and not to the drafter.
                Assert.Equal(3, Database.Scalar<int>("SELECT OriginatorID FROM LTWorkRequest WHERE ID = @wr", new { wr }));

                // Rejecting step 1 resets CurrentStep to 0 and leaves no pending approval rows.
                admin.Post("/LotTraveler/Reject", "workRequestID", wr, "currentStep", 1, "comments", "no", "docType", 6);
                Assert.Equal(0, Database.Scalar<int>("SELECT CurrentStep FROM LTWorkRequest WHERE ID = @wr", new { wr }));
                Assert.Empty(Pending(wr));
                Assert.True(mail.SentTo("adam@fab.example", "was rejected by Ada Admin"));
            }
        }

        [Fact]
        public void ARevisionIsMadeOnceAnEditingSessionAndMailed()
        {
            var mail = new Mail();
            using (var olivia = Site.SignedIn("olivia"))
            using (var adam = Site.SignedIn("adam"))
            using (var beth = Site.SignedIn("beth"))
            using (var admin = Site.SignedIn("admin"))
            {
                int wr = InExecution(olivia, adam, beth, admin);
                // This Where call opens the revision page and takes the edit session in which the
                // revision is saved.
                Assert.Equal("WorkRequestRevision", Where(admin, wr));
                // The first save in an editing session creates a new request row and answers its
                // ID. The originator is mailed a read-only link to the new ID.
                int revised = int.Parse(admin.Text(admin.Post("/LotTraveler/SaveRevision", "ID", wr, "Title", "Revised " + wr, "RevisionComments", "More wafers", "CurrentStep", 3)));
                Assert.NotEqual(wr, revised);
                Assert.True(mail.SentTo("olivia@fab.example", "/LotTraveler/WorkRequestReadOnly?issueID=" + revised));
                // A second save on the revised request answers an empty body. It updates that
                // row's title instead of creating another revision.
                Assert.Equal("", admin.Text(admin.Post("/LotTraveler/SaveRevision", "ID", revised, "Title", "Revised again " + wr)));
                // Adding a hold step to the revision answers the revised ID.
                Assert.Equal(revised.ToString(), admin.Text(admin.Post("/LotTraveler/InsertHoldStepRevision", "ID", revised,
                    "LTHoldStep.BaseFlow", "HEXFET-FLOW", "LTHoldStep.Location", "5100", "LTHoldStep.OperSequence", "50", "LTHoldStep.LTWorkRequestID", revised)));

                int swr = Database.Scalar<int>("SELECT SWRNumber FROM LTWorkRequest WHERE ID = @wr", new { wr });
                // Both rows share one SWR number, the original first by ID.
                Assert.Equal(new[] { wr, revised }, Database.Values("SELECT ID FROM LTWorkRequest WHERE SWRNumber = @swr ORDER BY ID", new { swr }).Select(int.Parse));
                Assert.Equal("Revised again " + wr, Database.Scalar<string>("SELECT Title FROM LTWorkRequest WHERE ID = @revised", new { revised }));
                // The revision holds the copied hold step plus the new one, and only the step 3
                // task is pending on it.
                Assert.Equal(2, admin.Rows("/LotTraveler/GetHoldSteps", "workRequestID", revised).Count);
                Assert.Equal(new[] { "admin 3" }, Pending(revised));
                // Row 1 of the history holds the revision's comments.
                Assert.Equal("More wafers", admin.Rows("/LotTraveler/GetWorkRequestRevisionHistory", "swrNumber", swr)[1]["Comments"]);
            }
        }

        [Fact]
        public void ALotsTravelerIsRevisedExecutedAndClosed()
        {
            var mail = new Mail();
            using (var olivia = Site.SignedIn("olivia"))
            using (var adam = Site.SignedIn("adam"))
            using (var beth = Site.SignedIn("beth"))
            using (var admin = Site.SignedIn("admin"))
            {
                int wr = InExecution(olivia, adam, beth, admin);
                Assert.Contains("L12347.1", admin.Json<List<string>>("/LotTraveler/SearchLots?searchText=L1234&searchBy=LotNo"));
                int lot = Traveler(admin, wr, "L12345.1");
                Assert.True(mail.SentTo("olivia@fab.example", "The traveler of lot L12345.1 of work request"));
                // The originator gets a read-only display whose text starts with "Readonly~1".
                Assert.StartsWith("Readonly~1", olivia.Text(olivia.Get("/LotTraveler/DisplayLotTraveler?ltLotID=" + lot)));

                // Sequence 10 comes before the lot's current sequence, so the hold step is refused
                // with this message. Sequence 50 lies ahead and is accepted.
                string passed = admin.Text(admin.Post("/LotTraveler/InsertLotTravHoldStepRevision", "LTLotID", lot, "Location", "1100", "OperSequence", "10", "Operation", "1000"));
                Assert.Equal("Cannot add the Hold Step as the step has already been passed in the Mfg Process.", passed);
                Assert.Equal("Success", admin.Text(admin.Post("/LotTraveler/InsertLotTravHoldStepRevision", "LTLotID", lot, "Location", "5100",
                    "OperSequence", "50", "Operation", "3000", "OperationDescription", "Source implant", "RevisionComments", "Implant hold")));
                // The accepted hold step adds revision 2 to the traveler's first revision and
                // mails the originator.
                Assert.Equal(new[] { "1", "2" }, admin.Json<List<Dictionary<string, object>>>("/LotTraveler/GetLotTravRevisions?ltLotID=" + lot).Select(r => r["RevisionNumber"].ToString()));
                Assert.Contains(mail.Sent(), m => m.Contains("To: olivia@fab.example") && m.Contains("L12345.1") && m.Contains("was revised"));

                // The gate etch step at sequence 40 is found among the pending steps. Completing
                // it signs it off in the admin's name.
                var gateEtch = admin.Rows("/LotTraveler/GetLotTravHoldStepsPending", "LotID", lot).Single(s => (string)s["OperSequence"] == "40");
                admin.Post("/LotTraveler/UpdateLotTravlerExecution", "currentHoldStepID", gateEtch["ID"], "taskComments", "held", "taskcompleted", true);
                Assert.Equal("Ada Admin", admin.Rows("/LotTraveler/GetLotTravHoldStepsCompleted", "LotID", lot).Single()["SignedOffByName"]);
                // Revision 1 still lists only its single original hold step.
                Assert.Single(admin.Rows("/LotTraveler/GetLotTravHoldStepsByRevision", "LotID", lot, "revisionNumber", 1));

                // revisionNumber=-1 is passed as it stands. Only the "%PDF" start of the answer is
                // checked.
                var pdf = admin.Get("/LotTraveler/DisplayLotTravlerPdf?ltLotID=" + lot + "&revisionNumber=-1");
                Assert.StartsWith("%PDF", admin.Text(pdf));
                // Closing answers "C". After that the update page redirects, and the page it
                // points to opens with OK.
                Assert.Equal("C", admin.Text(admin.Post("/LotTraveler/CloseTraveler", "ltLotID", lot, "reason", "Lot done")));
                var closed = admin.Get("/LotTraveler/LotTravelerUpdate?ltLotID=" + lot);
                Assert.Equal(HttpStatusCode.OK, admin.Get(closed.Headers.Location.OriginalString).StatusCode);
            }
        }

        [Fact]
        public void ATravelerRevisionIsUndoneWhenItsChangeFails()
        {
            using (var olivia = Site.SignedIn("olivia"))
            using (var adam = Site.SignedIn("adam"))
            using (var beth = Site.SignedIn("beth"))
            using (var admin = Site.SignedIn("admin"))
            {
                int wr = InExecution(olivia, adam, beth, admin);
                int lot = Traveler(admin, wr, "L12348.1");
                var step = admin.Rows("/LotTraveler/GetLotTravHoldSteps", "LotID", lot).Single();
                // The only hold step is signed off before its revision is attempted.
                admin.Post("/LotTraveler/UpdateLotTravlerExecution", "currentHoldStepID", step["ID"], "taskComments", "", "taskcompleted", true);

                string answer = admin.Text(admin.Post("/LotTraveler/UpdateLotTravHoldStepRevision", "ID", step["ID"], "LTLotID", lot,
                    "LotTravelerRevisionID", step["LotTravelerRevisionID"], "Location", "4200", "OperSequence", "40", "Operation", "2000"));
                // The failed change leaves one revision and the same hold step ID, so the revision
                // it began is not kept.
                Assert.StartsWith("There was a problem while creating the revision", answer);
                Assert.Single(admin.Json<List<Dictionary<string, object>>>("/LotTraveler/GetLotTravRevisions?ltLotID=" + lot));
                Assert.Equal(step["ID"], admin.Rows("/LotTraveler/GetLotTravHoldSteps", "LotID", lot).Single()["ID"]);
            }
        }

        [Fact]
        public void TheExecutionStepIsApprovedFromThePageTheMailLinksTo()
        {
            using (var olivia = Site.SignedIn("olivia"))
            using (var adam = Site.SignedIn("adam"))
            using (var beth = Site.SignedIn("beth"))
            using (var admin = Site.SignedIn("admin"))
            {
                int wr = InExecution(olivia, adam, beth, admin);
                // Edit redirects the step 3 user to a page that shows an Approve button.
                var page = admin.Get("/LotTraveler/Edit?issueID=" + wr);
                Assert.Contains(">Approve</button>", admin.Text(admin.Get(page.Headers.Location.OriginalString)));
                // No ReleaseLockOnDocument call comes before this approval, yet it still sets
                // CloseDate.
                Approve(admin, wr, 3);
                Assert.NotNull(Database.Scalar<DateTime?>("SELECT CloseDate FROM LTWorkRequest WHERE ID = @wr", new { wr }));
            }
        }

        [Fact]
        public void TheListLinksARevisedRequestToItsCurrentRevisionAndFindsItsLots()
        {
            using (var olivia = Site.SignedIn("olivia"))
            using (var adam = Site.SignedIn("adam"))
            using (var beth = Site.SignedIn("beth"))
            using (var admin = Site.SignedIn("admin"))
            {
                int wr = InExecution(olivia, adam, beth, admin);
                admin.Get("/LotTraveler/AddLots?lotNumbers=L12347.1&workRequestID=" + wr);
                // The Edit request comes before SaveRevision, as the Where call does in the
                // revision test.
                admin.Get("/LotTraveler/Edit?issueID=" + wr);
                int revised = int.Parse(admin.Text(admin.Post("/LotTraveler/SaveRevision", "ID", wr, "Title", "Revised " + wr, "RevisionComments", "More wafers", "CurrentStep", 3)));
                int swr = Database.Scalar<int>("SELECT SWRNumber FROM LTWorkRequest WHERE ID = @wr", new { wr });
                // The home list keys a request by its SWR number (IssueID) and links to the
                // revised row's ID.
                Assert.Equal(revised, olivia.Rows("/Home/GetWorkRequests").Single(r => (int)r["IssueID"] == swr)["WorkRequestID"]);
                // The lot list is asked for by SWR number, and it finds the lot that was added to
                // the original row.
                Assert.Equal("L12347.1", olivia.Rows("/Home/GetLotList", "workRequestID", swr).Single()["LotNumber"]);
            }
        }

        [Fact]
        public void ADraftsStartQuantityIsSaved()
        {
            using (var olivia = Site.SignedIn("olivia"))
            {
                int wr = Create(olivia);
                // The header can be saved with only a title and a start quantity, and the table
                // keeps 48.
                Assert.Equal("Successfully Saved", olivia.Text(olivia.Post("/LotTraveler/Edit", "ID", wr, "Title", "Start quantity", "StartQty", 48)));
                Assert.Equal(48, Database.Scalar<int>("SELECT StartQty FROM LTWorkRequest WHERE ID = @wr", new { wr }));
            }
        }

        [Fact]
        public void ADraftIsSavedAfterTheReloadedPagesOldReleaseOfTheLock()
        {
            using (var olivia = Site.SignedIn("olivia"))
            {
                int wr = Create(olivia);
                // The OK Edit locks the draft to her. The release that follows stands for the old
                // page's release after a reload, and the save must still succeed after it.
                Assert.Equal(HttpStatusCode.OK, olivia.Get("/LotTraveler/Edit?issueID=" + wr).StatusCode);
                olivia.Post("/LotTraveler/ReleaseLockOnDocument", "workRequestID", wr);
                Assert.Equal("Successfully Saved", olivia.Text(olivia.Post("/LotTraveler/Edit", "ID", wr, "Title", "After a reload")));
            }
        }
    }
}
