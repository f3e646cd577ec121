// Stand-in del control WinForms de WebView2: no pinta nada; la página vive en el Chromium
// headless de Debian (ver Core.cs).
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms;

public class WebView2 : System.Windows.Forms.Control
{
    public CoreWebView2? CoreWebView2 { get; private set; }

    public Uri? Source => CoreWebView2 != null && Uri.TryCreate(CoreWebView2.Source, UriKind.Absolute, out var u) ? u : null;

    /// <summary>Abre la pestaña de Chromium de este control; sus eventos llegan al hilo que llama.</summary>
    public async Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
    {
        if (CoreWebView2 != null) return;
        environment ??= await CoreWebView2Environment.CreateAsync();
        var core = await environment.Browser.InOrderAsync(Core.CoreWebView2.CreateAsync(environment.Browser, SynchronizationContext.Current));
        // Un control cerrado mientras se abría no se queda con la pestaña de Chromium.
        if (IsDisposed) { core.Close(); throw new ObjectDisposedException(nameof(WebView2)); }
        CoreWebView2 = core;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) CoreWebView2?.Close();
        base.Dispose(disposing);
    }
}
