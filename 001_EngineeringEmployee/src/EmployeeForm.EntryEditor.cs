/*
 * Shows modal editors that send one command to the project's command endpoint and then reload the
 * project. Edit lays out caller-supplied labels and inputs; RecordEditor edits a name/value grid
 * record for create or save; RecordEditorCascade keeps the group and category lists in step with
 * the chosen domain. On submit, if the request has started and fails with no ApiFailure or with
 * status 500 or above, the outcome is treated as unknown and further submits stay disabled. Form
 * closing goes through an UnsavedCloseGuard built from a state-capture delegate.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Engineering.ClientUi;
namespace Engineering.Employee{public partial class EmployeeForm:Form{async Task Edit(string title,string hint,string prefix,string[]labels,Control[]inputs,string action,Func<object>collect,Func<string>review){RequireProject();
// The revision is read once when the dialog opens, so every attempt from this dialog sends that
// same revision.
var pid=Id(project);var user=ModuleUser();var revision=Map(project)["revision"];Func<string>capture=delegate{return CaptureInputState(inputs);};
// Each input is forced to 820 pixels wide and anchored left and right, so callers' size and anchor
// settings are overwritten.
using(var f=new ResponsiveForm{Text=title,Size=new Size(930,820),MinimumSize=new Size(740,560),StartPosition=FormStartPosition.CenterParent,Font=Font,BackColor=canvas}){var panel=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,AutoScroll=true,Padding=new Padding(20)};panel.Controls.Add(ModuleHint(hint,false));for(int i=0;i<inputs.Length;i++){panel.Controls.Add(new Label{Text=labels[i],AutoSize=true,Margin=new Padding(0,10,0,5)});inputs[i].Anchor=AnchorStyles.Left|AnchorStyles.Right;inputs[i].Width=820;panel.Controls.Add(inputs[i]);}var message=new Label{Height=80,Dock=DockStyle.Top,ForeColor=muted};panel.Controls.Add(message);var bar=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=60,Padding=new Padding(12)};var submit=new Button{Text="核对并确认登记",AutoSize=true,MinimumSize=new Size(145,40),BackColor=blue,ForeColor=Color.White,FlatStyle=FlatStyle.Flat};var cancel=new Button{Text="取消",AutoSize=true,MinimumSize=new Size(90,40)};bar.Controls.Add(submit);bar.Controls.Add(cancel);cancel.Click+=delegate{f.Close();};
// These three flags are shared by the save handler and the closing guard; once uncertain or
// committed is set, later clicks return at once.
bool pending=false,uncertain=false,committed=false;UnsavedCloseGuard dirty=null;EventHandler save=async delegate{if(pending||uncertain||committed)return;pending=true;submit.Enabled=false;bool commandStarted=false;try{var request=collect();
// Cancelling the review returns before commandStarted is set, so the finally block re-enables the
// button and nothing counts as uncertain.
if(MessageBox.Show(f,review(),"提交前核对",MessageBoxButtons.OKCancel,MessageBoxIcon.Asterisk)!=DialogResult.OK)return;
// A new requestId is made for each attempt that passes review.
var envelope=new{revision=revision,action=action,payload=request,requestId=Guid.NewGuid().ToString("N")};commandStarted=true;await api.Call("/api/projects/"+pid+"/command",envelope);committed=true;
// A failed reload only changes the status text; committed stays true and the dialog still closes.
try{await ReloadModuleProject(pid,user);status.Text="主机已确认登记，列表已刷新。";}catch{status.Text="主机已确认登记，但刷新失败；请核对结果，不要重复登记。";}
}catch(Exception e){var failure=e as ApiFailure;uncertain=commandStarted && (failure==null||failure.StatusCode>=500);message.Text=(uncertain? "结果未确认，已禁止重复提交；本机内容保留，请核对主机记录。":"未提交或未保存，本机内容已保留：")+e.Message;message.ForeColor=uncertain?Color.DarkOrange:Color.DarkRed;}finally{pending=false;if(!submit.IsDisposed)submit.Enabled=!uncertain && !committed;}
// Closing is refused while a request is pending, or when the guard will not allow it given the
// uncertain and committed flags.
if(committed && !f.IsDisposed)f.Close();};submit.Click+=save;dirty=new UnsavedCloseGuard(capture,delegate{return ClientDialogs.Unsaved(f,uncertain,false);},delegate{submit.PerformClick();});f.FormClosing+=delegate(object fs,FormClosingEventArgs fe){if(pending||!dirty.MayClose(pending,uncertain,committed))fe.Cancel=true;};f.Controls.Add(panel);f.Controls.Add(bar);f.ShowDialog(this);
// The inputs are taken out of the panel before the using block disposes the form, so disposal does
// not reach the caller's controls.
foreach(Control input in inputs)panel.Controls.Remove(input);}await Task.FromResult(0);}
/// <summary>
/// Holds one record editor's controls, its flags and the project context; its methods are wired as
/// event handlers.
/// </summary>
private sealed class RecordEditor{public string prefix;public bool creating;public ResponsiveForm form;public TextBox name;public ComboBox discipline;public TextBox purpose;public ComboBox createDomain;public ComboBox createGroup;public ComboBox createCategory;public DataGridView grid;public Label message;public Button save;public bool pending;public bool uncertain;public bool committed;public string pid;public string user;public object revision;public UnsavedCloseGuard dirty;public EmployeeForm owner;public string collection;public object record;
/// <summary>
/// Rebuilds the category list from the library tree for the chosen domain and group; if the group
/// is not found the list stays empty and nothing is selected.
/// </summary>
public void FillCategories(){createCategory.Items.Clear();Dictionary<string,object>groups=Map(owner.LibraryTree()[createDomain.Text]);if(groups.ContainsKey(createGroup.Text)){foreach(object category in Api.Arr(groups[createGroup.Text]))createCategory.Items.Add(Scalar(category));}if(createCategory.Items.Count>0)createCategory.SelectedIndex=0;}
public void CloseForm(object s,EventArgs e){form.Close();}
/// <summary>
/// Rows with both cells empty are skipped. A row with a value but a blank key fails, as does a key
/// over 80 characters, a duplicate key or a value over 20000 characters.
/// </summary>
public async void SaveClicked(object s,EventArgs e){if(pending||uncertain||committed)return;pending=true;save.Enabled=false;bool commandStarted=false;try{grid.EndEdit();var fields=new Dictionary<string,object>();foreach(DataGridViewRow row in grid.Rows){if(row.IsNewRow)continue;string key=Scalar(row.Cells[0].Value).Trim();string value=Scalar(row.Cells[1].Value);if(key==""&&value=="")continue;if(key==""||key.Length>80||fields.ContainsKey(key)||value.Length>20000)throw new Exception("字段名称为空、重复、过长或内容超过 20000 字。未提交。");fields.Add(key,value);}
// Create sends name and discipline, plus purpose for templates or domain, group and category for
// library; save sends only the record id.
if(fields.Count>30)throw new Exception("最多 30 个字段。未提交。");var request=new Dictionary<string,object>{{"fields",fields}};if(creating){if(string.IsNullOrWhiteSpace(name.Text))throw new Exception("请填写名称。未提交。");request["name"]=name.Text;request["discipline"]=discipline.Text;if(collection=="templates")request["purpose"]=purpose.Text;if(collection=="library"){request["domain"]=createDomain.Text;request["group"]=createGroup.Text;request["category"]=createCategory.Text;}}else request["id"]=owner.Id(record);
// With prefix "doc", a new record sends the action "doc.create" and an existing one sends
// "doc.save".
var envelope=new{revision=revision,action=prefix+(creating?".create":".save"),payload=request,requestId=Guid.NewGuid().ToString("N")};commandStarted=true;await owner.api.Call("/api/projects/"+pid+"/command",envelope);committed=true;
try{await owner.ReloadModuleProject(pid,user);owner.status.Text="主机已确认保存，列表已刷新。";}catch{owner.status.Text="主机已确认保存，但刷新失败；请核对结果，不要重复创建或提交。";}
}catch(Exception error){var failure=error as ApiFailure;uncertain=commandStarted && (failure==null||failure.StatusCode>=500);message.Text=(uncertain?"结果未确认，禁止重复提交；请刷新核对。":"保存失败，内容已保留：")+error.Message;message.ForeColor=uncertain?Color.DarkOrange:Color.DarkRed;}finally{pending=false;if(!save.IsDisposed)save.Enabled=!uncertain && !committed;}
if(committed && !form.IsDisposed)form.Close();}
/// <summary>
/// Serializes every non-new row, blank rows included, with all header fields into one JSON string,
/// so any edit gives a different string.
/// </summary>
public string CaptureState(){grid.EndEdit();var values=new List<object>();foreach(DataGridViewRow row in grid.Rows){if(!row.IsNewRow)values.Add(new string[]{Scalar(row.Cells[0].Value),Scalar(row.Cells[1].Value)});}return Api.Json.Serialize(new{name=name.Text,discipline=discipline.Text,purpose=purpose.Text,domain=createDomain.Text,group=createGroup.Text,category=createCategory.Text,values=values});}
public UnsavedChoice AskUnsaved(){return ClientDialogs.Unsaved(form,uncertain,false);}
public void SaveFromPrompt(){save.PerformClick();}
public void GuardClosing(object s,FormClosingEventArgs e){if(pending||!dirty.MayClose(pending,uncertain,committed))e.Cancel=true;}}
private sealed class RecordEditorCascade{public RecordEditor editor;public Action categories;public Action groups;
/// <summary>
/// Selecting the first group and then calling categories keeps the category list matched to the
/// shown group.
/// </summary>
public void FillGroups(){editor.createGroup.Items.Clear();foreach(string group in Map(editor.owner.LibraryTree()[editor.createDomain.Text]).Keys)editor.createGroup.Items.Add(group);if(editor.createGroup.Items.Count>0)editor.createGroup.SelectedIndex=0;categories();}
public void DomainChanged(object s1,EventArgs e1){groups();}
public void GroupChanged(object s1,EventArgs e1){categories();}}}}
