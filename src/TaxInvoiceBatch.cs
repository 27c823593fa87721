/*
 * Plans and creates month-end bulk sales tax invoice drafts, one row per partner. Plan reads each
 * partner's ledger for the range and builds per-month documents through
 * TaxInvoiceRules.BuildMonthly, merging them for exempt businesses. It then picks a blocking
 * reason and warnings, and uses AllocateCards to assign card and cash-receipt collections to
 * document slots or hold them back. Create and CreateGrouped take a Row and a target amount, scale
 * the documents with Apply and collapse each one with OneLine. They then store the drafts through
 * AppDb.CreateFixedDraftInvoices, together with the row snapshot and the ids of the deducted
 * payments.
 */
using System.Text;
using System.Text.Json;

namespace JalvaTec;

/// <summary>월말 일괄 세금계산서 — 한 달 기간의 거래처별 매출을 모아 앱 안 임시보관함에 작성한다.
/// 카드·현금영수증 수금은 세금 종류별 문서에서 차감하고, 확인이 필요한 수금은 보류한다</summary>
internal static class TaxInvoiceBatch
{
    /// <summary>
    /// Every batch memo starts with this prefix. IsBatchRecord recognises batch drafts by an
    /// ordinal prefix match, so the memo built in Create and CreateGrouped must keep it first.
    /// </summary>
    public const string MemoHead = "월말 일괄";

    public static bool IsBatchRecord(TaxInvoiceRecord r) => r.Memo.StartsWith(MemoHead, StringComparison.Ordinal);

    /// <summary>
    /// Uses the method that PaymentEditDialog.SplitMemo finds, unless it is the "(없음)" placeholder.
    /// Otherwise it takes the first token of the trimmed memo, NFKC-normalises it and upper-cases
    /// it. The result is "카드" only when that token has 1 to 8 characters and either contains "카드"
    /// or equals "CARD"; any other token gives an empty string. Example: full-width "ＣＡＲＤ 5000"
    /// normalises to "CARD" and gives "카드".
    /// </summary>
    public static string MethodOf(string memo)
    {
        var (method, _) = PaymentEditDialog.SplitMemo(memo);
        if (method != "(없음)") return method;
        // The split returns at most two pieces, so only the leading word is inspected. The
        // separators are tried as listed, so " · " is removed whole rather than leaving stray
        // spaces.
        var first = (memo.Trim().Split(new[] { " · ", "·", ":", "\t", " " }, 2, StringSplitOptions.None)[0]).Trim();
        var key = first.Normalize(NormalizationForm.FormKC).ToUpperInvariant();
        return key.Length is > 0 and <= 8 && (key.Contains("카드") || key == "CARD") ? "카드" : "";
    }

    /// <summary>
    /// Card and cash-receipt collections are deducted from invoices rather than invoiced again;
    /// every other method counts as an ordinary collection.
    /// </summary>
    public static bool IsNoInvoiceMethod(string memo)
    {
        var method = MethodOf(memo);
        return method is "카드" or "현금영수증";
    }

    /// <summary>
    /// Compares calendar year and month only. A range from the first to the last day of one month
    /// passes, while any range crossing a month end fails.
    /// </summary>
    public static bool OneMonth(DateTime from, DateTime to) => from.Year == to.Year && from.Month == to.Month;

    /// <summary>전자발행으로 함께 나갈 수 있는 받는 곳 정보입니다.</summary>
    private sealed record GroupRecipient(
        string Representative,
        string Address,
        string BusinessType,
        string BusinessItem,
        string Email,
        string Email2);

    /// <summary>
    /// Joins the main and detail address with a space and trims the result, so an empty detail
    /// leaves just the main address. Record equality then compares all six trimmed fields
    /// ordinally.
    /// </summary>
    private static GroupRecipient GroupRecipientOf(Partner p) => new(
        p.Representative.Trim(),
        (p.Address + " " + p.AddressDetail).Trim(),
        p.BusinessType.Trim(),
        p.BusinessItem.Trim(),
        p.Email.Trim(),
        p.Email2.Trim());

