using System.Text.Json;

namespace MideVio.Services.Translation;

/// <summary>Traducción online con la API de chat de OpenRouter (una llamada por texto).</summary>
internal static class OpenRouterTranslator
{
    /// <summary>
    /// El texto traducido, o null si la respuesta viene vacía (quien llama conserva el original).
    /// </summary>
    public static async Task<string?> TranslateAsync(string srcLang, string tgtLang, string text, string apiKey, string model, CancellationToken ct)
    {
        return (await ChatAsync(new
        {
            model,
            messages = new object[]
            {
                new { role = "system", content = $"Translate the user's text from {srcLang} to {tgtLang}. Reply with the translation only." },
                new { role = "user", content = text },
            },
        }, apiKey, ct).ConfigureAwait(false))?.Trim();
    }

    /// <summary>
    /// Una llamada a la API de chat de OpenRouter (también la usa la transcripción): el contenido
    /// de la respuesta. Una respuesta que no es 200 es un error con el estado y el mensaje de OpenRouter.
    /// </summary>
    public static async Task<string?> ChatAsync(object request, string apiKey, CancellationToken ct)
    {
        var (status, body) = await HostMirror.PostJsonAsync("https://openrouter.ai/api/v1/chat/completions", JsonSerializer.Serialize(request), apiKey, ct).ConfigureAwait(false);
        using var doc = JsonDocument.Parse(body);
        if (status != 200)
        {
            var message = doc.RootElement.TryGetProperty("error", out var err) && err.TryGetProperty("message", out var m) ? m.GetString() : body;
            throw new InvalidOperationException($"OpenRouter {status}: {message}");
        }
        return doc.RootElement.GetProperty("choices")[0].GetProperty("message").GetProperty("content").GetString();
    }
}
