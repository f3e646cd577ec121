using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using MideVio.Models;
using MideVio.Services;

namespace MideVio.Tests;

/// <summary>La cola de descargas tal como MainForm crea y usa DownloadService (yt-dlp y ffmpeg reales).</summary>
[Collection("ui")]
public class DownloadTests : IDisposable
{
    /// <summary>
    /// A real 3 s 320x240 clip with a 440 Hz tone, so yt-dlp and ffmpeg handle it as real media;
    /// -shortest ends it with the shorter stream.
    /// </summary>
    private static readonly byte[] Clip = MediaDetectionTests.MakeMedia("mp4",
        "-f lavfi -i testsrc=size=320x240:rate=25 -f lavfi -i sine=frequency=440 -t 3 -pix_fmt yuv420p -shortest");
    private readonly WebServer _web = new();
    private readonly MainForm _form;
    /// <summary>
    /// A fresh folder per test instance, so files left by another test never show up in
    /// Directory.GetFiles checks.
    /// </summary>
    private readonly string _out = Path.Combine(Path.GetTempPath(), "mv-out-" + Guid.NewGuid().ToString("N"));

    public DownloadTests()
    {
        _form = Ui.StartMainForm();
        Settings(s => s.OutputDirectory = _out);
    }

    public void Dispose()
    {
        Ui.Close(_form);
        // The form saves its settings on close; the next test starts from the defaults.
        File.Delete(AppSettings.SettingsPath);
        _web.Dispose();
    }

    /// <summary>
    /// Runs on the UI thread and then clears _downloadService, so the next download builds a
    /// service that reads the changed settings.
    /// </summary>
    private void Settings(Action<AppSettings> change) => Ui.Run(() =>
    {
        change(Ui.Get<AppSettings>(_form, "_settings"));
        Ui.Set(_form, "_downloadService", null);
    });

    private DownloadItem Start(string url, string title, string format = "mp4") => Ui.Run(() =>
    {
        // The item StartDownload creates is the last one in _downloads.
        Ui.Call(_form, "StartDownload", new DetectedMedia { Url = url, Title = title, Format = format }, false, null);
        return Ui.Get<List<DownloadItem>>(_form, "_downloads").Last();
    });

    /// <summary>
    /// Rows are found by Tag, which holds the DownloadItem; a null cell value reads as "".
    /// </summary>
    private string Cell(DownloadItem item, string column) => Ui.Run(() =>
        Ui.Get<DataGridView>(_form, "_downloadGrid").Rows.Cast<DataGridViewRow>().First(r => r.Tag == item).Cells[column].Value?.ToString() ?? "");

    [Fact]
    public void ADownloadFinishesIntoTheOutputFolderWithTheGridFilled()
    {
        var url = _web.Add("/clip.mp4", "video/mp4", Clip);
        var item = Start(url, "Clip");
        Ui.WaitUntil(() => item.Status == DownloadStatus.Completed, 60000, () => item.StatusText + " " + item.ErrorMessage);
        Assert.True(File.Exists(item.OutputPath));
        Assert.Equal(_out, Path.GetDirectoryName(item.OutputPath));
        // Same length as Clip: the served bytes are kept as they are, not re-encoded.
        Assert.Equal(Clip.Length, new FileInfo(item.OutputPath!).Length);
        Ui.Run(() => Ui.Call(_form, "RefreshDownloadGrid"));
        Assert.Equal("100.0%", Cell(item, "Progress"));
        Assert.NotEqual("", Cell(item, "Size"));
        Assert.Equal(Strings.Translate("action.open_folder"), Cell(item, "Action"));
    }

    [Fact]
    public void AudioOnlyLeavesJustAnMp3()
    {
        var url = _web.Add("/song.mp4", "video/mp4", Clip);
        Ui.Run(() => Ui.Get<CheckBox>(_form, "_audioOnlyCheck").Checked = true);
        try
        {
            var item = Start(url, "Cancion");
            Ui.WaitUntil(() => item.Status == DownloadStatus.Completed, 60000, () => item.StatusText + " " + item.ErrorMessage);
            Assert.Equal(".mp3", Path.GetExtension(item.OutputPath));
            Assert.Equal(item.OutputPath, item.AudioPath);
            // Only the mp3 is left in the folder: the downloaded mp4 does not stay beside it.
            Assert.Equal(new[] { Path.GetFileName(item.OutputPath) }, Directory.GetFiles(_out).Select(Path.GetFileName).ToArray());
        }
        finally { Ui.Run(() => Ui.Get<CheckBox>(_form, "_audioOnlyCheck").Checked = false); }
    }

