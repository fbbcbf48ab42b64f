using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// One config.ini beside the test host serves every test, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MysqlChart.Tests
{
    // The sample database of tests/data/sample.sql, which tests/run.sh loads.
    internal static class Db
    {
        public const string Name = "mysqlchart_demo", User = "chart", Password = "chart123";

        public static string Config(string password = Password, string database = Name, string port = "3306")
        {
            return "[mysql]\nhost = 127.0.0.1\nport = " + port + "\nuser = " + User + "\npassword = " + password
                + "\ndatabase = " + database + "\ncharset = utf8mb4\n";
        }
    }

    // The real MainForm, built as Program builds it, with config.ini written beside the running
    // executable first. Message boxes are recorded as "title|text" and closed, and other modal
    // dialogs are handed to OnDialog, both from a timer that runs inside their modal loops.
    internal sealed class Ui : IDisposable
    {
        public static readonly string ConfigPath = Path.Combine(Path.GetDirectoryName(Application.ExecutablePath), "config.ini");
        public readonly List<string> Boxes = new List<string>();
        public Action<Form> OnDialog;
        public readonly MainForm Form;
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();

        public Ui(string config = null)
        {
            File.WriteAllText(ConfigPath, config ?? Db.Config());
            timer.Interval = 100;
            timer.Tick += (s, e) =>
            {
                foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                {
                    if (f.GetType().Name == "MessageBoxForm")
                    {
                        FieldInfo text = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                        Boxes.Add(f.Text + "|" + text.GetValue(f));
                        f.Close();
                    }
                    else if (f.Modal && OnDialog != null) OnDialog(f);
                }
            };
            timer.Start();
            Form = new MainForm();
            Form.Show();
            Pump(() => true);
        }

        public T Get<T>(string field) { return (T)Field(Form, field); }

        public object Call(string method, params object[] args) { return Invoke(Form, method, args); }

        public static object Field(object o, string name)
        {
            return o.GetType().GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        public static object Invoke(object o, string method, params object[] args)
        {
            try
            {
                return o.GetType().GetMethods(BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)
                    .First(m => m.Name == method && m.GetParameters().Length == args.Length).Invoke(o, args);
            }
            catch (TargetInvocationException ex) { throw ex.InnerException; }
        }

        public void Click(string button) { Get<Button>(button).PerformClick(); Pump(() => true); }

        public string Status { get { return Get<Label>("lblStatus").Text; } }

        // Picks table, X and Y columns as a user would and presses 绘制曲线, waiting for the worker.
        public void Plot(string table, string x, params string[] ys)
        {
            Get<ComboBox>("cmbTable").SelectedItem = table;
            Get<ComboBox>("cmbX").SelectedItem = x;
            ListBox lb = Get<ListBox>("lbY");
            lb.ClearSelected();
            foreach (string y in ys) lb.SelectedItems.Add(y);
            Button plot = Get<Button>("btnPlot");
            plot.PerformClick();
            Pump(() => plot.Enabled);
        }

        public void Pump(Func<bool> done)
        {
            DateTime end = DateTime.Now.AddSeconds(20);
            do
            {
                Application.DoEvents();
                Thread.Sleep(20);
                Application.DoEvents();
            } while (!done() && DateTime.Now < end);
            Assert.True(done(), "timed out");
        }

        public void Dispose()
        {
            timer.Dispose();
            Form.Close();
            Form.Dispose();
            File.Delete(ConfigPath);
        }
    }
}
