/*
 * Reads and writes lot traveler data (work requests, their materials, hold steps, attachments,
 * lots, traveler hold steps and their revisions) by calling SQL Server stored procedures and a few
 * inline queries through Dapper on one connection shared by the instance. Each method builds its
 * own DynamicParameters, runs one command and copies output parameters such as new keys, ITAR
 * flags or status codes back into the model or its return value. Several writes read a @Result
 * output and throw when it is -1, which their message ties to the caller no longer holding the
 * record's exclusive lock. Many actions have a Revision twin that calls a separate procedure with
 * the same inputs. UpdateWorkRequest is the one method that groups several commands in a
 * TransactionScope, and SubmitDocument borrows sub-role text from a WorkflowDMO instance.
 */
using Dapper;
using Fab2ApprovalSystem.Models;
using Fab2ApprovalSystem.Utilities;
using Fab2ApprovalSystem.ViewModels;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Transactions;

namespace Fab2ApprovalSystem.DMO
{
    /// <summary>
    /// Holds one connection and one WorkflowDMO per instance; apart from UpdateWorkRequest, which
    /// opens the connection itself for its transaction, each method is a self-contained call that
    /// leaves no state behind.
    /// </summary>
    public class LotTravelerDMO
    {
        /// <summary>
        /// Shared by every method of the instance; Dapper opens a closed connection for each call
        /// and closes it again afterward, so callers never open it themselves. The connection
        /// string is looked up when the object is created, so a missing FabApprovalConnection entry
        /// fails at construction rather than on first use.
        /// </summary>
        IDbConnection db = new SqlConnection(ConfigurationManager.ConnectionStrings["FabApprovalConnection"].ConnectionString);

        /// <summary>
        /// Inserts a new record in the LTWorRequest for the initial submission
        /// </summary>
        internal LTWorkRequest InsertWorkRequest(LTWorkRequest workRequest)
        {
            // A fresh parameter set per call keeps values from one request from leaking into the
            // next.
            DynamicParameters parameters = new DynamicParameters();

            // InputOutput with an explicit Int32 type, so the incoming ID is sent and the value
            // the procedure leaves in @ID is returned.
            parameters.Add("@ID", workRequest.ID, dbType: DbType.Int32, direction: ParameterDirection.InputOutput);
            // The originator is the only field sent on first insert; the remaining fields are
            // written later through UpdateWorkRequest.
            parameters.Add("@OriginatorID", workRequest.OriginatorID);

            // Runs on the shared connection, which Dapper opens and closes around this single
            // command.
            db.Execute("LTInsertWorkRequest", parameters, commandType: CommandType.StoredProcedure);

            // The same object is handed back with its ID replaced by whatever the procedure set,
            // so callers can keep using their reference or the return value interchangeably.
            workRequest.ID = parameters.Get<int>("@ID");

            return workRequest;

        }

        /// <summary>
        /// Get the work request information based on the workRequestID
        /// </summary>
        /// <param name="workRequestID"></param>
        /// <returns></returns>
        internal LTWorkRequest GetLTWorkRequestItem(int workRequestID, out int isITAR, int userID)
        {
            // An out parameter must be assigned before the method can return; 2 is also what goes
            // to the procedure as the input side of @IsITAR.
            isITAR = 2;
            LTWorkRequest item;
            DynamicParameters parameters = new DynamicParameters();

            // The user ID goes along so the procedure can work out the ITAR value for that
            // particular user.
            parameters.Add("@WorkRequestID", workRequestID);
            parameters.Add("@UserID", userID);
            parameters.Add("@IsITAR", isITAR, dbType: DbType.Int32, direction: ParameterDirection.InputOutput);

            // Result sets must be read in the exact order the procedure returns them: one work
            // request row, then department IDs, then module IDs; skipping or reordering a Read
            // would map the wrong set.
            using (var multi = db.QueryMultiple("LTGetWorkRequestItem", parameters, commandType: CommandType.StoredProcedure))
            {
                // SingleOrDefault yields null when no row comes back and throws if more than one
                // does; a null item skips the list filling below and is returned to the caller as
                // null.
                item = multi.Read<LTWorkRequest>().SingleOrDefault();
                // Reading continues even when item is null so each result set is still consumed in
                // turn.
                var departments = multi.Read<int>().ToList();
                // Department IDs are appended to the item's existing list; an empty set simply
                // adds nothing.
                if (item != null && departments != null) { item.DepartmentIDs.AddRange(departments); }
                var modules = multi.Read<int>().ToList();
                // Module IDs are appended the same way, only when at least one row came back.
                if (item != null && modules != null && modules.Count > 0) { item.ModuleIDs.AddRange(modules); }

                // Read only after all three result sets are consumed, because output parameters
                // are filled once the data reader is finished; moving this above the Read calls
                // would not see the procedure's value.
                isITAR = parameters.Get<int>("@IsITAR");

            }

            return item;
        }

        /// <summary>
        /// Builds the flattened model used for the PDF: one header row, then department and module
        /// names joined into single strings, then material and hold step rows appended to the
        /// item's lists, in that fixed result-set order.
        /// </summary>
        internal WorkRequestPdf GetLTWorkRequestItemPDF(int workRequestID)
        {
            WorkRequestPdf item;
            DynamicParameters parameters = new DynamicParameters();

            parameters.Add("@WorkRequestID", workRequestID);

            using (var multi = db.QueryMultiple("LTGetWorkRequestItemPDF", parameters, commandType: CommandType.StoredProcedure))
            {
                // Null when the request does not exist; every later step checks for that and
                // leaves the lists alone.
                item = multi.Read<WorkRequestPdf>().SingleOrDefault();
                var departments = multi.Read<string>().ToList();
                // Names are joined with a comma and a space, so rows "A" and "B" become "A, B" in
                // AffectedDepartments.
                if (item != null) { item.AffectedDepartments = String.Join(", ", departments); }
                // Module names are read as strings here, unlike the integer IDs read by
                // GetLTWorkRequestItem.
                var modules = multi.Read<string>().ToList();
                if (item != null) { item.AffectedModules = String.Join(", ", modules); }
                var materials = multi.Read<LTMaterial>().ToList();
                // Materials are added only when at least one row exists, to the LTMaterial list
                // the model already holds.
                if (item != null && materials != null && materials.Count > 0) { item.LTMaterial.AddRange(materials); }
                var holdsteps = multi.Read<LTHoldStep>().ToList();
                // Hold steps come last; reading them consumes the final result set.
                if (item != null && holdsteps != null && holdsteps.Count > 0) { item.LTHoldStep.AddRange(holdsteps); }

            }

            return item;
        }

        /// <summary>
        /// Get the work request information based on the workRequestID
        /// </summary>
        /// <param name="workRequestID"></param>
        /// <returns></returns>
        internal LTWorkRequest GetLTWorkRequestItemForRead(int workRequestID, out int isITAR, int userID)
        {
            isITAR = 2;
            LTWorkRequest item;
            DynamicParameters parameters = new DynamicParameters();

            parameters.Add("@WorkRequestID", workRequestID);
            parameters.Add("@UserID", userID);
            parameters.Add("@IsITAR", isITAR, dbType: DbType.Int32, direction: ParameterDirection.InputOutput);

            using (var multi = db.QueryMultiple("LTGetWorkRequestItemForRead", parameters, commandType: CommandType.StoredProcedure))
            {
                item = multi.Read<LTWorkRequest>().SingleOrDefault();
                var departments = multi.Read<int>().ToList();
                if (item != null && departments != null) { item.DepartmentIDs.AddRange(departments); }
                var modules = multi.Read<int>().ToList();
                if (item != null && modules != null && modules.Count > 0) { item.ModuleIDs.AddRange(modules); }
                // As in the update variant, the output is read after every result set has been
                // consumed so the procedure's value is available.
                isITAR = parameters.Get<int>("@IsITAR");
            }

            return item;
        }

