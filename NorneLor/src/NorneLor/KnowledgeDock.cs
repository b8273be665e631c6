/*
 * Docks a form beside a chosen chat or browser window and keeps it there. A 250 ms timer calls
 * Tick and then Follow, which reads the target's visible frame, gets a side-by-side layout from
 * Plan, moves the target if it does not fit, and sets the form against it. Change handles user
 * commands: it picks or checks the target and sets the mode that Tick and Follow read. The
 * target's first bounds and the bounds this code gave it are kept so RestoreTarget can put it back
 * on undock, failure or Dispose. AccountNetwork builds the HttpClient for account requests and
 * turns exceptions into messages.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace NorneLor {
    internal sealed class KnowledgeDock : IDisposable {
        [StructLayout(LayoutKind.Sequential)] struct RECT { public int L, T, R, B; public Rectangle Value { get { return Rectangle.FromLTRB(L, T, R, B); } } }
        [DllImport("user32.dll")] static extern bool EnumWindows(EnumProc cb, IntPtr p); delegate bool EnumProc(IntPtr h, IntPtr p);
        [DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr h);
        [DllImport("user32.dll")] static extern bool IsWindow(IntPtr h);
        [DllImport("user32.dll")] static extern bool IsIconic(IntPtr h);
        [DllImport("user32.dll")] static extern bool IsZoomed(IntPtr h);
        [DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr h, out RECT r);
        [DllImport("dwmapi.dll")] static extern int DwmGetWindowAttribute(IntPtr h, int attribute, out RECT r, int size);
        [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetWindowText(IntPtr h, StringBuilder s, int n);
        [DllImport("user32.dll")] static extern bool SetWindowPos(IntPtr h, IntPtr after, int x, int y, int w, int height, uint flags);
        [DllImport("user32.dll")] static extern bool ShowWindow(IntPtr h, int n);
        /// <summary>
        /// mode is "free", "left" or "right". target, targetPid and targetStarted together identify
        /// the followed window, so a reused handle or process id is not taken for it. original
        /// holds the target's bounds before its first move and assigned holds the bounds after the
        /// last move. busy stops Tick from re-entering Follow.
        /// </summary>
        internal const int MinimumShelfWidth = 250; readonly Form shelf; readonly Action<string, string> state; readonly Timer timer = new Timer { Interval = 250 }; string mode = "free"; IntPtr target; uint targetPid; long targetStarted; Rectangle? original, assigned; bool originalMax, followingMinimized, busy; Form defaultOwner;
        /// <summary>
        /// True when a default owner is set and still alive, and nothing else is targeted, either
        /// because no window is chosen or because the target is the owner itself.
        /// </summary>
        public bool TargetsOwner { get { return defaultOwner != null && !defaultOwner.IsDisposed && (target == IntPtr.Zero || target == defaultOwner.Handle); } }
        public string Mode { get { return mode; } }

        public KnowledgeDock(Form owner, Action<string, string> updated) {
            shelf = owner; state = updated; timer.Tick += delegate { Tick(); }; timer.Start();
        }
        public void SetDefaultOwner(Form owner) { defaultOwner = owner; }

        /// <summary>
        /// Errors are swallowed here because Change has already returned to free mode and restored
        /// the target before it rethrows.
        /// </summary>
        public void OpenRight() { try { Change("right"); } catch { } }

        static Rectangle Bounds(IntPtr h) { RECT r; if (!GetWindowRect(h, out r)) throw new InvalidOperationException("聊天窗口已关闭，请重新选择。"); return r.Value; }
        /// <summary>
        /// GetWindowRect includes invisible resize borders, so the DWM extended frame bounds are
        /// used as the visible frame. They are used only when they lie inside the outer rectangle
        /// with at most 64 px of border on each side; otherwise, or when dwmapi is unavailable, the
        /// outer rectangle is used.
        /// </summary>
        static Rectangle Frame(IntPtr h, Rectangle outer) { try { RECT r; const int DWMWA_EXTENDED_FRAME_BOUNDS = 9; if (DwmGetWindowAttribute(h, DWMWA_EXTENDED_FRAME_BOUNDS, out r, Marshal.SizeOf(typeof(RECT))) == 0) { Rectangle f = r.Value; if (f.Width > 0 && f.Height > 0 && outer.Contains(f) && f.Left - outer.Left <= 64 && f.Top - outer.Top <= 64 && outer.Right - f.Right <= 64 && outer.Bottom - f.Bottom <= 64) return f; } } catch (DllNotFoundException) { } catch (EntryPointNotFoundException) { } return outer; }
        /// <summary>
        /// Turns a desired visible-frame rectangle into the outer rectangle SetWindowPos needs by
        /// adding the current border widths. With outer 100..900, frame 107..893 and desired frame
        /// left 200, the outer left is 193 and the right edge gets 7 px added.
        /// </summary>
        internal static Rectangle OuterForFrame(Rectangle desired, Rectangle outer, Rectangle frame) { return Rectangle.FromLTRB(desired.Left - (frame.Left - outer.Left), desired.Top - (frame.Top - outer.Top), desired.Right + (outer.Right - frame.Right), desired.Bottom + (outer.Bottom - frame.Bottom)); }
        static long Started(uint pid) { try { return Process.GetProcessById((int)pid).StartTime.ToUniversalTime().Ticks; } catch { return 0; } }
        /// <summary>
        /// A window counts as alive only if the handle still exists and its owning process has both
        /// the recorded id and the recorded start time.
        /// </summary>
        bool Alive() { uint pid; GetWindowThreadProcessId(target, out pid); return target != IntPtr.Zero && IsWindow(target) && pid == targetPid && Started(pid) == targetStarted; }
        /// <summary>
        /// The previous target is restored before it is replaced. A start time of 0 means the
        /// process could not be read, and such a window is refused.
        /// </summary>
        void SetTarget(IntPtr h) { RestoreTarget(); target = h; GetWindowThreadProcessId(h, out targetPid); targetStarted = Started(targetPid); if (targetStarted == 0) throw new InvalidOperationException("无法核对该窗口，请选择其他聊天窗口。"); }

        void Choose() {
            using (Form f = new Form { Text = "选择要跟随的比特 / WhatsApp 窗口", Width = 580, Height = 360, StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false }) {
                ListBox list = new ListBox { Dock = DockStyle.Fill, HorizontalScrollbar = true };
                Button ok = new Button { Text = "跟随选中的窗口", Dock = DockStyle.Bottom, Height = 40, DialogResult = DialogResult.OK };
                f.Controls.Add(list); f.Controls.Add(ok); f.AcceptButton = ok;
                EnumWindows(delegate(IntPtr h, IntPtr p) {
                    if (h == shelf.Handle || !IsWindowVisible(h)) return true;
                    uint pid; GetWindowThreadProcessId(h, out pid);
                    try {
                        Process proc = Process.GetProcessById((int)pid);
                        string process = proc.ProcessName.ToLowerInvariant();
                        // Only windows of processes whose names match the browser and WhatsApp
                        // patterns are offered, plus the default owner window. The form itself,
                        // hidden windows and windows without a title are skipped.
                        if (!process.Contains("bitbrowser") && !process.Contains("bit-browser") && process != "chrome" && process != "msedge" && !process.Contains("whatsapp") && (defaultOwner == null || defaultOwner.IsDisposed || h != defaultOwner.Handle)) return true;
                        StringBuilder sb = new StringBuilder(400); GetWindowText(h, sb, 400); if (sb.Length > 0) list.Items.Add(new Choice { Handle = h, Label = sb + "  [" + proc.ProcessName + "]" });
                    } catch { }
                    return true;
                }, IntPtr.Zero);
                if (list.Items.Count == 0) throw new InvalidOperationException("请先打开要跟随的比特或 WhatsApp 窗口。");
                // Closing the dialog without OK leaves the target unchanged.
                list.SelectedIndex = 0; if (f.ShowDialog(shelf) != DialogResult.OK) return;
                SetTarget(((Choice)list.SelectedItem).Handle);
            }
        }
        sealed class Choice { public IntPtr Handle; public string Label; public override string ToString() { return Label; } }

        public void Change(string next) {
            if (next == "status") { state(mode, mode == "free" ? "独立窗口，可选择跟随的聊天窗口。" : "已跟随选定的聊天窗口。"); return; }
            // If already docked, a Tick is run at once so the form moves to the newly chosen
            // window.
            if (next == "choose") { Choose(); if (mode != "free") Tick(); state(mode, "已选择跟随窗口；点击贴左或贴右。"); return; }
            if (next != "free" && next != "left" && next != "right") throw new InvalidOperationException("请选择独立、贴左或贴右。");
            // Mode is reset to free first, so any early return or exception below leaves the form
            // undocked.
            RestoreTarget(); mode = "free";
            if (next == "free") { state(mode, "已切回独立窗口。"); return; }
            // With no live target, the default owner is preferred and the picker is shown only
            // when no owner exists. If the picker is cancelled, the next check returns and the
            // form stays free.
            if (!Alive()) { if (defaultOwner != null && !defaultOwner.IsDisposed) SetTarget(defaultOwner.Handle); else Choose(); }
            if (!Alive()) return;
            mode = next;
            // On failure the state is reset and the exception is rethrown for the caller to
            // report.
            try { Follow(); state(mode, "已贴在选定窗口" + (mode == "left" ? "左" : "右") + "侧，随窗口移动。"); }
            catch { mode = "free"; RestoreTarget(); state(mode, "吸附未完成，保留独立窗口。"); throw; }
        }

        internal static Rectangle[] Plan(Rectangle source, Rectangle area, int width, string side, bool maximized, int minimum = 480) {
            // Width is clamped to 250..560 and to what leaves the chat its minimum. On a 1920 px
            // area with width 300, the result stays 300. The form is too narrow below 730 px, and
            // an exception is thrown.
            width = Math.Min(Math.Max(MinimumShelfWidth, Math.Min(560, width)), area.Width - minimum);
            if (width < MinimumShelfWidth || area.Width < width + minimum) throw new InvalidOperationException("当前屏幕太窄，无法并排，请使用独立窗口。");
            Rectangle chat = source; Rectangle shelf = new Rectangle(side == "left" ? chat.Left - width : chat.Right, chat.Top, width, chat.Height);
            // The chat is refitted when the form would fall off screen or the chat is maximized.
            // For a right dock with the chat at X=1400, width 500: total = max(800, 780) = 800,
            // left = min(1400, 1120) = 1120, the chat sits at 1120 and the form at 1620..1920.
            if (shelf.Left < area.Left || shelf.Right > area.Right || maximized) {
                int total = Math.Min(area.Width, Math.Max(chat.Width + width, width + minimum));
                int left = Math.Max(area.Left, Math.Min(chat.Left, area.Right - total));
                chat = new Rectangle(left + (side == "left" ? width : 0), Math.Max(area.Top, chat.Top), total - width, Math.Min(chat.Height, area.Height));
                shelf = new Rectangle(side == "left" ? left : left + chat.Width, chat.Top, width, chat.Height);
            }
            return new[] { chat, shelf };
        }

        void Follow() {
            if (mode == "free" || !shelf.Visible) return;
            if (!Alive()) { mode = "free"; original = assigned = null; state(mode, "原聊天窗口已关闭，已切回独立窗口。"); return; }
            // The form minimizes with the target, and followingMinimized records that this code
            // did it, so only that minimize is undone. A form the user minimized stays minimized
            // by the next check.
            if (IsIconic(target)) { if (shelf.WindowState != FormWindowState.Minimized) { followingMinimized = true; shelf.WindowState = FormWindowState.Minimized; } return; } if (followingMinimized) { shelf.WindowState = FormWindowState.Normal; followingMinimized = false; }
            if (shelf.WindowState == FormWindowState.Minimized) return;
            Rectangle current = Bounds(target);
            // If the target's bounds differ from what this code set, the user moved it, so the
            // saved bounds are dropped and it will not be snapped back later.
            if (assigned.HasValue && current != assigned.Value) original = assigned = null;
            Rectangle chat = Frame(target, current);
            Rectangle shelfBounds = Bounds(shelf.Handle);
            Rectangle shelfFrame = Frame(shelf.Handle, shelfBounds);
            // When following the owner form, its MinimumSize (an outer width) is turned into a
            // frame width by taking off its borders, with 480 as a floor.
            int chatMinimum = defaultOwner != null && !defaultOwner.IsDisposed && target == defaultOwner.Handle ? Math.Max(480, defaultOwner.MinimumSize.Width - (current.Width - chat.Width)) : 480;
            Rectangle[] plan = Plan(chat, Screen.FromHandle(target).WorkingArea, shelfFrame.Width, mode, IsZoomed(target), chatMinimum);
            // original is saved only before the first move, so repeated adjustments still restore
            // the user's own layout.
            if (chat != plan[0] || IsZoomed(target)) {
                if (!original.HasValue) { original = current; originalMax = IsZoomed(target); }
                // ShowWindow 9 (SW_RESTORE) un-maximizes the window so SetWindowPos can size it.
                // Its bounds are then read again because the borders change.
                if (IsZoomed(target)) ShowWindow(target, 9);
                Rectangle exactChat = Bounds(target); Rectangle exactNative = OuterForFrame(plan[0], exactChat, Frame(target, exactChat));
                if (!SetWindowPos(target, IntPtr.Zero, exactNative.X, exactNative.Y, exactNative.Width, exactNative.Height, 0x0010 | 0x0004)) throw new InvalidOperationException("无法调整聊天窗口，请使用独立窗口。");
                // The bounds are read back rather than taken from the request, so the comparison
                // at the top of Follow matches what the system actually applied.
                assigned = Bounds(target);
                current = assigned.Value; chat = Frame(target, current);
            }
            // The form is placed against the chat's real frame rather than plan[1], since the
            // window may not have taken exactly the planned rectangle.
            Rectangle desired = new Rectangle(mode == "left" ? chat.Left - plan[1].Width : chat.Right, chat.Top, plan[1].Width, chat.Height);
            shelfBounds = Bounds(shelf.Handle);
            Rectangle native = OuterForFrame(desired, shelfBounds, Frame(shelf.Handle, shelfBounds));
            if (shelfBounds != native && !SetWindowPos(shelf.Handle, IntPtr.Zero, native.X, native.Y, native.Width, native.Height, 0x0010 | 0x0004)) throw new InvalidOperationException("无法贴合常用语窗口，请重新选择。");
        }
        /// <summary>
        /// Any error while following drops back to free mode and restores the target, so the timer
        /// keeps running without retrying a broken dock.
        /// </summary>
        void Tick() { if (busy || mode == "free") return; busy = true; try { Follow(); } catch { mode = "free"; RestoreTarget(); state(mode, "吸附暂停，请重新选择聊天窗口。"); } finally { busy = false; } }
        /// <summary>
        /// The target is moved back only while it still sits exactly where this code put it, and it
        /// is re-maximized with SW_MAXIMIZE if it was maximized before. The saved bounds are
        /// cleared in every case.
        /// </summary>
        void RestoreTarget() { if (original.HasValue && assigned.HasValue && Alive()) { try { if (Bounds(target) == assigned.Value) { Rectangle v = original.Value; SetWindowPos(target, IntPtr.Zero, v.X, v.Y, v.Width, v.Height, 0x0010 | 0x0004); if (originalMax) ShowWindow(target, 3); } } catch { } } original = assigned = null; }
        public void Suspend() { RestoreTarget(); mode = "free"; state(mode, "独立窗口，可随时切换吸附。"); }
        /// <summary>
        /// The timer is stopped first so no Tick can move the windows again after they are
        /// restored.
        /// </summary>
        public void Dispose() { timer.Stop(); timer.Dispose(); RestoreTarget(); }
    }
    internal static class AccountNetwork {
        /// <summary>
        /// Sets TLS 1.2 for the whole process through ServicePointManager. Redirects, cookies and
        /// the system proxy are turned off, so redirect responses reach the caller as they are.
        /// Requests time out after 55 seconds.
        /// </summary>
        internal static HttpClient Create() { ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12; HttpClient client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, UseProxy = false }); client.Timeout = TimeSpan.FromSeconds(55); return client; }
        internal static string Error(Exception error) {
            // InvalidOperationException messages are shown as they are, because this code throws
            // them with ready-made user text. An HttpClient timeout shows up as
            // TaskCanceledException.
            if (error is InvalidOperationException) return error.Message;
            if (error is System.Threading.Tasks.TaskCanceledException) return "官网账号请求超时，尚未确认成功，请稍后重试。";
            if (error is HttpRequestException) return "连接官网账号服务失败，尚未确认请求成功，请检查网络后重试。";
            return "资料读取未完成，原内容保留，请重试。";
        }
    }
}
