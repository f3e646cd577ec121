namespace MideVio;

/// <summary>Formulario principal: navegador WebView2 con lista de media detectada y cola de descargas.</summary>
public partial class MainForm : Form
{
    private void InitializeComponent()
    {
        Text = "MideVio";
        Size = new Size(_layout.WindowWidth, _layout.WindowHeight);
        MinimumSize = new Size(1000, 650);

        try
        {
            using var iconStream = typeof(MainForm).Assembly.GetManifestResourceStream("MideVio.icono.ico");
            if (iconStream != null) Icon = new Icon(iconStream);
        }
        catch { }

        StartPosition = FormStartPosition.Manual;
        Location = new Point(_layout.WindowX, _layout.WindowY);
        if (_layout.WindowMaximized)
            WindowState = FormWindowState.Maximized;

        KeyPreview = true;
        KeyDown += (s, e) =>
        {
            if (e.KeyCode == Keys.F5 || (e.Control && e.KeyCode == Keys.R))
            {
                RefreshPage();
                e.Handled = true;
                e.SuppressKeyPress = true;
            }
        };

        var toolbarPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 42,
            Padding = new Padding(4, 4, 4, 0),
            BackColor = Color.FromArgb(45, 45, 48),
            FlowDirection = FlowDirection.LeftToRight,
            WrapContents = false,
            AutoSize = false
        };

