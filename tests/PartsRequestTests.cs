/*
 * Drives parts requests through the site and checks the workflow step stored in the database, the
 * mail sent, redirects and refusals. Submitted creates a draft, saves a title, requestor and tech
 * lead, and submits it; Step then reads CurrentStep straight from the database. A draft sits at
 * step 0, submission moves it to step 1 for the tech lead, approval to step 2, and a step 2
 * approval closes the request; a rejection returns it to step 0. Message pulls the text out of a
 * JSON refusal, and Mail limits mail checks to what a test sent.
 */
using System.Linq;
using System.Net;
using System.Text;
using Xunit;

namespace Fab2ApprovalSystem.Tests
{
    /// <summary>
    /// Parts requests through the site, as their pages use them: olivia holds the originator sub-role; a request
    /// goes to its tech lead (step 1), then to beth as approver (step 2) and as buyer (step 3).
    /// </summary>
    public class PartsRequestTests
    {
        private static int Create(Site site)
        {
            // As with MRBs, the new number is the last '='-separated piece of the redirect
            // Location.
            var response = site.Get("/PartsRequest/Create");
            Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
            return int.Parse(response.Headers.Location.OriginalString.Split('=').Last());
        }

        /// <summary>
        /// A draft of olivia's for requestor olivia and the tech lead given, submitted.
        /// </summary>
        private static int Submitted(Site olivia, int techLead)
        {
            int pr = Create(olivia);
            // Edit answers with an empty body on success; an unsaved title would make the later
            // submit fail.
            Assert.Equal("", olivia.Text(olivia.Post("/PartsRequest/Edit", "PRNumber", pr, "Title", "Spare chuck " + pr, "RequestorID", 2,
                "TechLeadID", techLead, "Description", "For etcher 4")));
            // With X-Requested-With in the query, submit answers with the text "Redirect" rather
            // than an HTTP redirect.
            Assert.Equal("Redirect", olivia.Text(olivia.Post("/PartsRequest/Submit?X-Requested-With=XMLHttpRequest", "prNumber", pr)));
            return pr;
        }

        private static int Step(int pr)
        {
            // Reads the workflow step from the table itself, since none of the pages used here
            // returns it.
            return Database.Scalar<int>("SELECT CurrentStep FROM PartsRequest WHERE PRNumber = @pr", new { pr });
        }

        [Fact]
        public void OnlyAnOriginatorCreatesARequestAndItsDraftIsSavedWithItsFiles()
        {
            using (var olivia = Site.SignedIn("olivia"))
            using (var adam = Site.SignedIn("adam"))
            {
                // adam lacks the originator sub-role, so Create answers 500 with a JSON Message
                // instead of a redirect.
                var refused = adam.Get("/PartsRequest/Create");
                Assert.Equal(HttpStatusCode.InternalServerError, refused.StatusCode);
                Assert.Equal("User does not have permission to create Parts Request", Message(adam.Text(refused)));
                int pr = Create(olivia);
                Assert.Equal("", olivia.Text(olivia.Post("/PartsRequest/Edit", "PRNumber", pr, "Title", "Spare chuck", "RequestorID", 2, "TechLeadID", 3)));
                Assert.Contains("value=\"Spare chuck\"", olivia.Text(olivia.Get("/PartsRequest/Edit?issueID=" + pr)));
                // Another user opening the draft is redirected to ReadOnly.
                Assert.Equal("/PartsRequest/ReadOnly?issueID=" + pr, adam.Get("/PartsRequest/Edit?issueID=" + pr).Headers.Location.OriginalString);
                // A fresh draft with no title cannot be submitted; the refusal names the missing
                // field.
                Assert.Equal("Title is required", Message(olivia.Text(olivia.Post("/PartsRequest/Submit", "prNumber", Create(olivia)))));

                olivia.Upload("/PartsRequest/AttachSave", "files", "quote.txt", Encoding.ASCII.GetBytes("the quote"), "prNumber", pr);
                var file = olivia.Rows("/PartsRequest/Attachment_Read", "prNumber", pr).Single();
                // Only its originator (or an admin) changes, submits or strips a draft.
                Assert.Equal(HttpStatusCode.Forbidden, adam.Post("/PartsRequest/Edit", "PRNumber", pr, "Title", "Mine now", "RequestorID", 3, "TechLeadID", 3).StatusCode);
                Assert.Equal(HttpStatusCode.Forbidden, adam.Post("/PartsRequest/DeleteAttachment", "attachmentID", file["AttachmentID"], "fileName", "quote.txt", "prNumber", pr).StatusCode);
                Assert.Equal(HttpStatusCode.Forbidden, adam.Post("/PartsRequest/Submit", "prNumber", pr).StatusCode);
                // None of adam's refused calls moved the draft off step 0.
                Assert.Equal(0, Step(pr));
                Assert.Equal("the quote", olivia.Text(olivia.Get("/PartsRequest/DownloadFile?attachmentID=" + file["AttachmentID"] + "&prNumber=" + pr)));
                olivia.Post("/PartsRequest/DeleteAttachment", "attachmentID", file["AttachmentID"], "fileName", "quote.txt", "prNumber", pr);
                Assert.Empty(olivia.Rows("/PartsRequest/Attachment_Read", "prNumber", pr));

                // After submitting, neither Edit nor Submit is accepted again, both answering
                // BadRequest.
                olivia.Post("/PartsRequest/Submit", "prNumber", pr);
                Assert.Equal(HttpStatusCode.BadRequest, olivia.Post("/PartsRequest/Edit", "PRNumber", pr, "Title", "Changed").StatusCode);
                Assert.Equal(HttpStatusCode.BadRequest, olivia.Post("/PartsRequest/Submit", "prNumber", pr).StatusCode);
            }
        }

