/*
 * Fills the login dialog from the saved settings, normalises the typed address and logs in with a
 * client that may be pinned to a saved certificate thumbprint. Only a successful login writes the
 * settings back, applies auto-start and hands the client to the caller through Client, with
 * DialogResult true.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace Cylario.CallPop;

public partial class LoginWindow : Window
{
    /// <summary>로그인에 성공하면 채워진다. 호출부가 이걸 가져가 연결을 유지한다.</summary>
    public CylarioClient? Client { get; private set; }

    public AppSettings Settings { get; }

    public LoginWindow(AppSettings settings)
    {
        InitializeComponent();
        Settings = settings;

        UrlBox.Text = settings.ServerUrl;
        IdBox.Text = settings.MemberId;
        PwBox.Password = settings.GetPassword();
        AutoStartBox.IsChecked = settings.AutoStart;

        Loaded += (_, _) =>
        {
            if (string.IsNullOrWhiteSpace(UrlBox.Text)) UrlBox.Focus();
            else if (string.IsNullOrWhiteSpace(IdBox.Text)) IdBox.Focus();
            else PwBox.Focus();
        };
    }

    private void Pw_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter runs the same handler only while the button is enabled, so a second login can't
        // start while one is still waiting.
        if (e.Key == Key.Enter && ConnectBtn.IsEnabled) Connect_Click(sender, new RoutedEventArgs());
    }

    private async void Connect_Click(object sender, RoutedEventArgs e)
    {
        var url = (UrlBox.Text ?? "").Trim().TrimEnd('/');
        var id = (IdBox.Text ?? "").Trim();
        var pw = PwBox.Password ?? "";

        if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(id))
        {
            MsgText.Text = "주소와 아이디를 입력하세요.";
            return;
        }
        if (!url.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
            !url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            url = "https://" + url;

        ConnectBtn.IsEnabled = false;
        MsgText.Foreground = Brushes.Gray;
        MsgText.Text = "연결 중…";

        // 사내망 인증서(IP 주소 접속)는 첫 연결 때 지문을 보여 주고, 사용자가 받아들인 지문을 기억시킨다.
        // 이미 지문을 알고 있는 주소에서는 그 지문으로 고정한다.
        var pin = string.IsNullOrEmpty(Settings.CertThumbprint) ||
                  !string.Equals(url, Settings.ServerUrl, StringComparison.OrdinalIgnoreCase)
            ? null
            : Settings.CertThumbprint;
        var client = new CylarioClient(url, pin);
        // The learned thumbprint only goes into Settings in memory; it reaches disk through Save
        // only after the login succeeds.
        client.PinLearned += t => Settings.CertThumbprint = t;
        // Dispatcher.Invoke shows the box on the window's thread and waits for it; Yes becomes
        // true and anything else becomes false.
        client.ConfirmPin = t => Dispatcher.Invoke(() => MessageBox.Show(
            $"서버 인증서를 확인할 수 없습니다.\n지문: {t}\n\n관리자에게 받은 지문과 같을 때만 '예'를 누르세요.",
            "서버 인증서 확인", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes);

        var result = await client.LoginAsync(id, pw);

        if (!result.Ok)
        {
            // The button is enabled again so the user can correct the input and retry.
            ConnectBtn.IsEnabled = true;
            MsgText.Foreground = Brushes.IndianRed;
            MsgText.Text = result.Outcome == LoginOutcome.Unreachable
                ? result.Message + "\n사내 네트워크에 연결돼 있는지, 주소가 맞는지 확인하세요."
                : result.Message;
            return;
        }

        // Settings are changed only here, after success, so a failed attempt leaves the stored
        // address, account and password untouched.
        Settings.ServerUrl = url;
        Settings.MemberId = id;
        Settings.SetPassword(pw);
        Settings.AutoStart = AutoStartBox.IsChecked == true;
        Settings.Save();
        AppSettings.ApplyAutoStart(Settings.AutoStart);

        Client = client;
        DialogResult = true;
        Close();
    }
}
