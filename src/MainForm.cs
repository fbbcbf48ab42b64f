// ====================================================================
//  数据分析工具
//  - 自建 MySQL 数据库连接查询器 + 图形化编辑工具（C# 6 兼容）
// ====================================================================
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Reflection;
using MySqlConnector;

namespace MysqlChart
{
    /// <summary>
    /// Builds one window that connects to a MySQL server, lists its databases, tables and columns,
    /// queries one X column and one or more Y columns, and draws them as line series. The left
    /// panel collects connection details, paging, axis choices and filter rules; Plot reads these
    /// on the UI thread and hands them to DoPlot on a background thread. DoPlot builds a
    /// parameterised SELECT and passes the rows back to RenderPlot through BeginInvoke. RenderPlot
    /// picks an axis mode with AnalyzeXAxis, fills the series and rebuilds the custom legend bar.
    /// The rows are also cached in lastRows, so ApplyCalc can add derived calculation series
    /// without querying again. Connection fields are loaded from and saved to ConfigData, and the
    /// chart adds a dashed crosshair, a click-to-show point tip and image export.
    /// </summary>
    internal class MainForm : Form
    {
        // -------------------------------------------------------- 配置
        private ConfigData config;
        /// <summary>
        /// Full path of config.ini in the executable's folder, set once in the constructor; every
        /// ConfigData.Save call in this form writes to it.
        /// </summary>
        private string configPath;

        // -------------------------------------------------------- UI 控件
        private TextBox txtHost, txtPort, txtUser, txtPassword;
        private ComboBox cmbDatabase;
        private Button btnConnect;
        private ComboBox cmbTable;
        private ComboBox cmbX;
        private ComboBox cmbXType;
        private ListBox lbY;
        /// <summary>
        /// Cells are read by position everywhere: 0 is the column name, 1 the operator, 2 the value
        /// text, 3 the AND/OR link to the next rule.
        /// </summary>
        private DataGridView dgvFilter;
        private Button btnAddRule, btnDelRule, btnPlot, btnClear, btnSave;
        private Button btnCollapse, btnPin, btnExpand;
        private Label lblTitle, lblStatus;
        private Chart chart;
        /// <summary>
        /// The calculation is identified by the exact display text of cmbCalc's items, and
        /// UpdateCalcParamUI, ApplyCalc and ComputeCalc all compare against those strings, so
        /// renaming an item means editing all four places.
        /// </summary>
        private ComboBox cmbOrder, cmbCalc, cmbCalcTarget;
        private TextBox txtLimit, txtOffset, txtTailOffset, txtCalcParam;
        private Label lblCalcParam;
        private Button btnApplyCalc, btnClearCalc;
        private Button btnLegend, btnSettings;
        private Button btnCross;
        private Label lblChartTitle;

        // -------------------------------------------------------- 状态
        private List<string> allColumns = new List<string>();
        /// <summary>
        /// Names of the series added by ApplyCalc, so ClearCalcSeries can remove just those and
        /// keep the queried curves; RenderPlot empties it when it clears the chart.
        /// </summary>
        private List<string> calcSeriesNames = new List<string>();
        /// <summary>
        /// Rows of the last successful query, one object[] per row, with X at index 0 and the Y
        /// columns following in lastYcols order. It stays null until the first plot, and ApplyCalc
        /// checks for that.
        /// </summary>
        private List<object[]> lastRows = null;
        private string lastXcol = "";
        private List<string> lastYcols = new List<string>();
        private string lastTable = "";
        /// <summary>
        /// True only while ConnectAndLoad refills cmbDatabase, so the SelectedIndexChanged events
        /// fired by the refill do not each open a connection through DatabaseSelected.
        /// </summary>
        private bool loadingDbs;      // 屏蔽切换库时的事件
        private Panel left;           // 左侧配置面板（可折叠）
        private Panel right;          // 右侧图表面板
        private Panel splitterRef;    // 拆分条引用（折叠后隐藏）
        private bool pinned;          // 钉住状态
        /// <summary>
        /// Lower bound for the left panel's width: the splitter drag clamps to it, and
        /// LayoutLeftPanel lays out as if the panel were at least this wide.
        /// </summary>
        private const int MinLeftLayoutW = 380;
        /// <summary>
        /// Index into NextColor's palette. RenderPlot resets it to 0, so the queried curves start
        /// from the same colors on every plot, and calculation curves continue the sequence.
        /// </summary>
        private int paletteCounter;   // 配色计数
        private bool draggingLegend;  // 正在拖拽图例
        /// <summary>
        /// Last mouse position seen during a legend drag. It is updated on each move, so each move
        /// applies only the delta since the previous event.
        /// </summary>
        private Point dragStart = Point.Empty;
        private Panel legendBar;          // 自定义图例条
        private FlowLayoutPanel legendFlow; // 图例项容器（在条内）
        /// <summary>
        /// (-1,-1) means no crosshair; Chart_PostPaint draws nothing while X is negative, and
        /// mouse-leave, toggling off and leaving the plot area all reset it to this value.
        /// </summary>
        private PointF crossPos = new PointF(-1, -1); // 十字线位置（图表坐标）
        private Form floatTip;            // 数据点浮出窗口
        private bool showCross = true;    // 是否显示十字线
        private bool legendHiddenByUser;  // 用户手动隐藏图例

        public MainForm()
        {
            // The config file sits next to the executable rather than in a user folder, so the
            // same file is read and written by every user of that copy.
            configPath = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "config.ini");
            config = ConfigData.Load(configPath);
            // InitUI must run before FillConnFields because FillConnFields writes into the text
            // boxes and the database combo that InitUI creates.
            InitUI();
            FillConnFields();
            // Form Font 通常在 load 后才最终生效，必须在 Shown 后再尺寸撑满一次，
            // 否则控件按老字体度量的位置会相互叠压看起来错乱
            Shown += (s, e) => FitWindowToScreen();
        }

        // 居中+按屏幕实际撑满。Form.Font 通常在 load 后才最终应用，所以控件叠压
        // 的最终治本法是在 Shown 后（字体已生效）再按屏幕撑满尺寸，触发完整重排。
        private void FitWindowToScreen()
        {
            // Sizes the window to 92% of the current screen's working area, but never below
            // 1000x700. For a 1920x1040 working area this gives 1766x956; failures are ignored
            // because the form is still usable at its InitUI size.
            try
            {
                Screen scr = Screen.FromControl(this);
                int w = (int)(scr.WorkingArea.Width * 0.92);
                int h = (int)(scr.WorkingArea.Height * 0.92);
                if (w < 1000) w = 1000;
                if (h < 700) h = 700;
                Width = w;
                Height = h;
                // Recentres after resizing, because changing Width and Height keeps the top-left
                // corner fixed.
                CenterToScreen();
            }
            catch { }
        }

        // ================================================================
        //  界面构建
        // ================================================================
        private static readonly Color ThemeBlue = Color.FromArgb(41, 101, 173);
        private static readonly Color PanelBg = Color.FromArgb(246, 248, 251);
        private static readonly Color BorderLine = Color.FromArgb(214, 221, 230);

