// Stands in for the SSRS report server client: reports are definition files under a folder, run through FabApprovalConnection and exported to .xlsx.
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Hosting;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

namespace SSRSHelper
{
    public class SSRSClient
    {
        private const string DefinitionExtension = ".report";

        private readonly string baseUrl;
        private string rootFolder;

        // domain, user, password and useConfiguration are the report server's sign-in: there is none here.
        public SSRSClient(string baseUrl, string domain, string user, string password, bool useConfiguration)
        {
            this.baseUrl = baseUrl;
        }

        public void Initialize()
        {
            string path = baseUrl;
            if (path.StartsWith("~") && HostingEnvironment.IsHosted)
            {
                rootFolder = HostingEnvironment.MapPath(path);
                return;
            }
            if (path.StartsWith("~"))
                path = path.TrimStart('~', '/', '\\');
            rootFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path);
        }

        // A folder that does not exist throws, as the report server does for an unknown item.
        public IEnumerable<ReportInfo> ListReports(string folder)
        {
            string folderPath = folder.TrimEnd('/');
            var reports = new List<ReportInfo>();
            foreach (string file in Directory.GetFiles(LocalPath(folderPath), "*" + DefinitionExtension).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
            {
                ReportDefinition definition = ReportDefinition.Load(file);
                string id = Path.GetFileNameWithoutExtension(file);
                reports.Add(new ReportInfo
                {
                    Name = definition.Name,
                    Description = definition.Description,
                    ReportID = id,
                    FullPath = folderPath + "/" + id
                });
            }
            return reports;
        }

        public ReportParameter[] GetReportParameters(string path)
        {
            return ReportDefinition.Load(LocalPath(path) + DefinitionExtension).Parameters.ToArray();
        }

        // Runs the report's SQL with each value whose @Name the SQL uses; several values under one name go as one comma-joined string.
        public byte[] ExportReport(string path, string userName, ReportParameterCollection parameters, string format)
        {
            // Only Excel Open XML is produced here, and any other format name throws; the report
            // server also renders other formats, such as PDF, CSV and XML, chosen through this
            // same format name.
            if (!string.Equals(format, "EXCELOPENXML", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException("Export format " + format + " is not supported.");

            ReportDefinition definition = ReportDefinition.Load(LocalPath(path) + DefinitionExtension);
            // Every report runs against the FabApprovalConnection connection string from
            // configuration, while the report server uses the data source defined with each
            // report.
            string connectionString = ConfigurationManager.ConnectionStrings["FabApprovalConnection"].ConnectionString;
            using (var connection = new SqlConnection(connectionString))
            using (var command = new SqlCommand(definition.Sql, connection))
            {
                foreach (var group in parameters.Values.GroupBy(p => p.Key, StringComparer.OrdinalIgnoreCase))
                {
                    if (!Regex.IsMatch(definition.Sql, "@" + Regex.Escape(group.Key) + @"\b", RegexOptions.IgnoreCase))
                        continue;
                    ReportParameter declared = definition.Parameters.FirstOrDefault(p => string.Equals(p.Name, group.Key, StringComparison.OrdinalIgnoreCase));
                    object value = group.Count() > 1
                        ? string.Join(",", group.Select(p => p.Value))
                        : ToSqlValue(group.First().Value, declared == null ? "String" : declared.DataType);
                    command.Parameters.AddWithValue("@" + group.Key, value);
                }
                connection.Open();
                using (IDataReader reader = command.ExecuteReader())
                {
                    // The workbook holds only the raw query rows under their column names, with no
                    // report layout, grouping or formatting, while the report server's Excel
                    // export renders the report's own design.
                    return WriteWorkbook(reader);
                }
            }
        }

        // Freezes the first row of each worksheet.
        public byte[] FreezeExcelHeaders(byte[] workbook)
        {
            using (var stream = new MemoryStream())
            {
                stream.Write(workbook, 0, workbook.Length);
                using (SpreadsheetDocument document = SpreadsheetDocument.Open(stream, true))
                {
                    foreach (WorksheetPart sheetPart in document.WorkbookPart.WorksheetParts)
                    {
                        Worksheet worksheet = sheetPart.Worksheet;
                        SheetViews sheetViews = worksheet.GetFirstChild<SheetViews>();
                        if (sheetViews == null)
                        {
                            sheetViews = new SheetViews();
                            OpenXmlElement before = (OpenXmlElement)worksheet.GetFirstChild<SheetDimension>() ?? worksheet.GetFirstChild<SheetProperties>();
                            if (before == null)
                                worksheet.InsertAt(sheetViews, 0);
                            else
                                worksheet.InsertAfter(sheetViews, before);
                        }
                        SheetView sheetView = sheetViews.GetFirstChild<SheetView>();
                        if (sheetView == null)
                            sheetView = sheetViews.AppendChild(new SheetView { WorkbookViewId = 0U });
                        sheetView.RemoveAllChildren<Pane>();
                        sheetView.RemoveAllChildren<Selection>();
                        sheetView.InsertAt(new Selection { Pane = PaneValues.BottomLeft, ActiveCell = "A2", SequenceOfReferences = new ListValue<StringValue> { InnerText = "A2" } }, 0);
                        sheetView.InsertAt(new Pane { VerticalSplit = 1D, TopLeftCell = "A2", ActivePane = PaneValues.BottomLeft, State = PaneStateValues.Frozen }, 0);
                        worksheet.Save();
                    }
                }
                return stream.ToArray();
            }
        }

        // One sheet: a header row of column names, then one row per record.
        private static byte[] WriteWorkbook(IDataReader reader)
        {
            using (var stream = new MemoryStream())
            {
                using (SpreadsheetDocument document = SpreadsheetDocument.Create(stream, SpreadsheetDocumentType.Workbook))
                {
                    WorkbookPart workbookPart = document.AddWorkbookPart();
                    WorksheetPart sheetPart = workbookPart.AddNewPart<WorksheetPart>();
                    var sheetData = new SheetData();
                    sheetPart.Worksheet = new Worksheet(sheetData);
                    workbookPart.Workbook = new Workbook(new Sheets(new Sheet { Id = workbookPart.GetIdOfPart(sheetPart), SheetId = 1U, Name = "Sheet1" }));

                    uint rowIndex = 1;
                    var header = new Row { RowIndex = rowIndex };
                    for (int i = 0; i < reader.FieldCount; i++)
                        header.Append(TextCell(CellReference(i, rowIndex), reader.GetName(i)));
                    sheetData.Append(header);

                    while (reader.Read())
                    {
                        rowIndex++;
                        var row = new Row { RowIndex = rowIndex };
                        for (int i = 0; i < reader.FieldCount; i++)
                        {
                            Cell cell = ValueCell(CellReference(i, rowIndex), reader.GetValue(i));
                            if (cell != null)
                                row.Append(cell);
                        }
                        sheetData.Append(row);
                    }
                    workbookPart.Workbook.Save();
                    sheetPart.Worksheet.Save();
                }
                return stream.ToArray();
            }
        }

        private static Cell ValueCell(string reference, object value)
        {
            if (value == null || value is DBNull)
                return null;
            if (value is bool)
                return new Cell { CellReference = reference, DataType = CellValues.Boolean, CellValue = new CellValue((bool)value ? "1" : "0") };
            if (value is byte || value is short || value is int || value is long || value is decimal || value is float || value is double)
                return new Cell { CellReference = reference, DataType = CellValues.Number, CellValue = new CellValue(Convert.ToString(value, CultureInfo.InvariantCulture)) };
            if (value is DateTime)
                return TextCell(reference, ((DateTime)value).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            return TextCell(reference, Convert.ToString(value, CultureInfo.InvariantCulture));
        }

        private static Cell TextCell(string reference, string text)
        {
            return new Cell { CellReference = reference, DataType = CellValues.InlineString, InlineString = new InlineString(new Text(text)) };
        }

        // Column 0, row 1 -> "A1"; column 26 -> "AA".
        private static string CellReference(int column, uint row)
        {
            string letters = "";
            for (int n = column + 1; n > 0; n = (n - 1) / 26)
                letters = (char)('A' + (n - 1) % 26) + letters;
            return letters + row.ToString(CultureInfo.InvariantCulture);
        }

        private static object ToSqlValue(string value, string dataType)
        {
            if (value == null)
                return DBNull.Value;
            switch (dataType)
            {
                case "Integer":
                    return int.Parse(value, CultureInfo.InvariantCulture);
                case "Float":
                    return double.Parse(value, CultureInfo.InvariantCulture);
                case "DateTime":
                    return DateTime.Parse(value, CultureInfo.InvariantCulture);
                case "Boolean":
                    return bool.Parse(value);
                default:
                    return value;
            }
        }

        // "/FabApproval/1" -> <root>/FabApproval/1
        private string LocalPath(string reportPath)
        {
            return Path.Combine(rootFolder, reportPath.Trim('/').Replace('/', Path.DirectorySeparatorChar));
        }
    }
}
