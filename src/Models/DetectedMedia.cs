namespace MideVio.Models;

/// <summary>Un medio encontrado en la página de una pestaña (lista lateral).</summary>
public class DetectedMedia
{
    public string Url { get; set; } = "";
    public string Title { get; set; } = "";
    public string? Quality { get; set; }
    public long? FileSize { get; set; }
    public string Format { get; set; } = "";
    public string Type { get; set; } = "";
    public string SourcePage { get; set; } = "";
    public Dictionary<string, string>? Extra { get; set; }
}
