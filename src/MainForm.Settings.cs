using System.Diagnostics;
using MideVio.Services;

namespace MideVio;

public partial class MainForm
{
    /// <summary>
    /// Builds and shows the non-modal settings window. Only one instance exists at a time, and
    /// every tab is rebuilt from _settings and _layout each time the window is created.
    /// </summary>
    private void ShowSettings()
    {
        // If settings form is already open, bring it to front
        if (_settingsForm != null && !_settingsForm.IsDisposed)
        {
            // An existing window is reused instead of building a second one, so tab state that has
            // not been saved survives until that window closes.
            _settingsForm.BringToFront();
            _settingsForm.Focus();
            // Focus alone does not restore a minimized window, so the state is reset to Normal
            // before Show.
            if (_settingsForm.WindowState == FormWindowState.Minimized) _settingsForm.WindowState = FormWindowState.Normal;
            _settingsForm.Show();
            return;
        }

        // Set by Cancel and by the FormClosing handler below.
        bool cancelled = false;

        var form = new Form
        {
            Text = Strings.Translate("settings.title"),
            Size = new Size(620, 760),
            MinimumSize = new Size(560, 600),
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.Sizable,
            MaximizeBox = false,
            MinimizeBox = false,
            ShowInTaskbar = true,
            Owner = this
        };

        var tabs = new TabControl
        {
            Dock = DockStyle.Fill
        };
        // The tabs are added before the bottom panel on purpose. WinForms docks the most recently
        // added control first, so the panel claims the bottom strip and Fill takes only what
        // remains. Swapping these two Add calls would let the tabs run under the buttons.
        form.Controls.Add(tabs);
        _dlg = new SettingsDialogHandlers { Owner = this, form = form, tabs = tabs };

        // Bottom panel with action buttons
        var bottomPanel = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 56,
            BackColor = Color.FromArgb(245, 245, 245)
        };
        // Added after the Fill control so that it is docked first (see above).
        form.Controls.Add(bottomPanel);

        // ==================== TAB: GENERAL ====================
        int groupLeft = 20, valX = 210, formW = 320;

        var tabGen = CreateTabPanel(Strings.Translate("settings.tab.general"));
        int y = 15;

        tabGen.Controls.Add(new Label { Text = Strings.Translate("settings.output_dir"), Location = new Point(groupLeft, y), AutoSize = true });
        var txtDir = new TextBox { Text = _settings.OutputDirectory, Location = new Point(valX, y - 2), Size = new Size(formW - 40, 25) };
        var btnBrowse = new Button { Text = "...", Location = new Point(valX + formW - 38, y - 3), Size = new Size(35, 27) };
        btnBrowse.Click += (_, _) =>
        {
            using var dlg = new FolderBrowserDialog { SelectedPath = _settings.OutputDirectory };
            if (dlg.ShowDialog() == DialogResult.OK) txtDir.Text = dlg.SelectedPath;
        };
        tabGen.Controls.Add(txtDir);
        tabGen.Controls.Add(btnBrowse);
        y += 42;

