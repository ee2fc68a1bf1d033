namespace Cylario.CallPop;

/// <summary>로그인 때 받은 녹취 엔진 상태(사용자 화면이 보여 줄 수 있도록 정규화한 것).</summary>
public sealed record EngineStatus(bool Healthy, double? AgeMs, bool? CaptureAlive, List<(string Ext, string Reason)> Blocked)
{
    /// <summary>엔진 신호가 끊겼거나 차단된 번호가 있음 — 빨간 경고로 보여 줄 상태.</summary>
    public bool IsBad => !Healthy || Blocked.Count > 0;

    /// <summary>사람에게 보여 줄 한 줄 설명.</summary>
    public string Summary
    {
        get
        {
            // No age, or an age over 75 s, means the signal is lost. A fresh age with Healthy
            // false means the engine is alive but not seeing calls.
            if (!Healthy)
                return AgeMs is null or > 75_000
                    ? "녹취 엔진 신호 없음 — 녹취가 안 되고 있을 수 있습니다"
                    : "녹취 엔진이 통화를 보지 못하고 있음 — 점검이 필요합니다";

            if (Blocked.Count > 0)
            {
                // Only the first blocked extension is named, even when several are blocked.
                var (ext, reason) = Blocked[0];
                string why = reason switch
                {
                    "license" => "라이선스 정지·만료",
                    "overlimit" => "라이선스 회선 수 초과",
                    "unregistered" => "녹취 대상으로 등록 안 됨",
                    _ => "녹취 차단",
                };
                return $"{ext}번 전화기 녹취 안 됨({why}) — 관리자에게 문의하세요";
            }

            return "정상";
        }
    }
}
