/*
 * Runs one document-handling dialog. The user picks a kind and an action, and the kind's index
 * selects a record collection plus a workflow type prefix. Creation gathers fields and sends a
 * create command. Every other action first picks an existing record, then sends a workflow command
 * or shows its history. A cancelled dialog returns without sending anything, and unsupported
 * kind/action pairs throw.
 */
using System;
using System.Drawing.Imaging;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
namespace Engineering.Employee{
public partial class EmployeeForm:Form{
async Task DocWork(){
RequireProject();
var kind=Options("资料副本","专业资料","施工日志","资料模板");
var action=Options("新建","编辑内容","提交审核 / 发布模板","审核通过或退回","上传附件","发起修订","查看历史版本");
if(!FormFields("资料办理","按主机权限和审核状态办理；模板生成独立副本，历史版本保留。",new[]{"资料类型","操作"},kind,action))return;
// These arrays are parallel to the four kind options, so their order must match; index 2 yields
// "diaries" and "diary".
string[] collections={"documents","library","diaries","templates"},types={"document","library","diary","template"};
string target=collections[kind.SelectedIndex],type=types[kind.SelectedIndex];
// Creating needs no existing record, so this branch returns before PickRecord is reached.
if(action.SelectedIndex==0){
if(type=="document"){
var task=RecordChoices("tasks",null);
// Only templates whose "active" value converts to true are offered.
var template=RecordChoices("templates",o=>Convert.ToBoolean(Api.Obj(o)["active"]));
var name=new TextBox();
var confirm=new CheckBox{Text="已有资料时，确认另建独立副本",AutoSize=true};
if(!FormFields("调用模板创建资料副本","另建副本须明确确认；原模板保持不变。",new[]{"关联事项","已发布模板","资料名称","另建确认"},task,template,name,confirm))return;
await SendWorkflow("document.create",new{task=Id(Choice(task)),template=Id(Choice(template)),name=name.Text,another=confirm.Checked});
}else{
var name=new TextBox();
var domain=Options("土建","矿建","机电","通用");
var purpose=new TextBox();
var date=new DateTimePicker{Format=DateTimePickerFormat.Short};
if(!FormFields("新建资料","专业资料默认进入“其他资料 / 待分类”；可在现有分类流程中进一步整理。",new[]{"名称","专业","模板用途","日期"},name,domain,purpose,date))return;
var fields=EditFields(null);
if(fields==null)return;
// The date is sent only for diaries and the purpose only for templates; library records use name,
// discipline and fields.
if(type=="diary")await SendWorkflow("diary.create",new{date=date.Value.ToString("yyyy-MM-dd"),discipline=domain.Text,fields=fields});
else if(type=="template")await SendWorkflow("template.create",new{name=name.Text,discipline=domain.Text,purpose=purpose.Text,fields=fields});
else await SendWorkflow("library.create",new{name=name.Text,discipline=domain.Text,fields=fields});
}
return;
}
var item=PickRecord(target,"选择资料");
if(item==null)return;
var data=Api.Obj(item);
if(action.SelectedIndex==1){
// Templates keep their editable fields under "draft", while the other kinds keep them at the top
// level.
var fields=type=="template"?Api.Obj(data["draft"])["fields"]:data["fields"];
var next=EditFields(fields);
if(next==null)return;
// The command name is built from the type, so a diary edit sends "diary.save".
await SendWorkflow(type+".save",new{id=Id(item),fields=next});
}else if(action.SelectedIndex==2){
if(type=="document")await SendWorkflow("document.submit",new{id=Id(item)});
else if(type=="template"){var note=Input("发布模板","发布说明（必填）",false);if(note==null)return;await SendWorkflow("template.publish",new{id=Id(item),note=note});}
else throw new Exception("该类资料不使用此审核入口。");
}else if(action.SelectedIndex==3){
if(type!="document")throw new Exception("请选择资料副本进行内部审核。");
var result=Options("退回","通过");
var note=Notes();
if(!FormFields("审核资料副本","不能审核本人提交的版本。",new[]{"结果","意见"},result,note))return;
await SendWorkflow("document.review",new{id=Id(item),pass=result.SelectedIndex==1,note=note.Text});
}else if(action.SelectedIndex==4){
await UploadFile(type,item,false);
}else if(action.SelectedIndex==5){
if(type!="document")throw new Exception("只有归档资料副本使用此修订入口。");
var reason=Input("修订资料","修订原因",false);
if(reason==null)return;
await SendWorkflow("document.revise",new{id=Id(item),note=reason});
}else{
string lines="";
// Version lines come before history lines; if both are absent or empty, the placeholder message is
// shown instead.
if(data.ContainsKey("versions"))foreach(var v in Api.Arr(data["versions"]))lines+="版本 "+Api.Str(v,"n")+" · "+Api.Str(v,"at")+"\r\n";
if(data.ContainsKey("history"))foreach(var h in Api.Arr(data["history"]))lines+=Api.Str(h,"at")+" · "+Api.Str(h,"action")+" · "+Api.Str(h,"note")+"\r\n";
MessageBox.Show(this,lines=="" ? "暂无历史版本记录。" : lines,"版本与操作历史");
}
}
}}
