/*
 * Hosts a local WebView2 workbench page for PI data and docks it beside the chat control. PiWindow
 * creates the WebView2 environment on first show, allows only one page URL, and exchanges JSON
 * messages with it: outgoing snapshots go through Post, and incoming requests ask for data, toggle
 * enabled, remove entries or hand over base64 exports, which are checked and then saved. A session
 * lock hides the workbench, and shared ready/locked flags gate both directions of messaging.
 * PiDockHost owns the SplitContainer, opens or collapses the PI pane and sets the splitter from a
 * remembered width ratio, keeping one ratio per assistance mode.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;

namespace NorneLor {
    internal sealed class PiWindow : Form {
        const string Page = "https://pi-desktop.local/pi-workbench.html";
        PublicPiBridge publicPi;
        /// <summary>
        /// Until Init has finished there is nothing to flush, so the result is true; once ready,
        /// the bridge's own result is returned.
        /// </summary>
        public Task<bool> FlushForAccountExit() {
            return ready && publicPi != null ? publicPi.FlushForAccountExit() : Task.FromResult(!ready);
        }
        /// <summary>
        /// Completes at once with true, whether or not the bridge has been created.
        /// </summary>
        public Task CancelAccountExit() {
            if (publicPi != null) publicPi.CancelAccountExit();
            return Task.FromResult(true);
        }
        public Task<bool> FlushAfterSessionEnded() {
            return ready && publicPi != null ? publicPi.FlushAfterSessionEnded() : Task.FromResult(!ready);
        }
        public event Action LocalCloseRequested;
        public event Action DataChanged;
        readonly string assets;
        readonly string profile;
        readonly PiStore store;
        readonly Action settingsChanged;
        readonly Action<byte[], string> exportSink;
        readonly WebView2 web = new WebView2();
        /// <summary>
        /// ready turns true at the end of Init, just before navigation; locked follows session lock
        /// and unlock; closing is set only by Shutdown.
        /// </summary>
        bool ready, locked, closing;
        /// <summary>
        /// Never null; an empty string is what SelectedSnapshot receives when no chat is chosen.
        /// </summary>
        string selectedChat = "";

        /// <summary>
        /// When saveForTest is given, it receives each export's bytes and file name in place of the
        /// save dialog.
        /// </summary>
        public PiWindow(string folder, string privateFolder, PiStore source, Action changed, Action<byte[], string> saveForTest = null) {
            assets = folder; profile = privateFolder; store = source; settingsChanged = changed; exportSink = saveForTest;
            Text = "边聊边译 · PI工作台与聊天资料";
            Size = new Size(1420, 920); MinimumSize = new Size(1000, 650);
            StartPosition = FormStartPosition.CenterParent;
            Icon = DesktopBrand.AppIcon;
            web.Dock = DockStyle.Fill;
            Controls.Add(web);
            // The first Shown starts Init, and later shows only refresh, so the WebView2
            // environment is built once.
            Shown += async delegate { if (ready) RefreshData(); else await Init(); };
            VisibleChanged += delegate { if (Visible && ready && !locked) RefreshData(); };
            // A user close only hides the form, so the page and its state survive; Shutdown sets
            // closing so its Close goes through.
            FormClosing += delegate (object s, FormClosingEventArgs e) {
                if (!closing && e.CloseReason == CloseReason.UserClosing) { e.Cancel = true; Hide(); }
            };
            // SystemEvents is static, so this handler is removed in FormClosed, or the form would
            // stay referenced after closing.
            SystemEvents.SessionSwitch += SessionChanged;
            FormClosed += delegate {
                ready = false;
                SystemEvents.SessionSwitch -= SessionChanged;
                if (publicPi != null) publicPi.Dispose();
                web.Dispose();
            };
        }
        /// <summary>
        /// TopLevel must be false before the form can be added to another control; clearing
        /// MinimumSize lets the dock shrink it freely.
        /// </summary>
        public void EmbedIn(Control host) {
            TopLevel = false;
            FormBorderStyle = FormBorderStyle.None;
            MinimumSize = Size.Empty;
            Dock = DockStyle.Fill;
            host.Controls.Add(this);
            Show();
            RefreshData();
        }
        /// <summary>
        /// Does nothing while the session is locked; activation and un-minimizing apply only to a
        /// top-level window.
        /// </summary>
        public void RestorePi() {
            if (locked) return;
            Show();
            if (TopLevel) {
                if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
                Activate();
            }
            RefreshData();
        }
        public void Shutdown() { closing = true; Close(); }

        /// <summary>
        /// SessionSwitch is raised off the UI thread, so work is marshalled with BeginInvoke, which
        /// needs a created handle. On unlock, a top-level window stays hidden, while an embedded
        /// one shows its web view again and refreshes.
        /// </summary>
        void SessionChanged(object sender, SessionSwitchEventArgs e) {
            if (IsDisposed || !IsHandleCreated) return;
            if (e.Reason == SessionSwitchReason.SessionLock || e.Reason == SessionSwitchReason.SessionUnlock) {
                BeginInvoke((Action)(() => {
                    locked = e.Reason == SessionSwitchReason.SessionLock;
                    if (locked) {
                        if (TopLevel) Hide(); else web.Visible = false;
                    } else if (!TopLevel) {
                        web.Visible = true;
                        RefreshData();
                    }
                }));
            }
        }
        /// <summary>
        /// Messages are dropped silently unless Init has finished, the form is alive and the view
        /// is on the workbench page.
        /// </summary>
        void Post(object value) {
            if (ready && !IsDisposed && web.Source != null && web.Source.AbsoluteUri == Page)
                web.CoreWebView2.PostWebMessageAsJson(Program.Json.Serialize(value));
        }
        public void SetSelectedChat(string id) {
            selectedChat = id ?? "";
            RefreshData();
        }
        /// <summary>
        /// Posts nothing before the bridge exists or while it is paused.
        /// </summary>
        public void RefreshData() {
            if (publicPi == null || publicPi.Paused) return;
            Post(new { type = "pi-data", data = store.SelectedSnapshot(selectedChat) });
        }
        async Task Init() {
            try {
                // The private folder becomes the WebView2 user data folder, so browser storage
                // stays with that profile.
                var environment = await CoreWebView2Environment.CreateAsync(null, profile, null);
                await web.EnsureCoreWebView2Async(environment);
                web.CoreWebView2.Settings.AreDevToolsEnabled = false;
                web.CoreWebView2.Settings.AreHostObjectsAllowed = false;
                // The bridge receives a predicate that is true only while the form is ready,
                // unlocked, visible and not disposed, plus callbacks to refresh data and raise
                // LocalCloseRequested.
                publicPi = new PublicPiBridge(web, assets, () => Program.Public, () => ready && !locked && Visible && !IsDisposed, RefreshData, () => { if (LocalCloseRequested != null) LocalCloseRequested(); });
                // Any navigation other than the exact page URL is cancelled; new windows are
                // swallowed and every permission request is denied.
                web.CoreWebView2.NavigationStarting += delegate (object s, CoreWebView2NavigationStartingEventArgs e) { if (e.Uri != Page) e.Cancel = true; };
                web.CoreWebView2.NewWindowRequested += delegate (object s, CoreWebView2NewWindowRequestedEventArgs e) { e.Handled = true; };
                web.CoreWebView2.PermissionRequested += delegate (object s, CoreWebView2PermissionRequestedEventArgs e) { e.State = CoreWebView2PermissionState.Deny; };
                web.CoreWebView2.WebMessageReceived += delegate (object s, CoreWebView2WebMessageReceivedEventArgs e) {
                    // Messages count only while ready, unlocked and visible, and only from the
                    // page. The length cap equals the serializer's MaxJsonLength, so any accepted
                    // message fits the serializer's limit.
                    if (!ready || e.Source != Page || locked || !Visible || e.WebMessageAsJson.Length > 29000000) return;
                    try {
                        var serializer = new JavaScriptSerializer { MaxJsonLength = 29000000 };
                        var data = serializer.Deserialize<Dictionary<string, object>>(e.WebMessageAsJson);
                        string type = Program.Str(data, "type");
                        // Unknown types are ignored. For pi-enabled, only a JSON boolean true
                        // enables, so a missing value or the string "true" disables. An
                        // InvalidOperationException's message reaches the page as is; any other
                        // failure becomes a generic error.
                        if (type == "pi-download") SaveExport(data);
                        else if (type == "pi-ready") RefreshData();
                        else if (type == "pi-enabled") { store.SetEnabled(data.ContainsKey("enabled") && data["enabled"] is bool && (bool)data["enabled"]); settingsChanged(); RefreshData(); }
                        else if (type == "pi-remove") { store.Remove(Program.Str(data, "id")); RefreshData(); if (DataChanged != null) DataChanged(); }
                    } catch (Exception ex) { Post(new { type = "pi-error", error = ex is InvalidOperationException ? ex.Message : "PI资料保存未完成，请保留当前页面后重试。" }); }
                };
                // Set before Navigate so the page's pi-ready message is not dropped by the check
                // above.
                ready = true;
                web.CoreWebView2.Navigate(Page);
            } catch { MessageBox.Show(this, "PI工作台未能启动，请完整安装本次更新包。", "边聊边译 · PI工作台"); }
        }

        /// <summary>
        /// The id is echoed in every pi-download-result, so a request whose id is not 1 to 12
        /// digits is dropped without a reply. Path.GetFileName removes folder parts:
        /// "..\\x\\PI.pdf" becomes "PI.pdf".
        /// </summary>
        void SaveExport(Dictionary<string, object> data) {
            string id = Program.Str(data, "id");
            if (!Regex.IsMatch(id, "^[0-9]{1,12}$")) return;
            try {
                // Characters a path may not hold make GetFileName throw on Windows, so they become
                // underscores before the folder parts are removed.
                string name = Program.Str(data, "name");
                foreach (char c in Path.GetInvalidPathChars()) name = name.Replace(c, '_');
                name = Path.GetFileName(name);
                if (name.Length == 0 || name.Length > 160 || (!name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) && !name.EndsWith(".json", StringComparison.OrdinalIgnoreCase))) throw new InvalidOperationException("只支持保存PI PDF和JSON备份。");
                // Any character Windows forbids in a file name becomes an underscore.
                foreach (char c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '_');
                // Bad base64 throws FormatException and gets the generic error; sizes from 1 to
                // 20,971,520 bytes pass.
                byte[] bytes = Convert.FromBase64String(Program.Str(data, "data"));
                if (bytes.Length == 0 || bytes.Length > 20971520) throw new InvalidOperationException("导出文件大小不支持。");
                if (exportSink != null) exportSink(bytes, name);
                else using (var dialog = new SaveFileDialog { FileName = name, Filter = name.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase) ? "PDF文件|*.pdf" : "JSON备份|*.json", OverwritePrompt = true, AddExtension = true }) {
                    // Owning the dialog with TopLevelControl puts it over the main form when the
                    // window is embedded; on cancel, the page gets cancelled=true and no file is
                    // written.
                    if (dialog.ShowDialog(TopLevelControl ?? this) != DialogResult.OK) { Post(new { type = "pi-download-result", id, cancelled = true }); return; }
                    File.WriteAllBytes(dialog.FileName, bytes);
                }
                Post(new { type = "pi-download-result", id });
            } catch (Exception ex) { Post(new { type = "pi-download-result", id, error = ex is InvalidOperationException ? ex.Message : "文件保存未完成，请选择可写入的位置后重试。" }); }
        }
    }
    internal sealed class PiDockHost : UserControl {
        public event Action Changed;
        /// <summary>
        /// Open exactly when the PI pane is not collapsed.
        /// </summary>
        public bool IsOpen { get { return !split.Panel2Collapsed; } }
        readonly SplitContainer split = new SplitContainer();
        readonly Panel piBody = new Panel();
        PiWindow workspace;
        /// <summary>
        /// arranging stops the SplitterMoved and SizeChanged handlers from acting on changes the
        /// code makes itself, so only user drags update the ratios.
        /// </summary>
        bool arranging, assistance;
        /// <summary>
        /// Chat pane share of the width minus the splitter, one value per assistance mode.
        /// </summary>
        double chatRatio = 0.55;
        double assistRatio = 0.69;
        public PiDockHost(Control chat) {
            Dock = DockStyle.Fill;
            split.Dock = DockStyle.Fill;
            split.Orientation = Orientation.Vertical;
            split.SplitterWidth = 8;
            split.BackColor = Color.FromArgb(221, 213, 187);
            split.Panel2Collapsed = true;
            split.Panel1.Controls.Add(chat);
            chat.Dock = DockStyle.Fill;
            var heading = new Panel { Dock = DockStyle.Top, Height = 43, BackColor = Color.FromArgb(250, 248, 239) };
            var collapse = new Button { Dock = DockStyle.Right, Width = 86, Text = "收起 PI", FlatStyle = FlatStyle.Flat, BackColor = Color.White, AccessibleName = "收起右侧PI工作台" };
            collapse.FlatAppearance.BorderColor = Color.FromArgb(222, 216, 196);
            collapse.Click += delegate { Collapse(); };
            var title = new Label { Dock = DockStyle.Fill, AutoEllipsis = true, Text = "PI 工作台 · 拖动左边分隔线调整宽度", TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(12, 0, 0, 0), ForeColor = Color.FromArgb(42, 72, 56) };
            heading.Controls.Add(title); heading.Controls.Add(collapse);
            piBody.Dock = DockStyle.Fill;
            split.Panel2.Controls.Add(piBody);
            split.Panel2.Controls.Add(heading);
            Controls.Add(split);
            split.SizeChanged += delegate { ArrangePanes(); };
            split.SplitterMoved += delegate {
                if (!arranging && IsOpen && split.Width > split.SplitterWidth) {
                    // With a width of 1008 and splitter 8, available is 1000, so a distance of 550
                    // stores 0.55.
                    double ratio = split.SplitterDistance / (double)(split.Width - split.SplitterWidth);
                    if (assistance) assistRatio = ratio; else chatRatio = ratio;
                }
            };
            split.AccessibleName = "聊天与PI宽度分隔线";
        }
        public void Open(PiWindow window) {
            // The uncollapse runs under arranging so its events neither arrange nor record a
            // ratio; one ArrangePanes follows. The window is embedded the first time and restored
            // after that.
            workspace = window; arranging = true; try { split.Panel2Collapsed = false; } finally { arranging = false; } ArrangePanes();
            if (!ReferenceEquals(window.Parent, piBody)) window.EmbedIn(piBody); else window.RestorePi();
            if (Changed != null) Changed();
        }
        public void Collapse() {
            // Only hides the window; the remembered ratios stay untouched for the next Open.
            if (workspace != null && !workspace.IsDisposed) workspace.Hide();
            arranging = true; try { split.Panel2Collapsed = true; } finally { arranging = false; }
            if (Changed != null) Changed();
        }
        public void SetAssistance(bool value) {
            if (assistance == value) return; assistance = value; ArrangePanes();
        }
        void ArrangePanes() {
            if (arranging || !IsOpen || split.Width < 20) return; arranging = true;
            try {
                int available = split.Width - split.SplitterWidth;
                // With 1000 available and no assistance: chatMin = min(560, 540) = 540, piMin =
                // min(380, 460) = 380, distance = max(540, min(620, 550)) = 550. With assistance:
                // chatMin = 640, piMin = 360, distance = max(640, min(640, 690)) = 640.
                int chatMin = Math.Min(assistance ? 700 : 560, (int)(available * (assistance ? 0.64 : 0.54)));
                int piMin = Math.Min(380, available - chatMin);
                // Minimum sizes are zeroed first so that older limits from the other mode can't
                // conflict with the new distance, then set again to bound user drags.
                split.Panel1MinSize = 0; split.Panel2MinSize = 0;
                split.SplitterDistance = Math.Max(chatMin, Math.Min(available - piMin, (int)Math.Round(available * (assistance ? assistRatio : chatRatio))));
                split.Panel1MinSize = chatMin; split.Panel2MinSize = piMin;
            } finally { arranging = false; }
        }
    }
}
