/*
 * Decides whether a stored tax invoice can be copied under a new write date. It returns the
 * document to issue, the matched partner card, blocking errors and warnings. Build normalises the
 * items, then runs checks on tax type and amounts, electronic-only checks, the deadline and a
 * duplicate check. For buyer lookup, Build takes either FindBuyer, which queries the database each
 * time, or a CardFinder closure, which loads the partner list once. IssuedInPlace rewrites the
 * original record after an electronic issue, and ShownName and ItemSummary format records for
 * display.
 */
using System.Text.Json;

namespace JalvaTec;

/// <summary>세금계산서 복사 판단 — 복사할 문서·거래처 카드·막을 사유(Errors)·확인할 사항(Warnings)을 만든다.</summary>
internal static class TaxInvoiceCopyRules
{
    /// <summary>0원 품목 한 줄 — 월일(MMdd)이 있으면 "M/d " 앞머리를 붙인다.</summary>
    internal static string ZeroLineText(TaxInvoiceItem i)
    {
        string md = i.MonthDay;
        // The null-safe pattern takes only four digits. For example, "0305" becomes "3/5 ",
        // because int.Parse drops the leading zeros. Any other value gives no prefix.
        string prefix = md is { Length: 4 } && md.All(char.IsDigit)
            ? $"{int.Parse(md.Substring(0, 2))}/{int.Parse(md.Substring(2))} "
            : "";
        return prefix + i.Name;
    }

    /// <summary>0원 품목 한 줄 — 같은 품목의 0원 날짜가 있으면 최대 3개까지 앞에 붙인다.</summary>
    internal static string ZeroLineText(TaxInvoiceItem i, Func<string, IReadOnlyList<DateTime>>? zeroDates)
    {
        // A missing delegate or a null result falls back to the item's own month-day.
        IReadOnlyList<DateTime> dates = zeroDates?.Invoke(i.Name) ?? Array.Empty<DateTime>();
        if (dates.Count == 0) return ZeroLineText(i);
        // Five dates become "3/1·3/8·3/15… name", showing the first three dates and then an
        // ellipsis.
        return string.Join("·", dates.Take(3).Select(d => $"{d.Month}/{d.Day}")) + (dates.Count > 3 ? "…" : "") + " " + i.Name;
    }

