/*
 * Reads and writes MRB records through Dapper, using stored procedures and some inline SQL over
 * one shared SQL Server connection. It covers the MRB header and its module, part group and
 * risk-assessment links, as well as dispositions, lots, attachments, containment actions, hold
 * flags and approval submission. InsertMRB gets a new number from the database, and UpdateMRB then
 * fills in the header and replaces the link lists. The two lot-split methods run an ancestry
 * procedure for a lot and add the affected split lots inside one transaction. They pick the
 * `_TEST` procedure and the `WO_RECORD_MJ` table when GlobalVars.DBConnection is TEST or QUALITY,
 * and the production names otherwise. InsertLot, InsertChildLot_NotInTheMRB and IsLotSentToSPN
 * take an optional transaction so they can run inside a caller's transaction on the same
 * connection.
 */
using Dapper;
using Fab2ApprovalSystem.Misc;
using Fab2ApprovalSystem.Models;
using Fab2ApprovalSystem.ViewModels;
using DocumentTypeEnum = Fab2ApprovalSystem.Misc.GlobalVars.DocumentType;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Transactions;
using System.Xml.Linq;

namespace Fab2ApprovalSystem.DMO
{
    public class MRB_DMO
    {
        /// <summary>
        /// One connection is shared by every method on this instance. Dapper opens and closes it
        /// around each call when it is closed; methods that call Open themselves close it again
        /// when they are done.
        /// </summary>
        IDbConnection db = new SqlConnection(ConfigurationManager.ConnectionStrings["FabApprovalConnection"].ConnectionString);
        /// <summary>
        /// SubmitDocument uses this to build the sub-role clause it passes to the approval
        /// procedure.
        /// </summary>
        WorkflowDMO wfDMO = new WorkflowDMO();


        #region MRB Methods
        /// <summary>
        /// The MRB number goes in as an InputOutput parameter, and the value the procedure writes
        /// back is copied onto the same object, which is then returned. Only OriginatorID is sent
        /// with it, so every other header field has to be saved later through UpdateMRB.
        /// </summary>
        internal MRB InsertMRB(MRB mrb)
        {
            var dbArgs = new DynamicParameters();

            // Dapper reads an InputOutput parameter back only after Execute, so the number is
            // fetched with Get after the call.
            dbArgs.Add("@MRBNumber", mrb.MRBNumber, DbType.Int32, ParameterDirection.InputOutput);
            dbArgs.Add("@OriginatorID", mrb.OriginatorID);
            db.Execute("MRBInsertItem", dbArgs, commandType: CommandType.StoredProcedure);
            mrb.MRBNumber = dbArgs.Get<int>("@MRBNumber");

            return mrb;
        }

        internal void UpdateMRB(MRB mrb)
        {
            var dbArgs = new DynamicParameters();
            // The connection is opened inside the scope so that it enlists in the ambient
            // transaction. The header update and all the link deletes and inserts then commit or
            // roll back together.
            using (TransactionScope transactionScope = new TransactionScope())
            {
                db.Open();
                // Every value in the header is sent each time, so a null property is written as a
                // null column rather than left unchanged.
                dbArgs.Add("@MRBNumber", mrb.MRBNumber);
                dbArgs.Add("@Title", mrb.Title);
                dbArgs.Add("@MRBRaisedAreaID", mrb.MRBRaisedAreaID);
                dbArgs.Add("@Owner", mrb.Owner);
                dbArgs.Add("@Tool", mrb.Tool);
                dbArgs.Add("@ToolCSV", mrb.ToolCSV);
                dbArgs.Add("@NumberOfLotsAffected", mrb.NumberOfLotsAffected);
                dbArgs.Add("@Process", mrb.Process);
                dbArgs.Add("@CANo", mrb.CANo);
                dbArgs.Add("@NumberOfWafersAffected", mrb.NumberOfWafersAffected);
                dbArgs.Add("@NumberOfDiesAffected", mrb.NumberOfDiesAffected);
                dbArgs.Add("@IssueDescription", mrb.IssueDescription);
                dbArgs.Add("@Notes", mrb.Notes);
                dbArgs.Add("@IssueDetectedDate", mrb.IssueDetectedDate);
                dbArgs.Add("@IssueStartDate", mrb.IssueStartDate);
                dbArgs.Add("@IssueEndDate", mrb.IssueEndDate);
                dbArgs.Add("@OwnerApprover", mrb.OwnerApprover);
                dbArgs.Add("@PEApprover", mrb.PEApprover);
                dbArgs.Add("@MFGEngineeringAppover", mrb.MfgEngineeringAppover);
                dbArgs.Add("@OtherApprovers", mrb.OtherApprovers);
                dbArgs.Add("@YEApprover", mrb.YEApprover);
                dbArgs.Add("@QualityApprovers", mrb.QualityApprovers);
                dbArgs.Add("@DetailsFolder", mrb.DetailsFolder);
                dbArgs.Add("@CustomerImpacted", mrb.CustomerImpacted);
                db.Execute("MRBUpdateItem", dbArgs, commandType: CommandType.StoredProcedure);

                // A null list leaves the stored links untouched. An empty list deletes every link
                // and inserts none. Any other list replaces the stored set, so ModuleIDs [3, 7]
                // runs one delete and then two inserts.
                List<int> moduleIDs = mrb.ModuleIDs;
                if (moduleIDs != null)
                {
                    // A new DynamicParameters object is built for each call so that parameters
                    // from the previous procedure are not sent again.
                    dbArgs = new DynamicParameters();
                    dbArgs.Add("@MRBNumber", mrb.MRBNumber);
                    db.Execute("MRBDeleteModulesByMRB", dbArgs, commandType: CommandType.StoredProcedure);
                    foreach (int moduleID in moduleIDs)
                    {
                        dbArgs = new DynamicParameters();
                        dbArgs.Add("@MRBNumber", mrb.MRBNumber);
                        dbArgs.Add("@ModuleID", moduleID);
                        db.Execute("MRBInsertModulesByMRB", dbArgs, commandType: CommandType.StoredProcedure);
                    }
                }

                // Part groups follow the same rule: null keeps them, an empty list clears them,
                // and anything else replaces them.
                List<int> partGroupIDs = mrb.PartGroupIDs;
                if (partGroupIDs != null)
                {
                    dbArgs = new DynamicParameters();
                    dbArgs.Add("@MRBNumber", mrb.MRBNumber);
                    db.Execute("MRBDeletePartGroupsAffected", dbArgs, commandType: CommandType.StoredProcedure);
                    foreach (int partGroupID in partGroupIDs)
                    {
                        dbArgs = new DynamicParameters();
                        dbArgs.Add("@MRBNumber", mrb.MRBNumber);
                        dbArgs.Add("@PartGroupID", partGroupID);
                        db.Execute("MRBInsertPartGroupsAffected", dbArgs, commandType: CommandType.StoredProcedure);
                    }
                }

                // Risk assessments follow the same null, empty or replace rule as modules and part
                // groups.
                List<int> riskAssessmentIDs = mrb.RiskAssessmentIDs;
                if (riskAssessmentIDs != null)
                {
                    dbArgs = new DynamicParameters();
                    dbArgs.Add("@MRBNumber", mrb.MRBNumber);
                    db.Execute("MRBDeleteRiskAssessmentsByMRB", dbArgs, commandType: CommandType.StoredProcedure);
                    foreach (int riskAssessmentID in riskAssessmentIDs)
                    {
                        dbArgs = new DynamicParameters();
                        dbArgs.Add("@MRBNumber", mrb.MRBNumber);
                        dbArgs.Add("@RiskAssessmentID", riskAssessmentID);
                        db.Execute("MRBInsertRiskAssessmentsByMRB", dbArgs, commandType: CommandType.StoredProcedure);
                    }
                }


                // If an exception skips Complete, disposing the scope rolls back the header update
                // and every link change made above.
                transactionScope.Complete();
            } //end of usings
            db.Close();

        }

