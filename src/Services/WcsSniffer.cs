/*
 * Watches Chrome DevTools Protocol Network events of a WebView2 and tracks each WebSocket by
 * request id in _states. Creation stores the URL, the handshake adds the Origin header, and sent
 * text frames that are JSON objects with a "message" field are kept in order until a "play" or
 * "playStream" message arrives. That frame triggers one DetectedMedia per socket, carrying the
 * endpoint, origin, all client frames and the play position. When a stream name is found, it also
 * starts a background search for a working RTMP URL through a bundled ffmpeg. Sockets are removed
 * from _states when closed, and handlers swallow their own exceptions.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using MideVio.Models;

namespace MideVio.Services;

/// <summary>
/// Detects WCS WebRTC streams by watching WebSocket traffic through the
/// DevTools protocol. Records the endpoint URL, the Origin header and the
/// client frames up to the play message, and reports them as a detected stream.
/// </summary>
public class WcsSniffer
{
    private readonly CoreWebView2 _webView;
    /// <summary>
    /// Set only after Network.enable succeeds, and exposed through Enabled.
    /// </summary>
    private bool _enabled;

    public event Action<DetectedMedia>? OnWcsDetected;
    public event Action<string>? OnLog;

    /// <summary>
    /// Exceptions thrown by subscribers are swallowed, so logging never breaks an event handler.
    /// </summary>
    private void Log(string msg) { try { OnLog?.Invoke("[WCS-sniff] " + msg); } catch { } }

    /// <summary>
    /// Per-socket record created in OnSocketCreated and filled in by the handshake and frame
    /// handlers.
    /// </summary>
    private sealed class WsState
    {
        public string Url = "";
        public string Origin = "";
        public List<string> ClientFrames = new();   // raw JSON frames we sent, in order
        public int PlayStreamIndex = -1;            // index of the play frame
        /// <summary>
        /// Once set, later sent frames on the socket are only logged, not stored.
        /// </summary>
        public bool Emitted;
    }

    /// <summary>
    /// Keyed by the CDP requestId; events for ids never seen in webSocketCreated are ignored.
    /// </summary>
    private readonly ConcurrentDictionary<string, WsState> _states = new();

    public WcsSniffer(CoreWebView2 webView)
    {
        _webView = webView;
        // InitAsync is not awaited, so the constructor returns before CDP is enabled, and sockets
        // created before the subscriptions are in place are not tracked.
        InitAsync();
    }

    private async Task InitAsync()
    {
        try
        {
            // The Network domain has to be enabled before CDP emits any of the webSocket events
            // subscribed below.
            await _webView.CallDevToolsProtocolMethodAsync("Network.enable", "{}");
            _enabled = true;
            Log("CDP Network.enable OK — listening for WebSocket handshakes");

            Subscribe("Network.webSocketCreated", OnSocketCreated);
            Subscribe("Network.webSocketWillSendHandshakeRequest", OnHandshakeRequest);
            Subscribe("Network.webSocketFrameSent", OnFrameSent);
            Subscribe("Network.webSocketFrameReceived", OnFrameReceived);
            Subscribe("Network.webSocketClosed", OnSocketClosed);
        }
        catch (Exception ex)
        {
            Log("init FAILED: " + ex.Message);
        }
    }

    private void Subscribe(string evt, Action<JsonElement> handler)
    {
        try
        {
            // Each event's JSON parameters are parsed and the root is cloned, so the element stays
            // valid after the document is disposed.
            _webView.GetDevToolsProtocolEventReceiver(evt).DevToolsProtocolEventReceived += (s, e) =>
            {
                try
                {
                    using var doc = JsonDocument.Parse(e.ParameterObjectAsJson);
                    handler(doc.RootElement.Clone());
                }
                catch { }
            };
        }
        catch (Exception ex)
        {
            Log($"Subscribe({evt}) FAILED: " + ex.Message);
        }
    }

    private void OnSocketCreated(JsonElement p)
    {
        // Both requestId and url must be present and non-empty; a repeated id replaces the earlier
        // state.
        if (!p.TryGetProperty("requestId", out var idE) || !p.TryGetProperty("url", out var urlE))
            return;
        var id = idE.GetString() ?? "";
        var url = urlE.GetString() ?? "";
        if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(url)) return;
        _states[id] = new WsState { Url = url };
        Log($"WS opened id={ShortId(id)} url={url}");
    }

    private void OnHandshakeRequest(JsonElement p)
    {
        if (!p.TryGetProperty("requestId", out var idE)) return;
        var id = idE.GetString() ?? "";
        // Handshakes for untracked sockets are ignored.
        if (!_states.TryGetValue(id, out var st)) return;

        // Capture the Origin header of the handshake.
        if (p.TryGetProperty("request", out var req) &&
            req.TryGetProperty("headers", out var headers))
        {
            // Header names are matched case-insensitively, and only the first Origin found is
            // kept.
            foreach (var prop in headers.EnumerateObject())
            {
                if (prop.Name.Equals("Origin", StringComparison.OrdinalIgnoreCase))
                {
                    st.Origin = prop.Value.GetString() ?? "";
                    break;
                }
            }
        }
    }

    private void OnFrameSent(JsonElement p) => HandleFrame(p, sent: true);
    private void OnFrameReceived(JsonElement p) => HandleFrame(p, sent: false);

    private void HandleFrame(JsonElement p, bool sent)
    {
        if (!p.TryGetProperty("requestId", out var idE)) return;
        var id = idE.GetString() ?? "";
        if (!_states.TryGetValue(id, out var st)) return;

        if (!p.TryGetProperty("response", out var resp)) return;
        if (!resp.TryGetProperty("payloadData", out var payloadE)) return;
        // A frame without an opcode is still processed; one with an opcode other than 1 is
        // skipped.
        if (resp.TryGetProperty("opcode", out var opE) && opE.GetInt32() != 1) return;  // text only

        var text = payloadE.GetString();
        // Cheap filters run before JSON parsing: empty or very short payloads go first, then
        // anything not starting with '{' or lacking the literal "message" key.
        if (string.IsNullOrEmpty(text) || text.Length < 4) return;

        // WCS frames look like: {"message":"...", ...}
        if (text[0] != '{' || text.IndexOf("\"message\"", StringComparison.Ordinal) < 0) return;

        string? messageType;
        try
        {
            // Frames that fail to parse, or whose message is missing or not a string, are dropped
            // without logging.
            using var doc = JsonDocument.Parse(text);
            if (!doc.RootElement.TryGetProperty("message", out var msgE)) return;
            messageType = msgE.GetString();
        }
        catch { return; }

        if (string.IsNullOrEmpty(messageType)) return;

        if (sent)
        {
            if (st.Emitted)
            {
                // Already detected this socket.
                Log($"sent (post-detect) on {ShortHost(st.Url)}: {messageType} ({text.Length}b)");
                return;
            }
            // Frames are stored in send order, including the play frame itself, so PlayStreamIndex
            // points at it.
            st.ClientFrames.Add(text);
            Log($"sent on {ShortHost(st.Url)}: {messageType} ({text.Length}b)");

            // Emit detection on the play/playStream message.
            if (messageType == "playStream" || messageType == "play")
            {
                // For example, after three earlier stored frames the play frame is the fourth,
                // which gives index 3.
                st.PlayStreamIndex = st.ClientFrames.Count - 1;
                // Set before EmitDetection, so a later play on this socket is only logged and does
                // not cause a second detection.
                st.Emitted = true;
                EmitDetection(st, text);
            }
        }
        else
        {
            // server → client.
            Log($"recv on {ShortHost(st.Url)}: {messageType}");
        }
    }

    private void OnSocketClosed(JsonElement p)
    {
        if (!p.TryGetProperty("requestId", out var idE)) return;
        var id = idE.GetString() ?? "";
        // Removal discards the stored frames; a close for an unknown id logs nothing.
        if (_states.TryRemove(id, out var st))
            Log($"WS closed id={ShortId(id)} (had {st.ClientFrames.Count} client frames, emitted={st.Emitted})");
    }

    private void EmitDetection(WsState st, string playFramePayload)
    {
        try
        {
            // Extract the stream name from the play frame.
            string streamName = ExtractStreamName(playFramePayload);
            // The page address is read when the play frame arrives.
            var pageUrl = _webView.Source?.ToString() ?? "";

            string niceName = string.IsNullOrEmpty(streamName) ? "WebRTC stream — " + ShortHost(st.Url) : "WebRTC: " + streamName;

            // A new GUID in the query makes every detection URL unique, even for the same host and
            // stream name.
            var stableUrl = $"wcs-webrtc://{ShortHost(st.Url)}/{streamName}?sid={Guid.NewGuid():N}";

            // Collect the client frames into a JSON array for Extra.
            var extraPayload = new System.Text.StringBuilder();
            extraPayload.Append('[');
            for (int i = 0; i < st.ClientFrames.Count; i++)
            {
                if (i > 0) extraPayload.Append(',');
                extraPayload.Append(st.ClientFrames[i]);
            }
            extraPayload.Append(']');

            var media = new DetectedMedia
            {
                Url = stableUrl,
                Title = niceName,
                Type = "stream",
                Format = "wcs-webrtc",
                SourcePage = pageUrl,
                Extra = new Dictionary<string, string>
                {
                    ["wss_url"]      = st.Url,
                    ["origin"]       = st.Origin,
                    ["client_frames"]= extraPayload.ToString(),
                    ["play_index"]   = st.PlayStreamIndex.ToString(),
                    ["stream_name"]  = streamName,
                    ["page_url"]     = pageUrl,
                },
            };

            Log($"DETECTED wcs-webrtc stream='{streamName}' frames={st.ClientFrames.Count} play_index={st.PlayStreamIndex} wss={st.Url}");
            // Invoked synchronously, before any RTMP probing starts.
            OnWcsDetected?.Invoke(media);

            // Fire-and-forget: probe alternate RTMP endpoints.
            if (!string.IsNullOrEmpty(streamName))
            {
                // Without a stream name no RTMP path can be built, so probing only runs when one
                // was found.
                _ = Task.Run(() => ProbeAndEmitRtmpAsync(st, streamName, pageUrl));
            }
        }
        catch (Exception ex)
        {
            Log("EmitDetection FAILED: " + ex.Message);
        }
    }

    /// <summary>
    /// Probes RTMP endpoints on the WebSocket host (and on an alternate host
    /// when the host name starts with "cc") and reports the first one that
    /// opens as an extra detection.
    /// </summary>
    private async Task ProbeAndEmitRtmpAsync(WsState st, string streamName, string pageUrl)
    {
        try
        {
            string wssHost;
            // A socket URL that cannot be parsed ends the probe silently.
            try { wssHost = new Uri(st.Url).Host; }
            catch { return; }

            // A host starting with "cc" also gets a variant with those two letters replaced by a
            // single "c", e.g. "cc12" becomes "c12".
            string? altHost = wssHost.StartsWith("cc") ? "c" + wssHost[2..] : null;
            // ffmpeg is looked up only under tools/ffmpeg beside the application; without it
            // nothing is probed.
            var ffmpeg = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tools", "ffmpeg", "ffmpeg.exe");
            if (!File.Exists(ffmpeg))
            {
                Log("RTMP probe skipped — ffmpeg not bundled");
                return;
            }

            var apps = new[] { "main", "live", "vod" };
            var hosts = altHost is null
                ? new[] { wssHost }
                : new[] { wssHost, altHost };

            // Up to six candidates (two hosts times three app names) are tried in order on port
            // 1935, and the first that passes ends the search, so at most one RTMP detection is
            // emitted per socket.
            foreach (var host in hosts)
            foreach (var app in apps)
            {
                var rtmpUrl = $"rtmp://{host}:1935/{app}/{streamName}";
                Log($"RTMP probe: {rtmpUrl}");
                if (await ProbeRtmpAsync(rtmpUrl, ffmpeg))
                {
                    Log($"RTMP probe SUCCESS — emitting alternate detection: {rtmpUrl}");
                    // This detection carries no Extra data.
                    OnWcsDetected?.Invoke(new DetectedMedia
                    {
                        Url = rtmpUrl,
                        Title = $"RTMP: {streamName}",
                        Type = "stream",
                        Format = "wowza-rtmp",
                        SourcePage = pageUrl,
                    });
                    return;
                }
            }

            Log($"RTMP probe: no working candidates found for stream '{streamName}'");
        }
        catch (Exception ex)
        {
            Log("RTMP probe failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Success means ffmpeg exited with code 0 within 8 seconds and its stderr contains neither of
    /// the two connection-failure phrases.
    /// </summary>
    private static async Task<bool> ProbeRtmpAsync(string url, string ffmpegPath)
    {
        try
        {
            // Open the input and copy 0.5 s; -rw_timeout is in microseconds.
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = ffmpegPath,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            };
            // Arguments go in one at a time through ArgumentList, so the URL stays a single
            // argument; 5000000 gives a 5 s I/O timeout, shorter than the 8 s limit below.
            foreach (var arg in new[] { "-hide_banner", "-loglevel", "error", "-rw_timeout", "5000000", "-i", url, "-t", "0.5", "-c", "copy", "-f", "null", "-" })
                psi.ArgumentList.Add(arg);
            using var p = System.Diagnostics.Process.Start(psi);
            if (p is null) return false;
            ProcessJobObject.Instance.AssignProcess(p);
            // stderr is read from the start, alongside the wait, so the whole output is available
            // once the process exits.
            var stderrTask = p.StandardError.ReadToEndAsync();
            using var killCts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            try { await p.WaitForExitAsync(killCts.Token); }
            catch { try { p.Kill(entireProcessTree: true); } catch { } return false; }
            var stderr = await stderrTask;
            return p.ExitCode == 0 &&
                   !stderr.Contains("Error opening input", StringComparison.OrdinalIgnoreCase) &&
                   !stderr.Contains("Connection to tcp", StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    /// <summary>
    /// Returns the name of the first data entry, or "" when data is missing, empty or not an array,
    /// when the name is not a string, or when the JSON is invalid.
    /// </summary>
    private static string ExtractStreamName(string playFrameJson)
    {
        // {"message":"play","data":[{"name":"<stream>", ...}]}
        try
        {
            using var doc = JsonDocument.Parse(playFrameJson);
            if (doc.RootElement.TryGetProperty("data", out var data) &&
                data.ValueKind == JsonValueKind.Array && data.GetArrayLength() > 0)
            {
                var first = data[0];
                if (first.ValueKind == JsonValueKind.Object &&
                    first.TryGetProperty("name", out var nameE))
                    return nameE.GetString() ?? "";
            }
        }
        catch { }
        return "";
    }

    private static string ShortHost(string wssUrl)
    {
        // Falls back to "wcs" when the URL cannot be parsed, so log lines and titles still get a
        // host part.
        try { return new Uri(wssUrl).Host; } catch { return "wcs"; }
    }
    /// <summary>
    /// Cuts ids to 12 characters for logs; shorter ids are returned whole.
    /// </summary>
    private static string ShortId(string id) => id.Length <= 12 ? id : id[..12];

    /// <summary>
    /// True only after Network.enable succeeded; a failed subscription does not reset it.
    /// </summary>
    public bool Enabled => _enabled;
}
