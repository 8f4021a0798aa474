/*
 * Loads the first worksheet of an .xls or .xlsx file and extracts lot rows from it. getData gets a
 * reader from getExcelReader, treats the first row as headers by default, and closes the reader
 * once the data set is built. ReadData and ReadQDBFlagData then filter those rows by the text in
 * the first column.
 */
using Excel;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Web;

namespace Fab2ApprovalSystem.Misc
{
    public class ExcelData
    {
        /// <summary>
        /// File path; its extension is checked and the file is opened for reading again on each
        /// getData call.
        /// </summary>
        private string _path;

        public ExcelData(string path)
        {
            _path = path;
        }

        /// <summary>
        /// The extension check is case-sensitive, so ".XLS" or any other extension is refused with
        /// an exception, as is a file the reader factory cannot read; the file is closed then.
        /// Otherwise the caller owns the reader and the open file stream.
        /// </summary>
        public IExcelDataReader getExcelReader()
        {
            FileStream stream = File.Open(_path, FileMode.Open, FileAccess.Read);

            IExcelDataReader excelReader = null;

            try
            {
                // A name ending in ".xlsx" does not also end in ".xls", so at most one of the two
                // factories is called.
                if (_path.EndsWith(".xls"))
                {
                    excelReader = ExcelReaderFactory.CreateBinaryReader(stream);
                }

                if (_path.EndsWith(".xlsx"))
                {
                    excelReader = ExcelReaderFactory.CreateOpenXmlReader(stream);
                }

                if (excelReader == null)
                    throw new Exception("Only .xls and .xlsx files can be read");
                return excelReader;
            }
            catch (Exception)
            {
                stream.Close();
                throw;
            }
        }

        public class ExcelLotInfo
        {
            public string LotNo { get; set; }
            public string LotDispo { get; set; }
        }

        /// <summary>
        /// Throws if the sheet has no data rows, because the header lookup goes through Rows[0].
        /// </summary>
        public IEnumerable<ExcelLotInfo> ReadData()
        {
            var Lots = new List<ExcelLotInfo>();

            var Rows = getData(true).ToList();
            // First, find out the Column !!
            int ColIndex = -1;
            // The disposition column is the first header containing "dispo" in any letter case; if
            // no header matches, every lot gets an empty disposition.
            foreach(System.Data.DataColumn Col in Rows[0].Table.Columns)
            {
                if(Col.ColumnName.ToLower().Contains("dispo"))
                {
                    ColIndex = Col.Ordinal;
                    break;
                }
            }

            foreach (var row in Rows)
            {
                string LotText = row[0].ToString();
                // Keeps rows whose first cell trims to between 1 and 10 characters; LotNo keeps
                // the untrimmed text.
                if (LotText.Trim().Length > 0 && LotText.Trim().Length <= 10)
                {
                    Lots.Add(new ExcelLotInfo()
                    {
                        LotNo = row[0].ToString(),
                        LotDispo = ColIndex >=0 ? row[ColIndex].ToString() : ""
                    });
                }
            }

            return Lots;
        }


        /// <summary>
        /// Each result joins the first three cells with "~", for example "ABC123456~x~Yes". Only
        /// rows whose first cell trims to exactly 9 characters are used, and if any such row has a
        /// third cell other than YES or NO in any letter case, the whole read fails.
        /// </summary>
        public IEnumerable<string> ReadQDBFlagData()
        {
            var Lots = new List<string>();

            foreach (var row in getData(true))
            {
                string LotText = row[0].ToString();
                if (LotText.Trim().Length > 0 && LotText.Trim().Length == 9)
                {
                    if ((row[2].ToString().ToUpper() != "YES") && (row[2].ToString().ToUpper() != "NO"))
                    {
                        throw new Exception("Invalid data in the file");
                    }

                    Lots.Add(row[0].ToString() + "~" + row[1] + "~" + row[2]);
                }
            }

            return Lots;
        }

        /// <summary>
        /// Returns only the first sheet; when firstRowIsColumnNames is true the header row becomes
        /// the column names and is not returned as data. The query is deferred, but it runs over a
        /// table that is already fully loaded.
        /// </summary>
        public IEnumerable<DataRow> getData(bool firstRowIsColumnNames = true)
        { 
            var excelReader = getExcelReader();
            excelReader.IsFirstRowAsColumnNames = firstRowIsColumnNames;

            var dataSet = excelReader.AsDataSet();
            excelReader.Close();

            DataTable dt = dataSet.Tables[0];

            var items = from DataRow dataRow in dt.Rows
                        select dataRow;
            return items;
        }
    }
}
