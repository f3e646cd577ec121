/*
 * Connects the form's download grid to a DownloadService that is created on first use.
 * StartDownload, RetryDownload and the re-transcribe and translate-existing handlers build or
 * reset DownloadItem objects, add new ones to _downloads and the grid, and hand them to the
 * service's queue. The service reports back through events, and every handler posts its work with
 * BeginInvoke before touching the grid, log, toasts or dialogs. Each grid row carries its
 * DownloadItem in Tag, which is how the refresh, selection, cancel, remove and clear code maps
 * rows back to items and keeps _downloads and the grid in step.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using MideVio.Models;
using MideVio.Services;
using MideVio.UI;

namespace MideVio
{
    public partial class MainForm : Form
    {

        // ==================== DESCARGAS ====================
        private void EnsureDownloadService()
        {
            // Returns early so the service and its event handlers are wired once. A new service is
            // built only after _downloadService is set back to null, as the cookies prompt below
            // does, and the new one reads the current settings.
            if (_downloadService != null) return;
            // The settings are read here as constructor arguments, so later changes to them reach
            // the service only when it is rebuilt.
            _downloadService = new DownloadService(
                _settings.OutputDirectory,
                _settings.OpenRouterApiKey,
                _settings.OpenRouterModel,
                _settings.MaxConcurrentDownloads,
                _settings.CookiesFromBrowser,
                _settings.TranscribeBackend,
                _settings.WhisperModelVariant,
                _settings.WhisperLanguage,
                _settings.WhisperBackendOverride,
                _settings.WhisperGpuDevice
            );

            // Wire the WebView2-based WCS recorder to the download service.
            // We hop to the UI thread because HiddenWcsRecorder uses the
            // WebView2 COM object via CoreWebView2.
            _downloadService.WcsWebrtcRecordDelegate = (handshake, output, ct, logCb, progressCb) =>
            {
                // RunContinuationsAsynchronously stops the awaiting caller's continuation from
                // running inline inside the UI-thread callback that sets the result.
                var tcs = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
                // BeginInvoke posts the work and returns at once, so the delegate hands back
                // tcs.Task before recording starts. The async lambda is never awaited, which is
                // why each outcome below ends in TrySetResult.
                BeginInvoke(new Action(async () =>
                {
                    var rec = new HiddenWcsRecorder();
                    // The caller's log and progress callbacks are subscribed directly, so the
                    // recorder's reports reach the service without going through this form.
                    rec.OnLog += logCb;
                    rec.OnProgress += progressCb;
                    try
                    {
                        var code = await rec.RecordAsync(handshake, output, ct);
                        tcs.TrySetResult(code);
                    }
                    catch (Exception ex)
                    {
                        // An exception is not passed through the task. It is logged and turned
                        // into exit code 2, so the awaiting caller always receives an integer.
                        logCb($"[wcs-webview] recorder threw: {ex.Message}");
                        tcs.TrySetResult(2);
                    }
                    finally
                    {
                        // Runs after the result has been set, on both the success path and the
                        // failure path.
                        rec.Dispose();
                    }
                }));
                return tcs.Task;
            };
            _downloadService.OnStatusChanged += (item, status) =>
            {
                // A null item marks a general message with no row behind it, so it is only logged.
                if (item is null)
                {
                    BeginInvoke(new Action(() =>
                    {
                        Log(status);
                    }));
                    return;
                }
                BeginInvoke(new Action(() =>
                {
                    // When status is empty, the caller wants a grid refresh
                    // without a new log line, so the log panel isn't spammed
                    // with progress updates.
                    if (string.IsNullOrEmpty(status))
                    {
                        UpdateDownloadInGrid(item);
                    }
                    else if (status.StartsWith("[CMD]") || status.StartsWith("[stderr]"))
                    {
                        // Command lines and stderr lines are logged verbatim, without the title
                        // prefix, and the row is not repainted for them.
                        Log(status);
                    }
                    else
                    {
                        // Any other text is logged with the item's title and also shown in its
                        // grid row.
                        Log($"[{item.Title}] {status}");
                        UpdateDownloadInGrid(item);
                    }
                }));
            };
            _downloadService.OnCompleted += item =>
            {
                BeginInvoke(new Action(() =>
                {
                    // The row is repainted before the log line, so the grid shows Completed by the
                    // time the status bar announces it.
                    UpdateDownloadInGrid(item);
                    Log($"[OK] ✓ {item.Title} completado");
                    SetStatusMessage(Strings.TranslateFormat("status.completed_item", item.Title));
                }));
            };
            _downloadService.OnError += (item, err) =>
            {
                BeginInvoke(new Action(() =>
                {
                    UpdateDownloadInGrid(item);
                    Log($"[ERROR] {item.Title}: {err}");
                    // The log keeps the raw error text, while the toast shows the friendlier
                    // mapped message with the title cut to 40 characters.
                    var friendly = DownloadService.MapErrorToFriendly(err);
                    _toast?.ShowError($"{Truncate(item.Title, 40)}: {friendly}");
                }));
            };
            _downloadService.OnWarning += (item, msg) =>
            {
                BeginInvoke(new Action(() =>
                {
                    // Warnings only log and toast. They do not repaint the row, so the item's
                    // status shown in the grid is left as it was.
                    Log($"[WARN] {item.Title}: {msg}");
                    _toast?.ShowWarning($"{Truncate(item.Title, 40)}: {msg}");
                }));
            };
            _downloadService.OnCookiesUnavailable += browserName =>
            {
                BeginInvoke(new Action(() =>
                {
                    var msg = Strings.TranslateFormat("cookies.unavailable.msg", browserName);
                    // Modal prompt owned by the form. Answering No leaves the browser-cookie
                    // setting unchanged.
                    var result = MessageBox.Show(this, msg,
                        Strings.Translate("cookies.unavailable.title"),
                        MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                    if (result == DialogResult.Yes)
                    {
                        // Yes clears the browser setting, saves it and drops the current service.
                        // The next EnsureDownloadService call then builds a service without
                        // cookies.
                        _settings.CookiesFromBrowser = null;
                        _settings.Save();
                        _downloadService = null;
                        Log("[INFO] Cookies del navegador desactivadas — futuras descargas no las intentarán.");
                    }
                }));
            };
        }

        /// <summary>
        /// Builds a DownloadItem from the detected media and the current toggles, registers it in
        /// the list and the grid, and queues it without awaiting. extractAudio only adds audio
        /// extraction; it does not change the quality label.
        /// </summary>
        private void StartDownload(DetectedMedia media, bool extractAudio = false, string? qualityOverride = null)
        {
            EnsureDownloadService();

            // A missing checkbox counts as unchecked. When the box is ticked, its "audio" choice
            // wins over both qualityOverride and _selectedQuality.
            var isAudioOnly = _audioOnlyCheck?.Checked == true;
            // A non-null qualityOverride replaces _selectedQuality for this item only. A result of
            // "audio" also turns on ExtractAudio, even when extractAudio was false.
            var requestedQuality = isAudioOnly ? "audio" : (qualityOverride ?? _selectedQuality);
            // TranscribeAudio is on if either the checkbox or the saved default is on.
            // TargetLanguage is set only when transcription is on, translation is enabled and a
            // target is configured; otherwise it stays null.
            var item = new DownloadItem
            {
                Url = media.Url,
                Title = media.Title,
                Format = media.Format,
                Quality = requestedQuality,
                ExtractAudio = extractAudio || requestedQuality == "audio",
                AudioOnlyStrict = isAudioOnly,
                DownloadSubtitles = _settings.DownloadSubtitlesDefault,
                TranscribeAudio = (_autoTranscribeCheck?.Checked ?? false) || _settings.TranscribeAudioDefault,
                // Translation target only applies when translation is enabled
                TargetLanguage = ((_autoTranscribeCheck?.Checked ?? false) || _settings.TranscribeAudioDefault)
                    && _settings.TranslationEnabled
                    && !string.IsNullOrEmpty(_settings.TranslationTargetLanguage)
                        ? _settings.TranslationTargetLanguage
                        : null,
                SubtitleLanguage = _settings.SubtitleLanguageDefault,
                Extra = media.Extra
            };

            // The item is in the list and the grid before it is queued, so the first status event
            // from the service finds a row to update.
            _downloads.Add(item);
            AddDownloadToGrid(item);

            // Queue the download (will wait for a download slot if concurrency limit reached)
            _ = _downloadService!.EnqueueDownloadAsync(item);

            // Logs the quality actually requested, with a note when the item is audio-only.
            Log($"[COLA] {media.Title} añadido a la cola (calidad: {requestedQuality}{(isAudioOnly ? ", sólo audio" : "")})");
        }

        private void OnStopAllDownloads(object? sender, EventArgs e)
        {
            // Collect the downloads that are queued, downloading,
            // converting, transcribing or translating.
            var inFlight = _downloads
                .Where(d => d.Status == DownloadStatus.Queuing
                         || d.Status == DownloadStatus.Downloading
                         || d.Status == DownloadStatus.Converting
                         || d.Status == DownloadStatus.Transcribing
                         || d.Status == DownloadStatus.Translating)
                .ToList();

            // With nothing in flight, only a status-bar message is shown and no dialog appears.
            // inFlight is a copied list, so status changes during the loop do not affect it.
            if (inFlight.Count == 0)
            {
                SetStatusMessage(Strings.Translate("status.no_active_dl"));
                return;
            }

            var msg = Strings.TranslateFormat("dlg.stop_all.msg", inFlight.Count);
            // Yes stops everything and keeps partial files, No stops everything and discards them,
            // and Cancel leaves everything untouched.
            var result = MessageBox.Show(this, msg,
                Strings.Translate("dlg.stop_all.title"),
                MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (result == DialogResult.Cancel) return;
            bool keepPartials = result == DialogResult.Yes;

            int cancelled = 0;
            foreach (var dl in inFlight)
            {
                try
                {
                    // Each item is marked Cancelling and repainted before the token and the
                    // service are told to cancel, so the row shows the cancelling state at once.
                    dl.DiscardPartials = !keepPartials;
                    dl.Status = DownloadStatus.Cancelling;
                    dl.Phase = Strings.Translate("phase.cancelling");
                    UpdateDownloadInGrid(dl);
                    dl.Cts?.Cancel();
                    _downloadService?.CancelDownload(dl);
                    // Counts only the items whose cancel steps did not throw. A failure is logged
                    // and the loop moves on to the next item.
                    cancelled++;
                }
                catch (Exception ex)
                {
                    Log($"[ERROR] No se pudo cancelar {dl.Title}: {ex.Message}");
                }
            }

            // The summary reports how many were stopped and whether their partial files were kept
            // or deleted.
            Log($"[COLA] Detenidas {cancelled} descarga(s). {(keepPartials ? "Archivos parciales conservados." : "Cancelación limpia: archivos parciales borrados.")}");
            SetStatusMessage(Strings.TranslateFormat("dlg.stop_all.stopped", cancelled));
        }

        private void AddDownloadToGrid(DownloadItem dl)
        {
            // The values follow the grid's column order. The trailing empty string fills the
            // Action column, which UpdateActionCell sets right after.
            _downloadGrid.Rows.Add(
                dl.Title,
                dl.StatusText,
                $"{dl.ProgressPercent:F1}%",
                dl.SpeedText,
                dl.ETA,
                dl.FileSizeText,
                ""
            );
            // ^1 picks the row just appended. Storing the item in Tag links the row to it, and
            // every later lookup depends on that link.
            var row = _downloadGrid.Rows[^1];
            row.Tag = dl;
            UpdateActionCell(row, dl);
            // The cap and the counter are applied only after the row is tagged, so both see the
            // new item.
            EnforceDownloadsCap();
            UpdateStatusCounter();
        }

        /// <summary>
        /// Does nothing when the Action cell is not a button cell. Active states get Cancel,
        /// Cancelling gets an ellipsis, Completed gets Open folder, Error and Cancelled get Retry,
        /// and any other state gets a blank white cell.
        /// </summary>
        private void UpdateActionCell(DataGridViewRow row, DownloadItem dl)
        {
            if (row.Cells["Action"] is not DataGridViewButtonCell cell) return;

            switch (dl.Status)
            {
                case DownloadStatus.Queuing:
                case DownloadStatus.Downloading:
                case DownloadStatus.Converting:
                case DownloadStatus.Transcribing:
                case DownloadStatus.Translating:
                    cell.Value = Strings.Translate("action.cancel");
                    cell.Style.BackColor = Color.FromArgb(255, 230, 200);
                    break;
                case DownloadStatus.Cancelling:
                    cell.Value = "…";
                    cell.Style.BackColor = Color.FromArgb(220, 220, 220);
                    break;
                case DownloadStatus.Completed:
                    cell.Value = Strings.Translate("action.open_folder");
                    cell.Style.BackColor = Color.FromArgb(220, 240, 220);
                    break;
                case DownloadStatus.Error:
                case DownloadStatus.Cancelled:
                    cell.Value = Strings.Translate("action.retry");
                    cell.Style.BackColor = Color.FromArgb(255, 230, 200);
                    break;
                default:
                    cell.Value = "";
                    cell.Style.BackColor = Color.White;
                    break;
            }
        }

        /// <summary>
        /// Puts the same item back in the queue after resetting its status, error text, byte
        /// counts, ETA and elapsed time. It does not check the current status; callers decide
        /// whether an item may be retried.
        /// </summary>
        private void RetryDownload(DownloadItem dl)
        {
            dl.Status = DownloadStatus.Queuing;
            dl.ErrorMessage = null;
            dl.DownloadedBytes = 0;
            dl.TotalBytes = 0;
            dl.YtDlpEta = null;
            dl.RestartElapsed();
            UpdateDownloadInGrid(dl);
            // Called after the repaint so that a service dropped by the cookies prompt is rebuilt
            // before the item is queued again.
            EnsureDownloadService();
            // Transcribe-only items go back through EnqueueTranscribeOnlyAsync and all others
            // through the normal download queue. The returned task is not awaited.
            _ = dl.IsTranscribeOnly ? _downloadService?.EnqueueTranscribeOnlyAsync(dl) : _downloadService?.EnqueueDownloadAsync(dl);
            _toast?.ShowInfo(Strings.TranslateFormat("toast.retry_queued", Truncate(dl.Title, 40)));
            Log($"[REINTENTO] {dl.Title}");
        }

        /// <summary>
        /// Tallies the items into three groups. Cancelling counts as active, while Error, Cancelled
        /// and any other state are left out of every group.
        /// </summary>
        private void UpdateStatusCounter()
        {
            int active = 0, queuing = 0, completed = 0;
            foreach (var d in _downloads)
            {
                switch (d.Status)
                {
                    case DownloadStatus.Downloading:
                    case DownloadStatus.Converting:
                    case DownloadStatus.Transcribing:
                    case DownloadStatus.Translating:
                    case DownloadStatus.Cancelling:
                        active++;
                        break;
                    case DownloadStatus.Queuing:
                        queuing++;
                        break;
                    case DownloadStatus.Completed:
                        completed++;
                        break;
                }
            }
            // Exceptions from updating the label or the button are ignored, so a counter refresh
            // never interrupts its caller.
            try
            {
                _statusCounterLabel.Text = Strings.TranslateFormat("status.counter", active, queuing, completed);
                // Enable the Stop-All button only when there's actually work
                // to cancel; otherwise it would be a permanent no-op target.
                if (_stopAllButton is not null)
                {
                    // For example, a single item still cancelling gives active = 1, so Stop All
                    // stays enabled until that item reaches a final state.
                    _stopAllButton.Enabled = (active + queuing) > 0;
                }
            }
            catch { }
        }

        // Centralised status-bar writer: updates the user-facing status label
        // and restarts the auto-clear timer.
        private void SetStatusMessage(string msg)
        {
            // Stopping and then starting the timer restarts its full interval, so each new message
            // stays visible for the whole period.
            _statusLabel.Text = msg;
            _statusMessageClearTimer?.Stop();
            _statusMessageClearTimer?.Start();
        }

        /// <summary>
        /// A positive percentage always wins. Otherwise an active item with a non-empty Phase shows
        /// a spinner frame, and every other case shows the percentage text, for example "0.0%".
        /// </summary>
        private static string ProgressCellText(DownloadItem dl)
        {
            // When a real percentage is known, show it regardless of the phase.
            // Otherwise we fall back to an animated spinner during active work
            // so the user can tell the app isn't frozen.
            if (dl.ProgressPercent > 0) return $"{dl.ProgressPercent:F1}%";
            switch (dl.Status)
            {
                case DownloadStatus.Queuing:
                case DownloadStatus.Downloading:
                case DownloadStatus.Transcribing:
                case DownloadStatus.Translating:
                case DownloadStatus.Converting:
                    if (!string.IsNullOrEmpty(dl.Phase))
                    {
                        // Use the clock to drive the spinner rather than a counter,
                        // so the animation persists across log repaints.
                        return _spinChars[(int)((DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond / 120) % _spinChars.Length)].ToString();
                    }
                    break;
            }
            return $"{dl.ProgressPercent:F1}%";
        }

        /// <summary>
        /// Finds the item's row by comparing Tag by reference and stops at the first match. If no
        /// row holds the item, nothing is changed.
        /// </summary>
        private void UpdateDownloadInGrid(DownloadItem dl)
        {
            foreach (DataGridViewRow row in _downloadGrid.Rows)
            {
                if (row.Tag == dl)
                {
                    row.Cells["Status"].Value = dl.StatusText;
                    row.Cells["Progress"].Value = ProgressCellText(dl);
                    row.Cells["Speed"].Value = dl.SpeedText;
                    row.Cells["ETA"].Value = dl.ETA;
                    row.Cells["Size"].Value = dl.FileSizeText;

                    // Update row color based on status — Converting/
                    // Transcribing/Translating included, so the user can visually see the
                    // row transition across the pipeline phases.
                    var style = row.DefaultCellStyle;
                    // Each pipeline phase has its own row colour. Any state not listed, such as a
                    // newly added one, falls back to white.
                    switch (dl.Status)
                    {
                        case DownloadStatus.Completed:
                            style.BackColor = Color.FromArgb(200, 255, 200);
                            break;
                        case DownloadStatus.Error:
                            style.BackColor = Color.FromArgb(255, 200, 200);
                            break;
                        case DownloadStatus.Cancelled:
                            style.BackColor = Color.FromArgb(230, 230, 230);
                            break;
                        case DownloadStatus.Cancelling:
                            style.BackColor = Color.FromArgb(210, 210, 210);
                            break;
                        case DownloadStatus.Downloading:
                            style.BackColor = Color.FromArgb(225, 240, 255);
                            break;
                        case DownloadStatus.Converting:
                            style.BackColor = Color.FromArgb(235, 225, 250);
                            break;
                        case DownloadStatus.Transcribing:
                            style.BackColor = Color.FromArgb(255, 235, 210);
                            break;
                        case DownloadStatus.Translating:
                            style.BackColor = Color.FromArgb(255, 250, 200);
                            break;
                        default:
                            style.BackColor = Color.White;
                            break;
                    }

                    // The Status cell's tooltip holds the error message only while the item is in
                    // Error. In any other state it is cleared.
                    row.Cells["Status"].ToolTipText = dl.Status == DownloadStatus.Error ? dl.ErrorMessage ?? "" : "";
                    UpdateActionCell(row, dl);
                    break;
                }
            }
        }

        /// <summary>
        /// Repaints every row that holds a DownloadItem on each call, so spinner frames advance
        /// even when no event arrives. Rows without an item in Tag are skipped.
        /// </summary>
        private void RefreshDownloadGrid()
        {
            // The counter is refreshed first, so the Stop All button state matches the same pass
            // over _downloads.
            UpdateStatusCounter();
            foreach (DataGridViewRow row in _downloadGrid.Rows)
            {
                if (row.Tag is DownloadItem dl)
                {
                    row.Cells["Status"].Value = dl.StatusText;
                    row.Cells["Progress"].Value = ProgressCellText(dl); // spinner during transcribe/translate
                    row.Cells["Speed"].Value = dl.SpeedText;
                    row.Cells["ETA"].Value = dl.ETA;
                    row.Cells["Size"].Value = dl.FileSizeText;
                    // Same color logic as UpdateDownloadInGrid.
                    var style = row.DefaultCellStyle;
                    switch (dl.Status)
                    {
                        case DownloadStatus.Completed:   style.BackColor = Color.FromArgb(200, 255, 200); break;
                        case DownloadStatus.Error:       style.BackColor = Color.FromArgb(255, 200, 200); break;
                        case DownloadStatus.Cancelled:   style.BackColor = Color.FromArgb(230, 230, 230); break;
                        case DownloadStatus.Cancelling:  style.BackColor = Color.FromArgb(210, 210, 210); break;
                        case DownloadStatus.Downloading: style.BackColor = Color.FromArgb(225, 240, 255); break;
                        case DownloadStatus.Converting:  style.BackColor = Color.FromArgb(235, 225, 250); break;
                        case DownloadStatus.Transcribing: style.BackColor = Color.FromArgb(255, 235, 210); break;
                        case DownloadStatus.Translating: style.BackColor = Color.FromArgb(255, 250, 200); break;
                        default:                         style.BackColor = Color.White; break;
                    }
                    row.Cells["Status"].ToolTipText = dl.Status == DownloadStatus.Error ? dl.ErrorMessage ?? "" : "";
                    UpdateActionCell(row, dl);
                }
            }
        }

        /// <summary>
        /// Acts on the first selected row only, and only when its output file exists on disk. The
        /// shell then opens the file with its associated application.
        /// </summary>
        private void OnOpenDownloadedFile(object? sender, EventArgs e)
        {
            var dl = GetSelectedDownload();
            if (dl == null || string.IsNullOrEmpty(dl.OutputPath)) return;
            if (!File.Exists(dl.OutputPath)) return;
            try
            {
                var psi = new ProcessStartInfo(dl.OutputPath)
                {
                    UseShellExecute = true
                };
                Process.Start(ForDesktop(psi, dl.OutputPath));
            }
            catch (Exception ex)
            {
                Log($"[ERROR] No se pudo abrir archivo: {ex.Message}");
            }
        }

        /// <summary>
        /// Tries three targets in turn. If the output file exists, Explorer opens with that file
        /// selected; otherwise it opens the file's folder, then the configured output folder, and
        /// if neither exists it only logs.
        /// </summary>
        private void RevealInExplorer(DownloadItem dl)
        {
            try
            {
                if (!string.IsNullOrEmpty(dl.OutputPath) && File.Exists(dl.OutputPath))
                {
                    var psi = new ProcessStartInfo
                    {
                        FileName = "explorer.exe",
                        Arguments = "/select,\"" + dl.OutputPath + "\"",
                        UseShellExecute = false,
                    };
                    Log($"[DBLCLK] Lanzando: explorer.exe {psi.Arguments}");
                    Process.Start(ForDesktop(psi, Path.GetDirectoryName(dl.OutputPath)!));
                    return;
                }
                // Also covers an empty OutputPath, in which case the configured output folder is
                // used directly.
                var dir = !string.IsNullOrEmpty(dl.OutputPath) ? Path.GetDirectoryName(dl.OutputPath) : null;
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir))
                    dir = _settings.OutputDirectory;
                if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir))
                {
                    Log($"[DBLCLK] Fichero no existe; abriendo carpeta '{dir}'");
                    Process.Start(ForDesktop(new ProcessStartInfo
                    {
                        FileName = "explorer.exe",
                        Arguments = "\"" + dir + "\"",
                        UseShellExecute = false,
                    }, dir));
                }
                else
                {
                    Log("[DBLCLK] No hay ruta válida ni carpeta de salida.");
                }
            }
            catch (Exception ex)
            {
                Log($"[ERROR] No se pudo abrir Explorer: {ex.Message}");
            }
        }

        private void OnOpenDownloadFolder(object? sender, EventArgs e)
        {
            // Path.GetDirectoryName returns null for a null path, so an item with no output path
            // falls back to the configured output folder.
            var dl = GetSelectedDownload();
            if (dl == null) return;
            var dir = Path.GetDirectoryName(dl.OutputPath);
            if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir))
                dir = _settings.OutputDirectory;
            // Logs instead of starting Explorer when neither folder exists yet, for example before
            // the first download has created one.
            if (string.IsNullOrWhiteSpace(dir) || !Directory.Exists(dir))
            {
                Log("[INFO] Carpeta de salida no disponible aún.");
                return;
            }
            try
            {
                Process.Start(ForDesktop(new ProcessStartInfo("explorer.exe", dir) { UseShellExecute = true }, dir));
            }
            catch (Exception ex) { Log($"[ERROR] No se pudo abrir carpeta: {ex.Message}"); }
        }

        /// <summary>
        /// Ignores items that are already cancelling or in a final state, so repeated clicks do not
        /// log or signal twice. Unlike Stop All, it does not touch DiscardPartials.
        /// </summary>
        private void CancelDownloadItem(DownloadItem dl)
        {
            if (dl.Status == DownloadStatus.Cancelling ||
                dl.Status == DownloadStatus.Completed ||
                dl.Status == DownloadStatus.Cancelled ||
                dl.Status == DownloadStatus.Error)
                return;

            dl.Status = DownloadStatus.Cancelling;
            dl.Phase = Strings.Translate("phase.cancelling");
            UpdateDownloadInGrid(dl);
            _downloadService?.CancelDownload(dl);
            // Any exception from the token is ignored. By this point the row and the service have
            // already been updated.
            try { dl.Cts?.Cancel(); } catch { }
            Log($"[CANCELANDO] {dl.Title}");
        }

        private void OnCancelDownload(object? sender, EventArgs e)
        {
            // Applies the same state check to every selected row, so a mixed selection cancels
            // only the active items.
            foreach (DataGridViewRow row in _downloadGrid.SelectedRows)
            {
                if (row.Tag is DownloadItem dl)
                    CancelDownloadItem(dl);
            }
        }

        private void OnRetryDownload(object? sender, EventArgs e)
        {
            // Bulk retry: apply RetryDownload to every selected row
            // that is in Error/Cancelled state, falling back to the single
            // GetSelectedDownload if nothing qualifies.
            var rows = _downloadGrid.SelectedRows.Cast<DataGridViewRow>()
                .Select(r => r.Tag as DownloadItem)
                .Where(d => d?.Status is DownloadStatus.Error or DownloadStatus.Cancelled)
                .ToList();

            // When no selected row is in Error or Cancelled, the first selected item is retried
            // whatever its status.
            if (rows.Count == 0)
            {
                // Nothing retry-able selected; try whatever's currently selected
                // so the action still feels responsive.
                var single = GetSelectedDownload();
                if (single != null) rows.Add(single);
            }

            foreach (var dl in rows)
            {
                RetryDownload(dl);
            }
        }

        // One-shot re-transcribe from the context menu without
        // disturbing the global "Transcribir audio" toggle. If the selected
        // row has a local file (AudioPath, falling back to OutputPath), we
        // skip the re-download and go straight to transcription. Prompts for
        // source + target language.
        private async void OnRetranscribeWithLanguages(object? sender, EventArgs e)
        {
            // Uses AudioPath when it is set and OutputPath otherwise. The file must exist, because
            // this path never downloads anything again.
            var dl = GetSelectedDownload();
            if (dl == null) return;

            string? source = !string.IsNullOrEmpty(dl.AudioPath) ? dl.AudioPath : dl.OutputPath;
            if (string.IsNullOrEmpty(source) || !File.Exists(source))
            {
                // No local file: we'd have to re-download, which isn't supported here.
                _toast?.ShowWarning(Strings.Translate("error.no_local_file"));
                return;
            }

            var (src, tgt) = ShowTranscribeLanguageDialog();
            // A null source means the dialog was cancelled.
            if (src == null) return; // cancel

            // Async: guard with modal progress if the translator isn't loaded.
            if (!string.IsNullOrEmpty(tgt) && !string.Equals(tgt, src, StringComparison.OrdinalIgnoreCase) && !string.Equals(tgt, "auto", StringComparison.OrdinalIgnoreCase))
            {
                if (!await EnsureTranslatorReadyInteractiveAsync()) return;
            }

            EnsureDownloadService();
            // A new transcribe-only item is queued, and the selected item is left as it is. "auto"
            // becomes a null source, and an empty or "auto" target becomes null, which means no
            // translation.
            var newDl = new DownloadItem
            {
                Title = "📝 " + Path.GetFileName(source),
                OutputPath = source,
                Format = "transcribe",
                Quality = "audio",
                TranscribeAudio = true,
                IsTranscribeOnly = true,
                SourceLanguage = string.Equals(src, "auto", StringComparison.OrdinalIgnoreCase) ? null : src,
                TargetLanguage = string.IsNullOrEmpty(tgt) || string.Equals(tgt, "auto", StringComparison.OrdinalIgnoreCase) ? null : tgt,
            };
            _downloads.Add(newDl);
            AddDownloadToGrid(newDl);
            _ = _downloadService!.EnqueueTranscribeOnlyAsync(newDl);
            // When no target was picked, the log shows "igual".
            Log($"[COLA] Re-transcripción encolada: origen={src}, destino={tgt ?? "igual"}");
        }

        // ----- Translate an existing subtitle file -----
        // Unlike "Re-transcribe", this doesn't re-run transcription. It takes
        // the subtitle file already sitting on disk next to the selected
        // download and runs just the translation leg through DownloadService.
        private async void OnTranslateExisting(object? sender, EventArgs e)
        {
            var dl = GetSelectedDownload();
            if (dl == null) return;

            // The subtitle sits next to the sanitized base of AudioPath,
            // falling back to OutputPath.
            string? audioPath = !string.IsNullOrEmpty(dl.AudioPath) ? dl.AudioPath : null;
            // Only srcPath being non-empty is checked here. The existence check that follows
            // applies to the derived .srt file.
            string? srcPath = audioPath ?? dl.OutputPath;
            if (string.IsNullOrEmpty(srcPath))
            {
                _toast?.ShowWarning(Strings.Translate("msg.no_local_file"));
                return;
            }

            // The subtitle path is the sanitized base of the source plus ".srt", matching where
            // the transcription step places its sidecar.
            var srtPath = WhisperService.SanitizeWhisperBase(srcPath) + ".srt";
            if (!File.Exists(srtPath))
            {
                _toast?.ShowWarning(Strings.Translate("msg.no_srt"));
                return;
            }

            var (src, tgt) = ShowTranscribeLanguageDialog();
            if (src == null) return;
            // Translation needs a concrete target. An empty or "auto" target ends the handler
            // quietly.
            if (string.IsNullOrEmpty(tgt) || string.Equals(tgt, "auto", StringComparison.OrdinalIgnoreCase))
                return;

            // Run the same EnsureTranslatorReadyInteractiveAsync gate as
            // "Retranscribir con idiomas" so a cold translator shows the
            // download dialog first.
            if (!await EnsureTranslatorReadyInteractiveAsync()) return;

            EnsureDownloadService();
            var newDl = new DownloadItem
            {
                Title = "🌐 " + Path.GetFileName(srtPath) + " → " + tgt,
                OutputPath = srcPath,
                Format = "translate",
                Quality = "audio",
                TranscribeAudio = false,
                IsTranscribeOnly = true,
                SourceLanguage = string.Equals(src, "auto", StringComparison.OrdinalIgnoreCase) ? "en" : src,
                TargetLanguage = tgt,
                // Skip transcription entirely — translate the existing sidecar.
                SubtitlePath = srtPath,
            };
            // The token source is created here and its token is passed to the queue, so the cancel
            // paths that call dl.Cts can stop this item.
            newDl.Cts = new CancellationTokenSource();
            _downloads.Add(newDl);
            AddDownloadToGrid(newDl);
            var cts = newDl.Cts;
            // Queued from a thread-pool task and never awaited. Any exception it throws is
            // swallowed inside the task.
            _ = Task.Run(async () =>
            {
                try
                {
                    await _downloadService!.EnqueueTranscribeOnlyAsync(newDl, cts.Token);
                }
                catch { }
            });
        }

        /// <summary>
        /// Returns the first selected row's item, or null when nothing is selected or that row's
        /// Tag is not a DownloadItem.
        /// </summary>
        private DownloadItem? GetSelectedDownload()
        {
            if (_downloadGrid.SelectedRows.Count == 0) return null;
            return _downloadGrid.SelectedRows[0].Tag as DownloadItem;
        }

        private void OnRemoveSelectedDownload(object? sender, EventArgs e)
        {
            // The selection is copied to a list first, because removing rows while looping over
            // SelectedRows would change the collection during the loop.
            foreach (DataGridViewRow row in _downloadGrid.SelectedRows.Cast<DataGridViewRow>().ToList())
            {
                if (row.Tag is DownloadItem dl)
                {
                    // Active and cancelling items are told to cancel before they are removed from
                    // the list and disposed. Dispose exceptions are ignored so the row is still
                    // removed.
                    if (dl.Status == DownloadStatus.Queuing || dl.Status == DownloadStatus.Downloading
                        || dl.Status == DownloadStatus.Converting || dl.Status == DownloadStatus.Transcribing
                        || dl.Status == DownloadStatus.Translating || dl.Status == DownloadStatus.Cancelling)
                    {
                        try { dl.Cts?.Cancel(); } catch { }
                        _downloadService?.CancelDownload(dl);
                    }
                    _downloads.Remove(dl);
                    try { dl.Dispose(); } catch { }
                }
                // Removes the row even when its Tag holds no DownloadItem.
                _downloadGrid.Rows.Remove(row);
            }
        }

        private void ClearCompletedDownloads()
        {
            // Collects the rows in a final state into a separate list before any row is removed.
            var toRemove = _downloadGrid.Rows.Cast<DataGridViewRow>()
                .Where(r => r.Tag is DownloadItem dl &&
                    (dl.Status == DownloadStatus.Completed || dl.Status == DownloadStatus.Cancelled || dl.Status == DownloadStatus.Error))
                .ToList();

            foreach (var row in toRemove)
            {
                if (row.Tag is DownloadItem dl)
                {
                    _downloads.Remove(dl);
                    try { dl.Dispose(); } catch { }
                }
                _downloadGrid.Rows.Remove(row);
            }

            // Logs only when something was removed, so clearing an empty list leaves no log line.
            if (toRemove.Count > 0)
            {
                Log($"[LIMPIEZA] {toRemove.Count} descarga(s) finalizadas eliminada(s)");
            }
        }
    }
}
