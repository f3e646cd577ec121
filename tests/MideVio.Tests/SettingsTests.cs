using MideVio.Models;
using MideVio.Services;

namespace MideVio.Tests;

/// <summary>La ventana de Ajustes tal como la abre el botón de la barra (ShowSettings + SettingsDialogHandlers).</summary>
[Collection("ui")]
public class SettingsTests : IDisposable
{
    private readonly MainForm _form;

    /// <summary>
    /// Settings and layout files are removed so every test opens the window with default values and
    /// layout.
    /// </summary>
    public SettingsTests()
    {
        File.Delete(AppSettings.SettingsPath);
        File.Delete(Path.Combine(Ui.DataDir, "MideVio.ini"));
        Strings.Set(Strings.Lang.Spanish);
        _form = Ui.StartMainForm();
    }

    public void Dispose()
    {
        Ui.Close(_form);
        File.Delete(AppSettings.SettingsPath);
        File.Delete(Path.Combine(Ui.DataDir, "MideVio.ini"));
        // Spanish is restored because one test switches to English, and the other tests in the
        // "ui" collection expect Spanish.
        Strings.Set(Strings.Lang.Spanish);
    }

    /// <summary>
    /// ShowSettings builds the window on the UI thread; _settingsForm is only read after it has
    /// run.
    /// </summary>
    private Form Open() => Ui.Run(() =>
    {
        Ui.Call(_form, "ShowSettings");
        return Ui.Get<Form>(_form, "_settingsForm");
    });

    /// <summary>
    /// The controls are fields of the _dlg object, not of the form, so they are read from it by
    /// reflection.
    /// </summary>
    private T Dlg<T>(string field) => Ui.Get<T>(Ui.Get<object>(_form, "_dlg"), field);

    private void SaveAndWait(Form settings)
    {
        Ui.Run(() => Dlg<Button>("btnSave").PerformClick());
        // Saving may close the window after the click returns, and a closed window is either
        // disposed or hidden, so either state counts.
        Ui.WaitUntil(() => settings.IsDisposed || !settings.Visible);
    }

    [Fact]
    public void EverySettingIsSavedAndShownAgainWhenReopened()
    {
        var settings = Open();
        var outDir = Path.Combine(Path.GetTempPath(), "mv-salida");
        Ui.Run(() =>
        {
            Dlg<TextBox>("txtDir").Text = outDir;
            Dlg<NumericUpDown>("numConcurrent").Value = 5;
            Dlg<CheckBox>("chkSubs").Checked = true;
            Dlg<CheckBox>("chkTranscribe").Checked = true;
            Dlg<ComboBox>("comboSubLang").SelectedItem = "fr";
            Dlg<ComboBox>("comboBrowser").SelectedItem = "firefox";
            // The indexes map to saved names: comboBackend 1 gives "openrouter", comboWhModel 1
            // gives "q8_0", comboTrBackend 2 gives "openrouter", comboGenMode 1 gives "beam", and
            // comboWhEngine 2 gives "cpu".
            Dlg<ComboBox>("comboBackend").SelectedIndex = 1;
            Dlg<ComboBox>("comboWhModel").SelectedIndex = 1;
            Dlg<ComboBox>("comboWhLang").SelectedItem = "de";
            Dlg<TextBox>("txtKey").Text = "sk-or-x";
            Dlg<TextBox>("txtModel").Text = "openai/whisper-1";
            Dlg<CheckBox>("chkTranslate").Checked = true;
            Dlg<ComboBox>("comboTrLang").SelectedItem = "en";
            Dlg<ComboBox>("comboTrBackend").SelectedIndex = 2;
            Dlg<ComboBox>("comboGenMode").SelectedIndex = 1;
            Dlg<NumericUpDown>("numBeamWidth").Value = 7;
            Dlg<NumericUpDown>("numBatchSize").Value = 16;
            Dlg<TextBox>("txtOrModel").Text = "google/gemma";
            Dlg<ComboBox>("comboWhEngine").SelectedIndex = 2;
        });
        SaveAndWait(settings);

        var saved = AppSettings.Load();
        Assert.Equal(outDir, saved.OutputDirectory);
        Assert.Equal(5, saved.MaxConcurrentDownloads);
        Assert.True(saved.DownloadSubtitlesDefault && saved.TranscribeAudioDefault && saved.TranslationEnabled);
        Assert.Equal(("fr", "firefox", "openrouter", "q8_0", "de"), (saved.SubtitleLanguageDefault, saved.CookiesFromBrowser, saved.TranscribeBackend, saved.WhisperModelVariant, saved.WhisperLanguage));
        Assert.Equal(("sk-or-x", "openai/whisper-1", "en", "openrouter", "beam"), (saved.OpenRouterApiKey, saved.OpenRouterModel, saved.TranslationTargetLanguage, saved.TranslationBackend, saved.TranslationGenerationMode));
        Assert.Equal((7, 16, "google/gemma", "cpu"), (saved.TranslationBeamWidth, saved.TranslationBatchSize, saved.TranslationOpenRouterModel, saved.WhisperBackendOverride));
        // The download service is created again with the new values.
        Assert.Null(Ui.Run(() => Ui.Get<object?>(_form, "_downloadService")));

        Open();
        Ui.Run(() =>
        {
            Assert.Equal(outDir, Dlg<TextBox>("txtDir").Text);
            Assert.Equal(5, Dlg<NumericUpDown>("numConcurrent").Value);
            Assert.Equal("firefox", Dlg<ComboBox>("comboBrowser").SelectedItem);
            Assert.Equal(1, Dlg<ComboBox>("comboWhModel").SelectedIndex);
            Assert.Equal(2, Dlg<ComboBox>("comboTrBackend").SelectedIndex);
            // Controls on a tab page that is not selected report Visible as false, so tab 3 is
            // selected first. With "beam", the beam width is shown and the batch size is hidden.
            Dlg<TabControl>("tabs").SelectedIndex = 3;
            Assert.True(Dlg<NumericUpDown>("numBeamWidth").Visible);
            Assert.False(Dlg<NumericUpDown>("numBatchSize").Visible);
            Assert.True(Dlg<TextBox>("txtOrModel").Visible);
            Assert.Equal(2, Dlg<ComboBox>("comboWhEngine").SelectedIndex);
            // Cancel closes the window without saving a second time.
            Dlg<Button>("btnCancel").PerformClick();
        });
    }

