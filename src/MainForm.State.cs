using System.Diagnostics;
using Microsoft.Web.WebView2.WinForms;
using MideVio.Models;
using MideVio.Services;
using MideVio.UI;

namespace MideVio;

// Partial: constructor, estado, controles y los miembros que usan las demás partes.
public partial class MainForm
{
    // Tope de filas del grid.
    private const int DownloadsMaxItems = 1000;
    // Tope de líneas del panel de log.
    private const int LogMaxLines = 5000;
    /// <summary>
    /// 5 × 1024 × 1024 = 5,242,880 bytes. The L suffix makes the product a long.
    /// </summary>
    private const long DebugLogMaxBytes = 5L * 1024 * 1024;

    // Oculta los contenedores de anuncios habituales; el id evita inyectarlo dos veces.
    private static readonly string AdBlockScript = @"
        (function(){
            if (document.getElementById('__pdh_adblock')) return;
            var s = document.createElement('style');
            s.id = '__pdh_adblock';
            s.textContent = 'ins.adsbygoogle, iframe[src*=""doubleclick.net""], iframe[src*=""googlesyndication""], [id^=""google_ads""], .ytp-ad-module, .video-ads { display: none !important; }';
            (document.head || document.documentElement).appendChild(s);
        })();";

    private LayoutPersister _layout;
    private AppSettings _settings;
    private DownloadService? _downloadService;
    private readonly List<DownloadItem> _downloads = new();
    private readonly List<WebView2> _webViews = new();
    private readonly List<MediaDetector> _detectors = new();
    private readonly object _mediaListLock = new();
    private ToastNotifier? _toast;
    /// <summary>
    /// StartDownload uses this when there is no quality override and audio-only is off.
    /// </summary>
    private string _selectedQuality = "best";
    private bool _layoutRestored;
    private System.Windows.Forms.Timer? _layoutSaveTimer;
    private System.Windows.Forms.Timer _gridRefreshTimer;
    private System.Windows.Forms.Timer? _statusMessageClearTimer;

    private SplitContainer _mainSplit, _rightSplit, _bottomSplit;
    private Panel _sidebarPanel;
    private Label _mediaCountLabel;
    private ListView _mediaList;
    private TabControl _browserTabs;
    private DataGridView _downloadGrid;
    private TextBox _logBox, _urlBar;
    private CheckBox _audioOnlyCheck, _autoTranscribeCheck;
    private Button _backButton, _forwardButton, _refreshButton, _goButton, _stopJsButton, _resumeJsButton,
        _clearDataButton, _openLogButton, _addTabButton, _settingsButton,
        _refreshMediaButton, _downloadSelectedButton, _stopAllButton;
    private StatusStrip _statusStrip;
    private ToolStripStatusLabel _statusLabel, _statusCounterLabel;

    public MainForm()
    {
        // InitializeComponent lee el diseño guardado, así que se carga antes.
        _layout = new LayoutPersister();
        _layout.Load();
        _settings = App.Current!.Settings;
        InitializeComponent();

        _toast = new ToastNotifier(this, OpenDebugLog);
        _layoutSaveTimer = new System.Windows.Forms.Timer { Interval = 500 };
        // The tick stops the timer first, so it fires once per Start, 500 ms later.
        _layoutSaveTimer.Tick += (_, _) => { _layoutSaveTimer.Stop(); SaveLayout(); };
        _gridRefreshTimer = new System.Windows.Forms.Timer { Interval = 500 };
        // Each tick repaints all rows, which advances the spinner about four frames at 120 ms per
        // frame.
        _gridRefreshTimer.Tick += (_, _) => RefreshDownloadGrid();
        // OnFormClosing already saved the layout; a pending debounced save must not run afterwards.
        FormClosed += (_, _) => { _layoutSaveTimer.Stop(); _toast?.Dispose(); };
        WireLayoutAutosave();
    }