        // Section: Language
        var sectionLanguage = new Label
        {
            Text = Strings.Translate("settings.section_language"),
            Location = new Point(groupLeft, y),
            AutoSize = true,
            Font = new Font("Segoe UI", 9f, FontStyle.Bold),
            ForeColor = Color.FromArgb(0, 100, 200)
        };
        tabGen.Controls.Add(sectionLanguage);
        y += 28;
        tabGen.Controls.Add(new Label { Text = Strings.Translate("settings.language"), Location = new Point(groupLeft, y), AutoSize = true });
        _comboLang = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(valX, y - 2), Size = new Size(180, 25) };
        _comboLang.Items.AddRange(new object[]
        {
            Strings.Translate("settings.lang.auto"),
            Strings.Translate("settings.lang.es"),
            Strings.Translate("settings.lang.en")
        });
        // "es" maps to item 1 and "en" to item 2. Any other value, including an empty or unknown
        // code, selects item 0 (auto).
        _comboLang.SelectedIndex = _layout.Language switch { "es" => 1, "en" => 2, _ => 0 };
        tabGen.Controls.Add(_comboLang);
        tabGen.Controls.Add(new Label
        {
            Text = Strings.Translate("settings.lang.note"),
            Location = new Point(valX, y + 24),
            AutoSize = true,
            ForeColor = Color.Gray,
            Font = new Font("Segoe UI", 7.5f)
        });
        y += 56;

        // Section: Maintenance - Restore layout
        var sectionMaint = new Label
        {
            Text = Strings.Translate("settings.maintenance_section"),
            Location = new Point(groupLeft, y),
            AutoSize = true,
            Font = new Font("Segoe UI", 9f, FontStyle.Bold),
            ForeColor = Color.FromArgb(0, 100, 200)
        };
        tabGen.Controls.Add(sectionMaint);
        y += 28;
        var btnRestoreDefaults = new Button
        {
            Text = Strings.Translate("settings.restore_defaults"),
            Location = new Point(groupLeft, y),
            Size = new Size(280, 28)
        };
        tabGen.Controls.Add(btnRestoreDefaults);

        // ==================== TAB: DESCARGAS ====================
        var tabDl = CreateTabPanel(Strings.Translate("settings.tab.downloads"));
        y = 15;

        tabDl.Controls.Add(new Label { Text = Strings.Translate("settings.max_concurrent"), Location = new Point(groupLeft, y), AutoSize = true });
        // The accepted range is 1 to 10 parallel downloads.
        var numConcurrent = new NumericUpDown { Value = _settings.MaxConcurrentDownloads, Minimum = 1, Maximum = 10, Location = new Point(valX, y - 2), Size = new Size(60, 25) };
        tabDl.Controls.Add(numConcurrent);
        y += 35;

        // Section: YouTube
        var sectionYoutube = new Label
        {
            Text = Strings.Translate("settings.section_youtube"),
            Location = new Point(groupLeft, y),
            AutoSize = true,
            Font = new Font("Segoe UI", 9f, FontStyle.Bold),
            ForeColor = Color.FromArgb(0, 100, 200)
        };
        tabDl.Controls.Add(sectionYoutube);
        y += 28;

        var chkSubs = new CheckBox
        {
            Text = Strings.Translate("settings.subs_default"),
            Checked = _settings.DownloadSubtitlesDefault,
            Location = new Point(groupLeft, y),
            AutoSize = true
        };
        tabDl.Controls.Add(chkSubs);
        y += 26;

        var chkTranscribe = new CheckBox
        {
            Text = Strings.Translate("settings.transcribe_default"),
            Checked = _settings.TranscribeAudioDefault,
            Location = new Point(groupLeft, y),
            AutoSize = true
        };
        tabDl.Controls.Add(chkTranscribe);
        y += 32;

        tabDl.Controls.Add(new Label { Text = Strings.Translate("settings.sub_lang"), Location = new Point(groupLeft, y), AutoSize = true });
        var comboSubLang = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(valX, y - 2), Size = new Size(80, 25) };
        comboSubLang.Items.AddRange(new object[] { "es", "en", "fr", "de", "pt", "it", "ja", "ko", "zh", "ru", "ar", "auto" });
        // If the saved code is not one of these items, SelectedItem leaves the combo with no
        // selection (index -1).
        comboSubLang.SelectedItem = _settings.SubtitleLanguageDefault;
        tabDl.Controls.Add(comboSubLang);
        y += 32;

        tabDl.Controls.Add(new Label { Text = Strings.Translate("settings.browser_cookies"), Location = new Point(groupLeft, y), AutoSize = true });
        var comboBrowser = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(valX, y - 2), Size = new Size(120, 25) };
        comboBrowser.Items.AddRange(new object[] { Strings.Translate("common.none"), "chrome", "firefox", "edge", "brave", "opera", "vivaldi", "chromium" });
        // A null browser is shown as the translated "none" entry, which is always item 0.
        comboBrowser.SelectedItem = _settings.CookiesFromBrowser ?? Strings.Translate("common.none");
        tabDl.Controls.Add(comboBrowser);
        tabDl.Controls.Add(new Label
        {
            Text = Strings.Translate("settings.cookies_hint"),
            Location = new Point(valX, y + 24),
            AutoSize = true,
            ForeColor = Color.Gray,
            Font = new Font("Segoe UI", 7.5f)
        });
        y += 56;

        tabDl.Controls.Add(new Label
        {
            Text = Strings.Translate("settings.cookies_warning"),
            Location = new Point(groupLeft, y),
            AutoSize = true,
            ForeColor = Color.FromArgb(180, 100, 0),
            Font = new Font("Segoe UI", 7.5f)
        });

        // ==================== Consistent style for tabs 2-6 ====================
        var uiFont = new Font("Segoe UI", 9f);
        var hintFont = new Font("Segoe UI", 7.5f);
        var statusFont = new Font("Segoe UI", 8.5f);
        var settingsTip = new ToolTip { AutoPopDelay = 12000, InitialDelay = 400, ReshowDelay = 200 };
        // valX for tabs 2-6: label at x=14, control at x=190, wide control width=320
        const int uiLabelX = 14, uiValX = 190, uiFormW = 320;
        int groupWidth = 545;
        _dlg.groupLeft = groupLeft; _dlg.groupWidth = groupWidth; _dlg.uiFont = uiFont; _dlg.hintFont = hintFont;
        _dlg.statusFont = statusFont; _dlg.settingsTip = settingsTip; _dlg.txtDir = txtDir; _dlg.numConcurrent = numConcurrent;
        _dlg.chkSubs = chkSubs; _dlg.chkTranscribe = chkTranscribe; _dlg.comboSubLang = comboSubLang; _dlg.comboBrowser = comboBrowser;

        // ==================== TAB: TRANSCRIPTION ====================
        var tabTr = CreateTabPanel(Strings.Translate("settings.tab.transcription"));
        y = 12;

        // === Group: Transcription Engine ===
        var grpBackend = CreateGroupBox(tabTr, Strings.Translate("settings.group.transcribe_engine"), y, 62);
        grpBackend.Controls.Add(CreateLabel(Strings.Translate("settings.transcribe_backend"), uiLabelX, 28));
        _comboBackend = CreateComboBox(uiValX, 25, uiFormW);
        _comboBackend.Items.AddRange(new object[]
        {
            Strings.Translate("settings.transcribe_backend.local"),
            Strings.Translate("settings.transcribe_backend.openrouter")
        });
        // Only the exact string "openrouter" selects item 1. Every other value, including null,
        // falls back to the local engine.
        _comboBackend.SelectedIndex = _settings.TranscribeBackend == "openrouter" ? 1 : 0;
        grpBackend.Controls.Add(_comboBackend);
        y += 74;

        // === Group: Whisper local (Model + Language) ===
        var grpLocal = CreateGroupBox(tabTr, Strings.Translate("settings.group.whisper_local"), y, 168);
        grpLocal.Controls.Add(CreateLabel(Strings.Translate("settings.whisper_model"), uiLabelX, 28));
        _comboWhModel = CreateComboBox(uiValX, 25, uiFormW);
        _comboWhModel.Items.AddRange(new object[]
        {
            Strings.Translate("whisper.model.q5"), Strings.Translate("whisper.model.q8"), Strings.Translate("whisper.model.f16")
        });
        // The item order is q5, q8_0, f16. Unknown variants map to q5 at index 0.
        _comboWhModel.SelectedIndex = _settings.WhisperModelVariant switch
        {
            "q8_0" => 1,
            "f16" => 2,
            _ => 0
        };
        UpdateWhisperTooltip(); // tooltips on model items
        _comboWhModel.SelectedIndexChanged += (_, _) => UpdateWhisperTooltip();
        grpLocal.Controls.Add(_comboWhModel);
        grpLocal.Controls.Add(CreateLabel(Strings.Translate("settings.whisper_language"), uiLabelX, 62));
        _comboWhLang = CreateComboBox(uiValX, 59, 120);
        _comboWhLang.Items.AddRange(new object[] { "auto", "es", "en", "fr", "de", "pt", "it", "ja", "ko", "zh", "ru", "ar" });
        _comboWhLang.SelectedItem = _settings.WhisperLanguage;
        // A saved language that is not in the list would leave no selection, so "auto" is forced
        // in that case.
        if (_comboWhLang.SelectedIndex < 0) _comboWhLang.SelectedItem = "auto";
        grpLocal.Controls.Add(_comboWhLang);
        _lblWhStatus = CreateStatusLabel("...", uiLabelX, 94);
        grpLocal.Controls.Add(_lblWhStatus);
        _btnWhDownload = new Button
        {
            Text = Strings.Translate("settings.whisper_download"),
            Location = new Point(uiLabelX, 120),
            Size = new Size(250, 28),
            Font = uiFont,
            ForeColor = SystemColors.ControlText
        };
        _btnWhRemove = new Button
        {
            Text = Strings.Translate("settings.whisper_remove"),
            Location = new Point(uiLabelX + 260, 120),
            Size = new Size(250, 28),
            Font = uiFont,
            ForeColor = SystemColors.ControlText
        };
        grpLocal.Controls.Add(_btnWhDownload);
        grpLocal.Controls.Add(_btnWhRemove);
        y += 180;
        // Gives _refreshHardwareTab a no-op value until the hardware tab controls exist. It is
        // replaced further down.
        _refreshHardwareTab = () => { };
        RefreshWhisperStatus();
        // Subscribed after the first RefreshWhisperStatus call, so the initial status is drawn
        // exactly once.
        _comboWhModel.SelectedIndexChanged += (_, _) => RefreshWhisperStatus();

        // === Group: OpenRouter ===
        var grpOr = CreateGroupBox(tabTr, Strings.Translate("settings.group.openrouter"), y, 106);
        grpOr.Controls.Add(CreateLabel(Strings.Translate("settings.api_key"), uiLabelX, 28));
        _txtKey = new TextBox { Text = _settings.OpenRouterApiKey ?? "", Location = new Point(uiValX, 25), Size = new Size(uiFormW, 25), UseSystemPasswordChar = true, Font = uiFont };
        grpOr.Controls.Add(_txtKey);
        grpOr.Controls.Add(CreateLabel(Strings.Translate("settings.model"), uiLabelX, 62));
        _txtModel = new TextBox { Text = _settings.OpenRouterModel, Location = new Point(uiValX, 59), Size = new Size(uiFormW, 25), Font = uiFont };
        grpOr.Controls.Add(_txtModel);
        grpOr.Controls.Add(CreateHintLabel("openai/whisper-large-v3, openai/whisper-1", uiValX, 85));

        // ==================== TAB: TRANSLATION ====================
        var tabTrans = CreateTabPanel(Strings.Translate("settings.tab.translation"));
        y = 12;

        // === Group: NLLB General (checkbox + target language + model status) ===
        var grpGen = CreateGroupBox(tabTrans, Strings.Translate("settings.group.nllb_general"), y, 150);
        _chkTranslate = new CheckBox
        {
            Text = Strings.Translate("settings.nllb.translate_auto"),
            Checked = _settings.TranslationEnabled,
            Location = new Point(uiLabelX, 26),
            AutoSize = true,
            Font = uiFont,
            ForeColor = SystemColors.ControlText
        };
        grpGen.Controls.Add(_chkTranslate);
        grpGen.Controls.Add(CreateLabel(Strings.Translate("settings.nllb.target_lang_label"), uiLabelX, 58));
        _comboTrLang = CreateComboBox(uiValX, 55, 120);
        _comboTrLang.Items.AddRange(new object[] { Strings.Translate("common.same"), "es", "en", "fr", "de", "pt", "it", "ja", "ko", "zh", "ru", "ar", "gl", "ca" });
        // An empty or null target language means "keep the same language", which is the translated
        // item 0.
        _comboTrLang.SelectedItem = string.IsNullOrEmpty(_settings.TranslationTargetLanguage) ? Strings.Translate("common.same") : _settings.TranslationTargetLanguage;
        // A stored code that is not in the list falls back to item 0.
        if (_comboTrLang.SelectedIndex < 0) _comboTrLang.SelectedIndex = 0;
        grpGen.Controls.Add(_comboTrLang);
        _lblTrStatus = CreateStatusLabel("...", uiLabelX, 88);
        grpGen.Controls.Add(_lblTrStatus);
        _btnTrDownload = new Button
        {
            Text = Strings.Translate("settings.nllb.download_btn"),
            Location = new Point(uiLabelX, 112),
            Size = new Size(320, 28),
            Font = uiFont,
            ForeColor = SystemColors.ControlText
        };
        grpGen.Controls.Add(_btnTrDownload);
        RefreshTranslatorStatus();
        // Subscribed after RefreshTranslatorStatus so the label already shows the current model
        // state.
        _btnTrDownload.Click += async (_, _) => await DownloadNllbModelAsync();
        y += 162;

        // === Group: NLLB Engine (backend + mode + params) ===
        var grpEngine = CreateGroupBox(tabTrans, Strings.Translate("settings.group.nllb_engine"), y, 186);
        grpEngine.Controls.Add(CreateLabel(Strings.Translate("settings.translation_backend"), uiLabelX, 28));
        _comboTrBackend = CreateComboBox(uiValX, 25, 260);

        // Options for the translation backend combobox.
        _backendOptions = new[]
        {
            ("auto", "settings.translation_backend.auto_onnx"),
            ("cpu", "settings.translation_backend.cpu"),
            ("openrouter", "settings.translation_backend.openrouter_tr")
        };
        foreach (var (id, labelKey) in _backendOptions)
        {
            _comboTrBackend.Items.Add(new BackendItem(id, Strings.Translate(labelKey)));
        }
        // The id lookup ignores case, so "CPU" and "cpu" select the same item. An unknown id gives
        // -1 and falls back to index 0 (auto).
        var bidx = Array.FindIndex(_backendOptions, o =>
            string.Equals(o.Id, _settings.TranslationBackend, StringComparison.OrdinalIgnoreCase));
        _comboTrBackend.SelectedIndex = bidx >= 0 ? bidx : 0;
        grpEngine.Controls.Add(_comboTrBackend);
        grpEngine.Controls.Add(CreateHintLabel(Strings.Translate("settings.translation_backend.hint"), uiValX, 51));
        grpEngine.Controls.Add(CreateLabel(Strings.Translate("settings.generation_mode"), uiLabelX, 76));
        _comboGenMode = CreateComboBox(uiValX, 73, 200);
        _comboGenMode.Items.Add(new BackendItem("greedy", Strings.Translate("settings.generation_mode.greedy")));
        _comboGenMode.Items.Add(new BackendItem("beam", Strings.Translate("settings.generation_mode.beam")));
        // Only "beam", in any case, selects beam search. Everything else selects greedy.
        _comboGenMode.SelectedIndex = string.Equals(_settings.TranslationGenerationMode, "beam", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
        grpEngine.Controls.Add(_comboGenMode);
        _lblBeamWidth = CreateLabel(Strings.Translate("settings.beam_width"), uiLabelX, 110);
        _numBeamWidth = new NumericUpDown
        {
            Location = new Point(uiValX, 107),
            Size = new Size(70, 25),
            Minimum = 2,
            Maximum = 10,
            Value = Math.Clamp(_settings.TranslationBeamWidth, 2, 10),
            Font = uiFont
        };
        grpEngine.Controls.Add(_lblBeamWidth);
        grpEngine.Controls.Add(_numBeamWidth);
        // Placed on the same row (y=110) as the beam width controls.
        _lblBatchSize = CreateLabel(Strings.Translate("settings.batch_size"), uiLabelX, 110);
        _numBatchSize = new NumericUpDown
        {
            Location = new Point(uiValX, 107),
            Size = new Size(70, 25),
            Minimum = 1,
            Maximum = 32,
            Value = Math.Clamp(_settings.TranslationBatchSize, 1, 32),
            Font = uiFont
        };
        _lblBatchHint = CreateHintLabel(Strings.Translate("settings.batch_size.hint"), uiValX + 80, 112);
        grpEngine.Controls.Add(_lblBatchSize);
        grpEngine.Controls.Add(_numBatchSize);
        grpEngine.Controls.Add(_lblBatchHint);
        _lblOrModel = CreateLabel(Strings.Translate("settings.openrouter_model_tr"), uiLabelX, 144);
        _txtOrModel = new TextBox { Text = _settings.TranslationOpenRouterModel, Location = new Point(uiValX, 141), Size = new Size(260, 25), Font = uiFont };
        grpEngine.Controls.Add(_lblOrModel);
        grpEngine.Controls.Add(_txtOrModel);

        _comboGenMode.SelectedIndexChanged += (_, _) => UpdateGenModeVisibility();
        // Runs once after wiring so the initial mode already sets which controls appear.
        UpdateGenModeVisibility();
        _comboTrBackend.SelectedIndexChanged += (_, _) => UpdateTranslationBackendVisibility();
        // Runs once for the initial backend, as with the generation mode above.
        UpdateTranslationBackendVisibility();

        // ==================== TAB: HARDWARE ====================
        var tabHw = CreateTabPanel(Strings.Translate("settings.tab.hardware"));
        y = 12;

        // === Group: GPUs detected ===
        var grpGpus = CreateGroupBox(tabHw, Strings.Translate("settings.group.gpus_detected"), y, 152);
        _lstGpus = new ListBox
        {
            Location = new Point(uiLabelX, 24),
            Size = new Size(groupWidth - 2 * uiLabelX, 82),
            Font = new Font("Consolas", 8.5f),
            ForeColor = SystemColors.ControlText,
            SelectionMode = SelectionMode.None,
            IntegralHeight = false
        };
        grpGpus.Controls.Add(_lstGpus);
        _lblCuda = CreateStatusLabel("...", uiLabelX, 110);
        grpGpus.Controls.Add(_lblCuda);
        _btnRedetect = new Button
        {
            Text = Strings.Translate("settings.hw.redetect"),
            Location = new Point(uiLabelX + 330, 112),
            Size = new Size(190, 28),
            Font = uiFont,
            ForeColor = SystemColors.ControlText
        };
        grpGpus.Controls.Add(_btnRedetect);
        y += 164;

        // === Group: DirectML (NLLB) ===
        var grpNllbGpu = CreateGroupBox(tabHw, Strings.Translate("settings.group.hw_translation"), y, 84);
        grpNllbGpu.Controls.Add(CreateLabel(Strings.Translate("settings.hw.gpu_for_translation"), uiLabelX, 28));
        _comboGpuNllb = CreateComboBox(uiValX, 25, groupWidth - uiValX - 24);
        grpNllbGpu.Controls.Add(_comboGpuNllb);
        grpNllbGpu.Controls.Add(CreateHintLabel(Strings.Translate("settings.hw.dml_hint"), uiLabelX, 56));
        y += 96;

        // === Group: Whisper CPU/GPU selection ===
        var grpWhGpu = CreateGroupBox(tabHw, Strings.Translate("settings.group.hw_whisper"), y, 116);
        grpWhGpu.Controls.Add(CreateLabel(Strings.Translate("settings.hw.whisper_engine"), uiLabelX, 28));
        _comboWhEngine = CreateComboBox(uiValX, 25, uiFormW);
        _comboWhEngine.Items.Add(new BackendItem("", Strings.Translate("settings.hw.whisper_engine.auto")));
        _comboWhEngine.Items.Add(new BackendItem("cuda", Strings.Translate("settings.hw.whisper_engine.cuda")));
        _comboWhEngine.Items.Add(new BackendItem("cpu", Strings.Translate("settings.hw.whisper_engine.cpu")));
        _comboWhEngine.SelectedIndex = _settings.WhisperBackendOverride switch
        {
            "cuda" => 1,
            "cpu" => 2,
            _ => 0
        };
        grpWhGpu.Controls.Add(_comboWhEngine);
        grpWhGpu.Controls.Add(CreateLabel(Strings.Translate("settings.hw.whisper_device"), uiLabelX, 62));
        _comboWhGpu = CreateComboBox(uiValX, 59, uiFormW);
        grpWhGpu.Controls.Add(_comboWhGpu);
        _lblWhBuild = CreateStatusLabel("...", uiLabelX, 90);
        grpWhGpu.Controls.Add(_lblWhBuild);
        // From now on, re-detection runs the full refresh. The first call passes false, and the
        // Redetect button later passes true.
        _refreshHardwareTab = () => RefreshHardwareTab(true);
        RefreshHardwareTab(false);

        // === Button handlers ===
        _btnRedetect.Click += (_, _) =>
        {
            _refreshHardwareTab();
            _toast?.ShowInfo(Strings.Translate("settings.toast.hw_redetected"));
        };
        // The status is refreshed after the await, so it reflects the model state once the
        // download has finished or failed.
        _btnWhDownload.Click += async (_, _) => { await DownloadWhisperModelAsync(); RefreshWhisperStatus(); };
        _btnWhRemove.Click += (_, _) => { RemoveWhisperModel(); RefreshWhisperStatus(); };

        // ==================== TAB: YT-DLP ====================
        var tabYtDlp = CreateTabPanel(Strings.Translate("settings.tab.ytdlp"));
        y = 12;

        // == Group: yt-dlp ==
        var grpYt = CreateGroupBox(tabYtDlp, Strings.Translate("settings.group.ytdlp_binary"), y, 140);
        _lblYtdlpVersion = new Label
        {
            Text = "yt-dlp: …",
            Location = new Point(uiLabelX, 28),
            AutoSize = true,
            Font = uiFont,
            ForeColor = SystemColors.ControlText
        };
        grpYt.Controls.Add(_lblYtdlpVersion);
        _btnUpdateYtdlp = new Button
        {
            Text = Strings.Translate("ytdlp.btn.update"),
            Location = new Point(uiLabelX + 250, 24),
            Size = new Size(220, 27),
            Font = uiFont,
            ForeColor = SystemColors.ControlText
        };
        grpYt.Controls.Add(_btnUpdateYtdlp);
        _btnRedownloadYtdlp = new Button
        {
            Text = Strings.Translate("ytdlp.btn.redownload"),
            Location = new Point(uiLabelX + 250, 56),
            Size = new Size(220, 27),
            Font = uiFont,
            ForeColor = SystemColors.ControlText
        };
        grpYt.Controls.Add(_btnRedownloadYtdlp);
        grpYt.Controls.Add(CreateHintLabel(Strings.Translate("ytdlp.hint"), uiLabelX, 90));
        y += 152;

        // == Group: JS runtime ==
        var grpJs = CreateGroupBox(tabYtDlp, Strings.Translate("settings.group.js_runtime"), y, 142);
        _lblJsStatus = new Label
        {
            Text = "…",
            Location = new Point(uiLabelX, 28),
            AutoSize = true,
            Font = uiFont,
            ForeColor = SystemColors.ControlText
        };
        grpJs.Controls.Add(_lblJsStatus);
        _btnInstallJs = new Button
        {
            Text = Strings.Translate("ytdlp.jsruntime.install"),
            Location = new Point(uiLabelX, 52),
            Size = new Size(280, 28),
            Font = uiFont,
            ForeColor = SystemColors.ControlText
        };
        grpJs.Controls.Add(_btnInstallJs);
        grpJs.Controls.Add(CreateHintLabel(Strings.Translate("ytdlp.jsruntime.hint"), uiLabelX, 86));
        RefreshJsRuntimeStatus();
        _btnInstallJs.Click += async (_, _) =>
        {
            await InstallDenoAsync();
            // Runs after the install completes so the label shows the new runtime state.
            RefreshJsRuntimeStatus();
        };

        // Local yt-dlp.exe path (tools folder next to the executable).
        _ytdlpExePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tools", "yt-dlp.exe");
        // Run off the UI thread so that querying the yt-dlp version does not delay opening the
        // window.
        _ = Task.Run(() => RefreshYtDlpVersion());

        _btnUpdateYtdlp.Click += async (_, _) => await RunYtDlpUpdateAsync(force: false);
        _btnRedownloadYtdlp.Click += async (_, _) => await RunYtDlpUpdateAsync(force: true);

        // ==================== TAB: MCP ====================
        var tabMcp = CreateTabPanel(Strings.Translate("settings.tab.mcp"));
        y = 15;

        // MCP script: resolve path at runtime
        _mcpScriptPath = FindMcpServerScript();
        bool scriptFound = !string.IsNullOrEmpty(_mcpScriptPath);
        // The script path is quoted so that folders with spaces stay a single argument. When no
        // script is found, the text is a message rather than a command, and the copy and open
        // buttons are disabled.
        _mcpInstallCmd = scriptFound
            ? $"claude mcp add midevio -- python \"{_mcpScriptPath}\""
            : "(no encontrado — instala Python y/o copia mcp_server/server.py junto a la app)";

        // Info text
        var txtMcpInfo = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            Location = new Point(groupLeft, y),
            Size = new Size(530, 130),
            Font = new Font("Segoe UI", 8.5f),
            BackColor = Color.FromArgb(248, 248, 248),
            Text = Strings.Translate("mcp.info")
        };
        tabMcp.Controls.Add(txtMcpInfo);
        y += 138;

        // Install command with copy button
        tabMcp.Controls.Add(new Label { Text = Strings.Translate("settings.mcp_cmd"), Location = new Point(groupLeft, y), AutoSize = true });
        y += 20;
        var txtMcpCmd = new TextBox { Text = _mcpInstallCmd, ReadOnly = true, Location = new Point(groupLeft, y), Size = new Size(420, 25), Font = new Font("Consolas", 8.5f), BackColor = Color.FromArgb(248, 248, 248) };
        var btnCopyCmd = new Button { Text = Strings.Translate("settings.mcp_copy"), Location = new Point(groupLeft + 425, y - 1), Size = new Size(105, 27), Enabled = scriptFound };
        btnCopyCmd.Click += (_, _) =>
        {
            try
            {
                // Clipboard.SetText can throw when another process holds the clipboard. Such a
                // failure leaves the status text unchanged.
                Clipboard.SetText(_mcpInstallCmd);
                _status.Text = Strings.Translate("status.mcp_cmd_copied");
            }
            catch { /* ignore clipboard errors */ }
        };
        tabMcp.Controls.Add(txtMcpCmd);
        tabMcp.Controls.Add(btnCopyCmd);
        y += 32;

        // Open MCP folder button
        var btnOpenMcp = new Button { Text = Strings.Translate("settings.mcp_open_folder"), Location = new Point(groupLeft, y), Size = new Size(220, 27), Enabled = scriptFound };
        // The dialog's own handler opens the folder and logs a failure instead of throwing.
        btnOpenMcp.Click += _dlg.OnOpenMcpFolderClick;
        tabMcp.Controls.Add(btnOpenMcp);

        // Wire delayed button handlers
        btnRestoreDefaults.Click += async (_, _) =>
        {
            if (MessageBox.Show(form, Strings.Translate("settings.restore_defaults.confirm"),
                    Strings.Translate("settings.restore_defaults.confirm_title"),
                    MessageBoxButtons.OKCancel, MessageBoxIcon.Question) == DialogResult.OK)
            {
                // The order of these steps matters. The layout is reset first, then saved, and
                // reapplied only after that, so the stored file holds the reset layout.
                _layout.ResetToDefaultPreservingSession();
                _layout.Save();
                await _settings.SaveAsync();

                RestoreLayout();
                _toast?.ShowInfo(Strings.Translate("settings.toast.restore_ok"));
            }
        };

        // ==================== Bottom buttons (always visible) ====================
        btnSave = new Button
        {
            Text = Strings.Translate("btn.save"),
            Size = new Size(120, 35),
            BackColor = Color.FromArgb(0, 122, 204),
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI", 10f),
            Anchor = AnchorStyles.Right
        };
        btnSave.FlatAppearance.BorderSize = 0;

        btnCancel = new Button
        {
            Text = Strings.Translate("btn.cancel"),
            Size = new Size(100, 35),
            FlatStyle = FlatStyle.Flat,
            Anchor = AnchorStyles.Right
        };

        // Keeps the buttons right-aligned whenever the panel width changes. The direct call below
        // positions them before the first resize.
        bottomPanel.Resize += (_, _) => LayoutBottomButtons(bottomPanel);
        bottomPanel.Controls.Add(btnSave);
        bottomPanel.Controls.Add(btnCancel);
        // Initial layout
        LayoutBottomButtons(bottomPanel);

        savedViaButton = false;
        // The form's values are applied and saved before the window closes. The language is
        // compared after the save, and the UI texts are refreshed only after the form is gone.
        btnSave.Click += async (_, _) =>
        {
            try
            {
                await SaveSettingsFromFormAsync();
                savedViaButton = true;
                // A second save is started without awaiting it, so its result is not observed
                // here.
                _ = _settings.SaveAsync();

                var oldAppLang = _settings.Language;
                // This mirrors the mapping at load time: index 1 is "es", index 2 is "en", and
                // anything else is "" (auto).
                var formLang = _comboLang.SelectedIndex switch { 1 => "es", 2 => "en", _ => "" };
                var langChanged = !string.Equals(oldAppLang, formLang, StringComparison.OrdinalIgnoreCase);

                // The window is closed before the main window's texts are reloaded.
                form.Close();

                if (langChanged)
                {
                    try
                    {
                        // Settings are re-read from App.Current so that Strings.Current uses
                        // the stored language.
                        _settings = App.Current!.Settings;
                        Strings.SetFromString(_settings.Language);
                        UpdateUiTexts();
                        _status.Text = Strings.Translate("settings.lang.restart");
                        _toast?.Show(Strings.Translate("msg.config_saved") + "  (" + Strings.Translate("settings.lang.restart") + ")", UI.ToastNotifier.Severity.Info, 3000);
                    }
                    catch { /* ignore reload errors */ }
                }
                else
                {
                    _toast?.ShowInfo(Strings.Translate("msg.config_saved"));
                }
            }
            catch
            {
                // Any exception from applying or saving the settings ends up here. The window
                // stays open and the error is shown in red in the status bar.
                _status.Text = Strings.Translate("settings.saving.error");
                _status.ForeColor = Color.FromArgb(180, 0, 0);
                _status.Visible = true;
            }
        };

        // The Cancel button closes without applying anything from the form.
        btnCancel.Click += (_, _) => { cancelled = true; form.Close(); };

        // If the user closes with X (not Save/Cancel), treat it as Cancel.
        form.FormClosing += (_, e) =>
        {
            // Form.Close() called from code also reports UserClosing. This branch therefore runs
            // for Save and Cancel as well as for the X button.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                cancelled = true;
            }
        };

        // Track instance (session lifetime, not persisted)
        _settingsForm = form;
        // Clearing the reference makes the next ShowSettings build a new window instead of reusing
        // a disposed one.
        form.FormClosed += (_, _) => _settingsForm = null;
        // Shown non-modal with this window as owner, so the main window stays usable and the
        // settings window stays above it.
        form.Show(this);
    }
}
