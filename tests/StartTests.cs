/*
 * Tests for the first run in an empty home and for opening a Markdown file given as the startup
 * argument.
 */
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static MelraLio.Tests.Ui;

namespace MelraLio.Tests
{
    public class StartTests
    {
        [Fact]
        public void FirstStartShowsWelcomeNoteAndTrial()
        {
            NewHome();
            using (var f = Open())
            {
                // In an empty home the only note is the welcome note; it is selected, and the
                // status bar shows the full trial period.
                Assert.Equal("欢迎使用展翼笔记", Items(f).Single().Title);
                Assert.Equal(0, List(f).SelectedIndex);
                Assert.Contains("试用剩余 30 天", Status(f));
            }
        }

        [Fact]
        public void MarkdownFileOnCommandLineIsImportedAndSelected()
        {
            string md = Path.Combine(NewHome(), "会议记录.md");
            File.WriteAllText(md, "# 周会\n\n- 发版\n");
            using (var f = Open(md))
            {
                var sel = (Note)List(f).SelectedItem;
                Assert.Equal("会议记录", sel.Title);
                Assert.Equal("# 周会\n\n- 发版\n", Box(f, "txtBody").Text.Replace("\r\n", "\n"));
                // The imported note's file path lies under the notes directory, so the argument
                // file was copied in rather than used where it was.
                Assert.StartsWith(Config.NotesDir, sel.FilePath);
                Assert.Same(sel, Get<Note>(f, "current"));
                // The copied path is reused as the argument for the second start.
                md = sel.FilePath;
            }
            using (var f = Open(md))   // 已在笔记目录里：直接选中，不再复制
            {
                Assert.Equal(md, ((Note)List(f).SelectedItem).FilePath);
                Assert.Single(Directory.GetFiles(Config.NotesDir, "*.md"));
            }
        }
    }
}
