/*
 * Builds modified tax invoice documents from an original record according to a numbered modify
 * reason, and works out how much of the original is still open after earlier returns. Build checks
 * the reason, the dates and the original's status, then produces one of three kinds of lines: a
 * full negative copy of the original lines, a partial negative return (code 3) limited by
 * Remaining's per-line balance, or a single difference line (code 2). Remaining goes through
 * earlier modifications and subtracts return rows, which it ties to original lines through
 * FindOriginalLine. Problems are collected as messages instead of being thrown.
 */
namespace JalvaTec;

internal static class TaxInvoiceModifyRules
{
    /// <summary>수정 사유별로 다른 것은 ① 작성일자 ② 수정분에 적는 항목 뿐 — 한쪽씩 판단한다.</summary>
    public static Reason Get(int code) => Reasons.First(r => r.Code == code);

    /// <summary>처음 작성과 이미 이어진 반품을 합해 당초 문서에 남은 것.</summary>
    internal static ReturnBalance Remaining(TaxInvoiceRecord original,
        IEnumerable<TaxInvoiceRecord> history)
    {
        var originalItems = TaxInvoiceItems.Parse(original.ItemsJson);
        var items = originalItems
            .Select(i => new ItemBalance(i.Qty, i.Supply, i.Tax)).ToArray();
        var supply = original.SupplyAmount;
        var tax = original.TaxAmount;
        // Hold captures items, supply and tax, so a failure returns the balance as it stood at
        // that point with a non-empty Error. Callers should treat a non-empty Error as an invalid
        // balance.
        ReturnBalance Hold(string message) => new(items, supply, tax, message);

        if (originalItems.Count == 0)
            return Hold("당초 품목·수량 기록을 확인한 뒤 반품을 작성해 주세요.");
        if (supply <= 0 || tax < 0)
            return Hold("당초 공급가액과 세액을 확인한 뒤 반품을 작성해 주세요.");

        foreach (var item in history)
        {
            if (TaxInvoiceRules.Digits(item.BusinessNumber) !=
                    TaxInvoiceRules.Digits(original.BusinessNumber)
                || item.TaxType != original.TaxType)
                return Hold("이전 수정분의 받는 사업자나 세금 종류를 확인해 주세요.");
            // Any earlier full negation (codes 4, 1, 6) already cancels the whole original, so no
            // further return is computed.
            if (item.ModifyCode is 4 or 1 or 6)
                return Hold("당초 문서 전체를 수정한 기록이 있습니다. 기존 수정분을 확인해 주세요.");
            if (item.ModifyCode is not (3 or 2))
                return Hold("당초 문서에 사유를 확인할 수 없는 수정분이 있습니다.");

            // Only negative amounts lower the balance; positive code 2 increases are ignored. For
            // example, supply 100000 with an earlier −5000 leaves 95000, but an earlier +5000
            // leaves 100000.
            supply += Math.Min(0, item.SupplyAmount);
            tax += Math.Min(0, item.TaxAmount);
            if (supply < 0 || tax < 0)
                return Hold("이전 수정분의 합계가 당초 공급가액 또는 세액을 넘습니다.");

            // Code 2 changes only affect document totals, not the per-line quantities.
            if (item.ModifyCode != 3) continue;
            var previous = TaxInvoiceItems.Parse(item.ItemsJson);
            // A return's rows must sum exactly to its document totals, otherwise its per-line
            // split can't be trusted.
            if (previous.Count == 0 || previous.Sum(i => i.Supply) != item.SupplyAmount
                || previous.Sum(i => i.Tax) != item.TaxAmount)
                return Hold("이전 반품의 품목별 금액과 문서 합계가 맞는지 확인해 주세요.");
            foreach (var row in previous)
            {
                int index = FindOriginalLine(originalItems, row);
                // Each return row must have a negative quantity and non-positive amounts and must
                // map to one original line.
                if (index < 0 || row.Qty >= 0 || row.Supply > 0 || row.Tax > 0)
                    return Hold("이전 반품이 어느 당초 품목인지 확인해 주세요.");
                var left = items[index];
                items[index] = new ItemBalance(left.Quantity + row.Qty, left.Supply + row.Supply,
                    left.Tax + row.Tax);
                if (items[index].Quantity < 0 || items[index].Supply < 0 || items[index].Tax < 0)
                    return Hold("이전 반품이 당초 품목의 수량, 공급가액 또는 세액을 넘습니다.");
            }
        }

        return new(items, supply, tax);
    }

