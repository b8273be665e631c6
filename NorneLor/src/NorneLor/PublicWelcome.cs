/*
 * Runs the sign-in window. When the window is shown it tries to restore a saved session. While the
 * session reports a retryable restore state, the phone inputs stay locked and a one-second timer
 * repeats the restore with growing delays. Otherwise the user requests an SMS code, whose receipt
 * is saved to disk and kept in memory, then submits the six-digit code, which is checked against
 * that receipt's phone and expiry. One busy flag keeps restore, code request, login and logout
 * from overlapping, and UpdateControls derives every enabled state, the countdown text and the
 * default button from that flag, the restore state and the resend time.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace NorneLor
{
    internal sealed class PublicWelcome : Form
    {
        private readonly PublicSession session;
        private readonly TextBox phone = new TextBox();
        private readonly TextBox code = new TextBox();
        private readonly CheckBox consent = new CheckBox();
        private readonly Button sms = new Button();
        private readonly Button login = new Button();
        private readonly Button retry = new Button();
        private readonly Button changeAccount = new Button();
        private readonly Label note = new Label();
        /// <summary>
        /// Runs on the UI thread, so its handler can touch controls directly; it drives both the
        /// countdown on the SMS button and the automatic restore retries.
        /// </summary>
        private readonly System.Windows.Forms.Timer ticker = new System.Windows.Forms.Timer { Interval = 1000 };
        /// <summary>
        /// Shared by SendCode, Verify and TryRestore and cancelled once on FormClosed, so calls
        /// still pending when the window closes receive a cancelled token.
        /// </summary>
        private readonly CancellationTokenSource cancellation = new CancellationTokenSource();
        /// <summary>
        /// Login refuses to proceed while this is null, and its Phone and Expiry decide whether a
        /// typed code may be submitted.
        /// </summary>
        private PublicSmsReceipt receipt;
        /// <summary>
        /// UTC time before which SMS requests are ignored; MinValue means no wait.
        /// </summary>
        private DateTime resend = DateTime.MinValue;
        private DateTime nextRestore = DateTime.MinValue;
        /// <summary>
        /// Each async handler checks this before starting and clears it in finally only if the form
        /// still exists.
        /// </summary>
        private bool busy = false;
        /// <summary>
        /// Incremented in RestoreLogin's finally, so successful, failed and cancelled attempts all
        /// count toward the limit of three.
        /// </summary>
        private int restoreAttempts = 0;

        public PublicWelcome(PublicSession current)
        {
            session = current;
            Text = "边聊边译 · 手机号账号版 0.1.15";
            Size = new Size(470, 440);
            // Equal minimum and maximum sizes pin the window at 470 by 440.
            MinimumSize = Size;
            MaximumSize = Size;
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Microsoft YaHei UI", 10F);
            Icon = DesktopBrand.AppIcon;
            BackColor = Color.FromArgb(244, 249, 246);

            TableLayoutPanel layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                Padding = new Padding(24),
                ColumnCount = 2,
                RowCount = 8
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 68F));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 32F));
            Controls.Add(layout);

            Label title = new Label
            {
                Text = "用同一个手机号登录",
                AutoSize = true,
                Font = new Font(Font.FontFamily, 17F, FontStyle.Bold),
                Margin = new Padding(0, 0, 0, 8)
            };
            layout.Controls.Add(title, 0, 0);
            layout.SetColumnSpan(title, 2);

            Label intro = new Label
            {
                Text = "首次验证手机号后记住登录，正常关闭、重启会自动恢复。退出账号或登录到期后需重新验证。",
                AutoSize = true,
                MaximumSize = new Size(400, 0)
            };
            layout.Controls.Add(intro, 0, 1);
            layout.SetColumnSpan(intro, 2);

            // Eleven matches the exact length the phone pattern in the SMS handler requires.
            phone.MaxLength = 11;
            phone.Dock = DockStyle.Fill;
            phone.AccessibleName = "手机号";
            phone.Text = "";
            sms.Text = "获取验证码";
            sms.AutoSize = true;
            layout.Controls.Add(phone, 0, 2);
            layout.Controls.Add(sms, 1, 2);

            code.MaxLength = 6;
            code.Dock = DockStyle.Fill;
            code.AccessibleName = "短信验证码";
            login.Text = "登录账号";
            login.AutoSize = true;
            layout.Controls.Add(code, 0, 3);
            layout.Controls.Add(login, 1, 3);

            consent.Text = "我已阅读并同意协议、隐私说明及所选文字的处理";
            consent.AutoSize = true;
            consent.MaximumSize = new Size(400, 0);
            layout.Controls.Add(consent, 0, 5);
            layout.SetColumnSpan(consent, 2);

            FlowLayoutPanel legal = new FlowLayoutPanel { AutoSize = true };
            string[][] links = new string[][]
            {
                new string[] { "用户协议", "https://chat-translate.example/legal/terms/" },
                new string[] { "隐私说明", "https://chat-translate.example/legal/privacy/" }
            };
            foreach (string[] item in links)
            {
                LinkLabel link = new LinkLabel { Text = item[0], AutoSize = true, Margin = new Padding(0, 0, 18, 0) };
                // Copying the address to a local gives each link handler its own value to open.
                string url = item[1];
                link.LinkClicked += delegate
                {
                    // UseShellExecute lets the shell open the address with the default handler.
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
                };
                legal.Controls.Add(link);
            }
            LinkLabel update = new LinkLabel { Text = "检查更新", AutoSize = true };
            update.LinkClicked += delegate
            {
                RalveLorUpdates.UpdateEntry.Open(this, delegate { Close(); });
            };
            legal.Controls.Add(update);
            layout.Controls.Add(legal, 0, 6);
            layout.SetColumnSpan(legal, 2);

            note.Text = "请填写11位手机号，并获取短信验证码。";
            note.AutoSize = true;
            note.MaximumSize = new Size(400, 0);
            layout.Controls.Add(note, 0, 4);
            layout.SetColumnSpan(note, 2);

            FlowLayoutPanel recovery = new FlowLayoutPanel { AutoSize = true };
            retry.Text = "重试恢复登录";
            retry.AutoSize = true;
            retry.Visible = false;
            changeAccount.Text = "改用手机号登录";
            changeAccount.AutoSize = true;
            changeAccount.Visible = false;
            recovery.Controls.Add(retry);
            recovery.Controls.Add(changeAccount);
            layout.Controls.Add(recovery, 0, 7);
            layout.SetColumnSpan(recovery, 2);

            // Resetting to zero before the manual attempt means this click counts as attempt one,
            // leaving the timer two automatic follow-ups.
            retry.Click += async delegate
            {
                restoreAttempts = 0;
                await RestoreLogin();
            };
            changeAccount.Click += async delegate
            {
                if (busy) { return; }
                busy = true;
                UpdateControls();
                try
                {
                    await session.Logout();
                    // Dropping the receipt and the resend wait lets a different number request a
                    // code at once.
                    receipt = null;
                    resend = DateTime.MinValue;
                    code.Clear();
                    note.Text = "请填写手机号并获取验证码；原账号资料保留。";
                }
                catch
                {
                    if (!IsDisposed) { note.Text = "退出未完成，请稍后重试。"; }
                }
                finally
                {
                    if (!IsDisposed) { busy = false; UpdateControls(); }
                }
            };

            sms.Click += async delegate
            {
                // Repeats the Enabled check, because the button's state changes only when
                // UpdateControls runs.
                if (busy || DateTime.UtcNow < resend) { return; }
                string number = phone.Text.Trim();
                if (!consent.Checked) { note.Text = "请先阅读并勾选登录说明。"; return; }
                // Requires exactly eleven digits, starting with 1 followed by 3 to 9; \A and \z
                // anchor the whole string, so a number starting 12, or one with a trailing
                // newline, fails.
                if (!Regex.IsMatch(number, "\\A1[3-9][0-9]{9}\\z")) { note.Text = "请填写11位手机号。"; return; }
                busy = true;
                UpdateControls();
                note.Text = "正在请求验证码…";
                try
                {
                    Dictionary<string, object> reply = await session.SendCode(number, true, cancellation.Token);
                    // The form may have closed during the await; returning avoids touching
                    // disposed controls.
                    if (IsDisposed) { return; }
                    PublicSmsReceipt issued = PublicSmsReceipt.FromReply(number, reply);
                    // Writing the receipt to SmsReceiptPath lets RestoreLogin pick it up after a
                    // restart.
                    issued.Save(session.SmsReceiptPath);
                    code.Clear();
                    UseReceipt(issued);
                    note.Text = "已取码，请输入短信中的6位数字。";
                    code.Focus();
                }
                catch (SmsRequestLimited limited)
                {
                    if (IsDisposed) { return; }
                    // Adopting RetryAt as the resend time makes UpdateControls show the countdown
                    // and keep the button disabled until then.
                    resend = limited.RetryAt;
                    note.Text = limited.HasServiceTime ? "短信取码受限，请在倒计时结束后再试。" : "短信取码受限。服务未提供恢复时间，此窗口先暂停取码60秒。";
                    // An earlier receipt for the same number that has not expired can still be
                    // used, so the note tells the user a previously sent code may work.
                    if (receipt != null && receipt.Phone == number && receipt.Expiry > DateTime.UtcNow)
                    {
                        note.Text += " 若收到先前申请的验证码，可在有效期内尝试登录。";
                    }
                }
                catch (Exception ex)
                {
                    // InvalidOperationException messages are shown as written; any other failure
                    // is reported as an unconfirmed result with a prompt to retry manually.
                    if (!IsDisposed) { note.Text = ex is InvalidOperationException ? ex.Message : "取码结果尚未确认，请检查网络后手动重试。"; }
                }
                finally
                {
                    if (!IsDisposed) { busy = false; UpdateControls(); }
                }
            };

            login.Click += async delegate
            {
                if (busy) { return; }
                string number = phone.Text.Trim();
                string challenge = code.Text.Trim();
                if (!consent.Checked) { note.Text = "请先阅读并勾选登录说明。"; return; }
                if (receipt == null) { note.Text = "请先为这个手机号获取验证码。"; return; }
                // The typed number must match the one the code was sent to, so editing the phone
                // after requesting a code blocks login.
                if (number != receipt.Phone) { note.Text = "当前手机号与取码号码不同，请改回原号或为新号码取码。"; return; }
                if (DateTime.UtcNow >= receipt.Expiry) { note.Text = "验证码已过期，请重新获取。"; return; }
                if (!Regex.IsMatch(challenge, "\\A[0-9]{6}\\z")) { note.Text = "请输入短信中的6位数字。"; return; }
                busy = true;
                UpdateControls();
                note.Text = "正在验证手机号…";
                try
                {
                    // The typed code travels with the receipt's Challenge. The code box is cleared
                    // only on success, so a failed attempt keeps the user's digits.
                    await session.Verify(number, challenge, receipt.Challenge, cancellation.Token);
                    code.Clear();
                    DialogResult = DialogResult.OK;
                    Close();
                }
                catch (Exception ex)
                {
                    if (!IsDisposed) { note.Text = ex is InvalidOperationException ? ex.Message : "登录结果尚未确认，请检查网络后重试，已填写的验证码保留。"; }
                }
                finally
                {
                    if (!IsDisposed) { busy = false; UpdateControls(); }
                }
            };

            // Refreshing every second keeps the countdown text current. A tick that arrives during
            // an awaited restore sees busy set and skips the automatic attempt.
            ticker.Tick += async delegate
            {
                UpdateControls();
                if (!busy && session.RestoreState == SessionRestoreState.Retryable && restoreAttempts < 3 && DateTime.UtcNow >= nextRestore)
                {
                    await RestoreLogin();
                }
            };
            ticker.Start();
            // After this, the IsDisposed checks in the handlers stop late completions from writing
            // to the closed form.
            FormClosed += delegate { ticker.Stop(); ticker.Dispose(); cancellation.Cancel(); };
            AcceptButton = login;
            // The first restore waits until the window is visible and counts as attempt one.
            Shown += async delegate { await RestoreLogin(); };
        }

        /// <summary>
        /// Sets the phone box only when it is empty, so a number the user typed is not overwritten.
        /// </summary>
        private void UseReceipt(PublicSmsReceipt value)
        {
            receipt = value;
            resend = value.ResendTime;
            if (phone.Text.Trim().Length == 0) { phone.Text = value.Phone; }
        }

        private async Task RestoreLogin()
        {
            // An early return here does not count an attempt, because the finally block is never
            // reached.
            if (busy || IsDisposed) { return; }
            busy = true;
            UpdateControls();
            note.Text = "正在恢复已保存的登录…";
            try
            {
                if (await session.TryRestore(cancellation.Token))
                {
                    DialogResult = DialogResult.OK;
                    Close();
                }
                else
                {
                    note.Text = session.RestoreMessage;
                    // Only a non-retryable outcome falls back to a saved receipt; in the retryable
                    // case the timer tries again.
                    if (session.RestoreState != SessionRestoreState.Retryable)
                    {
                        PublicSmsReceipt local = PublicSmsReceipt.Load(session.SmsReceiptPath);
                        // An expired receipt is still adopted, which carries over its phone and
                        // resend time, but the expiry check in the login handler will reject codes
                        // until a new one is requested.
                        if (local != null) { UseReceipt(local); note.Text = local.Expiry > DateTime.UtcNow ? "已取码，请输入短信中的6位数字。" : "上次验证码已过期，请重新获取。"; }
                    }
                }
            }
            catch (OperationCanceledException) { if (!IsDisposed) { note.Text = "登录恢复已取消，原资料保留。"; } }
            catch { if (!IsDisposed) { note.Text = "登录恢复尚未完成，请关闭窗口后重新打开；原资料保留。"; } }
            finally
            {
                restoreAttempts++;
                // The delay grows linearly: after attempt one the next is allowed 5 s later, after
                // attempt two 10 s later.
                nextRestore = DateTime.UtcNow.AddSeconds(restoreAttempts * 5);
                if (!IsDisposed) { busy = false; UpdateControls(); }
            }
        }

        private void UpdateControls()
        {
            if (IsDisposed) { return; }
            // While the state is retryable, the inputs are disabled and the retry and
            // change-account buttons are shown instead.
            bool locked = session.RestoreState == SessionRestoreState.Retryable;
            // Rounds the remaining time up and clamps it at zero, so 2.1 s left shows 3, and a
            // past resend time gives 0.
            long wait = Math.Max(0L, (long)Math.Ceiling((resend - DateTime.UtcNow).TotalSeconds));
            sms.Enabled = !busy && !locked && wait == 0L;
            login.Enabled = phone.Enabled = code.Enabled = consent.Enabled = !busy && !locked;
            // Waits over an hour show rounded-up hours: 3601 s gives 3601/3600 ≈ 1.0003, which
            // rounds up to 2 hours, while exactly 3600 still shows seconds.
            sms.Text = wait > 0L ? (wait > 3600L ? Math.Ceiling(wait / 3600.0) + "小时后可重试" : wait + "秒后可重试") : "获取验证码";
            retry.Visible = changeAccount.Visible = locked;
            retry.Enabled = changeAccount.Enabled = !busy;
            // The Enter key triggers retry while locked and login otherwise.
            AcceptButton = locked ? retry : login;
        }
    }
}
