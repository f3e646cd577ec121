using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace MideVio.Tests;

/// <summary>
/// El espejo de los hosts de fuera (stubs/mirror/server.py, con los ficheros de prepare.sh) en un
/// puerto libre; MIDEVIO_MIRROR apunta a él, como haría un usuario.
/// </summary>
internal static class Mirror
{
    private static readonly Lazy<string> Started = new(Start);

    public static string Url => Started.Value;

    private static string Start()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var dir = AppDomain.CurrentDomain.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "stubs", "mirror", "server.py"))) dir = Path.GetDirectoryName(dir)!;
        var server = Process.Start(new ProcessStartInfo("/usr/bin/python3", $"\"{Path.Combine(dir, "stubs", "mirror", "server.py")}\" {port}")
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true })!;
        server.ErrorDataReceived += (_, _) => { };
        server.BeginErrorReadLine();
        server.StandardOutput.ReadLine(); // "mirror on …": listening
        EventHandler stop = (_, _) => { try { server.Kill(); } catch { } };
        AppDomain.CurrentDomain.ProcessExit += stop;
        AppDomain.CurrentDomain.DomainUnload += stop;
        var url = $"http://127.0.0.1:{port}";
        Environment.SetEnvironmentVariable("MIDEVIO_MIRROR", url);
        return url;
    }
}