        /// <summary>
        /// Update information in LTWorkRequest, Deletes and reinserts the dpartments and modules
        /// </summary>
        /// <param name="data"></param>
        /// <returns></returns>
        internal int UpdateWorkRequest(LTWorkRequest data, int userID)
        {
            // Starts at 0 and is sent as the input side of @Result; the method returns whatever
            // the procedure puts there.
            int result = 0;
            DynamicParameters parameters = null;
            // Everything inside this block (the main update and the delete-and-reinsert of
            // departments and modules) commits together or not at all; leaving the block without
            // Complete rolls all of it back.
            using (TransactionScope txnScope = new TransactionScope())
            {
                // Opening inside the scope enlists the connection in the ambient transaction and
                // keeps it open, so Dapper reuses this one connection for every command below
                // instead of opening and closing per call.
                db.Open();
                try
                {

                    parameters = new DynamicParameters();
                    // The request's ID keys the update and every department and module row written
                    // below.
                    parameters.Add("@LTWorkRequestID", data.ID);
                    parameters.Add("@Title",  data.Title);
                    parameters.Add("@LotType", data.LotType);
                    parameters.Add("@EngLotStartRequired", data.EngLotStartRequired);
                    parameters.Add("@LotTypeConversion",  data.LotTypeConversion);
                    parameters.Add("@QualLot",  data.QualLot);
                    parameters.Add("@PurposeOfRequest", data.PurposeOfRequest);
                    parameters.Add("@PlannedLotStartDate",data.PlannedLotStartDate);
                    parameters.Add("@PlannedScheduledCloseDate", data.PlannedScheduledCloseDate);
                    parameters.Add("@ChargeDepartment",data.ChargeDepartment);
                    parameters.Add("@AllocationToUse", data.AllocationToUse);
                    parameters.Add("@PredictedCyleTime",data.PredictedCyleTime);
                    parameters.Add("@DeptChargedForRawWafers", data.ChargeDepartment);
                    parameters.Add("@StartQty", data.StartQty);
                    parameters.Add("@TotalQty",  data.TotalQty);
                    parameters.Add("@WIPArea",data.WIPArea);
                    parameters.Add("@LotStartDate",data.LotStartDate);
                    parameters.Add("@LotNumber",  data.LotNumber);
                    parameters.Add("@WIPPartNumber",  data.WIPPartNumber);
                    parameters.Add("@PartDescription",data.PartDescription);
                    parameters.Add("@DefaultEPISiliconPartNumber",  data.DefaultEPISiliconPartNumber);
                    parameters.Add("@RecordSiliconLotInSPNTapeTagTotrav",  data.RecordSiliconLotInSPNTapeTagTotrav);
                    parameters.Add("@SiliconLotNoCassette1",data.SiliconLotNoCassette1);
                    parameters.Add("@ProcessFlow", data.ProcessFlow);
                    parameters.Add("@EmployeeID",  data.EmployeeID);
                    parameters.Add("@VerbComment", data.VerbComment);
                    parameters.Add("@SiliconOnHand", data.SiliconOnHand);
                    parameters.Add("@SiliconExpectedDueDate", data.SiliconExpectedDueDate);
                    parameters.Add("@SiliconComments", data.SiliconComments);
                    parameters.Add("@ReticleOnHand",  data.ReticleOnHand);
                    parameters.Add("@ReticleExpectedDueDate", data.ReticleExpectedDueDate);
                    parameters.Add("@ReticleComments", data.ReticleComments);
                    parameters.Add("@SPNTransferOnHand",  data.SPNTransferOnHand);
                    parameters.Add("@SPNTransferExpectedDueDate", data.SPNTransferExpectedDueDate);
                    parameters.Add("@SPNTransferComments", data.SPNTransferComments);
                    parameters.Add("@ProbeCardOnHand", data.ProbeCardOnHand);
                    parameters.Add("@ProbeCardExpectedDueDate",data.ProbeCardExpectedDueDate);
                    parameters.Add("@ProbeCardComments", data.ProbeCardComments);
                    parameters.Add("@ProbeRecipeOnHand", data.ProbeRecipeOnHand);
                    parameters.Add("@ProbeRecipeExpectedDueDate", data.ProbeRecipeExpectedDueDate);
                    parameters.Add("@ProbeRecipeComments", data.ProbeRecipeComments);
                    parameters.Add("@ProcessChangeDetailsOnHand",  data.ProcessChangeDetailsOnHand);
                    parameters.Add("@ProcessChangeDetailsDueDate", data.ProcessChangeDetailsDueDate);
                    parameters.Add("@LotStartCheckListComments",  data.LotStartCheckListComments);
                    parameters.Add("@PCRBNumber",  data.PCRBNumber);
                    // The acting user is recorded as the last updater, separate from the request's
                    // own EmployeeID field.
                    parameters.Add("@LastUpdateBy", userID);
                    // InputOutput so the procedure's status comes back in the same parameter; only
                    // -1 is treated specially.
                    parameters.Add("@Result", result, direction: ParameterDirection.InputOutput);

                    // The main field update runs first so a lost lock is detected before any child
                    // rows are touched.
                    db.Execute("LTUpdateWorkRequest", parameters, commandType: CommandType.StoredProcedure);

                    result = parameters.Get<int>("@Result");

                    // Throwing here, before the deletes, means departments and modules are never
                    // touched, and because Complete is never reached the field update is rolled
                    // back as well.
                    if (result == -1)
                    {
                        throw new Exception("In order to do the UPDATE or SUBMIT operation the record needs to exclusively locked by you." +
                                "\nThe record was unlocked by the system due to inactivity for more than 30 minutes, hence the update was not successful");
                    }

                    //Delete All Affected Departments
                    parameters = new DynamicParameters();
                    // A new parameter set is needed because the previous one still carries every
                    // work request field.
                    parameters.Add("@WorkRequestID", data.ID);

                    // All department rows for the request are removed first, so the list sent
                    // becomes the complete set afterward; a null DepartmentIDs therefore leaves
                    // the request with no departments at all.
                    db.Execute("LTDeleteAffectedDepartments", parameters, commandType: CommandType.StoredProcedure);

                    //Insert All Affected Departments
                    if (data.DepartmentIDs != null)
                    {
                        // One procedure call per ID, each with its own parameters; a list of three
                        // IDs makes three inserts inside the same transaction.
                        foreach (var item in data.DepartmentIDs)
                        {
                            parameters = new DynamicParameters();
                            parameters.Add("@WorkRequestID", data.ID);
                            parameters.Add("@DepartmentID", item);

                            db.Execute("LTInsertAffectedDepartments", parameters, commandType: CommandType.StoredProcedure);

                        }
                    }

                    //Delete All Affected Modules
                    parameters = new DynamicParameters();
                    // Reset again so the module delete receives only the request ID.
                    parameters.Add("@WorkRequestID", data.ID);

                    // Module rows follow the same replace-all pattern, so a null ModuleIDs clears
                    // every module for the request.
                    db.Execute("LTDeleteAffectedModules", parameters, commandType: CommandType.StoredProcedure);

                    //Insert All Affected Modules
                    if (data.ModuleIDs != null)
                    {
                        // One insert per module ID, all inside the same transaction as the delete
                        // above.
                        foreach (var item in data.ModuleIDs)
                        {
                            parameters = new DynamicParameters();
                            parameters.Add("@WorkRequestID", data.ID);
                            parameters.Add("@ModuleID", item);

                            db.Execute("LTInsertAffectedModules", parameters, commandType: CommandType.StoredProcedure);

                        }
                    }


                    // Reached only when every command succeeded; marks the scope to commit when it
                    // is disposed at the end of the using block.
                    txnScope.Complete();
                }
                catch (Exception ex)
                {
                    // Disposing without Complete rolls back every command issued in the scope.
                    txnScope.Dispose();
                    // Callers receive a plain Exception whose message is the original message, a
                    // space, then the inner exception's text, so the lost-lock message thrown
                    // above reaches them with that suffix.
                    throw new Exception(ex.Message + " " + ex.InnerException);
                }
            }
            // Closed after the scope has ended; the following command runs outside the transaction
            // on a connection Dapper opens and closes itself.
            db.Close();

            parameters = new DynamicParameters();

            parameters.Add("@WorkRequestID", data.ID);

            // Runs only after the transaction committed, as a separate command, so the ITAR
            // refresh sees the departments and modules just written.
            db.Execute("LTUpdateIsITAR", parameters, commandType: CommandType.StoredProcedure);

            // Returns the procedure's @Result, which cannot be -1 here because that case throws
            // earlier.
            return result;

        }

        /// <summary>
        /// Get the Work Request Attachment Details based on the wrAttachmentID
        /// </summary>
        /// <param name="wrAttachmentID"></param>
        /// <returns></returns>
        internal LTWorkRequestAttachment GetWorkRequestAttachDetail(int wrAttachmentID)
        {
            // Single throws when no attachment has the given ID, so callers must pass an existing
            // attachment ID.
            return db.Query<LTWorkRequestAttachment>(@"SELECT ID, FileName ,DocType, Comments FROM LTWorkRequestAttachment WHERE ID = @wrAttachmentID ", new { wrAttachmentID }, commandType: CommandType.Text).Single();
        }


        /// <summary>
        /// Get the Material details for the work request id
        /// </summary>
        /// <param name="workRequestID"></param>
        /// <returns></returns>
        internal IEnumerable<LTMaterialViewModel> GetMaterialDetails(int workRequestID)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@workRequestID", workRequestID);

            // ToList runs the query immediately, so the returned sequence no longer depends on the
            // connection.
            return db.Query<LTMaterialViewModel>("LTGetMaterialDetails", parameters, commandType: CommandType.StoredProcedure).ToList();
        }

