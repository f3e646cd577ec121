// Stand-in del runtime Edge WebView2: aquí no puede ejecutarse, así que cada WebView2 es una
// pestaña del Chromium headless de Debian, manejada por el protocolo DevTools (JSON sobre WebSocket).
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace Microsoft.Web.WebView2.Core;

/// <summary>Un proceso Chromium headless por carpeta de datos; termina con el programa.</summary>
internal sealed class ChromiumBrowser
{
    private static readonly ConcurrentDictionary<string, Lazy<Task<ChromiumBrowser>>> Browsers = new(StringComparer.Ordinal);
    private static readonly ConcurrentDictionary<string, Task> Closing = new(StringComparer.Ordinal);
    private readonly Process _process;

    private readonly string _folder;
    private int _pages;

    public int Port { get; }

    private ChromiumBrowser(Process process, int port, string folder)
    {
        _process = process;
        Port = port;
        _folder = folder;
    }

    public void AddPage() => Interlocked.Increment(ref _pages);

    private readonly HashSet<string> _origins = new(StringComparer.Ordinal);
    private readonly object _initLock = new();
    private Task _lastInit = Task.CompletedTask;

    /// <summary>Orígenes http(s) que han abierto las páginas de este Chromium (para borrar sus datos).</summary>
    public void AddOrigin(string origin)
    {
        if (origin.StartsWith("http")) lock (_origins) _origins.Add(origin);
    }

    public string[] Origins() { lock (_origins) return _origins.ToArray(); }

    /// <summary>
    /// Las inicializaciones de pestañas vuelven al hilo que las pidió en el orden en que se pidieron,
    /// como en WebView2 (MainForm empareja pestañas y detectores por índice): cada una espera a que
    /// la anterior haya vuelto, y sigue en un aviso que se encola detrás.
    /// </summary>
    public async Task<T> InOrderAsync<T>(Task<T> init)
    {
        var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        Task previous;
        lock (_initLock)
        {
            previous = _lastInit;
            _lastInit = done.Task;
        }
        try
        {
            await previous;
            return await init;
        }
        finally { done.SetResult(true); }
    }

    /// <summary>
    /// Cierra la pestaña. Al cerrarse la última (el programa se cierra), Chromium se cierra de forma
    /// ordenada para que guarde cookies y sesiones; si no termina a tiempo, se mata. La cuenta baja
    /// al momento, para que un arranque que llega justo después no reutilice este Chromium.
    /// </summary>
    public Task ReleasePageAsync(string targetId)
    {
        if (Interlocked.Decrement(ref _pages) > 0) return HttpAsync(HttpMethod.Put, "/json/close/" + targetId);
        // Un arranque nuevo sobre la misma carpeta espera a que este Chromium haya terminado.
        var closing = CloseAsync();
        Closing[_folder] = closing;
        Browsers.TryRemove(_folder, out _);
        return closing;
    }

    private async Task CloseAsync()
    {
        try
        {
            var version = await HttpAsync(HttpMethod.Get, "/json/version").ConfigureAwait(false);
            using var session = new DevToolsSession();
            await session.ConnectAsync(version.GetProperty("webSocketDebuggerUrl").GetString()!).ConfigureAwait(false);
            _ = session.SendAsync("Browser.close");
            await Task.Run(() => _process.WaitForExit(5000)).ConfigureAwait(false);
        }
        catch { }
        try { if (!_process.HasExited) _process.Kill(); } catch { }
    }

    public static Task<ChromiumBrowser> GetAsync(string userDataFolder) =>
        Browsers.GetOrAdd(Path.GetFullPath(userDataFolder), f => new Lazy<Task<ChromiumBrowser>>(() => StartAsync(f))).Value;

    private static async Task<ChromiumBrowser> StartAsync(string folder)
    {
        if (Closing.TryGetValue(folder, out var previous)) await previous.ConfigureAwait(false);
        var profile = Path.Combine(folder, "EBWebView");
        Directory.CreateDirectory(profile);
        var portFile = Path.Combine(profile, "DevToolsActivePort");
        File.Delete(portFile);
        var exe = Environment.GetEnvironmentVariable("MIDEVIO_CHROMIUM") ?? "chromium";
        var psi = new ProcessStartInfo(exe,
            "--headless --no-sandbox --disable-gpu --disable-quic --no-first-run --disable-background-networking " +
            "--disable-component-update --disable-sync --disable-popup-blocking --disable-background-timer-throttling --disable-renderer-backgrounding --disable-backgrounding-occluded-windows --disable-features=BackForwardCache,LocalNetworkAccessChecks --remote-debugging-port=0 --user-data-dir=\"" + profile + "\" about:blank")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        var process = Process.Start(psi)!;
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        EventHandler end = (_, _) => { try { if (!process.HasExited) process.Kill(); } catch { } };
        AppDomain.CurrentDomain.ProcessExit += end;
        AppDomain.CurrentDomain.DomainUnload += end;

        for (int i = 0; i < 300; i++)
        {
            if (process.HasExited) throw new InvalidOperationException("Chromium terminó al arrancar (código " + process.ExitCode + ")");
            try
            {
                var lines = File.ReadAllLines(portFile);
                if (lines.Length > 0 && int.TryParse(lines[0], out int port)) return new ChromiumBrowser(process, port, folder);
            }
            catch (IOException) { }
            await Task.Delay(100).ConfigureAwait(false);
        }
        try { process.Kill(); } catch { }
        throw new TimeoutException("Chromium no abrió su puerto DevTools");
    }

