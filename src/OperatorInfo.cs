using System;
using System.Collections.Generic;
using System.Text.Json;

namespace JalvaTec;

// 운영자 콘솔 응답 타입 — cloud/gen2.ts 의 serverHello/operatorMe 와 1:1.

/// <summary>서버 hello 의 operator 요약. 이것이 "여기가 운영자 자리" 신호.</summary>
internal sealed record OperatorInfo(string PcName, string? Store, string[] Features, IReadOnlyList<OperatorPlan> Plans)
{
    /// <summary>
    /// Flag lookup ignores case with ordinal comparison, so "Billing" matches "billing". An empty
    /// Features array turns every flag off; a null one throws.
    /// </summary>
    public bool Has(string feature) =>
        Features.Contains(feature, StringComparer.OrdinalIgnoreCase);
}

/// <summary>가격표(cloud plansOut): 플랜별 기기당 월 가격.</summary>
internal sealed record OperatorPlan(string Code, string Name, decimal Price);

/// <summary>거래처 행 — cloud/gen2.ts operatorCustomersOut 와 1:1.</summary>
internal sealed record OperatorCustomer(
    string Cid, string Store, string BizNo, string Owner, string Phone, string Address,
    string Status, string StatusKo, string Expires, int? DaysLeft,
    int Seats, int SeatsUsed, string LastSeen, string Version,
    string Plan, decimal Price, string LastPaid, decimal LastAmount, bool Self);

/// <summary>
/// Total is kept as received, not computed from Customers.Count, so the two can differ.
/// </summary>
internal sealed record OperatorCustomerList(IReadOnlyList<OperatorCustomer> Customers, int Total);

/// <summary>기기 행 — operatorCustomerPcsOut 의 pcs 요소.</summary>
internal sealed record OperatorPc(string PcName, string LastSeen, string Version, bool Released);