        /// <summary>
        /// isITAR starts at 2 and is sent as InputOutput, so the caller sees 2 only if the
        /// procedure leaves it unchanged. The result sets are read in a fixed order: the MRB row,
        /// then part group, module, disposition and risk-assessment IDs. That order must match the
        /// procedure. When no MRB row comes back, the ID sets are still read but thrown away, and
        /// null is returned.
        /// </summary>
        internal MRB GetMRBItem(int mrbNumber, out int isITAR, int userID)
        {
            isITAR = 2;
            MRB mrb;
            var dbArgs = new DynamicParameters();
            dbArgs.Add("@MRBNumber", mrbNumber);
            dbArgs.Add("@UserID", userID);
            dbArgs.Add("@IsITAR", isITAR, DbType.Int32, ParameterDirection.InputOutput);

            using (var multi = db.QueryMultiple("MRBGetItem", dbArgs, commandType: CommandType.StoredProcedure))
            {
                mrb = multi.Read<MRB>().SingleOrDefault();
                List<int> partGroupIDs = multi.Read<int>().ToList();
                // The IDs are added to the lists the MRB object already holds, so the object must
                // arrive with those lists non-null.
                if (mrb != null && partGroupIDs != null)
                    mrb.PartGroupIDs.AddRange(partGroupIDs);
                List<int> moduleIDs = multi.Read<int>().ToList();
                if (mrb != null && moduleIDs != null)
                    mrb.ModuleIDs.AddRange(moduleIDs);
                List<int> dispositionIDs = multi.Read<int>().ToList();
                if (mrb != null && dispositionIDs != null)
                    mrb.DispositionIDs.AddRange(dispositionIDs);
                List<int> riskAssessmentIDs = multi.Read<int>().ToList();
                if (mrb != null && riskAssessmentIDs != null)
                    mrb.RiskAssessmentIDs.AddRange(riskAssessmentIDs);
                // SQL Server returns output values after the result rows, so the flag is read only
                // once every result set has been consumed.
                isITAR = dbArgs.Get<int>("@IsITAR");
            }
            return mrb;
        }

        /// <summary>
        /// Returns every row the procedure gives, in the order the procedure gives them; there is
        /// no filter or parameter.
        /// </summary>
        internal List<Module> GetModules()
        {
            return db.Query<Module>("MRBGetModules", commandType: CommandType.StoredProcedure).ToList<Module>();
        }

        internal List<PartGroup> GetPartGroups()
        {
            return db.Query<PartGroup>("MRBGetPartGroups", commandType: CommandType.StoredProcedure).ToList<PartGroup>();
        }

        internal List<RiskAssessment> GetRiskAssessments()
        {
            return db.Query<RiskAssessment>("MRBGetRiskAssessments", commandType: CommandType.StoredProcedure).ToList<RiskAssessment>();
        }
        #endregion

        #region Dispositions & ContainmentActions Methods
        /// <summary>
        /// The new disposition ID comes back through the InputOutput parameter and is written onto
        /// the model. A disposition with no CloseToQDBOption sends 0 as the option ID.
        /// </summary>
        internal void InsertDisposition(Disposition model)
        {
            var dbArgs = new DynamicParameters();
            dbArgs.Add("@DispositionID", model.DispositionID, DbType.Int32, ParameterDirection.InputOutput);
            dbArgs.Add("@MRBNumber", model.MRBNumber);
            dbArgs.Add("@DispositionType", model.DispositionType);
            dbArgs.Add("@DispositionName", model.DispositionName);
            dbArgs.Add("@DispositionNotes", model.DispositionNotes);
            dbArgs.Add("@CloseToQDBOptionID", model.CloseToQDBOption == null ? 0 : model.CloseToQDBOption.CloseToQDBOptionID);
            db.Execute("MRBInsertDispositionBYMRB", dbArgs, commandType: CommandType.StoredProcedure);
            int dispositionID = dbArgs.Get<int>("@DispositionID");
            model.DispositionID = dispositionID;
        }

        /// <summary>
        /// Dapper splits each row at the CloseToQDBOptionID column. Columns before it fill the
        /// Disposition, and columns from it on fill the option object, which is attached to the
        /// disposition. The list is sorted by DispositionType in memory after the query runs.
        /// </summary>
        internal IEnumerable<Disposition> GetDispositions(int mrbNumber)
        {
            db.Open();
            List<Disposition> dispositions = db.Query<Disposition, CloseToQDBOptionViewModel, Disposition>(
              "MRBGetDispositionsByMRB",
                (dispo, closeToQDBOption) =>
                {
                    dispo.CloseToQDBOption = closeToQDBOption;
                    return dispo;
                },
                new
                {
                    MRBNumber = mrbNumber
                },
                splitOn: "CloseToQDBOptionID",
                commandType: CommandType.StoredProcedure
                ).OrderBy(d => d.DispositionType).ToList();
            db.Close();
            return dispositions;
        }