        /// <summary>
        /// Same procedure and parameters as the LTMaterial overload below; the two differ only in
        /// the model type they read the fields from.
        /// </summary>
        internal void UpdateMaterialDetail(LTMaterialViewModel model, int userID)
        {
            int result = 0;
            var parameters = new DynamicParameters();
            parameters.Add("@LTMaterialID", model.ID);
            parameters.Add("@EPISiliconPartNumber", model.EPISiliconPartNumber);
            parameters.Add("@Quantity", model.Quantity);
            parameters.Add("@Source", model.Source);
            parameters.Add("@Supplier", model.Supplier);
            parameters.Add("@UpdatedBy", userID);
            // InputOutput status; the procedure's value replaces the 0 sent in.
            parameters.Add("@Result", result, direction: ParameterDirection.InputOutput);
            db.Execute("LTUpdateMaterialDetail", parameters, commandType: CommandType.StoredProcedure);

            // The status is read after Execute because output values exist only once the command
            // has run.
            result = parameters.Get<int>("@Result");

            // -1 means the procedure refused the change; it is turned into an exception so callers
            // cannot silently lose an edit.
            if (result == -1)
            {
                throw new Exception("In order to do the UPDATE or SUBMIT operation the record needs to exclusively locked by you." +
                        "\nThe record was unlocked by the system due to inactivity for more than 30 minutes, hence the update was not successful");
            }

        }

        /// <summary>
        /// Entity-typed twin of the view-model overload; both must send the same parameter names to
        /// LTUpdateMaterialDetail.
        /// </summary>
        internal void UpdateMaterialDetail(LTMaterial model, int userID)
        {
            int result = 0;
            var parameters = new DynamicParameters();
            parameters.Add("@LTMaterialID", model.ID);
            parameters.Add("@EPISiliconPartNumber", model.EPISiliconPartNumber);
            parameters.Add("@Quantity", model.Quantity);
            parameters.Add("@Source", model.Source);
            parameters.Add("@Supplier", model.Supplier);
            parameters.Add("@UpdatedBy", userID);
            parameters.Add("@Result", result, direction: ParameterDirection.InputOutput);
            db.Execute("LTUpdateMaterialDetail", parameters, commandType: CommandType.StoredProcedure);

            result = parameters.Get<int>("@Result");

            if (result == -1)
            {
                throw new Exception("In order to do the UPDATE or SUBMIT operation the record needs to exclusively locked by you." +
                        "\nThe record was unlocked by the system due to inactivity for more than 30 minutes, hence the update was not successful");
            }

        }

        internal void UpdateMaterialDetailRevision(LTMaterial model, int previousMaterialID)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@LTMaterialID", model.ID);
            parameters.Add("@EPISiliconPartNumber", model.EPISiliconPartNumber);
            parameters.Add("@Quantity", model.Quantity);
            parameters.Add("@Source", model.Source);
            parameters.Add("@Supplier", model.Supplier);
            parameters.Add("@PreviousMaterialID", previousMaterialID);

