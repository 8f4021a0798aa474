/*
 * Builds SQL IN-list text of sub-role names for a lot traveler work request, and records a
 * workflow approval through the UpdateApproval stored procedure. Approve reads the procedure's
 * output flags back into its result and out parameter. On failure it writes to the Windows event
 * log and to EventLogDMO, then rethrows.
 */
using Dapper;
using Fab2ApprovalSystem.Misc;
using Fab2ApprovalSystem.Models;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Transactions;

namespace Fab2ApprovalSystem.DMO
{
    public partial class WorkflowDMO
    {
        /// <summary>
        /// Gathers quoted names from the request's affected modules and affected departments. It
        /// adds fixed roles when the request's flags are set, then returns them as one
        /// parenthesized, comma-separated list, e.g. ('Etch', 'Operations'); with no rows at all it
        /// returns "()".
        /// </summary>
        private string GetLotTravelerSubRoleItems(int workRequestID)
        {
            List<string> subRoleItems = new List<string>();
            StringBuilder workRequestQry = new StringBuilder();
           

            // Get module subrole items along wiht PI DEpartment
            workRequestQry.Clear();
            workRequestQry.Append("SELECT ModuleName FROM Module M INNER JOIN LTAffectedModule AM ON M.ModuleID = AM.ModuleID WHERE AM.LTWorkRequestID = @WorkRequestID");

            foreach (dynamic moduleitem in db.Query(workRequestQry.ToString(), new { WorkRequestID = workRequestID }).ToList())
            {                
                    // Each name is wrapped in single quotes so the joined result reads as SQL
                    // IN-list text.
                    subRoleItems.Add("'" + moduleitem.ModuleName.ToString() + "'");                
            }

            workRequestQry.Clear();
            workRequestQry.Append("SELECT SubRoleCategoryItem FROM SubRoleCategory S INNER JOIN LTAffectedDepartment AD ON S.SubRoleCategoryID = AD.DepartmentID WHERE AD.LTWorkRequestID= @WorkRequestID");

            foreach (dynamic subrolecategoryitem in db.Query(workRequestQry.ToString(), new { WorkRequestID = workRequestID }).ToList())
            {
                subRoleItems.Add("'" + subrolecategoryitem.SubRoleCategoryItem.ToString() + "'");
            }

            workRequestQry.Clear();
            workRequestQry.Append("SELECT * FROM LTWorkRequest WHERE ID = @WorkRequestID");

            // Checking if the Eng Lot start is required
            var isEngLotStartRequired = 0;
            var isFabTestLot = 0;
            // If several rows match, the last row's flag values win; if none match, both flags
            // stay 0 and only module and department names are returned.
            foreach (dynamic workRequest in db.Query(workRequestQry.ToString(), new { WorkRequestID = workRequestID }).ToList())
            {
                isEngLotStartRequired = workRequest.EngLotStartRequired;
                isFabTestLot = workRequest.LotTypeConversion;
            }

            // An engineering lot start brings in Operations, Engineering and Integration / YE.
            if (isEngLotStartRequired == 1)
            {
                if (!subRoleItems.Contains("Operations"))
                    subRoleItems.Add("'Operations'");
                if (!subRoleItems.Contains("Engineering"))
                    subRoleItems.Add("'Engineering'");
                if (!subRoleItems.Contains("Integration / YE"))
                    subRoleItems.Add("'Integration / YE'");
            }

            if (isFabTestLot == 1)
            {
                if (!subRoleItems.Contains("Operations"))
                    subRoleItems.Add("'Operations'");
            }
            
            if (isEngLotStartRequired == 1 || isFabTestLot == 1)
            {
                workRequestQry.Clear();
                // This query has no @WorkRequestID placeholder, so it returns every FabPlanner
                // item regardless of the request.
                workRequestQry.Append("SELECT SubRoleCategoryItem FROM [SubRoleCategory] WHERE SubRoleCategory = 'FabPlanner' ");
                foreach (dynamic subrolecategoryitem in db.Query(workRequestQry.ToString(), new { WorkRequestID = workRequestID }).ToList())
                {
                    subRoleItems.Add("'" + subrolecategoryitem.SubRoleCategoryItem.ToString() + "'");
                }
            }

            // Distinct drops repeated entries, such as 'Operations' coming both from a department
            // row and from a flag.
            return "(" + string.Join(", ", subRoleItems.Distinct().ToArray()) + ")";
        }
        /// <summary>
        /// Returns whether the user was the last approver in the current step, while lastStep
        /// reports whether this was the workflow's last step; both come from the stored procedure.
        /// </summary>
        public bool Approve(int issueID, byte step, string comments, out bool lastStep, int userID, int documentType, int workFlowNumber)
        {
            bool lastApprover = false;
            try
            {
                // The resulting text is passed to the procedure as the @SubRoleCategoriesClause
                // parameter.
                var sqlClause = GetSubRoleItems(issueID, documentType);

                lastStep = false;
                var parameters = new DynamicParameters();
                parameters.Add("@IssueID", issueID);
                parameters.Add("@CurrentStep", step);
                parameters.Add("@ItemStatus", (int)GlobalVars.ApprovalOption.Approved);
                parameters.Add("@UserID", userID);
                parameters.Add("@Comments", comments);
                parameters.Add("@SubRoleCategoriesClause", sqlClause);
                parameters.Add("@DocumentTypeID", documentType);
                // The initial values here are placeholders; the procedure's output is read after
                // Execute through parameters.Get.
                parameters.Add("@LastStep", lastStep, DbType.Boolean, ParameterDirection.Output);
                parameters.Add("@LastApproverInCurrentStep", lastApprover, DbType.Boolean, ParameterDirection.Output);
                parameters.Add("@WorkFlowNumber", workFlowNumber);

                db.Execute("UpdateApproval", parameters, commandType: CommandType.StoredProcedure);

                lastStep = parameters.Get<bool>("@LastStep");
                lastApprover = parameters.Get<bool>("@LastApproverInCurrentStep");
            }
            catch (Exception ex)
            {
                try
                {
                    ex.InnerException.ToString();
                }
                catch
                {
                    ex.Message.ToString();
                }
                // A message longer than 500 characters after trimming is cut down. For example, a
                // 600-character message on issue 42, step 2 becomes "Issue=42 Step:2 " plus its
                // first 250 characters; shorter messages pass through unchanged.
                string message = ex.Message.ToString().Trim().Length > 500 ? "Issue=" + issueID.ToString() + " Step:" + step + " " + ex.Message.ToString().Substring(0, 250) : ex.Message.ToString();
                Functions.WriteEvent("User ID:"+userID+"\r\n ApproveDMO\r\n" + issueID.ToString() + "\r\n" + ex.InnerException, System.Diagnostics.EventLogEntryType.Error);
                // Lot disposition is logged with the display name "Lot Disposition"; other
                // document types use their enum name.
                EventLogDMO.Add(new Models.WinEventLog() { IssueID = issueID, UserID = userID.ToString(), DocumentType = documentType == (int)GlobalVars.DocumentType.LotDisposition ? "Lot Disposition" : ((GlobalVars.DocumentType)documentType).ToString(), OperationType = "Error", Comments = "ApproveDMO - " + message });                
                // Only the message is carried forward; the original exception type, stack trace
                // and inner exception are not attached.
                throw new Exception(ex.Message);
            }

            return lastApprover;
        }
    }
}
