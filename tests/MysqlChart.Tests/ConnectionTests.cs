/*
 * Checks startup, the connect button, database switching and table choice against the sample
 * database on a live MySQL server. Results are read from combo box items, the status label,
 * recorded message boxes and config.ini. Each Ui writes config.ini before the window is built, so
 * the constructor argument decides what startup sees.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace MysqlChart.Tests
{
    // Jobs 1-4: start, connect, switch database, choose a table.
    public class ConnectionTests
    {
        /// <summary>
        /// Turns the items into their ToString texts so they compare as string arrays.
        /// </summary>
        private static string[] Items(ComboBox c) { return c.Items.Cast<object>().Select(o => o.ToString()).ToArray(); }

        [Fact]
        public void Start_FillsTheFieldsFromConfigAndLoadsTheSavedDatabasesTables()
        {
            // The default configuration must connect during startup, list both sample tables and
            // show no box.
            using (Ui ui = new Ui())
            {
                Assert.Equal("趋势分析预测工具", ui.Form.Text);
                Assert.Equal(new[] { "127.0.0.1", "3306", "chart", "chart123" },
                    new[] { "txtHost", "txtPort", "txtUser", "txtPassword" }.Select(n => ui.Get<TextBox>(n).Text).ToArray());
                Assert.Equal(new[] { "mixer_runtime", "quality_batch" }, Items(ui.Get<ComboBox>("cmbTable")));
                Assert.Equal("已连接，共 2 张表", ui.Status);
                Assert.Empty(ui.Boxes);
                Rectangle screen = Screen.FromControl(ui.Form).WorkingArea;
                // The window must be centred in the working area, using integer halves of the
                // leftover width and height.
                Assert.Equal(new Point(screen.Left + (screen.Width - ui.Form.Width) / 2, screen.Top + (screen.Height - ui.Form.Height) / 2), ui.Form.Location);
            }
        }

        [Fact]
        public void Connect_ListsDatabasesPicksTheSavedOrFirstAndSavesConfig()
        {
            // With an empty database, startup loads no tables.
            using (Ui ui = new Ui(Db.Config(database: "")))
            {
                Assert.Empty(ui.Get<ComboBox>("cmbTable").Items);
                ui.Click("btnConnect");
                ComboBox db = ui.Get<ComboBox>("cmbDatabase");
                // Lists the databases visible to the chart user.
                Assert.Equal(new[] { "information_schema", Db.Name }, Items(db));
                // Nothing saved: the first database listed is chosen and written to config.ini.
                Assert.Equal("information_schema", db.SelectedItem);
                Assert.Contains("database = information_schema", File.ReadAllText(Ui.ConfigPath));

                // The configuration is reset, the host is padded with spaces and the typed
                // database name is the only choice. The saved file must then equal Db.Config
                // exactly, with line breaks as Environment.NewLine, which requires the host to be
                // trimmed before saving.
                File.WriteAllText(Ui.ConfigPath, Db.Config());
                ui.Get<TextBox>("txtHost").Text = " 127.0.0.1 ";
                db.Items.Clear();
                db.Text = Db.Name;
                ui.Click("btnConnect");
                Assert.Equal(Db.Name, db.SelectedItem);
                Assert.Equal(new[] { "mixer_runtime", "quality_batch" }, Items(ui.Get<ComboBox>("cmbTable")));
                Assert.Equal(Db.Config().Replace("\n", System.Environment.NewLine), File.ReadAllText(Ui.ConfigPath));
                Assert.Empty(ui.Boxes);
            }
        }

        [Fact]
        public void Connect_WithAWrongPasswordOrPort_ShowsConnectionFailed()
        {
            // A wrong password in config.ini already fails during startup, and the error shows as
            // one box.
            using (Ui ui = new Ui(Db.Config(password: "wrong")))
            {
                Assert.Equal("连接失败", ui.Boxes.Single().Split('|')[0]);
                ui.Boxes.Clear();
                ui.Get<TextBox>("txtPassword").Text = Db.Password;
                // Port 1 refuses connections. Click pumps only once, so the test waits up to 20
                // seconds for the box.
                ui.Get<TextBox>("txtPort").Text = "1";
                ui.Click("btnConnect");
                ui.Pump(() => ui.Boxes.Count == 1);
                Assert.StartsWith("连接失败|无法连接数据库:", ui.Boxes[0]);
                Assert.StartsWith("连接失败: ", ui.Status);
            }
        }

        [Fact]
        public void SwitchDatabase_ByChoosingOrTypingAndEnter_ReloadsTheTables()
        {
            using (Ui ui = new Ui())
            {
                ui.Click("btnConnect");
                ComboBox db = ui.Get<ComboBox>("cmbDatabase");
                ComboBox tables = ui.Get<ComboBox>("cmbTable");
                // Choosing information_schema reloads the tables and saves that choice to
                // config.ini.
                db.SelectedItem = "information_schema";
                Assert.Contains("COLUMNS", Items(tables));
                Assert.Contains("database = information_schema", File.ReadAllText(Ui.ConfigPath));

                // Clears the selection so that only the typed text and Enter, sent through
                // OnKeyDown, can switch back.
                db.SelectedIndex = -1;
                db.Text = Db.Name;
                Ui.Invoke(db, "OnKeyDown", new KeyEventArgs(Keys.Return));
                Assert.Equal(new[] { "mixer_runtime", "quality_batch" }, Items(tables));
            }
        }

        [Fact]
        public void ChooseTable_FillsTheColumnListsAndDropsOldFilterRows()
        {
            using (Ui ui = new Ui())
            {
                // A filter row added now must be dropped when the table changes.
                ui.Click("btnAddRule");
                DataGridView grid = ui.Get<DataGridView>("dgvFilter");
                Assert.Equal(1, grid.Rows.Count);
                ui.Get<ComboBox>("cmbTable").SelectedItem = "quality_batch";
                string[] cols = { "BatchTime", "Grade", "Score" };
                Assert.Equal(cols, Items(ui.Get<ComboBox>("cmbX")));
                // The first column becomes the X column. Columns are listed in table order in all
                // three places.
                Assert.Equal("BatchTime", ui.Get<ComboBox>("cmbX").SelectedItem);
                Assert.Equal(cols, ui.Get<ListBox>("lbY").Items.Cast<string>().ToArray());
                Assert.Equal(cols, ((DataGridViewComboBoxColumn)grid.Columns[0]).Items.Cast<string>().ToArray());
                Assert.Equal(0, grid.Rows.Count);
            }
        }
    }
}
