/*
 * Xunit tests that drive the real MainForm settings dialog and full program startup against local
 * stub servers, each starting from a fresh temporary home made by NewHome. A Dialogs instance
 * answers every modal window from a timer: the test fills controls, presses buttons by their
 * visible text, then checks Config and the note editor. StartProgram runs Program.Main by
 * reflection, with a WinForms timer that closes the main window once a condition holds so that
 * Main returns.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;
using static MelraLio.Tests.Ui;

namespace MelraLio.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void SettingsApplyOnOkAndNotOnCancel()
        {
            NewHome();
            // A second folder holding one note, so that after the notes directory moves there the
            // list shows exactly that note.
            string other = Path.Combine(Home, "别的目录");
            Directory.CreateDirectory(other);
            File.WriteAllText(Path.Combine(other, "旧笔记.md"), "从别处来的");
            string start = null;
            using (var f = Open())
            {
                string oldDir = Config.NotesDir;
                using (new Dialogs(dlg =>
                {
                    // The folder browser opened by the browse button is itself modal and reaches
                    // this same callback, where PickIn fills in the path and accepts it; the
                    // settings form does not match and falls through.
                    if (Dialogs.PickIn(dlg, other)) return true;
                    var num = Get<NumericUpDown>(dlg, "numFont");
                    var dark = Get<CheckBox>(dlg, "chkDark");
                    // The values are captured before anything is edited, so the check below sees
                    // the defaults: size 15, dark unchecked, and the current notes directory.
                    start = num.Value + "|" + dark.Checked + "|" + Box(dlg, "txtDir").Text;
                    num.Value = 20;
                    dark.Checked = true;
                    // Press blocks inside the folder dialog's modal loop until the timer answers
                    // it, so OK is only pressed after the pick.
                    Press(dlg, "浏览…");
                    Press(dlg, "确定");
                    return true;
                }))
                    Click(f, "btnSettings");
                Assert.Equal("15|False|" + oldDir, start);
                Assert.Equal(other, Config.NotesDir);
                Assert.Equal("dark", Config.Get("theme", ""));
                var body = Box(f, "txtBody");
                Assert.Equal(17f, body.Font.Size);
                Assert.Equal(Color.FromArgb(30, 31, 34), body.BackColor);
                Assert.Equal("从别处来的", Items(f).Single().Body);

                // Cancel path: the field is changed to 11 and then discarded, so the stored size
                // stays at the 20 that OK saved.
                using (new Dialogs(dlg => { Get<NumericUpDown>(dlg, "numFont").Value = 11; Press(dlg, "取消"); return true; }))
                    Click(f, "btnSettings");
                Assert.Equal(20, Config.GetInt("fontSize", 0));
            }
        }

        [Fact]
        public void CheckForUpdatesByHand()
        {
            NewHome();
            string newer, same;
            var s1 = Server("9.0.0", out newer);
            var s2 = Server("1.0.0.0", out same);
            using (var d = new Dialogs(dlg =>
            {
                // Any modal window other than the settings form (the result message boxes) is
                // cancelled, but its title and text are still recorded in Seen.
                if (!(dlg is SettingsForm)) { dlg.DialogResult = DialogResult.Cancel; return true; }
                // updateUrl is changed before each press, giving one message each for newer, same
                // and unreachable; port 1 on loopback is expected to refuse the connection.
                foreach (string url in new[] { newer + "/update.json", same + "/update.json", "http://127.0.0.1:1/update.json" })
                {
                    Config.Set("updateUrl", url);
                    Press(dlg, "检查更新");
                }
                dlg.Close();
                return true;
            }))
            using (var f = Open())
            {
                Click(f, "btnSettings");
                // Skip(1) drops the first entry, which is the settings form itself.
                Assert.Equal(new[] { "检查更新|发现新版本 v9.0.0（当前 v1.0.0.0）。\n\n现在去下载？", "检查更新|已是最新版本 v1.0.0.0。", "检查更新|检查更新失败，请稍后再试（可能是网络问题）。" }, d.Seen.Skip(1));
            }
            s1.Stop(); s2.Stop();
        }

        // 跑一遍真正的 Program.Main：至少 1.5 秒、done 成立后关掉主窗口（最多 8 秒）
        private static void StartProgram(Func<bool> done)
        {
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            var waited = System.Diagnostics.Stopwatch.StartNew();
            timer.Tick += (s, e) =>
            {
                // Closes at the first tick after both 1.5 s have passed and done holds, or at 8 s
                // regardless; for example, done becoming true at 0.3 s still closes at about 1.5
                // s.
                if (waited.ElapsedMilliseconds < 1500 || !done() && waited.ElapsedMilliseconds < 8000) return;
                timer.Stop();
                Dialogs.OpenForms().OfType<MainForm>().Single().Close();
            };
            timer.Start();
            // Main is called with no arguments and runs the message loop until the main form
            // closes; the timer was started beforehand, so it ticks inside that loop.
            typeof(MainForm).Assembly.GetType("MelraLio.Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { new string[0] });
        }

        [Fact]
        public void DailyReportAndSilentUpdateCheck()
        {
            NewHome();
            string same, newer;
            var s1 = Server("1.0.0.0", out same);
            var s2 = Server("9.0.0", out newer);
            Config.Set("reportUrl", same + "/device");
            Config.Set("updateUrl", same + "/update.json");
            using (var d = Dialogs.Reply(DialogResult.Cancel))
            {
                // The first start of the day should send one device report and make one update
                // request.
                StartProgram(() => s1.Reports.Count == 1 && s1.UpdateRequests == 1);
                Assert.Contains("\"machine\":\"" + License.MachineCode + "\",\"version\":\"1.0.0.0\"", s1.Reports[0]);
                StartProgram(() => true);   // 同一天再开：不上报、不检查
                Assert.Single(s1.Reports);
                Assert.Equal(1, s1.UpdateRequests);
                Assert.Empty(d.Seen);   // 不是新版本就不弹窗
            }

            // 新版本：界面线程在主窗口上弹出提示
            File.Delete(Path.Combine(Config.DataDir, "update-checked.txt"));
            // Deleting the marker file above lets the update check run again on the same day, this
            // time against the newer server.
            Config.Set("updateUrl", newer + "/update.json");
            using (var d = Dialogs.Reply(DialogResult.Cancel))
            {
                // Waits until the prompt has been recorded and no modal is still open, so the
                // prompt has been answered before the main window closes.
                StartProgram(() => d.Seen.Count == 1 && !Dialogs.OpenForms().Any(x => x.Modal));
                Assert.StartsWith("发现新版本|展翼笔记有新版本 v9.0.0", d.Seen[0]);
            }
            s1.Stop(); s2.Stop();
        }
    }
}
