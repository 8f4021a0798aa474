/*
 * The tests drive 8D corrective actions through their pages over HTTP, as several signed-in users,
 * and check the outcome through page replies, database reads and the mails collected by a Mail
 * object. Create opens a new action and reads its number from the redirect; Save posts one fixed
 * form for it, and its TriggerApproval flag starts the approval flow. Step reads the action's
 * approval step from the table, so tests can follow the flow after each approve or reject. Every
 * test creates its own action, and the Mail object is made before the sessions so that it sees
 * every mail the test causes.
 */
using System.Linq;
using System.Net;
using System.Text;
using Xunit;

namespace Fab2ApprovalSystem.Tests
{
    /// <summary>
    /// Corrective actions (8D) through the site, as their pages use them: D0 to D8 with items and files, then the
    /// approval by adam (QA, sub-role 'Quality / Probe', step 1) and beth (8D QA, step 2).
    /// </summary>
    public class CorrectiveActionTests
    {
        private static int Create(Site site)
        {
            var response = site.Get("/CorrectiveAction/Create");
            Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
            // The action number is the last '='-separated piece of the redirect Location, as with
            // change control plans.
            return int.Parse(response.Headers.Location.OriginalString.Split('=').Last());
        }

        /// <summary>
        /// Saves the page's form of olivia's corrective action with beth as D1 assignee; "TriggerApproval" true starts its approval.
        /// </summary>
        private static string Save(Site site, int ca, bool triggerApproval, int currentAssignee = 0)
        {
            // D1AssigneeID is 4 (Beth); a mail goes to her only when CurrentD1AssigneeID differs,
            // as the first test shows with 0 and then 4. D0Completed and D4Completed are set, but
            // D3 is not.
            return site.Text(site.Post("/CorrectiveAction/Edit", "CANo", ca, "RequestorID", 2, "WorkFlowNumber", 1, "CATitle", "Particles " + ca,
                "D1AssigneeID", 4, "CurrentD1AssigneeID", currentAssignee, "CASourceID", 3, "D8DueDate", "2027-01-15",
                "D2ProblemDescription", "Particles on lot L1", "D0Completed", true, "D4RootCause1", "Worn seal", "D4Completed", true,
                "ModuleIDs", 1, "ModuleIDs", 2, "RiskAssessmentAreaIDs", 2, "TeamMemberIDs", 3, "TriggerApproval", triggerApproval));
        }

        private static int Step(int ca)
        {
            // CurrentStep is 0 before approval starts or after a rejection, 1 and 2 for the two
            // approval steps.
            return Database.Scalar<int>("SELECT CurrentStep FROM _8DCorrectiveAction WHERE CANo = @ca", new { ca });
        }

