/*
 * Maps change-control operations onto SQL Server stored procedures through Dapper, mostly one
 * procedure call per method. Each method builds a DynamicParameters set from its arguments or a
 * model and runs the procedure over the one connection the instance holds. It then does one of
 * three things: maps rows to model types, reads a new key back through an InputOutput parameter,
 * or returns nothing. The plan and meeting loaders read several result sets in a fixed order and
 * only then fetch the ITAR output value. UpdateChangeControl is the only method that wraps its
 * calls in a TransactionScope; UpdateMeeting uses the same replace-the-list pattern without one.
 */
using Dapper;
using Fab2ApprovalSystem.Models;
using Fab2ApprovalSystem.ViewModels;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Transactions;

namespace Fab2ApprovalSystem.DMO
{
    /// <summary>
    /// Keeps no data between calls apart from its two fields; every method sends its input straight
    /// to stored procedures and returns what they produce.
    /// </summary>
    public class ChangeControlDMO
    {
        /// <summary>
        /// The connection string is looked up when the instance is built, so a missing
        /// FabApprovalConnection entry fails at construction. All methods share this one
        /// connection; Dapper opens it for a call when it is closed and closes it again afterwards.
        /// </summary>
        IDbConnection db = new SqlConnection(ConfigurationManager.ConnectionStrings["FabApprovalConnection"].ConnectionString);
        WorkflowDMO wfDMO = new WorkflowDMO();

        /// <summary>
        /// Creates a plan for the given owner and returns the same view model object with its
        /// PlanNumber replaced by the one the procedure produced.
        /// </summary>
        internal ChangeControlViewModel InsertChangeControl(Fab2ApprovalSystem.ViewModels.ChangeControlViewModel cc)
        {
            var p = new DynamicParameters();
            // InputOutput sends the caller's current PlanNumber in and lets the procedure write
            // the new number back into the same parameter.
            p.Add("@PlanNumber", cc.PlanNumber, DbType.Int32, ParameterDirection.InputOutput);
            p.Add("@OwnerID", cc.OwnerID);
            
            db.Execute("CCInsertChangeControl", p, commandType: CommandType.StoredProcedure);
            
            // The output value can only be read after Execute returns; a model sent in with 0
            // comes back carrying whatever number the procedure assigned.
            cc.PlanNumber = p.Get<int>("@PlanNumber");
            
            return cc;
        }

        /// <summary>
        /// Loads a plan for editing. canViewITAR is taken from the procedure's output parameter after
        /// the result sets are read, as in GetChangeControlRead.
        /// </summary>
        internal ChangeControlViewModel GetChangeControl(int planNumber, out int canViewITAR, int userID)
        {
            // The out argument must be assigned before any path can leave the method, and the same
            // value 1 is what the procedure receives as the input side of @CanViewITAR.
            canViewITAR = 1;
            ChangeControlViewModel model;
            var p = new DynamicParameters();
            p.Add("@planNumber", planNumber);
            p.Add("@UserID", userID);
            p.Add("@CanViewITAR", canViewITAR, dbType: DbType.Int32, direction: ParameterDirection.InputOutput);

            // The grid reader keeps the command's result sets open until it is disposed, so every
            // read and the output lookup stay inside this using block.
            using (var results = db.QueryMultiple("CCGetChangeControl", p, commandType: CommandType.StoredProcedure))
            {
                // The first result set is the plan row; SingleOrDefault gives null when the plan
                // does not exist and throws if the procedure returns more than one row.
                model = results.Read<ChangeControlViewModel>().SingleOrDefault();
                // Result sets must be read in the order the procedure emits them: plan row,
                // generation IDs, logistics IDs, process IDs. Reading them out of order maps the
                // wrong columns.
                var genIDs = results.Read<int>().ToList();

                // The lists are still read when the model is null so that the reader reaches the
                // end of the results; the null check only stops the append.
                if (model != null && genIDs != null && genIDs.Count() > 0)
                {
                    // IDs are appended to the model's existing lists, so anything already in them
                    // stays.
                    model.GenerationIDs.AddRange(genIDs);
                }

                var logisticsIDs = results.Read<int>().ToList();

                if (model != null && logisticsIDs != null && logisticsIDs.Count() > 0)
                {
                    model.LogisticsIDs.AddRange(logisticsIDs);
                }

                var processIDs = results.Read<int>().ToList();

                if (model != null && processIDs != null && processIDs.Count() > 0)
                {
                    model.ProcessIDs.AddRange(processIDs);
                }

                // SQL Server sends output parameter values only after all result sets have been
                // consumed, which is why this lookup comes after the last Read.
                canViewITAR = p.Get<int>("@CanViewITAR");
            }
            // Returns null for an unknown plan; canViewITAR is still set from the procedure in
            // that case.
            return model;
        }

