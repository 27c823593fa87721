/*
 * Data-access helpers for AppDb over an open SQLite connection that the caller supplies. Price
 * lookups build one SQL query from caller-supplied text fragments (extra columns, from clause,
 * partner filter, item filter) and bind a fixed set of parameters for those fragments to use. Each
 * lookup sorts newest date first, then highest line id, and keeps one row. Write helpers attach an
 * optional transaction that the caller commits. Other helpers read and upsert app_settings,
 * compute the latest purchase cost for margins, and track a quiet-activity depth counter through a
 * disposable scope.
 */
using Microsoft.Data.Sqlite;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace JalvaTec
{
    internal sealed partial class AppDb
    {
        /// <summary>앞 칸이 여섯 자리 숫자인 항목만 골라 정수로 바꾼다.</summary>
        internal static IEnumerable<int> SixDigitNumbers(System.Collections.Generic.IEnumerable<(string num, string after)> src) => src
            .Select(x => x.num)
            .Where(c => c.Length == 6 && c.All(char.IsDigit))
            .Select(int.Parse);

        /// <summary>직전 거래 1건 단가와 날짜. withCommission=true면 <see cref="PurchaseMath.EffectiveUnitCost"/> 실부담 단가를 읽는다.</summary>
        private static (decimal amount, DateTime date)? LatestLinePrice(string itemFilter, SqliteConnection db, string commissionColumns, string from,
            string partnerFilter, TransactionKind kind, long partnerId, long productId, string productName, bool withCommission)
        {
            using var cmd = db.CreateCommand();
            // The fragments are spliced in as raw text, so their column and parameter names must
            // match the aliases ti and t and the bound names. Prices of zero or below never
            // qualify; two lines on the same date resolve to the one with the larger ti.id.
            cmd.CommandText = $@"select ti.unit_price, t.tx_date{commissionColumns}
{from}
where t.kind=@kind{partnerFilter} and ti.unit_price > 0 and {itemFilter}
order by t.tx_date desc, ti.id desc
limit 1";
            // All four parameters are bound on every call, whatever the partner and item filters
            // reference.
            AddParam(cmd, "@kind", kind.ToString());
            AddParam(cmd, "@partner_id", partnerId);
            AddParam(cmd, "@id", productId);
            AddParam(cmd, "@name", productName);
            // When withCommission is true, the commissionColumns fragment must supply the columns
            // that the effective-cost reader expects after unit_price and tx_date.
            return withCommission ? ReadEffectiveCostAndDate(cmd) : ReadPriceAndDate(cmd);
        }

        /// <summary>가격표(price_history)에 적힌 가장 최근 단가와 날짜 — 전표 이력과 섞지 않고 따로 본다.</summary>
        private static (decimal amount, DateTime date)? LatestListedPrice(string itemFilter, SqliteConnection db, string partnerFilter,
            TransactionKind kind, long partnerId, long productId, string productName)
        {
            using var cmd = db.CreateCommand();
            // Reads only the listed-price table, so posted transaction lines never affect this
            // result.
            cmd.CommandText = $@"select ph.unit_price, ph.tx_date
from price_history ph
where ph.kind = @kind{partnerFilter} and ph.unit_price > 0 and {itemFilter}
order by ph.tx_date desc, ph.id desc
limit 1";
            AddParam(cmd, "@kind", kind.ToString());
            AddParam(cmd, "@partner_id", partnerId);
            AddParam(cmd, "@id", productId);
            AddParam(cmd, "@name", productName);
            return ReadPriceAndDate(cmd);
        }

        /// <summary>같은 종류의 팔레트 이동 수량 합계.</summary>
        private static decimal SumPalletKind(string k, IEnumerable<PalletMove> moves) => moves.Where(m => m.Kind == k).Sum(m => m.Quantity);

        /// <summary>입금 1건을 기록하고 같은 트랜잭션에서 해당 입금의 기간(payment_dc_periods)도 함께 적는다.</summary>
        private static long InsertPaymentWithPeriod(PaymentRecord row, SqliteConnection db, SqliteTransaction? tx, DateTime from, DateTime to,
            ICollection<(long, PaymentRecord)> written)
        {
            // The payment row goes in first because its generated id is the foreign key of the
            // period row; both writes share tx.
            var id = InsertPaymentIn(db, tx, row);
            using var cmd = db.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = "insert into payment_dc_periods(payment_id,period_from,period_to) values(@id,@f,@t)";
            AddParam(cmd, "@id", id);
            // Period bounds are stored as invariant yyyy-MM-dd text, so the stored value does not
            // depend on the machine's culture.
            AddParam(cmd, "@f", from.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
            AddParam(cmd, "@t", to.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
            cmd.ExecuteNonQuery();
            // The pair is recorded only after both inserts succeed; if either throws, written is
            // left unchanged.
            written.Add((id, row));
            return id;
        }

        /// <summary>파라미터를 붙여 쓰기 문 1건을 실행한다. 트랜잭션은 부르는 쪽이 닫는다.</summary>
        private static void ExecuteWithParams(string sql, (string, object)[] ps, SqliteConnection db, SqliteTransaction? tx)
        {
            using var cmd = db.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = sql;
            // Each name/value pair is bound in array order; the SQL must reference the same names.
            foreach (var (n, v) in ps) AddParam(cmd, n, v);
            cmd.ExecuteNonQuery();
        }

        /// <summary>null이면 빈 문자열, 아니면 앞뒤 공백을 뗀다.</summary>
        internal static string TrimOrEmpty(string? v)
            => (v ?? "").Trim();

        /// <summary>파라미터를 붙인 합계 질의 1건의 값을 decimal로 읽는다(없으면 0).</summary>
        private static decimal ScalarDecimalWithParams(string sql, (string, object)[] ps, SqliteConnection db, SqliteTransaction? tx)
        {
            using var cmd = db.CreateCommand();
            cmd.Transaction = tx;
            cmd.CommandText = sql;
            foreach (var (n, v) in ps) AddParam(cmd, n, v);
            // A null scalar (no row) becomes 0; the invariant culture keeps a text result such as
            // "12.5" from being parsed with a local decimal separator.
            return Convert.ToDecimal(cmd.ExecuteScalar() ?? decimal.Zero, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Runs fixed SQL with no parameters and no transaction, so it suits statements that need
        /// no binding.
        /// </summary>
        private static void ExecuteRaw(string sql, SqliteConnection db)
        {
            using var c = db.CreateCommand();
            c.CommandText = sql;
            c.ExecuteNonQuery();
        }

        /// <summary>app_settings 값 1개를 읽는다. 없으면 null.</summary>
        private static string? ReadAppSetting(string key, SqliteConnection db)
        {
            using var cmd = db.CreateCommand();
            cmd.CommandText = "select value from app_settings where key=@k";
            AddParam(cmd, "@k", key);
            // A missing key and a non-text value both come back as null.
            return cmd.ExecuteScalar() as string;
        }

        /// <summary>app_settings 값 1개를 넣거나 고친다.</summary>
        private static void WriteAppSetting(string key, string value, SqliteConnection db, string now)
        {
            using var cmd = db.CreateCommand();
            // Upsert: a new key is inserted, and an existing key gets its value and updated_at
            // overwritten by the caller-supplied now text.
            cmd.CommandText = "insert into app_settings(key, value, updated_at) values(@k, @v, @u) on conflict(key) do update set value=excluded.value, updated_at=excluded.updated_at";
            AddParam(cmd, "@k", key);
            AddParam(cmd, "@v", value);
            AddParam(cmd, "@u", now);
            cmd.ExecuteNonQuery();
        }

        /// <summary>마진 계산용 최근 구매원가. 품목 번호 또는 이름·규격·등급·단위·원산지로 찾고, 없으면 null.</summary>
        private static PurchaseCostInfo? LastPurchaseCostInfo(bool byId, SqliteConnection db, long productId, string productName,
            string spec, string grade, string unit, string origin)
        {
            using var cmd = db.CreateCommand();
            // The by-id query matches on product_id only. The by-name query treats each empty
            // trimmed attribute as a wildcard, so spec "" matches any spec and "10kg" only that
            // spec. When productId is above 0, only lines with no linked product match. Prices,
            // commission and quantity are made non-negative, and a negative commission_rate is
            // raised to 0.
            cmd.CommandText = byId ? @"select abs(ti.unit_price), max(0, coalesce(ti.commission_rate, 0)),
       abs(coalesce(ti.commission_amount, 0)), abs(ti.quantity), t.tx_date
from transaction_items ti
join transactions t on t.id=ti.transaction_id
where t.kind='Purchase' and ti.product_id=@id and ti.quantity > 0 and abs(ti.unit_price) > 0
order by t.tx_date desc, ti.id desc
limit 1" : @"select abs(ti.unit_price), max(0, coalesce(ti.commission_rate, 0)),
       abs(coalesce(ti.commission_amount, 0)), abs(ti.quantity), t.tx_date
from transaction_items ti
join transactions t on t.id=ti.transaction_id
where t.kind='Purchase' and ti.product_name=@name and ti.quantity > 0 and abs(ti.unit_price) > 0
  and (@spec='' or ti.spec=@spec)
  and (@grade='' or ti.grade=@grade)
  and (@unit='' or ti.unit=@unit)
  and (@origin='' or ti.origin=@origin)
  and (@selected_id<=0 or coalesce(ti.product_id, 0)=0)
order by t.tx_date desc, ti.id desc
limit 1";
            AddParam(cmd, "@id", productId);
            AddParam(cmd, "@name", productName);
            AddParam(cmd, "@spec", spec.Trim());
            AddParam(cmd, "@grade", grade.Trim());
            AddParam(cmd, "@unit", unit.Trim());
            AddParam(cmd, "@origin", origin.Trim());
            AddParam(cmd, "@selected_id", productId);
            // Only the first row matters because the query already limits the result to one row.
            using var r = cmd.ExecuteReader();
            if (!r.Read()) return null;
            var price = r.GetDecimal(0);
            var rate = r.GetDecimal(1);
            var commission = r.GetDecimal(2);
            var quantity = r.GetDecimal(3);
            // tx_date is read as text and parsed with the invariant culture.
            var date = DateTime.Parse(r.GetString(4), CultureInfo.InvariantCulture);
            // Keeps the computed effective unit cost alongside the raw unit price and commission
            // rate, so callers can show both.
            return new PurchaseCostInfo(PurchaseMath.EffectiveUnitCost(price, quantity, commission, rate), price, rate, date);
        }

        /// <summary>지정 날짜 이전, 지정 전표를 뺀 같은 품목의 직전 매입 단가와 날짜.</summary>
        private static (decimal amount, DateTime date)? LastPurchasePriceBefore(string itemFilter, SqliteConnection db, string partnerFilter,
            long partnerId, long excludeTxId, DateTime date, long productId, string productName)
        {
            using var cmd = db.CreateCommand();
            // The transaction named by @tid is skipped, and lines dated on @date itself still
            // count because the comparison is <=. Kind is always bound to Purchase.
            cmd.CommandText = $@"select ti.unit_price, t.tx_date
from transaction_items ti join transactions t on t.id = ti.transaction_id
where t.kind = @kind{partnerFilter} and t.id <> @tid and t.tx_date <= @date and ti.unit_price > 0 and {itemFilter}
order by t.tx_date desc, ti.id desc
limit 1";
            AddParam(cmd, "@kind", TransactionKind.Purchase.ToString());
            AddParam(cmd, "@partner_id", partnerId);
            AddParam(cmd, "@tid", excludeTxId);
            // The date is bound as yyyy-MM-dd text and compared as text against t.tx_date.
            AddParam(cmd, "@date", date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
            AddParam(cmd, "@id", productId);
            // The name is trimmed before binding here, unlike in LatestLinePrice and
            // LatestListedPrice.
            AddParam(cmd, "@name", productName.Trim());
            return ReadPriceAndDate(cmd);
        }

        /// <summary>PLU 번호의 정렬용 숫자. 숫자가 아니면 맨 뒤로 보낸다.</summary>
        internal static long PluSortKey(string plu)
            => long.TryParse(ScaleCatalog.PluKey(plu), out var n) ? n : long.MaxValue;

        /// <summary>
        /// Disposing decrements the shared quiet depth at most once per instance. A second Dispose
        /// does nothing, and the depth never drops below zero.
        /// </summary>
        private sealed class QuietActivityScope : IDisposable
        {
            private bool _disposed;
            public void Dispose()
            {
                if (_disposed) return;
                _disposed = true;
                if (_activityQuietDepth > 0) _activityQuietDepth--;
            }
        }

        /// <summary>
        /// A positional record, so two snapshots compare equal when every field matches.
        /// </summary>
        private sealed record TxLogState(DateTime Date, TransactionKind Kind, long PartnerId, string PartnerName, int LineCount, decimal Total, string FirstItem);

        private sealed partial record PaymentLogState(long PartnerId, string Kind, DateTime Date, decimal Amount, string Memo, long TransactionId);
    }
}
