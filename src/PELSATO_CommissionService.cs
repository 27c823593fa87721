using System;

namespace JalvaTec;

/// <summary>
/// 계약 매입 수수료 대행사 한 건.
/// </summary>
/// <param name="Id">PK.</param>
/// <param name="Code">구분 코드.</param>
/// <param name="Name">대행사명.</param>
/// <param name="CommissionRate">의무 매입 수수료율.</param>
/// <param name="BankAccount">은행 계좌 표시 문자열.</param>
/// <param name="IsActive">활성 여부.</param>
/// <param name="IsDefault">기본값 여부.</param>
/// <param name="DisplayOrder">표시 순서.</param>
/// <param name="Memo">비고.</param>
internal sealed record CommissionVendor(
    long Id,
    string Code,
    string Name,
    decimal CommissionRate,
    string BankAccount,
    bool IsActive,
    bool IsDefault,
    int DisplayOrder,
    string Memo);

/// <summary>
/// 대행사별 수수료 지급 이력 한 건.
/// </summary>
/// <param name="Id">PK.</param>
/// <param name="VendorId">대행사 id.</param>
/// <param name="VendorName">대행사명 (조회 시 채움).</param>
/// <param name="PaymentDate">지급일.</param>
/// <param name="Amount">지급액.</param>
/// <param name="PaymentMethod">지급수단.</param>
/// <param name="Memo">비고.</param>
internal sealed record CommissionPayment(
    long Id,
    long VendorId,
    string VendorName,
    DateTime PaymentDate,
    decimal Amount,
    string PaymentMethod,
    string Memo);

/// <summary>
/// 대행사별 수수료 요약 한 행.
/// </summary>
/// <param name="VendorId">대행사 id.</param>
/// <param name="VendorName">대행사명.</param>
/// <param name="Rate">수수료율.</param>
/// <param name="ItemCount">매입 건수.</param>
/// <param name="PurchaseAmount">매입가 합계.</param>
/// <param name="CommissionAmount">수수료 합계.</param>
/// <param name="PaidAmount">지급액 합계.</param>
/// <param name="UnpaidAmount">미지급액.</param>
internal sealed record CommissionSummaryRow(
    long VendorId,
    string VendorName,
    decimal Rate,
    int ItemCount,
    decimal PurchaseAmount,
    decimal CommissionAmount,
    decimal PaidAmount,
    decimal UnpaidAmount);

/// <summary>
/// 대행사 수수료 발생 / 지급 / 간주 지급 합계.
/// </summary>
/// <param name="Accrued">발생 합계.</param>
/// <param name="Paid">등록 지급 합계.</param>
/// <param name="LastPaymentDate">최근 지급일.</param>
/// <param name="SettledThroughDate">간주 지급 완료된 최신 일자.</param>
/// <param name="FirstUnsettledDate">미지급 시작 일자.</param>
internal sealed record CommissionTotals(
    decimal Accrued,
    decimal Paid,
    string LastPaymentDate,
    string SettledThroughDate,
    string FirstUnsettledDate)
{
    /// <summary>미지급액 = 발생 - 지급 (음수 보정 안 함).</summary>
    public decimal Unpaid => Accrued - Paid;
}