        /// <summary>
        /// Same reading sequence as GetChangeControl against CCGetChangeControlRead; any difference
        /// between the two lies in what the procedures return, and the result sets must come back
        /// in the same order.
        /// </summary>
        internal ChangeControlViewModel GetChangeControlRead(int planNumber, out int canViewITAR, int userID)
        {
            canViewITAR = 1;

            ChangeControlViewModel model;
            var p = new DynamicParameters();
            p.Add("@planNumber", planNumber);
            p.Add("@UserID", userID);
            p.Add("@CanViewITAR", canViewITAR, dbType: DbType.Int32, direction: ParameterDirection.InputOutput);

            using (var results = db.QueryMultiple("CCGetChangeControlRead", p, commandType: CommandType.StoredProcedure))
            {
                model = results.Read<ChangeControlViewModel>().SingleOrDefault();
                var genIDs = results.Read<int>().ToList();

                if (model != null && genIDs != null && genIDs.Count() > 0)
                {
                    model.GenerationIDs.AddRange(genIDs);
                }

                var logisticsIDs = results.Read<int>().ToList();

                if (model != null && logisticsIDs != null && logisticsIDs.Count() > 0)
                {
                    model.LogisticsIDs.AddRange(logisticsIDs);
                }

                var processIDs = results.Read<int>().ToList();

                if (model != null && processIDs != null && processIDs.Count() > 0)
                {
                    model.ProcessIDs.AddRange(processIDs);
                }

                canViewITAR = p.Get<int>("@CanViewITAR");
            }
            return model;
        }

        /// <summary>
        /// Lookup lists used to populate choices; these take no parameters and return every row the
        /// procedure yields, or an empty list.
        /// </summary>
        internal List<CCGeneration> GetGenerations()
        {
            return db.Query<CCGeneration>("CCGetGenerations", commandType: CommandType.StoredProcedure).ToList();
        }

        internal List<CCLogistics> GetLogistics()
        {
            return db.Query<CCLogistics>("CCGetLogistics", commandType: CommandType.StoredProcedure).ToList();
        }

        internal List<CCProcess> GetProcesses()
        {
            return db.Query<CCProcess>("CCGetProcesses", commandType: CommandType.StoredProcedure).ToList();
        }

        /// <summary>
        /// Part numbers come back as CCPartNumber rows; the plan itself stores its part numbers as
        /// the single PartNumbers value sent in UpdateChangeControl.
        /// </summary>
        internal List<CCPartNumber> GetPartNumbers()
        {
            return db.Query<CCPartNumber>("CCGetPartNumbers", commandType: CommandType.StoredProcedure).ToList();
        }

