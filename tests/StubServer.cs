using System.Diagnostics;
using System.Net.Http;
using System.Text;
using Xunit;

namespace Cylario.CallPop.Tests;

/// Starts the CRM server stand-in (stubs/server.js) on a free loopback port with its own updates folder.
public sealed class StubServer : IDisposable
{
    readonly Process _node;
    public string Url { get; }
    public string UpdatesDir { get; } = Directory.CreateTempSubdirectory("callpop-updates-").FullName;

    public StubServer()
    {
        var root = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(root, "stubs", "server.js")))
            root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar))
                   ?? throw new InvalidOperationException("stubs/server.js not found");
        var start = new ProcessStartInfo("node", Path.Combine(root, "stubs", "server.js"))
        {
            RedirectStandardOutput = true,
            UseShellExecute = false,
        };
        start.Environment["PORT"] = "0";
        start.Environment["UPDATES_DIR"] = UpdatesDir;
        _node = Process.Start(start)!;
        var line = _node.StandardOutput.ReadLine() ?? throw new InvalidOperationException("stand-in did not start");
        Url = line[line.IndexOf("http://", StringComparison.Ordinal)..].Trim();
    }

    /// Posts JSON to the stand-in, as the phone system, the recording engine or the web page would.
    public async Task PostAsync(string path, string json, string cookie = "")
    {
        using var http = new HttpClient();
        using var req = new HttpRequestMessage(HttpMethod.Post, Url + path)
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json"),
        };
        if (cookie.Length > 0) req.Headers.Add("Cookie", cookie);
        (await http.SendAsync(req)).EnsureSuccessStatusCode();
    }

    public void Dispose()
    {
        try { _node.Kill(); _node.WaitForExit(5000); } catch { }
        Directory.Delete(UpdatesDir, true);
    }
}

[CollectionDefinition("stub server")]
public class StubServerCollection : ICollectionFixture<StubServer> { }
