// Stand-in del motor whisper.cpp (whisper-cli.exe para Windows, que aquí no puede ejecutarse).
// Acepta los mismos argumentos que le pasa MideVio (-m modelo, -f wav, -l idioma, -of base,
// -osrt, -otxt, -pp, -t, -dev), escribe el progreso como whisper.cpp y saca el .srt/.txt de los
// tiempos por palabra de pocketsphinx (modelo en-us de Debian).
using System.Diagnostics;
using System.Globalization;
using System.Text;

var opts = new Dictionary<string, string>();
var flags = new HashSet<string>();
for (int i = 0; i < args.Length; i++)
{
    if (args[i] is "-m" or "-f" or "-l" or "-of" or "-t" or "-dev" && i + 1 < args.Length) opts[args[i]] = args[++i];
    else flags.Add(args[i]);
}
if (!opts.TryGetValue("-m", out var model) || !File.Exists(model)) { Console.Error.WriteLine("error: failed to open model '" + (model ?? "") + "'"); return 1; }
if (!opts.TryGetValue("-f", out var wav) || !File.Exists(wav)) { Console.Error.WriteLine("error: input file not found '" + (wav ?? "") + "'"); return 2; }
var outBase = opts.TryGetValue("-of", out var of) ? of : wav;
Console.Error.WriteLine($"whisper_init_from_file: loading model from '{model}'");

// The -l, -t and -dev values are read but never used, and recognition is always English.
// whisper.cpp honours the language, thread count and device it is given.
const string Model = "/usr/share/pocketsphinx/model/en-us/";
var psi = new ProcessStartInfo("pocketsphinx_continuous",
    $"-infile \"{wav}\" -time yes -hmm {Model}en-us -lm {Model}en-us.lm.bin -dict {Model}cmudict-en-us.dict")
{ UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
var words = new List<(double start, double end, string word)>();
double duration = new FileInfo(wav).Length / 32000.0;
using (var p = Process.Start(psi)!)
{
    p.ErrorDataReceived += (_, _) => { };
    p.BeginErrorReadLine();
    string? line;
    while ((line = p.StandardOutput.ReadLine()) != null)
    {
        var parts = line.Split(' ');
        if (parts.Length != 4 || !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var b)
            || !double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var e)) continue;
        var w = parts[0];
        if (w.StartsWith("<") || w.StartsWith("[")) continue;
        int alt = w.IndexOf('(');
        words.Add((b, e, alt > 0 ? w.Substring(0, alt) : w));
        if (flags.Contains("-pp") && duration > 0)
            Console.Error.WriteLine($"whisper_print_progress_callback: progress = {Math.Min(99, (int)(e * 100 / duration)),3}%");
    }
    p.WaitForExit();
    if (p.ExitCode != 0) { Console.Error.WriteLine("error: pocketsphinx failed (" + p.ExitCode + ")"); return 3; }
}
if (flags.Contains("-pp")) Console.Error.WriteLine("whisper_print_progress_callback: progress = 100%");

// Frases: hasta 7 palabras, o se corta en una pausa de más de 0,8 s.
var cues = new List<List<(double start, double end, string word)>>();
foreach (var w in words)
{
    if (cues.Count == 0 || cues[cues.Count - 1].Count >= 7 || w.start - cues[cues.Count - 1].Last().end > 0.8) cues.Add(new());
    cues[cues.Count - 1].Add(w);
}
static string T(double s) => TimeSpan.FromSeconds(s).ToString(@"hh\:mm\:ss\,fff", CultureInfo.InvariantCulture);
var srt = new StringBuilder();
for (int i = 0; i < cues.Count; i++)
{
    srt.Append(i + 1).Append('\n').Append(T(cues[i][0].start)).Append(" --> ").Append(T(cues[i].Last().end)).Append('\n')
       .Append(string.Join(" ", cues[i].Select(w => w.word))).Append("\n\n");
    Console.WriteLine($"[{T(cues[i][0].start).Replace(',', '.')} --> {T(cues[i].Last().end).Replace(',', '.')}]  {string.Join(" ", cues[i].Select(w => w.word))}");
}
var utf8 = new UTF8Encoding(false);
if (flags.Contains("-osrt")) { File.WriteAllText(outBase + ".srt", srt.ToString(), utf8); Console.Error.WriteLine($"output_srt: saving output to '{outBase}.srt'"); }
if (flags.Contains("-otxt")) { File.WriteAllLines(outBase + ".txt", cues.Select(c => string.Join(" ", c.Select(w => w.word))), utf8); Console.Error.WriteLine($"output_txt: saving output to '{outBase}.txt'"); }
return 0;