        /// <summary>
        /// Rewrites a plan's scalar fields and then replaces its generation, logistics and process
        /// links, all inside one transaction so that a failure part-way leaves none of the changes
        /// committed.
        /// </summary>
        internal int UpdateChangeControl(ChangeControlViewModel model, int userID)
        {
            int result = 0;

            var p = new DynamicParameters();
            // The connection is opened inside the scope so it enlists in the ambient transaction;
            // opening it before the scope was created would leave it outside the transaction.
            using (var scope = new TransactionScope())
            {
                // Opening explicitly keeps one connection open across every Execute below; Dapper
                // leaves an already open connection open, so all calls run in the same
                // transaction.
                db.Open();
                try
                {
                    p.Add("@PlanNumber", model.PlanNumber);
                    p.Add("@ChangeLevel", model.ChangeLevel);
                    p.Add("@IsITAR", model.IsITAR);
                    p.Add("@IsMedical", model.IsMedical);
                    p.Add("@IsRadHard", model.IsRadHard);
                    p.Add("@Notes", model.Notes);
                    p.Add("@PartNumbers", model.PartNumbers);
                    p.Add("@IsAutomotive", model.IsAutomotive);
                    p.Add("@ToolTypes", model.ToolTypes);
                    p.Add("@Title", model.Title);
                    p.Add("@ReasonForChange", model.ReasonForChange);
                    p.Add("@ChangeDescription", model.ChangeDescription);

                    // The plan row is updated first, keyed by PlanNumber. The link tables are
                    // handled after it, each by a delete followed by inserts.
                    db.Execute("CCUpdateChangeControl", p, commandType: CommandType.StoredProcedure);

                    // A new parameter set is built for each call because each procedure expects a
                    // different set of names.
                    p = new DynamicParameters();
                    p.Add("@PlanNumber", model.PlanNumber);
                    // Existing generation links are removed before the new ones are written, so
                    // the saved list always equals model.GenerationIDs. A null list leaves the
                    // plan with no generations, and duplicate IDs are sent as given.
                    db.Execute("CCDeleteGenerations", p, commandType: CommandType.StoredProcedure);
                    if (model.GenerationIDs != null)
                    {
                        foreach (int id in model.GenerationIDs)
                        {
                            p = new DynamicParameters();
                            p.Add("@PlanNumber", model.PlanNumber);
                            p.Add("@GenerationID", id);
                            db.Execute("CCInsertGeneration", p, commandType: CommandType.StoredProcedure);
                        }
                    }

                    p = new DynamicParameters();
                    p.Add("@PlanNumber", model.PlanNumber);
                    // Same delete-then-insert replacement for logistics links; a null LogisticsIDs
                    // clears them.
                    db.Execute("CCDeleteLogistics", p, commandType: CommandType.StoredProcedure);
                    if (model.LogisticsIDs != null)
                    {
                        foreach (int id in model.LogisticsIDs)
                        {
                            p = new DynamicParameters();
                            p.Add("@PlanNumber", model.PlanNumber);
                            p.Add("@LogisticsID", id);
                            db.Execute("CCInsertLogistics", p, commandType: CommandType.StoredProcedure);
                        }
                    }

                    p = new DynamicParameters();
                    p.Add("@PlanNumber", model.PlanNumber);
                    // Same replacement for process links; a null ProcessIDs clears them.
                    db.Execute("CCDeleteProcesses", p, commandType: CommandType.StoredProcedure);
                    if (model.ProcessIDs != null)
                    {
                        foreach (int id in model.ProcessIDs)
                        {
                            p = new DynamicParameters();
                            p.Add("@PlanNumber", model.PlanNumber);
                            p.Add("@ProcessID", id);
                            db.Execute("CCInsertProcess", p, commandType: CommandType.StoredProcedure);
                        }
                    }

                    // Complete marks the transaction to commit when the scope is disposed; without
                    // it, disposal rolls back every update, delete and insert above.
                    scope.Complete();
                }
                catch (Exception ex)
                {
                    scope.Dispose();
                    // The rethrown exception carries the original message followed by a space and
                    // the inner exception's text, which is empty when there is no inner exception.
                    throw new Exception(string.Concat(ex.Message, " ", ex.InnerException));
                }
            }
            db.Close();
            // The result is 0 whenever the method returns; failures are reported only by the
            // exception above.
            return result;
        }

        /// <summary>
        /// Decision summaries across all meetings of a plan, returned as a materialised list.
        /// </summary>
        public IEnumerable<MeetingDecisionSummaryList> GetMeetingDecisionSummaryList(int planNumber)
        {
            var p = new DynamicParameters();
            p.Add("@PlanNumber", planNumber);
            return db.Query<MeetingDecisionSummaryList>("CCGetMeetingDecisionSummaryList", p, commandType: CommandType.StoredProcedure).ToList();
        }

        public IEnumerable<CCAttachment> GetCCAttachment(int planNumber)
        {
            var p = new DynamicParameters();
            p.Add("@PlanNumber", planNumber);
            return db.Query<CCAttachment>("CCGetCCAttachments", p, commandType: CommandType.StoredProcedure).ToList();
        }

