/*
 * Shows a modal business login form and returns the chosen account, password and remember flag
 * only when the person confirms. ResolveInitialAccount picks the starting account, falling back to
 * the vault's last saved account. The loadSaved action fills the password from
 * BusinessCredentialVault, and the hydrating and suppressSavedLoad flags keep programmatic
 * checkbox changes apart from a person unchecking it. The fitLogin action re-lays out the panel on
 * every resize.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Engineering.Employee
{
    internal static class BusinessLoginDialog
    {
        /// <summary>
        /// Returns the preset unchanged when the account is locked or a preset is given, so a
        /// locked dialog may start empty. Otherwise it asks the vault; a vault failure yields null
        /// plus a warning that replaces the tip text.
        /// </summary>
        internal static string ResolveInitialAccount(string origin, string preset, bool allowChange,
                                                     out string warning)
        {
            warning = null;
            if (!allowChange || !string.IsNullOrWhiteSpace(preset)) return preset;
            try { return BusinessCredentialVault.LastConfirmedAccount(origin); }
            catch { warning = "本机已保存账号读取失败，请正常填写业务账号和密码。"; return null; }
        }

        /// <summary>
        /// Returns false, with null username and password and a false remember flag, on any result
        /// other than OK. On OK the username is trimmed, while the password is returned exactly as
        /// typed.
        /// </summary>
        public static bool TryShow(IWin32Window owner, string origin, string presetUsername,
                                   bool allowUsernameChange, out string username, out string password, out bool rememberPassword)
        {
            rememberPassword = false; string initialWarning;
            presetUsername = ResolveInitialAccount(origin, presetUsername, allowUsernameChange,
                                                   out initialWarning);
            username = null; password = null;
            // Lambdas cannot capture out parameters, so the login handler writes to these locals,
            // which are copied to the outs after the dialog closes.
            string chosenUsername = null, chosenPassword = null;
            bool chosenRemember = false;
            using (Form form = new ResponsiveForm { Text = "工程协同 · 业务登录", ClientSize = new Size(536, 542),
                StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = true,
                ShowInTaskbar = false, FormBorderStyle = FormBorderStyle.Sizable,
                MinimumSize = new Size(400, 400), BackColor = Color.FromArgb(244, 247, 251),
                Font = new Font("Microsoft YaHei UI", 9.5f) })
            {
                Panel panel = new Panel { Location = new Point(24, 24), Size = new Size(488, 494),
                    BackColor = Color.White, Padding = new Padding(30, 26, 30, 24) };
                // Draws the one-pixel border at Width-1 and Height-1 so the right and bottom edges
                // stay inside the panel.
                panel.Paint += delegate(object s, PaintEventArgs e)
                {
                    using (Pen border = new Pen(Color.FromArgb(220, 228, 239)))
                        e.Graphics.DrawRectangle(border, 0, 0, panel.Width - 1, panel.Height - 1);
                };
                Label title = new Label { Text = "工程协同", Location = new Point(30, 27), Size = new Size(240, 32),
                    Font = new Font("Microsoft YaHei UI", 17f, FontStyle.Bold), ForeColor = Color.FromArgb(18, 54, 96) };
                Label subtitle = new Label { Text = "使用业务账号进入项目、资料、物资与财务工作台",
                    Location = new Point(31, 62), Size = new Size(400, 24), ForeColor = Color.FromArgb(91, 111, 138) };
                Label uLabel = new Label { Text = "业务账号", Location = new Point(31, 108), Size = new Size(200, 24),
                    ForeColor = Color.FromArgb(37, 55, 80) };
                TextBox account = new TextBox { Location = new Point(31, 134), Size = new Size(426, 31),
                    Text = (presetUsername ?? "").Trim(), ReadOnly = !allowUsernameChange,
                    BackColor = allowUsernameChange ? Color.White : Color.FromArgb(247, 249, 252),
                    Font = new Font("Microsoft YaHei UI", 10f) };
                Label pLabel = new Label { Text = "业务密码", Location = new Point(31, 181), Size = new Size(200, 24),
                    ForeColor = Color.FromArgb(37, 55, 80) };
                TextBox secret = new TextBox { Location = new Point(31, 207), Size = new Size(426, 31),
                    UseSystemPasswordChar = true, Font = new Font("Microsoft YaHei UI", 10f) };
                Label tip = new Label { Text = initialWarning ?? (allowUsernameChange
                        ? "主机管理员账号不能用于业务登录。"
                        : "此设备已绑定该业务账号；如需更换使用人，请联系主机管理员撤销并重新登记设备。"),
                    Location = new Point(31, 252), Size = new Size(426, 42),
                    ForeColor = Color.FromArgb(91, 111, 138) };
                // Cancel closes the dialog through its DialogResult. Login has none, so its click
                // handler can validate input and keep the form open.
                Button cancel = new Button { Text = "取消", DialogResult = DialogResult.Cancel,
                    Location = new Point(250, 322), Size = new Size(96, 36),
                    FlatStyle = FlatStyle.Flat, BackColor = Color.White };
                Button login = new Button { Text = "登录业务", Location = new Point(360, 322), Size = new Size(97, 36),
                    FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(37, 99, 235), ForeColor = Color.White };
                login.FlatAppearance.BorderSize = 0;
                CheckBox remember = new CheckBox { Text = "记住密码（此 Windows 用户和业务服务）", Location = new Point(31, 299),
                    Size = new Size(426, 23) };
                // hydrating marks checkbox changes made by code so they do not count as an
                // uncheck. suppressSavedLoad stops Leave from refilling a secret the person just
                // chose to forget.
                bool hydrating = false; bool suppressSavedLoad = false;
                // The checkbox ends up checked only when the vault holds a secret for the current
                // account text; any read error leaves it unchecked with an empty password.
                Action loadSaved = delegate()
                {
                    hydrating = true;
                    try
                    {
                        secret.Clear(); string secretValue;
                        remember.Checked = BusinessCredentialVault.TryRead(origin, account.Text, out secretValue);
                        if (remember.Checked) secret.Text = secretValue;
                    }
                    catch { remember.Checked = false; }
                    finally { hydrating = false; }
                };
                // A person must see a sincere state immediately when unchecking.
                remember.CheckedChanged += delegate
                {
                    // Only a person's uncheck with a non-blank account deletes the stored
                    // credential, and it does so at once. Checking the box stores nothing here; it
                    // only sets the returned flag.
                    if (!hydrating && !remember.Checked && account.Text.Trim().Length > 0)
                    {
                        // Set before Clear so the old secret is not reloaded on Leave even when
                        // Clear fails, as the warning text states.
                        suppressSavedLoad = true;
                        try { BusinessCredentialVault.Clear(origin, account.Text); }
                        catch
                        {
                            MessageBox.Show(form, "已取消本次记住，但系统保存的密码未能清除。当前会话不会自动重新填入，请手动输入或稍后核对。",
                                "记住密码", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        }
                    }
                };
                // A person may also choose another account on this device without
                // leaking a different account's optional saved secret.
                account.TextChanged += delegate
                {
                    // Every edit, including each keystroke, empties the password and unchecks the
                    // box. hydrating keeps that uncheck from deleting a saved credential for a
                    // partly typed account, and the reset lets the new account load its own
                    // secret.
                    hydrating = true; suppressSavedLoad = false;
                    secret.Clear(); remember.Checked = false; hydrating = false;
                };
                account.Leave += delegate
                {
                    // Loads only into an empty password box, so a password the person typed is
                    // never overwritten.
                    if (!suppressSavedLoad && secret.Text.Length == 0 && account.Text.Trim().Length > 0) loadSaved();
                };
                // The password has already been copied to chosenPassword before the form closes,
                // so clearing the box does not affect the result.
                form.FormClosed += delegate { secret.Clear(); };
                // The initial Text was set before TextChanged was attached, so the saved secret
                // for a preset or last account is loaded explicitly here.
                if (account.Text.Trim().Length > 0) loadSaved();
                panel.Controls.Add(remember);
                login.Click += delegate
                {
                    string id = account.Text.Trim();
                    if (id.Length == 0) { MessageBox.Show(form, "请填写业务账号。", "业务登录", MessageBoxButtons.OK, MessageBoxIcon.Information); account.Focus(); return; }
                    if (secret.Text.Length == 0) { MessageBox.Show(form, "请填写业务密码。", "业务登录", MessageBoxButtons.OK, MessageBoxIcon.Information); secret.Focus(); return; }
                    chosenUsername = id; chosenPassword = secret.Text; chosenRemember = remember.Checked;
                    form.DialogResult = DialogResult.OK; form.Close();
                };
                panel.Controls.Add(title); panel.Controls.Add(subtitle);
                panel.Controls.Add(uLabel); panel.Controls.Add(account);
                panel.Controls.Add(pLabel); panel.Controls.Add(secret);
                panel.Controls.Add(tip); panel.Controls.Add(cancel); panel.Controls.Add(login);
                // Moves every control added so far down 100 pixels to make room for the logo at y
                // 28–108. The picture box is added afterwards, so it is not shifted.
                foreach (Control item in panel.Controls) item.Top += 100;
                title.Left = 30; title.Width = 426; title.TextAlign = ContentAlignment.MiddleCenter;
                subtitle.Left = 30; subtitle.Width = 426; subtitle.TextAlign = ContentAlignment.MiddleCenter;
                // Replaces the subtitle text set in its initializer.
                subtitle.Text = "连接现场 · 协同管理 · 数据沉淀";
                panel.Controls.Add(new PictureBox { Image = EmployeeForm.BrandImage(), SizeMode = PictureBoxSizeMode.Zoom,
                    Location = new Point(204, 28), Size = new Size(80, 80) });
                // Keep all controls inside the minimum window after 125/150% DPI.
                // The body owns unused height, while the action row remains fixed.
                form.Padding = new Padding(24); panel.Dock = DockStyle.Fill; panel.AutoScroll = true;
                // Fits widths to the viewport and stacks tip, checkbox and buttons by measured
                // text height. With a 488-pixel client width and a 17-pixel scrollbar, width is
                // 488 − 62 − 17 = 409, never less than 180.
                Action fitLogin = delegate
                {
                    Size viewport = panel.ClientSize; if (viewport.Width < 100) return;
                    // Do not allow bottom-fit work to scroll the viewport; preserve
                    // the operator's explicit vertical/horizontal position.
                    Point scroll = panel.AutoScrollPosition;
                    // Child locations in a scrolled panel are relative to the visible area, so the
                    // panel scrolls to the origin first to make these fixed Top values content
                    // coordinates.
                    panel.AutoScrollPosition = Point.Empty;
                    int width = Math.Max(180, panel.ClientSize.Width - 62 - SystemInformation.VerticalScrollBarWidth);
                    account.Width = width; secret.Width = width; remember.Width = width;
                    tip.Width = width; title.Width = width; subtitle.Width = width;
                    // 352 is the tip's original 252 plus the 100-pixel shift.
                    tip.Top = 352;
                    tip.Height = Math.Max(42, TextRenderer.MeasureText(tip.Text, tip.Font,
                        new Size(width, int.MaxValue), TextFormatFlags.WordBreak).Height + 4);
                    remember.Top = tip.Bottom + 5;
                    // Measured 24 pixels narrower than the control, leaving room for the check
                    // glyph before the text wraps.
                    remember.Height = Math.Max(23, TextRenderer.MeasureText(remember.Text, remember.Font,
                        new Size(width - 24, int.MaxValue), TextFormatFlags.WordBreak).Height + 4);
                    // Right-aligns Login with the text boxes' right edge at 31 + width, with
                    // Cancel 14 pixels to its left.
                    login.Top = cancel.Top = remember.Bottom + 12; login.Left = 31 + width - login.Width;
                    cancel.Left = login.Left - cancel.Width - 14;
                    foreach (Control item in panel.Controls)
                        if (item is PictureBox) item.Left = Math.Max(0, (panel.ClientSize.Width - item.Width) / 2);
                    // The minimum scroll height ends 24 pixels below the buttons, so a short
                    // window scrolls rather than cutting them off.
                    panel.AutoScrollMinSize = new Size(0, login.Bottom + 24);
                    // AutoScrollPosition reads back negative offsets but is set with positive
                    // ones, hence the negation.
                    panel.AutoScrollPosition = new Point(-scroll.X, -scroll.Y);
                };
                panel.SizeChanged += delegate { fitLogin(); }; form.Shown += delegate { fitLogin(); };
                // Enter runs Login's click handler with its validation, and Escape acts as Cancel.
                form.Controls.Add(panel); form.AcceptButton = login; form.CancelButton = cancel;
                form.Shown += delegate { if (allowUsernameChange) account.Focus(); else secret.Focus(); };
                // Closing by the window's close box also returns false.
                if (form.ShowDialog(owner) != DialogResult.OK) return false;
                username = chosenUsername; password = chosenPassword; rememberPassword = chosenRemember;
                return true;
            }
        }
    }
}
