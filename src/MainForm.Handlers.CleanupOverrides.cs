/*
 * Saves state and releases resources when the main window closes. Before the base close handling
 * runs, it stores the layout and settings, stops the grid refresh timer and deletes old Whisper
 * temp recordings. It then cancels every download still in progress and disposes every download
 * item and web view.
 */
using MideVio.Models;

namespace MideVio;

// Partial: cleanup temp files + OnFormClosing override.
public partial class MainForm
{
    private static void CleanupTempFiles()
    {
        try
        {
            var tempDir = Path.Combine(Path.GetTempPath(), "MideVio");
            if (Directory.Exists(tempDir))
            {
                foreach (var f in Directory.GetFiles(tempDir, "whisper-*.wav"))
                {
                    // Only files last written more than an hour ago are deleted, so a recording
                    // written 30 minutes ago stays. The inner catch lets a locked file be skipped
                    // without stopping the loop.
                    try { if (new FileInfo(f).LastWriteTime < DateTime.Now.AddHours(-1)) File.Delete(f); } catch { }
                }
            }
        }
        catch { }
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        SaveLayout();
        _settings.Save();
        _gridRefreshTimer?.Stop();
        CleanupTempFiles();
        foreach (var d in _downloads)
        {
            if (d.Status == DownloadStatus.Downloading ||
                d.Status == DownloadStatus.Queued ||
                d.Status == DownloadStatus.Converting)
            {
                // Only downloading, queued or converting items are marked cancelled and passed to
                // the service; completed or failed items keep their status.
                d.Status = DownloadStatus.Cancelled;
                _downloadService?.CancelDownload(d);
            }
        }
        _downloadService?.CleanupCompletedCts(_downloads);
        // Disposal comes after every cancellation and the service's cleanup pass, so no item is
        // disposed while it is still being handed to the service.
        foreach (var d in _downloads) d.Dispose();

        foreach (var wv in _webViews)
            wv.Dispose();

        base.OnFormClosing(e);
    }
}
