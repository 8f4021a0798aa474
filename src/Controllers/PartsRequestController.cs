/*
 * Serves the pages and AJAX endpoints that carry a parts request from draft through a numbered
 * approval workflow. The stored CurrentStep drives routing and permissions: below zero is deleted,
 * zero is a draft editable by its originator or an admin, and one or more is in approval. Submit
 * validates the draft and enters the workflow, then either auto-approves when the submitter is a
 * step-one approver or emails the step-one approvers. Approve advances through consecutive steps
 * the same user can approve. Attachments are kept on disk per request, and errors go to the
 * Windows event log and the event log table.
 */
using Fab2ApprovalSystem.DMO;
using Fab2ApprovalSystem.Misc;
using Fab2ApprovalSystem.Models;
using Kendo.Mvc.UI;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Kendo.Mvc.Extensions;
using System.Net;

namespace Fab2ApprovalSystem.Controllers
{
    /// <summary>
    /// Every action requires an authenticated user. Output caching is turned off with NoStore and a
    /// zero duration, so pages are rendered from the request's current workflow state on each call.
    /// </summary>
    [Authorize]
    [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
    [SessionExpireFilter]
    public class PartsRequestController : Controller
    {
        /// <summary>
        /// Passed with the parts request document type to look up steps and record approvals; every
        /// workflow call in this controller uses workflow 1.
        /// </summary>
        const int WorkflowNumber = 1;
        /// <summary>
        /// Data-access objects live for one controller instance, and MVC creates a new controller
        /// for each request, so they are not shared between requests.
        /// </summary>
        PartsRequestDMO prDMO = new PartsRequestDMO();
        UserAccountDMO userDMO = new UserAccountDMO();
        WorkflowDMO wfDMO = new WorkflowDMO();

        public PartsRequestController()

        {
            // Defaults the flag to false, so views that read it see false unless EditApproval sets
            // it for admins or originators.
            ViewBag.ShowReAssignApprovers = false;
        }

        /// <summary>
        /// Answers an AJAX caller with HTTP 400 and a JSON body whose Result is "Invalid"; Submit
        /// uses it for missing required fields.
        /// </summary>
        protected ActionResult HandleValidationError(string msg)
        {
            Response.StatusCode = 400;
            return Json(new { Result = "Invalid", Message = msg });
        }
        /// <summary>
        /// Logs the exception through HandleException, then returns HTTP 500 with JSON carrying the
        /// issue number and the exception message. AllowGet lets it also answer GET actions such as
        /// Attachment_Read.
        /// </summary>
        protected ActionResult HandleAPIException(int issueID, Exception ex, string additionalKeys = "")
        {
            HandleException(issueID, ex, additionalKeys);
            Response.StatusCode = 500;
            return Json(new { Result = "Error", errorNo = issueID, Message = ex.Message }, JsonRequestBehavior.AllowGet);
        }
        protected void HandleException(int issueID, Exception ex, string additionalKeys = "")
        {
            // Frame 0 is this method and frame 1 is its caller. When the caller is
            // HandleAPIException, the failing action is one frame further up, so frame 2 is used
            // and the log names the action rather than the helper.
            var stackTrace = new System.Diagnostics.StackTrace();
            var stackFrame = stackTrace.GetFrame(stackTrace.GetFrame(1).GetMethod().Name == "HandleAPIException" ? 2 : 1);
            // For this class the stripped type name is "PartsRequest", which is also stored as the
            // log entry's DocumentType.
            var controllerName = stackFrame.GetMethod().DeclaringType.Name.Replace("Controller", "");
            var methodName = stackFrame.GetMethod().Name;
            var msg = string.Format("Exception for issue # {0}\r\nController: {1}, Method: {2}, User: {3}, Keys: {4}\r\n=====\r\n",
                issueID, controllerName, methodName, User?.Identity?.Name, additionalKeys);
            var e = ex;
            // Appends each exception in the inner-exception chain, outermost first, with =====
            // separator lines, so wrapped causes are kept in the message.
            while (e != null)
            {
                msg += e.ToString();
                msg += "\r\n=====\r\n";
                e = e.InnerException;
            }

            // Writes to both the Windows event log and the event log table. If either write
            // throws, the exception escapes this method, even when it is called from a catch
            // block.
            Functions.WriteEvent(msg, System.Diagnostics.EventLogEntryType.Error);
            EventLogDMO.Add(new WinEventLog
            {
                IssueID = issueID,
                UserID = User.Identity.Name,
                DocumentType = controllerName,
                OperationType = "Error",
                Comments = msg
            });
        }

        public ActionResult Index()
        {
            return View();
        }

        public ActionResult Edit(int issueID)
        {
            try
            {
                // Routing by state: a missing or deleted request shows the Error view, and a
                // request past step 0 goes to EditApproval. A draft opens for editing only for its
                // originator or an admin; anyone else is sent to ReadOnly.
                var objPR = prDMO.Get(issueID);
                if (objPR == null)
                {
                    ViewBag.ErrorDescription = "Document does not exist";
                    return View("Error");
                }
                if (objPR.CurrentStep < 0)
                {
                    ViewBag.ErrorDescription = "Document is deleted";
                    return View("Error");
                }
                if (objPR.CurrentStep >= 1)
                {
                    return RedirectToAction("EditApproval", new { issueID });
                }
                
                // Casting Session["UserID"] throws if the session lacks it; the catch then logs
                // the error and shows the Error view.
                if ((objPR.OriginatorID != (int)Session["UserID"])
                    && !Convert.ToBoolean(Session["IsAdmin"]))
                {
                    return RedirectToAction("ReadOnly", new { issueID });
                }
                ViewBag.UserList = userDMO.GetAllUsers();
                return View(objPR);
            }
            catch (Exception ex)
            {
                HandleException(issueID, ex);
                return View("Error");
            }
        }
        /// <summary>
        /// Saves a draft from an AJAX post. It repeats the GET checks against the stored record,
        /// not the posted one, so a request that has since been submitted or deleted is refused.
        /// Success is an empty 200 body, and every refusal is a status code the client must read.
        /// </summary>
        [HttpPost]
        public ActionResult Edit(PartsRequest pr)
        {
            try
            {
                var objPR = prDMO.Get(pr.PRNumber);
                if (objPR == null)
                {
                    return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "Document does not exist");
                }
                if (objPR.CurrentStep < 0)
                {
                    return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "Document is deleted");
                }
                if (objPR.CurrentStep >= 1)
                {
                    return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "Parts Request is not editable");
                }
                if ((objPR.OriginatorID != (int)Session["UserID"])
                    && !Convert.ToBoolean(Session["IsAdmin"]))
                {
                    return new HttpStatusCodeResult(HttpStatusCode.Forbidden, "Permission denied");
                }
                
                // Only reached when the stored CurrentStep is 0; the whole posted object is passed
                // to Update.
                prDMO.Update(pr);
                return Content("");
            }
            catch (Exception ex)
            {
                return HandleAPIException(pr.PRNumber, ex);
            }
        }
        /// <summary>
        /// Approval page. The requester may open it if they are a pending approver of the current
        /// step, the originator or an admin; anyone else is redirected to ReadOnly. It does not
        /// itself require CurrentStep to be 1 or more.
        /// </summary>
        public ActionResult EditApproval(int issueID)
        {
            try
            {
                int myUserID = (int)Session["UserID"];
                var objPR = prDMO.Get(issueID);
                if (objPR == null)
                {
                    ViewBag.ErrorDescription = "Document does not exist";
                    return View("Error");
                }
                if (objPR.CurrentStep < 0)
                {
                    ViewBag.ErrorDescription = "Document is deleted";
                    return View("Error");
                }

                // The step definition is only used for AllowReject. The null-conditional read
                // makes a missing step mean that rejection is not allowed.
                var wfStep = wfDMO.GetWorkflowStep(
                    (int)GlobalVars.DocumentType.PartsRequest,
                    WorkflowNumber,
                    objPR.CurrentStep);
                // Convert.ToByte throws an OverflowException for steps above 255, which lands in
                // the catch.
                var pendingApprovers = MiscDMO.GetPendingApproversListByDocument(issueID, Convert.ToByte(objPR.CurrentStep),
                    (int)GlobalVars.DocumentType.PartsRequest);

                // Counts as approver only when the user is listed as pending for the current step;
                // otherwise the originator and admin check below decides access.
                ViewBag.IsApprover = pendingApprovers.Count(u => u.UserID == myUserID) > 0;
                if (!ViewBag.IsApprover)
                {
                    if ((objPR.OriginatorID != myUserID)
                        && !Convert.ToBoolean(Session["IsAdmin"]))
                    {
                        return RedirectToAction("ReadOnly", new { issueID });
                    }
                }
                ViewBag.IsAdmin = Convert.ToBoolean(Session["IsAdmin"]);
                ViewBag.IsOriginator = (objPR.OriginatorID == myUserID);

                ViewBag.AllowReject = (wfStep?.AllowReject == true);

                // Re-assigning is offered to admins and originators only, while adding approvers
                // is also offered to the current step's pending approvers. The server-side checks
                // for these are in ReAssignApproval and AddAdditionalApproval.
                ViewBag.ShowReAssignApprovers = (ViewBag.IsAdmin == true || ViewBag.IsOriginator == true);
                ViewBag.ShowAddApprovers = (ViewBag.IsAdmin == true || ViewBag.IsApprover == true || ViewBag.IsOriginator == true);
                ViewBag.UserList = userDMO.GetAllUsers();
                return View(objPR);
            }
            catch (Exception ex)
            {
                HandleException(issueID, ex);
                return View("Error");
            }
        }

        /// <summary>
        /// Read-only view that any user with a session user ID can open. Only missing or deleted
        /// requests are refused, and the admin and originator flags are passed to the view.
        /// </summary>
        public ActionResult ReadOnly(int issueID)
        {
            try
            {
                int myUserID = (int)Session["UserID"];
                var objPR = prDMO.Get(issueID);
                if (objPR == null)
                {
                    ViewBag.ErrorDescription = "Document does not exist";
                    return View("Error");
                }
                if (objPR.CurrentStep < 0)
                {
                    ViewBag.ErrorDescription = "Document is deleted";
                    return View("Error");
                }
                ViewBag.IsAdmin = Convert.ToBoolean(Session["IsAdmin"]);
                ViewBag.IsOriginator = (objPR.OriginatorID == myUserID);
                ViewBag.UserList = userDMO.GetAllUsers();
                return View(objPR);
            }
            catch (Exception ex)
            {
                HandleException(issueID, ex);
                return View("Error");
            }
        }
        /// <summary>
        /// Creates an empty request owned by the session user and opens it in Edit. The redirect
        /// uses objPR.PRNumber, so it relies on Insert having filled that number in.
        /// </summary>
        public ActionResult Create()
        {
            var objPR = new PartsRequest();
            try
            {
                objPR.OriginatorID = (int)Session["UserID"];
                // Creation is allowed through membership in the Parts Request Originator sub-role
                // or through a true CanCreatePartsRequest session flag. Failing both throws, and
                // the catch returns a 500 JSON result instead of a page.
                if (!CanCreatePartsRequest(objPR.OriginatorID) && !Convert.ToBoolean(Session["CanCreatePartsRequest"])) {
                    throw new Exception("User does not have permission to create Parts Request");
                }

                prDMO.Insert(objPR);
                return RedirectToAction("Edit", new { issueID = objPR.PRNumber });
            }
            catch (Exception ex)
            {
                return HandleAPIException(objPR.PRNumber, ex);
            }
        }
        /// <summary>
        /// Finds the sub-role group named "Parts Request" and its "Originator" item, both matched
        /// case-insensitively. It returns true only when userID is among that sub-role's users; a
        /// missing group or item gives false. Each call reads the roles afresh through a new
        /// AdminDMO.
        /// </summary>
        public static bool CanCreatePartsRequest(int userID)
        {
            var adminDMO = new AdminDMO();
            var role = adminDMO.GetSubRoles().Where(r => string.Equals(r.RoleName, "Parts Request", StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
            if (role != null)
            {
                var subRole = role.SubRoles.FirstOrDefault(sr => string.Equals(sr.SubRoleCategoryItem, "Originator", StringComparison.OrdinalIgnoreCase));
                if (subRole != null && adminDMO.GetAllUsersBySubRole(subRole.SubRoleID).Count(u => u.UserID == userID) > 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Kendo grid read: ToDataSourceResult applies the grid's paging, sorting and filtering to
        /// the request's attachment list.
        /// </summary>
        public ActionResult Attachment_Read([DataSourceRequest] DataSourceRequest request, int prNumber)
        {
            try
            {
                var files = prDMO.GetAttachments(prNumber);
                return Json(files.ToDataSourceResult(request), JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                return HandleAPIException(prNumber, ex);
            }
        }
        /// <summary>
        /// Saves each upload under the attachment folder plus "PartsRequest\" and the number, for
        /// example GetAttachmentFolder() + "PartsRequest\42" for request 42. The folder is created
        /// on first upload, and each file is recorded with the uploading user. The path is built by
        /// concatenation, so the configured folder must end with a separator.
        /// </summary>
        [HttpPost]
        public ActionResult AttachSave(IEnumerable<HttpPostedFileBase> files, int prNumber)
        {
            if (files != null)
            {
                foreach (var file in files)
                {
                    // Path.GetFileName drops any directory part sent by the client, so the file is
                    // written inside the request folder.
                    var fileName = Path.GetFileName(file.FileName);
                    var attachmentPath = Functions.GetAttachmentFolder() + "PartsRequest\\" + prNumber.ToString();
                    var di = new DirectoryInfo(attachmentPath);
                    if (!di.Exists)
                    {
                        di.Create();
                    }
                    var physicalPath = Path.Combine(attachmentPath, fileName);
                    file.SaveAs(physicalPath);
                    var attachment = new PartsRequestAttachment
                    {
                        PRNumber = prNumber,
                        FileName = fileName,
                        UserID = (int)Session["UserID"]
                    };
                    prDMO.InsertAttachment(attachment);
                }
            }
            // Return an empty string to signify success
            return Content("");
        }

        /// <summary>
        /// Looks up the stored file name for attachmentID and combines it with the request's
        /// folder. GetFullPath collapses any ".." segments, and the prefix check answers 403 for
        /// any result outside the base attachment folder. A missing file returns null, which MVC
        /// turns into an empty response.
        /// </summary>
        public FileResult DownloadFile(string attachmentID, string prNumber)
        {
            var fileName = prDMO.GetFileName(attachmentID);
            var fullName = Path.GetFullPath(Path.Combine(Functions.GetAttachmentFolder() + "PartsRequest\\" + prNumber.ToString(), fileName));
            var baseDir = Path.GetFullPath(Functions.GetAttachmentFolder());
            if (!fullName.StartsWith(baseDir))
            {
                throw new HttpException(403, "Forbidden");
            }
            if (!System.IO.File.Exists(fullName))
            {
                return null;
            }
            return File(fullName, "application/octet-stream", fileName);
        }
        /// <summary>
        /// Deletion is allowed only for drafts (CurrentStep 0), only by the originator or an admin,
        /// and only for an attachment that belongs to prNumber. Anything else gets 403.
        /// </summary>
        [HttpPost]
        public ActionResult DeleteAttachment(int attachmentID, string fileName, int prNumber)
        {
            try
            {
                var objPR = prDMO.Get(prNumber);
                if (objPR == null || objPR.CurrentStep != 0
                    || ((objPR.OriginatorID != (int)Session["UserID"]) && !Convert.ToBoolean(Session["IsAdmin"]))
                    || !prDMO.GetAttachments(prNumber).Any(a => a.AttachmentID == attachmentID))
                {
                    return new HttpStatusCodeResult(HttpStatusCode.Forbidden, "Permission denied");
                }
                if (ModelState.IsValid)
                {
                    // The record is removed first, then the file if it exists. Path.GetFileName
                    // keeps the client-supplied name inside the request folder.
                    prDMO.DeleteAttachment(attachmentID);
                    var physicalPath = Path.Combine(Functions.GetAttachmentFolder() + "PartsRequest\\" + prNumber.ToString(), Path.GetFileName(fileName));
                    if (System.IO.File.Exists(physicalPath))
                    {
                        System.IO.File.Delete(physicalPath);
                    }
                }
                return Content("");
            }
            catch (Exception ex)
            {
                return HandleAPIException(prNumber, ex, "AttachmentID=" + attachmentID.ToString());
            }
        }

        [HttpPost]
        public ActionResult Submit(int prNumber)
        {
            try
            {
                int myUserID = (int)Session["UserID"];
                var objPR = prDMO.Get(prNumber);
                if (objPR == null)
                {
                    return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "Document does not exist");
                }
                if (objPR.CurrentStep != 0)
                {
                    return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "Parts Request is not editable");
                }
                if ((objPR.OriginatorID != myUserID) && !Convert.ToBoolean(Session["IsAdmin"]))
                {
                    return new HttpStatusCodeResult(HttpStatusCode.Forbidden, "Permission denied");
                }
                // Required fields are checked on the stored record, so edits must already be saved
                // through Edit. Each missing field yields a 400 JSON message.
                if (string.IsNullOrWhiteSpace(objPR.Title))
                {
                    return HandleValidationError("Title is required");
                }
                if (objPR.RequestorID <= 0)
                {
                    return HandleValidationError("Requestor is required");
                }
                if (objPR.TechLeadID <= 0)
                {
                    return HandleValidationError("Tech Lead is required");
                }
                
                // After Submit, if the submitter is among the step-1 approvers, step 1 is approved
                // at once by calling the Approve action directly; otherwise the step-1 approvers
                // are emailed.
                prDMO.Submit(prNumber, myUserID);
                var approverList = MiscDMO.GetApprovalsByDocument(prNumber, (int)GlobalVars.DocumentType.PartsRequest);
                if (approverList.Count(a => a.Step == 1
                    && a.UserID == myUserID) > 0)
                {
                    // Approve answers "OK" on success. Any other text, such as the
                    // missing-approvers message, is rethrown so it reaches the client as a 500. A
                    // JsonResult means Approve already logged an exception, and it is passed
                    // through. An HttpStatusCodeResult falls through to the normal reply.
                    var result = Approve(prNumber, 1, "Auto-Approve");
                    if (result != null && result is ContentResult)
                    {
                        var cResult = (ContentResult)result;
                        if (!string.Equals(cResult.Content, "OK"))
                            throw new Exception(cResult.Content);
                    }
                    if (result != null && result is JsonResult)
                    {
                        return result;
                    }
                }
                else
                {
                    NotifyApprovers(prNumber, 1);
                }
                // AJAX callers get "Redirect" and any other request gets "Invalid"; both are
                // plain-text 200 responses.
                if(HttpContext.Request.IsAjaxRequest()) {
                    return Content("Redirect");
                }
                return Content("Invalid");
            }
            catch (Exception ex)
            {
                return HandleAPIException(prNumber, ex);
            }
        }

        public ActionResult GetApproversList([DataSourceRequest] DataSourceRequest request, int issueID, byte step)
        {
            try
            {
                // Kendo grid source for the approvers of one step; on failure the step number is
                // added to the log keys.
                return Json(MiscDMO.GetApproversListByDocument(issueID, step, (int)GlobalVars.DocumentType.PartsRequest).ToDataSourceResult(request));
            }
            catch (Exception ex)
            {
                return HandleAPIException(issueID, ex, "Step=" + step.ToString());
            }
        }

        public ActionResult GetAllUsersList()
        {
            try
            {
                // No document is involved, so a failure is logged under issue 0.
                var approversList = userDMO.GetAllUsers();
                return Json(approversList, JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                return HandleAPIException(0, ex);
            }
        }
        [HttpPost]
        public ActionResult ReAssignApproval(int issueID, int fromUserID, int userIDs, byte step)
        {
            try
            {
                var objPR = prDMO.Get(issueID);
                if ((objPR == null || objPR.OriginatorID != (int)Session["UserID"])
                    && !Convert.ToBoolean(Session["IsAdmin"]) && fromUserID != (int)Session["UserID"])
                {
                    return new HttpStatusCodeResult(HttpStatusCode.Forbidden, "Permission denied");
                }
                // The workflow call returns the new approver's email address, which
                // NotifyReAssignment then mails.
                var res = wfDMO.ReAssignApproval(issueID, fromUserID, userIDs, step, (int)GlobalVars.DocumentType.PartsRequest);
                NotifyReAssignment(issueID, res);
                return Content("OK");
            }
            catch (Exception ex)
            {
                return HandleAPIException(issueID, ex);
            }
        }

        /// <summary>
        /// Approves currentStep for the session user and keeps going while the same user is also an
        /// approver of the next step. Example: the user approves step 1 and is listed for step 2,
        /// so the loop approves step 2 with the same comments. Step 3 has only other users, so they
        /// are emailed and the loop stops.
        /// </summary>
        [HttpPost]
        public ActionResult Approve(int prNumber, byte currentStep, string comments)
        {
            try
            {
                int myUserID = (int)Session["UserID"];
                var objPR = prDMO.Get(prNumber);
                if (objPR == null)
                {
                    return new HttpStatusCodeResult(HttpStatusCode.BadRequest, "Document does not exist");
                }
                
                bool lastStep = false;
                // Reaching the last step emails the requestor and stops. If the workflow call
                // returns false, the loop ends and "OK" is still returned.
                while (wfDMO.Approve(prNumber, currentStep, comments, out lastStep, (int)Session["UserID"], (int)GlobalVars.DocumentType.PartsRequest, WorkflowNumber))
                {
                    if (lastStep)
                    {
                        NotifyCompletion(prNumber);
                        break;
                    }
                    currentStep += 1;
                    var approversList = MiscDMO.GetApprovalsByDocument(prNumber, (int)GlobalVars.DocumentType.PartsRequest);
                    if (approversList.Count(a => a.Step == currentStep) == 0)
                    {
                        // The caller gets this text instead of "OK"; Submit turns any text other
                        // than "OK" into an exception.
                        return Content("No approvers found for next step, contact support!");
                    }
                    if (approversList.Count(a => a.Step == currentStep && a.UserID == myUserID) > 0)
                    {
                        continue;
                    }
                    NotifyApprovers(prNumber, currentStep);
                    break;
                }
                return Content("OK");
            }
            catch (Exception ex)
            {
                return HandleAPIException(prNumber, ex);
            }
        }

        /// <summary>
        /// Sends one templated email from the configured templates folder. The positional
        /// parameters are the PR number twice, the site URL, the label "Parts Request" and the
        /// acting user's session name. Session["UserName"] must be set, or ToString throws.
        /// </summary>
        protected void SendEmailNotification(string subject, int prNumber, string toEmail, string emailTemplate)
        {
            var senderName = "Parts Request";
            var email = new EmailNotification(subject, System.Configuration.ConfigurationManager.AppSettings["EmailTemplatesPath"]);
            var parms = new String[] {
                    prNumber.ToString(),
                    prNumber.ToString(),
                    GlobalVars.hostURL,
                    "Parts Request",
                    Session["UserName"].ToString()
                };
            email.SendNotificationEmail(emailTemplate, GlobalVars.SENDER_EMAIL, senderName, toEmail, null, subject, parms);
        }
        /// <summary>
        /// Emails the new approver after a re-assignment and records it in the event log table;
        /// nothing is sent when the request is missing.
        /// </summary>
        protected void NotifyReAssignment(int prNumber, string email)
        {
            var objPR = prDMO.Get(prNumber);
            if (objPR == null) return;
            this.SendEmailNotification(
                    string.Format("Parts Request Re-Assignment notice for # {0} - {1}", objPR.PRNumber, objPR.Title),
                    prNumber,
                    email,
                    "PRReAssigned.txt");
            EventLogDMO.Add(new WinEventLog
            {
                IssueID = prNumber,
                UserID = User.Identity.Name,
                DocumentType = "PR",
                OperationType = "Email",
                Comments = "ReAssigned Approver: " + email
            });
        }

        /// <summary>
        /// Emails the requestor (RequestorID, not the originator) once the last step is approved.
        /// Nothing is sent or logged when the user or their email is missing.
        /// </summary>
        protected void NotifyCompletion(int prNumber)
        {
            var objPR = prDMO.Get(prNumber);
            if (objPR == null) return;
            var user = userDMO.GetUserByID(objPR.RequestorID);
            if (user != null && !string.IsNullOrWhiteSpace(user.Email))
            {
                this.SendEmailNotification(
                        string.Format("Parts Request Completion notice for # {0} - {1}", objPR.PRNumber, objPR.Title),
                        prNumber,
                        user.Email,
                        "PRCompleted.txt");
                EventLogDMO.Add(new WinEventLog
                {
                    IssueID = prNumber,
                    UserID = User.Identity.Name,
                    DocumentType = "PR",
                    OperationType = "Email",
                    Comments = "Completed: " + user.Email
                });
            }
        }

        /// <summary>
        /// Emails the originator after a rejection, and sends nothing when the request, the user or
        /// the email is missing.
        /// </summary>
        public void NotifyRejection(int prNumber)
        {
            var objPR = prDMO.Get(prNumber);
            if (objPR == null) return;
            var user = userDMO.GetUserByID(objPR.OriginatorID);
            if (user != null && !string.IsNullOrWhiteSpace(user.Email))
            {
                this.SendEmailNotification(
                        string.Format("Parts Request Rejection notice for # {0} - {1}", objPR.PRNumber, objPR.Title),
                        prNumber,
                        user.Email,
                        "PRReject.txt");
                EventLogDMO.Add(new WinEventLog
                {
                    IssueID = prNumber,
                    UserID = User.Identity.Name,
                    DocumentType = "PR",
                    OperationType = "Email",
                    Comments = "Rejected: " + user.Email
                });
            }

        }

        /// <summary>
        /// Emails each distinct approver address for the step, one send at a time, so a failed send
        /// is logged and the rest still go out. Errors outside the loop are logged and swallowed,
        /// so Submit and Approve still succeed when notification fails.
        /// </summary>
        protected void NotifyApprovers(int prNumber, byte step)
        {
            try
            {
                var allEmails = "";
                var objPR = prDMO.Get(prNumber);
                if (objPR == null)
                {
                    throw new Exception("Invalid pr#");
                }
                var emailList = MiscDMO.GetApproverEmailListByDocument(prNumber, step,
                    (int)GlobalVars.DocumentType.PartsRequest).Distinct().ToList();
                foreach (var email in emailList)
                {
                    try
                    {
                        this.SendEmailNotification(
                                string.Format("Parts Request Assignment notice for # {0} - {1}", objPR.PRNumber, objPR.Title),
                                prNumber,
                                email,
                                "PRAssigned.txt");
                    }
                    catch (Exception ex)
                    {
                        HandleException(prNumber, ex, "email=" + email);
                    }
                    // Every address is listed with a trailing comma, including ones whose send
                    // failed.
                    allEmails += email + ",";
                }
                try
                {
                    // A failure to write this summary entry is ignored.
                    EventLogDMO.Add(new WinEventLog
                    {
                        IssueID = prNumber,
                        UserID = User.Identity.Name,
                        DocumentType = "PR",
                        OperationType = "Email",
                        Comments = "Approvers for Step " + step.ToString() + ":" + allEmails
                    });
                }
                catch
                {
                }
            }
            catch (Exception ex)
            {
                HandleException(prNumber, ex, "Step=" + step.ToString());
            }
        }

        [HttpPost]
        public ActionResult Reject(int prNumber, byte currentStep, string comments)
        {
            try
            {
                // Records the rejection at currentStep and emails the originator. Without a
                // session user ID it redirects to the login page instead.
                if (Session["UserID"] != null)
                {
                    wfDMO.Reject(prNumber, currentStep, comments, (int)Session["UserID"], (int)GlobalVars.DocumentType.PartsRequest);
                    NotifyRejection(prNumber);
                }
                else
                {
                    Response.Redirect("~/Account/Login");
                }
                return Content("OK");
            }
            catch (Exception ex)
            {
                return HandleAPIException(prNumber, ex);
            }
        }

        public ActionResult ApprovalLogHistory_Read([DataSourceRequest] DataSourceRequest request, int prNumber)
        {
            // Kendo grid source for the request's approval history; this action has no catch of
            // its own.
            var logHistory = prDMO.GetApprovalLogHistory(prNumber);
            return Json(logHistory.ToDataSourceResult(request), JsonRequestBehavior.AllowGet);
        }
        /// <summary>
        /// Single-address version of the assignment email, used by AddAdditionalApproval. Unlike
        /// NotifyApprovers, it lets send failures propagate.
        /// </summary>
        protected void NotifyAssignment(int prNumber, string email)
        {
            var objPR = prDMO.Get(prNumber);
            if (objPR == null) return;
            this.SendEmailNotification(
                    string.Format("Parts Request Assignment notice for # {0} - {1}", objPR.PRNumber, objPR.Title),
                    prNumber,
                    email,
                    "PRAssigned.txt");
            EventLogDMO.Add(new WinEventLog
            {
                IssueID = prNumber,
                UserID = User.Identity.Name,
                DocumentType = "PR",
                OperationType = "Email",
                Comments = "Assigned Approver: " + email
            });

        }

        [HttpPost]
        public void AddAdditionalApproval(int issueID, byte step, string userIDs)
        {
            var res = "";
            int myUserID = (int)Session["UserID"];
            var objPR = prDMO.Get(issueID);
            if ((objPR == null || objPR.OriginatorID != myUserID) && !Convert.ToBoolean(Session["IsAdmin"])
                && MiscDMO.GetPendingApproversListByDocument(issueID, step, (int)GlobalVars.DocumentType.PartsRequest).Count(u => u.UserID == myUserID) == 0)
            {
                throw new Exception("Permission denied");
            }
            try
            {
                // The workflow returns the added approvers' email addresses joined by '~'. If it
                // throws, the error is logged and the status set to 500, but res stays empty, so
                // the loop below sends nothing.
                res = wfDMO.AddAdditionalApproval(issueID, userIDs, step, (int)GlobalVars.DocumentType.PartsRequest);
            }
            catch (Exception ex)
            {
                HandleAPIException(issueID, ex);
            }
            var allEmails = "";
            foreach (var usr in res.Split('~'))
            {
                // Empty pieces from leading, trailing or doubled '~' are skipped; for example
                // "a~~b~" yields two notifications. Each one writes its own log entry, and one
                // summary entry follows.
                if (usr.Length > 0)
                {
                    NotifyAssignment(issueID, usr);
                    allEmails += usr + ",";
                }
            }
            try
            {
                EventLogDMO.Add(new WinEventLog
                {
                    IssueID = issueID,
                    UserID = User.Identity.Name,
                    DocumentType = "PR",
                    OperationType = "Email",
                    Comments = "Additional Approver: " + allEmails
                });
            }
            catch { }
        }

    }
}
