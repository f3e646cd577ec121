/*
 * Builds the pieces behind the modal settings window: a static factory for styled buttons, a
 * record that pairs a combo-box Id with its display label, a helper whose Dispose runs an action,
 * and a handler class that holds direct references to the dialog's controls. The handler's public
 * fields start unset and its methods dereference them directly, so every field a method touches
 * must be assigned before that method runs. LoadSettings copies an AppSettings object into the
 * controls. The Update methods show or hide controls from the current combo selection, and the
 * Refresh methods query WhisperService, TranslationService, GpuDetector and JsRuntime to rewrite
 * status labels. Some methods marshal their UI writes through Owner.BeginInvoke, so those can be
 * called from worker threads.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Net.Http;
using System.Web;
using MideVio.Services;
using MideVio.Models;

namespace MideVio;

/// <summary>
/// Ventana principal de Midevio.
/// </summary>
public partial class MainForm : Form
{
    // ========================================================================
    // Helper estático para crear botones consistentes con soporte de color personalizado
    // ========================================================================
    internal static Button
    CreateStyledButton(string text, EventHandler click, Color? bg = null, Color? fg = null)
    {
        // AutoSize with GrowAndShrink makes the width follow the text, so the Height of 30 is the
        // only fixed size; a null bg or fg falls back to light gray and black.
        var b = new Button
        {
            Text = text,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Height = 30,
            Margin = new Padding(2, 2, 2, 2),
            FlatStyle = FlatStyle.Flat,
            Font = new Font("Segoe UI", 8.5f),
            Cursor = Cursors.Hand,
            BackColor = bg ?? Color.FromArgb(245, 245, 245),
            ForeColor = fg ?? Color.Black
        };
        // FlatAppearance is a nested object, so the border color is set after the initializer; it
        // only shows because FlatStyle is Flat.
        b.FlatAppearance.BorderColor = Color.FromArgb(200, 200, 200);
        b.Click += click;
        return b;
    }

    // ========================================================================
    // Ventana modal de configuración (transcripción IA, OpenRouter, API key)
    // ========================================================================
    private sealed record BackendItem(string Id, string Label)
    {
        /// <summary>
        /// ComboBox items display through ToString, so the list shows Label while code recovers Id
        /// by casting SelectedItem to BackendItem.
        /// </summary>
        public override string ToString() => Label;
    }

    /// <summary>
    /// Lets a using block run arbitrary cleanup; nothing guards against repeats, so each Dispose
    /// call runs the action again.
    /// </summary>
    private sealed class DisposableAction : IDisposable
    {
        private readonly Action _action;
        public DisposableAction(Action action) => _action = action;
        public void Dispose() => _action();
    }

    private sealed partial class SettingsDialogHandlers
    {
        public TabControl tabs;
        public TextBox txtDir;
        public Form form;
        /// <summary>
        /// CreateGroupBox reads groupLeft and groupWidth; each group is placed 10 px left of
        /// groupLeft.
        /// </summary>
        public int groupLeft;
        public int groupWidth;
        public Font uiFont;
        public Font hintFont;
        public Font statusFont;
        public ComboBox comboWhModel;
        public ToolTip settingsTip;
        public Label lblWhStatus;
        public Button btnWhRemove;
        public Label lblTrStatus;
        public Button btnTrDownload;
        public MainForm Owner;
        public ComboBox comboGenMode;
        public Label lblBeamWidth;
        public NumericUpDown numBeamWidth;
        public Label lblBatchSize;
        public NumericUpDown numBatchSize;
        public Label lblBatchHint;
        public ComboBox comboTrBackend;
        public Label lblOrModel;
        public TextBox txtOrModel;
        public ListBox lstGpus;
        public Label lblCuda;
        public ComboBox comboGpuNllb;
        public ComboBox comboWhGpu;
        public Label lblWhBuild;
        public Button btnRedetect;
        public ComboBox comboWhEngine;
        public Button btnWhDownload;
        /// <summary>
        /// Invoked after the Whisper binary is removed so the hardware tab's installed-build label
        /// is redrawn.
        /// </summary>
        public Action refreshHardwareTab;
        public Label lblJsStatus;
        public Button btnInstallJs;
        public string ytdlpExePath;
        public Label lblYtdlpVersion;
        public Button btnUpdateYtdlp;
        public Button btnRedownloadYtdlp;
        public string mcpInstallCmd;
        public string mcpScriptPath;
        public TextBox txtKey;
        public TextBox txtModel;
        public NumericUpDown numConcurrent;
        public CheckBox chkSubs;
        public CheckBox chkTranscribe;
        public ComboBox comboSubLang;
        public ComboBox comboBrowser;
        public ComboBox comboBackend;
        public ComboBox comboWhLang;
        public CheckBox chkTranslate;
        public ComboBox comboTrLang;
        /// <summary>
        /// LoadSettings uses an index into this array as the comboTrBackend index, so the two must
        /// list the backends in the same order.
        /// </summary>
        public (string Id, string LabelKey)[] backendOptions;
        public Panel bottomPanel;
        public Button btnCancel;
        public Button btnSave;
        public ComboBox comboLang;
        public bool savedViaButton;
        public bool cancelled;
        public Action<string> textCallback;
        public Action<string, int> progressCallback;
        public Action<string> messageCallback;
        public Action voidCallback;

        /// <summary>
        /// The page is attached to tabs immediately; callers should add their controls to the
        /// returned scrolling panel, not to the page.
        /// </summary>
        internal Panel CreateTabPanel(string title)
        {
            var page = new TabPage(title);
            var panel = new Panel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                Padding = new Padding(8)
            };
            page.Controls.Add(panel);
            tabs.TabPages.Add(page);
            return panel;
        }

        internal void OnBrowseOutputFolder(object sender, EventArgs e)
        {
            // The browser opens at the current path; on cancel the text box keeps its old value,
            // and the using disposes the dialog either way.
            using var dialog = new FolderBrowserDialog { SelectedPath = txtDir.Text };
            if (dialog.ShowDialog(form) == DialogResult.OK)
            {
                txtDir.Text = dialog.SelectedPath;
            }
        }

        /// <summary>
        /// Unlike the label factories, this one adds the group to parent itself; each call creates
        /// its own bold font.
        /// </summary>
        internal GroupBox CreateGroupBox(Panel parent, string title, int top, int height)
        {
            var group = new GroupBox
            {
                Text = title,
                Location = new Point(groupLeft - 10, top),
                Size = new Size(groupWidth, height),
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                ForeColor = Color.FromArgb(0, 100, 200)
            };
            parent.Controls.Add(group);
            return group;
        }

        /// <summary>
        /// Not added to any parent; the caller places it. It shares the uiFont field, so that font
        /// must outlive the label.
        /// </summary>
        internal Label CreateLabel(string text, int x, int top)
        {
            return new Label
            {
                Text = text,
                Location = new Point(x, top),
                AutoSize = true,
                Font = uiFont,
                ForeColor = SystemColors.ControlText
            };
        }

        /// <summary>
        /// Same as CreateLabel but gray, in hintFont, for explanatory text.
        /// </summary>
        internal Label CreateHintLabel(string text, int x, int top)
        {
            return new Label
            {
                Text = text,
                Location = new Point(x, top),
                AutoSize = true,
                Font = hintFont,
                ForeColor = Color.Gray
            };
        }

        /// <summary>
        /// Gray label in statusFont; the status refresh methods later overwrite its Text.
        /// </summary>
        internal Label CreateStatusLabel(string text, int x, int top)
        {
            return new Label
            {
                Text = text,
                Location = new Point(x, top),
                AutoSize = true,
                Font = statusFont,
                ForeColor = Color.Gray
            };
        }

        /// <summary>
        /// DropDownList blocks typed text, so only listed items can be chosen and SelectedItem
        /// stays null until code or the user selects one.
        /// </summary>
        internal ComboBox CreateComboBox(int x, int top, int width)
        {
            return new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Location = new Point(x, top),
                Size = new Size(width, 25),
                Font = uiFont
            };
        }

        internal void UpdateWhisperTooltip()
        {
            // Index 1 maps to q8_0 and 2 to f16; any other value, including -1 for no selection,
            // maps to q5_0, matching RefreshWhisperStatus and LoadSettings.
            string key = comboWhModel.SelectedIndex switch
            {
                1 => "tooltip.whisper.q8_0",
                2 => "tooltip.whisper.f16",
                _ => "tooltip.whisper.q5_0",
            };
            settingsTip.SetToolTip(comboWhModel, Strings.Translate(key));
        }

        internal void OnWhisperModelChanged(object sender, EventArgs e)
        {
            UpdateWhisperTooltip();
        }

        internal void RefreshWhisperStatus()
        {
            // Example: index 1 gives "q8_0"; if IsReady("q8_0") is true, the label shows "Q8_0"
            // plus the translated build name.
            string variant = comboWhModel.SelectedIndex switch
            {
                1 => "q8_0",
                2 => "f16",
                _ => "q5_0",
            };
            WhisperService.HwBackend? build = WhisperService.Instance.InstalledBuild();
            string buildText = build switch
            {
                WhisperService.HwBackend.Cpu => Strings.Translate("settings.hw.build.cpu"),
                WhisperService.HwBackend.Cuda => Strings.Translate("settings.hw.build.cuda"),
                _ => Strings.Translate("settings.hw.build.none"),
            };
            lblWhStatus.Text = WhisperService.Instance.IsReady(variant)
                ? Strings.TranslateFormat("settings.whisper_status", Strings.TranslateFormat("settings.whisper.installed", variant.ToUpperInvariant(), buildText))
                : Strings.TranslateFormat("settings.whisper_status", Strings.Translate("settings.whisper.not_installed"));
            // The remove button follows whether any build is installed, not whether the selected
            // variant is ready.
            btnWhRemove.Enabled = build.HasValue;
        }

        internal void OnWhisperStatusRefresh(object sender, EventArgs e)
        {
            RefreshWhisperStatus();
        }

        internal void RefreshTranslatorStatus()
        {
            var translator = TranslationService.Instance;
            // When the ONNX model is missing, the label includes ApproxModelSizeMb so the user can
            // see the download size.
            lblTrStatus.Text = translator.OnnxModelReady
                ? Strings.Translate("translator.status.model_ready")
                : Strings.TranslateFormat("translator.status.model_missing_onnx", translator.ApproxModelSizeMb);
        }

        internal bool MatchesTranslationBackend((string Id, string LabelKey) option)
        {
            // Compares against the owner's saved settings, not against the current combo
            // selection.
            return option.Id == Owner._settings.TranslationBackend;
        }

        internal void UpdateGenModeVisibility()
        {
            // Only the "beam" Id shows the beam width; any other Id, or no selection, shows the
            // batch controls instead.
            bool isBeam = (comboGenMode.SelectedItem as BackendItem)?.Id == "beam";
            lblBeamWidth.Visible = isBeam;
            numBeamWidth.Visible = isBeam;
            lblBatchSize.Visible = !isBeam;
            numBatchSize.Visible = !isBeam;
            lblBatchHint.Visible = !isBeam;
        }

        internal void OnGenModeChanged(object sender, EventArgs e)
        {
            UpdateGenModeVisibility();
        }

        internal void UpdateTranslationBackendVisibility()
        {
            // Only OpenRouter shows the model text box, and while it is selected the
            // generation-mode combo is disabled.
            bool isOpenRouter = (comboTrBackend.SelectedItem as BackendItem)?.Id == "openrouter";
            lblOrModel.Visible = isOpenRouter;
            txtOrModel.Visible = isOpenRouter;
            comboGenMode.Enabled = !isOpenRouter;
        }

        internal void OnTranslationBackendChanged(object sender, EventArgs e)
        {
            UpdateTranslationBackendVisibility();
        }

        internal void RefreshHardwareTab(bool force)
        {
            // force is passed straight to Enumerate. With no GPUs, a placeholder line is added and
            // the loop below adds nothing.
            var gpus = GpuDetector.Enumerate(force);
            lstGpus.Items.Clear();
            if (gpus.Count == 0)
            {
                lstGpus.Items.Add(Strings.Translate("settings.hw.no_gpus"));
            }
            foreach (var gpu in gpus)
            {
                // Example line: "#0  Name  ·  Vendor  ·  8192 MB", with "  (software)" appended
                // for software adapters.
                lstGpus.Items.Add($"#{gpu.Index}  {gpu.Name}  ·  {gpu.Vendor}  ·  {gpu.VramMb} MB{(gpu.IsSoftware ? "  (software)" : "")}");
            }

            string cudaRuntime = GpuDetector.DetectedCudaRuntime();
            lblCuda.Text = GpuDetector.HasNvidiaDriver()
                ? Strings.TranslateFormat("settings.hw.nvidia_ok", cudaRuntime ?? Strings.Translate("settings.hw.toolkit_not_needed"))
                : Strings.Translate("settings.hw.no_nvidia");

            // Keeps the current choice across the rebuild: the selected item's Id is parsed (the
            // auto entry parses to -1), otherwise the saved TranslationGpuDevice is used.
            var selected = comboGpuNllb.SelectedItem as BackendItem;
            int previousDevice = selected != null && int.TryParse(selected.Id, out int parsed)
                ? parsed
                : Owner._settings.TranslationGpuDevice;
            comboGpuNllb.Items.Clear();
            // If no best device is found, best is null and the auto entry shows "?" as its name.
            var best = GpuDetector.Find(GpuDetector.PickBestDeviceId());
            comboGpuNllb.Items.Add(new BackendItem("-1", Strings.TranslateFormat("settings.hw.gpu_auto", best?.Name ?? "?")));
            foreach (var gpu in gpus)
            {
                comboGpuNllb.Items.Add(new BackendItem(gpu.Index.ToString(), gpu.ToString()));
            }
            // Falls back to index 0, the auto entry, when the previous device is no longer listed.
            int selectIndex = 0;
            for (int i = 0; i < comboGpuNllb.Items.Count; i++)
            {
                if (((BackendItem)comboGpuNllb.Items[i]).Id == previousDevice.ToString())
                {
                    selectIndex = i;
                    break;
                }
            }
            comboGpuNllb.SelectedIndex = selectIndex;

            // Whisper GPU items use the position i in the NVIDIA list, not gpu.Index. With no
            // adapters, a single disabled placeholder with Id "0" is shown.
            var nvidia = GpuDetector.NvidiaAdapters();
            comboWhGpu.Items.Clear();
            if (nvidia.Count == 0)
            {
                comboWhGpu.Items.Add(new BackendItem("0", Strings.Translate("settings.hw.no_nvidia_short")));
                comboWhGpu.Enabled = false;
                comboWhGpu.SelectedIndex = 0;
            }
            else
            {
                // Choice is only enabled when there is more than one adapter. The clamp turns a
                // saved device of 3 with two adapters into index 1.
                comboWhGpu.Enabled = nvidia.Count > 1;
                for (int i = 0; i < nvidia.Count; i++)
                {
                    comboWhGpu.Items.Add(new BackendItem(i.ToString(), $"{i}: {nvidia[i].Name}"));
                }
                comboWhGpu.SelectedIndex = Math.Clamp(Owner._settings.WhisperGpuDevice, 0, nvidia.Count - 1);
            }

            // Uses the same build-to-text mapping as RefreshWhisperStatus.
            WhisperService.HwBackend? build = WhisperService.Instance.InstalledBuild();
            string buildText = build switch
            {
                WhisperService.HwBackend.Cpu => Strings.Translate("settings.hw.build.cpu"),
                WhisperService.HwBackend.Cuda => Strings.Translate("settings.hw.build.cuda"),
                _ => Strings.Translate("settings.hw.build.none"),
            };
            lblWhBuild.Text = Strings.TranslateFormat("settings.hw.installed_build", buildText);
        }

        internal void ReloadHardwareTab()
        {
            // Parameterless wrapper that refreshes the hardware tab without forcing enumeration.
            RefreshHardwareTab(false);
        }

        internal void LogOnUiThread(string line)
        {
            // BeginInvoke queues the log write on the owner's UI thread and returns without
            // waiting, so worker threads can call this.
            Owner.BeginInvoke(new Action(() => Owner.Log(line)));
        }

        internal void OnRemoveWhisperClick(object sender, EventArgs e)
        {
            // Any answer other than Yes leaves everything untouched.
            if (MessageBox.Show(form, Strings.Translate("dlg.whisper_remove.msg"), "Whisper",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            {
                return;
            }
            WhisperService.Instance.RemoveBinary();
            Owner.Log("[whisper] binario eliminado — se reinstalará según el motor elegido");
            // Both the Whisper status and the hardware tab show the installed build, so both are
            // refreshed after removal.
            RefreshWhisperStatus();
            refreshHardwareTab();
        }

        internal void RefreshJsRuntimeStatus()
        {
            // A runtime found on PATH counts as available, but the install button is disabled only
            // when JsRuntime's own install is present.
            bool available = JsRuntime.IsInstalled || JsRuntime.FindOnSystemPath() != null;
            lblJsStatus.Text = (available ? "✓ " : "✗ ") + JsRuntime.StatusDescription();
            lblJsStatus.ForeColor = available ? Color.FromArgb(0, 130, 0) : Color.FromArgb(190, 60, 0);
            btnInstallJs.Enabled = !JsRuntime.IsInstalled;
        }

        internal void SetInstallJsProgress(string phase, int pct)
        {
            // The check for a disposed button covers a dialog that closes before the queued update
            // runs. Example: ("Descargando", 45) shows "Descargando 45%", and pct 0 shows only the
            // phase.
            Owner.BeginInvoke(new Action(() =>
            {
                if (!btnInstallJs.IsDisposed)
                {
                    btnInstallJs.Text = pct > 0 ? $"{phase} {pct}%" : phase;
                }
            }));
        }

        internal void RefreshYtDlpVersion()
        {
            // The version query runs on the calling thread; only the label write is marshalled to
            // the UI thread.
            string version = MainForm.GetYtDlpVersion(ytdlpExePath);
            Owner.BeginInvoke(new Action(() =>
            {
                if (!lblYtdlpVersion.IsDisposed)
                {
                    lblYtdlpVersion.Text = "yt-dlp: " + version;
                }
            }));
        }

        internal void OnCopyMcpCommandClick(object sender, EventArgs e)
        {
            // Clipboard errors are logged instead of being thrown out of the click handler.
            try
            {
                Clipboard.SetText(mcpInstallCmd);
                Owner.SetStatusMessage(Strings.Translate("status.mcp_cmd_copied"));
            }
            catch (Exception ex)
            {
                Owner.Log("[ERROR] No se pudo copiar al portapapeles: " + ex.Message);
            }
        }

        internal void OnOpenMcpFolderClick(object sender, EventArgs e)
        {
            try
            {
                // An empty string is used when the script path has no directory part.
                Process.Start(ForDesktop(new ProcessStartInfo
                {
                    FileName = Path.GetDirectoryName(mcpScriptPath) ?? "",
                    UseShellExecute = true
                }, Path.GetDirectoryName(mcpScriptPath) ?? ""));
            }
            catch (Exception ex)
            {
                Owner.Log("[ERROR] No se pudo abrir la carpeta del MCP: " + ex.Message);
            }
        }

        internal void LoadSettings(AppSettings src)
        {
            txtDir.Text = src.OutputDirectory;
            txtKey.Text = src.OpenRouterApiKey ?? "";
            txtModel.Text = src.OpenRouterModel;
            // Clamped to 1..10, for example 0 becomes 1 and 25 becomes 10.
            numConcurrent.Value = Math.Max(1, Math.Min(10, src.MaxConcurrentDownloads));
            chkSubs.Checked = src.DownloadSubtitlesDefault;
            chkTranscribe.Checked = src.TranscribeAudioDefault;
            // Selections change only when the saved value is in the list; otherwise the combo
            // keeps its current item.
            if (comboSubLang.Items.Contains(src.SubtitleLanguageDefault))
            {
                comboSubLang.SelectedItem = src.SubtitleLanguageDefault;
            }
            // A null browser maps to the translated "none" entry.
            string browser = src.CookiesFromBrowser ?? Strings.Translate("common.none");
            if (comboBrowser.Items.Contains(browser))
            {
                comboBrowser.SelectedItem = browser;
            }
            // Any backend other than "openrouter" selects index 0.
            comboBackend.SelectedIndex = src.TranscribeBackend == "openrouter" ? 1 : 0;
            comboWhModel.SelectedIndex = src.WhisperModelVariant switch
            {
                "q8_0" => 1,
                "f16" => 2,
                _ => 0,
            };
            if (comboWhLang.Items.Contains(src.WhisperLanguage))
            {
                comboWhLang.SelectedItem = src.WhisperLanguage;
            }
            chkTranslate.Checked = src.TranslationEnabled;
            // An empty target selects the translated "same" entry, and an unknown language falls
            // back to index 0.
            string targetLang = string.IsNullOrEmpty(src.TranslationTargetLanguage)
                ? Strings.Translate("common.same")
                : src.TranslationTargetLanguage;
            if (comboTrLang.Items.Contains(targetLang))
            {
                comboTrLang.SelectedItem = targetLang;
            }
            else
            {
                comboTrLang.SelectedIndex = 0;
            }
            // An unknown backend Id leaves comboTrBackend unchanged.
            int backendIndex = Array.FindIndex(backendOptions, option => option.Id == src.TranslationBackend);
            if (backendIndex >= 0)
            {
                comboTrBackend.SelectedIndex = backendIndex;
            }
            // "beam" is matched case-insensitively; every other mode selects index 0.
            comboGenMode.SelectedIndex = string.Equals(src.TranslationGenerationMode, "beam", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
            // Beam width is kept in 2..10 and batch size in 1..32 before being assigned.
            numBeamWidth.Value = Math.Clamp(src.TranslationBeamWidth, 2, 10);
            numBatchSize.Value = Math.Clamp(src.TranslationBatchSize, 1, 32);
            txtOrModel.Text = src.TranslationOpenRouterModel;
            // "cuda" selects 1 and "cpu" selects 2; anything else, including null, selects 0.
            comboWhEngine.SelectedIndex = src.WhisperBackendOverride switch
            {
                "cuda" => 1,
                "cpu" => 2,
                _ => 0,
            };
            // Matched by Id string, so -1 selects the auto entry. With no match, the current
            // selection stays.
            for (int i = 0; i < comboGpuNllb.Items.Count; i++)
            {
                if (((BackendItem)comboGpuNllb.Items[i]).Id == src.TranslationGpuDevice.ToString())
                {
                    comboGpuNllb.SelectedIndex = i;
                    break;
                }
            }
            // Clamped the same way RefreshHardwareTab clamps it.
            if (comboWhGpu.Items.Count > 0)
            {
                comboWhGpu.SelectedIndex = Math.Clamp(src.WhisperGpuDevice, 0, comboWhGpu.Items.Count - 1);
            }
        }

        internal void OnRestoreDefaultsClick(object sender, EventArgs e)
        {
            if (MessageBox.Show(form, Strings.Translate("settings.restore_defaults.confirm_msg_v2"),
                    Strings.Translate("settings.restore_defaults.confirm_title"),
                    MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
            {
                return;
            }
            // A new AppSettings supplies the defaults, but only the controls are reset;
            // Owner._settings is not touched here.
            LoadSettings(new AppSettings());
            Owner.Log(Strings.Translate("settings.restore_defaults.applied"));
        }

        internal void LayoutBottomButtons()
        {
            // Buttons are placed from the right edge: with width 600, Cancel is at x=480 and Save
            // at x=350.
            int width = bottomPanel.ClientSize.Width;
            btnCancel.Location = new Point(width - 120, 10);
            btnSave.Location = new Point(width - 250, 10);
        }

        internal void OnBottomPanelResize(object sender, EventArgs e)
        {
            // Reapplies the right-aligned positions whenever the panel's width changes.
            LayoutBottomButtons();
        }
    }
}
