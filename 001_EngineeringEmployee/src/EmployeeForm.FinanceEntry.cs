/*
 * Drives the finance-entry screen of the employee form and loads verified photo attachments into a
 * grid. EditFinance asks for an operation and then either starts a new entry of a chosen kind or
 * picks an existing finance record. Submit, review, attachment upload and budget revision go
 * straight to the workflow calls. New entries and draft edits instead get an input form built from
 * the entry kind, prefilled from the record's draft, and saved through ledger.create or
 * ledger.save.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Engineering.Employee {
 public partial class EmployeeForm : Form {
  async Task EditFinance(){
   Records("finance");var operation=Options("新建单据","编辑草稿","提交审核","审核通过或退回","上传附件","预算修订");
   // The kinds array is in the same order as the type options below, so the chosen index maps
   // directly to a kind: index 7, 收付款登记, gives "cash".
   if(!FormFields("财务核算","录入、复核及出纳分别授权；收付款登记不执行银行支付。",new[]{"操作"},operation)) return;object rec=null;string kind=null;var kinds=new[]{"budget","contract","change","settlement","release","expense","request","cash","invoice","reversal"};
   if(operation.SelectedIndex==0){var item=Options("预算","合同","合同变更 / 签证","计量结算","质保金释放","非合同费用","付款申请","收付款登记","发票登记","整笔收付款冲销");
    if(!FormFields("选择单据类型","只可办理当前账号获授权的单据。",new[]{"类型"},item))return;kind=kinds[item.SelectedIndex];}
   else{rec=PickRecord("finance","选择财务单据");if(rec==null)return;kind=Api.Str(rec,"kind");}
   // Operations 1 to 5 all pass through PickRecord, so rec is set here; each of these branches
   // returns once its request is sent.
   if(operation.SelectedIndex==2){await SendWorkflow("finance.submit",new{id=Id(rec)});return;}
   // Option index 1 (通过) sends pass=true; index 0 (退回) sends false.
   if(operation.SelectedIndex==3){var pass=Options("退回","通过");var note=Notes();await SubmitFields("财务复核","不能审核本人提交的单据。", "确认提交财务复核",new[]{"结果","意见"},new Control[]{pass,note},()=>SendWorkflow("finance.review",new{id=Id(rec),pass=pass.SelectedIndex==1,note=note.Text}));return;}
   if(operation.SelectedIndex==4){await UploadFile("finance",rec,false);return;}
   // The revision request carries the picked record's id as requestId along with the typed reason.
   if(operation.SelectedIndex==5){await SubmitText("预算修订","调整原因；原主机规则与授权继续核验。","确认发起预算修订",t=>SendWorkflow("finance.request",new{requestId=Id(rec),reason=t}),null);return;}
   // For a new entry original is empty, so every prefill check below finds no key and the inputs
   // start blank.
   var original=rec==null?new Dictionary<string,object>():Api.Obj(Api.Obj(rec)["draft"]);var fields=new Dictionary<string,Control>();var labels=new List<string>();var controls=new List<Control>();
   // Amount inputs show the stored value divided by 100, so a stored 123456 appears as "1234.56";
   // other fields show the stored text as is.
   Action<string,string,bool> add=(k,label,dec)=>{var c=Field(k,dec);if(original.ContainsKey(k))c.Text=dec?(Convert.ToDecimal(original[k])/100m).ToString("0.00"):Convert.ToString(original[k]);fields[k]=c;labels.Add(label);controls.Add(c);};
   add("name","单据名称",false);
   // A stored date is applied only if it parses and is not after today, because a DateTimePicker
   // rejects a Value later than its MaxDate.
   var date=new DateTimePicker{Format=DateTimePickerFormat.Short,MaxDate=DateTime.Today};if(original.ContainsKey("date")){DateTime d;if(DateTime.TryParse(Convert.ToString(original["date"]),out d) && d<=date.MaxDate) date.Value=d;}labels.Add("业务日期");controls.Add(date);
   add("amount","金额（元）",true);var discipline=Options("土建","矿建","机电","通用");var category=Options("人工","材料","机械","分包","其他");var dir=Options("支出","收入");var mode=Options("结算收付","预收 / 预付");
   foreach(var pr in new[]{new KeyValuePair<string,ComboBox>("discipline",discipline),new KeyValuePair<string,ComboBox>("category",category)}) if(original.ContainsKey(pr.Key)) pr.Value.SelectedItem=original[pr.Key];
   // Direction is income only when the stored value is "in", and mode is advance only for
   // "advance"; otherwise they default to 支出 and 结算收付.
   dir.SelectedIndex=original.ContainsKey("direction")&&Convert.ToString(original["direction"])=="in"?1:0;mode.SelectedIndex=original.ContainsKey("mode")&&Convert.ToString(original["mode"])=="advance"?1:0;
   // Amounts are stored in hundredths of a yuan and edited in yuan.
   if(kind=="budget"||kind=="contract"||kind=="expense"){labels.Add("专业");controls.Add(discipline);}if(kind=="contract"||kind=="settlement"||kind=="expense"){labels.Add("成本分类");controls.Add(category);}if(kind=="contract"||kind=="cash"){labels.Add("收支方向");controls.Add(dir);}if(kind=="request"||kind=="cash"){labels.Add("业务模式");controls.Add(mode);}
   // Settlement adds both retention and prepayment-offset amounts; advanceLimit appears only for
   // contracts.
   if(kind=="contract"||kind=="expense")add("party","合同对方 / 收款方",false);if(Array.IndexOf(new[]{"contract","settlement","expense","cash","invoice"},kind)>=0)add("ref","合同 / 来源 / 流水 / 发票编号",false);if(kind=="contract")add("advanceLimit","预收预付限额（元）",true);if(kind=="settlement"){add("retention","质保金（元）",true);add("offset","预付款抵扣（元）",true);}
   // Only finance records whose draft has a non-null "approved" value are offered, and a
   // previously saved source is reselected by matching its id.
   ComboBox source=null;if(Array.IndexOf(new[]{"change","settlement","release","request","cash","invoice","reversal"},kind)>=0){source=RecordChoices("finance",r=>Api.Obj(r)["approved"]!=null);if(original.ContainsKey("source")) foreach(var c in source.Items) if(Id(((Row)c).Data)==Convert.ToString(original["source"])) source.SelectedItem=c;labels.Add("已批准来源单据（主机核验类型及余额）");controls.Add(source);}
   // The note field is added for every kind, after the kind-specific inputs.
   if(kind=="expense"||kind=="settlement")add("overReason","超预算说明（超出时必填）",false);add("note","业务说明 / 原因",false);
   // A new entry is created with its kind; a draft is saved under its id. Only the inputs this kind shows are sent.
   Func<Dictionary<string,object>> collect=()=>{var values=fields.ToDictionary(p=>p.Key,p=>(object)p.Value.Text.Trim());values["date"]=date.Value.ToString("yyyy-MM-dd");if(controls.Contains(discipline))values["discipline"]=discipline.Text;if(controls.Contains(category))values["category"]=category.Text;if(controls.Contains(dir))values["direction"]=dir.SelectedIndex==1?"in":"out";if(controls.Contains(mode))values["mode"]=mode.SelectedIndex==1?"advance":"settle";if(source!=null)values["source"]=Id(Choice(source));return values;};
   // collect runs inside the callback, so it reads the inputs as they stand when the user
   // confirms.
   if(await SubmitFields("填写财务单据","金额最多两位小数；来源、额度、重复编号和权限以主机校验结果为准。","确认保存财务单据",labels.ToArray(),controls.ToArray(),()=>rec==null?SendWorkflow("ledger.create",new{kind,fields=collect()}):SendWorkflow("ledger.save",new{id=Id(rec),fields=collect()})))return;
  }

  /// <summary>
  /// An input of one finance field; an amount (dec) takes yuan with at most two decimals.
  /// </summary>
  TextBox Field(string key,bool dec){return new TextBox{Name=key,MaxLength=dec?16:2000,TextAlign=dec?HorizontalAlignment.Right:HorizontalAlignment.Left};}

  /// <summary>
  /// Any failure in fetching, checking or decoding is caught below, so this async void method does
  /// not throw to its caller.
  /// </summary>
  async void LoadPhoto(DataGridView grid, DataGridViewRow row, object file)
  {
   try
   {
    var bytes = await api.Bytes("/api/projects/" + Id(project) + "/files/" + Id(file) + "?inline=1", "GET", null, "application/json", null, false, default(CancellationToken));
    // Both the hash and the byte length must match the file's record; a mismatch is handled like a
    // download failure.
    if (Api.Hash(bytes) != Api.Str(file, "hash") || bytes.LongLength != Convert.ToInt64(Map(file)["size"]))
     throw new Exception("照片校验失败");
    using (var stream = new MemoryStream(bytes))
    using (var image = Image.FromStream(stream))
    {
     // The grid may be disposed or the row removed while the download is awaited, so the row is
     // checked first; the Bitmap copy keeps the picture usable after the stream and image are
     // disposed.
     if (!grid.IsDisposed && row.DataGridView == grid)
      row.Cells[1].Value = new Bitmap(image);
    }
   }
   catch
   {
    // On failure the cell keeps no picture and gets a tooltip pointing to the original attachment.
    if (!grid.IsDisposed && row.DataGridView == grid)
     row.Cells[1].ToolTipText = "照片读取未完成，请从附件核对原件。";
   }
  }
 }
}
