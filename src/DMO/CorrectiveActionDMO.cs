/*
 * Reads and writes corrective action records and their child rows through stored procedures, using
 * Dapper over one SqlConnection field shared by every method of an instance. Each method builds a
 * DynamicParameters set, runs a procedure, and either maps the rows onto model types or reads back
 * output parameters. InsertCA gets the CANo from the database, and most later calls take that CANo
 * as their key. UpdateCorrectiveAction opens the connection itself and runs its calls inside a
 * TransactionScope, replacing the module, risk assessment area and team member links by deleting
 * them and inserting them again. StartApproval gets a sub-role clause from WorkflowDMO before it
 * submits the record.
 */
using Dapper;
using Fab2ApprovalSystem.Models;
using DocumentType = Fab2ApprovalSystem.Misc.GlobalVars.DocumentType;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Linq;
using System.Transactions;
using System.Configuration;
using System.Security.Principal;
using System.Security.Cryptography;

namespace Fab2ApprovalSystem.DMO
{
    public class CorrectiveActionDMO
    {
        /// <summary>
        /// One connection per instance, built from the FabApprovalConnection config entry. Dapper
        /// opens a closed connection for each Query or Execute and closes it afterwards, so most
        /// methods never open it. A SqlConnection must not be used by two threads at once, so an
        /// instance should not be shared across concurrent requests.
        /// </summary>
        IDbConnection db = new SqlConnection(ConfigurationManager.ConnectionStrings["FabApprovalConnection"].ConnectionString);
        /// <summary>
        /// Workflow helper, used only by StartApproval to build the sub-role clause.
        /// </summary>
        WorkflowDMO wfDMO = new WorkflowDMO();



        /// <summary>
        /// Creates a corrective action row and returns the same instance with CANo set from the
        /// procedure's output. For example, if the procedure writes back 1234, ca.CANo becomes 1234
        /// and later calls such as UpdateCorrectiveAction use it as their key.
        /// </summary>
        public CorrectiveAction InsertCA(CorrectiveAction ca)
        {
            DynamicParameters dp = new DynamicParameters();

            // InputOutput sends the caller's CANo and also lets the procedure return a value.
            // DbType.Int32 fixes the type so that Get<int> can read it back.
            dp.Add("@CANo", ca.CANo, DbType.Int32, ParameterDirection.InputOutput);
            dp.Add("@RequestorID", ca.RequestorID);

            db.Execute("_8DInsertCAItem", dp, commandType: CommandType.StoredProcedure);

            // Output values are filled in only after Execute has completed, so this read must come
            // after the call.
            ca.CANo = dp.Get<int>("@CANo");

            return ca;

        }

