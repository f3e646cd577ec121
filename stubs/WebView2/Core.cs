// Stand-in del runtime Edge WebView2 (que no puede ejecutarse aquí): sólo los miembros que
// llama MideVio. El trabajo se delega en el Chromium headless de Debian vía DevTools.
namespace Microsoft.Web.WebView2.Core;

[Flags]
public enum CoreWebView2BrowsingDataKinds
{
    None = 0,
    FileSystems = 1,
    IndexedDb = 2,
    LocalStorage = 4,
    WebSql = 8,
    CacheStorage = 16,
    AllDomStorage = 32,
    Cookies = 64,
    AllSite = 128,
    DiskCache = 256,
    DownloadHistory = 512,
    GeneralAutofill = 1024,
    PasswordAutosave = 2048,
    BrowsingHistory = 4096,
    Settings = 8192,
    AllProfile = 16384,
    ServiceWorkers = 32768,
}

public sealed class CoreWebView2EnvironmentOptions { }

public sealed class CoreWebView2Environment
{
    public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder, string? userDataFolder, CoreWebView2EnvironmentOptions? options)
        => throw new NotSupportedException("WebView2 stand-in: Chromium not wired yet");
}

public sealed class CoreWebView2Profile
{
    public Task ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds kinds) => throw new NotSupportedException();
}

public sealed class CoreWebView2DevToolsProtocolEventReceivedEventArgs : EventArgs
{
    public string ParameterObjectAsJson { get; internal set; } = "{}";
}

public sealed class CoreWebView2DevToolsProtocolEventReceiver
{
    public event EventHandler<CoreWebView2DevToolsProtocolEventReceivedEventArgs>? DevToolsProtocolEventReceived;
}

public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs { public string Uri { get; internal set; } = ""; }
public sealed class CoreWebView2ContentLoadingEventArgs : EventArgs { }
public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs { public bool IsSuccess { get; internal set; } = true; }
public sealed class CoreWebView2SourceChangedEventArgs : EventArgs { }
public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
{
    public string Uri { get; internal set; } = "";
    public bool Handled { get; set; }
}

public sealed class CoreWebView2
{
    public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
    public event EventHandler<CoreWebView2ContentLoadingEventArgs>? ContentLoading;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
    public event EventHandler<CoreWebView2SourceChangedEventArgs>? SourceChanged;
    public event EventHandler<object>? HistoryChanged;
    public event EventHandler<object>? DocumentTitleChanged;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;

    public string Source => "about:blank";
    public string DocumentTitle => "";
    public bool CanGoBack => false;
    public bool CanGoForward => false;
    public CoreWebView2Profile Profile { get; } = new();

    public void Navigate(string uri) => throw new NotSupportedException();
    public void Reload() => throw new NotSupportedException();
    public void GoBack() => throw new NotSupportedException();
    public void GoForward() => throw new NotSupportedException();
    public Task<string> ExecuteScriptAsync(string javaScript) => throw new NotSupportedException();
    public Task<string> CallDevToolsProtocolMethodAsync(string methodName, string parametersAsJson) => throw new NotSupportedException();
    public CoreWebView2DevToolsProtocolEventReceiver GetDevToolsProtocolEventReceiver(string eventName) => throw new NotSupportedException();
}
