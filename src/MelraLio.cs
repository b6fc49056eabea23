/*
 * Supplies the app's activation dialog, a daily background device report and update checks, plus
 * two Win32 helpers for WinForms. The dialog shows License.MachineCode and passes the typed code
 * to License.TryActivate, closing with OK only when that succeeds. Report and UpdateCheck each
 * gate their network call with a flag file under Config.DataDir that holds a yyyyMMdd stamp, so
 * each runs at most once per calendar day. The silent update check fetches a small JSON reply on a
 * background thread and posts any prompt back to the UI thread.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace MelraLio
{
    /// <summary>
    /// Extension that sets a TextBox cue banner (grey hint text) through the native edit-control
    /// message.
    /// </summary>
    internal static class TextBoxExt
    {
        private const int EM_SETCUEBANNER = 0x1501;
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, string lParam);
        public static void PlaceholderTextSafe(this TextBox box, string text)
        {
            // Reading box.Handle creates the native handle if needed, and wParam 1 keeps the hint
            // visible while the box has focus; exceptions are swallowed, so a missing hint does
            // not interrupt form setup.
            try { SendMessage(box.Handle, EM_SETCUEBANNER, (IntPtr)1, text); } catch { }
        }
    }

    // 全局滚轮过滤：按住 Ctrl 滚动时交给 handler 按鼠标位置处理。返回 true 吞掉消息（不让窗口再收）。
    internal sealed class WheelFilter : IMessageFilter
    {
        private const int WM_MOUSEWHEEL = 0x020A;
        /// <summary>
        /// Receives the screen cursor position; its return value decides whether the wheel message
        /// is swallowed.
        /// </summary>
        private readonly Func<Point, bool> handler;
        /// <summary>
        /// Direction of the most recent Ctrl+wheel message, set just before the handler runs so the
        /// handler can read it.
        /// </summary>
        public bool wheelUp;
        public WheelFilter(Func<Point, bool> handler) { this.handler = handler; }
        public bool PreFilterMessage(ref Message m)
        {
            if (m.Msg != WM_MOUSEWHEEL) return false;
            // The low word of WParam carries the key-state flags; for WParam 0x00780008 this gives
            // 0x0008, the Ctrl flag.
            int key = unchecked((int)(long)m.WParam) & 0xFFFF;
            bool mod = (key & 0x0008) != 0 || (Control.ModifierKeys & Keys.Control) == Keys.Control; // MK_CONTROL 或 Ctrl 键
            if (!mod) return false;
            // The high word is the signed wheel delta: 0x0078 gives +120 (wheel up), and 0xFF88
            // gives -120 (wheel down).
            int delta = (short)unchecked((uint)((long)m.WParam >> 16));
            wheelUp = delta > 0;
            // Only Ctrl+wheel messages get this far, and every other message passes through
            // untouched.
            return handler(Cursor.Position);
        }
    }
    public sealed class ActivationForm : Form
    {
        private readonly TextBox txtCode;
        private readonly Label lblMsg;
        /// <summary>
        /// Read once, so the read-only box and the copy button always show the same code.
        /// </summary>
        private readonly string machine;

        public ActivationForm(LicenseStatus status)
        {
            machine = License.MachineCode;
            Text = "激活展翼笔记";
            Width = 560; Height = 400;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            Font = new Font("Microsoft YaHei UI", 9.5f);
            BackColor = Color.White;

            var title = new Label { Text = status.State == LicenseState.Activated ? "已激活" : "激活展翼笔记", Font = new Font("Microsoft YaHei UI", 15f, FontStyle.Bold), ForeColor = Color.FromArgb(32, 32, 32), Location = new Point(24, 20), AutoSize = true };
            // Expired trial and clock tampering get fixed wording, and any other state shows the
            // status's own message.
            string sub = status.State == LicenseState.TrialExpired ? "30 天试用已结束。输入激活码后可继续使用。"
                       : status.State == LicenseState.ClockTampered ? "检测到系统时间异常。请先校正系统时间，或输入激活码。"
                       : status.Message;
            var sub1 = new Label { Text = sub, ForeColor = Color.FromArgb(110, 110, 110), Location = new Point(26, 58), Width = 500, Height = 40 };

            var l1 = new Label { Text = "本机机器码", ForeColor = Color.Gray, Location = new Point(26, 104), AutoSize = true };
            var txtMachine = new TextBox { Text = machine, ReadOnly = true, Location = new Point(26, 126), Width = 380, Font = new Font("Consolas", 11f), BackColor = Color.FromArgb(246, 246, 247), BorderStyle = BorderStyle.FixedSingle };
            var copyBtn = new Button { Text = "复制", Location = new Point(414, 124), Width = 100, Height = 27, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(244, 244, 245), FlatAppearance = { BorderSize = 0 } };
            // Clipboard errors are ignored, so a busy clipboard shows no confirmation and nothing
            // else happens.
            copyBtn.Click += delegate { try { Clipboard.SetText(machine); MessageBox.Show("机器码已复制，发给客服即可拿到激活码。"); } catch { } };

            var l2 = new Label { Text = "激活码", ForeColor = Color.Gray, Location = new Point(26, 166), AutoSize = true };
            this.txtCode = new TextBox { Location = new Point(26, 188), Width = 488, Height = 60, Multiline = true, ScrollBars = ScrollBars.Vertical, Font = new Font("Consolas", 10f), BorderStyle = BorderStyle.FixedSingle };

            lblMsg = new Label { Location = new Point(26, 256), Width = 490, Height = 44, ForeColor = Color.FromArgb(190, 30, 30) };
            var actBtn = new Button { Text = "激活", Location = new Point(336, 306), Width = 88, Height = 32, BackColor = Color.FromArgb(37, 99, 235), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, FlatAppearance = { BorderSize = 0 } };
            actBtn.Click += delegate { DoActivate(); };
            var skipBtn = new Button { Text = "稍后", Location = new Point(432, 306), Width = 88, Height = 32, BackColor = Color.FromArgb(244, 244, 245), FlatStyle = FlatStyle.Flat, FlatAppearance = { BorderSize = 0 } };
            skipBtn.Click += delegate { Close(); };

            var note = new Label { Text = "购买 / 续期：QQ 10000000　微信 vendor_wechat　邮箱 sales@notes-vendor.example", ForeColor = Color.FromArgb(120, 120, 120), Location = new Point(26, 352), AutoSize = true };

            Controls.Add(title); Controls.Add(sub1); Controls.Add(l1); Controls.Add(txtMachine); Controls.Add(copyBtn);
            Controls.Add(l2); Controls.Add(this.txtCode); Controls.Add(lblMsg);
            Controls.Add(actBtn); Controls.Add(skipBtn); Controls.Add(note);
            // Pressing Enter triggers activation.
            AcceptButton = actBtn;
        }

        /// <summary>
        /// TryActivate's out string serves as the success text and also as the inline error.
        /// DialogResult is set to OK only on success, so the caller can tell activation apart from
        /// closing with "later".
        /// </summary>
        private void DoActivate()
        {
            string error;
            if (License.TryActivate(txtCode.Text, out error)) { MessageBox.Show(error, "激活成功", MessageBoxButtons.OK, MessageBoxIcon.Information); DialogResult = DialogResult.OK; Close(); }
            else lblMsg.Text = error;
        }
    }
    public static class Report
    {
        /// <summary>
        /// Can be overridden through the "reportUrl" config key, and the built-in address is used
        /// otherwise.
        /// </summary>
        private static string Url { get { return Config.Get("reportUrl", "https://notes-vendor.example/licadmin/api/device.php"); } }
        private const string Product = "melralio";

        private static string FlagFile { get { return Path.Combine(Config.DataDir, "reported.txt"); } }
        public static void OncePerDay()
        {
            try
            {
                string today = DateTime.Now.ToString("yyyyMMdd");
                // Returns early if today's stamp is already recorded, and a read error falls
                // through to reporting.
                if (File.Exists(FlagFile) && File.ReadAllText(FlagFile).Trim() == today) return;
            }
            catch { }
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    // Adds TLS 1.2 to the enabled protocols without removing the ones already set.
                    ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                    string version = typeof(Report).Assembly.GetName().Version.ToString();
                    string os = Environment.OSVersion.VersionString;
                    // Backslashes and quotes are removed from the OS string because the JSON is
                    // assembled by concatenation and those characters would end the string value.
                    string json = "{\"machine\":\"" + License.MachineCode + "\",\"version\":\"" + version + "\",\"os\":\"" + os.Replace("\\", "").Replace("\"", "") + "\",\"product\":\"" + Product + "\"}";
                    HttpWebRequest req = (HttpWebRequest)WebRequest.Create(Url);
                    req.Method = "POST"; req.ContentType = "application/json"; req.Timeout = 6000; req.ReadWriteTimeout = 6000;
                    req.UserAgent = "MelraLio/" + version;
                    byte[] body = Encoding.UTF8.GetBytes(json);
                    req.ContentLength = body.Length;
                    using (Stream s = req.GetRequestStream()) s.Write(body, 0, body.Length);
                    using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                    {
                        // The stamp is written only after an HTTP 200, so a failed or rejected
                        // report is tried again on the next call.
                        if (resp.StatusCode == HttpStatusCode.OK) File.WriteAllText(FlagFile, DateTime.Now.ToString("yyyyMMdd"));
                    }
                }
                catch { }
            });
        }
    }
    /// <summary>
    /// Compares the assembly version with the version published in a remote JSON file and offers
    /// the download page when the remote one is newer.
    /// </summary>
    public static class UpdateCheck
    {
        private static string LatestUrl { get { return Config.Get("updateUrl", "https://notes-vendor.example/downloads/melralio-latest.json"); } }
        private const string DownloadUrl = "https://notes-vendor.example/downloads/MelraLio-Setup.exe";

        private static string FlagFile { get { return Path.Combine(Config.DataDir, "update-checked.txt"); } }

        public static Version Current { get { return typeof(UpdateCheck).Assembly.GetName().Version; } }

        // 每天最多静默检查一次：发现新版才弹窗，没网就安静跳过。
        public static void MaybeCheckSilent()
        {
            try
            {
                string today = DateTime.Now.ToString("yyyyMMdd");
                if (File.Exists(FlagFile) && File.ReadAllText(FlagFile).Trim() == today) return;
                // The stamp is written before fetching, so a day whose check fails because of the
                // network is still counted as checked.
                File.WriteAllText(FlagFile, today);
            }
            catch { }
            // Must be called on the UI thread: the captured context is what Post uses to show the
            // dialog there.
            var ui = SynchronizationContext.Current;   // 弹窗交回界面线程
            new System.Threading.Thread(delegate()
            {
                var info = Fetch();
                if (info == null) return;
                // Version compares component by component, so 1.10.0 counts as newer than 1.9.0.
                if (info.Item1 > Current) ui.Post(delegate
                {
                    var r = MessageBox.Show("展翼笔记有新版本 v" + info.Item1 + "（当前 v" + Current + "）。\n\n现在去下载？安装会覆盖升级，笔记不受影响。", "发现新版本", MessageBoxButtons.OKCancel, MessageBoxIcon.Information);
                    if (r == DialogResult.OK) OpenDownload();
                }, null);
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Runs synchronously on the caller's thread and can block for up to the 8-second request
        /// timeout, reporting each outcome to the user.
        /// </summary>
        public static void CheckManual()
        {
            var info = Fetch();
            if (info == null) { MessageBox.Show("检查更新失败，请稍后再试（可能是网络问题）。", "检查更新"); return; }
            if (info.Item1 > Current)
            {
                if (MessageBox.Show("发现新版本 v" + info.Item1 + "（当前 v" + Current + "）。\n\n现在去下载？", "检查更新", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) == DialogResult.OK) OpenDownload();
            }
            else MessageBox.Show("已是最新版本 v" + Current + "。", "检查更新", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private static void OpenDownload() { try { Process.Start(DownloadUrl); } catch { } }

        // 返回 (version, url, notes)，失败返回 null
        private static Tuple<Version, string, string> Fetch()
        {
            try
            {
                ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
                // The tick-count query parameter makes each request URL unique, which keeps caches
                // from returning an old reply.
                HttpWebRequest req = (HttpWebRequest)WebRequest.Create(LatestUrl + "?t=" + DateTime.Now.Ticks);
                req.Timeout = 8000; req.UserAgent = "MelraLio/" + Current;
                using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                using (StreamReader sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                {
                    string json = sr.ReadToEnd();
                    // A missing or unparsable version makes the whole fetch count as failed
                    // (null).
                    Version v; if (!Version.TryParse(Extract(json, "version"), out v)) return null;
                    // An empty or missing "url" falls back to the built-in installer link.
                    string url = Extract(json, "url"); if (url.Length == 0) url = DownloadUrl;
                    return Tuple.Create(v, url, Extract(json, "notes"));
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Finds the first quoted key, matched without regard to case, then the next colon, and
        /// returns the text between the next two double quotes. It returns "" when any of these is
        /// not found, so only quoted string values can be read.
        /// </summary>
        private static string Extract(string json, string key)
        {
            string pat = "\"" + key + "\"";
            int i = json.IndexOf(pat, StringComparison.OrdinalIgnoreCase);
            if (i < 0) return "";
            int colon = json.IndexOf(':', i + pat.Length); if (colon < 0) return "";
            int q1 = json.IndexOf('"', colon + 1); if (q1 < 0) return "";
            int q2 = json.IndexOf('"', q1 + 1); if (q2 < 0) return "";
            // For {"version":"1.2.3"} with key "version", q1 and q2 enclose 1.2.3 and that text is
            // returned.
            return json.Substring(q1 + 1, q2 - q1 - 1);
        }
    }
}
