/*
 * Checks client rules that run without the StubServer. These are CallSocket.Parse turning a JSON
 * payload into a CallToast, EngineStatus.Summary wording, CylarioClient.Describe wording for
 * exceptions, and Log masking, de-duplication and cleanup. Each test passes fixed input straight
 * to a static member or a record and compares the exact text or value, so a wording change in
 * those members needs the same change here. The Log test writes to the real log folder and today's
 * file.
 */
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using Xunit;

namespace Cylario.CallPop.Tests;

/// Rules that need no server: payload parsing, engine wording, error wording and the log.
public class RuleTests
{
    /// <summary>
    /// Turns the JSON text into its root element; the result is null when CallSocket.Parse rejects
    /// the payload, so tests use ! only on valid payloads.
    /// </summary>
    static CallToast? Parse(string json) => CallSocket.Parse(JsonDocument.Parse(json).RootElement);

    [Fact]
    public void Parse_adds_the_other_customers_to_the_name_or_else_the_company()
    {
        // With a name and three entries in customers, the count is 3 - 1 = 2 and goes after the
        // name, while the company stays as sent.
        var named = Parse("""{"callId":"c1","customer":{"name":"홍길동","company":"가나상사"},"customers":[{},{},{}]}""")!;
        Assert.Equal("홍길동 외 2명", named.CustomerName);
        Assert.Equal("가나상사", named.CustomerCompany);

        // With no name, the extra count (2 - 1 = 1) goes after the company instead, and the name
        // stays null.
        var company = Parse("""{"callId":"c1","customer":{"company":"가나상사"},"customers":[{},{}]}""")!;
        Assert.Null(company.CustomerName);
        Assert.Equal("가나상사 외 1명", company.CustomerCompany);
    }

    [Fact]
    public void Parse_drops_a_payload_without_a_string_callId_and_defaults_connected_to_true()
    {
        // A numeric callId is treated like a missing one, and both give null.
        Assert.Null(Parse("""{"callId":42,"event":"ended"}"""));
        Assert.Null(Parse("""{"event":"ended"}"""));

        // An absent connected reads as true; only an explicit false gives false.
        Assert.True(Parse("""{"callId":"c1","event":"ended"}""")!.Connected);
        Assert.False(Parse("""{"callId":"c1","event":"ended","connected":false}""")!.Connected);
    }

    [Fact]
    public void Parse_reads_the_colleague_and_the_card()
    {
        var t = Parse("""
            {"callId":"c1","colleague":{"extension":" 305 ","name":"박대리"},
             "card":{"lastConsultAt":"2026-03-14T01:20:00Z","lastConsultSummary":"견적 요청","missedCount":2}}
            """)!;
        // The extension comes back with its surrounding spaces trimmed.
        Assert.Equal("305", t.ColleagueExt);
        Assert.Equal("박대리", t.ColleagueName);
        // The UTC time in the card is converted to local time, and the Kind check shows the value
        // is marked Local.
        Assert.Equal(new DateTime(2026, 3, 14, 1, 20, 0, DateTimeKind.Utc).ToLocalTime(), t.LastConsultAt);
        Assert.Equal(DateTimeKind.Local, t.LastConsultAt!.Value.Kind);
        Assert.Equal("견적 요청", t.LastConsultSummary);
        Assert.Equal(2, t.MissedCount);
    }

    /// <summary>
    /// Builds an EngineStatus whose third argument is always true, with the blocked (extension,
    /// reason) pairs as a list.
    /// </summary>
    static EngineStatus Engine(bool healthy, double? ageMs, params (string, string)[] blocked) =>
        new(healthy, ageMs, true, blocked.ToList());

    [Fact]
    public void EngineSummary_tells_no_signal_from_not_seeing_calls()
    {
        // With healthy false, a null age or 75,001 ms gives the no-signal wording, while exactly
        // 75,000 ms still gives the not-seeing-calls wording.
        Assert.StartsWith("녹취 엔진 신호 없음", Engine(false, null).Summary);
        Assert.StartsWith("녹취 엔진 신호 없음", Engine(false, 75_001).Summary);
        Assert.StartsWith("녹취 엔진이 통화를 보지 못하고 있음", Engine(false, 75_000).Summary);
    }

    [Fact]
    public void EngineSummary_names_the_block_reason_and_healthy_is_normal()
    {
        // Each block reason gets its own wording in parentheses, and an empty reason falls back to
        // the generic blocked wording.
        Assert.Equal("201번 전화기 녹취 안 됨(라이선스 정지·만료) — 관리자에게 문의하세요", Engine(true, 10, ("201", "license")).Summary);
        Assert.Contains("(라이선스 회선 수 초과)", Engine(true, 10, ("201", "overlimit")).Summary);
        Assert.Contains("(녹취 대상으로 등록 안 됨)", Engine(true, 10, ("201", "unregistered")).Summary);
        Assert.Contains("(녹취 차단)", Engine(true, 10, ("201", "")).Summary);

        var healthy = Engine(true, 10);
        Assert.Equal("정상", healthy.Summary);
        Assert.False(healthy.IsBad);
    }

    [Fact]
    public void Describe_words_network_failures_and_cuts_long_messages()
    {
        // Puts a SocketException with the given code inside an HttpRequestException, so Describe
        // has to read the inner exception to word it.
        HttpRequestException Wrapped(SocketError code) =>
            new(HttpRequestError.ConnectionError, "x", new SocketException((int)code));

        Assert.Equal("서버가 연결을 받지 않습니다", CylarioClient.Describe(Wrapped(SocketError.ConnectionRefused)));
        Assert.Equal("서버 주소를 찾지 못했습니다", CylarioClient.Describe(Wrapped(SocketError.HostNotFound)));
        // A cancellation whose inner exception is a TimeoutException is worded as a timeout.
        Assert.Equal("응답 시간 초과", CylarioClient.Describe(new TaskCanceledException("x", new TimeoutException())));

        // A 150-character message is cut to its first 100 characters plus an ellipsis.
        var cut = CylarioClient.Describe(new InvalidOperationException(new string('가', 150)));
        Assert.Equal(new string('가', 100) + "…", cut);
    }

    [Fact]
    public void MaskPhone_keeps_only_the_last_four_digits()
    {
        // Input with no digits gives the no-number text, fewer than four digits gives four
        // asterisks only, and otherwise the last four digits follow the asterisks.
        Assert.Equal("(번호 없음)", Log.MaskPhone("없음"));
        Assert.Equal("****", Log.MaskPhone("123"));
        Assert.Equal("****5678", Log.MaskPhone("010-1234-5678"));
    }

    [Fact]
    public void Log_writes_a_repeated_line_once_and_removes_week_old_files()
    {
        // The Guid makes the line unique, so earlier runs writing to the same daily file cannot
        // match it.
        var line = "반복 확인 " + Guid.NewGuid();
        Log.Info(line);
        Log.Info(line);
        var today = Path.Combine(Log.Dir, $"callpop-{DateTime.Now:yyyyMMdd}.log");
        Assert.Single(File.ReadAllLines(today), l => l.Contains(line));

        // The file gets a last-write time eight days back, and CleanupOld removes it by that age
        // while today's file stays.
        var old = Path.Combine(Log.Dir, "callpop-20000101.log");
        File.WriteAllText(old, "old");
        File.SetLastWriteTime(old, DateTime.Now.AddDays(-8));
        Log.CleanupOld();
        Assert.False(File.Exists(old));
        Assert.True(File.Exists(today));
    }
}
