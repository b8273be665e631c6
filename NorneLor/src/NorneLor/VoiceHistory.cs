/*
 * Caches translated voice results for chat messages and answers the chat page's messages about
 * them. InlineVoiceHost checks each message's scope, binding and id, derives a cache key from the
 * binding and the normalized context, and answers from its in-memory map or the encrypted
 * VoiceHistory file. On a miss it sends the audio for translation and stores a finished result in
 * both stores. A scope change or cancel raises a generation counter and cancels a shared token, so
 * results from older requests are dropped. A cached Chinese translation can also be spoken with an
 * installed Chinese voice.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Speech.Synthesis;
using System.Web.Script.Serialization;

namespace NorneLor
{
    /// <summary>
    /// Holds up to 40 finished results, newest first, in one file encrypted with DPAPI for the
    /// current Windows user. The in-memory rows are replaced only after a successful write.
    /// </summary>
    internal sealed class VoiceHistory
    {
        /// <summary>
        /// Extra entropy passed to both Protect and Unprotect; changing it makes existing files
        /// unreadable.
        /// </summary>
        static readonly byte[] Entropy = Encoding.UTF8.GetBytes("NorneLor.VoiceHistory.v1");
        /// <summary>
        /// Part of every inline key and compared with the service's reply, so changing it orphans
        /// all cached entries and rejects replies that carry a different revision.
        /// </summary>
        public const string Revision = "2026-11-17-context2";
        readonly string file;
        readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 1500000 };
        List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
        /// <summary>
        /// A missing file gives an empty history. An unreadable file makes construction throw and
        /// leaves the file in place.
        /// </summary>
        public VoiceHistory(string folder)
        {
            Directory.CreateDirectory(folder);
            file = Path.Combine(folder, "voice-results.dpapi");
            if (!File.Exists(file)) return;
            try {
                rows = json.Deserialize<List<Dictionary<string, object>>>(Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(file), Entropy, DataProtectionScope.CurrentUser)));
                // Rejects the whole file when there are more than 40 rows, a key is not 64
                // lowercase hex characters, or a row lacks original or Chinese text.
                if (rows == null || rows.Count > 40 || rows.Any(r => r == null || !Regex.IsMatch(Str(r, "key"), "^[0-9a-f]{64}$") || string.IsNullOrWhiteSpace(Str(r, "original")) || string.IsNullOrWhiteSpace(Str(r, "chinese"))))
                    throw new Exception();
            } catch { throw new InvalidOperationException("已译语音记录暂时无法读取，原文件已保留。本次仍可翻译，请联系管理员检查记录。"); }
        }
        /// <summary>
        /// Returns an empty string for a missing key or a non-string value, so later checks never
        /// see null.
        /// </summary>
        static string Str(Dictionary<string, object> d, string key) { object v; return d.TryGetValue(key, out v) && v is string ? (string)v : ""; }
        /// <summary>
        /// Normalizes the page's context into at most 16 role/text entries. A missing or null value
        /// gives an empty array. A string or a dictionary is refused even though both are
        /// enumerable.
        /// </summary>
        public static object[] Context(Dictionary<string, object> input)
        {
            object value; if (!input.TryGetValue("context", out value) || value == null) return new object[0];
            var raw = value as System.Collections.IEnumerable;
            if (raw == null || value is string || value is System.Collections.IDictionary) throw new InvalidOperationException("语音上下文格式不正确。");
            var list = new List<object>(); int total = 0;
            foreach (var item in raw)
            {
                var d = item as Dictionary<string, object>;
                // Each entry must be a dictionary with exactly the two keys role and text.
                if (d == null || d.Count != 2 || !d.ContainsKey("role") || !d.ContainsKey("text")) throw new InvalidOperationException("语音上下文格式不正确。");
                var role = Str(d, "role"); var text = Str(d, "text"); total += text.Length;
                // The total counts untrimmed lengths. For example, seven 800-character texts reach
                // 5600, and an eighth reaches 6400 and throws. Because the count check runs before
                // the add, a seventeenth entry throws.
                if ((role != "in" && role != "out") || string.IsNullOrWhiteSpace(text) || text.Length > 800 || total > 6000 || list.Count >= 16) throw new InvalidOperationException("语音上下文过长或收发身份不明确。");
                list.Add(new Dictionary<string, object> { { "role", role }, { "text", text.Trim() } });
            }
            return list.ToArray();
        }
        /// <summary>
        /// The serialized context is part of the key, so the same message with different
        /// surrounding context gets a separate cache entry.
        /// </summary>
        public static string InlineKey(string binding, object[] context) {
            return Key("inline-message:" + Revision + ":" + binding + ":" + new JavaScriptSerializer().Serialize(context), "auto");
        }
        /// <summary>
        /// An absent flag means false; any value that is not a bool throws.
        /// </summary>
        public static bool Force(Dictionary<string, object> input) { object value; if (!input.TryGetValue("retranslate", out value)) return false; if (!(value is bool)) throw new InvalidOperationException("重新听译标记不正确。"); return (bool)value; }
        /// <summary>
        /// Hashes the language, a newline and the text with SHA-256 into 64 lowercase hex
        /// characters. This matches the pattern checked on load and save.
        /// </summary>
        public static string Key(string audio, string language) { using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(language + "\n" + audio))).Replace("-", "").ToLowerInvariant(); }
        /// <summary>
        /// Returns copies of the rows, so callers can change them without altering stored rows.
        /// </summary>
        public object Snapshot() { return rows.Select(r => new Dictionary<string, object>(r)).ToArray(); }
        public Dictionary<string, object> Find(string key) { var r = rows.FirstOrDefault(x => Str(x, "key") == key); return r == null ? null : new Dictionary<string, object>(r); }
        /// <summary>
        /// Writes to a temporary file and flushes it to disk. It then replaces the target, keeping
        /// the old file as a backup. If any step throws, rows keep their old value.
        /// </summary>
        void Commit(List<Dictionary<string, object>> next) {
            // The 1,000,000-character limit stays below the serializer's 1,500,000 maximum, so a
            // saved file can always be read back.
            var text = json.Serialize(next); if (text.Length > 1000000) throw new InvalidOperationException("语音记录空间不足，本次结果仍可查看和复制。");
            var bytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(text), Entropy, DataProtectionScope.CurrentUser); var temp = file + ".tmp";
            using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None)) { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
            if (File.Exists(file)) File.Replace(temp, file, file + ".previous"); else File.Move(temp, file); rows = next;
        }
        /// <summary>
        /// Silently skips results that are not done, have a malformed key, or have empty or
        /// oversized texts. Only whitelisted fields are copied into the stored row.
        /// </summary>
        public void Save(string key, string name, string requestedLanguage, Dictionary<string, object> result) {
            if (!Regex.IsMatch(key, "^[0-9a-f]{64}$") || Str(result, "state") != "done") return;
            var original = Str(result, "original"); var chinese = Str(result, "chinese");
            if (string.IsNullOrWhiteSpace(original) || original.Length > 6000 || string.IsNullOrWhiteSpace(chinese) || chinese.Length > 10000) return;
            var language = Str(result, "language"); double seconds = 0; object raw;
            if (result.TryGetValue("seconds", out raw)) try { seconds = Convert.ToDouble(raw); } catch { }
            // An unparsable, negative, infinite or NaN duration, or one over 120 seconds, is
            // stored as 0.
            if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0 || seconds > 120) seconds = 0;
            var clean = new Dictionary<string, object> { { "key", key }, { "name", Path.GetFileName(name ?? "") }, { "requestedLanguage", requestedLanguage }, { "original", original }, { "chinese", chinese }, { "language", language }, { "seconds", seconds }, { "state", "done" }, { "savedAt", DateTime.UtcNow.ToString("o") } };
            // Review is assumed needed unless the result carries an explicit false bool.
            clean["revision"] = Str(result, "revision"); clean["needs_review"] = !result.ContainsKey("needs_review") || !(result["needs_review"] is bool) || (bool)result["needs_review"];
            var reason = Str(result, "review_reason"); clean["review_reason"] = reason.Length <= 240 ? reason : "识别结果需要核对。";
            // Only a boxed int is accepted, clamped to 0–16. For example, 20 is stored as 16 and
            // -3 as 0.
            int count = 0; if (result.TryGetValue("context_count", out raw) && raw is int) count = (int)raw; clean["context_count"] = Math.Max(0, Math.Min(16, count));
            if (((string)clean["name"]).Length > 180) clean["name"] = ((string)clean["name"]).Substring(0, 180);
            // Drops any older row with the same key, puts the new row first, and keeps the first
            // 40 rows.
            var next = rows.Where(r => Str(r, "key") != key).Select(r => new Dictionary<string, object>(r)).ToList(); next.Insert(0, clean); Commit(next.Take(40).ToList());
        }
        /// <summary>
        /// Writes an empty history, then overwrites the backup with the new empty file.
        /// </summary>
        public void Clear() { Commit(new List<Dictionary<string, object>>()); File.Copy(file, file + ".previous", true); }
    }

    /// <summary>
    /// Bridges the chat page and the translation request function. All state is touched from the
    /// handler's calling context, and speech-end events are posted back to it.
    /// </summary>
    internal sealed class InlineVoiceHost : IDisposable
    {
        readonly Func<string, object, CancellationToken, Task<Dictionary<string, object>>> request;
        readonly Action<object> post;
        readonly Func<bool> allowed;
        readonly Action openFile;
        readonly VoiceHistory history;
        /// <summary>
        /// Session cache keyed like the history, used first and kept to at most 40 entries.
        /// </summary>
        readonly Dictionary<string, Dictionary<string, object>> memory = new Dictionary<string, Dictionary<string, object>>();
        /// <summary>
        /// Running translations keyed by binding, newline and id; all are linked to the shared
        /// cancellation source.
        /// </summary>
        readonly Dictionary<string, CancellationTokenSource> jobs = new Dictionary<string, CancellationTokenSource>();
        SpeechSynthesizer speech;
        Prompt prompt;
        CancellationTokenSource cancellation = new CancellationTokenSource();
        string scope = "", voice = "", spokenBinding = "";
        /// <summary>
        /// Raised by Suspend so that awaits started earlier fail the Live check.
        /// </summary>
        int generation;
        bool disposed, speechTried;
        /// <summary>
        /// Captured at construction; without it, speech-end events are never reported.
        /// </summary>
        readonly SynchronizationContext ui = SynchronizationContext.Current;
        public InlineVoiceHost(Func<string, object, CancellationToken, Task<Dictionary<string, object>>> call, Action<object> send, Func<bool> canUse, string folder, Action fallback) {
            request = call; post = send; allowed = canUse; openFile = fallback;
            // A history that cannot be read leaves history null, and results are then cached in
            // memory only.
            try { history = new VoiceHistory(folder); } catch { history = null; }
        }
        static string S(Dictionary<string, object> d, string k) { object v; return d.TryGetValue(k, out v) && v is string ? (string)v : ""; }
        /// <summary>
        /// Allows 3 to 900 characters with no control characters.
        /// </summary>
        static bool ValidBinding(string b) { return b.Length > 2 && b.Length <= 900 && !b.Any(char.IsControl); }
        /// <summary>
        /// A result is delivered only if the host is not disposed, use is still allowed, and
        /// neither the generation nor the scope has changed since the request started.
        /// </summary>
        bool Live(int g, string s) { return !disposed && allowed() && g == generation && scope == s; }
        void Emit(object o) { if (!disposed && allowed()) post(o); }
        /// <summary>
        /// Runs at most once. If no enabled Chinese voice is found, voice stays empty and speak
        /// requests report an error.
        /// </summary>
        void InitSpeech() {
            if (speechTried) return; speechTried = true;
            try {
                speech = new SpeechSynthesizer();
                var voiceinfo = speech.GetInstalledVoices().FirstOrDefault(v => v.Enabled && v.VoiceInfo.Culture.TwoLetterISOLanguageName == "zh");
                if (voiceinfo != null) { voice = voiceinfo.VoiceInfo.Name; speech.SelectVoice(voice); speech.SetOutputToDefaultAudioDevice(); }
                // Reports the end only for the current prompt. StopSpeech clears prompt first, so
                // cancelled speech raises no event.
                speech.SpeakCompleted += (s, e) => { if (ui != null) ui.Post(_ => { if (!disposed && ReferenceEquals(e.Prompt, prompt)) { prompt = null; Emit(new { type = "inline-voice-speech-ended", scope, binding = spokenBinding, error = e.Error == null ? "" : "中文朗读未完成，请检查电脑声音。" }); } }, null); };
            } catch { voice = ""; if (speech != null) speech.Dispose(); speech = null; }
        }
        public void StopSpeech() { prompt = null; if (speech != null) try { speech.SpeakAsyncCancelAll(); } catch { } }
        /// <summary>
        /// Cancels the shared source before disposing it, which also cancels every linked job.
        /// Clearing jobs makes late handlers treat their job as cancelled.
        /// </summary>
        public void Suspend() {
            generation++; scope = ""; cancellation.Cancel(); jobs.Clear(); cancellation.Dispose(); cancellation = new CancellationTokenSource(); StopSpeech();
        }
        /// <summary>
        /// Returns a copy, so setting the cached flag does not alter stored entries.
        /// </summary>
        Dictionary<string, object> Find(string key) {
            Dictionary<string, object> cached;
            if (memory.TryGetValue(key, out cached)) return new Dictionary<string, object>(cached);
            if (history != null) return history.Find(key);
            return null;
        }
        /// <summary>
        /// Scope and stop messages are handled before the scope check. All other messages need the
        /// current non-empty scope, and translations also need a binding prefixed by the scope and
        /// a bar.
        /// </summary>
        public async Task Handle(Dictionary<string, object> d) {
            if (disposed || !allowed()) return;
            var type = S(d, "type"); var s = S(d, "scope"); var id = S(d, "id"); var binding = S(d, "binding");
            if (type == "inline-voice-scope") {
                if (s.Length > 512 || s.Any(char.IsControl)) return;
                if (scope != s) { Suspend(); scope = s; }
                InitSpeech(); Emit(new { type = "inline-voice-host", scope, speech = voice != "" }); return;
            }
            if (type == "inline-voice-stop") { StopSpeech(); return; }
            if (s != scope || s.Length == 0) return;
            // With an id and binding it cancels that single job. Otherwise it cancels every job
            // while keeping the current scope.
            if (type == "inline-voice-cancel") { if (id.Length > 0 && binding.Length > 0) { var cancel = binding + "\n" + id; CancellationTokenSource owned; if (jobs.TryGetValue(cancel, out owned)) { jobs.Remove(cancel); owned.Cancel(); } } else { var retained = scope; Suspend(); scope = retained; } return; }
            if (type == "inline-voice-file") { StopSpeech(); if (openFile != null) openFile(); return; }
            if (!ValidBinding(binding) || !binding.StartsWith(scope + "|", StringComparison.Ordinal) || !Regex.IsMatch(id, "^[0-9]{1,12}$")) return;
            object[] context; bool retranslate;
            try { context = VoiceHistory.Context(d); retranslate = VoiceHistory.Force(d); }
            catch (InvalidOperationException e) { Emit(new { type = "inline-voice-result", scope = s, binding, id, error = e.Message }); return; }
            var key = VoiceHistory.InlineKey(binding, context); var g = generation;
            if (type == "inline-voice-speak") {
                // Nothing happens if there is no cached Chinese text for this key.
                InitSpeech(); var found = Find(key); var chinese = found == null ? "" : S(found, "chinese"); if (chinese.Length == 0 || chinese.Length > 10000) return;
                if (voice == "" || speech == null) { Emit(new { type = "inline-voice-error", scope = s, binding, id, error = "这台电脑没有本地中文声音，中文文字仍可查看。" }); return; }
                StopSpeech();
                try { spokenBinding = binding; prompt = speech.SpeakAsync(chinese); }
                catch { Emit(new { type = "inline-voice-error", scope = s, binding, id, error = "中文朗读未完成，请检查电脑声音。" }); }
                return;
            }
            if (type != "inline-voice-lookup" && type != "inline-voice-translate") return;
            try {
                // A retranslate request skips both caches.
                Dictionary<string, object> cached = retranslate ? null : Find(key);
                if (cached != null) { cached["cached"] = true; Emit(new { type = "inline-voice-result", scope = s, binding, id, result = cached }); return; }
                if (type == "inline-voice-lookup") { Emit(new { type = "inline-voice-result", scope = s, binding, id, result = (object)null }); return; }
                // Allows at most two translations at once. A repeated binding and id is ignored
                // after this check.
                if (jobs.Count >= 2) throw new InvalidOperationException("已有两条语音同时处理中，请完成或取消一条后重试。");
                // The character bound matches the byte bound below: 3,840,044 bytes encode to
                // 5,120,060 base64 characters.
                var audio = S(d, "audio"); if (audio.Length < 100 || audio.Length > 5120060) throw new InvalidOperationException("请选择0.25秒至2分钟的语音。");
                byte[] bytes; try { bytes = Convert.FromBase64String(audio); } catch { throw new InvalidOperationException("语音读取不完整，请重新加载这条语音。"); }
                // Checks the RIFF tag at offset 0 and the WAVE tag at offset 8 before sending.
                if (bytes.Length < 8044 || bytes.Length > 3840044 || Encoding.ASCII.GetString(bytes, 0, 4) != "RIFF" || Encoding.ASCII.GetString(bytes, 8, 4) != "WAVE") throw new InvalidOperationException("语音格式或时长不支持，请使用两分钟以内的语音。");
                var job = binding + "\n" + id;
                if (jobs.ContainsKey(job)) return;
                // The job stops on its own 85-second timeout or when the shared source is
                // cancelled by Suspend.
                var source = CancellationTokenSource.CreateLinkedTokenSource(cancellation.Token); jobs.Add(job, source); source.CancelAfter(85000);
                try {
                    var result = await request("/voice/translate", new { audio, language = "auto", context, retranslate }, source.Token);
                    // A reply to a cancelled, suspended or replaced request is dropped without a
                    // message.
                    if (!Live(g, s) || source.IsCancellationRequested || !jobs.ContainsKey(job)) return;
                    if (S(result, "revision") != VoiceHistory.Revision) throw new InvalidOperationException("公司语音服务尚未更新，请管理员更新后重新听译；原音保留。");
                    if (S(result, "state") == "done" && S(result, "original").Length > 0 && S(result, "chinese").Length > 0) {
                        // Removes one entry once 40 are held, so the map stays bounded.
                        if (memory.Count >= 40) memory.Remove(memory.Keys.First());
                        memory[key] = new Dictionary<string, object>(result);
                        if (history != null) {
                            try { history.Save(key, "聊天内语音", "auto", result); result["savedLocally"] = true; }
                            catch { result["saveWarning"] = "中文已显示，本机缓存保存未完成。"; }
                        }
                    }
                    Emit(new { type = "inline-voice-result", scope = s, binding, id, result });
                } catch (OperationCanceledException) {
                    // Only a timeout reaches the page here. A single-job cancel has already
                    // removed the job, and a suspend changes the generation.
                    if (Live(g, s) && jobs.ContainsKey(job)) Emit(new { type = "inline-voice-result", scope = s, binding, id, error = "本条语音处理超时，请重试；原音保留。" });
                }
                finally { CancellationTokenSource owned; if (jobs.TryGetValue(job, out owned) && ReferenceEquals(owned, source)) jobs.Remove(job); source.Dispose(); }
            } catch (OperationCanceledException) {} catch (Exception e) { if (Live(g, s)) Emit(new { type = "inline-voice-result", scope = s, binding, id, error = e is InvalidOperationException ? e.Message : "语音处理未完成，请点击本条语音重试。" }); }
        }
        public void Dispose() {
            // Suspend runs first while the host can still cancel. Disposed is set afterwards, so
            // later calls do nothing.
            if (disposed) return; Suspend(); disposed = true; cancellation.Dispose(); if (speech != null) speech.Dispose(); memory.Clear();
        }
    }
}
