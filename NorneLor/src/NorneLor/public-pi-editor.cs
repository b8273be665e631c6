/*
 * Hosts a notes editor page inside a WebView2 view and ties it to one account session. The page
 * and its assets are served from a local folder under a virtual https host, with the page HTML
 * patched once at construction. The page's JSON messages are relayed to the session's account
 * request. Check guards most paths and fails once the bridge is disposed, the session has ended,
 * or the current session, its epoch or its user id differ from those captured at construction.
 * Account exit and the local save after logout each run a prepare/result handshake with a 20
 * second limit. Once the session ends, requests are cancelled but assets stay reachable so the
 * page can finish saving.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace NorneLor
{
    // Makes the installed read-only WebView2 PI editor speak the server's
    // account/generation synchronization protocol.
    sealed class PublicPiBridge : IDisposable
    {
        /// <summary>
        /// Request URIs, navigation URIs and message sources are compared to this exact string, so
        /// the patched copy is served only for this form of the address.
        /// </summary>
        const string Page = "https://pi-desktop.local/pi-workbench.html";
        readonly WebView2 web;
        readonly PublicSession owner;
        /// <summary>
        /// owner is captured once, while current is queried on every Check, so a replaced session
        /// makes the bridge refuse further work.
        /// </summary>
        readonly Func<PublicSession> current;
        readonly Func<bool> canUse;
        readonly Action resumed;
        readonly Action localClose;
        readonly string accountId;
        readonly int epoch;
        /// <summary>
        /// Incoming messages longer than 280000 characters are dropped before parsing, well under
        /// this serializer limit.
        /// </summary>
        readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 600000 };
        /// <summary>
        /// In-flight server requests, keyed by the page-supplied id and capped at four.
        /// </summary>
        readonly Dictionary<string, CancellationTokenSource> requests = new Dictionary<string, CancellationTokenSource>();
        /// <summary>
        /// Patched page bytes, built once and reused for every load of the page.
        /// </summary>
        readonly byte[] document;
        readonly string assetRoot;
        bool disposed;
        string exitId;
        /// <summary>
        /// Non-null only while an account-exit handshake is waiting; exitId holds the id that the
        /// page's verdict must echo.
        /// </summary>
        TaskCompletionSource<bool> exitResult;
        bool sessionEnded;
        string localExitId;
        TaskCompletionSource<bool> localExitResult;

        public bool Paused { get; private set; }

        public PublicPiBridge(WebView2 view, string assets, Func<PublicSession> session, Func<bool> allowed,
            Action onResume, Action onLocalClose)
        {
            web = view;
            current = session;
            owner = session();
            canUse = allowed;
            resumed = onResume;
            localClose = onLocalClose;
            // Construction fails without a signed-in account, so accountId and epoch are always
            // set.
            if (owner == null || string.IsNullOrEmpty(owner.UserId))
                throw new InvalidOperationException("请先登录手机号账号。");
            accountId = owner.UserId;
            epoch = owner.Epoch;
            // The bridge starts paused, and a new page load pauses it again.
            Paused = true;
            // The trailing separator keeps the prefix test in Resource from matching a sibling
            // folder: root C:\a\assets\ is not a prefix of C:\a\assets2\x.js.
            assetRoot = Path.GetFullPath(assets).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Transform throws if the page text does not match the expected markup, so an
            // unpatched editor is never served.
            document = Encoding.UTF8.GetBytes(PublicPiEditorSource.Transform(File.ReadAllText(
                Path.Combine(assets, "pi-workbench.html"), Encoding.UTF8)));
            foreach (string file in new[] { "pi-editor-gate.js", "pi-native.mjs", "pi/pi-exchange.mjs",
                "pi/legacy-pi-storage.mjs", "integration/pi-transport.mjs" })
                if (!File.Exists(Path.Combine(assets, "public-pi", file)))
                    throw new InvalidOperationException("PI账号同步文件不完整，请重新安装更新包。");
            // Handlers are attached only after every check passes, so a failed constructor leaves
            // the view untouched. The view's CoreWebView2 must already be initialized.
            web.CoreWebView2.AddWebResourceRequestedFilter("https://pi-desktop.local/*",
                CoreWebView2WebResourceContext.All);
            web.CoreWebView2.WebResourceRequested += Resource;
            web.CoreWebView2.WebMessageReceived += Message;
            web.CoreWebView2.NavigationStarting += Navigating;
            owner.Ended += Ended;
        }

        void Check()
        {
            if (disposed || sessionEnded || !ReferenceEquals(owner, current()) || owner.Epoch != epoch || owner.UserId != accountId)
                throw new InvalidOperationException("account_changed");
        }

        static string S(Dictionary<string, object> data, string name)
        {
            // Returns "" for a missing key, a null dictionary or a non-string value; a numeric id
            // such as 5 becomes "" and then fails the id pattern.
            object value; return data != null && data.TryGetValue(name, out value) && value is string ? (string)value : "";
        }

        void Navigating(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            // After logout every navigation, reload included, is cancelled so the loaded page can
            // finish its local save.
            if (sessionEnded) { e.Cancel = true; return; }
            if (e.Uri == Page) Paused = true;
        }

        void Resource(object sender, CoreWebView2WebResourceRequestedEventArgs e)
        {
            try
            {
                if (disposed) throw new InvalidOperationException();
                // Before logout each asset fetch re-runs Check; any exception here falls through
                // to the 403 reply.
                if (!sessionEnded) Check();
                Uri uri = new Uri(e.Request.Uri);
                // Other hosts and schemes get no response from this handler.
                if (uri.Scheme != "https" || uri.Host != "pi-desktop.local") return;
                // After the session has ended, assets are still served for the local
                // save handshake, but the page itself is refused.
                if (sessionEnded && e.Request.Uri == Page) throw new InvalidOperationException();
                // The URL path is decoded and mapped onto the asset folder; full-path resolution
                // collapses any parent-directory segments before the prefix test.
                string relative = Uri.UnescapeDataString(uri.AbsolutePath).TrimStart('/').Replace('/', Path.DirectorySeparatorChar);
                string file = Path.GetFullPath(Path.Combine(assetRoot, relative));
                // Paths that resolve outside the asset root, or that do not exist, get an empty
                // 404.
                if (!file.StartsWith(assetRoot, StringComparison.OrdinalIgnoreCase) || !File.Exists(file))
                {
                    e.Response = web.CoreWebView2.Environment.CreateWebResourceResponse(new MemoryStream(), 404, "Not Found", "Content-Type: text/plain");
                    return;
                }
                string ext = Path.GetExtension(file).ToLowerInvariant();
                // Unknown extensions are sent as application/octet-stream.
                string type = ext == ".html" ? "text/html; charset=utf-8" : ext == ".js" || ext == ".mjs" ? "text/javascript; charset=utf-8" :
                    ext == ".css" ? "text/css" : ext == ".json" ? "application/json" : ext == ".wasm" ? "application/wasm" :
                    ext == ".png" ? "image/png" : ext == ".jpg" || ext == ".jpeg" ? "image/jpeg" : ext == ".svg" ? "image/svg+xml" :
                    "application/octet-stream";
                // Only the exact page address gets the patched bytes; every other file is streamed
                // from disk.
                Stream body = e.Request.Uri == Page ? (Stream)new MemoryStream(document, false) : File.OpenRead(file);
                e.Response = web.CoreWebView2.Environment.CreateWebResourceResponse(body, 200, "OK", "Content-Type: " + type + "\r\nCache-Control: no-store");
            }
            catch
            {
                e.Response = web.CoreWebView2.Environment.CreateWebResourceResponse(new MemoryStream(Encoding.UTF8.GetBytes("PI login ended")), 403, "Forbidden", "Content-Type: text/plain");
            }
        }

        void Post(object value)
        {
            // Messages are dropped unless the view currently shows the editor page, so nothing
            // reaches another document after navigation.
            if (disposed || web.IsDisposed || web.Source == null || web.Source.AbsoluteUri != Page) return;
            web.CoreWebView2.PostWebMessageAsJson(json.Serialize(value));
        }

        /// <summary>
        /// An async void event handler, so every failure is caught below and turned into an error
        /// reply.
        /// </summary>
        async void Message(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            if (disposed || e.Source != Page || e.WebMessageAsJson.Length > 280000) return;
            string id = "";
            CancellationTokenSource cancellation = null;
            try
            {
                Dictionary<string, object> message = json.Deserialize<Dictionary<string, object>>(e.WebMessageAsJson);
                object passed;
                string type = S(message, "type");
                // Accepted only after logout and only for the id of the pending local handshake;
                // anything else is ignored.
                if (type == "pi-native-local-result")
                {
                    // Only the verdict for the pending local save handshake is accepted.
                    if (sessionEnded && localExitResult != null && S(message, "id") == localExitId && message.TryGetValue("passed", out passed) && passed is bool)
                        localExitResult.TrySetResult((bool)passed);
                    return;
                }
                if (type == "pi-native-local-close")
                {
                    // Honored only after the session has ended and while the window is usable.
                    if (sessionEnded && canUse() && localClose != null) localClose();
                    return;
                }
                // The exit verdict must pass Check, so once the session has ended it is rejected
                // without a reply because id is still empty.
                if (type == "pi-native-exit-result")
                {
                    Check();
                    if (exitResult != null && S(message, "id") == exitId && message.TryGetValue("passed", out passed) && passed is bool)
                        exitResult.TrySetResult((bool)passed);
                    return;
                }
                if (type != "pi-native-request" && type != "pi-native-cancel") return;
                id = S(message, "id");
                // The id must be 36 characters of lowercase hex and hyphens, the shape of a
                // hyphenated GUID string.
                if (!Regex.IsMatch(id, "^[a-f0-9-]{36}$")) return;
                // A cancel signals the matching request's token and skips the account checks; the
                // request itself still owns its entry and frees it when it ends.
                if (type == "pi-native-cancel") { CancellationTokenSource pending; if (requests.TryGetValue(id, out pending)) pending.Cancel(); return; }
                Check();
                if (!canUse()) throw new InvalidOperationException("pi_window_unavailable");
                string op = S(message, "op");
                // hello is answered before the identity check, so the page can learn the accountId
                // and epoch it must echo in later ops.
                if (op == "hello") { Post(new { type = "pi-native-result", id, value = new { accountId, epoch } }); return; }
                if (S(message, "accountId") != accountId || !message.ContainsKey("epoch") || Convert.ToInt32(message["epoch"]) != epoch) throw new InvalidOperationException("account_changed");
                if (op == "pause") { Paused = true; Post(new { type = "pi-native-result", id, value = true }); return; }
                if (op == "resume") { Paused = false; Post(new { type = "pi-native-result", id, value = true }); resumed(); return; }
                // reload pauses first; the navigation it starts then also sets Paused through
                // Navigating.
                if (op == "reload") { Paused = true; Post(new { type = "pi-native-result", id, value = true }); web.CoreWebView2.Reload(); return; }
                // Server requests are forwarded only while the editor is paused.
                if (op != "request" || !Paused) throw new InvalidOperationException("pi_editor_pause_required");
                Dictionary<string, object> payload = message.ContainsKey("payload") ? message["payload"] as Dictionary<string, object> : null;
                if (payload == null || !new HashSet<string> { "head", "read", "begin", "chunk", "commit", "cancel" }.Contains(S(payload, "action"))) throw new InvalidOperationException("pi_request_invalid");
                // Rejects a fifth concurrent request or a reused id.
                if (requests.Count >= 4 || requests.ContainsKey(id)) throw new InvalidOperationException("pi_request_busy");
                // Each request cancels itself after 60 seconds.
                cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(60));
                requests.Add(id, cancellation);
                Dictionary<string, object> response = await owner.AccountRequest("/v1/workspace/pi", payload, cancellation.Token);
                // The session may have changed during the await; in that case the result is
                // discarded and the reply is suppressed in the catch.
                Check(); cancellation.Token.ThrowIfCancellationRequested();
                Dictionary<string, object> result = json.Deserialize<Dictionary<string, object>>(S(response, "text"));
                int status = Convert.ToInt32(response["status"]);
                // A server error code is passed through only if it is 1–80 lowercase letters or
                // underscores; "Quota Exceeded" becomes pi_request_failed.
                if (status < 200 || status >= 300) { string error = S(result, "error"); throw new InvalidOperationException(Regex.IsMatch(error, "^[a-z_]{1,80}$") ? error : "pi_request_failed"); }
                if (S(result, "accountId") != accountId) throw new InvalidOperationException("pi_remote_identity_mismatch");
                Post(new { type = "pi-native-result", id, value = result });
            }
            catch (Exception exception)
            {
                // The same pattern lets the bridge's own codes such as pi_request_busy through
                // while hiding other exception text.
                string code = exception is OperationCanceledException ? "pi_cancelled" : exception is InvalidOperationException && Regex.IsMatch(exception.Message, "^[a-z_]{1,80}$") ? exception.Message : "pi_request_failed";
                // An error reply needs a parsed id and a passing Check, so no reply is posted
                // after logout or an account change.
                if (id.Length > 0) { try { Check(); Post(new { type = "pi-native-result", id, error = code }); } catch { } }
            }
            finally { if (cancellation != null) { requests.Remove(id); cancellation.Dispose(); } }
        }

        /// <summary>
        /// Returns false at once if Check fails, the editor is already paused, or an exit handshake
        /// is pending. Otherwise it pauses and waits up to 20 seconds for the page's verdict.
        /// </summary>
        public async Task<bool> FlushForAccountExit()
        {
            try { Check(); }
            catch { return false; }
            if (Paused || exitResult != null) return false;
            Paused = true;
            exitId = Guid.NewGuid().ToString("N");
            string capturedExit = exitId;
            var result = new TaskCompletionSource<bool>();
            exitResult = result;
            Post(new { type = "pi-native-exit-prepare", id = capturedExit });
            bool passed = false;
            try
            {
                var timeout = Task.Delay(TimeSpan.FromSeconds(20));
                if (await Task.WhenAny(result.Task, timeout) == result.Task) passed = await result.Task;
                // A session end during the wait makes this throw, so the result is false even if
                // the page passed.
                Check();
            }
            catch { passed = false; }
            // On failure the pending exit is cleared and the page is told to resume.
            if (!passed) CancelAccountExit();
            return passed;
        }

        public void CancelAccountExit()
        {
            string capturedExit = exitId;
            if (capturedExit == null) return;
            // The waiter is released as false before the fields are cleared, so a verdict arriving
            // later no longer matches exitId.
            if (exitResult != null) exitResult.TrySetResult(false);
            exitResult = null;
            exitId = null;
            // The page is resumed only while Check passes; after logout the editor stays paused.
            try { Check(); Post(new { type = "pi-native-exit-cancel", id = capturedExit }); Paused = false; resumed(); }
            catch { }
        }

        // A stored verdict has no account/generation token, so only the end that
        // owns that exact waiter may honor it. A late success or timeout from an
        // older attempt already detached its own id and cannot close a newer view.
        public async Task<bool> FlushAfterSessionEnded()
        {
            // Runs only after logout and only while the editor page is still shown.
            if (disposed || !sessionEnded || web.IsDisposed || web.Source == null || web.Source.AbsoluteUri != Page)
                return false;
            // A second caller shares the pending wait instead of starting another handshake.
            if (localExitResult != null) return await localExitResult.Task;
            Paused = true;
            string capturedExit = Guid.NewGuid().ToString("N");
            localExitId = capturedExit;
            var result = new TaskCompletionSource<bool>();
            localExitResult = result;
            Post(new { type = "pi-native-local-prepare", id = capturedExit });
            bool passed = false;
            try
            {
                var timeout = Task.Delay(TimeSpan.FromSeconds(20));
                if (await Task.WhenAny(result.Task, timeout) == result.Task) passed = await result.Task;
                else { result.TrySetResult(false); Post(new { type = "pi-native-local-cancel", id = capturedExit }); }
                // Disposal during the wait turns a passing verdict into false.
                return passed && !disposed && !web.IsDisposed;
            }
            finally
            {
                // The verdict (or its timeout cancel) detaches this task. A later
                // Ended must request the same bounded handshake again instead of
                // trusting the old completed wait.
                if (localExitId == capturedExit) { localExitId = null; localExitResult = null; }
            }
        }

        void Ended()
        {
            if (disposed) return;
            // Keep the WebView alive for its local save; freeze further requests immediately.
            sessionEnded = true;
            Paused = true;
            if (exitResult != null) exitResult.TrySetResult(false);
            foreach (CancellationTokenSource source in requests.Values) source.Cancel();
            // Post does not call Check, so this notice still reaches the page after logout.
            Post(new { type = "pi-native-ended" });
        }

        public void Dispose()
        {
            // Idempotent. Both waiters are released as false and in-flight requests are cancelled.
            if (disposed) return;
            disposed = true; Paused = true;
            owner.Ended -= Ended;
            if (exitResult != null) exitResult.TrySetResult(false);
            if (localExitResult != null) localExitResult.TrySetResult(false);
            foreach (CancellationTokenSource source in requests.Values) source.Cancel();
            // Handlers are detached only if the view and its core still exist.
            if (!web.IsDisposed && web.CoreWebView2 != null)
            {
                web.CoreWebView2.WebResourceRequested -= Resource;
                web.CoreWebView2.WebMessageReceived -= Message;
                web.CoreWebView2.NavigationStarting -= Navigating;
            }
        }
    }

    static class PublicPiEditorSource
    {
        /// <summary>
        /// Replaces exactly one occurrence. Zero matches, or a second match after the first,
        /// throws: a page containing "&lt;/body&gt;" twice fails to patch.
        /// </summary>
        static string Once(string source, string before, string after)
        {
            int index = source.IndexOf(before, StringComparison.Ordinal);
            if (index < 0 || source.IndexOf(before, index + before.Length, StringComparison.Ordinal) >= 0)
                throw new InvalidOperationException("原PI编辑器版本不匹配，未接入同步；请完整安装更新包。");
            return source.Substring(0, index) + after + source.Substring(index + before.Length);
        }

        /// <summary>
        /// Each step matches exact text of one specific page build, so any change in that text
        /// stops construction with the install message.
        /// </summary>
        public static string Transform(string source)
        {
            // The gate script is installed before the legacy bundle.
            source = Once(source, "<head>", "<head><script src=\"/public-pi/pi-editor-gate.js\"></script>");
            // The original load call now runs only after the gate's waitOwnership completes.
            source = Once(source,
                "function Rs(t){return typeof window>\"u\"?Promise.resolve(null):am(t,()=>j1(t))}",
                "function Rs(t){return typeof window>\"u\"?Promise.resolve(null):am(t,async()=>{await window.BLY_PUBLIC_PI_GATE.waitOwnership();return j1(t)})}");
            // The store call is handed to the gate's store wrapper instead of running directly.
            source = Once(source,
                "function Ds(t,e){return typeof window>\"u\"?Promise.resolve(!1):am(t,()=>om(t,e))}",
                "function Ds(t,e){return window.BLY_PUBLIC_PI_GATE.store(()=>typeof window>\"u\"?Promise.resolve(!1):am(t,()=>om(t,e)))}");
            // Do not write a loaded value back, and refuse to generate a new key
            // while any legacy key entry is still present.
            source = Once(source, "return l!==null&&await om(t,l),l", "return l");
            source = Once(source, "if(e)return{db:t,key:e};const r=await window.crypto.subtle.generateKey",
                "if(e)return{db:t,key:e};if((await Promise.all([Zp,Ms,Hp].map(k=>rm(t,au,k)))).some(v=>v!==undefined))throw Error(\"legacy_pi_key_missing\");const r=await window.crypto.subtle.generateKey");
            // Hand the editor's state and save callbacks to the gate and wrap its actions.
            source = Once(source, "Ie.current=N;", "Ie.current=N;window.BLY_PUBLIC_PI_GATE.bind({ready:ce,draft:N,library:s,versions:ee,note:Pe,busy:()=>Ke.current||b||ae,modal:!!(t||r||a||h||g||x||$),cancel:()=>clearTimeout(xe.current),flush:()=>Ds(Zp,Ie.current),drain:()=>Promise.all(Array.from(zp.values()))});D=window.BLY_PUBLIC_PI_GATE.action(D);Tr=window.BLY_PUBLIC_PI_GATE.action(Tr);Br=window.BLY_PUBLIC_PI_GATE.action(Br);pr=window.BLY_PUBLIC_PI_GATE.action(pr);Ur=window.BLY_PUBLIC_PI_GATE.action(Ur);Bt=window.BLY_PUBLIC_PI_GATE.action(Bt);O=window.BLY_PUBLIC_PI_GATE.action(O);me=window.BLY_PUBLIC_PI_GATE.action(me);Se=window.BLY_PUBLIC_PI_GATE.action(Se);De=window.BLY_PUBLIC_PI_GATE.action(De);X=window.BLY_PUBLIC_PI_GATE.action(X);");
            // The draft is autosaved only when the gate allows it.
            source = Once(source, "Ce.useEffect(()=>{if(ce)return he(\"未保存\"),clearTimeout(xe.current),",
                "Ce.useEffect(()=>{if(ce&&window.BLY_PUBLIC_PI_GATE.shouldSaveDraft(N))return he(\"未保存\"),clearTimeout(xe.current),");
            // The native module is added at the end of the body, after the gate script that was
            // inserted into the head.
            return Once(source, "</body>", "<script type=\"module\" src=\"/public-pi/pi-native.mjs\"></script></body>");
        }
    }
}
