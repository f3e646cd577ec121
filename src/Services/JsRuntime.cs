using System.Diagnostics;

namespace MideVio.Services;

/// <summary>
/// Runtime JavaScript (Deno) que yt-dlp necesita para YouTube: la copia propia del programa en
/// tools/deno/, o uno del PATH.
/// </summary>
internal static class JsRuntime
{
    public static string ToolsDenoDir => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tools", "deno");
    public static string AppLocalPath => Path.Combine(ToolsDenoDir, "deno.exe");

    public static bool IsInstalled => File.Exists(AppLocalPath);

    /// <summary>Con Deno instalado, su carpeta va primero en el PATH del proceso: yt-dlp busca ahí su runtime JS.</summary>
    public static void PutFirstOnPath(ProcessStartInfo psi)
    {
        if (IsInstalled) psi.EnvironmentVariables["PATH"] = ToolsDenoDir + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH");
    }

    public static string? FindOnSystemPath()
    {
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
        {
            foreach (var name in new[] { "deno.exe", "deno" })
            {
                try
                {
                    var candidate = Path.Combine(dir.Trim('"'), name);
                    if (File.Exists(candidate)) return candidate;
                }
                catch (ArgumentException) { }
            }
        }
        return null;
    }

    /// <summary>"Deno x.y.z — ruta" del runtime que se usaría, o que no hay ninguno.</summary>
    public static string StatusDescription()
    {
        var path = IsInstalled ? AppLocalPath : FindOnSystemPath();
        if (path == null) return "Deno: no encontrado";
        return $"Deno {Version(path)} — {path}";
    }

    private static string Version(string path)
    {
        try
        {
            using var p = Process.Start(new ProcessStartInfo(path, "--version") { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true })!;
            var first = p.StandardOutput.ReadLine() ?? "";
            p.WaitForExit(10000);
            // "deno 2.1.4 (stable, release, x86_64-unknown-linux-gnu)"
            var parts = first.Split(' ');
            return parts.Length > 1 ? parts[1] : "?";
        }
        catch { return "?"; }
    }
}
