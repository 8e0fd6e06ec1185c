/*
 * Builds the project's stock registration dialog and a text prompt that creates a warehouse
 * through a project command. The type, source-document and warehouse combos drive `fill`, which
 * rebuilds the grid's material choices, and `changed` guards that rebuild so entered rows are not
 * dropped silently. Picking a material shows its limit, which is the stock balance or the amount
 * still returnable. `collect` validates the rows into a request body, and `preview` formats that
 * body before `Edit` sends it as "stock.create". `CallForSubmission` routes a call through the
 * active submission when one exists.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Engineering.Employee {
  public partial class EmployeeForm : Form {
    async System.Threading.Tasks.Task AddWarehouse() {
      // CreateWarehouse is the callback that receives the name the user confirms.
      await SubmitText("新增库房","按实际项目填写库房名称（最多 80 字）","确认创建库房",CreateWarehouse,null);
    }
    System.Threading.Tasks.Task CreateWarehouse(string name) {
      return SendProjectCommand("stock.warehouse.create", new { name });
    }
    async System.Threading.Tasks.Task StockDialog(string defaultType, object returnSource, object initialMaterial) {
      RequireProject();
      // The permission check runs before any control is built, so a read-only account never
      // reaches the form.
      if(!WarehouseWrite()) { throw new Exception("仅获授权库管可登记；当前账号或维护状态只读。"); }
      // Labels and codes are parallel arrays, so a selected index maps a label to its code; for
      // example, "return" is index 2.
      ComboBox type=Options(new[]{"入库","出库","退料","劳保发放"}); string[] types={"in","out","return","labor"};
      type.SelectedIndex=Array.IndexOf(types, defaultType);
      // Only out or labor documents that are neither reversed nor themselves a reversal can be a
      // return source.
      ComboBox sources=RecordChoices("stockDocuments", r=>(Api.Str(r,"type")=="out" || Api.Str(r,"type")=="labor") && Api.Str(r,"reversedBy")=="" && Api.Str(r,"reversalOf")=="");
      if(returnSource!=null) foreach(Row x in sources.Items) if(Id(x.Data)==Id(returnSource)) sources.SelectedItem=x;
      // A warehouse is offered only if it has an "active" key that converts to true; an empty list
      // aborts the dialog.
      ComboBox warehouse=RecordChoices("warehouses", r=>Map(r).ContainsKey("active") && Convert.ToBoolean(Map(r)["active"])); if(warehouse.Items.Count==0) throw new Exception("请先建立或启用库房。");
      if(initialMaterial!=null) foreach(Row x in warehouse.Items) if(Id(x.Data)==Api.Str(initialMaterial,"warehouse")) warehouse.SelectedItem=x;
      var date=new DateTimePicker { Format=DateTimePickerFormat.Custom, CustomFormat="yyyy-MM-dd", MaxDate=DateTime.Today }; var handler=new TextBox { MaxLength=80 }; var confirmer=new TextBox { MaxLength=80 };
      var linkedTask=new ComboBox { DropDownStyle=ComboBoxStyle.DropDownList, Enabled=false };
      linkedTask.Items.Add(new Row { Data=new Dictionary<string,object>{ {"id",""} }, Label="当前单据接口未保存事项关联（建议项）" });
      linkedTask.SelectedIndex=0;
      var note=Notes();
      var grid=new DataGridView { Height=230, AllowUserToAddRows=true, AllowUserToDeleteRows=true, AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill, BackgroundColor=Color.White };
      var materialColumn=new DataGridViewComboBoxColumn { HeaderText="物资（规格 / 单位）", ValueMember="Id", DisplayMember="Name", Name="material" }; grid.Columns.Add(materialColumn); grid.Columns.Add("quantity","数量（最多三位小数）"); grid.Columns.Add(new DataGridViewTextBoxColumn { Name="available", HeaderText="当前库存 / 剩余可退", ReadOnly=true });
      Func<object> currentSource=()=>sources.SelectedItem==null?null:Choice(sources);
      // In return mode the limit is what remains returnable against the current source. Otherwise
      // it is the stored balance in thousandths, so 12500 gives 12.5. With no type selected, the
      // type is read as "in".
      Func<object,decimal> limit=m=>(type.SelectedIndex<0?types[0]:types[type.SelectedIndex])=="return" ? ThreeModulePolicy.ReturnBalance(Records("stockDocuments"), currentSource(), m) : Convert.ToDecimal(Map(m)["balance"])/1000m;
      // In return mode the source combo is enabled, the warehouse is forced to the source's
      // warehouse and locked, and only returnable materials are listed. With no source at all, the
      // grid and choices are emptied and the method returns early. choices is reassigned so
      // materialOf and CellFormatting see the new list.
      var choices=new List<MaterialChoice>(); Action fill=()=>{ string t=types[type.SelectedIndex]; bool origin=t=="return"; sources.Enabled=origin; if(origin){ if(sources.Items.Count==0){ grid.Rows.Clear(); materialColumn.DataSource=choices=new List<MaterialChoice>(); return; } string warehouseId=Api.Str(currentSource(),"warehouse"); foreach(Row r in warehouse.Items) if(Id(r.Data)==warehouseId) warehouse.SelectedItem=r; } warehouse.Enabled=!origin; string id=Id(Choice(warehouse)); grid.Rows.Clear(); var rows=new List<MaterialChoice>(); foreach(object m in Records("materials")) if(Api.Str(m,"warehouse")==id && (!origin || ThreeModulePolicy.ReturnableMaterial(Records("stockDocuments"), currentSource(), m))) rows.Add(new MaterialChoice { Id=Id(m), Name=Api.Str(m,"name")+" · "+Api.Str(m,"spec")+" / "+Api.Str(m,"unit") }); materialColumn.DataSource=choices=rows; };
      // `updating` blocks the nested SelectedIndexChanged events raised when prior indices are
      // restored. If any row holds a material or quantity and the user cancels, all three combos
      // go back and nothing is refilled. The prior indices advance only after a fill.
      bool updating=false; int priorType=type.SelectedIndex,priorSource=sources.SelectedIndex,priorWarehouse=warehouse.SelectedIndex; Action changed=()=>{ if(updating) return; updating=true; try{ if(grid.Rows.Cast<DataGridViewRow>().Any(r=>!r.IsNewRow && (Scalar(r.Cells[0].Value)!="" || Scalar(r.Cells[1].Value)!="")) && MessageBox.Show(this,"切换范围会清空尚未提交的明细。是否放弃本机明细并切换？","尚有未提交明细",MessageBoxButtons.OKCancel,MessageBoxIcon.Exclamation)!=DialogResult.OK){ type.SelectedIndex=priorType; sources.SelectedIndex=priorSource; warehouse.SelectedIndex=priorWarehouse; return; } fill(); priorType=type.SelectedIndex; priorSource=sources.SelectedIndex; priorWarehouse=warehouse.SelectedIndex; }finally{updating=false;} };
      // The first call fills the grid while it is still empty, so no prompt appears.
      type.SelectedIndexChanged+=(s,e)=>changed(); sources.SelectedIndexChanged+=(s,e)=>changed(); warehouse.SelectedIndexChanged+=(s,e)=>changed(); changed();
      // The prefilled row is added after fill, because fill clears all rows.
      if(initialMaterial!=null) grid.Rows.Add(Id(initialMaterial),"",ThreeModulePolicy.Quantity(initialMaterial,"balance"));
      // Committing at once makes CellValueChanged fire on the pick itself rather than when the
      // cell is left.
      grid.CurrentCellDirtyStateChanged+=(s,e)=>{ if(grid.IsCurrentCellDirty) grid.CommitEdit(DataGridViewDataErrorContexts.Commit); };
      // Mono keeps the picked name as the combo cell's value where .NET keeps the id, so a value is
      // read back through the column's choices.
      Func<object,string> materialOf=v=>{ var hit=choices.FirstOrDefault(c=>c.Id==Scalar(v)||c.Name==Scalar(v)); return hit==null?Scalar(v):hit.Id; };
      // The limit is written with up to three decimals in the invariant culture, so 12.5 shows as
      // "12.5" and 3 as "3". An unresolved value shows "—".
      Action<int,object> show=(row,value)=>{ object m=FindModuleRecord("materials",materialOf(value)); grid.Rows[row].Cells[2].Value=m==null?"—":limit(m).ToString("0.###",System.Globalization.CultureInfo.InvariantCulture); };
      // Header rows, other columns and empty material values are skipped.
      grid.CellValueChanged+=(s,e)=>{ if(e.RowIndex<0 || e.ColumnIndex!=0 || Scalar(grid.Rows[e.RowIndex].Cells[0].Value)=="") return; show(e.RowIndex,grid.Rows[e.RowIndex].Cells[0].Value); };
      // Mono also shows a stored id as it is, so the cell shows the id's name itself.
      grid.CellFormatting+=(s,e)=>{ var hit=e.ColumnIndex==0?choices.FirstOrDefault(c=>c.Id==Scalar(e.Value)):null; if(hit!=null){ e.Value=hit.Name; e.FormattingApplied=true; } };
      // Mono takes a picked material into the cell only when the grid ends its edit, and on the way
      // reports the cell empty, so the pick is shown from the editing box and an empty value is passed over.
      EventHandler picked=(s,e)=>{ if(grid.CurrentCell!=null && grid.CurrentCell.ColumnIndex==0) show(grid.CurrentCell.RowIndex,((ComboBox)s).Text); };
      // The handler is removed before it is added, so an editing box that the grid reuses never
      // holds it twice.
      grid.EditingControlShowing+=(s,e)=>{ var box=e.Control as ComboBox; if(box!=null){ box.SelectedIndexChanged-=picked; box.SelectedIndexChanged+=picked; } };
      // Grid data errors are swallowed instead of thrown.
      grid.DataError+=(s,e)=>{ e.ThrowException=false; };
      // EndEdit makes a cell that is still being edited count toward the rows.
      Func<object> collect=()=>{ string t=types[type.SelectedIndex]; if(t=="return" && currentSource()==null) throw new Exception("暂无可关联的未冲销原领用单，未提交。"); grid.EndEdit(); var rows=new List<object>(); var summary=new System.Text.StringBuilder(); var ids=new HashSet<string>();
        // A row with neither material nor quantity is skipped. Checks run in this order: a real
        // material in the selected warehouse, no repeated material, a valid quantity, then the
        // limit for out, labor and return. For example, with a limit of 12.5, a quantity of 13 is
        // rejected. The quantity is sent as the trimmed string.
        foreach(DataGridViewRow r in grid.Rows){ if(r.IsNewRow) continue; string m=materialOf(r.Cells[0].Value),q=Scalar(r.Cells[1].Value).Trim(); if(m=="" && q=="") continue; object material=FindModuleRecord("materials",m); if(material==null || Api.Str(material,"warehouse")!=Id(Choice(warehouse))) throw new Exception("请在当前库房选择真实物资。未提交。"); if(!ids.Add(m)) throw new Exception("同一物资请合并数量，未提交。"); if(!ThreeModulePolicy.ValidQuantity(q)) throw new Exception("数量须为正数，最多三位小数。未提交。"); decimal n=decimal.Parse(q,System.Globalization.CultureInfo.InvariantCulture); if((t=="out"||t=="labor"||t=="return") && n>limit(material)) throw new Exception(t=="return" ? "退料超过当前剩余可退数量，未提交。" : "库存不足，最大可登记 "+limit(material).ToString("0.###",System.Globalization.CultureInfo.InvariantCulture)+"，未提交。"); rows.Add(new Dictionary<string,object>{ {"material",m}, {"quantity",q} }); summary.AppendLine(ThreeModulePolicy.StockName(t)+" · "+Api.Str(material,"name")+" "+Api.Str(material,"spec")+" · "+q+" "+Api.Str(material,"unit")); }
        // Between 1 and 50 rows are required, along with both names. returnOf is added only for a
        // return.
        if(rows.Count==0 || rows.Count>50) throw new Exception("请登记 1 至 50 行真实物资，未提交。"); if(string.IsNullOrWhiteSpace(handler.Text) || string.IsNullOrWhiteSpace(confirmer.Text)) throw new Exception("请填写登记人员和确认人员，未提交。"); var body=new Dictionary<string,object>{ {"warehouse",Id(Choice(warehouse))}, {"type",t}, {"date",date.Value.ToString("yyyy-MM-dd")}, {"handler",handler.Text}, {"confirmer",confirmer.Text}, {"task",Id(Choice(linkedTask))}, {"note",note.Text}, {"items",rows.ToArray()} }; if(t=="return") body["returnOf"]=Id(currentSource()); return body; };
      // Preview calls collect again, so every validation error surfaces before the confirmation
      // text is built.
      Func<string> preview=()=>{ var payload=Map(collect()); object[] rows=Api.Arr(payload["items"]); var detail=new System.Text.StringBuilder(); foreach(object r in rows){ object m=FindModuleRecord("materials",Api.Str(r,"material")); detail.AppendLine(ThreeModulePolicy.StockName(Scalar(payload["type"]))+" · "+Api.Str(m,"name")+" "+Api.Str(m,"spec")+" · "+Api.Str(r,"quantity")+" "+Api.Str(m,"unit")); } return "库房："+Api.Str(Choice(warehouse),"name")+"\r\n日期："+date.Value.ToString("yyyy-MM-dd")+"\r\n登记人员："+handler.Text+" / "+confirmer.Text+"\r\n实际操作账号："+(signedInUser==null?"":Api.Str(signedInUser,"name"))+"\r\n"+detail+"\r\n确认后按主机当前库存和退料剩余数量核验；更正须保留原单。"; };
      // The labels array is parallel to the controls array; collect builds the body and preview
      // builds the confirmation text.
      await Edit("四类登记 · 多行录入","切换范围会提示是否放弃本机明细。姓名仅为登记信息，不代表电子签章。保存失败或结果未确认时保留本机内容。","stock",new[]{"登记方向","关联原领用单（退料必选）","库房","日期","入库 / 领取 / 退料人员","确认 / 发放 / 接收人员","事项关联（当前未实现，禁用）","物资明细","备注"},new Control[]{type,sources,warehouse,date,handler,confirmer,linkedTask,grid,note},"stock.create",collect,preview);
    }
    async System.Threading.Tasks.Task<object> CallForSubmission(string path, object payload, Func<object,bool> confirmed) {
      // The field is read once, so the null check and Send use the same submission. Send also
      // receives the confirmed predicate along with the deferred call.
      var submission=activeSubmission; if(submission!=null) return await submission.Send(()=>api.Call(path,payload), confirmed);
      return await api.Call(path,payload);
    }
  }
}
