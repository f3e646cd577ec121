namespace MideVio.Services;

/// <summary>Runtime JavaScript (Deno) que yt-dlp necesita para YouTube, junto al programa.</summary>
internal static class JsRuntime
{
    public static bool IsInstalled => throw new NotImplementedException();

    public static string? FindOnSystemPath() => throw new NotImplementedException();

    public static string StatusDescription() => throw new NotImplementedException();
}
