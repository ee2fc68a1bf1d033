using System.IO;
using System.Text;

namespace Cylario.CallPop;

/// <summary>
/// 진단용 로그 파일 — 조용한 장애가 바로 보이도록 사실과 맥락을 남긴다.
/// </summary>
/// <remarks>
/// 전화번호는 뒷 네 자리만 남긴다. 진단에는 충분하고, 파일이 외부로 새도 누구의 번호인지 특정되지 않는다.
/// 편의성을 위해 넣은 것이지 개인정보 보호의 수단이 아니다. (영업·CRM 데이터는 고객 정보다.)
///
/// 위치는 %LOCALAPPDATA%\Cylario\CallPop\logs — 사용자 profile이라 필요한 곳에 이미 있고,
/// 설치 폴더와 달리 관리자 권한 없이 쓸 수 있다. 7일이 지난 파일은 CleanupOld가 지운다.
/// </remarks>
internal static class Log
{
    private const int KeepDays = 7;
    private static readonly object Gate = new();
    private static readonly UTF8Encoding Utf8 = new(false);
    private static readonly TimeSpan RepeatWindow = TimeSpan.FromMinutes(10);

    /// <summary>10분 안에 같은 줄이 또 오면 바로 쓰지 않고 건수만 센다 — 되풀이되는 문구로 파일이 묻히지 않도록.</summary>
    private static readonly Dictionary<string, (DateTime At, int Repeats)> Recent = new();

    public static string Dir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Cylario", "CallPop", "logs");

    public static void Info(string message) => Write("INFO", message);

    public static void Warn(string message) => Write("WARN", message);

    public static void Error(string message, Exception? ex = null) =>
        Write("ERROR", ex == null ? message : $"{message} — {ex}");

    /// <summary>번호를 로그에 그대로 남기지 않는다 — 뒷 네 자리만.</summary>
    public static string MaskPhone(string raw)
    {
        var digits = new string((raw ?? "").Where(char.IsDigit).ToArray());
        if (digits.Length == 0) return "(번호 없음)";
        if (digits.Length < 4) return "****";
        // Non-digits are dropped before counting, so "02-123-4567" becomes "****4567".
        return "****" + digits[^4..];
    }

    /// <summary>오래된 로그 정리.</summary>
    public static void CleanupOld()
    {
        try
        {
            if (!Directory.Exists(Dir)) return;
            var cutoff = DateTime.Now.AddDays(-KeepDays);
            foreach (var path in Directory.EnumerateFiles(Dir, "callpop-*.log"))
            {
                try
                {
                    // Age is judged by last write time, not by the date in the name. A file that
                    // fails to delete is skipped.
                    if (File.GetLastWriteTime(path) < cutoff) File.Delete(path);
                }
                catch
                {
                }
            }
        }
        catch
        {
        }
    }

    private static void Write(string level, string message)
    {
        try
        {
            var now = DateTime.Now;

            // 파일에는 줄 단위로 쓰이므로, 문구 안의 줄바꿈은 잘라서 남긴다 —— 그래야 한 사건이 한 줄에 남고 줄별 집계가 맞는다.
            var flat = message.Replace("\r", " ").Replace("\n", " ⏎ ");

            lock (Gate)
            {
                // The level is part of the key, so the same text as INFO and as WARN is counted
                // separately.
                var key = level + "|" + flat;
                var tail = "";
                if (Recent.TryGetValue(key, out var prev))
                {
                    // The window counts from the first write, not from the last repeat. A line
                    // arriving every minute is written at minute 0 and minute 10, the second time
                    // with "9번 생략".
                    if (now - prev.At < RepeatWindow)
                    {
                        Recent[key] = (prev.At, prev.Repeats + 1);
                        return; // 같은 줄이 거듭된 횟수만 센다
                    }
                    // The skipped count is reported only when the same line comes back after the
                    // window has passed.
                    if (prev.Repeats > 0) tail = $" (앞서 같은 줄 {prev.Repeats}번 생략)";
                }
                // Clearing also throws away any repeat counts not yet reported.
                if (Recent.Count > 256) Recent.Clear(); // 메모리가 새지 않도록 · 진단용일 뿐 어긋나도 무해하다
                Recent[key] = (now, 0);
                Append(now, $"{now:yyyy-MM-dd HH:mm:ss.fff} [{level}] {flat}{tail}{Environment.NewLine}");
            }
        }
        catch
        {
            // 로그 때문에 앱이 죽지 않도록 — 기록 실패는 조용히 넘긴다.
        }
    }

    private static void Append(DateTime now, string text)
    {
        Directory.CreateDirectory(Dir);
        // There is one file per local calendar day.
        var path = Path.Combine(Dir, $"callpop-{now:yyyyMMdd}.log");
        var data = Utf8.GetBytes(text);

        // 다른 프로세스가 같은 파일을 열고 있을 수 있다 — 잠깐 양보해 재시도한다.
        // 다른 프로세스의 읽기·쓰기·삭제를 막지 않도록 공유 모드를 넉넉히 연다.
        for (var i = 0; i < 3; i++)
        {
            try
            {
                // There are three attempts, 20 ms apart. The third IOException reaches Write's
                // catch, and the line is lost.
                using var stream = new FileStream(path, FileMode.Append, FileAccess.Write,
                    FileShare.ReadWrite | FileShare.Delete);
                stream.Write(data, 0, data.Length);
                return;
            }
            catch (IOException) when (i < 2)
            {
                Thread.Sleep(20);
            }
        }
    }
}
