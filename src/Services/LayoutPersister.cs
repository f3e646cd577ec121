/*
 * Holds window position and size, splitter positions, column widths, open tab URLs, sidebar
 * options and a language setting, and stores them as an INI-style text file under the user's local
 * application data folder. Values start from the property initializers, and Load overwrites only
 * the keys it finds and can parse, so anything missing or malformed keeps its current value. Save
 * rebuilds the whole file from the current properties, and Load reads it back section by section.
 * Both methods catch every exception and report it through LastError instead of throwing.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace MideVio.Services;

public class LayoutPersister
{
    /// <summary>
    /// Set once in the constructor; Save and Load both read and write this one file.
    /// </summary>
    private readonly string _iniPath;

    public int WindowX { get; set; } = 100;
    public int WindowY { get; set; } = 100;
    public int WindowWidth { get; set; } = 1600;
    public int WindowHeight { get; set; } = 950;
    public bool WindowMaximized { get; set; }
    public double MainSplitterPercent { get; set; } = 30;
    public double RightSplitterPercent { get; set; } = 70;
    public double BottomSplitterPercent { get; set; } = 65;
    public int ColTitleWidth { get; set; } = 300;
    public int ColQualityWidth { get; set; } = 80;
    public int ColSizeWidth { get; set; } = 80;
    public int DlColTitleWidth { get; set; } = 360;
    public int DlColStatusWidth { get; set; } = 180;
    public int DlColProgressWidth { get; set; } = 90;
    public int DlColSpeedWidth { get; set; } = 100;
    public int DlColEtaWidth { get; set; } = 80;
    public int DlColSizeWidth { get; set; } = 90;
    public int SelectedTabIndex { get; set; }
    public List<string> TabUrls { get; set; } = new();
    public string SelectedQuality { get; set; } = "best";
    public bool AudioOnly { get; set; }
    public bool AutoTranscribe { get; set; }
    public string Language { get; set; } = "";

    public LayoutPersister()
    {
        // The folder is created here so that Save can later write the file without creating it. A
        // failure is ignored, and Save then reports it through LastError.
        var appDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MideVio");
        try
        {
            Directory.CreateDirectory(appDir);
        }
        catch { }
        _iniPath = Path.Combine(appDir, "MideVio.ini");
        // Migrate from exe directory on first run after update
        try
        {
            var oldPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MideVio.ini");
            // Copies only when the new location has no file yet. The false argument stops an
            // existing file from being overwritten, and any copy error is swallowed, leaving the
            // defaults in place.
            if (!File.Exists(_iniPath) && File.Exists(oldPath))
                File.Copy(oldPath, _iniPath, false);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns the window, splitters and columns to their defaults; tabs, sidebar choices and the
    /// language are kept.
    /// </summary>
    public void ResetToDefaultPreservingSession()
    {
        // A fresh instance is never loaded, so its properties hold the initializer defaults. Its
        // constructor still creates the folder and may copy the old file.
        var d = new LayoutPersister();
        WindowX = d.WindowX; WindowY = d.WindowY; WindowWidth = d.WindowWidth; WindowHeight = d.WindowHeight;
        WindowMaximized = d.WindowMaximized;
        MainSplitterPercent = d.MainSplitterPercent; RightSplitterPercent = d.RightSplitterPercent; BottomSplitterPercent = d.BottomSplitterPercent;
        ColTitleWidth = d.ColTitleWidth; ColQualityWidth = d.ColQualityWidth; ColSizeWidth = d.ColSizeWidth;
        DlColTitleWidth = d.DlColTitleWidth; DlColStatusWidth = d.DlColStatusWidth; DlColProgressWidth = d.DlColProgressWidth;
        DlColSpeedWidth = d.DlColSpeedWidth; DlColEtaWidth = d.DlColEtaWidth; DlColSizeWidth = d.DlColSizeWidth;
    }

    public string IniPath => _iniPath;
    /// <summary>
    /// Null after a Save or Load that succeeds, otherwise the message of the exception caught. A
    /// Load that finds no file returns early and leaves this unchanged.
    /// </summary>
    public string? LastError { get; private set; }

    public void Save()
    {
        try
        {
            var sb = new StringBuilder();
            sb.AppendLine("; MideVio layout configuration");
            sb.AppendLine($"; Saved: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine();

            sb.AppendLine("[Window]");
            sb.AppendLine($"X={WindowX}");
            sb.AppendLine($"Y={WindowY}");
            sb.AppendLine($"Width={WindowWidth}");
            sb.AppendLine($"Height={WindowHeight}");
            // Booleans are written as True or False, which bool.TryParse in Load reads back
            // without regard to case.
            sb.AppendLine($"Maximized={WindowMaximized}");
            sb.AppendLine();

            sb.AppendLine("[Splitters]");
            // Written with the invariant culture and one decimal, so 33.333 becomes 33.3. Load
            // parses with the same culture, so a comma-decimal locale cannot break the round trip.
            sb.AppendLine($"Main={MainSplitterPercent.ToString("F1", System.Globalization.CultureInfo.InvariantCulture)}");
            sb.AppendLine($"Right={RightSplitterPercent.ToString("F1", System.Globalization.CultureInfo.InvariantCulture)}");
            sb.AppendLine($"Bottom={BottomSplitterPercent.ToString("F1", System.Globalization.CultureInfo.InvariantCulture)}");
            sb.AppendLine();

            sb.AppendLine("[SidebarColumns]");
            sb.AppendLine($"Title={ColTitleWidth}");
            sb.AppendLine($"Quality={ColQualityWidth}");
            sb.AppendLine($"Size={ColSizeWidth}");
            sb.AppendLine();

            sb.AppendLine("[DownloadColumns]");
            sb.AppendLine($"Title={DlColTitleWidth}");
            sb.AppendLine($"Status={DlColStatusWidth}");
            sb.AppendLine($"Progress={DlColProgressWidth}");
            sb.AppendLine($"Speed={DlColSpeedWidth}");
            sb.AppendLine($"ETA={DlColEtaWidth}");
            sb.AppendLine($"Size={DlColSizeWidth}");
            sb.AppendLine();

            sb.AppendLine("[Tabs]");
            sb.AppendLine($"SelectedIndex={SelectedTabIndex}");
            // Count is written before the Tab entries because Load sizes the list from it and
            // ignores any Tab index it cannot hold.
            sb.AppendLine($"Count={TabUrls.Count}");
            for (int i = 0; i < TabUrls.Count; i++)
                sb.AppendLine($"Tab{i}={EscapeIniValue(TabUrls[i])}");
            sb.AppendLine();

            sb.AppendLine("[Sidebar]");
            sb.AppendLine($"Quality={SelectedQuality}");
            sb.AppendLine($"AudioOnly={AudioOnly}");
            sb.AppendLine($"AutoTranscribe={AutoTranscribe}");
            sb.AppendLine();

            sb.AppendLine("[General]");
            sb.AppendLine($"Language={Language}");

            // The whole file is replaced on each save, so keys or comments added by hand are lost.
            File.WriteAllText(_iniPath, sb.ToString(), Encoding.UTF8);
            LastError = null;
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
        }
    }

    public void Load()
    {
        try
        {
            if (!File.Exists(_iniPath))
                return;

            var lines = File.ReadAllLines(_iniPath, Encoding.UTF8);
            string currentSection = "";

            foreach (var raw in lines)
            {
                // Leading and trailing whitespace is dropped, so values are also trimmed later and
                // an indented header is still recognised.
                var line = raw.Trim();
                if (string.IsNullOrEmpty(line) || line.StartsWith(";") || line.StartsWith("#"))
                    continue;

                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    // The brackets are stripped, so "[Tabs]" selects the "Tabs" case below. An
                    // unknown section name leaves its keys unmatched, and they are ignored.
                    currentSection = line[1..^1];
                    continue;
                }

                // The line is split at the first equals sign. Keys contain none, so an escaped
                // "\=" inside a URL stays in the value.
                var eq = line.IndexOf('=');
                if (eq < 0) continue;

                var key = line[..eq].Trim();
                var val = line[(eq + 1) ..].Trim();

                switch (currentSection)
                {
                    case "Window":
                        switch (key)
                        {
                            case "X": if (int.TryParse(val, out var wx)) WindowX = wx; break;
                            case "Y": if (int.TryParse(val, out var wy)) WindowY = wy; break;
                            case "Width": if (int.TryParse(val, out var ww)) WindowWidth = ww; break;
                            case "Height": if (int.TryParse(val, out var wh)) WindowHeight = wh; break;
                            case "Maximized": if (bool.TryParse(val, out var wm)) WindowMaximized = wm; break;
                        }
                        break;

                    case "Splitters":
                        switch (key)
                        {
                            // Out-of-range values are pulled into bounds. For example, a saved
                            // Main of 75 becomes 60 and a Right of 5 becomes 20.
                            case "Main": if (double.TryParse(val, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var m)) MainSplitterPercent = Clamp(m, 10, 60); break;
                            case "Right": if (double.TryParse(val, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var r)) RightSplitterPercent = Clamp(r, 20, 90); break;
                            case "Bottom": if (double.TryParse(val, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var b)) BottomSplitterPercent = Clamp(b, 20, 90); break;
                        }
                        break;

                    case "SidebarColumns":
                        switch (key)
                        {
                            case "Title": if (int.TryParse(val, out var t)) ColTitleWidth = t; break;
                            case "Quality": if (int.TryParse(val, out var q)) ColQualityWidth = q; break;
                            case "Size": if (int.TryParse(val, out var s)) ColSizeWidth = s; break;
                        }
                        break;

                    case "DownloadColumns":
                        switch (key)
                        {
                            case "Title": if (int.TryParse(val, out var t)) DlColTitleWidth = t; break;
                            case "Status": if (int.TryParse(val, out var s)) DlColStatusWidth = s; break;
                            case "Progress": if (int.TryParse(val, out var p)) DlColProgressWidth = p; break;
                            case "Speed": if (int.TryParse(val, out var sp)) DlColSpeedWidth = sp; break;
                            case "ETA": if (int.TryParse(val, out var e)) DlColEtaWidth = e; break;
                            case "Size": if (int.TryParse(val, out var sz)) DlColSizeWidth = sz; break;
                        }
                        break;

                    case "Tabs":
                        if (key == "SelectedIndex" && int.TryParse(val, out var si)) SelectedTabIndex = si;
                        else if (key == "Count" && int.TryParse(val, out var cnt)) TabUrls = new List<string>(new string[cnt]);
                        else if (key.StartsWith("Tab") && int.TryParse(key[3..], out var ti) && ti < TabUrls.Count)
                            TabUrls[ti] = UnescapeIniValue(val);
                        break;

                    case "Sidebar":
                        // Quality and Language are taken as written, without unescaping.
                        if (key == "Quality") SelectedQuality = val;
                        else if (key == "AudioOnly" && bool.TryParse(val, out var ao)) AudioOnly = ao;
                        else if (key == "AutoTranscribe" && bool.TryParse(val, out var at)) AutoTranscribe = at;
                        break;

                    case "General":
                        if (key == "Language") Language = val;
                        break;
                }
            }
            LastError = null;
        }
        catch (Exception ex)
        {
            LastError = ex.Message;
        }
    }

    /// <summary>
    /// Math.Min caps the value at max, then Math.Max raises it to min. For 5 with bounds 10 and 60,
    /// Min gives 5 and Max gives 10.
    /// </summary>
    private static double Clamp(double value, double min, double max) =>
        Math.Max(min, Math.Min(max, value));

    /// <summary>
    /// Backslashes are doubled first so that the backslashes added for "=" and newline are not
    /// doubled again. For example, "a=b" becomes "a\=b".
    /// </summary>
    private static string EscapeIniValue(string value) =>
        value.Replace("\\", "\\\\").Replace("=", "\\=").Replace("\n", "\\n");

    /// <summary>
    /// Each backslash and the character after it become that character, except that "\n" becomes a
    /// newline. A URL holding a literal backslash and n is escaped to "\\n", which reads back as a
    /// backslash followed by n, so the round trip holds.
    /// </summary>
    private static string UnescapeIniValue(string value) =>
        Regex.Replace(value, @"\\(.)", m => m.Groups[1].Value == "n" ? "\n" : m.Groups[1].Value);
}
