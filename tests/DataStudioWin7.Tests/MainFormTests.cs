/*
 * Drives MainForm through reflection on its private fields and methods. The tests check the empty
 * start state, field search, each filter operator, combining and removing filters, and grouped
 * summaries. Results are compared as the concatenated 姓名 values of the rows left in the grid, such
 * as "ADE". Test parallelization is off for the whole assembly, so these forms never run alongside
 * other tests.
 */
using System.Data;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using DataStudioNetFx;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DataStudioWin7.Tests
{
    public class MainFormTests
    {
        /// <summary>
        /// There are five rows, A to E, with amounts 10, 20, 30, 5 and 10. Row C has an empty city.
        /// </summary>
        private const string Csv = "姓名,城市,金额\r\nA,北京,10\r\nB,上海,20\r\nC,,30\r\nD,北京,5\r\nE,北京,10\r\n";

        private static T Get<T>(MainForm form, string name)
        {
            // A renamed field makes GetField return null, so the call fails with a
            // NullReferenceException rather than a clear message.
            return (T)typeof(MainForm).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
        }

        private static void Call(MainForm form, string name)
        {
            // Invokes a parameterless private instance method.
            typeof(MainForm).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, null);
        }

        // A shown form with the table loaded as ImportButton_Click does past its file dialog.
        private static MainForm Import(string csv)
        {
            MainForm form = new MainForm();
            form.Show();
            typeof(MainForm).GetField("sourceTable", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(form, DataLoader.Load(DataLoaderTests.TempFile(".csv", csv)));
            Call(form, "ApplyFilters");
            Call(form, "RefreshFields");
            return form;
        }

        private static void AddFilter(MainForm form, string field, string op, string value)
        {
            Get<ComboBox>(form, "fieldCombo").SelectedItem = field;
            Get<ComboBox>(form, "operatorCombo").SelectedItem = op;
            Get<TextBox>(form, "valueBox").Text = value;
            Get<Button>(form, "addFilterButton").PerformClick();
        }

        private static string Names(MainForm form)
        {
            // Expects the grid to be bound to a DataTable of the filtered rows.
            return string.Concat(((DataTable)Get<DataGridView>(form, "grid").DataSource).Rows.Cast<DataRow>().Select(row => row["姓名"]));
        }

        private static string[] Tags(MainForm form)
        {
            // Each control in filterPanel is one filter tag, and its text describes that filter.
            return Get<FlowLayoutPanel>(form, "filterPanel").Controls.Cast<Control>().Select(tag => tag.Text).ToArray();
        }

        [Fact]
        public void StartsInTheEmptyState()
        {
            using (MainForm form = new MainForm())
            {
                Assert.False(Get<Button>(form, "exportButton").Enabled);
                Assert.Equal("请导入 CSV 或 XLSX 文件。", Get<Label>(form, "statusLabel").Text);
            }
        }

        [Fact]
        public void SearchNarrowsFieldListAndPickSelectsField()
        {
            using (MainForm form = Import(Csv))
            {
                ListBox fieldList = Get<ListBox>(form, "fieldList");
                Get<TextBox>(form, "fieldSearchBox").Text = "金";
                Assert.Equal(new object[] { "金额" }, fieldList.Items.Cast<object>());
                fieldList.SelectedIndex = 0;
                Assert.Equal("金额", Get<ComboBox>(form, "fieldCombo").SelectedItem);
            }
        }

        /// <summary>
        /// Worked cases: 包含 京 keeps A, D and E, which are in 北京. The 在列表中 list is split on a
        /// full-width comma. 大于 15 keeps B (20) and C (30). 区间 "15 25" keeps only B, while a single
        /// bound "15" keeps every row.
        /// </summary>
        [Theory]
        [InlineData("城市", "包含", "京", "ADE")]
        [InlineData("城市", "不包含", "京", "BC")]
        [InlineData("城市", "等于", "上海", "B")]
        [InlineData("城市", "不等于", "上海", "ACDE")]
        [InlineData("城市", "在列表中", "北京，上海", "ABDE")]
        [InlineData("城市", "不在列表中", "北京，上海", "C")]
        [InlineData("城市", "为空", "", "C")]
        [InlineData("城市", "不为空", "", "ABDE")]
        [InlineData("金额", "大于", "15", "BC")]
        [InlineData("金额", "小于", "15", "ADE")]
        [InlineData("金额", "区间", "15 25", "B")]
        [InlineData("金额", "区间", "15", "ABCDE")]
        public void FilterKeepsMatchingRowsAndAddsTag(string field, string op, string value, string expected)
        {
            using (MainForm form = Import(Csv))
            {
                AddFilter(form, field, op, value);
                Assert.Equal(expected, Names(form));
                // TrimEnd on both sides lets 为空 and 不为空 tags match even though their empty value
                // leaves a trailing space.
                Assert.Equal(new[] { (field + " " + op + " " + value).TrimEnd() }, Tags(form).Select(tag => tag.TrimEnd()));
            }
        }

        [Fact]
        public void TwoFiltersKeepRowsMatchingBothAndRemoveOneByOneOrAll()
        {
            using (MainForm form = Import(Csv))
            {
                AddFilter(form, "城市", "等于", "北京");
                AddFilter(form, "金额", "等于", "10");
                // Only A and E are in 北京 with an amount of 10.
                Assert.Equal("AE", Names(form));

                ((Button)Get<FlowLayoutPanel>(form, "filterPanel").Controls[1]).PerformClick();
                // Clicking the second tag removed the amount filter, so D (北京, 5) returns.
                Assert.Equal(new[] { "城市 等于 北京" }, Tags(form));
                Assert.Equal("ADE", Names(form));

                AddFilter(form, "金额", "小于", "8");
                // Clear also removes the 金额 小于 8 filter just added.
                Get<Button>(form, "clearFilterButton").PerformClick();
                Assert.Empty(Tags(form));
                Assert.Equal("ABCDE", Names(form));
            }
        }

        /// <summary>
        /// With B filtered out, 北京 holds A 10, D 5 and E 10, and (空值) holds C 30. That gives a sum
        /// of 25, an average of 25/3 shown as 8.33, and a distinct count of 2 (values 10 and 5).
        /// Groups are ordered by their value, largest first.
        /// </summary>
        [Theory]
        [InlineData("计数", "北京=3 (空值)=1")]
        [InlineData("求和", "(空值)=30 北京=25")]
        [InlineData("平均", "(空值)=30 北京=8.33")]
        [InlineData("最大", "(空值)=30 北京=10")]
        [InlineData("最小", "(空值)=30 北京=5")]
        [InlineData("去重计数", "北京=2 (空值)=1")]
        public void SummaryGroupsFilteredRowsLargestFirst(string method, string expected)
        {
            using (MainForm form = Import(Csv))
            {
                AddFilter(form, "姓名", "不等于", "B");
                Get<ComboBox>(form, "summaryGroupCombo").SelectedItem = "城市";
                Get<ComboBox>(form, "summaryMetricCombo").SelectedItem = "金额";
                Get<ComboBox>(form, "summaryMethodCombo").SelectedItem = method;
                // The checkbox is ticked after the group, metric and method are chosen, so the
                // list reflects those choices.
                Get<CheckBox>(form, "summaryCheckBox").Checked = true;
                ListView summaryList = Get<ListView>(form, "summaryList");
                // Each item's text is the group, and sub-item 1 holds the computed value.
                Assert.Equal(expected, string.Join(" ", summaryList.Items.Cast<ListViewItem>().Select(item => item.Text + "=" + item.SubItems[1].Text)));
            }
        }
    }
}
