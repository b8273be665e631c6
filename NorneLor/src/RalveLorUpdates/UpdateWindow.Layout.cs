/*
 * Builds the fixed-size update window and holds its state. The public constructor reads settings
 * and creates its own update client, while the internal one accepts a supplied client. The status
 * text depends on whether the settings list any keys. Only the Check button starts enabled, and
 * the action handlers then manage the button states.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace RalveLorUpdates
{
    sealed partial class UpdateWindow : Form
    {
        readonly Label current = new Label();
        readonly Label state = new Label();
        readonly TextBox notes = new TextBox();
        readonly ProgressBar progress = new ProgressBar();
        readonly Button check = new Button(), download = new Button(), install = new Button(), cancel = new Button();
        readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        /// <summary>
        /// Non-null only while an action runs; the Cancel button cancels it.
        /// </summary>
        CancellationTokenSource operation;
        readonly UpdateClient client;
        readonly Policy policy;
        readonly Action quit;
        Release selected;
        /// <summary>
        /// Path of the downloaded and verified installer; Install requires it together with
        /// selected.
        /// </summary>
        string downloaded;
        bool busy, handedOff;

        public UpdateWindow(Action normalQuit) : this(normalQuit, UpdateSettings.Read(), null) {}
        internal UpdateWindow(Action normalQuit, Policy settings, UpdateClient transport) {
            policy = settings; quit = normalQuit;
            client = transport ?? new UpdateClient(settings, UpdateSettings.Cache, null);
            // Size is read after ClientSize is set, so it includes the borders; pinning the
            // minimum and maximum to it fixes the window size.
            Text = "边聊边译 · 检查更新"; ClientSize = new Size(570, 430); MinimumSize = MaximumSize = Size;
            StartPosition = FormStartPosition.CenterParent; Font = new Font("Microsoft YaHei UI", 10f);
            BackColor = Color.FromArgb(243, 248, 245);
            Label heading = new Label(){Text="版本与更新", Font=new Font(Font.FontFamily,20f,FontStyle.Bold),
                ForeColor=Color.FromArgb(23,62,45), AutoSize=true, Location=new Point(26,24)}; Controls.Add(heading);
            // An empty key list marks the channel as not yet connected, here and in the status
            // text.
            current.Text = "Windows 手机号账号版  " + settings.CurrentVersion + "  · " +
                (settings.Keys.Length == 0 ? "渠道待接入" : "正式更新渠道"); current.SetBounds(28,78,514,32); Controls.Add(current);
            state.Text = settings.Keys.Length == 0 ? "更新服务尚未开通。当前版本可继续使用。" : "点击“检查更新”，查看适用于当前安装方式的新版本。";
            state.SetBounds(28,117,514,60); Controls.Add(state);
            notes.Multiline = true; notes.ReadOnly = true; notes.BackColor = Color.White; notes.ScrollBars = ScrollBars.Vertical;
            notes.Text = "更新说明会显示在这里。\r\n\r\n账号、客户、百问百答与附件存放在原资料目录。\r\n安装前请保存未发送内容，程序不会强制关闭。";
            notes.SetBounds(28,180,514,130); Controls.Add(notes);
            progress.SetBounds(28,324,514,14); Controls.Add(progress);
            check.Text="检查更新"; download.Text="下载更新"; install.Text="退出并安装"; cancel.Text="取消";
            Button[] buttons = {check,download,install,cancel};
            // Buttons are spaced 132 apart: the fourth starts at 28 + 3*132 = 424 and ends at 542,
            // the same right edge as the 514-wide controls above.
            for (int i=0;i<buttons.Length;i++){buttons[i].SetBounds(28+i*132,357,118,40); Controls.Add(buttons[i]);}
            download.Enabled=install.Enabled=cancel.Enabled=false;
            check.Click += check_Click; download.Click += download_Click; install.Click += install_Click; cancel.Click += cancel_Click;
            FormClosed += Window_FormClosed; Shown += Window_Shown;
        }
    }
}
