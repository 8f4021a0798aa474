/*
 * Serves the web pages and AJAX endpoints for audits: creating and editing an audit record,
 * uploading and downloading its report files, and managing its audit findings and
 * corrective-action findings. Each action reads the current user's ID from Session["UserID"] and
 * hands the work to one shared AuditDMO instance. Edit sends the user to the read-only view when
 * the record is locked by someone else or its status is non-zero. File uploads are written to disk
 * under a GUID name, and a matching record keeps the original file name, which downloads use to
 * rebuild the path. A change of corrective-action owner triggers an email that is logged but never
 * fails the save.
 */
using Fab2ApprovalSystem.DMO;
using Fab2ApprovalSystem.Misc;
using Fab2ApprovalSystem.Models;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using Kendo.Mvc.Extensions;
using Kendo.Mvc.UI;
using System.Configuration;
using System.Diagnostics;

namespace Fab2ApprovalSystem.Controllers
{
	/// <summary>
	/// Every action needs an authenticated user, and responses are not cached, so grids and forms
	/// always reload current data.
	/// </summary>
	[Authorize]
	[OutputCache(NoStore = true, Duration = 0, VaryByParam = "*")]
	[SessionExpireFilter]
	public class AuditController : Controller
	{
		/// <summary>
		/// MVC builds a controller per request, so this data-access object lives only for one
		/// request.
		/// </summary>
		private AuditDMO auditDMO = new AuditDMO();

		#region Action Review
		public ActionResult Index()
		{
			return View();
		}
		public ActionResult Create()
		{
			// The audit is inserted first, with only its originator set, so that AuditNo is
			// assigned before redirecting to Edit with that number.
			Audit audit = new Audit();

			try
			{
				audit.OriginatorID = (Int32)Session["UserID"];
				auditDMO.InsertAudit(audit);

				return RedirectToAction("Edit", new { issueID = audit.AuditNo });
			}
			catch (Exception ex)
			{
				// When there is no inner exception, the null dereference inside the try falls
				// through to the plain message instead.
				string innerException = "";
				try
				{
					innerException = ex.InnerException.ToString();
				}
				catch
				{
					innerException = ex.Message;
				}

				// A message longer than 500 characters is shortened: a 600-character message
				// becomes "Issue=" plus the audit number plus its first 250 characters, while
				// shorter messages are kept whole.
				string ExceptionMsg = (ex.Message.ToString().Trim().Length > 500) ? "Issue=" + audit.AuditNo.ToString() + ex.Message.ToString().Substring(0, 250) : ex.Message.ToString();

				Functions.WriteEvent(User.Identity.Name + "\r\n SubmitDocument - Audit\r\n" + audit.AuditNo.ToString() + "\r\n" + innerException, EventLogEntryType.Error);
				EventLogDMO.Add(new WinEventLog { IssueID = audit.AuditNo, UserID = User.Identity.Name, DocumentType = "Audit", OperationType = "Error", Comments = "SubmitDocument - " + ExceptionMsg });

				// The error is logged twice, to the Windows event log and to the application log,
				// and then rethrown with only its message.
				throw new Exception(ex.Message);
			}
		}
		/// <summary>
		/// Builds the editable audit page, or redirects to the read-only page when the user may not
		/// edit.
		/// </summary>
		public ActionResult Edit(Int32 issueID)
		{
			Audit vm = new Audit();
			try
			{
				#region Selective Accessibility (Restrict Auditor and Admin)

				//If the user is assigned to 'Audit QA' then only the user can access the Audit Edit page
				//otherwise will not be authorized

				int qaUserID = auditDMO.Get8DQA().Find(al => al == (Int32)Session["UserID"]);

				//default - the user is not authorized to the page
				ViewBag.Is8DQA = "false";

				//if current user == 'Audit QA' authorize him
				if (qaUserID != 0)
				{
					ViewBag.Is8DQA = "true";

				}
				#endregion Selective Accessibility (Restrict Auditor and Admin)

				vm = auditDMO.GetAuditItem(issueID, (Int32)Session["UserID"]);
				// The page is read-only when another user holds the record lock or when
				// AuditStatus is anything other than 0.
				if ((vm.RecordLockIndicator && vm.RecordLockedBy != (Int32)Session["UserID"]) || vm.AuditStatus != 0)
				{
					return RedirectToAction("ReadOnlyAudit", new { auditNo = vm.AuditNo });
				}

				// These lookup lists fill the page's drop-downs; the read-only view loads the same
				// lists except the user and CA-number lists.
				ViewBag.UserList = auditDMO.GetUserList();
				ViewBag.AuditTypeList = auditDMO.GetAuditTypeList();
				ViewBag.AuditorList = auditDMO.GetAuditorList();
				ViewBag.AuditAreaList = auditDMO.GetAuditAreaList();

				ViewBag.AuditFindingCategoryList = auditDMO.GetAuditFindingCategories();

				ViewBag.CANoList = auditDMO.GetCorrectiveActionNoList();
			}
			catch (Exception ex)
			{
				string innerException = "";
				try
				{
					innerException = ex.InnerException.ToString();
				}
				catch
				{
					innerException = ex.Message;
				}

				string ExceptionMsg = (ex.Message.ToString().Trim().Length > 500) ? "Issue=" + vm.AuditNo.ToString() + ex.Message.ToString().Substring(0, 250) : ex.Message.ToString();

				Functions.WriteEvent(User.Identity.Name + "\r\n Edit - Audit\r\n" + vm.AuditNo.ToString() + "\r\n" + innerException, EventLogEntryType.Error);
				EventLogDMO.Add(new WinEventLog { IssueID = vm.AuditNo, UserID = User.Identity.Name, DocumentType = "Audit", OperationType = "Error", Comments = "Edit - " + ExceptionMsg });

				throw new Exception(ex.Message);
			}
			return View(vm);
		}
		/// <summary>
		/// The AJAX caller gets plain text back: either "Successfully Saved" or the exception
		/// message.
		/// </summary>
		[HttpPost]
		public ActionResult Edit(Audit model)
		{
			try
			{
				auditDMO.UpdateAudit(model, (Int32)Session["UserID"]);
			}
			catch (Exception ex)
			{
				return Content(ex.Message);
			}
			return Content("Successfully Saved");
		}
		/// <summary>
		/// Returns the count of open corrective actions for the audit as plain text for the client
		/// to parse.
		/// </summary>
		public ActionResult CheckCAStatus(int auditNo)
		{
			int openCACount = -1;
			try
			{
				openCACount = auditDMO.GetOpenCACountByAuditNo(auditNo);

			}
			catch (Exception)
			{
				throw;
			}

			return Content(openCACount.ToString());
		}
		public ActionResult ReadOnlyAudit(int auditNo)
		{
			Audit model = auditDMO.GetAuditItemReadOnly(auditNo, (Int32)Session["UserID"]);

			ViewBag.AuditTypeList = auditDMO.GetAuditTypeList();
			ViewBag.AuditorList = auditDMO.GetAuditorList();
			ViewBag.AuditAreaList = auditDMO.GetAuditAreaList();
			ViewBag.AuditFindingCategoryList = auditDMO.GetAuditFindingCategories();

			return View(model);
		}
		#endregion Action Review

