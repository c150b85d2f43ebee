/*
 * Fetches a signed update manifest from the build's origin and decides whether it describes a
 * newer release. It can then download and verify the installer. `Check` reads at most 64 KiB,
 * verifies an RSA SHA-256 signature over the payload with the built-in public key, and then
 * validates every field. `Download` and `VerifyFile` rely on the size and hash from that validated
 * `UpdateInfo`. Every request goes through `Request`, which keeps it on the origin over HTTPS.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Feijian {
 internal static class Updates {
  private static readonly string Root=BuildConfig.Origin.TrimEnd('/');
  internal const string CurrentVersion="1.4.2";
  internal const int CurrentBuild=10;
  private static HttpWebRequest Request(string path){
   // This setting is process-wide, so it affects every later request too.
   ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
   // A path that would change the scheme, host or port, or add user info, throws before any
   // request is made.
   var uri=new Uri(Root+path); var origin=new Uri(Root); if(uri.Scheme!=Uri.UriSchemeHttps||uri.Authority!=origin.Authority||uri.UserInfo.Length!=0) throw new Exception("更新地址无效。");
   // Redirects are not followed, and a 3xx reaches callers as a non-200 status. With decompression
   // off, byte counts and `ContentLength` describe the raw body.
   var req=(HttpWebRequest)WebRequest.Create(uri); req.AllowAutoRedirect=false; req.Timeout=15000; req.ReadWriteTimeout=30000; req.AutomaticDecompression=DecompressionMethods.None; return req;
  }
  /// <summary>
  /// Throws as soon as the running total would pass `max`: with 65536, exactly 65536 bytes succeed
  /// and 65537 throw.
  /// </summary>
  private static byte[] ReadLimited(Stream input,int max){
   using(var memory=new MemoryStream()){var buffer=new byte[4096];int n;while((n=input.Read(buffer,0,buffer.Length))>0){if(memory.Length+n>max)throw new Exception("更新信息过大。");memory.Write(buffer,0,n);}return memory.ToArray();}
  }
  internal static UpdateInfo Parse(byte[] envelope){return ParseForVersion(envelope,CurrentVersion,CurrentBuild);}
  internal static UpdateInfo ParseForVersion(byte[] envelope,string installedVersion,int installedBuild){
   var serializer=new JavaScriptSerializer{MaxJsonLength=65536};
   var outer=serializer.Deserialize<UpdateEnvelope>(Encoding.UTF8.GetString(envelope));
   if(outer==null||outer.payload==null||outer.signature==null) throw new Exception("更新签名缺失。");
   var payload=Convert.FromBase64String(outer.payload);var signature=Convert.FromBase64String(outer.signature);
   using(var rsa=new RSACryptoServiceProvider()){
    rsa.ImportParameters(new RSAParameters{Modulus=Convert.FromBase64String(BuildConfig.UpdateModulus),Exponent=Convert.FromBase64String(BuildConfig.UpdateExponent)});
    // The signature is checked over the raw payload bytes before any payload field is read.
    if(!rsa.VerifyData(payload,CryptoConfig.MapNameToOID("SHA256"),signature))throw new Exception("更新签名校验失败。");
   }
   // The strict decoder throws on invalid UTF-8 instead of substituting characters.
   var info=serializer.Deserialize<UpdateInfo>(new UTF8Encoding(false,true).GetString(payload));
   Version latest,installed;
   // The version must be exactly three plain numbers without leading zeros (`Revision` -1 means no
   // fourth part). The path must equal `/updates/Feijian-<version>.msi`, the size must fall
   // between 1 byte and 500 MiB, and the hash must be 64 lowercase hex characters.
   if(info==null||info.schema!=1||info.platform!="windows"||!Version.TryParse(info.version,out latest)||!Version.TryParse(installedVersion,out installed)||latest.Revision!=-1||latest.Build<0||!Regex.IsMatch(info.version,"^(0|[1-9][0-9]*)\\.(0|[1-9][0-9]*)\\.(0|[1-9][0-9]*)$")||info.build<1||info.size<=0||info.size>500L*1024*1024||info.sha256==null||!Regex.IsMatch(info.sha256,"^[0-9a-f]{64}$")||info.path==null||!Regex.IsMatch(info.path,"^/updates/Feijian-[0-9]+\\.[0-9]+\\.[0-9]+\\.msi$")||info.path!="/updates/Feijian-"+info.version+".msi"||info.notes==null||info.notes.Length>4000)throw new Exception("更新信息格式无效。");
   int compare=latest.CompareTo(installed);
   // Version and build must move together. With 1.4.2 build 10 installed, 1.5.0 build 11 is
   // returned, 1.5.0 build 10 throws, and 1.4.2 build 10 returns null.
   if((compare>0&&info.build<=installedBuild)||(compare<0&&info.build>=installedBuild)||(compare==0&&info.build!=installedBuild))throw new Exception("更新版本与构建号不一致。");
   return compare>0?info:null;
  }
  internal static UpdateInfo Check(){
   using(var response=(HttpWebResponse)Request("/updates/windows.json").GetResponse()){
    // Any status other than 200 fails, including unfollowed redirects.
    if(response.StatusCode!=HttpStatusCode.OK)throw new Exception("更新服务不可用。");
    using(var stream=response.GetResponseStream())return Parse(ReadLimited(stream,65536));
   }
  }
  /// <summary>
  /// Writes to a fresh folder named with a new GUID, reporting percent progress. On any failure it
  /// removes the partial file and folder, ignoring cleanup errors, and rethrows the original
  /// exception.
  /// </summary>
  internal static string Download(UpdateInfo info,Action<int> progress){
   string root=Path.Combine(Path.GetTempPath(),"Feijian-updates",Guid.NewGuid().ToString("N"));
   Directory.CreateDirectory(root);
   string file=Path.Combine(root,"Feijian-"+info.version+".msi");
   try{
    using(var response=(HttpWebResponse)Request(info.path).GetResponse()){
     // When the server declares a length, a mismatch fails before any byte is written.
     if(response.StatusCode!=HttpStatusCode.OK||(response.ContentLength>=0&&response.ContentLength!=info.size))throw new Exception("安装包大小不符。");
     using(var input=response.GetResponseStream())using(var output=new FileStream(file,FileMode.CreateNew,FileAccess.Write,FileShare.None)){
      using(var hash=SHA256.Create()){
       var buffer=new byte[65536];long total=0;int n;
       // Stops once the total exceeds the expected size. Because the size is at most 500 MiB,
       // `total*100` cannot overflow a long: 32768 of 131072 bytes reports 25.
       while((n=input.Read(buffer,0,buffer.Length))>0){total+=n;if(total>info.size)throw new Exception("安装包大小不符。");output.Write(buffer,0,n);hash.TransformBlock(buffer,0,n,buffer,0);progress((int)(total*100/info.size));}
       hash.TransformFinalBlock(new byte[0],0,0);
       if(total!=info.size||BitConverter.ToString(hash.Hash).Replace("-","").ToLowerInvariant()!=info.sha256)throw new Exception("安装包校验失败。");
      }
     }
    }
    return file;
   }catch{
    try{if(File.Exists(file))File.Delete(file);Directory.Delete(root);}catch{}
    throw;
   }
  }
  /// <summary>
  /// Re-hashes a previously downloaded file. The length check runs first, so a wrong size skips
  /// hashing.
  /// </summary>
  internal static bool VerifyFile(string file,UpdateInfo info){
   using(var stream=new FileStream(file,FileMode.Open,FileAccess.Read,FileShare.Read))using(var hash=SHA256.Create())return stream.Length==info.size&&BitConverter.ToString(hash.ComputeHash(stream)).Replace("-","").ToLowerInvariant()==info.sha256;
  }
 }
}
