/*
 * Groups card-expense money records by merchant and keeps a per-merchant VAT class and expense
 * category that are also pushed onto past records. Groups loads records, saved business numbers,
 * VAT rules and linked card-mail receipts from AppDb, and keys each group "B:" plus a business
 * number, "N:" plus a normalized name, or "PG:" when a payment agent hides the real store. Apply
 * and ApplyCategory save the choice under the group key and the name key, then regroup over the
 * whole date range to update every matching record. ApplyRuleForLinked reuses those saved choices
 * for one newly linked record, and ExportTaxFree writes the tax-free rows to a spreadsheet with
 * copied evidence files.
 */
namespace JalvaTec;

/// <summary>카드 지출을 업체별로 묶고, 면세인지 과세인지를 사장님이 한 번 정하면 기존 거래에도 그대로 맞춰 줌.</summary>
internal static class CardMerchants
{
    public const string Kind = "카드지출";

    /// <summary>카드 메일의 가맹점 이름이 결제대행사면 실제 상점이 아님.</summary>
    private static readonly string[] PaymentAgents =
    {
        "나이스정보통신", "나이스페이", "네이버파이낸셜", "엔에이치엔케이씨피", "케이씨피", "KCP",
        "이니시스", "케이지이니시스", "한국정보통신", "이지페이", "스마일페이", "카카오페이",
        "토스페이먼츠", "비바리퍼블리카", "페이레터", "케이에스넷", "다날", "헥토파이낸셜",
        "세틀뱅크", "스마트로", "금융결제원", "KG모빌리언스", "모빌리언스", "갤럭시아머니트리",
        "한국결제네트웍스", "페이코", "엔에이치엔페이코", "쿠팡페이", "11번가", "SSG페이",
        "엘페이", "섹타나인", "페이민트", "다우데이타", "키움페이", "uplus", "엘지유플러스", "LG유플러스",
        "PAYPAL", "페이팔",
    };

    /// <summary>
    /// Strips corporate-form markers after the shared normalization, so "(주)가나" and "가나주식회사" yield
    /// the same name key.
    /// </summary>
    private static string Norm(string name) =>
        HometaxInvoiceFile.Norm(name).Replace("(주)", "").Replace("㈜", "").Replace("주식회사", "");

    public static bool IsPaymentAgent(string merchant)
    {
        // Spaces are removed and both sides are uppercased, so "kcp" matches "KCP"; the test is a
        // substring match, so any name containing an agent name counts, and an empty or null name
        // is never an agent.
        string n = Norm(merchant ?? "").Replace(" ", "").ToUpperInvariant();
        return n.Length > 0 && PaymentAgents.Any(a => n.Contains(a.ToUpperInvariant(), StringComparison.Ordinal));
    }

    /// <summary>
    /// Loads receipts over a range wide enough to cover all of them and keeps only those linked to
    /// a money record; when several receipts link to one record, the first returned is used.
    /// </summary>
    private static Dictionary<long, CardMailReceipt> LinkedReceipts(AppDb db) =>
        db.GetCardMailReceipts(new DateTime(1900, 1, 1), new DateTime(2999, 12, 31))
          .Where(r => r.MoneyRecordId > 0)
          .GroupBy(r => r.MoneyRecordId)
          .ToDictionary(g => g.Key, g => g.First());

    /// <summary>
    /// A business number is trusted only at exactly 10 characters; otherwise the normalized vendor
    /// name is the key.
    /// </summary>
    internal static string ReceiptKey(CardMailReceipt r) =>
        r.Slip is { BizNo.Length: 10 } s ? "B:" + s.BizNo : "N:" + Norm(r.Vendor);

    /// <summary>그루핑 키 — 사업자번호(홈택스 기록)가 있으면 그 10자리가 정본. 같은 업체가 상호 철자 차이로 갈라지지 않게 함.</summary>
    public static string KeyOf(MoneyRecord r, IReadOnlyDictionary<long, string> bizNos) =>
        bizNos.TryGetValue(r.Id, out var b) && b.Length > 0 ? "B:" + b : "N:" + Norm(r.PartnerName);

