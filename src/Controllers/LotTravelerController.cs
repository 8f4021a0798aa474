/*
 * Serves the web pages and AJAX endpoints for work requests and the lot travelers built from them:
 * creating and editing requests, routing them through approval steps, revising them, attaching
 * files, adding lots and running hold steps. Most actions read the user ID from session, delegate
 * storage to a LotTravelerDMO, and return a view, a redirect, JSON for Kendo grids, or short text
 * codes the page acts on. Two session flags, CreateNewRevision and CreateLotTravNewRevision, are
 * set when a revisable page opens and consumed by the first change, which creates a revision
 * first; later changes edit it in place. Workflow calls pass through WorkflowDMO, and each step
 * change sends e-mails through the Notify methods.
 */
#region using

using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.Mvc;
using Fab2ApprovalSystem.DMO;

using Fab2ApprovalSystem.Models;
using Fab2ApprovalSystem.Misc;
using System.DirectoryServices.AccountManagement;
using Kendo.Mvc.UI;
using Kendo.Mvc.Extensions;
using Fab2ApprovalSystem.PdfGenerator;
using Fab2ApprovalSystem.ViewModels;
using DocumentType = Fab2ApprovalSystem.Misc.GlobalVars.DocumentType;
using System.Linq.Expressions;

#endregion

