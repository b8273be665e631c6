/*
 * Starts the phone-account edition. It accepts either no arguments or a single import flag with a
 * path, and lets only one copy run at a time through a named mutex. Each pass of its loop opens a
 * fresh session, shows the welcome dialog, and runs any pending import once. It then runs the chat
 * window under a session watch. Signing out sends it round the loop to a new welcome dialog;
 * closing the window while still signed in, or cancelling the dialog, ends it.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace NorneLor
{
    internal static class PublicApplication
    {
        public static void Run(string[] args)
        {
            string importSource = null;
            if (args.Length > 0)
            {
                // Any argument list other than the flag followed by exactly one path is rejected
                // before the mutex is taken.
                if (args.Length != 2 || args[0] != "--import-bound-profile")
                {
                    MessageBox.Show("账号版仅支持明确的 --import-bound-profile 原资料绝对路径。", "启动参数未识别");
                    return;
                }
                importSource = args[1];
            }
            bool created;
            // The Local\ prefix confines the name to the current Windows session; created is false
            // when another process already owns it.
            using (Mutex instance = new Mutex(true, @"Local\RalveLorPublicAccount010", out created))
            {
                if (!created)
                {
                    MessageBox.Show("手机号账号版已经打开，请从桌面窗口进入。", "边聊边译账号版");
                    return;
                }
                string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RalveLorPublic");
                while (true)
                {
                    using (PublicSession session = new PublicSession(root, null, 55000))
                    {
                        // Published for the rest of the program while this session is live, and
                        // cleared once the loop ends.
                        Program.Public = session;
                        using (PublicWelcome welcome = new PublicWelcome(session))
                        {
                            if (welcome.ShowDialog() != DialogResult.OK) break;
                        }
                        if (importSource != null)
                        {
                            try
                            {
                                // The epoch and user id taken here let the callback below abort
                                // the import when sign-out or an account switch happens
                                // mid-import.
                                int generation = session.Epoch;
                                string owner = session.UserId;
                                PublicProfileImport.Import(importSource, session.Profile, owner, delegate
                                {
                                    if (!session.IsAuthenticated || session.Epoch != generation || session.UserId != owner)
                                        throw new InvalidOperationException("session_changed");
                                }, PublicProfileImport.OwnerMutex);
                                // Cleared after success so a later pass after re-login does not
                                // import again.
                                importSource = null;
                                MessageBox.Show("已核验并复制原账号最新客户、百问百答和本机附件。原目录保持，开始与云端三方合并；如有冲突会保留双方。PI编辑器的独立账单库尚未从原浏览器迁入。", "本机资料接续完成");
                            }
                            catch (Exception error)
                            {
                                // InvalidOperationException messages, such as the session_changed
                                // one above, are shown as they are; other failures get a generic
                                // text. Either way the app stops.
                                MessageBox.Show(error is InvalidOperationException ? error.Message : "导入核验未完成，原资料和目标账号资料保留。", "导入已停止");
                                break;
                            }
                        }
                        using (ChatWindow chat = new ChatWindow(false, false, true))
                        using (PublicSessionWatch watch = new PublicSessionWatch(session, true)) Application.Run(chat);
                        // After the window closes, a still-authenticated session means a normal
                        // exit; otherwise the user signed out.
                        bool logout = !session.IsAuthenticated;
                        if (!logout) break;
                        // Waits for sign-out to finish before this session is disposed and the
                        // next one is created.
                        session.LogoutCompletion.GetAwaiter().GetResult();
                    }
                }
                Program.Public = null;
            }
        }
    }
}