        /// <summary>
        /// Saves the whole record in one transaction: the main field update first, then the module,
        /// risk assessment area and team member links, each replaced by a delete followed by one
        /// insert per ID. If any call throws, the scope is not completed and none of the changes
        /// commit.
        /// </summary>
        public void UpdateCorrectiveAction(CorrectiveAction model)
        {
            DynamicParameters dp = new DynamicParameters();

            // The connection is opened inside the scope so that it enlists in the ambient
            // transaction. A connection opened before the scope would not join it, and its calls
            // would commit one by one.
            using (TransactionScope scope = new TransactionScope())
            {
                db.Open();
                try
                {
                    // Every parameter is sent, even when it is null. The procedure receives the
                    // model's current values as the full new state of the row.
                    dp.Add("@CANo", model.CANo);
                    dp.Add("@CATitle", model.CATitle);
                    dp.Add("@RequestorID", model.RequestorID);
                    dp.Add("@IssueDate", model.IssueDate);
                    dp.Add("@D1AssigneeID", model.D1AssigneeID);
                    dp.Add("@CAType", model.CAType);
                    dp.Add("@CASourceID", model.CASourceID);
                    dp.Add("@ModuleID", model.ModuleID);
                    dp.Add("@QAID", model.QAID);
                    dp.Add("@D8DueDate", model.D8DueDate);
                    // The procedure parameter is named @Tool, while the model property is Tools.
                    dp.Add("@Tool", model.Tools);
                    dp.Add("@ApprovedDate", model.ApprovedDate);

                    dp.Add("@RelatedMRB", model.RelatedMRB);
                    dp.Add("@RelatedAudit", model.RelatedAudit);

                    dp.Add("@D2ProblemDescription", model.D2ProblemDescription);
                    dp.Add("@D3RiskAssessmentNotes", model.D3RiskAssessmentNotes);
                    dp.Add("@D0Completed", model.D0Completed);
                    dp.Add("@D3Completed", model.D3Completed);
                    dp.Add("@D4RootCause1", model.D4RootCause1);
                    dp.Add("@D4RootCause2", model.D4RootCause2);
                    dp.Add("@D4RootCause3", model.D4RootCause3);
                    dp.Add("@D4RootCause4", model.D4RootCause4);
                    dp.Add("@D4Completed", model.D4Completed);
                    dp.Add("@D5Completed", model.D5Completed);
                    dp.Add("@D6Validated", model.D6Validated);
                    dp.Add("@D7Completed", model.D7Completed);
                    dp.Add("@D8Completed", model.D8Completed);
                    dp.Add("@D8TeamRecognition", model.D8TeamRecognition);
                    dp.Add("@D8LessonsLearned", model.D8LessonsLearned);

                    db.Execute("_8DUpdateCorrectiveAction", dp, commandType: CommandType.StoredProcedure);

                    //delete modules
                    dp = new DynamicParameters();
                    // A new DynamicParameters is made for each call so that the many parameters of
                    // the previous procedure are not sent along with this one.
                    dp.Add("@CANo", model.CANo);

                    // The existing module links are removed before any are inserted. If ModuleIDs
                    // is null or empty, the record ends up with no modules. For example, ModuleIDs
                    // {3, 7} gives one delete and then two inserts, leaving exactly those two
                    // links.
                    db.Execute("_8DDeleteCAModuleID", dp, commandType: CommandType.StoredProcedure);

                    //insert modules
                    List<int> moduleList = model.ModuleIDs;
                    // A null list is skipped, so no inserts run, but the delete above has already
                    // cleared the links.
                    if (moduleList != null)
                    {
                        foreach (int moduleID in moduleList)
                        {
                            dp = new DynamicParameters();
                            dp.Add("@CANo", model.CANo);
                            dp.Add("@ModuleID", moduleID);

                            // Runs one procedure call per ID, so N modules cost N round trips, all
                            // inside the same transaction.
                            db.Execute("_8DInsertCAModuleID", dp, commandType: CommandType.StoredProcedure);
                        }
                    }

                    //delete RiskAssessmentAreas
                    dp = new DynamicParameters();
                    dp.Add("@CANo", model.CANo);

                    // Risk assessment areas are replaced the same way. The delete always runs, and
                    // the inserts follow only for a non-null list.
                    db.Execute("_8DDeleteRiskAssessmentAres", dp, commandType: CommandType.StoredProcedure);

                    //insert risk assessment areas
                    List<int> riskAssessmentAreaIDs = model.RiskAssessmentAreaIDs;
                    if (riskAssessmentAreaIDs != null)
                    {
                        foreach (int riskAssessmentAreaID in riskAssessmentAreaIDs)
                        {
                            dp = new DynamicParameters();
                            dp.Add("@CANo", model.CANo);
                            dp.Add("@RiskAssessmentAreaID", riskAssessmentAreaID);

                            db.Execute("_8DInsertRiskAssessmentArea", dp, commandType: CommandType.StoredProcedure);
                        }
                    }

                    //delete team members
                    dp = new DynamicParameters();
                    dp.Add("@CANo", model.CANo);

                    // Team members follow the same delete-then-insert pattern, keyed by CANo.
                    db.Execute("_8DDeleteTeamMembers", dp, commandType: CommandType.StoredProcedure);

                    //insert team members
                    List<int> teamMembersIDs = model.TeamMemberIDs;
                    if (teamMembersIDs != null)
                    {
                        foreach (int teamMemberID in teamMembersIDs)
                        {
                            dp = new DynamicParameters();
                            dp.Add("@CANo", model.CANo);
                            dp.Add("@TeamMemberID", teamMemberID);

                            db.Execute("_8DInsertTeamMemberID", dp, commandType: CommandType.StoredProcedure);
                        }
                    }

                    // Marks the transaction to commit when the scope is disposed at the end of the
                    // using block. Without this call, disposal rolls back every call above.
                    scope.Complete();

                }
                catch (Exception ex)
                {
                    scope.Dispose();
                    // Callers receive a plain Exception whose message joins the original message
                    // and the inner exception's text. The original exception type is not kept.
                    throw new Exception(ex.Message + " " + ex.InnerException);
                }
            }
            // Closes the connection opened at the start of the method, after the scope has been
            // disposed.
            db.Close();
        }