    public static Check Build(TaxInvoiceRecord org, DateTime writeDate, DateTime today, Func<TaxInvoiceRecord, Partner?> findBuyer,
        IReadOnlyList<TaxInvoiceRecord> existing, bool electronic, IssuerProfile? issuer = null,
        Func<string, IReadOnlyList<DateTime>>? zeroDates = null)
    {
        var errors = new List<string>();
        var warnings = new List<string>();
        DateTime wd = writeDate.Date;

        List<TaxInvoiceItem> items = TaxInvoiceItems.Parse(org.ItemsJson);
        if (items.Count == 0)       // 품목이 없으면 합계 한 줄로
            items = [new TaxInvoiceItem(wd.ToString("MMdd"),
                string.IsNullOrWhiteSpace(org.Memo) ? "공급분" : org.Memo.Split('·')[0].Trim(),
                "", "", 1m, org.SupplyAmount, org.SupplyAmount, org.TaxAmount, "", 0)];

        // The zero-amount lines are captured before the next step overwrites MonthDay, so their
        // prefixes keep the original dates.
        var zeroLines = items.Where(i => i.Supply == 0m).Select(i => ZeroLineText(i, zeroDates)).ToList();
        // Every copied line takes the new write date's month and day.
        items = items.Select(i => i with { MonthDay = wd.ToString("MMdd") }).ToList();

        decimal supply = items.Sum(i => i.Supply);
        decimal tax = items.Sum(i => i.Tax);
        // For example, if the lines sum to 90,000 but the record says 100,000, the copy becomes a
        // single line "first name 외 2건" at 100,000. The fallback line built above always matches.
        if (supply != org.SupplyAmount || tax != org.TaxAmount)     // 품목 합이 원본 합계와 다르면 원본 합계 한 줄로
        {
            items = [new TaxInvoiceItem(wd.ToString("MMdd"),
                items[0].Name + (items.Count > 1 ? $" 외 {items.Count - 1}건" : ""),
                "", "", 1m, org.SupplyAmount, org.SupplyAmount, org.TaxAmount, "", 0)];
            supply = org.SupplyAmount;
            tax = org.TaxAmount;
        }

        // Any type other than "면세" counts as taxable, including "영세", which is zero-rated and also
        // needs zero tax.
        bool taxable = org.TaxType != "면세";
        bool zeroRated = org.TaxType == "영세";
        if (!taxable && tax != 0m)
            errors.Add("면세(계산서)인데 세액이 있습니다 — 원본을 먼저 고쳐 주세요.");
        if (zeroRated && tax != 0m)
            errors.Add("영세율인데 세액이 있습니다 — 영세율은 세액 0원입니다. 원본을 먼저 고쳐 주세요.");
        if (zeroRated && electronic && TaxInvoiceRules.ZeroReason(org.Memo).Length == 0)
            errors.Add("영세율 사유(구매확인서·내국신용장 번호 등)가 없습니다 — [✏ 수정]에서 입력해 주세요(비고에 들어갑니다).");

        // The zero-line warning is an else branch, so it appears only for a positive total. After
        // the totals collapse to one line, that line has a positive amount, so the warning does
        // not fire.
        if (supply + tax <= 0m)
            errors.Add("금액이 0원 이하입니다(수정세금계산서는 복사할 수 없습니다).");
        else if (items.Any(i => i.Supply == 0m))
            warnings.Add($"0원 품목 {zeroLines.Count}건: " + string.Join(", ", zeroLines.Take(5))
                + (zeroLines.Count > 5 ? $" 외 {zeroLines.Count - 5}건" : "") + " — 무료 보상이 아니면 단가를 확인하세요.");

        if (org.ModifyCode != 0)
            errors.Add("수정세금계산서는 복사 발행하지 않습니다.");

        Partner? buyer = findBuyer(org);
        if (electronic)
        {
            if (org.Direction != "매출")
                errors.Add("매입 세금계산서는 전자발행할 수 없습니다(장부 기록만).");
            if (wd > today.Date)
                errors.Add("전자발행은 작성일자가 오늘보다 뒤일 수 없습니다.");
            if (!TaxInvoiceRules.IsValidBizNo(org.BusinessNumber))
                errors.Add("거래처 사업자번호가 올바르지 않습니다.");
            // The number-mismatch error is raised only when the record's number is valid, so an
            // invalid number is reported once.
            if (buyer is null)
                errors.Add("거래처 카드에서 이 사업자번호를 찾지 못했습니다(거래처 관리에 등록 필요).");
            else if (TaxInvoiceRules.IsValidBizNo(org.BusinessNumber)
                && TaxInvoiceRules.Digits(buyer.BusinessNumber) != TaxInvoiceRules.Digits(org.BusinessNumber))
                errors.Add("연결된 거래처 카드(" + buyer.Name + ")의 사업자번호가 이 세금계산서와 다릅니다 — 거래처 관리나 [✏ 수정]에서 맞춰 주세요.");
            if (issuer is { IsMain: false, Removed: true })
                errors.Add("뺀 서브 사업자의 기록입니다 — [🏢 서브 사업자]에서 다시 등록해야 전자발행할 수 있습니다(장부 기록은 됩니다).");
        }

        // With no issuer or with the main issuer, the deadline is assessed as a non-corporation
        // with a December fiscal year end.
        var deadline = issuer is { IsMain: false }
            ? TaxInvoiceRules.Assess(wd, today, taxable, issuer.IsCorporation, issuer.FiscalEndMonth)
            : TaxInvoiceRules.Assess(wd, today, taxable, false, 12);
        if (deadline.IsLate) warnings.Add(deadline.Message);

        string digits = TaxInvoiceRules.Digits(org.BusinessNumber);
        // The duplicate check compares against other unmodified, uncancelled records in the same
        // direction and the same year and month as the new write date, with the same number digits
        // and the same total.
        if (existing.Any(x => x.Id != org.Id && x.Direction == org.Direction && x.ModifyCode == 0 && x.Status != "취소"
                && x.IssueDate.Year == wd.Year && x.IssueDate.Month == wd.Month
                && TaxInvoiceRules.Digits(x.BusinessNumber) == digits
                && x.SupplyAmount + x.TaxAmount == supply + tax))
            warnings.Add($"{wd:yyyy-MM}에 같은 거래처·같은 합계가 이미 있습니다 — 두 번 발행이 아닌지 확인하세요.");

        // A ledger-only copy proceeds despite errors, so Doc is null only when an electronic issue
        // has errors.
        var doc = errors.Count == 0 || !electronic
            ? new TaxInvoiceRules.Doc(taxable, wd, items, supply, tax, new List<long>(), zeroRated)
            : null;
        return new Check(doc, buyer, errors, warnings);
    }

