using MideVio.Models;
using MideVio.Services;
using MideVio.Services.Translation;

namespace MideVio.Tests;

/// <summary>Traducción con el modelo NLLB diminuto (stubs/nllb, servido por el espejo) y con OpenRouter.</summary>
[Collection("ui")]
public class TranslationTests : IDisposable
{
    /// <summary>
    /// Three cues. The third has two text lines, which the output joins into one.
    /// </summary>
    private const string Srt = "1\n00:00:01,000 --> 00:00:02,500\nhola mundo\n\n2\n00:00:03,000 --> 00:00:04,000\nesto es una prueba\n\n3\n00:00:05,000 --> 00:00:06,000\nbuenos días\na todos\n\n";
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "mv-nllb-" + Guid.NewGuid().ToString("N"));

    public TranslationTests()
    {
        _ = Mirror.Url;
        Directory.CreateDirectory(_dir);
    }

    /// <summary>
    /// UseSettings writes the shared settings file, so it is removed after each test.
    /// </summary>
    public void Dispose() => File.Delete(AppSettings.SettingsPath);

    private static void UseSettings(Action<AppSettings> change)
    {
        // Each call starts from defaults, so no earlier change leaks into the next settings.
        var s = new AppSettings();
        change(s);
        s.Save();
    }

    internal static void EnsureModel()
    {
        // The model is downloaded only when missing, so the tests share one download.
        if (!NllbModelDownloader.IsModelReady()) NllbModelDownloader.EnsureModelAsync(_ => { }).Wait();
    }

    private string WriteSrt()
    {
        var path = Path.Combine(_dir, "clip.srt");
        File.WriteAllText(path, Srt);
        return path;
    }

    [Fact]
    public void TheModelDownloadsFromTheMirrorAndACancelledOneIsNotReady()
    {
        // The model folder is removed so that the download really runs.
        if (Directory.Exists(NllbModelDownloader.OnnxModelDir)) Directory.Delete(NllbModelDownloader.OnnxModelDir, true);
        var cts = new CancellationTokenSource();
        cts.Cancel();
        Assert.ThrowsAny<OperationCanceledException>(() =>
        {
            // Wait wraps the error in AggregateException. It is unwrapped so ThrowsAny sees the
            // cancellation type.
            try { NllbModelDownloader.EnsureModelAsync(_ => { }, ct: cts.Token).Wait(); }
            catch (AggregateException e) { throw e.InnerException!; }
        });
        Assert.False(NllbModelDownloader.IsModelReady());

        var phases = new List<(string, int)>();
        NllbModelDownloader.EnsureModelAsync(_ => { }, (p, pct) => phases.Add((p, pct))).Wait();
        Assert.True(NllbModelDownloader.IsModelReady());
        // Progress is reported for each file; tokenizer.json must reach 100.
        Assert.Contains(phases, p => p.Item1 == "tokenizer.json" && p.Item2 == 100);
    }

    [Fact]
    public void TokenizerReadsTheExportFormatAndRoundTrips()
    {
        EnsureModel();
        using var tok = NllbTokenizer.Load(NllbModelDownloader.OnnxModelDir);
        // The double space does not count: the language id, two word ids and the end id 2 make 4
        // ids.
        var ids = tok.Encode("hola  mundo", "es");
        Assert.Equal(tok.GetLangId("spa_Latn"), ids[0]);
        Assert.Equal(4, ids.Length);
        Assert.Equal(2, ids[^1]);
        Assert.Equal("hola mundo", tok.Decode(ids.Skip(1).Take(2).ToList()));
        // A word the vocabulary lacks falls back to its characters.
        var other = tok.Encode("zumo", "es");
        // "zumo" becomes 7 ids and still decodes back to the same word.
        Assert.Equal(7, other.Length);
        Assert.Equal("zumo", tok.Decode(other.ToList()));
        // An unknown language code throws instead of returning an id.
        Assert.Throws<ArgumentException>(() => tok.GetLangId("xx"));
    }

    /// <summary>
    /// Greedy at batch 1 and 8, and beam, must all give the same output.
    /// </summary>
    [Theory]
    [InlineData("greedy", 1)]
    [InlineData("greedy", 8)]
    [InlineData("beam", 1)]
    public void AnSrtGoesThroughTheOnnxModelKeepingCuesAndTimings(string mode, int batch)
    {
        EnsureModel();
        UseSettings(s => { s.TranslationBackend = "auto"; s.TranslationGenerationMode = mode; s.TranslationBatchSize = batch; });
        var srt = WriteSrt();
        var progress = new List<int>();
        var (outSrt, outTxt) = TranslationService.Instance.TranslateSrtAsync("es", "en", srt, Path.Combine(_dir, "clip.en.srt"),
            Path.Combine(_dir, "clip.en.txt"), (done, _) => progress.Add(done), null, _ => { }).Result;
        // Numbering and timings are unchanged, and the only difference is the joined two-line cue.
        Assert.Equal(Srt.Replace("buenos días\na todos", "buenos días a todos"), File.ReadAllText(outSrt!).Replace("\r\n", "\n"));
        Assert.Equal(new[] { "hola mundo", "esto es una prueba", "buenos días a todos" }, File.ReadAllLines(outTxt!));
        // The last progress value is the cue count, 3.
        Assert.Equal(3, progress.Last());
    }

    [Fact]
    public void OpenRouterTranslatesThroughTheMirrorAndFailsWithItsErrorWithoutAKey()
    {
        UseSettings(s => { s.TranslationBackend = "openrouter"; s.OpenRouterApiKey = "sk-or-local"; });
        Assert.Equal("hello World", TranslationService.Instance.TranslateTextAsync("es", "en", "hola mundo", _ => { }).Result);

        UseSettings(s => { s.TranslationBackend = "openrouter"; s.OpenRouterApiKey = ""; });
        // The console run reads the saved settings, so the empty key reaches it. It must exit with
        // 1 and report the 401 in its JSON.
        var (code, stdout) = CliTests.RunExe("--translate-srt", "--from", "es", "--to", "en", "--in", WriteSrt());
        Assert.Equal(1, code);
        Assert.Contains("\"ok\":false", stdout);
        Assert.Contains("401", stdout);
    }

    [Fact]
    public void TheServiceTranslatesAnExistingSrtIntoBaseDotTarget()
    {
        EnsureModel();
        UseSettings(s => s.TranslationBackend = "cpu");
        var srt = WriteSrt();
        var item = new DownloadItem { Title = "clip", OutputPath = srt, IsTranscribeOnly = true, SourceLanguage = "es", TargetLanguage = "en", SubtitlePath = srt };
        var service = new DownloadService(_dir, null, "m", 1, null, "local", "q5_0", "auto", null, 0);
        var states = new List<DownloadStatus>();
        // Events with a null item are skipped; only row states are collected.
        service.OnStatusChanged += (i, _) => { if (i != null) states.Add(i.Status); };
        service.EnqueueTranscribeOnlyAsync(item).Wait(60000);
        Assert.True(item.Status == DownloadStatus.Completed, item.ErrorMessage);
        Assert.Contains(DownloadStatus.Translating, states);
        // The output goes beside the input as base.target.srt.
        Assert.Equal(Path.Combine(_dir, "clip.en.srt"), item.TranslationSrtPath);
        Assert.True(File.Exists(Path.Combine(_dir, "clip.en.txt")));

        // A long translation keeps its session while a settings change reloads the model for the
        // next one, which passes no log.
        var longSrt = Path.Combine(_dir, "long.srt");
        // 300 copies of 3 cues give the 900 lines checked below.
        File.WriteAllText(longSrt, string.Concat(Enumerable.Repeat(Srt, 300)));
        var first = new DownloadItem { Title = "long", OutputPath = longSrt, IsTranscribeOnly = true, SourceLanguage = "es", TargetLanguage = "en", SubtitlePath = longSrt };
        var running = service.EnqueueTranscribeOnlyAsync(first);
        // Once progress is reported the run is under way, so the settings change lands
        // mid-translation.
        Ui.WaitUntil(() => first.DownloadedBytes > 0, 60000);
        UseSettings(s => s.TranslationBackend = "dml");
        // The null arguments make this call pass no progress or log callback.
        var next = TranslationService.Instance.TranslateSrtAsync("es", "en", srt, Path.Combine(_dir, "next.srt"), Path.Combine(_dir, "next.txt"), null, null, null);
        // The running translation must finish on its own session, whatever the reload does.
        Assert.True(running.Wait(120000) && first.Status == DownloadStatus.Completed, first.ErrorMessage);
        Assert.Equal(900, File.ReadAllLines(Path.Combine(_dir, "long.en.txt")).Length);
        Assert.Equal("buenos días a todos", File.ReadAllLines(next.Result.PlainText!)[2]);
    }

    [Fact]
    public void ConsoleCommandsTranslateFilesAndFailOnAnEmptySrt()
    {
        EnsureModel();
        UseSettings(s => s.TranslationBackend = "cpu");
        WriteSrt();
        // Bare names in the current folder, and a text output in a folder still to be made.
        var (code, stdout) = CliTests.RunExeIn(_dir, "--translate-srt", "--from", "es", "--to", "en", "--in", "clip.srt", "--out-txt", "sub/dir/v.txt");
        Assert.Equal(0, code);
        Assert.Contains("\"ok\":true", stdout);
        Assert.True(File.Exists(Path.Combine(_dir, "clip.en.srt")) && File.Exists(Path.Combine(_dir, "sub", "dir", "v.txt")), stdout);

        var txt = Path.Combine(_dir, "frase.txt");
        File.WriteAllText(txt, "el perro come pan");
        (code, stdout) = CliTests.RunExe("--translate-text", "--from", "es", "--to", "en", "--in", txt, "--out", Path.Combine(_dir, "frase.en.txt"));
        Assert.Equal(0, code);
        // This model gives back the source text unchanged.
        Assert.Equal("el perro come pan", File.ReadAllText(Path.Combine(_dir, "frase.en.txt")));

        var empty = Path.Combine(_dir, "vacio.srt");
        File.WriteAllText(empty, "");
        (code, stdout) = CliTests.RunExe("--translate-srt", "--from", "es", "--to", "en", "--in", empty);
        // An empty SRT must give exit code 1.
        Assert.Equal(1, code);
        Assert.Contains("\"ok\":false", stdout);
    }

    [Fact]
    public void TheSettingsDownloadRunsAsAGridRowUntilTheModelIsReady()
    {
        // The model is removed so that the row has a real download to show.
        if (Directory.Exists(NllbModelDownloader.OnnxModelDir)) Directory.Delete(NllbModelDownloader.OnnxModelDir, true);
        var form = Ui.StartMainForm();
        try
        {
            var refreshed = new ManualResetEventSlim();
            // refreshed is set by the callback once the download has finished.
            Ui.Run(() => Ui.Call(form, "StartOnnxModelDownload", new Action(refreshed.Set)));
            // Exactly one model-download row must exist.
            var row = Ui.Run(() => Ui.Get<List<DownloadItem>>(form, "_downloads").Single(d => d.IsModelDownload));
            Assert.True(refreshed.Wait(60000));
            Assert.Equal(DownloadStatus.Completed, row.Status);
            Assert.True(NllbModelDownloader.IsModelReady());
            // The finished row leaves the grid a few seconds later.
            Ui.WaitUntil(() => Ui.Get<DataGridView>(form, "_downloadGrid").Rows.Count == 0, 10000);
        }
        finally { Ui.Close(form); }
    }
}
