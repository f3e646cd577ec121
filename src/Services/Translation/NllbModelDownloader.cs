namespace MideVio.Services.Translation;

/// <summary>
/// Descarga y localiza el modelo NLLB-200 distilled 600M int8 de la exportación ONNX pública
/// (Hugging Face), en LocalApplicationData/MideVio/nllb-onnx.
/// </summary>
internal static class NllbModelDownloader
{
    private const string Repo = "https://huggingface.co/Xenova/nllb-200-distilled-600M/resolve/main/";
    private static readonly string[] Files = { "onnx/encoder_model_quantized.onnx", "onnx/decoder_model_merged_quantized.onnx", "tokenizer.json" };

    public static string OnnxModelDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MideVio", "nllb-onnx");

    /// <summary>Todos los ficheros están (una descarga a medias queda como .part y no cuenta).</summary>
    public static bool IsModelReady() => Files.All(f => File.Exists(Path.Combine(OnnxModelDir, Path.GetFileName(f))));

    public static async Task EnsureModelAsync(Action<string> log, Action<string, int>? onPhase = null, CancellationToken ct = default)
    {
        foreach (var file in Files)
        {
            var target = Path.Combine(OnnxModelDir, Path.GetFileName(file));
            if (File.Exists(target)) continue;
            var name = Path.GetFileName(file);
            log($"[translator] descargando {name}…");
            await HostMirror.DownloadFileAsync(Repo + file, target,
                (done, total) => onPhase?.Invoke(name, total > 0 ? (int)(done * 100 / total.Value) : 0), ct).ConfigureAwait(false);
        }
        onPhase?.Invoke(Strings.Translate("phase.completed"), 100);
        log("[translator] modelo NLLB completo en " + OnnxModelDir);
    }
}
