using System.Diagnostics;
using MideVio.Models;
using MideVio.Services;

namespace MideVio.Tests;

/// <summary>Whisper (stand-in sobre pocketsphinx) y OpenRouter (espejo) a través de DownloadService.</summary>
[Collection("ui")]
public class TranscriptionTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own folder, so WAVs and outputs never collide.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "mv-tr-" + Guid.NewGuid().ToString("N"));

    public TranscriptionTests()
    {
        _ = Mirror.Url;
        Directory.CreateDirectory(_dir);
        // Whisper is removed before and after each test, so every test starts without it. Tests
        // that need it call Install.
        WhisperService.Instance.RemoveBinary();
    }

    public void Dispose()
    {
        WhisperService.Instance.RemoveBinary();
        File.Delete(AppSettings.SettingsPath);
    }

    /// <summary>Voz real: espeak-ng dice la frase en un WAV.</summary>
    internal static string Speech(string dir, string text)
    {
        var wav = Path.Combine(dir, "voz.wav");
        // The WAV is read only after espeak-ng exits, once it is complete.
        using var p = Process.Start(new ProcessStartInfo("espeak-ng", $"-w \"{wav}\" \"{text}\"") { UseShellExecute = false })!;
        p.WaitForExit();
        return wav;
    }

    private static void Install(string variant = "q5_0")
    {
        var seen = new List<int>();
        // The install must report 100% at some point.
        WhisperService.Instance.EnsureInstalledAsync(variant, WhisperService.Instance.DetectBackend(null), (_, pct) => seen.Add(pct), CancellationToken.None).Wait();
        Assert.Contains(100, seen);
    }

    [Fact]
    public void InstallFromTheMirrorThenRemoveAndACancelledInstallLeavesNothing()
    {
        // An already-cancelled token must stop the install before anything is left behind.
        var cancelled = new CancellationTokenSource();
        cancelled.Cancel();
        Assert.ThrowsAny<OperationCanceledException>(() =>
        {
            try { WhisperService.Instance.EnsureInstalledAsync("q8_0", WhisperService.HwBackend.Cpu, (_, _) => { }, cancelled.Token).Wait(); }
            catch (AggregateException e) { throw e.InnerException!; }
        });
        Assert.False(WhisperService.Instance.IsReady("q8_0"));

        Install();
        Assert.Equal(WhisperService.HwBackend.Cpu, WhisperService.Instance.InstalledBuild());
        Assert.True(WhisperService.Instance.IsReady("q5_0"));
        // Only the variant that was installed counts as ready.
        Assert.False(WhisperService.Instance.IsReady("f16"));
        WhisperService.Instance.RemoveBinary();
        Assert.Null(WhisperService.Instance.InstalledBuild());
        Assert.False(WhisperService.Instance.IsReady("q5_0"));
    }

    [Fact]
    public void AutoTranscribeAfterADownloadLeavesSrtAndTxtBesideTheAudio()
    {
        Install();
        using var web = new WebServer();
        var url = web.Add("/voz.wav", "audio/wav", File.ReadAllBytes(Speech(_dir, "hello world this is a test")));
        var form = Ui.StartMainForm();
        try
        {
            var item = Ui.Run(() =>
            {
                Ui.Get<AppSettings>(form, "_settings").OutputDirectory = _dir;
                Ui.Get<CheckBox>(form, "_autoTranscribeCheck").Checked = true; // Whisper is ready: no install prompt
                Ui.Call(form, "StartDownload", new DetectedMedia { Url = url, Title = "Voz" }, false, null);
                return Ui.Get<List<DownloadItem>>(form, "_downloads").Single();
            });
            // The wait also ends on Error so a failure shows up at once, with ErrorMessage as the
            // assert message.
            Ui.WaitUntil(() => item.Status is DownloadStatus.Completed or DownloadStatus.Error, 90000);
            Assert.True(item.Status == DownloadStatus.Completed, item.ErrorMessage);
            // The .srt name comes from SanitizeWhisperBase of the output path, not from the raw
            // file name.
            var srt = WhisperService.SanitizeWhisperBase(item.OutputPath!) + ".srt";
            var cues = File.ReadAllText(srt);
            // The SRT must start with cue 1, a timing line and a word.
            Assert.Matches(@"^1\n\d\d:\d\d:\d\d,\d{3} --> \d\d:\d\d:\d\d,\d{3}\n\w+", cues);
            Assert.NotEmpty(File.ReadAllText(Path.ChangeExtension(srt, ".txt")).Trim());
            // The temporary whisper-*.wav files must be gone once transcription ends.
            Assert.Empty(Directory.GetFiles(Path.Combine(Path.GetTempPath(), "MideVio"), "whisper-*.wav"));

            // Stop All also stops a row that is transcribing.
            var longUrl = web.Add("/larga.wav", "audio/wav", File.ReadAllBytes(Speech(_dir, string.Join(" ", Enumerable.Repeat("hello world this is a test", 40)))));
            var slow = Ui.Run(() =>
            {
                Ui.Call(form, "StartDownload", new DetectedMedia { Url = longUrl, Title = "Larga" }, false, null);
                return Ui.Get<List<DownloadItem>>(form, "_downloads").Last();
            });
            Ui.WaitUntil(() => slow.Status == DownloadStatus.Transcribing, 60000);
            DownloadTests.StopAll(form, keep: false);
            // A row stopped while transcribing ends Cancelled, not Error.
            Ui.WaitUntil(() => slow.Status == DownloadStatus.Cancelled, 20000);
        }
        finally
        {
            Ui.Run(() => Ui.Get<CheckBox>(form, "_autoTranscribeCheck").Checked = false);
            Ui.Close(form);
        }
    }

    [Fact]
    public void TranscribeLocalVideoWithOpenRouterAsksNoInstallAndLocallyOffersTheInstallFirst()
    {
        var dir = Path.Combine(_dir, "picked");
        Directory.CreateDirectory(dir);
        // Two copies of one phrase give two rows with the same work.
        foreach (var name in new[] { "uno.wav", "dos.wav" })
            File.Copy(Speech(_dir, "hello world"), Path.Combine(dir, name));
        var form = Ui.StartMainForm();
        try
        {
            var button = Ui.Run(() => MediaDetectionTests.AllControls(form).OfType<Button>().First(b => b.Text == Strings.Translate("btn.transcribe_local")));
            // Click the button, go to the folder in the file dialog, pick both files, open, OK.
            void PickBoth()
            {
                Ui.Run(() => form.BeginInvoke(new Action(button.PerformClick)));
                var files = Ui.Dialog("transcribe.dialog.title", 30000);
                Ui.Run(() =>
                {
                    // Typing the folder into the file-name box and pressing Open moves the dialog
                    // there. The box is found by name or by its DropDown style.
                    MediaDetectionTests.AllControls(files).OfType<ComboBox>().First(c => c.Name == "fileNameComboBox" || c.DropDownStyle == ComboBoxStyle.DropDown).Text = dir;
                    Ui.Click(files, "Open");
                });
                // The listing must show both files before they can be selected.
                Ui.WaitUntil(() => MediaDetectionTests.AllControls(files).OfType<ListView>().First().Items.Count == 2);
                Ui.Run(() =>
                {
                    foreach (ListViewItem item in MediaDetectionTests.AllControls(files).OfType<ListView>().First().Items) item.Selected = true;
                    Ui.Click(files, "Open");
                });
                Ui.Click(Ui.Dialog("transcribe.lang.title", 30000), Strings.Translate("btn.ok"));
            }
            // Both rows of the round end Completed with .srt/.txt beside each file.
            void BothTranscribed(int rowCount)
            {
                Ui.WaitUntil(() => Ui.Get<List<DownloadItem>>(form, "_downloads").Count(d => d.IsTranscribeOnly) == rowCount, 60000);
                // rowCount counts all rounds, so skipping rowCount - 2 keeps only this round's two
                // rows.
                var rows = Ui.Run(() => Ui.Get<List<DownloadItem>>(form, "_downloads").Where(d => d.IsTranscribeOnly).Skip(rowCount - 2).ToList());
                Ui.WaitUntil(() => rows.All(d => d.Status is DownloadStatus.Completed or DownloadStatus.Error), 90000);
                Assert.All(rows, d => Assert.True(d.Status == DownloadStatus.Completed, d.ErrorMessage));
                foreach (var name in new[] { "uno", "dos" })
                {
                    Assert.True(File.Exists(Path.Combine(dir, name + ".srt")) && File.Exists(Path.Combine(dir, name + ".txt")), name);
                    // The outputs are deleted so the next round's existence check cannot pass on
                    // old files.
                    File.Delete(Path.Combine(dir, name + ".srt"));
                    File.Delete(Path.Combine(dir, name + ".txt"));
                }
            }

            // OpenRouter runs remotely: with Whisper missing, no install is asked and both are queued.
            // Without a key both fail; with the key set, Retry transcribes them again.
            Ui.Run(() => Ui.Get<AppSettings>(form, "_settings").TranscribeBackend = "openrouter");
            PickBoth();
            // The wait also ends if the install dialog appears, so an unwanted prompt fails fast
            // instead of timing out.
            Ui.WaitUntil(() => Ui.Get<List<DownloadItem>>(form, "_downloads").Count(d => d.IsTranscribeOnly) == 2
                || Application.OpenForms.Cast<Form>().Any(f => f.Text == Strings.Translate("dlg.whisper_install.title")), 30000);
            Assert.DoesNotContain(Strings.Translate("dlg.whisper_install.title"), Ui.Run(() => Application.OpenForms.Cast<Form>().Select(f => f.Text).ToList()));
            // The list is copied, so later rows do not change the set being waited on.
            var failed = Ui.Run(() => Ui.Get<List<DownloadItem>>(form, "_downloads").ToList());
            Ui.WaitUntil(() => failed.All(d => d.Status == DownloadStatus.Error), 60000);
            Ui.Run(() =>
            {
                Ui.Get<AppSettings>(form, "_settings").OpenRouterApiKey = "sk-or-local";
                // Clearing the service makes it be built again with the new key.
                Ui.Set(form, "_downloadService", null);
                failed.ForEach(d => Ui.Call(form, "RetryDownload", d));
            });
            BothTranscribed(2);
            // The remote run never installed Whisper.
            Assert.False(WhisperService.Instance.IsReady("q5_0"));

            // The local backend with Whisper missing: the install is offered first.
            Ui.Run(() =>
            {
                Ui.Get<AppSettings>(form, "_settings").TranscribeBackend = "local";
                Ui.Set(form, "_downloadService", null);
            });
            PickBoth();
            Ui.Click(Ui.Dialog("dlg.whisper_install.title", 30000), "Yes");
            // Rows from both rounds are counted, so there are 4 transcribe-only rows.
            BothTranscribed(4);
        }
        finally { Ui.Close(form); }
    }

    private static DownloadService Service(string backend, string? key, string dir) =>
        new(dir, key, "openai/whisper-large-v3", 1, null, backend, "q5_0", "auto", null, 0);

    [Fact]
    public void OpenRouterTranscribesThroughTheMirrorAndAnEmptyKeyFailsWithItsError()
    {
        var wav = Speech(_dir, "hello world this is a test");
        var item = new DownloadItem { Title = "Voz" };
        // Wait(60000) returns false on a timeout without throwing; the status check then fails
        // with the row's error.
        Service("openrouter", "sk-or-local", _dir).StartLocalTranscribe(wav, null, "auto", item).Wait(60000);
        Assert.True(item.Status == DownloadStatus.Completed, item.ErrorMessage);
        Assert.Matches(@"^1\n\d\d:\d\d:\d\d,\d{3} --> ", File.ReadAllText(Path.ChangeExtension(wav, ".srt")));

        var failed = new DownloadItem { Title = "Sin clave" };
        string? raw = null;
        var service = Service("openrouter", "", _dir);
        // OnError gives the raw error text, which must carry the 401 status.
        service.OnError += (_, e) => raw = e;
        service.StartLocalTranscribe(wav, null, "auto", failed).Wait(60000);
        Assert.Equal(DownloadStatus.Error, failed.Status);
        Assert.Contains("401", raw);
    }

    [Fact]
    public void WithoutTheEngineTheRowFailsAndSaysWhy()
    {
        var wav = Speech(_dir, "hello");
        var item = new DownloadItem { Title = "Voz" };
        // Whisper was removed in the constructor, so the local backend has no engine.
        Service("local", null, _dir).StartLocalTranscribe(wav, null, "auto", item).Wait(60000);
        Assert.Equal(DownloadStatus.Error, item.Status);
        Assert.Contains("no está instalado", item.ErrorMessage);
    }
}
