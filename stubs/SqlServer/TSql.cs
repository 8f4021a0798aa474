// Part of the SQL Server stand-in over PostgreSQL: rewrites the T-SQL constructs that the project's inline SQL uses into PostgreSQL.
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace SqlServer
{
    // The server calls Rewrite on the text of every SQL batch and sp_executesql statement. Only the
    // constructs the project's SQL uses are rewritten; what PostgreSQL can take as SQL (ISNULL,
    // GETDATE(), text + text, boolean = 0/1, the dbo functions) is defined by tsql.sql instead.
    // @params are left as they are: Npgsql binds @name itself. Aliases keep their spelling.
    internal static class TSql
    {
        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

        private static readonly Regex Literal = new Regex("'(?:[^']|'')*'", RegexOptions.CultureInvariant);
        private static readonly Regex Masked = new Regex("\u0001([0-9]+)\u0002", RegexOptions.CultureInvariant);

        // LotDispositionDMO.GetLotDispositionLotSummary `L.WaferCount AS 'TotalWaferCount'`,
        // LotTravelerDMO.GetBaseFlowOperations `AS 'OperationDesc'`: 'quoted' alias -> "quoted".
        private static readonly Regex QuotedAlias = new Regex("\\bAS(\\s+)\u0001([0-9]+)\u0002", Options);

        // MRB_DMO.GetTools `FROM [toolserver.example].[SPNPDB].[dbo].[tblToolGroups2]`: a
        // four-part linked-server name -> the local table (tblToolGroups2).
        private static readonly Regex FourPartName = new Regex(
            @"(?:\[[^\]]+\]|\w+)\.(?:\[[^\]]+\]|\w+)\.(?:\[[^\]]*\]|\w*)\.(?:\[(\w+)\]|(\w+))", Options);

        // WorkflowDMO.LotDisposition, .LotTravelerAndApprove and .TECNCancelledExpired
        // `FROM [SubRoleCategory]`, `FROM [ScrapLot] S`, LotTravelerDMO `[OPDESC]`, `[AREA]`,
        // `[MP_PART_NUMBER]`: [name] -> name.
        private static readonly Regex BracketName = new Regex(@"\[([A-Za-z_]\w*)\]", Options);

        // WorkflowDMO.PartsRequestAndSteps `SELECT dbo.fnPartsRequestGetSubRolesForNextStep(@PRNumber)`,
        // LotDispositionDMO.GetRHLotCount `FROM dbo.fnGetLot_RH(@IssueID)`, SAM_DMO
        // `FROM dbo.fnIsUserITARCompliant(@UserID)`: everything lives in the default schema, so
        // every dbo. prefix goes (tsql.sql defines those functions without it).
        private static readonly Regex DboPrefix = new Regex(@"\bdbo\.", Options);

        // UserAccountDMO.DeleteUser `DELETE Users WHERE UserID = @UserID`: DELETE T -> DELETE FROM T.
        private static readonly Regex DeleteWithoutFrom = new Regex(@"\bDELETE(?>\s+)(?!FROM\b)", Options);

        // MRB_DMO.InsertLotSplitsAffectedByIncident `UPDATE MS SET ParentLotNumber = M.SourceLot
        // FROM MRBLotsToBeSentToSPN MS INNER JOIN MRBLot M ON ... WHERE MS.MRBNumber = @MRBNumber`:
        // UPDATE alias SET ... FROM T alias JOIN U u ON c WHERE w
        // -> UPDATE T alias SET ... FROM U u WHERE (c) AND (w).
        private static readonly Regex UpdateAliasFromJoin = new Regex(
            @"^\s*UPDATE\s+(\w+)\s+SET\s+(.+?)\s+FROM\s+(\w+)\s+(?:AS\s+)?\1\s+(?:INNER\s+)?JOIN\s+(\w+\s+(?:AS\s+)?\w+)\s+ON\s+(.+?)\s+WHERE\s+(.+?)\s*$",
            Options | RegexOptions.Singleline);

        // MRB_DMO/ECN_DMO/LotDispositionDMO attachments `CONVERT(VARCHAR(10), A.UploadDate, 101)`,
        // WorkflowDMO.LotDisposition `CONVERT(varchar(10), L.Gen)` and `CONVERT(NCHAR(10),L.Gen)`.
        private static readonly Regex ConvertCall = new Regex(@"\bCONVERT\s*\(", Options);

        // LotTravelerDMO.GetPartNumbers `SELECT DISTINCT  TOP 100 [MP_PART_NUMBER] ...`:
        // TOP n is dropped and LIMIT n goes at the end of the statement.
        private static readonly Regex Top = new Regex(@"\bSELECT(\s+DISTINCT)?\s+TOP\s+([0-9]+)\s", Options);

        // ECN_DMO.UpdateECNType `UPDATE ECN SET IsECN = 1 , IsTECN = 0, IsEmergencyTECN = 0 WHERE ...`:
        // 0/1 assigned to bit columns (boolean here). PostgreSQL casts integer to boolean only
        // explicitly, but takes the literal '0'/'1' for a boolean as for a number or text column.
        private static readonly Regex UpdateSetList = new Regex(
            @"(\bUPDATE\s+\w+(?:\s+\w+)?\s+SET\s)(.+?)(?=\bFROM\b|\bWHERE\b|$)", Options | RegexOptions.Singleline);
        private static readonly Regex BitValue = new Regex(@"(=\s*)([01])(?=\s*(?:,|$))", RegexOptions.CultureInvariant);

        // LotDispositionDMO.UpdateLotScrapReleaseStatus `DELETE FROM ScrapLot WHERE ... INSERT INTO
        // ScrapLot(...) VALUES(...)`: two statements with no `;` between them.
        private static readonly Regex SecondStatement = new Regex(@"(?<=[^;\s])(\s+)(?=INSERT\s+INTO\b)", Options);

        public static string Rewrite(string sql)
        {
            if (string.IsNullOrEmpty(sql)) return sql;

            // String literals are set aside so that no rule touches their text.
            var literals = new List<string>();
            string s = Literal.Replace(sql, m =>
            {
                literals.Add(m.Value);
                return "\u0001" + (literals.Count - 1) + "\u0002";
            });

            s = QuotedAlias.Replace(s, m =>
            {
                string literal = literals[int.Parse(m.Groups[2].Value)];
                string name = literal.Substring(1, literal.Length - 2);
                return Regex.IsMatch(name, @"^[A-Za-z_]\w*$") ? "AS" + m.Groups[1].Value + "\"" + name + "\"" : m.Value;
            });
            s = FourPartName.Replace(s, m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value);
            s = BracketName.Replace(s, "$1");
            s = DboPrefix.Replace(s, "");
            s = DeleteWithoutFrom.Replace(s, "DELETE FROM ");
            s = UpdateAliasFromJoin.Replace(s, "UPDATE $3 $1 SET $2 FROM $4 WHERE ($5) AND ($6)");
            s = UpdateSetList.Replace(s, m => m.Groups[1].Value + BitValue.Replace(m.Groups[2].Value, "$1'$2'"));
            s = RewriteConvert(s);

            Match top = Top.Match(s);
            if (top.Success)
            {
                s = s.Substring(0, top.Index) + "SELECT" + top.Groups[1].Value + " " + s.Substring(top.Index + top.Length);
                s = s.TrimEnd(' ', '\t', '\r', '\n', ';') + " LIMIT " + top.Groups[2].Value;
            }

            s = SecondStatement.Replace(s, ";$1");

            return Masked.Replace(s, m => literals[int.Parse(m.Groups[1].Value)]);
        }

        // CONVERT(type, x) -> CAST(x AS type), with NCHAR -> CHAR; CONVERT(type, x, 101) ->
        // TO_CHAR(x, 'MM/DD/YYYY'), the mm/dd/yyyy text SQL Server's style 101 gives.
        private static string RewriteConvert(string s)
        {
            Match m = ConvertCall.Match(s);
            while (m.Success)
            {
                var args = new List<string>();
                int depth = 1, i = m.Index + m.Length, argStart = i;
                for (; i < s.Length && depth > 0; i++)
                {
                    char c = s[i];
                    if (c == '(') depth++;
                    else if (c == ')' && --depth == 0) args.Add(s.Substring(argStart, i - argStart));
                    else if (c == ',' && depth == 1) { args.Add(s.Substring(argStart, i - argStart)); argStart = i + 1; }
                }
                if (depth != 0 || args.Count < 2) return s;

                string type = Regex.Replace(args[0].Trim(), @"^NCHAR\b", "CHAR", Options);
                string expr = args[1].Trim();
                string replacement = args.Count > 2 && args[2].Trim() == "101"
                    ? "TO_CHAR(" + expr + ", 'MM/DD/YYYY')"
                    : "CAST(" + expr + " AS " + type + ")";
                s = s.Substring(0, m.Index) + replacement + s.Substring(i);
                // Search again from the replacement, which may hold a nested CONVERT.
                m = ConvertCall.Match(s, m.Index + 1);
            }
            return s;
        }
    }
}
