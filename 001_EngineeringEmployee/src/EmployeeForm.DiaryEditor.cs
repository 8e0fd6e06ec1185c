/*
 * Builds the construction-diary editor dialog and the call that submits a diary for client review.
 * DiaryForm lays out one section per DiaryGroups entry, with text boxes for plain fields and grids
 * for the three table fields. Stored fields that no section lists are kept as raw text boxes. On
 * save it merges edits over the stored fields and refuses to send if the session, project or
 * revision changed since opening. It sends one command, tracking pending, uncertain and committed
 * flags so an unconfirmed save cannot be resent.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Engineering.ClientUi;
namespace Engineering.Employee {
 public partial class EmployeeForm:Form{
  /// <summary>
  /// The six sections of a diary: the title first, then the field names. 基本信息 holds plain text
  /// fields only; 施工事项, 机械投入 and 人员班组 are tables.
  /// </summary>
  static readonly string[][] DiaryGroups={
   new[]{"基本信息","天气","气温","施工部位","当日记录人","表头出勤人数","正文现场人数"},
   new[]{"施工情况","施工内容","施工事项"},
   new[]{"资源投入","人员班组","机械投入"},
   new[]{"现场情况","质量情况","材料进场"},
   new[]{"安全风险","危险源","安全隐患"},
   new[]{"防范措施","安全措施","文明施工"}};
  /// <summary>
  /// Offers members holding the client_review or client_accept role as the handler and requires a
  /// note, then sends a client.submit workflow naming this diary as the source.
  /// </summary>
  async Task SubmitDiary(object diary){
   var handler=Members(new string[]{"client_review","client_accept"});
   var note=Notes();
   await SubmitFields("提交施工日志甲方固定版本","固定提交的正文和原件与当前内容分开；甲方确认不代表最终验收。","确认提交日志固定版本",new string[]{"甲方办理人","提交说明（必填）"},new Control[]{handler,note},()=>SendWorkflow("client.submit",new{source=Id(diary),type="diary",handler=Person(handler),viewers=new string[0],note=note.Text}),null);
  }
  /// <summary>
  /// True once the host confirmed the save.
  /// </summary>
  async Task<bool> DiaryForm(object existing){
   // Throws before building any UI, so the caller sees the refusal and no dialog opens.
   if(!DiaryCanEdit(existing))throw new Exception("不能修改他人记录。");
   // Copies the stored fields into a new dictionary, so edits never touch the existing record; a
   // new diary starts empty.
   var old=existing==null?new Dictionary<string,object>():new Dictionary<string,object>(Map(Map(existing)["fields"]));
   var pid=Id(project);
   var revision=Map(project)["revision"];
   var authorization=DiaryAuthorization.Read(project);
   // The api, CSRF token and signed-in user are captured here and compared at save time to detect
   // a session switch while the dialog was open.
   var editApi=api;
   var editCsrf=api.Csrf;
   var editActor=Id(signedInUser);
   ComboBox scopeChoice=null;
   using(var f=new ResponsiveForm{Text=existing==null?"填写施工日志":"编辑施工日志",Size=new Size(900,760),MinimumSize=new Size(650,560),Font=Font,BackColor=canvas,StartPosition=FormStartPosition.CenterParent,Icon=Icon}){
    var panel=new FlowLayoutPanel{Dock=DockStyle.Fill,AutoScroll=true,FlowDirection=FlowDirection.TopDown,WrapContents=false,Padding=new Padding(16)};
    var date=new DateTimePicker{Format=DateTimePickerFormat.Short,Enabled=existing==null};
    DateTime parsedDate;
    // Date and discipline are fixed once a diary exists, and on save they are only sent for new
    // diaries.
    if(existing!=null&&DateTime.TryParse(Api.Str(existing,"date"),out parsedDate))date.Value=parsedDate;
    var discipline=Options(new[]{"土建","机电","矿建"});
    if(existing!=null){discipline.Text=Api.Str(existing,"discipline");discipline.Enabled=false;}
    panel.Controls.Add(new Label{Text=Api.Str(project,"name")+" · 未填内容如实保留；阶段进度不代表验收",AutoSize=true});
    panel.Controls.Add(date);panel.Controls.Add(discipline);
    // A group is chosen only for new diaries under enabled authorization; a single scope is
    // preselected.
    if(existing==null&&authorization.Enabled){panel.Controls.Add(new Label{Text="所属小组",AutoSize=true});scopeChoice=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Width=400};foreach(var scope in authorization.Scopes)scopeChoice.Items.Add(new Row{Data=scope,Label=Api.Str(scope,"name")});if(scopeChoice.Items.Count==1)scopeChoice.SelectedIndex=0;panel.Controls.Add(scopeChoice);}
    var inputs=new Dictionary<string,TextBox>();var added=new HashSet<string>();var grids=new Dictionary<string,DataGridView>();
    foreach(var group in DiaryGroups){
     panel.Controls.Add(new Label{Name="diary-section:"+group[0],Text=group[0],Font=new Font(Font,FontStyle.Bold),AutoSize=true,Margin=new Padding(0,20,0,8)});
     foreach(var field in group.Skip(1)){
      // Records each rendered field, which also lets the later pass find stored fields no section
      // lists.
      if(!added.Add(field))continue;
      panel.Controls.Add(new Label{Text=field,AutoSize=true});
      if(field=="施工事项"||field=="机械投入"||field=="人员班组"){
       // Stored table values are JSON arrays; a parse failure is swallowed and leaves the list
       // empty.
       object[] list=new object[0];try{if(old.ContainsKey(field))list=Api.Arr(Api.Json.DeserializeObject(Scalar(old[field])));}catch{}
       // A stored value that is non-empty but yields no rows, such as plain prose, is shown in a
       // raw text box instead of a grid, so it is saved back unchanged rather than lost.
       if(old.ContainsKey(field)&&list.Length==0&&!string.IsNullOrEmpty(Scalar(old[field]))){var raw=new TextBox{Width=800,Height=90,Multiline=true,Text=Scalar(old[field]),MaxLength=20000};inputs[field]=raw;panel.Controls.Add(raw);continue;}
       string[] defaults=field=="施工事项"?new[]{"位置","作业内容","工序","对应阶段","阶段进度"}:field=="机械投入"?new[]{"名称","规格","数量"}:new[]{"人员或班组","人数","作业分工"};
       // Stored rows can add columns: a 机械投入 row with key 备注 gives 名称, 规格, 数量, 备注.
       var cols=defaults.Concat(list.SelectMany(x=>Map(x).Keys)).Distinct().ToArray();
       // Columns go in before the sizing mode: Mono sizes each added column over the new-row
       // placeholder, which still lacks that cell.
       var grid=new DataGridView{Width=800,Height=200,AllowUserToAddRows=true};
       foreach(var c in cols)grid.Columns.Add(c,c);
       grid.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.AllCells;
       // Cells for keys a row lacks are filled with empty strings.
       foreach(var row in list)grid.Rows.Add(cols.Select(k=>Map(row).ContainsKey(k)?Scalar(Map(row)[k]):"").ToArray());
       grids[field]=grid;panel.Controls.Add(grid);continue;
      }
      // 施工内容 and every field in 现场情况, 安全风险 and 防范措施 get a 90-pixel multiline box; others a single
      // 35-pixel line.
      var t=new TextBox{Width=800,Height=field=="施工内容"||group[0]=="安全风险"||group[0]=="防范措施"||group[0]=="现场情况"?90:35,Multiline=field=="施工内容"||group[0]=="安全风险"||group[0]=="防范措施"||group[0]=="现场情况",Text=old.ContainsKey(field)?Scalar(old[field]):"",MaxLength=20000};
      inputs[field]=t;panel.Controls.Add(t);
     }
    }
    foreach(var e in old)if(!added.Contains(e.Key)){panel.Controls.Add(new Label{Text="保留原字段："+e.Key,AutoSize=true});var t=new TextBox{Width=800,Height=90,Multiline=true,Text=Scalar(e.Value),MaxLength=20000};inputs[e.Key]=t;panel.Controls.Add(t);}
    var message=new Label{Name="diary-save-message",Width=800,Height=70};panel.Controls.Add(message);
    var buttons=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=54};var save=new Button{Text="保存日志",AutoSize=true};var cancel=new Button{Text="取消",AutoSize=true};buttons.Controls.Add(save);buttons.Controls.Add(cancel);
    // pending blocks re-entry during the call, uncertain marks a sent request with unknown
    // outcome, committed marks a confirmed save.
    bool pending=false,uncertain=false,committed=false;
    cancel.Click+=(s,e)=>f.Close();
    save.Click+=async(s,e)=>{
     if(pending||uncertain||committed)return;
     bool sent=false;pending=true;save.Enabled=false;
     try{
      var body=new Dictionary<string,object>(old);
      // A blank box is sent only if the field existed before, so clearing a stored field writes ""
      // while untouched new fields stay absent.
      foreach(var input in inputs){if(input.Value.Text!=""||old.ContainsKey(input.Key))body[input.Key]=input.Value.Text;}
      foreach(var grid in grids){
       grid.Value.EndEdit();var list=new List<Dictionary<string,string>>();
       // Rows whose cells are all blank or whitespace are dropped.
       foreach(DataGridViewRow row in grid.Value.Rows){if(row.IsNewRow)continue;var item=new Dictionary<string,string>();foreach(DataGridViewColumn c in grid.Value.Columns)item[c.Name]=Scalar(row.Cells[c.Index].Value);if(item.Values.Any(v=>!string.IsNullOrWhiteSpace(v)))list.Add(item);}
       // A table emptied of all rows becomes "" if it was stored before, and is omitted otherwise.
       if(list.Count>0||old.ContainsKey(grid.Key))body[grid.Key]=list.Count==0?"":Api.Json.Serialize(list);
      }
      // Preserved unknown fields count toward the 30-field limit.
      if(body.Count==0||body.Count>30)throw new Exception("请填写日志，最多30个字段。未保存。");
      // Checked before sending: any change here means the form was built against stale state.
      if(!ReferenceEquals(this.api,editApi)||this.api.Csrf!=editCsrf||Id(signedInUser)!=editActor||Id(project)!=pid||!object.Equals(Map(project)["revision"],revision))throw new Exception("原账号、项目、会话或版本已变化，请刷新后重新核对；未发送保存请求。");
      var selected=scopeChoice==null?null:scopeChoice.SelectedItem is Row?Api.Str(((Row)scopeChoice.SelectedItem).Data,"scopeId"):null;
      authorization.ValidateCurrent(project,selected,existing==null);
      var payload=new Dictionary<string,object>{{"fields",body}};
      if(existing==null&&authorization.Enabled)payload["scopeId"]=selected;
      if(existing==null){payload["date"]=date.Value.ToString("yyyy-MM-dd");payload["discipline"]=discipline.Text;}else payload["id"]=Id(existing);
      // Each attempt gets a new requestId.
      var command=new Dictionary<string,object>{{"revision",revision},{"action",existing==null?"diary.create":"diary.save"},{"payload",payload},{"requestId",Guid.NewGuid().ToString("N")}};
      if(authorization.Enabled)command["authorizationVersion"]=authorization.Version;
      // sent is set before the await, so a failure while the call is in flight counts as
      // uncertain, unless it is an ApiFailure with a status below 500.
      sent=true;await this.api.Call("/api/projects/"+pid+"/command",command);
      // committed is set before Close so the closing guard lets the dialog go.
      committed=true;f.Close();
      // A refresh failure does not undo the confirmed save; the status only warns against
      // resubmitting.
      try{await LoadProject();status.Text="主机已确认保存并刷新日志。";}catch{status.Text="主机已确认保存，但刷新失败；请核对记录，勿重复提交。";}
     }catch(Exception ex){uncertain=sent&&!((ex as ApiFailure)!=null&&((ApiFailure)ex).StatusCode<500);message.Text=(uncertain?"保存结果未确认，已禁止重复提交；请刷新核对。":"未保存：")+ex.Message;}
     finally{pending=false;if(!save.IsDisposed)save.Enabled=!uncertain&&!committed;}
    };
    // The guard gets a snapshot of every field, including blank grid rows and the scope index (-1
    // when there is no choice), plus a prompt that is told about uncertainty and a save action.
    var editClose=new Engineering.ClientUi.UnsavedCloseGuard(()=>{var parts=new Dictionary<string,object>();foreach(var e in inputs)parts[e.Key]=e.Value.Text;var tables=new Dictionary<string,object>();foreach(var g in grids){g.Value.EndEdit();var rows=new List<Dictionary<string,string>>();foreach(DataGridViewRow r in g.Value.Rows){if(r.IsNewRow)continue;var row=new Dictionary<string,string>();foreach(DataGridViewColumn c in g.Value.Columns)row[c.Name]=Scalar(r.Cells[c.Index].Value);rows.Add(row);}tables[g.Key]=rows;}return Api.Json.Serialize(new{date=date.Value.ToString("yyyy-MM-dd"),discipline=discipline.Text,scope=scopeChoice==null?-1:scopeChoice.SelectedIndex,values=parts,tables=tables});},()=>Engineering.ClientUi.ClientDialogs.Unsaved(f,uncertain,false),()=>save.PerformClick());
    // Any close, including cancel, is vetoed when the guard refuses.
    f.FormClosing+=(s,e)=>{if(!editClose.MayClose(pending,uncertain,committed))e.Cancel=true;};
    f.Controls.Add(panel);f.Controls.Add(buttons);
    DiaryEditorLayout.Apply(f,panel,buttons);
    f.ShowDialog(this);
    // True only when the host confirmed the save; cancel and failures return false.
    return committed;
   }
  }
 }
}
