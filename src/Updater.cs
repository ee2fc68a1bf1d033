using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using Microsoft.Win32;

namespace Cylario.CallPop;

/// <summary>
/// 자동 업데이트 — 서버에 올라온 버전을 물어보고, 새 버전이면 zip을 받아 덮어쓰고 다시 시작한다.
/// 서버: GET /client/latest.json → { "version": "...", "sha256": "...", "url": "..." }
/// 인스톨러 없이 배포한다 — 덮어쓰기는 교체기(cmd)가 프로세스가 내려간 뒤에 한다.
/// </summary>
public static class Updater
{
    private const string UninstallKey =
        @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{C7A3F1E2-8B44-4D6A-9F13-DA3B77C0E512}_is1";

    /// <summary>
    /// Only major.minor.build are used, matching the three parts IsNewer compares.
    /// </summary>
    public static string CurrentVersion =>
        Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "0.0.0";

    private sealed record Latest(string version, string sha256, string url);

    public static async Task CheckAsync(CylarioClient client)
    {
        try
        {
            using var doc = await client.GetJsonAsync("/client/latest.json");
            if (doc is null) { return; }
            var e = doc.RootElement;
            var version = Str(e, "version");
            var sha = Str(e, "sha256");
            var url = Str(e, "url");
            // A missing version or url stops quietly; a missing hash is rejected below after
            // download.
            if (string.IsNullOrEmpty(version) || string.IsNullOrEmpty(url)) { return; }
            if (!IsNewer(version, CurrentVersion)) { return; }
            Log.Info($"새 버전 발견: {CurrentVersion} → {version}");

            var tmp = Path.Combine(Path.GetTempPath(), $"CylarioCallPop_{version}.zip");
            // 상대 경로는 우리 서버, 절대(http)는 그대로
            using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
            // A url starting with "http" is used as is; anything else is appended to the client's
            // base address.
            var bytes = await http.GetByteArrayAsync(url.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                ? url : client.BaseUrl + url);
            // The hash is checked on the bytes in memory before anything touches disk, so a
            // mismatched file is never written or applied.
            if (string.IsNullOrEmpty(sha)
                || !string.Equals(Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(), sha,
                    StringComparison.OrdinalIgnoreCase))
            {
                Log.Warn($"업데이트 파일 해시 불일치 — 적용하지 않음({version})");
                return;
            }
            await File.WriteAllBytesAsync(tmp, bytes);
            Log.Info($"업데이트 적용 — {version}으로 바꾸고 다시 시작");
            Apply(tmp);
        }
        catch (Exception e)
        {
            // 오프라인·서버 장애에 앱 자체가 영향받으면 안 된다 — 지금 버전으로 계속 쓴다
            Log.Warn($"업데이트 확인·적용 실패: {e.GetType().Name}: {e.Message}");
        }
    }

    /// <summary>설치된 앱 목록의 버전을 지금 실행 중인 앱에 맞춘다.
    /// 갱신은 zip을 덮어쓰기만 할 뿐 제어판의 정보는 손대지 않아, 새 버전이 되어도 옛 숫자가 남아 있었다.</summary>
    public static void SyncUninstallVersion()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(UninstallKey, writable: true);
            // A missing key means the app was removed from the installed list; it is not
            // recreated.
            if (key is null) { return; } // 제어판에서 지운 뒤에 돌아온 갱신 — 되살리지 않는다
            var location = ((key.GetValue("InstallLocation") as string) ?? "").TrimEnd('\\');
            var here = AppContext.BaseDirectory.TrimEnd('\\');
            // Trailing backslashes are trimmed on both sides so "C:\App\" and "C:\App" compare
            // equal.
            if (!string.Equals(location, here, StringComparison.OrdinalIgnoreCase))
            {
                return; // 다른 곳에 설치된 것은 건드리지 않는다
            }
            var shown = key.GetValue("DisplayVersion") as string ?? "";
            if (shown == CurrentVersion) { return; } // 어긋난 흔적만 고친다 — 매번 덮어쓰지 않는다
            key.SetValue("DisplayVersion", CurrentVersion);
            Log.Info($"설치된 앱 목록의 버전 갱신: {shown} → {CurrentVersion}");
        }
        catch (Exception e)
        {
            Log.Warn($"설치 정보 버전 갱신 실패: {e.Message}");
        }
    }

    private static string Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>
    /// An unparsable version on either side means "not newer", so no update is applied.
    /// </summary>
    private static bool IsNewer(string candidate, string current)
    {
        static string Normalize(string s)
        {
            // 앞의 세 자리만 비교한다
            var parts = s.Split('.');
            return parts.Length >= 3 ? $"{parts[0]}.{parts[1]}.{parts[2]}" : s;
        }
        return Version.TryParse(Normalize(candidate), out var a)
               && Version.TryParse(Normalize(current), out var b) && a > b;
    }

    /// <summary>zip을 풀어 우리 폴더에 덮어쓰고 재시작한다. 덮어쓰기는 앱이 내려간 뒤 교체기 cmd가 한다(파일 잠금).</summary>
    private static void Apply(string zipPath)
    {
        var here = AppContext.BaseDirectory.TrimEnd('\\');
        var stage = Path.Combine(Path.GetTempPath(), "CylarioCallPop_new");
        // A previous stage folder is removed so leftover files from an older extract are not
        // copied over.
        if (Directory.Exists(stage)) { Directory.Delete(stage, true); }
        ZipFile.ExtractToDirectory(zipPath, stage);

        var exe = Path.Combine(here, "Cylario.CallPop.exe");
        var cmd = Path.Combine(Path.GetTempPath(), "CylarioCallPop_update.cmd");
        // The script waits until no Cylario.CallPop.exe process remains, since the running files
        // are locked, then copies, restarts and deletes itself. cmd reads the script in the console
        // code page, so chcp 65001 lets it read the UTF-8 paths below as they are written.
        File.WriteAllText(cmd, $"""
@echo off
chcp 65001 >nul
rem 앱이 완전히 내려갈 때까지 기다린다(파일 잠금 해제)
:wait
tasklist /FI "IMAGENAME eq Cylario.CallPop.exe" | find /I "Cylario.CallPop.exe" >nul
if not errorlevel 1 (
  timeout /t 1 /nobreak >nul
  goto wait
)
xcopy /E /Y /I "{stage}\*" "{here}\" >nul
rmdir /S /Q "{stage}" 2>nul
start "" "{exe}" --autostart
del "%~f0"

""", System.Text.Encoding.Default);
        // The script must start before shutdown, since it is what restarts the app.
        Process.Start(new ProcessStartInfo { FileName = cmd, CreateNoWindow = true, UseShellExecute = false });
        Application.Current.Dispatcher.Invoke(() => Application.Current.Shutdown());
    }
}
