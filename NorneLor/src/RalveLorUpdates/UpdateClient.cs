/*
 * Checks for, downloads and re-verifies installer updates against a signed release catalog,
 * keeping state under a per-user cache directory. Check fetches the catalog envelope, lets
 * Policy.Select pick a release against the stored sequence, then records a "sequence:hash" receipt
 * and the sequence, and keeps the envelope in LastEnvelope. Download streams the chosen installer
 * to a unique temp file, checks its size and SHA-256 hash, and moves it to a file named by that
 * hash. Before running, VerifyPending re-checks the kept envelope against the receipt, and
 * LockVerified re-hashes the installer while holding it open. NoLinks guards each cache path
 * against reparse points.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace RalveLorUpdates {
    internal static class UpdateSettings {
        /// <summary>
        /// RALVELOR_UPDATES_URL, when set, replaces the feed origin so a local feed can serve it.
        /// </summary>
        public static string Url(string url) { var local = Environment.GetEnvironmentVariable("RALVELOR_UPDATES_URL"); return string.IsNullOrEmpty(local) ? url : local.TrimEnd('/') + url.Substring("https://updates.example".Length); }
        public static string Cache { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalveLorUpdates", "public-account", "stable"); } }
        /// <summary>
        /// When the embedded resource is missing, the hard-coded version and build are returned.
        /// Otherwise the version, build and keys are all taken from the resource.
        /// </summary>
        public static Policy Read() {
            var p = new Policy { CurrentVersion = "0.1.15", CurrentBuild = 15 };
            using (var s = Assembly.GetExecutingAssembly().GetManifestResourceStream("RalveLorUpdates.Trust.json")) {
                if (s == null) return p;
                using (var reader = new StreamReader(s)) {
                    var d = Policy.Obj(new JavaScriptSerializer().DeserializeObject(reader.ReadToEnd()));
                    p.CurrentVersion = Policy.Text(d, "current_version");
                    p.CurrentBuild = Policy.Number(d, "current_build");
                    var keys = new List<TrustKey>();
                    // JavaScriptSerializer returns JSON arrays as object[], so the cast expects
                    // "keys" to be an array. Each entry's key_id, n and e strings are copied as
                    // they stand.
                    foreach (var o in (object[])Policy.Value(d, "keys")) { var m = Policy.Obj(o); keys.Add(new TrustKey { Id = Policy.Text(m, "key_id"), N = Policy.Text(m, "n"), E = Policy.Text(m, "e") }); }
                    p.Keys = keys.ToArray();
                }
            }
            return p;
        }
    }
    internal sealed class UpdateClient : IDisposable {
        private readonly HttpClient http;
        private readonly string cache;
        private readonly Policy policy;
        public byte[] LastEnvelope;
        public UpdateClient(Policy selected, string cacheRoot, HttpMessageHandler handler = null) {
            policy = selected; cache = Path.GetFullPath(cacheRoot);
            // The default handler disables redirects, cookies and proxies. The client timeout is
            // infinite because each request gets its own linked token: 20 seconds for the catalog
            // and 10 minutes for a download.
            http = new HttpClient(handler ?? new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, UseProxy = false }) { Timeout = Timeout.InfiniteTimeSpan };
            // This setting is process-wide, so it also applies to every other ServicePointManager
            // connection in the process.
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
        }
        /// <summary>
        /// Hashes from the stream's current position to its end and returns lowercase hex. This is
        /// why callers rewind a stream before hashing it again.
        /// </summary>
        internal static string Hash(Stream stream) { using (var h = SHA256.Create()) return string.Concat(h.ComputeHash(stream).Select(b => b.ToString("x2"))); }
        /// <summary>
        /// Passes 0 as the stored sequence, then requires catalog-receipt.txt to equal exactly
        /// "sequence:hash" for this envelope. For example, sequence 42 must match a receipt of
        /// "42:&lt;hash&gt;", so any envelope other than the one Check last recorded is rejected.
        /// </summary>
        internal static Release VerifyPending(Policy policy, byte[] envelope, string root) {
            NoLinks(root);
            long sequence;
            Release release = policy.Select(envelope, 0, DateTimeOffset.UtcNow, out sequence);
            if (release == null) throw new UpdateProblem("待安装版本已不适用，请重新检查更新。");
            var d = Policy.Obj(new JavaScriptSerializer().DeserializeObject(Encoding.UTF8.GetString(envelope)));
            string catalogHash;
            // The catalog hash covers the base64-decoded payload bytes, not the whole envelope
            // text.
            using (var ms = new MemoryStream(Convert.FromBase64String(Policy.Text(d, "payload")))) catalogHash = Hash(ms);
            string receipt = sequence.ToString(CultureInfo.InvariantCulture) + ":" + catalogHash;
            if (!File.Exists(Path.Combine(root, "catalog-receipt.txt")) || File.ReadAllText(Path.Combine(root, "catalog-receipt.txt")) != receipt) throw new UpdateProblem("发布记录已更新或无法核对，本次安装取消，请重新检查更新。");
            return release;
        }
        public static void NoLinks(string path) {
            // Walks from the full path up to the root, where GetDirectoryName yields null. Parts
            // that do not exist yet are skipped, so a cache that has not been created still
            // passes, but any existing symlink or junction aborts.
            for (string p = Path.GetFullPath(path); !string.IsNullOrEmpty(p); p = Path.GetDirectoryName(p))
               if ((File.Exists(p) || Directory.Exists(p)) && (File.GetAttributes(p)&FileAttributes.ReparsePoint)!=0) throw new UpdateProblem("更新缓存包含目录映射，未写入。");
        }
        public async Task<Release> Check(CancellationToken ct) {
            if (policy.Keys.Length == 0) throw new UpdateProblem("此安装包尚未接通可信更新渠道。当前版本可继续使用；首次接入后即可在这里更新。");
            NoLinks(cache); Directory.CreateDirectory(cache);
            string sequenceFile = Path.Combine(cache, "sequence.txt");
            long current = 0;
            // A missing sequence file counts as 0. A file that is present but unparsable or
            // negative throws instead of being reset.
            if (File.Exists(sequenceFile) && !(long.TryParse(File.ReadAllText(sequenceFile), out current) && current>=0)) throw new UpdateProblem("本机更新记录无法核对，原版本保持。");
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct)) {
                timeout.CancelAfter(20000);
                using (var response = await http.GetAsync(UpdateSettings.Url(Policy.CatalogUrl), HttpCompletionOption.ResponseHeadersRead, timeout.Token)) {
                    RequireOk(response);
                    using (var source = await response.Content.ReadAsStreamAsync())
                    using (var memory = new MemoryStream()) {
                        // The catalog body is capped at 256 KiB. No expected length is given, so
                        // only the cap applies.
                        await Copy(source, memory, Policy.MaxCatalog, -1, null, timeout.Token);
                        byte[] envelope = memory.ToArray(); long sequence;
                        Release release = policy.Select(envelope, current, DateTimeOffset.UtcNow, out sequence);
                        var d = Policy.Obj(new JavaScriptSerializer().DeserializeObject(Encoding.UTF8.GetString(envelope)));
                        string catalogHash;
                        using (var ms = new MemoryStream(Convert.FromBase64String(Policy.Text(d, "payload")))) catalogHash = Hash(ms);
                        string receipt = Path.Combine(cache, "catalog-receipt.txt"), next = sequence.ToString(CultureInfo.InvariantCulture)+":"+catalogHash;
                        // Rejects a malformed receipt, a stored sequence above the new one, or the
                        // same sequence with a different hash. For example, a receipt of "7:aa"
                        // rejects sequence 7 with hash bb but accepts sequence 8.
                        if (File.Exists(receipt)) { var parts = File.ReadAllText(receipt).Split(':'); long known; if (parts.Length!=2 || !long.TryParse(parts[0], out known) || known > sequence || (known==sequence && parts[1] != catalogHash)) throw new UpdateProblem("同一发布序号的更新目录发生变化，请联系维护人员。"); }
                        // The receipt is written before the sequence file. LastEnvelope is what a
                        // caller later hands to VerifyPending.
                        Atomic(receipt, next); Atomic(sequenceFile, sequence.ToString(CultureInfo.InvariantCulture)); LastEnvelope = envelope; return release;
                    }
                }
            }
        }
        /// <summary>
        /// Writes to a uniquely named temp file with CreateNew and flushes it to disk. It then
        /// swaps the temp file in with File.Replace, or with File.Move when no target file exists
        /// yet.
        /// </summary>
        private static void Atomic(string path, string value) { string tmp = path + "." + Guid.NewGuid().ToString("N"); using (var s = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { byte[] b = Encoding.UTF8.GetBytes(value); s.Write(b, 0, b.Length); s.Flush(true); } if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path); }
        private static void RequireOk(HttpResponseMessage response) { if (response.StatusCode != HttpStatusCode.OK) throw new UpdateProblem("官方更新服务暂时不可用（" + (int)response.StatusCode + "），原版本可继续使用。"); }
        /// <summary>
        /// limit is a hard cap, and an expected value of -1 turns off the exact-length check. The
        /// size check runs before each write, so an oversized chunk is never written.
        /// </summary>
        internal static async Task Copy(Stream source, Stream target, long limit, long expected, Action<long,long> progress, CancellationToken ct) {
            byte[] buffer = new byte[65536]; long total = 0;
            while (true) { int read = await source.ReadAsync(buffer,0,buffer.Length,ct); if (read==0) break; total += read; if (total>limit || (expected>=0 && total>expected)) throw new UpdateProblem("下载文件大小不符，未安装。"); await target.WriteAsync(buffer,0,read,ct); if (progress != null) progress(total, expected); }
            if (expected>=0 && total != expected) throw new UpdateProblem("下载未完成，原版本保持，可重新下载。");
        }
        public async Task<string> Download(Release release, Action<long,long> progress, CancellationToken ct) {
            if (DateTimeOffset.UtcNow >= release.Expires) throw new UpdateProblem("更新目录已过期，请先重新检查。");
            // The return value of ArtifactUri is discarded, so it only matters here through any
            // exception it raises.
            Policy.ArtifactUri(release.Url); NoLinks(cache); Directory.CreateDirectory(cache);
            string finalPath = Path.Combine(cache, release.Sha256 + ".exe"), tempPath = finalPath + "." + Guid.NewGuid().ToString("N") + ".part";
            // An existing hash-named file is reused only when both its size and its hash match.
            // Otherwise the method throws rather than overwrite the file.
            if (File.Exists(finalPath)) { using (var old = new FileStream(finalPath, FileMode.Open, FileAccess.Read, FileShare.Read)) if (old.Length == release.Size && Hash(old) == release.Sha256) { if (progress != null) progress(release.Size, release.Size); return finalPath; } throw new UpdateProblem("已有下载文件校验不符，请关闭更新页后联系维护人员。"); }
            try {
                using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct)) {
                    timeout.CancelAfter(TimeSpan.FromMinutes(10));
                    using (var response = await http.GetAsync(UpdateSettings.Url(release.Url), HttpCompletionOption.ResponseHeadersRead, timeout.Token)) {
                        RequireOk(response);
                        // A missing Content-Length header is allowed, because Copy still enforces
                        // the exact size.
                        if (response.Content.Headers.ContentLength.HasValue && response.Content.Headers.ContentLength.Value != release.Size) throw new UpdateProblem("下载长度与发布记录不符。");
                        using (var source = await response.Content.ReadAsStreamAsync())
                        using (var target = new FileStream(tempPath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None)) {
                            await Copy(source, target, release.Size, release.Size, progress, timeout.Token);
                            // The data is flushed to disk and the stream rewound before hashing,
                            // since Hash reads from the current position.
                            target.Flush(true); target.Position = 0; if (Hash(target) != release.Sha256) throw new UpdateProblem("安装包校验失败，未启动安装。");
                        }
                        // The move runs only after the target stream is closed. The finally block
                        // deletes the temp file on any failure, and after a successful move there
                        // is nothing left to delete.
                        File.Move(tempPath, finalPath); return finalPath;
                    }
                }
            } finally { if (File.Exists(tempPath)) File.Delete(tempPath); }
        }
        /// <summary>
        /// The returned stream shares only read access, so other writers are blocked while the
        /// caller holds it. The caller owns the stream and must dispose it, and it is disposed here
        /// if a check fails.
        /// </summary>
        public static FileStream LockVerified(string path, Release release) { NoLinks(path); var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read); try { if (DateTimeOffset.UtcNow >= release.Expires || stream.Length != release.Size || Hash(stream) != release.Sha256) throw new UpdateProblem("安装前复核未通过，请重新检查更新。"); return stream; } catch { stream.Dispose(); throw; } }
        public void Dispose() { http.Dispose(); }
    }
}
