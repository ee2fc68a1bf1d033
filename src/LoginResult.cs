namespace Cylario.CallPop;

/// <summary>담다 서버 로그인 헬퍼가 호출부에 돌려주는 결과.</summary>
public sealed record LoginResult(LoginOutcome Outcome, string Message)
{
    /// <summary>
    /// Only Success counts as ok; every other outcome is a failure.
    /// </summary>
    public bool Ok => Outcome == LoginOutcome.Success;
}
