using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;
using static MelraLio.Tests.Ui;

namespace MelraLio.Tests
{
    public class CloudTests
    {
        // 同一账号的另一台设备：直接调服务的接口
        private static string Other(string url, string action, string body)
        {
            using (var w = new WebClient { Encoding = Encoding.UTF8 })
            {
                string token = Regex.Match(w.UploadString(url + "/api/login", "{\"email\":\"a@x.cn\",\"password\":\"pw\"}"), "\"token\":\"(\\w+)\"").Groups[1].Value;
                return w.UploadString(url + "/api/" + action, "{\"token\":\"" + token + "\"," + body + "}");
            }
        }

        private static string Push(string key, string title, DateTime t)
        {
            // "updated" is in milliseconds since the Unix epoch (UTC), so 1970-01-01 00:00:01 UTC
            // gives 1000.
            long ms = (long)(t.ToUniversalTime() - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
            return "\"notes\":[{\"key\":\"" + key + "\",\"title\":\"" + title + "\",\"body\":\"" + title + "\",\"updated\":" + ms + "}]";
        }

        [Fact]
        public void LoginSyncNowAndLogout()
        {
            NewHome();
            string url;
            var server = Server("1.0", out url);
            Directory.CreateDirectory(Path.Combine(Config.NotesDir, "images"));
            File.WriteAllBytes(Path.Combine(Config.NotesDir, "images", "p.png"), new byte[] { 1, 2 });
            Write("甲的笔记", "", "![](images/p.png)", DateTime.Now);
            Other(url, "push", Push("remote.md", "乙写的", DateTime.Now));
            // A key that climbs out of the notes folder. It must never be written locally (checked
            // below).
            Other(url, "push", Push("../evil.md", "越界", DateTime.Now));
            var said = new List<string>();
            Action<Form, string, string> login = (dlg, mail, pw) =>
            {
                Box(dlg, "txtEmail").Text = mail;
                Box(dlg, "txtPassword").Text = pw;
                Press(dlg, "登录");
                said.Add(Get<Label>(dlg, "lblMsg").Text);
            };
            using (var f = Open())
            {
                using (new Dialogs(dlg =>
                {
                    // Nothing listens on port 1, so the first login has to report a connection
                    // failure.
                    Config.Set("cloudUrl", "http://127.0.0.1:1");
                    login(dlg, "a@x.cn", "pw");
                    Config.Set("cloudUrl", url);
                    login(dlg, "", "pw");
                    login(dlg, "a@x.cn", "错的");
                    login(dlg, "a@x.cn", "pw");
                    Press(dlg, "立即同步");
                    said.Add(Get<Label>(dlg, "lblMsg").Text);
                    dlg.Close();
                    return true;
                }))
                    Click(f, "btnAccount");
                Assert.StartsWith("连不上云端服务", said[0]);
                // After the upload the server holds three notes and returns all of them. Only
                // remote.md is written, because the local note is already present and the escaping
                // key is refused.
                Assert.Equal(new[] { "请输入邮箱。", "密码错误", "登录成功", "上传 1 篇；下载 3 篇，已写回 1 篇，图片 1 张" }, said.Skip(1));
                Assert.Contains("账号 a@x.cn", Status(f));
                Assert.Contains("乙写的", Items(f).Select(n => n.Title));
                Assert.False(File.Exists(Path.Combine(Config.DataDir, "evil.md")));
                }
            // A new run is still logged in, so the login has to persist across runs.
            using (var f = Open())
            {
                Assert.Equal("a@x.cn", Cloud.Account);
                using (new Dialogs(dlg => { Press(dlg, "退出登录"); dlg.Close(); return true; }))
                    Click(f, "btnAccount");
                Assert.DoesNotContain("账号", Status(f));
                Assert.False(Cloud.LoggedIn);
            }
            server.Stop();
        }

        [Fact]
        public void TwoDevicesSyncOnOpenPollPushDeleteAndImages()
        {
            string a = NewHome(), url, msg;
            var server = Server("1.0", out url);
            Config.Set("cloudUrl", url);
            Cloud.Login("a@x.cn", "pw", out msg);
            Directory.CreateDirectory(Path.Combine(Config.NotesDir, "images"));
            new Bitmap(2, 2).Save(Path.Combine(Config.NotesDir, "images", "p.png"));
            var shared = Write("共享", "", "![](images/p.png)", DateTime.Now);
            var mine = Write("甲", "", "旧", DateTime.Now.AddHours(-2));
            using (var f = Open()) Assert.True(Until(() => Status(f).StartsWith("云端同步")));
            // 云端拿到乙设备一个较新的版本，之后甲又在本地改了文件
            Other(url, "push", Push(Path.GetFileName(mine.FilePath), "乙改的", DateTime.Now.AddHours(-1)));
            File.WriteAllText(mine.FilePath, File.ReadAllText(mine.FilePath).Replace("旧", "本地新改"));

            // An empty home stands for the second device.
            NewHome();
            Config.Set("cloudUrl", url);
            Cloud.Login("a@x.cn", "pw", out msg);
            using (var f = Open())
            {
                Assert.True(Until(() => Items(f).Any(n => n.Title == "共享")));
                List(f).SelectedIndex = Items(f).FindIndex(n => n.Title == "共享");
                // Opening a pulled note that links an image also fetches that image.
                Assert.True(File.Exists(Path.Combine(Config.NotesDir, "images", "p.png")));

                Other(url, "push", Push(Path.GetFileName(shared.FilePath), "轮询到的", DateTime.Now));
                Assert.True(Until(() => Box(f, "txtBody").Text == "轮询到的"));   // 打开着的这篇也换成新版本

                Get<System.Windows.Forms.Timer>(f, "autoSyncTimer").Stop();   // 只看保存后的那次推送
                Click(f, "btnNew");
                Box(f, "txtTitle").Text = "乙新建";
                Box(f, "txtBody").Text = "新正文";
                Assert.True(Until(() => Other(url, "pull", "\"since\":0").Contains("新正文")));
                List(f).SelectedIndex = Items(f).FindIndex(n => n.Title == "轮询到的");
                using (Dialogs.Reply(DialogResult.OK)) Click(f, "btnDel");
            }

            // Back to the first device's home.
            NewHome(a);
            using (var f = Open())
            {
                Assert.True(Until(() => Status(f).StartsWith("云端同步")));
                Assert.False(File.Exists(shared.FilePath));
                // A note deleted on the other device goes to the trash as "del-" plus its name,
                // with a write time later than the note's own.
                Assert.True(File.GetLastWriteTime(Path.Combine(Config.DataDir, "trash", "del-" + Path.GetFileName(shared.FilePath))) > shared.Updated.AddSeconds(2));
                Assert.Contains("本地新改", File.ReadAllText(mine.FilePath));
            }
            server.Stop();
        }
    }
}