    /// <summary>기존 문서에는 새 줄 번호가 없으므로 같은 품목의 조합이 하나일 때만 자동으로 맞춘다.</summary>
    internal static int FindOriginalLine(
        IReadOnlyList<TaxInvoiceItem> originals, TaxInvoiceItem item)
    {
        bool SameItem(TaxInvoiceItem source) =>
            source.Name == item.Name && source.Spec == item.Spec
            && source.Unit == item.Unit && source.Price == item.Price;
        // OriginalLine is 1-based and 0 means unset. An explicit line number is still rejected if
        // that line's name, spec, unit or price differs.
        if (item.OriginalLine != 0)
        {
            int target = item.OriginalLine - 1;
            return target >= 0 && target < originals.Count && SameItem(originals[target])
                ? target : -1;
        }
        // Without a line number, a match is made only when exactly one original line has the same
        // name, spec, unit and price; none or several give −1.
        int match = -1;
        for (int index = 0; index < originals.Count; index++)
        {
            if (!SameItem(originals[index])) continue;
            if (match >= 0) return -1; // 같은 품목이 여러 줄이면 묻기 전까지 붙이지 않는다.
            match = index;
        }
        return match;
    }

    /// <summary>수정분은 당초 문서의 줄을 마이너스(−)로 되받치기한 것 — 동기에는 원본의 품목을 쓴다.</summary>
    public static (TaxInvoiceRules.Doc? Doc, List<string> Problems) Build(
        TaxInvoiceRecord org, int code, DateTime writeDate, DateTime today,
        IReadOnlyList<decimal>? returnQty = null, decimal delta = 0m,
        ReturnBalance? returnBalance = null)
    {
        var problems = new List<string>();
        var reason = Reasons.FirstOrDefault(r => r.Code == code);
        if (reason is null) return (null, ["지원하지 않는 수정 사유입니다."]);

        // Only an original document with a management key that is not itself a modification can be
        // modified.
        if (org.MgtKey.Length == 0 || org.ModifyCode != 0)
            problems.Add("전자발행한 당초 세금계산서만 수정할 수 있습니다.");
        var d = writeDate.Date;
        if (d > today.Date) problems.Add("작성일자가 오늘보다 뒤입니다.");
        // Reasons flagged OriginalDate must use the original issue date; the others must be on or
        // after it.
        if (reason.OriginalDate && d != org.IssueDate.Date)
            problems.Add($"{reason.Name}은(는) 당초 작성일자({org.IssueDate:yyyy-MM-dd})로 발행합니다.");
        if (!reason.OriginalDate && d < org.IssueDate.Date)
            problems.Add($"{reason.Name}의 작성일자는 당초 작성일자({org.IssueDate:yyyy-MM-dd}) 이후여야 합니다.");

        // 면세 documents carry no VAT, and 영세 ones carry VAT at zero, so withTax is false for both
        // and return or change lines get tax 0.
        bool vat = org.TaxType != "면세", withTax = vat && org.TaxType != "영세";
        var original = TaxInvoiceItems.Parse(org.ItemsJson);
        // The fallback line has quantity 1 and the document totals, so a full negation or return
        // still has one line to work on.
        if (original.Count == 0) // 항목을 안 적어둔 건은 합계 한 줄로
            original = [new TaxInvoiceItem(org.IssueDate.ToString("MMdd"), "당초 공급분",
                "", "", 1, org.SupplyAmount, org.SupplyAmount, org.TaxAmount)];

        string md = d.ToString("MMdd");
        var items = new List<TaxInvoiceItem>();
        if (reason.FullNegative)
            items.AddRange(original.Select(i => i with
            { MonthDay = md, Qty = -i.Qty, Supply = -i.Supply, Tax = -i.Tax }));
        else if (code == 3)
        {
            // With no balance supplied, only the original itself is counted and no earlier
            // modifications are subtracted.
            var remaining = returnBalance ?? Remaining(org, []);
            if (remaining.Error.Length > 0)
                return (null, [..problems, remaining.Error]);
            for (int i = 0; i < original.Count; i++)
            {
                // returnQty runs parallel to the original lines; missing entries or entries of
                // zero or less are skipped.
                decimal q = returnQty is not null && i < returnQty.Count ? returnQty[i] : 0;
                if (q <= 0) continue;
                var it = original[i];

                if (it.Qty <= 0 || it.Supply < 0 || it.Tax < 0)
                {
                    problems.Add($"'{it.Name}' 품목의 당초 수량과 금액을 확인해 주세요.");
                    continue;
                }
                if (q > it.Qty)
                    problems.Add($"'{it.Name}' 반품 수량({q:0.##})이 당초 수량({it.Qty:0.##})보다 많습니다.");
                else
                {
                    var left = remaining.Items[i];
                    if (q > left.Quantity)
                    {
                        problems.Add($"'{it.Name}'의 반품 가능 수량은 {left.Quantity:0.##}입니다.");
                        continue;
                    }
                    decimal ratio = q / it.Qty;
                    // Returning exactly the remaining quantity takes the remaining amounts, so
                    // rounding leftovers are cleared. Otherwise the amount is prorated and rounded
                    // half away from zero. Example: Qty 3, supply 10000, return 1 gives 3333,
                    // which leaves 6667; a later return of 2 takes 6667.
                    decimal amount = q == left.Quantity ? left.Supply
                        : Math.Round(it.Supply * ratio, 0, MidpointRounding.AwayFromZero);
                    decimal taxAmount = !withTax ? 0 : q == left.Quantity ? left.Tax
                        : Math.Round(it.Tax * ratio, 0, MidpointRounding.AwayFromZero);
                    if (amount > left.Supply || taxAmount > left.Tax
                        || q == left.Quantity && (amount != left.Supply || taxAmount != left.Tax))
                        problems.Add($"'{it.Name}'의 반품 금액과 남은 공급가액·세액이 맞지 않습니다. 금액을 확인해 주세요.");
                    else
                        items.Add(it with { MonthDay = md, Qty = -q, Supply = -amount, Tax = -taxAmount,
                            OriginalLine = i + 1 }); // 수량만큼 마이너스(−)
                }
            }
            // The document totals can be lower than the sum of the line balances because code 2
            // decreases only reduce the totals.
            if (items.Sum(i => -i.Supply) > remaining.Supply
                || items.Sum(i => -i.Tax) > remaining.Tax)
                problems.Add("반품 금액이 당초 문서의 남은 공급가액 또는 세액보다 큽니다.");
            if (items.Count > 0 && items.Sum(i => i.Supply) == 0)
                problems.Add("반품 공급가액을 확인해 주세요.");
            // The request to enter a quantity is only added when no other problem explains the
            // empty result.
            if (items.Count == 0 && problems.Count == 0)
                problems.Add("반품된 수량을 한 품목 이상 넣어 주세요.");
        }
        else if (code == 2)
        {
            // The change is rounded to a whole amount, and its tax is one tenth truncated toward
            // zero, so −12345 gives tax −1234.
            decimal change = Math.Round(delta, 0, MidpointRounding.AwayFromZero);
            if (change == 0) problems.Add("늘거나 줄어든 공급가액(+/−)을 넣어 주세요.");
            else items.Add(new TaxInvoiceItem(md,
                change > 0 ? "공급가액 증가" : "공급가액 감소(에누리)", "", "", 1, change, change,
                withTax ? Math.Truncate(change / 10) : 0));
        }

        decimal supply = items.Sum(i => i.Supply), tax = items.Sum(i => i.Tax);
        // Doc is null whenever no line was produced, even if there are no problems; the last flag
        // marks 영세.
        return (items.Count == 0 ? null :
            new TaxInvoiceRules.Doc(vat, d, items, supply, tax, [], org.TaxType == "영세"), problems);
    }

