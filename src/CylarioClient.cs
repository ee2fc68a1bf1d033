/*
 * Wraps one HttpClient and one cookie container so that the session cookies set by LoginAsync are
 * sent again by CheckSessionAsync and GetJsonAsync, and can be read back through Cookies and
 * CookieHeader. Redirects are not followed, so the login outcome can be judged from the redirect
 * target. Server certificates pass through ValidateCertificate, which accepts a valid chain or a
 * pinned thumbprint, and can learn a new pin through ConfirmPin. Failures come back as result
 * values rather than exceptions, with Describe turning exceptions into short messages; only
 * cancellation by the caller's token is rethrown.
 */
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace Cylario.CallPop;

/// One HTTP client for everything we ask the engine, with one cookie container so
/// the login session and later requests share the same session.
public sealed class CylarioClient
{
    /// <summary>
    /// The 20-second timeout applies to every request, login included.
    /// </summary>
    readonly HttpClient _http;
    /// <summary>
    /// The handler stores cookies from every response here, so later requests carry the session
    /// that login established.
    /// </summary>
    readonly CookieContainer _cookies = new();
    public string BaseUrl { get; }

    ///< Thumbprint of the server certificate accepted despite policy errors;
    ///< learned on first use once the user confirms it, and then required.
    public string? PinnedThumbprint { get; private set; }
    /// <summary>
    /// Raised once with the new thumbprint when a pin is learned; it runs inside the certificate
    /// callback, so on whatever thread handles the TLS handshake.
    /// </summary>
    public event Action<string>? PinLearned;
    ///< Asks the user whether a certificate seen for the first time may be trusted; unset, none is.
    public Func<string, bool>? ConfirmPin { get; set; }

