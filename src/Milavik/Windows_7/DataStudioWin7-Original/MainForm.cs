/*
 * Builds a single window that loads a table from a CSV or XLSX file through DataLoader, narrows it
 * with a stack of user-defined filter rules, and shows the result in a grid with an optional
 * grouped summary. It can also write the filtered rows back out as CSV. An import replaces
 * sourceTable and drops all rules. Every change to the rule list goes through ApplyFilters, which
 * rebuilds currentTable from sourceTable and then redraws the filter tags, the summary and the
 * status line. The grid, the summary and export all read currentTable, so it has to be rebuilt
 * before any of them show new data.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace DataStudioNetFx
{
    public class MainForm : Form
    {
        private readonly Button importButton = new Button();
        private readonly Button exportButton = new Button();
        private readonly ListBox fieldList = new ListBox();
        private readonly TextBox fieldSearchBox = new TextBox();
        private readonly DataGridView grid = new DataGridView();
        private readonly ComboBox fieldCombo = new ComboBox();
        private readonly ComboBox operatorCombo = new ComboBox();
        private readonly TextBox valueBox = new TextBox();
        private readonly Button addFilterButton = new Button();
        private readonly Button clearFilterButton = new Button();
        private readonly FlowLayoutPanel filterPanel = new FlowLayoutPanel();
        private readonly CheckBox summaryCheckBox = new CheckBox();
        private readonly ComboBox summaryGroupCombo = new ComboBox();
        private readonly ComboBox summaryMethodCombo = new ComboBox();
        private readonly ComboBox summaryMetricCombo = new ComboBox();
        private readonly ListView summaryList = new ListView();
        private readonly Label statusLabel = new Label();
        private readonly Panel emptyPanel = new Panel();
        /// <summary>
        /// The unfiltered table from the last successful import. Only an import replaces it, and
        /// filtering never modifies it.
        /// </summary>
        private DataTable sourceTable = new DataTable();
        /// <summary>
        /// The filtered view shown in the grid and read by export and the summary. ApplyFilters
        /// replaces it with a fresh clone each time. Until the first import it has no columns, and
        /// several checks rely on that.
        /// </summary>
        private DataTable currentTable = new DataTable();
        /// <summary>
        /// Rules are combined with AND: a row is kept only if it matches every entry, and an empty
        /// list keeps all rows.
        /// </summary>
        private readonly List<FilterRule> filters = new List<FilterRule>();

        public MainForm()
        {
            Text = "Data Studio Win7";
            WindowState = FormWindowState.Maximized;
            MinimumSize = new Size(1100, 720);
            Font = new Font("Microsoft YaHei UI", 9F);
            BackColor = Color.FromArgb(226, 234, 243);
            BuildLayout();
            // BindOperators selects the first summary method, which raises RefreshSummary. Because
            // currentTable still has no columns at that point, the summary controls end up
            // disabled.
            BindOperators();
            RefreshState();
        }

        private void BuildLayout()
        {
            Panel topBar = new Panel { Dock = DockStyle.Top, Height = 70, BackColor = Color.FromArgb(15, 23, 42) };
            Label brandIcon = new Label { Text = "✦", TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.White, BackColor = Color.FromArgb(20, 184, 166), Font = new Font("Microsoft YaHei UI", 18F, FontStyle.Bold), Location = new Point(22, 16), Size = new Size(38, 38) };
            Label title = new Label { Text = "Data Studio Win7", ForeColor = Color.White, Font = new Font(Font.FontFamily, 15F, FontStyle.Bold), Location = new Point(74, 13), AutoSize = true };
            Label subTitle = new Label { Text = "本地表格筛选与汇总工具", ForeColor = Color.FromArgb(190, 204, 222), Location = new Point(76, 42), AutoSize = true };
            FlowLayoutPanel actions = new FlowLayoutPanel { Dock = DockStyle.Right, Width = 330, Padding = new Padding(0, 16, 18, 0), FlowDirection = FlowDirection.LeftToRight, WrapContents = false, BackColor = Color.Transparent };
            importButton.Text = "导入 CSV / XLSX";
            importButton.Size = new Size(150, 38);
            importButton.Click += ImportButton_Click;
            StyleButton(importButton, Color.FromArgb(31, 42, 62), Color.White);
            exportButton.Text = "导出结果 CSV";
            exportButton.Size = new Size(130, 38);
            exportButton.Click += ExportButton_Click;
            StyleButton(exportButton, Color.FromArgb(0, 145, 210), Color.White);
            actions.Controls.Add(importButton);
            actions.Controls.Add(exportButton);
            topBar.Controls.Add(brandIcon);
            topBar.Controls.Add(title);
            topBar.Controls.Add(subTitle);
            topBar.Controls.Add(actions);

            TableLayoutPanel workspace = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(14, 16, 14, 14), ColumnCount = 3, RowCount = 1 };
            // Fixed 250-pixel field list on the left, a grid that stretches in the middle, and a
            // fixed 330-pixel filter and summary column on the right.
            workspace.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 250));
            workspace.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            workspace.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 330));
            // The Fill workspace is added before the Top bar because WinForms docks the last-added
            // control first. This order lets the bar take the top 70 pixels while the workspace
            // fills what remains.
            Controls.Add(workspace);
            Controls.Add(topBar);
            workspace.Controls.Add(BuildLeftPanel(), 0, 0);
            workspace.Controls.Add(BuildCenterPanel(), 1, 0);
            workspace.Controls.Add(BuildRightPanel(), 2, 0);
        }

        private Control BuildLeftPanel()
        {
            Panel panel = CreateCardPanel();
            panel.Padding = new Padding(16);
            Label title = CreateSectionTitle("字段");
            title.Dock = DockStyle.Top;
            fieldSearchBox.Dock = DockStyle.Top;
            fieldSearchBox.Height = 34;
            fieldSearchBox.BorderStyle = BorderStyle.FixedSingle;
            fieldSearchBox.BackColor = Color.FromArgb(247, 250, 252);
            fieldSearchBox.ForeColor = Color.FromArgb(34, 48, 71);
            fieldSearchBox.Margin = new Padding(0, 8, 0, 10);
            // Each keystroke refilters the field list from sourceTable's columns.
            fieldSearchBox.TextChanged += (s, e) => RefreshFieldList();
            fieldList.Dock = DockStyle.Fill;
            fieldList.BorderStyle = BorderStyle.FixedSingle;
            fieldList.BackColor = Color.White;
            fieldList.ForeColor = Color.FromArgb(34, 48, 71);
            fieldList.Font = new Font(Font.FontFamily, 10.5F);
            fieldList.ItemHeight = 28;
            // Clicking a field copies its name into the filter field selector. Both lists are
            // filled from sourceTable's column names, so the name is found among the selector's
            // items.
            fieldList.SelectedIndexChanged += (s, e) => { if (fieldList.SelectedItem != null) fieldCombo.SelectedItem = fieldList.SelectedItem.ToString(); };
            // The Fill list is added first and the title last so that, with reverse docking order,
            // the title sits on top, the search box goes under it, and the list takes the rest.
            panel.Controls.Add(fieldList);
            panel.Controls.Add(fieldSearchBox);
            panel.Controls.Add(title);
            return panel;
        }

        private Control BuildCenterPanel()
        {
            Panel center = CreateCardPanel();
            center.Padding = new Padding(16);
            statusLabel.Dock = DockStyle.Top;
            statusLabel.Height = 38;
            statusLabel.ForeColor = Color.FromArgb(82, 96, 116);
            statusLabel.Font = new Font(Font.FontFamily, 10F, FontStyle.Bold);
            filterPanel.Dock = DockStyle.Top;
            filterPanel.Height = 46;
            filterPanel.AutoScroll = true;
            // Tags stay on one row and scroll sideways instead of wrapping, which keeps the strip
            // at a fixed 46 pixels.
            filterPanel.WrapContents = false;
            grid.Dock = DockStyle.Fill;
            // The grid only displays currentTable. Editing, adding and deleting are turned off so
            // users cannot change the rows shown.
            grid.ReadOnly = true;
            grid.AllowUserToAddRows = false;
            grid.AllowUserToDeleteRows = false;
            grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            grid.BackgroundColor = Color.White;
            grid.BorderStyle = BorderStyle.FixedSingle;
            grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.DisplayedCells;
            grid.RowHeadersVisible = false;
            grid.EnableHeadersVisualStyles = false;
            grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(242, 246, 251);
            grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.FromArgb(23, 32, 51);
            grid.ColumnHeadersDefaultCellStyle.Font = new Font(Font.FontFamily, 10F, FontStyle.Bold);
            grid.ColumnHeadersHeight = 42;
            grid.DefaultCellStyle.BackColor = Color.White;
            grid.DefaultCellStyle.ForeColor = Color.FromArgb(47, 59, 79);
            grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(220, 238, 255);  // 选中背景
            grid.DefaultCellStyle.SelectionForeColor = Color.FromArgb(15, 23, 42);     // 选中字体
            grid.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(249, 251, 253);
            grid.GridColor = Color.FromArgb(226, 234, 243);
            grid.RowTemplate.Height = 32;
            emptyPanel.Dock = DockStyle.Fill;
            emptyPanel.BackColor = Color.White;
            Label emptyLabel = new Label { Text = "导入 CSV 或 XLSX 开始处理数据", AutoSize = false, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter, ForeColor = Color.FromArgb(82, 96, 116), Font = new Font(Font.FontFamily, 16F, FontStyle.Bold) };
            emptyPanel.Controls.Add(emptyLabel);
            // emptyPanel and the grid both fill the card. emptyPanel is added first, so it lies in
            // front of the grid and hides it until an import makes it invisible. statusLabel is
            // added last so it docks topmost, with the filter tag strip beneath it.
            center.Controls.Add(emptyPanel);
            center.Controls.Add(grid);
            center.Controls.Add(filterPanel);
            center.Controls.Add(statusLabel);
            return center;
        }

        private Control BuildRightPanel()
        {
            Panel panel = CreateCardPanel();
            panel.Padding = new Padding(16);
            // Controls fill the single column from top to bottom in the order they are added.
            TableLayoutPanel layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 18, AutoScroll = true };
            layout.Controls.Add(CreateSectionTitle("批量筛选"));
            layout.Controls.Add(CreateLabel("字段"));
            layout.Controls.Add(fieldCombo);
            layout.Controls.Add(CreateLabel("条件"));
            layout.Controls.Add(operatorCombo);
            layout.Controls.Add(CreateLabel("值 / 批量值"));
            layout.Controls.Add(valueBox);
            layout.Controls.Add(addFilterButton);
            layout.Controls.Add(clearFilterButton);
            layout.Controls.Add(CreateSpacer(8));
            layout.Controls.Add(CreateSectionTitle("汇总统计"));
            layout.Controls.Add(summaryCheckBox);
            layout.Controls.Add(CreateLabel("分组字段"));
            layout.Controls.Add(summaryGroupCombo);
            layout.Controls.Add(CreateLabel("统计方式"));
            layout.Controls.Add(summaryMethodCombo);
            layout.Controls.Add(CreateLabel("数值字段"));
            layout.Controls.Add(summaryMetricCombo);
            layout.Controls.Add(summaryList);
            fieldCombo.Dock = DockStyle.Top;
            operatorCombo.Dock = DockStyle.Top;
            valueBox.Dock = DockStyle.Top;
            // Multiline so that the list and range operators can take one value per line.
            valueBox.Multiline = true;
            valueBox.Height = 95;
            valueBox.ScrollBars = ScrollBars.Vertical;
            StyleInput(fieldCombo);
            StyleInput(operatorCombo);
            StyleTextBox(valueBox);
            addFilterButton.Text = "添加筛选";
            addFilterButton.Height = 34;
            addFilterButton.Dock = DockStyle.Top;
            addFilterButton.Click += (s, e) => AddFilter();
            StyleButton(addFilterButton, Color.FromArgb(22, 119, 255), Color.White);
            clearFilterButton.Text = "清空筛选";
            clearFilterButton.Height = 34;
            clearFilterButton.Dock = DockStyle.Top;
            // Clearing the rules goes through ApplyFilters so the grid, tags and summary return to
            // the full table.
            clearFilterButton.Click += (s, e) => { filters.Clear(); ApplyFilters(); };
            StyleButton(clearFilterButton, Color.FromArgb(241, 245, 249), Color.FromArgb(34, 48, 71));
            summaryCheckBox.Text = "开启筛选结果汇总";
            summaryCheckBox.Height = 30;
            summaryCheckBox.ForeColor = Color.FromArgb(34, 48, 71);
            // Any change to the switch or to the three summary selectors recomputes the summary
            // from currentTable.
            summaryCheckBox.CheckedChanged += (s, e) => RefreshSummary();
            summaryGroupCombo.SelectedIndexChanged += (s, e) => RefreshSummary();
            summaryMethodCombo.SelectedIndexChanged += (s, e) => RefreshSummary();
            summaryMetricCombo.SelectedIndexChanged += (s, e) => RefreshSummary();
            StyleInput(summaryGroupCombo);
            StyleInput(summaryMethodCombo);
            StyleInput(summaryMetricCombo);
            summaryList.Height = 170;
            summaryList.View = View.Details;
            summaryList.FullRowSelect = true;
            summaryList.GridLines = true;
            summaryList.BackColor = Color.FromArgb(247, 250, 252);
            summaryList.Columns.Add("分组", 180);
            summaryList.Columns.Add("数值", 90, HorizontalAlignment.Right);
            panel.Controls.Add(layout);
            return panel;
        }

        private void BindOperators()
        {
            // These strings are also the keys IsMatch switches on and AddFilter tests, so changing
            // one here needs the same change there. An operator IsMatch does not know matches
            // every row.
            operatorCombo.Items.AddRange(new object[] { "包含", "不包含", "等于", "不等于", "在列表中", "不在列表中", "为空", "不为空", "大于", "小于", "区间" });
            operatorCombo.SelectedIndex = 0;
            // These names are likewise matched by exact string in CalculateSummary.
            summaryMethodCombo.Items.AddRange(new object[] { "计数", "求和", "平均", "最大", "最小", "去重计数" });
            summaryMethodCombo.SelectedIndex = 0;
        }

        private void ImportButton_Click(object sender, EventArgs e)
        {
            using (OpenFileDialog dialog = new OpenFileDialog())
            {
                dialog.Filter = "表格文件|*.csv;*.xlsx|CSV 文件|*.csv|Excel 文件|*.xlsx";
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // If Load throws, the catch block leaves sourceTable, the rules and the grid
                    // as they were.
                    sourceTable = DataLoader.Load(dialog.FileName);
                    // Old rules name columns of the previous file, so they are dropped before the
                    // new table is filtered.
                    filters.Clear();
                    // Clearing the group selector before ApplyFilters makes RefreshSummary see no
                    // selected group and skip. Otherwise it would group the new rows by a column
                    // name from the old file, which the row indexer would reject. RefreshFields
                    // then refills the selectors, and their selection changes rerun the summary.
                    summaryGroupCombo.Items.Clear();
                    ApplyFilters();
                    RefreshFields();
                    exportButton.Enabled = true;
                    emptyPanel.Visible = false;
                    // Overwrites the status text ApplyFilters just set, adding the file name.
                    statusLabel.Text = "文件：" + Path.GetFileName(dialog.FileName) + "    总行数：" + sourceTable.Rows.Count + "    筛选后：" + currentTable.Rows.Count + "    字段数：" + sourceTable.Columns.Count;
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, ex.Message, "导入失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        private void ExportButton_Click(object sender, EventArgs e)
        {
            // Before any import, currentTable is the empty initial table with no columns.
            if (currentTable.Columns.Count == 0)
            {
                MessageBox.Show(this, "请先导入数据。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Filter = "CSV 文件|*.csv";
                // The default file name carries the current date formatted as yyyyMMdd.
                dialog.FileName = "筛选结果_" + DateTime.Now.ToString("yyyyMMdd") + ".csv";
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    DataLoader.ExportCsv(currentTable, dialog.FileName);
                    MessageBox.Show(this, "导出完成。", "完成", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, ex.Message, "导出失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        private void AddFilter()
        {
            // A missing selection means no columns have been loaded, so there is nothing to filter
            // on.
            if (fieldCombo.SelectedItem == null || operatorCombo.SelectedItem == null) return;
            string op = operatorCombo.SelectedItem.ToString();
            // Only the two emptiness operators work without a value. For every other operator, a
            // blank or whitespace-only value is refused.
            if (op != "为空" && op != "不为空" && string.IsNullOrWhiteSpace(valueBox.Text))
            {
                MessageBox.Show(this, "请输入筛选值。", "提示", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            // The rule keeps the raw text box contents, newlines included. The list and range
            // operators split it later in IsMatch.
            filters.Add(new FilterRule { Field = fieldCombo.SelectedItem.ToString(), Operator = op, Value = valueBox.Text });
            valueBox.Clear();
            ApplyFilters();
        }

        private void ApplyFilters()
        {
            // Clone copies the column schema without rows, so currentTable gets the source's
            // columns, and ImportRow copies each kept row into it.
            currentTable = sourceTable.Clone();
            foreach (DataRow row in sourceTable.Rows)
            {
                // All returns true for an empty rule list, so with no rules every row is copied.
                if (filters.All(f => IsMatch(row, f))) currentTable.ImportRow(row);
            }
            grid.DataSource = currentTable;
            // The panel stays hidden after an import, since only a table without columns, meaning
            // nothing is loaded, shows it.
            emptyPanel.Visible = currentTable.Columns.Count == 0;
            RefreshFilterTags();
            RefreshSummary();
            statusLabel.Text = "总行数：" + sourceTable.Rows.Count + "    筛选后：" + currentTable.Rows.Count + "    字段数：" + sourceTable.Columns.Count;
        }

        private bool IsMatch(DataRow row, FilterRule rule)
        {
            // DBNull and all other values are turned into strings with the invariant culture, so
            // every operator compares text. The numeric operators parse that text back into
            // numbers.
            string cell = Convert.ToString(row[rule.Field], CultureInfo.InvariantCulture) ?? string.Empty;
            string expected = rule.Value ?? string.Empty;
            switch (rule.Operator)
            {
                case "包含":
                    // Case-insensitive substring search; for example, the value "an" matches
                    // "Canada".
                    return cell.IndexOf(expected, StringComparison.OrdinalIgnoreCase) >= 0;
                case "不包含":
                    return cell.IndexOf(expected, StringComparison.OrdinalIgnoreCase) < 0;
                case "等于":
                    // Compares the whole cell, ignoring case but not surrounding spaces. The list
                    // operators below trim the cell first.
                    return string.Equals(cell, expected, StringComparison.OrdinalIgnoreCase);
                case "不等于":
                    return !string.Equals(cell, expected, StringComparison.OrdinalIgnoreCase);
                case "在列表中":
                    // The value text is split into entries. For example, "A, b；C" gives A, b and
                    // C, and a cell holding " B " matches after trimming.
                    return SplitListValues(expected).Contains(cell.Trim(), StringComparer.OrdinalIgnoreCase);
                case "不在列表中":
                    return !SplitListValues(expected).Contains(cell.Trim(), StringComparer.OrdinalIgnoreCase);
                case "为空":
                    // Cells holding only whitespace count as empty.
                    return string.IsNullOrWhiteSpace(cell);
                case "不为空":
                    return !string.IsNullOrWhiteSpace(cell);
                case "大于":
                    double left;
                    double right;
                    // A row fails both greater-than and less-than when either its cell or the rule
                    // value does not parse as a number.
                    return double.TryParse(cell, out left) && double.TryParse(expected, out right) && left > right;
                case "小于":
                    double smallerLeft;
                    double smallerRight;
                    return double.TryParse(cell, out smallerLeft) && double.TryParse(expected, out smallerRight) && smallerLeft < smallerRight;
                case "区间":
                    List<string> range = SplitListValues(expected);
                    // With fewer than two entries, the range rule lets every row through.
                    if (range.Count <= 1) return true;
                    double numericValue;
                    double min;
                    double max;
                    // The range is inclusive on both ends and uses only the first two entries. For
                    // example, "10 20" keeps 10, 15 and 20 but not 21, and any entries after the
                    // second are ignored.
                    return double.TryParse(cell, out numericValue) && double.TryParse(range[0], out min) && double.TryParse(range[1], out max) && numericValue >= min && numericValue <= max;
                default:
                    return true;
            }
        }

        private void RefreshFields()
        {
            // Clearing and refilling the selectors resets their selection. Setting index 0
            // afterwards raises SelectedIndexChanged on the summary selectors, which reruns the
            // summary for the new columns.
            fieldCombo.Items.Clear();
            summaryGroupCombo.Items.Clear();
            summaryMetricCombo.Items.Clear();
            foreach (DataColumn column in sourceTable.Columns)
            {
                fieldCombo.Items.Add(column.ColumnName);
                summaryGroupCombo.Items.Add(column.ColumnName);
                summaryMetricCombo.Items.Add(column.ColumnName);
            }
            if (fieldCombo.Items.Count > 0) fieldCombo.SelectedIndex = 0;
            if (summaryGroupCombo.Items.Count > 0) summaryGroupCombo.SelectedIndex = 0;
            if (summaryMetricCombo.Items.Count > 0) summaryMetricCombo.SelectedIndex = 0;
            RefreshFieldList();
        }

        private void RefreshFieldList()
        {
            // The keyword is trimmed. An empty box lists every column; otherwise a name is kept
            // when it contains the keyword, ignoring case.
            string keyword = fieldSearchBox.Text.Trim();
            fieldList.Items.Clear();
            foreach (DataColumn column in sourceTable.Columns)
            {
                if (keyword.Length == 0 || column.ColumnName.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    fieldList.Items.Add(column.ColumnName);
                }
            }
        }

        private void RefreshFilterTags()
        {
            // Tags are rebuilt from scratch each time, one per rule, in the order the rules were
            // added.
            filterPanel.Controls.Clear();
            foreach (FilterRule filter in filters)
            {
                Button tag = new Button { AutoSize = true, Text = filter.Field + " " + filter.Operator + " " + Shorten(filter.Value), BackColor = Color.FromArgb(232, 247, 244), ForeColor = Color.FromArgb(15, 118, 110), FlatStyle = FlatStyle.Flat, Font = new Font(Font.FontFamily, 9F, FontStyle.Bold), Margin = new Padding(0, 4, 8, 4) };
                tag.FlatAppearance.BorderColor = Color.FromArgb(191, 231, 222);
                // The closure holds this exact rule object. Because FilterRule compares by
                // reference, two rules with the same text are removed one click at a time.
                tag.Click += (s, e) => { filters.Remove(filter); ApplyFilters(); };
                filterPanel.Controls.Add(tag);
            }
        }

        private void RefreshSummary()
        {
            summaryList.Items.Clear();
            // The summary runs only when the switch is on, data is loaded and a group column is
            // chosen. Otherwise the selectors are greyed out and the list stays empty.
            bool enabled = summaryCheckBox.Checked && currentTable.Columns.Count > 0 && summaryGroupCombo.SelectedItem != null;
            summaryGroupCombo.Enabled = enabled;
            summaryMethodCombo.Enabled = enabled;
            summaryMetricCombo.Enabled = enabled;
            summaryList.Enabled = enabled;
            if (!enabled) return;
            string groupField = summaryGroupCombo.SelectedItem.ToString();
            // When nothing is selected, the metric falls back to the group column and the method
            // falls back to plain counting.
            string metricField = summaryMetricCombo.SelectedItem == null ? groupField : summaryMetricCombo.SelectedItem.ToString();
            string method = summaryMethodCombo.SelectedItem == null ? "计数" : summaryMethodCombo.SelectedItem.ToString();
            var groups = currentTable.Rows.Cast<DataRow>().GroupBy(row =>
            {
                string key = Convert.ToString(row[groupField], CultureInfo.InvariantCulture);
                // All blank group values are pooled into one "(空值)" bucket.
                return string.IsNullOrWhiteSpace(key) ? "(空值)" : key;
            });
            // Groups are sorted by their computed value, largest first, and only the top 100 are
            // listed.
            foreach (var item in groups.Select(g => new KeyValuePair<string, double>(g.Key, CalculateSummary(g, metricField, method))).OrderByDescending(x => x.Value).Take(100))
            {
                var listItem = new ListViewItem(item.Key);
                // "0.##" rounds to at most two decimals and drops trailing zeros, so 3.456 shows
                // as 3.46 and 4.0 as 4.
                listItem.SubItems.Add(item.Value.ToString("0.##", CultureInfo.InvariantCulture));
                summaryList.Items.Add(listItem);
            }
        }

        private double CalculateSummary(IEnumerable<DataRow> rows, string field, string method)
        {
            // Cells become invariant-culture strings, with DBNull becoming an empty string.
            List<string> values = rows.Select(row => Convert.ToString(row[field], CultureInfo.InvariantCulture) ?? string.Empty).ToList();
            // The count includes rows whose value is blank.
            if (method == "计数") return values.Count;
            // The distinct count ignores case and counts the empty string as one value.
            if (method == "去重计数") return values.Distinct(StringComparer.OrdinalIgnoreCase).Count();
            // Cells that do not parse as numbers are dropped. For example, the cells 3, x and 5
            // give a sum of 8 and an average of 4.
            List<double> numbers = values.Select(v => { double n; return double.TryParse(v, out n) ? (double?)n : null; }).Where(n => n.HasValue).Select(n => n.Value).ToList();
            // A group with no numeric cells reports 0 for every numeric method.
            if (numbers.Count == 0) return 0;
            if (method == "求和") return numbers.Sum();
            if (method == "平均") return numbers.Average();
            if (method == "最大") return numbers.Max();
            if (method == "最小") return numbers.Min();
            // Any other method name falls back to the row count.
            return values.Count;
        }

        private void RefreshState()
        {
            // Binds the empty initial table so the grid starts with no columns.
            grid.DataSource = currentTable;
            exportButton.Enabled = false;
            emptyPanel.Visible = true;
            statusLabel.Text = "请导入 CSV 或 XLSX 文件。";
        }

        private static List<string> SplitListValues(string value)
        {
            // Splits on line breaks, ASCII and full-width commas and semicolons, tabs and spaces,
            // so a single entry cannot itself contain a space.
            return (value ?? string.Empty).Split(new[] { '\r', '\n', ',', '，', ';', '；', '\t', ' ' }, StringSplitOptions.RemoveEmptyEntries).Select(v => v.Trim()).Where(v => v.Length > 0).ToList();
        }

        private static string Shorten(string value)
        {
            value = (value ?? string.Empty).Replace("\r", " ").Replace("\n", " ");
            // Keeps filter tags short: a value longer than 24 characters is cut to its first 24
            // followed by "...".
            return value.Length > 24 ? value.Substring(0, 24) + "..." : value;
        }

        private static Panel CreateCardPanel()
        {
            return new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Margin = new Padding(8), BorderStyle = BorderStyle.FixedSingle };
        }

        private static Label CreateSectionTitle(string text)
        {
            return new Label { Text = text, Font = new Font("Microsoft YaHei UI", 10F, FontStyle.Bold), ForeColor = Color.FromArgb(23, 32, 51), Height = 34, Dock = DockStyle.Top };
        }

        private static Label CreateLabel(string text)
        {
            return new Label { Text = text, ForeColor = Color.FromArgb(90, 104, 122), Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold), Height = 26, Dock = DockStyle.Top };
        }

        private static Control CreateSpacer(int height)
        {
            return new Panel { Height = height, Dock = DockStyle.Top };
        }

        private static void StyleButton(Button button, Color backColor, Color foreColor)
        {
            button.FlatStyle = FlatStyle.Flat;
            button.FlatAppearance.BorderSize = 0;
            button.BackColor = backColor;
            button.ForeColor = foreColor;
            button.Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Bold);
            button.Cursor = Cursors.Hand;
        }

        private static void StyleInput(ComboBox comboBox)
        {
            // DropDownList stops free typing, so SelectedItem is either one of the loaded items or
            // null.
            comboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            comboBox.BackColor = Color.FromArgb(247, 250, 252);
            comboBox.ForeColor = Color.FromArgb(34, 48, 71);
            comboBox.Height = 30;
        }

        private static void StyleTextBox(TextBox textBox)
        {
            textBox.BorderStyle = BorderStyle.FixedSingle;
            textBox.BackColor = Color.FromArgb(247, 250, 252);
            textBox.ForeColor = Color.FromArgb(34, 48, 71);
        }

        /// <summary>
        /// Holds one rule. Field has to name a column of sourceTable when IsMatch reads it, and
        /// Operator is compared against the strings bound in BindOperators.
        /// </summary>
        private class FilterRule
        {
            public string Field { get; set; }
            public string Operator { get; set; }
            public string Value { get; set; }
        }
    }
}
