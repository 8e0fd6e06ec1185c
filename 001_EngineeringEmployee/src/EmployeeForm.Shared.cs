using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Engineering.Employee {
internal static class InputState {
 internal static bool Same(string original,string current){return original==current;}
}
public partial class EmployeeForm : Form {
 /// <summary>
 /// Anything that is not a JSON object, null included, reads as an empty map.
 /// </summary>
 internal static Dictionary<string,object> Map(object value){return value as Dictionary<string,object>??new Dictionary<string,object>();}
 /// <summary>
 /// Null reads as "", objects and lists as their JSON text, numbers in the invariant culture.
 /// </summary>
 internal static string Scalar(object value){if(value==null)return "";if(value is string)return (string)value;if(value is Dictionary<string,object>||value is object[])return Api.Json.Serialize(value);return Convert.ToString(value,CultureInfo.InvariantCulture);}
 static object[] Values(Dictionary<string,object> map,string key){return Api.Arr(map.ContainsKey(key)?map[key]:null);}
 internal ComboBox Options(params string[] values){var box=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Width=320};box.Items.AddRange(values);if(box.Items.Count>0)box.SelectedIndex=0;return box;}
 TextBox Notes(){return new TextBox{Multiline=true,Height=96,ScrollBars=ScrollBars.Vertical,AcceptsReturn=true,MaxLength=20000};}
 void RequireProject(){if(project==null)throw new Exception("请先登录并选择项目。");}
 bool HasRole(string role){return HasRole(role,signedInUser);}
 /// <summary>
 /// Roles come from the loaded project and belong to the signed-in account; any other account, or
 /// no project, has none.
 /// </summary>
 bool HasRole(string role,object user){return project!=null&&user!=null&&Id(user)==ModuleUser()&&ModuleRoles().Contains(role);}
 Button PlainButton(string text,Func<Task> action){var button=new Button{Text=text,AutoSize=true,MinimumSize=new Size(96,36),FlatStyle=FlatStyle.Flat,BackColor=Color.White,ForeColor=ink,Margin=new Padding(4)};button.FlatAppearance.BorderColor=line;button.Click+=async(s,e)=>await Run(action);return button;}
 /// <summary>
 /// Project members holding any of the roles, as rows whose data is the member record.
 /// </summary>
 ComboBox Members(string[] roles){var box=new ComboBox{DropDownStyle=ComboBoxStyle.DropDownList,Width=320};foreach(object m in Values(Map(project),"members"))if(Values(Map(m),"roles").Select(Scalar).Any(roles.Contains))box.Items.Add(new Row{Data=m,Label=Api.Str(m,"name")+" · "+Api.Str(m,"username")});if(box.Items.Count>0)box.SelectedIndex=0;return box;}
 string Person(ComboBox box){return Id(Choice(box));}
 void StyleRecordGrid(DataGridView grid){grid.SelectionMode=DataGridViewSelectionMode.FullRowSelect;grid.BorderStyle=BorderStyle.None;grid.GridColor=line;grid.EnableHeadersVisualStyles=false;grid.ColumnHeadersDefaultCellStyle.BackColor=Color.FromArgb(245,248,252);grid.ColumnHeadersDefaultCellStyle.ForeColor=ink;grid.DefaultCellStyle.SelectionBackColor=Color.FromArgb(234,242,255);grid.DefaultCellStyle.SelectionForeColor=ink;}
 /// <summary>
 /// A timestamp the host sends (ISO text or Unix milliseconds) in local time; anything else as it is.
 /// </summary>
 static string ReadableDate(string value){DateTimeOffset at;long ms;if(long.TryParse(value,out ms)&&ms>100000000000L)return DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime().ToString("yyyy-MM-dd HH:mm");return DateTimeOffset.TryParse(value,CultureInfo.InvariantCulture,DateTimeStyles.None,out at)?at.ToLocalTime().ToString("yyyy-MM-dd HH:mm"):value;}
 /// <summary>
 /// One text of every input's state, so an editor can tell whether anything changed.
 /// </summary>
 static string CaptureInputState(Control[] fields){return Api.Json.Serialize(fields.Select(InputValue).ToArray());}
 static object InputValue(Control c){
  var check=c as CheckBox;if(check!=null)return check.Checked;
  var list=c as CheckedListBox;if(list!=null)return list.CheckedIndices.Cast<int>().ToArray();
  var combo=c as ComboBox;if(combo!=null)return combo.SelectedIndex+":"+combo.Text;
  var date=c as DateTimePicker;if(date!=null)return date.Value.ToString("yyyy-MM-dd")+(date.ShowCheckBox&&!date.Checked?"-":"");
  var grid=c as DataGridView;if(grid!=null)return grid.Rows.Cast<DataGridViewRow>().Where(r=>!r.IsNewRow).Select(r=>r.Cells.Cast<DataGridViewCell>().Select(x=>Scalar(x.Value)).ToArray()).ToArray();
  return c.Text;
 }
 /// <summary>
 /// A modal form of the labelled inputs; true only when confirmed. The inputs outlive the window.
 /// </summary>
 bool FormFields(string title,string hint,string[] labels,params Control[] fields){
  using(var window=new ResponsiveForm{Text=title,Size=new Size(760,600),MinimumSize=new Size(580,420),StartPosition=FormStartPosition.CenterParent,Font=Font,BackColor=canvas,Icon=Icon}){
   var panel=new TableLayoutPanel{Dock=DockStyle.Fill,AutoScroll=true,ColumnCount=1,Padding=new Padding(20)};
   panel.Controls.Add(new Label{Text=hint,AutoSize=true,MaximumSize=new Size(680,0),ForeColor=muted});
   for(int i=0;i<fields.Length;i++){panel.Controls.Add(new Label{Text=labels[i],AutoSize=true,Margin=new Padding(0,12,0,5)});fields[i].Width=680;fields[i].Anchor=AnchorStyles.Left|AnchorStyles.Right;panel.Controls.Add(fields[i]);}
   var footer=new FlowLayoutPanel{Dock=DockStyle.Bottom,Height=65,Padding=new Padding(12)};
   var ok=new Button{Text="确定",AutoSize=true,MinimumSize=new Size(105,40),BackColor=blue,ForeColor=Color.White,FlatStyle=FlatStyle.Flat,DialogResult=DialogResult.OK};var cancel=new Button{Text="取消",AutoSize=true,MinimumSize=new Size(105,40),DialogResult=DialogResult.Cancel};
   footer.Controls.Add(ok);footer.Controls.Add(cancel);window.AcceptButton=ok;window.CancelButton=cancel;window.Controls.Add(panel);window.Controls.Add(footer);
   bool confirmed=window.ShowDialog(this)==DialogResult.OK;
   foreach(var field in fields)panel.Controls.Remove(field);return confirmed;
  }
 }
 /// <summary>
 /// One line of text; null when cancelled.
 /// </summary>
 string Input(string title,string prompt,bool secret){var box=new TextBox{UseSystemPasswordChar=secret,MaxLength=2000};return FormFields(title,prompt,new[]{prompt},box)?box.Text:null;}
}
}