    /// <summary>기간 안 카드 지출을 업체별로 묶음 (저장된 분류를 붙여서).</summary>
    public static List<Group> Groups(AppDb db, DateTime from, DateTime to)
    {
        // Business numbers, VAT rules and linked receipts are looked up by record id or key below,
        // so they are loaded once per call.
        var rows = db.GetMoneyRecords(Kind, from, to);
        var bizNos = db.GetCardMerchantBizNos();
        var rules = db.GetMerchantVatRules();
        var linked = LinkedReceipts(db);

        // 사업자번호가 하나로 정해진 상호는 상호만 있는 거래도 그 번호로 묶음
        var nameToBiz = rows.Where(r => bizNos.TryGetValue(r.Id, out var bn) && bn.Length > 0 && !IsPaymentAgent(r.PartnerName))
            .GroupBy(r => Norm(r.PartnerName))
            .Where(g => g.Select(r => bizNos[r.Id]).Distinct().Count() == 1)
            .ToDictionary(g => g.Key, g => bizNos[g.First().Id]);
        // Receipts add name-to-number mappings only for names not already mapped from records, so
        // record-derived numbers win; a name seen with two different numbers is never merged.
        foreach (var r in linked.Values.Where(r => r.Slip is { BizNo.Length: 10 }))
            nameToBiz.TryAdd(Norm(r.Vendor), r.Slip!.BizNo);

        // 표시 이름 — PG 결제의 진짜 업체는 카드 메일에서
        var display = new Dictionary<long, string>();
        // Example: "가나" has one record with number 1234567890 and another with no number; both end
        // up under "B:1234567890" through the remap at the end.
        return rows.GroupBy(r =>
        {
            string key;
            if (IsPaymentAgent(r.PartnerName))
            {
                // A payment-agent charge with no linked receipt, a blank vendor, or a vendor that
                // is itself an agent goes to a "PG:" group that is never remapped to a business
                // number.
                if (!linked.TryGetValue(r.Id, out var rc) || rc.Vendor.Trim().Length == 0 || IsPaymentAgent(rc.Vendor))
                {
                    display[r.Id] = r.PartnerName.Trim() + " · 상점 모름";
                    return "PG:" + Norm(r.PartnerName);
                }
                // The receipt's vendor replaces the agent name for display, and the receipt
                // supplies the key.
                display[r.Id] = rc.Vendor.Trim();
                key = ReceiptKey(rc);
            }
            else key = KeyOf(r, bizNos);
            return key.StartsWith("N:", StringComparison.Ordinal) && nameToBiz.TryGetValue(key[2..], out var biz) ? "B:" + biz : key;
        })
            .Select(g =>
            {
                // Rows are sorted by date before counting labels, and LINQ ordering is stable, so
                // on a tie the label seen earliest wins.
                var rs = g.OrderBy(r => r.Date).ToList();
                var biz = g.Key.StartsWith("B:", StringComparison.Ordinal) ? g.Key[2..] : "";
                var name = rs.Select(r => display.TryGetValue(r.Id, out var d) ? d : r.PartnerName.Trim())
                             .GroupBy(x => x).OrderByDescending(x => x.Count()).First().Key;   // 가장 많이 쓴 표기
                // "PG:" groups get no rule; others try the group key first, then the name key of
                // the chosen label.
                string? rule = g.Key.StartsWith("PG:", StringComparison.Ordinal) ? null
                    : rules.TryGetValue(g.Key, out var r1) ? r1
                    : rules.TryGetValue("N:" + Norm(name), out var r2) ? r2
                    : null;
                var vatCounts = rs.GroupBy(r => r.VatClass).ToDictionary(x => x.Key, x => x.Count());
                return new Group(g.Key, name, biz, rs.Count, rs.Sum(r => r.Amount), vatCounts, rule, rs);
            })
            .OrderByDescending(g => g.Total).ToList();
    }

    /// <summary>업체의 공제 구분을 정하고 기존 거래도 맞춤. null이면 분류 취소.</summary>
    public static int Apply(AppDb db, Group group, string? vatClass)
    {
        // "PG:" groups have no merchant key to save under, so rows are updated one by one, 해외 rows
        // are left alone, and a null class changes nothing.
        if (group.UnknownMerchant)
        {
            // PG 결제 묶음은 업체가 없으니 이름으로 저장할 수 없음 — 거래마다 직접 적용
            return vatClass == null ? 0 : ApplyRows(db, group.Rows.Where(r => r.VatClass != "해외").Select(r => r.Id), vatClass);
        }
        // The rule is saved under both keys so a later grouping that falls back to the name key
        // still finds it; the check avoids saving the same key twice.
        var keys = new List<string> { group.Key };
        var nameKey = "N:" + Norm(group.Name);
        if (!keys.Contains(nameKey)) keys.Add(nameKey);
        foreach (var k in keys) db.SaveMerchantVatRule(k, vatClass);

        // With a null class the saved keys are still written, but no existing record is changed.
        if (vatClass == null) return 0;
        // 기간 밖 거래까지 — 전체 기간으로 다시 묶음
        var fresh = Groups(db, new DateTime(1900, 1, 1), new DateTime(2999, 12, 31)).FirstOrDefault(g => g.Key == group.Key)?.Rows ?? group.Rows;
        int updated = 0;
        // Rows already in the target class and 해외 rows are skipped, so the count reflects only
        // real changes.
        foreach (var r in fresh.Where(r => r.VatClass != vatClass && r.VatClass != "해외"))
            if (db.UpdateHometaxCardVatClass(r.Id, vatClass)) updated++;
        db.LogActivity("수금·지급", Kind, $"업체별 공제 구분: {group.Name}" + (group.BizNo.Length > 0 ? "(" + InputFormat.BusinessNumber(group.BizNo) + ")" : "") +
                       $" → {OverseasExpense.VatName(vatClass)} · {updated}건");
        return updated;
    }

