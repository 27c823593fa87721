/*
 * Wraps the LAN write connection so that SQLite errors from its commands can be swapped for app
 * exceptions, and defines a before/after snapshot of ledger totals for checking a repair or merge,
 * plus a few small records. Every command the connection creates is a SubCommand. Its three
 * execute overrides pass each SqliteException to WriteWarning: a non-null result is thrown in its
 * place, and null lets the original propagate. LegacyFixCheck.Take is meant to run inside the same
 * transaction before and after a change, and Compare then turns any differences into one message
 * that is empty when all checks pass.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace JalvaTec;

internal sealed partial class AppDb {
	private sealed partial class LanSubWriteConnection : SqliteConnection {
		/// <summary>
		/// Every command built through this connection is a SubCommand bound to the connection's
		/// current transaction, so callers get the error translation without extra wiring.
		/// </summary>
		public override SqliteCommand CreateCommand() => new SubCommand(this, Transaction) { CommandTimeout = DefaultTimeout };

		private sealed partial class SubCommand : SqliteCommand {
			/// <summary>
			/// Kept so WriteWarning can rerun the LAN version check on this same connection.
			/// </summary>
			private readonly LanSubWriteConnection _db;

			public SubCommand(LanSubWriteConnection db, SqliteTransaction? transaction) : base(null, db, transaction) => _db = db;

			/// <summary>
			/// Returns the exception to throw instead of error, or null to leave error as it is.
			/// </summary>
			private Exception? WriteWarning(SqliteException error) {
				// 1811 is SQLite's extended code for a constraint raised by a trigger. Only a
				// message containing one of the two update texts is mapped, and that same text is
				// reused. Other 1811 messages fall through to the code-23 test.
				if (error.SqliteExtendedErrorCode == 1811) {
					if (error.Message.Contains("이 PC를 업데이트하세요.", StringComparison.Ordinal)) return new ReadOnlyModeException("이 PC를 업데이트하세요.");
					if (error.Message.Contains("메인 컴을 먼저 업데이트하세요.", StringComparison.Ordinal)) return new ReadOnlyModeException("메인 컴을 먼저 업데이트하세요.");
				}
				// 23 is SQLite's authorization-denied code. Any other code returns null and is not
				// translated.
				if (error.SqliteErrorCode != 23) return null;
				// After a denial, a fresh version check decides which message to show.
				try { AppDb.CheckLanVersion(_db); }
				catch (LanCompatibilityException version) {
					// UpdateThisPc picks between the two update messages.
					return new ReadOnlyModeException(version.UpdateThisPc ? "이 PC를 업데이트하세요." : "메인 컴을 먼저 업데이트하세요.");
				}
				// The version check passed, so the denial is reported as a changed ledger layout
				// with a request to save again.
				return new InvalidOperationException("장부 구성이 바뀌었습니다. 다시 저장해 주세요.");
			}

			/// <summary>
			/// The filter runs before any unwinding. When WriteWarning returns null, the original
			/// SqliteException propagates untouched. ExecuteNonQuery and ExecuteScalar below follow
			/// the same pattern.
			/// </summary>
			public override SqliteDataReader ExecuteReader(CommandBehavior behavior) {
				try { return base.ExecuteReader(behavior); }
				catch (SqliteException error) when (WriteWarning(error) is { } message) { throw message; }
			}
			public override int ExecuteNonQuery() {
				try { return base.ExecuteNonQuery(); }
				catch (SqliteException error) when (WriteWarning(error) is { } message) { throw message; }
			}
			public override object? ExecuteScalar() {
				try { return base.ExecuteScalar(); }
				catch (SqliteException error) when (WriteWarning(error) is { } message) { throw message; }
			}
		}
	}

	/// <summary>
	/// Snapshot of ledger aggregates. Amounts and quantities are rounded and summed as integers in
	/// cents and thousandths, so comparisons are not upset by floating-point drift. For example, a
	/// quantity of 1.5 counts as 1500.
	/// </summary>
	private sealed class LegacyFixCheck {
		public long TransactionCount { get; private set; }
		public long ItemCount { get; private set; }
		public long PassReports { get; private set; }
		public long DanglingPass { get; private set; }
		public long DanglingLinks { get; private set; }
		public long DanglingRefs { get; private set; }
		public int PartnerCount { get; private set; }

		/// <summary>
		/// Runs four queries on db within tx. The local Query function attaches tx to each command
		/// before executing it.
		/// </summary>
		public static LegacyFixCheck Take(SqliteConnection db, SqliteTransaction tx) {
			LegacyFixCheck legacyFixCheck = new LegacyFixCheck();
			using (SqliteCommand cmd = db.CreateCommand()) {
				using SqliteDataReader r = Query(cmd, "select t.partner_id, t.kind, t.tx_date, count(i.id),\r\n       coalesce(sum(cast(round(i.amount * 100) as integer)), 0),\r\n       coalesce(sum(cast(round(i.quantity * 1000) as integer)), 0)\r\nfrom transactions t join transaction_items i on i.transaction_id = t.id\r\ngroup by t.partner_id, t.kind, t.tx_date");
				// Days is keyed by "partner|kind|date" with line count, cent sum and thousandth
				// sum. The inner join leaves out transactions that have no items, so the set
				// counts only partners with at least one item.
				HashSet<long> hashSet = new HashSet<long>();
				while (r.Read()) {
					hashSet.Add(r.GetInt64(0));
					legacyFixCheck.Days[$"{r.GetInt64(0)}|{r.GetString(1)}|{r.GetString(2)}"] = (r.GetInt64(3), r.GetInt64(4), r.GetInt64(5));
				}
				legacyFixCheck.PartnerCount = hashSet.Count;
			}
			// Products are grouped by product id and kind, and lines without a product id are
			// pooled under 0.
			using (SqliteCommand cmd2 = db.CreateCommand()) {
				using SqliteDataReader r2 = Query(cmd2, "select coalesce(i.product_id, 0), t.kind, count(i.id),\r\n       coalesce(sum(cast(round(i.amount * 100) as integer)), 0),\r\n       coalesce(sum(cast(round(i.quantity * 1000) as integer)), 0)\r\nfrom transaction_items i join transactions t on t.id = i.transaction_id\r\ngroup by coalesce(i.product_id, 0), t.kind");
				while (r2.Read()) legacyFixCheck.Products[$"{r2.GetInt64(0)}|{r2.GetString(1)}"] = (r2.GetInt64(2), r2.GetInt64(3), r2.GetInt64(4));
			}
			// Payments are grouped by partner and kind under the key "partner|kind".
			using (SqliteCommand cmd3 = db.CreateCommand()) {
				using SqliteDataReader r3 = Query(cmd3, "select partner_id, kind, count(*), coalesce(sum(cast(round(amount * 100) as integer)), 0)\r\nfrom payments group by partner_id, kind");
				while (r3.Read()) legacyFixCheck.Payments[$"{r3.GetInt64(0)}|{r3.GetString(1)}"] = (r3.GetInt64(2), r3.GetInt64(3));
			}
			using SqliteCommand cmd4 = db.CreateCommand();
			using SqliteDataReader r4 = Query(cmd4, "select (select count(*) from transactions),\r\n       (select count(*) from transaction_items),\r\n       (select count(*) from pass_reports),\r\n       (select count(*) from pass_reports where transaction_id > 0 and transaction_id not in (select id from transactions)),\r\n       (select count(*) from tax_invoice_links where transaction_id not in (select id from transactions)),\r\n       (select count(*) from import_source_refs where transaction_id > 0 and (source like '%:sale' or source like '%:purchase')\r\n            and transaction_id not in (select id from transactions))");
			// The query consists only of scalar subqueries, so it yields exactly one row. Columns
			// 3 to 5 count orphans whose transaction no longer exists: pass reports and import
			// refs with a positive transaction id, and tax-invoice links. Import refs count only
			// sources ending in :sale or :purchase.
			r4.Read();
			legacyFixCheck.TransactionCount = r4.GetInt64(0);
			legacyFixCheck.ItemCount = r4.GetInt64(1);
			legacyFixCheck.PassReports = r4.GetInt64(2);
			legacyFixCheck.DanglingPass = r4.GetInt64(3);
			legacyFixCheck.DanglingLinks = r4.GetInt64(4);
			legacyFixCheck.DanglingRefs = r4.GetInt64(5);
			return legacyFixCheck;

			// Microsoft.Data.Sqlite requires a command on a connection with an open transaction to
			// carry that transaction, or execution throws.
			SqliteDataReader Query(SqliteCommand command, string sql) {
				command.Transaction = tx;
				command.CommandText = sql;
				return command.ExecuteReader();
			}
		}

		/// <summary>
		/// Builds one space-separated message listing every broken invariant between two snapshots,
		/// or an empty string when there are none. Grouped totals must match exactly and the item
		/// count must stay the same. The transaction count must drop by exactly
		/// removedTransactions, so 120 before with 3 merged needs 117 after. The pass-report count
		/// must stay the same, and orphan counts may not grow.
		/// </summary>
		public static string Compare(LegacyFixCheck before, LegacyFixCheck after, int removedTransactions) {
			StringBuilder stringBuilder = new StringBuilder();
			string? text = FirstDifference(before.Days, after.Days);
			if (text != null) stringBuilder.Append($"거래처·날짜별 합계가 다름({text}) ");
			string? text2 = FirstDifference(before.Products, after.Products);
			if (text2 != null) stringBuilder.Append($"품목별 수량·금액이 다름({text2}) ");
			string? text3 = FirstDifference(before.Payments, after.Payments);
			if (text3 != null) stringBuilder.Append($"수금·지급 합계가 다름({text3}) ");
			if (after.ItemCount != before.ItemCount) stringBuilder.Append($"줄 수 {before.ItemCount:N0} → {after.ItemCount:N0} ");
			if (after.TransactionCount != before.TransactionCount - removedTransactions) stringBuilder.Append($"전표 수 {before.TransactionCount:N0} → {after.TransactionCount:N0}(합친 {removedTransactions:N0}장) ");
			if (after.PassReports != before.PassReports || after.DanglingPass > before.DanglingPass) stringBuilder.Append("유통이력 신고 연결이 끊김 ");
			if (after.DanglingLinks > before.DanglingLinks) stringBuilder.Append("세금계산서 연결이 끊김 ");
			if (after.DanglingRefs > before.DanglingRefs) stringBuilder.Append("가져오기 기록 연결이 끊김 ");
			return stringBuilder.ToString().Trim();
		}

		public Dictionary<string, (long Transactions, long AmountCents, long QuantityThousandths)> Days { get; } = new Dictionary<string, (long, long, long)>(StringComparer.Ordinal);

		public Dictionary<string, (long Transactions, long AmountCents, long QuantityThousandths)> Products { get; } = new Dictionary<string, (long, long, long)>(StringComparer.Ordinal);

		public Dictionary<string, (long Transactions, long AmountCents)> Payments { get; } = new Dictionary<string, (long, long)>(StringComparer.Ordinal);

		/// <summary>
		/// Returns a message when the group counts differ. Otherwise it returns the first key of
		/// before that is missing from after or has a different tuple, or null if there is none.
		/// Because the counts are equal and every before key must be found, after cannot hold an
		/// extra key unnoticed.
		/// </summary>
		private static string? FirstDifference<T>(Dictionary<string, T> before, Dictionary<string, T> after) where T : struct {
			if (before.Count != after.Count) {
				return string.Format("묶음 수 {0:N0} → {1:N0}", before.Count, after.Count);
			}
			foreach (KeyValuePair<string, T> item in before) {
				if (!after.TryGetValue(item.Key, out T other) || !EqualityComparer<T>.Default.Equals(item.Value, other)) {
					return item.Key;
				}
			}
			return null;
		}
	}

	internal sealed record TrashLineVat(
		long ProductId,
		string ProductName,
		decimal Quantity,
		decimal Amount,
		int Kind,
		decimal Supply,
		decimal Tax);

	/// <summary>
	/// Deriving from InvalidOperationException keeps it catchable by handlers for that base type
	/// while letting callers single it out.
	/// </summary>
	internal sealed class MoneyHelperAlreadyRecordedException : InvalidOperationException {
		public MoneyHelperAlreadyRecordedException(string message) : base(message) { }
	}

	internal sealed record PaperIssueHistory(
		DateTimeOffset IssuedAt,
		string Number,
		string Judgment,
		DateTime? EffectiveFrom,
		string Source);

	internal sealed record PartnerDayTotal(
		DateTime Day,
		int Count,
		decimal Amount,
		decimal Paid);

}
