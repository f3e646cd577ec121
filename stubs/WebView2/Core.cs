// Stand-in del runtime Edge WebView2 (que no puede ejecutarse aquí): sólo los miembros que
// llama MideVio. Cada CoreWebView2 es una pestaña del Chromium headless de Debian, manejada por
// DevTools; los eventos se lanzan en el hilo de UI del control, como hace WebView2.
using System.Net.Http;
using System.Text.Json;

namespace Microsoft.Web.WebView2.Core;

[Flags]
public enum CoreWebView2BrowsingDataKinds
{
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
    internal ChromiumBrowser Browser { get; }

    private CoreWebView2Environment(ChromiumBrowser browser) => Browser = browser;

    /// <summary>Arranca (o reutiliza) el Chromium de esa carpeta de datos.</summary>
    public static async Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null, CoreWebView2EnvironmentOptions? options = null)
    {
        // browserExecutableFolder and options are ignored in this stub. WebView2 loads a
        // fixed-version runtime from that folder and applies the options to the environment.
        userDataFolder ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WebView2");
        return new CoreWebView2Environment(await ChromiumBrowser.GetAsync(userDataFolder).ConfigureAwait(false));
    }
}

public sealed class CoreWebView2Profile
{
    private readonly CoreWebView2 _core;

    internal CoreWebView2Profile(CoreWebView2 core) => _core = core;

    /// <summary>Borra del perfil los tipos de datos pedidos (cookies, caché, almacenamiento, historial).</summary>
    public async Task ClearBrowsingDataAsync(CoreWebView2BrowsingDataKinds kinds)
    {
        // In this stub AllSite clears the same as AllProfile, including disk cache and navigation
        // history, which WebView2 clears only for AllProfile or their own flags. DownloadHistory,
        // GeneralAutofill, PasswordAutosave and Settings clear nothing here on their own, unlike
        // WebView2.
        bool all = kinds.HasFlag(CoreWebView2BrowsingDataKinds.AllProfile) || kinds.HasFlag(CoreWebView2BrowsingDataKinds.AllSite);
        var s = _core.Session;
        if (all || kinds.HasFlag(CoreWebView2BrowsingDataKinds.Cookies))
            await s.SendAsync("Network.clearBrowserCookies").ConfigureAwait(false);
        if (all || kinds.HasFlag(CoreWebView2BrowsingDataKinds.DiskCache))
            await s.SendAsync("Network.clearBrowserCache").ConfigureAwait(false);

        var types = new List<string>();
        if (all || kinds.HasFlag(CoreWebView2BrowsingDataKinds.LocalStorage) || kinds.HasFlag(CoreWebView2BrowsingDataKinds.AllDomStorage)) types.Add("local_storage");
        if (all || kinds.HasFlag(CoreWebView2BrowsingDataKinds.IndexedDb) || kinds.HasFlag(CoreWebView2BrowsingDataKinds.AllDomStorage)) types.Add("indexeddb");
        if (all || kinds.HasFlag(CoreWebView2BrowsingDataKinds.WebSql) || kinds.HasFlag(CoreWebView2BrowsingDataKinds.AllDomStorage)) types.Add("websql");
        if (all || kinds.HasFlag(CoreWebView2BrowsingDataKinds.CacheStorage)) types.Add("cache_storage");
        if (all || kinds.HasFlag(CoreWebView2BrowsingDataKinds.ServiceWorkers)) types.Add("service_workers");
        if (all || kinds.HasFlag(CoreWebView2BrowsingDataKinds.FileSystems)) types.Add("file_systems");
        // Como WebView2, todo el perfil: cada origen que sus páginas han abierto.
        foreach (var origin in types.Count > 0 ? _core.Browser.Origins() : Array.Empty<string>())
            await s.SendAsync("Storage.clearDataForOrigin", new { origin, storageTypes = string.Join(",", types) }).ConfigureAwait(false);

        if (all || kinds.HasFlag(CoreWebView2BrowsingDataKinds.BrowsingHistory))
        {
            await s.SendAsync("Page.resetNavigationHistory").ConfigureAwait(false);
            await _core.RefreshHistoryAsync().ConfigureAwait(false);
        }
    }
}

