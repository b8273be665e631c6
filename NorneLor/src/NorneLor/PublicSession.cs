/*
 * Holds one signed-in account session for a remote account service. SMS sign-in yields access and
 * refresh tokens, which are saved per account under the data root and restored on the next start.
 * Every network call goes through Raw, which applies size limits and timeouts and checks an epoch
 * counter, so a result that arrives after logout, Dispose or a new sign-in is discarded as
 * "session_changed". AccountRequest adds a route whitelist, refresh before expiry and one retry
 * after a 401. Request builds text translation jobs on AccountRequest, or answers from a fixed
 * demo table. One gate serializes refreshes and restores, another serializes translations; Logout
 * clears local state before revoking on the server.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Collections.Generic;
namespace NorneLor
{
    internal sealed class PublicSession : IDisposable
    {
        public static readonly string ApiRoot = Environment.GetEnvironmentVariable("RALVELOR_ACCOUNT_API") ?? "https://chat-translate.example/account-api";
        public const string Version = "0.1.15";
        public const string Consent = "public-v1-20261118";
        /// <summary>
        /// Raised synchronously at the end of Logout, after local state is cleared. This includes
        /// logouts triggered internally by a 401 in Refresh or AccountRequest.
        /// </summary>
        public event Action Ended;
        /// <summary>
        /// The serializer's own length cap is raised high; the effective response cap is the 2 MiB
        /// limit enforced while reading in Raw.
        /// </summary>
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 20000000 };
        private readonly HttpClient http;
        /// <summary>
        /// Shared by TryRestore and Refresh, so two callers never send the same refresh token at
        /// the same time.
        /// </summary>
        private readonly SemaphoreSlim refreshGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Allows one real translation at a time, so the read-modify-write of the job file in
        /// Request is never interleaved.
        /// </summary>
        private readonly SemaphoreSlim textGate = new SemaphoreSlim(1, 1);
        private readonly string root;
        private readonly int timeoutMs;
        /// <summary>
        /// Linked into every Raw call. Logout cancels and replaces it and Dispose cancels it, so
        /// in-flight requests are aborted.
        /// </summary>
        private CancellationTokenSource lifetime = new CancellationTokenSource();
        /// <summary>
        /// The exact routes AccountRequest accepts, compared ordinally with no prefix matching.
        /// </summary>
        private static readonly HashSet<string> AccountPaths = new HashSet<string>(new[]
        {
            "/v1/account/me", "/v1/account/entitlements", "/v1/sync/push", "/v1/sync/pull",
            "/v1/workspace/assets", "/v1/workspace/pi", "/v1/text/translate"
        }, StringComparer.Ordinal);
        /// <summary>
        /// Demo mode answers only these exact source texts (ordinal match) and never touches the
        /// network.
        /// </summary>
        private static readonly Dictionary<string, string> DemoText = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["Hello, can you ship two mattresses to Mombasa?"] = "你好，你们能把两张床垫发到蒙巴萨吗？",
            ["Yes. Please tell me the size you need."] = "可以。请告诉我你需要的尺寸。",
            ["I need 6 by 6 feet. How much is shipping?"] = "我需要 6 × 6 英尺的。运费是多少？",
            ["Please do not change the agreed quantity."] = "请不要更改已商定的数量。",
            ["Do you have this model in stock?"] = "这个型号有现货吗？",
            ["I will check the stock and confirm today."] = "我会核对库存，并在今天确认。",
            ["我们先确认尺寸，再核算运费。"] = "我们先确认尺寸，再核算运费。"
        };
        /// <summary>
        /// Empty string means "no value" for access, refresh, user and profile; IsAuthenticated
        /// relies on this.
        /// </summary>
        private string access = "";
        private string refresh = "";
        private string user = "";
        private string profile = "";
        /// <summary>
        /// The profile folder of a restore in progress, so that a rejected restore or a logout
        /// during restore can delete its saved files.
        /// </summary>
        private string restoreProfile = "";
        /// <summary>
        /// UTC expiry of the access token; a refresh starts once it is within 30 seconds of now.
        /// </summary>
        private DateTime expires;
        private Dictionary<string, object> account;
        /// <summary>
        /// Incremented by Verify, Logout, Dispose and by TryRestore once it finds saved state.
        /// Async operations capture it, and Check throws when it has moved.
        /// </summary>
        private int epoch;
        private bool disposed;
        /// <summary>
        /// Set when a refresh_pending marker is written; cleared only by AcceptTokens or Logout.
        /// While set, Refresh refuses to spend the refresh token again.
        /// </summary>
        private bool refreshUncertain;
        private Task logoutTask = Task.FromResult(0);
        /// <summary>
        /// Snapshot of tokens whose save failed. It is retried by CommitPendingSession at restore
        /// and before each account request.
        /// </summary>
        private PendingSession pendingSave;
        public PublicSession(string dataRoot, HttpMessageHandler handler = null, int requestTimeoutMs = 55000)
        {
            // The timeout must be at least 1 ms; it caps each request through CancelAfter in Raw.
            if (requestTimeoutMs < 1) throw new ArgumentOutOfRangeException("requestTimeoutMs");
            root = Path.GetFullPath(dataRoot);
            timeoutMs = requestTimeoutMs;
            // ServicePointManager is process-wide, so this affects every connection in the
            // process, not just this client.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            // The client timeout is infinite because Raw gives each request its own cancellation
            // deadline.
            http = new HttpClient(handler ?? CreatePublicHandler()) { Timeout = Timeout.InfiniteTimeSpan };
        }
        internal static HttpClientHandler CreatePublicHandler()
        {
            return new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, UseProxy = false };
        }
        /// <summary>
        /// Returns lowercase hex SHA-256 of the UTF-8 text, always 64 characters. It is used for
        /// profile folder names and translation job keys.
        /// </summary>
        internal static string Hash(string text)
        {
            using (var sha = SHA256.Create())
            return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
        }
        /// <summary>
        /// Accepts ids of 1–100 letters, digits, underscores or hyphens; anything else, including
        /// an empty id from a missing user_id, throws. The folder is named by the id's hash, giving
        /// root/accounts/&lt;64 hex&gt;/profile.
        /// </summary>
        internal static string ProfileFor(string root, string id)
        {
            if (!Regex.IsMatch(id ?? "", "^[A-Za-z0-9_-]{1,100}$")) throw new InvalidOperationException("账号身份无效。");
            return Path.Combine(Path.GetFullPath(root), "accounts", Hash(id), "profile");
        }
        /// <summary>
        /// Because &amp;&amp; binds tighter than ||, the owner test runs only when an owner is
        /// passed. A disposed session, a moved epoch or a changed user all throw "session_changed",
        /// which ErrorText maps to a message.
        /// </summary>
        private void Check(int held, string owner = null) { if (disposed || held != epoch || owner != null && owner != user) throw new InvalidOperationException("session_changed"); }
        /// <summary>
        /// Returns "" for a null dictionary, a missing key or a non-string value, so a numeric
        /// field also reads as "".
        /// </summary>
        private static string S(Dictionary<string, object> value, string key) { object v; return value != null && value.TryGetValue(key, out v) && v is string ? (string)v : ""; }
        /// <summary>
        /// Sends GET when body is null and POST with JSON otherwise. It returns only the status
        /// code and body text; callers decide what a status means.
        /// </summary>
        private async Task<Dictionary<string, object>> Raw(string path, object body, string bearer, CancellationToken caller, int held, int budgetMs = 0)
        {
            Check(held);
            using (var source = CancellationTokenSource.CreateLinkedTokenSource(caller, lifetime.Token))
            {
                // The deadline is the smaller of timeoutMs and an explicit budget; e.g. budget
                // 8000 with the default 55000 gives 8000 ms. Logout is capped at 8000 ms, and
                // everything else gets timeoutMs.
                source.CancelAfter(budgetMs > 0 ? Math.Min(timeoutMs, budgetMs) : path == "/v1/auth/logout" ? Math.Min(timeoutMs, 8000) : timeoutMs);
                var token = source.Token;
                try
                {
                    using (var request = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, ApiRoot + path))
                    {
                        if (body != null)
                        {
                            var encoded = json.Serialize(body);
                            // Limits on the UTF-8 size of the JSON body: sync 512 KiB, workspace
                            // 264 KiB, translate 32 KiB, all other routes 8 KiB.
                            var limit = path.StartsWith("/v1/sync/") ? 524288 :
                                path.StartsWith("/v1/workspace/") ? 270336 :
                                path == "/v1/text/translate" ? 32768 : 8192;
                            if (Encoding.UTF8.GetByteCount(encoded) > limit) throw new InvalidOperationException("上传资料超过接口限制。");
                            request.Content = new StringContent(encoded, Encoding.UTF8, "application/json");
                        }
                        if (!string.IsNullOrEmpty(bearer)) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
                        // ResponseHeadersRead lets the body be streamed and capped below. Bounded
                        // makes cancellation take effect even if the underlying task ignores the
                        // token.
                        using (var response = await Bounded(http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token), token).ConfigureAwait(false))
                        {
                            Check(held);
                            // Only a 429 from the SMS request route becomes an exception here,
                            // carrying Retry-After and the current UTC time. Other statuses pass
                            // through unchanged.
                            if (path == "/v1/auth/sms/request" && response.StatusCode == (System.Net.HttpStatusCode)429)
                                throw new SmsRequestLimited(response.Headers.RetryAfter, DateTime.UtcNow);
                            using (var stream = await Bounded(response.Content.ReadAsStreamAsync(), token).ConfigureAwait(false))
                            using (var bytes = new MemoryStream())
                            {
                                var buffer = new byte[8192]; int count;
                                while ((count = await Bounded(stream.ReadAsync(buffer, 0, buffer.Length, token), token).ConfigureAwait(false)) > 0)
                                {
                                    Check(held);
                                    // Checked before each write, so the buffered body never
                                    // exceeds 2 MiB.
                                    if (bytes.Length + count > 2097152) throw new InvalidOperationException("官网返回资料超过限制。");
                                    bytes.Write(buffer, 0, count);
                                }
                                Check(held);
                                return new Dictionary<string, object> { { "status", (int)response.StatusCode }, { "text", Encoding.UTF8.GetString(bytes.ToArray()) } };
                            }
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // Check runs first, so a cancellation caused by Logout or Dispose reports
                    // "session_changed". A caller cancellation is rethrown as is, and only a
                    // timeout becomes the "result not confirmed" message.
                    Check(held);
                    if (caller.IsCancellationRequested) throw;
                    throw new InvalidOperationException("官网请求超时，结果尚未确认；原内容保留，请稍后重试。");
                }
            }
        }
        /// <summary>
        /// Races the task against the token and throws without waiting if the token fires first;
        /// the abandoned task keeps running.
        /// </summary>
        private static async Task<T> Bounded<T>(Task<T> task, CancellationToken token)
        {
            var stopped = new TaskCompletionSource<bool>();
            using (token.Register(() => stopped.TrySetResult(true)))
            {
                if ((await Task.WhenAny(task, stopped.Task).ConfigureAwait(false)) != task) throw new OperationCanceledException(token);
                // Covers the task and the token finishing together: cancellation wins over the
                // result.
                token.ThrowIfCancellationRequested();
                return await task.ConfigureAwait(false);
            }
        }
        /// <summary>
        /// The body is parsed before the status is checked, so a non-JSON error body reports a
        /// format error rather than the status. A non-2xx status with a JSON object throws the
        /// mapped "error" code.
        /// </summary>
        private Dictionary<string, object> Success(Dictionary<string, object> response)
        {
            Dictionary<string, object> value;
            try { value = json.Deserialize<Dictionary<string, object>>(S(response, "text")); }
            catch { throw new InvalidOperationException("官网返回格式不完整。"); }
            if (value == null) throw new InvalidOperationException("官网返回格式不完整。");
            int status = Convert.ToInt32(response["status"]);
            if (status < 200 || status >= 300) throw new InvalidOperationException(ErrorText(S(value, "error")));
            return value;
        }
        public static string ErrorText(string code)
        {
            switch (code)
            {
                case "unauthorized":
                case "invalid_token": return "登录已过期，请重新用手机号登录。";
                case "invalid_code": return "验证码不正确，请核对短信后重试。";
                case "challenge_invalid": return "本次验证码已失效，请重新获取。";
                case "rate_limited": return "操作较频繁，请稍后重试。";
                case "trial_exhausted": return "账号文字次数或试用时间已用完，请查看账号权益。";
                case "translation_processing": return "本次翻译仍在处理，请稍后重试查询同一条。";
                case "translation_indeterminate": return "本次翻译结果尚未确认，请勿反复提交，稍后重试同一条。";
                case "translation_busy": return "翻译任务较多，请稍后重试。";
                case "translation_failed": return "本次翻译未成功，次数已退回。";
                case "consent_required": return "请先阅读并同意用户协议与隐私说明。";
                case "registration_unavailable": return "官网手机号入口尚未开放，请稍后重试。";
                case "session_changed": return "登录账号已变化，请重新操作。";
                default:
                    // Unknown codes are echoed only if they are 1–80 lowercase letters or
                    // underscores. For example "quota_x" is shown as is, while "Bad-Code" or null
                    // show service_unavailable.
                    return "官网操作未完成（" + (Regex.IsMatch(code ?? "", "^[a-z_]{1,80}$") ? code : "service_unavailable") + "），原内容保留。";
            }
        }
        /// <summary>
        /// Both tokens must be 1–4096 characters with no control characters. expires_in goes
        /// through a string conversion, so 3600 and "3600" pass but 3600.5 or 0 fail. Expiry is
        /// computed from the local clock.
        /// </summary>
        private void AcceptTokens(Dictionary<string, object> value)
        {
            var a = S(value, "access_token"); var c = S(value, "refresh_token"); int e;
            if (a.Length < 1 || a.Length > 4096 || c.Length < 1 || c.Length > 4096 || a.Any(char.IsControl) || c.Any(char.IsControl) || !value.ContainsKey("expires_in") || !int.TryParse(Convert.ToString(value["expires_in"]), out e) || e < 1) throw new InvalidOperationException("官网登录状态无效。");
            access = a; refresh = c; expires = DateTime.UtcNow.AddSeconds(e); refreshUncertain = false;
        }
        private sealed class PendingSession
        {
            internal string Owner, Selected, Access, Refresh;
            internal DateTime Expires;
        }
        /// <summary>
        /// Snapshots the current tokens first, so a failed write leaves exactly these values for
        /// CommitPendingSession to retry, even though PersistTokens rethrows.
        /// </summary>
        private void PersistTokens(string owner, string selected)
        {
            pendingSave = new PendingSession
            {
                Owner = owner,
                Selected = selected,
                Access = access,
                Refresh = refresh,
                Expires = expires
            };
            CommitPendingSession();
        }
        /// <summary>
        /// Writes the session file into the profile, then the active-account pointer at the root,
        /// each with its own purpose string that the matching read also uses. pendingSave is
        /// cleared only after both succeed. A failure sets a Retryable state and rethrows.
        /// </summary>
        private void CommitPendingSession()
        {
            var pending = pendingSave;
            if (pending == null) return;
            try
            {
                AccountLocal.Write(Path.Combine(pending.Selected, "public-session.dpapi"), json.Serialize(new
                {
                    user_id = pending.Owner,
                    access_token = pending.Access,
                    refresh_token = pending.Refresh,
                    access_expires_at = pending.Expires.ToString("o"),
                    refresh_pending = false
                }), "RalveLorPublic.Session.v1:" + pending.Owner);
                AccountLocal.Write(Path.Combine(root, "active-account.dpapi"), json.Serialize(new { user_id = pending.Owner }), "RalveLorPublic.ActiveAccount.v1");
                pendingSave = null;
            }
            catch
            {
                RestoreState = SessionRestoreState.Retryable;
                RestoreMessage = "登录状态暂时无法保存，请检查磁盘空间或文件占用后点重试；无需重新获取验证码。";
                throw;
            }
        }
        private void PersistSession() { if (IsAuthenticated) PersistTokens(user, Profile); }
        /// <summary>
        /// Written before the refresh request is sent. If the outcome is then lost, the next
        /// TryRestore sees refresh_pending and asks for sign-in instead of reusing a possibly
        /// rotated token.
        /// </summary>
        private void MarkRefreshPending(string owner, string selected)
        {
            AccountLocal.Write(Path.Combine(selected, "public-session.dpapi"), json.Serialize(new { user_id = owner, access_token = access, refresh_token = refresh, access_expires_at = expires.ToString("o"), refresh_pending = true }), "RalveLorPublic.Session.v1:" + owner);
            refreshUncertain = true;
        }
        /// <summary>
        /// Deletes the session file and its ".sync-previous" sibling in the profile (skipped when
        /// no profile is known), then the root pointer and its sibling. Other profile data is left
        /// in place.
        /// </summary>
        private void ClearSavedSession(string selected)
        {
            if (!string.IsNullOrEmpty(selected))
                foreach (var suffix in new[] { "", ".sync-previous" })
                {
                    var path = Path.Combine(selected, "public-session.dpapi") + suffix;
                    if (File.Exists(path)) File.Delete(path);
                }
            foreach (var suffix in new[] { "", ".sync-previous" })
            {
                var path = Path.Combine(root, "active-account.dpapi") + suffix;
                if (File.Exists(path)) File.Delete(path);
            }
        }
        /// <summary>
        /// Marks a definite rejection, which makes TryRestore delete saved files; any other
        /// exception keeps them for a retry.
        /// </summary>
        private sealed class RestoreRejected : Exception
        {
            internal RestoreRejected(string message) : base(message) { }
        }
        /// <summary>
        /// Uses an 8-second budget. A 401 is a rejection; other failures propagate and TryRestore
        /// treats them as retryable.
        /// </summary>
        private async Task RestoreRefresh(string expected, string selected, CancellationToken ct, int held)
        {
            MarkRefreshPending(expected, selected);
            var response = await Raw("/v1/auth/refresh", new { refresh_token = refresh }, null, ct, held, 8000);
            Check(held);
            if (Convert.ToInt32(response["status"]) == 401) throw new RestoreRejected("登录已过期或已被退出，请重新验证手机号。");
            AcceptTokens(Success(response)); PersistTokens(expected, selected);
        }
        /// <summary>
        /// Under refreshGate, it commits any pending save, reads the pointer and the profile's
        /// session, and refreshes if the access token is missing or near expiry. It then confirms
        /// identity with /v1/account/me, allowing one refresh and retry on a 401 when no refresh
        /// has been done yet. It returns true only when the state is Ready.
        /// </summary>
        public async Task<bool> TryRestore(CancellationToken ct)
        {
            await refreshGate.WaitAsync(ct);
            try
            {
                if (IsAuthenticated) return true;
                var selected = Path.Combine(root, "active-account.dpapi");
                // With no pointer and nothing pending, this is a fresh install or a post-logout
                // start, and the epoch is left untouched.
                if (!File.Exists(selected) && pendingSave == null)
                {
                    RestoreState = SessionRestoreState.None;
                    RestoreMessage = "请填写11位手机号，并获取短信验证码。";
                    return false;
                }
                // Taking a new epoch invalidates any older operation still in flight.
                var held = ++epoch;
                // Before the saved session is read, read failures count as Failed unless a save is
                // pending. Once it is read, failures are retryable because the saved login is
                // intact.
                var retryable = pendingSave != null;
                RestoreState = SessionRestoreState.Checking;
                RestoreMessage = "正在恢复已保存的登录…";
                try
                {
                    CommitPendingSession();
                    var saved = json.Deserialize<Dictionary<string, object>>(AccountLocal.Read(selected, "RalveLorPublic.ActiveAccount.v1"));
                    var expected = S(saved, "user_id");
                    var savedProfile = ProfileFor(root, expected);
                    restoreProfile = savedProfile;
                    var value = json.Deserialize<Dictionary<string, object>>(AccountLocal.Read(Path.Combine(savedProfile, "public-session.dpapi"), "RalveLorPublic.Session.v1:" + expected));
                    if (S(value, "user_id") != expected) throw new RestoreRejected("保存的账号身份不一致，请重新验证手机号。");
                    refresh = S(value, "refresh_token");
                    access = S(value, "access_token");
                    if (refresh.Length < 1 || refresh.Length > 4096 || refresh.Any(char.IsControl)) throw new RestoreRejected("保存的登录状态不完整，请重新验证手机号。");
                    object pending;
                    // This return leaves the files on disk; the finally block below still wipes
                    // the in-memory tokens.
                    if (value.TryGetValue("refresh_pending", out pending) && pending is bool && (bool)pending)
                    { RestoreState = SessionRestoreState.LoginRequired; RestoreMessage = "上次登录恢复的结果未确认，为避免重复刷新，请重新验证手机号；原资料保留。"; return false; }
                    // An unparsable timestamp becomes MinValue, which forces the refresh below.
                    DateTime parsed; expires = DateTime.TryParse(S(value, "access_expires_at"), null, DateTimeStyles.RoundtripKind, out parsed) ? parsed.ToUniversalTime() : DateTime.MinValue;
                    var refreshed = false; retryable = true;
                    if (access.Length < 1 || access.Length > 4096 || access.Any(char.IsControl) || expires <= DateTime.UtcNow.AddSeconds(30))
                    {
                        await RestoreRefresh(expected, savedProfile, ct, held);
                        refreshed = true;
                    }
                    var response = await Raw("/v1/account/me", null, access, ct, held, 8000);
                    Check(held);
                    // At most one refresh per restore: a 401 after a refresh falls through to
                    // rejection.
                    if (Convert.ToInt32(response["status"]) == 401 && !refreshed)
                    {
                        await RestoreRefresh(expected, savedProfile, ct, held);
                        response = await Raw("/v1/account/me", null, access, ct, held, 8000);
                        Check(held);
                    }
                    if (Convert.ToInt32(response["status"]) == 401) throw new RestoreRejected("登录已失效，请重新验证手机号。");
                    var accountValue = Success(response); if (S(accountValue, "user_id") != expected) throw new RestoreRejected("账号身份已变化，请重新验证手机号。");
                    user = expected; profile = savedProfile; account = accountValue; PersistSession();
                    restoreProfile = "";
                    RestoreState = SessionRestoreState.Ready; RestoreMessage = "已恢复登录。";
                    return true;
                }
                catch (RestoreRejected ex)
                {
                    // Files are cleared only if no later operation has taken over. A Logout during
                    // restore bumps the epoch and does its own cleanup.
                    if (held == epoch) { ClearSavedSession(restoreProfile); RestoreState = SessionRestoreState.LoginRequired; RestoreMessage = ex.Message; }
                    return false;
                }
                catch
                {
                    // The exception is rethrown when superseded or cancelled by the caller. When a
                    // save is still pending, CommitPendingSession has already set the message, so
                    // it is not overwritten.
                    if (held != epoch || ct.IsCancellationRequested) throw;
                    RestoreState = retryable ? SessionRestoreState.Retryable : SessionRestoreState.Failed;
                    if (pendingSave == null)
                        RestoreMessage = retryable
                            ? "暂时无法连接账号服务，已保存的登录保留。网络恢复后重试，无需重新获取验证码。"
                            : "本机登录状态无法读取，请重新验证手机号；原资料保留。";
                    return false;
                }
                finally
                {
                    // Any outcome other than Ready leaves no half-restored tokens in memory,
                    // guarded by the epoch like the other handlers.
                    if (held == epoch && RestoreState != SessionRestoreState.Ready)
                    { access = refresh = user = profile = ""; account = null; }
                }
            }
            finally
            {
                refreshGate.Release();
            }
        }
        /// <summary>
        /// Uses the current epoch without incrementing it, so a logout or sign-in during the call
        /// discards the reply. The phone must be 11 digits starting with 1 and then a digit from 3
        /// to 9.
        /// </summary>
        public async Task<Dictionary<string, object>> SendCode(string phone, bool consent, CancellationToken ct)
        {
            if (IsAuthenticated) throw new InvalidOperationException("请先退出当前账号。");
            if (!consent) throw new InvalidOperationException("请先阅读并同意用户协议与隐私说明。");
            if (!Regex.IsMatch(phone ?? "", "^1[3-9][0-9]{9}$")) throw new InvalidOperationException("请输入11位中国大陆手机号。");
            return Success(await Raw("/v1/auth/sms/request", new { phone = phone, consent_version = Consent, processing_consent = true }, null, ct, epoch));
        }
        /// <summary>
        /// Best effort: IO and access errors are ignored so that sign-in or logout can still
        /// finish.
        /// </summary>
        private void ClearSmsReceipt()
        {
            try { if (File.Exists(SmsReceiptPath)) File.Delete(SmsReceiptPath); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
        internal string SmsReceiptPath { get { return PublicSmsReceipt.PathFor(root); } }
        /// <summary>
        /// Takes a new epoch, verifies the code, accepts the tokens, then reads /v1/account/me to
        /// learn the user id that names the profile folder. If saving fails, the catch clears
        /// memory but keeps pendingSave, so TryRestore can commit it without a new code.
        /// </summary>
        public async Task<Dictionary<string, object>> Verify(string phone, string code, string challenge, CancellationToken ct)
        {
            if (IsAuthenticated) throw new InvalidOperationException("请先退出当前账号。");
            if (!Regex.IsMatch(phone ?? "", "^1[3-9][0-9]{9}$") || !Regex.IsMatch(code ?? "", "^[0-9]{6}$") || string.IsNullOrEmpty(challenge)) throw new InvalidOperationException("请先获取该手机号的验证码并填写6位数字。");
            var held = ++epoch;
            try
            {
                var response = await Raw("/v1/auth/sms/verify", new { phone = phone, code = code, challenge_id = challenge }, null, ct, held);
                AcceptTokens(Success(response));
                var me = await Raw("/v1/account/me", null, access, ct, held);
                var value = Success(me); Check(held);
                user = S(value, "user_id"); profile = ProfileFor(root, user); Directory.CreateDirectory(profile); account = value; PersistSession();
                ClearSmsReceipt();
                return AccountInfo;
            }
            catch
            {
                if (held == epoch) { access = refresh = ""; user = profile = ""; account = null; }
                throw;
            }
        }
        /// <summary>
        /// The expiry is rechecked inside the gate, so a caller that waited behind another refresh
        /// returns early with the new tokens. A 401 logs out and throws "session_changed".
        /// </summary>
        private async Task Refresh(int held, string owner, CancellationToken ct)
        {
            await refreshGate.WaitAsync(ct);
            try
            {
                Check(held, owner);
                if (expires > DateTime.UtcNow.AddSeconds(30)) return;
                if (refreshUncertain) throw new InvalidOperationException("上次登录恢复的结果未确认，请退出账号后重新验证手机号；原资料保留。");
                MarkRefreshPending(owner, Profile);
                var response = await Raw("/v1/auth/refresh", new { refresh_token = refresh }, null, ct, held);
                Check(held, owner);
                if (Convert.ToInt32(response["status"]) == 401) { logoutTask = Logout(); throw new InvalidOperationException("session_changed"); }
                var value = Success(response);
                AcceptTokens(value); PersistSession();
            }
            finally { refreshGate.Release(); }
        }
        /// <summary>
        /// me and entitlements must be GET with a null body; every other route must have a body.
        /// The raw status/text dictionary is returned, and only a 401 or an identity change on /me
        /// throws here.
        /// </summary>
        public async Task<Dictionary<string, object>> AccountRequest(string path, object body, CancellationToken ct)
        {
            if (!AccountPaths.Contains(path)) throw new InvalidOperationException("公网账号接口不支持此路由。");
            if ((path == "/v1/account/me" || path == "/v1/account/entitlements") != (body == null)) throw new InvalidOperationException("公网接口请求方法不正确。");
            if (!IsAuthenticated) throw new InvalidOperationException("请先用手机号登录。");
            var held = epoch; var owner = user; Check(held, owner);
            CommitPendingSession();
            // Refreshes ahead of time when within 30 seconds of expiry; Refresh rechecks under the
            // gate.
            if (expires <= DateTime.UtcNow.AddSeconds(30)) await Refresh(held, owner, ct);
            Check(held, owner);
            var bearer = access;
            var response = await Raw(path, body, bearer, ct, held);
            Check(held, owner);
            if (Convert.ToInt32(response["status"]) == 401)
            {
                // Another foreground request may already have rotated the refresh
                // token. Reuse its result once instead of spending a second refresh.
                if (access == bearer) expires = DateTime.MinValue;
                await Refresh(held, owner, ct);
                Check(held, owner);
                response = await Raw(path, body, access, ct, held);
                Check(held, owner);
            }
            // A second 401, after a refresh, ends the session.
            if (Convert.ToInt32(response["status"]) == 401) { logoutTask = Logout(); throw new InvalidOperationException("session_changed"); }
            if (path == "/v1/account/me" && Convert.ToInt32(response["status"]) == 200)
            {
                var value = Success(response);
                // A 200 from /me for a different user ends the session instead of updating the
                // cached account.
                if (S(value, "user_id") != owner) { logoutTask = Logout(); throw new InvalidOperationException("session_changed"); }
                account = value;
            }
            return response;
        }
        /// <summary>
        /// Compose accepts only one fixed text with target en or fr. Translate accepts 1–4 items
        /// whose id is 1–30 characters, role is in, out or text, and text is a DemoText key; a
        /// fifth item throws right after it is added. Nothing is sent or charged.
        /// </summary>
        private static Dictionary<string, object> Demo(string route, Dictionary<string, object> input)
        {
            if (route == "/compose/translate")
            {
                var target = S(input, "target");
                if (S(input, "text") != "我会核对运费，明天回复你。" || (target != "en" && target != "fr")) throw new InvalidOperationException("演示仅支持内置示例，未调用模型或扣减额度。");
                return new Dictionary<string, object> { { "needs_language", false }, { "target_language", target }, { "confidence", "high" }, { "translation", target == "en" ? "I will check the shipping cost and reply to you tomorrow." : "Je vérifierai les frais de livraison et vous répondrai demain." } };
            }
            object items;
            if (!input.TryGetValue("items", out items) || !(items is System.Collections.IEnumerable) || items is string) throw new InvalidOperationException("演示仅支持内置示例，未调用模型或扣减额度。");
            var result = new List<object>();
            foreach (var item in (System.Collections.IEnumerable)items)
            {
                var record = item as Dictionary<string, object>; var id = S(record, "id"); string translated;
                if (record == null || id.Length < 1 || id.Length > 30 || !new[] { "in", "out", "text" }.Contains(S(record, "role")) || !DemoText.TryGetValue(S(record, "text"), out translated)) throw new InvalidOperationException("演示仅支持内置示例，未调用模型或扣减额度。");
                result.Add(new { id = id, text = translated }); if (result.Count > 4) throw new InvalidOperationException("演示仅支持内置示例，未调用模型或扣减额度。");
            }
            if (result.Count == 0) throw new InvalidOperationException("演示仅支持内置示例，未调用模型或扣减额度。");
            return new Dictionary<string, object> { { "items", result.ToArray() } };
        }
        public async Task<Dictionary<string, object>> Request(string route, object body, CancellationToken ct)
        {
            // Only two routes are served; voice routes and all others get different refusal
            // messages.
            if (route != "/translate" && route != "/compose/translate") throw new InvalidOperationException(route.StartsWith("/voice/") ? "公网账号版语音尚未开放；文字聊天和资料仍可使用。" : "公网服务尚未开放此AI操作；已保存资料和本地分析仍可使用。");
            if (!IsAuthenticated) throw new InvalidOperationException("请先用手机号登录。");
            var held = epoch; var owner = user; Check(held, owner); ct.ThrowIfCancellationRequested();
            // The serialize and parse round trip turns any body object into plain dictionaries and
            // lists.
            var input = json.Deserialize<Dictionary<string, object>>(json.Serialize(body));
            // The demo flag must be an explicit bool; a missing flag or a flag of another type is
            // refused.
            object demoValue; if (input == null || !input.TryGetValue("demo", out demoValue) || !(demoValue is bool)) throw new InvalidOperationException("请明确演示或真实翻译模式。");
            if ((bool)demoValue) return Demo(route, input);
            await textGate.WaitAsync(ct);
            try
            {
                Check(held, owner);
                Dictionary<string, object> canonical = new Dictionary<string, object>();
                if (route == "/translate")
                {
                    if (!input.ContainsKey("items") || !(input["items"] is System.Collections.IEnumerable)) throw new InvalidOperationException("翻译内容无效。");
                    // Each item is reduced to its id, text and role strings, dropping any other
                    // fields.
                    var rows = ((System.Collections.IEnumerable)input["items"]).Cast<object>().Select(v => (Dictionary<string, object>)v).Select(v => new { id = S(v, "id"), text = S(v, "text"), role = S(v, "role") }).ToArray();
                    // Allows 1–4 items, ids of 1–30 characters, texts of 1–2000 characters and
                    // roles in, out or text.
                    if (rows.Length < 1 || rows.Length > 4 || rows.Any(r => r.id.Length < 1 || r.id.Length > 30 || r.text.Length < 1 || r.text.Length > 2000 || !new[] { "in", "out", "text" }.Contains(r.role))) throw new InvalidOperationException("翻译内容超出官网接口范围。");
                    canonical["kind"] = "inline"; canonical["items"] = rows;
                }
                else
                {
                    // Compose fields are forwarded as given, bounded only by the 32 KiB body limit
                    // in Raw.
                    canonical["kind"] = "compose"; canonical["text"] = S(input, "text"); canonical["target"] = S(input, "target"); canonical["samples"] = input.ContainsKey("samples") ? input["samples"] : new object[0];
                }
        // The key depends on the owner and the canonical JSON, in insertion order. The same
        // request from the same user maps to the same key, so a retry after an unconfirmed result
        // reuses its request_id.
        var semantic = Hash(owner + "\n" + json.Serialize(canonical));
        var jobsPath = Path.Combine(Profile, "public-text-jobs.dpapi");
        var jobs = File.Exists(jobsPath) ? json.Deserialize<Dictionary<string, object>>(AccountLocal.Read(jobsPath, "RalveLorPublic.TextJobs.v1")) : new Dictionary<string, object>();
        // Drops entries that are older than 15 minutes or have an unparsable timestamp: 14 minutes
        // old is kept, 16 is dropped. A future timestamp gives a negative age and is kept.
        foreach (var key in jobs.Keys.ToArray())
        {
            var item = jobs[key] as Dictionary<string, object>; DateTime created;
            if (item != null && DateTime.TryParse(S(item, "at"), null, DateTimeStyles.RoundtripKind, out created) && (DateTime.UtcNow - created.ToUniversalTime()).TotalMinutes <= 15) continue;
            jobs.Remove(key);
        }
        // New ids are 32 hex digits with no dashes.
        if (!jobs.ContainsKey(semantic)) jobs[semantic] = new Dictionary<string, object> { { "id", Guid.NewGuid().ToString("N") }, { "at", DateTime.UtcNow.ToString("o") } };
        canonical["request_id"] = S((Dictionary<string, object>)jobs[semantic], "id");
                Check(held, owner);
                // The id is saved before sending, so it is still found on a retry if this
                // request's outcome is lost.
                AccountLocal.Write(jobsPath, json.Serialize(jobs), "RalveLorPublic.TextJobs.v1");
                // Success turns a non-2xx reply into its mapped message, such as
                // translation_processing.
                var response = Success(await AccountRequest("/v1/text/translate", canonical, ct));
                Check(held, owner);
                object result;
                if (!response.TryGetValue("result", out result) || !(result is Dictionary<string, object>)) throw new InvalidOperationException("官网尚未返回完整翻译结果。");
                return (Dictionary<string, object>)result;
            }
            finally
            {
                textGate.Release();
            }
        }
        /// <summary>
        /// The profile to clean is the current one, else the one being restored, else the one in a
        /// pending save. Local clearing happens synchronously, and the returned task covers only
        /// the server revocation.
        /// </summary>
        public Task Logout()
        {
            var old = access;
            var selected = profile.Length > 0 ? profile : restoreProfile.Length > 0 ? restoreProfile : pendingSave == null ? "" : pendingSave.Selected;
            // Cancelling and replacing lifetime aborts every in-flight Raw call, and the epoch
            // bump makes their late results throw.
            epoch++; access = refresh = user = profile = restoreProfile = ""; account = null; pendingSave = null; lifetime.Cancel(); lifetime.Dispose(); lifetime = new CancellationTokenSource();
            ClearSmsReceipt(); ClearSavedSession(selected); refreshUncertain = false;
            RestoreState = SessionRestoreState.None; RestoreMessage = "已退出账号，请验证手机号后登录。";
            // The revocation captures the new epoch, so it stops only if another logout or sign-in
            // follows.
            logoutTask = Revoke(old, epoch);
            var ended = Ended;
            if (ended != null) ended();
            return logoutTask;
        }
        private async Task Revoke(string old, int held)
        {
            // One bounded best-effort server revocation; local logout is committed first.
            if (old.Length == 0) return;
            // Runs on the fresh lifetime source, so only a later Logout or Dispose or the 8-second
            // logout cap in Raw can cut it short; failures are swallowed.
            try { await Raw("/v1/auth/logout", new object(), old, CancellationToken.None, held).ConfigureAwait(false); }
            catch { }
        }
        /// <summary>
        /// Unlike Logout, this keeps the saved session files and does not raise Ended, so the login
        /// can be restored on the next start.
        /// </summary>
        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            epoch++;
            access = refresh = user = profile = "";
            account = null;
            pendingSave = null;
            lifetime.Cancel();
            http.Dispose();
        }
        /// <summary>
        /// Returns a deep copy from a serialize round trip, so callers cannot change the cached
        /// account.
        /// </summary>
        public Dictionary<string, object> AccountInfo { get { return account == null ? null : json.Deserialize<Dictionary<string, object>>(json.Serialize(account)); } }
        public bool IsAuthenticated { get { return user.Length > 0 && access.Length > 0 && !disposed; } }
        public string UserId { get { return user; } }
        /// <summary>
        /// Throws when no user is signed in, rather than returning an empty path.
        /// </summary>
        public string Profile { get { if (user.Length == 0) throw new InvalidOperationException("请先登录手机号账号。"); return profile; } }
        public int Epoch { get { return epoch; } }
        /// <summary>
        /// The latest revocation task, replaced whenever Refresh or AccountRequest triggers a
        /// logout.
        /// </summary>
        public Task LogoutCompletion { get { return logoutTask; } }
        public SessionRestoreState RestoreState { get; private set; }
        public string RestoreMessage { get; private set; }
    }
}
