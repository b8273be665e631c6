/*
 * Hosts a WebView2 page, served from the local assets folder, and answers the JSON requests that
 * page posts, each reply echoing the page's request id. Messages go through DispatchTracked, which
 * gives attachment transfers a cancellation source and progress reporting, and then to
 * DispatchCore, which routes by "op". Before acting, most ops re-check that the shared public
 * session is still the one captured at construction and matches the page's user (CheckUser).
 * Local-data ops also require the binding file to name that user (CheckBinding). A local write
 * applies the page's data only when a fresh export of the local data equals what the page
 * expected.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
namespace NorneLor {
    internal sealed class AccountWorkspace : Form {
        /// <summary>
        /// Only this URI may be navigated to or send messages; Init maps its host name to the
        /// assets folder.
        /// </summary>
        const string Page = "https://account-desktop.local/workspace.html";
        readonly WebView2 web = new WebView2();
        readonly string assets, profile;
        readonly PiStore pi; readonly KnowledgeStore knowledge; readonly Action changed;
        /// <summary>
        /// The limit is raised so whole snapshots fit; store-set enforces the same 20,000,000
        /// figure in bytes.
        /// </summary>
        readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 20000000 };
        readonly HttpClient http = AccountNetwork.Create();
        /// <summary>
        /// identity stays empty until the page calls "public-account", and CheckUser rejects every
        /// call while it is empty; closing separates Shutdown from a user close.
        /// </summary>
        string identity = "", ownerAccess = "", assetUser = ""; bool closing, ready, initializing;
        AccountAssets accountAssets;
        /// <summary>
        /// Maps a page request id to its transfer's cancellation source, so a cancel message or
        /// Shutdown can stop it.
        /// </summary>
        readonly Dictionary<string, CancellationTokenSource> transfers = new Dictionary<string, CancellationTokenSource>();
        public Func<Task<bool>> BeforeLogout;
        int ownerEpoch;
        readonly PublicSession publicSession;
        /// <summary>
        /// Captured once, so any later change of the session epoch makes CheckUser fail for the
        /// rest of this window's life.
        /// </summary>
        readonly int publicEpoch;
        public AccountWorkspace(string assets, string profile, PiStore pi, KnowledgeStore knowledge, Action changed) {
            this.assets = assets; this.profile = profile; this.pi = pi; this.knowledge = knowledge; this.changed = changed;
            publicSession = Program.Public; publicEpoch = publicSession.Epoch;
            Text = "ixviren · 手机号资料同步"; Width = 1100; Height = 800; MinimumSize = new System.Drawing.Size(720, 560); Icon = DesktopBrand.AppIcon; web.Dock = DockStyle.Fill; Controls.Add(web);
            Shown += async (s, e) => { if (!ready) await Init(); };
            // A user close only hides the window; after Shutdown sets closing, Close really closes
            // it.
            FormClosing += (s, e) => { if (!closing && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); } };
            // Clearing identity makes any request still awaiting fail its next CheckUser.
            FormClosed += (s, e) => { identity = ""; http.Dispose(); web.Dispose(); };
        }
        public void Restore() { Show(); WindowState = FormWindowState.Normal; Activate(); }
        public async void StartSync() { if (!ready && !initializing) await Init(); }
        public void Shutdown() { closing = true; foreach (var t in transfers.Values.ToArray()) t.Cancel(); Close(); }
        async Task Init() {
            // Shown and StartSync can both start Init, so re-entry is refused until the first
            // attempt finishes.
            if (ready || initializing) return; initializing = true;
            try {
            try {
                // Browser state lives in its own folder under the profile.
                var env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(profile, "account-browser"));
                await web.EnsureCoreWebView2Async(env);
                web.CoreWebView2.SetVirtualHostNameToFolderMapping("account-desktop.local", assets, CoreWebView2HostResourceAccessKind.DenyCors);
                web.CoreWebView2.Settings.AreDevToolsEnabled = false;
                web.CoreWebView2.Settings.AreHostObjectsAllowed = false;
                web.CoreWebView2.Settings.IsPasswordAutosaveEnabled = false;
                web.CoreWebView2.PermissionRequested += (s, e) => e.State = CoreWebView2PermissionState.Deny;
                // Every navigation except Page is cancelled, including links inside the page.
                web.CoreWebView2.NavigationStarting += (s, e) => { if (e.Uri != Page) e.Cancel = true; };
                // New windows never open in the control; just these two URIs are handed to the
                // shell.
                web.CoreWebView2.NewWindowRequested += (s, e) => { e.Handled = true; if (new[] { "https://translate-app.example/legal/terms/", "https://translate-app.example/legal/privacy/" }.Contains(e.Uri)) Process.Start(new ProcessStartInfo(e.Uri) { UseShellExecute = true }); };
                web.CoreWebView2.WebMessageReceived += async (s, e) => {
                    Dictionary<string, object> v = null;
                    if (e.Source != Page) return;
                    // A cancel message needs only the request id; a normal reply returns value or,
                    // via the catch, error under the same id.
                    try { v = json.Deserialize<Dictionary<string, object>>(e.WebMessageAsJson); if (Program.Str(v, "type") == "account-workspace-cancel") { if (transfers.TryGetValue(Program.Str(v, "request"), out var token)) token.Cancel(); return; } if (Program.Str(v, "type") != "account-workspace") return; var result = await DispatchTracked(v); Post(new { request = Program.Str(v, "request"), value = result }); }
                    catch (Exception ex) { Post(new { request = v == null ? "" : Program.Str(v, "request"), error = AccountNetwork.Error(ex) }); }
                };
                // ready is set before navigation, but Post also waits until Source equals Page.
                ready = true; web.Source = new Uri(Page);
            } catch { MessageBox.Show(this, "账号窗口未启动，请检查 WebView2。原电脑版资料保留。", "账号同步"); }
            } finally { initializing = false; }
        }
        void Post(object v) {
            if (closing || IsDisposed) return;
            // Calls from other threads are re-posted to the UI thread; a failed BeginInvoke on a
            // closing form is ignored.
            if (InvokeRequired) { try { BeginInvoke((Action)(() => Post(v))); } catch (InvalidOperationException) { } return; }
            if (ready && web.Source != null && web.Source.AbsoluteUri == Page) web.CoreWebView2.PostWebMessageAsJson(json.Serialize(v));
        }
        /// <summary>
        /// Fails with "session_changed" unless the user equals identity, is 1–100 letters, digits,
        /// "_" or "-", and the session is still Program.Public, authenticated, at the captured
        /// epoch, for that user.
        /// </summary>
        void CheckUser(string user) { if (closing || IsDisposed || string.IsNullOrEmpty(identity) || user != identity || !Regex.IsMatch(user, "^[A-Za-z0-9_-]{1,100}$")) throw new InvalidOperationException("session_changed"); if (!ReferenceEquals(publicSession, Program.Public) || !publicSession.IsAuthenticated || publicSession.Epoch != publicEpoch || publicSession.UserId != user) throw new InvalidOperationException("session_changed"); }
        /// <summary>
        /// The migration binding wins over the sync binding, each read with its own purpose string.
        /// With neither present, this user is bound only if local chats and knowledge categories
        /// are empty; otherwise the call refuses.
        /// </summary>
        void CheckBinding(string user) {
            CheckUser(user);
            var migration = Path.Combine(profile, "account-migration", "binding.dpapi"); var syncBinding = Path.Combine(profile, "account-sync", "binding.dpapi");
            var binding = File.Exists(migration) ? migration : syncBinding;
            if (File.Exists(binding)) { var decoded = json.Deserialize<Dictionary<string, object>>(AccountLocal.Read(binding, (binding == migration) ? "NorneLor.AccountMigration.v1" : "NorneLor.AccountSync.v1")); if (Program.Str(decoded, "user_id") != user) throw new InvalidOperationException("此电脑资料属于另一个账号，请使用原手机号登录。"); } else {
                if (((Dictionary<string, object>)((Dictionary<string, object>)pi.Snapshot())["chats"]).Count != 0 || KnowledgeStore.Rows(knowledge.Snapshot()["categories"]).Any()) throw new InvalidOperationException("本机已有资料，需要先完成原账号迁入，不能直接绑定覆盖。");
                AccountLocal.Write(syncBinding, json.Serialize(new { user_id = user }), "NorneLor.AccountSync.v1");
            }
        }
        /// <summary>
        /// The pi snapshot is serialized and parsed back so it has the same plain dictionary/list
        /// shape as page JSON.
        /// </summary>
        Dictionary<string, object> Snapshot() { return new Dictionary<string, object> { { "pi", json.DeserializeObject(json.Serialize(pi.Snapshot())) }, { "knowledge", knowledge.Snapshot() } }; }
        AccountAssets Assets(string user) {
            CheckBinding(user);
            // The asset helper is cached per user and rebuilt only when the user changes.
            if (accountAssets == null || assetUser != user) {
                assetUser = user;
                var generation = publicSession.Epoch;
                // guard ties every asset call to the epoch seen when the helper was built, so a
                // re-login during a transfer aborts it.
                Action guard = () => { CheckUser(user); if (closing || IsDisposed) throw new InvalidOperationException("session_changed"); if (publicSession.UserId != user || publicSession.Epoch != generation) throw new InvalidOperationException("session_changed"); };
                Func<Dictionary<string, object>, CancellationToken, Task<Dictionary<string, object>>> call = async (body, transferToken) => {
                    guard();
                    var raw = await publicSession.AccountRequest("/v1/workspace/assets", body, transferToken);
                    // Rechecked after the await because the session can change while the request
                    // is in flight.
                    transferToken.ThrowIfCancellationRequested(); guard();
                    var decoded = json.Deserialize<Dictionary<string, object>>(Convert.ToString(raw["text"]));
                    var status = Convert.ToInt32(raw["status"]);
                    // A non-2xx status throws the server's "error" text, or a default message when
                    // it is empty.
                    if (status < 200 || status >= 300) throw new InvalidOperationException(Program.Str(decoded, "error") == "" ? "附件同步暂不可用，原文件保留。" : Program.Str(decoded, "error"));
                    return decoded;
                };
                accountAssets = new AccountAssets(profile, user, knowledge.Files, call, guard, 65000, 240000);
            }
            return accountAssets;
        }
        Task<object> Dispatch(Dictionary<string, object> v) { return DispatchCore(v, CancellationToken.None, null); }
        async Task<object> DispatchTracked(Dictionary<string, object> v) {
            var op = Program.Str(v, "op");
            // Only local-read and local-write are tracked; other ops run with no cancellation or
            // progress.
            var request = Program.Str(v, "request"); if (op != "local-read" && op != "local-write") return await Dispatch(v);
            // A duplicate in-flight id is rejected, so one cancel message never maps to two
            // transfers.
            if (!Regex.IsMatch(request, "^[A-Za-z0-9_-]{1,96}$") || transfers.ContainsKey(request)) throw new InvalidOperationException("附件同步请求无效。");
            // Transfers time out after 240 seconds; progress messages stop once cancelled or
            // closing.
            var stop = new CancellationTokenSource(); Action<Dictionary<string, object>> progress = p => { if (!stop.IsCancellationRequested && !closing) Post(new { request = request, progress = p }); }; stop.CancelAfter(240000); transfers.Add(request, stop);
            try {
                var result = await DispatchCore(v, stop.Token, progress); stop.Token.ThrowIfCancellationRequested(); return result;
            } catch (OperationCanceledException) { throw new InvalidOperationException("本次附件同步已停止，原资料保留；稍后将继续同步。"); }
            finally { transfers.Remove(request); stop.Dispose(); }
        }
        async Task<object> DispatchCore(Dictionary<string, object> v, CancellationToken transferToken, Action<Dictionary<string, object>> progress) {
            var op = Program.Str(v, "op");
            if (op == "runtime-info") return new { mode = "windows-public", platform = "windows", authenticatedNative = true };
            // identity is taken from the session here, and later ops are checked against it.
            if (op == "public-account") { identity = publicSession.UserId; CheckUser(identity); return publicSession.AccountInfo; }
            // BeforeLogout can veto logout; the session is checked again after that await, and
            // identity is cleared before Logout so concurrent requests fail.
            if (op == "public-logout") { CheckUser(identity); if (BeforeLogout != null && !await BeforeLogout()) throw new InvalidOperationException("请先保存正在编辑的内容，再退出账号。"); CheckUser(identity); identity = ""; await publicSession.Logout(); return new { ok = true }; }
            if (op == "public-api") {
                CheckUser(Program.Str(v, "user")); var path = Program.Str(v, "path");
                // Only the push and pull paths are forwarded with the session's credentials.
                if (path != "/v1/sync/push" && path != "/v1/sync/pull") throw new InvalidOperationException("接口不支持。");
                var response = await publicSession.AccountRequest(path, v.ContainsKey("body") ? v["body"] : null, CancellationToken.None);
                CheckUser(Program.Str(v, "user")); return response;
            }
            if (op == "http") throw new InvalidOperationException("此窗口使用当前已登录的账号。");
            var u = Program.Str(v, "user");
            // Copy needs a matching session but no binding.
            if (op == "copy") { CheckUser(identity); Clipboard.SetText(Program.Str(v, "text")); return new { ok = true }; }
            // Both documents are checked before CheckBinding, so a rejected write never creates a
            // binding file.
            if (op == "local-write") { AccountLocal.EnsureSupportedDocument(v.ContainsKey("expected") ? v["expected"] as Dictionary<string, object> : null); AccountLocal.EnsureSupportedDocument(v.ContainsKey("value") ? v["value"] as Dictionary<string, object> : null); }
            CheckBinding(u);
            if (op == "local-read") return await Assets(u).Export(Snapshot(), transferToken, progress);
            if (op == "local-write") {
                var expected = v["expected"] as Dictionary<string, object>;
                var value = v["value"] as Dictionary<string, object>;
                // The same snapshot feeds the comparison and Apply, so Apply works from exactly
                // the base that was checked.
                var expectedSnapshot = Snapshot();
                var seed = await Assets(u).Export(expectedSnapshot, transferToken, progress);
                transferToken.ThrowIfCancellationRequested();
                CheckBinding(u);
                // If local data changed since the page read it, the export differs from expected
                // and nothing is imported.
                if (expected == null || value == null || !AccountLocal.SameNormalized(seed, expected)) throw new InvalidOperationException("local_changed");
                var actual = await Assets(u).Import(value, transferToken, progress);
                transferToken.ThrowIfCancellationRequested();
                // Checked again because the import awaited and the session or binding may have
                // changed.
                CheckBinding(u);
                AccountLocal.Apply(profile, pi, knowledge, expectedSnapshot, actual);
                if (changed != null) changed();
                return new { ok = true };
            }
            // Only key "sync" is accepted; for user "u1" the cache file is "u1-sync.dpapi" under
            // account-sync, and CheckUser already limited the characters of the user id.
            var key = Program.Str(v, "key"); if (key != "sync") throw new InvalidOperationException("资料缓存类型不支持。");
            var file = Path.Combine(profile, "account-sync", u + "-" + key + ".dpapi");
            if (op == "store-get") return File.Exists(file) ? json.DeserializeObject(AccountLocal.Read(file, "NorneLor.AccountSync.v1")) : null;
            // The limit counts UTF-8 bytes, so a value of 7,000,000 three-byte characters
            // (21,000,000 bytes) is refused.
            if (op == "store-set") { var s = json.Serialize(v["value"]); if (Encoding.UTF8.GetByteCount(s) > 20000000) throw new InvalidOperationException("账号缓存容量已满。"); AccountLocal.Write(file, s, "NorneLor.AccountSync.v1"); return new { ok = true }; }
            throw new InvalidOperationException("操作不支持。");
        }
    }
}
