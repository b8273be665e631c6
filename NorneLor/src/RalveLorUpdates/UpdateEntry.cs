/*
 * Keeps one update window: reopening activates the existing window unless it was disposed,
 * otherwise creates and shows a new owned one.
 */
using System;
using System.Windows.Forms;

namespace RalveLorUpdates
{
    static class UpdateEntry {
        static UpdateWindow window;
        public static void Open(Form owner, Action normalQuit) {
            if (window != null && !window.IsDisposed) {window.Activate(); return;}
            window = new UpdateWindow(normalQuit);
            window.Show(owner);
        }
    }
}
