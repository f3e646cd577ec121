using System.Text.Json;

namespace MideVio.Services.Translation;

/// <summary>Traducción online con la API de chat de OpenRouter (una llamada por texto).</summary>
internal static class OpenRouterTranslator
{
    /// <summary>
    /// El texto traducido, o null si la respuesta viene vacía (quien llama conserva el original).
    /// Una respuesta que no es 200 es un error con el estado y el mensaje de OpenRouter.
    /// </summary>
    public static async Task<string?> TranslateAsync(string srcLang, string tgtLang, string text, string apiKey, string model, CancellationToken ct)
    {
        var json = JsonSerializer.Serialize(new
        {
            model,
            messages = new object[]
            {
                new { role = "system", content = $"Translate the user's text from {srcLang} to {tgtLang}. Reply with the translation only." },
                new { role = "user", content = text },
            },
        });
        var (status, body) = await HostMirror.PostJsonAsync("https://openrouter.ai/api/v1/chat/completions", json, apiKey, ct).ConfigureAwait(false);
        using var doc = JsonDocument.Parse(body);
        if (status != 200)
        {
            var message = doc.RootElement.TryGetProperty("error", out var err) && err.TryGetProperty("message", out var m) ? m.GetString() : body;
            throw new InvalidOperationException($"OpenRouter {status}: {message}");
        }
        return doc.RootElement.GetProperty("choices")[0].GetProperty("message").GetProperty("content").GetString()?.Trim();
    }
}
