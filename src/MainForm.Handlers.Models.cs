/*
 * Holds the main form's handlers for the debug log, the on-screen log, clearing WebView2 browsing
 * data, local-file transcription, the NLLB translation model download and the Whisper install. Log
 * is the shared sink: each message is timestamped, appended to a rotating debug file on the
 * calling thread and posted to the log box on the UI thread. Most flows show a small form built in
 * code, then await a service that reports progress through callbacks. Those callbacks can arrive
 * off the UI thread, so they reach controls through BeginInvoke. Download-like work, such as a
 * local transcription or the model download, appears as a DownloadItem row in the shared
 * _downloads list and grid.
 */
using System.Diagnostics;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using MideVio.Models;
using MideVio.Services;

namespace MideVio;

// Partial: handlers de debug log, clear browser, log, transcribe, traductor, whisper.
public partial class MainForm
{
    /// <summary>
    /// On Unix there is no explorer.exe and UseShellExecute opens no data file or folder: the
    /// target is handed to the desktop's opener (xdg-open). On Windows the start info stays as is.
    /// </summary>
    private static ProcessStartInfo ForDesktop(ProcessStartInfo windows, string target) =>
        Environment.OSVersion.Platform == PlatformID.Unix
            ? new ProcessStartInfo("xdg-open", "\"" + target + "\"") { UseShellExecute = false }
            : windows;

    /// <summary>
    /// Only logs an info line if the debug log has not been written yet. Any failure to launch the
    /// file is logged rather than thrown to the menu.
    /// </summary>
    private void OpenDebugLog()
    {
        try
        {
            // Use the static DebugLogPath so this doesn't depend on _settings.
            if (!File.Exists(DebugLogPath))
            {
                Log($"[INFO] Log de depuración aún no existe: {DebugLogPath}");
                return;
            }
            // On Windows, shell execution opens the log in its associated application. On Unix,
            // ForDesktop swaps this start info for xdg-open with the quoted path.
            Process.Start(ForDesktop(new ProcessStartInfo { FileName = DebugLogPath, UseShellExecute = true }, DebugLogPath));
        }
        catch (Exception ex)
        {
            Log($"[ERROR] No se pudo abrir el log: {ex.Message}");
        }
    }

