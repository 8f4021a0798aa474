/*
 * Builds, for one engineering change notice, a list of group names ready to be placed after a SQL
 * IN operator, such as ('QA Pre Approver', 'M1'). For the E-TECN document type it reads the sub
 * role categories reached from that type's workflow steps. For every other type it starts with
 * fixed entries, adds the notice's affected module names and department categories, and then adds
 * names for each impact flag that a count query finds set on the notice's row. Every query goes
 * through the class's db connection with Dapper parameters, and repeated names are removed before
 * the list is joined.
 */
using Dapper;
using Fab2ApprovalSystem.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Fab2ApprovalSystem.DMO
{
    public partial class WorkflowDMO
    {
        /// <summary>
        /// Builds the list as quoted strings in a fixed order. For example, with module M1,
        /// department Engineering and only TrainingRequired set, it returns ('QA Pre Approver',
        /// 'M1', 'Engineering', 'Document Control Admin', 'Training Notification'). The ecnNumber
        /// argument is not used by the E-TECN branch.
        /// </summary>
        private string GetECNSubRoleItems(int ecnNumber, int documentType)
        {
            // One builder serves every query, so each query clears it first; without the Clear,
            // the new text would be appended to the previous statement.
            StringBuilder sbCommand = new StringBuilder();
            var locationBasedSubRoleCategory = new List<string>();
            // An E-TECN takes its groups only from the sub role categories of its workflow steps,
            // with no per-notice flags; every other type is built from the notice's modules,
            // departments and impact flags.
            if (documentType == DOCS_APPROVAL_TYPE.EECN)
            {
                sbCommand.Clear();
                sbCommand.Append("SELECT DISTINCT SRC.SubRoleCategoryItem	FROM DocumentType D ");
                sbCommand.Append("INNER JOIN Workflows W ON D.DocumentTypeID = W.DocumentTypeID ");
                sbCommand.Append("INNER JOIN  WorkFlowSteps WS ON W.WorkflowID = WS.WorkflowID ");
                sbCommand.Append("INNER JOIN Role R ON WS.RoleID = R.RoleID ");
                sbCommand.Append("INNER JOIN SubRole SR ON R.RoleID = SR.RoleID ");
                sbCommand.Append("INNER JOIN SubRoleCategory SRC ON SR.SubRoleCategoryID = SRC.SubRoleCategoryID ");
                sbCommand.Append("WHERE D.DocumentTypeID = @DocumentType");
                // DocumentTypeID is matched against the documentType argument itself, so the same
                // list comes back for every notice of this type.
                foreach (var item in db.Query<dynamic>(sbCommand.ToString(), new {  DocumentType = documentType }).ToList())
                {
                    locationBasedSubRoleCategory.Add("'" + item.SubRoleCategoryItem.ToString() + "'");// i.e.('Implementer','Identifier')
                }
            }
            else
            {
                // Every notice that is not an E-TECN starts with this pre-approval group, whatever
                // its flags.
                locationBasedSubRoleCategory.Add("'QA Pre Approver'");
                //Get ECN Location
                sbCommand.Clear();
                sbCommand.Append("SELECT ModuleName FROM ECNModule E INNER JOIN ECNAffectedModule AM ON E.ModuleID = AM.ModuleID WHERE AM.ECNNumber= @ECNNumber");
                foreach (var item in db.Query<dynamic>(sbCommand.ToString(), new { ECNNumber = ecnNumber }).ToList())
                {
                    locationBasedSubRoleCategory.Add("'" + item.ModuleName.ToString() + "'");// i.e.('M1','M2')
                }

                //Get ECN Departments
                sbCommand.Clear();
                // Affected departments are stored as sub role category ids, which is why
                // DepartmentID is joined to SubRoleCategoryID.
                sbCommand.Append("SELECT SubRoleCategoryItem FROM SubRoleCategory S INNER JOIN ECNAffectedDepartment AD ON S.SubRoleCategoryID = AD.DepartmentID WHERE AD.ECNNumber= @ECNNumber");
                foreach (var item in db.Query<dynamic>(sbCommand.ToString(), new { ECNNumber = ecnNumber }).ToList())
                {
                    locationBasedSubRoleCategory.Add("'" + item.SubRoleCategoryItem.ToString() + "'");// i.e.('Supply Chain','Engineering')
                }

                //Environment
                sbCommand.Clear();
                // Environment is the only flag tested against 2, while the other flags are tested
                // against 1. COUNT(*) always returns exactly one row, so Single does not throw
                // here; if no notice has this number, the count is 0 and nothing is added.
                sbCommand.Append("SELECT COUNT(*) FROM ECN WHERE ECNNumber= @ECNNumber AND ImpactOnEnvironment = 2 ");
                if (db.Query<int>(sbCommand.ToString(), new { ECNNumber = ecnNumber }).Single<int>() > 0)
                {
                    locationBasedSubRoleCategory.Add("'Environment'");
                }

                //Capacity
                sbCommand.Clear();
                sbCommand.Append("SELECT COUNT(*) FROM ECN WHERE ECNNumber= @ECNNumber AND (ImpactOnCapacity = 1 )");
                if (db.Query<int>(sbCommand.ToString(), new { ECNNumber = ecnNumber }).Single<int>() > 0)
                {
                    locationBasedSubRoleCategory.Add("'Capacity'");
                }
                //MC
                sbCommand.Clear();
                sbCommand.Append("SELECT COUNT(*) FROM ECN WHERE ECNNumber= @ECNNumber AND (MaterialConsumptionChangeRequired = 1 )");
                if (db.Query<int>(sbCommand.ToString(), new { ECNNumber = ecnNumber }).Single<int>() > 0)
                {
                    locationBasedSubRoleCategory.Add("'MaterialConsumption'");
                }
                //NPF
                sbCommand.Clear();
                sbCommand.Append("SELECT COUNT(*) FROM ECN WHERE ECNNumber= @ECNNumber AND (NewPartFlowRequired = 1 )");
                if (db.Query<int>(sbCommand.ToString(), new { ECNNumber = ecnNumber }).Single<int>() > 0)
                {
                    // A new part flow brings in these four groups at once, so some of them may be
                    // added again by the SPN, metrology or SPC checks below. The Distinct at the
                    // end keeps the output free of repeats.
                    locationBasedSubRoleCategory.Add("'NewPartFlow'");
                    locationBasedSubRoleCategory.Add("'SPN-Execution'");
                    locationBasedSubRoleCategory.Add("'Metrology Change'");
                    locationBasedSubRoleCategory.Add("'SPC'");
                }

                //DC Admin
                locationBasedSubRoleCategory.Add("'Document Control Admin'");

                //SPN
                sbCommand.Clear();
                sbCommand.Append("SELECT COUNT(*) FROM ECN WHERE ECNNumber= @ECNNumber AND (SPNChangeRequired = 1) ");
                if (db.Query<int>(sbCommand.ToString(), new { ECNNumber = ecnNumber }).Single<int>() > 0)
                {
                    locationBasedSubRoleCategory.Add("'SPN-Execution'");
                }

                //Metrology
                sbCommand.Clear();
                sbCommand.Append("SELECT COUNT(*) FROM ECN WHERE ECNNumber= @ECNNumber AND (MetrologyChangeRequired = 1) ");
                if (db.Query<int>(sbCommand.ToString(), new { ECNNumber = ecnNumber }).Single<int>() > 0)
                {
                    locationBasedSubRoleCategory.Add("'Metrology Change'");
                }

                //SPC
                sbCommand.Clear();
                sbCommand.Append("SELECT COUNT(*) FROM ECN WHERE ECNNumber= @ECNNumber AND (SPCChangeRequired = 1) ");
                if (db.Query<int>(sbCommand.ToString(), new { ECNNumber = ecnNumber }).Single<int>() > 0)
                {
                    locationBasedSubRoleCategory.Add("'SPC'");
                }

                //FI
                sbCommand.Clear();
                sbCommand.Append("SELECT COUNT(*) FROM ECN WHERE ECNNumber= @ECNNumber AND (FIChangeRequired = 1) ");
                if (db.Query<int>(sbCommand.ToString(), new { ECNNumber = ecnNumber }).Single<int>() > 0)
                {
                    // The FI flag adds the execution group, not a group named after the flag.
                    locationBasedSubRoleCategory.Add("'FI-Execution'");
                }

                //Training
                sbCommand.Clear();
                sbCommand.Append("SELECT COUNT(*) FROM ECN WHERE ECNNumber= @ECNNumber AND (TrainingRequired = 1) ");
                if (db.Query<int>(sbCommand.ToString(), new { ECNNumber = ecnNumber }).Single<int>() > 0)
                {
                    // Training is the last flag checked, so when it is set this name comes after
                    // all the other flag groups.
                    locationBasedSubRoleCategory.Add("'Training Notification'");
                }
            }
            // Quotes were added to each name when it was collected, so only the commas and
            // parentheses are added here. If an E-TECN query returns no rows, the result is "()".
            return "(" + String.Join(", ", locationBasedSubRoleCategory.Distinct().ToArray()) + ")";
        }
    }
}
