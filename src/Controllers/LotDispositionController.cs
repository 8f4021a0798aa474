/*
 * Serves the pages and Ajax endpoints for lot disposition documents: creating one, managing its
 * lots and attachments, recording per-lot scrap and release states, and moving it through an
 * approval workflow with email notices. Actions read the user from Session["UserID"] and, where
 * rights matter, Session["IsAdmin"], and hand storage to the shared ldDMO and wfDMO fields or the
 * static MiscDMO and EventLogDMO. Create redirects to Edit, which routes by close date, step,
 * approver role and record lock to the edit view, EditStep or ReadOnly. Most actions log failures
 * to the Windows event log and an EventLogDMO row, then rethrow or show the Error view.
 */
using Fab2ApprovalSystem.Misc;
using Fab2ApprovalSystem.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Hosting;
using System.Web.Mvc;
using System.Configuration;
using System.IO;
using System.Net.NetworkInformation;
using System.Data;
using System.DirectoryServices.AccountManagement;
using System.Diagnostics;
using Kendo.Mvc.Extensions;
using Kendo.Mvc.UI;
using System.Web.UI;
using System.Web.Configuration;
using Excel;
using Fab2ApprovalSystem.DMO;
using Fab2ApprovalSystem.ViewModels;

namespace Fab2ApprovalSystem.Controllers
{
    /// <summary>
    /// Every action requires an authenticated user, responses are not cached (NoStore with zero
    /// duration), and SessionExpireFilter runs as a filter on each action; the actions still cast
    /// Session["UserID"] and Session["IsAdmin"] directly, so they rely on those entries being
    /// present.
    /// </summary>
    [Authorize]
    [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
    [Fab2ApprovalSystem.Misc.SessionExpireFilter]
    public class LotDispositionController : Controller
    {

        // GET: /LotDisposition/Create

        Fab2ApprovalSystem.DMO.LotDispositionDMO ldDMO = new Fab2ApprovalSystem.DMO.LotDispositionDMO();
        /// <summary>
        /// Both data-access objects are created with the controller instance, and since MVC builds
        /// a controller per request, each request works with its own pair; wfDMO carries the
        /// approve, reject, re-assign and additional-approver calls.
        /// </summary>
        Fab2ApprovalSystem.DMO.WorkflowDMO wfDMO = new Fab2ApprovalSystem.DMO.WorkflowDMO();
        /// <summary>
        /// Creates an empty document owned by the current user and opens it for editing. The insert
        /// must run first because the redirect to Edit uses lotDispo.IssueID as it stands after
        /// InsertLotDisposition returns.
        /// </summary>
        public ActionResult Create()
        {
            LotDisposition lotDispo = new LotDisposition();
            try
            {
                // The cast throws if Session["UserID"] is absent; that exception lands in the
                // catch below and the Error view is shown.
                lotDispo.OriginatorID = (int)Session["UserID"];

                ldDMO.InsertLotDisposition(lotDispo);

                

                return RedirectToAction("Edit", new { issueID = lotDispo.IssueID.ToString() });
            }
            catch (Exception ex)
            {
                // Error path shared, with small variations, by most actions here: message prefers
                // the full inner-exception text for the Windows event log, and when InnerException
                // is null its ToString call throws a NullReferenceException that the inner catch
                // turns into a fallback to ex.Message.
                string message = "";
                try
                {
                    message = ex.InnerException.ToString();
                }
                catch
                {
                    message = ex.Message;
                }
                // Keeps the database comment short: a message whose trimmed length is over 500 is
                // cut to its first 250 characters, so a 600-character message stores 250
                // characters and a 400-character one is stored whole.
                string eventDescription = ex.Message.ToString().Trim().Length > 500 ? ex.Message.ToString().Substring(0, 250) : ex.Message.ToString();

                // Two records are written: the Windows event log entry gets the user name, an
                // operation label and the detailed message, while the EventLogDMO row gets the
                // shortened text tied to the issue.
                Functions.WriteEvent(User.Identity.Name + "\r\n" + "Creat Lot Disposition" + "\r\n" + message, EventLogEntryType.Error);
                EventLogDMO.Add(new WinEventLog { IssueID=lotDispo.IssueID, UserID = User.Identity.Name, DocumentType = "Lot Disposition", OperationType = "Error", Comments = eventDescription });
                // Create ends in the shared Error view instead of rethrowing, unlike the Ajax
                // actions below.
                return View("Error");
            }
        }

        /// <summary>
        /// Ajax endpoint that inserts one posted lot and echoes it back as JSON. The form posts the
        /// status option as the flat LotStatusOptionID and LotStatusOptionName fields, while the
        /// nested LotStatusOption object is what gets filled here, so the two values are copied
        /// across before InsertLot runs.
        /// </summary>
        public JsonResult AddLot(Lot lot)
        {
            try
            {
                lot.LotStatusOption.LotStatusOptionID = lot.LotStatusOptionID;
                lot.LotStatusOption.LotStatusOption = lot.LotStatusOptionName;
                
                // Passes false as InsertLot's second argument, whereas AddLots and ExcelLotOpen
                // pass true.
                ldDMO.InsertLot(lot, false);

            }
            catch (Exception ex)
            {
                string message = "";
                try
                {
                    message = ex.InnerException.ToString();
                }
                catch
                {
                    message = ex.Message;
                }
                // Over-long messages get an "IssueID=" prefix before the 250-character excerpt so
                // the shortened text still names the document.
                string eventDescription = ex.Message.ToString().Trim().Length > 500 ? "IssueID=" + lot.IssueID.ToString() + "  " + ex.Message.ToString().Substring(0, 250) : ex.Message.ToString();

                Functions.WriteEvent(User.Identity.Name + "\r\n" + " Add Lot Disposition" + "\r\n" + message, EventLogEntryType.Error);
                EventLogDMO.Add(new WinEventLog { IssueID=lot.IssueID, UserID = User.Identity.Name, DocumentType = "Lot Disposition", OperationType = "Error", Comments = eventDescription });

                // Rethrows as a plain Exception carrying only the message, so the Ajax caller
                // receives an error response; the inner exception and original stack trace are not
                // carried over.
                throw new Exception(ex.Message);
            }
            
            // Returns the lot object as it stands after InsertLot, so any values the DMO set on it
            // reach the client.
            return Json(lot, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Adds several lots at once from a '~'-separated string, each starting in the QDB status
        /// option, and reports those for which InsertLot set OpenIssueWithExistingLots to a
        /// non-zero value. For input "A~B" where only B gets 17, the result has LotList "B~" and
        /// IssuesList "17~"; both lists are appended in the same step, so their entries stay
        /// aligned by position.
        /// </summary>
        public JsonResult AddLots(string lotNumbers, int issueID)
        {
            IssueWithExistingLotsViewModel openIssueWithExistingLotsViewModel = new IssueWithExistingLotsViewModel();

            try
            {
                
                // An empty string adds nothing and returns the empty view model; lotNumbers must
                // not be null, since Length is read before any other check.
                if (lotNumbers.Length > 0)
                {
                    // Consecutive or trailing '~' characters produce empty entries, and each one
                    // is passed to InsertLot as a lot with an empty number.
                    string[] lots = lotNumbers.Split(Convert.ToChar("~"));

                    foreach (string lot in lots)
                    {
                        Lot lotToAdd = new Lot();
                        lotToAdd.LotNumber = lot;
                        lotToAdd.IssueID = issueID;
                        lotToAdd.LotStatusOption.LotStatusOptionID = (int)Fab2ApprovalSystem.Constants.LotStatusOptions.QDB;
                       
                        // The check below reads OpenIssueWithExistingLots from lotToAdd after this
                        // call, so it sees whatever InsertLot left there.
                        ldDMO.InsertLot(lotToAdd, true);

                        if (lotToAdd.OpenIssueWithExistingLots != 0)
                        {
                            openIssueWithExistingLotsViewModel.LotList = openIssueWithExistingLotsViewModel.LotList + lotToAdd.LotNumber + Convert.ToChar("~").ToString();
                            openIssueWithExistingLotsViewModel.IssuesList = openIssueWithExistingLotsViewModel.IssuesList + lotToAdd.OpenIssueWithExistingLots.ToString() + Convert.ToChar("~").ToString();
                        }

                    } // foreach
                     
                } 
            }
            catch (Exception ex)
            {
                string message = "";
                try
                {
                    message = ex.InnerException.ToString();
                }
                catch
                {
                    message = ex.Message;
                }

                string eventDescription = ex.Message.ToString().Trim().Length > 500 ? "IssueID=" + issueID.ToString() + "  " + ex.Message.ToString().Substring(0, 250) : ex.Message.ToString();

                Functions.WriteEvent(User.Identity.Name + "\r\n" + " AddLots Disposition" + "\r\n" + message, EventLogEntryType.Error);
                // Unlike the other handlers, this EventLogDMO row sets no IssueID; the issue
                // appears only in the prefix of an over-long message.
                EventLogDMO.Add(new WinEventLog { UserID = User.Identity.Name, DocumentType = "Lot Disposition", OperationType = "Error", Comments = eventDescription });

                throw new Exception(ex.Message);
            }
            return Json(openIssueWithExistingLotsViewModel, JsonRequestBehavior.AllowGet);
        }

        // GET: /LotDisposition/Edit/5

        public ActionResult Edit(int issueID)
        {
            // Decides whether the current user may edit the document and where to send them.
            // isITAR starts at 1 and is overwritten by GetLotDispositionItemForRead; a 0 yields
            // the UnAuthorizedAccess view. Closed documents go to ReadOnly, step 1 opens here for
            // an approver, admin or originator holding the record lock, later steps go to
            // EditStep, and everyone else is redirected to ReadOnly.
            int isITAR = 1;
            try
            {
                LotDisposition lotDispo = ldDMO.GetLotDispositionItemForRead(issueID, out isITAR, (int)Session["UserID"]);

                if (isITAR == 0)
                {
                    return View("UnAuthorizedAccess");
                }

                // Any close date makes the document read-only whatever its step or the user's
                // role.
                if (lotDispo.CloseDate != null)
                {
                    return RedirectToAction("ReadOnly", new { issueID = issueID });
                }
                

                // Step 1: the step's pending approvers are searched for the current user, and the
                // result is stored in ViewBag.IsApprover as the string "true" or "false", which
                // the later tests compare as a string.
                if (lotDispo.CurrentStep == 1)
                {
                    ApproversListViewModel approver = MiscDMO.GetPendingApproversListByDocument(issueID, lotDispo.CurrentStep, (int)Fab2ApprovalSystem.Constants.WorkflowType.LotDisposition).Find(al => al.UserID == (int)Session["UserID"]);

                    if(approver == null)
                    {
                        ViewBag.IsApprover = "false";
                    }
                    else
                    {
                        ViewBag.IsApprover = "true";
                    }
                    

                    // Users who are neither a pending approver, an admin nor the originator are
                    // sent to ReadOnly here.
                    if ((approver == null) && !(bool)Session["IsAdmin"]  && ((int)Session["UserID"]) != lotDispo.OriginatorID)
                    {
                        return RedirectToAction("ReadOnly", new { issueID = issueID });
                    }
                    
                    if (ViewBag.IsApprover == "true" || (bool)Session["IsAdmin"] || ((int)Session["UserID"]) == lotDispo.OriginatorID)
                    {
                        // Reloads with GetLotDispositionItem instead of the read-only loader; the
                        // edit view is shown only when the returned record is locked and
                        // RecordLockedBy is the current user, otherwise the user gets ReadOnly.
                        lotDispo = ldDMO.GetLotDispositionItem(issueID, out isITAR, (int)Session["UserID"]);

                        if (lotDispo.RecordLockIndicator && (lotDispo.RecordLockedBy == (int)Session["UserID"]))
                        {
                            // The edit view's drop-downs need the status options in ViewData and
                            // the user, department and responsibility lists in ViewBag; the
                            // responsibility-issue list is filtered by the document's current
                            // ResponsibilityID.
                            PopulateLotStatusOptions();
                            ViewBag.OriginatorList = ldDMO.GetUserList();
                            ViewBag.deps = ldDMO.GetDepartments();
                            ViewBag.ResponsibilityList = ldDMO.GetResponsibilityList();
                            ViewBag.ResponsibilityIssueList = ldDMO.GetResponsibilityIssueList(lotDispo.ResponsibilityID);


                            return View(lotDispo);
                        }
                        else
                        {
                            return RedirectToAction("ReadOnly", new { issueID = issueID });
                        }
                    }
                    else
                    {
                        return RedirectToAction("ReadOnly", new { issueID = issueID });
                    }
                }
                else if (lotDispo.CurrentStep > 1)
                {

                    // Later steps apply the same approver, admin or originator test but hand the
                    // user to EditStep. EditStep then admits only approvers and admins, so an
                    // originator who is neither ends up at ReadOnly from there.
                    ApproversListViewModel approver = MiscDMO.GetPendingApproversListByDocument(issueID, lotDispo.CurrentStep, (int)Fab2ApprovalSystem.Constants.WorkflowType.LotDisposition).Find(al => al.UserID == (int)Session["UserID"]);

                    if (approver == null)
                    {
                        ViewBag.IsApprover = "false";
                    }
                    else
                    {
                        ViewBag.IsApprover = "true";
                    }


                    if (approver == null && !(bool)Session["IsAdmin"] && ((int)Session["UserID"]) != lotDispo.OriginatorID)
                    {
                        return RedirectToAction("ReadOnly", new { issueID = issueID });
                    }

                    if (ViewBag.IsApprover == "true" || (bool)Session["IsAdmin"] || ((int)Session["UserID"]) == lotDispo.OriginatorID)
                    {
                        return RedirectToAction("EditStep", new { issueID = issueID });
                    }
                    else
                    {
                        return RedirectToAction("ReadOnly", new { issueID = issueID });
                    }
                }
                else
                {
                    // This branch covers a CurrentStep of 0 or below. ViewBag.IsApprover is not
                    // set on this path, so the "false" comparison does not match and only the lock
                    // test decides: a record locked by another user goes to ReadOnly, otherwise
                    // the edit view opens.
                    if ((lotDispo.RecordLockIndicator && lotDispo.RecordLockedBy != (int)Session["UserID"]) || ViewBag.IsApprover == "false")
                    {
                        return RedirectToAction("ReadOnly", new { issueID = issueID });
                    }

                    lotDispo = ldDMO.GetLotDispositionItem(issueID, out isITAR, (int)Session["UserID"]);

                    PopulateLotStatusOptions();
                    ViewBag.OriginatorList = ldDMO.GetUserList();
                    ViewBag.deps = ldDMO.GetDepartments();
                    ViewBag.ResponsibilityList = ldDMO.GetResponsibilityList();
                    ViewBag.ResponsibilityIssueList = ldDMO.GetResponsibilityIssueList(lotDispo.ResponsibilityID);

                    return View(lotDispo);
                }

                
            }
            catch (Exception ex)
            {
                string message = "";
                try
                {
                    message = ex.InnerException.ToString();
                }
                catch
                {
                    message = ex.Message;
                }
                // No issue prefix is added here because IssueID is recorded in its own column of
                // the EventLogDMO row.
                string eventDescription = ex.Message.ToString().Trim().Length > 500 ? ex.Message.ToString().Substring(0, 250) : ex.Message.ToString();

                Functions.WriteEvent(User.Identity.Name + "\r\n" + "Edit Lot Disposition" + "\r\n" + message, EventLogEntryType.Error);
                EventLogDMO.Add(new WinEventLog { IssueID=issueID, UserID = User.Identity.Name, DocumentType = "Lot Disposition", OperationType = "Error", Comments = eventDescription });
                return View("Error");
            }
        }

        // POST: /LotDisposition/Edit/5

        [HttpPost]
        public void Edit(LotDisposition lotDispo)
        {
            // Ajax save of the whole posted document; the method returns nothing, so success shows
            // only as the absence of an error response. Failures are logged with the issue ID and
            // rethrown as a new Exception with the same message.
            try
            {
                ldDMO.UpdateLotDisposition(lotDispo);
               
            }
            catch (Exception ex)
            {
                string message = "";
                try
                {
                    message = ex.InnerException.ToString();
                }
                catch
                {
                    message = ex.Message;
                }

                string eventDescription = ex.Message.ToString().Trim().Length > 500 ? "IssueID=" + lotDispo.IssueID.ToString() + "  " + ex.Message.ToString().Substring(0, 250) : ex.Message.ToString();

                Functions.WriteEvent(User.Identity.Name + "\r\n" + " UpdatEdit Disposition" + "\r\n" + message, EventLogEntryType.Error);
                EventLogDMO.Add(new WinEventLog { IssueID=lotDispo.IssueID, UserID = User.Identity.Name, DocumentType = "Lot Disposition", OperationType = "Error", Comments = eventDescription });

                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Loads through GetLotDispositionItemForRead and fills the same drop-down data as the edit
        /// view; unlike Edit it applies no role or lock test before rendering.
        /// </summary>
        public ActionResult ReadOnly(int issueID)
        {
            int isITAR = 1;
            try
            {
                LotDisposition lotDispo = ldDMO.GetLotDispositionItemForRead(issueID, out isITAR, (int)Session["UserID"]);
                PopulateLotStatusOptions();
                ViewBag.OriginatorList = ldDMO.GetUserList();
                ViewBag.deps = ldDMO.GetDepartments();
                ViewBag.ResponsibilityList = ldDMO.GetResponsibilityList();
                ViewBag.ResponsibilityIssueList = ldDMO.GetResponsibilityIssueList(lotDispo.ResponsibilityID);
                return View(lotDispo);
            }
            catch (Exception ex)
            {
                string message = "";
                try
                {
                    message = ex.InnerException.ToString();
                }
                catch
                {
                    message = ex.Message;
                }
                string eventDescription = ex.Message.ToString().Trim().Length > 500 ? "IssueID=" + issueID.ToString() + "  " + ex.Message.ToString().Substring(0, 250) : ex.Message.ToString();

                Functions.WriteEvent(User.Identity.Name + "\r\n" + " ReadOnly Disposition" + "\r\n" + message, EventLogEntryType.Error);
                EventLogDMO.Add(new WinEventLog { IssueID=issueID, UserID = User.Identity.Name, DocumentType = "Lot Disposition", OperationType = "Error", Comments = eventDescription });
                // Errors are rethrown rather than turned into the Error view that Edit and Create
                // show.
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Edit page for documents past step 1, reached by redirect from Edit. Only a pending
        /// approver of the current step or an admin gets in, and then only if the record reloaded
        /// by GetLotDispositionItem is locked by this user; everyone else is redirected to
        /// ReadOnly.
        /// </summary>
        public ActionResult EditStep(int issueID)
        {
            int isITAR = 1;
            try
            {
                LotDisposition lotDispo = ldDMO.GetLotDispositionItemForRead(issueID, out isITAR, (int)Session["UserID"]);
                ApproversListViewModel approver = MiscDMO.GetPendingApproversListByDocument(issueID, lotDispo.CurrentStep, (int)Fab2ApprovalSystem.Constants.WorkflowType.LotDisposition).Find(al => al.UserID == (int)Session["UserID"]);


                if (approver == null)
                {
                    ViewBag.IsApprover = "false";
                }
                else
                {
                    ViewBag.IsApprover = "true";
                }

                if (ViewBag.IsApprover == "true" || (bool)Session["IsAdmin"])
                {
                    lotDispo = ldDMO.GetLotDispositionItem(issueID, out isITAR, (int)Session["UserID"]);

                    if (lotDispo.RecordLockIndicator && (lotDispo.RecordLockedBy == (int)Session["UserID"]))
                    {
                        PopulateLotStatusOptions();
                        ViewBag.OriginatorList = ldDMO.GetUserList();
                        ViewBag.deps = ldDMO.GetDepartments();
                        ViewBag.ResponsibilityList = ldDMO.GetResponsibilityList();
                        ViewBag.ResponsibilityIssueList = ldDMO.GetResponsibilityIssueList(lotDispo.ResponsibilityID);


                        return View(lotDispo);
                    }
                    else
                    {
                        return RedirectToAction("ReadOnly", new { issueID = issueID });
                    }
                }
                else
                {
                    return RedirectToAction("ReadOnly", new { issueID = issueID });
                }
                
               
            }
            catch (Exception ex)
            {
                string message = "";
                try
                {
                    message = ex.InnerException.ToString();
                }
                catch
                {
                    message = ex.Message;
                }
                string eventDescription = ex.Message.ToString().Trim().Length > 500 ? "IssueID=" + issueID.ToString() + "  " + ex.Message.ToString().Substring(0, 250) : ex.Message.ToString();

                Functions.WriteEvent(User.Identity.Name + "\r\n" + " EditStep Disposition" + "\r\n" + message, EventLogEntryType.Error);
                EventLogDMO.Add(new WinEventLog { IssueID=issueID, UserID = User.Identity.Name, DocumentType = "Lot Disposition", OperationType = "Error", Comments = eventDescription });
                throw new Exception(ex.Message);
            }
        }

        // GET: /LotDisposition/Delete/5

        public ActionResult Delete(int id)
        {
            return View();
        }

        /// <summary>
        /// Feeds the cascading responsibility-issue drop-down: each entry's Value is the
        /// ResponsibilityIssueID as text and its Text is the Issue field, in the order the DMO
        /// returns them.
        /// </summary>
        public JsonResult GetResponsibilityIssue(int responsibilityID)
        {
            var responsibilityIssue = from s in ldDMO.GetResponsibilityIssueList(responsibilityID)
                                      select new SelectListItem
                                      {
                                          Value = s.ResponsibilityIssueID.ToString(),
                                          Text = s.Issue
                                      };
            return Json(responsibilityIssue, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Returns every department as JSON; the Kendo DataSourceRequest is accepted for grid
        /// binding, but the list is sent as is, without ToDataSourceResult paging or sorting.
        /// </summary>
        public JsonResult GetDepartments([DataSourceRequest] DataSourceRequest request)
        {
            List<LotDispoDepartment> departments = ldDMO.GetDepartments();
            return Json(departments, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Stores the full status option list under ViewData["LotStatusOptions"]; Edit, EditStep
        /// and ReadOnly call it before rendering their views.
        /// </summary>
        public void PopulateLotStatusOptions()
        {
            IEnumerable<LotStatusOptionViewModel> lotStatusOption = ldDMO.GetLotStatusOptions();
            ViewData["LotStatusOptions"] = lotStatusOption;
        }

        /// <summary>
        /// Kendo grid read: ToDataSourceResult applies the grid's paging, sorting and filtering to
        /// the issue's lot list on the server.
        /// </summary>
        public ActionResult EditingCustom_Read([DataSourceRequest] DataSourceRequest request, int issueID)
        {
            return Json(ldDMO.GetLotDispositionLots(issueID).ToDataSourceResult(request));
        }

        [AcceptVerbs(HttpVerbs.Post)]
        public ActionResult EditingCustom_Update([DataSourceRequest] DataSourceRequest request, Lot lot)
        {
            // A null lot or an invalid model skips the update, and the lot is returned together
            // with the ModelState errors.
            if (lot != null && ModelState.IsValid)
            {
                ldDMO.UpdateLotDispoLot(lot);
            }

            // The grid edits the nested LotStatusOption, so its ID is copied back to the flat
            // LotStatusOptionID before the row is returned, keeping both fields in step for the
            // client.
            lot.LotStatusOptionID = lot.LotStatusOption.LotStatusOptionID;

            return Json(new[] { lot }.ToDataSourceResult(request, ModelState));
        }

        [AcceptVerbs(HttpVerbs.Post)]
        public ActionResult EditingCustom_Destroy([DataSourceRequest] DataSourceRequest request, Lot lot)
        {
            try
            {
                // Deletes by LotID only; the rest of the posted lot is echoed back so the grid can
                // match and drop the row.
                if (lot != null && ModelState.IsValid)
                {
                    ldDMO.DeleteLotDispoLot(lot.LotID);
                }
            }
            catch (Exception ex)
            {
                // Rethrows with the message only, so the grid request fails rather than reporting
                // through ModelState.
                throw new Exception(ex.Message);
            }

            return Json(new[] { lot }.ToDataSourceResult(request, ModelState));
        }

        public ActionResult Attachment_Read([DataSourceRequest] DataSourceRequest request, int issueID)     
        {
            return Json(ldDMO.GetLotDispoAttachments(issueID).ToDataSourceResult(request));
        }

        /// <summary>
        /// Unlike the lot grid, failures here are added to ModelState, so the grid gets an error
        /// list in a normal response instead of a failed request.
        /// </summary>
        [AcceptVerbs(HttpVerbs.Post)]
        public ActionResult Attachment_Destroy([DataSourceRequest] DataSourceRequest request, Attachment attachment)
        {
            try
            {
                if (attachment != null && ModelState.IsValid)
                {
                    ldDMO.DeleteLotDispoAttachment(attachment.AttachmentID);
                }
            }
            catch (Exception ex)
            {
                ModelState.AddModelError("", ex.Message);
            }

            return Json(new[] { attachment }.ToDataSourceResult(request, ModelState));
        }

        /// <summary>
        /// Deletes an attachment record and then its file. The fileName argument is replaced by the
        /// name rebuilt from the stored record, and an unknown attachmentID returns without
        /// changing anything.
        /// </summary>
        [HttpPost]
        public void DeleteAttachment(int attachmentID, string fileName)
        {
            try
            {
                if (ModelState.IsValid)
                {
                    // The file is the deleted record's, saved under its issue's number (see AttachSave).
                    Attachment attachment = ldDMO.GetLotDispoAttachment(attachmentID);
                    if (attachment == null)
                    {
                        return;
                    }
                    fileName = attachment.IssueID + "_" + attachment.FileName;

                    ldDMO.DeleteLotDispoAttachment(attachmentID);

                    // Both paths are normalised with GetFullPath, and the folder gets exactly one
                    // trailing separator so that a sibling folder such as LotDispositionOld cannot
                    // pass the prefix test.
                    string attachmentFolder = System.IO.Path.GetFullPath(Functions.GetAttachmentFolder() + "LotDisposition");
                    string attachmentFolderPrefix = attachmentFolder.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
                    string fullFilePath = System.IO.Path.GetFullPath(System.IO.Path.Combine(attachmentFolder, fileName));

                    // The file is deleted only when the resolved path lies inside the attachment
                    // folder; a stored name that resolves elsewhere, for example through "..",
                    // leaves the file in place, though the database row is already gone by this
                    // point.
                    if (fullFilePath.StartsWith(attachmentFolderPrefix, StringComparison.OrdinalIgnoreCase))
                    {
                        System.IO.FileInfo fileInfo = new System.IO.FileInfo(fullFilePath);

                        if (fileInfo.Exists)
                        {
                            fileInfo.Delete();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                string message = "";
                try
                {
                    message = ex.InnerException.ToString();
                }
                catch
                {
                    message = ex.Message;
                }

                string eventDescription = ex.Message.ToString().Trim().Length > 500 ? "AttachmentID=" + attachmentID.ToString() + "  " + ex.Message.ToString().Substring(0, 250) : ex.Message.ToString();

                Functions.WriteEvent(User.Identity.Name + "\r\n" + " AttachmentID Disposition" + "\r\n" + message, EventLogEntryType.Error);
                // No issue ID is at hand in this handler, so the row is written with IssueID 999
                // and the attachment ID goes into the description text.
                EventLogDMO.Add(new WinEventLog { IssueID = 999, UserID = User.Identity.Name, DocumentType = "Lot Disposition", OperationType = "Error", Comments = "AttachmentID Disposition " + eventDescription });

                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Plain JSON list of the issue's attachments; Attachment_Read returns the same data shaped
        /// for a Kendo grid.
        /// </summary>
        public JsonResult GetLotDispoAttachments(int issueID)
        {
            IEnumerable<Attachment> attachments = ldDMO.GetLotDispoAttachments(issueID);
            return Json(attachments, JsonRequestBehavior.AllowGet);
        }


        /// <summary>
        /// Saves each uploaded file into the LotDisposition attachment folder as
        /// "&lt;issueID&gt;_&lt;name&gt;" and records it. Path.GetFileName drops any client
        /// directory, so "C:\docs\report.pdf" for issue 42 is stored as 42_report.pdf, while the
        /// record keeps report.pdf as FileName.
        /// </summary>
        public ActionResult AttachSave(IEnumerable<HttpPostedFileBase> files, int issueID)
        {
            if (files != null)
            {
                foreach (var file in files)
                {
                    var fileName = Path.GetFileName(file.FileName);
                    var physicalPath = Path.Combine(Functions.GetAttachmentFolder() + "LotDisposition", issueID + "_" + fileName);
                    // DeleteAttachment and DownloadFile rebuild this same path from IssueID and
                    // FileName, so the naming here and there must stay in step.
                    file.SaveAs(physicalPath);

                    Attachment attachment = new Attachment()
                                                {
                                                    IssueID = issueID,
                                                    FileName = fileName,
                                                    UserID = (int)Session["UserID"]
                                                };
                    ldDMO.InsertLotDispositionAttachment(attachment);
                }
            }
            // An empty body is returned whether or not any files were posted.
            return Content("");
        }

        /// <summary>
        /// Returns only the LotNumber of each match from MiscDMO.SearchLots; searchText and
        /// searchBy are passed through unchanged.
        /// </summary>
        public JsonResult SearchLots(string searchText, string searchBy)
        {
            var lotList = from lot in Fab2ApprovalSystem.DMO.MiscDMO.SearchLots(searchText, searchBy)
                          select lot.LotNumber;
            return Json(lotList.ToList(), JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Removes every lot of the issue in one DMO call; there is no error handling here, so a
        /// failure propagates to the caller without being logged.
        /// </summary>
        public void DeleteAllLots(int issueID)
        {
            ldDMO.DeleteAllLotDispoLot(issueID);
        }

        /// <summary>
        /// Builds the per-lot scrap and release partial. A stored ScrapLot is used when the DMO
        /// finds one, otherwise a fresh one; either way IssueID and LotNo are set from the request
        /// so the form posts back for the right lot.
        /// </summary>
        [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
        public ActionResult LotStatusDetail(int issueID, string lotNumber, bool readonlyView, string lotLocation = "")
        {
            ViewBag.LotLocation = lotLocation;
            ScrapLot lotScrapRelease = new ScrapLot();
            ScrapLot response = ldDMO.GetLotStausDetail(issueID, lotNumber);

            if (response != null)
            {
                lotScrapRelease = response;
            }

            lotScrapRelease.IssueID = issueID;
            lotScrapRelease.LotNo = lotNumber;

            // For a lot location of QDB or EDB, compared without regard to case, WaferCount is set
            // to 50 over any stored value; any other location, including the default empty string,
            // keeps it.
            if (lotLocation.Equals("QDB", StringComparison.OrdinalIgnoreCase) || lotLocation.Equals("EDB", StringComparison.OrdinalIgnoreCase))
                lotScrapRelease.WaferCount = 50;

            // readonlyView picks _ScrapReleaseReadOnly over the editable _ScrapRelease; both
            // receive the same model.
            if (readonlyView)
            {

                return PartialView("_ScrapReleaseReadOnly", lotScrapRelease);
            }

            return PartialView("_ScrapRelease", lotScrapRelease);
        }

        /// <summary>
        /// Saves the per-slot states of one lot and tallies derived from them. Every public
        /// property whose lower-cased name starts with "lot" and ends with "state" is read by
        /// reflection. Release and CloseToQDB both count as released, CloseToQDB is also counted on
        /// its own, and Scrap and SplitOfHold have their own counts; other values count nowhere.
        /// For states Release, CloseToQDB, Scrap and one matching none of these, the result is
        /// release 2, closeToQDB 1, scrap 1, split 0.
        /// </summary>
        public void UpdateLotScrapReleaseStatus(ScrapLot sl)
        {
            int scrapCount = 0, releaseCount = 0, splitOfHoldCount = 0, closeToQDBCount = 0;


            try
            {
                foreach (var item in sl.GetType().GetProperties())
                {
                    if (item.Name.ToLower().StartsWith("lot") && item.Name.ToLower().EndsWith("state"))
                    {
                        // The cast unboxes the value, so each matching property must hold a byte;
                        // any other type throws InvalidCastException and nothing is saved.
                        byte stateValue = (byte)item.GetValue(sl, null);

                        if (stateValue == (byte)Fab2ApprovalSystem.Constants.LotStatusStates.Release ||
                            stateValue == (byte)Fab2ApprovalSystem.Constants.LotStatusStates.CloseToQDB)
                        {
                            releaseCount += 1;
                            if (stateValue == (byte)Fab2ApprovalSystem.Constants.LotStatusStates.CloseToQDB)
                                closeToQDBCount += 1;
                        }
                        else if (stateValue == (byte)Fab2ApprovalSystem.Constants.LotStatusStates.Scrap)
                            scrapCount += 1;
                        else if (stateValue == (byte)Fab2ApprovalSystem.Constants.LotStatusStates.SplitOfHold)
                            splitOfHoldCount += 1;
                    }
                }

                sl.ScrapCount = scrapCount;
                sl.ReleaseCount = releaseCount;
                sl.SplitOfHoldCount = splitOfHoldCount;
                sl.CloseToQDBCount = closeToQDBCount;

                // The counts are written onto sl before both calls, so UpdateLotScrapReleaseStatus
                // and then UpdateLotStatus receive the same tallied object.
                ldDMO.UpdateLotScrapReleaseStatus(sl);
                ldDMO.UpdateLotStatus(sl);
            }
            catch (Exception ex)
            {
                string message = "";
                try
                {
                    message = ex.InnerException.ToString();
                }
                catch
                {
                    message = ex.Message;
                }

                string eventDescription = ex.Message.ToString().Trim().Length > 500 ? "Issue="
                        + sl.IssueID + " LotNo:" + sl.LotNo.ToString() + "  " + ex.Message.ToString().Substring(0, 250) : ex.Message.ToString();
               
                Functions.WriteEvent(User.Identity.Name + "\r\n" + " Scrap Disposition" + "\r\n" + message, EventLogEntryType.Error);
                EventLogDMO.Add(new WinEventLog { IssueID = sl.IssueID, UserID = User.Identity.Name, DocumentType = "Lot Disposition", OperationType = "Error", Comments = "UpdateLotScrapReleaseStatus - " + eventDescription });
              
                throw new Exception(ex.Message);
            }

        }

        /// <summary>
        /// Marks every lot of the issue as released: a blank ScrapLot carrying only the IssueID has
        /// each lot…state property set to Release by reflection, and UpdateLotStatusAll receives
        /// both that object and the Release value. Each matching property must accept a byte, or
        /// SetValue throws.
        /// </summary>
        public void ReleaseAll(int issueID)
        {
            ScrapLot sl = new ScrapLot();

            try
            {
                sl.IssueID = issueID;

                foreach (var item in sl.GetType().GetProperties())
                {
                    if (item.Name.ToLower().StartsWith("lot") && item.Name.ToLower().EndsWith("state"))
                    {
                        item.SetValue(sl, (byte)Fab2ApprovalSystem.Constants.LotStatusStates.Release, null);
                    }
                }

                ldDMO.UpdateLotStatusAll(sl, (byte)Fab2ApprovalSystem.Constants.LotStatusStates.Release);
            }
            catch (Exception ex)
            {
                string message = "";
                try
                {
                    message = ex.InnerException.ToString();
                }
                catch
                {
                    message = ex.Message;
                }

                string eventDescription = ex.Message.ToString().Trim().Length > 500 ? 
                    "Issue=" + sl.IssueID + ex.Message.ToString().Substring(0, 250) : ex.Message.ToString();
               
                Functions.WriteEvent(User.Identity.Name + "\r\n" + " Release All Disposition" + "\r\n" + message, EventLogEntryType.Error);
                EventLogDMO.Add(new WinEventLog { IssueID = sl.IssueID, UserID = User.Identity.Name, DocumentType = "Lot Disposition", OperationType = "Error", Comments = "ReleaseAll - " + eventDescription });
                
                throw new Exception(ex.Message);
            }

        }

        /// <summary>
        /// Same as ReleaseAll with the Scrap state; the two differ only in the value written and
        /// the label logged.
        /// </summary>
        public void ScrapAll(int issueID)
        {
            ScrapLot sl = new ScrapLot();

            try
            {
                sl.IssueID = issueID;

                foreach (var item in sl.GetType().GetProperties())
                {
                    if (item.Name.ToLower().StartsWith("lot") && item.Name.ToLower().EndsWith("state"))
                    {
                        item.SetValue(sl, (byte)Fab2ApprovalSystem.Constants.LotStatusStates.Scrap, null);
                    }
                }

                ldDMO.UpdateLotStatusAll(sl, (byte)Fab2ApprovalSystem.Constants.LotStatusStates.Scrap);
            }
            catch (Exception ex)
            {
                string message = "";
                try
                {
                    message = ex.InnerException.ToString();
                }
                catch
                {
                    message = ex.Message;
                }

                string eventDescription = ex.Message.ToString().Trim().Length > 500 ?
                    "Issue=" + sl.IssueID + ex.Message.ToString().Substring(0, 250) : ex.Message.ToString();
               
                Functions.WriteEvent(User.Identity.Name + "\r\n" + " Scrap All Disposition" + "\r\n" + message, EventLogEntryType.Error);
                EventLogDMO.Add(new WinEventLog { IssueID = sl.IssueID, UserID = User.Identity.Name, DocumentType = "Lot Disposition", OperationType = "Error", Comments = "ScrapAll - " + eventDescription });
                
                throw new Exception(ex.Message);
            }

        }

        /// <summary>
        /// Returns the DMO's summary for the issue as JSON, unchanged.
        /// </summary>
        public JsonResult GetLotDispositionLotSummary(int issueID)
        {

            return Json(ldDMO.GetLotDispositionLotSummary(issueID), JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Submits the document into the workflow. A positive result from ldDMO.SubmitDocument
        /// sends step-1 assignment emails; zero or less calls Approve at step 1 with empty
        /// comments, which walks forward until an approval fails or the last step is reported. Ajax
        /// callers get the text "Redirect" and others "Invalid"; on failure the status is set to
        /// 500 and a JSON error body is returned instead of rethrowing.
        /// </summary>
        public ActionResult SubmitDocument(int issueID, bool peRequired, bool mrbRequired)
        {
            try
            {
                int response = ldDMO.SubmitDocument(issueID, peRequired, mrbRequired, (int)Session["UserID"]);

                if (response > 0)
                {
                    NotifyApprovers(issueID, 1);
                }
                else
                {
                    Approve(issueID, 1, "");
                }


                if (Request.IsAjaxRequest())
                {
                    return Content("Redirect");
                }
                return Content("Invalid");

            }
            catch (Exception ex)
            {

                string message = "";
                try
                {
                    message = ex.InnerException.ToString();
                }
                catch
                {
                    message = ex.Message;
                }

                string eventDescription = ex.Message.ToString().Trim().Length > 500 ?
                    "Issue=" + issueID.ToString() + ex.Message.ToString().Substring(0, 250) : ex.Message.ToString();

                Functions.WriteEvent(User.Identity.Name + "\r\n" + " SubmitDocument" + "\r\n" + message, EventLogEntryType.Error);
                EventLogDMO.Add(new WinEventLog { IssueID = issueID, UserID = User.Identity.Name, DocumentType = "Lot Disposition", OperationType = "Error", Comments = "SubmitDocument - " + eventDescription });

                
                Response.StatusCode = 500;
                return Json(new { status = "Error", issueID = issueID, message = ex.Message }, JsonRequestBehavior.AllowGet);
            }
            
        }

        /// <summary>
        /// Records the current user's approval at currentStep using the document's WorkFlowNumber,
        /// then keeps going while wfDMO.Approve succeeds without reporting the last step: the step
        /// is raised by one, approved with the same comments, and that step's approvers are
        /// notified. From step 1 in a flow where only step 3 reports lastStep and every call
        /// succeeds, the sequence is Approve(1), Approve(2) with notice 2, Approve(3) with notice
        /// 3.
        /// </summary>
        public void Approve(int issueID, byte currentStep, string comments)
        {
            int isITAR = 1;
            try
            {
                bool lastStep = false;
                LotDisposition lotDispo = ldDMO.GetLotDispositionItemForRead(issueID, out isITAR, (int)Session["UserID"]);
                bool status = wfDMO.Approve(issueID, currentStep, comments, out lastStep, (int)Session["UserID"], (int)Fab2ApprovalSystem.Constants.WorkflowType.LotDisposition, lotDispo.WorkFlowNumber);

                // currentStep is a byte, so currentStep++ would wrap from 255 to 0 in the default
                // unchecked context; the loop ends only through status or lastStep.
                while (status && !lastStep)
                {
                    currentStep++;
                    status = wfDMO.Approve(issueID, currentStep, comments, out lastStep, (int)Session["UserID"], (int)Fab2ApprovalSystem.Constants.WorkflowType.LotDisposition, lotDispo.WorkFlowNumber);
                    NotifyApprovers(issueID, currentStep);
                }
            }
            catch (Exception ex)
            {
                string message = "";
                try
                {
                    message = ex.InnerException.ToString();
                }
                catch
                {
                    message = ex.Message;
                }

                string eventDescription = ex.Message.ToString().Trim().Length > 500 ?
                    "Issue=" + issueID.ToString() + " Step:" + currentStep + " " + ex.Message.ToString().Substring(0, 250) : ex.Message.ToString();

                Functions.WriteEvent(User.Identity.Name + "\r\n" + " Approve" + "\r\n" + issueID.ToString() + "\r\n" + message, EventLogEntryType.Error);
                EventLogDMO.Add(new WinEventLog { IssueID = issueID, UserID = User.Identity.Name, DocumentType = "Lot Disposition", OperationType = "Error", Comments = "Approve - " + eventDescription });
              
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Rejects at the given step and emails the originator. When Session["UserID"] is missing
        /// the user is redirected to the login page and nothing is rejected.
        /// </summary>
        public void Reject(int issueID, byte currentStep, string comments)
        {
            try
            {

                if (Session["UserID"] != null)
                {
                    wfDMO.Reject(issueID, currentStep, comments, (int)Session["UserID"], (int)Fab2ApprovalSystem.Constants.WorkflowType.LotDisposition);
                    // The notice goes out only after wfDMO.Reject returns, so a failed rejection
                    // sends no email; an error while emailing lands in the catch below.
                    NotifyRejectionToOrginator(issueID);
                }
                else
                {
                    Response.Redirect("~/Account/Login");
                }


            }
            catch (Exception ex)
            {
                string message = "";
                try
                {
                    message = ex.InnerException.ToString();
                }
                catch
                {
                    message = ex.Message;
                }

                string eventDescription = ex.Message.ToString().Trim().Length > 500 ?
                    "Issue=" + issueID.ToString() + " Step:" + currentStep + " " + ex.Message.ToString().Substring(0, 250) : ex.Message.ToString();

                Functions.WriteEvent(User.Identity.Name + "\r\n" + " Reject" + "\r\n" + message, EventLogEntryType.Error);
                EventLogDMO.Add(new WinEventLog { IssueID = issueID, UserID = User.Identity.Name, DocumentType = "Lot Disposition", OperationType = "Error", Comments = "Reject - " + eventDescription });
                
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Grid read of all approvers for one step of this document, shaped by ToDataSourceResult.
        /// </summary>
        public ActionResult GetApproversList([DataSourceRequest] DataSourceRequest request, int issueID, byte step)
        {
            return Json(MiscDMO.GetApproversListByDocument(issueID, step, (int)Fab2ApprovalSystem.Constants.WorkflowType.LotDisposition).ToDataSourceResult(request));
        }

        /// <summary>
        /// Full user list for the re-assign picker; GetUserListForAdditionalAppprrovers returns the
        /// same data.
        /// </summary>
        public JsonResult GetAllUsersList()
        {
            Fab2ApprovalSystem.DMO.UserAccountDMO userAccountDMO = new Fab2ApprovalSystem.DMO.UserAccountDMO();
            var userList = userAccountDMO.GetAllUsers();
            return Json(userList, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Hands the current user's approval at a step to another user, then emails the address
        /// list the workflow returns. A failing DMO call is logged and rethrown before any email is
        /// sent. The subject embeds the recipient list, and the template tokens are the issue ID
        /// twice followed by the host URL.
        /// </summary>
        public void ReAssignApproval(int issueID, int userIDs, byte step)
        {
            string emailList = "";

            try
            {
                emailList = wfDMO.ReAssignApproval(issueID, (int)Session["UserID"], userIDs, step, (int)Fab2ApprovalSystem.Constants.WorkflowType.LotDisposition);
            }
            catch (Exception ex)
            {
                string message = "";
                try
                {
                    message = ex.InnerException.ToString();
                }
                catch
                {
                    message = ex.Message;
                }

                string eventDescription = ex.Message.ToString().Trim().Length > 500 ?
                    "Issue=" + issueID.ToString() + " Step:" + step + " " + ex.Message.ToString().Substring(0, 250) : ex.Message.ToString();

                Functions.WriteEvent(User.Identity.Name + "\r\n" + " ReAssignApproval" + "\r\n" + message, EventLogEntryType.Error);
                EventLogDMO.Add(new WinEventLog { IssueID = issueID, UserID = User.Identity.Name, DocumentType = "Lot Disposition", OperationType = "Error", Comments = "ReAssignApproval - " + eventDescription });
                
                throw new Exception(ex.Message);
            }

            string emailTemplateFileName = "LotDispositionReAssigned.txt";
            string toEmail = string.Empty;
            string subjectText = "Lot Disposition Re-Assignment";

            string emailType = "LotDisposition";
            subjectText = "Lot Disposition Re-Assignment" + " - Email would be sent to " + emailList;
            EmailNotification en = new EmailNotification(subjectText, ConfigurationManager.AppSettings["EmailTemplatesPath"]);
            string[] tokenValues = { issueID.ToString(), issueID.ToString(), GlobalVars.hostURL };

            toEmail = emailList;
            en.SendNotificationEmail(emailTemplateFileName, GlobalVars.SENDER_EMAIL, emailType, toEmail, null, subjectText, tokenValues);
            

            // The audit row is written inside an empty catch, so a logging failure does not fail
            // the completed re-assignment.
            try
            {
                WinEventLog log = new WinEventLog();
                log.IssueID = issueID;
                log.UserID = User.Identity.Name;
                log.DocumentType = "Lot Disposition";
                log.OperationType = "Email";
                log.Comments = "ReAssign Approver: " + emailList;
                EventLogDMO.Add(log);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Admin form of ReAssignApproval taking both the current and the new approver from the
        /// request. The as bool? test treats a missing or non-boolean IsAdmin entry like false, so
        /// anything but a true flag throws "Permission denied" before the workflow is touched.
        /// </summary>
        public void ReAssignApproverByAdmin(int issueID, int reAssignApproverFrom, int reAssignApproverTo, byte step)
        {
            if (Session["IsAdmin"] as bool? != true)
            {
                throw new Exception("Permission denied");
            }
            string emailList = "";

            try
            {
                emailList = wfDMO.ReAssignApproval(issueID, reAssignApproverFrom, reAssignApproverTo, step, (int)Fab2ApprovalSystem.Constants.WorkflowType.LotDisposition);
            }
            catch (Exception ex)
            {
                string message = "";
                try
                {
                    message = ex.InnerException.ToString();
                }
                catch
                {
                    message = ex.Message;
                }

                string eventDescription = ex.Message.ToString().Trim().Length > 500 ?
                    "Issue=" + issueID.ToString() + " Step:" + step + " " + ex.Message.ToString().Substring(0, 250) : ex.Message.ToString();

                Functions.WriteEvent(User.Identity.Name + "\r\n" + " ReAssignApproval" + "\r\n" + message, EventLogEntryType.Error);
                EventLogDMO.Add(new WinEventLog { IssueID = issueID, UserID = User.Identity.Name, DocumentType = "Lot Disposition", OperationType = "Error", Comments = "ReAssignApproval - " + eventDescription });

                throw new Exception(ex.Message);
            }

            string emailTemplateFileName = "LotDispositionReAssigned.txt";
            string toEmail = string.Empty;
            string subjectText = "Lot Disposition Re-Assignment";

            string emailType = "LotDisposition";
            subjectText = "Lot Disposition Re-Assignment" + " - Email would be sent to " + emailList;
            EmailNotification en = new EmailNotification(subjectText, ConfigurationManager.AppSettings["EmailTemplatesPath"]);
            string[] tokenValues = { issueID.ToString(), issueID.ToString(), GlobalVars.hostURL };

            toEmail = emailList;
            en.SendNotificationEmail(emailTemplateFileName, GlobalVars.SENDER_EMAIL, emailType, toEmail, null, subjectText, tokenValues);


            try
            {
                WinEventLog log = new WinEventLog();
                log.IssueID = issueID;
                log.UserID = User.Identity.Name;
                log.DocumentType = "Lot Disposition";
                log.OperationType = "Email";
                log.Comments = "ReAssign Approver: " + emailList;
                EventLogDMO.Add(log);
            }
            catch
            {
            }
        }

        public JsonResult GetUserListForAdditionalAppprrovers()
        {
            Fab2ApprovalSystem.DMO.UserAccountDMO userAccountDMO = new Fab2ApprovalSystem.DMO.UserAccountDMO();
            var userList = userAccountDMO.GetAllUsers();
            return Json(userList, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Adds approvers at a step from the userIDs string, which is passed to wfDMO unparsed, and
        /// emails each newly added address. The DMO returns addresses separated by '~'; empty
        /// pieces, such as the one after a trailing '~', are skipped, so for "A~B~" two emails go
        /// out and the audit text ends "A,B,".
        /// </summary>
        public void AddAdditionalApproval(int issueID, byte step, string userIDs)
        {
            string emailList = "";
            string addedApproverEmails = "";
            string toEmail = string.Empty;
            string subjectText = "";

            try
            {
                addedApproverEmails = wfDMO.AddAdditionalApproval(issueID, userIDs, step, (int)Fab2ApprovalSystem.Constants.WorkflowType.LotDisposition);
            }
            catch (Exception ex)
            {
                string message = "";
                try
                {
                    message = ex.InnerException.ToString();
                }
                catch
                {
                    message = ex.Message;
                }

                string eventDescription = ex.Message.ToString().Trim().Length > 500 ?
                    "Issue=" + issueID.ToString() + " Step:" + step + "  Userid:" + userIDs + " " + ex.Message.ToString().Substring(0, 250) : ex.Message.ToString();

                Functions.WriteEvent(User.Identity.Name + "\r\n" + " AddAdditionalApproval" + "\r\n" + message, EventLogEntryType.Error);
                EventLogDMO.Add(new WinEventLog { IssueID = issueID, UserID = User.Identity.Name, DocumentType = "Lot Disposition", OperationType = "Error", Comments = "AddAdditionalApproval - " + eventDescription });
                
                throw new Exception(ex.Message);
            }

            string[] addEmail = addedApproverEmails.Split('~');
            string emailTemplateFileName = "LotDispositionAssigned.txt";

            string emailType = "LotDisposition";

            foreach(string email in addEmail)
            {
                if (email.Length > 0)
                {
                    subjectText = "Lot Disposition Assignment";
                    EmailNotification en = new EmailNotification(subjectText, ConfigurationManager.AppSettings["EmailTemplatesPath"]);
                    string[] tokenValues = { issueID.ToString(), issueID.ToString(), GlobalVars.hostURL };

                    toEmail = email;
                    en.SendNotificationEmail(emailTemplateFileName, GlobalVars.SENDER_EMAIL, emailType, toEmail, null, subjectText, tokenValues);
                    emailList = emailList + email + ",";
                }
            }
            

            try
            {
                WinEventLog log = new WinEventLog();
                log.IssueID = issueID;
                log.UserID = User.Identity.Name;
                log.DocumentType = "Lot Disposition";
                log.OperationType = "Email";
                log.Comments = "Additonal Approver: " + emailList;
                EventLogDMO.Add(log);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Emails every approver of the given step, with Distinct removing duplicates so a person
        /// listed twice gets one message, and records the comma-joined list in the audit log. Each
        /// address gets its own EmailNotification and SendNotificationEmail call. SubmitDocument
        /// calls this for step 1 and Approve for each later step it moves to.
        /// </summary>
        public void NotifyApprovers(int issueID, byte currentStep)
        {
            try
            {
                string emailList = "";
                List<string> approverAssignmentEmailList = MiscDMO.GetApproverEmailListByDocument(issueID, currentStep, (int)Fab2ApprovalSystem.Constants.WorkflowType.LotDisposition).Distinct().ToList();
                string emailTemplateFileName = "LotDispositionAssigned.txt";
                string toEmail = string.Empty;
                string subjectText = "Lot Disposition Assignment";

                string emailType = "LotDisposition";

                foreach (string email in approverAssignmentEmailList)
                {
                    EmailNotification en = new EmailNotification(subjectText, ConfigurationManager.AppSettings["EmailTemplatesPath"]);
                    string[] tokenValues = { issueID.ToString(), issueID.ToString(), GlobalVars.hostURL };

                    toEmail = email;
                    en.SendNotificationEmail(emailTemplateFileName, GlobalVars.SENDER_EMAIL, emailType, toEmail, null, subjectText, tokenValues);
                    emailList = emailList + email + ",";
                }

                

                try
                {
                    WinEventLog log = new WinEventLog();
                    log.IssueID = issueID;
                    log.UserID = User.Identity.Name;
                    log.DocumentType = "Lot Disposition";
                    log.OperationType = "Email";
                    log.Comments = "Approvers for Step " + currentStep.ToString() + ":" + emailList;
                    EventLogDMO.Add(log);
                }
                catch
                {
                }
            }
            catch (Exception ex)
            {
                string message = "";
                try
                {
                    message = ex.InnerException.ToString();
                }
                catch
                {
                    message = ex.Message;
                }
                string eventDescription = ex.Message.ToString().Trim().Length > 500 ?
                    "Issue=" + issueID.ToString() + " Step:" + currentStep + " " + ex.Message.ToString().Substring(0, 250) : ex.Message.ToString();

                Functions.WriteEvent(User.Identity.Name + "\r\n" + " Lot Dispo - NotifyApprovers" + "\r\n" + message, EventLogEntryType.Error);
                EventLogDMO.Add(new WinEventLog { IssueID = issueID, UserID = User.Identity.Name, DocumentType = "Lot Disposition", OperationType = "Error", Comments = "AddAdditionalApproval - " + eventDescription });
                // Failures are logged and rethrown, so inside Approve a notification error ends
                // the step loop and reaches Approve's own catch.
                throw ex;
            }
        }

        /// <summary>
        /// Emails each distinct address from GetRejectionOrginatorEmailList; the template's fourth
        /// token is the rejecting user's Session["UserName"], which must be present because
        /// ToString is called on it. After the loop toEmail holds only the last address, so the
        /// audit row names that one, or nothing when the list was empty.
        /// </summary>
        public void NotifyRejectionToOrginator(int issueID)
        {
            List<string> orginatorEmailList = ldDMO.GetRejectionOrginatorEmailList(issueID).Distinct().ToList();
            string emailTemplateFileName = "LotDispositionReject.txt";
            string toEmail = string.Empty;
            string subjectText = "Lot Disposition Rejection";
           
            string emailType = "LotDisposition";
            foreach (string email in orginatorEmailList)
            {
                EmailNotification en = new EmailNotification(subjectText, ConfigurationManager.AppSettings["EmailTemplatesPath"]);
                string[] tokenValues = { issueID.ToString(), issueID.ToString(), GlobalVars.hostURL, Session["UserName"].ToString() };

                toEmail = email;
                en.SendNotificationEmail(emailTemplateFileName, GlobalVars.SENDER_EMAIL, emailType, toEmail, null, subjectText, tokenValues);
            }

            try
            {
                WinEventLog log = new WinEventLog();
                log.IssueID = issueID;
                log.UserID = User.Identity.Name;
                log.DocumentType = "Lot Disposition";
                log.OperationType = "Email";
                log.Comments = "Rejection: " + toEmail;
                EventLogDMO.Add(log);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Saves the free-text reason; on failure the whole trimmed message is logged, with no
        /// 500-character cut, and then rethrown.
        /// </summary>
        public void UpdateReasonForDisposition(int issueID, string reasonForDisposition)
        {
           
            try
            {

                ldDMO.UpdateReasonForDisposition(issueID, reasonForDisposition);
            }
            catch (Exception ex)
            {
                string message = "";
                try
                {
                    message = ex.InnerException.ToString();
                }
                catch
                {
                    message = ex.Message;
                }

                string eventDescription = ex.Message.ToString().Trim();
                Functions.WriteEvent(User.Identity.Name + "\r\n" + " UpdateReasonForDisposition" + "\r\n" + message, EventLogEntryType.Error);
                EventLogDMO.Add(new WinEventLog { IssueID = issueID, UserID = User.Identity.Name, DocumentType = "Lot Disposition", OperationType = "Error", Comments = "UpdateReasonForDisposition - " + eventDescription });

                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Grid read of the document's comments, shaped by ToDataSourceResult.
        /// </summary>
        public ActionResult GetComments([DataSourceRequest] DataSourceRequest request, int issueID)
        {
            return Json(ldDMO.GetComments(issueID).ToDataSourceResult(request));
        }

        /// <summary>
        /// Adds a comment attributed to the current session user; failures are logged and rethrown
        /// like the reason update.
        /// </summary>
        public void InsertComments(int issueID, string Comments)
        {
            try
            {
                
                ldDMO.InsertComments(issueID, Comments, (int)Session["UserID"]);
                
            }
            catch (Exception ex)
            {
                string message = "";
                try
                {
                    message = ex.InnerException.ToString();
                }
                catch
                {
                    message = ex.Message;
                }

                string eventDescription = ex.Message.ToString().Trim();
                Functions.WriteEvent(User.Identity.Name + "\r\n" + " UpdateCopmments" + "\r\n" + message, EventLogEntryType.Error);
                EventLogDMO.Add(new WinEventLog { IssueID = issueID, UserID = User.Identity.Name, DocumentType = "Lot Disposition", OperationType = "Error", Comments = "UpdateCopmments - " + eventDescription });

                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Imports lots from uploaded spreadsheets. Each file is saved to the LotTempPipeLine
        /// folder under a name built from the user name and the current hour, minute and second,
        /// read with ExcelData, and each row's LotNo inserted as a lot of the issue; the temporary
        /// file is then deleted. Any exception deletes the file named by filepath, the last one
        /// saved, and returns "Incorrect File Format"; lots already inserted from earlier rows
        /// stay.
        /// </summary>
        public ActionResult ExcelLotOpen(IEnumerable<HttpPostedFileBase> Lotfile, int issueID)
        {


            string filepath = "";
            try
            {
                foreach (var file in Lotfile)
                {
                    string newFileName = User.Identity.Name + DateTime.Now.Hour.ToString() + DateTime.Now.Minute.ToString() + DateTime.Now.Second.ToString();

                    filepath = Path.Combine(ConfigurationManager.AppSettings["LotTempPipeLine"].ToString(), newFileName + "." + Path.GetExtension(file.FileName));

                    file.SaveAs(filepath);

                    ExcelData exData = new ExcelData(filepath);
                    List<ExcelData.ExcelLotInfo> lotinformation = exData.ReadData().ToList();

                    foreach (ExcelData.ExcelLotInfo lotData in lotinformation)
                    {

                        Lot lot = new Lot();
                        lot.LotNumber = lotData.LotNo;
                        lot.IssueID = issueID;
                        // Only the nested LotStatusOption is set to Released here; the flat
                        // LotStatusOptionID keeps its value, as in AddLots.
                        if (lot.LotStatusOptionID == 0)
                        {
                            lot.LotStatusOption.LotStatusOptionID = (int)Fab2ApprovalSystem.Constants.LotStatusOptions.Released;
                        }
                        ldDMO.InsertLot(lot, true);
                    }

                    FileInfo file_del = new FileInfo(filepath);
                    if (file_del.Exists)
                    {
                        file_del.Delete();
                    }

                }
                return Content("");
            }
            catch
            {
                FileInfo file_del = new FileInfo(filepath);
                if (file_del.Exists)
                {
                    file_del.Delete();
                }
                return Content("Incorrect File Format");
            }
        }


        /// <summary>
        /// Releases the current user's edit lock. If that call throws, the error is written to the
        /// Windows event log, itself guarded by an empty catch, and the release is tried again with
        /// -1 as the user ID; an exception from that second call is not caught.
        /// </summary>
        public void ReleaseLockOnDocument(int issueID)
        {
            try
            {
                ldDMO.ReleaseLockOnDocument((int)Session["UserID"], issueID);
            }
            catch (Exception ex)
            {
                try
                {
                    Functions.WriteEvent(User.Identity.Name + "\r\n" + " ReleaseLockOnDocument LD" + "\r\n" + issueID.ToString() + "\r\n" + ex.Message, EventLogEntryType.Error);
                }
                catch
                {
                }
                ldDMO.ReleaseLockOnDocument(-1, issueID);
            }
        }


        /// <summary>
        /// Returns empty content; no metadata is produced.
        /// </summary>
        public ActionResult GetFileMetaData()
        {
            return Content("");
        }


        /// <summary>
        /// Streams a stored attachment as application/octet-stream under its original file name.
        /// The path is rebuilt the way AttachSave wrote it, "&lt;IssueID&gt;_&lt;FileName&gt;" in
        /// the LotDisposition folder; a path not starting with the attachment root string gets 403,
        /// and a missing file returns null. attachmentID must parse as an integer, or
        /// Convert.ToInt32 throws.
        /// </summary>
        public FileResult DownloadFile(string attachmentID)
        {
            Attachment attachment = ldDMO.GetLotDispoAttachment(Convert.ToInt32(attachmentID));
            string fileName = attachment.FileName;
            string filePath = Path.Combine(Functions.GetAttachmentFolder() + "LotDisposition", attachment.IssueID + "_" + fileName);
            string folderPath = Functions.GetAttachmentFolder();

            if (!filePath.StartsWith(folderPath))
            {
                throw new HttpException(403, "Forbidden");
            }
            if (!System.IO.File.Exists(filePath))
            {
                return null;
            }

            return File(filePath, "application/octet-stream", fileName);
        }
    }


}