        /// <summary>
        /// Builds every control. The left panel is filled top to bottom with a running y cursor,
        /// and LayoutLeftPanel later hard-codes the same y values (74, 110, 146, ... 914), so a row
        /// added here must also be added there.
        /// </summary>
        private void InitUI()
        {
            Text = "趋势分析预测工具";
            Size = new Size(1240, 820);
            MinimumSize = new Size(1000, 700);
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Microsoft YaHei UI", 9f);
            BackColor = PanelBg;

            try
            {
                // Loads the window icon from an embedded manifest resource; if the resource is
                // absent the stream is null and the default icon stays, and any other error is
                // swallowed.
                using (Stream strm = Assembly.GetExecutingAssembly().GetManifestResourceStream("hamster.ico"))
                {
                    if (strm != null)
                        Icon = new Icon(strm);
                }
            }
            catch { }

            // ---------------- 左侧控制面板 ----------------
            left = new Panel();
            left.Width = MinLeftLayoutW;
            left.BackColor = PanelBg;
            // AutoScroll lets the fixed-height column of controls scroll when the window is
            // shorter than the last row at y 914.
            left.AutoScroll = true;
            Controls.Add(left);

            // ---------------- 右侧图表面板 ----------------
            right = new Panel();
            right.BackColor = Color.White;
            Controls.Add(right);

            // ---------------- 拆分条（拖拽调整左面板宽度）----------------
            splitterRef = new Panel();
            splitterRef.BackColor = BorderLine;
            splitterRef.Cursor = Cursors.SizeWE;
            Controls.Add(splitterRef);
            SetupSplitterDrag(splitterRef);
            // Every form resize re-runs LayoutPanels to split the client area again, and any width
            // change of the left panel re-runs LayoutLeftPanel to stretch its controls.
            Resize += (s, e) => LayoutPanels(left, right, splitterRef);
            LayoutPanels(left, right, splitterRef);
            left.Resize += (s, e) => LayoutLeftPanel();

            // x is the left margin, w the initial row width and y the vertical cursor. Widths and
            // x positions set with these are provisional, because LayoutLeftPanel recomputes them
            // from the panel's real width.
            int x = 8, w = 406, y = 4;

            // -------- 折叠 / 钉住按钮 --------
            btnCollapse = MakeIconButton("折叠", 0);  // 左箭头图标
            btnCollapse.Location = new Point(x, y);
            btnCollapse.Size = new Size(200, 30);
            // Collapsing hides the left panel so LayoutPanels gives the right panel the full
            // width. The expand button lives on the right panel and is brought in front of the
            // chart so it stays clickable.
            btnCollapse.Click += (s, e) =>
            {
                left.Visible = false;
                LayoutPanels(left, right, splitterRef);
                btnExpand.Visible = true;
                btnExpand.BringToFront();
            };
            left.Controls.Add(btnCollapse);

            btnPin = MakeIconButton("钉住", 1);       // 图钉图标
            btnPin.Location = new Point(x + 208, y);
            btnPin.Size = new Size(206, 30);
            // Pinning only affects the splitter: SetupSplitterDrag ignores drags while pinned is
            // true.
            btnPin.Click += (s, e) => TogglePin();
            left.Controls.Add(btnPin);
            y += 40;

            Label lblConn = new Label();
            lblConn.Text = "服务器连接";
            lblConn.Font = new Font("Microsoft YaHei UI", 10f, FontStyle.Bold);
            lblConn.ForeColor = ThemeBlue;
            lblConn.Location = new Point(x, y);
            lblConn.AutoSize = true;
            left.Controls.Add(lblConn);
            y += 30;

            AddLabel(left, "主机地址:", x, y);
            txtHost = AddText(left, config.Host, x + 88, y, 132);
            AddNarrowLabel(left, "端口:", x + 226, y);
            txtPort = AddText(left, config.Port, x + 270, y, 144);

            y += 36;
            AddLabel(left, "用户名:", x, y);
            txtUser = AddText(left, config.User, x + 88, y, 132);
            AddNarrowLabel(left, "密码:", x + 226, y);
            txtPassword = AddText(left, config.Password, x + 270, y, 144, true);

            y += 36;
            AddLabel(left, "DB:", x, y);
            cmbDatabase = MakeCombo();
            // DropDown instead of DropDownList lets a database name be typed that is not in the
            // list yet; DatabaseSelected and SaveConfigFromFields fall back to the typed Text when
            // nothing is selected.
            cmbDatabase.DropDownStyle = ComboBoxStyle.DropDown;
            cmbDatabase.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
            cmbDatabase.AutoCompleteSource = AutoCompleteSource.ListItems;
            cmbDatabase.Location = new Point(x + 88, y);
            cmbDatabase.Size = new Size(w - 88, 28);
            // 切换库即重新加载相关表；选完按回车也触发
            cmbDatabase.SelectedIndexChanged += (s, e) => DatabaseSelected();
            // Enter applies a typed database name the same way a list selection does;
            // SuppressKeyPress keeps the key from being passed on to the combo itself.
            cmbDatabase.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Return)
                {
                    e.SuppressKeyPress = true;
                    DatabaseSelected();
                }
            };
            left.Controls.Add(cmbDatabase);

            y += 38;
            btnConnect = new Button();
            btnConnect.Text = "连 接";
            btnConnect.Location = new Point(x, y);
            btnConnect.Size = new Size(w, 34);
            btnConnect.FlatStyle = FlatStyle.Flat;
            btnConnect.FlatAppearance.BorderSize = 0;
            btnConnect.BackColor = ThemeBlue;
            btnConnect.ForeColor = Color.White;
            btnConnect.Font = new Font("Microsoft YaHei UI", 10f, FontStyle.Bold);
            btnConnect.Cursor = Cursors.Hand;
            btnConnect.Click += (s, e) => ConnectAndLoad();
            left.Controls.Add(btnConnect);

            y += 46;
            // ---- 排序与数量限制 ----
            Label lblOrder = new Label();
            lblOrder.Text = "排序规则";
            lblOrder.Font = new Font("Microsoft YaHei UI", 10f, FontStyle.Bold);
            lblOrder.ForeColor = ThemeBlue;
            lblOrder.Location = new Point(x, y);
            lblOrder.AutoSize = true;
            left.Controls.Add(lblOrder);
            y += 30;
            AddLabel(left, "方向:", x, y);
            cmbOrder = MakeCombo();
            cmbOrder.Location = new Point(x + 88, y);
            cmbOrder.Size = new Size(156, 28);
            // Index 0 is ascending and index 1 descending; BuildOrderLimit and DoPlot both test
            // SelectedIndex == 1, so the item order must not change.
            cmbOrder.Items.Add("正序 (最早在前)");
            cmbOrder.Items.Add("倒序 (最新在前)");
            cmbOrder.SelectedIndex = 0;
            left.Controls.Add(cmbOrder);
            AddNarrowLabel(left, "条数:", x + 246, y);
            // Row limit for the query; 0, a negative number or unparsable text leaves out the
            // LIMIT clause entirely in BuildOrderLimit.
            txtLimit = AddText(left, "2000", x + 288, y, 126);
            y += 36;
            AddLabel(left, "偏移:", x, y);
            txtOffset = AddText(left, "0", x + 88, y, 156);
            Label lblOffHint = new Label();
            lblOffHint.Text = "跳过前 N 行";
            lblOffHint.Font = new Font("Microsoft YaHei UI", 8.5f);
            lblOffHint.ForeColor = Color.FromArgb(140, 150, 160);
            lblOffHint.Location = new Point(x + 250, y + 6);
            lblOffHint.AutoSize = true;
            left.Controls.Add(lblOffHint);
            y += 42;
            AddLabel(left, "起点:", x, y);
            // A value above 0 here switches BuildOrderLimit to newest-first paging and makes it
            // ignore the offset box above.
            txtTailOffset = AddText(left, "0", x + 88, y, 156);
            y += 22;
            Label lblTailHint = new Label();
            lblTailHint.Text = "从最新数据往回数 N 条作为查询起点";
            lblTailHint.Font = new Font("Microsoft YaHei UI", 8.5f);
            lblTailHint.ForeColor = Color.FromArgb(140, 150, 160);
            lblTailHint.Location = new Point(x + 88, y);
            lblTailHint.AutoSize = true;
            left.Controls.Add(lblTailHint);
            y += 20;

            Label lblPlot = new Label();
            lblPlot.Text = "存储表与坐标轴";
            lblPlot.Font = new Font("Microsoft YaHei UI", 10f, FontStyle.Bold);
            lblPlot.ForeColor = ThemeBlue;
            lblPlot.Location = new Point(x, y);
            lblPlot.AutoSize = true;
            left.Controls.Add(lblPlot);

            y += 30;
            AddLabel(left, "存储表:", x, y);
            cmbTable = MakeCombo();
            cmbTable.Location = new Point(x + 88, y);
            cmbTable.Size = new Size(w - 88, 28);
            // Picking a table reloads its column names into the X, Y and filter-column lists and
            // clears the existing filter rows.
            cmbTable.SelectedIndexChanged += (s, e) => TableSelected();
            left.Controls.Add(cmbTable);

            y += 36;
            AddLabel(left, "横坐标:", x, y);
            cmbX = MakeCombo();
            cmbX.Location = new Point(x + 88, y);
            cmbX.Size = new Size(w - 88, 28);
            left.Controls.Add(cmbX);

            y += 36;
            AddLabel(left, "横轴类型:", x, y);
            cmbXType = MakeCombo();
            cmbXType.Location = new Point(x + 88, y);
            cmbXType.Size = new Size(w - 88, 28);
            // The index of these items is what AnalyzeXAxis tests: 0 auto-detect, 1 force time, 2
            // force numeric, 3 force text.
            cmbXType.Items.Add("自动识别");
            cmbXType.Items.Add("时间");
            cmbXType.Items.Add("数值");
            cmbXType.Items.Add("文本");
            cmbXType.SelectedIndex = 0;
            left.Controls.Add(cmbXType);

            y += 36;
            AddLabel(left, "纵坐标:", x, y);
            lbY = new ListBox();
            lbY.BorderStyle = BorderStyle.FixedSingle;
            lbY.Location = new Point(x + 88, y);
            lbY.Size = new Size(w - 88, 96);
            lbY.HorizontalScrollbar = true;
            // Each selected item becomes one Y series; DoPlot selects the columns in the order
            // SelectedItems returns them.
            lbY.SelectionMode = SelectionMode.MultiExtended;
            lbY.BackColor = Color.White;
            lbY.IntegralHeight = false;
            left.Controls.Add(lbY);

            y += 104;
            Label lblMultiHint = new Label();
            lblMultiHint.Text = "提示: 按住 Ctrl 键可多选纵坐标";
            lblMultiHint.Font = new Font("Microsoft YaHei UI", 8.5f);
            lblMultiHint.ForeColor = Color.FromArgb(140, 150, 160);
            lblMultiHint.Location = new Point(x + 88, y);
            lblMultiHint.AutoSize = true;
            left.Controls.Add(lblMultiHint);

            y += 24;
            Label lblFilter = new Label();
            lblFilter.Text = "过滤规则 (多行按 AND/OR 连接)";
            lblFilter.Font = new Font("Microsoft YaHei UI", 10f, FontStyle.Bold);
            lblFilter.ForeColor = ThemeBlue;
            lblFilter.Location = new Point(x, y);
            lblFilter.AutoSize = true;
            left.Controls.Add(lblFilter);

            y += 30;
            dgvFilter = new DataGridView();
            dgvFilter.Location = new Point(x, y);
            dgvFilter.Size = new Size(w, 140);
            dgvFilter.AllowUserToAddRows = false;
            dgvFilter.AllowUserToDeleteRows = false;
            dgvFilter.AllowUserToResizeRows = false;
            dgvFilter.RowHeadersVisible = false;
            dgvFilter.BackgroundColor = Color.White;
            dgvFilter.BorderStyle = BorderStyle.FixedSingle;
            dgvFilter.EnableHeadersVisualStyles = false;
            dgvFilter.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(52, 73, 94);
            dgvFilter.ColumnHeadersDefaultCellStyle.ForeColor = Color.White;
            dgvFilter.ColumnHeadersDefaultCellStyle.Font = new Font("Microsoft YaHei UI", 8.5f, FontStyle.Bold);
            dgvFilter.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            dgvFilter.ColumnHeadersHeight = 24;
            dgvFilter.DefaultCellStyle.Font = new Font("Microsoft YaHei UI", 8.5f);
            dgvFilter.DefaultCellStyle.SelectionBackColor = Color.FromArgb(191, 215, 245);
            dgvFilter.DefaultCellStyle.SelectionForeColor = Color.Black;
            dgvFilter.AlternatingRowsDefaultCellStyle.BackColor = Color.FromArgb(244, 247, 251);
            dgvFilter.GridColor = Color.FromArgb(221, 228, 236);
            dgvFilter.RowTemplate.Height = 22;
            DataGridViewComboBoxColumn colName = new DataGridViewComboBoxColumn();
            colName.HeaderText = "列";
            colName.Width = 132;
            colName.FlatStyle = FlatStyle.Flat;
            dgvFilter.Columns.Add(colName);
            DataGridViewComboBoxColumn colOp = new DataGridViewComboBoxColumn();
            colOp.HeaderText = "操作符";
            colOp.Width = 92;
            colOp.FlatStyle = FlatStyle.Flat;
            // The chosen operator text is pasted into the SQL as is by BuildFilterCondition's
            // default branch, while the value always goes in as a parameter.
            colOp.Items.Add("=");
            colOp.Items.Add("!=");
            colOp.Items.Add(">");
            colOp.Items.Add(">=");
            colOp.Items.Add("<");
            colOp.Items.Add("<=");
            colOp.Items.Add("LIKE");
            colOp.Items.Add("BETWEEN");
            colOp.Items.Add("IS NULL");
            colOp.Items.Add("IS NOT NULL");
            dgvFilter.Columns.Add(colOp);
            DataGridViewTextBoxColumn colVal = new DataGridViewTextBoxColumn();
            colVal.HeaderText = "值";
            colVal.Width = 120;
            colVal.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            // BuildFilterCondition splits this cell on the comma for BETWEEN and drops the rule
            // unless there are exactly two parts, e.g. "10,20".
            colVal.ToolTipText = "BETWEEN 用逗号分隔两个值";
            dgvFilter.Columns.Add(colVal);
            DataGridViewComboBoxColumn colLogic = new DataGridViewComboBoxColumn();
            colLogic.HeaderText = "逻辑";
            colLogic.Width = 60;
            colLogic.FlatStyle = FlatStyle.Flat;
            // The logic cell of a row joins that row to the next valid rule, not to the previous
            // one; see BuildWhere.
            colLogic.Items.Add("AND");
            colLogic.Items.Add("OR");
            dgvFilter.Columns.Add(colLogic);
            left.Controls.Add(dgvFilter);

            y += 148;
            btnAddRule = MakeSmallButton("+ 添加规则");
            btnAddRule.Location = new Point(x, y);
            btnAddRule.Size = new Size(130, 28);
            btnAddRule.BackColor = Color.FromArgb(39, 174, 96);
            // New rules start as first column, "=" and AND with an empty value, so they are
            // ignored by the query until a value is entered.
            btnAddRule.Click += (s, e) => AddRule();
            left.Controls.Add(btnAddRule);
            btnDelRule = MakeSmallButton("- 删除");
            btnDelRule.Location = new Point(x + 138, y);
            btnDelRule.Size = new Size(130, 28);
            btnDelRule.BackColor = Color.FromArgb(192, 57, 43);
            btnDelRule.Click += (s, e) => DelRule();
            left.Controls.Add(btnDelRule);
            btnClear = MakeSmallButton("清空");
            btnClear.Location = new Point(x + 276, y);
            btnClear.Size = new Size(138, 28);
            btnClear.BackColor = Color.FromArgb(127, 140, 141);
            // 清空所有过滤规则
            btnClear.Click += (s, e) => dgvFilter.Rows.Clear();
            left.Controls.Add(btnClear);

            y += 38;
            btnPlot = new Button();
            btnPlot.Text = "绘制曲线";
            btnPlot.Location = new Point(x, y);
            btnPlot.Size = new Size(204, 42);
            btnPlot.FlatStyle = FlatStyle.Flat;
            btnPlot.FlatAppearance.BorderSize = 0;
            btnPlot.BackColor = Color.FromArgb(39, 174, 96);
            btnPlot.ForeColor = Color.White;
            btnPlot.Font = new Font("Microsoft YaHei UI", 11f, FontStyle.Bold);
            btnPlot.Cursor = Cursors.Hand;
            // Plot only gathers the inputs; the query itself runs on a worker thread, and the
            // button stays disabled until that thread finishes.
            btnPlot.Click += (s, e) => Plot();
            left.Controls.Add(btnPlot);
            btnSave = new Button();
            btnSave.Text = "保存图片";
            btnSave.Location = new Point(x + 210, y);
            btnSave.Size = new Size(204, 42);
            btnSave.FlatStyle = FlatStyle.Flat;
            btnSave.FlatAppearance.BorderSize = 0;
            btnSave.BackColor = ThemeBlue;
            btnSave.ForeColor = Color.White;
            btnSave.Font = new Font("Microsoft YaHei UI", 11f, FontStyle.Bold);
            btnSave.Cursor = Cursors.Hand;
            btnSave.Click += (s, e) => SaveImage();
            left.Controls.Add(btnSave);

            y += 52;
            // Shared status line written through SetStatus, which colours it red for errors and
            // green otherwise.
            lblStatus = new Label();
            lblStatus.Text = "请填写服务器连接信息后点击连接";
            lblStatus.Location = new Point(x, y);
            lblStatus.Size = new Size(w, 18);
            lblStatus.ForeColor = Color.FromArgb(120, 130, 140);
            left.Controls.Add(lblStatus);

            // ---------------- 右侧: 图表标题普通Label + 图例条 + 图表 ----------------
            // 图表标题：普通 Label（不用 Chart.Titles，避免挡住依附图例条）
            lblChartTitle = new Label();
            lblChartTitle.Dock = DockStyle.Top;
            lblChartTitle.Height = 36;
            lblChartTitle.TextAlign = ContentAlignment.MiddleCenter;
            lblChartTitle.Font = new Font("Microsoft YaHei UI", 12f, FontStyle.Bold);
            lblChartTitle.ForeColor = ThemeBlue;
            lblChartTitle.Text = "";
            right.Controls.Add(lblChartTitle);

            // 自定义图例条（按列宽换行）
            legendBar = new Panel();
            // Hidden at first; RenderLegend shows it only when the chart has series and the user
            // has not hidden it, and sizes its height to the estimated number of rows.
            legendBar.Dock = DockStyle.Top;
            legendBar.Height = 30;
            legendBar.BackColor = Color.FromArgb(250, 250, 252);
            legendBar.Visible = false;
            right.Controls.Add(legendBar);
            legendFlow = new FlowLayoutPanel();
            legendFlow.Dock = DockStyle.Fill;
            legendFlow.BackColor = Color.FromArgb(250, 250, 252);
            // Items are added left to right and the flow panel wraps them; RenderLegend estimates
            // the row count separately to size legendBar.
            legendFlow.Padding = new Padding(10, 4, 10, 4);
            legendBar.Controls.Add(legendFlow);

            // 运算面板
            Panel calcPanel = new Panel();
            // Controls inside calcPanel use fixed pixel positions, so widening one item means
            // shifting all the controls to its right.
            calcPanel.Dock = DockStyle.Top;
            calcPanel.Height = 44;
            calcPanel.BackColor = Color.FromArgb(240, 243, 247);
            right.Controls.Add(calcPanel);
            Label lblTarget = new Label();
            lblTarget.Text = "曲线:";
            lblTarget.Location = new Point(12, 14);
            lblTarget.AutoSize = true;
            lblTarget.ForeColor = Color.FromArgb(60, 70, 80);
            calcPanel.Controls.Add(lblTarget);
            cmbCalcTarget = new ComboBox();
            cmbCalcTarget.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbCalcTarget.FlatStyle = FlatStyle.Flat;
            cmbCalcTarget.Location = new Point(52, 8);
            cmbCalcTarget.Size = new Size(86, 26);
            calcPanel.Controls.Add(cmbCalcTarget);

            Label lblCalc = new Label();
            lblCalc.Text = "运算:";
            lblCalc.Location = new Point(142, 14);
            lblCalc.AutoSize = true;
            lblCalc.ForeColor = Color.FromArgb(60, 70, 80);
            calcPanel.Controls.Add(lblCalc);
            cmbCalc = new ComboBox();
            cmbCalc.DropDownStyle = ComboBoxStyle.DropDownList;
            cmbCalc.FlatStyle = FlatStyle.Flat;
            cmbCalc.Location = new Point(184, 8);
            cmbCalc.Size = new Size(160, 26);
            // The list order is display only: every calculation is chosen by its text, never by
            // index.
            cmbCalc.Items.Add("贝叶斯回归 (AI)");
            cmbCalc.Items.Add("常用对数 (log10)");
            cmbCalc.Items.Add("对数 (ln)");
            cmbCalc.Items.Add("多项式拟合 (Polyfit) (AI)");
            cmbCalc.Items.Add("二次变换 (a*y²+b) (AI)");
            cmbCalc.Items.Add("积分 (累积)");
            cmbCalc.Items.Add("开方 (sqrt)");
            cmbCalc.Items.Add("平滑曲线 (滑动平均)");
            cmbCalc.Items.Add("梯度下降 (AI)");
            cmbCalc.Items.Add("微分 (差分)");
            cmbCalc.Items.Add("线性回归 (AI)");
            cmbCalc.Items.Add("线性变换 (a*y+b) (AI)");
            cmbCalc.Items.Add("指数 (exp)");
            // Defaults to the moving average by looking up its text, falling back to the first
            // item if that text is ever missing.
            int defaultCalcIdx = cmbCalc.Items.IndexOf("平滑曲线 (滑动平均)");
            cmbCalc.SelectedIndex = defaultCalcIdx >= 0 ? defaultCalcIdx : 0;
            // Changing the calculation resets the parameter box to that calculation's default
            // value and toggles the target-curve combo.
            cmbCalc.SelectedIndexChanged += (s, e) => UpdateCalcParamUI();
            calcPanel.Controls.Add(cmbCalc);

            lblCalcParam = new Label();
            lblCalcParam.Text = "无参数";
            lblCalcParam.Location = new Point(350, 14);
            lblCalcParam.AutoSize = true;
            lblCalcParam.ForeColor = Color.FromArgb(60, 70, 80);
            calcPanel.Controls.Add(lblCalcParam);
            txtCalcParam = new TextBox();
            txtCalcParam.Text = "5";
            txtCalcParam.Location = new Point(398, 8);
            txtCalcParam.Width = 50;
            txtCalcParam.BorderStyle = BorderStyle.FixedSingle;
            txtCalcParam.Enabled = false;
            calcPanel.Controls.Add(txtCalcParam);
            // Called once here so the label, parameter box and target combo match the default
            // selection before any change event fires.
            UpdateCalcParamUI();

            btnApplyCalc = MakeSmallButton("生成运算曲线");
            btnApplyCalc.Location = new Point(456, 6);
            btnApplyCalc.Size = new Size(104, 30);
            btnApplyCalc.BackColor = ThemeBlue;
            // ApplyCalc works on the cached rows from the last plot, so it needs a plot first but
            // no new query.
            btnApplyCalc.Click += (s, e) => ApplyCalc();
            calcPanel.Controls.Add(btnApplyCalc);
            btnClearCalc = MakeSmallButton("清除运算");
            btnClearCalc.Location = new Point(566, 6);
            btnClearCalc.Size = new Size(92, 30);
            btnClearCalc.BackColor = Color.FromArgb(127, 140, 141);
            btnClearCalc.Click += (s, e) => ClearCalcSeries();
            calcPanel.Controls.Add(btnClearCalc);

            btnLegend = MakeSmallButton("隐藏图例");
            btnLegend.Location = new Point(664, 6);
            btnLegend.Size = new Size(92, 30);
            btnLegend.BackColor = Color.FromArgb(52, 73, 94);
            btnLegend.Click += (s, e) => ToggleLegend();
            calcPanel.Controls.Add(btnLegend);
            btnSettings = MakeSmallButton("图表设置");
            btnSettings.Location = new Point(762, 6);
            btnSettings.Size = new Size(92, 30);
            btnSettings.BackColor = Color.FromArgb(52, 73, 94);
            btnSettings.Click += (s, e) => OpenChartSettings();
            calcPanel.Controls.Add(btnSettings);
            btnCross = MakeSmallButton("隐藏十字线");
            btnCross.Location = new Point(862, 6);
            btnCross.Size = new Size(104, 30);
            btnCross.BackColor = Color.FromArgb(52, 73, 94);
            // The crosshair is drawn in PostPaint, so toggling only flips a flag and repaints.
            btnCross.Click += (s, e) => ToggleCross();
            calcPanel.Controls.Add(btnCross);

            chart = new Chart();
            chart.Dock = DockStyle.Fill;
            chart.BackColor = Color.White;
            chart.BorderlineColor = BorderLine;
            chart.BorderlineWidth = 1;

            ChartArea area = new ChartArea("main");
            area.BackColor = Color.White;
            area.AxisX.MajorGrid.LineColor = Color.FromArgb(235, 238, 242);
            area.AxisY.MajorGrid.LineColor = Color.FromArgb(235, 238, 242);
            area.AxisX.LineColor = BorderLine;
            area.AxisY.LineColor = BorderLine;
            area.AxisX.LabelStyle.Font = new Font("Microsoft YaHei UI", 9f);
            area.AxisY.LabelStyle.Font = new Font("Microsoft YaHei UI", 9f);
            area.AxisX.TitleFont = new Font("Microsoft YaHei UI", 9f, FontStyle.Bold);
            area.AxisY.TitleFont = new Font("Microsoft YaHei UI", 9f, FontStyle.Bold);
            area.AxisX.TitleForeColor = ThemeBlue;
            area.AxisY.TitleForeColor = ThemeBlue;
            chart.ChartAreas.Add(area);
            // The built-in legend is created disabled, and the colored legendBar above the chart
            // serves as the visible legend; SetupLegendDrag reacts only if this legend gets
            // enabled.
            chart.Legends.Add(new Legend("legend"));
            chart.Legends["legend"].Enabled = false;
            chart.Legends["legend"].Font = new Font("Microsoft YaHei UI", 9f);
            chart.Legends["legend"].BackColor = Color.FromArgb(250, 250, 252);
            chart.Legends["legend"].BorderColor = BorderLine;
            chart.Legends["legend"].BorderWidth = 1;
            chart.Legends["legend"].Alignment = StringAlignment.Near;
            right.Controls.Add(chart);
            // Docked last, so the fill takes only the space below the title, legend and calculation bars.
            chart.BringToFront();
            SetupLegendDrag();
            // This is the second MouseMove handler; the one added in SetupLegendDrag runs first,
            // and Chart_MouseMove skips its work while a legend drag is in progress.
            chart.MouseMove += Chart_MouseMove;
            chart.MouseClick += Chart_MouseClick;
            // Leaving the chart clears the crosshair; the repaint removes the dashed lines drawn
            // last time.
            chart.MouseLeave += (s, e) => { crossPos = new PointF(-1, -1); chart.Invalidate(); };
            chart.PostPaint += Chart_PostPaint;

            // ---------------- 展开按钮（折叠时显示）----------------
            btnExpand = MakeIconButton("展开配置", 2); // 右箭头图标
            btnExpand.Location = new Point(4, 50);
            btnExpand.Size = new Size(110, 32);
            btnExpand.FlatStyle = FlatStyle.Flat;
            btnExpand.FlatAppearance.BorderSize = 0;
            btnExpand.BackColor = ThemeBlue;
            btnExpand.ForeColor = Color.White;
            btnExpand.Font = new Font("Microsoft YaHei UI", 9f, FontStyle.Bold);
            btnExpand.Cursor = Cursors.Hand;
            btnExpand.Visible = false;
            btnExpand.Click += (s, e) =>
            {
                left.Visible = true;
                LayoutPanels(left, right, splitterRef);
                btnExpand.Visible = false;
            };
            // The expand button is a child of the right panel, because the left panel is hidden
            // exactly when this button is needed.
            right.Controls.Add(btnExpand);
            btnExpand.BringToFront();

            // 按当前左面板宽度排版其内控件
            LayoutLeftPanel();

        }

        // ---------------- 图例拖拽 ----------------
        private void SetupLegendDrag()
        {
            // A left press starts a drag only on the built-in legend's area, and only while that
            // legend is enabled.
            chart.MouseDown += (s, e) =>
            {
                if (e.Button != MouseButtons.Left) return;
                try
                {
                    Legend leg = chart.Legends["legend"];
                    if (!leg.Enabled) return;
                    HitTestResult ht = chart.HitTest(e.X, e.Y);
                    if (ht != null && ht.ChartElementType == ChartElementType.LegendArea)
                    {
                        draggingLegend = true;
                        dragStart = e.Location;
                        chart.Cursor = Cursors.Hand;
                    }
                }
                catch { }
            };
            chart.MouseMove += (s, e) =>
            {
                if (!draggingLegend) return;
                try
                {
                    // Chart size is used as a divisor below, so a zero-sized chart leaves the
                    // legend where it is.
                    if (chart.Width <= 0 || chart.Height <= 0) return;
                    Legend leg = chart.Legends["legend"];
                    ElementPosition pos = leg.Position;
                    // Legend positions are in percent of the chart. Turning Auto off keeps the
                    // chart from moving the legend back on the next layout.
                    pos.Auto = false;
                    float dx = e.X - dragStart.X;
                    float dy = e.Y - dragStart.Y;
                    // Converts the pixel delta to percent. A 40 px move on an 800 px wide chart
                    // adds 5 to X.
                    pos.X += dx / chart.Width * 100f;
                    pos.Y += dy / chart.Height * 100f;
                    // Keeps the legend roughly within the chart: X no further left than its own
                    // width and no further right than 98, Y between 0 and 98.
                    if (pos.X < -pos.Width) pos.X = -pos.Width + 2;
                    if (pos.X > 100) pos.X = 98;
                    if (pos.Y < 0) pos.Y = 0;
                    if (pos.Y > 100) pos.Y = 98;
                    dragStart = e.Location;
                    chart.Invalidate();
                }
                catch { draggingLegend = false; }
            };
            // Any button release ends the drag and restores the cursor, even if the press was not
            // on the legend.
            chart.MouseUp += (s, e) =>
            {
                draggingLegend = false;
                chart.Cursor = Cursors.Default;
            };
        }

        // 鼠标移动：更新十字线
        private void Chart_MouseMove(object sender, MouseEventArgs e)
        {
            // Updates the crosshair position for PostPaint. It does nothing during a legend drag,
            // so the two mouse-move handlers don't both repaint.
            if (draggingLegend) return;
            try
            {
                ChartArea area = chart.ChartAreas["main"];
                bool inArea = IsInPlotArea(e.Location, area);
                // Outside the inner plot rectangle the position becomes (-1,-1), which hides the
                // crosshair.
                PointF newPos = inArea ? new PointF(e.X, e.Y) : new PointF(-1, -1);
                // Repaints only when the position really changed, so a stationary mouse causes no
                // extra chart redraws.
                if (newPos.X != crossPos.X || newPos.Y != crossPos.Y)
                {
                    crossPos = newPos;
                    // 十字线在 PostPaint 里绘制，这里只需重绘
                    chart.Invalidate();
                }
            }
            catch { }
        }

        // 鼠标点击：点击数据点时弹浮出窗口（曲线名、X、Y）
        private void Chart_MouseClick(object sender, MouseEventArgs e)
        {
            // A left click on a data point opens the value tip for that point, and a click
            // anywhere else closes any open tip.
            if (e.Button != MouseButtons.Left) return;
            try
            {
                HitTestResult ht = chart.HitTest(e.X, e.Y);
                // PointIndex is checked against the series' point count before indexing, so a
                // stale hit-test result cannot index past the end.
                if (ht != null && ht.ChartElementType == ChartElementType.DataPoint
                    && ht.Series != null && ht.PointIndex >= 0 && ht.PointIndex < ht.Series.Points.Count)
                {
                    ShowFloatTip(e.Location, ht.Series.Name, ht.Series.Points[ht.PointIndex], ht.PointIndex);
                }
                else
                {
                    CloseFloatTip();
                }
            }
            catch { }
        }

        // PostPaint：在绘制后画十字线（GDI+ 绘制不累积）
        private void Chart_PostPaint(object sender, ChartPaintEventArgs e)
        {
            // PostPaint is raised for several chart elements; drawing only when the element is the
            // chart itself draws the lines once per paint, over the whole chart.
            if (e.ChartElement != chart) return;
            if (!showCross || crossPos.X < 0) return;
            try
            {
                ChartArea area = chart.ChartAreas["main"];
                RectangleF inner = GetPlotAreaRect(area);
                // An empty rectangle happens when the area's inner plot position is not usable
                // yet; nothing is drawn then.
                if (inner.Width <= 0 || inner.Height <= 0) return;
                // 十字线限制在 plot 区域内
                if (!inner.Contains(crossPos)) return;

                // A semi-transparent grey (alpha 150) dashed pen spans the full width and height
                // of the plot rectangle through the mouse position.
                using (Pen pen = new Pen(Color.FromArgb(150, 90, 90, 90)))
                {
                    pen.DashStyle = System.Drawing.Drawing2D.DashStyle.Dash;
                    Graphics g = e.ChartGraphics.Graphics;
                    g.DrawLine(pen, inner.Left, crossPos.Y, inner.Right, crossPos.Y);
                    g.DrawLine(pen, crossPos.X, inner.Top, crossPos.X, inner.Bottom);
                }
            }
            catch { }
        }

        // 获取 plot 区域的屏幕矩形
        private RectangleF GetPlotAreaRect(ChartArea area)
        {
            // 用 area.Position 和图表尺寸换算
            ElementPosition outer = area.Position;
            ElementPosition inner = area.InnerPlotPosition;
            if (outer == null || inner == null) return RectangleF.Empty;
            if (inner.Width <= 0 || inner.Height <= 0) return RectangleF.Empty;
            // Turns the area's percent-based position and the inner plot's percent-of-area
            // position into pixels. For an 800x600 chart with the area at (0,0,100,100) and the
            // inner plot at (10,5,85,80), the result is x 80, y 30, width 680, height 480.
            float cw = chart.Width, ch = chart.Height;
            float areaX = cw * outer.X / 100f;
            float areaY = ch * outer.Y / 100f;
            float areaW = cw * outer.Width / 100f;
            float areaH = ch * outer.Height / 100f;
            float plotX = areaX + areaW * inner.X / 100f;
            float plotY = areaY + areaH * inner.Y / 100f;
            float plotW = areaW * inner.Width / 100f;
            float plotH = areaH * inner.Height / 100f;
            return new RectangleF(plotX, plotY, plotW, plotH);
        }

        /// <summary>
        /// Returns false while the plot rectangle is empty, so no crosshair appears before the
        /// chart has been laid out.
        /// </summary>
        private bool IsInPlotArea(Point p, ChartArea area)
        {
            RectangleF inner = GetPlotAreaRect(area);
            if (inner.Width <= 0 || inner.Height <= 0) return false;
            return inner.Contains(p);
        }

        // 数据点浮出窗口
        private void ShowFloatTip(Point chartPoint, string seriesName, System.Windows.Forms.DataVisualization.Charting.DataPoint dp, int pointIndex)
        {
            // Only one tip is open at a time; a new click replaces the old window.
            CloseFloatTip();

            string xStr;
            // X text rules: a point with an axis label shows that label; an X value strictly
            // between 1000 and 400000 is read with DateTime.FromOADate and shown to the second;
            // any other X is shown with up to four decimals.
            if (!string.IsNullOrEmpty(dp.AxisLabel))
                xStr = dp.AxisLabel;
            else if (dp.XValue > 1000 && dp.XValue < 400000)
            {
                try { xStr = DateTime.FromOADate(dp.XValue).ToString("yyyy-MM-dd HH:mm:ss"); }
                catch { xStr = dp.XValue.ToString("0.####"); }
            }
            else
                xStr = dp.XValue.ToString("0.####");

            // Only the first Y value is shown, with up to four decimals; a point without Y values
            // shows N/A.
            string yStr = dp.YValues.Length > 0 ? dp.YValues[0].ToString("0.####") : "N/A";
            string idxStr = pointIndex.ToString();

            // A borderless, topmost form that is not shown in the taskbar and sizes itself to the
            // 2x4 table of labels.
            Form tip = new Form();
            tip.FormBorderStyle = FormBorderStyle.None;
            tip.ShowInTaskbar = false;
            tip.TopMost = true;
            tip.StartPosition = FormStartPosition.Manual;
            tip.BackColor = Color.FromArgb(48, 56, 66);
            tip.AutoSize = true;
            tip.Padding = new Padding(10, 8, 10, 8);
            tip.Font = new Font("Microsoft YaHei UI", 9f);

            TableLayoutPanel tbl = new TableLayoutPanel();
            tbl.AutoSize = true;
            tbl.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            tbl.ColumnCount = 2;
            tbl.RowCount = 4;
            tbl.Dock = DockStyle.Fill;
            tip.Controls.Add(tbl);

            AddTipCell(tbl, 0, 0, "曲线:", true, Color.White);
            AddTipCell(tbl, 1, 0, seriesName, false, Color.FromArgb(110, 190, 255));
            AddTipCell(tbl, 0, 1, "X:", true, Color.White);
            AddTipCell(tbl, 1, 1, xStr, false, Color.White);
            AddTipCell(tbl, 0, 2, "Y:", true, Color.White);
            AddTipCell(tbl, 1, 2, yStr, false, Color.FromArgb(255, 220, 120));
            AddTipCell(tbl, 0, 3, "序号:", true, Color.White);
            AddTipCell(tbl, 1, 3, idxStr, false, Color.White);

            Point screenPoint = chart.PointToScreen(chartPoint);
            // Places the tip 16 px right of and below the clicked point, in screen coordinates.
            tip.Location = new Point(screenPoint.X + 16, screenPoint.Y + 16);
            // Clicking elsewhere, which deactivates the tip window, closes it again.
            tip.Deactivate += (s, e) => CloseFloatTip();
            tip.Show();
            floatTip = tip;

            // Runs after Show so that the auto-sized width and height are known. The tip flips to
            // the left or above the point when it would run past the screen's working area.
            Screen scr = Screen.FromPoint(screenPoint);
            if (tip.Location.X + tip.Width > scr.WorkingArea.Right)
                tip.Location = new Point(screenPoint.X - tip.Width - 16, tip.Location.Y);
            if (tip.Location.Y + tip.Height > scr.WorkingArea.Bottom)
                tip.Location = new Point(tip.Location.X, screenPoint.Y - tip.Height - 16);
        }

        private void AddTipCell(TableLayoutPanel tbl, int col, int row, string text, bool bold, Color color)
        {
            // One auto-sized label in the given cell; bold is used for the caption column and
            // regular for the values.
            Label lbl = new Label();
            lbl.Text = text;
            lbl.AutoSize = true;
            lbl.Margin = new Padding(2);
            lbl.ForeColor = color;
            lbl.Font = new Font("Microsoft YaHei UI", 9f, bold ? FontStyle.Bold : FontStyle.Regular);
            lbl.BackColor = Color.Transparent;
            tbl.Controls.Add(lbl, col, row);
        }

        private void CloseFloatTip()
        {
            if (floatTip != null)
            {
                // The field is cleared before Close because closing can raise Deactivate, which
                // calls back here; with the field already null, that nested call does nothing.
                Form tip = floatTip;
                floatTip = null;
                try { tip.Close(); } catch { }
            }
        }

        // 工具栏按钮: 边框 + 图标 + 文字，图标和文字整体居中
        private Button MakeToolButton(string text)
        {
            // White flat button with a thin border and normal caption text, styled like the icon
            // buttons.
            Button b = new Button();
            b.Text = text;
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderColor = BorderLine;
            b.FlatAppearance.BorderSize = 1;
            b.BackColor = Color.White;
            b.ForeColor = Color.FromArgb(60, 70, 80);
            b.Font = new Font("Microsoft YaHei UI", 9f);
            b.Cursor = Cursors.Hand;
            return b;
        }

        private Button MakeIconButton(string text, int iconType)
        {
            // The caption is kept in Tag and Text stays empty, so the button's own text painting
            // does not overlap the custom icon and caption drawn in the Paint handler below.
            Button b = new Button();
            b.Text = "";
            b.Tag = text;
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderColor = BorderLine;
            b.FlatAppearance.BorderSize = 1;
            b.BackColor = Color.White;
            b.ForeColor = Color.FromArgb(60, 70, 80);
            b.Font = new Font("Microsoft YaHei UI", 9f);
            b.Cursor = Cursors.Hand;

            // Paints after the default button painting. Changing Tag, as TogglePin does, changes
            // the drawn caption on the next repaint.
            b.Paint += (s, e) =>
            {
                Button btn = (Button)s;
                Graphics g = e.Graphics;

                // 计算图标+文字的总宽度，整体居中
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;
                string caption = btn.Tag as string;
                // With no caption in Tag nothing is drawn, and the button shows only its border.
                if (string.IsNullOrEmpty(caption)) return;
                SizeF txtSize = g.MeasureString(caption, btn.Font);
                int iconW = 22; // 图标区域宽度
                int textX = iconW;
                int totalW = iconW + (int)Math.Ceiling(txtSize.Width);
                // Centres icon plus text as one block. A 200 px wide button with 28 px of text
                // gives totalW 50 and startX 75; a caption wider than the button is pinned 2 px
                // from the left edge.
                int startX = (btn.ClientSize.Width - totalW) / 2;
                if (startX < 2) startX = 2;
                // The icon fits a 16x16 box, so cy centres that box vertically.
                int cy = (btn.ClientSize.Height - 16) / 2;

                // 画图标
                using (Pen pen = new Pen(btn.ForeColor, 2f))
                {
                    pen.StartCap = System.Drawing.Drawing2D.LineCap.Round;
                    pen.EndCap = System.Drawing.Drawing2D.LineCap.Round;
                    // Icon strokes use coordinates inside the 16x16 box at (startX, cy): type 0 is
                    // a left arrow, 1 a pin (circle, stem and base), and any other value a right
                    // arrow.
                    if (iconType == 0) // 左箭头
                    {
                        g.DrawLine(pen, startX + 13, cy + 8, startX + 3, cy + 8);
                        g.DrawLine(pen, startX + 3, cy + 8, startX + 8, cy + 3);
                        g.DrawLine(pen, startX + 3, cy + 8, startX + 8, cy + 13);
                    }
                    else if (iconType == 1) // 图钉
                    {
                        g.DrawEllipse(pen, startX + 5, cy + 1, 6, 6);
                        g.DrawLine(pen, startX + 8, cy + 7, startX + 8, cy + 13);
                        g.DrawLine(pen, startX + 4, cy + 13, startX + 12, cy + 13);
                    }
                    else // 右箭头
                    {
                        g.DrawLine(pen, startX + 3, cy + 8, startX + 13, cy + 8);
                        g.DrawLine(pen, startX + 13, cy + 8, startX + 8, cy + 3);
                        g.DrawLine(pen, startX + 13, cy + 8, startX + 8, cy + 13);
                    }
                }

                // 画文字
                using (SolidBrush brush = new SolidBrush(btn.ForeColor))
                {
                    // The caption starts 22 px (iconW) after the icon's box and is centred
                    // vertically using its measured height.
                    g.DrawString(caption, btn.Font, brush, startX + textX, (btn.ClientSize.Height - txtSize.Height) / 2);
                }
            };
            return b;
        }

        private ComboBox MakeCombo()
        {
            ComboBox c = new ComboBox();
            // DropDownList allows only listed items, so SelectedItem is always one of the names
            // loaded from the server.
            c.DropDownStyle = ComboBoxStyle.DropDownList;
            c.FlatStyle = FlatStyle.Flat;
            c.BackColor = Color.White;
            return c;
        }

        private Button MakeSmallButton(string text)
        {
            Button b = new Button();
            b.Text = text;
            b.FlatStyle = FlatStyle.Flat;
            b.FlatAppearance.BorderSize = 0;
            b.ForeColor = Color.White;
            b.Font = new Font("Microsoft YaHei UI", 9f, FontStyle.Bold);
            b.Cursor = Cursors.Hand;
            return b;
        }

        private void AddLabel(Control parent, string text, int x, int y)
        {
            Label l = new Label();
            l.Text = text;
            // Right-aligned 84 px label shifted down 4 px, so its text lines up with an input box
            // placed at the same y; inputs then start 88 px to the right.
            l.Location = new Point(x, y + 4);
            l.AutoSize = false;
            l.Width = 84;
            l.Height = 24;
            l.TextAlign = ContentAlignment.MiddleRight;
            l.ForeColor = Color.FromArgb(60, 70, 80);
            parent.Controls.Add(l);
        }

        // X 列 "端口:" / Y 列 "密码:" 用的窄 label（标签窄、避免挤压输入框）
        private void AddNarrowLabel(Control parent, string text, int x, int y)
        {
            Label l = new Label();
            l.Text = text;
            l.Location = new Point(x, y + 4);
            l.AutoSize = false;
            l.Width = 38;
            l.Height = 24;
            l.TextAlign = ContentAlignment.MiddleRight;
            l.ForeColor = Color.FromArgb(60, 70, 80);
            parent.Controls.Add(l);
        }

        /// <summary>
        /// Same as AddLabel but 90 px wide.
        /// </summary>
        private void AddLabel3(Control parent, string text, int x, int y)
        {
            Label l = new Label();
            l.Text = text;
            l.Location = new Point(x, y + 4);
            l.AutoSize = false;
            l.Width = 90;
            l.Height = 24;
            l.TextAlign = ContentAlignment.MiddleRight;
            l.ForeColor = Color.FromArgb(60, 70, 80);
            parent.Controls.Add(l);
        }

        private TextBox AddText(Control parent, string text, int x, int y, int width)
        {
            return AddText(parent, text, x, y, width, false);
        }

        private TextBox AddText(Control parent, string text, int x, int y, int width, bool password)
        {
            TextBox t = new TextBox();
            t.Text = text;
            t.Location = new Point(x, y);
            t.Width = width;
            t.BorderStyle = BorderStyle.FixedSingle;
            // The password variant only masks the text on screen; Text still holds the plain value
            // that SaveConfigFromFields stores.
            t.UseSystemPasswordChar = password;
            parent.Controls.Add(t);
            return t;
        }

        // ----- 左右区域布局 -----
        // 拆分条在 [leftWidth, leftWidth+5)，用户拖拽调整左面板宽度
        private void LayoutPanels(Panel leftP, Panel rightP, Panel splitterP)
        {
            // Splits the client area: left panel at x 0 if visible, a 5 px splitter right after
            // it, and the right panel filling the rest to the right edge.
            int totalW = ClientSize.Width;
            int totalH = ClientSize.Height;
            // Skips layout when the client area is under 100 px in either direction, e.g. while
            // minimised, so panels are not shrunk to nothing.
            if (totalW < 100 || totalH < 100) return;

            // A hidden left panel counts as width 0, but its Width property is kept, so expanding
            // restores the previous width.
            int leftW = leftP.Visible ? leftP.Width : 0;

            if (leftW > 0)
            {
                leftP.Location = new Point(0, 0);
                leftP.Size = new Size(leftW, totalH);
                // 左面板内边距
                leftP.Padding = new Padding(12, 8, 12, 8);
                splitterP.Location = new Point(leftW, 0);
                splitterP.Size = new Size(5, totalH);
                splitterP.Visible = true;
                rightP.Location = new Point(leftW + 5, 0);
            }
            else
            {
                splitterP.Visible = false;
                rightP.Location = new Point(0, 0);
            }
            // The right panel's width is whatever remains: with a 380 px left panel in a 1200 px
            // client area it starts at x 385 and is 815 px wide.
            rightP.Size = new Size(totalW - rightP.Location.X, totalH);
        }

        // 左面板按可用宽度 eff 排版：左列约占 54%，右列（端口/密码/条数）紧随其后；
        // 整行控件占满 eff，成对按钮各占一半
        private void LayoutLeftPanel()
        {
            try
            {
                // Stretches the left-panel controls to its width. With a 380 px client width, eff
                // = 360, inputX = 96, fullW = 272, leftColW = 194, halfW = 94 raised to 100,
                // rightLabelX = 202, rightInputX = 252, rightW = 116 and btnHalfW = 176.
                int leftClientW = Math.Max(left.ClientSize.Width, MinLeftLayoutW);
                int entry = 8;
                int eff = leftClientW - 12 - entry;
                int inputX = entry + 88;
                int fullW = eff - 88;
                int gap = 12;
                // About 54% of the usable width goes to the left column (label plus
                // host/user/order field); the right column gets a 38 px label and the remainder.
                int leftColW = (int)(eff * 0.54);
                int halfW = leftColW - 88 - gap;
                if (halfW < 100) halfW = 100;
                int rightLabelX = entry + leftColW;
                int rightInputX = rightLabelX + 38 + gap;
                int rightW = eff - leftColW - 38 - gap;
                if (rightW < 90) rightW = 90;
                // Half width for paired buttons with an 8 px gap between the two halves.
                int btnHalfW = (eff - 8) / 2;
                btnCollapse.Location = new Point(entry, 4);
                btnCollapse.Size = new Size(btnHalfW, 30);
                btnPin.Location = new Point(entry + btnHalfW + 8, 4);
                btnPin.Size = new Size(eff - btnHalfW - 8, 30);
                // Only x and width change here; the y values repeat the ones InitUI reached with
                // its running cursor.
                txtHost.Location = new Point(inputX, 74);
                txtHost.Width = halfW;
                txtPort.Location = new Point(rightInputX, 74);
                txtPort.Width = rightW;
                txtUser.Location = new Point(inputX, 110);
                txtUser.Width = halfW;
                txtPassword.Location = new Point(rightInputX, 110);
                txtPassword.Width = rightW;
                cmbDatabase.Location = new Point(inputX, 146);
                cmbDatabase.Width = fullW;
                btnConnect.Location = new Point(entry, 184);
                btnConnect.Width = eff;
                cmbOrder.Location = new Point(inputX, 260);
                cmbOrder.Width = halfW;
                txtLimit.Location = new Point(rightInputX, 260);
                txtLimit.Width = rightW;
                txtOffset.Location = new Point(inputX, 296);
                txtOffset.Width = fullW;
                txtTailOffset.Location = new Point(inputX, 338);
                txtTailOffset.Width = fullW;
                cmbTable.Location = new Point(inputX, 410);
                cmbTable.Width = fullW;
                cmbX.Location = new Point(inputX, 446);
                cmbX.Width = fullW;
                cmbXType.Location = new Point(inputX, 482);
                cmbXType.Width = fullW;
                lbY.Location = new Point(inputX, 518);
                lbY.Width = fullW;
                dgvFilter.Location = new Point(entry, 676);
                dgvFilter.Width = eff;
                // Three rule buttons share the width with 8 px gaps; the last one takes the
                // rounding remainder so the row ends exactly at eff.
                int btnAreaW = (eff - 16) / 3;
                btnAddRule.Location = new Point(entry, 824);
                btnAddRule.Width = btnAreaW;
                btnDelRule.Location = new Point(entry + btnAreaW + 8, 824);
                btnDelRule.Width = btnAreaW;
                btnClear.Location = new Point(entry + btnAreaW * 2 + 16, 824);
                btnClear.Width = eff - btnAreaW * 2 - 16;
                btnPlot.Location = new Point(entry, 862);
                btnPlot.Width = btnHalfW;
                btnSave.Location = new Point(entry + btnHalfW + 8, 862);
                btnSave.Width = eff - btnHalfW - 8;
                lblStatus.Location = new Point(entry, 914);
                lblStatus.Width = eff;

                // 所有列尾 label（端口: 密码: 条数: 跳过前 N 行 / 从最新…作为查询起点）
                SetLabelX("端口:", rightLabelX);
                SetLabelX("密码:", rightLabelX);
                SetLabelX("条数:", rightLabelX);
                // The offset hint is moved just past the right edge of the offset box, and the
                // start-point hint lines up under its box.
                SetLabelX("跳过前 N 行", inputX + fullW + 8);
                SetLabelX("从最新数据往回数 N 条作为查询起点", inputX);
            }
            catch { }
        }

        /// <summary>
        /// Finds a left-panel label by its exact text. If a caption in InitUI changes and this
        /// lookup is not updated, it returns null and SetLabelX silently leaves the label in place.
        /// </summary>
        private Label FindLabel(string text)
        {
            foreach (Control c in left.Controls)
                if (c is Label && c.Text == text) return (Label)c;
            return null;
        }

        private void SetLabelX(string text, int x)
        {
            Label l = FindLabel(text);
            if (l != null) l.Location = new Point(x, l.Location.Y);
        }

        // ----- 钉住切换 -----
        private void TogglePin()
        {
            // Flips the pin state, swaps the colours, and changes the caption through Tag, which
            // MakeIconButton's Paint handler draws.
            pinned = !pinned;
            if (pinned)
            {
                btnPin.BackColor = ThemeBlue;
                btnPin.ForeColor = Color.White;
                btnPin.Tag = "已钉住";
            }
            else
            {
                btnPin.BackColor = Color.White;
                btnPin.ForeColor = Color.FromArgb(60, 70, 80);
                btnPin.Tag = "钉住";
            }
        }

        // ----- 拆分条拖拽 -----
        private void SetupSplitterDrag(Panel splitterP)
        {
            // dragging, startX and startWidth are captured by the three handlers below, so each
            // splitter has its own drag state without extra fields.
            bool dragging = false;
            int startX = 0, startWidth = 0;
            splitterP.MouseDown += (s, e) =>
            {
                // While pinned, a press on the splitter does not start a drag, so the left width
                // stays fixed.
                if (pinned) return;
                dragging = true;
                startX = e.X;
                startWidth = left.Width;
                // Capturing the mouse keeps move and up events coming to the splitter even when
                // the pointer leaves its 5 px strip.
                splitterP.Capture = true;
            };
            splitterP.MouseMove += (s, e) =>
            {
                if (!dragging) return;
                // New width is the start width plus the horizontal travel, clamped to 380..800 px,
                // and the panels are laid out again on each move.
                int newW = startWidth + (e.X - startX);
                if (newW < MinLeftLayoutW) newW = MinLeftLayoutW;
                if (newW > 800) newW = 800;
                left.Width = newW;
                LayoutPanels(left, right, splitterP);
            };
            splitterP.MouseUp += (s, e) =>
            {
                dragging = false;
                splitterP.Capture = false;
            };
        }

        // ================================================================
        //  连接与数据库切换
        // ================================================================
        private void FillConnFields()
        {
            // Copies the saved connection settings into the inputs and seeds the database combo
            // with only the saved name; the full list is fetched later by ConnectAndLoad.
            txtHost.Text = config.Host;
            txtPort.Text = config.Port;
            txtUser.Text = config.User;
            txtPassword.Text = config.Password;
            cmbDatabase.Items.Clear();
            if (!string.IsNullOrEmpty(config.Database))
            {
                cmbDatabase.Items.Add(config.Database);
                cmbDatabase.SelectedIndex = 0;
            }
        }

        // 把输入框内容写回配置并保存
        private void SaveConfigFromFields()
        {
            // Host, port and user are trimmed but the password is stored exactly as typed, since
            // spaces may belong to it.
            config.Host = txtHost.Text.Trim();
            config.Port = txtPort.Text.Trim();
            config.User = txtUser.Text.Trim();
            config.Password = txtPassword.Text;
            // The selected item wins over typed text; typed text is used only when nothing is
            // selected, and an empty result is stored as "".
            object sel = cmbDatabase.SelectedItem;
            string dbSel = sel == null ? null : sel.ToString();
            if (string.IsNullOrEmpty(dbSel))
                dbSel = cmbDatabase.Text.Trim();
            config.Database = dbSel == null ? "" : dbSel;
            // A failed save is ignored, so connecting still works when the config file cannot be
            // written.
            try { config.Save(configPath); }
            catch { }
        }

        private void SetStatus(string text, bool error)
        {
            lblStatus.Text = text;
            lblStatus.ForeColor = error ? Color.FromArgb(192, 57, 43) : Color.FromArgb(39, 120, 60);
        }

        // 保存输入框配置后连接到配置中的数据库
        private MySqlConnection OpenConn()
        {
            // This overload stores the current inputs first, so a query always uses what is on
            // screen, and then connects to the database held in config.
            SaveConfigFromFields();
            return OpenConn(config.Database);
        }

        private MySqlConnection OpenConn(string db)
        {
            try
            {
                // Builds the connection from config plus the given database; an empty db connects
                // without a default database, which ConnectAndLoad needs for SHOW DATABASES.
                MySqlConnectionStringBuilder b = new MySqlConnectionStringBuilder();
                b.Server = config.Host;
                // A port that is not an unsigned number makes uint.Parse throw, which lands in the
                // catch below like any connection failure.
                b.Port = uint.Parse(config.Port);
                b.UserID = config.User;
                b.Password = config.Password;
                if (!string.IsNullOrEmpty(db))
                    b.Database = db;
                b.CharacterSet = config.Charset;
                b.ConnectionTimeout = 10;
                MySqlConnection conn = new MySqlConnection(b.ConnectionString);
                conn.Open();
                return conn;
            }
            catch (Exception ex)
            {
                // Every failure here both sets the status line and shows a modal error, and
                // callers get null, so each caller must test for null before using the connection.
                SetStatus("连接失败: " + ex.Message, true);
                MessageBox.Show(this, "无法连接数据库:\n" + ex.Message, "连接失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return null;
            }
        }

        /// <summary>
        /// Two-step connect. A connection without a database lists all databases and selects the
        /// saved one (or the first); then a second connection to that database loads its tables.
        /// </summary>
        private void ConnectAndLoad()
        {
            SaveConfigFromFields();

            // OpenConn("") already reports its own errors, so a null return just stops here.
            MySqlConnection metaConn = OpenConn("");
            if (metaConn == null) return;

            try
            {
                // 1) 在 metaConn 里读出大库列表（必须在切库开连接之前读完）
                List<string> dbs = new List<string>();
                using (MySqlCommand cmd = new MySqlCommand("SHOW DATABASES", metaConn))
                using (IDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                        dbs.Add(r.GetString(0));
                }

                string savedDb = config.Database;
                // loadingDbs stays true while the combo is refilled and reselected, so
                // DatabaseSelected does not open a connection for each change.
                loadingDbs = true;
                cmbDatabase.Items.Clear();
                foreach (string it in dbs) cmbDatabase.Items.Add(it);
                // The saved database is reselected when the server still lists it; otherwise the
                // first database in SHOW DATABASES order is chosen.
                int idx = dbs.IndexOf(savedDb);
                if (idx >= 0)
                    cmbDatabase.SelectedIndex = idx;
                else if (dbs.Count > 0)
                    cmbDatabase.SelectedIndex = 0;
                loadingDbs = false;

                // The saved database is replaced by what is actually selected. An empty server
                // list leaves it null, and the method stops with a status message.
                config.Database = cmbDatabase.SelectedItem == null ? null : cmbDatabase.SelectedItem.ToString();
                if (string.IsNullOrEmpty(config.Database))
                {
                    SetStatus("连接成功，但没有可用数据库", true);
                    return;
                }
                // 先把数据库保存（不依赖之后的表加载能否成功）
                try { config.Save(configPath); } catch { }
            }
            catch (Exception ex)
            {
                SetStatus("读取数据库列表失败: " + ex.Message, true);
                return;
            }
            finally
            {
                // The metadata connection is closed on every path, including the early returns
                // inside try.
                metaConn.Close();
            }

            // 2) 用选中的数据库建独立连接，确保后续切库真实生效
            MySqlConnection dataConn = OpenConn(config.Database);
            // The table list is read on a fresh connection opened with the chosen database as its
            // default.
            if (dataConn == null) return;
            try
            {
                LoadTables(dataConn);
            }
            finally
            {
                dataConn.Close();
            }
        }

        // 用户切换数据库：新开一个指向新数据库的连接并重新加载表
        private void DatabaseSelected()
        {
            // Ignores the selection changes ConnectAndLoad makes while refilling the list.
            if (loadingDbs) return;
            object sel = cmbDatabase.SelectedItem;
            string db = sel == null ? null : sel.ToString();
            // Falls back to the typed text, so pressing Enter after typing a name works even when
            // that name is not in the list.
            if (string.IsNullOrEmpty(db))
                db = cmbDatabase.Text.Trim();
            if (string.IsNullOrEmpty(db)) return;

            // SaveConfigFromFields stores whatever the combo currently shows, and the next line
            // sets the database explicitly to the name resolved above before saving again.
            SaveConfigFromFields();  // 先保存其他字段
            config.Database = db;
            try { config.Save(configPath); }
            catch { }

            MySqlConnection dataConn = OpenConn(db);
            if (dataConn == null) return;
            try
            {
                LoadTables(dataConn);
            }
            finally
            {
                dataConn.Close();
            }
        }

        /// <summary>
        /// Replaces the table list with SHOW TABLES output. Selecting index 0 raises TableSelected,
        /// which opens its own connection to load that table's columns.
        /// </summary>
        private void LoadTables(MySqlConnection conn)
        {
            try
            {
                List<string> tables = new List<string>();
                using (MySqlCommand cmd = new MySqlCommand("SHOW TABLES", conn))
                using (IDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                        tables.Add(r.GetString(0));
                }
                cmbTable.Items.Clear();
                foreach (string tb in tables)
                    cmbTable.Items.Add(tb);
                // An empty database leaves no table selected, so the X, Y and filter lists keep
                // the previous table's columns.
                if (tables.Count > 0)
                    cmbTable.SelectedIndex = 0;
                SetStatus("已连接，共 " + tables.Count + " 张表", false);
            }
            catch (Exception ex)
            {
                SetStatus("读取表列表失败: " + ex.Message, true);
            }
        }

        private void TableSelected()
        {
            // Runs on every table change: reads the table's column names and resets everything
            // that depends on them.
            string table = cmbTable.SelectedItem as string;
            if (string.IsNullOrEmpty(table)) return;

            // Uses the parameterless OpenConn, which connects to config.Database, the database
            // that DatabaseSelected or ConnectAndLoad stored last.
            MySqlConnection conn = OpenConn();
            if (conn == null) return;
            try
            {
                List<string> cols = new List<string>();
                // LIMIT 0 returns no rows, but the reader still exposes the column names and
                // count. The table name is backtick-quoted after escaping.
                using (MySqlCommand cmd = new MySqlCommand("SELECT * FROM `" + EscapeIdent(table) + "` LIMIT 0", conn))
                using (IDataReader r = cmd.ExecuteReader())
                {
                    for (int i = 0; i < r.FieldCount; i++)
                        cols.Add(r.GetName(i));
                }
                // allColumns now matches the new table, so AddRule defaults to its first column.
                allColumns = cols;

                cmbX.Items.Clear();
                foreach (string c in cols) cmbX.Items.Add(c);
                if (cols.Count > 0) cmbX.SelectedIndex = 0;

                lbY.Items.Clear();
                foreach (string c in cols) lbY.Items.Add(c);
                {
                    // The filter's column dropdown gets the new names and all rules are removed,
                    // since old rules may name columns this table does not have.
                    DataGridViewComboBoxColumn col0 = (DataGridViewComboBoxColumn)dgvFilter.Columns[0];
                    col0.Items.Clear();
                    foreach (string c in cols) col0.Items.Add(c);
                    dgvFilter.Rows.Clear();
                }
            }
            catch (Exception ex)
            {
                SetStatus("读取列失败: " + ex.Message, true);
            }
            finally
            {
                conn.Close();
            }
        }

        /// <summary>
        /// Doubles each backtick so a name can sit inside backtick quotes, e.g. a`b becomes `a``b`
        /// once the caller adds the outer quotes.
        /// </summary>
        private static string EscapeIdent(string name)
        {
            return name.Replace("`", "``");
        }

        // ================================================================
        //  过滤规则
        // ================================================================
        private class FilterItem
        {
            /// <summary>
            /// SQL fragment for one rule, with its values as @-named parameters.
            /// </summary>
            public string Cond;
            /// <summary>
            /// True when this rule is joined to the following rule with OR.
            /// </summary>
            public bool IsOr;
            /// <summary>
            /// Parameters created for Cond; DoPlot adds them to the command in rule order.
            /// </summary>
            public List<MySqlParameter> Args = new List<MySqlParameter>();
        }

        /// <summary>
        /// Adds a rule row prefilled with the first column, "=" and AND; it refuses until a table
        /// has been loaded.
        /// </summary>
        private void AddRule()
        {
            if (allColumns.Count == 0)
            {
                MessageBox.Show(this, "请先连接并选择存储表", "提示");
                return;
            }
            int ri = dgvFilter.Rows.Add();
            dgvFilter.Rows[ri].Cells[0].Value = allColumns[0];
            dgvFilter.Rows[ri].Cells[1].Value = "=";
            dgvFilter.Rows[ri].Cells[3].Value = "AND";
        }

        private void DelRule()
        {
            // Removes the first selected row, or the last row when none is selected; with no rows
            // it does nothing.
            if (dgvFilter.SelectedRows.Count > 0)
                dgvFilter.Rows.Remove(dgvFilter.SelectedRows[0]);
            else if (dgvFilter.Rows.Count > 0)
                dgvFilter.Rows.RemoveAt(dgvFilter.Rows.Count - 1);
        }

        /// <summary>
        /// Turns one grid row into a condition, or returns null to skip the row: a missing column
        /// or operator, an empty value for value-taking operators, and a BETWEEN value without
        /// exactly one comma all skip it.
        /// </summary>
        private string BuildFilterCondition(DataGridViewRow row, List<MySqlParameter> args)
        {
            string f = row.Cells[0].Value == null ? "" : row.Cells[0].Value.ToString().Trim();
            string op = row.Cells[1].Value == null ? "" : row.Cells[1].Value.ToString().Trim();
            string v = row.Cells[2].Value == null ? "" : row.Cells[2].Value.ToString().Trim();
            if (f.Length == 0 || op.Length == 0) return null;

            string col = "`" + EscapeIdent(f) + "`";
            // Parameter names carry the row index so rules never collide: row 2 yields @f2_0 and,
            // for BETWEEN, @f2_1.
            string pn = "@f" + row.Index + "_";
            switch (op)
            {
                case "IS NULL":
                    return col + " IS NULL";
                case "IS NOT NULL":
                    return col + " IS NOT NULL";
                // "10, 20" on row 2 becomes `col` BETWEEN @f2_0 AND @f2_1 with the trimmed strings
                // "10" and "20" as parameter values.
                case "BETWEEN": {
                    string[] parts = v.Split(',');
                    if (parts.Length != 2) return null;
                    args.Add(new MySqlParameter(pn + "0", parts[0].Trim()));
                    args.Add(new MySqlParameter(pn + "1", parts[1].Trim()));
                    return col + " BETWEEN " + pn + "0 AND " + pn + "1";
                }
                case "LIKE":
                    if (v.Length == 0) return null;
                    args.Add(new MySqlParameter(pn + "0", v));
                    return col + " LIKE " + pn + "0";
                // Covers =, !=, >, >=, < and <=: the operator text goes into the SQL and the value
                // is bound as a string parameter.
                default:
                    if (v.Length == 0) return null;
                    args.Add(new MySqlParameter(pn + "0", v));
                    return col + " " + op + " " + pn + "0";
            }
        }

        // 收集有效过滤条件，每项带条件文本、参数及与下一项的逻辑
        private List<FilterItem> CollectFilterItems()
        {
            // Builds one FilterItem per usable grid row, in grid order. Rows that
            // BuildFilterCondition rejects are left out together with their AND/OR choice.
            List<FilterItem> items = new List<FilterItem>();
            foreach (DataGridViewRow row in dgvFilter.Rows)
            {
                if (row.IsNewRow) continue;
                FilterItem fi = new FilterItem();
                // The new item's Args list is filled directly by BuildFilterCondition, so a
                // rejected row's parameters are dropped along with it.
                string cond = BuildFilterCondition(row, fi.Args);
                if (cond == null) continue;
                fi.Cond = cond;
                object lv = row.Cells[3].Value;
                // Anything other than OR, including an empty cell, counts as AND; the comparison
                // ignores case.
                fi.IsOr = lv != null && lv.ToString().Trim().Equals("OR", StringComparison.OrdinalIgnoreCase);
                items.Add(fi);
            }
            return items;
        }

        // 按前一行的逻辑合并为 WHERE 子句
        private string BuildWhere(List<FilterItem> items)
        {
            // No usable rules means no WHERE clause at all.
            if (items.Count == 0) return "";
            System.Text.StringBuilder sb = new System.Text.StringBuilder(" WHERE ");
            for (int i = 0; i < items.Count; i++)
            {
                // Each join uses the previous item's logic. Items A(OR), B(AND), C give "A OR B
                // AND C", which SQL evaluates as A OR (B AND C) since no parentheses are added.
                if (i > 0)
                    sb.Append(items[i - 1].IsOr ? " OR " : " AND ");
                sb.Append(items[i].Cond);
            }
            return sb.ToString();
        }

        // ================================================================
        //  排序与限制
        // ================================================================
        private string BuildOrderLimit(string xcol)
        {
            // Builds ORDER BY and LIMIT/OFFSET on the X column. Unparsable numbers count as 0,
            // which turns off limit, offset or start point.
            bool desc = cmbOrder.SelectedIndex == 1;
            int limit = 0, offset = 0, tailOffset = 0;
            // TryParse sets its out value to 0 when parsing fails, so the initial zeros are not
            // what protects these values.
            int.TryParse(txtLimit.Text.Trim(), out limit);
            int.TryParse(txtOffset.Text.Trim(), out offset);
            int.TryParse(txtTailOffset.Text.Trim(), out tailOffset);

            System.Text.StringBuilder ord = new System.Text.StringBuilder();

            // 有「起点」（从最新往回数 N 条）时：始终按 X 倒序，以起点作为 OFFSET（忽略「偏移」）
            // 效果：跳过最新 tailOffset 条，从第 tailOffset 条（含）往回 limit 条
            if (tailOffset > 0)
            {
                // Start-point mode: rows are always fetched newest X first. With limit 50 and
                // start 100 this is LIMIT 50 OFFSET 100, the rows from the 101st to the 150th
                // newest.
                ord.Append(" ORDER BY `").Append(EscapeIdent(xcol)).Append("` DESC");
                // Without a positive limit, start-point mode still sorts descending but skips
                // nothing, because OFFSET is only written after LIMIT.
                if (limit > 0)
                {
                    ord.Append(" LIMIT ").Append(limit);
                    ord.Append(" OFFSET ").Append(tailOffset);
                }
                return ord.ToString();
            }

            // Normal mode: sorts by X in the chosen direction and applies the offset only together
            // with a positive limit.
            ord.Append(" ORDER BY `").Append(EscapeIdent(xcol)).Append("` ");
            ord.Append(desc ? "DESC" : "ASC");
            if (limit > 0)
            {
                ord.Append(" LIMIT ").Append(limit);
                if (offset > 0)
                    ord.Append(" OFFSET ").Append(offset);
            }
            return ord.ToString();
        }

        // ================================================================
        //  绘制曲线
        // ================================================================
        private void Plot()
        {
            // Runs on the UI thread: checks the selections and reads every control value the
            // worker needs, since the worker must not touch the controls.
            string table = cmbTable.SelectedItem as string;
            string xcol = cmbX.SelectedItem as string;

            List<string> ycols = new List<string>();
            // The selected Y columns decide both the SELECT column order and the series order.
            foreach (var it in lbY.SelectedItems) ycols.Add(it.ToString());

            if (string.IsNullOrEmpty(table) || string.IsNullOrEmpty(xcol))
            {
                MessageBox.Show(this, "请先选择存储表和横坐标", "提示");
                return;
            }
            if (ycols.Count == 0)
            {
                MessageBox.Show(this, "请至少选择一条 Y 轴曲线列", "提示");
                return;
            }

            // Filter rules are read from the grid here, on the UI thread, and passed to the worker
            // as plain objects.
            List<FilterItem> filters = CollectFilterItems();

            // The plot button stays disabled until DoPlot's finally block re-enables it, which
            // stops overlapping queries.
            btnPlot.Enabled = false;
            System.Threading.Thread th = new System.Threading.Thread(() =>
            {
                DoPlot(table, xcol, ycols, filters);
            });
            // A background thread does not keep the process alive if the window closes during a
            // slow query.
            th.IsBackground = true;
            th.Start();
        }

        /// <summary>
        /// Worker-thread part of plotting: connects through the UI thread, runs the query, reads
        /// every row into memory, and posts the result and all UI changes back with BeginInvoke.
        /// </summary>
        private void DoPlot(string table, string xcol, List<string> ycols, List<FilterItem> filters)
        {
            MySqlConnection conn = null;
            try
            {
                // OpenConn reads the text boxes and may show a message box, so it runs on the UI
                // thread while this worker waits.
                conn = (MySqlConnection)Invoke(new Func<MySqlConnection>(OpenConn));
                // A failed connect has already been reported by OpenConn; the finally block still
                // re-enables the button.
                if (conn == null) return;

                // Builds e.g. SELECT `t`, `v1`, `v2` FROM `tbl` WHERE ... ORDER BY `t` ASC LIMIT
                // 2000, so row values come back as X first and then the Y columns in ycols order.
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                sb.Append("SELECT `").Append(EscapeIdent(xcol)).Append("`");
                foreach (string yc in ycols)
                    sb.Append(", `").Append(EscapeIdent(yc)).Append("`");
                sb.Append(" FROM `").Append(EscapeIdent(table)).Append("`");
                sb.Append(BuildWhere(filters));
                sb.Append(BuildOrderLimit(xcol));

                List<object[]> rows = new List<object[]>();
                using (MySqlCommand cmd = new MySqlCommand(sb.ToString(), conn))
                {
                    // Parameters are added in the same rule order that BuildWhere used, and their
                    // names are unique per grid row.
                    foreach (FilterItem fi in filters)
                        foreach (MySqlParameter p in fi.Args)
                            cmd.Parameters.Add(p);
                    using (IDataReader r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            // GetValues copies the row as provider objects, with SQL NULL as
                            // DBNull.Value, which later code skips.
                            object[] vals = new object[r.FieldCount];
                            r.GetValues(vals);
                            rows.Add(vals);
                        }
                    }
                }

                // Runs on the UI thread after the query. The cache is set before the reversal
                // below, but Reverse works in place on the same list, so lastRows ends up in the
                // same ascending order as the plot.
                this.BeginInvoke(new Action(() =>
                {
                    // 缓存查询数据供「生成运算曲线」复用
                    lastRows = rows;
                    lastXcol = xcol;
                    lastYcols = ycols;
                    lastTable = table;
                    // 倒序或起点模式（tail>0）下 SQL 按 X DESC 取数，这里反转以保持升序显示
                    int tailOff = 0;
                    // The order and start-point boxes are read again at render time, so changing
                    // them while the query runs changes whether the rows are reversed.
                    int.TryParse(txtTailOffset.Text.Trim(), out tailOff);
                    // Either descending mode fetched newest first; reversing restores
                    // oldest-to-newest order for the line.
                    if (cmbOrder.SelectedIndex == 1 || tailOff > 0)
                        rows.Reverse();
                    RenderPlot(rows, xcol, ycols, table);
                }));
            }
            catch (Exception ex)
            {
                // Errors are reported on the UI thread, because the status label and message box
                // must not be touched from the worker.
                this.BeginInvoke(new Action(() =>
                {
                    SetStatus("查询失败: " + ex.Message, true);
                    MessageBox.Show(this, "查询失败:\n" + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }));
            }
            finally
            {
                if (conn != null)
                    conn.Close();
                // Queued after the render or error callback, so the button comes back only once
                // the chart has been redrawn or the error shown.
                this.BeginInvoke(new Action(() => { btnPlot.Enabled = true; }));
            }
        }

        /// <summary>
        /// Clears the chart and builds one line series per Y column from rows laid out as [X, Y1,
        /// Y2, ...]. The X axis mode comes from AnalyzeXAxis, and the legend bar is rebuilt at the
        /// end.
        /// </summary>
        private void RenderPlot(List<object[]> rows, string xcol, List<string> ycols, string table)
        {
            // An open point tip would describe points that are about to be removed.
            CloseFloatTip();
            chart.Series.Clear();
            calcSeriesNames.Clear();
            // Calculation series are dropped together with everything else, and colours restart at
            // the start of the palette.
            paletteCounter = 0;
            lblChartTitle.Text = table + " 曲线图";

            // An empty result still clears the chart and legend, so no old curve stays visible.
            if (rows.Count == 0)
            {
                SetStatus("没有符合条件的数据", true);
                RenderLegend();
                return;
            }

            // 更新运算目标下拉
            cmbCalcTarget.Items.Clear();
            // Calculation targets are limited to the columns just plotted; the first is
            // preselected.
            foreach (string yc in ycols)
                cmbCalcTarget.Items.Add(yc);
            if (cmbCalcTarget.Items.Count > 0) cmbCalcTarget.SelectedIndex = 0;

            // 分析 X 轴
            XAxisInfo xinfo = AnalyzeXAxis(rows);
            // Copied from the analysis result: Numeric also holds for time axes; Sparse only
            // applies to time axes; Times/Ok hold the parsed time of each row index.
            bool xNumeric = xinfo.Numeric;
            bool xIsTime = xinfo.IsTime;
            bool xSparse = xinfo.Sparse;
            bool xHasTime = xinfo.HasTime;
            DateTime[] times = xinfo.Times;
            bool[] tOk = xinfo.Ok;

            foreach (string yc in ycols)
            {
                // Each Y column becomes one series named after the column; the chart requires
                // unique names, which distinct column selections give.
                Series s = new Series(yc);
                s.ChartType = SeriesChartType.Line;
                s.BorderWidth = 2;
                s.Color = NextColor();
                for (int i = 0; i < rows.Count; i++)
                {
                    object[] row = rows[i];
                    object xval = row[0];
                    // The Y value's position is 1 plus the column's index in ycols, matching the
                    // SELECT order built in DoPlot.
                    object yval = row[1 + ycols.IndexOf(yc)];
                    // Rows with a NULL or non-numeric Y are skipped for this series only, so
                    // series can end up with different point counts.
                    if (yval == null || yval == DBNull.Value) continue;
                    double yNum;
                    if (!TryToDouble(yval, out yNum)) continue;

                    if (xIsTime)
                    {
                        // Sparse time data becomes a category axis: points are evenly spaced in
                        // row order and labelled with the raw X text, so long gaps take no space
                        // on the axis.
                        if (xSparse)
                        {
                            // 稀疏时间轴：按顺序作分类轴绘图，用时间作刻度标签，
                            // 避免在时间轴上用单条连线横跨大段空缺
                            string bl = xval == null ? "" : xval.ToString();
                            s.Points.AddXY(bl, yNum);
                        }
                        else if (tOk[i])
                        {
                            // Continuous time uses the parsed DateTime, and rows whose X did not
                            // parse (Ok false) are dropped.
                            s.Points.AddXY(times[i], yNum);
                        }
                    }
                    else if (xNumeric)
                    {
                        // Numeric X needs both values to convert; a row with NULL or text X is
                        // dropped from a numeric axis.
                        double xNum;
                        if (xval != null && xval != DBNull.Value && TryToDouble(xval, out xNum))
                            s.Points.AddXY(xNum, yNum);
                    }
                    else
                    {
                        // 文本 X：直接按出现顺序作绘图分类轴标签
                        string xs = xval == null ? "" : xval.ToString();
                        s.Points.AddXY(xs, yNum);
                    }
                }
                chart.Series.Add(s);
            }

            ChartArea area = chart.ChartAreas["main"];
            area.AxisX.Title = xcol;
            area.AxisY.Title = "数值";
            // Labels are slanted -45 degrees for text axes; numeric and continuous time axes keep
            // them level, and the sparse case sets -45 below.
            area.AxisX.LabelStyle.Angle = xNumeric ? 0 : -45;
            if (xIsTime)
            {
                if (xSparse)
                {
                    // An empty format shows the category labels exactly as the X text was written.
                    area.AxisX.LabelStyle.Format = "";
                    area.AxisX.LabelStyle.Angle = -45;
                    area.AxisX.IntervalAutoMode = IntervalAutoMode.VariableCount;
                    SetStatus("绘制完成: 表 " + table + ", X 轴 " + xcol + " (批次时间轴)", false);
                }
                else
                {
                    // 连续时间：有时分秒才显示到秒，否则只显示日期
                    area.AxisX.LabelStyle.Format = xHasTime ? "yyyy-MM-dd HH:mm:ss" : "yyyy-MM-dd";
                    // Time labels include the time of day only when at least one X value had a
                    // non-midnight time, e.g. 2024-01-05 00:00:00 values alone show dates only.
                    area.AxisX.IntervalAutoMode = IntervalAutoMode.VariableCount;
                    SetStatus("绘制完成: 表 " + table + ", X 轴 " + xcol + ", 曲线 " + ycols.Count + " 条", false);
                }
            }
            else
            {
                area.AxisX.LabelStyle.Format = "";
                SetStatus("绘制完成: 表 " + table + ", X 轴 " + xcol + ", 曲线 " + ycols.Count + " 条", false);
            }

            // The legend bar is rebuilt last, so it mirrors the series just added.
            RenderLegend();
        }

        // 分析横坐标列特征
        private class XAxisInfo { public bool Numeric, IsTime, Sparse, HasTime; public DateTime[] Times; public bool[] Ok; }

        /// <summary>
        /// Decides how to draw X from the combo choice and, for auto-detect, from the values
        /// themselves. Times and Ok are filled per row index and read by RenderPlot and
        /// IsTimeSparse.
        /// </summary>
        private XAxisInfo AnalyzeXAxis(List<object[]> rows)
        {
            XAxisInfo info = new XAxisInfo();
            int n = rows.Count;
            info.Times = new DateTime[n];
            info.Ok = new bool[n];

            // Index meanings match cmbXType: 0 auto, 1 time, 2 numeric, 3 text; nothing selected
            // is treated as auto.
            int sel = cmbXType.SelectedIndex;
            if (sel < 0) sel = 0;
            // A forced numeric or text axis returns without scanning the rows, so Times and Ok
            // stay empty and IsTime stays false.
            if (sel == 2) // 数值
            {
                info.Numeric = true;
                return info;
            }
            if (sel == 3) // 文本
            {
                info.Numeric = false;
                return info;
            }

            // When time is forced, allNumeric is never cleared, so data where no value parses as
            // time falls back to a numeric axis.
            bool forceTime = (sel == 1);
            bool allNumeric = true;
            int timeCount = 0, bad = 0;

            for (int i = 0; i < n; i++)
            {
                object xval = rows[i][0];
                // NULL X values count neither as times nor as bad values.
                if (xval == null || xval == DBNull.Value) continue;

                // DateTime values from the provider count directly as times; any non-midnight one
                // sets HasTime.
                if (xval is DateTime)
                {
                    timeCount++;
                    info.Times[i] = (DateTime)xval;
                    info.Ok[i] = true;
                    if (((DateTime)xval).TimeOfDay != TimeSpan.Zero) info.HasTime = true;
                    continue;
                }

                // Strings are tried as times first, so a text value such as 20240105 counts as a
                // time (yyyyMMdd) rather than a number.
                string s = xval as string;
                if (s != null)
                {
                    DateTime dt;
                    if (TryParseTime(s, out dt))
                    {
                        timeCount++;
                        info.Times[i] = dt;
                        info.Ok[i] = true;
                        if (dt.TimeOfDay != TimeSpan.Zero) info.HasTime = true;
                    }
                    else
                    {
                        // A string that is not a time counts as bad, even when it is numeric text.
                        bad++;
                    }
                }
                else if (!IsNumeric(xval))
                {
                    // Any other non-numeric object also counts as bad; numeric values count
                    // neither as times nor as bad.
                    bad++;
                }
                // 非时间判定: 只要存在非数值值就视为非数值轴（用于识别为文本）
                if (!forceTime && !IsNumeric(xval))
                    allNumeric = false;
            }

            if (timeCount > 0)
            {
                // In auto mode, times must make up at least 80% of the time-or-bad values. For
                // example, 8 times and 3 bad values give 8/11 ≈ 0.73, so the axis becomes text.
                if (!forceTime && bad > 0 && (double)timeCount / (timeCount + bad) < 0.8)
                {
                    // 含大量非时间文本 -> 非数值轴
                    info.Numeric = false;
                    return info;
                }
                // Time axes are numeric too, which is why RenderPlot and ApplyCalc test IsTime or
                // Sparse before Numeric.
                info.IsTime = true;
                info.Numeric = true;
                info.Sparse = IsTimeSparse(info.Times, info.Ok, n);
                return info;
            }

            // Without any times, auto mode is numeric only if every non-null X converted to a
            // number.
            info.Numeric = allNumeric;
            return info;
        }

        // 稀疏时间序列：相邻时间跨度通常很规整，但存在远大于常规间隔的断档。
        // 天级等规整数据不命中，保持时间轴连续。
        private bool IsTimeSparse(DateTime[] times, bool[] ok, int count)
        {
            // Collects the gaps in seconds between consecutive parsed times in row order; rows
            // that failed to parse are skipped, so a gap can span them.
            List<double> gaps = new List<double>();
            bool have = false;
            DateTime prev = DateTime.MinValue;
            for (int i = 0; i < count; i++)
            {
                if (!ok[i]) continue;
                if (have) gaps.Add((times[i] - prev).TotalSeconds);
                prev = times[i];
                have = true;
            }
            // Fewer than five gaps (six parsed times) is too little data, and the axis stays
            // continuous.
            if (gaps.Count < 5) return false;

            double[] sorted = new double[gaps.Count];
            gaps.CopyTo(sorted);
            Array.Sort(sorted);
            // Median is the middle element of the sorted gaps, e.g. gaps 60,60,60,60,60,7200 give
            // median sorted[3] = 60 and max 7200.
            double med = sorted[sorted.Length / 2];
            double max = sorted[sorted.Length - 1];
            // A median of zero or less, e.g. repeated or descending timestamps, never counts as
            // sparse.
            if (med <= 0) return false;
            // 稀疏 = 最大间隔超过中位间隔 30 倍，且最大间隔超过 1 小时
            // 天级数据：中位=最大=1天 -> 连续
            if (max > med * 30.0 && max > 3600.0)
                return true;
            return false;
        }

        // ================================================================
        //  自建图例条（按列宽换行）
        // ================================================================
        private void RenderLegend()
        {
            // Rebuilds the legend bar from chart.Series, one colour square plus name per series,
            // then estimates the bar height from the name widths.
            try
            {
                // Old legend items are disposed and removed each time; the bar always mirrors
                // chart.Series, including calculation series.
                for (int i = legendFlow.Controls.Count - 1; i >= 0; i--) legendFlow.Controls[i].Dispose();
                // The loop above disposes each old item first; Clear then empties the collection.
                legendFlow.Controls.Clear();
                // 色块 + 曲线名
                foreach (Series s in chart.Series)
                {
                    // Each item is a transparent auto-sized panel with a 14x14 colour square at
                    // (0,3) and the series name 18 px to its right.
                    Panel item = new Panel();
                    item.AutoSize = true;
                    item.BackColor = Color.Transparent;
                    item.Margin = new Padding(0, 0, 12, 0);

                    Label dot = new Label();
                    dot.AutoSize = false;
                    dot.Width = 14;
                    dot.Height = 14;
                    dot.BackColor = s.Color;
                    dot.Location = new Point(0, 3);

                    Label lbl = new Label();
                    lbl.Text = s.Name;
                    lbl.AutoSize = true;
                    lbl.Font = new Font("Microsoft YaHei UI", 9f);
                    lbl.ForeColor = Color.FromArgb(60, 70, 80);
                    lbl.Location = new Point(18, 1);

                    item.Controls.Add(dot);
                    item.Controls.Add(lbl);
                    legendFlow.Controls.Add(item);
                }

                // 估算总宽度得出行数（FlowLayoutPanel 内部已做换行，
                // 但我们想要行数以便调整 legendBar.Height）
                int lines = 1;
                float running = 0;
                // Usable width is the right panel's width minus 30, but at least 200 px.
                float maxLineW = Math.Max(200, right.ClientSize.Width - 30);
                foreach (Control c in legendFlow.Controls)
                {
                    // Index 1 is the name label, since each item panel adds the colour square
                    // first and the name second.
                    Label l = (Label)c.Controls[1];
                    running += 18 + l.PreferredSize.Width + 12;
                    if (running > maxLineW && chart.Series.Count > 0)
                    {
                        // Row count is total width divided by usable width, rounded up. For
                        // example, 1700 px of items on a 770 px line gives 3 rows and a bar height
                        // of 3*26+8 = 86.
                        lines = Math.Max(1, (int)Math.Ceiling(running / maxLineW));
                    }
                }
                legendBar.Height = lines * 26 + 8;
                // The bar stays hidden with no series or when the user hid it, but its height is
                // still updated for the next time it is shown.
                legendBar.Visible = chart.Series.Count > 0 && !legendHiddenByUser;
            }
            catch { }
        }

        /// <summary>
        /// Hands out 16 colours in a fixed order and wraps around, so the 17th series gets the
        /// first colour again.
        /// </summary>
        private Color NextColor()
        {
            Color[] palette = new Color[]
            {
                Color.RoyalBlue, Color.OrangeRed, Color.ForestGreen, Color.Purple,
                Color.DarkOrange, Color.Teal, Color.Crimson, Color.DarkGreen,
                Color.SteelBlue, Color.IndianRed, Color.Olive, Color.MediumVioletRed,
                Color.SlateBlue, Color.SeaGreen, Color.Chocolate, Color.CadetBlue
            };
            Color c = palette[paletteCounter % palette.Length];
            paletteCounter++;
            return c;
        }

        // ================================================================
        //  drawtest: 自检，用程序里真正的绘图管线写 selftest_result.txt
        // ================================================================
        public void RunDrawTest()
        {
            // Self-test: picks the first table, queries up to 300 rows, renders them through
            // RenderPlot, saves drawtest.png and writes a report to selftest_result.txt beside the
            // executable.
            StringBuilder report = new StringBuilder();
            try
            {
                MySqlConnection conn = OpenConn();
                // A failed connection returns here without writing a report and without exiting;
                // OpenConn has already shown its error.
                if (conn == null) return;

                // 找首个表名
                string tabName = "";
                using (MySqlCommand cmd = new MySqlCommand("SHOW TABLES", conn))
                using (IDataReader r = cmd.ExecuteReader())
                {
                    List<string> tabs = new List<string>();
                    while (r.Read()) tabs.Add(r.GetString(0));
                    if (tabs.Count == 0) throw new Exception("数据库中没有表");
                    tabName = tabs[0];
                }

                // 取首表列名
                List<string> cols = new List<string>();
                using (MySqlCommand cmd = new MySqlCommand("SELECT * FROM `" + EscapeIdent(tabName) + "` LIMIT 0", conn))
                using (IDataReader r = cmd.ExecuteReader())
                    for (int i = 0; i < r.FieldCount; i++) cols.Add(r.GetName(i));

                // Prefers columns named exactly "Time" for X and "DataValue" for Y, otherwise the
                // first column for X and the second for Y.
                string xcol = cols.IndexOf("Time") >= 0 ? "Time" : (cols.Count > 0 ? cols[0] : "");
                List<string> ycols = new List<string>();
                if (cols.IndexOf("DataValue") >= 0) ycols.Add("DataValue");
                if (ycols.Count == 0 && cols.Count > 1) ycols.Add(cols[1]);
                if (xcol.Length == 0 || ycols.Count == 0) throw new Exception("无法确定横/纵坐标列");

                StringBuilder sb = new StringBuilder();
                sb.Append("SELECT `").Append(EscapeIdent(xcol)).Append("`");
                foreach (string yc in ycols) sb.Append(", `").Append(EscapeIdent(yc)).Append("`");
                sb.Append(" FROM `").Append(EscapeIdent(tabName)).Append("`");
                sb.Append(" ORDER BY `").Append(EscapeIdent(xcol)).Append("` ASC");
                // Fixed ascending order and a limit of 300, independent of the panel's order,
                // limit and filter settings.
                sb.Append(" LIMIT 300");

                List<object[]> rows = new List<object[]>();
                using (MySqlCommand cmd = new MySqlCommand(sb.ToString(), conn))
                using (IDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        object[] vals = new object[r.FieldCount];
                        r.GetValues(vals);
                        rows.Add(vals);
                    }
                }
                conn.Close();
                report.AppendLine("查询行数: " + rows.Count);

                // 走真正绘图管线（同 DoPlot 的 BeginInvoke 回调里做的事）
                lastRows = rows;
                lastXcol = xcol;
                lastYcols = ycols;
                lastTable = tabName;
                // Fills the same cache DoPlot's callback fills, then renders directly, since this
                // method is expected to run on the UI thread.
                RenderPlot(rows, xcol, ycols, tabName);

                // 让 WinForms 处理完渲染后再截图
                Application.DoEvents();
                // DoEvents lets pending paint messages run, and the pause gives rendering time
                // before the image is written.
                System.Threading.Thread.Sleep(500);
                lblChartTitle.Text = tabName + " 曲线图 (drawtest)";
                // The image comes from the chart control alone, so the title label text above it
                // does not appear in drawtest.png.
                chart.SaveImage(Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "drawtest.png"), ChartImageFormat.Png);
                report.AppendLine("图表已保存 drawtest.png, 系列数=" + chart.Series.Count + ", 图例启用=" + chart.Legends["legend"].Enabled);
                report.AppendLine("DRAWTEST PASS");
                // UTF-8 without a byte order mark; the PASS line is written only after the image
                // save succeeded.
                File.WriteAllText(Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "selftest_result.txt"), report.ToString(), new System.Text.UTF8Encoding(false));
            }
            catch (Exception ex)
            {
                try
                {
                    string rp = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "selftest_result.txt");
                    File.WriteAllText(rp, "DRAWTEST FAIL: " + ex.Message + "\n" + ex.StackTrace, new System.Text.UTF8Encoding(false));
                }
                catch { }
            }
            // Reached after both a pass and a fail report, so the test always ends the application
            // once a connection was made.
            Application.Exit();
        }

        // ================================================================
        //  运算工具
        // ================================================================
        private void UpdateCalcParamUI()
        {
            // Shows the parameter meaning and default for the chosen calculation: window 5, degree
            // 3, iterations 200, alpha 1, or "a,b" 1,0; every other calculation disables the box.
            string calc = cmbCalc.SelectedItem as string;
            if (calc == "平滑曲线 (滑动平均)")
            {
                lblCalcParam.Text = "窗口:";
                txtCalcParam.Enabled = true;
                // Each switch overwrites the box with the default, so a value typed for one
                // calculation does not carry over to another.
                txtCalcParam.Text = "5";
            }
            else if (calc == "多项式拟合 (Polyfit) (AI)")
            {
                lblCalcParam.Text = "阶数:";
                txtCalcParam.Enabled = true;
                txtCalcParam.Text = "3";
            }
            else if (calc == "梯度下降 (AI)")
            {
                lblCalcParam.Text = "迭代:";
                txtCalcParam.Enabled = true;
                txtCalcParam.Text = "200";
            }
            else if (calc == "贝叶斯回归 (AI)")
            {
                lblCalcParam.Text = "α:";
                txtCalcParam.Enabled = true;
                txtCalcParam.Text = "1";
            }
            else if (calc == "线性变换 (a*y+b) (AI)" || calc == "二次变换 (a*y²+b) (AI)")
            {
                lblCalcParam.Text = "a,b:";
                txtCalcParam.Enabled = true;
                txtCalcParam.Text = "1,0";
            }
            else
            {
                lblCalcParam.Text = "无参数";
                txtCalcParam.Enabled = false;
            }
            // 变换类运算需要指定目标曲线；其它运算作用于所有曲线
            cmbCalcTarget.Enabled = (calc == "线性变换 (a*y+b) (AI)" || calc == "二次变换 (a*y²+b) (AI)");
        }

        private void ToggleCross()
        {
            // Hiding also resets the position, so turning the crosshair on again shows nothing
            // until the mouse moves.
            showCross = !showCross;
            btnCross.Text = showCross ? "隐藏十字线" : "显示十字线";
            btnCross.BackColor = showCross
                ? Color.FromArgb(52, 73, 94)
                : Color.FromArgb(127, 140, 141);
            if (!showCross)
            {
                crossPos = new PointF(-1, -1);
            }
            chart.Invalidate();
        }

        /// <summary>
        /// Flips the user's preference; the bar stays hidden while the chart has no series, and the
        /// button text follows the bar's actual visibility.
        /// </summary>
        private void ToggleLegend()
        {
            legendHiddenByUser = !legendHiddenByUser;
            legendBar.Visible = chart.Series.Count > 0 && !legendHiddenByUser;
            btnLegend.Text = legendBar.Visible ? "隐藏图例" : "显示图例";
            btnLegend.BackColor = legendBar.Visible
                ? Color.FromArgb(52, 73, 94)
                : Color.FromArgb(127, 140, 141);
        }

        private void OpenChartSettings()
        {
            ChartSettingsForm dlg = new ChartSettingsForm(chart, lblChartTitle, this);
            // After OK, RenderLegend rebuilds the bar, so it again mirrors the current series'
            // names and colours.
            if (dlg.ShowDialog(this) == DialogResult.OK)
                RenderLegend();
            dlg.Dispose();
        }

        /// <summary>
        /// Adds calculation series computed from the cached rows of the last plot. Transforms act
        /// only on the target curve, and all other calculations act on every plotted Y column.
        /// </summary>
        private void ApplyCalc()
        {
            if (lastRows == null || lastRows.Count == 0)
            {
                MessageBox.Show(this, "请先绘制曲线", "提示");
                return;
            }
            int param = 5;
            // Unparsable text makes TryParse set param to 0, and the clamps below then raise it:
            // an empty window becomes 3 for the moving average.
            int.TryParse(txtCalcParam.Text.Trim(), out param);
            string calc = cmbCalc.SelectedItem as string;
            // Only the two transforms read a target curve and a,b pair; every other calculation
            // ignores cmbCalcTarget.
            bool isTransform = (calc == "线性变换 (a*y+b) (AI)" || calc == "二次变换 (a*y²+b) (AI)");
            double customA = 1, customB = 0;
            string calcTarget = "";
            if (isTransform)
            {
                calcTarget = cmbCalcTarget.SelectedItem as string;
                if (string.IsNullOrEmpty(calcTarget))
                {
                    MessageBox.Show(this, "请先在\"曲线\"下拉框选择目标曲线", "提示");
                    return;
                }
                // A full-width comma is accepted as a separator. With fewer than two parts a and b
                // stay 1 and 0; a part that fails to parse becomes 0 because TryParse resets its
                // out value.
                string[] ps = txtCalcParam.Text.Replace("，", ",").Split(',');
                if (ps.Length >= 2)
                {
                    double.TryParse(ps[0].Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out customA);
                    double.TryParse(ps[1].Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out customB);
                }
            }
            // Ranges: moving-average window 3..101, polynomial degree 1..10, gradient-descent
            // iterations 1..5000, alpha 1..1000.
            if (calc == "平滑曲线 (滑动平均)")
            { if (param < 3) param = 3; if (param > 101) param = 101; }
            else if (calc == "多项式拟合 (Polyfit) (AI)")
            { if (param < 1) param = 1; if (param > 10) param = 10; }
            else if (calc == "梯度下降 (AI)")
            { if (param < 1) param = 1; if (param > 5000) param = 5000; }
            else if (calc == "贝叶斯回归 (AI)")
            { if (param < 1) param = 1; if (param > 1000) param = 1000; }
            else
                param = 1; // 无参数运算，param 不使用

            // 运算曲线按与原曲线相同的 X 轴类型取点并渲染
            XAxisInfo xinfo = AnalyzeXAxis(lastRows);
            // The X mode is worked out again from the cached rows, but with the current cmbXType
            // choice, which may have changed since the plot.
            bool xNumeric = xinfo.Numeric;
            bool xSparse = xinfo.Sparse;

            foreach (string yc in lastYcols)
            {
                // Transforms skip every column except the chosen target.
                if (isTransform && yc != calcTarget) continue;
                // 数值/时间 X 取其数值；文本 X 以点序号作横坐标
                double[] xsRaw = new double[lastRows.Count];
                double[] ysRaw = new double[lastRows.Count];
                int[] srcIdx = new int[lastRows.Count];
                int n = 0;
                for (int i = 0; i < lastRows.Count; i++)
                {
                    object[] row = lastRows[i];
                    // For text X, the default X is the running count of kept points, 0,1,2,...,
                    // which the derivative, integral and fits then use.
                    double xv = n;
                    double yv;
                    object yval = row[1 + lastYcols.IndexOf(yc)];
                    // Rows whose Y does not convert are skipped; srcIdx remembers the original row
                    // of each kept point so category labels can be looked up later.
                    if (!TryToDouble(yval, out yv)) continue;
                    // On numeric and time axes, X is a number or DateTime converted by
                    // TryToDouble, or else a time string converted to an OLE Automation date; rows
                    // that fail both are skipped.
                    if (xNumeric && !TryToDouble(row[0], out xv))
                    {
                        string xstr = row[0] as string;
                        DateTime xdt;
                        if (xstr == null || !TryParseTime(xstr, out xdt)) continue;
                        xv = xdt.ToOADate();
                    }
                    xsRaw[n] = xv;
                    ysRaw[n] = yv;
                    srcIdx[n] = i;
                    n++;
                }
                // The arrays are cut to the n kept points, so ComputeCalc sees only valid pairs.
                double[] xs = new double[n];
                double[] ys = new double[n];
                Array.Copy(xsRaw, xs, n); Array.Copy(ysRaw, ys, n);
                if (n == 0) continue;

                string seriesName = "";
                // newY has one entry per kept point; NaN marks points a calculation cannot
                // produce, such as ln of a non-positive value.
                double[] newY = ComputeCalc(calc, xs, ys, param, customA, customB, out seriesName);
                if (newY == null) continue;

                // 按原曲线同样的渲染管线画运算曲线结果
                Series s = new Series(seriesName + "(" + yc + ")");
                // Named e.g. "smooth(v1)", so each result is tied to its source column.
                s.ChartType = SeriesChartType.Line;
                s.BorderWidth = 2;
                s.Color = NextColor();
                for (int j = 0; j < n; j++)
                {
                    if (double.IsNaN(newY[j])) continue;
                    // Sparse time and text axes are category axes, so results use the source row's
                    // X text as label; other axes use the numeric X.
                    if (xSparse || !xNumeric)
                        s.Points.AddXY(lastRows[srcIdx[j]][0] == null ? "" : lastRows[srcIdx[j]][0].ToString(), newY[j]);
                    else
                        s.Points.AddXY(xs[j], newY[j]);
                }
                chart.Series.Add(s);
                // Recorded so ClearCalcSeries can remove it later without touching the queried
                // curves.
                calcSeriesNames.Add(s.Name);
            }
            if (calcSeriesNames.Count > 0)
                SetStatus("已生成运算曲线: " + calc, false);
            // The legend gets a new entry for each calculation series, in the next palette colour.
            RenderLegend();
        }

        // 根据 calcName 返回运算结果，seriesName 返回名称
        private double[] ComputeCalc(string calcName, double[] xs, double[] ys, int param, double customA, double customB, out string seriesName)
        {
            // Returns one result per input point, starting as NaN, together with a short series
            // name. An unknown calculation name returns null, which ApplyCalc skips.
            int n = ys.Length;
            double[] r = new double[n];
            for (int i = 0; i < n; i++) r[i] = double.NaN;

            if (calcName == "对数 (ln)")
            {
                seriesName = "ln";
                // Non-positive values have no logarithm and stay NaN; the base-10 branch below
                // follows the same rule.
                for (int i = 0; i < n; i++)
                    if (ys[i] > 0) r[i] = Math.Log(ys[i]);
            }
            else if (calcName == "常用对数 (log10)")
            {
                seriesName = "log10";
                for (int i = 0; i < n; i++)
                    if (ys[i] > 0) r[i] = Math.Log10(ys[i]);
            }
            else if (calcName == "指数 (exp)")
            {
                seriesName = "exp";
                for (int i = 0; i < n; i++)
                    r[i] = Math.Exp(ys[i]);
            }
            else if (calcName == "开方 (sqrt)")
            {
                // Negative values stay NaN; zero gives 0.
                seriesName = "sqrt";
                for (int i = 0; i < n; i++)
                    if (ys[i] >= 0) r[i] = Math.Sqrt(ys[i]);
            }
            else if (calcName == "微分 (差分)")
            {
                // Forward difference stored at the left point. xs 0,1,3 with ys 0,2,8 gives 2, 3
                // and NaN for the last point; equal neighbouring X values leave NaN.
                seriesName = "dy/dx";
                for (int i = 1; i < n; i++)
                {
                    double dx = xs[i] - xs[i - 1];
                    if (dx != 0) r[i - 1] = (ys[i] - ys[i - 1]) / dx;
                }
            }
            else if (calcName == "积分 (累积)")
            {
                // Running trapezoid sum starting at 0. xs 0,1,3 with ys 0,2,8 gives 0, 1, then 1 +
                // (2+8)/2*2 = 11.
                seriesName = "∫ydx";
                double acc = 0;
                for (int i = 1; i < n; i++)
                {
                    double dx = xs[i] - xs[i - 1];
                    acc += (ys[i] + ys[i - 1]) / 2.0 * dx;
                    r[i] = acc;
                }
                r[0] = 0;
            }
            else if (calcName == "线性回归 (AI)")
            {
                // Closed-form least-squares line. xs 0,1,2 with ys 1,3,5 gives denom 6, slope 2
                // and intercept 1.
                seriesName = "reg";
                double sx = 0, sy = 0, sxx = 0, sxy = 0;
                for (int i = 0; i < n; i++)
                {
                    sx += xs[i]; sy += ys[i];
                    sxx += xs[i] * xs[i]; sxy += xs[i] * ys[i];
                }
                double denom = n * sxx - sx * sx;
                double a = 0, b = 0;
                // When all X values are equal the denominator is near zero, and the fitted line
                // stays flat at 0.
                if (Math.Abs(denom) > 1e-12)
                {
                    a = (n * sxy - sx * sy) / denom;
                    b = (sy - a * sx) / n;
                }
                for (int i = 0; i < n; i++)
                    r[i] = a * xs[i] + b;
            }
            else if (calcName == "梯度下降 (AI)")
            {
                // Fits the same line iteratively on standardised data. There the slope gradient is
                // 2(a-r), with r the correlation, so at rate 0.1 the gap to r shrinks by 0.8 per
                // step: about 98.8% of r after 20 steps.
                seriesName = "gd";
                // 梯度下降拟合 y = a*x + b，用迭代代替解析解
                int iters = Math.Max(1, param);
                double xmean = 0, ymean = 0;
                for (int i = 0; i < n; i++) { xmean += xs[i]; ymean += ys[i]; }
                xmean /= n; ymean /= n;
                double xstd = 0, ystd = 0;
                for (int i = 0; i < n; i++)
                {
                    xstd += (xs[i] - xmean) * (xs[i] - xmean);
                    ystd += (ys[i] - ymean) * (ys[i] - ymean);
                }
                // Population standard deviations; the 1e-12 floors keep constant X or Y from
                // causing a division by zero.
                xstd = Math.Sqrt(xstd / n); ystd = Math.Sqrt(ystd / n);
                if (xstd < 1e-12) xstd = 1e-12;
                if (ystd < 1e-12) ystd = 1e-12;
                double a = 0, b = 0;
                double lr = 0.1;
                for (int it = 0; it < iters; it++)
                {
                    double ga = 0, gb = 0;
                    for (int i = 0; i < n; i++)
                    {
                        double xi = (xs[i] - xmean) / xstd;
                        double yi = (ys[i] - ymean) / ystd;
                        double pred = a * xi + b;
                        ga += (pred - yi) * xi;
                        gb += (pred - yi);
                    }
                    // Mean-squared-error gradients; the intercept gradient reduces to 2b, so b
                    // decays toward 0 because both standardised means are 0.
                    ga = 2.0 * ga / n; gb = 2.0 * gb / n;
                    a -= lr * ga; b -= lr * gb;
                }
                for (int i = 0; i < n; i++)
                {
                    double xi = (xs[i] - xmean) / xstd;
                    // Maps the fitted line back from standardised units to the original Y scale.
                    r[i] = (a * xi + b) * ystd + ymean;
                }
            }
            else if (calcName == "贝叶斯回归 (AI)")
            {
                // Solves the 2x2 system [n+α, Σx; Σx, Σx²+α]·[intercept, slope] = [Σy, Σxy] with
                // Cramer's rule; α is added to both diagonal terms, which pulls both coefficients
                // toward 0.
                seriesName = "bayes";
                // 贝叶斯线性回归（先验权重 α，后验均值 = 正则化最小二乘）
                double alpha = Math.Max(1e-6, param);
                double n2 = alpha + n; // 数据集权重 + 先验
                double sx = 0, sx2 = alpha, sy = 0, sxy = 0;
                for (int i = 0; i < n; i++)
                {
                    sx += xs[i]; sx2 += xs[i] * xs[i];
                    sy += ys[i]; sxy += xs[i] * ys[i];
                }
                double denom = n2 * sx2 - sx * sx;
                double intercept = 0, slope = 0;
                // A near-singular system leaves intercept and slope at 0, giving a flat line at 0.
                if (Math.Abs(denom) > 1e-15)
                {
                    intercept = (sy * sx2 - sx * sxy) / denom;
                    slope = (n2 * sxy - sx * sy) / denom;
                }
                for (int i = 0; i < n; i++)
                    r[i] = intercept + slope * xs[i];
            }
            else if (calcName == "多项式拟合 (Polyfit) (AI)")
            {
                // Degree is clamped to 1..10 again here, independent of ApplyCalc's clamp.
                int degree = param;
                if (degree < 1) degree = 1;
                if (degree > 10) degree = 10;
                seriesName = "poly" + degree;
                // Coefficients come back in ascending powers, coef[0] + coef[1]·x + ..., which is
                // how the loop below evaluates them.
                double[] coef = PolyFit(xs, ys, n, degree);
                for (int i = 0; i < n; i++)
                {
                    double sum = 0;
                    for (int k = 0; k <= degree; k++)
                        sum += coef[k] * Math.Pow(xs[i], k);
                    r[i] = sum;
                }
            }
            else if (calcName == "平滑曲线 (滑动平均)")
            {
                // Centred moving average. With window 5 (half 2) over 10 points, point 0 averages
                // 0..2 and point 5 averages 3..7; an even window such as 4 gives half 1, i.e. 3
                // points.
                seriesName = "smooth";
                for (int i = 0; i < n; i++)
                {
                    int half = (param - 1) / 2;
                    int lo = Math.Max(0, i - half);
                    int hi = Math.Min(n - 1, i + half);
                    double sum = 0; int cnt = 0;
                    for (int j = lo; j <= hi; j++)
                    {
                        if (!double.IsNaN(ys[j])) { sum += ys[j]; cnt++; }
                    }
                    if (cnt > 0) r[i] = sum / cnt;
                }
            }
            else if (calcName == "线性变换 (a*y+b) (AI)")
            {
                // a and b come from the parameter box; NaN inputs stay NaN. The a*y²+b branch
                // below works the same way.
                seriesName = "a*y+b";
                for (int i = 0; i < n; i++)
                    if (!double.IsNaN(ys[i])) r[i] = customA * ys[i] + customB;
            }
            else if (calcName == "二次变换 (a*y²+b) (AI)")
            {
                seriesName = "a*y²+b";
                for (int i = 0; i < n; i++)
                    if (!double.IsNaN(ys[i])) r[i] = customA * ys[i] * ys[i] + customB;
            }
            else
            {
                seriesName = "";
                return null;
            }
            return r;
        }

        // 最小二乘多项式拟合
        private double[] PolyFit(double[] xs, double[] ys, int n, int degree)
        {
            // Normal equations for a least-squares polynomial: A[j,k] = Σ x^(j+k) and b[j] = Σ
            // x^j·y, over the first n points. Degree 2 needs sums of x^0 through x^4.
            int m = degree + 1;
            double[,] A = new double[m, m];
            double[] b = new double[m];
            for (int i = 0; i < n; i++)
            {
                double xp = 1;
                for (int j = 0; j < m; j++)
                {
                    for (int k = 0; k < m; k++)
                        A[j, k] += xp * Math.Pow(xs[i], k);
                    // xp holds x^j for the current row j of the equations, so each pass multiplies
                    // it by x once.
                    b[j] += xp * ys[i];
                    xp *= xs[i];
                }
            }
            return GaussSolve(A, b, m);
        }

        // 高斯消元
        private double[] GaussSolve(double[,] a, double[] b, int m)
        {
            // Gauss-Jordan elimination with partial pivoting. It changes a and b in place, and b
            // ends up holding the solution.
            for (int col = 0; col < m; col++)
            {
                // Picks the row with the largest absolute value in this column as pivot to limit
                // rounding error.
                int imax = col;
                double maxv = Math.Abs(a[col, col]);
                for (int row = col + 1; row < m; row++)
                    if (Math.Abs(a[row, col]) > maxv) { maxv = Math.Abs(a[row, col]); imax = row; }
                // A pivot under 1e-15 means the system is singular for this data; all-zero
                // coefficients are returned, so the fitted curve is flat at 0.
                if (maxv < 1e-15) return new double[m];
                if (imax != col)
                {
                    for (int k = col; k < m; k++) { double tmp = a[col, k]; a[col, k] = a[imax, k]; a[imax, k] = tmp; }
                    double tb = b[col]; b[col] = b[imax]; b[imax] = tb;
                }
                // Normalises the pivot row so the pivot becomes 1, then clears this column from
                // every other row, above and below.
                double div = a[col, col];
                for (int k = col; k < m; k++) a[col, k] /= div;
                b[col] /= div;
                for (int row = 0; row < m; row++)
                {
                    if (row == col) continue;
                    double f = a[row, col];
                    if (Math.Abs(f) < 1e-15) continue;
                    for (int k = col; k < m; k++) a[row, k] -= f * a[col, k];
                    b[row] -= f * b[col];
                }
            }
            // After all columns the matrix is the identity, so b holds the coefficients.
            return b;
        }

        private void ClearCalcSeries()
        {
            // Removes one chart series per recorded name, then forgets all names; queried curves
            // are never recorded, so they stay.
            foreach (string nm in calcSeriesNames)
            {
                for (int i = chart.Series.Count - 1; i >= 0; i--)
                {
                    if (chart.Series[i].Name == nm)
                    {
                        chart.Series.RemoveAt(i);
                        break;
                    }
                }
            }
            calcSeriesNames.Clear();
            SetStatus("已清除运算曲线", false);
            RenderLegend();
        }

        // ================================================================
        //  时间解析: 支持 2025-01-01 00:00:00 / 2025/01/01 00:00 / 2025-01-01 等常见格式
        // ================================================================
        // 常见写法（按下标就行，不限顺序）:
        //   含时分秒:
        //     yyyy-MM-dd HH:mm:ss.fff  yyyy/MM/dd HH:mm:ss.fff
        //     yyyy-MM-dd HH:mm:ss      yyyy/MM/dd HH:mm:ss
        //     yyyy-M-d H:m:s           yyyy/M/d H:m:s
        //     yyyy-MM-dd HH:mm         yyyy/MM/dd HH:mm
        //     yy-MM-dd HH:mm:ss        yy/MM/dd HH:mm:ss
        //     yy-M-d H:m:s             yy/M/d H:m:s
        //     yy-MM-dd HH:mm           yy/MM/dd HH:mm
        //   纯日期:
        //     yyyy-MM-dd  yyyy/MM/dd  yy-MM-dd  yy/MM/dd
        //   紧凑数字:
        //     yyyyMMddHHmmss  yyMMddHHmmss  yyyyMMddHHmm  yyMMddHHmm
        //     yyyyMMdd        yyMMdd
        private static readonly string[] TimeFormats = new string[]
        {
            "yyyy-MM-dd HH:mm:ss.fff",  "yyyy/MM/dd HH:mm:ss.fff",
            "yyyy-MM-dd HH:mm:ss",      "yyyy/MM/dd HH:mm:ss",
            "yyyy-M-d H:m:s",           "yyyy/M/d H:m:s",
            "yyyy-MM-dd HH:mm",         "yyyy/MM/dd HH:mm",
            "yy-MM-dd HH:mm:ss",        "yy/MM/dd HH:mm:ss",
            "yy-M-d H:m:s",             "yy/M/d H:m:s",
            "yy-MM-dd HH:mm",           "yy/MM/dd HH:mm",
            "yyyy-MM-dd",               "yyyy/MM/dd",
            "yy-MM-dd",                 "yy/MM/dd",
            "yyyyMMddHHmmss",           "yyMMddHHmmss",
            "yyyyMMddHHmm",             "yyMMddHHmm",
            "yyyyMMdd",                 "yyMMdd"
        };

        /// <summary>
        /// Accepts only the exact layouts in TimeFormats after trimming, with invariant culture;
        /// strings shorter than 6 characters fail at once, since yyMMdd is the shortest format.
        /// </summary>
        private static bool TryParseTime(string s, out DateTime dt)
        {
            dt = DateTime.MinValue;
            string t = s.Trim();
            if (t.Length < 6) return false;
            // TryParseExact tries every format in the array, so their order does not change the
            // result.
            return DateTime.TryParseExact(t, TimeFormats,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out dt);
        }

        private static bool IsNumeric(object o)
        {
            double d; return TryToDouble(o, out d);
        }

        /// <summary>
        /// Converts any boxed .NET numeric type, DateTime (as OLE Automation date) and TimeSpan (as
        /// total seconds); anything else is parsed from its text with invariant culture. Callers
        /// screen out null first, and DBNull's empty text fails the parse.
        /// </summary>
        private static bool TryToDouble(object o, out double val)
        {
            val = 0;
            if (o is double) { val = (double)o; return true; }
            if (o is float) { val = (float)o; return true; }
            if (o is int) { val = (int)o; return true; }
            if (o is long) { val = (long)o; return true; }
            if (o is decimal) { val = (double)(decimal)o; return true; }
            if (o is sbyte) { val = (sbyte)o; return true; }
            if (o is byte) { val = (byte)o; return true; }
            if (o is short) { val = (short)o; return true; }
            if (o is ushort) { val = (ushort)o; return true; }
            if (o is uint) { val = (uint)o; return true; }
            if (o is ulong) { val = (ulong)o; return true; }
            // Converting DateTime to an OLE Automation date is what makes DateTime X values count
            // as numeric in AnalyzeXAxis and ApplyCalc.
            if (o is DateTime) { val = ((DateTime)o).ToOADate(); return true; }
            if (o is TimeSpan) { val = ((TimeSpan)o).TotalSeconds; return true; }
            // NumberStyles.Any also accepts thousands separators, currency symbols and exponents,
            // so "1,234" becomes 1234.
            return double.TryParse(o.ToString(), System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out val);
        }

        // ================================================================
        //  保存图片
        // ================================================================
        private void SaveImage()
        {
            // Saves the chart control as an image; with no series there is nothing to save and the
            // user is told to plot first.
            if (chart.Series.Count == 0)
            {
                MessageBox.Show(this, "请先绘制曲线", "提示");
                return;
            }
            SaveFileDialog dlg = new SaveFileDialog();
            dlg.Filter = "PNG 图片|*.png|JPEG 图片|*.jpg|BMP 图片|*.bmp";
            dlg.FileName = "chart.png";
            if (dlg.ShowDialog(this) == DialogResult.OK)
            {
                try
                {
                    // FilterIndex is 1-based and follows the filter order: 2 is JPEG, 3 is BMP,
                    // and anything else stays PNG regardless of the typed file extension.
                    ChartImageFormat fmt = ChartImageFormat.Png;
                    if (dlg.FilterIndex == 2) fmt = ChartImageFormat.Jpeg;
                    else if (dlg.FilterIndex == 3) fmt = ChartImageFormat.Bmp;
                    chart.SaveImage(dlg.FileName, fmt);
                    MessageBox.Show(this, "图片已保存到:\n" + dlg.FileName, "完成");
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "保存失败: " + ex.Message, "错误", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }
    }
}
