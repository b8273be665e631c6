/*
 * Loads, validates and saves a per-user knowledge document encrypted with DPAPI, and builds
 * request payloads from it. The document is kept in memory as nested dictionaries: schema,
 * revision, a list of categories holding materials and questions, and a map from chat to category
 * id. Every write goes through Save, which validates, checks the caller's expected revision,
 * raises the revision by one, and replaces the file while keeping a backup. Readers get deep
 * copies through Snapshot and Category. Generate, Reply and PreviewPayload use only question
 * entries whose confirmation still matches the category's current material revision.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
namespace NorneLor{
internal sealed class KnowledgeStore{
 /// <summary>
 /// Extra entropy for DPAPI. Unprotect must receive the same bytes, so changing them makes every
 /// existing file unreadable.
 /// </summary>
 static readonly byte[] Entropy=Encoding.UTF8.GetBytes("NorneLor.Knowledge.v1");
 readonly string file;
 /// <summary>
 /// Current decoded document. Save and ReloadForSync replace it as a whole and never edit it in
 /// place.
 /// </summary>
 Dictionary<string,object> data;
 public readonly KnowledgeFiles Files;
 /// <summary>
 /// The raised limit lets large documents deserialize. Save caps its own output at 6,000,000
 /// characters, well below this limit.
 /// </summary>
 readonly JavaScriptSerializer json=new JavaScriptSerializer{MaxJsonLength=12000000};
 /// <summary>
 /// The constructor only reads the file. A decrypt, parse or validation failure becomes one
 /// InvalidOperationException and the file is left as it was. A missing file starts an empty
 /// document at revision 0.
 /// </summary>
 public KnowledgeStore(string folder){Directory.CreateDirectory(folder);file=Path.Combine(folder,"category-knowledge.dpapi");Files=new KnowledgeFiles(folder);if(File.Exists(file)){try{data=json.Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(file),Entropy,DataProtectionScope.CurrentUser)));Validate(data);}catch{throw new InvalidOperationException("品类知识库暂时无法读取，原文件保留。请从知识库JSON备份恢复，不能用空资料覆盖。");}}else data=new Dictionary<string,object>{{"schema",1},{"revision",0},{"categories",new object[0]},{"assignments",new Dictionary<string,object>()}};}
 /// <summary>
 /// Returns the field text, or throws when it is longer than max or, when required, blank. For
 /// example, a 101-character category name fails against max 100.
 /// </summary>
 static string T(Dictionary<string,object> d,string k,int max,bool required=false){string s=Program.Str(d,k);if(s.Length>max||(required&&string.IsNullOrWhiteSpace(s)))throw new InvalidOperationException("知识库字段为空或超长："+k);return s;}
 /// <summary>
 /// Each id must be unique within its own list. Material text totals are also capped per category:
 /// two 40,000-character materials each pass, but together (80,000) they exceed 70,000. A confirmed
 /// question needs an answer or attachments, and its source_revision must equal the category's
 /// material_revision. With material_revision 3, a question confirmed at 2 is rejected. Every
 /// assignment must point to an existing category id.
 /// </summary>
 public static void Validate(Dictionary<string,object> d){if(d==null||!d.ContainsKey("schema")||Convert.ToInt32(d["schema"])!=1||!d.ContainsKey("revision")||Convert.ToInt32(d["revision"])<0||!d.ContainsKey("categories")||!(d["assignments"] is Dictionary<string,object>))throw new InvalidOperationException("知识库文件格式不支持。");var cs=Rows(d["categories"]).ToArray();if(cs.Length>40)throw new InvalidOperationException("最多保存40个品类，请拆分备份。");var cids=new HashSet<string>();foreach(var c in cs){var id=T(c,"id",80,true);if(!cids.Add(id))throw new InvalidOperationException("品类编号重复。");T(c,"name",100,true);int rev=Convert.ToInt32(c["material_revision"]);if(rev<0)throw new InvalidOperationException("资料版本错误。");var mats=Rows(c["materials"]).ToArray();var qs=Rows(c["questions"]).ToArray();if(mats.Length>30||qs.Length>150)throw new InvalidOperationException("每品类最多30份资料、150个问题。");var mids=new HashSet<string>();int chars=0;foreach(var m in mats){if(!mids.Add(T(m,"id",80,true)))throw new InvalidOperationException("资料编号重复。");T(m,"name",160,true);chars+=T(m,"text",40000,true).Length;}if(chars>70000)throw new InvalidOperationException("每品类最多7万字资料，请精简重复内容。");var qids=new HashSet<string>();foreach(var q in qs){if(!qids.Add(T(q,"id",80,true)))throw new InvalidOperationException("问题编号重复。");T(q,"question",600,true);T(q,"answer",5000,false);T(q,"why",1800,false);var refs=KnowledgeFiles.References(q);var status=T(q,"status",30,true);if(!new[]{"empty","draft","confirmed","stale"}.Contains(status))throw new InvalidOperationException("问答状态不支持。");if(status=="confirmed"&&((string.IsNullOrWhiteSpace(Program.Str(q,"answer"))&&refs.Length==0)||Convert.ToInt32(q["source_revision"])!=rev))throw new InvalidOperationException("答案或资料已变化，请重新核对后确认。");}}var assignments=(Dictionary<string,object>)d["assignments"];if(assignments.Count>300)throw new InvalidOperationException("品类关联客户超过300位。");foreach(var kv in assignments){if(kv.Key.Length>100||!(kv.Value is string)||!cids.Contains((string)kv.Value))throw new InvalidOperationException("客户品类关联无效。");}}
 public int Revision=>Convert.ToInt32(data["revision"]);
 /// <summary>
 /// Re-reads the file through a fresh store. If the read throws, the current data stays in place.
 /// </summary>
 public void ReloadForSync(){var newer=new KnowledgeStore(Path.GetDirectoryName(file));data=newer.data;}
 /// <summary>
 /// A serialize/deserialize round trip gives a deep copy, so callers can edit the result without
 /// touching data.
 /// </summary>
 public Dictionary<string,object> Snapshot(){return json.Deserialize<Dictionary<string,object>>(json.Serialize(data));}
 public object Index(){return new{revision=Revision,categories=Rows(data["categories"]).Select(c=>new{id=Program.Str(c,"id"),name=Program.Str(c,"name"),confirmed=Rows(c["questions"]).Count(q=>Program.Str(q,"status")=="confirmed")}).ToArray(),assignments=data["assignments"]};}
 /// <summary>
 /// Returns a copy taken from Snapshot, so edits to it never reach the store. Returns null when no
 /// category has this id.
 /// </summary>
 public Dictionary<string,object> Category(string id){return Rows(Snapshot()["categories"]).FirstOrDefault(c=>Program.Str(c,"id")==id);}
 /// <summary>
 /// This is an optimistic check: a caller that read revision 5 can only save while the store is
 /// still at 5, and the result is written as 6. The bytes are flushed to disk in a temp file first.
 /// File.Replace then swaps it in and keeps the old file as .previous. data is updated only after
 /// the file is in place.
 /// </summary>
 public void Save(Dictionary<string,object> value,int expected){if(expected!=Revision)throw new InvalidOperationException("知识库已有更新，请重新打开后合并；你的编辑仍留在页面。");Validate(value);var clean=json.Deserialize<Dictionary<string,object>>(json.Serialize(value));clean["revision"]=Revision+1;var serialized=json.Serialize(clean);if(serialized.Length>6000000)throw new InvalidOperationException("知识库超过本机容量，请先导出分开整理。");var bytes=ProtectedData.Protect(Encoding.UTF8.GetBytes(serialized),Entropy,DataProtectionScope.CurrentUser);string tmp=file+".tmp";using(var s=new FileStream(tmp,FileMode.Create,FileAccess.Write,FileShare.None)){s.Write(bytes,0,bytes.Length);s.Flush(true);}if(File.Exists(file))File.Replace(tmp,file,file+".previous");else File.Move(tmp,file);data=clean;}
 /// <summary>
 /// Overwrites any earlier category for this chat. Passing the current Revision means the
 /// concurrency check only fails if another write lands in between.
 /// </summary>
 public void Assign(string chat,string category){if(Category(category)==null)throw new InvalidOperationException("请先创建并保存品类。");var clean=Snapshot();((Dictionary<string,object>)clean["assignments"])[chat]=category;Save(clean,Revision);}
 /// <summary>
 /// The entry must be confirmed, its source_revision must equal the current material_revision, and
 /// any non-empty "missing" list blocks it. "begin" compares each stored attachment's metadata with
 /// the reference and returns the file list and answer text. "chunk" reads one chunk, and only for
 /// an asset listed on this entry. finish/status/cancel return only action, job and token.
 /// </summary>
 public object PreviewPayload(Dictionary<string,object> v){if(Convert.ToInt32(v["revision"])!=Revision)throw new InvalidOperationException("条目已变化，请重新选择。");var cat=Category(Program.Str(v,"category"));var q=cat==null?null:Rows(cat["questions"]).FirstOrDefault(x=>Program.Str(x,"id")==Program.Str(v,"entry"));if(q==null||Program.Str(q,"status")!="confirmed"||Convert.ToInt32(q["source_revision"])!=Convert.ToInt32(cat["material_revision"])||(q.ContainsKey("missing")&&((System.Collections.IEnumerable)q["missing"]).Cast<object>().Any()))throw new InvalidOperationException("请先核对并保存此条资料。");var files=KnowledgeFiles.References(q);var action=Program.Str(v,"action");var result=new Dictionary<string,object>{{"action",action},{"job",Program.Str(v,"job")},{"token",Program.Str(v,"token")}};if(action=="begin"){foreach(var f in files){var meta=Files.Meta(Program.Str(f,"id"));if(json.Serialize(meta)!=json.Serialize(f)&&new[]{"name","mime","size","chunks","sha256"}.Any(k=>Convert.ToString(meta[k])!=Convert.ToString(f[k])))throw new InvalidOperationException("附件已变化，请重新添加。");}result["files"]=files;result["text"]=Program.Str(q,"answer");}else if(action=="chunk"){string asset=Program.Str(v,"asset");if(!files.Any(m=>Program.Str(m,"id")==asset))throw new InvalidOperationException("附件不属于当前条目。");result["chunk"]=Files.Read(asset,Convert.ToInt32(v["index"]));}else if(!new[]{"finish","status","cancel"}.Contains(action))throw new InvalidOperationException("发送预览操作无效。");return result;}
 /// <summary>
 /// Takes one to three ids. Any unknown or duplicate id makes the match count differ from
 /// ids.Length and is rejected, as is any already confirmed question.
 /// </summary>
 public object Generate(string id,IEnumerable<string> questionIds){var c=Category(id);if(c==null)throw new InvalidOperationException("品类已不存在。");var ids=questionIds.ToArray();if(ids.Length<1||ids.Length>3)throw new InvalidOperationException("每批最多生成3问。");var qs=Rows(c["questions"]).Where(q=>ids.Contains(Program.Str(q,"id"))).ToArray();if(qs.Length!=ids.Length||qs.Any(q=>Program.Str(q,"status")=="confirmed"))throw new InvalidOperationException("已确认答案不能被AI覆盖。请先在知识库中改为草稿。");return new{category=Program.Str(c,"name"),materials=c["materials"],questions=qs.Select(q=>new{id=Program.Str(q,"id"),question=Program.Str(q,"question"),guidance=Program.Str(q,"guidance")}).ToArray()};}
 public object Reply(string category,Dictionary<string,object> chat,string instruction,bool customer=false){
  var c=Category(category);
  if(c==null&&!string.IsNullOrEmpty(category))throw new InvalidOperationException("客户品类已变化，请重新选择。");
  if(Program.Str(chat,"assistPhase")=="stop"||Program.Str(chat,"assistPhase")=="closed")throw new InvalidOperationException("此客户已标记停止联系或结束，不生成跟进回复。");
  // Drops superseded rows and keeps the last 30 in their original order.
  var recent=Rows(chat["rows"]).Where(r=>!r.ContainsKey("superseded")||!Convert.ToBoolean(r["superseded"])).Reverse().Take(30).Reverse().ToList();
  int chars=recent.Sum(r=>Program.Str(r,"text").Length);
  // Removes the oldest rows until the text fits in 30,000 characters, always keeping at least one
  // row. For example, rows of 20,000, 15,000 and 5,000 characters lose only the first row.
  while(chars>30000&&recent.Count>1){chars-=Program.Str(recent[0],"text").Length;recent.RemoveAt(0);}
  // Without a category no entries are sent. Otherwise only confirmations that are still current
  // are included.
  var done=c==null?new Dictionary<string,object>[0]:Rows(c["questions"]).Where(q=>Program.Str(q,"status")=="confirmed"&&Convert.ToInt32(q["source_revision"])==Convert.ToInt32(c["material_revision"])).ToArray();
  var payload=new Dictionary<string,object>{{"category",c==null?"未选品类（仅分析客户，不承诺产品事实）":Program.Str(c,"name")},{"chat",recent.Select(r=>new{id=Program.Str(r,"id"),time=Program.Str(r,"time"),role=Program.Str(r,"role"),text=Program.Str(r,"text")}).ToArray()},{"instruction",instruction},{"entries",done.Select(q=>new{id=Program.Str(q,"id"),question=Program.Str(q,"question"),answer=Program.Str(q,"answer"),status="confirmed"}).ToArray()}};
  // Customer facts are added only on request, with an empty object when the chat has none.
  if(customer)payload["customer_context"]=new{schema=1,facts=chat.ContainsKey("customerFacts")?chat["customerFacts"]:new Dictionary<string,object>()};
  return payload;
 }
 /// <summary>
 /// Strings and dictionaries are enumerable, so they are rejected explicitly. Items are yielded
 /// lazily, so bad items throw only during enumeration, which is why Validate materializes the
 /// results with ToArray.
 /// </summary>
 public static IEnumerable<Dictionary<string,object>> Rows(object raw){var c=raw as System.Collections.IEnumerable;if(c==null||raw is string||raw is System.Collections.IDictionary)throw new InvalidOperationException("知识库列表格式不正确。");foreach(var item in c){var d=item as Dictionary<string,object>;if(d==null)throw new InvalidOperationException("知识库条目格式不正确。");yield return d;}}
}
}
