/*
 * Routes menu items and form events through Run, and builds the credential form for
 * business-administrator password recovery. The recovery form opens only on the local host with no
 * user signed in. It collects four text fields, passes them to a caller-supplied factory whose
 * task runs on submit, then clears and disposes the fields. Project selection changes are ignored
 * while projects are syncing or the form is busy.
 */
using System;
using System.IO.Compression;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Security.Cryptography.X509Certificates;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Engineering.Employee {
 public partial class EmployeeForm:Form {
  /// <summary>
  /// The action receives the four fields and returns the task that performs recovery; it is invoked
  /// only when SubmitFields calls back.
  /// </summary>
  async Task SingleUsernameCredentialForm(Func<TextBox,TextBox,TextBox,TextBox,Func<Task>> action) {
   if(!(localHost))throw new Exception("业务管理员忘密恢复需在主机本机进行；普通员工请联系业务管理员重置。");
   if(signedInUser!=null)throw new Exception("当前已登录，请使用修改密码或先退出账号。");
   TextBox username=new TextBox(), credential=new TextBox{UseSystemPasswordChar=true}, next=new TextBox{UseSystemPasswordChar=true}, confirm=new TextBox{UseSystemPasswordChar=true};
   try { await SubmitFields("业务管理员恢复","需要预先保管的一次性业务恢复凭据；不能使用主机恢复凭据。凭据和密码不写入编辑草稿。","确认恢复业务密码",new[]{"业务管理员登录名","一次性恢复凭据","新业务密码（12至128字符）","再次输入新密码"},new Control[]{username,credential,next,confirm},async()=>{ await action(username,credential,next,confirm)();},null); }
   finally { credential.Clear();next.Clear();confirm.Clear();username.Dispose();credential.Dispose();next.Dispose();confirm.Dispose(); }
  }
  /// <summary>
  /// Each click goes through Run rather than being awaited directly by the handler.
  /// </summary>
  void Item(ContextMenuStrip m,string text,Func<Task> action){ m.Items.Add(text,null,async delegate{ await Run(action); });return;}
  async void RunLogin(object s,EventArgs e){await Run(Login);return;}
  async void RunOperationalAccountSwitch(object s,EventArgs e){await Run(SwitchAccount);return;}
  async void RunPasswordChange(object s,EventArgs e){await Run(ChangePassword);return;}
  async void RunLogout(object s,EventArgs e){await Run(LogoutSession);return;}
  async void RunRecovery(object s,EventArgs e){await Run(RecoverAccount);return;}
  async void RunIssueRecovery(object s,EventArgs e){await Run(ResetRecovery);return;}
  async void RunReviewPending(object s,EventArgs e){await Run(ReviewPendingOperations);return;}
  async void RunPrivateSettings(object s,EventArgs e){await Run(OpenPrivateNetworkSettings);return;}
  /// <summary>
  /// Copies projectChoice's index into projects before loading, keeping both selections aligned.
  /// </summary>
  async void ProjectChanged(object s,EventArgs e){if(!syncingProjects&&!busy){projects.SelectedIndex=projectChoice.SelectedIndex;await Run(LoadProject);}}
 }
}
