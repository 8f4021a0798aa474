/*
 * Stores and loads audits over SQL Server through Dapper. It handles each audit's auditor, type
 * and area links, its findings, its corrective-action findings and its attachment records, almost
 * all through stored procedures. Every method shares the one connection field of the instance:
 * Dapper opens it for a single call and closes it afterwards, except in UpdateAudit, which opens
 * it itself inside a TransactionScope. The two audit readers take a header row and then three
 * lists of ids in a fixed order, and add the ids into the Audit. UpdateAudit replaces each link
 * set by deleting all its rows and then inserting the new ones.
 */
using Fab2ApprovalSystem.Models;
using Dapper;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Web;
using System.Transactions;

namespace Fab2ApprovalSystem.DMO
{
    public class AuditDMO
    {
        /// <summary>
        /// The connection string is read when the instance is built, so a missing
        /// "FabApprovalConnection" entry makes construction fail with a null reference. Each
        /// instance holds a single connection that all of its methods reuse.
        /// </summary>
        IDbConnection db = new SqlConnection(ConfigurationManager.ConnectionStrings["FabApprovalConnection"].ConnectionString);
        WorkflowDMO wfDMO = new WorkflowDMO();

        /// <summary>
        /// The new audit number comes back through the InputOutput parameter. The method returns
        /// the same Audit object it was given, with AuditNo overwritten.
        /// </summary>
        public Audit InsertAudit(Audit audit)
        {
            DynamicParameters parameters = new DynamicParameters();            
            parameters.Add("@AuditNo", audit.AuditNo, System.Data.DbType.Int32, System.Data.ParameterDirection.InputOutput);
            parameters.Add("@OriginatorID", audit.OriginatorID);
            db.Execute("_8DInsertAuditItem", parameters, commandType: CommandType.StoredProcedure);
            // Output and InputOutput values are filled in only after Execute has returned, so this
            // read has to come after the call.
            audit.AuditNo = parameters.Get<int>("@AuditNo");                  
            return audit;
        }

        /// <summary>
        /// Reads four result sets in a fixed order: the audit row, then auditor ids, then audit
        /// type ids, then audited area ids. The order of the Read calls must match the order in
        /// which the procedure returns its selects. The result is null when no row matches, and
        /// SingleOrDefault throws if more than one row comes back.
        /// </summary>
        public Audit GetAuditItem(int auditNo, int userID)
        {
            Audit audit;
            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@AuditNo", auditNo);
            parameters.Add("@UserID", userID);
            using (var multi = db.QueryMultiple("_8DGetAuditItem", parameters, commandType: CommandType.StoredProcedure))
            {
                audit = multi.Read<Audit>().SingleOrDefault();

                // Every Read runs even when audit is null, because the grid reader takes its
                // result sets strictly in order and a skipped Read would shift the later ones. The
                // ids are appended with AddRange, so these lists must already exist on the mapped
                // Audit.
                List<int> auditors = multi.Read<int>().ToList();
                if (audit != null && auditors != null && auditors.Count > 0)
                {
                    audit.AuditorIDs.AddRange(auditors);
                }

                List<int> auditTypes = multi.Read<int>().ToList();
                if (audit != null && auditTypes != null && auditTypes.Count > 0)
                {
                    audit.AuditTypeIDs.AddRange(auditTypes);
                }

                List<int> auditedAreas = multi.Read<int>().ToList();
                if (audit != null && auditedAreas != null && auditedAreas.Count > 0)
                {
                    audit.AuditedAreaIDs.AddRange(auditedAreas);
                }              
            }
            return audit;
        }

        /// <summary>
        /// Has the same shape and reading order as GetAuditItem but calls the read-only procedure.
        /// A change to one reader's result sets needs the same change in the other.
        /// </summary>
        public Audit GetAuditItemReadOnly(int auditNo, int userID)
        {
            Audit audit;
            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@AuditNo", auditNo);
            parameters.Add("@UserID", userID);
            using (var multi = db.QueryMultiple("_8DGetAuditItemReadOnly", parameters, commandType: CommandType.StoredProcedure))
            {
                audit = multi.Read<Audit>().SingleOrDefault();

                List<int> auditors = multi.Read<int>().ToList();
                if (audit != null && auditors != null && auditors.Count > 0)
                {
                    audit.AuditorIDs.AddRange(auditors);
                }

                List<int> auditTypes = multi.Read<int>().ToList();
                if (audit != null && auditTypes != null && auditTypes.Count > 0)
                {
                    audit.AuditTypeIDs.AddRange(auditTypes);
                }

                List<int> auditedAreas = multi.Read<int>().ToList();
                if (audit != null && auditedAreas != null && auditedAreas.Count > 0)
                {
                    audit.AuditedAreaIDs.AddRange(auditedAreas);
                }
            }
            return audit;
        }