        /// <summary>
        /// The row is found by DispositionID alone, and the MRB number is not sent. Unlike the
        /// insert, there is no 0 fallback, so CloseToQDBOption must be set.
        /// </summary>
        internal void UpdateDisposition(Disposition model)
        {
            var dbArgs = new DynamicParameters();
            dbArgs.Add("@DispositionID", model.DispositionID);
            dbArgs.Add("@DispositionType", model.DispositionType);
            dbArgs.Add("@DispositionName", model.DispositionName);
            dbArgs.Add("@DispositionNotes", model.DispositionNotes);
            dbArgs.Add("@CloseToQDBOptionID", model.CloseToQDBOption.CloseToQDBOptionID);
            db.Execute("MRBUpdateDispositionByMRB", dbArgs, commandType: CommandType.StoredProcedure);
        }

        /// <summary>
        /// A null dispoType is passed as a database null.
        /// </summary>
        internal void UpdateLotDispoType(int mrbNumber, string lotNumber, char? dispoType)
        {
            var dbArgs = new DynamicParameters();
            dbArgs.Add("@MRBNumber", mrbNumber);
            dbArgs.Add("@LotNumber", lotNumber);
            dbArgs.Add("@DispoType", dispoType);
            db.Execute("MRBUpdateLotDispoType", dbArgs, commandType: CommandType.StoredProcedure);
        }

        internal void DeleteDisposition(Disposition model)
        {
            var dbArgs = new DynamicParameters();
            dbArgs.Add("@DispositionID", model.DispositionID);
            db.Execute("MRBDeleteDisposition", dbArgs, commandType: CommandType.StoredProcedure);
        }

        /// <summary>
        /// Sends only the MRB number and the type string; which lots change is decided by the
        /// procedure.
        /// </summary>
        internal void SetDispositionTypeForAllLots(int mrbNumber, string dispoType)
        {
            db.Execute("MRBSetDispositionTypeForAllLots", new { MRBNumber = mrbNumber, DispoType = dispoType }, commandType: CommandType.StoredProcedure);
        }
        #endregion


        #region MRBLots Method Region
        internal IEnumerable<Lot> GetMRBLots(int mrbNumber)
        {
            var dbArgs = new DynamicParameters();
            dbArgs.Add("@MRBNumber", mrbNumber);
            return db.Query<Lot>("MRBGetLots", dbArgs, commandType: CommandType.StoredProcedure).ToList<Lot>();
        }

        /// <summary>
        /// Reads every column of the hold-flag report view for one MRB, sorted by lot number; the
        /// result is empty when the MRB has no rows there.
        /// </summary>
        internal IEnumerable<MRBHoldFlagReport> GetMRBHoldFlagReport(int mrbNumber)
        {
            string sql = "SELECT * FROM MRBHoldFlagReport " +
                         " WHERE MRBNumber = @MRBNumber ORDER BY LotNo";

            return db.Query<MRBHoldFlagReport>(sql, new { MRBNumber = mrbNumber }).ToList();
        }

        /// <summary>
        /// Reads the rows queued for SPN for one MRB, sorted by lot number.
        /// </summary>
        internal IEnumerable<MRBLotsTobeSentToSPN> GetMRHoldFlagSentHistory(int mrbNumber)
        {
            string sql = "SELECT * FROM MRBLotsToBeSentToSPN " +
                         " WHERE MRBNumber = @MRBNumber ORDER BY LotNumber";

            return db.Query<MRBLotsTobeSentToSPN>(sql, new { MRBNumber = mrbNumber }).ToList();

        }

        internal IEnumerable<string> GetTools()
        {
            // A constant 'NA' row is joined by UNION with trimmed, distinct tool IDs from a table
            // on another server. ORDER BY 2 sorts on the second column, so 'NA' is placed by its
            // '1' and not by its own text. Only the first column is mapped to the returned
            // strings.
            return this.db.Query<string>("SELECT 'NA', '1' UNION SELECT DISTINCT LTRIM(RTRIM(ToolID)),LTRIM(RTRIM(ToolID)) FROM [toolserver.example].[SPNPDB].[dbo].[tblToolGroups2] ORDER BY 2").ToList();
        }

        /// <summary>
        /// First throws when the MRB number has no row. Both null dates are turned into exceptions
        /// here, so callers always receive an MRB with a start date and an end date. Only the
        /// number, ToolCSV and the two dates are set on the returned object.
        /// </summary>
        internal MRB GetToolIssueStartEndDateData(int mrbNumber, IDbTransaction dbTrans = null)
        {
            dynamic qry = this.db.Query("SELECT ToolCSV, IssueStartDate, IssueEndDate FROM MRB WHERE MRBNumber = @mrbNo",
                                        new { mrbNo = mrbNumber }).First();

            string[] tools = ((string)qry.ToolCSV).Split(',');
            DateTime? issueStartDate = (DateTime?)qry.IssueStartDate;
            DateTime? issueEndDate = (DateTime?)qry.IssueEndDate;
            if (issueStartDate == null) throw new Exception("MRB Issue Start Date cannot be blank");
            if (issueEndDate == null) throw new Exception("MRB Issue End Date cannot be blank");

            var mrb = new MRB
            {
                MRBNumber = mrbNumber,
                ToolCSV = qry.ToolCSV,
                IssueStartDate = qry.IssueStartDate,
                IssueEndDate = qry.IssueEndDate,
            };
            return mrb;
        }

        /// <summary>
        /// The procedure is given only the MRB number; which time it stores is up to the procedure.
        /// </summary>
        internal void UpdateLastLotSplitAnalysisTime(int mrbNumber)
        {
            var dbArgs = new DynamicParameters();
            dbArgs.Add("@MRBNumber", mrbNumber);
            db.Execute("MRBUpdateLastLotSplitAnalysisTime", dbArgs, commandType: CommandType.StoredProcedure);
        }

