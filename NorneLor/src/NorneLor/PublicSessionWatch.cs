/*
 * Keeps a signed-in session confirmed while the chat window runs. Every minute, and once at the
 * start when asked, it reads /v1/account/me through AccountRequest: that refreshes the tokens
 * before they expire, and a refused token or a changed account ends the session there, which
 * raises Ended and closes the chat window. A failed network call leaves the saved login as it is.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace NorneLor
{
    internal sealed class PublicSessionWatch : IDisposable
    {
        private readonly PublicSession session;
        private readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 60000 };
        private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
        private bool busy, disposed;

        public PublicSessionWatch(PublicSession owner, bool checkNow)
        {
            session = owner;
            timer.Tick += delegate { Confirm(); };
            timer.Start();
            if (checkNow) Confirm();
        }

        private async void Confirm()
        {
            if (busy || disposed || !session.IsAuthenticated) return;
            busy = true;
            try { await session.AccountRequest("/v1/account/me", null, lifetime.Token); }
            catch (Exception) { }
            finally { busy = false; }
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            timer.Dispose();
            lifetime.Cancel();
            lifetime.Dispose();
        }
    }
}
