/*
 * Drives the life of a change document, from creation through editing, submission, multi-step
 * approval or rejection, cancellation and expiration, to the final PDF and zip output. Create
 * inserts a blank record and redirects to Edit, which picks Edit, EditApproval or ReadOnly from
 * the permission flag, deletion, workflow step and record lock. The submit actions either notify
 * step-1 approvers or call Approve, whose auto-approval loop runs until the final step. The final
 * step triggers PostApproval (PDFs, then a zip of the document's attachment folder) and emails
 * built from text templates. The logged-in user comes from Session["UserID"], and the two
 * data-access fields serve every action.
 */
using Fab2ApprovalSystem.DMO;
using Fab2ApprovalSystem.Misc;
using Fab2ApprovalSystem.Models;
using Fab2ApprovalSystem.PdfGenerator;
using Fab2ApprovalSystem.ViewModels;
using Kendo.Mvc.Extensions;
using Kendo.Mvc.UI;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Mvc;

namespace Fab2ApprovalSystem.Controllers
{
    /// <summary>
    /// Authorize rejects unauthenticated callers. OutputCache with NoStore and a zero duration
    /// keeps responses from being cached, so each request re-reads the lock and approval state. The
    /// base PdfViewController supplies the SavePdf and ViewPdf calls used by the PDF methods below.
    /// </summary>
    [Authorize]
    [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
    [SessionExpireFilter]
    public class ECNController : PdfViewController
    {
        /// <summary>
        /// These prefixes are combined with the document number to name zip archives. For example,
        /// 102020 gives "ECN_102020.zip" in CreateZip, while TECN_PREFIX also names the cancelled
        /// and expired archives. ETECN_PREFIX must stay identical in CreateZip and
        /// NotifyEmergencyTECNApproval, because the second attaches the file the first wrote.
        /// </summary>
        const string ECN_PREFIX = "ECN_";
        const string TECN_PREFIX = "TECN_";
        const string ETECN_PREFIX = "ETECN_";

        /// <summary>
        /// Data-access objects created with the controller and shared by all of its actions. ecnDMO
        /// covers document records, attachments and lookups; wfDMO covers the approval workflow
        /// steps.
        /// </summary>
        private ECN_DMO ecnDMO = new ECN_DMO();
        private WorkflowDMO wfDMO = new WorkflowDMO();

        // GET: /ECN/
        public ActionResult Index()
        {            
            // Returns the default view with no model; the page gets its data from other actions.
            return View();
        }

        // GET: /ECN/Details/5
        public ActionResult Details(int id)
        {
            return View();
        }

        // GET: /ECN/Create
        public ActionResult Create()
        {
            // The blank ECN carries only the originator into InsertECN. InsertECN fills in
            // ECNNumber, which is then used both for the redirect and, on failure, in the log
            // text.
            ECN newEcn = new ECN();

            try
            {
                // Get the Logged In User ID
                newEcn.OriginatorID = ((int)Session["UserID"]);

                // Initial Save. Returns with an ECN Number, which is then available for folder creation and AssignTo method.
                ecnDMO.InsertECN(newEcn);

                // The anonymous object's property is named issueID so that it binds to the
                // parameter of Edit(int issueID).
                return RedirectToAction("Edit", new { issueID = newEcn.ECNNumber });
            }
            catch (Exception ex)
            {
                // If the exception has no InnerException, calling ToString on the null reference
                // throws, and the inner catch falls back to ex.Message. Every error handler in
                // this controller repeats this pattern to get the most detailed text available.
                string x = "";
                try
                {
                    x = ex.InnerException.ToString();
                }
                catch
                {
                    x = ex.Message;
                }
                // Only messages whose trimmed length exceeds 500 are cut. Such a message is
                // shortened to its first 250 characters, prefixed with "Issue=" and the number. A
                // 600-character message therefore stores "Issue=" + number + 250 characters, while
                // a 400-character one is kept whole.
                string e = (ex.Message.ToString().Trim().Length > 500) ? "Issue=" + newEcn.ECNNumber.ToString() + ex.Message.ToString().Substring(0, 250) : ex.Message.ToString();
                // The Windows event log entry gets the full inner detail in x. The database entry
                // on the next line gets the possibly truncated text in e.
                Functions.WriteEvent(User.Identity.Name + "\r\n SubmitDocument - ECN\r\n" + newEcn.ECNNumber.ToString() + "\r\n" + x, System.Diagnostics.EventLogEntryType.Error);
                EventLogDMO.Add(new WinEventLog { IssueID = newEcn.ECNNumber, UserID = User.Identity.Name, DocumentType = "ECN", OperationType = "Error", Comments = "SubmitDocument - " + e });
                // A new exception with only the message is thrown, so the caller sees neither the
                // inner exception nor the original stack trace.
                throw new Exception(ex.Message);
            }
        }

        // GET: /ECN/Edit/5
        public ActionResult Edit(int issueID)
        {
            // The starting value is always replaced, because GetECNForRead sets updatePermission
            // through its out parameter.
            int updatePermission = 1;
            ECN ecn = new ECN();
            try
            {                
                // Check for readonly access
                ecn = ecnDMO.GetECNForRead(issueID, out updatePermission, (int)Session["UserID"]);
                // A permission value of 0 blocks the user entirely, before any other state is
                // looked at.
                if (updatePermission == 0)
                {                    
                    return View("UnAuthorizedAccess");
                }
                else
                {
                    // The checks run in a fixed order: deleted goes to ReadOnly, a workflow step
                    // of 1 or more goes to EditApproval, and a lock held by another user goes to
                    // ReadOnly. Only an undeleted draft that is unlocked, or locked by this user,
                    // reaches the editable form.
                    if (ecn.Deleted == true)
                    {
                        return RedirectToAction("ReadOnly", new { issueID });
                    }
                        
                    if (ecn.CurrentStep >= 1)
                    {                        
                        return RedirectToAction("EditApproval", new { issueID });
                    }
                        

                    // Check for write access having current status as Drafted
                    // Drafted Status check See if RecordLocked=True or False
                    // If TRUE, go to ReadOnly
                    if (ecn.RecordLockIndicator == true && ecn.RecordLockedBy != (int)Session["UserID"])
                    {                        
                        return RedirectToAction("ReadOnly", new { issueID });
                    }
                    // The draft is loaded a second time through GetECN for the editable view,
                    // replacing the copy read for the access checks.
                    ecn = ecnDMO.GetECN(issueID, out updatePermission, (int)Session["UserID"]);

                    // These lookup lists feed the form's dropdowns. ReadOnly and EditApproval load
                    // the same seven, so a list added to the view must be loaded in all three
                    // actions.
                    ViewBag.Departments = ecnDMO.GetDepartments();
                    ViewBag.AffectedModules = ecnDMO.GetModules();
                    ViewBag.AffectedAreas = ecnDMO.GetECNAreas();
                    ViewBag.AffectedTechnologies = ecnDMO.GetECNTechnologies();
                    ViewBag.AcknowledgementTrainingByIDs = ecnDMO.GetECNAcknowledgementTrainingBy();
                    ViewBag.Categories = ecnDMO.GetCategories();
                    ViewBag.ProductFamilies = ecnDMO.GetProductFamilies();

                    return View(ecn);
                    
                }
            }
            catch(Exception ex)
            {
                // The same truncation as in Create, but without the "Issue=" prefix; the issueID
                // is stored in its own field instead.
                string e = (ex.Message.ToString().Trim().Length > 500) ? ex.Message.ToString().Substring(0, 250) : ex.Message.ToString();
                // The null-conditional operators keep the logging line itself from throwing when
                // User or ecn is null. A missing InnerException simply formats as empty text.
                Functions.WriteEvent(string.Format("{0}\r\nEdit ECN\r\n{1}\r\n{2}", User?.Identity?.Name, ecn?.ECNNumber, ex.InnerException), System.Diagnostics.EventLogEntryType.Error);
                EventLogDMO.Add(new WinEventLog { IssueID = issueID, UserID = User.Identity.Name, DocumentType = "ECN", OperationType = "Error", Comments = e });
                // Unlike most actions here, Edit shows the Error view instead of rethrowing, so
                // the user gets a page rather than an error status.
                return View("Error");
            }
        }

        // POST: /ECN/Edit/5
        [HttpPost]
        public void Edit(ECN ecn)
        {            
            try
            {
                // Posted form data is saved as bound. Because the method returns void, success
                // produces an empty response, and a failure reaches the client as a server error
                // carrying the message.
                ecnDMO.UpdateECN(ecn);
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }
        }

        // GET: /ECN/ReadOnly/5
        public ActionResult ReadOnly(int issueID)
        {
            // Same permission gate as Edit. Here a deleted or locked document still opens, because
            // this view does not allow editing.
            int updatePermission = 1;
            ECN ecn = new ECN();
            try
            {
                ecn = ecnDMO.GetECNForRead(issueID, out updatePermission, (int)Session["UserID"]);
                if (updatePermission == 0)
                {                    
                    return View("UnAuthorizedAccess");
                }
                else
                {
                    // get the current step
                    GlobalVars.DocumentType docType = (ecn.ExpirationInProgress == true || ecn.ExpirationProcessed == true || ecn.CancellationInProgress == true || ecn.CancellationApproved == true) ? GlobalVars.DocumentType.TECNCancelledExpired : GlobalVars.DocumentType.ECN;
                    if (ecn.IsEmergencyTECN == true)
                        docType = GlobalVars.DocumentType.EECN;
                    // The user is an approver only if listed among the pending approvers of the
                    // document's current step under the chosen document type. The view reads the
                    // result as the strings "true" and "false", not as booleans.
                    if (MiscDMO.GetPendingApproversListByDocument(issueID, ecn.CurrentStep, (int)docType).Find(al => al.UserID == ((int)Session["UserID"])) != null)
                        ViewBag.IsApprover = "true";
                    else
                        ViewBag.IsApprover = "false";

                    if ((int)Session["UserID"] == ecn.OriginatorID)
                        ViewBag.IsOriginator = "true";
                    else
                        ViewBag.IsOriginator = "false";

                    ViewBag.Departments = ecnDMO.GetDepartments();
                    ViewBag.AffectedModules = ecnDMO.GetModules();
                    ViewBag.AffectedAreas = ecnDMO.GetECNAreas();
                    ViewBag.AffectedTechnologies = ecnDMO.GetECNTechnologies();
                    ViewBag.AcknowledgementTrainingByIDs = ecnDMO.GetECNAcknowledgementTrainingBy();
                    ViewBag.Categories = ecnDMO.GetCategories();
                    ViewBag.ProductFamilies = ecnDMO.GetProductFamilies();

                                        
                    return View(ecn);
                }
            }
            catch (Exception ex)
            {
                string x = "";
                try
                {
                    x = ex.InnerException.ToString();
                }
                catch
                {
                    x = ex.Message;
                }
                string e = (ex.Message.ToString().Trim().Length > 500) ? "IssueID=" + issueID.ToString() + "  " + ex.Message.ToString().Substring(0, 250) : ex.Message.ToString();
                // If GetECNForRead itself threw, ecn is still the blank instance created above, so
                // the logged number is that instance's default.
                Functions.WriteEvent(User.Identity.Name + "\r\n ReadOnly ECN\r\n" + ecn.ECNNumber.ToString() + "\r\n" + x, System.Diagnostics.EventLogEntryType.Error);
                EventLogDMO.Add(new WinEventLog { IssueID = issueID, UserID = User.Identity.Name, DocumentType = "ECN", OperationType = "Error", Comments = e });
                throw new Exception(ex.Message);
            }
        }

        // GET: /ECN/EditApproval/5
        public ActionResult EditApproval(int issueID)
        {
            int updatePermission = 1;
            ECN ecn = new ECN();
            try
            {
                // Check for readonly access
                ecn = ecnDMO.GetECNForRead(issueID, out updatePermission, (int)Session["UserID"]);
                if (updatePermission == 0)
                { 
                    return View("UnAuthorizedAccess");
                }
                else
                {
                    if (ecn.Deleted == true)
                    {
                        return RedirectToAction("ReadOnly", new { issueID });
                    }

                    GlobalVars.DocumentType docType = GlobalVars.DocumentType.ECN;
                    if (ecn.IsEmergencyTECN == true)
                        docType = GlobalVars.DocumentType.EECN;
                    // This test runs after the emergency check, so cancellation or expiration
                    // overrides EECN here. ReadOnly resolves the same case the other way.
                    if (ecn.ExpirationInProgress == true || ecn.ExpirationProcessed == true || ecn.CancellationInProgress == true || ecn.CancellationApproved == true)
                        docType = GlobalVars.DocumentType.TECNCancelledExpired;
                    if (MiscDMO.GetPendingApproversListByDocument(issueID, ecn.CurrentStep, (int)docType).Find(al => al.UserID == ((int)Session["UserID"])) == null)
                        ViewBag.IsApprover = "false";
                    else
                        ViewBag.IsApprover = "true";

                    if ((int)Session["UserID"] == ecn.OriginatorID)
                        ViewBag.IsOriginator = "true";
                    else
                        ViewBag.IsOriginator = "false";

                    // The empty true branch lets approvers of the current step and the originator
                    // continue. Everyone else is sent to ReadOnly.
                    if (ViewBag.IsApprover == "true" || ViewBag.IsOriginator == "true")
                    {

                    }
                    else
                    {
                        return RedirectToAction("ReadOnly", new { issueID });
                    }


                    // The editable approval view opens only when the reloaded record is locked by
                    // the current user. An unlocked record, or one locked by someone else, goes to
                    // ReadOnly.
                    ecn = ecnDMO.GetECN(issueID, out updatePermission, (int)Session["UserID"]);
                    if (ecn.RecordLockIndicator == true && ecn.RecordLockedBy == ((int)Session["UserID"]))
                    {
                        ViewBag.Departments = ecnDMO.GetDepartments();
                        ViewBag.AffectedModules = ecnDMO.GetModules();
                        ViewBag.AffectedAreas = ecnDMO.GetECNAreas();
                        ViewBag.AffectedTechnologies = ecnDMO.GetECNTechnologies();
                        ViewBag.AcknowledgementTrainingByIDs = ecnDMO.GetECNAcknowledgementTrainingBy();
                        ViewBag.Categories = ecnDMO.GetCategories();
                        ViewBag.ProductFamilies = ecnDMO.GetProductFamilies();

                        return View(ecn);
                    }
                    else
                    {
                        return RedirectToAction("ReadOnly", new { issueID });
                    }

                }
            }
            catch (Exception ex)
            {
                string x = "";
                try
                {
                    x = ex.InnerException.ToString();
                }
                catch
                {
                    x = ex.Message;
                }
                string e = (ex.Message.ToString().Trim().Length > 500) ? "IssueID=" + issueID.ToString() + "  " + ex.Message.ToString().Substring(0, 250) : ex.Message.ToString();
                // Error handling follows Create, with IssueID in the truncated prefix. The rethrow
                // means the caller gets an error status instead of a view.
                Functions.WriteEvent(User.Identity.Name + "\r\n ReadOnly ECN\r\n" + ecn.ECNNumber.ToString() + "\r\n" + x, System.Diagnostics.EventLogEntryType.Error);
                EventLogDMO.Add(new WinEventLog { IssueID = issueID, UserID = User.Identity.Name, DocumentType = "ECN", OperationType = "Error", Comments = e });
                throw new Exception(ex.Message);
            }
        }
        
        // To save attachments while still in Drafted state
        #region Attachments
        public ActionResult AttachSave(IEnumerable<HttpPostedFileBase> files, int ecnNumber)
        {
            // The Name of the Upload component is "files"
            if (files != null)
            {                
                foreach (var file in files)
                {
                    // Path.GetFileName drops any directory part the client sent, so
                    // "C:\docs\spec.pdf" is stored as "spec.pdf".
                    var fileName = Path.GetFileName(file.FileName);                    
                    var path = Functions.GetAttachmentFolder() + "ECN\\" + ecnNumber.ToString();

                    DirectoryInfo dInfo = new DirectoryInfo(path);
                    // The per-document folder is created on the first upload. Later uploads, and
                    // the PDF and zip steps, reuse it.
                    if (dInfo.Exists == false)
                    {
                        dInfo.Create();
                    }

                    var physicalPath = Path.Combine(path, fileName);
                    file.SaveAs(physicalPath);

                    ECNAttachment attachment = new ECNAttachment();
                    attachment.ECNNumber = ecnNumber;
                    attachment.FileName = fileName;
                    attachment.UserID = ((int)Session["UserID"]);

                    // The row is inserted only after SaveAs has returned. A failed save throws
                    // before any row is written for that file, but rows for earlier files in the
                    // same request remain.
                    ecnDMO.InsertECNAttachment(attachment);
                }
            }            
            return Content("");
        }

        public ActionResult Attachment_Read([DataSourceRequest]DataSourceRequest request, int ecnNumber)
        {
            // ToDataSourceResult applies the grid's paging, sorting and filtering from the request
            // to the attachment list. AllowGet lets the grid read it with a GET.
            return Json(ecnDMO.GetECNAttachments(ecnNumber).ToDataSourceResult(request), JsonRequestBehavior.AllowGet);
        }

        public ActionResult ApprovalLogHistory_Read([DataSourceRequest]DataSourceRequest request, int ecnNumber)
        {

            // Same grid binding as Attachment_Read, over the document's approval log history.
            return Json(ecnDMO.GetECNApprovalLogHistory(ecnNumber).ToDataSourceResult(request), JsonRequestBehavior.AllowGet);
        }

        [HttpPost]
        public void DeleteAttachment(int attachmentID, string fileName, int ecnNumber)
        {
            try
            {
                // The database row is deleted first, then the file. If the file is missing it is
                // skipped, and if deleting it throws, the row is already gone.
                if (ModelState.IsValid)
                {
                    ecnDMO.DeleteECNAttachment(attachmentID);                    
                    // Path.GetFileName keeps only the last segment of the supplied name, so the
                    // target is always a direct child of this document's folder. For example,
                    // "sub\a.pdf" resolves to "a.pdf".
                    var fi = new FileInfo(Path.Combine(Functions.GetAttachmentFolder() + "ECN\\" + ecnNumber.ToString(), Path.GetFileName(fileName)));
                    if(fi.Exists)
                        fi.Delete();
                }
            }
            catch (Exception ex)
            {
                string x = "";
                try
                {
                    x = ex.InnerException.ToString();
                }
                catch
                {
                    x = ex.Message;
                }
                // The same 500/250 truncation, prefixed with the attachment ID. The event log line
                // joins the number and the detail without a separator.
                string e = (ex.Message.ToString().Trim().Length > 500) ? "AttachmentID=" + attachmentID.ToString() + "  " + ex.Message.ToString().Substring(0, 250) : ex.Message.ToString();
                Functions.WriteEvent(User.Identity.Name + "\r\n DeleteAttachment ECN\r\n" + ecnNumber.ToString() + x.ToString(), System.Diagnostics.EventLogEntryType.Error);
                EventLogDMO.Add(new WinEventLog { IssueID = 999, UserID = User.Identity.Name, DocumentType = "ECN", OperationType = "Error", Comments = "Delete Attachment " + e });
                throw new Exception(ex.Message);
            }
        }

        [AcceptVerbs(HttpVerbs.Post)]
        public ActionResult Attachment_Destroy([DataSourceRequest]DataSourceRequest request, Fab2ApprovalSystem.Models.Attachment attachment)
        {
            try
            {
                if (attachment != null && ModelState.IsValid)
                {
                    // Only the database row is removed. Unlike DeleteAttachment, this action
                    // leaves the file on disk.
                    ecnDMO.DeleteECNAttachment(attachment.AttachmentID);
                }
            }
            catch (Exception ex)
            {
                throw new Exception(ex.Message);
            }

            // The attachment is echoed back with any ModelState errors, in the shape the grid
            // expects after a destroy.
            return Json(new[] { attachment }.ToDataSourceResult(request, ModelState));
        }

        #endregion

        public ActionResult SubmitDocument(int ecnNumber, int documentType, string ecnTypeString)
        {
            int updatePermission = 1;
            try
            {                
                // SubmitDocument in the DMO sets updatePermission. A value of 0 sends the client
                // the text "ITAR" and nothing further happens.
                int toSubmit = ecnDMO.SubmitDocument(ecnNumber, (int)Session["UserID"], documentType, out updatePermission);
                if (updatePermission == 0)                                    
                    return Content("ITAR");                

                // A positive result emails the approvers of step 1. Zero or less approves step 1
                // at once as the current user, and Approve then walks the following steps itself.
                if (toSubmit > 0)
                    NotifyApprovers(ecnNumber, 1, documentType, ecnTypeString); //Notifies the first set of people
                else
                    Approve(ecnNumber, 1, "", documentType, ecnTypeString);

                // The client looks at the response text: "Redirect" for an AJAX call, "Invalid"
                // otherwise. The submission has already happened in both cases.
                if (Request.IsAjaxRequest())
                {
                    return Content("Redirect");
                }
                else
                {
                    return Content("Invalid");
                }
            }
            catch (Exception ex)
            {
                string x = "";
                try
                {
                    x = ex.InnerException.ToString();
                }
                catch
                {
                    x = ex.Message;
                }
                string e = (ex.Message.ToString().Trim().Length > 500) ? "Issue=" + ecnNumber.ToString() + ex.Message.ToString().Substring(0, 250) : ex.Message.ToString();
                Functions.WriteEvent(User.Identity.Name + "\r\n SubmitDocument\r\n" + ecnNumber.ToString() + "\r\n" + x, System.Diagnostics.EventLogEntryType.Error);
                EventLogDMO.Add(new WinEventLog { IssueID = ecnNumber, UserID = User.Identity.Name, DocumentType = "ECN", OperationType = "Error", Comments = "SubmitDocument - " + e });
                throw new Exception(ex.Message);
            }
        }

        public ActionResult SubmitTECNExtension(int ecnNumber, int documentType, string ecnTypeString, DateTime extensionDate)
        {
            try
            {
                // The extension date is passed to the submission itself. The separate log call
                // below records it regardless of the approval outcome.
                int toSubmit = ecnDMO.SubmitTECNExtensionDocument(ecnNumber, (int)Session["UserID"], documentType, extensionDate);

                // To make this failsafe even though the actual update of expiration date is done after approval
                try
                {
                    // A failure here is written to both logs and then swallowed, so the submission
                    // and notification still go ahead.
                    ecnDMO.TECNExtensionLog(ecnNumber, extensionDate);
                }
                catch (Exception logexception)
                {
                    string dx = "";
                    try
                    {
                        dx = logexception.InnerException.ToString();
                    }
                    catch
                    {
                        dx = logexception.Message;
                    }
                    string de = (logexception.Message.ToString().Trim().Length > 500) ? "Issue=" + ecnNumber.ToString() + logexception.Message.ToString().Substring(0, 250) : logexception.Message.ToString();
                    Functions.WriteEvent(User.Identity.Name + "\r\n TECNExtensionLog\r\n" + ecnNumber.ToString() + "\r\n" + dx, System.Diagnostics.EventLogEntryType.Error);
                    EventLogDMO.Add(new WinEventLog { IssueID = ecnNumber, UserID = User.Identity.Name, DocumentType = "ECN", OperationType = "Error", Comments = "TECNExtensionLog - " + de });
                }

                // Same branching as SubmitDocument: notify step 1 when the result is positive,
                // otherwise approve step 1 directly.
                if (toSubmit > 0)
                    NotifyApprovers(ecnNumber, 1, documentType, ecnTypeString); //Notifies the first set of people
                else
                    Approve(ecnNumber, 1, "", documentType, ecnTypeString);

                if (Request.IsAjaxRequest())
                {
                    return Content("Redirect");
                }
                else
                {
                    return Content("Invalid");
                }
            }
            catch (Exception ex)
            {
                string x = "";
                try
                {
                    x = ex.InnerException.ToString();
                }
                catch
                {
                    x = ex.Message;
                }
                string e = (ex.Message.ToString().Trim().Length > 500) ? "Issue=" + ecnNumber.ToString() + ex.Message.ToString().Substring(0, 250) : ex.Message.ToString();
                Functions.WriteEvent(User.Identity.Name + "\r\n SubmitDocument\r\n" + ecnNumber.ToString() + "\r\n" + x, System.Diagnostics.EventLogEntryType.Error);
                EventLogDMO.Add(new WinEventLog { IssueID = ecnNumber, UserID = User.Identity.Name, DocumentType = "ECN", OperationType = "Error", Comments = "SubmitDocument - " + e });
                throw new Exception(ex.Message);
            }
        }

        public ActionResult SubmitDocument_EmergencyTECN(int ecnNumber, int documentType)
        {
            // Unlike SubmitDocument, this method starts permission at 0 and returns the ITAR view,
            // not a text response.
            int updatePermission = 0;
            try
            {
                // Nothing is notified or approved after this call, so the emergency path depends
                // on approvers being added and notified elsewhere, for example by AddEECNApproval.
                int toSubmit = ecnDMO.SubmitDocument(ecnNumber, (int)Session["UserID"], documentType, out updatePermission);
                if (updatePermission == 0)
                {
                    return View("ITAR");
                }              

                if (Request.IsAjaxRequest())
                {
                    return Content("Redirect");
                }
                else
                {
                    return Content("Invalid");
                }
            }
            catch (Exception ex)
            {
                string x = "";
                try
                {
                    x = ex.InnerException.ToString();
                }
                catch
                {
                    x = ex.Message;
                }
                string e = (ex.Message.ToString().Trim().Length > 500) ? "Issue=" + ecnNumber.ToString() + ex.Message.ToString().Substring(0, 250) : ex.Message.ToString();
                Functions.WriteEvent(User.Identity.Name + "\r\n SubmitDocument ETECN\r\n" + ecnNumber.ToString() + "\r\n" + x, System.Diagnostics.EventLogEntryType.Error);
                EventLogDMO.Add(new WinEventLog { IssueID = ecnNumber, UserID = User.Identity.Name, DocumentType = "ECN", OperationType = "Error", Comments = "SubmitDocument-ETECN - " + e });
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Loads the document first because every workflow call needs its WorkFlowNumber. The
        /// document loaded here is also used for the conversion handling after final approval.
        /// </summary>
        public void Approve(int ecnNumber, byte currentStep, string comments, int documentType, string ecnTypeString)
        {
            try
            {
                bool isFinalApproval = false;
                ECN ecn = ecnDMO.GetECN(ecnNumber);
                // The first approval is recorded for the session user at the given step.
                // isFinalApproval reports whether that step closed the workflow.
                bool approved = wfDMO.Approve(ecnNumber, currentStep, comments, out isFinalApproval, (int)Session["UserID"], documentType, ecn.WorkFlowNumber);

                // Example: approving step 1 returns approved and non-final. The loop approves step
                // 2 under the fixed ID and emails step 2's approvers. If step 2 reports final, the
                // loop ends and the final branch runs. A step that is not approved stops the loop
                // without reaching it.
                while (approved && isFinalApproval == false)  //approvedd and not final meaning can approve on behalf next level so approve automaticalyy
                {
                    currentStep++;
                    approved = wfDMO.Approve(ecnNumber, currentStep, comments, out isFinalApproval, 11111111, documentType, ecn.WorkFlowNumber); //11111111 : auto approver
                    NotifyApprovers(ecnNumber, currentStep, documentType, ecnTypeString); //Notifies subsequent set of people, upon auto-approval
                }

                if (approved && isFinalApproval) //both approved and final meaning its the final stage of approval   
                {
                    // The final branch runs in a fixed order: email the originator; cancel the
                    // source document and write its form PDF into this document's folder; build
                    // this document's PDFs and zip; then log and email the conversion. Writing the
                    // source PDF first places it in the folder before the zip is built.
                    NotifySubmitter(ecn.ECNNumber, ecnTypeString);

                    // if TECN type is ECN, cancel TECN
                    if (ecn.IsECN)
                    {
                        if (ecn.ConvertedFromNumber != null) // to make it failsafe
                        {
                            ecnDMO.CancelECN(ecn.ConvertedFromNumber);    // Cancel the Originator TECN after ECN approval
                            // Writes ECNForm_<source number>.pdf into this document's folder,
                            // which is the second file attached below. A false result is not
                            // checked here.
                            GenerateECNPdfDifferentLocation((int)ecn.ConvertedFromNumber, ecnNumber);    // Generate PDF for the Converted TECN in the ECN folder
                        }
                    }
                    
                    // PostApproval throws if the PDF or zip step fails. The exception reaches this
                    // method's catch, so the conversion log and email below are skipped.
                    PostApproval(ecnNumber, documentType);
                    if (ecn.IsECN)
                    {
                        if (ecn.ConvertedFromNumber != null)
                        {
                            // The conversion is logged against the source document's number, so
                            // its history shows that it was replaced by this number.
                            ApprovalLogDMO.Add(new ApprovalLog
                            {
                                IssueID = (int)ecn.ConvertedFromNumber,
                                DocumentTypeID = documentType,
                                OperationType = "Change to " + ecnTypeString + ecnNumber.ToString() + " Approved",
                                UserID = ((int)Session["UserID"]),
                                OperationLog = "Approval of the Document conversion"
                            });
                            List<string> attachments = new List<string>();
                            // For number 400010 converted from 400002, these paths are
                            // ...ECN\400010\ECNForm_400010.pdf, written by PostApproval, and
                            // ...ECN\400010\ECNForm_400002.pdf, written by
                            // GenerateECNPdfDifferentLocation above.
                            attachments.Add(Functions.GetAttachmentFolder() + "ECN\\" + ecnNumber + "\\ECNForm_" + ecnNumber + ".pdf");
                            attachments.Add(Functions.GetAttachmentFolder() + "ECN\\" + ecnNumber + "\\ECNForm_" + ecn.ConvertedFromNumber + ".pdf");
                            NotifyTECNAutoCancellation(ecnNumber,(int) ecn.ConvertedFromNumber,attachments);
                        }
                    }                                      
                }
            }
            catch (Exception ex)
            {
                string x = "";
                try
                {
                    x = ex.InnerException.ToString();
                }
                catch
                {
                    x = ex.Message;
                }
                // Unlike the submit handlers, the truncated text here also records the step that
                // was being approved.
                string e = (ex.Message.ToString().Trim().Length > 500) ? "Issue=" + ecnNumber.ToString() + " Step:" + currentStep + " " + ex.Message.ToString().Substring(0, 250) : ex.Message.ToString();
                Functions.WriteEvent(User.Identity.Name + "\r\n Approve\r\n" + ecnNumber.ToString() + "\r\n" + x, System.Diagnostics.EventLogEntryType.Error);
                EventLogDMO.Add(new WinEventLog { IssueID = ecnNumber, UserID = User.Identity.Name, DocumentType = "ECN", OperationType = "Error", Comments = "Approve - " + e });
                throw new Exception(ex.Message);
            }
        }

        private void PostApproval(int ecnNumber, int documentType)
        {
            try
            {
                // Generate PDF
                ECNPdf ecnPdf;
                // The PDF must succeed before the zip is attempted, and each failure becomes an
                // exception with a fixed message. On failure, GenerateECNPdf sets ecnPdf to null.
                if (GenerateECNPdf(ecnNumber, out ecnPdf))
                {
                    if (CreateZip(ecnPdf) == false)
                        throw new Exception("Problems while generating the ZIP file. Please contact the system Administrator");
                }
                else
                {
                    throw new Exception("Problems while generating the PDF file. Please contact the system Administrator");
                }
                // Only the EECN document type sends the extra notice, using the expiration date
                // from the PDF model just built.
                if (documentType == (int)GlobalVars.DocumentType.EECN)
                    NotifyEmergencyTECNApproval(ecnNumber, ecnPdf.ExpirationDate); // Notify special DL to track Emergency TECN issues
            }
            catch (Exception ex)
            {
                string x = "";
                try
                {
                    x = ex.InnerException.ToString();
                }
                catch
                {
                    x = ex.Message;
                }
                string e = (ex.Message.ToString().Trim().Length > 500) ? "Issue=" + ecnNumber.ToString() + " " + ex.Message.ToString().Substring(0, 250) : ex.Message.ToString();
                Functions.WriteEvent(User.Identity.Name + "\r\n ECN - PostApproval \r\n" + ecnNumber.ToString() + "\r\n" + x, System.Diagnostics.EventLogEntryType.Error);
                EventLogDMO.Add(new WinEventLog { IssueID = ecnNumber, UserID = User.Identity.Name, DocumentType = "ECN", OperationType = "Error", Comments = "PostApprovalForECNsDerivedFromTECN - " + e });                                
                // The same exception object is rethrown, so Approve's catch logs it a second time
                // before wrapping its message.
                throw ex;
            }
        }


        // Notify the submitter of the document that it has been approved
        public void NotifySubmitter(int ecnNumber, string ecnTypeString)
        {
            try
            {
                string notifyList = "";

                ECN ecn = ecnDMO.GetECN(ecnNumber);

                // The approval notice goes to the originator's address only, unlike
                // NotifyApprovers, which sends to a list.
                string sendTo = MiscDMO.GetEmail(ecn.OriginatorID);
                string templateFileName = "ECNApproved.txt";
                string to = "";
                string subject = ecnTypeString + " Approval notice for Number " + ecn.ECNNumber + ", - " + ecn.Title;
                string s = ecnTypeString;

                EmailNotification msg = new EmailNotification(subject, ConfigurationManager.AppSettings["EmailTemplatesPath"]);
                // The replacement values are passed positionally to SendNotificationEmail: the
                // number twice, the host URL, then the document type text.
                string[] replaceTokens = { ecnNumber.ToString(), ecnNumber.ToString(), GlobalVars.hostURL, ecnTypeString };
                to = sendTo;
                msg.SendNotificationEmail(templateFileName, GlobalVars.SENDER_EMAIL, s, to, null, subject, replaceTokens);
                notifyList = sendTo;
                // A failure to log the email is ignored, so it cannot turn a sent notice into an
                // error for the caller.
                try
                {
                    EventLogDMO.Add(new WinEventLog { IssueID = ecnNumber, UserID = User.Identity.Name, DocumentType = ecnTypeString, OperationType = "Email", Comments = "Approvers for Step :" + notifyList });
                }
                catch
                { }
            }
            catch (Exception ex)
            {
                string x = "";
                try
                {
                    x = ex.InnerException.ToString();
                }
                catch
                {
                    x = ex.Message;
                }
                string e = (ex.Message.ToString().Trim().Length > 500) ? "Issue=" + ecnNumber.ToString() + " " + ex.Message.ToString().Substring(0, 250) : ex.Message.ToString();
                Functions.WriteEvent(User.Identity.Name + "\r\n ECN - Notify Approvers \r\n" + ecnNumber.ToString() + "\r\n" + x, System.Diagnostics.EventLogEntryType.Error);
                EventLogDMO.Add(new WinEventLog { IssueID = ecnNumber, UserID = User.Identity.Name, DocumentType = "ECN", OperationType = "Error", Comments = "Approve - " + e });
                throw ex;

            }
        }


        // Notify the approvers of the given step by email and record it in the event log
        public void NotifyApprovers(int ecnNumber, byte currentStep, int documentType, string ecnTypeString)
        {
            try
            {
                string notifyList = "";

                ECN ecn = ecnDMO.GetECN(ecnNumber);
                // Distinct removes repeated addresses, so someone listed more than once for the
                // step gets one email. An empty list sends nothing but still writes the log entry.
                List<string> allSendToEmails = MiscDMO.GetApproverEmailListByDocument(ecnNumber, currentStep, documentType).Distinct().ToList();


                string templateFileName = "ECNAssigned.txt";
                string to = "";
                string subject = ecnTypeString + " Assignment notice for Number " + ecn.ECNNumber + ", - " + ecn.Title;
                string s = ecnTypeString;

                // A new EmailNotification is built per recipient. notifyList collects "a,b," with
                // a trailing comma for the log entry.
                foreach (string sendTo in allSendToEmails)
                {
                    EmailNotification msg = new EmailNotification(subject, ConfigurationManager.AppSettings["EmailTemplatesPath"]);
                    string[] replaceTokens = { ecnNumber.ToString(), ecnNumber.ToString(), GlobalVars.hostURL, ecnTypeString };
                    to = sendTo;
                    msg.SendNotificationEmail(templateFileName, GlobalVars.SENDER_EMAIL, s, to, null, subject, replaceTokens);
                    notifyList += sendTo + ",";
                }
                try
                {
                    EventLogDMO.Add(new WinEventLog { IssueID = ecnNumber, UserID = User.Identity.Name, DocumentType = ecnTypeString, OperationType = "Email", Comments = "Approvers for Step " + currentStep.ToString() + ":" + notifyList });
                }
                catch
                { }

            }
            catch (Exception ex)
            {
                string x = "";
                try
                {
                    x = ex.InnerException.ToString();
                }
                catch
                {
                    x = ex.Message;
                }
                string e = (ex.Message.ToString().Trim().Length > 500) ? "Issue=" + ecnNumber.ToString() + " Step:" + currentStep + " " + ex.Message.ToString().Substring(0, 250) : ex.Message.ToString();
                Functions.WriteEvent(User.Identity.Name + "\r\n ECN - Notify Approvers \r\n" + ecnNumber.ToString() + "\r\n" + x, System.Diagnostics.EventLogEntryType.Error);
                EventLogDMO.Add(new WinEventLog { IssueID = ecnNumber, UserID = User.Identity.Name, DocumentType = "ECN", OperationType = "Error", Comments = "Approve - " + e });
                // Rethrows the original exception after logging. In Approve's loop this stops the
                // remaining auto-approvals.
                throw ex;

            }
        }


        public ActionResult GetApproversList([DataSourceRequest] DataSourceRequest request, int issueID, byte step, bool isTECN, bool isEmergrncyTECN)
        {
            int updatePermission = 0;
            // The document is read only to test its cancellation and expiration flags. The
            // permission result is not checked here.
            ECN ecn = ecnDMO.GetECNForRead(issueID, out updatePermission, (int)Session["UserID"]);
            GlobalVars.DocumentType docType;
            // Cancellation or expiration state takes precedence over the emergency flag when
            // choosing which approver list to return.
            if (ecn.CancellationInProgress || ecn.CancellationApproved || ecn.ExpirationInProgress || ecn.ExpirationProcessed)
                docType = GlobalVars.DocumentType.TECNCancelledExpired;
            else
                docType = isEmergrncyTECN == true ? GlobalVars.DocumentType.EECN : GlobalVars.DocumentType.ECN;
            // Json is called without AllowGet, so the grid must request this list with POST.
            return Json(MiscDMO.GetApproversListByDocument(issueID, step, (int)docType).ToDataSourceResult(request));
        }

        public void NotifyRejectionToOrginator(int issueID, string ecnTypeString)
        {
            // Recipients come from the DMO's rejection list, with duplicates removed. The
            // originator's own address is not looked up separately.
            List<string> allSendToEmails = ecnDMO.GetRejectionOrginatorEmailList(issueID).Distinct().ToList();

            ECN ecn = ecnDMO.GetECN(issueID);
            string templateFileName = "ECNReject.txt";
            string to = string.Empty;
            string subject = ecnTypeString + " Rejection";
            string s = ecnTypeString;

            foreach (string sendTo in allSendToEmails)
            {
                // The subject is rebuilt with the same value on each pass. When the list is empty,
                // the shorter default subject is never used, because no email is sent.
                subject = ecnTypeString + " Rejection notice for Number " + ecn.ECNNumber + ", - " + ecn.Title;
                EmailNotification msg = new EmailNotification(subject, ConfigurationManager.AppSettings["EmailTemplatesPath"]);
                // The fifth value is the rejecting user's name from Session["UserName"]. ToString
                // throws if that session entry is missing.
                string[] replaceTokens = { issueID.ToString(), issueID.ToString(), GlobalVars.hostURL, Session["UserName"].ToString(), ecnTypeString };
                to = sendTo;
                msg.SendNotificationEmail(templateFileName, GlobalVars.SENDER_EMAIL, s, to, null, subject, replaceTokens);
            }
            try
            {
                // to holds only the last recipient after the loop, so the log shows one address,
                // or an empty string when the list was empty.
                EventLogDMO.Add(new WinEventLog { IssueID = issueID, UserID = User.Identity.Name, DocumentType = ecnTypeString, OperationType = "Email", Comments = "Rejection: " + to });
            }
            catch
            { }
        }

        public void NotifyTECNExtensionRejectionToOrginator(int issueID, string ecnTypeString)
        {
            // The same flow as NotifyRejectionToOrginator, with the extension rejection template
            // and subject.
            List<string> allSendToEmails = ecnDMO.GetRejectionOrginatorEmailList(issueID).Distinct().ToList();

            ECN ecn = ecnDMO.GetECN(issueID);
            string templateFileName = "TECNExtensionReject.txt";
            string to = string.Empty;
            string subject = ecnTypeString + " Rejection";
            string s = ecnTypeString;

            foreach (string sendTo in allSendToEmails)
            {
                subject = ecnTypeString + " Extension Rejection notice for Number " + ecn.ECNNumber + ", - " + ecn.Title;
                EmailNotification msg = new EmailNotification(subject, ConfigurationManager.AppSettings["EmailTemplatesPath"]);
                string[] replaceTokens = { issueID.ToString(), issueID.ToString(), GlobalVars.hostURL, Session["UserName"].ToString(), ecnTypeString };
                to = sendTo;
                msg.SendNotificationEmail(templateFileName, GlobalVars.SENDER_EMAIL, s, to, null, subject, replaceTokens);
            }
            try
            {
                EventLogDMO.Add(new WinEventLog { IssueID = issueID, UserID = User.Identity.Name, DocumentType = ecnTypeString, OperationType = "Email", Comments = "Rejection: " + to });
            }
            catch
            { }
        }

        public void Reject(int ecnNumber, byte currentStep, string comments, int docType, string ecnTypeString)
        {
            try
            {
                int updatePermission = 0;
                // The read returns the flags that choose between extension rejection and normal
                // rejection.
                ECN ecn = ecnDMO.GetECNForRead(ecnNumber, out updatePermission, (int)Session["UserID"]);

                if (Session["UserID"] != null)
                {
                    // An extension rejection uses its own workflow call and template, and skips
                    // the conversion reset below.
                    if (ecn.TECNExtensionState)
                    {
                        wfDMO.RejectTECNExtension(ecnNumber, currentStep, comments, (int)Session["UserID"], docType);
                        NotifyTECNExtensionRejectionToOrginator(ecnNumber, ecnTypeString);
                    }
                    else
                    {
                        if (ecn.IsECN)
                        {
                            // A document created from another one resets that source at rejection,
                            // before the workflow rejection itself is recorded.
                            if (ecn.ConvertedFromNumber != null) // To make it failsafe
                            {
                                ecnDMO.ECNResetTECNAtRejection(ecnNumber, (int)Session["UserID"], docType);       // Reset the TECN if ECN is being rejected                             
                            }
                        }
                        wfDMO.Reject(ecnNumber, currentStep, comments, (int)Session["UserID"], docType);
                        NotifyRejectionToOrginator(ecnNumber, ecnTypeString);
                    }
                }
                else
                {
                    // Reached only when no user ID is in the session. The redirect is issued from
                    // inside a void action.
                    Response.Redirect("~/Account/Login");
                }
            }
            catch (Exception ex)
            {
                string x = "";
                try
                {
                    x = ex.InnerException.ToString();
                }
                catch
                {
                    x = ex.Message;
                }
                string e = (ex.Message.ToString().Trim().Length > 500) ? "Issue=" + ecnNumber.ToString() + " Step:" + currentStep + " " + ex.Message.ToString().Substring(0, 250) : ex.Message.ToString();
                Functions.WriteEvent(User.Identity.Name + "\r\n Reject\r\n" + ecnNumber.ToString() + "\r\n" + x, System.Diagnostics.EventLogEntryType.Error);
                EventLogDMO.Add(new WinEventLog { IssueID = ecnNumber, UserID = User.Identity.Name, DocumentType = "ECN", OperationType = "Error", Comments = "Reject - " + e });
                throw new Exception(ex.Message);                
            }
        }

        public void ReAssignApproverByAdmin(int issueID, int reAssignApproverFrom, int reAssignApproverTo, byte step, int docType, string ecnTypeString)
        {
            // Admin
            if (Session["IsAdmin"] as bool? != true)
                throw new Exception("Permission denied");

            string to = "";
            try
            {
                // The workflow call returns the new approver's address, which is used below as
                // both the recipient and part of the subject.
                to = wfDMO.ReAssignApproval(issueID, reAssignApproverFrom, reAssignApproverTo, step, docType);
            }
            catch (Exception ex)
            {
                string x = "";
                try
                {
                    x = ex.InnerException.ToString();
                }
                catch
                {
                    x = ex.Message;
                }
                string e = (ex.Message.ToString().Trim().Length > 500) ? "Issue=" + issueID.ToString() + " Step:" + step + " " + ex.Message.ToString().Substring(0, 250) : ex.Message.ToString();
                Functions.WriteEvent(User.Identity.Name + "\r\n ReAssignApproval\r\n" + issueID.ToString() + "\r\n" + x, System.Diagnostics.EventLogEntryType.Error);
                EventLogDMO.Add(new WinEventLog { IssueID = issueID, UserID = User.Identity.Name, DocumentType = "ECN", OperationType = "Error", Comments = "ReAssignApproval - " + e });
                throw new Exception(ex.Message);
            }

            // Notify the person that he/she has been assigned to review/approve a document
            ECN ecn = ecnDMO.GetECN(issueID);
            string templateFileName = "ECNReAssigned.txt";
            string subject = ecnTypeString + " Re-Assignment - Email would be sent to " + to + " for Number " + ecn.ECNNumber + ", - " + ecn.Title;
            EmailNotification msg = new EmailNotification(subject, ConfigurationManager.AppSettings["EmailTemplatesPath"]);
            string[] replaceTokens = { issueID.ToString(), issueID.ToString(), GlobalVars.hostURL, ecnTypeString };
            string sendTo = to;
            string fromEmail = GlobalVars.SENDER_EMAIL;
            string s = ecnTypeString;

            msg.SendNotificationEmail(templateFileName, fromEmail, s, sendTo, null, subject, replaceTokens);

            try
            {
                EventLogDMO.Add(new WinEventLog { IssueID = issueID, UserID = User.Identity.Name, DocumentType = ecnTypeString, OperationType = "Email", Comments = "ReAssign Approver: " + to });
            }
            catch
            {
            }
        }

        // Reassigns who originated the ECN
        [HttpPost]
        public void ReAssignOriginatorByAdmin(int ecnNumber, string comments, int newOriginatorId)
        {
            // Admin
            if (Session["IsAdmin"] as bool? != true)
                throw new Exception("Permission denied");

            try
            {
                ecnDMO.ReassignOriginatorECN(ecnNumber, newOriginatorId, comments, (int)Session["UserID"]);
            }
            catch (Exception ex)
            {
                string x = "";
                try
                {
                    x = ex.InnerException.ToString();
                }
                catch
                {
                    x = ex.Message;
                }
                // This handler cuts differently from the others: the trimmed message is kept up to
                // 450 characters, so 600 characters become 450, with no prefix.
                string e = ex.Message.ToString().Trim();
                if (e.Length > 450)
                    e = e.Substring(0, 450);

                Functions.WriteEvent(User.Identity.Name + "\r\n ReAssignOriginatorByAdmin\r\n" + ecnNumber.ToString() + "\r\n" + x, System.Diagnostics.EventLogEntryType.Error);
                EventLogDMO.Add(new WinEventLog { IssueID = ecnNumber, UserID = User.Identity.Name, DocumentType = "ECN", OperationType = "Error", Comments = "ReAssignOriginatorByAdmin - " + e });
                throw new Exception(ex.Message);
            }
        }

        public void ReAssignApproval(int issueID, int userIDs, byte step, int docType, string ecnTypeString)
        {
            string to = "";
            try
            {
                // The approval held by the current session user at this step is moved to the user
                // in userIDs, with no admin check.
                to = wfDMO.ReAssignApproval(issueID, (int)Session["UserID"], userIDs, step, docType);
            }
            catch (Exception ex)
            {
                string x = "";
                try
                {
                    x = ex.InnerException.ToString();
                }
                catch
                {
                    x = ex.Message;
                }
                string e = (ex.Message.ToString().Trim().Length > 500) ? "Issue=" + issueID.ToString() + " Step:" + step + " " + ex.Message.ToString().Substring(0, 250) : ex.Message.ToString();
                Functions.WriteEvent(User.Identity.Name + "\r\n ReAssignApproval\r\n" + issueID.ToString() + "\r\n" + x, System.Diagnostics.EventLogEntryType.Error);
                EventLogDMO.Add(new WinEventLog { IssueID = issueID, UserID = User.Identity.Name, DocumentType = ecnTypeString, OperationType = "Error", Comments = "ReAssignApproval - " + e });
                throw new Exception(ex.Message);
            }

            // Notify the person that he/she has been assigned to review/approve a document
            ECN ecn = ecnDMO.GetECN(issueID);
            string templateFileName = "ECNReAssigned.txt";
            string subject = ecnTypeString + " Re-Assignment - Email would be sent to " + to + " for Number " + ecn.ECNNumber + ", - " + ecn.Title;
            string s = ecnTypeString;

            EmailNotification msg = new EmailNotification(subject, ConfigurationManager.AppSettings["EmailTemplatesPath"]);
            string[] replaceTokens = { issueID.ToString(), issueID.ToString(), GlobalVars.hostURL, ecnTypeString };
            string sendTo = to;
            string fromEmail = GlobalVars.SENDER_EMAIL;

            msg.SendNotificationEmail(templateFileName, fromEmail, s, sendTo, null, subject, replaceTokens);

            try
            {
                EventLogDMO.Add(new WinEventLog { IssueID = issueID, UserID = User.Identity.Name, DocumentType = ecnTypeString, OperationType = "Email", Comments = "ReAssign Approver: " + to });
            }
            catch
            {
            }
        }

        public JsonResult GetAllUsersList()
        {
            UserAccountDMO userdmo = new UserAccountDMO();
            // Returns every user account as JSON over GET, for the client's user pickers.
            IEnumerable<LoginModel> users = userdmo.GetAllUsers();
            return Json(users, JsonRequestBehavior.AllowGet);
        }

        public void AddAdditionalApproval(int issueID, byte step, string userIDs, int docType, string ecnTypeString)
        {
            string to = "";
            string addedEmails = "";
            try
            {
                // The workflow returns the added approvers' addresses joined with '~'.
                addedEmails = wfDMO.AddAdditionalApproval(issueID, userIDs, step, docType);
            }
            catch (Exception ex)
            {
                string x = "";
                try
                {
                    x = ex.InnerException.ToString();
                }
                catch
                {
                    x = ex.Message;
                }
                string e = (ex.Message.ToString().Trim().Length > 500) ? "Issue=" + issueID.ToString() + " Step:" + step + "  Userid:" + userIDs + " " + ex.Message.ToString().Substring(0, 250) : ex.Message.ToString();
                Functions.WriteEvent(User.Identity.Name + "\r\n AddAdditionalApproval\r\n" + issueID.ToString() + "\r\n" + x, System.Diagnostics.EventLogEntryType.Error);
                EventLogDMO.Add(new WinEventLog { IssueID = issueID, UserID = User.Identity.Name, DocumentType = "ECN", OperationType = "Error", Comments = "AddAdditionalApproval - " + e });
                throw new Exception(ex.Message);
            }

            // Notify the person that he/she has been assigned to review/approve a document
            ECN ecn = ecnDMO.GetECN(issueID);
            string templateFileName = "ECNAssigned.txt";
            string subject = ecnTypeString + " Assignment";
            string s = ecnTypeString;

            // Splitting "a~b~" yields "a", "b" and an empty last piece. The length test skips
            // empty pieces, so two emails go out.
            foreach (string sendTo in addedEmails.Split('~'))
            {
                if (sendTo.Length > 0)
                {
                    subject = ecnTypeString + "Assignment notice for Number " + ecn.ECNNumber + ", - " + ecn.Title;
                    EmailNotification msg = new EmailNotification(subject, ConfigurationManager.AppSettings["EmailTemplatesPath"]);
                    string[] replaceTokens = { issueID.ToString(), issueID.ToString(), GlobalVars.hostURL, ecnTypeString };
                    string fromEmail = GlobalVars.SENDER_EMAIL;
                    msg.SendNotificationEmail(templateFileName, fromEmail, s, sendTo, null, subject, replaceTokens);
                    to += sendTo + ",";
                }
            }
            try
            {
                EventLogDMO.Add(new WinEventLog { IssueID = issueID, UserID = User.Identity.Name, DocumentType = ecnTypeString, OperationType = "Email", Comments = "Additonal Approver: " + to });
            }
            catch
            {
            }
        }


        public bool GenerateECNPdf(int ecnNumber, out ECNPdf ecn)
        {
            try
            {
                string docName = "";
                // Both PDFs are rendered from the same model, and the model is returned through
                // the out parameter for the caller's later use.
                ecn = ecnDMO.GetECNPdf(ecnNumber);

                docName = ecnNumber.ToString() + ".pdf";

                // Save ECN PDF to the folder. eg..\ECN\400002\ECNForm_400002.pdf
                string saveLocation = Functions.GetAttachmentFolder() + "ECN\\" + ecnNumber.ToString();                

                var dInfo = new DirectoryInfo(saveLocation);
                if (!dInfo.Exists)
                    dInfo.Create();

                // For 400002 this writes ECNForm_400002.pdf (form view) and
                // ECNApprovalLog_400002.pdf (approval log view) to the document's folder. Both are
                // later swept into its zip.
                SavePdf(saveLocation + "\\ECNForm_" + docName, "ECNPdf", ecn);
                SavePdf(saveLocation + "\\ECNApprovalLog_" + docName, "ECNApprovalPdf", ecn);
            }
            catch (Exception ex)
            {
                // Failures are recorded with the plain message and reported only through the false
                // return and a null model. Nothing is rethrown.
                EventLogDMO.Add(new WinEventLog { IssueID = ecnNumber, UserID = User.Identity.Name, DocumentType = "ECN", OperationType = "Generate PDF", Comments = ex.Message });
                ecn = null;
                return false;
            }

            return true;
        }

        public bool GenerateECNPdfDifferentLocation(int ecnNumber, int folderName)
        {
            try
            {
                string docName = "";
                // The model is loaded for ecnNumber, but the file goes into folderName's folder.
                // Only the form is written, not the approval log.
                ECNPdf ecn = ecnDMO.GetECNPdf(ecnNumber);

                docName = ecnNumber.ToString() + ".pdf";

                // Save ECN PDF to the given document's folder
                string saveLocation = Functions.GetAttachmentFolder() + "ECN\\" + folderName.ToString();

                var dInfo = new DirectoryInfo(saveLocation);
                if (!dInfo.Exists)
                    dInfo.Create();

                SavePdf(saveLocation + "\\ECNForm_" + docName, "ECNPdf", ecn);                
            }
            catch (Exception ex)
            {
                EventLogDMO.Add(new WinEventLog { IssueID = ecnNumber, UserID = User.Identity.Name, DocumentType = "ECN", OperationType = "Generate PDF", Comments = ex.Message });
                // Failures are logged and reported only by returning false.
                return false;
            }

            return true;
        }


        public ActionResult PrintECNPdf(int ecnNumber)
        {
            try
            {
                ECNPdf ecn = ecnDMO.GetECNPdf(ecnNumber);

                // The PDF is rendered into the response instead of saved. Any failure yields an
                // empty response after logging.
                return ViewPdf("", "ECNPdf", ecn);
            }
            catch (Exception ex)
            {
                EventLogDMO.Add(new WinEventLog { IssueID = ecnNumber, UserID = User.Identity.Name, DocumentType = "ECN", OperationType = "Print PDF", Comments = ex.Message });
                return Content("");
            }

        }

        public void NotifyEmergencyTECNApproval(int ecnNumber, DateTime? expDate)
        {
            // This path matches the one CreateZip builds for emergency documents, so PostApproval
            // must zip before calling this method.
            string zipFilePath = Functions.GetAttachmentFolder() + "E-TECNZipped\\" + ETECN_PREFIX + ecnNumber.ToString() + ".zip";
            string notifyList = "";
            List<string> allSendToEmails = MiscDMO.GetEmergencyTECNApprovalNotifyList(ecnNumber).Distinct().ToList();
            string templateFileName = "ETECNApproved.txt";
            string s = "E-TECN";

            ECN ecn = ecnDMO.GetECN(ecnNumber);
            string subject = "E-TECN Approved notice for Number " + ecn.ECNNumber + ", - " + ecn.Title;
            EmailNotification msg = new EmailNotification(subject, ConfigurationManager.AppSettings["EmailTemplatesPath"]);
            // expDate.ToString() gives an empty string when the nullable date has no value.
            string[] replaceTokens = { ecnNumber.ToString(), ecnNumber.ToString(), GlobalVars.hostURL, "E-TECN", expDate.ToString() };
            string fromEmail = GlobalVars.SENDER_EMAIL;
            // When IsITAR is true, the notice goes without the zip; otherwise the zip is attached.
            if (IsITAR(ecn))
            {
                msg.SendNotificationEmail(templateFileName, fromEmail, s, allSendToEmails, null, subject, replaceTokens);
            }
            else
            {
                msg.SendNotificationEmailWithAttachment(templateFileName, fromEmail, s, allSendToEmails, null, subject, zipFilePath, replaceTokens);
            }
            notifyList = String.Join(", ", allSendToEmails.Distinct().ToArray());
            try
            {
                EventLogDMO.Add(new WinEventLog { IssueID = ecnNumber, UserID = User.Identity.Name, DocumentType = "E-TECN", OperationType = "Email", Comments = "Approvers for Step 1:" + notifyList });
            }
            catch
            {
            }

        }


        // Notify the approvers of the given step by email ...for Cancellation
        public void NotifyApproversForCancellation(int ecnNumber, byte currentStep, int documentType, string ecnTypeString)
        {
            ECN ecn = ecnDMO.GetECN(ecnNumber);
            string notifyList = "";
            List<string> allSendToEmails = MiscDMO.GetApproverEmailListByDocument(ecnNumber, currentStep, documentType).Distinct().ToList();
            string templateFileName = "TECNCancellationApproval.txt";
            // The subject includes the cancellation date. The recipients are the approvers of the
            // given step under the given document type.
            string subject = ecnTypeString + " Cancellation Approval Required - " + ecnNumber + " for " + ecn.Title + ", Cancellation initiated on :" + ecn.CancellationDate;
            string s = ecnTypeString;
            foreach (string sendTo in allSendToEmails)
            {
                EmailNotification msg = new EmailNotification(subject, ConfigurationManager.AppSettings["EmailTemplatesPath"]);
                string[] replaceTokens = { ecnNumber.ToString(), ecnNumber.ToString(), GlobalVars.hostURL, ecnTypeString };
                string to = sendTo;
                string fromEmail = GlobalVars.SENDER_EMAIL;
                msg.SendNotificationEmail(templateFileName, fromEmail, s, to, null, subject, replaceTokens);
                notifyList += sendTo + ",";
            }
            try
            {
                EventLogDMO.Add(new WinEventLog { IssueID = ecnNumber, UserID = User.Identity.Name, DocumentType = ecnTypeString, OperationType = "Email", Comments = "Approvers for Step " + currentStep.ToString() + ":" + notifyList });
            }
            catch
            {
            }
        }

        // Notify the approvers of the given step by email ...for Expiration
        public void NotifyApproversForExpiration(int ecnNumber, byte currentStep, int documentType, string ecnTypeString)
        {
            ECN ecn = ecnDMO.GetECN(ecnNumber);
            string notifyList = "";
            List<string> allSendToEmails = MiscDMO.GetApproverEmailListByDocument(ecnNumber, currentStep, documentType).Distinct().ToList();
            string templateFileName = "TECNExpirationApproval.txt";
            // Same as the cancellation notice but with the expiration template, and the subject
            // shows the expiration date.
            string subject = " TECN Expiration Approval Reqquired - " + ecnTypeString + "# " + ecnNumber + " for " + ecn.Title + ", Expired:" + ecn.ExpirationDate;
            string s = ecnTypeString;
            foreach (string sendTo in allSendToEmails)
            {
                EmailNotification msg = new EmailNotification(subject, ConfigurationManager.AppSettings["EmailTemplatesPath"]);
                string[] replaceTokens = { ecnNumber.ToString(), ecnNumber.ToString(), GlobalVars.hostURL, ecnTypeString };
                string to = sendTo;
                string fromEmail = GlobalVars.SENDER_EMAIL;
                msg.SendNotificationEmail(templateFileName, fromEmail, s, to, null, subject, replaceTokens);
                notifyList += sendTo + ",";
            }
            try
            {
                EventLogDMO.Add(new WinEventLog { IssueID = ecnNumber, UserID = User.Identity.Name, DocumentType = ecnTypeString, OperationType = "Email", Comments = "Approvers for Step " + currentStep.ToString() + ":" + notifyList });
            }
            catch
            {
            }
        }
               

        public void NotifyTECNCancellation(int ecnNumber,string ecnFolderPath)
        {
            ECN ecn = ecnDMO.GetECN(ecnNumber);
            string notifyList = "";
            List<string> allSendToEmails = MiscDMO.GetTECNCancelledApprovalNotifyList(ecnNumber).Distinct().ToList();
            string templateFileName = "TECNCancelled.txt";
            string subject = string.Empty;            
            // A missing approval date means cancellation has only started, so the subject shows
            // the current time. Once an approval date exists, it shows that date instead.
            if(ecn.CancellationApprovalDate == null) 
                subject = "TECN Cancellation Initiated  Notice - " + ecnNumber + " for " + ecn.Title + ", Cancellation Initiated on:" + DateTime.Now;
            else
                subject = "TECN Cancellation Approved Notice - " + ecnNumber + " for " + ecn.Title + ", Cancelled:" + ecn.CancellationApprovalDate;
            string s = "ECN";
            
            EmailNotification msg = new EmailNotification(subject, ConfigurationManager.AppSettings["EmailTemplatesPath"]);
            string[] replaceTokens = { ecnNumber.ToString(), ecnNumber.ToString(), 
                                         GlobalVars.hostURL, "TECN",DateTime.Now.ToString() };
            string fromEmail = GlobalVars.SENDER_EMAIL;
            // ecnFolderPath is the single attachment, which callers pass as the zip file path. The
            // IsITAR rule drops it as in the emergency notice.
            if (IsITAR(ecn))
            {
                msg.SendNotificationEmail(templateFileName, fromEmail, s, allSendToEmails, null, subject, replaceTokens);
            }
            else
            {
                msg.SendNotificationEmailWithAttachment(templateFileName, fromEmail, s, allSendToEmails, null, subject, ecnFolderPath, replaceTokens);
            }
            notifyList = String.Join(", ", allSendToEmails.Distinct().ToArray());
            try
            {
                EventLogDMO.Add(new WinEventLog { IssueID = ecnNumber, UserID = User.Identity.Name, DocumentType = "E-TECN", OperationType = "Email", Comments = "Approvers for Cancellation :" + notifyList });
            }
            catch
            {
            }
        }

        public void NotifyTECNAutoCancellation(int ecnNumber, int tecnNumber, List<string> attachments)
        {
            // The title comes from the source document, but the recipient list is looked up with
            // the new document's number.
            ECN ecn = ecnDMO.GetECN(tecnNumber);
            string notifyList = "";
            List<string> allSendToEmails = MiscDMO.GetTECNCancelledApprovalNotifyList(ecnNumber)
                                                .Distinct().ToList();
            string templateFileName = "TECNAutoCancelled.txt";

            string subject = "TECN Conversion and Cancellation Notice - " + tecnNumber + " for " + ecn.Title + ", Converted on:" + DateTime.Now;

            string s = "ECN";

            EmailNotification msg = new EmailNotification(subject, ConfigurationManager.AppSettings["EmailTemplatesPath"]);
            // The source number fills the first two values, and the new number is appended last.
            string[] replaceTokens = { tecnNumber.ToString(), tecnNumber.ToString(), 
                                         GlobalVars.hostURL, "TECN",DateTime.Now.ToString(), ecnNumber.ToString() };
            string fromEmail = GlobalVars.SENDER_EMAIL;
            // Under the IsITAR rule the email carries no attachments. Otherwise both PDF paths
            // built in Approve are attached.
            if (IsITAR(ecn))
            {
                msg.SendNotificationEmail(templateFileName, fromEmail, s, allSendToEmails, null, subject, replaceTokens);
            }
            else
            {
                msg.SendNotificationEmailWithAttachments(templateFileName, fromEmail, s, allSendToEmails, null, subject, attachments, replaceTokens);
            }
            notifyList = String.Join(", ", allSendToEmails.Distinct().ToArray());
            try
            {
                EventLogDMO.Add(new WinEventLog { IssueID = ecnNumber, UserID = User.Identity.Name, DocumentType = "E-TECN", OperationType = "Email", Comments = "Approvers for Cancellation :" + notifyList });
            }
            catch
            {
            }
        }


        public void NotifyTECNExpiration(int ecnNumber, string ecnFolderPath)
        {
            ECN ecn = ecnDMO.GetECN(ecnNumber);
            string notifyList = "";
            // Recipients come from the same list lookup as NotifyEmergencyTECNApproval.
            List<string> allSendToEmails = MiscDMO.GetEmergencyTECNApprovalNotifyList(ecnNumber).Distinct().ToList();
            string templateFileName = "TECNExpired.txt";
            string subject = "TECN Expiration Approved Notice - " + ecnNumber + " for " + ecn.Title + ", Expired:" + ecn.ExpirationDate;

            string s = "ECN";

            EmailNotification msg = new EmailNotification(subject, ConfigurationManager.AppSettings["EmailTemplatesPath"]);
            // ExpirationDate.Value throws when the date is null. In ApproveExpiration that
            // exception is caught and logged instead of sending.
            string[] replaceTokens = { ecnNumber.ToString(), ecnNumber.ToString(), 
                                         GlobalVars.hostURL, "TECN",ecn.ExpirationDate.Value.ToShortDateString() };
            string fromEmail = GlobalVars.SENDER_EMAIL;
            if (IsITAR(ecn))
            {
                msg.SendNotificationEmail(templateFileName, fromEmail, s, allSendToEmails, null, subject, replaceTokens);
            }
            else
            {
                msg.SendNotificationEmailWithAttachment(templateFileName, fromEmail, s, allSendToEmails, null, subject, ecnFolderPath, replaceTokens);
            }
            notifyList = String.Join(", ", allSendToEmails.Distinct().ToArray());
            try
            {
                EventLogDMO.Add(new WinEventLog { IssueID = ecnNumber, UserID = User.Identity.Name, DocumentType = "TECN", OperationType = "Email", Comments = "Approvers for Expiration:" + notifyList });
            }
            catch
            {
            }
        }


        private bool CreateZip(ECNPdf ecn)
        {

            try
            {
                // Create a new Zip archive by name of ECN
                string ecnDirPath = Functions.GetAttachmentFolder() + "ECN\\" + ecn.ECNNumber.ToString() + "\\"; //need backslash as we are appending \\ECNForm_ or \\ECN_
                string zipFilePath = "";
                string zipFileName;

                // IsTECN is tested first, then IsEmergencyTECN, and anything else is named as an
                // ECN. A set ExtensionDate adds "_Extension", so 102020 becomes
                // TECN_102020_Extension.zip.
                if (ecn.IsTECN)
                {
                    //eg. TECN_102020
                    if (ecn.ExtensionDate != null)
                        zipFileName = TECN_PREFIX + ecn.ECNNumber.ToString() + "_Extension.zip";
                    else
                        zipFileName = TECN_PREFIX + ecn.ECNNumber.ToString() + ".zip";
                    zipFilePath = Functions.GetAttachmentFolder() + "\\ECNZipped\\" + zipFileName;
                }
                else if (ecn.IsEmergencyTECN)
                {
                    //eg. ETECN_102020.zip
                    zipFileName = ETECN_PREFIX + ecn.ECNNumber.ToString() + ".zip";
                    zipFilePath = Functions.GetAttachmentFolder() + "\\E-TECNZipped\\" + zipFileName;
                }
                else
                {
                    //eg. ECN_102020.zip
                    zipFileName = ECN_PREFIX + ecn.ECNNumber.ToString() + ".zip";
                    zipFilePath = Functions.GetAttachmentFolder() + "\\ECNZipped\\" + zipFileName;
                }
                Fab2ApprovalSystem.Misc.Zipper zipper = new Fab2ApprovalSystem.Misc.Zipper();
                zipper.CreateZip(zipFilePath, ecnDirPath);
            }
            catch (Exception ex)
            {
                // Zip failures are logged with a type label chosen from the flags, and reported by
                // returning false; PostApproval turns that into an exception.
                EventLogDMO.Add(new WinEventLog { IssueID = ecn.ECNNumber, UserID = User.Identity.Name, DocumentType = ecn.IsECN ? "ECN" : (ecn.IsEmergencyTECN ? "E-TECN" : "TECN"), OperationType = "Error", Comments = ex.Message });
                return false;
            }

            return true;
        }



        public void AddEECNApproval(int ecnNumber, byte step, string engUserIDs, string OpUserIDs)
        {
            // The step argument is replaced, so emergency approvers are always added at step 1.
            step = 1;
            string to = "";
            string addedEmails = "";
            try
            {                
                // Engineering and operations user ID lists go to the workflow separately, and the
                // added addresses come back '~'-joined.
                addedEmails = wfDMO.AddEECNApproval(ecnNumber, step, (int)GlobalVars.DocumentType.EECN, engUserIDs, OpUserIDs);
            }
            catch (Exception ex)
            {
                string x = "";
                try
                {
                    x = ex.InnerException.ToString();
                }
                catch
                {
                    x = ex.Message;
                }
                string e = (ex.Message.ToString().Trim().Length > 500) ? "Issue=" + ecnNumber.ToString() + " Step:" + step + "  Userid:" + engUserIDs + " - " + OpUserIDs + " - " + ex.Message.ToString().Substring(0, 250) : ex.Message.ToString();
                Functions.WriteEvent(User.Identity.Name + "\r\n AddEECNApproval\r\n" + x, System.Diagnostics.EventLogEntryType.Error);
                EventLogDMO.Add(new WinEventLog { IssueID = ecnNumber, UserID = User.Identity.Name, DocumentType = "E-TECN ", OperationType = "Error", Comments = "AddEECNApproval - " + e });
                throw new Exception(ex.Message);
            }

            // Notify the person that he/she has been assigned to review/approve a document
            ECN ecn = ecnDMO.GetECN(ecnNumber);
            string templateFileName = "ECNAssigned.txt";
            string subject = "E-TECN Assignment";
            string s = "E-TECN";

            // Empty pieces from the split are skipped, as in AddAdditionalApproval. Each remaining
            // address gets its own email.
            foreach (string sendTo in addedEmails.Split('~'))
            {
                if (sendTo.Length > 0)
                {
                    subject = "E-TECN Assignment notice for Number " + ecn.ECNNumber + ", - " + ecn.Title;
                    EmailNotification msg = new EmailNotification(subject, ConfigurationManager.AppSettings["EmailTemplatesPath"]);
                    string[] replaceTokens = { ecnNumber.ToString(), ecnNumber.ToString(), GlobalVars.hostURL, "E-TECN" };
                    string fromEmail = GlobalVars.SENDER_EMAIL;
                    msg.SendNotificationEmail(templateFileName, fromEmail, s, sendTo, null, subject, replaceTokens);
                    to += sendTo + ",";
                }
            }
            try
            {
                EventLogDMO.Add(new WinEventLog { IssueID = ecnNumber, UserID = User.Identity.Name, DocumentType = "E-TECN", OperationType = "Email", Comments = "Additonal Approver: " + to });
            }
            catch
            {
            }

        }



        // Below method will save the changes of worker and approver sections after they submit them
        public void SaveAfterSubmitByApprover(int ecnNumber, string implementationDetails)
        {
            try
            {
                // Saves only the implementation details field of a submitted document.
                ecnDMO.SaveAfterSubmitByApprover(ecnNumber, implementationDetails);
            }
            catch (Exception ex)
            {
                string x = "";
                try
                {
                    x = ex.InnerException.ToString();
                }
                catch
                {
                    x = ex.Message;
                }
                string e = (ex.Message.ToString().Trim().Length > 500) ? "Issue=" + ecnNumber.ToString() + " - " + ex.Message.ToString().Substring(0, 250) : ex.Message.ToString();
                Functions.WriteEvent(User.Identity.Name + "\r\n SaveAfterSubmitByApprover\r\n" + ecnNumber.ToString() + "\r\n" + x, System.Diagnostics.EventLogEntryType.Error);
                EventLogDMO.Add(new WinEventLog { IssueID = ecnNumber, UserID = User.Identity.Name, DocumentType = "E-TECN ", OperationType = "Error", Comments = "SaveAfterSubmitByApprover - " + e });
                throw new Exception(ex.Message);
            }
        }


        // Delete the Document
        public void DeleteDocument(int ecnNumber, string ecnTypeString)
        {
            try
            {
                // Deletion is recorded against the session user together with the type text.
                // Failures are logged with an empty document type and rethrown.
                ecnDMO.DeleteDocument(ecnNumber, ((int)Session["UserID"]), ecnTypeString);
            }
            catch (Exception ex)
            {
                string x = "";
                try
                {
                    x = ex.InnerException.ToString();
                }
                catch
                {
                    x = ex.Message;
                }
                string e = (ex.Message.ToString().Trim().Length > 500) ? "Issue=" + ecnNumber.ToString() + " - " + ex.Message.ToString().Substring(0, 250) : ex.Message.ToString();
                Functions.WriteEvent(User.Identity.Name + "\r\n DeleteDocument\r\n" + ecnNumber.ToString() + "\r\n" + x, System.Diagnostics.EventLogEntryType.Error);
                EventLogDMO.Add(new WinEventLog { IssueID = ecnNumber, UserID = User.Identity.Name, DocumentType = "", OperationType = "Error", Comments = "DeleteDocument - " + e });
                throw new Exception(ex.Message);
            }

        }

        public ActionResult ReSubmitDocument(int ecnNumber, int documentType, string ecnTypeString
            , string oldECNTypeString, string descriptionOfChange, string reasonForChange, string categoryId="")
        {
            ECN ecn = new ECN();
            int updatePermission = 1;
            int newEcnNumber = 0;
            int parsedCategoryId = 0;
            // TryParse leaves 0 for an empty or non-numeric categoryId, so "12" gives 12 and ""
            // gives 0.
            int.TryParse(categoryId, out parsedCategoryId);

            try
            {
                // The resubmission creates a new document and returns its number through
                // newEcnNumber. The original number is kept for copying and logging.
                ecnDMO.ReSubmitDocument(ecnNumber, (int)Session["UserID"], documentType, out updatePermission,
                    descriptionOfChange, reasonForChange, ecnTypeString, out newEcnNumber, parsedCategoryId);
                if (updatePermission == 0)
                    return Content("ITAR");

                // Copy Attachments
                Functions.CopyAttachments(ecnNumber, newEcnNumber);

                // Now log these changes
                try
                {
                    ecn = ecnDMO.GetECN(ecnNumber);                    
                    // The type change is logged on the old number. A failure here is logged and
                    // swallowed, so the redirect to the new document still happens.
                    ApprovalLogDMO.Add(new ApprovalLog
                    {
                        IssueID = ecnNumber,
                        DocumentTypeID = documentType,
                        OperationType = "Changed From " + oldECNTypeString + " To " + ecnTypeString,
                        UserID = ((int)Session["UserID"]),
                        OperationLog = "Changed the Document Type"
                    });
                }
                catch (Exception ex)
                {
                    string x = "";
                    try
                    {
                        x = ex.InnerException.ToString();
                    }
                    catch
                    {
                        x = ex.Message;
                    }
                    string e = (ex.Message.ToString().Trim().Length > 500) ? "Issue=" + ecnNumber.ToString() + ex.Message.ToString().Substring(0, 250) : ex.Message.ToString();
                    Functions.WriteEvent(User.Identity.Name + "\r\n ReSubmitDocument (ApprovalLogDMO)\r\n" + x, System.Diagnostics.EventLogEntryType.Error);
                    EventLogDMO.Add(new WinEventLog { IssueID = ecnNumber, UserID = User.Identity.Name, DocumentType = ecnTypeString, OperationType = "Error", Comments = "ReSubmitDocument (ApprovalLogDMO)" + e });
                }

                try
                {
                    // A second record of the old and new type text, written independently of the
                    // approval log so either can fail alone.
                    ECNTypeChangeLogDMO.Add(new ECNTypeChangeLog
                    {
                        ECNNumber = ecnNumber,
                        UserID = ((int)Session["UserID"]),
                        ECNTypeFrom = oldECNTypeString,
                        ECNTypeTo = ecnTypeString
                    });
                }
                catch (Exception ex)
                {
                    string x = "";
                    try
                    {
                        x = ex.InnerException.ToString();
                    }
                    catch
                    {
                        x = ex.Message;
                    }
                    string e = (ex.Message.ToString().Trim().Length > 500) ? "Issue=" + ecnNumber.ToString() + ex.Message.ToString().Substring(0, 250) : ex.Message.ToString();
                    Functions.WriteEvent(User.Identity.Name + "\r\n ReSubmitDocument (ECNTypeChangeLogDMO)\r\n" + ecnNumber.ToString() + "\r\n" + x, System.Diagnostics.EventLogEntryType.Error);
                    EventLogDMO.Add(new WinEventLog { IssueID = ecnNumber, UserID = User.Identity.Name, DocumentType = ecnTypeString, OperationType = "Error", Comments = "ReSubmitDocument (ECNTypeChangeLogDMO)" + e });

                }

                if (Request.IsAjaxRequest())
                {
                    // The client receives the new number after a '~', for example
                    // "Redirect~400011", and splits on it to navigate.
                    return Content("Redirect~" + newEcnNumber);
                }
                else
                {
                    return Content("Invalid");
                }
            }
            catch (Exception ex)
            {
                string x = "";
                try
                {
                    x = ex.InnerException.ToString();
                }
                catch
                {
                    x = ex.Message;
                }
                string e = (ex.Message.ToString().Trim().Length > 500) ? "Issue=" + ecnNumber.ToString() + ex.Message.ToString().Substring(0, 250) : ex.Message.ToString();
                Functions.WriteEvent(User.Identity.Name + "\r\n SubmitDocument\r\n" + ecnNumber.ToString() + "\r\n" + x, System.Diagnostics.EventLogEntryType.Error);
                EventLogDMO.Add(new WinEventLog { IssueID = ecnNumber, UserID = User.Identity.Name, DocumentType = "ECN", OperationType = "Error", Comments = "Re-SubmitDocument - " + e });
                throw new Exception(ex.Message);
            }


        }


        public ActionResult PCRBExists(int pcrb)
        {
            // bool.ToString produces "True" or "False" as the response body.
            return Content(ecnDMO.PCRBExists(pcrb).ToString());
        }

        //submit a document for cancellation
        public ActionResult CancelDocument(int ecnNumber, byte currentStep, int documentType, string ecnTypeString)
        {
            bool isFinalApproval = false;
            
            // Cancellation is always submitted starting at step 1, whatever currentStep says. The
            // submit call runs outside any try block, so its exceptions are not logged here.
            int toSubmit = ecnDMO.SubmitForCancellation(ecnNumber, 1, (int)Session["UserID"], documentType, ecnTypeString, (int)GlobalVars.TECNExpirationCancellation.Cancellation);

            // Like SubmitDocument: a positive result notifies approvers, otherwise the
            // cancellation is approved directly. ApproveCancellation returns true only when it
            // reached the final stage.
            if (toSubmit > 0)
                NotifyApproversForCancellation(ecnNumber, currentStep, documentType, ecnTypeString); //Notifies the first set of people
            else
                isFinalApproval = ApproveCancellation(ecnNumber, currentStep, "", documentType, ecnTypeString);

            // When cancellation is not yet final, the PDF and zip are built and the notice is sent
            // now. NotifyTECNCancellation then picks the "initiated" subject while no approval
            // date exists.
            if (isFinalApproval == false)
            {
                try
                {
                    // Generate TECN PDF/Zip so that approvers can view it in email
                    isFinalApproval = true;
                    ECNPdf ecnPdf;
                    GenerateECNPdf(ecnNumber, out ecnPdf);
                    string ecnDirPath = Functions.GetAttachmentFolder() + "ECN\\" + ecnNumber.ToString() + "\\";
                    string zipFilePath = "";                    
                    string zipFileName = TECN_PREFIX + ecnNumber.ToString() + ".zip";
                    // Cancellation zips go to their own folder under the TECN_ name, separate from
                    // the approval zip that CreateZip builds.
                    zipFilePath = Functions.GetAttachmentFolder() + "\\TECNCancelledZipped\\" + zipFileName;                    
                    Fab2ApprovalSystem.Misc.Zipper zipper = new Fab2ApprovalSystem.Misc.Zipper();
                    zipper.CreateZip(zipFilePath, ecnDirPath);
                    NotifyTECNCancellation(ecnNumber, zipFilePath);
                }
                catch (Exception ex)
                {                    
                    EventLogDMO.Add(new WinEventLog { IssueID = ecnNumber, UserID = User.Identity.Name, DocumentType = "TECN", OperationType = "Error", Comments = ex.Message });
                }
            }                        

            if (Request.IsAjaxRequest())
            {
                return Content("Redirect"); 
            }
            else
            {
                return Content("Invalid");  
            }
        }


        public bool ApproveCancellation(int ecnNumber, byte currentStep, string comments, int documentType,string ecnTypeString)
        {
            bool isFinalApproval = false;
            bool approved = false;

            approved = ecnDMO.ECNApproveCancelled_ExpiredDocument(ecnNumber, currentStep, comments,
                out isFinalApproval, (int)Session["UserID"], documentType);

            // Unlike Approve, the later steps are approved under the session user's ID, and each
            // step's approvers are emailed with the cancellation template.
            while (approved && isFinalApproval == false)  //approvedd and not final meaning can approve on behalf next level so approve automaticalyy
            {
                currentStep++;
                approved = ecnDMO.ECNApproveCancelled_ExpiredDocument(ecnNumber, currentStep, comments, 
                    out isFinalApproval, (int)Session["UserID"], documentType);
                NotifyApproversForCancellation(ecnNumber, currentStep, documentType, ecnTypeString); //Notifies subsequent set of people, upon auto-approval
            }

            bool isFinalCancellation = false;
            if (approved && isFinalApproval) //both approved and final meaning its the final stage of approval   
            {
                try
                {
                    // Generate TECN PDF/Zip so that Read-Only can view it in email                    
                    isFinalCancellation = true;
                    ECNPdf ecnPdf;
                    GenerateECNPdf(ecnNumber, out ecnPdf);
                    string ecnDirPath = Functions.GetAttachmentFolder() + "ECN\\" + ecnNumber.ToString() + "\\";
                    string zipFilePath = "";
                    string zipFileName = TECN_PREFIX + ecnNumber.ToString() + ".zip";
                    zipFilePath = Functions.GetAttachmentFolder() + "\\TECNCancelledZipped\\" + zipFileName;
                    Fab2ApprovalSystem.Misc.Zipper zipper = new Fab2ApprovalSystem.Misc.Zipper();
                    zipper.CreateZip(zipFilePath, ecnDirPath);
                    NotifyTECNCancellation(ecnNumber, zipFilePath);
                }
                catch (Exception ex)
                {                    
                    EventLogDMO.Add(new WinEventLog { IssueID = ecnNumber, UserID = User.Identity.Name, DocumentType = "TECN", OperationType = "Error", Comments = ex.Message });
                }
            }

            return isFinalCancellation;
        }

        public void ApproveExpiration(int ecnNumber, byte currentStep, string comments, int documentType, string ecnTypeString)
        {
            bool isFinalApproval = false;
            bool approved = false;

            approved = ecnDMO.ECNApproveCancelled_ExpiredDocument(ecnNumber, currentStep, comments, out isFinalApproval,
                (int)Session["UserID"], documentType);

            // Same loop as ApproveCancellation, but the expiration template is used for the
            // notices.
            while (approved && isFinalApproval == false)  //approvedd and not final meaning can approve on behalf next level so approve automaticalyy
            {
                currentStep++;
                approved = ecnDMO.ECNApproveCancelled_ExpiredDocument(ecnNumber, currentStep, comments, out isFinalApproval,
                (int)Session["UserID"], documentType);
                NotifyApproversForExpiration(ecnNumber, currentStep, documentType, ecnTypeString); //Notifies subsequent set of people, upon auto-approval
            }

            if (approved && isFinalApproval) //both approved and final meaning its the final stage of approval   
            {
                try
                {
                    // Generate TECN PDF/Zip so that Read-Only can view it in email                    
                    ECNPdf ecnPdf;
                    GenerateECNPdf(ecnNumber, out ecnPdf);
                    string ecnDirPath = Functions.GetAttachmentFolder() + "ECN\\" + ecnNumber.ToString() + "\\";
                    string zipFilePath = "";
                    string zipFileName = TECN_PREFIX + ecnNumber.ToString() + ".zip";
                    // Expiration zips go to a separate folder. The method returns nothing, so
                    // callers cannot tell whether the final stage was reached.
                    zipFilePath = Functions.GetAttachmentFolder() + "\\TECNExpiredZipped\\" + zipFileName;
                    Fab2ApprovalSystem.Misc.Zipper zipper = new Fab2ApprovalSystem.Misc.Zipper();
                    zipper.CreateZip(zipFilePath, ecnDirPath);
                    NotifyTECNExpiration(ecnNumber, zipFilePath);
                }
                catch (Exception ex)
                {                    
                    EventLogDMO.Add(new WinEventLog { IssueID = ecnNumber, UserID = User.Identity.Name, DocumentType = "TECN", OperationType = "Error", Comments = ex.Message });
                }
            }
        }


        public void CheckCanSubmit(int ecnNumber)
        {
            // The result is reported through an exception: when CanSubmitECN returns true, the
            // call fails with "Cannot Submit"; otherwise it returns normally.
            if (ecnDMO.CanSubmitECN(ecnNumber) == true)
                throw new Exception("Cannot Submit");
        }

        public void ReleaseLockOnDocument(int issueID)
        {
            try
            {
                // If the normal release throws, the failure is written to the event log, any error
                // in that logging is ignored, and the release is retried with -1 in place of the
                // user ID. An exception from the retry propagates.
                ecnDMO.ReleaseLockOnDocument((int)Session["UserID"], issueID);
            }
            catch(Exception ex)
            {
                try
                {
                    Fab2ApprovalSystem.Misc.Functions.WriteEvent(User.Identity.Name + "\r\n ReleaseLockOnDocument ECN\r\n" + issueID.ToString() + "\r\n" + ex.Message, System.Diagnostics.EventLogEntryType.Error);
                }
                catch
                {
                    // just ignore
                }

                ecnDMO.ReleaseLockOnDocument(-1, issueID);
            }
            
        }

        public FileResult DownloadFile(string attachmentID, string ecnNumber)
        {
            // The stored file name is looked up by attachment ID and joined to the document's
            // folder. If the name is rooted, Path.Combine returns it unchanged, and only the
            // folder check below can reject it.
            string filename = ecnDMO.GetFileName(attachmentID);            
            string filePath = Path.Combine(Functions.GetAttachmentFolder() + ("ECN\\" + ecnNumber.ToString()), filename);
            string attachmentDir = Functions.GetAttachmentFolder();
            // Paths that resolve outside the attachment root get 403. A path inside it whose file
            // does not exist returns null instead of a file.
            if (!IsUnderFolder(filePath, attachmentDir))
                throw new HttpException(403, "Forbidden");
            if (!System.IO.File.Exists(filePath))
                return null;
            return File(filePath, "application/octet-stream", filename);
        }

        private static bool IsUnderFolder(string path, string folder)
        {
            // GetFullPath resolves ".." segments before comparing. Adding the separator stops
            // "C:\Att" from matching "C:\Attic\x". An empty folder becomes the current directory.
            string root = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            // The comparison ignores case, so "C:\ATT\a" counts as inside "C:\att".
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        private bool IsITAR(ECN ecn)
        {
            // True only when IsRH is true and IsAU, IsIndustrial and IsMA are all false. When
            // true, the notification methods above send their emails without attachments.
            if (ecn.IsRH == true && ecn.IsAU == false && ecn.IsIndustrial == false && ecn.IsMA == false)
                return true;

            return false;
        }

    }
}
