/*
 * Runs the built executable as separate mono processes in --selftest and --drawtest modes and
 * checks the result files they write. Program.OnAssemblyResolve and ConfigData are also called
 * directly. Each run uses a fresh folder holding only the exe and config.ini, so the exe has to
 * load its libraries from inside itself.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using Xunit;

namespace MysqlChart.Tests
{
    // The command-line modes, run as users run them: the built exe copied alone with config.ini
    // into an empty folder (the exe carries its libraries) and started under mono.
    public class ProgramTests
    {
        /// <summary>
        /// Copies the exe and the given config into a new temp folder and runs it there. It waits
        /// up to 60 seconds, fails if the process has not exited, and returns the folder so that
        /// the outputs can be read.
        /// </summary>
        private static string RunExe(string config, string arg)
        {
            string dir = Path.Combine(Path.GetTempPath(), "mysqlchart-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MysqlChart.exe"), Path.Combine(dir, "MysqlChart.exe"));
            File.WriteAllText(Path.Combine(dir, "config.ini"), config);
            ProcessStartInfo psi = new ProcessStartInfo("mono", "MysqlChart.exe " + arg);
            psi.WorkingDirectory = dir;
            psi.UseShellExecute = false;
            using (Process p = Process.Start(psi))
                Assert.True(p.WaitForExit(60000), "exe did not exit");
            return dir;
        }

        private static string Result(string dir)
        {
            return File.ReadAllText(Path.Combine(dir, "selftest_result.txt"));
        }

        [Fact]
        public void SelfTest_FromAFolderHoldingOnlyTheExe_ReadsTheSampleAndPasses()
        {
            // The expected lines come from the sample database, whose mixer_runtime table has 40
            // rows.
            string r = Result(RunExe(Db.Config(), "--selftest"));
            Assert.Contains("1. 连接成功", r);
            Assert.Contains("2. 表列表: mixer_runtime, quality_batch", r);
            Assert.Contains("3. 列列表: Id, Time, DataValue, Speed, Operator", r);
            Assert.Contains("查询100行成功, 行数=40", r);
            Assert.Contains("5. 全表行数: 40", r);
            Assert.EndsWith("SELFTEST PASS" + Environment.NewLine, r);

            // Every request for an embedded library gets the one copy loaded first.
            MethodInfo resolve = typeof(Program).GetMethod("OnAssemblyResolve", BindingFlags.NonPublic | BindingFlags.Static);
            // The same request, with a null sender, is resolved twice. Assert.Same proves the
            // second call returns the very same Assembly instance.
            object[] request = { null, new ResolveEventArgs("MySqlConnector, Version=2.0.0.0") };
            Assembly first = (Assembly)resolve.Invoke(null, request);
            Assert.Equal("MySqlConnector", first.GetName().Name);
            Assert.Same(first, resolve.Invoke(null, request));
        }

        [Fact]
        public void SelfTest_Failures_SayFailAndListTheServersDatabasesWhenTheLoginWorks()
        {
            // Here the login works but the database is missing, so the failure report lists the
            // server's databases, each indented as "  DB: ".
            string badDb = Result(RunExe(Db.Config(database: "no_such_db"), "--selftest"));
            Assert.Contains("SELFTEST FAIL", badDb);
            Assert.Contains("  DB: " + Db.Name, badDb);
            // With a wrong password the databases cannot be listed, and no PASS text may appear
            // anywhere.
            string badPassword = Result(RunExe(Db.Config(password: "wrong"), "--selftest"));
            Assert.Contains("SELFTEST FAIL", badPassword);
            Assert.Contains("(无法列出数据库", badPassword);
            Assert.DoesNotContain("PASS", badPassword);
        }

        [Fact]
        public void DrawTest_PlotsTimeAgainstDataValueAndSavesThePicture()
        {
            string dir = RunExe(Db.Config(), "--drawtest");
            string r = Result(dir);
            Assert.Contains("查询行数: 40", r);
            Assert.Contains("系列数=1", r);
            Assert.EndsWith("DRAWTEST PASS" + Environment.NewLine, r);
            using (Bitmap png = new Bitmap(Path.Combine(dir, "drawtest.png")))
            {
                // The curve is drawn in the first palette colour, RoyalBlue.
                bool curve = false;
                // Scans every second column and every row, stopping at the first RoyalBlue pixel.
                // ToArgb is compared because Color equality also compares whether a colour is
                // named.
                for (int x = 0; x < png.Width && !curve; x += 2)
                    for (int y = 0; y < png.Height && !curve; y += 1)
                        curve = png.GetPixel(x, y).ToArgb() == Color.RoyalBlue.ToArgb();
                Assert.True(curve);
            }
        }

        [Fact]
        public void ConfigData_ReadsOnlyTheMysqlSectionAndSavesWhatItLoads()
        {
            string path = Path.GetTempFileName();
            // The input covers: other sections ignored, a section name in different letter case,
            // comments starting with ; and #, an upper-case key, no spaces around the = sign, a
            // value split only at its first = sign, lines with no key or no = sign skipped, and
            // [more] ending the section. The user therefore falls back to root and the charset to
            // utf8mb4.
            File.WriteAllText(path, "[other]\nhost = elsewhere\n\n[MySQL]\n; comment\n# comment\nHOST = db.local\nport=3307\n"
                + "password = a=b=c\n=nokey\nnoequals\ndatabase = plant\n[more]\nuser = nobody\n");
            ConfigData d = ConfigData.Load(path);
            Assert.Equal(new[] { "db.local", "3307", "root", "a=b=c", "plant", "utf8mb4" },
                new[] { d.Host, d.Port, d.User, d.Password, d.Database, d.Charset });

            // Saving and loading again must reproduce every field.
            d.User = "chart";
            d.Save(path);
            ConfigData again = ConfigData.Load(path);
            Assert.Equal(new[] { d.Host, d.Port, d.User, d.Password, d.Database, d.Charset },
                new[] { again.Host, again.Port, again.User, again.Password, again.Database, again.Charset });

            File.Delete(path);
            ConfigData missing = ConfigData.Load(path);
            Assert.Equal("127.0.0.1|3306|root||", missing.Host + "|" + missing.Port + "|" + missing.User + "|" + missing.Password + "|" + missing.Database);
        }
    }
}