        /// <summary>
        /// Loads one record and its link lists from four result sets that must come back in this
        /// order: the item row, module IDs, team member IDs, then risk assessment area IDs. Each
        /// Read consumes the next set, so reordering the reads would map the IDs onto the wrong
        /// lists.
        /// </summary>
        public CorrectiveAction GetCAItem(int caNo, int userID)
        {
            CorrectiveAction ca;
            DynamicParameters dp = new DynamicParameters();
            dp.Add("@CANo", caNo);
            dp.Add("@UserID", userID);

            using (var result = db.QueryMultiple("_8DGetCAItem", dp, commandType: CommandType.StoredProcedure))
            {
                // SingleOrDefault yields null when no row matches and throws when more than one
                // does. A null ca is returned to the caller as is.
                ca = result.Read<CorrectiveAction>().SingleOrDefault();

                // The ID sets are still read when ca is null, which keeps the reader aligned with
                // the procedure's output.
                List<int> moduleIDs = result.Read<int>().ToList();
                if (ca != null && moduleIDs != null && moduleIDs.Count > 0)
                {
                    // AddRange appends to lists the model already holds, so ModuleIDs,
                    // TeamMemberIDs and RiskAssessmentAreaIDs must be non-null on a freshly mapped
                    // CorrectiveAction.
                    ca.ModuleIDs.AddRange(moduleIDs);
                }
                List<int> teamMemberIDs = result.Read<int>().ToList();
                if (ca != null && teamMemberIDs != null && teamMemberIDs.Count > 0)
                {
                    ca.TeamMemberIDs.AddRange(teamMemberIDs);
                }

                List<int> riskAssessmentAreaIDs = result.Read<int>().ToList();
                if (ca != null && riskAssessmentAreaIDs != null && riskAssessmentAreaIDs.Count > 0)
                {
                    ca.RiskAssessmentAreaIDs.AddRange(riskAssessmentAreaIDs);
                }
            }
            return ca;
        }

        /// <summary>
        /// Same four-result-set mapping and order as GetCAItem, but through the read-only
        /// procedure. Any difference in the rows returned comes from that procedure.
        /// </summary>
        public CorrectiveAction GetCAItemReadOnly(int caNo, int userID)
        {
            CorrectiveAction ca;
            DynamicParameters dp = new DynamicParameters();
            dp.Add("@CANo", caNo);
            dp.Add("@UserID", userID);

            using (var result = db.QueryMultiple("_8DGetCAItemReadOnly", dp, commandType: CommandType.StoredProcedure))
            {
                // Returns null when no row matches, and throws on more than one.
                ca = result.Read<CorrectiveAction>().SingleOrDefault();

                List<int> moduleIDs = result.Read<int>().ToList();
                if (ca != null && moduleIDs != null && moduleIDs.Count > 0)
                {
                    ca.ModuleIDs.AddRange(moduleIDs);
                }
                List<int> teamMemberIDs = result.Read<int>().ToList();
                if (ca != null && teamMemberIDs != null && teamMemberIDs.Count > 0)
                {
                    ca.TeamMemberIDs.AddRange(teamMemberIDs);
                }

                List<int> riskAssessmentAreaIDs = result.Read<int>().ToList();
                if (ca != null && riskAssessmentAreaIDs != null && riskAssessmentAreaIDs.Count > 0)
                {
                    ca.RiskAssessmentAreaIDs.AddRange(riskAssessmentAreaIDs);
                }
            }
            return ca;
        }

