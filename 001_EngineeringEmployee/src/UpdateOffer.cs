/*
 * Reads the update manifest and picks the one Windows employee package that is newer than the
 * installed version. Parse checks the installed version, the manifest's size and shape, and each
 * matching row's file name, hash and byte count. It throws FormatException with a code on any
 * violation and returns null when nothing newer exists. Key names an offer by version and hash,
 * which Deferred compares against a stored postponement.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Engineering.Employee {
sealed class UpdateOffer {
 internal string Version;
 internal string File;
 internal string Sha256;
 internal long Bytes;
 internal static int[] VersionParts(string value){
  // A version is three dot-separated numbers from 0 to 9999 without leading zeros, so "1.02.0" and
  // "1.2" are rejected.
  if(!Regex.IsMatch(value??"","^(0|[1-9][0-9]{0,3})\\.(0|[1-9][0-9]{0,3})\\.(0|[1-9][0-9]{0,3})$"))
   throw new FormatException("UPDATE_VERSION");
  var parts=value.Split('.');return new[]{Int32.Parse(parts[0]),Int32.Parse(parts[1]),Int32.Parse(parts[2])};
 }
 internal static int Compare(string a,string b){
  var left=VersionParts(a);var right=VersionParts(b);
  // Parts compare numerically, so 1.10.0 is newer than 1.9.5.
  for(int i=0;i<3;i++)if(left[i]!=right[i])return left[i].CompareTo(right[i]);
  return 0;
 }

 internal static UpdateOffer Parse(string json,string installed){
  // The installed version is checked first, so a malformed one fails even when the manifest is
  // valid.
  VersionParts(installed);
  if(json==null || json.Length>65536)throw new FormatException("UPDATE_MANIFEST_SIZE");
  var serializer=new JavaScriptSerializer(){MaxJsonLength=65536,RecursionLimit=12};
  var values=serializer.DeserializeObject(json) as Dictionary<string,object>;
  if(values==null || !values.ContainsKey("files"))throw new FormatException("UPDATE_MANIFEST");
  var rows=values["files"] as object[];
  if(rows==null || rows.Length>32)throw new FormatException("UPDATE_FILES");
  UpdateOffer found=null;
  foreach(var raw in rows){
   var row=raw as Dictionary<string,object>;
   if(row==null)throw new FormatException("UPDATE_ROW");
   if(Text(row,"kind")!="employee" || Text(row,"platform")!="windows")continue;
   if(found!=null)throw new FormatException("UPDATE_DUPLICATE_PLATFORM");
   string version=Text(row,"version");
   VersionParts(version);
   string file=Text(row,"file");
   string sha=Text(row,"sha256");
   object rawBytes;
   // The file name must embed the row's own version, the hash must be 64 lowercase hex digits, and
   // bytes must be an integer, so a fractional or quoted size fails.
   if(file!="EngineeringEmployee-windows-"+version+".zip" || !Regex.IsMatch(sha,"^[a-f0-9]{64}$") ||
      !row.TryGetValue("bytes",out rawBytes) || !(rawBytes is int || rawBytes is long))
    throw new FormatException("UPDATE_PACKAGE");
   long bytes=Convert.ToInt64(rawBytes);
   // Package sizes from 1 byte up to 220 MiB are accepted.
   if(bytes<1 || bytes>220L*1024L*1024L)throw new FormatException("UPDATE_PACKAGE_SIZE");
   found=new UpdateOffer{Version=version,File=file,Sha256=sha,Bytes=bytes};
  }
  if(found==null)throw new FormatException("UPDATE_EMPLOYEE_MISSING");
  return Compare(found.Version,installed)<=0?null:found;
 }
 static string Text(Dictionary<string,object> row,string key){
  object value;return row.TryGetValue(key,out value) && value is string?(string)value:"";
 }
 internal string Key {get{return Version+":"+Sha256;}}
 internal string DownloadUrl {get{return DownloadBase+File;}}
 internal static string ManifestUrl {get{return DownloadBase+"manifest.json";}}
 /// <summary>
 /// The downloads folder; the ENGINEERING_UPDATE_BASE environment variable points it elsewhere
 /// (for example http://127.0.0.1:5080/downloads/ for the stand-in host).
 /// </summary>
 static string DownloadBase {get{return Environment.GetEnvironmentVariable("ENGINEERING_UPDATE_BASE")??"https://updates.example/downloads/";}}

 internal static bool Deferred(UpdateOffer offer,string key,long until,long now){
  // A deferral holds only for the same version and hash, and only while until is ahead of now by
  // at most 43200000. A new package or a far-future stamp therefore shows the offer again.
  return offer!=null && offer.Key==key && until>now && until-now<=43200000L;
 }
}
}