    public CylarioClient(string baseUrl, string? pinnedThumbprint)
    {
        BaseUrl = baseUrl.TrimEnd('/');
        PinnedThumbprint = pinnedThumbprint;

        var handler = new HttpClientHandler
        {
            CookieContainer = _cookies,
            UseCookies = true,
            AllowAutoRedirect = false,  ///< a login 302 must be seen, not followed
            ServerCertificateCustomValidationCallback = ValidateCertificate,
        };
        _http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(20) };
    }

    /// <summary>
    /// Checks run in order: no certificate rejects; no policy errors accepts; an existing pin must
    /// match; otherwise ConfirmPin decides.
    /// </summary>
    bool ValidateCertificate(HttpRequestMessage request, X509Certificate2? cert, X509Chain? chain, SslPolicyErrors errors)
    {
        if (cert == null) return false;
        var thumbprint = cert.Thumbprint;
        // A certificate that passes normal validation is accepted whatever the pin holds.
        if (errors == SslPolicyErrors.None) return true;  ///< a cert that passes anyway

        // Once a pin exists, the user is not asked again, and any other thumbprint with errors is
        // rejected.
        if (!string.IsNullOrEmpty(PinnedThumbprint))
            return string.Equals(PinnedThumbprint, thumbprint, StringComparison.OrdinalIgnoreCase);

        // An unset ConfirmPin gives null here, which is not true, so the certificate is rejected.
        if (ConfirmPin?.Invoke(thumbprint) != true) return false;
        PinnedThumbprint = thumbprint;  ///< trust on first use, as confirmed — recorded, never silent
        PinLearned?.Invoke(thumbprint);
        return true;
    }

    /// All cookies for the base URL as one Cookie header value.
    public string CookieHeader()
    {
        // Only cookies whose domain and path match the base URL are returned.
        var all = _cookies.GetCookies(new Uri(BaseUrl));
        var sb = new System.Text.StringBuilder();
        foreach (Cookie c in all)
        {
            // Cookies a=1 and b=2 give "a=1; b=2"; an empty container gives "".
            if (sb.Length > 0) sb.Append("; ");
            sb.Append(c.Name).Append('=').Append(c.Value);
        }
        return sb.ToString();
    }

    public IEnumerable<Cookie> Cookies()
    {
        // Enumerated lazily, so each pass reads the container at that moment.
        foreach (Cookie c in _cookies.GetCookies(new Uri(BaseUrl))) yield return c;
    }

    /// A transport failure and a rejected password are reported apart, so they
    /// never share one message.
    public async Task<LoginResult> LoginAsync(string id, string pw, CancellationToken ct = default)
    {
        // The HttpClient's own timeout is not caused by ct, so it falls to the general catch and
        // is reported as Unreachable.
        try
        {
            var form = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["member_id"] = id,
                ["password"] = pw,
            });
            using var res = await _http.PostAsync(BaseUrl + "/auth/login", form, ct);
            // Because AllowAutoRedirect is off, the 302 or 303 comes back here. A Location
            // containing "/login" means the server sent the user back to the login page, so the
            // credentials were rejected. Any other target, including a missing Location (""),
            // counts as success.
            if (res.StatusCode is HttpStatusCode.Found or HttpStatusCode.SeeOther)
            {
                var to = res.Headers.Location?.ToString() ?? "";
                return to.Contains("/login", StringComparison.OrdinalIgnoreCase)
                    ? new LoginResult(LoginOutcome.Rejected, "아이디 또는 비밀번호를 확인하세요.")
                    : new LoginResult(LoginOutcome.Success, "");
            }
            if (res.IsSuccessStatusCode) return new LoginResult(LoginOutcome.Success, "");
            // A 5xx, 408 or 429 is the server's trouble, not the user's; any other status, such as
            // 401, is reported as a rejected login.
            if (IsServerTrouble(res.StatusCode))
                return new LoginResult(LoginOutcome.Unreachable, $"서버가 응답하지 못했습니다 (HTTP {(int)res.StatusCode})");
            return new LoginResult(LoginOutcome.Rejected, $"로그인 실패 (HTTP {(int)res.StatusCode})");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception e)
        {
            // Logs only the exception type and message, never the form fields.
            Log.Warn("로그인 요청이 서버에 닿지 않음: " + e.GetType().Name + ": " + e.Message);
            return new LoginResult(LoginOutcome.Unreachable, "서버에 연결할 수 없습니다: " + Describe(e));
        }
    }

    /// Probes a read-only endpoint to tell whether the session is still good.
    /// An answer that never came is reported as unreachable, never as expired.
    public async Task<(SessionState State, string Reason)> CheckSessionAsync(CancellationToken ct = default)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, BaseUrl + "/crm/active-calls");
            req.Headers.Add("Accept", "application/json");
            using var res = await _http.SendAsync(req, ct);
            // A 302 to the login page is not a success status and is not server trouble, so an
            // expired session ends up as Expired.
            if (res.IsSuccessStatusCode) return (SessionState.Valid, "");
            if (IsServerTrouble(res.StatusCode))
                return (SessionState.Unreachable, $"서버가 응답하지 못했습니다 (HTTP {(int)res.StatusCode})");
            return (SessionState.Expired, $"HTTP {(int)res.StatusCode}");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception e)
        {
            Log.Warn("세션 확인이 서버에 닿지 않음: " + e.GetType().Name + ": " + e.Message);
            return (SessionState.Unreachable, "서버에 연결할 수 없습니다: " + Describe(e));
        }
    }

    /// `null` = the engine did not answer it, which is "not opted out".
    public async Task<bool?> GetPopupEnabledAsync(CancellationToken ct = default)
    {
        // Null covers any non-success status, network failure or unparsable body.
        using var doc = await GetJsonAsync("/crm/my-settings", ct);
        if (doc == null || doc.RootElement.ValueKind != JsonValueKind.Object) return null;
        // Only a literal JSON false opts out: a missing property, or a value such as 0 or "false",
        // counts as enabled.
        return !doc.RootElement.TryGetProperty("popup_enabled", out var el)
            || el.ValueKind != JsonValueKind.False;
    }

    /// Reads the engine's health report, including the capture state and the
    /// blocked extensions with their reasons.
    public async Task<EngineStatus?> GetEngineStatusAsync(CancellationToken ct = default)
    {
        using var doc = await GetJsonAsync("/health/status", ct);
        if (doc == null || doc.RootElement.ValueKind != JsonValueKind.Object) return null;
        var root = doc.RootElement;
        // Healthy only when the property is the JSON literal true.
        var healthy = root.TryGetProperty("healthy", out var h) && h.ValueKind == JsonValueKind.True;
        double? ageMs = root.TryGetProperty("ageMs", out var a) && a.ValueKind == JsonValueKind.Number ? a.GetDouble() : null;

        // Stays null unless last.captureAlive is a JSON boolean.
        bool? captureAlive = null;
        if (root.TryGetProperty("last", out var last) && last.ValueKind == JsonValueKind.Object
            && last.TryGetProperty("captureAlive", out var ca)
            && ca.ValueKind is JsonValueKind.True or JsonValueKind.False)
            captureAlive = ca.ValueKind == JsonValueKind.True;

        var mine = new List<(string, string)>();
        if (root.TryGetProperty("mine", out var m) && m.ValueKind == JsonValueKind.Array)
            foreach (var el in m.EnumerateArray())
            {
                if (el.ValueKind != JsonValueKind.Object) continue;
                // Entries that are not marked as blocked are skipped.
                if (!el.TryGetProperty("blocked", out var b) || b.ValueKind != JsonValueKind.True) continue;
                // ToString gives the string's value for a JSON string and the raw text for a
                // number, so 201 becomes "201".
                var ext = el.TryGetProperty("extension", out var e) ? e.ToString() : "";  ///< may arrive as a JSON number
                var reason = el.TryGetProperty("blockReason", out var r) && r.ValueKind == JsonValueKind.String ? r.GetString() ?? "" : "";
                mine.Add((ext, reason));
            }
        return new EngineStatus(healthy, ageMs, captureAlive, mine);
    }

    /// <summary>
    /// True for any status of 500 or above, 408 Request Timeout, or 429 Too Many Requests.
    /// </summary>
    static bool IsServerTrouble(HttpStatusCode code) =>
        (int)code >= 500 || code == HttpStatusCode.RequestTimeout || code == HttpStatusCode.TooManyRequests;

    /// <summary>
    /// The first pass walks the inner exceptions looking for TLS or socket errors, so a
    /// SocketException deep inside an HttpRequestException still wins.
    /// </summary>
    internal static string Describe(Exception ex)
    {
        for (var e = ex; e != null; e = e.InnerException)
        {
            if (e is AuthenticationException) return "서버 인증서를 확인하지 못했습니다";
            if (e is SocketException se)
                return se.SocketErrorCode switch
                {
                    SocketError.HostNotFound or SocketError.TryAgain or SocketError.NoData => "서버 주소를 찾지 못했습니다",
                    SocketError.ConnectionRefused => "서버가 연결을 받지 않습니다",
                    SocketError.TimedOut => "응답 시간 초과",
                    SocketError.NetworkDown or SocketError.NetworkUnreachable or SocketError.HostUnreachable => "서버까지 가는 네트워크가 없습니다",
                    _ => $"네트워크 오류 ({se.SocketErrorCode})",
                };
        }
        // The second pass falls back to the HttpRequestError category and to timeouts.
        for (var e = ex; e != null; e = e.InnerException)
        {
            if (e is HttpRequestException hre)
                switch (hre.HttpRequestError)
                {
                    case HttpRequestError.NameResolutionError: return "서버 주소를 찾지 못했습니다";
                    case HttpRequestError.SecureConnectionError: return "서버 인증서를 확인하지 못했습니다";
                    case HttpRequestError.ConnectionError: return "서버에 연결하지 못했습니다";
                }
            // HttpClient reports its own timeout as a TaskCanceledException.
            if (e is TaskCanceledException or TimeoutException) return "응답 시간 초과";
        }
        var one = (ex.Message ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
        // A 150-character message keeps its first 100 characters, followed by "…".
        return one.Length <= 100 ? one : one[..100] + "…";
    }

    /// <summary>
    /// The caller owns the returned document and must dispose it, as the callers here do with
    /// using.
    /// </summary>
    public async Task<JsonDocument?> GetJsonAsync(string path, CancellationToken ct = default)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, BaseUrl + path);
            req.Headers.Add("Accept", "application/json");
            using var res = await _http.SendAsync(req, ct);
            if (!res.IsSuccessStatusCode) return null;
            var body = await res.Content.ReadAsStringAsync(ct);
            // An invalid body throws JsonException, which the catch turns into null.
            return JsonDocument.Parse(body);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch { return null; }
    }
}
