using System.IO.Compression;

namespace MideVio.Services;

/// <summary>
/// Motor whisper.cpp local (build CPU o CUDA, de las releases de whisper.cpp) y sus modelos GGML,
/// en LocalApplicationData/MideVio/whisper.
/// </summary>
internal sealed class WhisperService
{
    public enum HwBackend { Cpu, Cuda }

    private const string Release = "https://github.com/ggml-org/whisper.cpp/releases/download/v1.7.6/";
    private const string Models = "https://huggingface.co/ggerganov/whisper.cpp/resolve/main/";

    private static readonly Lazy<WhisperService> _instance = new(() => new WhisperService());
    public static WhisperService Instance => _instance.Value;

    private WhisperService() { }

    private static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MideVio", "whisper");
    private static string BinDir => Path.Combine(Root, "bin");
    private static string BuildMarker => Path.Combine(BinDir, "build.txt");

    public static string ModelFile(string variant) => variant == "f16" ? "ggml-large-v3-turbo.bin" : $"ggml-large-v3-turbo-{variant}.bin";

    public static string ModelPath(string variant) => Path.Combine(Root, "models", ModelFile(variant));

    /// <summary>El ejecutable del motor instalado, o null.</summary>
    public static string? EnginePath() =>
        Directory.Exists(BinDir) ? Directory.GetFiles(BinDir, "whisper-cli.exe", SearchOption.AllDirectories).FirstOrDefault() : null;

    /// <summary>Ruta base (sin extensión) de los .srt/.txt que Whisper escribe junto al medio.</summary>
    public static string SanitizeWhisperBase(string mediaPath)
    {
        var name = new string(Path.GetFileNameWithoutExtension(mediaPath).Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
        return Path.Combine(Path.GetDirectoryName(Path.GetFullPath(mediaPath))!, name);
    }

    public bool IsReady(string variant) => InstalledBuild().HasValue && EnginePath() != null && File.Exists(ModelPath(variant));

    public HwBackend? InstalledBuild()
    {
        try { return File.Exists(BuildMarker) && Enum.TryParse(File.ReadAllText(BuildMarker).Trim(), true, out HwBackend b) ? b : null; }
        catch { return null; }
    }

    /// <summary>Borra el motor (no los modelos); se reinstala según el motor elegido.</summary>
    public void RemoveBinary()
    {
        if (Directory.Exists(BinDir)) Directory.Delete(BinDir, true);
    }

    /// <summary>"cuda"/"cpu" mandan; si no, CUDA cuando hay driver NVIDIA.</summary>
    public HwBackend DetectBackend(string? backendOverride) => backendOverride?.ToLowerInvariant() switch
    {
        "cuda" => HwBackend.Cuda,
        "cpu" => HwBackend.Cpu,
        _ => GpuDetector.HasNvidiaDriver() ? HwBackend.Cuda : HwBackend.Cpu,
    };

    /// <summary>Descarga el motor de ese build (si falta o es otro) y el modelo de la variante.</summary>
    public async Task EnsureInstalledAsync(string variant, HwBackend backend, Action<string, int> progress, CancellationToken ct)
    {
        if (InstalledBuild() != backend || EnginePath() == null)
        {
            var asset = backend == HwBackend.Cuda ? "whisper-cublas-12.4.0-bin-x64.zip" : "whisper-bin-x64.zip";
            var zip = Path.Combine(Root, asset);
            await HostMirror.DownloadFileAsync(Release + asset, zip, (done, total) => progress("Whisper " + backend, Percent(done, total)), ct).ConfigureAwait(false);
            RemoveBinary();
            ZipFile.ExtractToDirectory(zip, BinDir);
            File.Delete(zip);
            File.WriteAllText(BuildMarker, backend.ToString());
        }
        if (!File.Exists(ModelPath(variant)))
        {
            await HostMirror.DownloadFileAsync(Models + ModelFile(variant), ModelPath(variant),
                (done, total) => progress(ModelFile(variant), Percent(done, total)), ct).ConfigureAwait(false);
        }
        progress(ModelFile(variant), 100);
    }

    private static int Percent(long done, long? total) => total > 0 ? (int)(done * 100 / total.Value) : 0;
}