        /// <summary>
        /// Adds an attachment record (title and notes only) and writes the key produced by the
        /// procedure back into the passed object, which is also returned.
        /// </summary>
        internal CCAttachment InsertCCAttachment(CCAttachment attachment)
        {
            var p = new DynamicParameters();
            p.Add("@ID", attachment.ID, DbType.Int32, ParameterDirection.InputOutput);
            p.Add("@PlanNumber", attachment.PlanNumber);
            p.Add("@Title", attachment.Title);
            p.Add("@RequirementsNotes", attachment.RequirementsNotes);

            db.Execute("CCInsertCCAttachment", p, commandType: CommandType.StoredProcedure);

            attachment.ID = p.Get<int>("@ID");
            return attachment;
        }

        internal void UpdateCCAttachmentDocument(CCAttachment attachment)
        {
            var p = new DynamicParameters();
            p.Add("@AttachmentID", attachment.ID);
            p.Add("@FileName", attachment.FileName);
            p.Add("@FileGUID", attachment.FileGUID);
            p.Add("@UploadedByID", attachment.UploadedByID);

            db.Execute("CCUpdateCCAttachmentDocument", p, commandType: CommandType.StoredProcedure);
        }

        /// <summary>
        /// Changes only the title and requirement notes; file fields set by
        /// UpdateCCAttachmentDocument are not sent.
        /// </summary>
        internal void UpdateCCAttachemnt(CCAttachment attachment)
        {
            var p = new DynamicParameters();
            p.Add("@ID", attachment.ID);
            p.Add("@Title", attachment.Title);
            p.Add("@RequirementsNotes", attachment.RequirementsNotes);

            db.Execute("CCUpdateCCAttachment", p, commandType: CommandType.StoredProcedure);
        }

        /// <summary>
        /// Only the attachment's ID is used to delete it; other fields of the object are ignored.
        /// </summary>
        internal void DeleteCCAttachemnt(CCAttachment attachment)
        {
            var p = new DynamicParameters();
            p.Add("@ID", attachment.ID);

            db.Execute("CCDeleteCCAttachment", p, commandType: CommandType.StoredProcedure);
        }

        /// <summary>
        /// Looks up the stored file name for a file GUID; Single throws when no row or more than
        /// one row matches.
        /// </summary>
        internal string GetCCFileName(string fileGUID)
        {
            var p = new DynamicParameters();
            p.Add("@FileGUID", fileGUID);

            return db.Query<string>("CCGetCCFileName", p, commandType: CommandType.StoredProcedure).Single();
        }

        internal int InsertMeeting(int planNumber)
        {
            var p = new DynamicParameters();

            p.Add("@PlanNumber", planNumber);
            p.Add("@MeetingID", 0, DbType.Int32, ParameterDirection.InputOutput);

            db.Execute("CCInsertMeeting", p, commandType: CommandType.StoredProcedure);

            return p.Get<int>("@MeetingID");
        }

        /// <summary>
        /// Runs the same read procedure as GetMeetingRead and, like it, reads back the ITAR output
        /// after the result sets.
        /// </summary>
        internal CCMeeting GetMeeting(int meetingID, out int canViewITAR, int userID)
        {
            canViewITAR = 1;
            CCMeeting model;

            var p = new DynamicParameters();
            p.Add("@MeetingID", meetingID);
            p.Add("@UserID", userID);
            p.Add("@CanViewITAR", canViewITAR, dbType: DbType.Int32, direction: ParameterDirection.InputOutput);

            using (var results = db.QueryMultiple("CCGetMeetingRead", p, commandType: CommandType.StoredProcedure))
            {
                // The first result set is the meeting row. The second holds PCR value IDs as
                // strings, and it must be read before the ITAR output becomes available.
                model = results.Read<CCMeeting>().SingleOrDefault();
                var pcrValueIds = results.Read<string>().ToList();

                if (model != null && pcrValueIds != null && pcrValueIds.Count() > 0)
                {
                    model.PCRValueIDs.AddRange(pcrValueIds);
                }

                // Read last, after both result sets have been consumed, for the same reason as in
                // GetChangeControl.
                canViewITAR = p.Get<int>("@CanViewITAR");
            }
            return model;
        }