    /// <summary>항목 사용처가 정해진 업체는 부가세만이 아니라 그 분류로 바꿈.</summary>
    public static bool ApplyRuleForLinked(AppDb db, CardMailReceipt rc, MoneyRecord record)
    {
        // Only records whose partner is a payment agent get a merchant from the receipt; others
        // are already handled by their own key.
        if (!IsPaymentAgent(record.PartnerName)) return false;
        var cats = db.GetLearnedExpenseCategories();
        // Receipt key first, then the vendor name key, matching how Apply saves rules.
        var cat = cats.TryGetValue(ReceiptKey(rc), out var c) ? c : cats.TryGetValue("N:" + Norm(rc.Vendor), out var n) ? n : null;
        bool changed = false;
        if (cat != null && cat != record.Category && db.UpdateMoneyCategory([record.Id], cat) > 0) changed = true;
        if (record.VatClass == "해외") return changed;  // 해외 카드는 부가세 분류로 덮지 않음
        var rules = db.GetMerchantVatRules();
        var rule = rules.TryGetValue(ReceiptKey(rc), out var r1) ? r1 : rules.TryGetValue("N:" + Norm(rc.Vendor), out var r2) ? r2 : null;
        // The VAT update runs only when a rule exists and differs; the result is true if either
        // the category or the VAT class changed.
        return (rule != null && rule != record.VatClass && db.UpdateHometaxCardVatClass(record.Id, rule)) || changed;
    }

    /// <summary>업체별로 쓰이는 항목(사용처)을 정함 — 새로 항목을 적을 수 있음. 기존 거래에도 적용.</summary>
    public static int ApplyCategory(AppDb db, Group group, string category)
    {
        // Null or blank input returns 0 without saving anything.
        var cat = (category ?? "").Trim();
        if (cat.Length == 0) return 0;
        if (group.UnknownMerchant)  // PG 행은 개별 저장
            return db.UpdateMoneyCategory(group.Rows.Select(r => r.Id), cat);

        // Distinct stops a double save when the group key is already the name key.
        foreach (var k in new[] { group.Key, "N:" + Norm(group.Name) }.Distinct())
            db.SaveLearnedExpenseCategory(k, cat);

        // Regrouping over the full range reaches records outside the shown period; if the group is
        // gone, the passed rows are used.
        var fresh = Groups(db, new DateTime(1900, 1, 1), new DateTime(2999, 12, 31)).FirstOrDefault(g => g.Key == group.Key);
        int updated = db.UpdateMoneyCategory((fresh?.Rows ?? group.Rows).Select(r => r.Id), cat);
        ExpenseLists.Remember(db, Kind, cat);
        db.LogActivity("수금·지급", Kind, $"업체별 분류: {group.Name} → {cat} · {updated}건");
        return updated;
    }

    /// <summary>
    /// Ids are deduplicated, and the return counts only updates that report success.
    /// </summary>
    public static int ApplyRows(AppDb db, IEnumerable<long> ids, string vatClass)
    {
        int n = 0;
        foreach (var id in ids.Distinct()) if (db.UpdateHometaxCardVatClass(id, vatClass)) n++;
        return n;
    }

    private static string ApprovalOf(string memo)
    {
        // Captures the token after "승인" and whitespace, e.g. "승인 A1-23" gives "A1-23"; no match
        // gives an empty string.
        var m = System.Text.RegularExpressions.Regex.Match(memo ?? "", @"승인\s+([0-9A-Za-z\-]+)");
        return m.Success ? m.Groups[1].Value : "";
    }