public sealed class CoreWebView2DevToolsProtocolEventReceivedEventArgs : EventArgs
{
    public string ParameterObjectAsJson { get; internal set; } = "{}";
}

public sealed class CoreWebView2DevToolsProtocolEventReceiver
{
    public event EventHandler<CoreWebView2DevToolsProtocolEventReceivedEventArgs>? DevToolsProtocolEventReceived;

    internal void Raise(object sender, string json) =>
        DevToolsProtocolEventReceived?.Invoke(sender, new CoreWebView2DevToolsProtocolEventReceivedEventArgs { ParameterObjectAsJson = json });
}

public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs { public string Uri { get; internal set; } = ""; }
public sealed class CoreWebView2ContentLoadingEventArgs : EventArgs { }
/// <summary>
/// IsSuccess is always true in this stub, even when the load fails. WebView2 sets it to false for a
/// failed navigation.
/// </summary>
public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs { public bool IsSuccess { get; internal set; } = true; }
public sealed class CoreWebView2SourceChangedEventArgs : EventArgs { }
public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
{
    public string Uri { get; internal set; } = "";
    public bool Handled { get; set; }
}

public sealed class CoreWebView2
{
    private readonly ChromiumBrowser _browser;
    private readonly SynchronizationContext? _ui;
    private readonly Dictionary<string, CoreWebView2DevToolsProtocolEventReceiver> _receivers = new();
    private readonly List<string> _popupTargets = new();
    private int _popupsToClose;
    private volatile string _source = "about:blank";
    private volatile string _title = "";
    private int _historyIndex;
    private int _blankEntryId = -1;
    private int[] _historyIds = Array.Empty<int>();

    internal DevToolsSession Session { get; } = new();
    internal ChromiumBrowser Browser => _browser;
    internal string TargetId { get; }

    public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
    public event EventHandler<CoreWebView2ContentLoadingEventArgs>? ContentLoading;
    public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;
    public event EventHandler<CoreWebView2SourceChangedEventArgs>? SourceChanged;
    public event EventHandler<object>? HistoryChanged;
    public event EventHandler<object>? DocumentTitleChanged;
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;

    private CoreWebView2(ChromiumBrowser browser, string targetId, SynchronizationContext? ui)
    {
        _browser = browser;
        TargetId = targetId;
        _ui = ui;
        Profile = new CoreWebView2Profile(this);
    }

    /// <summary>Abre una pestaña nueva en Chromium y se conecta a ella.</summary>
    internal static async Task<CoreWebView2> CreateAsync(ChromiumBrowser browser, SynchronizationContext? ui)
    {
        var target = await browser.HttpAsync(HttpMethod.Put, "/json/new?about:blank").ConfigureAwait(false);
        var core = new CoreWebView2(browser, target.GetProperty("id").GetString()!, ui);
        browser.AddPage();
        core.Session.EventReceived += core.OnEvent;
        await core.Session.ConnectAsync(target.GetProperty("webSocketDebuggerUrl").GetString()!).ConfigureAwait(false);
        await core.Session.SendAsync("Page.enable").ConfigureAwait(false);
        var blank = await core.Session.SendAsync("Page.getNavigationHistory").ConfigureAwait(false);
        core._blankEntryId = blank.GetProperty("entries")[0].GetProperty("id").GetInt32();
        await core.Session.SendAsync("Target.setDiscoverTargets", new { discover = true }).ConfigureAwait(false);
        // El título del documento llega por un binding cada vez que cambia.
        await core.Session.SendAsync("Runtime.enable").ConfigureAwait(false);
        await core.Session.SendAsync("Runtime.addBinding", new { name = "__mvTitle" }).ConfigureAwait(false);
        await core.Session.SendAsync("Page.addScriptToEvaluateOnNewDocument", new { source = TitleWatcher }).ConfigureAwait(false);
        return core;
    }