        /// <summary>
        /// Same reading sequence as GetMeeting: null for an unknown meeting, with PCR values
        /// appended to the model's list.
        /// </summary>
        internal CCMeeting GetMeetingRead(int meetingID, out int canViewITAR, int userID)
        {
            canViewITAR = 1;
            CCMeeting model;

            var p = new DynamicParameters();
            p.Add("@MeetingID", meetingID);
            p.Add("@UserID", userID);
            p.Add("@CanViewITAR", canViewITAR, dbType: DbType.Int32, direction: ParameterDirection.InputOutput);

            using (var results = db.QueryMultiple("CCGetMeetingRead", p, commandType: CommandType.StoredProcedure))
            {
                model = results.Read<CCMeeting>().SingleOrDefault();
                var pcrValueIds = results.Read<string>().ToList();

                if (model != null && pcrValueIds != null && pcrValueIds.Count() > 0)
                {
                    model.PCRValueIDs.AddRange(pcrValueIds);
                }

                canViewITAR = p.Get<int>("@CanViewITAR");
            }
            return model;
        }

        /// <summary>
        /// Updates a meeting's decision, date and notes, then replaces its PCR values. These calls
        /// run without a transaction scope, so each one commits on its own.
        /// </summary>
        internal int UpdateMeeting(CCMeeting meeting)
        {
            int result = 0;

            var p = new DynamicParameters();
            p.Add("@MeetingID", meeting.MeetingID);
            p.Add("@Decision", meeting.Decision);
            p.Add("@MeetingDate", meeting.MeetingDate);
            p.Add("@Notes", meeting.Notes);

            db.Execute("CCUpdateMeeting", p, commandType: CommandType.StoredProcedure);

            p = new DynamicParameters();
            p.Add("@MeetingID", meeting.MeetingID);
            // All PCR values for the meeting are deleted before the current list is inserted; a
            // null PCRValueIDs leaves the meeting with none.
            db.Execute("CCDeleteMeetingPCRValues", p, commandType: CommandType.StoredProcedure);
            if (meeting.PCRValueIDs != null)
            {
                foreach (string pcrValue in meeting.PCRValueIDs)
                {
                    p = new DynamicParameters();
                    p.Add("@MeetingID", meeting.MeetingID);
                    p.Add("@PCRValue", pcrValue);
                    db.Execute("CCInsertMeetingPCRValues", p, commandType: CommandType.StoredProcedure);
                }
            }

            // Always returns 0; errors surface as exceptions from Execute.
            return result;
        }

        public IEnumerable<CCMeetingAttachment> GetMeetingAttachments(int meetingID)
        {
            var p = new DynamicParameters();
            p.Add("@MeetingID", meetingID);
            return db.Query<CCMeetingAttachment>("CCGetMeetingAttachments", p, commandType: CommandType.StoredProcedure).ToList();
        }

        /// <summary>
        /// Creates a meeting attachment record with only a title and reads the new key back into
        /// the object it returns; the file itself is attached later through
        /// UpdateMeetingAttachmentDocument.
        /// </summary>
        internal CCMeetingAttachment InsertMeetingAttachmentAttrib(CCMeetingAttachment attachment)
        {
            var p = new DynamicParameters();
            p.Add("@ID", attachment.ID, DbType.Int32, ParameterDirection.InputOutput);
            p.Add("@MeetingID", attachment.MeetingID);
            p.Add("@Title", attachment.Title);

            db.Execute("CCInsertMeetingAttachmentAttrib", p, commandType: CommandType.StoredProcedure);

            attachment.ID = p.Get<int>("@ID");
            return attachment;
        }

        /// <summary>
        /// Changes only the title of an existing meeting attachment.
        /// </summary>
        internal void UpdateMeetingAttachmentAttrib(CCMeetingAttachment attachment)
        {
            var p = new DynamicParameters();
            p.Add("@ID", attachment.ID);
            p.Add("@Title", attachment.Title);

            db.Execute("CCUpdateMeetingAttachmentAttrib", p, commandType: CommandType.StoredProcedure);
        }

        internal void UpdateMeetingAttachmentDocument(CCMeetingAttachment attachment)
        {
            var p = new DynamicParameters();
            p.Add("@AttachmentID", attachment.ID);
            p.Add("@FileName", attachment.FileName);
            p.Add("@FileGUID", attachment.FileGUID);
            p.Add("@UploadedByID", attachment.UploadedByID);

            db.Execute("CCUpdateMeetingAttachmentDocument", p, commandType: CommandType.StoredProcedure);
        }

        internal void DeleteMeetingAttachemnt(CCMeetingAttachment attachment)
        {
            var p = new DynamicParameters();
            p.Add("@ID", attachment.ID);

            db.Execute("CCDeleteMeetingAttachment", p, commandType: CommandType.StoredProcedure);
        }

