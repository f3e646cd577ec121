using MideVio.Models;
using MideVio.Services;

namespace MideVio.Tests;

[Collection("ui")]
public class StartupTests
{
    [Fact]
    public void MainWindowStartsWithItsPartsAndRestoresTheSavedSizeAtTheNextStart()
    {
        File.Delete(Path.Combine(Ui.DataDir, "MideVio.ini"));
        var form = Ui.StartMainForm();
        Ui.Run(() =>
        {
            Assert.NotNull(Ui.Get<DataGridView>(form, "_downloadGrid"));
            Assert.Equal(7, Ui.Get<DataGridView>(form, "_downloadGrid").Columns.Count);
            Assert.Equal(3, Ui.Get<ListView>(form, "_mediaList").Columns.Count);
            Assert.True(Ui.Get<TabControl>(form, "_browserTabs").TabPages.Count >= 1);
            Assert.NotNull(Ui.Get<StatusStrip>(form, "_statusStrip"));
            form.Size = new System.Drawing.Size(1234, 777);
        });
        Ui.Close(form);
        Assert.True(File.Exists(Path.Combine(Ui.DataDir, "MideVio.ini")));

        form = Ui.StartMainForm();
        try
        {
            Assert.Equal(new System.Drawing.Size(1234, 777), Ui.Run(() => form.Size));
        }
        finally { Ui.Close(form); }
    }

    [Fact]
    public void LayoutChangesAreSavedByTheDebounceTimerWithoutClosing()
    {
        var form = Ui.StartMainForm();
        try
        {
            var ini = Path.Combine(Ui.DataDir, "MideVio.ini");
            File.Delete(ini);
            Ui.Run(() => form.Size = new System.Drawing.Size(1111, 700));
            Ui.WaitUntil(() => File.Exists(ini) && File.ReadAllText(ini).Contains("Width=1111"), 5000);
        }
        finally { Ui.Close(form); }
    }

    [Fact]
    public void GridRowsShowProgressAndFollowTheDownloadsList()
    {
        var form = Ui.StartMainForm();
        try
        {
            Ui.Run(() =>
            {
                var downloads = Ui.Get<List<DownloadItem>>(form, "_downloads");
                var grid = Ui.Get<DataGridView>(form, "_downloadGrid");
                var done = new DownloadItem { Title = "hecho", Status = DownloadStatus.Completed };
                var running = new DownloadItem { Title = "en curso", Status = DownloadStatus.Downloading, TotalBytes = 1000, DownloadedBytes = 250 };
                foreach (var d in new[] { done, running }) { downloads.Add(d); Ui.Call(form, "AddDownloadToGrid", d); }
                Assert.Equal("25.0%", grid.Rows[1].Cells["Progress"].Value);

                // A row whose item left _downloads disappears on RefreshGrid.
                downloads.Remove(done);
                Ui.Call(form, "RefreshGrid", true);
                Assert.Equal(1, grid.Rows.Count);

                Ui.Call(form, "ClearAllDownloads");
                Assert.Equal(0, grid.Rows.Count);
                Assert.Empty(downloads);
            });
        }
        finally { Ui.Close(form); }
    }
}
