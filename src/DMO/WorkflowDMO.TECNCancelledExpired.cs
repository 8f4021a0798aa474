/*
 * Builds a list of approver entries for an ECN by reading five change-required flags from its ECN
 * row, then gathering the SubRoleCategoryItem values of the fixed sub-role category that goes with
 * each flag set to 1. The flags are checked one after another on a single reused StringBuilder, so
 * each section clears it before writing its own query.
 */
using Dapper;
using Fab2ApprovalSystem.Models;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Web.Configuration;
using System.Web.Mvc;

namespace Fab2ApprovalSystem.DMO
{
    public partial class WorkflowDMO
    {
        public string GetApproversForCancelled_ExpiredTECNDocs(int ecnNumber)
        {
            // Collects each item already wrapped in single quotes, so duplicates across categories
            // compare equal and are dropped at the end.
            List<string> lstApprover = new List<string>();
            StringBuilder strbEcnSql = new StringBuilder();

            #region TestProgramChangeRequired

            strbEcnSql.Append("SELECT TestProgramChangeRequired, SPCChangeRequired, NewPartFlowRequired, SPNChangeRequired, FIChangeRequired FROM ECN WHERE ECNNumber = @ecNumber ");
            // Single() throws if no ECN row or more than one row matches the number, so the method
            // needs exactly one ECN row.
            var eCN = db.Query(strbEcnSql.ToString(), new { ecNumber = ecnNumber }).Single();

            //Test Program Change Required
            if (eCN.TestProgramChangeRequired == 1)
            {
                // Clearing is needed because the builder still holds the ECN query; appending
                // without it would send both statements as one command.
                strbEcnSql.Clear();
                strbEcnSql.Append("SELECT SubRoleCategoryItem FROM [SubRoleCategory] WHERE SubRoleCategory = 'TestProgram' ");


                foreach (var item in db.Query(strbEcnSql.ToString(), new { ecNumber = ecnNumber }).ToList())
                {
                    // ToString() runs on each item, so a null SubRoleCategoryItem would throw
                    // here.
                    lstApprover.Add("'" + item.SubRoleCategoryItem.ToString() + "'");
                }
            }

            #endregion

            #region SPCChangeRequired

            //SPCChangeRequired
            if (eCN.SPCChangeRequired == 1)
            {
                strbEcnSql.Clear();
                strbEcnSql.Append("SELECT SubRoleCategoryItem FROM [SubRoleCategory] WHERE SubRoleCategory = 'SPC' ");
                foreach (var item in db.Query(strbEcnSql.ToString(), new { ecNumber = ecnNumber }).ToList())
                {
                    lstApprover.Add("'" + item.SubRoleCategoryItem.ToString() + "'");
                }
            }

            #endregion

            #region NewPartFlowRequired

            //NewPartFlowRequired
            if (eCN.NewPartFlowRequired == 1)
            {
                strbEcnSql.Clear();
                strbEcnSql.Append("SELECT SubRoleCategoryItem FROM [SubRoleCategory] WHERE SubRoleCategory = 'NewPartFlow' ");
                foreach (var item in db.Query(strbEcnSql.ToString(), new { ecNumber = ecnNumber }).ToList())
                {
                    lstApprover.Add("'" + item.SubRoleCategoryItem.ToString() + "'");
                }
            }

            #endregion

            #region SPNChangeRequired

            //SPNChangeRequired
            if (eCN.SPNChangeRequired == 1)
            {
                strbEcnSql.Clear();
                strbEcnSql.Append("SELECT SubRoleCategoryItem FROM [SubRoleCategory] WHERE SubRoleCategory = 'SPN-Execution' ");
                foreach (var item in db.Query(strbEcnSql.ToString(), new { ecNumber = ecnNumber }).ToList())
                {
                    lstApprover.Add("'" + item.SubRoleCategoryItem.ToString() + "'");
                }
            }

            #endregion

            #region FIChangeRequired

            //FIChangeRequired
            if (eCN.FIChangeRequired == 1)
            {
                strbEcnSql.Clear();
                strbEcnSql.Append("SELECT SubRoleCategoryItem FROM [SubRoleCategory] WHERE SubRoleCategory = 'FI-Execution' ");
                foreach (var item in db.Query(strbEcnSql.ToString(), new { ecNumber = ecnNumber }).ToList())
                {
                    lstApprover.Add("'" + item.SubRoleCategoryItem.ToString() + "'");
                }
            }

            #endregion
            // Example: TestProgram items A and B plus SPC item B give "('A', 'B')". With no flag
            // set to 1, or no matching rows, the result is "()".
            return "(" + String.Join(", ", lstApprover.Distinct().ToArray()) + ")";
        }
    }
}
