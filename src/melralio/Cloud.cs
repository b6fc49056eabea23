/*
 * Static client for a JSON-over-HTTP sync service: each action is a POST of a JSON object to
 * BaseUrl/api/<action> made through Call, and the reply's boolean ok decides success. Login stores
 * a token that later calls send. since is the server revision already applied locally, and pulled
 * is the revision reported by the latest Pull, which only becomes since when SaveState runs. The
 * uploaded list keeps image names across runs so UploadImages sends each file once. Until Load
 * runs, the client reads as logged out.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace MelraLio
{
    // cloudpad 同步服务的客户端：登录、推 / 拉笔记、删除、图片上传下载。登录信息和同步位置存在 DataDir\cloud.json
    public static class Cloud
    {
        /// <summary>
        /// The limit is raised because request bodies carry whole note texts and base64 image data.
        /// </summary>
        private static readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        private static string token = "";
        private static string email = "";
        private static long since;          // 已同步到的服务端修订号
        private static long pulled;         // 最近一次拉取时服务端的修订号
        private static List<string> uploaded = new List<string>();   // 已上传过的图片

        private static string BaseUrl { get { return Config.Get("cloudUrl", "https://cloudpad.example").TrimEnd('/'); } }
        private static string StateFile { get { return Path.Combine(Config.DataDir, "cloud.json"); } }

        public static bool LoggedIn { get { return token.Length > 0; } }
        public static string Account { get { return email; } }

        // 读上次保存的登录
        public static void Load()
        {
            // State is reset first, so a missing or unreadable file leaves a logged-out client at
            // revision 0.
            token = ""; email = ""; since = 0; pulled = 0; uploaded = new List<string>();
            try
            {
                if (!File.Exists(StateFile)) return;
                var d = json.DeserializeObject(File.ReadAllText(StateFile, Encoding.UTF8)) as Dictionary<string, object>;
                if (d == null) return;
                token = Str(d, "token");
                email = Str(d, "email");
                // Both positions start at the saved revision, so a later SaveState with no
                // position keeps it unchanged.
                since = pulled = Num(d, "since");
                object imgs;
                if (d.TryGetValue("images", out imgs) && imgs is IEnumerable)
                    foreach (object o in (IEnumerable)imgs) uploaded.Add(Convert.ToString(o));
            }
            catch { }
        }

        // 每次同步后保存登录和同步位置；position 为空就用最近一次拉取到的位置
        public static void SaveState(string position)
        {
            long p;
            // Example: SaveState("42") stores 42; SaveState("") or a non-numeric value stores
            // pulled, the revision from the last Pull.
            since = long.TryParse(position, out p) ? p : pulled;
            var d = new Dictionary<string, object> { { "email", email }, { "token", token }, { "since", since }, { "images", uploaded } };
            try { File.WriteAllText(StateFile, json.Serialize(d), new UTF8Encoding(false)); } catch { }
        }

        public static bool Login(string mail, string password, out string message)
        {
            mail = (mail ?? "").Trim();
            if (mail.Length == 0) { message = "请输入邮箱。"; return false; }
            if (string.IsNullOrEmpty(password)) { message = "请输入密码。"; return false; }
            Dictionary<string, object> r;
            try { r = Call("login", new Dictionary<string, object> { { "email", mail }, { "password", password } }); }
            catch (Exception ex) { message = "连不上云端服务：" + ex.Message; return false; }
            if (!Ok(r)) { message = Str(r, "message"); return false; }
            token = Str(r, "token");
            email = mail;
            // Resetting pulled makes SaveState("") below set since to 0, so the first pull after
            // login asks for every note.
            pulled = 0;
            uploaded = new List<string>();
            SaveState("");
            message = "登录成功";
            return true;
        }

        public static void Logout()
        {
            // As with Login, SaveState("") then writes since as 0 along with the empty token.
            token = ""; email = ""; pulled = 0;
            uploaded = new List<string>();
            SaveState("");
        }

        // 服务端有没有比上次同步更新的改动
        public static bool HasChanges()
        {
            if (!LoggedIn) return false;
            try
            {
                var r = Call("changes", new Dictionary<string, object> { { "token", token } });
                // True only when the server revision is ahead of since; a non-ok reply or any
                // exception reads as no changes.
                return Ok(r) && Num(r, "rev") > since;
            }
            catch { return false; }
        }

        public static CloudResult Push(List<Note> notes)
        {
            var list = new List<object>();
            foreach (var n in notes)
            {
                // Notes never saved to disk have no key yet and are skipped.
                if (string.IsNullOrEmpty(n.FilePath)) continue;
                // The key is the file name alone; deleted is always 0 here, and deletions are sent
                // by PushDeleted instead.
                list.Add(new Dictionary<string, object>
                {
                    { "key", Path.GetFileName(n.FilePath) }, { "title", n.Title ?? "" }, { "tags", n.Tags ?? "" },
                    { "body", n.Body ?? "" }, { "updated", ToMs(n.Updated) }, { "deleted", 0 }
                });
            }
            try
            {
                var r = Call("push", new Dictionary<string, object> { { "token", token }, { "notes", list } });
                if (!Ok(r)) return new CloudResult { Message = Str(r, "message") };
                return new CloudResult { Ok = true, Message = "上传 " + Num(r, "accepted") + " 篇" };
            }
            catch (Exception ex) { return new CloudResult { Message = "连不上云端服务：" + ex.Message }; }
        }

        public static void PushDeleted(string fileName)
        {
            // Network errors propagate to the caller, and the reply's ok flag is not read.
            Call("delete", new Dictionary<string, object> { { "token", token }, { "key", fileName }, { "updated", ToMs(DateTime.Now) } });
        }

        // 上传笔记里引用到、还没传过的 images/ 文件，返回上传张数
        public static int UploadImages(List<Note> notes, string notesDir)
        {
            int count = 0;
            var names = new List<string>();
            // Captures the name after images/ up to whitespace, a quote, a bracket, an angle
            // bracket or a slash; for example ![](images/a.png) gives a.png. A name found in
            // several notes is collected once.
            foreach (var n in notes)
                foreach (Match m in Regex.Matches(n.Body ?? "", @"images/([^\s\)""'<>/\\]+)"))
                    if (!names.Contains(m.Groups[1].Value)) names.Add(m.Groups[1].Value);
            foreach (string name in names)
            {
                string path = Path.Combine(notesDir, "images", name);
                // Names already in uploaded, or with no local file, are skipped; an upload whose
                // reply is not ok is tried again on a later call.
                if (uploaded.Contains(name) || !File.Exists(path)) continue;
                // Exceptions from Call are not caught, so a network failure stops the loop and
                // reaches the caller; uploaded is only persisted by SaveState.
                var r = Call("upload", new Dictionary<string, object> { { "token", token }, { "name", name }, { "data", Convert.ToBase64String(File.ReadAllBytes(path)) } });
                if (!Ok(r)) continue;
                uploaded.Add(name);
                count++;
            }
            return count;
        }

        public static CloudResult Pull()
        {
            try
            {
                var r = Call("pull", new Dictionary<string, object> { { "token", token }, { "since", since } });
                if (!Ok(r)) return new CloudResult { Message = Str(r, "message") };
                var notes = new List<IDictionary<string, object>>();
                object arr;
                if (r.TryGetValue("notes", out arr) && arr is IEnumerable)
                    foreach (object o in (IEnumerable)arr)
                        if (o is IDictionary<string, object>) notes.Add((IDictionary<string, object>)o);
                // Only pulled moves here; since stays until SaveState, so calling Pull again
                // before that asks for the same range.
                pulled = Num(r, "rev");
                return new CloudResult { Ok = true, Message = "下载 " + notes.Count + " 篇", Notes = notes };
            }
            catch (Exception ex) { return new CloudResult { Message = "连不上云端服务：" + ex.Message }; }
        }

        // 下载 images/name，没有就返回 null
        public static byte[] GetFile(string name)
        {
            try
            {
                // A plain GET with token and name in the query string; any error, including an
                // error status, returns null.
                var req = (HttpWebRequest)WebRequest.Create(BaseUrl + "/api/file?token=" + Uri.EscapeDataString(token) + "&name=" + Uri.EscapeDataString(name));
                req.Timeout = 15000; req.UserAgent = "MelraLio/" + UpdateCheck.Current;
                using (var resp = (HttpWebResponse)req.GetResponse())
                using (var ms = new MemoryStream())
                {
                    resp.GetResponseStream().CopyTo(ms);
                    return ms.ToArray();
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Example: 1000 gives one second past the Unix epoch in UTC, then converted to local time.
        /// </summary>
        public static DateTime FromMs(long ms) { return Epoch.AddMilliseconds(ms).ToLocalTime(); }

        /// <summary>
        /// Inverse of FromMs: the time is normalized to UTC and counted in milliseconds since the
        /// epoch.
        /// </summary>
        private static long ToMs(DateTime t) { return (long)(t.ToUniversalTime() - Epoch).TotalMilliseconds; }

        private static Dictionary<string, object> Call(string action, Dictionary<string, object> body)
        {
            // OR-ed in so TLS 1.2 is allowed alongside whatever protocols the process already
            // enables.
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            var req = (HttpWebRequest)WebRequest.Create(BaseUrl + "/api/" + action);
            req.Method = "POST"; req.ContentType = "application/json"; req.Timeout = 15000; req.ReadWriteTimeout = 15000;
            req.UserAgent = "MelraLio/" + UpdateCheck.Current;
            byte[] data = Encoding.UTF8.GetBytes(json.Serialize(body));
            req.ContentLength = data.Length;
            using (Stream s = req.GetRequestStream()) s.Write(data, 0, data.Length);
            // Error status codes throw from GetResponse. A reply that is not a JSON object becomes
            // an empty dictionary, which Ok treats as failure.
            using (var resp = (HttpWebResponse)req.GetResponse())
            using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                return json.DeserializeObject(sr.ReadToEnd()) as Dictionary<string, object> ?? new Dictionary<string, object>();
        }

        /// <summary>
        /// Only a JSON boolean true counts; a string or number ok is failure.
        /// </summary>
        private static bool Ok(Dictionary<string, object> r) { object v; return r.TryGetValue("ok", out v) && v is bool && (bool)v; }

        private static string Str(IDictionary<string, object> d, string key) { object v; return d.TryGetValue(key, out v) && v != null ? Convert.ToString(v) : ""; }

        /// <summary>
        /// Missing or null keys give 0; a value that Convert.ToInt64 cannot read throws.
        /// </summary>
        private static long Num(IDictionary<string, object> d, string key) { object v; return d.TryGetValue(key, out v) && v != null ? Convert.ToInt64(v) : 0; }
    }
}
