/*
 * Writes one human-readable line to the activity log for each saved or deleted voucher, draft,
 * payment, stock adjustment, product, partner and tax invoice, and builds the Korean sentence and
 * optional detail text for it. The Read…State and Read…ForLog helpers take a snapshot of a row
 * before it changes. That snapshot is then handed to the matching Log… method, which compares it
 * with the new values to describe only what changed. Most writers return early when ActivityQuiet
 * is set and swallow their own exceptions, so a logging failure never undoes the save it
 * describes. Most calls pass a null transaction, and only voucher saves, plus payment saves when
 * given one, write inside the caller's transaction.
 */
using System.Data;
using System.Globalization;
using System.Text;
using Microsoft.Data.Sqlite;

namespace JalvaTec;

internal sealed partial class AppDb
{
    // ---------- 전표·수금·지급 활동 기록 ----------
    private static TxLogState? ReadTxLogState(SqliteConnection db, SqliteTransaction? tx, long transactionId)
    {
        // Null stands for "nothing to compare". It is returned for an unsaved id (zero or
        // negative), while logging is quiet, when the row is missing, or on any read failure.
        if (transactionId <= 0 || ActivityQuiet) return null;
        try
        {
            using var cmd = db.CreateCommand();
            cmd.Transaction = tx;
            // One row gives the header plus the voucher's line count, amount sum and first product
            // name, where first means the lowest item id. The left join with coalesce turns a
            // missing partner into an empty name instead of dropping the row.
            cmd.CommandText = "select t.tx_date, t.kind, t.partner_id, coalesce(p.name, ''),\r\n       (select count(*) from transaction_items i where i.transaction_id = t.id),\r\n       (select coalesce(sum(i.amount), 0) from transaction_items i where i.transaction_id = t.id),\r\n       coalesce((select i.product_name from transaction_items i where i.transaction_id = t.id order by i.id limit 1), '')\r\nfrom transactions t left join partners p on p.id = t.partner_id\r\nwhere t.id = @id";
            cmd.Parameters.AddWithValue("@id", transactionId);
            using var r = cmd.ExecuteReader();
            if (!r.Read()) return null;
            // A stored kind that does not parse as TransactionKind is read as Sale rather than
            // failing the snapshot.
            var kind = Enum.TryParse(r.GetString(1), out TransactionKind k) ? k : TransactionKind.Sale;
            return new TxLogState(DateTime.Parse(r.GetString(0), CultureInfo.InvariantCulture), kind,
                r.GetInt64(2), r.GetString(3), r.GetInt32(4), r.GetDecimal(5), r.GetString(6));
        }
        catch (Exception)
        {
            // A failed snapshot simply makes the later log treat the save as new.
            return null;
        }
    }

    private static string PartnerNameIn(SqliteConnection db, SqliteTransaction? tx, long partnerId)
    {
        // Ids of zero or less mean no partner was chosen, so no query is run. Exceptions from the
        // query are not caught here and reach the caller's own try block.
        if (partnerId <= 0) return "";
        using var cmd = db.CreateCommand();
        cmd.Transaction = tx;
        cmd.CommandText = "select name from partners where id = @id";
        cmd.Parameters.AddWithValue("@id", partnerId);
        return Convert.ToString(cmd.ExecuteScalar(), CultureInfo.InvariantCulture) ?? "";
    }

    /// <summary>
    /// Only Sale reads as 매출, and every other kind is labelled 매입.
    /// </summary>
    private static string KindLabel(TransactionKind kind) => kind != TransactionKind.Sale ? "매입" : "매출";

    private static string ItemsLabel(string firstItem, int count)
    {
        // Example: first item "사과" with count 3 gives "사과 외 2건", and count 1 gives just "사과".
        if (count <= 0) return "품목 없음";
        return count == 1 ? firstItem : $"{firstItem} 외 {count - 1}건";
    }

