/*
 * Tests the meat, fish, food and import-pass reporting features, using a fresh SystemTestDb per
 * test for stateful checks and calling the static helpers directly for pure ones. Seed stores a
 * supplier, a store, and one purchase with a domestic line and an imported line, then adds a lot
 * for each line. Most database tests start from Seed and add sales movements dated Day. The tests
 * move report lines through their states with the database API, build upload files and compare
 * their exact text or cells, and drive the review command line through Program.Main with the same
 * database file the fixture uses. Static hooks on panels and launchers are set inside try and
 * cleared in finally, so later tests see the default.
 */
using System.Text;

namespace JalvaTec.Tests;

/// <summary>축산물: 관리 화면, 국내산·수입 이력신고, 이력신고 QR, 위생교육, 수산물·식품 이력, 농할 통행증.</summary>
public class MeatReportTests
{
    private static readonly DateTime Day = DateTime.Today.AddDays(-3);

    /// <summary>매입처·매출처와 축산물 매입 한 장(국내산 돼지, 미국산 소), 각 줄의 로트. 돌려주는 값은 (국내 로트, 수입 로트).</summary>
    private static (long Domestic, long Imported) Seed(AppDb db)
    {
        var supplier = db.SavePartner(new Partner(0, PartnerKind.Supplier, "한돈유통", "123-45-67890", "김공급", "02-111-2222", "서울 중구 1", "", true));
        db.SavePartner(new Partner(0, PartnerKind.Store, "정육식당", "222-33-44444", "박식당", "", "대전 유성구 2", "", true));
        db.SaveTransaction(new TransactionDraft(0, Day, TransactionKind.Purchase, supplier, "한돈유통", "", new List<TransactionLine>
        {
            new(0, "", "한돈 삼겹살", "국내산", "", "kg", 10m, 20000m, 200000m),
            new(0, "", "소고기 척롤", "미국산", "", "kg", 20m, 15000m, 300000m),
        }));
        // The saved line ids are not returned by SaveTransaction, so each line's item id is found
        // again by its origin.
        var rows = db.GetMeatTradeRows(Day, Day);
        // The pork lot starts at 10 kg. The later tests expect the six-digit number in its memo to
        // come back as the part code.
        var pork = db.AddMeatLot(rows.Single(r => r.Origin == "국내산").ItemId, "L11503040001234", 10m, 1m, "부위코드 430427");
        var beef = db.AddMeatLot(rows.Single(r => r.Origin == "미국산").ItemId, "123456789012345678901234", 20m, 4m, "");
        return (pork, beef);
    }

    [Fact]
    public void MeatManagementPageListsTheLotsAndTheirRemainingWeight()
    {
        using var t = new SystemTestDb();
        var (pork, _) = Seed(t.Db);
        // Selling 4 kg should leave 10 − 4 = 6 kg on the pork lot; the beef lot is still listed,
        // which gives two rows.
        t.Db.AddMeatMovement(pork, "판매", 4m, Day, "정육식당");
        using var page = new MeatManagementPage(t.Db, _ => { });
        var rows = page.LotGridForTest.Rows.Cast<DataGridViewRow>().Select(r => (MeatLot)r.Tag!).ToList();
        Assert.Equal(2, rows.Count);
        Assert.Equal(6m, rows.Single(l => l.Id == pork).RemainingKg);
    }

    [Fact]
    public void DomesticPurchasesAndBusinessSalesAreMtraceLinesUntilMarkedDone()
    {
        using var t = new SystemTestDb();
        var (pork, beef) = Seed(t.Db);
        t.Db.AddMeatMovement(pork, "판매", 3m, Day, "정육식당");
        t.Db.AddMeatMovement(pork, "판매", 1m, Day, "손님");
        t.Db.AddMeatMovement(beef, "판매", 2m, Day, "정육식당");
        var lines = t.Db.GetMtraceLines(Day, Day);
        // The three lines are the domestic pork purchase and its two sales; the imported beef
        // purchase and sale are not in this list.
        Assert.Equal(3, lines.Count);
        var purchase = lines.Single(l => l.Kind == Mtrace.Purchase);
        Assert.Equal(("한돈유통", "123-45-67890", "돼지", "430427"), (purchase.PartnerName, purchase.BizNo, purchase.Species, purchase.PartCode));
        Assert.True(lines.Single(l => l.PartnerName == "정육식당").Open);
        // The sale to a name with no saved partner is expected not to count as a business sale.
        Assert.False(lines.Single(l => l.PartnerName == "손님").Business);

        // After the purchase is marked done, due holds only one of the two sales, so the
        // non-business sale is never due.
        t.Db.SetMtraceState(new[] { (purchase.Kind, purchase.RefId) }, Mtrace.Done, "tester", "");
        Assert.DoesNotContain(t.Db.GetMtraceDue(DateTime.Today), l => l.Kind == Mtrace.Purchase);
        Assert.Single(t.Db.GetMtraceDue(DateTime.Today));
        t.Db.SetMtraceState(new[] { (purchase.Kind, purchase.RefId) }, Mtrace.Todo, "", "");
        // Setting the line back to to-do clears its done time to an empty string rather than null.
        Assert.Equal("", t.Db.GetMtraceLines(Day, Day).Single(l => l.Kind == Mtrace.Purchase).DoneAt);
        // A state word other than the Mtrace constants is rejected with ArgumentException.
        Assert.Throws<ArgumentException>(() => t.Db.SetMtraceState(new[] { (purchase.Kind, purchase.RefId) }, "완료", "", ""));
    }

