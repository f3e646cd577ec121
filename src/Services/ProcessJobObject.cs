using System.Diagnostics;

namespace MideVio.Services;

/// <summary>
/// Ata los procesos hijos (ffmpeg, yt-dlp, whisper) a la vida de la aplicación: los que se le
/// entregan terminan cuando el programa termina.
/// </summary>
internal sealed class ProcessJobObject
{
    private static readonly Lazy<ProcessJobObject> _instance = new(() => new ProcessJobObject());
    public static ProcessJobObject Instance => _instance.Value;

    private readonly List<Process> _processes = new();

    private ProcessJobObject()
    {
        AppDomain.CurrentDomain.ProcessExit += (_, _) => KillAll();
    }

    public void AssignProcess(Process p)
    {
        lock (_processes)
        {
            _processes.RemoveAll(x => { try { return x.HasExited; } catch { return true; } });
            _processes.Add(p);
        }
    }

    private void KillAll()
    {
        lock (_processes)
        {
            foreach (var p in _processes)
            {
                try { if (!p.HasExited) p.Kill(); } catch { }
            }
            _processes.Clear();
        }
    }
}
