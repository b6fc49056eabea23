/*
 * Settings are parsed once from settings.txt into a cached dictionary and re-read only when the
 * file path changes. Get and Set take the same lock around the cache. Set updates the cache and
 * rewrites the whole file. DataDir and NotesDir create their directory on every read, and an empty
 * notesDir setting falls back to a notes folder under DataDir.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace MelraLio
{
    // 设置：DataDir 下的 settings.txt，每行 key=value，每次 Set 都落盘
    public static class Config
    {
        private static readonly object sync = new object();
        private static Dictionary<string, string> values;
        private static string loadedFrom;

        private static string Root { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MelraLio"); } }

        public static string DataDir
        {
            get
            {
                string d = Root;
                Directory.CreateDirectory(d);
                return d;
            }
        }

        public static string NotesDir
        {
            get
            {
                string d = Get("notesDir", "");
                if (d.Length == 0) d = Path.Combine(DataDir, "notes");
                Directory.CreateDirectory(d);
                return d;
            }
            set { Set("notesDir", value); }
        }

        private static string FilePath { get { return Path.Combine(Root, "settings.txt"); } }

        // 数据目录变了（换了 HOME）就重新读；只读不建目录，列表重绘时也会调到
        private static Dictionary<string, string> Values()
        {
            string f = FilePath;
            // The cache is keyed by path, so a different ApplicationData folder triggers a fresh
            // read.
            if (values != null && loadedFrom == f) return values;
            var d = new Dictionary<string, string>();
            try
            {
                if (File.Exists(f))
                {
                    foreach (string line in File.ReadAllLines(f, Encoding.UTF8))
                    {
                        int eq = line.IndexOf('=');
                        // Split at the first '=', so values may contain '='. The key is trimmed
                        // but the value is kept as is; lines without a key are skipped, and a
                        // later duplicate wins.
                        if (eq > 0) d[line.Substring(0, eq).Trim()] = line.Substring(eq + 1);
                    }
                }
            }
            catch { }
            values = d;
            loadedFrom = f;
            return d;
        }

        public static string Get(string key, string def)
        {
            lock (sync)
            {
                string v;
                return Values().TryGetValue(key, out v) ? v : def;
            }
        }

        public static int GetInt(string key, int def)
        {
            int v;
            // Missing or non-numeric values give def; for example "abc" with def 15 returns 15.
            return int.TryParse(Get(key, ""), out v) ? v : def;
        }

        public static void Set(string key, string value)
        {
            lock (sync)
            {
                var d = Values();
                // Line breaks are removed so a value cannot span lines and break the key=value
                // format.
                d[key] = (value ?? "").Replace("\r", "").Replace("\n", "");
                var sb = new StringBuilder();
                foreach (var kv in d) sb.Append(kv.Key).Append('=').Append(kv.Value).Append('\n');
                try { File.WriteAllText(Path.Combine(DataDir, "settings.txt"), sb.ToString(), new UTF8Encoding(false)); } catch { }
            }
        }
    }
}
