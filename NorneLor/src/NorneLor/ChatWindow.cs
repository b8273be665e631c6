/*
 * Hosts WhatsApp Web, or a local demo page served from the assets folder, inside a WebView2,
 * injects the asset scripts into every document and trades JSON web messages with them. Through
 * those messages it translates visible chat, translates drafts into the input box, runs assist,
 * knowledge and recovery requests through TranslationClient, and saves customer data into PiStore
 * and KnowledgeStore. Each kind of background work has its own CancellationTokenSource, and most
 * also check a generation number sent by the page; the Renew methods cancel and replace a source,
 * and results are posted back only while the token is live. State() is the central sync point: it
 * pushes the toggles to the page and cancels all work when the window is hidden, minimized or the
 * session is locked. Init must finish and set ready before Navigate, State or Post do anything,
 * and closing for logout goes through PreparePublicExit or CloseEndedPublic, which wait with
 * timeouts for local PI and knowledge edits to be saved.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;

namespace NorneLor
{
    // WhatsApp handling stays inside its own website; this program never reads or
    // sends WhatsApp messages via an API, token, or other backend account.
    // It only reads visible chat text, fills translated replies into the input box
    // of the chat the user has opened, and never clicks the final send button.
    internal sealed class ChatWindow : Form
    {
        /// <summary>
        /// Every Post, script call and synthesized input goes through this control's CoreWebView2,
        /// which is null until Init has finished.
        /// </summary>
        private readonly WebView2 view = new WebView2();
        private readonly Label status = new Label();
        /// <summary>
        /// Translation toggle: while off, "translate" messages are ignored; the first switch-on for
        /// a real chat needs the consent dialog in OnToggleChanged.
        /// </summary>
        private readonly BrandToggle enabled = new BrandToggle();
        /// <summary>
        /// Only forwarded to the page as originalsOnly in State; nothing on this side reads it
        /// otherwise.
        /// </summary>
        private readonly BrandToggle original = new BrandToggle();
        /// <summary>
        /// Assist toggle: gates assist-*, knowledge, coach-request and four-request messages, and
        /// turning it off in standard mode also leaves any archived chat view.
        /// </summary>
        private readonly BrandToggle coach = new BrandToggle();
        private readonly FloatingButton floating;
        private readonly TranslationClient translator;
        private readonly string assets;
        private readonly string profile;
        /// <summary>
        /// Read only by Init to choose between the demo page and WhatsApp for the first navigation.
        /// </summary>
        private readonly bool startDemo;
        /// <summary>
        /// Chooses which scripts Init injects and which branches Message honours: assist, knowledge
        /// and PI capture work only when true, four-request only when false.
        /// </summary>
        private readonly bool standardMode;
        /// <summary>
        /// Lifetime of visible-chat translation batches; replaced by Renew, and used together with
        /// generation and busy.
        /// </summary>
        private CancellationTokenSource cancellation = new CancellationTokenSource();
        /// <summary>
        /// Set at the end of Init, after the message and navigation handlers are attached; Post,
        /// State and Navigate are no-ops until then.
        /// </summary>
        private bool ready;
        /// <summary>
        /// While false, a user close only hides the window; Quit and CloseEndedPublic set it just
        /// before calling Close.
        /// </summary>
        private bool allowClose;
        private bool locked;
        private bool demo;
        /// <summary>
        /// Allows one translation batch at a time; a second batch gets an immediate "busy" error
        /// result instead of queueing.
        /// </summary>
        private bool busy;
        /// <summary>
        /// Once the consent dialog is accepted it is not shown again for the life of this window.
        /// </summary>
        private bool consented;
        /// <summary>
        /// Last generation announced by a "scope" message; translate batches carrying any other
        /// number are dropped, and results are posted only if it is still unchanged.
        /// </summary>
        private int generation;
        private CancellationTokenSource coachCancellation = new CancellationTokenSource();
        /// <summary>
        /// Last coach-scope generation; coach-request messages and their results must carry this
        /// number.
        /// </summary>
        private int coachGeneration;
        private bool recoveryDemo;
        /// <summary>
        /// True while the assist panel shows a stored chat instead of the live one; it switches off
        /// translation and live compose in State and is required by assist-open and assist-search.
        /// </summary>
        private bool viewingArchive;
        private CancellationTokenSource composeCancellation = new CancellationTokenSource();
        /// <summary>
        /// Generation from the page's compose-scope message; compose-copy, compose-request and
        /// compose-fill with another number are ignored.
        /// </summary>
        private int composeGeneration;
        /// <summary>
        /// Bumped by RenewCompose and by each draft request, so a finishing request clears
        /// composeBusy only if no newer request or renewal happened meanwhile.
        /// </summary>
        private int composeVersion;
        private bool composeBusy;
        private CancellationTokenSource fourCancellation = new CancellationTokenSource();
        /// <summary>
        /// Generation from four-scope; four-request messages with another number are ignored.
        /// </summary>
        private int fourGeneration;
        /// <summary>
        /// Lifetime of assist-open, assist-search and overview-save sequences, which check the
        /// token between their awaited steps.
        /// </summary>
        private CancellationTokenSource assistNavigationCancellation = new CancellationTokenSource();
        private KnowledgeStore knowledgeStore;
        private KnowledgeWindow knowledgeWindow;
        /// <summary>
        /// Message shown by OpenKnowledge when the knowledge store could not be created.
        /// </summary>
        private string knowledgeError = "";
        private CancellationTokenSource knowledgeCancellation = new CancellationTokenSource();
        private readonly DesktopHeader toolbar;
        /// <summary>
        /// Id of the stored chat chosen in the assist panel, or empty while the live chat is shown.
        /// </summary>
        private string assistSelected = "";
        private readonly PiDockHost piDock;
        private VoiceWindow voiceWindow;
        private PiWindow piWindow;
        private PiStore piStore;
        private string piError = "";
        private InlineVoiceHost inlineVoice;
        private AccountWorkspace accountWindow;
        /// <summary>
        /// Once true, later logout or close attempts skip the save checks and close directly.
        /// </summary>
        private bool publicExitPrepared;
        /// <summary>
        /// Guards PreparePublicExit against overlapping runs and makes CloseEndedPublic wait until
        /// it finishes.
        /// </summary>
        private bool publicExitBusy;
        /// <summary>
        /// Set when the account session ended or was never authenticated; from then on closing goes
        /// through CloseEndedPublic.
        /// </summary>
        private bool publicSessionEnded;
        private bool endedExitBusy;

        /// <summary>
        /// Cancels any click or search sequence still waiting between its steps, so it stops before
        /// touching a page whose selection changed.
        /// </summary>
        private void RenewAssistNavigation()
        {
            assistNavigationCancellation.Cancel();
            assistNavigationCancellation.Dispose();
            assistNavigationCancellation = new CancellationTokenSource();
        }

        /// <summary>
        /// Builds the stores, toolbar and layout; WebView2 setup is left to Init, which runs on
        /// Shown because it needs a created window.
        /// </summary>
        public ChatWindow(bool useDemo, bool useRecoveryDemo = false, bool standard = false)
        {
            {
                standardMode = standard;
                startDemo = useDemo;
                recoveryDemo = useRecoveryDemo;
                Text = standard ? "边聊边译 · 电脑版 0.1.61" : "边聊边译 · 电脑版 0.2.2 四栏双语候选";
                Size = new Size(1440, 900);
                MinimumSize = new Size(1100, 600);
                StartPosition = FormStartPosition.CenterScreen;
                Font = new Font("Microsoft YaHei UI", 9F);
                BackColor = DesktopBrand.Paper;
                Icon = DesktopBrand.AppIcon;
                assets = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "assets");
                // All local data (browser profiles, session file, PI and knowledge stores) lives
                // under the signed-in account's profile folder.
                profile = Program.Public.Profile;
                Directory.CreateDirectory(profile);

                Text = "边聊边译 · 手机号账号版 0.1.15";
                bool storesReady = true;
                // Recovery runs before the stores open; if it throws, neither store is created and
                // both error texts carry the recovery message, so the PI and knowledge buttons
                // only show that message.
                try { AccountLocal.Recover(profile); }
                catch (Exception recoveryError) { storesReady = false; piError = knowledgeError = recoveryError.Message; }
                if (storesReady)
                    try { piStore = new PiStore(profile); }
                    catch (Exception error) { piError = error.Message; }
                // The translator keeps its backend session in the profile folder, so each account
                // profile has its own session file.
                translator = new TranslationClient(Path.Combine(profile, "backend-session.json"));
                if (storesReady)
                    try { knowledgeStore = new KnowledgeStore(profile); }
                    catch (Exception error) { knowledgeError = error.Message; }
                FormClosed += delegate {
                    if (inlineVoice != null) inlineVoice.Dispose();
                };
                // The three navigation callbacks open live WhatsApp, the demo page and the
                // recovery demo; the PI and knowledge buttons are wired only in standard mode.
                toolbar = new DesktopHeader(enabled, original, coach, standard, false,
                    delegate { Navigate(false); },
                    delegate { Navigate(true); },
                    delegate { Navigate(true, true); },
                    delegate { Hide(); },
                    null,
                    delegate { Quit(); },
                    PublicSession.Version, new Action(OpenVoice),
                    standard ? new Action(OpenPi) : null,
                    standard ? new Action(OpenKnowledge) : null);
                if (standardMode) toolbar.AddAccountSync(OpenAccount);
                var publicOwner = Program.Public;
                // The Ended handler posts onto the UI thread and does nothing if the window has no
                // handle yet or is disposed; if an exit preparation is running, its finally block
                // starts CloseEndedPublic afterwards.
                Action endPublic = delegate {
                    if (!IsDisposed && IsHandleCreated)
                        BeginInvoke((Action)delegate {
                            publicSessionEnded = true;
                            if (!publicExitBusy) CloseEndedPublic();
                        });
                };
                publicOwner.Ended += endPublic;
                // Unsubscribes on close so the long-lived session object no longer calls into a
                // closed form.
                FormClosed += delegate { publicOwner.Ended -= endPublic; };
            }
            // Account sync starts only once the window is first shown, and only if both stores
            // opened.
            Shown += delegate { EnsurePublicSync(); };
            FormClosed += delegate {
                if (accountWindow != null && !accountWindow.IsDisposed) accountWindow.Shutdown();
            };
            status.Dock = DockStyle.Bottom;
            status.Height = 30;
            status.Padding = new Padding(12, 6, 0, 0);
            status.Text = "正在准备电脑窗口…";
            status.BackColor = DesktopBrand.Paper;
            status.ForeColor = DesktopBrand.Muted;
            view.Dock = DockStyle.Fill;
            piDock = new PiDockHost(view);
            // Opening or collapsing the PI dock updates the toolbar and resends state, because
            // piOpen is part of the state message.
            piDock.Changed += delegate { toolbar.SetPiOpen(piDock.IsOpen); State(); };
            Controls.Add(piDock);
            Controls.Add(status);
            Controls.Add(toolbar);
            // The floating button stays alive while this form is hidden; State shows it in the
            // taskbar whenever the main window is not visible.
            floating = new FloatingButton(this);
            floating.Show();
            enabled.CheckedChanged += OnToggleChanged;
            coach.CheckedChanged += OnCoachChanged;
            original.CheckedChanged += OnOriginalChanged;
            Activated += OnActivated;
            VisibleChanged += OnVisibleChanged;
            Resize += OnResize;
            FormClosing += OnClosing;
            // SessionSwitch is a static event, so OnClosing unsubscribes it; otherwise it would
            // keep calling a closed form.
            SystemEvents.SessionSwitch += SessionChanged;
            // Init runs on Shown so WebView2 is created with a live window handle.
            Shown += async delegate { await Init(); };
        }

        private static void AddButton(Control parent, string title, Action action)
        {
            var button = new Button {
                Text = title,
                AutoSize = true,
                Height = 32,
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(229, 244, 236)
            };
            button.Click += delegate { action(); };
            parent.Controls.Add(button);
        }

        // Every public toggle change opens a fresh lifetime for background work;
        // stale requests cannot write into the newly selected client/mode.
        private void Renew()
        {
            cancellation.Cancel();
            cancellation.Dispose();
            cancellation = new CancellationTokenSource();
            busy = false;
        }

        /// <summary>
        /// Gives coach-request work a new token; older requests still in flight stop posting
        /// results once their token is cancelled.
        /// </summary>
        private void RenewCoach()
        {
            coachCancellation.Cancel();
            coachCancellation.Dispose();
            coachCancellation = new CancellationTokenSource();
        }

        // A client/mode change owns its draft generation; work from the previous
        // lifetime must finish before another draft translation can start.
        private void RenewCompose()
        {
            // The composeVersion bump and the busy reset let a new draft start immediately, and
            // the old request's finally leaves composeBusy alone because its version no longer
            // matches.
            composeCancellation.Cancel();
            composeCancellation.Dispose();
            composeCancellation = new CancellationTokenSource();
            composeVersion++;
            composeBusy = false;
        }

        /// <summary>
        /// Asks for consent only when turning translation on for a real chat; demo pages skip the
        /// dialog, and declining switches the toggle back off without renewing.
        /// </summary>
        private void OnToggleChanged(object sender, EventArgs e)
        {
            if (enabled.Checked && !demo && !consented) {
                if (MessageBox.Show(this, "启用后，所选聊天文字将交给官网账号配置的翻译服务，并按账号权益计次。\n不会自动发送消息；切换客户和锁屏会取消旧请求。",
                    "启用电脑聊天翻译", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK) {
                    enabled.Checked = false;
                    return;
                } else consented = true;
            }
            // Any toggle change cancels the current batch, so a result for the old setting cannot
            // arrive afterwards.
            Renew();
            State();
        }

        private void OnCoachChanged(object sender, EventArgs e)
        {
            RenewCoach();
            // Outside standard mode the coach toggle only renews coach work and resends state.
            if (standardMode) {
                piDock.SetAssistance(coach.Checked);
                // Turning assist off drops the archived selection and cancels knowledge and
                // navigation work, so the page returns to the live chat and the PI window loses
                // its selection.
                if (!coach.Checked) {
                    CancelKnowledge();
                    RenewAssistNavigation();
                    viewingArchive = false;
                    assistSelected = "";
                    if (piWindow != null && !piWindow.IsDisposed) piWindow.SetSelectedChat("");
                }
            }
            State();
        }

        private void OnOriginalChanged(object s, EventArgs e) { State(); }
        private void OnActivated(object s, EventArgs e) { State(); }
        private void OnVisibleChanged(object s, EventArgs e) { State(); }
        private void OnResize(object s, EventArgs e) { State(); }

        /// <summary>
        /// A user close is turned into Hide unless allowClose is set; other close reasons, and
        /// closes after Quit or CloseEndedPublic, run the shutdown steps.
        /// </summary>
        private void OnClosing(object sender, FormClosingEventArgs e)
        {
            if (!allowClose && e.CloseReason == CloseReason.UserClosing) {
                e.Cancel = true;
                Hide();
                return;
            }
            // Cancels pending work first so results arriving during shutdown are dropped before
            // the child windows close.
            cancellation.Cancel();
            coachCancellation.Cancel();
            composeCancellation.Cancel();
            floating.Close();
            if (piWindow != null && !piWindow.IsDisposed) piWindow.Shutdown();
            if (knowledgeWindow != null && !knowledgeWindow.IsDisposed) knowledgeWindow.Shutdown();
            knowledgeCancellation.Cancel();
            SystemEvents.SessionSwitch -= SessionChanged;
        }

        /// <summary>
        /// Reacts only to lock and unlock; other session-switch reasons are ignored.
        /// </summary>
        private void SessionChanged(object sender, SessionSwitchEventArgs args)
        {
            if (IsDisposed) return;
            if (args.Reason != SessionSwitchReason.SessionLock && args.Reason != SessionSwitchReason.SessionUnlock) return;
            // The event is handled on the UI thread through BeginInvoke, since it touches controls
            // and the toggles.
            BeginInvoke((Action)(() => {
                locked = args.Reason == SessionSwitchReason.SessionLock;
                // While locked, State also sees the window as inactive and renews every work
                // lifetime; the floating button is hidden until unlock.
                if (locked) Renew();
                State();
                floating.Visible = !locked;
            }));
        }

        /// <summary>
        /// Brings the hidden or minimized main window back to the front.
        /// </summary>
        public void RestoreChat()
        {
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
        }

        private void OpenVoice()
        {
            if (locked) return;
            if (inlineVoice != null) inlineVoice.StopSpeech();
            if (voiceWindow == null || voiceWindow.IsDisposed) {
                voiceWindow = new VoiceWindow(translator, assets,
                    Path.Combine(profile, "voice-browser"), null);
                voiceWindow.Show(this);
                return;
            }
            voiceWindow.RestoreVoice();
        }

        /// <summary>
        /// Callback handed to KnowledgeWindow; refuses to run unless a visible, unlocked window
        /// shows WhatsApp Web itself, not a demo page.
        /// </summary>
        private async Task<string> KnowledgeInput(string type, string payload)
        {
            if (locked || !Visible || WindowState == FormWindowState.Minimized || view.CoreWebView2 == null
                || view.Source == null || view.Source.Host != "web.whatsapp.com")
                throw new InvalidOperationException("请先打开当前电脑版的客户聊天。");
            if (type == "knowledge-target")
                return await view.CoreWebView2.ExecuteScriptAsync("window.__BLY_COMPOSE__?.knowledgeTarget()||null");
            if (type == "knowledge-preview")
                return await view.CoreWebView2.ExecuteScriptAsync("window.__BLY_COMPOSE__?.previewKnowledge(" + payload + ")||{error:'请刷新当前聊天后重试。'}");
            return await KnowledgeInputScript.Fill(view.CoreWebView2, payload);
        }

        /// <summary>
        /// Waits for the knowledge and PI windows to confirm their local edits are saved before a
        /// logout proceeds, and returns false to keep the session open when they do not. Each wait
        /// races the task against a timeout; if the timer wins, the edit is treated as unsaved and
        /// the task itself keeps running. Example: knowledge confirms in 1 s, the PI flush takes 12
        /// s, so the 10 s timer wins, the PI exit is cancelled, the PI window is restored and false
        /// is returned.
        /// </summary>
        private async Task<bool> PreparePublicExit()
        {
            // A completed preparation is remembered, so later calls return true at once.
            if (publicExitPrepared) return true;
            // A second caller during a running preparation gets false rather than starting another
            // set of waits.
            if (publicExitBusy) return false;
            publicExitBusy = true;
            try {
                try {
                    if (knowledgeWindow != null && !knowledgeWindow.IsDisposed) {
                        var knowledgeReady = knowledgeWindow.CanAccountExit();
                        if (await Task.WhenAny(knowledgeReady, Task.Delay(5000)) != knowledgeReady || !await knowledgeReady) {
                            knowledgeWindow.Restore();
                            MessageBox.Show(knowledgeWindow, "百问百答还有未保存内容或进行中的操作，请先保存或取消，再退出账号。", "先处理当前编辑");
                            return false;
                        }
                    }
                    if (piWindow != null && !piWindow.IsDisposed) {
                        var piFlushed = piWindow.FlushForAccountExit();
                        if (await Task.WhenAny(piFlushed, Task.Delay(10000)) != piFlushed || !await piFlushed) {
                            await piWindow.CancelAccountExit();
                            piWindow.RestorePi();
                            MessageBox.Show(this, "PI内容尚未完成保存，或还有同步核对窗口。请先完成当前操作，再退出账号。", "先处理PI编辑");
                            return false;
                        }
                    }
                    // Knowledge is checked again after the PI flush because edits may have been
                    // made during that wait; the PI exit is then cancelled so the PI window is not
                    // left waiting for a logout that stopped.
                    if (knowledgeWindow != null && !knowledgeWindow.IsDisposed) {
                        var knowledgeStill = knowledgeWindow.CanAccountExit();
                        if (await Task.WhenAny(knowledgeStill, Task.Delay(5000)) != knowledgeStill || !await knowledgeStill) {
                            if (piWindow != null && !piWindow.IsDisposed) await piWindow.CancelAccountExit();
                            knowledgeWindow.Restore();
                            MessageBox.Show(knowledgeWindow, "百问百答刚有新的编辑，请先保存或取消，再退出账号。", "本机编辑仍保留");
                            return false;
                        }
                    }
                    publicExitPrepared = true;
                    return true;
                } catch {
                    MessageBox.Show(this, "当前编辑尚未确认保存，退出已停止；请保留窗口并重试。", "账号退出未完成");
                }
            } finally {
                publicExitBusy = false;
                // If the session ended while this ran, CloseEndedPublic was skipped because of
                // publicExitBusy, so it is queued here once the flag is clear.
                if (publicSessionEnded && !IsDisposed) BeginInvoke((Action)CloseEndedPublic);
            }
            if (piWindow != null && !piWindow.IsDisposed) await piWindow.CancelAccountExit();
            return false;
        }

        /// <summary>
        /// Closes the window after the account session ended, but only once local edits are saved:
        /// the PI flush gets 25 s, then knowledge gets 5 s. If either is unfinished the window
        /// stays open with a message; the PI window's LocalCloseRequested event runs this method
        /// again later. When PreparePublicExit already succeeded, the checks are skipped and the
        /// window closes directly.
        /// </summary>
        private async void CloseEndedPublic()
        {
            // Returns early while another ended-close or an exit preparation is running;
            // PreparePublicExit's finally block calls this again when it finishes.
            if (endedExitBusy || publicExitBusy || IsDisposed) return;
            endedExitBusy = true;
            try {
                try {
                    if (!publicExitPrepared) {
                        if (piWindow != null && !piWindow.IsDisposed) {
                            var piFlushed = piWindow.FlushAfterSessionEnded();
                            if (await Task.WhenAny(piFlushed, Task.Delay(25000)) != piFlushed || !await piFlushed) {
                                piWindow.RestorePi();
                                MessageBox.Show(this, "登录已失效，云端请求已停止。请在PI页面完成本机保存，再点“保存本机PI并关闭旧账号”。", "先保存旧账号PI");
                                return;
                            }
                        }
                        if (knowledgeWindow != null && !knowledgeWindow.IsDisposed) {
                            var knowledgeReady = knowledgeWindow.CanAccountExit();
                            if (await Task.WhenAny(knowledgeReady, Task.Delay(5000)) != knowledgeReady || !await knowledgeReady) {
                                knowledgeWindow.Restore();
                                MessageBox.Show(knowledgeWindow, "登录已失效。请先保存或取消这份本机百问百答编辑，再从主窗口退出；资料仍留在原账号目录。", "先保存旧账号本机资料");
                                return;
                            }
                        }
                    }
                    // Close only really closes once allowClose is set; otherwise OnClosing would
                    // just hide the window.
                    allowClose = true;
                    Close();
                } catch {
                    MessageBox.Show(this, "旧账号本机内容尚未确认保存，窗口保留。请先完成当前编辑再退出；不会切到新账号补发请求。", "本机保存未完成");
                }
            } finally {
                endedExitBusy = false;
            }
        }

        /// <summary>
        /// Creates the account workspace once both stores exist; its callback pushes fresh data to
        /// the page and the open PI and knowledge windows whenever sync changes the stores.
        /// </summary>
        private void EnsurePublicSync()
        {
            if (accountWindow != null && !accountWindow.IsDisposed || piStore == null || knowledgeStore == null) return;
            accountWindow = new AccountWorkspace(assets, profile, piStore, knowledgeStore, delegate {
                PostAssistData();
                if (piWindow != null && !piWindow.IsDisposed) piWindow.RefreshData();
                if (knowledgeWindow != null && !knowledgeWindow.IsDisposed) knowledgeWindow.DataChanged();
            });
            // Logout from the account window first runs the local-save checks, and a false result
            // stops it.
            accountWindow.BeforeLogout = PreparePublicExit;
            accountWindow.StartSync();
        }

        private void OpenAccount()
        {
            if (locked || piStore == null || knowledgeStore == null) return;
            EnsurePublicSync();
            if (accountWindow != null) accountWindow.Restore();
        }

        /// <summary>
        /// The knowledge window gets PostAssistData and KnowledgeInput as callbacks, so its edits
        /// refresh the chat page and its fill actions run against the current chat.
        /// </summary>
        private void OpenKnowledge()
        {
            if (locked) return;
            if (knowledgeStore == null) {
                MessageBox.Show(this, knowledgeError, "品类百问百答");
                return;
            }
            if (knowledgeWindow == null || knowledgeWindow.IsDisposed) {
                knowledgeWindow = new KnowledgeWindow(assets, Path.Combine(profile, "knowledge-browser"), knowledgeStore, translator, PostAssistData, KnowledgeInput);
                knowledgeWindow.Show(this);
                return;
            }
            knowledgeWindow.Restore();
        }

        private void CancelKnowledge()
        {
            knowledgeCancellation.Cancel();
            knowledgeCancellation.Dispose();
            knowledgeCancellation = new CancellationTokenSource();
        }

        /// <summary>
        /// Checks that the id still names the chat the user is looking at: it must be stored in
        /// PiStore, equal the selected archive chat in archive view, or equal the identity reported
        /// by the capture script on the live page. The script compares against the serialized id
        /// and ExecuteScriptAsync returns the JSON text "true" only on a match.
        /// </summary>
        private async Task<bool> KnowledgeMatches(string id)
        {
            if (piStore == null || !piStore.ContainsChat(id)) return false;
            if (viewingArchive) return assistSelected == id;
            if (view.CoreWebView2 == null) return false;
            return await view.CoreWebView2.ExecuteScriptAsync("window.__BLY_PI_CAPTURE__?.identity()?.id===" + Program.Json.Serialize(id)) == "true";
        }

        /// <summary>
        /// Handles knowledge messages: cancel and open need no checks, assignment and reply need
        /// assist mode, both stores and a chat that still matches the page. A reply captures the
        /// knowledge revision and the serialized chat before calling the backend and rejects the
        /// result if either changed meanwhile. Every failure posts a result with an error so the
        /// page can stop waiting.
        /// </summary>
        private async Task HandleKnowledge(Dictionary<string, object> value)
        {
            if (!standardMode || locked || !Visible || WindowState == FormWindowState.Minimized) return;
            var type = Program.Str(value, "type");
            var request = Program.Str(value, "request");
            var id = Program.Str(value, "id");
            // Cancel is handled before the other checks so it always stops a running reply.
            if (type == "knowledge-cancel") { CancelKnowledge(); return; }
            try {
                if (type == "knowledge-open") { OpenKnowledge(); return; }
                if (!coach.Checked || knowledgeStore == null || piStore == null)
                    throw new InvalidOperationException("请打开辅助模式并读取当前客户。");
                if (!await KnowledgeMatches(id))
                    throw new InvalidOperationException("客户已切换，请在当前客户下重试。");
                var category = Program.Str(value, "category");
                if (type == "knowledge-assign") {
                    // Assigning a category cancels any reply generated for the old category before
                    // updating the store and the open windows.
                    CancelKnowledge();
                    knowledgeStore.Assign(id, category);
                    if (knowledgeWindow != null && !knowledgeWindow.IsDisposed) knowledgeWindow.AssignmentsChanged();
                    PostAssistData();
                    Post(new { type = "knowledge-assigned", id = id, request = request });
                    return;
                }
                if (type != "knowledge-reply") return;
                if (demo) throw new InvalidOperationException("当前是界面演示。请在真实聊天中选择品类后调用公司AI。");
                var assignments = (Dictionary<string, object>)knowledgeStore.Snapshot()["assignments"];
                // The category in the request must equal the stored assignment; a missing
                // assignment counts as an empty category, so a reply needs a matching prior
                // assignment.
                if ((assignments.ContainsKey(id) ? Convert.ToString(assignments[id]) : "") != category)
                    throw new InvalidOperationException("客户品类已变化，请重新选择后生成。");
                var snapshot = piStore.Snapshot() as Dictionary<string, object>;
                var chat = (Dictionary<string, object>)((Dictionary<string, object>)snapshot["chats"])[id];
                // This serialized copy is compared after the backend call to detect chat changes
                // during the request.
                var chatJson = Program.Json.Serialize(chat);
                var revision = knowledgeStore.Revision;
                var body = knowledgeStore.Reply(category, chat, Program.Str(value, "instruction"), true);
                // Cancelling before taking the token makes any earlier reply still running stale,
                // so only the newest reply can post a result.
                CancelKnowledge();
                var token = knowledgeCancellation.Token;
                var result = await translator.Request("/knowledge/reply", body, token);
                // A cancelled or no-longer-matching reply returns without posting anything, since
                // the page has moved on.
                if (token.IsCancellationRequested || !coach.Checked || locked || !Visible || !await KnowledgeMatches(id)) return;
                var chats = (Dictionary<string, object>)((Dictionary<string, object>)piStore.Snapshot())["chats"];
                // Example: a message captured for this chat during the request changes its
                // serialized form, so the reply is rejected and the user must generate again.
                if (knowledgeStore.Revision != revision || !chats.ContainsKey(id) || Program.Json.Serialize(chats[id]) != chatJson)
                    throw new InvalidOperationException("生成期间聊天或知识有更新，请重新生成，避免使用旧回复。");
                if (!result.ContainsKey("customer_profile"))
                    throw new InvalidOperationException("公司服务尚未升级21项客户分析，请先更新服务器；原资料保持。");
                var categoryData = knowledgeStore.Category(category);
                // Turns the returned reference ids into readable titles from the category's
                // questions, in question order. Example: references ["q2"] with questions q1 and
                // q2 gives a single entry "q2 · " followed by q2's question text; unknown ids are
                // dropped.
                result["reference_titles"] = KnowledgeStore.Rows(categoryData == null ? new object[0] : categoryData["questions"])
                    .Where(q => ((IEnumerable)result["references"]).Cast<object>().Any(r => Convert.ToString(r) == Program.Str(q, "id")))
                    .Select(q => Program.Str(q, "id") + " · " + Program.Str(q, "question"))
                    .ToArray();
                Post(new { type = "knowledge-reply-result", request = request, id = id, revision = revision, result = result });
            } catch (OperationCanceledException) {
                Post(new { type = "knowledge-reply-result", request = request, id = id, error = "客户或页面已变化，本次回复停止。" });
            } catch (Exception error) {
                // Only InvalidOperationException messages reach the page; other exceptions are
                // replaced by a generic message.
                Post(new { type = type == "knowledge-assign" ? "knowledge-assigned" : "knowledge-reply-result", request = request, id = id,
                    error = error is InvalidOperationException ? error.Message : "知识辅助未完成，原聊天和草稿保持。" });
            }
        }

        /// <summary>
        /// Acts as a toggle: an open dock collapses, otherwise the PI window is created once,
        /// reused afterwards, told the current selection and docked.
        /// </summary>
        private void OpenPi()
        {
            if (locked) return;
            if (piDock.IsOpen) { piDock.Collapse(); return; }
            if (piStore == null) {
                MessageBox.Show(this, piError, "PI工作台");
                return;
            }
            if (piWindow == null || piWindow.IsDisposed) {
                // The PI window's reset callback resends state and tells the page to reset its
                // capture.
                piWindow = new PiWindow(assets, Path.Combine(profile, "pi-browser"), piStore, delegate {
                    State();
                    Post(new { type = "pi-reset" });
                }, null);
                piWindow.DataChanged += PostAssistData;
                // The PI window can ask to close the old account's window after its local save,
                // which reruns CloseEndedPublic on the UI thread.
                piWindow.LocalCloseRequested += delegate {
                    if (!IsDisposed && IsHandleCreated) BeginInvoke((Action)CloseEndedPublic);
                };
            }
            piWindow.SetSelectedChat(assistSelected);
            piDock.Open(piWindow);
        }

        /// <summary>
        /// Pushes the capture index and the knowledge index to the page, and the full PI snapshot
        /// only in assist mode; nothing is sent while the window is inactive or outside standard
        /// mode.
        /// </summary>
        private void PostAssistData()
        {
            if (standardMode && Visible && !locked && WindowState != FormWindowState.Minimized && piStore != null) {
                Post(new { type = "pi-capture-index", chats = piStore.CaptureIndex() });
                if (knowledgeStore != null) Post(new { type = "knowledge-index", data = knowledgeStore.Index() });
                if (coach.Checked) Post(new { type = "assist-data", data = piStore.Snapshot() });
            }
        }

        /// <summary>
        /// Ended or unauthenticated sessions go through the ended-close path with its own save
        /// checks; a live session must pass PreparePublicExit before the window closes.
        /// </summary>
        public async void Quit()
        {
            if (publicSessionEnded || Program.Public == null || !Program.Public.IsAuthenticated) {
                publicSessionEnded = true;
                CloseEndedPublic();
                return;
            }
            if (!await PreparePublicExit()) return;
            allowClose = true;
            Close();
        }

        /// <summary>
        /// Accepts only absolute https URLs whose host is exactly WhatsApp Web or the local demo
        /// host; subdomains and other schemes fail. Used for navigation, incoming messages and
        /// every outgoing Post.
        /// </summary>
        private bool Trusted(string source)
        {
            Uri parsed;
            return Uri.TryCreate(source, UriKind.Absolute, out parsed) && parsed.Scheme == "https"
                && (parsed.Host == "web.whatsapp.com" || parsed.Host == "desktop-test.local");
        }

        /// <summary>
        /// Recomputes activity, sends the full state to the page and pushes assist data. An
        /// inactive window (hidden, minimized or locked) also cancels knowledge, translation,
        /// coach, compose and navigation work, so nothing runs while the user cannot see it.
        /// </summary>
        private void State()
        {
            if (!ready) return;
            bool active = Visible && !locked && WindowState != FormWindowState.Minimized;
            floating.ShowInTaskbar = !Visible;
            // Translation and live compose are reported off while an archived chat is shown;
            // composeWaitMs is handed to the page script as a wait time.
            Post(new {
                type = "state",
                enabled = enabled.Checked && !viewingArchive,
                active = active,
                originalsOnly = original.Checked,
                coachEnabled = false,
                assistEnabled = false,
                piOpen = piDock.IsOpen,
                demo = demo,
                composeLive = !viewingArchive,
                piEnabled = piStore != null && piStore.Enabled,
                composeWaitMs = 40000
            });
            PostAssistData();
            // Inline voice is suspended when inactive, in archive view or on a demo page.
            if (!active || viewingArchive || demo) {
                if (inlineVoice != null) inlineVoice.Suspend();
            }
            if (!active) {
                CancelKnowledge();
                Renew();
                RenewCoach();
                RenewCompose();
                RenewAssistNavigation();
            }
        }

        /// <summary>
        /// The source is rechecked on every call, so after navigating elsewhere nothing is posted
        /// to the new page.
        /// </summary>
        private void Post(object value)
        {
            if (ready && !IsDisposed && Trusted(view.Source == null ? "" : view.Source.ToString()))
                view.CoreWebView2.PostWebMessageAsJson(Program.Json.Serialize(value));
        }

        /// <summary>
        /// Creates a WebView2 environment with its browser data in the profile folder, locks down
        /// the settings and maps the assets folder to the demo host. It registers the scripts, then
        /// the event handlers, then sets ready and performs the first navigation. Any failure on
        /// the way leaves ready false and shows the runtime hint.
        /// </summary>
        private async Task Init()
        {
            try {
                var environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(profile, "browser"), null);
                await view.EnsureCoreWebView2Async(environment);
                view.CoreWebView2.Settings.AreDevToolsEnabled = false;
                view.CoreWebView2.Settings.IsStatusBarEnabled = true;
                view.CoreWebView2.Settings.AreHostObjectsAllowed = false;
                // DenyCors lets pages on the demo host load the mapped files while other origins
                // cannot fetch them cross-origin.
                view.CoreWebView2.SetVirtualHostNameToFolderMapping("desktop-test.local", assets, CoreWebView2HostResourceAccessKind.DenyCors);
                // Scripts registered this way run in every later document, including reloads,
                // before the page's own scripts; inline.js is added in both modes.
                await view.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(File.ReadAllText(Path.Combine(assets, "inline.js")));
                if (standardMode)
                    await view.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(File.ReadAllText(Path.Combine(assets, "compose.js")));
                if (!standardMode) {
                    await view.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(File.ReadAllText(Path.Combine(assets, "recovery-board.js")));
                    await view.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(File.ReadAllText(Path.Combine(assets, "recovery.js")));
                    await view.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(File.ReadAllText(Path.Combine(assets, "four-compose.js")));
                }
                if (standardMode) {
                    foreach (var script in new[] { "pi-rules.js", "pi-capture.js", "assist-rules.js", "customer-overview-model.js", "customer-context.js", "voice-source.js", "inline-voice.js" }) {
                        if (new[] { "voice-source.js", "inline-voice.js" }.Contains(script)) continue;
                        await view.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(File.ReadAllText(Path.Combine(assets, script)));
                    }
                }
                view.CoreWebView2.WebMessageReceived += Message;
                view.CoreWebView2.NavigationStarting += OnNavigationStarting;
                view.CoreWebView2.NewWindowRequested += OnNewWindowRequested;
                view.CoreWebView2.ProcessFailed += OnProcessFailed;
                // Set only after the handlers are attached, so messages from the first page are
                // not dropped by Post or State.
                ready = true;
                Navigate(startDemo, recoveryDemo);
            } catch {
                status.Text = "电脑窗口未启动：请确认已安装 Microsoft Edge WebView2 Runtime。";
                MessageBox.Show(this, status.Text, "启动提示");
            }
        }

        /// <summary>
        /// Resets every work lifetime and both toggles before loading the page, so nothing from the
        /// previous page or mode can post into the new one; demo pages load from the local host.
        /// </summary>
        private void Navigate(bool toDemo, bool recovery = false)
        {
            if (!ready) return;
            RenewAssistNavigation();
            if (inlineVoice != null) inlineVoice.Suspend();
            Renew();
            RenewCoach();
            RenewCompose();
            enabled.Checked = false;
            coach.Checked = false;
            viewingArchive = false;
            // Demo mode skips the consent dialog and is sent to the backend with each request as
            // the demo flag.
            demo = toDemo;
            recoveryDemo = recovery;
            view.CoreWebView2.Navigate(toDemo
                ? (recovery ? "https://desktop-test.local/four-demo.html" : "https://desktop-test.local/demo.html")
                : "https://web.whatsapp.com/");
            status.Text = toDemo ? "本地演示 · 预置案例，不调用模型"
                : standardMode ? "上方“中文输入”框写中文，点“翻译到下方输入框”；下方显示外语，核对后手动发送。"
                : "原文翻译与老板辅助可分别开启。老板辅助只分析已读取文字，建议需核对后人工发送。";
        }

        /// <summary>
        /// Single entry point for page messages: the source must be trusted, then the type chooses
        /// a branch. Order matters: "inline-voice-ready" is checked before the inline-voice prefix,
        /// and the knowledge prefix before the assist prefix. Any exception not handled inside a
        /// branch ends in the final catch, which only updates the status line.
        /// </summary>
        private async void Message(object sender, CoreWebView2WebMessageReceivedEventArgs args)
        {
            if (!Trusted(args.Source)) return;
            try {
                // Messages over 5,202,000 characters are dropped unparsed; after parsing, anything
                // over 64,000 characters is kept only if it is an inline-voice translation.
                if (args.WebMessageAsJson.Length > 5202000) return;
                var value = Program.Json.Deserialize<Dictionary<string, object>>(args.WebMessageAsJson);
                var type = Program.Str(value, "type");
                if (args.WebMessageAsJson.Length > 64000 && type != "inline-voice-translate") return;
                if (type == "inline-voice-ready") { State(); return; }
                if (type.StartsWith("inline-voice-")) {
                    if (inlineVoice != null) await inlineVoice.Handle(value);
                    return;
                }
                if (type == "ready") {
                    // The plain demo turns translation on by itself once the page reports ready;
                    // the recovery demo does not.
                    if (demo && !recoveryDemo) enabled.Checked = true;
                    State();
                    return;
                }
                if (type == "assist-ready") { State(); return; }
                if (type.StartsWith("knowledge-")) { await HandleKnowledge(value); return; }
                if (type.StartsWith("assist-")) {
                    // Outside active assist mode, assist messages are ignored, except overview
                    // saves, which get an error reply so the editor does not wait forever.
                    if (!standardMode || locked || !Visible || WindowState == FormWindowState.Minimized || !coach.Checked) {
                        if (type == "assist-overview-save")
                            Post(new { type = "assist-overview-saved", request = Program.Str(value, "request"), id = Program.Str(value, "id"),
                                error = "请回到已打开的客户辅助模式后重新编辑；原资料保留。" });
                        return;
                    }
                    if (type == "assist-refresh") { PostAssistData(); return; }
                    if (type == "assist-close") { coach.Checked = false; return; }
                    if (type == "assist-copy") {
                        var request = Program.Str(value, "request");
                        var id = Program.Str(value, "id");
                        var text = Program.Str(value, "text");
                        // Request ids must look like "copy-" plus 1 to 12 digits, so "copy-17"
                        // passes and "copy-" fails; text must be 1 to 6000 characters and the chat
                        // must be stored.
                        if (!Regex.IsMatch(request, "^copy-[0-9]{1,12}$") || text.Length < 1 || text.Length > 6000
                            || piStore == null || !piStore.ContainsChat(id)) return;
                        try {
                            Clipboard.SetText(text);
                            Post(new { type = "assist-copy-result", request = request });
                        } catch {
                            Post(new { type = "assist-copy-result", request = request, error = "剪贴板暂不可用，请选中文字手动复制。" });
                        }
                        return;
                    }
                    // Opens the matching chat while an archived chat is selected: the page script
                    // picks the target and reports its coordinates, then after a 60 ms pause must
                    // still approve the same request and point. Only then are a left-button press
                    // and release sent through the DevTools input protocol at those coordinates.
                    // Cancellation or a refused check at any step posts an error result.
                    if (type == "assist-open") {
                        var request = Program.Str(value, "request");
                        var id = Program.Str(value, "id");
                        if (!viewingArchive || !Regex.IsMatch(request, "^nav-[0-9]{1,12}$") || piStore == null
                            || !piStore.ContainsChat(id) || assistSelected != id) return;
                        var requestJson = Program.Json.Serialize(request);
                        var token = assistNavigationCancellation.Token;
                        try {
                            // Focus moves to the web view first so the synthesized input lands in
                            // the page.
                            view.Focus();
                            var target = Program.Json.Deserialize<Dictionary<string, object>>(
                                await view.CoreWebView2.ExecuteScriptAsync("window.__BLY_ASSIST__?.prepareOpen(" + requestJson + ")||null"));
                            if (target == null || token.IsCancellationRequested) throw new OperationCanceledException();
                            var x = Convert.ToDouble(target["x"]);
                            var y = Convert.ToDouble(target["y"]);
                            await Task.Delay(60, token);
                            var point = Program.Json.Serialize(x) + "," + Program.Json.Serialize(y);
                            if (await view.CoreWebView2.ExecuteScriptAsync("window.__BLY_ASSIST__?.allowOpen(" + requestJson + "," + point + ")===true") != "true"
                                || token.IsCancellationRequested) throw new OperationCanceledException();
                            await view.CoreWebView2.CallDevToolsProtocolMethodAsync("Input.dispatchMouseEvent",
                                Program.Json.Serialize(new { type = "mousePressed", x = x, y = y, button = "left", clickCount = 1 }));
                            await view.CoreWebView2.CallDevToolsProtocolMethodAsync("Input.dispatchMouseEvent",
                                Program.Json.Serialize(new { type = "mouseReleased", x = x, y = y, button = "left", clickCount = 1 }));
                            if (!token.IsCancellationRequested) Post(new { type = "assist-open-result", request = request });
                        } catch {
                            Post(new { type = "assist-open-result", request = request, error = "未能打开匹配的聊天，请在下方列表核对选择。" });
                        }
                        return;
                    }
                    // Same two-step pattern for the WhatsApp search box: prepare, wait 80 ms,
                    // confirm, then insert the text with the DevTools insertText call; text is
                    // limited to 1 to 160 characters.
                    if (type == "assist-search") {
                        var request = Program.Str(value, "request");
                        var id = Program.Str(value, "id");
                        var text = Program.Str(value, "text");
                        if (!viewingArchive || !Regex.IsMatch(request, "^nav-[0-9]{1,12}$") || text.Length < 1 || text.Length > 160
                            || piStore == null || !piStore.ContainsChat(id) || assistSelected != id) return;
                        var requestJson = Program.Json.Serialize(request);
                        var textJson = Program.Json.Serialize(text);
                        var token = assistNavigationCancellation.Token;
                        try {
                            view.Focus();
                            if (await view.CoreWebView2.ExecuteScriptAsync("window.__BLY_ASSIST__?.prepareSearch(" + requestJson + "," + textJson + ")===true") != "true"
                                || token.IsCancellationRequested) throw new OperationCanceledException();
                            await Task.Delay(80, token);
                            if (await view.CoreWebView2.ExecuteScriptAsync("window.__BLY_ASSIST__?.allowSearch(" + requestJson + "," + textJson + ")===true") != "true"
                                || token.IsCancellationRequested) throw new OperationCanceledException();
                            await view.CoreWebView2.CallDevToolsProtocolMethodAsync("Input.insertText", Program.Json.Serialize(new { text = text }));
                            if (!token.IsCancellationRequested) Post(new { type = "assist-search-result", request = request });
                        } catch {
                            Post(new { type = "assist-search-result", request = request, error = "请在 WhatsApp 搜索框手动输入客户名，再点选正确结果。" });
                        }
                        return;
                    }
                    // Switches the assist panel between the live chat ("live" must be the boolean
                    // true) and a stored chat, which must exist. The switch cancels translation,
                    // compose, knowledge and navigation work and tells the PI window the new
                    // selection.
                    if (type == "assist-select") {
                        CancelKnowledge();
                        var live = value.ContainsKey("live") && value["live"] is bool && (bool)value["live"];
                        var id = Program.Str(value, "id");
                        if (!live && (piStore == null || !piStore.ContainsChat(id))) return;
                        viewingArchive = !live;
                        assistSelected = live ? "" : id;
                        Renew();
                        RenewCompose();
                        RenewAssistNavigation();
                        if (piWindow != null && !piWindow.IsDisposed) piWindow.SetSelectedChat(assistSelected);
                        State();
                        return;
                    }
                    // Captures the store, navigation token, session epoch and user before the
                    // awaited chat check, then compares them all afterwards; any change (account
                    // switch, logout, new selection) stops the save, so an overview is never
                    // written to another account's store.
                    if (type == "assist-overview-save") {
                        var id = Program.Str(value, "id");
                        var request = Program.Str(value, "request");
                        try {
                            if (request.Length == 0 || request.Length > 100 || piStore == null || locked || !Visible || !coach.Checked)
                                throw new InvalidOperationException("请在已打开的客户辅助模式中重新编辑。");
                            var store = piStore;
                            var token = assistNavigationCancellation.Token;
                            var session = Program.Public;
                            var epoch = session == null ? -1 : session.Epoch;
                            var userId = session == null ? "" : session.UserId;
                            if (session == null || !session.IsAuthenticated || publicSessionEnded
                                || !string.Equals(session.Profile, profile, StringComparison.OrdinalIgnoreCase))
                                throw new InvalidOperationException("登录已变化，请重新登录原账号后编辑。");
                            if (!await KnowledgeMatches(id) || token.IsCancellationRequested || !ReferenceEquals(store, piStore)
                                || locked || !Visible || !coach.Checked)
                                throw new InvalidOperationException("客户已切换，请在当前客户下重新打开资料编辑。");
                            if (!ReferenceEquals(session, Program.Public) || !session.IsAuthenticated || session.Epoch != epoch
                                || session.UserId != userId || publicSessionEnded
                                || !string.Equals(session.Profile, profile, StringComparison.OrdinalIgnoreCase))
                                throw new InvalidOperationException("登录已变化，未保存旧窗口资料。");
                            // The revision taken from the message is passed to the store together
                            // with the overview.
                            var revision = PiStore.OverviewRevision(value);
                            object item;
                            var overview = value.TryGetValue("item", out item) ? item as Dictionary<string, object> : null;
                            CancelKnowledge();
                            store.SaveCustomerOverview(id, overview, revision);
                            PostAssistData();
                            Post(new { type = "assist-overview-saved", request = request, id = id });
                        } catch (Exception error) {
                            Post(new { type = "assist-overview-saved", request = request, id = id,
                                error = error is InvalidOperationException ? error.Message : "保存未完成，原资料保留。" });
                        }
                        return;
                    }
                    // Customer and country facts need the same chat check: live view asks the page
                    // for the current identity, archive view compares with the selected id.
                    if (type == "assist-customer-save" || type == "assist-country-save") {
                        var id = Program.Str(value, "id");
                        try {
                            if (piStore == null || (!viewingArchive && !await KnowledgeMatches(id)) || (viewingArchive && assistSelected != id))
                                throw new InvalidOperationException("客户已切换，请在当前客户下重新打开资料编辑。");
                            // A missing revision key throws a non-InvalidOperation exception, so
                            // the page gets the generic "not saved" message.
                            var revision = Convert.ToInt32(value["revision"]);
                            var item = value["item"] as Dictionary<string, object>;
                            if (item == null) throw new InvalidOperationException("资料格式不正确。");
                            CancelKnowledge();
                            if (type == "assist-customer-save") piStore.SaveCustomerFact(id, item, revision);
                            else piStore.SaveCountryFact(item, revision);
                            PostAssistData();
                            Post(new { type = "assist-context-saved", request = Program.Str(value, "request"), id = id });
                        } catch (Exception error) {
                            Post(new { type = "assist-context-saved", request = Program.Str(value, "request"), id = id,
                                error = error is InvalidOperationException ? error.Message : "保存未完成，原资料保留。" });
                        }
                        return;
                    }
                    if (type == "assist-settings") {
                        try {
                            if (piStore == null) throw new InvalidOperationException(piError);
                            // A missing "stage" key passes null, which is different from an empty
                            // stage string.
                            piStore.SetAssistant(Program.Str(value, "id"), Program.Str(value, "industry"), Program.Str(value, "phase"),
                                value.ContainsKey("stage") ? Program.Str(value, "stage") : null);
                            PostAssistData();
                            Post(new { type = "assist-saved" });
                        } catch (Exception error) {
                            Post(new { type = "assist-saved", error = error is InvalidOperationException ? error.Message : "保存未完成，原客户资料保留。" });
                        }
                    }
                    return;
                }
                if (type == "pi-capture-ready") { State(); return; }
                // Captured chat text is stored only from a live, visible, real WhatsApp chat in
                // standard mode with capture enabled; ids longer than 20 characters are ignored.
                if (type == "pi-capture") {
                    var id = Program.Str(value, "id");
                    if (id.Length > 20 || locked || !Visible || WindowState == FormWindowState.Minimized || viewingArchive || demo
                        || !standardMode || piStore == null || !piStore.Enabled) return;
                    try {
                        var chat = value.ContainsKey("chat") ? value["chat"] as Dictionary<string, object> : null;
                        if (chat == null || !value.ContainsKey("messages")) return;
                        piStore.Update(chat, value["messages"]);
                        if (piWindow != null && !piWindow.IsDisposed) piWindow.RefreshData();
                        PostAssistData();
                        Post(new { type = "pi-capture-result", id = id });
                    } catch (Exception error) {
                        // Failures are shown both in the status line and in the result sent to the
                        // page.
                        var message = error is InvalidOperationException ? error.Message : "PI聊天资料保存未完成，请打开PI工作台检查。";
                        status.Text = message;
                        Post(new { type = "pi-capture-result", id = id, error = message });
                    }
                    return;
                }
                // A new generation cancels running translate and incoming requests; draft requests
                // use no token and are not affected.
                if (type == "four-scope") {
                    fourGeneration = Convert.ToInt32(value["generation"]);
                    fourCancellation.Cancel();
                    fourCancellation.Dispose();
                    fourCancellation = new CancellationTokenSource();
                    return;
                }
                // Recovery work exists only outside standard mode, with assist on and the window
                // active; op picks one of three backend paths and any other op is ignored.
                if (type == "four-request") {
                    if (standardMode || locked || !Visible || WindowState == FormWindowState.Minimized || !coach.Checked) return;
                    var requestGeneration = Convert.ToInt32(value["generation"]);
                    var id = Program.Str(value, "id");
                    var op = Program.Str(value, "op");
                    if (requestGeneration != fourGeneration || id.Length > 100) return;
                    var path = op == "draft" ? "/four/draft" : op == "translate" ? "/four/translate" : op == "incoming" ? "/four/incoming" : "";
                    var data = value["data"] as Dictionary<string, object>;
                    if (path == "" || data == null) return;
                    data["demo"] = demo;
                    // Draft results are posted even after a scope change, carrying their original
                    // generation, while other ops stop silently once cancelled.
                    var token = op == "draft" ? CancellationToken.None : fourCancellation.Token;
                    try {
                        var result = await translator.Request(path, data, token);
                        if (!token.IsCancellationRequested)
                            Post(new { type = "four-result", id = id, generation = requestGeneration, result = result });
                    } catch (Exception error) {
                        if (!token.IsCancellationRequested)
                            Post(new { type = "four-result", id = id, generation = requestGeneration,
                                error = error is InvalidOperationException ? error.Message : "四栏操作未完成；中文与原文已保留，请手动重试。" });
                    }
                    return;
                }
                // A new compose scope also renews the compose lifetime, cancelling any draft
                // translation and fill in progress.
                if (type == "compose-scope") {
                    composeGeneration = Convert.ToInt32(value["generation"]);
                    RenewCompose();
                    return;
                }
                if (type == "compose-copy" || type == "compose-request" || type == "compose-fill") {
                    // All compose actions stop while an archived chat is shown or the window is
                    // inactive, and stale generations are ignored.
                    if (locked || !Visible || WindowState == FormWindowState.Minimized || viewingArchive) return;
                    var composeScope = Convert.ToInt32(value["generation"]);
                    if (composeScope != composeGeneration) return;
                    // Fills a translated reply into the WhatsApp input through the compose script
                    // without sending it. Fill ids must look like "fill-" plus 1 to 12 digits and
                    // text must be 1 to 6000 characters. A successful fill posts nothing back; on
                    // failure the script is told to show a manual-paste hint (only if still
                    // current) and then to cancel the fill.
                    if (type == "compose-fill") {
                        var id = Program.Str(value, "id");
                        var text = Program.Str(value, "text");
                        if (!Regex.IsMatch(id, "^fill-[0-9]{1,12}$") || text.Length < 1 || text.Length > 6000) return;
                        var idJson = Program.Json.Serialize(id);
                        var textJson = Program.Json.Serialize(text);
                        var token = composeCancellation.Token;
                        var failed = false;
                        try {
                            view.Focus();
                            if (token.IsCancellationRequested) throw new OperationCanceledException();
                            await view.CoreWebView2.ExecuteScriptAsync("window.__BLY_COMPOSE__?.commitFill(" + idJson + "," + textJson + ")");
                        } catch (OperationCanceledException) {
                        } catch {
                            failed = true;
                        }
                        if (failed && !token.IsCancellationRequested)
                            await view.CoreWebView2.ExecuteScriptAsync("window.__BLY_COMPOSE__?.completeFill(" + idJson + ",'下方填入未完成，请复制译文后手动粘贴。')");
                        if (failed)
                            await view.CoreWebView2.ExecuteScriptAsync("window.__BLY_COMPOSE__?.cancelFill(" + idJson + ")");
                        return;
                    }
                    if (type == "compose-copy") {
                        var text = Program.Str(value, "text");
                        if (text.Length < 1 || text.Length > 6000) return;
                        try {
                            Clipboard.SetText(text);
                            Post(new { type = "compose-copy-result", generation = composeScope });
                        } catch {
                            Post(new { type = "compose-copy-result", generation = composeScope, error = "剪贴板暂不可用，请选中译文手动复制。" });
                        }
                        return;
                    }
                    {
                        var id = Program.Str(value, "id");
                        if (id.Length < 1 || id.Length > 80 || composeBusy) return;
                        var data = value["data"] as Dictionary<string, object>;
                        if (data == null) return;
                        data["demo"] = demo;
                        composeBusy = true;
                        // The version taken here lets the finally block tell whether a renewal or
                        // newer request came after this one.
                        var version = ++composeVersion;
                        var token = composeCancellation.Token;
                        try {
                            var result = await translator.Request("/compose/translate", data, token);
                            // The result is posted only if the lifetime and compose generation are
                            // both unchanged.
                            if (!token.IsCancellationRequested && composeScope == composeGeneration)
                                Post(new { type = "compose-result", id = id, result = result });
                        } catch (OperationCanceledException) {
                            // A cancellation from another source than this token, such as a
                            // timeout inside the client, is reported as a timeout.
                            if (!token.IsCancellationRequested)
                                Post(new { type = "compose-result", id = id, error = "草稿翻译超时，请手动重试。" });
                        } catch (Exception error) {
                            if (!token.IsCancellationRequested)
                                Post(new { type = "compose-result", id = id,
                                    error = error is InvalidOperationException ? error.Message : "草稿翻译后台不可用，请重新打开电脑版。" });
                        } finally {
                            if (version == composeVersion) composeBusy = false;
                        }
                    }
                    return;
                }
                if (type == "coach-view") {
                    // The page switches between live and archived view itself; a missing "live"
                    // key throws and only updates the status line.
                    viewingArchive = !Convert.ToBoolean(value["live"]);
                    Renew();
                    State();
                    return;
                }
                if (type == "coach-scope") {
                    coachGeneration = Convert.ToInt32(value["generation"]);
                    RenewCoach();
                    return;
                }
                // Recovery analysis requests map op to one of four backend paths, and the
                // generation is checked both before the request and before posting its result.
                if (type == "coach-request") {
                    if (!coach.Checked || locked || !Visible || WindowState == FormWindowState.Minimized) return;
                    var id = Program.Str(value, "id");
                    var op = Program.Str(value, "op");
                    var requestGeneration = Convert.ToInt32(value["generation"]);
                    if (requestGeneration != coachGeneration || id.Length > 80) return;
                    var path = op == "analyze" ? "/recovery/analyze" : op == "list" ? "/recovery/list"
                        : op == "task" ? "/recovery/task" : op == "detail" ? "/recovery/detail" : "";
                    if (path == "") return;
                    var data = value["data"] as Dictionary<string, object>;
                    if (data == null) return;
                    data["demo"] = demo;
                    var token = coachCancellation.Token;
                    try {
                        var result = await translator.Request(path, data, token);
                        if (!token.IsCancellationRequested && requestGeneration == coachGeneration)
                            Post(new { type = "coach-result", id = id, generation = requestGeneration, result = result });
                    } catch (OperationCanceledException) {
                        if (!token.IsCancellationRequested)
                            Post(new { type = "coach-result", id = id, generation = requestGeneration, error = "分析超时，请手动更新。" });
                    } catch (Exception error) {
                        if (!token.IsCancellationRequested)
                            Post(new { type = "coach-result", id = id, generation = requestGeneration,
                                error = error is InvalidOperationException ? error.Message : "追回后台不可用，原提示保留。" });
                    }
                    return;
                }
                // A new translation scope cancels the running batch and clears busy through Renew.
                if (type == "scope") {
                    generation = Convert.ToInt32(value["generation"]);
                    Renew();
                    return;
                }
                // Only updates the status line with the page's count of visible messages.
                if (type == "visible") {
                    status.Text = demo ? "界面演示 · 当前可见消息 " + value["count"] + " 条 · 不发送真实消息"
                        : enabled.Checked ? "当前可见普通文字 " + value["count"] + " 条 · 翻译由本机后台处理"
                        : "翻译已暂停";
                    return;
                }
                // Translation needs the toggle on and an unlocked, visible window.
                if (type != "translate" || !enabled.Checked || locked || !Visible) return;
                var batchId = Program.Str(value, "id");
                var batchGeneration = Convert.ToInt32(value["generation"]);
                if (batchGeneration != generation) return;
                // A second batch while one runs gets an error result at once, so the page can
                // retry later.
                if (busy) {
                    Post(new { type = "result", id = batchId, error = "上一组正在处理，请稍后重试。" });
                    return;
                }
                var list = value["items"] as IEnumerable;
                if (list == null) throw new InvalidOperationException();
                var rows = list.Cast<object>().ToArray();
                // A batch must hold 1 to 4 items, and one invalid item drops the whole batch
                // silently. Example: 5 items, an item with role "sys", text over 2000 characters,
                // or context over 1600 characters all mean no request and no reply.
                if (rows.Length == 0 || rows.Length > 4) return;
                var items = new List<Dictionary<string, string>>();
                foreach (var row in rows) {
                    var item = (Dictionary<string, object>)row;
                    var text = Program.Str(item, "text");
                    var itemId = Program.Str(item, "id");
                    var role = Program.Str(item, "role");
                    if (text.Length == 0 || text.Length > 2000 || itemId.Length > 30 || role != "in" && role != "out" && role != "text") return;
                    var entry = new Dictionary<string, string> { { "id", itemId }, { "text", text }, { "role", role } };
                    if (item.ContainsKey("context")) {
                        var context = item["context"] as string;
                        if (context == null || context.Length > 1600) return;
                        entry["context"] = context;
                    }
                    items.Add(entry);
                }
                // busy is set only after validation, so a rejected batch never blocks the next
                // one.
                busy = true;
                var batchToken = cancellation.Token;
                try {
                    var translated = await translator.Translate(items, demo, batchToken);
                    if (!batchToken.IsCancellationRequested && batchGeneration == generation)
                        Post(new { type = "result", id = batchId, items = translated });
                } catch (OperationCanceledException) {
                    if (!batchToken.IsCancellationRequested)
                        Post(new { type = "result", id = batchId, error = "翻译超时，请重试。" });
                } catch (Exception error) {
                    if (!batchToken.IsCancellationRequested)
                        Post(new { type = "result", id = batchId,
                            error = error is InvalidOperationException ? error.Message : "本机翻译后台不可用，请重新用「启动电脑版」打开。" });
                } finally {
                    // A cancelled batch leaves busy alone, because Renew already cleared it and a
                    // newer batch may have set it again.
                    if (!batchToken.IsCancellationRequested) busy = false;
                }
            } catch {
                status.Text = "本条消息未能处理，已保留原文。";
            }
        }

        /// <summary>
        /// Navigation outside the two trusted hosts is cancelled; every allowed navigation renews
        /// the translation lifetime so results for the old page are dropped.
        /// </summary>
        private void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            if (!Trusted(e.Uri)) {
                e.Cancel = true;
                status.Text = "测试版仅在 WhatsApp 网页版内读取聊天。";
                return;
            }
            Renew();
        }

        /// <summary>
        /// New windows are always handled here, so WebView2 never opens one itself; only
        /// user-initiated https links are handed to the shell and opened in the default browser.
        /// </summary>
        private static void OnNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            e.Handled = true;
            Uri parsed;
            if (e.IsUserInitiated && Uri.TryCreate(e.Uri, UriKind.Absolute, out parsed) && parsed.Scheme == "https")
                Process.Start(new ProcessStartInfo(e.Uri) { UseShellExecute = true });
        }

        /// <summary>
        /// After a browser process failure running batches are cancelled and the user reloads
        /// through the toolbar.
        /// </summary>
        private void OnProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs e)
        {
            Renew();
            status.Text = "聊天窗口中断。点击「打开 WhatsApp」重新加载。";
        }
    }
}
