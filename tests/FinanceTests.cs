/*
 * Exercises the finance ledger on a shared Host in two ways: direct project commands through
 * Host.Send, and the employee form driven by Client, where handlers registered with When answer
 * dialogs that a later Call opens. After each action the helpers read the project back, so
 * assertions check stored state, such as status, amounts in hundredths and the approved snapshot,
 * rather than what the form shows. The li account enters and submits, the zhang account reviews,
 * and the server refuses actions outside each account's finance role. One Host serves every test,
 * so entries pile up; tests find their own by id or name, and Totals compares before and after.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Engineering.Employee;
using Xunit;

/// <summary>
/// IClassFixture gives every test the same Host, so ledger entries, publications and reports from
/// earlier tests stay in place.
/// </summary>
public class FinanceTests : IClassFixture<Host> {
 readonly Host host;
 public FinanceTests(Host host){this.host=host;}
 /// <summary>
 /// East is the project where zhang holds a finance role and li can enter but not review; West is
 /// used where li both submits and tries to review.
 /// </summary>
 const string East="城东综合楼工程",West="河西泵站改造工程";

 /// <summary>
 /// Takes the first listed project whose name matches; First throws InvalidOperationException if
 /// none does.
 /// </summary>
 static string ProjectId(Api api,string name){return Api.Str(Api.Arr(Api.Obj(Host.Call(api,"/api/projects"))["projects"]).First(p=>Api.Str(p,"name")==name),"id");}
 /// <summary>
 /// Fetches the project again on every call, so a read made after a command sees that command's
 /// effect.
 /// </summary>
 static Dictionary<string,object> Data(Api api,string project){return Api.Obj(Api.Obj(Host.Call(api,"/api/projects/"+project))["data"]);}
 /// <summary>
 /// Looks an entry up by id in finance.entries and throws if it is absent, for example when the
 /// account cannot see finance data.
 /// </summary>
 static Dictionary<string,object> Entry(Api api,string project,string id){return Api.Obj(Api.Arr(Api.Obj(Data(api,project)["finance"])["entries"]).First(e=>Api.Str(e,"id")==id));}
 /// <summary>
 /// Returns the entry's index in the stored list, or -1; the form dialogs are answered with this
 /// index, so they must list entries in stored order.
 /// </summary>
 static int Position(Api api,string project,string id){return Array.FindIndex(Api.Arr(Api.Obj(Data(api,project)["finance"])["entries"]),e=>Api.Str(e,"id")==id);}
 /// <summary>
 /// Sends one project command at the project's current revision; its answer, or its ApiFailure.
 /// </summary>
 static Dictionary<string,object> Send(Api api,string project,string action,object payload){return Api.Obj(Host.Send(api,project,action,payload));}
 /// <summary>
 /// Assert.Throws needs exactly ApiFailure, not a subclass, and returns its message so the refusal
 /// text can be compared.
 /// </summary>
 static string Refusal(Func<object> send){return Assert.Throws<ApiFailure>(()=>send()).Message;}
 /// <summary>
 /// Amounts go as text, such as "10"; the server stores hundredths, as the tests' assertions show.
 /// </summary>
 static string Create(Api api,string project,string kind,Dictionary<string,object> fields){return Api.Str(Send(api,project,"ledger.create",new{kind,fields}),"id");}
 /// <summary>
 /// Later pairs overwrite defaults, so passing "date" replaces the fixed date; e.g.
 /// Fields("x","10","direction","in") yields name, amount, date and direction. An odd number of
 /// pair strings indexes past the end.
 /// </summary>
 static Dictionary<string,object> Fields(string name,string amount,params string[] pairs){var fields=new Dictionary<string,object>{{"name",name},{"amount",amount},{"date","2026-03-01"}};for(int i=0;i<pairs.Length;i+=2)fields[pairs[i]]=pairs[i+1];return fields;}
 /// <summary>
 /// An entry of one account, submitted and approved by the other.
 /// </summary>
 static string Approved(Api entry,Api reviewer,string project,string kind,Dictionary<string,object> fields){
  // Create, submit, then pass in this order; the reviewer must be another account, because a
  // submitter's own review is refused.
  var id=Create(entry,project,kind,fields);Send(entry,project,"finance.submit",new{id});Send(reviewer,project,"finance.review",new{id,pass=true,note="ok"});return id;
 }
 /// <summary>
 /// Runs the form's finance dialog: the operation, then the kind (a new entry) or the entry.
 /// </summary>
 static void Finance(Client client,int operation,int choice){
  // The first dialog's combo index picks the operation; these tests use 0 new, 1 edit, 2 submit, 3
  // review and 5 budget revision.
  client.When("财务核算",f=>{Client.Choose(f,0,operation);Client.Click(f,"确定");});
  // For a new entry the second dialog lists kinds, with index 0 giving "budget"; for every other
  // operation it lists entries, indexed as Position returns.
  client.When(operation==0?"选择单据类型":"选择财务单据",f=>{Client.Choose(f,0,choice);Client.Click(f,"确定");});
  // The handlers must be registered first, because EditFinance opens the dialogs modally and waits
  // for them.
  client.Call("EditFinance");
 }

 [Fact] public void NewEntryIsKeptInHundredthsAsADraft(){
  var li=host.SignIn("li","Employee-Pass-2");var east=ProjectId(li,East);
  using(var client=new Client(host).SignIn("li","Employee-Pass-2")){
   // The entry form is answered with a name and the amount "1234.56"; no discipline is typed, yet
   // the saved draft carries one.
   client.When("填写财务单据",f=>{Client.Type(f,0,"土建预算");Client.Type(f,1,"1234.56");Client.Click(f,"确认保存财务单据");});
   Finance(client,0,0);
  }
  // Last is used because repeated creations with the same name in the shared host leave several
  // matches; a new entry's fields live under draft.
  var entry=Api.Arr(Api.Obj(Data(li,east)["finance"])["entries"]).Select(Api.Obj).Last(e=>Api.Str(e["draft"],"name")=="土建预算");
  Assert.Equal("budget",Api.Str(entry,"kind"));Assert.Equal("draft",Api.Str(entry,"status"));
  // 1234.56 yuan is stored as 123456 hundredths.
  Assert.Equal(123456,Convert.ToInt64(Api.Obj(entry["draft"])["amount"]));Assert.Equal("土建",Api.Str(entry["draft"],"discipline"));
 }

 [Fact] public void EditingADraftSavesItsNewAmount(){
  var li=host.SignIn("li","Employee-Pass-2");var east=ProjectId(li,East);var id=Create(li,east,"budget",Fields("机电预算","100"));
  using(var client=new Client(host).SignIn("li","Employee-Pass-2")){
   // The stored 10000 hundredths show as "100.00"; typing "250.5" must save as 25050.
   client.When("填写财务单据",f=>{Assert.Equal("100.00",Client.All<TextBox>(f).First(t=>t.Name=="amount").Text);Client.All<TextBox>(f).First(t=>t.Name=="amount").Text="250.5";Client.Click(f,"确认保存财务单据");});
   Finance(client,1,Position(li,east,id));
  }
  Assert.Equal(25050,Convert.ToInt64(Api.Obj(Entry(li,east,id)["draft"])["amount"]));
 }

 [Fact] public void SubmittingSendsTheEntryToReview(){
  var li=host.SignIn("li","Employee-Pass-2");var east=ProjectId(li,East);var id=Create(li,east,"budget",Fields("矿建预算","80"));
  // Submitting needs no dialog beyond the two that Finance answers.
  using(var client=new Client(host).SignIn("li","Employee-Pass-2"))Finance(client,2,Position(li,east,id));
  Assert.Equal("submitted",Api.Str(Entry(li,east,id),"status"));
 }

 [Fact] public void ReviewerApprovesASubmittedEntry(){
  // li submits directly, so zhang's form review has an entry in the submitted state.
  var li=host.SignIn("li","Employee-Pass-2");var east=ProjectId(li,East);var id=Create(li,east,"budget",Fields("通用预算","60"));Send(li,east,"finance.submit",new{id});
  using(var client=new Client(host).SignIn("zhang","Employee-Pass-1")){
   // Result index 1 in this dialog is the choice that leads to the approved status asserted below.
   client.When("财务复核",f=>{Client.Choose(f,0,1);Client.Type(f,0,"核对无误");Client.Click(f,"确认提交财务复核");});
   Finance(client,3,Position(li,east,id));
  }
  var entry=Entry(li,east,id);
  // Approval copies the draft into approved: 60 yuan becomes 6000.
  Assert.Equal("approved",Api.Str(entry,"status"));Assert.Equal(6000,Convert.ToInt64(Api.Obj(entry["approved"])["amount"]));
 }

 [Fact] public void BudgetRevisionReopensTheApprovedBudget(){
  var li=host.SignIn("li","Employee-Pass-2");var zhang=host.SignIn("zhang","Employee-Pass-1");var east=ProjectId(li,East);
  var id=Approved(li,zhang,east,"budget",Fields("修订预算","500"));
  using(var client=new Client(host).SignIn("li","Employee-Pass-2")){
   // Revision needs a reason typed into the dialog before it is confirmed.
   client.When("预算修订",f=>{Client.Type(f,0,"增加脚手架");Client.Click(f,"确认发起预算修订");});
   Finance(client,5,Position(li,east,id));
  }
  var entry=Entry(li,east,id);
  // The entry is a draft again, yet its approved snapshot keeps 50000, so revision does not erase
  // the approved figures.
  Assert.Equal("draft",Api.Str(entry,"status"));Assert.Equal(50000,Convert.ToInt64(Api.Obj(entry["approved"])["amount"]));
 }

 [Fact] public void PublishedSummaryReachesOnlyItsRecipients(){
  var li=host.SignIn("li","Employee-Pass-2");var zhang=host.SignIn("zhang","Employee-Pass-1");var east=ProjectId(li,East);
  // An approved incoming contract gives the summary an income figure to publish.
  Approved(li,zhang,east,"contract",Fields("发布合同","900","direction","in","discipline","土建"));
  using(var client=new Client(host).SignIn("li","Employee-Pass-2")){
   // Only the first recipient in the list is checked.
   client.When("发布确认结果摘要",f=>{Client.All<CheckedListBox>(f).First().SetItemChecked(0,true);Client.Type(f,0,"季度摘要");Client.Click(f,"确认发布此摘要");});
   // Publishing is its own form method, not an operation of the finance dialog.
   client.Call("PublishAllocationSummaryAsync");
  }
  // Read through zhang's session: the publication reaches the recipient.
  var publication=Api.Obj(Api.Arr(Data(zhang,east)["financePublications"]).Last());
  Assert.Equal("季度摘要",Api.Str(publication,"note"));Assert.Equal("李工",Api.Str(publication["publisher"],"name"));
  Assert.True(Api.Obj(publication["summary"]).ContainsKey("income"));
  // li, the publisher, receives nothing; because the host is shared, this also needs no earlier
  // test to have published to li.
  Assert.Empty(Api.Arr(Data(li,east)["financePublications"]));
 }

 [Fact] public void HierarchyShowsANodesTotalsInYuan(){
  string shown=null;
  using(var client=new Client(host).SignIn("li","Employee-Pass-2")){
   // The details load asynchronously, so TextChanged is hooked before the first node is selected;
   // once the expected phrase appears the text is kept and the window closed, letting the Call
   // return.
   client.When("工程协同 · 分层财务",f=>{var details=Client.All<TextBox>(f).First();details.TextChanged+=delegate{if(details.Text.Contains("截至")){shown=details.Text;f.Close();}};Client.All<ListBox>(f).First().SelectedIndex=0;});
   client.Call("ShowOrganizationFinanceAsync");
  }
  // The first node is East with its subordinate totals, and sums are written with two decimals in
  // yuan.
  Assert.StartsWith(East+" · 含下级汇总",shown);Assert.Matches(@"budget：\d+\.\d\d 元",shown);
 }

 [Fact] public void NoOneReviewsTheirOwnSubmission(){
  var li=host.SignIn("li","Employee-Pass-2");var west=ProjectId(li,West);
  var id=Create(li,west,"budget",Fields("自审预算","10"));Send(li,west,"finance.submit",new{id});
  // The refusal is for self-review, not for a missing role, and the entry stays submitted.
  Assert.Equal("不能审核本人提交的单据。",Refusal(()=>Send(li,west,"finance.review",new{id,pass=true,note=""})));
  Assert.Equal("submitted",Api.Str(Entry(li,west,id),"status"));
 }

 [Fact] public void EachActionNeedsItsFinanceRole(){
  var li=host.SignIn("li","Employee-Pass-2");var zhang=host.SignIn("zhang","Employee-Pass-1");var east=ProjectId(li,East);
  // zhang can review in East but cannot create entries there.
  Assert.Equal("当前账号在本项目没有此操作的权限。",Refusal(()=>Create(zhang,east,"budget",Fields("经理预算","10"))));
  var id=Create(li,east,"budget",Fields("录入预算","10"));Send(li,east,"finance.submit",new{id});
  // li can create in East but cannot review there.
  Assert.Equal("当前账号在本项目没有此操作的权限。",Refusal(()=>Send(li,east,"finance.review",new{id,pass=true,note=""})));
 }

 [Fact] public void AnEmptyAmountIsRefused(){
  var li=host.SignIn("li","Employee-Pass-2");var east=ProjectId(li,East);
  Assert.Equal("金额不能为空。",Refusal(()=>Create(li,east,"budget",Fields("无金额预算",""))));
 }

 [Fact] public void ReturningNeedsANoteAndOnlySubmittedEntriesAreReviewed(){
  var li=host.SignIn("li","Employee-Pass-2");var zhang=host.SignIn("zhang","Employee-Pass-1");var east=ProjectId(li,East);
  var id=Create(li,east,"budget",Fields("退回预算","10"));
  // Reviewing a draft is refused before any note check.
  Assert.Equal("只有已提交的单据可以审核。",Refusal(()=>Send(zhang,east,"finance.review",new{id,pass=true,note=""})));
  Send(li,east,"finance.submit",new{id});
  // A note of only whitespace counts as missing when returning.
  Assert.Equal("退回须填写意见。",Refusal(()=>Send(zhang,east,"finance.review",new{id,pass=false,note=" "})));
  Send(zhang,east,"finance.review",new{id,pass=false,note="金额有误"});
  Assert.Equal("returned",Api.Str(Entry(li,east,id),"status"));
 }

 [Fact] public void ApprovedEntriesAreNotEditedInPlace(){
  var li=host.SignIn("li","Employee-Pass-2");var zhang=host.SignIn("zhang","Employee-Pass-1");var east=ProjectId(li,East);
  var id=Approved(li,zhang,east,"budget",Fields("已批预算","10"));
  // Only draft or returned entries accept ledger.save.
  Assert.Equal("只有草稿或已退回的单据可以修改。",Refusal(()=>Send(li,east,"ledger.save",new{id,fields=Fields("已批预算","99")})));
 }

 [Fact] public void ASourcedEntryNeedsAnApprovedSourceOfItsKind(){
  var li=host.SignIn("li","Employee-Pass-2");var zhang=host.SignIn("zhang","Employee-Pass-1");var east=ProjectId(li,East);
  var draft=Create(li,east,"contract",Fields("未批合同","10","direction","in"));
  // A cash entry sourced from a contract that is still a draft is refused.
  Assert.Equal("请选择已批准的来源单据。",Refusal(()=>Create(li,east,"cash",Fields("收款","10","direction","in","source",draft))));
  var contract=Approved(li,zhang,east,"contract",Fields("已批合同","10","direction","in"));
  // Even an approved source is refused when its kind does not fit: a reversal sourced from a
  // contract, whereas a reversal sourced from a cash entry is accepted in the totals test.
  Assert.Equal("来源单据类型不符。",Refusal(()=>Create(li,east,"reversal",Fields("冲销","10","source",contract))));
 }

 [Fact] public void FinanceDataReachesOnlyFinanceRoles(){
  var zhang=host.SignIn("zhang","Employee-Pass-1");
  var west=Data(zhang,ProjectId(zhang,West));
  // In West zhang has no finance role, so both finance keys are left out of the project data.
  Assert.False(west.ContainsKey("finance"));Assert.False(west.ContainsKey("allocationLedger"));
  Assert.True(Data(zhang,ProjectId(zhang,East)).ContainsKey("finance"));
  // Among department nodes of the hierarchy zhang sees only East.
  Assert.Equal(new[]{East},Api.Arr(Api.Obj(Host.Call(zhang,"/api/finance-hierarchy"))["nodes"]).Where(n=>Api.Str(n,"level")=="department").Select(n=>Api.Str(n,"name")));
 }

 /// <summary>
 /// The project's totals: its six inclusive figures, its direct budget and spending, 土建 budget and spending, 机电 spending
 /// (from the department and again from the 机电 node), then the latest allocation report's income, cost and profit.
 /// </summary>
 static long[] Totals(Api api,string project){
  // Reads one figure as long; a missing key throws KeyNotFoundException.
  Func<object,string,long> amount=(totals,key)=>Convert.ToInt64(Api.Obj(totals)[key]);
  // Breakdown children are keyed by name; ToDictionary throws if two share a name.
  var node=Api.Obj(Host.Call(api,"/api/finance-hierarchy/"+project));var breakdown=Api.Arr(node["breakdown"]).ToDictionary(b=>Api.Str(b,"name"),b=>Api.Obj(b)["totals"]);
  // With no allocation report yet, income, cost and profit count as zero, so the first snapshot
  // can still be taken.
  var reports=Api.Arr(Api.Obj(Data(api,project)["allocationLedger"])["reports"]);var report=reports.Length==0?new Dictionary<string,object>{{"income",0},{"cost",0},{"profit",0}}:Api.Obj(reports.Last());
  // Layout: indexes 0 to 5 inclusive totals, 6 and 7 direct budget and spending, 8 and 9 土建 budget
  // and spending, 10 机电 spending from the breakdown, 11 the same from the "-1" node, 12 to 14
  // report income, cost and profit.
  return new[]{"budget","spending","received","paid","receivable","payable"}.Select(k=>amount(node["inclusive"],k))
   .Concat(new[]{amount(node["direct"],"budget"),amount(node["direct"],"spending"),amount(breakdown["土建"],"budget"),amount(breakdown["土建"],"spending"),amount(breakdown["机电"],"spending"),amount(Api.Obj(Host.Call(api,"/api/finance-hierarchy/"+project+"-1"))["inclusive"],"spending")})
   .Concat(new[]{"income","cost","profit"}.Select(k=>amount(report,k))).ToArray();
 }

 [Fact] public void TotalsFollowTheApprovedEntries(){
  // Earlier tests already left entries in East, so only differences from this snapshot are
  // asserted.
  var li=host.SignIn("li","Employee-Pass-2");var zhang=host.SignIn("zhang","Employee-Pass-1");var east=ProjectId(li,East);var before=Totals(li,east);
  Approved(li,zhang,east,"budget",Fields("土建预算","1000","discipline","土建"));
  Approved(li,zhang,east,"budget",Fields("通用预算","50","discipline","通用"));
  // Left unapproved, so its 9999 must not appear in any total.
  Create(li,east,"budget",Fields("未批预算","9999","discipline","土建"));
  var contract=Approved(li,zhang,east,"contract",Fields("收入合同","5000","discipline","土建","direction","in"));
  Approved(li,zhang,east,"change",Fields("签证","500","source",contract));
  Approved(li,zhang,east,"expense",Fields("机电费用","300.50","discipline","机电"));
  Approved(li,zhang,east,"settlement",Fields("计量","200","source",contract));
  var received=Approved(li,zhang,east,"cash",Fields("收款","1200","direction","in","source",contract));
  Approved(li,zhang,east,"reversal",Fields("冲销","200","source",received));
  Approved(li,zhang,east,"cash",Fields("预付","100","direction","out","source",contract));
  var after=Totals(li,east);
  // In hundredths: budget 1000+50 gives 105000; received 1200-200 reversal gives 100000; paid 100
  // gives 10000; receivable 5000+500-1000 gives 450000; direct budget is only the 50; 土建 spending
  // is the 200 settlement; income 5000+500 gives 550000, and profit 550000-50050 gives 499950.
  Assert.Equal(new long[]{105000,50050,100000,10000,450000,40050,5000,0,100000,20000,30050,30050,550000,50050,499950},after.Zip(before,(a,b)=>a-b));
 }
}
