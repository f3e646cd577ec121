// Stand-in del control WinForms de WebView2: no pinta nada; la página vive en Chromium headless.
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : System.Windows.Forms.Control
{
    public CoreWebView2? CoreWebView2 { get; private set; }

    public Uri? Source => CoreWebView2 == null ? null : new Uri(CoreWebView2.Source);

    public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
        => throw new NotSupportedException();
}