        public IEnumerable<AuditType> GetAuditTypeList()
        {
            DynamicParameters parameters = new DynamicParameters();
            // ToList reads every row while the connection is still open, before the lookup list is
            // returned. This list, and the auditor and area lists below, take no filters, so the
            // parameter bag is empty.
            return db.Query<AuditType>("_8DGetAuditTypeList", parameters, commandType: CommandType.StoredProcedure).ToList();
        }

        public IEnumerable<Auditor> GetAuditorList()
        {
            DynamicParameters parameters = new DynamicParameters();
            return db.Query<Auditor>("_8DGetAuditorList", parameters, commandType: CommandType.StoredProcedure).ToList();
        }

        public IEnumerable<AuditedArea> GetAuditAreaList()
        {
            DynamicParameters parameters = new DynamicParameters();
            return db.Query<AuditedArea>("_8DGetAuditAreaList", parameters, commandType: CommandType.StoredProcedure).ToList();
        }

        /// <summary>
        /// Writes the header fields and then rebuilds each of the three link sets, so the stored
        /// sets end up exactly equal to the lists passed in. For example, with AuditorIDs {3, 7},
        /// all existing auditor rows are deleted and then two rows are inserted, one for 3 and one
        /// for 7. An empty or null list still runs the delete, which leaves that link set empty.
        /// userID is not sent to any procedure.
        /// </summary>
        public void UpdateAudit(Audit audit, int userID)
        {
            DynamicParameters parameters = new DynamicParameters();            
            // The connection is opened inside the scope so that it joins the ambient transaction.
            // Because of that, the header update, the deletes and the inserts all commit together
            // or not at all.
            using (TransactionScope ts = new TransactionScope())
            {
                db.Open();
                try
                {                   
                    // Dapper accepts parameter names with or without the leading @, so these bare
                    // names bind the same way as the prefixed ones below.
                    parameters.Add("AuditNo", audit.AuditNo);
                    parameters.Add("Title", audit.AuditTitle);
                    parameters.Add("AuditDate", audit.AuditDate);
                    parameters.Add("AuditStatus", audit.AuditStatus);
                    parameters.Add("AuditScore", audit.AuditScore);
                    parameters.Add("Auditees", audit.Auditees);
                    db.Execute("_8DUpdateAudit", parameters, commandType: CommandType.StoredProcedure);

                    // A fresh parameter bag is made before each call so that no parameter from the
                    // previous procedure is sent to the next one.
                    parameters = new DynamicParameters();
                    parameters.Add("@AuditNo", audit.AuditNo);
                    db.Execute("_8DDeleteAuditors", parameters, commandType: CommandType.StoredProcedure);

                    // The delete above runs whatever this check finds, so a null list removes all
                    // auditors rather than leaving the old ones in place.
                    if (audit.AuditorIDs != null)
                    {
                        foreach (int auditor in audit.AuditorIDs)
                        {
                            parameters = new DynamicParameters();
                            parameters.Add("@AuditNo", audit.AuditNo);
                            parameters.Add("@AuditorID", auditor);
                            db.Execute("_8DInsertAuditor", parameters, commandType: CommandType.StoredProcedure);
                        }
                    }

                    parameters = new DynamicParameters();
                    parameters.Add("@AuditNo", audit.AuditNo);
                    db.Execute("_8DDeleteAuditTypes", parameters, commandType: CommandType.StoredProcedure);
                    if (audit.AuditTypeIDs != null)
                    {
                        foreach (int auditType in audit.AuditTypeIDs)
                        {
                            parameters = new DynamicParameters();
                            parameters.Add("@AuditNo", audit.AuditNo);
                            parameters.Add("@AuditTypeID", auditType);
                            db.Execute("_8DInsertAuditType", parameters, commandType: CommandType.StoredProcedure);
                        }
                    }

                    parameters = new DynamicParameters();
                    parameters.Add("@AuditNo", audit.AuditNo);
                    db.Execute("_8DDeleteAuditedAreas", parameters, commandType: CommandType.StoredProcedure);
                    if (audit.AuditedAreaIDs != null)
                    {
                        foreach (int auditedArea in audit.AuditedAreaIDs)
                        {
                            parameters = new DynamicParameters();
                            parameters.Add("@AuditNo", audit.AuditNo);
                            parameters.Add("@AuditedAreaID", auditedArea);
                            db.Execute("_8DInsertAuditedArea", parameters, commandType: CommandType.StoredProcedure);
                        }
                    }

                    // Marks the scope for commit. The commit itself happens when the using block
                    // disposes the scope, so an exception thrown before this point rolls back
                    // every step.
                    ts.Complete();
                }
                catch (Exception ex)
                {
                    // Disposing the scope without Complete rolls back. The caller then gets a new
                    // Exception whose message joins the original message with the inner
                    // exception's text.
                    ts.Dispose();
                    throw new Exception(ex.Message + " " + ex.InnerException);
                }
            }
            db.Close();
        }
        /// <summary>
        /// Returns the attachment rows stored for an audit report. The CA findings lookup below
        /// maps to the same row type but filters by the CA finding's id.
        /// </summary>
        public IEnumerable<AuditReportAttachment> GetAuditReportAttachments(int auditNo)
        {
            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@AuditNo", auditNo);
            return db.Query<AuditReportAttachment>
                ("_8DGetAuditReportAttachments", parameters, commandType: CommandType.StoredProcedure).ToList();
        }
        public IEnumerable<AuditReportAttachment> GetCAFindingsItemAttachments(int caFindingsID)
        {
            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@CAFindingsID", caFindingsID);
            return db.Query<AuditReportAttachment>
                ("_8DGetCAFindingsItemAttachments", parameters, commandType: CommandType.StoredProcedure).ToList();
        }
        
