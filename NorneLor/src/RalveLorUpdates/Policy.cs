/*
 * Verifies a signed update catalog and picks the newest installable release from it. Select
 * decodes an outer JSON envelope, finds the trust key named by key_id, and checks the RSA SHA-256
 * signature over the payload bytes. It then parses those payload bytes as the catalog, checks
 * product, audience, sequence and time window, and filters releases by platform, channel and
 * distribution. The static helpers raise UpdateProblem on any missing or mistyped field, so a bad
 * catalog stops the check instead of producing defaults.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace RalveLorUpdates {
    sealed class UpdateProblem:Exception{ public UpdateProblem(string message):base(message){} }
    sealed class TrustKey { public string Id,N,E; }
    sealed class Release { public string Version,Url,Sha256,Notes; public long Build,Size,Sequence; public DateTimeOffset Expires; }
    sealed class Policy {
 public const string CatalogUrl="https://updates.example/updates/v1/catalog.json"; public const int MaxCatalog=262144;
 static readonly JavaScriptSerializer Json=new JavaScriptSerializer{MaxJsonLength=MaxCatalog,RecursionLimit=20};
 public string CurrentVersion; public long CurrentBuild;
 public string Audience="public-account", Platform="windows", Channel="stable", Distribution="windows-installer", Identity="public-account-windows";
 public TrustKey[] Keys=new TrustKey[0];
 internal static Dictionary<string,object> Obj(object value){var d=value as Dictionary<string,object>; if(d==null)throw new UpdateProblem("更新目录格式不完整，原版本保持。"); return d;}
 internal static object Value(Dictionary<string,object> d,string k){object v;if(!d.TryGetValue(k,out v))throw new UpdateProblem("更新目录缺少必要信息，原版本保持。");return v;}
 internal static string Text(Dictionary<string,object> d,string k){var v=Value(d,k) as string;if(v==null)throw new UpdateProblem("更新目录文字格式不正确。");return v;}
 /// <summary>
 /// JavaScriptSerializer yields int or long for whole numbers, so fractional or quoted numbers are
 /// rejected here.
 /// </summary>
 internal static long Number(Dictionary<string,object> d,string k){var v=Value(d,k);if(!(v is int)&&!(v is long))throw new UpdateProblem("更新目录数字格式不正确。");return Convert.ToInt64(v,CultureInfo.InvariantCulture);}
 /// <summary>
 /// Converts base64url to standard base64 and pads to a multiple of four, e.g. a 43-character key
 /// becomes 44 characters with one '='.
 /// </summary>
 internal static byte[] B64Url(string s){return Convert.FromBase64String(s.Replace('-', '+').Replace('_', '/').PadRight(((s.Length+3)/4)*4, '='));}
 internal static Version VersionOf(string s){ if(!System.Text.RegularExpressions.Regex.IsMatch(s??"","^[0-9]{1,6}(\\.[0-9]{1,6}){1,3}$"))throw new UpdateProblem("版本号无法核对。");Version v;if(!Version.TryParse(s,out v))throw new UpdateProblem("版本号无法核对。");return new Version(v.Major,v.Minor,Math.Max(0,v.Build),Math.Max(0,v.Revision));}
 internal static Uri ArtifactUri(string s){Uri u;if(!Uri.TryCreate(s??"",UriKind.Absolute,out u)||u.Scheme!="https"||u.Host!="updates.example"||u.Port!=443||u.UserInfo!=""||u.Query!=""||u.Fragment!=""||!u.AbsolutePath.StartsWith("/updates/artifacts/",StringComparison.Ordinal)||!u.AbsolutePath.EndsWith(".exe",StringComparison.OrdinalIgnoreCase))throw new UpdateProblem("更新文件地址不属于已核对的官方渠道。");return u;}
 public Release Select(byte[] envelope,long minimumSequence,DateTimeOffset now,out long sequence){
  sequence=0; if(Keys.Length==0)throw new UpdateProblem("此安装包尚未接通可信更新渠道。请保留当前版本，等待首次渠道升级通知。");
  if(envelope.Length>MaxCatalog)throw new UpdateProblem("更新目录过大，已停止读取。");
  // The strict UTF8Encoding throws on invalid bytes, and the outer catch turns that into
  // UpdateProblem.
  try{var outer=Obj(Json.DeserializeObject(new UTF8Encoding(false,true).GetString(envelope)));
   if(Number(outer,"schema")!=1||Text(outer,"algorithm")!="RS256")throw new UpdateProblem("更新签名协议不兼容。");
   // If two configured keys share an Id, SingleOrDefault throws and the whole catalog is rejected.
   var key=System.Linq.Enumerable.SingleOrDefault(Keys,k=>k.Id==Text(outer,"key_id")); if(key==null)throw new UpdateProblem("更新签名不在本机信任名单内。");
   var payload=Convert.FromBase64String(Text(outer,"payload")); var signature=Convert.FromBase64String(Text(outer,"signature")); if(payload.Length>131072)throw new UpdateProblem("更新目录内容过大。");
   // Keys under 2048 bits fail even with a valid signature, and the signature covers the raw
   // payload bytes before parsing.
   using(var rsa=new RSACryptoServiceProvider()){rsa.PersistKeyInCsp=false;rsa.ImportParameters(new RSAParameters{Modulus=B64Url(key.N),Exponent=B64Url(key.E)});if(rsa.KeySize<2048||!rsa.VerifyData(payload,CryptoConfig.MapNameToOID("SHA256"),signature))throw new UpdateProblem("更新签名校验失败，未下载或安装。");}
   var b=Obj(Json.DeserializeObject(new UTF8Encoding(false,true).GetString(payload)));
   if(Number(b,"schema")!=1||Text(b,"product")!="ralvelorbianyi"||Text(b,"audience")!=Audience)throw new UpdateProblem("更新目录与当前产品或账号模式不匹配。");
   // A sequence equal to minimumSequence passes, so the same catalog can be re-read. The out value
   // is already set if a later check throws.
   sequence=Number(b,"sequence");if(sequence<1||sequence<minimumSequence)throw new UpdateProblem("更新目录版本倒退，原版本保持。");
   // Issued time may be up to five minutes ahead of now, and the validity window must be positive
   // and at most 31 days.
   DateTimeOffset issued,expires; if(!DateTimeOffset.TryParse(Text(b,"issued_at"),CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind,out issued)||!DateTimeOffset.TryParse(Text(b,"expires_at"),CultureInfo.InvariantCulture,DateTimeStyles.RoundtripKind,out expires)||issued>now.AddMinutes(5)||expires<=now||expires<=issued||expires-issued>TimeSpan.FromDays(31))throw new UpdateProblem("更新目录已过期或时间不正确，请重新检查更新。");
   var rows=Value(b,"releases") as object[]; if(rows==null||rows.Length>100)throw new UpdateProblem("更新版本列表无效。");
   Release best=null; var builds=new System.Collections.Generic.HashSet<long>();
   // Rows for other platforms, channels or distributions are skipped before the duplicate-build
   // check, so only matching rows must have unique builds. Withdrawn rows still count toward
   // uniqueness.
   foreach(var o in rows){var r=Obj(o); if(Text(r,"platform")!=Platform||Text(r,"channel")!=Channel||Text(r,"distribution")!=Distribution)continue;var build=Number(r,"build"); if(build<1||!builds.Add(build))throw new UpdateProblem("发布编号重复或无效。");
    var state=Text(r,"status"); if(state=="withdrawn")continue; if(state!="published")throw new UpdateProblem("目录混入尚未发布的版本，未提供安装。");
    var version=Text(r,"version"); var candidate=VersionOf(version);var current=VersionOf(CurrentVersion);
    // A release counts only if both its build and its version are above the installed ones.
    if(build<=CurrentBuild||candidate<=current)continue; if(Text(Obj(Value(r,"identity")),"product")!=Identity)throw new UpdateProblem("安装程序身份与当前版本不匹配。");
    var req=Obj(Value(r,"requires")); if(Number(req,"updater_protocol")!=1)throw new UpdateProblem("本机更新组件需要先升级，请联系产品支持。");
    // ArtifactUri is called only to throw on a disallowed address; its result is not kept.
    var artifact=Obj(Value(r,"artifact"));var url=Text(artifact,"url");var hash=Text(artifact,"sha256");var size=Number(artifact,"size");ArtifactUri(url);if(size<1||size>536870912L||!System.Text.RegularExpressions.Regex.IsMatch(hash,"^[a-f0-9]{64}$"))throw new UpdateProblem("安装包大小或校验值无效。");
    var notes=Value(r,"notes") as object[];if(notes==null||notes.Length>20||System.Linq.Enumerable.Any(notes,n=>!(n is string)||((string)n).Length>2000))throw new UpdateProblem("更新说明格式无效。");
    // The highest build wins, not the highest version string.
    if(best==null||build>best.Build)best=new Release{Version=version,Build=build,Url=url,Sha256=hash,Size=size,Sequence=sequence,Expires=expires,Notes=string.Join("\r\n",System.Linq.Enumerable.Cast<string>(notes))};}
   // Null means no newer matching release. Any other exception is rewrapped as UpdateProblem by
   // the catch below.
   return best;
  }catch(UpdateProblem){throw;}catch{throw new UpdateProblem("更新目录无法通过完整校验，原版本保持。");}
 }
    }
}