    [Fact]
    public void WithOneSlotTheSecondWaitsAndCancellingTheFirstLetsItRun()
    {
        Settings(s => s.MaxConcurrentDownloads = 1);
        // Throttled to 4000 bytes per second so the first download is still running while the
        // second waits.
        var slow = _web.Add("/slow.mp4", "video/mp4", Clip, bytesPerSecond: 4000);
        var quick = _web.Add("/quick.mp4", "video/mp4", Clip);
        var first = Start(slow, "Lento");
        Ui.WaitUntil(() => first.DownloadedBytes > 0, 30000);
        var second = Start(quick, "Rapido");
        // 1.5 s gives the queue time to start the second if a slot were free; still Queuing shows
        // the single slot holds.
        Thread.Sleep(1500);
        Assert.Equal(DownloadStatus.Queuing, second.Status);
        Assert.Equal(Strings.Translate("phase.queuing"), Cell(second, "Status"));

        // Cancel from the Action cell, as a click does.
        Ui.Run(() => Ui.Call(_form, "CancelDownloadItem", first));
        Ui.WaitUntil(() => first.Status == DownloadStatus.Cancelled, 20000);
        Ui.WaitUntil(() => second.Status == DownloadStatus.Completed, 60000, () => second.StatusText);
        // A cancelled row offers Retry in its Action cell.
        Assert.Equal(Strings.Translate("action.retry"), Cell(first, "Action"));
    }

    /// <summary>Contesta Sí o No a la pregunta abierta con ese título.</summary>
    private static void Answer(string titleKey, bool yes) => Ui.Click(Ui.Dialog(titleKey), yes ? "Yes" : "No");

    /// <summary>Pulsa "Detener todo" y contesta su pregunta (Sí conserva los parciales, No los borra).</summary>
    internal static void StopAll(MainForm form, bool keep)
    {
        // Posted with BeginInvoke so the handler, and the modal question it opens, run after
        // Ui.Run has returned; Answer can then find the dialog and click it.
        Ui.Run(() => form.BeginInvoke(new Action(() => Ui.Call(form, "OnStopAllDownloads", null, EventArgs.Empty))));
        Answer("dlg.stop_all.title", keep);
    }

    /// <summary>
    /// yt-dlp keeps unfinished data in .part files until a download completes.
    /// </summary>
    private string[] Partials() => Directory.GetFiles(_out, "*.part").Select(Path.GetFileName).ToArray()!;

    [Fact]
    public void StopAllDiscardsThePartialFilesOnNoAndKeepsThemOnYes()
    {
        var a = Start(_web.Add("/a.mp4", "video/mp4", Clip, bytesPerSecond: 4000), "a");
        var b = Start(_web.Add("/b.mp4", "video/mp4", Clip, bytesPerSecond: 4000), "b");
        // Waits for both .part files on disk, not just for counted bytes, so there are partials
        // for "No" to delete.
        Ui.WaitUntil(() => a.DownloadedBytes > 0 && b.DownloadedBytes > 0 && Partials().Length == 2, 30000, () => $"{a.Status} {a.DownloadedBytes} {b.Status} {b.DownloadedBytes} " + string.Join(",", Directory.GetFiles(_out)));
        StopAll(_form, keep: false);
        Ui.WaitUntil(() => a.Status == DownloadStatus.Cancelled && b.Status == DownloadStatus.Cancelled, 20000);
        // "No" removed every partial file.
        Assert.Empty(Partials());

        var c = Start(_web.Add("/c.mp4", "video/mp4", Clip, bytesPerSecond: 4000), "c");
        Ui.WaitUntil(() => c.DownloadedBytes > 0 && Partials().Length == 1, 30000);
        StopAll(_form, keep: true);
        Ui.WaitUntil(() => c.Status == DownloadStatus.Cancelled, 20000);
        // "Yes" left the one partial file of c in place.
        Assert.Single(Partials());
    }

