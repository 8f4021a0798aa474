/*
 * Reads and writes parts requests and their attachments in the FabApprovalConnection database
 * through Dapper. Most calls go to stored procedures, and GetAttachments runs inline SQL. Insert
 * writes the database-assigned PRNumber back into the passed object. Update, Get, the attachment
 * calls, Submit and DeleteDocument then key on that number. Every method shares one connection
 * field, so an instance carries that connection across all its calls.
 */
using Dapper;
using Fab2ApprovalSystem.DMO;
using Fab2ApprovalSystem.Models;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Web;

namespace Fab2ApprovalSystem.DMO
{
    public class PartsRequestDMO
    {
        /// <summary>
        /// Built when the object is constructed. If the FabApprovalConnection entry is missing, the
        /// indexer yields null and construction throws.
        /// </summary>
        IDbConnection db = new SqlConnection(ConfigurationManager.ConnectionStrings["FabApprovalConnection"].ConnectionString);
        WorkflowDMO wfDMO = new WorkflowDMO();

        public IEnumerable<PartsRequestList> GetPartsRequestList()
        {
            // ToList reads every row before returning, so callers get a filled list rather than a
            // lazy query.
            return db.Query<PartsRequestList>("PartsRequestGetList", commandType: CommandType.StoredProcedure).ToList();
        }
        public void Insert(PartsRequest pr)
        {
            var p = new DynamicParameters();
            // InputOutput sends the current PRNumber in and lets the procedure hand a value back
            // in the same parameter.
            p.Add("@PRNumber", pr.PRNumber, dbType: DbType.Int32, direction: ParameterDirection.InputOutput);
            p.Add("@OriginatorID", pr.OriginatorID);
            db.Execute("PartsRequestInsert", p, commandType: CommandType.StoredProcedure);
            // Replaces the caller's PRNumber with the value the procedure returned. The parameter
            // is typed Int32, so a database null here makes Get<int> fail.
            pr.PRNumber = p.Get<int>("@PRNumber");
        }
        public void Update(PartsRequest pr)
        {
            var p = new DynamicParameters();
            p.Add("@PRNumber", pr.PRNumber);
            p.Add("@Title", pr.Title);
            p.Add("@RequestorID", pr.RequestorID);
            p.Add("@TechLeadID", pr.TechLeadID);
            p.Add("@Description", pr.Description);
            // Sends only title, requestor, tech lead and description; any other field on pr is not
            // written.
            db.Execute("PartsRequestUpdate", p, commandType: CommandType.StoredProcedure);
        }

        public PartsRequest Get(int PRNumber)
        {
            var p = new DynamicParameters();
            p.Add("@PRNumber", PRNumber, dbType: DbType.Int32);
            // Returns null when no request has this number, and throws if the procedure returns
            // more than one row.
            return db.Query<PartsRequest>("PartsRequestGet", p, commandType: CommandType.StoredProcedure).SingleOrDefault();
        }

        public IEnumerable<PartsRequestAttachmentList> GetAttachments(int prNumber)
        {
            // The INNER JOIN leaves out attachments whose UserID has no Users row. Under SQL
            // Server's default null concatenation, a null first or last name makes FullName null.
            return db.Query<PartsRequestAttachmentList>(@"SELECT  AttachmentID, PRNumber, FileName, A.UserID, UploadDate, U.FirstName + ' ' + U.LastName AS FullName
                                                        FROM     PartsRequestAttachment A
                                                        INNER JOIN Users U ON U.UserID = A.UserID
                                                        WHERE    PRNumber = @PRNumber", new { PRNumber = prNumber }).ToList();
        }
        public void InsertAttachment(PartsRequestAttachment attach)
        {
            var p = new DynamicParameters();
            p.Add("@PRNumber", attach.PRNumber);
            p.Add("@UserID", attach.UserID);
            p.Add("@FileName", attach.FileName);
            db.Execute("PartsRequestInsertAttachment", p, commandType: CommandType.StoredProcedure);
        }
        /// <summary>
        /// The ID is passed as a string, unlike DeleteAttachment, which takes an int.
        /// </summary>
        public string GetFileName(string attachmentID)
        {
            var p = new DynamicParameters();
            p.Add("@AttachmentID", attachmentID);
            // Single throws when the procedure returns no row or more than one.
            return db.Query<string>("PartsRequestGetAttachmentFileName", p, commandType: CommandType.StoredProcedure).Single();
        }
        public void DeleteAttachment(int attachmentID)
        {
            var p = new DynamicParameters();
            p.Add("@AttachmentID", attachmentID);
            db.Execute("PartsRequestDeleteAttachment", p, commandType: CommandType.StoredProcedure);
        }
        public void Submit(int prNumber, int userID)
        {
            var p = new DynamicParameters();
            p.Add("@PRNumber", prNumber);
            p.Add("@UserID", userID);
            // Submits through the procedure, passing the acting user alongside the request number.
            db.Execute("PartsRequestSubmitForApproval", p, commandType: CommandType.StoredProcedure);
        }
        public IEnumerable<ApprovalLogHistory> GetApprovalLogHistory(int prNumber)
        {
            var p = new DynamicParameters();
            p.Add("@PRNumber", prNumber);
            return db.Query<ApprovalLogHistory>("PartsRequestGetApprovalLogHistory", p, commandType: CommandType.StoredProcedure).ToList();
        }

        public IEnumerable<MyPartsRequestList> GetMyPartsRequests(int userID)
        {
            var p = new DynamicParameters();
            p.Add("@UserID", userID);
            return db.Query<MyPartsRequestList>("PartsRequestGetListByUser", p, commandType: CommandType.StoredProcedure).ToList();

        }
        public void DeleteDocument(int prNumber, int userid)
        {
            var p = new DynamicParameters();
            p.Add("@UserID", userid);
            p.Add("@PRNumber", prNumber);
            // The user ID is sent with the request number; what the procedure does with it is
            // decided inside the procedure.
            db.Execute("PartsRequestDelete", p, commandType: CommandType.StoredProcedure);
        }
    }
}
