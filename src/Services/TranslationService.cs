/*
 * Keeps one shared NLLB translator and sends SRT files and single strings either to a local ONNX
 * session or, when the backend setting is "openrouter", to OpenRouterTranslator one text at a
 * time. EnsureTranslatorReady runs before every translation. It downloads the model when it is
 * missing, loads the session lazily, or reloads it through RestartIfSettingsChangedAsync when the
 * backend or GPU device in the settings differs from the one recorded at load time. The
 * SemaphoreSlim guards both loading or disposing the session and each use of it, so a reload
 * cannot dispose a session in the middle of a translation. BackendRestarting and BackendActive
 * report these transitions.
 */
using Microsoft.ML.OnnxRuntime;
using MideVio.Models;
using MideVio.Services.Translation;
using System.IO;
using System.Runtime.InteropServices;

namespace MideVio.Services;

/// <summary>
/// Traducción NLLB local con backend intercambiable:
///   - cpu        → ONNX Runtime CPU
///   - dml        → DirectML GPU
///   - openrouter → traducción online, sin modelo local
/// </summary>
internal sealed class TranslationService : IAsyncDisposable
{
    /// <summary>
    /// Lazy&lt;T&gt; in its default thread-safe mode builds the single instance on the first read
    /// of Instance; the private constructor keeps any other instance from being created.
    /// </summary>
    private static readonly Lazy<TranslationService> _instance = new(() => new TranslationService());
    public static TranslationService Instance => _instance.Value;

    /// <summary>
    /// Null until a local backend is loaded, and it stays null for openrouter, whose calls never
    /// touch it.
    /// </summary>
    private OnnxNllbTranslator? _translator;
    private readonly SemaphoreSlim _lock = new(1, 1);
    /// <summary>
    /// Together with _activeGpuDevice, records which settings the current state was built for;
    /// RestartIfSettingsChangedAsync and EnsureTranslatorReady compare both with AppSettings to
    /// decide whether to reload.
    /// </summary>
    private string _activeBackend = "";   // "" = ninguno
    private int _activeGpuDevice = -2;
    /// <summary>
    /// Holds the result of the first ProbeDevicesAsync; later calls return it unless force is true.
    /// </summary>
    private DeviceProbe? _cachedProbe;

    private TranslationService() { }

    // ===== Estado del modelo =====
    public bool OnnxModelReady => NllbModelDownloader.IsModelReady();

    /// <summary>Equivale a OnnxModelReady.</summary>
    public bool ModelReady => OnnxModelReady;

    /// <summary>Verifica si el modelo está disponible para el backend dado.</summary>
    public bool ModelReadyForBackend(string backend)
        => string.Equals(backend, "openrouter", StringComparison.OrdinalIgnoreCase) || OnnxModelReady;

    /// <summary>
    /// Fixed figure, not measured from the files on disk.
    /// </summary>
    public int ApproxModelSizeMb => 600;

    public string ModelsDir => NllbModelDownloader.OnnxModelDir;

    /// <summary>
    /// Probe del hardware: comprueba si DirectML está disponible y
    /// registra la descripción de las GPUs.
    /// </summary>
    public async Task<DeviceProbe> ProbeDevicesAsync(
        AppSettings settings,
        Action<string> log,
        bool force = false,
        CancellationToken ct = default)
    {
        // Returning the cached probe means providers and GPUs are logged only once unless force is
        // set.
        if (_cachedProbe is not null && !force) return _cachedProbe;

        bool hasDml = false;
        try
        {
            var providers = OrtEnv.Instance().GetAvailableProviders();
            // Any provider name containing "Dml" (case-insensitive) counts as DirectML; CUDA is
            // never probed, so the record's Cuda is always false.
            hasDml = Array.Exists(providers, p => p.Contains("Dml", StringComparison.OrdinalIgnoreCase));
            log($"[onnx] providers disponibles: {string.Join(", ", providers)}");
        }
        catch (Exception ex)
        {
            // On failure hasDml stays false and the probe still completes, reporting no DirectML.
            log($"[onnx] no se pudo leer providers: {ex.Message}");
        }

        // Describe returns multi-line text, and each line is logged on its own.
        foreach (var l in GpuDetector.Describe().Split(Environment.NewLine))
            log(l);

        _cachedProbe = new DeviceProbe(Cuda: false, DirectMl: hasDml);
        return _cachedProbe;
    }