        [Fact]
        public void ACorrectiveActionIsFilledInWithItsAssigneesMailAndD2D4FilesAndLockedWhileEdited()
        {
            var mail = new Mail();
            using (var olivia = Site.SignedIn("olivia"))
            using (var adam = Site.SignedIn("adam"))
            {
                int ca = Create(olivia);
                // The first save mails Beth the edit link; the second passes 4 as the current
                // assignee, which already matches, so no second mail is sent.
                Assert.Equal("Successfully Saved", Save(olivia, ca, false));
                Assert.True(mail.SentTo("beth@fab.example", "/CorrectiveAction/Edit?issueID=" + ca));
                Assert.Equal("Successfully Saved", Save(olivia, ca, false, 4));
                Assert.Single(mail.Sent());

                var page = olivia.Text(olivia.Get("/CorrectiveAction/Edit?issueID=" + ca));
                Assert.Contains("Particles on lot L1", page);
                // D4Completed was posted true, so D4 gets a complete date; D3 was not, so its date
                // stays null.
                Assert.NotNull(Database.Scalar<System.DateTime?>("SELECT D4CompleteDate FROM _8DCorrectiveAction WHERE CANo = @ca", new { ca }));
                Assert.Null(Database.Scalar<System.DateTime?>("SELECT D3CompleteDate FROM _8DCorrectiveAction WHERE CANo = @ca", new { ca }));
                // Repeated ModuleIDs keys save one module row per value, read back as text in
                // order.
                Assert.Equal(new[] { "1", "2" }, Database.Values("SELECT ModuleID::text FROM _8DCAModule WHERE CANo = @ca ORDER BY 1", new { ca }));
                Assert.Contains(olivia.Rows("/Home/GetCorrectiveActionList"), r => (int)r["CANo"] == ca && (string)r["D1AssigneeName"] == "Beth Approver");

                // D2 and D4 files are kept in separate lists, and each is read back from its own
                // list.
                olivia.Upload("/CorrectiveAction/D2FilesAttachSave", "D2Files", "wafer.txt", Encoding.ASCII.GetBytes("wafer map"), "caNo", ca);
                olivia.Upload("/CorrectiveAction/D4FilesAttachSave", "D4Files", "fishbone.txt", Encoding.ASCII.GetBytes("causes"), "caNo", ca);
                var d2 = olivia.Rows("/CorrectiveAction/GetD2AttachmentList", "caNo", ca).Single();
                Assert.Equal("fishbone.txt", olivia.Rows("/CorrectiveAction/GetD4AttachmentList", "caNo", ca).Single()["FileName"]);
                Assert.Equal("wafer map", olivia.Text(olivia.Get("/CorrectiveAction/DownloadCAAttachment?fileGuid=" + d2["FileGUID"] + "&caNo=" + ca)));
                olivia.Post("/CorrectiveAction/DeleteCAAttachment", "attachmentID", d2["ID"]);
                Assert.Empty(olivia.Rows("/CorrectiveAction/GetD2AttachmentList", "caNo", ca));

                // While olivia holds the lock, adam's edit request is redirected to ReadOnlyCA;
                // here the lock is released with a GET, and adam's edit then opens.
                Assert.Equal("/CorrectiveAction/ReadOnlyCA?caNo=" + ca, adam.Get("/CorrectiveAction/Edit?issueID=" + ca).Headers.Location.OriginalString);
                Assert.Contains("Particles on lot L1", adam.Text(adam.Get("/CorrectiveAction/ReadOnlyCA?caNo=" + ca)));
                olivia.Get("/CorrectiveAction/ReleaseLockOnDocument?issueID=" + ca);
                Assert.Equal(HttpStatusCode.OK, adam.Get("/CorrectiveAction/Edit?issueID=" + ca).StatusCode);
            }
        }

        [Fact]
        public void D3D5D6AndD7ItemsMailTheirOwnersOnAssignmentAndKeepTheirFiles()
        {
            var mail = new Mail();
            using (var olivia = Site.SignedIn("olivia"))
            {
                int ca = Create(olivia);
                // Assigning a D3 owner mails that owner; the update keeps the same owner as its
                // current owner, so the mail count stays at one.
                olivia.Post("/CorrectiveAction/InsertD3ContainmentAction", "CANo", ca, "ContainmentAction", "Hold the lots", "ResponsibilityOwnerID", 3);
                var d3 = olivia.Rows("/CorrectiveAction/GetD3ContainmentActionsList", "caNo", ca).Single();
                Assert.Equal("Adam Approver", d3["ResponsibilityOwnerName"]);
                Assert.True(mail.SentTo("adam@fab.example", "/CorrectiveAction/Edit?issueID=" + ca));
                olivia.Post("/CorrectiveAction/UpdateD3ContainmentAction", "ID", d3["ID"], "CANo", ca, "ContainmentAction", "Hold the lots",
                    "Result", "Held", "ResponsibilityOwnerID", 3, "CurrentResponsibilityOwnerID", 3);
                Assert.Single(mail.Sent());
                olivia.Post("/CorrectiveAction/DeletetD3ContainmentActionItem", "d3ContainmentActionID", d3["ID"]);
                Assert.Empty(olivia.Rows("/CorrectiveAction/GetD3ContainmentActionsList", "caNo", ca));

                // ImprovementID takes IDs separated by commas, and the list shows their names
                // joined by ", ".
                olivia.Post("/CorrectiveAction/InsertD5D6CAItem", "CANo", ca, "CorrectiveAction", "New seal", "ImprovementID", "1,3");
                var d5 = olivia.Rows("/CorrectiveAction/GetD5D6CorrectivetActionList", "caNo", ca).Single();
                Assert.Equal("Poka-yoke, Training", d5["Improvement"]);
                // Moving the owner from 0 to 4 mails Beth; the upload below is tied to the item
                // through d5d6CAID.
                olivia.Post("/CorrectiveAction/UpdateD5D6CAItem", "ID", d5["ID"], "CANo", ca, "CorrectiveAction", "New seal",
                    "ResponsibilityOwnerID", 4, "CurrentResponsibilityOwnerID", 0);
                Assert.True(mail.SentTo("beth@fab.example", "/CorrectiveAction/Edit?issueID=" + ca));
                olivia.Upload("/CorrectiveAction/SaveD5D6CA_Attachemnt", "D5D6CA_Attachemnt", "seal.txt", Encoding.ASCII.GetBytes("seal"),
                    "d5d6CAID", d5["ID"], "caNo", ca);
                Assert.Equal("seal.txt", olivia.Rows("/CorrectiveAction/GetD5D6ItemAttachments", "d5d6CAID", d5["ID"]).Single()["FileName"]);
                Assert.Contains("New seal", olivia.Text(olivia.Get("/CorrectiveAction/GetD5D6CAItem?d5d6CAID=" + d5["ID"])));
                olivia.Post("/CorrectiveAction/DeleteD5D6CAItem", "d5d6CAID", d5["ID"]);
                Assert.Empty(olivia.Rows("/CorrectiveAction/GetD5D6CorrectivetActionList", "caNo", ca));

                // A new D7 item mails its owner on insert, making Beth's second mail in this test.
                olivia.Post("/CorrectiveAction/InsertD7PAItem", "CANo", ca, "PreventiveAction", "Seal checks in PM", "ResponsibilityOwnerID", 4);
                var d7 = olivia.Rows("/CorrectiveAction/GetD7PreventiveActionList", "caNo", ca).Single();
                Assert.Equal(2, mail.Sent().Count(m => m.Contains("To: beth@fab.example")));
                olivia.Upload("/CorrectiveAction/SaveD7PA_Attachemnt", "D7PA_Attachemnt", "pm.txt", Encoding.ASCII.GetBytes("pm"), "d7PAID", d7["ID"], "caNo", ca);
                Assert.Equal("pm.txt", olivia.Rows("/CorrectiveAction/GetD7ItemAttachments", "d7PAID", d7["ID"]).Single()["FileName"]);
                Assert.Contains("Seal checks in PM", olivia.Text(olivia.Get("/CorrectiveAction/GetD7PAItem?d7paID=" + d7["ID"])));
                olivia.Post("/CorrectiveAction/DeleteD7PAItem", "d7PAID", d7["ID"]);
                Assert.Empty(olivia.Rows("/CorrectiveAction/GetD7PreventiveActionList", "caNo", ca));
            }
        }