    public static ExportResult ExportTaxFree(AppDb db, DateTime from, DateTime to, string xlsxPath)
    {
        // 면세로 분류된 거래만 — 과세는 매입세액으로 바로 공제되니 이 자료가 아님
        var groups = Groups(db, from, to)
            .Select(g => g with { Rows = g.Rows.Where(r => r.VatClass == "면세매입").ToList() })
            .Where(g => g.Rows.Count > 0)
            .Select(g => g with { Count = g.Rows.Count, Total = g.Rows.Sum(r => r.Amount) })
            .OrderByDescending(g => g.Total).ToList();
        var slips = db.GetCardMailItemsByMoneyId();
        string company = db.GetSetting("company.name", "").Trim();
        string bizNo = db.GetSetting("company.business_number", "").Trim();
        // 증빙 파일을 한 폴더에 모으고 전표 파일명을 시트에 적어 이어 줌
        string evidenceDir = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(xlsxPath))!,
                                          Path.GetFileNameWithoutExtension(xlsxPath) + "_전표");
        // Counts copied evidence files; the folder is created only when the first file is copied.
        int written = 0;
        var rows = new List<object[]>();
        foreach (var g in groups) foreach (var r in g.Rows)
        {
            string slipName = "";
            var src = OverseasExpense.EvidenceFullPathFor(db, r.Evidence);
            if (src.Length > 0 && File.Exists(src))
            {
                try
                {
                    Directory.CreateDirectory(evidenceDir);
                    // The record id keeps names unique even for the same merchant, day and amount;
                    // invalid filename characters are removed and an existing copy is overwritten.
                    slipName = new string($"{r.Date:yyyyMMdd}_{g.Name}_{r.Amount:0}원_{r.Id}"
                        .Where(c => !Path.GetInvalidFileNameChars().Contains(c)).ToArray()) + Path.GetExtension(src);
                    File.Copy(src, Path.Combine(evidenceDir, slipName), true);
                    written++;
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { slipName = "(복사 못 함)"; }
            }
            // Row columns follow the detail header added later: date, merchant, business number,
            // amount, card, approval, purchase item, slip file.
            rows.Add(new object[]
            {
                r.Date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                g.Name, g.BizNo.Length == 10 ? InputFormat.BusinessNumber(g.BizNo) : g.BizNo,
                r.Amount, r.PaymentMethod, ApprovalOf(r.Memo),
                slips.TryGetValue(r.Id, out var item) ? item : "",
                slipName,
            });
        }

        // Title, period and company lines, a note, then the per-merchant subtotal table.
        var sheet = new List<object[]>
        {
            new object[] { "카드 면세 매입 자료" },
            new object[] { "기간", $"{from:yyyy-MM-dd} ~ {to:yyyy-MM-dd}", "사업자",
                           (company + " " + bizNo).Trim(), "등록일", DateTime.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) },
            new object[] { "※ 사장님이 '면세 매입'으로 분류한 카드 결제입니다. 의제매입세액공제 등 적용 여부는 회계사무실에서 확인해 주세요." },
            Array.Empty<object>(),
            new object[] { "업체별 소계" },
            new object[] { "업체", "사업자번호", "건수", "금액" },
        };
        sheet.AddRange(groups.Select(g => new object[] { g.Name, g.BizNo.Length == 10 ? InputFormat.BusinessNumber(g.BizNo) : g.BizNo, g.Count, g.Total }));
        // Totals are summed from the filtered groups, so they match the detail rows.
        sheet.Add(new object[] { "합계", "", groups.Sum(g => g.Count), groups.Sum(g => g.Total) });
        sheet.Add(Array.Empty<object>());
        sheet.Add(new object[] { "거래 내역" });
        sheet.Add(new object[] { "날짜", "업체", "사업자번호", "금액", "카드", "승인번호", "구매내역", "전표 파일" });
        sheet.AddRange(rows);
        MiniXlsx.Write(xlsxPath, "카드 면세 매입", sheet, true);
        // The evidence folder is reported only when at least one file was copied.
        return new ExportResult(rows.Count, groups.Sum(g => g.Total), groups.Count, written,
                                written > 0 ? evidenceDir : "");
    }

    internal sealed record Group(string Key, string Name, string BizNo, int Count, decimal Total,
                                 IReadOnlyDictionary<string, int> VatCounts, string? Rule, List<MoneyRecord> Rows)
    {
        /// <summary>
        /// True for groups whose payment-agent charges have no known store.
        /// </summary>
        public bool UnknownMerchant => Key.StartsWith("PG:", StringComparison.Ordinal);

        /// <summary>
        /// One class shows just its name; mixed classes show each name with its count, largest
        /// first.
        /// </summary>
        public string VatText => VatCounts.Count == 1
            ? OverseasExpense.VatName(VatCounts.Keys.First())
            : string.Join(" · ", VatCounts.OrderByDescending(x => x.Value).Select(x => $"{OverseasExpense.VatName(x.Key)} {x.Value}"));

        public string RuleText => Rule == null ? "" : OverseasExpense.VatName(Rule);
    }

    internal sealed record ExportResult(int Rows, decimal Total, int Merchants, int Evidence, string EvidenceDir);
}
