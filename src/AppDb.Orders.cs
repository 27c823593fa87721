using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace JalvaTec;

// 주문·배송·파레트 쪽이 쓰는 장부 자리: 본 주문 기록(order_seen), 최근 매출 요약, 주문 상태 글, 전표 비우기 대상 표,
// 파레트 메모 읽기.
internal sealed partial class AppDb
{
    // 주문 링크 주문(customer_orders.status)의 끝난 상태 글.
    internal const string OrderStatusDoneBySale = "처리완료(매출 입력됨)";
    internal const string OrderStatusSentToInput = "매출입력으로 보냄";
    internal const string OrderStatusSkipped = "안 함";

    /// <summary>전 고객 합산 자주 파는 품목 수, 발주 메모 글자 수 상한.</summary>
    internal const int StoreWideFavs = 200;

    /// <summary>배송 반품 불량 재고조정 줄의 사유 머리글.</summary>
    internal const string ReturnHoldReasonPrefix = "배송 반품 불량";

    /// <summary>전표 비우기(ResetTradeData)에서 지우는 거래 자료 — 자식 표가 먼저.</summary>
    static readonly string[] ResetTables =
    [
        "transaction_items", "transaction_dc_exempt", "transactions", "draft_transactions", "trash_transactions",
        "payment_statement_marks", "payment_dc_periods", "payments", "commission_payments", "stock_adjustments",
        "price_history", "partner_prices", "partner_notes", "partner_item_codes", "partner_app_contacts",
        "partner_meat_info", "vendor_item_aliases", "partners",
    ];

    /// <summary>유통이력 신고([패스]) 자료 — 고를 때만 지운다.</summary>
    static readonly string[] PassTables = ["pass_report_lots", "pass_reports", "pass_lots"];

    /// <summary>payment_statement_marks 표를 이 인스턴스에서 만들었는지.</summary>
    bool _paymentMarksReady;

    /// <summary>파레트 회사 자리(거래처 id 0)의 표시 이름.</summary>
    internal const string PalletCompanyPartnerName = "파레트 회사";

    static void Exec(SqliteConnection db, SqliteTransaction tx, string sql)
    {
        using var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    static void Exec(string sql, SqliteTransaction tx, params (string Name, object? Value)[] values)
    {
        using var cmd = tx.Connection!.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = sql;
        foreach (var (name, value) in values) AddParam(cmd, name, value);
        cmd.ExecuteNonQuery();
    }

    /// <summary>품목 메모의 파레트 — "AJU 10", "KPP5" 처럼 회사 이름 뒤의 수량. 수량이 없으면 1장.</summary>
    internal static IEnumerable<(string Company, decimal Qty)> PalletsInMemo(string memo)
    {
        foreach (Match m in Regex.Matches(memo ?? "", @"(AJU|KPP)\s*[:x×]?\s*(\d+(?:\.\d+)?)?", RegexOptions.IgnoreCase))
        {
            var qty = m.Groups[2].Success ? decimal.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) : 1m;
            if (qty > 0) yield return (m.Groups[1].Value.ToUpperInvariant(), qty);
        }
    }

    void EnsureOrderSeen(SqliteConnection db)
    {
        using var cmd = db.CreateCommand();
        cmd.CommandText = "create table if not exists order_seen (key text primary key, seen_at text not null, seen_by text not null default '')";
        cmd.ExecuteNonQuery();
    }

    /// <summary>본 주문(지문 → 언제·누가).</summary>
    public Dictionary<string, OrderSeen> GetOrderSeen()
    {
        using var db = Open();
        EnsureOrderSeen(db);
        using var cmd = db.CreateCommand();
        cmd.CommandText = "select key, seen_at, seen_by from order_seen";
        using var r = cmd.ExecuteReader();
        var map = new Dictionary<string, OrderSeen>(StringComparer.Ordinal);
        while (r.Read())
            map[r.GetString(0)] = new OrderSeen(r.GetString(0),
                DateTime.TryParse(r.GetString(1), CultureInfo.InvariantCulture, DateTimeStyles.None, out var at) ? at : DateTime.MinValue,
                r.GetString(2));
        return map;
    }

    /// <summary>주문을 본 것으로 적는다(이미 본 것은 처음 본 때를 둔다).</summary>
    public void MarkOrdersSeen(IEnumerable<string> keys, string by)
    {
        using var db = Open();
        EnsureOrderSeen(db);
        using var tx = db.BeginTransaction();
        foreach (var key in keys.Where(k => k.Length > 0).Distinct())
            Exec("insert or ignore into order_seen(key, seen_at, seen_by) values(@k, @at, @by)", tx,
                ("@k", key), ("@at", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)), ("@by", by ?? ""));
        tx.Commit();
    }

    /// <summary>본 기록을 지워 다시 대기로 보이게 한다.</summary>
    public void ClearOrdersSeen(IEnumerable<string> keys)
    {
        using var db = Open();
        EnsureOrderSeen(db);
        using var tx = db.BeginTransaction();
        foreach (var key in keys) Exec("delete from order_seen where key=@k", tx, ("@k", key));
        tx.Commit();
    }

    /// <summary>이 거래처의 최근 매출 count건 — (거래일, 품목 요약, 합계).</summary>
    public List<(DateTime, string, decimal)> GetRecentSalesSummary(long partnerId, int count)
    {
        using var db = Open();
        using var cmd = db.CreateCommand();
        cmd.CommandText = @"select t.tx_date,
  coalesce((select ti.product_name from transaction_items ti where ti.transaction_id = t.id order by ti.id limit 1), ''),
  (select count(*) from transaction_items ti where ti.transaction_id = t.id),
  coalesce((select sum(ti.amount) from transaction_items ti where ti.transaction_id = t.id), 0)
from transactions t where t.kind = 'Sale' and t.partner_id = @p
order by t.tx_date desc, t.id desc limit @n";
        AddParam(cmd, "@p", partnerId);
        AddParam(cmd, "@n", count);
        using var r = cmd.ExecuteReader();
        var list = new List<(DateTime, string, decimal)>();
        while (r.Read())
        {
            var day = DateTime.TryParse(r.GetString(0), CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : DateTime.MinValue;
            var n = r.GetInt64(2);
            var what = n == 0 ? "(품목 없음)" : r.GetString(1) + (n > 1 ? $" 외 {n - 1}" : "");
            list.Add((day, what, Convert.ToDecimal(r.GetValue(3), CultureInfo.InvariantCulture)));
        }
        return list;
    }
}