    /// <summary>Descarga el modelo ONNX si no está presente.</summary>
    public async Task EnsureModelAsync(
        AppSettings settings,
        Action<string> log,
        string? variant = null,
        Action<string, int>? onPhase = null,
        CancellationToken ct = default)
    {
        // The online backend needs no local files, so neither the ready check nor the download
        // runs.
        if (string.Equals(settings.TranslationBackend, "openrouter", StringComparison.OrdinalIgnoreCase))
        {
            log("[translator] backend OpenRouter, no se requiere modelo local.");
            return;
        }

        if (OnnxModelReady)
            log("[translator] modelo ONNX ya instalado.");
        else
            await NllbModelDownloader.EnsureModelAsync(log, onPhase: onPhase, ct: ct);
    }

    /// <summary>Re-carga el traductor si backend o device cambió.</summary>
    public async Task<bool> RestartIfSettingsChangedAsync(
        AppSettings settings,
        Action<string> log,
        CancellationToken ct = default)
    {
        var desired = settings.TranslationBackend;
        var desiredDevice = settings.TranslationGpuDevice;

        // Fast path without the lock: when nothing changed, no reload happens and false is
        // returned.
        if (_translator is not null && _activeBackend == desired && _activeGpuDevice == desiredDevice)
            return false;

        await _lock.WaitAsync(ct);
        try
        {
            // Checked again under the lock because another caller may have finished the same
            // reload while this one waited.
            if (_translator is not null && _activeBackend == desired && _activeGpuDevice == desiredDevice)
                return false;

            // Subscribers are notified before the old session is disposed.
            BackendRestarting?.Invoke(desired);
            // Disposing while holding _lock is safe against concurrent use, because
            // TranslateBatchAsync and TranslateAsync calls also run under the lock.
            _translator?.Dispose();
            _translator = null;

            // A local load happens only when the model files exist; with no model, the last branch
            // runs.
            if (!string.Equals(desired, "openrouter", StringComparison.OrdinalIgnoreCase) && OnnxModelReady)
            {
                // Every backend other than "cpu", such as "dml", loads with useGpu true.
                bool useGpu = !string.Equals(desired, "cpu", StringComparison.OrdinalIgnoreCase);
                _translator = await OnnxNllbTranslator.LoadAsync(
                    NllbModelDownloader.OnnxModelDir,
                    useGpu,
                    desiredDevice,
                    log,
                    ct);
                _activeBackend = desired;
                _activeGpuDevice = desiredDevice;
                BackendActive?.Invoke($"NLLB: {_translator.ActiveProvider} ({_translator.ActiveDevice})");
            }
            else if (string.Equals(desired, "openrouter", StringComparison.OrdinalIgnoreCase))
            {
                _activeBackend = desired;
                _activeGpuDevice = desiredDevice;
                BackendActive?.Invoke($"OpenRouter ({settings.TranslationOpenRouterModel})");
            }
            else
            {
                // With no model, the settings are still recorded but _translator stays null, so
                // the next EnsureTranslatorReady downloads the model and then loads it.
                _activeBackend = desired;
                _activeGpuDevice = desiredDevice;
            }
            // True means the state was rebuilt, including the case where only settings were
            // recorded and no session was loaded.
            return true;
        }
        finally { _lock.Release(); }
    }

