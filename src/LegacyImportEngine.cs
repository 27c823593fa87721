/*
 * Moves data from another bookkeeping program into the local database without deleting or
 * overwriting anything. Company settings are filled only where blank. Partners, products,
 * purchases, sales, tax invoices, collections and payments follow in a fixed order, and the run
 * ends with either an opening-balance compression or a balance check. Each imported row is
 * recorded under a per-source tag plus a source key, which is the row's serial or a SHA-1 derived
 * hash, so a re-run skips what is already there; partners and products are linked through master
 * refs from source code to local id, with name-based fallbacks. The state shared between runs
 * lives in the database: imported source keys, master refs, and the settings holding the opening
 * cutoff date and its basis. Once a cutoff is saved, later transaction and payment imports drop
 * rows before it.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace JalvaTec;

/// <summary>
/// 타사(이전) 프로그램 데이터 가져오기 — 원본 구조 복제가 아니라, "이 장부로 다시 시작"하는 데이터 이사.
///
/// · 들어오는 것: 사업자 정보(빈 칸만) · 거래처 · 품목 · 매출 · 매입 · 세금계산서 · 수금 · 지출 (+원본 날짜로 남기는 이월 잔액).
/// · 모든 행은 "원본 구분+원본키"로 기록한다. 다시 실행해도 이미 들어온 거래는 다시 넣지 않는다.
/// · 키가 없는 행은 날짜·거래처·품목·수량·단가·금액(수금·지출은 금액·비고) 조합 해시로 판정한다.
/// · 기존 데이터 삭제/덮어쓰기 없음.
/// </summary>
internal static class LegacyImportEngine
{
    /// <summary>이월 잔액을 만들 때 함께 기록하는 산정 기준값.</summary>
    private const string OpeningBasisValue = "base+discount";

    /// <summary>
    /// 참고용으로 가져온 품목의 분류. 구판 분류 이름("나라사랑(참고)")과 코드 접두사("N-")도 참고 품목으로 인식한다.
    /// </summary>
    internal const string ReferenceCategory = "이전 자료(참고)";
    /// <summary>
    /// IsReferenceProduct also accepts this older category name, so products stored under it are
    /// still treated as reference items.
    /// </summary>
    internal const string LegacyReferenceCategory = "나라사랑(참고)";
    /// <summary>
    /// A product whose code starts with this prefix counts as a reference item, and ImportProducts
    /// puts it in front of the code when it imports products as reference.
    /// </summary>
    internal const string ReferenceCodePrefix = "N-";

    /// <summary>
    /// Runs the selected steps in fixed order, reports progress through onProgress and always
    /// returns a result. Cancellation sets Canceled, any other exception sets Failed with its
    /// message, and rows saved before the stop stay in the database in both cases.
    /// </summary>
    public static LegacyResult Run(AppDb db, ILegacySource source, LegacyImportOptions options,
        Action<LegacyProgress>? onProgress, CancellationToken ct)
    {
        var result = new LegacyResult();
        // Masters come before the rows that refer to them: partners and products first, so
        // transactions and payments can resolve source codes through the master refs saved in this
        // run. The order is fixed and does not depend on the order of options.Selected.
        var order = new[] { LegacyEntity.Store, LegacyEntity.Supplier, LegacyEntity.Product,
            LegacyEntity.Purchase, LegacyEntity.Sale, LegacyEntity.TaxInvoice, LegacyEntity.Collection, LegacyEntity.Payment };

        // 기간 안에 활동한 거래처·품목만 가져오도록 선택했고 원본이 지원하면, 그 코드 목록을 돌려준다.
        IReadOnlySet<string>? Active(LegacyEntity master) =>
            !options.ActiveMastersOnly || !source.SupportsActivityFilter
                ? null
                : source.GetActiveCodes(master, options.From, options.To);

        // 가져오는 동안에는 행 단위 활동 기록을 남기지 않는다.
        using var _quiet = AppDb.QuietActivityLog();
        try
        {
            // The conflict check runs before anything is imported, so it reflects the state left
            // by earlier runs; it only warns and never stops the import.
            var cutoffNotice = DetectOpeningCutoffConflict(db, source, options);
            if (cutoffNotice is not null)
            {
                // The same message goes into Notes, Errors and progress with newlines flattened,
                // so each copy stays on one line in the report.
                result.Notes.Add("⚠ " + cutoffNotice.Replace("\n", " "));
                result.Errors.Add("[이월 잔액] ⚠ " + cutoffNotice.Replace("\n", " "));
                onProgress?.Invoke(new LegacyProgress(0, 0, "⚠ " + cutoffNotice.Replace("\n", " "), LegacyLogKind.Error));
            }

            // Company info is attempted only when the option is on and the source also implements
            // ILegacyCompanySource; any other source skips this step silently.
            if (options.FillCompanyInfo && source is ILegacyCompanySource company)
            {
                ct.ThrowIfCancellationRequested();
                ImportCompanyInfo(db, company, result, onProgress);
            }

            foreach (var entity in order)
            {
                // Unselected entities are skipped. Cancellation is checked here between entities
                // and again inside each importer's row loop.
                if (!options.Selected.Contains(entity)) continue;
                ct.ThrowIfCancellationRequested();
                onProgress?.Invoke(new LegacyProgress(0, 0, $"── {LegacyEntityInfo.Label(entity)} 이식 시작 ──", LegacyLogKind.Info));

                switch (entity)
                {
                    // When options ask for active masters only and the source supports it, partner
                    // lists are narrowed to codes active in the From..To range; rows without a
                    // source code are dropped whenever such a filter is in force.
                    case LegacyEntity.Store:
                        ImportPartners(db, PartnerKind.Store,
                            FilterByCode(source.GetStores(), Active(LegacyEntity.Store)),
                            source, result, onProgress, ct);
                        break;
                    case LegacyEntity.Supplier:
                        ImportPartners(db, PartnerKind.Supplier,
                            FilterByCode(source.GetSuppliers(), Active(LegacyEntity.Supplier)),
                            source, result, onProgress, ct);
                        break;
                    case LegacyEntity.Product:
                        ImportProducts(db, FilterProductsByCode(source.GetProducts(), Active(LegacyEntity.Product)),
                            source, result, onProgress, ct, options.ProductsAsReference);
                        break;
                    // Purchases and sales are read for the From..To range. ProductsAsReference
                    // limits product linking to reference products, and CornerPartners only
                    // affects how sales are grouped.
                    case LegacyEntity.Purchase:
                        ImportTransactions(db, TransactionKind.Purchase,
                            source.GetPurchases(options.From, options.To), source, result, onProgress, ct,
                            options.ProductsAsReference, options.CornerPartners);
                        break;
                    case LegacyEntity.Sale:
                        ImportTransactions(db, TransactionKind.Sale,
                            source.GetSales(options.From, options.To), source, result, onProgress, ct,
                            options.ProductsAsReference, options.CornerPartners);
                        break;
                    case LegacyEntity.TaxInvoice:
                        ImportTaxInvoices(db, source, source.GetTaxInvoices(options.From, options.To),
                            result, onProgress, ct);
                        break;
                    case LegacyEntity.Collection:
                        ImportPayments(db, LegacyEntity.Collection, source,
                            source.GetCollections(options.From, options.To), result, onProgress, ct);
                        break;
                    case LegacyEntity.Payment:
                        ImportPayments(db, LegacyEntity.Payment, source,
                            source.GetPayments(options.From, options.To), result, onProgress, ct);
                        break;
                }
            }

            // 잔액 맞추기(이월 잔액)는 거래·수금·지출을 누적한 뒤에 만든다.
            if (options.OpeningBalance && options.From is { } cutoff)
            {
                // An opening balance needs From as its cutoff. When OpeningBalance is on but From
                // is null, this branch is not taken and the verify-only branch runs instead if
                // VerifyBalances is set.
                ct.ThrowIfCancellationRequested();
                onProgress?.Invoke(new LegacyProgress(0, 0, "── 이월 잔액 계산 시작 ──", LegacyLogKind.Info));
                ImportOpeningBalances(db, source, cutoff, options, result, onProgress, ct);
            }
            else if (options.VerifyBalances)
            {
                ct.ThrowIfCancellationRequested();
                onProgress?.Invoke(new LegacyProgress(0, 0, "── 잔액 검산 시작 ──", LegacyLogKind.Info));
                // Verification runs here only when no opening balance was attempted, because
                // ImportOpeningBalances already runs CheckBalances for each relevant side.
                VerifyBalancesOnly(db, source, options, result, onProgress, ct);
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is not treated as an error: the rows already saved stay, and the result
            // is still logged and returned below.
            result.Canceled = true;
            onProgress?.Invoke(new LegacyProgress(0, 0, "사용자가 취소했습니다.", LegacyLogKind.Info));
        }
        catch (Exception ex)
        {
            // 중간에 멈춰도 그때까지 들어온 내용의 보고는 반드시 남긴다.
            result.Failed = true;
            result.FailureReason = ex.Message;
            result.Errors.Add($"중단되었습니다: {ex.Message}");
            // The progress callback is wrapped so that a callback that throws cannot prevent the
            // summary from being logged and the result from being returned.
            try { onProgress?.Invoke(new LegacyProgress(0, 0, $"중단되었습니다: {ex.Message}", LegacyLogKind.Error)); }
            catch (Exception) { }
        }

        // One summary activity entry is written for the whole run, whether it finished, was
        // canceled or failed.
        db.LogActivity("가져오기", "타사 가져오기", ActivityLogText.LegacyImport(source.DisplayName, result));
        return result;
    }

    /// <summary>원본이 사업자 정보를 따로 들고 있으면 비어 있던 칸만 채운다 — 이미 입력한 값은 절대 덮지 않는다.</summary>
    private static void ImportCompanyInfo(AppDb db, ILegacyCompanySource source, LegacyResult result,
        Action<LegacyProgress>? report)
    {
        // A read failure is reported as information and the step is skipped. The exception filter
        // lets OperationCanceledException pass through so Run handles it as a cancel.
        LegacyCompanyInfo? info;
        try { info = source.ReadCompanyInfo(); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            report?.Invoke(new LegacyProgress(0, 0, "⚠ 사업자 정보를 읽지 못해 건너뜁니다: " + ex.Message, LegacyLogKind.Info));
            return;
        }
        // A null info means the source has no company data, and nothing is reported.
        if (info is null) return;

        var skipped = new List<string>();
        // FillCompanyInfo writes the settings; this method only turns its filled and skipped lists
        // into result entries and progress messages.
        var filled = FillCompanyInfo(db, info, skipped);
        if (filled.Count > 0)
        {
            // The setting keys that were written are recorded in the result so the caller can tell
            // which fields changed.
            result.CompanyKeysFilled.AddRange(filled.Select(x => x.Key));
            var note = $"사업자 정보 {filled.Count}칸 채움({string.Join("·", filled.Select(x => x.Label))}) — 비어 있던 칸만 채웠습니다. 환경설정 > 사업자 정보에서 확인하세요.";
            result.Notes.Add(note);
            report?.Invoke(new LegacyProgress(0, 0, note, LegacyLogKind.Info));
        }
        // 형식이 맞지 않아 넣지 않은 칸도 드러낸다 — "채워지지 않았다"를 조용히 남기지 않는다.
        if (skipped.Count > 0)
        {
            var skipNote = "사업자 정보: 형식이 맞지 않아 비워 둠: " + string.Join(", ", skipped) + " — 환경설정 > 사업자 정보에서 직접 입력하세요.";
            result.Notes.Add(skipNote);
            report?.Invoke(new LegacyProgress(0, 0, skipNote, LegacyLogKind.Info));
        }
        // If nothing was filled or skipped but the source carried at least one of these values,
        // every such field already had a value. An entirely empty source produces no message.
        if (filled.Count == 0 && skipped.Count == 0 &&
            new[] { info.Name, info.BusinessNumber, info.Representative, info.Address, info.Phone, info.AccountNumber }
                .Any(x => (x ?? "").Trim().Length > 0))
            report?.Invoke(new LegacyProgress(0, 0, "사업자 정보: 이미 입력돼 있어 그대로 둡니다.", LegacyLogKind.Info));
    }

    /// <summary>
    /// 사업자 정보를 비어 있던 칸에만 채운다(이미 입력한 값은 절대 덮지 않는다). 반환: 채운 칸 (설정키, 표시명) 목록.
    /// <paramref name="skipped"/> — 형식이 맞지 않아 넣지 않은 칸은 따로 모아 알린다.
    /// </summary>
    internal static List<(string Key, string Label)> FillCompanyInfo(AppDb db, LegacyCompanyInfo info,
        List<string>? skipped = null)
    {
        // Values are collected into one dictionary and saved with a single SaveSettings call at
        // the end, so nothing is written when every field is blank or already set.
        var filled = new List<(string, string)>();
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        // A setting counts as blank when it is missing or holds only whitespace, so a stored value
        // made of spaces can be replaced.
        bool Blank(string key) => db.GetSetting(key, "").Trim().Length == 0;
        void Put(string key, string? value, string label)
        {
            var v = (value ?? "").Trim();
            // Empty source values are ignored, and any non-blank existing setting always wins over
            // the source.
            if (v.Length == 0 || !Blank(key)) return;
            values[key] = v;
            filled.Add((key, label));
        }
        // 정규화를 거쳐 검증된 값만 넣고, 거부된 경우는 skipped에 남긴다.
        void PutAs(string key, string? value, string label, bool business)
        {
            var v = (value ?? "").Trim();
            if (v.Length == 0 || !Blank(key)) return;
            // NormalizeImportedNumber returning null means the value was rejected. The business
            // flag selects business-number rules (true) or phone and fax rules (false), and only
            // the normalized form is stored.
            var normalized = CompanyInfoRules.NormalizeImportedNumber(v, business);
            if (normalized is null)
            {
                // The skipped entry keeps the label and the raw trimmed value; a fax value of abc,
                // for example, is listed as the fax label followed by (abc).
                skipped?.Add(label + "(" + v + ")");
                return;
            }
            // Put checks blankness again, which changes nothing here because the same key was just
            // checked.
            Put(key, normalized, label);
        }
        Put("company.name", info.Name, "상호");
        PutAs("company.business_number", info.BusinessNumber, "사업자번호", business: true);
        Put("company.representative", info.Representative, "대표자");
        Put("company.business_type", info.BusinessType, "업태");
        Put("company.business_category", info.BusinessCategory, "종목");
        // 주소는 전체 주소와 기본주소 설정 둘 다 비어 있으면 같은 값으로 채운다.
        var address = (info.Address ?? "").Trim();
        // The address fills company.address and, only in that case, company.address_base when that
        // is also blank. address_base is never filled on its own, and only one entry is reported
        // for the pair.
        if (address.Length > 0 && Blank("company.address"))
        {
            values["company.address"] = address;
            if (Blank("company.address_base")) values["company.address_base"] = address;
            filled.Add(("company.address", "주소"));
        }
        // 형식이 맞지 않는 전화·팩스는 넣지 않고 skipped로 드러낸다.
        PutAs("company.phone", info.Phone, "전화", business: false);
        PutAs("company.fax", info.Fax, "팩스", business: false);
        Put("company.bank_name", info.BankName, "은행");
        Put("company.account_number", info.AccountNumber, "계좌번호");
        Put("company.account_holder", info.AccountHolder, "예금주");
        Put("company.email", info.Email, "이메일");
        if (values.Count > 0) db.SaveSettings(values);
        return filled;
    }

    /// <summary>가져올 구간과 겹치는 직접 입력 자료를 구분별로 찾는다(가장 이른 직접 입력 날짜).</summary>
    internal static List<LegacyManualOverlap> FindManualOverlap(AppDb db, LegacyImportOptions options)
    {
        // For each selected sale, purchase, collection or payment entity, reports the earliest
        // manually entered date when it falls on or before options.To; with no To, any manual
        // entry counts. From is not consulted, so a manual entry before the import range still
        // counts. Partners, products and tax invoices are never checked.
        var overlaps = new List<LegacyManualOverlap>();
        LegacyEntity[] txEntities = { LegacyEntity.Sale, LegacyEntity.Purchase, LegacyEntity.Collection, LegacyEntity.Payment };
        // Returns early without touching the database when none of the four entities is selected.
        if (!txEntities.Any(options.Selected.Contains)) return overlaps;
        var earliest = db.GetEarliestManualEntryDates();
        foreach (var entity in txEntities)
        {
            if (!options.Selected.Contains(entity)) continue;
            var first = entity switch
            {
                LegacyEntity.Sale => earliest.Sale,
                LegacyEntity.Purchase => earliest.Purchase,
                LegacyEntity.Collection => earliest.Collection,
                _ => earliest.Payment
            };
            // Dates are compared by day only, so a manual entry on the To date itself counts as an
            // overlap.
            if (first is not null && (options.To is null || first.Value.Date <= options.To.Value.Date))
                overlaps.Add(new LegacyManualOverlap(entity, first.Value.Date));
        }
        return overlaps;
    }

    /// <summary>원본별 이월 잔액 산정 기준을 기록하는 설정키.</summary>
    internal static string OpeningBasisKey(string baseTag) => "legacy.opening_basis." + baseTag;

    /// <summary>이 원본의 이월 잔액 기준일은 있는데 산정 기준 기록이 없는지(예전 방식으로 만든 이월 잔액).</summary>
    internal static bool HasPreBasisOpeningCutoff(AppDb db, ILegacySource source)
    {
        // A cutoff saved without a basis setting marks an opening balance made before the basis
        // was recorded. ImportOpeningBalances now always saves the two settings together.
        var baseTag = SourceBaseTag(source);
        return GetOpeningCutoff(db, baseTag) is not null && db.GetSetting(OpeningBasisKey(baseTag), "").Length == 0;
    }

    /// <summary>
    /// 예전 방식으로 만든 이월 잔액 기준일 이전에 있어 이번 가져오기가 넣지 못하는
    /// 기초잔액·할인 행이 있으면, 그 영향을 설명하는 안내 문구를 돌려준다(없으면 null).
    /// </summary>
    internal static string? DetectOpeningCutoffConflict(AppDb db, ILegacySource source, LegacyImportOptions options)
    {
        // Applies only when such an older cutoff exists. It counts the balance-adjustment rows
        // dated before that cutoff, which ImportPayments will drop, and turns their counts and
        // sums into a warning; it returns null when there are none.
        var baseTag = SourceBaseTag(source);
        if (!HasPreBasisOpeningCutoff(db, source) || GetOpeningCutoff(db, baseTag) is not { } cutoff) return null;
        // both is set when sales or collections are selected, and cash when purchases or payments
        // are; each one gates one of the two scans below.
        bool both = options.Selected.Contains(LegacyEntity.Sale) || options.Selected.Contains(LegacyEntity.Collection);
        bool cash = options.Selected.Contains(LegacyEntity.Purchase) || options.Selected.Contains(LegacyEntity.Payment);
        int baseCount = 0, discountCount = 0;
        decimal baseSum = 0, discountSum = 0;
        void Scan(IReadOnlyList<LegacyPaymentRow> rows, string sourceName)
        {
            // Keys already imported under this payment tag are excluded, so rows brought in by an
            // earlier run are not counted as lost.
            var seen = db.GetImportSourceKeys(sourceName);
            foreach (var row in rows)
            {
                // Only rows dated before the cutoff that the source class's IsBalanceAdjustment
                // accepts are counted.
                if (row.Date.Date >= cutoff || !NarasarangMdbSource.IsBalanceAdjustment(row)) continue;
                if (seen.Contains(BuildPaymentSourceKey(row))) continue; // 이미 들어온 행은 세지 않는다
                // Rows with serial BASEDON are opening balances and are summed with their sign
                // flipped; other adjustment rows count as discounts at their stated amount. A
                // BASEDON row of -500,000, for example, adds 500,000 to baseSum.
                if (row.Serial == "BASEDON") { baseCount++; baseSum += -row.Amount; } else { discountCount++; discountSum += row.Amount; }
            }
        }
        if (both && source.Available.Contains(LegacyEntity.Collection))
            Scan(source.GetCollections(null, cutoff.AddDays(-1)), SourceTagPayment(source, LegacyEntity.Collection));
        if (cash && source.Available.Contains(LegacyEntity.Payment))
            Scan(source.GetPayments(null, cutoff.AddDays(-1)), SourceTagPayment(source, LegacyEntity.Payment));
        // With no lost rows on either side there is nothing to warn about, and Run adds no note.
        if (baseCount == 0 && discountCount == 0) return null;
        var parts = new List<string>();
        if (baseCount > 0) parts.Add($"기초잔액 {baseCount:N0}곳({baseSum:N0}원)");
        if (discountCount > 0) parts.Add($"할인 {discountCount:N0}건({discountSum:N0}원)");
        return $"이전 프로그램의 {string.Join(" · ", parts)}이 들어가지 못합니다.\n" +
               $"이 장부는 예전에 {cutoff:yyyy-MM-dd} 기준으로 '이월 잔액'을 만든 적이 있어, 그 날짜 이전 자료는 자동으로 건너뜁니다. " +
               $"그래서 일부 거래처의 미수금·미지급금이 이전 프로그램과 달라집니다. 진행하기 전에 담당자와 상의하세요.";
    }

    /// <summary>활동 코드 목록이 있으면 그 코드의 거래처만 남긴다(없으면 그대로).</summary>
    private static IReadOnlyList<LegacyPartnerRow> FilterByCode(IReadOnlyList<LegacyPartnerRow> rows, IReadOnlySet<string>? active)
    {
        // A null set means no activity filter. Otherwise rows without a source code are dropped
        // along with rows whose code is not in the set; the code is compared as stored, without
        // trimming.
        if (active is null) return rows;
        var filtered = rows.Where(r => !string.IsNullOrEmpty(r.SourceCode) && active.Contains(r.SourceCode!)).ToList();
        return filtered;
    }

    /// <summary>
    /// Filters product rows the same way FilterByCode filters partner rows.
    /// </summary>
    private static IReadOnlyList<LegacyProductRow> FilterProductsByCode(IReadOnlyList<LegacyProductRow> rows, IReadOnlySet<string>? active)
    {
        if (active is null) return rows;
        var filtered = rows.Where(r => !string.IsNullOrEmpty(r.SourceCode) && active.Contains(r.SourceCode!)).ToList();
        return filtered;
    }

    /// <summary>
    /// Each source partner is matched first through a saved master ref from its source code, then
    /// by trimmed case-insensitive name refined by business number, and is otherwise created.
    /// Matched partners only get their empty fields filled. The in-memory name, business-number and
    /// ref maps are updated as rows are handled, so later rows in the same run see partners added
    /// or linked earlier.
    /// </summary>
    private static void ImportPartners(AppDb db, PartnerKind kind, IReadOnlyList<LegacyPartnerRow> rows,
        ILegacySource source, LegacyResult result, Action<LegacyProgress>? report, CancellationToken ct)
    {
        var entity = kind == PartnerKind.Store ? LegacyEntity.Store : LegacyEntity.Supplier;
        var er = result.For(entity);
        var baseTag = SourceBaseTag(source);
        var label = kind == PartnerKind.Store ? "store" : "supplier";
        var existing = db.GetPartners(kind);
        // Several partners can share a name, so each name maps to a list of ids in the order
        // GetPartners returned them.
        var byName = new Dictionary<string, List<long>>(StringComparer.OrdinalIgnoreCase);
        var bizOf = new Dictionary<long, string>();
        foreach (var p in existing)
        {
            var n = p.Name.Trim();
            if (!byName.TryGetValue(n, out var ids)) byName[n] = ids = new List<long>();
            ids.Add(p.Id);
            // BizDigits gives an empty string for anything other than exactly ten digits, so a
            // malformed number behaves like a missing one.
            bizOf[p.Id] = BizDigits(p.BusinessNumber);
        }
        // 같은 이름이지만 사업자번호가 달라 따로 만든 거래처 수.
        var collisions = 0;
        // 이름이 같으면 사업자번호가 같은 거래처, 없으면 사업자번호가 비어 있는 거래처를 고른다.
        long PickByName(string name, string biz)
        {
            // Returns 0 when nothing matches. A row without a usable business number takes the
            // first partner of that name. For example, with A holding 1234567890 and another A
            // holding none, a row A with 1234567890 picks the first, a row with 9999999999 picks
            // the second, and if only the first existed the result would be 0 and a new partner
            // would be made.
            if (!byName.TryGetValue(name, out var ids)) return 0;
            if (biz.Length == 0) return ids[0];
            foreach (var id in ids) if (bizOf.GetValueOrDefault(id, "") == biz) return id;
            foreach (var id in ids) if (bizOf.GetValueOrDefault(id, "").Length == 0) return id; // 사업자번호가 비어 있던 항목
            return 0; // 사업자번호가 다르면 새로 만든다
        }
        // refs maps source codes to local ids for this source and partner kind, and it is updated
        // in memory whenever a ref is saved below.
        var refs = db.GetMasterRefs(baseTag, label);
        // A ref that points to an id missing from the current partner list is ignored, and the row
        // falls back to name matching.
        var validIds = existing.Select(p => p.Id).ToHashSet();
        int processed = 0, total = rows.Count;
        foreach (var row in rows)
        {
            ct.ThrowIfCancellationRequested();
            processed++;
            var name = (row.Name ?? "").Trim();
            var code = (row.SourceCode ?? "").Trim();
            // Rows without a name count as errors and are skipped before any matching.
            if (name.Length == 0) { er.Error++; result.Errors.Add($"[{LegacyEntityInfo.Label(entity)}] 이름 없는 행 건너뜀"); report?.Invoke(new LegacyProgress(processed, total, "✗ 이름 없는 거래처 건너뜀", LegacyLogKind.Error)); continue; }

            // 원본 코드로 이미 연결된 거래처면 이름이 바뀌었어도 같은 거래처다.
            if (code.Length > 0 && refs.TryGetValue(code, out var refId) && validIds.Contains(refId))
            {
                // A code match counts as a duplicate even if the name changed in either program;
                // only empty fields are filled from the row.
                er.Duplicate++;
                var filledByCode = FillEmptyPartnerFields(db, refId, row);
                report?.Invoke(new LegacyProgress(processed, total, $"= {name} (코드 매칭 — 이름을 바꿨어도 같은 거래처)" + (filledByCode > 0 ? $" · 빈 칸 {filledByCode}개 채움" : ""), LegacyLogKind.Skipped));
                continue;
            }

            var rowBiz = BizDigits(row.BusinessNumber);
            var matchId = PickByName(name, rowBiz);
            if (matchId > 0)
            {
                // A name match also saves the code ref, so the next run matches this partner by
                // code directly.
                if (code.Length > 0) { db.SaveMasterRef(baseTag, label, code, matchId); refs[code] = matchId; }
                er.Duplicate++;
                var filled = FillEmptyPartnerFields(db, matchId, row);
                // If the matched partner had no usable business number and the row has one, the
                // in-memory map takes it, so a later row of the same name with a different number
                // will not reuse this partner.
                if (rowBiz.Length > 0 && bizOf.GetValueOrDefault(matchId, "").Length == 0) bizOf[matchId] = rowBiz;
                report?.Invoke(new LegacyProgress(processed, total, $"= {name} (이미 있음)" + (filled > 0 ? $" · 빈 칸 {filled}개 채움" : ""), LegacyLogKind.Skipped));
            }
            else
            {
                // looseCollision means at least one partner of this name exists but none fitted
                // the business number. The new partner gets a memo saying so and is counted for
                // the closing note.
                var looseCollision = byName.ContainsKey(name);
                var memo = string.IsNullOrWhiteSpace(row.Notes) ? "타사 데이터 가져오기" : row.Notes!.Trim();
                if (looseCollision) { collisions++; memo += " · 이름이 같은 다른 거래처(사업자번호 다름" + (code.Length > 0 ? ", 원본 코드 " + code : "") + ")"; }
                var newId = db.SavePartner(new Partner(0, kind, name, (row.BusinessNumber ?? "").Trim(),
                    (row.Representative ?? "").Trim(), (row.Phone ?? "").Trim(), (row.Address ?? "").Trim(),
                    memo, true, (row.Mobile ?? "").Trim(), (row.Fax ?? "").Trim(), (row.Email ?? "").Trim(),
                    (row.ManagerName ?? "").Trim(), "", (row.BusinessType ?? "").Trim(), (row.BusinessItem ?? "").Trim(),
                    (row.ZipCode ?? "").Trim(), "", "", (row.SubBusinessNo ?? "").Trim(), "", (row.Email2 ?? "").Trim()));
                // The new partner joins the name, business-number and valid-id sets, so later rows
                // in this run can match it.
                if (!byName.TryGetValue(name, out var ids)) byName[name] = ids = new List<long>();
                ids.Add(newId); bizOf[newId] = rowBiz; validIds.Add(newId);
                if (code.Length > 0) { db.SaveMasterRef(baseTag, label, code, newId); refs[code] = newId; }
                er.Added++;
                report?.Invoke(new LegacyProgress(processed, total, looseCollision ? $"+ {name} 추가 (이름이 같은 다른 거래처 — 사업자번호 다름)" : $"+ {name} 추가", LegacyLogKind.Added));
            }
        }
        if (collisions > 0) result.Notes.Add("⚠ " + LegacyEntityInfo.Label(entity) + " 중 이름이 같지만 사업자번호가 다른 " + collisions.ToString("N0") + "곳은 합치지 않고 따로 만들었습니다 — 거래처 화면에서 이름을 구별해 주세요.");
    }

    /// <summary>숫자만 남긴 사업자번호. 10자리가 아니면 빈 문자열.</summary>
    internal static string BizDigits(string? text)
    {
        // Keeps ASCII digits only. For example, 123-45-67890 gives 1234567890, while a nine-digit
        // input such as 123-45-6789 gives an empty string.
        var digits = new string(System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Where((text ?? ""), char.IsAsciiDigit)));
        return digits.Length == 10 ? digits : "";
    }

    /// <summary>이미 있는 거래처에 원본 자료 중 비어 있는 칸만 채운다.</summary>
    internal static int FillEmptyPartnerFields(AppDb db, long id, LegacyPartnerRow row)
    {
        // Returns the number of fields filled and saves only when at least one changed; a partner
        // id that is not found gives 0 and no save.
        var p = db.GetPartner(id);
        if (p is null) return 0;
        int n = 0;
        // Pick keeps the existing value unless it is blank and the source value is not; in that
        // case it returns the trimmed source value and increments n through the tuple. For
        // example, mine empty and other ' x ' gives x and n+1, while mine y keeps y.
        string Pick(string mine, string? other) => (mine ?? "").Trim().Length == 0 && other is { } o && o.Trim().Length > 0 ? (n++, o.Trim()).Item2 : mine ?? "";
        // The with-copy changes only the listed fields, so the name, memo and every other field
        // stay as stored.
        var q = p with
        {
            BusinessNumber = Pick(p.BusinessNumber, row.BusinessNumber), Representative = Pick(p.Representative, row.Representative),
            Phone = Pick(p.Phone, row.Phone), Address = Pick(p.Address, row.Address),
            Mobile = Pick(p.Mobile, row.Mobile), Fax = Pick(p.Fax, row.Fax),
            Email = Pick(p.Email, row.Email), Email2 = Pick(p.Email2 ?? "", row.Email2),
            ManagerName = Pick(p.ManagerName, row.ManagerName), BusinessType = Pick(p.BusinessType, row.BusinessType),
            BusinessItem = Pick(p.BusinessItem, row.BusinessItem), ZipCode = Pick(p.ZipCode, row.ZipCode),
            SubBusinessNo = Pick(p.SubBusinessNo, row.SubBusinessNo)
        };
        if (n > 0) db.SavePartner(q);
        return n;
    }

    /// <summary>
    /// A product is a reference item if it has either reference category or its code begins with
    /// the prefix, compared ordinally.
    /// </summary>
    internal static bool IsReferenceProduct(Product p) =>
        p.Category == ReferenceCategory
        || p.Category == LegacyReferenceCategory
        || p.Code.StartsWith(ReferenceCodePrefix, StringComparison.Ordinal);

    /// <summary>
    /// Each product is matched by saved code ref, then by its name/spec/origin key, and is
    /// otherwise created. In reference mode only reference products count as existing, so operating
    /// products never absorb imported rows; new ones are saved with the reference category and the
    /// prefixed code. Otherwise they are saved with the row's own code.
    /// </summary>
    private static void ImportProducts(AppDb db, IReadOnlyList<LegacyProductRow> rows, ILegacySource source,
        LegacyResult result, Action<LegacyProgress>? report, CancellationToken ct, bool asReference = false)
    {
        var er = result.For(LegacyEntity.Product);
        var baseTag = SourceBaseTag(source);
        // 참고 등록은 참고 품목만 기존으로 본다 — 운영 품목과 섞이지 않도록.
        var existing = asReference ? db.GetProducts().Where(IsReferenceProduct).ToList() : db.GetProducts();
        var byKey = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        // TryAdd keeps the first product for a key when several share name, spec and origin. Keys
        // compare case-insensitively.
        foreach (var p in existing) byKey.TryAdd(ProductKey(p.Name, p.Spec, p.Origin), p.Id);
        // 원본 코드로 연결된 품목은 이름·규격·원산지가 달라도 같은 품목이다.
        var productRefs = db.GetMasterRefs(baseTag, "product");
        var validProductIds = existing.Select(p => p.Id).ToHashSet();
        var processed = 0; var total = rows.Count;
        foreach (var row in rows)
        {
            ct.ThrowIfCancellationRequested();
            processed++;
            var name = (row.Name ?? "").Trim();
            var code = (row.SourceCode ?? "").Trim();
            if (name.Length == 0) { er.Error++; result.Errors.Add($"[품목] 이름 없는 행 건너뜀"); report?.Invoke(new LegacyProgress(processed, total, "✗ 이름 없는 품목 건너뜀", LegacyLogKind.Error)); continue; }
            // Origin, spec and unit are normalized before the key is built, which is the same
            // normalization BuildImportedLines applies to transaction lines.
            var origin = LegacyNormalize.Origin(row.Origin);
            var spec = LegacyNormalize.Spec(row.Spec);
            var unit = LegacyNormalize.Unit(row.Unit);

            // A code ref to an id outside the considered products is ignored, which in reference
            // mode includes every operating product.
            if (code.Length > 0 && productRefs.TryGetValue(code, out var refId) && validProductIds.Contains(refId))
            {
                er.Duplicate++;
                report?.Invoke(new LegacyProgress(processed, total, $"= {name} {spec} (코드 매칭 — 이름을 다듬었어도 같은 품목)", LegacyLogKind.Skipped));
                continue;
            }

            var key = ProductKey(name, spec, origin);
            if (byKey.TryGetValue(key, out var existingId))
            {
                // 같은 품목이 다른 원본 코드로 나오면, 다음 실행을 위해 코드로 묶어 둔다.
                if (code.Length > 0) { db.SaveMasterRef(baseTag, "product", code, existingId); productRefs[code] = existingId; }
                // A key match counts as a duplicate, and the product's stored fields are left
                // untouched.
                er.Duplicate++; report?.Invoke(new LegacyProgress(processed, total, $"= {name} {spec} (이미 있음)", LegacyLogKind.Skipped)); continue;
            }
            var rowCode = (row.Code ?? "").Trim();
            // 참고 등록: 코드 앞에 N- 접두를 붙이고 참고 분류로 숨긴다.
            var referenceCode = rowCode.Length > 0 ? rowCode : code;
            var mainProductId = asReference
                ? db.SaveProduct(new Product(0, referenceCode.Length > 0 ? ReferenceCodePrefix + referenceCode : "", name, origin, spec, unit, row.PurchasePrice, row.SalePrice, false, ReferenceCategory, "", "", row.IsTaxable, 0, ""), "타사 데이터 가져오기(참고용)")
                : db.SaveProduct(new Product(0, rowCode, name, origin, spec, unit, row.PurchasePrice, row.SalePrice, true, "", "", "", row.IsTaxable, 0, ""));
            // The new product joins the key map and valid ids, so a later row with the same name,
            // spec and origin counts as a duplicate.
            byKey[key] = mainProductId;
            validProductIds.Add(mainProductId);
            if (code.Length > 0) { db.SaveMasterRef(baseTag, "product", code, mainProductId); productRefs[code] = mainProductId; }
            er.Added++;
            report?.Invoke(new LegacyProgress(processed, total, $"+ {name} {spec} 추가", LegacyLogKind.Added));
        }
    }

    /// <summary>
    /// Fields are trimmed and joined with the U+0001 control character, so a field's text cannot
    /// run into its neighbour. Name, spec and origin of Apple, 10kg and Korea, for example, give
    /// those three words separated by that character.
    /// </summary>
    internal static string ProductKey(string name, string spec, string origin)
        => $"{name.Trim()}\u0001{spec.Trim()}\u0001{origin.Trim()}";

    /// <summary>
    /// Rows that share date, partner code, partner name and serial form one slip. Partner fields
    /// are not trimmed here, and rows without a serial for the same date and partner fall into one
    /// group.
    /// </summary>
    internal static string TxGroupKey(LegacyTxRow x)
        => $"{x.Date:yyyyMMdd}\u0001{x.PartnerCode}\u0001{x.PartnerName}\u0001{x.Serial}";

    /// <summary>
    /// 매출/매입 전표 가져오기. 이미 가져온 원본키의 전표는 건너뛰고, 직접 입력한 같은 날짜·거래처·합계 전표가 있으면 중복 의심으로 건너뛴다.
    /// 코너 거래처(매출)는 같은 날짜·거래처의 전표를 한 거래로 묶는다.
    /// <paramref name="productsAsReference"/> — 품목 연결을 참고 품목으로만 한정한다.
    /// </summary>
    private static void ImportTransactions(AppDb db, TransactionKind kind, IReadOnlyList<LegacyTxRow> rows,
        ILegacySource source, LegacyResult result, Action<LegacyProgress>? report, CancellationToken ct,
        bool productsAsReference = false, IReadOnlySet<string>? cornerPartners = null)
    {
        // Rows are grouped into slips, each slip is marked as corner or normal, and one
        // transaction is saved per normal slip, or one merged transaction per date and partner for
        // corner slips. Each slip is keyed by BuildTxSourceKey under the source:sale or
        // source:purchase tag. Seen keys are skipped, and a slip matching a manual entry's date,
        // partner and total is held back as a suspect.
        var entity = kind == TransactionKind.Purchase ? LegacyEntity.Purchase : LegacyEntity.Sale;
        var partnerKind = kind == TransactionKind.Purchase ? PartnerKind.Supplier : PartnerKind.Store;
        var er = result.For(entity);
        var tag = SourceTag(source, kind);
        var baseTag = SourceBaseTag(source);
        var seen = db.GetImportSourceKeys(tag);
        var partners = db.GetPartners(partnerKind);
        // The name lookup keeps the first partner for each case-insensitive trimmed name.
        var partnerIds = partners.GroupBy(p => p.Name.Trim(), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First().Id, StringComparer.OrdinalIgnoreCase);
        var partnerRefs = db.GetMasterRefs(baseTag, partnerKind == PartnerKind.Store ? "store" : "supplier");
        var validPartnerIds = partners.Select(p => p.Id).ToHashSet();
        // 코너 이름이 등록된 거래처.
        var cornerPartnerIds = partners.Where(p => p.CornerNames.Count > 0).Select(p => p.Id).ToHashSet();
        var products = db.GetProducts();
        var productIds = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        var validProductIds = new HashSet<long>();
        var productsById = new Dictionary<long, Product>();
        foreach (var p in products)
        {
            // 참고 등록이면 참고 품목에만 연결한다.
            if (productsAsReference && !IsReferenceProduct(p)) continue;
            productIds[ProductKey(p.Name, p.Spec, p.Origin)] = p.Id;
            validProductIds.Add(p.Id);
            productsById[p.Id] = p;
        }
        var productRefs = db.GetMasterRefs(baseTag, "product");
        // 직접 입력한 전표의 지문(날짜|거래처|금액) — 중복 의심 판정용.
        var manualFps = db.GetManualTransactionFingerprints(kind);
        // 이월 잔액 기준일 전의 자료는 이월 잔액에 이미 반영되어 있으므로 가져오지 않는다.
        var openCutoff = GetOpeningCutoff(db, baseTag);
        if (openCutoff is { } ocd)
        {
            var beforeCut2 = rows.Count;
            // Rows dated before the cutoff are dropped, and rows on the cutoff date itself are
            // kept.
            rows = rows.Where(x => x.Date.Date >= ocd).ToList();
            if (beforeCut2 != rows.Count)
                report?.Invoke(new LegacyProgress(0, 0, $"이월 잔액에 이미 합산된 {ocd:yyyy-MM-dd} 이전 거래 행 {beforeCut2 - rows.Count:N0}건은 건너뜁니다(이중 계산 방지).", LegacyLogKind.Info));
        }
        // 코너 거래처는 같은 날짜·거래처의 전표를 하나의 거래로 묶는다(일반 거래처는 전표별 그룹).
        var modeGroups = new List<(bool IsCorner, List<IGrouping<string, LegacyTxRow>> Groups)>();
        var cornerGroupIndex = new Dictionary<string, int>(StringComparer.Ordinal);
        // GroupBy keeps the order in which keys first appear, so slips are handled in source
        // order.
        foreach (var group in rows.GroupBy(TxGroupKey))
        {
            var first = group.First();
            bool isCorner;
            // Only sales can be corner slips. The explicit corner list in options, matched by
            // trimmed code or name, wins; otherwise the partner resolved by valid code ref or by
            // name must have corner names.
            if (kind != TransactionKind.Sale)
                isCorner = false;
            else
            {
                var code = (first.PartnerCode ?? "").Trim();
                var nameTrim = (first.PartnerName ?? "").Trim();
                if (cornerPartners is { Count: > 0 } && ((code.Length > 0 && cornerPartners.Contains(code)) || (nameTrim.Length > 0 && cornerPartners.Contains(nameTrim)))) isCorner = true;
                else if (cornerPartnerIds.Count == 0) isCorner = false;
                else
                {
                    long pid = code.Length > 0 && partnerRefs.TryGetValue(code, out var rid) && validPartnerIds.Contains(rid) ? rid : partnerIds.GetValueOrDefault(nameTrim);
                    isCorner = pid != 0 && cornerPartnerIds.Contains(pid);
                }
            }
            if (isCorner)
            {
                // Corner slips with the same date, partner code and partner name share one entry.
                // Three slips for one corner partner on one day, for example, become one entry
                // holding three groups, while a normal partner's three slips stay three entries.
                var pk = $"{first.Date:yyyyMMdd}\u001F{first.PartnerCode}\u001F{first.PartnerName}";
                if (cornerGroupIndex.TryGetValue(pk, out var gi)) modeGroups[gi].Groups.Add(group);
                else
                {
                    cornerGroupIndex[pk] = modeGroups.Count;
                    modeGroups.Add((true, new List<IGrouping<string, LegacyTxRow>> { group }));
                }
            }
            else modeGroups.Add((false, new List<IGrouping<string, LegacyTxRow>> { group }));
        }

        // This map is loaded only when a corner entry has some slips that were already imported.
        Dictionary<string, long>? refMap = null;
        var groupTotal = modeGroups.Count; var groupDone = 0;
        foreach (var (isCorner, groupsInRow) in modeGroups)
        {
            ct.ThrowIfCancellationRequested();
            groupDone++;
            var first = groupsInRow[0].First();
            var partnerName = (first.PartnerName ?? "").Trim();
            // A missing partner name skips the whole entry and counts every slip in it as an
            // error.
            if (partnerName.Length == 0) { er.Error += groupsInRow.Count; result.Errors.Add($"[{LegacyEntityInfo.Label(entity)}] 거래처 없는 전표 건너뜀 ({first.Date:yyyy-MM-dd})"); report?.Invoke(new LegacyProgress(groupDone, groupTotal, "✗ 거래처 없는 전표 건너뜀", LegacyLogKind.Error)); continue; }
            // 그룹 안의 각 전표를 따로 걸러낸다(일부만 새로 들어온 거래)
            var keyed = groupsInRow.Select(g => (Group: g, Key: BuildTxSourceKey(g.First(), g))).ToList();
            var fresh = keyed.Where(x => !seen.Contains(x.Key)).ToList();
            if (fresh.Count == 0) { er.Duplicate += keyed.Count; report?.Invoke(new LegacyProgress(groupDone, groupTotal, $"= {partnerName} {first.Date:yyyy-MM-dd} (이미 가져옴)", LegacyLogKind.Skipped)); continue; }
            er.Duplicate += keyed.Count - fresh.Count;
            var fc = (first.PartnerCode ?? "").Trim();
            // Partner resolution for did: a valid code ref first, then the name; otherwise a new
            // partner is created and registered by name and, when there is a code, by a master ref
            // for later rows and runs.
            long did, dr = 0; bool dok = fc.Length > 0 && partnerRefs.TryGetValue(fc, out dr) && validPartnerIds.Contains(dr); if (dok) did = dr; else if (!partnerIds.TryGetValue(partnerName, out did)) { did = db.SavePartner(new Partner(0, partnerKind, partnerName, "", "", "", "", "타사 데이터 가져오기(거래에서 자동 생성)", true)); partnerIds[partnerName] = did; validPartnerIds.Add(did); if (fc.Length > 0) { db.SaveMasterRef(baseTag, partnerKind == PartnerKind.Store ? "store" : "supplier", fc, did); partnerRefs[fc] = did; } }
            var slips = new List<(string Key, List<TransactionLine> Lines)>();
            foreach (var (g, key) in fresh)
            {
                var lines = BuildImportedLines(g, isCorner, productRefs, validProductIds, productIds, productsById);
                // A slip whose rows all lack product names yields no lines and counts as an error;
                // the rest of the entry continues.
                if (lines.Count == 0) { er.Error++; result.Errors.Add($"[{LegacyEntityInfo.Label(entity)}] 품목 없는 전표 건너뜀 ({partnerName} {first.Date:yyyy-MM-dd})"); report?.Invoke(new LegacyProgress(groupDone, groupTotal, "✗ " + partnerName + " 품목 없는 전표 건너뜀", LegacyLogKind.Error)); continue; }
                // 같은 날짜·같은 거래처·같은 합계의 직접 입력 전표가 있으면 중복 의심으로 건너뛴다.
                var supplyTotal = lines.Sum(x => x.Amount);
                // The fingerprint uses the lines' summed amount passed through
                // AppDb.FingerprintAmount, so it is compared in the same format as the manual
                // fingerprints.
                var slipFp = $"{first.Date:yyyy-MM-dd}|{did}|{AppDb.FingerprintAmount(supplyTotal)}";
                if (manualFps.Contains(slipFp))
                {
                    er.Suspect++;
                    result.Errors.Add($"[{LegacyEntityInfo.Label(entity)}] ⚠ 중복 의심 건너뜀: {partnerName} {first.Date:yyyy-MM-dd} {lines.Sum(x => x.Amount):N0}원 — 바로장부에 직접 입력한 같은 전표가 있습니다. 직접 입력분을 지우면 다음 가져오기 때 들어옵니다.");
                    report?.Invoke(new LegacyProgress(groupDone, groupTotal, $"⚠ {partnerName} {first.Date:yyyy-MM-dd} 중복 의심(직접 입력분 있음) 건너뜀", LegacyLogKind.Error));
                    continue;
                }
                slips.Add((key, lines));
            }
            if (slips.Count == 0) continue;
            // A normal entry always holds exactly one group, so slips has at most one element
            // here.
            if (!isCorner)
            {
                var (key, lines) = slips[0];
                var draft = new TransactionDraft(0, first.Date, kind, did, partnerName, "타사 데이터 가져오기", lines);
                // When ok is false the slip counts as a duplicate, and its key is not added to
                // seen.
                db.SaveImportedTransaction(draft, tag, key, out var ok);
                if (ok) { er.Added++; seen.Add(key); report?.Invoke(new LegacyProgress(groupDone, groupTotal, $"+ {partnerName} {first.Date:yyyy-MM-dd} · {lines.Count}품목 추가", LegacyLogKind.Added)); }
                else { er.Duplicate++; report?.Invoke(new LegacyProgress(groupDone, groupTotal, $"= {partnerName} {first.Date:yyyy-MM-dd} (이미 가져옴)", LegacyLogKind.Skipped)); }
            }
            else
            {
                var existingIds = new List<long>();
                // When some slips of this corner entry were imported earlier, the ids of the
                // transactions holding them are collected in ascending order, without zeros, and
                // passed to the merged save.
                if (fresh.Count < keyed.Count)
                {
                    refMap ??= db.GetImportSourceRefMap(tag); // 이미 가져온 전표가 들어간 거래 번호
                    existingIds = keyed.Where(x => seen.Contains(x.Key))
                        .Select(x => refMap.GetValueOrDefault(x.Key)).Where(id => id > 0).Distinct().Order().ToList();
                }
                var allLines = slips.SelectMany(x => x.Lines).ToList();
                var selectedKeys = slips.Select(x => x.Key).ToList();
                var coll = new TransactionDraft(0, first.Date, kind, did, partnerName, "타사 데이터 가져오기", allLines);
                var newId = db.SaveImportedMergedTransaction(coll, tag, selectedKeys, existingIds,
                    out var newlyCreated, out var usedExisting, out var usedAnnotated);
                // usedExisting and usedAnnotated only choose the wording of the message;
                // newlyCreated decides whether the keys count as added or as duplicates.
                if (newlyCreated)
                {
                    er.Added += selectedKeys.Count;
                    // refMap is kept in step, so a later corner entry that shares these keys
                    // resolves to this transaction.
                    foreach (var key in selectedKeys) { seen.Add(key); if (refMap is not null) refMap[key] = newId; }
                    var what = usedExisting ? "이미 있던 같은 날 거래에 붙임"
                        : usedAnnotated ? "같은 날 거래가 세금계산서·신고에 묶여 있어 새 거래로"
                        : selectedKeys.Count > 1 ? $"코너 전표 {selectedKeys.Count}장을 한 거래로"
                        : "코너 거래처";
                    report?.Invoke(new LegacyProgress(groupDone, groupTotal, $"+ {partnerName} {first.Date:yyyy-MM-dd} · {allLines.Count}품목 추가 ({what})", LegacyLogKind.Added));
                }
                else { er.Duplicate += selectedKeys.Count; report?.Invoke(new LegacyProgress(groupDone, groupTotal, $"= {partnerName} {first.Date:yyyy-MM-dd} (이미 가져옴)", LegacyLogKind.Skipped)); }
            }
        }
    }

    /// <summary>원본 한 전표(행 그룹)를 거래 라인으로 바꾼다. 품목명이 빈 행은 건너뛴다.
    /// 연결된 품목의 이름·규격이 원본과 다르면 품목 정보를 쓰고, 원본 이름은 비고에 [원본: ..]으로 남긴다.</summary>
    private static List<TransactionLine> BuildImportedLines(IEnumerable<LegacyTxRow> slipRows, bool isCorner,
        Dictionary<string, long> productRefs, HashSet<long> validProductIds, Dictionary<string, long> productIds,
        Dictionary<long, Product> productsById)
    {
        var lines = new List<TransactionLine>();
        foreach (var line in slipRows)
        {
            var lineName = (line.ProductName ?? "").Trim();
            if (lineName.Length == 0) continue;
            var origin = LegacyNormalize.Origin(line.Origin);
            var spec = LegacyNormalize.Spec(line.Spec);
            var unit = LegacyNormalize.Unit(line.Unit);

            // 원본 코드 연결이 우선이고, 없으면 이름·규격·원산지로 찾는다.
            long lineProductId = 0;
            var lineCode = (line.ProductCode ?? "").Trim();
            // The code ref is tried first. If the code is empty, unknown or points outside
            // validProductIds, the name/spec/origin key is used, and a miss leaves the id at 0, an
            // unlinked line.
            if (lineCode.Length == 0 || !productRefs.TryGetValue(lineCode, out lineProductId) || !validProductIds.Contains(lineProductId))
                productIds.TryGetValue(ProductKey(lineName, spec, origin), out lineProductId);
            // A zero amount is recomputed as quantity times unit price, so 3 × 12,000 gives
            // 36,000; a nonzero amount is kept even if it differs from that product.
            var amt = line.Amount != 0 ? line.Amount : line.Quantity * line.UnitPrice;
            var lName = lineName; var lSpec = spec; var lUnit = unit; var lOrigin = origin;
            var memo = (line.Memo ?? "").Trim();
            // For example, a source line Apple with spec 5kg linked to a product named Apples
            // takes the product's fields and gets the memo [원본: Apple/5kg]. With an empty spec,
            // only the name appears in the memo.
            if (lineProductId != 0 && productsById.TryGetValue(lineProductId, out var op)
                && (!string.Equals(op.Name.Trim(), lineName, StringComparison.Ordinal)
                    || !string.Equals(op.Spec.Trim(), spec, StringComparison.Ordinal)))
            {
                lName = op.Name; lSpec = op.Spec; lUnit = op.Unit; lOrigin = op.Origin;
                var srcLabel = spec.Length > 0 ? lineName + "/" + spec : lineName;
                memo = memo.Length > 0 ? memo + " [원본: " + srcLabel + "]" : "[원본: " + srcLabel + "]";
            }
            // 코너 거래처면 등급을 코너 칸에 넣는다.
            var lineGrade = LegacyNormalize.Grade(line.Grade);
            lines.Add(new TransactionLine(lineProductId, lineCode, lName, lOrigin, lSpec, lUnit,
                line.Quantity, line.UnitPrice, amt, memo, isCorner ? "" : lineGrade,
                0, 0, 0, "", 0, LegacyNormalize.Shipper(line.Shipper), isCorner ? lineGrade : ""));
        }
        return lines;
    }

    /// <summary>
    /// Tax invoices are deduplicated by source key when there is one, with a fallback that attaches
    /// the key to a matching invoice imported earlier without a key. Keyless rows are checked by
    /// approval number, date, type, business number and supply amount. The partner id comes from a
    /// code ref, then the name, and stays 0 when neither matches; no partner is created here.
    /// </summary>
    private static void ImportTaxInvoices(AppDb db, ILegacySource source, IReadOnlyList<LegacyTaxInvoiceRow> rows,
        LegacyResult result, Action<LegacyProgress>? report, CancellationToken ct)
    {
        var er = result.For(LegacyEntity.TaxInvoice);
        var tag = SourceBaseTag(source) + ":taxinvoice";
        var seen = db.GetImportSourceKeys(tag);
        var storeRefs = db.GetMasterRefs(SourceBaseTag(source), "store");
        var supplierRefs = db.GetMasterRefs(SourceBaseTag(source), "supplier");
        var supplyMasters = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in db.GetPartners(PartnerKind.Store)) supplyMasters.TryAdd(p.Name.Trim(), p.Id);
        var procureMasters = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in db.GetPartners(PartnerKind.Supplier)) procureMasters.TryAdd(p.Name.Trim(), p.Id);
        var processed = 0; var total = rows.Count;
        foreach (var row in rows)
        {
            ct.ThrowIfCancellationRequested();
            processed++;
            string typeLabel = row.IsSale ? "매출" : "매입";
            // A blank partner name becomes a placeholder label instead of causing the row to be
            // skipped.
            var partnerName = string.IsNullOrWhiteSpace(row.PartnerName) ? "(상호 없음)" : row.PartnerName.Trim();
            var bizText = (row.BusinessNumber ?? "").Trim();
            var approval = (row.ApprovalNo ?? "").Trim();
            var key = (row.SourceKey ?? "").Trim();
            if (key.Length > 0)
            {
                if (seen.Contains(key)) { er.Duplicate++; report?.Invoke(new LegacyProgress(processed, total, $"= {partnerName} {row.Date:yyyy-MM-dd} 세금계산서 (이미 있음)", LegacyLogKind.Skipped)); continue; }
                // 원본키 없이 예전에 가져온 같은 세금계산서가 있으면 원본키만 붙인다.
                var bare = db.FindUnreferencedTaxInvoice(tag, row.Date, typeLabel, bizText, row.SupplyAmount);
                // A positive id means a keyless earlier import matched, so it counts as a
                // duplicate and only the key is attached.
                if (bare > 0)
                {
                    db.AddImportSourceRef(tag, key, bare); seen.Add(key);
                    er.Duplicate++; report?.Invoke(new LegacyProgress(processed, total, $"= {partnerName} {row.Date:yyyy-MM-dd} 세금계산서 (예전에 가져온 장 — 원본키만 붙임)", LegacyLogKind.Skipped)); continue;
                }
            }
            else if (db.TaxInvoiceExists(approval, row.Date, typeLabel, bizText, row.SupplyAmount))
            {
                // 원본키가 없는 행: 승인번호·날짜·구분·사업자번호·공급가액으로 판정한다.
                er.Duplicate++; report?.Invoke(new LegacyProgress(processed, total, $"= {partnerName} {row.Date:yyyy-MM-dd} 세금계산서 (이미 있음)", LegacyLogKind.Skipped)); continue;
            }
            var code = (row.PartnerCode ?? "").Trim();
            var refs = row.IsSale ? storeRefs : supplierRefs;
            // Unlike the other importers, this lookup does not check the code ref against current
            // partner ids.
            long pid = code.Length > 0 && refs.TryGetValue(code, out var codePid) ? codePid
                : (row.IsSale ? supplyMasters : procureMasters).TryGetValue(partnerName, out var nmPid) ? nmPid : 0;
            var taxKind = TaxTypeOfLegacy(row.TaxType, row.TaxAmount);
            var record = new TaxInvoiceRecord(0, row.Date, typeLabel, partnerName, bizText,
                row.SupplyAmount, row.TaxAmount, row.IsSale ? "발행" : "수취",
                string.IsNullOrWhiteSpace(row.Memo) ? "타사 데이터 가져오기" : row.Memo.Trim(),
                approval, false, false, row.ItemsJson ?? "", "청구", taxKind, "", pid, 0, "", "", "", "");
            // The key ref is saved after the invoice, so a keyless row leaves no ref and is found
            // again next time through TaxInvoiceExists.
            var invoiceId = db.SaveTaxInvoice(record);
            if (key.Length > 0) { db.AddImportSourceRef(tag, key, invoiceId); seen.Add(key); }
            er.Added++;
            report?.Invoke(new LegacyProgress(processed, total, $"+ {partnerName} {row.Date:yyyy-MM-dd} {typeLabel} 세금계산서 추가", LegacyLogKind.Added));
        }
    }

    /// <summary>원본의 세금 구분을 과세/면세/영세 중 하나로 맞춘다. 알 수 없으면 세액이 있으면 과세, 없으면 면세.</summary>
    internal static string TaxTypeOfLegacy(string? type, decimal tax)
    {
        // Exact trimmed matches pass through unchanged; anything else is decided by the tax
        // amount. An unknown type with tax 1,000 becomes 과세 and with tax 0 becomes 면세, so 영세 is
        // kept only when the source states it.
        var t = (type ?? "").Trim();
        if (t == "과세" || t == "면세" || t == "영세") return t;
        return tax != 0 ? "과세" : "면세";
    }

    /// <summary>
    /// Collections go to store partners and payments to supplier partners. Each row is keyed by
    /// BuildPaymentSourceKey under its own tag and is skipped when already seen, when it is a
    /// second opening-balance row for the same partner, or when it matches a manual payment
    /// fingerprint; otherwise it is saved against a partner resolved or created as in
    /// ImportTransactions.
    /// </summary>
    private static void ImportPayments(AppDb db, LegacyEntity entity, ILegacySource source,
        IReadOnlyList<LegacyPaymentRow> rows, LegacyResult result, Action<LegacyProgress>? report, CancellationToken ct)
    {
        var er = result.For(entity);
        var kindLabel = entity == LegacyEntity.Collection ? "수금" : "지급";
        var partnerKind = entity == LegacyEntity.Collection ? PartnerKind.Store : PartnerKind.Supplier;
        var label = partnerKind == PartnerKind.Store ? "store" : "supplier";
        var tag = SourceTagPayment(source, entity);
        var baseTag = SourceBaseTag(source);
        var seen = db.GetImportSourceKeys(tag);
        var existing = db.GetPartners(partnerKind);
        var partnerIds = existing.GroupBy(p => p.Name.Trim(), StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First().Id, StringComparer.OrdinalIgnoreCase);
        var partnerRefs = db.GetMasterRefs(baseTag, label);
        var validPartnerIds = existing.Select(p => p.Id).ToHashSet();
        // 직접 입력한 수금·지급의 지문(날짜|거래처|금액) — 중복 의심 판정용.
        var manualFps = db.GetManualPaymentFingerprints(kindLabel);
        // 이월 잔액 기준일 전의 자료는 이월 잔액에 이미 반영되어 있으므로 가져오지 않는다.
        var pcd = GetOpeningCutoff(db, baseTag);
        if (pcd is { } pcdv)
        {
            var beforeCut = rows.Count;
            rows = rows.Where(x => x.Date.Date >= pcdv).ToList();
            if (beforeCut != rows.Count)
                report?.Invoke(new LegacyProgress(0, 0, $"이월 잔액에 이미 합산된 {pcdv:yyyy-MM-dd} 이전 {kindLabel} {beforeCut - rows.Count:N0}건은 건너뜁니다(이중 계산 방지).", LegacyLogKind.Info));
        }
        // 이미 가져온 기초잔액 행의 거래처(키 "yyyyMMdd|거래처|BASEDON"의 가운데).
        const string dedicatedMarker = "|BASEDON";
        // From each seen key ending in |BASEDON, the partner part is taken by dropping the
        // nine-character yyyyMMdd| prefix and the marker; 20230101|C01|BASEDON, for example,
        // yields C01.
        var companyDedicatedKeys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var key in seen)
        {
            // The length check requires at least one character between the prefix and the marker,
            // so a key with an empty partner part is not collected.
            if (key.Length > 9 + dedicatedMarker.Length && key.EndsWith(dedicatedMarker, StringComparison.Ordinal))
                companyDedicatedKeys.Add(key[9..^dedicatedMarker.Length]);
        }

        var processed = 0; var total = rows.Count;
        foreach (var row in rows)
        {
            ct.ThrowIfCancellationRequested();
            processed++;
            var partnerName = (row.PartnerName ?? "").Trim();
            if (partnerName.Length == 0) { er.Error++; result.Errors.Add($"[{kindLabel}] 거래처 없는 행 건너뜀 ({row.Date:yyyy-MM-dd})"); report?.Invoke(new LegacyProgress(processed, total, "✗ 거래처 없는 " + kindLabel + " 건너뜀", LegacyLogKind.Error)); continue; }
            var paymentKey = BuildPaymentSourceKey(row);
            if (seen.Contains(paymentKey)) { er.Duplicate++; report?.Invoke(new LegacyProgress(processed, total, $"= {partnerName} {row.Date:yyyy-MM-dd} {kindLabel} (이미 가져옴)", LegacyLogKind.Skipped)); continue; }
            // 이전 프로그램의 기초잔액은 거래처당 하나만 — 다른 날짜의 기초잔액이 이미 들어왔으면 넣지 않는다.
            if ((row.Serial ?? "").Trim() == "BASEDON")
            {
                // The partner identity is the code when present and the name otherwise, the same
                // choice BuildPaymentSourceKey makes. Add returning false means an opening row for
                // this partner was imported before or was already met earlier in this run.
                var bizId = string.IsNullOrWhiteSpace(row.PartnerCode) ? partnerName : row.PartnerCode.Trim();
                if (!companyDedicatedKeys.Add(bizId))
                {
                    er.Duplicate++;
                    result.Errors.Add($"[{kindLabel}] ⚠ 이전 프로그램 기초잔액 건너뜀: {partnerName} {-row.Amount:N0}원 — 예전에 가져온 기초잔액과 날짜가 다릅니다(이전 프로그램에서 마감을 다시 한 것 같습니다). 이중 계산을 막으려고 넣지 않았습니다.");
                    report?.Invoke(new LegacyProgress(processed, total, "⚠ " + partnerName + " 기초잔액 건너뜀(이미 다른 날짜의 기초잔액 있음)", LegacyLogKind.Error));
                    continue;
                }
            }
            var code = (row.PartnerCode ?? "").Trim();
            // A valid code ref wins; otherwise the first partner with this name is used, and 0
            // means a partner must be created.
            long pid = code.Length > 0 && partnerRefs.TryGetValue(code, out var codePid) && validPartnerIds.Contains(codePid) ? codePid : partnerIds.GetValueOrDefault(partnerName);
            if (pid == 0)
            {
                pid = db.SavePartner(new Partner(0, partnerKind, partnerName, "", "", "", "", "타사 데이터 가져오기(" + kindLabel + "에서 자동 생성)", true));
                partnerIds[partnerName] = pid;
                validPartnerIds.Add(pid);
                if (code.Length > 0) { db.SaveMasterRef(baseTag, label, code, pid); partnerRefs[code] = pid; }
            }
            // The fingerprint amount goes through the same helper as the manual fingerprints, so
            // formats match.
            var fpKey = AppDb.FingerprintAmount(row.Amount);
            var fp = $"{row.Date:yyyy-MM-dd}|{pid}|{fpKey}";
            if (manualFps.Contains(fp))
            {
                er.Suspect++;
                result.Errors.Add($"[{kindLabel}] ⚠ 중복 의심 건너뜀: {partnerName} {row.Date:yyyy-MM-dd} {row.Amount:N0}원 — 바로장부에 직접 입력한 같은 {kindLabel}이 있습니다.");
                report?.Invoke(new LegacyProgress(processed, total, $"⚠ {partnerName} {row.Date:yyyy-MM-dd} {kindLabel} 중복 의심 건너뜀", LegacyLogKind.Error));
                continue;
            }
            var record = new PaymentRecord(0, pid, kindLabel, row.Date, row.Amount,
                (row.Memo ?? "").Trim(), 0, 0);
            // When ok is false the row counts as a duplicate, and its key is not added to seen.
            db.SaveImportedPayment(record, tag, paymentKey, out var ok);
            if (ok) { er.Added++; seen.Add(paymentKey); report?.Invoke(new LegacyProgress(processed, total, $"+ {partnerName} {row.Date:yyyy-MM-dd} {kindLabel}", LegacyLogKind.Added)); }
            else { er.Duplicate++; report?.Invoke(new LegacyProgress(processed, total, $"= {partnerName} {row.Date:yyyy-MM-dd} {kindLabel} (이미 가져옴)", LegacyLogKind.Skipped)); }
        }
    }

    /// <summary>
    /// 이월 잔액 등록 — 기준일 전의 원본 자료를 거래처별 한 줄(기준일 전날의 수금·지급 조정)로 압축한다.
    /// 이 장부에 기준일 이전 가져온 거래가 이미 있으면 이월 잔액은 만들지 않고 검산만 한다.
    /// 기준일은 원본별로 한 번 정해지면 유지한다.
    /// </summary>
    private static void ImportOpeningBalances(AppDb db, ILegacySource source, DateTime cutoff,
        LegacyImportOptions options, LegacyResult result, Action<LegacyProgress>? report, CancellationToken ct)
    {
        // makeOpening is assigned after DoSide is declared but before it is called, so the local
        // function reads the final value.
        bool makeOpening;
        var baseTag = SourceBaseTag(source);
        var cutKey = "legacy.opening_cutoff." + baseTag;
        // Only the date part of the cutoff is used from here on.
        cutoff = cutoff.Date;
        // 이미 등록된 기준일이 있으면 그 기준을 유지한다.
        if (GetOpeningCutoff(db, baseTag) is DateTime prevCutoff)
        {
            // A cutoff saved for this source overrides the requested one, so a later requested
            // date is replaced by the saved date and only a message notes the change.
            if (prevCutoff != cutoff)
                report?.Invoke(new LegacyProgress(0, 0, $"이월 잔액은 이미 {prevCutoff:yyyy-MM-dd} 기준으로 등록돼 있어 그 기준을 유지합니다(기준일 변경은 이중 계산 위험).", LegacyLogKind.Info));
            cutoff = prevCutoff;
        }
        // Opening rows live under their own source:opening tag, keyed by side label and balance
        // key, for example store|c:C01.
        var sourceName = baseTag + ":opening";
        var seen = db.GetImportSourceKeys(sourceName);
        var er = result.For(LegacyEntity.Opening);
        bool Relevant(bool isStore) => isStore
            ? options.Selected.Contains(LegacyEntity.Sale) || options.Selected.Contains(LegacyEntity.Collection)
            : options.Selected.Contains(LegacyEntity.Purchase) || options.Selected.Contains(LegacyEntity.Payment);
        void DoSide(bool isStore)
        {
            if (!Relevant(isStore)) return;
            ct.ThrowIfCancellationRequested();
            var label = isStore ? "store" : "supplier";
            var kindLabel = isStore ? "수금" : "지급";
            var partnerKindLabel = isStore ? "매출처" : "매입처";
            // Balances are read from the source up to To, and only rows dated before the cutoff
            // are counted into the forward balance used here.
            var acc = SourceBalances(source, isStore, options.To, cutoff);
            var resolver = new OpeningPartnerResolver(db, baseTag, isStore);
            int segAdd = 0; decimal segSum = 0;
            foreach (var (key, (name, beforeBalance, _)) in acc)
            {
                ct.ThrowIfCancellationRequested();
                // With makeOpening false no opening rows are written, but the balance check below
                // still runs; a zero balance needs no row.
                if (!makeOpening || beforeBalance == 0) continue;
                var seenKey = label + "|" + key;
                if (seen.Contains(seenKey)) { er.Duplicate++; continue; }
                var pid = resolver.Resolve(key, name, createIfMissing: true);
                if (pid == 0) { er.Error++; result.Errors.Add("[이월 잔액] 거래처 이름 없는 잔액 " + beforeBalance.ToString("N0") + "원 건너뜀"); continue; }
                // 잔액만큼 반대 부호의 수금·지급 조정으로 기록한다.
                var draft = new PaymentRecord(0, pid, kindLabel, cutoff.AddDays(-1), -beforeBalance,
                    $"타사 이월 잔액({cutoff:yyyy-MM-dd} 이전 압축)", 0, 0);
                // The row is dated the day before the cutoff with the opposite sign. A store
                // balance of 300,000, for example, is saved as a collection of -300,000, so the
                // ledger's charges-minus-payments balance rises by 300,000 and reproduces the
                // carried amount.
                db.SaveImportedPayment(draft, sourceName, seenKey, out var fresh);
                if (fresh) { er.Added++; segAdd++; segSum += beforeBalance; report?.Invoke(new LegacyProgress(0, 0, $"+ {name} 이월 {beforeBalance:N0}원", LegacyLogKind.Added)); }
                else er.Duplicate++;
            }
            if (segAdd > 0) report?.Invoke(new LegacyProgress(0, 0, $"{partnerKindLabel} 이월 잔액 {segAdd:N0}곳 · 합계 {segSum:N0}원 등록", LegacyLogKind.Info));
            // CheckBalances runs for each relevant side even when no opening rows were made.
            CheckBalances(db, isStore, acc, resolver, options, result, report);
        }
        // 기준일 이전에 이미 가져온 거래·수금·지출이 있으면 이월 잔액을 만들지 않는다(이중 계산 방지).
        int tcAll = 0;
        // Counts imported transaction and payment rows dated before the cutoff for each relevant
        // side. Any such row means that period is already in the ledger, and an opening balance
        // would count it a second time.
        foreach (var side in new[] { true, false })
            if (Relevant(side))
                tcAll += db.CountImportedRowsBefore(SourceTag(source, side ? TransactionKind.Sale : TransactionKind.Purchase), SourceTagPayment(source, side ? LegacyEntity.Collection : LegacyEntity.Payment), cutoff);
        makeOpening = tcAll == 0;
        if (!makeOpening)
        {
            var skip = $"⚠ 이 장부에는 {cutoff:yyyy-MM-dd} 이전 거래가 이미 {tcAll:N0}건 들어 있어 '이월 잔액'은 만들지 않았습니다(이중 계산 방지). 잔액은 아래 검산 결과로 확인하세요.";
            result.Notes.Add(skip); report?.Invoke(new LegacyProgress(0, 0, skip, LegacyLogKind.Info));
        }
        // The store side runs before the supplier side, and each side decides its own relevance.
        DoSide(isStore: true);
        DoSide(isStore: false);
        // 처음 이월 잔액을 만들 때 기준일과 산정 기준을 기록한다.
        if (makeOpening && db.GetSetting(cutKey, "").Length == 0)
        {
            // The cutoff and basis are saved only the first time an opening balance is made, in
            // the invariant yyyy-MM-dd form that GetOpeningCutoff parses.
            db.SaveSetting(cutKey, cutoff.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            db.SaveSetting(OpeningBasisKey(baseTag), OpeningBasisValue);
        }
    }

    /// <summary>
    /// 이월 잔액을 만들지 않고 원본과 이 장부의 거래처별 잔액만 검산한다.
    /// </summary>
    private static void VerifyBalancesOnly(AppDb db, ILegacySource source, LegacyImportOptions options,
        LegacyResult result, Action<LegacyProgress>? report, CancellationToken ct)
    {
        // For each relevant side, whole-period source balances are compared with the ledger. When
        // a side lacks either its transaction or its payment entity, CheckBalances gets an empty
        // map and no resolver, which only reports that the check was skipped.
        var baseTag = SourceBaseTag(source);
        foreach (var isStore in new[] { true, false })
        {
            ct.ThrowIfCancellationRequested();
            var anyRelevant = (isStore ? (options.Selected.Contains(LegacyEntity.Sale) || options.Selected.Contains(LegacyEntity.Collection))
                : (options.Selected.Contains(LegacyEntity.Purchase) || options.Selected.Contains(LegacyEntity.Payment)));
            if (!anyRelevant) continue;
            if (!BalanceVerifiable(options, isStore))
            {
                CheckBalances(db, isStore, new Dictionary<string, (string Name, decimal Forward, decimal Presentation)>(), null, options, result, report);
                continue;
            }
            var acc = SourceBalances(source, isStore, options.To, null);
            var resolver = new OpeningPartnerResolver(db, baseTag, isStore);
            CheckBalances(db, isStore, acc, resolver, options, result, report);
        }
    }

    /// <summary>
    /// Resolves balance keys from SourceBalances (c: plus code, or n: plus name) to local ids of
    /// one partner kind: a valid code ref first, then the first partner with that name, and
    /// optionally a new partner. New partners update its own maps, so later calls in the same pass
    /// see them.
    /// </summary>
    private sealed class OpeningPartnerResolver
    {
        private readonly AppDb _db;
        private readonly string _baseTag;
        private readonly string _entityTag;
        private readonly PartnerKind _kind;
        private readonly Dictionary<string, long> _byName = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, long> _refs;
        private readonly HashSet<long> _validIds;
        public OpeningPartnerResolver(AppDb db, string baseTag, bool isStore)
        {
            _db = db; _baseTag = baseTag; _kind = isStore ? PartnerKind.Store : PartnerKind.Supplier;
            _entityTag = isStore ? "store" : "supplier";
            var existing = db.GetPartners(_kind);
            foreach (var p in existing) _byName.TryAdd(p.Name.Trim(), p.Id);
            _refs = db.GetMasterRefs(baseTag, _entityTag);
            _validIds = existing.Select(p => p.Id).ToHashSet();
        }
        public long Resolve(string key, string name, bool createIfMissing)
        {
            // n: keys give no code, so they resolve by name only; the name argument, not the key,
            // is used for the name lookup.
            var code = key.StartsWith("c:", StringComparison.Ordinal) ? key[2..] : "";
            if (code.Length > 0 && _refs.TryGetValue(code, out var rid) && _validIds.Contains(rid)) return rid;
            if (name.Length > 0 && _byName.TryGetValue(name, out var nid)) return nid;
            // Without createIfMissing, or without a name, an unmatched key resolves to 0, and
            // callers skip it.
            if (!createIfMissing || name.Length == 0) return 0;
            var pid = _db.SavePartner(new Partner(0, _kind, name, "", "", "", "", "타사 데이터 가져오기(이월 잔액에서 자동 생성)", true));
            _byName[name] = pid; _validIds.Add(pid);
            if (code.Length > 0) { _db.SaveMasterRef(_baseTag, _entityTag, code, pid); _refs[code] = pid; }
            return pid;
        }
    }

    /// <summary>
    /// A side can be checked only when both its charges and its payments were imported; sales
    /// without collections, for example, could never match the source.
    /// </summary>
    private static bool BalanceVerifiable(LegacyImportOptions options, bool isStore) => isStore
        ? (options.Selected.Contains(LegacyEntity.Sale) && options.Selected.Contains(LegacyEntity.Collection))
        : (options.Selected.Contains(LegacyEntity.Purchase) && options.Selected.Contains(LegacyEntity.Payment));

    /// <summary>원본 데이터의 거래처별 잔액. Forward = 기준일 전 잔액, Presentation = <paramref name="to"/>까지의 전체 잔액.</summary>
    private static Dictionary<string, (string Name, decimal Forward, decimal Presentation)> SourceBalances(ILegacySource source, bool isStore,
        DateTime? to, DateTime? cutoff)
    {
        // Reads all source rows up to to, with no lower bound, adding transaction amounts and
        // subtracting payment amounts per partner key. A sale of 100,000 before the cutoff, a sale
        // of 50,000 after it and a collection of 30,000 before it give Forward 70,000 and
        // Presentation 120,000. With a null cutoff, Forward stays 0.
        var tx = isStore ? source.GetSales(null, to) : source.GetPurchases(null, to);
        var pay = isStore ? source.GetCollections(null, to) : source.GetPayments(null, to);
        var acc = new Dictionary<string, (string Name, decimal Forward, decimal Presentation)>(StringComparer.OrdinalIgnoreCase);
        void Accumulate(string code, string name, DateTime date, decimal signedAmount)
        {
            // Rows with a code are keyed by code and others by name, so a partner that appears
            // both with and without a code forms two keys.
            var key = code.Length > 0 ? "c:" + code : "n:" + name;
            acc.TryGetValue(key, out var cur);
            // The first non-empty name seen for a key is kept for all later rows.
            acc[key] = (cur.Name is { Length: > 0 } ? cur.Name : name,
                cur.Forward + (cutoff is { } c && date.Date < c ? signedAmount : 0),
                cur.Presentation + signedAmount);
        }
        foreach (var row in tx)
        {
            // A zero amount is replaced by quantity times unit price, the same rule
            // BuildImportedLines uses.
            var amt = row.Amount != 0 ? row.Amount : row.Quantity * row.UnitPrice;
            Accumulate((row.PartnerCode ?? "").Trim(), (row.PartnerName ?? "").Trim(), row.Date, amt);
        }
        foreach (var row in pay)
            Accumulate((row.PartnerCode ?? "").Trim(), (row.PartnerName ?? "").Trim(), row.Date, -row.Amount);
        return acc;
    }

    /// <summary>원본 잔액과 바로장부 잔액을 거래처별로 비교해 일치·불일치를 보고한다.</summary>
    private static void CheckBalances(AppDb db, bool isStore,
        Dictionary<string, (string Name, decimal Forward, decimal Presentation)> acc, OpeningPartnerResolver? resolver,
        LegacyImportOptions options, LegacyResult result, Action<LegacyProgress>? report)
    {
        // Source Presentation totals are summed per resolved partner, since several keys can
        // resolve to one id, and kept in the field named Forward. They are compared with the
        // ledger's charges minus payments up to To, and differences under 0.01 count as matching.
        // Keys without an existing partner are left out.
        var payLabel = isStore ? "수금" : "지급";
        var partnerKindLabel = isStore ? "매출처" : "매입처";
        if (!BalanceVerifiable(options, isStore) || resolver is null)
        {
            report?.Invoke(new LegacyProgress(0, 0, partnerKindLabel + " 잔액 검산 생략 — 거래와 " + payLabel + "을 함께 가져와야 검산할 수 있습니다.", LegacyLogKind.Info)); return;
        }
        var charges = db.GetPartnerChargeTotals(isStore ? TransactionKind.Sale : TransactionKind.Purchase, options.To);
        var payments = db.GetPaymentTotalsByPartner(payLabel, options.To);
        var ours = new Dictionary<long, (string Name, decimal Forward)>();
        foreach (var (key, a) in acc)
        {
            var pid = resolver.Resolve(key, a.Name, createIfMissing: false); if (pid == 0) continue;
            ours.TryGetValue(pid, out var cur);
            ours[pid] = (cur.Name is { Length: > 0 } ? cur.Name : a.Name, cur.Forward + a.Presentation);
        }
        int bad = 0, ok = 0;
        foreach (var (pid, exp) in ours)
        {
            // A partner missing from either ledger total counts as 0 on that side.
            var ourBal = charges.GetValueOrDefault(pid) - payments.GetValueOrDefault(pid);
            if (Math.Abs(ourBal - exp.Forward) < 0.01m) { ok++; continue; }
            bad++;
            // Only the first 20 mismatches are listed in Errors, while the summary count below
            // includes all of them.
            if (bad <= 20) result.Errors.Add($"[검산] ⚠ 잔액 불일치: {exp.Name} — 원본 {exp.Forward:N0}원 vs 바로장부 {ourBal:N0}원 (바로장부에 직접 입력한 거래가 있으면 정상 차이일 수 있음)");
        }
        var line = $"{partnerKindLabel} 잔액 검산: {ok:N0}곳 일치 · {bad:N0}곳 불일치" + (bad > 0 ? " — 아래 상세 확인" : " ✔");
        result.Notes.Add(bad > 0 ? "⚠ " + line : line);
        report?.Invoke(new LegacyProgress(0, 0, line, bad > 0 ? LegacyLogKind.Error : LegacyLogKind.Info));
    }

    /// <summary>원본 구분 태그 — 가져온 행의 원본키와 설정키를 원본별로 나눈다.</summary>
    internal static string SourceBaseTag(ILegacySource source) => source switch
    {
        ILegacySourceTag t => t.SourceBaseTag,
        ExcelLegacySource => "excel",
        _ => source.GetType().Name.Replace("LegacySource", "").ToLowerInvariant()
    };

    /// <summary>원본별 이월 잔액 기준일(없으면 null).</summary>
    private static DateTime? GetOpeningCutoff(AppDb db, string baseTag)
        => DateTime.TryParseExact(db.GetSetting("legacy.opening_cutoff." + baseTag, ""), "yyyy-MM-dd",
               System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d)
            ? d.Date : null;
    /// <summary>
    /// Gives source:collection for collections and source:payment for any other entity.
    /// </summary>
    private static string SourceTagPayment(ILegacySource source, LegacyEntity entity) => SourceBaseTag(source) + ":" + (entity == LegacyEntity.Collection ? "collection" : "payment");

    /// <summary>
    /// 수금/지출의 원본키. 원본 일련번호가 있으면 날짜+거래처+일련번호,
    /// 없으면 날짜+거래처+금액+비고로 만든 해시를 쓴다.
    /// </summary>
    internal static string BuildPaymentSourceKey(LegacyPaymentRow row)
    {
        // The partner code wins over the name for the partner part, as in BuildTxSourceKey.
        var partner = string.IsNullOrWhiteSpace(row.PartnerCode) ? (row.PartnerName ?? "").Trim() : row.PartnerCode.Trim();
        if (!string.IsNullOrWhiteSpace(row.Serial))
            return $"{row.Date:yyyyMMdd}|{partner}|{row.Serial.Trim()}";
        // Without a serial, the invariantly formatted amount and trimmed memo are hashed and the
        // first 16 hex digits of the SHA-1 are kept. Two rows on the same date for the same
        // partner with equal amount and memo therefore get the same key, and the second is treated
        // as already imported.
        var raw = $"{row.Date:yyyyMMdd}|{partner}|{row.Amount.ToString(CultureInfo.InvariantCulture)}|{(row.Memo ?? "").Trim()}";
        var hash = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(raw))).Substring(0, 16);
        return $"{row.Date:yyyyMMdd}|{partner}|{hash}";
    }

    /// <summary>
    /// Lower-cases the kind name, giving for example source:sale or source:purchase.
    /// </summary>
    private static string SourceTag(ILegacySource source, TransactionKind kind) => SourceBaseTag(source) + ":" + kind.ToString().ToLowerInvariant();

    /// <summary>
    /// 전표의 원본키. 원본 전표 번호가 있으면 날짜+거래처(코드 또는 이름)+전표 번호,
    /// 없으면 전표 행(품목·규격·수량·단가·금액)으로 만든 해시를 쓴다.
    /// </summary>
    internal static string BuildTxSourceKey(LegacyTxRow first, IEnumerable<LegacyTxRow> group)
    {
        // The partner code wins over the name; the serial, when present, makes the key readable,
        // with no hash.
        var partner = string.IsNullOrWhiteSpace(first.PartnerCode) ? first.PartnerName.Trim() : first.PartnerCode.Trim();
        if (!string.IsNullOrWhiteSpace(first.Serial))
            return $"{first.Date:yyyyMMdd}|{partner}|{first.Serial.Trim()}";
        // Rows are sorted by name, spec, quantity and unit price before hashing, so the key does
        // not depend on the order rows arrive in; the amount is part of the hashed text but not of
        // the ordering.
        var sb = new StringBuilder();
        foreach (var x in group.OrderBy(t => t.ProductName, StringComparer.Ordinal)
                     .ThenBy(t => t.Spec, StringComparer.Ordinal).ThenBy(t => t.Quantity).ThenBy(t => t.UnitPrice))
            sb.Append(x.ProductName.Trim()).Append('|').Append(x.Spec.Trim()).Append('|')
              .Append(x.Quantity.ToString(CultureInfo.InvariantCulture)).Append('|')
              .Append(x.UnitPrice.ToString(CultureInfo.InvariantCulture)).Append('|')
              .Append(x.Amount.ToString(CultureInfo.InvariantCulture)).Append(';');
        // 16 hex digits of the SHA-1 of the joined rows are kept behind the date and partner, so
        // slips with identical contents on different days or for different partners still get
        // different keys.
        var hash = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(sb.ToString()))).Substring(0, 16);
        return $"{first.Date:yyyyMMdd}|{partner}|{hash}";
    }
}
