using System.Net.Http;

namespace MideVio.Services;

/// <summary>
/// Las direcciones de fuera que el programa usa (GitHub, Hugging Face, OpenRouter). Con la
/// variable de entorno MIDEVIO_MIRROR (p. ej. http://127.0.0.1:8765), https://HOST/RUTA se pide
/// a $MIDEVIO_MIRROR/HOST/RUTA; sin ella, las direcciones no cambian.
/// </summary>
internal static class HostMirror
{
    private static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };

    public static string Map(string url)
    {
        var mirror = Environment.GetEnvironmentVariable("MIDEVIO_MIRROR");
        if (string.IsNullOrWhiteSpace(mirror) || !Uri.TryCreate(url, UriKind.Absolute, out var u) || u.Scheme != Uri.UriSchemeHttps)
            return url;
        return mirror!.TrimEnd('/') + "/" + u.Host + u.PathAndQuery;
    }

    /// <summary>
    /// Descarga a un .part junto al destino y lo renombra al terminar, así un fichero a medias
    /// nunca cuenta como descargado. progress recibe (bytes, total o null).
    /// </summary>
    public static async Task DownloadFileAsync(string url, string destination, Action<long, long?> progress, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        var part = destination + ".part";
        using (var resp = await Http.GetAsync(Map(url), HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
        {
            if (!resp.IsSuccessStatusCode) throw new HttpRequestException($"HTTP {(int)resp.StatusCode} al descargar {url}");
            long? total = resp.Content.Headers.ContentLength;
            using var input = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false);
            using var output = new FileStream(part, FileMode.Create, FileAccess.Write);
            var buffer = new byte[81920];
            long done = 0;
            int read;
            progress(0, total);
            while ((read = await input.ReadAsync(buffer, 0, buffer.Length, ct).ConfigureAwait(false)) > 0)
            {
                await output.WriteAsync(buffer, 0, read, ct).ConfigureAwait(false);
                done += read;
                progress(done, total);
            }
        }
        if (File.Exists(destination)) File.Delete(destination);
        File.Move(part, destination);
    }

    /// <summary>POST JSON a la API (por el espejo si lo hay); devuelve (código, cuerpo).</summary>
    public static async Task<(int status, string body)> PostJsonAsync(string url, string json, string? bearer, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, Map(url)) { Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json") };
        req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + bearer);
        using var resp = await Http.SendAsync(req, ct).ConfigureAwait(false);
        return ((int)resp.StatusCode, await resp.Content.ReadAsStringAsync().ConfigureAwait(false));
    }
}