        public IEnumerable<CAUserList> GetUserList()
        {
            DynamicParameters parameters = new DynamicParameters();
            return db.Query<CAUserList>("_8DGetUserList", parameters, commandType: CommandType.StoredProcedure).ToList();
        }

        public AuditFindings GetAuditFindingsByID(int auditFindingsID)
        {
            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@AuditFindingsID", auditFindingsID);
           return db.Query<AuditFindings>("SELECT * FROM _8DAuditFinding WHERE ID = @AuditFindingsID", parameters).SingleOrDefault();            
        }

        public IEnumerable<AuditFindings> GetAuditFindingsList(int auditNo)
        {
            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@AuditNo", auditNo);
            return db.Query<AuditFindings>("_8DGetAuditFindingsList", parameters, commandType: CommandType.StoredProcedure).ToList();
        }
        public void DeleteAuditReportAttachment(int attachmentID)
        {
            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@AttachmentID", attachmentID);
            db.Execute("_8DDeleteAuditReportAttachments", parameters, commandType: CommandType.StoredProcedure);
        }

        /// <summary>
        /// One insert carries both AuditNo and CAFindingsID, and both attachment lookups above read
        /// the same row type back.
        /// </summary>
        public void InsertAuditReportAttachment(AuditReportAttachment attach)
        {
            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@AuditNo", attach.AuditNo);
            parameters.Add("@CAFindingsID", attach.CAFindingsID);
            parameters.Add("@UploadedByID", attach.UploadedByID);
            parameters.Add("@FileName", attach.FileName);
            parameters.Add("@FileGUID", attach.FileGUID);
            db.Execute("_8DInsertAuditReportAttachment", parameters, commandType: CommandType.StoredProcedure);
        }

        /// <summary>
        /// Single throws when no row or more than one row matches the GUID, so an unknown GUID
        /// reaches the caller as an InvalidOperationException rather than as null.
        /// </summary>
        internal string GetAuditReportAttachmentFileName(string fileGUID)
        {
            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@FileGUID", fileGUID);
            return db.Query<string>
                ("_8DGetAuditReportAttachmentFileName", parameters, commandType: CommandType.StoredProcedure).Single();
        }

        /// <summary>
        /// The insert identifies its row by AuditNo, while UpdateAuditFindingsItem identifies it by
        /// the finding's ID. Both send the same five content fields, so a new field has to be added
        /// to both.
        /// </summary>
        internal void InsertAuditFindingsItem(AuditFindings data)
        {
            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@AuditNo", data.AuditNo);
            parameters.Add("@Findings", data.Findings);
            parameters.Add("@ViolatedClause", data.ViolatedClause);
            parameters.Add("@FindingType", data.FindingType);
            parameters.Add("@FindingCategories", data.FindingCategories);
            parameters.Add("@CANo", data.CANo);
            db.Execute("_8DInsertAuditFinding", parameters, commandType: CommandType.StoredProcedure);            
        }

        internal void UpdateAuditFindingsItem(AuditFindings data)
        {
            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@AuditFindingsID", data.ID);
            parameters.Add("@Findings", data.Findings);
            parameters.Add("@ViolatedClause", data.ViolatedClause);
            parameters.Add("@FindingType", data.FindingType);
            parameters.Add("@FindingCategories", data.FindingCategories);
            parameters.Add("@CANo", data.CANo);
            db.Execute("_8DUpdateAuditFinding", parameters, commandType: CommandType.StoredProcedure);

        }

        internal void DeleteAuditFindingsItem(int auditFindingsID)
        {
            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@AuditFindingsID", auditFindingsID);
            db.Execute("_8DDeleteAuditFinding", parameters, commandType: CommandType.StoredProcedure); 
        }

