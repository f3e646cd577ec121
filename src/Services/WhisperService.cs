namespace MideVio.Services;

/// <summary>Motor whisper.cpp local (build CPU o CUDA) y sus modelos GGML.</summary>
internal sealed class WhisperService
{
    public enum HwBackend { Cpu, Cuda }

    private static readonly Lazy<WhisperService> _instance = new(() => new WhisperService());
    public static WhisperService Instance => _instance.Value;

    private WhisperService() { }

    /// <summary>Ruta base (sin extensión) de los .srt/.txt que Whisper escribe junto al medio.</summary>
    public static string SanitizeWhisperBase(string mediaPath) => throw new NotImplementedException();

    public bool IsReady(string variant) => throw new NotImplementedException();

    public HwBackend? InstalledBuild() => throw new NotImplementedException();

    public void RemoveBinary() => throw new NotImplementedException();

    public HwBackend DetectBackend(string? backendOverride) => throw new NotImplementedException();

    public Task EnsureInstalledAsync(string variant, HwBackend backend, Action<string, int> progress, CancellationToken ct)
        => throw new NotImplementedException();
}