    /// <summary>
    /// Los divisores sólo tienen su tamaño real cuando la ventana se muestra: el diseño guardado
    /// se aplica aquí, y a partir de entonces los cambios se guardan.
    /// </summary>
    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        RestoreLayout();
        _layoutRestored = true;
        // The WebView setup is called without await, so OnShown returns before it finishes.
        InitializeWebViewAsync();
    }

    /// <summary>
    /// Strings up to maxChars come back unchanged, as do null and empty ones. A 45-character title
    /// with maxChars 40 becomes its first 40 characters plus "…", 41 in all.
    /// </summary>
    private static string Truncate(string text, int maxChars) =>
        string.IsNullOrEmpty(text) || text.Length <= maxChars ? text : text.Substring(0, maxChars) + "…";

    /// <summary>Con más filas que DownloadsMaxItems, quita las terminadas más antiguas.</summary>
    private void EnforceDownloadsCap()
    {
        // Rows are in insertion order, so the oldest finished rows go first. In-flight rows are
        // never removed, so the grid can stay above the cap. For example, 1,003 rows give an
        // excess of 3.
        int excess = _downloadGrid.Rows.Count - DownloadsMaxItems;
        foreach (var row in _downloadGrid.Rows.Cast<DataGridViewRow>().ToList())
        {
            if (excess <= 0) break;
            if (row.Tag is DownloadItem dl && dl.Status is DownloadStatus.Completed or DownloadStatus.Cancelled or DownloadStatus.Error)
            {
                _downloads.Remove(dl);
                dl.Dispose();
                _downloadGrid.Rows.Remove(row);
                excess--;
            }
        }
    }

    /// <summary>Quita todas las filas; las que están en curso se cancelan como en "Quitar".</summary>
    private void ClearAllDownloads()
    {
        // The removal handler doesn't update the counter, hence the call after it.
        _downloadGrid.SelectAll();
        OnRemoveSelectedDownload(null, EventArgs.Empty);
        UpdateStatusCounter();
        Log("[LIMPIEZA] Lista de descargas vaciada");
    }

    /// <summary>Como UpdateDownloadInGrid, pero se puede llamar desde cualquier hilo.</summary>
    private void UpdateRowStatus(DownloadItem dl)
    {
        if (IsDisposed) return;
        // On the UI thread the update runs at once; otherwise it is posted. An exception from
        // BeginInvoke, such as when the handle is gone, is ignored.
        if (!InvokeRequired) { UpdateDownloadInGrid(dl); return; }
        try { BeginInvoke(new Action(() => UpdateDownloadInGrid(dl))); } catch { }
    }

    /// <summary>
    /// Quita las filas cuyo elemento ya no está en _downloads y redibuja el resto. El grid no se
    /// ordena nunca, así que skipSort no cambia nada.
    /// </summary>
    private void RefreshGrid(bool skipSort = false)
    {
        // Orphan rows are removed first from a copied list, then the remaining rows are repainted.
        foreach (var row in _downloadGrid.Rows.Cast<DataGridViewRow>().Where(r => r.Tag is DownloadItem d && !_downloads.Contains(d)).ToList())
            _downloadGrid.Rows.Remove(row);
        RefreshDownloadGrid();
    }

    /// <summary>Vuelve a poner los textos traducidos en la ventana principal tras cambiar de idioma.</summary>
    private void UpdateUiTexts()
    {
        _backButton.Text = Strings.Translate("btn.back");
        _forwardButton.Text = Strings.Translate("btn.forward");
        _refreshButton.Text = Strings.Translate("btn.refresh");
        _goButton.Text = Strings.Translate("btn.go");
        _stopJsButton.Text = Strings.Translate("btn.stop_js");
        _resumeJsButton.Text = Strings.Translate("btn.resume_js");
        _clearDataButton.Text = Strings.Translate("btn.clear_browser_data");
        _openLogButton.Text = Strings.Translate("btn.open_log");
        _addTabButton.Text = Strings.Translate("btn.add_tab");
        _settingsButton.Text = Strings.Translate("btn.settings");
        _refreshMediaButton.Text = Strings.Translate("btn.refresh_media");
        _downloadSelectedButton.Text = Strings.Translate("btn.download_or_queue");
        _stopAllButton.Text = Strings.Translate("btn.stop_all");
        _audioOnlyCheck.Text = Strings.Translate("sidebar.audio_only");
        _autoTranscribeCheck.Text = Strings.Translate("sidebar.auto_transcribe");
        _mediaCountLabel.Text = Strings.TranslateFormat("sidebar.media_count", _mediaList.Items.Count);
        _mediaList.Columns[0].Text = Strings.Translate("col.title");
        _mediaList.Columns[1].Text = Strings.Translate("col.quality");
        _mediaList.Columns[2].Text = Strings.Translate("col.size");
        foreach (var (name, key) in new[] { ("Title", "col.title"), ("Status", "col.status"), ("Progress", "col.progress"),
                     ("Speed", "col.speed"), ("ETA", "col.eta"), ("Size", "col.size"), ("Action", "col.action") })
            _downloadGrid.Columns[name].HeaderText = Strings.Translate(key);
        _statusLabel.Text = Strings.Translate("status.ready");
        UpdateStatusCounter();
        RefreshDownloadGrid();
    }

    /// <summary>Ejecuta "yt-dlp --version" (bloquea: se llama fuera del hilo de UI).</summary>
    private static string GetYtDlpVersion(string ytdlpExePath)
    {
        if (!File.Exists(ytdlpExePath)) return Strings.Translate("ytdlp.not_found");
        try
        {
            using var p = Process.Start(new ProcessStartInfo(ytdlpExePath, "--version")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                CreateNoWindow = true
            })!;
            // Stdout is read to the end before waiting, so a full pipe can't stall the process,
            // and the wait is capped at 15 seconds. Every failure result starts with "?", which
            // RunYtDlpUpdateAsync checks.
            var version = p.StandardOutput.ReadToEnd().Trim();
            p.WaitForExit(15000);
            return string.IsNullOrEmpty(version) ? "?" : version;
        }
        catch (Exception ex)
        {
            return "? (" + ex.Message + ")";
        }
    }

    /// <summary>Busca mcp_server/server.py junto al programa o en una carpeta superior.</summary>
    private static string? FindMcpServerScript()
    {
        // Walks from the program folder up to the root. The nearest match wins, and the result is
        // null if none is found.
        for (var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory); dir != null; dir = dir.Parent)
        {
            var candidate = Path.Combine(dir.FullName, "mcp_server", "server.py");
            if (File.Exists(candidate)) return candidate;
        }
        return null;
    }

    // ==================== Ventana de ajustes ====================
    // ShowSettings y SettingsDialogHandlers son un mismo diálogo: los nombres que usa ShowSettings
    // apuntan a los campos y métodos del SettingsDialogHandlers de la ventana abierta.
    private SettingsDialogHandlers _dlg = null!;

    /// <summary>
    /// These forward to _dlg, which stays null until a settings dialog sets it. Use them only while
    /// that dialog's handlers are in place.
    /// </summary>
    private ToolStripStatusLabel _status => _statusLabel;
    private ComboBox _comboLang { get => _dlg.comboLang; set => _dlg.comboLang = value; }
    private ComboBox _comboBackend { get => _dlg.comboBackend; set => _dlg.comboBackend = value; }
    private ComboBox _comboWhModel { get => _dlg.comboWhModel; set => _dlg.comboWhModel = value; }
    private ComboBox _comboWhLang { get => _dlg.comboWhLang; set => _dlg.comboWhLang = value; }
    private ComboBox _comboTrLang { get => _dlg.comboTrLang; set => _dlg.comboTrLang = value; }
    private ComboBox _comboTrBackend { get => _dlg.comboTrBackend; set => _dlg.comboTrBackend = value; }
    private ComboBox _comboGenMode { get => _dlg.comboGenMode; set => _dlg.comboGenMode = value; }
    private ComboBox _comboGpuNllb { get => _dlg.comboGpuNllb; set => _dlg.comboGpuNllb = value; }
    private ComboBox _comboWhEngine { get => _dlg.comboWhEngine; set => _dlg.comboWhEngine = value; }
    private ComboBox _comboWhGpu { get => _dlg.comboWhGpu; set => _dlg.comboWhGpu = value; }
    private Label _lblWhStatus { get => _dlg.lblWhStatus; set => _dlg.lblWhStatus = value; }
    private Label _lblTrStatus { get => _dlg.lblTrStatus; set => _dlg.lblTrStatus = value; }
    private Label _lblBeamWidth { get => _dlg.lblBeamWidth; set => _dlg.lblBeamWidth = value; }
    private Label _lblBatchSize { get => _dlg.lblBatchSize; set => _dlg.lblBatchSize = value; }
    private Label _lblBatchHint { get => _dlg.lblBatchHint; set => _dlg.lblBatchHint = value; }
    private Label _lblOrModel { get => _dlg.lblOrModel; set => _dlg.lblOrModel = value; }
    private Label _lblCuda { get => _dlg.lblCuda; set => _dlg.lblCuda = value; }
    private Label _lblWhBuild { get => _dlg.lblWhBuild; set => _dlg.lblWhBuild = value; }
    private Label _lblYtdlpVersion { get => _dlg.lblYtdlpVersion; set => _dlg.lblYtdlpVersion = value; }
    private Label _lblJsStatus { get => _dlg.lblJsStatus; set => _dlg.lblJsStatus = value; }
    private Button _btnWhDownload { get => _dlg.btnWhDownload; set => _dlg.btnWhDownload = value; }
    private Button _btnWhRemove { get => _dlg.btnWhRemove; set => _dlg.btnWhRemove = value; }
    private Button _btnTrDownload { get => _dlg.btnTrDownload; set => _dlg.btnTrDownload = value; }
    private Button _btnRedetect { get => _dlg.btnRedetect; set => _dlg.btnRedetect = value; }
    private Button _btnUpdateYtdlp { get => _dlg.btnUpdateYtdlp; set => _dlg.btnUpdateYtdlp = value; }
    private Button _btnRedownloadYtdlp { get => _dlg.btnRedownloadYtdlp; set => _dlg.btnRedownloadYtdlp = value; }
    private Button _btnInstallJs { get => _dlg.btnInstallJs; set => _dlg.btnInstallJs = value; }
    private Button btnSave { get => _dlg.btnSave; set => _dlg.btnSave = value; }
    private Button btnCancel { get => _dlg.btnCancel; set => _dlg.btnCancel = value; }
    private bool savedViaButton { get => _dlg.savedViaButton; set => _dlg.savedViaButton = value; }
    private TextBox _txtKey { get => _dlg.txtKey; set => _dlg.txtKey = value; }
    private TextBox _txtModel { get => _dlg.txtModel; set => _dlg.txtModel = value; }
    private TextBox _txtOrModel { get => _dlg.txtOrModel; set => _dlg.txtOrModel = value; }
    private CheckBox _chkTranslate { get => _dlg.chkTranslate; set => _dlg.chkTranslate = value; }
    private NumericUpDown _numBeamWidth { get => _dlg.numBeamWidth; set => _dlg.numBeamWidth = value; }
    private NumericUpDown _numBatchSize { get => _dlg.numBatchSize; set => _dlg.numBatchSize = value; }
    private ListBox _lstGpus { get => _dlg.lstGpus; set => _dlg.lstGpus = value; }
    private Action _refreshHardwareTab { get => _dlg.refreshHardwareTab; set => _dlg.refreshHardwareTab = value; }
    private (string Id, string LabelKey)[] _backendOptions { get => _dlg.backendOptions; set => _dlg.backendOptions = value; }
    private string _ytdlpExePath { get => _dlg.ytdlpExePath; set => _dlg.ytdlpExePath = value; }
    private string? _mcpScriptPath { get => _dlg.mcpScriptPath; set => _dlg.mcpScriptPath = value!; }
    private string _mcpInstallCmd { get => _dlg.mcpInstallCmd; set => _dlg.mcpInstallCmd = value; }
    private Form? _settingsForm;

    private Panel CreateTabPanel(string title) => _dlg.CreateTabPanel(title);
    private GroupBox CreateGroupBox(Panel parent, string title, int top, int height) => _dlg.CreateGroupBox(parent, title, top, height);
    private Label CreateLabel(string text, int x, int top) => _dlg.CreateLabel(text, x, top);
    private Label CreateHintLabel(string text, int x, int top) => _dlg.CreateHintLabel(text, x, top);
    private Label CreateStatusLabel(string text, int x, int top) => _dlg.CreateStatusLabel(text, x, top);
    private ComboBox CreateComboBox(int x, int top, int width) => _dlg.CreateComboBox(x, top, width);
    private void UpdateWhisperTooltip() => _dlg.UpdateWhisperTooltip();
    private void RefreshWhisperStatus() => _dlg.RefreshWhisperStatus();
    private void RefreshTranslatorStatus() => _dlg.RefreshTranslatorStatus();
    private void UpdateGenModeVisibility() => _dlg.UpdateGenModeVisibility();
    private void UpdateTranslationBackendVisibility() => _dlg.UpdateTranslationBackendVisibility();
    private void RefreshHardwareTab(bool force) => _dlg.RefreshHardwareTab(force);
    private void RefreshJsRuntimeStatus() => _dlg.RefreshJsRuntimeStatus();
    private void RefreshYtDlpVersion() => _dlg.RefreshYtDlpVersion();
    private void RemoveWhisperModel() => _dlg.OnRemoveWhisperClick(this, EventArgs.Empty);

    private void LayoutBottomButtons(Panel bottomPanel)
    {
        _dlg.bottomPanel = bottomPanel;
        _dlg.LayoutBottomButtons();
    }

    /// <summary>El botón de NLLB lanza la descarga del modelo como fila del grid (una a la vez).</summary>
    private Task DownloadNllbModelAsync()
    {
        // dlg is captured so the callback refreshes the dialog that started the download even if
        // _dlg changes later. The returned task is already complete, and the download carries on
        // as a grid row.
        var dlg = _dlg;
        StartOnnxModelDownload(() => BeginInvoke(new Action(dlg.RefreshTranslatorStatus)));
        return Task.CompletedTask;
    }

    /// <summary>Botón "descargar Whisper" de Ajustes: instala la variante elegida en el combo.</summary>
    private async Task DownloadWhisperModelAsync()
    {
        // Index 1 is q8_0, 2 is f16 and anything else is q5_0. SaveSettingsFromFormAsync uses the
        // same mapping, and both must follow the combo's item order.
        var variant = _comboWhModel.SelectedIndex switch { 1 => "q8_0", 2 => "f16", _ => "q5_0" };
        if (WhisperService.Instance.IsReady(variant))
        {
            if (MessageBox.Show(_settingsForm, Strings.TranslateFormat("dlg.whisper_reinstall.msg", variant), "Whisper",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // A reinstall removes the binary and the model file before installing again.
            WhisperService.Instance.RemoveBinary();
            File.Delete(WhisperService.ModelPath(variant));
        }
        try { await InstallWhisperInteractiveAsync(variant); }
        catch (OperationCanceledException) { Log("[whisper] instalación cancelada"); }
        catch (Exception ex)
        {
            Log($"[whisper] instalación falló: {ex.Message}");
            _toast?.ShowError($"Whisper: {ex.Message}");
        }
    }

    /// <summary>En Unix, da el permiso de ejecución a una herramienta recién escrita.</summary>
    private static void MakeExecutable(string path)
    {
        // Does nothing outside Unix. On Unix it waits for chmod to finish.
        if (Environment.OSVersion.Platform == PlatformID.Unix)
            Process.Start(new ProcessStartInfo("chmod", "+x \"" + path + "\"") { UseShellExecute = false })?.WaitForExit();
    }

    /// <summary>Descarga la release de Deno y la deja en tools/deno/ (progreso en el botón).</summary>
    private async Task InstallDenoAsync()
    {
        var dlg = _dlg;
        var zip = Path.Combine(Path.GetTempPath(), "MideVio", "deno.zip");
        try
        {
            // Progress is done * 100 / total, or 0 while the total is unknown. For example, 25 MB
            // of 50 MB gives 50.
            await HostMirror.DownloadFileAsync("https://github.com/denoland/deno/releases/latest/download/deno-x86_64-pc-windows-msvc.zip", zip,
                (done, total) => dlg.SetInstallJsProgress("Deno", total > 0 ? (int)(done * 100 / total.Value) : 0), CancellationToken.None);
            // ExtractToDirectory fails on files that already exist, so the old folder is deleted
            // first.
            if (Directory.Exists(JsRuntime.ToolsDenoDir)) Directory.Delete(JsRuntime.ToolsDenoDir, true);
            System.IO.Compression.ZipFile.ExtractToDirectory(zip, JsRuntime.ToolsDenoDir);
            MakeExecutable(JsRuntime.AppLocalPath); // un zip no lo guarda
            Log("[deno] runtime JS instalado en " + JsRuntime.ToolsDenoDir);
            _toast?.ShowInfo(Strings.Translate("toast.jsruntime_ready"));
        }
        catch (Exception ex)
        {
            Log("[ERROR] No se pudo instalar Deno: " + ex.Message);
            _toast?.ShowError("Deno: " + ex.Message);
        }
        finally
        {
            // The temporary zip is deleted and the button text reset on success and failure alike;
            // the text is skipped if the dialog has been closed.
            try { File.Delete(zip); } catch { }
            if (!dlg.btnInstallJs.IsDisposed) dlg.btnInstallJs.Text = Strings.Translate("ytdlp.jsruntime.install");
        }
    }

    /// <summary>
    /// force: false ejecuta "yt-dlp -U" y enseña lo que contesta; force: true vuelve a descargar
    /// yt-dlp.exe (sobre el fichero que hay, que conserva sus permisos) y enseña la versión nueva.
    /// </summary>
    private async Task RunYtDlpUpdateAsync(bool force)
    {
        var dlg = _dlg;
        var exe = dlg.ytdlpExePath;
        // Both buttons stay disabled until the run ends, so the two update paths can't overlap
        // from the dialog.
        dlg.btnUpdateYtdlp.Enabled = dlg.btnRedownloadYtdlp.Enabled = false;
        dlg.lblYtdlpVersion.Text = Strings.Translate("ytdlp.version.updating");
        Log("[yt-dlp] " + Strings.Translate("ytdlp.updating"));
        string message;
        try
        {
            if (force)
            {
                var part = Path.Combine(Path.GetTempPath(), "MideVio", "yt-dlp.exe");
                await HostMirror.DownloadFileAsync("https://github.com/yt-dlp/yt-dlp/releases/latest/download/yt-dlp.exe", part,
                    (done, total) => BeginInvoke(new Action(() =>
                    {
                        if (!dlg.btnRedownloadYtdlp.IsDisposed && total > 0) dlg.btnRedownloadYtdlp.Text = $"{done * 100 / total.Value}%";
                    })), CancellationToken.None);
                // FileMode.Create truncates and rewrites the existing yt-dlp.exe instead of
                // replacing it, which keeps its permissions. Because the download goes to a temp
                // file first, a failed download leaves the old exe as it was.
                using (var target = new FileStream(exe, FileMode.Create, FileAccess.Write))
                using (var source = File.OpenRead(part))
                    await source.CopyToAsync(target);
                File.Delete(part);
                MakeExecutable(exe); // un fichero nuevo no lo trae
                var version = await Task.Run(() => GetYtDlpVersion(exe));
                message = version.StartsWith("?") ? Strings.TranslateFormat("ytdlp.update_failed", version) : Strings.Translate("ytdlp.update_ok");
            }
            else
            {
                var before = await Task.Run(() => GetYtDlpVersion(exe));
                var (code, output) = await Task.Run(() =>
                {
                    using var p = Process.Start(new ProcessStartInfo(exe, "-U") { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true })!;
                    // Stderr is read asynchronously while stdout is read to the end, so neither
                    // pipe fills and blocks yt-dlp. Stderr text is appended after stdout.
                    var err = p.StandardError.ReadToEndAsync();
                    var text = p.StandardOutput.ReadToEnd() + err.Result;
                    p.WaitForExit();
                    return (p.ExitCode, text.Trim());
                });
                // The last non-empty line decides the result. A non-zero exit or an ERROR line
                // means failure, "up to date" reports the version from before the run, and
                // anything else counts as updated.
                var lastLine = output.Split('\n').Select(l => l.Trim()).LastOrDefault(l => l.Length > 0) ?? "";
                message = code != 0 || lastLine.StartsWith("ERROR")
                    ? Strings.TranslateFormat("ytdlp.update_failed", lastLine)
                    : lastLine.IndexOf("up to date", StringComparison.OrdinalIgnoreCase) >= 0
                        ? Strings.TranslateFormat("ytdlp.already_latest", before)
                        : Strings.Translate("ytdlp.update_ok");
            }
        }
        catch (Exception ex)
        {
            message = Strings.TranslateFormat("ytdlp.update_failed", ex.Message);
        }
        Log("[yt-dlp] " + message);
        SetStatusMessage(message);
        // The buttons are touched only if the dialog is still open.
        if (!dlg.btnUpdateYtdlp.IsDisposed)
        {
            dlg.btnUpdateYtdlp.Enabled = dlg.btnRedownloadYtdlp.Enabled = true;
            dlg.btnRedownloadYtdlp.Text = Strings.Translate("ytdlp.btn.redownload");
        }
        await Task.Run(() => dlg.RefreshYtDlpVersion());
    }

    /// <summary>
    /// Lo inverso de SettingsDialogHandlers.LoadSettings: cada control vuelve a _settings, que se
    /// guarda. El idioma va a MideVio.ini, donde lo lee el siguiente arranque.
    /// </summary>
    private async Task SaveSettingsFromFormAsync()
    {
        var d = _dlg;
        _settings.OutputDirectory = d.txtDir.Text.Trim();
        // A blank key is stored as null, and the other text fields are trimmed.
        _settings.OpenRouterApiKey = string.IsNullOrWhiteSpace(d.txtKey.Text) ? null : d.txtKey.Text.Trim();
        _settings.OpenRouterModel = d.txtModel.Text.Trim();
        _settings.MaxConcurrentDownloads = (int)d.numConcurrent.Value;
        _settings.DownloadSubtitlesDefault = d.chkSubs.Checked;
        _settings.TranscribeAudioDefault = d.chkTranscribe.Checked;
        if (d.comboSubLang.SelectedItem is string subLang) _settings.SubtitleLanguageDefault = subLang;
        // Index 0 means none here. For cookies that stores null; for the translation target below
        // it stores an empty string, which StartDownload treats as no translation.
        _settings.CookiesFromBrowser = d.comboBrowser.SelectedIndex > 0 ? d.comboBrowser.SelectedItem as string : null;
        _settings.TranscribeBackend = d.comboBackend.SelectedIndex == 1 ? "openrouter" : "local";
        _settings.WhisperModelVariant = d.comboWhModel.SelectedIndex switch { 1 => "q8_0", 2 => "f16", _ => "q5_0" };
        _settings.WhisperLanguage = d.comboWhLang.SelectedItem as string ?? "auto";
        _settings.TranslationEnabled = d.chkTranslate.Checked;
        _settings.TranslationTargetLanguage = d.comboTrLang.SelectedIndex > 0 ? d.comboTrLang.SelectedItem as string : "";
        _settings.TranslationBackend = (d.comboTrBackend.SelectedItem as BackendItem)?.Id ?? "auto";
        _settings.TranslationGenerationMode = (d.comboGenMode.SelectedItem as BackendItem)?.Id ?? "greedy";
        _settings.TranslationBeamWidth = (int)d.numBeamWidth.Value;
        _settings.TranslationBatchSize = (int)d.numBatchSize.Value;
        _settings.TranslationOpenRouterModel = d.txtOrModel.Text.Trim();
        // An empty engine id is stored as null.
        _settings.WhisperBackendOverride = (d.comboWhEngine.SelectedItem as BackendItem)?.Id is { Length: > 0 } engine ? engine : null;
        // A GPU index changes only when the selected id parses as an integer; otherwise the saved
        // value stays.
        if (d.comboGpuNllb.SelectedItem is BackendItem nllbGpu && int.TryParse(nllbGpu.Id, out var nllbIndex)) _settings.TranslationGpuDevice = nllbIndex;
        if (d.comboWhGpu.SelectedItem is BackendItem whGpu && int.TryParse(whGpu.Id, out var whIndex)) _settings.WhisperGpuDevice = whIndex;
        await _settings.SaveAsync();

        // Index 1 is "es", 2 is "en" and anything else is an empty value.
        _layout.Language = d.comboLang.SelectedIndex switch { 1 => "es", 2 => "en", _ => "" };
        _layout.Save();
        // El servicio lee los ajustes al crearse: se vuelve a crear con los nuevos.
        _downloadService = null;
    }
}

public partial class MainForm
{
    private sealed partial class DownloadContext
    {
        public MainForm Host = null!;
        public DownloadItem Download = null!;
        public Action? refreshUi;
        public Action<string>? OnMessage;
        public Action<string, int>? OnProgress;
        public Action? OnCompleted;
        public Action? OnCancelled;
    }
}
