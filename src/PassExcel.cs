/*
 * Imports the portal's received-lot spreadsheet into the database and builds the portal's
 * transfer-report upload workbook from pending reports. On import, TabularReader rows are scanned
 * for a header, and a two-line header is merged when present. Columns are then located by keyword,
 * and each data row becomes a PassLot that db.UpsertPassLots stores. On export, pending reports
 * tied to lots whose available kg is negative are set to held. The rest are written under a
 * template or built-in header, one row per lot allocation, and then marked as submitting. The
 * export's local functions share the partners dictionary, the warnings list and the lotByKey
 * lookup.
 */
using System.Globalization;

namespace JalvaTec;

/// <summary>
/// 수불부포탈 일괄업로드 엑셀 — 양수내역(로트) 가져오기와 양도신고 출력.
/// </summary>
internal static class PassExcel
{
    /// <summary>
    /// Inserted and Updated come from the database upsert, and Skipped counts data rows that lack
    /// an import number or distribution id. Message is shown to the user, and on failure all three
    /// counts are zero.
    /// </summary>
    public sealed record LotImportResult(int Inserted, int Updated, int Skipped, string Message);

    // ----------------------------------------------------- 양수내역 가져오기 (로트)

    public static LotImportResult ImportLots(AppDb db, string path)
    {
        var rows = TabularReader.Read(path);
        // 상단 안내(역할표·주의문)가 제목행보다 길어도 놓치지 않게: '수입신고번호' + '잔량'이 함께 있는
        // 첫 행을 헤더로 잡습니다.
        var headerIndex = rows.FindIndex(r =>
            r.Any(c => c.Contains("수입신고")) && r.Any(c => c.Contains("잔량")));
        // No row has both keywords, so nothing is read and the database is untouched.
        if (headerIndex < 0)
        {
            return new LotImportResult(0, 0, 0,
                "양수내역 형식이 아닙니다 — '수입신고번호'와 '잔량' 열이 있는 양수내역 엑셀(사이트에서 [엑셀출력])을 선택하세요.");
        }

        var headers = rows[headerIndex];
        var dataStart = headerIndex + 1;

        // 2줄 머리글: 그룹명이 위 줄에 있고 실제 열 이름이 아래 줄에 있으면 두 줄을 합쳐 읽습니다
        // ('차량정보 차량번호', '양도인정보 업체명').
        var nextRow = headerIndex + 1 < rows.Count ? rows[headerIndex + 1] : Array.Empty<string>();
        // A value in the row below, under the import-number column, means that row is already
        // data. In that case it is not treated as a second header line.
        var nextAnchor = Array.FindIndex(headers, h => h.Contains("수입신고"));
        // The merge happens only when the next row has no value under the import column and has at
        // least two non-blank cells. Otherwise the headers stay as they are and data starts right
        // after the header row.
        if (!(nextAnchor >= 0 && nextAnchor < nextRow.Length && nextRow[nextAnchor].Trim().Length != 0)
            && nextRow.Count(c => c.Trim().Length > 0) >= 2)
        {
            var joined = new string[Math.Max(headers.Length, nextRow.Length)];
            // The group name carries right across blank top cells and is cleared once both lines
            // are blank. For example, top ["차량정보",""] over bottom ["차량번호","운전자"] gives "차량정보 차량번호"
            // and "차량정보 운전자".
            var group = "";
            for (var i = 0; i < joined.Length; i++)
            {
                var top = i < headers.Length ? headers[i].Trim() : "";
                var bottom = i < nextRow.Length ? nextRow[i].Trim() : "";
                if (top.Length > 0) group = top;
                else if (bottom.Length == 0) group = "";
                joined[i] = bottom.Length > 0 ? $"{group} {bottom}".Trim() : top;
            }
            headers = joined;
            // The second header line is consumed, so data begins one row further down.
            dataStart = headerIndex + 2;
        }

        // Spaces are removed from each header before matching, and every keyword must appear. The
        // first matching column wins, and -1 means no match.
        int Col(params string[] keywords) => Array.FindIndex(headers,
            head => keywords.All(k => head.Replace(" ", "").Contains(k)));

        var iImport = Col("수입신고");
        var iSerial = Col("란");
        var iDist = Col("유통식별");
        var iTx = Col("거래일련");
        var iHs = Col("HS");
        var iItem = Col("품목");
        var iOrigin = Col("원산지");
        // Alternative header spellings are tried in order, and the first one found is used.
        var iFrom = FirstCol(Col("양도", "업체명"), Col("양도업체", "상호"), Col("양도업체"));
        var iFromBusiness = FirstCol(Col("양도", "사업자"), Col("사업자등록"));
        var iDate = FirstCol(Col("양수일"), Col("거래일자"));
        var iTotal = FirstCol(Col("양도물량"), Col("총거래량"), Col("총", "거래량"));
        var iRemain = Col("잔량");
        var iStatus = Col("상태");

        // A missing optional column stays -1, and Cell later reads it as an empty string.
        if (iImport < 0 || iDist < 0 || iTx < 0 || iRemain < 0)
        {
            return new LotImportResult(0, 0, 0, "필수 열(수입신고번호/유통식별번호/거래일련번호/잔량)을 찾지 못했습니다.");
        }

        // Every lot from this import gets the same timestamp.
        var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        var lots = new List<PassLot>();
        var skipped = 0;

        foreach (var row in rows.Skip(dataStart))
        {
            // Out-of-range indexes (-1 or a short row) yield "" instead of throwing.
            string Cell(int col) => col >= 0 && col < row.Length ? row[col].Trim() : "";

            var importPart = Cell(iImport);
            var dist = Cell(iDist);
            // Blank and trailing footer rows land here and are counted as skipped.
            if (importPart.Length == 0 || dist.Length == 0)
            {
                skipped++;
                continue;
            }

            var serial = Cell(iTx);
            var item = Cell(iItem);
            var origin = Cell(iOrigin);
            var from = Cell(iFrom);
            var fromBusiness = Cell(iFromBusiness);
            var received = NormalizeDate(Cell(iDate));
            var total = ParseKg(Cell(iTotal));
            var remain = ParseKg(Cell(iRemain));
            var status = Cell(iStatus);

            // 수입신고번호 체계(포털): "{수입신고번호}/{란번호}" — 별도 '란' 열이 있으면 "번호/란"으로 합칩니다.
            var iSerialPart = Cell(iSerial);
            var joinedImport = importPart;
            // The number is joined only when it has no slash yet, so "12345" with serial "1"
            // becomes "12345/1". SplitImportNo reverses this on export.
            if (iSerialPart.Length > 0 && !importPart.Contains('/'))
            {
                joinedImport = $"{importPart}/{iSerialPart}";
            }

            lots.Add(new PassLot(
                0, joinedImport, dist, serial, Cell(iHs),
                item, origin, from, fromBusiness,
                received, total, remain, status, now));
        }

        // With no usable rows the database is not called at all.
        if (lots.Count == 0)
        {
            return new LotImportResult(0, 0, skipped, "가져올 데이터 행이 없습니다.");
        }

        var (inserted, updated) = db.UpsertPassLots(lots);
        return new LotImportResult(inserted, updated, skipped,
            $"양수내역 {lots.Count}건 반영 (신규 {inserted} · 갱신 {updated})");
    }

