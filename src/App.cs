using MideVio.Models;
using MideVio.Services;

namespace MideVio;

/// <summary>La aplicación: da acceso a los ajustes guardados.</summary>
internal sealed class App
{
    public static App? Current { get; } = new App();

    /// <summary>
    /// Se releen del disco en cada acceso, así reflejan lo último guardado. El idioma se guarda
    /// con el diseño (MideVio.ini), que es lo que Program.Main lee al arrancar.
    /// </summary>
    public AppSettings Settings
    {
        get
        {
            var settings = AppSettings.Load();
            var layout = new LayoutPersister();
            layout.Load();
            settings.Language = layout.Language;
            return settings;
        }
    }
}

/// <summary>Lo que el generador de WinForms de .NET 6+ crea; net48 no lo tiene.</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}
