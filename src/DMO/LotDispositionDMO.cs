/*
 * Reads and writes lot disposition records and their related rows (departments, lots, per-wafer
 * scrap and release states, attachments, comments) in SQL Server through Dapper. Most of the work
 * goes through stored procedures, with a few inline queries. Every method except GetComments uses
 * the one connection held in the db field. Most calls let Dapper open and close that connection,
 * while the two disposition writers open it themselves inside a TransactionScope so the header row
 * and its department links commit or roll back together. Lot edits flow from UpdateLotDispoLot,
 * which derives states and counts from the lot's status option and then replaces the ScrapLot row
 * through UpdateLotScrapReleaseStatus. GetLotDispositionLotSummary reads those ScrapLot counts
 * back, joined to Lot, to total wafers, dies and costs.
 */
using Dapper;
using Fab2ApprovalSystem.Misc;
using Fab2ApprovalSystem.Models;
using Fab2ApprovalSystem.ViewModels;
using iTextSharp.text;
using iTextSharp.text.pdf;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Text;
using System.Web;
using System.Data.SqlClient;
using System.Data;
using System.Transactions;
using System.Reflection;

namespace Fab2ApprovalSystem.DMO
{
    public class LotDispositionDMO
    {
        // IDbConnection object  
        private IDbConnection db = new SqlConnection(ConfigurationManager.ConnectionStrings["FabApprovalConnection"].ConnectionString);
        /// <summary>
        /// Used only by SubmitDocument, to build the sub-role clause that is passed to the approval
        /// procedure.
        /// </summary>
        private WorkflowDMO wfDMO = new WorkflowDMO();
        #region "Retrieve Data"

        /// <summary>
        /// ToList materializes all rows before returning, so the caller never iterates over a live
        /// reader on the shared connection.
        /// </summary>
        public IEnumerable<IssuesViewModel> GetTaskList(int userID)
        {
            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@UserID", userID);
            return db.Query<IssuesViewModel>("GetTaskListByUser", parameters, commandType: CommandType.StoredProcedure).ToList();
        }

        public IEnumerable<OpenActionItemViewModel> GetMyOpenActionItems(int userID)
        {
            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@UserID", userID);
            return db.Query<OpenActionItemViewModel>("GetOpenActionItemsByUser", parameters, commandType: CommandType.StoredProcedure).ToList();
        }

        public IEnumerable<IssuesViewModel> GetLotDispositions()
        {
            return db.Query<IssuesViewModel>("GetLotDispositions", commandType: CommandType.StoredProcedure).ToList();
        }

        public IEnumerable<IssuesViewModel> GetDocuments()
        {
            return db.Query<IssuesViewModel>("GetDocuments", commandType: CommandType.StoredProcedure).ToList();
        }

        /// <summary>
        /// Work requests come from the LTGetWorkRequests procedure but are mapped into the same
        /// IssuesViewModel shape as the disposition and document lists.
        /// </summary>
        public IEnumerable<IssuesViewModel> GetWorkRequests()
        {
            return db.Query<IssuesViewModel>("LTGetWorkRequests", commandType: CommandType.StoredProcedure).ToList();
        }

        /// <summary>
        /// The 8D audit rows the _8DGetAuditList procedure returns for this user id.
        /// </summary>
        public IEnumerable<AuditList> GetAuditList(int userID)
        {
            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@UserID", userID);
            return db.Query<AuditList>("_8DGetAuditList", parameters, commandType: CommandType.StoredProcedure).ToList();
        }

        public IEnumerable<CorrectiveAction> GetCorrectiveActionList(int userID)
        {
            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@UserID", userID);
            return db.Query<CorrectiveAction>("_8DGetCorrectiveActionList", parameters, commandType: CommandType.StoredProcedure).ToList();
        }

        public IEnumerable<ChangeControlList> GetChangeControls(int userID)
        {
            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@UserID", userID);
            return db.Query<ChangeControlList>("CCGetChangeControlList", parameters, commandType: CommandType.StoredProcedure).ToList();
        }

        public IEnumerable<IssuesViewModel> GetMRBList(int userID)
        {
            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@UserID", userID);

            return db.Query<IssuesViewModel>("MRBGetMRBList", commandType: CommandType.StoredProcedure).ToList();
        }

        public IEnumerable<IssuesViewModel> GetECNList(int userID)
        {
            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@UserID", userID);

            return db.Query<IssuesViewModel>("ECNGetECNList", commandType: CommandType.StoredProcedure).ToList();
        }

        public IEnumerable<IssuesViewModel> GetLotDispositionList(int userID)
        {
            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@UserID", userID);
            return db.Query<IssuesViewModel>("GetLotDispositionList", commandType: CommandType.StoredProcedure).ToList();
        }

        public LotDisposition GetLotDispositionItem(int issueID, out int isITAR, int userID)
        {
            isITAR = 2;
            LotDisposition disposition;
            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@IssueID", issueID);
            parameters.Add("@UserID", userID);
            parameters.Add("@IsITAR", isITAR, DbType.Int32, ParameterDirection.InputOutput);

            using (var results = db.QueryMultiple("GetLotDispositionItem", parameters, commandType: CommandType.StoredProcedure))
            {
                // SingleOrDefault yields null when the first result set is empty and throws if it
                // holds more than one row. The department ids are still read, so the reader moves
                // past the second result set.
                disposition = results.Read<LotDisposition>().SingleOrDefault();
                List<int> departments = results.Read<int>().ToList();

                if (disposition != null && departments != null)
                {
                    // The ids are appended to whatever DepartmentIDs the mapped record already
                    // holds; a null record skips this step.
                    disposition.DepartmentIDs.AddRange(departments);
                }

                // Dapper fills output parameters only after the result sets have been consumed, so
                // @IsITAR is read after both Read calls.
                isITAR = parameters.Get<int>("@IsITAR");
            }
            return disposition;
        }

        /// <summary>
        /// Expects the same two result sets as GetLotDispositionItem: the record first, then an
        /// integer list of department ids. Only the procedure differs; isITAR is filled the same
        /// way.
        /// </summary>
        public LotDisposition GetLotDispositionItemForRead(int issueID, out int isITAR, int userID)
        {
            isITAR = 2;
            LotDisposition disposition;
            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@IssueID", issueID);
            parameters.Add("@UserID", userID);
            parameters.Add("@IsITAR", isITAR, DbType.Int32, ParameterDirection.InputOutput);

            using (var results = db.QueryMultiple("GetLotDispositionItemForRead", parameters, commandType: CommandType.StoredProcedure))
            {
                disposition = results.Read<LotDisposition>().SingleOrDefault();
                List<int> departments = results.Read<int>().ToList();

                if (disposition != null && departments != null)
                {
                    disposition.DepartmentIDs.AddRange(departments);
                }

                isITAR = parameters.Get<int>("@IsITAR");
            }
            return disposition;
        }

