/*
 * Shows a dialog that lists the Markdown notes in a trash folder under Config.DataDir, newest
 * first, and moves a chosen one back into the notes directory. The constructor builds every
 * control with pixel values passed through P, so the layout follows the screen DPI, and Load fills
 * the list through Reload. A double-click or the restore button strips any prefixes from the
 * trashed file name, finds a free name in the notes directory, copies the file there, deletes the
 * trash copy, reloads the list and adds one to RestoredCount.
 */
using System;
using System.IO;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using System.Diagnostics;
using Microsoft.Win32;

namespace MelraLio
{
    public sealed class TrashForm : Form
    {
        private readonly string trashDir;
        private readonly string notesDir;
        private readonly ListBox lst;
        private readonly Label lblInfo;
        public int RestoredCount { get; private set; }
        private readonly float scale;
        /// <summary>
        /// Turns a 96-DPI design value into device pixels: at 144 DPI the scale is 1.5, so P(560)
        /// gives 840.
        /// </summary>
        private int P(int v) { return (int)Math.Round(v * scale); }
        private static float DetectScale()
        {
            try
            {
                // Reads the horizontal DPI of a desktop Graphics, and any failure falls back to a
                // scale of 1.
                using (var g = Graphics.FromHwnd(IntPtr.Zero)) { return g.DpiX / 96f; }
            }
            catch { return 1f; }
        }

        public TrashForm(string notesDir)
        {
            this.scale = DetectScale();
            this.notesDir = notesDir;
            this.trashDir = Path.Combine(Config.DataDir, "trash");
            this.Text = "回收站";
            this.ClientSize = new Size(P(560), P(420));
            this.StartPosition = FormStartPosition.CenterParent;
            this.Font = new Font("Microsoft YaHei UI", 9.5f);
            this.BackColor = System.Drawing.Color.White;
            // Sizes already pass through P, so WinForms must not rescale them a second time.
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;

            var title = new Label { Text = "回收站", Font = new Font("Microsoft YaHei UI", 13f, FontStyle.Bold), Location = new Point(P(18), P(14)), AutoSize = true };
            lblInfo = new Label { Text = "", ForeColor = Color.Gray, Location = new Point(P(20), P(44)), Size = new Size(P(520), P(20)) };
            lst = new ListBox { Location = new Point(P(20), P(72)), Size = new Size(P(520), P(250)), BorderStyle = BorderStyle.FixedSingle, IntegralHeight = false, Font = new Font("Microsoft YaHei UI", 9.5f) };
            lst.DoubleClick += (o, e) => RestoreSelected();

            var bRestore = new Button { Text = "恢复选中", Location = new Point(P(20), P(336)), Size = new Size(P(110), P(34)), BackColor = Color.FromArgb(37, 99, 235), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, FlatAppearance = { BorderSize = 0 } };
            bRestore.Click += (o, e) => RestoreSelected();
            var bOpen = new Button { Text = "打开目录", Location = new Point(P(140), P(336)), Size = new Size(P(100), P(34)), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(244, 244, 245), FlatAppearance = { BorderSize = 0 } };
            // The directory is created first so Explorer always gets an existing path, and errors
            // are ignored.
            bOpen.Click += (o, e) => { try { Directory.CreateDirectory(trashDir); Process.Start("explorer.exe", trashDir); } catch { } };
            var bClose = new Button { Text = "关闭", Location = new Point(P(440), P(336)), Size = new Size(P(100), P(34)), FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(244, 244, 245), FlatAppearance = { BorderSize = 0 } };
            bClose.Click += (o, e) => Close();

            this.Controls.Add(title); this.Controls.Add(lblInfo); this.Controls.Add(lst);
            this.Controls.Add(bRestore); this.Controls.Add(bOpen); this.Controls.Add(bClose);
            this.Load += (o, e) => Reload();
        }

        private void Reload()
        {
            lst.Items.Clear();
            try
            {
                if (!Directory.Exists(trashDir)) { lblInfo.Text = "回收站是空的"; return; }
                // Only *.md files are listed, ordered by last write time, newest first.
                var files = new DirectoryInfo(trashDir).GetFiles("*.md").OrderByDescending(f => f.LastWriteTime).ToList();
                foreach (var f in files) lst.Items.Add(new TrashItem(f));
                lblInfo.Text = files.Count == 0 ? "回收站是空的" : "共 " + files.Count + " 条，双击可恢复";
            }
            catch (Exception ex) { lblInfo.Text = "读取失败：" + ex.Message; }
        }

        private sealed class TrashItem
        {
            public string FilePath;
            public string Name;
            public TrashItem(FileInfo f) { FilePath = f.FullName; Name = f.Name; }
            /// <summary>
            /// The ListBox displays this text, and the write time is read again on every call and
            /// shown as the deletion time.
            /// </summary>
            public override string ToString()
            {
                var fi = new FileInfo(FilePath);
                return Name + "\u3000（" + fi.LastWriteTime.ToString("MM-dd HH:mm") + " 删除）";
            }
        }

        private void RestoreSelected()
        {
            var item = lst.SelectedItem as TrashItem;
            if (item == null) { MessageBox.Show("先选中一条。"); return; }
            try
            {
                // recover original name: drop "del-" prefix if any
                string orig = item.Name;
                if (orig.StartsWith("del-")) orig = orig.Substring(4);
                // If there's another timestamp prefix (yyyyMMdd-HHmmss-), strip it
                int idx = orig.IndexOf('-');
                // If the name starts with eight digits and contains a dash, it is cut after the
                // first dash found from index min(length-1, 14): "12345678-123456-note.md" becomes
                // "note.md". If no dash is found there, IndexOf returns -1, so the whole name is
                // kept.
                if (idx > 0 && orig.Length > idx + 1 && orig.Length >= 8 && orig.Substring(0, 8).All(char.IsDigit))
                    orig = orig.Substring(orig.IndexOf('-', Math.Min(orig.Length - 1, 14)) + 1);
                string target = Path.Combine(notesDir, orig);
                int n = 2;
                while (File.Exists(target))
                {
                    string bn = Path.GetFileNameWithoutExtension(orig);
                    // The base name comes from orig and not from target, so suffixes don't pile
                    // up: "a.md", then "a-恢复2.md", then "a-恢复3.md".
                    target = Path.Combine(notesDir, bn + "-恢复" + (n++) + ".md");
                }
                // Copying without overwrite and then deleting means the trash file stays if the
                // copy throws, and the copy stays if the delete throws.
                File.Copy(item.FilePath, target, false);
                File.Delete(item.FilePath);
                // The count grows only after both the copy and the delete succeed.
                RestoredCount++;
                Reload();
                MessageBox.Show("已恢复到笔记目录：" + Path.GetFileName(target));
            }
            catch (Exception ex) { MessageBox.Show("恢复失败：" + ex.Message); }
        }
    }
}
