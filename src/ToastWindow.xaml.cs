/*
 * Shows one popup card per call, keyed by CallId, stacked at the bottom right of the screen. Every
 * instance shares the static Open list: a window joins it on Loaded and leaves it on Closed, and
 * each change calls Reflow, which places at most three cards and hides the rest. Callers use Find
 * to reuse the card of a call that is already shown and pass later events to Update. Update
 * redraws the texts and colours, and an "ended" event starts a 60-second timer that closes the
 * card.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using Color = System.Windows.Media.Color;

namespace Cylario.CallPop;

/// <summary>
/// 화면 우측 하단 토스트 — 지금 거는/걸려온 전화의 상황판.
/// 같은 전화의 잇따른 이벤트는 그 자리에서 갱신하고, 통화가 끝나면 종료 카드로 바뀌어 60초 뒤 저절로 닫힌다.
/// 동시에 세 개까지만 보여 주며 나머지는 숨겨 두었다가 앞의 것이 닫히면 채운다.
/// </summary>
public partial class ToastWindow : Window
{
    /// <summary>동시에 보여 줄 개수</summary>
    private const int MaxVisible = 3;

    /// <summary>떠 있는 토스트 — 뒤에 붙은(최신) 것이 가장 아래</summary>
    private static readonly List<ToastWindow> Open = new();
    private static readonly TimeSpan EndedTtl = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Each window has its own timer. The Tick handler stops the timer before closing, so it fires
    /// only once.
    /// </summary>
    private readonly DispatcherTimer _timer = new();

    public string CallId { get; }
    public event System.Action<string>? OpenRequested;

    public ToastWindow(CallToast toast)
    {
        InitializeComponent();
        CallId = toast.CallId;
        Update(toast);
        _timer.Tick += (_, _) => { _timer.Stop(); CloseToast(); };
        // The window joins Open only after Loaded, so Reflow can use a measured ActualHeight
        // instead of the fallback.
        Loaded += (_, _) => { Open.Add(this); Reflow(); };
        // Removing the window and reflowing lets a hidden older card take the freed place.
        Closed += (_, _) => { Open.Remove(this); Reflow(); };
    }

    /// <summary>같은 전화의 다음 이벤트 — 새 창 없이 그 자리에서 내용·모양을 바꾼다</summary>
    public void Update(CallToast t)
    {
        var outbound = t.Direction == "outbound";
        // The arms are checked in order, so Missed wins. An ended call that is both missed and
        // transferred shows "부재중".
        HeadText.Text = t.Event switch
        {
            "ended" when t.Missed => "부재중",
            "ended" when t.TransferredTo.Length > 0 => $"{t.TransferredTo}번으로 돌려줌",
            "ended" when t.AnsweredBy.Length > 0 => $"{t.AnsweredBy}번이 받음",
            "ended" when t.HandedOff => "다른 전화기로 넘어감",
            "ended" when !t.Connected => "연결 안 됨",
            "ended" => "통화 종료",
            "connected" => "통화 중",
            _ => outbound ? "발신 중" : "수신 중",
        };
        var colleague = !string.IsNullOrEmpty(t.ColleagueExt);
        var hasContact = !string.IsNullOrWhiteSpace(t.CustomerName);
        // A colleague also counts as a customer here. The name falls back from colleague name, to
        // "내선 {ext}", to contact name, to company, to "미등록 고객".
        var isCustomer = colleague || hasContact || !string.IsNullOrWhiteSpace(t.CustomerCompany);
        NameText.Text = colleague ? (string.IsNullOrEmpty(t.ColleagueName) ? $"내선 {t.ColleagueExt}" : t.ColleagueName)
            : (hasContact ? t.CustomerName
                : (isCustomer ? t.CustomerCompany
                              : "미등록 고객"));
        TitleText.Text = t.JobTitle;
        TitleText.Visibility = string.IsNullOrEmpty(t.JobTitle) ? Visibility.Collapsed : Visibility.Visible;
        StageText.Text = t.StageLabel;
        StageBadge.Visibility = string.IsNullOrEmpty(t.StageLabel) ? Visibility.Collapsed : Visibility.Visible;
        // The company goes on the org line only when a contact name is shown. Otherwise the
        // company is already the name. With no contact name, company "A" and department "B",
        // NameText shows "A" and OrgText shows "B".
        var org = new[] { hasContact ? t.CustomerCompany ?? "" : "", t.Department }
            .Where(s => !string.IsNullOrWhiteSpace(s))
            .Select(s => s.Trim());
        OrgText.Text = colleague ? $"내선 {t.ColleagueExt} · 동료"
            : (isCustomer ? string.Join(" · ", org)
                          : "[상담 열기]에서 고객으로 등록할 수 있습니다");
        OrgText.Visibility = string.IsNullOrEmpty(OrgText.Text) ? Visibility.Collapsed : Visibility.Visible;
        OrgText.Foreground = new System.Windows.Media.SolidColorBrush(
            isCustomer ? Color.FromRgb(63, 63, 70) : Color.FromRgb(142, 142, 147));
        NumberText.Text = FormatPhone(t.RemoteRaw)
            + (string.IsNullOrEmpty(t.Extension) ? "" : $" · {t.Extension}번 전화기");
        // The line appears only when both the date and the summary exist. Otherwise non-colleague
        // customers get "no record", and colleagues and unregistered callers get an empty,
        // collapsed line.
        LastConsultText.Text = t.LastConsultAt is { } at && !string.IsNullOrEmpty(t.LastConsultSummary)
            ? $"최근 상담  {RelDate(at, System.DateTime.Now)} · {t.LastConsultSummary}"
            : (isCustomer && !colleague ? "최근 상담 기록 없음" : "");
        var metaParts = new List<string>();
        if (t.MissedCount > 0)
        {
            metaParts.Add($"처리할 부재중 {t.MissedCount}회");
        }
        if (!string.IsNullOrWhiteSpace(t.OwnerName))
        {
            metaParts.Add("담당 " + t.OwnerName.Trim());
        }
        MetaText.Text = string.Join(" · ", metaParts);
        LastConsultText.Visibility = string.IsNullOrEmpty(LastConsultText.Text) ? Visibility.Collapsed : Visibility.Visible;
        MetaText.Visibility = metaParts.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        // The whole context box collapses when neither the consult line nor the meta line has
        // text.
        ContextBox.Visibility = LastConsultText.Visibility == Visibility.Visible || metaParts.Count > 0
            ? Visibility.Visible : Visibility.Collapsed;

        // Missed uses the red palette whatever the event is. Other events choose green for
        // connected, grey for ended, and yellow for anything else.
        var (accent, pill, pillText) = t.Missed
            ? (Color.FromRgb(229, 72, 77), Color.FromRgb(253, 236, 236), Color.FromRgb(198, 40, 40))
            : t.Event switch
            {
                "connected" => (Color.FromRgb(48, 164, 108), Color.FromRgb(230, 246, 236), Color.FromRgb(30, 123, 76)), // 통화됨 — 어떤 전화기가 받았든
                "ended" => (Color.FromRgb(176, 179, 184), Color.FromRgb(241, 241, 243), Color.FromRgb(107, 107, 112)),   // 종료
                _ => (Color.FromRgb(255, 214, 0), Color.FromRgb(255, 246, 204), Color.FromRgb(138, 109, 0)),             // 호출 중 · 신규
            };
        Accent.Background = new System.Windows.Media.SolidColorBrush(accent);
        StatePill.Background = new System.Windows.Media.SolidColorBrush(pill);
        HeadText.Foreground = new System.Windows.Media.SolidColorBrush(pillText);

        // Stopping first makes each update reset the countdown. A repeated "ended" restarts the
        // full 60 seconds, and any later non-ended event cancels the pending close.
        _timer.Stop();
        if (t.Event == "ended") { _timer.Interval = EndedTtl; _timer.Start(); } // 결과는 보고 넘어갈 시간
        // 'connected'는 유지 — 통화가 끝나면 같은 창이 종료 카드로 바뀐다
    }

    private void Close_Click(object sender, RoutedEventArgs e) => CloseToast();
    private void Open_Click(object sender, RoutedEventArgs e) { OpenRequested?.Invoke(CallId); CloseToast(); }

    private void CloseToast()
    {
        try { Close(); } catch { /* 이미 닫힘 */ }
    }

    /// <summary>보이는 창(최대 3개)을 우측 하단부터 쌓는다 — 넘치는 것은 Hidden으로 두었다가 앞의 것이 닫히면 채운다</summary>
    private static void Reflow()
    {
        var area = SystemParameters.WorkArea;
        var bottom = area.Bottom - 16;
        var shown = 0;
        // The loop walks from the newest card to the oldest. The newest sits lowest, starting 16
        // px above the work area, with 4 px gaps between cards. Two 128 px cards get their tops at
        // Bottom-144 and Bottom-276.
        for (var i = Open.Count - 1; i >= 0; i--) // 최신이 아래
        {
            var w = Open[i];
            if (shown >= MaxVisible) { w.Visibility = Visibility.Hidden; continue; }
            w.Visibility = Visibility.Visible;
            w.Left = area.Right - w.Width - 8;
            // An unmeasured window (ActualHeight 0) is assumed to be 128 px tall.
            bottom -= w.ActualHeight > 0 ? w.ActualHeight : 128;
            w.Top = bottom;
            bottom -= 4;
            shown++;
        }
    }

    /// <summary>같은 전화의 토스트가 이미 떠 있는가</summary>
    public static ToastWindow? Find(string callId) => Open.FirstOrDefault(w => w.CallId == callId);

    /// <summary>표시용 전화번호 — 숫자만 모아 사람이 읽는 모양으로</summary>
    internal static string FormatPhone(string raw)
    {
        var digits = new string((raw ?? "").Where(char.IsDigit).ToArray());
        if (digits.Length == 0) return raw ?? "";
        // Seoul "02" numbers split the middle from the last four digits: "0212345678" becomes
        // 02-1234-5678, and "021234567" becomes 02-123-4567.
        if (digits.StartsWith("02") && (digits.Length == 9 || digits.Length == 10))
            return "02-" + digits[2..^4] + "-" + digits[^4..];
        if (digits.Length == 11 && digits.StartsWith("0")) return $"{digits[..3]}-{digits[3..7]}-{digits[7..]}";
        if (digits.Length == 10 && digits.StartsWith("0")) return $"{digits[..3]}-{digits[3..6]}-{digits[6..]}";
        // Eight-digit numbers starting with 15, 16 or 18 split 4-4, for example 1588-1234.
        if (digits.Length == 8 && (digits.StartsWith("15") || digits.StartsWith("16") || digits.StartsWith("18")))
            return digits[..4] + "-" + digits[4..];
        // Unmatched digit patterns return the input unchanged. Here raw is non-null, because
        // digits were found in it.
        return raw!;
    }

    /// <summary>지난 상담이 언제인가 — 오늘 09:20 / 어제 / 5.17 / 2025.3.14</summary>
    internal static string RelDate(System.DateTime at, System.DateTime now)
    {
        // Only calendar dates are compared. A date that is neither today nor yesterday shows "M.d"
        // within the current year and "yyyy.M.d" otherwise.
        if (at.Date == now.Date) return "오늘 " + at.ToString("HH:mm");
        if (at.Date == now.Date.AddDays(-1)) return "어제";
        return at.Year == now.Year ? at.ToString("M.d") : at.ToString("yyyy.M.d");
    }

    public static void CloseAll()
    {
        // The loop iterates over a copy, because each close fires Closed, which removes the window
        // from Open during the loop.
        foreach (var w in Open.ToArray()) w.CloseToast();
    }
}