        /// <summary>
        /// COUNT(*) always returns exactly one row, so this yields the count, which is 0 when
        /// fnGetLot_RH returns no rows for the issue.
        /// </summary>
        public int GetRHLotCount(int issueID)
        {
            StringBuilder sqlBuilder = new System.Text.StringBuilder("SELECT COUNT(*) FROM dbo.fnGetLot_RH(@IssueID) ");
            return db.Query<int>(sqlBuilder.ToString(), new { IssueID = issueID }).SingleOrDefault();
        }
        /// <summary>
        /// Returns a list of departments that are valid for the Lot Disposition process
        /// </summary>
        /// <returns>List of LotDispoDepartment</returns>
        public List<LotDispoDepartment> GetDepartments()
        {
            return db.Query<LotDispoDepartment>("GetLotDispositionDepartments", commandType: CommandType.StoredProcedure).ToList();
        }
        #endregion

        #region "Insert, Update, Delete"
        /// <summary>
        /// The connection is opened inside the scope so it enlists in the ambient transaction, and
        /// Complete marks that transaction to commit when the scope is disposed. If any Execute
        /// throws, Complete is skipped, and the header and any department rows already inserted
        /// roll back.
        /// </summary>
        public LotDisposition InsertLotDisposition(LotDisposition lotDispo)
        {
            DynamicParameters parameters = new DynamicParameters();

            using (var transaction = new TransactionScope())
            {
                db.Open();
                // Input-output: the caller's IssueID goes in, and the id the procedure writes back
                // replaces lotDispo.IssueID. The department inserts below then use that id.
                parameters.Add("@IssueID", lotDispo.IssueID, DbType.Int32, ParameterDirection.InputOutput);
                parameters.Add("@Title", lotDispo.Title);
                parameters.Add("@IssueDescription", lotDispo.IssueDescription);
                parameters.Add("@PERequired", lotDispo.PERequired);
                parameters.Add("@ResponsibilityID", lotDispo.ResponsibilityID);
                parameters.Add("@IssueDate", lotDispo.IssueDate);
                parameters.Add("@OriginatorID", lotDispo.OriginatorID);
                parameters.Add("@ReasonForDisposition", lotDispo.ReasonForDisposition);
                parameters.Add("@ResponsibilityIssueID", lotDispo.ResponsibilityIssueID);
                parameters.Add("@SPNScrapCode", lotDispo.SPNScrapCode);
                parameters.Add("@CurrentStep", lotDispo.CurrentStep);
                db.Execute("InsertLotDisposition", parameters, commandType: CommandType.StoredProcedure);
                // Read after Execute, since output values exist only once the command has run.
                lotDispo.IssueID = parameters.Get<int>("@IssueID");


                // A null list inserts no department rows. Each id in the list gets one
                // InsertLotDispoDepartment call, duplicates included.
                List<int> departmentIDs = lotDispo.DepartmentIDs;

                if (departmentIDs != null)
                {
                    foreach (int departmentID in departmentIDs)
                    {
                        // A fresh parameter set for each department keeps the header parameters
                        // and the previous department id out of each call.
                        parameters = new DynamicParameters();
                        parameters.Add("@IssueID", lotDispo.IssueID);
                        parameters.Add("@DepartMentID", departmentID);
                        db.Execute("InsertLotDispoDepartment", parameters, commandType: CommandType.StoredProcedure);
                    }
                }

                transaction.Complete();
            }
            // Leaves the shared connection closed for later calls, which Dapper then opens as
            // needed.
            db.Close();
            return lotDispo;
        }

        /// <summary>
        /// Joins ScrapLot to Lot on issue and lot number to add the lot's WaferCount to the scrap
        /// row. Returns null when no ScrapLot row matches and throws if more than one does.
        /// </summary>
        public ScrapLot GetLotStausDetail(int issueID, string lotNumber)
        {
            return db.Query<ScrapLot>("SELECT L.WaferCount, S.* FROM ScrapLot S INNER JOIN Lot L ON S.IssueID = L.IssueID AND S.LotNo = L.LotNumber WHERE S.IssueID = @IssueID AND LotNo = @lotNumber", new { IssueID = issueID, lotNumber = lotNumber }).SingleOrDefault();
        }

        /// <summary>
        /// Updates the header fields and, when DepartmentIDs is non-null, replaces the department
        /// links, all in one TransactionScope that rolls back if any step throws. OriginatorID and
        /// CurrentStep are not sent here, unlike in InsertLotDisposition. MRBRequired,
        /// DispositionByOCAP and CANo are sent only here.
        /// </summary>
        public void UpdateLotDisposition(LotDisposition lotDispo)
        {
            DynamicParameters parameters = new DynamicParameters();

            using (var transaction = new TransactionScope())
            {
                db.Open();
                parameters.Add("@IssueID", lotDispo.IssueID);
                parameters.Add("@Title", lotDispo.Title);
                parameters.Add("@IssueDescription", lotDispo.IssueDescription);
                parameters.Add("@PERequired", lotDispo.PERequired);
                parameters.Add("@MRBRequired", lotDispo.MRBRequired);
                parameters.Add("@DispositionByOCAP", lotDispo.DispositionByOCAP);
                parameters.Add("@CANo", lotDispo.CANo);
                parameters.Add("@ResponsibilityID", lotDispo.ResponsibilityID);
                parameters.Add("@IssueDate", lotDispo.IssueDate);               
                parameters.Add("@ReasonForDisposition", lotDispo.ReasonForDisposition);
                parameters.Add("@ResponsibilityIssueID", lotDispo.ResponsibilityIssueID);
                parameters.Add("@SPNScrapCode", lotDispo.SPNScrapCode);

                db.Execute("UpdateLotDisposition", parameters, commandType: CommandType.StoredProcedure);

                List<int> departmentIDs = lotDispo.DepartmentIDs;

                // A null list leaves the existing links untouched, and an empty list deletes them
                // all and inserts none. Because the delete runs first, the list passed in becomes
                // the full set of links: stored {1,2} with {2,3} passed ends as {2,3}.
                if (departmentIDs != null)
                {
                    parameters = new DynamicParameters();
                    parameters.Add("@IssueID", lotDispo.IssueID);
                    db.Execute("DeleteLotDispositionDepartment", parameters, commandType: CommandType.StoredProcedure);

                    foreach (int departmentID in departmentIDs)
                    {
                        parameters = new DynamicParameters();
                        parameters.Add("@IssueID", lotDispo.IssueID);
                        parameters.Add("@DepartmentID", departmentID);
                        db.Execute("InsertLotDispositionDepartment", parameters, commandType: CommandType.StoredProcedure);
                    }

                }

                transaction.Complete();
            }
            db.Close();
        }