    [Fact]
    public void CancelAndTheWindowsXDiscardTheChanges()
    {
        // This reads the in-memory settings, which both Cancel and the X must leave untouched.
        var before = Ui.Run(() => Ui.Get<AppSettings>(_form, "_settings").MaxConcurrentDownloads);
        var settings = Open();
        Ui.Run(() => { Dlg<NumericUpDown>("numConcurrent").Value = 9; Dlg<Button>("btnCancel").PerformClick(); });
        Ui.WaitUntil(() => settings.IsDisposed || !settings.Visible);
        settings = Open();
        Ui.Run(() => { Dlg<NumericUpDown>("numConcurrent").Value = 9; settings.Close(); });
        Assert.Equal(before, Ui.Run(() => Ui.Get<AppSettings>(_form, "_settings").MaxConcurrentDownloads));
        // No file at all also passes: the constructor deleted it, and nothing was saved.
        Assert.False(File.Exists(AppSettings.SettingsPath) && AppSettings.Load().MaxConcurrentDownloads == 9);
    }

    [Fact]
    public void SwitchingTheLanguageRelabelsTheWindowAndIsReadAtTheNextStart()
    {
        var settings = Open();
        // Index 2 is English, as the wait below shows.
        Ui.Run(() => Dlg<ComboBox>("comboLang").SelectedIndex = 2);
        SaveAndWait(settings);
        // The language switch is applied after the window closes, so the test waits for it.
        Ui.WaitUntil(() => Strings.Current == Strings.Lang.English);
        Assert.Equal(Strings.Translate("btn.settings"), Ui.Run(() => Ui.Get<Button>(_form, "_settingsButton").Text));
        // A fresh LayoutPersister reads from disk, so this shows the language is stored for the
        // next start.
        var layout = new LayoutPersister();
        layout.Load();
        Assert.Equal("en", layout.Language);
    }