    [Fact]
    public void MtracePanelWritesThePorkPurchaseFileForTheOpenLines()
    {
        using var t = new SystemTestDb();
        Seed(t.Db);
        var path = Path.Combine(t.Dir, "in.txt");
        // The hook replaces the save location, and it is cleared in finally so other tests get the
        // normal prompt.
        MtraceReportPanel.SavePathForTest = () => path;
        try
        {
            using var panel = new MtraceReportPanel(t.Db);
            panel.MakeInFile();
            // The file is read back as code page 949, and its text must equal what the panel kept.
            Assert.Equal(panel.LastFileTextForTest, File.ReadAllText(path, Encoding.GetEncoding(949)));
            // The business number loses its dashes, the weight prints as 10, the field between the
            // trace and the part code is empty, and the part code comes from the lot memo.
            Assert.StartsWith($"P1|{Day:yyyyMMdd}|가공장|L11503040001234||430427|10|1234567890|한돈유통", panel.LastFileTextForTest);
        }
        finally { MtraceReportPanel.SavePathForTest = null; }
    }

    [Fact]
    public void MtraceFilesPutTheTraceWhereTheSiteReadsItAndSkipLinesThatCannotBeFiled()
    {
        var pork = new MtraceLine { Date = new DateTime(2025, 3, 4), Kind = Mtrace.Purchase, TraceNo = "L11503040001234", ItemName = "돼지 목살", Kg = 12.5m, BizNo = "123-45-67890", PartnerName = "한돈|유통" };
        var beef = new MtraceLine { Date = new DateTime(2025, 3, 4), Kind = Mtrace.Purchase, TraceNo = "002012345678", ItemName = "한우 등심", Kg = 3m, Species = "소" };
        var chicken = new MtraceLine { Date = new DateTime(2025, 3, 4), Kind = Mtrace.Purchase, TraceNo = "123456789012", ItemName = "닭", Kg = 1m, Species = "닭" };
        var noTrace = new MtraceLine { Kind = Mtrace.Purchase, ItemName = "삼겹", Kg = 1m };
        var sale = new MtraceLine { Kind = Mtrace.Sale, TraceNo = "002012345678", Kg = 1m };
        // Of the five inputs, two become rows and two are skipped, so one of them lands in neither
        // list. The rows are the pork and beef purchases.
        var (rows, skipped) = MtraceFile.Prepare(new[] { pork, beef, chicken, noTrace, sale });
        Assert.Equal(2, rows.Count);
        Assert.Equal(2, skipped.Count);
        var porkRow = rows.Single(MtraceFile.IsPork);
        // The pork line had no part code, so one is filled in and flagged as guessed.
        Assert.Equal(("430468", true), (porkRow.PartCode, porkRow.CodeGuessed));
        var porkFile = MtraceFile.BuildPork(new[] { porkRow }, "가공장");
        // The pipe inside the partner name becomes a space because pipes separate the fields;
        // dashes leave the business number, 12.5 keeps its decimal, and the line ends in CRLF.
        Assert.Equal("P1|20250304|가공장|L11503040001234||430468|12.5|1234567890|한돈 유통\r\n", porkFile);
        // The trailing line break is trimmed before the trace is searched for in the built text.
        Assert.Equal("L11503040001234", MtraceScripts.FirstTraceOf(porkFile.TrimEnd()));
        var beefFile = MtraceFile.Build(rows.Where(r => !MtraceFile.IsPork(r)));
        Assert.Equal("002012345678", MtraceScripts.FirstTraceOf(beefFile.TrimEnd()));
    }

