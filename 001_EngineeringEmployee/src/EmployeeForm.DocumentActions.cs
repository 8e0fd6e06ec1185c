/*
 * Handles the employee form's document actions: exporting project records to a local file,
 * reclassifying library items, the document submit, review and revise steps, publishing or
 * disabling templates, and creating a document copy from a published template. Each action gathers
 * confirmation or input through message boxes or the SubmitText, SubmitFields and FormFields
 * dialogs, then sends one named module command carrying the record's id. Export alone fetches
 * bytes from the API and writes them to disk.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Engineering.Employee {
  public partial class EmployeeForm : Form {
/// <summary>
/// Project and export rights are checked before any dialog opens. The collection is mapped to a
/// server kind, and unknown names fall back to "library"; e.g. "stockDocuments" with format "docx"
/// gives kind=stock and a "DOCX|*.docx" filter, while "print" saves as .html and adds offline=1.
/// The default file name uses the record's name, then its number, or a scope label when record is
/// null. The hash of any file being overwritten is taken before the download and passed to
/// SaveVerified. Cancelling the dialog returns quietly; failures update the status line and are
/// rethrown.
/// </summary>
async Task Export(string collection,object record,string format,string version){RequireProject();if(!ModuleCanExport()){throw new Exception("当前业务授权不允许原件或资料导出。请核对账号权限。");}string kind=collection=="project"?"project":collection=="library"?"library":collection=="documents"?"document":collection=="stockDocuments"?"stock":collection=="people"?"person":collection=="acceptances"?"acceptance":collection=="templates"?"template":collection=="materials"?"material":"library";string extension=format=="print"?"html":format;using(var dlg=new SaveFileDialog{Filter=(format=="print"?"可打印 HTML":format.ToUpperInvariant())+"|*."+extension,FileName=ThreeModulePolicy.ExportName(record==null?"授权资料范围":(Api.Str(record,"name")==""?Api.Str(record,"number"):Api.Str(record,"name")),format),OverwritePrompt=true}){if(dlg.ShowDialog(this)!=DialogResult.OK){return;}string path="/api/projects/"+Uri.EscapeDataString(Id(project))+"/export?kind="+kind+"&format="+format+(record==null?"":"&record="+Uri.EscapeDataString(Id(record)))+(version==""?"":"&version="+Uri.EscapeDataString(version))+(format=="print"?"&offline=1":"");string oldHash=File.Exists(dlg.FileName)?Api.Hash(File.ReadAllBytes(dlg.FileName)):null;try{status.Text="正在生成并核验导出，请等待。";var bytes=await api.Bytes(path,"GET",null,"application/json",null,collection=="people"||collection=="acceptances"||collection=="project");DiaryExportChoice.SaveVerified(dlg.FileName,bytes,oldHash);status.Text="已保存并回读导出文件。"+(format=="print"?"请在浏览器打开 HTML，使用打印 / 另存 PDF。":format=="docx"?"Word 完整排版仍需在 Office 核验。":"");}catch(Exception ex){status.Text="导出未完成："+ex.Message;throw;}}
}
  /// <summary>
  /// Group choices depend on the domain and category choices on the group. So each saved value is
  /// selected only after fillGroups() or fillCategories() has rebuilt that list. An empty tree throws
  /// before any combo is built.
  /// </summary>
  async Task MatchLibraryForm(object record){var tree=LibraryTree();if(tree.Count==0){throw new Exception("主机未提供可用分类，请刷新核对。");}var domain=Options(tree.Keys.ToArray());var group=Options(new string[0]);var category=Options(new string[0]);Action fillGroups=()=>{group.Items.Clear();foreach(string groupName in Map(tree[domain.Text]).Keys){group.Items.Add(groupName);}if(group.Items.Count>0){group.SelectedIndex=0;}};Action fillCategories=()=>{category.Items.Clear();var levels=Map(tree[domain.Text]);if(levels.ContainsKey(group.Text)){foreach(var o in Api.Arr(levels[group.Text])){category.Items.Add(Scalar(o));}
  }if(category.Items.Count>0){category.SelectedIndex=0;}};group.SelectedIndexChanged+=(s,e)=>fillCategories();domain.SelectedIndexChanged+=(s,e)=>{fillGroups();fillCategories();};domain.SelectedItem=Api.Str(record,"domain");fillGroups();group.SelectedItem=Api.Str(record,"group");fillCategories();category.SelectedItem=Api.Str(record,"category");await SubmitFields("调整资料分类","沿用主机现有分类，不新增分类管理。","确认保存分类",new[]{"资料库","业务组","分类"},new Control[]{domain,group,category},()=>SendModuleCommand("library.classify",new{id=Id(record),domain=domain.Text,group=group.Text,category=category.Text}));}
  /// <summary>
  /// Cancelling the confirmation returns without sending anything.
  /// </summary>
  async Task SubmitForApproval(object record){if(MessageBox.Show(this,"提交会固定当前字段和文件版本，不能直接覆盖。确认提交审核？","提交固定资料版本",MessageBoxButtons.OKCancel,MessageBoxIcon.Asterisk)!=DialogResult.OK){return;}await SendModuleCommand("document.submit",new{id=Id(record)});}
  /// <summary>
  /// One method serves both outcomes: pass selects the title and button text and is also sent with
  /// the required note.
  /// </summary>
  async Task ReviewDocument(object record,bool pass){await SubmitText(pass?"审核通过":"审核退回","审核意见（必填）。审核人不得是当前负责人或此固定版本提交人。",pass?"确认审核通过":"确认审核退回",note=>SendModuleCommand("document.review",new{id=Id(record),pass=pass,note=note}));}
  /// <summary>
  /// The note entered here becomes the revision reason sent with document.revise.
  /// </summary>
  async Task ReviseDocument(object record){await SubmitText("发起修订，保留历史","修订原因（关联事项须处于待处理或处理中）","确认发起修订",note=>SendModuleCommand("document.revise",new{id=Id(record),note=note}));}
  /// <summary>
  /// Publish and Disable differ only in their texts and command name; both send the record id with
  /// the entered note.
  /// </summary>
  async Task Publish(object record){await SubmitText("发布模板固定版本","发布说明；不会覆盖已生成副本。","确认发布模板版本",note=>SendModuleCommand("template.publish",new{id=Id(record),note=note}));}
  async Task Disable(object record){await SubmitText("停用模板","停用原因；已生成副本仍可按自身状态办理。","确认停用模板",note=>SendModuleCommand("template.disable",new{id=Id(record),note=note}));}
  /// <summary>
  /// Five steps run in order, and cancelling any dialog returns without sending. Tasks are limited
  /// to those CanCreateDocument allows for the current user and roles, and templates to those
  /// Published accepts; an empty list throws. If any document already links to the chosen task, a
  /// Yes/No question asks for an explicit extra copy, and that answer is sent as another. The name
  /// defaults to template name, a dot and task title, up to 160 characters, and the version shown
  /// is the last entry in versions. The submit callback asks once more before sending
  /// document.create.
  /// </summary>
  async Task CreateFromPublishedTemplate(){RequireProject();var tasks=RecordChoices("tasks",t=>ThreeModulePolicy.CanCreateDocument(t,ModuleUser(),ModuleRoles()));if(tasks.Items.Count==0){throw new Exception("没有本人可办理且未闭环的关联事项。");}if(!FormFields("1 / 5 · 关联事项详情","负责人、期限和办理进度来自关联事项，不另建任务。",new[]{"关联事项"},new Control[]{tasks})){return;}var linked=Choice(tasks);var templates=RecordChoices("templates",ThreeModulePolicy.Published);if(templates.Items.Count==0){throw new Exception("暂无已发布且启用的模板。既有副本仍可继续办理。");}if(!FormFields("2 / 5 · 选择已发布模板","生成独立副本，模板保持不变。",new[]{"已发布模板"},new Control[]{templates})){return;}var template=Choice(templates);bool another=Records("documents").Any(d=>Api.Str(d,"task")==Id(linked));if(another&&MessageBox.Show(this,"该事项已有资料。是否明确另建一份独立副本？两份各自办理；不覆盖、不删除既有资料。","3 / 5 · 确认另建副本",MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes){return;}if(!another&&MessageBox.Show(this,"确认从所选发布版本生成独立副本？","3 / 5 · 确认副本",MessageBoxButtons.OKCancel,MessageBoxIcon.Asterisk)!=DialogResult.OK){return;}var name=new TextBox{Text=Api.Str(template,"name")+" · "+Api.Str(linked,"title"),MaxLength=160};var versions=Values(Map(template),"versions");await SubmitFields("4 / 5 · 命名与核对资料副本","网页填写与 Word 原件分开保存；不修改模板。\r\n事项："+Api.Str(linked,"title")+"\r\n负责人："+MemberName(Api.Str(linked,"owner"))+"\r\n模板："+Api.Str(template,"name")+" V"+Api.Str(versions[versions.Length-1],"n"),"5 / 5 · 核对并生成草稿",new[]{"资料名称"},new Control[]{name},async()=>{if(MessageBox.Show(this,"资料名称："+name.Text+"\r\n生成独立字段和原件副本，保留来源版本。","5 / 5 · 核对并生成独立草稿",MessageBoxButtons.OKCancel,MessageBoxIcon.Asterisk)!=DialogResult.OK){return;}await SendModuleCommand("document.create",new{task=Id(linked),template=Id(template),name=name.Text,another=another});});}
}
}
