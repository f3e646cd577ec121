using System.Diagnostics;
using MideVio.Models;
using MideVio.Services;

namespace MideVio.Tests;

/// <summary>La lista lateral de medios a través de las pestañas de MainForm y sus detectores.</summary>
[Collection("ui")]
public class MediaDetectionTests : IDisposable
{
    private readonly WebServer _web = new();
    private readonly MainForm _form;

    public MediaDetectionTests()
    {
        // Without the ini file the form starts from its default settings.
        File.Delete(Path.Combine(Ui.DataDir, "MideVio.ini"));
        _form = Ui.StartMainForm();
        // Navigation waits until the first tab is ready.
        Ui.WaitUntil(() => Ui.TabsReady(_form, 1));
    }

    public void Dispose()
    {
        Ui.Close(_form);
        _web.Dispose();
    }

    /// <summary>Un fichero de medio real, hecho con el ffmpeg de Debian.</summary>
    internal static byte[] MakeMedia(string ext, string args)
    {
        // The extension selects ffmpeg's output container; the temp file is deleted once read.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + "." + ext);
        using (var p = Process.Start(new ProcessStartInfo("ffmpeg", "-hide_banner -loglevel error -y " + args + " " + path) { UseShellExecute = false })!)
            p.WaitForExit();
        var bytes = File.ReadAllBytes(path);
        File.Delete(path);
        return bytes;
    }

    private ListView List => Ui.Get<ListView>(_form, "_mediaList");

    /// <summary>
    /// A row reads title|quality|size; a size not yet known leaves it ending in "|".
    /// </summary>
    private string[] Rows() => Ui.Run(() => List.Items.Cast<ListViewItem>().Select(i => i.Text + "|" + i.SubItems[1].Text + "|" + i.SubItems[2].Text).ToArray());

    private void Go(string url) => Ui.Navigate(_form, url);

    [Fact]
    public void PageMediaAppearOnceWithSizesAndFollowNavigationAndTabs()
    {
        var clip = MakeMedia("mp4", "-f lavfi -i testsrc=size=160x120:rate=10 -t 1 -pix_fmt yuv420p");
        var tone = MakeMedia("mp3", "-f lavfi -i sine=frequency=440 -t 1");
        _web.Add("/clip.mp4", "video/mp4", clip);
        _web.Add("/tone.mp3", "audio/mpeg", tone);
        _web.Add("/other.webm", "video/webm", new byte[4096]);
        var first = _web.Page("/media", "<title>Medios</title><video src='clip.mp4'></video><audio><source src='tone.mp3'></audio>");
        var second = _web.Page("/otra", "<title>Otra</title><video src='other.webm'></video>");

        Go(first);
        // Waits until both rows have a size, not just until both appear.
        Ui.WaitUntil(() => Rows().Length == 2 && Rows().All(r => !r.EndsWith("|")), state: () => string.Join(";", Rows()));
        var rows = Rows();
        Assert.Contains(rows, r => r.EndsWith("|" + Size(clip.Length)));
        Assert.Contains(rows, r => r.EndsWith("|" + Size(tone.Length)));
        Assert.Equal(Strings.TranslateFormat("sidebar.media_count", 2), Ui.Run(() => Ui.Get<Label>(_form, "_mediaCountLabel").Text));
        // The later automatic scans report nothing twice.
        Thread.Sleep(3500);
        Assert.Equal(2, Rows().Length);

        Go(second);
        // Navigating replaces the list; 4096 bytes shows as "4.0 KB".
        Ui.WaitUntil(() => Rows().SequenceEqual(new[] { "Otra|best|4.0 KB" }), state: () => string.Join(";", Rows()));

        Ui.Run(() => Ui.Call(_form, "AddBrowserTab", first));
        // The new tab is shown, and the list shows its finds.
        Ui.WaitUntil(() => Rows().Length == 2 && Rows().All(r => r.StartsWith("Medios|")));
        Ui.Run(() => Ui.Get<TabControl>(_form, "_browserTabs").SelectedIndex = 0);
        // Going back to tab 0 shows its own list again.
        Assert.Equal("Otra", Assert.Single(Rows()).Split('|')[0]);
    }