        [Fact]
        public void TheSubRolesAreListedAgainByTheSameAdminObject()
        {
            var adminDMO = new DMO.AdminDMO();
            // The same AdminDMO object is asked twice, and the second list must equal the first,
            // so a repeated call neither loses nor duplicates roles.
            var roles = adminDMO.GetSubRoles().Select(r => r.RoleName).ToList();
            Assert.Contains("Parts Request", roles);
            Assert.Equal(roles, adminDMO.GetSubRoles().Select(r => r.RoleName));
        }

        [Fact]
        public void TheErrorPageOfADeletedRequestNamesItsReason()
        {
            using (var olivia = Site.SignedIn("olivia"))
            {
                int pr = Create(olivia);
                // Deleting through Home removes the request; Edit then shows an error page naming
                // the reason.
                olivia.Post("/Home/DeletePR", "PRNumber", pr);
                Assert.Contains("Document is deleted", olivia.Text(olivia.Get("/PartsRequest/Edit?issueID=" + pr)));
            }
        }

        [Fact]
        public void ARequestGoesToItsTechLeadThenStepByStepWithMailsUntilItCloses()
        {
            var mail = new Mail();
            using (var olivia = Site.SignedIn("olivia"))
            using (var adam = Site.SignedIn("adam"))
            using (var beth = Site.SignedIn("beth"))
            {
                // Tech lead 3 makes the request start at step 1 and mails adam, whose Edit
                // redirects him to EditApproval.
                int pr = Submitted(olivia, 3);
                Assert.Equal(1, Step(pr));
                Assert.True(mail.SentTo("adam@fab.example", "/PartsRequest/Edit?issueID=" + pr));
                Assert.Equal("/PartsRequest/EditApproval?issueID=" + pr, adam.Get("/PartsRequest/Edit?issueID=" + pr).Headers.Location.OriginalString);
                Assert.Equal(HttpStatusCode.OK, adam.Get("/PartsRequest/EditApproval?issueID=" + pr).StatusCode);

                // Approve answers "OK"; step 1 becomes step 2, and beth is mailed.
                Assert.Equal("OK", adam.Text(adam.Post("/PartsRequest/Approve", "prNumber", pr, "currentStep", 1, "comments", "ok")));
                Assert.Equal(2, Step(pr));
                Assert.True(mail.SentTo("beth@fab.example", "/PartsRequest/Edit?issueID=" + pr));
                // The step 2 approval closes the request: CloseDate is set, the originator is
                // mailed, and the log history holds four entries.
                Assert.Equal("OK", beth.Text(beth.Post("/PartsRequest/Approve", "prNumber", pr, "currentStep", 2, "comments", "ok")));
                Assert.NotNull(Database.Scalar<System.DateTime?>("SELECT CloseDate FROM PartsRequest WHERE PRNumber = @pr", new { pr }));
                Assert.True(mail.SentTo("olivia@fab.example", "Parts Request " + pr + " is approved and closed"));
                Assert.Equal(4, olivia.Rows("/PartsRequest/ApprovalLogHistory_Read", "prNumber", pr).Count);
                Assert.Equal(HttpStatusCode.OK, olivia.Get("/PartsRequest/ReadOnly?issueID=" + pr).StatusCode);
            }
        }