    [Fact]
    public void TheConcurrencyLimitHoldsWhenTheServiceIsRecreated()
    {
        Settings(s => s.MaxConcurrentDownloads = 2);
        var items = new List<DownloadItem>();
        for (int i = 0; i < 2; i++) items.Add(Start(_web.Add($"/r{i}.mp4", "video/mp4", Clip, bytesPerSecond: 4000), "r" + i));
        Ui.WaitUntil(() => items.All(d => d.DownloadedBytes > 0), 30000);
        // Saving the settings drops the service; the next downloads get a new one.
        Settings(s => { });
        for (int i = 2; i < 4; i++) items.Add(Start(_web.Add($"/r{i}.mp4", "video/mp4", Clip, bytesPerSecond: 4000), "r" + i));
        Thread.Sleep(2000);
        // Exactly two running across the old and the new service: the limit is shared, not counted
        // per service.
        Assert.Equal(2, items.Count(d => d.Status == DownloadStatus.Downloading));
        Assert.All(items.Skip(2), d => Assert.Equal(DownloadStatus.Queuing, d.Status));
        Ui.Run(() => items.ForEach(d => Ui.Call(_form, "CancelDownloadItem", d)));
        Ui.WaitUntil(() => items.All(d => d.Status == DownloadStatus.Cancelled), 20000);
    }

    [Fact]
    public void AFailingUrlGivesAnErrorRowWithItsReasonAndCanBeRetried()
    {
        var missing = _web.BaseUrl + "/missing.mp4";
        var item = Start(missing, "Roto");
        Ui.WaitUntil(() => item.Status == DownloadStatus.Error, 60000, () => item.StatusText);
        Assert.Contains("404", item.ErrorMessage);
        // The full reason is shown as the tooltip of the Status cell.
        Assert.Equal(item.ErrorMessage, Ui.Run(() =>
            Ui.Get<DataGridView>(_form, "_downloadGrid").Rows.Cast<DataGridViewRow>().First(r => r.Tag == item).Cells["Status"].ToolTipText));
        Assert.Contains(Ui.Get<TextBox>(_form, "_logBox").Text.Split('\n'), l => l.Contains("[ERROR] Roto:"));

        // The file appears: retrying from the context menu finishes it.
        _web.Add("/missing.mp4", "video/mp4", Clip);
        Ui.Run(() =>
        {
            var grid = Ui.Get<DataGridView>(_form, "_downloadGrid");
            grid.ClearSelection();
            grid.Rows.Cast<DataGridViewRow>().First(r => r.Tag == item).Selected = true;
            Ui.Call(_form, "OnRetryDownload", null, EventArgs.Empty);
        });
        Ui.WaitUntil(() => item.Status == DownloadStatus.Completed, 60000, () => item.StatusText);
    }

    [Fact]
    public void CookiesFromABrowserWithoutProfileAreReportedAndTheDownloadGoesOnWithout()
    {
        Settings(s => s.CookiesFromBrowser = "firefox");
        // The service is built first so the handler below is attached to the one that will run the
        // downloads.
        var service = Ui.Run(() => { Ui.Call(_form, "EnsureDownloadService"); return Ui.Get<DownloadService>(_form, "_downloadService"); });
        var reported = new List<string>();
        service.OnCookiesUnavailable += reported.Add;
        var url = _web.Add("/cookies.mp4", "video/mp4", Clip);
        // Two downloads failing together ask once; both go on without cookies.
        var items = new[] { "Galletas", "Rosquillas" }.Select(t => new DownloadItem { Url = _web.Add("/" + t + ".mp4", "video/mp4", Clip), Title = t, Quality = "best" }).ToList();
        // Enqueued straight on the service; both fail their cookie attempt at about the same time.
        var both = items.Select(service.EnqueueDownloadAsync).ToArray();
        // One answer covers both downloads.
        Answer("cookies.unavailable.title", yes: false);
        Task.WaitAll(both, 60000);
        // Reported once for two failures.
        Assert.Equal(new[] { "firefox" }, reported);
        Assert.All(items, i => Assert.Equal(DownloadStatus.Completed, i.Status));
        // Answered "No": the next download tries the cookies first again.
        var next = new DownloadItem { Url = url, Title = "Barquillos", Quality = "best" };
        var again = service.EnqueueDownloadAsync(next);
        Answer("cookies.unavailable.title", yes: false);
        again.Wait(60000);
        Assert.Equal(new[] { "firefox", "firefox" }, reported);
        // No cookie question is left open.
        Assert.DoesNotContain(Application.OpenForms.Cast<Form>(), f => f.Text == Strings.Translate("cookies.unavailable.title"));
        Assert.Equal(DownloadStatus.Completed, next.Status);
    }

