using System;
using System.Windows.Forms;
using Engineering.ClientUi;

namespace Engineering.Employee {
public partial class EmployeeForm : Form {
 /// <summary>
 /// --pending-state and --pending-state-isolation DIR only report the pending journal, before any
 /// window or mutex. One argument is a local host origin (http://127.0.0.1:PORT); without it the
 /// window connects to the host named in employee-connection.json beside the exe. A second start
 /// for the same user brings the first window forward and ends.
 /// </summary>
 /// <summary>
 /// The pipe of the owned single instance; a window built while it is set builds its tray on it.
 /// </summary>
 static string InstancePipe;
 [STAThread] static int Main(string[] args){
  if(args.Length>0&&(args[0]=="--pending-state"||args[0]=="--pending-state-isolation"))return UiPendingJournal.Diagnostic(args);
  Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
  using(var instance=new ClientInstance("EngineeringEmployee")){
   if(!instance.Owned){ClientInstance.TryShow(instance.PipeName);return 0;}
   InstancePipe=instance.PipeName;
   Application.Run(args.Length==1?ForLocalHost(args[0]):new EmployeeForm());
   return 0;
  }
 }
}
}