    [Fact]
    public void ImportedSaleGoesFromUnreportedToFileMadeToDoneOnce()
    {
        using var t = new SystemTestDb();
        var (_, beef) = Seed(t.Db);
        t.Db.AddMeatMovement(beef, "판매", 5m, Day, "정육식당");
        t.Db.AddMeatMovement(beef, "판매", 1m, Day, "손님");
        // Only imported lines are kept here, because domestic sales are reported through the
        // Mtrace lists above.
        var lines = t.Db.GetMeatSaleLines(Day, Day).Where(l => !l.Domestic).ToList();
        var business = lines.Single(l => l.Business);
        Assert.Equal(("미신고", 1m, "222-33-44444"), (business.State, business.Boxes, business.BizNo));
        // The walk-in sale is listed but not preselected; only the business sale is due.
        Assert.False(lines.Single(l => !l.Business).Selected);
        Assert.Single(t.Db.GetMeatSalesDue(DateTime.Today));

        var file = Path.Combine(t.Dir, "sale.csv");
        File.WriteAllText(file, "x");
        // Recording a batch with the move id changes that line's state and stores the file's
        // SHA-256 on the batch.
        var batch = t.Db.AddMeatReportBatch("매출", file, 1, new[] { ("move", business.MoveId) });
        Assert.Equal("파일 만듦", t.Db.GetMeatSaleLines(Day, Day).Single(l => l.MoveId == business.MoveId).State);
        Assert.Equal(MeatwatchFile.Sha256(file), t.Db.GetMeatReportBatches().Single().Sha256);
        // A name made only of whitespace is rejected.
        Assert.Throws<ArgumentException>(() => t.Db.MarkMeatReportDone(batch, " ", "", ""));
        t.Db.MarkMeatReportDone(batch, "사장", "전체 1 / 정상 1", "");
        Assert.Equal("신고 완료", t.Db.GetMeatSaleLines(Day, Day).Single(l => l.MoveId == business.MoveId).State);
        Assert.Empty(t.Db.GetMeatSalesDue(DateTime.Today));
        // A batch can be marked done only once; a second mark throws InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => t.Db.MarkMeatReportDone(batch, "사장", "", ""));
    }

    [Fact]
    public void CancelledAndExcludedSalesLeaveTheReportLists()
    {
        using var t = new SystemTestDb();
        var (pork, beef) = Seed(t.Db);
        t.Db.AddMeatMovement(pork, "판매", 2m, Day, "정육식당");
        t.Db.AddMeatMovement(beef, "판매", 2m, Day, "정육식당");
        var porkSale = t.Db.GetMeatMovements(pork).Single();
        t.Db.CancelMeatMovement(porkSale.Id, "잘못 입력");
        // The cancelled pork sale must leave the Mtrace sale lines, so no sale line remains.
        Assert.DoesNotContain(t.Db.GetMtraceLines(Day, Day), l => l.Kind == Mtrace.Sale);
        var beefSale = t.Db.GetMeatSaleLines(Day, Day).Single();
        // Excluding a sale needs a reason; an empty one is rejected, and the reason is kept as the
        // line's note.
        Assert.Throws<ArgumentException>(() => t.Db.ExcludeMeatSale(beefSale.MoveId, ""));
        t.Db.ExcludeMeatSale(beefSale.MoveId, "자체 사용");
        Assert.Equal(("신고 제외", "자체 사용"), (t.Db.GetMeatSaleLines(Day, Day).Single().State, t.Db.GetMeatSaleLines(Day, Day).Single().Note));
        // A lot's supplier lookup returns the name, business number and contact stored on the
        // purchase's partner.
        Assert.Equal(("한돈유통", "123-45-67890", "김공급"), t.Db.GetMeatLotSupplier(beef));
    }

    [Fact]
    public void TraceAppQrFillsBlankTracesOfMatchingLinesAndIsKeptInTheScanBox()
    {
        using var t = new SystemTestDb();
        var result = new GeminiScanResult { BizNo = "123-45-67890" };
        result.Items.Add(new GeminiScanLine { Name = "돈 삼겹", Kg = 10.2m });
        result.Items.Add(new GeminiScanLine { Name = "돈 목살", Kg = 8m });
        // The QR carries the supplier number without dashes, so it matches the scan's dashed
        // business number, and it lists two lines, each with a trace.
        var qr = "TRACEAPP|1234567890|20250304|P=L11503040001234|삼겹|430427|10.2^L11503040005678|목살|430468|7.5";
        var memo = TraceAppFill.Apply(t.Db, result, null, new[] { qr });
        // Only the first scanned item gets a trace; the second stays blank because only one of the
        // two QR lines fills an item.
        Assert.Equal(("L11503040001234", ""), (result.Items[0].TraceNo, result.Items[1].TraceNo));
        Assert.Equal("이력신고 QR 2줄 중 1줄 채움 — 나머지는 이력번호 스캔함에서 확인", memo);
        // The raw QR text is kept in the scan box even when some of its lines fill nothing.
        Assert.Equal(qr, t.Db.GetMeatTraceScans().Single().Raw);
        // A QR from a supplier whose number differs from the scan's fills nothing and returns a
        // memo saying so.
        Assert.Equal("이력신고 QR: 다른 공급자의 QR — 채우지 않음",
            TraceAppFill.Apply(t.Db, new GeminiScanResult { BizNo = "999-99-99999" }, null, new[] { qr }));
        // A negative weight in a QR line makes the whole parse return null.
        Assert.Null(TraceAppQr.TryParse("TRACEAPP|1234567890|20250304|P=L11503040001234|삼겹|430427|-1"));
    }

