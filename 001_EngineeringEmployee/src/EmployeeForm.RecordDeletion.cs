/*
 * Lets the user delete project records, restore deleted ones, and clear locally logged pending
 * operations after checking them by hand. Each deletion or restore path captures a
 * DeletionBoundary (connection, profile origin and certificate, CSRF token, account, project and
 * revision) before showing any prompt. SameDeletionBoundary re-checks it after every await and
 * again inside the submit delegate, so a change of session or project revision aborts without
 * sending. Buttons, grid columns and selection buttons all lead to ConfirmRecordDeletion. It sends
 * "record.delete" through SendGuardedProjectCommand with the revision captured in the boundary.
 */
using System;using System.Collections.Generic;using System.Threading.Tasks;using System.Windows.Forms;
namespace Engineering.Employee{
public partial class EmployeeForm{
	/// <summary>
	/// The selected Row's Data must be a PendingOperation, and the signed-in username must equal
	/// its account. The result of the projects call is discarded; if the call throws, the catch
	/// shows the message and nothing local is cleared.
	/// </summary>
	private async void RecoverPendingReviews(ListBox list,Form owner){
		try{
			var current=list.SelectedItem as Row;
			if(current==null)throw new Exception("请先选择登记。");
			var pending=(PendingOperation)current.Data;
			if(pendingReview.form.signedInUser==null||Api.Str(pendingReview.form.signedInUser,"username")!=pending.account)throw new Exception("请先使用原业务账号登录后核对。");
			await pendingReview.form.api.Call("/api/projects",null);
			// Cancel leaves everything untouched. On OK the journal is confirmed first, then the
			// ledger entry is resolved, then the row is removed, so a throw from the journal
			// leaves the ledger and the list as they were.
			if(MessageBox.Show(owner,"你是否已经在原业务页面核对正式结果及历史？\r\n解除只处理本机登记，不撤销服务器操作、不自动重发；未能核实时请取消。","必须本人核对",MessageBoxButtons.OKCancel,MessageBoxIcon.Exclamation)!=DialogResult.OK)return;
			pendingReview.journal.ConfirmManualReview(pendingReview.form.api,pending);
			pendingReview.form.editorCommandLedger.ResolveReview(pending.project,pending.action);
			list.Items.Remove(current);
		}catch(Exception error){MessageBox.Show(owner,error.Message,"未解除");}
	}
	private async Task RestoreDeletedRecord(){
		RequireProject();if(signedInUser==null)throw new Exception("请先登录业务账号。");
		var boundary=CaptureDeletionBoundary();
		var id=Id(project);
		// The boundary is taken before this await and checked right after it, because the user may
		// switch account or project while the request is in flight.
		var payload=Api.Obj(await api.Call("/api/projects/"+id+"/deleted-records",null));
		if(!SameDeletionBoundary(boundary))throw new Exception("原会话、账号、服务、项目或版本已变化，请在当前项目重新打开恢复列表。");
		// This revision comes from the fetched list and is sent with the restore at the end, not
		// the boundary's revision.
		var listRevision=DeletedRecordSnapshot.Revision(payload,id);
		var labels=new Dictionary<string,string>{{"task","事项"},{"diary","施工日志"},{"template","模板"},{"document","资料"},{"acceptance","验收记录"},{"library","资料与现场影像"},{"person","人员档案"},{"material","物资"}};
		var choices=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Dock=DockStyle.Top,DropDownWidth=720};
		foreach(var raw in Api.Arr(payload["records"])){
			// One unknown kind rejects the whole list instead of skipping that record.
			var kind=Api.Str(raw,"kind");string label;if(!labels.TryGetValue(kind,out label))throw new Exception("恢复列表包含当前版本不支持的记录类型，请更新后再操作。");
			choices.Items.Add(new Row{Data=raw,Label=label+" · "+Api.Str(raw,"name")+" · "+ReadableDate(Api.Str(raw,"deletedAt"))});
		}
		if(choices.Items.Count==0){MessageBox.Show(this,"当前项目没有你可以恢复的已删除记录。","恢复已删除记录",MessageBoxButtons.OK,MessageBoxIcon.Information);return;}
		// Preselects the last entry; with three records the index is 2.
		choices.SelectedIndex=choices.Items.Count-1;
		if(!FormFields("恢复已删除记录","项目："+Api.Str(project,"name")+"\n仅列出本账号目前有恢复权限的记录。原件与历史仍保留，恢复时后台会再次核对权限。",new[]{"选择要恢复的记录"},new Control[]{choices}))return;
		if(!SameDeletionBoundary(boundary))throw new Exception("原会话或项目版本已变化，请重新读取恢复列表。");
		var selected=((Row)choices.SelectedItem).Data;
		var restoreKind=Api.Str(selected,"kind");var deletionId=Api.Str(selected,"deletionId");var note=Notes();
		// The checks inside the delegate run at submit time, after the user has filled in the
		// reason, so they catch changes made while the dialog was open.
		await SubmitFields("恢复记录","记录："+Api.Str(selected,"name")+"\n删除时间："+ReadableDate(Api.Str(selected,"deletedAt"))+"\n删除人："+Api.Str(selected,"actorName")+"\n删除原因："+Api.Str(selected,"reason"),"确认恢复选中记录",new[]{"恢复原因（必填）"},new Control[]{note},async delegate{
			if(!SameDeletionBoundary(boundary))throw new Exception("原会话、账号、服务、项目或版本已变化，本次未发送。请回到原账号和项目重新打开列表。");
			if(string.IsNullOrWhiteSpace(note.Text))throw new Exception("请填写恢复原因。");
			await SendGuardedProjectCommand("record.restore",new{kind=restoreKind,deletionId=deletionId,note=note.Text},false,listRevision);
		},null);
	}
	/// <summary>
	/// The boundary and permission are checked again here because the caller captured them earlier,
	/// when the button or column was built.
	/// </summary>
	private async Task ConfirmRecordDeletion(string collection,object record,Form parent,DeletionBoundary boundary){
		if(!SameDeletionBoundary(boundary)||!MayDeleteRecord(collection,record))throw new Exception("原会话、项目版本或当前权限已变化，请重新读取原记录，本次未发送。");
		var kind=DeletionKinds[collection];var recordId=Id(record);var projectName=Api.Str(project,"name");
		// The display name falls back in this order: name, then title, then for diaries the
		// discipline followed by "施工日志 " and the date, and finally the record id. A diary with
		// only discipline "土建" becomes "土建施工日志 " plus its date.
		var name=Api.Str(record,"name");if(name=="")name=Api.Str(record,"title");
		if(name==""&&kind=="diary")name=Api.Str(record,"discipline")+"施工日志 "+Api.Str(record,"date");
		if(name=="")name=recordId;
		var confirm=new TextBox();var note=Notes();
		var accepted=await SubmitFields("删除记录","项目："+projectName+"\n记录："+name+"\n将移出列表、统计和导出；原件、历史和删除审计保留。审批或引用约束仍由主机检查。","确认删除这条记录",new[]{"输入完整记录名称","删除原因"},new Control[]{confirm,note},async delegate{
			if(!SameDeletionBoundary(boundary)||!MayDeleteRecord(collection,record))throw new Exception("原会话、项目版本或写入权限已变化，本次未发送。");
			// Ordinal string comparison: the typed text must match the name exactly, including
			// spaces.
			if(confirm.Text!=name)throw new Exception("确认名称与当前记录不符，尚未提交。");
			if(string.IsNullOrWhiteSpace(note.Text))throw new Exception("请填写删除原因。");
			await SendGuardedProjectCommand("record.delete",new{kind=kind,id=recordId,confirm=confirm.Text,note=note.Text},false,boundary.Revision);
		},null);
		// The parent is closed only after an accepted submit, and only if it is a separate live
		// form. Callers that pass this or null keep their window.
		if(accepted&&parent!=null&&!parent.IsDisposed&&parent!=this)parent.Close();
	}
	/// <summary>
	/// The boundary and the frozen copy are taken when the button is wired, not when it is clicked.
	/// A click after the project changes therefore fails the boundary check.
	/// </summary>
	private void AddRecordDeletionButton(Button button,string collection,object record,Form parent){
		var boundary=CaptureDeletionBoundary();
		var frozen=FreezeDeletionRecord(record);
		button.Click+=async delegate(object s,EventArgs e){
			// Disabled while the prompt is open so a second click cannot start another deletion.
			// It is re-enabled only if the button still exists.
			button.Enabled=false;
			try{await ConfirmRecordDeletion(collection,frozen,parent,boundary);}
			catch(Exception error){MessageBox.Show(parent??this,error.Message,"删除未完成",MessageBoxButtons.OK,MessageBoxIcon.Warning);}
			finally{if(!button.IsDisposed)button.Enabled=true;}
		};
	}
	/// <summary>
	/// Without a resolver, the row's Tag supplies the record when the cell is clicked.
	/// </summary>
	private void AddRecordDeletionColumn(DataGridView grid,string collection,Func<DataGridViewRow,object> record,bool pending){AddRecordDeletionColumn(grid,collection,record,null,pending);}
	private void AddRecordDeletionColumn(DataGridView grid,string collection,Func<DataGridViewRow,object> record,Func<DataGridViewRow,object> resolve,bool pending){
		var boundary=CaptureDeletionBoundary();
		var column=new DataGridViewButtonColumn{HeaderText="操作",Width=126,UseColumnTextForButtonValue=false,DefaultCellStyle={Alignment=DataGridViewContentAlignment.MiddleCenter}};
		grid.Columns.Add(column);
		// Pending grids and accounts without deleteAny get a dash in every row and no click
		// handler. Holders of deleteOwn alone therefore cannot delete from a grid.
		if(pending||!can("deleteAny")){
			grid.CellFormatting+=delegate(object s,DataGridViewCellFormattingEventArgs e){if(e.RowIndex>=0&&e.ColumnIndex==column.Index){e.Value="—";e.FormattingApplied=true;}};
			return;
		}
		// Each row's label is evaluated on every repaint from record(row). The click handler does
		// not read the label; clicks on dash cells reach ConfirmRecordDeletion and fail its
		// permission check.
		grid.CellFormatting+=delegate(object s,DataGridViewCellFormattingEventArgs e){if(e.RowIndex>=0&&e.ColumnIndex==column.Index){e.Value=MayDeleteRecord(collection,record(grid.Rows[e.RowIndex]))?"删除记录":"—";e.FormattingApplied=true;}};
		grid.CellContentClick+=async delegate(object s,DataGridViewCellEventArgs e){
			if(e.RowIndex<0||e.ColumnIndex!=column.Index)return;
			// A disabled "…" button is docked to fill the grid while the dialog runs and is
			// removed and disposed in finally.
			var button=new Button{Text="…",Enabled=false,Dock=DockStyle.Fill};grid.Controls.Add(button);
			// The record is resolved and frozen at click time. The null parent means no form is
			// closed afterwards.
			try{var current=FreezeDeletionRecord(resolve==null?grid.Rows[e.RowIndex].Tag:resolve(grid.Rows[e.RowIndex]));await ConfirmRecordDeletion(collection,current,null,boundary);}
			catch(Exception error){MessageBox.Show(this,error.Message,"删除未完成",MessageBoxButtons.OK,MessageBoxIcon.Warning);}
			finally{grid.Controls.Remove(button);button.Dispose();}
		};
	}
	private void AddSelectedRecordDeletion(Button button,string collection,Func<object> selected){
		var boundary=CaptureDeletionBoundary();
		button.Click+=async delegate(object s,EventArgs e){
			button.Enabled=false;
			try{
				// The boundary is checked before selected() runs. The selection is then read at
				// click time, so it reflects what is highlighted when the user clicks.
				if(!SameDeletionBoundary(boundary))throw new Exception("原项目或会话已变化，请重新打开列表。");
				var current=selected();
				if(current==null)throw new Exception("请先选择一条记录。");
				await ConfirmRecordDeletion(collection,FreezeDeletionRecord(current),this,boundary);
			}catch(Exception error){MessageBox.Show(this,error.Message,"删除未完成",MessageBoxButtons.OK,MessageBoxIcon.Warning);}
			finally{if(!button.IsDisposed)button.Enabled=true;}
		};
	}
}
}
namespace Engineering.Employee{
public partial class EmployeeForm{
	/// <summary>
	/// Collections whose records may be deleted, with the kind the host names them by.
	/// </summary>
	static readonly Dictionary<string,string> DeletionKinds=new Dictionary<string,string>{{"tasks","task"},{"diaries","diary"},{"templates","template"},{"documents","document"},{"acceptances","acceptance"},{"library","library"},{"people","person"},{"materials","material"}};
	/// <summary>
	/// A permission flag the host grants on the loaded project; a missing flag is false.
	/// </summary>
	bool can(string permission){object flags,value;return project!=null&&Map(project).TryGetValue("can",out flags)&&Map(flags).TryGetValue(permission,out value)&&value is bool&&(bool)value;}
	/// <summary>
	/// Only in a writable project: any record with deleteAny, one's own with deleteOwn.
	/// </summary>
	bool MayDeleteRecord(string collection,object record){return record!=null&&project!=null&&DeletionKinds.ContainsKey(collection)&&!ModuleReadOnly()&&(can("deleteAny")||AccountResponsible(record)&&can("deleteOwn"));}
	/// <summary>
	/// The connection, account, project and its revision at the moment the user chose to delete.
	/// </summary>
	DeletionBoundary CaptureDeletionBoundary(){return new DeletionBoundary(api,api.Profile==null?null:api.Profile.origin,api.Profile==null?null:api.Profile.certificateSha256,api.Csrf,signedInUser==null?null:Id(signedInUser),project==null?null:Id(project),project==null?null:Map(project)["revision"]);}
	/// <summary>
	/// Returns false whenever no project or no user is loaded, before the boundary is consulted.
	/// </summary>
	bool SameDeletionBoundary(DeletionBoundary boundary){return project!=null&&signedInUser!=null&&boundary.Matches(api,api.Profile==null?null:api.Profile.origin,api.Profile==null?null:api.Profile.certificateSha256,api.Csrf,Id(signedInUser),Id(project),Map(project)["revision"]);}
	/// <summary>
	/// A deep copy, so later list refreshes cannot change the record the user confirms.
	/// </summary>
	static object FreezeDeletionRecord(object record){return Api.Json.DeserializeObject(Api.Json.Serialize(record));}
}
}
