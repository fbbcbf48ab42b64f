/*
 * Drives a live main window through the Ui harness to check the legend toggle, the crosshair, the
 * point tooltip, the settings dialog, image saving and the panel layout. Each test owns one Ui
 * inside a using block, and most start from Plotted, so there is already one series and a legend.
 * Private fields and methods are reached by name through Get, Call and Invoke, so renaming one of
 * them breaks these tests. Mouse input is simulated by invoking the protected OnMouse handlers
 * directly. Modal dialogs are filled in by an OnDialog handler, which clears itself first so that
 * it runs only once.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using Xunit;

namespace MysqlChart.Tests
{
    // Jobs 9-14: legend, crosshair, point tip, chart settings, saving the image, layout.
    public class ChartTests
    {
        /// <summary>
        /// Builds left-button, single-click arguments. The float coordinates are truncated to int,
        /// so a plot edge at 61.7 becomes 61.
        /// </summary>
        private static MouseEventArgs Mouse(float x, float y) { return new MouseEventArgs(MouseButtons.Left, 1, (int)x, (int)y, 0); }

        /// <summary>
        /// Returns a Ui already plotted with DataValue against Time from mixer_runtime. The caller
        /// disposes it.
        /// </summary>
        private static Ui Plotted()
        {
            Ui ui = new Ui();
            ui.Plot("mixer_runtime", "Time", "DataValue");
            return ui;
        }

        [Fact]
        public void Legend_ToggleHidesAndShowsTheBar()
        {
            using (Ui ui = Plotted())
            {
                Panel bar = ui.Get<Panel>("legendBar");
                ui.Click("btnLegend");
                Assert.False(bar.Visible);
                // The button text names the next action, so after hiding it offers to show the
                // legend again.
                Assert.Equal("显示图例", ui.Get<Button>("btnLegend").Text);
                // Re-plotting must keep the hidden state, so the legend choice outlives a new
                // plot.
                ui.Plot("mixer_runtime", "Time", "Speed");
                Assert.False(bar.Visible);
                ui.Click("btnLegend");
                Assert.True(bar.Visible);
                Assert.Equal("隐藏图例", ui.Get<Button>("btnLegend").Text);
            }
        }

        [Fact]
        public void Crosshair_FollowsTheMouseInsideThePlotAreaAndCanBeTurnedOff()
        {
            using (Ui ui = Plotted())
            {
                Chart chart = ui.Get<Chart>("chart");
                // GetPlotAreaRect gives the plot area in pixels. The size check on the next line
                // guards the pixel probes below against a collapsed layout.
                RectangleF plot = (RectangleF)ui.Call("GetPlotAreaRect", chart.ChartAreas["main"]);
                Assert.True(plot.Width > 100 && plot.Height > 100 && plot.Left > 0);
                // The centre is rounded down to whole pixels because crossPos is compared exactly
                // with the integer mouse position that Mouse produces.
                PointF mid = new PointF((int)(plot.Left + plot.Width / 2), (int)(plot.Top + plot.Height / 2));
                // Renders the chart to a temporary PNG and counts the dark pixels (red below 200)
                // in the column at mid.X over 40 rows starting 2 below the plot top. A vertical
                // crosshair line there gives more than 10, and no line gives 0.
                Func<int> crossPixels = () =>
                {
                    string png = Path.GetTempFileName();
                    chart.SaveImage(png, ChartImageFormat.Png);
                    using (Bitmap b = new Bitmap(png))
                        return Enumerable.Range((int)plot.Top + 2, 40).Count(y => b.GetPixel((int)mid.X, y).R < 200);
                };
                Ui.Invoke(chart, "OnMouseMove", Mouse(mid.X, mid.Y));
                Assert.Equal(mid, ui.Get<PointF>("crossPos"));
                Assert.True(crossPixels() > 10);
                // Moving 5 pixels left of the plot area must hide the crosshair, and the test
                // expects X to be -1 as the hidden marker.
                Ui.Invoke(chart, "OnMouseMove", Mouse(plot.Left - 5, mid.Y));
                Assert.Equal(-1, ui.Get<PointF>("crossPos").X);

                // The crosshair is put back inside before it is turned off, so the zero count
                // proves that the toggle erases a crosshair already drawn.
                Ui.Invoke(chart, "OnMouseMove", Mouse(mid.X, mid.Y));
                ui.Click("btnCross");
                Assert.Equal("显示十字线", ui.Get<Button>("btnCross").Text);
                Assert.Equal(0, crossPixels());
                // While it is off, a further move must not draw it again.
                Ui.Invoke(chart, "OnMouseMove", Mouse(mid.X, mid.Y));
                Assert.Equal(0, crossPixels());
                ui.Click("btnCross");
                // After it is turned back on, a move is needed before the line reappears.
                Ui.Invoke(chart, "OnMouseMove", Mouse(mid.X, mid.Y));
                Assert.True(crossPixels() > 10);
            }
        }

        [Fact]
        public void PointTip_ShowsCurveXYAndIndexAndClosesOnAClickElsewhere()
        {
            using (Ui ui = Plotted())
            {
                Chart chart = ui.Get<Chart>("chart");
                RectangleF plot = (RectangleF)ui.Call("GetPlotAreaRect", chart.ChartAreas["main"]);
                // The first point sits on the plot's left edge.
                int x = (int)Math.Round(plot.Left);
                // Scans down the left-edge column for the first pixel that HitTest reports as a
                // DataPoint. First throws if there is none, so the test fails here when no point
                // lies on that edge.
                int y = Enumerable.Range((int)plot.Top, (int)plot.Height).First(v => chart.HitTest(x, v).ChartElementType == ChartElementType.DataPoint);
                Ui.Invoke(chart, "OnMouseClick", Mouse(x, y));
                Form tip = ui.Get<Form>("floatTip");
                Assert.NotNull(tip);
                // The tip's first child holds label and value pairs in order: curve name, X as
                // formatted time, Y, and the point index 0.
                Assert.Equal(new[] { "曲线:", "DataValue", "X:", "2026-03-01 08:00:00", "Y:", "20", "序号:", "0" },
                    tip.Controls[0].Controls.Cast<Control>().Select(c => c.Text));
                // A click just inside the top-left corner, away from the curve, must close the
                // tip. The floatTip field is set to null, and the old form reference is checked to
                // confirm it is hidden.
                Ui.Invoke(chart, "OnMouseClick", Mouse(plot.Left + 2, plot.Top + 2));
                Assert.Null(ui.Get<Form>("floatTip"));
                Assert.False(tip.Visible);
            }
        }

        [Fact]
        public void Settings_ApplyWritesTheChartAndLegendAndCancelLeavesThem()
        {
            using (Ui ui = Plotted())
            {
                Chart chart = ui.Get<Chart>("chart");
                ChartArea area = chart.ChartAreas["main"];
                // Fills the settings dialog once it is open. The title has surrounding spaces, the
                // minor divisor is the invalid text x, and both minor grid and logarithmic Y are
                // switched on.
                ui.OnDialog = f =>
                {
                    // Cleared first, because the harness timer calls OnDialog on every tick while
                    // any modal form is open.
                    ui.OnDialog = null;
                    ((TextBox)Ui.Field(f, "txtTitle")).Text = " 搅拌机 ";
                    ((TextBox)Ui.Field(f, "txtYMin")).Text = "10";
                    ((TextBox)Ui.Field(f, "txtXGrid")).Text = "0.02";
                    ((TextBox)Ui.Field(f, "txtMinorDiv")).Text = "x";
                    ((CheckBox)Ui.Field(f, "chkMinor")).Checked = true;
                    ((CheckBox)Ui.Field(f, "chkYLog")).Checked = true;
                    DataGridViewRow row = ((DataGridView)Ui.Field(f, "dgvSeries")).Rows[0];
                    // Cells 1 to 4 are colour, width, dash style and marker style, given by their
                    // display names.
                    row.Cells[1].Value = "Red"; row.Cells[2].Value = "4"; row.Cells[3].Value = "点划线"; row.Cells[4].Value = "菱形";
                    f.Controls.OfType<Button>().Single(b => b.Text == "应用").PerformClick();
                };
                ui.Click("btnSettings");
                Series s = chart.Series[0];
                // The marker colour must follow the line colour.
                Assert.Equal(new object[] { Color.Red, 4, ChartDashStyle.DashDot, MarkerStyle.Diamond, Color.Red },
                    new object[] { s.Color, s.BorderWidth, s.BorderDashStyle, s.MarkerStyle, s.MarkerColor });
                // The legend swatch for the first series is recoloured as well.
                Assert.Equal(Color.Red, ui.Get<FlowLayoutPanel>("legendFlow").Controls[0].Controls[0].BackColor);
                // The title is stored trimmed.
                Assert.Equal("搅拌机", ui.Get<Label>("lblChartTitle").Text);
                // Maximum NaN means the maximum is left unset. With divisor x, the X minor
                // interval is expected to be 0.01, half of the 0.02 major interval. The Y minor
                // interval stays 0. double.Equals treats NaN as equal to NaN, so this comparison
                // works.
                Assert.Equal(new[] { 10, double.NaN, 0.02, 0.01, 0 },
                    new[] { area.AxisY.Minimum, area.AxisY.Maximum, area.AxisX.MajorGrid.Interval, area.AxisX.MinorGrid.Interval, area.AxisY.MinorGrid.Interval });
                Assert.True(area.AxisY.IsLogarithmic && area.AxisY.MinorGrid.Enabled && !area.AxisX.IsLogarithmic);

                // Edits the title and colour, then presses cancel. The checks below require that
                // nothing was written back.
                ui.OnDialog = f =>
                {
                    ui.OnDialog = null;
                    ((TextBox)Ui.Field(f, "txtTitle")).Text = "other";
                    ((DataGridView)Ui.Field(f, "dgvSeries")).Rows[0].Cells[1].Value = "Blue";
                    f.Controls.OfType<Button>().Single(b => b.Text == "取消").PerformClick();
                };
                ui.Click("btnSettings");
                Assert.Equal(Color.Red, s.Color);
                Assert.Equal("搅拌机", ui.Get<Label>("lblChartTitle").Text);

                // A colour that is not in the colour list is left empty in the grid and kept on apply.
                s.Color = Color.FromArgb(10, 20, 30);
                // The sentinel shows that the handler really ran and read null, rather than never
                // running.
                object cell = "unset";
                ui.OnDialog = f =>
                {
                    ui.OnDialog = null;
                    cell = ((DataGridView)Ui.Field(f, "dgvSeries")).Rows[0].Cells[1].Value;
                    f.Controls.OfType<Button>().Single(b => b.Text == "应用").PerformClick();
                };
                ui.Click("btnSettings");
                Assert.Null(cell);
                Assert.Equal(Color.FromArgb(10, 20, 30), s.Color);
            }
        }

        [Fact]
        public void SaveImage_WritesTheChosenFormatOrAsksForACurveFirst()
        {
            using (Ui ui = new Ui())
            {
                // Saving before any plot only shows a hint box.
                ui.Click("btnSave");
                Assert.Equal("提示|请先绘制曲线", ui.Boxes.Single());
                ui.Plot("mixer_runtime", "Time", "DataValue");
                string dir = Path.Combine(Path.GetTempPath(), "mysqlchart-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(dir);
                // Index 1 and 2 of the format box select JPEG and BMP. Each file is checked by its
                // decoded format, not its extension.
                foreach (var kind in new[] { new { Index = 1, File = "c.jpg", Format = ImageFormat.Jpeg }, new { Index = 2, File = "c.bmp", Format = ImageFormat.Bmp } })
                {
                    ui.OnDialog = f =>
                    {
                        ui.OnDialog = null;
                        // The exact-type filter leaves out ComboBox subclasses. The format box and
                        // the file name box are then told apart by their default text.
                        ComboBox[] boxes = f.Controls.OfType<ComboBox>().Where(c => c.GetType() == typeof(ComboBox)).ToArray();
                        boxes.Single(c => c.Text.StartsWith("PNG")).SelectedIndex = kind.Index;
                        boxes.Single(c => c.Text.StartsWith("chart")).Text = Path.Combine(dir, kind.File);
                        f.Controls.OfType<Button>().Single(b => b.Text == "Save").PerformClick();
                    };
                    ui.Click("btnSave");
                    using (Image img = Image.FromFile(Path.Combine(dir, kind.File)))
                        Assert.Equal(kind.Format.Guid, img.RawFormat.Guid);
                }
                // Only the last box is checked, which names the BMP path.
                Assert.Equal("完成|图片已保存到:\n" + Path.Combine(dir, "c.bmp"), ui.Boxes.Last());
            }
        }

        [Fact]
        public void Layout_CollapseExpandPinAndSplitterLimits()
        {
            using (Ui ui = new Ui())
            {
                // splitterRef is the panel that receives the drag.
                Panel left = ui.Get<Panel>("left"), right = ui.Get<Panel>("right"), splitter = ui.Get<Panel>("splitterRef");
                ui.Click("btnCollapse");
                Assert.False(left.Visible);
                Assert.True(ui.Get<Button>("btnExpand").Visible);
                // When collapsed, the right panel starts at 0.
                Assert.Equal(0, right.Left);
                ui.Click("btnExpand");
                Assert.True(left.Visible);
                // Expanded, the right panel sits 5 pixels after the left one, the width of the
                // splitter gap.
                Assert.Equal(left.Width + 5, right.Left);

                // Simulates a press at x 2, a move by dx and a release on the splitter.
                Action<int> drag = dx =>
                {
                    Ui.Invoke(splitter, "OnMouseDown", Mouse(2, 10));
                    Ui.Invoke(splitter, "OnMouseMove", Mouse(2 + dx, 10));
                    Ui.Invoke(splitter, "OnMouseUp", Mouse(2 + dx, 10));
                };
                // A drag of +100 giving 480 means the starting width was 380, and the right panel
                // follows at 480 + 5 = 485.
                drag(100);
                Assert.Equal(480, left.Width);
                Assert.Equal(485, right.Left);
                // A very large drag stops at 800, the upper limit.
                drag(1000);
                Assert.Equal(800, left.Width);
                // A very large negative drag stops at 380, the lower limit.
                drag(-1000);
                Assert.Equal(380, left.Width);
                // Once pinned, the Tag holds the pinned text and dragging no longer changes the
                // width.
                ui.Click("btnPin");
                Assert.Equal("已钉住", ui.Get<Button>("btnPin").Tag);
                drag(100);
                Assert.Equal(380, left.Width);
            }
        }
    }
}