        /// <summary>
        /// Adds a lot to a disposition and returns the LotID the procedure reports back. With
        /// getLotInfo set, MiscDMO.GetLotInformation runs on the lot first, so anything it fills in
        /// on the object is included in the insert. lot.LotStatusOption must be non-null because
        /// its id is read below.
        /// </summary>
        public int InsertLot(Lot lot, bool getLotInfo)
        {
            if (getLotInfo)
            {
                MiscDMO.GetLotInformation(lot);
            }

            DynamicParameters parameters = new DynamicParameters();
            // Input-output, so the caller's LotID goes in and the stored lot's id comes back here.
            parameters.Add("@LotID", lot.LotID, DbType.Int32, ParameterDirection.InputOutput);
            parameters.Add("@LotNumber", lot.LotNumber);
            parameters.Add("@DieLotNumber", lot.DieLotNumber);
            parameters.Add("@IssueID", lot.IssueID);
            parameters.Add("@Description", lot.Description);
            parameters.Add("@NewPartNo", lot.NewPartNo);
            parameters.Add("@WipPartNo", lot.WipPartNo);
            parameters.Add("@DiePartNo", lot.DiePartNo);
            parameters.Add("@ProductFamily", lot.ProductFamily);
            parameters.Add("@Gen", lot.Gen);
            parameters.Add("@Channel", lot.Channel);
            parameters.Add("@Hexsize", lot.Hexsize);
            parameters.Add("@Voltage", lot.Voltage);
            parameters.Add("@WaferCount", lot.WaferCount);
            parameters.Add("@DieCount", lot.DieCount);
            parameters.Add("@Location", lot.Location);
            parameters.Add("@TotalCost", lot.TotalCost);
            parameters.Add("@LotStatusOptionID", lot.LotStatusOption.LotStatusOptionID);
            parameters.Add("@QualityCode", lot.QualityCode);
            // Output-only. A nonzero value is copied to lot.OpenIssueWithExistingLots, and zero
            // leaves that property as the caller set it.
            parameters.Add("@OpenIssueWithExistingLot", dbType: DbType.Int32, direction: ParameterDirection.Output);

            db.Execute("InsertLotDispositionLot", parameters, commandType: CommandType.StoredProcedure);
            int lotID = parameters.Get<int>("@LotID");
            if (parameters.Get<int>("@OpenIssueWithExistingLot") != 0)
            {
                lot.OpenIssueWithExistingLots = parameters.Get<int>("@OpenIssueWithExistingLot");
            }
            return lotID;
        }

        public IEnumerable<SPN_MRB> GetMRBsFromSPN(string lotNumber)
        {
            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@LotNo", lotNumber);

            return db.Query<SPN_MRB>("GetMRBsFromSPN", parameters, commandType: CommandType.StoredProcedure).ToList();
        }

        /// <summary>
        /// Runs InsertChildLot_NotInTheMRB_LD for the lot number; nothing is returned from it.
        /// </summary>
        public void InsertChildLot_NotInTheMRB(string lotNumber)
        {
            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@LotNo", lotNumber);

            db.Execute("InsertChildLot_NotInTheMRB_LD", parameters, commandType: CommandType.StoredProcedure);
        }

        public void DeleteLotDispoLot(int lotID)
        {
            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@LotID", lotID);

            db.Execute("DeleteLotDispositionLot", parameters, commandType: CommandType.StoredProcedure);
        }

        /// <summary>
        /// Removes every lot of the issue in one procedure call, where DeleteLotDispoLot removes a
        /// single lot by its id.
        /// </summary>
        public void DeleteAllLotDispoLot(int issueID)
        {
            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@IssueID", issueID);

            db.Execute("DeleteLotDispositionAllLots", parameters, commandType: CommandType.StoredProcedure);
        }

