/*
 * Builds a list of sub-role names for an approval document, chosen by its document type. Each name
 * is wrapped in single quotes, and the list is joined with commas inside parentheses. MRB, R&D and
 * corrective action types use fixed names set here. Other types hand off to per-type lookup
 * methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Text;
using Dapper;
namespace Fab2ApprovalSystem.DMO
{
    public partial class WorkflowDMO
    {
        /// <summary>
        /// Returns an empty string for any docType that matches no branch.
        /// </summary>
        public string GetSubRoleItems(int issueID, int docType)
        {
            // Only the MRB and R&D branches fill this list.
            List<string> SubRoles = new List<string>();
            var roles = "";

            //get subroles to see
            if (DOCS_APPROVAL_TYPE.LOT_DISPOSITION == docType)
            {
                roles = GetLotDispositionSubRoleItems(issueID);
            }
            else if (DOCS_APPROVAL_TYPE.MRB == docType) {
                SubRoles.Add("'MRBApprover'");

                // Distinct removes duplicates before the join, so the one entry here gives
                // "('MRBApprover')".
                roles = "(" + String.Join(", ", SubRoles.Distinct().ToArray()) + ")";
            }
            else if (DOCS_APPROVAL_TYPE.RANDD == docType)
            {
                SubRoles.Add("'QA_Admin'");

                roles = "(" + String.Join(", ", SubRoles.Distinct().ToArray()) + ")";
            }
            else if (DOCS_APPROVAL_TYPE.ECN == docType || DOCS_APPROVAL_TYPE.EECN == docType)
            {
                // ECNs and E-TECNs share the change notice lookup, with docType passed through so
                // it can tell them apart.
                roles = GetECNSubRoleItems(issueID, docType);
            }
            else if (DOCS_APPROVAL_TYPE.TECN_CANCELLED_EXPIRED == docType)
            {
                // Cancelled or expired TECNs use the same change notice lookup and also pass
                // docType.
                roles = GetECNSubRoleItems(issueID, docType);
            }
            else if (DOCS_APPROVAL_TYPE.LOT_TRAVELER == docType)
            {
                roles = GetLotTravelerSubRoleItems(issueID);
            }
            else if (DOCS_APPROVAL_TYPE.CORRECTIVE_ACTION == docType)
            {
                roles = GetCorrectiveActionSubRoleItems(issueID);
            }
            else if (DOCS_APPROVAL_TYPE.PARTS_REQUEST == docType)
            {
                roles = GetSubRolesForPartsRequestNextStep(issueID);
            }



            return roles;
        }



        /// <summary>
        /// Every corrective action gets the same single role: "('Quality / Probe')".
        /// </summary>
        private string GetCorrectiveActionSubRoleItems(int caNo)
        {

            List<string> SubRoles = new List<string>();

            SubRoles.Add("'Quality / Probe'");

            return "(" + String.Join(", ", SubRoles.Distinct().ToArray()) + ")";
        }

    }




}