    private static string DateText(DateTime d) => d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>전표의 품목 줄을 상세 칸에 펼칩니다.
    /// 줄 모양은 품명 규격 수량단위 × 단가 = 금액입니다.</summary>
    private static string LinesDetail(IReadOnlyList<TransactionLine> lines, string memo)
    {
        var sb = new StringBuilder();
        // At most 20 lines are written out. With 25 lines, the 21st to 25th are summarised below
        // as "… 외 5줄".
        foreach (var l in lines.Take(20))
        {
            sb.Append(l.ProductName.Trim());
            if (l.Spec.Trim().Length > 0) sb.Append(' ').Append(l.Spec.Trim());
            // The "#,0.##" format keeps up to two decimals and drops trailing zeros, so 1234.50
            // becomes "1,234.5" and 3 becomes "3". The unit follows the number with no space.
            sb.Append(' ').Append(l.Quantity.ToString("#,0.##", CultureInfo.InvariantCulture)).Append(l.Unit.Trim())
              .Append(" × ").Append(UiHelpers.Money(l.UnitPrice)).Append(" = ").Append(UiHelpers.Money(l.Amount)).Append("원\n");
        }
        if (lines.Count > 20) sb.Append($"… 외 {lines.Count - 20}줄\n");
        if (memo.Trim().Length > 0) sb.Append("비고: ").Append(memo.Trim());
        // TrimEnd removes the newline after the last line when there is no memo. With no lines and
        // no memo the result is an empty string.
        return sb.ToString().TrimEnd();
    }

    /// <summary>전표 저장 한 줄의 문장 — '전표 저장'을 누른 '그 전표'에 관한 기록.</summary>
    private static void LogTransactionSaved(SqliteConnection db, SqliteTransaction tx, long id, TransactionDraft draft, TxLogState? before)
    {
        // The one-shot action override is read and cleared before the quiet check. This way it
        // affects only this save and never carries over to a later one, even when nothing is
        // logged.
        var action = _activityActionOverride;
        _activityActionOverride = null;
        if (ActivityQuiet) return;
        try
        {
            // Rows with a blank product name are left out of the total, the item label, the line
            // count and the detail.
            var lines = draft.Lines.Where(x => !string.IsNullOrWhiteSpace(x.ProductName)).ToList();
            decimal total = lines.Sum(x => x.Amount);
            string kind = KindLabel(draft.Kind);
            // When the partner is unchanged, the name already read into the snapshot is reused,
            // which saves a query inside the open transaction.
            string partner = before != null && before.PartnerId == draft.PartnerId
                ? before.PartnerName
                : PartnerNameIn(db, tx, draft.PartnerId);
            string items = ItemsLabel(lines.FirstOrDefault()?.ProductName.Trim() ?? "", lines.Count);
            string cat = ActivityCategory.ForKind(draft.Kind);
            string what, text;
            // A draft id of 0, or a missing snapshot, is logged as a new voucher. With an override
            // action, the override word replaces "새 전표" and goes into the sentence after the kind
            // label.
            if (draft.Id == 0 || before == null)
            {
                what = action ?? "새 전표";
                text = action == null ? $"새 {kind} 전표: {partner} · {items} · {UiHelpers.Money(total)}원"
                                      : $"{kind} 전표 {action}: {partner} · {items} · {UiHelpers.Money(total)}원";
            }
            else
            {
                // 고치기 — 바뀐 쪽을 장부에서 읽어 문장에 펼칩니다
                what = action ?? "전표 고침";
                // Each differing field adds one "old → new" fragment. Dates are compared by day
                // only, so a time-of-day change alone adds nothing.
                var parts = new List<string>();
                if (before.Kind != draft.Kind) parts.Add($"구분 {KindLabel(before.Kind)} → {kind}");
                if (before.Date.Date != draft.Date.Date) parts.Add($"날짜 {DateText(before.Date)} → {DateText(draft.Date)}");
                if (before.PartnerId != draft.PartnerId) parts.Add($"거래처 {before.PartnerName} → {partner}");
                if (before.Total != total) parts.Add($"합계 {UiHelpers.Money(before.Total)} → {UiHelpers.Money(total)}원");
                if (before.LineCount != lines.Count) parts.Add($"품목 {before.LineCount} → {lines.Count}줄");
                // When none of the compared fields differ, an edit line is still written, with the
                // current summary and a note that date, partner, total and line count are
                // unchanged.
                text = parts.Count > 0
                    ? $"{kind} 전표 고침: {partner} · {string.Join(" · ", parts)}"
                    : $"{kind} 전표 고침: {partner} · {items} · {UiHelpers.Money(total)}원 (날짜·거래처·합계·줄 수는 그대로)";
            }
            // This insert uses the caller's transaction, so the log line is committed or rolled
            // back together with the voucher.
            InsertActivity(db, tx, cat, what, text, "transaction", id, draft.Date, LinesDetail(lines, draft.Memo), 0);
        }
        catch (Exception) { /* 활동 기록 실패는 전표 저장을 막지 않습니다 */ }
    }

