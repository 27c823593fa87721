/*
 * Classifies parsed items into review rows and records the ones the user keeps. NewContext takes
 * one snapshot of active partners, aliases, saved fingerprints and the closing date. Classify
 * matches each item to a partner, first by alias and then by name score, sets kind and method,
 * flags duplicates, and lets Suggest move the booked date to a month end. Evaluate then adds
 * warnings and decides whether the row starts checked. Connect, ToggleMonthEnd and Refresh rerun
 * these checks after user edits. Record imports bank files, saves each unblocked row, adds its
 * fingerprint to the shared Context, remembers hand-picked payer aliases and links the payment to
 * one matching bank line.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace JalvaTec;

internal static partial class MoneyHelper
{
    /// <summary>입출금 도우미 화면을 열 때 한 번만 모아 간다.</summary>

    public static Context NewContext(AppDb db, DateTime today)
    {
        // Only active partners are loaded, so inactive ones cannot be matched by name or alias,
        // and AmountMatches skips them.
        var partners = db.GetPartners().Where(p => p.IsActive).ToList();
        return new()
        {
            Db = db,
            Today = today.Date,
            Partners = partners,
            ById = partners.ToDictionary(p => p.Id),
            Aliases = db.GetMoneyHelperAliases(),
            Fingerprints = db.GetPaymentFingerprints(),
            ClosedUntil = db.GetLedgerClosedUntil()
        };
    }

    /// <summary>
    /// The same key is used for saving and for looking up aliases, so both sides normalise names
    /// identically.
    /// </summary>
    internal static string AliasKey(string who) => PartnerMatch.Core(who);

    /// <summary>지난번에 그 이름의 입금을 넣을 때 고른 거래처를 잇는다.</summary>
    public static bool ApplyAlias(Context c, MoneyHelperRow row)
    {
        // Nothing happens if a partner is already set, if the key is shorter than 2, or if the
        // alias points to a partner absent from ById.
        string key = AliasKey(row.Who);
        if (row.PartnerId > 0 || key.Length < 2
            || !c.Aliases.TryGetValue(key, out long partnerId)
            || !c.ById.TryGetValue(partnerId, out var p))
            return false;
        Connect(c, row, p);
        row.Judge = "지난번에 선택한 거래처(입금자 " + row.Who + ")"
            + (row.Judge.Length > 0 ? " · " + row.Judge : "");
        return true;
    }

    /// <summary>거래처를 잇는다. 제외로 둔 행이면 거래처 종류에 따라 수금·지급으로 되돌린다.</summary>
    public static void Connect(Context c, MoneyHelperRow row, Partner partner)
    {
        // Only Skip rows change kind here. An existing Pay or Collect stays, even against the
        // partner's kind, and Evaluate warns about the mismatch.
        row.PartnerId = partner.Id;
        row.PartnerName = partner.Name;
        if (row.Kind == Skip) row.Kind = partner.Kind == PartnerKind.Supplier ? Pay : Collect;
        Refresh(c, row, recheck: true);
    }

    /// <summary>
    /// Names are tried in order. The first alias hit returns at once with Penalty −1 and count 1.
    /// </summary>
    private static (Partner? Partner, int Penalty, int Count, string Name) MatchPartner(
        Context c, IReadOnlyList<string> names, MoneyDirection direction)
    {
        // 별명이 이름 대조 결과를 이긴다
        foreach (var who in names)
            if (c.Aliases.TryGetValue(AliasKey(who), out var aliasId) && c.ById.TryGetValue(aliasId, out var linked))
                return (linked, -1, 1, who);

        // Lower NameScore is better, and 9 means no match. A failed name check still scores 1 when
        // the representative's core name equals the word. A better score clears the list, and ties
        // are collected across every partner and name.
        int best = 9;
        var found = new List<(Partner Partner, string Name)>();
        foreach (var p in c.Partners)
            foreach (var who in names)
            {
                int s = BankMatcher.NameScore(who, p.Name);
                if (s == 9 && p.Representative.Trim().Length >= 2
                    && PartnerMatch.Core(p.Representative) == PartnerMatch.Core(who)) s = 1;
                if (s < best) { best = s; found.Clear(); }
                if (s == best && s < 9) found.Add((p, who));
            }
        // Direction narrows to suppliers or stores only if at least one candidate of that kind
        // exists. Otherwise every candidate stays.
        PartnerKind? kind = direction == MoneyDirection.Out ? PartnerKind.Supplier
            : direction == MoneyDirection.In ? PartnerKind.Store : null;
        if (kind != null && found.Any(h => h.Partner.Kind == kind))
            found = found.Where(h => h.Partner.Kind == kind).ToList();
        // Only exactly one distinct partner gives a result. Zero or several return null with the
        // count, which Classify shows as a candidate count.
        int count = found.Select(h => h.Partner.Id).Distinct().Count();
        string name = found.FirstOrDefault().Name ?? names.FirstOrDefault() ?? "";
        if (count != 1) return (null, best, count, name);
        return (found[0].Partner, best, 1, name);
    }

    // ── 기록 ──

    public static string FingerprintOf(string raw, string inputKind)
    {
        // 공백만 다른 같은 글을 같은 것으로 본다
        string key = inputKind + "|" + Regex.Replace(raw ?? "", @"\s+", "");
        // The input kind is part of the key, so the same text read from a file and from an alert
        // gets different fingerprints. The result is the first 32 hex characters of the SHA-256
        // digest.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)))[..32];
    }

    /// <summary>읽은 글에서 보낸 방법(현금·계좌이체·카드·현금영수증).</summary>
    internal static string MethodOfText(string raw)
    {
        // The cash-receipt word is checked first because it also begins with 현금. Card text counts
        // as a card payment only when no expense word is present, so card-bill payments fall
        // through to cash or transfer.
        if (raw.Contains(CashReceipt, StringComparison.Ordinal)) return CashReceipt;
        if (raw.Contains(Card, StringComparison.Ordinal) && !ExpenseWord.IsMatch(raw)) return Card;
        return CashWord.IsMatch(raw) ? "현금" : Transfer;
    }


    /// <summary>
    /// seen catches repeated fingerprints within one call. c.Fingerprints catches ones already
    /// saved.
    /// </summary>
    public static List<MoneyHelperRow> Classify(Context c, IEnumerable<MoneyParsed> items)
    {
        var rows = new List<MoneyHelperRow>();
        var seen = new HashSet<string>(StringComparer.Ordinal);

        foreach (var raw in items)
        {
            string method = MethodOfText(raw.Raw);
            // 카드 승인 문자에는 입금도 출금도 적혀 있지 않다 — 카드로 쓴 돈이니 출금으로 본다.
            var src = raw.Direction == MoneyDirection.Unknown && method == Card && CardApproved.IsMatch(raw.Raw)
                ? raw with { Direction = MoneyDirection.Out }
                : raw;
            // This uses the direction after the card-approval rewrite, so approved card spending
            // narrows candidates to suppliers.
            var (partner, penalty, count, who) = MatchPartner(c, src.Names, src.Direction);

            // A missing date becomes today. ActualDate and BookedDate start equal until Suggest
            // moves the booked one.
            DateTime actual = (src.Date ?? c.Today).Date;
            var row = new MoneyHelperRow
            {
                Who = who, Method = method, Amount = src.Amount,
                ActualDate = actual, BookedDate = actual,
                Raw = src.Raw, InputKind = src.InputKind, FilePath = src.FilePath, BankFile = src.BankFile,
                Fingerprint = FingerprintOf(src.Raw, src.InputKind)
            };
            // 글의 방향을 모르면 거래처 종류를 따른다.
            row.Kind = src.Direction == MoneyDirection.Out ? Pay : Collect;
            // With an unknown direction, a matched partner's kind decides. With no partner, the
            // row stays Collect.
            if (src.Direction == MoneyDirection.Unknown && partner != null)
                row.Kind = partner.Kind == PartnerKind.Supplier ? Pay : Collect;
            if (partner != null)
            {
                row.PartnerId = partner.Id;
                row.PartnerName = partner.Name;
            }

            // 거래처 없이 비용 낱말이 보이면 제외로 둔다
            bool expense = partner == null && ExpenseWord.IsMatch(src.Raw);
            // Skip rows keep their partner fields but are ignored by Suggest and Evaluate.
            if (expense) row.Kind = Skip;
            bool cancelled = method == Card && CardCancelled.IsMatch(src.Raw);
            if (cancelled) row.Kind = Skip;
            // 이번 목록 안에서 겹치거나 이미 저장한 글이면 중복이다
            bool dup = !seen.Add(row.Fingerprint) || c.Fingerprints.Contains(row.Fingerprint);

            // ── 날짜를 처리한다 ──
            Suggest(c, row, src.ForMonth);
            var (warn, reason) = Evaluate(c, row);

            var notes = new List<string>();
            if (expense) notes.Add("거래처 없음 · 비용으로 보임");
            if (cancelled) notes.Add("카드 취소로 보임");
            // With several tied candidates, their count is shown so the user knows why no partner
            // was chosen.
            if (partner == null && !expense) notes.Add(count > 1 ? $"후보 {count}곳 · 거래처를 선택해 주세요" : "거래처를 선택해 주세요");
            if (partner != null && penalty == 2) notes.Add("이름 일부만 같음");
            if (partner != null && penalty == -1) notes.Add((who.Length > 0 ? $"지난번 선택 거래처(입금자 {who})" : "지난번 선택 거래처"));
            else if (partner != null && partner.Representative.Trim().Length >= 2
                && AliasKey(partner.Representative) == AliasKey(who))
                notes.Add("대표자 이름으로 입금");
            if (src.Direction == MoneyDirection.Unknown) notes.Add("입금·출금이 안 적힘");
            if (src.Date == null) notes.Add("날짜가 없어 오늘로");
            if (dup) notes.Add("⚠ 이미 넣은 글");

            // Include also requires penalty ≤ 1, so a partial name match (2) starts unchecked even
            // when everything else is certain.
            row.Warn = warn || dup;
            row.Judge = string.Join(" · ", notes.Concat(reason is { Length: > 0 } ? new[] { reason } : Array.Empty<string>()));
            // 거래처·방향·날짜가 모두 확실하고 경고가 없을 때만 체크한다.
            row.Include = partner != null && !expense && !cancelled && penalty <= 1
                && src.Direction != MoneyDirection.Unknown && src.Date != null && !row.Warn;
            rows.Add(row);
        }
        return rows;
    }

    /// <summary>월만 적힌 결제이거나 전달 말 잔액과 같은 금액이면 거래일을 그 달 말일로 민다.</summary>

    private static void Suggest(Context c, MoneyHelperRow row, DateTime? forMonth)
    {
        // Skip rows keep their date. With a month hint, the end of that month is used only if it
        // falls before the actual date. For example, a November hint on a December payment books
        // it on 30 November.
        if (row.Kind == Skip) return;
        // 1) 단서 — 월만 적힌 결제, 또는 금액이 전달 마지막 날 잔액과 맞아떨어지는 경우
        DateTime? chosen = null;
        if (forMonth is { } m)
        {
            var end = m.AddMonths(1).AddDays(-1);
            if (end < row.ActualDate) chosen = end;
        }
        else if (row.PartnerId > 0)
        {
            // Without a hint, the row moves only if the partner's outstanding amount through the
            // previous month end is positive and equals the amount exactly.
            var end = PreviousMonthEnd(row.ActualDate);
            decimal owed = c.Db.GetOutstandingThrough(row.PartnerId, row.Kind == Collect, end);
            if (owed > 0 && owed == row.Amount) chosen = end;
        }
        if (chosen is not { } d) return;
        if (IsClosed(c, d)) return; // 잠긴 달로는 거래일을 밀지 않는다 — 저장할 때도 막는다
        SetBooked(row, d);
    }

    /// <summary>앞 달의 마지막 날.</summary>
    internal static DateTime PreviousMonthEnd(DateTime date)
        => new DateTime(date.Year, date.Month, 1).AddDays(-1);

    /// <summary>
    /// Closing is inclusive: the ClosedUntil day itself counts as closed.
    /// </summary>
    private static bool IsClosed(Context c, DateTime day)
        => c.ClosedUntil is { } cu && day.Date <= cu;

    /// <summary>메모에 남길 실제 거래일 — 말일로 밀어도 실제 거래일을 알 수 있게 한다.</summary>
    internal static string ActualNote(MoneyHelperRow row)
        => $"{row.ActualDate.Month}/{row.ActualDate.Day} {(row.Kind == Pay ? Pay : "입금")}";

    /// <summary>
    /// The note reads like "12/3 입금". A moved row gets it prefixed once. A row back on its actual
    /// date loses it, whether the note was exactly that or began with it.
    /// </summary>
    public static void SetBooked(MoneyHelperRow row, DateTime day)
    {
        // Computed from ActualDate, which never changes here, so the note for adding and for
        // removing is the same string.
        string actual = ActualNote(row);
        row.BookedDate = day.Date;
        if (row.Moved)
        {
            if (row.Note.Contains(actual, StringComparison.Ordinal)) return;
            row.Note = row.Note.Trim().Length == 0 ? actual : actual + " · " + row.Note.Trim();
            return;
        }
        if (row.Note == actual) row.Note = "";
        else if (row.Note.StartsWith(actual + " · ", StringComparison.Ordinal)) row.Note = row.Note[(actual.Length + 3)..];
    }

    /// <summary>거래일을 전달 말일로 밀거나 되돌린다. 마감된 달로는 밀 수 없으면 false.</summary>
    public static bool ToggleMonthEnd(Context c, MoneyHelperRow row)
    {
        // Moving back is never refused. Moving forward is refused when the previous month end is
        // closed. DateTouched stops later rechecks from re-suggesting a date.
        var end = PreviousMonthEnd(row.ActualDate);
        if (row.Moved)
        {
            // 실제 거래일로 되돌린다
            SetBooked(row, row.ActualDate);
        }
        else
        {
            if (IsClosed(c, end)) return false;
            SetBooked(row, end);
        }
        row.DateTouched = true;
        Refresh(c, row);
        return true;
    }

    /// <summary>표시·저장 상태를 다시 판단한다. 거래처를 새로 정하면 날짜도 다시 짐작한다.</summary>
    public static void Refresh(Context c, MoneyHelperRow row, bool recheck = false)
    {
        // 손으로 날짜를 고친 행과 이미 민 행은 날짜를 다시 짐작하지 않는다.
        if (!row.DateTouched && row.PartnerId > 0 && !row.Moved && recheck)
            Suggest(c, row, null);

        // Judge is rebuilt from scratch, so notes Classify added, such as the partner prompt, are
        // dropped. Include changes only on recheck.
        var (warn, reason) = Evaluate(c, row);
        row.Warn = warn || c.Fingerprints.Contains(row.Fingerprint);
        row.Judge = (c.Fingerprints.Contains(row.Fingerprint) ? "⚠ 이미 넣은 글 · " : "") + reason;
        if (recheck) row.Include = row.PartnerId > 0 && row.Kind != Skip && !row.Warn;
    }

    /// <summary>
    /// Skip rows get no notes and no warning. A partner of the opposite side, for example money in
    /// from a supplier, gives a warning.
    /// </summary>
    private static (bool Warn, string Reason) Evaluate(Context c, MoneyHelperRow row)
    {
        if (row.Kind == Skip) return (false, "");
        var notes = new List<string>();
        bool warn = false;

        if (row.PartnerId > 0)
        {
            bool coll = row.Kind == Collect;
            if (c.ById.GetValueOrDefault(row.PartnerId) is { } p)
                if (coll ? p.Kind == PartnerKind.Supplier : p.Kind == PartnerKind.Store)
                { notes.Add(coll ? "⚠ 매입처인데 입금" : "⚠ 매출처인데 출금"); warn = true; }

            string owed = coll ? "미수" : "미지급";
            // A moved row is compared with the outstanding amount through its booked date.
            // Otherwise it is compared with the current balance. For example, a balance of 200,000
            // and an amount of 250,000 warns that the amount is larger.
            if (row.Moved)
            {
                decimal o = c.Db.GetOutstandingThrough(row.PartnerId, coll, row.BookedDate);
                notes.Add(o == row.Amount
                    ? $"{row.BookedDate.Month}월 {owed}와 금액 같음"
                    : $"{row.BookedDate.Month}월분으로 잡음");
            }
            else
            {
                decimal balance = c.Db.GetOutstandingBalance(row.PartnerId, coll);
                if (balance == row.Amount) notes.Add(owed + "와 금액 같음");
                else if (row.Amount > balance)
                { notes.Add($"⚠ {owed} {UiHelpers.Money(Math.Max(0, balance))}원보다 많음"); warn = true; }
                else notes.Add(owed + " " + UiHelpers.Money(balance) + "원");
            }

            // 이미 넣은 같은 금액 — 실제 거래일 앞뒤 사흘, 또는 민 날짜
            var dup = c.Db.GetPayments(row.PartnerId, row.Kind, row.ActualDate.AddDays(-3), row.ActualDate.AddDays(3))
                .Concat(row.Moved ? c.Db.GetPayments(row.PartnerId, row.Kind, row.BookedDate, row.BookedDate)
                    : new List<PaymentRecord>())
                .FirstOrDefault(q => q.Amount == row.Amount);
            // The duplicate search covers three days either side of the actual date, plus the
            // booked date if the row was moved. The first payment of the same amount triggers the
            // warning.
            if (dup != null)
            {
                notes.Add($"⚠ 같은 금액 {dup.Date:M/d} {row.Kind} 있음");
                warn = true;
            }
        }

        // Card and cash-receipt methods are noted without a warning.
        if (row.Method is Card or CashReceipt) notes.Add("세금계산서 제외");
        // A booked date on or before the closing date warns here and is also refused by
        // BlockReason.
        if (IsClosed(c, row.BookedDate))
        {
            notes.Add($"⚠ {c.ClosedUntil:M/d}까지 마감됨");
            warn = true;
        }

        return (warn, string.Join(" · ", notes));
    }

    /// <summary>저장할 수 없는 행이면 그 까닭, 저장할 수 있으면 null.</summary>
    public static string? BlockReason(Context c, MoneyHelperRow row)
    {
        // Checks run in order: skipped, no partner, no amount, closed. The first failure is the
        // reason returned.
        if (row.Kind == Skip) return "제외한 행입니다.";
        if (row.PartnerId <= 0) return "거래처를 선택하지 않았습니다.";
        if (row.Amount <= 0) return "금액이 없습니다.";
        return IsClosed(c, row.BookedDate) ? $"{c.ClosedUntil:M월 d일}까지 마감되었습니다." : null;
    }

    public static List<MoneyRecordResult> Record(Context c, IEnumerable<MoneyHelperRow> rows, DateTime now)
    {
        var results = new List<MoneyRecordResult>();
        var rowList = rows.ToList();

        // 은행 엑셀로 읽은 행이 있으면 그 파일을 먼저 가져온다
        foreach (var f in rowList.Select(r => r.BankFile).Where(f => f.Length > 0).Distinct())
            TryImportBank(c.Db, f);
        // Existing bank links are read after the imports. LinkBank adds to this set, so two rows
        // in one call never link the same bank line.
        var ledged = c.Db.GetBankLinks().Select(l => l.BankId).ToHashSet();

        foreach (var row in rowList)
        {
            // Blocked rows are reported with payment id 0 and never saved.
            var blocked = BlockReason(c, row);
            if (blocked != null)
            {
                results.Add(new MoneyRecordResult(row, 0, blocked, false));
                continue;
            }
            try
            {
                var memo = PaymentEditDialog.JoinMemo(row.Method.Length > 0 ? row.Method : Transfer, row.Note);
                // SaveHelperPayment gets the queue id and whether the fingerprint was already
                // known. The fingerprint is added right after, so a later row with the same text
                // in this call counts as known.
                long id = c.Db.SaveHelperPayment(
                    new PaymentRecord(0, row.PartnerId, row.Kind, row.BookedDate.Date, row.Amount, memo, 0, 0),
                    new PaymentSource(0, row.InputKind, row.Raw, row.FilePath,
                        row.ActualDate.Date, row.BookedDate.Date, now, false, row.Fingerprint),
                    row.QueueId, c.Fingerprints.Contains(row.Fingerprint));
                c.Fingerprints.Add(row.Fingerprint);

                string note = "";
                bool linked = false;
                // A failure to save the alias or to link the bank line never undoes the saved
                // payment. It only adds a note to the result.
                try
                {
                    // 거래처를 손으로 고른 행만 입금자 이름을 기억한다.
                    if (row.PartnerPicked && !row.ForgetWho && AliasKey(row.Who).Length >= 2
                        && BankMatcher.NameScore(row.Who, row.PartnerName) > 1)
                    {
                        // An alias is saved only for a hand-picked partner whose payer name does
                        // not already match the partner's name at score 1 or better.
                        c.Db.SaveMoneyHelperAlias(AliasKey(row.Who), row.PartnerId);
                        c.Aliases[AliasKey(row.Who)] = row.PartnerId;
                    }
                }
                catch (Exception ex) when (ex is Microsoft.Data.Sqlite.SqliteException or InvalidOperationException)
                { note = "입금자 이름은 기억하지 못했습니다."; }
                try
                {
                    // Only transfer payments are linked to bank lines.
                    linked = row.Method == Transfer && LinkBank(c.Db, row, id, ledged);
                }
                catch (Exception ex) when (ex is Microsoft.Data.Sqlite.SqliteException or InvalidOperationException)
                { note += (note.Length > 0 ? " " : "") + "은행 행과는 연결하지 못했습니다."; }

                results.Add(new MoneyRecordResult(row, id, note, linked));
            }
            catch (AppDb.MoneyHelperAlreadyRecordedException duplicate)
            {
                // A duplicate refused by the database still adds the fingerprint, so later rows
                // with the same text are treated as known.
                c.Fingerprints.Add(row.Fingerprint);
                results.Add(new MoneyRecordResult(row, 0, duplicate.Message, false));
            }
            catch (Exception ex) when (ex is LedgerClosedException or ReadOnlyModeException
                or Microsoft.Data.Sqlite.SqliteException or InvalidOperationException)
            { results.Add(new MoneyRecordResult(row, 0, ex.Message, false)); }
        }

        // Activity is logged only when at least one payment was saved, with collected and paid
        // sums totalled separately by kind.
        var done = results.Where(r => r.PaymentId > 0).ToList();
        if (done.Count > 0)
            c.Db.LogActivity("수금·지급", "입출금 도우미",
                $"입출금 도우미로 {done.Count}건 기록(수금 {UiHelpers.Money(done.Where(r => r.Row.Kind == Collect).Sum(r => r.Row.Amount))}원, "
                + $"지급 {UiHelpers.Money(done.Where(r => r.Row.Kind == Pay).Sum(r => r.Row.Amount))}원)");
        return results;
    }

    /// <summary>
    /// Unreadable or unrecognised files are ignored. Record carries on with its rows even if the
    /// import fails.
    /// </summary>
    private static void TryImportBank(AppDb db, string path)
    {
        try
        {
            var file = BankStatement.Read(path);
            if (file.HeaderRow >= 0) BankStatement.Import(db, file, Path.GetFileName(path), 0);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or FormatException or InvalidOperationException) { }
    }

    /// <summary>
    /// Collect rows match deposits and Pay rows match withdrawals. Rows from a bank file search
    /// only their own day; others search one day either side, up to the end of the last day.
    /// </summary>
    private static bool LinkBank(AppDb db, MoneyHelperRow row, long paymentId, HashSet<long> links)
    {
        bool inRow = row.Kind == Collect;
        // 은행 파일에서 온 행은 그날만, 아니면 앞뒤 하루까지 같은 금액의 은행 행을 찾는다
        // — 같은 금액이 둘 이상이면 이름으로 가르고, 그래도 하나가 아니면 잇지 않는다.
        int span = row.BankFile.Length > 0 ? 0 : 1;
        var cand = db.GetBankLines(0, row.ActualDate.AddDays(-span), row.ActualDate.AddDays(span + 1).AddTicks(-1), "", 50000)
            .Where(b => !links.Contains(b.Id) && (inRow ? b.Deposit : b.Withdrawal) == row.Amount).ToList();
        // With several same-amount candidates, only those whose counterparty or description scores
        // below 9 against the partner name, or contains the payer name, are kept.
        if (cand.Count > 1)
            cand = cand.Where(b => BankMatcher.NameScore(
                (b.Counterparty.Trim().Length > 0 ? b.Counterparty : b.Description).Trim(), row.PartnerName) < 9
                || row.Who.Length > 0 && (b.Counterparty + " " + b.Description).Contains(row.Who, StringComparison.Ordinal)).ToList();
        // Exactly one candidate is needed. The link is stored as "pay" and added to links so this
        // call cannot link that bank line again.
        if (cand.Count != 1) return false;
        db.SetBankLink(cand[0].Id, "pay", paymentId);
        links.Add(cand[0].Id);
        return true;
    }

    /// <summary>저장한 기록이 어디서 왔는지 짧은 글</summary>
    public static string EntryLabel(IReadOnlyDictionary<long, PaymentSource> sources, long paymentId)
        => sources.TryGetValue(paymentId, out var s) ? s.Label : "수기";
}
