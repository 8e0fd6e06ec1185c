/*
 * Keeps a per-user, encrypted journal of write requests that were started but not yet confirmed,
 * so the client refuses to resend an operation whose outcome is unknown. Run ties it together.
 * Describe turns a request into a PendingOperation, or null for reads and unguarded paths, and
 * Begin records it under a session mutex before sending. Resolve removes the entry once the host
 * gives a definite answer. An unresolved entry with the same account, host, project and action
 * blocks new ones until ConfirmManualReview clears it. Read validates every entry, and any failure
 * stops registration and therefore sending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace Engineering.Employee {
internal sealed class UiPendingJournal{
 readonly string file;readonly Func<byte[],byte[]> protect,unprotect;
 [System.Runtime.InteropServices.DllImport("kernel32.dll",SetLastError=true,CharSet=System.Runtime.InteropServices.CharSet.Unicode)] static extern uint GetLongPathName(string input,System.Text.StringBuilder output,uint size);
 /// <summary>
 /// Without delegates, sealing uses DPAPI with CurrentUser scope, so the file opens only under the
 /// same Windows user.
 /// </summary>
 internal UiPendingJournal(string target,Func<byte[],byte[]> seal=null,Func<byte[],byte[]> open=null){file=target;protect=seal??(b=>ProtectedData.Protect(b,null,DataProtectionScope.CurrentUser));unprotect=open??(b=>ProtectedData.Unprotect(b,null,DataProtectionScope.CurrentUser));}
 internal static string DefaultPath{get{return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"EngineeringEmployee","operation-state","pending-operations-v1.dpapi");}}
 /// <summary>
 /// The path must exist, because GetLongPathName returns 0 otherwise; a result of 4096 or more
 /// means the buffer was too small. Every ancestor up to the root is checked, and any reparse
 /// point, such as a junction or symlink, is rejected.
 /// </summary>
 static string CanonicalExistingDirectory(string path){var full=Path.GetFullPath(path);var sb=new System.Text.StringBuilder(4096);uint n=GetLongPathName(full,sb,4096);if(n==0||n>=4096)throw new Exception("PATH_UNKNOWN");var result=Path.GetFullPath(sb.ToString()).TrimEnd(Path.DirectorySeparatorChar);for(var node=result;node!=null;node=Path.GetDirectoryName(node)){if((File.GetAttributes(node)&FileAttributes.ReparsePoint)!=0)throw new Exception("REPARSE_PATH");}return result;}
 /// <summary>
 /// Accepts exactly "--pending-state", or "--pending-state-isolation" plus a directory. It prints
 /// VERIFIED and returns 0, or on any exception, including bad arguments, prints UNKNOWN and
 /// returns 2.
 /// </summary>
 internal static int Diagnostic(string[] args){
  try{
   string target=DefaultPath;
   if(args.Length==2&&args[0]=="--pending-state-isolation"){
    var sandbox=CanonicalExistingDirectory(args[1]);var temp=CanonicalExistingDirectory(Path.GetTempPath());
    // The sandbox must sit directly inside the temp directory and carry the fixed name prefix.
    if(!string.Equals(Path.GetDirectoryName(sandbox),temp,StringComparison.OrdinalIgnoreCase)||!Path.GetFileName(sandbox).StartsWith("engineering-priority-windows-",StringComparison.Ordinal))throw new Exception("ISOLATION_BOUNDARY");
    var marker=Api.Obj(Api.Json.DeserializeObject(File.ReadAllText(Path.Combine(sandbox,"ISOLATED.json"))));
    // The marker's root must resolve to this same sandbox, and its kind must match.
    if(!string.Equals(CanonicalExistingDirectory(Api.Str(marker,"root")),sandbox,StringComparison.OrdinalIgnoreCase)||Api.Str(marker,"kind")!="synthetic-client-pending-state-and-loopback-api")throw new Exception("ISOLATION_MARKER");
    target=Path.Combine(sandbox,"diagnostic","pending.dpapi");
   }else if(args.Length!=1||args[0]!="--pending-state"){throw new Exception("DIAGNOSTIC_ARGUMENTS");}
   int count=new UiPendingJournal(target).Read().operations.Count;
   Console.WriteLine(Api.Json.Serialize(new{status="VERIFIED",code=count==0?"NO_PENDING_OPERATIONS":"PENDING_OPERATIONS_REQUIRE_REVIEW",pending=count,scope="CurrentUser",GUI=false,network=false,modified=false}));return 0;
  }catch{
   Console.WriteLine(Api.Json.Serialize(new{status="UNKNOWN",code="PENDING_STATE_UNAVAILABLE_OR_INVALID",scope="CurrentUser",GUI=false,network=false,modified=false}));return 2;
  }
 }
 static string Hash(string text){return Api.Hash(Encoding.UTF8.GetBytes(text));}
 /// <summary>
 /// The host key is a hash of the certificate fingerprint, or of the origin when there is none, or
 /// the empty string when no profile exists.
 /// </summary>
 static string Host(Api api){return api.Profile==null?"":Hash(api.Profile.certificateSha256??api.Profile.origin??"");}
 /// <summary>
 /// Keys are sorted ordinally, so {"b":1,"a":[2]} and {"a":[2],"b":1} give the same text and the
 /// same digest.
 /// </summary>
 internal static string Canonical(object value){
  if(value==null)return "null";
  var d=value as Dictionary<string,object>;if(d!=null)return "{"+string.Join(",",d.OrderBy(p=>p.Key,System.StringComparer.Ordinal).Select(p=>Api.Json.Serialize(p.Key)+":"+Canonical(p.Value)))+"}";
  var a=value as object[];if(a!=null)return "["+string.Join(",",a.Select(Canonical))+"]";
  return Api.Json.Serialize(value);
 }
 internal static PendingOperation Describe(Api api,string path,string method,byte[] body){
  if(method=="GET"||!path.StartsWith("/api/"))return null;
  // Only the digest below is persisted before send; plaintext is never written
  // into the local journal. requestId/revision are confirmation metadata, not
  // part of the retry fingerprint.
  bool command=Regex.IsMatch(path,"^/api/projects/[^/]+/(command|files)(\\?|$)");
  bool credential=path=="/api/password"||path=="/api/recovery/reset"||path=="/api/recovery/issue";
  bool admin=path=="/api/admin";
  if(!command&&!credential&&!admin)return null;
  // File uploads are not parsed. Any other body that is not a JSON object stops the request before
  // it is sent.
  Dictionary<string,object> d=null;if(!path.Contains("/files")){try{d=Api.Obj(Api.Json.DeserializeObject(Encoding.UTF8.GetString(body??new byte[0])));}catch{throw new Exception("本次提交格式无法核验，尚未发送。");}}
  // A recovery reset takes the account from the submitted username instead of the signed-in
  // identity.
  var account=api.BusinessIdentity??"";if(path=="/api/recovery/reset")account=Api.Str(d,"username").Trim();
  if(account=="")throw new Exception("无法核验当前业务账号，尚未发送。请重新登录，或在恢复页填写原业务账号。");
  var m=Regex.Match(path,"^/api/projects/([^/]+)/");var project=m.Success?m.Groups[1].Value:"";
  // Example: /api/recovery/issue gives "credential.issue", and an upload gives "file.upload".
  string action=command&&path.Contains("/command")?Api.Str(d,"action"):admin?Api.Str(d,"action"):path.Contains("/files")?"file.upload":"credential."+path.Substring(path.LastIndexOf('/')+1);
  // A generated GUID in "N" form is 32 hex characters, which passes Read's requestId pattern.
  string request=d!=null?Api.Str(d,"requestId"):"";if(request=="")request=Guid.NewGuid().ToString("N");
  // Credential operations hash only account and action, never the body. Uploads hash the path
  // without its query, plus the method.
  string digest;if(credential)digest=Hash(account+"|"+action);else if(d!=null){var c=new Dictionary<string,object>(d);c.Remove("revision");c.Remove("requestId");digest=Hash(Canonical(c));}else digest=Hash(path.Split('?')[0]+"|"+method);
  return new PendingOperation{account=account,host=Host(api),project=project,action=action,requestId=request,digest=digest};
 }
 /// <summary>
 /// The request id and digest are ignored, so any second operation with the same four fields
 /// conflicts.
 /// </summary>
 static bool SameScope(PendingOperation a,PendingOperation b){return a.account==b.account&&a.host==b.host&&a.project==b.project&&a.action==b.action;}
 internal PendingEnvelope Read(){
  try{if(!File.Exists(file))return new PendingEnvelope();var raw=unprotect(File.ReadAllBytes(file));var value=Api.Json.Deserialize<PendingEnvelope>(Encoding.UTF8.GetString(raw));
   // Only format 1 with at most 1000 entries is accepted.
   if(value==null||value.format!=1||value.operations==null||value.operations.Count>1000)throw new Exception("FORMAT");
   // Each entry needs fields of at most 160 characters, a 64-character lowercase hex host and
   // digest, and a 16–120 character requestId. Any failure, including decryption, is replaced by
   // the single message below.
   foreach(var o in value.operations){if(o==null||string.IsNullOrWhiteSpace(o.account)||o.account.Length>160||!Regex.IsMatch(o.host??"","^[a-f0-9]{64}$")||o.project==null||o.project.Length>160||string.IsNullOrWhiteSpace(o.action)||o.action.Length>160||!Regex.IsMatch(o.requestId??"","^[a-zA-Z0-9_-]{16,120}$")||!Regex.IsMatch(o.digest??"","^[a-f0-9]{64}$"))throw new Exception("ENTRY");}return value;
  }catch{throw new Exception("本机待核对登记无法解密或校验。已禁止写入及重提，读取仍可用。请保留该文件并联系管理员；不能以删文件或刷新解除限制。");}
 }
 void Write(PendingEnvelope value){
  // A newly created directory does not inherit permissions; only the current user and SYSTEM get
  // access. Where the platform has no account SID (Mono) it is a plain folder in the user's profile.
  var parent=Path.GetDirectoryName(file);if(!Directory.Exists(parent)){var acl=new DirectorySecurity();acl.SetAccessRuleProtection(true,false);SecurityIdentifier user;try{user=WindowsIdentity.GetCurrent().User;}catch(NotImplementedException){Directory.CreateDirectory(parent);user=null;}if(user!=null){acl.SetOwner(user);acl.AddAccessRule(new FileSystemAccessRule(user,FileSystemRights.FullControl,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));acl.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid,null),FileSystemRights.FullControl,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));Directory.CreateDirectory(parent,acl);}}
  // The encrypted bytes go to a uniquely named file and are flushed to disk. That file then
  // replaces or becomes the journal as a whole.
  var raw=protect(Encoding.UTF8.GetBytes(Api.Json.Serialize(value)));var temp=file+"."+Guid.NewGuid().ToString("N")+".pending";using(var f=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){f.Write(raw,0,raw.Length);f.Flush(true);}if(File.Exists(file))File.Replace(temp,file,null);else File.Move(temp,file);
 }
 void Exclusive(Action action){
  string name="Local\\EngineeringEmployeePending-"+Engineering.ClientUi.ClientInstance.UserKey();
  // WaitOne(0) does not wait, so a concurrent registration fails at once. An abandoned mutex
  // counts as acquired.
  using(var mutex=new Mutex(false,name)){bool owned=false;try{try{owned=mutex.WaitOne(0);}catch(AbandonedMutexException){owned=true;}if(!owned)throw new Exception("另一项本机提交正在登记，请等待完成；本次尚未发送。");action();}finally{if(owned)mutex.ReleaseMutex();}}
 }
 /// <summary>
 /// Read and write happen inside the mutex, so two registrations cannot both pass the duplicate
 /// check.
 /// </summary>
 internal void Begin(PendingOperation operation){Exclusive(delegate(){var value=Read();if(value.operations.Any(p=>SameScope(p,operation)))throw new UiOutcomeUnknown();value.operations.Add(operation);try{Write(value);}catch{throw new Exception("待核对登记无法安全保存，操作尚未发送。请检查本机用户权限和空间后重新检测，不能绕过登记。");}});}
 /// <summary>
 /// Only entries matching both the request id and the scope are removed.
 /// </summary>
 internal void Resolve(PendingOperation operation){Exclusive(delegate(){var value=Read();value.operations.RemoveAll(p=>p.requestId==operation.requestId&&SameScope(p,operation));Write(value);});}
 internal List<PendingOperation> ForHost(Api api){return Read().operations.Where(p=>p.host==Host(api)).ToList();}
 /// <summary>
 /// Only the same business account on the same host may clear the entry.
 /// </summary>
 internal void ConfirmManualReview(Api api,PendingOperation operation){if(operation.host!=Host(api)||operation.account!=(api.BusinessIdentity??""))throw new Exception("只能由该操作的原业务账号核对本机登记。请重新登录原账号。");Resolve(operation);}
 internal static async Task<byte[]> Run(Api api,string path,string method,byte[] body,Func<Task<byte[]>> send){
  var operation=Describe(api,path,method,body);if(operation==null)return await send();
  var journal=new UiPendingJournal(api.PendingStoragePath??DefaultPath);journal.Begin(operation);
  byte[] result;try{result=await send();}
  catch(ApiFailure f){if(f.StatusCode<500&&!f.OutcomeUnknown){try{journal.Resolve(operation);}catch{throw new Exception("主机已拒绝本次操作，但本机登记清理失败。未再次发送；请核对后通过待核对操作入口处理。");}}throw;}
  // After a successful send, a failed cleanup is ignored and the response is still returned.
  try{journal.Resolve(operation);}catch{}return result;
 }
}}