    /// <summary>전표를 휴지통으로 보내는 한 줄 — 지우기 전에 읽어 둔 내용으로 남깁니다.</summary>
    private static void LogTransactionDeleted(SqliteConnection db, long id, TxLogState? before)
    {
        // The snapshot must be read before the row is deleted. Without one, no line is written.
        if (before == null) return;
        LogActivityIn(db, null, ActivityCategory.ForKind(before.Kind), "전표 삭제",
            $"{KindLabel(before.Kind)} 전표 삭제: {before.PartnerName} · {ItemsLabel(before.FirstItem, before.LineCount)} · {UiHelpers.Money(before.Total)}원 (휴지통에서 30일 안에 되살릴 수 있습니다)",
            "transaction", id, before.Date, "");
    }

    /// <summary>임시저장 한 줄 — 장부에는 안 들어가므로 전표 기록과 나눕니다.</summary>
    private static void LogDraftSaved(SqliteConnection db, long draftId, TransactionDraft draft, bool isNew)
    {
        if (ActivityQuiet) return;
        try
        {
            var lines = draft.Lines.Where(x => !string.IsNullOrWhiteSpace(x.ProductName)).ToList();
            // A partner name typed on the draft takes priority, and only an empty name falls back
            // to looking up the partner id.
            string partnerName = draft.PartnerName.Trim().Length > 0 ? draft.PartnerName.Trim()
                : PartnerNameIn(db, null, draft.PartnerId);
            string items = ItemsLabel(lines.FirstOrDefault()?.ProductName.Trim() ?? "", lines.Count);
            LogActivityIn(db, null, ActivityCategory.ForKind(draft.Kind),
                isNew ? "임시저장" : "임시저장 고침",
                $"{KindLabel(draft.Kind)} 임시저장(아직 장부에 안 들어감): {partnerName} · {items}",
                "draft", draftId, draft.Date, LinesDetail(lines, draft.Memo));
        }
        catch (Exception) { /* 활동 기록 실패는 임시저장을 막지 않습니다 */ }
    }

