/*
 * Serves the pages and AJAX endpoints for 8D corrective-action records: creating a record, editing
 * it or viewing it read-only, and managing its D2 to D7 sections, action items and file
 * attachments. Data goes through the two DMO fields, and the current user is read from
 * Session["UserID"]. Saving an edit with TriggerApproval starts the workflow. After that, Approve,
 * Reject and the reassign methods move the record through its steps and call the Notify methods,
 * which send template emails and write event-log entries. Uploaded files are written to a
 * per-record folder under a new GUID name, and DownloadCAAttachment rebuilds that path from the
 * stored GUID and original file name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Fab2ApprovalSystem.DMO;
using Fab2ApprovalSystem.Misc;
using Fab2ApprovalSystem.Models;
using Kendo.Mvc.UI;
using Kendo.Mvc.Extensions;
using System.IO;
using Fab2ApprovalSystem.ViewModels;

namespace Fab2ApprovalSystem.Controllers
{
    /// <summary>
    /// Every action requires an authenticated user and is never output-cached, so each request
    /// reaches the controller and reads the current session values.
    /// </summary>
    [AuthorizeAttribute]
    [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
    [SessionExpireFilter]
    public class CorrectiveActionController : Controller
    {
        /// <summary>
        /// Data access for corrective-action records. MVC builds a new controller per request, so
        /// each request gets its own instance.
        /// </summary>
        private CorrectiveActionDMO caDMO = new CorrectiveActionDMO();
        /// <summary>
        /// Workflow operations (reassign, reject, approve, additional approvers) go through this
        /// instance.
        /// </summary>
        private WorkflowDMO wfDMO = new WorkflowDMO();
        public ActionResult Index()
        {
            return View();
        }
        /// <summary>
        /// Creates an empty record owned by the current user and sends the browser to its Edit
        /// page, using the CANo read from the model after InsertCA as the issueID.
        /// </summary>
        public ActionResult Create()
        {
            var model = new CorrectiveAction();
            try
            {
                // Unboxing Session["UserID"] throws when the session value is missing, and that
                // lands in the catch below like any insert failure.
                model.RequestorID = (int)Session["UserID"];
                caDMO.InsertCA(model);
            }
            catch (Exception ex)
            {
                string errorMessage = "";
                // ex.InnerException is null when there is no inner exception, so ToString throws
                // and the inner catch falls back to ex.Message.
                try
                {
                    errorMessage = ex.InnerException.ToString();
                }
                catch
                {
                    errorMessage = ex.Message;
                }

                // Messages over 500 characters after trimming are shortened for the event log to
                // "Issue=" plus CANo plus the first 250 characters. For example, a 600-character
                // message on record 12 becomes "Issue=12" followed by 250 characters. Shorter
                // messages are kept whole and untrimmed.
                string exceptionMessage = ex.Message.ToString().Trim().Length > 500 ? "Issue=" + model.CANo.ToString() + ex.Message.ToString().Substring(0, 250) : ex.Message.ToString();
                Functions.WriteEvent(User.Identity.Name + "\r\n SubmitDocument - Audit\r\n" + model.CANo.ToString() + "\r\n" + errorMessage, System.Diagnostics.EventLogEntryType.Error);
                EventLogDMO.Add(new WinEventLog() { IssueID = model.CANo, UserID = User.Identity.Name, DocumentType = "CA", OperationType = "Error", Comments = "SubmitDocument - " + exceptionMessage });
                // Rethrows as a plain Exception carrying only the message, so the caller sees the
                // text but not the original type or inner exception.
                throw new Exception(ex.Message);
            }
            // Edit looks the record up by this number, so the redirect opens the record just
            // inserted.
            return RedirectToAction("Edit", new { issueID = model.CANo });
        }

        /// <summary>
        /// Loads a record for editing and sets ViewBag flags as the strings "true" or "false" for
        /// the view. Redirects to ReadOnlyCA when the current user may not edit the record.
        /// </summary>
        public ActionResult Edit(int issueID)
        {
            var model = new CorrectiveAction();
            try
            {
                // List<int>.Find returns 0 when no element matches, so a non-zero result means the
                // current user is in the 8DQA list. A user whose ID is 0 is never flagged.
                if (caDMO.Get8DQA().Find(al => al == (int)Session["UserID"]) != 0)
                {
                    ViewBag.Is8DQA = "true";
                }
                else
                    ViewBag.Is8DQA = "false";
                
                model = caDMO.GetCAItem(issueID, (int)Session["UserID"]);
                ViewBag.CanCompleteCA = "false";
                // Only the user who is the record's D1 assignee gets CanCompleteCA set to "true".
                if (model.D1AssigneeID == (int)Session["UserID"])
                    ViewBag.CanCompleteCA = "true";
                
                // Find returns null when the user is not among the pending approvers for the
                // record's current step.
                if (MiscDMO.GetPendingApproversListByDocument(issueID, model.CurrentStep, (int)GlobalVars.DocumentType.CorrectiveAction).Find(al => al.UserID == (int)Session["UserID"]) == null)
                    ViewBag.IsApprover = "false";
                else
                    ViewBag.IsApprover = "true";

                // Editing is refused in three cases: the record has a closed date; it is in
                // approval (ApprovalStatus non-zero) and the user is not a pending approver; or it
                // is locked by a different user. For example, a locked record with RecordLockedBy
                // 5 opened by user 7 goes read-only.
                if (model.ClosedDate != null || (model.ApprovalStatus != 0 && ViewBag.IsApprover == "false") || (model.RecordLockIndicator && model.RecordLockedBy != (int)Session["UserID"]))
                {
                    return RedirectToAction("ReadOnlyCA", new { caNo = model.CANo});
                }


                // Lookup lists for dropdowns are loaded only on the editable path. ReadOnlyCA
                // loads the same set for its own view.
                ViewBag.UserList = caDMO.GetUserList();
                ViewBag.CASourceList = caDMO.GetCASourceList();
                ViewBag.ModuleList = caDMO.GetModuleList();
                ViewBag.D3RiskAssessmentAreas = caDMO.GetD3RiskAssessmentAreas();
                ViewBag.D5D6ImprovementIDs = caDMO.GetD5D6Improvement();

            }
            catch (Exception ex)
            {
                String errorMessage = "";
                try
                {
                    errorMessage = ex.InnerException.ToString();
                }
                catch
                {
                    errorMessage = ex.Message;
                }
                string exceptionMessage = ex.Message.ToString().Trim().Length > 500 ? "Issue=" + model.CANo.ToString() + ex.Message.ToString().Substring(0, 250) : ex.Message.ToString();
                Functions.WriteEvent(User.Identity.Name + "\r\n Edit - CA\r\n" + model.CANo.ToString() + "\r\n" + errorMessage, System.Diagnostics.EventLogEntryType.Error);
                EventLogDMO.Add(new WinEventLog() { IssueID = model.CANo, UserID = User.Identity.Name, DocumentType = "Audit", OperationType = "Error", Comments = "Edit - " + exceptionMessage });
                throw new Exception(ex.Message);
            }
            return View(model);
        }
        /// <summary>
        /// Saves the posted record and returns plain text instead of a view. On any exception the
        /// exception message itself is returned as the content, with the normal success status
        /// code.
        /// </summary>
        [HttpPost]
        public ActionResult Edit(CorrectiveAction model)
        {
            try
            {
                caDMO.UpdateCorrectiveAction(model);
                // The new assignee is emailed only when D1AssigneeID differs from
                // CurrentD1AssigneeID, so saving again without a change sends no mail.
                if (model.D1AssigneeID != model.CurrentD1AssigneeID)
                    NotifyActionItemOwner(model.CANo, model.D8DueDate, model.D1AssigneeID, "CorrectiveActionAssignee.txt");
                if (model.TriggerApproval == true)
                {
                    // Approval starts only after the update above has been saved, and the step-1
                    // approvers are notified right after. The early return replaces the plain
                    // success message.
                    caDMO.StartApproval(model.CANo, (int)Session["UserID"], model.WorkFlowNumber);
                    NotifyApprovers(model.CANo, 1);
                    return Content("Successfully Saved...Approval initiated!");
                   
                }
               


            }
            catch (Exception ex)
            {
                return Content(ex.Message);
            }

            return Content("Successfully Saved");
        }
        /// <summary>
        /// Read-only view of a record. It fills the same ViewBag lookups as Edit but sets none of
        /// the permission flags.
        /// </summary>
        public ActionResult ReadOnlyCA(int caNo)
        {
            var model = caDMO.GetCAItemReadOnly(caNo, (int)Session["UserID"]);
            ViewBag.UserList = caDMO.GetUserList();
            ViewBag.CASourceList = caDMO.GetCASourceList();
            ViewBag.ModuleList = caDMO.GetModuleList();
            ViewBag.D3RiskAssessmentAreas = caDMO.GetD3RiskAssessmentAreas();
            ViewBag.D5D6ImprovementIDs = caDMO.GetD5D6Improvement();
            return View(model);
        }

        #region D2 Issue Contained

        /// <summary>
        /// Grid data source. The section mapper narrows the record's attachments to the D2 section,
        /// and ToDataSourceResult applies the grid's paging, sorting and filtering from request.
        /// </summary>
        public ActionResult GetD2AttachmentList([DataSourceRequest]DataSourceRequest request, int caNo)
        {
            var actions = caDMO.GetCAAttachmentsList(caNo, Fab2ApprovalSystem.Misc.Functions.CASectionMapper(Fab2ApprovalSystem.Misc.GlobalVars.CASection.D2));
            return Json(actions.ToDataSourceResult(request));
        }
        [HttpPost]
        public void DeleteCAAttachment(int attachmentID)
        {
            caDMO.DeleteCAAttachment(attachmentID);
        }

        /// <summary>
        /// Streams a stored attachment under its original file name. The name on disk is the GUID
        /// plus the original extension, which matches how the upload methods write files.
        /// </summary>
        public ActionResult DownloadCAAttachment(string fileGuid, int caNo)
        {
            try
            {
                var fileName = caDMO.GetCAAttachmentFileName(fileGuid);
                string ext = System.IO.Path.GetExtension(fileName);

                // Example: GUID abc with stored name report.pdf on record 12 gives the attachment
                // folder plus CorrectiveAction\12\abc.pdf.
                string filePath = System.IO.Path.Combine((Functions.GetAttachmentFolder() + "CorrectiveAction\\" + caNo), fileGuid + ext);

                string attachmentFolder = Functions.GetAttachmentFolder();

                // GetFullPath resolves any ".." segments coming from fileGuid before the prefix
                // comparison. A path that resolves outside the attachment folder gets a 403.
                if (!System.IO.Path.GetFullPath(filePath).StartsWith(attachmentFolder))
                {
                    throw new HttpException(403, "Forbidden");
                }
                // A missing file yields null, which MVC turns into an empty response rather than
                // an error.
                if (!System.IO.File.Exists(filePath))
                    return null;
                // The generic binary content type makes the browser download the file, and the
                // third argument sets the download name to the original file name.
                return File(filePath, "application/octet-stream", fileName);

            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Saves each uploaded file for the D2 section. Each file goes to disk under a fresh GUID
        /// name, and a CA_Attachment row records the original name, the uploader and the section.
        /// </summary>
        public ActionResult D2FilesAttachSave(IEnumerable<HttpPostedFileBase> D2Files, int caNo)
        {
            try
            {
                // No posted files (null) is treated as success, with nothing saved.
                if (D2Files != null)
                {
                    foreach (var file in D2Files)
                    {
                        // Path.GetFileName strips any folder part sent by the client, e.g.
                        // C:\docs\a.pdf becomes a.pdf.
                        var fileName = Path.GetFileName(file.FileName);
                        var ext = Path.GetExtension(file.FileName);
                        DirectoryInfo di = new DirectoryInfo(Functions.GetAttachmentFolder() + "CorrectiveAction\\" + caNo);
                        if (!di.Exists)
                            di.Create();
                        // The GUID name keeps two uploads with the same original name from
                        // overwriting each other. The extension is kept so the download can
                        // rebuild the path.
                        var newName = Guid.NewGuid().ToString();
                        var physicalPath = Path.Combine((Functions.GetAttachmentFolder() + "CorrectiveAction\\" + caNo + "\\"), (newName + ext));

                        // The file is written before the database row, so if the insert throws,
                        // the file stays on disk with no row pointing to it.
                        file.SaveAs(physicalPath);


                        CA_Attachment model = new CA_Attachment()
                        {
                            CANo = caNo,
                            FileGUID = newName,
                            FileName = fileName,
                            UploadedByID = (int)Session["UserID"],
                            Section = Functions.CASectionMapper(GlobalVars.CASection.D2)
                        };
                        caDMO.InsertCAAttachment(model);

                    }
                }
            }
            catch
            {
                throw;
            }

            return Content("");
        }
        #endregion

        #region D3 Issue Containment Action
        /// <summary>
        /// Lists the D3 containment actions of one record for the grid; paging and sorting come
        /// from request.
        /// </summary>
        public ActionResult GetD3ContainmentActionsList([DataSourceRequest]DataSourceRequest request, int caNo)
        {
            var actions = caDMO.GetD3ContainmentActions(caNo);
            return Json(actions.ToDataSourceResult(request));

        }
        /// <summary>
        /// Saves an edited containment action, then emails the owner only when the owner changed
        /// and is set. An owner ID of 0 sends nothing.
        /// </summary>
        public ActionResult UpdateD3ContainmentAction(D3ContainmentAction data)
        {
            caDMO.UpdateD3ContainmentAction(data);
            if (data.ResponsibilityOwnerID != data.CurrentResponsibilityOwnerID && data.ResponsibilityOwnerID != 0)
                NotifyActionItemOwner(data.CANo, data.ECD, data.ResponsibilityOwnerID, "CorrectiveActionAIAssigned.txt");
            return Content("");
        }
        /// <summary>
        /// A new action emails any non-zero owner, since there is no previous owner to compare
        /// against.
        /// </summary>
        public ActionResult InsertD3ContainmentAction(D3ContainmentAction data)
        {
            caDMO.InsertD3ContainmentAction(data);
            if (data.ResponsibilityOwnerID != 0)
                NotifyActionItemOwner(data.CANo, data.ECD, data.ResponsibilityOwnerID, "CorrectiveActionAIAssigned.txt");
            return Content("");
        }

        [HttpPost]
        public void DeletetD3ContainmentActionItem(int d3ContainmentActionID)
        {
            caDMO.DeleteD3ContainmentActionItem(d3ContainmentActionID);
        }

        #endregion

        #region D4 Root Cause Analysis
        /// <summary>
        /// Same pattern as the D2 list but filtered to the D4 section.
        /// </summary>
        public ActionResult GetD4AttachmentList([DataSourceRequest]DataSourceRequest request, int caNo)
        {
            var actions = caDMO.GetCAAttachmentsList(caNo, Fab2ApprovalSystem.Misc.Functions.CASectionMapper(Fab2ApprovalSystem.Misc.GlobalVars.CASection.D4));
            return Json(actions.ToDataSourceResult(request));
        }

        /// <summary>
        /// Same as D2FilesAttachSave except that rows are tagged with the D4 section. Both write
        /// into the same per-record folder.
        /// </summary>
        public ActionResult D4FilesAttachSave(IEnumerable<HttpPostedFileBase> D4Files, int caNo)
        {
            try
            {
                if (D4Files != null)
                {
                    foreach (var file in D4Files)
                    {
                        var fileName = Path.GetFileName(file.FileName);
                        var ext = Path.GetExtension(file.FileName);
                        DirectoryInfo di = new DirectoryInfo(Functions.GetAttachmentFolder() + "CorrectiveAction\\" + caNo);
                        if (!di.Exists)
                            di.Create();
                        var newName = Guid.NewGuid().ToString();
                        var physicalPath = Path.Combine((Functions.GetAttachmentFolder() + "CorrectiveAction\\" + caNo + "\\"), (newName + ext));

                        file.SaveAs(physicalPath);


                        CA_Attachment model = new CA_Attachment()
                        {
                            CANo = caNo,
                            FileGUID = newName,
                            FileName = fileName,
                            UploadedByID = (int)Session["UserID"],
                            Section = Functions.CASectionMapper(GlobalVars.CASection.D4)
                        };
                        caDMO.InsertCAAttachment(model);

                    }
                }
            }
            catch
            {
                throw;
            }

            return Content("");
        }
        #endregion

        #region D5D6 Corrective Action

        /// <summary>
        /// Lists the D5/D6 corrective action items of one record for the grid.
        /// </summary>
        public ActionResult GetD5D6CorrectivetActionList([DataSourceRequest]DataSourceRequest request, int caNo)
        {
            var actions = caDMO.GetD5D6CorrectivetActions(caNo);
            return Json(actions.ToDataSourceResult(request));
        }

        /// <summary>
        /// Same owner rule as the D3 insert: any non-zero owner is emailed.
        /// </summary>
        public ActionResult InsertD5D6CAItem(D5D6CorrectivetAction data)
        {
            caDMO.InsertD5D6CorrectivetAction(data);

            if (data.ResponsibilityOwnerID != 0)
                NotifyActionItemOwner(data.CANo, data.ECD, data.ResponsibilityOwnerID, "CorrectiveActionAIAssigned.txt");
            return Content("");
        }
        /// <summary>
        /// Emails only when the owner changed to a non-zero ID, as for D3 updates.
        /// </summary>
        public ActionResult UpdateD5D6CAItem(D5D6CorrectivetAction data)
        {
            caDMO.UpdateD5D6CorrectivetAction(data);
            if (data.ResponsibilityOwnerID != data.CurrentResponsibilityOwnerID && data.ResponsibilityOwnerID != 0)
                NotifyActionItemOwner(data.CANo, data.ECD, data.ResponsibilityOwnerID, "CorrectiveActionAIAssigned.txt");
            return Content("");
        }

        /// <summary>
        /// Renders one item in the _D5D6CAAttachment partial view.
        /// </summary>
        public ActionResult GetD5D6CAItem(int d5d6CAID)
        {
            var model = caDMO.GetD5D5CAItem(d5d6CAID);
            return PartialView("_D5D6CAAttachment", model);
        }
        /// <summary>
        /// Attachments tied to one D5/D6 item rather than to a section of the record.
        /// </summary>
        public ActionResult GetD5D6ItemAttachments([DataSourceRequest]DataSourceRequest request, int d5d6CAID)
        {
            var dataSource = caDMO.GetD5D6ItemAttachments(d5d6CAID);

            return Json(dataSource.ToDataSourceResult(request));
        }

        // Delete 8D Actions
        [HttpPost]
        public void DeleteD5D6CAItem(int d5d6CAID)
        {
            caDMO.DeleteD5D6CorrectivetAction(d5d6CAID);
        }

        /// <summary>
        /// Stores files for one D5/D6 item. The row carries d5d6CAID as well as caNo and is tagged
        /// with the D5 section. The file shares the record's folder with all other attachments.
        /// </summary>
        public ActionResult SaveD5D6CA_Attachemnt(IEnumerable<HttpPostedFileBase> D5D6CA_Attachemnt, int d5d6CAID, int caNo)
        {
            try
            {
                if (D5D6CA_Attachemnt != null)
                {
                    foreach (var file in D5D6CA_Attachemnt)
                    {
                        var fileName = Path.GetFileName(file.FileName);
                        var ext = Path.GetExtension(file.FileName);
                        DirectoryInfo di = new DirectoryInfo(Functions.GetAttachmentFolder() + "CorrectiveAction\\" + caNo);
                        if (!di.Exists)
                            di.Create();
                        var newName = Guid.NewGuid().ToString();
                        var physicalPath = Path.Combine((Functions.GetAttachmentFolder() + "CorrectiveAction\\" + caNo + "\\"), (newName + ext));

                        file.SaveAs(physicalPath);


                        CA_Attachment model = new CA_Attachment()
                        {
                            D5D6CAID = d5d6CAID,
                            CANo = caNo,
                            FileGUID = newName,
                            FileName = fileName,
                            UploadedByID = (int)Session["UserID"],
                            Section = Functions.CASectionMapper(GlobalVars.CASection.D5)
                        };
                        caDMO.InsertCAAttachment(model);

                    }
                }
            }
            catch
            {
                throw;
            }

            return Content("");
        }
        #endregion

        #region D7 Preventive Action
        /// <summary>
        /// Lists the D7 preventive action items of one record for the grid.
        /// </summary>
        public ActionResult GetD7PreventiveActionList([DataSourceRequest]DataSourceRequest request, int caNo)
        {
            var actions = caDMO.GetD7PreventiveActions(caNo);
            return Json(actions.ToDataSourceResult(request));
        }

        /// <summary>
        /// Any non-zero owner of a new D7 item is emailed.
        /// </summary>
        public ActionResult InsertD7PAItem(D7PreventiveAction data)
        {
            caDMO.InsertD7PreventiveAction(data);

            if (data.ResponsibilityOwnerID != 0)
                NotifyActionItemOwner(data.CANo, data.ECD, data.ResponsibilityOwnerID, "CorrectiveActionAIAssigned.txt");
            return Content("");
        }
        /// <summary>
        /// Emails the owner only when the owner changed to a non-zero ID.
        /// </summary>
        public ActionResult UpdateD7PAItem(D7PreventiveAction data)
        {
            caDMO.UpdateD7PreventiveAction(data);
            if (data.ResponsibilityOwnerID != data.CurrentResponsibilityOwnerID && data.ResponsibilityOwnerID != 0)
                NotifyActionItemOwner(data.CANo, data.ECD, data.ResponsibilityOwnerID, "CorrectiveActionAIAssigned.txt");
            return Content("");
        }

        /// <summary>
        /// Renders one D7 item in the _D7PAAttachment partial view.
        /// </summary>
        public ActionResult GetD7PAItem(int d7paID)
        {
            var model = caDMO.GetD7PAItem(d7paID);
            return PartialView("_D7PAAttachment", model);
        }

        /// <summary>
        /// Attachments tied to one D7 item.
        /// </summary>
        public ActionResult GetD7ItemAttachments([DataSourceRequest]DataSourceRequest request, int d7PAID)
        {
            var dataSource = caDMO.GetD7ItemAttachments(d7PAID);

            return Json(dataSource.ToDataSourceResult(request));
        }

        [HttpPost]
        public void DeleteD7PAItem(int d7PAID)
        {
            caDMO.DeleteD7PreventiveActionItem(d7PAID);
        }

        /// <summary>
        /// Same as SaveD5D6CA_Attachemnt, but rows carry d7PAID and the D7 section tag.
        /// </summary>
        public ActionResult SaveD7PA_Attachemnt(IEnumerable<HttpPostedFileBase> D7PA_Attachemnt, int d7PAID, int caNo)
        {
            try
            {
                if (D7PA_Attachemnt != null)
                {
                    foreach (var file in D7PA_Attachemnt)
                    {
                        var fileName = Path.GetFileName(file.FileName);
                        var ext = Path.GetExtension(file.FileName);
                        DirectoryInfo di = new DirectoryInfo(Functions.GetAttachmentFolder() + "CorrectiveAction\\" + caNo);
                        if (!di.Exists)
                            di.Create();
                        var newName = Guid.NewGuid().ToString();
                        var physicalPath = Path.Combine((Functions.GetAttachmentFolder() + "CorrectiveAction\\" + caNo + "\\"), (newName + ext));

                        file.SaveAs(physicalPath);


                        CA_Attachment model = new CA_Attachment()
                        {
                            D7PAID = d7PAID,
                            CANo = caNo,
                            FileGUID = newName,
                            FileName = fileName,
                            UploadedByID = (int)Session["UserID"],
                            Section = Functions.CASectionMapper(GlobalVars.CASection.D7)
                        };
                        caDMO.InsertCAAttachment(model);

                    }
                }
            }
            catch
            {
                throw;
            }

            return Content("");
        }


        #endregion
        /// <summary>
        /// Releases the current user's lock on a record. If that fails, the error is written to the
        /// Windows event log, and a failure of that write is ignored. The lock is then released
        /// again with user ID -1; an exception from this second call reaches the caller.
        /// </summary>
        public void ReleaseLockOnDocument(int issueID)
        {
            try
            {
                caDMO.ReleaseLockOnDocument((int)Session["UserID"], issueID);
            }
            catch (Exception ex)
            {
                try
                {
                    Functions.WriteEvent(User.Identity.Name + "\r\n ReleaseLockOnDocument CA\r\n" + issueID.ToString() + "\r\n" + ex.Message, System.Diagnostics.EventLogEntryType.Error);
                }
                catch { }
                //Release the lock by the system
                caDMO.ReleaseLockOnDocument(-1, issueID);
            }
        }

        /// <summary>
        /// Returns all users as JSON. AllowGet is needed because MVC refuses JSON responses to GET
        /// requests by default.
        /// </summary>
        public JsonResult GetAllUsersList()
        {
            UserAccountDMO uaDMO = new UserAccountDMO();
            var list = uaDMO.GetAllUsers();
            return Json(list, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Reassigns an approver from one user to another for any document type and step. After the
        /// workflow update, it emails the address that ReAssignApproval returns and logs the email.
        /// </summary>
        public void ReAssignApproverByAdmin(int issueID, int reAssignApproverFrom, int reAssignApproverTo, byte step,int docType)
        {
            // The as-cast yields null when IsAdmin is missing or not a bool, so only a stored true
            // passes. Anything else throws before any change is made.
            if (Session["IsAdmin"] as bool? != true)
            {
                throw new Exception("Permission denied");
            }
            var emailFor = "";
            try
            {
                emailFor = wfDMO.ReAssignApproval(issueID, reAssignApproverFrom,
                                                            reAssignApproverTo, step, docType);
            }
            catch (Exception ex)
            {
                string errorMessage = "";
                try
                {
                    errorMessage = ex.InnerException.ToString();
                }
                catch
                {
                    errorMessage = ex.Message;
                }

                // Same 500/250 shortening as elsewhere with the step added, e.g. "Issue=12 Step:2
                // " followed by 250 characters.
                string exceptionMessage = ex.Message.ToString().Trim().Length > 500 ? "Issue=" + issueID.ToString() + " Step:" + step + " " + ex.Message.ToString().Substring(0, 250) : ex.Message.ToString();
                Functions.WriteEvent(User.Identity.Name + "\r\n ReAssignApproval\r\n" + errorMessage, System.Diagnostics.EventLogEntryType.Error);
                EventLogDMO.Add(new WinEventLog() { IssueID = issueID, UserID = User.Identity.Name, DocumentType = "CA", OperationType = "Error", Comments = "ReAssignApproval - " + exceptionMessage });
                throw new Exception(ex.Message);
            }

            string emailTemplateName = "CorrectiveActionReAssigned.txt";
            var to = string.Empty;
            string subject = "Corrective Action Re-Assignment";
            string documentType = "CorrectiveAction";

            // The subject names the recipient returned by the workflow call, and the same value is
            // used as the To address.
            subject = "Corrective Action Re-Assignment - Email would be sent to " + emailFor;

            var emailer = new EmailNotification(subject, System.Configuration.ConfigurationManager.AppSettings["EmailTemplatesPath"]);
            // Template placeholders are filled in this order: formatted CA number, raw issue ID,
            // host URL.
            string[] replacements = new[] { Functions.ReturnCANoStringFormat(issueID), issueID.ToString(), GlobalVars.hostURL };
            to = emailFor;

            // The email is sent outside the try, so a send failure reaches the caller after the
            // reassignment has already been saved.
            emailer.SendNotificationEmail(emailTemplateName, GlobalVars.SENDER_EMAIL, documentType, to, null, subject, replacements);


            // A failure of the log write is ignored, so it can't turn a sent email into an error.
            try
            {
                EventLogDMO.Add(new WinEventLog() { IssueID = issueID, UserID = User.Identity.Name, DocumentType = "Corrective Action", OperationType = "Email", Comments = "ReAssign Approver: " + emailFor });
            }
            catch { }
        }
        /// <summary>
        /// Hands the current user's approval at this step to another user. The from-user is
        /// Session["UserID"], and the document type is fixed to corrective action.
        /// </summary>
        public void ReAssignApproval(int issueID, int userIDs, byte step)
        {
            var emailFor = "";
            try
            {
                emailFor = wfDMO.ReAssignApproval(issueID, (int)Session["UserID"], userIDs, step, (int)GlobalVars.DocumentType.CorrectiveAction);
            }
            catch (Exception ex)
            {
                string errorMessage = "";
                try
                {
                    errorMessage = ex.InnerException.ToString();
                }
                catch
                {
                    errorMessage = ex.Message;
                }

                string exceptionMessage = ex.Message.ToString().Trim().Length > 500 ? "Issue=" + issueID.ToString() + " Step:" + step + " " + ex.Message.ToString().Substring(0, 250) : ex.Message.ToString();
                Functions.WriteEvent(User.Identity.Name + "\r\n ReAssignApproval\r\n" + errorMessage, System.Diagnostics.EventLogEntryType.Error);
                EventLogDMO.Add(new WinEventLog() { IssueID = issueID, UserID = User.Identity.Name, DocumentType = "Corrective Action", OperationType = "Error", Comments = "ReAssignApproval - " + exceptionMessage });
                throw new Exception(ex.Message);
            }

            string emailTemplateName = "CorrectiveActionReAssigned.txt";
            var to = string.Empty;
            string subject = "Corrective Action Re-Assignment";
            string documentType = "CorrectiveAction";

            subject = "Corrective Action Re-Assignment - Email would be sent to " + emailFor;

            var emailer = new EmailNotification(subject, System.Configuration.ConfigurationManager.AppSettings["EmailTemplatesPath"]);
            string[] replacements = new[] { Functions.ReturnCANoStringFormat(issueID), issueID.ToString(), GlobalVars.hostURL };
            to = emailFor;

            emailer.SendNotificationEmail(emailTemplateName, GlobalVars.SENDER_EMAIL, documentType, to, null, subject, replacements);


            try
            {
                EventLogDMO.Add(new WinEventLog() { IssueID = issueID, UserID = User.Identity.Name, DocumentType = "Corrective Action", OperationType = "Email", Comments = "ReAssign Approver: " + emailFor });
            }
            catch { }
        }

        /// <summary>
        /// Rejects the record at currentStep and emails the assignees. With no UserID in session,
        /// the response is redirected to login and nothing is rejected.
        /// </summary>
        public void Reject(int issueID, byte currentStep, string comments)
        {
            try
            {
                if (Session["UserID"] != null)
                {
                    wfDMO.Reject(issueID, currentStep, comments, (int)Session["UserID"], (int)GlobalVars.DocumentType.CorrectiveAction);
                    
                    
                    // Notification runs only after the rejection is saved. A failure here is
                    // logged and rethrown by the catch below in the same way as a rejection
                    // failure.
                    NotifyRejectionToAssignee(issueID, comments);
                }
                else
                {
                    Response.Redirect("~/Account/Login");
                }      
            }           
            catch (Exception ex)
            {
                String errorMessage = "";
                try
                {
                    errorMessage = ex.InnerException.ToString();
                }
                catch
                {
                    errorMessage = ex.Message;
                }

                string exceptionMessage = ex.Message.ToString().Trim().Length > 500 ? "Issue=" + issueID.ToString() + " Step:" + currentStep + " " + ex.Message.ToString().Substring(0, 250) : ex.Message.ToString();
                Functions.WriteEvent(User.Identity.Name + "\r\n Reject\r\n" + errorMessage, System.Diagnostics.EventLogEntryType.Error);
                EventLogDMO.Add(new WinEventLog() { IssueID = issueID, UserID = User.Identity.Name, DocumentType = "Corrective Action", OperationType = "Error", Comments = "Reject - " + exceptionMessage });
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Sends the rejection template separately to each distinct assignee address. The
        /// replacements include the rejecting user's name from Session["UserName"] and the
        /// comments.
        /// </summary>
        public void NotifyRejectionToAssignee(int issueID, string comments)
        {
            // Distinct removes duplicate addresses, so nobody gets two copies.
            var assigneeEmailList = caDMO.GetRejectionAssigneeEmailList(issueID).Distinct().ToList();
            string emailTemplateName = "CorrectiveActionReject.txt";
            var to = string.Empty;
            string subject = "Corrective Action Rejection";
            string documentType = "CorrectiveAction";
            foreach (string email in assigneeEmailList)
            {
                var emailer = new EmailNotification(subject, System.Configuration.ConfigurationManager.AppSettings["EmailTemplatesPath"]);
                string[] replacements = new[] { Functions.ReturnCANoStringFormat(issueID), issueID.ToString(), GlobalVars.hostURL, Session["UserName"].ToString(), comments };
                // to collects a comma-separated list only for the event log; each mail goes to one
                // address.
                to += email + ",";
                emailer.SendNotificationEmail(emailTemplateName, GlobalVars.SENDER_EMAIL, documentType, email, null, subject, replacements);
            }
            try
            {
                EventLogDMO.Add(new WinEventLog() { IssueID = issueID, UserID = User.Identity.Name, DocumentType = "Corrective Action", OperationType = "Email", Comments = "Rejection: " + to });
            }
            catch { }
        }

        /// <summary>
        /// Records the current user's approval, then keeps advancing through later steps as long as
        /// the workflow reports that the earlier steps are fully approved.
        /// </summary>
        public void Approve(int issueID, byte currentStep, string comments)
        {
            try
            {
                bool isApprovalCompleted = false;
                // The record is loaded only to supply its WorkFlowNumber to the workflow calls.
                var model = caDMO.GetCAItemReadOnly(issueID, (int)Session["UserID"]);
                // The return value and the out flag drive the loop below. The return value decides
                // whether to move on to the next step, and the out flag whether the workflow is
                // finished.
                bool allApprovalsPriorToCurrentStepAreApproved = wfDMO.Approve(issueID, currentStep, comments,
                                                                  out isApprovalCompleted, (int)Session["UserID"],(int)GlobalVars.DocumentType.CorrectiveAction, model.WorkFlowNumber);
                if (isApprovalCompleted == false)
                {
                    // Moves forward one step at a time, calling Approve for the new step and
                    // emailing its approvers. Example: approving step 1 returns true and not
                    // completed, so Approve runs for step 2 and its approvers are notified. If
                    // that call returns false, the loop stops.
                    while (allApprovalsPriorToCurrentStepAreApproved && !isApprovalCompleted)
                    {
                        currentStep = (byte)(currentStep + 1);
                        allApprovalsPriorToCurrentStepAreApproved = wfDMO.Approve(issueID, currentStep, comments,
                                                                    out isApprovalCompleted, (int)Session["UserID"],(int)GlobalVars.DocumentType.CorrectiveAction,model.WorkFlowNumber);

                        // This also runs on the pass whose Approve call sets isApprovalCompleted.
                        NotifyApprovers(issueID, currentStep);

                    }
                }
                // The closure mail goes out only when completion is reported together with a true
                // return value.
                if (allApprovalsPriorToCurrentStepAreApproved && isApprovalCompleted)
                {
                    NotifyClosureOf8D(issueID);
                }
            }
            catch (Exception ex)
            {
                String errorMessage = "";
                try
                {
                    errorMessage = ex.InnerException.ToString();
                }
                catch
                {
                    errorMessage = ex.Message;
                }

                string exceptionMessage = ex.Message.ToString().Trim().Length > 500 ? "Issue=" + issueID.ToString() + " Step:" + currentStep + " " + ex.Message.ToString().Substring(0, 250) : ex.Message.ToString();
                Functions.WriteEvent(User.Identity.Name + "\r\n Approve\r\n" + (issueID) + "\r\n" + errorMessage, System.Diagnostics.EventLogEntryType.Error);
                EventLogDMO.Add(new WinEventLog() { IssueID = issueID, UserID = User.Identity.Name, DocumentType = "Corrective Action", OperationType = "Error", Comments = "Approve - " + exceptionMessage });
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Emails every distinct approver of a step separately, then logs the recipients. Errors
        /// are logged and rethrown with throw ex, which restarts the stack trace at this method.
        /// </summary>
        public void NotifyApprovers(int issueID, byte currentStep)
        {
            try
            {
                var emailFor = "";
                var approverEmailList = Fab2ApprovalSystem.DMO.MiscDMO.GetApproverEmailListByDocument(issueID, currentStep, (int)GlobalVars.DocumentType.CorrectiveAction).Distinct().ToList();
                string emailTemplateName = "CorrectiveActionAssigned.txt";
                var to = string.Empty;
                string subject = "Corrective Action Assignment";
                string documentType = "CorrectiveAction";
                foreach (string email in approverEmailList)
                {
                    var emailer = new EmailNotification(subject, System.Configuration.ConfigurationManager.AppSettings["EmailTemplatesPath"]);
                    string[] replacements = new[] {Functions.ReturnCANoStringFormat(issueID), issueID.ToString(), GlobalVars.hostURL };
                    to = email;
                    emailer.SendNotificationEmail(emailTemplateName, GlobalVars.SENDER_EMAIL, documentType, to, null, subject, replacements);
                    
                    // emailFor is only for the log entry, e.g. "a@x,b@x,".
                    emailFor = emailFor + email + ",";
                }
                try
                {
                    EventLogDMO.Add(new WinEventLog() { IssueID = issueID, UserID = User.Identity.Name, DocumentType = "Corrective Action", OperationType = "Email", Comments = "Approvers for Step " + currentStep + ":" + emailFor });
                }
                catch { }
            }
            catch (Exception ex)
            {
                String errorMessage = "";
                try
                {
                    errorMessage = ex.InnerException.ToString();
                }
                catch
                {
                    errorMessage = ex.Message;
                }

                string exceptionMessage = ex.Message.ToString().Trim().Length > 500 ? "Issue=" + issueID.ToString() + " Step:" + currentStep + " " + ex.Message.ToString().Substring(0, 250) : ex.Message.ToString();
                Functions.WriteEvent(User.Identity.Name + "\r\n Corrective Action - NotifyApprovers\r\n" + errorMessage, System.Diagnostics.EventLogEntryType.Error);
                EventLogDMO.Add(new WinEventLog() { IssueID = issueID, UserID = User.Identity.Name, DocumentType = "Corrective Action", OperationType = "Error", Comments = "AddAdditionalApproval - " + exceptionMessage });
                throw ex;
            }
        }


        /// <summary>
        /// Adds approvers for a step, then emails each one. The workflow call returns their
        /// addresses joined by '~'.
        /// </summary>
        public void AddAdditionalApproval(int issueID, byte step, string userIDs)
        {
            var emailFor = "";
            string emailUsers = "";
            try
            {
                emailUsers = wfDMO.AddAdditionalApproval(issueID, userIDs, step, (int)GlobalVars.DocumentType.CorrectiveAction);
            }
            catch (Exception ex)
            {
                string errorMessage = "";
                try
                {
                    errorMessage = ex.InnerException.ToString();
                }
                catch
                {
                    errorMessage = ex.Message;
                }

                string exceptionMessage = ex.Message.ToString().Trim().Length > 500 ? "Issue=" + issueID.ToString() + " Step:" + step + "  Userid:" + userIDs + " " + ex.Message.ToString().Substring(0, 250) : ex.Message.ToString();
                Functions.WriteEvent(User.Identity.Name + "\r\n AddAdditionalApproval\r\n" + errorMessage, System.Diagnostics.EventLogEntryType.Error);
                EventLogDMO.Add(new WinEventLog() { IssueID = issueID, UserID = User.Identity.Name, DocumentType = "Corrective Action", OperationType = "Error", Comments = "AddAdditionalApproval - " + exceptionMessage });
                throw new Exception(ex.Message);
            }


            string emailTemplateName = "CorrectiveActionAssigned.txt";
            var to = string.Empty;
            string subject = "Corrective Action Assignment";
            string documentType = "CorrectiveAction";

            // Split keeps empty pieces, which the length check skips. For example, "a@x~b@x~"
            // yields two emails and one empty string.
            foreach (string user in emailUsers.Split('~'))
            {
                if (user.Length > 0)
                {
                    var emailer = new EmailNotification(subject, System.Configuration.ConfigurationManager.AppSettings["EmailTemplatesPath"]);
                    string[] replacements = new[] {Functions.ReturnCANoStringFormat(issueID),issueID.ToString(),GlobalVars.hostURL };
                    to = user;

                    emailer.SendNotificationEmail(emailTemplateName, GlobalVars.SENDER_EMAIL, documentType, to, null, subject, replacements);
                    emailFor = emailFor + user + ",";
                }
            }
            try
            {
                EventLogDMO.Add(new WinEventLog() { IssueID = issueID, UserID = User.Identity.Name, DocumentType = "Corrective Action", OperationType = "Email", Comments = "Additonal Approver: " + emailFor });
            }
            catch { }
        }

        #region Get Approvers for Grid
        /// <summary>
        /// Approver grid for one step of a corrective-action document.
        /// </summary>
        public ActionResult GetApproversList([DataSourceRequest]DataSourceRequest request, int issueID, byte step)
        {
            return Json((MiscDMO.GetApproversListByDocument(issueID, step, (int)GlobalVars.DocumentType.CorrectiveAction)).ToDataSourceResult(request));
        }
        #endregion

        #region EmailNotification

        /// <summary>
        /// Emails one action-item owner using the given template. Every failure, including the
        /// address lookup, is logged and not rethrown, so the insert and update actions that call
        /// this still return success.
        /// </summary>
        public void NotifyActionItemOwner(int issueID, DateTime? dueDate, int? responsibleOwnerID, string template)
        {
            try
            {
                var to = Fab2ApprovalSystem.DMO.MiscDMO.GetEmail(responsibleOwnerID);
                string emailTemplateName = template;
                string subject = "8D Action Item";
                string documentType = "CorrectiveAction";


                var emailer = new EmailNotification(subject, System.Configuration.ConfigurationManager.AppSettings["EmailTemplatesPath"]);
                // Placeholders in order: formatted CA number, due date (empty when null), document
                // type name, host URL, raw issue ID.
                string[] replacements = new[] {Functions.ReturnCANoStringFormat(issueID), dueDate.ToString(), Functions.DocumentTypeMapper(GlobalVars.DocumentType.CorrectiveAction), GlobalVars.hostURL,issueID.ToString() };
                emailer.SendNotificationEmail(emailTemplateName, GlobalVars.SENDER_EMAIL, documentType, to, null, subject, replacements);


                try
                {
                    EventLogDMO.Add(new WinEventLog() { IssueID = issueID, UserID = User.Identity.Name, DocumentType = "Corrective Action", OperationType = "Email", Comments = "Task Assigned for 8D Item:" + to });
                }
                catch { }


            }
            catch (Exception ex)
            {
                String errorMessage = "";
                try
                {
                    errorMessage = ex.InnerException.ToString();
                }
                catch
                {
                    errorMessage = ex.Message;
                }

                string exceptionMessage = ex.Message.ToString().Trim().Length > 500 ? "Issue=" + issueID.ToString() + " 8D Action Item:" + ex.Message.ToString().Substring(0, 250) : ex.Message.ToString();
                Functions.WriteEvent(User.Identity.Name + "\r\n 8D Action Item - NotifyActionItemOwner\r\n" + errorMessage, System.Diagnostics.EventLogEntryType.Error);
                EventLogDMO.Add(new WinEventLog() { IssueID = issueID, UserID = User.Identity.Name, DocumentType = "Corrective Action", OperationType = "Error", Comments = "8D Action Item Notification - " + exceptionMessage });
            }
        }

        /// <summary>
        /// Emails the closure template to each address in the closure list, reusing one emailer and
        /// one replacement array, then logs the list. Failures are logged and not rethrown, so
        /// Approve finishes normally.
        /// </summary>
        public void NotifyClosureOf8D(int issueID)
        {
            var toList = "";
            try
            {
                var toGroup = Fab2ApprovalSystem.DMO.MiscDMO.Get8DEmailListForClosureNotification(issueID);
                string emailTemplateName = "CorrectiveActionClosed.txt";
                string subject = "8D Closure";
                string documentType = "CorrectiveAction";

                var emailer = new EmailNotification(subject, System.Configuration.ConfigurationManager.AppSettings["EmailTemplatesPath"]);
                // The placeholder order here differs from the assignment mails: formatted CA
                // number, host URL, raw issue ID.
                string[] replacements = new[] {Functions.ReturnCANoStringFormat(issueID), GlobalVars.hostURL,issueID.ToString() };
                foreach (var to in toGroup)
                {
                    emailer.SendNotificationEmail(emailTemplateName, GlobalVars.SENDER_EMAIL, documentType, to, null, subject, replacements);
                    toList = toList + to + ",";

                }



                try
                {
                    EventLogDMO.Add(new WinEventLog() { IssueID = issueID, UserID = User.Identity.Name, DocumentType = "Corrective Action", OperationType = "Email", Comments = "Closure of 8D Item:" + toList });
                }
                catch { }


            }
            catch (Exception ex)
            {
                String errorMessage = "";
                try
                {
                    errorMessage = ex.InnerException.ToString();
                }
                catch
                {
                    errorMessage = ex.Message;
                }

                string exceptionMessage = ex.Message.ToString().Trim().Length > 500 ? "Issue=" + issueID.ToString() + " Closure of 8D:" + ex.Message.ToString().Substring(0, 250) : ex.Message.ToString();
                Functions.WriteEvent(User.Identity.Name + "\r\n Closure of 8D  - NotifyActionItemOwner\r\n" + errorMessage, System.Diagnostics.EventLogEntryType.Error);
                EventLogDMO.Add(new WinEventLog() { IssueID = issueID, UserID = User.Identity.Name, DocumentType = "Corrective Action", OperationType = "Error", Comments = "Closure of 8D Notification - " + exceptionMessage });
            }
        }

        #endregion
    }
}