        /// <summary>
        /// First finds the incident lot's earliest OutTime at any of the listed tools where its
        /// in-time or out-time falls inside the issue window. With no such pass it returns false
        /// and writes nothing. That time is the cut-off for the ancestry procedure. Both dates must
        /// have values, because .Value is read unconditionally.
        /// </summary>
        internal bool InsertLotSplitsAffectedByIncident(int mrbNumber, string incidentLotNo, string toolCSV, DateTime? issueStartDate, DateTime? issueEndDate)
        {
            // One timestamp is captured for the whole run, so every MRBLot row stamped below gets
            // the same LotSplitAnalysisTime.
            DateTime analysisTime = DateTime.Now;

            DateTime? incidentLotOutDate = null;
            // Dapper expands the array into the IN list, so "T1,T2" becomes two parameters. Spaces
            // after the commas are kept as part of the tool names.
            string[] tools = toolCSV.Split(',');
            if (GlobalVars.DBConnection.ToUpper() == "TEST" || GlobalVars.DBConnection.ToUpper() == "QUALITY")
            {
                incidentLotOutDate = this.db.Query<DateTime?>("SELECT MIN(OutTime) FROM WO_RECORD_MJ WHERE WO_LOT_NO = @LotNo AND WO_STATION_ID IN @Tools AND (InTime BETWEEN @StartDate AND @EndDate OR OutTime BETWEEN @StartDate AND @EndDate)",
                  new { LotNo = incidentLotNo, Tools = tools, StartDate = issueStartDate.Value, EndDate = issueEndDate.Value }).FirstOrDefault();
                if (!incidentLotOutDate.HasValue) return false;
            }
            else
            {
                incidentLotOutDate = this.db.Query<DateTime?>("SELECT MIN(OutTime) FROM vFAB2SPN_WO_RECORD WHERE WO_LOT_NO = @LotNo AND WO_STATION_ID IN @Tools AND (InTime BETWEEN @StartDate AND @EndDate OR OutTime BETWEEN @StartDate AND @EndDate)",
                new { LotNo = incidentLotNo, Tools = tools, StartDate = issueStartDate.Value, EndDate = issueEndDate.Value }).FirstOrDefault();
                if (!incidentLotOutDate.HasValue) return false;
            }


            // Builds three sibling XML elements with no root and passes them to the procedure as
            // one string, for example
            // `<IssueStartDate>…</IssueStartDate><IssueEndDate>…</IssueEndDate><ToolCSV>T1,T2</ToolCSV>`,
            // with the dates in XML dateTime form.
            string sourceMrbString = new XElement("IssueStartDate", issueStartDate).ToString() +
              new XElement("IssueEndDate", issueEndDate).ToString() +
              new XElement("ToolCSV", toolCSV).ToString();

            //Get Lot Split Data
            IEnumerable<LotSplitAnalysisResult> lotSplits = null;
            if (GlobalVars.DBConnection.ToUpper() == "TEST" || GlobalVars.DBConnection.ToUpper() == "QUALITY")
            {
                // Both branches pass the same arguments and differ only in the procedure name.
                // Headers is "A" here and "S" in ChildLotsUpdateInSPNWithNewDispoType.
                lotSplits = this.db.Query<LotSplitAnalysisResult>("AnalyzeLotAncestry_TEST",
                  new { LotNumber = incidentLotNo, IncidentLotOutTime = incidentLotOutDate, MRBNumber = mrbNumber, LotLevelToLookFor = 2, SourceMRBString = sourceMrbString, Headers = "A" },
                  commandType: CommandType.StoredProcedure);
            }
            else
            {
                lotSplits = db.Query<LotSplitAnalysisResult>("AnalyzeLotAncestry",
                  new { LotNumber = incidentLotNo, IncidentLotOutTime = incidentLotOutDate, MRBNumber = mrbNumber, LotLevelToLookFor = 2, SourceMRBString = sourceMrbString, Headers = "A" },
                  commandType: CommandType.StoredProcedure);
            }
            // Every insert and update for this run shares the transaction, so a failure on one
            // split leaves the review's lots as they were before the run. BeginTransaction needs
            // an open connection, and Dapper closed it after the queries above.
            if (this.db.State == ConnectionState.Closed) this.db.Open();
            using (IDbTransaction dbTrans = db.BeginTransaction())
            {
                try
                {
                    foreach (var lotSplitResult in lotSplits)
                    {
                        // A split row is skipped when IsAffected is null or false, or when the lot
                        // is already in MRBLot for this MRB. The count runs inside the
                        // transaction, so a lot that appears twice in the results is inserted only
                        // once.
                        if (!lotSplitResult.IsAffected.HasValue) continue;
                        if (!lotSplitResult.IsAffected.Value) continue;
                        if (db.Query<int>("SELECT COUNT(*) FROM MRBLot WHERE LotNumber = @LotNo AND MRBNumber = @MRBNumber", new { LotNo = lotSplitResult.LotNo, MRBNumber = mrbNumber }, dbTrans).Single() != 0) continue;

                        var newlot = new Lot
                        {
                            MRBNumber = mrbNumber,
                            LotNumber = lotSplitResult.LotNo,
                            SourceLot = lotSplitResult.ParentLotNo,
                            SourceAction = lotSplitResult.ActionType,
                            SourceActionTime = lotSplitResult.ActionTime
                        };

                        // The status test below uses whatever Status this lookup leaves on the
                        // lot. A status of "Z", with trailing spaces trimmed and in either case,
                        // keeps the lot out of the MRB.
                        MiscDMO.GetLotInformation(newlot);
                        if (string.Equals(newlot.Status?.TrimEnd(), "Z", StringComparison.OrdinalIgnoreCase)) continue;
                        bool existed;
                        // getLotInfo is false because the lookup has just been done. The insert
                        // joins the open transaction so it commits or rolls back with the rest of
                        // the run.
                        InsertLot(newlot, false, out existed, dbTrans);

                        // Writes the analysis time and the source lot, action and time onto the
                        // new row, whatever MRBInsertLot stored for them.
                        this.db.Execute("UPDATE MRBLot SET LotSplitAnalysisTime = @AnalysisTime, " +
                                        "  SourceLot = @SourceLot, SourceAction = @SourceAction, SourceActionTime = @SourceActionTime " +
                            "WHERE LotNumber = @LotNo AND MRBNumber = @MRBNumber", new
                            {
                                LotNo = lotSplitResult.LotNo,
                                MRBNumber = mrbNumber,
                                AnalysisTime = analysisTime,
                                SourceLot = lotSplitResult.ParentLotNo,
                                SourceAction = lotSplitResult.ActionType,
                                SourceActionTime = lotSplitResult.ActionTime
                            }, dbTrans);
                    }
                    // Stamps the incident lot itself with the same run time. If the incident lot
                    // is not in MRBLot, this updates no rows.
                    this.db.Execute("UPDATE MRBLot SET LotSplitAnalysisTime = @AnalysisTime WHERE LotNumber = @LotNo AND MRBNumber = @MRBNumber",
                      new { AnalysisTime = analysisTime, LotNo = incidentLotNo, MRBNumber = mrbNumber }, dbTrans);
                    // Copies SourceLot into ParentLotNumber for every queued SPN row of this MRB
                    // that has a matching MRBLot row, not only for the lots added in this run.
                    this.db.Execute("UPDATE MS SET ParentLotNumber = M.SourceLot " +
                      "FROM MRBLotsToBeSentToSPN MS INNER JOIN MRBLot M ON MS.MRBNumber = M.MRBNumber AND MS.LotNumber = M.LotNumber WHERE MS.MRBNumber = @MRBNumber",
                      new { MRBNumber = mrbNumber }, dbTrans);

                    dbTrans.Commit();
                    // Returns true once the commit succeeds, even when no split lot was added.
                    return true;
                }
                catch
                {
                    dbTrans.Rollback();
                    throw;
                }
                finally
                {
                    db.Close();
                }
            }
        }

