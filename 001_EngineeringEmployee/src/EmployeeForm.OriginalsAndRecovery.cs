/*
 * Handles three jobs for the employee form: deleting grid rows from a button column, reading
 * stored originals for preview or download, and issuing or using the business admin recovery
 * credential. Deletion and original reads block repeat clicks, one with a captured flag and the
 * other with the originalReadInFlight set. Original reads snapshot the api, project id and user id
 * before the download. They re-check these after each await and stop silently if any has changed.
 * Recovery issuing runs inside SubmitFields, and recovery reset ends through
 * BusinessSessionLifecycle.Finish.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using System.Threading.Tasks;
using System.Net.Sockets;
using System.Web.Script.Serialization;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace Engineering.Employee
{
    public partial class EmployeeForm : Form
    {
        /// <summary>
        /// Each returned handler has its own pending flag, so clicks arriving while a confirmation
        /// is awaited are ignored. The finally block clears the flag even when the deletion throws.
        /// Header clicks (RowIndex -1) and clicks in other columns are ignored.
        /// </summary>
        private DataGridViewCellEventHandler RemoveOnClick(DataGridView grid, DataGridViewColumn column, string collection, DeletionBoundary boundary, Func<DataGridViewRow, object> record)
        {
            bool pending = false;
            return async (s, e) =>
            {
                if (e.RowIndex < 0 || e.ColumnIndex != column.Index || pending) return;
                pending = true;
                try
                {
                    // The boundary check runs before the row is read, and a changed boundary
                    // surfaces as the warning box.
                    if (!SameDeletionBoundary(boundary)) throw new Exception("原会话或项目版本已变化，请刷新列表。");
                    var row = record(grid.Rows[e.RowIndex]);
                    // A false result ends the click quietly, with no message.
                    if (!MayDeleteRecord(collection, row)) return;
                    // The frozen form of the row is passed on, not the live grid value.
                    await ConfirmRecordDeletion(collection, FreezeDeletionRecord(row), this, boundary);
                }
                catch (Exception error) { MessageBox.Show(this, error.Message, "删除未完成", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
                finally { pending = false; }
            };
        }

        private async Task ReadOriginal(ListBox list, Form dialog, bool download)
        {
            var row = list.SelectedItem as Row;
            if (row == null) { MessageBox.Show(dialog, "请先选择一份原件。"); return; }
            // Add returns false when this dialog already has a read running, so the duplicate is
            // dropped. The return comes before the try, so the running read's entry is not removed
            // by a finally.
            if (!originalReadInFlight.Add(dialog)) return;
            var data = Map(row.Data); var name = Api.Str(data, "name"); var id = Api.Str(data, "id");
            var sourceApi = api; var selectedProject = project == null ? "" : Api.Str(project, "id"); var actor = Api.Str(signedInUser, "id");
            // The dialog must still be shown, and project, api instance and signed-in user must
            // match the snapshot. Otherwise each later check returns without touching the UI.
            Func<bool> sameRead = () => !dialog.IsDisposed && !dialog.Disposing && dialog.Visible && project != null && Api.Str(project, "id") == selectedProject && ReferenceEquals(api, sourceApi) && signedInUser != null && Api.Str(signedInUser, "id") == actor;
            try
            {
                if (!sameRead()) return; status.Text = "正在读取原件，请勿重复点击。";
                // Preview requests add ?inline=1; downloads use the bare path.
                byte[] bytes = await sourceApi.Bytes("/api/projects/" + Uri.EscapeDataString(selectedProject) + "/files/" + Uri.EscapeDataString(id) + (download ? "" : "?inline=1"));
                if (!sameRead()) return;
                // Both the byte length and the hash must match the listing's size and hash, or
                // nothing is opened or saved.
                if (bytes.LongLength != Convert.ToInt64(data["size"]) || Api.Hash(bytes) != Api.Str(data, "hash")) throw new Exception("原件校验失败，未打开或保存。");
                if (download)
                {
                    using (var save = new SaveFileDialog { FileName = Path.GetFileName(name), OverwritePrompt = true })
                    {
                        if (save.ShowDialog(dialog) == DialogResult.OK)
                        {
                            // The hash of any file about to be overwritten is passed to
                            // SaveVerified; it is null when no file exists.
                            string before = File.Exists(save.FileName) ? Api.Hash(File.ReadAllBytes(save.FileName)) : null;
                            DiaryExportChoice.SaveVerified(save.FileName, bytes, before);
                            status.Text = "原件已保存并回读大小与哈希。";
                        }
                    }
                    return;
                }
                string ext = Path.GetExtension(name).ToLowerInvariant(), extracted = null;
                // Office text extraction runs off the UI thread, which is why sameRead is checked
                // again afterwards.
                if (new[] { ".docx", ".xlsx", ".pptx" }.Contains(ext)) extracted = await Task.Run(() => OfficePreviewText.Read(bytes, ext));
                if (!sameRead()) return;
                status.Text = "原件已核对大小与 SHA-256，仅在窗口内预览。";
                PreviewOriginal(dialog, name, bytes, extracted);
            }
            catch (Exception e) { if (!dialog.IsDisposed) MessageBox.Show(dialog, e.Message, "原件未打开", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
            finally { originalReadInFlight.Remove(dialog); }
        }
        /// <summary>
        /// async void wrappers let UI handlers start a read without awaiting it.
        /// </summary>
        private async void PreviewVersion(ListBox list, Form dialog)
        {
            await ReadOriginal(list, dialog, false);
        }
        private async void DownloadVersion(ListBox list, Form dialog)
        {
            await ReadOriginal(list, dialog, true);
        }

        /// <summary>
        /// Shows verified bytes in an owned window: a picture, the extracted or plain text, or a note
        /// to download instead. Nothing is written to disk.
        /// </summary>
        private void PreviewOriginal(Form owner, string name, byte[] bytes, string text)
        {
            string ext = Path.GetExtension(name).ToLowerInvariant();
            // Extracted text takes priority; listed plain-text extensions are decoded as UTF-8.
            Control view;
            // The decoded image is copied into a new Bitmap, so the stream and source image can be
            // disposed at once; GDI+ otherwise needs the stream kept open.
            if (new[] { ".png", ".jpg", ".jpeg", ".gif", ".bmp" }.Contains(ext)) { using (var stream = new MemoryStream(bytes)) using (var image = System.Drawing.Image.FromStream(stream)) view = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, Image = new System.Drawing.Bitmap(image) }; }
            else if (text != null || new[] { ".txt", ".csv", ".md", ".json" }.Contains(ext)) view = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, Text = text ?? new System.Text.UTF8Encoding(false).GetString(bytes) };
            else view = new Label { Dock = DockStyle.Fill, Padding = new Padding(24), Text = "此类原件不在客户端内预览；已核对大小与 SHA-256，请使用“下载原件”保存后用对应程序打开。" };
            var window = new ResponsiveForm { Text = "原件预览 · " + name, Size = new System.Drawing.Size(900, 680), StartPosition = FormStartPosition.CenterParent, Font = Font, BackColor = System.Drawing.Color.White };
            window.Controls.Add(view);
            // The PictureBox does not dispose its Image, so the copied bitmap is released here on
            // close.
            window.FormClosed += (s, e) => { var picture = view as PictureBox; if (picture != null && picture.Image != null) picture.Image.Dispose(); window.Dispose(); };
            window.Show(owner);
        }

        private async Task ResetRecovery()
        {
            // Issuing is refused unless the form runs on the host machine itself.
            if (!localHost) throw new Exception("请在主机本机业务窗口保管管理员恢复凭据。");
            TextBox password = new TextBox { UseSystemPasswordChar = true };
            try
            {
                await SubmitFields("保管业务管理员恢复凭据", "输入当前业务密码核验本人身份；新凭据会使旧凭据失效。", "确认签发并保管恢复凭据", new[] { "当前业务密码" }, new Control[] { password }, async () => {
                    using (var save = new SaveFileDialog { Title = "恢复凭据请单独离线保管，勿放员工下载目录", Filter = "恢复凭据|*.txt", FileName = "业务管理员恢复凭据.txt", OverwritePrompt = true })
                    {
                        // The save path is chosen before issuing, so cancelling issues no
                        // credential.
                        if (save.ShowDialog(this) != DialogResult.OK) return;
                        object recovery = await CallForEditor("/api/recovery/issue", new { currentPassword = password.Text });
                        string text = "业务管理员一次性恢复凭据\r\n账号：" + Api.Str(signedInUser, "username") + "\r\n主机：" + api.Profile.origin + "\r\n凭据：" + Api.Str(recovery, "credential") + "\r\n仅用于本机业务管理员恢复，不授予项目或财务权限。迁移后凭据随本人单独携带，恢复一次后失效。\r\n";
                        // A new issue would void this one, so a failed write shows the credential
                        // once on screen instead. The exception that follows reports the failure
                        // without issuing again.
                        try { File.WriteAllText(save.FileName, text); }
                        catch { MessageBox.Show(this, text, "凭据已签发，文件未保存；请本人保管，不重复签发"); throw new Exception("凭据已签发但文件保存失败，已显示给本人；本次未重签发。"); }
                        status.Text = "恢复凭据已保存，请离线保管；不要发送到对话或员工群。";
                    }
                });
            }
            finally { password.Clear(); password.Dispose(); }
        }

        private Func<Task> ChangePassword(TextBox username, TextBox credential, TextBox next, TextBox confirm)
        {
            // The host must report saved both in the response check and in the result; otherwise
            // nothing is resubmitted. Finish then clears the stored password for this origin and
            // the trimmed username, and clears the identity. The status text reflects whether the
            // stored password was removed.
            return async () => { object result = await CallForEditor("/api/recovery/reset", new { username = username.Text, credential = credential.Text, newPassword = next.Text, confirmPassword = confirm.Text }, response => Convert.ToBoolean(Api.Obj(response)["saved"])); if (!Convert.ToBoolean(Api.Obj(result)["saved"])) throw new Exception("主机返回未确认恢复成功，未再次提交。请核对原账号。"); bool cleared = BusinessSessionLifecycle.Finish(true, () => BusinessCredentialVault.Clear(api.Profile.origin, username.Text.Trim()), ClearIdentity); status.Text = cleared ? "业务密码已恢复，旧会话和本次恢复凭据失效，已清除本机保存的旧密码。请重新登录并保管新恢复凭据。" : "业务密码已恢复并退出，但本机保存的旧密码未能清除。请取消记住并手动输入新密码。"; };
        }
    }
}