        [Fact]
        public void TheApprovalGoesStepByStepWithMailsAndItsLastStepClosesTheActionAndFreesItsAudit()
        {
            var mail = new Mail();
            using (var olivia = Site.SignedIn("olivia"))
            using (var adam = Site.SignedIn("adam"))
            using (var beth = Site.SignedIn("beth"))
            {
                int ca = Create(olivia);
                // The audit finding is tied to this action by CANo; CheckCAStatus returns "1"
                // while the action is open and "0" once it is closed.
                int audit = int.Parse(olivia.Get("/Audit/Create").Headers.Location.OriginalString.Split('=').Last());
                olivia.Post("/Audit/InsertAuditFindingsItem", "AuditNo", audit, "Findings", "Particles", "FindingType", "Major", "CANo", ca);
                Assert.Equal("1", olivia.Text(olivia.Post("/Audit/CheckCAStatus", "auditNo", audit)));

                // With TriggerApproval the save message changes and the step becomes 1. The
                // subject pads the number to five digits, so action 42 reads "C00042".
                Assert.Equal("Successfully Saved...Approval initiated!", Save(olivia, ca, true));
                Assert.Equal(1, Step(ca));
                Assert.True(mail.SentTo("adam@fab.example", "Corrective action C" + ca.ToString("00000") + " is waiting for your approval"));
                // Once approval starts, the originator only gets ReadOnlyCA, while the step-1
                // approver gets the edit page; adam releases the lock before approving.
                Assert.Equal("/CorrectiveAction/ReadOnlyCA?caNo=" + ca, olivia.Get("/CorrectiveAction/Edit?issueID=" + ca).Headers.Location.OriginalString);
                Assert.Equal(HttpStatusCode.OK, adam.Get("/CorrectiveAction/Edit?issueID=" + ca).StatusCode);
                adam.Get("/CorrectiveAction/ReleaseLockOnDocument?issueID=" + ca);

                // Each approval moves the step on and mails the next approver; Beth's step-2
                // approval sets ClosedDate and mails every member listed below.
                adam.Post("/CorrectiveAction/Approve", "issueID", ca, "currentStep", 1, "comments", "ok");
                Assert.Equal(2, Step(ca));
                Assert.True(mail.SentTo("beth@fab.example", "is waiting for your approval"));
                beth.Post("/CorrectiveAction/Approve", "issueID", ca, "currentStep", 2, "comments", "ok");
                Assert.NotNull(Database.Scalar<System.DateTime?>("SELECT ClosedDate FROM _8DCorrectiveAction WHERE CANo = @ca", new { ca }));
                foreach (var member in new[] { "olivia", "beth", "adam" })
                {
                    Assert.True(mail.SentTo(member + "@fab.example", "is approved and closed"));
                }
                Assert.Equal("0", olivia.Text(olivia.Post("/Audit/CheckCAStatus", "auditNo", audit)));
                // A closed action opens read-only even for its last approver.
                Assert.Equal("/CorrectiveAction/ReadOnlyCA?caNo=" + ca, beth.Get("/CorrectiveAction/Edit?issueID=" + ca).Headers.Location.OriginalString);
            }
        }

