namespace JalvaTec.Tests;

/// <summary>돈 기록 화면: 비용·카드지출, 자금 한눈에, 입출금 도우미, 상장수수료, 세금신고 준비, 영수증철.</summary>
[Collection("tax_money")]
public class MoneyPagesTests
{
    private static readonly DateTime Today = DateTime.Today;

    [Fact]
    public void AnExpenseEnteredInItsFormIsListedAndSummedOnTheExpensePage()
    {
        using var t = new SystemTestDb();
        using var form = new MoneyRecordEditForm("비용", null, t.Db);
        form.FillForTest(Today, "임차료", "건물주", "1,500,000", "계좌이체");
        Assert.True(form.SaveForTest());
        t.Db.SaveMoneyRecord(form.Value);

        using var page = new MoneyRecordPage(t.Db, "비용", "비용 관리");
        Assert.Equal("건수: 1   합계: 1,500,000원", page.SummaryForTest);
    }

    [Fact]
    public void CardSpendingCanBeMarkedNotDeductibleAndDutyFreeInBulk()
    {
        using var t = new SystemTestDb();
        var a = t.Db.SaveMoneyRecord(new MoneyRecord(0, "카드지출", Today, "소모품", "문구점", 11000, "신한카드", ""));
        var b = t.Db.SaveMoneyRecord(new MoneyRecord(0, "카드지출", Today, "식재료", "농협", 30000, "신한카드", ""));
        using var page = new MoneyRecordPage(t.Db, "카드지출", "카드지출 관리");
        page.CreateControl();
        page.SelectRowsForTest(b);
        page.SetVatForSelectedForTest("면세매입");
        Assert.Contains("면세 매입 1건 30,000원", page.SummaryForTest);
        var rows = t.Db.GetMoneyRecords("카드지출", Today, Today).ToDictionary(r => r.Id);
        Assert.Equal(("", "면세매입"), (rows[a].VatClass, rows[b].VatClass));
    }

    [Fact]
    public void CashFlowGathersCollectionsAndExpensesIntoInAndOut()
    {
        using var t = new SystemTestDb();
        var store = t.Db.SavePartner(new Partner(0, PartnerKind.Store, "한빛식당", "", "", "", "", "", true));
        t.Db.SavePayment(new PaymentRecord(0, store, "수금", Today, 80000m, "계좌"));
        t.Db.SaveMoneyRecord(new MoneyRecord(0, "비용", Today, "소모품", "문구점", 30000, "현금", ""));
        using var page = new CashFlowPage(t.Db);
        Assert.StartsWith("들어옴 80,000원 · 나감 30,000원 · 차액 50,000원", page.SummaryForTest);
        Assert.Equal(2, page.RowsForTest.Rows.Count);
    }

    [Fact]
    public void TheMoneyHelperReadsADepositTextFindsThePartnerAndRecordsACollection()
    {
        using var t = new SystemTestDb();
        var store = t.Db.SavePartner(new Partner(0, PartnerKind.Store, "한빛식당", "", "", "", "", "", true));
        using var page = new MoneyHelperPage(t.Db);
        page.ReadForTest($"[Web발신]\n신한 {Today:MM/dd} 10:12\n입금 55,000원\n한빛식당\n잔액 1,000,000원");
        var row = Assert.Single(page.RowsForTest);
        Assert.Equal((55000m, store, MoneyHelper.Collect), (row.Amount, row.PartnerId, row.Kind));
        row.Include = true; // 잔액이 없는 거래처라 스스로 고르지는 않는다 — 사람이 [기록]에 체크한다.
        var result = Assert.Single(page.RecordForTest());
        Assert.True(result.PaymentId > 0, result.Error);
        Assert.Single(t.Db.GetPayments(store, "수금", Today.AddDays(-1), Today.AddDays(1)), p => p.Amount == 55000m);
    }