		#region Audit Report Attachment
		/// <summary>
		/// Each uploaded file is stored as &lt;attachment folder&gt;Audit\&lt;auditNo&gt;\&lt;new
		/// GUID&gt;&lt;original extension&gt;, and the original name is kept only in the database
		/// record.
		/// </summary>
		public ActionResult AuditReportAttachSave(IEnumerable<HttpPostedFileBase> AuditReportFiles, int auditNo)
		{
			try
			{
				if (AuditReportFiles != null)
				{
					foreach (var file in AuditReportFiles)
					{
						string _FileName = Path.GetFileName(file.FileName);
						string extension = Path.GetExtension(file.FileName);

						DirectoryInfo di = new DirectoryInfo(Functions.GetAttachmentFolder() + "Audit\\" + auditNo);
						// The per-audit folder is created on first upload.
						if (!di.Exists)
						{
							di.Create();
						}

						//save as physical file
						String guid = Guid.NewGuid().ToString();
						var physicalPath = Path.Combine(Functions.GetAttachmentFolder() + "Audit\\" + auditNo + @"\", guid + extension);
						file.SaveAs(physicalPath);

						//save audit report attachment record
						AuditReportAttachment attach = new AuditReportAttachment();
						attach.AuditNo = auditNo;
						attach.FileGUID = guid;
						attach.FileName = _FileName;
						attach.UploadedByID = (Int32)Session["UserID"];
						auditDMO.InsertAuditReportAttachment(attach);
					}
				}

			}
			catch
			{
				throw;
			}
			return Content("");
		}
		/// <summary>
		/// Returns the audit's attachments in the Kendo grid's paging and sorting format.
		/// </summary>
		public ActionResult AuditReportAttachment_Read([DataSourceRequest]DataSourceRequest request, int auditNo)
		{
			return Json(auditDMO.GetAuditReportAttachments(auditNo).ToList().ToDataSourceResult(request));
		}
		[HttpPost]
		public void DeleteAuditReportAttachment(int attachID)
		{
			auditDMO.DeleteAuditReportAttachment(attachID);
		}
		/// <summary>
		/// Rebuilds the stored path from the GUID and the extension of the recorded file name,
		/// which mirrors how the upload actions named the file.
		/// </summary>
		public FileResult DownloadAuditReportAttachment(string fileGuid, int auditNo)
		{
			try
			{
				string attachmentFileName = auditDMO.GetAuditReportAttachmentFileName(fileGuid);
				string fileExtension = Path.GetExtension(attachmentFileName);
				string path = Path.Combine(Functions.GetAttachmentFolder() + "Audit\\" + auditNo.ToString(), fileGuid + fileExtension);
				string AttachmentFolder = Functions.GetAttachmentFolder();
				if (!path.StartsWith(AttachmentFolder)) { throw new HttpException(403, "Forbidden"); }	// ensures the file is actually in the attachment folder
				// if the file specified doesn't exist you get your answer
				if (!System.IO.File.Exists(path))
				{
					// A missing file on disk gives a null result instead of an error.
					return null;
				}
				return File(path, "application/octet-stream", attachmentFileName);
			}
			catch
			{
				throw;
			}
		}
		#endregion Audit Report Attachment

		#region Audit Findings
		public ActionResult GetAuditFindingsList([DataSourceRequest]DataSourceRequest request, int auditNo)
		{
			DataSourceResult result = auditDMO.GetAuditFindingsList(auditNo).ToList().ToDataSourceResult(request);

			return Json(result);
		}
		/// <summary>
		/// Each finding insert, update and delete returns the whole reloaded audit so the client
		/// can refresh fields that depend on the findings.
		/// </summary>
		public ActionResult InsertAuditFindingsItem(Models.AuditFindings data)
		{
			auditDMO.InsertAuditFindingsItem(data);
			Audit model = auditDMO.GetAuditItem(data.AuditNo, (Int32)Session["UserID"]);

			return Json(model, JsonRequestBehavior.AllowGet);
		}
		public ActionResult UpdateAuditFindingsItem(Models.AuditFindings data)
		{
			auditDMO.UpdateAuditFindingsItem(data);
			Audit model = auditDMO.GetAuditItem(data.AuditNo, (Int32)Session["UserID"]);

			return Json(model, JsonRequestBehavior.AllowGet);
		}
		public ActionResult DeleteAuditFindingsItem(int auditFindingsID)
		{
			// The finding is loaded before it is deleted, because its AuditNo is needed afterwards
			// to reload the audit.
			AuditFindings auditFindings = auditDMO.GetAuditFindingsByID(auditFindingsID);

			auditDMO.DeleteAuditFindingsItem(auditFindingsID);
			Audit model = auditDMO.GetAuditItem(auditFindings.AuditNo, (Int32)Session["UserID"]);

			return Json(model, JsonRequestBehavior.AllowGet);
		}
		/// <summary>
		/// Releases the current user's edit lock; on failure it logs the error and retries with -1
		/// in place of the user ID.
		/// </summary>
		public void ReleaseLockOnDocument(int issueID)
		{
			try
			{
				auditDMO.ReleaseLockOnDocument((Int32)Session["UserID"], issueID);
			}
			catch (Exception ex)
			{
				// Errors from event logging are swallowed here so that the retry below still runs.
				try
				{
					Functions.WriteEvent(User.Identity.Name + "\r\n ReleaseLockOnDocument CA\r\n" + issueID.ToString() + "\r\n" + ex.Message, EventLogEntryType.Error);
				}
				catch
				{ }
				auditDMO.ReleaseLockOnDocument(-1, issueID);
			}
		}
		#endregion Audit Findings

		#region CA Findings
		/// <summary>
		/// An email goes to the responsibility owner only when one is set on the new CA finding.
		/// </summary>
		public ActionResult InsertCAFindingsItem(CAFindings data)
		{
			auditDMO.InsertCAFindings(data);

			// Send email alert on Responsibilty Owner update
			if (data.ResponsibilityOwnerID != null)
			{
				NotifyActionItemOwner(data.AuditNo, data.ECD, data.ResponsibilityOwnerID);
			}

			return Content("");
		}
		/// <summary>
		/// On update, the owner is notified only when the submitted owner differs from
		/// CurrentResponsibilityOwnerID, so saving other fields sends no email.
		/// </summary>
		public ActionResult UpdateCAFindingsItem(CAFindings data)
		{
			auditDMO.UpdateCAFindings(data);

			// Send email alert on Responsibilty Owner update
			if (data.ResponsibilityOwnerID != data.CurrentResponsibilityOwnerID)
			{
				NotifyActionItemOwner(data.AuditNo, data.ECD, data.ResponsibilityOwnerID);
			}

			return Content("");
		}
		public ActionResult GetCAFindingsList([DataSourceRequest]DataSourceRequest request, int auditNo)
		{
			DataSourceResult result = auditDMO.GetCAFindingsList(auditNo).ToList().ToDataSourceResult(request);

			return Json(result);
		}
		/// <summary>
		/// Lists the files attached to a single CA finding for its grid.
		/// </summary>
		public ActionResult GetCAFindingsItemAttachments([DataSourceRequest]DataSourceRequest request, int caFindingsID)
		{
			DataSourceResult result = auditDMO.GetCAFindingsItemAttachments(caFindingsID).ToList().ToDataSourceResult(request);

			return Json(result);
		}
		public ActionResult GetCAFindingsItem(int caFindingsID)
		{
			CAFindings model = auditDMO.GetCAFindingsItem(caFindingsID);

			return PartialView("_CAFindingsAttachment", model);
		}
		[HttpPost]
		public void DeleteCAFindingsItem(int caFindingsID)
		{
			auditDMO.DeleteCAFindingsItem(caFindingsID);
		}
		/// <summary>
		/// Uses the same folder and naming scheme as audit report uploads, but sets CAFindingsID so
		/// the record is tied to the CA finding.
		/// </summary>
		public ActionResult SaveCAFindings_Attachemnt(IEnumerable<HttpPostedFileBase> CAFindings_Attachemnt, int caFindingsID, int auditNo)
		{
			try
			{
				if (CAFindings_Attachemnt != null)
				{
					foreach (var file in CAFindings_Attachemnt)
					{
						string _FileName = Path.GetFileName(file.FileName);
						string extension = Path.GetExtension(file.FileName);

						DirectoryInfo di = new DirectoryInfo(Functions.GetAttachmentFolder() + "Audit\\" + auditNo);
						if (!di.Exists)
						{
							di.Create();
						}

						//save as physical file
						String guid = Guid.NewGuid().ToString();
						var physicalPath = Path.Combine(Functions.GetAttachmentFolder() + "Audit\\" + auditNo + @"\", guid + extension);
						file.SaveAs(physicalPath);

						//save CA attachment record
						AuditReportAttachment attach = new AuditReportAttachment();
						attach.CAFindingsID = caFindingsID;
						attach.AuditNo = auditNo;
						attach.FileGUID = guid;
						attach.FileName = _FileName;
						attach.UploadedByID = (Int32)Session["UserID"];
						auditDMO.InsertAuditReportAttachment(attach);
					}
				}

			}
			catch
			{
				throw;
			}
			return Content("");
		}
		/// <summary>
		/// All failures are caught and logged without rethrowing, so a failed email never fails the
		/// insert or update that called this method.
		/// </summary>
		public void NotifyActionItemOwner(int issueID, DateTime? dueDate, int? responsibleOwnerID)
		{
			try
			{
				string toAddress = Fab2ApprovalSystem.DMO.MiscDMO.GetEmail(responsibleOwnerID);
				string templateFileName = "CorrectiveActionFindingAssigned.txt";
				string subject = "5s/CA Findings";
				string senderName = "CorrectiveAction";

				EmailNotification emailNotification = new EmailNotification(subject, ConfigurationManager.AppSettings["EmailTemplatesPath"]);
				// The body values are passed in this order to SendNotificationEmail together with
				// the template file, so changing their order changes the email's content.
				string[] bodyFields = { Functions.ReturnAuditNoStringFormat(issueID)
										, dueDate.ToString()
										, Functions.DocumentTypeMapper(GlobalVars.DocumentType.Audit)
										, GlobalVars.hostURL
										, issueID.ToString()

									};


				emailNotification.SendNotificationEmail(templateFileName, GlobalVars.SENDER_EMAIL, senderName, toAddress, null, subject, bodyFields);

				try
				{
					EventLogDMO.Add(new WinEventLog { IssueID = issueID, UserID = User.Identity.Name, DocumentType = "Corrective Action", OperationType = "Email", Comments = "Task Assigned for 5S/CA Findings:" + toAddress });
				}
				catch
				{
					//this is not an important event, so eat it.
				}

			}
			catch (Exception ex)
			{
				string innerException = "";
				try
				{
					innerException = ex.InnerException.ToString();
				}
				catch
				{
					innerException = ex.Message;
				}

				string ExceptionMsg = (ex.Message.ToString().Trim().Length > 500) ? "Issue=" + issueID.ToString() + " 5s/CAFindings:" + ex.Message.ToString().Substring(0, 250) : ex.Message.ToString();

				Functions.WriteEvent(User.Identity.Name + "\r\n 5s/CAFindings - NotifyActionItemOwner\r\n" + innerException, EventLogEntryType.Error);
				EventLogDMO.Add(new WinEventLog { IssueID = issueID, UserID = User.Identity.Name, DocumentType = "Corrective Action", OperationType = "Error", Comments = "5s/CAFindings Notification - " + ExceptionMsg });

			}
		}
		/// <summary>
		/// Returns the check result as the text of a bool for the client.
		/// </summary>
		public ActionResult IsCAAssignedToAudit(int caNo)
		{
			return Content(auditDMO.IsCAAssignedToAudit(caNo).ToString());
		}
		#endregion CA Findings
	}
}
