/*
 * Decides how the client window and its editing windows may close. CloseFlow acts on a
 * CloseChoice: it hides the window, ignores the request, or awaits an exit check before closing.
 * UnsavedCloseGuard decides whether an editor may close, given its content and the state of any
 * save. ClientDialogs builds the modal dialogs that return CloseChoice and UnsavedChoice values,
 * and UiText reduces an exception to a message for display. RequestPending and ExitConfirmed are
 * the shared state that stops a second close request from running during the exit check or after
 * exit is confirmed.
 */
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Engineering.Employee;

namespace Engineering.ClientUi {
// 关闭菜单状态机，避免重复选择或等待期间误关闭。
sealed class CloseFlow{
 /// <summary>
 /// The owner supplies these callbacks: blocked can veto any request, hide and close act on the
 /// window, and exit is the awaited check whose true result allows closing.
 /// </summary>
 readonly Func<bool> blocked;readonly Action hide,close;readonly Func<Task<bool>> exit;
 internal bool RequestPending{get;private set;}
 internal bool ExitConfirmed{get;private set;}
 internal CloseFlow(Func<bool> blocked,Action hide,Action close,Func<Task<bool>> exit){
  this.blocked=blocked;this.hide=hide;this.close=close;this.exit=exit;
 }
 internal async Task Request(CloseChoice choice){
  if(RequestPending || ExitConfirmed || blocked() || choice==CloseChoice.Cancel)return;
  if(choice==CloseChoice.Hide){hide();return;}
  // This is set before the await so that a request arriving while exit() runs is dropped. The
  // finally clears it even if exit() throws, so a later attempt still works.
  RequestPending=true;
  try{
   bool confirmed=await exit();
   if(confirmed){ExitConfirmed=true;close();}
  }finally{RequestPending=false;}
 }
}

// 冻结确认开始时的内容；收集后出现改动也必须重新确认，避免卡住关闭或误丢输入。
sealed class UnsavedCloseGuard {
 readonly Func<string> snapshot;readonly Func<UnsavedChoice> choice;readonly Action save;readonly string original;
 internal UnsavedCloseGuard(Func<string> snapshot,Func<UnsavedChoice> choice,Action save){
  this.snapshot=snapshot;this.choice=choice;this.save=save;original=snapshot();
 }
 /// <summary>
 /// This is a plain string comparison, so typing a change and then restoring the text makes the
 /// guard clean again.
 /// </summary>
 internal bool Dirty{get{return snapshot()!=original;}}
 /// <summary>
 /// A committed result closes at once and a pending save never closes. The user is asked only when
 /// something changed or an outcome is uncertain. Save calls save() but still returns false, so
 /// closing waits for a later call. With an uncertain outcome, Save does nothing and the window
 /// stays open.
 /// </summary>
 internal bool MayClose(bool pending,bool uncertain,bool committed){
  if(committed)return true;
  if(pending)return false;
  if(!Dirty && !uncertain)return true;
  UnsavedChoice selected=choice();
  if(selected==UnsavedChoice.Discard)return true;
  if(selected==UnsavedChoice.Save && !uncertain)save();
  return false;
 }
}

// 提交内容与先前发送的不同，旧提交编号终止，不以新编号重发。
sealed class UnsafeRetryException : Exception {
 internal UnsafeRetryException(string message):base(message){}
}

static class UiText {
 /// <summary>
 /// The message a person can act on: the innermost cause, and a plain note for a cancelled wait.
 /// </summary>
 internal static string Friendly(Exception error){
  while((error is AggregateException || error is System.Reflection.TargetInvocationException) && error.InnerException!=null)error=error.InnerException;
  // A cancelled wait gets a fixed note asking the user to refresh and check, because unconfirmed
  // content may or may not have been applied.
  if(error is OperationCanceledException)return "操作已取消，未确认的内容请刷新后核对。";
  return string.IsNullOrWhiteSpace(error.Message)?"操作未完成。":error.Message;
 }
}

static class ClientDialogs {
 /// <summary>
 /// Closing the dialog without pressing a button returns Cancel, because result starts as Cancel.
 /// With right-to-left flow the first button added sits rightmost.
 /// </summary>
 internal static CloseChoice Close(IWin32Window owner,string title,string exitHint){
  using(var form=New(title)){
   var text=new Label{Text="请选择关闭方式。收起后双击托盘图标可恢复原窗口。\r\n"+exitHint,Dock=DockStyle.Fill,Padding=new Padding(16),AutoSize=false};
   var buttons=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=70,FlowDirection=FlowDirection.RightToLeft,Padding=new Padding(12)};
   var result=CloseChoice.Cancel;
   Add(buttons,"取消",()=>{result=CloseChoice.Cancel;form.Close();});
   Add(buttons,"直接退出",()=>{result=CloseChoice.Exit;form.Close();});
   Add(buttons,"收起到托盘",()=>{result=CloseChoice.Hide;form.Close();});
   form.Controls.Add(text);form.Controls.Add(buttons);form.ShowDialog(owner);return result;
  }
 }
 internal static UnsavedChoice Unsaved(IWin32Window owner,bool uncertain,bool collectedOnly){
  using(var form=New("尚有未保存内容")){
   var result=UnsavedChoice.Cancel;
   var text=new Label{Text=uncertain?"本次保存结果未确认，禁止重复提交。请先核对主机记录。放弃并关闭只丢弃本机编辑，不撤回可能已送达的操作。":
    collectedOnly?"填写内容尚未提交。请返回当前编辑窗口，使用原有的确认提交操作；只有主机确认才算保存成功。":
    "当前修改尚未保存。保存失败或结果未确认时，编辑窗口会保留。",Dock=DockStyle.Fill,Padding=new Padding(16)};
   var buttons=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=70,FlowDirection=FlowDirection.RightToLeft,Padding=new Padding(12)};
   Add(buttons,"取消",()=>{result=UnsavedChoice.Cancel;form.Close();});
   Add(buttons,"放弃并关闭",()=>{result=UnsavedChoice.Discard;form.Close();});
   // No save button is offered when the outcome is uncertain, so only Cancel or Discard can come
   // back.
   if(!uncertain)Add(buttons,collectedOnly?"返回编辑并提交":"保存并关闭",()=>{result=UnsavedChoice.Save;form.Close();});
   form.Controls.Add(text);form.Controls.Add(buttons);form.ShowDialog(owner);return result;
  }
 }
 static Form New(string title){return new ResponsiveForm{Text=title,ClientSize=new Size(560,210),Font=new Font("Microsoft YaHei UI",10F),
  StartPosition=FormStartPosition.CenterParent,FormBorderStyle=FormBorderStyle.FixedDialog,MinimizeBox=false,
  MaximizeBox=false,ShowInTaskbar=false};}
 static void Add(FlowLayoutPanel panel,string text,Action action){
  var button=new Button{Text=text,AutoSize=true,MinimumSize=new Size(100,38)};button.Click+=(s,e)=>action();panel.Controls.Add(button);
 }
}
}