    [Fact]
    public void RelativeFetchAddressesAreResolvedAndABackgroundTabsFindsStayInItsTab()
    {
        var clip = MakeMedia("mp4", "-f lavfi -i testsrc=size=160x120:rate=10 -t 1 -pix_fmt yuv420p");
        _web.Add("/sub/clip.mp4", "video/mp4", clip);
        _web.Add("/late.webm", "video/webm", new byte[2048]);
        // A relative fetch after 1 s, to be resolved against /sub/.
        var fetching = _web.Page("/sub/fetch", "<title>Fetch</title><script>setTimeout(function(){ fetch('clip.mp4'); }, 1000);</script>");
        var late = _web.Page("/late", "<title>Tarde</title><script>setTimeout(function(){ var v = document.createElement('video'); v.src = '/late.webm'; document.body.appendChild(v); }, 1000);</script>");

        Go(fetching);
        Ui.WaitUntil(() => Ui.Run(() => List.Items.Count == 1 && List.Items[0].SubItems[2].Text != ""), state: () => string.Join(";", Rows()));
        // Column 3 holds the resolved address.
        Assert.Equal(_web.BaseUrl + "/sub/clip.mp4", Ui.Run(() => List.Items[0].SubItems[3].Text));
        Assert.Equal(Size(clip.Length), Ui.Run(() => List.Items[0].SubItems[2].Text));

        // Tab B finds its video while tab A is shown: A's list stays as it was.
        var tabs = Ui.Get<TabControl>(_form, "_browserTabs");
        Ui.Run(() => Ui.Call(_form, "AddBrowserTab", late));
        Ui.WaitUntil(() => Ui.TabsReady(_form, 2));
        Ui.Run(() => tabs.SelectedIndex = 0);
        // Index 1 is the second tab's detector.
        var b = (MediaDetector)Ui.Get<System.Collections.IList>(_form, "_detectors")[1]!;
        Ui.WaitUntil(() => b.GetAllDetected().Any(), 15000);
        // Lets any misdirected list update land before the check.
        Thread.Sleep(300);
        Assert.Equal("Fetch", Assert.Single(Rows()).Split('|')[0]);
        Ui.Run(() => tabs.SelectedIndex = 1);
        Assert.Equal("Tarde", Assert.Single(Rows()).Split('|')[0]);
    }

    [Fact]
    public void ManifestVariantsFollowTheChosenQuality()
    {
        // A master playlist with 360p and 720p variants; by default its row shows 720p.
        _web.Add("/master.m3u8", "application/vnd.apple.mpegurl", System.Text.Encoding.ASCII.GetBytes(
            "#EXTM3U\n#EXT-X-STREAM-INF:BANDWIDTH=800000,RESOLUTION=640x360\nlow.m3u8\n#EXT-X-STREAM-INF:BANDWIDTH=2500000,RESOLUTION=1280x720\nhigh.m3u8\n"));
        foreach (var variant in new[] { "/low.m3u8", "/high.m3u8" })
            _web.Add(variant, "application/vnd.apple.mpegurl", System.Text.Encoding.ASCII.GetBytes("#EXTM3U\n#EXT-X-TARGETDURATION:10\n#EXTINF:10.0,\nseg0.ts\n#EXT-X-ENDLIST\n"));
        var page = _web.Page("/hls", "<title>Directo</title><video src='master.m3u8'></video><video src='low.m3u8'></video>");
        var det = Ui.Run(() => (MediaDetector)Ui.Get<System.Collections.IList>(_form, "_detectors")[0]!);
        // Finds a row by the address in column 3; null if there is none.
        string? Cell(string path, int i) => List.Items.Cast<ListViewItem>().SingleOrDefault(r => r.SubItems[3].Text == _web.BaseUrl + path)?.SubItems[i].Text;
        Go(page);
        // A variant playlist's one format has neither a height nor audio only: it stays "best", with no size.
        Ui.WaitUntil(() => Cell("/master.m3u8", 1) == "720p" && Ui.Get<System.Collections.IDictionary>(det, "_formats").Keys.Cast<DetectedMedia>().Any(m => m.Url.EndsWith("/low.m3u8")), 30000, () => string.Join(";", Rows()));
        Assert.Equal("best|", Ui.Run(() => Cell("/low.m3u8", 1) + "|" + Cell("/low.m3u8", 2)));

        var updated = new List<DetectedMedia>();
        Ui.Run(() =>
        {
            det.OnMediaUpdated += updated.Add;
            var combo = AllControls(_form).OfType<ComboBox>().First();
            // Takes the first ComboBox in the control tree, so reordering controls changes which
            // one this is.
            combo.SelectedIndex = 4; // 360p
        });
        Assert.Equal("360p", Ui.Run(() => Cell("/master.m3u8", 1)));
        // The quality change raises OnMediaUpdated for the master.
        Assert.Contains(updated, m => m.Url.EndsWith("/master.m3u8"));
    }

