// Test harness: starts the stand-in server (stubs/EngineeringServer) on a free loopback port with its
// own state file, and drives the client's own form on the test thread, answering its dialogs.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Engineering.Employee;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public sealed class Host : IDisposable {
 public readonly string Origin, Folder;
 Process process;
 public Host(){
  Folder=Path.Combine(Path.GetTempPath(),"engineering-host-"+Guid.NewGuid().ToString("N"));Directory.CreateDirectory(Folder);
  var listener=new TcpListener(IPAddress.Loopback,0);listener.Start();int port=((IPEndPoint)listener.LocalEndpoint).Port;listener.Stop();
  Origin="http://127.0.0.1:"+port;
  var dll=Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"..","..","..","..","stubs","EngineeringServer","bin","Debug","net10.0","EngineeringServer.dll"));
  Start(new ProcessStartInfo("dotnet","\""+dll+"\" --state \""+Path.Combine(Folder,"state.json")+"\" --urls "+Origin){UseShellExecute=false,RedirectStandardOutput=true,RedirectStandardError=true});
 }
 /// <summary>
 /// Starts the server and waits for its "Listening" line, printed once the port accepts connections.
 /// </summary>
 void Start(ProcessStartInfo start){
  process=Process.Start(start);process.ErrorDataReceived+=(s,e)=>{};process.BeginErrorReadLine();
  for(var until=DateTime.UtcNow.AddSeconds(30);;){var line=process.StandardOutput.ReadLine();if(line==null)throw new Exception("stand-in server ended");if(line.StartsWith("Listening"))break;if(DateTime.UtcNow>until)throw new TimeoutException("stand-in server");}
  var running=process;new Thread(()=>{while(running.StandardOutput.ReadLine()!=null){}}){IsBackground=true}.Start();
 }
 /// <summary>
 /// Stops the server, changes its stored state (records of areas a test does not drive, roles, flags)
 /// and starts it again on the same port, with its arguments changed when given.
 /// </summary>
 public void Restart(Action<Dictionary<string,object>> change,Func<string,string> arguments=null){
  process.Kill();process.WaitForExit();
  var file=Path.Combine(Folder,"state.json");var state=(Dictionary<string,object>)Api.Json.DeserializeObject(File.ReadAllText(file));change(state);File.WriteAllText(file,Api.Json.Serialize(state));
  var start=process.StartInfo;if(arguments!=null)start.Arguments=arguments(start.Arguments);Start(start);
 }
 /// <summary>
 /// A call of a host session made off this thread: once a window exists here, its context would wait for this very thread.
 /// </summary>
 public static object Call(Api api,string path,object body=null){try{return Task.Run(()=>api.Call(path,body)).Result;}catch(AggregateException e){throw e.GetBaseException();}}
 /// <summary>
 /// A signed-in API session of the account, as the client holds one.
 /// </summary>
 public Api SignIn(string username,string password){
  var api=(Api)Activator.CreateInstance(typeof(Api),BindingFlags.NonPublic|BindingFlags.Instance,null,new object[]{Origin},null);
  var result=Call(api,"/api/login",new{username,password});api.Csrf=Api.Str(result,"csrf");api.BusinessIdentity=username;
  api.PendingStoragePath=Path.Combine(Folder,"pending-"+username+".dpapi");return api;
 }
 /// <summary>
 /// One project command of the session at the project's current revision, under a new request id.
 /// </summary>
 public static object Send(Api api,string project,string action,object payload){
  var revision=Api.Obj(Call(api,"/api/projects/"+project))["revision"];
  return Call(api,"/api/projects/"+project+"/command",new{revision,action,payload,requestId=Guid.NewGuid().ToString("N")});
 }
 public void Dispose(){try{process.Kill();process.WaitForExit(5000);}catch{}try{Directory.Delete(Folder,true);}catch{}}
}