        internal List<AuditFindingCategory> GetAuditFindingCategories()
        {
            // The procedure takes no parameters, so null is passed instead of an empty parameter
            // bag.
            return db.Query<AuditFindingCategory>("_8DGetAuditFindingCategories", null, commandType: CommandType.StoredProcedure).ToList();
        }

        public void ReleaseLockOnDocument(int userID, int issueID)
        {
            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@AuditNo", issueID);
            parameters.Add("@UserID", userID);
            db.Execute("_8DReleaseLockOnAuditDocuments", parameters, commandType: CommandType.StoredProcedure);
        }

        public IEnumerable<CANoList> GetCorrectiveActionNoList()
        {
            DynamicParameters parameters = new DynamicParameters();
            return db.Query<CANoList>("_8DGetCorrectiveActionNoList", parameters, commandType: CommandType.StoredProcedure).ToList();
        }

        public List<int> Get8DQA()
        {
            DynamicParameters parameters = new DynamicParameters();
            return db.Query<int>("_8DGet8DQA", parameters, commandType: CommandType.StoredProcedure).ToList();
        }

        public int GetOpenCACountByAuditNo(int auditNo)
        {
            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@AuditNo", auditNo);

            // Single requires the procedure to return exactly one row holding the count. Zero
            // rows, or more than one, throw instead of giving 0.
            return db.Query<int>("_8DGetOpenCACountByAuditNo", parameters, commandType: CommandType.StoredProcedure).Single();
        }

        /// <summary>
        /// Mirrors UpdateCAFindings: inserting is keyed by AuditNo, updating by the CA finding's
        /// ID, and the other six fields are the same in both.
        /// </summary>
        public void InsertCAFindings(CAFindings model)
        {
            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@AuditNo", model.AuditNo);
            parameters.Add("@CAFinding", model.CAFinding);
            parameters.Add("@CorrectiveAction", model.CorrectiveAction);
            parameters.Add("@Result", model.Result);
            parameters.Add("@ResponsibilityOwnerID", model.ResponsibilityOwnerID);
            parameters.Add("@ECD", model.ECD);
            parameters.Add("@ImplementedDate", model.ImplementedDate);
            db.Execute("_8DInsertCAFindings", parameters, commandType: CommandType.StoredProcedure);
        }

        public void UpdateCAFindings(CAFindings model)
        {
            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@CAFindingsID", model.ID);
            parameters.Add("@CAFinding", model.CAFinding);
            parameters.Add("@CorrectiveAction", model.CorrectiveAction);
            parameters.Add("@Result", model.Result);
            parameters.Add("@ResponsibilityOwnerID", model.ResponsibilityOwnerID);
            parameters.Add("@ECD", model.ECD);
            parameters.Add("@ImplementedDate", model.ImplementedDate);
            db.Execute("_8DUpdateCAFindings", parameters, commandType: CommandType.StoredProcedure);
        }

        public void DeleteCAFindingsItem(int caFindingsID)
        {
            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@CAFindingsID", caFindingsID);
            db.Execute("_8DDeleteCAFindingsItem", parameters, commandType: CommandType.StoredProcedure);
        }

        /// <summary>
        /// Single throws when the id does not exist, unlike GetAuditFindingsByID, which returns
        /// null for a missing row.
        /// </summary>
        public CAFindings GetCAFindingsItem(int caFindingsID)
        {
            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@CAFindingsID", caFindingsID);
            return db.Query<CAFindings>("_8DGetCAFindings", parameters, commandType: CommandType.StoredProcedure).Single();
            
        }

        public IEnumerable<CAFindings> GetCAFindingsList(int auditNo)
        {
            DynamicParameters parameters = new DynamicParameters();
            parameters.Add("@AuditNo", auditNo);
            return db.Query<CAFindings>("_8DGetCAFindingsList", parameters, commandType: CommandType.StoredProcedure).ToList();            
        }

        /// <summary>
        /// Returns the integer that the procedure writes to its output parameter. The starting
        /// value of 1 is not what comes back, since the procedure's output replaces it.
        /// </summary>
        public int IsCAAssignedToAudit(int CANo)
        {
            DynamicParameters parameters = new DynamicParameters();
            int IsCAAssignedToAudit = 1;

            parameters.Add("@CANo", CANo);
            parameters.Add("@IsCAAssignedToAudit", IsCAAssignedToAudit, direction: System.Data.ParameterDirection.Output);
            db.Execute("_8DIsCAAssignedtoAudit", parameters, commandType: CommandType.StoredProcedure);
            // Dapper drops a leading @ when it stores parameter names, so this lookup without the
            // @ finds the parameter added with it.
            IsCAAssignedToAudit = parameters.Get<int>("IsCAAssignedToAudit");

            return IsCAAssignedToAudit;
        }
    }
}
