// Stand-in for WebView2's Windows Forms control (Microsoft.Web.WebView2.WinForms) in builds off Windows.
// It shows the body of the page it last loaded as read-only text.
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private readonly TextBox page = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };

        public WebView2()
        {
            Controls.Add(page);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            page.Size = ClientSize;
        }

        public CoreWebView2 CoreWebView2 { get; private set; }
        public Uri Source { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null)
                CoreWebView2 = new CoreWebView2(this, delegate(Uri source, string body) { Source = source; page.Text = body; });
            return Task.FromResult(0);
        }

        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            return Task.FromResult("null");
        }
    }
}
