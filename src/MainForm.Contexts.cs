/*
 * Nested helper classes of the main form hold the state for background work (an ONNX translator
 * model download, one browser tab's WebView2 events, one subtitle translation) and post most of
 * their results onto the UI thread with BeginInvoke before touching the grid, the log or controls.
 * Each context keeps a reference to the owning form and to the item or tab it reports on.
 * Callbacks are cached in delegate fields with ??=, so one delegate instance is reused across
 * calls. Progress is written onto a DownloadItem, and then the form refreshes that item's grid
 * row. The file also holds the transcription entry point that queues files into the download
 * service, a wrapper for fire-and-forget async actions, and the process entry point, which either
 * runs a CLI command or loads the saved UI language and shows the form.
 */
using MideVio.Models;
using MideVio.Services;
using Microsoft.Web.WebView2.Core;

namespace MideVio
{
    public partial class MainForm : Form
    {
        private sealed partial class DownloadContext
        {
            /// <summary>
            /// Awaits the model download, then posts exactly one of three UI-thread handlers:
            /// completed, cancelled or error. Cancelling Download.Cts surfaces as
            /// OperationCanceledException, so the item ends as Cancelled rather than Error.
            /// </summary>
            internal async Task StartEnsureModelAsync()
            {
                try
                {
                    var translator = TranslationService.Instance;

                    // ??= stores the method-group delegate in the field on first use, so later
                    // calls pass the same instance instead of allocating a new one.
                    await translator.EnsureModelAsync(Host._settings,
                        OnMessage ??= PostLog,
                        "onnx",
                        OnProgress ??= PostProgress,
                        Download.Cts.Token);

                    Host.BeginInvoke(OnCompleted ??= OnDownloadCompleted);
                }
                catch (OperationCanceledException)
                {
                    Host.BeginInvoke(OnCancelled ??= OnDownloadCancelled);
                }
                catch (Exception ex)
                {
                    // The error path captures the exception in the closure, so the status, the
                    // elapsed timer and the grid row are all changed on the UI thread.
                    Host.BeginInvoke(new Action(() =>
                    {
                        Download.Status = DownloadStatus.Error;
                        Download.ErrorMessage = ex.Message;
                        Download.StopElapsed();
                        Host.UpdateDownloadInGrid(Download);
                        refreshUi?.Invoke();
                        Host.Log($"[translator] descarga ONNX falló: {ex.Message}");
                    }));
                }
            }

            internal void PostLog(string line)
            {
                Host.BeginInvoke(new Action(() => Host.Log(line)));
            }

            internal void PostProgress(string phase, int pct)
            {
                Host.BeginInvoke(new Action(() =>
                {
                    Download.Phase = phase;
                    // Progress arrives as a percentage but is stored in DownloadedBytes, clamped
                    // to 0..100; for example 130 becomes 100 and -5 becomes 0.
                    Download.DownloadedBytes = Math.Clamp(pct, 0, 100);
                    Host.UpdateDownloadInGrid(Download);
                }));
            }

            internal void OnDownloadCompleted()
            {
                Download.MarkCompleted();
                Host.UpdateDownloadInGrid(Download);
                refreshUi?.Invoke();
                Host.Log("[translator] modelo NLLB ONNX listo");
            }

            internal void OnDownloadCancelled()
            {
                Download.Status = DownloadStatus.Cancelled;
                Download.StopElapsed();
                Host.UpdateDownloadInGrid(Download);
                refreshUi?.Invoke();
            }
        }

        private sealed class BrowserTabContext
        {
            public MainForm Owner = null!;
            public Microsoft.Web.WebView2.WinForms.WebView2 webView = null!;
            public TabPage tabPage = null!;
            public Action? NavButtonsUpdater;
            public Action? StatusUpdater;
            public Action? TitleUpdater;

            internal void OnMediaDetected(DetectedMedia media)
            {
                Owner.BeginInvoke(new Action(() => Owner.AddMediaToList(media)));
            }

            internal void OnMediaUpdated(DetectedMedia media)
            {
                Owner.BeginInvoke(new Action(() => Owner.UpdateMediaInList(media)));
            }

            internal void OnLog(string msg)
            {
                Owner.BeginInvoke(new Action(() => Owner.Log(msg)));
            }

