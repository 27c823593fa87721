/*
 * Stores and reads delivery orders, payments, trashed scan items and recent unit prices in the
 * SQLite database behind AppDb. Most methods open a fresh connection through Open(), and only the
 * multi-row delivery-order writes run inside a transaction. Payment writes follow a fixed order: a
 * closed-period check, a data-version bump, the write itself, the source-marking and logging
 * helpers, and a second bump. Trashing turns auto-scan and inbox rows into one JSON payload in
 * trash_transactions and then deletes the originals. Restoring reads that payload back, re-inserts
 * the rows under new ids and repairs links to them. Price lookups merge transaction history and
 * price_history rows by date.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace JalvaTec
{
    internal sealed partial class AppDb
    {
        /// <summary>
        /// Replaces the delivery orders tied to one source transaction. When sourceTxId &gt; 0, the
        /// old rows with that id are deleted first, so re-saving the same transaction does not
        /// create duplicates. When sourceTxId is 0 or less, nothing is deleted and every call
        /// appends rows. Everything runs in one transaction, so a failure part way through leaves
        /// the table unchanged.
        /// </summary>
        public void SaveDeliveryOrders(IEnumerable<DeliveryOrderRow> rows, long sourceTxId, bool replaceLegacySameStoreDate = false)
        {
            // rows is materialized because it may be read twice: once for grouping the legacy
            // deletes and once for the inserts.
            var list = rows.ToList();
            using var db = Open();
            using var tx = db.BeginTransaction();
            if (sourceTxId > 0)
            {
                using (var del = db.CreateCommand())
                {
                    del.Transaction = tx;
                    del.CommandText = "delete from delivery_orders where source_tx_id = @tx";
                    AddParam(del, "@tx", sourceTxId);
                    del.ExecuteNonQuery();
                }
                if (replaceLegacySameStoreDate)
                {
                    // One delete runs for each distinct (store, calendar day, source page) among
                    // the new rows. For example, five rows covering two stores on the same day and
                    // page produce two deletes. Only rows with source_tx_id 0 are removed, so
                    // other transactions' rows stay.
                    foreach (var group in list.GroupBy(r => (r.StoreName, r.DeliveryDate.Date, r.SourcePage)))
                    {
                        using var legacy = db.CreateCommand();
                        legacy.Transaction = tx;
                        legacy.CommandText = "delete from delivery_orders\r\n where source_tx_id = 0 and store_name = @store and delivery_date = @date and source_page = @source";
                        AddParam(legacy, "@store", group.Key.StoreName);
                        // The day must use the same yyyy-MM-dd text as the insert below, or stored
                        // legacy rows would not compare equal.
                        AddParam(legacy, "@date", group.Key.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                        AddParam(legacy, "@source", group.Key.SourcePage);
                        legacy.ExecuteNonQuery();
                    }
                }
            }
            foreach (var row in list)
            {
                using var cmd = db.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = "insert into delivery_orders(store_name, delivery_date, product_name, spec, origin, quantity, unit, source_page, memo, source_tx_id)\r\nvalues(@store, @date, @name, @spec, @origin, @qty, @unit, @source, @memo, @txid)";
                AddParam(cmd, "@store", row.StoreName);
                AddParam(cmd, "@date", row.DeliveryDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
                AddParam(cmd, "@name", row.ProductName);
                AddParam(cmd, "@spec", row.Spec);
                AddParam(cmd, "@origin", row.Origin);
                AddParam(cmd, "@qty", row.Quantity);
                AddParam(cmd, "@unit", row.Unit);
                AddParam(cmd, "@source", row.SourcePage);
                AddParam(cmd, "@memo", row.Memo);
                AddParam(cmd, "@txid", sourceTxId);
                cmd.ExecuteNonQuery();
            }
            // If Commit is not reached, disposing the transaction rolls back both the deletes and
            // the inserts.
            tx.Commit();
        }

        /// <summary>
        /// Dates are stored as yyyy-MM-dd text, so the text 'between' compares in calendar order
        /// and includes both end days. A blank or whitespace search turns the filter off. Any other
        /// search does a substring LIKE on store or product name, and % or _ typed by the user act
        /// as wildcards.
        /// </summary>
        public List<DeliveryOrderRow> GetDeliveryOrders(DateTime from, DateTime to, string search = "")
        {
            using var db = Open();
            using var cmd = db.CreateCommand();
            cmd.CommandText = "select id, store_name, delivery_date, product_name, spec, origin, quantity, unit, source_page, sent_at, is_printed, memo\r\nfrom delivery_orders\r\nwhere delivery_date between @from and @to\r\n  and (@search = '' or store_name like @like or product_name like @like)\r\norder by delivery_date desc, store_name, id";
            AddParam(cmd, "@from", from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            AddParam(cmd, "@to", to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            AddParam(cmd, "@search", search.Trim());
            AddParam(cmd, "@like", "%" + search.Trim() + "%");
            using var reader = cmd.ExecuteReader();
            var result = new List<DeliveryOrderRow>();
            while (reader.Read())
            {
                // Columns are read by position, so this list must follow the select's column
                // order. is_printed counts as printed only when it is exactly 1.
                result.Add(new DeliveryOrderRow(
                    reader.GetInt64(0),
                    reader.GetString(1),
                    DateTime.Parse(reader.GetString(2), CultureInfo.InvariantCulture),
                    reader.GetString(3),
                    reader.GetString(4),
                    reader.GetString(5),
                    reader.GetDecimal(6),
                    reader.GetString(7),
                    reader.GetString(8),
                    reader.GetString(9),
                    reader.GetInt32(10) == 1,
                    reader.GetString(11)));
            }
            return result;
        }

        public void DeleteDeliveryOrders(IEnumerable<long> ids)
        {
            // Duplicate ids are removed, and an empty list returns before any connection is
            // opened.
            var list = ids.Distinct().ToList();
            if (list.Count == 0)
            {
                return;
            }
            using var db = Open();
            using var tx = db.BeginTransaction();
            // Ids are deleted in groups of at most 500 to keep each IN list bounded. For example,
            // 1,200 ids give three statements (500, 500, 200), all in one transaction.
            foreach (var chunk in list.Chunk(500))
            {
                using var cmd = db.CreateCommand();
                cmd.Transaction = tx;
                // The list is built by concatenation, but every element is a long formatted with
                // the invariant culture, so the SQL text holds only digits, minus signs and
                // commas.
                cmd.CommandText = "delete from delivery_orders where id in (" + string.Join(",", chunk.Select(x => x.ToString(CultureInfo.InvariantCulture))) + ")";
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }

        /// <summary>
        /// Runs one update per id inside a single transaction. Ids that match no row change
        /// nothing, and repeated ids are harmless.
        /// </summary>
        public void MarkDeliveryOrdersPrinted(IEnumerable<long> ids)
        {
            using var db = Open();
            using var tx = db.BeginTransaction();
            foreach (var id in ids)
            {
                using var cmd = db.CreateCommand();
                cmd.Transaction = tx;
                cmd.CommandText = "update delivery_orders set is_printed=1 where id=@id";
                AddParam(cmd, "@id", id);
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }

        /// <summary>
        /// Returns the new payment id. The writable-mode check and the closed-period check both run
        /// before anything is written, so a payment dated in a closed period is rejected with no
        /// side effects. The insert, the recorded-marking and the log entry are separate statements
        /// on one connection, not one transaction.
        /// </summary>
        public long SavePayment(PaymentRecord payment)
        {
            AppMode.EnsureWritable();
            EnsureNotClosed(payment.Date, "수정");
            BumpDataVersion();
            using var db = Open();
            using var cmd = db.CreateCommand();
            SetPaymentInsert(cmd, payment);
            // The command is a batch, and ExecuteScalar returns the value from its trailing
            // last_insert_rowid select.
            long id = Convert.ToInt64(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
            MarkPaymentRecorded(db, id, payment);
            LogPaymentSaved(db, id, payment, null);
            BumpDataVersion();
            return id;
        }

        // 입출금 한 줄을 넣고 새 id를 돌려받는 명령(연결·트랜잭션은 부르는 쪽 것).
        private static void SetPaymentInsert(SqliteCommand cmd, PaymentRecord payment)
        {
            cmd.CommandText = "insert into payments(partner_id, kind, pay_date, amount, memo, transaction_id, group_id)\r\nvalues(@partner_id, @kind, @pay_date, @amount, @memo, @tx, @group);\r\nselect last_insert_rowid();";
            AddParam(cmd, "@partner_id", payment.PartnerId);
            AddParam(cmd, "@kind", payment.Kind);
            AddParam(cmd, "@pay_date", payment.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            AddParam(cmd, "@amount", payment.Amount);
            AddParam(cmd, "@memo", payment.Memo);
            AddParam(cmd, "@tx", payment.TransactionId);
            // A GroupId of zero or less is stored as NULL. The readers coalesce NULL back to 0, so
            // a 0 survives a save and reload.
            AddParam(cmd, "@group", payment.GroupId > 0 ? payment.GroupId : DBNull.Value);
        }

        public List<PaymentRecord> GetPaymentsByTransaction(long transactionId)
        {
            using var db = Open();
            using var cmd = db.CreateCommand();
            // Rows are ordered by id, which returns payments in insertion order.
            cmd.CommandText = "select id, partner_id, kind, pay_date, amount, memo, transaction_id, coalesce(group_id, 0)\r\nfrom payments where transaction_id = @tx order by id";
            AddParam(cmd, "@tx", transactionId);
            using var reader = cmd.ExecuteReader();
            var result = new List<PaymentRecord>();
            while (reader.Read())
            {
                result.Add(ReadPaymentRecord(reader));
            }
            return result;
        }

        /// <summary>
        /// Checks the closed period against both the new date and the stored date, so a payment can
        /// be neither moved into a closed period nor moved out of one. Without includeParty, only
        /// date, amount and memo change, and partner and kind keep their stored values.
        /// </summary>
        public void UpdatePayment(PaymentRecord payment, bool includeParty = false)
        {
            EnsureNotClosed(payment.Date, "수정");
            BumpDataVersion();
            using var db = Open();
            using (var check = db.CreateCommand())
            {
                check.CommandText = "select pay_date from payments where id=@id";
                AddParam(check, "@id", payment.Id);
                // If the id does not exist or the stored date cannot be parsed, the old-date check
                // is skipped and only the new-date check applies.
                if (check.ExecuteScalar() is string oldDate
                    && DateTime.TryParse(oldDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
                {
                    EnsureNotClosed(parsed, "수정");
                }
            }
            // The state before the update is read first so the log can record both old and new
            // values.
            var before = ReadPaymentLogState(db, payment.Id);
            using var cmd = db.CreateCommand();
            cmd.CommandText = includeParty
                ? "update payments set pay_date=@pay_date, amount=@amount, memo=@memo, partner_id=@partner_id, kind=@kind where id=@id"
                : "update payments set pay_date=@pay_date, amount=@amount, memo=@memo where id=@id";
            AddParam(cmd, "@pay_date", payment.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            AddParam(cmd, "@amount", payment.Amount);
            AddParam(cmd, "@memo", payment.Memo);
            AddParam(cmd, "@id", payment.Id);
            // The party parameters are added only when the longer update text that uses them was
            // chosen.
            if (includeParty)
            {
                AddParam(cmd, "@partner_id", payment.PartnerId);
                AddParam(cmd, "@kind", payment.Kind);
            }
            cmd.ExecuteNonQuery();
            // Runs after the update and before the log, on the same connection.
            MarkPaymentSourceEdited(db, payment.Id);
            LogPaymentUpdated(db, payment, before);
            BumpDataVersion();
        }

        /// <summary>
        /// Only the stored date can be checked because there is no new date. If the id is missing,
        /// the delete affects no row, but the source cleanup and the log still run.
        /// </summary>
        public void DeletePayment(long paymentId)
        {
            AppMode.EnsureWritable();
            BumpDataVersion();
            using var db = Open();
            using (var check = db.CreateCommand())
            {
                check.CommandText = "select pay_date from payments where id=@id";
                AddParam(check, "@id", paymentId);
                if (check.ExecuteScalar() is string oldDate
                    && DateTime.TryParse(oldDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
                {
                    EnsureNotClosed(parsed, "수정");
                }
            }
            var before = ReadPaymentLogState(db, paymentId);
            using var cmd = db.CreateCommand();
            cmd.CommandText = "delete from payments where id=@id";
            AddParam(cmd, "@id", paymentId);
            cmd.ExecuteNonQuery();
            DeletePaymentSource(db, paymentId);
            LogPaymentDeleted(db, paymentId, before);
            BumpDataVersion();
        }

        /// <summary>
        /// Positions must match the select lists in GetPaymentsByTransaction and GetPayments.
        /// Column 7 is coalesced there, so it is never NULL here.
        /// </summary>
        private static PaymentRecord ReadPaymentRecord(SqliteDataReader reader)
        {
            return new PaymentRecord(
                reader.GetInt64(0),
                reader.GetInt64(1),
                reader.GetString(2),
                DateTime.Parse(reader.GetString(3), CultureInfo.InvariantCulture),
                reader.GetDecimal(4),
                reader.GetString(5),
                reader.GetInt64(6),
                reader.GetInt64(7));
        }

        /// <summary>
        /// A null or 0 partnerId matches every partner. kind must match exactly. Results are sorted
        /// by date, then id.
        /// </summary>
        public List<PaymentRecord> GetPayments(long? partnerId, string kind, DateTime from, DateTime to)
        {
            using var db = Open();
            using var cmd = db.CreateCommand();
            cmd.CommandText = "select id, partner_id, kind, pay_date, amount, memo, transaction_id, coalesce(group_id, 0)\r\nfrom payments\r\nwhere kind = @kind and pay_date between @from and @to\r\n  and (@partner_id = 0 or partner_id = @partner_id)\r\norder by pay_date, id";
            AddParam(cmd, "@kind", kind);
            AddParam(cmd, "@from", from.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            AddParam(cmd, "@to", to.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            AddParam(cmd, "@partner_id", partnerId.GetValueOrDefault());
            using var reader = cmd.ExecuteReader();
            var result = new List<PaymentRecord>();
            while (reader.Read())
            {
                result.Add(ReadPaymentRecord(reader));
            }
            return result;
        }

        internal const string ScanTrashPrefix = "Scan";   // 휴지통 종류: ScanPurchase·ScanSale = 스캔 건

        /// <summary>
        /// Ordinal prefix match against the kinds built in AddScanTrash, such as ScanPurchase and
        /// ScanSale.
        /// </summary>
        internal static bool IsScanTrash(TrashTransaction trash)
        {
            return trash.Kind.StartsWith(ScanTrashPrefix, StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns how many scans were trashed. Scans whose Status equals the saved-complete marker
        /// are skipped. Each remaining scan gets its own trash entry, then the scan row is deleted
        /// and the inbox entry with the same file name is marked processed with the trash summary.
        /// RestoreScanTrash later uses that summary to find and reset the entry. Each step uses its
        /// own connection, with no shared transaction.
        /// </summary>
        public int TrashAutoScanItems(IEnumerable<AutoScanItem> scans)
        {
            int count = 0;
            foreach (var scan in scans.Where(x => x.Status != "저장완료"))
            {
                AddScanTrash(scan.Mode, scan.ScanDate, scan.PartnerName, scan.TotalAmount,
                    new ScanTrashPayload(new List<AutoScanItem> { scan }, null));
                DeleteAutoScanItem(scan.Id);
                MarkTelegramInboxProcessed(Path.GetFileName(scan.ImagePath), "휴지통으로 보냄");
                count++;
            }
            return count;
        }

        /// <summary>
        /// Trashes each inbox item together with its still-pending scans as one entry. The partner
        /// shown is the first scan's non-empty partner name, otherwise the sender. The total is the
        /// sum of the scan totals, so it is 0 when no scans are pending. Every item is counted,
        /// even one with no scans.
        /// </summary>
        public int TrashTelegramInboxItems(IEnumerable<TelegramInboxItem> items)
        {
            int count = 0;
            foreach (var item in items)
            {
                var scans = GetPendingAutoScanItemsByFile(item.FileName);
                string who = scans.FirstOrDefault(x => x.PartnerName.Length > 0)?.PartnerName ?? item.Sender;
                AddScanTrash(item.Mode, item.ReceivedAt, who, scans.Sum(x => x.TotalAmount), new ScanTrashPayload(scans, item));
                DeletePendingAutoScanItemsByFile(item.FileName);
                DeleteTelegramInboxItem(item.Id);
                count++;
            }
            return count;
        }

        /// <summary>
        /// Deserializing JSON "null" gives null, which is turned into an exception here. Malformed
        /// JSON throws from the serializer itself. The trash entry is deleted only after all
        /// restore steps have run.
        /// </summary>
        public void RestoreScanTrash(TrashTransaction trash)
        {
            var payload = JsonSerializer.Deserialize<ScanTrashPayload>(trash.Payload)
                ?? throw new InvalidOperationException("복구 데이터를 읽을 수 없습니다.");
            var remap = new List<(long, long)>();
            foreach (var scan in payload.Scans)
            {
                // Each scan is re-saved with Id cleared, and the (old id, new id) pairs are
                // collected so PhoneLink can point its jobs at the new rows.
                remap.Add((scan.Id, SaveAutoScanItem(scan with { Id = 0 })));
            }
            PhoneLink.RemapJobScans(this, remap);
            var inbox = payload.Inbox;
            // An inbox item in the payload means the entry came from TrashTelegramInboxItems, so
            // the item is re-inserted. With no inbox item, the entry came from TrashAutoScanItems,
            // and the else branch undoes that path's "processed, sent to trash" marking by file
            // name.
            if (inbox != null)
            {
                SaveTelegramInboxItem(inbox with { Id = 0 });
            }
            else
            {
                foreach (var scan in payload.Scans)
                {
                    // A separate connection is opened for each scan. Only rows still carrying the
                    // exact trash summary are reset to waiting, so inbox rows processed in other
                    // ways are left as they are.
                    using var db = Open();
                    using var cmd = db.CreateCommand();
                    cmd.CommandText = "update telegram_inbox set status='대기' where file_name=@file_name and status='처리완료' and result_summary='휴지통으로 보냄'";
                    AddParam(cmd, "@file_name", Path.GetFileName(scan.ImagePath));
                    cmd.ExecuteNonQuery();
                }
            }
            DeleteTrashTransaction(trash.Id);
        }

        private void AddScanTrash(string mode, DateTime date, string who, decimal total, ScanTrashPayload payload)
        {
            using var db = Open();
            using var cmd = db.CreateCommand();
            cmd.CommandText = "insert into trash_transactions(deleted_at, tx_date, kind, partner_name, total, payload)\r\nvalues(@deleted_at, @tx_date, @kind, @partner_name, @total, @payload)";
            // deleted_at records local time to the second, while tx_date keeps only the day.
            AddParam(cmd, "@deleted_at", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            AddParam(cmd, "@tx_date", date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            // Only mode "sale" gives ScanSale. Any other mode, including unknown ones, gives
            // ScanPurchase.
            AddParam(cmd, "@kind", ScanTrashPrefix + (mode == "sale" ? "Sale" : "Purchase"));
            AddParam(cmd, "@partner_name", who);
            AddParam(cmd, "@total", total);
            AddParam(cmd, "@payload", JsonSerializer.Serialize(payload));
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// A blank file name returns an empty list without querying. Otherwise it matches scans in
        /// the three listed pending statuses whose image_path is the bare file name or ends with
        /// this platform's directory separator followed by the name. Paths stored with the other
        /// separator match only the bare form.
        /// </summary>
        private List<AutoScanItem> GetPendingAutoScanItemsByFile(string fileName)
        {
            var result = new List<AutoScanItem>();
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return result;
            }
            using var db = Open();
            using var cmd = db.CreateCommand();
            cmd.CommandText = "select id, mode, scan_date, partner_name, image_path, status, total_amount, result_json, memo, purpose\r\nfrom auto_scan_items\r\nwhere status in ('대기', '스캔완료', '실패')\r\n  and (image_path = @name or image_path like @suffix)\r\norder by id";
            AddParam(cmd, "@name", fileName);
            AddParam(cmd, "@suffix", "%" + Path.DirectorySeparatorChar + fileName);
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
            {
                result.Add(new AutoScanItem(
                    reader.GetInt64(0),
                    reader.GetString(1),
                    DateTime.Parse(reader.GetString(2), CultureInfo.InvariantCulture),
                    reader.GetString(3),
                    reader.GetString(4),
                    reader.GetString(5),
                    reader.GetDecimal(6),
                    reader.GetString(7),
                    reader.GetString(8),
                    reader.GetString(9),
                    "",
                    null));
            }
            return result;
        }

        public void DeleteAutoScanItem(long id)
        {
            using var db = Open();
            using var cmd = db.CreateCommand();
            cmd.CommandText = "delete from auto_scan_items where id=@id";
            AddParam(cmd, "@id", id);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Same merge as GetRecentItemPriceEntries, with the history flag dropped.
        /// </summary>
        public List<RecentPriceRow> GetRecentItemPrices(TransactionKind kind, int limit, string productName = null)
        {
            return GetRecentItemPriceEntries(kind, limit, productName).Select(x => x.Row).ToList();
        }

        /// <summary>
        /// Each source is fetched already sorted by date descending and capped at limit, which is
        /// enough to fill the merged top limit. The two lists are then merged by date. On equal
        /// dates the transaction row comes first. Example with limit 3, transaction days [10, 8]
        /// and history days [9, 8, 5]: T10, then H9, then T8 (which wins the tie with H8), and the
        /// merge stops at three entries.
        /// </summary>
        public List<RecentPriceEntry> GetRecentItemPriceEntries(TransactionKind kind, int limit, string productName = null)
        {
            string name = (productName ?? "").Trim();
            using var db = Open();
            var fromTransactions = RecentTransactionPrices(db, kind, limit, name);
            var fromHistory = RecentHistoryPrices(db, kind, limit, name);
            // A negative limit means no cap here, and SQLite treats a negative LIMIT as unlimited
            // too. A limit of 0 returns an empty list.
            int max = limit < 0 ? int.MaxValue : limit;
            // The capacity is bounded by the rows actually fetched, so a negative limit does not
            // preallocate int.MaxValue slots.
            var result = new List<RecentPriceEntry>(Math.Min(max, fromTransactions.Count + fromHistory.Count));
            int t = 0;
            int h = 0;
            while (result.Count < max && (t < fromTransactions.Count || h < fromHistory.Count))
            {
                if (h >= fromHistory.Count || (t < fromTransactions.Count && fromTransactions[t].Date >= fromHistory[h].Date))
                {
                    result.Add(new RecentPriceEntry(fromTransactions[t++], false));
                }
                else
                {
                    result.Add(new RecentPriceEntry(fromHistory[h++], true));
                }
            }
            return result;
        }

        private static List<RecentPriceRow> RecentTransactionPrices(SqliteConnection db, TransactionKind kind, int limit, string name)
        {
            using var cmd = db.CreateCommand();
            cmd.CommandText = "select p.name, ti.product_name, ti.origin, ti.grade, ti.spec, ti.unit, ti.quantity, ti.unit_price, t.tx_date,\r\n       coalesce(ti.product_id, 0), coalesce(ti.commission_amount, 0), coalesce(ti.commission_rate, 0)\r\nfrom transaction_items ti\r\njoin transactions t on t.id = ti.transaction_id\r\njoin partners p on p.id = t.partner_id\r\nwhere t.kind = @kind"
                + (name.Length > 0 ? " and ti.product_name = @name" : "")
                + "\r\norder by t.tx_date desc, ti.id desc\r\nlimit @limit";
            AddParam(cmd, "@kind", kind.ToString());
            AddParam(cmd, "@name", name);
            AddParam(cmd, "@limit", limit);
            using var reader = cmd.ExecuteReader();
            var result = new List<RecentPriceRow>();
            while (reader.Read())
            {
                result.Add(new RecentPriceRow(
                    reader.GetString(0),
                    reader.GetString(1),
                    reader.GetString(2),
                    reader.GetString(3),
                    reader.GetString(4),
                    reader.GetString(5),
                    reader.GetDecimal(6),
                    reader.GetDecimal(7),
                    DateTime.Parse(reader.GetString(8), CultureInfo.InvariantCulture),
                    reader.GetInt64(9),
                    reader.GetDecimal(10),
                    reader.GetDecimal(11)));
            }
            return result;
        }

        /// <summary>
        /// The left join keeps history rows whose partner no longer exists, falling back to the
        /// stored partner_name. Rows with a unit price of zero or less are excluded. price_history
        /// has no grade, spec or commission, so these are filled with empty strings and zeros.
        /// </summary>
        private static List<RecentPriceRow> RecentHistoryPrices(SqliteConnection db, TransactionKind kind, int limit, string name)
        {
            using var cmd = db.CreateCommand();
            cmd.CommandText = "select coalesce(p.name, ph.partner_name), ph.product_name, ph.origin, ph.unit, ph.quantity, ph.unit_price, ph.tx_date,\r\n       ph.product_id\r\nfrom price_history ph\r\nleft join partners p on p.id = ph.partner_id\r\nwhere ph.kind = @kind and ph.unit_price > 0"
                + (name.Length > 0 ? " and ph.product_name = @name" : "")
                + "\r\norder by ph.tx_date desc, ph.id desc\r\nlimit @limit";
            AddParam(cmd, "@kind", kind.ToString());
            AddParam(cmd, "@name", name);
            AddParam(cmd, "@limit", limit);
            using var reader = cmd.ExecuteReader();
            var result = new List<RecentPriceRow>();
            while (reader.Read())
            {
                result.Add(new RecentPriceRow(
                    reader.GetString(0),
                    reader.GetString(1),
                    reader.GetString(2),
                    "",
                    "",
                    reader.GetString(3),
                    reader.GetDecimal(4),
                    reader.GetDecimal(5),
                    DateTime.Parse(reader.GetString(6), CultureInfo.InvariantCulture),
                    reader.GetInt64(7),
                    0m,
                    0m));
            }
            return result;
        }

        /// <summary>
        /// Looks up by name alone by passing 0 as the product id.
        /// </summary>
        public decimal? GetItemLastPrice(string productName, TransactionKind kind)
        {
            return GetItemLastPrice(0, productName, kind);
        }

        /// <summary>
        /// A name that is empty after trimming returns null without opening a connection.
        /// </summary>
        public decimal? GetItemLastPrice(long productId, string productName, TransactionKind kind)
        {
            productName = productName.Trim();
            if (productName.Length == 0)
            {
                return null;
            }
            using var db = Open();
            return LastUnitPrice(db, 0, productId, productName, kind, false);
        }
    }
}
