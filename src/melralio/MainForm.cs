/*
 * The main notes window. It builds a toolbar, a tag-filtered note list, a title/tags/body editor
 * and a live HTML preview, and keeps them in step with a NoteStore on disk and an optional cloud
 * account. Edits flow through MarkDirty, which re-arms a 1.2 s autosave timer that ends in
 * SaveCurrent. Switching notes, refreshing the list, deleting and syncing each save or drop
 * pending edits first and then reload the editor through LoadIntoEditor. The shared loading flag
 * mutes the TextChanged and SelectedIndexChanged handlers while the code fills controls itself,
 * and dirty marks unsaved edits. Cloud work runs on thread-pool threads inside DoSync under a
 * lock, and results come back to the UI thread through BeginInvoke before the list is rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Windows.Forms;

namespace MelraLio
{
    // 展翼笔记 —— 主窗口
    // 布局：左侧笔记列表 + 右侧编辑区（标题在上，正文在下）；顶部工具栏：新建 / 删除 / 导出 / 设置
    public sealed class MainForm : Form
    {
        /// <summary>
        /// Not readonly because OpenSettings replaces it with a new NoteStore when the notes
        /// directory changes. Every later load, save, image path and export uses whichever store is
        /// current.
        /// </summary>
        private NoteStore store;
        /// <summary>
        /// Unfiltered snapshot of every note from the last RefreshList. The tag bar is built from
        /// it and QueuePush sends it to the cloud. Note objects are replaced on each reload, so
        /// holding references across a refresh gives stale copies.
        /// </summary>
        private readonly List<Note> all = new List<Note>();
        /// <summary>
        /// The note bound to the editor, or null when the list is empty, after a delete, or after a
        /// directory switch. SaveCurrent copies the editor text into this object before writing it.
        /// </summary>
        private Note current;
        /// <summary>
        /// SwitchNote also checks it, so setting SelectedIndex from code does not trigger a
        /// save-and-reload cycle. Every place that sets it to true sets it back to false on the
        /// same path.
        /// </summary>
        private bool loading;       // 切换笔记 / 装载编辑器时屏蔽 TextChanged
        /// <summary>
        /// Cleared by LoadIntoEditor and by a successful SaveCurrent, and left set when a save
        /// fails. The sync poll skips its tick while it is set, so remote changes never overwrite
        /// an edit in progress.
        /// </summary>
        private bool dirty;         // 当前笔记有未保存改动
        /// <summary>
        /// Empty means no tag filter. Otherwise a note passes only when one of its comma-separated
        /// tags, trimmed, equals this text exactly. Tag chips set it, and NewNote and OpenExternal
        /// clear it so the new note is visible.
        /// </summary>
        private string tagFilter = "";

        // ---- 控件 ----
        private readonly TextBox txtSearch;
        private readonly ListBox lst;
        private readonly TextBox txtTitle;
        private readonly TextBox txtTags;
        private readonly TextBox txtBody;
        private readonly Label lblStatus;
        private readonly Label lblCount;
        private readonly FlowLayoutPanel tagBar;
        private readonly WebBrowser preview;
        private readonly Panel previewHost;
        private readonly Splitter previewSplitter;
        private readonly Splitter leftSplitter;
        private readonly Panel editorPanel;
        /// <summary>
        /// One-shot debounce timer. MarkDirty stops and restarts it on every edit, so it fires 1200
        /// ms after the last keystroke rather than on a fixed schedule.
        /// </summary>
        private readonly System.Windows.Forms.Timer autoSave = new System.Windows.Forms.Timer();
        /// <summary>
        /// One-shot debounce for preview rendering, restarted by SchedulePreview on each body
        /// change and stopped again in its own Tick.
        /// </summary>
        private readonly System.Windows.Forms.Timer previewTimer = new System.Windows.Forms.Timer();
        private readonly Button btnModeEdit, btnModeSplit, btnModePreview;
        private readonly Button btnNew, btnDel, btnExport, btnSettings, btnAccount, btnOutline, btnPin;
        private LicenseStatus licStatus;
        private float uiScale = 1f;
        /// <summary>
        /// Always one of "edit", "split" or "preview", because SetViewMode coerces any other value
        /// to "split". The docArea resize handler and Ctrl+E both read it.
        /// </summary>
        private string viewMode = "split";
        /// <summary>
        /// Scale factor applied only to the preview's font size, never to the editor.
        /// HandleCtrlWheelAt keeps it between 0.6 and 2.6, Ctrl+0 resets it to 1, and it is not
        /// written to config.
        /// </summary>
        private float previewZoom = 1f;
        /// <summary>
        /// Application-wide message filter added at the end of the constructor and removed in
        /// FormClosing. HandleCtrlWheelAt reads its wheelUp field to learn the scroll direction.
        /// </summary>
        private WheelFilter wheelFilter;
        private System.Windows.Forms.Timer autoSyncTimer;
        /// <summary>
        /// True only while DoSync is running. The poll timer reads it to avoid queuing another
        /// change check during a sync.
        /// </summary>
        private bool syncing;
        /// <summary>
        /// Serializes DoSync across the startup sync, the poll-triggered sync and the manual sync
        /// started from the account dialog.
        /// </summary>
        private readonly object syncLock = new object();
        /// <summary>
        /// Re-read from the "sortBy" config key on every RefreshList, so the config value is what
        /// decides the order. Clicking the count label flips it and writes it back.
        /// </summary>
        private bool sortByTitle;
        /// <summary>
        /// Built lazily by the first Ctrl+F in ShowFindBar and then hidden or shown. Until then
        /// txtFind is null too, which FindNext checks.
        /// </summary>
        private Panel findBar;
        private TextBox txtFind;
        private System.Windows.Forms.Label lblFindInfo;
        /// <summary>
        /// Created on the first QueuePush call and reused, so repeated saves keep restarting the
        /// same 500 ms countdown.
        /// </summary>
        private System.Windows.Forms.Timer pushTimer;
        private int lastSyncApplied;    // 上次同步写回本地的条数

        // 屏幕 DPI 倍率：WinForms 字面量是按 100% 缩放写的，在高分屏上会显得偏小，统一在这里换算
        private int Dp(int v) { return (int)Math.Round(v * uiScale); }

        /// <summary>
        /// Read from config on each access, so a theme saved in Settings takes effect the next time
        /// ApplyTheme, DrawListItem or RenderPreview runs.
        /// </summary>
        private bool Dark { get { return Config.Get("theme", "light") == "dark"; } }
        /// <summary>
        /// Defaults to 15. Ctrl+wheel writes values clamped to 10–28, Ctrl+0 writes 15, and
        /// Settings writes whatever the dialog returns.
        /// </summary>
        private int BodyFontSize { get { return Config.GetInt("fontSize", 15); } }

        /// <summary>
        /// Returns the desktop's horizontal DPI divided by the 96 DPI baseline. For example, 144
        /// DPI gives 1.5, so Dp(46) becomes 69 pixels. Any exception falls back to 1, which means
        /// no scaling.
        /// </summary>
        private static float DetectScale()
        {
            try
            {
                // A Graphics for the desktop window is used only to read DpiX and is disposed
                // right away.
                using (System.Drawing.Graphics g = System.Drawing.Graphics.FromHwnd(IntPtr.Zero))
                {
                    return g.DpiX / 96f;
                }
            }
            catch
            {
                return 1f;
            }
        }

        /// <summary>
        /// openPath is an optional file to open at start-up. The order matters: the scale must be
        /// known before the first Dp call, and the store must exist before the Load handler and the
        /// timers use it.
        /// </summary>
        public MainForm(string openPath = null)
        {
            // Must run before any size below, since Dp multiplies by uiScale.
            uiScale = DetectScale();
            store = new NoteStore(Config.NotesDir);
            // The license is evaluated once here. EnsureUsable and ShowActivationIfNeeded evaluate
            // it again later.
            licStatus = License.Evaluate();
            Text = "展翼笔记";
            Width = Dp(1180);
            Height = Dp(760);
            MinimumSize = new Size(Dp(820), Dp(520));
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Microsoft YaHei UI", 9.5f);
            // Runs after the default size is set, so a valid stored rectangle overrides it and
            // switches StartPosition to Manual.
            ApplyWindowBounds();

            // fg is the panel surface colour (white), not a text colour. ApplyTheme later repaints
            // only some of the controls that use these colours.
            var bg = Color.FromArgb(250, 250, 250);
            var fg = Color.White;
            var mute = Color.FromArgb(232, 232, 234);
            BackColor = bg;

            // ---------- 顶部工具栏 ----------
            var toolbar = new Panel { Dock = DockStyle.Top, Height = Dp(46), BackColor = fg, Padding = new Padding(Dp(10), Dp(7), Dp(10), Dp(7)) };

            // Every toolbar button comes from MakeButton at a fixed scaled size and has no Dock.
            // LayoutToolbar positions them once the toolbar is filled.
            btnNew = MakeButton("新建", Color.FromArgb(37, 99, 235), Color.White);
            btnNew.Click += (s, e) => NewNote();
            btnDel = MakeButton("删除", Color.FromArgb(244, 244, 245), Color.FromArgb(60, 60, 60));
            btnDel.Click += (s, e) => DeleteNote();
            btnExport = MakeButton("导出", Color.FromArgb(244, 244, 245), Color.FromArgb(60, 60, 60));
            btnExport.Click += (s, e) => ShowExportMenu();
            btnSettings = MakeButton("设置", Color.FromArgb(244, 244, 245), Color.FromArgb(60, 60, 60));
            btnSettings.Click += (s, e) => OpenSettings();
            btnAccount = MakeButton("账号", Color.FromArgb(244, 244, 245), Color.FromArgb(60, 60, 60));
            btnAccount.Click += (s, e) => OpenAccount();
            btnOutline = MakeButton("大纲", Color.FromArgb(244, 244, 245), Color.FromArgb(60, 60, 60));
            btnOutline.Click += (s, e) => ShowOutline();
            btnPin = MakeButton("置顶", Color.FromArgb(244, 244, 245), Color.FromArgb(60, 60, 60));
            btnPin.Click += (s, e) => TogglePinCurrent();
            // 视图模式按钮：编辑 / 分栏 / 预览
            btnModeEdit = MakeButton("编辑", Color.FromArgb(244, 244, 245), Color.FromArgb(60, 60, 60));
            // The split button starts highlighted to match the default "split" mode. SetViewMode
            // in Load re-highlights from the saved mode.
            btnModeSplit = MakeButton("分栏", Color.FromArgb(224, 234, 252), Color.FromArgb(21, 90, 200));
            btnModePreview = MakeButton("预览", Color.FromArgb(244, 244, 245), Color.FromArgb(60, 60, 60));
            btnModeEdit.Click += (s, e) => SetViewMode("edit");
            btnModeSplit.Click += (s, e) => SetViewMode("split");
            btnModePreview.Click += (s, e) => SetViewMode("preview");

            txtSearch = new TextBox { BorderStyle = BorderStyle.FixedSingle, Font = new Font("Microsoft YaHei UI", 10f), BackColor = Color.FromArgb(248, 248, 249) };
            // Each change to the search text calls RefreshList, which reloads every note from disk
            // through store.LoadAll before filtering.
            txtSearch.TextChanged += (s, e) => RefreshList();
            var searchWrap = new Panel { Dock = DockStyle.Right, Width = Dp(260), Padding = new Padding(Dp(6), Dp(3), 0, Dp(3)) };
            txtSearch.Dock = DockStyle.Fill;
            searchWrap.Controls.Add(txtSearch);
            // The placeholder helper is attached to HandleCreated, so it runs once the native text
            // box exists.
            txtSearch.HandleCreated += (s2, e2) => TextBoxExt.PlaceholderTextSafe(txtSearch, "搜索笔记");

            // The undocked buttons all sit at the origin until LayoutToolbar spreads them out.
            // searchWrap docks to the right edge of the toolbar.
            toolbar.Controls.Add(btnNew); toolbar.Controls.Add(btnDel); toolbar.Controls.Add(btnExport); toolbar.Controls.Add(btnSettings); toolbar.Controls.Add(btnAccount); toolbar.Controls.Add(btnOutline); toolbar.Controls.Add(btnPin);
            toolbar.Controls.Add(btnModeEdit); toolbar.Controls.Add(btnModeSplit); toolbar.Controls.Add(btnModePreview);
            toolbar.Controls.Add(searchWrap);

            // ---------- 左侧：笔记列表 ----------
            var left = new Panel { Dock = DockStyle.Left, Width = Dp(300), BackColor = fg };
            // A one-pixel splitter between the list and the editor side. It takes part in docking
            // because it is added to the form between right and left.
            leftSplitter = new Splitter { Dock = DockStyle.Left, Width = 1, BackColor = mute };

            // Fixed-height owner-drawn rows of 46 dp. DrawListItem paints two text lines into each
            // row instead of calling the Note's ToString.
            lst = new ListBox
            {
                Dock = DockStyle.Fill,
                BorderStyle = BorderStyle.None,
                IntegralHeight = false,
                DrawMode = DrawMode.OwnerDrawFixed,
                ItemHeight = Dp(46),
                Font = new Font("Microsoft YaHei UI", 10f),
                BackColor = fg
            };
            lst.HorizontalScrollbar = false;
            lst.DrawItem += DrawListItem;
            // SwitchNote ignores selection changes made while loading is set, so only user clicks
            // save the old note and load the new one.
            lst.SelectedIndexChanged += (s, e) => SwitchNote();

            // No wrapping plus AutoScroll keeps all tag chips in one row that scrolls sideways
            // when there are many tags.
            tagBar = new FlowLayoutPanel
            {
                Dock = DockStyle.Top,
                Height = Dp(34),
                BackColor = fg,
                Padding = new Padding(Dp(8), Dp(4), Dp(8), Dp(2)),
                WrapContents = false,
                AutoScroll = true
            };

            var listHeader = new Panel { Dock = DockStyle.Top, Height = Dp(30), BackColor = fg };
            lblCount = new Label { Dock = DockStyle.Fill, Text = "", Padding = new Padding(Dp(12), Dp(7), 0, 0), ForeColor = Color.Gray, Cursor = Cursors.Hand };
            // Flips the sort order, saves it to config, and lets RefreshList read it back and
            // rebuild the list and the label.
            lblCount.Click += (s3, e3) => { sortByTitle = !sortByTitle; Config.Set("sortBy", sortByTitle ? "title" : "updated"); RefreshList(); };
            listHeader.Controls.Add(lblCount);

            // Docking runs from the last-added control to the first. tagBar therefore takes the
            // topmost strip, listHeader sits under it, and lst fills what remains.
            left.Controls.Add(lst);
            left.Controls.Add(listHeader);
            left.Controls.Add(tagBar);

            // ---------- 右侧：编辑区 ----------
            txtTitle = new TextBox
            {
                Dock = DockStyle.Top,
                BorderStyle = BorderStyle.None,
                Font = new Font("Microsoft YaHei UI", 16f, FontStyle.Bold),
                BackColor = fg
            };
            // Title edits only mark the note dirty; they do not re-render the preview, because the
            // preview title comes from current.Display.
            txtTitle.TextChanged += (s, e) => MarkDirty();

            // Holds the title box and, on its right, the tags box.
            var titleHolder = new Panel { Dock = DockStyle.Top, Height = Dp(54), BackColor = fg, Padding = new Padding(Dp(18), Dp(12), Dp(18), Dp(4)) };

            var titleRight = new Panel { Dock = DockStyle.Right, Width = Dp(230), Padding = new Padding(0, Dp(4), 0, 0) };
            txtTags = new TextBox { Dock = DockStyle.Fill, BorderStyle = BorderStyle.FixedSingle, Font = new Font("Microsoft YaHei UI", 9f), BackColor = Color.FromArgb(248, 248, 249), ForeColor = Color.FromArgb(90, 90, 90) };
            txtTags.TextChanged += (s2, e2) => MarkDirty();
            txtTags.HandleCreated += (s2, e2) => TextBoxExt.PlaceholderTextSafe(txtTags, "标签：用逗号分隔");
            titleRight.Controls.Add(txtTags);

            // titleRight is added last, so it docks first at the right edge, and the title box
            // spreads over the remaining width.
            titleHolder.Controls.Add(txtTitle);
            titleHolder.Controls.Add(titleRight);

            txtBody = new TextBox
            {
                Dock = DockStyle.Fill,
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                BorderStyle = BorderStyle.None,
                AcceptsTab = true,
                Font = EditorFont(),
                BackColor = fg,
                WordWrap = true
            };
            // Body edits both arm the autosave and debounce a preview render. LoadIntoEditor's own
            // text changes are ignored by MarkDirty through the loading flag.
            txtBody.TextChanged += (s, e) => { MarkDirty(); SchedulePreview(); };
            // Editor shortcuts. With KeyPreview on, GlobalKeyDown sees each key first.
            txtBody.KeyDown += BodyKeyDown;
            // Accepts dropped image and text files; see BodyDragEnter and BodyDragDrop.
            txtBody.AllowDrop = true;
            txtBody.DragEnter += BodyDragEnter;
            txtBody.DragDrop += BodyDragDrop;

            var bodyHolder = new Panel { Dock = DockStyle.Fill, BackColor = fg, Padding = new Padding(Dp(18), Dp(4), Dp(12), Dp(8)) };
            bodyHolder.Controls.Add(txtBody);

            // Wraps the body so SetViewMode can hide the editor as a whole in preview mode.
            editorPanel = new Panel { Dock = DockStyle.Fill, BackColor = fg };
            editorPanel.Controls.Add(bodyHolder);

            // 实时预览（WebBrowser 控件）
            preview = new WebBrowser
            {
                Dock = DockStyle.Fill,
                ScriptErrorsSuppressed = true,
                IsWebBrowserContextMenuEnabled = false,
                WebBrowserShortcutsEnabled = false,
                ScrollBarsEnabled = true
            };
            // 链接点击：http(s) 交给系统默认浏览器（点击发生在页面内导航，直接拦截即可）
            preview.Navigating += (s2, e2) =>
            {
                // Navigations with no URL are left alone.
                if (e2.Url == null) return;
                string u = e2.Url.ToString();
                // Only http and https links are cancelled and handed to the shell through
                // Process.Start. The file URI that RenderPreview navigates to, and any other
                // scheme, proceeds inside the control.
                if (u.StartsWith("http://") || u.StartsWith("https://"))
                {
                    e2.Cancel = true;
                    // A failure to start the external browser is ignored; the navigation stays
                    // cancelled either way.
                    try { System.Diagnostics.Process.Start(u); } catch { }
                }
            };
            previewHost = new Panel { Dock = DockStyle.Fill, BackColor = fg };
            previewHost.Controls.Add(preview);
            // Docks to the right, next to previewHost, so dragging it resizes the preview in split
            // mode.
            previewSplitter = new Splitter { Dock = DockStyle.Right, Width = 1, BackColor = mute };

            var docArea = new Panel { Dock = DockStyle.Fill, BackColor = fg };
            // Right-docked for split mode. SetViewMode switches this to Fill for preview-only
            // mode.
            previewHost.Dock = DockStyle.Right;
            // previewHost, added last, docks first at the far right; the splitter lands to its
            // left and editorPanel fills what is left.
            docArea.Controls.Add(editorPanel);
            docArea.Controls.Add(previewSplitter);
            docArea.Controls.Add(previewHost);
            // 分栏时预览被压得太窄，就恢复为可用区域的一半
            docArea.Resize += (s2, e2) =>
            {
                // Only in split mode, and only when the preview has shrunk below 60 dp, it resets
                // to half of docArea. For example, a 900-pixel docArea gives a 450-pixel preview.
                if (viewMode == "split" && previewHost.Width < Dp(60))
                    previewHost.Width = docArea.Width / 2;
            };

            // docArea fills, and titleHolder, added later, docks first along the top.
            var right = new Panel { Dock = DockStyle.Fill, BackColor = fg };
            right.Controls.Add(docArea);                    // Fill
            right.Controls.Add(titleHolder);                // Top

            // ---------- 状态栏 ----------
            lblStatus = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(Dp(12), 0, 0, 0),
                ForeColor = Color.Gray,
                BackColor = Color.FromArgb(247, 247, 248)
            };
            var statusBar = new Panel { Dock = DockStyle.Bottom, Height = Dp(26), BackColor = Color.FromArgb(247, 247, 248) };
            statusBar.Controls.Add(lblStatus);

            // Added in reverse of docking order. statusBar and toolbar dock first and span the
            // full width, then the list and its splitter take the left side, and right fills the
            // centre.
            Controls.Add(right);          // Fill
            Controls.Add(leftSplitter);   // Left
            Controls.Add(left);           // Left（后添加，压在分隔条外侧）
            Controls.Add(toolbar);        // Top
            Controls.Add(statusBar);      // Bottom

            // —— 让工具栏按钮按实际宽度排，避免相互覆盖 ——
            LayoutToolbar();

            // ---------- 自动保存：停下打字 1.2s 就存 ----------
            autoSave.Interval = 1200;
            // Stops itself so it is one-shot. It saves only if dirty is still set, because a note
            // switch or a manual save may already have written the change.
            autoSave.Tick += (s, e) => { autoSave.Stop(); if (dirty) SaveCurrent(); };

            previewTimer.Interval = 450;
            // One-shot render after the 450 ms pause.
            previewTimer.Tick += (s, e) => { previewTimer.Stop(); RenderPreview(); };

            // The startup order matters. The theme comes first; an external file needs the list
            // loaded so it can tell whether the file is already stored; cloud state is loaded
            // before anything checks LoggedIn; the welcome note is written before the final
            // RefreshList shows it.
            Load += (s, e) =>
            {
                ApplyTheme();
                // 从资源管理器 / 关联文件打开的 .md 文件
                if (!string.IsNullOrEmpty(openPath)) { RefreshList(); OpenExternal(openPath); }   // 先载入列表，已在库里的才认得出
                // Must come before AutoSyncOnOpen and the poll timer's first tick, which both read
                // Cloud.LoggedIn.
                Cloud.Load();
                // Writes a sample note only when the store is empty. The returned path is not
                // used; the RefreshList below selects the first note.
                EnsureWelcomeNote();
                // 每日首次打开做一次自动备份（后台线程做，不阻塞界面）
                System.Threading.ThreadPool.QueueUserWorkItem(_ => Backup.RunDaily(store.Dir));
                // 打开就自动拉云端：多终端 / 插件端写过的内容会直接出现在列表里
                AutoSyncOnOpen();
                // Restores the saved mode with persist false, so the value just read is not
                // written straight back.
                SetViewMode(Config.Get("viewMode", "split"), false);
                // Selects and loads the first note when nothing is current yet, and rebuilds the
                // tag bar and the count label.
                RefreshList();
                UpdateLicenseLabel();
                // For an expired trial or a tampered clock, the activation dialog is posted with
                // BeginInvoke, so it opens after Load finishes and the window is on screen.
                if (licStatus.State == LicenseState.TrialExpired || licStatus.State == LicenseState.ClockTampered)
                    BeginInvoke(new Action(ShowActivationIfNeeded));
            };
            FormClosing += (s, e) =>
            {
                // Unsaved edits are written even when the autosave timer has not fired yet.
                if (dirty) SaveCurrent();
                SaveWindowBounds();
                // Unregisters the app-wide filter so its callback no longer reaches this form once
                // it closes.
                if (wheelFilter != null) System.Windows.Forms.Application.RemoveMessageFilter(wheelFilter);
                if (autoSyncTimer != null) { autoSyncTimer.Stop(); autoSyncTimer.Dispose(); }
            };

            // With KeyPreview the form sees key presses before the focused control. This is why
            // GlobalKeyDown leaves Ctrl+F to the body's own find bar.
            KeyPreview = true;
            KeyDown += GlobalKeyDown;

            // 定时检查有没有插件端 / 其它终端的新改动
            autoSyncTimer = new System.Windows.Forms.Timer { Interval = 1500 };
            // Every 1.5 s: skipped when logged out, when there are unsaved edits, or while a sync
            // runs. Otherwise the change check runs on the thread pool, and a positive answer
            // posts AutoSyncOnOpen back to the UI thread.
            autoSyncTimer.Tick += (s2, e2) =>
            {
                if (!Cloud.LoggedIn || dirty || syncing) return;
                System.Threading.ThreadPool.QueueUserWorkItem(_ =>
                {
                    if (Cloud.HasChanges())
                    {
                        // BeginInvoke throws once the window handle is gone; that case is
                        // swallowed.
                        try { BeginInvoke(new Action(AutoSyncOnOpen)); } catch { }
                    }
                });
            };
            autoSyncTimer.Start();

            // Ctrl+滚轮 缩放 —— 用消息过滤器接住鼠标指针下的 WebBrowser / 编辑框
            wheelFilter = new WheelFilter(p => HandleCtrlWheelAt(p));
            // The filter calls HandleCtrlWheelAt with the screen position of a Ctrl+wheel event.
            System.Windows.Forms.Application.AddMessageFilter(wheelFilter);
        }

        // 按按钮宽度排布工具栏，避免按钮相互覆盖
        // 布局规则：左侧业务按钮从左往右紧凑排（新建、删除、导出、设置、账号、大纲、置顶），
        // 视图切换按钮（编辑 / 分栏 / 预览）紧跟其后、中间留一个空档
        private void LayoutToolbar()
        {
            // Lays the buttons out left to right with an 8 dp gap. At 100 % scale with 72-pixel
            // buttons, the business buttons start at 10, 90 … 490; the mode group then starts at
            // 570 + 14 = 584, and the mode buttons sit at 584, 658 and 732.
            int gap = Dp(8), pad = Dp(10), topPad = Dp(7);
            // 业务按钮
            int x = pad;
            foreach (var b in new[] { btnNew, btnDel, btnExport, btnSettings, btnAccount, btnOutline, btnPin })
            {
                b.Left = x; b.Top = topPad;
                x = b.Right + gap;
            }
            // 视图切换
            x += Dp(14);
            foreach (var b in new[] { btnModeEdit, btnModeSplit, btnModePreview })
            {
                b.Left = x; b.Top = topPad;
                x = b.Right + Dp(2);
            }
        }

        /// <summary>
        /// Flat, borderless button with a hand cursor at a scaled 72×30 size; callers attach the
        /// click handler.
        /// </summary>
        private Button MakeButton(string text, Color back, Color fore)
        {
            return new Button
            {
                Text = text,
                Width = Dp(72),
                Height = Dp(30),
                FlatStyle = FlatStyle.Flat,
                BackColor = back,
                ForeColor = fore,
                Font = new Font("Microsoft YaHei UI", 9.5f),
                Cursor = Cursors.Hand,
                FlatAppearance = { BorderSize = 0 }
            };
        }

        // ---------------------------------------------------------------
        // 主题
        // ---------------------------------------------------------------
        private void ApplyTheme()
        {
            // Reads the theme once and repaints only the form background, body, title, list,
            // preview host and editor panel. Toolbar, tag bar, status bar and tags box keep the
            // colours set in the constructor.
            bool dark = Dark;
            var fg = dark ? Color.FromArgb(30, 31, 34) : Color.White;
            var textColor = dark ? Color.FromArgb(227, 227, 227) : Color.FromArgb(32, 32, 32);
            var bg = dark ? Color.FromArgb(24, 25, 28) : Color.FromArgb(250, 250, 250);
            BackColor = bg;
            txtBody.BackColor = fg; txtBody.ForeColor = textColor;
            txtTitle.BackColor = fg; txtTitle.ForeColor = textColor;
            lst.BackColor = fg;
            previewHost.BackColor = fg;
            editorPanel.BackColor = fg;
        }

        // ---------- 视图模式 ----------
        // mode: edit（只编辑）/ split（编辑 + 预览）/ preview（只预览）
        private void SetViewMode(string mode, bool persist = true)
        {
            // Any unknown mode, for example a damaged config value, falls back to "split".
            if (mode != "edit" && mode != "split" && mode != "preview") mode = "split";
            viewMode = mode;
            // The editor is hidden only in preview mode, the preview only in edit mode, and the
            // splitter shows only in split mode.
            editorPanel.Visible = mode != "preview";
            previewHost.Visible = mode != "edit";
            previewSplitter.Visible = mode == "split";
            if (mode == "split")
            {
                previewHost.Dock = DockStyle.Right;
                // Restores a usable width when the preview is under 120 dp. A top-level form has
                // no Parent, so the 1180 dp default is used; at 100 % that gives max(260, 590 −
                // 150) = 440 pixels.
                if (previewHost.Width < Dp(120)) previewHost.Width = Math.Max(Dp(260), (Parent != null ? Width : Dp(1180)) / 2 - Dp(150));
                // The splitter docks right as well, and sits just left of the preview because of
                // the order in which the controls were added.
                previewSplitter.Dock = DockStyle.Right;
            }
            else if (mode == "preview")
            {
                // Preview-only mode lets the preview take the whole document area.
                previewHost.Dock = DockStyle.Fill;
            }
            // Applies the Dock and visibility changes right away instead of waiting for the next
            // layout pass.
            PerformLayout();
            HlButton(btnModeEdit, mode == "edit");
            HlButton(btnModeSplit, mode == "split");
            HlButton(btnModePreview, mode == "preview");
            // Start-up passes persist false; clicks and Ctrl+E save the new mode.
            if (persist) Config.Set("viewMode", mode);
            // SchedulePreview and RenderPreview skip work while the preview is hidden, so the view
            // is redrawn as soon as it becomes visible.
            if (mode != "edit") RenderPreview();
        }
        /// <summary>
        /// Highlight colours match the initial styling of btnModeSplit, and the plain colours match
        /// MakeButton's grey style.
        /// </summary>
        private static void HlButton(Button b, bool on)
        {
            b.BackColor = on ? Color.FromArgb(224, 234, 252) : Color.FromArgb(244, 244, 245);
            b.ForeColor = on ? Color.FromArgb(21, 90, 200) : Color.FromArgb(60, 60, 60);
        }

        // ---------------------------------------------------------------
        // 笔记列表项绘制
        // ---------------------------------------------------------------
        private void DrawListItem(object sender, DrawItemEventArgs e)
        {
            // The ListBox can ask to draw index −1, for example when it is empty; such calls draw
            // nothing.
            if (e.Index < 0 || e.Index >= lst.Items.Count) return;
            Note n = (Note)lst.Items[e.Index];
            // The selected row gets a tinted background and a blue title, with different shades
            // for dark and light themes.
            bool sel = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
            bool dark = Dark;
            using (SolidBrush back = new SolidBrush(sel ? (dark ? Color.FromArgb(43, 51, 66) : Color.FromArgb(232, 240, 254)) : lst.BackColor))
            {
                e.Graphics.FillRectangle(back, e.Bounds);
            }

            Color titCol = sel ? (dark ? Color.FromArgb(138, 180, 255) : Color.FromArgb(21, 90, 200)) : (dark ? Color.FromArgb(230, 230, 230) : Color.FromArgb(32, 32, 32));
            Color subCol = dark ? Color.FromArgb(140, 143, 148) : Color.FromArgb(140, 140, 140);
            // Two text rows inside the 46 dp item: the title at +8 dp and the subtitle at +26 dp,
            // inset 14 dp on the left and 10 dp on the right.
            Rectangle tr = new Rectangle(e.Bounds.X + Dp(14), e.Bounds.Y + Dp(8), e.Bounds.Width - Dp(24), Dp(20));
            Rectangle sbr = new Rectangle(e.Bounds.X + Dp(14), e.Bounds.Y + Dp(26), e.Bounds.Width - Dp(24), Dp(18));

            // Any non-zero Pinned value shows a star before the title.
            string star = n.Pinned != 0 ? "★ " : "";
            TextRenderer.DrawText(e.Graphics, star + n.Display, new Font("Microsoft YaHei UI", 10f), tr, titCol,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
            // The subtitle is the update time as month-day hour:minute, followed by the body
            // summary from FirstLine when there is one.
            string sub = n.Updated.ToString("MM-dd HH:mm");
            string body = FirstLine(n.Body);
            if (body.Length > 0) sub = sub + "　" + body;
            TextRenderer.DrawText(e.Graphics, sub, new Font("Microsoft YaHei UI", 8.5f), sbr, subCol,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
        }

        /// <summary>
        /// Returns the first non-blank body line with leading markdown markers removed, cut to 26
        /// characters. A heading is skipped only when it is the very first line. For example, "#
        /// Plan\n\n- buy milk" gives "buy milk", while a later "## Steps" gives "Steps".
        /// </summary>
        private static string FirstLine(string body)
        {
            if (string.IsNullOrEmpty(body)) return "";
            // Splitting on \n leaves \r at the end of CRLF lines; the Trim below removes it.
            string[] rows = body.Split('\n');
            for (int i = 0; i < rows.Length; i++)
            {
                string s = rows[i].Trim();
                if (s.Length == 0) continue;
                if (i == 0 && s.StartsWith("#")) continue;          // 首行标题不重复作为摘要
                s = s.TrimStart('#', '-', '*', '>', ' ').Trim();
                return s.Length > 26 ? s.Substring(0, 26) : s;
            }
            return "";
        }

        // ---------------------------------------------------------------
        // 列表
        // ---------------------------------------------------------------
        private void RefreshTagBar()
        {
            // Collects distinct trimmed tags from all notes in first-seen order. It splits on both
            // the ASCII comma and the full-width comma, and matches case-sensitively.
            var tags = new List<string>();
            foreach (var n in all)
            {
                foreach (var t in (n.Tags ?? "").Split(new[] { ',', '，' }, StringSplitOptions.RemoveEmptyEntries))
                    if (!tags.Contains(t.Trim())) tags.Add(t.Trim());
            }
            tagBar.SuspendLayout();
            // All chips are rebuilt from scratch on each call, so the active highlight follows
            // tagFilter.
            tagBar.Controls.Clear();
            // The fixed first chip stands for all notes and is active when no filter is set.
            tagBar.Controls.Add(TagChip("全部", tagFilter == ""));
            foreach (var t in tags) tagBar.Controls.Add(TagChip(t, tagFilter == t));
            tagBar.ResumeLayout();
        }

        /// <summary>
        /// The width grows by 13 dp per character with a 44 dp minimum. For example, a 4-character
        /// tag gets 18 + 52 = 70 dp, and a 1-character tag gets 44 dp.
        /// </summary>
        private Button TagChip(string text, bool active)
        {
            var b = new Button
            {
                Text = text,
                AutoSize = false,
                Width = Dp(Math.Max(44, 18 + text.Length * 13)),   // 比实际渲染宽略宽，避免任何文字被裁掉
                Height = Dp(24),
                Margin = new Padding(0, 0, Dp(6), 0),
                FlatStyle = FlatStyle.Flat,
                BackColor = active ? Color.FromArgb(37, 99, 235) : Color.FromArgb(244, 244, 245),
                ForeColor = active ? Color.White : Color.FromArgb(90, 90, 90),
                Font = new Font("Microsoft YaHei UI", 8.5f),
                Cursor = Cursors.Hand,
                FlatAppearance = { BorderSize = 0 }
            };
            // Clicking the show-all chip clears the filter; any other chip filters by its text.
            // The tag bar and the list are then both rebuilt.
            b.Click += (s, e) => { tagFilter = text == "全部" ? "" : text; RefreshTagBar(); RefreshList(); };
            return b;
        }

        /// <summary>
        /// Reloads every note from disk, rebuilds the tag bar, filters by search text and tag,
        /// sorts, and refills the list under the loading flag. It then tries to keep the current
        /// note selected by file path, or selects the first note when none is current.
        /// </summary>
        private void RefreshList()
        {
            string q = txtSearch.Text;
            // The path is captured before the reload, because LoadAll creates new Note objects and
            // the old reference can no longer be matched by identity.
            string keepPath = current != null ? current.FilePath : null;
            all.Clear();
            all.AddRange(store.LoadAll());
            RefreshTagBar();
            // Re-reads the sort order so a change written elsewhere is honoured.
            sortByTitle = Config.Get("sortBy", "updated") == "title";
            var filtered = all.Where(n => NoteStore.Matches(n, q) && MatchesTag(n)).ToList();
            // 置顶的排最前，同一组里按当前排序规则
            filtered.Sort((a, b) =>
            {
                // Pinned notes come first. Within each group the notes sort by display title in
                // current-culture order, or by update time with the newest first.
                int ap = a.Pinned != 0 ? 1 : 0, bp = b.Pinned != 0 ? 1 : 0;
                if (ap != bp) return bp.CompareTo(ap);
                return sortByTitle ? string.Compare(a.Display, b.Display, StringComparison.CurrentCulture) : b.Updated.CompareTo(a.Updated);
            });

            // Clearing and refilling the items can raise SelectedIndexChanged; loading keeps
            // SwitchNote from saving or loading during that.
            loading = true;
            lst.BeginUpdate();
            lst.Items.Clear();
            foreach (var n in filtered) lst.Items.Add(n);
            lst.EndUpdate();
            loading = false;

            // The label shows the count, the active tag if any, and the sort order, and reminds
            // the user that clicking it switches the order.
            string filterTxt = tagFilter.Length > 0 ? "　·　标签：" + tagFilter : "";
            lblCount.Text = filtered.Count + " 篇" + filterTxt + "　·　按" + (sortByTitle ? "标题" : "更新时间") + "排序（点这里切换）";

            // 尽量保持当前选中
            if (keepPath != null)
            {
                // When the note is still listed, current is swapped for the freshly loaded object,
                // so later saves write through the instance the list displays.
                int idx = filtered.FindIndex(n => n.FilePath == keepPath);
                if (idx >= 0)
                {
                    loading = true;
                    lst.SelectedIndex = idx;
                    Note old = current;
                    current = filtered[idx];
                    loading = false;
                    // 文件被同步改过、编辑器里没有未存的改动 → 重新载入，免得旧内容被自动保存写回去
                    if (!dirty && (old.Title != current.Title || old.Tags != current.Tags || old.Body != current.Body)) LoadIntoEditor(current);
                    return;
                }
            }
            // When the current note is filtered out but other notes remain, neither branch runs
            // and the editor keeps showing that note.
            if (filtered.Count > 0 && current == null)
            {
                loading = true;
                lst.SelectedIndex = 0;
                current = filtered[0];
                LoadIntoEditor(current);
                loading = false;
            }
            else if (filtered.Count == 0)
            {
                if (dirty) SaveCurrent();   // 清空编辑器之前先落盘
                current = null;
                LoadIntoEditor(null);
            }
        }

        /// <summary>
        /// An empty filter passes every note. Otherwise the match is an exact, case-sensitive
        /// comparison against each trimmed tag.
        /// </summary>
        private bool MatchesTag(Note n)
        {
            if (tagFilter.Length == 0) return true;
            foreach (var t in (n.Tags ?? "").Split(new[] { ',', '，' }, StringSplitOptions.RemoveEmptyEntries))
                if (t.Trim() == tagFilter) return true;
            return false;
        }

        /// <summary>
        /// Runs on user selection changes only. Pending edits are saved into the old current note
        /// before current is replaced.
        /// </summary>
        private void SwitchNote()
        {
            if (loading) return;
            if (dirty) SaveCurrent();   // 切走之前先落盘
            // The selection can be cleared, leaving no item; that case changes nothing.
            Note n = lst.SelectedItem as Note;
            if (n == null) return;
            current = n;
            LoadIntoEditor(n);
        }

        /// <summary>
        /// Fills the editor from a note, or clears it and disables title and body for null; the
        /// tags box stays enabled. Fields are set under loading so they do not mark the note dirty.
        /// Carets go back to the start, dirty is cleared, and the status and preview are refreshed.
        /// </summary>
        private void LoadIntoEditor(Note n)
        {
            loading = true;
            if (n == null)
            {
                txtTitle.Text = "";
                txtTags.Text = "";
                txtBody.Text = "";
                txtTitle.Enabled = false;
                txtBody.Enabled = false;
            }
            else
            {
                txtTitle.Enabled = true;
                txtBody.Enabled = true;
                txtTitle.Text = n.Title;
                txtTags.Text = n.Tags;
                txtBody.Text = n.Body;
                txtBody.SelectionStart = 0;
                txtBody.SelectionLength = 0;
                txtTitle.SelectionStart = 0;
                txtTitle.SelectionLength = 0;
            }
            loading = false;
            // The freshly loaded text matches the note, so there is nothing to save.
            dirty = false;
            UpdateStatus();
            // Renders immediately instead of through the debounce timer, so the preview never
            // shows the previous note.
            RenderPreview();
        }

        // 把当前编辑的 Markdown 渲染成 HTML，交给 WebBrowser 显示
        private void RenderPreview()
        {
            // Does nothing while the preview is hidden. SetViewMode renders again when it is
            // shown.
            if (!previewHost.Visible) return;
            string body = txtBody.Text ?? "";
            // The preview font size is the body size times the zoom, truncated to an int. For
            // example, 15 × 1.3 = 19.5 gives 19.
            string html = Markdown.ToHtml(body, current != null ? current.Display : "", (int)(BodyFontSize * previewZoom), Dark);
            html = RewriteImageSources(html);
            try
            {
                // The page is written as UTF-8 without BOM to a hidden file in the notes directory
                // that every render overwrites, then opened by file URI. The Navigating handler
                // lets that URI through because it is not http(s).
                string tmp = System.IO.Path.Combine(store.Dir, ".zy-preview.html");
                System.IO.File.WriteAllText(tmp, html, new System.Text.UTF8Encoding(false));
                preview.Navigate(new Uri(tmp).AbsoluteUri);
            }
            catch
            {
                // 落盘失败就退回直写 DocumentText
                try { preview.DocumentText = html; } catch { }
            }
        }

        // 把 src="images/xxx.png" 这种本地图片内联成 data URI，
        // 并且：图片本地缺失时先从云端补一份下来
        private string RewriteImageSources(string html)
        {
            // Every src="…" attribute that is not http, https or data is resolved against the
            // notes directory and replaced with a base64 data URI. Files missing under images/ are
            // first fetched from the cloud when logged in. Any failure leaves the attribute
            // unchanged, and a failure of the whole pass returns the HTML as given.
            try
            {
                string baseDir = store.Dir;
                return System.Text.RegularExpressions.Regex.Replace(html, "src=\"([^\"]+)\"", m =>
                {
                    string u = m.Groups[1].Value;
                    // Remote and already-inlined sources are left as they are.
                    if (u.StartsWith("http://") || u.StartsWith("https://") || u.StartsWith("data:")) return m.Value;
                    try
                    {
                        // Forward slashes become the platform separator, and GetFullPath folds any
                        // ".." segments before the existence check.
                        string full = System.IO.Path.GetFullPath(System.IO.Path.Combine(baseDir, u.Replace('/', System.IO.Path.DirectorySeparatorChar)));
                        // The download is tried only for images/ paths that still resolve inside
                        // the images folder after normalisation, so a path such as images/../x.png
                        // is never written.
                        if (!System.IO.File.Exists(full))
                        {
                            // 本地没有 → 按文件名去云端拉
                            if (u.StartsWith("images/", StringComparison.OrdinalIgnoreCase) && Cloud.LoggedIn
                                && IsUnderDir(System.IO.Path.Combine(baseDir, "images"), full))
                            {
                                try
                                {
                                    // Substring(7) strips the "images/" prefix, so "images/a.png"
                                    // requests "a.png". A null or empty reply writes nothing, and
                                    // a download error is ignored.
                                    byte[] b = Cloud.GetFile(u.Substring(7));
                                    if (b != null && b.Length > 0)
                                    {
                                        string d = System.IO.Path.GetDirectoryName(full);
                                        if (!string.IsNullOrEmpty(d)) System.IO.Directory.CreateDirectory(d);
                                        System.IO.File.WriteAllBytes(full, b);
                                    }
                                }
                                catch { }
                            }
                            if (!System.IO.File.Exists(full)) return m.Value;   // 实在找不到再留原样
                        }
                        // 把本地图片直接编码成 data URI 内嵌进页面
                        var fi = new System.IO.FileInfo(full);
                        // 8 × 1024 × 1024 = 8,388,608 bytes. Anything larger gets an empty src
                        // plus a tooltip instead of being inlined.
                        if (fi.Length > 8 * 1024 * 1024) return "src=\"\" title=\"图片过大，未内联预览\"";
                        string ext = System.IO.Path.GetExtension(full).ToLowerInvariant();
                        // The MIME type is chosen by extension only, with png, jpeg, gif and bmp
                        // recognised. Anything else is labelled application/octet-stream.
                        string mime = ext == ".png" ? "image/png" : ext == ".jpg" || ext == ".jpeg" ? "image/jpeg" : ext == ".gif" ? "image/gif" : ext == ".bmp" ? "image/bmp" : "application/octet-stream";
                        string b64 = Convert.ToBase64String(System.IO.File.ReadAllBytes(full));
                        return "src=\"data:" + mime + ";base64," + b64 + "\"";
                    }
                    catch { return m.Value; }
                });
            }
            catch { return html; }
        }

        /// <summary>
        /// Restarts the 450 ms timer on every body change, so continuous typing renders only once,
        /// 450 ms after the last key. Nothing is scheduled while the preview is hidden.
        /// </summary>
        private void SchedulePreview()
        {
            if (!previewHost.Visible) return;
            previewTimer.Stop();
            previewTimer.Start();
        }

        // ---------------------------------------------------------------
        // 保存
        // ---------------------------------------------------------------
        private void MarkDirty()
        {
            // Ignored while the code itself is filling controls, and when no note is open, such as
            // with an empty list.
            if (loading || current == null) return;
            dirty = true;
            autoSave.Stop();
            autoSave.Start();
            // Replaced by the saved message once SaveCurrent succeeds.
            lblStatus.Text = "编辑中…";
        }

        /// <summary>
        /// Copies the trimmed title and tags and the raw body into current, then writes it through
        /// the store. A new note rebuilds the whole list so it appears and sorts; an existing note
        /// only repaints its row and the tag bar. On failure dirty stays set, so the next note
        /// switch or the window closing tries again.
        /// </summary>
        private void SaveCurrent()
        {
            if (current == null) return;
            current.Title = txtTitle.Text.Trim();
            current.Tags = txtTags.Text.Trim();
            current.Body = txtBody.Text;
            // Checked before store.Save, so a note that had no file path still counts as new after
            // the save.
            bool wasNew = current.IsNew || string.IsNullOrEmpty(current.FilePath);
            try
            {
                store.Save(current);
                dirty = false;
                lblStatus.Text = "已保存 " + DateTime.Now.ToString("HH:mm:ss") + "　·　" + Path.GetFileName(current.FilePath);
                // Cloud pushes go through a 500 ms debounce instead of happening on every save.
                if (Cloud.LoggedIn) QueuePush();
                // 新笔记要重建列表，否则只刷新当前项和标签栏
                if (wasNew)
                {
                    loading = true;
                    RefreshList();
                    loading = false;
                }
                else
                {
                    int idx = lst.SelectedIndex;
                    if (idx >= 0)
                    {
                        loading = true;
                        // Putting the same object back into its slot makes the ListBox repaint
                        // that row with the new title and summary.
                        lst.Items[idx] = current;   // 强制刷新该项
                        loading = false;
                    }
                    RefreshTagBar();
                }
            }
            catch (Exception ex)
            {
                // The error is shown only in the status bar; no dialog interrupts typing.
                lblStatus.Text = "保存失败：" + ex.Message;
            }
        }

        private void UpdateStatus()
        {
            // Counts UTF-16 characters in the body, line breaks included. The license state and
            // the logged-in account name follow.
            int len = txtBody.TextLength;
            string lic;
            if (licStatus.State == LicenseState.FreePromo) lic = "永久免费";
            else if (licStatus.State == LicenseState.Activated) lic = "已激活";
            else if (licStatus.State == LicenseState.TrialValid) lic = "试用剩余 " + licStatus.DaysLeft + " 天";
            else lic = "未激活";
            string acct = Cloud.LoggedIn ? "　·　账号 " + Cloud.Account : "";
            lblStatus.Text = len + " 字　·　" + lic + "　·　自动保存已开启" + acct;
        }

        private void UpdateLicenseLabel()
        {
            // The window title carries a suffix only for free-promotion and activated licenses.
            Text = licStatus.State == LicenseState.FreePromo ? "展翼笔记　—　永久免费"
                : licStatus.State == LicenseState.Activated ? "展翼笔记（已激活）" : "展翼笔记";
        }

        /// <summary>
        /// Compares full paths case-insensitively against the loaded notes. A file already in the
        /// store is just selected. Any other file is read, saved as a new note in the store, and
        /// opened, so the outside file itself is never edited.
        /// </summary>
        private void OpenExternal(string path)
        {
            try
            {
                string full = Path.GetFullPath(path);
                // 已在库里 → 直接选中
                var hit = all.FirstOrDefault(x => string.Equals(Path.GetFullPath(x.FilePath), full, StringComparison.OrdinalIgnoreCase));
                if (hit != null)
                {
                    // The displayed list can differ from all because of filters; if the hit is
                    // filtered out, nothing is selected or loaded.
                    int idx = lst.Items.Cast<Note>().ToList().FindIndex(x => x.FilePath == hit.FilePath);
                    if (idx >= 0) { loading = true; lst.SelectedIndex = idx; loading = false; current = hit; LoadIntoEditor(hit); }
                    return;
                }
                // 不在笔记目录里 → 复制一份进库
                var n = NoteStore.Load(full);
                // The title comes from the file, or from its name without extension when blank.
                // For example, C:\docs\plan.md with no title gives "plan". Both timestamps are set
                // to now.
                var fresh = new Note { Title = string.IsNullOrWhiteSpace(n.Title) ? Path.GetFileNameWithoutExtension(full) : n.Title, Tags = n.Tags, Body = n.Body, Created = DateTime.Now, Updated = DateTime.Now, IsNew = true };
                store.Save(fresh);
                // Clearing the search text also runs RefreshList through its TextChanged handler,
                // before the explicit refresh below.
                tagFilter = ""; txtSearch.Text = "";
                RefreshList();
                int idx2 = lst.Items.Cast<Note>().ToList().FindIndex(x => x.FilePath == fresh.FilePath);
                if (idx2 >= 0) { loading = true; lst.SelectedIndex = idx2; loading = false; }
                // current is set to the object that was saved, which may be a different instance
                // from the one now shown in the list.
                current = fresh; LoadIntoEditor(fresh);
                lblStatus.Text = "已导入外部文件：" + Path.GetFileName(full);
            }
            catch (Exception ex)
            {
                MessageBox.Show("打开文件失败：" + ex.Message, "展翼笔记");
            }
        }

        /// <summary>
        /// Toggles Pinned between 0 and 1. SaveCurrent also writes any editor changes, and
        /// RefreshList re-sorts so pinned notes move to the top.
        /// </summary>
        private void TogglePinCurrent()
        {
            if (current == null) { MessageBox.Show("先选中一篇笔记。"); return; }
            current.Pinned = current.Pinned != 0 ? 0 : 1;
            SaveCurrent();
            RefreshList();
            lblStatus.Text = current.Pinned != 0 ? "已置顶" : "已取消置顶";
        }

        // 大纲：按 Markdown 的 # 标题列出本文结构，双击直接跳过去
        private void ShowOutline()
        {
            // Scans body lines for headings of one to six leading # characters, records each line
            // index, and indents the text two spaces per level below 1. For example, "### Risks"
            // becomes "    Risks".
            if (current == null) { MessageBox.Show("先选中一篇笔记。"); return; }
            string[] lines = (txtBody.Text ?? "").Split('\n');
            var headings = new List<Tuple<int, string>>();   // (行号, 显示文本)
            for (int i = 0; i < lines.Length; i++)
            {
                string raw = lines[i].TrimStart();
                if (!raw.StartsWith("#")) continue;
                int lv = 0;
                while (lv < raw.Length && raw[lv] == '#') lv++;
                // Runs of seven or more # are not headings and are skipped.
                if (lv == 0 || lv > 6) continue;
                string text = raw.Substring(lv).Trim();
                // A bare "#" with no text is skipped.
                if (text.Length == 0) continue;
                headings.Add(Tuple.Create(i, new string(' ', (lv - 1) * 2) + text));
            }
            if (headings.Count == 0) { MessageBox.Show("这篇笔记还没有标题（用 # 开头就是标题）。"); return; }

            using (Form dlg = new Form())
            {
                dlg.Text = "大纲";
                dlg.Width = 420;
                dlg.Height = 460;
                dlg.StartPosition = FormStartPosition.CenterParent;
                dlg.Font = new System.Drawing.Font("Microsoft YaHei UI", 10f);
                var lb = new ListBox { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, IntegralHeight = false };
                foreach (var h in headings) lb.Items.Add(h.Item2);
                lb.DoubleClick += (s2, e2) =>
                {
                    if (lb.SelectedIndex < 0) return;
                    int lineNo = headings[lb.SelectedIndex].Item1;
                    int pos = 0;
                    for (int i = 0; i < lineNo && i < lines.Length; i++) pos += lines[i].Length + 1;
                    // Clamped so the offset never passes the end of the text.
                    txtBody.SelectionStart = Math.Min(pos, txtBody.TextLength);
                    txtBody.SelectionLength = 0;
                    txtBody.ScrollToCaret();
                    txtBody.Focus();
                    dlg.Close();
                };
                dlg.Controls.Add(lb);
                // Modal over the main window; a double-click moves the caret and closes it.
                dlg.ShowDialog(this);
            }
        }

        // ---------------------------------------------------------------
        // 新建 / 删除 / 导出
        // ---------------------------------------------------------------
        private void NewNote()
        {
            // Needs a usable license and saves pending edits first. The new note is written to
            // disk at once so it has a file path. Filters are then cleared so it is visible, and
            // the list's own copy is selected and loaded with the title selected for typing.
            if (!EnsureUsable()) return;
            if (dirty) SaveCurrent();
            var n = new Note { Title = "未命名笔记", Created = DateTime.Now, Updated = DateTime.Now, IsNew = true };
            try
            {
                store.Save(n);
            }
            catch (Exception ex)
            {
                MessageBox.Show("无法新建：" + ex.Message);
                return;
            }
            tagFilter = "";
            txtSearch.Text = "";
            RefreshList();
            int idx = lst.Items.Cast<Note>().ToList().FindIndex(x => x.FilePath == n.FilePath);
            // The editor is bound to the instance stored in the list, so row repaints in
            // SaveCurrent show later edits.
            if (idx >= 0) { loading = true; lst.SelectedIndex = idx; loading = false; n = (Note)lst.Items[idx]; }   // 编辑列表里的那一份
            current = n;
            LoadIntoEditor(n);
            txtTitle.Focus();
            txtTitle.SelectAll();
        }

        /// <summary>
        /// After confirmation, copies the file into the app's trash folder with a yyyyMMdd-HHmmss-
        /// prefix, then sends it to the recycle bin. A failed copy is ignored, but a failed delete
        /// aborts. Pending edits are discarded, the list is refreshed, and the cloud is told the
        /// deleted file name.
        /// </summary>
        private void DeleteNote()
        {
            if (current == null) return;
            var r = MessageBox.Show("删除《" + current.Display + "》？\n文件会被移到回收站。", "删除笔记",
                MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
            if (r != DialogResult.OK) return;
            string deletedName = Path.GetFileName(current.FilePath);
            try
            {
                // 内部留一份副本到本地废纸篓
                try
                {
                    string trash = Path.Combine(Config.DataDir, "trash");
                    Directory.CreateDirectory(trash);
                    // The timestamp prefix keeps repeated deletions of the same name from
                    // overwriting one another.
                    string dst = Path.Combine(trash, DateTime.Now.ToString("yyyyMMdd-HHmmss-") + Path.GetFileName(current.FilePath));
                    File.Copy(current.FilePath, dst, true);
                    File.SetLastWriteTime(dst, DateTime.Now);   // 回收站按它显示删除时间
                } catch { }
                if (File.Exists(current.FilePath))
                    Microsoft.VisualBasic.FileIO.FileSystem.DeleteFile(current.FilePath,
                        Microsoft.VisualBasic.FileIO.UIOption.OnlyErrorDialogs, Microsoft.VisualBasic.FileIO.RecycleOption.SendToRecycleBin);
            }
            catch (Exception ex)
            {
                MessageBox.Show("删除失败：" + ex.Message);
                return;
            }
            // dirty is cleared without saving, so edits made to the deleted note are dropped.
            current = null;
            dirty = false;
            // With current null, RefreshList selects the first remaining note, or empties the
            // editor when none is left.
            RefreshList();
            // 让云端也马上知道这篇删掉了，免得别的终端下次同步时又把它拉回来
            try { if (Cloud.LoggedIn && deletedName.Length > 0) Cloud.PushDeleted(deletedName); } catch { }
        }

        /// <summary>
        /// A new context menu is built on each click and shown just under the export button.
        /// </summary>
        private void ShowExportMenu()
        {
            var menu = new ContextMenuStrip();
            menu.Items.Add("导出为 Markdown (.md)", null, (s, e) => Export(false));
            menu.Items.Add("导出为网页 (.html)", null, (s, e) => Export(true));
            menu.Items.Add("导出全部笔记（zip）", null, (s, e) => ExportAllZip());
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("在资源管理器中打开笔记目录", null, (s, e) => { try { System.Diagnostics.Process.Start("explorer.exe", store.Dir); } catch { } });
            menu.Items.Add("打开回收站（可恢复误删）", null, (s, e) =>
            {
                using (var dlg = new TrashForm(store.Dir))
                {
                    dlg.ShowDialog(this);
                    // The list is refreshed only when the trash dialog reports restored notes.
                    if (dlg.RestoredCount > 0) { RefreshList(); lblStatus.Text = "已从回收站恢复 " + dlg.RestoredCount + " 条"; }
                }
            });
            menu.Items.Add("打开废纸篓目录", null, (s, e) =>
            {
                try { string t = System.IO.Path.Combine(Config.DataDir, "trash"); System.IO.Directory.CreateDirectory(t); System.Diagnostics.Process.Start("explorer.exe", t); } catch { }
            });
            menu.Items.Add("打开自动备份目录", null, (s, e) =>
            {
                try { string b = System.IO.Path.Combine(Config.DataDir, "backups"); System.IO.Directory.CreateDirectory(b); System.Diagnostics.Process.Start("explorer.exe", b); } catch { }
            });
            menu.Show(btnExport, new Point(0, btnExport.Height));
        }

        /// <summary>
        /// LoadAll is used only to refuse an empty store. The zip holds the top-level .md files
        /// flat and every file in images/ under an images/ prefix. The reported count covers only
        /// the .md files.
        /// </summary>
        private void ExportAllZip()
        {
            var notes = store.LoadAll();
            if (notes.Count == 0) { MessageBox.Show("还没有笔记。"); return; }
            using (SaveFileDialog sfd = new SaveFileDialog())
            {
                sfd.FileName = "展翼笔记-" + DateTime.Now.ToString("yyyyMMdd") + ".zip";
                sfd.Filter = "压缩包 (*.zip)|*.zip";
                if (sfd.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    if (System.IO.File.Exists(sfd.FileName)) System.IO.File.Delete(sfd.FileName);
                    using (var fs = new System.IO.FileStream(sfd.FileName, System.IO.FileMode.Create))
                    using (var zip = new System.IO.Compression.ZipArchive(fs, System.IO.Compression.ZipArchiveMode.Create))
                    {
                        int count = 0;
                        // Only the top level of the notes directory is searched; subfolders other
                        // than images are not included.
                        foreach (string f in System.IO.Directory.GetFiles(store.Dir, "*.md"))
                        {
                            zip.CreateEntryFromFile(f, System.IO.Path.GetFileName(f), System.IO.Compression.CompressionLevel.Optimal);
                            count++;
                        }
                        string imgDir = System.IO.Path.Combine(store.Dir, "images");
                        if (System.IO.Directory.Exists(imgDir))
                        {
                            foreach (string f in System.IO.Directory.GetFiles(imgDir))
                                zip.CreateEntryFromFile(f, "images/" + System.IO.Path.GetFileName(f), System.IO.Compression.CompressionLevel.Optimal);
                        }
                        lblStatus.Text = "已导出 " + count + " 篇到 " + System.IO.Path.GetFileName(sfd.FileName);
                    }
                }
                catch (Exception ex) { MessageBox.Show("导出失败：" + ex.Message); }
            }
        }

        /// <summary>
        /// Characters not allowed in file names become underscores in the suggested name, for
        /// example "a/b: c" becomes "a_b_ c". Both formats export the editor's current text,
        /// including unsaved edits.
        /// </summary>
        private void Export(bool asHtml)
        {
            if (current == null) { MessageBox.Show("先选一篇笔记。"); return; }
            string baseName = current.Display;
            foreach (char c in Path.GetInvalidFileNameChars()) baseName = baseName.Replace(c, '_');
            using (SaveFileDialog sfd = new SaveFileDialog())
            {
                sfd.FileName = baseName + (asHtml ? ".html" : ".md");
                sfd.Filter = asHtml ? "网页 (*.html)|*.html" : "Markdown (*.md)|*.md";
                if (sfd.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    if (asHtml)
                    {
                        // HTML export always uses the light theme at the base font size, without
                        // the preview zoom and without inlined images.
                        string doc = Markdown.ToHtml(txtBody.Text, current.Display, BodyFontSize, false);
                        File.WriteAllText(sfd.FileName, doc, new System.Text.UTF8Encoding(false));
                    }
                    else
                    {
                        // 原样输出正文（最常用、可与 Obsidian 等互通）
                        File.WriteAllText(sfd.FileName, txtBody.Text ?? "", new System.Text.UTF8Encoding(false));
                    }
                    lblStatus.Text = "已导出 " + sfd.FileName;
                }
                catch (Exception ex)
                {
                    MessageBox.Show("导出失败：" + ex.Message);
                }
            }
        }

        /// <summary>
        /// On OK, saves font size and theme and applies the editor font. When the notes directory
        /// changed, pending edits are saved into the old store before switching the store and
        /// config. The theme, list, preview and status are then refreshed.
        /// </summary>
        private void OpenSettings()
        {
            using (SettingsForm dlg = new SettingsForm())
            {
                if (dlg.ShowDialog(this) != DialogResult.OK) return;
                // 先更新配置（字号 / 主题）
                Config.Set("fontSize", dlg.FontSize.ToString());
                Config.Set("theme", dlg.Dark ? "dark" : "light");
                txtBody.Font = EditorFont();

                // Directory paths are compared case-insensitively, so a change of case only does
                // not count as a switch.
                bool dirChanged = !string.Equals(Config.NotesDir, dlg.NotesDir, StringComparison.OrdinalIgnoreCase);
                if (dirChanged)
                {
                    // 切换前把当前改动落盘
                    try
                    {
                        Directory.CreateDirectory(dlg.NotesDir);
                        // Must run before the store is replaced, so the edit lands in the
                        // directory it came from.
                        if (dirty) SaveCurrent();
                        Config.NotesDir = dlg.NotesDir;
                        store = new NoteStore(dlg.NotesDir);
                        // With no current note, RefreshList selects the first note of the new
                        // directory.
                        current = null;
                    }
                    catch (Exception ex)
                    {
                        // If creating the new directory fails, the old store and config stay in
                        // use, and the refresh below still runs.
                        MessageBox.Show("切换目录失败：" + ex.Message);
                    }
                }

                ApplyTheme();
                RefreshList();
                RenderPreview();
                UpdateStatus();
            }
        }

        /// <summary>
        /// A monospaced editor font 3 points smaller than the body size, never below 9. For
        /// example, 15 gives 12, and 10 gives 7, raised to 9.
        /// </summary>
        private Font EditorFont() { return new Font("Consolas", Math.Max(9f, BodyFontSize - 3f)); }

        // ---------------------------------------------------------------
        // Ctrl + 滚轮：放大 / 缩小正文字号（预览 / 编辑器 任一有鼠标就作用到那一边）
        // ---------------------------------------------------------------
        private bool HandleCtrlWheelAt(Point screenPoint)
        {
            // The direction comes from the filter's wheelUp field. The preview is tested before
            // the editor, and false means the pointer was over neither.
            bool up = wheelFilter != null && wheelFilter.wheelUp;
            var pPreview = previewHost.RectangleToScreen(previewHost.ClientRectangle);
            var pEditor = editorPanel.RectangleToScreen(editorPanel.ClientRectangle);
            if (previewHost.Visible && pPreview.Contains(screenPoint))
            {
                // 预览单独缩放，只影响预览，不动正文字号
                previewZoom = Math.Max(0.6f, Math.Min(2.6f, previewZoom + (up ? 0.1f : -0.1f)));
                RenderPreview();
                lblStatus.Text = "预览缩放 " + (int)Math.Round(previewZoom * 100) + "%（Ctrl+0 还原）";
                return true;
            }
            if (editorPanel.Visible && pEditor.Contains(screenPoint))
            {
                // Steps of 1 point clamped to 10–28. The value is written to config, so both the
                // editor font and the preview size follow it.
                int size = Math.Max(10, Math.Min(28, BodyFontSize + (up ? 1 : -1)));
                Config.Set("fontSize", size.ToString());
                txtBody.Font = EditorFont();
                RenderPreview();
                lblStatus.Text = "正文字号 " + size + "（Ctrl+0 还原默认）";
                return true;
            }
            return false;
        }

        // ---------------------------------------------------------------
        // 编辑器快捷键
        // ---------------------------------------------------------------
        private void BodyKeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+S saves at once, even when nothing changed.
            if (e.Control && e.KeyCode == Keys.S)
            {
                SaveCurrent();
                e.SuppressKeyPress = true;
            }
            else if (e.Control && e.KeyCode == Keys.F)
            {
                ShowFindBar();
                e.SuppressKeyPress = true;
            }
            else if (e.Control && e.KeyCode == Keys.V && Clipboard.ContainsImage())
            {
                // Runs only when the clipboard holds an image; ordinary text pastes keep the text
                // box's default behaviour.
                PasteImage();
                e.SuppressKeyPress = true;
            }
            else if (e.KeyCode == Keys.Tab)
            {
                // Tab 插入 4 个空格
                int st = txtBody.SelectionStart;
                // Tab replaces the selection with four spaces and puts the caret after them
                // instead of moving focus.
                txtBody.SelectedText = "    ";
                txtBody.SelectionStart = st + 4;
                e.SuppressKeyPress = true;
            }
            else if (e.Control && e.KeyCode == Keys.B)
            {
                WrapSelection("**", "**");
                e.SuppressKeyPress = true;
            }
            else if (e.Control && e.KeyCode == Keys.I)
            {
                WrapSelection("*", "*");
                e.SuppressKeyPress = true;
            }
        }

        // 包裹选中文本（Ctrl+B/I 用）
        private void WrapSelection(string before, string after)
        {
            // Wraps the selection and keeps the original text selected inside the markers. For
            // example, "word" at 10 becomes "**word**" with the selection at 12, length 4. An
            // empty selection leaves the caret between the markers.
            int st = txtBody.SelectionStart;
            string sel = txtBody.SelectedText;
            txtBody.SelectedText = before + sel + after;
            txtBody.SelectionStart = st + before.Length;
            txtBody.SelectionLength = sel.Length;
        }

        // 窗口级快捷键
        private void GlobalKeyDown(object sender, KeyEventArgs e)
        {
            // With KeyPreview this runs before BodyKeyDown. Ctrl+N creates a note from anywhere.
            if (e.Control && e.KeyCode == Keys.N)
            {
                NewNote();
                e.SuppressKeyPress = true;
            }
            else if (e.Control && e.KeyCode == Keys.F && !txtBody.Focused)   // 正文里的 Ctrl+F 留给文内查找
            {
                // Ctrl+F moves to the note search box only when the body does not have focus.
                txtSearch.Focus();
                txtSearch.SelectAll();
                e.SuppressKeyPress = true;
            }
            else if (e.Control && e.KeyCode == Keys.D0)
            {
                previewZoom = 1f;
                // Ctrl+0 resets both the preview zoom and the stored body size to 15, then applies
                // the editor font and re-renders.
                Config.Set("fontSize", "15");
                txtBody.Font = EditorFont();
                RenderPreview();
                lblStatus.Text = "已还原默认字号";
                e.SuppressKeyPress = true;
            }
            else if (e.Control && e.KeyCode == Keys.E)
            {
                // 分栏 → 编辑 → 预览 循环
                SetViewMode(viewMode == "split" ? "edit" : viewMode == "edit" ? "preview" : "split");
                e.SuppressKeyPress = true;
            }
        }

        // 从剪贴板贴图：存到 笔记目录\images\，自动插入 Markdown 图片引用
        private void PasteImage()
        {
            // Saves the clipboard image as PNG under images/ in the notes directory, inserts a
            // relative markdown image link at the caret, and saves the note at once so the note
            // and the image are on disk together.
            try
            {
                if (current == null) { MessageBox.Show("先新建或选中一篇笔记，再贴图。"); return; }
                Image img = Clipboard.GetImage();
                // When the clipboard yields no image after all, it falls back to a normal text
                // paste.
                if (img == null) { txtBody.Paste(); return; }   // 没有图片（Mono 下纯文本也算）就照常粘贴文本
                string dir = Path.Combine(store.Dir, "images");
                Directory.CreateDirectory(dir);
                // Names follow a yyyyMMdd-HHmmss timestamp plus four GUID hex characters, so two
                // pastes in the same second still get different names.
                string file = DateTime.Now.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 4) + ".png";
                img.Save(Path.Combine(dir, file), System.Drawing.Imaging.ImageFormat.Png);
                string md = "![](images/" + file + ")" + Environment.NewLine;
                int st = txtBody.SelectionStart;
                txtBody.SelectedText = md;
                txtBody.SelectionStart = st + md.Length;
                // MarkDirty sets the flag so SaveCurrent writes it. The autosave timer it re-arms
                // finds dirty already cleared and does nothing.
                MarkDirty();
                SaveCurrent();
                lblStatus.Text = "图片已保存到 images/" + file;
            }
            catch (Exception ex)
            {
                MessageBox.Show("贴图失败：" + ex.Message);
            }
        }

        private void BodyDragEnter(object sender, DragEventArgs e)
        {
            // Only file drops are accepted, as a copy; other drag data shows no drop effect.
            if (e.Data.GetDataPresent(DataFormats.FileDrop)) e.Effect = DragDropEffects.Copy;
        }

        /// <summary>
        /// Each dropped file is handled in turn at the caret. png, jpg, jpeg and gif files are
        /// copied into images/ and linked; .md and .txt files have their body inserted; other types
        /// are ignored. A failing file is skipped without stopping the rest.
        /// </summary>
        private void BodyDragDrop(object sender, DragEventArgs e)
        {
            string[] files = e.Data.GetData(DataFormats.FileDrop) as string[];
            if (files == null || files.Length == 0 || current == null) return;
            foreach (string f in files)
            {
                string ext = Path.GetExtension(f).ToLowerInvariant();
                try
                {
                    if (ext == ".png" || ext == ".jpg" || ext == ".jpeg" || ext == ".gif")
                    {
                        string dir = Path.Combine(store.Dir, "images");
                        Directory.CreateDirectory(dir);
                        string name = Path.GetFileName(f);
                        string dst = Path.Combine(dir, name);
                        // 同名的另一张图已在 images 里 → 换个名字，不能指向旧图
                        if (File.Exists(dst) && !File.ReadAllBytes(dst).SequenceEqual(File.ReadAllBytes(f)))
                        {
                            // A clash with different bytes gets a four-hex-character GUID suffix,
                            // for example shot.png becomes shot-xxxx.png. Identical bytes reuse
                            // the existing file.
                            name = Path.GetFileNameWithoutExtension(f) + "-" + Guid.NewGuid().ToString("N").Substring(0, 4) + Path.GetExtension(f);
                            dst = Path.Combine(dir, name);
                        }
                        // Copies only when the target does not exist yet, so an identical existing
                        // image is not copied again.
                        if (!File.Exists(dst)) File.Copy(f, dst);
                        txtBody.SelectedText = "![](images/" + name + ")" + Environment.NewLine;
                    }
                    else if (ext == ".md" || ext == ".txt")
                    {
                        var n = NoteStore.Load(f);
                        txtBody.SelectedText = n.Body;
                    }
                }
                catch { }
            }
            // Marks the note dirty once after all insertions; with no open note the method has
            // already returned.
            MarkDirty();
        }

        // ---------------------------------------------------------------
        // 编辑区查找（Ctrl+F）
        // ---------------------------------------------------------------
        private void ShowFindBar()
        {
            // The bar is created once and added to the panel that holds the body's host panel,
            // which puts it in the editor area. Later calls only show it again and move focus to
            // the query box.
            if (findBar == null)
            {
                findBar = new Panel
                {
                    Dock = DockStyle.Top,
                    Height = Dp(34),
                    BackColor = Color.FromArgb(247, 247, 248),
                    Padding = new Padding(Dp(12), Dp(3), Dp(8), Dp(3))
                };
                txtFind = new TextBox { Width = Dp(200), BorderStyle = BorderStyle.FixedSingle, Font = new Font("Microsoft YaHei UI", 9.5f) };
                txtFind.TextChanged += (s2, e2) => FindNext(false);
                var go = new Button { Text = "下一处", Width = Dp(70), Height = Dp(24), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(244, 244, 245), FlatAppearance = { BorderSize = 0 } };
                go.Click += (s2, e2) => FindNext(true);
                var x = new Button { Text = "×", Width = Dp(28), Height = Dp(24), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(244, 244, 245), FlatAppearance = { BorderSize = 0 } };
                x.Click += (s2, e2) => { findBar.Visible = false; txtBody.Focus(); };
                lblFindInfo = new Label { AutoSize = true, ForeColor = Color.Gray, Padding = new Padding(Dp(8), Dp(6), 0, 0) };
                // 用绝对坐标摆放，写死合适的大小
                txtFind.Left = 0; txtFind.Top = 0; go.Left = txtFind.Right + 8; go.Top = 0;
                x.Left = go.Right + 4; x.Top = 0; lblFindInfo.Left = x.Right + 8; lblFindInfo.Top = 0;
                findBar.Controls.Add(txtFind); findBar.Controls.Add(go); findBar.Controls.Add(x); findBar.Controls.Add(lblFindInfo);
                var editHost = txtBody.Parent;
                // Falls back to the form itself when the body has no grandparent.
                if (editHost != null && editHost.Parent != null) editHost.Parent.Controls.Add(findBar);
                else Controls.Add(findBar);
            }
            findBar.Visible = true;
            findBar.BringToFront();
            txtFind.Focus();
            txtFind.SelectAll();
        }

        /// <summary>
        /// Case-insensitive search in the current culture. While typing it searches from the
        /// selection start, so the highlighted match grows in place. The next-match button starts
        /// at the end of the selection, or one character on when nothing is selected. A miss wraps
        /// to the start of the text.
        /// </summary>
        private void FindNext(bool forward)
        {
            if (txtFind == null) return;
            string q = txtFind.Text;
            if (q.Length == 0) { if (lblFindInfo != null) lblFindInfo.Text = ""; return; }
            string body = txtBody.Text ?? "";
            int start = txtBody.SelectionStart;
            if (forward) start = Math.Min(body.Length, start + Math.Max(1, txtBody.SelectionLength));
            // At or past the end of the text the forward search is skipped and the wrap-around
            // search runs instead.
            int found = start < body.Length ? body.IndexOf(q, start, StringComparison.CurrentCultureIgnoreCase) : -1;
            if (found < 0) found = body.IndexOf(q, 0, StringComparison.CurrentCultureIgnoreCase);   // 回绕
            if (found >= 0)
            {
                txtBody.SelectionStart = found;
                txtBody.SelectionLength = q.Length;
                txtBody.ScrollToCaret();
                if (lblFindInfo != null) lblFindInfo.Text = "找到";
            }
            else if (lblFindInfo != null) lblFindInfo.Text = "没有匹配";
        }

        // ---------------------------------------------------------------
        // 欢迎笔记（首次启动自动创建一篇示例，教会怎么用）
        // ---------------------------------------------------------------
        private string EnsureWelcomeNote()
        {
            // Writes a sample note only when the store is empty. It returns the new file path, or
            // null when notes exist or anything fails.
            try
            {
                if (store.LoadAll().Count > 0) return null;   // 老用户已有笔记就不打扰
                var n = new Note
                {
                    Title = "欢迎使用展翼笔记",
                    Tags = "说明",
                    Body = string.Join(Environment.NewLine, new[]
                    {
                        "# 欢迎使用展翼笔记",
                        "",
                        "这是一篇示例笔记，看完可以直接删掉。",
                        "",
                        "## 三步上手",
                        "",
                        "1. 左边是笔记列表，点「新建」写第一篇",
                        "2. 中间写 Markdown，右边实时预览（Ctrl+E 切换视图）",
                        "3. 停下打字 1 秒多就会自动保存",
                        "",
                        "## 常用操作",
                        "",
                        "- 贴图：直接 Ctrl+V 粘贴截图，图片会存到笔记目录的 images 里",
                        "- 文内查找：Ctrl+F",
                        "- 全文搜索：右上角搜索框",
                        "- 字号：Ctrl+滚轮",
                        "- 导出：工具栏「导出」，可导出 .md 或 .html",
                        "",
                        "## 数据在哪",
                        "",
                        "每条笔记就是磁盘上的一个 .md 文件，放在你设置的笔记目录里。Obsidian、VSCode 都能直接打开。",
                        "",
                        "每天第一次打开会自动备份一份 zip 到 %APPDATA%\\MelraLio\\backups，保留最近 7 份。",
                        "",
                        "## 跨设备",
                        "",
                        "点工具栏「账号」用邮箱登录，笔记会同步到你的账号；手机上打开 https://cloudpad.example/notes/ 登录同一账号就能看到。",
                    })
                };
                store.Save(n);
                return n.FilePath;
            }
            catch { return null; }
        }

        // ---------------------------------------------------------------
        // 账号 / 多终端同步
        // ---------------------------------------------------------------
        private void OpenAccount()
        {
            // The account dialog gets SyncNow as its sync callback; the status bar is refreshed
            // after the dialog closes.
            using (var dlg = new AccountForm(SyncNow)) { dlg.ShowDialog(this); }
            UpdateStatus();
        }

        // 编辑后过 0.5 秒再推一次到云端（避免每敲一个字都打接口）
        private void QueuePush()
        {
            // Runs on the UI thread 500 ms after the last save and pushes all, the notes from the
            // last RefreshList. Only a successful result updates the status bar, and exceptions
            // are ignored.
            if (pushTimer == null)
            {
                pushTimer = new System.Windows.Forms.Timer { Interval = 500 };
                pushTimer.Tick += (s, e) =>
                {
                    pushTimer.Stop();
                    try
                    {
                        var r = Cloud.Push(all);
                        if (r.Ok) lblStatus.Text = "已同步到账号：" + r.Message;
                    }
                    catch { }
                };
            }
            pushTimer.Stop();
            pushTimer.Start();
        }

        // 后台跑一次完整同步（推 / 拉 / 写回 / 传图），执行中禁止重入
        private string SyncNow()
        {
            // Runs DoSync on the thread pool while the calling thread waits up to 30 s, then
            // refreshes the list. If the wait times out, the result is whatever the worker has set
            // by then, which is empty when it has not finished.
            if (!Cloud.LoggedIn) return "未登录账号";
            string result = "";
            var done = new System.Threading.ManualResetEvent(false);
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                try { result = DoSync(); }
                catch (Exception ex) { result = "同步出错：" + ex.Message; }
                finally { done.Set(); }
            });
            done.WaitOne(30000);          // 最多等 30 秒，避免卡死界面回调
            RefreshAfterSync();
            return result;
        }

        // 打开软件就自动拉一次云端，多端写进去的内容马上出现在本地
        private void AutoSyncOnOpen()
        {
            // Used at start-up and when the poll finds changes. The sync runs in the background,
            // and the list refresh and status text are posted back to the UI thread.
            if (!Cloud.LoggedIn) return;
            lblStatus.Text = "正在同步到云端…";
            System.Threading.ThreadPool.QueueUserWorkItem(_ =>
            {
                string msg;
                try { msg = DoSync(); } catch (Exception ex) { msg = "同步出错：" + ex.Message; }
                try { BeginInvoke(new Action(() => { RefreshAfterSync(); lblStatus.Text = "云端同步：" + msg; })); } catch { }
            });
        }

        // ---------------------------------------------------------------
        // 云端同步：推 / 拉 / 图片 / 写回本地文件（后台线程）
        // ---------------------------------------------------------------
        // DoSync 负责标记同步中，真正做事的是 DoSyncCore
        private string DoSync()
        {
            lock (syncLock)   // 轮询和「立即同步」可能撞上，一次只跑一个
            {
                syncing = true;
                try { return DoSyncCore(); }
                finally { syncing = false; }
            }
        }
        /// <summary>
        /// Pushes local notes, uploads images, then pulls. Each pulled note is keyed by its path
        /// relative to the notes directory. Remote deletions move the local file into the trash;
        /// other notes are written unless the local file is at least as new. A failed push or pull
        /// returns its message early and skips the writes and SaveState.
        /// </summary>
        private string DoSyncCore()
        {
            var local = store.LoadAll();
            var push = Cloud.Push(local);
            if (!push.Ok) return push.Message;

            int uploadedImgs = 0;
            // An image upload failure does not stop the note sync.
            try { uploadedImgs = Cloud.UploadImages(local, store.Dir); } catch { }

            var pull = Cloud.Pull();
            if (!pull.Ok) return pull.Message;

            int written = 0;
            if (pull.Notes != null)
            {
                foreach (var rn in pull.Notes)
                {
                    try
                    {
                        var key = Convert.ToString(rn["key"]);
                        if (string.IsNullOrEmpty(key)) continue;
                        // Keys that resolve outside the notes directory, such as "../x.md", are
                        // skipped.
                        if (!IsUnderDir(store.Dir, System.IO.Path.Combine(store.Dir, key))) continue;

                        // 云端删除了 → 本地也删掉（仅当文件还在）
                        if (rn.ContainsKey("deleted") && Convert.ToInt32(rn["deleted"]) != 0)
                        {
                            string p = System.IO.Path.Combine(store.Dir, key);
                            if (System.IO.File.Exists(p))
                            {
                                try
                                {
                                    string td = System.IO.Path.Combine(Config.DataDir, "trash");
                                    System.IO.Directory.CreateDirectory(td);
                                    // The "del-" copy overwrites any earlier copy with the same
                                    // name.
                                    string dst = System.IO.Path.Combine(td, "del-" + System.IO.Path.GetFileName(p));
                                    System.IO.File.Copy(p, dst, true);
                                    System.IO.File.SetLastWriteTime(dst, DateTime.Now);
                                    System.IO.File.Delete(p); written++;
                                } catch { }
                            }
                            continue;
                        }

                        // The update time is read in milliseconds; when it is missing, 0 is passed
                        // to Cloud.FromMs.
                        long u = rn.ContainsKey("updated") ? Convert.ToInt64(rn["updated"]) : 0;
                        var n = new Note
                        {
                            Title = rn.ContainsKey("title") ? Convert.ToString(rn["title"]) : "",
                            Tags = rn.ContainsKey("tags") ? Convert.ToString(rn["tags"]) : "",
                            Body = rn.ContainsKey("body") ? Convert.ToString(rn["body"]) : "",
                            Created = Cloud.FromMs(u), Updated = Cloud.FromMs(u)
                        };
                        // 不覆盖正在编辑/刚改过的文件（以文件实际修改时间判断）
                        string p2 = System.IO.Path.Combine(store.Dir, key);
                        // The local file wins when its last write time is at or after the remote
                        // update. For example, a local save at 10:05 is kept over a remote edit
                        // made at 10:00.
                        if (System.IO.File.Exists(p2) &&
                            System.IO.File.GetLastWriteTime(p2) >= n.Updated) continue;
                        store.SaveAs(n, key);
                        written++;
                        lastSyncApplied = written;
                    }
                    catch { }
                }
            }
            // Reached only when both push and pull succeeded.
            Cloud.SaveState("");
            lastSyncApplied = written;
            // Joins the push and pull messages with a full-width semicolon, and adds the
            // written-note and uploaded-image counts only when they are non-zero.
            return push.Message + "；" + pull.Message + (written > 0 ? "，已写回 " + written + " 篇" : "") + (uploadedImgs > 0 ? "，图片 " + uploadedImgs + " 张" : "");
        }

        // 判断路径是否落在指定目录之内
        private static bool IsUnderDir(string dir, string path)
        {
            // A trailing separator is added to the root so a sibling such as "notes2" does not
            // match "notes". The comparison ignores case, and the root path itself does not count
            // as inside. An empty dir means the current directory.
            string root = Path.GetFullPath(string.IsNullOrEmpty(dir) ? "." : dir)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(path);
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// RefreshList keeps the current note selected and reloads it into the editor if the sync
        /// changed it and nothing is unsaved.
        /// </summary>
        private void RefreshAfterSync()
        {
            loading = true;
            RefreshList();
            loading = false;
            UpdateStatus();
        }

        // ---------------------------------------------------------------
        // 窗口大小记忆
        // ---------------------------------------------------------------
        private void ApplyWindowBounds()
        {
            // A saved rectangle is used only if it is larger than 600×400 dp and overlaps some
            // screen's working area. Otherwise the centred default stays. Missing coordinates
            // default to int.MinValue and a missing size to 0, which fails the size check.
            try
            {
                int x = Config.GetInt("winX", int.MinValue), y = Config.GetInt("winY", int.MinValue);
                int w = Config.GetInt("winW", 0), h = Config.GetInt("winH", 0);
                if (w > Dp(600) && h > Dp(400))
                {
                    // 确认窗口还在屏幕上（否则丢弃记录）
                    Rectangle r = new Rectangle(x, y, w, h);
                    bool onScreen = false;
                    foreach (var sc in Screen.AllScreens) if (sc.WorkingArea.IntersectsWith(r)) onScreen = true;
                    if (onScreen)
                    {
                        StartPosition = FormStartPosition.Manual;
                        Bounds = r;
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// When the window is maximised or minimised, RestoreBounds is saved so the next start gets
        /// the normal-state size.
        /// </summary>
        private void SaveWindowBounds()
        {
            try
            {
                Rectangle r = Bounds;
                if (WindowState != FormWindowState.Normal) r = RestoreBounds;
                Config.Set("winX", r.X.ToString()); Config.Set("winY", r.Y.ToString());
                Config.Set("winW", r.Width.ToString()); Config.Set("winH", r.Height.ToString());
            }
            catch { }
        }

        // ---------------------------------------------------------------
        // 授权
        // ---------------------------------------------------------------
        private bool EnsureUsable()
        {
            // Evaluates the license fresh. When it cannot be used, the activation dialog is shown
            // and the license evaluated again, and that second answer decides.
            licStatus = License.Evaluate();
            if (licStatus.CanUse) return true;
            ShowActivationIfNeeded();
            licStatus = License.Evaluate();
            return licStatus.CanUse;
        }

        /// <summary>
        /// Shows the activation dialog every time it is called; callers decide when. The license
        /// state, window title and status bar are refreshed after the dialog closes.
        /// </summary>
        private void ShowActivationIfNeeded()
        {
            using (var dlg = new ActivationForm(licStatus))
            {
                dlg.ShowDialog(this);
                licStatus = License.Evaluate();
                UpdateLicenseLabel();
                UpdateStatus();
            }
        }
    }
}
