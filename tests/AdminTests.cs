/*
 * Drives the employee client's administration dialogs and then checks what the host stored, using
 * a separate admin API session. Each test makes its own accounts with a random username, so tests
 * that share one Host fixture do not collide. A test opens the admin's window, queues a handler
 * for each dialog title it expects with When, and then calls the client method that raises those
 * dialogs (ManageAccounts, AcceptTransfer, ShowAssignments). Once the window is disposed,
 * /api/admin or /api/me confirms the outcome. AdminOpenTests has its own fixture because it makes
 * the admin a member of a project.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Engineering.Employee;
using Xunit;

/// <summary>
/// Administration from the settings page: accounts, projects, member roles, transfers, scoped
/// authorization, against the stand-in server.
/// </summary>
public class AdminTests : IClassFixture<Host> {
 readonly Host host;
 readonly Api admin;
 /// <summary>
 /// xUnit builds a new instance for every test, so each test signs the admin in again and gets its
 /// own session against the shared Host.
 /// </summary>
 public AdminTests(Host host){this.host=host;admin=host.SignIn("admin","Admin-Pass-2026");}

 /// <summary>Off the window's thread, so the call never waits on the window's message loop.</summary>
 static string Unique(){return "u"+Guid.NewGuid().ToString("N").Substring(0,8);}
 /// <summary>
 /// Finds the account in the admin listing by id and gives null once the account is gone, which the
 /// deletion test asserts.
 /// </summary>
 object User(string id){return Api.Arr(Api.Obj(Host.Call(admin,"/api/admin"))["users"]).FirstOrDefault(u=>Api.Str(u,"id")==id);}
 /// <summary>
 /// Overload for callers that do not need the temporary password.
 /// </summary>
 string NewAccount(string username){string password;return NewAccount(username,out password);}
 /// <summary>
 /// Creates the account through the API rather than the UI and returns both the new id and the
 /// temporaryPassword from the reply. The name becomes the username plus 工, which the stale-digest
 /// test later passes back as expectedName.
 /// </summary>
 string NewAccount(string username,out string password){var created=Api.Obj(Host.Call(admin,"/api/admin",new{action="user.create",username,name=username+"工",unit="施工单位"}));password=Api.Str(created,"temporaryPassword");return Api.Str(created["user"],"id");}
 /// <summary>
 /// Resolves a project id by exact name; First throws when no project carries that name.
 /// </summary>
 string Project(string name){return Api.Str(Api.Arr(Api.Obj(Host.Call(admin,"/api/admin"))["projects"]).First(p=>Api.Str(p,"name")==name),"id");}

 /// <summary>The admin's window after its local sign-in (the admin belongs to no project).</summary>
 Client Admin(){
  var client=new Client(host);
  // Types into the login window's first and second text boxes in order, username and then
  // password.
  client.When("工程协同 · 业务登录",f=>{Client.Type(f,0,"admin");Client.Type(f,1,"Admin-Pass-2026");Client.Click(f,"登录业务");});
  // Waits for the status label to read 已登录…, so dialogs queued afterwards do not meet a window
  // that is still signing in.
  client.Form.Show();client.Until(()=>client.Get<Label>("status").Text.StartsWith("已登录"));return client;
 }
 /// <summary>Selects the account's row in the account list and presses the button.</summary>
 static Action<Form> Pick(string username,string button){return f=>{var grid=Client.All<DataGridView>(f).First();grid.ClearSelection();foreach(DataGridViewRow row in grid.Rows)if(Api.Str(row.Tag,"username")==username)row.Selected=true;Client.Click(f,button);};}
 /// <summary>
 /// Selects the first item whose text contains the label in the box-th combo box. FindIndex gives
 /// -1 when nothing matches, which clears the selection instead of failing here.
 /// </summary>
 static void Choose(Form f,int box,string label){var combo=Client.All<ComboBox>(f).ElementAt(box);combo.SelectedIndex=combo.Items.Cast<object>().ToList().FindIndex(i=>i.ToString().Contains(label));}
 /// <summary>The text of a message box (a form under Mono that paints its text).</summary>
 static string MessageText(Form box){return (string)box.GetType().GetField("msgbox_text",BindingFlags.NonPublic|BindingFlags.Instance).GetValue(box);}

 [Fact] public void CreatedAccountSignsInWithItsTemporaryPasswordAndMustChangeIt(){
  // shown stays null if the confirmation box never appears, and the Regex.Match below then throws,
  // so a missing box fails the test.
  var username=Unique();string shown=null;
  using(var client=Admin()){
   client.When("账号与项目管理",f=>Client.Click(f,"创建账号"));
   client.When("创建普通员工账号",f=>{Client.Type(f,0,username);Client.Type(f,1,"吴工");Client.Type(f,2,"施工单位");Client.Click(f,"确认创建员工账号");});
   // The temporary password is readable only from the message box text, so MessageText reads it
   // before the box is closed.
   client.When("主机已创建账号",f=>{shown=MessageText(f);f.Close();});
   client.Call("ManageAccounts");
  }
  // Group 1 takes everything after 新临时密码： up to the first whitespace, so a password containing a
  // space would be cut short.
  var account=host.SignIn(username,Regex.Match(shown,"新临时密码：(\\S+)").Groups[1].Value);
  // The new account's session is refused the project list with 403, while /api/me still answers
  // and reports mustChange.
  Assert.Equal(403,Assert.Throws<ApiFailure>(()=>Host.Call(account,"/api/projects")).StatusCode);
  Assert.True((bool)Api.Obj(Api.Obj(Host.Call(account,"/api/me"))["user"])["mustChange"]);
 }

 [Fact] public void RenameChangesOnlyTheName(){
  var username=Unique();var id=NewAccount(username);
  using(var client=Admin()){
   client.When("账号与项目管理",Pick(username,"修改姓名"));
   client.When("修改人员姓名",f=>{Client.Type(f,0,"王建国");Client.Click(f,"确认修改姓名");});
   client.When("账号与项目管理",f=>f.Close());
   client.Call("ManageAccounts");
  }
  // Comparing against the username shows that the login stayed the same while the display name
  // changed from username+工 to 王建国.
  Assert.Equal("王建国",Api.Str(User(id),"name"));Assert.Equal(username,Api.Str(User(id),"username"));
 }

 [Fact] public void DisablingEndsTheSessionsAndRefusesSignIn(){
  var username=Unique();string password;NewAccount(username,out password);
  // The session is opened before the account is disabled, so its later 401 shows that existing
  // sessions end and not only new sign-ins.
  var session=host.SignIn(username,password);
  using(var client=Admin()){
   client.When("账号与项目管理",Pick(username,"停用/启用账号"));
   // Changing the account state asks for confirmation in a 核对账号状态变更 box, and its OK button is
   // pressed here.
   client.When("核对账号状态变更",f=>Client.Click(f,"OK"));
   client.When("账号与项目管理",f=>f.Close());
   client.Call("ManageAccounts");
  }
  // The old session now gets 401, while a fresh sign-in with the same correct password gets 403.
  Assert.Equal(401,Assert.Throws<ApiFailure>(()=>Host.Call(session,"/api/me")).StatusCode);
  Assert.Equal(403,Assert.Throws<ApiFailure>(()=>host.SignIn(username,password)).StatusCode);
 }

 [Fact] public void DisabledAccountIsDeletedAfterTypingItsLogin(){
  // The account is disabled through the API first, so this UI run covers only the typed
  // confirmation step.
  var username=Unique();var id=NewAccount(username);Host.Call(admin,"/api/admin",new{action="user.active",id,active=false});
  using(var client=Admin()){
   client.When("账号与项目管理",Pick(username,"删除停用账号"));
   // The account's login is typed back into the first text box as confirmation.
   client.When("删除停用账号",f=>{Client.Type(f,0,username);Client.Click(f,"确认删除停用账号");});
   client.When("账号已删除",f=>f.Close());
   client.Call("ManageAccounts");
  }
  Assert.Null(User(id));
 }

 [Fact] public void TransferIsAcceptedByTheTargetItself(){
  var username=Unique();var id=NewAccount(username);var project=Project("城东综合楼工程");
  // Gives the account an executor role on the project so that it has something to transfer; the
  // empty expectedRoles states that it held no roles there before.
  Host.Call(admin,"/api/admin",new{action="member.set",project,user=id,roles=new[]{"executor"},expectedRoles=new string[0]});
  Host.Call(admin,"/api/admin",new{action="user.active",id,active=false});
  using(var client=Admin()){
   client.When("账号与项目管理",Pick(username,"移交责任"));
   // Chooses zhang as the target in the first combo box and enters the reason in the first text
   // box before starting the transfer.
   client.When("发起账号责任移交",f=>{Choose(f,0,"zhang");Client.Type(f,0,"调离，由张工接续。");Client.Click(f,"发起移交，等待本人接收");});
   client.When("移交已发起",f=>f.Close());
   client.Call("ManageAccounts");
  }
  // While the transfer waits for zhang, the delete preview reports eligible as false; it turns
  // true only after his acceptance below.
  Assert.False((bool)Api.Obj(Host.Call(admin,"/api/admin?deletePreview="+id))["eligible"]);
  using(var zhang=new Client(host).SignIn("zhang","Employee-Pass-1")){
   // Row.Data holds the transfer, and the row is matched by its source username because the shared
   // Host may also list other tests' transfers.
   zhang.When("接收账号移交",f=>{var list=Client.All<ListBox>(f).First();list.SelectedIndex=list.Items.Cast<Row>().ToList().FindIndex(r=>Api.Str(Api.Obj(r.Data)["source"],"username")==username);Client.Click(f,"本人确认接收");});
   // Types the phrase 确认接收 into the confirmation box before pressing its button.
   zhang.When("本人确认接收",f=>{Client.Type(f,0,"确认接收");Client.Click(f,"确认接收");});
   zhang.When("移交处理完成",f=>f.Close());
   zhang.Call("AcceptTransfer");
  }
  Assert.True((bool)Api.Obj(Host.Call(admin,"/api/admin?deletePreview="+id))["eligible"]);
 }

 [Fact] public void ResetPasswordMustBeChangedAtTheNextSignIn(){
  var username=Unique();NewAccount(username);
  using(var client=Admin()){
   client.When("账号与项目管理",Pick(username,"重置临时密码"));
   // The admin chooses this password, unlike user.create, which returns a generated one.
   client.When("重置密码",f=>{Client.Type(f,0,"Reset-Pass-77");Client.Click(f,"确定");});
   client.Call("ManageAccounts");
  }
  var account=host.SignIn(username,"Reset-Pass-77");
  Assert.True((bool)Api.Obj(Api.Obj(Host.Call(account,"/api/me"))["user"])["mustChange"]);
 }

 [Fact] public void CreatedProjectIsListedWithoutMembers(){
  // The Unique suffix keeps the name distinct, because Project(name) returns the first project
  // that matches.
  var name="南区管网工程"+Unique();
  using(var client=Admin()){
   client.When("账号与项目管理",f=>Client.Click(f,"创建项目"));
   client.When("创建项目",f=>{Client.Type(f,0,name);Client.Click(f,"确认创建项目");});
   client.Call("ManageAccounts");
  }
  var id=Project(name);
  // Creating a project on its own adds no membership row for the new project id.
  Assert.DoesNotContain(Api.Arr(Api.Obj(Host.Call(admin,"/api/admin"))["memberships"]),m=>Api.Str(m,"project_id")==id);
 }

 [Fact] public void MemberRolesAreSavedForTheChosenProject(){
  var username=Unique();var id=NewAccount(username);var project=Project("城东综合楼工程");
  using(var client=Admin()){
   client.When("账号与项目管理",Pick(username,"设置成员角色"));
   client.When("设置项目成员角色",f=>{Choose(f,0,"城东综合楼工程");var roles=Client.All<CheckedListBox>(f).First();
    // Checks exactly executor and reviewer, read from each item's Row.Data, and unchecks every
    // other role.
    for(int i=0;i<roles.Items.Count;i++)roles.SetItemChecked(i,new[]{"executor","reviewer"}.Contains((string)((Row)roles.Items[i]).Data));
    Client.Click(f,"确认设置成员角色");});
   client.Call("ManageAccounts");
  }
  var saved=Api.Arr(Api.Obj(Host.Call(admin,"/api/admin"))["memberships"]).Single(m=>Api.Str(m,"project_id")==project&&Api.Str(m,"user_id")==id);
  // The roles are sorted before the comparison so that the stored order does not matter.
  Assert.Equal(new[]{"executor","reviewer"},Api.Arr(Api.Obj(saved)["roles"]).Cast<string>().OrderBy(r=>r));
 }

 [Fact] public void AssignmentsShowThePermissionsEachRoleGives(){
  string shown=null;
  using(var zhang=new Client(host).SignIn("zhang","Employee-Pass-1")){
   // Picks zhang's assignment on 城东综合楼工程 by the row label's prefix.
   zhang.When("我的全部任职与权限",f=>{var list=Client.All<ListBox>(f).First();list.SelectedIndex=list.Items.Cast<Row>().ToList().FindIndex(r=>r.Label.StartsWith("城东综合楼工程"));
    var detail=Client.All<TextBox>(f).First();Client.Click(f,"核对所选范围的有效权限");
    // The effective permissions arrive after a host call, so a 50 ms timer polls the detail box
    // until 主机当前有效权限 appears, then keeps the text and closes the window.
    var wait=new Timer{Interval=50};wait.Tick+=delegate{if(!detail.Text.Contains("主机当前有效权限"))return;shown=detail.Text;wait.Stop();f.Close();};wait.Start();});
   zhang.Call("ShowAssignments");
  }
  Assert.Contains("模板 · 新增 · 此范围记录",shown);
  Assert.Contains(":template_admin",shown);
  // The leading newline anchors 财务 · to the start of a line, so only a line from the finance group
  // fails the test.
  Assert.DoesNotContain("\n财务 · ",shown);
 }

 [Fact] public void DeleteWithADigestThatALaterChangeMadeStaleIsRefused(){
  var username=Unique();var id=NewAccount(username);Host.Call(admin,"/api/admin",new{action="user.active",id,active=false});
  // The digest is taken while the account still has its first name.
  var digest=Api.Str(Host.Call(admin,"/api/admin?deletePreview="+id),"expectedDigest");
  // A rename with a matching expectedName changes the account and makes the earlier digest stale.
  Host.Call(admin,"/api/admin",new{action="user.name",id,expectedName=username+"工",name="新姓名"});
  var refusal=Assert.Throws<ApiFailure>(()=>Host.Call(admin,"/api/admin",new{action="user.delete",id,confirm=username,expectedDigest=digest}));
  // The 409 together with the account still being listed shows that the refused delete changed
  // nothing.
  Assert.Equal(409,refusal.StatusCode);Assert.NotNull(User(id));
 }

 [Fact] public void NonAdministratorIsRefusedEveryAdministration(){
  var zhang=host.SignIn("zhang","Employee-Pass-1");var username=Unique();
  Assert.Equal(403,Assert.Throws<ApiFailure>(()=>Host.Call(zhang,"/api/admin",new{action="user.create",username,name="某人"})).StatusCode);
  Assert.Equal(403,Assert.Throws<ApiFailure>(()=>Host.Call(zhang,"/api/admin")).StatusCode);
  // Checks through the admin's listing that the refused create left no account behind.
  Assert.DoesNotContain(Api.Arr(Api.Obj(Host.Call(admin,"/api/admin"))["users"]),u=>Api.Str(u,"username")==username);
 }
}

/// <summary>The account list opening by itself after sign-in (its own host: it makes the admin a manager).</summary>
public class AdminOpenTests : IClassFixture<Host> {
 readonly Host host;
 public AdminOpenTests(Host host){this.host=host;}

 [Fact] public void AccountListOpensAfterSignInForAnAdministratorOnly(){
  var admin=host.SignIn("admin","Admin-Pass-2026");
  // Creates a project and makes the admin its manager, so this admin is a project member, unlike
  // in AdminTests.
  var project=Api.Str(Host.Call(admin,"/api/admin",new{action="project.create",name="试点项目"}),"id");
  Host.Call(admin,"/api/admin",new{action="member.set",project,user=Api.Str(Api.Obj(Host.Call(admin,"/api/me"))["user"],"id"),roles=new[]{"manager"},expectedRoles=new string[0]});
  bool opened=false;
  using(var client=new Client(host)){
   // The handler is queued before sign-in so that the account list is caught whenever it opens on
   // its own.
   client.When("账号与项目管理",f=>{opened=true;f.Close();});
   client.SignIn("admin","Admin-Pass-2026");client.Until(()=>opened);
  }
  using(var zhang=new Client(host).SignIn("zhang","Employee-Pass-1")){
   // Keeps the message loop running for one second so that an account list opening for zhang would
   // have time to appear.
   var until=DateTime.UtcNow.AddSeconds(1);zhang.Until(()=>DateTime.UtcNow>until);
   // Any visible form other than zhang's main window counts as an account list that should not
   // have opened.
   Assert.DoesNotContain(Application.OpenForms.Cast<Form>(),f=>f.Visible&&f.Text!=zhang.Form.Text);
  }
 }
}
