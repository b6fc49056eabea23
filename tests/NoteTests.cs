using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;
using static MelraLio.Tests.Ui;

namespace MelraLio.Tests
{
    public class NoteTests
    {
        [Fact]
        public void NewNoteByButtonAndCtrlN()
        {
            NewHome();
            using (var f = Open())
            {
                // An empty home opens with one note, so the button plus Ctrl+N make three.
                Click(f, "btnNew");
                var sel = (Note)List(f).SelectedItem;
                Assert.Equal("未命名笔记", sel.Title);
                Assert.True(File.Exists(sel.FilePath));
                Assert.Equal(Box(f, "txtTitle"), f.ActiveControl);
                Box(f, "txtTags").Text = "新标签";
                // The tag bar updates some time after typing, hence the wait.
                Assert.True(Until(() => Find<Button>(Get<FlowLayoutPanel>(f, "tagBar"), "新标签") != null, 3000));
                Key(f, Keys.Control | Keys.N);
                Assert.Equal(3, Items(f).Count);
            }
        }

        [Fact]
        public void EditsAutosaveAndCtrlSSaves()
        {
            NewHome();
            string path;
            using (var f = Open())
            {
                var body = Box(f, "txtBody");
                path = ((Note)List(f).SelectedItem).FilePath;
                Box(f, "txtTitle").Text = "周报";
                Box(f, "txtTags").Text = "工作，计划";
                body.Text = "# 本周\n完成";
                // Autosave is delayed: after 600 ms nothing has been written yet, but within 3 s
                // it must be.
                Pump(600);
                Assert.DoesNotContain("周报", File.ReadAllText(path));
                Assert.True(Until(() => File.ReadAllText(path).Contains("title: 周报"), 3000));
                Assert.Equal("周报", Items(f)[0].Display);
                var chips = Get<FlowLayoutPanel>(f, "tagBar").Controls.Cast<Control>().Select(c => c.Text).ToList();
                // Tags are split on the full-width comma.
                Assert.Equal(new[] { "全部", "工作", "计划" }, chips);
                body.Text += "，发版";
                Key(body, Keys.Control | Keys.S);
                Assert.Contains("完成，发版", File.ReadAllText(path));
                body.Text += "！";
                Box(f, "txtSearch").Text = "没有这个词";   // 列表清空前先落盘
                Assert.Contains("完成，发版！", File.ReadAllText(path));
            }
        }

        [Fact]
        public void SearchTagFilterSortAndPin()
        {
            NewHome();
            // Dates are chosen so that the default newest-first order is Banana, cherry, apple.
            Write("apple", "水果", "Red fruit", new DateTime(2026, 1, 1));
            Write("Banana", "水果，黄色", "yellow", new DateTime(2026, 3, 1));
            Write("cherry", "红色,小", "small", new DateTime(2026, 2, 1));
            using (var f = Open())
            {
                Func<string> titles = () => string.Join(" ", Items(f).Select(n => n.Title));
                Assert.Equal("Banana cherry apple", titles());
                var search = Box(f, "txtSearch");
                // Search ignores case and covers title, tags and body. "red" matches apple's body,
                // not the tag 红色.
                search.Text = "NANA"; Assert.Equal("Banana", titles());
                search.Text = "水果"; Assert.Equal("Banana apple", titles());
                search.Text = "red"; Assert.Equal("apple", titles());
                search.Text = "";
                var tagBar = Get<FlowLayoutPanel>(f, "tagBar");
                var chips = tagBar.Controls.Cast<Control>().Select(c => c.Text).ToList();
                // Tags split on both "，" and ",". The first chip is "全部", and the order of the
                // rest is not checked.
                Assert.Equal(new[] { "小", "水果", "红色", "黄色" }, chips.Skip(1).OrderBy(t => t, StringComparer.Ordinal));
                Press(tagBar, "黄色"); Assert.Equal("Banana", titles());
                Press(tagBar, "全部"); Assert.Equal(3, Items(f).Count);

                var count = Get<Label>(f, "lblCount");
                // Clicking the count switches to a case-insensitive title sort and stores it in
                // Config. A second click goes back to date order.
                Call(count, "OnClick", EventArgs.Empty);
                Assert.Equal("apple Banana cherry", titles());
                Assert.Equal("title", Config.Get("sortBy", ""));
                Call(count, "OnClick", EventArgs.Empty);
                Assert.Equal("Banana cherry apple", titles());

                List(f).SelectedIndex = 2;   // apple
                Click(f, "btnPin");
                Assert.Equal("apple", Items(f)[0].Title);
                Assert.Equal(1, Items(f)[0].Pinned);
                Click(f, "btnPin");
                Assert.Equal(0, Items(f)[0].Pinned);
            }
        }