    private const string TitleWatcher = @"(function(){
        var last = null;
        function report() { var t = document.title; if (t !== last) { last = t; try { window.__mvTitle(t); } catch (e) {} } }
        new MutationObserver(report).observe(document, { subtree: true, childList: true, characterData: true });
        document.addEventListener('DOMContentLoaded', report);
        window.addEventListener('load', report);
    })();";

    public string Source => _source;
    public string DocumentTitle => _title;
    public bool CanGoBack => _historyIndex > 0;
    public bool CanGoForward => _historyIndex < _historyIds.Length - 1;
    public CoreWebView2Profile Profile { get; }

    public void Navigate(string uri) => Fire("Page.navigate", new { url = uri });
    public void Reload() => Fire("Page.reload");
    public void GoBack() => _ = StepHistoryAsync(-1).ContinueWith(t => _ = t.Exception);
    public void GoForward() => _ = StepHistoryAsync(1).ContinueWith(t => _ = t.Exception);

    /// <summary>Va a la entrada vecina del historial que Chromium tiene ahora, no de la última copia leída.</summary>
    private async Task StepHistoryAsync(int step)
    {
        await RefreshHistoryAsync().ConfigureAwait(false);
        int i = _historyIndex + step;
        if (i >= 0 && i < _historyIds.Length)
            await Session.SendAsync("Page.navigateToHistoryEntry", new { entryId = _historyIds[i] }).ConfigureAwait(false);
    }

    /// <summary>Evalúa el script en la página; el resultado es su valor en JSON ("null" si no tiene).</summary>
    public async Task<string> ExecuteScriptAsync(string javaScript)
    {
        var r = await Session.SendAsync("Runtime.evaluate", new { expression = javaScript, returnByValue = true }).ConfigureAwait(false);
        if (r.TryGetProperty("exceptionDetails", out _)) return "null";
        return r.TryGetProperty("result", out var res) && res.TryGetProperty("value", out var v) ? v.GetRawText() : "null";
    }

    public async Task<string> CallDevToolsProtocolMethodAsync(string methodName, string parametersAsJson)
    {
        var r = await Session.SendRawAsync(methodName, parametersAsJson).ConfigureAwait(false);
        return r.ValueKind == JsonValueKind.Undefined ? "{}" : r.GetRawText();
    }

    public CoreWebView2DevToolsProtocolEventReceiver GetDevToolsProtocolEventReceiver(string eventName)
    {
        lock (_receivers)
        {
            if (!_receivers.TryGetValue(eventName, out var r)) _receivers[eventName] = r = new CoreWebView2DevToolsProtocolEventReceiver();
            return r;
        }
    }

    /// <summary>Lee el historial; true si su entrada actual ya es la página mostrada.</summary>
    internal async Task<bool> RefreshHistoryAsync()
    {
        var h = await Session.SendAsync("Page.getNavigationHistory").ConfigureAwait(false);
        var entries = h.GetProperty("entries").EnumerateArray().ToList();
        var ids = entries.Select(e => e.GetProperty("id").GetInt32()).ToList();
        int index = h.GetProperty("currentIndex").GetInt32();
        bool current = Str(entries[index], "url") == _source;
        // La página en blanco con la que Chromium abre la pestaña no cuenta: WebView2 empieza sin historial.
        if (ids.Count > 1 && ids[0] == _blankEntryId) { ids.RemoveAt(0); index--; }
        _historyIds = ids.ToArray();
        _historyIndex = index;
        return current;
    }

    /// <summary>
    /// Cierra la pestaña y espera a que Chromium lo haya hecho (con la última, a que termine), para
    /// que nada de Chromium siga en marcha cuando el programa termina.
    /// </summary>
    internal void Close()
    {
        Session.Dispose();
        try { _browser.ReleasePageAsync(TargetId).Wait(6000); } catch (AggregateException) { }
    }

    private void Fire(string method, object? parameters = null) =>
        _ = Session.SendAsync(method, parameters).ContinueWith(t => _ = t.Exception);

    private void Raise(Action a)
    {
        if (_ui == null) a();
        else _ui.Post(_ => a(), null);
    }

    /// <summary>Traduce los eventos de DevTools (hilo del socket) a los de WebView2 (hilo de UI).</summary>
    private void OnEvent(string method, JsonElement p)
    {
        CoreWebView2DevToolsProtocolEventReceiver? receiver;
        lock (_receivers) _receivers.TryGetValue(method, out receiver);
        if (receiver != null)
        {
            var json = p.ValueKind == JsonValueKind.Undefined ? "{}" : p.GetRawText();
            Raise(() => receiver.Raise(this, json));
        }

        switch (method)
        {
            case "Page.frameStartedNavigating" when Str(p, "frameId") == TargetId:
                var type = Str(p, "navigationType");
                if (type is "sameDocument" or "historySameDocument") break;
                var starting = new CoreWebView2NavigationStartingEventArgs { Uri = Str(p, "url") };
                Raise(() => NavigationStarting?.Invoke(this, starting));
                break;
            case "Page.frameNavigated" when p.TryGetProperty("frame", out var frame):
                _browser.AddOrigin(Str(frame, "securityOrigin"));
                if (Str(frame, "id") != TargetId) break;
                // Una carga fallida deja la dirección pedida, no la página de error de Chromium.
                _source = Str(frame, "unreachableUrl") is { Length: > 0 } unreachable ? unreachable : Str(frame, "url") + Str(frame, "urlFragment");
                Raise(() => ContentLoading?.Invoke(this, new CoreWebView2ContentLoadingEventArgs()));
                AfterHistoryRefresh(RaiseSourceAndHistoryChanged);
                break;
            case "Page.navigatedWithinDocument" when Str(p, "frameId") == TargetId:
                _source = Str(p, "url");
                AfterHistoryRefresh(RaiseSourceAndHistoryChanged);
                break;
            case "Page.loadEventFired":
                AfterHistoryRefresh(() => NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs()));
                break;
            case "Page.windowOpen":
                var request = new CoreWebView2NewWindowRequestedEventArgs { Uri = Str(p, "url") };
                Raise(() =>
                {
                    NewWindowRequested?.Invoke(this, request);
                    // Manejada: la ventana que Chromium abrió por su cuenta se cierra.
                    if (request.Handled) ClosePopups(1);
                });
                break;
            case "Target.targetCreated" when p.TryGetProperty("targetInfo", out var created) && Str(created, "openerId") == TargetId:
                lock (_popupTargets) _popupTargets.Add(Str(created, "targetId"));
                ClosePopups(0);
                break;
            case "Runtime.bindingCalled" when Str(p, "name") == "__mvTitle":
                // Sin título, como Chromium, se muestra la dirección.
                var title = Str(p, "payload") is { Length: > 0 } t ? t : _source;
                if (title != _title)
                {
                    _title = title;
                    Raise(() => DocumentTitleChanged?.Invoke(this, EventArgs.Empty));
                }
                break;
        }
    }

    /// <summary>Una sola lectura del historial sirve a los dos eventos de una navegación.</summary>
    private void RaiseSourceAndHistoryChanged()
    {
        SourceChanged?.Invoke(this, new CoreWebView2SourceChangedEventArgs());
        HistoryChanged?.Invoke(this, EventArgs.Empty);
    }

    private void AfterHistoryRefresh(Action raise) =>
        _ = SyncHistoryAsync().ContinueWith(_ => Raise(raise));

    /// <summary>
    /// Chromium puede anunciar una navegación antes de apuntarla en su historial, o mientras cambia
    /// de página ("Not attached to an active page"): se relee hasta verla.
    /// </summary>
    private async Task SyncHistoryAsync()
    {
        for (int i = 0; i < 20; i++)
        {
            try { if (await RefreshHistoryAsync().ConfigureAwait(false)) return; }
            catch (InvalidOperationException) { }
            await Task.Delay(50).ConfigureAwait(false);
        }
    }

    private void ClosePopups(int more)
    {
        lock (_popupTargets)
        {
            _popupsToClose += more;
            while (_popupsToClose > 0 && _popupTargets.Count > 0)
            {
                var id = _popupTargets[0];
                _popupTargets.RemoveAt(0);
                _popupsToClose--;
                _ = _browser.HttpAsync(HttpMethod.Put, "/json/close/" + id).ContinueWith(t => _ = t.Exception);
            }
        }
    }

    private static string Str(JsonElement e, string name) =>
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
}
