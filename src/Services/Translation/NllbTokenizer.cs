namespace MideVio.Services.Translation;

/// <summary>Modos de generación del traductor NLLB.</summary>
internal enum GenerationMode { Greedy, Beam }

/// <summary>Tokenizador SentencePiece de NLLB-200.</summary>
internal sealed class NllbTokenizer : IDisposable
{
    public static NllbTokenizer Load(string modelDir) => throw new NotImplementedException();

    public int[] Encode(string text, string srcLang) => throw new NotImplementedException();

    public int GetLangId(string lang) => throw new NotImplementedException();

    public string Decode(List<int> tokens) => throw new NotImplementedException();

    public void Dispose() { }
}