            db.Execute("LTUpdateMaterialDetailRevision", parameters, commandType: CommandType.StoredProcedure);

        }


        /// <summary>
        /// Inserts a material under the work request given by the model and writes the new key back
        /// onto the model.
        /// </summary>
        internal void InsertMaterialDetail(LTMaterialViewModel model, int userID)
        {
            int result = 0;
            var parameters = new DynamicParameters();
            // InputOutput without a dbType, so Dapper infers the type from model.ID and returns
            // the key the procedure sets.
            parameters.Add("@LTMaterialID", model.ID, direction: ParameterDirection.InputOutput);
            parameters.Add("@EPISiliconPartNumber", model.EPISiliconPartNumber);
            parameters.Add("@Quantity", model.Quantity);
            parameters.Add("@Source", model.Source);
            parameters.Add("@Supplier", model.Supplier);
            parameters.Add("@LTWorkRequestID", model.LTWorkRequestID);
            parameters.Add("@UpdatedBy", userID);
            parameters.Add("@Result", result, direction: ParameterDirection.InputOutput);
            db.Execute("LTInsertMaterialDetail", parameters, commandType: CommandType.StoredProcedure);

            // The key is copied back before the lock check, so the model carries the procedure's
            // ID even when the method then throws.
            model.ID = parameters.Get<int>("@LTMaterialID");
            result = parameters.Get<int>("@Result");
            if (result == -1)
            {
                throw new Exception("In order to do the UPDATE or SUBMIT operation the record needs to exclusively locked by you." +
                        "\nThe record was unlocked by the system due to inactivity for more than 30 minutes, hence the update was not successful");
            }

        }


        /// <summary>
        /// Entity-typed twin of the view-model insert; both overloads must stay identical in the
        /// parameters they send.
        /// </summary>
        internal void InsertMaterialDetail(LTMaterial model, int userID)
        {
            int result = 0;
            var parameters = new DynamicParameters();
            parameters.Add("@LTMaterialID", model.ID, direction: ParameterDirection.InputOutput);
            parameters.Add("@EPISiliconPartNumber", model.EPISiliconPartNumber);
            parameters.Add("@Quantity", model.Quantity);
            parameters.Add("@Source", model.Source);
            parameters.Add("@Supplier", model.Supplier);
            parameters.Add("@LTWorkRequestID", model.LTWorkRequestID);
            parameters.Add("@UpdatedBy", userID);
            parameters.Add("@Result", result, direction: ParameterDirection.InputOutput);
            db.Execute("LTInsertMaterialDetail", parameters, commandType: CommandType.StoredProcedure);

            // As in the other overload, the ID is written to the model before the status is
            // checked.
            model.ID = parameters.Get<int>("@LTMaterialID");
            result = parameters.Get<int>("@Result");
            if (result == -1)
            {
                throw new Exception("In order to do the UPDATE or SUBMIT operation the record needs to exclusively locked by you." +
                        "\nThe record was unlocked by the system due to inactivity for more than 30 minutes, hence the update was not successful");
            }

        }

        /// <summary>
        /// Deletes one material by key, with no status output or lock check.
        /// </summary>
        internal void DeleteMaterialDetail(int LTMaterialID)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@LTMaterialID", LTMaterialID);
            db.Execute("LTDeleteMaterial", parameters, commandType: CommandType.StoredProcedure);
        }

        /// <summary>
        /// Revision counterpart of DeleteMaterialDetail, taking the material key under a different
        /// parameter name.
        /// </summary>
        internal void DeleteMaterialDetailRevision(int materialID)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@MaterialID", materialID);
            db.Execute("LTDeleteMaterialRevision", parameters, commandType: CommandType.StoredProcedure);
        }



        /// <summary>
        /// Get the Work Flow Locations for the process flow specified
        /// </summary>
        /// <returns></returns>
        internal List<BaseFlowLocation> GetBaseFlowLocations(string processFlow)
        {
            // DISTINCT with ORDER BY LOC lists each location of the process once in sorted order;
            // the alias maps LOC onto BaseFlowLocation.Location.
            return db.Query<BaseFlowLocation>("SELECT DISTINCT LOC as Location FROM vSPNPDB_FLOWLOCS WHERE PROCESS = @ProcessFlow ORDER BY LOC ", new { processFlow }, commandType: CommandType.Text).ToList();
        }

        /// <summary>
        /// Returns every column of the material row; Single throws if the ID does not exist.
        /// </summary>
        internal LTMaterial GetMaterialRecord(int materialID)
        {
            return db.Query<LTMaterial>(@"SELECT * FROM LTMaterial WHERE ID = @materialID ", new { materialID }, commandType: CommandType.Text).Single();
        }

        /// <summary>
        /// Get the Work Flow Operations for the Process flow and LOC specified
        /// </summary>
        /// <returns></returns>
        internal List<BaseFlowOperations> GetBaseFlowOperations(string processFlow, string loc)
        {
            // Each operation is keyed as trimmed OPER, a dash and trimmed SEQ, so OPER " 1200 "
            // with SEQ "10" gives "1200-10", and the description becomes OPDESC followed by AREA
            // in parentheses. Sorting is by that text, so "1200-10" comes before "300-05".
            return db.Query<BaseFlowOperations>(@"SELECT DISTINCT   
                                                  LTRIM(RTRIM(OPER)) + '-' + LTRIM(RTRIM(SEQ))  as Operation,  
                                                  LTRIM(RTRIM(OPER)) as OperCode,  
                                                  LTRIM(RTRIM(SEQ)) as SeqCode,  
                                                  LTRIM(RTRIM([OPDESC])) + ' (' + LTRIM(RTRIM([AREA])) + ')'  AS 'OperationDesc'
                                                  FROM vSPNPDB_FLOWLOCS
                                                  WHERE PROCESS = @ProcessFlow
                                                  AND LOC = @LOC
                                                  ORDER BY Operation ", new { processFlow, loc }, commandType: CommandType.Text).ToList();
        }

        /// <summary>
        /// Get the Part Numbers that are available for Autocompletion
        /// </summary>
        /// <returns></returns>
        internal List<PartNumberAttrib> GetPartNumbers()
        {
            // DISTINCT and TOP 100 with the ORDER BY return only the first 100 distinct rows by
            // part number; SiliconAndDesc puts the description first, so description "D" and part
            // "P" give "D ~ P".
            return db.Query<PartNumberAttrib>(@"SELECT DISTINCT  TOP 100 [MP_PART_NUMBER] AS PartNumber, 
                                               MP_DESCRIPTION +  ' ~ ' + MP_PART_NUMBER AS SiliconAndDesc
                                               FROM vFAB2SPN_MP_RECORD
                                               ORDER BY MP_PART_NUMBER ", null, commandType: CommandType.Text).ToList();
        }


        /// <summary>
        /// Returns all hold steps for a work request as a materialized list.
        /// </summary>
        internal IEnumerable<LTHoldStep> GetHoldSteps(int workRequestID)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@workRequestID", workRequestID);

            return db.Query<LTHoldStep>("LTGetHoldSteps", parameters, commandType: CommandType.StoredProcedure).ToList();
        }

        /// <summary>
        /// Inserts a hold step and writes the procedure's new key back onto the model.
        /// </summary>
        internal void InsertHoldStep(LTHoldStep model)
        {
            int result = 0;
            var parameters = new DynamicParameters();
            // InputOutput Int32 so the key the procedure assigns replaces model.ID.
            parameters.Add("@LTHoldStepID", model.ID, dbType: DbType.Int32, direction: ParameterDirection.InputOutput);
            parameters.Add("@BaseFlow", model.BaseFlow);
            parameters.Add("@BaseFlowLocation", model.Location);
            parameters.Add("@BaseFlowOperationSeq", model.OperSequence);
            parameters.Add("@BaseFlowOperation", model.Operation);
            parameters.Add("@OperationDescription", model.OperationDescription);
            parameters.Add("@ChangeInstruction", model.ChangeInstructions);
            parameters.Add("@LTWorkRequestID", model.LTWorkRequestID);
            // The updater comes from the model itself rather than from a separate user argument.
            parameters.Add("@UpdatedBy", model.UpdatedBy);
            parameters.Add("@Result", result, direction: ParameterDirection.InputOutput);
            db.Execute("LTInsertHoldStep", parameters, commandType: CommandType.StoredProcedure);

            // The new key is the only output read back from this call.
            model.ID = parameters.Get<int>("@LTHoldStepID");

        }

        /// <summary>
        /// Updates a hold step in place by its ID; nothing is read back after the call.
        /// </summary>
        internal void UpdateHoldStep(LTHoldStep model)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@LTHoldStepID", model.ID, dbType: DbType.Int32, direction: ParameterDirection.InputOutput);
            parameters.Add("@BaseFlow", model.BaseFlow);
            parameters.Add("@BaseFlowOperationSeq", model.OperSequence);
            parameters.Add("@BaseFlowLocation", model.Location);
            parameters.Add("@BaseFlowOperation", model.Operation);
            parameters.Add("@OperationDescription", model.OperationDescription);
            parameters.Add("@ChangeInstruction", model.ChangeInstructions);
            parameters.Add("@LTWorkRequestID", model.LTWorkRequestID);
            parameters.Add("@UpdatedBy", model.UpdatedBy);
            db.Execute("LTUpdateHoldStep", parameters, commandType: CommandType.StoredProcedure);
        }

        /// <summary>
        /// Revision twin of InsertHoldStep, sending the same fields to its own procedure and
        /// copying back the key.
        /// </summary>
        internal void InsertHoldStepRevision(LTHoldStep model)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@LTHoldStepID", model.ID, dbType: DbType.Int32, direction: ParameterDirection.InputOutput);
            parameters.Add("@BaseFlow", model.BaseFlow);
            parameters.Add("@BaseFlowLocation", model.Location);
            parameters.Add("@BaseFlowOperationSeq", model.OperSequence);
            parameters.Add("@BaseFlowOperation", model.Operation);
            parameters.Add("@OperationDescription", model.OperationDescription);
            parameters.Add("@ChangeInstruction", model.ChangeInstructions);
            parameters.Add("@LTWorkRequestID", model.LTWorkRequestID);
            parameters.Add("@UpdatedBy", model.UpdatedBy);
            db.Execute("LTInsertHoldStepRevision", parameters, commandType: CommandType.StoredProcedure);

            // The model's ID becomes the key of the newly inserted revision hold step.
            model.ID = parameters.Get<int>("@LTHoldStepID");

        }

        /// <summary>
        /// Revision-side update of a hold step by its ID; it returns no status to the caller.
        /// </summary>
        internal void UpdateHoldStepRevision(LTHoldStep model)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@LTHoldStepID", model.ID, dbType: DbType.Int32, direction: ParameterDirection.InputOutput);
            parameters.Add("@BaseFlowLocation", model.Location);
            parameters.Add("@BaseFlowOperationSeq", model.OperSequence);
            parameters.Add("@BaseFlowOperation", model.Operation);
            parameters.Add("@OperationDescription", model.OperationDescription);
            parameters.Add("@ChangeInstruction", model.ChangeInstructions);
            parameters.Add("@LTWorkRequestID", model.LTWorkRequestID);
            parameters.Add("@UpdatedBy", model.UpdatedBy);
            db.Execute("LTUpdateHoldStepRevision", parameters, commandType: CommandType.StoredProcedure);
        }

        /// <summary>
        /// Deletes a hold step on behalf of a user and reports a lost lock the same way the
        /// material writes do.
        /// </summary>
        internal void DeleteHoldStep(int holdStepID, int userID)
        {
            int result = 0;
            var parameters = new DynamicParameters();
            parameters.Add("@HoldStepID", holdStepID);
            parameters.Add("@UpdatedBy", userID);
            parameters.Add("@Result", result, direction: ParameterDirection.InputOutput);
            db.Execute("LTDeleteHoldStep", parameters, commandType: CommandType.StoredProcedure);

            // The status is read after Execute, once the procedure has set it.
            result = parameters.Get<int>("@Result");

            // Only -1 throws; any other value is accepted silently.
            if (result == -1)
            {
                throw new Exception("In order to do the UPDATE or SUBMIT operation the record needs to exclusively locked by you." +
                        "\nThe record was unlocked by the system due to inactivity for more than 30 minutes, hence the update was not successful");
            }
        }

        /// <summary>
        /// Revision counterpart of DeleteHoldStep without the user argument or the status check.
        /// </summary>
        internal void DeleteHoldStepRevision(int holdStepID)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@HoldStepID", holdStepID);
            db.Execute("LTDeleteHoldStepRevision", parameters, commandType: CommandType.StoredProcedure);
        }

        /// <summary>
        /// Deletes a single hold step of a lot traveler by its own key.
        /// </summary>
        internal void DeleteLotTravHoldStep(int lotTravHoldStepID)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@LotTravHoldStepID", lotTravHoldStepID);
            db.Execute("LTDeleteLotTravHoldStep", parameters, commandType: CommandType.StoredProcedure);
        }

        /// <summary>
        /// Revision counterpart of DeleteLotTravHoldStep.
        /// </summary>
        internal void DeleteLotTravHoldStepRevision(int lotTravHoldStepID)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@LotTravHoldStepID", lotTravHoldStepID);
            db.Execute("LTDeleteLotTravHoldStepRevision", parameters, commandType: CommandType.StoredProcedure);
        }

        /// <summary>
        /// Get the Hold Step Attachments for the HoldStepID
        /// </summary>
        /// <param name="holdStepID"></param>
        /// <returns></returns>
        internal IEnumerable<LTWorkRequestAttachment> GetHoldStepAttachemnts(int holdStepID)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@HoldStepID", holdStepID);

            // Attachments for a work request hold step, mapped into the shared attachment type.
            return db.Query<LTWorkRequestAttachment>("LTGetHoldStepAttachments", parameters, commandType: CommandType.StoredProcedure).ToList();
        }

        /// <summary>
        /// Get the Hold Step Attachments for the LTHoldStepID
        /// </summary>
        /// <param name="ltHoldStepID"></param>
        /// <returns></returns>
        internal IEnumerable<LTWorkRequestAttachment> GetLotTravHoldStepAttachemnts(int ltHoldStepID)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@LTHoldStepID", ltHoldStepID);

            // Same attachment type as the work request hold step lookup, but keyed by a lot
            // traveler hold step.
            return db.Query<LTWorkRequestAttachment>("LTGetLotTravHoldStepAttachments", parameters, commandType: CommandType.StoredProcedure).ToList();
        }

        /// <summary>
        /// Get the Hold Step for the HoldStepID
        /// </summary>
        /// <param name="holdStepID"></param>
        /// <returns></returns>
        internal LTHoldStep GetHoldStep(int holdStepID)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@HoldStepID", holdStepID);

            // SingleOrDefault returns null when no hold step matches and throws if the procedure
            // returns more than one row.
            return db.Query<LTHoldStep>("LTGetHoldStep", parameters, commandType: CommandType.StoredProcedure).SingleOrDefault();
        }


        /// <summary>
        /// Get the Lot Traveler Hold Step for the LotTravHoldStepID
        /// </summary>
        /// <param name="ltHoldStepID"></param>
        /// <returns></returns>
        internal LTLotTravelerHoldSteps GetLotTravHoldStep(int ltHoldStepID)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@LotTravHoldStepID", ltHoldStepID);

            // Null when the traveler hold step does not exist.
            return db.Query<LTLotTravelerHoldSteps>("LTGetLotTravHoldStep", parameters, commandType: CommandType.StoredProcedure).SingleOrDefault();
        }


        /// <summary>
        /// Insert the attachment for the Hold Step
        /// </summary>
        /// <param name="attachment"></param>
        internal void InsertLotHoldStepAttachment(LTWorkRequestAttachment attachment)
        {
            var parameters = new DynamicParameters();
            // The attachment's LTHoldStepID supplies the hold step key; WorkRequestID is not sent
            // here.
            parameters.Add("@HoldStepID", attachment.LTHoldStepID);
            parameters.Add("@FileName", attachment.FileName);
            // FileGUID ties the row to the stored file; GetFileName later looks the name up by
            // this value.
            parameters.Add("@FileGUID", attachment.FileGUID);
            parameters.Add("@DocType", attachment.DocType);
            parameters.Add("@UploadedByID", attachment.UploadedByID);
            parameters.Add("@Comments", attachment.Comments);

            db.Execute("LTInsertHoldStepAttachment", parameters, commandType: CommandType.StoredProcedure);
        }

        /// <summary>
        /// Revision twin of InsertLotHoldStepAttachment with identical parameters.
        /// </summary>
        internal void InsertLotHoldStepAttachmentRevision(LTWorkRequestAttachment attachment)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@HoldStepID", attachment.LTHoldStepID);
            parameters.Add("@FileName", attachment.FileName);
            parameters.Add("@FileGUID", attachment.FileGUID);
            parameters.Add("@DocType", attachment.DocType);
            parameters.Add("@UploadedByID", attachment.UploadedByID);
            parameters.Add("@Comments", attachment.Comments);

            db.Execute("LTInsertHoldStepAttachmentRevision", parameters, commandType: CommandType.StoredProcedure);
        }

        /// <summary>
        /// Insert the attachment for the  WorkRequest
        /// </summary>
        /// <param name="attachment"></param>
        internal void InsertWorkRequestAttachment(LTWorkRequestAttachment attachment)
        {
            var parameters = new DynamicParameters();
            // Keyed by the attachment's WorkRequestID rather than a hold step.
            parameters.Add("@WorkRequestID", attachment.WorkRequestID);
            parameters.Add("@FileName", attachment.FileName);
            parameters.Add("@FileGUID", attachment.FileGUID);
            parameters.Add("@DocType", attachment.DocType);
            parameters.Add("@UploadedByID", attachment.UploadedByID);
            parameters.Add("@Comments", attachment.Comments);

            db.Execute("LTInsertWorkRequestAttachment", parameters, commandType: CommandType.StoredProcedure);
        }

        /// <summary>
        /// Insert the attachment for the  WorkRequest
        /// </summary>
        /// <param name="attachment"></param>
        internal void InsertWorkRequestAttachmentRevision(LTWorkRequestAttachment attachment)
        {
            // Revision twin of InsertWorkRequestAttachment with identical parameters.
            var parameters = new DynamicParameters();
            parameters.Add("@WorkRequestID", attachment.WorkRequestID);
            parameters.Add("@FileName", attachment.FileName);
            parameters.Add("@FileGUID", attachment.FileGUID);
            parameters.Add("@DocType", attachment.DocType);
            parameters.Add("@UploadedByID", attachment.UploadedByID);
            parameters.Add("@Comments", attachment.Comments);

            db.Execute("LTInsertWorkRequestAttachmentRevision", parameters, commandType: CommandType.StoredProcedure);
        }



        /// <summary>
        /// Used only by SubmitDocument, to build the sub-role text sent to the approval procedure.
        /// </summary>
        WorkflowDMO wfDMO = new WorkflowDMO();
        internal int GetRevisedWrkReqIDFromHoldStepID(int prevHoldStepID)
        {
            // Finds the work request owning the hold step that replaced prevHoldStepID; Single
            // throws when no revised step exists or when more than one does.
            return db.Query<int>(@"SELECT LTWorkRequestID FROM LTHoldStep WHERE PreviousHoldStepID = @PrevHoldStepID", new { prevHoldStepID }, commandType: CommandType.Text).Single();
        }

        internal int GetRevisedWrkReqIDFromPreviousWrkReqID(int prevWorkRequestID)
        {
            // Finds the revision created from prevWorkRequestID; Single requires exactly one such
            // revision.
            return db.Query<int>(@"SELECT ID FROM LTWorkRequest WHERE PreviousWorkRequestID = @prevWorkRequestID", new { prevWorkRequestID }, commandType: CommandType.Text).Single();
        }

        internal IEnumerable<LTWorkRequestAttachment> GetWorkRequestAttachments(int workRequestID)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@WorkRequestID", workRequestID);

            // Lists every attachment of one work request.
            return db.Query<LTWorkRequestAttachment>("LTGetWorkRequestAttachments", parameters, commandType: CommandType.StoredProcedure).ToList();
        }

        internal void UpdateWorkRequestAttachment(LTWorkRequestAttachment attachment)
        {
            var parameters = new DynamicParameters();
            // Only the key, document type and comments are sent, so the stored file name and GUID
            // are not passed for change.
            parameters.Add("@WorkRequestAttachmentID", attachment.ID);
            parameters.Add("@DocType", attachment.DocType);
            parameters.Add("@Comments", attachment.Comments);

            db.Execute("LTUpdateWorkRequestAttachment", parameters, commandType: CommandType.StoredProcedure);
        }

        /// <summary>
        /// Unlike the plain update, this also sends the file name and links the attachment to the
        /// one it replaces.
        /// </summary>
        internal void UpdateWorkRequestAttachmentRevision(LTWorkRequestAttachment attachment, int previousWorkRequestAttachmentID)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@WorkRequestAttachmentID", attachment.ID);
            parameters.Add("@FileName", attachment.FileName);
            parameters.Add("@DocType", attachment.DocType);
            parameters.Add("@Comments", attachment.Comments);
            parameters.Add("@PreviousWorkRequestAttachmentID", previousWorkRequestAttachmentID);

            db.Execute("LTUpdateWorkRequestAttachmentRevision", parameters, commandType: CommandType.StoredProcedure);
        }

        /// <summary>
        /// Deletes one work request attachment row by its key.
        /// </summary>
        internal void DeleteWorkRequestAttachment(int workRequestAttachmentID)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@WorkRequestAttachmentID", workRequestAttachmentID);

            db.Execute("LTDeleteWorkRequestAttachment", parameters, commandType: CommandType.StoredProcedure);
        }

        /// <summary>
        /// Revision counterpart of DeleteWorkRequestAttachment.
        /// </summary>
        internal void DeleteWorkRequestAttachmentRevision(int workRequestAttachmentID)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@WorkRequestAttachmentID", workRequestAttachmentID);

            db.Execute("LTDeleteWorkRequestAttachmentRevision", parameters, commandType: CommandType.StoredProcedure);
        }

        /// <summary>
        /// Returns the approver count from the procedure. allowedITAR is also reported; its
        /// starting value ITARAllowed is overwritten by the output parameter.
        /// </summary>
        public int SubmitDocument(int workRequestID, int userID, int documentType,out int allowedITAR)
          {
            allowedITAR = (int)eITAR.ITARAllowed;
              // The sub-role text is fetched before anything else and passed unchanged as
              // @SubRoleCategoriesClause.
              string subRoleCategories = wfDMO.GetSubRoleItems(workRequestID, documentType);
              // The spelling of this variable and of @AppoverCount matches the procedure's
              // parameter name.
              int appoverCount = 0;
              var parameters = new DynamicParameters();
              parameters.Add("@WorkRequestID", workRequestID);
              parameters.Add("@UserID", userID);
              parameters.Add("@DocumentTypeID", documentType);
              parameters.Add("@SubRoleCategoriesClause", subRoleCategories);

              // Output-only, so the 0 held here is not sent; the procedure's value is read after
              // Execute.
              parameters.Add("@AppoverCount", appoverCount, dbType: DbType.Int32, direction: ParameterDirection.Output);
              // Also output-only; the initial enum value only matters if the procedure leaves the
              // parameter unset.
              parameters.Add("@AllowedITAR", allowedITAR, dbType: DbType.Int32, direction: ParameterDirection.Output);

              // The whole submission, including the approver count, is decided inside this one
              // procedure call.
              db.Execute("LTSubmitForApproval", parameters, commandType: CommandType.StoredProcedure);

              appoverCount = parameters.Get<int>("@AppoverCount");
              allowedITAR = parameters.Get<int>("@AllowedITAR");
              // The approver count is the return value, while the ITAR result reaches the caller
              // through the out parameter.
              return appoverCount;
        }

        /// <summary>
        /// Asks the procedure to release the user's lock on the work request, with no status
        /// returned.
        /// </summary>
        public void ReleaseLockOnDocument(int userID, int workRequestID)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@WorkRequestID", workRequestID);
            parameters.Add("@UserID", userID);

            db.Execute("LTReleaseLockOnDocuments", parameters, commandType: CommandType.StoredProcedure);
        }

        /// <summary>
        /// Same release for a lot traveler being updated, keyed by the lot ID.
        /// </summary>
        public void ReleaseLockOnLotTravelerUpdateDoc(int userID, int ltLotID)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@LTLotID", ltLotID);
            parameters.Add("@UserID", userID);

            db.Execute("LTReleaseLockOnLTUpdateDoc", parameters, commandType: CommandType.StoredProcedure);
        }

        public List<string> GetRejectionOrginatorEmailList(int workRequestID)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@WorkRequestID", workRequestID);
            // One email string per row returned by the procedure.
            return db.Query<string>(@"LTGetRejectionOrginatorEmailList", parameters, commandType: CommandType.StoredProcedure).ToList();
        }

        /// <summary>
        /// Sends the current request's fields plus the revision comments and current step, and
        /// returns the ID of the revision the procedure creates.
        /// </summary>
        public int CreateWorkRequestRevision(LTWorkRequest data, int userID)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@UserID", userID);
            parameters.Add("@ChangeComments", data.RevisionComments);
            parameters.Add("@CurrentStep", data.CurrentStep);

            parameters.Add("@LTWorkRequestID", data.ID);
            parameters.Add("@Title", data.Title);
            parameters.Add("@LotType", data.LotType);
            parameters.Add("@EngLotStartRequired", data.EngLotStartRequired);
            parameters.Add("@LotTypeConversion", data.LotTypeConversion);
            parameters.Add("@QualLot", data.QualLot);
            parameters.Add("@PurposeOfRequest", data.PurposeOfRequest);
            parameters.Add("@PlannedLotStartDate", data.PlannedLotStartDate);
            parameters.Add("@PlannedScheduledCloseDate", data.PlannedScheduledCloseDate);
            parameters.Add("@ChargeDepartment", data.ChargeDepartment);
            parameters.Add("@AllocationToUse", data.AllocationToUse);
            parameters.Add("@PredictedCyleTime", data.PredictedCyleTime);
            parameters.Add("@DeptChargedForRawWafers", data.ChargeDepartment);
            parameters.Add("@StartQty", data.StartQty);
            parameters.Add("@TotalQty", data.TotalQty);
            parameters.Add("@WIPArea", data.WIPArea);
            parameters.Add("@LotStartDate", data.LotStartDate);
            parameters.Add("@LotNumber", data.LotNumber);
            parameters.Add("@WIPPartNumber", data.WIPPartNumber);
            parameters.Add("@PartDescription", data.PartDescription);
            parameters.Add("@DefaultEPISiliconPartNumber", data.DefaultEPISiliconPartNumber);
            parameters.Add("@ProcessFlow", data.ProcessFlow);
            parameters.Add("@EmployeeID", data.EmployeeID);
            parameters.Add("@VerbComment", data.VerbComment);
            parameters.Add("@RecordSiliconLotInSPNTapeTagTotrav", data.RecordSiliconLotInSPNTapeTagTotrav);
            parameters.Add("@SiliconLotNoCassette1", data.SiliconLotNoCassette1);
            parameters.Add("@SiliconOnHand", data.SiliconOnHand);
            parameters.Add("@SiliconExpectedDueDate", data.SiliconExpectedDueDate);
            parameters.Add("@SiliconComments", data.SiliconComments);
            parameters.Add("@ReticleOnHand", data.ReticleOnHand);
            parameters.Add("@ReticleExpectedDueDate", data.ReticleExpectedDueDate);
            parameters.Add("@ReticleComments", data.ReticleComments);
            parameters.Add("@SPNTransferOnHand", data.SPNTransferOnHand);
            parameters.Add("@SPNTransferExpectedDueDate", data.SPNTransferExpectedDueDate);
            parameters.Add("@SPNTransferComments", data.SPNTransferComments);
            parameters.Add("@ProbeCardOnHand", data.ProbeCardOnHand);
            parameters.Add("@ProbeCardExpectedDueDate", data.ProbeCardExpectedDueDate);
            parameters.Add("@ProbeCardComments", data.ProbeCardComments);

            parameters.Add("@ProbeRecipeOnHand", data.ProbeRecipeOnHand);
            parameters.Add("@ProbeRecipeExpectedDueDate", data.ProbeRecipeExpectedDueDate);
            parameters.Add("@ProbeRecipeComments", data.ProbeRecipeComments);

            parameters.Add("@LotStartCheckListComments", data.LotStartCheckListComments);
            parameters.Add("@ProcessChangeDetailsOnHand", data.ProcessChangeDetailsOnHand);
            parameters.Add("@ProcessChangeDetailsDueDate", data.ProcessChangeDetailsDueDate);

            parameters.Add("@PCRBNumber", data.PCRBNumber);
            parameters.Add("@LotStartCheckListComments", data.LotStartCheckListComments);
            // Goes in as the current request's ID and comes back as whatever ID the procedure
            // sets, which is the method's result.
            parameters.Add("@NewWorkRequestID", data.ID, direction: ParameterDirection.InputOutput);


            // The revision is built entirely inside the procedure from the values sent above.
            db.Execute("LTCreateWorkRequestRevision", parameters, commandType: CommandType.StoredProcedure);

            return parameters.Get<int>("@NewWorkRequestID");


        }
        /// <summary>
        /// Rows come back in ascending Revision order, each mapping Revision onto RevisionNumber.
        /// </summary>
        public List<Revision> GetWorkReqRevisions(int swrNumber)
        {
            return db.Query<Revision>(@"SELECT ID, Revision AS RevisionNumber FROM LTWorkRequest WHERE SWRNumber = @SWRNUmber ORDER BY Revision ", new { swrNumber }, commandType: CommandType.Text).ToList();
        }

        public List<Revision> GetLotTravRevisions(int ltLotID)
        {
            // Lists lot traveler revisions of one lot in ascending revision number order.
            return db.Query<Revision>(@"SELECT ID, RevisionNumber FROM LTLotTravelerRevisionAttrib WHERE LTLotID = @ltLotID ORDER BY RevisionNumber ", new { ltLotID }, commandType: CommandType.Text).ToList();
        }


        /// <summary>
        /// Inserts a lot with the work request details
        /// </summary>
        /// <param name="lot"></param>
        public void InsertLot(LTLot lot)
        {

            // Get Fab2SPN Lot Related Information
            MiscDMO.GetLTLotInformation(lot);

            // Parameters are read from lot only after the lookup above has run, so any fields it
            // fills are the ones inserted.
            var parameters = new DynamicParameters();
            parameters.Add("@WorkRequestID", lot.WorkRequestID);
            parameters.Add("@LotNumber", lot.LotNumber);
            parameters.Add("@WIPPartNumber", lot.WIPPartNumber);
            parameters.Add("@WaferQty", lot.WaferQty);
            parameters.Add("@PartDescription", lot.PartDescription);
            parameters.Add("@Process", lot.Process);
            parameters.Add("@Location", lot.Location);
            parameters.Add("@Operation", lot.Operation);
            parameters.Add("@LotStatus", lot.LotStatus);
            // The uploader comes from the lot's LotUploadedBy field.
            parameters.Add("@UploadedBy", lot.LotUploadedBy);
            // Output-only with no input value; reading it as int below requires the procedure to
            // set a value, since Dapper throws when a database null is read as a non-nullable int.
            parameters.Add("@WRWithExistingLot", null, dbType: DbType.Int32, direction: ParameterDirection.Output);

            db.Execute("LTInsertLTLot", parameters, commandType: CommandType.StoredProcedure);

            // Zero leaves lot.WRWithExistingLot at whatever it held before; any other value is
            // copied onto the lot for the caller to inspect.
            if (parameters.Get<int>("@WRWithExistingLot") != 0)
            {
                lot.WRWithExistingLot = parameters.Get<int>("@WRWithExistingLot");
            }

        }
        public IEnumerable<LTLot> GetLotList(int workRequestID)
        {
            StringBuilder query = new StringBuilder();
            // TravelerClosed of 0 yields "Open"; any other value, NULL included, falls to ELSE and
            // yields "Closed".
            query.Append("SELECT L.*,    U.FirstName + ' ' + U.LastName AS UploadedByName,CASE WHEN TravelerClosed = 0 THEN 'Open' ELSE 'Closed' END AS TravelerStatus ");
            // LEFT JOIN keeps lots whose uploader has no Users row; their UploadedByName then
            // comes back null.
            query.Append("FROM LTLot L LEFT JOIN Users U ON L.LotUploadedBy = U.UserID ");
            // Lots are ordered by lot number within the one work request.
            query.Append("WHERE WorkRequestID = @workRequestID ORDER BY LotNumber  ");
                
            return db.Query<LTLot>(query.ToString(), new { workRequestID }, commandType: CommandType.Text).ToList();
        }

        public IEnumerable<LTLot> GetLotListBasedOnSWRNumber(int swrNumber)
        {
            StringBuilder query = new StringBuilder();
            query.Append("SELECT L.*,    U.FirstName + ' ' + U.LastName AS UploadedByName,CASE WHEN TravelerClosed = 0 THEN 'Open' ELSE 'Closed' END AS TravelerStatus ");
            // Only lots of the current revision of the request are returned, so lots attached to
            // older revisions are left out.
            query.Append("FROM LTWorkRequest WR INNER JOIN  LTLot L ON WR.ID = L.WorkRequestID  AND WR.IsCurrentRevision = 1 ");
            query.Append("LEFT JOIN Users U ON L.LotUploadedBy = U.UserID ");
            // Filtering is by request number across revisions, narrowed to the current one by the
            // join.
            query.Append("WHERE WR.SWRNumber = @SWRNumber ORDER BY LotNumber  ");
            return db.Query<LTLot>(query.ToString(), new { swrNumber }, commandType: CommandType.Text).ToList();
        }

        public IEnumerable<LotWithTraveler> GetLotsWithTraveler(int workRequestID)
        {
            // Returns only lots whose traveler has been generated, ordered by lot number.
            return db.Query<LotWithTraveler>(@"SELECT ID AS LotID, LotNumber FROM LTLot 
                                               WHERE WorkRequestID = @workRequestID AND IsTravelerGenerated =  1
                                               ORDER BY LotNumber ", new { workRequestID }, commandType: CommandType.Text).ToList();
        }

        /// <summary>
        /// Creates the traveler for one lot of a work request on behalf of the given user.
        /// </summary>
        public void CreateTraveler(int ltLotID, int workRequestID, int UserID)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@LTLotID", ltLotID);
            parameters.Add("@WorkRequestID", workRequestID);
            parameters.Add("@UserID", UserID);
            db.Execute("LTCreateLotTraveler", parameters, commandType: CommandType.StoredProcedure);
        }

        public LTLotTravelerHeaderViewModel GetLotTravelerHeaderForUpdate(int ltLotID, int UserID)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@LTLotID", ltLotID);
            parameters.Add("@UserID", UserID);
            // Single throws unless the procedure returns exactly one header row.
            return db.Query<LTLotTravelerHeaderViewModel>("LTGetLotTravelerHeaderForUpdate", parameters, commandType: CommandType.StoredProcedure).Single();
        }

        public LTLotTravelerHeaderViewModel GetLotTravelerHeaderForReadOnly(int ltLotID, int revisionNumber)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@LTLotID", ltLotID);
            parameters.Add("@RevisionNumber", revisionNumber);
            // Read-only header for a specific revision; Single again demands exactly one row.
            return db.Query<LTLotTravelerHeaderViewModel>("LTGetLotTravelerHeaderForReadOnly", parameters, commandType: CommandType.StoredProcedure).Single();
        }

        public IEnumerable<LTLotTravelerHoldSteps> GetLotTravHoldSteps(int ltLotID)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@LTLotID", ltLotID);

            // All hold steps of a lot's traveler as a materialized list.
            return db.Query<LTLotTravelerHoldSteps>("LTGetLotTravelerHoldSteps", parameters, commandType: CommandType.StoredProcedure).ToList();
        }

        public IEnumerable<LTLotTravelerHoldSteps> GetLotTravHoldStepsPending(int ltLotID)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@LTLotID", ltLotID);

            // Hold steps the pending procedure selects for the lot.
            return db.Query<LTLotTravelerHoldSteps>("LTGetLotTravelerHoldStepsPending", parameters, commandType: CommandType.StoredProcedure).ToList();
        }

        public IEnumerable<LTLotTravelerHoldSteps> GetLotTravHoldStepsCompleted(int ltLotID)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@LTLotID", ltLotID);

            // Hold steps the completed procedure selects for the lot.
            return db.Query<LTLotTravelerHoldSteps>("LTGetLotTravelerHoldStepsCompleted", parameters, commandType: CommandType.StoredProcedure).ToList();
        }

        public IEnumerable<LTLotTravelerHoldSteps> GetLotTravelerHolStepsByRevision(int ltLotID, int revisionNumber)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@LTLotID", ltLotID);
            parameters.Add("@RevisionNumber", revisionNumber);

            // Hold steps as they stood in one traveler revision of the lot.
            return db.Query<LTLotTravelerHoldSteps>("LTGetLotTravelerHoldStepsByRevision", parameters, commandType: CommandType.StoredProcedure).ToList();
        }

        /// <summary>
        /// Creates a new traveler revision from the model's current revision and lot and returns
        /// the new revision's ID.
        /// </summary>
        public int CreateLotTravelerRevision(LTLotTravelerHoldSteps model, int userID)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@CurrLotTravelerRevisionID", model.LotTravelerRevisionID);
            parameters.Add("@LTLotID", model.LTLotID);
            parameters.Add("@NewUpdatedBy", userID);
            parameters.Add("@ChangeComments", model.RevisionComments);
            // The model's ID is sent as the input side and replaced by the key the procedure
            // returns.
            parameters.Add("@NewLotTravelerRevisionID", model.ID, dbType: DbType.Int32, direction: ParameterDirection.InputOutput);
            db.Execute("LTCreateLotTravHoldStepsRevision", parameters, commandType: CommandType.StoredProcedure);

            return parameters.Get<int>("@NewLotTravelerRevisionID");
        }

        /// <summary>
        /// Returns the procedure's status code for adding this location and operation to the lot;
        /// the method does not interpret it.
        /// </summary>
        public int CanAddLocationOperation(LTLotTravelerHoldSteps model)
        {
            int result = 0;
            var parameters = new DynamicParameters();
            parameters.Add("@LTLotID", model.LTLotID);
            parameters.Add("@Location", model.Location);
            parameters.Add("@OperSequence", model.OperSequence);
            parameters.Add("@Operation", model.Operation);
            // Starts at 0; whatever the procedure writes is returned unchanged.
            parameters.Add("@Result", result, direction: ParameterDirection.InputOutput);
            db.Execute("LTCanAddLocationOperation", parameters, commandType: CommandType.StoredProcedure);

            result = parameters.Get<int>("@Result");
            return result;
        }

        /// <summary>
        /// Copies or restores the previous revision's contents into the new revision ID inside the
        /// procedure.
        /// </summary>
        public void RestoreLotTravToPrevRevision(int prevLotTravRevID, int newLotTravRevID)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@PrevLotTravelerRevisionID", prevLotTravRevID);
            parameters.Add("@NewLotTravelerRevisionID", newLotTravRevID);
            db.Execute("LTRestoreLotTravToPrevRevision", parameters, commandType: CommandType.StoredProcedure);

        }


        /// <summary>
        /// Updates a traveler hold step within a revision and returns the procedure's status for
        /// the caller to act on, instead of throwing.
        /// </summary>
        public int UpdateRevisedLotTravelerHoldStep(LTLotTravelerHoldSteps model, int userID)
        {
            int result = 0;
            var parameters = new DynamicParameters();
            parameters.Add("@LotTravHoldStepID", model.ID);
            parameters.Add("@NewLocation", model.Location);
            parameters.Add("@NewOperSequence", model.OperSequence);
            parameters.Add("@NewOperation", model.Operation);
            parameters.Add("@NewOperationDescription", model.OperationDescription);
            parameters.Add("@NewChangeInstructions", model.ChangeInstructions);
            parameters.Add("@NewUpdatedBy", userID);

            parameters.Add("@Result", result, direction: ParameterDirection.InputOutput);
            db.Execute("LTUpdateRevisedLotTravelerHoldStep", parameters, commandType: CommandType.StoredProcedure);

            // Unlike the work request writes, -1 is not turned into an exception here.
            result = parameters.Get<int>("@Result");
            return result;
        }

        /// <summary>
        /// Same inputs as UpdateRevisedLotTravelerHoldStep but calls the plain update procedure;
        /// the status is again returned, not checked.
        /// </summary>
        public int UpdateLotTravelerHoldStep(LTLotTravelerHoldSteps model, int userID)
        {
            int result = 0;
            var parameters = new DynamicParameters();
            parameters.Add("@LotTravHoldStepID", model.ID);
            parameters.Add("@NewLocation", model.Location);
            parameters.Add("@NewOperSequence", model.OperSequence);
            parameters.Add("@NewOperation", model.Operation);
            parameters.Add("@NewOperationDescription", model.OperationDescription);
            parameters.Add("@NewChangeInstructions", model.ChangeInstructions);
            parameters.Add("@NewUpdatedBy", userID);

            parameters.Add("@Result", result, direction: ParameterDirection.InputOutput);
            db.Execute("LTUpdateLotTravelerHoldStep", parameters, commandType: CommandType.StoredProcedure);

            result = parameters.Get<int>("@Result");
            return result;
        }
        /// <summary>
        /// Inserts a traveler hold step for the lot; the model's ID is sent as input only, so no
        /// new key is read back, just the status.
        /// </summary>
        public int InsertLotTravelerHoldStep(LTLotTravelerHoldSteps model, int userID)
        {
            int result = 0;
            var parameters = new DynamicParameters();
            parameters.Add("@LTLotTravHoldStepID", model.ID);
            parameters.Add("@LTLotID", model.LTLotID);
            parameters.Add("@Location", model.Location);
            parameters.Add("@OperSequence", model.OperSequence);
            parameters.Add("@Operation", model.Operation);
            parameters.Add("@OperationDescription", model.OperationDescription);
            parameters.Add("@ChangeInstructions", model.ChangeInstructions);
            parameters.Add("@UpdatedBy", userID);

            parameters.Add("@Result", result, direction: ParameterDirection.InputOutput);
            db.Execute("LTInsertLotTravelerHoldStep", parameters, commandType: CommandType.StoredProcedure);

            result = parameters.Get<int>("@Result");
            return result;
        }

        /// <summary>
        /// Removes a lot through one procedure call; what else it removes is decided by the
        /// procedure.
        /// </summary>
        public void DeleteLot(int ltLotID)
        {
            // Delete Lot
            var parameters = new DynamicParameters();
            parameters.Add("@LTLotID", ltLotID);

            db.Execute("LTDeleteLot", parameters, commandType: CommandType.StoredProcedure);
        }

        /// <summary>
        /// Records a task's comments and completion flag for a traveler hold step, attributed to
        /// the given user.
        /// </summary>
        public void UpdateLotTravlerExecution(int lotTravHoldStepID, string taskComments, bool CompletedFlag, int userID)
        {
            var parameters = new DynamicParameters();

            parameters.Add("@LotTravHoldStepID", lotTravHoldStepID);
            parameters.Add("@TaskComments", taskComments);
            parameters.Add("@CompletedFlag", CompletedFlag);
            parameters.Add("@UserID", userID);
            db.Execute("LTUpdateLotTravlerExecution", parameters, commandType: CommandType.StoredProcedure);
        }

        /// <summary>
        /// Reads the PDF header and then its task rows, in that order, from one procedure call for
        /// a given revision.
        /// </summary>
        public LotTravelerPdf GetLotTravlerPdf(int ltLotID, int revisionNumber)
        {
            LotTravelerPdf model;
            DynamicParameters parameters = new DynamicParameters();

            parameters.Add("@LTLotID", ltLotID);
            parameters.Add("@RevisionNumber", revisionNumber);

            using (var multi = db.QueryMultiple("LTGetLotTravelerForPDF", parameters, commandType: CommandType.StoredProcedure))
            {
                // Null when the lot or revision is not found; the task list is then left unread
                // into any model.
                model = multi.Read<LotTravelerPdf>().SingleOrDefault();
                var taskList = multi.Read<LTLotTravelerHoldSteps>().ToList();
                // Tasks are appended only when at least one row exists.
                if (model != null && taskList != null && taskList.Count > 0) { model.Tasklist.AddRange(taskList); }

            }

            return model;
        }


        /// <summary>
        /// Approval history across every revision sharing the request number.
        /// </summary>
        public IEnumerable<ApprovalLogHistory> GetWorkReqApprovalLogHistory(int swrNumber)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@SWRNumber", swrNumber);

            return db.Query<ApprovalLogHistory>("LTGetWorkRequestApprovalLogHistory", parameters, commandType: CommandType.StoredProcedure).ToList();
        }

        /// <summary>
        /// Revision history keyed by request number rather than by a single work request ID.
        /// </summary>
        public IEnumerable<RevisionHistory> GetWorkReqRevisionHistory(int swrNumber)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@SWRNumber", swrNumber);

            return db.Query<RevisionHistory>("LTGetWorkRequestRevHistory", parameters, commandType: CommandType.StoredProcedure).ToList();
        }

        /// <summary>
        /// Revision history of one lot's traveler.
        /// </summary>
        public IEnumerable<RevisionHistory> GetLotTravelerRevisionHistory(int lotID)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@LotID", lotID);

            return db.Query<RevisionHistory>("LTGetLotTravelerRevHistory", parameters, commandType: CommandType.StoredProcedure).ToList();
        }

        /// <summary>
        /// Insert the attachment for the Lot Traveler Hold Step
        /// </summary>
        /// <param name="attachment"></param>
        internal void InsertLotTravLotHoldStepAttachment(LTLotTravAttachment attachment)
        {
            var parameters = new DynamicParameters();
            // The lot traveler hold step key goes in under @LTHoldStepID, and the revision ID ties
            // the file to one traveler revision.
            parameters.Add("@LTHoldStepID", attachment.LTLotTravHoldStepID);
            parameters.Add("@FileName", attachment.FileName);
            parameters.Add("@FileGUID", attachment.FileGUID);
            parameters.Add("@DocType", attachment.DocType);
            parameters.Add("@UploadedByID", attachment.UploadedByID);
            parameters.Add("@LotTravelerRevisionID", attachment.LotTravelerRevisionID);

            db.Execute("LTInsertLotTravHoldStepAttachment", parameters, commandType: CommandType.StoredProcedure);
        }
        /// <summary>
        /// Revision twin of InsertLotTravLotHoldStepAttachment with identical parameters.
        /// </summary>
        internal void InsertLotTravLotHoldStepAttachmentRevision(LTLotTravAttachment attachment)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@LTHoldStepID", attachment.LTLotTravHoldStepID);
            parameters.Add("@FileName", attachment.FileName);
            parameters.Add("@FileGUID", attachment.FileGUID);
            parameters.Add("@DocType", attachment.DocType);
            parameters.Add("@UploadedByID", attachment.UploadedByID);
            parameters.Add("@LotTravelerRevisionID", attachment.LotTravelerRevisionID);

            db.Execute("LTInsertLotTravHoldStepAttachmentRevision", parameters, commandType: CommandType.StoredProcedure);
        }



        /// <summary>
        /// Check if Work Request document is locked by User
        /// </summary>
        internal int IsWorkRequestDocLockedByUser(int workRequestID, int userID)
        {

            var parameters = new DynamicParameters();
            parameters.Add("@WorkRequestID", workRequestID);
            parameters.Add("@UserID", userID);


            // Single requires the procedure to return exactly one integer row; its meaning is left
            // to the caller.
            return db.Query<int>("LTIsWorkRequestDocLockedByUser", parameters, commandType: CommandType.StoredProcedure).Single();
        }

        /// <summary>
        /// Closes a lot's traveler with a reason and returns the procedure's status without
        /// checking it.
        /// </summary>
        internal int CloseTraveler(int ltLotID, int userID, string reason)
        {
            int result = 0;
            var parameters = new DynamicParameters();
            parameters.Add("@LtLotID", ltLotID);
            parameters.Add("@UserID", userID);
            parameters.Add("@Reason", reason);
            parameters.Add("@Result", result, direction: ParameterDirection.InputOutput);
            db.Execute("LTCloseTraveler", parameters, commandType: CommandType.StoredProcedure);

            // Read after Execute, once the procedure has set the status.
            result = parameters.Get<int>("@Result");
            return result;
        }

        internal string GetFileName(string fileGUID, int typeOfDoc)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@FileGUID", fileGUID);
            parameters.Add("@TypeOfDoc", typeOfDoc);
            // Looks a file name up by its GUID and document type; Single throws unless exactly one
            // name matches.
            return db.Query<string>("LTGetFileName", parameters, commandType: CommandType.StoredProcedure).Single();
        }


        /// <summary>
        /// Hands the work request to a new originator, recording comments and the acting user in a
        /// single procedure call.
        /// </summary>
        public void ReassignOriginator(int workRequestID, int newOriginatorID, string comments, int userID)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@WorkRequestID", workRequestID);
            parameters.Add("@NewOriginatorID", newOriginatorID);
            parameters.Add("@Comments", comments);
            parameters.Add("@UserID", userID);

            db.Execute("LTReassignOriginator", parameters, commandType: CommandType.StoredProcedure);
        }

    }
}