    private void ShowClearBrowserDataDialog()
    {
        // Clearing needs the active tab's initialized CoreWebView2. The method returns if there is
        // no tab or its core is not created yet.
        WebView2? wv = CurrentWebView();
        if (wv?.CoreWebView2 is null) { Log("[INFO] No hay pestaña activa para limpiar datos."); return; }

        using var dlg = new Form
        {
            Text = Strings.Translate("browser.clear.title"),
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            ClientSize = new Size(420, 320),
            MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false
        };
        var lbl = new Label
        {
            Text = Strings.Translate("browser.clear.select"),
            Location = new Point(15, 12), AutoSize = true
        };
        dlg.Controls.Add(lbl);

        var chkCookies = new CheckBox { Text = Strings.Translate("browser.clear.cookies"), Location = new Point(20, 38), AutoSize = true, Checked = true };
        var chkCache = new CheckBox { Text = Strings.Translate("browser.clear.cache"), Location = new Point(20, 62), AutoSize = true, Checked = true };
        var chkHistory = new CheckBox { Text = Strings.Translate("browser.clear.history"), Location = new Point(20, 86), AutoSize = true, Checked = false };
        var chkDownloads = new CheckBox { Text = Strings.Translate("browser.clear.downloads"), Location = new Point(20, 110), AutoSize = true, Checked = false };
        var chkStorage = new CheckBox { Text = Strings.Translate("browser.clear.storage"), Location = new Point(20, 134), AutoSize = true, Checked = false };
        var chkForms = new CheckBox { Text = Strings.Translate("browser.clear.forms"), Location = new Point(20, 158), AutoSize = true, Checked = false };
        var chkAll = new CheckBox { Text = Strings.Translate("browser.clear.all"), Location = new Point(20, 188), AutoSize = true, ForeColor = Color.DarkRed };

        dlg.Controls.AddRange([chkCookies, chkCache, chkHistory, chkDownloads, chkStorage, chkForms, chkAll]);

        var btnOk = new Button { Text = Strings.Translate("browser.clear.btn"), Location = new Point(220, 270), Size = new Size(90, 28), DialogResult = DialogResult.OK };
        var btnCancel = new Button { Text = Strings.Translate("btn.cancel"), Location = new Point(315, 270), Size = new Size(90, 28), DialogResult = DialogResult.Cancel };
        dlg.AcceptButton = btnOk; dlg.CancelButton = btnCancel;
        dlg.Controls.AddRange([btnOk, btnCancel]);

        // Any result other than OK, including closing the window, leaves all browsing data
        // untouched.
        if (dlg.ShowDialog(this) != DialogResult.OK) return;

        // Starts empty so an all-unchecked dialog can be caught below and skipped without
        // calling the profile API.
        var kinds = default(CoreWebView2BrowsingDataKinds);
        // The "all" box overrides the others: with it checked, cookies or any other ticked box
        // make no difference and AllProfile is used.
        if (chkAll.Checked) kinds = CoreWebView2BrowsingDataKinds.AllProfile;
        else
        {
            if (chkCookies.Checked) kinds |= CoreWebView2BrowsingDataKinds.Cookies;
            // One box can map to several kinds. Cache clears both disk cache and Cache Storage,
            // storage clears three stores and forms clears autofill and saved passwords.
            if (chkCache.Checked) kinds |= CoreWebView2BrowsingDataKinds.DiskCache | CoreWebView2BrowsingDataKinds.CacheStorage;
            if (chkHistory.Checked) kinds |= CoreWebView2BrowsingDataKinds.BrowsingHistory;
            if (chkDownloads.Checked) kinds |= CoreWebView2BrowsingDataKinds.DownloadHistory;
            if (chkStorage.Checked) kinds |= CoreWebView2BrowsingDataKinds.LocalStorage | CoreWebView2BrowsingDataKinds.IndexedDb | CoreWebView2BrowsingDataKinds.WebSql;
            if (chkForms.Checked) kinds |= CoreWebView2BrowsingDataKinds.GeneralAutofill | CoreWebView2BrowsingDataKinds.PasswordAutosave;
        }
        // With the default checks, cookies and cache, kinds is non-zero. Only unticking every box
        // reaches this return.
        if (kinds == default) { Log("[INFO] Nada seleccionado para borrar."); return; }
        // Fire-and-forget is acceptable here because ClearBrowsingDataAsync catches and logs its
        // own exceptions.
        _ = ClearBrowsingDataAsync(wv.CoreWebView2, kinds);
    }

    private async Task ClearBrowsingDataAsync(CoreWebView2 webView, CoreWebView2BrowsingDataKinds kinds)
    {
        try
        {
            Log($"[BROWSER] Limpiando: {kinds}");
            await webView.Profile.ClearBrowsingDataAsync(kinds);
            Log("[BROWSER] Limpieza completada.");
        }
        catch (Exception ex) { Log($"[BROWSER] Error al limpiar: {ex.Message}"); }
    }