    [Fact]
    public void TheMoneyHelperRecordsTheTickedLineAfterTheGridIsSorted()
    {
        using var t = new SystemTestDb();
        var nulbom = t.Db.SavePartner(new Partner(0, PartnerKind.Store, "늘봄식당", "", "", "", "", "", true));
        var hanbit = t.Db.SavePartner(new Partner(0, PartnerKind.Store, "한빛식당", "", "", "", "", "", true));
        using var page = new MoneyHelperPage(t.Db);
        page.ReadForTest($"[Web발신]\n신한 {Today:MM/dd} 10:12\n입금 33,000원\n늘봄식당\n잔액 1,000,000원");
        page.ReadForTest($"[Web발신]\n신한 {Today:MM/dd} 10:20\n입금 55,000원\n한빛식당\n잔액 1,055,000원");
        var grid = page.Controls.OfType<TableLayoutPanel>().Single().Controls.OfType<DataGridView>().Single();
        grid.Sort(grid.Columns["Partner"], System.ComponentModel.ListSortDirection.Ascending);
        // 늘봄식당이 위로 온다 — 그 줄에 체크하면 늘봄식당의 33,000원만 기록된다.
        Assert.Equal("늘봄식당", grid.Rows[0].Cells["Partner"].Value);
        grid.Rows[0].Cells["Include"].Value = true;
        var result = Assert.Single(page.RecordForTest());
        Assert.True(result.PaymentId > 0, result.Error);
        Assert.Single(t.Db.GetPayments(nulbom, "수금", Today.AddDays(-1), Today.AddDays(1)), p => p.Amount == 33000m);
        Assert.Empty(t.Db.GetPayments(hanbit, "수금", Today.AddDays(-1), Today.AddDays(1)));
    }

    [Fact]
    public void CommissionAccruesOnPurchasesAndPaymentsReduceWhatIsUnpaid()
    {
        using var t = new SystemTestDb();
        var vendor = t.Db.SaveCommissionVendor(new CommissionVendor(0, "A", "상장대행", 5m, "", true, true, 0, ""));
        var supplier = t.Db.SavePartner(new Partner(0, PartnerKind.Supplier, "청과상회", "", "", "", "", "", true));
        t.Db.SaveTransaction(new TransactionDraft(0, Today, TransactionKind.Purchase, supplier, "청과상회", "",
        [
            new(0, "", "사과", "", "", "박스", 10m, 20000m, 200000m, CommissionVendorId: vendor, CommissionRate: 5m, CommissionAmount: 10000m),
        ]));
        t.Db.SaveCommissionPayment(new CommissionPayment(0, vendor, "상장대행", Today, 4000m, "계좌이체", ""));
        using var page = new CommissionManagementPage(t.Db);
        var row = page.SummaryForTest.Rows.Cast<DataGridViewRow>().Single();
        Assert.Equal(("상장대행", "10,000", "4,000", "6,000"),
            ((string)row.Cells[0].Value, (string)row.Cells[4].Value, (string)row.Cells[5].Value, (string)row.Cells[6].Value));
    }

    [Fact]
    public void TaxPrepKeepsAttachedFilesUnderTheItemAndPeriod()
    {
        using var t = new SystemTestDb();
        using var page = new TaxPrepPage(t.Db);
        page.CreateControl();
        Assert.True(page.GridForTest.Rows.Count > 0);
        var file = Path.Combine(t.Dir, "카드내역.xlsx");
        File.WriteAllText(file, "x");
        page.AttachForTest(0, file);
        Assert.Equal("1개", page.GridForTest.Rows[0].Cells[3].Value);
        var stored = Assert.Single(t.Db.GetTaxPrepFiles());
        Assert.True(File.Exists(Path.Combine(t.Db.TaxPrepRoot, stored.RelPath)));
    }

    [Fact]
    public void TheReceiptArchiveCopiesAReceiptAndFilesItAsAPdf()
    {
        using var t = new SystemTestDb();
        var jpg = Path.Combine(t.Dir, "영수증.jpg");
        using (var bmp = new Bitmap(120, 200))
        {
            using (var g = Graphics.FromImage(bmp)) { g.Clear(Color.White); g.FillRectangle(Brushes.Black, 10, 10, 100, 20); }
            bmp.Save(jpg, System.Drawing.Imaging.ImageFormat.Jpeg);
        }
        using var page = new ReceiptArchivePage(t.Db);
        page.AddFilesForTest(jpg);
        var saved = Assert.Single(t.Db.GetReceiptFiles(Today.AddDays(-1), Today.AddDays(1), ""));
        Assert.NotEqual(jpg, saved.FilePath);
        Assert.True(File.Exists(saved.FilePath));
        using (var src = new Bitmap(saved.FilePath))
        using (var better = ReceiptEnhance.Enhance(src))
            Assert.Equal(src.Size, better.Size);
        var pdf = ReceiptPdf.Save(saved.FilePath, "문구점", Today, 11000m);
        Assert.NotNull(pdf);
        Assert.StartsWith("%PDF", File.ReadAllText(pdf!).Substring(0, 4));
    }
}
