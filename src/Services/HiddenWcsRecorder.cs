using System.Text;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace MideVio.Services;

/// <summary>
/// Graba un directo WCS WebRTC dentro de un WebView2 oculto (se crea y se usa en el hilo de UI).
/// Una página vacía con el origen de la página original repite el handshake capturado (la misma
/// secuencia de mensajes, con la oferta SDP de una RTCPeerConnection nueva en el de "play") y
/// graba con MediaRecorder lo que llegue; los trozos se van añadiendo al fichero de salida.
/// Códigos: 0 grabado, 1 sin handshake, 3 no llegó ningún medio.
/// </summary>
internal sealed class HiddenWcsRecorder : IDisposable
{
    private static readonly TimeSpan NoMediaTimeout = TimeSpan.FromSeconds(15);

    private const string RecorderScript = @"(function(cfg){
        var rec = window.__mvRec = { chunks: [], bytes: 0, state: 'connecting', error: '' };
        var pc = new RTCPeerConnection(), stream = new MediaStream(), recorder = null, ws = null, expected = 0;
        pc.addTransceiver('video', { direction: 'recvonly' });
        pc.addTransceiver('audio', { direction: 'recvonly' });
        pc.ontrack = function(e) { stream.addTrack(e.track); start(); };
        // Con todas las pistas que envía el servidor: añadir otra a un MediaRecorder en marcha lo detiene.
        function start() {
            if (recorder || !expected || stream.getTracks().length < expected) return;
            recorder = new MediaRecorder(stream);
            recorder.onerror = function(ev) { rec.state = 'error'; rec.error = 'MediaRecorder: ' + (ev.error ? ev.error.name + ': ' + ev.error.message : 'error'); };
            recorder.ondataavailable = function(ev) {
                if (!ev.data || !ev.data.size) return;
                var r = new FileReader();
                r.onload = function() { rec.chunks.push(r.result.split(',')[1]); rec.bytes += ev.data.size; };
                r.readAsDataURL(ev.data);
            };
            recorder.start(1000);
            rec.state = 'recording';
            // Una pista de audio que no entrega nada (Chromium headless puede no reproducirla) retiene
            // toda la grabación: sin datos en unos segundos, se graba sólo el vídeo.
            setTimeout(function() {
                if (rec.bytes || !stream.getAudioTracks().length || !stream.getVideoTracks().length) return;
                recorder.ondataavailable = recorder.onerror = null;
                recorder.stop();
                recorder = null;
                stream = new MediaStream(stream.getVideoTracks());
                expected = 1;
                start();
            }, 5000);
        }
        window.__mvRecStop = function() {
            try { if (recorder && recorder.state !== 'inactive') recorder.stop(); } catch (e) {}
            try { if (ws) ws.close(); pc.close(); } catch (e) {}
        };
        pc.createOffer().then(function(offer) { return pc.setLocalDescription(offer).then(function() {
            ws = new WebSocket(cfg.wss);
            ws.onopen = function() {
                rec.state = 'handshake';
                cfg.frames.forEach(function(m, i) {
                    if (typeof m === 'string') { try { m = JSON.parse(m); } catch (e) {} }
                    if (i === cfg.play && m && m.data && m.data.forEach)
                        m.data.forEach(function(d) { if (d && typeof d === 'object' && 'sdp' in d) d.sdp = offer.sdp; });
                    ws.send(typeof m === 'string' ? m : JSON.stringify(m));
                });
            };
            ws.onmessage = function(e) {
                var sdp = (String(e.data).match(/""(v=0[^""]*)""/) || [])[1];
                if (sdp) pc.setRemoteDescription({ type: 'answer', sdp: JSON.parse('""' + sdp + '""') }).then(function() {
                    expected = pc.getTransceivers().filter(function(t) { return t.currentDirection === 'recvonly' || t.currentDirection === 'sendrecv'; }).length;
                    start();
                }).catch(function(err) { rec.error = String(err); });
            };
            ws.onerror = function() { rec.error = 'websocket error'; };
            ws.onclose = function() { if (rec.state !== 'recording') rec.state = 'closed'; };
        }); }).catch(function(err) { rec.error = String(err); });
    })";

    private const string PollScript = "(function(){ var r = window.__mvRec; return r ? { state: r.state, error: r.error, bytes: r.bytes, chunks: r.chunks.splice(0) } : null; })()";

    private readonly WebView2 _view = new();

    public event Action<string>? OnLog;
    public event Action<string>? OnProgress;

    public async Task<int> RecordAsync(Dictionary<string, string>? handshake, string outputPath, CancellationToken ct)
    {
        if (handshake == null || !handshake.TryGetValue("wss_url", out var wss) || string.IsNullOrEmpty(wss))
        {
            Log("no hay datos de handshake para grabar");
            return 1;
        }
        var frames = handshake.TryGetValue("client_frames", out var f) && !string.IsNullOrEmpty(f) ? f : "[]";
        int play = handshake.TryGetValue("play_index", out var pi) && int.TryParse(pi, out var idx) ? idx : -1;

        var env = await CoreWebView2Environment.CreateAsync(null,
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MideVio"), null);
        await _view.EnsureCoreWebView2Async(env);
        var core = _view.CoreWebView2!;
        await OpenBlankPageWithOriginAsync(core, handshake.TryGetValue("page_url", out var page) ? page : "");

        Log($"conectando a {wss} ({play + 1} mensajes de handshake)");
        var cfg = JsonSerializer.Serialize(new { wss, play }).TrimEnd('}') + ",\"frames\":" + frames + "}";
        await core.ExecuteScriptAsync(RecorderScript + "(" + cfg + ");");

        long bytes = 0;
        var started = DateTime.UtcNow;
        string lastState = "", lastError = "";
        using (var file = new FileStream(outputPath, FileMode.Create, FileAccess.Write, FileShare.Read))
        {
            while (true)
            {
                bool stop = ct.IsCancellationRequested;
                if (stop) await core.ExecuteScriptAsync("window.__mvRecStop && window.__mvRecStop()");
                if (stop) await Task.Delay(1500);
                using (var doc = JsonDocument.Parse(await core.ExecuteScriptAsync(PollScript)))
                {
                    var r = doc.RootElement;
                    if (r.ValueKind == JsonValueKind.Object)
                    {
                        foreach (var chunk in r.GetProperty("chunks").EnumerateArray())
                        {
                            var data = Convert.FromBase64String(chunk.GetString() ?? "");
                            file.Write(data, 0, data.Length);
                            bytes += data.Length;
                        }
                        lastState = r.GetProperty("state").GetString() ?? "";
                        lastError = r.GetProperty("error").GetString() ?? "";
                    }
                }
                if (bytes > 0) OnProgress?.Invoke($"● REC {bytes / 1024} KB");
                if (stop || lastState == "error") break;
                if (bytes == 0 && DateTime.UtcNow - started > NoMediaTimeout) break;
                try { await Task.Delay(500, ct); } catch (OperationCanceledException) { }
            }
        }

        if (bytes > 0)
        {
            Log($"grabación terminada: {bytes} bytes en {outputPath}");
            return 0;
        }
        Log($"no llegó ningún medio del servidor (estado '{lastState}'{(lastError.Length > 0 ? ", " + lastError : "")})");
        try { File.Delete(outputPath); } catch { }
        return 3;
    }

    /// <summary>
    /// Abre la dirección de la página original servida como documento vacío (Fetch), así el
    /// WebSocket lleva el Origin que espera el servidor sin ejecutar el reproductor de la página.
    /// </summary>
    private static async Task OpenBlankPageWithOriginAsync(CoreWebView2 core, string pageUrl)
    {
        if (!Uri.TryCreate(pageUrl, UriKind.Absolute, out var uri) || !uri.Scheme.StartsWith("http")) return;
        var loaded = new TaskCompletionSource<bool>();
        core.NavigationCompleted += (_, _) => loaded.TrySetResult(true);
        core.GetDevToolsProtocolEventReceiver("Fetch.requestPaused").DevToolsProtocolEventReceived += async (_, e) =>
        {
            using var doc = JsonDocument.Parse(e.ParameterObjectAsJson);
            var body = Convert.ToBase64String(Encoding.UTF8.GetBytes("<!DOCTYPE html><html><head><title>wcs</title></head><body></body></html>"));
            await core.CallDevToolsProtocolMethodAsync("Fetch.fulfillRequest", JsonSerializer.Serialize(new
            {
                requestId = doc.RootElement.GetProperty("requestId").GetString(),
                responseCode = 200,
                responseHeaders = new[] { new { name = "Content-Type", value = "text/html; charset=utf-8" } },
                body,
            }));
        };
        await core.CallDevToolsProtocolMethodAsync("Fetch.enable", JsonSerializer.Serialize(new { patterns = new[] { new { urlPattern = uri.GetLeftPart(UriPartial.Path) + "*", requestStage = "Request" } } }));
        core.Navigate(uri.GetLeftPart(UriPartial.Path));
        await Task.WhenAny(loaded.Task, Task.Delay(10000));
        await core.CallDevToolsProtocolMethodAsync("Fetch.disable", "{}");
    }

    private void Log(string line) => OnLog?.Invoke("[wcs-webview] " + line);

    public void Dispose() => _view.Dispose();
}
