/*
 * Runs modal action dialogs for the employee form and sends their results to the host as guarded
 * project commands. ActionBox wraps a submit delegate in a UiSubmission and disables the inputs
 * while it runs. It then reports pending, unknown or acknowledged outcomes inside the dialog.
 * During a submit, the transaction sits in activeSubmission, so SendGuardedProjectCommand can pass
 * its request id to editorCommandLedger. After the ledger dispatch returns, the project or module
 * is reloaded, and a reload failure only changes the status text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Engineering.ClientUi;
namespace Engineering.Employee {
    public partial class EmployeeForm : Form {
        async Task SendGuardedProjectCommand(string action, object payload, bool module, object expectedRevision) {
            RequireProject();
            var pid=Id(project);
            var actorId=signedInUser==null?"":Id(signedInUser);
            // When the caller gives no expected revision, the project's current "revision" value
            // is used.
            var revision=expectedRevision??(Map(project)["revision"]);
            // A dialog's own request id is reused, so a retry from the same dialog repeats it.
            await editorCommandLedger.Dispatch(actorId,pid,revision,action,payload,
                async p=> await CallForEditor("/api/projects/"+Uri.EscapeDataString(pid)+"/command",p),activeSubmission==null?null:activeSubmission.RequestId);
            // Reload errors are caught here because the command has already been dispatched;
            // rethrowing would make the dialog treat a saved change as failed, so the status warns
            // against resubmitting instead.
            try { if(module) await ReloadModuleProject(pid,actorId); else await LoadProject(); status.Text="主机已确认保存，业务列表已刷新。"; }
            catch { status.Text="主机已确认保存，但刷新失败；请核对正式记录，不要重复提交。"; }
        }
        /// <summary>
        /// An action dialog; one that saves at once has only its message and buttons, so it is short.
        /// </summary>
        ResponsiveForm CreateDialog(string title,bool saveNow){return new ResponsiveForm{Text=title,ClientSize=new Size(760,saveNow?200:560),StartPosition=FormStartPosition.CenterParent,Font=Font,BackColor=canvas,Icon=Icon};}
        /// <summary>
        /// The input snapshot taken at the start is compared at close time to decide whether
        /// unsaved edits exist. The confirmation prompt is optional.
        /// </summary>
        void ActionBox(string actionText,Control[] fields,Func<Task> submit,string confirmation=null) {
            string original=CaptureInputState(fields);UiSubmission transaction=new UiSubmission();
            var form=CreateDialog(actionText,saveNow:false);
            var message=new Label{Left=16,Top=form.ClientSize.Height-44,Width=form.ClientSize.Width-376,Height=36,Anchor=AnchorStyles.Left|AnchorStyles.Right|AnchorStyles.Bottom};
            message.Text="各项填写后再点击确认提交";
            var save=new Button{Text="确认提交",Left=form.ClientSize.Width-176,Top=form.ClientSize.Height-44,Width=160,Anchor=AnchorStyles.Right|AnchorStyles.Bottom};
            var cancel=new Button{Text="取消",Left=form.ClientSize.Width-344,Top=form.ClientSize.Height-44,Width=160,Anchor=AnchorStyles.Right|AnchorStyles.Bottom};
            cancel.Click+=(s,e)=>form.Close();
            // Ignores clicks once a transaction is pending, unknown or acknowledged. Each field's
            // enabled state is recorded so the finally block restores it exactly.
            save.Click+=async(s,e)=>{if(transaction.Pending||transaction.Unknown||transaction.Acknowledged)return;save.Enabled=false;var wasEnabled=new List<bool>();foreach(var f in fields){wasEnabled.Add(f.Enabled);f.Enabled=false;}
                // Declining the confirmation returns before activeSubmission is set, but the
                // finally block still re-enables the inputs.
                try{if(confirmation!=null&&MessageBox.Show(form,confirmation,"提交前核对",MessageBoxButtons.OKCancel,MessageBoxIcon.Question)!=DialogResult.OK)return;activeSubmission=transaction;await transaction.Execute(submit);}
                finally{activeSubmission=null;for(int index=0;index<fields.Length;index++) if(!fields[index].IsDisposed)fields[index].Enabled=wasEnabled[index];if(!save.IsDisposed)save.Enabled=!transaction.Unknown&&!transaction.Acknowledged;}
                // The text depends on the outcome: unknown keeps the input and forbids resending,
                // acknowledged means it will not be sent again, and anything else means nothing
                // was saved.
                if(transaction.LastError!=null){message.ForeColor=transaction.Unknown?Color.DarkOrange:Color.DarkRed;message.Text=(transaction.Unknown?"结果未确认；本机填写保留，可放弃本机填写并关闭；跨重启的待核对登记仍保留，禁止重复提交。请核对主机记录。\r\n":(transaction.Acknowledged?"主机已确认操作，但后续处理未完成；本机结果保留，本次不会再发送。\r\n":"未保存，填写内容已保留。\r\n"))+transaction.LastError.Message;return;}
                if(transaction.Acknowledged&&!form.IsDisposed)form.Close();};
            // A pending submit always blocks closing. An unknown result closes only if the user
            // explicitly chooses Discard.
            form.FormClosing+=(s,e)=>{if(transaction.Pending){e.Cancel=true;message.Text="正在等待本次操作结果，请勿关闭或重复提交。";return;}if(transaction.Unknown){var choice=ClientDialogs.Unsaved(form,true,false);if(choice!=UnsavedChoice.Discard){e.Cancel=true;message.Text="本次结果尚未确认，未再次发送。普通刷新不能解除待核对登记。";}return;}if(transaction.Acknowledged)return;
                 bool changed=CaptureInputState(fields)!=original;if(!changed)return;
                 var closeChoice=EditorCloseChoice(form,actionText);
                 // Closing is cancelled and the click is posted with BeginInvoke, so the submit
                 // starts after this FormClosing handler has returned.
                 if(closeChoice==UnsavedChoice.Save){e.Cancel=true;form.BeginInvoke((Action)(()=>save.PerformClick()));return;}
                 bool close=transaction.MayClose(closeChoice,changed);if(!close)e.Cancel=true;
                 };
            form.Controls.Add(message);form.Controls.Add(cancel);
            // ShowDialog blocks until the form closes, and FormClosing has the final say on that.
            form.AcceptButton=save;form.Controls.Add(save);form.ShowDialog();
        }
        async void ShowCreateTask()=>await Run(NewTask);
        async void ShowReview()=>await Run(Review);
        async void ShowRoute()=>await Run(Route);
        async void ShowTransfer()=>await Run(Transfer);
        async void DoSubmitClient()=>await Run(SubmitClient);
        async void ShowInbox()=>await Run(ClientFeedback);
        /// <summary>
        /// Uses the project's current revision and reloads the whole project rather than a module.
        /// </summary>
        async Task SendWorkflow(string action,object payload)=>await SendGuardedProjectCommand(action,payload,false,null);
        async Task NewTask() {
            RequireProject(); TextBox title=new TextBox(),desc=Notes(); ComboBox kind=Options("工作任务","整改事项","资料事项"),discipline=Options("土建","矿建","机电","通用"),owner=Members(new[]{"executor","manager"}); var route=Options("内部复检后选择甲方复核路径","内部复检后提交甲方验收","纯内部工作任务闭环");
            // The due date defaults to seven days from today and is sent as yyyy-MM-dd.
            var due=new DateTimePicker{Format=DateTimePickerFormat.Custom,CustomFormat="yyyy-MM-dd",Value=DateTime.Today.AddDays(7)};
            await SubmitFields("创建事项","整改与资料事项最终必须甲方验收；内部闭环仅适用于纯内部工作任务。","确认创建事项",
              new[]{"事项名称","处理要求","类型","专业","负责人","截止日期","确认流程"},new Control[]{title,desc,kind,discipline,owner,due,route},
              async()=>{ if(kind.SelectedIndex!=0&&route.SelectedIndex==2) throw new Exception("整改和资料事项不能采用内部闭环。");
                // Route indexes map to "review", "acceptance" and "internal". The check above
                // rejects index 2 unless the kind is the first option.
                await SendWorkflow("task.create",new {title=title.Text,description=desc.Text,kind=kind.Text,discipline=discipline.Text,owner=Person(owner),due=due.Value.ToString("yyyy-MM-dd"),confirmation=new[]{"review","acceptance","internal"}[route.SelectedIndex]}); });
        }
    }
}
