namespace JalvaTec;

using System;
using System.Collections.Generic;

/// <summary>
/// Phase 2 거래처 선택 모달용 후보 레코드. LastTrade 는 nullable.
/// </summary>
internal sealed record MoneyPickCandidate(Partner Partner, decimal Balance, string Hint, int Rank,
    IReadOnlyList<string> Aliases, DateTime? LastTrade = null);

/// <summary>
/// 거래처 선택 모달 결과. Who = 입력칸에 채울 표시 거래처명, Remember = 명시 기억 체크 여부.
/// </summary>
internal sealed record MoneyPickResult(Partner Partner, string Who, bool Remember);

/// <summary>[지출로] 고른 값 — 분류, 사용처, 결제수단.</summary>
internal sealed record MoneyExpensePick(string Category, string Where, string Method);
