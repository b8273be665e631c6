/*
 * Keeps the customer-record and category-knowledge stores encrypted with DPAPI for the current
 * user, and applies a synced copy of both as one unit. Apply first checks that local data still
 * matches the copy the sync started from. It then validates the incoming document, writes the old
 * and new encrypted bytes of both files to a journal, and lets Recover roll that journal forward.
 * Canon and Normal give an order-independent comparison that ignores the per-device "current"
 * field and the knowledge revision.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace NorneLor {
internal static class AccountLocal {
  /// <summary>
  /// The 20,000,000-character limit stays above the 2,000,000 and 6,000,000 size caps that Apply
  /// enforces.
  /// </summary>
  private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 20000000 };
  internal static void EnsureSupportedDocument(Dictionary<string, object> value) {
    // A null value passes this check and fails the shape check below. Unknown top-level keys get
    // their own message.
    if (value != null && value.Keys.Any(k => k != "pi" && k != "knowledge")) throw new InvalidOperationException("当前版本不支持此资料文档中的新增顶层字段，原资料保留。请更新电脑版后再同步。");
    if (value == null || !value.ContainsKey("pi") || !value.ContainsKey("knowledge") || !(value["pi"] is Dictionary<string,object>) || !(value["knowledge"] is Dictionary<string,object>)) throw new InvalidOperationException("资料文档格式不支持，原资料保留。请更新电脑版后再同步。");
  }
  public static string Read(string file, string purpose) {
    return Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(file), Encoding.UTF8.GetBytes(purpose), DataProtectionScope.CurrentUser));
  }
  public static void Write(string file, string value, string purpose) {
    WriteBytes(file, ProtectedData.Protect(Encoding.UTF8.GetBytes(value), Encoding.UTF8.GetBytes(purpose), DataProtectionScope.CurrentUser));
  }
  /// <summary>
  /// The bytes are flushed to disk in a temp file before they replace the target. File.Replace
  /// keeps the prior content as ".sync-previous"; on a first write the temp file is simply moved.
  /// </summary>
  private static void WriteBytes(string file, byte[] bytes) {
    Directory.CreateDirectory(Path.GetDirectoryName(file));
    string tmp = file + ".sync-tmp";
    using (var s = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None)) { s.Write(bytes,0,bytes.Length); s.Flush(true); }
    if (File.Exists(file)) File.Replace(tmp, file, file + ".sync-previous"); else File.Move(tmp, file);
  }
  private static string Canon(object value) {
    var d = value as Dictionary<string,object>;
    // Keys are sorted ordinally, so {"b":1,"a":[2]} and {"a":[2],"b":1} both become
    // {"a":[2],"b":1}.
    if (d != null) return "{" + string.Join(",", d.OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => Json.Serialize(p.Key) + ":" + Canon(p.Value))) + "}";
    var a = value as IEnumerable;
    if (a != null && !(value is string)) return "[" + string.Join(",", a.Cast<object>().Select(Canon)) + "]";
    return Json.Serialize(value);
  }
  private static Dictionary<string,object> Normal(Dictionary<string,object> value) {
    // The serialize/deserialize round trip makes a copy, so removing fields never touches the
    // caller's dictionary.
    var d = Json.Deserialize<Dictionary<string,object>>(Json.Serialize(value));
    ((Dictionary<string,object>)d["pi"]).Remove("current");
    ((Dictionary<string,object>)d["knowledge"]).Remove("revision");
    return d;
  }
  internal static bool SameNormalized(Dictionary<string,object> a, Dictionary<string,object> b) { return Canon(Normal(a)) == Canon(Normal(b)); }
  public static void Apply(string folder, PiStore pi, KnowledgeStore kb, Dictionary<string,object> expected, Dictionary<string,object> value) {
    EnsureSupportedDocument(expected); EnsureSupportedDocument(value);
    var actual = new Dictionary<string,object>{{"pi",pi.Snapshot()},{"knowledge",kb.Snapshot()}};
    // Optimistic check: if local data changed since "expected" was taken, the sync is refused with
    // "local_changed".
    if (expected == null || value == null || Canon(Normal(actual)) != Canon(Normal(expected))) throw new InvalidOperationException("local_changed");
    // The incoming copy already equals local data apart from ignored fields, so nothing is
    // written.
    if (Canon(Normal(actual)) == Canon(Normal(value))) return;
    var next = Json.Deserialize<Dictionary<string,object>>(Json.Serialize(value));
    var pin = (Dictionary<string,object>)next["pi"]; var kbn = (Dictionary<string,object>)next["knowledge"];
    if (Convert.ToInt32(pin["schema"]) != 1 || !(pin["chats"] is Dictionary<string,object>) || ((Dictionary<string,object>)pin["chats"]).Count > 200) throw new InvalidOperationException("客户资料格式不支持。");
    if (Json.Serialize(pin).Length > 2000000 || Json.Serialize(kbn).Length > 6000000) throw new InvalidOperationException("资料超过电脑版保存容量，原内容保留。");
    foreach (var chat in (Dictionary<string,object>)pin["chats"]) {
      var c = chat.Value as Dictionary<string,object>; if (chat.Key.Length > 100 || c == null || !c.ContainsKey("rows")) throw new InvalidOperationException("客户记录结构无效。");
      // ToArray forces each chat's rows through KnowledgeStore.Rows, so an exception it raises
      // stops the apply before anything is written.
      KnowledgeStore.Rows(c["rows"]).ToArray();
    }
    // The local "current" value is kept, or set to "" if absent, rather than taken from the synced
    // copy.
    pin["current"] = ((Dictionary<string,object>)actual["pi"]).ContainsKey("current") ? ((Dictionary<string,object>)actual["pi"])["current"] : "";
    kbn["revision"] = kb.Revision;
    // The revision only moves when knowledge content differs: a local revision of 7 becomes 8, and
    // otherwise stays 7.
    if (Canon(Normal(actual)["knowledge"]) != Canon(Normal(next)["knowledge"])) kbn["revision"] = kb.Revision + 1;
    KnowledgeStore.Validate(kbn);
    var originals = new Dictionary<string, object>();
    foreach (var name in new[] {"pi-inbox.dpapi","category-knowledge.dpapi"}) {
      string store = name.StartsWith("pi-") ? "pi" : "knowledge";
      string purpose = store == "pi" ? "NorneLor.PI.v1" : "NorneLor.Knowledge.v1";
      string file = Path.Combine(folder,name);
      // The file on disk must decrypt to the same data as the in-memory snapshot, or it was
      // changed outside this store.
      if (File.Exists(file) && Canon(Json.DeserializeObject(Read(file,purpose))) != Canon(actual[store])) throw new InvalidOperationException("local_changed");
      byte[] old = File.Exists(file) ? File.ReadAllBytes(file) : null;
      byte[] bytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(Json.Serialize(next[store])), Encoding.UTF8.GetBytes(purpose), DataProtectionScope.CurrentUser);
      originals[name] = new Dictionary<string,object>{{"old",old == null ? null : Convert.ToBase64String(old)},{"next",Convert.ToBase64String(bytes)}};
    }
    string j = Path.Combine(folder,"account-sync","apply-journal.dpapi");
    // The journal is saved before either store file is touched. If the process stops partway, a
    // later Recover call finishes the same writes.
    Write(j, Json.Serialize(originals), "NorneLor.AccountSync.v1");
    Recover(folder); pi.ReloadForSync(); kb.ReloadForSync();
  }
  public static void Recover(string folder) {
    string j = Path.Combine(folder,"account-sync","apply-journal.dpapi");
    if (!File.Exists(j)) return;
    var item = Json.Deserialize<Dictionary<string,object>>(Read(j,"NorneLor.AccountSync.v1"));
    if (item.Count != 2 || !item.ContainsKey("pi-inbox.dpapi") || !item.ContainsKey("category-knowledge.dpapi")) throw new InvalidOperationException("资料同步恢复记录无效，原文件保留。");
    // Every file must still hold its old bytes, its new bytes, or be absent when it had none;
    // anything else means another writer, and nothing is overwritten.
    foreach (string name in item.Keys) { var o = (Dictionary<string,object>)item[name]; string file=Path.Combine(folder,name); string cur=File.Exists(file)?Convert.ToBase64String(File.ReadAllBytes(file)):null; if (cur!=Convert.ToString(o["old"]) && (cur!=null || o["old"]!=null) && cur!=Convert.ToString(o["next"])) throw new InvalidOperationException("资料同步期间文件被另一程序修改，请先核对，未覆盖。"); }
    // Files that already match are skipped, so running this again after a partial run is harmless.
    foreach (string name in item.Keys) { string file=Path.Combine(folder,name); byte[] b=Convert.FromBase64String(Convert.ToString(((Dictionary<string,object>)item[name])["next"])); if (!File.Exists(file) || !File.ReadAllBytes(file).SequenceEqual(b)) WriteBytes(file,b); }
    // The journal is removed only after both files hold the new bytes.
    File.Delete(j);
  }
}
}
