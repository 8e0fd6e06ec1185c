/*
 * Checks the setup program's verification of package files against pinned members, each pinned by
 * path, byte length and SHA-256. Setup's private static methods are reached by reflection through
 * Call, which rethrows the inner exception so tests see the setup's own InvalidOperationException
 * and its message code. Each test works in a fresh temporary folder, created in the constructor
 * and deleted recursively in Dispose.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using Engineering.EmployeeSetup;
using Xunit;

public class SetupTests : IDisposable {
 static readonly Type Setup=typeof(Member).Assembly.GetType("Engineering.EmployeeSetup.Setup");
 readonly string dir=Path.Combine(Path.GetTempPath(),"setup-test-"+Guid.NewGuid().ToString("N"));
 public SetupTests(){Directory.CreateDirectory(dir);}
 public void Dispose(){Directory.Delete(dir,true);}
 /// <summary>
 /// Produces lowercase hex without dashes, the form of hash that CheckMembers accepts in the tests
 /// below.
 /// </summary>
 static string Sha(byte[] b){using(var h=SHA256.Create())return BitConverter.ToString(h.ComputeHash(b)).Replace("-","").ToLowerInvariant();}
 static object Call(string name,params object[] args){
  try{return Setup.GetMethod(name,BindingFlags.NonPublic|BindingFlags.Static).Invoke(null,args);}
  catch(TargetInvocationException e){throw e.InnerException;}
 }
 /// <summary>
 /// Writes two files of known content and returns members pinning each one's path, length and hash.
 /// </summary>
 Member[] Package(string folder){
  Directory.CreateDirectory(folder);
  return new[]{"EngineeringEmployee.exe","employee-connection.json"}.Select(n=>{var b=System.Text.Encoding.UTF8.GetBytes("content of "+n);File.WriteAllBytes(Path.Combine(folder,n),b);return new Member{path=n,bytes=b.Length,sha256=Sha(b)};}).ToArray();
 }
 static string Refusal(Action a){return Assert.ThrowsAny<InvalidOperationException>(a).Message;}

 [Fact] public void CheckMembersAcceptsMatchingFilesAndRefusesEveryDifference(){
  var members=Package(dir);
  // Assert.Same shows that, when every file matches, CheckMembers returns the very array it was
  // given.
  Assert.Same(members,Call("CheckMembers",dir,members,false));
  var exe=Path.Combine(dir,"EngineeringEmployee.exe");var original=File.ReadAllBytes(exe);
  // Flipping one bit keeps the length, so only the hash can catch it. An appended byte then
  // changes the length, and a deleted file gets the same code.
  var changed=(byte[])original.Clone();changed[0]^=1;File.WriteAllBytes(exe,changed);
  Assert.Equal("FILE_CHANGED: EngineeringEmployee.exe",Refusal(()=>Call("CheckMembers",dir,members,false)));
  File.WriteAllBytes(exe,original.Concat(new byte[]{1}).ToArray());
  Assert.Equal("FILE_CHANGED: EngineeringEmployee.exe",Refusal(()=>Call("CheckMembers",dir,members,false)));
  File.Delete(exe);
  Assert.Equal("FILE_CHANGED: EngineeringEmployee.exe",Refusal(()=>Call("CheckMembers",dir,members,false)));
  // With the file restored, renaming a member's path gives MEMBER_SCOPE, which is distinct from a
  // content change.
  File.WriteAllBytes(exe,original);members[1].path="other.json";
  Assert.Equal("MEMBER_SCOPE",Refusal(()=>Call("CheckMembers",dir,members,false)));
 }

 [Fact] public void CheckInstalledRefusesAChangedFileAndAnInvalidVersion(){
  // Root is set to the test folder before the receipt in its current folder is checked.
  Setup.GetField("Root",BindingFlags.NonPublic|BindingFlags.Static).SetValue(null,dir);
  var current=Path.Combine(dir,"current");var members=Package(current);
  var receipt=Path.Combine(current,"installed.json");
  File.WriteAllText(receipt,new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(new Installed{version="1.3.33",files=members}));
  Assert.Equal("1.3.33",((Installed)Call("CheckInstalled",current)).version);
  File.AppendAllText(Path.Combine(current,"employee-connection.json"),"x");
  Assert.Equal("FILE_CHANGED: employee-connection.json",Refusal(()=>Call("CheckInstalled",current)));
  // The receipt with the three-part version passed; the same receipt with a four-part version is
  // refused as INSTALL_RECEIPT.
  File.WriteAllText(receipt,new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(new Installed{version="1.3.33.7",files=members}));
  Assert.Equal("INSTALL_RECEIPT",Refusal(()=>Call("CheckInstalled",current)));
 }

 [Theory,InlineData("--check"),InlineData("--quiet")]
 public void PackageDifferingFromThePinsEndsAtTheCheckAndLeavesNothing(string argument){
  // The setup runs as a separate Mono process, with HOME and XDG_DATA_HOME inside the test folder.
  // Against these files it exits 1 with the refusal on standard error, and the install root stays
  // absent or empty.
  var package=Path.Combine(dir,"package");Package(package);
  File.Copy(Setup.Assembly.Location,Path.Combine(package,"EngineeringEmployeeSetup.exe"));
  var data=Path.Combine(dir,"data");Directory.CreateDirectory(data);
  var start=new ProcessStartInfo("mono","\""+Path.Combine(package,"EngineeringEmployeeSetup.exe")+"\" "+argument){UseShellExecute=false,RedirectStandardError=true,RedirectStandardOutput=true};
  start.EnvironmentVariables["XDG_DATA_HOME"]=data;start.EnvironmentVariables["HOME"]=dir;
  using(var p=Process.Start(start)){var error=p.StandardError.ReadToEnd();p.WaitForExit();
   Assert.Equal(1,p.ExitCode);Assert.Equal("FILE_CHANGED: EngineeringEmployee.exe",error.Trim());}
  var root=Path.Combine(data,"Programs","EngineeringCollaborationEmployee");
  Assert.False(Directory.Exists(root)&&Directory.EnumerateFileSystemEntries(root).Any(),"install root must stay empty");
 }
}
