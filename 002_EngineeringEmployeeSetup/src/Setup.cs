/*
 * Installs or updates the employee client into a fixed per-user folder under local application
 * data, then points desktop and Start Menu shortcuts at it. Main sets the folder fields, asks for
 * confirmation unless quiet, and runs Execute under a per-user mutex. Execute checks the packaged
 * files against PackagePins and copies them into a staging folder. It then records a transaction
 * file, moves the old install aside, publishes staging as current, rewrites shortcuts and moves
 * the previous version into rollback. If a step fails before completion, the catch block undoes
 * the finished steps in reverse order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Engineering.EmployeeSetup {
internal static class Setup {
 /// <summary>
 /// One shared serializer whose 262144-character cap sits alongside the 262144-byte size checks
 /// made before receipts and manifests are parsed.
 /// </summary>
 static readonly JavaScriptSerializer Json=new JavaScriptSerializer{MaxJsonLength=262144};
 /// <summary>
 /// Phase name at which Inject throws; only a phase equal to it triggers a simulated IOException.
 /// </summary>
 static string FailAt="";
 /// <summary>
 /// The two files a package or install holds; CheckMembers requires exactly one member for each.
 /// </summary>
 static readonly string[] Names={"EngineeringEmployee.exe","employee-connection.json"};
 static string Root,Desktop,Menu,Source;
 /// <summary>
 /// Current and Rollback are derived from Root on each access, so they only make sense after Main
 /// has set Root.
 /// </summary>
 static string Current{get{return Path.Combine(Root,"current");}}
 static string Rollback{get{return Path.Combine(Root,"rollback");}}
 static bool Quiet;
 /// <summary>
 /// Makes a path absolute with no trailing separator, so the prefix tests below can append exactly
 /// one separator; C:\A\ becomes C:\A.
 /// </summary>
 static string Full(string p){return Path.GetFullPath(p).TrimEnd(Path.DirectorySeparatorChar);}
 static bool Same(string a,string b){return string.Equals(Full(a),Full(b),StringComparison.OrdinalIgnoreCase);}
 static void Require(bool v,string error){if(!v)throw new InvalidOperationException(error);}
 /// <summary>
 /// Walks from the full path up through each parent to the drive root and refuses if any existing
 /// component is a reparse point; components that don't exist yet are skipped.
 /// </summary>
 static void NoLinks(string p){
  for(var a=Full(p);!String.IsNullOrEmpty(a);a=Path.GetDirectoryName(a)) if(File.Exists(a)||Directory.Exists(a))
   Require((File.GetAttributes(a)&FileAttributes.ReparsePoint)==0,"REPARSE_REFUSED: "+a);
 }
 /// <summary>
 /// Root plus one separator must be a prefix, so Root itself and a sibling such as Root2 both fail.
 /// </summary>
 static void Child(string p){Require(Full(p).StartsWith(Full(Root)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase),"OUTSIDE_INSTALL_ROOT");NoLinks(p);}
 static string Hash(byte[] b){using(var sha=SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(b)).Replace("-","").ToLowerInvariant();}
 static string HashFile(string p){using(var sha=SHA256.Create())using(var f=File.Open(p,FileMode.Open,FileAccess.Read,FileShare.Read)) return BitConverter.ToString(sha.ComputeHash(f)).Replace("-","").ToLowerInvariant();}
 /// <summary>
 /// CreateNew makes the write fail if the file already exists, and Flush(true) pushes the bytes to
 /// disk before returning.
 /// </summary>
 static void Durable(string p,byte[] b){NoLinks(p);using(var f=new FileStream(p,FileMode.CreateNew,FileAccess.Write,FileShare.None)){f.Write(b,0,b.Length);f.Flush(true);}}
 static void Write(string p,object o){Durable(p,new UTF8Encoding(false).GetBytes(Json.Serialize(o)));}
 /// <summary>
 /// Checks that members lists each name in Names exactly once, each with a positive size and a
 /// lowercase 64-hex SHA-256, and that each file in dir has that length and hash. With installed
 /// set, every other file under dir must be one of the two receipt names, or
 /// EXTERNAL_INSTALLED_FILE is thrown.
 /// </summary>
 static Member[] CheckMembers(string dir,Member[] members,bool installed){
  Require(members!=null && members.Length==Names.Length,"MEMBER_COUNT");
  var paths=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
  foreach(var member in members){Require(member!=null && Names.Contains(member.path,StringComparer.OrdinalIgnoreCase) && paths.Add(member.path) && member.bytes>0 && Regex.IsMatch(member.sha256??"","^[a-f0-9]{64}$"),"MEMBER_SCOPE");var file=Path.Combine(dir,member.path);NoLinks(file);Require(File.Exists(file)&&new FileInfo(file).Length==member.bytes&&HashFile(file)==member.sha256,"FILE_CHANGED: "+member.path);}
  if(installed){var allowed=new HashSet<string>(Names.Select(n=>n.Replace('/','\\')),StringComparer.OrdinalIgnoreCase);allowed.Add("installed.json");allowed.Add("manifest.json");foreach(var p in Directory.GetFileSystemEntries(dir,"*",SearchOption.AllDirectories)){NoLinks(p);if(File.Exists(p))Require(allowed.Contains(p.Substring(Full(dir).Length+1)),"EXTERNAL_INSTALLED_FILE: "+p);}}
  return members;
 }
 /// <summary>
 /// Accepts dir only inside Root, with an installed.json under 262144 bytes that names the product
 /// and a valid version, and with file contents matching that receipt.
 /// </summary>
 static Installed CheckInstalled(string dir){
  Child(dir);var r=Path.Combine(dir,"installed.json");Require(File.Exists(r)&&new FileInfo(r).Length<262144,"UNMANAGED_DIRECTORY: "+dir);
  var installed=Json.Deserialize<Installed>(File.ReadAllText(r,Encoding.UTF8));Require(installed.product=="EngineeringEmployee"&&ValidVersion(installed.version),"INSTALL_RECEIPT");
  CheckMembers(dir,installed.files,true);return installed;
 }
 static bool ValidVersion(string s){Version v;return Version.TryParse(s,out v)&&v.Revision<0&&v.Major>=0;}
 /// <summary>
 /// A process whose module path cannot be read makes this throw rather than report the folder as
 /// free.
 /// </summary>
 static bool RunningInside(string dir){foreach(var p in Process.GetProcessesByName("EngineeringEmployee"))using(p){try{var file=p.MainModule.FileName;if(Full(file).StartsWith(Full(dir)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase))return true;}catch{throw new InvalidOperationException("PROCESS_STATE_UNAVAILABLE");}}return false;}
 /// <summary>
 /// Deletes dir only after it proves to be a managed install and no client runs from it.
 /// </summary>
 static void RemoveOwned(string dir){Child(dir);CheckInstalled(dir);Require(!RunningInside(dir),"OLD_VERSION_RUNNING");Directory.Delete(dir,true);}
 static void Inject(string phase){if(FailAt==phase)throw new IOException("ISOLATED_FAILURE: "+phase);}
 static dynamic Shell(){return Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));}
 /// <summary>
 /// True only for an existing EngineeringEmployee.exe whose hash is in PackagePins.LegacyHashes.
 /// </summary>
 static bool KnownLegacy(string target){
  if(!File.Exists(target)||!string.Equals(Path.GetFileName(target),"EngineeringEmployee.exe",StringComparison.OrdinalIgnoreCase))return false;
  NoLinks(target);return PackagePins.LegacyHashes.Contains(HashFile(target),StringComparer.OrdinalIgnoreCase);
 }
 /// <summary>
 /// A target counts as this product when it is EngineeringEmployee.exe and either lies under Root
 /// or hashes as a known legacy build.
 /// </summary>
 static bool ProductTarget(string target){
  if(string.IsNullOrEmpty(target)||!string.Equals(Path.GetFileName(target),"EngineeringEmployee.exe",StringComparison.OrdinalIgnoreCase))return false;
  return Full(target).StartsWith(Full(Root)+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase)||KnownLegacy(target);
 }
 /// <summary>
 /// For the desktop and the Start Menu subfolder, collects each argument-free shortcut to the
 /// product; a folder with none gets a new default path. For each existing path, the bytes and old
 /// target are saved, so SetLink can detect changes and RestoreLinks can restore them.
 /// </summary>
 static List<LinkPlan> PlanLinks(){
  var links=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
  foreach(var folder in new[]{Desktop,Path.Combine(Menu,"工程协同")}){
   bool found=false;
   if(Directory.Exists(folder))foreach(var path in Directory.GetFiles(folder,"*.lnk")){
    NoLinks(path);dynamic s=Shell().CreateShortcut(path);string target=s.TargetPath;
    if(ProductTarget(target) && string.IsNullOrEmpty((string)s.Arguments)){links.Add(path);found=true;}
   }
   if(!found)links.Add(Path.Combine(folder,"工程协同·员工端.lnk"));
  }
  var plans=new List<LinkPlan>();
  foreach(var path in links){
   NoLinks(path);byte[] before=null;
   // An existing shortcut at a planned path that targets something else stops the install instead
   // of being overwritten.
   if(File.Exists(path)){dynamic s=Shell().CreateShortcut(path);string target=s.TargetPath;Require(ProductTarget(target)&&string.IsNullOrEmpty((string)s.Arguments),"FOREIGN_SHORTCUT_REFUSED: "+path);before=File.ReadAllBytes(path);}
   dynamic old=before==null?null:Shell().CreateShortcut(path);
   plans.Add(new LinkPlan{path=path,target=Path.Combine(Current,"EngineeringEmployee.exe"),working=Current,icon=Path.Combine(Current,"EngineeringEmployee.exe")+",0",before=before,beforeTarget=before==null?null:(string)old.TargetPath});
  }
  return plans;
 }
 /// <summary>
 /// Builds the shortcut in a temporary file in the same folder, swaps it into place, then reads it
 /// back to confirm target, empty arguments and working folder.
 /// </summary>
 static void SetLink(LinkPlan l){
  Directory.CreateDirectory(Path.GetDirectoryName(l.path));
  // Compares against the bytes captured in PlanLinks, so any change since planning aborts the
  // install.
  if(l.before!=null)Require(File.Exists(l.path)&&HashFile(l.path)==Hash(l.before),"SHORTCUT_CHANGED_DURING_INSTALL");
  else Require(!File.Exists(l.path),"FOREIGN_SHORTCUT_APPEARED");
  var temp=Path.Combine(Path.GetDirectoryName(l.path),".engineering-employee-"+Guid.NewGuid().ToString("N")+".lnk");
  dynamic link=Shell().CreateShortcut(temp);link.TargetPath=l.target;link.Arguments="";link.WorkingDirectory=l.working;link.IconLocation=l.icon;link.Save();
  // afterHash is set before the swap; RestoreLinks only touches shortcuts that carry it.
  l.afterHash=HashFile(temp);if(File.Exists(l.path))File.Replace(temp,l.path,null);else File.Move(temp,l.path);
  dynamic r=Shell().CreateShortcut(l.path);Require(Same((string)r.TargetPath,l.target) && string.IsNullOrEmpty((string)r.Arguments) && Same((string)r.WorkingDirectory,l.working),"SHORTCUT_READBACK");
 }
 /// <summary>
 /// Undoes only shortcuts that SetLink wrote, and only while they still hash as written; a new
 /// shortcut is deleted, and an existing one gets its saved bytes back through a durable temp file.
 /// </summary>
 static void RestoreLinks(List<LinkPlan> links){
  foreach(var l in links.Where(l=>l.afterHash!=null)){
   Require(File.Exists(l.path)&&HashFile(l.path)==l.afterHash,"EXTERNAL_SHORTCUT_CHANGE_REFUSE_ROLLBACK");
   if(l.before==null)File.Delete(l.path);else {var t=l.path+"."+Guid.NewGuid().ToString("N");Durable(t,l.before);File.Replace(t,l.path,null);}
  }
 }
 /// <summary>
 /// Finds an install that has no receipt through the shortcuts: all existing targets must share one
 /// folder, directly under Root and named as a valid version. Returns null when that shape isn't
 /// met, but throws when the folder fits and its manifest, file version, legacy hash or pinned
 /// files disagree.
 /// </summary>
 static string FindLegacy(List<LinkPlan> links){
  var candidates=links.Where(l=>l.beforeTarget!=null).Select(l=>Full(Path.GetDirectoryName(l.beforeTarget))).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
  if(candidates.Length!=1)return null;
  var folder=candidates[0];
  if(!Directory.Exists(folder)||!Same(Path.GetDirectoryName(folder),Root)||!ValidVersion(Path.GetFileName(folder)))return null;
  Child(folder);var manifestFile=Path.Combine(folder,"manifest.json");if(!File.Exists(manifestFile)||new FileInfo(manifestFile).Length>262144)return null;
  var manifest=Json.DeserializeObject(File.ReadAllText(manifestFile,Encoding.UTF8)) as Dictionary<string,object>;
  if(manifest==null||!manifest.ContainsKey("files")||!manifest.ContainsKey("version"))return null;
  // Serializing and deserializing again turns the loosely typed files entry into Member objects.
  var members=Json.Deserialize<Member[]>(Json.Serialize(manifest["files"]));if(members==null)return null;CheckMembers(folder,members,true);var version=(string)manifest["version"];
  var info=FileVersionInfo.GetVersionInfo(Path.Combine(folder,"EngineeringEmployee.exe"));
  // The folder name, manifest version and exe file version must agree, and the version may not
  // exceed the package; folder 1.3.20 needs FileVersion 1.3.20.0.
  Require(version==Path.GetFileName(folder)&&ValidVersion(version)&&new Version(version)<=new Version(PackagePins.Version)&&info.FileVersion==new Version(version).ToString(3)+".0"&&KnownLegacy(Path.Combine(folder,"EngineeringEmployee.exe")),"LEGACY_PRODUCT_IDENTITY");
  // Each non-exe member must carry the same hash as the pinned package file of that name.
  foreach(var row in members.Where(r=>r.path!="EngineeringEmployee.exe"))Require(PackagePins.Files.Any(n=>n.path.Equals(row.path,StringComparison.OrdinalIgnoreCase)&&n.sha256==row.sha256),"LEGACY_CONNECTION_CHANGED");
  return folder;
 }
 static void Execute(){
  NoLinks(Source);NoLinks(Root);Require(!Same(Source,Current),"ALREADY_INSTALLED_LOCATION");
  CheckMembers(Source,PackagePins.Files,false);Require(!RunningInside(Root),"请先从托盘正常退出员工端，再重新运行安装或更新。不会强行结束程序或丢弃未提交内容。");
  // A leftover install-*.json means an earlier run stopped midway, so this run refuses to continue
  // on top of that state.
  if(Directory.Exists(Root))Require(Directory.GetFiles(Root,"install-*.json").Length==0,"上次更新曾中断，请保留安装目录并核对恢复，未继续覆盖。");
  // An existing current install must be valid and not newer than this package.
  if(Directory.Exists(Current)){var installed=CheckInstalled(Current);Require(new Version(installed.version)<=new Version(PackagePins.Version),"VERSION_DOWNGRADE_REFUSED");}
  if(Directory.Exists(Rollback))CheckInstalled(Rollback);
  var links=PlanLinks();
  // Refuses while a client runs from any folder an existing shortcut already targets.
  foreach(var l in links.Where(l=>l.beforeTarget!=null))Require(!RunningInside(Path.GetDirectoryName(l.beforeTarget)),"请先正常退出旧员工端并保存未提交内容，再更新；不会强行结束程序。");
  // Without a current folder, the legacy folder found through the shortcuts, or null, is the one
  // to move aside.
  var oldDir=Directory.Exists(Current)?Current:FindLegacy(links);
  Directory.CreateDirectory(Root);
  var tag=Guid.NewGuid().ToString("N");
  // One tag names all of this run's temporary folders and files.
  var staging=Path.Combine(Root,"staging-"+tag);var retired=Path.Combine(Root,"retired-"+tag);var prevStage=Path.Combine(Root,"previous-"+tag);var trans=Path.Combine(Root,"install-"+tag+".json");
  Child(staging);bool published=false,hadOld=false,hadRollback=false,finished=false;
  Directory.CreateDirectory(staging);
  try{
   foreach(var row in PackagePins.Files){
    var s=Path.Combine(Source,row.path);var t=Path.Combine(staging,row.path);
    // Each file is copied with CreateNew into the new staging folder and flushed to disk before
    // the receipt is written.
    using(var i=File.Open(s,FileMode.Open,FileAccess.Read,FileShare.Read))using(var o=new FileStream(t,FileMode.CreateNew,FileAccess.Write,FileShare.None)){i.CopyTo(o);o.Flush(true);}
   }
   Write(Path.Combine(staging,"installed.json"),new Installed{version=PackagePins.Version,files=PackagePins.Files});
   // The staged copy is checked against its own receipt before anything outside staging changes.
   CheckInstalled(staging);
   // The transaction file records every path and planned shortcut, and while it exists later runs
   // refuse to start.
   Write(trans,new{phase="prepared",id=tag,stage=staging,current=Current,previous=prevStage,oldLocation=oldDir,retired=retired,version=PackagePins.Version,links=links});
   Inject("staged");
   if(oldDir!=null){
    // A legacy folder has only manifest.json, so a receipt is written from it, letting
    // CheckInstalled and RemoveOwned treat it as a managed install.
    if(!Same(oldDir,Current)&&!File.Exists(Path.Combine(oldDir,"installed.json"))){var legacyManifest=Json.Deserialize<Installed>(File.ReadAllText(Path.Combine(oldDir,"manifest.json"),Encoding.UTF8));Write(Path.Combine(oldDir,"installed.json"),new Installed{version=legacyManifest.version,files=legacyManifest.files});}
    CheckInstalled(oldDir);Directory.Move(oldDir,prevStage);hadOld=true;
   }
   // From here, published tells the catch block that current holds the new files and must be moved
   // back.
   Inject("oldMoved");Directory.Move(staging,Current);published=true;CheckInstalled(Current);
   Inject("published");foreach(var l in links)SetLink(l);Inject("links");
   // The older rollback is parked under retired before the replaced version takes its place.
   if(Directory.Exists(Rollback)){Directory.Move(Rollback,retired);hadRollback=true;}
   if(hadOld)Directory.Move(prevStage,Rollback);
   Write(Path.Combine(Root,"completed-"+tag+".json"),new{version=PackagePins.Version,current=Current,desktop=links.Select(l=>new{path=l.path,target=l.target,sha256=l.afterHash}).ToArray(),atUtc=DateTime.UtcNow.ToString("o"),accountDataChanged=false,pendingOperationsChanged=false,networkOrServiceChanged=false,rollback=Directory.Exists(Rollback)?Rollback:null});
   // `finished` is set and the transaction file removed before the retired copy is deleted, so a
   // failure there neither rolls back nor fails a published install; the copy is left behind.
   finished=true;File.Delete(trans);if(hadRollback)try{RemoveOwned(retired);}catch{}
   Console.WriteLine(Json.Serialize(new{installed=true,version=PackagePins.Version,current=Current,links=links.Count,accountDataChanged=false,pendingOperationsChanged=false,networkOrServiceChanged=false}));
  }catch{
   // Undoes in reverse order: shortcuts, then current back to staging, then the old version to its
   // first location, then retired back to rollback.
   if(!finished){
    RestoreLinks(links);
    if(published){CheckInstalled(Current);Directory.Move(Current,staging);}
    // The old version is looked for in prevStage first, then in Rollback if the failure came after
    // it was moved there.
    if(hadOld){if(Directory.Exists(prevStage))Directory.Move(prevStage,oldDir);else if(Directory.Exists(Rollback))Directory.Move(Rollback,oldDir);}
    if(hadRollback&&Directory.Exists(retired)&&!Directory.Exists(Rollback))Directory.Move(retired,Rollback);
    // A staging copy that failed before its receipt was written is this run's own partial folder.
    if(Directory.Exists(staging)){if(File.Exists(Path.Combine(staging,"installed.json")))RemoveOwned(staging);else Directory.Delete(staging,true);}
    // Deleting the transaction file last keeps it on disk if any undo step above throws.
    if(File.Exists(trans))File.Delete(trans);
   }
   throw;
  }
 }
 /// <summary>
 /// The user's SID; Mono has none (NotImplementedException), so the account name keys the user there.
 /// </summary>
 static string UserKey(){try{return WindowsIdentity.GetCurrent().User.Value;}catch(NotImplementedException){return "name-"+Environment.UserName;}}
 /// <summary>
 /// Returns 0 on success or a passed --check, 2 when the user cancels, and 1 on any error. --check
 /// only verifies the package and Root's path and implies quiet.
 /// </summary>
 [STAThread] static int Main(string[] args){
  bool check=args.Contains("--check");Quiet=args.Contains("--quiet")||check;Source=AppDomain.CurrentDomain.BaseDirectory;
  Root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Programs","EngineeringCollaborationEmployee");
  Desktop=Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
  Menu=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),"Microsoft","Windows","Start Menu","Programs");
  try{
   if(check){CheckMembers(Source,PackagePins.Files,false);NoLinks(Root);Console.WriteLine("PACKAGE_CHECK_PASSED");return 0;}
   if(!Quiet && MessageBox.Show("将更新到固定安装位置，并沿用桌面“工程协同·员工端”入口。账号和连接设置不变。请先正常退出旧员工端。","工程协同 · 安装或更新 1.3.33",MessageBoxButtons.OKCancel,MessageBoxIcon.Information)!=DialogResult.OK)return 2;
   // The Local\ mutex keyed by the user lets only one setup per user session run; WaitOne(0) fails
   // at once instead of waiting.
   var mutexName="Local\\EngineeringEmployeeSetup-"+UserKey();
   using(var m=new Mutex(false,mutexName)){Require(m.WaitOne(0),"INSTALL_ALREADY_RUNNING");try{Execute();}finally{m.ReleaseMutex();}}
   if(!Quiet)MessageBox.Show("更新完成。请使用原来的桌面快捷方式打开新版。","工程协同 · 员工端",MessageBoxButtons.OK,MessageBoxIcon.Information);
   return 0;
  }catch(Exception ex){Console.Error.WriteLine(ex.Message);if(!Quiet)MessageBox.Show("未完成更新："+ex.Message+"\n原账号、连接设置和待核对内容未清除。","工程协同 · 员工端",MessageBoxButtons.OK,MessageBoxIcon.Warning);return 1;}
 }
}
}
