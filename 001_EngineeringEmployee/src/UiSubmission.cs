/*
 * Keeps an editing action from being sent twice. UiSubmission wraps one attempt: Execute runs an
 * action that calls Send at most once while Pending. It then classifies any failure as refused,
 * unknown or already saved, based on whether the request left and on the ApiFailure details.
 * UiCommandLedger records each command by user, project, action and payload before sending. A
 * command whose outcome is still open, or one already confirmed against the same revision, throws
 * instead of being sent.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Engineering.Employee {
sealed class UiOutcomeUnknown : Exception {
 internal UiOutcomeUnknown():base("先前操作结果未确认，未再次发送。请核对主机记录；刷新页面本身不证明该操作成功。"){}
}
sealed class UiKnownSaved : Exception {
 internal UiKnownSaved():base("主机已确认相同旧视图的操作，本次没有重复发送。请刷新后核对正式记录。"){}
}

// 本次编辑操作最多发送一次。
sealed class UiSubmission {
 internal bool Pending{get;private set;}
 internal bool Sent{get;private set;}
 internal bool Acknowledged{get;private set;}
 internal bool Unknown{get;private set;}
 internal Exception LastError{get;private set;}
 /// <summary>
 /// One request id serves every attempt of this submission, so a retry repeats it.
 /// </summary>
 internal readonly string RequestId=Guid.NewGuid().ToString("N");
 /// <summary>
 /// Set once an attempt was sent and definitely refused: a retry must resend the same content.
 /// </summary>
 internal bool RetryNeeded{get;private set;}
 bool retired;
 /// <summary>
 /// Ends this submission: its request id is never sent again.
 /// </summary>
 internal void Retire(){retired=true;}

 internal async Task Execute(Func<Task> action){
  if(Pending || Unknown || Acknowledged || retired)return;
  // Sent is reset for each attempt, so Send may run again after a definite refusal.
  Pending=true;Sent=false;LastError=null;
  try{await action();}
  catch(UiOutcomeUnknown exception){Unknown=true;LastError=exception;}
  catch(UiKnownSaved exception){Acknowledged=true;LastError=exception;}
  catch(Exception exception){
   var failure=exception as ApiFailure;
   // Example: an ApiFailure with status 409 after sending is a refusal and sets RetryNeeded. A 503
   // or a non-ApiFailure exception after sending makes the outcome unknown. A failure before Send
   // changes neither flag.
   Unknown=!Acknowledged && Sent && (failure==null || failure.OutcomeUnknown || failure.StatusCode>=500);
   RetryNeeded=RetryNeeded || (Sent && !Unknown && !Acknowledged);
   LastError=exception;
  }
  finally{Pending=false;}
 }

 internal async Task<object> Send(Func<Task<object>> send, Func<object,bool> confirmed=null){
  if(!Pending || Sent || Unknown || Acknowledged)throw new InvalidOperationException("本编辑操作不允许重复发送。");
  // This is marked before awaiting, so a failure during the request counts as possibly delivered.
  Sent=true;
  object response=await send();
  // A response that the caller's check rejects is treated as unknown rather than saved.
  if(confirmed!=null && !confirmed(response))throw new UiOutcomeUnknown();
  Acknowledged=true;
  return response;
 }

 internal bool MayClose(Engineering.ClientUi.UnsavedChoice choice,bool dirty){
  if(Pending)return false;
  if(Unknown)return choice==Engineering.ClientUi.UnsavedChoice.Discard;
  if(Acknowledged)return true;
  return !dirty || choice==Engineering.ClientUi.UnsavedChoice.Discard;
 }
}

// 结果未确认的命令保持登记，相同命令不会再次发送。
sealed class UiCommandLedger {
 readonly Dictionary<string,object> uncertain=new Dictionary<string,object>();
 readonly HashSet<string> confirmedViews=new HashSet<string>();

 internal void ResolveReview(string project,string action){
  // Keys are copied first because entries are removed while iterating. Matching ignores user and
  // payload.
  foreach(var key in new List<string>(uncertain.Keys)){
   var payload=Api.Obj(Api.Json.DeserializeObject(key));
   if(Api.Str(payload,"project")==project && Api.Str(payload,"action")==action)uncertain.Remove(key);
  }
 }
 internal async Task<object> Dispatch(string user,string project,object revision,string action,object payload,
  Func<object,Task<object>> send,string requestId=null){
  // The key identifies the command itself. The view adds the revision, so after a success the same
  // command against another revision may still be sent.
  string key=Api.Json.Serialize(new {user,project,action,payload});string view=Api.Json.Serialize(new {key,revision});
  if(uncertain.ContainsKey(key))throw new UiOutcomeUnknown();
  if(confirmedViews.Contains(view))throw new UiKnownSaved();
  var command=new {revision,action,payload,requestId=requestId??Guid.NewGuid().ToString("N")};
  uncertain.Add(key,command);
  try{
   object response=await send(command);
   uncertain.Remove(key);confirmedViews.Add(view);
   return response;
  }catch(ApiFailure failure){
   // Only a definite refusal (status below 500, outcome known) frees the key. Server errors and
   // non-ApiFailure exceptions leave it recorded as uncertain.
   if(failure.StatusCode<500 && !failure.OutcomeUnknown)uncertain.Remove(key);
   throw;
  }
 }
}
}