        /// <summary>
        /// Saves the lot's edited fields, then rebuilds its ScrapLot row from the lot's status
        /// option: every per-wafer state gets the same status code, and the scrap and release
        /// counts cover the whole lot. The lot's own ScrapCount and ReleaseCount are set too, so
        /// the caller sees the values that were stored.
        /// </summary>
        public void UpdateLotDispoLot(Lot lot)
        {
            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@LotID", lot.LotID);
            parameters.Add("@LotNumber", lot.LotNumber);
            parameters.Add("@DieLotNumber", lot.DieLotNumber);
            parameters.Add("@IssueID", lot.IssueID);
            parameters.Add("@Description", lot.Description);
            parameters.Add("@NewPartNo", lot.NewPartNo);
            parameters.Add("@WipPartNo", lot.WipPartNo);
            parameters.Add("@DiePartNo", lot.DiePartNo);
            parameters.Add("@ProductFamily", lot.ProductFamily);
            parameters.Add("@Gen", lot.Gen);
            parameters.Add("@Channel", lot.Channel);
            parameters.Add("@Hexsize", lot.Hexsize);
            parameters.Add("@Voltage", lot.Voltage);
            parameters.Add("@WaferCount", lot.WaferCount);
            parameters.Add("@DieCount", lot.DieCount);
            parameters.Add("@Location", lot.Location);
            parameters.Add("@TotalCost", lot.TotalCost);
            parameters.Add("@LotStatusOptionID", lot.LotStatusOption.LotStatusOptionID);            

            db.Execute("UpdateLotDispositionLot", parameters, commandType: CommandType.StoredProcedure);

            // A new ScrapLot starts with default states and counts. Only the issue, lot number and
            // wafer count are copied from the lot before the state loop.
            ScrapLot scrap = new ScrapLot();
            scrap.IssueID = lot.IssueID;
            scrap.LotNo = lot.LotNumber;
            scrap.WaferCount = lot.WaferCount;

            Type type = scrap.GetType();
            PropertyInfo[] properties = type.GetProperties();
            // Reflection picks every property whose lower-cased name starts with "lot" and ends
            // with "state", such as Lot7State, and sets it to the status id cast to byte. A status
            // other than the seven listed leaves those properties at their defaults. The matched
            // properties must accept a byte value for SetValue to succeed.
            foreach (PropertyInfo property in properties)
            {
                if (property.Name.ToLower().StartsWith("lot") && property.Name.ToLower().EndsWith("state"))
                {
                    // Matched by id, so only LotStatusOptionID needs to be set on
                    // lot.LotStatusOption.
                    if (lot.LotStatusOption.LotStatusOptionID == (int)GlobalVars.LotStatusOption.Release)
                    {
                        property.SetValue(scrap, (byte)GlobalVars.LotStatusOption.Release, null);
                    }
                    else if (lot.LotStatusOption.LotStatusOptionID == (int)GlobalVars.LotStatusOption.Scrap)
                    {
                        property.SetValue(scrap, (byte)GlobalVars.LotStatusOption.Scrap, null);
                    }
                    else if (lot.LotStatusOption.LotStatusOptionID == (int)GlobalVars.LotStatusOption.NotAvailable)
                    {
                        property.SetValue(scrap, (byte)GlobalVars.LotStatusOption.NotAvailable, null);
                    }
                    else if (lot.LotStatusOption.LotStatusOptionID == (int)GlobalVars.LotStatusOption.M_Suffix)
                    {
                        property.SetValue(scrap, (byte)GlobalVars.LotStatusOption.M_Suffix, null);
                    }
                    else if (lot.LotStatusOption.LotStatusOptionID == (int)GlobalVars.LotStatusOption.Select_Wafers)
                    {
                        property.SetValue(scrap, (byte)GlobalVars.LotStatusOption.Select_Wafers, null);
                    }
                    else if (lot.LotStatusOption.LotStatusOptionID == (int)GlobalVars.LotStatusOption.CloseToQDB)
                    {
                        property.SetValue(scrap, (byte)GlobalVars.LotStatusOption.CloseToQDB, null);
                    }
                    else if (lot.LotStatusOption.LotStatusOptionID == (int)GlobalVars.LotStatusOption.SplitOffHold)
                    {
                        property.SetValue(scrap, (byte)GlobalVars.LotStatusOption.SplitOffHold, null);
                    }
                }
            }

            // Release, M_Suffix and CloseToQDB count the whole lot as released: the wafer count
            // when it is above zero, otherwise the die count. For example, WaferCount 0 and
            // DieCount 1200 give ReleaseCount 1200 and ScrapCount 0.
            if (lot.LotStatusOption.LotStatusOptionID == (int)GlobalVars.LotStatusOption.Release || lot.LotStatusOption.LotStatusOptionID == (int)GlobalVars.LotStatusOption.M_Suffix || lot.LotStatusOption.LotStatusOptionID == (int)GlobalVars.LotStatusOption.CloseToQDB)
            {
                scrap.ScrapCount = 0;
                scrap.ReleaseCount = (lot.WaferCount > 0) ? lot.WaferCount : lot.DieCount;
                lot.ScrapCount = 0;
                lot.ReleaseCount = scrap.ReleaseCount;
            }
            else if (lot.LotStatusOption.LotStatusOptionID == (int)GlobalVars.LotStatusOption.Scrap)
            {
                // Scrap mirrors the release case: WaferCount 25 gives ScrapCount 25 and
                // ReleaseCount 0.
                scrap.ScrapCount = (lot.WaferCount > 0) ? lot.WaferCount : lot.DieCount;   
                scrap.ReleaseCount = 0;
                lot.ScrapCount = (lot.WaferCount > 0) ? lot.WaferCount : lot.DieCount;
                lot.ReleaseCount = 0;                
            }
            else if (lot.LotStatusOption.LotStatusOptionID == (int)GlobalVars.LotStatusOption.SplitOffHold || lot.LotStatusOption.LotStatusOptionID == (int)GlobalVars.LotStatusOption.NotAvailable)
            {
                // SplitOffHold and NotAvailable set both counts to zero. Select_Wafers matches no
                // branch, so the new ScrapLot keeps its default counts and the lot's own counts
                // are left unchanged.
                scrap.ScrapCount = 0;
                scrap.ReleaseCount = 0;
                lot.ScrapCount = 0;
                lot.ReleaseCount = 0;
            }

            // Replaces the stored ScrapLot row for this issue and lot number with the one built
            // above.
            UpdateLotScrapReleaseStatus(scrap);
        }

        public IEnumerable<LotStatusOptionViewModel> GetLotStatusOptions()
        {
            return db.Query<LotStatusOptionViewModel>("SELECT * FROM LotStatusOption").ToList();
        }

        /// <summary>
        /// Columns from LotStatusOptionID onward in each row are mapped to a
        /// LotStatusOptionViewModel, and the lambda assigns it to lot.LotStatusOption.
        /// UpdateLotDispoLot and InsertLot later read that option's id.
        /// </summary>
        public IEnumerable<Lot> GetLotDispositionLots(int issueID)
        {
            // Opened here and closed after ToList has read every row.
            db.Open();

            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@IssueID", issueID, DbType.Int32);

            List<Lot> lots = db.Query<Lot, LotStatusOptionViewModel, Lot>(
                "GetLotDispositionLots", (lot, lotstatusoption) => { lot.LotStatusOption = lotstatusoption; return lot; }, parameters, splitOn: "LotStatusOptionID", commandType: CommandType.StoredProcedure).
                ToList();
            db.Close();
            return lots;
        }

        /// <summary>
        /// Lists an issue's attachments with the uploader's full name. UploadDate comes back as
        /// month/day/year text through CONVERT style 101, not as a date value.
        /// </summary>
        public IEnumerable<Attachment> GetLotDispoAttachments(int issueID)
        {
            return db.Query<Attachment>("SELECT A.AttachmentID, A.IssueID, A.FileName, A.UserID, CONVERT(VARCHAR(10), A.UploadDate, 101) AS UploadDate, U.FirstName + ' ' + U.LastName AS FullName FROM Attachment A INNER JOIN Users U ON A.UserID  =  U.UserID WHERE IssueID = @IssueID ", new { IssueID = issueID }).ToList();
        }

