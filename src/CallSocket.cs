/*
 * Keeps a Socket.IO connection to the server's /crm namespace alive and turns each incoming
 * crm:call message into a CallToast. StartAsync cancels any earlier run and launches RunAsync
 * without awaiting it. Each pass of that loop checks the session, logs in again from saved
 * settings if the session has expired, then opens a WebSocket that carries the session cookie and
 * stays on it until it drops. Failures and drops wait with a delay that doubles up to five
 * minutes. State changes go out through StateChanged, and parsed calls go out through
 * CallReceived.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;

namespace Cylario.CallPop;

using SocketIOClient;
using SocketIOClient.Transport;

/// <summary>
/// CRM의 /crm 통로에 붙어 전화 알림을 받는다.
/// 끊기면 중지될 때까지 다시 붙인다.
/// </summary>
public sealed class CallSocket : IAsyncDisposable
{
    /// <summary>
    /// Provides the session check, login, base URL and cookie header that each connection attempt
    /// uses.
    /// </summary>
    private readonly CylarioClient _client;
    /// <summary>
    /// Set only after ConnectAsync succeeds, and cleared when that socket drops, so IsConnected and
    /// StopAsync see only the live socket.
    /// </summary>
    private SocketIO? _io;
    private CancellationTokenSource? _cts;

    public CallSocket(CylarioClient client) => _client = client;

    /// <summary>최대 재접속 간격.</summary>
    private static readonly TimeSpan MaxBackoff = TimeSpan.FromMinutes(5);

    /// <summary>전화 알림이 들어올 때마다 알림.</summary>
    public event Action<CallToast>? CallReceived;

    /// <summary>상태가 바뀔 때마다 알림. UI에서 표시하는 쪽으로 넘길 때 쓴다.</summary>
    public event Action<LinkState, string>? StateChanged;

    /// <summary>지금 소켓이 연결돼 있나.</summary>
    public bool IsConnected => _io?.Connected ?? false;

    /// <summary>직전에 보낸 상태 — 같은 상태를 되풀이해 띄우지 않으려고.</summary>
    private LinkState? _last;

    /// <summary>
    /// Records the state in _last, which RunAsync reads to decide whether to report Connecting
    /// again, then logs it and raises StateChanged on every call.
    /// </summary>
    private void Report(LinkState state, string message)
    {
        _last = state;
        if (state == LinkState.Connected) Log.Info("서버 연결됨");
        else Log.Info($"연결 상태: {state} {message}");
        StateChanged?.Invoke(state, message);
    }

    /// <summary>
    /// Stopping first cancels the previous loop's token before a new one is made. Resetting _last
    /// makes the new loop's first pass report Connecting. The loop task is discarded, so errors are
    /// handled inside RunAsync itself.
    /// </summary>
    public async Task StartAsync()
    {
        await StopAsync();
        _last = null;
        _cts = new CancellationTokenSource();
        _ = RunAsync(_cts.Token);
    }

    private async Task RunAsync(CancellationToken ct)
    {
        // Starts at 2 seconds and goes back to 2 seconds after each successful connect, so a drop
        // after a long stable session retries quickly.
        var backoff = TimeSpan.FromSeconds(2);
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // "Connecting" is only raised at the start or after a live connection ended, so
                // repeated failures keep showing Unreachable or LoginRequired rather than flickering
                // back to Connecting.
                if (_last is null or LinkState.Connected)
                    Report(LinkState.Connecting, "");

                // The session is checked before the socket is built, so the cookie header sent in
                // the handshake reflects a valid or freshly renewed login.
                var (state, message) = await _client.CheckSessionAsync(ct);
                if (state == SessionState.Unreachable)
                {
                    Report(LinkState.Unreachable, message);
                    await Task.Delay(backoff, ct);
                    // The continue skips the delay at the bottom of the loop, so this path waits
                    // once per pass rather than twice.
                    backoff = Next(backoff);
                    continue;
                }
                if (state == SessionState.Expired)
                {
                    // Settings are reloaded on each attempt, so credentials changed while the loop
                    // runs are used on the next pass.
                    var s = AppSettings.Load();
                    var login = await _client.LoginAsync(s.MemberId, s.GetPassword(), ct);
                    if (!login.Ok)
                    {
                        // A login that could not reach the server is reported as Unreachable. Any
                        // other failure means the user must fix the credentials.
                        Report(login.Outcome == LoginOutcome.Unreachable
                            ? LinkState.Unreachable : LinkState.LoginRequired,
                               login.Message);
                        await Task.Delay(backoff, ct);
                        backoff = Next(backoff);
                        continue;
                    }
                }

                // polling은 요청마다 쿠키 헤더 전체를 보내 서버의 헤더 크기 한계에 걸릴 수 있다.
                // WebSocket 업그레이드는 핸드셰이크 한 번이면 되어 이쪽을 쓴다.
                var client = new SocketIO(_client.BaseUrl + "/crm", new SocketIOOptions
                {
                    Transport = TransportProtocol.WebSocket,
                    Reconnection = false, // 재접속은 이 루프가 맡는다
                    ExtraHeaders = new Dictionary<string, string>
                    {
                        ["Cookie"] = _client.CookieHeader(),
                        // 서버에 "이건 CallPop"을 알린다.
                        // 다른 데스크톱 앱도 같은 통로로 접속하므로
                        // 이 연결이 그쪽과 섞이지 않게 가른다.
                        ["x-cylario-client"] = "callpop",
                    },
                });

                // Handlers are attached before ConnectAsync, so the Connected report and early
                // events are not missed.
                client.OnConnected += (_, _) => Report(LinkState.Connected, "");
                client.OnDisconnected += (_, reason) => Log.Info("소켓 끊김: " + reason);
                client.On("crm:call", res =>
                {
                    try
                    {
                        // Only the first argument is read. A null result (not an object, or no
                        // callId) is dropped silently. A parse exception is logged and does not
                        // reach the socket library.
                        var toast = Parse(res.GetValue<JsonElement>(0));
                        if (toast is not null) CallReceived?.Invoke(toast);
                    }
                    catch (Exception e) { Log.Warn("통화 알림 해석 실패: " + e.Message); }
                });

                // If the connect fails, the socket is disposed and the exception is rethrown to
                // the outer catch, which reports Unreachable and then backs off.
                try { await client.ConnectAsync(ct); }
                catch { try { client.Dispose(); } catch { } throw; }
                _io = client;
                backoff = TimeSpan.FromSeconds(2);

                // 끊길 때까지 머문다 — Socket.IO 자체 재접속은 꺼 두었고,
                // 로그인이 만료됐을 땐 새 로그인을 해야 하므로 이 바깥에서 본다.
                while (!ct.IsCancellationRequested && client.Connected)
                    await Task.Delay(1000, ct);

                // Reached when the once-per-second poll sees the socket disconnected or
                // cancellation requested.
                try { client.Dispose(); } catch { }
                _io = null;
                // This also sets _last to Connecting, so the next pass does not report Connecting
                // a second time.
                if (!ct.IsCancellationRequested)
                    Report(LinkState.Connecting, "연결이 끊겨 다시 연결하는 중");
            }
            catch (OperationCanceledException) { break; }
            catch (Exception e)
            {
                Log.Warn("연결 실패: " + e.GetType().Name + ": " + e.Message);
                // A cancellation thrown by any awaited delay or call is caught first and ends the
                // loop. Every other failure is shown and retried.
                Report(LinkState.Unreachable, CylarioClient.Describe(e));
            }

            if (ct.IsCancellationRequested) break;
            // Successive waits run 2, 4, 8 and so on up to 256 seconds, then stay at 300 seconds.
            try { await Task.Delay(backoff, ct); }
            catch { break; }
            backoff = Next(backoff);
        }
    }

    /// <summary>
    /// Doubles the delay and caps it at MaxBackoff. For example, 160 seconds doubles to 320
    /// seconds, which is returned as 300 seconds.
    /// </summary>
    private static TimeSpan Next(TimeSpan cur)
    {
        var n = TimeSpan.FromMilliseconds(cur.TotalMilliseconds * 2);
        return n > MaxBackoff ? MaxBackoff : n;
    }

    /// <summary>
    /// Reads fields leniently. Missing or wrongly typed values become "", false, 0 or null, and
    /// only a non-object payload or an empty callId returns null. Name and company stay null when
    /// absent, unlike the other strings.
    /// </summary>
    internal static CallToast? Parse(JsonElement e)
    {
        // S returns "" for a missing or non-string field. B is true only for a JSON true, so a
        // string "true" counts as false.
        string S(string k) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
        bool B(string k) => e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.True;
        // Of also trims surrounding whitespace.
        string Of(JsonElement el, string k) => el.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? (v.GetString() ?? "").Trim() : "";

        if (e.ValueKind != JsonValueKind.Object) return null;

        var remote = "";
        if (e.TryGetProperty("remote", out var r) && r.ValueKind == JsonValueKind.Object
            && r.TryGetProperty("raw", out var raw) && raw.ValueKind == JsonValueKind.String)
            remote = raw.GetString() ?? "";

        string? name = null, company = null;
        var dept = ""; var title = ""; var stage = ""; var owner = "";
        if (e.TryGetProperty("customer", out var c) && c.ValueKind == JsonValueKind.Object)
        {
            if (c.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String) name = n.GetString();
            if (c.TryGetProperty("company", out var co) && co.ValueKind == JsonValueKind.String) company = co.GetString();
            dept  = Of(c, "department");
            title = Of(c, "jobTitle");
            stage = Of(c, "stageLabel");
            owner = Of(c, "ownerName");
        }

        DateTime? lastAt = null; var lastSummary = ""; var missedCount = 0;
        if (e.TryGetProperty("card", out var card) && card.ValueKind == JsonValueKind.Object)
        {
            // RoundtripKind keeps a UTC or offset marker, so ToLocalTime converts it correctly. An
            // empty or unparseable value leaves lastAt null.
            if (DateTime.TryParse(Of(card, "lastConsultAt"), null,
                    System.Globalization.DateTimeStyles.RoundtripKind, out var dt))
                lastAt = dt.ToLocalTime();
            lastSummary = Of(card, "lastConsultSummary");
            // GetInt32 throws on a number that does not fit an Int32, such as 1.5. That exception
            // leaves Parse and is logged by the handler.
            if (card.TryGetProperty("missedCount", out var mc) && mc.ValueKind == JsonValueKind.Number)
                missedCount = mc.GetInt32();
        }

        // 한 번호에 고객이 여럿이면 표시를 한 줄로 압축한다 (그래도 얼마나 되는지는 남긴다)
        if (e.TryGetProperty("customers", out var many) && many.ValueKind == JsonValueKind.Array
            && many.GetArrayLength() > 1 && !string.IsNullOrEmpty(name ?? company))
        {
            // For example, with three entries in customers and a name of "A", the name becomes "A
            // 외 2명". The suffix goes on the company only when the name is null.
            var extra = $" 외 {many.GetArrayLength() - 1}명";
            if (!string.IsNullOrEmpty(name)) name += extra;
            else company += extra;
        }

        var callId = S("callId");
        if (string.IsNullOrEmpty(callId)) return null;

        // 기본은 연결됨 — 서버가 보내지 않은 채 부재중으로 오해되지 않게
        var connected = !e.TryGetProperty("connected", out var conn) || conn.ValueKind != JsonValueKind.False;

        string colleagueExt = "", colleagueName = "";
        if (e.TryGetProperty("colleague", out var colleague) && colleague.ValueKind == JsonValueKind.Object)
        {
            colleagueExt  = Of(colleague, "extension");
            colleagueName = Of(colleague, "name");
        }

        // The arguments are positional, so their order must match the CallToast record's parameter
        // order exactly.
        return new CallToast(
            S("event"),
            callId,
            S("direction"),
            B("missed"),
            remote,
            name,
            company,
            S("extension"),
            dept,
            title,
            stage,
            owner,
            lastAt,
            lastSummary,
            missedCount,
            connected,
            colleagueExt,
            colleagueName,
            S("answeredBy"),
            B("handedOff"),
            B("quiet"),
            S("transferredTo"));
    }

    /// <summary>
    /// Returns at once. The loop notices cancellation at its next awaited delay, and disposing _io
    /// ends the current connection.
    /// </summary>
    public Task StopAsync()
    {
        try { _cts?.Cancel(); } catch { }
        _cts = null;
        if (_io is not null)
        {
            try { _io.Dispose(); } catch { }
            _io = null;
        }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Disposal only stops the connection. The same instance can be started again afterwards.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        _ = StopAsync();
        return ValueTask.CompletedTask;
    }
}
