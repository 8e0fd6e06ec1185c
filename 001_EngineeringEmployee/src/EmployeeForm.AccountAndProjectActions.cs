/*
 * Handles the business-account and project actions of EmployeeForm: changing the password, logging
 * out, loading projects, running task workflow steps, saving original files and confirming exit.
 * The actions share the api client and the signedInUser and project fields, and task steps end in
 * SendWorkflow with the selected task's id. Logout and exit both ask whether to clear the saved
 * password. They then leave the order of remote logout, vault clearing and ClearIdentity to
 * lifecycle helpers. Task actions throw until a project is set, which LoadProjects does.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Engineering.Employee { public partial class EmployeeForm : Form {
    /// <summary>
    /// Password boxes are cleared and disposed whether the submit succeeds, fails or is cancelled.
    /// A temporary password that must be changed goes through PasswordChange (/api/password).
    /// </summary>
    async Task ChangePassword() { TextBox old=new TextBox{UseSystemPasswordChar=true}; TextBox next=new TextBox{UseSystemPasswordChar=true}; try{await SubmitFields("修改业务密码","只修改业务密码，不修改个人 VPN 凭据；成功后请重新登录。","确认修改业务密码",new[]{"当前业务密码","新业务密码（按主机密码规则）"},new Control[]{ old, next },signedInUser!=null&&Convert.ToBoolean(Api.Obj(signedInUser)["mustChange"])?PasswordChange(old,next):async ()=> await CallForEditor("/api/change-business-password",new Dictionary<string,string>{{"current",old.Text},{"next",next.Text}}),null);}finally{old.Clear();next.Clear();old.Dispose();next.Dispose();} }
    /// <summary>
    /// The clear-password question appears only when signed in, and Cancel aborts with nothing
    /// changed. A 401 from /api/logout is accepted, but any other failure propagates before local
    /// identity is touched. Origin and account are read before the call, so the vault entry to
    /// clear is fixed up front. The message is chosen from Finish's result and the user's choice.
    /// </summary>
    async Task LogoutSession() { bool clearSaved=false; if(signedInUser!=null){DialogResult choice=MessageBox.Show(this,"退出时是否清除此 Windows 用户保存的当前业务密码？","退出业务账号",MessageBoxButtons.YesNoCancel,MessageBoxIcon.Question,MessageBoxDefaultButton.Button1);if(choice==DialogResult.Cancel)return;clearSaved=choice==DialogResult.Yes;} if(signedInUser==null){ClearIdentity();status.Text="当前没有已登录的业务账号。";return;} string origin=api.Profile.origin; string account=Api.Str(signedInUser,"username"); try{await api.Call("/api/logout",new{});}catch(ApiFailure f){if(f.StatusCode!=401)throw;} bool cleared=BusinessSessionLifecycle.Finish(clearSaved,()=>BusinessCredentialVault.Clear(origin,account),ClearIdentity); status.Text=cleared?(clearSaved?"已经退出业务账号并清除本机保存的密码。":"已经退出业务账号，按你的选择保留本机保存的密码。"):"已经退出业务账号，但系统保存的密码未能清除，请取消记住后核对。"; }
    /// <summary>
    /// A dictionary response must carry the bootstrap kind; any other response is read as a bare
    /// project array. The previous selection is kept if its id is still listed, otherwise the first
    /// project is chosen. Bootstrap detail must match a listed id, and missing detail with a
    /// non-empty list is an error. The reference page shows only when no project detail is applied.
    /// </summary>
    async Task LoadProjects() { object res=await api.Call("/api/projects?bootstrap=1&selected="+Uri.EscapeDataString(project==null?"":Api.Str(project,"id")),null); var boot=res as Dictionary<string,object>; if(boot!=null&&Api.Str(boot,"kind")!="engineering-project-bootstrap-v1")throw new Exception("项目响应无法核对，请刷新。"); object[] list=Api.Arr(boot==null?res:boot["projects"]); projects.Items.Clear(); foreach(object item in list)projects.Items.Add(new Row{Data=item,Label=Api.Str(item,"name")}); bool kept=false; foreach(Row row in projects.Items){if(project!=null&&Api.Str(row.Data,"id")==Api.Str(project,"id"))kept=true;} if(!kept){project=null;tasks.Items.Clear();files.Items.Clear();details.Clear();if(projects.Items.Count>0)project=((Row)projects.Items[0]).Data;} SyncProjectChoices(); if(boot!=null){object detail=boot["project"];if(detail!=null){bool owned=false;foreach(Row row in projects.Items){if(Api.Str(row.Data,"id")==Api.Str(detail,"id"))owned=true;}if(!owned)throw new Exception("项目响应归属无法核对。");ApplyProjectDetails(detail);return;}if(list.Length!=0)throw new Exception("项目详情缺失，请刷新。");} else if(project!=null){await LoadProject();return;} RenderReferencePage(); status.Text="已登录；当前没有获授权项目。"; }
    /// <summary>
    /// Reads the list's selected row, not the project field, and does nothing when no row is
    /// selected.
    /// </summary>
    async Task LoadProject() { Row s=projects.SelectedItem as Row; if(s==null)return; ApplyProjectDetails(await api.Call("/api/projects/"+Api.Str(s.Data,"id"),null)); }
    /// <summary>
    /// The caller's extra dictionary is reused and its id entry is overwritten with the selected
    /// task's id.
    /// </summary>
    async Task RunTaskAction(string action,Dictionary<string,object> extra) { Row row=tasks.SelectedItem as Row; if(row==null||project==null)throw new Exception("请先选择项目和事项。"); Dictionary<string,object> body=extra??new Dictionary<string,object>(); body["id"]=Api.Str(row.Data,"id"); await SendWorkflow(action,body); }
    /// <summary>
    /// The callback reads the selection again at submit time, so the id sent is the one selected
    /// then.
    /// </summary>
    async Task Note() { if(!(tasks.SelectedItem is Row))throw new Exception("请先选择项目和事项。"); await SubmitText("补充处理记录","记录内容按当前事项权限保存。","确认保存处理记录",async v=>await SendWorkflow("receipt.note",new{id=Api.Str((tasks.SelectedItem as Row).Data,"id"),note=v}),null); }
    /// <summary>
    /// A null from any prompt cancels the report, and kind and discipline are always sent as fixed
    /// values.
    /// </summary>
    async Task Report() { if(project==null)throw new Exception("请先选择项目。"); var title=Input("现场上报","事项名称",false);if(title==null)return; var instruction=Input("现场上报","处理要求",false);if(instruction==null)return; var due=Input("现场上报","截止日期（YYYY-MM-DD）",false);if(due==null)return;await SendWorkflow("task.report",new{title=title,description=instruction,due=due,kind="工作任务",discipline="土建"});}
    /// <summary>
    /// The download runs only after a save path is chosen. A stored hash of exactly 64 characters
    /// is checked, and a mismatch throws before any file is written.
    /// </summary>
    async Task SaveSelectedOriginal() { Row row=files.SelectedItem as Row; if(row==null || project==null)throw new Exception("请选择原件。"); using(var d=new SaveFileDialog{FileName=Path.GetFileName(Api.Str(row.Data,"name")),OverwritePrompt=true}){ if(d.ShowDialog(this)!=DialogResult.OK)return; var b=await api.Bytes("/api/projects/"+Api.Str(project,"id")+"/files/"+Api.Str(row.Data,"id"),"GET",null,"application/json",null);string expect=Api.Str(row.Data,"hash");if(expect.Length==64&&Api.Hash(b)!=expect)throw new Exception("原件校验失败，未写入所选位置。");File.WriteAllBytes(d.FileName,b);status.Text="下载完成，共 "+b.Length+" 字节。"; } }
    /// <summary>
    /// Returns false while busy or while owned forms are open. A null clearSaved carries a Cancel
    /// choice into Run. Each unconfirmed step adds its own notice, and both notices are joined by a
    /// blank line.
    /// </summary>
    async Task<bool> ConfirmExit() { if(busy||OwnedForms.Length>0)return false; busy=true; try{bool signedIn=signedInUser!=null; bool? clearSaved=false; string origin=api.Profile==null?null:api.Profile.origin; string account=signedIn?Api.Str(signedInUser,"username"):null; if(signedIn){DialogResult choice=MessageBox.Show(this,"退出时是否清除此 Windows 用户保存的当前业务密码？","退出业务账号",MessageBoxButtons.YesNoCancel,MessageBoxIcon.Question,MessageBoxDefaultButton.Button1);clearSaved=choice!=DialogResult.Cancel?(bool?)(choice==DialogResult.Yes):null;} ApplicationExitLifecycle.Result result=await ApplicationExitLifecycle.Run(signedIn,clearSaved,RemoteLogout,()=>BusinessCredentialVault.Clear(origin,account),ClearIdentity,8000); if(result.Cancelled)return false; if(!result.MayClose){status.Text="本机业务会话未能安全清除，窗口已保留。";return false;} string notice=""; if(!result.RemoteLogoutConfirmed)notice="服务器注销未确认。本机业务会话已清除，点击“确定”后正常关闭员工端；远端会话仍按服务器原有有效期和权限处理，不能视为已经撤销。不会自动重发注销，也不会停止个人 VPN。"; if(!result.SavedPasswordChoiceApplied)notice=notice+(notice.Length>0?"\r\n\r\n":"")+"按你的选择清除保存密码未能完成；本机业务会话已清除，但 Windows 保存的密码可能仍在，下次登录时请核对保存设置。"; if(notice.Length>0)MessageBox.Show(this,notice,"退出员工端",MessageBoxButtons.OK,MessageBoxIcon.Information); return true;}finally{busy=false;} }
} }