            /// <summary>
            /// The detector is found by the WebView's position in _webViews, which is indexed in
            /// step with _detectors. The bounds check skips the clear when the view is not found
            /// (idx -1) or has no matching detector.
            /// </summary>
            internal void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
            {
                // Clear detector for this tab
                int idx = Owner._webViews.IndexOf(webView);
                if (idx >= 0 && idx < Owner._detectors.Count)
                    Owner._detectors[idx].Clear();

                Owner.BeginInvoke(new Action(() =>
                {
                    // The shared media list is cleared only when the navigating tab is the
                    // selected one, and the check runs on the UI thread.
                    if (Owner._browserTabs.SelectedIndex == idx)
                        Owner.ClearMediaList();
                }));
            }

            internal void OnSourceChanged(object? sender, object e)
            {
                // The scan is started without awaiting it, so the nav-button update is posted
                // right away.
                _ = Owner.AutoScanTabAsync(webView);
                Owner.BeginInvoke(NavButtonsUpdater ??= UpdateNavButtons);
            }

            internal void UpdateNavButtons()
            {
                // Only the active tab drives the shared back and forward buttons, so background
                // tabs return early. A null CoreWebView2 leaves both buttons disabled.
                if (webView != Owner.CurrentWebView()) return;
                Owner._backButton.Enabled = webView.CoreWebView2?.CanGoBack ?? false;
                Owner._forwardButton.Enabled = webView.CoreWebView2?.CanGoForward ?? false;
            }

            internal async void OnContentLoading(object? sender, CoreWebView2ContentLoadingEventArgs e)
            {
                // The same script is injected here, when content starts loading, and again after
                // navigation completes. Any exception is swallowed, because an exception escaping
                // an async void handler would be rethrown on the synchronization context.
                try { await webView.CoreWebView2.ExecuteScriptAsync(AdBlockScript); }
                catch { }
            }

            internal async void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
            {
                Owner.BeginInvoke(StatusUpdater ??= UpdateStatusAfterLoad);

                try { await webView.CoreWebView2.ExecuteScriptAsync(AdBlockScript); }
                catch { }

                _ = Owner.AutoScanTabAsync(webView);
            }

            internal void UpdateStatusAfterLoad()
            {
                var url = webView.Source?.ToString() ?? "";
                if (webView == Owner.CurrentWebView()) Owner._urlBar.Text = url;
                // The URL in the status text is cut to 100 characters plus "..."; for example, a
                // 150-character URL shows its first 100 characters followed by "...". The URL bar
                // is only rewritten for the active tab.
                Owner.SetStatusMessage(Strings.TranslateFormat("status.loaded", url.Length > 100 ? url[..100] + "..." : url));
                tabPage.Text = GetPageTitle(webView);
            }

            internal void OnDocumentTitleChanged(object? sender, object e)
            {
                Owner.BeginInvoke(TitleUpdater ??= UpdateTabTitle);
            }

            internal void UpdateTabTitle()
            {
                tabPage.Text = GetPageTitle(webView);
            }

            internal void OnNewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
            {
                // Marking the request handled stops WebView2 from opening its own popup window;
                // the target URI opens as a new tab of this form instead.
                e.Handled = true;
                Owner.AddBrowserTab(e.Uri);
            }
        }

        /// <summary>
        /// Carries one subtitle file's translation: the item whose row shows progress, the source
        /// path, the target language code and the token that cancels the work.
        /// </summary>
        private sealed class SrtTranslationContext
        {
            public DownloadItem item = null!;
            public string srtPath = null!;
            public string tgt = null!;
            public MainForm Owner = null!;
            public CancellationTokenSource cts = null!;
            public Action? GridRefresher;
            public Action? IdleRefresher;
            public Action<int, int>? ProgressReporter;
            public Action? PhaseRefresher;
            public Action<string>? LineLogger;
            public Action? CancelHandler;

