/*
 * Each test drives the change control pages over HTTP with signed-in sessions, then checks the
 * result through the pages' own replies and, where no page shows it, through the database. Create
 * and Meeting make a new plan and a new meeting and return their numbers, which later requests
 * carry as form fields or query strings. Where turns a GET into the name of the page it lands on,
 * so the tests can assert lock and read-only routing by name. Every test creates its own plan, so
 * tests don't depend on each other's rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using Xunit;

namespace Fab2ApprovalSystem.Tests
{
    /// <summary>
    /// Change control plans through the site, as their pages use them: olivia owns a plan and holds its PCRB
    /// meetings; admin is the admin.
    /// </summary>
    public class ChangeControlTests
    {
        private static int Create(Site site)
        {
            var response = site.Get("/ChangeControl/Create");
            Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
            // The new plan's number is read from the redirect target, not the body: splitting a
            // Location that ends in "=42" on '=' leaves "42" as its last piece.
            return int.Parse(response.Headers.Location.OriginalString.Split('=').Last());
        }

        private static int Meeting(Site site, int plan)
        {
            // The CreateMeeting reply body is the new meeting's ID as plain text, so it is parsed
            // straight to an int.
            return int.Parse(site.Text(site.Post("/ChangeControl/CreateMeeting", "planNumber", plan)));
        }

        private static string Where(Site site, string page)
        {
            var response = site.Get(page);
            // Any status other than OK is read as a redirect. For a Location of
            // "/ChangeControl/ReadOnlyCC?issueID=5", splitting on '/' and '?' gives "",
            // "ChangeControl", "ReadOnlyCC", "issueID=5", so index 2 is the target page's name.
            return response.StatusCode == HttpStatusCode.OK ? "OK" : response.Headers.Location.OriginalString.Split('/', '?')[2];
        }

        [Fact]
        public void APlanIsSavedWithItsListsAndDocumentsAndLockedWhileEdited()
        {
            using (var olivia = Site.SignedIn("olivia"))
            using (var admin = Site.SignedIn("admin"))
            {
                int plan = Create(olivia);
                // Repeated keys post list fields: the two GenerationIDs values reach the plan as a
                // two-item list, which the row count below checks.
                Assert.Equal("Successfully Saved", olivia.Text(olivia.Post("/ChangeControl/Edit", "PlanNumber", plan, "Title", "Second resist " + plan,
                    "ChangeLevel", 2, "IsAutomotive", 1, "PartNumbers", "WIP-1001", "ReasonForChange", "Supply risk",
                    "GenerationIDs", 1, "GenerationIDs", 2, "LogisticsIDs", 1, "ProcessIDs", 1)));
                // Each SearchParts hit is one string of '~'-separated fields starting with the
                // part number, so the prefix "WIP-1" finds the part saved above.
                Assert.Contains("WIP-1001~EPI-100~HEXFET-FLOW~HEXFET G7 100V", olivia.Json<List<string>>("/ChangeControl/SearchParts?searchText=WIP-1"));
                Assert.Equal(2, Database.Scalar<int>("SELECT COUNT(*) FROM CCPlanGeneration WHERE PlanNumber = @plan", new { plan }));
                // The home list's IssueID is a string, so the plan number is compared as text; the
                // row names both saved generations in its Generations column.
                Assert.Contains("Gen 5, Gen 7", admin.Rows("/Home/GetChangeControlList").Single(r => (string)r["IssueID"] == plan.ToString())["Generations"].ToString());

                // Olivia's successful open holds the lock, so admin's open of the same plan is
                // sent to ReadOnlyCC until she releases it.
                Assert.Equal(HttpStatusCode.OK, olivia.Get("/ChangeControl/Edit?issueID=" + plan).StatusCode);
                Assert.Equal("ReadOnlyCC", Where(admin, "/ChangeControl/Edit?issueID=" + plan));
                olivia.Post("/ChangeControl/ReleaseLockOnDocument", "planNumber", plan);
                Assert.Equal("OK", Where(admin, "/ChangeControl/Edit?issueID=" + plan));

                // The attachment row is created with only a title and notes; the file is uploaded
                // into it afterwards by its ID.
                olivia.Post("/ChangeControl/InsertCCAttachmentItem", "PlanNumber", plan, "Title", "Qualification plan", "RequirementsNotes", "Three lots");
                var row = olivia.Rows("/ChangeControl/GetCCAttachments", "planNumber", plan).Single();
                olivia.Upload("/ChangeControl/AttachSaveCC", "files", "plan.txt", Encoding.ASCII.GetBytes("the plan"), "planNumber", plan, "attachID", row["ID"]);
                // The row is read again because the upload fills UploadedByName and FileGUID,
                // which the download below needs.
                row = olivia.Rows("/ChangeControl/GetCCAttachments", "planNumber", plan).Single();
                Assert.Equal("Olivia Originator", row["UploadedByName"]);
                Assert.Equal("the plan", olivia.Text(olivia.Get("/ChangeControl/DownloadCCFile?fileGuid=" + row["FileGUID"] + "&planNumber=" + plan)));
                // The update is checked by title alone, and the delete must leave the plan with no
                // attachment rows.
                olivia.Post("/ChangeControl/UpdateCCAttachment", "ID", row["ID"], "Title", "Qualification report", "RequirementsNotes", "");
                Assert.Equal("Qualification report", olivia.Rows("/ChangeControl/GetCCAttachments", "planNumber", plan).Single()["Title"]);
                olivia.Post("/ChangeControl/DeleteCCAttachment", "ID", row["ID"]);
                Assert.Empty(olivia.Rows("/ChangeControl/GetCCAttachments", "planNumber", plan));
            }
        }

        [Fact]
        public void AMeetingPageFollowsItsDecisionThePlansLockAndItsClose()
        {
            using (var olivia = Site.SignedIn("olivia"))
            using (var admin = Site.SignedIn("admin"))
            {
                int plan = Create(olivia);
                int meeting = Meeting(olivia, plan);
                string edit = "/ChangeControl/EditMeeting?meetingID=" + meeting;
                // Olivia opens the plan first so she holds its lock; with it, her meeting page
                // opens for editing while admin is sent to ReadOnlyMeeting.
                olivia.Get("/ChangeControl/Edit?issueID=" + plan);
                Assert.Equal("OK", Where(olivia, edit));
                Assert.Equal("ReadOnlyMeeting", Where(admin, edit));

                // Once a Decision is saved, the meeting's edit page sends its owner on to
                // EditMeetingUpdate, and that page opens.
                Assert.Equal("Successfully Saved", olivia.Text(olivia.Post("/ChangeControl/EditMeeting", "MeetingID", meeting, "Decision", 1,
                    "MeetingDate", "2026-12-10", "Notes", "Approved", "PCRValueIDs", "PCR1", "PCRValueIDs", "PCR2")));
                Assert.Equal("EditMeetingUpdate", Where(olivia, edit));
                Assert.Equal("OK", Where(olivia, "/ChangeControl/EditMeetingUpdate?meetingID=" + meeting));

                // Completing the plan sends both editable meeting pages to ReadOnlyMeeting, while
                // the read-only page still opens.
                olivia.Post("/ChangeControl/CompleteCC", "planNumber", plan);
                Assert.Equal("ReadOnlyMeeting", Where(olivia, edit));
                Assert.Equal("ReadOnlyMeeting", Where(olivia, "/ChangeControl/EditMeetingUpdate?meetingID=" + meeting));
                Assert.Equal("OK", Where(olivia, "/ChangeControl/ReadOnlyMeeting?meetingID=" + meeting));
            }
        }

        [Fact]
        public void AMeetingKeepsItsNotesDocumentsDecisionsAttendeesAndActionItems()
        {
            using (var olivia = Site.SignedIn("olivia"))
            {
                int plan = Create(olivia);
                int meeting = Meeting(olivia, plan);
                // No page returns the notes alone, so they are checked in the CCMeeting table.
                olivia.Post("/ChangeControl/UpdateMeetingNotes", "meetingID", meeting, "notes", "Resist from supplier B");
                Assert.Equal("Resist from supplier B", Database.Scalar<string>("SELECT Notes FROM CCMeeting WHERE MeetingID = @meeting", new { meeting }));

                olivia.Post("/ChangeControl/InsertMeetingAttachmentItemAttrib", "MeetingID", meeting, "Title", "Slides");
                var slides = olivia.Rows("/ChangeControl/GetMeetingAttachments", "meetingID", meeting).Single();
                // A meeting upload needs the plan number, the meeting ID and the attachment row's
                // ID; the download below is keyed by the file GUID and the plan number.
                olivia.Upload("/ChangeControl/AttachSaveMeeting", "files", "slides.txt", Encoding.ASCII.GetBytes("slides"), "planNumber", plan,
                    "meetingID", meeting, "attachID", slides["ID"]);
                slides = olivia.Rows("/ChangeControl/GetMeetingAttachments", "meetingID", meeting).Single();
                Assert.Equal("slides", olivia.Text(olivia.Get("/ChangeControl/DownloadMeetingFile?fileGuid=" + slides["FileGUID"] + "&planNumber=" + plan)));
                olivia.Post("/ChangeControl/DeleteMeetingAttachment", "ID", slides["ID"]);

                olivia.Post("/ChangeControl/InsertDecisionsSummary", "MeetingID", meeting, "DecisionNotes", "Qualify on three lots");
                var decision = olivia.Rows("/ChangeControl/GetDecisionsSummaryList", "meetingID", meeting).Single();
                // The links are posted as strings and come back as strings, so ECNLinks is
                // compared with "1", not 1.
                olivia.Post("/ChangeControl/UpdateECN_LotDispoLinks", "id", decision["ID"], "ecnLinks", "1", "lotDispoLinks", "1");
                olivia.Post("/ChangeControl/UpdateMeetingDecisionNotes", "ID", decision["ID"], "DecisionNotes", "Qualify on four lots");
                // The decision summary list is read by plan number, not meeting, and shows the
                // notes as they were last updated.
                var summary = olivia.Rows("/ChangeControl/GetMeetingDecisionSummaryList", "planNumber", plan).Single();
                Assert.Equal("Qualify on four lots", summary["DecisionNotes"]);
                Assert.Equal("1", summary["ECNLinks"]);
                olivia.Post("/ChangeControl/DeleteDecisionsSummary", "ID", decision["ID"]);
                Assert.Empty(olivia.Rows("/ChangeControl/GetDecisionsSummaryList", "meetingID", meeting));

                // Adding a known attendee returns "1"; adding the same name again returns a
                // message instead of a second row.
                Assert.Equal("1", olivia.Text(olivia.Post("/ChangeControl/InsertMeetingAttendee", "MeetingID", meeting, "AttendeeName", "Adam Approver", "JobTitle", "Engineer", "Location", "Fab 2")));
                Assert.StartsWith("Adam Approver already attends this meeting",
                    olivia.Text(olivia.Post("/ChangeControl/InsertMeetingAttendee", "MeetingID", meeting, "AttendeeName", "Adam Approver")));
                // InsertNewMeetingAttendee adds an outside attendee by name and site; a second
                // post with the same name fails with a server error.
                olivia.Post("/ChangeControl/InsertNewMeetingAttendee", "meetingId", meeting, "attendeeName", "Sam Supplier", "jobTitle", "Sales", "siteName", "Supplier B");
                Assert.Equal(HttpStatusCode.InternalServerError, olivia.Post("/ChangeControl/InsertNewMeetingAttendee", "meetingId", meeting,
                    "attendeeName", "Sam Supplier").StatusCode);
                // After Sam is updated and deleted, the one attendee left is Adam, and "Engineer"
                // is the job title he was given on insert.
                var sam = olivia.Rows("/ChangeControl/GetMeetingAttendees", "meetingID", meeting).Single(a => (string)a["AttendeeName"] == "Sam Supplier");
                olivia.Post("/ChangeControl/UpdateMeetingAttendee", "id", sam["ID"], "attendeeName", "Sam Supplier", "jobTitle", "Engineer", "siteName", "Supplier B");
                olivia.Post("/ChangeControl/DeleteMeetingAttendee", "ID", sam["ID"]);
                Assert.Equal("Engineer", olivia.Rows("/ChangeControl/GetMeetingAttendees", "meetingID", meeting).Single()["JobTitle"]);

                // ResponsibleID carries user IDs separated by commas; "3,4" shows up later as both
                // names joined by ", ". An empty ResponsibleID returns a message and adds no item.
                Assert.Equal("1", olivia.Text(olivia.Post("/ChangeControl/InsertMeetingActionItem", "MeetingID", meeting, "ActionItemName", "Run three lots",
                    "ResponsibleID", "3,4", "Gating", "Yes", "DueDate", "2026-12-31")));
                Assert.StartsWith("An action item needs a responsible person",
                    olivia.Text(olivia.Post("/ChangeControl/InsertMeetingActionItem", "MeetingID", meeting, "ActionItemName", "Nobody's", "ResponsibleID", "")));
                var item = olivia.Rows("/ChangeControl/GetMeetingActionItems", "meetingID", meeting).Single();
                Assert.Equal("Adam Approver, Beth Approver", item["ResponsiblePerson"]);
                olivia.Post("/ChangeControl/UpdateMeetingActionItem", "ID", item["ID"], "ActionItemName", "Run four lots", "ResponsibleID", "3", "Gating", "No");
                Assert.Equal("Run four lots", olivia.Rows("/ChangeControl/GetMeetingActionItems", "meetingID", meeting).Single()["ActionItemName"]);
                olivia.Post("/ChangeControl/DeleteMeetingActionItem", "ID", item["ID"]);
                Assert.Empty(olivia.Rows("/ChangeControl/GetMeetingActionItems", "meetingID", meeting));
            }
        }

        [Fact]
        public void ActionItemsAreClosedWithEvidenceAndOnlyAnAdminReassignsThem()
        {
            using (var olivia = Site.SignedIn("olivia"))
            using (var admin = Site.SignedIn("admin"))
            {
                int plan = Create(olivia);
                int meeting = Meeting(olivia, plan);
                olivia.Post("/ChangeControl/InsertMeetingActionItem", "MeetingID", meeting, "ActionItemName", "Run three lots", "ResponsibleID", "3", "Gating", "Yes");
                // GetMeetingActionItems_All lists the action items of every meeting of a plan, so
                // it is read by plan number.
                var item = olivia.Rows("/ChangeControl/GetMeetingActionItems_All", "planNumber", plan).Single();

                // Closing an item records who closed it: ClosedBy is 2, olivia's user ID, and the
                // uploaded evidence is tied to the item through attachID.
                olivia.Post("/ChangeControl/UpdateMeetingActionItemAll", "ID", item["ID"], "Updates", "Lots ran fine", "ClosedStatus", true);
                olivia.Upload("/ChangeControl/AttachSaveActionItem", "AIfiles", "results.txt", Encoding.ASCII.GetBytes("results"), "planNumber", plan, "attachID", item["ID"]);
                item = olivia.Rows("/ChangeControl/GetMeetingActionItems_All", "planNumber", plan).Single();
                Assert.True((bool)item["ClosedStatus"]);
                Assert.Equal(2, item["ClosedBy"]);
                Assert.Equal("results", olivia.Text(olivia.Get("/ChangeControl/DownloadActionItemFile?fileGuid=" + item["FileGUID"] + "&planNumber=" + plan)));

                // Only admin may reassign: olivia's request fails with a server error, while
                // admin's returns "1" and the item's responsible person becomes user 4, Beth.
                Assert.Equal(HttpStatusCode.InternalServerError, olivia.Post("/ChangeControl/ReassignMeetingActionItemResponsiblePersons",
                    "meetingActionItemId", item["ID"], "newResponsiblePersonIDs", "4", "comments", "").StatusCode);
                Assert.Equal("1", admin.Text(admin.Post("/ChangeControl/ReassignMeetingActionItemResponsiblePersons",
                    "meetingActionItemId", item["ID"], "newResponsiblePersonIDs", "4", "comments", "Adam left")));
                Assert.Equal("Beth Approver", olivia.Rows("/ChangeControl/GetMeetingActionItems_All", "planNumber", plan).Single()["ResponsiblePerson"]);

                // Owner reassignment is also admin-only; admin posts the plan number with a "PCRB
                // " prefix, and the plan's OwnerID then reads 3.
                Assert.Equal(HttpStatusCode.InternalServerError, olivia.Post("/ChangeControl/ReAssignOwnerByAdmin", "planNumber", plan, "comments", "", "newOwnerId", 3).StatusCode);
                admin.Post("/ChangeControl/ReAssignOwnerByAdmin", "planNumber", "PCRB " + plan, "comments", "olivia moved", "newOwnerId", 3);
                Assert.Equal(3, Database.Scalar<int>("SELECT OwnerID FROM CCChangeControl WHERE PlanNumber = @plan", new { plan }));
            }
        }

        [Fact]
        public void ACompletedOrCancelledPlanAndAnITARPlanForAUserWithoutITARAccessOpenReadOnly()
        {
            using (var olivia = Site.SignedIn("olivia"))
            {
                int completed = Create(olivia);
                // A completed plan's edit page redirects to ReadOnlyCC, and that page opens.
                olivia.Post("/ChangeControl/CompleteCC", "planNumber", completed);
                Assert.Equal("ReadOnlyCC", Where(olivia, "/ChangeControl/Edit?issueID=" + completed));
                Assert.Equal(HttpStatusCode.OK, olivia.Get("/ChangeControl/ReadOnlyCC?issueID=" + completed).StatusCode);

                int cancelled = Create(olivia);
                // A cancelled plan is routed the same way, and the home list shows its PCRBStatus
                // as "Cancelled".
                olivia.Post("/ChangeControl/CancelCC", "planNumber", cancelled);
                Assert.Equal("ReadOnlyCC", Where(olivia, "/ChangeControl/Edit?issueID=" + cancelled));
                Assert.Equal("Cancelled", olivia.Rows("/Home/GetChangeControlList").Single(r => (string)r["IssueID"] == cancelled.ToString())["PCRBStatus"]);

                int itar = Create(olivia);
                // Once IsITAR is set, olivia's edit page returns a refusal text instead of the
                // form; the data layer gives the same answer, with canViewITAR 0 for user 2.
                olivia.Post("/ChangeControl/Edit", "PlanNumber", itar, "Title", "Export controlled", "IsITAR", 1);
                Assert.Contains("You are not allowed to open this document", olivia.Text(olivia.Get("/ChangeControl/Edit?issueID=" + itar)));
                new DMO.ChangeControlDMO().GetChangeControl(itar, out int canViewITAR, 2);
                Assert.Equal(0, canViewITAR);
            }
        }

        [Fact]
        public void AnITARPlansMeetingIsRefusedToAUserWithoutITARAccess()
        {
            using (var olivia = Site.SignedIn("olivia"))
            {
                int plan = Create(olivia);
                int meeting = Meeting(olivia, plan);
                // The meeting is created before the plan is marked ITAR, so the check shows the
                // meeting page follows its plan's ITAR flag.
                olivia.Post("/ChangeControl/Edit", "PlanNumber", plan, "Title", "Export controlled", "IsITAR", 1);
                Assert.Contains("You are not allowed to open this document", olivia.Text(olivia.Get("/ChangeControl/EditMeeting?meetingID=" + meeting)));
            }
        }
    }
}
