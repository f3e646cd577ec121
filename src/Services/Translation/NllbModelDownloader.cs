namespace MideVio.Services.Translation;

/// <summary>Descarga y localiza el modelo NLLB-200 int8 en ONNX.</summary>
internal static class NllbModelDownloader
{
    public static string OnnxModelDir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MideVio", "nllb-onnx");

    public static bool IsModelReady() => throw new NotImplementedException();

    public static Task EnsureModelAsync(Action<string> log, Action<string, int>? onPhase = null, CancellationToken ct = default)
        => throw new NotImplementedException();
}
