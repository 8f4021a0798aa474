/*
 * Serves change-control plans, keyed by plan number, and their meetings: full pages, read-only
 * pages, Kendo grid JSON endpoints, file upload and download, and plain-text save endpoints. Every
 * action hands persistence to the single ChangeControlDMO field and reads the current user's id
 * from Session["UserID"]. The GET edit actions first load a read projection to check permission,
 * approver status, record lock and closed state. They then either redirect to a read-only page or
 * reload the full model with its lookup lists. Uploads go to a per-plan folder under a new GUID
 * name, and downloads rebuild that same path from the GUID and the extension of the stored
 * original name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Fab2ApprovalSystem.DMO;
using Fab2ApprovalSystem.Misc;
using Fab2ApprovalSystem.ViewModels;
using System.IO;
using Kendo.Mvc.UI;
using Kendo.Mvc.Extensions;
using Fab2ApprovalSystem.Models;
using System.Data;

namespace Fab2ApprovalSystem.Controllers
{
    /// <summary>
    /// Authorize requires an authenticated user. The OutputCache settings (NoStore, zero duration)
    /// stop responses from being cached, so the permission and lock checks run again on every
    /// request instead of a stale page being served.
    /// </summary>
    [Authorize]
    [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
    [SessionExpireFilter]
    public class ChangeControlController : Controller
    {
        /// <summary>
        /// With MVC's default controller factory a controller instance is created per request, so
        /// this DMO instance is not shared between requests.
        /// </summary>
        ChangeControlDMO ccDMO = new ChangeControlDMO();
        // GET: ChangeControl
        public ActionResult Index()
        {
            return View();
        }

        /// <summary>
        /// Inserts a new plan owned by the current user, then redirects to Edit using the
        /// PlanNumber that InsertChangeControl is expected to write back into the model. If
        /// Session["UserID"] is missing, unboxing null to int throws, and the error ends up in the
        /// catch below.
        /// </summary>
        public ActionResult Create()
        {
            ChangeControlViewModel model = new ChangeControlViewModel();
            try
            {
                model.OwnerID = (int)Session["UserID"];
                ccDMO.InsertChangeControl(model);
                return RedirectToAction("Edit", new { issueID = model.PlanNumber });
            }
            catch (Exception e)
            {
                // Collects the full inner-exception text. When InnerException is null, the
                // ToString call throws and the inner catch falls back to the plain message.
                string ss = "";
                try
                {
                    ss = e.InnerException.ToString();
                }
                catch
                {
                    ss = e.Message;
                }
                // Long messages are shortened for the database log. For example, a 600-character
                // message becomes "Issue=" plus the plan number plus its first 250 characters. A
                // message of 500 characters or fewer is kept whole.
                string ms = e.Message.ToString().Trim().Length > 500 ? "Issue=" + model.PlanNumber.ToString() + e.Message.ToString().Substring(0, 250) : e.Message.ToString();
                Fab2ApprovalSystem.Misc.Functions.WriteEvent(User.Identity.Name + "\r\n Create - Change Control\r\n" + model.PlanNumber.ToString()
                + "\r\n" + ss, System.Diagnostics.EventLogEntryType.Error);
                // The error is recorded twice, once in the Windows event log above and once in the
                // application's own log table. A new exception carrying only the message is then
                // thrown, so the original stack trace and inner exception do not reach the caller.
                DMO.EventLogDMO.Add(new Models.WinEventLog { IssueID = model.PlanNumber, UserID = User.Identity.Name, DocumentType = "Change Control", OperationType = "Error", Comments = "Create - " + ms });
                throw new Exception(e.Message);
            }
        }

        /// <summary>
        /// Gate sequence: load the read projection, mark approver status, reject users without
        /// permission, mark originator, divert locked or closed plans to read-only, and only then
        /// load the editable model and lookup lists.
        /// </summary>
        public ActionResult Edit(int issueID)
        {
            int permission = 1;
            // The initial value of permission does not matter, because the out argument is always
            // assigned by GetChangeControlRead before it is read.
            ChangeControlViewModel model = ccDMO.GetChangeControlRead(issueID, out permission, (int)Session["UserID"]);

            var ApproverList = Fab2ApprovalSystem.DMO.MiscDMO.GetApproversListByDocument(model.PlanNumber, model.CurrentStep, (int)GlobalVars.DocumentType.ChangeControl);

            // Find returns null when the user is not an approver for the plan's current step. In
            // that case ViewBag.IsApprover stays unset rather than being set to "false".
            var IsApprover = ApproverList.Find(al => al.UserID == (int)Session["UserID"]);
            if (IsApprover != null)
            {
                ViewBag.IsApprover = "true";
            }

            if (permission == 0)
            {
                return View("UnAuthorizedAccess");
            }

            if ((int)Session["UserID"] == model.OwnerID)
            {
                ViewBag.IsOriginator = "true";
            }
            else
            {
                ViewBag.IsOriginator = "false";
            }

            // A plan is shown read-only when another user holds its lock or when it has a
            // ClosedDate. A lock held by the current user still allows editing.
            if ((model.RecordLockIndicator && model.RecordLockedBy != (int)Session["UserID"]) || model.ClosedDate != null)
            {
                return RedirectToAction("ReadOnlyCC", new { issueID = issueID });
            }

            // The editable model comes from GetChangeControl, not from the read variant used for
            // the checks above, and it replaces the earlier model entirely.
            model = ccDMO.GetChangeControl(issueID, out permission, (int)Session["UserID"]);


            // Lookup lists the edit view needs for its selectors. They are loaded only once the
            // user is known to reach the editable page.
            ViewBag.Generations = ccDMO.GetGenerations();
            ViewBag.PartNumbers = ccDMO.GetPartNumbers();
            ViewBag.MeetingList = ccDMO.GetMeetingList(issueID);
            ViewBag.Processes = ccDMO.GetProcesses();
            ViewBag.Logistics = ccDMO.GetLogistics();

            return View(model);
        }
        /// <summary>
        /// Applies only the permission check. Lock state, closed state and approver status are
        /// ignored, so any permitted user can view the plan.
        /// </summary>
        public ActionResult ReadOnlyCC(int issueID)
        {
            int permission = 1;
            ChangeControlViewModel model = ccDMO.GetChangeControlRead(issueID, out permission, (int)Session["UserID"]);

            if (permission == 0)
            {
                return View("UnAuthorizedAccess");
            }
            ViewBag.MeetingList = ccDMO.GetMeetingList(issueID);
            ViewBag.Generations = ccDMO.GetGenerations();
            ViewBag.PartNumbers = ccDMO.GetPartNumbers();
            ViewBag.Processes = ccDMO.GetProcesses();
            ViewBag.Logistics = ccDMO.GetLogistics();

            return View(model);
        }

        /// <summary>
        /// Always returns HTTP 200 with plain text. The client recognises success only by the exact
        /// text "Successfully Saved"; on failure it receives the exception message instead.
        /// </summary>
        [HttpPost]
        public ActionResult Edit(ChangeControlViewModel model)
        {
            try
            {
                ccDMO.UpdateChangeControl(model, (int)Session["UserID"]);
            }
            catch (Exception e)
            {
                return Content(e.Message);
            }
            return Content("Successfully Saved");
        }

        /// <summary>
        /// Trim is called on searchText directly, so a request without that parameter throws before
        /// the search runs. AllowGet is needed because MVC refuses JSON responses to GET requests
        /// by default.
        /// </summary>
        public JsonResult SearchParts(string searchText)
        {
            List<string> lst = Fab2ApprovalSystem.DMO.MiscDMO.SearchLTParts(searchText.Trim()).Select(x => x.WIPPartData).ToList();
            return Json(lst, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// ToDataSourceResult applies the grid's paging, sorting and filtering to the list the DMO
        /// returns.
        /// </summary>
        public ActionResult GetCCAttachments([DataSourceRequest] DataSourceRequest request, int planNumber)
        {
            return Json(ccDMO.GetCCAttachment(planNumber).ToDataSourceResult(request));
        }

        /// <summary>
        /// The change is saved only when binding produced a model and validation passed. Either way
        /// the posted model is echoed back along with ModelState, so the grid can show validation
        /// errors next to the row.
        /// </summary>
        [AcceptVerbs(HttpVerbs.Post)]
        public ActionResult UpdateCCAttachment([DataSourceRequest] DataSourceRequest request, CCAttachment model)
        {
            if (model != null && ModelState.IsValid)
            {
                ccDMO.UpdateCCAttachemnt(model);
            }

            return Json(new[] { model }.ToDataSourceResult(request, ModelState));
        }

        [AcceptVerbs(HttpVerbs.Post)]
        public ActionResult DeleteCCAttachment([DataSourceRequest] DataSourceRequest request, CCAttachment model)
        {
            if (model != null && ModelState.IsValid)
            {
                ccDMO.DeleteCCAttachemnt(model);
            }

            return Json(new[] { model }.ToDataSourceResult(request, ModelState));
        }

        /// <summary>
        /// The posted model is replaced by the one InsertCCAttachment returns, so the grid receives
        /// that record rather than the raw post. This action has no verb restriction.
        /// </summary>
        public ActionResult InsertCCAttachmentItem([DataSourceRequest] DataSourceRequest request, CCAttachment model)
        {
            if (model != null && ModelState.IsValid)
            {
                model = ccDMO.InsertCCAttachment(model);
            }

            return Json(new[] { model }.ToDataSourceResult(request, ModelState));
        }

        /// <summary>
        /// Each uploaded file is saved under a new GUID name, and then the attachment record
        /// attachID is updated with that GUID, the original file name and the uploader. A null
        /// files collection saves nothing and still returns an empty body.
        /// </summary>
        public ActionResult AttachSaveCC(IEnumerable<HttpPostedFileBase> files, int planNumber, int attachID)
        {
            if (files != null)
            {
                foreach (var file in files)
                {
                    // Path.GetFileName strips any client-side directory part, so only the bare
                    // name, such as "report.pdf", is stored as the display name.
                    string uploadedfilename = Path.GetFileName(file.FileName);
                    string theext = Path.GetExtension(file.FileName);
                    // The attachment root is joined to "ChangeControl\" by plain string
                    // concatenation, so the root value must already end with a path separator.
                    // Otherwise the folder name merges with the last segment of the root.
                    DirectoryInfo attachfolder = new DirectoryInfo(Fab2ApprovalSystem.Misc.Functions.GetAttachmentFolder() + "ChangeControl\\" + planNumber);
                    if (!attachfolder.Exists)
                    {
                        attachfolder.Create();
                    }
                    // The file on disk is named by a fresh GUID plus the original extension, for
                    // example "report.pdf" becomes "<guid>.pdf". Two uploads with the same name
                    // therefore never overwrite each other.
                    string attachfid = Guid.NewGuid().ToString();
                    string savedFileName = attachfid + theext;
                    string dest = Path.Combine(Fab2ApprovalSystem.Misc.Functions.GetAttachmentFolder() + "ChangeControl\\" + planNumber + "\\", savedFileName);
                    file.SaveAs(dest);

                    CCAttachment attachment = new CCAttachment() { ID = attachID, FileGUID = attachfid, FileName = uploadedfilename, UploadedByID = (int)Session["UserID"] };
                    ccDMO.UpdateCCAttachmentDocument(attachment);
                }

            }
            return Content("");
        }

        public ActionResult GetMeetingDecisionSummaryList([DataSourceRequest] DataSourceRequest request, int planNumber)
        {
            return Json(ccDMO.GetMeetingDecisionSummaryList(planNumber).ToDataSourceResult(request));
        }

        public ActionResult GetMeetingAttachments([DataSourceRequest] DataSourceRequest request, int meetingID)
        {
            return Json(ccDMO.GetMeetingAttachments(meetingID).ToDataSourceResult(request));
        }

        [AcceptVerbs(HttpVerbs.Post)]
        public ActionResult UpdateMeetingAttachmentAttrib([DataSourceRequest] DataSourceRequest request, CCMeetingAttachment model)
        {
            if (model != null && ModelState.IsValid)
            {
                ccDMO.UpdateMeetingAttachmentAttrib(model);
            }

            return Json(new[] { model }.ToDataSourceResult(request, ModelState));
        }

        [AcceptVerbs(HttpVerbs.Post)]
        public ActionResult DeleteMeetingAttachment([DataSourceRequest] DataSourceRequest request, CCMeetingAttachment model)
        {
            if (model != null && ModelState.IsValid)
            {
                ccDMO.DeleteMeetingAttachemnt(model);
            }

            return Json(new[] { model }.ToDataSourceResult(request, ModelState));
        }

        [AcceptVerbs(HttpVerbs.Post)]
        public ActionResult InsertMeetingAttachmentItemAttrib([DataSourceRequest] DataSourceRequest request, CCMeetingAttachment model)
        {
            if (model != null && ModelState.IsValid)
            {
                model = ccDMO.InsertMeetingAttachmentAttrib(model);
            }

            return Json(new[] { model }.ToDataSourceResult(request, ModelState));
        }

        /// <summary>
        /// Same storage scheme as plan attachments. Meeting files are placed in the plan's folder
        /// keyed by planNumber, not in a per-meeting folder, which is why DownloadMeetingFile needs
        /// planNumber to find them.
        /// </summary>
        public ActionResult AttachSaveMeeting(IEnumerable<HttpPostedFileBase> files, int planNumber, int meetingID, int attachID)
        {
            if (files != null)
            {
                foreach (var file in files)
                {
                    string uploadedfilename = Path.GetFileName(file.FileName);
                    string theext = Path.GetExtension(file.FileName);
                    DirectoryInfo attachfolder = new DirectoryInfo(Fab2ApprovalSystem.Misc.Functions.GetAttachmentFolder() + "ChangeControl\\" + planNumber);
                    if (!attachfolder.Exists)
                    {
                        attachfolder.Create();
                    }
                    string attachfid = Guid.NewGuid().ToString();
                    string savedFileName = attachfid + theext;
                    string dest = Path.Combine(Fab2ApprovalSystem.Misc.Functions.GetAttachmentFolder() + "ChangeControl\\" + planNumber + "\\", savedFileName);
                    file.SaveAs(dest);

                    CCMeetingAttachment attachment = new CCMeetingAttachment() { ID = attachID, FileGUID = attachfid, FileName = uploadedfilename, UploadedByID = (int)Session["UserID"] };
                    ccDMO.UpdateMeetingAttachmentDocument(attachment);
                }

            }
            return Content("");
        }

        /// <summary>
        /// Rebuilds the on-disk name from the GUID and the extension of the stored original name,
        /// then sends the file with that original name as the download name.
        /// </summary>
        public FileResult DownloadCCFile(string fileGuid, int planNumber)
        {
            string filename = ccDMO.GetCCFileName(fileGuid);
            string theext = Path.GetExtension(filename);
            string filePath = Path.Combine(Fab2ApprovalSystem.Misc.Functions.GetAttachmentFolder() + "ChangeControl\\" + planNumber.ToString() + "", fileGuid + theext);
            string attachmentDir = Fab2ApprovalSystem.Misc.Functions.GetAttachmentFolder();
            // Rejects any path outside the attachment root. For example, if fileGuid is an
            // absolute path, Path.Combine returns it unchanged, so it fails the StartsWith test
            // and results in a 403.
            if (!filePath.StartsWith(attachmentDir))
            {
                throw new HttpException(403, "Forbidden");
            }
            if (!System.IO.File.Exists(filePath))
            {
                // A null return from an MVC action becomes an empty response, so a missing file
                // yields an empty body rather than an error status.
                return null;
            }
            else
            {
                return File(filePath, "application/octet-stream", filename);
            }
        }

        /// <summary>
        /// Returns the new meeting's id as plain text for the client to navigate with. On failure
        /// it logs the same way as Create and rethrows the message prefixed with "Error: ".
        /// </summary>
        public ActionResult CreateMeeting(int planNumber)
        {
            try
            {
                int meetingID = ccDMO.InsertMeeting(planNumber);
                return Content(meetingID.ToString());
            }
            catch (Exception e)
            {
                string ss = "";
                try
                {
                    ss = e.InnerException.ToString();
                }
                catch
                {
                    ss = e.Message;
                }
                string ms = e.Message.ToString().Trim().Length > 500 ? "Issue=" + planNumber.ToString() + e.Message.ToString().Substring(0, 250) : e.Message.ToString();
                Fab2ApprovalSystem.Misc.Functions.WriteEvent(User.Identity.Name + "\r\n Create - Meeting\r\n" + planNumber.ToString()
                + "\r\n" + ss, System.Diagnostics.EventLogEntryType.Error);
                DMO.EventLogDMO.Add(new Models.WinEventLog { IssueID = planNumber, UserID = User.Identity.Name, DocumentType = "Meeting", OperationType = "Error", Comments = "Create - " + ms });
                throw new Exception("Error: " + e.Message);
            }
        }

        /// <summary>
        /// Mirrors the plan Edit gate for a meeting. It adds one more branch: a meeting with any
        /// Decision other than -1 is sent to EditMeetingUpdate.
        /// </summary>
        public ActionResult EditMeeting(int meetingID)
        {

            int permission = 1;
            CCMeeting model = ccDMO.GetMeetingRead(meetingID, out permission, (int)Session["UserID"]);
            // model.PlanNumber is read before the permission check, so GetMeetingRead must return
            // a model even when it reports permission 0.
            ViewBag.MeetingList = ccDMO.GetMeetingList(model.PlanNumber);


            var ApproverList = Fab2ApprovalSystem.DMO.MiscDMO.GetApproversListByDocument(model.PlanNumber, model.CurrentStep, (int)GlobalVars.DocumentType.ChangeControl);

            var IsApprover = ApproverList.Find(al => al.UserID == (int)Session["UserID"]);
            if (IsApprover != null)
            {
                ViewBag.IsApprover = "true";
            }

            if (permission == 0)
            {
                return View("UnAuthorizedAccess");
            }
            // Locked by another user, or PCRBClosed being true, leads to the read-only meeting
            // page. A null PCRBClosed does not count as closed.
            if ((model.RecordLockIndicator && model.RecordLockedBy != (int)Session["UserID"]) || model.PCRBClosed == true)
            {
                return RedirectToAction("ReadOnlyMeeting", new { meetingID = meetingID });
            }

            // Only a Decision of exactly -1 keeps the user on this page with attendee, site and
            // PCR lookups. For example, a Decision of 0 or 1 redirects to EditMeetingUpdate.
            if (model.Decision != -1)
            {
                return RedirectToAction("EditMeetingUpdate", new { meetingID = meetingID });
            }

            ViewBag.AIResponsibles = ccDMO.GetActionItemResponsible();
            ViewBag.Attendees = ccDMO.GetUsers();
            ViewBag.Sites = ccDMO.GetSites();
            ViewBag.PCRValues = ccDMO.GetPCRValues();

            model = ccDMO.GetMeeting(meetingID, out permission, (int)Session["UserID"]);

            return View(model);

        }

        /// <summary>
        /// Only permission is checked here. Lock state, closed state and Decision do not affect
        /// this view.
        /// </summary>
        public ActionResult ReadOnlyMeeting(int meetingID)
        {

            int permission = 1;
            CCMeeting model = ccDMO.GetMeetingRead(meetingID, out permission, (int)Session["UserID"]);
            ViewBag.MeetingList = ccDMO.GetMeetingList(model.PlanNumber);
            ViewBag.PCRValues = ccDMO.GetPCRValues();

            if (permission == 0)
            {
                return View("UnAuthorizedAccess");
            }

            return View(model);

        }

        /// <summary>
        /// Plain-text save result in the same format as the plan Edit POST. The client must match
        /// "Successfully Saved".
        /// </summary>
        [HttpPost]
        public ActionResult EditMeeting(CCMeeting meeting)
        {
            try
            {
                ccDMO.UpdateMeeting(meeting);
            }
            catch (Exception e)
            {
                return Content(e.Message);
            }
            return Content("Successfully Saved");
        }

        /// <summary>
        /// Applies the approver, permission, lock and closed checks but not the Decision check, so
        /// it never sends users back to EditMeeting. It loads only the action-item responsible list
        /// as an extra lookup.
        /// </summary>
        public ActionResult EditMeetingUpdate(int meetingID)
        {

            int permission = 1;
            CCMeeting model = ccDMO.GetMeetingRead(meetingID, out permission, (int)Session["UserID"]);
            ViewBag.MeetingList = ccDMO.GetMeetingList(model.PlanNumber);
            ViewBag.PCRValues = ccDMO.GetPCRValues();

            var ApproverList = Fab2ApprovalSystem.DMO.MiscDMO.GetApproversListByDocument(model.PlanNumber, model.CurrentStep, (int)GlobalVars.DocumentType.ChangeControl);

            var IsApprover = ApproverList.Find(al => al.UserID == (int)Session["UserID"]);
            if (IsApprover != null)
            {
                ViewBag.IsApprover = "true";
            }

            if (permission == 0)
            {
                return View("UnAuthorizedAccess");
            }
            if ((model.RecordLockIndicator && model.RecordLockedBy != (int)Session["UserID"]) || model.PCRBClosed == true)
            {
                return RedirectToAction("ReadOnlyMeeting", new { meetingID = meetingID });
            }

            model = ccDMO.GetMeeting(meetingID, out permission, (int)Session["UserID"]);
            ViewBag.AIResponsibles = ccDMO.GetActionItemResponsible();

            return View(model);
        }

        /// <summary>
        /// Same path reconstruction and root check as DownloadCCFile, but the original name is
        /// looked up from meeting attachments.
        /// </summary>
        public FileResult DownloadMeetingFile(string fileGuid, int planNumber)
        {
            string filename = ccDMO.GetMeetingFileName(fileGuid);
            string theext = Path.GetExtension(filename);
            string filePath = Path.Combine(Fab2ApprovalSystem.Misc.Functions.GetAttachmentFolder() + "ChangeControl\\" + planNumber.ToString() + "", fileGuid + theext);
            string attachmentDir = Fab2ApprovalSystem.Misc.Functions.GetAttachmentFolder();
            if (!filePath.StartsWith(attachmentDir))
            {
                throw new HttpException(403, "Forbidden");
            }
            if (!System.IO.File.Exists(filePath))
            {
                return null;
            }
            else
            {
                return File(filePath, "application/octet-stream", filename);
            }
        }

        public ActionResult GetDecisionsSummaryList([DataSourceRequest] DataSourceRequest request, int meetingID)
        {
            return Json(ccDMO.GetDecisionsSummaryList(meetingID).ToDataSourceResult(request));
        }

        /// <summary>
        /// Returns "Saved Succesfully" on success. That text differs from the "Successfully Saved"
        /// returned by the edit saves, so client code must match each endpoint's exact string.
        /// </summary>
        public ActionResult UpdateMeetingDecisionNotes(CCDecisionSummary model)
        {
            try
            {
                ccDMO.UpdateDecisionSummary(model);
            }
            catch (Exception e)
            {
                return Content(e.Message);
            }
            return Content("Saved Succesfully");

        }

        [AcceptVerbs(HttpVerbs.Post)]
        public ActionResult DeleteDecisionsSummary([DataSourceRequest] DataSourceRequest request, CCDecisionSummary model)
        {
            if (model != null && ModelState.IsValid)
            {
                ccDMO.DeleteDecisionSummary(model);
            }

            return Json(new[] { model }.ToDataSourceResult(request, ModelState));
        }

        public ActionResult InsertDecisionsSummary(CCDecisionSummary model)
        {
            try
            {
                ccDMO.InsertDecisionSummary(model);
            }
            catch (Exception e)
            {
                return Content(e.Message);
            }
            return Content("Saved Succesfully");

        }


        /// <summary>
        /// The two link strings are passed to the DMO as received, and any parsing is left to it.
        /// Errors come back as plain text with status 200.
        /// </summary>
        public ActionResult UpdateECN_LotDispoLinks(int id, string ecnLinks, string lotDispoLinks)
        {
            try
            {
                ccDMO.UpdateDecisionSummaryLinks(id, ecnLinks, lotDispoLinks);
            }
            catch (Exception e)
            {
                return Content(e.Message);
            }
            return Content("Saved Succesfully");

        }

        public ActionResult GetMeetingAttendees([DataSourceRequest] DataSourceRequest request, int meetingID)
        {
            return Json(ccDMO.GetMeetingAttendees(meetingID).ToDataSourceResult(request));
        }

        /// <summary>
        /// Being void, success produces an empty response. Failure is rethrown with only the
        /// message, so the client sees a failed request instead of error text.
        /// </summary>
        public void InsertNewMeetingAttendee(int meetingId, string attendeeName, string jobTitle, string siteName)
        {
            try
            {
                ccDMO.InsertNewMeetingAttendee(meetingId, attendeeName, jobTitle, siteName);
            }
            catch (Exception e )
            {
                throw new Exception(e.Message);
            }

        }

        /// <summary>
        /// The attendee id is written into the IssueID field of the log entry, so these entries are
        /// keyed by attendee rather than by plan.
        /// </summary>
        public void UpdateMeetingAttendee(int id, string attendeeName, string jobTitle, string siteName)
        {
            try
            {
                ccDMO.UpdateMeetingAttendee(id, attendeeName, jobTitle, siteName);
            }
            catch (Exception e)
            {
                string ss = "";
                try
                {
                    ss = e.InnerException.ToString();
                }
                catch
                {
                    ss = e.Message;
                }
                string ms = e.Message.ToString().Trim().Length > 500 ? "Issue=" + id.ToString() + e.Message.ToString().Substring(0, 250) : e.Message.ToString();
                Fab2ApprovalSystem.Misc.Functions.WriteEvent(User.Identity.Name + "\r\n UpdateMeetingAttendee - Change Control\r\n" + id.ToString()
                + "\r\n" + ss, System.Diagnostics.EventLogEntryType.Error);
                DMO.EventLogDMO.Add(new Models.WinEventLog { IssueID = id, UserID = User.Identity.Name, DocumentType = "Change Control", OperationType = "Error", Comments = "UpdateMeetingAttendee - " + ms });
                throw new Exception(e.Message);
            }

        }

        [AcceptVerbs(HttpVerbs.Post)]
        public ActionResult DeleteMeetingAttendee([DataSourceRequest] DataSourceRequest request, CCMeetingAttendee model)
        {
            if (model != null && ModelState.IsValid)
            {
                ccDMO.DeleteMeetingAttendee(model);
            }

            return Json(new[] { model }.ToDataSourceResult(request, ModelState));
        }

        /// <summary>
        /// Unlike the delete handler, this one does not check ModelState. It returns "1" even when
        /// the model is null, and returns the exception message when the insert fails.
        /// </summary>
        [AcceptVerbs(HttpVerbs.Post)]
        public ActionResult InsertMeetingAttendee([DataSourceRequest] DataSourceRequest request, CCMeetingAttendee model)
        {
            try
            {
                if (model != null)
                {
                    ccDMO.InsertMeetingAttendee(model);
                }
            }
            catch (Exception e)
            {
                return Content(e.Message.ToString());
            }
            return Content("1");
        }

        public ActionResult GetMeetingActionItems([DataSourceRequest] DataSourceRequest request, int meetingID)
        {
            return Json(ccDMO.GetMeetingActionItems(meetingID).ToDataSourceResult(request));
        }

        public ActionResult GetMeetingActionItems_All([DataSourceRequest] DataSourceRequest request, int planNumber)
        {
            return Json(ccDMO.GetMeetingActionItems_All(planNumber).ToDataSourceResult(request));
        }

        /// <summary>
        /// Same "1"-or-message text protocol as InsertMeetingAttendee. The client must treat
        /// anything other than "1" as an error message.
        /// </summary>
        [AcceptVerbs(HttpVerbs.Post)]
        public ActionResult InsertMeetingActionItem(CCMeetingActionItem model)
        {
            try
            {
                if (model != null)
                {
                    ccDMO.InsertMeetingActionItem(model);
                }
            }
            catch (Exception e)
            {
                return Content(e.Message.ToString());
            }
            return Content("1");
        }
        /// <summary>
        /// The current user is recorded as ClosedBy before saving. ClosedDate is set only after the
        /// DMO call, on the echoed object, so the grid shows the current time when ClosedStatus is
        /// true and blank when it is false.
        /// </summary>
        [AcceptVerbs(HttpVerbs.Post)]
        public ActionResult UpdateMeetingActionItemAll([DataSourceRequest] DataSourceRequest request, CCMeetingActionItemAll model)
        {
            if (model != null && ModelState.IsValid)
            {
                model.ClosedBy = (int)Session["UserID"];
                ccDMO.UpdateMeetingActionItem_All(model);
            }
            if (model.ClosedStatus)
                model.ClosedDate = DateTime.Now;
            else
                model.ClosedDate = null;
            return Json(new[] { model }.ToDataSourceResult(request, ModelState));
        }
        public ActionResult UpdateMeetingActionItem(CCMeetingActionItem model)
        {
            try
            {
                if (model != null)
                {
                    ccDMO.UpdateMeetingActionItem(model);
                }
            }
            catch (Exception e)
            {
                return Content(e.Message.ToString());
            }
            return Content("1");
        }

        [HttpPost]
        public ActionResult ReassignMeetingActionItemResponsiblePersons(int meetingActionItemId, string newResponsiblePersonIDs, string comments)
        {
            // A missing or non-boolean IsAdmin session value converts to null with "as bool?" and
            // is treated as not an admin. The refusal is thrown rather than returned as text.
            if (Session["IsAdmin"] as bool? != true)
            {
                throw new Exception("Permission denied");
            }
            try
            {
                // The new responsible people are passed to the DMO as one string. It is not split
                // into ids here.
                ccDMO.ReassignMeetingActionItemResponsiblePersons(meetingActionItemId, newResponsiblePersonIDs,
                    comments, (int)Session["UserID"]);
            }
            catch (Exception e)
            {
                return Content(e.Message.ToString());
            }
            return Content("1");
        }

        [AcceptVerbs(HttpVerbs.Post)]
        public ActionResult DeleteMeetingActionItem([DataSourceRequest] DataSourceRequest request, CCMeetingActionItem model)
        {
            if (model != null && ModelState.IsValid)
            {
                ccDMO.DeleteMeetingActionItem(model);
            }

            return Json(new[] { model }.ToDataSourceResult(request, ModelState));
        }

        /// <summary>
        /// Void action, so success is an empty response. Failures are logged in both logs and then
        /// rethrown, which makes the request fail.
        /// </summary>
        public void CompleteCC(int planNumber)
        {
            try
            {
                ccDMO.CompleteCC(planNumber);
            }
            catch (Exception e)
            {
                string ss = "";
                try
                {
                    ss = e.InnerException.ToString();
                }
                catch
                {
                    ss = e.Message;
                }
                string ms = e.Message.ToString().Trim().Length > 500 ? "Issue=" + planNumber.ToString() + e.Message.ToString().Substring(0, 250) : e.Message.ToString();
                Fab2ApprovalSystem.Misc.Functions.WriteEvent(User.Identity.Name + "\r\n CompleteCC - Change Control\r\n" + planNumber.ToString()
                + "\r\n" + ss, System.Diagnostics.EventLogEntryType.Error);
                DMO.EventLogDMO.Add(new Models.WinEventLog { IssueID = planNumber, UserID = User.Identity.Name, DocumentType = "Change Control", OperationType = "Error", Comments = "CompleteCC - " + ms });
                throw new Exception(e.Message);
            }

        }

        /// <summary>
        /// Follows the same log-and-rethrow pattern as CompleteCC. The database log comment is
        /// prefixed "CancelCC".
        /// </summary>
        public void CancelCC(int planNumber)
        {
            try
            {
                ccDMO.CancelCC(planNumber);
            }
            catch (Exception e)
            {
                string ss = "";
                try
                {
                    ss = e.InnerException.ToString();
                }
                catch
                {
                    ss = e.Message;
                }
                string ms = e.Message.ToString().Trim().Length > 500 ? "Issue=" + planNumber.ToString() + e.Message.ToString().Substring(0, 250) : e.Message.ToString();
                Fab2ApprovalSystem.Misc.Functions.WriteEvent(User.Identity.Name + "\r\n CompleteCC - Change Control\r\n" + planNumber.ToString()
                + "\r\n" + ss, System.Diagnostics.EventLogEntryType.Error);
                DMO.EventLogDMO.Add(new Models.WinEventLog { IssueID = planNumber, UserID = User.Identity.Name, DocumentType = "Change Control", OperationType = "Error", Comments = "CancelCC - " + ms });
                throw new Exception(e.Message);
            }
        }

        /// <summary>
        /// Model binding matches the uploaded file field by parameter name, so the client's upload
        /// field must be named "AIfiles". Files are stored in the plan's folder in the same way as
        /// the other uploads.
        /// </summary>
        public ActionResult AttachSaveActionItem(IEnumerable<HttpPostedFileBase> AIfiles, int planNumber, int attachID)
        {
            if (AIfiles != null)
            {
                foreach (var file in AIfiles)
                {
                    string uploadedfilename = Path.GetFileName(file.FileName);
                    string theext = Path.GetExtension(file.FileName);
                    DirectoryInfo attachfolder = new DirectoryInfo(Fab2ApprovalSystem.Misc.Functions.GetAttachmentFolder() + "ChangeControl\\" + planNumber);
                    if (!attachfolder.Exists)
                    {
                        attachfolder.Create();
                    }
                    string attachfid = Guid.NewGuid().ToString();
                    string savedFileName = attachfid + theext;
                    string dest = Path.Combine(Fab2ApprovalSystem.Misc.Functions.GetAttachmentFolder() + "ChangeControl\\" + planNumber + "\\", savedFileName);
                    file.SaveAs(dest);

                    CCMeetingActionItemAll actionItem = new CCMeetingActionItemAll() { ID = attachID, FileGUID = attachfid, FileName = uploadedfilename, UploadedByID = (int)Session["UserID"] };
                    ccDMO.UpdateActionItemAttachment(actionItem);
                }

            }
            return Content("");
        }

        /// <summary>
        /// Same path rebuild and root check as the other downloads, with the original name taken
        /// from the action-item records.
        /// </summary>
        public FileResult DownloadActionItemFile(string fileGuid, int planNumber)
        {
            string filename = ccDMO.GetActionItemFileName(fileGuid);
            string theext = Path.GetExtension(filename);
            string filePath = Path.Combine(Fab2ApprovalSystem.Misc.Functions.GetAttachmentFolder() + "ChangeControl\\" + planNumber.ToString() + "", fileGuid + theext);
            string attachmentDir = Fab2ApprovalSystem.Misc.Functions.GetAttachmentFolder();
            if (!filePath.StartsWith(attachmentDir))
            {
                throw new HttpException(403, "Forbidden");
            }
            if (!System.IO.File.Exists(filePath))
            {
                return null;
            }
            else
            {
                return File(filePath, "application/octet-stream", filename);
            }
        }

        /// <summary>
        /// There is no try/catch here, so any DMO exception propagates directly and fails the
        /// request.
        /// </summary>
        public void UpdateMeetingNotes(int meetingID, string notes)
        {
            ccDMO.UpdateMeetingNotes(meetingID, notes);
        }

        /// <summary>
        /// If releasing the lock for the current user fails, including when Session["UserID"] is
        /// missing, the error is written to the event log and the release is retried with -1 in
        /// place of the user id.
        /// </summary>
        public void ReleaseLockOnDocument(int planNumber)
        {
            try
            {
                ccDMO.ReleaseLockOnDocument((int)Session["UserID"], planNumber);

            }
            catch (Exception e)
            {
                // Failures from event logging itself are swallowed, so they cannot stop the
                // fallback release from running.
                try
                {
                    Fab2ApprovalSystem.Misc.Functions.WriteEvent(User.Identity.Name + "\r\n ReleaseLockOnDocument LD\r\n" + planNumber.ToString()
                 + "\r\n" + e.Message, System.Diagnostics.EventLogEntryType.Error);
                }
                catch
                {

                }
                // This fallback call is outside any try, so if it also fails, that exception
                // propagates to the client.
                ccDMO.ReleaseLockOnDocument(-1, planNumber);
            }
        }

        /// <summary>
        /// Creates its own UserAccountDMO for each call. AllowGet lets the list be fetched with a
        /// plain GET request.
        /// </summary>
        public JsonResult GetAllUsersList()
        {
            Fab2ApprovalSystem.DMO.UserAccountDMO dmo = new DMO.UserAccountDMO();
            var lst = dmo.GetAllUsers();
            return Json(lst, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Admin-only. The same session check as the action-item reassignment applies, and a
        /// refusal is thrown as an exception.
        /// </summary>
        [HttpPost]
        public void ReAssignOwnerByAdmin(string planNumber, string comments, int newOwnerId)
        {
            if (Session["IsAdmin"] as bool? != true)
            {
                throw new Exception("Permission denied");
            }
            int pn = 0;
            try
            {
                 // Keeps only the numeric characters, so a label like "CC-0042" parses to 42. A
                 // value with no digits leaves an empty string, int.Parse throws, and the error is
                 // logged with pn still 0.
                 pn = int.Parse(new string(planNumber.Where(c => char.IsNumber(c)).ToArray()));
                ccDMO.ReassignOwner(pn, newOwnerId, comments,(int)Session["UserID"]);
            }
            catch (Exception e)
            {
                string ss = "";
                try
                {
                    ss = e.InnerException.ToString();
                }
                catch
                {
                    ss = e.Message;
                }
                // This handler truncates the trimmed message to at most 450 characters without
                // adding a prefix, unlike the 500/250 rule used by the other handlers.
                string ms = e.Message.ToString().Trim();
                if (ms.Length > 450)
                {
                    ms = ms.Substring(0, 450);
                }
                Fab2ApprovalSystem.Misc.Functions.WriteEvent(User.Identity.Name + "\r\n ReAssignOwnerByAdmin\r\n" + planNumber.ToString()
                + "\r\n" + ss, System.Diagnostics.EventLogEntryType.Error);
                DMO.EventLogDMO.Add(new Models.WinEventLog { IssueID = pn, UserID = User.Identity.Name, DocumentType = "ChangeControl", OperationType = "Error", Comments = "ReAssignOwnerByAdmin - " + ms });
                throw new Exception(e.Message);
            }
        }
    }
}
