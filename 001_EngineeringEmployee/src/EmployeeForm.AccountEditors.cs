/*
 * Implements the employee form's account and project editors, which all send an action object to
 * "/api/admin" through CallForEditor. The nested classes hold shared dialog state, such as the
 * parent data, the owner form, the dialog window and the grid selection, so that event handlers
 * can reach it. AccountActionButton only records which action was picked in selection.selected and
 * closes the dialog, leaving the caller to carry out that action. MemberRoleEditor reads roles
 * into loadedRoles through LoadRoles, and SaveRoles later sends them back as expectedRoles.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace Engineering.Employee {
 public partial class EmployeeForm:Form {
  private async Task ToggleAccountActive(object target){
   // The check runs again after the confirmation box, because the account could change while the
   // modal dialog waits.
   RequireManagedOrdinaryAccount(target);
   // The request flips the stored flag: an account whose "active" is true is asked to become
   // inactive.
   bool activate=!Convert.ToBoolean(Api.Obj(target)["active"]);
   if(MessageBox.Show(this,(activate?"启用":"停用")+"业务账号“"+Api.Str(target,"username")+"”？\r\n停用会退出该账号全部业务登录，业务记录和个人 VPN 配置保留。","核对账号状态变更",MessageBoxButtons.OKCancel,MessageBoxIcon.Exclamation)!=DialogResult.OK){return;}
   RequireManagedOrdinaryAccount(target);
   object result=await CallForEditor("/api/admin",new{action="user.active",id=Api.Str(target,"id"),active=activate},null);
   // A result without a true "ok" throws, so the account list is not reloaded and the user is told
   // not to resubmit.
   if(!Convert.ToBoolean(Api.Obj(result)["ok"])){throw new Exception("账号状态结果未能确认，请先核对，不要重复提交。");}
   await ManageAccounts();
  }
  private async Task CreateProject(string name){
   object result=await CallForEditor("/api/admin",new{action="project.create",name=name},null);
   // The project field is replaced by a dictionary that holds only the new id returned by the
   // host.
   project=new Dictionary<string,object>{{"id",Api.Str(result,"id")}};
  }
  private sealed class AccountDialogData { public object data; public EmployeeForm owner; }
  private sealed class AccountDialogWindow { public ResponsiveForm form; }
  private sealed class AccountSelection { public DataGridView grid; public string selected; public object selectedAccount; }
  private sealed class AccountActionButton { public AccountSelection selection; public AccountDialogWindow window; public AccountDialogData context; public string value;
   public void OnClick(object sender,EventArgs e){
    // These five actions need exactly one selected row, and the owner must be able to manage
    // accounts. The row must not be an admin or the signed-in user.
    if(value=="修改姓名"||value=="重置临时密码"||value=="停用/启用账号"||value=="移交责任"||value=="删除停用账号"){
     if(selection.grid.SelectedRows.Count!=1){MessageBox.Show(window.form,"请先选择一个普通员工账号。");return;}
     selection.selectedAccount=selection.grid.SelectedRows[0].Tag;
     if(!context.owner.CanManageBusinessAccounts()||Convert.ToBoolean(Api.Obj(selection.selectedAccount)["admin"])||Api.Str(selection.selectedAccount,"id")==Api.Str(context.owner.signedInUser,"id")){MessageBox.Show(window.form,"此处只能处理其他普通员工账号；本人密码请从登录与连接修改。");return;}
    }
    // Role setting needs no selection; a single selected row is only kept as a preset.
    if(value=="设置成员角色"&&selection.grid.SelectedRows.Count==1){selection.selectedAccount=selection.grid.SelectedRows[0].Tag;}
    selection.selected=value;window.form.Close();
   }
  }
  private sealed class NewAccountInput { public AccountSelection selection; public AccountDialogWindow window; public AccountDialogData context; public TextBox name; public TextBox username; public TextBox unit;
   public async Task CreateAccount(){
    object result=await context.owner.CallForEditor("/api/admin",new{action="user.create",username=username.Text,name=name.Text,unit=unit.Text},null);
    // The temporary password comes only from this result and is shown just once in this message.
    MessageBox.Show(context.owner,"账号："+Api.Str(Api.Obj(result)["user"],"username")+"\r\n新临时密码："+Api.Str(result,"temporaryPassword")+"\r\n请私下交给本人，首次登录须改密。","主机已创建账号");
   }
  }
  private sealed class MemberRoleEditor { public AccountSelection selection; public AccountDialogWindow window; public AccountDialogData context; public ComboBox projectCombo; public ComboBox personCombo; public CheckedListBox roles; public Label roleStatus; public string[] loadedRoles; public Action load;
   /// <summary>
   /// An unselected combo passes "" to Roles, and the status text reports a missing selection, no
   /// saved roles or the number of roles loaded.
   /// </summary>
   public void LoadRoles(){loadedRoles=MemberRolePreset.Roles(context.data,projectCombo.SelectedItem==null?"":context.owner.Person(projectCombo),personCombo.SelectedItem==null?"":context.owner.Person(personCombo));MemberRolePreset.Apply(roles,loadedRoles);roleStatus.Text=projectCombo.SelectedItem==null||personCombo.SelectedItem==null?"请选择项目与人员。":loadedRoles.Length==0?"此人员在所选项目没有已保存的成员角色。小组任职及授权另行管理。":"已从主机回填 "+loadedRoles.Length+" 项项目成员角色；小组任职及授权另行管理。";}
   public void OnProjectChanged(object s,EventArgs e){load();} public void OnUserChanged(object s,EventArgs e){load();}
   public async Task SaveRoles(){
    string projectId=context.owner.Person(projectCombo);string userId=context.owner.Person(personCombo);List<string> chosen=new List<string>();
    foreach(Row row in roles.CheckedItems){chosen.Add(Convert.ToString(row.Data));}
    // An empty choice is rejected, so a member is never left with zero roles here.
    if(chosen.Count==0){throw new Exception("请选择至少一个角色；此处不移除成员。");}
    // expectedRoles carries the roles from the last LoadRoles call, and is null if LoadRoles never
    // ran.
    await context.owner.CallForEditor("/api/admin",new{action="member.set",project=projectId,user=userId,roles=chosen.ToArray(),expectedRoles=loadedRoles},null);
   }
  }
 }
}