    // ---- Debug log ----
    private static readonly object _debugLogLock = new();
    // Path of the persisted debug log file. Used by WriteDebugLog AND by the
    // OpenDebugLog menu handler.
    private static readonly string DebugLogPath =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                               "MideVio", "debug.log");

    /// <summary>
    /// The lock serializes writers, because Log is called from UI and background threads alike.
    /// Once the file grows past DebugLogMaxBytes, it is renamed to ".1" and any older ".1" is
    /// deleted first, so at most one previous generation is kept. If that rename fails, the line is
    /// still appended to the oversized file.
    /// </summary>
    private static void WriteDebugLog(string line)
    {
        try
        {
            lock (_debugLogLock)
            {
                // The folder may not exist on first run. CreateDirectory is a no-op when it
                // already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(DebugLogPath)!);
                var fi = new FileInfo(DebugLogPath);
                if (fi.Exists && fi.Length > DebugLogMaxBytes)
                {
                    var rotated = DebugLogPath + ".1";
                    try { if (File.Exists(rotated)) File.Delete(rotated); } catch {}
                    try { File.Move(DebugLogPath, rotated); } catch {}
                }
                File.AppendAllText(DebugLogPath, line);
            }
        }
        catch { /* logging is best-effort */ }
    }

    // Braille spinner characters.
    private static readonly char[] _spinChars = ['⠋','⠙','⠹','⠸','⠼','⠴','⠦','⠧','⠇','⠏'];

    private void Log(string message)
    {
        // Guard against being disposed — background tasks may still call Log after closing
        if (IsDisposed) return;

        // The line carries only the time of day in HH:mm:ss and ends with the platform newline, so
        // file and box both get one line per call.
        var line = $"[{DateTime.Now:HH:mm:ss}] {message}{Environment.NewLine}";
        WriteDebugLog(line);
        // Background callers post the append with BeginInvoke instead of blocking on the UI
        // thread. The file write above has already happened on their own thread.
        if (_logBox.InvokeRequired)
        {
            BeginInvoke(() => AppendLog(line));
            return;
        }
        AppendLog(line);
    }

    /// <summary>
    /// Must run on the UI thread. Log guarantees this by marshalling before calling it.
    /// </summary>
    private void AppendLog(string text)
    {
        if (_logBox.IsDisposed) return;
        // AppendText leaves the caret after the new text. The trim below relies on this being the
        // newest line.
        _logBox.AppendText(text);
        // When the buffer exceeds the cap, keep only the last LogMaxLines lines.
        if (_logBox.Lines.Length > LogMaxLines)
        {
            var lines = _logBox.Lines;
            // Lines ends with the empty entry after the last newline. Example: with LogMaxLines =
            // 500 and 503 lines (502 real ones), this cuts lines 0 and 1, the 2 oldest. Only they
            // are cut: reassigning Text lays out every line again (close to 1 s under Mono).
            _logBox.Select(0, _logBox.GetFirstCharIndexFromLine(lines.Length - 1 - LogMaxLines));
            _logBox.SelectedText = "";
            // The cut leaves the caret at the start, so it is put back at the end before
            // ScrollToCaret. Select, not SelectionStart: Mono keeps the cut's length otherwise, and
            // skips the next Select of that same length.
            _logBox.Select(_logBox.TextLength, 0);
        }
        // Keeps the newest line in view after every append, trimmed or not.
        _logBox.ScrollToCaret();
    }

    // ---- Transcribe local file ----
    private async void OnTranscribeLocalFile(object? sender, EventArgs e)
    {
        // Flow: pick a media file, pick languages, add a local row to the grid, then await the
        // download service's local transcription for that row. Any exception the service throws is
        // reported on the row instead of escaping the async void handler.
        using var ofd = new OpenFileDialog
        {
            Filter = Strings.Translate("filter.media") + " (*.m4a;*.mp3;*.mp4;*.wav;*.ogg;*.flac;*.opus;*.aac;*.mkv;*.webm;*.m4v;*.avi)|*.m4a;*.mp3;*.mp4;*.wav;*.ogg;*.flac;*.opus;*.aac;*.mkv;*.webm;*.m4v;*.avi|" + Strings.Translate("filter.all"),
            Title = Strings.Translate("transcribe.dialog.title")
        };
        if (ofd.ShowDialog(this) != DialogResult.OK) return;

        var path = ofd.FileName;
        var choice = ShowTranscribeLanguageDialog();
        // A null source means the language dialog was cancelled. No row is created in that case.
        if (choice.source is null) return; // user canceled
        var sourceLanguage = choice.source; // ISO code or "auto"
        var targetLanguage = choice.target; // "" = same as source, else ISO code

        // Url holds the local path and OutputPath its folder, or "." when GetDirectoryName returns
        // null. RetranscribeAction captures the path so the row can be re-run later with other
        // languages, passing target before source as the call below does.
        var item = new DownloadItem
        {
            Title = Path.GetFileName(path),
            Url = path,
            OutputPath = Path.GetDirectoryName(path) ?? ".",
            MediaType = MediaType.Local,
            TargetLanguage = string.IsNullOrEmpty(targetLanguage) ? null : targetLanguage,
            RetranscribeAction = (src, tgt) => _downloadService!.StartLocalTranscribe(path, tgt, src)
        };
        // The row is added to the list and grid before the work starts, so progress updates and
        // the failure branch have a row to update.
        _downloads.Add(item);
        AddDownloadToGrid(item);

        try
        {
            var tgt = string.IsNullOrEmpty(targetLanguage) ? null : targetLanguage;
            // Creates the service if needed, so the null-forgiving access on the next line holds.
            EnsureDownloadService();
            await _downloadService!.StartLocalTranscribe(path, tgt, sourceLanguage, item);
        }
        catch (Exception ex)
        {
            // The row shows the exception message as its phase. Any token source it holds is
            // cancelled and the grid is redrawn without re-sorting.
            item.Status = DownloadStatus.Failed;
            item.Phase = ex.Message;
            item.Cts?.Cancel();
            RefreshGrid(skipSort: true);
            Log($"[transcribe] error: {ex.Message}");
        }
    }

    // Source- and target-language picker for the local file transcribe flow.
    // The source list includes "auto" (detect); the target list excludes it.
    private (string? source, string? target) ShowTranscribeLanguageDialog()
    {
        // Source includes "auto".
        var sourceLangs = new (string code, string name)[]
        {
            ("auto", Strings.Translate("transcribe.lang.auto")),
            ("es", "Español"), ("en", "English"), ("fr", "Français"), ("de", "Deutsch"),
            ("it", "Italiano"), ("pt", "Português"), ("ca", "Català"), ("gl", "Galego"),
            ("eu", "Euskara"), ("nl", "Nederlands"), ("ja", "日本語"), ("zh", "中文"),
            ("ko", "한국어"), ("ru", "Русский"), ("ar", "العربية")
        };
        // Target: "Same as source" first (code ""), then every explicit language except "auto".
        var targetLangs = new[] { (code: "", name: Strings.Translate("transcribe.lang.same")) }
            .Concat(sourceLangs.Where(l => l.code != "auto"))
            .ToArray();

        using var dlg = new Form
        {
            Text = Strings.Translate("transcribe.lang.title"),
            Size = new Size(420, 220),
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MinimizeBox = false, MaximizeBox = false
        };
        dlg.Controls.Add(new Label { Text = Strings.Translate("transcribe.lang.source"), Location = new Point(20, 20), AutoSize = true });
        var sourceCombo = new ComboBox { Location = new Point(20, 45), Width = 360, DropDownStyle = ComboBoxStyle.DropDownList };
        foreach (var (code, name) in sourceLangs) sourceCombo.Items.Add($"{code} — {name}");
        // The combo uses DropDownList and starts at index 0, so SelectedIndex is never -1 when OK
        // is pressed.
        sourceCombo.SelectedIndex = 0; // default auto
        dlg.Controls.Add(sourceCombo);

        dlg.Controls.Add(new Label { Text = Strings.Translate("transcribe.lang.target"), Location = new Point(20, 80), AutoSize = true });
        var targetCombo = new ComboBox { Location = new Point(20, 105), Width = 360, DropDownStyle = ComboBoxStyle.DropDownList };
        // The "same as source" entry has an empty code, so only its name is shown.
        foreach (var (code, name) in targetLangs)
            targetCombo.Items.Add(string.IsNullOrEmpty(code) ? name : $"{code} — {name}");
        targetCombo.SelectedIndex = 0; // default: same as source
        dlg.Controls.Add(targetCombo);

        var btnOk = new Button { Text = Strings.Translate("btn.ok"), Location = new Point(200, 145), Width = 90, DialogResult = DialogResult.OK };
        var btnCancel = new Button { Text = Strings.Translate("btn.cancel"), Location = new Point(295, 145), Width = 90, DialogResult = DialogResult.Cancel };
        dlg.Controls.Add(btnOk);
        dlg.Controls.Add(btnCancel);
        dlg.AcceptButton = btnOk; dlg.CancelButton = btnCancel;

        if (dlg.ShowDialog(this) != DialogResult.OK) return (null, null);
        // Combo items were added in array order, so the selected index maps straight back to a
        // code. In the target list, index 0 gives "" and index 1 gives "es", because "auto" was
        // left out of that list.
        var source = sourceLangs[sourceCombo.SelectedIndex].code;
        string? target = targetLangs[targetCombo.SelectedIndex].code; // "" = same as source
        return (source, target);
    }

    // Guard: single in-flight NLLB model download, so a repeated press can't spawn
    // two concurrent model downloads.
    private void StartOnnxModelDownload(Action? refreshUi = null)
    {
        var ts = TranslationService.Instance;
        // Only a model row still downloading blocks a new start. A finished row that lingers for
        // its three-second removal delay does not. refreshUi still runs, so the caller's UI is
        // updated either way.
        if (_downloads.Any(d => d.IsModelDownload && d.Status == DownloadStatus.Downloading))
        {
            Log("[translator] descarga de modelo NLLB ya en curso");
            refreshUi?.Invoke();
            return;
        }
        // The row is virtual: DownloadedBytes will hold the percentage against a total of 100, so
        // 42% shows as 42 of 100.
        var dl = new DownloadItem
        {
            Title = Strings.Translate("nllb.download.title"),
            Url = "(local)",  // Virtual entry — not a real URL
            OutputPath = TranslationService.Instance.ModelsDir,
            IsModelDownload = true,
            Status = DownloadStatus.Downloading,
            TotalBytes = 100,  // Must be > 0 for the progress bar to render
            DownloadedBytes = 0,
            Phase = "iniciando",
            Cts = new CancellationTokenSource()
        };
        dl.RestartElapsed();
        _downloads.Add(dl);
        AddDownloadToGrid(dl);

        // The model download runs on a pool thread, so the progress callback below also runs off
        // the UI thread.
        _ = Task.Run(async () =>
        {
            try
            {
                var ctsLocal = dl.Cts;
                var progress = new Action<string, int>((phase, pct) =>
                {
                    var now = DateTime.Now;
                    var line = $"{phase} {pct}%";
                    // Logging is throttled to once per two seconds, with one exception: a 100%
                    // line is written once if it differs from the last one logged. For example,
                    // 10% at 0 s is logged, 11% at 1 s is skipped and 100% at 1.5 s is logged.
                    var shouldLog = (now - dl.LastLoggedModelProgress).TotalSeconds >= 2.0 ||
                                    (pct >= 100 && dl.LastLoggedModelProgressLine != line);
                    if (shouldLog)
                    {
                        dl.LastLoggedModelProgress = now;
                        dl.LastLoggedModelProgressLine = line;
                        Log($"[translator] {line}");
                    }

                    // Update per-item progress on the virtual download entry
                    dl.TotalBytes = 100;
                    // Out-of-range percentages are clamped so the row never shows more than the
                    // total or a negative amount.
                    dl.DownloadedBytes = Math.Clamp(pct, 0, 100);
                    dl.Phase = phase;
                    dl.Status = DownloadStatus.Downloading;
                    dl.BytesPerSecond = dl.ComputeSpeedBytesPerSec();
                    UpdateRowStatus(dl);
                });

                // Settings are freshly loaded here. Text status lines are discarded, and only the
                // phase/percent callback drives the row.
                await ts.EnsureModelAsync(AppSettings.Load(), _ => { }, null, progress, ctsLocal.Token);
                dl.Status = DownloadStatus.Completed;
                dl.Phase = Strings.Translate("phase.completed");
            }
            catch (OperationCanceledException)  // Covers both TaskCanceledException and OperationCanceledException
            {
                dl.Status = DownloadStatus.Cancelled;
                dl.Phase = Strings.Translate("phase.cancelled");
            }
            catch (Exception ex)
            {
                dl.Status = DownloadStatus.Failed;
                dl.Phase = Strings.TranslateFormat("phase.error", ex.Message);
                Log($"[translator] NLLB download failed: {ex.Message}");
            }
            finally
            {
                // BeginInvoke throws once the form's handle is gone, for example when the app
                // closes mid-download, so the refresh is best-effort.
                try { BeginInvoke(() => RefreshGrid(skipSort: true)); } catch { }
                dl.CompletedAt = DateTime.Now;
                // Whatever the outcome, the row is removed three seconds later. The continuation
                // runs on a pool thread, so removal and refresh are posted back to the UI thread.
                _ = Task.Delay(3000).ContinueWith(_ =>
                {
                    try { BeginInvoke(() => { _downloads.Remove(dl); RefreshGrid(skipSort: true); }); } catch { }
                });
                // On this path refreshUi is called from the pool thread, unlike the early return
                // above, where it runs on the caller's thread.
                refreshUi?.Invoke();
            }
        });
    }

    // If the local-translation backend is NLLB and the model isn't on disk, offer to download it
    // now. Returns true when translation can proceed.
    private async Task<bool> EnsureTranslatorReadyInteractiveAsync()
    {
        var ts = TranslationService.Instance;
        var settings = AppSettings.Load();

        // The OpenRouter backend, matched case-insensitively, needs only an API key and no local
        // model. A missing key yields a warning and false.
        if (string.Equals(settings.TranslationBackend, "openrouter", StringComparison.OrdinalIgnoreCase))
        {
            if (string.IsNullOrWhiteSpace(settings.OpenRouterApiKey))
            {
                _toast?.ShowWarning("OpenRouter API key no configurada en Ajustes.");
                return false;
            }
            return true;
        }

        // A model already on disk for the chosen backend skips the prompt and the download.
        if (ts.ModelReadyForBackend(settings.TranslationBackend)) return true;

        var ask = MessageBox.Show(this,
            Strings.TranslateFormat("translator.download_confirm", ts.ApproxModelSizeMb),
            Strings.Translate("translator.download_confirm.title"), MessageBoxButtons.YesNo, MessageBoxIcon.Information);
        if (ask != DialogResult.Yes) return false;

        // Disposed when the method returns. The dialog's Cancel button cancels it.
        using var cts = new CancellationTokenSource();
        // Modeless progress dialog — shown via Show() above an owner but doesn't block the
        // main form, so the main window can still be moved/resized. Close-on-done is
        // driven by the finally below.
        var progressForm = new Form
        {
            Text = Strings.Translate("translator.download_progress.title"),
            Size = new Size(500, 175),
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MinimizeBox = false, MaximizeBox = false, ControlBox = false,
            Owner = this
        };
        var lbl = new Label { Text = Strings.Translate("phase.nllb_model_download"), Location = new Point(16, 14), Size = new Size(460, 42), AutoSize = false };
        var bar = new ProgressBar { Location = new Point(16, 62), Size = new Size(460, 22), Style = ProgressBarStyle.Continuous, Minimum = 0, Maximum = 100 };
        var btnCancel = new Button { Text = Strings.Translate("btn.cancel"), Location = new Point(195, 96), Size = new Size(100, 28), DialogResult = DialogResult.Cancel };
        btnCancel.Click += (_, _) => cts.Cancel();
        progressForm.Controls.AddRange([lbl, bar, btnCancel]);
        progressForm.Show(this);
        try
        {
            // Both callbacks are posted to the UI thread. Status lines replace the label text and
            // are also logged.
            await ts.EnsureModelAsync(settings,
                line => BeginInvoke(() => { lbl.Text = line; Log(line); }),
                null,
                (phase, pct) => BeginInvoke(() =>
                {
                    lbl.Text = phase;
                    // A percentage of 0 only changes the label text. Positive values are clamped
                    // to the bar's 0–100 range.
                    if (pct > 0) { bar.Style = ProgressBarStyle.Continuous; bar.Value = Math.Clamp(pct, 0, 100); }
                }),
                cts.Token);
            // Readiness is checked again rather than assuming success, so a download that ends
            // without a usable model still returns false.
            return ts.ModelReadyForBackend(settings.TranslationBackend);
        }
        catch (OperationCanceledException) { return false; }
        catch (Exception ex) { _toast?.ShowError(Strings.TranslateFormat("translator.download_error", ex.Message)); return false; }
        finally { progressForm.Close(); progressForm.Dispose(); }
    }

    // ---- Whisper ----

    // InstallWhisperInteractiveAsync shows a download form with progress bar and Cancel button.
    private async void OnAutoTranscribeChanged(object? sender, EventArgs e)
    {
        // The checkbox state is saved before any install check, so unticking simply persists and
        // returns.
        _layout.AutoTranscribe = _autoTranscribeCheck.Checked;
        ScheduleLayoutSave();
        if (!_autoTranscribeCheck.Checked) return;
        if (_settings.TranscribeBackend == "openrouter") return; // OR doesn't need binary install
        if (WhisperService.Instance.IsReady(_settings.WhisperModelVariant)) return;

        // The prompt's size in MB depends on the variant: q8_0 gives 874, f16 gives 1600 and any
        // other value gives 547.
        var sizeMb = _settings.WhisperModelVariant switch { "q8_0" => 874, "f16" => 1600, _ => 547 };
        var ask = MessageBox.Show(this,
            Strings.TranslateFormat("dlg.whisper_install.msg", sizeMb),
            Strings.Translate("dlg.whisper_install.title"), MessageBoxButtons.YesNo, MessageBoxIcon.Information);
        if (ask != DialogResult.Yes)
        {
            // Declining, cancelling or a failed install all untick the box, so auto-transcribe is
            // never left on without Whisper ready.
            _autoTranscribeCheck.Checked = false;
            return;
        }
        try { await InstallWhisperInteractiveAsync(_settings.WhisperModelVariant); }
        catch (OperationCanceledException) { _autoTranscribeCheck.Checked = false; }
        catch (Exception ex)
        {
            Log($"[whisper] instalación falló: {ex.Message}");
            _toast?.ShowError($"Whisper: {ex.Message}");
            _autoTranscribeCheck.Checked = false;
        }
    }

    private async Task InstallWhisperInteractiveAsync(string variant)
    {
        // An empty override counts as none, leaving the choice to DetectBackend.
        var backendOverride = string.IsNullOrEmpty(_settings.WhisperBackendOverride) ? null : _settings.WhisperBackendOverride;
        var detected = WhisperService.Instance.DetectBackend(backendOverride);

        // NVIDIA GPU detected and no explicit override: let the user pick the GPU or CPU build.
        if (backendOverride is null && detected == WhisperService.HwBackend.Cuda)
        {
            // The first NVIDIA adapter names the GPU in the message. If the list is empty, the
            // plain text "NVIDIA" is used.
            var gpu = GpuDetector.NvidiaAdapters().FirstOrDefault();
            using var dlg = new Form
            {
                Text = Strings.Translate("dlg.whisper_build.title"),
                ClientSize = new Size(520, 200),
                StartPosition = FormStartPosition.CenterParent,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MinimizeBox = false, MaximizeBox = false,
                Owner = this
            };
            var lblMsg = new Label
            {
                Text = Strings.TranslateFormat("dlg.whisper_build.msg", gpu?.Name ?? "NVIDIA"),
                Location = new Point(20, 18),
                Size = new Size(480, 100)
            };
            var btnGpu = new Button { Text = Strings.Translate("dlg.whisper_build.gpu"), Location = new Point(20, 130), Size = new Size(230, 36) };
            var btnCpu = new Button { Text = Strings.Translate("dlg.whisper_build.cpu"), Location = new Point(260, 130), Size = new Size(140, 36) };
            var btnCancelBuild = new Button { Text = Strings.Translate("btn.cancel"), Location = new Point(410, 130), Size = new Size(90, 36) };
            // The choice stays "cancel" when the dialog is closed by its title bar or by Escape
            // (the CancelButton), so those count as cancelling too.
            var choice = "cancel";
            btnGpu.Click += (_, _) => { choice = "cuda"; dlg.Close(); };
            btnCpu.Click += (_, _) => { choice = "cpu"; dlg.Close(); };
            btnCancelBuild.Click += (_, _) => { choice = "cancel"; dlg.Close(); };
            dlg.CancelButton = btnCancelBuild;
            dlg.Controls.AddRange([lblMsg, btnGpu, btnCpu, btnCancelBuild]);
            dlg.ShowDialog(this);
            // OnAutoTranscribeChanged catches this exception and unticks the box.
            if (choice == "cancel") throw new OperationCanceledException();
            // The choice is stored as the override. Later installs then find a non-empty override
            // and skip this dialog.
            _settings.WhisperBackendOverride = choice;
            _settings.Save();
            detected = choice == "cuda" ? WhisperService.HwBackend.Cuda : WhisperService.HwBackend.Cpu;
        }

        Log($"[whisper] instalando build {detected} (override='{_settings.WhisperBackendOverride}')");
        // The progress form is modeless. Its Cancel button has no dialog result and only cancels
        // the token passed to the install.
        var progressForm = new Form
        {
            Text = Strings.Translate("dlg.whisper.downloading"),
            Size = new Size(520, 160),
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MinimizeBox = false, MaximizeBox = false, ControlBox = false,
            Owner = this
        };
        var lblPhase = new Label { Text = "...", Location = new Point(20, 20), Size = new Size(480, 24) };
        var bar = new ProgressBar { Location = new Point(20, 50), Size = new Size(480, 24), Minimum = 0, Maximum = 100 };
        var btnCancel = new Button { Text = Strings.Translate("btn.cancel"), Location = new Point(380, 85), Size = new Size(120, 32) };
        progressForm.Controls.AddRange([lblPhase, bar, btnCancel]);

        using var cts = new CancellationTokenSource();
        btnCancel.Click += (_, _) => cts.Cancel();
        progressForm.Show(this);
        try
        {
            // A progress post can still arrive after the finally block has closed the form. The
            // IsDisposed check skips the controls then, but the line is still logged.
            await WhisperService.Instance.EnsureInstalledAsync(variant, detected, (phase, pct) => BeginInvoke(() =>
            {
                if (!progressForm.IsDisposed)
                {
                    lblPhase.Text = phase;
                    bar.Value = Math.Clamp(pct, 0, 100);
                }
                Log($"[whisper] {phase} {pct}%");
            }), cts.Token);
            Log($"[whisper] instalación completa (backend={detected}, variant={variant})");
        }
        finally
        {
            // Closes the form on success, cancellation and error alike. Exceptions still propagate
            // to the caller, which decides what happens to the checkbox.
            if (!progressForm.IsDisposed) progressForm.Close();
        }
    }

    /// <summary>
    /// Uses 1024-based steps and the current culture's decimal separator. For example, 1023 gives
    /// "1023 B", 1536 gives "1.5 KB" and 5·1024³ gives "5.00 GB". The 1024L keeps the GB threshold
    /// in long arithmetic.
    /// </summary>
    internal static string FormatBytes(long bytes)
    {
        if (bytes < 1024) return $"{bytes} B";
        if (bytes < 1024 * 1024) return $"{bytes / 1024.0:F1} KB";
        if (bytes < 1024L * 1024 * 1024) return $"{bytes / (1024.0 * 1024):F1} MB";
        return $"{bytes / (1024.0 * 1024 * 1024):F2} GB";
    }
}