            internal async Task StartTranslateAsync()
            {
                try
                {
                    // TotalBytes is set to 100, so DownloadedBytes works as a percentage for the
                    // grid.
                    item.Status = DownloadStatus.Translating;
                    item.TotalBytes = 100;
                    item.DownloadedBytes = 0;
                    item.RestartElapsed();

                    // Example: srtPath C:\v\movie.srt with tgt "es" gives basePath C:\v\movie, and
                    // the outputs C:\v\movie.es.srt and C:\v\movie.es.txt, written beside the
                    // source.
                    string basePath = Path.Combine(Path.GetDirectoryName(srtPath)!, Path.GetFileNameWithoutExtension(srtPath));
                    string outSrt = basePath + "." + tgt + ".srt";
                    string outTxt = basePath + "." + tgt + ".txt";
                    bool phaseSet = false;
                    DateTime tStart = DateTime.UtcNow;

                    // Until the first phase callback arrives, the timer refreshes the phase once
                    // per second with the elapsed loading time, e.g. "(3s)" after three seconds.
                    // After phaseSet turns true, each tick returns at once. The using statement
                    // disposes the timer when the method leaves the try block.
                    using var timer = new System.Threading.Timer(state =>
                    {
                        if (phaseSet) return;
                        int secs = (int)(DateTime.UtcNow - tStart).TotalSeconds;
                        item.Phase = $"{Strings.Translate("phase.translate_loading")} ({secs}s)";
                        Owner.BeginInvoke(GridRefresher ??= RefreshGrid);
                    }, null, 1000, 1000);

                    await TranslationService.Instance.TranslateSrtAsync(
                        item.SourceLanguage, tgt, srtPath, outSrt, outTxt,
                        ProgressReporter ??= ReportProgress,
                        (phase, pct) =>
                        {
                            phaseSet = true;
                            // For example, phase "x" with pct 40 shows "x (40%)", while pct 0
                            // shows just "x".
                            item.Phase = pct > 0 ? $"{phase} ({pct}%)" : phase;
                            Owner.BeginInvoke(PhaseRefresher ??= RefreshGridForPhase);
                        },
                        LineLogger ??= PostLog,
                        cts.Token);

                    // The output paths are recorded on the item only after the translation
                    // finishes without throwing.
                    item.TranslationSrtPath = outSrt;
                    item.TranslationTxtPath = outTxt;
                    item.MarkCompleted();
                    Owner.BeginInvoke(new Action(() =>
                    {
                        Owner.UpdateDownloadInGrid(item);
                        Owner.Log("[OK] Traducción: " + outSrt);
                    }));
                }
                catch (OperationCanceledException)
                {
                    // The item's fields are updated on the worker thread; only the grid refresh
                    // and the log line are posted to the UI thread.
                    item.Status = DownloadStatus.Cancelled;
                    item.StopElapsed();
                    Owner.BeginInvoke(CancelHandler ??= OnCancelled);
                }
                catch (Exception ex)
                {
                    item.Status = DownloadStatus.Error;
                    item.ErrorMessage = ex.Message;
                    item.StopElapsed();
                    Owner.BeginInvoke(new Action(() =>
                    {
                        Owner.UpdateDownloadInGrid(item);
                        Owner.Log("[ERROR] Traducción: " + ex.Message);
                    }));
                }
            }

            internal void RefreshGrid()
            {
                Owner.UpdateDownloadInGrid(item);
            }

            internal void ReportProgress(int done, int total)
            {
                // A total of 0 is skipped, which avoids dividing by zero.
                if (total > 0)
                {
                    // The 100d literal forces floating-point division before the cast truncates;
                    // for example, done 3 of total 8 gives 37.5, stored as 37. In integer math,
                    // 3/8 would be 0.
                    item.DownloadedBytes = (long)(100d * done / total);
                    Owner.BeginInvoke(new Action(RefreshGridAfterProgress));
                }
            }

            internal void RefreshGridAfterProgress()
            {
                Owner.UpdateDownloadInGrid(item);
            }

            internal void RefreshGridForPhase()
            {
                Owner.UpdateDownloadInGrid(item);
            }

            internal void PostLog(string line)
            {
                Owner.BeginInvoke(new Action(() => Owner.Log(line)));
            }

            internal void OnCancelled()
            {
                Owner.UpdateDownloadInGrid(item);
                Owner.Log("[CANCELADO] Traducción cancelada.");
            }
        }

