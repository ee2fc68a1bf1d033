using System.IO;
using System.Net;
using System.Text.Json;
using System.Windows;
using Microsoft.Web.WebView2.Core;

namespace Cylario.CallPop;

/// A top-level window that shows the CRM consultation page in WebView2.
/// Touch it only from the dispatcher thread.
public partial class ConsultWindow : Window
{
    readonly CylarioClient _client;
    string _path;
    bool _shown;        ///< a page finished navigating — safe to show a retry button
    bool _autoRetried;  ///< the one silent navigation the first attempt gets
    bool _initialized;  ///< CoreWebView2 came to life
    bool _initFailed;   ///< the runtime is missing/broken — only a reinstall fixes it
    bool _browserGone;  ///< the CoreWebView2 process died — a new window is the only fix
    ulong _currentNavId;  ///< the navigation the browser is doing now
    ulong _abandonedNavId;  ///< the one a timeout gave up on (see OnNavigationCompleted)

    ///< Page width the zoom math assumes.
    const double DesignWidth = 1220;

    public static ConsultWindow? Current { get; private set; }

    public ConsultWindow(CylarioClient client, string path)
    {
        InitializeComponent();
        _client = client;
        _path = path;
        Current = this;
        FitToScreen();
        _watchdog.Tick += OnWatchdog;
        Root.SizeChanged += (_, _) => ApplyZoom();
        Loaded += async (_, _) => await InitAsync();
        Closed += (_, _) =>
        {
            _watchdog.Stop();
            // The check matters because Retry_Click builds the replacement window, which sets
            // Current, before closing this one; an unconditional null would clear the new window.
            if (Current == this) Current = null;
        };
    }

    public CylarioClient Client => _client;

    public bool CanReuse => !_initFailed && !_browserGone;

    ///< The window is brought forward; the page's own script decides whether to
    ///< navigate when a call id is given.
    public async void Open(string path, string? callId)
    {
        BringToFront();
        // InitAsync calls StartNavigation after it sets _initialized, so storing the path is
        // enough for it to load the right page.
        if (!_initialized) { _path = path; return; }  // still starting up — the page is about to load
        try
        {
            InjectCookies();
            if (_shown && callId != null && await TryOpenConsultInPageAsync(callId)) return;
            if (_shown && callId == null && IsShowing(path)) return;  // already on it
            _path = path;
            // A page is already up, so this navigates directly, with no loading panel and no
            // watchdog.
            if (_shown) Web.CoreWebView2.Navigate(_client.BaseUrl + _path);
            else { _autoRetried = false; StartNavigation(); }
        }
        catch (Exception e) { Log.Error("열린 상담 창에서 열기 실패", e); ShowError("화면을 열지 못했습니다.\n[다시 시도]를 누르세요.\n\n" + e.Message); }
    }

    ///< Opens the consultation modal on the page already loaded instead of reloading it.
    ///< Returns false when that page does not offer it.
    async Task<bool> TryOpenConsultInPageAsync(string callId)
    {
        // The call id is serialized to a JSON string literal, so quotes or backslashes in it
        // cannot break the script.
        var js = "typeof window.openConsultModal === 'function' ? (window.openConsultModal({ callId: " + JsonSerializer.Serialize(callId) + " }), 'ok') : 'no'";
        // ExecuteScriptAsync returns the result JSON-encoded, so the string ok arrives with its
        // quotes.
        try { return await Web.CoreWebView2.ExecuteScriptAsync(js) == "\"ok\""; }
        catch (Exception e) { Log.Warn("열린 화면에서 상담 열기 실패 — 주소로 다시 연다: " + e.Message); return false; }
    }

    ///< Path-only comparison: a CRM page may normalize the query string after load.
    bool IsShowing(string path)
    {
        var src = Web.Source;
        if (src == null) return false;
        var want = new Uri(new Uri(_client.BaseUrl), path);
        return string.Equals(src.AbsolutePath, want.AbsolutePath, StringComparison.OrdinalIgnoreCase);
    }

    /// Foreground has to work even from the tray (hidden window, no taskbar entry).
    void BringToFront()
    {
        Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        // Toggling Topmost lifts the window above the others, then lets it fall back into normal
        // z-order.
        Topmost = true; Activate(); Topmost = false;
    }

    void FitToScreen()
    {
        var wa = SystemParameters.WorkArea;
        // A 24-pixel margin is kept inside the work area, but MinWidth and MinHeight win when the
        // screen is smaller.
        Width  = Math.Max(MinWidth,  Math.Min(Width,  wa.Width  - 24));
        Height = Math.Max(MinHeight, Math.Min(Height, wa.Height - 24));
    }

