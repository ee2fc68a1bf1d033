/*
 * Turns the App's link state, last error and recording-engine status into plain sentences and
 * colours. Refresh runs once from the constructor and is public so it can be run again. Recording
 * status is evaluated only while the link is Connected. The buttons pass their work back to App.
 */
using System.Windows;

namespace Cylario.CallPop;

/// <summary>연결 상태·녹취 상태를 사람이 읽는 말로 보여 주는 창(트레이에서 연다).</summary>
public partial class StatusWindow : Window
{
    private readonly App _app;

    public StatusWindow(App app)
    {
        InitializeComponent();
        _app = app;
        Refresh();
    }

    /// <summary>표시를 현재 상태에 맞춘다.</summary>
    public void Refresh()
    {
        // 연결 상태 — 색보다 문장이 먼저다. 어떤 뜻인지 모르는 사람에게는 색만으로 전달되지 않는다.
        var state = _app.State;
        var message = _app.StateMessage;

        // Case order matters: the popup-off case must come before plain Connected, or its amber
        // state would never be chosen. Unknown states fall through to the grey "connecting" text,
        // which shows the message if there is one.
        var (head, hint, dotColor) = state switch
        {
            LinkState.Connected when _app.PopupEnabled == false
                => ("전화 팝업이 꺼져 있음",
                    "웹 화면 오른쪽 위 계정 메뉴 → '내 통화 설정'에서 '전화 팝업 받기'를 켜면 다시 뜹니다.",
                    "#F59E0B"),
            LinkState.Connected
                => ("연결됨", "전화가 오면 화면 오른쪽 아래에 고객 정보가 뜹니다.", "#10B981"),
            LinkState.Unreachable
                => ("서버에 연결할 수 없음",
                    "사내 네트워크(회사 인터넷)에 연결돼 있는지 확인하세요. 연결되면 저절로 다시 붙습니다." +
                    (string.IsNullOrEmpty(message) ? "" : "\n이유: " + message),
                    "#EF4444"),
            LinkState.LoginRequired
                => ("로그인이 필요합니다",
                    "비밀번호가 바뀌었을 수 있습니다. [연결 설정]에서 다시 입력하세요." +
                    (string.IsNullOrEmpty(message) ? "" : "\n이유: " + message),
                    "#EF4444"),
            _ => ("연결하는 중…", string.IsNullOrEmpty(message) ? "담다 서버에 연결하고 있습니다." : message, "#94A3B8"),
        };

        StateText.Text = head;
        HintText.Text = hint;
        // BrushConverter parses the hex colour string into a brush.
        StateDot.Fill = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(dotColor)!;

        ServerText.Text = string.IsNullOrWhiteSpace(_app.ServerUrl) ? "(설정 안 됨)" : _app.ServerUrl;
        ServerText.ToolTip = _app.ServerUrl; // 긴 주소는 툴팁으로 전체를 보여 준다
        AccountText.Text = string.IsNullOrWhiteSpace(_app.MemberId) ? "(설정 안 됨)" : _app.MemberId;
        VersionText.Text = Updater.CurrentVersion;

        // 지금 끊겨 있으면 "최근 오류", 이미 복구됐다면 "지난 오류" — 옛 오류가 장애처럼 보이지 않도록.
        var hasErr = _app.LastErrorAt != null && !string.IsNullOrEmpty(_app.LastError);
        ErrorLabel.Visibility = hasErr ? Visibility.Visible : Visibility.Collapsed;
        ErrorText.Visibility = hasErr ? Visibility.Visible : Visibility.Collapsed;
        if (hasErr)
        {
            // A null RecoveredAt makes the lifted >= false, so the error stays "최근 오류". Example:
            // error at 09:10, reconnected at 09:12 the same day, now Connected: "지난 오류" with "→
            // 09:12 다시 연결됨". A recovery on a later day also shows the date.
            var recovered = state == LinkState.Connected && _app.RecoveredAt >= _app.LastErrorAt;
            ErrorLabel.Text = recovered ? "지난 오류" : "최근 오류";
            ErrorText.Text = $"{_app.LastErrorAt!.Value:M월 d일 HH:mm} · {_app.LastError}" +
                             (recovered
                                 ? " → " + _app.RecoveredAt!.Value.ToString(
                                       _app.RecoveredAt.Value.Date == _app.LastErrorAt.Value.Date ? "HH:mm" : "M월 d일 HH:mm") +
                                   " 다시 연결됨"
                                 : "");
            ErrorText.Foreground = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter()
                .ConvertFromString(recovered ? "#64748B" : "#B45309")!;
        }

        // The web page is only offered while connected.
        OpenWebBtn.IsEnabled = state == LinkState.Connected;

        // 녹취 상태 — 아직 한 번도 받지 못했으면 확인 중.
        var engine = _app.Engine;
        // Engine data is ignored while disconnected, so an earlier result is not shown as current.
        if (state != LinkState.Connected)
        {
            RecordingText.Text = "서버에 연결되면 확인합니다";
            RecordingBox.Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter()
                .ConvertFromString("#F1F5F9")!;
            return;
        }
        // A null Engine means no engine status has arrived yet.
        if (engine == null)
        {
            RecordingText.Text = "확인 중…";
            RecordingBox.Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter()
                .ConvertFromString("#F1F5F9")!;
            return;
        }

        // EngineStatus decides both the wording and the colour: amber when IsBad, green otherwise.
        RecordingText.Text = engine.Summary;
        RecordingBox.Background = (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter()
            .ConvertFromString(engine.IsBad ? "#FEF3C7" : "#ECFDF5")!;
    }

    /// <summary>
    /// The buttons only forward to App, which owns the reconnect, the web page and the login
    /// dialog.
    /// </summary>
    private void Reconnect_Click(object sender, RoutedEventArgs e) => _app.ReconnectNow();

    private void OpenWeb_Click(object sender, RoutedEventArgs e) => _app.OpenWebFromStatus("/files");

    private void Settings_Click(object sender, RoutedEventArgs e) => _app.ShowLoginFromStatus();

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
