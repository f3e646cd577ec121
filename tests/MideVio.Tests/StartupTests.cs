using MideVio.Models;
using MideVio.Services;

namespace MideVio.Tests;

[Collection("ui")]
public class StartupTests
{
    [Fact]
    public void MainWindowStartsWithItsPartsAndRestoresTheSavedSizeAtTheNextStart()
    {
        // The ini is removed so that the file found after closing can only have been written by
        // that close.
        File.Delete(Path.Combine(Ui.DataDir, "MideVio.ini"));
        var form = Ui.StartMainForm();
        Ui.Run(() =>
        {
            Assert.NotNull(Ui.Get<DataGridView>(form, "_downloadGrid"));
            // The grid has 7 columns and the media list 3.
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
            // The second start must restore the size saved by the first close.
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
            // The ini is deleted after startup, so when it reappears it was written by the
            // debounce timer and not by the start or the close.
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
                // Each item is added both to _downloads and to the grid, as the form does.
                foreach (var d in new[] { done, running }) { downloads.Add(d); Ui.Call(form, "AddDownloadToGrid", d); }
                // 250 of 1000 bytes is shown as "25.0%".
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

    [Fact]
    public void TheLogPanelKeepsItsLastLinesWithoutBlanksAndOpenLogGoesToTheDesktopOpener()
    {
        // A stand-in xdg-open first on the PATH notes what it was given.
        var bin = Path.Combine(Path.GetTempPath(), "mv-open-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(bin);
        var seen = Path.Combine(bin, "seen.txt");
        File.WriteAllText(Path.Combine(bin, "xdg-open"), $"#!/bin/sh\necho \"$@\" > \"{seen}\"\n");
        // A script without the execute bit could not be started from PATH.
        System.Diagnostics.Process.Start("chmod", $"+x \"{bin}/xdg-open\"")!.WaitForExit();
        var path = Environment.GetEnvironmentVariable("PATH");
        // Putting the folder first makes this xdg-open win over the system one. PATH is restored
        // in finally.
        Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
        var form = Ui.StartMainForm();
        try
        {
            // LogMaxLines is a private static field, read by reflection.
            int cap = (int)typeof(MainForm).GetField("LogMaxLines", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.GetValue(null)!;
            var (lines, belowCap, pastCap) = Ui.Run(() =>
            {
                // A panel 200 lines short of full, 200 lines up to the cap, then 200 more: each one
                // pushes out the oldest, in a time comparable to the lines before the cap.
                var box = Ui.Get<TextBox>(form, "_logBox");
                // The box is filled directly so that only the last 400 lines go through Log.
                box.Text = string.Concat(Enumerable.Range(0, cap - 200).Select(i => "linea " + i + Environment.NewLine));
                var clock = System.Diagnostics.Stopwatch.StartNew();
                for (int i = cap - 200; i < cap; i++) Ui.Call(form, "Log", "linea " + i);
                var below = clock.Elapsed;
                clock.Restart();
                for (int i = cap; i < cap + 200; i++) Ui.Call(form, "Log", "linea " + i);
                return (box.Lines, below, clock.Elapsed);
            });
            // Past the cap each line also trims the oldest one. That trim must not cost more than
            // 5 times the growing phase.
            Assert.True(pastCap.Ticks < 5 * belowCap.Ticks, $"{pastCap} past the cap, {belowCap} before it");
            // Every line ends with a newline, so Lines ends with an empty element and holds cap +
            // 1 entries.
            Assert.Equal("", lines[^1]);
            Assert.Equal(cap, lines.Length - 1);
            Assert.DoesNotContain("", lines.Take(cap));
            Assert.Equal("linea 200", lines[0]);
            Assert.EndsWith("linea " + (cap + 199), lines[cap - 1]);

            Ui.Run(() => Ui.Call(form, "OpenDebugLog"));
            Ui.WaitUntil(() => File.Exists(seen), 10000);
            Assert.Equal(Path.Combine(Ui.DataDir, "debug.log"), File.ReadAllText(seen).Trim());
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
            Ui.Close(form);
        }
    }
}