    /// <summary>
    /// Returns the first non-negative index, or -1 when every candidate is -1.
    /// </summary>
    private static int FirstCol(params int[] candidates) => candidates.FirstOrDefault(x => x >= 0, -1);

    /// <summary>
    /// Strips thousands commas and a case-insensitive "kg", so "1,234.5 kg" parses to 1234.5. Empty
    /// or unparseable text yields 0.
    /// </summary>
    private static decimal ParseKg(string text)
    {
        var cleaned = text.Replace(",", "").Replace("kg", "", StringComparison.OrdinalIgnoreCase).Trim();
        return decimal.TryParse(cleaned, NumberStyles.Any, CultureInfo.InvariantCulture, out var kg) ? kg : 0m;
    }

    /// <summary>양수일 열은 .xls에서 숫자(OADate)나 '2026-05-28 00:00:00' 형태로 옵니다 — 순수 날짜로 정규화.</summary>
    private static string NormalizeDate(string text)
    {
        // Dots and slashes become dashes first, so "2026.05.28" is parsed like "2026-05-28".
        var trimmed = text.Trim().Replace(".", "-").Replace("/", "-");
        if (DateTime.TryParse(trimmed, CultureInfo.InvariantCulture, DateTimeStyles.None, out var asDate))
        {
            return asDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        // Compact "20260528" is tried only at exactly eight characters.
        if (trimmed.Length == 8 && DateTime.TryParseExact(trimmed, "yyyyMMdd",
                CultureInfo.InvariantCulture, DateTimeStyles.None, out var yyyymmdd))
        {
            return yyyymmdd.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        // Excel 일련번호(양수일 열은 숫자로 표시되고, 일부 .xls는 일련번호 그대로 옴).
        if (double.TryParse(trimmed, NumberStyles.Any, CultureInfo.InvariantCulture, out var oa)
            && oa is >= 20000 and <= 80000)
        {
            try
            {
                return DateTime.FromOADate(oa).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            }
            catch (ArgumentException)
            {
                return trimmed;
            }
        }

        // Unrecognised text comes back trimmed and with its separators replaced, and empty input
        // stays empty.
        return trimmed;
    }

    // ----------------------------------------------------- 양도신고 출력

    /// <summary>Downloads 폴더에서 내려받은 포털 양식("*일괄양식*.xls*")을 찾습니다.</summary>
    public static string? FindDownloadedTemplate()
    {
        // The newest matching file by last write time is chosen, and null is returned if the
        // folder is absent or listing fails with an IOException.
        try
        {
            var downloads = PassSiteForm.DownloadDir;
            if (!Directory.Exists(downloads))
            {
                return null;
            }

            return new DirectoryInfo(downloads).GetFiles("*일괄양식*.xls*")
                .OrderByDescending(f => f.LastWriteTime)
                .FirstOrDefault()?.FullName;
        }
        catch (IOException)
        {
            return null;
        }
    }

    /// <summary>'수입신고번호/란번호'를 나눕니다 — 슬래시 없는 순수 숫자는 수입신고번호 단독(호환).</summary>
    private static (string ImportNo, string ImportSerial) SplitImportNo(string joined)
    {
        // Splits at the first slash, so "12345/1" gives ("12345","1") and "12345" gives
        // ("12345","").
        var slash = joined.IndexOf('/');
        return slash >= 0
            ? (joined[..slash], joined[(slash + 1)..])
            : (joined, "");
    }

    /// <summary>
    /// FilePath is empty and RowCount is zero when every pending report was held. ReportIds lists
    /// the reports marked as submitting.
    /// </summary>
    public sealed record SubmissionResult(
        string FilePath, int RowCount, int ReportCount, List<long> ReportIds, List<string> Warnings);

    /// <summary>
    /// The order matches the 23 values that BuildSubmitRow returns.
    /// </summary>
    private static readonly string[] SubmitHeader =
    [
        "수입신고번호", "란번호", "유통식별번호", "거래일련번호", "품목명", "양도업체명",
        "양수량", "양수일자", "잔량(kg)", "거래유형", "사업자등록번호", "차량번호", "상호(성명)",
        "주소", "대표자", "전화번호", "휴대폰번호", "거래일자", "1개당무게(kg)", "개수(개)",
        "총무게(kg)", "비고1", "비고2",
    ];

    /// <summary>
    /// Written as single-cell rows above SubmitHeader when no template prefix is used.
    /// </summary>
    private static readonly string[] SubmitNotice =
    [
        @" * 엑셀업로드 시 업체유형에 따라 입력절차방법",
        @"  1. 유통업체, 유통업체(종사업장), 소매업체, 제조공장 : 업체명, 주소, 사업자등록번호, 거래일자, 거래량 필수입력",
        @"  2. 음식점, 차량판매, 개인, 노점상 : 성명, 거래일자, 거래량 필수입력",
    ];

    public static SubmissionResult? BuildSubmissionFile(AppDb db, string directory, string? templatePath = null)
    {
        // 잔량이 음수인(초과 배정된) 로트에 묶인 신고는 출력에서 제외하고 '보류'로 되돌립니다.
        // 정상 신고만 출력하고, 보류 건은 신고함에서 사유를 보고 잔량을 새로 받은 뒤 다시 시도합니다.
        var pending = db.GetPassReports().Where(x => x.Status is "제출준비" or "합산대기").ToList();
        // Null means nothing is pending, so no file is written and no status changes.
        if (pending.Count == 0)
        {
            return null;
        }

        var allDetails = db.GetPassReportLotDetails();
        // Report id maps to its lot allocations, and these lists drive both the hold check and the
        // row output.
        var allocsByReport = allDetails.GroupBy(x => x.ReportId).ToDictionary(g => g.Key, g => g.ToList());

        var allLots = db.GetPassLots();
        var available = PassService.ComputeAvailableKg(db, allLots);
        // Keys are lot ids whose available kg is below -0.0001, and smaller negatives count as
        // zero.
        var overdrawnLots = available
            .Where(x => x.Value < -0.0001m) // 허용오차(0.0001kg)를 넘는 마이너스만 초과로 봅니다
            .Select(x => x.Key)
            .ToHashSet();

        var held = new List<PassReport>();
        if (overdrawnLots.Count > 0)
        {
            // Allocations store the lot's composite key rather than its id, so this map translates
            // them.
            var idByKey = allLots.ToDictionary(l => (l.ImportNo, l.DistId, l.TxSerial), l => l.Id);
            var lotName = allLots.ToDictionary(l => l.Id, l => $"{l.ItemName}({l.ReceivedDate})");

            // Iterates a copy because held reports are removed from pending inside the loop.
            foreach (var report in pending.ToList())
            {
                // Allocations whose key matches no lot map to 0 and are ignored.
                var overdrawnIds = allocsByReport.GetValueOrDefault(report.Id, [])
                    .Select(a => idByKey.TryGetValue((a.ImportNo, a.DistId, a.TxSerial), out var id) ? id : 0)
                    .Where(lid => lid != 0 && overdrawnLots.Contains(lid))
                    .Distinct()
                    .ToList();
                if (overdrawnIds.Count == 0)
                {
                    continue;
                }

                pending.Remove(report);
                held.Add(report);
                // Lots are named as item plus received date, or by bare id when no name exists.
                var names = string.Join(", ", overdrawnIds.Select(id => lotName.GetValueOrDefault(id, id.ToString(CultureInfo.InvariantCulture))));
                db.SetPassReportStatus(report.Id, "보류",
                    $"⚠ 잔량 초과로 신고 보류 — 배정된 로트({names})의 남은 잔량이 마이너스입니다. [양수내역 받기]로 잔량을 새로 받거나, 1개당 무게 설정을 확인한 뒤 다시 시도하세요.");
            }
        }

        if (pending.Count == 0)
        {
            // Everything was held, so no workbook is written and only the warning is returned.
            return new SubmissionResult(
                "",
                0,
                0,
                [],
                [$"⚠ 잔량 초과로 {held.Count}건 전부를 신고 파일에서 제외했습니다. 신고함에서 사유를 확인하세요 (남은 잔량이 마이너스인 로트가 있습니다)."]);
        }

        var partners = db.GetPartners().ToDictionary(x => x.Id);
        var warnings = new List<string>();
        var lotByKey = db.GetPassLots().ToDictionary(l => (l.ImportNo, l.DistId, l.TxSerial));

        // 받은 원본 양식이 있으면 그 접두 행(제목·주의문·헤더)을 그대로 쓰고 우리 행을 붙입니다.
        var rows = new List<object?[]>();
        // An explicit template path wins, otherwise the newest downloaded template is used.
        var templatePrefix = templatePath ?? FindDownloadedTemplate();
        if (templatePrefix is not null)
        {
            try
            {
                // 헤더 열 위치가 원본 기준이 되므로, 상단 안내가 길어져도 헤더행을 직접 찾습니다.
                var tplRows = TabularReader.Read(templatePrefix);
                // The template rows are copied up to and including its header row. If no header is
                // found, rows stays empty and the built-in notice and header are used.
                var headerIdx = tplRows.FindIndex(r =>
                    r.Any(c => c.Contains("수입신고번호")) && r.Any(c => c.Contains("거래유형")));
                if (headerIdx >= 0)
                {
                    rows.AddRange(tplRows.Take(headerIdx + 1)
                        .Select(r => r.Cast<object?>().ToArray()));
                }
            }
            catch (Exception)
            {
                // Any read failure also falls back to the built-in prefix.
                rows.Clear(); // 원본 양식을 못 읽으면 내장 양식으로 대체
            }
        }

        if (rows.Count == 0)
        {
            rows.AddRange(SubmitNotice.Select(n => new object?[] { n }));
            rows.Add(SubmitHeader.Cast<object?>().ToArray());
        }
        // Rows past this count are data; the count detects an empty output and computes RowCount.
        var headerCount = rows.Count;

        // 합산 키가 없는 신고는 배정된 로트마다 한 줄씩 씁니다.
        foreach (var report in pending.Where(x => x.BatchKey.Length == 0))
        {
            var details = allocsByReport.GetValueOrDefault(report.Id, []);
            var partner = LookupPartner(report.PartnerId, report.PartnerName);
            foreach (var lot in details)
            {
                // Report-level unit weight and piece count are used only when one allocation
                // covers the whole total. Otherwise each row is unit 1 × alloc kg, so a 10 kg
                // report split 6+4 gives rows (1, 6, 6) and (1, 4, 4).
                var single = details.Count == 1 && lot.AllocKg == report.TotalKg;
                rows.Add(BuildSubmitRow(lot, report.TradeType, partner, report.PartnerName,
                    report.SaleDate, single ? report.UnitWeightKg : 1m, single ? report.PieceCount : lot.AllocKg, lot.AllocKg, ""));
            }
        }

        foreach (var group in pending.Where(x => x.BatchKey.Length > 0).GroupBy(x => x.BatchKey))
        {
            var members = group.ToList();
            // Uses the greatest SaleDate string, and an empty string when none is set.
            var latestDate = members.Max(x => x.SaleDate) ?? "";
            var names = members.Select(x => x.PartnerName).Distinct().ToList();
            // Three distinct names become "first 외 2곳", and the partner is left null so buyer
            // detail columns stay blank.
            var mergedName = names.Count == 1 ? names[0] : $"{names[0]} 외 {names.Count - 1}곳";
            var mergedPartner = names.Count == 1 ? LookupPartner(members[0].PartnerId, members[0].PartnerName) : null;

            // 같은 로트가 여러 멤버에 걸쳐 배정된 경우 로트 단위로 합산해 한 줄로 만듭니다.
            var lotTotals = members.SelectMany(search => allocsByReport.GetValueOrDefault(search.Id, []))
                .GroupBy(x => (x.ImportNo, x.DistId, x.TxSerial));
            foreach (var lotGroup in lotTotals)
            {
                var qty = lotGroup.Sum(x => x.AllocKg);
                // Trade type comes from the first member, and quantities are written as unit 1 ×
                // summed kg.
                rows.Add(BuildSubmitRow(lotGroup.First(), members[0].TradeType, mergedPartner,
                    mergedName, latestDate, 1m, qty, qty, ""));
            }
        }

        // Pending reports without allocations produce no rows. If none produced any, no file is
        // written and statuses stay unchanged.
        if (rows.Count <= headerCount)
        {
            return null;
        }

        Directory.CreateDirectory(directory);
        var fileName = $"유통이력_양도신고_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx";
        var fullPath = Path.Combine(directory, fileName);
        MiniXlsx.Write(fullPath, "거래내역", rows, false);

        var sentAt = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        // Only reports that had allocations are marked as submitting and counted. The others keep
        // their previous status.
        pending = pending.Where(x => allocsByReport.ContainsKey(x.Id)).ToList();
        foreach (var report in pending)
        {
            db.SetPassReportStatus(report.Id, "제출중", "", fileName, sentAt);
        }

        if (held.Count > 0)
        {
            warnings.Add($"⚠ 잔량 초과로 {held.Count}건을 이 파일에서 제외하고 보류로 되돌렸습니다 — 신고함에서 사유를 확인하세요.");
        }

        // Duplicate lookup warnings for the same partner are collapsed here.
        return new SubmissionResult(fullPath, rows.Count - headerCount, pending.Count,
            pending.Select(x => x.Id).ToList(), warnings.Distinct().ToList());

        // Looks up by id first and falls back to a normalised-name match. A warning is added
        // whenever both fail, including when the normalised name is empty.
        Partner? LookupPartner(long partnerId, string snapshotName)
        {
            if (partners.TryGetValue(partnerId, out var byId))
            {
                return byId;
            }

            // 예전 매출(PartnerId 미저장)은 거래처장부에서 상호 정규화로 찾습니다. 못 찾으면 경고를 남깁니다.
            var wanted = PassExcelHelpers.NormalizeName(snapshotName);
            var byName = wanted.Length == 0 ? null
                : partners.Values.FirstOrDefault(x => PassExcelHelpers.NormalizeName(x.Name) == wanted);
            if (byName is null)
            {
                warnings.Add($"거래처 조회 실패: '{snapshotName}' (id {partnerId}) — 이 매출 전표를 열어 거래처를 다시 선택해 저장하면 다음 파일부터 정보가 채워집니다.");
            }

            return byName;
        }

        // Fills the 23 columns in SubmitHeader order. Lot details come from lotByKey using the
        // joined import number, and unmatched lots get blanks and zeros; the vehicle column is
        // always blank.
        object?[] BuildSubmitRow(PassAllocDetail lot, string tradeType, Partner? buyer, string buyerName, string? saleDate, decimal unitKg, decimal pieces, decimal totalKg, string note)
        {
            var (importNo, importSerial) = SplitImportNo(lot.ImportNo);
            lotByKey.TryGetValue((lot.ImportNo, lot.DistId, lot.TxSerial), out var matched);
            var (nameOnly, namePhone) = PassExcelHelpers.SplitNamePhone(buyerName);

            // 전화/휴대 칸은 숫자만 남기고, 둘 다 없으면 이름에 붙은 번호를 씁니다.
            var partnerPhone = PassPartnerExport.DigitsOnly(buyer?.Phone);
            var mobile = PassPartnerExport.DigitsOnly(buyer?.Mobile);
            // A phone number taken from the name is used only when the partner has neither number,
            // and one starting with "01" goes to the mobile column.
            if (partnerPhone.Length == 0 && mobile.Length == 0 && namePhone.Length > 0)
            {
                if (namePhone.StartsWith("01", StringComparison.Ordinal))
                {
                    mobile = namePhone;
                }
                else
                {
                    partnerPhone = namePhone;
                }
            }

            return
            [
                importNo, importSerial, lot.DistId, lot.TxSerial, matched?.ItemName ?? "",
                matched?.TransferorName ?? "", matched?.TotalKg ?? 0m, matched?.ReceivedDate ?? "", matched?.RemainKg ?? 0m,
                tradeType, PassPartnerExport.DigitsOnly(buyer?.BusinessNumber), "", nameOnly,
                buyer is null ? "" : PassPartnerExport.FullAddress(buyer), buyer?.Representative ?? "",
                partnerPhone, mobile, saleDate,
                unitKg, pieces, totalKg, note, ""
            ];
        }
    }
}