namespace Fab2ApprovalSystem.Controllers
{
    /// <summary>
    /// Requires a signed-in user. NoStore with a zero duration keeps responses out of every cache,
    /// so each request reflects current lock and approval state.
    /// </summary>
    [Authorize]    
    [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
    [Fab2ApprovalSystem.Misc.SessionExpireFilter]    
    
    public class LotTravelerController : PdfViewController
    {
        /// <summary>
        /// Used as the DocumentType value in some error log entries; other entries write the
        /// literal "Lot Traveler" or "Work Request" instead.
        /// </summary>
        private string docTypeString = "LotTraveler";
        /// <summary>
        /// Data access for work requests, materials, hold steps, lots, travelers and attachments.
        /// It is created with the controller, and every action below goes through it.
        /// </summary>
        private LotTravelerDMO LotTravDMO = new LotTravelerDMO();
        
        /// <summary>
        /// Workflow operations: approve, reject, reassign and add approvers. Approve, Reject and
        /// the reassignment methods use it.
        /// </summary>
        private WorkflowDMO wfDMO = new WorkflowDMO();
        /// <summary>
        /// Inserts an empty work request owned by the current user and then opens it in Edit. The
        /// ID comes from ltWR after the insert, so InsertWorkRequest must fill it in on the object
        /// it receives.
        /// </summary>
        public ActionResult CreateWorkRequest()
        {              
            LTWorkRequest ltWR = new LTWorkRequest();

            try
            {
                // Unboxing throws if the session has no UserID, and the catch below then logs the
                // failure and rethrows it.
                ltWR.OriginatorID = (int)Session["UserID"];

                LotTravDMO.InsertWorkRequest(ltWR);
                return RedirectToAction("Edit", new { issueID = ltWR.ID });           
            }
            catch (Exception ex)
            {
                // Error text longer than 500 characters is cut to its first 250, prefixed with
                // "Issue=" and the SWR number. A 600-character message becomes "Issue=" + number +
                // 250 characters. Shorter messages are kept whole. The same pattern recurs in the
                // other catch blocks.
                string errorComment = ex.Message.ToString().Trim().Length > 500 ? "Issue=" + ltWR.SWRNumber.ToString() + ex.Message.ToString().Substring(0, 250) : ex.Message.ToString();
                Functions.WriteEvent(User.Identity.Name + "\r\n CreateWorkRequest - LotTraveler\r\n" + (ex.InnerException == null ? ex.Message : ex.InnerException.ToString()), EventLogEntryType.Error);
                EventLogDMO.Add(new WinEventLog() { IssueID = ltWR.SWRNumber, UserID = User.Identity.Name, DocumentType = "Lot Traveler", OperationType = "Error", Comments = "CreateWorkRequest - " + errorComment });
                // Rethrows as a new exception carrying only the message, after the event log and
                // the database log have both been written.
                throw new Exception(ex.Message);

            }
        }

        /// <summary>
        /// Decides which page the user sees for a work request, from access, close date, current
        /// step, record lock and approver status. It falls through to the editable view only when
        /// none of the checks redirects.
        /// </summary>
        public ActionResult Edit(int issueID)
        {
            int canAccess = 1;
            // Clears the revision flag on every visit. The step 3 branch below is the one place
            // here that turns it back on.
            Session["CreateNewRevision"] = "false";
            ViewBag.NewRevision = "false";
            LTWorkRequest ltWR = new LTWorkRequest();
            try
            {
                // canAccess is set by the DMO. A value of 0 sends the user to the unauthorized
                // view before anything else is checked.
                ltWR = LotTravDMO.GetLTWorkRequestItemForRead(issueID, out canAccess, (int)Session["UserID"]);
                if (canAccess == 0)
                {
                    return View("UnAuthorizedAccess");
                }


                if ((int)Session["UserID"] == ltWR.OriginatorID)
                {
                    ViewBag.IsOriginator = "true";
                }
                else
                {
                    ViewBag.IsOriginator = "false";

                }

                // The user counts as an approver when they appear in the pending approver list for
                // the request's current step. The result is stored as the strings "true" and
                // "false", and the later branches compare against those strings.
                if (MiscDMO.GetPendingApproversListByDocument(issueID, ltWR.CurrentStep, (int)DocumentType.LotTraveler).Find(al => al.UserID == (int)Session["UserID"]) == null)
                {
                    ViewBag.IsApprover = "false";
                }
                else
                {
                    ViewBag.IsApprover = "true";
                }

                // A closed request always goes to the read-only page, whatever its step. This is
                // why the close-date test inside the steps 1–2 branch always passes.
                if (ltWR.CloseDate != null)
                {
                    return RedirectToAction("WorkRequestReadOnly", new { issueID = issueID });

                }

                // At step 0, a record locked by another user is shown read-only. An unlocked
                // record, or one locked by the current user, falls through to the edit view.
                if (ltWR.CurrentStep == 0)
                {
                    if (ltWR.RecordLockIndicator == true)
                    {
                        if (ltWR.RecordLockedBy != (int)Session["UserID"])
                            return RedirectToAction("WorkRequestReadOnly", new { issueID = issueID });
                    }
                }
                else if (ltWR.CurrentStep >= 1 && ltWR.CurrentStep < 3)
                {

                    if (ltWR.CloseDate == null)
                    {
                        // For steps 1 and 2, approvers and admins get the approval page and
                        // everyone else gets read-only. A missing IsAdmin session value makes the
                        // cast throw.
                        if (ViewBag.IsApprover == "true" || (bool)Session["IsAdmin"])
                        {
                            return RedirectToAction("WorkRequestApproval", new { issueID = issueID });
                        }
                        else
                        {
                            return RedirectToAction("WorkRequestReadOnly", new { issueID = issueID });
                        }
                    }


                }
                else if (ltWR.CurrentStep == 3)
                {
                    // At step 3, a pending approver gets the revision page, unless another user
                    // holds the lock. Setting CreateNewRevision to "true" here means the next
                    // change posted from that page creates a new revision rather than updating
                    // this one.
                    if (!(ltWR.RecordLockIndicator == true && ltWR.RecordLockedBy != (int)Session["UserID"]) && ViewBag.IsApprover != "false")
                    {
                        Session["CreateNewRevision"] = "true";
                        ViewBag.NewRevision = "true";
                        ltWR = LotTravDMO.GetLTWorkRequestItem(issueID, out canAccess, (int)Session["UserID"]);
                        return RedirectToAction("WorkRequestRevision", new { workRequestID = issueID });
                    }
                    else
                    {
                        return RedirectToAction("WorkRequestReadOnly", new { issueID = issueID });
                    }
                }

                // Reached for step 0 and for any step above 3. It reloads the item with
                // GetLTWorkRequestItem and fills the lookup lists and revision history the edit
                // view needs.
                ltWR = LotTravDMO.GetLTWorkRequestItem(issueID, out canAccess, (int)Session["UserID"]);
                ViewBag.Departments = MiscDMO.GetDepartments();
                ViewBag.AffectedModules = MiscDMO.GetModules();
                ViewBag.WorkReqRevisionList = LotTravDMO.GetWorkReqRevisions(ltWR.SWRNumber);

                return View(ltWR);
            }
            catch (Exception ex)
            {
                string errorComment = ex.Message.ToString().Trim().Length > 500 ? "Issue=" + ltWR.SWRNumber.ToString() + ex.Message.ToString().Substring(0, 250) : ex.Message.ToString();
                Functions.WriteEvent(User.Identity.Name + "\r\n Edit WorkRequest - LotTraveler\r\n" + (ex.InnerException == null ? ex.Message : ex.InnerException.ToString()), EventLogEntryType.Error);
                EventLogDMO.Add(new WinEventLog() { IssueID = ltWR.SWRNumber, UserID = User.Identity.Name, DocumentType = "Lot Traveler", OperationType = "Error", Comments = "Edit WorkRequest - " + errorComment });
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Saves header changes from the revision page. If the session flag is still "true", it
        /// clears the flag and creates a new revision owned by the current user, notifies the
        /// revision list, and returns the new ID as text. Otherwise it updates the existing record
        /// and returns empty text.
        /// </summary>
        public ActionResult SaveRevision(LTWorkRequest model)
        {


            try
            {

                // ToString on a missing session entry throws, so this action assumes Edit has
                // already run in the session and set the flag.
                if (Session["CreateNewRevision"].ToString() == "true")
                {
                    ViewBag.NewRevision = "false";
                    // The flag is cleared before the revision is created. If creation throws, the
                    // flag stays "false" and the next save updates in place instead of retrying
                    // the revision.
                    Session["CreateNewRevision"] = "false";

                    model.OriginatorID = (int)Session["UserID"];
                    int newRevisionID = LotTravDMO.CreateWorkRequestRevision(model, (int)Session["UserID"]);
                    NotifyfWorkRequestRevisionChange(newRevisionID);
                    return Content(newRevisionID.ToString());
                }
                else
                {
                    LotTravDMO.UpdateWorkRequest(model, (int)Session["UserID"]);
                    return Content("");
                }
            }
            catch (Exception ex)
            {
                string errorComment = ex.Message.ToString().Trim().Length > 500 ? "Issue=" + model.SWRNumber.ToString() + ex.Message.ToString().Substring(0, 250) : ex.Message.ToString();
                Functions.WriteEvent(User.Identity.Name + "\r\n SaveRevision - LotTraveler\r\n" + (ex.InnerException == null ? ex.Message : ex.InnerException.ToString()), EventLogEntryType.Error);
                EventLogDMO.Add(new WinEventLog() { IssueID = model.SWRNumber, UserID = User.Identity.Name, DocumentType = "Lot Traveler", OperationType = "Error", Comments = "SaveRevision - " + errorComment });
                throw new Exception(ex.Message);
            }
        }


        /// <summary>
        /// Renders the read-only page with the same lookup lists as Edit. canAccess is filled in
        /// but not tested here.
        /// </summary>
        public ActionResult WorkRequestReadOnly(int issueID)
        {
            int canAccess = 1;

            LTWorkRequest ltWR = new LTWorkRequest();
            try
            {
                ltWR = LotTravDMO.GetLTWorkRequestItemForRead(issueID, out canAccess, (int)Session["UserID"]);
                ViewBag.Departments = MiscDMO.GetDepartments();
                ViewBag.AffectedModules = MiscDMO.GetModules();
                ViewBag.WorkReqRevisionList = LotTravDMO.GetWorkReqRevisions(ltWR.SWRNumber);



                return View(ltWR);
            }
            catch (Exception ex)
            {
                string errorComment = ex.Message.ToString().Trim().Length > 500 ? "Issue=" + issueID.ToString() + ex.Message.ToString().Substring(0, 250) : ex.Message.ToString();
                Functions.WriteEvent(User.Identity.Name + "\r\n WorkRequestReadOnly - LotTraveler\r\n" + (ex.InnerException == null ? ex.Message : ex.InnerException.ToString()), EventLogEntryType.Error);
                EventLogDMO.Add(new WinEventLog() { IssueID = issueID, UserID = User.Identity.Name, DocumentType = "Lot Traveler", OperationType = "Error", Comments = "WorkRequestReadOnly - " + errorComment });
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Shows the approval page, or redirects to read-only when another user holds the record
        /// lock. It does not look at the current step itself; Edit routes steps 1 and 2 here.
        /// </summary>
        public ActionResult WorkRequestApproval(int issueID)
        {
            int canAccess = 1;

            LTWorkRequest ltWR = new LTWorkRequest();
            try
            {
                ltWR = LotTravDMO.GetLTWorkRequestItemForRead(issueID, out canAccess, (int)Session["UserID"]);

                if (MiscDMO.GetPendingApproversListByDocument(issueID, ltWR.CurrentStep, (int)DocumentType.LotTraveler).Find(al => al.UserID == (int)Session["UserID"]) == null)
                {
                    ViewBag.IsApprover = "false";

                }
                else
                {
                    ViewBag.IsApprover = "true";

                }
                
                if (ltWR.RecordLockIndicator == true)
                {
                    if (ltWR.RecordLockedBy != (int)Session["UserID"])
                        return RedirectToAction("WorkRequestReadOnly", new { issueID = issueID });
                }


                // The item is loaded twice: first through the read variant for the approver and
                // lock checks, then through GetLTWorkRequestItem for the model the view renders.
                ltWR = LotTravDMO.GetLTWorkRequestItem(issueID, out canAccess, (int)Session["UserID"]);
                ViewBag.Departments = MiscDMO.GetDepartments();
                ViewBag.AffectedModules = MiscDMO.GetModules();
                ViewBag.WorkReqRevisionList = LotTravDMO.GetWorkReqRevisions(ltWR.SWRNumber);



                return View(ltWR);
            }
            catch (Exception ex)
            {
                string errorComment = ex.Message.ToString().Trim().Length > 500 ? "Issue=" + issueID.ToString() + ex.Message.ToString().Substring(0, 250) : ex.Message.ToString();
                Functions.WriteEvent(User.Identity.Name + "\r\n WorkRequestApproval - LotTraveler\r\n" + (ex.InnerException == null ? ex.Message : ex.InnerException.ToString()), EventLogEntryType.Error);
                EventLogDMO.Add(new WinEventLog() { IssueID = issueID, UserID = User.Identity.Name, DocumentType = "Lot Traveler", OperationType = "Error", Comments = "WorkRequestApproval - " + errorComment });
                throw new Exception(ex.Message);

            }

        }
        
        public ActionResult GetWorkRequestRevision(int workRequestID)
        {
            int canAccess = 1;

            LotTravDMO.GetLTWorkRequestItemForRead(workRequestID, out canAccess, (int)Session["UserID"]);


            return Content("");

        }

        /// <summary>
        /// Renders a work request as a PDF through the PdfViewController base. On failure it logs
        /// and returns empty content instead of rethrowing.
        /// </summary>
        public ActionResult DisplayWorkRequestPDF( int workRequestID)
        {
            WorkRequestPdf model = new WorkRequestPdf();
            try
            {
                model = LotTravDMO.GetLTWorkRequestItemPDF(workRequestID);
                return ViewPdf("", "WorkRequestPDF", model);
            }
            catch (Exception ex)
            {
                Functions.WriteEvent(User.Identity.Name + "\r\n DisplayWorkRequestPDF - LotTraveler\r\n" + (ex.InnerException == null ? ex.Message : ex.InnerException.ToString()), EventLogEntryType.Error);
                // If the lookup itself threw, model is still the blank instance created above, so
                // the log entry carries its default SWRNumber.
                EventLogDMO.Add(new WinEventLog() { IssueID = model.SWRNumber, UserID = User.Identity.Name, DocumentType = "LotTravler", OperationType = "Generate PDF", Comments = ex.Message });
                return Content("");
            }


        }

        /// <summary>
        /// Opens the revision page, but falls back to read-only when any of four conditions holds:
        /// another user's lock, the user not being a pending approver, the request not being the
        /// current revision, or a close date being set. This action has no try/catch, so errors
        /// propagate unlogged.
        /// </summary>
        public ActionResult WorkRequestRevision(int workRequestID)
        {
            int canAccess = 1;

            LTWorkRequest ltWR = LotTravDMO.GetLTWorkRequestItemForRead(workRequestID, out canAccess, (int)Session["UserID"]);


           
            if (MiscDMO.GetPendingApproversListByDocument(workRequestID, ltWR.CurrentStep, (int)DocumentType.LotTraveler).Find(al => al.UserID == (int)Session["UserID"]) == null)
            {
                ViewBag.IsApprover = "false";

            }
            else
            {
                ViewBag.IsApprover = "true";

            }
            if ((ltWR.RecordLockIndicator == true && ltWR.RecordLockedBy != (int)Session["UserID"]) || ViewBag.IsApprover == "false" || !ltWR.IsCurrentRevision || ltWR.CloseDate.HasValue)
            {
                return RedirectToAction("WorkRequestReadOnly", new { issueID = workRequestID });

            }

            ltWR = LotTravDMO.GetLTWorkRequestItem(workRequestID, out canAccess, (int)Session["UserID"]);
            ViewBag.Departments = MiscDMO.GetDepartments();
            ViewBag.AffectedModules = MiscDMO.GetModules();
            ViewBag.WorkReqRevisionList = LotTravDMO.GetWorkReqRevisions(ltWR.SWRNumber);



            return View(ltWR);
            
            
        }

        
        /// <summary>
        /// Plain save from the edit page. It resets the revision flag so the update never creates a
        /// revision, and it reports errors as response text instead of throwing.
        /// </summary>
        [HttpPost]
        public ActionResult Edit(LTWorkRequest model)
        {
            try
            {
                Session["CreateNewRevision"] = "false";
                LotTravDMO.UpdateWorkRequest(model, (int)Session["UserID"]);

            }
            catch (Exception ex)
            {
                return Content(ex.Message);
            }

            string returnString = "Successfully Saved";
            return Content(returnString);

        }

        /// <summary>
        /// Lookup endpoints for cascading lists. Results are returned as JSON that GET requests may
        /// read.
        /// </summary>
        public JsonResult GetBaseFlowLocations(string baseFlow)
        {
            List<BaseFlowLocation> bfLocation = LotTravDMO.GetBaseFlowLocations(baseFlow);

           return Json(bfLocation, JsonRequestBehavior.AllowGet);
        }

        public JsonResult GetMaterialRecord(int materialID)
        {
            LTMaterial material = LotTravDMO.GetMaterialRecord(materialID);

            return Json(material, JsonRequestBehavior.AllowGet);
        }

        public JsonResult GetBaseFlowOperations(string baseFlow, string location)
        {
            List<BaseFlowOperations> bfOperations = LotTravDMO.GetBaseFlowOperations(baseFlow,location);

            return Json(bfOperations, JsonRequestBehavior.AllowGet);
        }
         
        /// <summary>
        /// Kendo grid read. ToDataSourceResult applies the grid's paging, sorting and filtering to
        /// the material list for the given request.
        /// </summary>
        public ActionResult GetMaterialDetails([DataSourceRequest]DataSourceRequest request,int workRequestID)
        {
            return Json(LotTravDMO.GetMaterialDetails(workRequestID).ToDataSourceResult(request));
        }

        public JsonResult GetPartNumbers()
        {
            List<PartNumberAttrib> mDocs = LotTravDMO.GetPartNumbers();

            return Json(mDocs, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Kendo grid create. The model is inserted only when it is non-null and valid. It is
        /// echoed back with ModelState so the grid can show validation errors, and exceptions
        /// become a DataSourceResult with Errors set.
        /// </summary>
        [AcceptVerbs(HttpVerbs.Post)]
        public ActionResult InsertMaterialDetail([DataSourceRequest] DataSourceRequest request, LTMaterialViewModel model)
        {
            
            try
            {
                // Reading the flag throws if it was never set in the session, and the catch turns
                // that into a grid error.
                string createNewRevision = Session["CreateNewRevision"].ToString();
                if (model != null && ModelState.IsValid)
                {

                    LotTravDMO.InsertMaterialDetail(model, (int)Session["UserID"]);
                }
                return Json(new LTMaterialViewModel[] { model }.ToDataSourceResult(request, ModelState));
            }
            catch (Exception ex)
            {
                return Json(new DataSourceResult { Errors = ex.Message });
            }
        }

        [AcceptVerbs(HttpVerbs.Post)]
        public ActionResult UpdateMaterialDetail([DataSourceRequest] DataSourceRequest request, LTMaterialViewModel model)
        {

            try
            {
                if (model != null && ModelState.IsValid)
                {

                    LotTravDMO.UpdateMaterialDetail(model, (int)Session["UserID"]);
                }
                return Json(new LTMaterialViewModel[] { model }.ToDataSourceResult(request, ModelState));
            }
            catch (Exception ex)
            {
                return Json(new DataSourceResult { Errors = ex.Message });
            }
        }

        /// <summary>
        /// Adds a material line from the revision page. When the flag is "true", the flag is
        /// cleared, a revision is created, and the line is re-pointed at the new revision's ID
        /// before insertion, so the line lands on the new revision and not the old one.
        /// </summary>
        public ActionResult AddMaterialDetailRevision(LTWorkRequest model)
        {

            LTMaterial matD = model.LTMaterial;
            // model.LTMaterial is dereferenced here, so a request without a material line throws
            // before the null check further down is reached.
            int originalDetailID = model.LTMaterial.ID;
            int newWorkReqID = model.ID;
            if (Session["CreateNewRevision"].ToString() == "true")
            {
                Session["CreateNewRevision"] = "false";
                newWorkReqID = LotTravDMO.CreateWorkRequestRevision(model, (int)Session["UserID"]);
                matD.LTWorkRequestID = newWorkReqID;
                // The new-revision path skips the ModelState check that the in-place path applies.
                LotTravDMO.InsertMaterialDetail(matD, (int)Session["UserID"]);
                NotifyfWorkRequestRevisionChange(newWorkReqID);
            }
            else
            {
                if (matD != null && ModelState.IsValid)
                {
                    LotTravDMO.InsertMaterialDetail(matD, (int)Session["UserID"]);
                }

            }
            // Returns the ID of whichever work request now holds the change: the new revision's ID
            // after a revision, or model.ID when the change was made in place.
            return Content(newWorkReqID.ToString());
        }

        /// <summary>
        /// Same revision pattern as the add action. On a new revision, the line's original ID is
        /// passed so the DMO can locate the matching line on the new revision; otherwise the line
        /// is updated in place.
        /// </summary>
        public ActionResult UpdateMaterialDetailRevision(LTWorkRequest model)
        {

            LTMaterial matD = model.LTMaterial;
            int originalDetailID = model.LTMaterial.ID;
            int newWorkReqID = model.ID;
            if (Session["CreateNewRevision"].ToString() == "true")
            {
                Session["CreateNewRevision"] = "false";
                newWorkReqID = LotTravDMO.CreateWorkRequestRevision(model, (int)Session["UserID"]);
                matD.LTWorkRequestID = newWorkReqID;

                
                LotTravDMO.UpdateMaterialDetailRevision(matD, originalDetailID);
                NotifyfWorkRequestRevisionChange(newWorkReqID);
            }
            else
            {
                if (matD != null && ModelState.IsValid)
                {
                    LotTravDMO.UpdateMaterialDetail(matD, (int)Session["UserID"]);
                }

            }
            return Content(newWorkReqID.ToString());
        }


        /// <summary>
        /// Kendo grid destroy. On success the deleted model is echoed back with ModelState;
        /// exceptions become grid errors.
        /// </summary>
        public ActionResult DeleteMaterialDetail([DataSourceRequest] DataSourceRequest request, LTMaterialViewModel model)
        {

            try
            {
                if (model != null && ModelState.IsValid)
                {
                    LotTravDMO.DeleteMaterialDetail(model.ID);
                }
            }
            catch (Exception ex)
            {
                return Json(new DataSourceResult { Errors = ex.Message });
            }

            return Json(new LTMaterialViewModel[] { model }.ToDataSourceResult(request, ModelState));
        }

        /// <summary>
        /// Delete counterpart of the material revision actions. On a new revision it calls
        /// DeleteMaterialDetailRevision with the original line ID after creating the revision.
        /// </summary>
        public ActionResult DeleteMaterialDetailRevision(LTWorkRequest model)
        {

            LTMaterial matD = model.LTMaterial;
            
            int newWorkReqID = model.ID;
            if (Session["CreateNewRevision"].ToString() == "true")
            {
                Session["CreateNewRevision"] = "false";

               
                newWorkReqID = LotTravDMO.CreateWorkRequestRevision(model, (int)Session["UserID"]);
                matD.LTWorkRequestID = newWorkReqID;
                LotTravDMO.DeleteMaterialDetailRevision(matD.ID);

                NotifyfWorkRequestRevisionChange(newWorkReqID);
            }
            else
            {
                if (matD != null && ModelState.IsValid)
                {
                     LotTravDMO.DeleteMaterialDetail(matD.ID);
                }

            }
            return Content(newWorkReqID.ToString());
        }

        /// <summary>
        /// Kendo grid read of the hold steps defined on a work request.
        /// </summary>
        public ActionResult GetHoldSteps([DataSourceRequest]DataSourceRequest request, int workRequestID)
        {
            return Json(LotTravDMO.GetHoldSteps(workRequestID).ToDataSourceResult(request));
        }

        /// <summary>
        /// Kendo grid create for a hold step. It stamps UpdatedBy with the session user before
        /// inserting, and there is no try/catch, so failures propagate.
        /// </summary>
        public ActionResult InsertHoldStep([DataSourceRequest] DataSourceRequest request, LTHoldStep model)
        {
           
            if (model != null && ModelState.IsValid)
            {
                model.UpdatedBy = (int)Session["UserID"];
                LotTravDMO.InsertHoldStep(model);
            }

            return Json(new[] { model }.ToDataSourceResult(request, ModelState));

        }

        /// <summary>
        /// Revision-aware hold step update. When the flag is "true", the step is moved to the new
        /// revision's ID and written through UpdateHoldStepRevision. Otherwise it is updated in
        /// place with UpdatedBy set. The response text is the ID of the work request that holds the
        /// change.
        /// </summary>
        public ActionResult UpdateHoldStepRevision(LTWorkRequest model)
        {
            LTHoldStep ltHoldStep = model.LTHoldStep;
            int newWorkReqID = model.ID;
            if (Session["CreateNewRevision"].ToString()=="true")
            {
                Session["CreateNewRevision"] = "false";
                newWorkReqID = LotTravDMO.CreateWorkRequestRevision(model, (int)Session["UserID"]);

                ltHoldStep.LTWorkRequestID = newWorkReqID;
                LotTravDMO.UpdateHoldStepRevision(ltHoldStep);

                NotifyfWorkRequestRevisionChange(newWorkReqID);
            }
            else
            { 
                if (ltHoldStep != null && ModelState.IsValid)
                {
                    ltHoldStep.UpdatedBy = (int)Session["UserID"];
                    LotTravDMO.UpdateHoldStep(ltHoldStep);

                }
           
            }
            return Content(newWorkReqID.ToString());
        }


        /// <summary>
        /// Revision-aware hold step insert, following the same flag and ID handoff as the update
        /// action above.
        /// </summary>
        public ActionResult InsertHoldStepRevision(LTWorkRequest model)
        {
            LTHoldStep ltHoldStep = model.LTHoldStep;
            int newWorkReqID = model.ID;
            if (Session["CreateNewRevision"].ToString() == "true")
            {
                Session["CreateNewRevision"] = "false";
                newWorkReqID = LotTravDMO.CreateWorkRequestRevision(model, (int)Session["UserID"]);

                ltHoldStep.LTWorkRequestID = newWorkReqID;
                LotTravDMO.InsertHoldStepRevision(ltHoldStep);

                NotifyfWorkRequestRevisionChange(newWorkReqID);
            }
            else
            {
                if (ltHoldStep != null && ModelState.IsValid)
                {
                    ltHoldStep.UpdatedBy = (int)Session["UserID"];
                    LotTravDMO.InsertHoldStep(ltHoldStep);

                }

            }
            return Content(newWorkReqID.ToString());
        }

        /// <summary>
        /// Revision-aware hold step delete. In place, DeleteHoldStep also receives the user ID; the
        /// revision path passes the step ID alone.
        /// </summary>
        public ActionResult DeleteHoldStepRevision(LTWorkRequest model)
        {
            LTHoldStep ltHoldStep = model.LTHoldStep;
            int newWorkReqID = model.ID;
            if (Session["CreateNewRevision"].ToString() == "true")
            {
                Session["CreateNewRevision"] = "false";
                newWorkReqID = LotTravDMO.CreateWorkRequestRevision(model, (int)Session["UserID"]);

                ltHoldStep.LTWorkRequestID = newWorkReqID;
                LotTravDMO.DeleteHoldStepRevision(ltHoldStep.ID);

                NotifyfWorkRequestRevisionChange(newWorkReqID);
            }
            else
            {
                if (ltHoldStep != null && ModelState.IsValid)
                {
                    LotTravDMO.DeleteHoldStep(ltHoldStep.ID, (int)Session["UserID"]);

                }

            }
            return Content(newWorkReqID.ToString());
        }


        /// <summary>
        /// Void endpoint that updates a hold step without stamping UpdatedBy and returns no status
        /// to the caller.
        /// </summary>
        public void UpdateHoldStep(LTHoldStep model)
        {
            if (model != null && ModelState.IsValid)
            {
                LotTravDMO.UpdateHoldStep(model);

            }
        }

        /// <summary>
        /// Kendo grid destroy for hold steps. It echoes the model back, or returns the exception
        /// text as a grid error.
        /// </summary>
        [AcceptVerbs(HttpVerbs.Post)]
        public ActionResult DeleteHoldStep([DataSourceRequest] DataSourceRequest request, LTHoldStep model)
        {
            
            try
            {
                if (model != null && ModelState.IsValid)
                {
                    LotTravDMO.DeleteHoldStep(model.ID, (int)Session["UserID"]);
                }
            }
            catch (Exception ex)
            {
                return Json(new DataSourceResult { Errors = ex.Message });
            }

            var results = new List<LTHoldStep> { model };

            return Json(results.ToDataSourceResult(request, ModelState));
        }

        /// <summary>
        /// Returns the attachment partial for a work-request hold step. The Revision variant loads
        /// the same data into a different partial.
        /// </summary>
        public ActionResult GetHoldStep(int holdStepID)
        {
            LTHoldStep model = LotTravDMO.GetHoldStep(holdStepID);
            return PartialView("_HoldStepAttachments", model);
        }

        public ActionResult GetHoldStepRevision(int holdStepID)
        {
            LTHoldStep model = LotTravDMO.GetHoldStep(holdStepID);
            return PartialView("_HoldStepAttachmentsRevision", model);
        }

        /// <summary>
        /// Loads a hold step belonging to a lot traveler, which is a different record type from the
        /// work-request hold step above.
        /// </summary>
        public ActionResult GetLotTravHoldStepRevision(int ltHoldStepID)
        {
            LTLotTravelerHoldSteps model = LotTravDMO.GetLotTravHoldStep(ltHoldStepID);
            return PartialView("_LotTravHoldStepAttachRev", model);
        }

        public ActionResult GetHoldStepAttachments([DataSourceRequest]DataSourceRequest request, int holdStepID)
        {
            return Json(LotTravDMO.GetHoldStepAttachemnts(holdStepID).ToDataSourceResult(request));
        }

        public ActionResult GetLTHoldStepAttachments([DataSourceRequest]DataSourceRequest request, int ltHoldStepID)
        {
            return Json(LotTravDMO.GetLotTravHoldStepAttachemnts(ltHoldStepID).ToDataSourceResult(request));
        }
        
        
        /// <summary>
        /// Removes a hold step attachment through the same DMO delete used for work request
        /// attachments. Errors are logged and rethrown, not returned to the grid.
        /// </summary>
        [AcceptVerbs(HttpVerbs.Post)]
        public ActionResult DeleteHoldStepAttachment([DataSourceRequest] DataSourceRequest request, LTWorkRequestAttachment model)
        {
            try
            {
                if (model != null && ModelState.IsValid)
                {
                    LotTravDMO.DeleteWorkRequestAttachment(model.ID);
                }
            }
            catch (Exception ex)
            {
                // Same truncation as elsewhere, but prefixed with "Delete =" and the attachment
                // ID. A null model would make this line throw inside the catch.
                string errorComment = ex.Message.ToString().Trim().Length > 500 ? "Delete =" + model.ID.ToString() + "  " + ex.Message.ToString().Substring(0, 250) : ex.Message.ToString();
                Functions.WriteEvent(User.Identity.Name + "\r\n AttachmentID Work Request\r\n" + ex.Message.ToString(), EventLogEntryType.Error);
                EventLogDMO.Add(new WinEventLog() { UserID = User.Identity.Name, OperationType = "Error", Comments = errorComment });
                throw new Exception(ex.Message);
            }

            return Json(new[] { model }.ToDataSourceResult(request, ModelState));
        }

        public ActionResult GetWorkRequestAttachments([DataSourceRequest]DataSourceRequest request, int workRequestID)
        {
            return Json(LotTravDMO.GetWorkRequestAttachments(workRequestID).ToDataSourceResult(request));
        }

        /// <summary>
        /// Kendo grid update of an attachment's editable fields. It has no try/catch, so failures
        /// propagate.
        /// </summary>
        [AcceptVerbs(HttpVerbs.Post)]
        public ActionResult UpdateWorkRequestAttachment([DataSourceRequest] DataSourceRequest request, LTWorkRequestAttachment model)
        {
            if (model != null && ModelState.IsValid)
            {
                LotTravDMO.UpdateWorkRequestAttachment(model);
            }

            return Json(new LTWorkRequestAttachment[] { model }.ToDataSourceResult(request, ModelState));
        }

        /// <summary>
        /// Revision-aware attachment update. On a new revision, the attachment is re-pointed at the
        /// new work request ID and the original attachment ID is passed along.
        /// </summary>
        public ActionResult UpdateWorkRequestAttachmentRevision(LTWorkRequest model)
        {
            LTWorkRequestAttachment wrAttach = model.WorkRequestAttachment;
            int originalDetailID = model.WorkRequestAttachment.ID;
            int newWorkReqID = model.ID;
            if (Session["CreateNewRevision"].ToString() == "true")
            {
                Session["CreateNewRevision"] = "false";
                newWorkReqID = LotTravDMO.CreateWorkRequestRevision(model, (int)Session["UserID"]);
                wrAttach.WorkRequestID = newWorkReqID;


                LotTravDMO.UpdateWorkRequestAttachmentRevision(wrAttach, originalDetailID);
                NotifyfWorkRequestRevisionChange(newWorkReqID);
            }
            else
            {
                if (wrAttach != null && ModelState.IsValid)
                {
                    LotTravDMO.UpdateWorkRequestAttachment(wrAttach);
                }

            }
            return Content(newWorkReqID.ToString());
        }


        /// <summary>
        /// Kendo grid destroy for work request attachments. Failures are logged to both logs and
        /// rethrown.
        /// </summary>
        [AcceptVerbs(HttpVerbs.Post)]
        public ActionResult DeleteWorkRequestAttachment([DataSourceRequest] DataSourceRequest request, LTWorkRequestAttachment model)
        {
            try
            {
                if (model != null && ModelState.IsValid)
                {
                    LotTravDMO.DeleteWorkRequestAttachment(model.ID);
                }
            }
            catch (Exception ex)
            {
                string errorComment = ex.Message.ToString().Trim().Length > 500 ? "Delete =" + model.ID.ToString() + "  " + ex.Message.ToString().Substring(0, 250) : ex.Message.ToString();
                Functions.WriteEvent(User.Identity.Name + "\r\n AttachmentID WorkRequiest\r\n" + ex.Message.ToString(), EventLogEntryType.Error);
                EventLogDMO.Add(new WinEventLog() { UserID = User.Identity.Name, OperationType = "Error", Comments = errorComment });
                throw new Exception(ex.Message);
                 }
           
            return Json(new LTWorkRequestAttachment[] { model }.ToDataSourceResult(request, ModelState));
        }
        
        /// <summary>
        /// Revision-aware attachment delete, following the same flag handoff as the material and
        /// hold step revision actions.
        /// </summary>
        public ActionResult DeleteWorkRequestAttachmentRevision(LTWorkRequest model)
        {

            LTWorkRequestAttachment wrAttach = model.WorkRequestAttachment;
            int originalDetailID = model.WorkRequestAttachment.ID;
            int newWorkReqID = model.ID;
            if (Session["CreateNewRevision"].ToString() == "true")
            {
                Session["CreateNewRevision"] = "false";
                newWorkReqID = LotTravDMO.CreateWorkRequestRevision(model, (int)Session["UserID"]);
                wrAttach.WorkRequestID = newWorkReqID;
                LotTravDMO.DeleteWorkRequestAttachmentRevision(wrAttach.ID);
                NotifyfWorkRequestRevisionChange(newWorkReqID);
            }
            else
            {
                if (wrAttach != null && ModelState.IsValid)
                {                   
                     LotTravDMO.DeleteWorkRequestAttachment(wrAttach.ID);
                }

            }
            return Content(newWorkReqID.ToString());
        }


        /// <summary>
        /// Stores each uploaded file under &lt;attachment
        /// folder&gt;LotTraveler\&lt;swrNo&gt;\&lt;GUID&gt;&lt;extension&gt;, creating the folder
        /// on first use, and records the original file name against the GUID. Naming files by GUID
        /// lets two uploads with the same name coexist.
        /// </summary>
        public ActionResult AttachSaveWorkRequest(IEnumerable<HttpPostedFileBase> files, int workRequestID, int currentRevision, Int32 swrNo, string comments, string docType)
        {
            if (files != null)
            {
                foreach (var file in files)
                {

                    // Path.GetFileName strips any client-side directory part, so only the bare
                    // name is stored in the record.
                    var fileName = Path.GetFileName(file.FileName);
                    var fileExtension = Path.GetExtension(file.FileName);

                   

                    var directory = new DirectoryInfo(Functions.GetAttachmentFolder()+ "LotTraveler\\" + swrNo);

                    if (!directory.Exists)
                    {
                        directory.Create();
                    }

                    string fileGUID = Guid.NewGuid().ToString();

                    var path = Path.Combine(Functions.GetAttachmentFolder()+ "LotTraveler\\" + swrNo+"\\", fileGUID + fileExtension);
                    file.SaveAs(path);

                    // LTHoldStepID is set to -1 here. HoldStepAttachSave sets the real hold step
                    // ID instead, and the record shape is otherwise the same.
                    LTWorkRequestAttachment wrAttachment = new LTWorkRequestAttachment()
                    {
                         WorkRequestID = workRequestID,
                         FileGUID=fileGUID,
                        LTHoldStepID = -1,
                         FileName = fileName,
                         UploadedByID = (int)Session["UserID"],
                        DocType=docType,
                        Comments=comments
                        
                    };
                    LotTravDMO.InsertWorkRequestAttachment(wrAttachment);
                }
            }


            return Content("");


        }

        
        /// <summary>
        /// Upload from the revision page. It first applies the revision comments and, if the flag
        /// is "true", creates and announces a new revision. Each file is then saved to disk and
        /// inserted through the revision or plain DMO call, depending on whether a revision was
        /// just created.
        /// </summary>
        public ActionResult AttachSaveWorkRequestRevision(IEnumerable<HttpPostedFileBase> files, int workRequestID, int currentRevision, Int32 swrNo, string revComments, string docType, string attachComments)
        {

            bool isNewRevision = false;
            int newRevisionID = -1;

            int canAccess = 1;
            LTWorkRequest ltWorkRequest = LotTravDMO.GetLTWorkRequestItemForRead(workRequestID, out canAccess, (int)Session["UserID"]);
            // The comments are set on the freshly read request so that CreateWorkRequestRevision
            // receives them with the rest of the current data.
            ltWorkRequest.RevisionComments = revComments;

            if (Session["CreateNewRevision"].ToString() == "true")
            {
                isNewRevision = true;

                Session["CreateNewRevision"] = "false";

                newRevisionID = LotTravDMO.CreateWorkRequestRevision(ltWorkRequest, (int)Session["UserID"]);
                NotifyfWorkRequestRevisionChange(newRevisionID);
            }

            if (files != null)
            {
                foreach (var file in files)
                {

                    var fileName = Path.GetFileName(file.FileName);
                    var fileExtension = Path.GetExtension(file.FileName);



                    var directory = new DirectoryInfo(Functions.GetAttachmentFolder() + "LotTraveler\\" + swrNo);

                    if (!directory.Exists)
                    {
                        directory.Create();
                    }

                    string fileGUID = Guid.NewGuid().ToString();

                    var path = Path.Combine(Functions.GetAttachmentFolder() + "LotTraveler\\" + swrNo + "\\", fileGUID + fileExtension);
                    file.SaveAs(path);

                    LTWorkRequestAttachment wrAttachment = new LTWorkRequestAttachment()
                    {
                        WorkRequestID = workRequestID,
                         FileGUID=fileGUID,
                        LTHoldStepID = -1,
                        FileName = fileName,
                        UploadedByID = (int)Session["UserID"],
                        DocType = docType,
                        Comments = attachComments

                    };
                    if (isNewRevision == true)
                    {
                        LotTravDMO.InsertWorkRequestAttachmentRevision(wrAttachment);
                    }
                    else
                    {

                        LotTravDMO.InsertWorkRequestAttachment(wrAttachment);
                    }
                }
            }


            return Content("");


        }

        /// <summary>
        /// Saves files for a work-request hold step. They share the SWR folder and GUID naming with
        /// the other attachments, and each record is tied to the hold step ID.
        /// </summary>
        public ActionResult HoldStepAttachSave(IEnumerable<HttpPostedFileBase> HoldStepAttachment, int holdStepID, int currentRevision, Int32 swrNo, string docType, string comments)
        {
            try
            {
                if (HoldStepAttachment != null)
                {
                    foreach (var file in HoldStepAttachment)
                    {

                        var fileName = Path.GetFileName(file.FileName);
                        var fileExtension = Path.GetExtension(file.FileName);

                       

                        var directory = new DirectoryInfo(Functions.GetAttachmentFolder() + "LotTraveler\\" + swrNo);

                        if (!directory.Exists)
                        {
                            directory.Create();
                        }

                        string fileGUID = Guid.NewGuid().ToString();


                        var path = Path.Combine(Functions.GetAttachmentFolder() + "LotTraveler\\" + swrNo + "\\", fileGUID + fileExtension);
                        // The file is written to disk before the database insert, so a failed
                        // insert leaves the file in place on disk.
                        file.SaveAs(path);

                        LTWorkRequestAttachment model = new LTWorkRequestAttachment()
                        {
                           FileGUID = fileGUID,
                            
                            LTHoldStepID = holdStepID,
                            FileName = fileName,
                            UploadedByID = (int)Session["UserID"],
                            DocType = docType,
                            Comments = comments
                        };

                        LotTravDMO.InsertLotHoldStepAttachment(model);

                    }
                }
            }
            catch (Exception ex)
            {
                string errorComment = ex.Message.ToString().Trim().Length > 500 ? "HoldStep=" + holdStepID.ToString() + ex.Message.ToString().Substring(0, 250) : ex.Message.ToString();
                Functions.WriteEvent(User.Identity.Name + "\r\n Approve\r\n" + ex.Message.ToString(), EventLogEntryType.Error);
                EventLogDMO.Add(new WinEventLog() { IssueID = holdStepID, UserID = User.Identity.Name, DocumentType = docTypeString, OperationType = "Error", Comments = "HoldStep Attachment - " + errorComment });
                throw new Exception(ex.Message);
            }

            return Content("");

        }

        /// <summary>
        /// Revision-aware variant of HoldStepAttachSave. The revision is created, and its
        /// notification sent, before the try block, so those failures skip the attachment error
        /// logging below.
        /// </summary>
        public ActionResult HoldStepAttachSaveRev(IEnumerable<HttpPostedFileBase> HoldStepAttachment, int workRequestID, int holdStepID, int currentRevision, Int32 swrNo, string docType, string comments, string revComments)
        {
            bool isNewRevision = false;
            int newRevisionID = -1;

            int canAccess = 1;
            LTWorkRequest ltWorkRequest = LotTravDMO.GetLTWorkRequestItemForRead(workRequestID, out canAccess, (int)Session["UserID"]);
            ltWorkRequest.RevisionComments = revComments;

            if (Session["CreateNewRevision"].ToString() == "true")
            {
                isNewRevision = true;

                Session["CreateNewRevision"] = "false";

                newRevisionID = LotTravDMO.CreateWorkRequestRevision(ltWorkRequest, (int)Session["UserID"]);
                NotifyfWorkRequestRevisionChange(newRevisionID);
            }
                try
            {
                if (HoldStepAttachment != null)
                {
                    foreach (var file in HoldStepAttachment)
                    {

                        var fileName = Path.GetFileName(file.FileName);
                        var fileExtension = Path.GetExtension(file.FileName);

                       

                        var directory = new DirectoryInfo(Functions.GetAttachmentFolder() + "LotTraveler\\" + swrNo);

                        if (!directory.Exists)
                        {
                            directory.Create();
                        }

                        string fileGUID = Guid.NewGuid().ToString();

                        var path = Path.Combine(Functions.GetAttachmentFolder() + "LotTraveler\\" + swrNo + "\\", fileGUID + fileExtension);
                        file.SaveAs(path);

                        LTWorkRequestAttachment model = new LTWorkRequestAttachment()
                        {
                             FileGUID=fileGUID,
                            LTHoldStepID = holdStepID,
                            FileName = fileName,
                            UploadedByID = (int)Session["UserID"],
                            DocType = docType,
                            Comments = comments
                        };

                        if (isNewRevision == true)
                        {
                            LotTravDMO.InsertLotHoldStepAttachmentRevision(model);
                        }
                        else
                        {

                            LotTravDMO.InsertLotHoldStepAttachment(model);
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                string errorComment = ex.Message.ToString().Trim().Length > 500 ? "HoldStep=" + holdStepID.ToString() + ex.Message.ToString().Substring(0, 250) : ex.Message.ToString();
                Functions.WriteEvent(User.Identity.Name + "\r\n Approve\r\n" + ex.Message.ToString(), EventLogEntryType.Error);
                EventLogDMO.Add(new WinEventLog() { IssueID = holdStepID, UserID = User.Identity.Name, DocumentType = docTypeString, OperationType = "Error", Comments = "HoldStep Attachment - " + errorComment });
                throw new Exception(ex.Message);
            }

            return Content("");

        }


        /// <summary>
        /// Thin pass-throughs that return the DMO's int result directly as the action result.
        /// </summary>
        public int GetRevisedWrkReqIDFromHoldStepID(int prevHoldStepID)
        {
            return LotTravDMO.GetRevisedWrkReqIDFromHoldStepID(prevHoldStepID);
        }

        public int GetRevisedWrkReqIDFromPreviousWrkReqID(int prevWorkRequestID)
        {
            return LotTravDMO.GetRevisedWrkReqIDFromPreviousWrkReqID(prevWorkRequestID);
        }



        /// <summary>
        /// Returns one attachment's stored details as JSON.
        /// </summary>
        public JsonResult GetWorkRequestAttachDetail(int wrAttachmentID)
        {
            LTWorkRequestAttachment wrAttachment = LotTravDMO.GetWorkRequestAttachDetail(wrAttachmentID);
            
            return Json(wrAttachment, JsonRequestBehavior.AllowGet);
        }

        /// <summary>
        /// Submits a request into the workflow. If the DMO reports affected rows, the step 1
        /// approvers are notified; with none, the request is approved at step 1 immediately. The
        /// response is "Redirect" for AJAX calls and "Invalid" for anything else.
        /// </summary>
        public ActionResult SubmitDocument(int workRequestID, int documentType)
        {
            int canAccess = 1;
            LTWorkRequest wr = new LTWorkRequest();
            try
            {
                int affectedRows = LotTravDMO.SubmitDocument(workRequestID, (int)Session["UserID"], documentType, out canAccess);

                if (canAccess == 0)
                {
                    return View("UnAuthorizedAccess");
                }

                if (affectedRows > 0)
                {
                    NotifyApprovers(workRequestID, 1, documentType);
                }
                else
                {
                    // Approve's loop advances past steps that need no further approval, so a
                    // submit with no affected rows can walk the request through several steps in
                    // one call.
                    Approve(workRequestID, 1, "", documentType);

                }

                wr = LotTravDMO.GetLTWorkRequestItemForRead(workRequestID, out canAccess, (int)Session["UserID"]);

                // Recomputes approver and originator status after the submit. The action returns
                // plain content, not a view.
                if (MiscDMO.GetPendingApproversListByDocument(workRequestID, wr.CurrentStep, documentType).Find(al => al.UserID == (int)Session["UserID"]) == null)
                {
                    ViewBag.IsApprover = "false";

                }
                else
                {
                    ViewBag.IsApprover = "true";

                }

                if ((int)Session["UserID"] == wr.OriginatorID)
                {
                    ViewBag.IsOriginator = "true";
                }
                else
                {
                    ViewBag.IsOriginator = "false";

                }




                if (Request.IsAjaxRequest())
                {
                    return Content("Redirect");
                }
                return Content("Invalid");
            }
            catch (Exception ex)
            {
                string errorComment = ex.Message.ToString().Trim().Length > 500 ? "Issue=" + workRequestID.ToString() + ex.Message.ToString().Substring(0, 250) : ex.Message.ToString();
                Functions.WriteEvent(User.Identity.Name + "\r\n SubmitDocument\r\n" + ex.Message.ToString(), EventLogEntryType.Error);
                EventLogDMO.Add(new WinEventLog() { IssueID = wr.SWRNumber, UserID = User.Identity.Name, DocumentType = docTypeString, OperationType = "Error", Comments = "SubmitDocument - " + errorComment });
                throw new Exception(ex.Message);
            }

        }

        /// <summary>
        /// Records the user's approval at currentStep. While the workflow call succeeds but reports
        /// canApprove as false, it moves to the next step, approves again and notifies that step's
        /// approvers. If a call returns true with canApprove true, everyone on the approval list is
        /// told the request is approved.
        /// </summary>
        public void Approve(int workRequestID, byte currentStep, string comments, int documentType)
        {
            int canAccess = 1;
            LTWorkRequest wr = LotTravDMO.GetLTWorkRequestItemForRead(workRequestID, out canAccess, (int)Session["UserID"]);
            try
            {
                bool canApprove = false;
                bool functionReturn = wfDMO.Approve(workRequestID, currentStep, comments, out canApprove, (int)Session["UserID"], documentType, wr.WorkFlowNumber);

                // Example: approving at step 1 with canApprove false leads to a call at step 2; if
                // that returns true with canApprove true, the loop stops and the approval notice
                // goes out. A false return at any point ends the loop with no final notice.
                while (functionReturn == true && canApprove == false)
                {
                    // currentStep is a byte, so the increment wraps from 255 to 0 without raising
                    // an error.
                    currentStep += 1;
                    functionReturn = wfDMO.Approve(workRequestID, currentStep, comments, out canApprove, (int)Session["UserID"], documentType, wr.WorkFlowNumber);
                    NotifyApprovers(workRequestID, currentStep, documentType); 
                }

                if (functionReturn == true && canApprove == true)
                {
                    NotifyApprovalOfWorkRequest(workRequestID);
            }

            }
            catch (Exception ex)
            {
                string errorComment = ex.Message.ToString().Trim().Length > 500 ? "Issue=" + workRequestID.ToString() + " Step:" + currentStep + " " + ex.Message.ToString().Substring(0, 250) : ex.Message.ToString();
                Functions.WriteEvent(User.Identity.Name + "\r\n Approve\r\n" + ex.Message.ToString(), EventLogEntryType.Error);
                EventLogDMO.Add(new WinEventLog() { IssueID = wr.SWRNumber, UserID = User.Identity.Name, DocumentType = "Lot Traveler", OperationType = "Error", Comments = "Approve - " + errorComment });
                throw new Exception(ex.Message);

            }
        }
        /// <summary>
        /// Records a rejection at currentStep and e-mails the rejection list. With no session user
        /// it redirects to the login page; Response.Redirect ends the request.
        /// </summary>
        public void Reject(int workRequestID, byte currentStep, string comments, int docType)
        {
            int canAccess = 1;
            LTWorkRequest wr = LotTravDMO.GetLTWorkRequestItemForRead(workRequestID, out canAccess, (int)Session["UserID"]);
            try
            {
                if (Session["UserID"] != null)
                {
                    wfDMO.Reject(workRequestID, currentStep, comments, (int)Session["UserID"], docType);
                    NotifyRejectionToOrginator(workRequestID);
                }
                else
                {
                    Response.Redirect("~/Account/Login");
                }
            }
            catch (Exception ex)
            {
                string errorComment = ex.Message.ToString().Trim().Length > 500 ? "Issue=" + workRequestID.ToString() + " Step:" + currentStep + " " + ex.Message.ToString().Substring(0, 250) : ex.Message.ToString();
                Functions.WriteEvent(User.Identity.Name + "\r\n Reject\r\n" + ex.Message.ToString(), EventLogEntryType.Error);
                EventLogDMO.Add(new WinEventLog() { IssueID = wr.SWRNumber, UserID = User.Identity.Name, DocumentType = "Lot Traveler", OperationType = "Error", Comments = "Reject - " + errorComment });
                throw new Exception(ex.Message);

            }

        }


        /// <summary>
        /// E-mails each distinct address from the rejection list, with the rejecting user's name in
        /// the template parameters. A send failure is logged for that address, and the loop goes on
        /// to the next one.
        /// </summary>
        public void NotifyRejectionToOrginator(int workRequestID)
        {
            List<string> emails = LotTravDMO.GetRejectionOrginatorEmailList(workRequestID).ToList().Distinct().ToList();

            int canLoad = 0;
            LTWorkRequest wr = LotTravDMO.GetLTWorkRequestItemForRead(workRequestID, out canLoad, (int)Session["UserID"]);
            string templateE = "WorkRequestReject.txt";
            string userEmail = string.Empty;
            string subject = "Work Request Rejection";
            string docName = "Work Request";
            foreach (var i in emails)
            {
                subject = "Work Request Rejection notice for Number " + wr.SWRNumber + ", - " + wr.Title;
                EmailNotification emailNotification = new EmailNotification(subject, ConfigurationManager.AppSettings["EmailTemplatesPath"]);
                // The template values are positional: SWR number, request ID, host URL, user name,
                // then document label. The other notifiers pass the same values minus the user
                // name.
                string[] templatepara = { wr.SWRNumber.ToString(), workRequestID.ToString(), GlobalVars.hostURL, Session["UserName"].ToString(), "Work Request" };
                userEmail = i;
                try
                {

                    emailNotification.SendNotificationEmail(templateE, GlobalVars.SENDER_EMAIL, docName, userEmail, null, subject, templatepara);
                }
                catch
                {
                    EventLogDMO.Add(new WinEventLog() { IssueID = wr.SWRNumber, UserID = User.Identity.Name, DocumentType = "Lot Traveler", OperationType = "Error", Comments = "Lot Traveler Notify Rejection:" + userEmail });

                }


            }
            // userEmail still holds the last address the loop reached, so the summary entry
            // records that one address, or an empty string when the list was empty. Failures
            // writing this entry are swallowed.
            try
            {

                EventLogDMO.Add(new WinEventLog() { IssueID = wr.SWRNumber, UserID = User.Identity.Name, DocumentType = "Work Request", OperationType = "Email", Comments = "Rejection: " + userEmail });
            }
            catch
            {
            }
        }
        /// <summary>
        /// E-mails the distinct approvers of the given step and writes one summary log entry
        /// listing them. Each address is appended to the summary before its send, so failed sends
        /// are still listed there, and also logged separately as errors.
        /// </summary>
        public void NotifyApprovers(int workRequestID, byte currentStep, int documentType)
        {
            string approvers = "";
            int canLoad = 0;
            LTWorkRequest wr = LotTravDMO.GetLTWorkRequestItemForRead(workRequestID, out canLoad, (int)Session["UserID"]);
            List<string> emails = MiscDMO.GetApproverEmailListByDocument(workRequestID, currentStep, documentType).ToList().Distinct().ToList();
            string templateE = "WorkRequestAssigned.txt";
            string userEmail = string.Empty;
            string subject = "Work Request Assignment";
            string docName = "";
            foreach (var i in emails)
            {
                subject = "Work Request Assignment notice for Number " + wr.SWRNumber + ", - " + wr.Title;
                EmailNotification emailNotification = new EmailNotification(subject, ConfigurationManager.AppSettings["EmailTemplatesPath"]);
                string[] templatepara = { wr.SWRNumber.ToString(), workRequestID.ToString(), GlobalVars.hostURL, "Work Request" };
                userEmail = i;
                try
                {
                    // Builds a comma-terminated list: two approvers give "a,b,".
                    approvers = approvers + i + ",";
                    emailNotification.SendNotificationEmail(templateE, GlobalVars.SENDER_EMAIL, docName, userEmail, null, subject, templatepara);

                }
                catch
                {
                    EventLogDMO.Add(new WinEventLog() { IssueID = wr.SWRNumber, UserID = User.Identity.Name, DocumentType = "Lot Traveler", OperationType = "Error", Comments = "WR Notify Approvers:" + userEmail });
                }
            }
            try
            {

                EventLogDMO.Add(new WinEventLog() { IssueID = wr.SWRNumber, UserID = User.Identity.Name, DocumentType = "Work Request", OperationType = "Email", Comments = "Approvers for Step " + currentStep.ToString() + ":" + approvers });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Sends the final approval notice to the list returned for the request and the current
        /// user. The first argument of 1 is passed through unchanged.
        /// </summary>
        public void NotifyApprovalOfWorkRequest(int workRequestID)
        {
            string approvers = "";
            int canLoad = 0;
            LTWorkRequest wr = LotTravDMO.GetLTWorkRequestItemForRead(workRequestID, out canLoad, (int)Session["UserID"]);
            List<string> emails = MiscDMO.GetWorkRequestApprovedNotifyList(1, workRequestID, (int)Session["UserID"]).Distinct().ToList();
            string templateE = "WorkRequestApproval.txt";
            string userEmail = string.Empty;
            string subject = "Work Request Approval";
            string docName = "";
            foreach (var i in emails)
            {
                subject = "Work Request Approval notice for Number " + wr.SWRNumber + ", - " + wr.Title;
                EmailNotification emailNotification = new EmailNotification(subject, ConfigurationManager.AppSettings["EmailTemplatesPath"]);
                string[] templatepara = { wr.SWRNumber.ToString(), workRequestID.ToString(), GlobalVars.hostURL, "Work Request" };
                userEmail = i;
                try
                {
                    approvers = approvers + i + ",";
                    emailNotification.SendNotificationEmail(templateE, GlobalVars.SENDER_EMAIL, docName, userEmail, null, subject, templatepara);

                }
                catch
                {
                    EventLogDMO.Add(new WinEventLog() { IssueID = wr.SWRNumber, UserID = User.Identity.Name, DocumentType = "Lot Traveler", OperationType = "Error", Comments = "Lot Traveler Approval Notification:" + userEmail });

                }
            }
            try
            {

                EventLogDMO.Add(new WinEventLog() { IssueID = wr.SWRNumber, UserID = User.Identity.Name, DocumentType = "Work Request", OperationType = "Email", Comments = "Approvers for WorkRequest: " + approvers });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Announces a new work request revision to its notify list. The revision actions call it
        /// right after CreateWorkRequestRevision returns the new ID.
        /// </summary>
        public void NotifyfWorkRequestRevisionChange(int workRequestID)
        {
            string approvers = "";
            int canLoad = 0;
            int userID=(int)Session["UserID"];
            LTWorkRequest wr = LotTravDMO.GetLTWorkRequestItemForRead(workRequestID, out canLoad, userID);

            List<string> emails = MiscDMO.GetWorkRequestRevisionNotifyList(1, workRequestID, userID).ToList().Distinct().ToList();

            string templateE = "WorkRequestRevisionChange.txt";
            string userEmail = string.Empty;
            string subject = "Work Request Revision Change";
            string docName = "";
            foreach (var i in emails)
            {
                subject = "Work Request Revision Change notice for Number " + wr.SWRNumber + ", - " + wr.Title;
                EmailNotification emailNotification = new EmailNotification(subject, ConfigurationManager.AppSettings["EmailTemplatesPath"]);
                string[] templatepara = { wr.SWRNumber.ToString(), workRequestID.ToString(), GlobalVars.hostURL, "Work Request" };
                userEmail = i;
                try
                {
                    approvers = approvers + i + ",";
                    emailNotification.SendNotificationEmail(templateE, GlobalVars.SENDER_EMAIL, docName, userEmail, null, subject, templatepara);

                }
                catch
                {
                    EventLogDMO.Add(new WinEventLog() { IssueID = wr.SWRNumber, UserID = User.Identity.Name, DocumentType = "Lot Traveler", OperationType = "Error", Comments = "WR Revision Change Notification:" + userEmail });
                }
            }
            try
            {

                EventLogDMO.Add(new WinEventLog() { IssueID = wr.SWRNumber, UserID = User.Identity.Name, DocumentType = "Work Request", OperationType = "Email", Comments = "Work Request Revision Change for  :" + approvers });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Announces a lot traveler revision. The header is read for the given revision number, and
        /// its work request ID selects the notify list, which covers the traveler's creation and
        /// revision recipients together.
        /// </summary>
        public void NotifyLotTravelerRevisionChange(int ltLotID, int revisionNumber)
        {
            string approvers = "";
            
            LTLotTravelerHeaderViewModel lotTrav = LotTravDMO.GetLotTravelerHeaderForReadOnly(ltLotID, revisionNumber);
            int userID = (int)Session["UserID"];
            List<string> emails = MiscDMO.GetLotTravelerCreationAndRevisionNotifyList(ltLotID,lotTrav.LTWorkRequestID, userID).Distinct().ToList();
            string templateE = "LotTravelerRevisionChange.txt";
            string userEmail = string.Empty;
            string subject = "Lot Traveler Revision Change";
            string docName = "";
            foreach (var i in emails)
            {
                subject = "Lot Traveler Revision for SWR# " + lotTrav.SWRNumber + ", Lot# " + lotTrav.LotNumber + " - " + lotTrav.Title;
                EmailNotification emailNotification = new EmailNotification(subject, ConfigurationManager.AppSettings["EmailTemplatesPath"]);
                string[] templatepara = { lotTrav.SWRNumber.ToString(),lotTrav.LTWorkRequestID.ToString(), GlobalVars.hostURL, lotTrav.LotNumber };
                userEmail = i;
                try
                {
                    approvers = approvers + i + ",";
                    emailNotification.SendNotificationEmail(templateE, GlobalVars.SENDER_EMAIL, docName, userEmail, null, subject, templatepara);

                }
                catch
                {
                    EventLogDMO.Add(new WinEventLog() { IssueID = lotTrav.SWRNumber, UserID = User.Identity.Name, DocumentType = "Lot Traveler", OperationType = "Error", Comments = "Lot Traveler Revision Notification:" + userEmail });

                }
            }
            try
            {

                EventLogDMO.Add(new WinEventLog() { IssueID = lotTrav.SWRNumber, UserID = User.Identity.Name, DocumentType = "Lot Traveler", OperationType = "Email", Comments = "Lot Traveler Revision Change Notification:" + approvers });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Same recipients and flow as the revision notice, but using the creation template and
        /// subject line. Its summary log entry reuses the revision-change wording.
        /// </summary>
        public void NotifyLotTravelerCreation(int ltLotID,int revisionNumber)
        {
            string approvers = "";
            LTLotTravelerHeaderViewModel lotTrav = LotTravDMO.GetLotTravelerHeaderForReadOnly(ltLotID,revisionNumber);
            int userID = (int)Session["UserID"];
            List<string> emails = MiscDMO.GetLotTravelerCreationAndRevisionNotifyList(ltLotID, lotTrav.LTWorkRequestID, userID).Distinct().ToList();
            string templateE = "LotTravelerCreation.txt";
            string userEmail = string.Empty;
            string subject = "Lot Traveler Revision Change";
            string docName = "";
            foreach (var i in emails)
            {
                subject = "Lot Traveler created for SWR# " + lotTrav.SWRNumber + ", Lot# " + lotTrav.LotNumber + " - " + lotTrav.Title;
                EmailNotification emailNotification = new EmailNotification(subject, ConfigurationManager.AppSettings["EmailTemplatesPath"]);
                string[] templatepara = { lotTrav.SWRNumber.ToString(), lotTrav.LTWorkRequestID.ToString(), GlobalVars.hostURL, lotTrav.LotNumber };
                userEmail = i;
                try
                {
                    approvers = approvers + i + ",";
                    emailNotification.SendNotificationEmail(templateE, GlobalVars.SENDER_EMAIL, docName, userEmail, null, subject, templatepara);

                }
                catch
                {
                    EventLogDMO.Add(new WinEventLog() { IssueID = lotTrav.SWRNumber, UserID = User.Identity.Name, DocumentType = "Lot Traveler", OperationType = "Error", Comments = "Lot Traveler Creation Email Notification:" + userEmail });

                }
            }
            try
            {

                EventLogDMO.Add(new WinEventLog() { IssueID = lotTrav.SWRNumber, UserID = User.Identity.Name, DocumentType = "Lot Traveler", OperationType = "Email", Comments = "Lot Traveler Revision Change Notification:" + approvers });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Kendo grid read of the approvers for one step, always using the Lot Traveler document
        /// type.
        /// </summary>
        public ActionResult GetApproversList([Kendo.Mvc.UI.DataSourceRequestAttribute] DataSourceRequest request, int workRequestID, byte step)
        {
            return Json(MiscDMO.GetApproversListByDocument(workRequestID, step, (int)DocumentType.LotTraveler).ToDataSourceResult(request));
        }

        /// <summary>
        /// Releases the work request lock held by the session user.
        /// </summary>
        public void ReleaseLockOnDocument(int workRequestID)
        {

            LotTravDMO.ReleaseLockOnDocument((int)Session["UserID"], workRequestID);

        }

        /// <summary>
        /// If the release throws, for example because the session has no user ID, it retries with
        /// -1 as the user ID. A failure on the retry propagates.
        /// </summary>
        public void ReleaseLockOnLotTravelerUpdateDoc(int lotID)
        {
            try
            {
                LotTravDMO.ReleaseLockOnLotTravelerUpdateDoc((int)Session["UserID"], lotID);
            }
            catch
            {
                LotTravDMO.ReleaseLockOnLotTravelerUpdateDoc(-1,lotID);
            }

        }

        /// <summary>
        /// Returns every user account as JSON, for pickers on the page.
        /// </summary>
        public JsonResult GetAllUsersList()
        {
            UserAccountDMO accDMO = new UserAccountDMO();
            IEnumerable<LoginModel> userList = accDMO.GetAllUsers();
            return Json(userList, JsonRequestBehavior.AllowGet);


        }
        /// <summary>
        /// Admin-only reassignment of one step's approval from one user to another. The `as bool?`
        /// test treats a missing or non-boolean IsAdmin value as not admin. The DMO returns the
        /// approvers string, which is used both in the subject line and as the single recipient of
        /// one e-mail.
        /// </summary>
        public void ReAssignApproverByAdmin(int workRequestID, int reAssignApproverFrom, int reAssignApproverTo, byte step, int docType)
        {
            if (Session["IsAdmin"] as bool? != true)
            {
                throw new Exception("Permission denied");
            }
            string approvers = "";
            int canLoad = 0;
            LTWorkRequest wr = LotTravDMO.GetLTWorkRequestItemForRead(workRequestID, out canLoad, (int)Session["UserID"]);

            try
            {

                // On failure the error is logged and rethrown, so no e-mail is attempted.
                approvers = wfDMO.ReAssignApproval(workRequestID, reAssignApproverFrom, reAssignApproverTo, step, docType);
            }
            catch (Exception ex)
            {
                string errorComment = ex.Message.ToString().Trim().Length > 500 ? "Issue=" + workRequestID.ToString() + " Step:" + step + " " + ex.Message.ToString().Substring(0, 250) : ex.Message.ToString();
                Functions.WriteEvent(User.Identity.Name + "\r\n ReAssignApproval\r\n" + ex.Message.ToString(), EventLogEntryType.Error);
                EventLogDMO.Add(new WinEventLog() { IssueID = wr.SWRNumber, UserID = User.Identity.Name, DocumentType = "Work Request", OperationType = "Error", Comments = "ReAssignApproval - " + errorComment });
                throw new Exception(ex.Message);

            }

            string templateE = "WorkRequestReAssigned.txt";
            string userEmail = string.Empty;
            string docName = "Work Request";
            string subject = "Work Request Re-Assignment - Email would be sent to " + approvers + " for Number " + wr.SWRNumber + ", - " + wr.Title;
            EmailNotification emailNotification = new EmailNotification(subject, ConfigurationManager.AppSettings["EmailTemplatesPath"]);
            string[] templatepara = { wr.SWRNumber.ToString(), workRequestID.ToString(), GlobalVars.hostURL, "Work Request" };
            userEmail = approvers;
            try
            {
              
                emailNotification.SendNotificationEmail(templateE, GlobalVars.SENDER_EMAIL, docName, userEmail, null, subject, templatepara);
            }
            catch
            {
                EventLogDMO.Add(new WinEventLog() { IssueID = wr.SWRNumber, UserID = User.Identity.Name, DocumentType = "Lot Traveler", OperationType = "Error", Comments = "ReAssign Approver Notification:" + approvers });

            }
            try
            {

                EventLogDMO.Add(new WinEventLog() { IssueID = wr.SWRNumber, UserID = User.Identity.Name, DocumentType = "Work Request", OperationType = "Email", Comments = "ReAssign Approver: " + approvers });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reassigns the current user's own approval at a step to the given user. The notification
        /// and logging follow the admin variant above.
        /// </summary>
        public void ReAssignApproval(int workRequestID, int userIDs, byte step, int docType)
        {
            string approvers = "";
            int canLoad = 0;
            LTWorkRequest wr = LotTravDMO.GetLTWorkRequestItemForRead(workRequestID, out canLoad, (int)Session["UserID"]);

            try
            {

                approvers = wfDMO.ReAssignApproval(workRequestID, (int)Session["UserID"], userIDs, step, docType);
            }
            catch (Exception ex)
            {
                string errorComment = ex.Message.ToString().Trim().Length > 500 ? "Issue=" + workRequestID.ToString() + " Step:" + step + " " + ex.Message.ToString().Substring(0, 250) : ex.Message.ToString();
                Functions.WriteEvent(User.Identity.Name + "\r\n ReAssignApproval\r\n" + ex.Message.ToString(), EventLogEntryType.Error);
                EventLogDMO.Add(new WinEventLog() { IssueID = wr.SWRNumber, UserID = User.Identity.Name, DocumentType = "Work Request", OperationType = "Error", Comments = "ReAssignApproval - " + errorComment });
                throw new Exception(ex.Message);

            }

                string templateE = "WorkRequestReAssigned.txt";
                string userEmail = string.Empty;
            string subject = "Work Request Re-Assignment - Email would be sent to " + approvers + " for Number " + wr.SWRNumber + ", - " + wr.Title;
            string docName = "Work Request";
            EmailNotification emailNotification = new EmailNotification(subject, ConfigurationManager.AppSettings["EmailTemplatesPath"]);
            string[] templatepara = { wr.SWRNumber.ToString(), workRequestID.ToString(), GlobalVars.hostURL,  "Work Request" };
            userEmail = approvers;
            try
            {

                emailNotification.SendNotificationEmail(templateE, GlobalVars.SENDER_EMAIL, docName, userEmail, null, subject, templatepara);
            }
            catch
            {
                EventLogDMO.Add(new WinEventLog() { IssueID = wr.SWRNumber, UserID = User.Identity.Name, DocumentType = "Lot Traveler", OperationType = "Error", Comments = "ReAssign Approval Notification:" + approvers });

            }
            try
            {

                EventLogDMO.Add(new WinEventLog() { IssueID = wr.SWRNumber, UserID = User.Identity.Name, DocumentType = "Work Request", OperationType = "Email", Comments = "ReAssign Approver: " + approvers });
            }
            catch
            {
            }
        }


        /// <summary>
        /// Adds extra approvers at a step. The DMO returns a '~'-separated string, and each
        /// non-empty segment is used directly as a recipient address. For "a~b~", the split gives
        /// "a", "b" and "", and two e-mails are sent.
        /// </summary>
        public void AddAdditionalApproval(int workRequestID, byte step, string userIDs, int docType)
        {
            string approvers = "";
            string addedUserIds="";

            int canLoad = 0;
            LTWorkRequest wr = LotTravDMO.GetLTWorkRequestItemForRead(workRequestID, out canLoad, (int)Session["UserID"]);

            try
            {

                addedUserIds = wfDMO.AddAdditionalApproval(workRequestID, userIDs, step, docType);
            }
            catch (Exception ex)
            {
                string errorComment = ex.Message.ToString().Trim().Length > 500 ? "Issue=" + workRequestID.ToString() + " Step:" + step + "  Userid:" + userIDs + " " + ex.Message.ToString().Substring(0, 250) : ex.Message.ToString();
                Functions.WriteEvent(User.Identity.Name + "\r\n AddAdditionalApproval\r\n" + ex.Message.ToString(), EventLogEntryType.Error);
                EventLogDMO.Add(new WinEventLog() { IssueID = wr.SWRNumber, UserID = User.Identity.Name, DocumentType = "Work Request", OperationType = "Error", Comments = "AddAdditionalApproval - " + errorComment });
                throw new Exception(ex.Message);

            }
            string templateE = "WorkRequestAssigned.txt";
            string userEmail = string.Empty;
            string subject = "Work Request Assignment";
            string docName = "Work Request";
            
            
                // Split always returns at least one element; when addedUserIds is empty, that
                // element is skipped by the length check.
                string[] addedUserIdArray = addedUserIds.Split('~');

                foreach (var i in addedUserIdArray)
                {
                    if (i.Length > 0)
                    {
                        subject = "Work Request Assignment notice for Number " + wr.SWRNumber + ", - " + wr.Title;
                        EmailNotification emailNotification = new EmailNotification(subject, ConfigurationManager.AppSettings["EmailTemplatesPath"]);
                    string[] templatepara = { wr.SWRNumber.ToString(), workRequestID.ToString(), GlobalVars.hostURL, "Work Request" };
                        userEmail = i;
                        try
                        {
                            approvers = approvers + i + ",";
                            emailNotification.SendNotificationEmail(templateE, GlobalVars.SENDER_EMAIL, docName, userEmail, null, subject, templatepara);

                        }
                        catch
                        {
                            EventLogDMO.Add(new WinEventLog() { IssueID = wr.SWRNumber, UserID = User.Identity.Name, DocumentType = "Lot Traveler", OperationType = "Error", Comments = "Addtional Approver Notification:" + i });

                        }

                    }
                }
            
            try
            {

                EventLogDMO.Add(new WinEventLog() { IssueID = wr.SWRNumber, UserID = User.Identity.Name, DocumentType = "Work Request", OperationType = "Email", Comments = "Additonal Approver: " + approvers });
            }
            catch
            {
            }


        }

        /// <summary>
        /// Adds '~'-separated lots to a work request. After each insert, a non-zero
        /// WRWithExistingLot on the lot makes it reported back. For "L1~L2", where only L2 has one
        /// with ID 7, the result holds LotList "L2~" and IssuesList "7~".
        /// </summary>
        public JsonResult AddLots(string lotNumbers,int workRequestID)
        {
            IssueWithExistingLotsViewModel lotWithIssueVM = new IssueWithExistingLotsViewModel();
            try
            {
                // An empty string adds nothing. A null string throws here, and the catch logs and
                // rethrows it.
                if (lotNumbers.Length > 0)
                {
                    string[] lotArray = lotNumbers.Split('~');
                    foreach (var i in lotArray)
                    {

                        LTLot lot = new LTLot();

                        lot.LotNumber = i;
                        lot.WorkRequestID = workRequestID;
                        lot.LotUploadedBy = (int)Session["UserID"];
                        LotTravDMO.InsertLot(lot);
                        // Read after the insert, so InsertLot is expected to fill this field on
                        // the object it was given.
                        if (lot.WRWithExistingLot != 0)
                        {
                            lotWithIssueVM.LotList += lot.LotNumber + "~";
                            lotWithIssueVM.IssuesList += lot.WRWithExistingLot.ToString() + "~";

                        }



                    }



                }

            }
            catch (Exception ex)
            {
                string errorComment = ex.Message.ToString().Trim().Length > 500 ? "IssueID=" + workRequestID.ToString() + "  " + ex.Message.ToString().Substring(0, 250) : ex.Message.ToString();
                Functions.WriteEvent(User.Identity.Name + "\r\n AddLots Work Request\r\n" + ex.Message.ToString(), EventLogEntryType.Error);
                EventLogDMO.Add(new WinEventLog() { UserID = User.Identity.Name, DocumentType = "Work Request", OperationType = "Error", Comments = errorComment });
                throw new Exception(ex.Message);

            }
            return Json(lotWithIssueVM, JsonRequestBehavior.AllowGet);
        }


        /// <summary>
        /// Returns just the lot numbers from the search, so the client gets a flat list of strings.
        /// </summary>
        public JsonResult SearchLots(string searchText, string searchBy)
        {
            List<string> locations = MiscDMO.SearchLTLots(searchText, searchBy).Select(x => x.LotNumber).ToList<string>();

            return Json(locations, JsonRequestBehavior.AllowGet);


        }

        /// <summary>
        /// The search text is trimmed before searching, and a null value throws here.
        /// </summary>
        public JsonResult SearchParts(string searchText)
        {
            
            List<string> parts = MiscDMO.SearchLTParts(searchText.Trim()).Select(x => x.WIPPartData ).ToList<string>();

            return Json(parts, JsonRequestBehavior.AllowGet);
            
        }


        /// <summary>
        /// Kendo grid read of the lots attached to a work request.
        /// </summary>
        public ActionResult GetLotList([DataSourceRequest]DataSourceRequest request, int workRequestID)
        {
            return Json(LotTravDMO.GetLotList(workRequestID).ToDataSourceResult(request));
        }


        /// <summary>
        /// Creates a traveler for one lot and then sends the creation notice, passing -1 as the
        /// revision number. A failure in either step is logged against the work request ID and
        /// rethrown.
        /// </summary>
        public void CreateTaveler(int ltLotID, int workRequestID)
        {

            try
            {
                LotTravDMO.CreateTraveler(ltLotID, workRequestID, (int)Session["UserID"]);
                NotifyLotTravelerCreation(ltLotID,-1);
            }
            catch (Exception ex)
            {
                EventLogDMO.Add(new WinEventLog() { IssueID = workRequestID, UserID = User.Identity.Name, DocumentType = "LotTraveler", OperationType = "CreateTaveler", Comments = ex.Message });
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Returns the traveler header for the update view as JSON.
        /// </summary>
        public JsonResult GetLotTravelerHeader(int ltLotID)
        {
            LTLotTravelerHeaderViewModel ltLotTravHeaderVM = LotTravDMO.GetLotTravelerHeaderForUpdate(ltLotID,(int)Session["UserID"]);

            return Json(ltLotTravHeaderVM, JsonRequestBehavior.AllowGet);
        }

        public ActionResult GetLotTravRevisions(int ltLotID)
        {


            return Json(LotTravDMO.GetLotTravRevisions(ltLotID), JsonRequestBehavior.AllowGet);

        }

        /// <summary>
        /// Tells the client which traveler view to open. It returns "Readonly~&lt;current
        /// revision&gt;" when another user holds the lock, and "Update" otherwise, so the client
        /// can split on '~' to get the revision.
        /// </summary>
        public ActionResult DisplayLotTraveler(int ltLotID)
        {
            LTLotTravelerHeaderViewModel ltLotTravHeaderVM = LotTravDMO.GetLotTravelerHeaderForUpdate(ltLotID, (int)Session["UserID"]);
            ViewBag.LotTravRevisionList = LotTravDMO.GetLotTravRevisions(ltLotID);
            ViewBag.LotList = LotTravDMO.GetLotsWithTraveler(ltLotTravHeaderVM.LTWorkRequestID);

            if (ltLotTravHeaderVM.RecordLockIndicator == true && (ltLotTravHeaderVM.RecordLockedBy != (int)Session["UserID"]))
            {
                return Content("Readonly~"+ltLotTravHeaderVM.LotTravCurrentRevision.ToString());
            }
           return Content("Update");

        }

        /// <summary>
        /// Opens the traveler update page, or the read-only page with revision -1 once the traveler
        /// is closed. Setting CreateLotTravNewRevision to "true" makes the first hold step change
        /// from this page create a new traveler revision.
        /// </summary>
        public ActionResult LotTravelerUpdate(int ltLotID)
        {
            LTLotTravelerHeaderViewModel ltLotTravHeaderVM = LotTravDMO.GetLotTravelerHeaderForUpdate(ltLotID, (int)Session["UserID"]);
            if (ltLotTravHeaderVM.TravelerClosedDate != null)
            {
                return RedirectToAction("LotTravelerReadonly", new { ltLotID = ltLotID, revisionNumber = -1 });

            }

            ViewBag.LotTravRevisionList = LotTravDMO.GetLotTravRevisions(ltLotID);
            ViewBag.LotList = LotTravDMO.GetLotsWithTraveler(ltLotTravHeaderVM.LTWorkRequestID);

            Session["CreateLotTravNewRevision"] = "true";


            return View(ltLotTravHeaderVM);

        }

        /// <summary>
        /// Shows a given traveler revision. If that revision is current and unlocked, it redirects
        /// to the update page instead, which also sets the traveler revision flag.
        /// </summary>
        public ActionResult LotTravelerReadonly(int ltLotID, int revisionNumber)
        {
            LTLotTravelerHeaderViewModel ltLotTravHeaderVM = LotTravDMO.GetLotTravelerHeaderForReadOnly(ltLotID, revisionNumber);

            if (ltLotTravHeaderVM.IsCurrentRevision == true && ltLotTravHeaderVM.RecordLockIndicator == false)
            {
                //go to update page
                return RedirectToAction("LotTravelerUpdate", new { ltLotID = ltLotID });
            }

            ViewBag.LotTravRevisionList = LotTravDMO.GetLotTravRevisions(ltLotID);
            ViewBag.LotList = LotTravDMO.GetLotsWithTraveler(ltLotTravHeaderVM.LTWorkRequestID);


            return View(ltLotTravHeaderVM);

        }

        /// <summary>
        /// Execute-mode counterpart of DisplayLotTraveler. It returns "Readonly~&lt;revision&gt;"
        /// or "Execute".
        /// </summary>
        public ActionResult DisplayLotTravelerForExecute(int ltLotID)
        {
            LTLotTravelerHeaderViewModel ltLotTravHeaderVM = LotTravDMO.GetLotTravelerHeaderForUpdate(ltLotID, (int)Session["UserID"]);
            ViewBag.LotTravRevisionList = LotTravDMO.GetLotTravRevisions(ltLotID);
            ViewBag.LotList = LotTravDMO.GetLotsWithTraveler(ltLotTravHeaderVM.LTWorkRequestID);

            if (ltLotTravHeaderVM.RecordLockIndicator == true && (ltLotTravHeaderVM.RecordLockedBy != (int)Session["UserID"]))
            {
                return Content("Readonly~"+ltLotTravHeaderVM.LotTravCurrentRevision.ToString());
            }
            return Content("Execute");

        }

        /// <summary>
        /// Opens the execution page. Unlike LotTravelerUpdate, it neither checks for closure nor
        /// sets the revision flag.
        /// </summary>
        public ActionResult LotTravelerExecute(int ltLotID)
        {
            LTLotTravelerHeaderViewModel ltLotTravHeaderVM = LotTravDMO.GetLotTravelerHeaderForUpdate(ltLotID, (int)Session["UserID"]);
            ViewBag.LotTravRevisionList = LotTravDMO.GetLotTravRevisions(ltLotID);
            ViewBag.LotList = LotTravDMO.GetLotsWithTraveler(ltLotTravHeaderVM.LTWorkRequestID);

            return View(ltLotTravHeaderVM);

        }
        /// <summary>
        /// Kendo grid reads of a traveler's hold steps: all of them, pending ones, and completed
        /// ones.
        /// </summary>
        public ActionResult GetLotTravHoldSteps([DataSourceRequest]DataSourceRequest request, int LotID)
        {
            return Json(LotTravDMO.GetLotTravHoldSteps(LotID).ToDataSourceResult(request));
        }
        public ActionResult GetLotTravHoldStepsPending([DataSourceRequest]DataSourceRequest request, int LotID)
        {
            return Json(LotTravDMO.GetLotTravHoldStepsPending(LotID).ToDataSourceResult(request));
        }

        public ActionResult GetLotTravHoldStepsCompleted([DataSourceRequest]DataSourceRequest request, int LotID)
        {
            return Json(LotTravDMO.GetLotTravHoldStepsCompleted(LotID).ToDataSourceResult(request));
        }

        /// <summary>
        /// Records a task comment and completion state on a hold step during execution, stamped
        /// with the session user.
        /// </summary>
        public void UpdateLotTravlerExecution(int currentHoldStepID, string taskComments, bool taskcompleted)
        {
            LotTravDMO.UpdateLotTravlerExecution(currentHoldStepID, taskComments, taskcompleted, (int)Session["UserID"]);
        }
        /// <summary>
        /// Kendo grid read of the hold steps that belonged to one traveler revision.
        /// </summary>
        public ActionResult GetLotTravHoldStepsByRevision([DataSourceRequest]DataSourceRequest request, int LotID, int revisionNumber)
        {
            return Json(LotTravDMO.GetLotTravelerHolStepsByRevision(LotID, revisionNumber).ToDataSourceResult(request));
        }


        /// <summary>
        /// Updates a traveler hold step, returning "Success" or the error text. When the flag is
        /// "true", it creates a revision and applies the update. If the update fails, it calls
        /// RestoreLotTravToPrevRevision with the old and new revision IDs and sets the flag back to
        /// "true", so the next attempt creates the revision again.
        /// </summary>
        public ActionResult UpdateLotTravHoldStepRevision(LTLotTravelerHoldSteps ltHoldStepObj)
        {
            int travRevisionID = ltHoldStepObj.LotTravelerRevisionID;
            int newLotTravRevisionID = 1;
            try
            {
                if (Session["CreateLotTravNewRevision"].ToString() == "true")
                {
                    Session["CreateLotTravNewRevision"] = "false";
                    newLotTravRevisionID = LotTravDMO.CreateLotTravelerRevision(ltHoldStepObj, (int)Session["UserID"]);

                    try
                    {
                        LotTravDMO.UpdateRevisedLotTravelerHoldStep(ltHoldStepObj, (int)Session["UserID"]);

                    }
                    catch
                    {
                        LotTravDMO.RestoreLotTravToPrevRevision(travRevisionID, newLotTravRevisionID);
                        Session["CreateLotTravNewRevision"] = "true";
                        throw new Exception("There was a problem while creating the revision, Please try againm,. \n If the problem persist please contact the Site Administrator");
                    }

                    NotifyLotTravelerRevisionChange(ltHoldStepObj.LTLotID, -1);
                }
                else
                {
                    // In place, a return value of -1 from the DMO is reported with the message
                    // that the step has already passed in the manufacturing process.
                    if(LotTravDMO.UpdateLotTravelerHoldStep(ltHoldStepObj, (int)Session["UserID"]) == -1)
                    {
                        throw new Exception("Cannot add the Hold Step as the step has already been passed in the Mfg Process.");

                    }

                }
            }
            catch (Exception ex)
            {
                return Content(ex.Message);
            }


            return Content("Success");

        }

        /// <summary>
        /// Inserts a traveler hold step. On the revision path, CanAddLocationOperation is checked
        /// before any revision exists, and a -1 result restores the flag and aborts with nothing
        /// created.
        /// </summary>
        public ActionResult InsertLotTravHoldStepRevision(LTLotTravelerHoldSteps ltHoldStepObj)
        {

            
            int travRevisionID = ltHoldStepObj.LotTravelerRevisionID;
            int newLotTravRevisionID = -1;
            try
            {
                if (Session["CreateLotTravNewRevision"].ToString() == "true")
                {

                    Session["CreateLotTravNewRevision"] = "false";
                    
                    if (LotTravDMO.CanAddLocationOperation(ltHoldStepObj) == -1)
                    {
                        Session["CreateLotTravNewRevision"] = "true";
                        throw new Exception("Cannot add the Hold Step as the step has already been passed in the Mfg Process.");

                    }

                    newLotTravRevisionID = LotTravDMO.CreateLotTravelerRevision(ltHoldStepObj, (int)Session["UserID"]);
                    // The new revision ID is written into the step before inserting, so the insert
                    // targets the new revision.
                    ltHoldStepObj.LotTravelerRevisionID = newLotTravRevisionID;

                    try
                    {
                        LotTravDMO.InsertLotTravelerHoldStep(ltHoldStepObj, (int)Session["UserID"]);

                    }
                    catch
                    {
                        // Rolls back to the previous revision and restores the flag when the
                        // insert fails, so the revision is not left without its intended step.
                        LotTravDMO.RestoreLotTravToPrevRevision(travRevisionID, newLotTravRevisionID);
                        Session["CreateLotTravNewRevision"] = "true";
                        throw new Exception("There was a problem while creating the revision, Please logout and log back and then retry. \n If the problem persist please contact the Site Administrator");
                    }

                    NotifyLotTravelerRevisionChange(ltHoldStepObj.LTLotID, -1);
                }
                else
                {
                    if (LotTravDMO.InsertLotTravelerHoldStep(ltHoldStepObj, (int)Session["UserID"]) == -1)
                    {
                        throw new Exception("Cannot add the Hold Step as the step has already been passed in the Mfg Process.");

                    }


                }
            }
            catch (Exception ex)
            {
                return Content(ex.Message);
            }


            return Content("Success");

        }


        /// <summary>
        /// Deletes a traveler hold step, with the same create, rollback and flag-restore pattern on
        /// the revision path. The in-place delete has no pass/fail check.
        /// </summary>
        public ActionResult DeleteLotTravHoldStepRevision(LTLotTravelerHoldSteps ltHoldStepObj)
        {
            int travRevisionID = ltHoldStepObj.LotTravelerRevisionID;
            int newLotTravRevisionID = -1;
            try
            {
                if (Session["CreateLotTravNewRevision"].ToString() == "true")
                {
                    Session["CreateLotTravNewRevision"] = "false";
                    newLotTravRevisionID = LotTravDMO.CreateLotTravelerRevision(ltHoldStepObj, (int)Session["UserID"]);

                    try
                    {
                        LotTravDMO.DeleteLotTravHoldStepRevision(ltHoldStepObj.ID);

                    }
                    catch
                    {
                        LotTravDMO.RestoreLotTravToPrevRevision(travRevisionID, newLotTravRevisionID);
                        Session["CreateLotTravNewRevision"] = "true";
                        throw new Exception("There was a problem while creating the revision, Please logout and log back and then retry. \n If the problem persist please contact the Site Administrator");
                    }

                    NotifyLotTravelerRevisionChange(ltHoldStepObj.LTLotID, -1);
                }
                else
                {


                    LotTravDMO.DeleteLotTravHoldStep(ltHoldStepObj.ID);

                }
            }
            catch (Exception ex)
            {
                return Content(ex.Message);
            }


            return Content("Success");

        }



        /// <summary>
        /// Deletes a lot. There is no try/catch or logging here.
        /// </summary>
        public void DeleteLot(int ltLotID)
        {
            LotTravDMO.DeleteLot(ltLotID);
        }

        /// <summary>
        /// Renders one traveler revision as a PDF. On failure it writes a database log entry and
        /// returns empty content; no event log entry is written.
        /// </summary>
        public ActionResult DisplayLotTravlerPdf(int ltLotID,int revisionNumber)
        {
            LotTravelerPdf model = new LotTravelerPdf();
            try
            {
                model = LotTravDMO.GetLotTravlerPdf(ltLotID, revisionNumber);
                return ViewPdf("", "LotTravelerPDF", model);
            }
            catch (Exception ex)
            {
                
                EventLogDMO.Add(new WinEventLog() { IssueID = model.SWRNumber, UserID = User.Identity.Name, DocumentType = "LotTraveler", OperationType = "Generate PDF", Comments = ex.Message });
                return Content("");
            }


        }

        /// <summary>
        /// Kendo grid reads for approval history, work request revision history and traveler
        /// revision history. Each allows GET.
        /// </summary>
        public ActionResult ApprovalLogHistory_Read([DataSourceRequest]DataSourceRequest request, int swrNumber)
        {
            return Json(LotTravDMO.GetWorkReqApprovalLogHistory(swrNumber).ToDataSourceResult(request), JsonRequestBehavior.AllowGet);
        }

        public ActionResult GetWorkRequestRevisionHistory([DataSourceRequest]DataSourceRequest request, int swrNumber)
        {
            return Json(LotTravDMO.GetWorkReqRevisionHistory(swrNumber).ToDataSourceResult(request), JsonRequestBehavior.AllowGet);
        }

        public ActionResult GetLotTravelerRevisionHistory([DataSourceRequest]DataSourceRequest request, int lotID)
        {
            return Json(LotTravDMO.GetLotTravelerRevisionHistory(lotID).ToDataSourceResult(request), JsonRequestBehavior.AllowGet);
        }






        /// <summary>
        /// Uploads files for a traveler hold step, creating a traveler revision first when the flag
        /// is "true". A failed attachment insert on that path rolls back to the previous revision
        /// and restores the flag. The revision notice is sent once, after all files, and only when
        /// files were supplied.
        /// </summary>
        public ActionResult LotTravHoldStepAttachSaveRev(IEnumerable<HttpPostedFileBase> LotTravHoldStepAttachment, int ltHoldStepID, Int32 swrNo, string docType, string revComments)
        {
            int prevRevID = -1;
            int newRevID = -1;
            bool isNewRevision = false;

            LTLotTravelerHoldSteps ltHoldStepObj = LotTravDMO.GetLotTravHoldStep(ltHoldStepID);

            // Saved before any revision is created, because the rollback call needs the ID the
            // step had before.
            prevRevID= ltHoldStepObj.LotTravelerRevisionID;
            ltHoldStepObj.RevisionComments = revComments;

            if (Session["CreateLotTravNewRevision"].ToString() == "true")
            {
                isNewRevision = true;

                Session["CreateLotTravNewRevision"] = "false";

                newRevID = LotTravDMO.CreateLotTravelerRevision(ltHoldStepObj, (int)Session["UserID"]);
                ltHoldStepObj.LotTravelerRevisionID = newRevID;
            }
            try
            {
                if (LotTravHoldStepAttachment != null)
                {
                    foreach (var file in LotTravHoldStepAttachment)
                    {

                        var fileName = Path.GetFileName(file.FileName);
                        var fileExtension = Path.GetExtension(file.FileName);



                        var directory = new DirectoryInfo(Functions.GetAttachmentFolder() + "LotTraveler\\" + swrNo);

                        if (!directory.Exists)
                        {
                            directory.Create();
                        }
                        string fileGUID = Guid.NewGuid().ToString();


                        var path = Path.Combine(Functions.GetAttachmentFolder() + "LotTraveler\\" + swrNo + "\\", fileGUID + fileExtension);
                        file.SaveAs(path);

                        // LotTravelerRevisionID is newRevID, which stays -1 when no revision was
                        // created on this call.
                        LTLotTravAttachment model = new LTLotTravAttachment()
                        {
                            FileGUID = fileGUID,
                            LTLotTravHoldStepID = ltHoldStepID,
                            LotTravelerRevisionID = newRevID,
                            FileName = fileName,
                            UploadedByID = (int)Session["UserID"],
                            DocType = docType
                        };

                        if (isNewRevision == true)
                        {
                            try
                            {
                                LotTravDMO.InsertLotTravLotHoldStepAttachmentRevision(model);

                            }
                            catch
                            {
                                // Earlier files in the same upload have already been saved to disk
                                // and inserted; the rollback call receives just the two revision
                                // IDs.
                                LotTravDMO.RestoreLotTravToPrevRevision(prevRevID, newRevID);
                                Session["CreateLotTravNewRevision"] = "true";
                                throw new Exception("There was a problem while creating the revision, Please logout and log back and then retry. \n If the problem persist please contact the Site Administrator");
                            }
                        }
                        else
                        {

                            LotTravDMO.InsertLotTravLotHoldStepAttachment(model);
                        }

                    }

                    if (isNewRevision == true)
                    {
                        NotifyLotTravelerRevisionChange(ltHoldStepObj.LTLotID, -1);
                    }
                }
            }
            catch (Exception ex)
            {
                string errorComment = ex.Message.ToString().Trim().Length > 500 ? "LotTravHoldStep=" + ltHoldStepID.ToString() + ex.Message.ToString().Substring(0, 250) : ex.Message.ToString();
                Functions.WriteEvent(User.Identity.Name + "\r\n Attachment \r\n" + ex.Message.ToString(), EventLogEntryType.Error);
                EventLogDMO.Add(new WinEventLog() { IssueID = ltHoldStepID, UserID = User.Identity.Name, DocumentType = docTypeString, OperationType = "Error", Comments = "Lot Traveler HoldStep Attachment - " + errorComment });
                throw new Exception(ex.Message);
            }

            return Content("");

        }

        /// <summary>
        /// Any non-zero value from the DMO counts as locked by the session user.
        /// </summary>
        public bool IsWorkRequestDocLockedByUser(int workRequestID)
        {
            int retVal = LotTravDMO.IsWorkRequestDocLockedByUser(workRequestID, (int)Session["UserID"]);

            if (retVal == 0)
                return false;
            else
                return true;
        }

        /// <summary>
        /// Closes a traveler with a reason. The response is "C" when the DMO returns 1 and "O" for
        /// any other value, letting the page tell closed from still open.
        /// </summary>
        public ActionResult CloseTraveler(int ltLotID, string reason)
        {

            int returnValue = LotTravDMO.CloseTraveler(ltLotID, (int)Session["UserID"], reason);

            if (returnValue == 1)
                return Content("C");
            else
            { return Content("O"); }
        }

        /// <summary>
        /// Streams a stored attachment under its original name. The name comes from the GUID and
        /// document type, the extension is taken from that name, and the file is expected at
        /// LotTraveler\&lt;swrNumber&gt;\&lt;GUID&gt;&lt;extension&gt;.
        /// </summary>
        public FileResult DownloadFile(string fileGuid, string swrNumber, int typeOfDoc)
        {

            string fileName = LotTravDMO.GetFileName(fileGuid, typeOfDoc);
            string fileExtension = Path.GetExtension(fileName);
            // GetFullPath resolves any ".." segments before the prefix test below. An swrNumber of
            // "..\\..\\x" resolves above the attachment folder and fails that test.
            var filePath = System.IO.Path.GetFullPath(System.IO.Path.Combine(Functions.GetAttachmentFolder()+"LotTraveler\\" + swrNumber.ToString(), fileGuid + fileExtension));

           
            string folderPath = System.IO.Path.GetFullPath(Functions.GetAttachmentFolder());
         

            // A resolved path outside the attachment folder gets a 403. The comparison ignores
            // case, as Windows paths do.
            if (!filePath.StartsWith(folderPath, StringComparison.OrdinalIgnoreCase))
            {
                throw new HttpException((int)System.Net.HttpStatusCode.Forbidden, "Forbidden");
            }

            if (!System.IO.File.Exists(filePath))
            {
                // A missing file returns null rather than a 404 result.
                return null;
            }
           
                // application/octet-stream with a download name makes the browser save the file,
                // not render it.
                return File(filePath, "application/octet-stream", fileName);

        }

        /// <summary>
        /// Admin-only change of a work request's originator, recording the comments and the acting
        /// admin. Failures are logged to both logs and rethrown.
        /// </summary>
        [HttpPost]
        public void ReAssignOriginatorByAdmin(int workRequestID, string comments, int newOriginatorId)
        {
            if (Session["IsAdmin"] as bool? != true)
            {
                throw new Exception("Permission denied");
            }
            try
            {
                LotTravDMO.ReassignOriginator(workRequestID, newOriginatorId, comments, (int)Session["UserID"]);
            }
            catch (Exception ex)
            {
                string errorDetail = "";
                try
                {
                    // ToString on a null InnerException throws, and the catch falls back to the
                    // outer message, so errorDetail is never left empty by a missing inner
                    // exception.
                    errorDetail = ex.InnerException.ToString();
                }
                catch
                {
                    errorDetail = ex.Message;
                }
                string errorMsg = ex.Message.ToString().Trim();
                // The database log comment is capped at its first 450 characters.
                if (errorMsg.Length > 450)
                {
                    errorMsg = errorMsg.Substring(0, 450);
                }
                Functions.WriteEvent(User.Identity.Name + "\r\n ReAssignOriginatorByAdmin\r\n" + workRequestID.ToString() + "\r\n" + errorDetail, EventLogEntryType.Error);
                EventLogDMO.Add(new WinEventLog() { IssueID = workRequestID, UserID = User.Identity.Name, DocumentType = "Lot Traveler", OperationType = "Error", Comments = "ReAssignOriginatorByAdmin - " + errorMsg });
                throw new Exception(ex.Message);
            }
        }

    }
}