        /// <summary>
        /// The attachment's issue and file name, or null when there is no such attachment.
        /// </summary>
        public Attachment GetLotDispoAttachment(int attachmentID)
        {
            // SingleOrDefault throws if more than one row shares the id.
            return db.Query<Attachment>("SELECT AttachmentID, IssueID, FileName FROM Attachment WHERE AttachmentID = @AttachmentID", new { AttachmentID = attachmentID }).SingleOrDefault();
        }

        /// <summary>
        /// Deletes the attachment record by id through the procedure; no file is touched in this
        /// method.
        /// </summary>
        public void DeleteLotDispoAttachment(int attachmentID)
        {
            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@AttachmentID", attachmentID);
            db.Execute("DeleteLotDispositionAttachment", parameters, commandType: CommandType.StoredProcedure);
        }

        /// <summary>
        /// AttachmentID is not sent, and neither is the UploadDate that GetLotDispoAttachments
        /// later reads.
        /// </summary>
        public void InsertLotDispositionAttachment(Attachment attach)
        {
            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@IssueID", attach.IssueID);
            parameters.Add("@UserID", attach.UserID);
            parameters.Add("@FileName", attach.FileName);

            db.Execute("InsertLotDispositionAttachment", parameters, commandType: CommandType.StoredProcedure);
        }

        /// <summary>
        /// Substring match on SPNLot lot numbers, with the search text passed as a parameter. A
        /// null search text becomes empty, giving the pattern '%%', which matches every non-null
        /// lot number. A % or _ inside the text still acts as a LIKE wildcard.
        /// </summary>
        public IEnumerable<Lot> SearchLots(string searchText)
        {
            string sql = "SELECT WP_LOT_NO AS LotNumber FROM SPNLot WHERE WP_LOT_NO LIKE '%' + @SearchText + '%' ";
            return db.Query<Lot>(sql, new { SearchText = searchText ?? string.Empty }).ToList();
        }

               
        /// <summary>
        /// Column aliases shape each user as an originator: the full name maps to OriginatorName
        /// and UserID to OriginatorID. Rows are ordered by first name.
        /// </summary>
        public IEnumerable<Users> GetUserList()
        {
            StringBuilder sql = new StringBuilder();
            sql.Append("SELECT FirstName + ' ' + LastName AS OriginatorName, U.UserID AS OriginatorID, FirstName ");
            sql.Append("FROM Users U ");
            sql.Append("ORDER BY FirstName");

            return db.Query<Users>(sql.ToString()).ToList();
        }

        public List<Responsibility> GetResponsibilityList()
        {
            return db.Query<Responsibility>("SELECT ResponsibilityID, ResponsibilityName FROM Responsibility ORDER BY ResponsibilityName ", commandType: CommandType.Text).ToList();
        }

        /// <summary>
        /// Issues for one responsibility, sorted by issue text; an unknown id gives an empty list.
        /// </summary>
        public List<ResponsibilityIssue> GetResponsibilityIssueList(int responsibilityID)
        {
            return db.Query<ResponsibilityIssue>("SELECT ResponsibilityIssueID, Issue FROM ResponsibilityIssue WHERE ResponsibilityID =  @ResponsibilityID ORDER BY Issue ", new { ResponsibilityID = responsibilityID }, commandType: CommandType.Text).ToList();
        }

