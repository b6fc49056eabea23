using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Xunit;
using static MelraLio.Tests.Ui;

namespace MelraLio.Tests
{
    public class LicenseTests
    {
        /// <summary>
        /// Writes the first and last run times that the license check reads, in round-trip ISO
        /// format.
        /// </summary>
        private static void Record(DateTime first, DateTime last)
        {
            File.WriteAllText(Path.Combine(Config.DataDir, "license.dat"), "first=" + first.ToString("o") + "\nlast=" + last.ToString("o") + "\n");
        }

        [Fact]
        public void ExpiredTrialAsksForCodeRefusesWrongOnesAndBlocksNew()
        {
            NewHome();
            // The first run was 31 days ago, which is past the 30-day trial.
            Record(DateTime.UtcNow.AddDays(-31), DateTime.UtcNow.AddDays(-1));
            string signedElsewhere;
            using (var rsa = new RSACryptoServiceProvider(2048))
                signedElsewhere = Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(License.MachineCode), "SHA256"), Base64FormattingOptions.InsertLineBreaks);
            var said = new StringBuilder();
            using (var d = new Dialogs(dlg =>
            {
                if (!(dlg is ActivationForm)) { dlg.DialogResult = DialogResult.OK; return true; }
                said.Append(Find<Label>(dlg, "30 天试用已结束。输入激活码后可继续使用。") != null ? "到期|" : "?|");
                said.Append(Find<TextBox>(dlg, License.MachineCode) != null ? "机器码|" : "?|");
                var code = Box(dlg, "txtCode");
                foreach (string c in new[] { "", "不是激活码", signedElsewhere })
                {
                    code.Text = c;
                    Press(dlg, "激活");
                    said.Append(Get<Label>(dlg, "lblMsg").Text).Append('|');
                }
                Press(dlg, "稍后");
                return true;
            }))
            using (var f = Open())
            {
                Assert.True(Until(() => d.Seen.Count == 1));
                Assert.Equal("到期|机器码|请输入激活码。|激活码格式不对，请完整复制客服发来的激活码。|激活码与本机机器码不匹配，请确认发给客服的是本机的机器码。|", said.ToString());
                Assert.Contains("未激活", Status(f));
                Click(f, "btnNew");
                // On an expired trial, New shows the activation dialog again and creates no note.
                Assert.Equal(2, d.Seen.Count);
                Assert.Single(Directory.GetFiles(Config.NotesDir, "*.md"));
            }
        }

        [Fact]
        public void ClockSetBackIsDetected()
        {
            NewHome();
            // The last run is two days in the future, which means the clock was set back.
            Record(DateTime.UtcNow.AddDays(-3), DateTime.UtcNow.AddDays(2));
            string text = null;
            using (var d = new Dialogs(dlg =>
            {
                text = Find<Label>(dlg, "检测到系统时间异常。请先校正系统时间，或输入激活码。") != null ? "时间异常" : "?";
                dlg.Close();
                return true;
            }))
            using (var f = Open())
            {
                Assert.True(Until(() => text != null));
                Assert.Equal("时间异常", text);
                Assert.Equal(LicenseState.ClockTampered, License.Evaluate().State);
            }
            Record(DateTime.UtcNow.AddDays(-3), DateTime.UtcNow.AddDays(-2));
            var s = License.Evaluate();
            Assert.Equal(LicenseState.TrialValid, s.State);
            // Three days into a 30-day trial leaves 27.
            Assert.Equal(27, s.DaysLeft);
        }
    }
}
