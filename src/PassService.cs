/*
 * Builds and maintains distribution-history reports for imported goods that are sold or discarded.
 * When a sale slip is saved, SyncTransaction takes a lock and rebuilds that slip's unsubmitted
 * reports. BuildCandidates picks the reportable lines using aliases, item keywords, origin and
 * per-product settings, then sets kg, trade type and a deadline five business days out.
 * AllocateLots deducts each report's kg from purchase lots, against availability computed by
 * ComputeAvailableKg. Submitted reports that no longer match any candidate are flagged for
 * correction. Settings read through AppDb drive every step: the enabled flag, start date, items,
 * aliases and holidays.
 */
using System.Text.RegularExpressions;

namespace JalvaTec;

/// <summary>
/// 유통이력 신고. 보고기한 = 매출일 +5 영업일.
/// 판매(매출 확정) 시 양수 로트에서 자동 배분하고, 간편 유형은 같은 거래처·5일 구간끼리 합산 묶음.
/// </summary>
internal static class PassService
{
    /// <summary>
    /// IsEnabled treats only the exact value "1" as on; a missing setting or any other text means
    /// every entry point returns early.
    /// </summary>
    public const string EnabledKey = "pass.enabled";
    /// <summary>
    /// Loss reports also appear in NoBuyerTradeTypes, so they never need buyer details.
    /// </summary>
    public const string LossTradeType = "손실";
    /// <summary>
    /// Parsed by StartDate as exact yyyy-MM-dd; an empty or unparsable value disables freezing
    /// entirely.
    /// </summary>
    public const string StartDateKey = "pass.start_date";
    /// <summary>
    /// Stored as "name:kw1|kw2;name:kw"; a blank value falls back to DefaultItems.
    /// </summary>
    private const string PassItemsSetting = "pass.items";

    // ===== 거래유형 =====

    /// <summary>간편 유형 4종 — 직접 판매만 (구매자 등록 불필요)</summary>
    public static readonly string[] SimplifiedTradeTypes =
        [ "음식점", "최종소비자", "차량판매", "노점상" ];
    /// <summary>
    /// Superset of both SimplifiedTradeTypes and NoBuyerTradeTypes, and of every value
    /// GuessTradeType can return.
    /// </summary>
    public static readonly string[] AllTradeTypes =
    [
        "유통업체", "유통업체(종사업장)", "소매업체", "제조공장", "음식점",
        "최종소비자", "차량판매", "노점상", "수출", "손실", "자가소비", "반품",
        "업체폐업", "용도 외 사용"
    ];

    /// <summary>구매자 정보 없이 제출 가능한 거래유형</summary>
    public static readonly string[] NoBuyerTradeTypes = [ "손실", "자가소비", "업체폐업", "용도 외 사용", "반품" ];

    // ===== 설정/판정 =====

    public static bool IsEnabled(AppDb db) => db.GetSetting(EnabledKey, "") == "1";

    /// <summary>
    /// Stored as "keyword:item;keyword:item"; MatchPassItem checks these before any item
    /// definition.
    /// </summary>
    public const string AliasSetting = "pass.item_aliases";

    /// <summary>
    /// Keeps stored order, which matters because MatchPassItem returns the first alias whose
    /// keyword occurs in the name. Entries lacking a colon, or with a blank side, are dropped.
    /// </summary>
    public static System.Collections.Generic.List<(string 키워드, string 신고품목)> LoadAliases(AppDb db)
    {
        var raw = db.GetSetting(AliasSetting, "");
        var list = new System.Collections.Generic.List<(string, string)>();
        foreach (var entry in raw.Split(';', System.StringSplitOptions.RemoveEmptyEntries))
        {
            // Splits only at the first colon, so "a:b:c" yields keyword "a" and item "b:c".
            var kv = entry.Split(':', 2);
            if (kv.Length == 2 && kv[0].Trim().Length > 0 && kv[1].Trim().Length > 0)
                list.Add((kv[0].Trim(), kv[1].Trim()));
        }
        return list;
    }

    public static void SaveAliases(AppDb db, System.Collections.Generic.IEnumerable<(string 키워드, string 신고품목)> rules)
    {
        // Drops blank rules and strips separators so LoadAliases reads the same pairs back. The
        // keyword loses ';' and ':' while the item loses only ';', since only the first colon
        // splits. Example: (" 표고 ", "표고버섯") is saved as "표고:표고버섯".
        var raw = string.Join(";", rules
            .Where(r => r.키워드.Trim().Length > 0 && r.신고품목.Trim().Length > 0)
            .Select(r => r.키워드.Trim().Replace(";", "").Replace(":", "") + ":" + r.신고품목.Trim().Replace(";", "")));
        db.SaveSetting(AliasSetting, raw);
    }

    /// <summary>
    /// Lists configured item names, or the defaults when none are configured, with duplicates
    /// removed; alias targets are not included.
    /// </summary>
    public static string[] KnownItemNames(AppDb db)
    {
        return LoadItems(db).Select(x => x.name).Distinct().ToArray();
    }

