/*
 * Tests people and acceptance records on the employee form's reference pages, plus the pure
 * helpers DeletionBoundary, SupplementaryRecordFilter and ThreeModulePolicy. Open sets the form's
 * private currentPage by reflection and re-renders, so a test lands on a page without navigating;
 * Command acts through a fresh session of another account. Because the host is shared, names get a
 * random suffix and records are found by name in the client's loaded project. Form actions finish
 * asynchronously, so tests wait with Until for the change and for busy to clear. A captured
 * deletion boundary holding transport, account, project and revision lets a stale revision stop a
 * delete.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Engineering.Employee;
using Xunit;

/// <summary>
/// A stand-in server whose first project already holds two closed tasks (li owns them), which
/// acceptances link to; the state file is written before the server reads it.
/// </summary>
public sealed class ClosedTasksHost : IDisposable {
 public readonly Host Host=new Host();
 public ClosedTasksHost(){
  // The callback edits the stored state before the server reads it.
  Host.Restart(state=>{
   // Maps username to id; ToDictionary throws on a duplicate username.
   var users=((object[])state["users"]).ToDictionary(u=>Api.Str(u,"username"),u=>Api.Str(u,"id"));
   var data=EmployeeForm.Map(EmployeeForm.Map(((object[])state["projects"])[0])["data"]);
   // Two closed tasks with ids "closed0" and "closed1", owned by li and created by zhang, replace
   // the first project's tasks.
   data["tasks"]=new[]{"地下室底板浇筑","配电室设备安装"}.Select((t,i)=>(object)new Dictionary<string,object>{{"id","closed"+i},{"title",t},{"status","closed"},{"owner",users["li"]},{"creator",users["zhang"]},{"files",new object[0]},{"history",new object[0]}}).ToArray();
  });
 }
 public void Dispose(){Host.Dispose();}
}

public class RecordTests : IClassFixture<ClosedTasksHost> {
 readonly Host host;
 public RecordTests(ClosedTasksHost fixture){host=fixture.Host;}

 /// <summary>
 /// A command of another account, sent through its own session.
 /// </summary>
 object Command(string user,string action,object payload){
  // Signs in again on every call; li gets its password and every other username the other one. The
  // target is the project named under "project" in /api/projects.
  var api=host.SignIn(user,user=="li"?"Employee-Pass-2":"Employee-Pass-1");return Host.Send(api,Api.Str(Api.Obj(Host.Call(api,"/api/projects"))["project"],"id"),action,payload);
 }
 static object[] Records(Client client,string key){return Api.Arr(Api.Obj(Api.Obj(client.Get<object>("project"))["data"])[key]);}
 static object Named(Client client,string key,string name){return Records(client,key).FirstOrDefault(r=>Api.Str(r,"name")==name);}
 /// <summary>
 /// Six hex characters of a Guid keep names unique across tests on the shared host.
 /// </summary>
 static string Unique(string name){return name+Guid.NewGuid().ToString("N").Substring(0,6);}
 Client Open(string user,string password,string page){
  var client=new Client(host).SignIn(user,password);
  // GetField returns null if the field is absent, and SetValue then throws; RenderReferencePage
  // draws the chosen page.
  typeof(EmployeeForm).GetField("currentPage",BindingFlags.NonPublic|BindingFlags.Instance).SetValue(client.Form,page);client.Call("RenderReferencePage");return client;
 }
 static Panel Page(Client client){return client.Get<Panel>("pageBody");}
 /// <summary>
 /// Takes the first column of the page's first grid.
 /// </summary>
 static string[] Rows(Client client){return Client.All<DataGridView>(Page(client)).First().Rows.Cast<DataGridViewRow>().Select(r=>Convert.ToString(r.Cells[0].Value)).ToArray();}
 /// <summary>
 /// The most recent visible window whose title starts with the prefix; Last throws if there is
 /// none.
 /// </summary>
 static Form Window(string prefix){return Application.OpenForms.Cast<Form>().Last(f=>f.Text.StartsWith(prefix)&&f.Visible);}
 string Acceptance(string name){
  // Every acceptance made here links the closed task "closed0".
  return Api.Str(Command("li","acceptance.create",new{name,discipline="土建",level="分项",description="底板混凝土",tasks=new[]{"closed0"}}),"id");
 }

 [Fact] public void APersonIsCreatedFromThePage(){
  var name=Unique("王建国");
  using(var client=Open("zhang","Employee-Pass-1","人员安全档案")){
   // Index 2 in the first combo box saves the discipline 机电; the dialog's confirm button has the
   // same text as the page button.
   client.When("新建人员档案",f=>{Client.Type(f,0,name);Client.Type(f,1,"AQ-001");Client.Choose(f,0,2);Client.Click(f,"新建人员档案");});
   // This page click opens the dialog handled above.
   Client.Click(client.Form,"新建人员档案");
   client.Until(()=>Named(client,"people",name)!=null&&!client.Get<bool>("busy"));
   var person=Named(client,"people",name);
   Assert.Equal("机电",Api.Str(person,"discipline"));
   // The second text box is saved as the credentialSerial field.
   Assert.Equal("AQ-001",Api.Str(Api.Obj(person)["fields"],"credentialSerial"));
   Assert.Contains(name,Rows(client));
  }
 }

 [Fact] public void TheListFiltersByEachDisciplineAndKeepsTheFilter(){
  string civil=Unique("土建员"),electric=Unique("机电员");
  Command("zhang","person.create",new{name=civil,discipline="土建",fields=new{}});Command("zhang","person.create",new{name=electric,discipline="机电",fields=new{}});
  using(var client=Open("zhang","Employee-Pass-1","人员安全档案")){
   var discipline=Client.All<ComboBox>(Page(client)).First();
   // Filter index 1 keeps 土建 and index 3 keeps 机电, as the two checks show.
   discipline.SelectedIndex=1;
   Assert.Contains(civil,Rows(client));Assert.DoesNotContain(electric,Rows(client));
   discipline.SelectedIndex=3;
   Assert.Contains(electric,Rows(client));Assert.DoesNotContain(civil,Rows(client));
   // Re-rendering keeps the chosen filter instead of resetting it.
   client.Call("RenderReferencePage");
   Assert.Equal("机电",Client.All<ComboBox>(Page(client)).First().Text);
   Assert.DoesNotContain(civil,Rows(client));
  }
 }

 [Fact] public void ADetailShowsThePersonAndSavesItsFields(){
  var name=Unique("赵六");
  Command("zhang","person.create",new{name,discipline="通用",fields=new Dictionary<string,string>{{"validUntil","2026-12-31"}}});
  using(var client=Open("zhang","Employee-Pass-1","人员安全档案")){
   client.Call("ShowSupplementaryRecord",true,Named(client,"people",name));
   var detail=Window("记录详情 · "+name);
   Assert.Contains("validUntil：2026-12-31",string.Join("\n",Client.All<TextBox>(detail).Select(t=>t.Text)));
   // The person detail toolbar offers exactly these buttons, in this order.
   Assert.Equal(new[]{"删除记录","预览附件","编辑人员档案","导出申请材料"},detail.Controls.OfType<FlowLayoutPanel>().First().Controls.OfType<Button>().Select(b=>b.Text).ToArray());
   client.When("补充档案",f=>{Client.Type(f,0,"2027-06-30");Client.Click(f,"保存／确认");});
   Client.Click(detail,"编辑人员档案");
   // The save happens asynchronously, so the test waits for the stored field to change and busy to
   // clear.
   client.Until(()=>Api.Str(Api.Obj(Named(client,"people",name))["fields"],"validUntil")=="2027-06-30"&&!client.Get<bool>("busy"));
  }
 }

 [Fact] public void AFileIsAttachedToAPerson(){
  var name=Unique("孙七");var file=Path.Combine(host.Folder,"证书.txt");File.WriteAllText(file,"培训合格");
  Command("zhang","person.create",new{name,discipline="矿建",fields=new{}});
  using(var client=Open("zhang","Employee-Pass-1","人员安全档案")){
   // Only combo boxes of exactly type ComboBox count, and the path goes into the second; this
   // dialog is answered differently from LibraryDocumentsTests' Pick.
   client.When("选择附件原件",f=>{Client.All<ComboBox>(f).Where(c=>c.GetType()==typeof(ComboBox)).ElementAt(1).Text=file;Client.Click(f,"Open");});
   client.Call("UploadAttachment","person",Named(client,"people",name));
   var ids=Api.Arr(Api.Obj(Named(client,"people",name))["files"]).Select(Convert.ToString).ToArray();
   Assert.Equal(new[]{"证书.txt"},Api.Arr(Api.Obj(client.Get<object>("project"))["files"]).Where(f=>ids.Contains(Api.Str(f,"id"))).Select(f=>Api.Str(f,"name")).ToArray());
  }
 }

 [Fact] public void AnAcceptanceIsCreatedFromThePageWithALinkedClosedTask(){
  var name=Unique("底板验收");
  using(var client=Open("li","Employee-Pass-2","内部验收申请")){
   // Index 2 gives 机电, and checking item 1 links "closed1", as asserted below.
   client.When("新建独立验收申请",f=>{Client.Type(f,0,name);Client.Type(f,1,"分项");Client.Type(f,2,"按图纸验收");Client.Choose(f,0,2);Client.All<CheckedListBox>(f).First().SetItemChecked(1,true);Client.Click(f,"新建独立验收申请");});
   Client.Click(client.Form,"新建独立验收申请");
   client.Until(()=>Named(client,"acceptances",name)!=null&&!client.Get<bool>("busy"));
   var acceptance=Named(client,"acceptances",name);
   Assert.Equal(new[]{"draft","机电","closed1"},new[]{Api.Str(acceptance,"status"),Api.Str(acceptance,"discipline"),Convert.ToString(Api.Arr(Api.Obj(acceptance)["tasks"]).Single())});
  }
 }

 [Fact] public void AnAcceptanceIsSubmittedReturnedResubmittedAndPassed(){
  var name=Unique("配电验收");Acceptance(name);
  // Each review runs in a new zhang session; the choice index decides the result.
  Action<string,string,int> review=(result,note,choice)=>{using(var zhang=new Client(host).SignIn("zhang","Employee-Pass-1")){
   zhang.When("复核验收申请",f=>{Client.Choose(f,0,choice);Client.Type(f,0,note);Client.Click(f,"确认复核");});
   zhang.Call("ReviewAcceptance",Named(zhang,"acceptances",name));
   Assert.Equal(result,Api.Str(Named(zhang,"acceptances",name),"status"));}};
  using(var li=new Client(host).SignIn("li","Employee-Pass-2")){
   li.When("提交内部复核",f=>Client.Click(f,"确认提交内部复核"));
   li.Call("SubmitAcceptanceForReview",Named(li,"acceptances",name));
   Assert.Equal("review",Api.Str(Named(li,"acceptances",name),"status"));
  }
  // Choice 1 returns the acceptance with a note.
  review("returned","缺少试块报告",1);
  using(var li=new Client(host).SignIn("li","Employee-Pass-2")){
   li.When("补充验收说明",f=>{Client.Type(f,0,"已补充试块报告");Client.Click(f,"保存／确认");});
   // false marks the record as an acceptance rather than a person.
   li.Call("EditSupplementaryRecord",false,Named(li,"acceptances",name));
   li.When("提交内部复核",f=>Client.Click(f,"确认提交内部复核"));
   li.Call("SubmitAcceptanceForReview",Named(li,"acceptances",name));
  }
  // After the supplement and resubmission, choice 0 approves.
  review("approved","同意",0);
 }

 [Fact] public void OnlyAReviewerWhoIsNotTheApplicantIsOfferedTheReview(){
  var name=Unique("屋面验收");var id=Acceptance(name);Command("li","acceptance.submit",new{id});
  Func<string,string,string[]> toolbar=(user,password)=>{using(var client=new Client(host).SignIn(user,password)){
   client.Call("ShowSupplementaryRecord",false,Named(client,"acceptances",name));
   return Window("记录详情 · "+name).Controls.OfType<FlowLayoutPanel>().First().Controls.OfType<Button>().Select(b=>b.Text).ToArray();}};
  Assert.Contains("复核验收申请",toolbar("zhang","Employee-Pass-1"));
  // li is the applicant, so li's toolbar lacks the review button even with the reviewer role.
  Assert.DoesNotContain("复核验收申请",toolbar("li","Employee-Pass-2"));
 }

 [Fact] public void ARecordIsDeletedListedWithWhoWhenWhyAndRestored(){
  var name=Unique("周八");Command("zhang","person.create",new{name,discipline="土建",fields=new{}});
  using(var client=Open("zhang","Employee-Pass-1","人员安全档案")){
   client.Call("ShowSupplementaryRecord",true,Named(client,"people",name));
   // Deleting needs the record's name typed again and a reason.
   client.When("删除记录",f=>{Client.Type(f,0,name);Client.Type(f,1,"人员离场");Client.Click(f,"确认删除这条记录");});
   Client.Click(Window("记录详情 · "+name),"删除记录");
   client.Until(()=>Named(client,"people",name)==null&&!client.Get<bool>("busy"));
   string hint=null;
   // Picks the deleted record whose entry text contains the name; FindIndex gives -1 if none does.
   client.When("恢复已删除记录",f=>{var choices=Client.All<ComboBox>(f).First();choices.SelectedIndex=choices.Items.Cast<object>().ToList().FindIndex(i=>i.ToString().Contains(name));Client.Click(f,"确定");});
   client.When("恢复记录",f=>{hint=Client.All<Label>(f).First().Text;Client.Type(f,0,"误删");Client.Click(f,"确认恢复选中记录");});
   client.Call("RestoreDeletedRecord");
   Assert.Contains("删除人：张工",hint);Assert.Contains("删除原因：人员离场",hint);
   var history=Api.Arr(Api.Obj(Named(client,"people",name))["history"]).Select(h=>Api.Str(h,"action")+" "+Api.Str(h,"note")).ToArray();
   // Skips the first history entry; delete and restore follow it with their notes.
   Assert.Equal(new[]{"record.delete 人员离场","record.restore 误删"},history.Skip(1).ToArray());
  }
 }

 [Fact] public void ADeleteAfterAnotherChangeRaisedTheRevisionIsRefused(){
  var name=Unique("吴九");Command("zhang","person.create",new{name,discipline="土建",fields=new{}});
  using(var client=Open("zhang","Employee-Pass-1","人员安全档案")){
   // Another account's change raises the server revision after this client loaded.
   Acceptance(Unique("他人变更"));
   string refusal=null;
   client.When("删除记录",f=>{Client.Type(f,0,name);Client.Type(f,1,"人员离场");Client.Click(f,"确认删除这条记录");
    // The dialog stays open showing the refusal, so the handler waits for it and then closes the
    // dialog from the message loop.
    client.Until(()=>(refusal=Client.All<Label>(f).Select(l=>l.Text).FirstOrDefault(t=>t.Contains("未保存")))!=null);f.BeginInvoke((Action)f.Close);});
   // Closing with typed content raises the discard prompt, answered here.
   client.When("尚有未提交内容",f=>Client.Click(f,"放弃并关闭"));
   // The boundary is captured from the stale loaded revision, so the server refuses the delete.
   client.Call("ConfirmRecordDeletion","people",Named(client,"people",name),null,client.Call("CaptureDeletionBoundary"));
   Assert.Contains("项目已被他人更新",refusal);
   client.Call("LoadProject");
   // After reloading, the record is still present.
   Assert.NotNull(Named(client,"people",name));
  }
 }

 [Fact] public void ADeletionIsNotSentOnceTheLoadedRevisionMovedPastItsBoundary(){
  var name=Unique("郑十");Command("zhang","person.create",new{name,discipline="土建",fields=new{}});
  using(var client=new Client(host).SignIn("zhang","Employee-Pass-1")){
   var boundary=client.Call("CaptureDeletionBoundary");
   Assert.True((bool)client.Call("SameDeletionBoundary",boundary));
   Acceptance(Unique("他人变更"));client.Call("LoadProject");
   // LoadProject moves the loaded revision past the captured one.
   Assert.False((bool)client.Call("SameDeletionBoundary",boundary));
   // The boundary check fails on the client before anything is sent.
   Assert.Contains("本次未发送",Assert.ThrowsAny<Exception>(()=>client.Call("ConfirmRecordDeletion","people",Named(client,"people",name),null,boundary)).Message);
  }
 }

 [Fact] public void DeletionBoundaryMatchesOnlyTheSameTransportAccountProjectAndRevision(){
  var transport=new object();
  var boundary=new DeletionBoundary(transport,"http://127.0.0.1:1",null,"csrf","u1","p1",7L);
  // int 7 matches the stored 7L, and null matches "" in the third argument.
  Assert.True(boundary.Matches(transport,"http://127.0.0.1:1","","csrf","u1","p1",7));
  Assert.False(boundary.Matches(transport,"http://127.0.0.1:1","","csrf","u1","p1",8L));
  Assert.False(boundary.Matches(new object(),"http://127.0.0.1:1","","csrf","u1","p1",7L));
  Assert.False(boundary.Matches(transport,"http://127.0.0.1:1","","csrf","u2","p1",7L));
  // A revision given as the string "7" does not match.
  Assert.False(boundary.Matches(transport,"http://127.0.0.1:1","","csrf","u1","p1","7"));
 }

 [Fact] public void DeletionBoundaryRefusesAnUnreadableRevisionOrIdentity(){
  // Refused revisions: a string, a fraction, a negative, 2^53 and null; an empty account id is
  // refused too.
  foreach(var revision in new object[]{"7",7.5,-1L,9007199254740992L,null})Assert.ThrowsAny<Exception>(()=>new DeletionBoundary(new object(),"o",null,"s","u","p",revision));
  Assert.ThrowsAny<Exception>(()=>new DeletionBoundary(new object(),"o",null,"s","","p",1));
 }

 [Fact] public void TheFilterNeedsBothCodesAndMatchesTheQueryAcrossFields(){
  // Fixed record values; only the query and the two filter codes vary.
  Func<string,string,string,bool> match=(query,discipline,status)=>SupplementaryRecordFilter.Matches(query,discipline,status,"Pump","Room","2026-05-01","张工","r1","机电","approved");
  Assert.True(match("","all","all"));
  Assert.True(match("","机电","approved"));
  Assert.False(match("","土建","all"));
  Assert.False(match("","all","draft"));
  // Query words match case-insensitively across separate fields.
  Assert.True(match("pump room","all","all"));
  Assert.True(match("张工 R1","all","all"));
  // "pumproom" fails because no single field contains it.
  Assert.False(match("pumproom","all","all"));
  // A null discipline code matches nothing.
  Assert.False(SupplementaryRecordFilter.Matches("",null,"all",null,null,null,null,null,"机电","approved"));
  // "all" codes with an empty query match even a record with null values.
  Assert.True(SupplementaryRecordFilter.Matches("","all","all",null,null,null,null,null,null,null));
 }

 [Fact] public void AnAcceptanceWithoutSupplementGoesOnOnlyAsAnExplicitException(){
  // true gives the explicit-exception disposition, false a plain submit.
  Assert.Equal(FormParts.Disposition.ExplicitException,ThreeModulePolicy.SupplementaryAcceptanceDisposition(true));
  Assert.Equal(FormParts.Disposition.Submit,ThreeModulePolicy.SupplementaryAcceptanceDisposition(false));
  Assert.True(ThreeModulePolicy.ShouldRequestSupplement(true));
  Assert.False(ThreeModulePolicy.ShouldRequestSupplement(false));
  Assert.Equal("acceptance.submit",ThreeModulePolicy.RenderedStatusAction("submit_for_review",true));
  Assert.Equal("acceptance.review",ThreeModulePolicy.RenderedStatusAction("review",false));
 }
}
