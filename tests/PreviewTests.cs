using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static MelraLio.Tests.Ui;

namespace MelraLio.Tests
{
    public class PreviewTests
    {
        /// <summary>
        /// The body covers a heading, a list with bold, italic, code and a link, and a relative
        /// image, so the page and the exports each have something to check.
        /// </summary>
        private const string Body = "# 标题\n\n- **粗** *斜* `code` [链接](http://x.example)\n\n![](images/a.png)";

        /// <summary>
        /// A real 2×2 PNG under images/ lets the page inline it as a data URI and gives the zip
        /// export an image entry.
        /// </summary>
        private static void NoteWithImage()
        {
            Directory.CreateDirectory(Path.Combine(Config.NotesDir, "images"));
            new Bitmap(2, 2).Save(Path.Combine(Config.NotesDir, "images", "a.png"));
            Write("笔记", "", Body, DateTime.Now);
        }

        [Fact]
        public void ViewModesLivePreviewAndZoom()
        {
            NewHome();
            NoteWithImage();
            // The theme is set before Open, so the first page written already carries the dark
            // colours checked below.
            Config.Set("theme", "dark");
            using (var f = Open())
            {
                string pagePath = Path.Combine(Config.NotesDir, ".zy-preview.html");
                string page = File.ReadAllText(pagePath);
                // 15px is the default font size, the same 15 that SettingsTests reads from the
                // settings dialog.
                foreach (string part in new[] { "<h1", "<li><strong>粗</strong> <em>斜</em> <code>code</code> <a href=\"http://x.example\">链接</a>", "src=\"data:image/png;base64,", "font-size:15px", "#1e1f22" })
                    Assert.Contains(part, page);

                var preview = Get<Panel>(f, "previewHost");
                var editor = Get<Panel>(f, "editorPanel");
                // The first Ctrl+E switches to edit only and stores viewMode; the second shows the
                // preview alone.
                Key(f, Keys.Control | Keys.E);
                Assert.Equal("edit", Config.Get("viewMode", ""));
                Assert.False(preview.Visible);
                Key(f, Keys.Control | Keys.E);
                Assert.True(preview.Visible && !editor.Visible);
                Click(f, "btnModeSplit");
                Assert.True(preview.Visible && editor.Visible);

                var wheel = Get<IMessageFilter>(f, "wheelFilter");
                Func<int, bool> ctrlWheel = delta =>
                {
                    // 0x020A is WM_MOUSEWHEEL. The wheel delta goes in the high word of wParam and
                    // 0x0008 (MK_CONTROL) in the low word, so the message reads as Ctrl+wheel.
                    var m = Message.Create(IntPtr.Zero, 0x020A, (IntPtr)((delta << 16) | 0x0008), IntPtr.Zero);
                    return wheel.PreFilterMessage(ref m);
                };
                // The filter acts on where the cursor is and returns true to swallow the message.
                // Over the preview one notch up gives 16px; over the editor one notch down leaves
                // fontSize at 14; Ctrl+0 brings it back to 15.
                Cursor.Position = preview.PointToScreen(new Point(preview.Width / 2, preview.Height / 2));
                Assert.True(ctrlWheel(120));
                Assert.Contains("font-size:16px", File.ReadAllText(pagePath));
                Cursor.Position = editor.PointToScreen(new Point(editor.Width / 2, editor.Height / 2));
                Assert.True(ctrlWheel(-120));
                Assert.Equal(14, Config.GetInt("fontSize", 0));
                Key(f, Keys.Control | Keys.D0);
                Assert.Equal(15, Config.GetInt("fontSize", 0));
                Assert.Contains("font-size:15px", File.ReadAllText(pagePath));
            }
        }

        [Fact]
        public void ExportNoteAsMarkdownHtmlAndAllAsZip()
        {
            NewHome();
            NoteWithImage();
            using (var f = Open())
            {
                string md = Path.Combine(Home, "out.md"), html = Path.Combine(Home, "out.html"), zip = Path.Combine(Home, "all.zip");
                // Each export answers the save dialog with its own path, then clicks the menu item
                // with that text.
                foreach (var pair in new[] { Tuple.Create(md, "导出为 Markdown (.md)"), Tuple.Create(html, "导出为网页 (.html)"), Tuple.Create(zip, "导出全部笔记（zip）") })
                    using (Dialogs.Pick(pair.Item1))
                    {
                        Click(f, "btnExport");
                        Menu(pair.Item2);
                    }
                // Line endings are normalised because the file may be written with CRLF.
                Assert.Equal(Body, File.ReadAllText(md).Replace("\r\n", "\n"));
                Assert.Contains("<title>笔记</title>", File.ReadAllText(html));
                using (var z = ZipFile.OpenRead(zip))
                {
                    Assert.Contains("images/a.png", z.Entries.Select(e => e.FullName));
                    Assert.Single(z.Entries, e => e.FullName.EndsWith(".md"));
                }
                Assert.Equal("已导出 1 篇到 all.zip", Status(f));
            }
        }

        [Fact]
        public void DailyBackupOncePerDayKeepsNewestSeven()
        {
            NewHome();
            // The backup name uses the local date as yyyyMMdd.
            string dir = Path.Combine(Config.DataDir, "backups"), today = Path.Combine(dir, "notes-" + DateTime.Now.ToString("yyyyMMdd") + ".zip");
            using (Open()) Assert.True(Until(() => File.Exists(today)));

            Write("第二篇", "", "", DateTime.Now);
            // A second run on the same day must leave today's zip untouched, even though there is
            // now a second note.
            Backup.RunDaily(Config.NotesDir);
            Assert.Single(ZipFile.OpenRead(today).Entries);   // 同一天不再备份

            File.Delete(today);
            // Eight older dated files plus a fresh zip for today make nine. Keeping seven drops
            // the two oldest, so 20250103 comes first, and today's zip holds both notes.
            for (int i = 1; i <= 8; i++) File.WriteAllText(Path.Combine(dir, "notes-2025010" + i + ".zip"), "");
            Backup.RunDaily(Config.NotesDir);
            var left = Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n).ToList();
            Assert.Equal(7, left.Count);
            Assert.Equal("notes-20250103.zip", left[0]);
            Assert.Equal(2, ZipFile.OpenRead(today).Entries.Count);
        }

        [Fact]
        public void PageAndImageRules()
        {
            // The false flag gives the light page (#ffffff), and the title must come out
            // HTML-escaped.
            string page = Markdown.ToHtml("<b>x</b>", "a<b>&", 21, false);
            Assert.StartsWith("<!DOCTYPE html>", page);
            Assert.Contains("<title>a&lt;b&gt;&amp;</title>", page);
            Assert.Contains("background:#ffffff", page);

            NewHome();
            using (var f = Open())
            {
                // Remote URLs, data URIs that are already inlined and local files that don't exist
                // must all pass through unchanged.
                string html = "<img src=\"https://x.example/a.png\"><img src=\"data:image/png;base64,AA\"><img src=\"images/none.png\">";
                Assert.Equal(html, Call(f, "RewriteImageSources", html));
            }
        }
    }
}
