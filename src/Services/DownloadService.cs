using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using MideVio.Models;

namespace MideVio.Services;

/// <summary>
/// Cola de descargas: cada elemento espera un hueco (MaxConcurrentDownloads), se descarga con
/// tools/yt-dlp.exe (ffmpeg de tools/ffmpeg para unir y convertir), o se graba si es un directo
/// (RTMP con ffmpeg, WCS WebRTC con WcsWebrtcRecordDelegate), y después sigue con la
/// transcripción y la traducción si se pidieron. Los eventos llegan desde hilos de trabajo.
/// </summary>
internal sealed class DownloadService
{
    private static readonly string ToolsDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "tools");
    private static readonly Regex ProgressLine = new(@"^\[MVPROG\] (\S+) (\S+) (\S+) (\S+) (\S+)");
    private static readonly Regex FfmpegProgress = new(@"size=\s*(\d+)\s*[kK]i?B.*?time=\s*(\S+)");
    /// <summary>
    /// This is matched against yt-dlp's error text. When no ERROR line appeared, that text is the
    /// last stderr lines.
    /// </summary>
    private static readonly Regex CookiesFailure = new(@"cookie[s]? database|Failed to decrypt|could not find .* cookies|cookies from browser", RegexOptions.IgnoreCase);

    private readonly string _outputDirectory;
    private readonly string? _openRouterApiKey;
    private readonly string _openRouterModel;
    private readonly int _maxConcurrentDownloads;
    private readonly string? _cookiesFromBrowser;
    private readonly string _transcribeBackend;
    private readonly string _whisperModelVariant;
    private readonly string _whisperLanguage;
    private readonly string? _whisperBackendOverride;
    private readonly int _whisperGpuDevice;
    // Los huecos son de todo el programa: una cola recreada (ajustes guardados) cuenta las
    // descargas de la anterior que siguen en marcha.
    private static readonly SemaphoreSlim _slots = new(0);
    private static int _slotCount;
    private readonly SemaphoreSlim _transcribeLock = new(1, 1);
    private readonly ConcurrentDictionary<DownloadItem, Process> _running = new();
    // Orden de arranque de las descargas y momento de la última pregunta por las cookies.
    private long _sequence, _cookiesAskedAt;
    private readonly object _cookiesLock = new();

    public DownloadService(string outputDirectory, string? openRouterApiKey, string openRouterModel,
        int maxConcurrentDownloads, string? cookiesFromBrowser, string transcribeBackend,
        string whisperModelVariant, string whisperLanguage, string? whisperBackendOverride, int whisperGpuDevice)
    {
        _outputDirectory = outputDirectory;
        _openRouterApiKey = openRouterApiKey;
        _openRouterModel = openRouterModel;
        _maxConcurrentDownloads = Math.Max(1, maxConcurrentDownloads);
        _cookiesFromBrowser = string.IsNullOrWhiteSpace(cookiesFromBrowser) ? null : cookiesFromBrowser;
        _transcribeBackend = transcribeBackend;
        _whisperModelVariant = whisperModelVariant;
        _whisperLanguage = whisperLanguage;
        _whisperBackendOverride = whisperBackendOverride;
        _whisperGpuDevice = whisperGpuDevice;
        lock (_slots)
        {
            // The semaphore is static and starts empty, so only the difference from the previous
            // limit is added: going from 3 to 5 releases 2. The lock stops two queues built at the
            // same time from counting the same slots twice.
            if (_maxConcurrentDownloads > _slotCount) _slots.Release(_maxConcurrentDownloads - _slotCount);
            // Con un límite menor, los huecos sobrantes se retiran según van quedando libres.
            for (int i = _maxConcurrentDownloads; i < _slotCount; i++) _ = _slots.WaitAsync();
            // _slotCount holds the limit the pool is moving toward, not the number of slots free
            // right now.
            _slotCount = _maxConcurrentDownloads;
        }
    }

    /// <summary>Graba un directo WCS WebRTC: (handshake, salida, ct, log, progreso) → código de salida.</summary>
    public Func<Dictionary<string, string>?, string, CancellationToken, Action<string>, Action<string>, Task<int>>? WcsWebrtcRecordDelegate { get; set; }

    public event Action<DownloadItem?, string>? OnStatusChanged;
    public event Action<DownloadItem>? OnCompleted;
    public event Action<DownloadItem, string>? OnError;
    public event Action<DownloadItem, string>? OnWarning;
    public event Action<string>? OnCookiesUnavailable;

    /// <summary>Convierte un error de yt-dlp/ffmpeg en un texto para el usuario.</summary>
    public static string MapErrorToFriendly(string rawError)
    {
        string raw = rawError ?? "";
        bool Has(string s) => raw.IndexOf(s, StringComparison.OrdinalIgnoreCase) >= 0;
        if (Has("No space left on device")) return Strings.Translate("error.disk_full");
        if (Has("Permission denied") || Has("Access is denied")) return Strings.Translate("error.permission_denied");
        // Checks run in order and the first match wins. This cookies case comes before the 403 and
        // sign-in cases.
        if (Has("Could not copy") && Has("cookie")) return Strings.Translate("friendly.cookies_db");
        if (Has("HTTP Error 403") || Has("Forbidden")) return Strings.Translate("friendly.forbidden");
        if (Has("Sign in") || Has("login required") || Has("not a bot")) return Strings.Translate("friendly.sign_in");
        if (Has("JavaScript runtime") || Has("JS runtime")) return Strings.Translate("friendly.no_supported_js");
        if (Has("Unable to extract") || Has("Unsupported URL")) return Strings.Translate("friendly.unable_extract");
        if (Has("timed out") || Has("Timeout")) return Strings.Translate("friendly.timeout");
        if (Has("Connection refused") || Has("Network is unreachable") || Has("Name or service not known")
            || Has("getaddrinfo") || Has("Temporary failure in name resolution")) return Strings.Translate("friendly.network");
        // Sin un caso conocido: la primera línea, sin el prefijo ni la coletilla de "report this issue".
        var line = raw.Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0) ?? "";
        // 6 is the length of "ERROR:".
        if (line.StartsWith("ERROR:")) line = line.Substring(6).Trim();
        int tail = line.IndexOf("; please report", StringComparison.OrdinalIgnoreCase);
        // For example, "ERROR: clip: Video unavailable; please report this issue" becomes "clip:
        // Video unavailable". A line that starts with the marker is returned whole.
        return tail > 0 ? line.Substring(0, tail) : line;
    }

    /// <summary>Encola la descarga; espera un hueco libre si se alcanzó el límite de simultáneas.</summary>
    public async Task EnqueueDownloadAsync(DownloadItem item)
    {
        var ct = FreshToken(item);
        item.Status = DownloadStatus.Queuing;
        item.Phase = null;
        item.ErrorMessage = null;
        Status(item, "");
        try
        {
            // A cancellation while waiting never took a slot, so it returns before the finally
            // that releases one.
            await _slots.WaitAsync(ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            Cancelled(item);
            return;
        }

        bool finished = false;
        try
        {
            item.RestartElapsed();
            item.Status = DownloadStatus.Downloading;
            Directory.CreateDirectory(_outputDirectory);
            if (item.Format == "wcs-webrtc") await RecordWcsAsync(item, ct).ConfigureAwait(false);
            else if (item.IsStream) await RecordWithFfmpegAsync(item, ct).ConfigureAwait(false);
            else await DownloadWithYtDlpAsync(item, ct).ConfigureAwait(false);
            finished = true;
        }
        catch (OperationCanceledException) { Cancelled(item); }
        catch (Exception ex) { Fail(item, ex.Message); }
        finally
        {
            _running.TryRemove(item, out _);
            // The slot is released before transcription and translation, so post-processing never
            // holds a download slot. _transcribeLock puts those steps in series instead.
            _slots.Release();
        }
        // Fail or Cancelled has already reported the outcome. Only a finished download goes on to
        // post-processing or Complete.
        if (!finished) return;

        if (item.TranscribeAudio || !string.IsNullOrEmpty(item.TargetLanguage))
            await PostProcessAsync(item, ct).ConfigureAwait(false);
        else
            Complete(item);
    }

    /// <summary>
    /// Transcribe (y traduce, si hay TargetLanguage) el fichero local OutputPath, sin descargar.
    /// Con SubtitlePath sólo traduce ese .srt. Una transcripción cada vez.
    /// </summary>
    public async Task EnqueueTranscribeOnlyAsync(DownloadItem item, CancellationToken ct = default)
    {
        // A caller's token is kept. With the default token, the item's own CancellationTokenSource
        // is used, so CancelDownload can stop it.
        if (!ct.CanBeCanceled) ct = FreshToken(item);
        item.Status = DownloadStatus.Queuing;
        Status(item, "");
        try
        {
            await _transcribeLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                item.RestartElapsed();
                if (!string.IsNullOrEmpty(item.SubtitlePath))
                    await TranslateStepAsync(item, item.SubtitlePath!, ct).ConfigureAwait(false);
                else
                    await TranscribeStepsAsync(item, item.OutputPath ?? "", ct).ConfigureAwait(false);
            }
            finally { _transcribeLock.Release(); }
            Complete(item);
        }
        catch (OperationCanceledException) { Cancelled(item); }
        catch (Exception ex) { Fail(item, ex.Message); }
    }

    /// <summary>Transcribe un fichero local; con item, esa fila del grid sigue el progreso.</summary>
    public Task StartLocalTranscribe(string path, string? targetLanguage, string? sourceLanguage, DownloadItem? item = null)
    {
        item ??= new DownloadItem { Title = Path.GetFileName(path), MediaType = MediaType.Local };
        item.OutputPath = path;
        item.IsTranscribeOnly = true;
        item.TranscribeAudio = true;
        item.SourceLanguage = string.IsNullOrEmpty(sourceLanguage) || sourceLanguage == "auto" ? null : sourceLanguage;
        item.TargetLanguage = string.IsNullOrEmpty(targetLanguage) ? null : targetLanguage;
        return EnqueueTranscribeOnlyAsync(item);
    }

    /// <summary>Tras la descarga: transcripción del audio (o del fichero) y traducción.</summary>
    private async Task PostProcessAsync(DownloadItem item, CancellationToken ct)
    {
        try
        {
            await _transcribeLock.WaitAsync(ct).ConfigureAwait(false);
            try { await TranscribeStepsAsync(item, item.AudioPath ?? item.OutputPath ?? "", ct).ConfigureAwait(false); }
            finally { _transcribeLock.Release(); }
            Complete(item);
        }
        catch (OperationCanceledException) { Cancelled(item); }
        catch (Exception ex) { Fail(item, ex.Message); }
    }

    // ==================== Transcripción y traducción ====================

    private async Task TranscribeStepsAsync(DownloadItem item, string media, CancellationToken ct)
    {
        if (!File.Exists(media)) throw new FileNotFoundException(Strings.Translate("error.no_local_file"), media);
        var srt = await TranscribeAsync(item, media, ct).ConfigureAwait(false);
        // With no item language and Whisper set to "auto", the source is unknown and translation
        // always runs. It is skipped only when the target matches a known source, ignoring case.
        var source = item.SourceLanguage ?? (_whisperLanguage != "auto" ? _whisperLanguage : null);
        if (!string.IsNullOrEmpty(item.TargetLanguage) && !string.Equals(item.TargetLanguage, source, StringComparison.OrdinalIgnoreCase))
            await TranslateStepAsync(item, srt, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Pasa el medio a WAV de 16 kHz mono (ffmpeg) y lo transcribe con Whisper local o con
    /// OpenRouter; deja &lt;base&gt;.srt y &lt;base&gt;.txt junto al medio y devuelve el .srt.
    /// </summary>
    private async Task<string> TranscribeAsync(DownloadItem item, string media, CancellationToken ct)
    {
        var baseOut = WhisperService.SanitizeWhisperBase(media);
        var lang = item.SourceLanguage ?? _whisperLanguage;
        var tempDir = Path.Combine(Path.GetTempPath(), "MideVio");
        Directory.CreateDirectory(tempDir);
        // Each run gets a fresh name. The finally deletes the file whether the step succeeds,
        // fails or is cancelled.
        var wav = Path.Combine(tempDir, $"whisper-{Guid.NewGuid():N}.wav");
        try
        {
            item.Status = DownloadStatus.Transcribing;
            // During transcription and translation, TotalBytes is 100 and DownloadedBytes holds a
            // percentage.
            item.TotalBytes = 100;
            item.DownloadedBytes = 0;
            item.Phase = Strings.Translate("phase.prepare_wav");
            Status(item, item.Phase);
            var ffmpegErrors = new StringBuilder();
            int code = await RunAsync(item, Path.Combine(ToolsDir, "ffmpeg", "ffmpeg.exe"),
                new List<string> { "-hide_banner", "-loglevel", "error", "-nostdin", "-y", "-i", media, "-vn", "-ar", "16000", "-ac", "1", "-c:a", "pcm_s16le", wav },
                _ => { }, l => ffmpegErrors.AppendLine(l), ct).ConfigureAwait(false);
            if (code != 0) throw new InvalidOperationException("ffmpeg: " + ffmpegErrors.ToString().Trim());

            if (_transcribeBackend == "openrouter")
            {
                item.Phase = Strings.Translate("phase.transcribe");
                Status(item, item.Phase + " (OpenRouter)");
                var srtText = await OpenRouterTranscribeAsync(wav, lang, ct).ConfigureAwait(false);
                File.WriteAllText(baseOut + ".srt", srtText, new UTF8Encoding(false));
                File.WriteAllLines(baseOut + ".txt", SrtText(srtText), new UTF8Encoding(false));
            }
            else
            {
                var whisper = WhisperService.Instance;
                var engine = WhisperService.EnginePath();
                if (!whisper.IsReady(_whisperModelVariant) || engine == null)
                    throw new InvalidOperationException(Strings.Translate("phase.loading_whisper_model") + ": Whisper " + _whisperModelVariant + " no está instalado");
                item.Phase = Strings.Translate("phase.transcribe_local");
                Status(item, item.Phase);
                var args = new List<string> { "-m", WhisperService.ModelPath(_whisperModelVariant), "-f", wav, "-l", lang, "-of", baseOut, "-osrt", "-otxt", "-pp",
                    "-t", Math.Max(1, Environment.ProcessorCount - 1).ToString(CultureInfo.InvariantCulture) };
                if (whisper.InstalledBuild() == WhisperService.HwBackend.Cuda) args.AddRange(new[] { "-dev", _whisperGpuDevice.ToString(CultureInfo.InvariantCulture) });
                var errors = new StringBuilder();
                // Progress is parsed from both streams. Only stderr lines containing "error" are
                // kept for the exception message.
                code = await RunAsync(item, engine, args, l => ParseWhisperProgress(item, l), l =>
                {
                    ParseWhisperProgress(item, l);
                    if (l.IndexOf("error", StringComparison.OrdinalIgnoreCase) >= 0) errors.AppendLine(l);
                }, ct).ConfigureAwait(false);
                // Exit code 0 without the .srt is still a failure.
                if (code != 0 || !File.Exists(baseOut + ".srt"))
                    throw new InvalidOperationException("whisper: " + (errors.Length > 0 ? errors.ToString().Trim() : "código " + code));
            }
            item.DownloadedBytes = 100;
            Status(item, "[OK] " + baseOut + ".srt");
            return baseOut + ".srt";
        }
        finally
        {
            try { File.Delete(wav); } catch { }
        }
    }

    /// <summary>Línea de progreso de whisper.cpp: "... progress = 42%".</summary>
    internal static void ParseWhisperProgress(DownloadItem item, string line)
    {
        var m = Regex.Match(line, @"progress\s*=\s*(\d+)%");
        if (!m.Success) return;
        // Clamped so the percentage never goes past 100.
        item.DownloadedBytes = Math.Min(100, int.Parse(m.Groups[1].Value));
        item.Phase = $"{Strings.Translate("phase.transcribe_local")} ({item.DownloadedBytes}%)";
    }

    /// <summary>Transcripción por la API de chat de OpenRouter (audio en base64); la respuesta es un SRT.</summary>
    private async Task<string> OpenRouterTranscribeAsync(string wav, string lang, CancellationToken ct)
    {
        var prompt = "Transcribe this audio" + (lang == "auto" ? "" : " (language: " + lang + ")") +
                     ". Reply only with the transcription as SubRip (SRT) subtitles with timestamps.";
        var content = await Translation.OpenRouterTranslator.ChatAsync(new
        {
            model = _openRouterModel,
            messages = new object[]
            {
                new
                {
                    role = "user",
                    content = new object[]
                    {
                        new { type = "text", text = prompt },
                        new { type = "input_audio", input_audio = new { data = Convert.ToBase64String(File.ReadAllBytes(wav)), format = "wav" } },
                    },
                },
            },
        }, _openRouterApiKey ?? "", ct).ConfigureAwait(false) ?? "";
        // Algunos modelos envuelven el SRT en un bloque ```.
        return Regex.Replace(content.Trim(), @"^```[a-z]*\s*|\s*```$", "").Trim() + "\n";
    }

    /// <summary>Las líneas de texto de un SRT, sin números ni tiempos.</summary>
    private static IEnumerable<string> SrtText(string srt) =>
        srt.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0 && !l.Contains("-->") && !l.All(char.IsDigit));

    /// <summary>Traduce el .srt a &lt;base&gt;.&lt;tgt&gt;.srt/.txt con TranslationService.</summary>
    private async Task TranslateStepAsync(DownloadItem item, string srt, CancellationToken ct)
    {
        var tgt = item.TargetLanguage ?? throw new InvalidOperationException("falta el idioma de destino");
        // Unlike in TranscribeStepsAsync, an unknown source is passed to translation as "en".
        var src = item.SourceLanguage ?? (_whisperLanguage != "auto" ? _whisperLanguage : "en");
        // For C:\v\a.srt and target es, the outputs are C:\v\a.es.srt and C:\v\a.es.txt.
        var baseOut = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(srt))!, Path.GetFileNameWithoutExtension(srt));
        item.Status = DownloadStatus.Translating;
        item.TotalBytes = 100;
        item.DownloadedBytes = 0;
        item.Phase = Strings.TranslateFormat("phase.translate", tgt);
        Status(item, item.Phase);
        var (outSrt, outTxt) = await TranslationService.Instance.TranslateSrtAsync(src, tgt, srt, baseOut + "." + tgt + ".srt", baseOut + "." + tgt + ".txt",
            (done, total) => { if (total > 0) { item.DownloadedBytes = 100L * done / total; Status(item, ""); } },
            (phase, pct) => { item.Phase = pct > 0 ? $"{phase} ({pct}%)" : phase; Status(item, ""); },
            line => Status(null, line), ct).ConfigureAwait(false);
        if (outSrt == null) throw new InvalidOperationException(Strings.Translate("msg.no_srt"));
        item.TranslationSrtPath = outSrt;
        item.TranslationTxtPath = outTxt;
        Status(item, "[OK] " + outSrt);
    }

    /// <summary>
    /// Detiene el proceso del elemento y libera su hueco. Un directo se para de forma ordenada y
    /// lo grabado se conserva.
    /// </summary>
    public void CancelDownload(DownloadItem item)
    {
        // CleanupCompletedCts may already have disposed the source.
        try { item.Cts?.Cancel(); } catch (ObjectDisposedException) { }
        // The registration in RunAsync also stops the process. Stop returns at once if the process
        // has already exited.
        if (_running.TryGetValue(item, out var p)) Stop(p);
    }

    /// <summary>Libera los CancellationTokenSource de los elementos que ya no trabajan.</summary>
    public void CleanupCompletedCts(IEnumerable<DownloadItem> items)
    {
        foreach (var item in items)
        {
            // Items whose process is still registered keep their source.
            if (_running.ContainsKey(item)) continue;
            item.Cts?.Dispose();
            item.Cts = null;
        }
    }

    // ==================== yt-dlp ====================

    private async Task DownloadWithYtDlpAsync(DownloadItem item, CancellationToken ct)
    {
        long started = Interlocked.Increment(ref _sequence);
        var useCookies = _cookiesFromBrowser != null;
        var result = await RunYtDlpAsync(item, useCookies, ct).ConfigureAwait(false);
        if (result.code != 0 && useCookies && CookiesFailure.IsMatch(result.errors))
        {
            // Sin la BD de cookies del navegador: se avisa (una vez para las descargas que fallan
            // a la vez) y se reintenta sin cookies; la siguiente descarga vuelve a probarlas.
            bool ask;
            lock (_cookiesLock)
            {
                // started is this download's turn in _sequence, and _cookiesAskedAt is the turn
                // taken when the user was last asked. Say A (turn 1) and B (turn 2) fail together.
                // A asks and stores 3. B then sees 3 < 2 is false and stays quiet. A download that
                // starts later, at turn 4, will ask again.
                ask = _cookiesAskedAt < started;
                if (ask) _cookiesAskedAt = Interlocked.Increment(ref _sequence);
            }
            if (ask) OnCookiesUnavailable?.Invoke(_cookiesFromBrowser!);
            Status(item, "[INFO] Cookies de " + _cookiesFromBrowser + " no disponibles; reintentando sin cookies");
            result = await RunYtDlpAsync(item, false, ct).ConfigureAwait(false);
        }
        ct.ThrowIfCancellationRequested();
        if (result.code != 0)
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(result.errors) ? "yt-dlp terminó con código " + result.code : result.errors.Trim());
        // OutputPath is set only from the Destination, Merger, ExtractAudio and "already
        // downloaded" lines. Exit code 0 without any of them still counts as a failure.
        if (string.IsNullOrEmpty(item.OutputPath) || !File.Exists(item.OutputPath))
            throw new InvalidOperationException("yt-dlp no dejó ningún fichero");
    }

    private async Task<(int code, string errors)> RunYtDlpAsync(DownloadItem item, bool cookies, CancellationToken ct)
    {
        var args = new List<string>
        {
            "--newline", "--no-colors", "--no-playlist", "--no-mtime",
            "--progress-template", "download:[MVPROG] %(progress.downloaded_bytes)s %(progress.total_bytes)s %(progress.total_bytes_estimate)s %(progress.speed)s %(progress.eta)s",
            "--ffmpeg-location", Path.Combine(ToolsDir, "ffmpeg"),
            "-P", _outputDirectory,
            "-o", "%(title).150B [%(id)s].%(ext)s",
        };
        // "ba/b" takes the best audio-only stream and falls back to the best combined one.
        bool audioOnly = item.AudioOnlyStrict || item.Quality == "audio";
        args.AddRange(new[] { "-f", audioOnly ? "ba/b" : FormatFor(item.Quality) });
        if (item.ExtractAudio || audioOnly)
        {
            args.AddRange(new[] { "-x", "--audio-format", "mp3" });
            // Sin "sólo audio" estricto se conserva también el vídeo.
            if (!item.AudioOnlyStrict && item.Quality != "audio") args.Add("-k");
        }
        if (item.DownloadSubtitles)
        {
            // An empty or "auto" subtitle language asks for all languages.
            var lang = string.IsNullOrEmpty(item.SubtitleLanguage) || item.SubtitleLanguage == "auto" ? "all" : item.SubtitleLanguage!;
            args.AddRange(new[] { "--write-subs", "--write-auto-subs", "--sub-langs", lang, "--convert-subs", "srt" });
        }
        if (cookies) args.AddRange(new[] { "--cookies-from-browser", _cookiesFromBrowser! });
        args.Add(item.Url);

        item.Phase = Strings.Translate("phase.resolving_formats");
        Status(item, item.Phase);
        var errors = new StringBuilder();
        var stderrTail = new Queue<string>();
        bool subtitlesMissing = false;
        var exe = Path.Combine(ToolsDir, "yt-dlp.exe");
        var code = await RunAsync(item, exe, args, line =>
        {
            if (ParseYtDlpLine(item, line, audioOnly)) Status(item, item.Phase ?? "");
        }, line =>
        {
            // Only the last five stderr lines are kept.
            lock (stderrTail) { stderrTail.Enqueue(line); if (stderrTail.Count > 5) stderrTail.Dequeue(); }
            if (line.StartsWith("ERROR:")) errors.AppendLine(line);
            else if (line.StartsWith("WARNING:") && line.IndexOf("subtitles", StringComparison.OrdinalIgnoreCase) >= 0) subtitlesMissing = true;
            if (line.StartsWith("ERROR:") || line.StartsWith("WARNING:")) Status(item, "[stderr] " + line);
        }, ct).ConfigureAwait(false);
        if (subtitlesMissing && code == 0)
            OnWarning?.Invoke(item, Strings.Translate("phase.dl_subs") + ": " + (item.SubtitleLanguage ?? "") + " ✗");
        // Sin línea ERROR (p. ej. opciones rechazadas), el final de stderr explica el fallo.
        return (code, errors.Length > 0 || code == 0 ? errors.ToString() : string.Join("\n", stderrTail));
    }

    /// <summary>
    /// "720p" gives bv*[height&lt;=720]+ba/b[height&lt;=720]/b. Any other value, including a bare
    /// "p", gives bv*+ba/b.
    /// </summary>
    private static string FormatFor(string quality) =>
        quality.EndsWith("p") && int.TryParse(quality.TrimEnd('p'), out var h)
            ? $"bv*[height<={h}]+ba/b[height<={h}]/b"
            : "bv*+ba/b";

    /// <summary>
    /// Lee una línea de yt-dlp: progreso ([MVPROG] descargado total estimado velocidad eta),
    /// ficheros de destino y fases. Devuelve true si cambió la fase (para escribirla en el log).
    /// </summary>
    internal static bool ParseYtDlpLine(DownloadItem item, string line, bool audioOnly)
    {
        var m = ProgressLine.Match(line);
        if (m.Success)
        {
            if (long.TryParse(m.Groups[1].Value, out var done)) item.DownloadedBytes = done;
            // This falls back to the estimated total. If neither value parses, TotalBytes keeps
            // its previous value.
            if (TryNumber(m.Groups[2].Value, out var total) || TryNumber(m.Groups[3].Value, out total)) item.TotalBytes = (long)total;
            item.BytesPerSecond = TryNumber(m.Groups[4].Value, out var speed) ? speed : 0;
            // A field yt-dlp cannot fill is not a number, so speed drops to 0 and the ETA to null.
            item.YtDlpEta = TryNumber(m.Groups[5].Value, out var eta) ? TimeSpan.FromSeconds(eta) : null;
            // Progress lines return false so they are not written to the log.
            return false;
        }
        string? phase = null;
        if (After(line, "[download] Destination: ") is { } dest)
        {
            item.OutputPath = dest;
            phase = audioOnly || IsAudioFile(dest) ? "phase.dl_audio" : "phase.dl_video";
        }
        else if (line.StartsWith("[download] ") && line.EndsWith(" has already been downloaded"))
        {
            // 11 is the length of "[download] " and 28 the length of " has already been
            // downloaded". The file size fills both counters, so the row shows as complete.
            item.OutputPath = line.Substring(11, line.Length - 11 - 28);
            if (File.Exists(item.OutputPath)) item.DownloadedBytes = item.TotalBytes = new FileInfo(item.OutputPath).Length;
        }
        else if (After(line, "[Merger] Merging formats into ") is { } merged)
        {
            // The merged path comes in double quotes.
            item.OutputPath = merged.Trim('"');
            item.Status = DownloadStatus.Converting;
            phase = "phase.merge_va";
        }
        else if (After(line, "[ExtractAudio] Destination: ") is { } audio)
        {
            item.AudioPath = audio;
            // AudioPath is always set, and PostProcessAsync prefers it. OutputPath moves to the
            // mp3 only for audio-only, because with -k the video stays the main file.
            if (audioOnly) item.OutputPath = audio;
            item.Status = DownloadStatus.Converting;
            phase = "phase.convert_mp3";
        }
        else if (line.StartsWith("[ExtractAudio] Not converting audio ") && line.IndexOf("; file is already", StringComparison.Ordinal) is var end and > 36)
            item.AudioPath = line.Substring(36, end - 36);
        else if (line.StartsWith("[info] Writing video subtitles"))
            phase = "phase.dl_subs";
        if (phase == null) return false;
        item.Phase = Strings.Translate(phase);
        return true;
    }

    private static string? After(string line, string prefix) => line.StartsWith(prefix) ? line.Substring(prefix.Length).Trim() : null;

    private static bool IsAudioFile(string path) =>
        Path.GetExtension(path).ToLowerInvariant() is ".mp3" or ".m4a" or ".opus" or ".ogg" or ".wav" or ".aac" or ".weba";

    private static bool TryNumber(string s, out double value) =>
        double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value);

    // ==================== Directos ====================

    /// <summary>Graba un directo RTMP con ffmpeg hasta que se detiene; lo grabado queda como fichero.</summary>
    private async Task RecordWithFfmpegAsync(DownloadItem item, CancellationToken ct)
    {
        var output = LivePath(item, "mp4");
        item.OutputPath = output;
        item.Phase = Strings.Translate("phase.connecting");
        Status(item, item.Phase);
        // Sin -nostdin: la "q" por stdin es la parada ordenada. El mp4 fragmentado se puede
        // reproducir aunque ffmpeg no llegue a cerrarlo.
        var args = new List<string> { "-hide_banner", "-y", "-i", item.Url, "-c", "copy", "-movflags", "+frag_keyframe+empty_moov", output };
        var errors = new StringBuilder();
        int code = await RunAsync(item, Path.Combine(ToolsDir, "ffmpeg", "ffmpeg.exe"), args, _ => { }, line =>
        {
            var m = FfmpegProgress.Match(line);
            if (m.Success)
            {
                // The size is in KiB: 2048kB becomes 2 097 152 bytes.
                item.DownloadedBytes = long.Parse(m.Groups[1].Value) * 1024;
                item.Phase = "● REC " + m.Groups[2].Value;
            }
            else if (!line.StartsWith("  ") && !line.StartsWith("frame=")) errors.AppendLine(line);
        }, ct, live: true).ConfigureAwait(false);
        // A file with data counts as success whatever the exit code.
        KeepRecording(item, output, code, errors.ToString());
    }

    /// <summary>Graba un directo WCS WebRTC con el grabador que da la interfaz (WebView2 oculto).</summary>
    private async Task RecordWcsAsync(DownloadItem item, CancellationToken ct)
    {
        if (WcsWebrtcRecordDelegate == null) throw new InvalidOperationException("grabador WCS no disponible");
        var output = LivePath(item, "webm");
        item.OutputPath = output;
        item.Phase = Strings.Translate("phase.connecting");
        Status(item, item.Phase);
        int code = await WcsWebrtcRecordDelegate(item.Extra, output, ct,
            line => Status(null, line),
            progress => { item.Phase = progress; Status(item, ""); }).ConfigureAwait(false);
        KeepRecording(item, output, code, "grabador WCS: código " + code);
    }

    /// <summary>Lo grabado cuenta como completado si el fichero tiene datos, se haya parado o no.</summary>
    private static void KeepRecording(DownloadItem item, string output, int code, string error)
    {
        if (File.Exists(output) && new FileInfo(output).Length > 0)
        {
            item.DownloadedBytes = item.TotalBytes = new FileInfo(output).Length;
            return;
        }
        throw new InvalidOperationException(error.Trim().Length > 0 ? error.Trim() : "la grabación terminó sin datos (código " + code + ")");
    }

    private string LivePath(DownloadItem item, string ext)
    {
        // Characters not allowed in file names, plus ':', become '_'. An empty result becomes
        // "live", and the local time is appended, down to the second.
        var name = new string(item.Title.Select(c => Path.GetInvalidFileNameChars().Contains(c) || c == ':' ? '_' : c).ToArray()).Trim();
        return Path.Combine(_outputDirectory, $"{(name.Length > 0 ? name : "live")} {DateTime.Now:yyyyMMdd-HHmmss}.{ext}");
    }

    // ==================== Procesos ====================

    /// <summary>
    /// Ejecuta un proceso hijo registrado para este elemento, con sus líneas de salida y error.
    /// La cancelación lo termina (un directo, con "q" para que cierre el fichero); en ese caso
    /// sólo un directo devuelve su código en vez de lanzar OperationCanceledException.
    /// </summary>
    private async Task<int> RunAsync(DownloadItem item, string exe, List<string> args, Action<string> onOut, Action<string> onErr,
        CancellationToken ct, bool live = false)
    {
        var psi = new ProcessStartInfo(exe, string.Join(" ", args.Select(Quote)))
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = live,
            CreateNoWindow = true,
            StandardOutputEncoding = Encoding.UTF8,
            StandardErrorEncoding = Encoding.UTF8,
        };
        JsRuntime.PutFirstOnPath(psi);
        Status(item, "[CMD] " + Path.GetFileName(exe) + " " + psi.Arguments);
        using var p = new Process { StartInfo = psi, EnableRaisingEvents = true };
        // Continuations run asynchronously, so the code after the await does not run inside the
        // Exited event handler.
        var exited = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        p.OutputDataReceived += (_, e) => { if (e.Data != null) onOut(e.Data); };
        p.ErrorDataReceived += (_, e) => { if (e.Data != null) onErr(e.Data); };
        p.Exited += (_, _) => exited.TrySetResult(true);
        p.Start();
        ProcessJobObject.Instance.AssignProcess(p);
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        // The process is registered only after Start, so CancelDownload never sees one that has
        // not started.
        _running[item] = p;
        // If the token is already cancelled, Register runs Stop at once.
        using (ct.Register(() => Stop(p)))
            await exited.Task.ConfigureAwait(false);
        // The parameterless WaitForExit also waits until the redirected output and error streams
        // are drained. This way the last lines reach onOut and onErr before the exit code is read.
        p.WaitForExit();
        _running.TryRemove(item, out _);
        // A cancelled live recording returns its code so KeepRecording can still keep the file.
        // Any other cancelled process ends in OperationCanceledException, even if it exited with
        // 0.
        if (ct.IsCancellationRequested && !live) throw new OperationCanceledException(ct);
        return p.ExitCode;
    }

    private static void Stop(Process p)
    {
        try
        {
            if (p.HasExited) return;
            // Only live recordings redirect stdin. ffmpeg gets "q" and ten seconds to close the
            // file before it is killed. Any exception, such as the process exiting between checks,
            // is ignored.
            if (p.StartInfo.RedirectStandardInput)
            {
                p.StandardInput.Write("q");
                p.StandardInput.Flush();
                if (p.WaitForExit(10000)) return;
            }
            p.Kill();
        }
        catch { }
    }

    /// <summary>
    /// Empty arguments, and those with spaces, quotes, tabs or format characters, are wrapped in
    /// quotes with inner quotes escaped as \". For example, -f stays bare while bv*+ba/b becomes
    /// "bv*+ba/b".
    /// </summary>
    private static string Quote(string arg) =>
        arg.Length > 0 && arg.IndexOfAny(new[] { ' ', '"', '\t', '[', ']', '%', '*', '+', '/', '<', '=' }) < 0 ? arg : "\"" + arg.Replace("\"", "\\\"") + "\"";

    // ==================== Estados ====================

    private static CancellationToken FreshToken(DownloadItem item)
    {
        try
        {
            // A live, uncancelled source is reused. A cancelled or disposed one is replaced, so a
            // retried item does not start out cancelled.
            if (item.Cts != null && !item.Cts.IsCancellationRequested) return item.Cts.Token;
        }
        catch (ObjectDisposedException) { }
        item.Cts = new CancellationTokenSource();
        return item.Cts.Token;
    }

    private void Status(DownloadItem? item, string text)
    {
        // A handler exception is swallowed so the UI cannot fail a download. OnCompleted and
        // OnError are raised without this guard.
        try { OnStatusChanged?.Invoke(item, text); } catch { }
    }

    private void Complete(DownloadItem item)
    {
        item.Phase = null;
        item.MarkCompleted();
        Status(item, Strings.Translate("phase.completed"));
        OnCompleted?.Invoke(item);
    }

    private void Cancelled(DownloadItem item)
    {
        if (item.DiscardPartials) DeletePartials(item);
        // The flag applies to one cancellation only.
        item.DiscardPartials = false;
        item.Status = DownloadStatus.Cancelled;
        item.Phase = null;
        item.StopElapsed();
        Status(item, Strings.Translate("phase.cancelled"));
    }

    /// <summary>Borra los ficheros a medias de yt-dlp (.part, .ytdl) de la descarga: "nombre [id].…".</summary>
    private static void DeletePartials(DownloadItem item)
    {
        var name = Path.GetFileName(item.OutputPath ?? "");
        int id = name.LastIndexOf(']');
        if (id < 0) return;
        var dir = Path.GetDirectoryName(item.OutputPath)!;
        // The pattern is "title [id].*". Only .part, .ytdl and .part-Frag files are removed, and
        // finished files stay. An OutputPath without ']' deletes nothing.
        foreach (var file in Directory.GetFiles(dir, name.Substring(0, id + 1) + ".*"))
        {
            if (file.EndsWith(".part") || file.EndsWith(".ytdl") || file.Contains(".part-Frag"))
                try { File.Delete(file); } catch (IOException) { }
        }
    }

    private void Fail(DownloadItem item, string error)
    {
        item.Status = DownloadStatus.Error;
        // The user sees the mapped text, while OnError receives the raw message.
        item.ErrorMessage = MapErrorToFriendly(error);
        item.Phase = null;
        item.StopElapsed();
        OnError?.Invoke(item, error);
    }
}