    double _appliedZoom = 1;

    ///< Below the design width, shrink the page so it all fits instead of
    ///< showing a sideways scrollbar.
    void ApplyZoom()
    {
        double w = Root.ActualWidth;
        if (w <= 0) return;
        // Example: a width of 915 gives 0.75, and any width from 1220 up gives 1.0. Rounding to 3
        // places with the 0.001 check skips tiny resize changes.
        double zoom = Math.Round(Math.Min(1.0, w / DesignWidth), 3);
        if (Math.Abs(zoom - _appliedZoom) < 0.001) return;
        _appliedZoom = zoom;
        Web.ZoomFactor = zoom;
    }

    ///< Bounds a hang during navigation only; once a page has loaded, this stops.
    static readonly TimeSpan FirstWait = TimeSpan.FromSeconds(15);
    static readonly TimeSpan RetryWait = TimeSpan.FromSeconds(20);
    readonly System.Windows.Threading.DispatcherTimer _watchdog = new();

    async Task InitAsync()
    {
        ShowLoading("불러오는 중…");
        try
        {
            var userData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Cylario", "CallPop", "WebView2");
            Directory.CreateDirectory(userData);
            var env = await CoreWebView2Environment.CreateAsync(null, userData);
            await Web.EnsureCoreWebView2Async(env);

            // The cookies go in before the first navigation so the page loads under the login
            // session.
            InjectCookies();
            Web.CoreWebView2.Settings.UserAgent += " CylarioCallPop/1.0";

            ///< Forgive a cert error only for our own site with the key pinned at login.
            ///< Everyone else gets the rejection.
            Web.CoreWebView2.ServerCertificateErrorDetected += (_, args) =>
            {
                var uri = new Uri(args.RequestUri);
                var ours = new Uri(_client.BaseUrl);
                var pinned = _client.PinnedThumbprint;
                // The host and port must match BaseUrl and a pin must exist. A null certificate
                // gives a null thumbprint, which never matches.
                args.Action = (uri.Host == ours.Host && uri.Port == ours.Port
                        && !string.IsNullOrEmpty(pinned)
                        && string.Equals(args.ServerCertificate?.ToX509Certificate2().Thumbprint, pinned, StringComparison.OrdinalIgnoreCase))
                    ? CoreWebView2ServerCertificateErrorAction.AlwaysAllow
                    : CoreWebView2ServerCertificateErrorAction.Cancel;
            };
            // The watchdog reads this when it gives up on a navigation.
            Web.CoreWebView2.NavigationStarting += (_, args) => _currentNavId = args.NavigationId;
            Web.NavigationCompleted += OnNavigationCompleted;
            Web.CoreWebView2.ProcessFailed += OnProcessFailed;

            _initialized = true;
            StartNavigation();
        }
        catch (Exception e)
        {
            _initFailed = true;
            ShowError("화면 구성요소(WebView2)를 불러오지 못했습니다.\n설치 프로그램을 다시 실행하거나 관리자에게 문의하세요.\n\n" + e.Message);
        }
    }

    void StartNavigation()
    {
        ShowLoading(_autoRetried ? "연결이 늦어 다시 여는 중…" : "불러오는 중…");
        _watchdog.Stop();
        // The first attempt waits 15 s and the silent retry waits 20 s.
        _watchdog.Interval = _autoRetried ? RetryWait : FirstWait;
        _watchdog.Start();
        Web.CoreWebView2.Navigate(_client.BaseUrl + _path);
    }

    ///< A first timeout retries once silently; a second one shows the error.
    void OnWatchdog(object? sender, EventArgs e)
    {
        _watchdog.Stop();
        if (_shown) return;  // a late watchdog is a no-op
        // Remembering the id lets OnNavigationCompleted drop the failure that Stop() causes for
        // this same navigation, so it cannot show an error over the retry that starts next.
        _abandonedNavId = _currentNavId;
        // CoreWebView2 may be null, or Stop may throw; either is ignored so the retry or the error
        // still follows.
        try { Web.CoreWebView2?.Stop(); } catch { }
        if (!_autoRetried) { _autoRetried = true; StartNavigation(); return; }
        ShowError("화면이 열리지 않습니다.\n회사 네트워크에 연결돼 있는지 확인한 뒤 [다시 시도]를 누르세요.");
    }