        /// <summary>Pregunta por idiomas y lanza la transcripción fuera de la UI.</summary>
        private async void TranscribeFiles()
        {
            // Several audio or video files can be picked at once; all of them share one language
            // choice.
            using var dlg = new OpenFileDialog
            {
                Title = Strings.Translate("transcribe.dialog.title"),
                Multiselect = true,
                Filter = Strings.Translate("transcribe.dialog.filter"),
            };
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            string[] files = dlg.FileNames;

            (string? srcLang, string? tgtLang) = ShowTranscribeLanguageDialog();
            if (srcLang is null) return; // el usuario canceló

            // Whisper is installed first if missing; the size figures shown depend on the variant,
            // with 547 for any variant not listed. The OpenRouter transcribe backend runs remotely,
            // so no local install is offered.
            if (_settings.TranscribeBackend != "openrouter" && !WhisperService.Instance.IsReady(_settings.WhisperModelVariant))
            {
                var r = MessageBox.Show(this,
                    Strings.TranslateFormat("dlg.whisper_install.msg",
                        _settings.WhisperModelVariant switch
                        {
                            "q8_0" => 874,
                            "f16" => 1600,
                            _ => 547,
                        }),
                    Strings.Translate("dlg.whisper_install.title"),
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question);
                // Declining the install, cancelling it or a failed install aborts the whole batch
                // before anything is queued.
                if (r != DialogResult.Yes) return;
                try { await InstallWhisperInteractiveAsync(_settings.WhisperModelVariant); }
                catch (OperationCanceledException) { return; }
                catch (Exception ex) { _toast?.ShowError($"Whisper: {ex.Message}"); return; }
            }

            // Si hay que traducir a otro idioma, asegurar el traductor
            // antes de lanzar la transcripción.
            if (!string.IsNullOrEmpty(tgtLang)
                && !string.Equals(tgtLang, srcLang, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(tgtLang, "auto", StringComparison.OrdinalIgnoreCase))
            {
                if (!await EnsureTranslatorReadyInteractiveAsync()) return; // el usuario canceló
            }

            // Each file becomes its own transcribe-only item. It is added to _downloads and shown
            // in the grid before it is queued.
            EnsureDownloadService();
            foreach (string path in files)
            {
                var dl = new DownloadItem
                {
                    Title = "📝 " + Path.GetFileName(path),
                    OutputPath = path,
                    Format = "transcribe", Quality = "audio",
                    TranscribeAudio = true,
                    IsTranscribeOnly = true,
                    SourceLanguage = string.Equals(srcLang, "auto", StringComparison.OrdinalIgnoreCase)
                        ? null : srcLang,
                    TargetLanguage = string.IsNullOrEmpty(tgtLang)
                        || string.Equals(tgtLang, "auto", StringComparison.OrdinalIgnoreCase)
                        ? null : tgtLang,
                };
                _downloads.Add(dl);
                AddDownloadToGrid(dl);
                // The returned task is not awaited and gets no token, so the loop queues each file
                // without waiting for earlier ones.
                _downloadService.EnqueueTranscribeOnlyAsync(dl, CancellationToken.None);
                Log($"[COLA] Transcripción encolada: {Path.GetFileName(path)} (origen={srcLang ?? "auto"}, destino={tgtLang ?? "igual"})");
            }
        }

        // Ejecutar acción async con manejo de errores
        private async void SafeAsyncAction(Func<Task> action, string operationName)
        {
            // async void lets callers fire and forget. Exceptions thrown by action() before its
            // first await are also caught, since the call sits inside the try block.
            try
            {
                await action();
            }
            catch (OperationCanceledException)
            {
                // Normal cancellation, no hacer nada
            }
            catch (Exception ex)
            {
                // Failures other than cancellation are both logged and shown as an error toast
                // that names the operation.
                Log($"[ERROR] {operationName}: {ex.Message}");
                _toast?.ShowError(Strings.TranslateFormat("error.operation_failed", operationName, ex.Message));
            }
        }
    }

    internal static class Program
    {
        /// <summary>
        /// Windows Forms requires a single-threaded apartment for the UI thread.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            // Reading Instance forces the singleton to be created before any other work starts.
            _ = ProcessJobObject.Instance;
            // Modo CLI (sin ventana): si hay una subcomando/flag conocido como 1.er
            // argumento, ejecutarlo y salir SIN crear el Form.
            if (CliRunner.IsCliInvocation(args))
                Environment.Exit(CliRunner.RunAsync(args).GetAwaiter().GetResult());

            // Cargar el idioma guardado antes de inicializar la aplicación.
            try
            {
                // The saved layout supplies the UI language; an empty or missing value is passed
                // to SetFromString as null. If loading throws, the language comes from
                // Strings.Detect instead.
                var persister = new LayoutPersister();
                persister.Load();
                Strings.SetFromString(string.IsNullOrEmpty(persister.Language) ? null : persister.Language);
            }
            catch
            {
                Strings.Set(Strings.Detect());
            }

            // To customize application configuration such as set high DPI settings or default font,
            // see https://aka.ms/applicationconfiguration.
            ApplicationConfiguration.Initialize();
            // Runs the message loop until the main form closes.
            Application.Run(new MainForm());
        }
    }
}