    // ===== 품목 정의 (설정에서 편집 가능) =====
    // 형식: "문구:키워드1|키워드2;다음문구:키워드"
    private static readonly (string name, string[] include, string[] exclude)[] DefaultItems =
    {
        ("도라지", new[]{"도라지"}, new string[]{}),
        ("당근", new[]{"당근"}, new string[]{}),
        ("깐양파", new[]{"깐양파","탈피양파"}, new string[]{}),
        ("양파", new[]{"양파"}, new[]{"깐양파","탈피양파"}),
        ("생강", new[]{"생강"}, new string[]{}),
        ("깐마늘", new[]{"깐마늘","탈피마늘"}, new string[]{}),
        ("마늘", new[]{"마늘"}, new[]{"깐마늘","탈피마늘"}),
        ("김치", new[]{"김치"}, new string[]{}),
        ("깍두기", new[]{"깍두기"}, new string[]{}),
        ("땅콩", new[]{"땅콩"}, new string[]{}),
        ("대파", new[]{"대파"}, new string[]{}),
        ("고사리", new[]{"고사리"}, new string[]{}),
        ("건고추", new[]{"건고추","마른고추"}, new string[]{}),
        ("냉동고추", new[]{"냉동고추"}, new string[]{}),
        ("녹두", new[]{"녹두"}, new string[]{}),
        ("참깨", new[]{"참깨"}, new string[]{}),
        ("콩", new[]{"콩"}, new[]{"콩나물","콩잎","콩기름","메주콩가루","콩국"}),
        ("표고버섯", new[]{"표고"}, new string[]{}),
        ("천연꿀", new[]{"천연꿀","벌꿀","자연꿀"}, new string[]{}),
        ("국화", new[]{"국화"}, new[]{"국화빵"}),
        ("대추", new[]{"대추"}, new[]{"대추방울","대추토마토"}),
        ("황기", new[]{"황기"}, new string[]{}),
        ("팥", new[]{"팥"}, new[]{"팥빙수","단팥","팥앙금","팥빵"}),
        ("당귀", new[]{"당귀"}, new string[]{}),
        ("지황", new[]{"지황"}, new string[]{}),
        ("작약", new[]{"작약"}, new string[]{}),
        ("산양삼", new[]{"산양삼"}, new string[]{}),
    };

    /// <summary>
    /// Returns the item name to report, or null. Aliases win first; then item entries are tried in
    /// order, and an exclusion skips that entry without stopping the search. Order matters: "깐양파
    /// 1kg" hits 깐양파 before 양파, while "양파 20kg" reaches 양파. "콩나물" is excluded from 콩 and matches
    /// nothing.
    /// </summary>
    public static string? MatchPassItem(AppDb db, string productName)
    {
        var name = productName.Trim();
        // A blank name never matches, even if an alias keyword would.
        if (name.Length == 0) return null;
        foreach (var (kw, item) in LoadAliases(db))
            if (kw.Length > 0 && name.Contains(kw)) return item;
        foreach (var (item, include, exclude) in LoadItems(db))
        {
            if (exclude.Any(name.Contains)) continue;
            if (include.Any(name.Contains)) return item;
        }
        return null;
    }

