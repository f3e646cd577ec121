using System.Text;
using System.Text.Json;
using Microsoft.ML.Tokenizers;

namespace MideVio.Services.Translation;

/// <summary>Modos de generación del traductor NLLB.</summary>
internal enum GenerationMode { Greedy, Beam }

/// <summary>
/// Tokenizador de NLLB-200 a partir del tokenizer.json de la exportación ONNX (Metaspace + BPE):
/// el BPE lo hace Microsoft.ML.Tokenizers; los ids son los del vocabulario del fichero.
/// </summary>
internal sealed class NllbTokenizer : IDisposable
{
    internal const int Eos = 2;

    // Códigos de dos letras que usa el programa → códigos de idioma de NLLB.
    private static readonly Dictionary<string, string> LangCodes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["es"] = "spa_Latn", ["en"] = "eng_Latn", ["fr"] = "fra_Latn", ["de"] = "deu_Latn", ["pt"] = "por_Latn",
        ["it"] = "ita_Latn", ["ja"] = "jpn_Jpan", ["ko"] = "kor_Hang", ["zh"] = "zho_Hans", ["ru"] = "rus_Cyrl",
        ["ar"] = "arb_Arab", ["gl"] = "glg_Latn", ["ca"] = "cat_Latn", ["eu"] = "eus_Latn", ["nl"] = "nld_Latn",
    };

    private readonly BpeTokenizer _bpe;
    private readonly Dictionary<string, int> _special;
    private readonly Dictionary<int, string> _pieces;

    private NllbTokenizer(BpeTokenizer bpe, Dictionary<string, int> special, Dictionary<int, string> pieces)
    {
        _bpe = bpe;
        _special = special;
        _pieces = pieces;
    }

    public static NllbTokenizer Load(string modelDir)
    {
        using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(modelDir, "tokenizer.json"), Encoding.UTF8));
        var model = doc.RootElement.GetProperty("model");
        var vocab = model.GetProperty("vocab").EnumerateObject().ToDictionary(p => p.Name, p => p.Value.GetInt32());
        // Las fusiones vienen como "a b" o, en ficheros más nuevos, como ["a", "b"].
        var merges = model.GetProperty("merges").EnumerateArray()
            .Select(m => m.ValueKind == JsonValueKind.Array ? m[0].GetString() + " " + m[1].GetString() : m.GetString()!)
            .ToList();
        var special = doc.RootElement.GetProperty("added_tokens").EnumerateArray()
            .ToDictionary(t => t.GetProperty("content").GetString()!, t => t.GetProperty("id").GetInt32());
        var pieces = vocab.ToDictionary(p => p.Value, p => p.Key);
        foreach (var s in special) pieces[s.Value] = s.Key;
        var bpe = BpeTokenizer.Create(new BpeOptions(vocab)
        {
            Merges = merges,
            UnknownToken = "<unk>",
            FuseUnknownTokens = true,
            PreTokenizer = PreTokenizer.CreateWhiteSpace(),
        });
        return new NllbTokenizer(bpe, special, pieces);
    }

    /// <summary>[idioma origen, piezas…, &lt;/s&gt;] como espera NLLB.</summary>
    public int[] Encode(string text, string srcLang)
    {
        var ids = new List<int> { GetLangId(srcLang) };
        // Metaspace: cada palabra empieza por "▁".
        var words = text.Normalize(NormalizationForm.FormKC).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length > 0) ids.AddRange(_bpe.EncodeToIds(string.Join(" ", words.Select(w => "▁" + w))));
        ids.Add(Eos);
        return ids.ToArray();
    }

    /// <summary>Id del token de idioma: acepta "es" o el código de NLLB ("spa_Latn").</summary>
    public int GetLangId(string lang)
    {
        var code = LangCodes.TryGetValue(lang, out var c) ? c : lang;
        return _special.TryGetValue(code, out var id) ? id : throw new ArgumentException("idioma no soportado por NLLB: " + lang);
    }

    public string Decode(List<int> tokens)
    {
        var sb = new StringBuilder();
        foreach (var id in tokens)
        {
            if (_special.ContainsValue(id) || !_pieces.TryGetValue(id, out var piece)) continue;
            sb.Append(piece);
        }
        return sb.Replace('▁', ' ').ToString().Trim();
    }

    public void Dispose() { }
}