    [Fact]
    public void MeatLedgerKnowsMeatByCategoryNameOrTraceWordsInTheMemo()
    {
        // The 12-digit and the L-prefixed 15-character numbers are kept in the order they appear,
        // while the 13-digit number and the phone number are dropped.
        Assert.Equal(new[] { "123456789012", "L11503040001234" }, MeatTradeLedgerPage.MemoTraceCandidates("이력 123456789012, L11503040001234 / 1234567890123 전화 010-1234-5678"));
        Assert.True(MeatTradeLedgerPage.LooksLikeMeat("모듬", "정육"));
        Assert.True(MeatTradeLedgerPage.LooksLikeMeat("한돈 앞다리", ""));
        Assert.False(MeatTradeLedgerPage.LooksLikeMeat("양파", "채소"));
    }

    [Fact]
    public void HygieneAlertStaysUntilThisYearsRequiredEducationIsRecorded()
    {
        using var t = new SystemTestDb();
        var year = DateTime.Today.Year;
        // With no opening date saved, only the regular course is required, so the alert shows
        // until this year's certificate is saved.
        Assert.Equal(new[] { "정기" }, HygieneEduRules.RequiredKinds(t.Db));
        Assert.Contains("영업자 정기 위생교육", HygieneEduRules.TodayAlert(t.Db, DateTime.Today));
        t.Db.SaveHygieneCert(year, "정기", DateTime.Today, "한국식육협회", 3m, null, "");
        Assert.Null(HygieneEduRules.TodayAlert(t.Db, DateTime.Today));
        // An opening date inside this year adds the new-operator course, so the alert comes back
        // even though the regular one is recorded.
        t.Db.SaveSetting("company.open_date", $"{year}-01-02");
        Assert.Contains("신규 영업자 위생교육", HygieneEduRules.TodayAlert(t.Db, DateTime.Today));
        Assert.StartsWith("✔ 이수", HygieneEduRules.StatusText(t.Db, t.Db.GetHygieneCert(year, "정기"), year, "정기", DateTime.Today));
        // A past year with no certificate gets the failed mark.
        Assert.StartsWith("✖", HygieneEduRules.StatusText(t.Db, null, year - 1, "정기", DateTime.Today));
    }

    [Fact]
    public void HygieneCertificatePicturesThatTheCabinetCannotHoldAreStoredAsPng()
    {
        using var t = new SystemTestDb();
        var bmp = Path.Combine(t.Dir, "cert.bmp");
        using (var image = new Bitmap(20, 10)) image.Save(bmp, System.Drawing.Imaging.ImageFormat.Bmp);
        // Acceptance is checked on the file: a real BMP is taken, and a file with an unsupported
        // extension is refused.
        Assert.True(HygieneEduRules.Accepts(bmp));
        Assert.False(HygieneEduRules.Accepts(Path.Combine(t.Dir, "cert.hwp")));
        t.Db.SaveHygieneCert(DateTime.Today.Year, "정기", DateTime.Today, "", 3m, bmp, "");
        // The stored copy has been converted, so its path ends in .png even though a BMP was
        // given.
        var (doc, path) = t.Db.HygieneCertFile(t.Db.GetHygieneCert(DateTime.Today.Year, "정기")!)!.Value;
        Assert.Equal(".png", Path.GetExtension(path));
        Assert.Equal("위생교육 수료증", doc.Kind);
    }

    [Fact]
    public void ImportedFishSalesNeedAStateWordWhenTheSpeciesIsSoldBothWays()
    {
        Assert.Equal("냉동고등어", FishTrace.Match("냉동 고등어 1kg", out _));
        // A species name with no state word gives no match, and the out text explains what is
        // missing.
        Assert.Null(FishTrace.Match("고등어", out var need));
        Assert.NotEqual("", need);
        // The code's digits without dashes are followed by the date in yyyyMMdd form.
        Assert.Equal("8801220250304", FoodTrace.TraceFrom("880-12", new DateTime(2025, 3, 4)));
    }