    [Fact]
    public void AWcsWebRtcPageGetsItsStreamEntry()
    {
        using var ws = new WebSocketServer();
        // The page sends the connection and playStream frames as a WCS client would, over a socket
        // the detector watches.
        var page = _web.Page("/wcs", "<title>Camara</title><script>" +
            $"var s = new WebSocket('{ws.Url}');" +
            "s.onopen = function() { s.send(JSON.stringify({message:'connection', data:[{appKey:'x'}]}));" +
            " s.send(JSON.stringify({message:'playStream', data:[{name:'cam1', mediaSessionId:'1', sdp:'v=0 oferta'}]})); };</script>");
        Go(page);
        Ui.WaitUntil(() => Rows().Any(r => r.StartsWith("WebRTC: cam1|")), state: () => string.Join(";", Rows()));
        var media = Ui.Run(() => (DetectedMedia)List.Items.Cast<ListViewItem>().First(i => i.Text == "WebRTC: cam1").Tag);
        Assert.Equal("wcs-webrtc", media.Format);
        Assert.Equal(ws.Url, media.Extra!["wss_url"]);
        Assert.Contains("playStream", media.Extra["client_frames"]);
        // play_index counts frames from 0: connection is 0, playStream is 1.
        Assert.Equal("1", media.Extra["play_index"]);

        // Refresh rescans the page and keeps the stream the sniffer found on it.
        Ui.Run(() => Ui.Call(_form, "DetectMediaAsync"));
        Ui.WaitUntil(() => Ui.Get<Button>(_form, "_refreshMediaButton").Enabled && Rows().Any(r => r.StartsWith("WebRTC: cam1|")), state: () => string.Join(";", Rows()));

        // Selecting it shows its address in the status bar.
        Ui.Run(() => List.Items.Cast<ListViewItem>().First(i => i.Text == "WebRTC: cam1").Selected = true);
        Assert.Equal(media.Url, Ui.Run(() => Ui.Get<ToolStripStatusLabel>(_form, "_statusLabel").Text));

        // Downloading it starts the hidden recorder, which replays the handshake on the same socket
        // server; with no WCS media server behind it nothing arrives and the row says so.
        var outDir = Path.Combine(Path.GetTempPath(), "mv-wcs-" + Guid.NewGuid().ToString("N"));
        Ui.Run(() => Ui.Get<AppSettings>(_form, "_settings").OutputDirectory = outDir);
        // Only frames received after this count are the recorder's replay.
        int before = ws.Received.Count;
        Ui.Run(() => Ui.Call(_form, "OnDownloadSelected", null, EventArgs.Empty));
        var item = Ui.Run(() => Ui.Get<List<DownloadItem>>(_form, "_downloads").Single());
        Ui.WaitUntil(() => item.Status == DownloadStatus.Error, 40000, () => item.StatusText);
        // Received is locked because the socket server adds to it from its own thread.
        lock (ws.Received)
        {
            var replay = ws.Received.Skip(before).ToList();
            Assert.Equal(2, replay.Count);
            Assert.Contains("\"connection\"", replay[0]);
            // The replayed playStream carries the recorder's own offer with m=video, not the
            // page's "v=0 oferta".
            Assert.Contains("m=video", replay[1]);
        }
        Assert.Contains("[wcs-webview] no llegó ningún medio", Ui.Get<TextBox>(_form, "_logBox").Text);
        // The form saved the changed OutputDirectory; deleting the file lets the next test start
        // from defaults.
        File.Delete(AppSettings.SettingsPath);
    }

    /// <summary>
    /// Matches the list's format: below 1 MiB in KB, else MB, one decimal, e.g. 4096 gives "4.0 KB"
    /// and 1,572,864 gives "1.5 MB".
    /// </summary>
    private static string Size(long bytes) => bytes < 1024 * 1024 ? $"{bytes / 1024.0:F1} KB" : $"{bytes / (1024.0 * 1024):F1} MB";

    /// <summary>
    /// Depth first, each control before its children.
    /// </summary>
    internal static IEnumerable<Control> AllControls(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(AllControls(c)));
}
