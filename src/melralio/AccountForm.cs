/*
 * Account dialog whose controls are rebuilt from Cloud's login state: Build clears the form and
 * lays out either the email and password fields or the signed-in view. A successful DoLogin and
 * the sign-out button both call Build again, so the form switches views in place without closing.
 * The sync button calls the owner-supplied syncNow delegate and shows the string it returns.
 * lblMsg is created once and re-added on every rebuild.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MelraLio
{
    // 账号：未登录时邮箱 + 密码登录；已登录时显示账号、立即同步、退出登录
    public sealed class AccountForm : Form
    {
        /// <summary>
        /// Called synchronously from the sync button; its return value becomes the message text.
        /// </summary>
        private readonly Func<string> syncNow;
        private readonly Label lblMsg;
        private TextBox txtEmail, txtPassword;

        public AccountForm(Func<string> syncNow)
        {
            this.syncNow = syncNow;
            Text = "账号";
            Width = 460; Height = 340;
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            Font = new Font("Microsoft YaHei UI", 9.5f);
            BackColor = Color.White;
            // Created here rather than in Build so it survives Controls.Clear; red is the default
            // colour for error messages.
            lblMsg = new Label { Location = new Point(26, 196), Width = 390, Height = 44, ForeColor = Color.FromArgb(190, 30, 30) };
            Build();
        }

        private void Build()
        {
            // Removes every control, including lblMsg, so each view starts from an empty form.
            Controls.Clear();
            lblMsg.Text = "";
            var title = new Label { Text = Cloud.LoggedIn ? "账号" : "登录账号", Font = new Font("Microsoft YaHei UI", 15f, FontStyle.Bold), ForeColor = Color.FromArgb(32, 32, 32), Location = new Point(24, 20), AutoSize = true };
            var closeBtn = MakeButton("关闭", 332, false);
            closeBtn.Click += delegate { Close(); };
            Controls.Add(title); Controls.Add(lblMsg); Controls.Add(closeBtn);

            if (Cloud.LoggedIn)
            {
                var who = new Label { Text = "已登录：" + Cloud.Account, ForeColor = Color.FromArgb(110, 110, 110), Location = new Point(26, 64), Width = 390, Height = 24 };
                var note = new Label { Text = "打开软件、保存笔记时会自动同步，也可以手动立即同步。", ForeColor = Color.Gray, Location = new Point(26, 94), Width = 390, Height = 40 };
                var syncBtn = MakeButton("立即同步", 140, true);
                syncBtn.Click += delegate
                {
                    lblMsg.ForeColor = Color.FromArgb(110, 110, 110);
                    lblMsg.Text = "正在同步…";
                    // Repaints at once because syncNow blocks the UI thread; without this the
                    // syncing text would not appear before the call returns.
                    lblMsg.Refresh();
                    lblMsg.Text = syncNow();
                };
                var outBtn = MakeButton("退出登录", 236, false);
                // Logout clears the token, so the rebuilt form shows the login fields.
                outBtn.Click += delegate { Cloud.Logout(); Build(); };
                Controls.Add(who); Controls.Add(note); Controls.Add(syncBtn); Controls.Add(outBtn);
                // Enter triggers the primary action of whichever view is showing.
                AcceptButton = syncBtn;
            }
            else
            {
                var l1 = new Label { Text = "邮箱", ForeColor = Color.Gray, Location = new Point(26, 66), AutoSize = true };
                txtEmail = new TextBox { Location = new Point(26, 88), Width = 390, BorderStyle = BorderStyle.FixedSingle };
                var l2 = new Label { Text = "密码", ForeColor = Color.Gray, Location = new Point(26, 124), AutoSize = true };
                txtPassword = new TextBox { Location = new Point(26, 146), Width = 390, BorderStyle = BorderStyle.FixedSingle, UseSystemPasswordChar = true };
                var loginBtn = MakeButton("登录", 236, true);
                loginBtn.Click += delegate { DoLogin(); };
                Controls.Add(l1); Controls.Add(txtEmail); Controls.Add(l2); Controls.Add(txtPassword); Controls.Add(loginBtn);
                AcceptButton = loginBtn;
            }
        }

        private void DoLogin()
        {
            string msg;
            // Build resets lblMsg to empty, so the success message is set after rebuilding, not
            // before.
            if (Cloud.Login(txtEmail.Text, txtPassword.Text, out msg)) { Build(); lblMsg.ForeColor = Color.FromArgb(110, 110, 110); lblMsg.Text = msg; }
            else { lblMsg.ForeColor = Color.FromArgb(190, 30, 30); lblMsg.Text = msg; }
        }

        /// <summary>
        /// Every button sits on one row at y=250 and is 88 pixels wide; only x varies, and primary
        /// picks the blue filled style.
        /// </summary>
        private static Button MakeButton(string text, int x, bool primary)
        {
            return new Button
            {
                Text = text, Location = new Point(x, 250), Width = 88, Height = 32, FlatStyle = FlatStyle.Flat,
                BackColor = primary ? Color.FromArgb(37, 99, 235) : Color.FromArgb(244, 244, 245),
                ForeColor = primary ? Color.White : Color.FromArgb(60, 60, 60),
                FlatAppearance = { BorderSize = 0 }
            };
        }
    }
}