    [Fact]
    public void WithDenoInstalledYtDlpFindsItsFolderFirstOnThePath()
    {
        var tools = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tools");
        var exe = Path.Combine(tools, "yt-dlp.exe");
        var deno = Path.Combine(tools, "deno", "deno.exe");
        // An empty deno.exe is written only if none exists, and only that one is removed again;
        // the check looks only at its folder on PATH.
        bool madeDeno = !File.Exists(deno);
        Directory.CreateDirectory(Path.GetDirectoryName(deno)!);
        if (madeDeno) File.WriteAllText(deno, "");
        var seen = Path.Combine(_out, "path.txt");
        Directory.CreateDirectory(_out);
        // The real yt-dlp is moved aside; finally puts it back so later tests use it.
        File.Move(exe, exe + ".real");
        try
        {
            // A wrapper in yt-dlp's place notes its PATH and runs the real one.
            File.WriteAllText(exe, $"#!/bin/sh\necho \"$PATH\" > \"{seen}\"\nexec \"{exe}.real\" \"$@\"\n");
            // The wrapper is a shell script and needs the execute bit to run.
            Process.Start("chmod", $"+x \"{exe}\"")!.WaitForExit();
            var item = Start(_web.Add("/deno.mp4", "video/mp4", Clip), "Deno");
            Ui.WaitUntil(() => item.Status == DownloadStatus.Completed, 60000, () => item.StatusText + " " + item.ErrorMessage);
            // The deno folder must be the first PATH entry, followed by the path separator.
            Assert.StartsWith(Path.Combine(tools, "deno") + Path.PathSeparator, File.ReadAllText(seen));
        }
        finally
        {
            File.Delete(exe);
            File.Move(exe + ".real", exe);
            if (madeDeno) File.Delete(deno);
        }
    }

    [Fact]
    public void ALiveRtmpRecordingStopsOnRequestAndKeepsAPlayableFile()
    {
        // Port 0 lets the system pick a free port; the listener is stopped so ffmpeg can bind it.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var rtmp = $"rtmp://127.0.0.1:{port}/live/cam1";
        // ffmpeg is the RTMP server here (-listen 1), sending in real time (-re) for at most 60 s.
        using var source = Process.Start(new ProcessStartInfo("ffmpeg",
            $"-hide_banner -loglevel quiet -re -f lavfi -i testsrc=size=320x240:rate=25 -t 60 -pix_fmt yuv420p -c:v libx264 -preset ultrafast -f flv -listen 1 {rtmp}")
            { UseShellExecute = false, RedirectStandardInput = true })!;
        try
        {
            // Gives ffmpeg time to start listening before the recorder connects.
            Thread.Sleep(1000);
            // The "wowza-rtmp" format makes the item a stream.
            var item = Start(rtmp, "cam1", "wowza-rtmp");
            Assert.True(item.IsStream);
            // 50,000 bytes ensures the recording holds enough data for a playable file.
            Ui.WaitUntil(() => item.DownloadedBytes > 50_000, 30000, () => item.StatusText + " " + item.ErrorMessage);
            Ui.Run(() =>
            {
                var grid = Ui.Get<DataGridView>(_form, "_downloadGrid");
                grid.ClearSelection();
                grid.Rows.Cast<DataGridViewRow>().First(r => r.Tag == item).Selected = true;
                Ui.Call(_form, "OnCancelDownload", null, EventArgs.Empty);
            });
            // Stopping a live recording ends it as Completed, keeping what was recorded.
            Ui.WaitUntil(() => item.Status == DownloadStatus.Completed, 20000, () => item.StatusText + " " + item.ErrorMessage);
            using var ffprobe = Process.Start(new ProcessStartInfo("ffprobe", $"-v error -show_entries format=duration -of csv=p=0 \"{item.OutputPath}\"")
                { UseShellExecute = false, RedirectStandardOutput = true })!;
            var duration = ffprobe.StandardOutput.ReadToEnd();
            ffprobe.WaitForExit();
            Assert.Equal(0, ffprobe.ExitCode);
            // ffprobe prints a dot decimal, so the duration is parsed with the invariant culture.
            Assert.True(double.Parse(duration.Trim(), System.Globalization.CultureInfo.InvariantCulture) > 0.5, duration);
        }
        finally { try { source.Kill(); } catch { } }
    }
}

