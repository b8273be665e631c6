/*
 * Builds the top bar of the chat window from the toggles and callbacks handed in, and re-lays it
 * out for every width and DPI. The constructor wires each button and the "更多" menu entry to the
 * caller's actions. Some entries appear only in standard, employee or non-standard mode, or only
 * when their callback is supplied. OnLayout works in 96-DPI units. It fills the right cluster from
 * the right edge inward, then the chat controls from the left, and hides optional buttons as the
 * width shrinks. Commands that drop off the bar stay reachable through the menu.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using RalveLorUpdates;

namespace NorneLor
{
    /// <summary>
    /// The desktop build keeps one header at every width. Less frequent commands
    /// collapse into “更多”.
    /// </summary>
    internal sealed class DesktopHeader : Panel
    {
        /// <summary>
        /// The optional voice, pi and knowledge callbacks decide whether their button or menu entry
        /// is created at all; null leaves the matching field null.
        /// </summary>
        public DesktopHeader(BrandToggle translation, BrandToggle originals, BrandToggle assistance,
            bool standardMode, bool employeeMode, Action openChat, Action demo, Action recoveryDemo,
            Action hideWindow, Action checkConnection, Action quit, string version, Action voice = null,
            Action pi = null, Action knowledge = null)
        {
            standard = standardMode;
            employee = employeeMode;
            enabled = translation;
            original = originals;
            coach = assistance;

            // Setting Dock and Height here can already raise OnLayout, before the buttons exist;
            // OnLayout guards against that through its check on more.
            Dock = DockStyle.Top;
            BackColor = DesktopBrand.Paper;
            Height = 76;
            SetStyle(ControlStyles.ResizeRedraw | ControlStyles.OptimizedDoubleBuffer, true);

            brand.Edition = employee ? "同事版" : "电脑版";
            Controls.Add(brand);

            open = DesktopBrand.Button("打开 WhatsApp", true);
            open.Click += delegate { openChat(); };
            Controls.Add(open);

            enabled.Text = "翻译当前聊天";
            enabled.AccessibleName = enabled.Text;
            original.Text = "只看原文";
            original.AccessibleName = original.Text;
            coach.Text = standard ? "辅助模式 · 4栏" : "老板辅助";
            coach.AccessibleName = "辅助模式（4栏工作台）";
            Controls.Add(enabled); Controls.Add(original);

            hide = DesktopBrand.Button("收起窗口", false);
            hide.Click += delegate { hideWindow(); };
            Controls.Add(hide);

            connection = DesktopBrand.Button("公司连接", false);
            connection.Click += delegate { if (checkConnection != null) checkConnection(); };
            if (employee) Controls.Add(connection);

            more = DesktopBrand.Button("更多 ···", false);
            // The X offset lines the menu's right edge up with the button's right edge, so it
            // opens leftward from the far-right button, 6 px below it.
            more.Click += delegate { menu.Show(more, new Point(more.Width - menu.PreferredSize.Width, more.Height + 6)); };
            Controls.Add(more);

            menu.Font = new Font("Microsoft YaHei UI", 9F);
            menu.BackColor = Color.White;
            menu.ForeColor = DesktopBrand.Ink;
            menu.ShowImageMargin = false;
            menu.Padding = new Padding(5);
            if (pi != null)
            {
                piButton = new BrandToggle { Text = "PI工作台", AccessibleName = "打开或收起右侧PI工作台" };
                piButton.Click += delegate { pi(); };
                Controls.Add(piButton);
                menu.Items.Add("PI工作台 / 聊天资料", null, delegate { pi(); });
            }
            if (knowledge != null)
            {
                knowledgeButton = DesktopBrand.Button("品类百问百答", true);
                knowledgeButton.AccessibleName = "品类百问百答";
                knowledgeButton.Click += delegate { knowledge(); };
                Controls.Add(knowledgeButton);
                menu.Items.Add("品类百问百答", null, delegate { knowledge(); });
            }
            menu.Items.Add("打开 WhatsApp", null, delegate { openChat(); });
            menu.Items.Add("界面演示", null, delegate { demo(); });
            if (voice != null) menu.Items.Add("客户语音翻译", null, delegate { voice(); });
            if (!standard) menu.Items.Add("追回演示", null, delegate { recoveryDemo(); });
            if (employee) menu.Items.Add("检查公司连接", null, delegate { if (checkConnection != null) checkConnection(); });
            menu.Items.Add("收起到悬浮入口", null, delegate { hideWindow(); });
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add("检查更新", null, delegate { UpdateEntry.Open(FindForm(), quit); });
            menu.Items.Add("关于边聊边译", null, delegate {
                MessageBox.Show(FindForm(), "边聊边译 · " + brand.Edition + "\n版本 " + version + "\n\n在中文与客户语言之间轻松切换。\n发送前请核对译文，由你手动发送。", "边聊边译", MessageBoxButtons.OK, MessageBoxIcon.Information);
            });
            menu.Items.Add("退出电脑版", null, delegate { quit(); });

            var tip = new ToolTip();
            tip.SetToolTip(enabled, "翻译当前可见聊天；不会自动发送");
            tip.SetToolTip(original, "暂时收起中文译文，保留原文");
            tip.SetToolTip(more, "界面演示、连接检查、版本与退出");
            // The menu and tooltip are not in Controls, so the panel does not dispose them; this
            // handler does.
            Disposed += delegate { menu.Dispose(); tip.Dispose(); };
            PerformLayout();
        }
        /// <summary>
        /// Does nothing when no pi callback was given.
        /// </summary>
        public void SetPiOpen(bool open) { if (piButton != null) piButton.Checked = open; }
        public void AddAccountSync(Action action)
        {
            // Index 0 puts the account entry above every entry added by the constructor.
            menu.Items.Insert(0, new ToolStripMenuItem("手机号账号 / 资料同步", null, delegate { action(); }));
        }
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Rescales the 76-unit design height to the actual DPI, e.g. 76 × 144 / 96 = 114 px at
            // 150 %.
            Height = (int)Math.Round(76 * DeviceDpi / 96f);
            PerformLayout();
        }
        protected override void OnLayout(LayoutEventArgs e)
        {
            base.OnLayout(e);
            // Layout can run during construction before more is assigned; brand and menu are
            // field-initialised and exist earlier.
            if (more == null) return;
            float scale = DeviceDpi / 96f;
            Func<float, int> px = n => (int)Math.Round(n * scale);
            // Converts to design units so every threshold below is DPI-independent; 2100 px at 150
            // % becomes 1400.
            float width = ClientSize.Width / scale;
            const float y = 20f, h = 36f;
            bool tight = width < 1380f;
            brand.Compact = tight;
            brand.SetBounds(px(20f), 0, px(tight ? 172f : 204f), Height);
            brand.Invalidate();

            // Right command cluster is placed first; the less frequent commands
            // stay in “更多” at the far right.
            float right = width - 20f;
            // Each call reserves w to the left of the cursor, places the control there, then
            // leaves an 8-unit gap. With width 1400, more sits at 1304–1380 and hide at 1204–1296,
            // leaving right = 1196.
            Action<Control, float> place = delegate (Control c, float w) {
                right -= w; c.SetBounds(px(right), px(y), px(w), px(h)); right -= 8f;
            };
            place(more, 76f);
            // hide and connection vanish below 1380 and 1520 units; both actions remain in the
            // menu.
            hide.Visible = width >= 1380f; if (hide.Visible) place(hide, 92f);
            connection.Visible = employee && width >= 1520f; if (connection.Visible) place(connection, 100f);

            // Left-to-right chat controls: WhatsApp -> translate -> original text -> PI tools.
            float x = tight ? 208f : 244f;
            open.Visible = width >= 1640f;
            // x advances by the button width plus an 8-unit gap, the same spacing the right
            // cluster uses.
            if (open.Visible) { open.SetBounds(px(x), px(y), px(144f), px(h)); x += 152f; }
            enabled.SetBounds(px(x), px(y), px(148f), px(h)); x += 156f;
            original.SetBounds(px(x), px(y), px(114f), px(h)); x += 122f;
            if (knowledgeButton != null)
            {
                knowledgeButton.Visible = standard;
                // x advances past this slot even when the button is hidden outside standard mode.
                knowledgeButton.SetBounds(px(x), px(y), px(128f), px(h)); x += 136f;
            }
            if (piButton != null)
            {
                // The PI toggle is shown only if it fits between the left run and the right
                // cluster. At width 1400, x reaches 658 against right 1196, so it fits.
                piButton.Visible = standard && right - x >= 126f;
                if (piButton.Visible) piButton.SetBounds(px(x), px(y), px(126f), px(h));
            }
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Draws a one-pixel bottom border. ResizeRedraw keeps the line in place when the width
            // changes.
            using (Pen line = new Pen(DesktopBrand.Line)) e.Graphics.DrawLine(line, 0, Height - 1, Width, Height - 1);
        }
        private readonly BrandButton open;
        private readonly BrandButton hide;
        private readonly BrandButton more;
        private readonly BrandButton connection;
        private readonly BrandToggle enabled;
        private readonly BrandToggle original;
        private readonly BrandToggle coach;
        private readonly bool standard;
        private readonly bool employee;
        private readonly BrandToggle piButton;
        private readonly BrandButton knowledgeButton;
        private readonly BrandIdentity brand = new BrandIdentity();
        private readonly ContextMenuStrip menu = new ContextMenuStrip();
        // Mono's Windows Forms has no Control.DeviceDpi; it is read in its own method so that the
        // missing member falls back to 96 there.
        private new int DeviceDpi { get { try { return BaseDpi(); } catch (MissingMemberException) { return 96; } } }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private int BaseDpi() { return base.DeviceDpi; }
    }
}
