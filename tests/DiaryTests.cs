/*
 * Exercises the client's construction-diary work: creating, editing, restoring versions, removing
 * attachment links, submitting to the client side, exporting, and checking downloads. Most tests
 * sign a seeded account in on a project and create a diary through SendWorkflow. They then queue
 * handlers for the diary windows with When and call the client's private methods by name. Results
 * are read back from the client's loaded project and located by the 施工部位 value, which each test
 * keeps distinct. The last test runs its own HttpListener to serve a tampered or unsized download.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Engineering.Employee;
using Xunit;

public class DiaryTests : IClassFixture<Host> {
 readonly Host host;
 public DiaryTests(Host host){this.host=host;}

 /// <summary>The text box an editor shows under the field's label.</summary>
 static TextBox Field(Form form,string name){
  // Finds the label by exact text. When the label's container holds only the label and a single
  // text box, that box is the field; otherwise the field is the control right after the label in
  // the container's order.
  var label=Client.All<Label>(form).First(l=>l.Text==name);var siblings=label.Parent.Controls;
  return siblings.OfType<TextBox>().Count()==1&&siblings.Count==2?siblings.OfType<TextBox>().First():(TextBox)siblings[siblings.IndexOf(label)+1];
 }
 /// <summary>
 /// Reads the client's private project field, so the result reflects the client's last load rather
 /// than the host directly.
 /// </summary>
 static object[] Diaries(Client client){return Api.Arr(Api.Obj(Api.Obj(client.Get<object>("project"))["data"])["diaries"]);}
 /// <summary>
 /// Single throws if two diaries share a place, which is why every test uses its own 施工部位 value.
 /// </summary>
 static object Diary(Client client,string place){return Diaries(client).Single(d=>Api.Str(Api.Obj(d)["fields"],"施工部位")==place);}
 /// <summary>A diary of the signed-in account, created through the client's own command path.</summary>
 static object Create(Client client,string place){
  // The date is fixed to 2026-12-14, which the link-removal test expects in the detail window's
  // title.
  client.Call("SendWorkflow","diary.create",new{date="2026-12-14",discipline="土建",fields=new{天气="晴",施工部位=place}});
  return Diary(client,place);
 }
 /// <summary>Runs an editor whose save reloads the project after its window closed, and waits for that reload.</summary>
 static void Saving(Client client,Action edit){var before=Api.Str(client.Get<object>("project"),"revision");edit();client.Until(()=>Api.Str(client.Get<object>("project"),"revision")!=before);}
 static Client SignedIn(Host host,string user,string password,int project){
  var client=new Client(host).SignIn(user,password);
  // Only when the index differs: switches the project combo, then waits until the client is no
  // longer busy and the project list has followed, so the loaded project matches.
  if(client.Get<ComboBox>("projectChoice").SelectedIndex!=project){client.Get<ComboBox>("projectChoice").SelectedIndex=project;client.Until(()=>!client.Get<bool>("busy")&&client.Get<ListBox>("projects").SelectedIndex==project);}
  return client;
 }

 [Fact] public void CreateStoresTheFilledFieldsAsTheFirstVersion(){
  using(var client=SignedIn(host,"zhang","Employee-Pass-1",0)){
   client.When("填写施工日志",f=>{Field(f,"天气").Text="晴";Field(f,"施工部位").Text="一号楼基础";Field(f,"施工内容").Text="基础钢筋绑扎";Client.Click(f,"保存日志");});
   // Wrapping null in an array passes it as DiaryForm's single argument, which opens a new diary,
   // instead of as the argument array itself.
   Saving(client,()=>client.Call("DiaryForm",new object[]{null}));
   var diary=Api.Obj(Diary(client,"一号楼基础"));
   // A diary made in the editor takes today's date, unlike Create's fixed date.
   Assert.Equal(DateTime.Today.ToString("yyyy-MM-dd"),Api.Str(diary,"date"));
   Assert.Equal("土建",Api.Str(diary,"discipline"));
   Assert.Equal("基础钢筋绑扎",Api.Str(diary["fields"],"施工内容"));
   // Exactly one version shows that creating the diary already records version 1.
   Assert.Single(Api.Arr(diary["versions"]));
  }
 }

 [Fact] public void EachEditAddsAVersionAndBecomesCurrent(){
  using(var client=SignedIn(host,"zhang","Employee-Pass-1",0)){
   var diary=Create(client,"二号楼主体");
   foreach(var weather in new[]{"阴","小雨"}){
    client.When("编辑施工日志",f=>{Field(f,"天气").Text=weather;Client.Click(f,"保存日志");});
    // The diary is read again after each save, because the previous object came from the earlier
    // load.
    Saving(client,()=>client.Call("DiaryForm",diary));diary=Diary(client,"二号楼主体");
   }
   Assert.Equal("小雨",Api.Str(Api.Obj(diary)["fields"],"天气"));
   Assert.Equal(new[]{"晴","阴","小雨"},Api.Arr(Api.Obj(diary)["versions"]).Select(v=>Api.Str(Api.Obj(v)["fields"],"天气")));
   // Two edits after creation give three versions, and current points at the newest one, 3.
   Assert.Equal("3",Api.Str(diary,"current"));
  }
 }

 [Fact] public void TwoEditsFromOneOpenDetailKeepBothChanges(){
  using(var client=SignedIn(host,"zhang","Employee-Pass-1",0)){
   var diary=Create(client,"四号楼装修");int details=0;
   // Each save reopens the detail, and the third one is closed; a first detail still open after 30 s is closed.
   client.When("土建施工日志",f=>{details++;Later(f,"编辑日志");var watch=new System.Windows.Forms.Timer{Interval=30000,Enabled=true};watch.Tick+=delegate{watch.Dispose();if(!f.IsDisposed)f.Close();};});
   client.When("土建施工日志",f=>{details++;Later(f,"编辑日志");});
   client.When("土建施工日志",f=>{details++;f.Close();});
   // Both editors open from details in turn. The second one changes a different field, so the
   // assertions show that the first save was not overwritten by stale content.
   client.When("编辑施工日志",f=>{Field(f,"天气").Text="阴";Client.Click(f,"保存日志");});
   client.When("编辑施工日志",f=>{Field(f,"施工内容").Text="吊顶龙骨安装";Client.Click(f,"保存日志");});
   client.Call("ShowDiaryDetail",diary,"","");
   // Waits for the third detail window, which opens only after the second save.
   client.Until(()=>details==3);
   var fields=Api.Obj(Diary(client,"四号楼装修"))["fields"];
   Assert.Equal("阴",Api.Str(fields,"天气"));
   Assert.Equal("吊顶龙骨安装",Api.Str(fields,"施工内容"));
  }
 }

 [Fact] public void RestoreMakesAnEarlierVersionCurrentAgain(){
  using(var client=SignedIn(host,"zhang","Employee-Pass-1",0)){
   var diary=Create(client,"三号楼屋面");
   // Saves a second version through the command path, so restoring V1 has a change to undo.
   client.Call("SendWorkflow","diary.save",new{id=Api.Str(diary,"id"),fields=new{天气="大风",施工部位="三号楼屋面"}});
   client.When("土建施工日志",f=>Later(f,"从 V1 恢复当前内容"));
   client.When("恢复日志版本",f=>{Client.Type(f,0,"大风记录有误");Client.Click(f,"确认恢复此日志版本");});
   // A freshly read diary is passed so that the detail window shows both versions.
   client.Call("ShowDiaryDetail",Diary(client,"三号楼屋面"),"","");
   diary=Diary(client,"三号楼屋面");
   Assert.Equal("晴",Api.Str(Api.Obj(diary)["fields"],"天气"));
   // Restoring makes V1 current again without adding a version: the count stays at 2 and the
   // reason goes into history.
   Assert.Equal("1",Api.Str(diary,"current"));
   Assert.Equal(2,Api.Arr(Api.Obj(diary)["versions"]).Length);
   Assert.Contains("大风记录有误",Api.Str(Api.Arr(Api.Obj(diary)["history"]).Last(),"note"));
  }
 }

 /// <summary>Clicks a button that opens a dialog once the current dialog handler has returned.</summary>
 static void Later(Form form,string button){form.BeginInvoke(new Action(()=>Client.Click(form,button)));}
 static void Upload(Client client,object diary,string name,string text){
  // The loaded revision goes both into the query and into Bytes' last argument, which ties the
  // upload to the state the client holds.
  var project=client.Get<object>("project");var revision=Api.Str(project,"revision");
  var upload=client.Get<Api>("api").Bytes("/api/projects/"+Api.Str(project,"id")+"/files?kind=diary&record="+Api.Str(diary,"id")+"&revision="+revision+"&name="+name,"POST",Encoding.UTF8.GetBytes(text),"application/octet-stream",revision);
  // Polls until the upload task ends while the window's message loop keeps running, then Wait
  // rethrows any failure.
  client.Until(()=>upload.IsCompleted);upload.Wait();
  // Reloads so that the client's project includes the new file and its link.
  client.Call("LoadProject");
 }

 /// <summary>
 /// The detail is opened from the page's 查看所选日志 button, whose Run is still busy while the detail
 /// is shown: its own buttons must still work.
 /// </summary>
 [Fact] public void RemovingALinkTakesAReasonAndKeepsTheOriginal(){
  using(var client=SignedIn(host,"zhang","Employee-Pass-1",0)){
   var diary=Create(client,"四号楼外墙");Upload(client,diary,"wall.txt","外墙验收");
   // Opens the diary page through its navigation button, as a user would.
   client.Get<System.Collections.Generic.Dictionary<string,Button>>("navButtons")["施工日志"].PerformClick();
   // Setting CurrentCell on the row whose Tag id matches selects that diary for the 查看所选日志 button.
   var grid=Client.All<DataGridView>(client.Form).First();grid.CurrentCell=grid.Rows.Cast<DataGridViewRow>().First(r=>Api.Str(r.Tag,"id")==Api.Str(diary,"id")).Cells[2];
   // Should its buttons be dropped, the detail is closed after 20 s so the assertions fail instead of waiting.
   client.When("土建施工日志",f=>{Client.All<ListBox>(f).First().SelectedIndex=0;Later(f,"移除关联");var guard=new System.Windows.Forms.Timer{Interval=20000};guard.Tick+=delegate{guard.Dispose();if(!f.IsDisposed)f.Close();};guard.Start();});
   // The reason goes into the first text box; it is required before the link is removed.
   client.When("移除本日志附件关联",f=>{Client.Type(f,0,"误传");Client.Click(f,"确认移除本次关联");});
   Client.All<Button>(client.Form).First(b=>b.Text=="查看所选日志").PerformClick();
   // After the first entry, exactly the detail window and the removal dialog were shown, so no
   // second detail window opened.
   Assert.Equal(new[]{"土建施工日志 · 2026-12-14","移除本日志附件关联"},client.Shown.Skip(1));
   diary=Diary(client,"四号楼外墙");
   Assert.Empty(Api.Arr(Api.Obj(diary)["files"]));
   // The link is gone from the diary, while the file itself stays in the project's file list.
   Assert.Contains(Api.Arr(Api.Obj(client.Get<object>("project"))["files"]),f=>Api.Str(f,"name")=="wall.txt");
   // The history note joins the file name and the reason with ：, giving wall.txt：误传.
   Assert.Equal("wall.txt：误传",Api.Str(Api.Arr(Api.Obj(diary)["history"]).Last(),"note"));
  }
 }

 [Fact] public void SubmittingToTheClientSideFreezesTheCurrentContent(){
  using(var client=SignedIn(host,"li","Employee-Pass-2",1)){
   var diary=Create(client,"泵房基础");
   client.When("提交施工日志甲方固定版本",f=>{Client.Type(f,0,"请甲方复核");Client.Click(f,"确认提交日志固定版本");});
   client.Call("SubmitDiary",diary);
   // The submission refers back to the diary through its source field.
   var submission=Api.Arr(Api.Obj(Api.Obj(client.Get<object>("project"))["data"])["submissions"]).Single(s=>Api.Str(s,"source")==Api.Str(diary,"id"));
   Assert.Equal("diary",Api.Str(submission,"type"));
   Assert.Equal("pending",Api.Str(submission,"status"));
   Assert.Equal("请甲方复核",Api.Str(submission,"note"));
   // The snapshot holds the fields as they were at submission time.
   Assert.Equal("泵房基础",Api.Str(Api.Obj(Api.Obj(submission)["snapshot"])["fields"],"施工部位"));
  }
 }

 /// <summary>
 /// Runs the export window on the diary: choose picks the content, the save dialog gets a new path,
 /// and the window closes once it shows its result, which must name the saved file's size and hash.
 /// </summary>
 byte[] Export(Client client,object diary,Action<Form> choose,string extension){
  // Each export gets a new file under the Host folder, so a file from an earlier run is never read
  // back.
  var path=Path.Combine(host.Folder,"export-"+Guid.NewGuid().ToString("N")+"."+extension);string shown=null;
  client.When("选择导出施工日志",w=>{
   choose(w);
   // Watches every label for the first text beginning with 已保存 or 未完成, records it, and then closes
   // the window through 取消生成.
   foreach(var label in Client.All<Label>(w))label.TextChanged+=delegate{if(shown==null&&(label.Text.StartsWith("已保存")||label.Text.StartsWith("未完成"))){shown=label.Text;Later(w,"取消生成");}};
   Later(w,"生成并保存所选内容");});
  // Types the path into the save dialog's file-name combo, which is found by its suggested
  // 施工日志-选择导出 name.
  client.When("Save",f=>{Client.All<ComboBox>(f).First(c=>c.Text.StartsWith("施工日志-选择导出")).Text=path;Client.Click(f,"Save");});
  client.Call("ExportDiary",diary,"","",client.Form);
  var bytes=File.ReadAllBytes(path);
  // The displayed size and hash must match the bytes on disk: a 1234-byte file, for example, shows
  // 已保存并回读核验：1234 B；SHA-256 followed by its hex hash.
  Assert.Equal("已保存并回读核验："+bytes.Length+" B；SHA-256 "+Api.Hash(bytes),shown);
  return bytes;
 }
 /// <summary>
 /// A docx is itself a zip package, so both export kinds are opened the same way.
 /// </summary>
 static ZipArchive Zip(byte[] bytes){return new ZipArchive(new MemoryStream(bytes));}

 [Fact] public void ExportingTheBodyOnlyGivesAWordDocumentOfTheChosenFields(){
  using(var client=SignedIn(host,"zhang","Employee-Pass-1",0)){
   var diary=Create(client,"五号楼地下室");Upload(client,diary,"photo.png","not a photo");
   // 仅正文 chooses the body only, so the uploaded photo.png must not appear in the output.
   var bytes=Export(client,Diary(client,"五号楼地下室"),w=>Client.Click(w,"仅正文"),"docx");
   using(var docx=Zip(bytes)){
    // Exactly the three minimal WordprocessingML parts, in this order, with no media part.
    Assert.Equal(new[]{"[Content_Types].xml","_rels/.rels","word/document.xml"},docx.Entries.Select(e=>e.FullName));
    var text=new StreamReader(docx.GetEntry("word/document.xml").Open()).ReadToEnd();
    Assert.Contains("【施工部位】",text);Assert.Contains("五号楼地下室",text);
   }
  }
 }

 [Fact] public void ExportingEverythingPacksBodyOriginalsAndManifestInAZip(){
  using(var client=SignedIn(host,"zhang","Employee-Pass-1",0)){
   var diary=Create(client,"六号楼设备间");Upload(client,diary,"check.txt","设备间验收记录");
   // 全选 selects every section and the 附带… box adds the originals, which makes the output a zip
   // instead of a docx.
   var bytes=Export(client,Diary(client,"六号楼设备间"),w=>{Client.Click(w,"全选");Client.All<CheckBox>(w).First(c=>c.Text.StartsWith("附带")).Checked=true;},"zip");
   using(var zip=Zip(bytes)){
    // The entries must come in this order: the body document, the original under 原件/, and the
    // manifest.
    Assert.Equal(new[]{"施工日志正文.docx","原件/check.txt","附件清单.json"},zip.Entries.Select(e=>e.FullName));
    Assert.Equal("设备间验收记录",new StreamReader(zip.GetEntry("原件/check.txt").Open()).ReadToEnd());
    // The manifest must carry the SHA-256 of the original's bytes.
    Assert.Contains(Api.Hash(Encoding.UTF8.GetBytes("设备间验收记录")),new StreamReader(zip.GetEntry("附件清单.json").Open()).ReadToEnd());
   }
  }
 }

 [Fact] public void DiaryGroupsAreSixSectionsHoldingEveryFieldTheCodeReads(){
  // Reads the private static DiaryGroups table through reflection; each inner array is a title
  // followed by its field names.
  var groups=(string[][])typeof(EmployeeForm).GetField("DiaryGroups",BindingFlags.NonPublic|BindingFlags.Static).GetValue(null);
  var tables=new[]{"施工事项","机械投入","人员班组"};
  // The editor's page layout takes exactly six sections, and pairs 基本信息's labels with text boxes.
  Assert.Equal(6,groups.Length);
  Assert.Equal("基本信息",groups[0][0]);
  // 基本信息 holds no table field, because its labels are paired with text boxes.
  Assert.DoesNotContain(groups[0].Skip(1),tables.Contains);
  // In Assert.Subset the first set is the superset, so each of the three titles must be a section
  // title.
  Assert.Subset(groups.Select(g=>g[0]).ToHashSet(),new[]{"现场情况","安全风险","防范措施"}.ToHashSet());
  // Every table and the four named fields must appear in some section.
  Assert.Subset(groups.SelectMany(g=>g.Skip(1)).ToHashSet(),tables.Concat(new[]{"施工内容","当日记录人","表头出勤人数","正文现场人数"}).ToHashSet());
 }

 /// <summary>A download whose body no longer matches its hash, or that comes without a length, is not accepted.</summary>
 [Theory][InlineData(true,false)][InlineData(false,true)]
 public void ExportDownloadIsRefusedWhenBodyAndHashOrLengthDisagree(bool changed,bool unsized){
  var body=Encoding.UTF8.GetBytes("PK exported body");
  // Binding port 0 lets the system pick a free loopback port, which is released again for
  // HttpListener to bind.
  var probe=new System.Net.Sockets.TcpListener(IPAddress.Loopback,0);probe.Start();int port=((IPEndPoint)probe.LocalEndpoint).Port;probe.Stop();
  using(var listener=new HttpListener()){
   listener.Prefixes.Add("http://127.0.0.1:"+port+"/");listener.Start();
   // The header always carries the hash of the true body; with changed set, the body sent has its
   // last letter altered, so body and hash disagree.
   var serve=Task.Run(()=>{var context=listener.GetContext();context.Response.Headers["X-Content-SHA256"]=Api.Hash(body);var sent=changed?Encoding.UTF8.GetBytes("PK exported bodY"):body;
    // With unsized set, the response is chunked, so no Content-Length reaches the client.
    if(unsized)context.Response.SendChunked=true;else context.Response.ContentLength64=sent.Length;context.Response.OutputStream.Write(sent,0,sent.Length);context.Response.Close();});
   // Runs the download on a pool thread so the test can wait for it with a timeout.
   var download=Task.Run(()=>new Api("http://127.0.0.1:"+port).Bytes("/api/projects/p/diary-export?record=r","GET",null,"application/json",null,true));
   // Wait wraps the download's failure in an AggregateException whose inner exception carries the
   // client's message; if the download succeeded, Assert.Throws fails.
   var error=Assert.Throws<AggregateException>(()=>download.Wait(30000)).InnerException;
   Assert.Equal("导出文件大小或哈希校验失败，未保存。",error.Message);
   // Lets the server task finish writing before the listener is disposed.
   serve.Wait(5000);
  }
 }
}
