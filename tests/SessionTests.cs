/*
 * Drives the employee window end to end against a shared Host, checking sign-in, sign-out, project
 * switching, password changes, recovery credentials, device enrolment and the host's refusals.
 * Each test builds a Client over a host and queues, through When, how to answer each dialog a
 * window method will open. It then runs that method through Call and reads the window's private
 * fields with Get. Tests that change passwords, flags or the transport use their own Host, so the
 * shared fixture's accounts stay as the other tests expect. Blocking host calls go through Away or
 * Refusal, which run them on a pool thread.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Engineering.Employee;
using Xunit;

/// <summary>
/// One Host is shared by every fact in the class, so tests using it must leave its accounts and
/// passwords as they found them.
/// </summary>
public class SessionTests : IClassFixture<Host> {
 readonly Host host;
 public SessionTests(Host host){this.host=host;}

 [Fact] public void SignInLoadsTheAccountsProjects(){
  using(var client=new Client(host).SignIn("zhang","Employee-Pass-1")){
   Assert.Equal("zhang",Api.Str(client.Get<object>("signedInUser"),"username"));
   Assert.Equal(2,client.Get<System.Windows.Forms.ComboBox>("projectChoice").Items.Count);
   Assert.Equal("zhang",client.Get<Api>("api").BusinessIdentity);
  }
 }

 [Fact] public void SignOutEndsTheHostSession(){
  using(var client=new Client(host).SignIn("zhang","Employee-Pass-1")){
   // The cookies are kept before sign-out so that a fresh Api can replay them afterwards. The 401
   // then shows that the host ended the session, not only that the window dropped its state.
   var cookies=client.Get<Api>("api").Cookies;
   client.When("退出业务账号",f=>Client.Click(f,"No"));
   client.Call("LogoutSession");
   Assert.Null(client.Get<object>("signedInUser"));
   Assert.Null(client.Get<Api>("api").BusinessIdentity);
   var old=new Api(host.Origin){Cookies=cookies};
   Assert.Equal(401,Refusal(()=>old.Call("/api/me").Wait()).StatusCode);
  }
 }

 [Fact] public void SwitchingProjectsShowsTheChosenProjectsDashboard(){
  using(var client=new Client(host).SignIn("zhang","Employee-Pass-1")){
   client.Get<ComboBox>("projectChoice").SelectedIndex=1;
   // Selecting index 1 starts a load that does not block. Until polls until busy clears and the
   // project name matches, so the dashboard read next belongs to the new project.
   client.Until(()=>!client.Get<bool>("busy")&&Api.Str(client.Get<object>("project"),"name")=="河西泵站改造工程");
   // Single fails unless the page body holds exactly one text box.
   var dashboard=Client.All<TextBox>(client.Get<Panel>("pageBody")).Single().Text;
   Assert.StartsWith("河西泵站改造工程 · 版本",dashboard);
   Assert.Contains("本账号项目角色：甲方查看",dashboard);
  }
 }

 [Fact] public void RefreshKeepsTheChosenProject(){
  using(var client=new Client(host).SignIn("li","Employee-Pass-2")){
   client.Get<ComboBox>("projectChoice").SelectedIndex=1;
   client.Until(()=>!client.Get<bool>("busy")&&Api.Str(client.Get<object>("project"),"name")=="河西泵站改造工程");
   // Reloading the list after a switch must keep both the loaded project and the combo index at 1.
   client.Call("LoadProjects");
   Assert.Equal("河西泵站改造工程",Api.Str(client.Get<object>("project"),"name"));
   Assert.Equal(1,client.Get<ComboBox>("projectChoice").SelectedIndex);
  }
 }

 [Fact] public void ChangedBusinessPasswordSignsInAndTheOldOneNoLonger(){
  // A private Host is used because the password change would break later sign-ins on the shared
  // fixture.
  using(var own=new Host())using(var client=new Client(own).SignIn("li","Employee-Pass-2")){
   client.When("修改业务密码",f=>{Client.Type(f,0,"Employee-Pass-2");Client.Type(f,1,"Li-Changed-Pass-2026");Client.Click(f,"确认修改业务密码");});
   client.Call("ChangePassword");
   // The new password must sign in, and the old one must be refused with 401, which shows the
   // change reached the host.
   Away(()=>own.SignIn("li","Li-Changed-Pass-2026"));
   Assert.Equal(401,Refusal(()=>own.SignIn("li","Employee-Pass-2")).StatusCode);
  }
 }

 [Fact] public void TemporaryPasswordIsChangedBeforeAnyProjectOpens(){
  using(var own=new Host()){
   // Restart applies a change to the host's stored state before the window starts; here it sets
   // the account's mustChange flag.
   own.Restart(state=>Api.Obj(Api.Arr(state["users"]).First(u=>Api.Str(u,"username")=="li"))["mustChange"]=true);
   // SignedIn is used instead of Client.SignIn because no project opens while the temporary
   // password is in force.
   using(var client=SignedIn(new Client(own),"li","Employee-Pass-2")){
    Assert.Null(client.Get<object>("project"));
    Assert.Contains(Client.All<Button>(client.Get<FlowLayoutPanel>("pageActions")),b=>b.Text=="修改临时密码");
    client.When("修改业务密码",f=>{Client.Type(f,0,"Employee-Pass-2");Client.Type(f,1,"Li-Own-Password-2026");Client.Click(f,"确认修改业务密码");});
    client.Call("ChangePassword");
    // After the change the window is signed out, and the host's user record read with the new
    // password reports mustChange false.
    Assert.Null(client.Get<object>("signedInUser"));
    Assert.StartsWith("密码已修改",client.Get<Label>("status").Text);
    var user=Api.Obj(Api.Obj(Away(()=>own.SignIn("li","Li-Own-Password-2026").Call("/api/me").Result))["user"]);
    Assert.False((bool)user["mustChange"]);
   }
  }
 }

 [Fact] public void IssuedRecoveryCredentialResetsTheAdministratorsPasswordOnce(){
  using(var own=new Host())using(var client=SignedIn(new Client(own),"admin","Admin-Pass-2026")){
   // The save dialog answered below writes the credential to this file. It is read back from the
   // line with the three-character prefix, which Substring(3) strips.
   var file=Path.Combine(own.Folder,"recovery.txt");
   // Clicked after the answering tick returns, so the save dialog it opens is answered too.
   client.When("保管业务管理员恢复凭据",f=>{Client.Type(f,0,"Admin-Pass-2026");f.BeginInvoke((Action)(()=>Client.Click(f,"确认签发并保管恢复凭据")));});
   client.When("恢复凭据请单独离线保管",f=>{FileName(f,file);Client.Click(f,"Save");});
   client.Call("ResetRecovery");
   var credential=File.ReadAllLines(file).Single(l=>l.StartsWith("凭据：")).Substring(3);
   client.When("退出业务账号",f=>Client.Click(f,"No"));
   client.Call("LogoutSession");
   client.When("业务管理员恢复",f=>{Client.Type(f,0,"admin");Client.Type(f,1,credential);Client.Type(f,2,"Admin-Recovered-2026");Client.Type(f,3,"Admin-Recovered-2026");Client.Click(f,"确认恢复业务密码");});
   client.Call("RecoverAccount");
   Assert.StartsWith("业务密码已恢复",client.Get<Label>("status").Text);
   Away(()=>own.SignIn("admin","Admin-Recovered-2026"));
   // A fresh Api with no session sends the same credential again; 403 shows the first recovery
   // consumed it.
   var again=new Api(own.Origin);
   Assert.Equal(403,Refusal(()=>again.Call("/api/recovery/reset",new{username="admin",credential,newPassword="Admin-Again-Pass-2026",confirmPassword="Admin-Again-Pass-2026"}).Wait()).StatusCode);
  }
 }

 [Fact] public void EnrolledDeviceIsReadBackAfterARestartAndReportsItsStatus(){
  using(var own=new Host()){
   // Restart leaves the state alone and rewrites the host's arguments to serve HTTPS, so the
   // origin stored at enrolment is https.
   own.Restart(state=>{},arguments=>arguments.Replace("--urls http://","--https --urls https://"));
   var profile=Path.Combine(own.Folder,"device-profile.dpapi");
   // The first window imports the invite and writes the profile file. The second is a new form
   // over the same file, showing the profile is read back.
   using(var client=Remote(own,profile)){
    client.When("选择管理员提供的个人邀请",f=>{FileName(f,Path.Combine(own.Folder,"employee-invite.json"));Client.Click(f,"Open");});
    client.When("核对主机身份",f=>Client.Click(f,"OK"));
    client.Call("ImportInvite");
    Assert.StartsWith("登记成功",client.Get<Label>("status").Text);
   }
   using(var client=Remote(own,profile)){
    Assert.Equal(own.Origin.Replace("http:","https:"),client.Get<Api>("api").Profile.origin);
    client.When("与主机管理员核对完整设备标识",f=>Client.Click(f,"OK"));
    client.Call("DeviceStatus");
    // The status stays pending because nothing approves the device between enrolment and the
    // query.
    Assert.Equal("设备状态：pending；绑定账号：zhang",client.Get<Label>("status").Text);
   }
  }
 }

 [Fact] public void WrongPasswordAtTheStartIsShownAndEndsTheProgram(){
  // As Main starts it: the window's tray on the single instance's pipe, run by Application.Run.
  var pipe=typeof(EmployeeForm).GetField("InstancePipe",BindingFlags.NonPublic|BindingFlags.Static);
  // A unique pipe name keeps any other running instance out of the test, and finally resets the
  // field to null.
  pipe.SetValue(null,"EngineeringEmployee-test-"+Guid.NewGuid().ToString("N"));
  try{
   using(var client=new Client(host)){
    // ended is cleared only by the watch tick, so it stays true only if the loop ends by itself
    // within the 30 000 ms interval.
    string notice=null;bool ended=true;
    client.When("工程协同 · 业务登录",f=>{Client.Type(f,0,"zhang");Client.Type(f,1,"Not-The-Password-1");Client.Click(f,"登录业务");});
    client.When("工程协同 · 员工端",f=>{notice=Message(f);Client.Click(f,"OK");});
    // A loop whose quit message was lost is ended by the watch, through a context without the closed window.
    var context=new ApplicationContext(client.Form);var watch=new System.Windows.Forms.Timer{Interval=30000};
    watch.Tick+=delegate{ended=false;watch.Stop();context.MainForm=null;context.ExitThread();};watch.Start();
    Application.Run(context);watch.Dispose();
    Assert.True(ended,"the message loop did not end");
    Assert.Equal("账号或密码不正确。",notice);
   }
  }finally{pipe.SetValue(null,null);}
 }

 [Fact] public void WrongCurrentPasswordIsRefusedAndTheOldOneStays(){
  using(var client=new Client(host).SignIn("li","Employee-Pass-2")){
   // The current-password field gets a wrong value. The refusal must be shown, and the old
   // password must still sign in afterwards.
   Assert.EndsWith("当前业务密码不正确。",Refused(client,"ChangePassword","修改业务密码","确认修改业务密码","Not-The-Password-1","Li-Another-Pass-2026"));
   Away(()=>host.SignIn("li","Employee-Pass-2"));
  }
 }

 [Fact] public void RecoveryResetWithMismatchedPasswordsIsRefused(){
  // The credential is issued straight through the host API. A mismatched confirmation must be
  // refused and must leave the admin password unchanged.
  var credential=Api.Str(Away(()=>host.SignIn("admin","Admin-Pass-2026").Call("/api/recovery/issue",new{currentPassword="Admin-Pass-2026"}).Result),"credential");
  using(var client=new Client(host)){
   Assert.EndsWith("两次输入的新密码不一致。",Refused(client,"RecoverAccount","业务管理员恢复","确认恢复业务密码","admin",credential,"Admin-Recovered-2026","Admin-Mistyped-2026"));
   Away(()=>host.SignIn("admin","Admin-Pass-2026"));
  }
 }

 [Fact] public void StaleRevisionIsRefusedAndChangesNothing(){
  var api=host.SignIn("li","Employee-Pass-2");var project=Api.Obj(api.Call("/api/projects?bootstrap=1&selected=").Result)["project"];
  var revision=Convert.ToInt64(Api.Obj(project)["revision"]);var path="/api/projects/"+Api.Str(project,"id");
  // The command carries a revision one below the current one, e.g. 6 when the host holds 7. The
  // host answers 409, and the revision read again is still 7.
  var refusal=Refusal(()=>api.Call(path+"/command",new{revision=revision-1,action="task.report",payload=Report(),requestId=Guid.NewGuid().ToString("N")}).Wait());
  Assert.Equal(409,refusal.StatusCode);
  Assert.Equal(revision,Convert.ToInt64(Api.Obj(api.Call(path).Result)["revision"]));
 }

 [Fact] public void RepeatedRequestIdReturnsTheFirstAnswerWithoutActingAgain(){
  var api=host.SignIn("li","Employee-Pass-2");var project=Api.Obj(api.Call("/api/projects?bootstrap=1&selected=").Result)["project"];
  var revision=Convert.ToInt64(Api.Obj(project)["revision"]);var path="/api/projects/"+Api.Str(project,"id");var requestId=Guid.NewGuid().ToString("N");
  // Both posts share one requestId. The second returns the same id, and the revision rises by one
  // only, e.g. 7 to 8.
  var first=api.Call(path+"/command",new{revision,action="task.report",payload=Report(),requestId}).Result;
  var again=api.Call(path+"/command",new{revision,action="task.report",payload=Report(),requestId}).Result;
  Assert.Equal(Api.Str(first,"id"),Api.Str(again,"id"));
  Assert.Equal(revision+1,Convert.ToInt64(Api.Obj(api.Call(path).Result)["revision"]));
  // Reusing that requestId for a different action at the new revision is refused with 409.
  Assert.Equal(409,Refusal(()=>api.Call(path+"/command",new{revision=revision+1,action="task.start",payload=new{id=Api.Str(first,"id")},requestId}).Wait()).StatusCode);
 }

 [Fact] public void RequestWithAWrongDeviceSignatureIsRefused(){
  using(var own=new Host()){
   own.Restart(state=>{},arguments=>arguments.Replace("--urls http://","--https --urls https://"));
   var invite=File.ReadAllText(Path.Combine(own.Folder,"employee-invite.json"));
   var enrolling=new Api{Profile=Api.Import(invite)};
   var device=enrolling.Call("/device/enroll",new{invite=Api.Str(Api.Json.DeserializeObject(invite),"invite"),label="test",platform="windows"}).Result;
   // The forged profile keeps the enrolled device id but carries a secret other than the one the
   // host issued.
   var forged=new Api{Profile=Api.Import(invite)};forged.Profile.id=Api.Str(device,"id");forged.Profile.secret=new string('0',64);
   var refusal=Refusal(()=>forged.Call("/device/status").Wait());
   Assert.Equal(401,refusal.StatusCode);
   Assert.Equal("设备签名无效。",refusal.Message);
   // The same id with the issued secret is accepted, so the 401 came from the signature and not
   // from an unknown device.
   enrolling.Profile.id=forged.Profile.id;enrolling.Profile.secret=Api.Str(device,"secret");
   Assert.Equal("pending",Api.Str(enrolling.Call("/device/status").Result,"state"));
  }
 }

 /// <summary>
 /// Payload shared by the command tests.
 /// </summary>
 static object Report(){return new{title="现场上报",description="处理要求",due="2026-12-31",kind="工作任务",discipline="土建"};}

 static ApiFailure Refusal(Action call){
  // Record.Exception catches what Wait throws. Nested AggregateException layers are unwrapped, and
  // IsType fails the test unless an ApiFailure remains.
  var error=Record.Exception(()=>Task.Run(call).Wait());while(error is AggregateException)error=error.InnerException;
  return Assert.IsType<ApiFailure>(error);
 }

 /// <summary>
 /// Runs a blocking host call off the test thread, whose window message context would deadlock it.
 /// </summary>
 static T Away<T>(Func<T> call){return Task.Run(call).Result;}

 /// <summary>
 /// Shows the window and answers its start sign-in; unlike Client.SignIn it does not wait for a project.
 /// </summary>
 static Client SignedIn(Client client,string username,string password){
  client.When("工程协同 · 业务登录",f=>{Client.Type(f,0,username);Client.Type(f,1,password);Client.Click(f,"登录业务");});
  // Showing the form triggers the start sign-in. Until then waits for a signed-in user and for
  // busy to clear.
  client.Form.Show();client.Until(()=>client.Get<object>("signedInUser")!=null&&!client.Get<bool>("busy"));return client;
 }

 /// <summary>
 /// A Client whose form is the remote-mode window keeping its device profile in the given file.
 /// </summary>
 static Client Remote(Host host,string profile){
  // The Client's own form is disposed and replaced, by reflection on its Form field, with a window
  // built over the profile file.
  var client=new Client(host);client.Form.Dispose();
  var form=new EmployeeForm(profile);typeof(Client).GetField("Form").SetValue(client,form);form.Show();return client;
 }

 /// <summary>
 /// Fills the dialog opened through the method, sends it, and returns the refusal the dialog shows;
 /// the dialog is then closed and its input discarded.
 /// </summary>
 static string Refused(Client client,string method,string title,string action,params string[] texts){
  string message=null;
  // Each text goes into the dialog input with the same index, then the action button is clicked.
  client.When(title,f=>{for(int i=0;i<texts.Length;i++)Client.Type(f,i,texts[i]);Client.Click(f,action);
   var wait=new System.Windows.Forms.Timer{Interval=50};
   // A 50 ms timer polls for the label whose text starts with the prefix, because the refusal
   // appears only after the host answers. Once found, the timer records the text and closes the
   // dialog.
   wait.Tick+=delegate{var shown=Client.All<Label>(f).FirstOrDefault(l=>l.Text.StartsWith("未保存"));if(shown==null)return;wait.Dispose();message=shown.Text;Client.Click(f,"取消 / 关闭");};wait.Start();});
  // Closing a dialog that still holds typed input raises this prompt, which is answered by
  // discarding.
  client.When("尚有未提交内容",f=>Client.Click(f,"放弃并关闭"));
  client.Call(method);return message;
 }

 /// <summary>
 /// Types a path into a Mono file dialog's file name box.
 /// </summary>
 static void FileName(Form dialog,string path){Client.All<ComboBox>(dialog).Single(c=>c.DropDownStyle==ComboBoxStyle.DropDown).Text=path;}

 /// <summary>
 /// The text of a Mono message box, which draws it without a label.
 /// </summary>
 static string Message(Form box){return (string)box.GetType().GetField("msgbox_text",BindingFlags.NonPublic|BindingFlags.Instance).GetValue(box);}
}
