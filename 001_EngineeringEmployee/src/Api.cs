/*
 * Client for an employee app that talks either to a loopback business address over plain HTTP or
 * to a remote host over HTTPS pinned by a certificate SHA-256. Import and BundledConnection check
 * a connection profile before it is used as Profile. Every request runs through Bytes, then
 * UiPendingJournal.Run, the retry loop in BytesCore, the diagnostics wrapper BytesOnce, and
 * finally BytesOnceMeasuredCore. That last method checks the profile, builds the HttpWebRequest
 * with CSRF, revision and device-signature headers, and reads a size-capped response. Cookies and
 * Csrf carry the session across calls until ClearSession resets them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace Engineering.Employee {
public sealed class Api {
  /// <summary>
  /// One serializer is shared by every instance; its JSON length limit is 16777216 characters (16
  /// MiB).
  /// </summary>
  public static readonly JavaScriptSerializer Json=new JavaScriptSerializer{MaxJsonLength=16777216};
  private readonly string localOrigin;
  internal string BusinessIdentity,PendingStoragePath;
  public CookieContainer Cookies=new CookieContainer();public string ExpectedOrigin,Csrf;public Connection Profile;
  public Api(){}
  internal Api(string address){Uri u;if(!Uri.TryCreate(address,UriKind.Absolute,out u)||u.Scheme!="http"||(u.Host!="127.0.0.1"&&u.Host!="localhost")||u.UserInfo!=""||u.GetLeftPart(UriPartial.Authority)!=address)throw new Exception("本机业务地址无效。");localOrigin=address;ExpectedOrigin=address;Profile=new Connection{origin=address};}
  public static string Hex(byte[] b){return BitConverter.ToString(b).Replace("-","").ToLowerInvariant();}
  /// <summary>
  /// Each byte takes two characters, so an odd trailing character is ignored, and a non-hex pair
  /// makes Convert.ToByte throw.
  /// </summary>
  public static byte[] Unhex(string s){var b=new byte[s.Length/2];for(int i=0;i<b.Length;i++)b[i]=Convert.ToByte(s.Substring(i*2,2),16);return b;}
  public static string Hash(byte[] b){using(var h=SHA256.Create())return Hex(h.ComputeHash(b));}
  public static Dictionary<string,object> Obj(object o){return (Dictionary<string,object>)o;}
  /// <summary>
  /// A missing or null key yields "" rather than null; a non-dictionary argument throws an invalid
  /// cast.
  /// </summary>
  public static string Str(object o,string k){var d=Obj(o);return d.ContainsKey(k)&&d[k]!=null?Convert.ToString(d[k]):"";}
  public static object[] Arr(object o){return o as object[]??new object[0];}
  public static string Sign(string secret,string id,string at,string nonce,string method,string path,byte[] bytes){
    // The signed text joins a fixed label, device id, timestamp, nonce, method, path and body hash
    // with newlines. The key is the hex-decoded secret, so any change in order or content changes
    // every signature.
    using(var mac=new HMACSHA256(Unhex(secret)))return Hex(mac.ComputeHash(Encoding.UTF8.GetBytes(String.Join("\n",new String[]{"engineering-device-v1",id,at,nonce,method,path,Hash(bytes)}))));}
  /// <summary>
  /// The text is parsed twice: as a raw dictionary for product, format, certificate and expiresAt,
  /// and as a typed Connection for origin and pin. The origin must be bare HTTPS and the pin
  /// exactly 64 characters.
  /// </summary>
  public static Connection Import(string text){var raw=Obj(Json.DeserializeObject(text));var c=Json.Deserialize<Connection>(text);Uri u;if(Str(raw,"product")!="engineering-employee"||Convert.ToInt32(raw["format"])!=1||!Uri.TryCreate(c.origin,UriKind.Absolute,out u)||u.Scheme!="https"||u.GetLeftPart(UriPartial.Authority)!=c.origin||u.UserInfo!=""||c.certificateSha256==null||c.certificateSha256.Length!=64)throw new Exception("邀请文件无效，请向主机管理员重新领取。");
    // PEM armour and line breaks are stripped before base64 decoding. The DER bytes must hash to
    // the pin, and the certificate must be inside its validity window now.
    var p=Str(raw,"certificate").Replace("-----BEGIN CERTIFICATE-----","").Replace("-----END CERTIFICATE-----","").Replace("\r","").Replace("\n","");byte[] der;using(var cert=new X509Certificate2(Convert.FromBase64String(p))){der=cert.RawData;if(Hash(der)!=c.certificateSha256||cert.NotAfter.ToUniversalTime()<DateTime.UtcNow||cert.NotBefore.ToUniversalTime()>DateTime.UtcNow)throw new Exception("邀请中的 HTTPS 证书校验失败。");}
    // expiresAt is compared as Unix milliseconds.
    if(Convert.ToInt64(raw["expiresAt"])<DateTimeOffset.UtcNow.ToUnixTimeMilliseconds())throw new Exception("邀请已经过期，请重新领取。");return c;}
  public static Connection BundledConnection(string file){
    if(!File.Exists(file))throw new Exception("安装包缺少主机连接资料，请重新下载员工端。");var c=Json.Deserialize<Connection>(File.ReadAllText(file,Encoding.UTF8));Uri u;
    if(c==null||!Uri.TryCreate(c.origin,UriKind.Absolute,out u)||u.Scheme!="https"||u.UserInfo!=""||u.GetLeftPart(UriPartial.Authority)!=c.origin||!Regex.IsMatch(c.certificateSha256??"", "^[a-f0-9]{64}$"))
      throw new Exception("安装包中的主机连接资料无效。");
    // Only origin and pin are copied, so any id or secret in the bundled file is dropped. The pin
    // check above requires lowercase hex, the form Hex produces.
    return new Connection{origin=c.origin,certificateSha256=c.certificateSha256};}
  public Task<byte[]> Bytes(string path,string method="GET",byte[] body=null,string content="application/json",string revision=null,bool verifyDownload=false,CancellationToken cancellation=default(CancellationToken)){
    return UiPendingJournal.Run(this,path,method,body,()=>BytesCore(path,method,body,content,revision,verifyDownload,cancellation));}
  private async Task<byte[]> BytesCore(string path,string method="GET",byte[] body=null,string content="application/json",string revision=null,bool verifyDownload=false,CancellationToken cancellation=default(CancellationToken)){
    // Only an ApiFailure is offered to RetryPolicy; any other exception leaves the loop at once.
    // The delay between attempts honours cancellation.
    int attempt=1;while(true){try{
      return await BytesOnce(path,method,body,content,revision,verifyDownload,cancellation);}
      catch(ApiFailure error){if(!RetryPolicy.ShouldRetry(method,error.StatusCode,attempt))throw;}
      await Task.Delay(RetryPolicy.DelayMsFor(attempt),cancellation);attempt++;}}
  private async Task<byte[]> BytesOnce(string path,string method,byte[] body,string content,string revision,bool verifyDownload,CancellationToken cancellation){
    // RequestFinished runs on every path, while RequestSucceeded runs only when no exception was
    // thrown.
    var loadProbe=LoadDiagnostics.RequestStarted(path,method);try{
    var result=await BytesOnceMeasuredCore(path,method,body,content,revision,verifyDownload,cancellation,loadProbe);
    LoadDiagnostics.RequestSucceeded(loadProbe);return result;}
    finally{LoadDiagnostics.RequestFinished(loadProbe);}}
  private async Task<byte[]> BytesOnceMeasuredCore(string path,string method,byte[] body,string content,string revision,bool verifyDownload,CancellationToken cancellation,LoadDiagnostics.Request loadProbe){
    cancellation.ThrowIfCancellationRequested();
    if(Profile==null)throw new Exception("请先导入管理员提供的接入邀请。");
    if(ExpectedOrigin!=null&&Profile.origin!=ExpectedOrigin)throw new Exception("当前员工登记属于另一台主机，请导入本平台的个人邀请；旧登记文件保留至确认更换。");
    // A local-origin client may use only /api/ paths and an unsigned profile.
    if(localOrigin!=null&&(Profile.origin!=localOrigin||!path.StartsWith("/api/")||Profile.id!=null))throw new Exception("本机业务连接不能用于远程设备登记。");
    if(localOrigin==null&&(new Uri(Profile.origin).Scheme!="https"||String.IsNullOrEmpty(Profile.certificateSha256)))throw new Exception("员工远程连接必须使用经过核验的 HTTPS。");
    if(!path.StartsWith("/api/")&&!path.StartsWith("/device/"))throw new Exception("请求路径无效。");
    if(body==null)body=new byte[0];
    var q=(HttpWebRequest)WebRequest.Create(Profile.origin+path);q.Method=method;
    // Grouping connections by pin keeps pooled connections for different pins apart.
    q.ConnectionGroupName="engineering-"+Profile.certificateSha256;
    // Redirects and proxies are off. Timeouts are 120 s for verified downloads and 55 s otherwise,
    // the same figures passed to RequestDeadline below.
    q.AllowAutoRedirect=false;q.Proxy=null;q.CookieContainer=Cookies;if(localOrigin==null)PersonalVpnRequestSource.Configure(q);q.Timeout=verifyDownload?120000:55000;q.ReadWriteTimeout=verifyDownload?120000:55000;
    q.ServerCertificateValidationCallback=new RemoteCertificateValidationCallback(ValidateCertificate);
    if(method!="GET"){q.ContentType=content;q.Headers["Origin"]=Profile.origin;}
    if(Csrf!=null)q.Headers["X-CSRF-Token"]=Csrf;
    if(revision!=null)q.Headers["X-Project-Revision"]=revision;
    // The nonce is 16 random bytes, giving 32 hex characters. A null body was replaced by an empty
    // array above, so its hash is that of zero bytes.
    if(Profile.id!=null){var at=DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString();string nonce;using(var r=RandomNumberGenerator.Create()){var bytes=new byte[16];r.GetBytes(bytes);nonce=Hex(bytes);}
      q.Headers["X-Engineering-Device"]=Profile.id;q.Headers["X-Engineering-Time"]=at;q.Headers["X-Engineering-Nonce"]=nonce;q.Headers["X-Engineering-Content-SHA256"]=Hash(body);q.Headers["X-Engineering-Signature"]=Sign(Profile.secret,Profile.id,at,nonce,method,path,body);}
    try{
      var result=await RequestDeadline.Run(async delegate(CancellationToken token,long deadline){
        if(method!="GET"){
          q.ContentLength=body.Length;using(var s=await q.GetRequestStreamAsync()){RequestDeadline.ThrowIfExpired(deadline,token);await s.WriteAsync(body,0,body.Length);}}
        HttpWebResponse response;
        try{response=(HttpWebResponse)await q.GetResponseAsync();}
        catch(WebException error){
          if(error.Response==null)throw new Exception("连接失败：请检查私人网络、主机状态、电脑时间及 HTTPS 证书。");
          response=(HttpWebResponse)error.Response;}
        using(response){
        if(loadProbe!=null)LoadDiagnostics.Response(loadProbe,(int)response.StatusCode,response.Headers["Server-Timing"]);
        using(var raw=response.GetResponseStream())
        using(MemoryStream ms=new MemoryStream()){
          byte[] chunk=new byte[65536];int read;
          // The cap is 220 MiB (230686720 bytes) and is checked before each chunk is appended, so
          // the buffer never goes past it.
          while((read=await raw.ReadAsync(chunk,0,chunk.Length))>0){RequestDeadline.ThrowIfExpired(deadline,token);if(ms.Length+read>220L*1024*1024)throw new Exception("文件超过客户端传输上限。");ms.Write(chunk,0,read);}
          RequestDeadline.ThrowIfExpired(deadline,token);
          // With redirects disabled, any 3xx status also becomes an ApiFailure.
          byte[] all=ms.ToArray();if((int)response.StatusCode>=300)throw ApiFailure.FromResponse((int)response.StatusCode,all);
          if(verifyDownload){string hash=response.Headers["X-Content-SHA256"];
            // The header hash is compared case-insensitively, and Content-Length must be present
            // and equal the bytes read.
            if(!Regex.IsMatch(hash??"","^[a-fA-F0-9]{64}$")||!String.Equals(Hash(all),hash,StringComparison.OrdinalIgnoreCase)||response.ContentLength<0||response.ContentLength!=all.LongLength)throw new Exception("导出文件大小或哈希校验失败，未保存。");}
          return all;}}},verifyDownload?120000:55000,cancellation,q.Abort);
      // Cancellation is checked before timeout. A timeout gets a message warning that the outcome
      // is unknown, and a WebException without a response is reported as a connection failure.
      if(result.Cancelled)throw new OperationCanceledException(cancellation);if(result.TimedOut)throw new Exception("请求超过客户端等待上限，结果未确认；请刷新业务记录后再决定是否重试，不要直接重复提交。");if(result.Failure!=null){var web=result.Failure as WebException;if(web!=null&&web.Response==null)throw new Exception("连接失败：请检查私人网络、主机状态、电脑时间及 HTTPS 证书。");throw result.Failure;}
      return result.Value;}
    catch(Exception ex){
      // Caller cancellation takes priority over any other failure. A remaining WebException is
      // reported as an interruption after which the operation may have reached the host.
      if(cancellation.IsCancellationRequested)throw new OperationCanceledException(cancellation);
      if(ex is WebException)throw new Exception("连接中断。操作可能已经送达，请刷新业务记录后再决定是否重试。");
      throw;}}
  /// <summary>
  /// A non-null body means POST of its JSON form and a null body means GET; the response is always
  /// parsed as JSON.
  /// </summary>
  public async Task<object> Call(string path,object body=null){var bytes=await Bytes(path,body==null?"GET":"POST",body==null?null:Encoding.UTF8.GetBytes(Json.Serialize(body)));return Json.DeserializeObject(Encoding.UTF8.GetString(bytes));}
  /// <summary>
  /// Profile is kept, so the same host can be used again after logging back in.
  /// </summary>
  public void ClearSession(){LoadDiagnostics.ClearContext();Cookies=new CookieContainer();Csrf=null;BusinessIdentity=null;}
  internal async Task<bool> LogoutForApplicationExit(CancellationToken token){
    try{var raw=await Bytes("/api/logout","POST",Encoding.UTF8.GetBytes("{}"),"application/json",null,false,token);
      var payload=Json.DeserializeObject(Encoding.UTF8.GetString(raw)) as Dictionary<string,object>;
      // Success requires a boolean ok equal to true in the response.
      object ok;return payload!=null&&payload.TryGetValue("ok",out ok)&&ok is bool&&(bool)ok;}
    catch(ApiFailure error){if(error.StatusCode==401)return true;throw;}}
  bool ValidateCertificate(object sender,X509Certificate cert,X509Chain chain,SslPolicyErrors errors){
    // Of the TLS policy errors, only name mismatch or a missing certificate reject the connection;
    // chain errors are not checked. Acceptance then depends on the pin and the current validity
    // window.
    if(cert==null||(errors&SslPolicyErrors.RemoteCertificateNameMismatch)!=0||(errors&SslPolicyErrors.RemoteCertificateNotAvailable)!=0)return false;using(var c=new X509Certificate2(cert))return Hash(c.RawData)==Profile.certificateSha256&&c.NotBefore.ToUniversalTime()<=DateTime.UtcNow&&c.NotAfter.ToUniversalTime()>DateTime.UtcNow;}
}
}
