using MideVio.Models;

namespace MideVio.Services;

/// <summary>Cola de descargas con yt-dlp/ffmpeg y su post-proceso (transcripción, traducción).</summary>
internal sealed class DownloadService
{
    private readonly string _outputDirectory;
    private readonly string? _openRouterApiKey;
    private readonly string _openRouterModel;
    private readonly int _maxConcurrentDownloads;
    private readonly string? _cookiesFromBrowser;
    private readonly string _transcribeBackend;
    private readonly string _whisperModelVariant;
    private readonly string _whisperLanguage;
    private readonly string? _whisperBackendOverride;
    private readonly int _whisperGpuDevice;

    public DownloadService(string outputDirectory, string? openRouterApiKey, string openRouterModel,
        int maxConcurrentDownloads, string? cookiesFromBrowser, string transcribeBackend,
        string whisperModelVariant, string whisperLanguage, string? whisperBackendOverride, int whisperGpuDevice)
    {
        _outputDirectory = outputDirectory;
        _openRouterApiKey = openRouterApiKey;
        _openRouterModel = openRouterModel;
        _maxConcurrentDownloads = Math.Max(1, maxConcurrentDownloads);
        _cookiesFromBrowser = cookiesFromBrowser;
        _transcribeBackend = transcribeBackend;
        _whisperModelVariant = whisperModelVariant;
        _whisperLanguage = whisperLanguage;
        _whisperBackendOverride = whisperBackendOverride;
        _whisperGpuDevice = whisperGpuDevice;
    }

    /// <summary>Graba un directo WCS WebRTC: (handshake, salida, ct, log, progreso) → código de salida.</summary>
    public Func<Dictionary<string, string>?, string, CancellationToken, Action<string>, Action<string>, Task<int>>? WcsWebrtcRecordDelegate { get; set; }

    public event Action<DownloadItem?, string>? OnStatusChanged;
    public event Action<DownloadItem>? OnCompleted;
    public event Action<DownloadItem, string>? OnError;
    public event Action<DownloadItem, string>? OnWarning;
    public event Action<string>? OnCookiesUnavailable;

    public static string MapErrorToFriendly(string rawError) => rawError;

    public Task EnqueueDownloadAsync(DownloadItem item) => throw new NotImplementedException();

    public Task EnqueueTranscribeOnlyAsync(DownloadItem item, CancellationToken ct = default) => throw new NotImplementedException();

    public Task StartLocalTranscribe(string path, string? targetLanguage, string? sourceLanguage) => throw new NotImplementedException();

    public void CancelDownload(DownloadItem item) => throw new NotImplementedException();

    public void CleanupCompletedCts(IEnumerable<DownloadItem> items) { }
}
