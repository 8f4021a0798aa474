/*
 * Drives the report pages and the Excel export of a running site over HTTP, signed in as one user
 * with ITAR access and one without, and checks the report listings, parameter forms, refusals and
 * exported rows. Export posts a report form to the export action, opens the returned workbook in
 * memory with the Open XML SDK, checks that its header row is frozen and turns each later row into
 * a dictionary keyed by header text. Draft inserts lot dispositions straight through the DMO, so
 * exports have rows with known issue dates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using Xunit;

namespace Fab2ApprovalSystem.Tests
{
    /// <summary>
    /// Reports through the site: the report definitions in src/App_Data/Reports run against the database.
    /// admin has ITAR access, olivia has none; MRB 1 (olivia's) and lot disposition 1 are in approval.
    /// </summary>
    public class ReportsTests
    {
        /// <summary>
        /// Page of the lot-dispositions-by-date report, requested by both users to compare what
        /// each is shown.
        /// </summary>
        private const string LotDispositions = "/Reports/Report?id=LotDispositionsByDate&docType=LotDisposition";

        /// <summary>
        /// Posts a report's form; the data rows of the .xlsx that comes back, by header, once its header row is seen frozen.
        /// </summary>
        private static List<Dictionary<string, string>> Export(Site site, string docType, string reportID, params object[] parms)
        {
            // Puts the document type and report ID ahead of the caller's pairs, so parms must also
            // alternate field name and value, as Site.Post reads them two at a time.
            var response = site.Post("/Reports/ExportReport", new object[] { "DocType", docType, "ReportID", reportID }.Concat(parms).ToArray());
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Contains(".xlsx", response.Content.Headers.ContentDisposition.FileName);
            // The body is read fully into a byte array and opened read-only, since the second
            // argument is false.
            using (var excel = SpreadsheetDocument.Open(new MemoryStream(response.Content.ReadAsByteArrayAsync().Result), false))
            {
                // Single throws unless the workbook has exactly one worksheet.
                var sheet = excel.WorkbookPart.WorksheetParts.Single().Worksheet;
                var pane = sheet.Descendants<Pane>().Single();
                // The pane must be frozen after one row with A2 as its top-left cell, so the
                // header row stays in view while scrolling.
                Assert.True(pane.State.Value == PaneStateValues.Frozen && pane.VerticalSplit.Value == 1 && pane.TopLeftCell.Value == "A2");
                // Strips the row digits from a cell reference to leave its column letters; for
                // example "B12" becomes "B", so header and data cells match by column.
                Func<Cell, string> column = c => c.CellReference.Value.TrimEnd("0123456789".ToCharArray());
                var rows = sheet.Descendants<Row>().ToList();
                // Maps each column letter of the first row to its header text; ToDictionary throws
                // if a column repeats.
                var names = rows[0].Elements<Cell>().ToDictionary(column, c => c.InnerText);
                // A data cell in a column with no header throws KeyNotFoundException, and a cell a
                // row leaves out is simply absent from that row's dictionary.
                return rows.Skip(1).Select(r => r.Elements<Cell>().ToDictionary(c => names[column(c)], c => c.InnerText)).ToList();
            }
        }

        /// <summary>
        /// Returns the new IssueID as text so it compares directly with exported cell values, which
        /// are all strings.
        /// </summary>
        private static string Draft(DateTime created)
        {
            var lotDispo = new Models.LotDisposition { Title = "Report test", OriginatorID = 2, IssueDate = created };
            return new DMO.LotDispositionDMO().InsertLotDisposition(lotDispo).IssueID.ToString();
        }

        [Fact]
        public void TheReportsOfADocumentTypeAreListedWithTheUsersITARAccess()
        {
            using (var admin = Site.SignedIn("admin"))
            using (var olivia = Site.SignedIn("olivia"))
            {
                // GetReports answers with a Reports list that must hold exactly one definition for
                // the document type.
                var report = admin.Json<Dictionary<string, List<Dictionary<string, object>>>>("/Reports/GetReports?docType=MRB")["Reports"].Single();
                Assert.Equal("MRBsByStatus", report["ReportID"]);
                Assert.Equal("MRB", report["DocType"]);
                Assert.Equal("LotDispositionsByDate", admin.Json<Dictionary<string, List<Dictionary<string, object>>>>("/Reports/GetReports?docType=LotDisposition")["Reports"].Single()["ReportID"]);
                string page = admin.Text(admin.Get("/Reports/Index"));
                Assert.Contains("<option value=\"LotDisposition\">", page);
                Assert.DoesNotContain("no ITAR access", page);
                // Only the user without ITAR access sees the notice on the index page.
                Assert.Contains("no ITAR access", olivia.Text(olivia.Get("/Reports/Index")));
            }
        }

        [Fact]
        public void AReportShowsItsParametersButNotToAUserWithoutITARAccess()
        {
            using (var admin = Site.SignedIn("admin"))
            using (var olivia = Site.SignedIn("olivia"))
            {
                string page = admin.Text(admin.Get(LotDispositions));
                // Date parameters render as date inputs; the status parameter is a required
                // multi-select with In Approval preselected.
                Assert.Contains("name=\"parm_FromDate\" type=\"date\"", page);
                Assert.Contains("<select id=\"parm_Status\" name=\"parm_Status\" multiple=\"multiple\" required=\"required\">", page);
                Assert.Contains("<option value=\"In Approval\" selected=\"selected\">In Approval</option>", page);
                // The MRB report offers ~NULL~ as a status value labelled Any.
                Assert.Contains("<option value=\"~NULL~\">Any</option>", admin.Text(admin.Get("/Reports/Report?id=MRBsByStatus&docType=MRB")));

                Assert.Contains("Unauthorized access", olivia.Text(olivia.Get(LotDispositions)));
                // A direct export post is refused as well, so the check does not rest on the form
                // being hidden.
                Assert.Contains("Unauthorized access", olivia.Text(olivia.Post("/Reports/ExportReport", "DocType", "MRB", "ReportID", "MRBsByStatus")));
                // An empty report ID redirects back to /Reports; redirects are not followed, so
                // the Location header can be read.
                Assert.Equal("/Reports", admin.Get("/Reports/Report?id=&docType=MRB").Headers.Location.OriginalString);
            }
        }

        [Fact]
        public void AnExportHoldsTheDispositionsOfTheChosenDatesAndEachChosenStatus()
        {
            // The two drafts are two days apart, so a date bound on the day between them separates
            // them.
            string early = Draft(new DateTime(2001, 2, 3)), late = Draft(new DateTime(2001, 2, 5));
            using (var admin = Site.SignedIn("admin"))
            {
                // ~NULL~ as the from date leaves the range open below, and both statuses go under
                // one field name, as a multi-select sends them.
                var rows = Export(admin, "LotDisposition", "LotDispositionsByDate", "parm_FromDate", "~NULL~", "parm_ToDate", "2001-02-03",
                    "parm_Status", "Closed", "parm_Status", "Draft");
                // Rows issued before the day after the to date are expected, so the to date counts
                // as inclusive; the status condition covers the two chosen statuses, and the
                // IssueIDs are compared in order, so the export must be sorted by IssueID.
                Assert.Equal(Database.Values("SELECT CAST(IssueID AS varchar(10)) FROM LotDisposition WHERE IssueDate < '2001-02-04' AND (CurrentStep = 0 OR CloseDate IS NOT NULL) ORDER BY IssueID"),
                    rows.Select(r => r["IssueID"]));
                var row = rows.Single(r => r["IssueID"] == early);
                Assert.Equal("Draft", row["Status"]);
                // The link is absolute, built from the site's base URL and the edit path of the
                // disposition.
                Assert.Equal(Site.BaseUrl + "/LotDisposition/Edit?issueID=" + early, row["Link"]);

                // An empty from date is also open-ended, yet with only Closed chosen the draft is
                // left out, so the status filter still applies.
                Assert.DoesNotContain(Export(admin, "LotDisposition", "LotDispositionsByDate", "parm_FromDate", "", "parm_ToDate", "2001-02-03",
                    "parm_Status", "Closed"), r => r["IssueID"] == early);
                // A from date on the day after the early draft with an empty to date still
                // includes the later draft.
                Assert.Contains(Export(admin, "LotDisposition", "LotDispositionsByDate", "parm_FromDate", "2001-02-04", "parm_ToDate", "",
                    "parm_Status", "Draft"), r => r["IssueID"] == late);
            }
        }

        [Fact]
        public void ANullParameterMeansAnyAndMeIsTheSignedInUser()
        {
            using (var admin = Site.SignedIn("admin"))
            {
                // Opening the MRB create page redirects to the new MRB, whose number is taken as
                // the text after the last '=' in the Location header.
                string mrb = admin.Get("/MRB/Create").Headers.Location.OriginalString.Split('=').Last();
                // ~NULL~ for both parameters returns MRBs of any status and originator, including
                // MRB 1, raised by the other user.
                var any = Export(admin, "MRB", "MRBsByStatus", "parm_Status", "~NULL~", "parm_RaisedBy", "~NULL~");
                Assert.Contains(any, r => r["MRBNumber"] == "1");
                Assert.Contains(any, r => r["MRBNumber"] == mrb);

                // Me is resolved to the signed-in user, so MRB 1, raised by olivia, is left out
                // while the new MRB, which is in approval, is kept.
                var mine = Export(admin, "MRB", "MRBsByStatus", "parm_Status", "In Approval", "parm_RaisedBy", "Me");
                Assert.Contains(mine, r => r["MRBNumber"] == mrb && r["Originator"] == "Ada Admin");
                Assert.DoesNotContain(mine, r => r["MRBNumber"] == "1");
                // The admin user is expected to have raised no closed MRBs, so this export has no
                // data rows.
                Assert.Empty(Export(admin, "MRB", "MRBsByStatus", "parm_Status", "Closed", "parm_RaisedBy", "Me"));
            }
        }
    }
}
