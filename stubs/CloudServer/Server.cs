// 替身：代替 cloudpad 同步服务（登录、推、拉、变更检查、删除、图片上传下载）
// 以及厂商的两个接口：更新信息 /update.json、设备上报 /device。数据只放在内存里。
// 用法：mono CloudServer.exe 端口 [最新版本号]
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace CloudServer
{
    public sealed class Server
    {
        private sealed class Account
        {
            public string Password;
            public long Rev;
            public readonly Dictionary<string, Dictionary<string, object>> Notes = new Dictionary<string, Dictionary<string, object>>();
            public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        }

        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        private readonly Dictionary<string, Account> accounts = new Dictionary<string, Account>();
        private readonly Dictionary<string, Account> tokens = new Dictionary<string, Account>();
        private readonly HttpListener listener = new HttpListener();
        private readonly string version;

        public readonly List<string> Reports = new List<string>();   // 收到的设备上报
        public int UpdateRequests;

        public Server(int port, string version)
        {
            this.version = version;
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
        }

        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 8765;
            var server = new Server(port, args.Length > 1 ? args[1] : "1.0.0");
            server.Start();
            Console.WriteLine("CloudServer 在 http://127.0.0.1:" + port + "/ 上运行，Ctrl+C 退出");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            new Thread(Loop) { IsBackground = true }.Start();
        }

        public void Stop() { try { listener.Close(); } catch { } }

        private void Loop()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); } catch { return; }
                try { Handle(ctx); }
                catch (Exception ex) { Console.WriteLine("出错：" + ex.Message); try { ctx.Response.StatusCode = 500; ctx.Response.Close(); } catch { } }
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            string path = ctx.Request.Url.AbsolutePath;
            string text;
            using (var sr = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) text = sr.ReadToEnd();

            if (path == "/update.json")
            {
                lock (this) UpdateRequests++;
                Reply(ctx, 200, "application/json", Encoding.UTF8.GetBytes(json.Serialize(new Dictionary<string, object>
                    { { "version", version }, { "url", "http://127.0.0.1:" + ctx.Request.Url.Port + "/setup.exe" }, { "notes", "" } })));
                return;
            }
            if (path == "/device")
            {
                Console.WriteLine("设备上报：" + text);
                lock (this) Reports.Add(text);
                Reply(ctx, 200, "text/plain", Encoding.UTF8.GetBytes("ok"));
                return;
            }
            if (path == "/api/file")
            {
                byte[] data = null;
                lock (this)
                {
                    Account acc;
                    if (tokens.TryGetValue(ctx.Request.QueryString["token"] ?? "", out acc)) acc.Files.TryGetValue(ctx.Request.QueryString["name"] ?? "", out data);
                }
                if (data == null) Reply(ctx, 404, "text/plain", Encoding.UTF8.GetBytes("not found"));
                else Reply(ctx, 200, "application/octet-stream", data);
                return;
            }
            if (!path.StartsWith("/api/")) { Reply(ctx, 404, "text/plain", Encoding.UTF8.GetBytes("not found")); return; }

            var req = json.DeserializeObject(text) as Dictionary<string, object> ?? new Dictionary<string, object>();
            Dictionary<string, object> res;
            lock (this) res = Api(path.Substring(5), req);
            Reply(ctx, 200, "application/json", Encoding.UTF8.GetBytes(json.Serialize(res)));
        }

        private Dictionary<string, object> Api(string action, Dictionary<string, object> req)
        {
            if (action == "login")
            {
                string email = Str(req, "email").Trim().ToLowerInvariant(), password = Str(req, "password");
                if (email.Length == 0 || password.Length == 0) return Fail("邮箱和密码都不能为空");
                Account acc;
                if (!accounts.TryGetValue(email, out acc)) accounts[email] = acc = new Account { Password = password };   // 第一次登录即注册
                else if (acc.Password != password) return Fail("密码错误");
                string token = Guid.NewGuid().ToString("N");
                tokens[token] = acc;
                return new Dictionary<string, object> { { "ok", true }, { "token", token } };
            }

            Account a;
            if (!tokens.TryGetValue(Str(req, "token"), out a)) return Fail("登录已失效，请重新登录");
            var res = new Dictionary<string, object> { { "ok", true } };
            switch (action)
            {
                case "changes":
                    break;
                case "push":
                    int accepted = 0;
                    object list;
                    if (req.TryGetValue("notes", out list) && list is System.Collections.IEnumerable)
                        foreach (object o in (System.Collections.IEnumerable)list)
                        {
                            var n = o as Dictionary<string, object>;
                            if (n != null && Merge(a, n)) accepted++;
                        }
                    res["accepted"] = accepted;
                    break;
                case "delete":
                    Merge(a, new Dictionary<string, object> { { "key", Str(req, "key") }, { "updated", Num(req, "updated") }, { "deleted", 1 } });
                    break;
                case "pull":
                    long since = Num(req, "since");
                    var notes = new List<object>();
                    foreach (var n in a.Notes.Values) if (Num(n, "rev") > since) notes.Add(n);
                    res["notes"] = notes;
                    break;
                case "upload":
                    a.Files[Str(req, "name")] = Convert.FromBase64String(Str(req, "data"));
                    break;
                default:
                    return Fail("未知的接口：" + action);
            }
            res["rev"] = a.Rev;
            return res;
        }

        // 同一个键保留 updated 较新的版本（删除也算一个版本）
        private static bool Merge(Account a, Dictionary<string, object> n)
        {
            string key = Str(n, "key");
            if (key.Length == 0) return false;
            Dictionary<string, object> old;
            if (a.Notes.TryGetValue(key, out old) && Num(old, "updated") >= Num(n, "updated")) return false;
            var keep = new Dictionary<string, object>
            {
                { "key", key }, { "title", Str(n, "title") }, { "tags", Str(n, "tags") }, { "body", Str(n, "body") },
                { "updated", Num(n, "updated") }, { "deleted", Num(n, "deleted") != 0 ? 1 : 0 }, { "rev", ++a.Rev }
            };
            a.Notes[key] = keep;
            return true;
        }

        private static Dictionary<string, object> Fail(string message) { return new Dictionary<string, object> { { "ok", false }, { "message", message } }; }

        private static string Str(Dictionary<string, object> d, string key) { object v; return d.TryGetValue(key, out v) && v != null ? Convert.ToString(v) : ""; }

        private static long Num(Dictionary<string, object> d, string key) { object v; return d.TryGetValue(key, out v) && v != null ? Convert.ToInt64(v) : 0; }

        private static void Reply(HttpListenerContext ctx, int status, string type, byte[] body)
        {
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = type;
            ctx.Response.ContentLength64 = body.Length;
            ctx.Response.OutputStream.Write(body, 0, body.Length);
            ctx.Response.Close();
        }
    }
}
