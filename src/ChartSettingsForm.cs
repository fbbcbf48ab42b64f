/*
 * Builds a modal dialog that copies the current state of a chart's "main" chart area, its series
 * and an external title label into editable controls on three tab pages, then writes the edited
 * values back when the apply button is clicked. The constructor creates every control and seeds it
 * from the chart, and RefreshSeriesGrid adds one grid row per series through the StyleToCn and
 * MarkerToCn mappings. ApplyAndClose parses the text boxes, pushes the values onto the axes, grids
 * and series, repaints the chart and closes with OK. Cancel closes the dialog without touching the
 * chart. The chart must contain a chart area named "main", because both the constructor and
 * ApplyAndClose look it up by that name.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;

namespace MysqlChart
{
    // 图表设置窗口：分常规 / 坐标轴 / 曲线样式 三个标签页
    internal class ChartSettingsForm : Form
    {
        /// <summary>
        /// The chart being edited: its "main" area and its Series collection are read in the
        /// constructor and written in ApplyAndClose.
        /// </summary>
        private Chart chart;
        /// <summary>
        /// The title lives in this label, not in the chart, so the title box reads and writes the
        /// label's Text.
        /// </summary>
        private Label lblTitleTarget;
        private MainForm owner;
        private TextBox txtTitle, txtXTitle, txtYTitle;
        /// <summary>
        /// Axis range and grid boxes hold raw text, and nothing is parsed until ApplyAndClose.
        /// </summary>
        private TextBox txtXMin, txtXMax, txtYMin, txtYMax;
        private TextBox txtXGrid, txtYGrid, txtMinorDiv;
        private CheckBox chkXLog, chkYLog, chkMinor, chkGridX, chkGridY;
        private DataGridView dgvSeries;

        public ChartSettingsForm(Chart ch, Label lblTitle, MainForm ownerForm)
        {
            chart = ch; lblTitleTarget = lblTitle; owner = ownerForm;
            Text = "图表设置";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            Font = new Font("Microsoft YaHei UI", 9F);
            ClientSize = new Size(560, 480);

            var tab = new TabControl(); tab.Location = new Point(10, 10); tab.Size = new Size(540, 410);
            Controls.Add(tab);
            var pGen = new TabPage("常规"); tab.TabPages.Add(pGen);
            var pAxis = new TabPage("坐标轴"); tab.TabPages.Add(pAxis);
            var pSer = new TabPage("曲线样式"); tab.TabPages.Add(pSer);

            // The same area object is looked up again in ApplyAndClose; every axis and grid field
            // below is seeded from it.
            ChartArea area = chart.ChartAreas["main"];

            // ---- 常规 ----
            AddRow(pGen, "标题:", 16, lblTitle.Text, out txtTitle);
            AddRow(pGen, "横轴名称:", 52, area.AxisX.Title, out txtXTitle);
            AddRow(pGen, "纵轴名称:", 88, area.AxisY.Title, out txtYTitle);
            AddLabelTo(pGen, "图例位置:", 16, 128);
            // 图例位置固定（紧贴标题下方），仅作说明
            Label lblLegPos = new Label(); lblLegPos.Text = "固定于标题下方 (不可调)"; lblLegPos.Location = new Point(110, 124); lblLegPos.AutoSize = true; lblLegPos.ForeColor = Color.FromArgb(140, 150, 160);
            pGen.Controls.Add(lblLegPos);
            AddLabelTo(pGen, "横轴网格:", 16, 164);
            chkGridX = new CheckBox(); chkGridX.Text = "显示"; chkGridX.Location = new Point(110, 160); chkGridX.Checked = area.AxisX.MajorGrid.Enabled; pGen.Controls.Add(chkGridX);
            AddLabelTo(pGen, "纵轴网格:", 16, 196);
            chkGridY = new CheckBox(); chkGridY.Text = "显示"; chkGridY.Location = new Point(110, 192); chkGridY.Checked = area.AxisY.MajorGrid.Enabled; pGen.Controls.Add(chkGridY);
            AddLabelTo(pGen, "横轴网格间距:", 16, 232);
            // A zero interval is shown as an empty box, and ApplyAndClose writes 0 back for an
            // empty or non-positive entry, so an unset interval survives the round trip.
            txtXGrid = AddSmallText(pGen, 110, 228, 220); txtXGrid.Text = area.AxisX.MajorGrid.Interval == 0 ? "" : area.AxisX.MajorGrid.Interval.ToString();
            AddLabelTo(pGen, "纵轴网格间距:", 16, 268);
            txtYGrid = AddSmallText(pGen, 110, 264, 220); txtYGrid.Text = area.AxisY.MajorGrid.Interval == 0 ? "" : area.AxisY.MajorGrid.Interval.ToString();
            AddLabelTo(pGen, "次网格细分数:", 16, 304);
            txtMinorDiv = AddSmallText(pGen, 110, 300, 220);
            // The subdivision count defaults to 4 and is derived only from the X axis, as major
            // interval divided by minor interval; for example 10 / 2.5 gives 4, which the "0.#"
            // format shows as "4", while 2.5 would show as "2.5".
            double divN = 4;
            if (area.AxisX.MinorGrid.Enabled && area.AxisX.MajorGrid.Interval > 0)
            {
                divN = area.AxisX.MajorGrid.Interval / area.AxisX.MinorGrid.Interval;
            }
            txtMinorDiv.Text = divN.ToString("0.#");
            // The checkbox starts from the X axis minor grid only, although ApplyAndClose switches
            // both axes together.
            chkMinor = new CheckBox(); chkMinor.Text = "加密网格线 (启用次网格线)"; chkMinor.Location = new Point(16, 334); chkMinor.AutoSize = true;
            chkMinor.Checked = area.AxisX.MinorGrid.Enabled; pGen.Controls.Add(chkMinor);

            // ---- 坐标轴 ----
            AddLabelTo(pAxis, "横轴最小值 (留空=自动):", 16, 24);
            // A NaN or infinite minimum means the axis is automatic, so the box stays empty; an
            // empty box is written back as NaN.
            txtXMin = AddSmallText(pAxis, 190, 20, 150); if (!double.IsNaN(area.AxisX.Minimum) && area.AxisX.Minimum != double.NegativeInfinity) txtXMin.Text = area.AxisX.Minimum.ToString();
            AddLabelTo(pAxis, "横轴最大值 (留空=自动):", 16, 60);
            txtXMax = AddSmallText(pAxis, 190, 56, 150); if (!double.IsNaN(area.AxisX.Maximum) && area.AxisX.Maximum != double.PositiveInfinity) txtXMax.Text = area.AxisX.Maximum.ToString();
            AddLabelTo(pAxis, "纵轴最小值 (留空=自动):", 16, 96);
            txtYMin = AddSmallText(pAxis, 190, 92, 150); if (!double.IsNaN(area.AxisY.Minimum) && area.AxisY.Minimum != double.NegativeInfinity) txtYMin.Text = area.AxisY.Minimum.ToString();
            AddLabelTo(pAxis, "纵轴最大值 (留空=自动):", 16, 132);
            txtYMax = AddSmallText(pAxis, 190, 128, 150); if (!double.IsNaN(area.AxisY.Maximum) && area.AxisY.Maximum != double.PositiveInfinity) txtYMax.Text = area.AxisY.Maximum.ToString();
            chkXLog = new CheckBox(); chkXLog.Text = "横轴使用对数刻度 (Log)"; chkXLog.Location = new Point(16, 176); chkXLog.AutoSize = true;
            chkXLog.Checked = area.AxisX.IsLogarithmic; pAxis.Controls.Add(chkXLog);
            chkYLog = new CheckBox(); chkYLog.Text = "纵轴使用对数刻度 (Log)"; chkYLog.Location = new Point(16, 208); chkYLog.AutoSize = true;
            chkYLog.Checked = area.AxisY.IsLogarithmic; pAxis.Controls.Add(chkYLog);
            Label lblLogTip = new Label(); lblLogTip.Text = "提示: 对数刻度要求数据均为正值"; lblLogTip.Font = new Font("Microsoft YaHei UI", 8.5F);
            lblLogTip.ForeColor = Color.FromArgb(140, 150, 160); lblLogTip.Location = new Point(16, 240); lblLogTip.AutoSize = true;
            pAxis.Controls.Add(lblLogTip);

            // ---- 曲线样式 ----
            dgvSeries = new DataGridView();
            dgvSeries.Dock = DockStyle.Fill; dgvSeries.Padding = new Padding(6); dgvSeries.AllowUserToAddRows = false; dgvSeries.AllowUserToDeleteRows = false; dgvSeries.RowHeadersVisible = false;
            dgvSeries.BackgroundColor = Color.White; dgvSeries.BorderStyle = BorderStyle.FixedSingle;
            dgvSeries.EnableHeadersVisualStyles = false;
            dgvSeries.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(52, 73, 94); dgvSeries.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
            dgvSeries.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            dgvSeries.ColumnHeadersHeight = 26;
            dgvSeries.DefaultCellStyle.Font = new Font("Microsoft YaHei UI", 8.5F);
            dgvSeries.GridColor = Color.FromArgb(221, 228, 236);
            dgvSeries.RowTemplate.Height = 26;
            pSer.Controls.Add(dgvSeries);
            var colName = new DataGridViewTextBoxColumn(); colName.HeaderText = "曲线名称"; colName.Width = 130; colName.ReadOnly = true; dgvSeries.Columns.Add(colName);
            var colColor = new DataGridViewComboBoxColumn(); colColor.HeaderText = "颜色"; colColor.Width = 90; colColor.FlatStyle = FlatStyle.Flat;
            // Only opaque, non-system known colours are listed, so Transparent and UI colours such
            // as Control are left out; entries are colour names, which RefreshSeriesGrid matches
            // against Color.Name and ApplyAndClose turns back with Color.FromName.
            foreach (KnownColor kc in Enum.GetValues(typeof(KnownColor)))
            {
                Color c = Color.FromKnownColor(kc);
                if (!c.IsSystemColor && c.A == 255) colColor.Items.Add(kc.ToString());
            }
            dgvSeries.Columns.Add(colColor);
            var colWidth = new DataGridViewComboBoxColumn(); colWidth.HeaderText = "线宽"; colWidth.Width = 60; colWidth.FlatStyle = FlatStyle.Flat;
            // Widths are stored as strings because RefreshSeriesGrid fills the cell with
            // BorderWidth.ToString() and ApplyAndClose parses it with int.TryParse.
            for (int i = 1; i <= 8; i++) colWidth.Items.Add(i.ToString());
            dgvSeries.Columns.Add(colWidth);
            var colStyle = new DataGridViewComboBoxColumn(); colStyle.HeaderText = "线型"; colStyle.Width = 80; colStyle.FlatStyle = FlatStyle.Flat;
            // These four strings must match StyleToCn and CnToStyle exactly, or a row would not
            // map back to a dash style.
            colStyle.Items.Add("实线"); colStyle.Items.Add("虚线"); colStyle.Items.Add("点线"); colStyle.Items.Add("点划线");
            dgvSeries.Columns.Add(colStyle);
            var colMark = new DataGridViewComboBoxColumn(); colMark.HeaderText = "标记"; colMark.Width = 80; colMark.FlatStyle = FlatStyle.Flat;
            // These five strings must match MarkerToCn and CnToMarker exactly.
            colMark.Items.Add("无"); colMark.Items.Add("圆点"); colMark.Items.Add("方块"); colMark.Items.Add("三角"); colMark.Items.Add("菱形");
            dgvSeries.Columns.Add(colMark);

            // The grid is filled only after all five columns exist, because RefreshSeriesGrid
            // writes Cells[0] to Cells[4] and casts Columns[1] to a combo box column.
            RefreshSeriesGrid();

            Button btnOk = new Button(); btnOk.Text = "应用"; btnOk.Location = new Point(250, 432); btnOk.Size = new Size(120, 34);
            btnOk.FlatStyle = FlatStyle.Flat; btnOk.FlatAppearance.BorderSize = 0; btnOk.BackColor = Color.FromArgb(41, 101, 173); btnOk.ForeColor = Color.White; btnOk.Font = new Font("Microsoft YaHei UI", 10F, FontStyle.Bold);
            // The apply button sets no DialogResult of its own; ApplyAndClose sets OK only after
            // every value has been written. As AcceptButton it also runs on Enter.
            btnOk.Click += delegate { ApplyAndClose(); };
            Controls.Add(btnOk);
            // Its DialogResult closes the modal dialog directly, so none of the edits reach the
            // chart.
            Button btnCancel = new Button(); btnCancel.Text = "取消"; btnCancel.Location = new Point(385, 432); btnCancel.Size = new Size(120, 34); btnCancel.DialogResult = DialogResult.Cancel;
            Controls.Add(btnCancel);
            AcceptButton = btnOk; CancelButton = btnCancel;
        }

        /// <summary>
        /// Rebuilds the grid as one row per series in collection order, with the series name in
        /// column 0; ApplyAndClose uses that name to find the series again.
        /// </summary>
        private void RefreshSeriesGrid()
        {
            dgvSeries.Rows.Clear();
            foreach (Series s in chart.Series)
            {
                int rowIdx = dgvSeries.Rows.Add();
                dgvSeries.Rows[rowIdx].Cells[0].Value = s.Name;
                // Color.Name gives the known-colour name for named colours, so that it can match
                // an entry in the colour list. An empty or ARGB colour has a hex Name that is not
                // in the list, so its cell stays empty and ApplyAndClose leaves the colour alone.
                if (((DataGridViewComboBoxColumn)dgvSeries.Columns[1]).Items.Contains(s.Color.Name))
                    dgvSeries.Rows[rowIdx].Cells[1].Value = s.Color.Name;
                // Column 2 stores the width as a string so it can match the combo box items.
                dgvSeries.Rows[rowIdx].Cells[2].Value = s.BorderWidth.ToString();
                dgvSeries.Rows[rowIdx].Cells[3].Value = StyleToCn(s.BorderDashStyle);
                dgvSeries.Rows[rowIdx].Cells[4].Value = MarkerToCn(s.MarkerStyle);
            }
        }

        /// <summary>
        /// Any dash style other than Dash, Dot or DashDot shows as solid, so a style such as
        /// DashDotDot becomes Solid when the dialog is applied.
        /// </summary>
        private static string StyleToCn(ChartDashStyle st)
        {
            switch (st)
            {
                case ChartDashStyle.Dash: return "虚线";
                case ChartDashStyle.Dot: return "点线";
                case ChartDashStyle.DashDot: return "点划线";
                default: return "实线";
            }
        }
        /// <summary>
        /// Markers other than the four listed show as "无", so applying the dialog turns them into
        /// MarkerStyle.None.
        /// </summary>
        private static string MarkerToCn(MarkerStyle m)
        {
            switch (m)
            {
                case MarkerStyle.Circle: return "圆点";
                case MarkerStyle.Square: return "方块";
                case MarkerStyle.Triangle: return "三角";
                case MarkerStyle.Diamond: return "菱形";
                default: return "无";
            }
        }
        /// <summary>
        /// Inverse of StyleToCn; any unrecognised text falls back to Solid.
        /// </summary>
        private static ChartDashStyle CnToStyle(string s)
        {
            if (s == "虚线") return ChartDashStyle.Dash;
            if (s == "点线") return ChartDashStyle.Dot;
            if (s == "点划线") return ChartDashStyle.DashDot;
            return ChartDashStyle.Solid;
        }
        /// <summary>
        /// Inverse of MarkerToCn; any unrecognised text falls back to None.
        /// </summary>
        private static MarkerStyle CnToMarker(string s)
        {
            if (s == "圆点") return MarkerStyle.Circle;
            if (s == "方块") return MarkerStyle.Square;
            if (s == "三角") return MarkerStyle.Triangle;
            if (s == "菱形") return MarkerStyle.Diamond;
            return MarkerStyle.None;
        }

        private void AddLabelTo(Control parent, string text, int x, int y)
        {
            // The label sits 4 pixels lower than the given y so its text lines up with a text box
            // placed at that same y.
            Label l = new Label(); l.Text = text; l.Location = new Point(x, y + 4); l.AutoSize = true; l.ForeColor = Color.FromArgb(60, 70, 80);
            parent.Controls.Add(l);
        }
        /// <summary>
        /// Places a label at x 16 and a 220-pixel box at x 110 on the same row; the out parameter
        /// lets the caller assign a field directly.
        /// </summary>
        private void AddRow(Control parent, string label, int y, string value, out TextBox box)
        {
            AddLabelTo(parent, label, 16, y);
            box = new TextBox(); box.Location = new Point(110, y); box.Width = 220; box.BorderStyle = BorderStyle.FixedSingle; box.Text = value;
            parent.Controls.Add(box);
        }
        /// <summary>
        /// Returns the box so the caller can store it in a field and set its initial text.
        /// </summary>
        private TextBox AddSmallText(Control parent, int x, int y, int width)
        {
            TextBox t = new TextBox(); t.Location = new Point(x, y); t.Width = width; t.BorderStyle = BorderStyle.FixedSingle;
            parent.Controls.Add(t); return t;
        }

        private void ApplyAndClose()
        {
            ChartArea area = chart.ChartAreas["main"];
            // 常规
            lblTitleTarget.Text = txtTitle.Text.Trim();
            area.AxisX.Title = txtXTitle.Text.Trim();
            area.AxisY.Title = txtYTitle.Text.Trim();
            double xg = 0, yg = 0;
            // A positive number becomes the major interval; empty, unparsable, zero or negative
            // input gives 0. xg and yg are kept for the minor interval below.
            if (double.TryParse(txtXGrid.Text.Trim(), out xg) && xg > 0) area.AxisX.MajorGrid.Interval = xg; else area.AxisX.MajorGrid.Interval = 0;
            if (double.TryParse(txtYGrid.Text.Trim(), out yg) && yg > 0) area.AxisY.MajorGrid.Interval = yg; else area.AxisY.MajorGrid.Interval = 0;
            // Grid visibility is set separately from the interval, so a hidden grid keeps its
            // interval.
            area.AxisX.MajorGrid.Enabled = chkGridX.Checked;
            area.AxisY.MajorGrid.Enabled = chkGridY.Checked;
            // 坐标轴范围
            double v;
            // Any text that does not parse, including an empty box, sets NaN, which returns that
            // bound to automatic; no check is made that the minimum is below the maximum.
            if (double.TryParse(txtXMin.Text.Trim(), out v)) area.AxisX.Minimum = v; else area.AxisX.Minimum = double.NaN;
            if (double.TryParse(txtXMax.Text.Trim(), out v)) area.AxisX.Maximum = v; else area.AxisX.Maximum = double.NaN;
            if (double.TryParse(txtYMin.Text.Trim(), out v)) area.AxisY.Minimum = v; else area.AxisY.Minimum = double.NaN;
            if (double.TryParse(txtYMax.Text.Trim(), out v)) area.AxisY.Maximum = v; else area.AxisY.Maximum = double.NaN;
            // Logarithmic mode is applied without checking the data; the tip label on the axis tab
            // notes that values must be positive.
            area.AxisX.IsLogarithmic = chkXLog.Checked;
            area.AxisY.IsLogarithmic = chkYLog.Checked;
            // 次网格细分
            bool mg = chkMinor.Checked;
            double minorDiv = 4;
            // TryParse overwrites the initial 4 with 0 on failure, and the next line clamps that
            // to 2; "abc" therefore gives 2, "1" gives 2 and "5" stays 5.
            double.TryParse(txtMinorDiv.Text.Trim(), out minorDiv);
            if (minorDiv < 2) minorDiv = 2;
            // One checkbox switches the minor grid on or off for both axes.
            area.AxisX.MinorGrid.Enabled = mg; area.AxisY.MinorGrid.Enabled = mg;
            if (mg)
            {
                Color minor = Color.FromArgb(215, 220, 228);
                // The minor interval is the major interval divided by the subdivision count, for
                // example 10 / 4 = 2.5; with no positive major interval it is set to 0.
                if (xg > 0) area.AxisX.MinorGrid.Interval = xg / minorDiv; else area.AxisX.MinorGrid.Interval = 0;
                if (yg > 0) area.AxisY.MinorGrid.Interval = yg / minorDiv; else area.AxisY.MinorGrid.Interval = 0;
                // Colour and dash style are only set while the minor grid is enabled; turning it
                // off leaves them as they were.
                area.AxisX.MinorGrid.LineColor = minor; area.AxisY.MinorGrid.LineColor = minor;
                area.AxisX.MinorGrid.LineDashStyle = ChartDashStyle.Dash;
                area.AxisY.MinorGrid.LineDashStyle = ChartDashStyle.Dash;
            }
            // 曲线样式
            foreach (DataGridViewRow row in dgvSeries.Rows)
            {
                if (row.IsNewRow) continue;
                string name = row.Cells[0].Value == null ? "" : row.Cells[0].Value.ToString();
                // Rows whose series name is no longer in the chart are skipped instead of being
                // looked up.
                if (chart.Series.IndexOf(name) < 0) continue;
                Series s = chart.Series[name];
                string color = row.Cells[1].Value == null ? "" : row.Cells[1].Value.ToString();
                // An empty colour cell, which RefreshSeriesGrid leaves for colours not in the
                // list, keeps the series colour unchanged.
                if (color.Length > 0) { try { s.Color = Color.FromName(color); } catch {} }
                // An empty width cell is treated as the text "2".
                int width = 2; int.TryParse(row.Cells[2].Value == null ? "2" : row.Cells[2].Value.ToString(), out width);
                s.BorderWidth = width;
                string style = row.Cells[3].Value == null ? "" : row.Cells[3].Value.ToString();
                if (style.Length > 0) s.BorderDashStyle = CnToStyle(style);
                string mark = row.Cells[4].Value == null ? "" : row.Cells[4].Value.ToString();
                // The marker colour is copied after the colour assignment above, so it follows the
                // newly chosen line colour; the size is fixed at 6.
                if (mark.Length > 0) { s.MarkerStyle = CnToMarker(mark); s.MarkerSize = 6; s.MarkerColor = s.Color; }
            }
            // Forces a repaint so the new axis, grid and series settings show at once, before the
            // dialog reports OK and closes.
            chart.Invalidate();
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
