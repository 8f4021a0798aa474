/*
 * Drives the audit pages end to end over HTTP as signed-in users and asserts on the redirects,
 * text, JSON and grid rows the site answers with. Create and Json are the shared helpers. Create
 * requests a create page and reads the new record's number from the redirect, and each test then
 * uses that number in later paths and form fields. Each test makes its own audit, so none depends
 * on another's records. The first test also opens a second session, so that the edit lock can be
 * seen from another user. The third test builds a Mail before signing in and checks what it has
 * recorded after each post.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Web.Script.Serialization;
using Xunit;

namespace Fab2ApprovalSystem.Tests
{
    /// <summary>
    /// Audits through the site, as their pages use them: the header with its auditors, types and areas, the report
    /// files, the findings naming corrective actions (the header's counts follow them) and the CA findings.
    /// </summary>
    public class AuditTests
    {
        /// <summary>
        /// Asserts a 302 and takes the text after the last '=' of Location as the id, so a Location
        /// such as "/Audit/Edit?issueID=42" gives 42. If that text is not a number, int.Parse
        /// throws and the test fails there.
        /// </summary>
        private static int Create(Site site, string path)
        {
            var response = site.Get(path);
            Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
            return int.Parse(response.Headers.Location.OriginalString.Split('=').Last());
        }

        /// <summary>
        /// Fails unless the reply is 200 OK, then parses the body as a JSON object. The finding
        /// posts return the audit header this way, and the asserts on it expect its counts as
        /// strings such as "1".
        /// </summary>
        private static Dictionary<string, object> Json(Site site, HttpResponseMessage response)
        {
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(site.Text(response));
        }

        [Fact]
        public void AnAuditIsCreatedFilledInWithItsReportAndLockedWhileEdited()
        {
            using (var olivia = Site.SignedIn("olivia"))
            using (var adam = Site.SignedIn("adam"))
            {
                int audit = Create(olivia, "/Audit/Create");
                // AuditorIDs is posted twice, once per auditor, and the list row checked below
                // must name both of them joined with ", ".
                Assert.Equal("Successfully Saved", olivia.Text(olivia.Post("/Audit/Edit", "AuditNo", audit, "AuditTitle", "Litho audit " + audit,
                    "AuditDate", "2026-12-01", "AuditStatus", 0, "AuditScore", 90, "Auditees", "Litho crew",
                    "AuditorIDs", 3, "AuditorIDs", 4, "AuditTypeIDs", 1, "AuditedAreaIDs", 2)));
                Assert.Contains("Litho audit " + audit, olivia.Text(olivia.Get("/Audit/Edit?issueID=" + audit)));
                // The grid cell holds the number as text, so it is compared with audit.ToString().
                // Single fails on no match or more than one.
                var row = olivia.Rows("/Home/GetAuditList").Single(a => (string)a["AuditNo"] == audit.ToString());
                Assert.Equal("Adam Approver, Beth Approver", row["Auditors"]);
                Assert.Equal("Internal", row["AuditType"]);
                Assert.Equal("Litho", row["AuditedAreas"]);

                olivia.Upload("/Audit/AuditReportAttachSave", "AuditReportFiles", "report.txt", Encoding.ASCII.GetBytes("the report"), "auditNo", audit);
                var file = olivia.Rows("/Audit/AuditReportAttachment_Read", "auditNo", audit).Single();
                Assert.Equal("Olivia Originator", file["UploadedByName"]);
                Assert.Equal("the report", olivia.Text(olivia.Get("/Audit/DownloadAuditReportAttachment?fileGuid=" + file["FileGUID"] + "&auditNo=" + audit)));
                // A file with no extension must still download with its bytes intact. It is
                // deleted at once so that only report.txt is left for the delete at the end.
                olivia.Upload("/Audit/AuditReportAttachSave", "AuditReportFiles", "README", Encoding.ASCII.GetBytes("no extension"), "auditNo", audit);
                var plain = olivia.Rows("/Audit/AuditReportAttachment_Read", "auditNo", audit).Single(f => (string)f["FileName"] == "README");
                Assert.Equal("no extension", olivia.Text(olivia.Get("/Audit/DownloadAuditReportAttachment?fileGuid=" + plain["FileGUID"] + "&auditNo=" + audit)));
                olivia.Post("/Audit/DeleteAuditReportAttachment", "attachID", plain["ID"]);

                // While olivia holds the edit lock, adam's request for the edit page redirects to
                // the read-only view. Only after olivia's ReleaseLockOnDocument does adam get the
                // edit page itself with 200.
                Assert.Equal("/Audit/ReadOnlyAudit?auditNo=" + audit, adam.Get("/Audit/Edit?issueID=" + audit).Headers.Location.OriginalString);
                Assert.Contains("Litho audit " + audit, adam.Text(adam.Get("/Audit/ReadOnlyAudit?auditNo=" + audit)));
                olivia.Get("/Audit/ReleaseLockOnDocument?issueID=" + audit);
                Assert.Equal(HttpStatusCode.OK, adam.Get("/Audit/Edit?issueID=" + audit).StatusCode);

                olivia.Post("/Audit/DeleteAuditReportAttachment", "attachID", file["ID"]);
                // Both files are now deleted, so the attachment grid for this audit must be empty.
                Assert.Empty(olivia.Rows("/Audit/AuditReportAttachment_Read", "auditNo", audit));
            }
        }

        [Fact]
        public void FindingsCountIntoTheHeaderAndTheirOpenCorrectiveActionsHoldTheAudit()
        {
            using (var olivia = Site.SignedIn("olivia"))
            {
                int audit = Create(olivia, "/Audit/Create");
                int ca = Create(olivia, "/CorrectiveAction/Create");
                // Answers "0" while no finding names this corrective action. After the insert
                // below links them through CANo, it answers "1".
                Assert.Equal("0", olivia.Text(olivia.Post("/Audit/IsCAAssignedToAudit", "caNo", ca)));

                // The header comes back from the insert, with the posted FindingType counted and
                // the category ids "2,1" turned into the names asserted below.
                var header = Json(olivia, olivia.Post("/Audit/InsertAuditFindingsItem", "AuditNo", audit, "Findings", "No training records",
                    "FindingType", "Major", "FindingCategories", "2,1", "CANo", ca));
                Assert.Equal("1", header["NoOfMajorNonConformities"]);
                Assert.Equal("0", header["NoOfMinorNonConformities"]);
                Assert.Equal("Documentation, Safety", header["AuditFindingCategories"]);
                var finding = olivia.Rows("/Audit/GetAuditFindingsList", "auditNo", audit).Single();
                // The display number is "C" plus the number padded to five digits, so corrective
                // action 42 shows as C00042.
                Assert.Equal("C" + ca.ToString("00000"), finding["CANoDisp"]);
                Assert.Equal("1", olivia.Text(olivia.Post("/Audit/IsCAAssignedToAudit", "caNo", ca)));
                Assert.Equal("1", olivia.Text(olivia.Post("/Audit/CheckCAStatus", "auditNo", audit)));

                // Changing the finding to Minor with category 3 moves the count from major to
                // minor. The categories are replaced, not added to.
                header = Json(olivia, olivia.Post("/Audit/UpdateAuditFindingsItem", "ID", finding["ID"], "AuditNo", audit,
                    "Findings", "No training records", "FindingType", "Minor", "FindingCategories", "3", "CANo", ca));
                Assert.Equal("0", header["NoOfMajorNonConformities"]);
                Assert.Equal("1", header["NoOfMinorNonConformities"]);
                Assert.Equal("Housekeeping", header["AuditFindingCategories"]);

                // With the only finding gone, the counts fall to zero, the categories become null
                // and the corrective action is no longer assigned.
                header = Json(olivia, olivia.Post("/Audit/DeleteAuditFindingsItem", "auditFindingsID", finding["ID"]));
                Assert.Equal("0", header["NoOfMinorNonConformities"]);
                Assert.Null(header["AuditFindingCategories"]);
                Assert.Equal("0", olivia.Text(olivia.Post("/Audit/IsCAAssignedToAudit", "caNo", ca)));
            }
        }

        [Fact]
        public void ACAFindingsOwnerIsMailedOnlyWhenTheOwnerChangesAndItKeepsItsFiles()
        {
            // Made before any post, so that Sent holds only the mail of this test.
            var mail = new Mail();
            using (var olivia = Site.SignedIn("olivia"))
            {
                int audit = Create(olivia, "/Audit/Create");
                // Owner 3 on a new item sends Adam a mail linking to the audit's edit page.
                olivia.Post("/Audit/InsertCAFindingsItem", "AuditNo", audit, "CAFinding", "Dust on shelves", "ResponsibilityOwnerID", 3,
                    "ECD", "2026-12-31");
                Assert.True(mail.SentTo("adam@fab.example", "/Audit/Edit?issueID=" + audit));
                var item = olivia.Rows("/Audit/GetCAFindingsList", "auditNo", audit).Single();
                Assert.Equal("Adam Approver", item["ResponsibilityOwnerName"]);

                // The owner stays 3, so no mail goes out and Sent still holds only the first one.
                olivia.Post("/Audit/UpdateCAFindingsItem", "ID", item["ID"], "AuditNo", audit, "CAFinding", "Dust on shelves",
                    "Result", "Cleaned", "ResponsibilityOwnerID", 3, "CurrentResponsibilityOwnerID", 3);
                Assert.Single(mail.Sent());
                // The owner changes from 3 to 4, which mails Beth with the same link.
                olivia.Post("/Audit/UpdateCAFindingsItem", "ID", item["ID"], "AuditNo", audit, "CAFinding", "Dust on shelves",
                    "ResponsibilityOwnerID", 4, "CurrentResponsibilityOwnerID", 3);
                Assert.True(mail.SentTo("beth@fab.example", "/Audit/Edit?issueID=" + audit));

                // The file belongs to the CA finding. The next asserts show it under that item and
                // not among the audit's report files.
                olivia.Upload("/Audit/SaveCAFindings_Attachemnt", "CAFindings_Attachemnt", "photo.txt", Encoding.ASCII.GetBytes("clean shelf"),
                    "caFindingsID", item["ID"], "auditNo", audit);
                var file = olivia.Rows("/Audit/GetCAFindingsItemAttachments", "caFindingsID", item["ID"]).Single();
                Assert.Equal("photo.txt", file["FileName"]);
                Assert.Empty(olivia.Rows("/Audit/AuditReportAttachment_Read", "auditNo", audit));
                Assert.Contains("Dust on shelves", olivia.Text(olivia.Get("/Audit/GetCAFindingsItem?caFindingsID=" + item["ID"])));

                olivia.Post("/Audit/DeleteCAFindingsItem", "caFindingsID", item["ID"]);
                Assert.Empty(olivia.Rows("/Audit/GetCAFindingsList", "auditNo", audit));
            }
        }
    }
}
