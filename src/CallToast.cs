using System.Text.Json;

namespace Cylario.CallPop;

/// <summary>서버의 crm:call 페이로드를 팝업에 필요한 형태로 정리한 값.</summary>
public sealed record CallToast(
    string Event,           // initiated | answered | ended
    string CallId,
    string Direction,
    bool Missed,
    string RemoteRaw,       // 매칭 못 한 번호 (원본)
    string? CustomerName,
    string? CustomerCompany,
    string Extension = "",
    string Department = "",
    string JobTitle = "",
    string StageLabel = "", // 프로세스 현재 단계
    string OwnerName = "",  // 이 고객 담당 직원
    DateTime? LastConsultAt = null,
    string LastConsultSummary = "",
    int MissedCount = 0,
    bool Connected = true,   // 실제로 연결됐나 (부재중은 false)
    string ColleagueExt = "",   // 고객이 지금 통화 중인 쪽의 내선 (부재중 되돌려걸기용)
    string ColleagueName = "",  // 그 쪽의 이름
    string AnsweredBy = "",     // 누가 받았나 — 보조 안내용
    bool HandedOff = false,     // 이 건을 누가 받아 넘겼나
    bool Quiet = false,         // 소리 없이 알림만
    string TransferredTo = "");
