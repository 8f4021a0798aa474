/*
 * Lists SSRS reports from a configured folder, optionally narrowed to a docType subfolder, builds
 * a parameter form for one report, and exports a report as an Excel workbook. GetReports returns
 * the list as JSON. Report turns each SSRS parameter into a form control whose field name is
 * "parm_" plus the parameter name. ExportReport reads those same field names back from the posted
 * request and turns them into SSRS parameters. Each SSRS call goes through a client that
 * SetupSSRSHelperClient creates and initializes from app settings, and Report and ExportReport
 * first check ITAR access for the session's UserID.
 */
using Fab2ApprovalSystem.DMO;
using Fab2ApprovalSystem.Misc;
using Fab2ApprovalSystem.ViewModels;
using SSRSHelper;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Web;
using System.Web.Mvc;

namespace Fab2ApprovalSystem.Controllers
{
    [Authorize]
    [SessionExpireFilter]
    public class ReportsController : Controller
    {
        /// <summary>
        /// Option value used for a valid value whose key is null, because a form field cannot carry
        /// null; ExportReport maps it back to null before sending.
        /// </summary>
        public const string specialNullString = @"~NULL~";
        //
        // GET: /Reports/

        public ActionResult Index()
        {
            var userDMO = new UserAccountDMO();
            // Session["UserID"] is unboxed to int, so it must hold an int; the view uses the flag
            // to decide what to offer.
            ViewBag.HasITARAccess = userDMO.GetITARAccess((int)Session["UserID"]);
            return View();
        }

        public ActionResult Report(string id, string docType = "")
        {
            if (string.IsNullOrEmpty(id))
            {
                return RedirectToAction("Index");
            }

            var userDMO = new UserAccountDMO();

            if (!userDMO.GetITARAccess((int)Session["UserID"]))
            {
                return View("UnAuthorizedAccess");
            }

            var viewModel = new ReportViewModel();
            // If no report matches id, the view model is rendered with its fields unset; if
            // several match case-insensitively, the last one wins.
            var allReports = GetReportList(docType);
            foreach (var report in allReports)
            {
                if (string.Equals(report.ReportID, id, StringComparison.OrdinalIgnoreCase))
                {
                    viewModel.ReportID = report.ReportID;
                    viewModel.ReportName = report.Name;
                    viewModel.Description = report.Description;
                    viewModel.DocType = docType;
                    var ssrsClient = SetupSSRSHelperClient();
                    // we need to figure out what the parameters are for this report
                    viewModel.Parameters = ssrsClient.GetReportParameters(report.FullPath).Select(parm =>
                    {
                        // convert the SSRS Helper parameter to a ViewModel parameter
                        // some parameters will be hidden
                        var retval = new ReportParameterViewModel();
                        // A null PromptUser counts as prompting, so a parameter is hidden only
                        // when PromptUser is explicitly false or it has no prompt text, e.g.
                        // PromptUser null with Prompt "Start" gives a visible control.
                        retval.Visible = (parm.PromptUser != false && !string.IsNullOrEmpty(parm.Prompt));
                        retval.Prompt = parm.Prompt;
                        retval.Name = parm.Name;
                        // ExportReport looks up posted values by this same "parm_" prefix, so the
                        // two must stay in step.
                        retval.HtmlID = "parm_" + parm.Name;
                        // The order of checks decides the control: a multi-value parameter becomes
                        // a Multiselect even when it also has valid values, and only single-value
                        // parameters reach the dropdown, date and textbox cases.
                        if (parm.MultiValue == true)
                        {
                            retval.ControlType = ParameterControlTypes.Multiselect;
                        }
                        else if (parm.ValidValues != null && parm.ValidValues.Length > 0)
                        {
                            retval.ControlType = ParameterControlTypes.Dropdown;
                        }
                        else if (parm.DataType.Equals("DateTime", StringComparison.OrdinalIgnoreCase))
                        {
                            retval.ControlType = ParameterControlTypes.DatePicker;
                        }
                        else
                        {
                            retval.ControlType = ParameterControlTypes.Textbox;
                        }
                        retval.SelectList = null;
                        if (parm.ValidValues != null)
                        {
                            // An option is preselected when its key is among the defaults, and a
                            // null key is written as the sentinel so it survives the form round
                            // trip.
                            retval.SelectList =
                                parm.ValidValues
                                    .Select(vv =>
                                        new SelectListItem
                                        {
                                            Text = vv.Value,
                                            Value = (vv.Key == null ? specialNullString : vv.Key),
                                            Selected = parm.DefaultValues != null && parm.DefaultValues.Contains(vv.Key)
                                        })
                                    .ToList();
                        }
                        retval.DefaultValue = "";
                        if (parm.DefaultValues != null && parm.DefaultValues.Length > 0)
                        {
                            // Only the first default is kept, even for multi-value parameters.
                            retval.DefaultValue = parm.DefaultValues[0];
                        }
                        return retval;
                    }).ToArray();
                }
            }
            return View(viewModel);
        }

        public SSRSClient SetupSSRSHelperClient()
        {
            var useConfiguration = false;
            // A missing setting compares unequal to "true", so binding by configuration is off
            // unless the setting says "true" in any casing.
            if (string.Equals(ConfigurationManager.AppSettings["SSRSBindingsByConfiguration"], "true", StringComparison.OrdinalIgnoreCase))
            {
                useConfiguration = true;
            }

            var client = new SSRSClient(
                ConfigurationManager.AppSettings["SSRSBaseURL"],
                ConfigurationManager.AppSettings["SSRSDomain"],
                ConfigurationManager.AppSettings["SSRSUsername"],
                ConfigurationManager.AppSettings["SSRSPassword"],
                useConfiguration
            );
            // Initialize runs before the client is returned, so callers can use it at once.
            client.Initialize();
            return client;
        }

