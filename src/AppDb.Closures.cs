/*
 * Helper classes that carry captured values for lambdas in AppDb queries, plus plain state
 * structs. No class sets its fields through a constructor, so callers must fill the public fields
 * before calling any method. Only LotDetailFill starts with empty collections. Some scopes read
 * through others: ReviewEntryScope uses groupScope, TxRowScope reads txOfItem from docScope, and
 * TaxPaymentScope reaches the batch snapshot through ledgerScope.batchScope. FileHashCache,
 * VersionCheckScope and TradeDateScope keep state that grows or changes between calls.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace JalvaTec;

internal sealed partial class AppDb
{
    private sealed partial class LotDetailFill
    {
        public List<MeatMovement> movements = new();
        public Dictionary<long, MeatDetail> details = new(), tradeDetails = new();

        /// <summary>출고 누계·고기 속성을 채운 로트. 출고 누계는 이동 장부에서 다시 계산한다.</summary>
        internal MeatLot FillLot(MeatLot l)
        {
            // Shipped weight is recomputed from the movement list rather than taken from the lot.
            // For example, movements of 3.5 and 2 kg on this lot give OutKg 5.5, and a lot with no
            // movements gets 0.
            MeatLot d = l with { OutKg = movements.Where(m => m.LotId == l.Id).Sum(m => m.Kg) };
            MeatLot h = d;
            // Detail precedence: the lot's own detail first, else a copy of its purchase item's
            // trade detail, else an all-blank detail.
            MeatDetail p = details.GetValueOrDefault(l.Id);
            if (p == null)
            {
                MeatDetail b = tradeDetails.GetValueOrDefault(l.PurchaseItemId);
                if (b == null)
                {
                    p = new MeatDetail("", "", "", "", "", "", default, "", "", false, 0);
                }
                else
                {
                    // Copying leaves the trade detail itself untouched while the lot's version
                    // gets Revision 0 and a default VerifiedKg.
                    p = b with { };
                    p.Revision = 0;
                    p.VerifiedKg = default;
                }
            }
            h.Detail = p;
            return d;
        }
    }

    private sealed class LotMovementFilter
    {
        public MeatLot lot;

        internal bool IsOfLot(MeatMovement m) => m.LotId == lot.Id;
    }

    private sealed class ReviewGroupScope
    {
        public IGrouping<long, MeatReviewPlanRow> group;

        internal bool IsNotInGroup(string[] l)
        {
            // True when no row of the group has the trace number found in column 1.
            return !group.Any(r => r.Input.TraceNo == l[1]);
        }
    }

    private sealed class ReviewEntryScope
    {
        public List<string[]> existing;
        public MeatReviewEntry e;
        public ReviewGroupScope groupScope;

        internal bool HasAllocationMismatch(MeatReviewPlanRow r)
        {
            // Only existing rows whose column 1 equals the row's trace number are compared. A
            // mismatch is a column-2 number that differs from AllocationKg, or an AllocationKg
            // that is null. For example, a stored 12.5 against 12.5 matches, but against 12 or
            // null it does not.
            return existing.Any(l =>
            {
                if (l[1] == r.Input.TraceNo)
                {
                    decimal b = MeatReviewCsv.Number(l[2]);
                    decimal? a = r.Input.AllocationKg;
                    return !(b == a.GetValueOrDefault() & a != null);
                }
                return false;
            });
        }

        /// <summary>여러 합치기된 본은 같은 출처 값이어야 한다.</summary>
        internal string CommonValue(Func<MeatReviewEntry, string> pick)
        {
            // Returns the entry's own value only if every row in the group yields the same value.
            // Two or more different values, or an empty group, give an empty string.
            if (((IEnumerable<string>)groupScope.group.Select(r => pick(r.Input)).Distinct()).Count() != 1)
            {
                return "";
            }
            return pick(e);
        }

        /// <summary>
        /// A row targets something else when either its domain or its scale PLU id differs from the
        /// entry's.
        /// </summary>
        internal bool IsOtherTarget(MeatReviewPlanRow r) => r.Input.Domain != e.Domain || !(r.Input.ScalePluId == e.ScalePluId);
    }

    private sealed class LotDocumentScope
    {
        public Dictionary<long, MeatDocument> active;
        public AppDb owner;
        public Dictionary<long, List<(long, int)>> lotDocs;
        public Dictionary<long, MeatDocument> trash;
        public Dictionary<long, long> txOfItem;
        public Func<MeatLot, IEnumerable<(long, int)>> lotDocsSelector;
        public Func<(long, int), bool> fileExistsFilter;
        public Func<(long, int), string> linkTextSelector;

        internal bool DocumentFileExists(long id)
        {
            // Counts only active documents whose stored name has no directory part and whose file
            // exists in the document directory. A stored name containing a path fails the name
            // comparison.
            return active.TryGetValue(id, out MeatDocument a) && Path.GetFileName(a.FileName) == a.FileName && File.Exists(Path.Combine(owner.MeatDocumentDirectory, a.FileName));
        }

        /// <summary>
        /// A lot with no document list yields an empty sequence instead of null.
        /// </summary>
        internal IEnumerable<(long, int)> DocsOfLot(MeatLot l) => (lotDocs.GetValueOrDefault(l.Id) ?? new List<(long, int)>());

        internal bool DocFileExists((long, int) l)
        {
            return DocumentFileExists(l.Item1);
        }

        internal string DocText((long, int) l)
        {
            // A trashed document gets the trash marker even when its file is missing. Otherwise, a
            // missing file gets the no-file marker.
            return DocLinkText(l.Item1, l.Item2) + (trash.ContainsKey(l.Item1) ? "(휴지통)" : (DocumentFileExists(l.Item1) ? "" : "(파일 없음)"));
        }
    }

    /// <summary>경로별 파일 해시 캐시를 품는다 — 같은 경로를 거듭 셀 때 다시 해시하지 않는다.</summary>
    private sealed class FileHashCache
    {
        public Dictionary<string, string> fileHash;

        /// <summary>경로별 파일 해시 — 캐시에 있으면 그대로, 없으면 계산해 담는다. 없거나 읽히지 않는 파일은 빈 문자열로 둔다.</summary>
        internal string HashOf(string path)
        {
            // Misses are cached too, including the empty string for a missing or unreadable file.
            // A file that appears later therefore keeps its empty hash for the life of this cache.
            // Only IOException is turned into an empty string.
            if (!fileHash.TryGetValue(path, out var h))
            {
                try
                {
                    h = File.Exists(path) ? ScanChecks.FileSha256(path) : "";
                }
                catch (IOException)
                {
                    h = "";
                }
                fileHash[path] = h;
            }
            return h;
        }
    }

    private sealed class BundleFileScope
    {
        /// <summary>
        /// Item1 is compared with TxId, Item2 supplies the file name, and Item4 holds the expected
        /// hash.
        /// </summary>
        public (long, string, string, string) f;
        public FileHashCache hashCache;

        internal bool IsSplitOfTx(PdfBundleRecord b)
        {
            // A bundle record counts only when its split path is non-empty and that file still
            // exists.
            return b.TxId == f.Item1 && b.SplitPath.Length > 0 && File.Exists(b.SplitPath);
        }

        internal bool MatchesHash((string, string) o)
        {
            // Hashes are compared ignoring case, so digests differing only in letter case match.
            // Each candidate path is hashed at most once through the shared cache.
            return File.Exists(o.Item2) && hashCache.HashOf(o.Item2).Equals(f.Item4, StringComparison.OrdinalIgnoreCase);
        }

        internal bool MatchesName((string, string) o)
        {
            // Names are compared ignoring case, and the name test runs before the file-existence
            // check.
            return string.Equals(o.Item1, Path.GetFileName(f.Item2), StringComparison.OrdinalIgnoreCase) && File.Exists(o.Item2);
        }
    }

    private sealed class TradeRowScope
    {
        public MeatTradeRow row;

        internal bool IsLotOfRow(MeatLot l) => l.PurchaseItemId == row.ItemId;

        internal bool IsCheckOfRow(MeatTraceCheck c) => c.PurchaseItemId == row.ItemId;
    }

    private sealed class TxRowScope
    {
        public long txId;
        public LotDocumentScope docScope;

        /// <summary>
        /// An item missing from txOfItem maps to 0, so it matches only when txId is 0.
        /// </summary>
        internal bool IsRowOfTx(MeatTradeRow t) => docScope.txOfItem.GetValueOrDefault(t.ItemId) == txId;
    }

    private sealed class PluSearchScope
    {
        public string section;
        public string qKey;
        public string q;
        public bool chosungOnly;

        /// <summary>
        /// An empty section matches every PLU.
        /// </summary>
        internal bool InSection(ScalePlu p) => section.Length == 0 || p.SectionText == section;

        /// <summary>
        /// The first passing test wins, from an exact PLU key (0) down to a Chosung match (6), with
        /// -1 for no match. For example, a digit query that is neither an exact key nor a name gets
        /// 2 for a PLU whose key starts with qKey, before any barcode or name test runs.
        /// </summary>
        internal int MatchRank(ScalePlu p)
        {
            string k = ScaleCatalog.PluKey(p.Plu);
            if (k == qKey)
            {
                return 0;
            }
            string n = ScaleCatalog.Norm(p.Name);
            if (n == q)
            {
                return 1;
            }
            // An empty query passes the all-digits test, since All is true on an empty sequence.
            if (q.All(char.IsAsciiDigit) && k.StartsWith(qKey, StringComparison.Ordinal))
            {
                return 2;
            }
            if (p.Barcode.Length > 0 && ScaleCatalog.Norm(p.Barcode).Contains(q, StringComparison.Ordinal))
            {
                return 3;
            }
            if (n.StartsWith(q, StringComparison.Ordinal))
            {
                return 4;
            }
            if (n.Contains(q, StringComparison.Ordinal))
            {
                return 5;
            }
            // Chosung matching applies only when chosungOnly is set, and only after every direct
            // name test has failed.
            if (chosungOnly && ScaleCatalog.Chosung(n).Contains(q, StringComparison.Ordinal))
            {
                return 6;
            }
            return -1;
        }

        internal (ScalePlu, int) WithRank(ScalePlu p)
        {
            return (p, MatchRank(p));
        }
    }

    private sealed class FailedPlanScope
    {
        public List<string> failed;

        internal bool IsNotFailed(TraceAppPlan p) => p.ExistingLot != null || !failed.Any(f => f.StartsWith($"{p.Line.No}. ", StringComparison.Ordinal));
    }

    private sealed class TracePlanScope
    {
        public TraceAppPlan p;

        internal bool IsLotOfPlan(MeatLot l) => l.PurchaseItemId == p.Row.ItemId && l.TraceNo == p.Line.Trace;
    }

    private sealed class VersionCheckScope
    {
        public long observedVersion;
        public long checkedVersion;

        internal bool ObserveVersion(long version)
        {
            // Stores the version and reports whether it differs from the last version that passed
            // the compatibility check.
            return (observedVersion = version) != checkedVersion;
        }

        internal int CheckCompatibility(string main, string protocol, string minimum)
        {
            // Null inputs are evaluated as empty strings. Only a Compatible result advances
            // checkedVersion, so later ObserveVersion calls with that version return false. Any
            // other result leaves the version to be checked again.
            var result = LanCompatibility.Evaluate(main ?? "", protocol ?? "", minimum ?? "");
            if (result == LanCompatibility.Result.Compatible)
            {
                checkedVersion = observedVersion;
            }
            return (int)result;
        }
    }

    private sealed class MigrationScope
    {
        public SqliteConnection db;

        internal void Exec(string sql, ref MigrationTxState state)
        {
            using SqliteCommand upd = db.CreateCommand();
            // The command runs inside the transaction held in state.
            upd.Transaction = state.tx;
            upd.CommandText = sql; upd.ExecuteNonQuery();
        }

        internal bool HasTable(string t) => AppDb.TableExists(db, t);

        internal bool HasTableForPass(string t) => AppDb.TableExists(db, t);
    }

    // -- Tax-invoice batch (bulk registration) -----------------------------

    private sealed class TaxBatchScope
    {
        public AppDb.TaxBatchSnapshot snapshot;
        public HashSet<long> txSet;
        public Func<long, bool> outsideTxFilter;

        internal bool IsOtherPartner(TaxInvoiceRecord r) => r.PartnerId != snapshot.PartnerId;

        internal bool TouchesOutsideTx((TaxInvoiceRecord, IReadOnlyCollection<long>) d)
        {
            // The delegate is created on the first call, stored in outsideTxFilter, and reused
            // afterwards. The result is true when any linked transaction id is outside txSet, and
            // false for an empty list.
            return d.Item2.Any(outsideTxFilter ??= IsOutsideTx);
        }

        internal bool IsOutsideTx(long id) => !txSet.Contains(id);
    }

    /// <summary>원장(어느 판매에 어느 계산서 칸이 묶였는지)을 품는다.</summary>
    private sealed class TaxLedgerScope
    {
        public HashSet<long> eligiblePaymentIds;
        public HashSet<long> linked;
        public Dictionary<long, AppDb.TaxLedgerSale> sales;
        public TaxBatchScope batchScope;
        public Func<long, bool> unlinkedFilter;
        public Func<long, AppDb.TaxLedgerSale> saleSelector;

        internal bool IsIneligiblePayment(long id)
        {
            return !eligiblePaymentIds.Contains(id);
        }

        internal bool IsUnlinked(long t) => !linked.Contains(t);

        /// <summary>
        /// The dictionary indexer throws KeyNotFoundException for an id missing from sales, so only
        /// ids present there can be passed.
        /// </summary>
        internal AppDb.TaxLedgerSale SaleOf(long t) => sales[t];
    }

    private sealed class TaxPaymentScope
    {
        public AppDb.TaxBatchLedger ledger;
        public HashSet<long> ledgerTxIds;
        public TaxLedgerScope ledgerScope;

        internal bool IsUnregisteredPayment(PaymentRecord p)
        {
            // A payment counts when it is positive, dated no later than the snapshot's AsOf, and
            // paid by a no-invoice method. If it is tied to a transaction (id > 0), that
            // transaction must be in the ledger. Otherwise its recorded period must lie wholly
            // inside the snapshot's From–To range, inclusive. A payment with no recorded period is
            // excluded.
            return p.Amount > 0 && p.Date <= ledgerScope.batchScope.snapshot.AsOf && TaxInvoiceBatch.IsNoInvoiceMethod(p.Memo) && (p.TransactionId > 0 ? ledgerTxIds.Contains(p.TransactionId) : ledger.PaymentPeriods.TryGetValue(p.Id, out var span) && span.From >= ledgerScope.batchScope.snapshot.From && span.To <= ledgerScope.batchScope.snapshot.To);
        }
    }

    private sealed class TradeDateScope
    {
        public SqliteConnection db;
        public List<DateTime> dates;
        public long invoiceId;
        public string name;
        public long partnerId;

        /// <summary>조회 결과 첫 칸의 날짜를 모은다 — 중복 날짜는 하루로 센다.</summary>
        internal void CollectDates(string sql, Action<SqliteCommand> bind)
        {
            using SqliteCommand q = db.CreateCommand();
            q.CommandText = sql;
            bind(q);
            using SqliteDataReader r = q.ExecuteReader();
            while (r.Read())
            {
                string s = r.GetString(0);
                // Only the first 10 characters are parsed, which drops any trailing part such as a
                // time. Unparseable values are skipped, and a day already collected is not added
                // again; the check is a linear search of the list.
                if (DateTime.TryParse(s.Length >= 10 ? s[..10] : s, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dt) && !dates.Contains(dt.Date))
                {
                    dates.Add(dt.Date);
                }
            }
        }

        internal void BindInvoice(SqliteCommand c)
        {
            AddParam(c, "@inv", invoiceId);
            // The name is trimmed before binding, so surrounding spaces are not sent as part of
            // @n.
            AddParam(c, "@n", name.Trim());
        }
    }

    private sealed class MonthDateScope
    {
        public DateTime from;
        public TradeDateScope dateScope;

        internal void BindMonth(SqliteCommand c)
        {
            AddParam(c, "@p", dateScope.partnerId);
            AddParam(c, "@f", from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            // When from is the first of a month, this gives that month's last day. The " 99"
            // suffix makes text such as that date followed by a space and a time sort at or below
            // @t.
            AddParam(c, "@t", from.AddMonths(1).AddDays(-1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + " 99");
            AddParam(c, "@n", dateScope.name.Trim());
        }
    }

    /// <summary>
    /// Plain value bundles of connections, transactions and lookup fields. As structs, they are
    /// copied on assignment unless passed by ref.
    /// </summary>
    private struct DbTxState
    {
        public SqliteConnection db;
        public SqliteTransaction tx;
    }

    private struct DbState
    {
        public SqliteConnection db;
    }

    private struct TxState
    {
        public SqliteTransaction tx;
    }

    private struct DbNowState
    {
        public SqliteConnection db;
        public string now;
    }

    private struct ProductLookupState
    {
        public SqliteConnection db;
        public long productId;
        public string productName;
        public string spec;
        public string grade;
        public string unit;
        public string origin;
    }

    private struct PartnerDayState
    {
        public SqliteConnection db;
        public string partnerFilter;
        public long partnerId;
        public long excludeTxId;
        public DateTime date;
        public long productId;
        public string productName;
    }

    private struct MergeState
    {
        public SqliteConnection db;
        public SqliteTransaction tx;
        public long fromId;
        public long toId;
    }

    private struct HistoryState
    {
        public SqliteConnection db;
        public string commissionColumns;
        public string from;
        public string partnerFilter;
        public TransactionKind kind;
        public long partnerId;
        public long productId;
        public string productName;
        public bool withCommission;
    }

    private struct HistoryFilterState
    {
        public SqliteConnection db;
        public string partnerFilter;
        public TransactionKind kind;
        public long partnerId;
        public long productId;
        public string productName;
    }

    private struct DailySalesState
    {
        public SortedDictionary<DateTime, AppDb.DailySalesRow> days;
    }

    private struct PalletGroupState
    {
        public IGrouping<(long, string), PalletMove> g;
    }

    private struct PaymentWriteState
    {
        public SqliteConnection db;
        public SqliteTransaction tx;
        public DateTime from;
        public DateTime to;
        public List<(long, PaymentRecord)> written;
    }

    /// <summary>
    /// Exec takes this by ref, so it uses the transaction the caller holds at the moment of the
    /// call.
    /// </summary>
    private struct MigrationTxState
    {
        public SqliteTransaction tx;
    }
}
