/*
 * Starts a Windows Forms chart program whose libraries are embedded as resources, and offers two
 * command-line test modes. Main hooks the assembly resolver before calling Start, so the libraries
 * MainForm and the MySQL client need can be served from those resources. With --selftest it
 * connects using config.ini next to the executable, then lists tables and columns and reads rows.
 * It writes a numbered report to selftest_result.txt and lists the server's databases if a step
 * fails. With --drawtest it shows the form, runs its draw test, then returns after two seconds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using MySqlConnector;

namespace MysqlChart
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            // The handler must be attached before Start is entered, because entering Start is what
            // first needs the bundled libraries.
            AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
            Start();
        }

        // Kept out of Main and never inlined: loading MainForm loads the types of its fields,
        // which come from the bundled libraries.
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static void Start()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // HasArg scans every argument, including the executable path, and ignores case.
            if (HasArg("--selftest"))
            {
                SelfTest();
                return;
            }
            if (HasArg("--drawtest"))
            {
                MainForm f = new MainForm();
                f.Show();
                // DoEvents lets the form paint before the draw test runs and process its messages
                // afterwards. No message loop is started, so Start returns after the sleep.
                Application.DoEvents();
                f.RunDrawTest();
                Application.DoEvents();
                System.Threading.Thread.Sleep(2000);
                return;
            }
            Application.Run(new MainForm());
        }

        static bool HasArg(string name)
        {
            string[] args = Environment.GetCommandLineArgs();
            foreach (string a in args)
                if (a.Equals(name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        static void SelfTest()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            try
            {
                // config.ini is found next to the executable, whatever the current directory is.
                string cfgPath = Path.Combine(
                    Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location),
                    "config.ini");
                ConfigData cfg = ConfigData.Load(cfgPath);
                sb.AppendLine("config: host=" + cfg.Host + " db=" + cfg.Database);

                // uint.Parse throws on a non-numeric port; that lands in the catch below and is
                // reported as a failure.
                string connString = new MySqlConnectionStringBuilder
                {
                    Server = cfg.Host,
                    Port = uint.Parse(cfg.Port),
                    UserID = cfg.User,
                    Password = cfg.Password,
                    Database = cfg.Database,
                    CharacterSet = cfg.Charset,
                    ConnectionTimeout = 10
                }.ConnectionString;

                using (MySqlConnection conn = new MySqlConnection(connString))
                {
                    conn.Open();
                    sb.AppendLine("1. 连接成功");

                    List<string> tables = new List<string>();
                    using (MySqlCommand cmd = new MySqlCommand("SHOW TABLES", conn))
                    using (System.Data.IDataReader r = cmd.ExecuteReader())
                    {
                        while (r.Read()) tables.Add(r.GetString(0));
                        sb.AppendLine("2. 表列表: " + string.Join(", ", tables.ToArray()));
                    }

                    // mixer_runtime is preferred, otherwise the first listed table. With no tables
                    // the name stays mixer_runtime and the next query fails into the catch.
                    string table = "mixer_runtime";
                    if (!tables.Contains("mixer_runtime") && tables.Count > 0) table = tables[0];
                    // The name is wrapped in backticks with any inner backtick doubled, so a`b
                    // becomes `a``b`.
                    string qt = "`" + table.Replace("`", "``") + "`";
                    List<string> cols = new List<string>();
                    // LIMIT 0 returns no rows, but the reader still reports the column names.
                    using (MySqlCommand cmd = new MySqlCommand("SELECT * FROM " + qt + " LIMIT 0", conn))
                    using (System.Data.IDataReader r = cmd.ExecuteReader())
                    {
                        for (int i = 0; i < r.FieldCount; i++) cols.Add(r.GetName(i));
                        sb.AppendLine("3. 列列表: " + string.Join(", ", cols.ToArray()));
                    }

                    // The first two columns serve as x and y; with a single column it is used for
                    // both.
                    string a = cols.Count > 0 ? cols[0] : "1";
                    string b = cols.Count > 1 ? cols[1] : a;
                    string qa = "`" + a.Replace("`", "``") + "`";
                    string qb = "`" + b.Replace("`", "``") + "`";

                    // Reads at most 100 rows ordered by the first column ascending, keeping only
                    // the first and last rows for the report.
                    using (MySqlCommand cmd = new MySqlCommand(
                        "SELECT " + qa + ", " + qb + " FROM " + qt + " ORDER BY " + qa + " ASC LIMIT 100", conn))
                    using (System.Data.IDataReader r = cmd.ExecuteReader())
                    {
                        int count = 0;
                        object[] first = null, last = null;
                        while (r.Read())
                        {
                            // A new array per row keeps first pointing at the first row's values
                            // while last moves on.
                            object[] vals = new object[r.FieldCount];
                            r.GetValues(vals);
                            if (first == null) first = vals;
                            last = vals;
                            count++;
                        }
                        sb.AppendLine("4. 查询100行成功, 行数=" + count);
                        // Index 1 always exists, because two columns are always selected, even
                        // when they are the same column.
                        if (first != null) sb.AppendLine("   首行: x=" + first[0] + " y=" + first[1]);
                        if (last != null) sb.AppendLine("   末行: x=" + last[0] + " y=" + last[1]);
                    }

                    // Counts the whole table, beyond the 100 rows read above.
                    using (MySqlCommand cmd = new MySqlCommand("SELECT COUNT(*) FROM " + qt, conn))
                    {
                        object n = cmd.ExecuteScalar();
                        sb.AppendLine("5. 全表行数: " + n);
                    }
                }
                sb.AppendLine("SELFTEST PASS");
            }
            catch (Exception ex)
            {
                sb.AppendLine("SELFTEST FAIL: " + ex.Message);
                sb.AppendLine(ex.StackTrace);

                // The fallback connects again without a database name, so a wrong database setting
                // can still be diagnosed from the server's list. Any error here is written to the
                // report instead of being thrown.
                try
                {
                    string cfgPath = Path.Combine(
                        Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location),
                        "config.ini");
                    ConfigData cfg = ConfigData.Load(cfgPath);
                    string connString = new MySqlConnectionStringBuilder
                    {
                        Server = cfg.Host,
                        Port = uint.Parse(cfg.Port),
                        UserID = cfg.User,
                        Password = cfg.Password,
                        CharacterSet = cfg.Charset,
                        ConnectionTimeout = 10
                    }.ConnectionString;
                    using (MySqlConnection conn = new MySqlConnection(connString))
                    {
                        conn.Open();
                        sb.AppendLine("(无库连接成功, 服务器上数据库列表:)");
                        using (MySqlCommand cmd = new MySqlCommand("SHOW DATABASES", conn))
                        using (System.Data.IDataReader r = cmd.ExecuteReader())
                            while (r.Read()) sb.AppendLine("  DB: " + r.GetString(0));
                    }
                }
                catch (Exception ex2)
                {
                    sb.AppendLine("(无法列出数据库: " + ex2.Message + ")");
                }
            }

            // The report is written on both pass and fail, next to the executable.
            string outPath = Path.Combine(
                Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location),
                "selftest_result.txt");
            File.WriteAllText(outPath, sb.ToString(), new System.Text.UTF8Encoding(false));
        }

        // Libraries already loaded from the resources, by file name, so that every request for
        // one of them gets the same copy. The handler is synchronized to keep that so.
        private static readonly Dictionary<string, Assembly> resolved = new Dictionary<string, Assembly>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Synchronized so that two threads resolving the same library cannot both load it and end
        /// up with two copies.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        private static Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            // Only the simple name is kept, so a full name such as "MySqlConnector, Version=…"
            // maps to MySqlConnector.dll whatever version is requested.
            string fileName = new AssemblyName(args.Name).Name + ".dll";
            Assembly done;
            if (resolved.TryGetValue(fileName, out done)) return done;
            Assembly self = Assembly.GetExecutingAssembly();
            string[] names = self.GetManifestResourceNames();
            foreach (string res in names)
            {
                // Resource names are matched by suffix, so a namespace prefix on the resource name
                // still matches; the first match in resource order wins.
                if (res.EndsWith(fileName, StringComparison.OrdinalIgnoreCase))
                {
                    using (Stream s = self.GetManifestResourceStream(res))
                    {
                        // A null stream returns null without caching, so a later request tries
                        // again.
                        if (s == null) return null;
                        byte[] data = new byte[s.Length];
                        s.Read(data, 0, data.Length);
                        // The assembly is loaded from bytes and cached under its file name, so
                        // later requests get the same assembly.
                        return resolved[fileName] = Assembly.Load(data);
                    }
                }
            }
            // Returning null when no resource matches leaves the runtime to report the load
            // failure.
            return null;
        }
    }
}
