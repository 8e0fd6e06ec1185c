/*
 * Handles three account actions: starting or cancelling a responsibility transfer for a
 * deactivated account, accepting or declining a transfer addressed to the signed-in user, and
 * deleting a deactivated account. Each action first fetches a server preview or inbox, then shows
 * a dialog, and finally posts an action to "/api/admin" through CallForEditor. Each post carries
 * the version or digest taken from that earlier read. SameTransferActor is called with the user id
 * captured at the start after each await and again inside each submit callback, so every flow
 * stays bound to the user who began it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Engineering.Employee
{
  public partial class EmployeeForm : Form
  {
    async System.Threading.Tasks.Task TransferAccount(object target, object data)
    {
      RequireManagedOrdinaryAccount(target);
      // Active accounts are refused, so a transfer is only ever started on an account that is
      // already deactivated.
      if (Convert.ToBoolean(Api.Obj(target)["active"])) throw new Exception("请先停用账号；仅停用会保留原责任，不会自动移交。");
      var actor = Api.Str(signedInUser, "id");
      var id = Api.Str(target, "id");
      var preview = await api.Call("/api/admin?accountPreview=" + id);
      // Checked again after the await, because the signed-in user could change while the preview
      // request was pending.
      SameTransferActor(actor);
      var pending = Api.Obj(preview)["pendingTransfer"];
      // If a transfer is already pending, only cancelling it is offered here, and the method
      // returns without opening the new-transfer form.
      if (pending != null)
      {
        if (MessageBox.Show(this, "该账号已有待接收移交。管理员不能代替接收人确认。\r\n是否取消这笔待接收移交？原账号仍保持停用。", "移交待确认", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK) return;
        SameTransferActor(actor);
        // The pending record's version is sent back so the server can tell whether that transfer
        // changed since the preview.
        await CallForEditor("/api/admin", new { action = "user.transfer.cancel", id = Api.Str(pending, "id"), expectedVersion = Convert.ToInt32(Api.Obj(pending)["version"]) });
        return;
      }
      var recipients = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
      // Only active users are offered as recipients, and the target account itself is excluded.
      foreach (var u in Api.Arr(Api.Obj(data)["users"])) if (Convert.ToBoolean(Api.Obj(u)["active"]) && Api.Str(u, "id") != id) recipients.Items.Add(new Row { Data = u, Label = Api.Str(u, "name") + " · " + Api.Str(u, "username") });
      var note = new TextBox { Multiline = true, Height = 90 };
      await SubmitFields("发起账号责任移交", "接收人必须本人登录确认，并已具有对应项目与岗位权限。不会复制原密码、VPN 身份或权限，原作者与历史保留。", "发起移交，等待本人接收", new[] { "接收人", "移交说明" }, new Control[] { recipients, note }, async () =>
      {
        // This callback runs later, on submit, so the actor and target checks are repeated at that
        // moment.
        SameTransferActor(actor);
        RequireManagedOrdinaryAccount(target);
        if (recipients.SelectedItem == null) throw new Exception("请选择接收人。");
        var recipient = ((Row)recipients.SelectedItem).Data;
        // The preview plan's digest ties the request to the plan the admin was shown.
        await CallForEditor("/api/admin", new { action = "user.transfer.request", id, targetId = Api.Str(recipient, "id"), note = note.Text, expectedDigest = Api.Str(Api.Obj(preview)["plan"], "digest") });
        MessageBox.Show(this, "已发起，等待接收人本人确认。原账号继续停用。", "移交已发起");
      });
    }
    async System.Threading.Tasks.Task AcceptTransfer()
    {
      if (signedInUser == null) throw new Exception("请先登录业务账号。");
      var actor = Api.Str(signedInUser, "id");
      var response = await api.Call("/api/admin?transferInbox=1");
      SameTransferActor(actor);
      // These locals are set by the dialog's button handlers and read after the dialog closes.
      object selected = null; bool accept = false; string phrase = null;
      using (var f = new ResponsiveForm { Text = "接收账号移交", Size = new Size(780, 520), StartPosition = FormStartPosition.CenterParent, Font = Font })
      {
        var list = new ListBox { Dock = DockStyle.Fill };
        foreach (var transfer in Api.Arr(Api.Obj(response)["transfers"])) list.Items.Add(new Row { Data = transfer, Label = Api.Str(Api.Obj(transfer)["source"], "name") + " · " + Api.Str(Api.Obj(transfer)["source"], "username") + "：" + Api.Str(transfer, "note") });
        var help = new Label { Dock = DockStyle.Top, Height = 75, Padding = new Padding(12), Text = "这里只显示指定给你本人的移交。接收不会复制权限、密码或 VPN 身份，原作者与历史保留。\r\n没有待接收项目时可直接关闭。" };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 65 };
        // Two buttons are built, true for accept and false for decline, and each click handler
        // captures its own decision value.
        foreach (var decision in new[] { true, false })
        {
          var b = new Button { Text = decision ? "本人确认接收" : "拒绝接收", AutoSize = true };
          // Closing the dialog without pressing a button leaves selected null, and the method then
          // returns with no request sent.
          b.Click += (s, e) => { if (list.SelectedItem == null) { MessageBox.Show(f, "请先选择一笔移交。"); return; } selected = ((Row)list.SelectedItem).Data; accept = decision; f.Close(); };
          buttons.Controls.Add(b);
        }
        f.Controls.Add(list); f.Controls.Add(help); f.Controls.Add(buttons); f.ShowDialog(this);
      }
      if (selected == null) return;
      SameTransferActor(actor);
      // Any transfer whose target_id differs from the signed-in user is rejected here as well.
      if (Api.Str(selected, "target_id") != actor) throw new Exception("接收身份不匹配。");
      phrase = accept ? "确认接收" : "拒绝接收";
      await SubmitText(accept ? "本人确认接收" : "拒绝接收", "请填写“" + phrase + "”。主机将重新核对当前责任及你现有权限，不会代替授权。", phrase, async confirm =>
      {
        SameTransferActor(actor);
        // The typed text must equal the phrase exactly; ordinal string comparison makes any extra
        // space or character fail.
        if (confirm != phrase) throw new Exception("确认文字不匹配。");
        await CallForEditor("/api/admin", new { action = accept ? "user.transfer.accept" : "user.transfer.decline", id = Api.Str(selected, "id"), expectedVersion = Convert.ToInt32(Api.Obj(selected)["version"]), expectedDigest = Api.Str(selected, "plan_digest"), confirm });
        MessageBox.Show(this, accept ? "已接收。管理员可核对后删除原停用账号；历史作者保留。" : "已拒绝接收，原责任没有变化。", "移交处理完成");
      });
    }
    async System.Threading.Tasks.Task DeleteEmployee(object target)
    {
      RequireManagedOrdinaryAccount(target);
      if (Convert.ToBoolean(Api.Obj(target)["active"])) throw new Exception("请先停用账号。");
      var actor = Api.Str(signedInUser, "id");
      var id = Api.Str(target, "id");
      var username = Api.Str(target, "username");
      var preview = await api.Call("/api/admin?deletePreview=" + id);
      SameTransferActor(actor);
      // When the account is not eligible, the blockers are joined with a full-width semicolon into
      // a single exception message; an empty blockers list gives an empty message.
      if (!Convert.ToBoolean(Api.Obj(preview)["eligible"]))
      {
        var reasons = new List<string>();
        foreach (var blocker in Api.Arr(Api.Obj(preview)["blockers"])) reasons.Add(Convert.ToString(blocker));
        throw new Exception(string.Join("；", reasons));
      }
      await SubmitText("删除停用账号", "请输入完整登录名“" + username + "”。登录账号将移除，历史作者和审计保留；删除后不可重新启用。", "确认删除停用账号", async confirm =>
      {
        SameTransferActor(actor);
        RequireManagedOrdinaryAccount(target);
        // The confirmation must match the full username exactly, not just part of it.
        if (confirm != username) throw new Exception("确认文字不匹配。");
        await CallForEditor("/api/admin", new { action = "user.delete", id, confirm, expectedDigest = Api.Str(preview, "expectedDigest") });
        MessageBox.Show(this, "登录账号已移除，历史身份、责任移交及审计保留。", "账号已删除");
      });
    }
  }
}
