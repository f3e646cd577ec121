namespace MideVio.Services.Translation;

/// <summary>Traducción online con la API de chat de OpenRouter.</summary>
internal static class OpenRouterTranslator
{
    public static Task<string?> TranslateAsync(string srcLang, string tgtLang, string text, string apiKey, string model, CancellationToken ct)
        => throw new NotImplementedException();
}
