/*
 * Reads and writes notes in one directory. Load splits an optional front matter block from the
 * body and fills missing times from the file's write time. Save gives new notes a fresh unique
 * file name and stamps Updated, while SaveAs writes under a given key and keeps the note's own
 * time. Both go through Write, which emits a full front matter block, so saved files reload with
 * their title, tags, pin and times.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace MelraLio
{
    // 笔记目录：每篇一个 .md 文件，开头一段 front matter（title / tags / pinned / created / updated），后面是原样的 Markdown 正文
    public sealed class NoteStore
    {
        private const string TimeFormat = "yyyy-MM-dd HH:mm:ss";

        public string Dir { get; private set; }

        public NoteStore(string dir)
        {
            Dir = dir;
            try { Directory.CreateDirectory(dir); } catch { }
        }

        public List<Note> LoadAll()
        {
            var list = new List<Note>();
            if (!Directory.Exists(Dir)) return list;
            foreach (string f in Directory.GetFiles(Dir, "*.md"))
            {
                // A file that cannot be read or parsed is skipped, so one bad note does not empty
                // the list.
                try { list.Add(Load(f)); } catch { }
            }
            return list;
        }

        public static Note Load(string path)
        {
            string text = File.ReadAllText(path, Encoding.UTF8);
            var n = new Note { Title = "", Tags = "", Body = text, FilePath = path };
            var meta = new Dictionary<string, string>();
            // 没有 front matter 的普通 .md / .txt：整篇都是正文
            if (text.StartsWith("---\n") || text.StartsWith("---\r\n"))
            {
                // Starts just after the opening --- line; each pass reads one line and accepts
                // both LF and CRLF endings.
                int pos = text.IndexOf('\n') + 1;
                while (pos < text.Length)
                {
                    int nl = text.IndexOf('\n', pos);
                    string line = (nl < 0 ? text.Substring(pos) : text.Substring(pos, nl - pos)).TrimEnd('\r');
                    pos = nl < 0 ? text.Length : nl + 1;
                    if (line == "---")
                    {
                        // If no closing --- is found, Body stays the whole text and Title and Tags
                        // stay empty, though pinned and the times read so far still apply.
                        n.Body = text.Substring(pos);
                        n.Title = Meta(meta, "title");
                        n.Tags = Meta(meta, "tags");
                        break;
                    }
                    int colon = line.IndexOf(':');
                    // Split at the first colon, so 'title: a:b' gives the title a:b; lines with no
                    // key are ignored.
                    if (colon > 0) meta[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                }
            }
            int pinned;
            n.Pinned = int.TryParse(Meta(meta, "pinned"), out pinned) ? pinned : 0;
            DateTime t;
            // Times are parsed as local time in TimeFormat. A missing or malformed updated falls
            // back to the file's last write time, and created falls back to updated.
            n.Updated = DateTime.TryParseExact(Meta(meta, "updated"), TimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out t) ? t : File.GetLastWriteTime(path);
            n.Created = DateTime.TryParseExact(Meta(meta, "created"), TimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out t) ? t : n.Updated;
            return n;
        }

        private static string Meta(Dictionary<string, string> meta, string key)
        {
            string v;
            return meta.TryGetValue(key, out v) ? v : "";
        }

        public void Save(Note n)
        {
            if (n.IsNew || string.IsNullOrEmpty(n.FilePath))
            {
                // 文件名一经生成就不再变：它是笔记在云端和回收站里的键
                string name;
                // Timestamp to the second plus four hex digits of a GUID; the loop only repeats if
                // that exact name is already taken.
                do name = "note-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 4) + ".md";
                while (File.Exists(Path.Combine(Dir, name)));
                n.FilePath = Path.Combine(Dir, name);
            }
            // Save always stamps the current time; SaveAs does not, so a synced note keeps its
            // remote time.
            n.Updated = DateTime.Now;
            if (n.Created == DateTime.MinValue) n.Created = n.Updated;
            Write(n, n.FilePath);
            n.IsNew = false;
        }

        // 同步写回：按云端的键落盘，保留笔记自己的更新时间
        public void SaveAs(Note n, string key)
        {
            n.FilePath = Path.Combine(Dir, key);
            if (n.Created == DateTime.MinValue) n.Created = n.Updated;
            Write(n, n.FilePath);
            n.IsNew = false;
        }

        private static void Write(Note n, string path)
        {
            var sb = new StringBuilder();
            sb.Append("---\n");
            // OneLine flattens line breaks so a title or tag list cannot end the front matter
            // early.
            sb.Append("title: ").Append(OneLine(n.Title)).Append('\n');
            sb.Append("tags: ").Append(OneLine(n.Tags)).Append('\n');
            sb.Append("pinned: ").Append(n.Pinned).Append('\n');
            sb.Append("created: ").Append(n.Created.ToString(TimeFormat, CultureInfo.InvariantCulture)).Append('\n');
            sb.Append("updated: ").Append(n.Updated.ToString(TimeFormat, CultureInfo.InvariantCulture)).Append('\n');
            sb.Append("---\n");
            sb.Append(n.Body ?? "");
            File.WriteAllText(path, sb.ToString(), new UTF8Encoding(false));
        }

        private static string OneLine(string s) { return (s ?? "").Replace("\r", " ").Replace("\n", " ").Trim(); }

        public static bool Matches(Note n, string q)
        {
            // A blank query matches every note; otherwise this is a trimmed, culture-aware,
            // case-insensitive substring search over title, tags and body.
            if (string.IsNullOrWhiteSpace(q)) return true;
            q = q.Trim();
            foreach (string s in new[] { n.Title, n.Tags, n.Body })
                if (s != null && s.IndexOf(q, StringComparison.CurrentCultureIgnoreCase) >= 0) return true;
            return false;
        }
    }
}
