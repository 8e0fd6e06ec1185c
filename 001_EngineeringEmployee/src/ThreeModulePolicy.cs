/*
 * Rules over the loosely typed rows the client receives as string-keyed dictionaries. They cover
 * search filters, display names for stock types and document states, and permission checks for
 * creating, editing and reviewing documents on a task. They also format quantities, compute the
 * returnable balance of issued material, build export file names, and check that a loaded view
 * still belongs to the current project and user. Text is the common accessor, so a missing key, a
 * null value or a non-dictionary row reads as an empty string. Quantities are stored as integer
 * thousandths and divided by 1000 only for display or comparison.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Engineering.Employee {
/// <summary>
/// Limits of one structured field: a name of 1 to 80 characters and a value of at most 20000.
/// </summary>
public static class StructuredField {
 public static void Check(string key,object value){
  // A null value counts as empty. The length limit applies to the value's invariant-culture text,
  // so a number is measured by its characters.
  if(string.IsNullOrEmpty(key)||key.Length>80||Convert.ToString(value??"",CultureInfo.InvariantCulture).Length>20000)throw new Exception("字段名称为空、过长或内容超过 20000 字。未提交。");
 }
}
public static class FormParts {
 public enum Disposition { None, Submit, ExplicitException }
}
public static class ThreeModulePolicy {
 public static string Text(object value,string key){
  var row=value as Dictionary<string,object>; if(row==null||!row.ContainsKey(key)||row[key]==null)return "";
  return Convert.ToString(row[key]);
 }
 public static bool Match(object row,string q,params string[] keys){
  // An empty query matches every row; otherwise a case-insensitive substring in any listed field
  // is enough.
  return q=="" || keys.Any(k=>Text(row,k).IndexOf(q,StringComparison.OrdinalIgnoreCase)>=0);
 }
 public static bool StockType(string view,string type){return view=="all" || view==type;}
 public static bool StockQuery(object doc,string query){
  var row=doc as Dictionary<string,object>;
  var items=row!=null && row.ContainsKey("items") ? Api.Arr(row["items"]) : new object[0];
  var text="";
  foreach(var item in items)text+=" "+Text(item,"name")+" "+Text(item,"spec");
  string combined=Text(doc,"number")+" "+Text(doc,"handler")+" "+Text(doc,"confirmer")+" "+Text(doc,"returnOfNumber")+text;
  // Unlike Match, this search is case-sensitive. It covers the document number, handler,
  // confirmer, returned document number and every item's name and spec.
  return query=="" || combined.Contains(query);
 }
 public static bool MaterialQuery(object material,string query){
  return query=="" || (Text(material,"name")+" "+Text(material,"spec")).Contains(query);
 }
 public static string StockName(string type){return type=="in"?"入库":type=="out"?"出库":type=="return"?"退料":type=="labor"?"劳保发放":type;}
 public static string DocState(string value){return value=="draft"?"草稿":value=="review"?"待审核":value=="returned"?"已退回":value=="archived"?"已归档":value;}
 public static bool Published(object value){
  var row=value as Dictionary<string,object>;
  return row!=null && row.ContainsKey("active") && Convert.ToBoolean(row["active"]) && row.ContainsKey("versions") && Api.Arr(row["versions"]).Length>0;
 }
 public static bool Handles(object task,string user,IEnumerable<string> roles){
  // Only the task's owner, holding the executor or manager role, handles a task, and only while it
  // is not closed.
  return task!=null && Text(task,"owner")==user && (roles.Contains("executor")||roles.Contains("manager")) && Text(task,"status")!="closed";
 }
 public static bool CanCreateDocument(object task,string user,IEnumerable<string> roles){return Handles(task,user,roles);}
 public static bool CanEditDocument(object doc,object task,string user,IEnumerable<string> roles){
  // A manager who does not own the task may still edit, but only while the document is a draft or
  // has been returned.
  return task!=null && Text(task,"status")!="closed" && (Handles(task,user,roles)||roles.Contains("manager")) &&
   (Text(doc,"status")=="draft"||Text(doc,"status")=="returned");
 }
 public static bool CanReviewDocument(object doc,object task,string user,IEnumerable<string> roles){
  var row=doc as Dictionary<string,object>;
  var versions=row!=null && row.ContainsKey("versions") ? Api.Arr(row["versions"]) : new object[0];
  // The reviewer must be neither the task owner nor the author of the latest version. The
  // versions.Length check comes before the index, so an empty list never reaches
  // versions[Length-1].
  return task!=null && Text(task,"status")!="closed" && Text(doc,"status")=="review" &&
   (roles.Contains("manager")||roles.Contains("reviewer")) && Text(task,"owner")!=user && versions.Length>0 &&
   Text(versions[versions.Length-1],"by")!=user;
 }
 public static string Quantity(object row,string key){
  var values=row as Dictionary<string,object>;
  if(values==null || !values.ContainsKey(key))return "—";
  // Stored values are thousandths: 1500 shows as 1.5 and 2000 as 2, because the format drops
  // trailing zeros.
  decimal value=Convert.ToDecimal(values[key],CultureInfo.InvariantCulture)/1000m;
  return value.ToString("0.###",CultureInfo.InvariantCulture);
 }
 /// <summary>
 /// What may still be returned of a material against an issue document: its quantity there less every
 /// return already recorded against it that is not itself reversed, in units (stored thousandths / 1000).
 /// </summary>
 public static decimal ReturnBalance(object[] documents,object source,object material){
  if(source==null||material==null)return 0m;
  string sourceId=Text(source,"id"),materialId=Text(material,"id");
  // Example: an issue with lines of 3000 and 2000 for the material, plus unreversed returns of
  // 1000 and 500, leaves (5000 - 1500) / 1000 = 3.5. A reversed return no longer counts.
  decimal returned=documents.Where(d=>Text(d,"type")=="return"&&Text(d,"returnOf")==sourceId&&Text(d,"reversedBy")=="").Sum(d=>Lines(d,materialId));
  return (Lines(source,materialId)-returned)/1000m;
 }
 public static bool ReturnableMaterial(object[] documents,object source,object material){return ReturnBalance(documents,source,material)>0m;}
 static decimal Lines(object document,string material){
  var row=document as Dictionary<string,object>;
  // Sums every line of that material in the document, treating a blank quantity as 0.
  return (row!=null&&row.ContainsKey("items")?Api.Arr(row["items"]):new object[0]).Where(i=>Text(i,"material")==material).Sum(i=>Convert.ToDecimal(Text(i,"quantity")==""?"0":Text(i,"quantity"),CultureInfo.InvariantCulture));
 }
 public static string ExportName(string value,string format){
  string name=value??"";
  // Example: " a/b. " with format csv becomes "a_b.csv". The slash is replaced, the spaces
  // trimmed, then the trailing dot removed.
  foreach(char invalid in Path.GetInvalidFileNameChars())name=name.Replace(invalid,'_');
  name=name.Trim().TrimEnd('.');
  if(name=="")name="授权记录";
  // Truncation runs after the fallback name, so the stem never exceeds 120 characters before the
  // extension is added.
  if(name.Length>120)name=name.Substring(0,120);
  return name+"."+(format=="print"?"html":format);
 }
 public static bool SameReadContext(string expectedProject,string expectedUser,string currentProject,string currentUser,
  string selectedProject,string returnedProject){
  // A null returned project means the response named none and is accepted. An empty expected
  // project or user never matches.
  return expectedProject!="" && expectedUser!="" && expectedProject==currentProject && expectedUser==currentUser &&
   expectedProject==selectedProject && (returnedProject==null || expectedProject==returnedProject);
 }
 /// <summary>
 /// The command an acceptance status button sends: "submit_for_review" submits it, any other status
 /// is sent as its own acceptance action, whoever renders it.
 /// </summary>
 public static string RenderedStatusAction(string status,bool templateAdmin){
  return "acceptance."+(status=="submit_for_review"?"submit":status);
 }
 /// <summary>
 /// Without a supplement file an acceptance goes on only with the explicit exception text.
 /// </summary>
 public static FormParts.Disposition SupplementaryAcceptanceDisposition(bool exception){return exception?FormParts.Disposition.ExplicitException:FormParts.Disposition.Submit;}
 public static bool ShouldRequestSupplement(bool exception){return exception;}
 public const string SupplementaryExceptionText="未上传补充材料：按例外说明继续办理，补充材料须在最终验收前补齐。";
 public static bool ValidQuantity(string value){
  decimal amount;
  // Accepts up to seven integer digits and three decimals, and the amount must be above zero: 12.5
  // passes, while 0.000 and 1,000 fail.
  return Regex.IsMatch(value ?? "",@"^\d{1,7}(\.\d{1,3})?$") && decimal.TryParse(value,NumberStyles.AllowDecimalPoint,
   CultureInfo.InvariantCulture,out amount) && amount>0m;
 }
}
}
