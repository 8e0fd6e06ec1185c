/*
 * Guards and layout for diary work: one class pins the transport, identity and revision in force
 * when a user picks a project, and another snapshots its diary authorization so a later call can
 * check both before acting. A form's flat diary editor is reorganised into pages chosen from a
 * button bar. Export choices are validated against a plan, turned into a request path, and the
 * returned bytes are written through a hash-checked temporary file. The remaining types hold
 * connection settings and turn error responses into exceptions that record whether the outcome is
 * unknown.
 */
using Microsoft.Win32;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Windows.Forms;
namespace Engineering.Employee {
  internal sealed class DeletionBoundary {
    // A checked fact plus the transport current when the user chose it; success
    // must revalidate both plus the exact selection to avoid acting on another tab/project.
    private readonly object transport;
    /// <summary>
    /// The pin is stored with null turned into "", and MatchesIdentity normalises its argument the
    /// same way, so a null pin and an empty pin compare equal.
    /// </summary>
    private readonly string origin, pin, session, user, project;
    internal readonly long Revision;
    /// <summary>
    /// Only a boxed int or long is accepted; a double such as 5.0, a string or null throws even
    /// when the value is whole. The accepted range is 0 to 9007199254740991 inclusive.
    /// </summary>
    internal static long ReadRevision(object value) {
      if(!(value is int) && !(value is long)) throw new Exception("项目版本无法核对，请刷新后重新打开。");
      long r=Convert.ToInt64(value);
      if(r<0 || r>9007199254740991) throw new Exception("项目版本无效，本次未发送。");
      return r;
    }
    /// <summary>
    /// The constructor throws when transport is null or origin, session, user or project is empty.
    /// The revision is parsed here, so an invalid revision fails construction rather than a later
    /// match.
    /// </summary>
    internal DeletionBoundary(object transport,string origin,string pin,string session,string user,string project,object revision) {
      if(transport==null || string.IsNullOrEmpty(origin) || string.IsNullOrEmpty(session) || string.IsNullOrEmpty(user) || string.IsNullOrEmpty(project)) throw new Exception("请先登录并重新读取原项目。");
      this.transport=transport; this.origin=origin; this.pin=pin??""; this.session=session; this.user=user; this.project=project; Revision=ReadRevision(revision);
    }
    /// <summary>
    /// The transport is compared by reference, so a new transport object with identical settings
    /// does not match.
    /// </summary>
    internal bool MatchesIdentity(object current,string origin,string pin,string session,string user,string project) { return object.ReferenceEquals(transport,current) && this.origin==origin && this.pin==(pin??"") && this.session==session && this.user==user && this.project==project; }
    /// <summary>
    /// Identity is checked before revision. An unreadable current revision returns false here,
    /// while the constructor throws for the same input.
    /// </summary>
    internal bool Matches(object current,string origin,string pin,string session,string user,string project,object revision) { if(!MatchesIdentity(current,origin,pin,session,user,project)) return false; try { return Revision==ReadRevision(revision); } catch { return false; } }
  }
  internal sealed class DiaryAuthorization {
    public DiaryAuthorization() { Scopes=new object[0]; }
    internal bool Enabled; internal long Version; internal object[] Scopes;
    /// <summary>
    /// A missing or null authorization, or an enabled flag that is absent, not a bool or false,
    /// yields the default: disabled, Version 0, empty Scopes. Once enabled, a missing or
    /// out-of-range version throws. A missing creatable or diary entry leaves Scopes empty. Every
    /// scopeId must be 32 lowercase hex characters and unique.
    /// </summary>
    internal static DiaryAuthorization Read(object project) {
      var d=new DiaryAuthorization(); Dictionary<string,object> p=Api.Obj(project); object value;
      if(!p.TryGetValue("authorization",out value) || value==null) return d;
      var a=Api.Obj(value);
      if(!a.TryGetValue("enabled",out value) || !(value is bool) || !(bool)value) return d;
      d.Enabled=true;
      if(!a.TryGetValue("version",out value) || value==null) throw new InvalidOperationException("授权版本缺失，请刷新项目。");
      // The version goes through its invariant string form, so both 12 and "12" parse to 12, while
      // "1.5" fails TryParse and throws.
      if(!long.TryParse(Convert.ToString(value,System.Globalization.CultureInfo.InvariantCulture),out d.Version) || d.Version<0 || d.Version>9007199254740991) throw new InvalidOperationException("授权版本无效，请刷新项目。");
      object caps; if(!a.TryGetValue("creatable",out caps)||caps==null)return d;
      if(!Api.Obj(caps).TryGetValue("diary",out value)||value==null)return d;
      d.Scopes=Api.Arr(value);
      var ids=new HashSet<string>(); foreach(object scope in d.Scopes) { string id=Api.Str(scope,"scopeId"); if(!Regex.IsMatch(id,"^[a-f0-9]{32}$") || !ids.Add(id)) throw new InvalidOperationException("可创建范围不完整，请刷新项目。"); }
      return d;
    }
    /// <summary>
    /// The project is reread and compared with this snapshot. Two disabled states pass whatever
    /// their versions. When creating, the scope must be in both the snapshot and the current list,
    /// so a scope granted after the snapshot is still refused. When not creating, the scope is not
    /// checked.
    /// </summary>
    internal void ValidateCurrent(object project,string scopeId,bool creating) {
      var current=Read(project);
      if(Enabled!=current.Enabled || (Enabled && Version!=current.Version)) throw new InvalidOperationException("授权已变化，请刷新后重新核对；未发送保存请求。");
      if(Enabled && creating && (!Scopes.Any(x=>Api.Str(x,"scopeId")==scopeId) || !current.Scopes.Any(x=>Api.Str(x,"scopeId")==scopeId))) throw new InvalidOperationException("请选择当前获授权的小组；未发送保存请求。");
    }
  }
  internal static class DiaryEditorLayout {
    // Converts each old vertical group into a picker page while reusing the same
    // validated controls, preventing omitted fields or lost inline error anchors.
    internal static void Apply(Form form,FlowLayoutPanel old,FlowLayoutPanel actions) {
      // The form keeps 40 and 48 pixels clear of the working area; for example, a 1024-wide area
      // gives a width of 984 instead of 1120.
      form.Size=new Size(Math.Min(1120,Screen.FromControl(form).WorkingArea.Width-40),Math.Min(860,Screen.FromControl(form).WorkingArea.Height-48));
      form.MinimumSize=new Size(740,560);
      // Headers are recognised by the name prefix. Exactly six are required, and the check throws
      // before any control is moved.
      var items=old.Controls.Cast<Control>().ToArray(); var headers=items.OfType<Label>().Where(x=>x.Name.StartsWith("diary-section:",StringComparison.Ordinal)).ToArray();
      if(headers.Length!=6) throw new InvalidOperationException("DIARY_PRESENTATION_SECTION_COUNT");
      var host=new Panel{Dock=DockStyle.Fill,Padding=new Padding(22,10,22,8),BackColor=Color.White};
      var nav=new FlowLayoutPanel{Dock=DockStyle.Top,AutoSize=true,Padding=new Padding(22,12,22,8),BackColor=Color.FromArgb(245,248,252)};
      var title=new Label{Dock=DockStyle.Top,AutoSize=true,Padding=new Padding(22,18,22,12),Text=form.Text,Font=new Font(form.Font.FontFamily,18,FontStyle.Bold),BackColor=Color.FromArgb(245,248,252)};
      var pages=new List<FlowLayoutPanel>(); var buttons=new List<Button>(); int current=0;
      old.SuspendLayout();
      // Since current starts at 0, controls before the first header land on page 0. Each header
      // switches current to its index in headers and creates pages up to it. The save message is
      // skipped here and placed later.
      foreach(Control c in items) {
        if(c.Name=="diary-save-message") continue;
        if(c is Label h && h.Name.StartsWith("diary-section:",StringComparison.Ordinal)) { current=Array.IndexOf(headers,h); while(pages.Count<=current) pages.Add(new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoScroll=true,BackColor=Color.White}); }
        while(pages.Count<=current) pages.Add(new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,AutoScroll=true,BackColor=Color.White});
        old.Controls.Remove(c); pages[current].Controls.Add(c);
        // Grid columns fill the width and rows wrap. The two named columns get FillWeight 200
        // against the default 100, so each takes twice the share of an ordinary column.
        if(c is DataGridView grid){ grid.AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill; grid.DefaultCellStyle.WrapMode=DataGridViewTriState.True; grid.AutoSizeRowsMode=DataGridViewAutoSizeRowsMode.AllCells; grid.RowTemplate.MinimumHeight=55; grid.Height=250; foreach(DataGridViewColumn col in grid.Columns){ if(col.Name=="作业内容" || col.Name=="作业分工") col.FillWeight=200; } }
        if(c is TextBox box && box.Multiline){ box.Height=150; box.ScrollBars=ScrollBars.Vertical; box.AcceptsReturn=true; }
        c.Margin=new Padding(0,5,0,12);
      }
      // The basic section's label/text-box pairs move into a grid; pairing stops
      // at the first control that does not fit the expected label/control pattern.
      var basic=pages[0]; var basicItems=basic.Controls.Cast<Control>().ToArray(); int start=Array.FindIndex(basicItems,c=>c.Name=="diary-section:基本信息");
      if(start>=0){
        var rows=new List<Panel>();
        for(int i=start+1;i+1<basicItems.Length;i+=2){
          var label=basicItems[i] as Label; var box=basicItems[i+1];
          if(label==null || !(box is TextBox)) break;
          basic.Controls.Remove(label); basic.Controls.Remove(box);
          var row=new Panel{Height=83,Margin=new Padding(0,0,18,12)};
          label.Dock=DockStyle.Top; label.Height=26; label.AutoSize=false; label.ForeColor=Color.FromArgb(91,111,132);
          box.Dock=DockStyle.Top; box.Height=34; row.Controls.Add(box); row.Controls.Add(label); rows.Add(row);
        }
        if(rows.Count>0){
          // The row count is the ceiling of rows/3. For example, 7 cells give (7+2)/3 = 3 rows and
          // a height of 285.
          var grid=new TableLayoutPanel{Name="diary-basic-grid",ColumnCount=3,RowCount=(rows.Count+2)/3,Height=((rows.Count+2)/3)*95,Margin=new Padding(0,6,0,10)};
          for(int c=0;c<3;c++) grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,33.333332f));
          for(int i=0;i<rows.Count;i++){ rows[i].Dock=DockStyle.Fill; grid.Controls.Add(rows[i],i%3,i/3); }
          basic.Controls.Add(grid);
        }
      }
      // Pages and buttons share indices. Because select indexes buttons, it may run only after the
      // loop below has created a button for every page.
      Action<int> select=index => { for(int i=0;i<pages.Count;i++){ pages[i].Visible=i==index; buttons[i].BackColor=i==index?Color.FromArgb(234,242,255):Color.White; buttons[i].ForeColor=i==index?Color.FromArgb(37,99,235):Color.FromArgb(91,111,132);} pages[index].BringToFront(); };
      // page is a per-iteration copy, so each click handler selects its own index rather than the
      // final loop value.
      for(int i=0;i<pages.Count;i++){ int page=i; var b=new Button{Text=headers[i].Text,AutoSize=true,MinimumSize=new Size(100,38),FlatStyle=FlatStyle.Flat,Margin=new Padding(0,0,8,6)}; b.FlatAppearance.BorderColor=Color.FromArgb(215,225,237); b.Click+=(s,e)=>select(page); buttons.Add(b); nav.Controls.Add(b); host.Controls.Add(pages[i]); }
      var save=items.FirstOrDefault(x=>x.Name=="diary-save-message");
      // The save message is docked to the form's bottom, outside the pages, so it stays visible
      // whichever page is selected.
      if(save!=null) { old.Controls.Remove(save); save.Dock=DockStyle.Bottom; save.Height=70; form.Controls.Add(save); }
      // Width is the host's client width minus 32, with a floor of 300. Date pickers and combo
      // boxes are capped at 460. Each combo's drop-down widens to its longest item text plus 42.
      Action resize=()=>{ foreach(var page in pages){ int width=Math.Max(300,host.ClientSize.Width-32); foreach(Control c in page.Controls){ c.Width=(c is DateTimePicker || c is ComboBox)?Math.Min(width,460):width;
            var combo=c as ComboBox; if(combo!=null){int dropWidth=combo.Width; foreach(object item in combo.Items) dropWidth=Math.Max(dropWidth,TextRenderer.MeasureText(Convert.ToString(item),combo.Font).Width+42); combo.DropDownWidth=dropWidth;}
            var grid=c as TableLayoutPanel;
            // Column counts switch at widths 520 and 820. For example, width 700 gives 2 columns,
            // and 7 cells then give RowCount 4 and height 380. The grid is rebuilt only when the
            // column count changes.
            if(grid!=null && grid.Name=="diary-basic-grid"){ int cols=width<520?1:width<820?2:3;
              if(grid.ColumnCount!=cols){ var controls=grid.Controls.Cast<Control>().ToArray();
                grid.SuspendLayout();
                grid.Controls.Clear(); grid.ColumnStyles.Clear(); grid.ColumnCount=cols; grid.RowCount=(controls.Length+cols-1)/cols;
                for(int col=0;col<cols;col++) grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100f/cols));
                for(int i=0;i<controls.Length;i++) grid.Controls.Add(controls[i],i%cols,i/cols); grid.Height=grid.RowCount*95; grid.ResumeLayout(); } } } } };
      // The old panel is disposed only after every child has been moved out of it.
      host.SizeChanged+=(s,e)=>resize(); old.Dispose(); form.Controls.Add(host); form.Controls.Add(nav); form.Controls.Add(title);
      actions.Height=58; actions.FlowDirection=FlowDirection.RightToLeft; actions.Padding=new Padding(18,6,18,6); actions.BackColor=Color.FromArgb(245,248,252);
      // A button whose text contains the save word gets the filled blue style; all others are
      // white.
      foreach(var b in actions.Controls.OfType<Button>()) { b.MinimumSize=new Size(96,38); b.FlatStyle=FlatStyle.Flat; b.BackColor=b.Text.Contains("保存")?Color.FromArgb(37,99,235):Color.White; b.ForeColor=b.Text.Contains("保存")?Color.White:Color.FromArgb(16,39,68); }
      // The first page is selected and widths are applied once before any SizeChanged event fires.
      actions.BringToFront(); select(0); resize();
    }
  }
  public static class DiaryExportChoice {
    /// <summary>
    /// A null format means no body, so sections must then be empty, and they must be non-empty when
    /// a format is given. Duplicate sections or attachment ids are rejected, as are any not in the
    /// plan's bodyFields keys or attachments ids. At least one of body, attachments or manifest is
    /// required, and the plan's token is carried into the result.
    /// </summary>
    public static Dictionary<string,object> Selection(object plan,string format,IEnumerable<string> sections,IEnumerable<string> files,bool manifest) {
      var p=Api.Obj(plan); var s=sections.ToArray(); var f=files.ToArray();
      if(format!=null && format!="docx" && format!="pdf") throw new Exception("正文格式无效。");
      if((format==null && s.Length!=0) || (format!=null && s.Length==0)) throw new Exception("请选择需要导出的正文栏目。");
      if(s.Distinct().Count()!=s.Length || f.Distinct().Count()!=f.Length) throw new Exception("导出选择重复。");
      var allowedSections=new HashSet<string>(Api.Arr(p["bodyFields"]).Select(x=>Api.Str(x,"key")));
      var allowedFiles=new HashSet<string>(Api.Arr(p["attachments"]).Select(x=>Api.Str(x,"id")));
      if(s.Any(x=>!allowedSections.Contains(x))||f.Any(x=>!allowedFiles.Contains(x))) throw new Exception("所选内容不属于本次可见版本。");
      if(format==null&&f.Length==0&&!manifest) throw new Exception("请选择至少一项导出内容。");
      return new Dictionary<string,object>{{"token",Api.Str(p,"token")},{"bodyFormat",format},{"sections",s},{"attachmentIds",f},{"includeManifest",manifest}};
    }
    /// <summary>
    /// Version and submission are left out when null or empty. The selection is serialised to JSON
    /// and then escaped as one query value.
    /// </summary>
    public static string Request(string project,string record,string version,string submission,object selection) {
      return "/api/projects/"+Uri.EscapeDataString(project)+"/diary-export?record="+Uri.EscapeDataString(record)+
        (string.IsNullOrEmpty(version)?"":"&version="+Uri.EscapeDataString(version))+(string.IsNullOrEmpty(submission)?"":"&submission="+Uri.EscapeDataString(submission))+
        "&selection="+Uri.EscapeDataString(Api.Json.Serialize(selection));
    }
    /// <summary>
    /// A null previousHash means the destination must not exist; a non-null one means it must exist
    /// with that hash. The check runs once at entry and again just before the replace.
    /// </summary>
    public static void SaveVerified(string destination,byte[] bytes,string previousHash) {
      if(File.Exists(destination) && (previousHash==null || Api.Hash(File.ReadAllBytes(destination))!=previousHash)) throw new Exception("目标文件在确认后发生变化，未覆盖。");
      if(!File.Exists(destination) && previousHash!=null) throw new Exception("原目标文件在确认后已不存在，未写入。");
      // The temporary file sits beside the destination with a random name. CreateNew fails rather
      // than overwriting an existing file, and the finally block deletes the temporary file if it
      // is still there.
      string part=destination+".engineering-"+Guid.NewGuid().ToString("N")+".pending";
      try {
        using(var output=new FileStream(part,FileMode.CreateNew,FileAccess.Write,FileShare.None)){output.Write(bytes,0,bytes.Length);output.Flush(true);}
        if(Api.Hash(File.ReadAllBytes(part))!=Api.Hash(bytes)) throw new Exception("落盘校验失败。");
        if(File.Exists(destination)){
          if(Api.Hash(File.ReadAllBytes(destination))!=previousHash) throw new Exception("目标文件已变化，未覆盖。");
          // No backup file is kept by the replace.
          File.Replace(part,destination,null);
        } else File.Move(part,destination);
        // If this last check fails, the written destination is left in place and only the
        // exception reports it.
        if(Api.Hash(File.ReadAllBytes(destination))!=Api.Hash(bytes)) throw new Exception("保存后哈希核对失败，请保留文件检查。");
      } finally { if(File.Exists(part)) File.Delete(part); }
    }
  }
  public class Connection {
    public string origin;
    public string certificateSha256;
    public string id;
    public string secret;
    public string username;
    public bool labOnly;
  }
  // Carries the response status and whether the request's outcome is unknown.
  public sealed class ApiFailure : Exception {
    public readonly int StatusCode; public readonly bool OutcomeUnknown;
    public ApiFailure(int status,string message,bool outcomeUnknown=false):base(message){StatusCode=status;OutcomeUnknown=outcomeUnknown;}
    /// <summary>
    /// The default message includes the status. A JSON error string replaces it, and an outcome of
    /// UNKNOWN_NO_REPLAY, or one of the three codes on a 409, marks the outcome unknown. Any parse
    /// failure is swallowed, keeping the defaults.
    /// </summary>
    public static ApiFailure FromResponse(int status,byte[] bytes){ string msg="请求未完成，状态 "+status; bool unknown=false; try{var obj=Api.Json.DeserializeObject(Encoding.UTF8.GetString(bytes)) as Dictionary<string,object>; if(obj!=null){object e;if(obj.TryGetValue("error",out e) && e is string)msg=(string)e; unknown=Api.Str(obj,"outcome")=="UNKNOWN_NO_REPLAY";
          string c=Api.Str(obj,"code");
          if(status==409){ if(c=="VPN_CHANGED_DURING_REQUEST" || c=="DEVICE_REVOKED_DURING_REQUEST" || c=="OPS_AUTHORIZATION_CHANGED_DURING_REQUEST") unknown=true; }
        }}catch{} return new ApiFailure(status,msg,unknown); }
  }
}
