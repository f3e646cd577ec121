using System.Diagnostics;
using System.Net.Http;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using MideVio.Models;

namespace MideVio.Services;

/// <summary>
/// Detecta los medios de la página de una pestaña (un detector por pestaña): lo que registró el
/// script inyectado (window.__pdhMedia) y las fuentes de sus &lt;video&gt;/&lt;audio&gt;. Cada URL
/// se informa una vez por página. Los tamaños por calidad salen de "yt-dlp -J" cuando yt-dlp sabe
/// leer la página o el manifiesto (m3u8/mpd); el de un fichero directo, de su longitud HTTP.
/// </summary>
internal sealed class MediaDetector
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    // Devuelve [{url,title,ext,length}] sin duplicados.
    private const string ScanScript = @"(function(){
        var out = [], seen = {};
        function add(url, title, ext, len) {
            if (!url || seen[url] || url.indexOf('blob:') === 0 || url.indexOf('data:') === 0) return;
            seen[url] = 1;
            out.push({ url: url, title: title || document.title || '', ext: ext || 'Video', length: len || -1 });
        }
        (window.__pdhMedia || []).forEach(function(m) { add(m.url, m.title, m.ext, m.length); });
        document.querySelectorAll('video,audio').forEach(function(el) {
            var kind = el.tagName === 'AUDIO' ? 'Audio' : 'Video';
            add(el.currentSrc || el.src, el.title || document.title, kind);
            el.querySelectorAll('source[src]').forEach(function(s) { add(s.src, el.title || document.title, kind); });
        });
        return out;
    })();";

    private sealed record FormatInfo(int Height, bool AudioOnly, bool VideoOnly, double Tbr, long? Size);

    private readonly CoreWebView2 _core;
    private readonly List<DetectedMedia> _detected = new();
    private readonly Dictionary<DetectedMedia, List<FormatInfo>> _formats = new();
    private readonly HashSet<string> _pagesRead = new();

    // Flujos que informó el WcsSniffer en la página actual: un re-escaneo los vuelve a listar.
    private readonly List<DetectedMedia> _streams = new();

    public MediaDetector(CoreWebView2 core)
    {
        _core = core;
        core.NavigationStarting += (_, _) => { lock (_detected) _streams.Clear(); };
    }

    public string CurrentQuality { get; set; } = "best";

    public event Action<DetectedMedia>? OnMediaDetected;
    public event Action<DetectedMedia>? OnMediaUpdated;
    public event Action<string>? OnLog;

    /// <summary>Aplica la calidad elegida a los medios cuyos formatos se conocen.</summary>
    public void RefreshSizesForQuality()
    {
        foreach (var media in GetAllDetected())
        {
            if (ApplyQuality(media)) OnMediaUpdated?.Invoke(media);
        }
    }

    /// <summary>Olvida los medios de esta pestaña (nueva navegación o re-escaneo).</summary>
    public void Clear()
    {
        lock (_detected)
        {
            _detected.Clear();
            _formats.Clear();
            _pagesRead.Clear();
        }
    }

    public IEnumerable<DetectedMedia> GetAllDetected()
    {
        lock (_detected) return _detected.ToList();
    }

    /// <summary>Añade un medio encontrado por otra vía (WcsSniffer) a esta pestaña.</summary>
    public void Report(DetectedMedia media)
    {
        lock (_detected)
        {
            if (_detected.Any(d => d.Url == media.Url)) return;
            _detected.Add(media);
        }
        OnMediaDetected?.Invoke(media);
    }

    /// <summary>Un flujo del WcsSniffer: se informa ahora y en cada re-escaneo de esta página.</summary>
    public void ReportStream(DetectedMedia media)
    {
        lock (_detected) _streams.Add(media);
        Report(media);
    }

    /// <summary>
    /// Escanea la página. Con silent (sondeo en segundo plano) no escribe en el log si no hay nada
    /// nuevo.
    /// </summary>
    public async Task DetectMediaOnPageAsync(bool silent)
    {
        List<DetectedMedia> streams;
        lock (_detected) streams = _streams.ToList();
        foreach (var stream in streams) Report(stream);
        var found = new List<DetectedMedia>();
        var page = _core.Source;
        using (var doc = JsonDocument.Parse(await _core.ExecuteScriptAsync(ScanScript)))
        {
            if (doc.RootElement.ValueKind == JsonValueKind.Array)
            {
                foreach (var m in doc.RootElement.EnumerateArray())
                {
                    var url = m.GetProperty("url").GetString() ?? "";
                    if (IsKnown(url) || found.Any(f => f.Url == url)) continue;
                    var kind = m.GetProperty("ext").GetString() ?? "Video";
                    long length = m.TryGetProperty("length", out var l) && l.ValueKind == JsonValueKind.Number ? l.GetInt64() : -1;
                    var title = m.GetProperty("title").GetString();
                    found.Add(new DetectedMedia
                    {
                        Url = url,
                        Title = string.IsNullOrWhiteSpace(title) ? FileName(url) : title!,
                        Type = kind,
                        Format = Extension(url) ?? kind.ToLowerInvariant(),
                        SourcePage = page,
                        FileSize = length > 0 ? length : null,
                    });
                }
            }
        }

        // La propia página, si es de un sitio que yt-dlp sabe leer (sin el extractor genérico).
        bool readPage;
        lock (_detected) readPage = IsHttp(page) && Extension(page) == null && _pagesRead.Add(page);
        if (readPage && !IsKnown(page))
        {
            var info = await ReadFormatsAsync(page, generic: false);
            if (info != null)
            {
                var media = new DetectedMedia { Url = page, Title = info.Value.title, Type = "Video", Format = info.Value.ext, SourcePage = page };
                lock (_detected) _formats[media] = info.Value.formats;
                ApplyQuality(media);
                found.Add(media);
                OnLog?.Invoke($"[DETECT] yt-dlp reconoce la página: {info.Value.title} ({info.Value.formats.Count} formatos)");
            }
        }

        foreach (var media in found) Report(media);
        if (found.Count > 0 || !silent)
            OnLog?.Invoke($"[DETECT] {found.Count} medio(s) nuevo(s) en {page}");

        foreach (var media in found)
        {
            bool updated;
            lock (_detected) updated = _formats.ContainsKey(media);
            if (updated || !IsHttp(media.Url)) continue;
            if (Extension(media.Url) is "m3u8" or "mpd")
            {
                // Manifiesto: sus variantes dan las calidades (y tamaños, si se conocen).
                var info = await ReadFormatsAsync(media.Url, generic: true);
                if (info == null) continue;
                lock (_detected) _formats[media] = info.Value.formats;
                if (ApplyQuality(media)) OnMediaUpdated?.Invoke(media);
            }
            else
            {
                // La longitud HTTP es exacta; la del script de la página puede incluir cabeceras.
                var size = await ContentLengthAsync(media.Url);
                if (size == null) continue;
                media.FileSize = size;
                OnMediaUpdated?.Invoke(media);
            }
        }
    }

    private bool IsKnown(string url)
    {
        lock (_detected) return string.IsNullOrEmpty(url) || _detected.Any(d => d.Url == url);
    }

    /// <summary>
    /// Elige el formato de la calidad actual: "audio" el mejor sólo-audio; si no, el de mayor
    /// altura que no pase de la pedida (o el menor que haya). Sin alturas ni sólo-audio (una
    /// playlist de variante HLS) queda "best" sin tamaño. Devuelve false sin formatos.
    /// </summary>
    private bool ApplyQuality(DetectedMedia media)
    {
        List<FormatInfo>? formats;
        lock (_detected) _formats.TryGetValue(media, out formats);
        if (formats == null || formats.Count == 0) return false;

        var audio = formats.Where(f => f.AudioOnly).OrderByDescending(f => f.Size ?? 0).ThenByDescending(f => f.Tbr).FirstOrDefault();
        var videos = formats.Where(f => !f.AudioOnly && f.Height > 0).ToList();
        if (CurrentQuality == "audio" || videos.Count == 0)
        {
            media.Quality = CurrentQuality == "audio" || audio != null ? "audio" : "best";
            media.FileSize = audio?.Size;
            return true;
        }
        int max = CurrentQuality.EndsWith("p") && int.TryParse(CurrentQuality.TrimEnd('p'), out var h) ? h : int.MaxValue;
        var pick = videos.Where(f => f.Height <= max).OrderByDescending(f => f.Height).ThenByDescending(f => f.Size ?? 0).FirstOrDefault()
                   ?? videos.OrderBy(f => f.Height).First();
        media.Quality = pick.Height + "p";
        // Un formato sólo-vídeo se descarga junto al mejor audio.
        media.FileSize = pick.Size.HasValue && pick.VideoOnly && audio?.Size != null ? pick.Size + audio.Size : pick.Size;
        return true;
    }

    /// <summary>Ejecuta "yt-dlp -J" sobre la URL y lee el título y los formatos; null si no la reconoce.</summary>
    private static async Task<(string title, string ext, List<FormatInfo> formats)?> ReadFormatsAsync(string url, bool generic)
    {
        var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tools", "yt-dlp.exe");
        if (!File.Exists(exe)) return null;
        return await Task.Run(() =>
        {
            try
            {
                var psi = new ProcessStartInfo(exe, "-J --no-warnings --no-playlist " + (generic ? "" : "--ies default,-generic ") + "\"" + url + "\"")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true,
                };
                JsRuntime.PutFirstOnPath(psi);
                using var p = Process.Start(psi)!;
                ProcessJobObject.Instance.AssignProcess(p);
                var errTask = p.StandardError.ReadToEndAsync();
                var json = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                _ = errTask.Result;
                if (p.ExitCode != 0 || string.IsNullOrWhiteSpace(json)) return ((string, string, List<FormatInfo>)?)null;

                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                double duration = Number(root, "duration") ?? 0;
                var formats = new List<FormatInfo>();
                if (root.TryGetProperty("formats", out var fs) && fs.ValueKind == JsonValueKind.Array)
                {
                    foreach (var f in fs.EnumerateArray())
                    {
                        string vcodec = Text(f, "vcodec") ?? "", acodec = Text(f, "acodec") ?? "";
                        double tbr = Number(f, "tbr") ?? 0;
                        var size = Number(f, "filesize") ?? Number(f, "filesize_approx") ?? (tbr > 0 && duration > 0 ? tbr * 1000 / 8 * duration : (double?)null);
                        formats.Add(new FormatInfo((int)(Number(f, "height") ?? 0), vcodec == "none" && acodec != "none",
                            acodec == "none" && vcodec != "none", tbr, size.HasValue ? (long)size.Value : null));
                    }
                }
                return (Text(root, "title") ?? url, Text(root, "ext") ?? "mp4", formats);
            }
            catch { return null; }
        });
    }

    private static async Task<long?> ContentLengthAsync(string url)
    {
        try
        {
            using var resp = await Http.SendAsync(new HttpRequestMessage(HttpMethod.Head, url));
            return resp.IsSuccessStatusCode ? resp.Content.Headers.ContentLength : null;
        }
        catch { return null; }
    }

    private static double? Number(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : null;

    private static string? Text(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static bool IsHttp(string url) =>
        url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || url.StartsWith("https://", StringComparison.OrdinalIgnoreCase);

    /// <summary>Extensión de medio de la ruta de la URL (mp4, m3u8…), o null.</summary>
    private static string? Extension(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return null;
        var ext = Path.GetExtension(u.AbsolutePath).TrimStart('.').ToLowerInvariant();
        return ext is "mp4" or "webm" or "m3u8" or "mpd" or "ogv" or "mkv" or "avi" or "mov" or "flv" or "opus" or "mp3" or "m4a" or "ogg" or "wav" ? ext : null;
    }

    private static string FileName(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u) && Path.GetFileName(u.AbsolutePath) is { Length: > 0 } name ? name : url;
}