        [Fact]
        public void DeleteMovesToTrashesAndTrashDialogRestores()
        {
            NewHome();
            Write("待删", "", "内容", DateTime.Now);
            using (var f = Open())
            {
                string path = ((Note)List(f).SelectedItem).FilePath, name = Path.GetFileName(path);
                // An old write time proves that the trash copy gets stamped with the deletion
                // time.
                File.SetLastWriteTime(path, new DateTime(2020, 1, 1));
                using (var d = Dialogs.Reply(DialogResult.OK))
                {
                    Click(f, "btnDel");
                    Assert.Contains("删除笔记|删除《待删》？\n文件会被移到回收站。", d.Seen);
                }
                Assert.False(File.Exists(path));
                Assert.Empty(Items(f));
                // The note is moved to the desktop trash under Home, and a copy is also kept in
                // DataDir/trash.
                Assert.True(File.Exists(Path.Combine(Home, ".local", "share", "Trash", "files", name)));
                string copy = Directory.GetFiles(Path.Combine(Config.DataDir, "trash")).Single();
                Assert.EndsWith("-" + name, copy);
                Assert.True(File.GetLastWriteTime(copy) > DateTime.Now.AddMinutes(-1));   // 回收站显示删除时间

                // A file with the same name forces the restore to choose "-恢复2.md".
                File.WriteAllText(path, "同名的新文件");
                using (var d = new Dialogs(dlg =>
                {
                    if (dlg.Text == "回收站")
                    {
                        var lst = Find<ListBox>(dlg, "");
                        Assert.Single(lst.Items);
                        lst.SelectedIndex = 0;
                        Press(dlg, "恢复选中");
                        Assert.Empty(lst.Items);
                        dlg.Close();
                    }
                    else dlg.DialogResult = DialogResult.OK;
                    return true;
                }))
                {
                    Click(f, "btnExport");
                    Menu("打开回收站（可恢复误删）");
                    Assert.Contains(d.Seen, s => s.Contains("已恢复到笔记目录：" + Path.GetFileNameWithoutExtension(name) + "-恢复2.md"));
                }
                // The plain file written above has no title, so it is filtered out.
                Assert.Equal(new[] { "待删" }, Items(f).Select(n => n.Title).Where(t => t != "").ToArray());
                Assert.StartsWith("已从回收站恢复 1 条", Status(f));
            }
        }

        [Fact]
        public void OutlineListsHeadingsAndJumps()
        {
            NewHome();
            // Each level below # adds two spaces of indent. Leading spaces are allowed, and so is
            // no space after #.
            Write("大纲", "", "# 一\n正文\n## 二\n  ### 三\n#无空格也算", DateTime.Now);
            Write("空", "", "没有标题", DateTime.Now.AddDays(-1));
            using (var f = Open())
            {
                var body = Box(f, "txtBody");
                string[] items = null;
                using (new Dialogs(dlg =>
                {
                    var lb = Find<ListBox>(dlg, "");
                    items = lb.Items.Cast<string>().ToArray();
                    // Index 2 is "三". Double-clicking it puts the caret at the start of that
                    // heading's line, including its indent.
                    lb.SelectedIndex = 2;
                    Call(lb, "OnDoubleClick", EventArgs.Empty);
                    return true;
                }))
                    Click(f, "btnOutline");
                Assert.Equal(new[] { "一", "  二", "    三", "无空格也算" }, items);
                Assert.Equal(body.Text.IndexOf("  ###"), body.SelectionStart);

                List(f).SelectedIndex = 1;
                using (var d = Dialogs.Reply(DialogResult.OK))
                {
                    Click(f, "btnOutline");
                    Assert.Contains("|这篇笔记还没有标题（用 # 开头就是标题）。", d.Seen);
                }
            }
        }

