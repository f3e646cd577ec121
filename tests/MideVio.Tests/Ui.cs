using System.Reflection;

namespace MideVio.Tests;

/// <summary>
/// Un único hilo STA con bucle de mensajes para todos los tests de WinForms (Mono no admite
/// bien varios hilos de UI), y acceso a los miembros privados del formulario.
/// </summary>
internal static class Ui
{
    private static readonly Control Marshal;

    static Ui()
    {
        Control? created = null;
        var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            created = new Control();
            created.CreateControl();
            _ = created.Handle;
            ready.Set();
            Application.Run();
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        Marshal = created!;
    }

    public static T Run<T>(Func<T> f) => (T)Marshal.Invoke(f);

    public static void Run(Action a) => Marshal.Invoke(a);

    /// <summary>Espera (sin bloquear el hilo de UI) hasta que la condición, evaluada en él, se cumple.</summary>
    public static void WaitUntil(Func<bool> condition, int timeoutMs = 20000, Func<string>? state = null)
    {
        var end = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (!Run(condition))
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("condición no cumplida " + (state == null ? "" : Run(state)));
            Thread.Sleep(50);
        }
    }

    /// <summary>Crea y muestra la ventana principal como lo hace Program.Main, y espera a OnShown.</summary>
    public static MainForm StartMainForm()
    {
        var form = Run(() =>
        {
            var f = new MainForm();
            f.Show();
            return f;
        });
        WaitUntil(() => Get<bool>(form, "_layoutRestored"));
        return form;
    }

    /// <summary>Hay n pestañas y cada una tiene ya su detector (su WebView2 terminó de iniciarse).</summary>
    public static bool TabsReady(MainForm form, int n) => Get<System.Collections.IList>(form, "_detectors") is var d && d.Count == n && !d.Contains(null);

    /// <summary>Escribe la dirección en la barra y navega, como Enter.</summary>
    public static void Navigate(MainForm form, string url) => Run(() =>
    {
        Get<TextBox>(form, "_urlBar").Text = url;
        Call(form, "NavigateToUrl");
    });

    /// <summary>Espera a la ventana abierta con ese título (p. ej. una pregunta modal) y la devuelve.</summary>
    public static Form Dialog(string titleKey, int timeoutMs = 20000)
    {
        var title = MideVio.Services.Strings.Translate(titleKey);
        WaitUntil(() => Application.OpenForms.Cast<Form>().Any(f => f.Text == title), timeoutMs);
        return Run(() => Application.OpenForms.Cast<Form>().First(f => f.Text == title));
    }

    /// <summary>Pulsa el botón de la ventana con ese texto (sin el "&amp;" del atajo).</summary>
    public static void Click(Form dialog, string text) => Run(() =>
        MediaDetectionTests.AllControls(dialog).OfType<Button>().First(b => b.Text.Replace("&", "") == text).PerformClick());

    public static void Close(MainForm form) => Run(() => { form.Close(); form.Dispose(); });

    public static T Get<T>(object target, string name)
    {
        var t = target.GetType();
        var f = t.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        if (f != null) return (T)f.GetValue(target)!;
        var p = t.GetProperty(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!;
        return (T)p.GetValue(target)!;
    }

    public static void Set(object target, string name, object? value) =>
        target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.SetValue(target, value);

    public static object? Call(object target, string name, params object?[] args) =>
        target.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(target, args);

    /// <summary>Carpeta de datos del usuario de los tests (XDG_DATA_HOME la fija tests/run).</summary>
    public static string DataDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MideVio");
}
