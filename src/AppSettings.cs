using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Cylario.CallPop;

/// <summary>
/// 설치/연결 설정 저장. 비밀번호는 Windows DPAPI로 보호해 저장합니다
/// (이 PC 계정에서만 풀 수 있어 평문보다 안전).
/// </summary>
public sealed class AppSettings
{
    /// <summary>서버 주소.</summary>
    public string ServerUrl { get; set; } = "";

    public string MemberId { get; set; } = "";

    /// <summary>DPAPI로 보호된 비밀번호(Base64).</summary>
    public string ProtectedPassword { get; set; } = "";

    /// <summary>서버 인증서 지문(자체서명 TLS 핀닝용).</summary>
    public string CertThumbprint { get; set; } = "";

    /// <summary>Windows 시작 시 자동 실행.</summary>
    public bool AutoStart { get; set; } = true;

    private static string Dir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Cylario", "CallPop");

    private static string FilePath => Path.Combine(Dir, "settings.json");

    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                // Fields missing from the file keep their initializer defaults. AutoStart
                // therefore defaults to true.
                var s = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath));
                if (s != null)
                {
                    // A saved file with an empty server address still picks up the address written
                    // by the installer.
                    if (string.IsNullOrWhiteSpace(s.ServerUrl))
                    {
                        s.ServerUrl = ServerUrlFromInstaller();
                    }
                    return s;
                }
            }
        }
        catch { /* 깨진 설정은 기본값으로 */ }

        // An unreadable or corrupt file gives fresh defaults. This leaves the password empty,
        // which leads to the login window.
        return new AppSettings { ServerUrl = ServerUrlFromInstaller() };
    }

    /// <summary>설치 프로그램이 적어 둔 서버 주소.</summary>
    private static string ServerUrlFromInstaller()
    {
        try
        {
            using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Cylario\CallPop");
            return k?.GetValue("ServerUrl") as string ?? "";
        }
        catch
        {
            return "";
        }
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Dir);
            // 원자적 저장: 임시 파일에 쓴 뒤 교체
            var tmp = FilePath + ".tmp";
            // Writing to a temporary file and then moving it over the real file means a crash
            // mid-write never leaves a half-written settings.json.
            File.WriteAllText(tmp, JsonSerializer.Serialize(this,
                new JsonSerializerOptions { WriteIndented = true }));
            File.Move(tmp, FilePath, overwrite: true);
        }
        catch
        {
            // 설정 저장 실패는 다음 실행에 다시 묻는 정도 — 앱은 계속 동작
        }
    }

    public void SetPassword(string? plain)
    {
        if (string.IsNullOrEmpty(plain))
        {
            ProtectedPassword = "";
            return;
        }
        try
        {
            var data = Encoding.UTF8.GetBytes(plain);
            // CurrentUser scope means only this Windows user can unprotect the value. No extra
            // entropy is used, so any process running as this user can also unprotect it.
            var enc = ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);
            ProtectedPassword = Convert.ToBase64String(enc);
        }
        catch
        {
            // If protection fails, no password is stored, and the next start asks for login.
            ProtectedPassword = "";
        }
    }

    public string GetPassword()
    {
        if (string.IsNullOrEmpty(ProtectedPassword))
        {
            return "";
        }
        try
        {
            var enc = Convert.FromBase64String(ProtectedPassword);
            var data = ProtectedData.Unprotect(enc, null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(data);
        }
        catch
        {
            return ""; // 다른 계정/기계에서 만든 값은 복호화되지 않음 → 다시 로그인
        }
    }

    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunName = "CylarioCallPop";

    /// <summary>윈도우 시작 때 실행할 때 붙이는 인자 — 이 인자가 있으면 창을 강제로 띄우지 않고 트레이에만 조용히 상주합니다.</summary>
    public const string AutoStartArg = "--autostart";

    public static void ApplyAutoStart(bool enable)
    {
        try
        {
            // writable is required for SetValue and DeleteValue. A missing Run key skips
            // registration silently.
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
            if (key == null)
            {
                return;
            }
            if (enable)
            {
                var exe = Environment.ProcessPath;
                if (!string.IsNullOrEmpty(exe))
                {
                    // The exe path is quoted so paths containing spaces work. The argument marks
                    // the launch as autostart.
                    key.SetValue(RunName, $"\"{exe}\" {AutoStartArg}");
                }
            }
            else
            {
                // false means deleting an entry that does not exist does not throw.
                key.DeleteValue(RunName, false);
            }
        }
        catch
        {
            // 등록 실패는 기능 동작에 영향 없음(수동 실행)
        }
    }

    /// <summary>시작프로그램(Run) 항목이 예전(인자 없는) 형식으로 남아 있는지 — 한 번만 고쳐 쓰기 위해.</summary>
    public static bool RunValueIsLegacy()
    {
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(RunKey);
            var v = key?.GetValue(RunName) as string;
            // An empty or missing value is not treated as legacy. Only a present value lacking the
            // argument counts.
            return !string.IsNullOrWhiteSpace(v) && !v.Contains(AutoStartArg, StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }
}