    /// <summary>Traducción de archivo SRT. Acepta backend cpu/dml/openrouter.</summary>
    public async Task<(string? Translated, string? PlainText)> TranslateSrtAsync(
        string srcLang,
        string tgtLang,
        string inSrt,
        string outSrt,
        string outTxt,
        Action<int, int>? onProgress,
        Action<string, int>? onPhase,
        Action<string>? log,
        CancellationToken ct = default)
    {
        // Settings are read again on every call, so a change takes effect on the next file.
        var settings = AppSettings.Load();

        // A null log is replaced by a no-op delegate.
        await EnsureTranslatorReady(settings, log ?? (_ => { }), ct);

        var segments = ParseSrt(inSrt);
        // A missing file or one with no cues returns (null, null) and writes no output files,
        // after the translator has already been prepared.
        if (segments.Count == 0) return (null, null);

        var genMode = string.Equals(settings.TranslationGenerationMode, "beam", StringComparison.OrdinalIgnoreCase)
            ? GenerationMode.Beam : GenerationMode.Greedy;
        // Clamped to the range 2 to 10; for example, a setting of 1 becomes 2 and 15 becomes 10.
        // Only the local batch path uses it.
        var beamWidth = Math.Max(2, Math.Min(10, settings.TranslationBeamWidth));

        // Reported at progress 0 before any text is sent, for both backends.
        onPhase?.Invoke(Strings.Translate("phase.loading_nllb_model"), 0);

        var texts = segments.Select(s => s.Text).ToList();

        List<string> translated;
        if (string.Equals(settings.TranslationBackend, "openrouter", StringComparison.OrdinalIgnoreCase))
        {
            translated = new List<string>(texts.Count);
            // Online path: one request per segment, sent in sequence, with cancellation checked
            // before each request and progress reported after it.
            for (int i = 0; i < texts.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var tr = await OpenRouterTranslator.TranslateAsync(
                    srcLang, tgtLang, texts[i],
                    settings.OpenRouterApiKey ?? "",
                    settings.TranslationOpenRouterModel, ct);
                // When the online reply is empty, the source line is kept, so the output always
                // has one line per segment.
                translated.Add(tr ?? texts[i]);
                onProgress?.Invoke(i + 1, texts.Count);
            }
        }
        else
        {
            var batchSize = Math.Max(1, settings.TranslationBatchSize);
            // Batch size is clamped to at least 1, so a zero or negative setting still makes
            // progress. The lock keeps a settings restart from disposing the session in use.
            await _lock.WaitAsync(ct);
            try
            {
                // The results are expected in input order, one per text, because the write loop
                // pairs them with cues by index.
                translated = await _translator!.TranslateBatchAsync(
                    srcLang, tgtLang, texts,
                    genMode,
                    batchSize,
                    onProgress,
                    ct, beamWidth);
            }
            finally { _lock.Release(); }
        }

        // GetFullPath makes a bare file name resolve against the current directory, so
        // GetDirectoryName never yields an empty folder for CreateDirectory.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outSrt))!);
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outTxt))!);
        // Both files are overwritten as UTF-8. The SRT keeps each original index and timing line,
        // followed by the translation and a blank line, while the TXT holds one translated line
        // per cue.
        using (var srtW = new StreamWriter(outSrt, false, System.Text.Encoding.UTF8))
        using (var txtW = new StreamWriter(outTxt, false, System.Text.Encoding.UTF8))
        {
            for (int i = 0; i < segments.Count; i++)
            {
                var (indexLine, timingLine, _) = segments[i];
                // A shorter result list gives the remaining cues empty text instead of throwing;
                // for example, 10 cues with 8 results leave the last 2 cues blank.
                var translatedText = i < translated.Count ? translated[i] : "";
                srtW.WriteLine(indexLine);
                srtW.WriteLine(timingLine);
                srtW.WriteLine(translatedText);
                srtW.WriteLine();
                txtW.WriteLine(translatedText);
            }
        }

        log?.Invoke($"[translator] SRT traducido: {outSrt}");
        // Returns the paths that were written, not the translated text.
        return (outSrt, outTxt);
    }

    /// <summary>
    /// Single-string variant with the same settings reload and readiness step as TranslateSrtAsync,
    /// without batching and without a beam width.
    /// </summary>
    public async Task<string> TranslateTextAsync(
        string srcLang, string tgtLang, string text, Action<string> log, CancellationToken ct = default)
    {
        var settings = AppSettings.Load();
        await EnsureTranslatorReady(settings, log, ct);

        var genMode = string.Equals(settings.TranslationGenerationMode, "beam", StringComparison.OrdinalIgnoreCase)
            ? GenerationMode.Beam : GenerationMode.Greedy;

        if (string.Equals(settings.TranslationBackend, "openrouter", StringComparison.OrdinalIgnoreCase))
        {
            return await OpenRouterTranslator.TranslateAsync(
                srcLang, tgtLang, text,
                settings.OpenRouterApiKey ?? "",
                settings.TranslationOpenRouterModel, ct);
        }

        // The lock serialises this use of the local session with reloads and other translations.
        await _lock.WaitAsync(ct);
        try { return await _translator!.TranslateAsync(srcLang, tgtLang, text, genMode, ct); }
        finally { _lock.Release(); }
    }

    /// <summary>
    /// Order matters here: the model is downloaded first, then a session is loaded if none exists,
    /// and otherwise it is reloaded if the backend or device changed.
    /// </summary>
    private async Task EnsureTranslatorReady(AppSettings settings, Action<string> log, CancellationToken ct)
    {
        var backend = settings.TranslationBackend;
        bool needsOnnx = !string.Equals(backend, "openrouter", StringComparison.OrdinalIgnoreCase);

        if (needsOnnx && !OnnxModelReady)
        {
            log(Strings.Translate("phase.nllb_model_download"));
            await EnsureModelAsync(settings, log, ct: ct);
        }

        // Checked twice, the second time under _lock, so concurrent first calls load the session
        // only once.
        if (needsOnnx && _translator is null)
        {
            await _lock.WaitAsync(ct);
            try
            {
                if (_translator is null)
                {
                    bool useGpu = !string.Equals(backend, "cpu", StringComparison.OrdinalIgnoreCase);
                    _translator = await OnnxNllbTranslator.LoadAsync(
                        NllbModelDownloader.OnnxModelDir,
                        useGpu,
                        settings.TranslationGpuDevice,
                        log,
                        ct);
                    _activeBackend = backend;
                    _activeGpuDevice = settings.TranslationGpuDevice;
                    BackendActive?.Invoke($"NLLB: {_translator.ActiveProvider} ({_translator.ActiveDevice})");
                }
            }
            finally { _lock.Release(); }
        }
        else if (needsOnnx && (_activeBackend != backend || _activeGpuDevice != settings.TranslationGpuDevice))
        {
            // Reached only when a session already exists; RestartIfSettingsChangedAsync takes the
            // lock itself, so it is called outside it.
            await RestartIfSettingsChangedAsync(settings, log, ct);
        }
    }

    /// <summary>
    /// Reads a plain SRT layout: skip blank lines, take the next line as the index and the one
    /// after as the timing, then join the text lines up to the next blank line with spaces. For
    /// example, "1", a timing line, "Hola" and "mundo" give ("1", timing, "Hola mundo").
    /// </summary>
    private static List<(string Index, string Timing, string Text)> ParseSrt(string path)
    {
        var result = new List<(string, string, string)>();
        // A missing file gives an empty list rather than an exception.
        if (!File.Exists(path)) return result;
        var lines = File.ReadAllLines(path, System.Text.Encoding.UTF8);
        int i = 0;
        while (i < lines.Length)
        {
            while (i < lines.Length && string.IsNullOrWhiteSpace(lines[i])) i++;
            if (i >= lines.Length) break;
            var indexLine = lines[i++].Trim();
            // A trailing index line with no timing line after it is dropped.
            if (i >= lines.Length) break;
            var timingLine = lines[i++].Trim();
            var textBuf = new List<string>();
            while (i < lines.Length && !string.IsNullOrWhiteSpace(lines[i]))
                textBuf.Add(lines[i++]);
            result.Add((indexLine, timingLine, string.Join(" ", textBuf)));
        }
        return result;
    }

    /// <summary>
    /// Releases the local session and clears _translator, so a later EnsureTranslatorReady loads a
    /// fresh one.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        _translator?.Dispose();
        _translator = null;
    }

    /// <summary>
    /// BackendRestarting receives the requested backend name; BackendActive receives display text
    /// such as "NLLB: provider (device)" or "OpenRouter (model)".
    /// </summary>
    public event Action<string>? BackendRestarting;
    public event Action<string>? BackendActive;

    public sealed record DeviceProbe(bool Cuda, bool DirectMl);
}