    void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs args)
    {
        // Once a page has loaded, later navigations (for example from Open) never touch the
        // loading panel or show errors here.
        if (_shown) return;  // this window is already showing
        if (args.IsSuccess)
        {
            _watchdog.Stop();
            _shown = true;
            Web.Visibility = Visibility.Visible;
            LoadingBox.Visibility = Visibility.Collapsed;
        }
        else
        {
            ///< A navigation the timeout already answered is reported again. Ignore it.
            if (args.NavigationId == _abandonedNavId) return;
            ///< Stop() raises OperationCanceled — never something to show an error over.
            if (args.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled) return;
            _watchdog.Stop();
            // Stopping the watchdog first keeps it from retrying over the error shown here.
            ShowError(FailureText(args.WebErrorStatus));
        }
    }

    internal static string FailureText(CoreWebView2WebErrorStatus s) => (s switch
    {
        CoreWebView2WebErrorStatus.Timeout => "도렌 서버가 응답하지 않습니다.",
        CoreWebView2WebErrorStatus.CannotConnect or CoreWebView2WebErrorStatus.ConnectionAborted
            or CoreWebView2WebErrorStatus.ConnectionReset => "도렌 서버에 연결하지 못했습니다.",
        CoreWebView2WebErrorStatus.CertificateCommonNameIsIncorrect or CoreWebView2WebErrorStatus.CertificateExpired
            or CoreWebView2WebErrorStatus.CertificateRevoked or CoreWebView2WebErrorStatus.CertificateIsInvalid
            or CoreWebView2WebErrorStatus.ClientCertificateContainsErrors => "도렌 서버의 인증서를 확인하지 못했습니다.",
        CoreWebView2WebErrorStatus.HostNameNotResolved => "도렌 서버 주소를 찾지 못했습니다.",
        _ => "도렌 서버에 연결하지 못했습니다.",
    }) + "\n회사 네트워크에 연결돼 있는지 확인한 뒤 [다시 시도]를 누르세요.\n\n(" + s + ")";

    void OnProcessFailed(object? sender, CoreWebView2ProcessFailedEventArgs args)
    {
        if (args.ProcessFailedKind is CoreWebView2ProcessFailedKind.RenderProcessExited
            or CoreWebView2ProcessFailedKind.RenderProcessUnresponsive or CoreWebView2ProcessFailedKind.BrowserProcessExited)
        {
            _watchdog.Stop();
            // Clearing _shown makes the watchdog and OnNavigationCompleted handle the next load
            // again, and makes Open go through StartNavigation.
            _shown = false;
            // With |= a browser exit stays recorded; a later render failure never clears it, and
            // CanReuse stays false.
            _browserGone |= args.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited;
            ShowError("화면 구성요소가 응답하지 않습니다.\n[다시 시도]를 누르세요.");
        }
    }

    void Retry_Click(object sender, RoutedEventArgs e)
    {
        _autoRetried = false;
        _shown = false;
        if (!_initialized || _browserGone || Web.CoreWebView2 == null)
        {
            ///< The browser cannot be reused: open a new window in the same place.
            var next = new ConsultWindow(_client, _path)
            {
                Left = Left, Top = Top, Width = Width, Height = Height,
                WindowStartupLocation = WindowStartupLocation.Manual,
            };
            next.Show();
            Close();
            return;
        }
        try { StartNavigation(); }
        catch (Exception x) { ShowError("화면을 다시 열지 못했습니다.\n" + x.Message); }
    }

    void ShowLoading(string text)
    {
        Web.Visibility = Visibility.Hidden;
        LoadingBox.Visibility = Visibility.Visible;
        LoadingText.Text = text;
        RetryButton.Visibility = Visibility.Collapsed;
    }

    ///< The loading panel also holds the retry button; a failure always shows it.
    void ShowError(string text)
    {
        Web.Visibility = Visibility.Hidden;
        LoadingBox.Visibility = Visibility.Visible;
        LoadingText.Text = text;
        RetryButton.Visibility = Visibility.Visible;
    }

    ///< Copies the HTTP client's session cookies into the browser.
    void InjectCookies()
    {
        var cm = Web.CoreWebView2.CookieManager;
        var baseUri = new Uri(_client.BaseUrl);
        foreach (Cookie c in _client.Cookies())
        {
            // Every cookie lands host-only on the base host at "/", whatever its own domain or
            // path was.
            var cc = cm.CreateCookie(c.Name, c.Value, baseUri.Host, "/");
            cc.IsHttpOnly = c.HttpOnly;
            cc.IsSecure = c.Secure;
            cm.AddOrUpdateCookie(cc);
        }
    }
}
