using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using H.NotifyIcon;

namespace Cylario.CallPop;

/// <summary>
/// 트레이 상주 앱. 담다 서버에 붙어서 전화가 오면 팝업으로 알려줍니다.
/// </summary>
public partial class App : Application
{
    private TaskbarIcon? _tray;
    private MenuItem? _statusItem;
    private AppSettings _settings = new();
    private CylarioClient? _client;
    private CallSocket? _socket;
    private StatusWindow? _statusWindow;
    private bool _loginOpen;

    /// <summary>연결 상태(트레이·상태 창이 읽습니다).</summary>
    public LinkState State { get; private set; }
    public string StateMessage { get; private set; } = "";

    /// <summary>마지막 연결 오류(서버에서 온 이유).</summary>
    public string LastError { get; private set; } = "";
    public System.DateTime? LastErrorAt { get; private set; }

    /// <summary>오류 뒤에 정상으로 돌아온 시각.</summary>
    public System.DateTime? RecoveredAt { get; private set; }

    /// <summary>전화 팝업 설정. null 이면 아직 서버에 묻지 않은 것(알 수 없음).</summary>
    public bool? PopupEnabled { get; private set; }

    /// <summary>녹취엔진 상태.</summary>
    public EngineStatus? Engine { get; private set; }

    public string ServerUrl => _settings.ServerUrl;
    public string MemberId => _settings.MemberId;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        try
        {
            Log.CleanupOld();

            // 윈도우 시작 때 실행(--autostart)은 트레이에만 조용히 — 상태 창을 강제로 띄우지 않음.
            bool startedWithArg = e.Args.Any(a => string.Equals(a, AppSettings.AutoStartArg, System.StringComparison.OrdinalIgnoreCase));

            // Checks for a second launch before settings are loaded or the tray is built, so a
            // duplicate process never shows a second icon or opens a second socket.
            if (!SingleInstance.Acquire())
            {
                bool delivered = SingleInstance.SignalFirstInstance();
                Log.Info($"이미 실행 중 — 실행 중인 앱에 창을 띄우라고 알림({(delivered ? "전달" : "실패")})");
                Shutdown();
                return;
            }

            // Handlers are registered only after the single-instance check, so a duplicate that
            // exits early never installs them.
            RegisterCrashHandlers();
            _settings = AppSettings.Load();

            // 예전 버전은 인자 없이 Run 에 등록했다 — 한 번만 새 값으로 고쳐 쓴다.
            bool adoptedLegacy = _settings.AutoStart && AppSettings.RunValueIsLegacy();
            // Treats a missing argument as a Windows-start launch only when the old Run entry was
            // found, because that entry carried no argument at all. A manual launch with other
            // arguments is never treated as autostart.
            bool autoStart = startedWithArg || (e.Args.Length == 0 && adoptedLegacy);
            // Rewrites the Run value once. Afterwards RunValueIsLegacy returns false, so this
            // branch does not repeat on later starts.
            if (adoptedLegacy)
            {
                AppSettings.ApplyAutoStart(true);
            }

            Log.Info($"시작 v{Updater.CurrentVersion} 인자=[{string.Join(' ', e.Args)}] 자동시작={autoStart}");
            Updater.SyncUninstallVersion();
            BuildTray();
            // Polls the recording engine every 60 seconds. RefreshEngineAsync skips the server
            // call unless the state is Connected.
            _engineTimer = new DispatcherTimer { Interval = EngineCheckEvery };
            _engineTimer.Tick += (_, _) => _ = RefreshEngineAsync();
            _engineTimer.Start();

            // 다른 인스턴스가 보내는 "창을 띄워라" 신호
            SingleInstance.ListenForActivation(() => Dispatcher.InvokeAsync(ShowStatus));

            // 저장된 아이디·비밀번호가 있으면 실행 즉시 연결. 없으면 로그인 → 연결.
            var result = await TryAutoConnectAsync();
            // Opens the login window whenever it is needed, even on autostart, because a silent
            // start cannot connect without credentials.
            if (result == AutoConnect.NeedLogin)
            {
                ShowLogin();
            }
            else if (!autoStart)
            {
                ShowStatus();            // 직접 켰으면 상태 창을 보여준다(트레이에 묻히지 않게)
            }

            // 자동 시작은 조용히 — 2분이 넘도록 못 붙으면 그때만 알림.
            if (autoStart)
            {
                // Not awaited. Startup finishes now, and the check runs on its own two minutes
                // later.
                _ = NoticeIfStillUnreachableAsync();
            }
        }
        catch (System.Exception ex)
        {
            Log.Error("시작 중 오류", ex);
        }
    }

    /// <summary>알 수 없는 예외가 나도 창이 꺼지지 않게 — 로그만 남기고 앱은 계속 돕니다.</summary>
    private void RegisterCrashHandlers()
    {
        DispatcherUnhandledException += (_, e) =>
        {
            Log.Error("처리되지 않은 화면 오류", e.Exception);
            // Marks the exception handled so WPF does not end the process after a UI-thread fault.
            e.Handled = true;
        };
        System.AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            Log.Error("처리되지 않은 오류", e.ExceptionObject as System.Exception);
        System.Threading.Tasks.TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Log.Error("관찰되지 않은 작업 오류", e.Exception);
            // Marks the task exception observed so it is not escalated after being logged.
            e.SetObserved();
        };
    }

    private void BuildTray()
    {
        _tray = new TaskbarIcon
        {
            ToolTipText = "담다 CRM",
            Icon = _iconNormal = LoadIcon(),
            NoLeftClickDelay = true,     // 왼쪽 클릭으로 바로 상태 창
        };

        var menu = new System.Windows.Controls.ContextMenu();

        // 첫 줄: 지금 연결 상태
        _statusItem = new MenuItem { Header = StatusLine(), IsEnabled = false };
        menu.Items.Add(_statusItem);
        menu.Items.Add(new Separator());

        var statusView = new MenuItem { Header = "상태 보기" };
        statusView.Click += (_, _) => ShowStatus();
        menu.Items.Add(statusView);

        var openWeb = new MenuItem { Header = "담다 열기" };
        openWeb.Click += (_, _) => OpenWeb("/files");
        menu.Items.Add(openWeb);

        var crm = new MenuItem { Header = "고객 관리" };
        crm.Click += (_, _) => OpenWeb("/crm");
        menu.Items.Add(crm);

        var login = new MenuItem { Header = "연결 설정" };
        login.Click += (_, _) => ShowLogin();
        menu.Items.Add(login);
        menu.Items.Add(new Separator());

        var quit = new MenuItem { Header = "종료" };
        quit.Click += (_, _) => Quit();
        menu.Items.Add(quit);

        _tray.ContextMenu = menu;

        // 우클릭하기 직전에 첫 줄을 최신 상태로 고친다.
        menu.Opened += (_, _) =>
        {
            if (_statusItem != null) { _statusItem.Header = StatusLine(); }
        };

        // 더블클릭·왼쪽 클릭: 상태 창.
        _tray.TrayMouseDoubleClick += (_, _) => ShowStatus();
        _tray.TrayLeftMouseUp += (_, _) => ShowStatus();
        // Creates the icon now, without waiting for a window. The app can have no visible window
        // at startup.
        _tray.ForceCreate(enablesEfficiencyMode: false);
        Log.Info("트레이 아이콘 생성");
    }

    private static System.Drawing.Icon LoadIcon()
    {
        try
        {
            var path = System.IO.Path.Combine(
                System.AppContext.BaseDirectory, "Assets", "cylario_icon.ico");
            if (System.IO.File.Exists(path))
            {
                return new System.Drawing.Icon(path);
            }

            // 아이콘 파일이 없으면 실행 파일에서 아이콘을 꺼냅니다.
            var exe = System.Environment.ProcessPath;
            if (!string.IsNullOrEmpty(exe))
            {
                var icon = System.Drawing.Icon.ExtractAssociatedIcon(exe);
                if (icon != null)
                {
                    return icon;
                }
            }
        }
        catch
        {
            // 아이콘 없이라도 트레이에는 붙습니다
        }
        // Always returns an icon, so the tray never gets a null icon.
        return System.Drawing.SystemIcons.Application;
    }

    /// <summary>트레이 첫 줄 문구 — 켰는지가 아니라 지금 어떤 상태인지.</summary>
    private string StatusLine() => State switch
    {
        LinkState.Connected => (Engine?.IsBad ?? false)
            ? "연결됨 · 녹취 점검 필요"
            : PopupEnabled == false ? "연결됨 · 전화 팝업 꺼짐" : "연결됨",
        LinkState.Unreachable => "서버에 연결할 수 없음",
        LinkState.LoginRequired => "로그인 필요",
        _ => "연결 중…",
    };

    private void SetState(LinkState state, string message)
    {
        // Socket events can arrive off the UI thread. All state and tray changes are therefore
        // posted to the dispatcher.
        Dispatcher.InvokeAsync(() =>
        {
            State = state;
            StateMessage = message;
            // `&&` binds tighter than `is ... or ...`. A message is required only for the
            // LoginRequired case, so an Unreachable state with an empty message still overwrites
            // LastError.
            if (state is LinkState.Unreachable or LinkState.LoginRequired && !string.IsNullOrEmpty(message))
            {
                LastError = message;
                LastErrorAt = System.DateTime.Now;
            }

            // Sets RecoveredAt once per error episode: only when no recovery is recorded yet, or
            // the last one is older than the last error.
            if (state == LinkState.Connected && LastErrorAt != null &&
                (RecoveredAt == null || RecoveredAt < LastErrorAt))
            {
                RecoveredAt = System.DateTime.Now;
            }

            if (_tray != null)
            {
                var line = "담다 CRM — " + StatusLine();
                // Tray tooltips have a length limit. The text is cut to 120 characters plus an
                // ellipsis.
                _tray.ToolTipText = line.Length > 120 ? line[..120] + "…" : line;
            }

            _statusWindow?.Refresh();

            if (state == LinkState.Connected)
            {
                _ = RefreshPopupSettingAsync();
                _ = RefreshEngineAsync();
                // UpdateTrayLook is skipped on Connected because RefreshEngineAsync calls it once
                // the engine status arrives.
                return;
            }

            UpdateTrayLook();
        });
    }

    /// <summary>서버에서 전화 팝업 설정을 읽습니다. 꺼져 있으면 트레이·상태에 표시합니다.</summary>
    private async Task RefreshPopupSettingAsync()
    {
        var client = _client;
        if (client == null)
        {
            return;
        }

        var enabled = await client.GetPopupEnabledAsync();
        await Dispatcher.InvokeAsync(() =>
        {
            // A null result (failed query) keeps the last known value instead of clearing it to
            // "unknown".
            if (enabled == null || enabled == PopupEnabled)
            {
                return;
            }
            PopupEnabled = enabled;
            Log.Info($"전화 팝업 설정: {(enabled == true ? "켜짐" : "꺼짐")}");
            if (_tray != null)
            {
                _tray.ToolTipText = "담다 CRM — " + StatusLine();
            }
            _statusWindow?.Refresh();
        });
    }

    // ── 녹취엔진 확인 ────────────────────────────────────────────────────

    private static readonly System.TimeSpan EngineCheckEvery = System.TimeSpan.FromSeconds(60);
    private DispatcherTimer? _engineTimer;
    private bool _engineAlerted;

    private async Task RefreshEngineAsync()
    {
        var client = _client;
        // When not connected, st stays null, so the engine status below is cleared and the warning
        // icon goes away.
        EngineStatus? st = null;
        if (State == LinkState.Connected && client != null)
        {
            try { st = await client.GetEngineStatusAsync(); }
            catch (System.Exception ex) { Log.Warn("녹취엔진 상태 확인 실패: " + ex.Message); }
        }

        await Dispatcher.InvokeAsync(() =>
        {
            bool wasBad = Engine?.IsBad ?? false;
            Engine = st;
            bool bad = st?.IsBad ?? false;

            if (bad != wasBad && st != null)
            {
                Log.Info("녹취엔진 상태: " + st.Summary);
            }

            // 막 끊겼을 때 한 번 알린다.
            if (bad && !_engineAlerted && _tray != null)
            {
                // Only one notification is shown per bad streak. The flag resets only when a real
                // non-bad status arrives, not when the status is merely unknown (null).
                _engineAlerted = true;
                try
                {
                    _tray.ShowNotification("담다 CRM — 녹취 확인 필요", st!.Summary,
                        H.NotifyIcon.Core.NotificationIcon.None);
                }
                catch (System.Exception ex) { Log.Warn("녹취 알림 표시 실패: " + ex.Message); }
            }
            if (!bad && st != null) { _engineAlerted = false; }

            UpdateTrayLook();
        });
    }

    /// <summary>
    /// 트레이 아이콘을 바꿉니다. 경고면 우하단에 색 점을 찍은 아이콘입니다.
    /// </summary>
    private void UpdateTrayLook()
    {
        if (_tray == null)
        {
            return;
        }

        bool warn = State == LinkState.Connected && (Engine?.IsBad ?? false);

        try
        {
            // The warning icon is built once and cached for later switches.
            if (warn && _iconWarn == null)
            {
                _iconWarn = DotIcon(_iconNormal ?? System.Drawing.SystemIcons.Application,
                    System.Drawing.Color.FromArgb(0xF5, 0x9E, 0x0B));          // 호박색(앰버-500)
            }

            _tray.UpdateIcon(warn ? _iconWarn! : _iconNormal);
        }
        catch (System.Exception e)
        {
            Log.Warn("트레이 아이콘 바꾸기 실패: " + e.Message);
        }

        // 경고가 있을 때는 첫 줄에 이유까지 적어, 아이콘을 몰라도 알 수 있게 합니다.
        var line = "담다 CRM — " + StatusLine();
        _tray.ToolTipText = line.Length > 120 ? line[..120] + "…" : line;

        _statusWindow?.Refresh();
    }

    private System.Drawing.Icon? _iconNormal;
    private System.Drawing.Icon? _iconWarn;

    /// <summary>기본 아이콘 위에 색 점을 찍어 만든 아이콘 — 별도 그림 파일 없이 코드로 만듭니다.</summary>
    private static System.Drawing.Icon DotIcon(System.Drawing.Icon baseIcon, System.Drawing.Color color)
    {
        // The bitmap is disposed after GetHicon. The icon from FromHandle keeps only the handle,
        // which is never released here.
        using var bmp = new System.Drawing.Bitmap(32, 32);
        using (var g = System.Drawing.Graphics.FromImage(bmp))
        {
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using (var baseBmp = new System.Drawing.Icon(baseIcon, 32, 32))
            {
                g.DrawIcon(baseBmp, new System.Drawing.Rectangle(0, 0, 32, 32));
            }

            // 우하단에 색 점(흰 테두리).
            using var brush = new System.Drawing.SolidBrush(color);
            using var edge = new System.Drawing.Pen(System.Drawing.Color.White, 2f);
            // Draws a 15 px dot in the bottom-right quarter of the 32 px icon: pixels 16 to 31.
            g.FillEllipse(brush, 16, 16, 15, 15);
            g.DrawEllipse(edge, 16, 16, 15, 15);
        }

        return System.Drawing.Icon.FromHandle(bmp.GetHicon());
    }

    // ── 상태 창 / 로그인 / 연결 ────────────────────────────────────────

    public void ShowStatus()
    {
        try
        {
            if (_statusWindow == null)
            {
                _statusWindow = new StatusWindow(this);
                // Clearing the field on close makes the next ShowStatus create a new window
                // instead of touching a closed one.
                _statusWindow.Closed += (_, _) => _statusWindow = null;
            }

            _statusWindow.Refresh();   // 열 때 항상 최신 값으로 — 숨어 있던 창도 마찬가지
            _statusWindow.Show();
            if (_statusWindow.WindowState == WindowState.Minimized)
            {
                _statusWindow.WindowState = WindowState.Normal;
            }

            // 최상단으로 한 번 올려 눈에 띄게 한 뒤 원래대로 — 항상 위에 머무르지 않게.
            _statusWindow.Topmost = true;
            _statusWindow.Activate();
            _statusWindow.Topmost = false;

            // 서버에 다시 물어 보여 줌.
            _ = RefreshPopupSettingAsync();
        }
        catch (System.Exception e)
        {
            Log.Error("상태 창 표시 실패", e);
        }
    }

    /// <summary>'다시 연결' — 회복 대기(backoff) 중이어도 지금 바로 재시도.</summary>
    public void ReconnectNow()
    {
        Log.Info("사용자가 다시 연결을 요청");
        SetState(LinkState.Connecting, "");
        // Restarting the existing socket bypasses its backoff wait. With no socket, a full login
        // is attempted instead.
        if (_socket != null)
        {
            _socket.StartAsync();
        }
        else
        {
            _ = TryAutoConnectAndLoginAsync();
        }
    }

    /// <summary>상태 창에서 담다 화면을 엽니다.</summary>
    public void OpenWebFromStatus(string path) => OpenWeb(path);

    /// <summary>상태 창의 '로그인' — 로그인 창을 띄움.</summary>
    public void ShowLoginFromStatus() => ShowLogin();

    /// <summary>저장된 자격이 있으면 바로 연결, 서버가 거절하면 로그인 창.</summary>
    private async Task TryAutoConnectAndLoginAsync()
    {
        if (await TryAutoConnectAsync() == AutoConnect.NeedLogin)
        {
            ShowLogin();
        }
    }

    /// <summary>자동 시작 뒤 2분이 지나도 연결 못 했을 때만 알림.</summary>
    private async Task NoticeIfStillUnreachableAsync()
    {
        try
        {
            // 2분 뒤에 한 번 본다.
            await System.Threading.Tasks.Task.Delay(UnreachableNoticeAfter);
            await Dispatcher.InvokeAsync(() =>
            {
                if (State != LinkState.Unreachable || _tray == null)
                {
                    return;
                }
                Log.Info("2분 넘게 서버에 연결하지 못해 알림 표시");
                _tray.ShowNotification("담다 CRM",
                    "담다 서버에 연결하지 못했습니다. 사내 네트워크 연결을 확인하세요. 연결되면 저절로 다시 붙습니다.",
                    H.NotifyIcon.Core.NotificationIcon.None);
            });
        }
        catch (System.Exception e)
        {
            Log.Warn("연결 안내 알림 실패: " + e.Message);
        }
    }

    private static readonly System.TimeSpan UnreachableNoticeAfter = System.TimeSpan.FromMinutes(2);

    private async Task<AutoConnect> TryAutoConnectAsync()
    {
        // Any missing setting goes straight to the login window, without a server round-trip.
        if (string.IsNullOrWhiteSpace(_settings.ServerUrl) ||
            string.IsNullOrWhiteSpace(_settings.MemberId))
        {
            return AutoConnect.NeedLogin;
        }
        var password = _settings.GetPassword();
        if (string.IsNullOrEmpty(password))
        {
            return AutoConnect.NeedLogin;
        }

        var client = new CylarioClient(_settings.ServerUrl!, _settings.CertThumbprint);
        // A thumbprint learned here is saved so later connections pin to it. Nothing asks the user
        // here, so a certificate not pinned yet is refused until the login window confirms it.
        client.PinLearned += t =>
        {
            _settings.CertThumbprint = t;
            _settings.Save();
        };

        var result = await client.LoginAsync(_settings.MemberId!, password);
        Log.Info($"자동 로그인: {result.Outcome}");
        if (result.Outcome == LoginOutcome.Rejected)
        {
            // 저장된 자격이 틀림(비번 변경 등) → 로그인 창으로
            SetState(LinkState.LoginRequired, result.Message);
            return AutoConnect.NeedLogin;
        }
        if (result.Outcome == LoginOutcome.Unreachable)
        {
            SetState(LinkState.Unreachable, result.Message);
        }
        // Also starts the socket on Unreachable so it keeps retrying. Update checks run only after
        // a successful login.
        await StartWithAsync(client, result.Ok);
        return AutoConnect.Started;
    }

    private void ShowLogin()
    {
        // The login dialog is modal. This guard stops a second copy from opening while one is
        // already shown.
        if (_loginOpen)
        {
            return;
        }
        _loginOpen = true;
        try
        {
            var win = new LoginWindow(_settings);
            if (win.ShowDialog() == true && win.Client != null)
            {
                _settings.Save();
                Log.Info("연결 설정 저장 — 다시 연결");
                // Not awaited, so the dialog's caller is not blocked while the socket stops and
                // restarts.
                _ = StartWithAsync(win.Client, checkUpdate: true);
            }
        }
        finally
        {
            _loginOpen = false;
        }
    }

    private async Task StartWithAsync(CylarioClient client, bool checkUpdate)
    {
        if (_socket != null)
        {
            // The old socket is stopped before its replacement is created, so only one socket
            // raises calls and state changes at a time.
            await _socket.StopAsync();
        }
        _client = client;
        // Reset because the new connection may point to a different server or account.
        PopupEnabled = null;   // 설정이 바뀔 수 있으니 다시 읽게 한다
        _socket = new CallSocket(client);
        _socket.StateChanged += SetState;
        _socket.CallReceived += OnCall;
        await _socket.StartAsync();

        if (checkUpdate)
        {
            Updater.CheckAsync(client);
        }
    }

    private void OnCall(CallToast t)
    {
        // Only the first 8 characters of the call id are logged, and the remote number is masked.
        Log.Info($"통화 [{t.CallId[..System.Math.Min(8, t.CallId.Length)]}] {t.Event} {t.Direction} 전화기 {t.Extension} 상대 {Log.MaskPhone(t.RemoteRaw)}" +
                 $"{(t.Missed ? " 부재중" : "")}{(t.AnsweredBy.Length > 0 ? " " + t.AnsweredBy + "번받음" : "")}{(t.HandedOff ? " 넘어감" : "")}" +
                 $"{(t.Event == "ended" && !t.Connected ? " 연결안됨" : "")}{(t.Quiet ? " (조용히)" : "")}");

        Dispatcher.Invoke(() =>
        {
            // 같은 통화면 창을 새로 띄우지 않고 그 창을 고침(또 뜨는 문제 방지)
            var existing = ToastWindow.Find(t.CallId);
            if (existing != null)
            {
                existing.Update(t);
                return;
            }

            // '조용한 보고'는 처음 뜨는 창이면 띄우지 않음
            if (t.Quiet)
            {
                return;
            }

            var win = new ToastWindow(t);
            win.OpenRequested += OpenConsult;
            win.Show();
        });
    }

    private void OpenConsult(string callId)
    {
        if (_client == null)
        {
            return;
        }
        // The call id is escaped because it is placed into a query string.
        var path = "/crm?callId=" + System.Uri.EscapeDataString(callId);
        ShowWeb(path, callId);
    }

    /// <summary>지금 담다 서버의 화면을 엽니다(고객 관리 등). 창은 하나를 재사용.</summary>
    private void OpenWeb(string path)
    {
        if (_client == null)
        {
            ShowLogin();
            return;
        }
        ShowWeb(path, null);
    }

    private void ShowWeb(string path, string? callId)
    {
        if (_client == null)
        {
            return;
        }

        // 다른 연결의 창이거나 다시 쓸 수 없는 창은 닫고 새로 엽니다.
        var current = ConsultWindow.Current;
        // A window bound to an older client is replaced, so pages never run under a stale login.
        if (current != null && (current.Client != _client || !current.CanReuse))
        {
            current.Close();
            current = null;
        }
        if (current != null)
        {
            current.Open(path, callId);
            return;
        }

        var win = new ConsultWindow(_client, path);
        win.Show();
        win.Activate();
    }

    private async void Quit()
    {
        Log.Info("사용자가 종료");
        try
        {
            ToastWindow.CloseAll();
            _statusWindow?.Close();
            if (_socket != null)
            {
                // The socket is stopped before the tray is disposed and Shutdown runs, so no late
                // events touch disposed objects.
                await _socket.StopAsync();
            }
            _tray?.Dispose();
        }
        catch
        {
            // 종료 중 오류 보고는 생략
        }
        Shutdown();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        SingleInstance.Release();
        base.OnExit(e);
    }

    private enum AutoConnect { Started, NeedLogin }
}