    /// <summary>
    /// Adds the modified prefix to any record with a positive ModifyCode and picks the document
    /// name from the tax type.
    /// </summary>
    public static string DocName(TaxInvoiceRecord r) =>
        (r.ModifyCode > 0 ? "수정" : "") + (r.TaxType == "면세" ? "계산서" : "세금계산서")
        + (r.TaxType == "영세" ? "(영세)" : "");

    /// <summary>
    /// Codes 3 and 2 are not full negations, so Build handles them in their own branches.
    /// </summary>
    public static readonly Reason[] Reasons =
    [
        new(3, "환입 (반품)", "반품된 날짜로, 반품된 수량만큼 마이너스(−) 발행합니다.", false, false, false),
        new(4, "계약의 해제 (매출취소)", "거래가 취소된 날짜로, 당초 금액 전체를 마이너스(−) 발행합니다. 원장의 매출도 삭제·정리해 주세요.", false, true, true),
        new(2, "공급가액 변동 (에누리·단가 조정)", "금액이 바뀐 날짜로, 늘어난(+)·줄어든(−) 차액만 발행합니다.", false, false, false),
        new(1, "기재사항 착오·정정", "당초 작성일자로 전체를 마이너스(−) 발행한 뒤, 바른 내용은 원장에서 다시 발행합니다.", true, true, true),
        new(6, "착오에 의한 이중발급", "같은 거래를 두 번 발행한 경우 — 당초 작성일자로 전체를 마이너스(−) 발행합니다.", true, true, true),
    ];

    internal sealed record Reason(int Code, string Name, string Help,
        bool OriginalDate, bool FullNegative, bool Unlink);
    internal sealed record ItemBalance(decimal Quantity, decimal Supply, decimal Tax);
    /// <summary>
    /// An empty Error means the balance is valid.
    /// </summary>
    internal sealed record ReturnBalance(ItemBalance[] Items, decimal Supply, decimal Tax,
        string Error = "");
}