    // ---------- 수금·지급 활동 기록 ----------
    private static PaymentLogState? ReadPaymentLogState(SqliteConnection db, long paymentId)
    {
        // This mirrors ReadTxLogState for payments: null for id zero or less, quiet logging, a
        // missing row or any failure. A null transaction id is read as 0.
        if (paymentId <= 0 || ActivityQuiet) return null;
        try
        {
            using var cmd = db.CreateCommand();
            cmd.CommandText = "select partner_id, kind, pay_date, amount, memo, coalesce(transaction_id, 0) from payments where id = @id";
            cmd.Parameters.AddWithValue("@id", paymentId);
            using var r = cmd.ExecuteReader();
            return r.Read() ? new PaymentLogState(r.GetInt64(0), r.GetString(1),
                DateTime.Parse(r.GetString(2), CultureInfo.InvariantCulture), r.GetDecimal(3), r.GetString(4), r.GetInt64(5)) : null;
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Kinds other than 수금 and 지급 show the combined label. A memo that PaymentKinds.IsDiscount
    /// accepts adds " 에누리", so a 수금 with such a memo reads "수금 에누리".
    /// </summary>
    private static string PaymentWord(string kind, string memo) =>
        (kind is "수금" or "지급" ? kind : "수금·지급") + (PaymentKinds.IsDiscount(memo) ? " 에누리" : "");

    /// <summary>
    /// An empty or whitespace memo adds nothing. Otherwise the trimmed memo is appended after " ·
    /// ".
    /// </summary>
    private static string MemoTail(string memo) => memo.Trim().Length > 0 ? $" · {memo.Trim()}" : "";

    private static void LogPaymentSaved(SqliteConnection db, long id, PaymentRecord p, SqliteTransaction? tx = null)
    {
        if (ActivityQuiet) return;
        try
        {
            string word = PaymentWord(p.Kind, p.Memo);
            // A payment tied to a voucher (TransactionId > 0) is marked "(전표 결제)". The optional
            // transaction lets a caller log inside its own write.
            LogActivityIn(db, tx, "수금·지급", word + " 등록",
                $"{word} 등록: {PartnerNameIn(db, tx, p.PartnerId)} · {UiHelpers.Money(p.Amount)}원{MemoTail(p.Memo)}"
                + (p.TransactionId > 0 ? " (전표 결제)" : ""),
                "payment", id, p.Date);
        }
        catch (Exception) { }
    }

    private static void LogPaymentUpdated(SqliteConnection db, PaymentRecord p, PaymentLogState? before)
    {
        if (before == null) return;
        try
        {
            // The kind comes from the stored row, but the discount suffix comes from the new memo.
            // The partner is also looked up from the stored row, not from p.
            string word = PaymentWord(before.Kind, p.Memo);
            var parts = new List<string>();
            if (before.Date.Date != p.Date.Date) parts.Add($"날짜 {DateText(before.Date)} → {DateText(p.Date)}");
            if (before.Amount != p.Amount) parts.Add($"금액 {UiHelpers.Money(before.Amount)} → {UiHelpers.Money(p.Amount)}원");
            // Memos are compared after trimming, so whitespace-only edits are not reported.
            if (!string.Equals(before.Memo.Trim(), p.Memo.Trim(), StringComparison.Ordinal)) parts.Add($"메모 '{before.Memo.Trim()}' → '{p.Memo.Trim()}'");
            string partner = PartnerNameIn(db, null, before.PartnerId);
            LogActivityIn(db, null, "수금·지급", word + " 고침",
                parts.Count > 0 ? $"{word} 고침: {partner} · {string.Join(" · ", parts)}" : $"{word} 고침: {partner} · {UiHelpers.Money(p.Amount)}원 (바뀐 것 없음)",
                "payment", p.Id, p.Date);
        }
        catch (Exception) { }
    }

    private static void LogPaymentDeleted(SqliteConnection db, long id, PaymentLogState? before)
    {
        if (before == null) return;
        try
        {
            string word = PaymentWord(before.Kind, before.Memo);
            LogActivityIn(db, null, "수금·지급", word + " 삭제",
                $"{word} 삭제: {PartnerNameIn(db, null, before.PartnerId)} · {UiHelpers.Money(before.Amount)}원{MemoTail(before.Memo)}",
                "payment", id, before.Date);
        }
        catch (Exception) { }
    }

    // ---------- 재고 사이트의 쓰기 한 줄(재고조정·일괄조정) ----------
    // 갈래는 '재고', 대상은 품목(product). 펼쳐 볼 상세는 조정 번호.
    private static void LogStockAdjusted(SqliteConnection db, long adjustmentId, long productId, DateTime date, decimal quantity, string reason, string memo)
    {
        if (ActivityQuiet) return;
        try
        {
            // If the product row is missing, name and unit stay empty and the line is still
            // written.
            string name = "", unit = "";
            using (var c = db.CreateCommand())
            {
                c.CommandText = "select name, spec, unit from products where id = @id";
                c.Parameters.AddWithValue("@id", productId);
                using var r = c.ExecuteReader();
                if (r.Read()) { name = (r.GetString(0) + " " + r.GetString(1)).Trim(); unit = r.GetString(2).Trim(); }
            }
            // Only positive quantities get an explicit "+", because negative ones already carry
            // "-" from formatting. For example, -2.5 kg shows "-2.5kg" and 3 shows "+3".
            string sign = quantity > 0 ? "+" : "";
            LogActivityIn(db, null, "재고", "재고 조정",
                $"재고 조정({(reason.Trim().Length > 0 ? reason.Trim() : "조정")}): {name} {sign}{quantity.ToString("#,0.##", CultureInfo.InvariantCulture)}{unit}{MemoTail(memo)}",
                "product", productId, date, $"조정 번호 {adjustmentId}");
        }
        catch (Exception) { /* 활동 기록 실패는 조정 저장을 막지 않습니다 */ }
    }

    private static void LogStockAdjustedMany(SqliteConnection db, int count, DateTime date, string reason, string memo)
    {
        // This batch line has no single target, so the target type is empty and the id is 0. The
        // count uses N0 in the current culture, for example 1,200품목.
        LogActivityIn(db, null, "재고", "재고 한꺼번에 조정",
            $"재고 한꺼번에 조정({(reason.Trim().Length > 0 ? reason.Trim() : "조정")}): {count:N0}품목{MemoTail(memo)}",
            "", 0, date);
    }

    // ---------- 품목의 생김새 줄(만들기·고치기·숨김·합침) ----------
    // 갈래는 '품목'. 고치기는 문장에 바뀐 칸을 덧붙입니다.

    private static void LogProductSaved(SqliteConnection db, long id, Product? old, Product now, string source, IReadOnlyList<(string Label, string Prev, string Cur)>? diffs)
    {
        if (ActivityQuiet) return;
        try
        {
            // A non-blank source is shown in parentheses right after the verb, for example "새
            // 품목(엑셀)".
            string how = source.Trim().Length > 0 ? "(" + source.Trim() + ")" : "";
            // Name and spec are joined with one space, and a blank part is skipped rather than
            // leaving a double space.
            string ident = string.Join(" ", new[] { now.Name.Trim(), now.Spec.Trim() }.Where(x => x.Length > 0));
            if (old == null)
            {
                LogActivityIn(db, null, "품목", "새 품목" + how, "새 품목" + how + ": " + ident
                    + (now.Origin.Trim().Length > 0 ? " · " + now.Origin.Trim() : "")
                    + (now.Code.Trim().Length > 0 ? " · 코드 " + now.Code.Trim() : ""), "product", id);
                return;
            }
            // For an edit, the caller-supplied diff list decides whether anything changed. An
            // empty or null list writes nothing.
            if (diffs == null || diffs.Count == 0) return; // 실제로 바뀐 것이 없으면 줄을 만들지 않습니다
            string verb = "품목 고침";
            // A change of the active flag replaces the generic verb, even when other fields
            // changed with it.
            if (old.IsActive != now.IsActive) verb = now.IsActive ? "품목 다시 사용" : "품목 사용 중지";
            // The sentence shows at most four changed fields. With six diffs it ends in " 외 2칸",
            // and blank values show as "(빈칸)".
            string desc = string.Join(" · ", diffs.Take(4).Select(d => $"{d.Label} {Blank(d.Prev)} → {Blank(d.Cur)}"))
                + (diffs.Count > 4 ? $" 외 {diffs.Count - 4}칸" : "");
            // No date is passed for product lines. The detail text lists every diff, one per line,
            // not just the first four.
            LogActivityIn(db, null, "품목", verb + how, $"{verb}{how}: {ident} — {desc}", "product", id, null,
                string.Join("\n", diffs.Select(d => $"{d.Label}: {Blank(d.Prev)} → {Blank(d.Cur)}")));
        }
        catch (Exception) { }
    }

    private static string Blank(string s) => s.Trim().Length > 0 ? s.Trim() : "(빈칸)";

    private static void LogProductsMerged(SqliteConnection db, long fromId, long toId)
    {
        if (ActivityQuiet) return;
        try
        {
            var names = new Dictionary<long, string>();
            using (var c = db.CreateCommand())
            {
                // The dictionary is keyed by id, so if both ids are the same only one name is
                // stored. A product that is not found shows as "#" plus its id.
                c.CommandText = "select id, name, spec from products where id in (@a, @b)";
                c.Parameters.AddWithValue("@a", fromId);
                c.Parameters.AddWithValue("@b", toId);
                using var r = c.ExecuteReader();
                while (r.Read()) names[r.GetInt64(0)] = (r.GetString(1) + " " + r.GetString(2)).Trim();
            }
            // The line is filed under the surviving product (toId).
            LogActivityIn(db, null, "품목", "품목 합침",
                $"품목 합침: {names.GetValueOrDefault(fromId, "#" + fromId)} → {names.GetValueOrDefault(toId, "#" + toId)} (앞 품목은 사용 중지, 전표 줄은 뒤 품목으로)",
                "product", toId);
        }
        catch (Exception) { }
    }

    private static string? ProductNameIn(SqliteConnection db, long id)
    {
        // A null result while logging is quiet, or after a failed read, makes LogProductDeleted
        // skip its line. That is why the caller reads the name before deleting.
        if (ActivityQuiet) return null;
        try
        {
            using var cmd = db.CreateCommand();
            cmd.CommandText = "select trim(name || ' ' || spec) from products where id = @id";
            cmd.Parameters.AddWithValue("@id", id);
            return Convert.ToString(cmd.ExecuteScalar(), CultureInfo.InvariantCulture);
        }
        catch (Exception) { return null; }
    }

    private static void LogProductDeleted(SqliteConnection db, long id, string? name)
    {
        // The name must be fetched with ProductNameIn before the row is removed.
        if (name != null) LogActivityIn(db, null, "품목", "품목 삭제", "품목 삭제: " + name, "product", id);
    }

    // ---------- 매출처·매입처의 생김새 줄 ----------
    // 갈래는 '거래처'. 만들기는 '새 매출처: <이름>'. 숨김은 '무효: <이름>'.

    private static Partner? ReadPartnerForLog(SqliteConnection db, long id)
    {
        // The partner snapshot uses the full column set so that every field compared in
        // LogPartnerSaved is filled in. ReadPartner turns the row into a Partner.
        if (id <= 0 || ActivityQuiet) return null;
        try
        {
            using var cmd = db.CreateCommand();
            cmd.CommandText = "select id, kind, name, business_number, representative, phone, address, notes, is_active,\r\n       mobile, fax, email, manager_name, manager_phone, business_type, business_item,\r\n       zipcode, address_detail, license_image, sub_business_no, corners, email2\r\nfrom partners where id = @id";
            cmd.Parameters.AddWithValue("@id", id);
            using var r = cmd.ExecuteReader();
            return r.Read() ? ReadPartner(r) : null;
        }
        catch (Exception) { return null; }
    }

    // 고치기 — 문장에 무엇이 바뀌었는지 펼칩니다.
    private static void LogPartnerSaved(SqliteConnection db, long id, Partner? old, Partner now)
    {
        if (ActivityQuiet) return;
        try
        {
            // Store partners are called 매출처, and every other kind is called 매입처.
            string kind = now.Kind == PartnerKind.Store ? "매출처" : "매입처";
            if (old == null)
            {
                LogActivityIn(db, null, "거래처", "새 " + kind, "새 " + kind + ": " + now.Name.Trim()
                    + (now.BusinessNumber.Trim().Length > 0 ? " · 사업자 " + now.BusinessNumber.Trim() : ""), "partner", id);
                return;
            }
            // 어떤 칸이 바뀌었는지(없으면 '바뀐 것이 없는 저장'으로 조용히 지나감)
            var changed = new List<string>();
            // Null is treated as empty and values are trimmed before an ordinal comparison. Only
            // the field label is recorded, not the old and new values.
            void Check(string label, string a, string b) { if (!string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.Ordinal)) changed.Add(label); }
            if (!string.Equals(old.Name.Trim(), now.Name.Trim(), StringComparison.Ordinal)) changed.Add("이름 " + old.Name.Trim() + " → " + now.Name.Trim());
            if (old.Kind != now.Kind) changed.Add("구분 " + (old.Kind == PartnerKind.Store ? "매출처" : "매입처") + " → " + kind);
            Check("사업자번호", old.BusinessNumber, now.BusinessNumber);
            Check("대표자", old.Representative, now.Representative);
            Check("전화", old.Phone, now.Phone);
            Check("휴대폰", old.Mobile, now.Mobile);
            Check("팩스", old.Fax, now.Fax);
            Check("이메일", old.Email, now.Email);
            Check("이메일 2", old.Email2 ?? "", now.Email2 ?? "");
            // Grouped fields are compared as one concatenated string, so any change inside the
            // group yields a single label.
            Check("주소", old.Address + old.AddressDetail + old.ZipCode, now.Address + now.AddressDetail + now.ZipCode);
            Check("담당자", old.ManagerName + old.ManagerPhone, now.ManagerName + now.ManagerPhone);
            Check("업태·종목", old.BusinessType + old.BusinessItem, now.BusinessType + now.BusinessItem);
            Check("메모", old.Notes, now.Notes);
            Check("종사업장번호", old.SubBusinessNo, now.SubBusinessNo);
            Check("사업자등록증", old.LicenseImage, now.LicenseImage);
            Check("코너", Partner.CornerText([old.Corners ?? ""]), Partner.CornerText([now.Corners ?? ""]));
            // Turning a partner on or off gets its own verb. Any other changed fields are appended
            // as "함께 바뀜" instead of writing a second line.
            if (old.IsActive != now.IsActive)
            {
                string verb = now.IsActive ? "거래활성" : "무효";
                LogActivityIn(db, null, "거래처", verb, $"{verb}: {now.Name.Trim()} ({kind})"
                    + (changed.Count > 0 ? " · 함께 바뀜: " + string.Join(", ", changed) : ""), "partner", id);
                return;
            }
            // A save with no differing fields leaves no trace.
            if (changed.Count == 0) return; // 바뀐 칸이 없으면 줄을 만들지 않습니다
            LogActivityIn(db, null, "거래처", "거래처 고침",
                $"거래처 고침: {now.Name.Trim()} ({kind}) — {string.Join(", ", changed)}", "partner", id);
        }
        catch (Exception) { }
    }

    // ---------- 세금계산서·계산서의 생김새 줄(임의발행·전자발행·상태 바꾸기·지우기) ----------
    // 갈래는 '세금계산서' — 다른 갈래와 달리 발행일을 줄의 날짜로 씁니다.

    private static TaxInvoiceRecord? ReadTaxInvoiceForLog(SqliteConnection db, long id)
    {
        // Only the columns needed for the log text are read. The remaining constructor arguments
        // get empty or default values. NULL tax type reads as 과세, and NULL keys or NTS state read
        // as empty.
        if (id <= 0 || ActivityQuiet) return null;
        try
        {
            using var cmd = db.CreateCommand();
            cmd.CommandText = "select issue_date, direction, partner_name, supply_amount, tax_amount, status, mgt_key, nts_state, tax_type\r\nfrom tax_invoices where id = @id";
            cmd.Parameters.AddWithValue("@id", id);
            using var r = cmd.ExecuteReader();
            if (!r.Read()) return null;
            // The issue date stored as text is parsed with the invariant culture, and it also
            // serves as the date on the log line.
            return new TaxInvoiceRecord(id, DateTime.Parse(r.GetString(0), CultureInfo.InvariantCulture),
                r.GetString(1), r.GetString(2), "", r.GetDecimal(3), r.GetDecimal(4), r.GetString(5),
                "", "", false, false, "", "청구",
                r.IsDBNull(8) ? "과세" : r.GetString(8),
                r.IsDBNull(6) ? "" : r.GetString(6), 0, 0, "",
                r.IsDBNull(7) ? "" : r.GetString(7), "", "");
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Only tax type 면세 is called 계산서. Every other type is a 세금계산서.
    /// </summary>
    private static string InvoiceWord(TaxInvoiceRecord r) => r.TaxType == "면세" ? "계산서" : "세금계산서";

    private static string InvoiceText(TaxInvoiceRecord r) =>
        $"{r.Direction} {InvoiceWord(r)} {DateText(r.IssueDate)} · {r.PartnerName.Trim()} · 공급가 {UiHelpers.Money(r.SupplyAmount)} · 세액 {UiHelpers.Money(r.TaxAmount)}원";

    private static void LogTaxInvoiceSaved(SqliteConnection db, long id, TaxInvoiceRecord now, TaxInvoiceRecord? old = null)
    {
        if (ActivityQuiet) return;
        try
        {
            // 전자발행 — 발행 상태에 관리번호가 붙은 저장
            bool issued = now.Status == "발행" && now.MgtKey.Trim().Length > 0;
            string verb;
            // Verb order: a new record is named by its status, then a move into 취소, then a first
            // electronic issue (status 발행 with a management key). An unchanged record writes
            // nothing. Otherwise the verb is a status change, an NTS state change, or a plain 고침.
            if (old == null) verb = issued ? "전자발행" : (now.Status == "취소" ? "발행취소" : (now.Status == "종이 발급" ? "종이 발급" : "새로 작성"));
            else if (now.Status == "취소" && old.Status != "취소") verb = "발행취소";
            else if (issued && !(old.Status == "발행" && old.MgtKey.Trim().Length > 0)) verb = "전자발행";
            else if (old.Status == now.Status && old.IssueDate.Date == now.IssueDate.Date
                     && old.SupplyAmount == now.SupplyAmount && old.TaxAmount == now.TaxAmount
                     && old.PartnerName.Trim() == now.PartnerName.Trim() && old.NtsState == now.NtsState
                     && old.Direction == now.Direction) return; // 실제로 바뀐 것이 없으면 줄을 만들지 않습니다
            else verb = old.Status != now.Status ? "상태 " + Blank(old.Status) + " → " + Blank(now.Status)
                      : (old.NtsState != now.NtsState ? "국세청 전송 상태" : "고침");
            // This verb only comes from the edit branch, so old is non-null here.
            string ntsWord = verb == "국세청 전송 상태" ? $" ({Blank(old!.NtsState)} → {Blank(now.NtsState)})" : "";
            // Verbs over 20 characters, such as a long "상태 A → B", become "상태 바뀜" in the short
            // action field, while the full verb stays in the sentence.
            LogActivityIn(db, null, "세금계산서", verb.Length > 20 ? "상태 바뀜" : verb,
                $"{InvoiceWord(now)} {verb}{ntsWord}: {InvoiceText(now)}", "tax_invoice", id, now.IssueDate);
        }
        catch (Exception) { }
    }

    private static void LogTaxInvoiceDeleted(SqliteConnection db, long id, TaxInvoiceRecord? old)
    {
        // The old record must be read before deletion, and a null record writes nothing.
        if (old != null) LogActivityIn(db, null, "세금계산서", "삭제", InvoiceWord(old) + " 삭제: " + InvoiceText(old), "tax_invoice", id, old.IssueDate);
    }
}
