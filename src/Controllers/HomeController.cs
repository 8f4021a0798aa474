/*
 * Serves the home dashboard of the approval system. Page actions return views, and the Get*
 * actions read the signed-in user's ID from the session, fetch rows from the data-access objects
 * and return them as Kendo DataSourceResult JSON for grids. The session is the shared state: it
 * holds UserID, IsAdmin, CanCreatePartsRequest, the OOO flag, the last ECN view option and saved
 * grid filters, so these keys must already be set, normally at sign-in, before most actions run.
 * Delete actions check the session's rights before calling a data object's delete, and delegation
 * runs a workflow step, then logging, then email.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Fab2ApprovalSystem;
using Fab2ApprovalSystem.Models;
using Fab2ApprovalSystem.ViewModels;
using Kendo.Mvc.Extensions;
using System.Collections;
using Kendo.Mvc.UI;
using System.Security.Claims;
using System.Data.SqlClient;
using Fab2ApprovalSystem.DMO;
using System.Web.Security;
using System.Reflection;
using Fab2ApprovalSystem.Misc;

namespace Fab2ApprovalSystem.Controllers
{
    /// <summary>
    /// Every action needs an authenticated user, and the OutputCache settings (NoStore, zero
    /// duration) stop responses from being cached, so each grid read returns current per-user data.
    /// </summary>
    [Authorize]
    [SessionExpireFilter]
    [OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
    public class HomeController : Controller
    {
        /// <summary>
        /// MVC builds a new controller for each request, so every request gets its own set of these
        /// data-access objects.
        /// </summary>
        private LotDispositionDMO ldDMO = new LotDispositionDMO();
        private MRB_DMO mrbDMO = new MRB_DMO();
        private WorkflowDMO wfDMO = new WorkflowDMO();
        private ECN_DMO ecnDMO = new ECN_DMO();
        private PartsRequestDMO prDMO = new PartsRequestDMO();
        //
        // GET: /Home/
        public ActionResult Index(string tabName)
        {
            // The tab name is passed through to the view, which uses it to pick the active tab.
            ViewBag.ActiveTabName = tabName;
            return View();
        }
        public ActionResult MyTasks()
        {
            return View();
        }

        public ActionResult AllDocuments()
        {
            return View();
        }

        public ActionResult SpecialWorkRequestList()
        {
            return View();
        }
        public ActionResult MRBList()
        {
            return View();
        }
        public ActionResult ECNList()
        {
            return View();
        }
        public ActionResult LotDispositionList()
        {
            return View();
        }
        public ActionResult AuditList()
        {
            return View();
        }
        public ActionResult CorrectiveActionList()
        {
            return View();
        }
        public ActionResult ECN_TECN(string viewOption)
        {
            ViewBag.ViewOption = viewOption;
            return View();
        }
        public ActionResult ChangeControlList()
        {
            return View();
        }

        /// <summary>
        /// Gets the tasks assigned to the current user for the task grid.
        /// </summary>
        public ActionResult GetTaskList([DataSourceRequest] DataSourceRequest request, string tabName)
        {
            try
            {
                ViewBag.ActiveTabName = tabName;
                // The unboxing cast needs Session["UserID"] to hold a boxed int and throws if it
                // is missing or of another type, unlike the Int32.Parse(ToString()) form used by
                // the list actions below.
                IEnumerable<IssuesViewModel> assignedTasks = ldDMO.GetTaskList((int)Session["UserID"]);
                // AllowGet lets the grid read this with GET; the list actions that omit it only
                // answer POST, because MVC refuses JSON to GET by default.
                return Json(assignedTasks.ToDataSourceResult(request), JsonRequestBehavior.AllowGet);
            } catch(Exception ex)
            {
                throw ex;
            }

        }

        public ActionResult GetMyOpenActionItems([DataSourceRequest] DataSourceRequest request, string tabName)
        {
            try
            {
                ViewBag.ActiveTabName = tabName;
                IEnumerable<OpenActionItemViewModel> actionItems = ldDMO.GetMyOpenActionItems((int)Session["UserID"]);
                return Json(actionItems.ToDataSourceResult(request), JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }

        /// <summary>
        /// Takes no user ID, so it returns the full document list, which the Kendo request then
        /// pages, sorts and filters.
        /// </summary>
        public ActionResult GetDocuments([DataSourceRequest] DataSourceRequest request, string tabName)
        {
            ViewBag.ActiveTabName = tabName;
            IEnumerable<IssuesViewModel> documents = ldDMO.GetDocuments();
            return Json(documents.ToDataSourceResult(request));
        }

        public ActionResult GetWorkRequests([DataSourceRequest] DataSourceRequest request)
        {
            IEnumerable<IssuesViewModel> srList = ldDMO.GetWorkRequests();
            return Json(srList.ToDataSourceResult(request));
        }

        public ActionResult GetChangeControlList([DataSourceRequest] DataSourceRequest request)
        {
            // ToString on a missing UserID throws NullReferenceException; otherwise the value is
            // parsed to an int and passed to the per-user query.
            IEnumerable<ChangeControlList> issuesList = ldDMO.GetChangeControls(Int32.Parse(Session["UserID"].ToString()));
            return Json(issuesList.ToDataSourceResult(request));
        }

        public ActionResult GetAuditList([DataSourceRequest] DataSourceRequest request)
        {
            IEnumerable<AuditList> issuesList = ldDMO.GetAuditList(Int32.Parse(Session["UserID"].ToString()));
            return Json(issuesList.ToDataSourceResult(request));
        }

        public ActionResult GetCorrectiveActionList([DataSourceRequest] DataSourceRequest request)
        {
            IEnumerable<CorrectiveAction> issuesList = ldDMO.GetCorrectiveActionList(Int32.Parse(Session["UserID"].ToString()));
            return Json(issuesList.ToDataSourceResult(request));
        }

        public ActionResult GetMRBList([DataSourceRequest] DataSourceRequest request)
        {
            IEnumerable<IssuesViewModel> issuesList = ldDMO.GetMRBList(Int32.Parse(Session["UserID"].ToString()));
            return Json(issuesList.ToDataSourceResult(request));
        }

        public ActionResult GetLotDispositionList([DataSourceRequest] DataSourceRequest request)
        {
            IEnumerable<IssuesViewModel> issuesList = ldDMO.GetLotDispositionList(Int32.Parse(Session["UserID"].ToString()));
            return Json(issuesList.ToDataSourceResult(request));
        }

        public ActionResult GetECNList([DataSourceRequest] DataSourceRequest request)
        {
            IEnumerable<IssuesViewModel> issuesList = ldDMO.GetECNList(Int32.Parse(Session["UserID"].ToString()));
            return Json(issuesList.ToDataSourceResult(request));
        }

        public ActionResult MyECNsTECNs(string dataType)
        {
            ViewBag.ActiveTabName = dataType;
            return View();
        }
        public ActionResult GetECN_TECNsPendingApproval([DataSourceRequest] DataSourceRequest request)
        {
            // Each ECN/TECN list action records its view option in the session, so the session
            // keeps whichever of these four lists was loaded last.
            IEnumerable<IssuesViewModel> issuesList = ecnDMO.GetECN_TECNPendingApprovals(Int32.Parse(Session["UserID"].ToString()));
            ViewBag.ViewOption = "Pending Approvals";
            Session["ECN_ViewOption"] = ViewBag.ViewOption;
            return Json(issuesList.ToDataSourceResult(request));
        }

        public ActionResult GetMyExpiredTECNs([DataSourceRequest] DataSourceRequest request)
        {            
            // The same literal 7 goes to all three TECN queries as their second argument.
            IEnumerable<IssuesViewModel> issuesList = ecnDMO.GetMyExpiredTECNs(Int32.Parse(Session["UserID"].ToString()), 7);
            ViewBag.ViewOption = "Expired TECNs";
            Session["ECN_ViewOption"] = ViewBag.ViewOption;
            return Json(issuesList.ToDataSourceResult(request));
        }

        public ActionResult GetMyConvertedTECNsToECNs([DataSourceRequest] DataSourceRequest request)
        {
            IEnumerable<IssuesViewModel> issuesList = ecnDMO.GetMyConvertedTECNsToECNs(Int32.Parse(Session["UserID"].ToString()), 7);
            ViewBag.ViewOption = "Converted TECNs";
            Session["ECN_ViewOption"] = ViewBag.ViewOption;
            return Json(issuesList.ToDataSourceResult(request));
        }

        public ActionResult GetMyExpiringTECNs([DataSourceRequest] DataSourceRequest request)
        {
            IEnumerable<IssuesViewModel> issuesList = ecnDMO.GetMyExpiringTECNs(Int32.Parse(Session["UserID"].ToString()), 7);
            ViewBag.ViewOption = "Expiring TECNs";
            Session["ECN_ViewOption"] = ViewBag.ViewOption;
            return Json(issuesList.ToDataSourceResult(request));
        }

        /// <summary>
        /// Lists the lots tied to the given work request number, using a LotTravelerDMO made just
        /// for this call.
        /// </summary>
        public ActionResult GetLotList([DataSourceRequest] DataSourceRequest request, int workRequestID)
        {
            LotTravelerDMO lotTravelerDMO = new LotTravelerDMO();
            return Json(lotTravelerDMO.GetLotListBasedOnSWRNumber(workRequestID).ToDataSourceResult(request));
        }
        /// <summary>
        /// Turns on out-of-office delegation for the current user from startDate to endDate; it
        /// does nothing when there is no UserID in the session.
        /// </summary>
        public ActionResult SetOOOStatus(int delegatedTo, DateTime startDate, DateTime endDate, string tab)
        {
            if (Session["UserID"] != null)
            {
                // A status of 3 is sent back as the text "3" for the caller to act on, and any
                // other status gives an empty response.
                int status = MiscDMO.EnableOOOStatus(Int32.Parse(Session["UserID"].ToString()), delegatedTo, startDate, endDate);
                if (status == 3)
                    return Content("3");
                else if (startDate <= System.DateTime.Today)
                    Session["OOO"] = true;
            }
            return Content("");
        }

        /// <summary>
        /// Ends out-of-office status in the database and clears the session flag; as a void action
        /// it sends an empty response.
        /// </summary>
        public void ExpireOOOStatus(string tab)
        {
            if (Session["UserID"] != null)
            {
                MiscDMO.ExpireOOOStatus(Int32.Parse(Session["UserID"].ToString()));
                Session["OOO"] = false;
            }
        }

        /// <summary>
        /// Deletes the grid row's document according to its type string, using a separate path for
        /// MRB, lot disposition and ECN/EECN.
        /// </summary>
        [AcceptVerbs(HttpVerbs.Post)]
        public ActionResult DeleteItem([DataSourceRequest] DataSourceRequest request, IssuesViewModel issue)
        {
            GlobalVars.DocumentType docType;
            // If the string matches no enum member, TryParse returns false and docType holds the
            // enum's default value.
            Enum.TryParse(issue.DocumentType, out docType);
            // An MRB or a lot disposition is deleted by an admin or by its originator.
            int userID = (int)Session["UserID"], isITAR;
            // The "as bool? == true" test treats a missing or non-bool IsAdmin as false.
            bool isAdmin = Session["IsAdmin"] as bool? == true;
            switch (docType)
            {
                case GlobalVars.DocumentType.MRB:
                    // A non-admin must be the originator; the item is loaded only to compare
                    // OriginatorID, and the ITAR output is not used.
                    if (!isAdmin && mrbDMO.GetMRBItem(issue.IssueID, out isITAR, userID).OriginatorID != userID)
                        throw new Exception("Permission denied");
                    mrbDMO.DeleteMRB(issue.IssueID);
                    break;
                case GlobalVars.DocumentType.LotDisposition:
                    if (!isAdmin && ldDMO.GetLotDispositionItemForRead(issue.IssueID, out isITAR, userID).OriginatorID != userID)
                        throw new Exception("Permission denied");
                    ldDMO.DeleteLotDisposition(issue.IssueID);
                    break;
                // ECN and EECN both go to the ECN delete, which gets "ECN" as the type string and
                // the user ID.
                case GlobalVars.DocumentType.ECN:
                case GlobalVars.DocumentType.EECN:
                    ecnDMO.DeleteDocument(issue.IssueID, Int32.Parse(Session["UserID"].ToString()), GlobalVars.DocumentType.ECN.ToString());
                    break;
            }

            // The row is sent back with ModelState in the shape the Kendo grid expects after a
            // destroy, including for types the switch does not handle.
            return Json(new[] { issue }.ToDataSourceResult(request, ModelState));
        }

        public ActionResult About()
        {
            ViewBag.Message = "Your application description page.";

            return View();
        }

        public ActionResult Contact()
        {
            ViewBag.Message = "Your contact page.";

            return View();
        }

        /// <summary>
        /// Shows the first model in the DemoHelper singleton's list; index 0 throws if that list is
        /// empty.
        /// </summary>
        public ActionResult Edit()
        {
            return View(DemoHelper.Instance.ListOfModels[0]);
        }

        [HttpPost]
        public ActionResult Edit(TestModel editTest)
        {
            // The posted model replaces entry 0, and the redirect keeps a browser refresh from
            // posting it again.
            DemoHelper.Instance.ListOfModels[0] = editTest;
            return RedirectToAction("Index");
        }

        /// <summary>
        /// Writes to the console how each sample string parses into GlobalVars.Colors, with case
        /// ignored.
        /// </summary>
        public static void Test()
        {
            string[] strValues = { "0", "2", "8", "blue", "Blue", "Yellow", "Red, Green" };
            foreach (var strValue in strValues)
            {
                GlobalVars.Colors color;
                if (Enum.TryParse(strValue, true, out color))
                {
                    // A numeric string such as "8" parses even when no member has that value, so
                    // IsDefined decides; a result whose name contains a comma is also accepted as
                    // a combined value.
                    if (Enum.IsDefined(typeof(GlobalVars.Colors), color) |
                        color.ToString().Contains(","))
                        Console.WriteLine("Converted '{0}' to {1}.", strValue, color.ToString());
                    else
                        Console.WriteLine("{0} is not an underlying value of the Colors enumeration.",
                                          strValue);
                }
                else
                {
                    // Reached when TryParse fails, meaning the text is neither a member name nor a
                    // number.
                    Console.WriteLine("{0} is not a member of the Colors enumeration.", strValue);
                }
            }
        }
        /// <summary>
        /// Hands the current user's approval of a document to another user, logs it, then emails
        /// the delegate; the email is sent only if delegation and its log entry succeed.
        /// </summary>
        public void DelegateDocumentApproval(int issueID, int delegateTo, string ecnTypeString, string title)
        {
            string emailedTo = "";

            int UserID = (int)Session["UserID"];
            try
            {
                // The workflow call returns the address that the notice is sent to later.
                emailedTo = wfDMO.DelegateDocumentApproval(issueID, UserID, delegateTo);
                WinEventLog log = new WinEventLog();
                log.IssueID = issueID;
                log.UserID = User.Identity.Name;
                log.DocumentType = ecnTypeString;
                log.OperationType = "Delegation";
                log.Comments = "Delegated from - " + UserID.ToString() + " to " + delegateTo;
                EventLogDMO.Add(log);
            }
            catch (Exception ex)
            {
                // A message longer than 500 characters after trimming is cut to its first 250 and
                // prefixed with the issue number, so for issue 12 it becomes "Issue=12 " plus 250
                // characters; shorter messages are kept whole.
                string eMessage = ex.Message.ToString().Trim().Length > 500 ? "Issue=" + issueID.ToString() + " " + ex.Message.ToString().Substring(0, 250) : ex.Message.ToString();
                Fab2ApprovalSystem.Misc.Functions.WriteEvent(User.Identity.Name + "\r\n DelegateApproval\r\n" + ex.Message.ToString(), EventLogEntryType.Error);
                EventLogDMO.Add(new Fab2ApprovalSystem.Models.WinEventLog() { IssueID = issueID, UserID = User.Identity.Name, DocumentType = ecnTypeString, OperationType = "Error", Comments = "DelegateApproval - " + eMessage});
                // Only the message is rethrown, after it has been written to the Windows event log
                // and to the database log.
                throw new Exception(ex.Message);
            }

            string subjectType = "DelegateApproval.txt";
            string receiverEmail = string.Empty;

            string emailSubject = ecnTypeString + " Delegation - Email would be sent to " + emailedTo + " for Number " + issueID + ", - " + title ;

            // The template folder comes from the EmailTemplatesPath app setting, and the template
            // file is DelegateApproval.txt.
            Fab2ApprovalSystem.Misc.EmailNotification notify = new EmailNotification(emailSubject, ConfigurationManager.AppSettings["EmailTemplatesPath"]);
            receiverEmail = emailedTo;
            notify.SendNotificationEmail(subjectType, GlobalVars.SENDER_EMAIL, ecnTypeString, receiverEmail, null, emailSubject, issueID.ToString(), issueID.ToString(), GlobalVars.hostURL, ecnTypeString);

            // A failure while logging the sent email is swallowed, so the request still succeeds
            // after the delegation and email are done.
            try
            {
                EventLogDMO.Add(new WinEventLog() { IssueID = issueID, UserID = User.Identity.Name, DocumentType = ecnTypeString, OperationType = "Email", Comments = "Delegated to Approver: " + emailedTo });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns every user account as JSON, for example for the delegate picker, and allows GET.
        /// </summary>
        public JsonResult GetAllUsersList()
        {
            UserAccountDMO userDMO = new UserAccountDMO();
            IEnumerable<LoginModel> user = userDMO.GetAllUsers();
            return Json(user, JsonRequestBehavior.AllowGet);
        }

        #region ReusableFilter

        /// <summary>
        /// Each filter pair saves the grid's filter string in the session under its own key and
        /// returns it on load, so filters last for the session only.
        /// </summary>
        public ActionResult SaveAllDocumentsFilter(string data)
        {
            Session["AllDocumentsFilterData"] = data;
            return new EmptyResult();
        }

        public ActionResult LoadAllDocumentsFilter()
        {
            // The stored string is serialized as a JSON string, so the client has to parse it
            // again; if nothing has been saved, the session value is null.
            return Json(Session["AllDocumentsFilterData"], JsonRequestBehavior.AllowGet);
        }


        public ActionResult SaveSWRFilter(string data)
        {
            Session["SWRFilterData"] = data;
            return new EmptyResult();
        }

        public ActionResult LoadSWRFilter()
        {
            return Json(Session["SWRFilterData"], JsonRequestBehavior.AllowGet);
        }

        public ActionResult SavePCRBFilter(string data)
        {
            Session["PCRBFilterData"] = data;
            return new EmptyResult();
        }

        public ActionResult LoadPCRBFilter()
        {
            return Json(Session["PCRBFilterData"], JsonRequestBehavior.AllowGet);
        }
        #endregion
        #region Parts Request

        public ActionResult PartsRequestList()
        {
            // The right to create parts requests also decides whether the view offers deletion.
            ViewBag.CanDeletePR = Session["CanCreatePartsRequest"];
            return View();
        }

        public ActionResult GetPartsRequestList([DataSourceRequest] DataSourceRequest request)
        {
            // Returns all parts requests, not only the current user's.
            IEnumerable<PartsRequestList> prList = prDMO.GetPartsRequestList();
            return Json(prList.ToDataSourceResult(request));
        }

        public ActionResult GetMyPartsRequestsList([DataSourceRequest] DataSourceRequest request, string tabName)
        {
            try
            {
                ViewBag.ActiveTabName = tabName;
                // Only the current user's parts requests are listed, read with the same int cast
                // as GetTaskList.
                IEnumerable<MyPartsRequestList> assignedTasks = prDMO.GetMyPartsRequests((int)Session["UserID"]);
                return Json(assignedTasks.ToDataSourceResult(request), JsonRequestBehavior.AllowGet);
            }
            catch (Exception ex)
            {
                throw ex;
            }

        }

        [AcceptVerbs(HttpVerbs.Post)]
        public ActionResult DeletePR([DataSourceRequest] DataSourceRequest request, MyPartsRequestList pr)
        {
            try
            {
                // Convert.ToBoolean gives false for a missing session value, so a user without the
                // flag is denied.
                if (!Convert.ToBoolean(Session["CanCreatePartsRequest"]))
                    throw new Exception("Permission denied");
                else
                    prDMO.DeleteDocument(pr.PRNumber, (int)Session["UserID"]);

                return Json(new[] { pr }.ToDataSourceResult(request, ModelState));
            }
            catch (Exception ex)
            {
                // Any failure, denied permission included, becomes a 400 response with the
                // exception message as the status description, for the grid's error handler.
                return new HttpStatusCodeResult(System.Net.HttpStatusCode.BadRequest, ex.Message);
            }
        }
        #endregion
    }
}