        _backButton = MakeToolButton(MideVio.Services.Strings.Translate("btn.back"), (_, _) => GoBack());
        _forwardButton = MakeToolButton(MideVio.Services.Strings.Translate("btn.forward"), (_, _) => GoForward());
        _refreshButton = MakeToolButton(MideVio.Services.Strings.Translate("btn.refresh"), (_, _) => RefreshPage());
        _refreshButton.BackColor = Color.FromArgb(40, 90, 130);
        _urlBar = new TextBox { Width = 500, Height = 26, Font = new Font("Segoe UI", 10f), Text = "https://www.youtube.com", Margin = new Padding(4, 4, 0, 0) };
        _urlBar.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) NavigateToUrl(); };
        _goButton = MakeToolButton(MideVio.Services.Strings.Translate("btn.go"), (_, _) => NavigateToUrl());

        _stopJsButton = MakeToolButton(MideVio.Services.Strings.Translate("btn.stop_js"), (_, _) => StopJavaScriptInCurrentTab());
        _stopJsButton.BackColor = Color.FromArgb(170, 90, 30);
        _resumeJsButton = MakeToolButton(MideVio.Services.Strings.Translate("btn.resume_js"), (_, _) => ResumeJavaScriptInCurrentTab());
        _resumeJsButton.BackColor = Color.FromArgb(40, 120, 60);
        _clearDataButton = MakeToolButton(MideVio.Services.Strings.Translate("btn.clear_browser_data"), (_, _) => ShowClearBrowserDataDialog());
        _openLogButton = MakeToolButton(MideVio.Services.Strings.Translate("btn.open_log"), (_, _) => OpenDebugLog());
        _addTabButton = MakeToolButton(MideVio.Services.Strings.Translate("btn.add_tab"), (_, _) => AddBrowserTab("about:blank"));
        _settingsButton = MakeToolButton(MideVio.Services.Strings.Translate("btn.settings"), (_, _) => ShowSettings());

        toolbarPanel.Controls.AddRange(new Control[]
        {
            _backButton, _forwardButton, _refreshButton, _urlBar, _goButton, _stopJsButton, _resumeJsButton, _clearDataButton, _openLogButton, _addTabButton, _settingsButton
        });

        // Tooltips explicativos en cada botón de la barra de navegación
        var navTooltip = new ToolTip { AutoPopDelay = 8000, InitialDelay = 400, ReshowDelay = 200 };
        navTooltip.SetToolTip(_backButton, MideVio.Services.Strings.Translate("tooltip.nav.back"));
        navTooltip.SetToolTip(_forwardButton, MideVio.Services.Strings.Translate("tooltip.nav.forward"));
        navTooltip.SetToolTip(_refreshButton, MideVio.Services.Strings.Translate("tooltip.nav.refresh"));
        navTooltip.SetToolTip(_stopJsButton, MideVio.Services.Strings.Translate("tooltip.nav.stop_js"));
        navTooltip.SetToolTip(_resumeJsButton, MideVio.Services.Strings.Translate("tooltip.nav.resume_js"));
        navTooltip.SetToolTip(_clearDataButton, MideVio.Services.Strings.Translate("tooltip.nav.clear_data"));
        navTooltip.SetToolTip(_openLogButton, MideVio.Services.Strings.Translate("tooltip.nav.open_log"));
        navTooltip.SetToolTip(_addTabButton, MideVio.Services.Strings.Translate("tooltip.nav.add_tab"));
        navTooltip.SetToolTip(_settingsButton, MideVio.Services.Strings.Translate("tooltip.nav.settings"));

        _statusStrip = new StatusStrip();
        _statusLabel = new ToolStripStatusLabel(MideVio.Services.Strings.Translate("status.ready")) { Spring = true, TextAlign = ContentAlignment.MiddleLeft };
        _statusCounterLabel = new ToolStripStatusLabel("") { AutoSize = false, Width = 220, TextAlign = ContentAlignment.MiddleRight };
        _statusStrip.Items.Add(_statusLabel);
        _statusStrip.Items.Add(_statusCounterLabel);

        // Temporizador para limpiar automáticamente los mensajes temporales de la barra de estado:
        // vuelven a "Listo" una vez que dejan de actualizarse durante un rato.
        _statusMessageClearTimer = new System.Windows.Forms.Timer { Interval = 5000 };
        _statusMessageClearTimer.Tick += (_, _) =>
        {
            _statusLabel.Text = MideVio.Services.Strings.Translate("status.ready");
            _statusMessageClearTimer!.Stop();
        };

        int mainSplitterDistance = (int)(ClientSize.Width * _layout.MainSplitterPercent / 100.0);
        if (mainSplitterDistance < 300) mainSplitterDistance = 380;
        _mainSplit = new SplitContainer
        {
            Dock = DockStyle.Fill,
            Orientation = Orientation.Vertical,
            SplitterDistance = mainSplitterDistance,
            FixedPanel = FixedPanel.Panel1,
            BorderStyle = BorderStyle.None,
            SplitterWidth = 6
        };

        _sidebarPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(4) };
        _mediaCountLabel = new Label { Text = MideVio.Services.Strings.TranslateFormat("sidebar.media_count", 0), Dock = DockStyle.Fill, AutoSize = false, Height = 22, Font = new Font("Segoe UI", 9f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft };

        var qualityPanel = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlowDirection = FlowDirection.LeftToRight, WrapContents = true, Margin = Padding.Empty };
        qualityPanel.Controls.Add(new Label { Text = MideVio.Services.Strings.Translate("sidebar.quality"), AutoSize = true, TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(0, 5, 4, 0) });
        var qualityCombo = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 110, Height = 25 };
        qualityCombo.Items.AddRange(new object[] { MideVio.Services.Strings.Translate("q.best"), "1080p", "720p", "480p", "360p", MideVio.Services.Strings.Translate("q.audio") });
        _selectedQuality = _layout.SelectedQuality;
        qualityCombo.SelectedIndex = _selectedQuality switch { "best" => 0, "1080p" => 1, "720p" => 2, "480p" => 3, "360p" => 4, "audio" => 5, _ => 0 };
        qualityCombo.SelectedIndexChanged += (_, _) =>
        {
            _selectedQuality = qualityCombo.SelectedIndex switch { 0 => "best", 1 => "1080p", 2 => "720p", 3 => "480p", 4 => "360p", 5 => "audio", _ => "best" };
            _layout.SelectedQuality = _selectedQuality;
            foreach (var detector in _detectors.OfType<MideVio.Services.MediaDetector>())
            {
                detector.CurrentQuality = _selectedQuality;
                detector.RefreshSizesForQuality();
            }
        };
        qualityPanel.Controls.Add(qualityCombo);

        _audioOnlyCheck = new CheckBox { Text = MideVio.Services.Strings.Translate("sidebar.audio_only"), AutoSize = true, Margin = new Padding(8, 6, 0, 0), Checked = _layout.AudioOnly };
        var audioTip = new ToolTip();
        audioTip.SetToolTip(_audioOnlyCheck, MideVio.Services.Strings.Translate("sidebar.audio_only_tooltip"));
        _audioOnlyCheck.CheckedChanged += (_, _) =>
        {
            _layout.AudioOnly = _audioOnlyCheck.Checked;
            ScheduleLayoutSave();
        };
        qualityPanel.Controls.Add(_audioOnlyCheck);

        _autoTranscribeCheck = new CheckBox { Text = MideVio.Services.Strings.Translate("sidebar.auto_transcribe"), AutoSize = true, Margin = new Padding(8, 6, 0, 0), Checked = _layout.AutoTranscribe };
        audioTip.SetToolTip(_autoTranscribeCheck, MideVio.Services.Strings.Translate("sidebar.auto_transcribe_tooltip"));
        _autoTranscribeCheck.CheckedChanged += OnAutoTranscribeChanged;
        qualityPanel.Controls.Add(_autoTranscribeCheck);

        // Fila única de botones de acción (debajo de Calidad y las casillas).
        var actionPanel = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlowDirection = FlowDirection.LeftToRight, WrapContents = true, Margin = Padding.Empty };
        _refreshMediaButton = CreateStyledButton(MideVio.Services.Strings.Translate("btn.refresh_media"), async (_, _) => await DetectMediaAsync());
        _downloadSelectedButton = CreateStyledButton(MideVio.Services.Strings.Translate("btn.download_or_queue"), OnDownloadSelected, Color.FromArgb(0, 122, 204), Color.White);
        _stopAllButton = CreateStyledButton(MideVio.Services.Strings.Translate("btn.stop_all"), OnStopAllDownloads, Color.FromArgb(170, 50, 50), Color.White);
        var transcribeLocalButton = CreateStyledButton(MideVio.Services.Strings.Translate("btn.transcribe_local"), (_, _) => TranscribeFiles());
        actionPanel.Controls.AddRange(new Control[] { _refreshMediaButton, _downloadSelectedButton, _stopAllButton, transcribeLocalButton });

        var sidebarTopPart = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            ColumnCount = 1,
            RowCount = 3,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(0, 0, 0, 4),
            Margin = Padding.Empty
        };
        sidebarTopPart.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        sidebarTopPart.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        sidebarTopPart.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        sidebarTopPart.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        sidebarTopPart.Controls.Add(_mediaCountLabel, 0, 0);
        sidebarTopPart.Controls.Add(qualityPanel, 0, 1);
        sidebarTopPart.Controls.Add(actionPanel, 0, 2);

        _mediaList = new ListView
        {
            Dock = DockStyle.Fill,
            View = View.Details,
            FullRowSelect = true,
            GridLines = false,
            MultiSelect = true,
            Font = new Font("Segoe UI", 9f),
        };
        _mediaList.Columns.Add(MideVio.Services.Strings.Translate("col.title"), _layout.ColTitleWidth);
        _mediaList.Columns.Add(MideVio.Services.Strings.Translate("col.quality"), _layout.ColQualityWidth);
        _mediaList.Columns.Add(MideVio.Services.Strings.Translate("col.size"), _layout.ColSizeWidth);
        // Doble clic: descarga la selección.
        _mediaList.DoubleClick += (_, _) => OnDownloadSelected(null, EventArgs.Empty);
        _mediaList.SelectedIndexChanged += (_, _) =>
        {
            if (_mediaList.SelectedItems.Count > 0)
            {
                var media = _mediaList.SelectedItems[0].Tag as MideVio.Models.DetectedMedia;
                SetStatusMessage(media?.Url ?? _mediaList.SelectedItems[0].SubItems[3].Text);
            }
            if (_downloadSelectedButton != null)
                _downloadSelectedButton.Enabled = _mediaList.SelectedItems.Count > 0;
        };
        _downloadSelectedButton.Enabled = false;

        _sidebarPanel.Controls.Add(_mediaList);
        _sidebarPanel.Controls.Add(sidebarTopPart);

        int rightSplitterDistance = (int)(ClientSize.Height * _layout.RightSplitterPercent / 100.0);
        if (rightSplitterDistance < 100) rightSplitterDistance = (int)(ClientSize.Height * 0.7);
        _rightSplit = new SplitContainer
        {
            Dock = DockStyle.Fill,
            Orientation = Orientation.Horizontal,
            SplitterDistance = rightSplitterDistance,
            FixedPanel = FixedPanel.Panel1,
            BorderStyle = BorderStyle.None,
            SplitterWidth = 6
        };

        _browserTabs = new TabControl
        {
            Dock = DockStyle.Fill,
            DrawMode = TabDrawMode.OwnerDrawFixed,
            SizeMode = TabSizeMode.Fixed,
            ItemSize = new Size(155, 26)
        };
        _browserTabs.DrawItem += OnBrowserTabDrawItem;
        _browserTabs.SelectedIndexChanged += (_, _) =>
        {
            UpdateUrlBar();
            RefreshMediaListForCurrentTab();
        };
        _browserTabs.KeyDown += OnBrowserTabsKeyDown;
        _browserTabs.MouseDown += OnBrowserTabsMouseDown;

        int bottomSplitterDistance = (int)(ClientSize.Height * 0.3 * _layout.BottomSplitterPercent / 100.0);
        if (bottomSplitterDistance < 50) bottomSplitterDistance = 130;
        _bottomSplit = new SplitContainer
        {
            Dock = DockStyle.Fill,
            Orientation = Orientation.Horizontal,
            SplitterDistance = bottomSplitterDistance,
            FixedPanel = FixedPanel.Panel2,
            BorderStyle = BorderStyle.None,
            SplitterWidth = 6
        };

        var downloadsPanel = new Panel { Dock = DockStyle.Fill };
        var downloadsHeader = new Panel { Dock = DockStyle.Top, Height = 30 };
        var downloadsLabel = new Label { Text = MideVio.Services.Strings.Translate("panel.downloads"), Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Segoe UI", 9f, FontStyle.Bold) };
        downloadsHeader.Controls.Add(downloadsLabel);

        _downloadGrid = new DataGridView
        {
            Dock = DockStyle.Fill,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            ReadOnly = true,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
            AllowUserToResizeColumns = true,
            ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize,
            RowHeadersVisible = false,
            BackgroundColor = Color.White,
            BorderStyle = BorderStyle.None,
            AllowUserToResizeRows = false,
            DefaultCellStyle = new DataGridViewCellStyle { Font = new Font("Segoe UI", 8.5f), ForeColor = SystemColors.ControlText, SelectionBackColor = SystemColors.Highlight, SelectionForeColor = SystemColors.HighlightText },
            ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle { Font = new Font("Segoe UI", 8.5f, FontStyle.Bold), BackColor = Color.FromArgb(230, 230, 230), ForeColor = SystemColors.ControlText },
            EnableHeadersVisualStyles = false
        };
        _downloadGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Title", HeaderText = MideVio.Services.Strings.Translate("col.title"), Width = _layout.DlColTitleWidth });
        _downloadGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Status", HeaderText = MideVio.Services.Strings.Translate("col.status"), Width = _layout.DlColStatusWidth });
        _downloadGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Progress", HeaderText = MideVio.Services.Strings.Translate("col.progress"), Width = _layout.DlColProgressWidth });
        _downloadGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Speed", HeaderText = MideVio.Services.Strings.Translate("col.speed"), Width = _layout.DlColSpeedWidth });
        _downloadGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "ETA", HeaderText = MideVio.Services.Strings.Translate("col.eta"), Width = _layout.DlColEtaWidth });
        _downloadGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Size", HeaderText = MideVio.Services.Strings.Translate("col.size"), Width = _layout.DlColSizeWidth });

        var actionColumn = new DataGridViewButtonColumn { Name = "Action", HeaderText = MideVio.Services.Strings.Translate("col.action"), Width = 90, FlatStyle = FlatStyle.Standard, UseColumnTextForButtonValue = false };
        _downloadGrid.Columns.Add(actionColumn);
        _downloadGrid.CellClick += (_, ev) =>
        {
            if (ev.RowIndex < 0 || ev.ColumnIndex < 0) return;
            if (_downloadGrid.Columns[ev.ColumnIndex].Name != "Action") return;
            var item = _downloadGrid.Rows[ev.RowIndex].Tag as MideVio.Models.DownloadItem;
            if (item == null) return;

            // If download is in progress, the button shows cancel
            if (item.Status == MideVio.Models.DownloadStatus.Downloading ||
                item.Status is MideVio.Models.DownloadStatus.Preparing or MideVio.Models.DownloadStatus.Converting or MideVio.Models.DownloadStatus.Transcribing or MideVio.Models.DownloadStatus.Translating ||
                item.Status == MideVio.Models.DownloadStatus.Queued ||
                item.Status == MideVio.Models.DownloadStatus.Paused)
            {
                CancelDownloadItem(item);
                return;
            }

            // If completed, open containing folder
            if (item.Status == MideVio.Models.DownloadStatus.Completed)
            {
                RevealInExplorer(item);
                return;
            }

            // If failed or cancelled, retry
            if (item.Status == MideVio.Models.DownloadStatus.Failed ||
                item.Status == MideVio.Models.DownloadStatus.Cancelled)
            {
                RetryDownload(item);
                return;
            }
        };

        var downloadContextMenu = new ContextMenuStrip();
        // Guardamos las referencias de los ítems para habilitarlos/deshabilitarlos según la descarga
        // seleccionada y según su estado.
        var ctxOpenFile = (ToolStripMenuItem)downloadContextMenu.Items.Add(MideVio.Services.Strings.Translate("ctx.open_file"), null, OnOpenDownloadedFile);
        var ctxOpenFolder = (ToolStripMenuItem)downloadContextMenu.Items.Add(MideVio.Services.Strings.Translate("ctx.open_folder"), null, OnOpenDownloadFolder);
        downloadContextMenu.Items.Add(new ToolStripSeparator());
        var ctxStopLive = (ToolStripMenuItem)downloadContextMenu.Items.Add(MideVio.Services.Strings.Translate("ctx.stop_live"), null, OnCancelDownload);
        var ctxCancel = (ToolStripMenuItem)downloadContextMenu.Items.Add(MideVio.Services.Strings.Translate("ctx.cancel"), null, OnCancelDownload);
        var ctxRetry = (ToolStripMenuItem)downloadContextMenu.Items.Add(MideVio.Services.Strings.Translate("ctx.retry"), null, OnRetryDownload);
        downloadContextMenu.Items.Add(new ToolStripSeparator());
        // Transcribir de nuevo / traducir una descarga completada.
        var ctxRetranscribe = (ToolStripMenuItem)downloadContextMenu.Items.Add(MideVio.Services.Strings.Translate("ctx.transcribe_again"), null, OnRetranscribeWithLanguages);
        var ctxTranslate = (ToolStripMenuItem)downloadContextMenu.Items.Add(MideVio.Services.Strings.Translate("ctx.translate_to"), null, OnTranslateExisting);
        downloadContextMenu.Items.Add(new ToolStripSeparator());
        downloadContextMenu.Items.Add(MideVio.Services.Strings.Translate("ctx.remove"), null, OnRemoveSelectedDownload);
        downloadContextMenu.Items.Add(MideVio.Services.Strings.Translate("ctx.clear_completed"), null, (_, _) => ClearCompletedDownloads());
        downloadContextMenu.Items.Add(MideVio.Services.Strings.Translate("ctx.clear_all"), null, (_, _) => ClearAllDownloads());
        downloadContextMenu.Opening += (_, e) =>
        {
            var item = GetSelectedDownload();
            if (item == null) { e.Cancel = true; return; }

            bool inProcess = item.Status == MideVio.Models.DownloadStatus.Downloading
                          || item.Status is MideVio.Models.DownloadStatus.Preparing or MideVio.Models.DownloadStatus.Converting or MideVio.Models.DownloadStatus.Transcribing or MideVio.Models.DownloadStatus.Translating
                          || item.Status == MideVio.Models.DownloadStatus.Queued
                          || item.Status == MideVio.Models.DownloadStatus.Paused;
            bool isStream = item.IsStream;
            bool completed = item.Status == MideVio.Models.DownloadStatus.Completed;
            bool failedOrCancelled = item.Status == MideVio.Models.DownloadStatus.Failed
                                  || item.Status == MideVio.Models.DownloadStatus.Cancelled;

            // El .srt se busca junto al audio si existe; si no, junto al archivo descargado.
            string srtPath = !string.IsNullOrEmpty(item.AudioPath)
                ? Path.ChangeExtension(item.AudioPath, ".srt")
                : !string.IsNullOrEmpty(item.OutputPath)
                    ? Path.ChangeExtension(item.OutputPath, ".srt")
                    : "";

            ctxCancel.Enabled = inProcess;
            ctxStopLive.Enabled = inProcess && isStream;
            ctxRetry.Enabled = failedOrCancelled;
            ctxOpenFile.Enabled = completed && File.Exists(item.OutputPath ?? "");
            ctxOpenFolder.Enabled = completed;
            ctxRetranscribe.Enabled = completed && !string.IsNullOrEmpty(!string.IsNullOrEmpty(item.AudioPath) ? item.AudioPath : item.OutputPath);
            ctxTranslate.Enabled = completed && (File.Exists(srtPath) || !string.IsNullOrEmpty(item.TranslationSrtPath));
        };
        _downloadGrid.ContextMenuStrip = downloadContextMenu;
        _downloadGrid.CellPainting += (_, e) =>
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
            if (_downloadGrid.Columns[e.ColumnIndex].Name != "Progress") return;
            if (_downloadGrid.Rows[e.RowIndex].Tag is not MideVio.Models.DownloadItem item) return;

            e.PaintBackground(e.ClipBounds, true);
            double percent = Math.Clamp(item.ProgressPercent, 0, 100);
            if (percent > 0)
            {
                var fillRect = new Rectangle(e.CellBounds.X, e.CellBounds.Y, (int)(e.CellBounds.Width * percent / 100.0), e.CellBounds.Height);
                using var brush = new SolidBrush(Color.FromArgb(55, 0, 122, 204));
                e.Graphics!.FillRectangle(brush, fillRect);
            }
            e.PaintContent(e.ClipBounds);
            e.Handled = true;
        };
        _downloadGrid.CellDoubleClick += (_, ev) =>
        {
            if (ev.RowIndex < 0) return;
            var item = _downloadGrid.Rows[ev.RowIndex].Tag as MideVio.Models.DownloadItem;
            if (item == null)
            {
                Log("[DBLCLK] Fila sin DownloadItem asociado.");
                return;
            }
            Log($"[DBLCLK] {item.Title} → OutputPath='{item.OutputPath}' Exists={File.Exists(item.OutputPath ?? "")}");
            RevealInExplorer(item);
        };

        var clearButton = new Button { Text = MideVio.Services.Strings.Translate("btn.clear_completed"), Dock = DockStyle.Right, Width = 110, Height = 26 };
        clearButton.Click += (_, _) => ClearCompletedDownloads();
        downloadsHeader.Controls.Add(clearButton);
        downloadsPanel.Controls.Add(_downloadGrid);
        downloadsPanel.Controls.Add(downloadsHeader);

        var logPanel = new Panel { Dock = DockStyle.Fill };
        var logHeader = new Panel { Dock = DockStyle.Top, Height = 30 };
        var logLabel = new Label { Text = MideVio.Services.Strings.Translate("panel.log"), Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Segoe UI", 9f, FontStyle.Bold) };
        var clearLogButton = new Button { Text = MideVio.Services.Strings.Translate("btn.clear"), Dock = DockStyle.Right, Width = 60, Height = 26 };
        clearLogButton.Click += (_, _) => _logBox.Clear();
        logHeader.Controls.Add(logLabel);
        logHeader.Controls.Add(clearLogButton);
        _logBox = new TextBox { Dock = DockStyle.Fill, Multiline = true, ScrollBars = ScrollBars.Vertical, ReadOnly = true, Font = new Font("Consolas", 8.5f), BackColor = Color.FromArgb(30, 30, 30), ForeColor = Color.FromArgb(200, 255, 200), WordWrap = false };
        logPanel.Controls.Add(_logBox);
        logPanel.Controls.Add(logHeader);

        _bottomSplit.Panel1.Controls.Add(downloadsPanel);
        _bottomSplit.Panel2.Controls.Add(logPanel);

        _rightSplit.Panel1.Controls.Add(_browserTabs);
        _rightSplit.Panel2.Controls.Add(_bottomSplit);

        _mainSplit.Panel1.Controls.Add(_sidebarPanel);
        _mainSplit.Panel2.Controls.Add(_rightSplit);

        Controls.Add(_mainSplit);
        Controls.Add(toolbarPanel);
        Controls.Add(_statusStrip);
    }
}