    [Fact]
    public void FoodTraceNumbersTypedRowAfterRowAreAllReadyForTheExcel()
    {
        using var t = new SystemTestDb();
        var food = t.Db.SaveProduct(new Product(0, "", "앱솔루트 분유", "", "800g", "캔", 25_000m, 0m, true));
        var supplier = t.Db.SavePartner(new Partner(0, PartnerKind.Supplier, "아가마트유통", "", "", "", "서울 마포구 월드컵로 100", "", true));
        // The feature is switched on, and the product is made a target, so Recalculate builds rows
        // for both purchase lines.
        t.Db.SaveSetting(FoodTrace.EnabledKey, "1");
        FoodTrace.SetTarget(t.Db, food, new FoodTrace.Target());
        t.Db.SaveTransaction(new TransactionDraft(0, DateTime.Today, TransactionKind.Purchase, supplier, "아가마트유통", "", new List<TransactionLine>
        {
            new(food, "", "앱솔루트 분유", "", "800g", "캔", 6m, 25_000m, 150_000m),
            new(food, "", "앱솔루트 분유", "", "800g", "캔", 2m, 25_000m, 50_000m),
        }));
        FoodTrace.Recalculate(t.Db);
        using var form = new Form();
        var page = new FoodTracePage(t.Db) { Dock = DockStyle.Fill };
        form.Controls.Add(page);
        // The form is shown so the grid gets a handle and can commit edits.
        form.Show();
        var grid = PartnerEditForm.EnumerateChildren(page).OfType<DataGridView>().Single(g => g.Columns.Contains("이력추적관리번호"));
        foreach (var (row, number) in new[] { (0, "880123420270101"), (1, "880123420270202") })
        {
            grid.CurrentCell = grid.Rows[row].Cells["이력추적관리번호"];
            grid.BeginEdit(true);
            grid.EditingControl.Text = number;
            // Moving the current cell to the other row commits the edit; DoEvents then runs the
            // queued messages before the next row is edited.
            grid.CurrentCell = grid.Rows[1 - row].Cells["이력추적관리번호"];   // as Enter leaves the cell
            Application.DoEvents();
        }
        // Both numbers must count as ready, so committing the second row must not lose the first.
        Assert.Equal(2, FoodTrace.ReadyRows(t.Db).Count);
    }

    [Fact]
    public void NonghalPassIsWrittenOnlyFromAJsonObject()
    {
        using var t = new SystemTestDb();
        NonghalLauncher.PassFolderForTest = t.Dir;
        try
        {
            // A pass value that is an array writes no file.
            NonghalLauncher.ApplyPassResponse("{\"pass\":[1,2]}");
            Assert.False(File.Exists(NonghalLauncher.PassPath));
            NonghalLauncher.ApplyPassResponse("{\"pass\":{\"mg\":\"abc\",\"sig\":\"x\"}}");
            // The object is written as its exact JSON text in UTF-8.
            Assert.Equal("{\"mg\":\"abc\",\"sig\":\"x\"}", File.ReadAllText(NonghalLauncher.PassPath, Encoding.UTF8));
        }
        finally { NonghalLauncher.PassFolderForTest = null; }
    }

    [Fact]
    public void PassListKeepsOpenReportsOutsideThePeriod()
    {
        PassReport Report(string date, string status) => new(1, 1, date, 1, "", "", "", "", 0, 0, 0, "", "", status, "");
        // A held report stays listed even when its date falls outside the period, while a
        // submitted one from the same date is hidden.
        Assert.True(PassReportPage.ShowInList(Report("2024-01-01", "보류"), "2025-01-01", "2025-01-31"));
        Assert.False(PassReportPage.ShowInList(Report("2024-01-01", "제출완료"), "2025-01-01", "2025-01-31"));
        // A trailing phone number is split off with its hyphens removed; with no phone, the phone
        // part is empty.
        Assert.Equal(("홍길동상회", "01012345678"), PassExcelHelpers.SplitNamePhone("홍길동상회 010-1234-5678"));
        Assert.Equal(("㈜가나 유통", ""), PassExcelHelpers.SplitNamePhone("㈜가나 유통"));
    }
    [Fact]
    public void MeatReviewCommandLineAppliesOnlyTheUnchangedPreview()
    {
        using var t = new SystemTestDb();
        Seed(t.Db);
        t.Db.SaveSetting("company.business_number", "111-22-33333");
        var item = t.Db.GetMeatTradeRows(Day, Day).Single(r => r.Origin == "미국산");
        var source = Path.Combine(t.Dir, "명세서.pdf");
        File.WriteAllText(source, "%PDF-1.4");
        var csv = Path.Combine(t.Dir, "review.csv");
        // The CSV is written in code page 949, and its SHA256 column holds the hash of the source
        // file just written.
        File.WriteAllText(csv, "매입거래ID,매입행ID,거래일,기존거래처ID,원래수량,원래단위,원래금액,이력번호_원문확인만,실중량kg_확정만,국내수입구분,축종_원문확인만,원본파일,SHA256,원본행,원본쪽,검수확정,검수사유\n"
            + $"1,{item.ItemId},{Day:yyyy-MM-dd},1,20,kg,300000,123456789012345678901234,20,수입,소,{source},{MeatReviewCsv.HashFile(source)},3,0,1,원본 명세서 대조함\n", Encoding.GetEncoding(949)); // Excel이 한글 윈도에서 저장하는 cp949 그대로
        string plan = Path.Combine(t.Dir, "plan.json"), result = Path.Combine(t.Dir, "result.json"), db = Path.Combine(t.Dir, "barojangbu_cs.db");
        // Preview exits with 0 and writes the plan JSON that apply reads.
        Assert.Equal(0, Program.Main(new[] { "--meat-review-preview", csv, "--out", plan, "--db", db, "--reviewer", "사장" }));
        // In this copy of the plan, one amount is raised by 1, so the apply refuses it with exit
        // code 1 while the untouched plan applies with 0.
        File.WriteAllText(plan + "2", File.ReadAllText(plan).Replace("\"OriginalAmount\": 300000", "\"OriginalAmount\": 300001"));
        Assert.Equal(1, Program.Main(new[] { "--meat-review-apply", plan + "2", "--out", result, "--db", db, "--reviewer", "사장", "--yes" }));
        Assert.Equal(0, Program.Main(new[] { "--meat-review-apply", plan, "--out", result, "--db", db, "--reviewer", "사장", "--yes" }));
        var saved = System.Text.Json.JsonSerializer.Deserialize<MeatReviewResult>(File.ReadAllText(result))!.Rows.Single();
        Assert.True(saved.DocumentId > 0);
        // The result names the created document and the lot, and that lot's trace becomes the
        // reviewed trace.
        Assert.Equal("123456789012345678901234", t.Db.GetMeatLots().Single(l => l.Id == saved.LotId).TraceNo);
    }

