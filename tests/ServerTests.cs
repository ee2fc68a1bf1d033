/*
 * Runs the client classes against one StubServer shared by every test in the "stub server"
 * collection. Tests change the server's state through PostAsync on /stub/calls, /stub/engine and
 * /crm/my-settings, so a test that changes a member setting puts it back afterwards. LoggedIn
 * returns a CylarioClient holding a session, which the tests pass to CallSocket, the settings and
 * engine calls, and Updater. Socket events are awaited through TaskCompletionSource with the Wait
 * limit, so a broken link fails the test instead of hanging it.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace Cylario.CallPop.Tests;

/// The client's jobs against the CRM server stand-in, through the classes App joins.
[Collection("stub server")]
public class ServerTests(StubServer server)
{
    static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Asserting success here keeps a later failure in a test from being a hidden login failure.
    /// </summary>
    async Task<CylarioClient> LoggedIn()
    {
        var client = new CylarioClient(server.Url, null);
        Assert.Equal(LoginOutcome.Success, (await client.LoginAsync("kim", "kim-pass")).Outcome);
        return client;
    }

    [Fact]
    public async Task Login_tells_success_rejection_and_unreachable_apart()
    {
        await LoggedIn();

        var rejected = await new CylarioClient(server.Url, null).LoginAsync("kim", "wrong");
        Assert.Equal(LoginOutcome.Rejected, rejected.Outcome);
        Assert.Equal("아이디 또는 비밀번호를 확인하세요.", rejected.Message);

        // Starting on port 0 gets a free port, and stopping the listener leaves nothing there, so
        // the login must end as Unreachable rather than Rejected.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var port = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        var unreachable = await new CylarioClient($"http://127.0.0.1:{port}", null).LoginAsync("kim", "kim-pass");
        Assert.Equal(LoginOutcome.Unreachable, unreachable.Outcome);
    }

    [Fact]
    public async Task Login_trusts_a_self_signed_certificate_only_once_the_user_confirms_it()
    {
        // Without ConfirmPin the certificate is not accepted, so the first login is Unreachable
        // and nothing is pinned.
        using var office = new SelfSignedServer();
        var asked = new CylarioClient(office.Url, null);
        var refused = await asked.LoginAsync("kim", "kim-pass");
        Assert.Equal(LoginOutcome.Unreachable, refused.Outcome);
        Assert.Null(asked.PinnedThumbprint);

        string? learned = null;
        // ConfirmPin accepts only this server's thumbprint, and PinLearned then reports that
        // thumbprint back to the caller.
        asked.ConfirmPin = t => t == office.Thumbprint;
        asked.PinLearned += t => learned = t;
        Assert.Equal(LoginOutcome.Success, (await asked.LoginAsync("kim", "kim-pass")).Outcome);
        Assert.Equal(office.Thumbprint, learned);
    }

    [Fact]
    public async Task Socket_connects_and_brings_a_call_for_the_members_extension()
    {
        await using var socket = new CallSocket(await LoggedIn());
        var connected = new TaskCompletionSource();
        var call = new TaskCompletionSource<CallToast>();
        // Handlers are attached before StartAsync so the first state change is not missed;
        // TrySetResult tolerates the event firing more than once.
        socket.StateChanged += (state, _) => { if (state == LinkState.Connected) connected.TrySetResult(); };
        socket.CallReceived += t => call.TrySetResult(t);
        await socket.StartAsync();
        await connected.Task.WaitAsync(Wait);

        // A call for extension 201 posted to the server must reach the socket as a CallToast
        // carrying these same fields.
        await server.PostAsync("/stub/calls", """
            {"event":"initiated","callId":"call-1","direction":"inbound","extension":"201",
             "remote":{"raw":"01012345678"},"customer":{"name":"홍길동"}}
            """);
        var t = await call.Task.WaitAsync(Wait);
        Assert.Equal(("call-1", "initiated", "홍길동", "201", "01012345678"),
            (t.CallId, t.Event, t.CustomerName, t.Extension, t.RemoteRaw));
    }

    [Fact]
    public async Task Socket_without_a_session_or_working_credentials_asks_for_login()
    {
        // This client never logged in, so the socket has no session to use.
        await using var socket = new CallSocket(new CylarioClient(server.Url, null));
        var states = new List<LinkState>();
        var loginRequired = new TaskCompletionSource();
        socket.StateChanged += (state, _) =>
        {
            // The list is locked because StateChanged may run on another thread than the test.
            lock (states) states.Add(state);
            if (state == LinkState.LoginRequired) loginRequired.TrySetResult();
        };
        await socket.StartAsync();
        await loginRequired.Task.WaitAsync(Wait);
        await socket.StopAsync();
        // The socket must ask for login without ever having reached Connected.
        lock (states) Assert.DoesNotContain(LinkState.Connected, states);
    }

    [Fact]
    public async Task Popup_setting_follows_the_members_switch()
    {
        var client = await LoggedIn();
        Assert.True(await client.GetPopupEnabledAsync());
        try
        {
            // The client's session cookie ties the change to this member, and the finally block
            // restores true so the other tests sharing the server see the default.
            await server.PostAsync("/crm/my-settings", """{"popup_enabled":false}""", client.CookieHeader());
            Assert.False(await client.GetPopupEnabledAsync());
        }
        finally
        {
            await server.PostAsync("/crm/my-settings", """{"popup_enabled":true}""", client.CookieHeader());
        }
        // A client with no session gets null rather than true or false.
        Assert.Null(await new CylarioClient(server.Url, null).GetPopupEnabledAsync());
    }

    [Fact]
    public async Task Engine_status_reads_a_blocked_extension_and_a_healthy_report()
    {
        var client = await LoggedIn();

        // One blocked extension in the engine report makes IsBad true, and Blocked carries that
        // (extension, reason) pair.
        await server.PostAsync("/stub/engine", """{"captureAlive":true,"blocked":[{"extension":"202","reason":"overlimit"}]}""");
        var blocked = (await client.GetEngineStatusAsync())!;
        Assert.True(blocked.IsBad);
        Assert.Equal([("202", "overlimit")], blocked.Blocked);

        await server.PostAsync("/stub/engine", """{"captureAlive":true,"blocked":[]}""");
        var healthy = (await client.GetEngineStatusAsync())!;
        Assert.False(healthy.IsBad);
        Assert.True(healthy.CaptureAlive);
    }

    [Fact]
    public async Task Update_downloads_and_checks_only_a_newer_version()
    {
        var client = await LoggedIn();
        // Offered is the zip in the server's updates folder named by its version, and Downloaded
        // is where Updater saves it in the temp folder.
        string Offered(string version) => Path.Combine(server.UpdatesDir, version + ".zip");
        string Downloaded(string version) => Path.Combine(Path.GetTempPath(), $"CylarioCallPop_{version}.zip");

        using (var zip = ZipFile.Open(Offered("99.0.0"), ZipArchiveMode.Create))
            using (var w = new StreamWriter(zip.CreateEntry("readme.txt").Open())) w.Write("new build");
        // Removing any earlier download makes the byte comparison prove that this run fetched the
        // file.
        File.Delete(Downloaded("99.0.0"));
        try
        {
            // On Linux, Apply cannot start its Windows script after the download; CheckAsync logs that.
            await Updater.CheckAsync(client);
            Assert.Equal(File.ReadAllBytes(Offered("99.0.0")), File.ReadAllBytes(Downloaded("99.0.0")));
        }
        finally
        {
            File.Delete(Offered("99.0.0"));
            File.Delete(Downloaded("99.0.0"));
        }

        // With 0.0.1 offered, CheckAsync must not download it, so no file appears in the temp
        // folder.
        File.WriteAllBytes(Offered("0.0.1"), [1, 2, 3]);
        await Updater.CheckAsync(client);
        Assert.False(File.Exists(Downloaded("0.0.1")));
    }
}