        [Fact]
        public void ARejectionSendsTheActionBackToItsAssignee()
        {
            var mail = new Mail();
            using (var olivia = Site.SignedIn("olivia"))
            using (var adam = Site.SignedIn("adam"))
            using (var beth = Site.SignedIn("beth"))
            {
                int ca = Create(olivia);
                Save(olivia, ca, true);
                olivia.Get("/CorrectiveAction/ReleaseLockOnDocument?issueID=" + ca);
                // A rejection sets the step back to 0 and mails the D1 assignee the rejecter's
                // name and comments; Beth can then edit the action again.
                adam.Post("/CorrectiveAction/Reject", "issueID", ca, "currentStep", 1, "comments", "root cause is weak");
                Assert.Equal(0, Step(ca));
                Assert.True(mail.SentTo("beth@fab.example", "was rejected by Adam Approver: root cause is weak"));
                Assert.Equal(HttpStatusCode.OK, beth.Get("/CorrectiveAction/Edit?issueID=" + ca).StatusCode);
            }
        }

        [Fact]
        public void ApproversAreAddedAndReAssignedWithTheirMails()
        {
            var mail = new Mail();
            using (var olivia = Site.SignedIn("olivia"))
            using (var adam = Site.SignedIn("adam"))
            using (var admin = Site.SignedIn("admin"))
            {
                int ca = Create(olivia);
                Save(olivia, ca, true);
                // Adding user 4 (Beth) as an extra step-1 approver mails her the approval request.
                olivia.Post("/CorrectiveAction/AddAdditionalApproval", "issueID", ca, "step", 1, "userIDs", "4~");
                Assert.True(mail.SentTo("beth@fab.example", "is waiting for your approval"));
                // Adam hands his own step-1 approval to user 2, olivia, who is mailed about it.
                adam.Post("/CorrectiveAction/ReAssignApproval", "issueID", ca, "userIDs", 2, "step", 1);
                Assert.True(mail.SentTo("olivia@fab.example", "is re-assigned to you"));
                // Moving another approver's task is admin-only: olivia's request fails with a
                // server error, and admin's moves Beth's task to user 1.
                Assert.Equal(HttpStatusCode.InternalServerError, olivia.Post("/CorrectiveAction/ReAssignApproverByAdmin", "issueID", ca,
                    "reAssignApproverFrom", 4, "reAssignApproverTo", 2, "step", 1, "docType", 9).StatusCode);
                admin.Post("/CorrectiveAction/ReAssignApproverByAdmin", "issueID", ca, "reAssignApproverFrom", 4, "reAssignApproverTo", 1,
                    "step", 1, "docType", 9);
                // The pending approvers (ItemStatus 0) at step 1 are then admin and olivia; adam's
                // and Beth's tasks have been handed on.
                Assert.Equal(new[] { "Ada Admin", "Olivia Originator" }, olivia.Rows("/CorrectiveAction/GetApproversList", "issueID", ca, "step", 1)
                    .Where(a => (int)a["ItemStatus"] == 0).Select(a => (string)a["FullName"]).OrderBy(n => n));
                // The user list comes back as a JSON array of objects, read here as dictionaries
                // to find Beth by full name.
                Assert.Contains(olivia.Json<System.Collections.ArrayList>("/CorrectiveAction/GetAllUsersList").Cast<System.Collections.Generic.Dictionary<string, object>>(),
                    u => (string)u["FullName"] == "Beth Approver");
            }
        }
    }
}