        /// <summary>
        /// Replaces the ScrapLot row for a lot number and issue. One text batch deletes any
        /// existing row for that pair, then inserts the scrap and release counts and all fifty
        /// per-wafer state columns. With no existing row the delete affects nothing. The column
        /// list and the VALUES list must line up by position.
        /// </summary>
        public void UpdateLotScrapReleaseStatus(ScrapLot scrap)
        {
            StringBuilder sql = new StringBuilder();
            sql.Append("DELETE FROM  ScrapLot WHERE LotNo = @LotNo AND IssueID = @IssueID");
            
            sql.Append(" INSERT INTO ScrapLot(LotNo,IssueID,ScrapCount,ReleaseCount, Lot1State,Lot2State,Lot3State,Lot4State,Lot5State,Lot6State,Lot7State,Lot8State,Lot9State,Lot10State, ");
            sql.Append(" Lot11State,Lot12State,Lot13State,Lot14State,Lot15State,Lot16State,Lot17State,Lot18State,Lot19State,Lot20State, ");
            sql.Append(" Lot21State,Lot22State,Lot23State,Lot24State,Lot25State,Lot26State,Lot27State,Lot28State,Lot29State,Lot30State, ");
            sql.Append(" Lot31State,Lot32State,Lot33State,Lot34State,Lot35State,Lot36State,Lot37State,Lot38State,Lot39State,Lot40State, ");
            sql.Append(" Lot41State,Lot42State,Lot43State,Lot44State,Lot45State,Lot46State,Lot47State,Lot48State,Lot49State,Lot50State) ");
            sql.Append(" VALUES(@LotNo,@IssueID,@ScrapCount,@ReleaseCount,@Lot1State,@Lot2State,@Lot3State,@Lot4State,@Lot5State,@Lot6State,@Lot7State,@Lot8State,@Lot9State,@Lot10State,");
            sql.Append(" @Lot11State,@Lot12State,@Lot13State,@Lot14State,@Lot15State,@Lot16State,@Lot17State,@Lot18State,@Lot19State,@Lot20State,");
            sql.Append(" @Lot21State,@Lot22State,@Lot23State,@Lot24State,@Lot25State,@Lot26State,@Lot27State,@Lot28State,@Lot29State,@Lot30State,");
            sql.Append(" @Lot31State,@Lot32State,@Lot33State,@Lot34State,@Lot35State,@Lot36State,@Lot37State,@Lot38State,@Lot39State,@Lot40State,");
            sql.Append(" @Lot41State,@Lot42State,@Lot43State,@Lot44State,@Lot45State,@Lot46State,@Lot47State,@Lot48State,@Lot49State,@Lot50State)");


            // Each state from Lot1State through Lot50State is bound by name. A parameter missing
            // here makes SQL Server reject the batch for an undeclared variable.
            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@LotNo", scrap.LotNo);
            parameters.Add("@IssueID", scrap.IssueID);
            parameters.Add("@ScrapCount", scrap.ScrapCount);
            parameters.Add("@ReleaseCount", scrap.ReleaseCount);
            parameters.Add("@Lot1State", scrap.Lot1State);
            parameters.Add("@Lot2State", scrap.Lot2State);
            parameters.Add("@Lot3State", scrap.Lot3State);
            parameters.Add("@Lot4State", scrap.Lot4State);
            parameters.Add("@Lot5State", scrap.Lot5State);
            parameters.Add("@Lot6State", scrap.Lot6State);
            parameters.Add("@Lot7State", scrap.Lot7State);
            parameters.Add("@Lot8State", scrap.Lot8State);
            parameters.Add("@Lot9State", scrap.Lot9State);
            parameters.Add("@Lot10State", scrap.Lot10State);
            parameters.Add("@Lot11State", scrap.Lot11State);
            parameters.Add("@Lot12State", scrap.Lot12State);
            parameters.Add("@Lot13State", scrap.Lot13State);
            parameters.Add("@Lot14State", scrap.Lot14State);
            parameters.Add("@Lot15State", scrap.Lot15State);
            parameters.Add("@Lot16State", scrap.Lot16State);
            parameters.Add("@Lot17State", scrap.Lot17State);
            parameters.Add("@Lot18State", scrap.Lot18State);
            parameters.Add("@Lot19State", scrap.Lot19State);
            parameters.Add("@Lot20State", scrap.Lot20State);
            parameters.Add("@Lot21State", scrap.Lot21State);
            parameters.Add("@Lot22State", scrap.Lot22State);
            parameters.Add("@Lot23State", scrap.Lot23State);
            parameters.Add("@Lot24State", scrap.Lot24State);
            parameters.Add("@Lot25State", scrap.Lot25State);
            parameters.Add("@Lot26State", scrap.Lot26State);
            parameters.Add("@Lot27State", scrap.Lot27State);
            parameters.Add("@Lot28State", scrap.Lot28State);
            parameters.Add("@Lot29State", scrap.Lot29State);
            parameters.Add("@Lot30State", scrap.Lot30State);
            parameters.Add("@Lot31State", scrap.Lot31State);
            parameters.Add("@Lot32State", scrap.Lot32State);
            parameters.Add("@Lot33State", scrap.Lot33State);
            parameters.Add("@Lot34State", scrap.Lot34State);
            parameters.Add("@Lot35State", scrap.Lot35State);
            parameters.Add("@Lot36State", scrap.Lot36State);
            parameters.Add("@Lot37State", scrap.Lot37State);
            parameters.Add("@Lot38State", scrap.Lot38State);
            parameters.Add("@Lot39State", scrap.Lot39State);
            parameters.Add("@Lot40State", scrap.Lot40State);
            parameters.Add("@Lot41State", scrap.Lot41State);
            parameters.Add("@Lot42State", scrap.Lot42State);
            parameters.Add("@Lot43State", scrap.Lot43State);
            parameters.Add("@Lot44State", scrap.Lot44State);
            parameters.Add("@Lot45State", scrap.Lot45State);
            parameters.Add("@Lot46State", scrap.Lot46State);
            parameters.Add("@Lot47State", scrap.Lot47State);
            parameters.Add("@Lot48State", scrap.Lot48State);
            parameters.Add("@Lot49State", scrap.Lot49State);
            parameters.Add("@Lot50State", scrap.Lot50State);

            db.Execute(sql.ToString(), parameters, commandType: CommandType.Text);
        }

        /// <summary>
        /// Turns a lot's counts into one status code and passes it, with LotNo and IssueID, to the
        /// UpdateLotStatus procedure. Release wins when the release count equals the wafer count:
        /// ReleaseCount 25 of WaferCount 25 gives Release, ScrapCount 25 with ReleaseCount 0 gives
        /// Scrap, and CloseToQDBCount 25 turns either result into CloseToQDB.
        /// </summary>
        public void UpdateLotStatus(ScrapLot lotStatus)
        {
            int lotStatusValue;
            if (lotStatus.ReleaseCount == lotStatus.WaferCount || lotStatus.ScrapCount == lotStatus.WaferCount )
            {
                if(lotStatus.ReleaseCount > 0 || lotStatus.WaferCount > 0)
                {
                    lotStatusValue = (lotStatus.ReleaseCount == lotStatus.WaferCount) ? (int)GlobalVars.LotStatusOption.Release : (int)GlobalVars.LotStatusOption.Scrap;
                    //To handle condition where close to quaratine happens with either release or scrap
                    if (lotStatus.CloseToQDBCount == lotStatus.WaferCount && (lotStatus.CloseToQDBCount > 0 || lotStatus.WaferCount > 0))
                    {
                        lotStatusValue = (int)GlobalVars.LotStatusOption.CloseToQDB;
                    }
                }
                else
                {
                    // Reached only when ReleaseCount and WaferCount are both 0.
                    lotStatusValue = (int)GlobalVars.LotStatusOption.Select_Wafers;
                }

            }
            else
            {
                // Counts that are neither all release nor all scrap end here. A full
                // split-off-hold count gives SplitOffHold; anything else, such as 10 released and
                // 15 scrapped of 25, gives Select_Wafers.
                if(lotStatus.SplitOfHoldCount == lotStatus.WaferCount)
                {
                    if(lotStatus.SplitOfHoldCount > 0 || lotStatus.WaferCount > 0)
                    {
                        lotStatusValue = (int)GlobalVars.LotStatusOption.SplitOffHold;
                    }
                    else
                    {
                        lotStatusValue = (int)GlobalVars.LotStatusOption.Select_Wafers;
                    }
                }
                else
                {
                    lotStatusValue = (int)GlobalVars.LotStatusOption.Select_Wafers;
                }
            }

            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@LotNo", lotStatus.LotNo);
            parameters.Add("@IssueID", lotStatus.IssueID);
            // Only the computed code is sent; the counts themselves are not passed to the
            // procedure.
            parameters.Add("@LotStatus", lotStatusValue);                                                                                  

             db.Execute("UpdateLotStatus", parameters, commandType: CommandType.StoredProcedure);           
        }