        /// <summary>
        /// The procedure reports through a Boolean output parameter. The transaction argument lets
        /// the check see rows written earlier in a caller's open transaction.
        /// </summary>
        internal bool IsLotSentToSPN(string lotNumber, int mrbNumber, IDbTransaction dbTrans)
        {
            var dbArgs = new DynamicParameters();
            dbArgs.Add("@LotNumber", lotNumber);
            dbArgs.Add("@MRBNumber", mrbNumber);
            dbArgs.Add("@LotSentToSPN", dbType: DbType.Boolean, direction: ParameterDirection.Output);
            this.db.Execute("MRBIsLotSentToSPN", dbArgs, dbTrans, commandType: CommandType.StoredProcedure);
            return dbArgs.Get<bool>("@LotSentToSPN");
        }

        /// <summary>
        /// Only four columns are mapped, so every other Lot field keeps its default. These four
        /// include the DispoType and IsDirty that ChildLotsUpdateInSPNWithNewDispoType reads from
        /// its parent lot.
        /// </summary>
        internal IEnumerable<Lot> GetLotsToFindNewChildLots(int mrbNumber)
        {
            return db.Query<Lot>("SELECT MRBNumber, LotNumber, DispoType, IsDirty FROM MRBLotsToBeSentToSPN " +
                                 "WHERE MRBNumber = @MRBNumber ORDER BY LotNumber", new { MRBNumber = mrbNumber });
        }

        /// <summary>
        /// The lot's InsertDateTimeStamp in MRBLot is used as the cut-off time. If there is no row,
        /// or the stamp is null, the method returns false. The source string is built from the
        /// MRB's dates and ToolCSV, so those must be loaded, as GetToolIssueStartEndDateData does.
        /// Affected child lots are queued for SPN with the parent's disposition type and dirty
        /// flag, but are not added to MRBLot.
        /// </summary>
        internal bool ChildLotsUpdateInSPNWithNewDispoType(Lot parentLot, MRB mrb)
        {
            DateTime analysisTime = DateTime.Now;

            var lotOutDate = this.db.Query<DateTime?>("SELECT InsertDateTimeStamp FROM MRBLot WHERE MRBNumber = @MRBNumber AND LotNumber = @LotNumber",
                                                      new { MRBNumber = parentLot.MRBNumber, LotNumber = parentLot.LotNumber }).FirstOrDefault();
            if (!lotOutDate.HasValue) return false;

            string sourceMrbString = new XElement("IssueStartDate", mrb.IssueStartDate).ToString() +
               new XElement("IssueEndDate", mrb.IssueEndDate).ToString() +
               new XElement("ToolCSV", mrb.ToolCSV).ToString();

            //Get Lot Split Data
            List<LotSplitAnalysisResult> lotSplits = null;
            if (GlobalVars.DBConnection.ToUpper() == "TEST" || GlobalVars.DBConnection.ToUpper() == "QUALITY")
            {
                lotSplits = this.db.Query<LotSplitAnalysisResult>("AnalyzeLotAncestry_TEST",
                  new { LotNumber = parentLot.LotNumber, IncidentLotOutTime = lotOutDate, MRBNumber = parentLot.MRBNumber, LotLevelToLookFor = 2, SourceMRBString = sourceMrbString, Headers = "S" },
                  commandType: CommandType.StoredProcedure).ToList();
            }
            else
            {
                lotSplits = this.db.Query<LotSplitAnalysisResult>("AnalyzeLotAncestry",
                  new { LotNumber = parentLot.LotNumber, IncidentLotOutTime = lotOutDate, MRBNumber = parentLot.MRBNumber, LotLevelToLookFor = 2, SourceMRBString = sourceMrbString, Headers = "S" },
                  commandType: CommandType.StoredProcedure).ToList();
            }

            if (this.db.State == ConnectionState.Closed) this.db.Open();
            // The transaction is begun only after the connection is confirmed open. The finally
            // block disposes it and closes the connection on both success and failure.
            IDbTransaction dbTrans = db.BeginTransaction();
            var hltMRBFlagged = lotSplits.Where(r => r.IsAffected == true).ToList();
            try
            {
                foreach (var lotSplitResult in hltMRBFlagged)
                {
                    if (!lotSplitResult.IsAffected.HasValue) continue;
                    if (!lotSplitResult.IsAffected.Value) continue;
                    // A child lot is skipped if it is already in MRBLot for this MRB.
                    if (this.db.Query<int>("SELECT COUNT(*) FROM MRBLot WHERE LotNumber = @LotNo AND MRBNumber = @MRBNumber", new { LotNo = lotSplitResult.LotNo, MRBNumber = parentLot.MRBNumber }, dbTrans).Single() != 0) continue;
                    // A child lot is also skipped if it is already queued for SPN with the flag
                    // 'R' for this MRB.
                    if (this.db.Query<int>("SELECT COUNT(*) FROM MRBLotsToBeSentToSPN WHERE LotNumber = @LotNo AND MRBNumber = @MRBNumber AND AddRemoveChangeMRBFlag = @AddRemoveChangeMRBFlag",
                      new { LotNo = lotSplitResult.LotNo, MRBNumber = parentLot.MRBNumber, AddRemoveChangeMRBFlag = 'R' }, dbTrans).Single() != 0) continue;
                    // An empty parent number is replaced by the lot's own number, so a row with
                    // LotNo "A1" and ParentLotNo "" is queued with "A1" as its parent. A null
                    // parent number is left as it is.
                    lotSplitResult.ParentLotNo = lotSplitResult.ParentLotNo == "" ? lotSplitResult.LotNo : lotSplitResult.ParentLotNo;

                    Lot newlot = new Lot
                    {
                        MRBNumber = parentLot.MRBNumber,
                        LotNumber = lotSplitResult.LotNo,
                        SourceLot = lotSplitResult.ParentLotNo,
                        SourceAction = lotSplitResult.ActionType,
                        SourceActionTime = lotSplitResult.ActionTime
                    };

                    // The Lot built here is used only for the status lookup and the "Z" check; it
                    // is never inserted.
                    MiscDMO.GetLotInformation(newlot);
                    if (string.Equals(newlot.Status?.TrimEnd(), "Z", StringComparison.OrdinalIgnoreCase)) continue;

                    // The child inherits the parent lot's DispoType and IsDirty, and the insert
                    // joins the open transaction.
                    InsertChildLot_NotInTheMRB(lotSplitResult.ParentLotNo, lotSplitResult.LotNo, parentLot.MRBNumber, parentLot.DispoType, parentLot.IsDirty, dbTrans);
                }
                dbTrans.Commit();
                return true;
            }
            catch
            {
                dbTrans.Rollback();
                throw;
            }
            finally
            {
                dbTrans.Dispose();
                db.Close();
            }
        }

