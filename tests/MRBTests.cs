/*
 * Drives the MRB pages over HTTP through signed-in Site sessions, then checks the results in the
 * database, in page text and JSON rows, in the FTP drop folder and in captured mail. Most tests
 * make a fresh MRB with Create and build it up with SaveHeader and AddDisposition before adding
 * lots. Sent snapshots the FTP folder around one action to isolate what that request uploaded, and
 * Pending reads one user's task list. Tests that change shared state (a user's IsActive flag,
 * GlobalVars.DBConnection, placeholder FTP folders) restore it in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Fab2ApprovalSystem.DMO;
using Fab2ApprovalSystem.Misc;
using Xunit;

namespace Fab2ApprovalSystem.Tests
{
    /// <summary>
    /// MRB through the site, as its pages use it: olivia creates an MRB, which goes straight to its approvers
    /// (adam and beth, then admin); lot L12350.1 went through etcher ETCH04 four days ago, and two lots split
    /// off it since (L12350.2, then L12350.3 off that).
    /// </summary>
    public class MRBTests
    {
        private const string Lots = "/MRB/GetMRBLots";
        /// <summary>
        /// Folder where the FTP server writes what it receives, two levels above the test output;
        /// Sent compares its files before and after an action.
        /// </summary>
        private static readonly string Ftp = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", ".run", "ftp");
        /// <summary>
        /// Fixture folder holding the Excel workbooks that the import tests upload or read
        /// directly.
        /// </summary>
        private static readonly string Data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "data");

        private static int Create(Site site)
        {
            // Create answers with a redirect rather than a page; the new MRB number is the last
            // '='-separated piece of the Location, so "/MRB/Edit?issueID=42" gives 42, and a
            // Location with no '=' makes int.Parse throw.
            var response = site.Get("/MRB/Create");
            Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
            return int.Parse(response.Headers.Location.OriginalString.Split('=').Last());
        }

        private static void SaveHeader(Site site, int mrb, string tools)
        {
            // Tool and ToolCSV carry the same comma list; ModuleIDs is posted twice, so two module
            // rows are expected. The end date carries T23:59 so today's whole day falls inside the
            // issue window.
            var saved = site.Post("/MRB/Edit", "MRBNumber", mrb, "Title", "Particles " + mrb, "Owner", 2, "Tool", tools, "ToolCSV", tools,
                "IssueStartDate", DateTime.Today.AddDays(-5).ToString("yyyy-MM-dd"), "IssueEndDate", DateTime.Today.ToString("yyyy-MM-ddT23:59"),
                "CANo", 7, "ModuleIDs", 1, "ModuleIDs", 3, "PartGroupIDs", 2, "RiskAssessmentIDs", 3, "CustomerImpacted", true);
            Assert.Equal(HttpStatusCode.OK, saved.StatusCode);
        }

        private static void AddDisposition(Site site, int mrb, string type, int closeToQDB)
        {
            // The status is not checked; closeToQDB is 0 or 1, and 1 later shows as "Yes" in the
            // disposition list.
            site.Post("/MRB/InsertDisposition", "MRBNumber", mrb, "DispositionType", type, "DispositionName", "Dispo " + type,
                "CloseToQDBOption.CloseToQDBOptionID", closeToQDB);
        }

        private static bool Pending(Site site, int mrb)
        {
            // Both fields are cast, so a row whose IssueID is not an int throws instead of simply
            // failing to match.
            return site.Rows("/Home/GetTaskList").Any(r => (string)r["DocumentType"] == "MRB" && (int)r["IssueID"] == mrb);
        }

        /// <summary>
        /// What the FTP server received from one action.
        /// </summary>
        private static string Sent(Action action)
        {
            // Maps each path to its last write time, so a file that is rewritten counts as sent,
            // not only a file that is new.
            var before = Directory.GetFiles(Ftp).ToDictionary(f => f, File.GetLastWriteTimeUtc);
            action();
            // Contents are joined in Directory.GetFiles order with no separator; folders are not
            // files, so the placeholder folders made by the refusal test never show up here.
            return string.Concat(Directory.GetFiles(Ftp).Where(f => !before.ContainsKey(f) || before[f] != File.GetLastWriteTimeUtc(f))
                .Select(File.ReadAllText));
        }

        [Fact]
        public void AnMRBIsCreatedForItsApproversAndItsHeaderSaved()
        {
            using (var olivia = Site.SignedIn("olivia"))
            using (var beth = Site.SignedIn("beth"))
            {
                int mrb = Create(olivia);
                // Creation alone routes the MRB to its approvers, so beth sees it before any
                // header is saved.
                Assert.True(Pending(beth, mrb));
                var tools = olivia.Json<List<string>>("/MRB/GetTools");
                // "NA" heads the tool list, ahead of real tools such as ETCH04.
                Assert.Equal("NA", tools[0]);
                Assert.Contains("ETCH04", tools);

                SaveHeader(olivia, mrb, "ETCH04,ETCH05");

                Assert.Equal("ETCH04,ETCH05", Database.Scalar<string>("SELECT ToolCSV FROM MRB WHERE MRBNumber = @mrb", new { mrb }));
                Assert.Equal(DateTime.Today.AddDays(-5), Database.Scalar<DateTime>("SELECT IssueStartDate FROM MRB WHERE MRBNumber = @mrb", new { mrb }));
                Assert.Equal(2, Database.Scalar<int>("SELECT COUNT(*) FROM MRBModule WHERE MRBNumber = @mrb", new { mrb }));
                // The saved header must also render back into the Edit form: the title as an input
                // value and risk assessment 3 as the selected option.
                var page = olivia.Text(olivia.Get("/MRB/Edit?issueID=" + mrb));
                Assert.Contains("value=\"Particles " + mrb + "\"", page);
                Assert.Contains("<option selected=\"selected\" value=\"3\">High</option>", page);
            }
        }

        [Fact]
        public void LotsAreAddedGivenADispositionExportedAndRemoved()
        {
            using (var olivia = Site.SignedIn("olivia"))
            {
                int mrb = Create(olivia);
                // The S disposition exists before any lot is later given type S.
                AddDisposition(olivia, mrb, "S", 0);
                // Search results come back as "lot/dielot" strings.
                Assert.Contains("L12342.1/D12342", olivia.Json<List<string>>("/MRB/SearchLots?searchText=L1234&searchBy=LotNo"));
                // Several lots go in one call, joined by '~'; AddLot on the next line accepts a
                // typed lot number that came from no search.
                olivia.Get("/MRB/AddLots?lotNumbers=L12341.1~L12342.1&mrbNumber=" + mrb);
                olivia.Get("/MRB/AddLot?LotNumber=TYPED.1&MRBNumber=" + mrb);
                Assert.Equal("3~49~12000", olivia.Json<string>("/MRB/GetLotWaferDieCount?mrbNumber=" + mrb));

                // Sets the disposition type on every lot of the MRB at once; a single lot row is
                // then read back to confirm it.
                olivia.Post("/MRB/SetDispositionTypeForAllLots", "mrb", mrb, "dispoType", "S");
                var lot = olivia.Rows(Lots, "mrbNumber", mrb).Single(r => (string)r["LotNumber"] == "L12341.1");
                Assert.Equal("S", lot["DispoType"]);
                // Posting an empty DispoType clears it again, which the export shows as the empty
                // field between the WIP part and the wafer count of 20.
                olivia.Post("/MRB/UpdateMRBLot", "LotID", lot["LotID"], "LotNumber", "L12341.1", "MRBNumber", mrb, "DispoType", "",
                    "DieLotNumber", "D12341", "WipPartNo", "WIP-2001", "WaferCount", 20);
                Assert.Contains("L12341.1,D12341,WIP-2001,,20,", olivia.Text(olivia.Get("/MRB/ExportLots?mrbNumber=" + mrb)));

                // Deleting one of the three lots leaves two; DeleteAllMRBLots then empties the
                // list.
                olivia.Post("/MRB/DeleteMRBLot", "LotID", lot["LotID"]);
                Assert.Equal(2, olivia.Rows(Lots, "mrbNumber", mrb).Count);
                olivia.Post("/MRB/DeleteAllMRBLots", "issueID", mrb);
                Assert.Empty(olivia.Rows(Lots, "mrbNumber", mrb));
            }
        }

        [Fact]
        public void AnExcelImportAddsTheLotsThatSplitOffAfterTheIncident()
        {
            using (var olivia = Site.SignedIn("olivia"))
            {
                int mrb = Create(olivia);
                SaveHeader(olivia, mrb, "ETCH04");
                var excel = File.ReadAllBytes(Path.Combine(Data, "mrb-lots.xlsx"));

                // With no S disposition on this MRB yet, the import is refused with a 500 whose
                // body names both the disposition and the lot.
                var refused = olivia.Upload("/MRB/ExcelLotOpen", "Lotfile", "lots.xlsx", excel, "mrbNumber", mrb);
                Assert.Equal(HttpStatusCode.InternalServerError, refused.StatusCode);
                Assert.Equal("Invalid lot disposition S for lot no L12350.1", olivia.Text(refused));

                AddDisposition(olivia, mrb, "S", 0);
                // Once S exists, the same workbook imports, and an empty body means success.
                Assert.Equal("", olivia.Text(olivia.Upload("/MRB/ExcelLotOpen", "Lotfile", "lots.xlsx", excel, "mrbNumber", mrb)));

                var lots = olivia.Rows(Lots, "mrbNumber", mrb).ToDictionary(r => (string)r["LotNumber"]);
                // The import adds the listed lot and also the two lots split off it within the
                // header's five-day window on ETCH04.
                Assert.Equal(new[] { "L12350.1", "L12350.2", "L12350.3" }, lots.Keys.OrderBy(l => l));
                Assert.Equal("S", lots["L12350.1"]["DispoType"]);
                // L12350.3 records its parent and how it came about, which traces its lineage back
                // to L12350.1.
                Assert.Equal("L12350.2", lots["L12350.3"]["SourceLot"]);
                Assert.Equal("SPLIT", lots["L12350.3"]["SourceAction"]);

                // A second MRB whose only tool is LITH01 gets the same workbook: the response
                // reports the lot as unaffected, and exactly one lot row results, with no split
                // lots traced.
                int other = Create(olivia);
                SaveHeader(olivia, other, "LITH01");
                AddDisposition(olivia, other, "S", 0);
                Assert.Contains("L12350.1 is not affected by these tools",
                    olivia.Text(olivia.Upload("/MRB/ExcelLotOpen", "Lotfile", "lots.xlsx", excel, "mrbNumber", other)));
                Assert.Single(olivia.Rows(Lots, "mrbNumber", other));
            }
        }

        [Fact]
        public void AnImportedFileIsClosedOnceItsLotsAreRead()
        {
            // A throwaway copy under the temp folder, so the fixtures stay untouched while the
            // copy is overwritten and deleted.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xlsx");
            File.Copy(Path.Combine(Data, "mrb-lots.xlsx"), path);
            Assert.Contains(new Misc.ExcelData(path).ReadData(), lot => lot.LotNo == "L12350.1");
            // Overwriting the same path, and later deleting it, throws if either reader still
            // holds the workbook open, so each step proves the previous read released its file.
            File.Copy(Path.Combine(Data, "qdb-flags.xlsx"), path, true);
            Assert.Equal(2, new Misc.ExcelData(path).ReadQDBFlagData().Count());
            File.Copy(Path.Combine(Data, "mrb-lots.xlsx"), path, true);
            File.Delete(path);
        }

        [Fact]
        public void ContainmentActionsDispositionsAndAttachmentsAreKept()
        {
            using (var olivia = Site.SignedIn("olivia"))
            {
                int mrb = Create(olivia);
                // ResponsibilityOwnerID is stored as an ID, and the list resolves it to a full
                // name, as the assertion after the insert shows.
                olivia.Post("/MRB/InsertContainmentAction", "MRBNumber", mrb, "ContainmentAction", "Quarantine the lots", "ResponsibilityOwnerID", 3, "ECD", "2026-12-20");
                var action = olivia.Rows("/MRB/GetContainmentActions", "mrbNumber", mrb).Single();
                Assert.Equal("Adam Approver", action["ResponsibilityOwner"]);
                // The update moves the owner from 3 to 4 and sets an implemented date; the list
                // still holds a single action.
                olivia.Post("/MRB/UpdateContainmentAction", "ContainmentActionID", action["ContainmentActionID"], "ContainmentAction", "Quarantine the lots",
                    "ResponsibilityOwnerID", 4, "ImplementedDate", "2026-12-14");
                Assert.Equal("Beth Approver", olivia.Rows("/MRB/GetContainmentActions", "mrbNumber", mrb).Single()["ResponsibilityOwner"]);
                olivia.Post("/MRB/DeleteContainmentAction", "ContainmentActionID", action["ContainmentActionID"]);
                Assert.Empty(olivia.Rows("/MRB/GetContainmentActions", "mrbNumber", mrb));

                AddDisposition(olivia, mrb, "R", 0);
                var dispo = olivia.Rows("/MRB/GetDispostions", "mrbNumber", mrb).Single();
                // Switches the close-to-QDB option from 0 to 1, which the list then reports as
                // "Yes".
                olivia.Post("/MRB/UpdateDisposition", "DispositionID", dispo["DispositionID"], "DispositionType", "R", "DispositionName", "Rework",
                    "CloseToQDBOption.CloseToQDBOptionID", 1);
                dispo = olivia.Rows("/MRB/GetDispostions", "mrbNumber", mrb).Single();
                Assert.Equal("Rework", dispo["DispositionName"]);
                Assert.Equal("Yes", dispo["CloseToQDBOptionString"]);
                // The Edit page's CloseToQDBOption select still renders with No (value 0)
                // selected, whatever the stored disposition holds.
                Assert.Contains("name=\"CloseToQDBOption.CloseToQDBOptionID\"><option selected=\"selected\" value=\"0\">No</option>",
                    olivia.Text(olivia.Get("/MRB/Edit?issueID=" + mrb)));
                olivia.Post("/MRB/DeleteDisposition", "DispositionID", dispo["DispositionID"]);
                Assert.Empty(olivia.Rows("/MRB/GetDispostions", "mrbNumber", mrb));

                // The same file name is uploaded twice; one attachment row remains, and it serves
                // the second content.
                olivia.Upload("/MRB/AttachSave", "files", "photo.txt", System.Text.Encoding.ASCII.GetBytes("first"), "mrbNumber", mrb);
                olivia.Upload("/MRB/AttachSave", "files", "photo.txt", System.Text.Encoding.ASCII.GetBytes("second"), "mrbNumber", mrb);
                var attachment = olivia.Rows("/MRB/Attachment_Read", "mrbNumber", mrb).Single();
                Assert.Equal("second", olivia.Text(olivia.Get("/MRB/DownloadFile?attachmentID=" + attachment["AttachmentID"])));
                olivia.Post("/MRB/DeleteAttachment", "attachmentID", attachment["AttachmentID"]);
                Assert.Empty(olivia.Rows("/MRB/Attachment_Read", "mrbNumber", mrb));
            }
        }

        [Fact]
        public void AClosedMRBOpensReadOnlyButNotToAUserWithoutAccess()
        {
            using (var olivia = Site.SignedIn("olivia"))
            using (var admin = Site.SignedIn("admin"))
            using (var beth = Site.SignedIn("beth"))
            {
                int mrb = Create(olivia);
                // Once admin closes it, opening Edit as the originator redirects to ReadOnly.
                admin.Post("/MRB/CloseDocument", "mrb", mrb);
                Assert.Equal("/MRB/ReadOnly?issueID=" + mrb, olivia.Get("/MRB/Edit?issueID=" + mrb).Headers.Location.OriginalString);

                // beth leaves while signed in: the procedure no longer grants her access.
                Database.Scalar<int>("UPDATE Users SET IsActive = false WHERE LoginID = 'beth'");
                // The flag is restored in finally so later tests that sign in as beth still have
                // access even if the assertion fails.
                try
                {
                    Assert.Contains("Unauthorized access", beth.Text(beth.Get("/MRB/ReadOnly?issueID=" + mrb)));
                }
                finally
                {
                    Database.Scalar<int>("UPDATE Users SET IsActive = true WHERE LoginID = 'beth'");
                }
            }
        }

        [Fact]
        public void OneMRBObjectTracesSplitsLoadsDispositionsAndUpdatesLotsInTurn()
        {
            int mrb;
            using (var olivia = Site.SignedIn("olivia"))
            {
                mrb = Create(olivia);
                SaveHeader(olivia, mrb, "ETCH04");
                AddDisposition(olivia, mrb, "S", 0);
            }
            // GlobalVars.DBConnection is static and shared, so the previous value is kept and put
            // back in finally.
            string setting = GlobalVars.DBConnection;
            GlobalVars.DBConnection = "PROD"; // the site's: tool history is SPN's
            try
            {
                var dmo = new MRB_DMO();
                // The window runs from five days back to tomorrow, covering the pass through
                // ETCH04 four days ago.
                Assert.True(dmo.InsertLotSplitsAffectedByIncident(mrb, "L12350.1", "ETCH04", DateTime.Today.AddDays(-5), DateTime.Today.AddDays(1)));
                // The same MRB_DMO object is reused for every call, and the disposition count is
                // checked after each step so repeated reads and updates can be seen not to add
                // rows.
                Assert.Single(dmo.GetDispositions(mrb));
                Assert.Single(dmo.GetDispositions(mrb));
                var lot = dmo.GetMRBLots(mrb).Single(l => l.LotNumber == "L12350.2");
                dmo.UpdateMRBLot(lot);
                Assert.Single(dmo.GetDispositions(mrb));
                // Updates the child lots with the lot's disposition type, using the tool and date
                // window that GetToolIssueStartEndDateData reads back for this MRB.
                Assert.True(dmo.ChildLotsUpdateInSPNWithNewDispoType(lot, dmo.GetToolIssueStartEndDateData(mrb)));
                Assert.Single(dmo.GetDispositions(mrb));
            }
            finally
            {
                GlobalVars.DBConnection = setting;
            }
        }

        [Fact]
        public void RefusedExcelImportsSentAtOnceAllAnswerWithTheirReason()
        {
            // Four sessions for four different users, so the uploads below arrive at the same time
            // from separate sign-ins.
            var sites = new[] { "olivia", "adam", "beth", "admin" }.Select(Site.SignedIn).ToList();
            int mrb = Create(sites[0]);
            SaveHeader(sites[0], mrb, "ETCH04");
            var excel = File.ReadAllBytes(Path.Combine(Data, "mrb-lots.xlsx"));
            // Each upload runs on its own task; no S disposition exists, so every request must be
            // refused.
            var imports = sites.Select(site => Task.Run(() => site.Upload("/MRB/ExcelLotOpen", "Lotfile", "lots.xlsx", excel, "mrbNumber", mrb))).ToList();
            foreach (var refused in imports.Select(import => import.Result))
            {
                Assert.Equal(HttpStatusCode.InternalServerError, refused.StatusCode);
                // Each refusal must carry its own reason text, not an empty or mixed-up body from
                // a parallel request.
                Assert.StartsWith("Invalid lot disposition S", refused.Content.ReadAsStringAsync().Result);
            }
            sites.ForEach(site => site.Dispose());
        }

        [Fact]
        public void ApprovalGoesStepByStepWithMailThenTheMRBIsClosedAndDeleted()
        {
            // Mail snapshots the mail folder now, so SentTo sees only mail sent during this test.
            var mail = new Mail();
            using (var olivia = Site.SignedIn("olivia"))
            using (var adam = Site.SignedIn("adam"))
            using (var beth = Site.SignedIn("beth"))
            using (var admin = Site.SignedIn("admin"))
            {
                int mrb = Create(olivia);
                // Step 1 has two approvers: after adam alone, the MRB has not reached admin, and
                // beth still sees her Approve button.
                adam.Post("/MRB/Approve", "issueID", mrb, "currentStep", 1, "comments", "ok");
                Assert.False(Pending(admin, mrb));
                Assert.Contains(">Approve</button>", beth.Text(beth.Get("/MRB/Edit?issueID=" + mrb)));
                beth.Post("/MRB/Approve", "issueID", mrb, "currentStep", 1, "comments", "ok");
                // After beth, step 2 opens for admin, who is mailed a link to the Edit page.
                Assert.True(Pending(admin, mrb));
                Assert.True(mail.SentTo("admin@fab.example", "/MRB/Edit?issueID=" + mrb));

                // Approving step 2 marks it Approved; closing is a separate action, and afterwards
                // ReadOnly shows CLOSED.
                admin.Post("/MRB/Approve", "issueID", mrb, "currentStep", 2, "comments", "");
                Assert.Contains("Status: Approved", admin.Text(admin.Get("/MRB/Edit?issueID=" + mrb)));
                admin.Post("/MRB/CloseDocument", "mrb", mrb);
                Assert.Contains("Status: CLOSED", olivia.Text(olivia.Get("/MRB/ReadOnly?issueID=" + mrb)));

                // DeleteItem takes the document type with the number, and the MRB then drops out
                // of the MRB list.
                Assert.Equal(HttpStatusCode.OK, admin.Post("/Home/DeleteItem", "IssueID", mrb, "DocumentType", "MRB").StatusCode);
                Assert.DoesNotContain(admin.Rows("/Home/GetMRBList"), r => (int)r["IssueID"] == mrb);
            }
        }

        [Fact]
        public void HoldFlagsReachSPNsFtpServerWithTheirDispositionsCloseToQDBFlag()
        {
            using (var olivia = Site.SignedIn("olivia"))
            {
                int mrb = Create(olivia);
                // Q carries close-to-QDB option 1 and S option 0; the Y or N at the end of each
                // sent record follows the option of the lot's disposition.
                AddDisposition(olivia, mrb, "Q", 1);
                AddDisposition(olivia, mrb, "S", 0);
                olivia.Get("/MRB/AddLots?lotNumbers=L12341.1~L12342.1&mrbNumber=" + mrb);
                var lot = olivia.Rows(Lots, "mrbNumber", mrb).Single(r => (string)r["LotNumber"] == "L12341.1");
                // Only L12341.1 gets type Q; L12342.1 keeps an empty type, so its record below has
                // an empty disposition and N.
                olivia.Post("/MRB/UpdateMRBLot", "LotID", lot["LotID"], "LotNumber", "L12341.1", "MRBNumber", mrb, "DispoType", "Q");

                // The JSON answer must report no error, and the FTP folder must receive one record
                // per lot, each starting with A.
                string sent = Sent(() => Assert.Contains("\"Error\":false", olivia.Text(olivia.Get("/MRB/SendMRBHoldFlagToSPN?mrbNumber=" + mrb))));
                Assert.Contains("A,L12341.1," + mrb + ",Q,Y", sent);
                Assert.Contains("A,L12342.1," + mrb + ",,N", sent);
                // The preview lists the same lot with its disposition and its flags without
                // sending anything.
                Assert.Contains("L12341.1," + mrb + ",Q,A,False,True,", olivia.Text(olivia.Get("/MRB/PreviewMRBHoldFlagTobeSentToSPN?mrbNumber=" + mrb)));

                olivia.Post("/MRB/DeleteMRBLot", "LotID", lot["LotID"]);
                olivia.Post("/MRB/SetDispositionTypeForAllLots", "mrb", mrb, "dispoType", "S");
                // After deleting L12341.1 and setting the remaining lot to S, the next send
                // carries C for L12342.1 with S,N and R for the deleted lot with its old Q,Y;
                // lines are sorted because file order is not fixed.
                sent = Sent(() => olivia.Get("/MRB/SendMRBHoldFlagToSPN?mrbNumber=" + mrb));
                Assert.Equal(new[] { "C,L12342.1," + mrb + ",S,N", "R,L12341.1," + mrb + ",Q,Y" }, sent.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).OrderBy(l => l));

                // The hold flag report is read for MRB 1, a seeded MRB, not for the one made here.
                Assert.Contains("L12340.1,WIP-2001,2100,1200,25,25,Hold", olivia.Text(olivia.Get("/MRB/ExportMRBHoldFlagReport?mrbNumber=1")));
            }
        }

        [Fact]
        public void AHoldFlagFileSPNRefusesIsReportedAndNotLoggedAsSent()
        {
            using (var olivia = Site.SignedIn("olivia"))
            {
                int mrb = Create(olivia);
                olivia.Get("/MRB/AddLots?lotNumbers=L12341.1&mrbNumber=" + mrb);
                // SPN refuses the file: a folder holds each name (S and the time) it could be sent under this minute.
                var taken = Enumerable.Range(0, 60).Select(s => Directory.CreateDirectory(Path.Combine(Ftp, "S" + DateTime.Now.AddSeconds(s).ToString("HHmmss")))).ToList();
                try
                {
                    // The refused upload must come back as an error in the JSON answer.
                    Assert.Contains("\"Error\":true", olivia.Text(olivia.Get("/MRB/SendMRBHoldFlagToSPN?mrbNumber=" + mrb)));
                }
                finally
                {
                    // The placeholder folders are removed even when the assertion fails, so later
                    // sends are not blocked.
                    taken.ForEach(folder => folder.Delete());
                }
                // A refused send leaves no sent-history row for the MRB.
                Assert.Equal(0, Database.Scalar<int>("SELECT COUNT(*) FROM MRBHoldFlagSentHistory WHERE MRBNumber = @mrb", new { mrb }));
            }
        }

        [Fact]
        public void QDBFlagsFromExcelGoToSPNAndAFileOfTheWrongFormatIsRefused()
        {
            using (var olivia = Site.SignedIn("olivia"))
            {
                // The index page must offer the AddQDBFlag upload.
                Assert.Contains("AddQDBFlag", olivia.Text(olivia.Get("/MRB/Index")));
                string sent = Sent(() => Assert.Equal("", olivia.Text(olivia.Upload("/MRB/ImportAddQDBFlag", "AddQDBFlag", "flags.xlsx",
                    File.ReadAllBytes(Path.Combine(Data, "qdb-flags.xlsx")), "operation", "Add"))));
                // The whole upload is compared exactly: one record per workbook row, each ending
                // in a newline.
                Assert.Equal("Add,L12341.01,2,Y\nAdd,L12342.01,2,N\n", sent);

                // The wrong-format workbook is refused with a fixed message, and nothing reaches
                // the FTP folder.
                sent = Sent(() => Assert.Equal("Incorrect File Format/Data", olivia.Text(olivia.Upload("/MRB/ImportRemoveQDBFlag", "RemoveQDBFlag",
                    "flags.xlsx", File.ReadAllBytes(Path.Combine(Data, "qdb-flags-bad.xlsx")), "operation", "Remove"))));
                Assert.Equal("", sent);
            }
        }
    }
}