        public void UpdateLotStatusAll(ScrapLot scrap, int lotStatus)
        {
            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@IssueID", scrap.IssueID);            
            parameters.Add("@LotStatus", lotStatus);
            parameters.Add("@ScrapCount", 0);
            parameters.Add("@Lot1State", scrap.Lot1State);
            parameters.Add("@Lot2State", scrap.Lot2State);
            parameters.Add("@Lot3State", scrap.Lot3State);
            parameters.Add("@Lot4State", scrap.Lot4State);
            parameters.Add("@Lot5State", scrap.Lot5State);
            parameters.Add("@Lot6State", scrap.Lot6State);
            parameters.Add("@Lot7State", scrap.Lot7State);
            parameters.Add("@Lot8State", scrap.Lot8State);
            parameters.Add("@Lot9State", scrap.Lot9State);
            parameters.Add("@Lot10State", scrap.Lot10State);
            parameters.Add("@Lot11State", scrap.Lot11State);
            parameters.Add("@Lot12State", scrap.Lot12State);
            parameters.Add("@Lot13State", scrap.Lot13State);
            parameters.Add("@Lot14State", scrap.Lot14State);
            parameters.Add("@Lot15State", scrap.Lot15State);
            parameters.Add("@Lot16State", scrap.Lot16State);
            parameters.Add("@Lot17State", scrap.Lot17State);
            parameters.Add("@Lot18State", scrap.Lot18State);
            parameters.Add("@Lot19State", scrap.Lot19State);
            parameters.Add("@Lot20State", scrap.Lot20State);
            parameters.Add("@Lot21State", scrap.Lot21State);
            parameters.Add("@Lot22State", scrap.Lot22State);
            parameters.Add("@Lot23State", scrap.Lot23State);
            parameters.Add("@Lot24State", scrap.Lot24State);
            parameters.Add("@Lot25State", scrap.Lot25State);
            parameters.Add("@Lot26State", scrap.Lot26State);
            parameters.Add("@Lot27State", scrap.Lot27State);
            parameters.Add("@Lot28State", scrap.Lot28State);
            parameters.Add("@Lot29State", scrap.Lot29State);
            parameters.Add("@Lot30State", scrap.Lot30State);
            parameters.Add("@Lot31State", scrap.Lot31State);
            parameters.Add("@Lot32State", scrap.Lot32State);
            parameters.Add("@Lot33State", scrap.Lot33State);
            parameters.Add("@Lot34State", scrap.Lot34State);
            parameters.Add("@Lot35State", scrap.Lot35State);
            parameters.Add("@Lot36State", scrap.Lot36State);
            parameters.Add("@Lot37State", scrap.Lot37State);
            parameters.Add("@Lot38State", scrap.Lot38State);
            parameters.Add("@Lot39State", scrap.Lot39State);
            parameters.Add("@Lot40State", scrap.Lot40State);
            parameters.Add("@Lot41State", scrap.Lot41State);
            parameters.Add("@Lot42State", scrap.Lot42State);
            parameters.Add("@Lot43State", scrap.Lot43State);
            parameters.Add("@Lot44State", scrap.Lot44State);
            parameters.Add("@Lot45State", scrap.Lot45State);
            parameters.Add("@Lot46State", scrap.Lot46State);
            parameters.Add("@Lot47State", scrap.Lot47State);
            parameters.Add("@Lot48State", scrap.Lot48State);
            parameters.Add("@Lot49State", scrap.Lot49State);
            parameters.Add("@Lot50State", scrap.Lot50State);
           
            db.Execute("UpdateScrapLotAll", parameters, commandType: CommandType.StoredProcedure);
        }

        /// <summary>
        /// Totals lot, wafer, die and cost figures for an issue from its ScrapLot rows joined to
        /// Lot. A lot with no ScrapLot row is left out of every total, including LotCount.
        /// </summary>
        public LotDispositionLotSummaryViewModel GetLotDispositionLotSummary(int issueID)
        {
            StringBuilder sql = new System.Text.StringBuilder();                        
            sql.Append("SELECT L.WaferCount AS 'TotalWaferCount', L.DieCount AS 'TotalDieCount', L.TotalCost AS 'TotalCost', S.ScrapCount AS 'ScrapWaferCount', S.ReleaseCount AS 'ReleaseWaferCount', L.LotStatusOptionID AS 'LotStatusOption' ");
            sql.Append("FROM ScrapLot S INNER JOIN Lot L ON S.IssueID = L.IssueID AND S.LotNo = L.LotNumber  ");
            sql.Append("WHERE S.IssueID = @issueID");
            

            // Each row is one lot: wafer, die and cost totals come from Lot, and scrap and release
            // counts from ScrapLot.
            var lots = db.Query<LotDispositionLotSummaryViewModel>(sql.ToString(), new { @issueID = issueID}).ToList();
            int lotCount = 0;
            int scrapWaferCount = 0;
            int releaseWaferCount = 0;
            int scrapDieCount = 0;
            int releaseDieCount = 0;
            double scrapCost = 0;
            double releaseCost = 0;            

            int inScrapWaferCount = 0;
            double inScrapTotalCost = 0;
            int inReleaseWaferCount = 0;
            double inReleaseTotalCost = 0;
            int inReleaseDieCount = 0;
            int inScrapDieCount = 0;

            foreach (LotDispositionLotSummaryViewModel lot in lots)
            {                
                 // Per-lot values are reset on each pass, so a lot whose counts match none of the
                 // branches below adds zero.
                 inReleaseWaferCount = 0;
                 inReleaseTotalCost = 0;
                 inReleaseDieCount = 0;
                 inScrapDieCount = 0;
                inScrapWaferCount = 0;
                 inScrapTotalCost = 0;

                // Wafer cost is split evenly: TotalCost 1000 over 25 wafers is 40 per wafer, so 5
                // scrapped wafers add 200 to the scrap cost. Requiring TotalWaferCount above zero
                // keeps a zero wafer count out of the division.
                if (lot.ScrapWaferCount > 0 && lot.TotalWaferCount > 0 && lot.TotalCost > 0)
                {
                    inScrapWaferCount = lot.ScrapWaferCount;
                    double waferCost = lot.TotalCost / lot.TotalWaferCount;
                    inScrapTotalCost = inScrapWaferCount * waferCost;
                }
                else if (lot.ScrapWaferCount == 0)
                {
                    inScrapWaferCount = lot.ScrapWaferCount;
                    inScrapTotalCost = 0;
                }

                if (lot.ReleaseWaferCount > 0 && lot.TotalWaferCount > 0 && lot.TotalCost > 0)
                {
                    inReleaseWaferCount = lot.ReleaseWaferCount;
                    double waferCost = lot.TotalCost / lot.TotalWaferCount;
                    inReleaseTotalCost = inReleaseWaferCount * waferCost;
                }
                else if (lot.ReleaseWaferCount == 0)
                {
                    inReleaseWaferCount = lot.ReleaseWaferCount;
                    inReleaseTotalCost = 0;
                }

                // A die-counted lot (TotalDieCount above zero) with a release-type status counts
                // all its dies and its full TotalCost as released, replacing any wafer-based
                // release cost set above. For example, 1200 dies costing 500 add 1200 dies and 500
                // to the release totals. The Scrap block below does the same for scrap.
                if((lot.LotStatusOption == (int)GlobalVars.LotStatusOption.Release || lot.LotStatusOption == (int)GlobalVars.LotStatusOption.M_Suffix || lot.LotStatusOption == (int)GlobalVars.LotStatusOption.CloseToQDB) && lot.TotalDieCount > 0)
                {
                    inReleaseDieCount = lot.TotalDieCount;
                    inReleaseTotalCost = lot.TotalCost;                    
                }

                if(lot.LotStatusOption == (int)GlobalVars.LotStatusOption.Scrap && lot.TotalDieCount>0)
                {
                    inScrapDieCount = lot.TotalDieCount;
                    inScrapTotalCost = lot.TotalCost;
                }
                //Logical calculation
                lotCount++;
                // Totals accumulate across lots: two lots scrapping 5 and 3 wafers give
                // ScrapWaferCount 8.
                scrapWaferCount = scrapWaferCount + inScrapWaferCount;
                releaseWaferCount = releaseWaferCount + inReleaseWaferCount;
                scrapDieCount = scrapDieCount + inScrapDieCount;
                releaseDieCount = releaseDieCount + inReleaseDieCount;
                scrapCost = scrapCost + inScrapTotalCost;
                releaseCost = releaseCost + inReleaseTotalCost;
            }

            
            // Only the totals are set on the returned model. Costs are formatted with {0:C}, so
            // the currency text depends on the current culture.
            return new LotDispositionLotSummaryViewModel()
            {
                LotCount = lotCount,
                ReleaseCost = String.Format("{0:C}", releaseCost),
                ReleaseWaferCount = releaseWaferCount,
                ReleaseDieCount = releaseDieCount,
                ScrapCost = String.Format("{0:C}", scrapCost),
                ScrapWaferCount = scrapWaferCount,
                ScrapDieCount = scrapDieCount
            };
        }

