/*
 * Drives the task workflow of the employee client against one shared host. Each test first reaches
 * its starting state with API commands from the zhang and li accounts, then performs one action
 * through the signed-in form. It checks either the form's loaded project or a fresh read from the
 * host. Every dialog test registers its answering handler with When before the Call that opens the
 * dialog.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Engineering.Employee;
using Xunit;

/// <summary>
/// Tasks (我的工作) and client collaboration (甲方协同) run through the form's own dialogs; the
/// steps before the one a test is about are sent as the other accounts through the host's API.
/// </summary>
public class TaskTests : IClassFixture<Host> {
 /// <summary>
 /// One Host serves every test in this class, so tasks created by earlier tests stay in its state.
 /// Lookups by title therefore rely on each title being used by a single test.
 /// </summary>
 readonly Host host;
 public TaskTests(Host host){this.host=host;}

 /// <summary>
 /// Each call signs in again and returns a new Api session for the zhang account.
 /// </summary>
 Api Zhang(){return host.SignIn("zhang","Employee-Pass-1");}
 Api Li(){return host.SignIn("li","Employee-Pass-2");}

 /// <summary>
 /// Looks the project up by name on every call and throws if the host lists no project with that
 /// name.
 /// </summary>
 internal static string ProjectId(Api api){foreach(var p in Api.Arr(Api.Obj(Host.Call(api,"/api/projects?bootstrap=1&selected="))["projects"]))if(Api.Str(p,"name")=="城东综合楼工程")return Api.Str(p,"id");throw new Exception("no project");}
 internal static object Detail(Api api){return Host.Call(api,"/api/projects/"+ProjectId(api));}
 internal static object Send(Api api,string action,object payload){return Host.Send(api,ProjectId(api),action,payload);}
 /// <summary>
 /// Reads the member list fresh each time; First throws if the username is not a project member.
 /// </summary>
 static string MemberId(Api api,string username){return Api.Str(Api.Arr(Api.Obj(Detail(api))["members"]).First(m=>Api.Str(m,"username")==username),"id");}
 /// <summary>
 /// Re-reads the whole project detail, so the record reflects the host's state after the latest
 /// command.
 /// </summary>
 static object Record(Api api,string collection,string id){return Api.Arr(Api.Obj(Api.Obj(Detail(api))["data"])[collection]).First(r=>Api.Str(r,"id")==id);}

 /// <summary>
 /// A task zhang creates for li, taken through the given steps: start, submit, pass, route.
 /// </summary>
 string Prepared(string title,string kind,string confirmation,int steps){
  // zhang creates the task with li as owner and later reviews it. That is allowed because the
  // reviewer is not the owner, which TheOwnerCannotReviewTheirOwnTask shows is refused otherwise.
  Api zhang=Zhang(),li=Li();
  var id=Api.Str(Send(zhang,"task.create",new{title,description="要求："+title,kind,discipline="土建",owner=MemberId(zhang,"li"),due="2026-12-31",confirmation}),"id");
  // The steps are cumulative. For example, steps=2 sends start and submit only, leaving the task
  // in internal_review, and steps=4 also passes the review and routes it with submitReview=true.
  if(steps>0)Send(li,"task.start",new{id});
  if(steps>1)Send(li,"task.submit",new{id});
  if(steps>2)Send(zhang,"task.review",new{id,pass=true,note="通过"});
  if(steps>3)Send(zhang,"task.inspection_route",new{id,submitReview=true,note="先复核"});
  return id;
 }

 /// <summary>
 /// Picks the row of the form's tasks list whose data carries the id; it throws if the form has not
 /// listed that task.
 /// </summary>
 static void Select(Client client,string id){var list=client.Get<ListBox>("tasks");list.SelectedItem=list.Items.Cast<Row>().First(r=>Api.Str(r.Data,"id")==id);}
 /// <summary>
 /// Reads the project copy the form holds, so the asserts check what the form reloaded after its
 /// own action, not a separate host read.
 /// </summary>
 static object Loaded(Client client,string collection,string id){return Api.Arr(Api.Obj(Api.Obj(client.Get<object>("project"))["data"])[collection]).First(r=>Api.Str(r,"id")==id);}

 /// <summary>
 /// Clicks the dialog's save, waits for its refusal text, then discards the input and closes the dialog.
 /// </summary>
 static string Refused(Client client,Form dialog,string save){
  // The message is captured inside the Until predicate, so it is non-null once the wait returns.
  Client.Click(dialog,save);Label message=null;
  client.Until(()=>(message=Client.All<Label>(dialog).FirstOrDefault(l=>l.Text.StartsWith("未保存")))!=null);
  // The close asks about the input in a dialog of its own, which the harness answers only once
  // this answer has returned.
  client.When("尚有未提交内容",f=>Client.Click(f,"放弃并关闭"));dialog.BeginInvoke((Action)(()=>Client.Click(dialog,"取消 / 关闭")));return message.Text;
 }

 [Fact] public void NewTaskCreatesAPendingTaskForTheChosenOwner(){
  using(var client=new Client(host).SignIn("zhang","Employee-Pass-1")){
   client.When("创建事项",f=>{Client.Type(f,0,"外墙脚手架检查");Client.Type(f,1,"检查连墙件");Client.Choose(f,0,1);Client.Choose(f,2,1);Client.Choose(f,3,1);Client.Click(f,"确认创建事项");});
   client.Call("NewTask");
   // Single also proves the dialog created exactly one task with this title.
   var task=Api.Arr(Api.Obj(Api.Obj(client.Get<object>("project"))["data"])["tasks"]).Single(t=>Api.Str(t,"title")=="外墙脚手架检查");
   Assert.Equal("pending",Api.Str(task,"status"));Assert.Equal("整改事项",Api.Str(task,"kind"));Assert.Equal("acceptance",Api.Str(task,"confirmation"));Assert.Equal("李工",Api.Str(task,"ownerName"));
  }
 }

 [Fact] public void TheOwnerStartsAndSubmitsTheSelectedTask(){
  // With steps=0 the task is still pending, so li's form can start it.
  var id=Prepared("基础验槽","工作任务","review",0);
  using(var client=new Client(host).SignIn("li","Employee-Pass-2")){
   // The task is selected again before submit because the form works from its reloaded project
   // after the start.
   Select(client,id);client.Call("RunTaskAction","task.start",null);Assert.Equal("working",Api.Str(Loaded(client,"tasks",id),"status"));
   Select(client,id);client.Call("RunTaskAction","task.submit",null);Assert.Equal("internal_review",Api.Str(Loaded(client,"tasks",id),"status"));
  }
 }

 [Fact] public void AReturnedReviewSendsTheTaskBackToWork(){
  // steps=2 leaves the task submitted and awaiting zhang's internal review.
  var id=Prepared("钢筋隐蔽验收","工作任务","review",2);
  using(var client=new Client(host).SignIn("zhang","Employee-Pass-1")){
   // Only the note is typed; the dialog's default outcome returns the task, and the note becomes
   // the last history entry.
   Select(client,id);client.When("内部复检",f=>{Client.Type(f,0,"缺少照片");Client.Click(f,"确认提交复检结果");});client.Call("Review");
   var task=Loaded(client,"tasks",id);Assert.Equal("working",Api.Str(task,"status"));Assert.Equal("缺少照片",Api.Str(Api.Arr(Api.Obj(task)["history"]).Last(),"note"));
  }
 }

 [Fact] public void TheOwnerCannotReviewTheirOwnTask(){
  Api zhang=Zhang();
  // Here zhang is both creator and owner, with internal confirmation, so the later review is by
  // the owner.
  var id=Api.Str(Send(zhang,"task.create",new{title="自检事项",description="",kind="工作任务",discipline="土建",owner=MemberId(zhang,"zhang"),due="2026-12-31",confirmation="internal"}),"id");
  Send(zhang,"task.start",new{id});Send(zhang,"task.submit",new{id});
  var refusal=Assert.Throws<ApiFailure>(()=>Send(zhang,"task.review",new{id,pass=true,note="通过"}));
  // The refused review leaves the status unchanged at internal_review.
  Assert.Equal(403,((ApiFailure)refusal).StatusCode);Assert.Equal("internal_review",Api.Str(Record(zhang,"tasks",id),"status"));
 }

 [Fact] public void TheRouteSetsTheClientStageOfAPassedTask(){
  // steps=3 gives a task that passed internal review, which the route dialog needs.
  var id=Prepared("屋面防水","工作任务","review",3);
  using(var client=new Client(host).SignIn("zhang","Employee-Pass-1")){
   Select(client,id);client.When("选择甲方复核路径",f=>{Client.Choose(f,0,1);Client.Type(f,0,"甲方不复核");Client.Click(f,"确认设置甲方路径");});client.Call("Route");
   var task=Loaded(client,"tasks",id);Assert.Equal("client_ready",Api.Str(task,"status"));Assert.Equal("acceptance",Api.Str(task,"clientStage"));
  }
 }

 [Fact] public void TransferHandsTheTaskToTheNewOwner(){
  // steps=1 leaves the task working, and the transfer keeps that status while changing the owner.
  var id=Prepared("模板拆除","工作任务","review",1);
  using(var client=new Client(host).SignIn("zhang","Employee-Pass-1")){
   Select(client,id);client.When("施工方负责人转接",f=>{Client.Choose(f,0,0);Client.Type(f,0,"人员调整");Client.Click(f,"确认转接负责人");});client.Call("Transfer");
   var task=Loaded(client,"tasks",id);Assert.Equal("张工",Api.Str(task,"ownerName"));Assert.Equal("working",Api.Str(task,"status"));
  }
 }

 [Fact] public void ANoteIsKeptWithTheTask(){
  var id=Prepared("砌体抽检","工作任务","review",1);
  using(var client=new Client(host).SignIn("li","Employee-Pass-2")){
   Select(client,id);client.When("补充处理记录",f=>{Client.Type(f,0,"已抽检三处");Client.Click(f,"确认保存处理记录");});client.Call("Note");
   // Single holds because the task is new and this note is its only comment.
   var comment=Api.Arr(Api.Obj(Loaded(client,"tasks",id))["comments"]).Single();Assert.Equal("已抽检三处",Api.Str(comment,"text"));Assert.Equal("李工",Api.Str(comment,"name"));
  }
 }

 [Fact] public void SubmittingToTheClientFreezesTheTask(){
  // steps=4 routes the task for client review, so SubmitClient opens the review dialog rather than
  // acceptance.
  var id=Prepared("外墙涂料","整改事项","review",4);
  using(var client=new Client(host).SignIn("zhang","Employee-Pass-1")){
   Select(client,id);client.When("提交甲方复核",f=>{Client.Type(f,0,"请复核");Client.Click(f,"确认提交甲方");});client.Call("SubmitClient");
   var submission=Api.Arr(Api.Obj(Api.Obj(client.Get<object>("project"))["data"])["submissions"]).Single(s=>Api.Str(s,"source")==id);
   // No handler is chosen in the dialog, yet the submission names a handler, so the form supplies
   // a default.
   Assert.Equal("review",Api.Str(submission,"type"));Assert.Equal("pending",Api.Str(submission,"status"));Assert.Equal("王工",Api.Str(submission,"handlerName"));
   Assert.Equal("外墙涂料",Api.Str(Api.Obj(submission)["snapshot"],"title"));Assert.Equal("client_review",Api.Str(Loaded(client,"tasks",id),"status"));
  }
 }

 [Fact] public void TheClientHandlerConfirmsAnAcceptanceAndClosesTheTask(){
  var id=Prepared("楼梯栏杆","整改事项","acceptance",3);Api zhang=Zhang();
  // The submission is sent through the API so that only the handler's feedback runs through wang's
  // form.
  var submission=Api.Str(Send(zhang,"client.submit",new{source=id,type="acceptance",handler=MemberId(zhang,"wang"),viewers=new string[0],note="请验收"}),"id");
  using(var client=new Client(host).SignIn("wang","Employee-Pass-3")){
   // The submission's position in the form's loaded list is the index the feedback dialog's first
   // choice uses.
   var index=Api.Arr(Api.Obj(Api.Obj(client.Get<object>("project"))["data"])["submissions"]).ToList().FindIndex(s=>Api.Str(s,"id")==submission);
   client.When("甲方办理与反馈",f=>{Client.Choose(f,0,index);Client.Choose(f,1,2);Client.Click(f,"确定");});
   client.When("甲方确认",f=>{Client.Type(f,0,"验收合格");Client.Click(f,"确认甲方确认");});client.Call("ClientFeedback");
   Assert.Equal("confirmed",Api.Str(Loaded(client,"submissions",submission),"status"));Assert.Equal("closed",Api.Str(Loaded(client,"tasks",id),"status"));
  }
 }

 [Fact] public void AnInternalRouteForARectificationIsRefusedByTheFormAndTheHost(){
  using(var client=new Client(host).SignIn("zhang","Employee-Pass-1")){
   string message=null;
   // Refused closes the dialog itself, so NewTask returns without creating anything.
   client.When("创建事项",f=>{Client.Type(f,0,"消防通道整改");Client.Choose(f,0,1);Client.Choose(f,3,2);message=Refused(client,f,"确认创建事项");});client.Call("NewTask");
   Assert.Contains("整改和资料事项不能采用内部闭环",message);
  }
  Api zhang=Zhang();
  var refusal=Assert.Throws<ApiFailure>(()=>Send(zhang,"task.create",new{title="消防通道整改",description="",kind="整改事项",discipline="土建",owner=MemberId(zhang,"li"),due="2026-12-31",confirmation="internal"}));
  Assert.Equal(400,refusal.StatusCode);Assert.Contains("整改和资料事项不能采用内部闭环",refusal.Message);
  // The task is absent from the host after both the form's and the API's attempt.
  Assert.DoesNotContain(Api.Arr(Api.Obj(Api.Obj(Detail(zhang))["data"])["tasks"]),t=>Api.Str(t,"title")=="消防通道整改");
 }

 /// <summary>
 /// The dialog's first send meets a revision someone else has moved on and is refused; after the
 /// project is reloaded, the retry from the same dialog carries the same request id and is kept.
 /// </summary>
 [Fact] public void AStaleRevisionIsRefusedAndTheRetryReusesItsRequestId(){
  var id=Prepared("地下室防水","资料事项","acceptance",3);
  using(var client=new Client(host).SignIn("zhang","Employee-Pass-1")){
   // li's note moves the project on after zhang's form loaded it, so the form's first send carries
   // a stale revision.
   Select(client,id);Send(Li(),"receipt.note",new{id,note="已补充资料"});string first=null,refusal=null;
   // The request id is read right after the first click, before the refusal arrives.
   client.When("提交甲方验收",f=>{Client.Type(f,0,"请验收");Client.Click(f,"确认提交甲方");first=client.Get<UiSubmission>("activeSubmission").RequestId;
    client.Until(()=>(refusal=Client.All<Label>(f).Select(l=>l.Text).FirstOrDefault(t=>t.StartsWith("未保存")))!=null);
    // Reloading takes up the new revision, and the second click resends from the same dialog.
    client.Call("LoadProject");Client.Click(f,"确认提交甲方");});
   client.Call("SubmitClient");
   Assert.Contains("项目已被他人更新",refusal);
   // Exactly one submission exists for the task, so the refused send left none behind.
   Assert.Single(Api.Arr(Api.Obj(Api.Obj(client.Get<object>("project"))["data"])["submissions"]),s=>Api.Str(s,"source")==id);
   // Finding the quoted first id in the host's saved state shows the kept request reused it.
   Assert.Contains("\""+first+"\"",File.ReadAllText(Path.Combine(host.Folder,"state.json")));
  }
 }
}
