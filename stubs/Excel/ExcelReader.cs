// Stand-in for ExcelDataReader 2.x (namespace Excel): the reader factory, AsDataSet and Close, handed on to ExcelDataReader 3.6.0.
using System;
using System.Data;
using System.IO;

namespace Excel
{
    /// <summary>
    /// This interface has only these three members, unlike ExcelDataReader 2.x, whose
    /// IExcelDataReader also derives from IDataReader and offers Read and the other reader members.
    /// </summary>
    public interface IExcelDataReader
    {
        bool IsFirstRowAsColumnNames { get; set; }

        DataSet AsDataSet();

        void Close();
    }

    public static class ExcelReaderFactory
    {
        public static IExcelDataReader CreateBinaryReader(Stream fileStream)
        {
            return new ExcelReader(ExcelDataReader.ExcelReaderFactory.CreateBinaryReader(fileStream));
        }

        public static IExcelDataReader CreateOpenXmlReader(Stream fileStream)
        {
            return new ExcelReader(ExcelDataReader.ExcelReaderFactory.CreateOpenXmlReader(fileStream));
        }
    }

    internal class ExcelReader : IExcelDataReader
    {
        private readonly ExcelDataReader.IExcelDataReader _reader;

        public ExcelReader(ExcelDataReader.IExcelDataReader reader)
        {
            _reader = reader;
        }

        public bool IsFirstRowAsColumnNames { get; set; }

        // One table per worksheet, named after it; cells keep the type the file gives them.
        public DataSet AsDataSet()
        {
            var dataSet = new DataSet();
            _reader.Reset();
            do
            {
                dataSet.Tables.Add(ReadSheet());
            }
            while (_reader.NextResult());
            return dataSet;
        }

        // Closes the reader and the file stream it reads.
        public void Close()
        {
            _reader.Close();
        }

        private DataTable ReadSheet()
        {
            var table = new DataTable(_reader.Name);
            bool first = true;
            while (_reader.Read())
            {
                while (table.Columns.Count < _reader.FieldCount)
                {
                    string name = first && IsFirstRowAsColumnNames ? Convert.ToString(_reader.GetValue(table.Columns.Count)) : null;
                    AddColumn(table, name);
                }

                if (first && IsFirstRowAsColumnNames)
                {
                    first = false;
                    continue;
                }
                first = false;

                var values = new object[table.Columns.Count];
                for (int i = 0; i < values.Length; i++)
                {
                    object value = i < _reader.FieldCount ? _reader.GetValue(i) : null;
                    values[i] = value ?? DBNull.Value;
                }
                table.Rows.Add(values);
            }
            return table;
        }

        private static void AddColumn(DataTable table, string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                name = "Column" + table.Columns.Count;
            }

            string unique = name;
            for (int n = 1; table.Columns.Contains(unique); n++)
            {
                unique = name + "_" + n;
            }
            table.Columns.Add(unique, typeof(object));
        }
    }
}