    [Fact]
    public void RestoreDefaultsBringsTheWindowLayoutBack()
    {
        Ui.Run(() =>
        {
            var layout = Ui.Get<LayoutPersister>(_form, "_layout");
            layout.MainSplitterPercent = 55;
            layout.DlColTitleWidth = 111;
        });
        var settings = Open();
        var restore = Ui.Run(() => MediaDetectionTests.AllControls(settings).OfType<Button>().First(b => b.Text == Strings.Translate("settings.restore_defaults")));
        // BeginInvoke lets Ui.Run return before the modal confirmation opens; a direct click would
        // block until that box closed.
        Ui.Run(() => settings.BeginInvoke(new Action(restore.PerformClick)));
        // Answer the confirmation.
        var box = Ui.Dialog("settings.restore_defaults.confirm_title");
        Ui.Run(() => ((box.AcceptButton as Button) ?? MediaDetectionTests.AllControls(box).OfType<Button>().First()).PerformClick());
        // 360 is the default title column width. It must replace 111 in the saved ini, not only in
        // memory.
        Ui.WaitUntil(() => File.Exists(Path.Combine(Ui.DataDir, "MideVio.ini")) && new Func<bool>(() => { var l = new LayoutPersister(); l.Load(); return l.DlColTitleWidth == 360; })());
        Assert.Equal(360, Ui.Run(() => Ui.Get<DataGridView>(_form, "_downloadGrid").Columns["Title"].Width));
        Ui.Run(() => settings.Close());
    }

    [Fact]
    public void YtDlpVersionDenoInstallAndYtDlpRedownloadWorkAgainstTheMirror()
    {
        // Reading Mirror.Url is done only for its effect, before anything is fetched.
        _ = Mirror.Url;
        var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tools", "yt-dlp.exe");
        // GetYtDlpVersion is private and static, so it is reached by reflection.
        var version = (string)typeof(MainForm).GetMethod("GetYtDlpVersion", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.Invoke(null, new object[] { exe })!;
        // The version must start with a yyyy.mm.dd date.
        Assert.Matches(@"^\d{4}\.\d\d\.\d\d", version);

        var settings = Open();
        Ui.WaitUntil(() => Dlg<Label>("lblYtdlpVersion").Text == "yt-dlp: " + version);
        // A broken script replaces the exe, so only a real redownload brings the version label
        // back.
        File.WriteAllText(exe, "#!/bin/sh\necho roto\n");
        Ui.Run(() => Ui.Call(_form, "RunYtDlpUpdateAsync", true));
        Ui.WaitUntil(() => Dlg<Label>("lblYtdlpVersion").Text == "yt-dlp: " + version, 30000, () => Dlg<Label>("lblYtdlpVersion").Text);
        // The redownloaded file must equal the system yt-dlp byte for byte.
        Assert.Equal(File.ReadAllBytes("/usr/bin/yt-dlp"), File.ReadAllBytes(exe));

        // Without a Deno folder the status refresh must enable the install button.
        if (Directory.Exists(JsRuntime.ToolsDenoDir)) Directory.Delete(JsRuntime.ToolsDenoDir, true);
        Ui.Run(() => Ui.Call(_form, "RefreshJsRuntimeStatus"));
        Assert.True(Ui.Run(() => Dlg<Button>("btnInstallJs").Enabled));
        // The install button is on tab 5.
        Ui.Run(() => { Dlg<TabControl>("tabs").SelectedIndex = 5; Dlg<Button>("btnInstallJs").PerformClick(); });
        // Either Deno 1 or 2 is accepted. On a timeout the message includes the log box to show
        // why.
        Ui.WaitUntil(() => Dlg<Label>("lblJsStatus").Text.StartsWith("✓ Deno 2") || Dlg<Label>("lblJsStatus").Text.StartsWith("✓ Deno 1"), 120000, () => Dlg<Label>("lblJsStatus").Text + Ui.Get<TextBox>(_form, "_logBox").Text);
        Assert.False(Ui.Run(() => Dlg<Button>("btnInstallJs").Enabled));
        Ui.Run(() => settings.Close());
    }

    [Fact]
    public void TheMcpScriptIsFoundBesideTheProgram()
    {
        var find = typeof(MainForm).GetMethod("FindMcpServerScript", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!;
        var script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mcp_server", "server.py");
        // The folder is removed first so that the "not found" result (null) is checked.
        if (Directory.Exists(Path.GetDirectoryName(script))) Directory.Delete(Path.GetDirectoryName(script)!, true);
        Assert.Null(find.Invoke(null, null));
        Directory.CreateDirectory(Path.GetDirectoryName(script)!);
        File.WriteAllText(script, "# mcp");
        // The folder is removed even when the check fails, so later tests do not find the script.
        try { Assert.Equal(script, find.Invoke(null, null)); }
        finally { Directory.Delete(Path.GetDirectoryName(script)!, true); }
    }
}