    public async Task<JsonElement> HttpAsync(HttpMethod method, string path)
    {
        using var http = new HttpClient();
        using var resp = await http.SendAsync(new HttpRequestMessage(method, $"http://127.0.0.1:{Port}{path}")).ConfigureAwait(false);
        var text = await resp.Content.ReadAsStringAsync().ConfigureAwait(false);
        resp.EnsureSuccessStatusCode();
        return text.TrimStart().StartsWith("{") ? JsonDocument.Parse(text).RootElement.Clone() : default;
    }
}

/// <summary>Sesión DevTools de una página: órdenes con id y eventos.</summary>
internal sealed class DevToolsSession : IDisposable
{
    private readonly ClientWebSocket _socket = new();
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private readonly ConcurrentDictionary<int, TaskCompletionSource<JsonElement>> _pending = new();
    private readonly CancellationTokenSource _cts = new();
    private int _nextId;

    /// <summary>(método, parámetros) de cada evento, en el orden en que llegan.</summary>
    public event Action<string, JsonElement>? EventReceived;

    public async Task ConnectAsync(string webSocketUrl)
    {
        await _socket.ConnectAsync(new Uri(webSocketUrl), _cts.Token).ConfigureAwait(false);
        _ = Task.Run(ReceiveLoopAsync);
    }

    public Task<JsonElement> SendAsync(string method, object? parameters = null) =>
        SendRawAsync(method, parameters == null ? "{}" : JsonSerializer.Serialize(parameters));

    public async Task<JsonElement> SendRawAsync(string method, string parametersJson)
    {
        int id = Interlocked.Increment(ref _nextId);
        var tcs = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[id] = tcs;
        var message = "{\"id\":" + id + ",\"method\":" + JsonSerializer.Serialize(method) + ",\"params\":" +
                      (string.IsNullOrWhiteSpace(parametersJson) ? "{}" : parametersJson) + "}";
        var bytes = Encoding.UTF8.GetBytes(message);
        // Mono rompe el socket con envíos solapados: uno cada vez.
        await _sendLock.WaitAsync().ConfigureAwait(false);
        try { await _socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, _cts.Token).ConfigureAwait(false); }
        catch (Exception ex) { _pending.TryRemove(id, out _); throw new InvalidOperationException("DevTools: " + ex.Message, ex); }
        finally { _sendLock.Release(); }
        return await tcs.Task.ConfigureAwait(false);
    }

    private async Task ReceiveLoopAsync()
    {
        var buffer = new byte[64 * 1024];
        var message = new MemoryStream();
        try
        {
            while (_socket.State == WebSocketState.Open)
            {
                var r = await _socket.ReceiveAsync(new ArraySegment<byte>(buffer), _cts.Token).ConfigureAwait(false);
                if (r.MessageType == WebSocketMessageType.Close) break;
                message.Write(buffer, 0, r.Count);
                if (!r.EndOfMessage) continue;
                var root = JsonDocument.Parse(message.ToArray()).RootElement.Clone();
                message.SetLength(0);
                Dispatch(root);
            }
        }
        catch { }
        foreach (var p in _pending.Values) p.TrySetException(new InvalidOperationException("DevTools: conexión cerrada"));
    }

    private void Dispatch(JsonElement root)
    {
        if (root.TryGetProperty("id", out var idEl))
        {
            if (!_pending.TryRemove(idEl.GetInt32(), out var tcs)) return;
            if (root.TryGetProperty("error", out var err))
                tcs.TrySetException(new InvalidOperationException(err.TryGetProperty("message", out var m) ? m.GetString() : err.ToString()));
            else
                tcs.TrySetResult(root.TryGetProperty("result", out var res) ? res : default);
        }
        else if (root.TryGetProperty("method", out var method))
        {
            var p = root.TryGetProperty("params", out var pe) ? pe : default;
            try { EventReceived?.Invoke(method.GetString()!, p); } catch { }
        }
    }

    public void Dispose()
    {
        _cts.Cancel();
        try { _socket.Dispose(); } catch { }
    }
}
