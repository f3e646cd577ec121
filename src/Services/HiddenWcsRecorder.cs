namespace MideVio.Services;

/// <summary>Graba un directo WCS WebRTC dentro de un WebView2 oculto (hilo de UI).</summary>
internal sealed class HiddenWcsRecorder : IDisposable
{
    public event Action<string>? OnLog;
    public event Action<string>? OnProgress;

    public Task<int> RecordAsync(Dictionary<string, string>? handshake, string outputPath, CancellationToken ct)
        => throw new NotImplementedException();

    public void Dispose() { }
}