        [Fact]
        public void EditorKeysFindBarAndDrop()
        {
            NewHome();
            using (var f = Open())
            {
                var body = Box(f, "txtBody");
                body.Text = "hello world";
                body.Select(6, 5);
                Key(body, Keys.Control | Keys.B);
                Key(body, Keys.Control | Keys.I);
                // Bold then italic gives triple asterisks, and the selection stays on the word.
                Assert.Equal("hello ***world***", body.Text);
                Assert.Equal("world", body.SelectedText);
                body.Select(0, 0);
                Key(body, Keys.Tab);
                // Tab inserts four spaces.
                Assert.Equal("    hello ***world***", body.Text);

                body.Text = "ab cd ab";
                body.Focus();
                Pump(50);
                Key(body, Keys.Control | Keys.F);
                Assert.True(Get<Panel>(f, "findBar").Visible);
                var find = Box(f, "txtFind");
                var next = Find<Button>(Get<Panel>(f, "findBar"), "下一处");
                find.Text = "AB";
                // Find ignores case and selects the first match while typing. "Next" wraps around:
                // 0, then 6, then 0.
                Assert.Equal(0, body.SelectionStart);
                next.PerformClick(); Assert.Equal(6, body.SelectionStart);
                next.PerformClick(); Assert.Equal(0, body.SelectionStart);
                find.Text = "zz";
                Assert.Equal("没有匹配", Get<Label>(f, "lblFindInfo").Text);

                body.Text = "";
                string png = Path.Combine(Home, "图.png"), txt = Path.Combine(Home, "摘录.txt");
                new Bitmap(2, 2).Save(png);
                File.WriteAllText(txt, "摘录内容");
                Directory.CreateDirectory(Path.Combine(Config.NotesDir, "images"));
                File.WriteAllText(Path.Combine(Config.NotesDir, "images", "图.png"), "同名的旧图");
                var data = new DataObject(DataFormats.FileDrop, new[] { png, txt });
                Call(body, "OnDragDrop", new DragEventArgs(data, 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy));
                // The dropped image is copied under images/ with a name other than the existing
                // 图.png, whose content differs. The path is the 17 characters after "![](".
                Assert.Equal(File.ReadAllBytes(png), File.ReadAllBytes(Path.Combine(Config.NotesDir, body.Text.Substring(4, 17))));
                Assert.EndsWith(")" + Environment.NewLine + "摘录内容", body.Text.Replace("\r\n", Environment.NewLine));
                var clip = new DataObject(DataFormats.UnicodeText, "贴上的字");
                clip.SetData(DataFormats.Bitmap, "");   // 如同 Mono 下别的程序复制的文字：说有图，取不出图
                Clipboard.SetDataObject(clip);
                Key(body, Keys.Control | Keys.V);
                // When no bitmap can be read from the clipboard, paste falls back to the text.
                Assert.EndsWith("贴上的字", body.Text);
            }
        }

        [Fact]
        public void WindowBoundsAreKeptBetweenRuns()
        {
            NewHome();
            var r = new Rectangle(40, 50, 900, 640);
            // Bounds are saved when the window closes and restored on the next open.
            using (var f = Open()) { f.Bounds = r; Pump(100); f.Close(); }
            using (var f = Open()) Assert.Equal(r, f.Bounds);
        }
    }
}
