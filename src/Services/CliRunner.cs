/*
 * Runs one console command chosen by the first argument and reports the outcome as a single JSON
 * line on stdout, with progress, phases and errors going to stderr. The remaining arguments are
 * parsed into a case-insensitive option map, which Required checks for from, to and an existing
 * input file before the translation service is called. Emit and Fail write the JSON line and
 * return exit code 0 or 1. Any exception thrown by a command is caught in RunAsync and reported
 * through Fail.
 */
using System.Text.Json;

namespace MideVio.Services;

/// <summary>
/// Frontend de consola de midevio.
///
///   MideVio.exe --translate-srt  --from es --to en --in "C:\v.srt" [--out "C:\v.en.srt"] [--out-txt "C:\v.en.txt"]
///   MideVio.exe --translate-text --from es --to en --in "C:\v.txt" --out "C:\v.en.txt"
///
/// Sale por stdout UNA línea JSON: {"ok":true,"srt":"…","txt":"…"} o {"ok":false,"error":"…"}.
/// El progreso va por stderr. Sin Windows Forms ni WebViews,
/// la instancia es un proceso de un solo tiro.
/// </summary>
internal static class CliRunner
{
    public static bool IsCliInvocation(string[] args) =>
        args.Length > 0 && args[0].StartsWith("--", StringComparison.Ordinal);

    public static async Task<int> RunAsync(string[] args)
    {
        var opts = ParseOptions(args);
        try
        {
            switch (args[0])
            {
                case "--translate-srt":
                    return await TranslateSrtAsync(opts);
                case "--translate-text":
                    return await TranslateTextAsync(opts);
                case "--version":
                    // If the assembly has no version, the JSON carries version as null.
                    return Emit(new { ok = true, version = typeof(CliRunner).Assembly.GetName().Version?.ToString() });
                case "--help" or "-h":
                    return Usage();
                default:
                    return Fail("comando desconocido: " + args[0]);
            }
        }
        catch (Exception ex)
        {
            return Fail(ex.Message);
        }
    }

    private static async Task<int> TranslateSrtAsync(Dictionary<string, string> o)
    {
        var (from, to, input) = Required(o);
        // The default output path replaces only the last extension: with --in "C:\v.srt" and --to
        // en, it becomes "C:\v.en.srt", and the text default then becomes "C:\v.en.txt".
        var outSrt = o.GetValueOrDefault("out") ?? Path.ChangeExtension(input, "." + to + ".srt");
        var outTxt = o.GetValueOrDefault("out-txt") ?? Path.ChangeExtension(outSrt, ".txt");

        var (srtPath, txtPath) = await TranslationService.Instance.TranslateSrtAsync(
            from, to, input, outSrt, outTxt,
            onProgress: (done, total) => Console.Error.WriteLine($"[progress] {done}/{total}"),
            onPhase: (phase, _) => Console.Error.WriteLine("[phase] " + phase),
            log: Console.Error.WriteLine);

        if (srtPath == null) return Fail("la traducción no produjo salida (¿SRT vacío o ilegible?)");
        // The txt field is null rather than a path whenever no file exists at txtPath, so callers
        // can tell that no text output was written.
        return Emit(new { ok = true, srt = srtPath, txt = File.Exists(txtPath) ? txtPath : null });
    }

    private static async Task<int> TranslateTextAsync(Dictionary<string, string> o)
    {
        var (from, to, input) = Required(o);
        var outPath = o.GetValueOrDefault("out") ?? throw new ArgumentException("falta --out");
        var text = await File.ReadAllTextAsync(input, System.Text.Encoding.UTF8);
        var result = await TranslationService.Instance.TranslateTextAsync(from, to, text,
            log: Console.Error.WriteLine);
        if (result == null) return Fail("la traducción devolvió vacío");
        // GetFullPath lets a bare file name still resolve to a real parent directory;
        // CreateDirectory does nothing if that directory already exists.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(outPath))!);
        // UTF8Encoding(false) writes the file without a byte order mark.
        await File.WriteAllTextAsync(outPath, result, new System.Text.UTF8Encoding(false));
        return Emit(new { ok = true, txt = outPath });
    }

    private static (string from, string to, string input) Required(Dictionary<string, string> o)
    {
        var from = o.GetValueOrDefault("from") ?? throw new ArgumentException("falta --from");
        var to = o.GetValueOrDefault("to") ?? throw new ArgumentException("falta --to");
        var input = o.GetValueOrDefault("in") ?? throw new ArgumentException("falta --in");
        // Throwing here is reported by RunAsync's catch as an ok:false line with exit code 1.
        if (!File.Exists(input)) throw new FileNotFoundException("no existe: " + input);
        return (from, to, input);
    }

    /// <summary>--clave valor; un flag sin valor vale "true". Valores con espacio → llegan
    /// entre comillas desde el argv.</summary>
    private static Dictionary<string, string> ParseOptions(string[] args)
    {
        var opts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Parsing starts at index 1 because args[0] is the command. For example,
        // ["--translate-srt","--from","es","--dry"] gives from=es and dry=true. Stray tokens
        // without "--" are skipped, and a repeated key keeps its last value.
        for (int i = 1; i < args.Length; i++)
        {
            if (!args[i].StartsWith("--", StringComparison.Ordinal)) continue;
            var key = args[i][2..];
            // The ++i consumes the value token, so it is not read again as a key.
            var val = i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal)
                ? args[++i] : "true";
            opts[key] = val;
        }
        return opts;
    }

    private static int Emit(object payload)
    {
        Console.Out.WriteLine(JsonSerializer.Serialize(payload));
        // Flushing makes sure the JSON line reaches the reading process before this one-shot
        // process exits.
        Console.Out.Flush();
        return 0;
    }

    private static int Fail(string message)
    {
        Console.Out.WriteLine(JsonSerializer.Serialize(new { ok = false, error = message }));
        Console.Out.Flush();
        // The message goes to both streams: JSON on stdout for parsers and a readable line on
        // stderr.
        Console.Error.WriteLine("[error] " + message);
        return 1;
    }

    private static int Usage()
    {
        Console.Error.WriteLine(
            "MideVio — modo consola\n" +
            "  --translate-srt  --from <iso> --to <iso> --in <a.srt> [--out <b.srt>] [--out-txt <b.txt>]\n" +
            "  --translate-text --from <iso> --to <iso> --in <a.txt> --out <b.txt>\n" +
            "  --version\n" +
            "Sin argumentos abre la interfaz gráfica.");
        // Help also emits ok:true and exits with 0, so stdout always carries exactly one JSON
        // line.
        return Emit(new { ok = true });
    }
}