        /// <summary>
        /// Same lookup as GetCCFileName, but for meeting attachments; Single throws unless exactly
        /// one row comes back.
        /// </summary>
        internal string GetMeetingFileName(string fileGUID)
        {
            var p = new DynamicParameters();
            p.Add("@FileGUID", fileGUID);

            return db.Query<string>("CCGetMeetingFileName", p, commandType: CommandType.StoredProcedure).Single();
        }

        /// <summary>
        /// Adds a decision summary to a meeting and returns the passed object with ID set from the
        /// procedure's output.
        /// </summary>
        internal CCDecisionSummary InsertDecisionSummary(CCDecisionSummary decision)
        {
            var p = new DynamicParameters();
            p.Add("@ID", decision.ID, DbType.Int32, ParameterDirection.InputOutput);
            p.Add("@MeetingID", decision.MeetingID);
            p.Add("@DecisionNotes", decision.DecisionNotes);

            db.Execute("CCInsertDecisionSummary", p, commandType: CommandType.StoredProcedure);

            decision.ID = p.Get<int>("@ID");
            return decision;
        }

        internal void UpdateDecisionSummary(CCDecisionSummary decision)
        {
            var p = new DynamicParameters();
            p.Add("@ID", decision.ID);
            p.Add("@DecisionNotes", decision.DecisionNotes);

            db.Execute("CCUpdateDecisionSummary", p, commandType: CommandType.StoredProcedure);
        }

        internal void DeleteDecisionSummary(CCDecisionSummary decision)
        {
            var p = new DynamicParameters();
            p.Add("@ID", decision.ID);

            db.Execute("CCDeleteDecisionSummary", p, commandType: CommandType.StoredProcedure);
        }

        /// <summary>
        /// Both link strings are passed through as given; any format or separator inside them is
        /// for the procedure to interpret.
        /// </summary>
        internal void UpdateDecisionSummaryLinks(int id, string ecnLinks, string ldLinks)
        {
            DynamicParameters p = new DynamicParameters();
            p.Add("@ID", id);
            p.Add("@ECNLinks", ecnLinks);
            p.Add("@LotDispoLinks", ldLinks);

            db.Execute("CCUpdateDecisionSummaryLinks", p, commandType: CommandType.StoredProcedure);
        }

        internal IEnumerable<CCDecisionSummary> GetDecisionsSummaryList(int meetingID)
        {
            var p = new DynamicParameters();
            p.Add("@MeetingID", meetingID);

            return db.Query<CCDecisionSummary>("CCGetDecisionsSummaryList", p, commandType: CommandType.StoredProcedure).ToList();
        }

        internal IEnumerable<CCMeetingAttendee> GetMeetingAttendees(int meetingID)
        {
            var p = new DynamicParameters();
            p.Add("@MeetingID", meetingID);

            return db.Query<CCMeetingAttendee>("CCGetMeetingAttendees", p, commandType: CommandType.StoredProcedure).ToList();
        }

        internal void InsertMeetingAttendee(CCMeetingAttendee meetingAttendee)
        {
            var p = new DynamicParameters();
            p.Add("@MeetingID", meetingAttendee.MeetingID);
            p.Add("@AttendeeName", meetingAttendee.AttendeeName);
            p.Add("@JobTitle", meetingAttendee.JobTitle);
            p.Add("@Location", meetingAttendee.Location);

            db.Execute("CCInsertMeetingAttendee", p, commandType: CommandType.StoredProcedure);
        }

        internal void InsertNewMeetingAttendee(int meetingId, string attendeeName, string jobTitle, string siteName)
        {
            var p = new DynamicParameters();
            p.Add("@meetingId", meetingId);
            p.Add("@AttendeeName", attendeeName);
            p.Add("@JobTitle", jobTitle);
            p.Add("@Site", siteName);

            db.Execute("CCInsertNewMeetingAttendee", p, commandType: CommandType.StoredProcedure);
        }

        /// <summary>
        /// Updates an attendee by its own ID, not by meeting ID.
        /// </summary>
        internal void UpdateMeetingAttendee(int id, string attendeeName, string jobTitle, string siteName)
        {
            var p = new DynamicParameters();
            p.Add("@ID", id);
            p.Add("@AttendeeName", attendeeName);
            p.Add("@JobTitle", jobTitle);
            p.Add("@Site", siteName);

            db.Execute("CCUpdateMeetingAttendee", p, commandType: CommandType.StoredProcedure);
        }