    [Fact]
    public void MeatReviewProgressDoesNotConfirmAStaleReviewHashOfASharedSource()
    {
        using var t = new SystemTestDb();
        var (pork, _) = Seed(t.Db);
        t.Db.SaveSetting("company.business_number", "111-22-33333");
        var item = t.Db.GetMeatTradeRows(Day, Day).Single(r => r.Origin == "미국산");
        var source = Path.Combine(t.Dir, "명세서.pdf");
        File.WriteAllText(source, "%PDF-1.4");
        var csv = Path.Combine(t.Dir, "review.csv");
        File.WriteAllText(csv, "매입거래ID,매입행ID,거래일,기존거래처ID,원래수량,원래단위,원래금액,이력번호_원문확인만,실중량kg_확정만,국내수입구분,축종_원문확인만,원본파일,SHA256,원본행,원본쪽,검수확정,검수사유\n"
            + $"1,{item.ItemId},{Day:yyyy-MM-dd},1,20,kg,300000,123456789012345678901234,20,수입,소,{source},{MeatReviewCsv.HashFile(source)},3,0,1,원본 명세서 대조함\n", Encoding.GetEncoding(949));
        string plan = Path.Combine(t.Dir, "plan.json"), result = Path.Combine(t.Dir, "result.json"), db = Path.Combine(t.Dir, "barojangbu_cs.db");
        Assert.Equal(0, Program.Main(new[] { "--meat-review-preview", csv, "--out", plan, "--db", db, "--reviewer", "사장" }));
        Assert.Equal(0, Program.Main(new[] { "--meat-review-apply", plan, "--out", result, "--db", db, "--reviewer", "사장", "--yes" }));
        var docId = System.Text.Json.JsonSerializer.Deserialize<MeatReviewResult>(File.ReadAllText(result))!.Rows.Single().DocumentId;
        // The pork line, listed first, links the same document; the beef review keeps an older hash.
        t.Db.LinkMeatLotDocument(pork, docId);
        using (var cn = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + db))
        {
            cn.Open();
            using var cmd = cn.CreateCommand();
            // The beef review's stored source hash is rewritten directly in SQLite, and exactly
            // one row must change.
            cmd.CommandText = $"update meat_link_reviews set source_hash='{new string('0', 64)}' where item_id={item.ItemId}";
            Assert.Equal(1, cmd.ExecuteNonQuery());
        }
        var rows = t.Db.GetMeatReviewProgress(Day, Day);
        // Both lines link the same document, but only the pork line, which has no outdated review,
        // may show the hash as confirmed.
        Assert.Contains("해시 확인", rows.Single(r => r.ItemId != item.ItemId).Source);
        Assert.DoesNotContain("해시 확인", rows.Single(r => r.ItemId == item.ItemId).Source);
    }

    [Fact]
    public void PurchaseChecksClearAnArchiveFailureOnceTheReceiptIsArchived()
    {
        using var t = new SystemTestDb();
        var supplier = t.Db.SavePartner(new Partner(0, PartnerKind.Supplier, "한돈유통", "123-45-67890", "김공급", "", "", "", true));
        var tx = t.Db.SaveTransaction(new TransactionDraft(0, Day, TransactionKind.Purchase, supplier, "한돈유통", "", new List<TransactionLine>
            { new(0, "", "한돈 삼겹살", "국내산", "", "kg", 10m, 20000m, 200000m) }));
        var image = Path.Combine(t.Dir, "영수증.jpg");
        File.WriteAllBytes(image, new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 1, 2, 3 });
        // The failure is recorded first; archiving a receipt for the same transaction later must
        // clear it from every check row.
        t.Db.RecordReceiptArchiveFailure(tx, image, "보관 폴더에 쓸 수 없음");
        var kept = Path.Combine(Directory.CreateDirectory(Path.Combine(t.Dir, "receipts")).FullName, "영수증.jpg");
        File.Copy(image, kept);
        t.Db.SaveReceiptFile(new ReceiptFile(0, DateTime.Now, "매입", "한돈유통", 200000m, kept, "영수증.jpg", tx, ""));
        Assert.All(t.Db.GetPurchaseChecks(Day, Day, includeOk: true), r => Assert.Equal("", r.FailedImage));
    }

    [Fact]
    public void PassSubmissionFileReportsTheSaleAgainstTheImportedLot()
    {
        using var t = new SystemTestDb();
        var store = t.Db.SavePartner(new Partner(0, PartnerKind.Store, "정육식당", "222-33-44444", "박식당", "", "대전 유성구 2", "", true));
        t.Db.SaveSetting(PassService.EnabledKey, "1");
        var lots = Path.Combine(t.Dir, "lots.xlsx");
        MiniXlsx.Write(lots, "양수내역", new List<object?[]> {
            new object?[] { "수입신고번호", "란번호", "유통식별번호", "거래일련번호", "품목", "원산지", "양도업체명", "양수일자", "양도물량", "잔량" },
            new object?[] { "12345678901234", "001", "D0001", "1", "마늘", "중국", "수입상사", $"{Day:yyyy-MM-dd}", "100", "100" } }, false);
        // The sheet holds one 100-unit lot under an import number, and importing it must insert
        // exactly one lot.
        Assert.Equal(1, PassExcel.ImportLots(t.Db, lots).Inserted);
        var sale = t.Db.SaveTransaction(new TransactionDraft(0, Day, TransactionKind.Sale, store, "정육식당", "", new List<TransactionLine>
            { new(0, "", "마늘 1kg", "중국산", "1kg", "봉", 10m, 5000m, 50000m) }));
        // Syncing the sale makes the report that the submission file is built from.
        PassService.SyncTransaction(t.Db, sale);
        var file = PassExcel.BuildSubmissionFile(t.Db, t.Dir)!;
        var rows = TabularReader.Read(file.FilePath);
        var head = rows.FindIndex(r => r.Contains("수입신고번호"));
        // The header row is found by its import-number column, and each value is read from the row
        // below under the named header.
        string Cell(string name) => rows[head + 1][Array.IndexOf(rows[head], name)];
        // The business number loses its dashes, and the total weight is 10 bags × 1 kg = 10.
        Assert.Equal(("12345678901234", "001", "음식점", "2223344444", "10"), (Cell("수입신고번호"), Cell("란번호"), Cell("거래유형"), Cell("사업자등록번호"), Cell("총무게(kg)")));
    }

    [Fact]
    public void PassSaleIdsKeepALastDaySaleStoredWithATime()
    {
        using var t = new SystemTestDb();
        var store = t.Db.SavePartner(new Partner(0, PartnerKind.Store, "정육식당", "222-33-44444", "박식당", "", "대전 유성구 2", "", true));
        var sale = t.Db.SaveTransaction(new TransactionDraft(0, Day, TransactionKind.Sale, store, "정육식당", "", new List<TransactionLine>
            { new(0, "", "마늘 1kg", "중국산", "1kg", "봉", 10m, 5000m, 50000m) }));
        using (var cn = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + Path.Combine(t.Dir, "barojangbu_cs.db")))
        {
            cn.Open();
            using var cmd = cn.CreateCommand();
            // The date is rewritten with a time of day, so a plain text comparison against the
            // bare end date would place the sale after the range.
            cmd.CommandText = $"update transactions set tx_date='{Day:yyyy-MM-dd} 14:30:00' where id={sale}";
            cmd.ExecuteNonQuery();
        }
        Assert.Equal(new[] { sale }, t.Db.GetSaleTransactionIds(Day.AddDays(-1), Day));
    }

    [Fact]
    public void PassUnitWeightReadsAThousandsCommaInGrams()
    {
        // The comma is read as a thousands separator, so 1,500 g becomes 1.5 kg.
        Assert.Equal(1.5m, PassService.TryParseWeightKg("냉동 마늘 1,500g", "봉"));
    }

    [Fact]
    public void PassResyncKeepsTheUnsubmittedLossReports()
    {
        using var t = new SystemTestDb();
        t.Db.SaveSetting(PassService.EnabledKey, "1");
        var garlic = new Product(0, "", "마늘", "중국산", "1kg", "봉", 0m, 0m, true);
        // The count of added reports is 1, and the resync must not replace the loss report's trade
        // type.
        Assert.Equal(1, PassService.AddLossReport(t.Db, garlic, 3m, Day, "상함"));
        PassService.ResyncPending(t.Db);
        Assert.Equal(PassService.LossTradeType, t.Db.GetPassReports().Single().TradeType);
    }

    [Fact]
    public void PassSubmissionLeavesAReportWithoutRowsUnsubmitted()
    {
        using var t = new SystemTestDb();
        var store = t.Db.SavePartner(new Partner(0, PartnerKind.Store, "정육식당", "222-33-44444", "박식당", "", "대전 유성구 2", "", true));
        t.Db.SaveSetting(PassService.EnabledKey, "1");
        var lots = Path.Combine(t.Dir, "lots.xlsx");
        MiniXlsx.Write(lots, "양수내역", new List<object?[]> {
            new object?[] { "수입신고번호", "란번호", "유통식별번호", "거래일련번호", "품목", "원산지", "양도업체명", "양수일자", "양도물량", "잔량" },
            new object?[] { "12345678901234", "001", "D0001", "1", "마늘", "중국", "수입상사", $"{Day:yyyy-MM-dd}", "100", "100" } }, false);
        PassExcel.ImportLots(t.Db, lots);
        PassService.SyncTransaction(t.Db, t.Db.SaveTransaction(new TransactionDraft(0, Day, TransactionKind.Sale, store, "정육식당", "", new List<TransactionLine>
            { new(0, "", "마늘 1kg", "중국산", "1kg", "봉", 10m, 5000m, 50000m) })));
        // This report is inserted with no rows, so the file counts only the synced sale, and this
        // report keeps its ready status.
        var bare = t.Db.InsertPassReport(new PassReport(0, 0, $"{Day:yyyy-MM-dd}", 0, "", PassService.LossTradeType, "마늘", "중국",
            1m, 2m, 2m, $"{Day.AddDays(5):yyyy-MM-dd}", "", "제출준비", ""), []);
        var file = PassExcel.BuildSubmissionFile(t.Db, t.Dir)!;
        Assert.Equal(1, file.ReportCount);
        Assert.Equal("제출준비", t.Db.GetPassReports().Single(r => r.Id == bare).Status);
    }

    [Fact]
    public void MeatwatchUploadFileAndInspectionPdfAreBuiltFromTheLedger()
    {
        using var t = new SystemTestDb();
        Seed(t.Db);
        var path = Path.Combine(t.Dir, "sale.xlsx");
        // Each upload line goes into one sheet row under the standard headers.
        MeatwatchFile.WriteXlsx(path, new[] { new MeatwatchFileLine("매출", Day, MeatwatchCodes.Number(7), "222-33-44444", "정육식당", "박식당", "123456789012", "430427", "등심", 1m, 5m) });
        var rows = TabularReader.Read(path);
        Assert.Equal(MeatwatchCodes.Headers.Length, rows[0].Length);
        // Cells are read by position: the business number without dashes, the buyer, the trace,
        // the part code and the weight.
        Assert.Equal(new[] { "2223344444", "정육식당", "123456789012", "430427", "5" }, new[] { rows[1][4], rows[1][5], rows[1][9], rows[1][10], rows[1][13] });
        var pdf = MeatInspectionPdf.Build(t.Db, Day.AddDays(-1), DateTime.Today);
        // The PDF bytes must begin with the %PDF signature, and one section must be the
        // transaction statement.
        Assert.StartsWith("%PDF", Encoding.ASCII.GetString(pdf.Pdf, 0, 4));
        Assert.Contains(pdf.Sections, s => s.StartsWith("거래내역서"));
    }

    [Fact]
    public void HygieneAlarmRingsOnceADayAfterItsTimeOnlyOnTheSharedJobsPc()
    {
        var evening = DateTime.Today.AddHours(19);
        // At 19:00 with an 18:00 time and no earlier date, the alarm rings. A date of today, a
        // true third argument, a false fourth argument, a later time, or off each stop it.
        Assert.True(MeatHygieneAlarm.ShouldNotify(evening, "18:00", false, true, ""));
        Assert.False(MeatHygieneAlarm.ShouldNotify(evening, "18:00", false, true, $"{DateTime.Today:yyyy-MM-dd}"));
        Assert.False(MeatHygieneAlarm.ShouldNotify(evening, "18:00", true, true, ""));
        Assert.False(MeatHygieneAlarm.ShouldNotify(evening, "18:00", false, false, ""));
        Assert.False(MeatHygieneAlarm.ShouldNotify(evening, "20:00", false, true, ""));
        Assert.False(MeatHygieneAlarm.ShouldNotify(evening, "off", false, true, ""));
    }
}
