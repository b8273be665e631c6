// STAND-IN for Microsoft.Web.WebView2.WinForms: a plain control that hosts the stand-in
// CoreWebView2 (see Core.cs) and paints the address it has loaded instead of a rendered page.
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    /// <summary>
    /// Wraps one CoreWebView2 made on first use, repaints the address whenever it changes, and
    /// closes it on dispose so polled messages no longer reach it.
    /// </summary>
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Uri Source
        {
            get { Uri uri; return CoreWebView2 != null && Uri.TryCreate(CoreWebView2.Source, UriKind.Absolute, out uri) && CoreWebView2.Source != "about:blank" ? uri : null; }
            set { if (CoreWebView2 == null) EnsureCoreWebView2Async(null).Wait(); CoreWebView2.Navigate(value.AbsoluteUri); }
        }

        public async Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 != null) return;
            CoreWebView2 = new CoreWebView2(environment ?? await CoreWebView2Environment.CreateAsync());
            CoreWebView2.SourceChanged += delegate { Invalidate(); };
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            e.Graphics.Clear(Color.White);
            TextRenderer.DrawText(e.Graphics, "WebView2 stand-in\n" + (CoreWebView2 == null ? "" : CoreWebView2.Source), Font, ClientRectangle, Color.DimGray, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && CoreWebView2 != null) CoreWebView2.Close();
            base.Dispose(disposing);
        }
    }
}
