using System.Diagnostics;
using MideVio.Services;

namespace MideVio.Models;

/// <summary>
/// Estado de una fila de la cola. Queued/Queuing y Failed/Error son el mismo estado con dos
/// nombres (el código usa ambos), por eso comparten valor.
/// </summary>
public enum DownloadStatus
{
    Queuing,
    Queued = Queuing,
    Preparing,
    Downloading,
    Paused,
    Converting,
    Transcribing,
    Translating,
    Cancelling,
    Cancelled,
    Completed,
    Error,
    Failed = Error,
}

public enum MediaType { Remote, Local }

/// <summary>
/// Una fila del grid de descargas. Se modifica desde la UI y desde hilos de trabajo. Las filas
/// virtuales (modelo, traducción) guardan un porcentaje en DownloadedBytes con TotalBytes = 100.
/// </summary>
public class DownloadItem : IDisposable
{
    private readonly Stopwatch _elapsed = Stopwatch.StartNew();

    public string Url { get; set; } = "";
    public string Title { get; set; } = "";
    public string Format { get; set; } = "";
    public string Quality { get; set; } = "best";
    public bool ExtractAudio { get; set; }
    public bool AudioOnlyStrict { get; set; }
    public bool DownloadSubtitles { get; set; }
    public bool TranscribeAudio { get; set; }
    public bool IsTranscribeOnly { get; set; }
    public bool IsModelDownload { get; set; }
    public string? SourceLanguage { get; set; }
    public string? TargetLanguage { get; set; }
    public string? SubtitleLanguage { get; set; }
    public string? SubtitlePath { get; set; }
    public Dictionary<string, string>? Extra { get; set; }
    public MediaType MediaType { get; set; }
    public Func<string?, string?, Task>? RetranscribeAction { get; set; }

    public DownloadStatus Status { get; set; }
    public string? Phase { get; set; }
    public string? ErrorMessage { get; set; }
    public CancellationTokenSource? Cts { get; set; }
    /// <summary>Al cancelarse, sus ficheros a medias se borran ("Detener todo" → No).</summary>
    public bool DiscardPartials { get; set; }

    public string? OutputPath { get; set; }
    public string? AudioPath { get; set; }
    public string? TranslationSrtPath { get; set; }
    public string? TranslationTxtPath { get; set; }

    public long DownloadedBytes { get; set; }
    public long TotalBytes { get; set; }
    public double BytesPerSecond { get; set; }
    public TimeSpan? YtDlpEta { get; set; }
    public DateTime? CompletedAt { get; set; }
    public DateTime LastLoggedModelProgress { get; set; }
    public string? LastLoggedModelProgressLine { get; set; }

    /// <summary>Directos (WebRTC / RTMP): se pueden detener desde el menú contextual.</summary>
    public bool IsStream => Format is "wcs-webrtc" or "wowza-rtmp"
        || Url.StartsWith("rtmp", StringComparison.OrdinalIgnoreCase);

    public double ProgressPercent => TotalBytes > 0 ? Math.Clamp(DownloadedBytes * 100.0 / TotalBytes, 0, 100) : 0;

    private bool IsActive => Status is DownloadStatus.Queuing or DownloadStatus.Preparing or DownloadStatus.Downloading
        or DownloadStatus.Converting or DownloadStatus.Transcribing or DownloadStatus.Translating;

    /// <summary>Texto de la columna Estado: la fase si la hay, y el reloj mientras la fila trabaja.</summary>
    public string StatusText
    {
        get
        {
            string text = Status switch
            {
                DownloadStatus.Completed => Strings.Translate("phase.completed"),
                DownloadStatus.Cancelled => Strings.Translate("phase.cancelled"),
                DownloadStatus.Error => !string.IsNullOrEmpty(ErrorMessage) ? Strings.TranslateFormat("phase.error", ErrorMessage!)
                    : !string.IsNullOrEmpty(Phase) ? Phase! : Strings.Translate("phase.error_short"),
                _ when !string.IsNullOrEmpty(Phase) => Phase!,
                DownloadStatus.Queuing => Strings.Translate("phase.queuing"),
                DownloadStatus.Cancelling => Strings.Translate("phase.cancelling"),
                DownloadStatus.Converting => Strings.Translate("phase.convert_video"),
                DownloadStatus.Transcribing => Strings.Translate("phase.transcribe"),
                DownloadStatus.Translating => Strings.TranslateFormat("phase.translate", TargetLanguage ?? ""),
                _ => Strings.Translate(ExtractAudio ? "phase.dl_audio" : "phase.dl_video"),
            };
            return IsActive && _elapsed.IsRunning && Status != DownloadStatus.Queuing
                ? $"{text} · {FormatTime(_elapsed.Elapsed)}"
                : text;
        }
    }

    public string SpeedText => Status == DownloadStatus.Downloading && BytesPerSecond > 0 && TotalBytes != 100
        ? MainForm.FormatBytes((long)BytesPerSecond) + "/s" : "";

    /// <summary>Prefiere la ETA que informa yt-dlp; si no, la estima con la velocidad.</summary>
    public string ETA
    {
        get
        {
            if (Status != DownloadStatus.Downloading) return "";
            if (YtDlpEta.HasValue) return FormatTime(YtDlpEta.Value);
            if (BytesPerSecond <= 0 || TotalBytes <= DownloadedBytes) return "";
            return FormatTime(TimeSpan.FromSeconds((TotalBytes - DownloadedBytes) / BytesPerSecond));
        }
    }

    public string FileSizeText => TotalBytes > 0 && TotalBytes != 100 ? MainForm.FormatBytes(TotalBytes) : "";

    public void RestartElapsed() => _elapsed.Restart();

    public void StopElapsed() => _elapsed.Stop();

    public void MarkCompleted()
    {
        Status = DownloadStatus.Completed;
        CompletedAt = DateTime.Now;
        StopElapsed();
    }

    /// <summary>Velocidad media desde el último RestartElapsed.</summary>
    public double ComputeSpeedBytesPerSec()
    {
        double secs = _elapsed.Elapsed.TotalSeconds;
        return secs > 0 ? DownloadedBytes / secs : 0;
    }

    public void Dispose()
    {
        Cts?.Dispose();
        Cts = null;
    }

    private static string FormatTime(TimeSpan t) =>
        t.TotalHours >= 1 ? $"{(int)t.TotalHours}:{t.Minutes:00}:{t.Seconds:00}" : $"{t.Minutes}:{t.Seconds:00}";
}
