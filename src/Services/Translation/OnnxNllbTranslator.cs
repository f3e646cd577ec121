/*
 * Translates text between languages with an NLLB encoder–decoder model run through ONNX Runtime.
 * The DirectML execution provider is tried first, and the CPU provider is used if DirectML is not
 * requested or fails to load. LoadAsync builds the instance and loads both sessions. It then
 * counts the decoder layers from the decoder's input names, and every later step needs that count.
 * Each translation runs the encoder once and then loops the merged decoder, feeding back its own
 * key/value cache, until EOS or the token cap. The loop is greedy for one segment, greedy over a
 * padded group of segments, or beam search.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace MideVio.Services.Translation;

/// <summary>
/// Traductor ONNX NLLB.
///
/// PRIMERO intenta GPU vía DmlExecutionProvider (en Windows pasa por DirectX 12).
/// Si DirectML falla al cargar o computar degrada a CPU EP automáticamente.
/// </summary>
internal sealed class OnnxNllbTranslator : IDisposable
{
    /// <summary>
    /// NumHeads and HeadDim only shape the zero-length key/value placeholders for the first decoder
    /// step. VocabSize sets the width of each row of copied logits, and DefaultMaxNewTokens caps
    /// the generated tokens at 200 per segment.
    /// </summary>
    private const int NumHeads = 16;
    private const int HeadDim = 64;
    private const int VocabSize = 256206;
    private const int DefaultMaxNewTokens = 200;

    /// <summary>
    /// Both sessions are assigned in LoadSessions before LoadAsync returns, so every public method
    /// sees them loaded.
    /// </summary>
    private InferenceSession _encoderSession = null!;
    private InferenceSession _decoderSession = null!;
    private readonly NllbTokenizer _tokenizer;

    /// <summary>Número de capas del decoder en el modelo (auto descubierto de los input names).</summary>
    private int _numLayers;

    /// <summary>
    /// Receives every progress and timing message, including those from the heartbeat timer
    /// callback, which runs on a thread-pool thread.
    /// </summary>
    private readonly Action<string> _log;

    /// <summary>"DirectML" o "CPU" según cuál cargó.</summary>
    public string ActiveProvider { get; private set; } = "CPU";

    /// <summary>Descripción del dispositivo activo (nombre de GPU o "CPU").</summary>
    public string ActiveDevice { get; private set; } = "CPU";

    /// <summary>
    /// The constructor is private, and LoadAsync is the only caller shown, so instances are used
    /// only after both sessions and the layer count exist.
    /// </summary>
    private OnnxNllbTranslator(NllbTokenizer tokenizer, Action<string> log)
    {
        _tokenizer = tokenizer;
        _log = log;
    }

    /// <summary>
    /// The tokenizer loads on the calling thread, and session creation, which can take many
    /// seconds, runs on the thread pool. If loading throws or is cancelled, the half-built instance
    /// is disposed before the exception is rethrown.
    /// </summary>
    public static async Task<OnnxNllbTranslator> LoadAsync(
        string modelDir, bool forceDirectMl, int gpuDevice,
        Action<string> log, CancellationToken ct)
    {
        var tokenizer = NllbTokenizer.Load(modelDir);
        var t = new OnnxNllbTranslator(tokenizer, log);
        try { await Task.Run(() => t.LoadSessions(modelDir, forceDirectMl, gpuDevice), ct); }
        catch { t.Dispose(); throw; }
        return t;
    }

    private void LoadSessions(string modelDir, bool preferDirectMl, int gpuDevice)
    {
        string encPath = Path.Combine(modelDir, "encoder_model_quantized.onnx");
        string decPath = Path.Combine(modelDir, "decoder_model_merged_quantized.onnx");

        SessionOptions? opts = null;
        bool directMlLoaded = false;

        // 1) Intenta GPU DirectML — Windows: pasa por DX12
        if (preferDirectMl)
        {
            // gpu can be null. The log line and ActiveDevice then show only the numeric device id.
            int deviceId = GpuDetector.ResolveDeviceId(gpuDevice);
            var gpu = GpuDetector.Find(deviceId);
            try
            {
                opts = new SessionOptions();
                opts.AppendExecutionProvider_DML(deviceId);
                _log($"[onnx] DirectML device_id={deviceId}{(gpu != null ? $" → {gpu.Name} ({gpu.VramMb} MB)" : "")}");

                _encoderSession = LoadSessionWithHeartbeat("encoder", encPath, opts, "DirectML");
                _decoderSession = LoadSessionWithHeartbeat("decoder", decPath, opts, "DirectML");
                directMlLoaded = true;

                ActiveDevice = gpu?.Name ?? $"device {deviceId}";
                _log("[onnx] sesiones DirectML listas.");
            }
            catch (Exception ex)
            {
                _log("[onnx] DirectML no disponible (" + ex.Message + "), usando CPU.");
                opts?.Dispose();
                opts = null;
                // The encoder session may already exist if only the decoder failed, so it is
                // released and cleared before the CPU branch loads fresh sessions.
                _encoderSession?.Dispose();
                _encoderSession = null!;
            }
        }

        // 2) Fallback CPU
        if (!directMlLoaded)
        {
            // opts is null here on every path: it was never created when DirectML was not
            // requested, or it was set to null in the catch. So this always builds new CPU
            // options.
            opts ??= new SessionOptions();
            // A thread count of 0 leaves ONNX Runtime to pick its own thread counts.
            opts.InterOpNumThreads = 0;   // auto
            opts.IntraOpNumThreads = 0;

            _encoderSession = LoadSessionWithHeartbeat("encoder", encPath, opts, "CPU");
            _decoderSession = LoadSessionWithHeartbeat("decoder", decPath, opts, "CPU");
            ActiveDevice = "CPU";
            _log("[onnx] sesiones CPU listas.");
        }

        // The options are only needed while the sessions are created, so they are released once
        // both exist.
        opts?.Dispose();
        ActiveProvider = directMlLoaded ? "DirectML" : "CPU";

        // Must run after both sessions exist, because RunDecoderStepFull and CreateEmptyKvList
        // size their inputs from _numLayers.
        DiscoverDecoderLayout();
    }

    /// <summary>
    /// Crea una sesión ONNX con un timer en background que avisa cada 3s que sigue
    /// trabajando, para que el log no quede mudo mientras se compila el grafo.
    /// </summary>
    private InferenceSession LoadSessionWithHeartbeat(string label, string path, SessionOptions opts, string ep)
    {
        // Integer division rounds down, so a file under 1 MiB is logged as 0 MB.
        long sizeMb = new FileInfo(path).Length / (1024 * 1024);
        _log($"[onnx] cargando {label} ({sizeMb} MB) con {ep}…");

        DateTime start = DateTime.UtcNow;
        // The first tick comes after 3 s, then one every 3 s. The using declaration disposes the
        // timer when the method returns or when session creation throws, which stops the messages.
        using var heartbeat = new System.Threading.Timer(_ =>
        {
            int secs = (int)(DateTime.UtcNow - start).TotalSeconds;
            _log($"[onnx] {label}: cargando… ({secs}s, {ep} compila kernels en primer arranque)");
        }, null, TimeSpan.FromSeconds(3), TimeSpan.FromSeconds(3));

        // Blocks until the model is loaded and, for DirectML, its kernels are compiled. Any load
        // error goes straight to the caller.
        var session = new InferenceSession(path, opts);
        int elapsed = (int)(DateTime.UtcNow - start).TotalSeconds;
        _log($"[onnx] {label}: listo en {elapsed}s.");
        return session;
    }

    /// <summary>
    /// Each decoder layer has exactly one past_key_values.N.decoder.key input. Inputs 0 to 11 give
    /// _numLayers = 12, and 12 is also the fallback when no such name is found.
    /// </summary>
    private void DiscoverDecoderLayout()
    {
        // Contar past_key_values.N.decoder.key en los inputs del decoder merged
        var inputs = _decoderSession.InputMetadata;
        _numLayers = inputs.Keys.Count(k => k.Contains(".decoder.key") && k.StartsWith("past_key_values."));
        if (_numLayers == 0) _numLayers = 12;
        _log($"[onnx] decoder: {_numLayers} capas, provider={ActiveProvider}");
    }

    /// <summary>
    /// Runs the whole synchronous pipeline on the thread pool. The token cancels a task that has
    /// not started, and TranslateCore also checks it between decoder steps.
    /// </summary>
    public Task<string> TranslateAsync(string srcLang, string tgtLang, string text,
        GenerationMode mode, CancellationToken ct, int beamWidth = 5)
    {
        return Task.Run(() => TranslateCore(srcLang, tgtLang, text, mode, ct, beamWidth), ct);
    }

    /// <summary>
    /// Traduce múltiples segmentos. Cuando <paramref name="batchSize"/> &gt; 1 y el modo
    /// es greedy, los procesa en grupos con batched forward. Preserva el orden de entrada.
    /// Beam search siempre va segmento por segmento.
    /// </summary>
    public async Task<List<string>> TranslateBatchAsync(
        string srcLang, string tgtLang,
        IEnumerable<string> texts, GenerationMode mode, int batchSize,
        Action<int, int>? onProgress, CancellationToken ct, int beamWidth = 5)
    {
        // The list is built once so the count and indexing do not enumerate the source again.
        var list = texts.ToList();
        if (list.Count == 0) return [];

        var totalSw = Stopwatch.StartNew();
        var results = new List<string>(list.Count);
        // Beam mode, or a batch size of 1 or less, uses the one-segment path, even when a batch
        // size was given.
        bool useBatched = mode == GenerationMode.Greedy && batchSize > 1;

        if (!useBatched)
        {
            for (int i = 0; i < list.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                var segSw = Stopwatch.StartNew();
                results.Add(await TranslateAsync(srcLang, tgtLang, list[i], mode, ct, beamWidth));
                segSw.Stop();
                onProgress?.Invoke(i + 1, list.Count);
                // Logs each of the first ten segments, then every tenth, then the last. For 25
                // segments that is 1 to 10, 20 and 25.
                if (i < 10 || (i + 1) % 10 == 0 || i == list.Count - 1)
                {
                    // The average divides the total elapsed time by the segments done so far, so
                    // it covers all work since the call began.
                    double avg = totalSw.Elapsed.TotalSeconds / (i + 1);
                    _log($"[translator] segmento {i + 1}/{list.Count} en {segSw.ElapsedMilliseconds} ms (media {avg:F1}s/seg)");
                }
            }
        }
        else
        {
            // Slices the list into consecutive chunks. For 23 texts and B = 8 the chunks are
            // [0,8), [8,16) and [16,23). Results are appended in chunk order, so they keep the
            // input order.
            int B = Math.Max(1, batchSize);
            for (int start = 0; start < list.Count; start += B)
            {
                ct.ThrowIfCancellationRequested();
                int end = Math.Min(list.Count, start + B);
                var chunk = list.GetRange(start, end - start);

                var segSw = Stopwatch.StartNew();
                var chunkResult = await Task.Run(
                    () => TranslateChunkBatchedCore(srcLang, tgtLang, chunk, ct), ct);
                segSw.Stop();

                results.AddRange(chunkResult);
                // Progress is reported in segments, not chunks, so it climbs in steps of the chunk
                // size.
                onProgress?.Invoke(results.Count, list.Count);

                double avg = totalSw.Elapsed.TotalSeconds / results.Count;
                _log($"[translator] {results.Count}/{list.Count} (batch de {chunk.Count} en {segSw.ElapsedMilliseconds} ms, media {avg*1000:F0} ms/seg)");
            }
        }

        totalSw.Stop();
        _log($"[translator] {list.Count} segmentos en {totalSw.Elapsed.TotalSeconds:F1}s " +
             $"({(useBatched ? $"batch={batchSize}" : "secuencial")})");
        return results;
    }

    // ------------------------------------------------------------
    //  Translation core (encoder + decoder loop)
    // ------------------------------------------------------------

    private string TranslateCore(string srcLang, string tgtLang, string text, GenerationMode mode, CancellationToken ct, int beamWidth)
    {
        // Blank input returns empty text without running either session.
        if (string.IsNullOrWhiteSpace(text)) return string.Empty;

        // 1) tokenize source
        int[] ids = _tokenizer.Encode(text, srcLang);
        int srcLen = ids.Length;

        // A single unpadded segment, so the shape is [1, srcLen] and the attention mask is all
        // ones.
        var inputIdsTensor = CreateInt64Tensor(ids.Select(i => (long)i).ToArray(), [1, srcLen]);
        var attnMaskTensor = CreateInt64Tensor(Enumerable.Repeat(1L, srcLen).ToArray(), [1, srcLen]);

        // 2) Encoder forward — outputs last_hidden_state
        var encoderInputs = new List<NamedOnnxValue>
        {
            NamedOnnxValue.CreateFromTensor("input_ids", inputIdsTensor),
            NamedOnnxValue.CreateFromTensor("attention_mask", attnMaskTensor)
        };
        DenseTensor<float> encoderHidden;
        using (var encOut = _encoderSession.Run(encoderInputs))
        {
            // The output collection is disposed when the using block ends, so the hidden states
            // are cloned to stay usable through the decoder loop.
            encoderHidden = (DenseTensor<float>)encOut.First(o => o.Name == "last_hidden_state").AsTensor<float>().Clone();
        }

        int tgtLangId = _tokenizer.GetLangId(tgtLang);

        // Any mode other than Beam falls back to greedy decoding.
        List<int> generatedTokens = mode == GenerationMode.Beam
            ? GenerateBeam(encoderHidden, attnMaskTensor, srcLen, tgtLangId, beamWidth, ct)
            : GenerateGreedy(encoderHidden, attnMaskTensor, srcLen, tgtLangId, ct);

        return _tokenizer.Decode(generatedTokens);
    }

    // ------------------------------------------------------------
    //  Generation strategies
    // ------------------------------------------------------------

    private List<int> GenerateGreedy(
        DenseTensor<float> encoderHidden, DenseTensor<long> encoderMask,
        int srcLen, int tgtLangId, CancellationToken ct)
    {
        // Primer paso: decoder_input_ids = [EOS, tgtLangId], 4-input mode
        var firstTokens = new long[] { NllbTokenizer.Eos, tgtLangId };
        // The first step feeds the forced prefix [EOS, target language] with use_cache_branch
        // false and zero-length past tensors. This call also returns the encoder-side keys and
        // values, which are computed here once and reused for every later step.
        var (decKvs, encKvs) = RunDecoderStep(
            firstTokens, encoderHidden, encoderMask,
            useCacheBranch: false,
            CreateEmptyKvList(1, 0), CreateEmptyKvList(1, 0),
            out int firstNext);

        // If EOS is picked first, the translation is empty.
        if (firstNext == NllbTokenizer.Eos) return [];

        var generated = new List<int> { firstNext };

        // Pasos siguientes: 2-input mode con solo el último token
        for (int step = 1; step < DefaultMaxNewTokens; step++)
        {
            ct.ThrowIfCancellationRequested();
            // Only the newest token is fed. The positions before it are already in decKvs.
            var lastToken = new long[] { generated[^1] };
            // Each later step feeds only the last token. Context comes from the cached KVs, so the
            // length of decKvs grows by one position per step.
            var (decKvsNext, _) = RunDecoderStep(
                lastToken, encoderHidden, encoderMask,
                useCacheBranch: true,
                decKvs, encKvs,
                out int next);

            // The new cache includes the position just fed. The token chosen here is fed on the
            // next step.
            decKvs = decKvsNext;
            // EOS ends the loop and is not added, so the output holds content tokens only. With
            // the first token, at most 200 tokens are produced.
            if (next == NllbTokenizer.Eos) break;
            generated.Add(next);
        }

        return generated;
    }

    private List<int> GenerateBeam(
        DenseTensor<float> encoderHidden, DenseTensor<long> encoderMask,
        int srcLen, int tgtLangId, int beamWidth, CancellationToken ct)
    {
        var firstTokens = new long[] { NllbTokenizer.Eos, tgtLangId };
        // This step matches the greedy first step, but it keeps the full logits row so TopK can
        // start beamWidth beams. Every start beam shares the same decKvs.
        var (decKvs, encKvs) = RunDecoderStepFull(
            firstTokens, decSeqLen: 2, batchSize: 1, encoderHidden, encoderMask,
            useCacheBranch: false,
            CreateEmptyKvList(1, 0), CreateEmptyKvList(1, 0),
            out float[] firstLogits);

        // Scores are log-probabilities from TopK, so a beam's score is the sum of the
        // log-probabilities of its tokens.
        var topK = TopK(firstLogits, beamWidth);
        var beams = new List<BeamState>();
        foreach (var (tk, score) in topK)
        {
            // A beam whose first token is EOS gets no tokens and a score of 0.
            if (tk == NllbTokenizer.Eos)
                beams.Add(new BeamState([], 0f, IsFinished: true, decKvs));
            else
                beams.Add(new BeamState([tk], score, IsFinished: false, decKvs));
        }

        // Collects beams that ended with EOS, and they no longer take part in expansion.
        var finalBeams = new List<BeamState>();

        // Stops at the token cap or when every beam has finished, whichever comes first.
        for (int step = 1; step < DefaultMaxNewTokens && beams.Count > 0; step++)
        {
            ct.ThrowIfCancellationRequested();
            var candidates = new List<(BeamState parent, int token, float totalScore)>();

            foreach (var beam in beams)
            {
                // A beam with no tokens has nothing to feed the decoder, so it is passed over.
                if (beam.Tokens.Count == 0) continue;
                var lastToken = new long[] { beam.Tokens[^1] };
                // Each live beam runs its own batch-1 decoder step from its own cache. A step
                // costs up to beamWidth decoder runs.
                var (decKvsNext, _) = RunDecoderStepFull(
                    lastToken, decSeqLen: 1, batchSize: 1, encoderHidden, encoderMask,
                    useCacheBranch: true,
                    beam.PastDecKv, encKvs,
                    out float[] logits);

                // Children inherit the cache that now includes the parent's last token. Their new
                // token is fed when they are expanded on the next step.
                var nextBeamState = new BeamState(beam.Tokens, beam.Score, false, decKvsNext);

                foreach (var (tk, score) in TopK(logits, beamWidth))
                    candidates.Add((nextBeamState, tk, beam.Score + score));
            }

            beams.Clear();
            // Candidates are ranked by score per token after adding the new one. A parent with 3
            // tokens and a total of -3.2 ranks at -3.2/4 = -0.8. Only the top beamWidth survive
            // this round, across all parents together.
            foreach (var (parent, tk, totalScore) in candidates
                .OrderByDescending(c => c.totalScore / (c.parent.Tokens.Count + 1))
                .Take(beamWidth))
            {
                // EOS closes the beam at the parent's tokens, so EOS is never part of the result.
                if (tk == NllbTokenizer.Eos)
                    finalBeams.Add(new BeamState(parent.Tokens, totalScore, true, parent.PastDecKv));
                else
                    beams.Add(new BeamState([..parent.Tokens, tk], totalScore, false, parent.PastDecKv));
            }
        }

        // Finished beams take priority. Live beams are used only when none finished before the
        // cap. Both are ranked by mean score per token, and Max(1, …) avoids dividing by zero for
        // empty beams.
        var result = finalBeams.Count > 0
            ? finalBeams.OrderByDescending(b => b.Score / Math.Max(1, b.Tokens.Count)).First()
            : beams.OrderByDescending(b => b.Score / Math.Max(1, b.Tokens.Count)).FirstOrDefault();

        return result?.Tokens ?? new List<int>();
    }

    /// <summary>
    /// Traduce un chunk de segmentos en una sola pasada del decoder por step usando
    /// batching. Los segmentos se pad-ean a la longitud máxima del grupo y el encoder
    /// recibe attention masks para ignorar el padding; el decoder se alimenta con sus
    /// propios tokens generados.
    /// </summary>
    private List<string> TranslateChunkBatchedCore(
        string srcLang, string tgtLang, List<string> texts, CancellationToken ct)
    {
        // B is the number of segments in this chunk. The decoder runs once per step for all of
        // them together.
        int B = texts.Count;
        if (B == 0) return [];

        // 1) Tokenizar cada segmento.
        //    Segmentos vacíos → fallback a "lang + EOS" para evitar errores del tokenizer.
        var tokenized = new int[B][];
        // Starting at 1 keeps the padded width at least 1 token.
        int maxLen = 1;
        for (int i = 0; i < B; i++)
        {
            // A blank segment gets a minimal [source language, EOS] input so the batch shape
            // holds. Its output is thrown away at the end.
            tokenized[i] = string.IsNullOrWhiteSpace(texts[i])
                ? [_tokenizer.GetLangId(srcLang), NllbTokenizer.Eos]
                : _tokenizer.Encode(texts[i], srcLang);
            if (tokenized[i].Length > maxLen) maxLen = tokenized[i].Length;
        }

        // 2) Padding a maxLen con 1 (PAD id) y mask 0
        var idsFlat = new long[B * maxLen];
        // Rows are stored in row-major order at index i*maxLen + j. With maxLen = 5 and a row 1 of
        // 3 tokens, indices 5 to 7 hold tokens with mask 1, and indices 8 and 9 hold padding with
        // mask 0.
        var maskFlat = new long[B * maxLen];
        for (int i = 0; i < B; i++)
        {
            int[] toks = tokenized[i];
            for (int j = 0; j < toks.Length; j++)
            {
                idsFlat[i * maxLen + j] = toks[j];
                maskFlat[i * maxLen + j] = 1;
            }
            for (int j = toks.Length; j < maxLen; j++)
            {
                idsFlat[i * maxLen + j] = 1;   // NLLB PAD id
                maskFlat[i * maxLen + j] = 0;
            }
        }

        // The tensors wrap the flat arrays directly with shape [B, maxLen]. The same mask is
        // passed to every decoder step as the encoder attention mask.
        var inputIdsTensor = new DenseTensor<long>(idsFlat.AsMemory(), [B, maxLen]);
        var attnMaskTensor = new DenseTensor<long>(maskFlat.AsMemory(), [B, maxLen]);

        // 3) Encoder forward único con padding mask
        var encInputs = new List<NamedOnnxValue>
        {
            NamedOnnxValue.CreateFromTensor("input_ids", inputIdsTensor),
            NamedOnnxValue.CreateFromTensor("attention_mask", attnMaskTensor),
        };
        DenseTensor<float> encoderHidden;
        // Runs the encoder once for the whole padded group.
        using (var encOut = _encoderSession.Run(encInputs))
        {
            encoderHidden = (DenseTensor<float>)encOut.First(o => o.Name == "last_hidden_state").AsTensor<float>().Clone();
        }

        // 4) Primer step del decoder en modo 4 inputs (KVs vacíos como placeholder)
        int tgtLangId = _tokenizer.GetLangId(tgtLang);
        // Per-segment output tokens and done flags. Segments that finish early keep taking part in
        // each decoder run, because every run needs the full batch.
        var generated = new List<int>[B];
        var finished = new bool[B];
        for (int i = 0; i < B; i++) generated[i] = new List<int>();

        // Each row is the forced prefix [EOS, target language], laid out flat for a [B, 2] tensor.
        long[] firstTokens = new long[B * 2];
        for (int i = 0; i < B; i++)
        {
            firstTokens[i * 2]     = NllbTokenizer.Eos;
            firstTokens[i * 2 + 1] = tgtLangId;
        }

        // The placeholders have batch dimension B and length 0, so they match the batched inputs.
        var (decKvs, encKvs, nextTokens) = RunDecoderStepBatched(
            firstTokens, decSeqLen: 2, batchSize: B, encoderHidden, attnMaskTensor,
            useCacheBranch: false,
            CreateEmptyKvList(B, 0), CreateEmptyKvList(B, 0));

        var lastTokens = new long[B];
        for (int i = 0; i < B; i++)
        {
            int tk = (int)nextTokens[i];
            if (tk == NllbTokenizer.Eos)
            {
                finished[i] = true;
                lastTokens[i] = 1;   // dummy: padding continúa, sus tokens se ignorarán
            }
            else
            {
                generated[i].Add(tk);
                lastTokens[i] = tk;
            }
        }

        // 5) Loop subsecuente: decoder en modo 2 inputs, sólo el último token por segmento
        for (int step = 1; step < DefaultMaxNewTokens; step++)
        {
            // Stops early once every segment has produced EOS, so no decoder run is spent on a
            // fully finished chunk.
            bool allDone = true;
            for (int i = 0; i < B; i++) if (!finished[i]) { allDone = false; break; }
            if (allDone) break;

            ct.ThrowIfCancellationRequested();
            // Feeds one token per row as a [B, 1] tensor. Finished rows still get a filler token
            // so the shape and cache stay aligned.
            var (decKvsNext, _, nextTokensNext) = RunDecoderStepBatched(
                lastTokens, decSeqLen: 1, batchSize: B, encoderHidden, attnMaskTensor,
                useCacheBranch: true,
                decKvs, encKvs);

            decKvs = decKvsNext;
            for (int i = 0; i < B; i++)
            {
                // Finished rows ignore their prediction and keep feeding the filler id.
                if (finished[i]) { lastTokens[i] = 1; continue; }
                int tk = (int)nextTokensNext[i];
                if (tk == NllbTokenizer.Eos) { finished[i] = true; lastTokens[i] = 1; continue; }
                generated[i].Add(tk);
                lastTokens[i] = tk;
            }
        }

        var results = new List<string>(B);
        for (int i = 0; i < B; i++)
            results.Add(string.IsNullOrWhiteSpace(texts[i]) ? string.Empty : _tokenizer.Decode(generated[i]));
        return results;
    }

    /// <summary>
    /// Wraps RunDecoderStepFull for a batch and turns each row of logits into its greedy next
    /// token.
    /// </summary>
    private (DenseTensor<float>[][] decKvs, DenseTensor<float>[][] encKvs, long[] nextTokens)
        RunDecoderStepBatched(
            long[] decoderInputIds, int decSeqLen, int batchSize,
            DenseTensor<float> encoderHidden, DenseTensor<long> encoderMask,
            bool useCacheBranch,
            DenseTensor<float>[][] pastDecKv, DenseTensor<float>[][] pastEncKv)
    {
        var (decKvs, encKvs) = RunDecoderStepFull(
            decoderInputIds, decSeqLen, batchSize, encoderHidden, encoderMask,
            useCacheBranch, pastDecKv, pastEncKv, out float[] logitsBuf);

        // Argmax por segmento sobre la última posición de su decoder output
        var nextTokens = new long[batchSize];
        // Row i of the flat logits starts at i * VocabSize.
        for (int i = 0; i < batchSize; i++)
            nextTokens[i] = ArgMax(logitsBuf, i * VocabSize, VocabSize);

        return (decKvs, encKvs, nextTokens);
    }

    /// <summary>
    /// Una pasada del decoder con batch=1. Devuelve los KVs actualizados y el
    /// siguiente token (argmax de la última posición).
    /// </summary>
    private (DenseTensor<float>[][] decKvs, DenseTensor<float>[][] encKvs) RunDecoderStep(
        long[] decoderInputIds, DenseTensor<float> encoderHidden, DenseTensor<long> encoderMask,
        bool useCacheBranch,
        DenseTensor<float>[][] pastDecKv, DenseTensor<float>[][] pastEncKv,
        out int nextToken)
    {
        // The sequence length comes from the token count: 2 on the first step and 1 afterwards.
        var (decKvs, encKvs) = RunDecoderStepFull(
            decoderInputIds, decoderInputIds.Length, batchSize: 1, encoderHidden, encoderMask,
            useCacheBranch, pastDecKv, pastEncKv, out float[] lastLogits);
        // Row 0 is the only row because the batch size is 1.
        nextToken = ArgMax(lastLogits, 0, VocabSize);
        return (decKvs, encKvs);
    }

    /// <summary>
    /// Núcleo del decoder forward. Construye tensor [B, decSeqLen], corre la sesión y
    /// devuelve los KVs + los logits de la última posición para cada segmento del batch.
    /// Sólo se copian los logits de la última posición, no el tensor entero.
    /// </summary>
    private (DenseTensor<float>[][] decKvs, DenseTensor<float>[][] encKvs)
        RunDecoderStepFull(
            long[] decoderInputIds, int decSeqLen, int batchSize,
            DenseTensor<float> encoderHidden, DenseTensor<long> encoderMask,
            bool useCacheBranch,
            DenseTensor<float>[][] pastDecKv, DenseTensor<float>[][] pastEncKv,
            out float[] lastLogits)
    {
        // The flat ids must hold exactly batchSize * decSeqLen values for this shape.
        var inputIdsTensor = new DenseTensor<long>(decoderInputIds.AsMemory(), [batchSize, decSeqLen]);
        // Switches the merged decoder between the first pass, which ignores the empty past inputs,
        // and the cached pass.
        var cacheBranchTensor = new DenseTensor<bool>(new[] { useCacheBranch }, [1]);

        // The model takes four fixed inputs plus four past tensors per layer. Past tensors are
        // always supplied, even when use_cache_branch is false.
        var inputs = new List<NamedOnnxValue>(4 + _numLayers * 4)
        {
            NamedOnnxValue.CreateFromTensor("input_ids", inputIdsTensor),
            NamedOnnxValue.CreateFromTensor("encoder_attention_mask", encoderMask),
            NamedOnnxValue.CreateFromTensor("encoder_hidden_states", encoderHidden),
            NamedOnnxValue.CreateFromTensor("use_cache_branch", cacheBranchTensor),
        };

        for (int i = 0; i < _numLayers; i++)
        {
            inputs.Add(NamedOnnxValue.CreateFromTensor($"past_key_values.{i}.decoder.key",   pastDecKv[i][0]));
            inputs.Add(NamedOnnxValue.CreateFromTensor($"past_key_values.{i}.decoder.value", pastDecKv[i][1]));
            inputs.Add(NamedOnnxValue.CreateFromTensor($"past_key_values.{i}.encoder.key",   pastEncKv[i][0]));
            inputs.Add(NamedOnnxValue.CreateFromTensor($"past_key_values.{i}.encoder.value", pastEncKv[i][1]));
        }

        // On the cached branch only the decoder keys and values are requested. The encoder ones do
        // not change after the first step.
        var outputNames = new List<string>(1 + (useCacheBranch ? _numLayers * 2 : _numLayers * 4))
        {
            "logits",
        };
        for (int i = 0; i < _numLayers; i++)
        {
            outputNames.Add($"present.{i}.decoder.key");
            outputNames.Add($"present.{i}.decoder.value");
            if (!useCacheBranch)
            {
                outputNames.Add($"present.{i}.encoder.key");
                outputNames.Add($"present.{i}.encoder.value");
            }
        }

        // The outputs are disposed when the method returns, so everything kept past that point is
        // copied or cloned below.
        using var decOut = _decoderSession.Run(inputs, outputNames);
        var dict = new Dictionary<string, DisposableNamedOnnxValue>(decOut.Count);
        foreach (var o in decOut) dict[o.Name] = o;

        // Extraer últimos logits SIN clonar el tensor entero.
        // logits shape: [B, T, V]. Para cada batch copiamos sólo V floats de la última posición.
        var logitsTensor = (DenseTensor<float>)dict["logits"].AsTensor<float>();
        // Only the last position is copied. For B = 2, T = 1 row 1 starts at V, and for T = 2 it
        // starts at 2V + V. If V is smaller than VocabSize, the rest of each row stays zero.
        int T = logitsTensor.Dimensions[1];
        int V = logitsTensor.Dimensions[2];
        int lastT = T - 1;
        int vocabToCopy = Math.Min(VocabSize, V);
        var logitsBuf = logitsTensor.Buffer.Span;
        lastLogits = new float[batchSize * VocabSize];
        for (int b = 0; b < batchSize; b++)
        {
            int srcOffset = b * T * V + lastT * V;
            int dstOffset = b * VocabSize;
            logitsBuf.Slice(srcOffset, vocabToCopy)
                     .CopyTo(lastLogits.AsSpan(dstOffset, vocabToCopy));
        }

        var decKvs = new DenseTensor<float>[_numLayers][];
        // On the cached branch the input encoder keys and values are returned as they are, so all
        // steps share one set of arrays.
        var encKvs = useCacheBranch ? pastEncKv : new DenseTensor<float>[_numLayers][];
        for (int i = 0; i < _numLayers; i++)
        {
            // Clones are needed because the output tensors are released when decOut is disposed.
            // Each decoder cache grows by decSeqLen positions per call.
            decKvs[i] = [
                (DenseTensor<float>)dict[$"present.{i}.decoder.key"].AsTensor<float>().Clone(),
                (DenseTensor<float>)dict[$"present.{i}.decoder.value"].AsTensor<float>().Clone(),
            ];
            if (!useCacheBranch)
            {
                encKvs[i] = [
                    (DenseTensor<float>)dict[$"present.{i}.encoder.key"].AsTensor<float>().Clone(),
                    (DenseTensor<float>)dict[$"present.{i}.encoder.value"].AsTensor<float>().Clone(),
                ];
            }
        }

        return (decKvs, encKvs);
    }

    /// <summary>
    /// Builds per-layer [key, value] pairs of shape [batch, heads, seqDim, head size]. With seqDim
    /// = 0 they carry no past positions.
    /// </summary>
    private DenseTensor<float>[][] CreateEmptyKvList(int batchSize, int seqDim)
    {
        var kv = new DenseTensor<float>[_numLayers][];
        for (int i = 0; i < _numLayers; i++)
        {
            kv[i] = [
                new DenseTensor<float>([batchSize, NumHeads, seqDim, HeadDim]),
                new DenseTensor<float>([batchSize, NumHeads, seqDim, HeadDim]),
            ];
        }
        return kv;
    }

    /// <summary>
    /// Wraps the array without copying it.
    /// </summary>
    private static DenseTensor<long> CreateInt64Tensor(long[] data, int[] shape)
        => new(data.AsMemory(), shape);

    /// <summary>
    /// Returns the index relative to offset. Ties go to the lowest index because only a strictly
    /// larger value replaces the best. Example: for [1, 3, 3] it returns 1.
    /// </summary>
    private static int ArgMax(float[] logits, int offset, int length)
    {
        int best = 0;
        float bestVal = logits[offset];
        for (int i = 1; i < length; i++)
        {
            float v = logits[offset + i];
            if (v > bestVal) { bestVal = v; best = i; }
        }
        return best;
    }

    /// <summary>
    /// Returns the k highest tokens with their log-softmax scores, sorting the whole vocabulary to
    /// find them.
    /// </summary>
    private static (int token, float score)[] TopK(float[] logits, int k)
    {
        // softmax + top-k
        float maxLogit = logits.Max();
        // Subtracting the largest logit before the exponent keeps Math.Exp from overflowing, and
        // it does not change the probabilities.
        double sumExp = 0;
        var exp = new double[logits.Length];
        for (int i = 0; i < logits.Length; i++)
        {
            exp[i] = Math.Exp(logits[i] - maxLogit);
            sumExp += exp[i];
        }
        var result = new (int, float)[k];
        var indices = Enumerable.Range(0, logits.Length).OrderByDescending(i => exp[i]).Take(k).ToArray();
        for (int i = 0; i < k && i < indices.Length; i++)
        {
            int idx = indices[i];
            // Example: logits [2, 1, 0] with k = 2 give scores ln(1/1.503) ≈ -0.408 and
            // ln(0.368/1.503) ≈ -1.408.
            result[i] = (idx, (float)Math.Log(exp[idx] / sumExp));
        }
        return result;
    }

    /// <summary>
    /// Holds one hypothesis: its tokens without the prefix or EOS, its summed log-probability, and
    /// the decoder cache to extend it. Beams that split from one parent share one cache array.
    /// </summary>
    private sealed record BeamState(
        List<int> Tokens,
        float Score,
        bool IsFinished,
        DenseTensor<float>[][] PastDecKv);

    /// <summary>
    /// Uses null checks because a failed load can leave one or both sessions unset when LoadAsync
    /// disposes the instance.
    /// </summary>
    public void Dispose()
    {
        _encoderSession?.Dispose();
        _decoderSession?.Dispose();
        _tokenizer.Dispose();
    }
}
