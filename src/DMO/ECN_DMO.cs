/*
 * Reads and writes ECN and TECN change documents in SQL Server through Dapper, mostly by calling
 * stored procedures and in a few places by running inline SQL. Every method uses the one
 * connection held in the db field. Dapper opens and closes that connection around each call,
 * except in UpdateECN, which opens it inside a TransactionScope and closes it afterwards. A
 * document is created with InsertECN, which only obtains its number, and is then filled by
 * UpdateECN, which writes the header and replaces each child ID list. GetECN and GetECNForRead
 * read the header and the same lists back in a fixed result-set order. The submit, resubmit,
 * cancellation and extension methods build a sub-role clause through WorkflowDMO for non-ECN
 * document types, run a procedure, and return the approver count it reports.
 */
using Dapper;
using Fab2ApprovalSystem.Models;
using Fab2ApprovalSystem.Utilities;
using Fab2ApprovalSystem.ViewModels;
using Fab2ApprovalSystem.Misc;
using eDocTypes = Fab2ApprovalSystem.Misc.GlobalVars.DocumentType;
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
    /// Holds no state beyond its connection and WorkflowDMO, so each instance works through one
    /// connection.
    /// </summary>
    public  class ECN_DMO
    {
        /// <summary>
        /// The connection string is read when the instance is built. If the "FabApprovalConnection"
        /// entry is missing, ConnectionStrings returns null and construction fails with a
        /// NullReferenceException. Because every method shares this connection, calls on one
        /// instance must not overlap.
        /// </summary>
        IDbConnection db = new SqlConnection(ConfigurationManager.ConnectionStrings["FabApprovalConnection"].ConnectionString);

        private WorkflowDMO wfDMO = new WorkflowDMO();
        /// <summary>
        /// Sends only ECNNumber and OriginatorID. The other fields of the passed object are not
        /// stored here; UpdateECN is the method in this class that writes them. Returns the same
        /// object with ECNNumber replaced by the number the procedure reports.
        /// </summary>
        internal ECN InsertECN(ECN ecn)
        {
            DynamicParameters parameters = new DynamicParameters();

            // InputOutput sends the model's current number and lets ECNInsertItem overwrite it.
            // For example, a model holding 0 comes back with whatever number the procedure
            // assigns.
            parameters.Add("@ECNNumber", ecn.ECNNumber, dbType: System.Data.DbType.Int32, direction: System.Data.ParameterDirection.InputOutput);
            parameters.Add("@OriginatorID", ecn.OriginatorID);
        
            db.Execute("ECNInsertItem", parameters,
                        commandType: System.Data.CommandType.StoredProcedure);

            // Read after Execute, because output values are only filled once the command has run.
            ecn.ECNNumber = parameters.Get<int>("@ECNNumber");

            return ecn;
        }

        /// <summary>
        /// Writes the header through ECNUpdate, then replaces seven link sets: departments,
        /// modules, areas, technologies, acknowledgement-by, training-by and product families. Each
        /// set is rewritten the same way. All rows for the ECN are deleted, then one insert call is
        /// made per ID in the model's list. A null list is therefore treated like an empty one and
        /// leaves the set empty. A duplicate ID produces a duplicate insert call.
        /// </summary>
        internal void UpdateECN(ECN ecn)
        {
            DynamicParameters parameters = new DynamicParameters();
            // Create a new transaction scope
            using (TransactionScope scope = new TransactionScope())
            {
                // Opening inside the scope is what enlists the connection in the ambient
                // transaction. SqlConnection.Open throws if the connection is already open, so the
                // method expects to find db closed.
                db.Open();
                // The header parameters map one to one onto model properties. A null property is
                // sent to the procedure as a database null.
                parameters.Add("@ECNNumber", ecn.ECNNumber);
               
                parameters.Add("@Title", ecn.Title);
                parameters.Add("@IsECN", ecn.IsECN);
                parameters.Add("@IsTECN", ecn.IsTECN);
                parameters.Add("@IsEmergencyTECN", ecn.IsEmergencyTECN);
                parameters.Add("@ExpirationDate", ecn.ExpirationDate);
                parameters.Add("@ExtensionDate", ecn.ExtensionDate);
                parameters.Add("@CancellationDate", ecn.CancellationDate);
                parameters.Add("@AcknowledgementRequired", ecn.AcknowledgementRequired);
                parameters.Add("@TrainingRequired", ecn.TrainingRequired);
                // This single AreaID is a header column and is separate from the AreaIDs link list
                // that is rewritten below; the same split holds for TechnologyID and
                // TechnologyIDs.
                parameters.Add("@AreaID", ecn.AreaID);
                parameters.Add("@TechnologyID", ecn.TechnologyID);
                parameters.Add("@PCRBRequired", ecn.PCRBRequired);
                parameters.Add("@PCRBNumber", ecn.PCRBNumber);
                parameters.Add("@TestProgramChangeRequired", ecn.TestProgramChangeRequired);
                parameters.Add("@MetrologyChangeRequired", ecn.MetrologyChangeRequired);
                parameters.Add("@SPCChangeRequired", ecn.SPCChangeRequired);
                parameters.Add("@NewPartFlowRequired", ecn.NewPartFlowRequired);
                parameters.Add("@SPNChangeRequired", ecn.SPNChangeRequired);
                parameters.Add("@ImplementationDetails", ecn.ImplementationDetails);
                parameters.Add("@ImpactOnEnvironment", ecn.ImpactOnEnvironment);
                parameters.Add("@ImpactOnEnvironmentDescription", ecn.ImpactOnEnvironmentDescription);
                parameters.Add("@ImpactOnCapacity", ecn.ImpactOnCapacity);
                parameters.Add("@ImpactOnCapacityDescription", ecn.ImpactOnCapacityDescription);
                parameters.Add("@IsMA", ecn.IsMA);
                parameters.Add("@IsRH", ecn.IsRH);
                parameters.Add("@IsAU", ecn.IsAU);
                parameters.Add("@IsIndustrial", ecn.IsIndustrial);
                parameters.Add("@MaterialConsumptionChangeRequired", ecn.MaterialConsumptionChangeRequired);
                parameters.Add("@MaterialConsumptionChangeDescription", ecn.MaterialConsumptionChangeDescription);
                parameters.Add("@ReasonForChange", ecn.ReasonForChange);
                parameters.Add("@DescriptionOfChange", ecn.DescriptionOfChange);
                parameters.Add("@NotAFlowChange", ecn.NotAFlowChange);
                parameters.Add("@AttachECN_TECNToLots", ecn.AttachECN_TECNToLots);
                parameters.Add("@SPNFlowChangeAtSingleStep", ecn.SPNFlowChangeAtSingleStep);
                parameters.Add("@SPNFlowChangeAtMultipleSteps", ecn.SPNFlowChangeAtMultipleSteps);
                parameters.Add("@CategoryID", ecn.CategoryID);
                parameters.Add("@FIChangeRequired", ecn.FIChangeRequired);
                parameters.Add("@NumberOfLotsAffected", ecn.NumberOfLotsAffected);
                parameters.Add("@RecipeChange", ecn.RecipeChange);
                parameters.Add("@IsDocEC", ecn.IsDocEC);
                db.Execute("ECNUpdate", parameters,
                            commandType: System.Data.CommandType.StoredProcedure);

                // Delete existing
                parameters = new DynamicParameters();
                parameters.Add("@ECNNumber", ecn.ECNNumber);
                // The delete runs before any insert, so IDs that were removed from the model do
                // not survive. With the model's list {3, 5}, the table ends up holding exactly 3
                // and 5 for this ECN.
                db.Execute("ECNDeleteAffectedDepartments", parameters,
                            commandType: System.Data.CommandType.StoredProcedure);

                // A null DepartmentIDs skips the inserts, but the delete above has already run, so
                // the ECN is left with no departments.
                if (ecn.DepartmentIDs!=null)
                {
                    foreach (int deptID in ecn.DepartmentIDs)
                    {
                        parameters = new DynamicParameters();
                        parameters.Add("@ECNNumber", ecn.ECNNumber);
                        parameters.Add("@DepartmentID", deptID);
                        db.Execute("ECNInsertAffectedDepartments", parameters,
                                    commandType: System.Data.CommandType.StoredProcedure);
                    }
                }

                // Delete existing
                parameters = new DynamicParameters();
                parameters.Add("@ECNNumber", ecn.ECNNumber);
                db.Execute("ECNDeleteAffectedModules", parameters,
                            commandType: System.Data.CommandType.StoredProcedure);

                // The same delete-then-insert pattern as departments applies, keyed by @ModuleID.
                if (ecn.ModuleIDs != null)
                {
                    foreach (int moduleID in ecn.ModuleIDs)
                    {
                        parameters = new DynamicParameters();
                        parameters.Add("@ECNNumber", ecn.ECNNumber);
                        parameters.Add("@ModuleID", moduleID);
                        db.Execute("ECNInsertAffectedModules", parameters,commandType: System.Data.CommandType.StoredProcedure);
                    }
                }


                // The list is read into a local once. The delete runs whether or not the list is
                // null.
                var areaIDs = ecn.AreaIDs;
                    // Delete existing
                    parameters = new DynamicParameters();
                    parameters.Add("@ECNNumber", ecn.ECNNumber);
                    db.Execute("ECNDeleteAffectedAreas", parameters,
                                commandType: System.Data.CommandType.StoredProcedure);

                if(areaIDs != null)
                {
                    foreach (int areaID in areaIDs)
                    {
                        parameters = new DynamicParameters();
                        parameters.Add("@ECNNumber", ecn.ECNNumber);
                        parameters.Add("@AreaID", areaID);
                        db.Execute("ECNInsertAffectedAreas", parameters,
                                    commandType: System.Data.CommandType.StoredProcedure);
                    }
                }

                // Technologies follow the same replace-all pattern, keyed by @TechnologyID.
                var techIDs = ecn.TechnologyIDs;
                // Delete existing
                parameters = new DynamicParameters();
                parameters.Add("@ECNNumber", ecn.ECNNumber);
                db.Execute("ECNDeleteAffectedTechnologies", parameters,
                            commandType: System.Data.CommandType.StoredProcedure);

                if (techIDs != null)
                {
                    foreach (int techID in techIDs)
                    {
                        parameters = new DynamicParameters();
                        parameters.Add("@ECNNumber", ecn.ECNNumber);
                        parameters.Add("@TechnologyID", techID);
                        db.Execute("ECNInsertAffectedTechnologies", parameters,
                                    commandType: System.Data.CommandType.StoredProcedure);
                    }
                }


                // Acknowledgement-by links are replaced in full, using @AcknowledgementByID.
                var ackIDs = ecn.AcknowledgementByIDs;
                // Delete existing
                parameters = new DynamicParameters();
                parameters.Add("@ECNNumber", ecn.ECNNumber);
                db.Execute("ECNDeleteAcknowledgementBy", parameters,
                            commandType: System.Data.CommandType.StoredProcedure);

                if (ackIDs != null)
                {
                    foreach (int ackID in ackIDs)
                    {
                        parameters = new DynamicParameters();
                        parameters.Add("@ECNNumber", ecn.ECNNumber);
                        parameters.Add("@AcknowledgementByID", ackID);
                        db.Execute("ECNInsertAcknowledgementBy", parameters,
                                    commandType: System.Data.CommandType.StoredProcedure);
                    }
                }

               

                // Training-by links are replaced in full, using @TrainingByID.
                var trainingIDs = ecn.TrainingByIDs;
                // Delete existing
                parameters = new DynamicParameters();
                parameters.Add("@ECNNumber", ecn.ECNNumber);
                db.Execute("ECNDeleteTrainingBy", parameters,
                            commandType: System.Data.CommandType.StoredProcedure);

                if (trainingIDs != null)
                {
                    foreach (int trainingID in trainingIDs)
                    {
                        parameters = new DynamicParameters();
                        parameters.Add("@ECNNumber", ecn.ECNNumber);
                        parameters.Add("@TrainingByID", trainingID);
                        db.Execute("ECNInsertTrainingBy", parameters,
                                    commandType: System.Data.CommandType.StoredProcedure);
                    }
                }


                // Product family links are the last set rewritten before the transaction is
                // completed.
                var pfIDs = ecn.ProductFamilyIDs;
                // Delete existing
                parameters = new DynamicParameters();
                parameters.Add("@ECNNumber", ecn.ECNNumber);
                db.Execute("ECNDeleteAffectedProductFamilies", parameters,
                            commandType: System.Data.CommandType.StoredProcedure);

                if (pfIDs != null)
                {
                    foreach (int pfID in pfIDs)
                    {
                        parameters = new DynamicParameters();
                        parameters.Add("@ECNNumber", ecn.ECNNumber);
                        parameters.Add("@ProductFamilyID", pfID);
                        db.Execute("ECNInsertAffectedProductFamilies", parameters,
                                    commandType: System.Data.CommandType.StoredProcedure);
                    }
                }
                // Every Execute call above must succeed before Complete is reached. If any
                // procedure throws, the scope is disposed without completing and the whole update
                // rolls back, including the header from ECNUpdate and the deletes already done.
                // The shared connection is opened at the start of the scope, so it enlists
                // in this transaction.
                scope.Complete();
            }
            // Runs after the scope has been disposed. Leaving db closed lets later Dapper calls on
            // this instance open it per call.
            db.Close();

           
        }

        internal ECN GetECN(int ecnNumber,out int isITAR,int userID)
        {
            isITAR = (int)eITAR.ITARNotAllowedForUser;
            ECN ecn;
            DynamicParameters parameters  = new DynamicParameters();
            parameters.Add("@ECNNumber", ecnNumber);
            parameters.Add("@UserID", userID);
            parameters.Add("@IsITAR", isITAR, dbType: System.Data.DbType.Int32, direction: System.Data.ParameterDirection.InputOutput);

         
            // The result sets must be read in the order the procedure selects them: the header,
            // then departments, modules, areas, technologies, acknowledgement-by, training-by and
            // product families. Reading them in a different order would put IDs into the wrong
            // list.
            using (var multi = db.QueryMultiple("ECNGetItem",parameters,
                            commandType: System.Data.CommandType.StoredProcedure))
            {
                // SingleOrDefault gives null for no row and throws if the procedure returns more
                // than one header row.
                ecn = multi.Read<ECN>().SingleOrDefault();
                var departmentIDs = multi.Read<int>().ToList();
                // Empty lists leave the model's lists untouched. AddRange is called directly on
                // ecn.DepartmentIDs, so that list must already exist when Dapper builds the ECN.
                // The same holds for the six lists below.
                if ((ecn != null) && (departmentIDs != null) && (departmentIDs.Count > 0)) ecn.DepartmentIDs.AddRange(departmentIDs);

                var moduleIDs = multi.Read<int>().ToList();
                if ((ecn != null) && (moduleIDs != null) && (moduleIDs.Count > 0)) ecn.ModuleIDs.AddRange(moduleIDs);

                var areaIDs = multi.Read<int>().ToList();
                if ((ecn != null) && (areaIDs != null) && (areaIDs.Count > 0)) ecn.AreaIDs.AddRange(areaIDs);

                var techIDs = multi.Read<int>().ToList();
                if ((ecn != null) && (techIDs != null) && (techIDs.Count > 0)) ecn.TechnologyIDs.AddRange(techIDs);

                var ackIDs = multi.Read<int>().ToList();
                if ((ecn != null) && (ackIDs != null) && (ackIDs.Count > 0)) ecn.AcknowledgementByIDs.AddRange(ackIDs);

                var trainingIDs = multi.Read<int>().ToList();
                if ((ecn != null) && (trainingIDs != null) && (trainingIDs.Count > 0)) ecn.TrainingByIDs.AddRange(trainingIDs);

                var pfIDs = multi.Read<int>().ToList();
                if ((ecn != null) && (pfIDs != null) && (pfIDs.Count > 0)) ecn.ProductFamilyIDs.AddRange(pfIDs);

            }
            // Read after the reader is disposed, because ADO.NET fills output parameters only once
            // the result sets have been consumed and closed.
            isITAR = parameters.Get<int>("@IsITAR");
            return ecn;
        }

        public  int PCRBExists(int pcrb)
        {           
            int pcrbExists = 0;
            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@PCRB", pcrb);
            parameters.Add("@Result", pcrbExists, dbType: System.Data.DbType.Int32, direction: System.Data.ParameterDirection.InputOutput);
            db.Execute("ECNPCRBExists", parameters, commandType: System.Data.CommandType.StoredProcedure);

            pcrbExists = parameters.Get<int>("@Result");
            return pcrbExists;
        }

        /// <summary>
        /// Has the same shape and the same result-set order as GetECN but calls ECNGetItemForRead.
        /// Any change to the read order must be made in both methods and both procedures.
        /// </summary>
        internal ECN GetECNForRead(int ecnNumber, out int isITAR, int userID)
        {
            isITAR = (int)eITAR.ITARNotAllowedForUser;
            ECN ecn;
            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@ECNNumber", ecnNumber);
            parameters.Add("@UserID", userID);
            parameters.Add("@IsITAR", isITAR, dbType: System.Data.DbType.Int32, direction: System.Data.ParameterDirection.InputOutput);


            // Reading from the same connection field means this call must not overlap another call
            // on the same instance.
            using (var multi = db.QueryMultiple("ECNGetItemForRead", parameters,
                            commandType: System.Data.CommandType.StoredProcedure))
            {
                ecn = multi.Read<ECN>().SingleOrDefault();
                var departmentIDs = multi.Read<int>().ToList();
                if ((ecn != null) && (departmentIDs != null) && (departmentIDs.Count > 0)) ecn.DepartmentIDs.AddRange(departmentIDs);

                var moduleIDs = multi.Read<int>().ToList();
                if ((ecn != null) && (moduleIDs != null) && (moduleIDs.Count > 0)) ecn.ModuleIDs.AddRange(moduleIDs);

                var areaIDs = multi.Read<int>().ToList();
                if ((ecn != null) && (areaIDs != null) && (areaIDs.Count > 0)) ecn.AreaIDs.AddRange(areaIDs);

                var techIDs = multi.Read<int>().ToList();
                if ((ecn != null) && (techIDs != null) && (techIDs.Count > 0)) ecn.TechnologyIDs.AddRange(techIDs);

                var ackIDs = multi.Read<int>().ToList();
                if ((ecn != null) && (ackIDs != null) && (ackIDs.Count > 0)) ecn.AcknowledgementByIDs.AddRange(ackIDs);

                var trainingIDs = multi.Read<int>().ToList();
                if ((ecn != null) && (trainingIDs != null) && (trainingIDs.Count > 0)) ecn.TrainingByIDs.AddRange(trainingIDs);

                var pfIDs = multi.Read<int>().ToList();
                if ((ecn != null) && (pfIDs != null) && (pfIDs.Count > 0)) ecn.ProductFamilyIDs.AddRange(pfIDs);

            }
            // As in GetECN, the ITAR value is only valid after the using block has closed the
            // reader.
            isITAR = parameters.Get<int>("@IsITAR");
            return ecn;
        }

        /// <summary>
        /// Reads ten result sets from ECNGetPdfItem in fixed order: the header, department names,
        /// module names, attachment names, approval log rows, then area, technology,
        /// acknowledgement, training and product family names. Attachments and approval log rows
        /// are appended to lists on the model; the other name lists are flattened into strings.
        /// </summary>
        internal ECNPdf GetECNPdf(int ecnNumber)
        {
            ECNPdf ecn;
            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@ECNNumber", ecnNumber);
            using (var multi = db.QueryMultiple("ECNGetPdfItem", parameters,
                            commandType: System.Data.CommandType.StoredProcedure))
            {
                // The header is read first. Every later set is still consumed, so the reader
                // advances correctly even when no header row is found.
                ecn = multi.Read<ECNPdf>().SingleOrDefault();
                var departments = multi.Read<string>().ToList();
                var modules = multi.Read<string>().ToList();
                var attachments = multi.Read<string>().ToList();
                // Attachments and the approval log are appended to lists that must already exist
                // on ECNPdf.
                if ((ecn != null) && (attachments != null) && (attachments.Count > 0)) ecn.Attachments.AddRange(attachments);

                var approvalLog = multi.Read<ECNApprovalLog>().ToList();
                if ((ecn != null) && (approvalLog != null) && (approvalLog.Count > 0)) ecn.Approvalog.AddRange(approvalLog);



                // These five sets come after the approval log, so their reads must stay below it.
                var areas = multi.Read<string>().ToList();
                var technologies = multi.Read<string>().ToList();
                var acknowledgements = multi.Read<string>().ToList();
                var trainings = multi.Read<string>().ToList();
                var pdFamilies = multi.Read<string>().ToList();

                // A missing ECN row gives null. Modules and departments are joined with ", " and
                // the other lists with "," alone. For example, modules A and B become "A, B",
                // while areas A and B become "A,B".
                if (ecn == null)
                    return null;
                ecn.AffectedModules = string.Join(", ", modules.ToArray());
                ecn.AffectedDepartments = string.Join(", ", departments.ToArray());
                ecn.AffectedAreas = string.Join(",", areas.ToArray());
                ecn.AffectedTechnologies = string.Join(",", technologies.ToArray());
                ecn.TrainingBy = string.Join(",", trainings.ToArray());
                ecn.AcknowledgementBy = string.Join(",", acknowledgements.ToArray());
                ecn.AffectedProductFamilies = string.Join(",", pdFamilies.ToArray());

            }
            // Returns null when ECNGetPdfItem produced no header row, because of the early return
            // inside the using block.
            return ecn;
        }
        /// <summary>
        /// Unlike the three-argument overload, this one uses Single, which throws
        /// InvalidOperationException when ECNGetECNData returns zero rows or more than one. It also
        /// reads no ID lists, so the model's collections stay as the model creates them.
        /// </summary>
        internal ECN GetECN(int ecnNumber)
        {
            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@ECNNumber", ecnNumber);
            return db.Query<ECN>("ECNGetECNData", parameters, commandType: CommandType.StoredProcedure).Single();
        }

        /// <summary>
        /// These lookup lists come straight from stored procedures with no parameters, and each
        /// returns every row.
        /// </summary>
        internal List<ECNAffectedDeparmtent> GetDepartments()
        {
            return db.Query<ECNAffectedDeparmtent>("ECNGetDepartments", null, commandType: CommandType.StoredProcedure).ToList();
        }

        internal List<ECNAffectedModule> GetModules()
        {
            return db.Query<ECNAffectedModule>("ECNGetModules", null, commandType: CommandType.StoredProcedure).ToList();
        }

        internal List<ECNCategory> GetCategories()
        {
            return db.Query<ECNCategory>("ECNGetCategories", null, commandType: CommandType.StoredProcedure).ToList();
        }

        /// <summary>
        /// Inline SQL that lists areas sorted by name.
        /// </summary>
        internal List<ECNArea> GetECNAreas()
        {
            var sql = new StringBuilder("SELECT AreaID , Area FROM ECNArea ORDER BY Area");
            return db.Query<ECNArea>(sql.ToString()).ToList();
        }

        /// <summary>
        /// DISTINCT collapses rows where both TechnologyID and Technology repeat. Rows that share a
        /// TechnologyID but differ in name are still both returned.
        /// </summary>
        internal List<ECNTechnology> GetECNTechnologies()
        {
            var sql = new StringBuilder("SELECT DISTINCT TechnologyID, Technology FROM ECNTechnology ORDER BY Technology");
            return db.Query<ECNTechnology>(sql.ToString()).ToList();
        }

        /// <summary>
        /// A single lookup table serves both the acknowledgement-by and training-by choices.
        /// </summary>
        internal List<ECNAcknowledgementTrainingBy> GetECNAcknowledgementTrainingBy()
        {
            var sql = new StringBuilder("SELECT DISTINCT AcknowledgementTrainingByID, AcknowledgementTrainingBy FROM ECNAcknowledgementTrainingBy ORDER BY AcknowledgementTrainingBy");
            return db.Query<ECNAcknowledgementTrainingBy>(sql.ToString()).ToList();
        }

        /// <summary>
        /// SQL Server CONVERT style 101 turns UploadDate into mm/dd/yyyy text. For example, an
        /// upload on the fifth of March of a year is returned as "03/05/" followed by the
        /// four-digit year. The inner join drops any attachment whose UserID has no matching Users
        /// row.
        /// </summary>
        public IEnumerable<ECNAttachment> GetECNAttachments(int ecnNumber)
        {
            var sql = new StringBuilder();
            sql.Append("SELECT A.AttachmentID, A.ECNNumber, A.FileName, A.UserID, CONVERT(VARCHAR(10), A.UploadDate, 101) AS UploadDate, U.FirstName + ' ' + U.LastName AS FullName ");
            sql.Append("FROM ECNAttachment A INNER JOIN Users U ON A.UserID  =  U.UserID WHERE ECNNumber = @ECNNumber  ");

            // The ECN number is bound as a parameter rather than pasted into the text. The
            // declared type is IEnumerable, but the value returned is a materialized List.
            return db.Query<ECNAttachment>(sql.ToString(), new { ECNNumber = ecnNumber }).ToList();
        }

        /// <summary>
        /// Returns the history rows from ECNGetECNApprovalLogHistory, already materialized.
        /// </summary>
        public IEnumerable<ApprovalLogHistory> GetECNApprovalLogHistory(int ecnNumber)
        {
            DynamicParameters dynParams = new DynamicParameters();
            dynParams.Add("@ECNNumber", ecnNumber);


            return db.Query<ApprovalLogHistory>("ECNGetECNApprovalLogHistory", dynParams, commandType: CommandType.StoredProcedure).ToList();
        }

        /// <summary>
        /// Deletes by attachment ID only; the ECN number is not checked here.
        /// </summary>
        public void DeleteECNAttachment(int attachmentID)
        {
            DynamicParameters dynParams = new DynamicParameters();
            dynParams.Add("@AttachmentID", attachmentID);

            db.Execute("ECNDeleteAttachment", dynParams, commandType: CommandType.StoredProcedure);
        }

        /// <summary>
        /// Only ECNNumber, UserID and FileName are sent, so the upload date and attachment ID have
        /// to come from the procedure or the table.
        /// </summary>
        public void InsertECNAttachment(ECNAttachment attach)
        {
            DynamicParameters dynParams = new DynamicParameters();
            dynParams.Add("@ECNNumber", attach.ECNNumber);
            dynParams.Add("@UserID", attach.UserID);
            dynParams.Add("@FileName", attach.FileName);

            db.Execute("ECNInsertAttachment", dynParams, commandType: CommandType.StoredProcedure);
        }

        /// <summary>
        /// Returns one string per row from the procedure, in the order the procedure gives them.
        /// </summary>
        public List<string> GetRejectionOrginatorEmailList(int ecnNumber)
        {
            DynamicParameters dynParams = new DynamicParameters();
            dynParams.Add("@ECNNumber", ecnNumber);


            return db.Query<string>("ECNGetRejectionOrginatorEmailList", dynParams, commandType: CommandType.StoredProcedure).ToList();
        }
        public int SubmitDocument(int issueID, int userID, int documentType, out int allowedITAR)
        {
            allowedITAR = (int)eITAR.ITARAllowed;
            string subRoleCategories = "";
            // For ECN documents the clause stays an empty string. Every other document type gets
            // its clause from WorkflowDMO.GetSubRoleItems.
            if (documentType != (int)eDocTypes.ECN)
            {
                subRoleCategories = wfDMO.GetSubRoleItems(issueID, documentType);
                
            }
            int appoverCount = 0;
            DynamicParameters dynParams = new DynamicParameters();
            dynParams.Add("@ECNNumber", issueID);
            dynParams.Add("@UserID", userID);
            dynParams.Add("@DocumentTypeID", documentType);
            dynParams.Add("@SubRoleCategoriesClause", subRoleCategories);
            // Output direction means the initial 0 is not sent; the value is only available after
            // Execute.
            dynParams.Add("@AppoverCount", appoverCount, dbType: System.Data.DbType.Int32, direction: System.Data.ParameterDirection.Output);
            dynParams.Add("@AllowedITAR", allowedITAR, dbType: System.Data.DbType.Int32, direction: System.Data.ParameterDirection.Output);

            db.Execute("ECNSubmitForApproval", dynParams, commandType: CommandType.StoredProcedure);

            appoverCount = dynParams.Get<int>("@AppoverCount");
            allowedITAR = dynParams.Get<int>("@AllowedITAR");

            return appoverCount;
        }

        /// <summary>
        /// Resubmits through ECNReSubmitForApproval, which can also produce a new ECN number,
        /// returned through newECNNumber. Unlike SubmitDocument, no ITAR output is declared, so
        /// allowedITAR always comes back as ITARAllowed.
        /// </summary>
        public int ReSubmitDocument(int issueID, int userID, int documentType, out int allowedITAR,string descriptionOfChange,string reasonForChange, string ecnTypeString, out int  newECNNumber,int categoryId)
        {
            newECNNumber = 0;
            allowedITAR = (int)eITAR.ITARAllowed;
            string subRoleCategories = "";
            if (documentType != (int)eDocTypes.ECN)
            {
                subRoleCategories = wfDMO.GetSubRoleItems(issueID, documentType);                
            }
            int appoverCount = 0;
            DynamicParameters dynParams = new DynamicParameters();
            dynParams.Add("@ECNNumber", issueID);
            dynParams.Add("@UserID", userID);
            dynParams.Add("@DocumentTypeID", documentType);
            dynParams.Add("@SubRoleCategoriesClause", subRoleCategories);
            dynParams.Add("@AppoverCount", appoverCount, dbType: System.Data.DbType.Int32, direction: System.Data.ParameterDirection.Output);
            dynParams.Add("@DescriptionOfChange", descriptionOfChange);
            dynParams.Add("@ReasonForChange", reasonForChange);
            dynParams.Add("@NewECNTypeString", ecnTypeString);
            // The name has no "@" but is read back as "@NewECNNumber". Both forms refer to the
            // same parameter because Dapper strips a leading "@" from parameter names. No dbType
            // is given, so the type is inferred from the int value.
            dynParams.Add("NewECNNumber", newECNNumber, direction: System.Data.ParameterDirection.Output);
            dynParams.Add("@CategoryID", categoryId);

            db.Execute("ECNReSubmitForApproval", dynParams, commandType: CommandType.StoredProcedure);

            appoverCount = dynParams.Get<int>("@AppoverCount");
            newECNNumber = dynParams.Get<int>("@NewECNNumber");

            return appoverCount;
        }

        /// <summary>
        /// Sends the current step and the operation type to ECNSubmitCancellation_Expiration, a
        /// single procedure that handles both cancellation and expiration. Returns the approver
        /// count it reports.
        /// </summary>
        public int SubmitForCancellation(int issueID, byte currentStep, int userID, int documentType, string ecnType,int TECNOperationType)
        {
            string subRoleCategories = "";
            if (documentType != (int)eDocTypes.ECN)
            {
                subRoleCategories = wfDMO.GetSubRoleItems(issueID, documentType);
                
            }
            int appoverCount = 0;
            DynamicParameters dynParams = new DynamicParameters();
            dynParams.Add("@ECNNumber", issueID);
            dynParams.Add("@UserID", userID);
            dynParams.Add("@DocumentTypeID", documentType);
            dynParams.Add("@ECNType", ecnType);
            dynParams.Add("@Step", currentStep);
            dynParams.Add("@SubRoleCategoriesClause", subRoleCategories);
            dynParams.Add("@OperationType", TECNOperationType);
            dynParams.Add("@AppoverCount", appoverCount, dbType: System.Data.DbType.Int32, direction: System.Data.ParameterDirection.Output);

            db.Execute("ECNSubmitCancellation_Expiration", dynParams, commandType: CommandType.StoredProcedure);

            appoverCount = dynParams.Get<int>("@AppoverCount");

            return appoverCount;
        }
        /// <summary>
        /// Submits a TECN extension with the requested date and returns the approver count.
        /// </summary>
        public int SubmitTECNExtensionDocument(int issueID, int userID, int documentType, DateTime extensionDate)
        {
            string subRoleCategories = "";
            if (documentType != (int)eDocTypes.ECN)
            {
                subRoleCategories = wfDMO.GetSubRoleItems(issueID, documentType);
                
            }
            int appoverCount = 0;
            DynamicParameters dynParams = new DynamicParameters();
            dynParams.Add("@ECNNumber", issueID);
            dynParams.Add("@UserID", userID);
            dynParams.Add("@DocumentTypeID", documentType);
            dynParams.Add("@TECNExtensionDate", extensionDate);
            dynParams.Add("@SubRoleCategoriesClause", subRoleCategories);            
            dynParams.Add("@AppoverCount", appoverCount, dbType: System.Data.DbType.Int32, direction: System.Data.ParameterDirection.Output);

            db.Execute("ECN_TECNExtensionSubmitForApproval", dynParams, commandType: CommandType.StoredProcedure);

            appoverCount = dynParams.Get<int>("@AppoverCount");

            return appoverCount;
        }

        /// <summary>
        /// Stores only the implementation details for the ECN. No other field is sent.
        /// </summary>
        public void SaveAfterSubmitByApprover(int ecnNumber, string implementationDetails) 
        {
            DynamicParameters dynParams = new DynamicParameters();
            dynParams.Add("@ECNNumber", ecnNumber);
            dynParams.Add("@ImplementationDetails", implementationDetails);
            

            db.Execute("ECNSaveAfterSubmitByApprover", dynParams, commandType: CommandType.StoredProcedure);
            
        }

        /// <summary>
        /// Passes the extension date to ECN_TECNExtensionLogUpdate.
        /// </summary>
        public void TECNExtensionLog(int ecnNumber, DateTime extensionDate)
        {
            DynamicParameters dynParams = new DynamicParameters();
            dynParams.Add("@ECNNumber", ecnNumber);
            dynParams.Add("@ExtensionDate", extensionDate);
            

            db.Execute("ECN_TECNExtensionLogUpdate", dynParams, commandType: CommandType.StoredProcedure);

        }

        /// <summary>
        /// Deletion is handled entirely by ECNDeleteDocument, given the user, the number and the
        /// type string.
        /// </summary>
        public void DeleteDocument(int ecnNumber, int userid, string ecnTypeString)
        {
            DynamicParameters dynParams = new DynamicParameters();
            dynParams.Add("@UserID", userid);
            dynParams.Add("@ECNNumber", ecnNumber);
            dynParams.Add("@ECNType", ecnTypeString);
            

            db.Execute("ECNDeleteDocument", dynParams, commandType: CommandType.StoredProcedure);
        }

        /// <summary>
        /// Only the exact, case-sensitive strings "ECN" and "TECN" select an update statement. Both
        /// statements set IsEmergencyTECN to 0 and set exactly one of IsECN or IsTECN to 1.
        /// </summary>
        public void UpdateECNType(int ecnNumber, string ecnType)
        {
            string sql = "";
            if (ecnType == "ECN")
            {
                sql = "UPDATE ECN SET IsECN = 1 , IsTECN = 0, IsEmergencyTECN = 0 WHERE ECNNumber = @ECNNumber ";
            }
            else if (ecnType == "TECN")
            {
                sql = "UPDATE ECN SET IsECN = 0 , IsTECN = 1, IsEmergencyTECN = 0 WHERE ECNNumber = @ECNNumber ";
            }

            // Runs as plain text with the number bound as @ECNNumber.
            db.Execute(sql, new { ECNNumber = ecnNumber }, commandType: CommandType.Text);
        }
        

        /// <summary>
        /// Hands the document type and type string to ECNSetToExecutionStep. This class does not
        /// check the current step first.
        /// </summary>
        public void SetToExecutionStep(int ecnNumber, int userid, int documentType , string ecnTypeString)
        {
            DynamicParameters dynParams = new DynamicParameters();
            dynParams.Add("@ECNNumber", ecnNumber);
            dynParams.Add("@UserID", userid);
            dynParams.Add("@DocumentType", documentType);
            dynParams.Add("@ECNType", ecnTypeString);
            

            db.Execute("ECNSetToExecutionStep", dynParams, commandType: CommandType.StoredProcedure);
        }

        /// <summary>
        /// Records an approval through the shared UpdateApproval procedure. Unlike the submit
        /// methods, it fetches the sub-role clause for every document type, including ECN. The
        /// return value says whether this user was the last approver in the current step. lastStep
        /// reports whether the step was the final one.
        /// </summary>
        public bool ECNApproveCancelled_ExpiredDocument(int issueID, byte step, string comments, out bool lastStep, int userID, int documentType)
        {
            
            string subRoleCategories = wfDMO.GetSubRoleItems(issueID, documentType);
           
            lastStep = false;
            bool  LastApproverInCurrentStep = false;
            DynamicParameters dynParams = new DynamicParameters();
            dynParams.Add("@IssueID", issueID);
            dynParams.Add("@CurrentStep", step);
            // ItemStatus Approved is always sent, so this path only records approvals.
            dynParams.Add("@ItemStatus", (int)GlobalVars.ApprovalOption.Approved);
            dynParams.Add("@UserID", userID);
            dynParams.Add("@Comments", comments);
            dynParams.Add("@SubRoleCategoriesClause", subRoleCategories);
            dynParams.Add("@DocumentTypeID", documentType);
            // Both flags are Boolean outputs; their initial false values are not sent.
            dynParams.Add("@LastStep", lastStep, dbType: System.Data.DbType.Boolean, direction: System.Data.ParameterDirection.Output);
            dynParams.Add("@LastApproverInCurrentStep", LastApproverInCurrentStep, dbType: System.Data.DbType.Boolean, direction: System.Data.ParameterDirection.Output);

            db.Execute("UpdateApproval", dynParams, commandType: CommandType.StoredProcedure);

            lastStep = dynParams.Get<bool>("@LastStep");
            LastApproverInCurrentStep = dynParams.Get<bool>("@LastApproverInCurrentStep");

            
            return LastApproverInCurrentStep;
        }

        /// <summary>
        /// Lists ECN and TECN documents pending approval for this originator.
        /// </summary>
        public IEnumerable<IssuesViewModel> GetECN_TECNPendingApprovals(int userID)
        {
            return db.Query<IssuesViewModel>("ECNGetECN_TECNPendingApprovalsByOriginator", new { UserID = userID }, commandType: CommandType.StoredProcedure).ToList();
        }

        public IEnumerable<IssuesViewModel> GetMyExpiredTECNs(int userID, int maxDays)
        {
            return db.Query<IssuesViewModel>("ECNGetExpiredTECNByOriginator", new { UserID = userID, DaysBefore = maxDays }, commandType: CommandType.StoredProcedure).ToList();
        }

        public IEnumerable<IssuesViewModel> GetMyConvertedTECNsToECNs(int userID , int maxDays)
        {
            return db.Query<IssuesViewModel>("ECNGetTECNConvertedToECNByOriginator", new { UserID = userID, DaysBefore = maxDays }, commandType: CommandType.StoredProcedure).ToList();
        }

        public IEnumerable<IssuesViewModel> GetMyExpiringTECNs(int userID, int maxDays)
        {
            return db.Query<IssuesViewModel>("ECNGetExpiringTECNByOriginator", new { UserID = userID, DaysBefore = maxDays }, commandType: CommandType.StoredProcedure).ToList();
        }

        public void CancelECN(int? ecnNumber)
        {
            DynamicParameters dynParams = new DynamicParameters();
            dynParams.Add("@IssueID", ecnNumber);

            db.Execute("ECNCancelECN", dynParams, commandType: CommandType.StoredProcedure);
        }

        /// <summary>
        /// Passes the ECN number, user and document type to ECNResetTECNAtRejection.
        /// </summary>
        public void ECNResetTECNAtRejection( int ecnNumber, int userID, int docType)
        {
            DynamicParameters dynParams = new DynamicParameters();
            dynParams.Add("@ECNNumber", ecnNumber);
            dynParams.Add("@UserID", userID);
            dynParams.Add("@DocumentTypeID", docType);
            

            db.Execute("ECNResetTECNAtRejection", dynParams, commandType: CommandType.StoredProcedure);
        }

        public bool CanSubmitECN(int ecnNumber)
        {
            bool tecnExtensionState = false;
            DynamicParameters dynParams = new DynamicParameters();
            dynParams.Add("@ECNNumber", ecnNumber);
            dynParams.Add("@TECNExtensionState", tecnExtensionState, dbType: System.Data.DbType.Boolean, direction: System.Data.ParameterDirection.InputOutput);
            
            db.Execute("ECNCanSubmitECN", dynParams, commandType: CommandType.StoredProcedure);

            tecnExtensionState = dynParams.Get<bool>("@TECNExtensionState");
            return tecnExtensionState;
        }

        /// <summary>
        /// Removes locks through ECNReleaseLockOnECNDocuments for the given issue and user.
        /// </summary>
        public void ReleaseLockOnDocument(int userID, int issueID)
        {
            DynamicParameters dynParams = new DynamicParameters();
            dynParams.Add("@IssueID", issueID);
            dynParams.Add("@UserID", userID);

            db.Execute("ECNReleaseLockOnECNDocuments", dynParams, commandType: CommandType.StoredProcedure);
        }

        /// <summary>
        /// The attachment ID arrives as a string and is sent as one. Single throws when
        /// ECNGetFileName returns no row or more than one.
        /// </summary>
        public string GetFileName(string attachmentID)
        {
            DynamicParameters dynParams = new DynamicParameters();
            dynParams.Add("@AttachmentID", attachmentID);

            return db.Query<string>("ECNGetFileName", dynParams, commandType: CommandType.StoredProcedure).Single();
        }

        /// <summary>
        /// The old and new originator, the comments and the acting user all go to
        /// ECNReassignOriginator in one call.
        /// </summary>
        public void ReassignOriginatorECN(int ecnNumber, int newOriginatorID, string comments, int userID)
        {
            DynamicParameters dynParams = new DynamicParameters();
            dynParams.Add("@ECNNumber", ecnNumber);
            dynParams.Add("@NewOriginatorID", newOriginatorID);
            dynParams.Add("@Comments", comments);
            dynParams.Add("@UserID", userID);


            db.Execute("ECNReassignOriginator", dynParams, commandType: CommandType.StoredProcedure);
        }

        /// <summary>
        /// Lists the product families, the same IDs that UpdateECN links through
        /// ECNInsertAffectedProductFamilies.
        /// </summary>
        internal List<ProductFamilies> GetProductFamilies()
        {
            return db.Query<ProductFamilies>("ECNGetProductFamilies", null, commandType: CommandType.StoredProcedure).ToList();
        }
    }

}