public class DownloadRulesTests
{
    /// <summary>
    /// Phase texts are checked in Spanish.
    /// </summary>
    public DownloadRulesTests() => Strings.Set(Strings.Lang.Spanish);

    [Fact]
    public void YtDlpLinesFillProgressFilesAndPhases()
    {
        var item = new DownloadItem { Status = DownloadStatus.Downloading };
        // Fields: downloaded, total, estimated total, speed, ETA; NA means unknown. Progress lines
        // return false.
        Assert.False(DownloadService.ParseYtDlpLine(item, "[MVPROG] 2048 10240 NA 512.5 16", false));
        Assert.Equal(2048, item.DownloadedBytes);
        Assert.Equal(10240, item.TotalBytes);
        Assert.Equal(512.5, item.BytesPerSecond);
        Assert.Equal(TimeSpan.FromSeconds(16), item.YtDlpEta);
        // With total NA the estimate fills TotalBytes (20480), and ETA NA clears YtDlpEta.
        DownloadService.ParseYtDlpLine(item, "[MVPROG] 4096 NA 20480.0 NA NA", false);
        Assert.Equal(20480, item.TotalBytes);
        Assert.Null(item.YtDlpEta);

        // A ".f137" destination is a single format stream, shown as the video phase.
        Assert.True(DownloadService.ParseYtDlpLine(item, "[download] Destination: /o/v [x].f137.mp4", false));
        Assert.Equal("Descargando vídeo", item.Phase);
        Assert.True(DownloadService.ParseYtDlpLine(item, "[Merger] Merging formats into \"/o/v [x].mp4\"", false));
        Assert.Equal("/o/v [x].mp4", item.OutputPath);
        Assert.Equal(DownloadStatus.Converting, item.Status);
        Assert.True(DownloadService.ParseYtDlpLine(item, "[ExtractAudio] Destination: /o/v [x].mp3", false));
        Assert.Equal("/o/v [x].mp3", item.AudioPath);
        // Audio extraction sets AudioPath and leaves OutputPath on the merged mp4.
        Assert.Equal("/o/v [x].mp4", item.OutputPath);
        // A file already there counts whole.
        var done = Path.GetTempFileName();
        File.WriteAllBytes(done, new byte[1234]);
        // Both byte counts come from the file on disk: 1234 and 1234.
        DownloadService.ParseYtDlpLine(item, $"[download] {done} has already been downloaded", false);
        Assert.Equal(done, item.OutputPath);
        Assert.Equal(1234, item.DownloadedBytes);
        Assert.Equal(1234, item.TotalBytes);
        File.Delete(done);
    }

    [Fact]
    public void ErrorsMapToTheUsersWords()
    {
        Assert.Equal(Strings.Translate("friendly.forbidden"), DownloadService.MapErrorToFriendly("ERROR: [youtube] x: HTTP Error 403: Forbidden"));
        Assert.Equal(Strings.Translate("friendly.sign_in"), DownloadService.MapErrorToFriendly("ERROR: Sign in to confirm your age"));
        Assert.Equal(Strings.Translate("friendly.timeout"), DownloadService.MapErrorToFriendly("ERROR: Read timed out."));
        Assert.Equal(Strings.Translate("error.disk_full"), DownloadService.MapErrorToFriendly("OSError: [Errno 28] No space left on device"));
        Assert.Equal(Strings.Translate("friendly.cookies_db"), DownloadService.MapErrorToFriendly("ERROR: Could not copy Chrome cookie database."));
        // An unmapped error keeps its text without the "ERROR: " prefix and the "; please report…"
        // tail.
        Assert.Equal("[generic] None: Unable to download webpage: HTTP Error 404: Not Found",
            DownloadService.MapErrorToFriendly("ERROR: [generic] None: Unable to download webpage: HTTP Error 404: Not Found; please report this issue on https://x"));
    }
}