        /// <summary>
        /// With no transaction passed, the procedure runs on its own outside any transaction.
        /// </summary>
        internal void InsertChildLot_NotInTheMRB(string parentLotNumber, string lotNumber, int mrbNumber, char? dispoType, bool parentIsDirty, IDbTransaction dbTransaction = null)
        {
            var dbArgs = new DynamicParameters();
            dbArgs.Add("@LotNumber", lotNumber);
            dbArgs.Add("@MRBNumber", mrbNumber);
            dbArgs.Add("@DispoType", dispoType);
            dbArgs.Add("@ParentIsDirty", parentIsDirty);
            dbArgs.Add("@ParentLotNumber", parentLotNumber);
            db.Execute("MRBInsertChildLot_NotInTheMRB", dbArgs, dbTransaction, commandType: CommandType.StoredProcedure);
        }

        /// <summary>
        /// Any text from the first '/' onward is removed, so "ABC123/01" is looked up as "ABC123",
        /// and a lot number with no slash is used as given. The check is across all MRBs, and the
        /// result is true when the count is above zero.
        /// </summary>
        internal bool DoesMRBLotExist(string lotNumber)
        {
            var dbArgs = new DynamicParameters();
            string normalizedLotNumber;
            if (lotNumber.IndexOf('/') >= 0)
                normalizedLotNumber = lotNumber.Substring(0, lotNumber.IndexOf('/'));
            else
                normalizedLotNumber = lotNumber;
            dbArgs.Add("@LotNumber", normalizedLotNumber);
            dbArgs.Add("@MRBLotCount", dbType: DbType.Int32, direction: ParameterDirection.Output);
            db.Execute("MRBLotExists", dbArgs, commandType: CommandType.StoredProcedure);
            return dbArgs.Get<int>("@MRBLotCount") > 0;
        }

        /// <summary>
        /// When getLotInfo is true, the lookup may overwrite DispoType. A non-null value that the
        /// caller set beforehand is put back, so an explicit disposition wins, and a null lets the
        /// looked-up value stand. The new or existing LotID comes back through the InputOutput
        /// parameter. Whether an existing row was updated comes back through ExistingRowUpdated.
        /// </summary>
        internal int InsertLot(Lot lot, bool getLotInfo, out bool existingRowUpdated, IDbTransaction dbTransaction = null)
        {
            if (getLotInfo)
            {
                char? saveDispiType = lot.DispoType;
                MiscDMO.GetLotInformation(lot);
                if (saveDispiType != null)
                    lot.DispoType = saveDispiType;
            }
            var dbArgs = new DynamicParameters();

            dbArgs.Add("@LotID", lot.LotID, DbType.Int32, ParameterDirection.InputOutput);
            dbArgs.Add("@LotNumber", lot.LotNumber);
            dbArgs.Add("@Status", lot.Status);
            dbArgs.Add("@DispoType", lot.DispoType);
            dbArgs.Add("@DieLotNumber", lot.DieLotNumber);
            dbArgs.Add("@MRBNumber", lot.MRBNumber);
            dbArgs.Add("@Description", lot.Description);
            dbArgs.Add("@NewPartNo", lot.NewPartNo);
            dbArgs.Add("@WipPartNo", lot.WipPartNo);
            dbArgs.Add("@DiePartNo", lot.DiePartNo);
            dbArgs.Add("@ProductFamily", lot.ProductFamily);
            dbArgs.Add("@Gen", lot.Gen);
            dbArgs.Add("@Channel", lot.Channel);
            dbArgs.Add("@Hexsize", lot.Hexsize);
            dbArgs.Add("@Voltage", lot.Voltage);
            dbArgs.Add("@WaferCount", lot.WaferCount);
            dbArgs.Add("@DieCount", lot.DieCount);
            dbArgs.Add("@Location", lot.Location);
            dbArgs.Add("@TotalCost", lot.TotalCost);
            dbArgs.Add("@QualityCode", lot.QualityCode);
            dbArgs.Add("@ExistingRowUpdated", dbType: DbType.Boolean, direction: ParameterDirection.Output);

            db.Execute("MRBInsertLot", dbArgs, dbTransaction, commandType: CommandType.StoredProcedure);
            int lotID = dbArgs.Get<int>("@LotID");
            existingRowUpdated = dbArgs.Get<bool>("@ExistingRowUpdated");
            return lotID;
        }

        internal void UpdateMRBLot(Lot lot)
        {
            db.Open();
            IDbTransaction dbTrans = db.BeginTransaction();
            try
            {
                var dbArgs = new DynamicParameters();
                dbArgs.Add("@LotID", lot.LotID);
                dbArgs.Add("@LotNumber", lot.LotNumber);
                dbArgs.Add("@DieLotNumber", lot.DieLotNumber);
                dbArgs.Add("@DispoType", lot.DispoType);
                dbArgs.Add("@IssueID", lot.MRBNumber);
                dbArgs.Add("@Description", lot.Description);
                dbArgs.Add("@NewPartNo", lot.NewPartNo);
                dbArgs.Add("@WipPartNo", lot.WipPartNo);
                dbArgs.Add("@DiePartNo", lot.DiePartNo);
                dbArgs.Add("@ProductFamily", lot.ProductFamily);
                dbArgs.Add("@Gen", lot.Gen);
                dbArgs.Add("@Channel", lot.Channel);
                dbArgs.Add("@Hexsize", lot.Hexsize);
                dbArgs.Add("@Voltage", lot.Voltage);
                dbArgs.Add("@WaferCount", lot.WaferCount);
                dbArgs.Add("@DieCount", lot.DieCount);
                dbArgs.Add("@Location", lot.Location);
                dbArgs.Add("@TotalCost", lot.TotalCost);
                db.Execute("MRBUpdateLot", dbArgs, dbTrans, commandType: CommandType.StoredProcedure);
                dbTrans.Commit();
            }
            catch
            {
                dbTrans.Rollback();
                throw;
            }
            finally
            {
                dbTrans.Dispose();
                db.Close();
            }
        }