        internal void DeleteMeetingAttendee(CCMeetingAttendee meetingAttendee)
        {
            var p = new DynamicParameters();
            p.Add("@ID", meetingAttendee.ID);

            db.Execute("CCDeleteMeetingAttendee", p, commandType: CommandType.StoredProcedure);
        }

        /// <summary>
        /// Action items of one meeting; GetMeetingActionItems_All below returns them for a whole
        /// plan as a different row type.
        /// </summary>
        internal IEnumerable<CCMeetingActionItem> GetMeetingActionItems(int meetingID)
        {
            var p = new DynamicParameters();
            p.Add("@MeetingID", meetingID);

            return db.Query<CCMeetingActionItem>("CCGetMeetingActionItems", p, commandType: CommandType.StoredProcedure).ToList();
        }

        /// <summary>
        /// Action items of every meeting under a plan, keyed only by PlanNumber.
        /// </summary>
        internal IEnumerable<CCMeetingActionItemAll> GetMeetingActionItems_All(int planNumber)
        {
            var p = new DynamicParameters();
            p.Add("@PlanNumber", planNumber);

            return db.Query<CCMeetingActionItemAll>("CCGetMeetingActionItems_All", p, commandType: CommandType.StoredProcedure).ToList();
        }

        /// <summary>
        /// Updates progress, closed status and due date of one action item.
        /// </summary>
        internal void UpdateMeetingActionItem_All(CCMeetingActionItemAll meetingActionItem)
        {
            var p = new DynamicParameters();
            p.Add("@ID", meetingActionItem.ID);
            p.Add("@Updates", meetingActionItem.Updates);
            p.Add("@ClosedStatus", meetingActionItem.ClosedStatus);
            p.Add("@DueDate", meetingActionItem.DueDate);
            // The model's ClosedBy value is what the procedure receives as @UserID.
            p.Add("@UserID", meetingActionItem.ClosedBy);

            db.Execute("CCUpdateMeetingActionItem_All", p, commandType: CommandType.StoredProcedure);
        }

        /// <summary>
        /// Inserts an action item for a meeting; no new key is read back, so the passed object
        /// keeps its ID unchanged.
        /// </summary>
        internal void InsertMeetingActionItem(CCMeetingActionItem meetingActionItem)
        {
            var p = new DynamicParameters();
            p.Add("@MeetingID", meetingActionItem.MeetingID);
            p.Add("@ActionItemName", meetingActionItem.ActionItemName);
            p.Add("@ResponsibleID", meetingActionItem.ResponsibleID);
            p.Add("@Gating", meetingActionItem.Gating);
            p.Add("@DueDate", meetingActionItem.DueDate);

            db.Execute("CCInsertMeetingActionItem", p, commandType: CommandType.StoredProcedure);
        }

        internal void UpdateMeetingActionItem(CCMeetingActionItem meetingActionItem)
        {
            var p = new DynamicParameters();
            p.Add("@ID", meetingActionItem.ID);
            p.Add("@ActionItemName", meetingActionItem.ActionItemName);
            p.Add("@ResponsibleID", meetingActionItem.ResponsibleID);
            p.Add("@Gating", meetingActionItem.Gating);
            p.Add("@DueDate", meetingActionItem.DueDate);

            db.Execute("CCUpdateMeetingActionItem", p, commandType: CommandType.StoredProcedure);
        }

        internal void ReassignMeetingActionItemResponsiblePersons(int meetingActionItemId, string newRPIds, string comments, int userId)
        {
            var p = new DynamicParameters();
            p.Add("@MeetingActionItemID", meetingActionItemId);
            p.Add("@ResponsibleID", newRPIds);
            p.Add("@Comments", comments);
            p.Add("@UserID", userId);

            db.Execute("CCUpdateMeetingActionItemRespPersons", p, commandType: CommandType.StoredProcedure);
        }

        internal void DeleteMeetingActionItem(CCMeetingActionItem meetingActionItem)
        {
            var p = new DynamicParameters();
            p.Add("@ID", meetingActionItem.ID);

            db.Execute("CCDeleteMeetingActionItem", p, commandType: CommandType.StoredProcedure);
        }