    /// <summary>거래처 카드 — 연결된 카드가 있으면 그것, 없으면 사업자번호(10자리)로 찾는다.</summary>
    public static Partner? FindBuyer(AppDb db, TaxInvoiceRecord org)
    {
        // A linked card is returned as is, without checking its business number, unlike
        // CardFinder.
        if (org.PartnerId > 0L && db.GetPartner(org.PartnerId) is { } card) return card;
        string digits = TaxInvoiceRules.Digits(org.BusinessNumber);
        if (digits.Length != 10) return null;
        // "매입" searches supplier cards and every other direction searches store cards.
        return db.FindPartnerByBizNo(org.Direction == "매입" ? PartnerKind.Supplier : PartnerKind.Store, digits);
    }

    /// <summary>거래처 카드를 한 번만 읽어 두고 찾는 함수 — 연결 카드의 사업자번호가 다르거나, 번호로 찾은 사용 중 카드가 하나가 아니면 null.</summary>
    public static Func<TaxInvoiceRecord, Partner?> CardFinder(AppDb db)
    {
        // The closure reuses this one snapshot, so cards changed after CardFinder is called are
        // not seen.
        var all = db.GetPartners(null, "");
        // Grouping keeps the first card per Id, because ToDictionary would throw on duplicate
        // keys.
        var byId = all.GroupBy(p => p.Id).ToDictionary(g => g.Key, g => g.First());
        return r =>
        {
            string digits = TaxInvoiceRules.Digits(r.BusinessNumber);
            if (r.PartnerId > 0L && byId.TryGetValue(r.PartnerId, out var card))
                return digits.Length != 0 && TaxInvoiceRules.Digits(card.BusinessNumber) != digits ? null : card;
            if (digits.Length != 10) return null;
            var kind = r.Direction == "매입" ? PartnerKind.Supplier : PartnerKind.Store;
            // Two hits are enough to tell a single match from an ambiguous one.
            var hits = all.Where(p => p.Kind == kind && p.IsActive && TaxInvoiceRules.Digits(p.BusinessNumber) == digits)
                .Take(2).ToList();
            return hits.Count == 1 ? hits[0] : null;
        };
    }

    public static string ShownName(TaxInvoiceRecord r, Partner? card)
        => card is null || card.Name.Trim().Length <= 0 ? r.PartnerName : card.Name.Trim();

    public static string ItemSummary(TaxInvoiceRecord r)
    {
        var items = TaxInvoiceItems.Parse(r.ItemsJson);
        if (items.Count != 0) return items[0].Name + (items.Count > 1 ? $" 외 {items.Count - 1}건" : "");
        return r.Memo.Length > 0 ? r.Memo : "-";
    }

    /// <summary>전자발행이 끝난 원본 기록을 발행된 문서 내용으로 고쳐 쓴다.</summary>
    public static TaxInvoiceRecord IssuedInPlace(TaxInvoiceRecord rec, TaxInvoiceRules.Doc doc, Partner buyer, string ownCorp,
        string mgtKey, string ntsConfirmNum, bool testServer)
        => rec with
        {
            IssueDate = doc.WriteDate,
            SupplyAmount = doc.Supply,
            TaxAmount = doc.Tax,
            ItemsJson = JsonSerializer.Serialize(doc.Items),
            TaxType = doc.TypeName,
            ClaimType = rec.ClaimType.Length > 0 ? rec.ClaimType : "청구",
            Status = "발행",
            MgtKey = mgtKey,
            ApprovalNo = ntsConfirmNum,
            NtsState = "",
            PartnerId = buyer.Id,
            PartnerName = buyer.Name.Trim().Length > 0 ? buyer.Name.Trim() : rec.PartnerName,
            BusinessNumber = buyer.BusinessNumber.Trim().Length > 0 ? buyer.BusinessNumber.Trim() : rec.BusinessNumber,
            OwnCorp = ownCorp,
            Memo = testServer && !rec.Memo.Contains("전자발행(테스트)")
                ? (rec.Memo.Length > 0 ? rec.Memo + " · " : "") + "전자발행(테스트)"
                : rec.Memo,
        };

    /// <summary>
    /// Errors and Warnings are the same list instances that Build filled.
    /// </summary>
    internal sealed record Check(TaxInvoiceRules.Doc? Doc, Partner? Buyer, List<string> Errors, List<string> Warnings);
}