        /// <summary>
        /// Deletes by LotID alone; the MRB number is not checked here.
        /// </summary>
        internal void DeleteMRBLot(int lotID)
        {
            var dbArgs = new DynamicParameters();
            dbArgs.Add("@LotID", lotID);
            db.Execute("MRBDeleteLot", dbArgs, commandType: CommandType.StoredProcedure);
        }

        /// <summary>
        /// Passes only the MRB number; what the procedure removes for it is up to the procedure.
        /// </summary>
        internal void DeleteAllMRBLot(int mrbNumber)
        {
            var dbArgs = new DynamicParameters();
            dbArgs.Add("@MRBNumber", mrbNumber);
            db.Execute("MRBDeleteAllLots", dbArgs, commandType: CommandType.StoredProcedure);
        }

        /// <summary>
        /// Deletion of the MRB and any dependent rows is left entirely to the procedure.
        /// </summary>
        internal void DeleteMRB(int mrbNumber)
        {
            var dbArgs = new DynamicParameters();
            dbArgs.Add("@MRBNumber", mrbNumber);
            db.Execute("MRBDelete", dbArgs, commandType: CommandType.StoredProcedure);
        }


        #endregion


        #region MRBAttachment Methods
        /// <summary>
        /// Style 101 turns UploadDate into mm/dd/yyyy text before mapping. The inner join leaves
        /// out attachments whose UserID has no row in Users.
        /// </summary>
        internal IEnumerable<MRBAttachment> GetMRBAttachments(int mrbNumber)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("SELECT A.AttachmentID, A.MRBNumber, A.FileName, A.UserID, CONVERT(VARCHAR(10), A.UploadDate, 101) AS UploadDate, ");
            sb.Append("U.FirstName + ' ' + U.LastName AS FullName, A.Path  ");
            sb.Append("FROM MRBAttachment A INNER JOIN Users U ON A.UserID  =  U.UserID  ");
            sb.Append("WHERE MRBNumber = @MRBNumber ");
            return db.Query<MRBAttachment>(sb.ToString(), new { MRBNumber = mrbNumber }).ToList();
        }