        /// <summary>
        /// Lookup list for user pickers. It sends an empty parameter set and materializes the rows
        /// before returning.
        /// </summary>
        public IEnumerable<CAUserList> GetUserList()
        {
            DynamicParameters dp = new DynamicParameters();
            var result = db.Query<CAUserList>("_8DGetUserList", dp, commandType: CommandType.StoredProcedure);

            return result.ToList();
        }

        /// <summary>
        /// Lookup list of corrective action sources, returned as a materialized list.
        /// </summary>
        public IEnumerable<CASource> GetCASourceList()
        {
            DynamicParameters dp = new DynamicParameters();
            var result = db.Query<CASource>("_8DGetCASourceList", dp, commandType: CommandType.StoredProcedure);

            return result.ToList();
        }

        /// <summary>
        /// Lookup list of modules, whose IDs are the ones stored through ModuleIDs in
        /// UpdateCorrectiveAction.
        /// </summary>
        public IEnumerable<Module> GetModuleList()
        {
            DynamicParameters dp = new DynamicParameters();
            var result = db.Query<Module>("_8DGetCAModuleList", dp, commandType: CommandType.StoredProcedure);

            return result.ToList();
        }

        /// <summary>
        /// Stores attachment metadata. CANo, the three parent IDs and Section are all sent as
        /// given, so the caller decides which of D5D6CAID, D7PAID or CAFindingsID applies.
        /// </summary>
        public void InsertCAAttachment(CA_Attachment attach)
        {
            DynamicParameters dp = new DynamicParameters();
            dp.Add("@CANo", attach.CANo);

            dp.Add("@D5D6CAID", attach.D5D6CAID);
            dp.Add("@D7PAID", attach.D7PAID);
            dp.Add("@CAFindingsID", attach.CAFindingsID);
            dp.Add("@UploadedByID", attach.UploadedByID);
            dp.Add("@FileName", attach.FileName);
            dp.Add("@FileGUID", attach.FileGUID);
            dp.Add("@Section", attach.Section);
            db.Execute("_8DInsertCAAttachment", dp, commandType: CommandType.StoredProcedure);
        }

        /// <summary>
        /// Returns the attachments for one record filtered by section. The square brackets are SQL
        /// Server identifier quoting around the procedure name.
        /// </summary>
        public IEnumerable<CA_Attachment> GetCAAttachmentsList(int caNo, string section)
        {
            DynamicParameters dp = new DynamicParameters();
            dp.Add("@CANo", caNo);
            dp.Add("@Section", section);

            var result = db.Query<CA_Attachment>("[_8DGetCAAttachmentList]", dp, commandType: CommandType.StoredProcedure);

            return result.ToList();
        }

        /// <summary>
        /// Deletes a single attachment row by its ID.
        /// </summary>
        public void DeleteCAAttachment(Int32 attachmentID)
        {
            DynamicParameters dp = new DynamicParameters();
            dp.Add("@AttachmentID", attachmentID);

            db.Execute("_8DDeleteCAAttachment", dp, commandType: CommandType.StoredProcedure);
        }

        /// <summary>
        /// Looks up the stored file name for a GUID. Single throws if no row or more than one row
        /// comes back, so the GUID must match exactly one attachment.
        /// </summary>
        public string GetCAAttachmentFileName(string fileGUID)
        {
            DynamicParameters dp = new DynamicParameters();
            dp.Add("@FileGUID", fileGUID);
            var result = db.Query<string>("_8DGetCAAttachmentFileName", dp, commandType: CommandType.StoredProcedure);
            return result.Single();

        }

        /// <summary>
        /// D3 containment actions for one record. Update is keyed by the row ID, while insert is
        /// keyed by CANo so the new row attaches to its record.
        /// </summary>
        public IEnumerable<D3ContainmentAction> GetD3ContainmentActions(int caNo)
        {
            DynamicParameters dp = new DynamicParameters();
            dp.Add("@CANo", caNo);
            var result = db.Query<D3ContainmentAction>("_8DGetD3ContainmentActions", dp, commandType: CommandType.StoredProcedure);
            return result.ToList();
            
        }

