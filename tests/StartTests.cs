using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace MelraLio.Tests
{
    public class StartTests
    {
        [Fact]
        public void FirstStartShowsWelcomeNoteAndTrial()
        {
            Ui.Run(() =>
            {
                Ui.NewHome();
                using (var f = Ui.Open())
                {
                    Assert.True(f.Visible);
                    Assert.Equal("欢迎使用展翼笔记", Ui.Items(f).Single().Title);
                    Assert.Equal(0, Ui.List(f).SelectedIndex);
                    Assert.Contains("试用剩余 30 天", Ui.Status(f));
                    Assert.Equal("展翼笔记", f.Text);
                    Assert.StartsWith(Path.Combine(Ui.Home, ".config", "MelraLio"), Config.NotesDir);
                }
            });
        }

        [Fact]
        public void MarkdownFileOnCommandLineIsImportedAndSelected()
        {
            Ui.Run(() =>
            {
                string md = Path.Combine(Ui.NewHome(), "会议记录.md");
                File.WriteAllText(md, "# 周会\n\n- 发版\n");
                using (var f = Ui.Open(md))
                {
                    var sel = (Note)Ui.List(f).SelectedItem;
                    Assert.Equal("会议记录", sel.Title);
                    Assert.Equal("# 周会\n\n- 发版\n", Ui.Get<TextBox>(f, "txtBody").Text.Replace("\r\n", "\n"));
                    Assert.StartsWith(Config.NotesDir, sel.FilePath);
                }
            });
        }
    }
}
