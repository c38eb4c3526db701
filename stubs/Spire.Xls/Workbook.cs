// Stand-in for the Spire.XLS library: Workbook, Worksheets, Worksheet.AllocatedRange and ExportDataTable, reading
// workbooks over ExcelDataReader (binary .xls and .xlsx). Only the members the program calls.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using ExcelDataReader;

namespace Spire.Xls
{
    public class Workbook : IDisposable
    {
        public Workbook()
        {
            Worksheets = new WorksheetsCollection();
        }

        public WorksheetsCollection Worksheets { get; }

        /// <summary>
        /// Reads every sheet of the workbook in the stream.
        /// </summary>
        public void LoadFromStream(Stream stream)
        {
            Worksheets.Clear();
            using (IExcelDataReader reader = ExcelReaderFactory.CreateReader(stream, new ExcelReaderConfiguration { LeaveOpen = true }))
            {
                do
                {
                    Worksheets.Add(new Worksheet(ReadSheet(reader)));
                } while (reader.NextResult());
            }
        }

        /// <summary>
        /// One DataTable row per sheet row, the first row included; columns of type object holding the
        /// cell values as ExcelDataReader gives them (string, double, DateTime, bool), empty cells DBNull.
        /// </summary>
        private static DataTable ReadSheet(IExcelDataReader reader)
        {
            var table = new DataTable(reader.Name);
            for (int c = 0; c < reader.FieldCount; c++)
                table.Columns.Add("Column" + (c + 1), typeof(object));
            while (reader.Read())
            {
                DataRow row = table.NewRow();
                for (int c = 0; c < reader.FieldCount; c++)
                    row[c] = reader.GetValue(c) ?? DBNull.Value;
                table.Rows.Add(row);
            }
            return table;
        }

        public void Dispose()
        {
            Worksheets.Clear();
        }
    }

    public class WorksheetsCollection
    {
        private readonly List<Worksheet> sheets = new List<Worksheet>();

        public int Count => sheets.Count;

        public Worksheet this[int index] => sheets[index];

        internal void Add(Worksheet sheet)
        {
            sheets.Add(sheet);
        }

        internal void Clear()
        {
            sheets.Clear();
        }
    }

    public class Worksheet
    {
        private readonly DataTable data;

        internal Worksheet(DataTable data)
        {
            this.data = data;
        }

        /// <summary>
        /// The used cells of the sheet.
        /// </summary>
        public CellRange AllocatedRange => new CellRange(data);

        /// <summary>
        /// The range as a DataTable (a copy, so callers may change it). With exportColumnNames the first
        /// row names the columns and is left out of the rows; without it every row is a data row.
        /// </summary>
        public DataTable ExportDataTable(CellRange range, bool exportColumnNames)
        {
            DataTable table = range.Data.Copy();
            if (exportColumnNames && table.Rows.Count > 0)
            {
                for (int c = 0; c < table.Columns.Count; c++)
                {
                    string name = Convert.ToString(table.Rows[0][c]);
                    if (name.Length > 0 && !table.Columns.Contains(name))
                        table.Columns[c].ColumnName = name;
                }
                table.Rows.RemoveAt(0);
            }
            return table;
        }
    }

    public class CellRange
    {
        internal CellRange(DataTable data)
        {
            Data = data;
        }

        internal DataTable Data { get; }
    }
}
