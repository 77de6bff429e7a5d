// Stand-in for System.Data.OleDb with the Excel provider (Jet / ACE), a Windows component that
// cannot be had here. Only the members that Excel2TLVAPI calls; the workbook is read through
// ExcelDataReader, as the provider reads it: first row as column names, every cell as text, an
// empty cell as DBNull.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using ExcelDataReader;

namespace System.Data.OleDb
{
    public enum OleDbSchemaGuid
    {
        Tables
    }

    public class OleDbConnection : IDisposable
    {
        private readonly string mConnectionString;
        private DataSet mWorkbook;

        public OleDbConnection(string connectionString)
        {
            mConnectionString = connectionString;
        }

        /// <summary>
        /// Reads the workbook that "Data Source=" names; a missing file fails here.
        /// </summary>
        public void Open()
        {
            string file = null;
            foreach (string part in mConnectionString.Split(';'))
            {
                int eq = part.IndexOf('=');
                // Only Data Source is read from the connection string, so HDR and IMEX have no
                // effect in this stub. With the real Excel provider, HDR=No makes the first row
                // data instead of column names.
                if (eq > 0 && part.Substring(0, eq).Trim().Equals("Data Source", StringComparison.OrdinalIgnoreCase))
                    file = part.Substring(eq + 1).Trim();
            }
            if (string.IsNullOrEmpty(file) || !File.Exists(file))
                throw new InvalidOperationException("The workbook '" + file + "' could not be found.");

            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            mWorkbook = new DataSet();
            using (FileStream stream = File.Open(file, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (IExcelDataReader reader = ExcelReaderFactory.CreateReader(stream))
            {
                do
                {
                    mWorkbook.Tables.Add(ReadSheet(reader));
                } while (reader.NextResult());
            }
        }

        private static DataTable ReadSheet(IExcelDataReader reader)
        {
            DataTable table = new DataTable(reader.Name + "$");
            List<object[]> rows = new List<object[]>();
            int width = 0;
            while (reader.Read())
            {
                object[] row = new object[reader.FieldCount];
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    object v = reader.GetValue(i);
                    string text = v == null ? "" : Convert.ToString(v, Globalization.CultureInfo.InvariantCulture);
                    row[i] = text.Length == 0 ? DBNull.Value : (object)text;
                    if (text.Length > 0)
                        width = Math.Max(width, i + 1);
                }
                rows.Add(row);
            }

            object[] header = rows.Count > 0 ? rows[0] : new object[0];
            for (int i = 0; i < width; i++)
            {
                string name = i < header.Length && header[i] != DBNull.Value ? (string)header[i] : "F" + (i + 1);
                while (table.Columns.Contains(name))
                    name += "1";
                table.Columns.Add(name, typeof(string));
            }
            for (int r = 1; r < rows.Count; r++)
            {
                DataRow dr = table.NewRow();
                for (int i = 0; i < width; i++)
                    dr[i] = i < rows[r].Length ? rows[r][i] : DBNull.Value;
                table.Rows.Add(dr);
            }
            return table;
        }

        internal DataTable GetSheet(string name)
        {
            if (mWorkbook == null)
                throw new InvalidOperationException("The connection is not open.");
            if (!mWorkbook.Tables.Contains(name))
                throw new InvalidOperationException("The sheet '" + name + "' does not exist.");
            return mWorkbook.Tables[name];
        }

        /// <summary>
        /// One row per sheet, its name in TABLE_NAME as "Sheet$", or quoted as "'My sheet$'" when
        /// it holds other than letters, digits and underscores.
        /// </summary>
        public DataTable GetOleDbSchemaTable(OleDbSchemaGuid schema, object[] restrictions)
        {
            if (mWorkbook == null)
                throw new InvalidOperationException("The connection is not open.");
            // Both arguments are ignored and only TABLE_NAME is filled. The real provider also
            // returns columns such as TABLE_TYPE and applies the restrictions.
            DataTable tables = new DataTable("Tables");
            tables.Columns.Add("TABLE_NAME", typeof(string));
            foreach (DataTable sheet in mWorkbook.Tables)
            {
                string name = sheet.TableName;
                tables.Rows.Add(name.TrimEnd('$').All(c => char.IsLetterOrDigit(c) || c == '_') ? name : "'" + name + "'");
            }
            return tables;
        }

        public void Dispose()
        {
            mWorkbook = null;
        }
    }

    public class OleDbDataAdapter : IDisposable
    {
        private readonly string mSheet;
        private readonly OleDbConnection mConnection;

        /// <summary>
        /// Takes the one query form "SELECT * FROM [Sheet$]".
        /// </summary>
        public OleDbDataAdapter(string selectCommandText, OleDbConnection connection)
        {
            const string prefix = "SELECT * FROM [";
            if (!selectCommandText.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) || !selectCommandText.EndsWith("]"))
                throw new NotSupportedException("Only SELECT * FROM [Sheet$] is supported: " + selectCommandText);
            mSheet = selectCommandText.Substring(prefix.Length, selectCommandText.Length - prefix.Length - 1);
            mConnection = connection;
        }

        public int Fill(DataTable dataTable)
        {
            DataTable sheet = mConnection.GetSheet(mSheet);
            foreach (DataColumn column in sheet.Columns)
                dataTable.Columns.Add(column.ColumnName, typeof(string));
            foreach (DataRow row in sheet.Rows)
                dataTable.Rows.Add(row.ItemArray);
            return sheet.Rows.Count;
        }

        public void Dispose()
        {
        }
    }
}