        /// <summary>
        /// Overwrites every editable field of the row identified by model.ID.
        /// </summary>
        public void UpdateD3ContainmentAction(D3ContainmentAction model)
        {
            DynamicParameters dp = new DynamicParameters();
            dp.Add("@ID", model.ID);
            dp.Add("@ContainmentAction", model.ContainmentAction);
            dp.Add("@Result", model.Result);
            dp.Add("@ECNLinks", model.ECNLinks);
            dp.Add("@ResponsibilityOwnerID", model.ResponsibilityOwnerID);
            dp.Add("@ECD", model.ECD);
            dp.Add("@ImplementedDate", model.ImplementedDate);

            db.Execute("_8DUpdateD3ContainmentAction", dp, commandType: CommandType.StoredProcedure);
        }

        /// <summary>
        /// Adds a containment action under model.CANo. The model's ID is not sent.
        /// </summary>
        public void InsertD3ContainmentAction(D3ContainmentAction model)
        {
            DynamicParameters dp = new DynamicParameters();

            dp.Add("@CANo", model.CANo);
            dp.Add("@ContainmentAction", model.ContainmentAction);
            dp.Add("@Result", model.Result);
            dp.Add("@ECNLinks", model.ECNLinks);
            dp.Add("@ResponsibilityOwnerID", model.ResponsibilityOwnerID);
            dp.Add("@ECD", model.ECD);
            dp.Add("@ImplementedDate", model.ImplementedDate);

            db.Execute("_8DInsertD3ContainmentAction", dp, commandType: CommandType.StoredProcedure);
        }

        /// <summary>
        /// Removes one containment action by its own ID, not by CANo.
        /// </summary>
        public void DeleteD3ContainmentActionItem(int d3ContainmentActionID)
        {
            DynamicParameters dp = new DynamicParameters();
            dp.Add("@D3ContainmentActionID", d3ContainmentActionID);
           db.Execute("_8DDeleteD3ContainmentActionItem", dp, commandType: CommandType.StoredProcedure);
        }

        /// <summary>
        /// Lookup list of risk assessment areas, whose IDs are the ones saved through
        /// RiskAssessmentAreaIDs.
        /// </summary>
        public IEnumerable<RiskAssessmentArea> GetD3RiskAssessmentAreas()
        {
            DynamicParameters dp = new DynamicParameters();
            var result = db.Query<RiskAssessmentArea>("_8DGetD3RiskAssessmentAreas", dp, commandType: CommandType.StoredProcedure);

            return result.ToList();
        }

        /// <summary>
        /// D5/D6 corrective action rows for one record, returned as a materialized list.
        /// </summary>
        public IEnumerable<D5D6CorrectivetAction> GetD5D6CorrectivetActions(int caNo)
        {
            DynamicParameters dp = new DynamicParameters();
            dp.Add("@CANo", caNo);
            var result = db.Query<D5D6CorrectivetAction>("_8DGetD5D6_CAList", dp, commandType: CommandType.StoredProcedure);
            return result.ToList();
        }

        /// <summary>
        /// Lookup list of improvement options, referenced by ImprovementID on D5/D6 rows.
        /// </summary>
        public IEnumerable<D5D6Improvement> GetD5D6Improvement()
        {
            DynamicParameters dp = new DynamicParameters();
            var result = db.Query<D5D6Improvement>("_8DGetD5D6Improvement", dp, commandType: CommandType.StoredProcedure);

            return result.ToList();
        }

        public void InsertD5D6CorrectivetAction(D5D6CorrectivetAction model)
        {
            DynamicParameters dp = new DynamicParameters();
            dp.Add("@CANo", model.CANo);
            dp.Add("@CorrectiveAction", model.CorrectiveAction);
            dp.Add("@Result", model.Result);
            dp.Add("@ECNLinks", model.ECNLinks);
            dp.Add("@ResponsibilityOwnerID", model.ResponsibilityOwnerID);
            dp.Add("@ECD", model.ECD);
            dp.Add("@ImprovementIDs", model.ImprovementID);
            dp.Add("@ImplementedDate", model.ImplementedDate);
            dp.Add("@CARequired", model.CARequired);

            db.Execute("_8DInsertD5D6CorrectiveAction", dp, commandType: CommandType.StoredProcedure);
        }

