/*
 * Static helpers reach private fields and methods of WinForms objects by reflection, pump the
 * message loop, and isolate each test in a temporary home set through environment variables.
 * Dialogs polls the open forms on a timer and answers each new visible modal exactly once,
 * recording its title and message text. Parallel test runs are switched off for the whole assembly
 * because these helpers share static state and process-wide environment variables.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using MelraLio;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelraLio.Tests
{
    // 测试用：每个测试一个临时 HOME，驱动真正的 MainForm
    public static class Ui
    {
        /// <summary>
        /// The home set by the latest NewHome call; tests use it to build paths inside it.
        /// </summary>
        public static string Home;

        public static string NewHome(string home = null)
        {
            // Passing an existing path lets a test start again in the same home; otherwise a new
            // directory with a random GUID name is made under the temp path.
            Home = home ?? Path.Combine(Path.GetTempPath(), "melralio-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Home);
            // Paths that are derived from HOME or the XDG variables then land inside the test
            // home.
            Environment.SetEnvironmentVariable("HOME", Home);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, ".config"));
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, ".local", "share"));
            return Home;
        }

        public static MainForm Open(string arg = null)
        {
            var f = new MainForm(arg);
            // using 只 Dispose 不关窗：停掉它的轮询，免得拖慢后面的测试
            f.Disposed += (s, e) => Get<System.Windows.Forms.Timer>(f, "autoSyncTimer").Stop();
            f.Show();
            // Pumping for 200 ms lets the Load and Shown handlers and other queued startup work
            // run before the test inspects the form.
            Pump(200);
            return f;
        }

        public static void Pump(int ms)
        {
            var sw = Stopwatch.StartNew();
            // The do-while runs DoEvents at least once, even when ms is 0.
            do { Application.DoEvents(); Thread.Sleep(5); } while (sw.ElapsedMilliseconds < ms);
        }

        public static bool Until(Func<bool> cond, int ms = 8000)
        {
            var sw = Stopwatch.StartNew();
            // Returns false on timeout instead of throwing, so the caller decides whether to
            // assert.
            while (!cond()) { if (sw.ElapsedMilliseconds > ms) return false; Application.DoEvents(); Thread.Sleep(10); }
            return true;
        }

        public static T Get<T>(object o, string field)
        {
            // Walks up the base types because DeclaredOnly finds private fields only on the type
            // that declares them; the loop has no null check, so a field missing everywhere ends
            // in a NullReferenceException.
            for (var t = o.GetType(); ; t = t.BaseType)
            {
                var fi = t.GetField(field, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (fi != null) return (T)fi.GetValue(o);
            }
        }

        public static object Call(object o, string method, params object[] args)
        {
            for (var t = o.GetType(); t != null; t = t.BaseType)
            {
                // Matches by name only and includes public methods, which lets protected members
                // such as OnKeyDown be called.
                var m = t.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (m != null) return m.Invoke(o, args);
            }
            // Reached only when no type in the chain declares the method.
            throw new MissingMethodException(method);
        }

        /// <summary>
        /// Click finds a button by its field name, while Press finds it by its visible text; a
        /// failed Find returns null, and PerformClick on it then throws.
        /// </summary>
        public static void Click(object form, string button) { Get<Button>(form, button).PerformClick(); }
        public static void Press(Control root, string text) { Find<Button>(root, text).PerformClick(); }
        public static TextBox Box(object form, string name) { return Get<TextBox>(form, name); }

        // 按 WinForms 的派发顺序：窗体开了 KeyPreview 就先给窗体，没被处理再给控件
        public static void Key(Control c, Keys keys)
        {
            var e = new KeyEventArgs(keys);
            var form = c.FindForm();
            // OnKeyDown is protected, so it is called by reflection; the control gets the event
            // only if the form's handler left Handled false.
            if (form != null && form != c && form.KeyPreview) Call(form, "OnKeyDown", e);
            if (!e.Handled) Call(c, "OnKeyDown", e);
        }

        // 点开着的右键菜单里的一项
        public static void Menu(string text)
        {
            // Reads ToolStripManager's private static list of weak references to tool strips and
            // takes items only from visible context menus; First throws if no item has the text.
            var strips = (List<WeakReference>)typeof(ToolStripManager).GetField("toolstrips", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var item = strips.Select(w => w.Target as ContextMenuStrip).Where(m => m != null && m.Visible)
                .SelectMany(m => m.Items.Cast<ToolStripItem>()).First(i => i.Text == text);
            item.PerformClick();
        }

        // 新建一个带 front matter 的笔记文件
        public static Note Write(string title, string tags, string body, DateTime updated)
        {
            var n = new Note { Title = title, Tags = tags, Body = body, Updated = updated };
            // The file name gets eight hex characters from a GUID; the returned Note is the same
            // object that was saved.
            new NoteStore(Config.NotesDir).SaveAs(n, "note-" + Guid.NewGuid().ToString("N").Substring(0, 8) + ".md");
            return n;
        }

        public static T Find<T>(Control root, string text) where T : Control
        {
            foreach (Control c in root.Controls)
            {
                // Depth-first search in control order, so a match is returned before any of its
                // children are searched.
                if (c is T && c.Text == text) return (T)c;
                var hit = Find<T>(c, text);
                if (hit != null) return hit;
            }
            return null;
        }

        // 在本机空闲端口上起 stubs/CloudServer 替身
        public static CloudServer.Server Server(string version, out string url)
        {
            // Port 0 makes the OS assign a free loopback port; the probe is released so that the
            // stub server can bind the same port.
            var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            probe.Start();
            int port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var server = new CloudServer.Server(port, version);
            server.Start();
            url = "http://127.0.0.1:" + port;
            return server;
        }

        public static ListBox List(MainForm f) { return Get<ListBox>(f, "lst"); }
        public static string Status(MainForm f) { return Get<Label>(f, "lblStatus").Text; }
        public static List<Note> Items(MainForm f) { return List(f).Items.Cast<Note>().ToList(); }
    }

    // 模态框应答：计时器发现对话框后用 BeginInvoke 交给 answer，answer 里再弹的也接得住；记下“标题|正文”
    public sealed class Dialogs : IDisposable
    {
        /// <summary>
        /// Entries read "title|text"; the text comes from the private msgbox_text field, so forms
        /// without that field record an empty part after the bar.
        /// </summary>
        public readonly List<string> Seen = new List<string>();
        /// <summary>
        /// The timer ticks every 100 ms while a dialog stays open; the set makes sure each form is
        /// recorded and answered only once.
        /// </summary>
        private readonly HashSet<Form> taken = new HashSet<Form>();
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 100 };
        /// <summary>
        /// An exception thrown by the answer callback is kept here and rethrown from Dispose, so
        /// that the test fails with it.
        /// </summary>
        private Exception error;

        public Dialogs(Func<Form, bool> answer)
        {
            timer.Tick += (s, e) =>
            {
                foreach (Form f in OpenForms())
                {
                    if (!f.Modal || !f.Visible || !taken.Add(f)) continue;
                    var text = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                    Seen.Add(f.Text + "|" + (text != null ? text.GetValue(f) : ""));
                    var dlg = f;
                    // BeginInvoke runs the answer from the message queue instead of inside Tick; a
                    // modal opened by the answer then runs a nested loop in which the timer keeps
                    // ticking, so that modal is caught as well.
                    f.BeginInvoke(new Action(() =>
                    {
                        // A true result means the callback has dealt with the dialog; false or an
                        // exception closes it with Cancel.
                        try { if (answer(dlg)) return; }
                        catch (Exception ex) { error = ex; }
                        dlg.DialogResult = DialogResult.Cancel;
                    }));
                }
            };
            timer.Start();
        }

        // 后台线程也会开窗体：列表正被改就等下一轮
        public static List<Form> OpenForms()
        {
            // The forms are copied into a list; if another thread changes the collection during
            // enumeration, an empty list is returned and the next tick tries again.
            try { return Application.OpenForms.Cast<Form>().ToList(); }
            catch (InvalidOperationException) { return new List<Form>(); }
        }

        // 消息框一律按给定按钮回答
        public static Dialogs Reply(DialogResult r) { return new Dialogs(f => { f.DialogResult = r; return true; }); }

        // 文件 / 文件夹对话框：填上 path，按对话框自己的确定
        public static bool PickIn(Form f, string path)
        {
            // Common file and folder dialogs show up as a wrapper form whose owner field holds the
            // dialog; any other form returns false so the caller can handle it.
            var owner = f.GetType().GetField("owner", BindingFlags.NonPublic | BindingFlags.Instance);
            object o = owner != null ? owner.GetValue(f) : null;
            if (o is FileDialog) Ui.Get<ComboBox>(o, "fileNameComboBox").Text = path;
            else if (o is FolderBrowserDialog) ((FolderBrowserDialog)o).SelectedPath = path;
            else return false;
            // File dialogs and folder dialogs name their accept buttons differently.
            Ui.Click(o, o is FileDialog ? "openSaveButton" : "okButton");
            return true;
        }

        public static Dialogs Pick(string path) { return new Dialogs(f => PickIn(f, path)); }

        public void Dispose()
        {
            // The timer is stopped first, so that no answer is queued after the test has moved on.
            timer.Stop();
            timer.Dispose();
            if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
        }
    }
}
