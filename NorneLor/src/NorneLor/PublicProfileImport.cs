/*
 * Copies one account profile's encrypted data files, sync records and attachment chunks from a
 * source folder into a staging folder next to the target, checks them there, then swaps the
 * staging folder in place of the target. Import holds a named mutex for the whole run and requires
 * a target that has no business data. Selected builds a whitelisted file list, and every file is
 * read once into memory and written to staging. Binding, Journal, AccountLocal.Recover and
 * ValidateFiles then run against the staging copies, so the source folder is only read. Before the
 * swap, the target is checked again, the source is listed again, and a receipt of SHA-256 digests
 * is written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Speech.Synthesis;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace NorneLor
{
    internal static class PublicProfileImport
    {
        /// <summary>
        /// Shared by every read and by the receipt write; MaxJsonLength allows JSON text of up to
        /// 20,000,000 characters.
        /// </summary>
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 20000000 };
        /// <summary>
        /// The two business files at the profile root. They are also the exact key set Journal
        /// requires in the apply journal.
        /// </summary>
        private static readonly string[] DataFiles = new[] { "pi-inbox.dpapi", "category-knowledge.dpapi" };
        /// <summary>
        /// The only files a freshly signed-in target may already hold besides DataFiles. Import
        /// copies them from the target into staging so the current session survives the swap.
        /// </summary>
        private static readonly string[] SessionFiles = new[] { "public-session.dpapi", "public-session.dpapi.sync-previous", "public-text-jobs.dpapi", "public-text-jobs.dpapi.sync-previous" };
        internal const string OwnerMutex = "Local\\NorneLorPilot010";

        /// <summary>
        /// Returns "" for a null dictionary, a missing key or a non-string value, so comparisons
        /// such as S(meta, "id") != id fail instead of throwing.
        /// </summary>
        private static string S(Dictionary<string, object> d, string k) { object v; return d != null && d.TryGetValue(k, out v) && v is string ? (string)v : ""; }
        /// <summary>
        /// Decrypts with AccountLocal.Read under the given purpose and parses the result as a JSON
        /// object; callers check for a null result themselves.
        /// </summary>
        private static Dictionary<string, object> Read(string file, string purpose) { return Json.Deserialize<Dictionary<string, object>>(AccountLocal.Read(file, purpose)); }
        private static string Full(string path)
        {
            // Only drive-letter absolute paths (rooted paths where "/" is the separator, as under
            // Mono) pass, so UNC and relative paths are rejected; trimming the trailing separator
            // makes "C:\p\" and "C:\p" compare equal in Import.
            if (!Regex.IsMatch(path ?? "", Path.DirectorySeparatorChar == '/' ? "^/" : @"^[A-Za-z]:[\\/]")) throw new InvalidOperationException("导入必须明确指定本机绝对资料路径。");
            return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar);
        }
        /// <summary>
        /// Rejects symbolic links and junctions, so nothing copied or checked can redirect outside
        /// the folder being walked.
        /// </summary>
        private static void Plain(string path) { if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw new InvalidOperationException("导入资料不能包含链接或重定向目录。"); }
        /// <summary>
        /// Lowercase hex SHA-256 of 64 characters, as stored in the receipt's source_files map.
        /// </summary>
        private static string Digest(byte[] bytes) { using (SHA256 h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }
        /// <summary>
        /// DPAPI decryption for the current Windows user, with the purpose string's UTF-8 bytes as
        /// entropy; the wrong purpose makes Unprotect throw.
        /// </summary>
        private static byte[] Open(byte[] bytes, string purpose) { return ProtectedData.Unprotect(bytes, Encoding.UTF8.GetBytes(purpose), DataProtectionScope.CurrentUser); }

        /// <summary>
        /// Checks a sync baseline: pi and knowledge must both be objects with schema 1, and
        /// pi.chats and knowledge.assignments must be objects.
        /// </summary>
        private static void Document(object raw)
        {
            Dictionary<string, object> root = raw as Dictionary<string, object>;
            if (root == null || !root.ContainsKey("pi") || !root.ContainsKey("knowledge")) throw new InvalidOperationException("同步基线不完整，原资料保留。");
            Dictionary<string, object> pi = root["pi"] as Dictionary<string, object>, knowledge = root["knowledge"] as Dictionary<string, object>;
            if (pi == null || knowledge == null || !pi.ContainsKey("schema") || Convert.ToInt32(pi["schema"]) != 1 || !(pi["chats"] is Dictionary<string, object>)
                || !knowledge.ContainsKey("schema") || Convert.ToInt32(knowledge["schema"]) != 1 || !(knowledge["assignments"] is Dictionary<string, object>))
                throw new InvalidOperationException("同步基线格式无效。");
            // The rows are enumerated only so that any exception Rows raises surfaces here; the
            // array is discarded.
            KnowledgeStore.Rows(knowledge["categories"]).ToArray();
        }

        private static void EmptyTarget(string target)
        {
            // The target folder must already exist, so an account has to be signed in before
            // importing.
            if (!Directory.Exists(target)) throw new InvalidOperationException("请先登录目标手机号账号。");
            Plain(target);
            if (Directory.GetDirectories(target).Length != 0) throw new InvalidOperationException("目标账号已有资料目录，不能用导入覆盖。请先核对。");
            // Each root file must be a session file or a data file; anything else stops the
            // import.
            foreach (string file in Directory.GetFiles(target)) { Plain(file); if (!SessionFiles.Contains(Path.GetFileName(file)) && !DataFiles.Contains(Path.GetFileName(file))) throw new InvalidOperationException("目标账号已有未知资料，导入已停止。"); }
            Dictionary<string, object> pi = (Dictionary<string, object>)new PiStore(target).Snapshot();
            Dictionary<string, object> knowledge = new KnowledgeStore(target).Snapshot(); object countries;
            Dictionary<string, object> chats = pi["chats"] as Dictionary<string, object>;
            // Business data means any chat, any category row, any assignment, or a
            // countryKnowledge value that does not serialize to "{}". For example, a target with
            // one chat gives Count 1 and throws.
            if (chats.Count != 0 || KnowledgeStore.Rows(knowledge["categories"]).Any() || ((Dictionary<string, object>)knowledge["assignments"]).Count != 0 || (pi.TryGetValue("countryKnowledge", out countries) && Json.Serialize(countries) != "{}")) throw new InvalidOperationException("目标账号已有业务资料，不能用导入覆盖。");
        }

        /// <summary>
        /// Returns source-relative names with forward slashes, sorted ordinally, so Import can
        /// compare a second listing with SequenceEqual. Any file or folder outside the whitelist
        /// throws instead of being skipped.
        /// </summary>
        private static List<string> Selected(string source, string user)
        {
            Plain(source);
            List<string> names = new List<string>();
            foreach (string file in DataFiles) if (File.Exists(Path.Combine(source, file))) names.Add(file);
            foreach (string[] folder in new[] { new[] { "account-sync", "binding.dpapi", user + "-sync.dpapi", user + "-assets.dpapi", "apply-journal.dpapi" }, new[] { "account-migration", "binding.dpapi", "receipt.dpapi", "pi-inbox.dpapi.before-import", "category-knowledge.dpapi.before-import" } })
            {
                string path = Path.Combine(source, folder[0]);
                if (!Directory.Exists(path)) continue;
                Plain(path);
                if (Directory.GetDirectories(path).Length > 0) throw new InvalidOperationException("账号同步目录含未知子目录，已停止导入。");
                // The per-user names embed the user id, so another account's sync files are
                // rejected. For user "abc", both abc-sync.dpapi and abc-sync.dpapi.sync-previous
                // are accepted.
                string[] allowed = folder[0] == "account-sync" ? new[] { "binding.dpapi", user + "-sync.dpapi", user + "-assets.dpapi", "apply-journal.dpapi" } : new[] { "binding.dpapi", "receipt.dpapi", "pi-inbox.dpapi.before-import", "category-knowledge.dpapi.before-import" };
                foreach (string file in Directory.GetFiles(path)) { Plain(file); string name = Path.GetFileName(file); if (allowed.Contains(name) || allowed.Any(n => name == n + ".sync-previous")) names.Add(folder[0] + "/" + name); else throw new InvalidOperationException("账号同步目录含未完成或不属于当前账号的资料，已停止导入。"); }
            }
            string attachments = Path.Combine(source, "knowledge-files");
            if (Directory.Exists(attachments))
            {
                Plain(attachments);
                if (Directory.GetFiles(attachments).Length > 0) throw new InvalidOperationException("附件目录结构无效。");
                foreach (string group in Directory.GetDirectories(attachments))
                {
                    Plain(group);
                    string id = Path.GetFileName(group);
                    // Attachment folders must be 32 lowercase hex characters and flat. Chunk files
                    // are numbered without leading zeros, so "01.dpapi" is rejected while
                    // "0.dpapi" and "10.dpapi" pass.
                    if (!Regex.IsMatch(id, "^[a-f0-9]{32}$") || Directory.GetDirectories(group).Length > 0) throw new InvalidOperationException("附件尚未保存完整，或目录结构无效。请先在原版本完成保存。");
                    foreach (string file in Directory.GetFiles(group)) { Plain(file); string name = Path.GetFileName(file); if (name != "meta.dpapi" && !Regex.IsMatch(name, @"^(0|[1-9][0-9]*)\.dpapi$")) throw new InvalidOperationException("附件目录包含未知文件。"); names.Add("knowledge-files/" + id + "/" + name); }
                }
            }
            foreach (string name in names) Plain(Path.Combine(source, name));
            return names.OrderBy(x => x, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// At least one binding.dpapi must exist, and every binding present must name this user.
        /// After that, either a clean sync record or a read-back-verified migration receipt must be
        /// present.
        /// </summary>
        private static void Binding(string folder, string user)
        {
            bool bound = false;
            foreach (string scope in new[] { "account-migration", "account-sync" })
            {
                string path = Path.Combine(folder, scope, "binding.dpapi");
                if (!File.Exists(path)) continue;
                bound = true;
                Dictionary<string, object> data = Read(path, scope == "account-migration" ? "NorneLor.AccountMigration.v1" : "NorneLor.AccountSync.v1");
                if (S(data, "user_id") != user) throw new InvalidOperationException("原资料绑定的手机号账号与当前登录账号不一致。");
            }
            if (!bound) throw new InvalidOperationException("原资料没有已核验的账号绑定，不能导入。");
            string sync = Path.Combine(folder, "account-sync", user + "-sync.dpapi");
            if (File.Exists(sync))
            {
                Dictionary<string, object> data = Read(sync, "NorneLor.AccountSync.v1");
                if (data == null || !data.ContainsKey("v") || Convert.ToInt32(data["v"]) != 1 || !data.ContainsKey("base")) throw new InvalidOperationException("原同步基线无效。");
                Document(data["base"]);
                // The pending and apply keys must both exist and both be null; a missing key
                // counts as an unfinished transaction.
                if (!data.ContainsKey("pending") || !data.ContainsKey("apply") || data["pending"] != null || data["apply"] != null) throw new InvalidOperationException("原同步尚有未完成事务，请先在原版本完成同步再导入。");
            }
            else
            {
                string receipt = Path.Combine(folder, "account-migration", "receipt.dpapi"), binding = Path.Combine(folder, "account-migration", "binding.dpapi");
                if (!File.Exists(receipt) || !File.Exists(binding)) throw new InvalidOperationException("原资料缺少已完成迁入证据或同步基线，不能导入。");
                Dictionary<string, object> proof = Read(receipt, "NorneLor.AccountMigration.v1"), stored = Read(binding, "NorneLor.AccountMigration.v1");
                // The receipt's scope must be non-empty and equal the binding's scope.
                // readback_verified must be the boolean true, so the string "true" fails.
                if (S(proof, "user_id") != user || S(proof, "scope").Length == 0 || S(proof, "scope") != S(stored, "scope") || !proof.ContainsKey("readback_verified") || !object.Equals(proof["readback_verified"], true))
                    throw new InvalidOperationException("原迁入没有完成读回核验，不能导入。");
            }
            string assets = Path.Combine(folder, "account-sync", user + "-assets.dpapi");
            if (File.Exists(assets) && Read(assets, "NorneLor.AccountAssets.v1") == null) throw new InvalidOperationException("附件同步映射无效。");
        }

        /// <summary>
        /// Optional apply journal. When present, it must hold exactly the two DataFiles keys, and
        /// each entry must hold exactly old and next.
        /// </summary>
        private static void Journal(string folder)
        {
            string path = Path.Combine(folder, "account-sync", "apply-journal.dpapi");
            if (!File.Exists(path)) return;
            Dictionary<string, object> root = Read(path, "NorneLor.AccountSync.v1");
            if (root == null || root.Count != 2 || !DataFiles.All(root.ContainsKey)) throw new InvalidOperationException("原同步恢复事务无效。");
            foreach (string file in DataFiles)
            {
                Dictionary<string, object> item = root[file] as Dictionary<string, object>;
                if (item == null || item.Count != 2 || !item.ContainsKey("old") || !item.ContainsKey("next") || !(item["next"] is string)) throw new InvalidOperationException("原同步恢复事务不完整。");
                // The current file is compared as base64 text; a missing file becomes null, so it
                // matches an entry whose old value is null.
                string current = File.Exists(Path.Combine(folder, file)) ? Convert.ToBase64String(File.ReadAllBytes(Path.Combine(folder, file))) : null;
                if (!object.Equals(current, item["old"]) && !object.Equals(current, item["next"])) throw new InvalidOperationException("原同步事务与资料不一致，未覆盖。");
                string purpose = file.StartsWith("pi-") ? "NorneLor.PI.v1" : "NorneLor.Knowledge.v1";
                // The next state must decrypt under the file's purpose and parse as JSON before
                // AccountLocal.Recover runs; the parsed value is discarded.
                Json.DeserializeObject(Encoding.UTF8.GetString(Open(Convert.FromBase64String((string)item["next"]), purpose)));
            }
        }

        /// <summary>
        /// Loads the staged profile and enforces a limit of 200 chats, each with rows. Every
        /// attachment id comes from question references plus folder names, and each must match its
        /// meta and chunk hashes.
        /// </summary>
        private static void ValidateFiles(string folder)
        {
            Dictionary<string, object> pi = (Dictionary<string, object>)new PiStore(folder).Snapshot();
            KnowledgeStore knowledge = new KnowledgeStore(folder);
            Dictionary<string, object> snapshot = knowledge.Snapshot();
            if (((Dictionary<string, object>)pi["chats"]).Count > 200) throw new InvalidOperationException("客户数量超过当前版本容量。");
            foreach (object chat in ((Dictionary<string, object>)pi["chats"]).Values)
            {
                Dictionary<string, object> state = chat as Dictionary<string, object>;
                if (state == null || !state.ContainsKey("rows")) throw new InvalidOperationException("客户资料不完整。");
                KnowledgeStore.Rows(state["rows"]).ToArray();
            }
            Dictionary<string, object>[] refs = KnowledgeStore.Rows(snapshot["categories"]).SelectMany(c => KnowledgeStore.Rows(c["questions"])).SelectMany(KnowledgeFiles.References).ToArray();
            HashSet<string> ids = new HashSet<string>(refs.Select(r => S(r, "id")));
            string root = Path.Combine(folder, "knowledge-files");
            // Adding folder names makes orphan folders that no question references go through the
            // same checks.
            if (Directory.Exists(root)) foreach (string directory in Directory.GetDirectories(root)) ids.Add(Path.GetFileName(directory));
            foreach (string id in ids)
            {
                // Wrapping meta as a single attachment runs the same References checks on it that
                // question attachments get; the result is discarded.
                Dictionary<string, object> meta = knowledge.Files.Meta(id); KnowledgeFiles.References(new Dictionary<string, object> { { "attachments", new[] { meta } } });
                if (S(meta, "id") != id) throw new InvalidOperationException("附件编号与目录不一致。");
                int chunks = Convert.ToInt32(meta["chunks"]);
                // The folder holds meta.dpapi plus one file per chunk. For example, chunks 3 needs
                // exactly 4 files: meta, 0, 1 and 2.
                if (Directory.GetFiles(Path.Combine(root, id)).Length != chunks + 1) throw new InvalidOperationException("附件分块数量不一致。");
                // Chunks are hashed in index order, so the digest covers the whole reassembled
                // file without joining the chunks in memory.
                using (SHA256 hash = SHA256.Create()) { for (int i = 0; i < chunks; i++) { byte[] data = Convert.FromBase64String(S(knowledge.Files.Read(id, i), "data")); hash.TransformBlock(data, 0, data.Length, data, 0); } hash.TransformFinalBlock(new byte[0], 0, 0); if (BitConverter.ToString(hash.Hash).Replace("-", "").ToLowerInvariant() != S(meta, "sha256")) throw new InvalidOperationException("附件内容校验不一致。"); }
                // Values are compared through Convert.ToString, so a numeric 1024 and a string
                // "1024" count as equal.
                foreach (Dictionary<string, object> row in refs.Where(x => S(x, "id") == id)) if (new[] { "name", "mime", "size", "chunks", "sha256" }.Any(k => Convert.ToString(row[k]) != Convert.ToString(meta[k]))) throw new InvalidOperationException("问答附件引用与本机文件不一致。");
            }
        }

        /// <summary>
        /// guard runs once before any work and again just before the swap; any exception it throws
        /// aborts the import. The result reports the file count and the backup folder path.
        /// </summary>
        public static Dictionary<string, object> Import(string sourcePath, string targetPath, string user, Action guard, string ownerMutex = OwnerMutex)
        {
            string source = Full(sourcePath), target = Full(targetPath);
            if (!Directory.Exists(source) || source.Equals(target, StringComparison.OrdinalIgnoreCase) || source.StartsWith(target + "\\", StringComparison.OrdinalIgnoreCase) || target.StartsWith(source + "\\", StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("导入来源与目标必须是独立资料目录。");
            // The user id goes into file names, so only 1 to 100 letters, digits, underscores and
            // hyphens are allowed.
            if (!Regex.IsMatch(user ?? "", "^[A-Za-z0-9_-]{1,100}$")) throw new InvalidOperationException("session_changed");
            using (Mutex owner = new Mutex(false, ownerMutex))
            {
                bool owned = false;
                try
                {
                    // WaitOne(0) does not wait. An abandoned mutex means its holder exited without
                    // releasing it, and the wait still grants ownership.
                    try { owned = owner.WaitOne(0); }
                    catch (AbandonedMutexException) { owned = true; }
                    if (!owned) throw new InvalidOperationException("请先在原电脑版保存资料并正常退出，再执行导入；不会强制关闭原程序。");
                    guard();
                    EmptyTarget(target);
                    List<string> selected = Selected(source, user);
                    List<FileStream> streams = new List<FileStream>();
                    // Staging and backup folders are siblings of the target with a random 8-hex
                    // suffix, so the later Directory.Move calls stay on one volume.
                    string temporary = target + ".import-" + Guid.NewGuid().ToString("N").Substring(0, 8), backup = target + ".before-import-" + Guid.NewGuid().ToString("N").Substring(0, 8);
                    try
                    {
                        Dictionary<string, byte[]> bytes = new Dictionary<string, byte[]>();
                        long total = 0;
                        foreach (string name in selected)
                        {
                            // Streams stay open with FileShare.Read until the outer finally, so
                            // other processes cannot write to the selected source files while
                            // checks run.
                            FileStream stream = new FileStream(Path.Combine(source, name), FileMode.Open, FileAccess.Read, FileShare.Read);
                            streams.Add(stream);
                            // The limits are 21,000,000 bytes per file and 536,870,912 bytes in
                            // total; total grows before the comparison, so the file that crosses
                            // the limit is the one that fails.
                            if (stream.Length > 21000000 || (total += stream.Length) > 536870912) throw new InvalidOperationException("导入资料超过安全核验容量。");
                            using (MemoryStream memory = new MemoryStream()) { stream.CopyTo(memory); bytes[name] = memory.ToArray(); }
                        }
                        Directory.CreateDirectory(temporary);
                        foreach (KeyValuePair<string, byte[]> pair in bytes) { string dest = Path.Combine(temporary, pair.Key); Directory.CreateDirectory(Path.GetDirectoryName(dest)); File.WriteAllBytes(dest, pair.Value); }
                        // Binding and Journal run on the staging copies, whose bytes are identical
                        // to what was read.
                        Binding(temporary, user); Journal(temporary);
                        string evidence = Path.Combine(temporary, "public-import-evidence");
                        Directory.CreateDirectory(evidence);
                        // Stores the data files and the journal exactly as read, with a
                        // .before-import suffix, before AccountLocal.Recover runs on staging.
                        foreach (string name in DataFiles.Concat(new[] { "account-sync/apply-journal.dpapi" })) { byte[] value; if (bytes.TryGetValue(name, out value)) File.WriteAllBytes(Path.Combine(evidence, Path.GetFileName(name) + ".before-import"), value); }
                        AccountLocal.Recover(temporary);
                        ValidateFiles(temporary);
                        // Staging never receives root session files from the source, so copying
                        // them with overwrite off does not collide.
                        foreach (string name in SessionFiles) { string src = Path.Combine(target, name); if (File.Exists(src)) File.Copy(src, Path.Combine(temporary, name), false); }
                        guard();
                        EmptyTarget(target);
                        // Only the file names are compared; the content was already read through
                        // the open streams.
                        if (!Selected(source, user).SequenceEqual(selected)) throw new InvalidOperationException("原资料在核验期间变化，导入已停止。");
                        // The receipt records a SHA-256 digest for each copied file, keyed by its
                        // relative name.
                        Dictionary<string, object> receipt = new Dictionary<string, object>
                        {
                            { "schema", 1 }, { "user_id", user }, { "source_files", bytes.ToDictionary(p => p.Key, p => (object)Digest(p.Value)) },
                            { "source_modified", false }, { "indexeddb_imported", false }, { "cookies_imported", false }, { "at", DateTime.UtcNow.ToString("o") }
                        };
                        AccountLocal.Write(Path.Combine(evidence, "receipt.dpapi"), Json.Serialize(receipt), "RalveLorPublic.ProfileImport.v1");
                        // The target becomes the backup and staging becomes the target. If the
                        // second move fails, the backup is moved back and the exception is
                        // rethrown.
                        Directory.Move(target, backup);
                        try { Directory.Move(temporary, target); }
                        catch { Directory.Move(backup, target); throw; }
                        return new Dictionary<string, object> { { "files", selected.Count }, { "backup", backup }, { "indexeddb_imported", false } };
                    }
                    finally { foreach (FileStream stream in streams) stream.Dispose(); }
                }
                finally { if (owned) owner.ReleaseMutex(); }
            }
        }
    }
}
