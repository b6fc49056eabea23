using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace MelraLio.Tests
{
    public class NoteTests
    {
        [Fact]
        public void NewNoteByButtonAndCtrlN()
        {
            Ui.Run(() =>
            {
                Ui.NewHome();
                using (var f = Ui.Open())
                {
                    Ui.Get<Button>(f, "btnNew").PerformClick();
                    var sel = (Note)Ui.List(f).SelectedItem;
                    Assert.Equal("未命名笔记", sel.Title);
                    Assert.True(File.Exists(sel.FilePath));
                    Assert.Equal(Ui.Get<TextBox>(f, "txtTitle"), f.ActiveControl);
                    Ui.Key(f, Keys.Control | Keys.N);
                    Assert.Equal(3, Directory.GetFiles(Config.NotesDir, "*.md").Length);
                    Assert.Equal(3, Ui.Items(f).Count);
                }
            });
        }

        [Fact]
        public void EditsAutosaveAndCtrlSSaves()
        {
            Ui.Run(() =>
            {
                Ui.NewHome();
                string path;
                using (var f = Ui.Open())
                {
                    var body = Ui.Get<TextBox>(f, "txtBody");
                    path = ((Note)Ui.List(f).SelectedItem).FilePath;
                    Ui.Get<TextBox>(f, "txtTitle").Text = "周报";
                    Ui.Get<TextBox>(f, "txtTags").Text = "工作，计划";
                    body.Text = "# 本周\n完成";
                    Ui.Pump(600);
                    Assert.DoesNotContain("周报", File.ReadAllText(path));
                    Assert.True(Ui.Until(() => File.ReadAllText(path).Contains("title: 周报"), 3000));
                    Assert.Equal("周报", Ui.Items(f)[0].Display);
                    var chips = Ui.Get<FlowLayoutPanel>(f, "tagBar").Controls.Cast<Control>().Select(c => c.Text).ToList();
                    Assert.Equal(new[] { "全部", "工作", "计划" }, chips);
                    body.Text += "，发版";
                    Ui.Key(body, Keys.Control | Keys.S);
                    Assert.Contains("完成，发版", File.ReadAllText(path));
                }
                using (var f = Ui.Open())
                {
                    var n = Ui.Items(f).Single();
                    Assert.Equal("周报", n.Title);
                    Assert.Equal("工作，计划", n.Tags);
                    Assert.Equal("# 本周\n完成，发版", Ui.Get<TextBox>(f, "txtBody").Text.Replace("\r\n", "\n"));
                }
            });
        }

        [Fact]
        public void SearchTagFilterSortAndPin()
        {
            Ui.Run(() =>
            {
                Ui.NewHome();
                Ui.Write("apple", "水果", "Red fruit", new DateTime(2026, 1, 1));
                Ui.Write("Banana", "水果，黄色", "yellow", new DateTime(2026, 3, 1));
                Ui.Write("cherry", "红色,小", "small", new DateTime(2026, 2, 1));
                using (var f = Ui.Open())
                {
                    Func<string> titles = () => string.Join(" ", Ui.Items(f).Select(n => n.Title));
                    Assert.Equal("Banana cherry apple", titles());
                    var search = Ui.Get<TextBox>(f, "txtSearch");
                    search.Text = "YELLOW"; Assert.Equal("Banana", titles());
                    search.Text = "水果"; Assert.Equal("Banana apple", titles());
                    search.Text = "red"; Assert.Equal("apple", titles());
                    search.Text = "";
                    var tagBar = Ui.Get<FlowLayoutPanel>(f, "tagBar");
                    var chips = tagBar.Controls.Cast<Control>().Select(c => c.Text).ToList();
                    Assert.Equal("全部", chips[0]);
                    Assert.Equal(new[] { "小", "水果", "红色", "黄色" }, chips.Skip(1).OrderBy(t => t, StringComparer.Ordinal));
                    Ui.Find<Button>(tagBar, "黄色").PerformClick(); Assert.Equal("Banana", titles());
                    Ui.Find<Button>(tagBar, "全部").PerformClick(); Assert.Equal(3, Ui.Items(f).Count);

                    var count = Ui.Get<Label>(f, "lblCount");
                    Ui.Call(count, "OnClick", EventArgs.Empty);
                    Assert.Equal("apple Banana cherry", titles());
                    Assert.Equal("title", Config.Get("sortBy", ""));
                    Ui.Call(count, "OnClick", EventArgs.Empty);
                    Assert.Equal("Banana cherry apple", titles());

                    Ui.List(f).SelectedIndex = 2;   // apple
                    Ui.Get<Button>(f, "btnPin").PerformClick();
                    Assert.Equal("apple", Ui.Items(f)[0].Title);
                    Assert.Equal(1, Ui.Items(f)[0].Pinned);
                    Assert.Contains("pinned: 1", File.ReadAllText(Ui.Items(f)[0].FilePath));
                    Ui.Get<Button>(f, "btnPin").PerformClick();
                    Assert.Equal(0, Ui.Items(f)[0].Pinned);
                }
            });
        }

        [Fact]
        public void DeleteMovesToTrashesAndTrashDialogRestores()
        {
            Ui.Run(() =>
            {
                Ui.NewHome();
                Ui.Write("待删", "", "内容", DateTime.Now);
                using (var f = Ui.Open())
                {
                    string path = ((Note)Ui.List(f).SelectedItem).FilePath, name = Path.GetFileName(path);
                    using (var d = Dialogs.Reply(DialogResult.OK))
                    {
                        Ui.Get<Button>(f, "btnDel").PerformClick();
                        Assert.Contains("删除笔记|删除《待删》？\n文件会被移到回收站。", d.Seen);
                    }
                    Assert.False(File.Exists(path));
                    Assert.Empty(Ui.Items(f));
                    Assert.True(File.Exists(Path.Combine(Ui.Home, ".local", "share", "Trash", "files", name)));
                    string copy = Directory.GetFiles(Path.Combine(Config.DataDir, "trash")).Single();
                    Assert.EndsWith("-" + name, copy);

                    File.WriteAllText(path, "同名的新文件");
                    using (var d = new Dialogs(dlg =>
                    {
                        if (dlg.Text == "回收站")
                        {
                            var lst = Ui.Find<ListBox>(dlg, "");
                            Assert.Single(lst.Items);
                            lst.SelectedIndex = 0;
                            Ui.Find<Button>(dlg, "恢复选中").PerformClick();
                            Assert.Empty(lst.Items);
                            dlg.Close();
                        }
                        else dlg.DialogResult = DialogResult.OK;
                        return true;
                    }))
                    {
                        Ui.Get<Button>(f, "btnExport").PerformClick();
                        Ui.Menu("打开回收站（可恢复误删）");
                        Assert.Contains(d.Seen, s => s.Contains("已恢复到笔记目录：" + Path.GetFileNameWithoutExtension(name) + "-恢复2.md"));
                    }
                    Assert.Equal(new[] { "待删" }, Ui.Items(f).Select(n => n.Title).Where(t => t != "").ToArray());
                    Assert.StartsWith("已从回收站恢复 1 条", Ui.Status(f));
                }
            });
        }

        [Fact]
        public void OutlineListsHeadingsAndJumps()
        {
            Ui.Run(() =>
            {
                Ui.NewHome();
                Ui.Write("大纲", "", "# 一\n正文\n## 二\n  ### 三\n#无空格也算", DateTime.Now);
                Ui.Write("空", "", "没有标题", DateTime.Now.AddDays(-1));
                using (var f = Ui.Open())
                {
                    var body = Ui.Get<TextBox>(f, "txtBody");
                    string[] items = null;
                    using (new Dialogs(dlg =>
                    {
                        var lb = Ui.Find<ListBox>(dlg, "");
                        items = lb.Items.Cast<string>().ToArray();
                        lb.SelectedIndex = 2;
                        Ui.Call(lb, "OnDoubleClick", EventArgs.Empty);
                        return true;
                    }))
                        Ui.Get<Button>(f, "btnOutline").PerformClick();
                    Assert.Equal(new[] { "一", "  二", "    三", "无空格也算" }, items);
                    Assert.Equal(body.Text.IndexOf("  ###"), body.SelectionStart);

                    Ui.List(f).SelectedIndex = 1;
                    using (var d = Dialogs.Reply(DialogResult.OK))
                    {
                        Ui.Get<Button>(f, "btnOutline").PerformClick();
                        Assert.Contains("|这篇笔记还没有标题（用 # 开头就是标题）。", d.Seen);
                    }
                }
            });
        }

        [Fact]
        public void EditorKeysFindBarAndDrop()
        {
            Ui.Run(() =>
            {
                Ui.NewHome();
                using (var f = Ui.Open())
                {
                    var body = Ui.Get<TextBox>(f, "txtBody");
                    body.Text = "hello world";
                    body.Select(6, 5);
                    Ui.Key(body, Keys.Control | Keys.B);
                    Ui.Key(body, Keys.Control | Keys.I);
                    Assert.Equal("hello ***world***", body.Text);
                    Assert.Equal("world", body.SelectedText);
                    body.Select(0, 0);
                    Ui.Key(body, Keys.Tab);
                    Assert.Equal("    hello ***world***", body.Text);

                    body.Text = "ab cd ab";
                    body.Focus();
                    Ui.Pump(50);
                    Ui.Key(body, Keys.Control | Keys.F);
                    Assert.True(Ui.Get<Panel>(f, "findBar").Visible);
                    var find = Ui.Get<TextBox>(f, "txtFind");
                    var next = Ui.Find<Button>(Ui.Get<Panel>(f, "findBar"), "下一处");
                    find.Text = "AB";
                    Assert.Equal(0, body.SelectionStart);
                    next.PerformClick(); Assert.Equal(6, body.SelectionStart);
                    next.PerformClick(); Assert.Equal(0, body.SelectionStart);
                    find.Text = "zz";
                    Assert.Equal("没有匹配", Ui.Get<Label>(f, "lblFindInfo").Text);

                    body.Text = "";
                    string png = Path.Combine(Ui.Home, "图.png"), txt = Path.Combine(Ui.Home, "摘录.txt");
                    new Bitmap(2, 2).Save(png);
                    File.WriteAllText(txt, "摘录内容");
                    var data = new DataObject(DataFormats.FileDrop, new[] { png, txt });
                    Ui.Call(body, "OnDragDrop", new DragEventArgs(data, 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy));
                    Assert.True(File.Exists(Path.Combine(Config.NotesDir, "images", "图.png")));
                    Assert.Equal("![](images/图.png)" + Environment.NewLine + "摘录内容", body.Text.Replace("\r\n", Environment.NewLine));
                }
            });
        }

        [Fact]
        public void WindowBoundsAreKeptBetweenRuns()
        {
            Ui.Run(() =>
            {
                Ui.NewHome();
                var r = new Rectangle(40, 50, 900, 640);
                using (var f = Ui.Open()) { f.Bounds = r; Ui.Pump(100); f.Close(); }
                Assert.Equal("900", Config.Get("winW", ""));
                using (var f = Ui.Open()) Assert.Equal(r, f.Bounds);
            });
        }
    }
}
