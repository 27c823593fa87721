using System;
using System.Linq;

namespace JalvaTec;

/// <summary>서버에서 받은 라이선스 상태의 스냅샷.</summary>
internal sealed record LicenseState(
    string Serial,
    /// <summary>trial | active | suspended | pending</summary>
    string Status,
    string ExpiresAt,          // YYYY-MM-DD
    int DaysLeft,
    int Seats,
    int SeatsUsed,
    string StoreName,
    DateTime ServerTime,       // 서버 현재 시각
    DateTime CheckedAt,        // 이 기기가 마지막으로 서버와 통신한 시각
    string[] Pcs,
    /// <summary>서버 응답의 원본 시각 문자열 — 서명 검증에 그대로 쓴다(재포맷 금지).</summary>
    string ServerTimeRaw = "",
    /// <summary>서버 응답의 서명.</summary>
    string Sig = "")
{
    /// <summary>평가판 상태인지.</summary>
    public bool IsTrial => Status == "trial";
    /// <summary>
    /// Exact, case-sensitive matches on Status, so any other value, such as "active", leaves every
    /// flag false.
    /// </summary>
    public bool Suspended => Status == "suspended";
    public bool IsPending => Status == "pending";
}

/// <summary>서버와의 통신 1회 결과.</summary>
internal sealed record LicenseCallResult(
    bool Ok,
    LicenseState State,
    string Message,
    bool SeatLimit = false,   // 좌석 초과로 막힌 건가?
    bool TrialUsed = false,
    /// <summary>좌석 초과(SeatLimit) 시 서버가 내려준 좌석 스왑 제안 — 버튼 노출 근거.</summary>
    SeatSwapOffer Swap = null);

/// <summary>
/// 좌석 초과 시 서버가 제안하는 "안 쓰는 PC 1대를 빼고 이 PC 에 붙이기".
/// </summary>
internal sealed record SeatSwapOffer(
    bool Allowed,
    string Reason,   // not_idle | rate_limited
    string Message,
    int IdleDays,
    int Per30d,
    int Left30d,
    SeatSwapPc[] Pcs)
{
    /// <summary>
    /// False when the server disallows the swap or no listed PC is swappable, including an empty
    /// list. Pcs is read only when Allowed is true, so a null Pcs then throws.
    /// </summary>
    public bool AnySwappable => Allowed && Pcs.Any(p => p.Swappable);
}

/// <summary>
/// Only entries with Swappable set make AnySwappable true.
/// </summary>
internal sealed record SeatSwapPc(
    long Id,
    string PcName,
    string LastSeen,   // 마지막 체크인 시각
    int IdleDays,
    bool Swappable);