        public void UpdateD5D6CorrectivetAction(D5D6CorrectivetAction model)
        {
            DynamicParameters dp = new DynamicParameters();
            dp.Add("@D5D6CAID", model.ID);
            dp.Add("@CorrectiveAction", model.CorrectiveAction);
            dp.Add("@Result", model.Result);
            dp.Add("@ECNLinks", model.ECNLinks);
            dp.Add("@ResponsibilityOwnerID", model.ResponsibilityOwnerID);
            dp.Add("@ECD", model.ECD);
            dp.Add("@ImprovementIDs", model.ImprovementID);
            dp.Add("@ImplementedDate", model.ImplementedDate);
            dp.Add("@CARequired", model.CARequired);

            db.Execute("_8DUpdateD5D6CorrectiveAction", dp, commandType: CommandType.StoredProcedure);
        }

        /// <summary>
        /// Deletes one D5/D6 row by its ID.
        /// </summary>
        public void DeleteD5D6CorrectivetAction(int d5d6CAID)
        {
            DynamicParameters dp = new DynamicParameters();
            dp.Add("@D5D6CAID", d5d6CAID);
            db.Execute("_8DDeleteD5D6CorrectiveActionItem", dp, commandType: CommandType.StoredProcedure);
        }

        /// <summary>
        /// Loads one D5/D6 row. Single throws when the ID matches no row, so callers must pass an
        /// existing ID.
        /// </summary>
        public D5D6CorrectivetAction GetD5D5CAItem(int d5d6CAID)
        {
            DynamicParameters dp = new DynamicParameters();
            dp.Add("@D5D6CAID", d5d6CAID);

            var result = db.Query<D5D6CorrectivetAction>("_8DGetD5D6CA", dp, commandType: CommandType.StoredProcedure);
            return result.Single();
        }

        /// <summary>
        /// Attachments linked to one D5/D6 row through D5D6CAID.
        /// </summary>
        public IEnumerable<CA_Attachment> GetD5D6ItemAttachments(int d5d6CAID)
        {
            DynamicParameters dp = new DynamicParameters();
            dp.Add("@D5D6CAID", d5d6CAID);

            var result = db.Query<CA_Attachment>("_8DGetD5D6ItemAttachmentList", dp, commandType: CommandType.StoredProcedure);

            return result.ToList();
        }

        /// <summary>
        /// D7 preventive action rows for one record, returned as a materialized list.
        /// </summary>
        public IEnumerable<D7PreventiveAction> GetD7PreventiveActions(int caNo)
        {
            DynamicParameters dp = new DynamicParameters();
            dp.Add("@CANo", caNo);
            var result = db.Query<D7PreventiveAction>("_8DGetD7_PAList", dp, commandType: CommandType.StoredProcedure);
            return result.ToList();
        }

        /// <summary>
        /// Adds a D7 row under model.CANo. The model's ID is not sent.
        /// </summary>
        public void InsertD7PreventiveAction(D7PreventiveAction model)
        {
            DynamicParameters dp = new DynamicParameters();
            dp.Add("@CANo", model.CANo);
            dp.Add("@PreventiveAction", model.PreventiveAction);
            dp.Add("@Result", model.Result);
            dp.Add("@ECNLinks", model.ECNLinks);
            dp.Add("@ResponsibilityOwnerID", model.ResponsibilityOwnerID);
            dp.Add("@ECD", model.ECD);
            dp.Add("@ImplementedDate", model.ImplementedDate);

            db.Execute("_8DInsertD7PreventiveAction", dp, commandType: CommandType.StoredProcedure);
        }

        public void UpdateD7PreventiveAction(D7PreventiveAction model)
        {
            DynamicParameters dp = new DynamicParameters();
            dp.Add("@D7PAID", model.ID);
            dp.Add("@PreventiveAction", model.PreventiveAction);
            dp.Add("@Result", model.Result);
            dp.Add("@ECNLinks", model.ECNLinks);
            dp.Add("@ResponsibilityOwnerID", model.ResponsibilityOwnerID);
            dp.Add("@ECD", model.ECD);
            dp.Add("@ImplementedDate", model.ImplementedDate);

            db.Execute("_8DUpdateD7PreventiveAction", dp, commandType: CommandType.StoredProcedure);
        }

