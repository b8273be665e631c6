/*
 * Shows a borderless, always-on-top 64-pixel square form, clipped to rounded corners, that acts as
 * a floating entry to the chat window. The mouse handlers share the down, origin and dragged
 * fields: a left press records the cursor and form positions and captures the mouse, and release
 * either reopens chat or keeps the form inside its screen. A context menu opens chat or quits
 * through the owner.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace NorneLor
{
  internal sealed class FloatingButton : Form
  {
    readonly ChatWindow owner;
    Point down, origin;
    bool dragged;

    public FloatingButton(ChatWindow chat)
    {
      owner = chat;
      AutoScaleMode = AutoScaleMode.None;
      Text = "边聊边译悬浮入口";
      FormBorderStyle = FormBorderStyle.None;
      ShowInTaskbar = false;
      TopMost = true;
      Size = new Size(64, 64);
      BackColor = DesktopBrand.Gold;
      Icon = DesktopBrand.AppIcon;
      StartPosition = FormStartPosition.Manual;
      var area = Screen.PrimaryScreen.WorkingArea;
      // 84 = the 64-pixel width plus a 20-pixel gap from the right edge.
      Location = new Point(area.Right - 84, area.Top + 150);
      Cursor = Cursors.Hand;
      using (var path = DesktopBrand.Rounded(new RectangleF(0, 0, 64, 64), 17)) Region = new Region(path);
      Paint += delegate(object s, PaintEventArgs e) { DesktopBrand.Mark(e.Graphics, new RectangleF(0, 0, 64, 64)); };
      MouseDown += delegate(object s, MouseEventArgs e) {
        if (e.Button != MouseButtons.Left) return;
        down = Cursor.Position; origin = Location; dragged = false; Capture = true;
      };
      MouseMove += delegate(object s, MouseEventArgs e) {
        if (!Capture) return;
        var move = new Size(Cursor.Position) - new Size(down);
        // Sum of both axis moves; e.g. (4,3) gives 7, so dragging starts and stays on until the
        // next press.
        if (Math.Abs(move.Width) + Math.Abs(move.Height) > 6) dragged = true;
        if (dragged) Location = origin + move;
      };
      MouseUp += delegate(object s, MouseEventArgs e) {
        Capture = false;
        // Right-button releases and finished drags fall through to the clamp.
        if (e.Button == MouseButtons.Left && !dragged) { owner.RestoreChat(); return; }
        Rectangle work = Screen.FromPoint(Location).WorkingArea;
        // E.g. Left 1900 with work.Right 1920 becomes 1856.
        Location = new Point(Math.Max(work.Left, Math.Min(Left, work.Right - Width)), Math.Max(work.Top, Math.Min(Top, work.Bottom - Height)));
      };
      ContextMenuStrip menu = new ContextMenuStrip();
      menu.Items.Add("打开聊天", null, delegate(object s, EventArgs e) { owner.RestoreChat(); });
      menu.Items.Add("退出电脑版", null, delegate(object s, EventArgs e) { owner.Quit(); });
      ContextMenuStrip = menu;
      ToolTip tip = new ToolTip();
      tip.SetToolTip(this, "边聊边译 · 点击打开，拖动换位置，右键退出");
    }

    /// <summary>
    /// Showing the button leaves focus with the active window.
    /// </summary>
    protected override bool ShowWithoutActivation { get { return true; } }
  }
}