        /// <summary>
        /// Meetings under a plan, returned as a materialised list.
        /// </summary>
        public IEnumerable<MeetingList> GetMeetingList(int planNumber)
        {
            var p = new DynamicParameters();
            p.Add("@PlanNumber", planNumber);
            return db.Query<MeetingList>("CCGetMeetingList", p, commandType: CommandType.StoredProcedure).ToList();
        }

        /// <summary>
        /// Completion and cancellation are both keyed only by PlanNumber; any state change or
        /// checking is done by the procedures.
        /// </summary>
        internal void CompleteCC(int planNumber)
        {
            var p = new DynamicParameters();
            p.Add("@PlanNumber", planNumber);

            db.Execute("CCCompleteCC", p, commandType: CommandType.StoredProcedure);
        }

        internal void CancelCC(int planNumber)
        {
            var p = new DynamicParameters();
            p.Add("@PlanNumber", planNumber);

            db.Execute("CCCancelCC", p, commandType: CommandType.StoredProcedure);
        }
        
        /// <summary>
        /// The file fields are written against the action item's own ID, so these action items
        /// carry their upload on the item row itself.
        /// </summary>
        internal void UpdateActionItemAttachment(CCMeetingActionItemAll attachment)
        {
            var p = new DynamicParameters();
            p.Add("@ID", attachment.ID);
            p.Add("@FileName", attachment.FileName);
            p.Add("@FileGUID", attachment.FileGUID);
            p.Add("@UploadedByID", attachment.UploadedByID);

            db.Execute("CCUpdateActionItemAttachment", p, commandType: CommandType.StoredProcedure);
        }

        /// <summary>
        /// File name lookup for action item uploads; Single throws unless exactly one row matches
        /// the GUID.
        /// </summary>
        internal string GetActionItemFileName(string fileGUID)
        {
            var p = new DynamicParameters();
            p.Add("@FileGUID", fileGUID);
            return db.Query<string>("CCGetActionItemFileName", p, commandType: CommandType.StoredProcedure).Single();
        }
                
        /// <summary>
        /// Parameterless lookups for users, responsible persons, sites and PCR values, each
        /// returned as a full list.
        /// </summary>
        internal List<UserList> GetUsers()
        {
            return db.Query<UserList>("CCGetUsers", commandType: CommandType.StoredProcedure).ToList();
        }

        internal List<ActionItemResponsible> GetActionItemResponsible()
        {
            return db.Query<ActionItemResponsible>("CCGetActionItemResponsible", commandType: CommandType.StoredProcedure).ToList();
        }

        internal List<SiteList> GetSites()
        {
            return db.Query<SiteList>("CCGetSites", commandType: CommandType.StoredProcedure).ToList();
        }

        internal List<PCRValue> GetPCRValues()
        {
            return db.Query<PCRValue>("CCGetPCRValues", commandType: CommandType.StoredProcedure).ToList();
        }
        
        internal void UpdateMeetingNotes(int meetingID, string notes)
        {
            var p = new DynamicParameters();
            p.Add("@ID", meetingID);
            p.Add("@Notes", notes);
            
            db.Execute("CCUpdateMeetingNotes", p, commandType: CommandType.StoredProcedure);
        }

        /// <summary>
        /// Sends the plan and the user to CCReleaseLockOnCCDocuments; which locks are released is
        /// decided by the procedure.
        /// </summary>
        internal void ReleaseLockOnDocument(int userID, int planNumber)
        {
            var p = new DynamicParameters();
            p.Add("@PlanNumber", planNumber);
            p.Add("@UserID", userID);

            db.Execute("CCReleaseLockOnCCDocuments", p, commandType: CommandType.StoredProcedure);
        }

        /// <summary>
        /// Hands the plan to a new owner and records the comments along with the acting user; this
        /// method is public, unlike most of the class.
        /// </summary>
        public void ReassignOwner(int planNumber, int newOwnerID, string comments, int userID)
        {
            var p = new DynamicParameters();
            p.Add("@PlanNumber", planNumber);
            p.Add("@NewOwnerID", newOwnerID);
            p.Add("@Comments", comments);
            p.Add("@UserID", userID);
            db.Execute("CCReassignOwner", p, commandType: CommandType.StoredProcedure);
        }
    }
}
