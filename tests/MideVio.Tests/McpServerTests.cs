using System.Diagnostics;
using System.Text.Json;
using MideVio.Models;

namespace MideVio.Tests;

/// <summary>El servidor MCP (mcp_server/server.py junto al exe) hablado por stdio, como lo usa un cliente MCP.</summary>
[Collection("ui")]
public class McpServerTests : IDisposable
{
    private readonly string _out = Path.Combine(Path.GetTempPath(), "mv-mcp-" + Guid.NewGuid().ToString("N"));
    private Process _server = null!;
    private int _id;

    public void Dispose()
    {
        try { _server.Kill(); } catch { }
        File.Delete(AppSettings.SettingsPath);
    }

    private JsonElement Send(string method, object parameters)
    {
        // Each request gets the next id, and the reply must carry the same id, so an out-of-step
        // reply fails.
        var id = ++_id;
        _server.StandardInput.WriteLine(JsonSerializer.Serialize(new { jsonrpc = "2.0", id, method, @params = parameters }));
        _server.StandardInput.Flush();
        // The server writes one JSON-RPC message per line on stdout.
        var reply = JsonDocument.Parse(_server.StandardOutput.ReadLine()!).RootElement;
        Assert.Equal(id, reply.GetProperty("id").GetInt32());
        return reply.GetProperty("result");
    }

    private (bool error, string text) Call(string tool, object arguments)
    {
        var r = Send("tools/call", new { name = tool, arguments });
        // A tool result carries isError and the text of its first content item.
        return (r.GetProperty("isError").GetBoolean(), r.GetProperty("content")[0].GetProperty("text").GetString()!);
    }

    [Fact]
    public void ItListsTheToolsDownloadsTranslatesAndReportsABadUrlAsAToolError()
    {
        _ = Mirror.Url;
        TranslationTests.EnsureModel();
        // Written to the settings file before the server starts, so downloads land in _out and
        // translation uses the cpu backend.
        new AppSettings { OutputDirectory = _out, TranslationBackend = "cpu" }.Save();
        using var web = new WebServer();
        var url = web.Add("/clip.mp4", "video/mp4", MediaDetectionTests.MakeMedia("mp4", "-f lavfi -i testsrc=size=320x240:rate=10 -t 1 -pix_fmt yuv420p"));
        var repo = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(repo, "stubs", "mcp"))) repo = Path.GetDirectoryName(repo)!;
        var psi = new ProcessStartInfo("/usr/bin/python3", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mcp_server", "server.py") + "\"")
        {
            UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        // server.py imports its mcp package from the stubs folder.
        psi.EnvironmentVariables["PYTHONPATH"] = Path.Combine(repo, "stubs", "mcp");
        _server = Process.Start(psi)!;
        // Stderr is read asynchronously and dropped, so the server never waits on a full stderr
        // pipe.
        _server.ErrorDataReceived += (_, _) => { };
        _server.BeginErrorReadLine();

        Assert.Equal("midevio", Send("initialize", new { protocolVersion = "2025-06-18", capabilities = new { }, clientInfo = new { name = "test", version = "1" } })
            .GetProperty("serverInfo").GetProperty("name").GetString());
        var tools = Send("tools/list", new { }).GetProperty("tools").EnumerateArray().ToList();
        Assert.Equal(new[] { "probe_url", "download_video", "download_audio", "download_subtitles", "transcribe_audio_file", "transcribe_url",
            "translate_text", "list_recent_downloads", "get_settings", "diagnostics" }.OrderBy(n => n), tools.Select(t => t.GetProperty("name").GetString()).OrderBy(n => n));
        Assert.Equal("url", tools.First(t => t.GetProperty("name").GetString() == "download_video").GetProperty("inputSchema").GetProperty("required")[0].GetString());

        var (error, path) = Call("download_video", new { url, quality = "360p" });
        Assert.False(error, path);
        Assert.Equal(_out, Path.GetDirectoryName(path));
        Assert.True(File.Exists(path));

        // The tiny NLLB stand-in copies its input: the text comes back through the program's console.
        Assert.Equal((false, "hola mundo"), Call("translate_text", new { text = "hola mundo", source_lang = "es", target_lang = "en" }));

        (error, var reason) = Call("download_video", new { url = web.BaseUrl + "/missing.mp4", quality = "360p" });
        Assert.True(error);
        Assert.Contains("404", reason);
    }
}
