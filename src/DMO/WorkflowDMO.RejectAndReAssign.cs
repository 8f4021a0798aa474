/*
 * Records workflow decisions by calling stored procedures through Dapper on the class's db member.
 * Reject stores a denied approval and reports whether the caller was the last approver in the
 * step; RejectTECNExtension, ReAssignApproval and DelegateDocumentApproval each make one procedure
 * call. The two Add methods split '~'-separated user ID lists, make one call per entry, and join
 * the returned emails, each followed by '~'. Output values are read from the DynamicParameters
 * object only after Execute has returned.
 */
using System;
using System.Data;
using System.Web;
using Dapper;
using System.Data.SqlClient;
using Fab2ApprovalSystem.Misc;


namespace Fab2ApprovalSystem.DMO
{
    public partial class WorkflowDMO
    {
        /// <summary>
        /// Sends the Denied option cast to int as the item status, with an empty sub-role clause;
        /// the false values given to the two output parameters are only initial values the
        /// procedure replaces.
        /// </summary>
        public bool Reject(int issueID, byte step, string comments, int userID, int docType)
        {
            bool isLastStep = false;
            bool isLastApproverInCurrentStep = false;
            var parameters = new DynamicParameters();
            parameters.Add("@IssueID", issueID);
            parameters.Add("@CurrentStep", step);
            parameters.Add("@ItemStatus", (int)GlobalVars.ApprovalOption.Denied);
            parameters.Add("@UserID", userID);
            parameters.Add("@Comments", comments);
            parameters.Add("@DocumentTypeID", docType);            
            parameters.Add("@SubRoleCategoriesClause", string.Empty);

            parameters.Add("@LastStep", isLastStep, DbType.Boolean, ParameterDirection.Output);
            parameters.Add("@LastApproverInCurrentStep", isLastApproverInCurrentStep, DbType.Boolean, ParameterDirection.Output);
            // Output parameters are filled only when Execute completes, so the Get call below has
            // to come after it.
            db.Execute("UpdateApproval", parameters, commandType: CommandType.StoredProcedure);

            isLastApproverInCurrentStep = parameters.Get<bool>("@LastApproverInCurrentStep");
            // Only the last-approver flag is returned; @LastStep is not read.
            return isLastApproverInCurrentStep;
        }
        /// <summary>
        /// Sends only the ECN number, step, user and document type and declares no output
        /// parameter, so the caller gets no result back.
        /// </summary>
        public void RejectTECNExtension(int ecnNumber, byte step, string comments, int userID, int docType)
        {
            var parameters = new DynamicParameters();
            parameters.Add("@ECNNumber", ecnNumber);
            parameters.Add("@CurrentStep", step);
            parameters.Add("@UserID", userID);
            parameters.Add("@DocumentTypeID", docType);
            db.Execute("ECN_TECNExtensionRejection", parameters, commandType: CommandType.StoredProcedure);
        }
        public string ReAssignApproval(int issueID, int assignedFromUser, int assignedToUser, byte step, int docType)
        {
            string email = "";
            var parameters = new DynamicParameters();
            parameters.Add("@IssueID", issueID);
            parameters.Add("@Step", step);
            parameters.Add("@AssignedFromUser", assignedFromUser);
            parameters.Add("@AssignedToUser", assignedToUser);
            parameters.Add("@DocumentTypeID", docType);
            // @Email is InputOutput and starts as an empty string; the procedure's value replaces
            // it.
            parameters.Add("@Email", email, DbType.String, ParameterDirection.InputOutput);
            db.Execute("ReAssignApproval", parameters, commandType: CommandType.StoredProcedure);
            // Unlike AddAdditionalApproval, no '~' is appended, so this returns the single output
            // string, or an empty string for a null output.
            return parameters.Get<string>("@Email") ?? "";
        }
        public string DelegateDocumentApproval(int issueID, int delegateFromUser, int delegateToUser)
        {
            string email = "";
            var parameters = new DynamicParameters();
            parameters.Add("@IssueID", issueID);
            parameters.Add("@DelegateFromUser", delegateFromUser);
            parameters.Add("@DelegateToUser", delegateToUser);
            parameters.Add("@Email", email, DbType.String, ParameterDirection.InputOutput);
            db.Execute("DelegateApproval", parameters, commandType: CommandType.StoredProcedure);

            // Unlike ReAssignApproval, the output is returned as it is, so a null from the
            // procedure reaches the caller as null.
            return parameters.Get<string>("@Email");
        }

        public string AddAdditionalApproval(int issueID, string userIDs, byte step, int documentType)
        {
            string email = "";
            string temp = "";
            // Split keeps empty entries: "5~7" makes two calls, "5~7~" makes three with an empty
            // last ID, and an empty userIDs still makes one call with an empty ID.
            string[] users = userIDs.Split('~');
            for (int i = 0; i < users.Length; i++)
            {
                // A new DynamicParameters object for each user keeps one call's output apart from
                // the next; email is never reassigned, so every call starts from an empty string.
                var parameters = new DynamicParameters();
                parameters.Add("@IssueID", issueID);
                parameters.Add("@Step", step);
                // The ID is passed as the split string and is not parsed to a number here.
                parameters.Add("@UserID", users[i]);
                parameters.Add("@DocumentTypeID", documentType);
                parameters.Add("@Email", email, DbType.String, ParameterDirection.InputOutput);
                db.Execute("InsertdAdditionalApproval", parameters, commandType: CommandType.StoredProcedure);
                // A null output concatenates as empty, so that user adds just "~"; emails "a" and
                // "b" give "a~b~".
                temp = temp + parameters.Get<string>("@Email") + "~";
            }

            return temp;
        }
        public string AddEECNApproval(int ecnNumber, byte step, int documentType, string engUserIDs, string opUserIDs)
        {
            string email = "";
            string temp = "";
            // Engineering approvers are inserted first, each tagged with the Engineering sub-role
            // category.
            string[] users = engUserIDs.Split('~');
            for (int i = 0; i < users.Length; i++)
            {
                var parameters = new DynamicParameters();
                parameters.Add("@ECNNumber", ecnNumber);
                parameters.Add("@Step", step);
                parameters.Add("@UserID", users[i]);
                parameters.Add("@DocumentTypeID", documentType);
                parameters.Add("@SubRoleCategoryName", "Engineering");
                parameters.Add("@Email", email, DbType.String, ParameterDirection.InputOutput);
                db.Execute("ECNInsertEmergencyECNApprovers", parameters, commandType: CommandType.StoredProcedure);
                temp = temp + parameters.Get<string>("@Email") + "~";
            }

            // Reuses users for the operations list; its emails are appended to the same temp after
            // the engineering ones.
            users = opUserIDs.Split('~');
            for (int i = 0; i < users.Length; i++)
            {
                var parameters = new DynamicParameters();
                parameters.Add("@ECNNumber", ecnNumber);
                parameters.Add("@Step", step);
                parameters.Add("@UserID", users[i]);
                parameters.Add("@DocumentTypeID", documentType);
                parameters.Add("@SubRoleCategoryName", "Operations");
                parameters.Add("@Email", email, DbType.String, ParameterDirection.InputOutput);
                db.Execute("ECNInsertEmergencyECNApprovers", parameters, commandType: CommandType.StoredProcedure);
                temp = temp + parameters.Get<string>("@Email") + "~";
            }

            // With one engineering and two operations IDs the result holds three '~'-terminated
            // entries, engineering first.
            return temp;
        }

    }
}
