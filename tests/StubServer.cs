using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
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
        // Walks up from the test output folder one parent at a time until stubs/server.js is
        // found; past the root, GetDirectoryName returns null and the constructor throws.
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
        // The cookie header is added only when one is given, so engine and phone posts go without
        // a session.
        if (cookie.Length > 0) req.Headers.Add("Cookie", cookie);
        (await http.SendAsync(req)).EnsureSuccessStatusCode();
    }

    public void Dispose()
    {
        // Kill errors are ignored so that the updates folder below is still deleted.
        try { _node.Kill(); _node.WaitForExit(5000); } catch { }
        Directory.Delete(UpdatesDir, true);
    }
}

/// A loopback HTTPS server with a self-signed certificate, as an office server reached by its IP
/// address; it answers every request with a redirect home, which a login takes as success.
public sealed class SelfSignedServer : IDisposable
{
    readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    readonly X509Certificate2 _cert;
    public string Url { get; }
    public string Thumbprint => _cert.Thumbprint;

    public SelfSignedServer()
    {
        using var key = RSA.Create(2048);
        // Valid from a day ago until a day from now, so small clock differences do not make the
        // certificate expired or not yet valid.
        using var made = new CertificateRequest("CN=crm.office", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
            .CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        // Reloaded from its PFX export so the certificate carries a private key that SslStream can
        // serve.
        _cert = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pfx), null);
        _listener.Start();
        Url = $"https://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}";
        _ = Task.Run(async () =>
        {
            // Runs until Dispose stops the listener; the accept then throws outside the try, which
            // ends the loop.
            while (true)
            {
                using var tcp = await _listener.AcceptTcpClientAsync();
                try
                {
                    using var tls = new SslStream(tcp.GetStream());
                    await tls.AuthenticateAsServerAsync(_cert);
                    var read = new StringBuilder();
                    var buffer = new byte[4096];
                    int n;
                    // Reads until the headers and their announced body are in, or the client
                    // closes, so the answer is not sent while the request is still arriving.
                    while (!Complete(read.ToString()) && (n = await tls.ReadAsync(buffer)) > 0)
                        read.Append(Encoding.ASCII.GetString(buffer, 0, n));
                    // Connection: close keeps it to one request per connection, which is all the
                    // loop handles.
                    await tls.WriteAsync("HTTP/1.1 302 Found\r\nLocation: /\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"u8.ToArray());
                }
                catch (Exception) { }  ///< a client that refused the certificate hung up
            }
        });
    }

    /// The headers and as much body as they announce have arrived.
    static bool Complete(string request)
    {
        var end = request.IndexOf("\r\n\r\n", StringComparison.Ordinal);
        if (end < 0) return false;
        var length = Regex.Match(request[..end], @"Content-Length: (\d+)", RegexOptions.IgnoreCase);
        // With the blank line ending at index 100 and "Content-Length: 5", the request is complete
        // once its length reaches 109.
        return request.Length - end - 4 >= (length.Success ? int.Parse(length.Groups[1].Value) : 0);
    }

    public void Dispose() { _listener.Stop(); _cert.Dispose(); }
}

[CollectionDefinition("stub server")]
public class StubServerCollection : ICollectionFixture<StubServer> { }