        /// <summary>
        /// Loads one D7 row. Single throws unless exactly one row comes back.
        /// </summary>
        public D7PreventiveAction GetD7PAItem(int d7PAID)
        {
            DynamicParameters dp = new DynamicParameters();
            dp.Add("@D7PAID", d7PAID);

            var result = db.Query<D7PreventiveAction>("_8DGetD7PA", dp, commandType: CommandType.StoredProcedure);
            return result.Single();
        }

        /// <summary>
        /// Deletes one D7 row by its ID.
        /// </summary>
        public void DeleteD7PreventiveActionItem(int D7PAID)
        {
            DynamicParameters dp = new DynamicParameters();
            dp.Add("@D7PAID", D7PAID);
            db.Execute("_8DDeleteD7PreventiveActionItem", dp, commandType: CommandType.StoredProcedure);
        }

        /// <summary>
        /// Attachments linked to one D7 row through D7PAID.
        /// </summary>
        public IEnumerable<CA_Attachment> GetD7ItemAttachments(int d7PAID)
        {
            DynamicParameters dp = new DynamicParameters();
            dp.Add("@D7PAID", d7PAID);

            var result = db.Query<CA_Attachment>("_8DGetD7ItemAttachmentList", dp, commandType: CommandType.StoredProcedure);

            return result.ToList();
        }

        /// <summary>
        /// Attachments linked to one findings item through CAFindingsID.
        /// </summary>
        public IEnumerable<CA_Attachment> GetCAFindingsItemAttachments(int caFindingsID)
        {
            DynamicParameters dp = new DynamicParameters();
            dp.Add("@CAFindingsID", caFindingsID);

            var result = db.Query<CA_Attachment>("_8DGetCAFindingsItemAttachmentList", dp, commandType: CommandType.StoredProcedure);

            return result.ToList();
        }

        public void ReleaseLockOnDocument(int userID, int issueID)
        {
            DynamicParameters dp = new DynamicParameters();
            dp.Add("@CANo", issueID);
            dp.Add("@UserID", userID);

            db.Execute("_8DReleaseLockOnCADocuments", dp, commandType: CommandType.StoredProcedure);
        }

        /// <summary>
        /// Email addresses for the procedure's rejection assignees, returned one string per row.
        /// </summary>
        public List<string> GetRejectionAssigneeEmailList(int caNo)
        {
            DynamicParameters dp = new DynamicParameters();
            dp.Add("@CANo", caNo);

            var result = db.Query<string>("_8DGetRejectionAssigneeEmailList", dp, commandType: CommandType.StoredProcedure);
            return result.ToList();
        }

        public int StartApproval(int issueID, int userID, int worlflowNumber)
        {
            // Builds the sub-role clause for this record and the CorrectiveAction document type.
            // The same type ID is also sent as @DocumentTypeID.
            string subRoleList = wfDMO.GetSubRoleItems(issueID, (int)DocumentType.CorrectiveAction);
            int result = 0;

            DynamicParameters dp = new DynamicParameters();
            dp.Add("@CANo", issueID);
            dp.Add("@UserID", userID);
            dp.Add("@DocumentTypeID", ((int)DocumentType.CorrectiveAction));
            dp.Add("@SubRoleCategoriesClause", subRoleList);
            dp.Add("@WorkFlowNumber", worlflowNumber);
            // Output direction means the initial 0 only fixes the parameter's type. The value that
            // counts is the one read after Execute.
            dp.Add("@AppoverCount", result, DbType.Int32, ParameterDirection.Output);

            db.Execute("_8DSubmitForApproval", dp, commandType: CommandType.StoredProcedure);

            result = dp.Get<int>("@AppoverCount");

            return result;
        }

        /// <summary>
        /// Returns the integer values produced by the QA procedure. It takes no parameters.
        /// </summary>
        public List<int> Get8DQA()
        {
            var dp = new DynamicParameters();

            var result = db.Query<int>("_8DGet8DQA", dp, commandType: CommandType.StoredProcedure);
            return result.ToList();
        }

    }
}
