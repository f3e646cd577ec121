using Microsoft.Web.WebView2.Core;
using MideVio.Models;

namespace MideVio.Services;

/// <summary>Detecta los medios de la página de una pestaña (un detector por pestaña).</summary>
internal sealed class MediaDetector
{
    private readonly CoreWebView2 _core;
    private readonly List<DetectedMedia> _detected = new();

    public MediaDetector(CoreWebView2 core) => _core = core;

    public string CurrentQuality { get; set; } = "best";

    public event Action<DetectedMedia>? OnMediaDetected;
    public event Action<DetectedMedia>? OnMediaUpdated;
    public event Action<string>? OnLog;

    public void RefreshSizesForQuality() => throw new NotImplementedException();

    /// <summary>Olvida los medios de esta pestaña (nueva navegación o re-escaneo).</summary>
    public void Clear()
    {
        lock (_detected) _detected.Clear();
    }

    public Task DetectMediaOnPageAsync(bool silent) => throw new NotImplementedException();

    public IEnumerable<DetectedMedia> GetAllDetected()
    {
        lock (_detected) return _detected.ToList();
    }
}