        /// <summary>
        /// Returns null when the ID has no row, and throws if more than one row matches.
        /// </summary>
        public MRBAttachment GetMRBAttachment(int attachmentID)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("SELECT A.AttachmentID, A.MRBNumber, A.FileName, A.UserID, CONVERT(VARCHAR(10), A.UploadDate, 101) AS UploadDate, ");
            sb.Append("U.FirstName + ' ' + U.LastName AS FullName, A.Path  ");
            sb.Append("FROM MRBAttachment A INNER JOIN Users U ON A.UserID  =  U.UserID  ");
            sb.Append("WHERE A.AttachmentID = @AttachmentID ");
            return db.Query<MRBAttachment>(sb.ToString(), new { AttachmentID = attachmentID }).SingleOrDefault();
        }


        /// <summary>
        /// Removes only the database row; the Path value is not used here.
        /// </summary>
        internal void DeleteMRBAttachment(int attachmentID)
        {
            var dbArgs = new DynamicParameters();
            dbArgs.Add("@AttachmentID", attachmentID);
            db.Execute("MRBDeleteAttachment", dbArgs, commandType: CommandType.StoredProcedure);
        }

        /// <summary>
        /// Upload time and the new ID are not passed in; the procedure supplies whatever it stores
        /// for them.
        /// </summary>
        internal void InsertMRBAttachment(MRBAttachment attach)
        {
            var dbArgs = new DynamicParameters();
            dbArgs.Add("@MRBNumber", attach.MRBNumber);
            dbArgs.Add("@UserID", attach.UserID);
            dbArgs.Add("@FileName", attach.FileName);
            dbArgs.Add("@Path", attach.Path);
            db.Execute("MRBInsertAttachment", dbArgs, commandType: CommandType.StoredProcedure);
        }
        #endregion

        #region Containment Action Methods

        /// <summary>
        /// Returns the procedure's rows for one MRB as a fully read list.
        /// </summary>
        internal IEnumerable<ContainmentActionObj> GetContainmentActions(int mrbNumber)
        {
            var dbArgs = new DynamicParameters();
            dbArgs.Add("@MRBNumber", mrbNumber);
            return db.Query<ContainmentActionObj>("MRBGetContainmentActions", dbArgs, commandType: CommandType.StoredProcedure).ToList<ContainmentActionObj>();
        }

        /// <summary>
        /// The new ID comes back through the InputOutput parameter and is written onto the model,
        /// as in InsertDisposition.
        /// </summary>
        internal void InsertContainmentAction(ContainmentActionObj model)
        {
            var dbArgs = new DynamicParameters();
            dbArgs.Add("@ContainmentActionID", model.ContainmentActionID, DbType.Int32, ParameterDirection.InputOutput);
            dbArgs.Add("@MRBNumber", model.MRBNumber);
            dbArgs.Add("@ContainmentAction", model.ContainmentAction);
            dbArgs.Add("@ResponsibilityOwnerID", model.ResponsibilityOwnerID);
            dbArgs.Add("@ECD", model.ECD);
            dbArgs.Add("@ImplementedDate", model.ImplementedDate);
            db.Execute("MRBInsertContainmentAction", dbArgs, commandType: CommandType.StoredProcedure);
            int containmentActionID = dbArgs.Get<int>("@ContainmentActionID");
            model.ContainmentActionID = containmentActionID;
        }

        /// <summary>
        /// The row is found by ContainmentActionID; the MRB number is not sent, so an action cannot
        /// be moved to another MRB here.
        /// </summary>
        public void UpdateContainmentAction(ContainmentActionObj model)
        {
            var dbArgs = new DynamicParameters();
            dbArgs.Add("@ContainmentActionID", model.ContainmentActionID);
            dbArgs.Add("@ContainmentAction", model.ContainmentAction);
            dbArgs.Add("@ResponsibilityOwnerID", model.ResponsibilityOwnerID);
            dbArgs.Add("@ECD", model.ECD);
            dbArgs.Add("@ImplementedDate", model.ImplementedDate);
            db.Execute("MRBUpdateContainmentAction", dbArgs, commandType: CommandType.StoredProcedure);
        }

        /// <summary>
        /// Only the ID of the model is used.
        /// </summary>
        internal void DeleteContainmentAction(ContainmentActionObj model)
        {
            var dbArgs = new DynamicParameters();
            dbArgs.Add("@ContainmentActionID", model.ContainmentActionID);
            db.Execute("MRBDeleteContainmentAction", dbArgs, commandType: CommandType.StoredProcedure);
        }
        #endregion

        #region Email Notification Methods
        /// <summary>
        /// WorkflowDMO builds the sub-role clause for this MRB, and the clause is passed as text to
        /// the approval procedure. The approver count comes back through an output parameter after
        /// Execute.
        /// </summary>
        internal void SubmitDocument(int mrbNumber, int userID)
        {
            string subRoleItems = wfDMO.GetSubRoleItems(mrbNumber, (int)DocumentTypeEnum.MRB);
            var dbArgs = new DynamicParameters();
            int iAppoverCount = 0;
            dbArgs.Add("@MRBNumber", mrbNumber);
            dbArgs.Add("@UserID", userID);
            dbArgs.Add("@DocumentTypeID", (int)DocumentTypeEnum.MRB);
            dbArgs.Add("@SubRoleCategoriesClause", subRoleItems);
            dbArgs.Add("@AppoverCount", iAppoverCount, DbType.Int32, ParameterDirection.Output);
            db.Execute("MRBSubmitForApproval", dbArgs, commandType: CommandType.StoredProcedure);
            iAppoverCount = dbArgs.Get<int>("@AppoverCount");
         }

        internal void CloseDocument(int mrbNumber)
        {
            // The closed status number is written into the SQL text as a literal, while the MRB
            // number goes in as a parameter. CloseDate comes from the database server's clock.
            db.Execute("UPDATE MRB SET ApprovalStatus = " + (int)GlobalVars.ApprovalOption.Closed + ", CloseDate = GETDATE() WHERE MRBNumber = @MRBNumber", new { MRBNumber = mrbNumber });
        }

        #endregion


        /// <summary>
        /// The three outs are set to zero first so they are assigned on every path. Their real
        /// values are read from the output parameters after the procedure runs.
        /// </summary>
        internal void GetLotWaferDieCount(int mrbNumber, out int lotCount, out int waferCount, out int dieCount)
        {
            lotCount = 0;
            waferCount = 0;
            dieCount = 0;
            var dbArgs = new DynamicParameters();

            dbArgs.Add("@MRBNumber", mrbNumber);
            dbArgs.Add("@LotCount", lotCount, DbType.Int32, ParameterDirection.Output);
            dbArgs.Add("@WaferCount", waferCount, DbType.Int32, ParameterDirection.Output);
            dbArgs.Add("@DieCount", dieCount, DbType.Int32, ParameterDirection.Output);

            db.Execute("MRBGetLotWaferDieCount", dbArgs, commandType: CommandType.StoredProcedure);
            lotCount = dbArgs.Get<int>("@LotCount");
            waferCount = dbArgs.Get<int>("@WaferCount");
            dieCount = dbArgs.Get<int>("@DieCount");
        }

        /// <summary>
        /// Returns the single string column of each row the procedure gives.
        /// </summary>
        internal IEnumerable<string> GetMRBHoldLots(int mrbNumber)
        {
            return db.Query<string>("MRBGetMRBHoldLots", new { MRBNumber = mrbNumber }, commandType: CommandType.StoredProcedure).ToList<string>();
        }
        /// <summary>
        /// Passes only the MRB number; the procedure decides what history it records.
        /// </summary>
        internal void LogHoldFlagSentToSPNHistory(int mrbNumber)
        {
            db.Execute("MRBLogHoldFlagSentToSPNHistory", new { MRBNumber = mrbNumber }, commandType: CommandType.StoredProcedure);
        }

        internal void InsertMRB_QDB_HoldFlag(string guid, string data, string operation)
        {
            var dbArgs = new DynamicParameters();

            // data is split on '~' into lot number, MRB number and an include-child-lots word.
            // "L1~123~Yes" sends lot "L1", MRB "123" as a string, and IncludeChildLots 1. Any
            // third value other than "yes" in any case sends 0. Fewer than three parts throws, and
            // extra parts are ignored.
            string[] values = data.Split('~');

            dbArgs.Add("@GUID", guid);
            dbArgs.Add("@LotNumber", values[0]);
            dbArgs.Add("@MRBNumber", values[1]);
            dbArgs.Add("@IncludeChildLots", (values[2].ToUpper() == "YES") ? 1 : 0);
            dbArgs.Add("@Operation", operation);
            db.Execute("MRBInsertQDB_HoldFlag", dbArgs, commandType: CommandType.StoredProcedure);
        }

        /// <summary>
        /// Returns the strings stored by InsertMRB_QDB_HoldFlag calls that used the same GUID, in
        /// whatever form the procedure produces them.
        /// </summary>
        internal IEnumerable<string> GetMRB_QDB_HoldFlags(string guid)
        {
            return db.Query<string>("MRBGetMRB_QDB_HoldFlags", new { GUID = guid }, commandType: CommandType.StoredProcedure).ToList<string>();
        }

        /// <summary>
        /// Passes the GUID and the success flag; which hold-flag rows are marked is up to the
        /// procedure.
        /// </summary>
        internal void UpdateMRB_QDB_HoldFlag(string guid, bool successResult)
        {
            var dbArgs = new DynamicParameters();
            dbArgs.Add("@GUID", guid);
            dbArgs.Add("@SuccessResult", successResult);
            db.Execute("MRBUpdateQDB_HoldProcessedFlag", dbArgs, commandType: CommandType.StoredProcedure);

        }
        public IEnumerable<CAUserList> GetUserList()
        {
            var dbArgs = new DynamicParameters();

            // The parameter object is empty, so the procedure is called with no arguments.
            return db.Query<CAUserList>("_8DGetUserList", dbArgs, commandType: CommandType.StoredProcedure).ToList();
        }

    }
}
