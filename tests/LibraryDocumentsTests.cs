/*
 * Covers library items, templates, documents and file originals, through the employee form and
 * through direct commands, on a DocumentHost prepared before any sign-in. Uploads go straight to
 * the files endpoint with the project's current revision. The form's file dialogs are answered by
 * typing a path into their name box, and originals are checked by comparing Api.Hash of the bytes
 * on disk with the stored hash. Each test gets its own folder under the host folder, so saved and
 * exported files never collide. A document is copied from a published template, tied to the
 * prepared task, submitted, reviewed and revised.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Engineering.Employee;
using Xunit;

/// <summary>
/// A Host whose first project holds an open task of li's, and where li also reviews (tasks and roles
/// are other areas' commands): the stored state is changed while the server is stopped, before any
/// sign-in.
/// </summary>
public sealed class DocumentHost : IDisposable {
 /// <summary>
 /// Restart in the constructor rewrites the stored state before any test signs in.
 /// </summary>
 public readonly Host Host=new Host();
 public readonly string Project,Task;
 public DocumentHost(){
  // The task id is random, and the project id is captured from the state inside the callback.
  string id=null,task=Guid.NewGuid().ToString("N");
  Host.Restart(state=>{
   // li is found by username; First throws if the account is missing.
   var li=Api.Str(Api.Arr(state["users"]).First(u=>Api.Str(u,"username")=="li"),"id");
   var project=Api.Obj(Api.Arr(state["projects"])[0]);id=Api.Str(project,"id");
   // Replaces the first project's tasks with a single pending task owned by li, with empty files
   // and history.
   Api.Obj(project["data"])["tasks"]=new object[]{new Dictionary<string,object>{{"id",task},{"title","三层梁板检验批"},{"owner",li},{"status","pending"},{"files",new object[0]},{"history",new object[0]}}};
   // Concat builds a new array, so it is assigned back to the member's roles for the change to be
   // stored.
   var member=Api.Obj(Api.Arr(project["members"]).First(m=>Api.Str(m,"id")==li));member["roles"]=Api.Arr(member["roles"]).Concat(new object[]{"reviewer"}).ToArray();
  });
  // Copies the values captured by the callback into the readonly fields.
  Project=id;Task=task;
 }
 public void Dispose(){Host.Dispose();}
}

public class LibraryDocumentsTests : IClassFixture<DocumentHost> {
 readonly DocumentHost fixture;
 readonly string folder;
 /// <summary>
 /// xUnit builds a new instance for each test, so each test writes into a fresh, uniquely named
 /// folder.
 /// </summary>
 public LibraryDocumentsTests(DocumentHost fixture){this.fixture=fixture;folder=Directory.CreateDirectory(Path.Combine(fixture.Host.Folder,"client-"+Guid.NewGuid().ToString("N"))).FullName;}

 object Command(Api api,string action,object payload){return Host.Send(api,fixture.Project,action,payload);}
 string Upload(Api api,string kind,string record,string name,byte[] bytes){
  // Reads the current revision and passes it both in the query and as the call's last argument.
  var revision=Convert.ToString(Api.Obj(api.Call("/api/projects/"+fixture.Project,null).Result)["revision"]);
  // The answer is JSON whose id names the stored original.
  return Api.Str(Api.Json.DeserializeObject(Encoding.UTF8.GetString(api.Bytes("/api/projects/"+fixture.Project+"/files?kind="+kind+"&record="+record+"&revision="+revision+"&name="+name,"POST",bytes,"application/octet-stream",revision).Result)),"id");
 }
 string Save(string name,byte[] bytes){var path=Path.Combine(folder,name);File.WriteAllBytes(path,bytes);return path;}
 /// <summary>
 /// Answers the next file dialog of this title with the path (Mono's dialogs take it in their name box).
 /// </summary>
 static void Pick(Client client,string title,string path){client.When(title,f=>{Client.All<ComboBox>(f).First(c=>c.DropDownStyle==ComboBoxStyle.DropDown).Text=path;Client.Click(f,title=="Save As"?"Save":"Open");});}
 /// <summary>
 /// Clicks from the message loop, not inside the answering timer's tick, so a dialog the click opens
 /// can be answered too.
 /// </summary>
 static void Later(Form form,string button){form.BeginInvoke((Action)(()=>Client.Click(form,button)));}
 /// <summary>
 /// A signed-in client; one whose sign-in fails is closed, so its window does not outlive the test.
 /// </summary>
 Client Open(string user,string password){
  var client=new Client(fixture.Host);try{return client.SignIn(user,password);}catch{client.Dispose();throw;}
 }
 /// <summary>
 /// Reads the client's loaded copy of the project, not the server, so it reflects what the form
 /// last loaded.
 /// </summary>
 static object Stored(Client client,string collection,string id){return Api.Arr(Api.Obj(Api.Obj(client.Get<object>("project"))["data"])[collection]).First(r=>Api.Str(r,"id")==id);}
 /// <summary>
 /// Every item is filed under the same discipline, domain, group and category, with one field.
 /// </summary>
 string Library(Api api,string name){return Api.Str(Command(api,"library.create",new{name,discipline="土建",domain="专业资料",group="方案审批与交底",category="专项方案",fields=new{编号="A-1"}}),"id");}
 string PublishedTemplate(Api zhang){
  var id=Api.Str(Command(zhang,"template.create",new{name="检验批表",discipline="土建",purpose="验收",fields=new{部位="",结论=""}}),"id");
  // The original is uploaded before publishing so the published version carries it; copied
  // documents are later checked against this hash.
  Upload(zhang,"template",id,"form.txt",Encoding.UTF8.GetBytes("检验批原件"));Command(zhang,"template.publish",new{id,note="首版"});return id;
 }
 /// <summary>
 /// zhang publishes the template and li creates the document on the prepared task; another is
 /// passed through as given.
 /// </summary>
 string Document(Api li){return Api.Str(Command(li,"document.create",new{task=fixture.Task,template=PublishedTemplate(fixture.Host.SignIn("zhang","Employee-Pass-1")),name="三层检验批",another=true}),"id");}

 [Fact] public void AttachmentUploadsAndDownloadsWithItsHash(){
  var id=Library(fixture.Host.SignIn("zhang","Employee-Pass-1"),"基坑方案");
  using(var client=Open("zhang","Employee-Pass-1")){
   // The picker is answered before UploadAttachment opens it.
   Pick(client,"选择附件原件",Save("notes.txt",Encoding.UTF8.GetBytes("钢筋间距合格")));
   client.Call("UploadAttachment","library",Stored(client,"library",id));
   var files=(ListBox)client.Call("ModuleFiles",Stored(client,"library",id));files.SelectedIndex=0;
   var saved=Path.Combine(folder,"saved.txt");Pick(client,"Save As",saved);
   // With true the selected original is written through a Save As dialog, answered by the Pick
   // above.
   client.Call("ReadOriginal",files,client.Form,true);
   Assert.Equal("钢筋间距合格",File.ReadAllText(saved));
   // The saved bytes hash to the value stored with the file.
   Assert.Equal(Api.Str(((Row)files.SelectedItem).Data,"hash"),Api.Hash(File.ReadAllBytes(saved)));
  }
 }

 [Fact] public void EmptyUploadIsRefused(){
  var id=Library(fixture.Host.SignIn("zhang","Employee-Pass-1"),"空原件");
  using(var client=Open("zhang","Employee-Pass-1")){
   Pick(client,"选择附件原件",Save("empty.txt",new byte[0]));
   // An empty original is refused with a message and no file is attached.
   Assert.Contains("原件为空，未保存",Assert.ThrowsAny<Exception>(()=>client.Call("UploadAttachment","library",Stored(client,"library",id))).Message);
   Assert.Empty(Api.Arr(Api.Obj(Stored(client,"library",id))["files"]));
  }
 }

 [Fact] public void ChangedDownloadIsRefused(){
  var zhang=fixture.Host.SignIn("zhang","Employee-Pass-1");var id=Library(zhang,"现场记录");var file=Upload(zhang,"library",id,"record.txt",Encoding.UTF8.GetBytes("原始记录"));
  // Appending one character to the stored blob makes its bytes differ from the recorded hash.
  File.AppendAllText(Path.Combine(fixture.Host.Folder,"files",file),"改");
  using(var client=Open("zhang","Employee-Pass-1")){
   var files=(ListBox)client.Call("ModuleFiles",Stored(client,"library",id));files.SelectedIndex=0;
   client.When("原件未打开",f=>Client.Click(f,"OK"));
   // With false the original would open in a preview; the changed bytes must stop it, leaving only
   // the message box.
   client.Call("ReadOriginal",files,client.Form,false);
   Assert.Contains("原件未打开",client.Shown);
   Assert.DoesNotContain(Application.OpenForms.Cast<Form>(),f=>f.Text.StartsWith("原件预览"));
  }
 }

 [Fact] public void MediaIsCreatedWithItsOriginal(){
  // An 8×8 bitmap gives the picker a real image file to upload.
  var picture=Path.Combine(folder,"pour.png");using(var bitmap=new System.Drawing.Bitmap(8,8))bitmap.Save(picture);
  using(var client=Open("zhang","Employee-Pass-1")){
   // Later makes the confirm click from the message loop, so the picker it opens is answered by
   // the Pick registered next.
   client.When("上传现场影像",f=>{Client.Type(f,0,"三层浇筑前");Later(f,"创建影像并上传所选原件");});Pick(client,"选择照片或视频原件",picture);
   client.Call("CreateLibraryMedia");
   var media=Api.Arr(Api.Obj(Api.Obj(client.Get<object>("project"))["data"])["library"]).Single(r=>Api.Str(r,"name")=="三层浇筑前");
   Assert.Equal("现场影像资料",Api.Str(media,"domain"));
   // The media item has exactly one file, and its stored hash must match the picture on disk.
   var original=Api.Arr(Api.Obj(client.Get<object>("project"))["files"]).Single(f=>Api.Str(f,"id")==Convert.ToString(Api.Arr(Api.Obj(media)["files"]).Single()));
   Assert.Equal(Api.Hash(File.ReadAllBytes(picture)),Api.Str(original,"hash"));
  }
 }

 [Fact] public void LibraryItemIsCreatedAndClassified(){
  using(var client=Open("zhang","Employee-Pass-1")){
   // A grid row supplies one field name and its value.
   client.When("新增专业资料记录",f=>{Client.Type(f,0,"钢筋工艺");Client.All<DataGridView>(f).Single().Rows.Add("范围","一至三层");Client.Click(f,"保存并关闭");});
   client.Call("EditModuleFields","library",null);
   var item=Api.Arr(Api.Obj(Api.Obj(client.Get<object>("project"))["data"])["library"]).Single(r=>Api.Str(r,"name")=="钢筋工艺");
   // No category was typed, yet the new item is classified.
   Assert.Equal("施工方法",Api.Str(item,"category"));Assert.Equal("一至三层",Api.Str(Api.Obj(item)["fields"],"范围"));
   // Index 1 in the third combo box gives the category asserted after saving.
   client.When("调整资料分类",f=>{Client.Choose(f,2,1);Client.Click(f,"确认保存分类");});
   client.Call("MatchLibraryForm",item);
   Assert.Equal("工艺流程",Api.Str(Stored(client,"library",Api.Str(item,"id")),"category"));
  }
 }

 [Fact] public void TemplateIsCreatedAndPublished(){
  using(var client=Open("zhang","Employee-Pass-1")){
   client.When("新建模板草稿",f=>{Client.Type(f,0,"隐蔽验收表");Client.All<DataGridView>(f).Single().Rows.Add("部位","");Client.Click(f,"保存并关闭");});
   client.Call("EditModuleFields","templates",null);
   var template=Api.Arr(Api.Obj(Api.Obj(client.Get<object>("project"))["data"])["templates"]).Single(r=>Api.Str(r,"name")=="隐蔽验收表");
   // A new template is a draft until it is published.
   Assert.False(ThreeModulePolicy.Published(template));
   client.When("发布模板固定版本",f=>{Client.Type(f,0,"首版");Client.Click(f,"确认发布模板版本");});
   client.Call("Publish",template);
   Assert.True(ThreeModulePolicy.Published(Stored(client,"templates",Api.Str(template,"id"))));
  }
 }

 [Fact] public void DocumentIsCopiedFromThePublishedTemplate(){
  var template=PublishedTemplate(fixture.Host.SignIn("zhang","Employee-Pass-1"));
  using(var client=Open("li","Employee-Pass-2")){
   // Step 3 answers with Yes when that button exists, otherwise OK.
   client.When("1 / 5",f=>Client.Click(f,"确定"));
   client.When("2 / 5",f=>{var box=Client.All<ComboBox>(f).Single();box.SelectedItem=box.Items.Cast<Row>().Single(r=>Api.Str(r.Data,"id")==template);Client.Click(f,"确定");});
   client.When("3 / 5",f=>Client.Click(f,Client.All<Button>(f).Any(b=>b.Text=="Yes")?"Yes":"OK"));
   // Later is needed because this click opens the step 5 box, which must be answered by its own
   // handler.
   client.When("4 / 5",f=>Later(f,"5 / 5 · 核对并生成草稿"));
   client.When("5 / 5",f=>Client.Click(f,"OK"));
   client.Call("CreateFromPublishedTemplate");
   var project=Api.Obj(client.Get<object>("project"));
   // Single fails if the wizard made no document or more than one from this template.
   var document=Api.Arr(Api.Obj(project["data"])["documents"]).Single(d=>Api.Str(d,"source")==template);
   Assert.Equal("draft",Api.Str(document,"status"));Assert.Equal(fixture.Task,Api.Str(document,"task"));
   var copy=Api.Arr(project["files"]).Single(f=>Api.Str(f,"id")==Convert.ToString(Api.Arr(Api.Obj(document)["files"]).Single()));
   // The document's original is a copy with the template's content and hash.
   Assert.Equal(Api.Hash(Encoding.UTF8.GetBytes("检验批原件")),Api.Str(copy,"hash"));
  }
 }

 [Fact] public void DocumentIsSubmittedPassedAndRevised(){
  var id=Document(fixture.Host.SignIn("li","Employee-Pass-2"));
  using(var li=Open("li","Employee-Pass-2")){
   // li submits; zhang reviews, since li owns the linked task.
   li.When("提交固定资料版本",f=>Client.Click(f,"OK"));
   li.Call("SubmitForApproval",Stored(li,"documents",id));
  }
  using(var zhang=Open("zhang","Employee-Pass-1")){
   Assert.Equal("review",Api.Str(Stored(zhang,"documents",id),"status"));
   zhang.When("审核通过",f=>{Client.Type(f,0,"内容齐全");Client.Click(f,"确认审核通过");});
   zhang.Call("ReviewDocument",Stored(zhang,"documents",id),true);
   // Passing the review archives the document.
   Assert.Equal("archived",Api.Str(Stored(zhang,"documents",id),"status"));
  }
  using(var li=Open("li","Employee-Pass-2")){
   li.When("发起修订",f=>{Client.Type(f,0,"现场变更");Client.Click(f,"确认发起修订");});
   li.Call("ReviseDocument",Stored(li,"documents",id));
   // Revision returns an archived document to draft.
   Assert.Equal("draft",Api.Str(Stored(li,"documents",id),"status"));
  }
 }

 [Fact] public void LibraryExportsAsZipAndCsvAndTheProjectVerified(){
  var zhang=fixture.Host.SignIn("zhang","Employee-Pass-1");var id=Library(zhang,"导出方案");Upload(zhang,"library",id,"plan.txt",Encoding.UTF8.GetBytes("方案原件"));
  using(var client=Open("zhang","Employee-Pass-1")){
   string zip=Path.Combine(folder,"library.zip"),csv=Path.Combine(folder,"library.csv"),all=Path.Combine(folder,"project.zip");
   // Each Pick is registered just before the Export whose Save As dialog it answers.
   Pick(client,"Save As",zip);client.Call("Export","library",null,"zip","");
   Pick(client,"Save As",csv);client.Call("Export","library",null,"csv","");
   Pick(client,"Save As",all);client.Call("Export","project",null,"zip","");
   using(var archive=new ZipArchive(File.OpenRead(zip))){
    Assert.Contains(archive.Entries,e=>e.FullName=="records.json");
    // Originals are stored under a prefixed name ending in "-plan.txt".
    using(var reader=new StreamReader(archive.Entries.Single(e=>e.FullName.EndsWith("-plan.txt")).Open()))Assert.Equal("方案原件",reader.ReadToEnd());
   }
   var rows=File.ReadAllLines(csv);
   // One CSV row per library record plus a header row.
   Assert.Equal(Api.Arr(Api.Obj(Api.Obj(client.Get<object>("project"))["data"])["library"]).Length+1,rows.Length);
   Assert.Contains(rows,r=>r.Contains("\"导出方案\""));
   using(var archive=new ZipArchive(File.OpenRead(all)))Assert.Contains(archive.Entries,e=>e.FullName=="records.json");
  }
 }

 [Fact] public void DocumentReviewRefusesTheOwnerTheAuthorAndAMissingNote(){
  Api li=fixture.Host.SignIn("li","Employee-Pass-2"),zhang=fixture.Host.SignIn("zhang","Employee-Pass-1");var id=Document(li);
  Command(li,"document.submit",new{id});
  // Returning without a note is refused with status 400.
  Assert.Equal(400,Assert.IsType<ApiFailure>(Record.Exception(()=>Command(zhang,"document.review",new{id,pass=false,note=""}))).StatusCode);
  Command(zhang,"document.review",new{id,pass=false,note="缺少结论"});
  // After the return zhang resubmits, so zhang is the submitter and li the task owner; both
  // reviews must then be refused with 403.
  Command(zhang,"document.submit",new{id});
  foreach(var reviewer in new[]{li,zhang}){
   var refusal=Assert.IsType<ApiFailure>(Record.Exception(()=>Command(reviewer,"document.review",new{id,pass=true,note="通过"})));
   Assert.Equal(403,refusal.StatusCode);Assert.Contains("审核人不得是关联事项负责人或此固定版本提交人",refusal.Message);
  }
 }
}