    /// <summary>화면에 보이지 않는 최종 확인용 구분값입니다. 같은 사업자번호의 다른 거래처 정보를 섞지 않는다</summary>
    internal static string GroupIdentity(Partner p) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
        JsonSerializer.SerializeToUtf8Bytes(new
        {
            Number = TaxInvoiceRules.Digits(p.BusinessNumber),
            Name = p.Name.Trim(),
            p.Kind,
            p.IsActive,
            Branch = p.SubBusinessNo.Trim(),
            Recipient = GroupRecipientOf(p)
        })));

    /// <summary>한 장으로 묶을 수 없는 이유를 버튼을 누르기 전에 보여줌</summary>
    internal static string? GroupingProblem(Partner first, Partner next)
    {
        // The checks run in a fixed order and return the first failing rule's message; null means
        // the two partner cards may share one invoice. First the business number must be valid,
        // and both numbers must match digit for digit.
        if (!TaxInvoiceRules.IsValidBizNo(first.BusinessNumber)
            || TaxInvoiceRules.Digits(first.BusinessNumber) != TaxInvoiceRules.Digits(next.BusinessNumber))
            return "사업자번호가 다릅니다.";
        // Branch numbers are compared after trimming, so a blank value on one side and a value on
        // the other side fails.
        if (first.SubBusinessNo.Trim() != next.SubBusinessNo.Trim())
            return "종사업장번호가 다르거나 한쪽에 없습니다.";
        // Even matching branch numbers stop grouping whenever they are not blank.
        if (!string.IsNullOrWhiteSpace(first.SubBusinessNo))
            return "전자발행에 종사업장번호를 함께 보낼 수 없어 이 카드들은 따로 작성합니다.";
        if (!first.IsActive || !next.IsActive || first.Kind != PartnerKind.Store || next.Kind != PartnerKind.Store)
            return "사용 중인 매출처 카드만 묶을 수 있습니다.";
        // Only the first card's recipient is checked for completeness. The equality test below
        // then requires the second card to carry the same data.
        var a = GroupRecipientOf(first);
        if (a.Representative.Length == 0 || a.Address.Length == 0 || (a.Email.Length == 0 && a.Email2.Length == 0))
            return "사업자번호 외에 받는 곳의 대표자·주소·메일도 확인해 주세요.";
        return a == GroupRecipientOf(next)
            ? null
            : "받는 곳의 대표자·주소·업태·종목·메일이 다릅니다.";
    }

    /// <summary>
    /// Dates are reduced to whole days so that time parts cannot drop entries dated on the boundary
    /// days.
    /// </summary>
    public static List<Row> Plan(AppDb db, DateTime from, DateTime to, DateTime today)
    {
        from = from.Date;
        to = to.Date;
        // Only a single-month query gets a fixed write date; wider ranges pass null to Build.
        var oneMonth = OneMonth(from, to);
        var rows = new List<Row>();
        foreach (var ledger in db.ReadTaxBatchLedger(from, to, today))
        {
            // A payment is "shown" when its date lies within the query range; receipts outside the
            // range can still appear through allocations.
            bool PaymentShown(PaymentRecord p) =>
                p.Date.Date >= from && p.Date.Date <= to;
            var partner = ledger.Partner;
            var sales = ledger.Transactions.OrderBy(t => t.Date).ThenBy(t => t.Id).ToList();
            // Keeps this partner's collections dated up to today, without the range limit and
            // excluding discounts. They are ordered by date and then id, so allocation and display
            // order stay stable.
            var receipts = ledger.Payments.Where(p => p.PartnerId == partner.Id && p.Kind == "수금"
                                                      && p.Date.Date <= today.Date && !PaymentKinds.IsDiscount(p.Memo))
                .OrderBy(p => p.Date).ThenBy(p => p.Id).ToList();
            // Sums in-range collections that are not card or cash-receipt payments. The value is
            // stored in the Row's OtherPaid field.
            var cardTotal = receipts.Where(PaymentShown).Where(p => !IsNoInvoiceMethod(p.Memo)).Sum(p => p.Amount);
            // Any sale already inside an invoice blocks the whole row (see the block chain below).
            var invoiced = db.GetInvoicedTransactionIds(sales.Select(t => t.Id));
            string block = "";
            var docs = new List<TaxInvoiceRules.Doc>();
            var exportErrors = new List<string>();
            // Groups the sales by calendar month, and each month is built separately.
            foreach (var dayGroup in sales.GroupBy(t => new { t.Date.Year, t.Date.Month }))
            {
                var day = dayGroup.ToList();
                // Example: the query covers one whole month and today is the 20th, so the write
                // date is the 20th. If a sale in the group is dated after it, the next line clears
                // the date to null. A null write date compares false and stays null.
                var writeDate = oneMonth ? (to > today.Date ? today.Date : to) : (DateTime?)null;
                if (writeDate < day.Max(t => t.Date).Date) writeDate = null;
                var plan = Build(ledger, day, writeDate, today);
                docs.AddRange(plan.Docs);
                exportErrors.AddRange(plan.Errors);
            }
            // Exempt businesses get one tax-free document per month (see MergeExempt).
            if (ledger.ExemptBusiness)
                docs = MergeExempt(docs);
            var total = Math.Round(docs.Sum(d => d.Total), 0, MidpointRounding.AwayFromZero);
            // Only one block reason is kept, in this priority: ledger block, already invoiced,
            // build error, nothing to issue, then partner data problems.
            if (ledger.SourceBlock.Length > 0) block = ledger.SourceBlock;
            else if (invoiced.Count > 0) block = $"기간 거래 {invoiced.Count}건이 이미 세금계산서에 들어 있음";
            else if (exportErrors.Count > 0) block = exportErrors[0];
            else if (docs.Count == 0 || total <= 0) block = "발행할 매출 금액이 없음";
            else
            {
                // Anonymous walk-in sales are counted by their memo marker, but they block only
                // the partner whose name is "현금 손님".
                var anonymous = sales.Count(t => t.Memo.Contains("거래처 미지정(즉판)", StringComparison.Ordinal));
                if (partner.Name == "현금 손님" && anonymous > 0)
                    block = $"⚠ 거래처 미지정 즉판 {anonymous}건 포함 — 원장이나 앱 [내역]에서 거래처를 지정해 주세요";
                else if (!TaxInvoiceRules.IsValidBizNo(partner.BusinessNumber))
                    block = TaxInvoiceRules.Digits(partner.BusinessNumber).Length == 0
                        ? "사업자번호 없음 — 거래처 정보에 넣어 주세요"
                        : "사업자번호가 틀림 — 거래처 정보 확인";
                else if (partner.Representative.Trim().Length == 0)
                    block = "대표자 이름 없음 — 거래처 정보에 넣어 주세요";
            }
            // 국세청에 없다고 확인한 사업자번호엔 "!"로 표시해둠 — 보내기 전에 여기서 미리 막는다.
            var cached = db.GetSetting("bizcheck." + TaxInvoiceRules.Digits(partner.BusinessNumber), "");
            // The cached value must contain a '|' after at least one character, and the text after
            // it must start with '!'. Only then does it set a block, and only when no other block
            // was found.
            var bar = cached.IndexOf('|');
            if (block.Length == 0 && bar > 0 && cached[(bar + 1)..].StartsWith('!'))
                block = "국세청 확인: " + cached[(bar + 1)..].TrimStart('!');

            var (applied, held) = AllocateCards(ledger, sales, docs, receipts, from, to, today);
            var cardAmount = applied.Sum(a => a.Amount);
            // Applied and held payments are listed even when dated outside the range, so the row
            // shows every payment the allocation touched.
            var shown = applied.Select(a => a.PaymentId).Concat(held.Keys).ToHashSet();
            var payShown = receipts.Where(p => PaymentShown(p) || shown.Contains(p.Id)).ToList();
            var warn = new List<string>();
            if (held.Count > 0)
            {
                var heldAmount = payShown.Where(p => held.ContainsKey(p.Id)).Sum(p => p.Amount);
                warn.Add($"카드·현금영수증 차감 보류 {held.Count}건 {UiHelpers.Money(heldAmount)}원");
            }
            // Warns when the automatically applied card amount covers the whole invoice total.
            if (cardAmount > 0 && cardAmount >= total) warn.Add("카드로 다 받음");
            if (partner.Email.Trim().Length == 0 && partner.Email2.Trim().Length == 0) warn.Add("받는 메일 없음");
            rows.Add(new Row(partner, sales, docs, total, cardAmount, cardTotal, block, warn, from, to, payShown,
                applied, held, ledger.Snapshot));
        }
        // Rows are sorted by partner name with the current culture's collation.
        return rows.OrderBy(r => r.Partner.Name, StringComparer.CurrentCulture).ToList();
    }

    /// <summary>
    /// Builds with VAT-inclusive amounts, an empty exclusion set and products looked up from the
    /// ledger. A missing product id becomes the default value.
    /// </summary>
    private static TaxInvoiceRules.Plan Build(
        AppDb.TaxBatchLedger source,
        IReadOnlyList<TransactionDraft> sales,
        DateTime? writeDate,
        DateTime today)
        => TaxInvoiceRules.BuildMonthly(
            sales,
            id => source.Products.GetValueOrDefault(id),
            includesVat: true,
            writeDate,
            today,
            new HashSet<long>(),
            id => source.LineVats[id]);

    /// <summary>
    /// Year, month and type name identify one document slot. AllocateCards maps each key to its
    /// index in the row's documents.
    /// </summary>
    private static (int Year, int Month, string Kind) DocumentKey(TaxInvoiceRules.Doc d) => (d.WriteDate.Year, d.WriteDate.Month, d.TypeName);

    /// <summary>카드 수금의 문서별 차감액과 보류 이유를 따로 만든다</summary>
    private static (List<CardAllocation> Applied, Dictionary<long, string> Held) AllocateCards(
        AppDb.TaxBatchLedger source,
        List<TransactionDraft> sales,
        List<TaxInvoiceRules.Doc> docs,
        List<PaymentRecord> receipts,
        DateTime from,
        DateTime to,
        DateTime today)
    {
        // Allocations and held reasons are built separately. A payment id that ends up in doubt
        // never keeps an allocation, because the excess step removes any late conflict.
        var applied = new List<CardAllocation>();
        var doubt = new Dictionary<long, string>();
        // Only positive card or cash-receipt collections are allocated. Other receipts matter only
        // because they use up sale balances.
        var cards = receipts.Where(p =>
            p.Amount > 0 && IsNoInvoiceMethod(p.Memo)).ToList();
        if (cards.Count == 0) return (applied, doubt);

        var groups = docs.Select((d, i) => (Key: DocumentKey(d), Index: i)).ToDictionary(x => x.Key, x => x.Index);
        // Groups every transaction-linked receipt, of any method, by sale, so each sale's
        // remaining balance accounts for what was already collected against it.
        var linkedReceipts = receipts.Where(p => p.TransactionId > 0).ToLookup(p => p.TransactionId);
        // A null balance means the sale could not be split cleanly, and cards linked to it are
        // held later.
        var saleBalances = sales.ToDictionary(t => t.Id, t => SaleBalanceOf(source, t, groups, linkedReceipts[t.Id], today));
        foreach (var c in cards)
        {
            // The first pass records hold reasons in priority order: already used elsewhere, a
            // non-whole won amount, then missing links.
            if (source.UsedPaymentIds.Contains(c.Id))
            {
                doubt[c.Id] = "이미 다른 문서에 차감됨";
                continue;
            }
            // Decimal.Truncate flags fractions, for example 1000.5 is held while 1000 passes.
            if (c.Amount != decimal.Truncate(c.Amount))
            {
                doubt[c.Id] = "원 단위 수금액 확인 필요";
                continue;
            }
            // A card linked to a sale outside this query, or an unlinked card without a payment
            // period, cannot be placed.
            if (c.TransactionId > 0 && !saleBalances.ContainsKey(c.TransactionId))
                doubt[c.Id] = "이번 조회의 매출 전표가 아님";
            else if (c.TransactionId <= 0 && !source.PaymentPeriods.ContainsKey(c.Id))
                doubt[c.Id] = "매출 전표·결제 기간 연결 없음";
        }
        foreach (var group in cards.Where(p => p.TransactionId > 0 && !doubt.ContainsKey(p.Id))
                                   .GroupBy(p => p.TransactionId))
        {
            var balance = saleBalances[group.Key];
            if (balance == null)
            {
                foreach (var item in group) doubt[item.Id] = "전표 금액·결제 또는 환불 확인 필요";
                continue;
            }
            // With a single slot, every card on the sale goes there at its full amount.
            if (balance.Parts.Count == 1)
            {
                foreach (var item in group)
                    applied.Add(new CardAllocation(item.Id, balance.Parts[0].DocumentIndex, item.Amount));
                continue;
            }
            // A sale spread over several slots is split only when exactly one card equals its
            // gross. Example: gross 11000 split into 8000 and 3000 slots, so one 11000 card gives
            // 8000 and 3000 allocations. Two cards of 5000 and 6000 are held.
            if (group.Count() == 1 && group.First().Amount == balance.Gross)
            {
                foreach (var part in balance.Parts)
                    applied.Add(new CardAllocation(group.First().Id, part.DocumentIndex, part.Amount));
                continue;
            }
            foreach (var item in group) doubt[item.Id] = "한 전표의 과세·면세 수금 구분 필요";
        }

        var periodCards = cards.Where(p => p.TransactionId <= 0 && !doubt.ContainsKey(p.Id))
            .Select(p => p.Id).ToHashSet();
        if (periodCards.Count > 0)
        {
            // Takes the unlinked non-zero receipts that have a period, groups them by period and
            // sorts them by start. Non-card receipts are included because they also consume sale
            // balances.
            var periods = receipts
                .Where(p => p.TransactionId <= 0 && p.Amount != decimal.Zero
                            && source.PaymentPeriods.ContainsKey(p.Id))
                .GroupBy(p => source.PaymentPeriods[p.Id]).OrderBy(g => g.Key.From).ToList();
            // Overlapping periods are chained while the next start does not pass the furthest end
            // so far. Example: days 1–10, 5–15 and 16–20 give the chain 1–15, then a new chain
            // starting at 16.
            for (var start = 0; start < periods.Count;)
            {
                var end = start + 1;
                var limit = periods[start].Key.To;
                while (end < periods.Count && periods[end].Key.From <= limit)
                    if (periods[end++].Key.To > limit) limit = periods[end - 1].Key.To;
                var chainPeriods = periods.GetRange(start, end - start);
                var chainCards = chainPeriods.SelectMany(g => g)
                    .Where(p => periodCards.Contains(p.Id)).ToList();
                start = end;
                // A chain without pending cards is skipped, and start has already moved past it.
                if (chainCards.Count == 0) continue;
                // A chain either succeeds completely or every card in it is held with the same
                // reason.
                string? chainProblem = ApplyPeriodCards(chainPeriods, periodCards, sales, saleBalances, from, to, applied);
                if (chainProblem != null)
                    foreach (var card in chainCards) doubt[card.Id] = chainProblem;
            }
        }

        // If a slot's allocations exceed that document's total, every payment in the slot is held.
        // All of its allocations are removed, including its shares in other slots.
        var excess = applied.GroupBy(a => a.DocumentIndex).Where(g => g.Sum(a => a.Amount) > docs[g.Key].Total)
            .SelectMany(g => g.Select(a => a.PaymentId)).ToHashSet();
        foreach (var id in excess) doubt[id] = "차감액이 해당 세금 종류의 발행액을 넘음";
        applied.RemoveAll(a => excess.Contains(a.PaymentId));
        return (applied, doubt);
    }

    private static string? ApplyPeriodCards(
        List<IGrouping<PayDcPeriod, PaymentRecord>> periods,
        HashSet<long> periodCards,
        List<TransactionDraft> sales,
        Dictionary<long, SaleBalance?> balances,
        DateTime from,
        DateTime to,
        List<CardAllocation> applied)
    {
        // The whole chain must lie inside the query range and may not contain refunds, otherwise
        // the balances cannot be checked.
        if (periods.Any(g => g.Key.From < from || g.Key.To > to))
            return "겹치는 결제 대상 기간이 이번 조회에 모두 들어오지 않음";
        if (periods.SelectMany(g => g).Any(p => p.Amount < decimal.Zero))
            return "결제 대상 기간에 환불·음수 수금이 있음";
        // Allocations collect locally and reach the shared list only after every period passes.
        var chain = new List<CardAllocation>();
        // Periods are processed by end date, and for equal ends the one starting earlier comes
        // first.
        foreach (var period in periods
                     .OrderBy(g => g.Key.To).ThenByDescending(g => g.Key.From))
        {
            var balanceList = sales.Where(t => t.Date.Date >= period.Key.From
                                         && t.Date.Date <= period.Key.To)
                .Select(t => balances[t.Id]).ToList();
            // A null balance drops out here, so the count comparison below detects it.
            var usableBalances = balanceList.OfType<SaleBalance>().ToList();
            var available = period.Sum(p => p.Amount);
            // The period's receipts may not exceed the remaining balance of the sales dated inside
            // it.
            if (balanceList.Count != usableBalances.Count || usableBalances.Sum(b => b.Available) < available)
                return "결제 기간의 수금 합계·남은 매출 확인 필요";
            var cards = period.Where(p => periodCards.Contains(p.Id)).ToList();
            if (cards.Count > 0)
            {
                // Item1 is the document index. All sales in the period must fall in one slot, and
                // every card then goes there at its full amount.
                var taxSlots = usableBalances.SelectMany(b => b.Parts).Select(p => p.Item1).Distinct().ToList();
                if (taxSlots.Count != 1) return "결제 기간의 과세·면세 수금 구분 필요";
                foreach (var card in cards)
                    chain.Add(new CardAllocation(card.Id, taxSlots[0], card.Amount));
            }
            // Balances are used up greedily in sale order, and the reduced values carry into later
            // periods. Example: available 5000 and 8000 with a period total of 9000 leaves 0 and
            // 4000.
            foreach (var b in usableBalances)
            {
                var part = Math.Min(b.Available, available);
                b.Available -= part;
                available -= part;
                if (available == 0) break;
            }
        }
        applied.AddRange(chain);
        return null;
    }

    private static SaleBalance? SaleBalanceOf(
        AppDb.TaxBatchLedger source,
        TransactionDraft sale,
        Dictionary<(int, int, string), int> groups,
        IEnumerable<PaymentRecord> receipts,
        DateTime today)
    {
        // Rebuilds documents for this one sale without a write date, merging them for exempt
        // businesses so the slots match the row's documents.
        var plan = Build(source, new[] { sale }, null, today);
        var docs = source.ExemptBusiness ? MergeExempt(plan.Docs) : plan.Docs;
        var gross = Math.Round(sale.Lines.Sum(l => l.Amount), 0, MidpointRounding.AwayFromZero);
        var used = receipts.Sum(p => p.Amount);
        // The sale is rejected if the build had errors, the gross is not positive, or the gross
        // differs from the document total. It is also rejected if linked receipts exceed the gross
        // or include negatives, or if any document is empty or has no matching slot.
        if (plan.Errors.Count > 0 || gross <= 0 || gross != docs.Sum(d => d.Total) || used > gross
            || receipts.Any(p => p.Amount < 0)
            || docs.Any(d => d.Total <= 0 || !groups.ContainsKey(DocumentKey(d))))
            return null;
        // Example: gross 11000 with 3000 already collected gives 8000 available.
        return new SaleBalance(docs.Select(d => (groups[DocumentKey(d)], d.Total)).ToList(),
                               gross, gross - used);
    }

    /// <summary>
    /// Available is mutable because ApplyPeriodCards reduces it while walking the periods.
    /// </summary>
    private sealed class SaleBalance(List<(int DocumentIndex, decimal Amount)> parts, decimal gross, decimal available)
    {
        public List<(int DocumentIndex, decimal Amount)> Parts { get; } = parts;
        public decimal Gross { get; } = gross;
        public decimal Available { get; set; } = available;
    }

    /// <summary>면세사업자의 문서는 부가세를 공급가액에 넣고 같은 달의 장을 면세 한 장으로 합친다</summary>
    internal static List<TaxInvoiceRules.Doc> MergeExempt(List<TaxInvoiceRules.Doc> docs)
    {
        // Documents are returned unchanged when there are none or when none is taxable.
        if (docs.Count == 0 || docs.All(d => !d.Taxable)) return docs;
        return docs.GroupBy(d => (d.WriteDate.Year, d.WriteDate.Month))
            .Select(g =>
            {
                var rows = g.ToList();
                // Tax is folded into supply, and the unit price is recomputed from the new supply.
                // Example: 10000 + 1000 for quantity 4 gives price 2750; a quantity of 0 keeps the
                // whole amount as the price.
                var items = rows.SelectMany(d => d.Items)
                    .Select(i => i with { Supply = i.Supply + i.Tax, Tax = 0, Price = i.Qty != 0 ? Math.Round((i.Supply + i.Tax) / i.Qty, 0) : i.Supply + i.Tax })
                    .ToList();
                return new TaxInvoiceRules.Doc(false, rows[0].WriteDate, items, rows.Sum(d => d.Total), 0,
                    rows.SelectMany(d => d.TransactionIds).Distinct().ToList(), false);
            })
            .ToList();
    }

    /// <summary>발행 금액에 맞춰 문서별 금액을 줄이고, 줄인 문서는 한 줄 품목으로 바꾼다</summary>
    public static List<TaxInvoiceRules.Doc> Apply(Row row, decimal target)
    {
        // The target is rounded to whole won and must lie between 0 and the sales total; the exact
        // total returns the documents untouched.
        target = Math.Round(target, 0, MidpointRounding.AwayFromZero);
        if (target < 0 || target > row.Sales) throw new InvalidOperationException("발행 금액은 0원부터 매출 합계 안에서 입력해 주세요.");
        if (target == row.Sales) return row.Docs;
        // Card allocations are subtracted from each document's base only when the target permits
        // automatic deduction (see AutomaticCardAmount).
        var deduct = row.AutomaticCardAmount(target) > 0;
        var deductByDoc = deduct ? row.AppliedCards.ToLookup(a => a.DocumentIndex) : null;
        var rows = row.Docs.Select((d, i) => d.Total - (deductByDoc == null ? 0 : deductByDoc[i].Sum(a => a.Amount))).ToArray();
        var remaining = rows.Sum();
        // The shortfall is spread over the bases in proportion, and the clamp forces the last
        // documents to absorb whatever remains. Example: bases 8000 and 3000 with target 5500 give
        // a deficit of 5500, so dues of 4000 and 1500 leave 4000 and 1500.
        var deficit = remaining - target;
        var result = new List<TaxInvoiceRules.Doc>();
        for (var index = 0; index < row.Docs.Count; index++)
        {
            var doc = row.Docs[index];
            var baseAmount = rows[index];
            // A base that cards fully cover produces no document.
            if (baseAmount <= 0) continue;
            remaining -= baseAmount;
            var due = Math.Round(deficit * baseAmount / (baseAmount + remaining), 0, MidpointRounding.AwayFromZero);
            due = Math.Clamp(due, Math.Max(0, deficit - remaining), Math.Min(deficit, baseAmount));
            deficit -= due;
            var deducted = baseAmount - due;
            if (deducted <= 0) continue;
            if (doc.Total == deducted) result.Add(doc);
            else
            {
                decimal supply;
                decimal tax;
                // Exempt and zero-rated documents keep the whole amount as supply; taxable ones
                // split VAT out of the reduced amount.
                if (!doc.Taxable || doc.ZeroRated)
                {
                    supply = deducted;
                    tax = 0;
                }
                else
                {
                    (supply, tax) = TaxInvoiceRules.Split(deducted, true, true);
                }
                // The suffix marks documents whose base was already reduced by card allocations.
                var suffix = baseAmount < doc.Total ? " (카드결제분 제외)" : "";
                var item = new TaxInvoiceItem(doc.WriteDate.ToString("MMdd"), $"{doc.WriteDate.Month}월 공급분{suffix}", "", "",
                    1, supply, supply, tax, "", 0);
                result.Add(doc with { Items = [item], Supply = supply, Tax = tax });
            }
        }
        return result;
    }

    public static List<long> Create(AppDb db, Row row, decimal target)
    {
        // Rejects ranges wider than one month and blocked rows before anything is built.
        if (!OneMonth(row.From, row.To)) throw new InvalidOperationException("한 달 안의 기간만 임시보관함에 만들 수 있습니다.");
        if (row.Block.Length > 0) throw new InvalidOperationException(row.Block + " 다시 조회해 주세요.");
        var docs = Apply(row, target).Select(OneLine).ToList();
        var deduct = row.AutomaticCardAmount(target);
        // Payment ids are recorded as used only when the automatic card deduction applies to this
        // target.
        var card = deduct > 0 ? row.AppliedCards.Select(a => a.PaymentId).Distinct().ToList() : [];
        var memo = $"{MemoHead} {row.From:yyyy-MM-dd}~{row.To:MM-dd} · 거래 {row.Txs.Count}건" +
                   (target != row.Sales ? $" · 매출 {UiHelpers.Money(row.Sales)}원 중 {UiHelpers.Money(row.Sales - target)}원 뺌" + (deduct > 0 ? "(카드 수금 " + UiHelpers.Money(deduct) + "원)" : "") : "");
        // An empty result writes nothing and returns an empty list.
        if (docs.Count == 0) return [];
        var drafts = docs.Select(d => FixedDraft(d, row.Partner, memo, PartnerIssuers.KeyOf(db, row.Partner.Id))).ToList();
        return db.CreateFixedDraftInvoices(drafts, row.Txs.Select(t => t.Id).ToList(), row.Snapshot, card);
    }

    internal static List<long> CreateGrouped(AppDb db, IReadOnlyList<(Row Row, decimal Target)> selected)
    {
        // At least two distinct partners are required, all queried over the same single month.
        if (selected.Count < 2 || selected.Select(x => x.Row.Partner.Id).Distinct().Count() != selected.Count)
            throw new InvalidOperationException("묶을 거래처를 두 곳 이상 선택해 주세요.");
        var first = selected[0].Row;
        if (!OneMonth(first.From, first.To) || selected.Any(x => x.Row.From != first.From || x.Row.To != first.To))
            throw new InvalidOperationException("같은 달 안의 같은 조회 기간만 묶을 수 있습니다.");
        // Blocked rows and non-positive targets are rejected. Every partner is checked against the
        // first one with GroupingProblem, and all must share one issuer key.
        if (selected.Any(x => x.Row.Block.Length > 0 || x.Target <= 0))
            throw new InvalidOperationException("선택한 거래처의 발행 금액을 확인해 주세요.");
        foreach (var (row, _) in selected.Skip(1))
            if (GroupingProblem(first.Partner, row.Partner) is { } problem)
                throw new InvalidOperationException(problem);
        if (selected.Select(x => PartnerIssuers.KeyOf(db, x.Row.Partner.Id)).Distinct().Count() > 1)
            throw new InvalidOperationException("거래처 카드의 발행 사업자가 달라 한 장으로 묶을 수 없습니다.");

        // Each partner's documents are scaled separately, then merged by slot key. The merged
        // document keeps the first document's fields while items, supply, tax and transaction ids
        // are combined.
        var docs = selected
            .SelectMany(x => Apply(x.Row, x.Target))
            .GroupBy(DocumentKey)
            .Select(group =>
            {
                var items = group.SelectMany(d => d.Items).ToList();
                var first = group.First();
                // More than 99 items keep the first 98 plus one summary item holding the rest's
                // supply and tax. Example: 120 items give 98 plus one summary of 22.
                if (items.Count > 99)
                {
                    var rest = items.Skip(98).ToList();
                    items.RemoveRange(98, items.Count - 98);
                    items.Add(new TaxInvoiceItem(first.WriteDate.ToString("MMdd"), $"기타 {rest.Count}품목", "", "",
                        0, 0, rest.Sum(i => i.Supply), rest.Sum(i => i.Tax), "", 0));
                }
                return first with
                {
                    Items = items,
                    Supply = group.Sum(d => d.Supply),
                    Tax = group.Sum(d => d.Tax),
                    TransactionIds = group.SelectMany(d => d.TransactionIds).Distinct().ToList()
                };
            })
            .Select(OneLine)
            .ToList();
        var sales = selected.SelectMany(x => x.Row.Txs).Select(t => t.Id).ToList();
        var card = selected.Where(x => x.Row.AutomaticCardAmount(x.Target) > 0)
            .SelectMany(x => x.Row.AppliedCards).Select(a => a.PaymentId).Distinct().ToList();
        // Each member's snapshot and identity hash are passed along so the store can tie the
        // drafts to the exact partner data.
        var members = selected.Select(x => new AppDb.TaxBatchGroupPart(x.Row.Snapshot, GroupIdentity(x.Row.Partner)))
            .ToList();
        var memo = $"{MemoHead} {first.From:yyyy-MM-dd}~{first.To:MM-dd} · 같은 사업자 {selected.Count}곳 묶음 · 거래 {sales.Count}건" +
                   (card.Count > 0 ? " · 카드 수금 " + UiHelpers.Money(selected.Sum(x => x.Row.AutomaticCardAmount(x.Target))) + "원 차감" : "");
        // Every draft is addressed to the first partner and uses its issuer key.
        var drafts = docs.Select(d => FixedDraft(d, first.Partner, memo, PartnerIssuers.KeyOf(db, first.Partner.Id))).ToList();
        return db.CreateFixedDraftInvoices(drafts, sales, first.Snapshot, card, members);
    }

    internal static TaxInvoiceRules.Doc OneLine(TaxInvoiceRules.Doc d)
    {
        // Documents with no items, or with a single item of non-zero supply, are returned as they
        // are.
        if (d.Items.Count <= 1 && d.Items.All(i => i.Supply != 0)) return d;
        var largest = d.Items.Where(i => i.Supply != 0).OrderByDescending(i => i.Supply).FirstOrDefault()?.Name
                      ?? d.Items.FirstOrDefault()?.Name ?? "공급분";
        // Example: three items with non-zero supply, where "A" is the largest, give the title "A 외
        // 2건". The single line carries the document's supply and tax.
        var title = d.Items.Count(i => i.Supply != 0) > 1
            ? $"{largest} 외 {d.Items.Count(i => i.Supply != 0) - 1}건" : largest;
        var item = new TaxInvoiceItem(d.WriteDate.ToString("MMdd"), title, "", "", 1, d.Supply, d.Supply, d.Tax, "", 0);
        return d with { Items = [item] };
    }

    /// <summary>임시보관함에 넣을 작성 상태의 매출 세금계산서 기록과 그 거래 번호</summary>
    private static (TaxInvoiceRecord Record, IReadOnlyCollection<long> TransactionIds) FixedDraft(
        TaxInvoiceRules.Doc doc, Partner partner, string memo, string ownCorp) =>
        (new TaxInvoiceRecord(0, doc.WriteDate, "매출", partner.Name, partner.BusinessNumber,
            doc.Supply, doc.Tax, "작성", memo, "", false, false,
            JsonSerializer.Serialize(doc.Items), "청구", doc.TypeName, "", partner.Id, 0, "", "", ownCorp, ""), doc.TransactionIds);

    /// <summary>거래처 한 곳의 일괄 발행 조회 결과 — 매출·차감·보류와 발행 기준</summary>
    internal sealed record Row(Partner Partner, List<TransactionDraft> Txs, List<TaxInvoiceRules.Doc> Docs, decimal Sales,
        decimal Card, decimal OtherPaid, string Block, List<string> Warns, DateTime From, DateTime To, List<PaymentRecord> Pays,
        List<CardAllocation> AppliedCards, IReadOnlyDictionary<long, string> HeldCards, AppDb.TaxBatchSnapshot Snapshot)
    {
        /// <summary>
        /// Example: Sales 11000 and Card 3000 give a default of 8000.
        /// </summary>
        public decimal DefaultTarget => Math.Max(0, Sales - Card);
        /// <summary>
        /// A target of 8000 or less counts the 3000 card amount, while 9000 counts nothing, so no
        /// payment is marked as used.
        /// </summary>
        public decimal AutomaticCardAmount(decimal target) => target <= DefaultTarget ? Card : 0;
    }

    /// <summary>문서 슬롯에 채운 카드의 차감액</summary>
    internal sealed record CardAllocation(long PaymentId, int DocumentIndex, decimal Amount);
}
