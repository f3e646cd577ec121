using System.Text.Json;

namespace MideVio.Models;

/// <summary>
/// Preferencias del usuario, guardadas como JSON en LocalApplicationData/MideVio/settings.json.
/// El constructor sin parámetros da los valores por defecto.
/// </summary>
public class AppSettings
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public static string SettingsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MideVio", "settings.json");

    public string OutputDirectory { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "MideVio");
    public string? OpenRouterApiKey { get; set; }
    public string OpenRouterModel { get; set; } = "openai/whisper-large-v3";
    public int MaxConcurrentDownloads { get; set; } = 3;
    public string? CookiesFromBrowser { get; set; }
    public bool DownloadSubtitlesDefault { get; set; }
    public bool TranscribeAudioDefault { get; set; }
    public string SubtitleLanguageDefault { get; set; } = "es";

    public string TranscribeBackend { get; set; } = "local";
    public string WhisperModelVariant { get; set; } = "q5_0";
    public string WhisperLanguage { get; set; } = "auto";
    public string? WhisperBackendOverride { get; set; }
    public int WhisperGpuDevice { get; set; }

    public bool TranslationEnabled { get; set; }
    public string? TranslationTargetLanguage { get; set; }
    public string TranslationBackend { get; set; } = "auto";
    public int TranslationGpuDevice { get; set; } = -1;
    public string TranslationGenerationMode { get; set; } = "greedy";
    public int TranslationBeamWidth { get; set; } = 4;
    public int TranslationBatchSize { get; set; } = 8;
    public string TranslationOpenRouterModel { get; set; } = "openai/gpt-4o-mini";

    /// <summary>Idioma de la interfaz; se guarda en MideVio.ini (App.Settings lo rellena desde allí).</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string Language { get; set; } = "";

    /// <summary>Lee los ajustes del disco; si el fichero falta o no se puede leer, valores por defecto.</summary>
    public static AppSettings Load()
    {
        try
        {
            lock (JsonOptions)
            {
                if (File.Exists(SettingsPath))
                    return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath), JsonOptions) ?? new AppSettings();
            }
        }
        catch { }
        return new AppSettings();
    }

    public void Save()
    {
        // Save y SaveAsync pueden coincidir (botón Guardar y cierre): una escritura cada vez.
        lock (JsonOptions)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            File.WriteAllText(SettingsPath, JsonSerializer.Serialize(this, JsonOptions));
        }
    }

    public Task SaveAsync() => Task.Run(Save);
}
