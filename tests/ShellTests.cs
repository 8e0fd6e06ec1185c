/*
 * Exercises the client shell around the employee window: update offers from the host's manifest,
 * version comparison, request deadlines, the journal of writes with unknown outcome and the
 * headless pending-state diagnostic. It also covers exit handling, the single-instance pipe, the
 * private network launcher and load diagnostics. Some tests call library types directly; others
 * run the program at Exe as a separate Mono process and read its exit code and output.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Engineering.ClientUi;
using Engineering.Employee;
using Xunit;

public class ShellTests : IClassFixture<Host> {
 readonly Host host;
 public ShellTests(Host host){this.host=host;}
 static readonly string Exe=typeof(Api).Assembly.Location;

 static string Manifest(string url){using(var web=new System.Net.WebClient()){web.Encoding=System.Text.Encoding.UTF8;return web.DownloadString(url);}}
 /// <summary>
 /// Leaves exactly one zip, named with the given version, in the host's downloads folder, so the
 /// manifest served next lists only that version.
 /// </summary>
 void Package(string version){
  var folder=Path.Combine(host.Folder,"downloads");Directory.CreateDirectory(folder);foreach(var old in Directory.GetFiles(folder))File.Delete(old);
  using(var zip=ZipFile.Open(Path.Combine(folder,"EngineeringEmployee-windows-"+version+".zip"),ZipArchiveMode.Create))using(var w=new StreamWriter(zip.CreateEntry("readme.txt").Open()))w.Write(version);
 }

 [Fact] public void TheHostsManifestOffersOnlyANewerEmployeeVersion(){
  Environment.SetEnvironmentVariable("ENGINEERING_UPDATE_BASE",host.Origin+"/downloads/");
  Assert.Equal(host.Origin+"/downloads/manifest.json",UpdateOffer.ManifestUrl);
  Package("1.3.34");var offer=UpdateOffer.Parse(Manifest(UpdateOffer.ManifestUrl),"1.3.33");
  Assert.Equal("1.3.34",offer.Version);Assert.Equal(host.Origin+"/downloads/EngineeringEmployee-windows-1.3.34.zip",offer.DownloadUrl);
  // The same version and an older one both give no offer; only a version newer than the running
  // one is returned.
  Package("1.3.33");Assert.Null(UpdateOffer.Parse(Manifest(UpdateOffer.ManifestUrl),"1.3.33"));
  Package("1.2.40");Assert.Null(UpdateOffer.Parse(Manifest(UpdateOffer.ManifestUrl),"1.3.33"));
 }

 [Fact] public void VersionsCompareByNumberNotText(){
  Assert.True(UpdateOffer.Compare("1.10.0","1.9.9")>0);
  // Leading zeros are refused with FormatException rather than read as numbers.
  Assert.Throws<FormatException>(()=>UpdateOffer.Compare("1.03.0","1.3.0"));
 }

 [Fact] public void ARequestWhoseWorkIgnoresItsTokenEndsAsTimedOutAtTheBudget(){
  // The work never completes and ignores its token. Run must still finish near the 100 ms budget,
  // checked with a 5 s margin, and report TimedOut.
  var run=RequestDeadline.Run<int>((token,deadline)=>new TaskCompletionSource<int>().Task,100,CancellationToken.None,null);
  Assert.True(run.Wait(5000));Assert.True(run.Result.TimedOut);
 }

 [Fact] public void AWriteWhoseOutcomeIsUnknownStaysPendingUntilItsAccountReleasesIt(){
  var api=host.SignIn("zhang","Employee-Pass-1");
  // Starting and stopping a listener on port 0 yields a loopback port with nothing listening, so
  // the write cannot reach a host.
  var closedPort=new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback,0);closedPort.Start();int port=((System.Net.IPEndPoint)closedPort.LocalEndpoint).Port;closedPort.Stop();
  var stopped=(Api)Activator.CreateInstance(typeof(Api),BindingFlags.NonPublic|BindingFlags.Instance,null,new object[]{"http://127.0.0.1:"+port},null);
  // The identity, CSRF token and pending storage path are copied from the live session, so the
  // unknown write is journaled in the same store.
  stopped.BusinessIdentity="zhang";stopped.Csrf=api.Csrf;stopped.PendingStoragePath=api.PendingStoragePath;
  Assert.ThrowsAny<Exception>(()=>Task.Run(()=>stopped.Call("/api/password",new{old="Employee-Pass-1",password="Employee-Pass-1x"})).GetAwaiter().GetResult());
  var journal=new UiPendingJournal(api.PendingStoragePath);
  // The failed password change must be held as one pending entry with the action
  // credential.password.
  var pending=journal.ForHost(stopped).Single();Assert.Equal("credential.password",pending.action);
  // The same write is refused while it is pending, and nothing is sent.
  Assert.Throws<UiOutcomeUnknown>(()=>Task.Run(()=>stopped.Call("/api/password",new{old="x",password="y"})).GetAwaiter().GetResult());
  // Another host's session cannot release it; its own account on the same host can.
  Assert.ThrowsAny<Exception>(()=>journal.ConfirmManualReview(api,pending));
  // Release by the account on the same host empties that host's entries.
  journal.ConfirmManualReview(stopped,pending);
  Assert.Empty(journal.ForHost(stopped));
 }

 [Fact] public void ThePendingStateDiagnosticReadsWithoutAWindow(){
  var start=new ProcessStartInfo("mono","\""+Exe+"\" --pending-state"){UseShellExecute=false,RedirectStandardOutput=true};
  // DISPLAY is removed so the diagnostic must run without a window. With nothing pending it exits
  // 0 and reports VERIFIED with pending 0; an extra argument gives exit 2 and UNKNOWN.
  start.EnvironmentVariables["XDG_DATA_HOME"]=host.Folder;start.EnvironmentVariables.Remove("DISPLAY");
  using(var p=Process.Start(start)){var output=p.StandardOutput.ReadToEnd();p.WaitForExit();
   Assert.Equal(0,p.ExitCode);Assert.Contains("\"status\":\"VERIFIED\"",output);Assert.Contains("\"pending\":0",output);}
  start.Arguments="\""+Exe+"\" --pending-state extra";
  using(var p=Process.Start(start)){var output=p.StandardOutput.ReadToEnd();p.WaitForExit();Assert.Equal(2,p.ExitCode);Assert.Contains("UNKNOWN",output);}
 }

 [Fact] public void ExitSignsOutOnTheHostAndClearsTheWindowOnItsOwnThread(){
  using(var client=new Client(host).SignIn("li","Employee-Pass-2")){
   var session=client.Get<Api>("api");
   client.When("退出业务账号",f=>Client.Click(f,"No"));
   // ConfirmExit returns true, clears the signed-in user and ends the host session, so the old
   // session gets 401.
   Assert.True((bool)client.Call("ConfirmExit"));
   Assert.Null(client.Get<object>("signedInUser"));
   var failure=Assert.Throws<ApiFailure>(()=>Task.Run(()=>session.Call("/api/me")).GetAwaiter().GetResult());Assert.Equal(401,failure.StatusCode);
  }
 }

 [Fact] public void ExitClearsLocalStateOnTheCallersThreadAfterTheRemoteWait(){
  // Creating the handle and installing a WindowsFormsSynchronizationContext makes this thread act
  // as a UI thread. Work posted back to it runs only while DoEvents pumps in the loop below.
  var form=new Form();var handle=form.Handle;var context=new WindowsFormsSynchronizationContext();SynchronizationContext.SetSynchronizationContext(context);
  try{
   int ui=Thread.CurrentThread.ManagedThreadId,cleared=-1;
   var run=ApplicationExitLifecycle.Run(true,false,t=>Task.Run(async()=>{await Task.Delay(50);return true;}),()=>{},()=>cleared=Thread.CurrentThread.ManagedThreadId,2000);
   for(var until=DateTime.UtcNow.AddSeconds(10);!run.IsCompleted&&DateTime.UtcNow<until;){Application.DoEvents();Thread.Sleep(5);}
   // The clear step must run on the original thread after the 50 ms remote wait, inside the 2000
   // ms limit.
   Assert.True(run.Result.MayClose);Assert.Equal(ui,cleared);
  }finally{SynchronizationContext.SetSynchronizationContext(null);form.Dispose();}
 }

 [Fact] public void ASecondStartBringsTheFirstWindowForwardAndEnds(){
   // The first instance owns the pipe. A second process started with the host origin must show the
   // hidden form and exit with 0.
   using(var first=new ClientInstance("EngineeringEmployee"))using(var form=new Form{Text="first"}){
    Assert.True(first.Owned);
    using(var tray=new ClientTray(form,"测试",first.PipeName,()=>false,()=>Task.FromResult(true),s=>{},"")){
     form.Show();form.Visible=false;
     var start=new ProcessStartInfo("mono","\""+Exe+"\" "+host.Origin){UseShellExecute=false};
     using(var second=Process.Start(start)){
      for(var until=DateTime.UtcNow.AddSeconds(20);!second.HasExited&&DateTime.UtcNow<until;){Application.DoEvents();Thread.Sleep(5);}
      Assert.True(second.HasExited);Assert.Equal(0,second.ExitCode);Assert.True(form.Visible);
     }
    }
   }
 }

 [Fact] public void PrivateNetworkSettingsWithoutItsProgramSaysSo(){
  // host.Folder does not hold the settings program, so Open fails with TARGET_UNAVAILABLE.
  var failure=Assert.Throws<PrivateNetworkLaunchFailure>(()=>PrivateNetworkLauncher.Open(host.Folder));
  Assert.Equal("TARGET_UNAVAILABLE",failure.Code);
 }

 [Fact] public void AnArmedLoadCheckMeasuresTheNextOperationUntilThePaint(){
  using(var client=new Client(host).SignIn("zhang","Employee-Pass-1")){
   // Once armed, the next operation, LoadProjects run through Run, is measured until the paint.
   // Until waits for the summary before the report is read.
   Assert.True(LoadDiagnostics.Arm());
   client.Call("Run",(Func<Task>)(()=>(Task)typeof(EmployeeForm).GetMethod("LoadProjects",BindingFlags.NonPublic|BindingFlags.Instance).Invoke(client.Form,null)));
   client.Until(()=>LoadDiagnostics.Summary().StartsWith("最近一次"));
   Assert.Contains("\"readSampleComplete\":true",LoadDiagnostics.Report());
  }
 }
}
