/*
 * Serves the pages and AJAX endpoints for MRB documents: creating, editing and viewing one,
 * managing its lots, attachments, containment actions and dispositions, taking it through workflow
 * approval, and sending lot hold flags to SPN. Each action works through the mrbDMO field, with
 * WorkflowDMO, MiscDMO and EventLogDMO used for approvals, lookups and error records, and the
 * signed-in user's ID is read from Session["UserID"] throughout. Most failures are written to the
 * Windows event log and to EventLogDMO, then rethrown or returned as an HTTP 500 body. A hold-flag
 * send writes a text file of lot numbers, BatchFTP runs an external batch script on that file, and
 * success is then recorded in the database. The Excel and QDB imports save each upload to a temp
 * folder, parse it with ExcelData, and delete it once its rows are stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Fab2ApprovalSystem.Models;
using System.IO;
using Fab2ApprovalSystem.DMO;
using System.Configuration;
using Kendo.Mvc.UI;
using System.Text;
using Kendo.Mvc.Extensions;
using SSRSHelper;
using System.Collections;
using Fab2ApprovalSystem.Misc;
using System.Diagnostics;
using Fab2ApprovalSystem.ViewModels;
using DocumentTypes = Fab2ApprovalSystem.Misc.GlobalVars.DocumentType;

namespace Fab2ApprovalSystem.Controllers
{
    [Authorize]
    [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
    [SessionExpireFilter]
    public class MRBController : Controller
    {
        /// <summary>
        /// Data access for every MRB read and write in this controller; MVC builds a new controller
        /// for each request, so this instance is not shared between requests.
        /// </summary>
        MRB_DMO mrbDMO = new MRB_DMO();
        /// <summary>
        /// Used only by Approve to record workflow steps for the document.
        /// </summary>
        WorkflowDMO wfDMO = new WorkflowDMO();
        CredentialsStorage credentialsStorage = new CredentialsStorage();

        // GET: /MRB/

        public ActionResult Index()
        {
            return View();
        }

        // GET: /MRB/Details/5

        public ActionResult Details(int id)
        {
            return View();
        }

        // GET: /MRB/Create

        public ActionResult Create()
        {
            MRB mrb = new MRB();
            
            // The session value is cast straight to int, so a missing or non-int UserID throws
            // here, before anything is inserted.
            mrb.OriginatorID = (int)Session["UserID"];
            // InsertMRB is given the new object and MRBNumber is read back from that same object
            // afterwards, for submission, for error logging and for the redirect.
            mrbDMO.InsertMRB(mrb);

            try
            {
                // Fills ViewData with the No/Yes options; nothing is rendered here, because the
                // action ends in a redirect.
                PopulateCloseToQDB();

                mrbDMO.SubmitDocument(mrb.MRBNumber, (int)Session["UserID"]);
            }
            catch (Exception ex)
            {
                // Messages over 500 trimmed characters are cut to their first 250 and prefixed
                // with the issue number; a 600-character message for issue 42 becomes "Issue=42"
                // followed by those 250 characters, with no separator, while shorter messages are
                // kept whole.
                string str_err = ex.Message.ToString().Trim().Length > 500 ? "Issue=" + mrb.MRBNumber.ToString() + ex.Message.ToString().Substring(0, 250) : ex.Message.ToString();
                Functions.WriteEvent(User.Identity.Name + "\r\n SubmitDocument - MRB\r\n" + ex.Message.ToString(), EventLogEntryType.Error);
                EventLogDMO.Add(new WinEventLog()
                {
                    IssueID = mrb.MRBNumber,
                    UserID = User.Identity.Name,
                    DocumentType = "MRB",
                    OperationType = "Error",
                    Comments = "SubmitDocument - " + str_err

                });
                // Only the message is carried into the new exception, so the original type and
                // stack trace stop here.
                throw new Exception(ex.Message);                
            }

            // The new document opens straight in Edit, keyed by the number the insert assigned.
            return RedirectToAction("Edit", new { issueID = mrb.MRBNumber });
        }

        // POST: /MRB/Create

        [HttpPost]
        public ActionResult Create(FormCollection collection)
        {
            try
            {
                // Redirects to Index without reading the posted form.
                return RedirectToAction("Index");
            }
            catch
            {
                return View();
            }
        }

        // GET: /MRB/Edit/5
        public ActionResult Edit(int issueID)
        {
            MRB mrb;

            // Starts at 1, but GetMRBItem sets it through its out parameter, and only a 0 blocks
            // access below.
            int isITAR = 1;

            // These ViewBag flags are strings, not booleans, and keep their defaults unless the
            // checks below change them.
            ViewBag.Status = "Pending";
            ViewBag.IsApprover = "false";
            ViewBag.IsCloser = "false";
            
            PopulateCloseToQDB();
            // Loads the document and the caller's access flag in one call; the user lists are
            // fetched before the access check, so they are read even when access is then refused.
            mrb = mrbDMO.GetMRBItem(issueID, out isITAR, (int)Session["UserID"]);
            ViewBag.UserList = mrbDMO.GetUserList();

            if (isITAR == 0)
            {
                return View("UnAuthorizedAccess");
            }


            // Approved documents stay editable with a status label, Closed ones go to the
            // read-only page, and any other status keeps "Pending".
            switch (mrb.ApprovalStatus)
            {
                case (int)GlobalVars.ApprovalOption.Approved:
                    ViewBag.Status = "Approved";
                    break;
                case (int)GlobalVars.ApprovalOption.Closed:
                    return RedirectToAction("ReadOnly", new { issueID = issueID });
            }
            // Marks the caller as an approver only when their user ID is among the approvers
            // assigned to the document's current workflow step.
            ApproversListViewModel assignedApprover = MiscDMO.GetApproversListByDocument(issueID, mrb.CurrentStep, (int)DocumentTypes.MRB).Find(al => al.UserID == (int)Session["UserID"]);

            if (assignedApprover != null)
            {
                ViewBag.IsApprover = "true";
            }

            ViewBag.Owners = MiscDMO.GetUserList();
            ViewBag.Modules = mrbDMO.GetModules();
            ViewBag.RiskAssessments = mrbDMO.GetRiskAssessments();
            ViewBag.PartGroups = mrbDMO.GetPartGroups();
            // Projects each disposition into an anonymous object whose single Value property holds
            // its type, for the view's drop-down.
            ViewBag.DispoTypes = mrbDMO.GetDispositions(issueID).Select(d => new { Value = d.DispositionType });
           
            return View(mrb);
        }

        // POST: /MRB/Edit/5

        [HttpPost]
        public void Edit(MRB mrb)
        {
            try
            {
                // Returns nothing to the client; an exception after logging is the only failure
                // signal.
                mrbDMO.UpdateMRB(mrb);
            }
            catch (Exception ex)
            {
                // Same truncation as in Create: over 500 trimmed characters keeps 250, here
                // prefixed with "IssueID=" and the number plus two spaces.
                string str_err = ex.Message.ToString().Trim().Length > 500 ? "IssueID=" + mrb.MRBNumber.ToString() + "  " + ex.Message.ToString().Substring(0, 250) : ex.Message.ToString();
                Functions.WriteEvent(User.Identity.Name + "\r\n UpdateEdit MRB\r\n" + ex.Message.ToString(), EventLogEntryType.Error);
                EventLogDMO.Add(new WinEventLog()
                {
                    IssueID = mrb.MRBNumber,
                    UserID = User.Identity.Name,
                    DocumentType = "MRB",
                    OperationType = "Error",
                    Comments = str_err

                });
                throw new Exception(ex.Message);                
            }

        }

        // GET: /MRB/ReadOnly/5
        public ActionResult ReadOnly(int issueID)
        {

            MRB mrb;

            int isITAR = 1;

            try
            {
                // Same access rule as Edit, but with no status check, so any document the caller
                // can see is shown here.
                mrb = mrbDMO.GetMRBItem(issueID, out isITAR, (int)Session["UserID"]);

                if (isITAR == 0)
                {
                    return View("UnAuthorizedAccess");
                }

                ViewBag.Owners = MiscDMO.GetUserList();
                ViewBag.Modules = mrbDMO.GetModules();
                ViewBag.RiskAssessments = mrbDMO.GetRiskAssessments();
                ViewBag.PartGroups = mrbDMO.GetPartGroups();
                ViewBag.DispoTypes = mrbDMO.GetDispositions(issueID).Select(d => new { Value = d.DispositionType });

                return View(mrb);

            }
            catch (Exception ex)
            {
                // Although this is the MRB page, the error row is filed under the "Lot
                // Disposition" document type.
                string str_err = ex.Message.ToString().Trim().Length > 500 ? "IssueID=" + issueID.ToString() + "  " + ex.Message.ToString().Substring(0, 250) : ex.Message.ToString();
                Functions.WriteEvent(User.Identity.Name + "\r\n ReadOnly Disposition\r\n" + ex.Message.ToString(), EventLogEntryType.Error);
                EventLogDMO.Add(new WinEventLog()
                {
                    IssueID = issueID,
                    UserID = User.Identity.Name,
                    DocumentType = "Lot Disposition",
                    OperationType = "Error",
                    Comments = str_err

                });
                throw new Exception(ex.Message);
                
            }


        }

        // GET: /MRB/Delete/5

        public ActionResult Delete(int id)
        {
            return View();
        }

        // POST: /MRB/Delete/5

        [HttpPost]
        public ActionResult Delete(int id, FormCollection collection)
        {
            try
            {
                // Redirects to Index without deleting anything.
                return RedirectToAction("Index");
            }
            catch
            {
                return View();
            }
        }

        // Callback for auto complete text box
        public JsonResult SearchLots(string searchText, string searchBy)
        {
            // Only the LotNumber of each match is returned, as a flat string list for the
            // auto-complete box.
            List<string> lotList = MiscDMO.SearchLots(searchText, searchBy).Select(x => x.LotNumber).ToList();
            return Json(lotList, JsonRequestBehavior.AllowGet);
        }


        public ActionResult GetMRBLots([DataSourceRequest] DataSourceRequest request, int mrbNumber)
        {
            // ToDataSourceResult applies the grid's paging, sorting and filtering from the request
            // to the full lot list.
            return Json(mrbDMO.GetMRBLots(mrbNumber).ToDataSourceResult(request));
        }

        [HttpGet]
        public ActionResult GetTools()
        {
            return Json(mrbDMO.GetTools(), JsonRequestBehavior.AllowGet);
        }

        [AcceptVerbs(HttpVerbs.Post)]
        public ActionResult UpdateMRBLot([DataSourceRequest] DataSourceRequest request, Lot lot)
        {
            // Saves only when the lot bound and passed validation; either way the lot is echoed
            // back with any ModelState errors so the grid can show them.
            if (lot != null && ModelState.IsValid)
            {
                mrbDMO.UpdateMRBLot(lot);
            }
            return Json(new[] { lot }.ToDataSourceResult(request, ModelState));
        }

        [AcceptVerbs(HttpVerbs.Post)]
        public ActionResult DeleteMRBLot([DataSourceRequest] DataSourceRequest request, Lot lot)
        {
            try
            {
                // Deletes by LotID alone; the lot is then echoed back to the grid as it was
                // posted.
                if (lot != null && ModelState.IsValid)
                {
                    mrbDMO.DeleteMRBLot(lot.LotID);
                }
            }
            catch (Exception ex)
            {
                // Rethrown without logging, and only the message survives.
                throw new Exception(ex.Message);                
            }

            return Json(new[] { lot }.ToDataSourceResult(request, ModelState));
        }

        
        public void DeleteAllMRBLots(int issueID)
        {
            // Removes every lot on the given MRB in one call, with no confirmation or error
            // handling.
            mrbDMO.DeleteAllMRBLot(issueID);
        }


        public JsonResult AddLot(Lot lot)
        {
            try
            {
                bool lotNumberExists;
                // The false flag differs from the true passed by the bulk imports; whether the lot
                // number already exists is reported but not used here.
                mrbDMO.InsertLot(lot, false, out lotNumberExists);
            }
            catch(Exception ex)
            {
                // The log uses lot.IssueID, so a lot posted without one logs 0.
                string str_err = ex.Message.ToString().Trim().Length > 500 ? "IssueID=" + lot.IssueID.ToString() + "  " + ex.Message.ToString().Substring(0,250) : ex.Message.ToString();
                Functions.WriteEvent(User.Identity.Name + "\r\n Add Lot Disposition\r\n" + ex.Message.ToString(), EventLogEntryType.Error);
                EventLogDMO.Add(new WinEventLog()
                {
                    IssueID = lot.IssueID,
                    UserID = User.Identity.Name,
                    DocumentType = "MRB",
                    OperationType = "Error",
                    Comments = str_err
                });
                
                throw new Exception(ex.Message);                
            }

            // Echoes the lot object, so any values the insert set on it reach the client.
            return Json(lot, JsonRequestBehavior.AllowGet);
        }

        public ActionResult AddLots(string lotNumbers, int mrbNumber)
        {
            try
            {
                StringBuilder sb = new StringBuilder();

                // A null lotNumbers throws here inside the try and ends in the 500 response below;
                // an empty string adds nothing and returns an empty body.
                if (lotNumbers.Length > 0)
                {
                    // Numbers are tilde-separated, so "A1~B2~C3" gives three lots; Split keeps
                    // empty entries, so "A1~~B2" also passes an empty lot number to InsertLot.
                    string[] lots = lotNumbers.Split(new char[] { '~' });

                    foreach (string lot in lots)
                    {
                        bool lotNumberExists;

                        Lot lotToAdd = new Lot();
                        lotToAdd.LotNumber = lot;
                        lotToAdd.MRBNumber = mrbNumber;

                        // Lots are inserted one at a time, so a failure part-way leaves the
                        // earlier ones stored.
                        mrbDMO.InsertLot(lotToAdd, true, out lotNumberExists);

                    } // end of for loop
                }


                // The builder is never written to, so success always returns an empty body.
                return Content(sb.ToString());




            }
            catch (Exception ex)
            {
                // This log row carries no IssueID; the MRB number appears only in the truncated
                // comment.
                string str_err = ex.Message.ToString().Trim().Length > 500 ? "MRBNumber=" + mrbNumber.ToString() + "  " + ex.Message.ToString().Substring(0, 250) : ex.Message.ToString();
                Functions.WriteEvent(User.Identity.Name + "\r\n AddLots MRB\r\n" + ex.Message.ToString(), EventLogEntryType.Error);
                EventLogDMO.Add(new WinEventLog()
                {
                    UserID = User.Identity.Name,
                    OperationType = "Error",
                    DocumentType = "MRB",
                    Comments = str_err
                });
                // The 500 status lets the client's upload handler treat the message body as an
                // error.
                Response.StatusCode = 500;
                return Content(ex.Message);
                
            }

        }


        public ActionResult Attachment_Read([DataSourceRequest] DataSourceRequest request, int mrbNumber)
        {
            // Same grid pattern as GetMRBLots: paging and sorting come from the request.
            return Json(mrbDMO.GetMRBAttachments(mrbNumber).ToDataSourceResult(request));
        }

        [HttpPost]
        public void DeleteAttachment(int attachmentID)
        {
            // No model is bound here, so this check depends only on binding of attachmentID.
            if (ModelState.IsValid)
            {
                try
                {
                    MRBAttachment mrbAttachment = mrbDMO.GetMRBAttachment(attachmentID);

                    // An unknown ID returns quietly, with no error to the caller.
                    if (mrbAttachment == null)
                    {
                        return;
                    }

                    // Older rows may have no stored Path, in which case the file on disk is
                    // assumed to be named after the original FileName.
                    string path = mrbAttachment.Path;
                    if (string.IsNullOrEmpty(path))
                    {
                        path = mrbAttachment.FileName;
                    }
                    // The database row is removed before the disk file, so if the file delete
                    // fails the row is already gone and the exception is logged and rethrown.
                    mrbDMO.DeleteMRBAttachment(attachmentID);

                    if (!string.IsNullOrWhiteSpace(path))
                    {
                        // GetAttachmentFolder is concatenated with "MRB" without a separator, so
                        // it must end in one for the path to land inside its MRB subfolder.
                        FileInfo file = new FileInfo(Path.Combine((Functions.GetAttachmentFolder()) + "MRB", path));
                        if (file.Exists)
                        {
                            file.Delete();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The IssueID of 999 is written as is; the attachment ID appears only in the
                    // comment text.
                    string str_err = ex.Message.ToString().Trim().Length > 500 ? "AttachmentID=" + attachmentID.ToString() + "  " + ex.Message.ToString().Substring(0, 250) : ex.Message.ToString();
                    Functions.WriteEvent(User.Identity.Name + "\r\n AttachmentID MRB\r\n" + ex.Message.ToString(), EventLogEntryType.Error);
                    EventLogDMO.Add(new WinEventLog()
                    {
                        IssueID = 999,
                        UserID = User.Identity.Name,
                        DocumentType = "MRB",
                        OperationType = "Error",
                        Comments = "AttachmentID Disposition " + str_err

                    });
                    throw new Exception(ex.Message);
                }
            }
        }

        /// <summary>
        /// Each uploaded file replaces any attachment of the same name on this MRB and is stored
        /// under a new unique name; the response always carries an empty files list.
        /// </summary>
        public ActionResult AttachSave(IEnumerable<HttpPostedFileBase> files, int mrbNumber)
        {
            var results = new List<string>();


            if (files != null)
            {
                foreach (var file in files)
                {
                    // GetFileName drops any client-side directory, so matching and display use the
                    // bare name.
                    var fileName = Path.GetFileName(file.FileName);

                    #region File Overwrite
                    //If a file with same name exists, delete it

                    var attachments = mrbDMO.GetMRBAttachments(mrbNumber);

                    // The attachment list is fetched again for every uploaded file, so two uploads
                    // with the same name in one request leave only the later one.
                    if (attachments.Count() > 0)
                    {
                        // The comparison ignores case, so "Report.PDF" replaces an existing
                        // "report.pdf".
                        int iCount = attachments.Where(a => string.Equals(a.FileName, fileName, StringComparison.OrdinalIgnoreCase)).Count();

                        if (iCount > 0)
                        {
                            // ToList takes a snapshot before rows are deleted inside the loop.
                            foreach (var attachment in attachments.Where(a => string.Equals(a.FileName, fileName, StringComparison.OrdinalIgnoreCase)).ToList())
                            {
                                /* Delete file attachment */
                                mrbDMO.DeleteMRBAttachment(attachment.AttachmentID);

                                /* Delete from the disk */
                                string path = attachment.Path;
                                // Same fallback as DeleteAttachment: rows with no Path are looked
                                // up on disk by FileName.
                                if (string.IsNullOrEmpty(path))
                                {
                                    path = attachment.FileName;
                                }

                                var physicalPath = Path.Combine((Functions.GetAttachmentFolder()) + "MRB", path);

                                if (System.IO.File.Exists(physicalPath))
                                {
                                    System.IO.File.Delete(physicalPath);
                                }
                            }
                        }
                    }
                    #endregion



                    // The disk name is the MRB number, an underscore, a new GUID and the original
                    // extension, for example 42_<guid>.pdf, so two uploads never collide on disk
                    // while FileName keeps the original name for display.
                    string serverSideFileName = mrbNumber.ToString() + "_" + Guid.NewGuid().ToString() + Path.GetExtension(fileName);
                    var physicalFileName = Path.Combine((Functions.GetAttachmentFolder()) + "MRB", serverSideFileName);
                    // The file is written before its row is inserted, so an insert failure leaves
                    // an unreferenced file in the folder.
                    file.SaveAs(physicalFileName);


                    MRBAttachment mrbAttachment = new MRBAttachment() { MRBNumber = mrbNumber, FileName = fileName, Path = serverSideFileName, UserID = (int)Session["UserID"] };
                    // The uploader is taken from the session, not from the request.
                    mrbDMO.InsertMRBAttachment(mrbAttachment);
                }
            }

            // return json
            return Json(new { files = results });

        }


        //------------------------- Excel Import -------------------

        public ActionResult ExcelLotOpen(IEnumerable<HttpPostedFileBase> Lotfile, int mrbNumber)
        {
            // Collects warnings for lots not traced through genealogy; its text is the success
            // body.
            StringBuilder sb = new StringBuilder();
            // Kept outside the loop so the catch can delete the temp copy of the file being
            // processed when it failed.
            string path = "";

            // The MRB's current disposition types are read once, and each lot's LotDispo letter is
            // checked against them.
            try
            {
                //Get current disposition types so that the lot column lotdispo can be verified against
                IEnumerable<Disposition> currDispositions = mrbDMO.GetDispositions(mrbNumber);


                foreach (var file in Lotfile)
                {

                    // Hour, minute and second are not zero-padded, so names from different times
                    // can coincide, such as 1:23:4 and 12:3:4, which both give "1234" after the
                    // user name.
                    string newFileName = User.Identity.Name + DateTime.Now.Hour.ToString() + DateTime.Now.Minute.ToString() + DateTime.Now.Second.ToString();
                    IEnumerable<ExcelData.ExcelLotInfo> lotFromExcel;
                    try
                    {
                        // The temp folder comes from the LotTempPipeLine app setting; a missing
                        // setting throws on ToString and is reported as an invalid file format.
                        path = Path.Combine(ConfigurationManager.AppSettings["LotTempPipeLine"].ToString(), newFileName + "." + Path.GetExtension(file.FileName));
                        file.SaveAs(path);
                        ExcelData ed = new ExcelData(path);
                        lotFromExcel = ed.ReadData();
                    }
                    catch (Exception errFileRead)
                    {
                        // Any save or parse failure is rewrapped with the client's file name, then
                        // handled by the outer catch.
                        throw new Exception(string.Format("Invalid file format for {0}: {1}", file.FileName, errFileRead.Message));
                    }

                    // Read per file, although it depends only on mrbNumber; its ToolCSV decides
                    // below whether genealogy tracing runs.
                    MRB mrb = mrbDMO.GetToolIssueStartEndDateData(mrbNumber);

                    foreach (ExcelData.ExcelLotInfo lotInfo in lotFromExcel)
                    {
                        
                        // Only one-character dispositions are validated, case-insensitively and
                        // ignoring spaces; longer or empty values pass and leave DispoType unset.
                        // The whole file is checked before any of its lots are inserted, so one
                        // bad letter rejects that file, while files earlier in the upload stay
                        // imported.
                        if (lotInfo.LotDispo.Length == 1)
                        {
                            //First verify disposition type
                            if (currDispositions.Count(d => d.DispositionType.Trim().ToUpper() == lotInfo.LotDispo.Trim().ToUpper()) == 0)
                            {
                                throw new Exception(string.Format("Invalid lot disposition {0} for lot no {1}", lotInfo.LotDispo, lotInfo.LotNo));
                            }
                        }
                    }

                    // A ToolCSV of "NA" in any case skips lot-split tracing; a null ToolCSV throws
                    // here.
                    if (!mrb.ToolCSV.ToUpper().Equals("NA"))
                    {
                        foreach (ExcelData.ExcelLotInfo lotInfo in lotFromExcel)
                        {
                            bool lotNumberExists;

                            Lot _lot = new Lot();
                            _lot.LotNumber = lotInfo.LotNo;

                            if (lotInfo.LotDispo.Length == 1)
                            {
                                // DispoType is a single character, so the first and only letter of
                                // the cell is stored.
                                _lot.DispoType = lotInfo.LotDispo[0];
                            }

                            
                            _lot.MRBNumber = mrbNumber;

                            // Inserts the lot first; the tracing call below then looks for its
                            // splits using the MRB's tool list and issue window.
                            mrbDMO.InsertLot(_lot, true, out lotNumberExists);                        

                            // A false result is not an error: the lot stays inserted and a warning
                            // line is added to the reply.
                            if (!mrbDMO.InsertLotSplitsAffectedByIncident(mrbNumber, _lot.LotNumber, mrb.ToolCSV, mrb.IssueStartDate, mrb.IssueEndDate))
                            {
                                // The format has no trailing newline, so warnings for consecutive
                                // lots run together except at the embedded \n.
                                sb.AppendFormat("Lot number {0} is not affected by these tools and issue start/end time.\n Uploaded without Lot Genealogy tracing", _lot.LotNumber);
                            }
                        }
                    }
                    else
                    {
                        foreach (ExcelData.ExcelLotInfo lotInfo in lotFromExcel)
                        {
                            bool lotNumberExists;

                            Lot _lot = new Lot();
                            _lot.LotNumber = lotInfo.LotNo;

                            if (lotInfo.LotDispo.Length == 1)
                            {
                                _lot.DispoType = lotInfo.LotDispo[0];
                            }

                            
                            _lot.MRBNumber = mrbNumber;

                            mrbDMO.InsertLot(_lot, true, out lotNumberExists);  
                        }
                    }


                    // The temp copy is deleted only after all of its lots are stored; on failure
                    // the catch deletes it instead.
                    var fileInfo = new FileInfo(path);
                    if (fileInfo.Exists)
                    {
                        fileInfo.Delete();
                    }
                }
                // An empty body means every lot was traced or tracing was skipped.
                return Content(sb.ToString());
            }
            catch (Exception ex)
            {
                string innerException = "";

                try
                {
                    // InnerException is often null, and the resulting NullReferenceException falls
                    // back to the plain message.
                    innerException = ex.InnerException.ToString();
                } catch
                {
                    innerException = ex.Message;
                }

                // Same 500/250 truncation as the other handlers, with the MRB number as IssueID.
                string str_err = ex.Message.ToString().Trim().Length > 500 ? "IssueID=" + mrbNumber.ToString() + "  " + ex.Message.ToString().Substring(0, 250) : ex.Message.ToString();

                Functions.WriteEvent(User.Identity.Name + "\r\n MRB Excel\r\n" + innerException, EventLogEntryType.Error);

                EventLogDMO.Add(new WinEventLog()
                {
                    IssueID = mrbNumber,
                    UserID = User.Identity.Name,
                    DocumentType = "Lot Disposition",
                    OperationType = "Error",
                    Comments = str_err

                });

                //delete  file from LotTempPipeLine

                var fileInfo = new FileInfo(path);
                // Only the most recently saved file is cleaned up, since path holds just the last
                // one.
                if (fileInfo.Exists)
                {
                    fileInfo.Delete();
                }

                // As in AddLots, the 500 status marks the message body as an error for the upload
                // widget.
                Response.StatusCode = 500;
                return Content(ex.Message);
            }


        }


        /// <summary>
        /// Each uploaded file becomes one batch keyed by a new GUID: its lot numbers are staged
        /// with the operation, the temp file is removed, and the batch is sent to SPN.
        /// </summary>
        public ActionResult ImportAddQDBFlag(IEnumerable<HttpPostedFileBase> AddQDBFlag, string operation)
        {
            string path = "";
            try
            {
                string guid = "";

                foreach (var file in AddQDBFlag)
                {

                    // The GUID names both the temp file and the staged rows, so SendQDBFlagToSPN
                    // can read back exactly this file's lots.
                    guid = Guid.NewGuid().ToString();

                    path = Path.Combine(ConfigurationManager.AppSettings["LotTempPipeLine"].ToString(), guid + "." + Path.GetExtension(file.FileName));
                    file.SaveAs(path);
                    ExcelData ed = new ExcelData(path);

                    // Only lot numbers are read from the sheet; the operation comes from the
                    // request and is stored with every row.
                    IEnumerable<string> lots = ed.ReadQDBFlagData();

                    foreach (string _lot in lots)
                    {
                        // Rows are staged one by one before any sending, so a failure part-way
                        // leaves earlier rows in the table without a send.
                        mrbDMO.InsertMRB_QDB_HoldFlag(guid, _lot, operation);
                    }


                    var fileInfo = new FileInfo(path);
                    if (fileInfo.Exists)
                    {
                        // Deleted before the send, since only the staged rows are needed from here
                        // on.
                        fileInfo.Delete();
                    }
                   
                    //Send records to SPN
                    if (SendQDBFlagToSPN(guid))
                    {
                        // The send result is stored against the batch here as well as inside
                        // SendQDBFlagToSPN.
                        mrbDMO.UpdateMRB_QDB_HoldFlag(guid,true);
                    }
                    else
                    {
                        mrbDMO.UpdateMRB_QDB_HoldFlag(guid, false);
                        // A failed send stops the loop, so later files in the same request are
                        // neither staged nor sent.
                        return Content("Problems while uploading to SPN");
                    }
                }

                // An empty body tells the client that all files were sent.
                return Content("");

            }
            catch
            {

                //delete  file from LotTempPipeLine

                var fileInfo = new FileInfo(path);
                if (fileInfo.Exists)
                {
                    fileInfo.Delete();
                }
                
                // Every exception ends here with the same text and an HTTP 200 status, and only
                // the last saved temp file is deleted.
                return Content("Incorrect File Format/Data");
            }
        }


        /// <summary>
        /// Same steps as ImportAddQDBFlag, but bound to the RemoveQDBFlag upload field; the
        /// operation string is what tells the stored rows apart.
        /// </summary>
        public ActionResult ImportRemoveQDBFlag(IEnumerable<HttpPostedFileBase> RemoveQDBFlag, string operation)
        {
            string path = "";
            try
            {
                string guid = "";

                foreach (var file in RemoveQDBFlag)
                {
                    // A fresh GUID per file keeps each file's lots in its own batch.
                    guid = Guid.NewGuid().ToString();

                    path = Path.Combine(ConfigurationManager.AppSettings["LotTempPipeLine"].ToString(), guid + "." + Path.GetExtension(file.FileName));
                    file.SaveAs(path);
                    ExcelData ed = new ExcelData(path);

                    IEnumerable<string> lots = ed.ReadQDBFlagData();

                    foreach (string _lot in lots)
                    {
                        // The operation value is stored with each lot; nothing else differs from
                        // the add import.
                        mrbDMO.InsertMRB_QDB_HoldFlag(guid, _lot, operation);
                    }


                    var fileInfo = new FileInfo(path);
                    if (fileInfo.Exists)
                    {
                        fileInfo.Delete();
                    }

                    //Send records to SPN
                    if (SendQDBFlagToSPN(guid))
                    {
                        mrbDMO.UpdateMRB_QDB_HoldFlag(guid, true);
                    }
                    else
                    {
                        mrbDMO.UpdateMRB_QDB_HoldFlag(guid, false);
                        // As in the add import, remaining files are skipped after a failed send.
                        return Content("Problems while uploading to SPN");
                    }
                }

                return Content("");

            }
            catch
            {

                //delete  file from LotTempPipeLine

                var fileInfo = new FileInfo(path);
                if (fileInfo.Exists)
                {
                    fileInfo.Delete();
                }

                // Parse, database and configuration failures all share this one message.
                return Content("Incorrect File Format/Data");
            }
        }

        //--------------------------- Containment Action ---------------------------

        public ActionResult GetContainmentActions([DataSourceRequest] DataSourceRequest request, int mrbNumber)
        {
            // Grid read for containment actions, with paging and sorting from the request.
            return Json(mrbDMO.GetContainmentActions(mrbNumber).ToDataSourceResult(request));
        }

        [AcceptVerbs(HttpVerbs.Post)]
        public ActionResult UpdateContainmentAction(ContainmentActionObj model)
        {
            if (model != null && ModelState.IsValid)
            {
                // Invalid or unbound models are ignored, and the empty reply looks the same as
                // success.
                mrbDMO.UpdateContainmentAction(model);
            }
            return Content("");
        }

        [AcceptVerbs(HttpVerbs.Post)]
        public ActionResult InsertContainmentAction(ContainmentActionObj model)
        {
            if (model != null && ModelState.IsValid)
            {
                // Same silent skip as UpdateContainmentAction when binding or validation fails.
                mrbDMO.InsertContainmentAction(model);
            }
            return Content("");
        }

        [AcceptVerbs(HttpVerbs.Post)]
        public ActionResult DeleteContainmentAction([DataSourceRequest] DataSourceRequest request, ContainmentActionObj model)
        {
            
            if (model != null && ModelState.IsValid)
            {
                // The model is echoed back with ModelState so the grid can show validation errors.
                mrbDMO.DeleteContainmentAction(model);
            }
            return Json(new[] { model }.ToDataSourceResult(request, ModelState));
        }


        //------------------------Disposition -------------------------

        public ActionResult GetDispostions([DataSourceRequest] DataSourceRequest request, int mrbNumber)
        {
            // Returns the same disposition list Edit uses for its DispoTypes drop-down, shaped for
            // the grid.
            return Json(mrbDMO.GetDispositions(mrbNumber).ToDataSourceResult(request));
        }


        [AcceptVerbs(HttpVerbs.Post)]
        public ActionResult UpdateDisposition(Disposition model)
        {

            if (model != null && ModelState.IsValid)
            {
                // The model is echoed back below whether or not it was saved.
                mrbDMO.UpdateDisposition(model);

            }

            return Json(model, JsonRequestBehavior.AllowGet);
        }

        [AcceptVerbs(HttpVerbs.Post)]
        public void InsertDisposition(Disposition model)
        {
            if (model != null && ModelState.IsValid)
            {
                // No response body; an invalid model is dropped without any signal.
                mrbDMO.InsertDisposition(model);
            }
        }


        [AcceptVerbs(HttpVerbs.Post)]
        public ActionResult DeleteDisposition(Disposition model)
        {
            if (model != null && ModelState.IsValid)
            {
                // Deletes by whatever the DMO reads from the posted model, then echoes it back.
                mrbDMO.DeleteDisposition(model);
            }
            return Json(model, JsonRequestBehavior.AllowGet);
        }


        /// <summary>
        /// Supplies the fixed No (0) and Yes (1) choices through ViewData, so it must run before a
        /// view that reads CloseToQDBOptions is rendered.
        /// </summary>
        public void PopulateCloseToQDB()
        {
            List<CloseToQDBOptionViewModel> closeToQDBOptions = new List<CloseToQDBOptionViewModel>();
            closeToQDBOptions.Add(new CloseToQDBOptionViewModel() { CloseToQDBOptionID = 0, CloseToQDBOption = "No" });
            closeToQDBOptions.Add(new CloseToQDBOptionViewModel() { CloseToQDBOptionID = 1, CloseToQDBOption = "Yes" });

            ViewData["CloseToQDBOptions"] = closeToQDBOptions;
        }

        public void NotifyApprovers(int mrbNumber, byte currentStep)
        {
            string emails = "";
            // Distinct makes an address listed for several approvers get one email.
            List<string> emailAddresses = MiscDMO.GetApproverEmailListByDocument(mrbNumber, currentStep, (int)DocumentTypes.MRB).Distinct().ToList();
            
            string templateFile = "MRBAssigned.txt";
            string toEmail = string.Empty;
            string subjectText = "MRB Assignment";
            string documentType = "MRB";
            

            foreach (string emailAddress in emailAddresses)
            {
                // A new notification is built for each recipient, using the template folder from
                // the EmailTemplatesPath setting.
                EmailNotification emailNotification = new EmailNotification(subjectText, ConfigurationManager.AppSettings["EmailTemplatesPath"]);
                // The MRB number fills the first two template tokens and the host URL the third.
                string[] tokenValues = { mrbNumber.ToString(), mrbNumber.ToString(), GlobalVars.hostURL };

                toEmail = emailAddress;

                // A failure sending to one address throws out of the method, so later addresses
                // are skipped and no log row is written.
                emailNotification.SendNotificationEmail(templateFile, GlobalVars.SENDER_EMAIL, documentType, toEmail, null, subjectText, tokenValues);
                // The list ends with a trailing comma, for example "a@x,b@x,".
                emails += emailAddress + ",";
            }

            try
            {
                // Logging errors are swallowed, so a failed log never undoes or reports the emails
                // already sent.
                EventLogDMO.Add(new WinEventLog()
                {
                    IssueID = mrbNumber,
                    UserID = User.Identity.Name,
                    DocumentType = "MRB",
                    OperationType = "Email",
                    Comments = "Approvers for Step " + currentStep.ToString() + ":" + emails
                });
            }
            catch { }
        }

        public void Approve(int issueID, byte currentStep, string comments)
        {
            int isITAR = 1;
            // Loaded outside the try, so a failure reading the document is not logged here; only
            // its WorkFlowNumber is used.
            MRB mrbObj = mrbDMO.GetMRBItem(issueID, out isITAR, (int)Session["UserID"]);

            try
            {
                bool lastStep = false;
                // Records the caller's approval for the given step and reports through lastStep
                // whether that step ends the workflow.
                bool approved = wfDMO.Approve(issueID, currentStep, comments, out lastStep, (int)Session["UserID"], (int)DocumentTypes.MRB, mrbObj.WorkFlowNumber);

                // While each approval succeeds and more steps remain, the same user and comments
                // are applied to the next step and that step's approvers are emailed; starting at
                // step 1 of a three-step flow, a true return with lastStep false moves to step 2,
                // and so on.
                while (approved && !lastStep)
                {
                    currentStep++;
                    
                    approved = wfDMO.Approve(issueID, currentStep, comments, out lastStep, (int)Session["UserID"], (int)DocumentTypes.MRB, mrbObj.WorkFlowNumber);
                    NotifyApprovers(issueID, currentStep);
                }
            }
            catch(Exception ex)
            {
                // The step in the message is the one reached when the failure happened, not the
                // one the caller passed in.
                string str_err = ex.Message.ToString().Trim().Length > 500 ? "Issue=" + issueID.ToString() + " Step:" + currentStep + " " + ex.Message.ToString().Substring(0,250) : ex.Message.ToString();
                Functions.WriteEvent(User.Identity.Name + "\r\n Approve\r\n" + ex.Message.ToString(), EventLogEntryType.Error);
                EventLogDMO.Add(new WinEventLog()
                {
                    IssueID = issueID,
                    UserID = User.Identity.Name,
                    DocumentType = "Lot Disposition",
                    OperationType = "Error",
                    Comments = "Approve - " + str_err

                });
                throw new Exception(ex.Message);                
            }
        }

        public void CloseDocument(int mrb)
        {
           // Closes the document in one DMO call; the parameter holds the MRB number.
           mrbDMO.CloseDocument(mrb);
        }

        //------------------------- Dispo types for all lot ----------------------------------

        public void SetDispositionTypeForAllLots(int mrb, string dispoType)
        {
            // Applies one disposition type to every lot of the MRB in a single DMO call.
            mrbDMO.SetDispositionTypeForAllLots(mrb, dispoType);
        }

        public JsonResult GetLotWaferDieCount(int mrbNumber)
        {
            int numberOfLots;
            int numberOfWafers;
            int numberOfDie;

            // The DMO fills all three counts through out parameters.
            mrbDMO.GetLotWaferDieCount(mrbNumber, out numberOfLots, out numberOfWafers, out numberOfDie);
            // Returned as one tilde-joined string rather than an object, for example "3~25~1000"
            // for 3 lots, 25 wafers and 1000 die.
            return Json(numberOfLots + "~" + numberOfWafers + "~" + numberOfDie, JsonRequestBehavior.AllowGet);

            
        }


        #region Hold Flag SPN
        /// <summary>
        /// First pushes new disposition types to child lots found through genealogy, then writes
        /// the MRB's hold lots to a file and sends it with BatchFTP; the JSON reply carries Error
        /// and a message.
        /// </summary>
        public ActionResult SendMRBHoldFlagToSPN(int mrbNumber)
        {
            // Code for new lot tracing lots - Start

            MRB mrb;

            try
            {
                // The tool list and issue window decide whether child-lot tracing runs.
                mrb = mrbDMO.GetToolIssueStartEndDateData(mrbNumber);
            }
            catch
            {
                // If the lookup fails, an empty ToolCSV is used; since "" is not "NA", the tracing
                // loop below still runs, with null dates.
                mrb = new MRB() { ToolCSV = "", IssueStartDate = null, IssueEndDate = null };
            }

            
            if (!mrb.ToolCSV.ToUpper().Equals("NA"))
            {
                // Each lot's child lots are updated in SPN with the parent's disposition type; an
                // exception here is outside every try and reaches the caller.
                foreach (Lot lot in mrbDMO.GetLotsToFindNewChildLots(mrbNumber))
                {
                    mrbDMO.ChildLotsUpdateInSPNWithNewDispoType(lot, mrb);                    
                }
            }
            
            // Code for new lot tracing lots - End

            StringBuilder sb = new StringBuilder();

            try
            {
                
                foreach (string lot in mrbDMO.GetMRBHoldLots(mrbNumber))
                {
                    // Null entries are skipped, and every kept lot is trimmed and ends its own
                    // line.
                    if (null != lot)
                    {
                        sb.Append(lot.Trim() + Environment.NewLine);
                    }
                }

                #region FTP
                try
                {
                    // With no hold lots no file is written or sent, and the method still reports
                    // success without logging any history.
                    if (sb.Length > 0)
                    {

                        DateTime curDate = DateTime.Now;

                        // Day, month, year, hour, minute and second make the name unique per
                        // second, for example MRB 42 at 14:07:09 on day 5 of month 3 gives
                        // "42_S0503" plus the year plus "140709.mrb"; the year keeps all its
                        // digits, since "00" only sets a minimum width.
                        string fileName = mrbNumber.ToString() + "_S" + curDate.Day.ToString("00") + curDate.Month.ToString("00") + curDate.Year.ToString("00") + curDate.Hour.ToString("00") + curDate.Minute.ToString("00") + curDate.Second.ToString("00") + ".mrb";
                        // The remote name is just S and the time, so two sends within the same
                        // second share a destination name.
                        string destFile = "S" + curDate.Hour.ToString("00") + curDate.Minute.ToString("00") + curDate.Second.ToString("00");

                        // The SPNMRBHoldFlagDirectory setting is concatenated directly, so it must
                        // end in a path separator.
                        string sourceFile = ConfigurationManager.AppSettings["SPNMRBHoldFlagDirectory"].ToString() + fileName;

                        System.IO.File.WriteAllText(sourceFile, sb.ToString());

                        try
                        {
                            // History is logged only when BatchFTP reports that the script
                            // finished in time with exit code 0.
                            if (BatchFTP(sourceFile, destFile))
                            {
                                mrbDMO.LogHoldFlagSentToSPNHistory(mrbNumber);
                            }
                            else
                            {
                                return Json(new { Error = true, ex = "FTP Upload Error" }, JsonRequestBehavior.AllowGet);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Upload failures are logged with IssueID -1 and the MRB number only
                            // inside the comment.
                            string str_err = ex.Message.ToString().Trim().Length > 500 ? "MRB =" + mrbNumber.ToString() + " FTPToSPN(): SendMRBHoldFlagToSPN(mrbNumber) - FTP Upload Error " + ex.Message.ToString().Substring(0, 250) : ex.Message.ToString();
                            EventLogDMO.Add(new WinEventLog()
                            {
                                IssueID = -1,
                                UserID = User.Identity.Name,
                                DocumentType = "MRB",
                                OperationType = "Error",
                                Comments = str_err
                            });
                            return Json(new { Error = true, ex = ex.Message }, JsonRequestBehavior.AllowGet);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Catches file-writing and configuration errors around the send.
                    string str_err = ex.Message.ToString().Trim().Length > 500 ? "MRB =" + mrbNumber.ToString() + " SendMRBHoldFlagToSPN(mrbNumber) " + ex.Message.ToString().Substring(0, 250) : ex.Message.ToString();
                    Functions.WriteEvent(User.Identity.Name + "\r\n Approve\r\n" + ex.Message.ToString(), EventLogEntryType.Error);
                    EventLogDMO.Add(new WinEventLog()
                    {
                        IssueID = -1,
                        UserID = User.Identity.Name,
                        DocumentType = "MRB",
                        OperationType = "Error",
                        Comments = str_err

                    });

                    return Json(new { Error = true, ex = ex.Message }, JsonRequestBehavior.AllowGet);
                }

                // Reached both after a logged send and when there were no lots to send.
                return Json(new { Error = false, ex = "Success" }, JsonRequestBehavior.AllowGet);
                #endregion

            }
            catch (Exception ex)
            {
                // Catches failures reading the hold lots; the label says GUID although it holds
                // the MRB number.
                string str_err = ex.Message.ToString().Trim().Length > 500 ? "GUID =" + mrbNumber.ToString() + " SendMRBHoldFlagToSPN(mrbNumber) " + ex.Message.ToString().Substring(0, 250) : ex.Message.ToString();
                Functions.WriteEvent(User.Identity.Name + "\r\n Approve\r\n" + ex.Message.ToString(), EventLogEntryType.Error);
                EventLogDMO.Add(new WinEventLog()
                {
                    IssueID = -1,
                    UserID = User.Identity.Name,
                    DocumentType = "MRB",
                    OperationType = "Error",
                    Comments = str_err

                });

                return Json(new { Error = true, ex = ex.Message }, JsonRequestBehavior.AllowGet);
            }
        }

        /// <summary>
        /// Sends the staged QDB hold-flag lots for one batch GUID to SPN and returns whether that
        /// worked, also storing the result against the batch.
        /// </summary>
        public bool SendQDBFlagToSPN(string guid)
        {
            StringBuilder sb = new StringBuilder();

            try
            {

                // Reads back exactly the rows staged under this GUID by the import actions.
                foreach (string qdbLot in mrbDMO.GetMRB_QDB_HoldFlags(guid))
                {
                    sb.Append(qdbLot.Trim() + Environment.NewLine);
                }

                #region FTP
                try
                {
                    // An empty batch writes nothing and returns true.
                    if (sb.Length > 0)
                    {

                        DateTime curDate = DateTime.Now;

                        // Same timestamp pattern as SendMRBHoldFlagToSPN but without the MRB
                        // prefix, so two batches sent within the same second get the same local
                        // name in the same folder.
                        string fileName = "S" + curDate.Day.ToString("00") + curDate.Month.ToString("00") + curDate.Year.ToString("00") + curDate.Hour.ToString("00") + curDate.Minute.ToString("00") + curDate.Second.ToString("00") + ".mrb";
                        // Unlike the MRB send, this remote name keeps the .mrb extension.
                        string destFile = "S" + curDate.Hour.ToString("00") + curDate.Minute.ToString("00") + curDate.Second.ToString("00") + ".mrb";

                        // Written to the HoldFlagDirectory setting, a different folder from the
                        // MRB hold-flag files.
                        string sourceFile = ConfigurationManager.AppSettings["HoldFlagDirectory"].ToString() + fileName;

                        System.IO.File.WriteAllText(sourceFile, sb.ToString());

                        try
                        {
                            if (BatchFTP(sourceFile, destFile))
                            {
                                // Sent state is stored here, so callers that store it again write
                                // the same value.
                                mrbDMO.UpdateMRB_QDB_HoldFlag(guid, true);
                            }
                            else
                            {
                                mrbDMO.UpdateMRB_QDB_HoldFlag(guid, false);
                                return false;
                            }
                        }
                        catch (Exception ex)
                        {
                            // Logged with IssueID -1 and the batch GUID inside the comment.
                            string str_err = ex.Message.ToString().Trim().Length > 500 ? "MRB =" + guid.ToString() + " FTPToSPN(): FTP Upload Error " + ex.Message.ToString().Substring(0, 250) : ex.Message.ToString();
                            EventLogDMO.Add(new WinEventLog()
                            {
                                IssueID = -1,
                                UserID = User.Identity.Name,
                                DocumentType = "MRB",
                                OperationType = "Error",
                                Comments = str_err
                            });
                            return false;
                        }
                    }

                    // Reached after a successful upload and for an empty batch.
                    return true;
                }
                catch (Exception ex)
                {
                    string str_err = ex.Message.ToString().Trim().Length > 500 ? "MRB =" + guid.ToString() + " SPN Hold Flag(SendToSPN) " + ex.Message.ToString().Substring(0, 250) : ex.Message.ToString();
                    Functions.WriteEvent(User.Identity.Name + "\r\n Approve\r\n" + ex.Message.ToString(), EventLogEntryType.Error);
                    EventLogDMO.Add(new WinEventLog()
                    {
                        IssueID = -1,
                        UserID = User.Identity.Name,
                        DocumentType = "MRB",
                        OperationType = "Error",
                        Comments = str_err

                    });

                    return false;
                }
                #endregion

            }
            catch (Exception ex)
            {
                string str_err = ex.Message.ToString().Trim().Length > 500 ? "GUID =" + guid.ToString() + " SPN Hold Flag(SendToSPN) " + ex.Message.ToString().Substring(0, 250) : ex.Message.ToString();
                Functions.WriteEvent(User.Identity.Name + "\r\n Approve\r\n" + ex.Message.ToString(), EventLogEntryType.Error);
                EventLogDMO.Add(new WinEventLog()
                {
                    IssueID = -1,
                    UserID = User.Identity.Name,
                    DocumentType = "MRB",
                    OperationType = "Error",
                    Comments = str_err

                });

                return false;
            }
        }

        /// <summary>
        /// Runs the environment's FTP batch script on the file and returns true only if it exits
        /// with code 0 within four seconds; the script's output is saved to a log file either way.
        /// </summary>
        public bool BatchFTP(string sourceFile, string destFile)
        {
            // FullName gives the script an absolute path whatever the server's current directory
            // is.
            var fileInfo = new FileInfo(sourceFile);

            try
            {
                ProcessStartInfo start = new ProcessStartInfo();
                Process proc = new Process();
                System.Text.StringBuilder sOutput = new System.Text.StringBuilder();
                
                // TEST and QUALITY connections, in any case, use the test script; every other
                // value uses the production one.
                if (GlobalVars.DBConnection.ToUpper() == "TEST" || GlobalVars.DBConnection.ToUpper() == "QUALITY")
                {
                    start.FileName = Server.MapPath("/FTPBatch/" + Functions.FTPSPNBatch_Test());
                }
                else
                {
                    start.FileName = Server.MapPath("/FTPBatch/" + Functions.FTPSPNBatch());
                }


                // The source path and remote name are passed space-separated and unquoted, so a
                // path containing a space reaches the script as more than two arguments.
                start.Arguments = fileInfo.FullName + " " + destFile;
                start.RedirectStandardOutput = true;
                // Output can only be redirected when UseShellExecute is false.
                start.UseShellExecute = false;
                // The script runs from the FTPBatch folder, so relative paths inside it resolve
                // there.
                start.WorkingDirectory = Server.MapPath("/FTPBatch/");

                proc.StartInfo = start;
                
                // Each output line is appended as it arrives, once BeginOutputReadLine starts the
                // asynchronous read.
                proc.OutputDataReceived += (sender, args) =>
                {
                    sOutput.AppendLine(args.Data);
                };

                proc.Start();

                // The && below reads ExitCode only after WaitForExit returns true, because reading
                // it while the process still runs throws; a script still running after 4000 ms
                // gives false and keeps running in the background.
                proc.BeginOutputReadLine();

                // Sent only when the script ended within the wait and reported no error.
                bool sent = proc.WaitForExit(4000) && proc.ExitCode == 0;

                // The log is named after the sent file plus ".txt", in the
                // SPNMRBHoldFlagFTPLogDirectory setting, and holds whatever output arrived by
                // then.
                System.IO.File.WriteAllText(Path.Combine(ConfigurationManager.AppSettings["SPNMRBHoldFlagFTPLogDirectory"].ToString(), fileInfo.Name + ".txt"), sOutput.ToString());

                return sent;
            }
            catch(Exception ex)
            {
                // Any failure to start the script or write the log becomes a false result after an
                // event-log entry.
                Functions.WriteEvent(User.Identity.Name + "\r\n Approve\r\n" + ex.Message.ToString(), EventLogEntryType.Error);
                return false;
            }
        }



        /// <summary>
        /// Starts the same script with the same arguments but returns true as soon as it starts,
        /// without waiting for it or checking its exit code.
        /// </summary>
        public bool BatchFTP_Old(string sourceFile, string destFile)
        {
            var fileInfo = new FileInfo(sourceFile);

            try
            {
                ProcessStartInfo cmdInfo = new ProcessStartInfo();

                if (GlobalVars.DBConnection.ToUpper() == "TEST" || GlobalVars.DBConnection.ToUpper() == "QUALITY")
                {
                    cmdInfo.FileName = Server.MapPath("/FTPBatch/" + Functions.FTPSPNBatch_Test());
                }
                else
                {
                    cmdInfo.FileName = Server.MapPath("/FTPBatch/" + Functions.FTPSPNBatch());
                    
                }


                cmdInfo.Arguments = fileInfo.FullName + " " + destFile;

                Process cmdProcess = new Process();
                cmdProcess.StartInfo = cmdInfo;
                cmdProcess.Start();

                return true;
            }
            catch (Exception ex)
            {
                Functions.WriteEvent(User.Identity.Name + "\r\n Approve\r\n" + ex.Message.ToString(), EventLogEntryType.Error);
                return false;
            }
        }


        #endregion



        #region Report Related Tasks

        public FileResult DownloadFile(string attachmentID)
        {
            // The ID arrives as a string; a non-numeric value makes Convert.ToInt32 throw before
            // any lookup.
            MRBAttachment mrbAttachment = mrbDMO.GetMRBAttachment(Convert.ToInt32(attachmentID));

            if (mrbAttachment == null)
            {
                throw new Exception("Invalid attachment ID");
            }

            // Same fallback as the delete paths: rows without Path are looked up by FileName.
            string path = mrbAttachment.Path;

            if (string.IsNullOrEmpty(path))
            {
                path = mrbAttachment.FileName;
            }

            string attachment = Path.Combine((Functions.GetAttachmentFolder()) + "MRB", path);
            // The combined path must begin with the attachment folder string, or the request is
            // refused with 403.
            string baseURI = Functions.GetAttachmentFolder();

            // Check whether the requested file is within the attachment folder
            if (!attachment.StartsWith(baseURI))
            {
                throw new HttpException(403, "Forbidden");
            }

            if (!System.IO.File.Exists(attachment))
            {
                // A missing file gives a null result instead of an error.
                return null;
            }

            // The download is offered under the original upload name, not the GUID-based disk
            // name.
            return File(attachment, "application/octet-stream", mrbAttachment.FileName);
        }


        /// <summary>
        /// Joins values into one CSV line: CR, LF and double quotes become spaces, and a value
        /// containing a comma is wrapped in quotes, so ("A,1", null, 5) gives "A,1" in quotes, then
        /// an empty field, then 5.
        /// </summary>
        private string FormCSV(params object[] args)
        {
            bool first = true;
            StringBuilder sb = new StringBuilder();

            foreach (object o in args)
            {
                if (!first) sb.Append(",");
                // Convert.ToString turns null into an empty string, so null fields become empty
                // columns.
                string s = Convert.ToString(o);
                // Quotes are blanked rather than doubled, which keeps the quote-wrapping below
                // unambiguous.
                s = s.Replace('\r', ' ').Replace('\n', ' ').Replace('"', ' ');

                if (s.Contains(','))
                {
                    sb.Append('"');
                    sb.Append(s);
                    sb.Append('"');

                }
                else sb.Append(s);

                first = false;
            }

            return sb.ToString();
        }


        public FileResult ExportMRBHoldFlagReport(int mrbNumber)
        {
            var sb = new StringBuilder();

            // The header's column order must match the argument order passed to FormCSV below.
            sb.AppendLine("LotNo,PartNo ,CurrentLocation,CurrentOperation,StartQty,CurrentQty,LotStatus,OperStatus,Successful,Comment,PriorMRB_DispoType,PriorMRBHoldLocation,PriorMRBHoldOperation,CurrentMRB_DispoType,CurrentMRBHoldLocation,CurrentMRBHoldOperation,TransactionDatetime");

            foreach (MRBHoldFlagReport lt in mrbDMO.GetMRBHoldFlagReport(mrbNumber))
            {
                sb.AppendLine(FormCSV(
                    lt.LotNo,lt.PartNo,lt.CurrentLocation,lt.CurrentOperation,lt.StartQty,lt.CurrentQty,lt.LotStatus,lt.OperStatus,lt.Successful,lt.Comment,
                    lt.PriorMRB_DispoType,lt.PriorMRBHoldLocation,lt.PriorMRBHoldOperation,lt.CurrentMRB_DispoType,lt.CurrentMRBHoldLocation,lt.CurrentMRBHoldOperation,lt.TransactionDateTime));
            }

            // ASCII encoding replaces any non-ASCII character with '?'.
            byte[] data = System.Text.Encoding.ASCII.GetBytes(sb.ToString());
            // Uses the same download name as the other lot exports, so all three arrive as
            // mrb_lots_<number>.csv.
            return File(data, "application/octet-stream", "mrb_lots_" + mrbNumber.ToString() + ".csv");

        }

        public FileResult PreviewMRBHoldFlagTobeSentToSPN(int mrbNumber)
        {
            var sb = new StringBuilder();

            // The header lists seven columns, matching the seven values passed per row.
            sb.AppendLine("LotNumber,MRBNumber,DispoType,MRB Flag,Modified,Sent To SPN,Last Sent to SPN");

            foreach (MRBLotsTobeSentToSPN lt in mrbDMO.GetMRHoldFlagSentHistory(mrbNumber))
            {
                // IsDirty fills the Modified column and AddRemoveChangeMRBFlag the MRB Flag
                // column.
                sb.AppendLine(FormCSV(lt.LotNumber, lt.MRBNumber, lt.DispoType, lt.AddRemoveChangeMRBFlag, lt.IsDirty, lt.SentToSPN, lt.MRBLotLastSentToSPNDatetime));
            }

            // Encoded as ASCII like the other exports.
            byte[] data = System.Text.Encoding.ASCII.GetBytes(sb.ToString());
            return File(data, "application/octet-stream", "mrb_lots_" + mrbNumber.ToString() + ".csv");

        }

        public FileResult ExportLots(int mrbNumber)
        {
            var sb = new StringBuilder();

            // Seventeen columns, in the same order as the Lot fields passed to FormCSV.
            sb.AppendLine("LotNumber,DieLotNumber,WipPartNo,DispoType,WaferCount,DiePartNo,DieCount,SourceLot,TotalCost,ProductFamily,Gen,HexSize,Channel,Voltage,Location,Status,QualityCode");

            // Reads the same lot list the grid shows, without the grid's paging or filtering.
            foreach (Lot lt in mrbDMO.GetMRBLots(mrbNumber))
            {
                sb.AppendLine(FormCSV(lt.LotNumber, lt.DieLotNumber, lt.WipPartNo, lt.DispoType, lt.WaferCount, lt.DiePartNo, lt.DieCount, lt.SourceLot, lt.TotalCost, lt.ProductFamily, lt.Gen, lt.Hexsize, lt.Channel, lt.Voltage, lt.Location, lt.Status, lt.QualityCode));
            }

            byte[] data = System.Text.Encoding.ASCII.GetBytes(sb.ToString());
            // Same file name pattern as the other two exports.
            return File(data, "application/octet-stream", "mrb_lots_" + mrbNumber.ToString() + ".csv");

        }

        #endregion

    }
}