        [Fact]
        public void TheSubmittersOwnStepOneIsApprovedAndARejectionReturnsTheRequestToItsOriginator()
        {
            var mail = new Mail();
            using (var olivia = Site.SignedIn("olivia"))
            using (var beth = Site.SignedIn("beth"))
            {
                // With RequestorID 2 also given as tech lead, step 1 is approved at submission:
                // the request starts at step 2, and step 1's list shows an entry with ItemStatus
                // 1.
                int pr = Submitted(olivia, 2);
                Assert.Equal(2, Step(pr));
                Assert.Contains(olivia.Rows("/PartsRequest/GetApproversList", "issueID", pr, "step", 1), a => (int)a["ItemStatus"] == 1);

                // The rejection sends it back to step 0, mails the originator naming the rejecter,
                // and makes Edit open again.
                Assert.Equal("OK", beth.Text(beth.Post("/PartsRequest/Reject", "prNumber", pr, "currentStep", 2, "comments", "too dear")));
                Assert.Equal(0, Step(pr));
                Assert.True(mail.SentTo("olivia@fab.example", "Parts Request " + pr + " was rejected by Beth Approver"));
                Assert.Equal(HttpStatusCode.OK, olivia.Get("/PartsRequest/Edit?issueID=" + pr).StatusCode);
            }
        }

        [Fact]
        public void ApproversAreAddedAndReAssignedWithTheirMails()
        {
            var mail = new Mail();
            using (var olivia = Site.SignedIn("olivia"))
            {
                int pr = Submitted(olivia, 3);
                // The user list comes back as an untyped JSON array whose items deserialize as
                // dictionaries.
                Assert.Contains(olivia.Json<System.Collections.ArrayList>("/PartsRequest/GetAllUsersList").Cast<System.Collections.Generic.Dictionary<string, object>>(),
                    u => (string)u["FullName"] == "Beth Approver");
                // userIDs is a '~'-terminated list; "1~" adds one approver to step 1, and that
                // user is mailed.
                olivia.Post("/PartsRequest/AddAdditionalApproval", "issueID", pr, "step", 1, "userIDs", "1~");
                Assert.True(mail.SentTo("admin@fab.example", "/PartsRequest/Edit?issueID=" + pr));
                // Moves user 3's step 1 approval to user 4, who is mailed a notice naming who
                // re-assigned it.
                Assert.Equal("OK", olivia.Text(olivia.Post("/PartsRequest/ReAssignApproval", "issueID", pr, "fromUserID", 3, "userIDs", 4, "step", 1)));
                Assert.True(mail.SentTo("beth@fab.example", "was re-assigned to you by Olivia Originator"));
                // Neither originator, admin nor approver of the step: refused.
                using (var adam = Site.SignedIn("adam"))
                {
                    // A user holding neither role nor the step is refused: ReAssignApproval
                    // answers Forbidden, and AddAdditionalApproval answers 500.
                    Assert.Equal(HttpStatusCode.Forbidden, adam.Post("/PartsRequest/ReAssignApproval", "issueID", pr, "fromUserID", 4, "userIDs", 3, "step", 1).StatusCode);
                    Assert.Equal(HttpStatusCode.InternalServerError, adam.Post("/PartsRequest/AddAdditionalApproval", "issueID", pr, "step", 1, "userIDs", "3~").StatusCode);
                }
                // Step 1's open entries (ItemStatus 0) are now only the added admin and beth;
                // adam's entry no longer counts among them.
                Assert.Equal(new[] { "Ada Admin", "Beth Approver" },
                    olivia.Rows("/PartsRequest/GetApproversList", "issueID", pr, "step", 1).Where(a => (int)a["ItemStatus"] == 0).Select(a => (string)a["FullName"]).OrderBy(n => n));
            }
        }

        /// <summary>
        /// The message of a refusal ({Result, Message}).
        /// </summary>
        private static string Message(string json)
        {
            // Expects a {Result, Message} object; a body that is not JSON, or has no Message key,
            // throws instead of returning text.
            return (string)new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<System.Collections.Generic.Dictionary<string, object>>(json)["Message"];
        }
    }
}