        /// <summary>
        /// Starts the approval workflow for a disposition and returns the approver count the
        /// procedure reports. The sub-role clause from wfDMO is passed to the procedure as text.
        /// </summary>
        public int SubmitDocument(int issueID, bool peRequired, bool mrbRequired, int userID)
        {
            string subRoleCategories = wfDMO.GetSubRoleItems(issueID, (int)GlobalVars.DocumentType.LotDisposition);
            int appoverCount = 0;

            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@IssueID", issueID);
            parameters.Add("@UserID", userID);
            parameters.Add("@PERequired", peRequired);
            parameters.Add("@MRBRequired", mrbRequired);
            parameters.Add("@DocumentTypeID", (int)GlobalVars.DocumentType.LotDisposition);
            parameters.Add("@SubRoleCategoriesClause", subRoleCategories);
            parameters.Add("@AppoverCount", appoverCount, DbType.Int32, ParameterDirection.Output);

            db.Execute("SubmitForApproval_LotDisposition", parameters, commandType: CommandType.StoredProcedure);
            // Output-only parameter, read after Execute; the initial 0 only seeds the local
            // variable, and this value is the method's result.
            appoverCount = parameters.Get<int>("@AppoverCount");

            return appoverCount;
        }

        /// <summary>
        /// One string per row returned by GetRejectionOrginatorEmailList for the issue.
        /// </summary>
        public List<string> GetRejectionOrginatorEmailList(int issueID)
        {
            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@IssueID", issueID);
            return db.Query<string>("GetRejectionOrginatorEmailList", parameters, commandType: CommandType.StoredProcedure).ToList();

        }

        public void UpdateReasonForDisposition(int issueID, string reasonForDisposition)
        {
            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@IssueID", issueID);
            parameters.Add("@ReasonForDisposition", reasonForDisposition);

            db.Execute("UpdateReasonForDisposition", parameters, commandType: CommandType.StoredProcedure);
        }
                
        /// <summary>
        /// Adds a comment row for the issue with the commenting user's id; GetComments reads these
        /// back.
        /// </summary>
        public void InsertComments(int issueID, string comments, int commentedBy)
        {
            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@IssueID", issueID);
            parameters.Add("@Comments", comments);
            parameters.Add("@CommentedBy", commentedBy);

            db.Execute("InsertComments", parameters, commandType: CommandType.StoredProcedure);
        }

        internal void DeleteLotDisposition(int issueID)
        {
            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@IssueID", issueID);

            db.Execute("DeleteLotDisposition", parameters, commandType: CommandType.StoredProcedure);
        }
        #endregion
        #region "Retrieve Data"
        /// <summary>
        /// Builds its own connection from the same connection string instead of using the shared db
        /// field. Dapper opens it for the query and closes it afterward.
        /// </summary>
        internal IEnumerable<Comments> GetComments(int issueID)
        {
            IDbConnection connection = new SqlConnection(ConfigurationManager.ConnectionStrings["FabApprovalConnection"].ConnectionString);
            return connection.Query<Comments>("GetComments", new { IssueID = issueID }, commandType: CommandType.StoredProcedure).ToList();
            
        }
        /// <summary>
        /// Asks ReleaseLockOnLotDispoDoc to release the lock on the issue for this user.
        /// </summary>
        public void ReleaseLockOnDocument(int userID, int issueID)
        {
            DynamicParameters parameters = new DynamicParameters();
            
            parameters.Add("@IssueID", issueID);
            parameters.Add("@UserID", userID);

            db.Execute("ReleaseLockOnLotDispoDoc", parameters, commandType: CommandType.StoredProcedure);
        }
        #endregion

        /// <summary>
        /// Single throws when the procedure returns no row or more than one, so an unknown id
        /// raises an exception here, where GetLotDispoAttachment returns null.
        /// </summary>
        public string GetFileName(string attachmentID)
        {
            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@AttachmentID", attachmentID);
            return db.Query<string>("GetFileName", parameters, commandType: CommandType.StoredProcedure).Single();
        }
    }
}
