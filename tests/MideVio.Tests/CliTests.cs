using System.Diagnostics;

namespace MideVio.Tests;

/// <summary>El modo consola tal como lo arranca un usuario: mono MideVio.exe --…</summary>
public class CliTests
{
    /// <summary>
    /// Runs in the test's own working directory; RunExeIn is for commands that read or write files
    /// relative to a folder.
    /// </summary>
    internal static (int code, string stdout) RunExe(params string[] args) => RunExeIn(Directory.GetCurrentDirectory(), args);

    internal static (int code, string stdout) RunExeIn(string folder, params string[] args)
    {
        var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "MideVio.exe");
        // Each argument is wrapped in double quotes so a path with spaces reaches the program as
        // one argument.
        var psi = new ProcessStartInfo("mono", "\"" + exe + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\"")))
        {
            WorkingDirectory = folder,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        using var p = Process.Start(psi)!;
        var stdout = p.StandardOutput.ReadToEnd();
        // Stderr is read and dropped; only stdout carries the single JSON line the tests check.
        p.StandardError.ReadToEnd();
        p.WaitForExit();
        // Trim drops the trailing newline so a whole-line Assert.Equal can match.
        return (p.ExitCode, stdout.Trim());
    }

    [Fact]
    public void VersionAndHelpAnswerWithOneOkLine()
    {
        var (code, stdout) = RunExe("--version");
        Assert.Equal(0, code);
        Assert.StartsWith("{\"ok\":true,\"version\":\"", stdout);
        (code, stdout) = RunExe("--help");
        Assert.Equal(0, code);
        Assert.Equal("{\"ok\":true}", stdout);
    }

    [Fact]
    public void UnknownCommandMissingArgumentAndMissingFileFailWithOneErrorLine()
    {
        var (code, stdout) = RunExe("--frobnicate");
        Assert.Equal(1, code);
        Assert.Contains("\"ok\":false", stdout);
        Assert.Contains("--frobnicate", stdout);

        (code, stdout) = RunExe("--translate-srt", "--from", "es", "--in", "x.srt");
        Assert.Equal(1, code);
        Assert.Contains("falta --to", stdout);

        (code, stdout) = RunExe("--translate-text", "--from", "es", "--to", "en", "--in", "/no/existe.txt", "--out", "/tmp/o.txt");
        Assert.Equal(1, code);
        Assert.Contains("no existe", stdout);
        // A failure prints exactly one line, with nothing after it.
        Assert.Single(stdout.Split('\n'));
    }
}
