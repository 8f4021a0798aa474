using Dapper;
using Fab2ApprovalSystem.DMO;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Text;
using System.Data.SqlClient;
using System.Transactions;
using System.Reflection;

namespace Fab2ApprovalSystem.DMO
{
    /// <summary>
    /// Main defintion for the project.   This will be used by the application to
    /// orchestrate the calls to the different methods it included within the 
    /// defintion file.
    /// </summary>
    public partial class WorkflowDMO
    {
        #region "Workflow"
        /// <summary>
        /// Return the set of standard options, added to those specified
        /// within the SubRoleDistribution.
        /// </summary>
        /// <param name="issueID"> IssueID</param>
        private string GetLotDispositionSubRoleItems(int issueID)
        {

            List<String> optionList = new List<String>();
            StringBuilder sb = new StringBuilder();

            sb.Append("SELECT COUNT(*) FROM LotDisposition WHERE (DispositionByOCAP = 1) AND IssueID = @IssueID ");
            // True when at least one disposition came from OCAP: the equipment branch is taken.
            var dispositionByOCAP = (db.Query<int>(sb.ToString(), new { IssueID = issueID }).Single() > 0);

            if (!dispositionByOCAP) // FAB Issues
            {

                sb = new StringBuilder();
                sb.Append("SELECT Issue FROM LotDisposition LD INNER JOIN ResponsibilityIssue R ON LD.ResponsibilityIssueID = R.ResponsibilityIssueID WHERE LD.IssueID = @IssueID ");
                foreach (var record in db.Query<dynamic>(sb.ToString(), new { IssueID = issueID }).ToList())
                {
                    optionList.Add(QuoteSubRoleItem((string)record.Issue.ToString()));
                }

                sb = new StringBuilder();
                // Counts lots whose description starts with 'IG,' and also contains 'MA,'. Any
                // nonzero count marks the whole issue as MA.
                sb.Append("SELECT COUNT(*) FROM LotDisposition LD INNER JOIN Lot L ON LD.IssueID = L.IssueID WHERE LD.IssueID = @IssueID AND (L.Description LIKE 'IG,%' AND L.Description LIKE '%MA,%')");
                int lotMA = db.Query<int>(sb.ToString(), new { IssueID = issueID }).Single();

                sb = new StringBuilder();
                // A null Gen shows as 'NULL' in the error text only. The join key has no ISNULL,
                // so a null Gen always fails to match and throws unless the lot is skipped as
                // scrapped.
                sb.Append("SELECT DISTINCT SubRoleCategoryItem, LTRIM(RTRIM(L.ProductFamily)) + '-' + ISNULL(LTRIM(RTRIM(CONVERT(varchar(10), L.Gen))), 'NULL') AS LotFamilyGen, ");
                //A lot is treated as fully scrapped when its status is 'QC Completed' or when it has a ScrapCount > 0 and no release count
                sb.Append("CASE WHEN L.LotStatusOptionID = 2 OR (ISNULL(S.ScrapCount, 0) > 0 AND ISNULL(S.ReleaseCount, 0) = 0) THEN 1 ELSE 0 END AS LotIsFullyScrapped, ");
                sb.Append("L.Location ");
                sb.Append("FROM Lot L ");
                // The _MA suffix is applied to every lot when any lot is MA, so one MA lot
                // switches the whole issue to MA family/gen names.
                sb.Append("LEFT OUTER JOIN vFamilyGenYESubRole ON FamilyGen = LTRIM(RTRIM(L.ProductFamily)) + @FamilySuffix + '-' + LTRIM(RTRIM(CONVERT(varchar(10), L.Gen))) ");
                //Left outer join required here because a lot which had been planned to be scrapped may not have been included in the ScrapLot list of records.
                sb.Append("LEFT OUTER JOIN ScrapLot S on S.LotNo = L.LotNumber AND S.IssueID = L.IssueID ");
                sb.Append("WHERE L.IssueID = @IssueID ");

                foreach (var record in db.Query<dynamic>(sb.ToString(), new { IssueID = issueID, FamilySuffix = (lotMA > 0 ? "_MA" : "") }).ToList())
                {

                    // Only fully scrapped lots are checked for location. Lots with any release
                    // always need their subrole.
                    if (record.LotIsFullyScrapped == 1)
                    {
                        int iloc = 0;
                        //Fully scrapped lots at a numeric location below 6300 will be completing scrap thereafter,
                        //so their subroles do not have to exist
                        if (!Int32.TryParse(record.Location, out iloc))
                            iloc = 9999;
                        if (iloc < 6300)
                            continue;
                    }

                    if (record.SubRoleCategoryItem == null)
                    {
                        // Throwing here stops approval routing, so a family/gen without a YE
                        // mapping must be added before the issue can move on.
                        throw new Exception("Missing YE for family/gen: " + record.LotFamilyGen);
                    }
                    optionList.Add(QuoteSubRoleItem((string)record.SubRoleCategoryItem.ToString()));
                }

                //Add the PE subroles when a PE is required, unless all lots have been fully scrapped.
                sb = new StringBuilder();
                sb.Append("SELECT COUNT(*) FROM [ScrapLot] S ");
                sb.Append("INNER JOIN Lot L ON S.LotNo = L.LotNumber AND S.IssueID = L.IssueID ");
                sb.Append("WHERE L.IssueID = @IssueID AND (L.LotStatusOptionID <> 2 OR S.ReleaseCount > 0)");
                // The count is of lots still live (not status 2 or with a release count), so true
                // here means every scrap lot is completed; the PE branch below only runs when this
                // is false.
                bool lotsCompletelyScrapped = db.Query<int>(sb.ToString(), new { IssueID = issueID }).Single() == 0;

                sb = new StringBuilder();
                sb.Append("SELECT COUNT(*) FROM LotDisposition LD INNER JOIN Lot L  ON LD.IssueID = L.IssueID ");
                sb.Append("WHERE (PERequired = 1 OR Location = 'QDB' OR Location = 'EDB' ) AND LD.IssueID = @IssueID ");
                // PE subroles need both a PE trigger (PERequired or a QDB/EDB lot) and at least
                // one lot not fully scrapped.
                if (db.Query<int>(sb.ToString(), new { IssueID = issueID }).Single() > 0 && !lotsCompletelyScrapped)
                {
                    if (lotMA > 0)
                    {
                        sb = new StringBuilder();
                        // The _MA form mirrors the family suffix used in the lookup above, so PE
                        // names match the MA family/gen.
                        sb.Append("SELECT 'PE_' + LTRIM(RTRIM(L.ProductFamily)) + '_MA-' + LTRIM(RTRIM(CONVERT(NCHAR(10),L.Gen))) AS ProdGen ");
                        sb.Append("FROM LotDisposition LD INNER JOIN Lot L ON LD.IssueID = L.IssueID WHERE LD.IssueID = @IssueID ");
                        foreach (var record in db.Query<dynamic>(sb.ToString(), new { IssueID = issueID }).ToList())
                        {
                            optionList.Add(QuoteSubRoleItem((string)record.ProdGen.ToString()));
                        }
                    }
                    else
                    {
                        sb = new StringBuilder();
                        sb.Append("SELECT 'PE_' + LTRIM(RTRIM(L.ProductFamily)) + '-' + LTRIM(RTRIM(CONVERT(NCHAR(10),L.Gen))) AS ProdGen ");
                        sb.Append("FROM LotDisposition LD INNER JOIN Lot L ON LD.IssueID = L.IssueID WHERE LD.IssueID = @IssueID ");
                        foreach (var record in db.Query<dynamic>(sb.ToString(), new { IssueID = issueID }).ToList())
                        {
                            optionList.Add(QuoteSubRoleItem((string)record.ProdGen.ToString()));
                        }
                    }

                }

                //Check if MA.  If so, add the M suffix subrole
                sb = new StringBuilder();
                sb.Append("SELECT COUNT(*) FROM LotDisposition LD INNER JOIN Lot L ON LD.IssueID = L.IssueID WHERE (L.LotStatusOptionID = 4) AND LD.IssueID = @IssueID ");
                if (db.Query<int>(sb.ToString(), new { IssueID = issueID }).Single() > 0)
                {
                    optionList.Add("'M_Suffix'");
                }
                //Check if the quantity scrapped is greater than 10.   If so, add 'Engineering' to the list
                sb = new StringBuilder();
                sb.Append("SELECT ISNULL(SUM(ScrapCount), 0) AS ScrapCount FROM Lot L ");
                sb.Append("INNER JOIN ScrapLot S ON S.IssueID = L.IssueID AND S.LotNo = L.LotNumber ");
                // Location is compared as a string, so '700' sorts above '6300' and counts as at
                // or past 6300. This differs from the numeric parse used for fully scrapped lots
                // above.
                sb.Append("WHERE L.IssueID = @IssueID AND L.Location < '6300'");
                // SingleOrDefault returns 0 when no row exists, and ISNULL covers a SUM over no
                // rows. More than 10 scrapped units below 6300 routes the issue to Engineering.
                if(db.Query<int>(sb.ToString(), new { IssueID = issueID }).SingleOrDefault() > 10
                && !optionList.Contains("'Engineering'"))
                {
                    optionList.Add("'Engineering'");
                }

                sb = new StringBuilder();
                sb.Append("SELECT ISNULL(SUM(ScrapCount), 0) AS ScrapCount FROM Lot L ");
                sb.Append("INNER JOIN ScrapLot S ON S.IssueID = L.IssueID AND S.LotNo = L.LotNumber ");
                sb.Append("WHERE L.IssueID = @IssueID AND L.Location >= '6300'");
                // The same threshold of more than 10 applies to scrap at or past 6300, which
                // routes to Integration / YE.
                if(db.Query<int>(sb.ToString(), new { IssueID = issueID }).SingleOrDefault() > 10
                && !optionList.Contains("'Integration / YE'"))
                {
                    optionList.Add("'Integration / YE'");
                }

                //If ANY lot is existing a QDB or EDB lot ID, we need to add the subroles 
                sb = new StringBuilder();
                sb.Append("SELECT COUNT(*) FROM LotDisposition LD INNER JOIN Lot L ON LD.IssueID = L.IssueID ");
                sb.Append("WHERE (Location = 'QDB' OR Location = 'EDB' ) ");
                sb.Append("AND LD.IssueID = @IssueID ");
                if (db.Query<int>(sb.ToString(), new { IssueID = issueID }).Single() > 0)
                {
                    sb = new StringBuilder();
                    // @IssueID is passed but unused; all departments except Facilities and Die
                    // Bank are added whenever any lot is at QDB or EDB.
                    sb.Append("SELECT SubRoleCategoryItem FROM [SubRoleCategory] WHERE SubRoleCategory = 'Department' AND SubRoleCategoryItem <> 'Facilities' AND SubRoleCategoryItem <> 'Die Bank' ");

                    foreach (var subrole in db.Query<dynamic>(sb.ToString(), new { IssueID = issueID }).ToList())
                    {
                        optionList.Add(QuoteSubRoleItem((string)subrole.SubRoleCategoryItem.ToString()));
                    }
                }

                sb = new StringBuilder();
                sb.Append("SELECT Location FROM LotDisposition LD INNER JOIN Lot L ON LD.IssueID = L.IssueID WHERE LD.IssueID = @IssueID ");
                var lotLocations = db.Query<dynamic>(sb.ToString(), new { IssueID = issueID }).ToList();
                string location = "";
                foreach (var lot in lotLocations)
                {
                    location = lot.Location.ToString();

                    // The match ignores case, but the original casing is what gets quoted and
                    // added, so qdb and QDB produce separate entries.
                    if (location.ToUpper() == "QDB" || location.ToUpper() == "EDB")
                    {
                        optionList.Add(QuoteSubRoleItem(location));
                    }
                    else if (location == "6300" || location == "6400" || location == "6600")
                    {
                        optionList.Add("'Probe'");
                    }
                    else
                    {
                        optionList.Add("'Fab'");
                    }
                }
            }
            else //Equipment issues
            {
                sb = new StringBuilder();
                sb.Append("SELECT Location FROM LotDisposition LD INNER JOIN Lot L ON LD.IssueID = L.IssueID WHERE LD.IssueID = @IssueID ");
                var lotLocations = db.Query<dynamic>(sb.ToString(), new { IssueID = issueID }).ToList();
                string location = "";
                foreach (var lot in lotLocations)
                {
                    location = lot.Location.ToString();

                    //Added for Stage 1 and Stage 2 OCAPs
                    if (location == "QDB" || location == "EDB")
                    {
                        optionList.Add(QuoteSubRoleItem(location));
                    }
                    else if (location == "6300" || location == "6400" || location == "6600")
                    {
                        optionList.Add("'Probe'");
                    }
                    else
                    {
                        optionList.Add("'Fab'");
                    }
                }

                
            }
            // Output is a parenthesized list such as ('Fab', 'Probe'), deduplicated in first-seen
            // order. With no items it is "()", so callers building an IN clause get an empty list.
            return "(" + String.Join(", ", optionList.ToArray().Distinct().ToArray()) + ")";
        }

        private static string QuoteSubRoleItem(string value)
        {
            // Doubles embedded single quotes, so a value of O'Neil becomes 'O''Neil'. Every item
            // added to the list must go through this or already be quoted, because the result is
            // spliced into SQL text.
            return "'" + value.Replace("'", "''") + "'";
        }

        #endregion
    }
}
