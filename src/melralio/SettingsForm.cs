/*
 * Dialog that loads font size, theme and notes folder from Config when constructed, and exposes
 * the edited values through FontSize, Dark and NotesDir. It writes nothing back to Config; OK and
 * Cancel only close it with a result for the owner to act on. The update button is the only
 * control with an effect outside the dialog.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MelraLio
{
    // 设置：正文字号、深色主题、笔记目录；检查更新
    public sealed class SettingsForm : Form
    {
        private readonly NumericUpDown numFont;
        private readonly CheckBox chkDark;
        private readonly TextBox txtDir;

        public int FontSize { get { return (int)numFont.Value; } }
        public bool Dark { get { return chkDark.Checked; } }
        /// <summary>
        /// Trimmed; an empty string is returned as is, with no fallback applied here.
        /// </summary>
        public string NotesDir { get { return txtDir.Text.Trim(); } }

        public SettingsForm()
        {
            Text = "设置";
            Width = 560; Height = 360;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            Font = new Font("Microsoft YaHei UI", 9.5f);
            BackColor = Color.White;

            var title = new Label { Text = "设置", Font = new Font("Microsoft YaHei UI", 15f, FontStyle.Bold), ForeColor = Color.FromArgb(32, 32, 32), Location = new Point(24, 20), AutoSize = true };

            var l1 = new Label { Text = "正文字号", ForeColor = Color.Gray, Location = new Point(26, 72), AutoSize = true };
            numFont = new NumericUpDown { Minimum = 10, Maximum = 28, Location = new Point(120, 68), Width = 80 };
            // Clamped because NumericUpDown throws when Value is set outside Minimum and Maximum.
            // A stored 40 becomes 28, and a missing or non-numeric setting gives 15.
            numFont.Value = Math.Max(10, Math.Min(28, Config.GetInt("fontSize", 15)));
            // Dark is set only when the stored theme is exactly "dark"; any other value shows
            // light.
            chkDark = new CheckBox { Text = "深色主题", Checked = Config.Get("theme", "light") == "dark", Location = new Point(26, 108), AutoSize = true };

            var l2 = new Label { Text = "笔记目录", ForeColor = Color.Gray, Location = new Point(26, 150), AutoSize = true };
            // Reading Config.NotesDir also creates that folder if it does not exist yet.
            txtDir = new TextBox { Text = Config.NotesDir, Location = new Point(26, 174), Width = 380, BorderStyle = BorderStyle.FixedSingle };
            var browseBtn = new Button { Text = "浏览…", Location = new Point(414, 172), Width = 100, Height = 27, FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(244, 244, 245), FlatAppearance = { BorderSize = 0 } };
            browseBtn.Click += delegate
            {
                // The picker opens at the current text; cancelling leaves the field unchanged.
                using (var fbd = new FolderBrowserDialog { SelectedPath = txtDir.Text, Description = "选择笔记目录" })
                    if (fbd.ShowDialog(this) == DialogResult.OK) txtDir.Text = fbd.SelectedPath;
            };

            var updBtn = new Button { Text = "检查更新", Location = new Point(26, 262), Width = 100, Height = 32, BackColor = Color.FromArgb(244, 244, 245), FlatStyle = FlatStyle.Flat, FlatAppearance = { BorderSize = 0 } };
            // Runs immediately and does not depend on whether the dialog is later confirmed.
            updBtn.Click += delegate { UpdateCheck.CheckManual(); };
            var okBtn = new Button { Text = "确定", DialogResult = DialogResult.OK, Location = new Point(330, 262), Width = 88, Height = 32, BackColor = Color.FromArgb(37, 99, 235), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, FlatAppearance = { BorderSize = 0 } };
            var cancelBtn = new Button { Text = "取消", DialogResult = DialogResult.Cancel, Location = new Point(426, 262), Width = 88, Height = 32, BackColor = Color.FromArgb(244, 244, 245), FlatStyle = FlatStyle.Flat, FlatAppearance = { BorderSize = 0 } };

            Controls.Add(title); Controls.Add(l1); Controls.Add(numFont); Controls.Add(chkDark);
            Controls.Add(l2); Controls.Add(txtDir); Controls.Add(browseBtn);
            Controls.Add(updBtn); Controls.Add(okBtn); Controls.Add(cancelBtn);
            // Enter presses OK and Esc presses Cancel; each button's DialogResult closes the form
            // with that result.
            AcceptButton = okBtn; CancelButton = cancelBtn;
        }
    }
}
