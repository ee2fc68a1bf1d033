namespace Cylario.CallPop;

/// <summary>
/// Unreachable is kept apart from Rejected so a network failure is not treated as bad credentials.
/// </summary>
public enum LoginOutcome { Success, Rejected, Unreachable }

public enum SessionState { Valid, Expired, Unreachable }

/// <summary>
/// 서버 연결 상태
/// </summary>
public enum LinkState
{
    Connecting,
    Connected,
    Unreachable,
    /// <summary>계속하려면 다시 로그인해야 한다</summary>
    LoginRequired,
}
