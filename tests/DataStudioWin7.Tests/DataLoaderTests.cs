/*
 * Tests DataLoader on quoted fields, doubled quotes, line breaks inside fields, Chinese text,
 * repeated header names, first-sheet XLSX reading, an export-and-reload round trip, and rejection
 * of other extensions. CSV inputs are written to fresh temporary files through TempFile.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using DataStudioNetFx;
using Xunit;

namespace DataStudioWin7.Tests
{
    public class DataLoaderTests
    {
        /// <summary>
        /// A GUID file name keeps each test's file separate. The byte order mark makes Load read a
        /// BOM-prefixed file, and MainFormTests reuses this helper.
        /// </summary>
        internal static string TempFile(string extension, string content)
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + extension);
            File.WriteAllText(path, content, new UTF8Encoding(true));
            return path;
        }

        [Fact]
        public void LoadsCsvWithQuotedFieldsAndChineseText()
        {
            // The quoted "多\n行" keeps its LF, and the final CRLF adds no empty row, so exactly two
            // data rows result.
            DataTable table = DataLoader.Load(TempFile(".csv", "姓名,备注,金额\r\n张三,\"a,b\",10\r\n李四,\"说\"\"好\"\"\",\"多\n行\"\r\n"));

            Assert.Equal(new[] { "姓名", "备注", "金额" }, table.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Equal(new object[] { "张三", "a,b", "10" }, table.Rows[0].ItemArray);
            Assert.Equal(new object[] { "李四", "说\"好\"", "多\n行" }, table.Rows[1].ItemArray);
            Assert.Equal(2, table.Rows.Count);
        }

        [Fact]
        public void LoadsCsvWhoseHeaderRepeatsAName()
        {
            DataTable table = DataLoader.Load(TempFile(".csv", "城市,金额,城市\r\n北京,10,x\r\n"));

            Assert.Equal(new[] { "城市", "金额", "城市 (2)" }, table.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Equal(new object[] { "北京", "10", "x" }, table.Rows[0].ItemArray);
        }

        [Fact]
        public void LoadsFirstWorksheetOfXlsx()
        {
            // Reads sample.xlsx from the working directory. "100.5" shows numbers formatted with
            // the invariant culture.
            DataTable table = DataLoader.Load("sample.xlsx");

            Assert.Equal(new[] { "城市", "金额" }, table.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Equal(new object[] { "北京", "100.5" }, table.Rows[0].ItemArray);
            Assert.Equal(new object[] { "上海", "20" }, table.Rows[1].ItemArray);
        }

        [Fact]
        public void ExportedCsvLoadsBackUnchanged()
        {
            // The input includes a CRLF inside a quoted field, which the export must quote again
            // for the reload to match.
            DataTable table = DataLoader.Load(TempFile(".csv", "名称,备注\r\n\"x,y\",\"say \"\"hi\"\"\"\r\n中文,\"two\r\nlines\"\r\n"));
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".csv");

            DataLoader.ExportCsv(table, path);
            DataTable again = DataLoader.Load(path);

            // EF BB BF is the UTF-8 byte order mark that ExportCsv writes.
            Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, File.ReadAllBytes(path).Take(3));
            Assert.Equal(table.Columns.Cast<DataColumn>().Select(c => c.ColumnName), again.Columns.Cast<DataColumn>().Select(c => c.ColumnName));
            Assert.Equal(table.Rows.Cast<DataRow>().Select(r => r.ItemArray), again.Rows.Cast<DataRow>().Select(r => r.ItemArray));
        }

        [Fact]
        public void RejectsUnsupportedExtension()
        {
            // The content is valid CSV, but the .txt extension alone causes rejection, and the
            // message names that extension.
            Exception error = Assert.Throws<NotSupportedException>(() => DataLoader.Load(TempFile(".txt", "a,b\r\n")));
            Assert.Contains(".txt", error.Message);
        }
    }
}