/// <summary>
/// The client's main window in local mode against a Host. Dialogs the code opens are answered by the
/// handlers queued with When, matched by title; a dialog nobody answers fails the wait.
/// </summary>
public sealed class Client : IDisposable {
 public readonly EmployeeForm Form;
 readonly List<KeyValuePair<string,Action<Form>>> handlers=new List<KeyValuePair<string,Action<Form>>>();
 readonly HashSet<Form> answered=new HashSet<Form>();
 readonly System.Windows.Forms.Timer timer=new System.Windows.Forms.Timer{Interval=50};
 public readonly List<string> Shown=new List<string>();
 public Client(Host host){
  // Mono's WinForms context posts every continuation to one control, made on the first thread that
  // created a control; tests run on changing threads, so it is made again on this one.
  // Mono's file dialog opens on the desktop folder, and where that folder does not exist (a fresh
  // machine) it first shows a message box that would wait for a click.
  Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
  var control=new Control();control.CreateControl();typeof(WindowsFormsSynchronizationContext).GetField("invoke_control",BindingFlags.NonPublic|BindingFlags.Static)?.SetValue(null,control);
  Form=EmployeeForm.ForLocalHost(host.Origin);
  Get<Api>("api").PendingStoragePath=Path.Combine(host.Folder,"pending-client-"+Guid.NewGuid().ToString("N")+".dpapi");
  timer.Tick+=delegate{foreach(var open in Application.OpenForms.Cast<Form>().ToArray()){if(open==Form||!open.Visible||answered.Contains(open))continue;
    var handler=handlers.FirstOrDefault(h=>open.Text.StartsWith(h.Key));if(handler.Value==null)continue;answered.Add(open);handlers.Remove(handler);Shown.Add(open.Text);handler.Value(open);}};
  timer.Start();
 }
 /// <summary>
 /// Shows the window, whose start asks for the local sign-in, and answers it with the account.
 /// </summary>
 public Client SignIn(string username,string password){
  When("工程协同 · 业务登录",f=>{Type(f,0,username);Type(f,1,password);Click(f,"登录业务");});
  Form.Show();Until(()=>Get<object>("signedInUser")!=null&&!Get<bool>("busy")&&Get<object>("project")!=null);return this;
 }
 public void When(string title,Action<Form> answer){handlers.Add(new KeyValuePair<string,Action<Form>>(title,answer));}
 public T Get<T>(string field){return (T)typeof(EmployeeForm).GetField(field,BindingFlags.NonPublic|BindingFlags.Instance).GetValue(Form);}
 /// <summary>
 /// Calls one of the form's own members and pumps messages until its task ends; its error is thrown.
 /// </summary>
 public object Call(string method,params object[] args){
  var member=typeof(EmployeeForm).GetMethods(BindingFlags.NonPublic|BindingFlags.Instance|BindingFlags.Static).First(m=>m.Name==method&&m.GetParameters().Length==args.Length);
  object result;try{result=member.Invoke(member.IsStatic?null:Form,args);}catch(TargetInvocationException e){throw e.InnerException;}
  var task=result as Task;if(task==null)return result;
  Until(()=>task.IsCompleted);if(task.IsFaulted)throw task.Exception.InnerException;
  var value=task.GetType().GetProperty("Result");return value==null?null:value.GetValue(task);
 }
 /// <summary>
 /// Pumps the window's messages until the condition holds; 30 s without it fails.
 /// </summary>
 public void Until(Func<bool> done){
  for(var until=DateTime.UtcNow.AddSeconds(30);!done();){Application.DoEvents();Thread.Sleep(10);if(DateTime.UtcNow>until)throw new TimeoutException("waiting; open: "+string.Join(" | ",Application.OpenForms.Cast<Form>().Select(f=>f.Text)));}
 }
 public static IEnumerable<T> All<T>(Control root) where T:Control{foreach(Control c in root.Controls){if(c is T)yield return (T)c;foreach(var inner in All<T>(c))yield return inner;}}
 public static void Type(Form form,int index,string text){All<TextBox>(form).Where(t=>!t.ReadOnly).ElementAt(index).Text=text;}
 public static void Choose(Form form,int index,int item){All<ComboBox>(form).ElementAt(index).SelectedIndex=item;}
 public static void Click(Form form,string text){All<Button>(form).First(b=>b.Text==text).PerformClick();}
 public void Dispose(){timer.Stop();timer.Dispose();foreach(var f in Application.OpenForms.Cast<Form>().Where(f=>f!=Form).ToArray())f.Dispose();Form.Dispose();}
}