    /// <summary>
    /// A custom list replaces the defaults completely, and its entries carry no exclusions. An
    /// entry without a colon uses its own name as its only keyword. An entry with nothing after the
    /// colon gets no keywords and never matches. Example: "귀리:귀리|오트" becomes ("귀리", ["귀리","오트"],
    /// []).
    /// </summary>
    private static (string name, string[] include, string[] exclude)[] LoadItems(AppDb db)
    {
        var raw = db.GetSetting(PassItemsSetting, "");
        if (string.IsNullOrWhiteSpace(raw)) return DefaultItems;
        try
        {
            return raw.Split(';', System.StringSplitOptions.RemoveEmptyEntries)
                .Select(entry =>
                {
                    var kv = entry.Split(':', 2);
                    var include = kv.Length > 1
                        ? kv[1].Split('|', System.StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToArray()
                        : new[] { kv[0].Trim() };
                    return (kv[0].Trim(), include, System.Array.Empty<string>());
                }).ToArray();
        }
        catch { return DefaultItems; }
    }

    /// <summary>
    /// Empty means not imported; any other text that is not a domestic marker counts as imported,
    /// including plain country names. Apart from empty input, this is the exact inverse of
    /// IsDomesticOrigin.
    /// </summary>
    public static bool IsImportedOrigin(string origin)
    {
        var o = origin.Trim();
        if (o.Length == 0) return false;
        if (o == "국내산" || o == "국산" || o == "국내" || o == "한국산" || o.StartsWith("국내", System.StringComparison.Ordinal)) return false;
        return true;                         // 수입산 / 국명(베트남 등) / 미산(미국산)
    }

    /// <summary>규격·단위 표기에서 개당 무게(kg)를 추정 — 명시적 무게표기가 있을 때만.
    /// "카모트 600g" → 0.6, "말린블루베리 1kg" → 1. 알 수 없으면 0.</summary>
    public static decimal TryParseWeightKg(string spec, string unit)
    {
        // Spec is tried before unit, and within one text a kg figure beats a gram figure; the
        // first hit returns.
        foreach (var text in new[] { spec, unit })
        {
            var t = (text ?? "").Trim();
            if (t.Length == 0) continue;
            // A comma in a kg figure is read as a decimal point, so "1,5kg" gives 1.5.
            var km = System.Text.RegularExpressions.Regex.Match(t, @"(\d+(?:[.,]\d+)?)\s*(kg|㎏|키로|킬로)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (km.Success && decimal.TryParse(km.Groups[1].Value.Replace(",", "."), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var kg))
                return kg;
            // The lookahead rejects a "g" followed by a letter, so words that merely start with g
            // are not read as grams.
            var gm = System.Text.RegularExpressions.Regex.Match(t, @"(\d+(?:[.,]\d+)?)\s*(g|그램)(?![a-zA-Z가-힣])", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // A comma followed by exactly three digits is a thousands separator ("1,000g").
            var gv = System.Text.RegularExpressions.Regex.IsMatch(gm.Groups[1].Value, @"^[1-9]\d{0,2},\d{3}$") ? gm.Groups[1].Value.Replace(",", "") : gm.Groups[1].Value.Replace(",", ".");
            // Checked after gv is built because a failed match leaves the group empty. Examples:
            // "600g" gives 0.6, "1,000g" gives 1, "0,5g" gives 0.0005.
            if (gm.Success && decimal.TryParse(gv, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var g))
                return g / 1000m;
        }
        // 무게표기가 없으면 단위가 kg류일 때만 1kg
        if ((unit ?? "").Trim().Equals("kg", System.StringComparison.OrdinalIgnoreCase) || (unit ?? "").Trim() == "㎏")
            return decimal.One;
        // Callers treat 0 as an unknown weight and put the report on hold.
        return 0m;
    }

    /// <summary>거래처 사업명으로 대충 추정 (업종·품목으로 식당/마트 구분)</summary>
    public static string GuessTradeType(Partner partner)
    {
        // Searches name, business type and business item together. Categories are tested in order
        // — catering, retail, manufacturing, wholesale — so a partner matching both "마트" and "도매"
        // becomes 소매업체. An empty result leads BuildCandidates to hold with 거래유형 미확인.
        var text = $"{partner.Name} {partner.BusinessType} {partner.BusinessItem}";
        string[] cater = { "식당", "음식", "반점", "짬뽕", "치킨", "분식", "중식", "중화", "일식", "한식", "주점", "호프", "카페", "뷔페", "국밥", "족발", "횟집", "레스토랑", "숙박" };
        string[] retail = { "마트", "슈퍼", "상회", "편의점", "스토어", "소매" };
        string[] mfg = { "제조", "공장", "식품제조" };
        string[] wholesale = { "도매", "유통", "청과", "농산" };
        if (cater.Any(text.Contains)) return "음식점";
        if (retail.Any(text.Contains)) return "소매업체";
        if (mfg.Any(text.Contains)) return "제조공장";
        if (wholesale.Any(text.Contains)) return "유통업체";
        return "";
    }

    // ===== 공휴일 (설정에서 MM-dd 목록 입력 가능) =====

    private static readonly System.Collections.Generic.Dictionary<int, string[]> DefaultHolidays = new()
    {
        [2026] = new[] { "01-01", "02-16", "02-17", "02-18", "03-01", "03-02", "05-01", "05-05", "05-24", "05-25", "06-03", "06-06",
                         "07-17", "08-15", "08-17", "09-24", "09-25", "09-26", "10-03", "10-05", "10-09", "12-25" },
        [2027] = new[] { "01-01", "02-06", "02-07", "02-08", "02-09", "03-01", "05-01", "05-03", "05-05", "05-13", "06-06", "07-17",
                         "07-19", "08-15", "08-16", "09-14", "09-15", "09-16", "10-03", "10-04", "10-09", "10-11", "12-25", "12-27" },
    };

    /// <summary>
    /// Precedence is: the per-year setting (comma-separated MM-dd), then HolidayService's year when
    /// it has one, then the built-in table, then a short fixed fallback list.
    /// </summary>
    public static System.Collections.Generic.HashSet<System.DateTime> GetHolidays(AppDb db, int year)
    {
        var key = $"pass.holidays.{year}";
        var raw = db.GetSetting(key, "");
        if (string.IsNullOrWhiteSpace(raw) && HolidayService.TryGetYear(year, out var official))
            return new System.Collections.Generic.HashSet<System.DateTime>(official.Keys);

        string[] md;
        if (!string.IsNullOrWhiteSpace(raw))
            md = raw.Split(',', System.StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).ToArray();
        else md = DefaultHolidays.TryGetValue(year, out var d) ? d
            : new[] { "01-01", "03-01", "05-05", "06-06", "08-15", "10-03", "10-09", "12-25" };
        var set = new System.Collections.Generic.HashSet<System.DateTime>();
        foreach (var m in md)
            if (System.DateTime.TryParseExact($"{year}-{m}", "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out var d)) set.Add(d.Date);
        return set;
    }

    /// <summary>기준일로부터 N영업일 뒤 (주말·공휴일 제외)</summary>
    public static System.DateTime AddBusinessDays(AppDb db, System.DateTime date, int businessDays)
    {
        // The start day itself is never counted, and a count of 0 returns the date unchanged.
        // Example: a Friday sale plus 5 business days, with no holidays, skips the weekend and
        // lands on the next Friday.
        var holidays = GetHolidays(db, date.Year);
        var d = date.Date; int added = 0;
        while (added < businessDays)
        {
            d = d.AddDays(1);
            // When the walk crosses into the next year, that year's holidays are merged in;
            // repeating the union is harmless.
            if (d.Year != date.Year && !holidays.Contains(d)) holidays.UnionWith(GetHolidays(db, d.Year));
            if (d.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday || holidays.Contains(d)) continue;
            added++;
        }
        return d;
    }

    /// <summary>합치기 키: 같은 거래유형·거래처·5일 구간 건끼리 묶음</summary>
    public static string BatchKeyFor(string tradeType, System.DateTime saleDate, long partnerId)
    {
        // 간편 유형(음식점·최종소비자·차량판매·노점상)만 합치기 키를 만듦
        if (!SimplifiedTradeTypes.Contains(tradeType)) return "";
        // Whole days since a fixed epoch, divided by 5, form five-day buckets aligned to the epoch
        // rather than to each sale. Example: day offsets 10–14 share bucket 2, and 15 starts
        // bucket 3.
        return $"{tradeType}|{partnerId}|{(int)(saleDate.Date - new System.DateTime(2020, 1, 1)).TotalDays / 5}";
    }

    // ===== 엔트리포인트: 저장 시점마다 재계산 =====

    public static void TrySyncTransaction(AppDb db, long transactionId)
    {
        // Any exception is swallowed, so the caller gets no signal that the sync failed.
        try
        {
            if (!IsEnabled(db)) return;
            SyncTransaction(db, transactionId);
        }
        catch { }
    }

    /// <summary>
    /// IsFrozen gets no draft here, so it judges by report history. Unsubmitted reports are deleted
    /// first, so the later read returns only what remains; submitted ones are then marked 정정필요.
    /// </summary>
    public static void TryOnTransactionDeleted(AppDb db, long transactionId)
    {
        try
        {
            if (!IsEnabled(db)) return;
            if (IsFrozen(db, transactionId, null)) return;
            db.DeleteUnsubmittedPassReports(transactionId);
            var reported = db.GetPassReportsByTransaction(transactionId).Where(x => x.Status == "제출완료");
            foreach (var s in reported)
                db.SetPassReportStatus(s.Id, "정정필요", "매출 삭제됨 — 유통이력 사이트에서 정정(취소)요청 필요");
        }
        catch { }
    }

    /// <summary>시행일(pass.start_date) 이전 건은 동결 — 이후 관리분만 자동 처리.
    /// 전표가 있으면 매출일로, 없으면 신고 이력의 매출일로 판단.
    /// 동결된 건은 로트 차감에서도 제외, 신고 완료 건에는 보완 문구를 붙이지 않음.</summary>
    internal static DateTime? StartDate(AppDb db)
    {
        // Returns null unless the setting is exactly yyyy-MM-dd.
        return DateTime.TryParseExact(db.GetSetting(StartDateKey, "").Trim(), "yyyy-MM-dd",
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var start) ? start : null;
    }
    /// <summary>
    /// With a draft, freezing follows its date. Without one, at least one report must exist and
    /// every report's sale date must parse and fall before the start. No reports, or any unparsable
    /// date, means not frozen.
    /// </summary>
    internal static bool IsFrozen(AppDb db, long transactionId, TransactionDraft? draft)
    {
        var start = StartDate(db);
        if (start == null) return false;
        if (draft != null) return draft.Date.Date < start.Value;
        // 전표가 없을 때(취소 등): 신고 이력이 전부 시행일 이전일 때만 동결
        var first = db.GetPassReportsByTransaction(transactionId);
        return first.Count > 0 && first.All(r => DateTime.TryParse(r.SaleDate, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.None, out var s) && s.Date < start.Value);
    }

    /// <summary>미등록 매출 감지 요약 — (건수, 상위 품명). 최근 판매 품명 중 수입산이면서
    /// 신고 대상 품목에 매칭되는 것.</summary>
    public static (int count, string topItems) ScanUnenrolledCandidates(AppDb db, int days = 60)
    {
        // Keeps distinct names in first-seen order; days is clamped to at least 1.
        var names = new System.Collections.Generic.List<string>();
        foreach (var (name, origin) in db.GetRecentSaleItemNames(System.DateTime.Today.AddDays(-System.Math.Max(1, days))))
        {
            if (!IsImportedOrigin(origin)) continue;
            if (MatchPassItem(db, name) == null) continue;
            if (!names.Contains(name)) names.Add(name);
        }
        // Example: five names give "a, b, c 외 2종".
        var top = names.Count == 0 ? "" : string.Join(", ", names.Take(3)) + (names.Count > 3 ? $" 외 {names.Count - 3}종" : "");
        return (names.Count, top);
    }

    /// <summary>판매 전표 저장 결과창에 표시할 패스 현황 한 줄 (없으면 null)</summary>
    public static string? DescribeTransactionResult(AppDb db, long transactionId)
    {
        // Returns null when disabled, for a non-positive id, when the read throws, or when every
        // report is 취소.
        if (!IsEnabled(db) || transactionId <= 0) return null;
        List<PassReport> rows;
        try { rows = db.GetPassReportsByTransaction(transactionId); }
        catch { return null; }
        var active = rows.Where(r => r.Status != "취소").ToList();
        if (active.Count == 0) return null;
        // Both 보류 and 오류 count as held, and the reason shown is that of the first such row.
        var hold = active.Count(r => r.Status is "보류" or "오류");
        var totalKg = active.Sum(r => r.TotalKg);
        var main = $"🛃 유통이력 {active.Count}건 신고 예약 ({totalKg:0.##}kg)";
        if (hold == 0) return main;
        var reason = active.First(r => r.Status is "보류" or "오류").HoldReason;
        return $"{main} · ⚠ 보류 {hold}건" + (reason.Length > 0 ? " — " + reason : "");
    }

    /// <summary>여러 작업이 DB에 동시 접근할 수 있으므로 동기화는 직렬화.</summary>
    private static readonly object SyncGate = new object();

    /// <summary>
    /// The lock is static, so syncs in this process run one at a time.
    /// </summary>
    public static void SyncTransaction(AppDb db, long transactionId)
    {
        lock (SyncGate) SyncTransactionCore(db, transactionId);
    }

    private static void SyncTransactionCore(AppDb db, long transactionId)
    {
        // Loss reports carry transaction id 0; there is no slip to re-sync, and judging 0 as a
        // deleted sale would drop every unsubmitted loss report.
        if (transactionId == 0) return;
        var draft = db.GetTransaction(transactionId);
        // Frozen slips keep both their reports and their lot allocations untouched.
        if (IsFrozen(db, transactionId, draft)) return;         // 유통이력 시행 이전 거래는 손대지 않음
        var submitted = db.GetPassReportsByTransaction(transactionId).Where(x => x.Status == "제출완료").ToList();
        // If the slip is gone or is no longer a sale, all unsubmitted reports are replaced by
        // nothing and every submitted one is flagged.
        if (draft == null || draft.Kind != TransactionKind.Sale)
        {
            db.ReplaceUnsubmittedPassReports(transactionId, System.Array.Empty<(PassReport, System.Collections.Generic.List<(long, decimal)>)>(),
                submitted.Select(s => (s.Id, "매출이 삭제/변경됨 — 유통이력 사이트에서 정정요청 필요")).ToList());
            return;
        }

        // Each candidate consumes at most one submitted report that agrees on item, total kg,
        // partner and compatible origin. A matched candidate is dropped as already reported; an
        // unmatched one becomes a new report. Example: two identical 10kg lines with one submitted
        // report keep one new candidate.
        var candidates = BuildCandidates(db, draft);
        var left = new System.Collections.Generic.List<PassReport>(submitted);
        var keeps = new System.Collections.Generic.List<PassReport>();
        foreach (var c in candidates)
        {
            var same = left.FirstOrDefault(s =>
                s.ItemName == c.ItemName && s.TotalKg == c.TotalKg && s.PartnerId == c.PartnerId
                && SameReportedOrigin(s.Origin, c.Origin));
            if (same != null) left.Remove(same);
            else keeps.Add(c);
        }

        // Submitted reports left without a matching candidate no longer reflect the slip and are
        // flagged for correction.
        var flagged = left.Select(s => (s.Id, "매출이 수정됨 — 유통이력 사이트에서 정정요청 필요")).ToList();

        var lots = db.GetPassLots();
        // ComputeAvailableKg has already subtracted this slip's own unsubmitted allocations. They
        // are added back because the replace below discards them; otherwise the slip would compete
        // with its own previous allocation.
        var available = ComputeAvailableKg(db, lots);
        foreach (var (lotId, kg) in db.GetUnsubmittedPassAllocations(transactionId))
            if (available.ContainsKey(lotId)) available[lotId] += kg;   // 직전 재계산분 되돌림
        // Lets AllocateLots prefer lots whose name maps to the same reported item.
        var lotPassNames = lots.ToDictionary(l => l.Id, l => MatchPassItem(db, l.ItemName));

        // AllocateLots lowers available on success, so earlier lines of the slip claim lots first.
        var final = keeps.Select(c => AllocateLots(c, lots, available, lotPassNames)).ToList();
        db.ReplaceUnsubmittedPassReports(transactionId, final, flagged);
    }

    /// <summary>원산지 비교: 같거나, 한쪽이 국명 미상(수입 등) 표기면 같은 것으로 봄</summary>
    private static bool SameReportedOrigin(string submittedOrigin, string lineOrigin)
    {
        var a = NormalizeOrigin(submittedOrigin);
        var b = NormalizeOrigin(lineOrigin);
        if (a == b) return true;
        return IsGenericImportedOrigin(lineOrigin) || IsGenericImportedOrigin(submittedOrigin);
    }

    /// <summary>
    /// Produces unsaved report rows (Id 0), one per qualifying line, each with status, batch key,
    /// deadline and hold reasons.
    /// </summary>
    private static System.Collections.Generic.List<PassReport> BuildCandidates(AppDb db, TransactionDraft draft)
    {
        var list = new System.Collections.Generic.List<PassReport>();
        // When any line matches a keyword, product settings are loaded up front.
        var scanHasKeysOrPlain = draft.Lines.Any(l => !string.IsNullOrWhiteSpace(l.ProductName) && MatchPassItem(db, l.ProductName) != null);
        var infoMap = scanHasKeysOrPlain ? db.GetPassProductInfos() : new System.Collections.Generic.Dictionary<long, PassProductInfo>();
        // With no keyword match, the method still continues if any product is opted in (PassTarget
        // 1), because such lines qualify without keywords; otherwise it returns an empty list.
        if (!scanHasKeysOrPlain && infoMap.Count == 0)
        {  // 키워드 매칭 품목이 없어도 전수 활성화 품목이 있으면 라인별로 판정되므로 계속 진행
            infoMap = db.GetPassProductInfos();
            if (!infoMap.Values.Any(x => x.PassTarget == 1)) return list;
        }
        var partner = db.GetPartner(draft.PartnerId);
        // The stored per-partner trade type wins; GuessTradeType is only a fallback. With no
        // partner, the type stays empty.
        var tradeType = partner == null ? "" : db.GetPartnerPassTradeType(partner.Id);
        if (tradeType.Length == 0 && partner != null) tradeType = GuessTradeType(partner);
        var saleDate = draft.Date.Date;
        // One deadline applies to all lines of the slip.
        var deadline = AddBusinessDays(db, saleDate, 5);
        foreach (var line in draft.Lines.Where(x => !string.IsNullOrWhiteSpace(x.ProductName) && x.Quantity > 0))
        {
            // Lines without a ProductId never have settings.
            PassProductInfo? info = line.ProductId != 0 && infoMap.TryGetValue(line.ProductId, out var i) ? i : null;
            // PassTarget -1 excludes the product outright.
            if (info?.PassTarget == -1) continue;
            // A domestic origin excludes the line even when the product is opted in.
            if (IsDomesticOrigin(line.Origin)) continue;
            var productName = MatchPassItem(db, line.ProductName);
            // 패스 전수 활성화된 품목은 키워드에 안 걸려도 후보 (예: 귀리·수수·옥수수·마카)
            if (info?.PassTarget != 1 && (productName == null || !IsImportedOrigin(line.Origin))) continue;
            // Name precedence is keyword match, then the product's configured report name, then
            // the line's own name.
            var passName = productName ?? (!string.IsNullOrEmpty(info?.PassItemName) ? info!.PassItemName : line.ProductName.Trim());

            // A stored unit weight beats parsing the spec.
            var unitWeight = info != null && info.UnitWeightKg > 0
                ? info.UnitWeightKg
                : TryParseWeightKg(line.Spec, line.Unit);    // 개당무게 (0이면 보류)
            // 키 미설정이거나 매핑(키워드)이 바뀌면 갱신
            if (line.ProductId != 0 && info != null
                && (info.PassTarget != 1
                    || (info.UnitWeightKg <= 0 && unitWeight > 0)
                    || info.PassItemName != passName))
                db.SetProductPassInfo(line.ProductId, passName, 1, unitWeight > 0 ? unitWeight : info.UnitWeightKg);
            // Example: 0.6kg per unit × 20 units = 12kg.
            var totalKg = unitWeight * line.Quantity;

            var holdReasons = new System.Collections.Generic.List<string>();
            if (unitWeight <= 0) holdReasons.Add("1개(" + line.Unit + ")당 무게(kg) 미설정");
            var product = line.ProductId != 0 ? db.GetProduct(line.ProductId) : null;
            if (product != null && IsDomesticOrigin(product.Origin))
            {
                var desired = line.Origin.Trim().Length > 0 ? line.Origin.Trim() : "(미입력)";
                holdReasons.Add($"원산지 확인 — 판매 당시 전표: {desired} / 지금 품목관리: {product.Origin.Trim()}");
            }
            // Types other than simplified and no-buyer types also need the partner's business
            // number.
            if (tradeType.Length == 0) holdReasons.Add("거래유형 미확인");
            else if (!SimplifiedTradeTypes.Contains(tradeType) && !NoBuyerTradeTypes.Contains(tradeType)
                     && string.IsNullOrWhiteSpace(partner?.BusinessNumber))
                holdReasons.Add("거래처 사업자번호 없음");

            var batchKey = BatchKeyFor(tradeType, saleDate, draft.PartnerId);
            // Hold outranks everything; otherwise rows with a batch key wait as 합산대기 and the rest
            // as 대기.
            var status = holdReasons.Count > 0 ? "보류" : batchKey.Length > 0 ? "합산대기" : "대기";
            // Id 0 marks a new row; the partner name falls back to the slip's stored name.
            list.Add(new PassReport(0, draft.Id, saleDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), draft.PartnerId, partner?.Name ?? draft.PartnerName,
                tradeType, passName, line.Origin.Trim(), unitWeight, line.Quantity, totalKg,
                deadline.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture), batchKey, status, string.Join(" · ", holdReasons)));
        }
        return list;
    }

    /// <summary>폐기 유통이력 자동 신고 — 손실 거래유형으로 수입품 로트에서 차감.
    /// 국내산·비대상 품목은 제외. 매칭 로트가 없으면 보류. 구매자 없는 건으로 등록.</summary>
    public static int AddLossReport(AppDb db, Product product, decimal quantity, DateTime lossDate, string memo)
    {
        // Returns 1 when a report is inserted and 0 when skipped. A held report is still inserted
        // and counts as 1.
        if (!IsEnabled(db)) return 0;
        if (quantity <= 0) return 0;
        // Requires a keyword match and an imported origin, so an opted-in product without a
        // keyword match is not reported here.
        if (!IsReportableLine(db, product.Name, product.Origin)) return 0;   // 국내산·비대상 품목 제외
        var info = db.GetPassProductInfos().GetValueOrDefault(product.Id);
        // Unlike BuildCandidates, the configured report name is tried before the keyword match.
        var passName = !string.IsNullOrEmpty(info?.PassItemName) ? info!.PassItemName : (MatchPassItem(db, product.Name) ?? product.Name.Trim());
        var unitWeight = info != null && info.UnitWeightKg > 0 ? info.UnitWeightKg : TryParseWeightKg(product.Spec, product.Unit);
        var totalKg = unitWeight * quantity;
        var holdReasons = new System.Collections.Generic.List<string>();
        if (unitWeight <= 0) holdReasons.Add("1개(" + product.Unit + ")당 무게(kg) 미설정");
        var saleDate = lossDate.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        var deadline = AddBusinessDays(db, lossDate, 5).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        // Transaction and partner ids are 0 and there is no batch key, so ResyncPending and
        // SyncTransactionCore leave loss rows alone.
        var candidate = new PassReport(0, 0, saleDate, 0, "", LossTradeType, passName, product.Origin.Trim(),
            unitWeight, quantity, totalKg, deadline, "", holdReasons.Count > 0 ? "보류" : "대기", string.Join(" · ", holdReasons));
        var lots = db.GetPassLots();
        // Availability counts every existing allocation; nothing is added back, since a loss
        // report has no earlier allocation.
        var available = ComputeAvailableKg(db, lots);
        var lotPassNames = lots.ToDictionary(l => l.Id, l => MatchPassItem(db, l.ItemName));
        var (final, allocations) = AllocateLots(candidate, lots, available, lotPassNames);
        // An empty memo leaves just "폐기", because the trailing ": " is trimmed.
        final = final with { HoldReason = Join(final.HoldReason, ("폐기: " + memo).TrimEnd(':', ' ')) };
        db.InsertPassReport(final, allocations);
        return 1;
    }

    /// <summary>
    /// Starts from each lot's RemainKg. It subtracts every allocation not yet submitted, and
    /// submitted ones synced after the lot's SyncedAt, compared as ordinal strings. Allocations for
    /// unknown lots are ignored. Example: a 100kg lot with 30kg unsubmitted and 20kg submitted
    /// after the refresh gives 50kg.
    /// </summary>
    public static System.Collections.Generic.Dictionary<long, decimal> ComputeAvailableKg(AppDb db, System.Collections.Generic.List<PassLot> lots)
    {
        var avail = lots.ToDictionary(x => x.Id, x => x.RemainKg);
        foreach (var (lotId, kg, status, syncedAt) in db.GetPassAllocations())
        {
            if (!avail.ContainsKey(lotId)) continue;
            var lot = lots.First(x => x.Id == lotId);
            // 로트 최신화 이후 제출건은 신고사이트에서 이미 잔량에 반영됨 → 중복 차감 금지
            if (status != "제출완료" || string.Compare(syncedAt, lot.SyncedAt, System.StringComparison.Ordinal) > 0)
                avail[lotId] -= kg;
        }
        return avail;
    }

    /// <summary>
    /// All or nothing: either the full kg is allocated and available is reduced, or the candidate
    /// is held and available stays unchanged.
    /// </summary>
    private static (PassReport report, System.Collections.Generic.List<(long lotId, decimal kg)> allocations) AllocateLots(
        PassReport candidate, System.Collections.Generic.List<PassLot> lots, System.Collections.Generic.Dictionary<long, decimal> available,
        System.Collections.Generic.Dictionary<long, string?>? lotPassNames = null)
    {
        var allocations = new System.Collections.Generic.List<(long lotId, decimal kg)>();
        // Held or zero-weight candidates pass through with no allocations.
        if (candidate.Status == "보류" || candidate.TotalKg <= 0) return (candidate, allocations);

        if (lots.Count == 0)
            return (candidate with { Status = "보류", HoldReason = Join(candidate.HoldReason, "양수내역 미등록 — [잔량 원장]에서 가져오세요") }, allocations);

        // 원산지 미상: 국명 추정 불가 → 수입산 로트면 원산지 무관 허용 (명시적 원산지는 엄격 매칭 유지)
        var matchingLots = lots
            .Where(l => LotMatches(l, candidate.ItemName, candidate.Origin) && available.GetValueOrDefault(l.Id) > 0)
            .OrderBy(l => lotPassNames != null && lotPassNames.TryGetValue(l.Id, out var n) && n == candidate.ItemName ? 0 : 1) // 같은 품목 로트 우선
            .ThenBy(l => l.ReceivedDate).ThenBy(l => l.Id).ToList();
        // Lots are consumed greedily: same-item lots first, then oldest received, then lowest id.
        // Example: need 25kg with lot A 10kg and lot B 20kg gives A 10 and B 15.
        var need = candidate.TotalKg;
        foreach (var lot in matchingLots)
        {
            if (need <= 0) break;
            var use = System.Math.Min(need, available[lot.Id]);
            allocations.Add((lot.Id, use));
            need -= use;
        }
        if (need > 0)
        {
            // A partial fill is discarded, and the hold reason reports how much was needed and how
            // much was available.
            allocations.Clear();
            var total = matchingLots.Sum(l => available[l.Id]);
            return (candidate with
            {
                Status = "보류",
                HoldReason = Join(candidate.HoldReason,
                    $"잔량 부족 (필요 {candidate.TotalKg:0.##}kg, 가용 {total:0.##}kg) — 양수내역 새로고침 또는 무게 확인")
            }, allocations);
        }

        foreach (var (lotId, kg) in allocations) available[lotId] -= kg;
        // Only 대기 becomes 제출준비; 합산대기 keeps its status.
        var allocated = candidate.Status == "대기" ? candidate with { Status = "제출준비" } : candidate;

        // 원산지 미상 행: 실제 배분된 로트의 원산지로 채움
        if (IsGenericImportedOrigin(allocated.Origin) && allocations.Count > 0)
        {
            // A generic origin such as 수입 takes the origin of the first allocated lot, when that
            // lot has one.
            var resolved = lots.First(l => l.Id == allocations[0].lotId).Origin.Trim();
            if (resolved.Length > 0) allocated = allocated with { Origin = resolved };
        }
        return (allocated, allocations.Select(x => (x.lotId, x.kg)).ToList());
    }

    /// <summary>
    /// Joins hold reasons with " · ", omitting the separator when the first is empty.
    /// </summary>
    private static string Join(string a, string b) => a.Length == 0 ? b : a + " · " + b;

    /// <summary>
    /// Names match when either contains the other or PeeledFromWhole applies, e.g. "사과" with lot
    /// "착즙용사과". Origins are compared after normalizing, so "미국산" matches lot "미국". A blank origin
    /// on either side, or a generic origin, matches any lot.
    /// </summary>
    public static bool LotMatches(PassLot lot, string itemName, string origin)
    {
        var lotName = lot.ItemName.Trim();
        var item = itemName.Trim();
        if (lotName.Length == 0 || item.Length == 0) return false;
        // 양방향 포함 매칭: 사과 ↔ 착즙용사과·주스용사과·사과(초록) 모두 같은 품목
        // 또는 깐 제품 ↔ 껍질째 원물 로트
        if (!lotName.Contains(item) && !item.Contains(lotName) && !PeeledFromWhole(lotName, item)) return false;
        if (IsGenericImportedOrigin(origin)) return true;          // 국명 미상(수입 등) → 수입산 로트 누구나 가능
        var lotOrigin = NormalizeOrigin(lot.Origin);
        var wanted = NormalizeOrigin(origin);
        return lotOrigin.Length == 0 || wanted.Length == 0 || lotOrigin.Contains(wanted) || wanted.Contains(lotOrigin);
    }

    /// <summary>
    /// Spaces are ignored, the sale name must contain 깐, and peeled, frozen or dried lots never
    /// qualify. Example: sale "깐마늘" has base "마늘", which matches lot "마늘" but not "냉동마늘". The base
    /// must be at least two characters.
    /// </summary>
    internal static bool PeeledFromWhole(string lotName, string saleName)
    {
        var salePeeled = saleName.Replace(" ", "");
        if (!salePeeled.Contains('깐')) return false;          // 깐 제품이 아니면 해당 없음
        var lot = lotName.Replace(" ", "");
        if (lot.Contains('깐') || lot.Contains("냉동") || lot.Contains("건조")) return false; // 깐 로트·냉동·건조 로트는 원물이 아님
        var baseName = salePeeled.Replace("깐", "");
        return baseName.Length >= 2 && (lot.Contains(baseName) || baseName.Contains(lot));
    }

    public static bool IsReportableLine(AppDb db, string productName, string origin)
    {
        // Same rule AddLossReport uses: keyword match plus a non-empty, non-domestic origin.
        if (string.IsNullOrWhiteSpace(productName) || IsDomesticOrigin(origin)) return false;
        return MatchPassItem(db, productName) != null && IsImportedOrigin(origin);
    }

    public static bool IsDomesticOrigin(string origin)
    {
        // Empty text is neither domestic nor imported.
        var text = origin.Trim();
        return text.Length > 0 && (text == "국내산" || text == "국산" || text == "국내" || text == "한국산" || text.StartsWith("국내", System.StringComparison.Ordinal));
    }

    /// <summary>국명 미상 수입 표기("수입"·"외국" 등) — 구체 국명 표기와 대조 불가</summary>
    public static bool IsGenericImportedOrigin(string origin)
    {
        // These labels name no country, so LotMatches and SameReportedOrigin treat them as
        // matching any origin.
        var o = NormalizeOrigin(origin);
        return o == "수입" || o == "외국" || o == "해외" || o == "원양" || o == "수입농산물";
    }

    /// <summary>
    /// Trims whitespace and trailing 산 so "베트남산" and "베트남" compare equal.
    /// </summary>
    private static string NormalizeOrigin(string origin) => origin.Trim().TrimEnd('산').Trim();

    /// <summary>일괄 재계산: 미제출 건을 최신 판단으로 다시 작성 (품목설정 바꾼 뒤 호출).</summary>
    public static int ResyncPending(AppDb db)
    {
        // Collects distinct slip ids that still have pending reports.
        var pending = db.GetPassReports().Where(x => x.Status is "대기" or "보류" or "합산대기" or "제출준비")
            .Where(x => x.TransactionId != 0)   // 손실 신고는 전표가 없으므로 재계산 대상 아님
            .Select(x => x.TransactionId).Distinct().ToList();
        // Calls SyncTransaction directly, so the enabled check is skipped and exceptions
        // propagate.
        foreach (var id in pending) SyncTransaction(db, id);
        // Counts slips, not reports.
        return pending.Count;
    }

    /// <summary>매출 자료 일괄 등록: 기간 내 매출 전표를 유통이력 대기열로 생성 (신고 완료 건은 유지).</summary>
    public static int BackfillSales(AppDb db, DateTime from, DateTime to)
    {
        // Every slip id in the range is counted, including frozen slips and those that yield no
        // reports.
        var n = 0;
        foreach (var id in db.GetSaleTransactionIds(from, to))
        {
            SyncTransaction(db, id);
            n++;
        }
        return n;
    }
}
