/*
 * Reads and writes MySQL connection settings in an INI-style text file, kept in six public string
 * fields that start with defaults. Load begins from those defaults and overrides only the keys it
 * finds under a [mysql] section, so a missing file or key keeps the default. Save writes all six
 * fields back under that section in the same key = value form that Load reads.
 */
using System.IO;
using System.Text;

namespace MysqlChart
{
    class ConfigData
    {
        public string Host = "127.0.0.1";
        public string Port = "3306";
        public string User = "root";
        public string Password = "";
        public string Database = "";
        public string Charset = "utf8mb4";

        public static ConfigData Load(string path)
        {
            ConfigData d = new ConfigData();
            // A missing file gives the defaults rather than an error.
            if (!File.Exists(path)) return d;

            string[] lines = File.ReadAllLines(path, System.Text.Encoding.UTF8);
            bool inSection = false;
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    // The header match ignores case, so [MySQL] counts. Any other header stops
                    // reading until [mysql] appears again, so keys in other sections are ignored.
                    inSection = line.Equals("[mysql]", System.StringComparison.OrdinalIgnoreCase);
                    continue;
                }
                if (!inSection) continue;
                int eq = line.IndexOf('=');
                // Lines with no '=' or with nothing before it are skipped. The value is split at
                // the first '=', so "password = a=b" gives "a=b".
                if (eq <= 0) continue;
                string key = line.Substring(0, eq).Trim().ToLowerInvariant();
                string val = line.Substring(eq + 1).Trim();
                // Unknown keys are ignored; if a key repeats, the last value wins.
                switch (key)
                {
                    case "host": d.Host = val; break;
                    case "port": d.Port = val; break;
                    case "user": d.User = val; break;
                    case "password": d.Password = val; break;
                    case "database": d.Database = val; break;
                    case "charset": d.Charset = val; break;
                }
            }
            return d;
        }

        public void Save(string path)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("[mysql]");
            sb.AppendLine("host = " + Host);
            sb.AppendLine("port = " + Port);
            sb.AppendLine("user = " + User);
            sb.AppendLine("password = " + Password);
            sb.AppendLine("database = " + Database);
            sb.AppendLine("charset = " + Charset);
            // UTF8Encoding(false) writes the file without a byte-order mark.
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
        }
    }
}
