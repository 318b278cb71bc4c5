/*
 * Reads a CSV or XLSX file into a DataTable whose columns are all strings, and writes a DataTable
 * back out as CSV. Load picks a reader by extension. ParseCsv and ReadXlsx each turn the file into
 * a list of string arrays, and ToTable then uses the first array as column names and the remaining
 * arrays as rows. ExportCsv quotes cells with QuoteCsv in the form ParseCsv reads, so an exported
 * table loads back with the same names and values.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using ExcelDataReader;

namespace DataStudioNetFx
{
    public static class DataLoader
    {
        public static DataTable Load(string path)
        {
            // The extension is lowercased, so ".CSV" and ".Xlsx" are accepted. A path with no
            // extension gives an empty string and reaches the exception.
            string extension = Path.GetExtension(path).ToLowerInvariant();
            // File.ReadAllText detects a UTF-8 byte order mark, so the mark ExportCsv writes does
            // not end up in the first header name.
            if (extension == ".csv") return ToTable(ParseCsv(File.ReadAllText(path, Encoding.UTF8)));
            if (extension == ".xlsx") return ToTable(ReadXlsx(path));
            throw new NotSupportedException("不支持的文件类型：" + extension + "，请选择 CSV 或 XLSX 文件。");
        }

        public static void ExportCsv(DataTable table, string path)
        {
            StringBuilder builder = new StringBuilder();
            // The header line comes first, and every line ends in CRLF.
            builder.Append(string.Join(",", table.Columns.Cast<DataColumn>().Select(column => QuoteCsv(column.ColumnName)))).Append("\r\n");
            foreach (DataRow row in table.Rows)
            {
                // Invariant culture keeps decimal points as '.', and Convert.ToString turns DBNull
                // into an empty string.
                builder.Append(string.Join(",", row.ItemArray.Select(value => QuoteCsv(Convert.ToString(value, CultureInfo.InvariantCulture))))).Append("\r\n");
            }
            // UTF8Encoding(true) writes a byte order mark at the start of the file.
            File.WriteAllText(path, builder.ToString(), new UTF8Encoding(true));
        }

        /// <summary>
        /// Character-by-character state machine. The quoted flag toggles on any double quote
        /// outside quotes, even in mid-field, and commas and line breaks only split fields or rows
        /// while the flag is off. For example, "say ""hi""" parses to say "hi".
        /// </summary>
        private static List<string[]> ParseCsv(string text)
        {
            List<string[]> rows = new List<string[]>();
            List<string> fields = new List<string>();
            StringBuilder field = new StringBuilder();
            bool quoted = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (quoted)
                {
                    // Inside quotes, a doubled quote appends one quote and skips the second. A
                    // lone quote ends quoting, and any later characters keep appending to the same
                    // field.
                    if (c != '"') field.Append(c);
                    else if (i + 1 < text.Length && text[i + 1] == '"') field.Append(text[++i]);
                    else quoted = false;
                }
                else if (c == '"') quoted = true;
                else if (c == ',')
                {
                    fields.Add(field.ToString());
                    field.Clear();
                }
                else if (c == '\r' || c == '\n')
                {
                    // CRLF counts as one break, and a lone CR or LF also ends a row. A blank line
                    // yields a row with one empty field.
                    if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n') i++;
                    fields.Add(field.ToString());
                    field.Clear();
                    rows.Add(fields.ToArray());
                    fields.Clear();
                }
                else field.Append(c);
            }
            // Flushes a last row that has no trailing newline. When the text ends with a newline,
            // both buffers are already empty, so no extra row is added. Empty text gives zero
            // rows.
            if (field.Length > 0 || fields.Count > 0)
            {
                fields.Add(field.ToString());
                rows.Add(fields.ToArray());
            }
            return rows;
        }

        /// <summary>
        /// Calls Read until it returns false without moving to another result set, so only the
        /// first worksheet is read. Each row's array is as long as that row's FieldCount.
        /// </summary>
        private static List<string[]> ReadXlsx(string path)
        {
            List<string[]> rows = new List<string[]>();
            using (FileStream stream = File.OpenRead(path))
            using (IExcelDataReader reader = ExcelReaderFactory.CreateOpenXmlReader(stream))
            {
                while (reader.Read())
                {
                    string[] cells = new string[reader.FieldCount];
                    // Empty cells come back as null and become "". A numeric 100.5 becomes
                    // "100.5".
                    for (int i = 0; i < cells.Length; i++) cells[i] = Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture);
                    rows.Add(cells);
                }
            }
            return rows;
        }

        private static DataTable ToTable(List<string[]> rows)
        {
            DataTable table = new DataTable();
            // No rows gives a table with no columns.
            if (rows.Count == 0) return table;
            foreach (string name in rows[0])
            {
                string unique = name;
                // Appends " (n)" starting from 2 until the name is unused. For example, a header
                // of 城市,金额,城市 yields 城市, 金额, 城市 (2), and a third 城市 would become 城市 (3).
                for (int n = 2; table.Columns.Cast<DataColumn>().Any(column => column.ColumnName == unique); n++) unique = name + " (" + n + ")";
                table.Columns.Add(unique, typeof(string));
            }
            // Cells past the header's column count are dropped.
            foreach (string[] cells in rows.Skip(1)) table.Rows.Add(cells.Take(table.Columns.Count).ToArray<object>());
            return table;
        }

        private static string QuoteCsv(string value)
        {
            value = value ?? string.Empty;
            // Quotes only values containing a comma, a quote, CR or LF, and doubles any inner
            // quotes. For example, x,y becomes "x,y".
            return value.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0 ? "\"" + value.Replace("\"", "\"\"") + "\"" : value;
        }
    }
}
