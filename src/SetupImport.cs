/*
 * Opens an old-program source for initial setup, then checks what was brought into the app against
 * that source, read-only, and reports the result. SetupSource picks a reader, either by file
 * extension or by asking the export tool, and opens an ILegacySource. SetupReconcile.Run reads
 * that source and the AppDb. It adds one row per partner balance and one row per tax-invoice
 * direction to a SetupImportOutcome. The outcome then derives match counts and a one-line summary
 * from those lists. Partner links are looked up by the source's base tag, so Run pairs with the
 * import that used the same tag.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace JalvaTec;

/// <summary>
/// Chosen import file and how to read it. Type picks the branch in Open, and ExcelEntity is passed
/// on only to the export tool's reader.
/// </summary>
internal sealed class SetupSource
{
    public required string Path { get; init; }
    public required string Type { get; init; }
    public string Label { get; init; } = "";
    public bool ProductsAsReference { get; set; } = true;
    public LegacyEntity ExcelEntity { get; set; }

    // 장부 옮기기 패키지(.bjbmove)는 전용 리더로, 나머지는 내보내기 도구의 판별에 맡긴다.
    public static string? GuessType(string path) =>
        System.IO.Path.GetExtension(path).ToLowerInvariant() == ".bjbmove"
            ? "bjbmove"
            : MoveExportCli.GuessType(path) is { Length: > 0 } guessed ? guessed : null;

    /// <summary>
    /// More specific words are tested before their shorter stems, so "매입처목록.xlsx" gives Supplier
    /// rather than Purchase. Names matching nothing fall back to Store.
    /// </summary>
    public static LegacyEntity GuessExcelEntity(string path)
    {
        string name = System.IO.Path.GetFileName(path);
        if (name.Contains("매입처")) return LegacyEntity.Supplier;
        if (name.Contains("매출처") || name.Contains("거래처")) return LegacyEntity.Store;
        if (name.Contains("품목") || name.Contains("단가")) return LegacyEntity.Product;
        if (name.Contains("매입")) return LegacyEntity.Purchase;
        if (name.Contains("매출")) return LegacyEntity.Sale;
        if (name.Contains("수금")) return LegacyEntity.Collection;
        if (name.Contains("지급")) return LegacyEntity.Payment;
        return LegacyEntity.Store;
    }

    /// <summary>
    /// Any Type other than "bjbmove" goes to the export tool together with ExcelEntity.
    /// </summary>
    public ILegacySource Open() =>
        Type == "bjbmove" ? MovePackage.Open(Path) : MoveExportCli.OpenSource(Type, Path, ExcelEntity);
}

/// <summary>
/// Source is the balance summed from the old data and App is the app's balance. Codes lists the
/// source partner codes merged into this partner.
/// </summary>
internal sealed record SetupBalanceRow(bool IsStore, string Name, decimal Source, decimal App,
    string Codes = "", bool Conflict = false)
{
    public decimal Diff => App - Source;
    /// <summary>
    /// Amounts within one cent count as equal, e.g. Source 1000, App 1000.005 gives Diff 0.005 and
    /// a match. A Conflict row never matches, even with equal amounts.
    /// </summary>
    public bool Match => !Conflict && Math.Abs(Diff) < 0.01m;
    public string State => Conflict ? "확인 필요(사업자번호 다른 거래처 합쳐짐)" : Match ? "일치" : "다름";
}

internal sealed record SetupTaxRow(string Direction, int SourceCount, decimal SourceTotal, int AppCount, decimal AppTotal)
{
    /// <summary>
    /// Both the invoice count and the supply-plus-tax total must agree.
    /// </summary>
    public bool Match => SourceCount == AppCount && Math.Abs(SourceTotal - AppTotal) < 0.01m;
}

internal static class SetupReconcile
{
    /// <summary>방금 들여온 곳을 옛 원본과 대조한다 — 읽기 전용, 아무것도 쓰지 않는다. 잔액은 거래처 단위다.</summary>
    public static void Run(AppDb db, ILegacySource source, SetupImportOutcome into)
    {
        // The base tag keys the code-to-partner links stored by the import from this same source.
        string baseTag = LegacyImportEngine.SourceBaseTag(source);
        IReadOnlyCollection<LegacyEntity> available = source.Available;

        // 잔액 = 거래 합계 − 수금/지급 합계. 원본은 거래처 코드(없으면 이름)별로 모아 바로장부 거래처에 맞춘다.
        foreach (bool isStore in new[] { true, false })
        {
            bool hasTrade = available.Contains(isStore ? LegacyEntity.Sale : LegacyEntity.Purchase);
            bool hasFunds = available.Contains(isStore ? LegacyEntity.Collection : LegacyEntity.Payment);
            // A side is reconciled only when both its trades and its payments are present, since a
            // balance from only one of them would be meaningless.
            if (!hasTrade || !hasFunds) continue;

            IReadOnlyList<LegacyTxRow> trades = isStore ? source.GetSales(null, null) : source.GetPurchases(null, null);
            IReadOnlyList<LegacyPaymentRow> funds = isStore ? source.GetCollections(null, null) : source.GetPayments(null, null);
            IReadOnlyList<LegacyPartnerRow> partnerRows = isStore ? source.GetStores() : source.GetSuppliers();

            // 원본 거래처 코드 → 사업자번호 — 사업자번호가 다른 코드가 한 거래처로 합쳐졌는지 본다.
            var bizByCode = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (LegacyPartnerRow pr in partnerRows)
            {
                string code = (pr.SourceCode ?? "").Trim();
                // Blank codes are skipped, and a later row with the same code overwrites an
                // earlier one.
                if (code.Length > 0) bizByCode[code] = LegacyImportEngine.BizDigits(pr.BusinessNumber);
            }

            var acc = new Dictionary<string, (string Code, string Name, decimal Amount)>(StringComparer.OrdinalIgnoreCase);
            // Records are keyed by code when there is one, so one code under varying names is
            // summed once, and the first non-empty name is kept. Example: code A1 sells 500 as "X"
            // and then pays 200 with no name, giving key c:A1, name X, amount 300.
            void bump(string code, string name, decimal amount)
            {
                code = code.Trim();
                name = name.Trim();
                string key = code.Length > 0 ? "c:" + code : "n:" + name;   // 거래처 코드 → 이름
                acc.TryGetValue(key, out var e);
                acc[key] = (code, e.Name is { Length: > 0 } ? e.Name : name, e.Amount + amount);
            }
            // A zero Amount falls back to quantity times unit price, e.g. 3 × 1200 = 3600.
            foreach (LegacyTxRow t in trades) bump(t.PartnerCode ?? "", t.PartnerName ?? "", t.Amount != 0 ? t.Amount : t.Quantity * t.UnitPrice);
            // Payments are negated so the running sum becomes trades minus payments.
            foreach (LegacyPaymentRow p in funds) bump(p.PartnerCode ?? "", p.PartnerName ?? "", -p.Amount);

            var kind = isStore ? PartnerKind.Store : PartnerKind.Supplier;
            List<Partner> partners = db.GetPartners(kind);
            var byName = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            foreach (Partner p in partners) byName.TryAdd(p.Name.Trim(), p.Id);   // 중복 이름은 앞쪽 것
            var nameById = partners.ToDictionary(p => p.Id, p => p.Name);
            Dictionary<string, long> masterRefs = db.GetMasterRefs(baseTag, isStore ? "store" : "supplier");  // 원본 코드 → 보관 거래처 id
            Dictionary<long, decimal> charges = db.GetPartnerChargeTotals(isStore ? TransactionKind.Sale : TransactionKind.Purchase);
            // The app balance per partner is charges minus these payment totals, computed in the
            // loop below.
            Dictionary<long, decimal> funded = db.GetPaymentTotalsByPartner(isStore ? "수금" : "지급");

            var byTarget = new Dictionary<long, decimal>();
            var codesByTarget = new Dictionary<long, List<string>>();
            foreach (var rec in acc.Values)
            {
                // 매핑(같은 들여옴의 원본 코드 → 보관 거래처) 먼저, 같은 이름의 거래처는 보조
                long target = rec.Code.Length > 0 && masterRefs.TryGetValue(rec.Code, out long existing) && nameById.ContainsKey(existing)
                    ? existing : byName.TryGetValue(rec.Name, out long id) ? id : 0L;
                // A stored link is used only while its partner id still exists. Unmatched records
                // with a zero amount are dropped. Others are reported with an app balance of 0,
                // labelled by name, or by code if the name is blank.
                if (target == 0)
                {
                    if (rec.Amount != 0) into.Balances.Add(new SetupBalanceRow(isStore,
                        rec.Name.Length > 0 ? rec.Name + " (바로장부에 없음)" : rec.Code, rec.Amount, 0));
                    continue;
                }
                // Several source records can resolve to one app partner, and their balances are
                // added together.
                byTarget[target] = byTarget.GetValueOrDefault(target) + rec.Amount;
                // A list is created even for a blank code, so every target has an entry.
                if (!codesByTarget.TryGetValue(target, out var cs)) codesByTarget[target] = cs = new List<string>();
                if (rec.Code.Length > 0) cs.Add(rec.Code);
            }

            foreach (var (t, sourceBalance) in byTarget)
            {
                List<string> cs = codesByTarget.GetValueOrDefault(t) ?? new List<string>();
                // It is a conflict when the codes merged into one partner carry more than one
                // distinct business number. For example, A1 with 123 and A2 with 456 is a
                // conflict. Codes without a number are ignored.
                var nonEmpty = cs.Select(c => bizByCode.GetValueOrDefault(c, "")).Where(b => b.Length > 0).Distinct().ToList();
                string codes = string.Join(", ", cs.Select(c => bizByCode.GetValueOrDefault(c, "") is { Length: > 0 } b ? c + "(" + b + ")" : c));
                // t always comes from an id present in nameById, so this indexer lookup has a key.
                into.Balances.Add(new SetupBalanceRow(isStore, nameById[t], sourceBalance,
                    charges.GetValueOrDefault(t) - funded.GetValueOrDefault(t), codes, nonEmpty.Count > 1));
            }
        }

        // 세금계산서 — 건수·공급가+세액 합계를 바로장부에서 세서 맞춘다
        if (available.Contains(LegacyEntity.TaxInvoice))
        {
            IReadOnlyList<LegacyTaxInvoiceRow> rows = source.GetTaxInvoices(null, null);
            if (rows.Count > 0)
            {
                // App invoices are fetched over the whole days spanned by the source rows.
                DateTime min = rows.Min(r => r.Date).Date, max = rows.Max(r => r.Date).Date;
                List<TaxInvoiceRecord> app = db.GetTaxInvoices(min, max);
                foreach (bool isSale in new[] { true, false })
                {
                    List<LegacyTaxInvoiceRow> srcRows = rows.Where(r => r.IsSale == isSale).ToList();
                    string dir = isSale ? "매출" : "매입";
                    List<TaxInvoiceRecord> appRows = app.Where(a => a.Direction == dir).ToList();
                    // A direction with no invoices on either side adds no row.
                    if (srcRows.Count == 0 && appRows.Count == 0) continue;
                    into.Tax.Add(new SetupTaxRow(dir, srcRows.Count, srcRows.Sum(r => r.SupplyAmount + r.TaxAmount),
                        appRows.Count, appRows.Sum(a => a.SupplyAmount + a.TaxAmount)));
                }
            }
        }
    }
}

/// <summary>
/// Filled in step by step by the import and by SetupReconcile.Run. The derived properties reread
/// the lists on each access.
/// </summary>
internal sealed class SetupImportOutcome
{
    public required SetupSource Source { get; init; }
    public LegacyResult Result { get; set; }
    public List<SetupBalanceRow> Balances { get; } = new();
    public List<SetupTaxRow> Tax { get; } = new();
    public List<string> Notes { get; } = new();
    public string Error { get; set; } = "";
    public Dictionary<string, int> Counts { get; } = new(StringComparer.Ordinal);

    public int Conflicts => Balances.Count(b => b.Conflict);
    public int StoreMatched => Balances.Count(b => b.IsStore && b.Match);
    public int StoreMismatched => Balances.Count(b => b.IsStore && !b.Match);
    public int SupplierMatched => Balances.Count(b => !b.IsStore && b.Match);
    public int SupplierMismatched => Balances.Count(b => !b.IsStore && !b.Match);
    /// <summary>
    /// With no error and empty lists this is true.
    /// </summary>
    public bool AllMatched => Error.Length == 0 && Balances.All(b => b.Match) && Tax.All(t => t.Match);

    /// <summary>
    /// An error replaces the whole summary. Otherwise it lists non-zero counts, then the balance
    /// result and the tax-invoice result.
    /// </summary>
    public string Summary()
    {
        if (Error.Length > 0) return "✖ " + Error;
        var parts = new List<string>();
        foreach (var (kind, n) in Counts.Where(kv => kv.Value > 0)) parts.Add($"{kind} {n:N0}");
        string bal = Balances.Count == 0
            ? "잔액 대조 없음(거래처 목록만 가져왔거나 거래·수금이 함께 있지 않음 — 잔액은 아직 확인하지 못함)"
            : $"매출처 잔액 {StoreMatched:N0}곳 일치·{StoreMismatched:N0}곳 다름 · 매입처 {SupplierMatched:N0}곳 일치·{SupplierMismatched:N0}곳 다름"
              + (Conflicts > 0 ? $" · ★사업자번호가 다른 거래처가 합쳐진 곳 {Conflicts:N0}" : "");
        // Each direction shows app count over source count.
        string tax = Tax.Count == 0 ? "" : " · 세금계산서 " + string.Join(", ",
            Tax.Select(t => $"{t.Direction} {(t.Match ? "일치" : "다름")}({t.AppCount:N0}/{t.SourceCount:N0}장)"));
        // The dash separator appears only when there are counts before it.
        return (AllMatched ? "✔ " : "⚠ ")
               + string.Join(" · ", parts) + (parts.Count > 0 ? " — " : "")
               + bal + tax;
    }
}
