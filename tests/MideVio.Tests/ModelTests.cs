using MideVio.Models;
using MideVio.Services;

namespace MideVio.Tests;

public class DownloadItemTests
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test starts in Spanish, the language the
    /// StatusText strings below are written in.
    /// </summary>
    public DownloadItemTests() => Strings.Set(Strings.Lang.Spanish);

    [Fact]
    public void ProgressComesFromBytesAndIsClamped()
    {
        // With no TotalBytes the percent stays 0, whatever has been downloaded.
        Assert.Equal(0, new DownloadItem { DownloadedBytes = 50 }.ProgressPercent);
        Assert.Equal(42, new DownloadItem { TotalBytes = 100, DownloadedBytes = 42 }.ProgressPercent);
        // 130 of 100 bytes is clamped to 100, never above it.
        Assert.Equal(100, new DownloadItem { TotalBytes = 100, DownloadedBytes = 130 }.ProgressPercent);
    }

    [Fact]
    public void StatusTextShowsPhaseWhileWorkingAndTheOutcomeWhenDone()
    {
        var item = new DownloadItem { Status = DownloadStatus.Downloading, Phase = "Uniendo vídeo + audio" };
        Assert.StartsWith("Uniendo vídeo + audio", item.StatusText);
        item.Status = DownloadStatus.Queuing;
        item.Phase = null;
        Assert.Equal("En cola", item.StatusText);
        item.Status = DownloadStatus.Failed;
        item.ErrorMessage = "HTTP 403";
        Assert.Equal("Error: HTTP 403", item.StatusText);
        // MarkCompleted overrides the failed state and its error, and sets CompletedAt.
        item.MarkCompleted();
        Assert.Equal("Completado ✓", item.StatusText);
        Assert.NotNull(item.CompletedAt);
    }

    [Fact]
    public void TheTwoNamesOfAStateAreTheSameState()
    {
        // Each pair is one enum value under two names, so comparing against either name matches.
        Assert.Equal(DownloadStatus.Queuing, DownloadStatus.Queued);
        Assert.Equal(DownloadStatus.Error, DownloadStatus.Failed);
    }

    [Fact]
    public void SpeedEtaAndSizeTextsOnlyForRealBytes()
    {
        var item = new DownloadItem { Status = DownloadStatus.Downloading, TotalBytes = 10 * 1024 * 1024, DownloadedBytes = 4 * 1024 * 1024, BytesPerSecond = 1024 * 1024 };
        // The comma is replaced so the check also holds under cultures with a decimal comma.
        Assert.Equal("1.0 MB/s", item.SpeedText.Replace(',', '.'));
        // 10 MB total minus 4 MB done leaves 6 MB, which at 1 MB/s is 6 seconds, shown as "0:06".
        Assert.Equal("0:06", item.ETA);
        Assert.Equal("10.0 MB", item.FileSizeText.Replace(',', '.'));
        // An ETA reported by yt-dlp wins over the computed one: 75 seconds is shown as "1:15".
        item.YtDlpEta = TimeSpan.FromSeconds(75);
        Assert.Equal("1:15", item.ETA);

        // Percent rows (TotalBytes = 100) have no size or speed.
        var percentRow = new DownloadItem { Status = DownloadStatus.Downloading, TotalBytes = 100, DownloadedBytes = 40, BytesPerSecond = 3 };
        Assert.Equal("", percentRow.FileSizeText);
        Assert.Equal("", percentRow.SpeedText);
    }

    [Fact]
    public void DisposeReleasesTheCancellationSource()
    {
        var cts = new CancellationTokenSource();
        var item = new DownloadItem { Cts = cts };
        item.Dispose();
        Assert.Null(item.Cts);
        // Reading WaitHandle on a disposed source throws, which proves Dispose also disposed it.
        Assert.Throws<ObjectDisposedException>(() => cts.Token.WaitHandle);
    }
}

public class AppSettingsTests
{
    [Fact]
    public async Task SavedSettingsLoadBackAndAMissingOrBrokenFileGivesDefaults()
    {
        // The settings path is shared, so the file is removed first to get real defaults.
        File.Delete(AppSettings.SettingsPath);
        var defaults = AppSettings.Load();
        Assert.Equal(3, defaults.MaxConcurrentDownloads);
        Assert.Equal("q5_0", defaults.WhisperModelVariant);
        Assert.Equal("auto", defaults.TranslationBackend);

        var s = new AppSettings { MaxConcurrentDownloads = 7, CookiesFromBrowser = "firefox", TranslationTargetLanguage = "en" };
        await s.SaveAsync();
        var loaded = AppSettings.Load();
        Assert.Equal(7, loaded.MaxConcurrentDownloads);
        Assert.Equal("firefox", loaded.CookiesFromBrowser);
        Assert.Equal("en", loaded.TranslationTargetLanguage);

        // Unreadable JSON loads as defaults instead of throwing.
        File.WriteAllText(AppSettings.SettingsPath, "{ no es json");
        Assert.Equal(3, AppSettings.Load().MaxConcurrentDownloads);
        File.Delete(AppSettings.SettingsPath);
    }
}
