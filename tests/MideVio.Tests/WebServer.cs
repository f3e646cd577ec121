using System.Net;
using System.Net.Sockets;
using System.Text;

namespace MideVio.Tests;

/// <summary>El servidor HTTP local de los tests (127.0.0.1, puerto libre): sirve páginas y ficheros por ruta.</summary>
internal sealed class WebServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly Dictionary<string, (string type, byte[] body, int bytesPerSecond)> _routes = new();

    public string BaseUrl { get; }

    public WebServer()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}";
        _listener.Prefixes.Add(BaseUrl + "/");
        _listener.Start();
        _ = Task.Run(LoopAsync);
    }

    public string Page(string path, string html) => Add(path, "text/html; charset=utf-8", Encoding.UTF8.GetBytes(html));

    /// <summary>Con bytesPerSecond, el cuerpo se envía despacio (descargas que se pueden cancelar).</summary>
    public string Add(string path, string contentType, byte[] body, int bytesPerSecond = 0)
    {
        lock (_routes) _routes[path] = (contentType, body, bytesPerSecond);
        return BaseUrl + path;
    }

    private async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); } catch { return; }
            // Each request on its own: a slow body does not hold up the others.
            _ = Task.Run(() => ServeAsync(ctx));
        }
    }

    private async Task ServeAsync(HttpListenerContext ctx)
    {
        (string type, byte[] body, int bytesPerSecond) route;
        bool found;
        lock (_routes) found = _routes.TryGetValue(ctx.Request.Url!.AbsolutePath, out route);
        try
        {
            ctx.Response.StatusCode = found ? 200 : 404;
            ctx.Response.ContentType = found ? route.type : "text/plain";
            var body = found ? route.body : Encoding.UTF8.GetBytes("not found");
            ctx.Response.ContentLength64 = body.Length;
            int step = found && route.bytesPerSecond > 0 ? Math.Max(1, route.bytesPerSecond / 10) : body.Length;
            for (int sent = 0; sent < body.Length; sent += step)
            {
                await ctx.Response.OutputStream.WriteAsync(body, sent, Math.Min(step, body.Length - sent));
                if (step < body.Length) await Task.Delay(100);
            }
            ctx.Response.Close();
        }
        catch { }
    }

    public void Dispose() { try { _listener.Stop(); } catch { } }
}
