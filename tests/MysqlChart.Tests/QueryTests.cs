/*
 * Covers filter rules, order and limit settings, plotting and X-axis type detection. Some tests
 * run end to end against the sample tables and compare the plotted X values. Others call private
 * builders by name (CollectFilterItems, BuildWhere, BuildOrderLimit, AnalyzeXAxis) and check the
 * SQL text, the parameters or the analysis flags. The X-type combo and the limit boxes are set
 * before plotting, because Plot only picks the table and columns.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using MySqlConnector;
using Xunit;

namespace MysqlChart.Tests
{
    // Jobs 5-7: filter rules, order and limits, plotting; and the X axis rules they rest on.
    public class QueryTests
    {
        /// <summary>
        /// Adds a filter row with the button and fills its column, operator, value and logic cells.
        /// The logic cell joins this row to the next kept row.
        /// </summary>
        private static void Rule(Ui ui, string col, string op, string value, string logic)
        {
            ui.Click("btnAddRule");
            DataGridView grid = ui.Get<DataGridView>("dgvFilter");
            DataGridViewRow row = grid.Rows[grid.Rows.Count - 1];
            row.Cells[0].Value = col; row.Cells[1].Value = op; row.Cells[2].Value = value; row.Cells[3].Value = logic;
        }

        /// <summary>
        /// Returns the X values of one series in plotted order.
        /// </summary>
        private static double[] Xs(Chart chart, int series)
        {
            return chart.Series[series].Points.Select(p => p.XValue).ToArray();
        }

        [Fact]
        public void Filter_RowsJoinedByThePreviousRowsLogicSelectOnlyMatchingRows()
        {
            using (Ui ui = new Ui())
            {
                // SQL binds AND before OR, so this reads as (Speed >= 1100 AND Operator IS NOT
                // NULL) OR Id BETWEEN 1 AND 2. The empty LIKE row is skipped.
                Rule(ui, "Speed", ">=", "1100", "AND");
                Rule(ui, "Operator", "IS NOT NULL", "", "OR");
                Rule(ui, "Id", "BETWEEN", "1, 2", "AND");
                Rule(ui, "Operator", "LIKE", "", "OR");
                ui.Plot("mixer_runtime", "Id", "DataValue");
                // Speed >= 1100 in 20 rows, 4 of them without an operator; then Ids 1 and 2.
                double[] ids = Xs(ui.Get<Chart>("chart"), 0);
                // 20 fast rows minus 4 without an operator gives 16, plus Ids 1 and 2 gives 18.
                Assert.Equal(18, ids.Length);
                Assert.Equal(new double[] { 1, 2, 3, 7, 8, 12, 15, 16 }, ids.Take(8));

                // Each delete removes one row, so 4 rows drop to 2. Clear then empties the grid.
                ui.Click("btnDelRule");
                ui.Click("btnDelRule");
                Assert.Equal(2, ui.Get<DataGridView>("dgvFilter").Rows.Count);
                ui.Click("btnClear");
                Assert.Equal(0, ui.Get<DataGridView>("dgvFilter").Rows.Count);
            }
        }

        [Fact]
        public void Filter_EachKindOfOperatorWritesItsSqlAndSkipsIncompleteRows()
        {
            using (Ui ui = new Ui())
            {
                // Value text is trimmed. IS NULL ignores its value and takes no parameter. BETWEEN
                // needs exactly two comma-separated values. Rows with a missing value are skipped.
                string[][] rules =
                {
                    new[] { "Id", "<=", " 5 ", "OR" },
                    new[] { "Operator", "LIKE", "W%", "" },
                    new[] { "Operator", "IS NULL", "ignored", "AND" },
                    new[] { "Speed", "BETWEEN", "1000,1050", "AND" },
                    new[] { "Speed", "BETWEEN", "1000", "AND" },
                    new[] { "Speed", "BETWEEN", "1,2,3", "AND" },
                    new[] { "Id", "=", "", "AND" },
                    new[] { "Id", "IS NOT NULL", "", "OR" },
                };
                foreach (string[] r in rules) Rule(ui, r[0], r[1], r[2], r[3]);
                IList items = (IList)ui.Call("CollectFilterItems");
                Func<object, string> cond = fi => (string)Ui.Field(fi, "Cond");
                // Rows 4 to 6 are dropped. Parameter names use the grid row index, so the names
                // jump from f3 to nothing and the last kept row takes no parameter.
                Assert.Equal(new[] { "`Id` <= @f0_0", "`Operator` LIKE @f1_0", "`Operator` IS NULL",
                    "`Speed` BETWEEN @f3_0 AND @f3_1", "`Id` IS NOT NULL" }, items.Cast<object>().Select(cond));
                Assert.Equal(new[] { "@f0_0=5", "@f1_0=W%", "@f3_0=1000", "@f3_1=1050" }, items.Cast<object>()
                    .SelectMany(fi => (List<MySqlParameter>)Ui.Field(fi, "Args")).Select(p => p.ParameterName + "=" + p.Value));
                // Row 1's empty logic becomes AND, row 3's AND joins it directly to row 7, and the
                // last row's OR is unused.
                Assert.Equal(" WHERE `Id` <= @f0_0 OR `Operator` LIKE @f1_0 AND `Operator` IS NULL AND `Speed` BETWEEN @f3_0 AND @f3_1 AND `Id` IS NOT NULL",
                    ui.Call("BuildWhere", items));
            }
        }

        [Fact]
        public void Filter_RuleBeforeAnyTableIsRefused()
        {
            // With no database there is no table, so adding a rule only shows the hint.
            using (Ui ui = new Ui(Db.Config(database: "")))
            {
                ui.Click("btnAddRule");
                Assert.Equal("提示|请先连接并选择存储表", ui.Boxes.Single());
                Assert.Equal(0, ui.Get<DataGridView>("dgvFilter").Rows.Count);
            }
        }

        [Fact]
        public void OrderAndLimits_WriteTheirClauses()
        {
            using (Ui ui = new Ui())
            {
                ComboBox order = ui.Get<ComboBox>("cmbOrder");
                // Sets the three limit boxes and builds the clause for a column name containing a
                // backtick, which must come out doubled inside the quotes.
                Func<string, string, string, string> sql = (limit, offset, tail) =>
                {
                    ui.Get<TextBox>("txtLimit").Text = limit;
                    ui.Get<TextBox>("txtOffset").Text = offset;
                    ui.Get<TextBox>("txtTailOffset").Text = tail;
                    return (string)ui.Call("BuildOrderLimit", "Ti`me");
                };
                // An offset of 0 adds no OFFSET.
                Assert.Equal(" ORDER BY `Ti``me` ASC LIMIT 2000", sql("2000", "0", "0"));
                // The invalid tail text x counts as no tail.
                Assert.Equal(" ORDER BY `Ti``me` ASC LIMIT 5 OFFSET 3", sql("5", "3", "x"));
                // An empty limit drops LIMIT and OFFSET together.
                Assert.Equal(" ORDER BY `Ti``me` ASC", sql("", "3", "0"));
                // A tail above 0 flips ASC to DESC and uses the tail as the offset, ignoring the
                // offset of 3.
                Assert.Equal(" ORDER BY `Ti``me` DESC LIMIT 5 OFFSET 10", sql("5", "3", "10"));
                // A limit of 0 also means no LIMIT.
                Assert.Equal(" ORDER BY `Ti``me` DESC", sql("0", "3", "10"));
                order.SelectedIndex = 1;
                // Index 1 is DESC, and the normal offset is used.
                Assert.Equal(" ORDER BY `Ti``me` DESC LIMIT 5 OFFSET 3", sql("5", "3", "0"));
            }
        }

        [Fact]
        public void OrderAndLimits_PlotTheNewestOrAStartPointBackInAscendingOrder()
        {
            using (Ui ui = new Ui())
            {
                // Newest first, skipping 1 and taking 5, selects Ids 39 down to 35, which are
                // plotted ascending as 35 to 39.
                ui.Get<ComboBox>("cmbOrder").SelectedIndex = 1;
                ui.Get<TextBox>("txtLimit").Text = "5";
                ui.Get<TextBox>("txtOffset").Text = "1";
                ui.Plot("mixer_runtime", "Id", "DataValue");
                Assert.Equal(new double[] { 35, 36, 37, 38, 39 }, Xs(ui.Get<Chart>("chart"), 0));

                ui.Get<ComboBox>("cmbOrder").SelectedIndex = 0;
                // A tail of 10 queries DESC with OFFSET 10 and LIMIT 5, so Ids 30 to 26, plotted
                // ascending as 26 to 30.
                ui.Get<TextBox>("txtTailOffset").Text = "10";
                ui.Plot("mixer_runtime", "Id", "DataValue");
                Assert.Equal(new double[] { 26, 27, 28, 29, 30 }, Xs(ui.Get<Chart>("chart"), 0));
            }
        }

        [Fact]
        public void Plot_DrawsOneLinePerYColumnWithTitlesStatusAndLegend()
        {
            using (Ui ui = new Ui())
            {
                ui.Plot("mixer_runtime", "Time", "DataValue", "Speed");
                Chart chart = ui.Get<Chart>("chart");
                Assert.Equal(new[] { "DataValue", "Speed" }, chart.Series.Select(s => s.Name));
                Assert.Equal(40, chart.Series[1].Points.Count);
                // Time X values are stored as OLE Automation dates.
                Assert.Equal(new DateTime(2026, 3, 1, 8, 0, 0).ToOADate(), chart.Series[0].Points[0].XValue);
                Assert.Equal(new[] { 20.0, 1000.0 }, chart.Series.Select(s => s.Points[0].YValues[0]));
                ChartArea area = chart.ChartAreas["main"];
                Assert.Equal(new[] { "Time", "数值", "yyyy-MM-dd HH:mm:ss" }, new[] { area.AxisX.Title, area.AxisY.Title, area.AxisX.LabelStyle.Format });
                Assert.Equal("mixer_runtime 曲线图", ui.Get<Label>("lblChartTitle").Text);
                // The chart begins directly below the title label.
                Assert.Equal(ui.Get<Label>("lblChartTitle").Bottom, chart.Top);
                Assert.Equal("绘制完成: 表 mixer_runtime, X 轴 Time, 曲线 2 条", ui.Status);
                Assert.True(ui.Get<Panel>("legendBar").Visible);
                Assert.Equal(2, ui.Get<FlowLayoutPanel>("legendFlow").Controls.Count);

                ui.Plot("quality_batch", "BatchTime", "Score");
                // BatchTime is plotted as a batch time axis, where each point carries its time
                // text as an AxisLabel.
                Assert.Equal("绘制完成: 表 quality_batch, X 轴 BatchTime (批次时间轴)", ui.Status);
                Assert.Equal(new[] { "2026/03/01 09:00:00", "2026/03/07 09:03:00" },
                    new[] { chart.Series[0].Points[0].AxisLabel, chart.Series[0].Points[11].AxisLabel });
                // A text X column labels each point with its value, at a -45 degree angle.
                ui.Plot("quality_batch", "Grade", "Score");
                Assert.Equal(new[] { "A", "C" }, new[] { chart.Series[0].Points[0].AxisLabel, chart.Series[0].Points[11].AxisLabel });
                Assert.Equal(-45, chart.ChartAreas["main"].AxisX.LabelStyle.Angle);
                Assert.Empty(ui.Boxes);
            }
        }

        [Fact]
        public void Plot_EmptyResultOrMissingChoicesSayWhy()
        {
            using (Ui ui = new Ui())
            {
                // The first plot fills the chart, so the empty result below has to clear it.
                ui.Plot("mixer_runtime", "Id", "DataValue");
                Rule(ui, "Id", ">", "1000", "AND");
                ui.Plot("mixer_runtime", "Id", "DataValue");
                Assert.Equal("没有符合条件的数据", ui.Status);
                Assert.Empty(ui.Get<Chart>("chart").Series);
                Assert.False(ui.Get<Panel>("legendBar").Visible);

                // Plotting with no Y column shows the first hint. Clearing X then gives the second
                // hint. Pump waits for both because PerformClick alone does not wait.
                ui.Plot("mixer_runtime", "Id");
                ui.Get<ComboBox>("cmbX").SelectedIndex = -1;
                ui.Get<Button>("btnPlot").PerformClick();
                ui.Pump(() => ui.Boxes.Count == 2);
                Assert.Equal(new[] { "提示|请至少选择一条 Y 轴曲线列", "提示|请先选择存储表和横坐标" }, ui.Boxes);

                // A failed connection is reported from the UI thread, which cross-thread checks allow.
                ui.Boxes.Clear();
                ui.Get<TextBox>("txtPassword").Text = "wrong";
                // With the checks on, touching a control from a worker thread throws. The finally
                // block turns them off again so other tests are unaffected.
                Control.CheckForIllegalCrossThreadCalls = true;
                try { ui.Plot("mixer_runtime", "Id", "DataValue"); }
                finally { Control.CheckForIllegalCrossThreadCalls = false; }
                Assert.StartsWith("连接失败|无法连接数据库:", ui.Boxes[0]);
                Assert.StartsWith("连接失败: ", ui.Status);
            }
        }

        /// <summary>
        /// Sets the X-type combo index, then passes each X value as a row pairing that X with a Y
        /// value of 1.0.
        /// </summary>
        private static object Analyze(Ui ui, int xType, params object[] xs)
        {
            ui.Get<ComboBox>("cmbXType").SelectedIndex = xType;
            return ui.Call("AnalyzeXAxis", xs.Select(x => new object[] { x, 1.0 }).ToList());
        }

        /// <summary>
        /// Reads the four flags into a label such as "time sparse clock". IsTime wins over Numeric.
        /// </summary>
        private static string Kind(object info)
        {
            Func<string, bool> f = n => (bool)Ui.Field(info, n);
            return (f("IsTime") ? "time" : f("Numeric") ? "number" : "text") + (f("Sparse") ? " sparse" : "") + (f("HasTime") ? " clock" : "");
        }

        [Fact]
        public void XAxis_IsTimeNumberOrTextByTheValuesOrTheChosenType()
        {
            using (Ui ui = new Ui())
            {
                DateTime day = new DateTime(2026, 3, 1);
                // DBNull is skipped. Midnight-only values give no clock flag.
                Assert.Equal("time", Kind(Analyze(ui, 0, day, DBNull.Value, day.AddDays(1))));
                Assert.Equal("time clock", Kind(Analyze(ui, 0, day, day.AddMinutes(1))));
                // Covers fractional seconds, slashes with one-digit parts, a two-digit year,
                // compact yyMMdd and compact digits with the time included.
                string[] times = { "2026-03-01 08:00:00.250", "2026/3/1 8:0:1", "26-03-01 08:02", "260301", "20260301080300" };
                Assert.Equal("time clock", Kind(Analyze(ui, 0, times)));
                // With 8 of 10 values as dates the column is time, and with 7 of 10 it is text, so
                // the threshold lies between 70 and 80 percent.
                object[] eightOfTen = Enumerable.Range(0, 8).Select(i => (object)day.AddDays(i)).Concat(new object[] { "x", 5 }).ToArray();
                Assert.Equal("time", Kind(Analyze(ui, 0, eightOfTen)));
                object[] sevenOfTen = eightOfTen.Skip(1).Concat(new object[] { "y" }).ToArray();
                Assert.Equal("text", Kind(Analyze(ui, 0, sevenOfTen)));
                // Index 1 forces time, index 2 forces number, and index 3 forces text.
                Assert.Equal("time", Kind(Analyze(ui, 1, sevenOfTen)));
                Assert.Equal("number", Kind(Analyze(ui, 0, 1, 2.5m, "3e2")));
                Assert.Equal("text", Kind(Analyze(ui, 0, 1, "two")));
                Assert.Equal("number", Kind(Analyze(ui, 2, "a", "b")));
                Assert.Equal("text", Kind(Analyze(ui, 3, 1, 2)));
                // Month 13 is not a valid date, and with the digit string the column falls back to
                // text.
                Assert.Equal("text", Kind(Analyze(ui, 0, "2026-13-01", "12345")));
            }
        }

        [Fact]
        public void XAxis_SparseTimeNeedsGapsOver30MediansAndOverAnHour()
        {
            using (Ui ui = new Ui())
            {
                DateTime t = new DateTime(2026, 3, 1, 8, 0, 0);
                // Builds times starting from t by adding each gap in seconds in turn.
                Func<double[], string> kind = gaps =>
                {
                    List<object> xs = new List<object> { t };
                    foreach (double g in gaps) xs.Add(((DateTime)xs[xs.Count - 1]).AddSeconds(g));
                    return Kind(Analyze(ui, 0, xs.ToArray()));
                };
                // Median gap 60, and 7200 exceeds both 30 × 60 = 1800 and 3600, so the axis is
                // sparse.
                Assert.Equal("time sparse clock", kind(new double[] { 60, 60, 60, 60, 7200 }));
                // The same jump after only three short gaps is not sparse, so a minimum number of
                // gaps is required.
                Assert.Equal("time clock", kind(new double[] { 60, 60, 60, 7200 }));
                // 3000 exceeds 1800 but is under an hour.
                Assert.Equal("time clock", kind(new double[] { 60, 60, 60, 60, 3000 }));
                // Median 600 makes the limit 18000, above 7200.
                Assert.Equal("time clock", kind(new double[] { 600, 600, 600, 600, 7200 }));
                // Equal daily gaps never exceed 30 medians. The 8:00 time of day sets the clock
                // flag.
                Assert.Equal("time clock", kind(new double[] { 86400, 86400, 86400, 86400, 86400 }));
            }
        }
    }
}
