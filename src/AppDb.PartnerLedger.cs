using System.Globalization;

namespace JalvaTec;

// 매출·매입 원장과 거래처 정리가 함께 쓰는 조회·목록.
internal sealed partial class AppDb
{
    /// <summary>휴지통 기록(JSON)에 줄별 부가세 판을 실어 두는 속성 이름.</summary>
    internal const string TrashLineVatsProp = "trashLineVats";

    /// <summary>거래처를 휴지통으로 옮긴 기록의 kind 앞머리("partner:Store" 등).</summary>
    internal const string PartnerTrashPrefix = "partner:";

    /// <summary>
    /// 남아 있으면 거래처를 지울 수 없는 기록: 표, 조건(@id·@name), 이름, 매출처에만 따지는지.
    /// </summary>
    internal static readonly (string Table, string Where, string Label, bool OnlyStore)[] PartnerBlockers =
    [
        ("transactions", "partner_id = @id", "거래", false),
        ("payments", "partner_id = @id", "수금·지급", false),
        ("draft_transactions", "partner_id = @id", "임시저장", false),
        ("tax_invoices", "partner_name = @name", "세금계산서", false),
        ("pass_reports", "partner_id = @id", "유통이력 신고", true),
    ];

    /// <summary>
    /// 거래처와 함께 휴지통으로 옮기고, 되살릴 때 함께 되돌리는 딸린 표: 표, 거래처 번호 칸, 덧붙일 조건, 이름.
    /// </summary>
    internal static readonly (string, string, string, string)[] PartnerCleanUps =
    [
        ("partner_prices", "partner_id", "", "가격표"),
        ("partner_item_codes", "partner_id", "", "품목코드"),
        ("partner_notes", "partner_id", "", "거래처 메모"),
        ("partner_app_contacts", "partner_id", "", "앱 연락처"),
        ("pos_partner_map", "partner_id", "", "포스 연결"),
        ("vendor_item_aliases", "partner_id", "", "품목 별칭"),
    ];

    /// <summary>이 구분(매출/매입)의 전표가 하나라도 남아 있는 거래처 번호.</summary>
    public HashSet<long> GetPartnerIdsWithTransactions(TransactionKind kind)
    {
        using var conn = Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "select distinct partner_id from transactions where kind = @kind";
        AddParam(cmd, "@kind", kind.ToString());
        var ids = new HashSet<long>();
        using var r = cmd.ExecuteReader();
        while (r.Read()) ids.Add(r.GetInt64(0));
        return ids;
    }

    /// <summary>돈길잡이로 들어온 입금·지급의 출처(결제 번호별). 손으로 넣은 기록은 없다.</summary>
    public Dictionary<long, PaymentSource> GetPaymentSources()
    {
        using var conn = Open();
        EnsureMoneyHelperSchema(conn);
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "select payment_id, input_kind, raw_text, file_path, actual_date, booked_date, recorded_at, edited, fingerprint from payment_sources";
        var result = new Dictionary<long, PaymentSource>();
        using var r = cmd.ExecuteReader();
        while (r.Read())
        {
            static DateTime When(string text) =>
                DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : DateTime.MinValue;
            result[r.GetInt64(0)] = new PaymentSource(r.GetInt64(0), r.GetString(1), r.GetString(2), r.GetString(3),
                When(r.GetString(4)), When(r.GetString(5)), When(r.GetString(6)), r.GetInt64(7) != 0, r.GetString(8));
        }
        return result;
    }
}