        System.Collections.Generic.IEnumerable<ReportInfo> GetReportList(string docType)
        {
            string reportsFolder = ConfigurationManager.AppSettings["SSRSFolder"];
            if (reportsFolder.EndsWith("/"))
            {
                // TrimEnd strips every trailing slash, so "/Reports//" plus docType "Lot" becomes
                // "/Reports/Lot" with a single separator.
                reportsFolder = reportsFolder.TrimEnd(new char[] { '/' });
            }

            if (!string.IsNullOrWhiteSpace(docType))
            {
                reportsFolder += "/" + docType;
            }

            return SetupSSRSHelperClient().ListReports(reportsFolder);
        }

        public ActionResult GetReports(string docType)
        {
            var allReports = GetReportList(docType);

            // Null names, descriptions and IDs become empty strings, and AllowGet lets the list be
            // fetched with a GET request.
            return Json(new
            {
               Reports = allReports.Select(r => 
                new ReportViewModel
                {
                    ReportName = r.Name ?? "",
                    Description = r.Description ?? "",
                    ReportID = r.ReportID ?? "",
                    DocType = docType
                })
            }, JsonRequestBehavior.AllowGet);
        }

        [HttpPost]
        public ActionResult ExportReport(string DocType, string ReportID)
        {
            if (!new UserAccountDMO().GetITARAccess((int)Session["UserID"]))
            {
                return View("UnAuthorizedAccess");
            }

            var ssrsClient = SetupSSRSHelperClient();
            // The report is found the same way Report finds it, using a second client, and nothing
            // is exported if no ID matches.
            var report = GetReportList(DocType).Where(r => string.Equals(r.ReportID, ReportID, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
            if (report == null)
            {
                return Content("Invalid report ID");
            }

            var parms = ssrsClient.GetReportParameters(report.FullPath);
            var ssrsParms = new ReportParameterCollection();
            // DocType, UserID and BaseURL are added before the form values, whatever parameters
            // the report declares.
            ssrsParms.Add("DocType", DocType);
            ssrsParms.Add("UserID", Convert.ToString(Session["UserID"]));
            ssrsParms.Add("BaseURL", GlobalVars.hostURL); 
            foreach(var parm in parms)
            {
                // if we have a multivalue parameter, add it to the ssrsParms multiple times
                if (parm.MultiValue == true)
                {
                    // A missing field yields an empty array, so that multi-value parameter is sent
                    // with no values.
                    foreach (var multiValue in Request.Params.GetValues("parm_" + parm.Name) ?? new string[0])
                    {
                        ssrsParms.Add(parm.Name, multiValue);
                    }
                    continue;
                }
                // if we have a single value parameter, add it, as long as it's not null, or 
                // we're allowed to have a blank or a null
                string addValue = null;
                // A single value is resolved in steps: the first posted value, then the sentinel
                // becomes null, then "" becomes null unless blanks are allowed. For example, ""
                // posted for a parameter that disallows blanks and is not nullable, with defaults
                // ["A"], is sent as "A".
                if (Request.Params.AllKeys.Contains("parm_" + parm.Name))
                    addValue = Request.Params.GetValues("parm_" + parm.Name).FirstOrDefault();
                if (addValue == specialNullString)
                    addValue = null;
                if (parm.AllowBlank != true && "" == addValue)
                    addValue = null;
                if (addValue == null && parm.Nullable != true)
                {
                    if (parm.DefaultValues != null && parm.DefaultValues.Length > 0)
                        addValue = parm.DefaultValues[0];
                    // With no posted value and no default, a non-nullable parameter is left out
                    // entirely rather than sent as null.
                    if (addValue == null)
                        continue;
                }

                ssrsParms.Add(parm.Name, addValue);
            }
            // EXCELOPENXML produces an Open XML workbook, which is why the download is named with
            // .xlsx.
            var resultsBuffer = ssrsClient.ExportReport(report.FullPath, User.Identity.Name, ssrsParms, "EXCELOPENXML");

            //first, freeze the first row on each worksheet.
            try
            {
                // If freezing the header rows throws, the exception is swallowed and the unfrozen
                // buffer below is returned instead.
                var frozenBuffer = ssrsClient.FreezeExcelHeaders(resultsBuffer);
                return File(frozenBuffer, "application/octet-stream", MakeFilename(report.Name) + ".xlsx");
            }
            catch { }

            return File(resultsBuffer, "application/octet-stream", MakeFilename(report.Name) + ".xlsx");
        }

        protected string MakeFilename(string reportName)
        {
            // replace any chars that might be invalid in a file name
            // as underscores
            var retval = "";
            char[] invalidChars = System.IO.Path.GetInvalidFileNameChars();
            // Each character found in Path.GetInvalidFileNameChars becomes an underscore, e.g.
            // "Q1/Q2 Yield" becomes "Q1_Q2 Yield".
            foreach (char c in reportName)
            {
                if (invalidChars.Contains(c))
                {
                    retval += "_";
                }
                else
                {
                    retval += c.ToString();
                }
            }
            return retval;
        }

    }
}
