/*
 * Keeps attachments on disk as chunk files, each sealed with DPAPI for the current user. Command
 * drives an upload in this order: begin creates a pending directory and in-memory state; chunk
 * writes chunks strictly in sequence; commit hashes them, writes sealed metadata and renames the
 * directory to its final name. Cancel discards a pending upload. Meta and Read serve only
 * committed attachments, and References checks an entry's attachment descriptors against the same
 * limits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace NorneLor {
internal sealed class KnowledgeFiles {
    /// <summary>
    /// 196608 is divisible by 3, so a full chunk is exactly 262144 base64 characters with no
    /// padding.
    /// </summary>
    public const int ChunkSize = 196608, MaxFile = 64 * 1024 * 1024, MaxEntry = 128 * 1024 * 1024;
    readonly string root;
    readonly System.Web.Script.Serialization.JavaScriptSerializer json = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = 1000000 };
    /// <summary>
    /// Upload state exists only in this instance, so a pending directory left by a restart can no
    /// longer be committed.
    /// </summary>
    readonly Dictionary<string, Dictionary<string, object>> uploads = new Dictionary<string, Dictionary<string, object>>();
    readonly static byte[] entropy = Encoding.UTF8.GetBytes("NorneLor.KnowledgeFiles.v1");
    public KnowledgeFiles(string folder) { root = Path.Combine(folder, "knowledge-files"); }
    /// <summary>
    /// Ids must be 32 lowercase hex characters, the Guid "N" format, which keeps every path
    /// directly under root.
    /// </summary>
    string Dir(string id, bool pending = false) { if (!Regex.IsMatch(id ?? "", "^[a-f0-9]{32}$")) throw new InvalidOperationException("附件编号无效。"); return Path.Combine(root, (pending ? "pending-" : "") + id); }
    static int N(Dictionary<string, object> d, string k) { return Convert.ToInt32(d[k]); }
    static string S(Dictionary<string, object> d, string k) { return Program.Str(d, k); }
    static byte[] Seal(byte[] bytes) { return ProtectedData.Protect(bytes, entropy, DataProtectionScope.CurrentUser); }
    static byte[] Open(string file) { return ProtectedData.Unprotect(File.ReadAllBytes(file), entropy, DataProtectionScope.CurrentUser); }
    /// <summary>
    /// Limits: at most 10 attachments, unique ids, a name of 1 to 180 characters with no slash,
    /// backslash or NUL, and a chunk count equal to size rounded up to whole chunks, e.g. size
    /// 400000 gives (400000 + 196607) / 196608 = 3.
    /// </summary>
    public static Dictionary<string, object>[] References(Dictionary<string, object> q) {
        var files = q.ContainsKey("attachments") ? KnowledgeStore.Rows(q["attachments"]).ToArray() : new Dictionary<string, object>[0];
        if (files.Length > 10) throw new InvalidOperationException("每条资料最多10个附件。");
        long total = 0; var ids = new HashSet<string>();
        foreach (var f in files) {
            var id = S(f, "id");
            if (!Regex.IsMatch(id, "^[a-f0-9]{32}$") || !ids.Add(id) || S(f, "name").Length < 1 || S(f, "name").Length > 180 || S(f, "name").IndexOfAny(new[] { '\\', '/', '\0' }) >= 0 || S(f, "mime").Length > 120 || !Regex.IsMatch(S(f, "sha256"), "^[a-f0-9]{64}$")) throw new InvalidOperationException("附件信息不完整。");
            var size = N(f, "size"); if (size < 1 || size > MaxFile || N(f, "chunks") != (size + ChunkSize - 1) / ChunkSize) throw new InvalidOperationException("附件大小无效。");
            total += size;
        }
        // The sum is a long, so ten 64 MB files cannot overflow before the 128 MB check.
        if (total > MaxEntry) throw new InvalidOperationException("每条资料附件合计最多128MB。");
        return files;
    }
    /// <summary>
    /// A bad id, missing file, decryption failure or unparsable JSON all surface as the same
    /// not-found error.
    /// </summary>
    public System.Collections.Generic.Dictionary<string, object> Meta(string id) {
        try {
            return json.Deserialize<System.Collections.Generic.Dictionary<string, object>>(Encoding.UTF8.GetString(Open(Path.Combine(Dir(id), "meta.dpapi"))));
        } catch { throw new InvalidOperationException("附件未找到或无法读取，请在条目中重新添加，或导入含附件的资料包。"); }
    }
    public Dictionary<string, object> Read(string id, int index) {
        var m = Meta(id);
        if (index < 0 || index >= N(m, "chunks")) throw new InvalidOperationException("附件分块编号无效。");
        var bytes = Open(Path.Combine(Dir(id), index + ".dpapi"));
        // Only the last chunk may be short, e.g. size 400000, index 2 expects 400000 - 393216 =
        // 6784 bytes.
        if (bytes.Length != Math.Min(ChunkSize, N(m, "size") - index * ChunkSize)) throw new InvalidOperationException("附件不完整，请重新添加。");
        return new Dictionary<string, object> { { "id", id }, { "index", index }, { "data", Convert.ToBase64String(bytes) } };
    }
    public Dictionary<string, object> Command(Dictionary<string, object> v) {
        var action = S(v, "action"); var id = S(v, "asset");
        if (action == "meta") return Meta(id);
        if (action == "read") return Read(id, N(v, "index"));
        if (action == "begin") {
            var name = S(v, "name"); var mime = S(v, "mime"); var size = N(v, "size");
            // Counting uploads caps concurrent unfinished uploads at 10.
            if (size < 1 || size > MaxFile || name.Length < 1 || name.Length > 180 || name.IndexOfAny(new[] { '\\', '/', '\0' }) >= 0 || mime.Length > 120 || uploads.Count >= 10) throw new InvalidOperationException("请选择64MB以内的附件，每次最多10个。");
            id = Guid.NewGuid().ToString("N"); var state = new Dictionary<string, object> { { "id", id }, { "name", name }, { "mime", mime }, { "size", size }, { "chunks", (size + ChunkSize - 1) / ChunkSize }, { "next", 0 } };
            Directory.CreateDirectory(Dir(id, true)); uploads.Add(id, state);
            return new Dictionary<string, object> { { "id", id }, { "chunkSize", ChunkSize } };
        }
        Dictionary<string, object> pending;
        // Cancel, chunk and commit need a pending upload, so an unknown action on an unknown id
        // gets this error first.
        if (!uploads.TryGetValue(id, out pending)) throw new InvalidOperationException("附件上传已结束或中断，请重新选择文件。");
        if (action == "cancel") { uploads.Remove(id); Directory.Delete(Dir(id, true), true); return new Dictionary<string, object> { { "ok", true } }; }
        if (action == "chunk") {
            var index = N(v, "index"); var data = S(v, "data");
            // The index must equal next, so chunks arrive in order and an accepted chunk cannot be
            // resent; the length cap is one full chunk's base64 plus 4.
            if (index != N(pending, "next") || data.Length > ChunkSize / 3 * 4 + 4) throw new InvalidOperationException("附件上传顺序错误。");
            var bytes = Convert.FromBase64String(data);
            if (bytes.Length != Math.Min(ChunkSize, N(pending, "size") - index * ChunkSize) || bytes.Length == 0) throw new InvalidOperationException("附件分块大小错误。");
            var file = Path.Combine(Dir(id, true), index + ".dpapi");
            // CreateNew throws if the chunk file already exists, so an existing chunk is never
            // overwritten.
            using (var stream = new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                var sealedBytes = Seal(bytes); stream.Write(sealedBytes, 0, sealedBytes.Length); stream.Flush(true);
            }
            pending["next"] = index + 1; return new Dictionary<string, object> { { "ok", true } };
        }
        if (action != "commit") throw new InvalidOperationException("附件操作不支持。");
        if (N(pending, "next") != N(pending, "chunks")) throw new InvalidOperationException("附件尚未上传完整。");
        string hash;
        using (var h = SHA256.Create()) {
            // Chunks are decrypted and hashed in order, so the hash covers the original file
            // bytes.
            for (var i = 0; i < N(pending, "chunks"); i++) { var b = Open(Path.Combine(Dir(id, true), i + ".dpapi")); h.TransformBlock(b, 0, b.Length, b, 0); }
            h.TransformFinalBlock(new byte[0], 0, 0);
            hash = BitConverter.ToString(h.Hash).Replace("-", "").ToLowerInvariant();
        }
        // On a mismatch the upload stays pending with its chunks until cancelled.
        if (hash != S(v, "sha256")) throw new InvalidOperationException("附件校验不一致，请重新选择文件。");
        // A copy is saved, so a failed write or move leaves the pending state whole for a retry.
        var meta = new Dictionary<string, object>(pending); meta.Remove("next"); meta["sha256"] = hash;
        // The saved metadata carries id, name, mime, size, chunks and sha256, the fields
        // References checks.
        File.WriteAllBytes(Path.Combine(Dir(id, true), "meta.dpapi"), Seal(Encoding.UTF8.GetBytes(json.Serialize(meta))));
        // Metadata is written before the rename, so the final directory appears only once
        // complete.
        Directory.Move(Dir(id, true), Dir(id)); uploads.Remove(id);
        return meta;
    }
}
}
