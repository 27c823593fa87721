/*
 * Drives the bookkeeping screens and database calls of the program against a throwaway test
 * database, checking what each screen shows and what ends up stored. Each test gets a fresh
 * database in which the constructor registers two stores and one supplier. The Sale and Pay
 * helpers write slips and payments straight through AppDb, and the tests then open pages, forms
 * and dialogs and drive them through their ForTest hooks. Dialogs raised by a click are answered
 * through SlipsFoundByUseTests.Answering. Static hooks such as SameDaySaleGuard.AnswerForTest,
 * PaymentBatchDialog.ConfirmForTest and SlipBatchCopyDialog.Quiet are reset in finally blocks so
 * that later tests start from their defaults.
 */
using System.Reflection;

namespace JalvaTec.Tests;

/// <summary>매출·매입 원장, 전표 입력, 결제, 명세서, 휴지통·마감·통계 화면 — 프로그램이 쓰는 길 그대로.</summary>
public class LedgerTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for every test, so each test has its own SystemTestDb, which
    /// Dispose releases at the end.
    /// </summary>
    private readonly SystemTestDb _t = new();
    private readonly AppDb _db;
    /// <summary>
    /// These are the ids SavePartner returns for the three partners; the tests use them as partner
    /// keys.
    /// </summary>
    private readonly long _store, _store2, _supplier;
    /// <summary>
    /// Day is ten days before today, so a period from Day minus one to today contains Day, and Day
    /// plus one or two still falls before today.
    /// </summary>
    private static readonly DateTime Day = DateTime.Today.AddDays(-10);

    public LedgerTests()
    {
        _db = _t.Db;
        _store = _db.SavePartner(new Partner(0, PartnerKind.Store, "한빛마트", "", "", "", "", "", true));
        _store2 = _db.SavePartner(new Partner(0, PartnerKind.Store, "늘봄식당", "", "", "", "", "", true));
        _supplier = _db.SavePartner(new Partner(0, PartnerKind.Supplier, "가락청과", "", "", "", "", "", true));
    }

    /// <summary>
    /// Writes a one-line slip with quantity 1, so both the unit price and the amount equal the
    /// given amount. The partner name is read back from the database.
    /// </summary>
    private long Sale(long partner, DateTime date, decimal amount, string name = "사과") =>
        _db.SaveTransaction(new TransactionDraft(0, date, TransactionKind.Sale, partner, _db.GetPartner(partner)!.Name, "",
            [new TransactionLine(0, "", name, "", "", "박스", 1, amount, amount, "")]));

    public void Dispose() => _t.Dispose();

    /// <summary>
    /// The payment kind defaults to "수금" and the method is always "현금".
    /// </summary>
    private long Pay(long partner, DateTime date, decimal amount, string kind = "수금") =>
        _db.SavePayment(new PaymentRecord(0, partner, kind, date, amount, "현금"));

    [Fact]
    public void LedgerShowsPartnerBalanceAndTotals()
    {
        // Trace: 100,000 plus 50,000 in sales, less 30,000 received, leaves 120,000. The footer
        // shows 150,000 as total sales and 120,000 as credit sales.
        Sale(_store, Day, 100_000);
        Sale(_store, Day.AddDays(1), 50_000);
        Pay(_store, Day.AddDays(2), 30_000);
        using var page = new LedgerPage(_db, TransactionKind.Sale);
        page.SetPeriodForTest(Day.AddDays(-1), DateTime.Today);
        page.SelectPartnerForTest(_db.GetPartner(_store));
        Assert.Equal("(미수금 120,000원)", page.BalanceTextForTest);
        Assert.Contains("매출합계: 150,000원", page.FooterTextForTest);
        Assert.Contains("외상매출: 120,000원", page.FooterTextForTest);
        // 맨 위(가장 최근) 줄의 잔액이 지금 남은 돈이다.
        Assert.Equal("120,000", page.GridForTest.Rows[0].Cells["Balance"].Value);
    }

    [Fact]
    public void OpeningBalanceCountsEverythingBeforeThePeriod()
    {
        // Trace: 80,000 sold minus 50,000 received, all before the period starts at Day minus one,
        // carries 30,000 into the period.
        Sale(_store, Day.AddDays(-30), 80_000);
        Pay(_store, Day.AddDays(-20), 50_000);
        Sale(_store, Day, 10_000);
        using var page = new LedgerPage(_db, TransactionKind.Sale);
        page.SetPeriodForTest(Day.AddDays(-1), DateTime.Today);
        page.SelectPartnerForTest(_db.GetPartner(_store));
        // 이월 30,000 + 기간 매출 10,000
        Assert.Equal("40,000", page.GridForTest.Rows[0].Cells["Balance"].Value);
    }

    [Fact]
    public void EntryFormSavesANewSale()
    {
        using var form = new TransactionEditForm(_db, TransactionKind.Sale, null, _store);
        form.SetDateForTest(DateTime.Today);
        // Trace: 3 units at 12,000 each give a stored line total of 36,000.
        form.SetLineForTest(0, "배", 3, 12_000);
        Assert.True(form.SaveForTest());
        var tx = _db.GetTransaction(form.SavedTransactionIdForTest)!;
        Assert.Equal(_store, tx.PartnerId);
        Assert.Equal(36_000m, tx.Lines.Sum(l => l.Amount));
    }

    [Fact]
    public void NewProductOnAnEmptyRowOpensAnEmptyFormAndFillsTheRow()
    {
        using var form = new TransactionEditForm(_db, TransactionKind.Purchase, null, _supplier);
        form.Show();
        // Finds the button by its caption, using PartnerEditForm.EnumerateChildren to walk the
        // form's controls.
        var button = PartnerEditForm.EnumerateChildren(form).OfType<Button>().First(b => b.Text == "+ 새 품목");
        // Answering performs the click and passes the product form it opens to the callback, which
        // fills in a name and saves it. The new product then has to appear in row 0 and in the
        // product list.
        SlipsFoundByUseTests.Answering(button.PerformClick, f =>
        {
            var edit = (ProductEditForm)f;
            edit.NameBoxForTest.Text = "단호박";
            edit.SaveForTest();
        });
        Assert.Equal("단호박", form.RowNameForTest(0));
        Assert.Contains(_db.GetProducts(""), p => p.Name == "단호박");
    }

    [Fact]
    public void NewProductFromTheRowMenuWhileTheNameCellIsInEditKeepsItsName()
    {
        using var form = new TransactionEditForm(_db, TransactionKind.Purchase, null, _supplier);
        form.SetDateForTest(DateTime.Today);
        form.Show();
        var items = form.ItemsGridForTest;
        items.CurrentCell = items.Rows[0].Cells["Name"];
        // Puts the Name cell into edit mode, so the menu is clicked while the cell editor is still
        // open.
        Assert.True(items.BeginEdit(true));
        SlipsFoundByUseTests.Answering(form.ItemsMenuForTest!.Items.Cast<ToolStripItem>().First(i => i.Text == "＋ 신규 품목 등록").PerformClick, f =>
        {
            var edit = (ProductEditForm)f;
            edit.NameBoxForTest.Text = "단호박";
            edit.SaveForTest();
        });
        // Moving to another row ends the edit. Row 0 must keep the name the product form supplied,
        // and the slip must still save.
        items.CurrentCell = items.Rows[1].Cells["Name"];
        Assert.Equal("단호박", form.RowNameForTest(0));
        Assert.True(form.SaveForTest());
    }

    [Fact]
    public void ReturnSlipIsStoredNegative()
    {
        using var form = new TransactionEditForm(_db, TransactionKind.Sale, null, _store);
        form.SetDateForTest(DateTime.Today);
        // Trace: 2 units at 5,000 each make 10,000. With the return flag set, the stored total is
        // -10,000.
        form.SetLineForTest(0, "배", 2, 5_000);
        form.SetReturnForTest(true);
        Assert.True(form.SaveForTest());
        Assert.Equal(-10_000m, _db.GetTransaction(form.SavedTransactionIdForTest)!.Lines.Sum(l => l.Amount));
    }

    [Fact]
    public void PaymentEditChangesAmountAndDc()
    {
        var id = Pay(_store, Day, 50_000);
        var payment = _db.GetPayments(_store, "수금", Day, Day).Single(p => p.Id == id);
        using var dialog = new PaymentEditDialog(_db, TransactionKind.Sale, "한빛마트", payment) { QuietForTest = true };
        // Trace: an amount of 45,000 and a discount of 5,000 are stored as parts that add up to
        // 50,000. Split picks out the 5,000 discount part.
        dialog.SetForTest(Day, 45_000);
        dialog.SetDcForTest(5_000);
        Assert.True(dialog.SaveForTest());
        var parts = PaymentGroups.Parts(_db, _db.GetPayments(_store, "수금", Day, Day).Single(p => p.Id == id));
        Assert.Equal(50_000m, parts.Sum(p => p.Amount));
        Assert.Equal(5_000m, PaymentGroups.Split(parts).Dc!.Amount);
    }

    [Fact]
    public void ClosedPeriodRefusesChangesIncludingTheClosingDay()
    {
        var tx = Sale(_store, Day, 10_000);
        // ConfirmForTest answers yes to every confirmation the page asks for.
        using var page = new LedgerManagementPage(_db) { ConfirmForTest = _ => true };
        page.CloseUntil(Day);
        Assert.Equal(Day, _db.GetLedgerClosedUntil());
        // The slip is dated on the closing day itself, so deleting it is refused.
        Assert.Throws<LedgerClosedException>(() => _db.DeleteTransaction(tx));
        Sale(_store, Day.AddDays(1), 5_000);   // 마감 다음 날은 그대로 적힌다
        // Passing null lifts the close, and no close date is stored afterwards.
        page.CloseUntil(null);
        Assert.Null(_db.GetLedgerClosedUntil());
    }

    [Fact]
    public void YearSummaryAddsMonths()
    {
        var year = Day.Year;
        // Trace: the two January sales, 10,000 and 20,000, add up to 30,000 in row 0. The 7,000
        // received on 1 February shows in row 1. Row 12, after the twelve month rows, holds the
        // totals.
        Sale(_store, new DateTime(year, 1, 5), 10_000);
        Sale(_store2, new DateTime(year, 1, 20), 20_000);
        Pay(_store, new DateTime(year, 2, 1), 7_000);
        using var page = new LedgerManagementPage(_db);
        page.SetYearForTest(year);
        Assert.Equal("30,000", page.GridForTest.Rows[0].Cells["Sale"].Value);
        Assert.Equal("7,000", page.GridForTest.Rows[1].Cells["Received"].Value);
        Assert.Equal("합계", page.GridForTest.Rows[12].Cells["Month"].Value);
    }

    [Fact]
    public void DeletedSlipGoesToTrashAndComesBack()
    {
        Sale(_store, Day, 10_000);
        // The using block disposes the ledger page before the trash is checked.
        using (var ledger = new LedgerPage(_db, TransactionKind.Sale) { ConfirmDeleteForTest = _ => true })
        {
            ledger.SetPeriodForTest(Day, Day);
            ledger.SelectPartnerForTest(_db.GetPartner(_store));
            ledger.GridForTest.CurrentCell = ledger.GridForTest.Rows[0].Cells["Summary"];
            ledger.DeleteSelectedForTest();
        }
        Assert.Empty(_db.GetLedgerRows(TransactionKind.Sale, _store, Day, Day));
        // The page lists the deleted slip as a sales slip. Restoring it puts it back in the ledger
        // and leaves the trash empty.
        using var page = new TrashPage(_db, null) { ConfirmForTest = _ => true };
        Assert.Equal("매출 전표", page.GridForTest.Rows[0].Cells["What"].Value);
        page.GridForTest.CurrentCell = page.GridForTest.Rows[0].Cells["Partner"];
        page.RestoreSelected();
        Assert.Single(_db.GetLedgerRows(TransactionKind.Sale, _store, Day, Day));
        Assert.Empty(_db.GetTrashTransactions());
    }

    [Fact]
    public void PartnerWithSlipsCannotBeDeletedButEmptyOneGoesToTrash()
    {
        Sale(_store, Day, 10_000);
        // _store has a slip and cannot be deleted, while _store2 has none and can be.
        Assert.False(_db.CheckPartnerDeletable(_store).CanDelete);
        Assert.True(_db.CheckPartnerDeletable(_store2).CanDelete);
        _db.TrashPartner(_store2);
        Assert.Null(_db.GetPartner(_store2));
        // Once trashed, the partner no longer loads and is listed in the trash as a partner entry.
        Assert.Equal("거래처", TrashPage.WhatOf(_db.GetTrashTransactions()[0]));
    }

    [Fact]
    public void PayDcSettlementLogsBothPayments()
    {
        Sale(_store, Day, 100_000);
        // The plan is worked out with a rate of 3 over the single day Day, and its ToPay becomes
        // the amount of the receipt.
        var plan = PayDc.Plan(_db, TransactionKind.Sale, _store, Day, Day, new PayDcTerms(Rate: 3));
        _db.SavePayDcSettlement(new PaymentRecord(0, _store, "수금", Day, plan.ToPay, "계좌이체", 0, 0),
            plan, Day, Day, PaymentRegisterDialog.DcMemo(""));
        // Both the receipt and its discount are written to the activity log as separate actions.
        var log = _db.GetActivityLog(new ActivityLogQuery()).Entries;
        Assert.Contains(log, a => a.Action == "수금 등록");
        Assert.Contains(log, a => a.Action == "수금 에누리 등록");
    }

    [Fact]
    public void ReceivablesAgeOldestChargesFirst()
    {
        Sale(_store, DateTime.Today.AddDays(-100), 30_000);
        Sale(_store, DateTime.Today.AddDays(-10), 20_000);
        Pay(_store, DateTime.Today.AddDays(-5), 10_000);
        // Trace: the 10,000 received is taken from the 100-day-old 30,000, which leaves 20,000 in
        // the last bucket. The 10-day-old 20,000 sits in the first bucket, and the status line
        // shows the 40,000 total.
        var aging = ReceivableAging.ComputeAll(_db, true, DateTime.Today)[_store];
        // 받은 10,000은 가장 오래된 30,000에서 먼저 빠진다.
        Assert.Equal(new[] { 20_000m, 0m, 0m, 20_000m }, aging.Buckets);
        using var page = new ReceivablePayablePage(_db, null);
        Assert.Contains("미수 합계 40,000원", page.StatusForTest);
    }

    [Fact]
    public void StatisticsRanksStoresBySales()
    {
        // Trace: 늘봄식당 has 30,000 of the 40,000 in sales, so it ranks first with a 75.0% share.
        Sale(_store, Day, 10_000);
        Sale(_store2, Day, 30_000);
        using var page = new StatisticsPage(_db);
        page.ReloadForTest();
        Assert.Equal("늘봄식당", page.GridForTest.Rows[0].Cells["Name"].Value);
        Assert.Equal("75.0%", page.GridForTest.Rows[0].Cells["Share"].Value);
    }

    [Fact]
    public void PartnerStatementCarriesOpeningBalance()
    {
        // Trace: the 60,000 sale falls before the period starts at Day minus one and becomes the
        // opening balance. Adding 40,000 in charges and taking off 25,000 paid gives a final
        // balance of 75,000.
        Sale(_store, Day.AddDays(-40), 60_000);
        Sale(_store, Day, 40_000);
        Pay(_store, Day.AddDays(1), 25_000);
        var statement = new PartnerStatementRenderer(_db, TransactionKind.Sale, _db.GetPartner(_store)!, Day.AddDays(-1), DateTime.Today);
        Assert.Equal(60_000m, statement.OpeningBalance);
        Assert.Equal(40_000m, statement.TotalCharges);
        Assert.Equal(25_000m, statement.TotalPaid);
        Assert.Equal(75_000m, statement.FinalBalance);
    }

    [Fact]
    public void SameDayDuplicatesAreFlaggedButNotReturns()
    {
        // The two identical 10,000 sales to _store count as two marks with the same amount. The
        // 5,000 and -5,000 pair for _store2 is not marked.
        Sale(_store, Day, 10_000);
        Sale(_store, Day, 10_000);
        Sale(_store2, Day, 5_000);
        Sale(_store2, Day, -5_000);
        var marks = LedgerSameDay.Find(_db.GetLedgerRows(TransactionKind.Sale, null, Day, Day));
        Assert.Equal(2, marks.Count);
        Assert.All(marks.Values, m => Assert.True(m.SameAmount));
        // A key marked as checked through SetOk must come back from LoadOk.
        LedgerSameDay.SetOk(_db, marks.Values.First().Key, true);
        Assert.Contains(marks.Values.First().Key, LedgerSameDay.LoadOk(_db));
    }

    [Fact]
    public void PartnerListShowsBalancesAndThisMonthsCards()
    {
        // Trace: 12,000 sold minus 2,000 received leaves 10,000, shown in the grid, on the card
        // and in the report facts.
        Sale(_store, DateTime.Today, 12_000);
        Pay(_store, DateTime.Today, 2_000);
        using var page = new PartnerPage(_db, PartnerKind.Store);
        page.SearchForTest("한빛");
        Assert.Equal("미수 10,000원", page.GridForTest.Rows[0].Cells["Balance"].Value);
        // The cards are read only after BuildPrintReport, because building the print report also
        // builds them.
        var report = page.BuildPrintReport();   // 목록 인쇄는 카드도 함께 만든다
        var card = page.BoardForTest.Cards.Single(c => c.Partner.Id == _store);
        Assert.Equal((12_000m, 1, 10_000m), (card.Amount, card.Count, card.Balance));
        Assert.Contains(("미수 합계", "10,000원"), report.Facts);
    }

    [Fact]
    public void MonthEndBatchSavesOneStatementPdfPerPartner()
    {
        Sale(_store, DateTime.Today, 10_000);
        Sale(_store2, DateTime.Today, 20_000);
        using var form = new BatchStatementForm(_db, TransactionKind.Sale);
        var dir = Path.Combine(_t.Dir, "batch");
        // Each store with a sale gets its own PDF. Every file is checked for the "%PDF" header in
        // its first four bytes.
        Assert.Equal(2, form.SavePdfsTo(dir, form.CheckedPartners()));
        var files = Directory.GetFiles(dir, "*.pdf");
        Assert.Equal(2, files.Length);
        Assert.All(files, f => Assert.StartsWith("%PDF", File.ReadAllText(f).Substring(0, 4)));
    }

    [Fact]
    public void MonthEndStatementPrintsItsTableAsThePreviewShowsIt()
    {
        Sale(_store, DateTime.Today, 10_000);
        Sale(_store, DateTime.Today, 20_000, "배");
        using var form = new BatchStatementForm(_db, TransactionKind.Sale);
        // Compares the statement document against its on-screen preview, and the test fails if the
        // measured difference reaches 0.7.
        var mismatch = PrintedPage.AgainstPreview(form.RendererFor(form.CheckedPartners().Single()).CreateDocument);
        Assert.True(mismatch < 0.7, $"printed page differs from the preview by {mismatch:P0}");
    }

    [Fact]
    public void BatchStatementPreviewShowsItsPagesAndItsPrintButtonSendsThem() => PrintedPage.OnLabelPrinter(dir =>
    {
        Sale(_store, Day, 10_000);
        Sale(_store2, Day, 20_000);
        // Sends statements to the printer named "LabelPrinter".
        _db.SaveSetting(PrintSupport.StatementPrinterKey, "LabelPrinter");
        using var page = new LedgerPage(_db, TransactionKind.Sale);
        page.SetPeriodForTest(Day, Day);
        // Ticks the first two ledger rows so that the batch covers both stores.
        page.ToggleForTest(0);
        page.ToggleForTest(1);
        page.OpenGridMenuForTest();
        bool printedByPreview = true;
        SlipsFoundByUseTests.Answering(page.BatchPreviewMenuItemForTest!.PerformClick, preview =>
        {
            // Pumps window messages for about half a second so that the preview can build. It then
            // checks that opening the preview did not already send anything to the printer.
            for (int i = 0; i < 10; i++) { Application.DoEvents(); Thread.Sleep(50); }
            printedByPreview = page.LastBatchForTest!.PrintedToPrinter;
            var bar = preview.Controls.OfType<ToolBar>().Single();   // Mono's preview: its print button is the first
            // OnButtonClick is not public, so it is called through reflection to press the first
            // toolbar button, the print button.
            typeof(ToolBar).GetMethod("OnButtonClick", BindingFlags.NonPublic | BindingFlags.Instance)!
                .Invoke(bar, [new ToolBarButtonClickEventArgs(bar.Buttons[0])]);
            preview.Close();
        });
        // Polls for up to 10 seconds until a PDF appears in the output folder.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        while (Directory.GetFiles(Path.Combine(dir, "pdf")).Length == 0 && sw.ElapsedMilliseconds < 10000) Thread.Sleep(100);
        Assert.False(printedByPreview);
        Assert.Single(Directory.GetFiles(Path.Combine(dir, "pdf")));
        Assert.Contains(_db.GetActivityLog(new ActivityLogQuery()).Entries, a => a.Action == "거래명세서 일괄 인쇄");
        return 0;
    });

    [Fact]
    public void EveryPageOpensFromTheMainWindowAndShowsNewPartners()
    {
        // 거래처 하나 없는 새 장부에서 시작한다(빈 목록에서 다시 그릴 때 깨지던 길).
        using var t = new SystemTestDb();
        var db = t.Db;
        using var main = new MainForm(db: db);
        main.Show();
        foreach (var key in new[] { "partner_transaction_store", "partner_transaction_supplier", "supplier_mgmt",
                     "store_mgmt", "purchase_sales_summary", "partner_ranking", "product_transaction", "sale_profit", "daily_closing",
                     "receivable_payable", "statistics", "ledger", "trash" })
        {
            main.NavigateForTest(key);
            Assert.Same(main.PageInstanceForTest(key), main.VisiblePageForTest);
        }
        // The partner is added after every page has been built. Navigating back must still show it
        // in the partner list.
        db.SavePartner(new Partner(0, PartnerKind.Store, "새봄분식", "", "", "", "", "", true));
        main.NavigateForTest("partner_transaction_store");
        Assert.Contains("새봄분식", ((LedgerPage)main.PageInstanceForTest("partner_transaction_store")!).PartnerListTextsForTest);
        main.CloseForTest();
    }

    [Fact]
    public void SameDayGuardStopsASecondSaleOfTheSameItem()
    {
        var partner = _db.GetPartner(_store)! with { BusinessNumber = "123-45-67890" };
        _db.SavePartner(partner);
        bool Enter()
        {
            using var form = new TransactionEditForm(_db, TransactionKind.Sale, null, _store);
            form.SetDateForTest(DateTime.Today);
            form.SetLineForTest(0, "배", 1, 12_000);
            return form.SaveForTest();
        }
        Assert.True(Enter());
        // The guard is told to cancel the second identical entry. It is a static hook, so the
        // finally block clears it.
        SameDaySaleGuard.AnswerForTest = _ => SameDaySaleGuard.Choice.CancelWrong;
        try { Assert.False(Enter()); }
        finally { SameDaySaleGuard.AnswerForTest = null; }
        // Only the first entry is stored.
        Assert.Single(_db.GetLedgerRows(TransactionKind.Sale, _store, DateTime.Today, DateTime.Today));
    }

    [Fact]
    public void PaymentRegisterAndBatchLowerTheBalance()
    {
        Sale(_store, Day, 30_000);
        Sale(_store2, Day, 20_000);
        using (var register = new PaymentRegisterDialog("수금", "한빛마트", _db, _store) { QuietForTest = true })
        {
            // Trace: 25,000 plus 5,000 together clear the 30,000 sale, so the outstanding balance
            // drops to 0. Save is called after AcceptForTest succeeds.
            register.SetForTest(Day, 25_000, 5_000);
            Assert.True(register.AcceptForTest());
            register.Save(_db, _store);
        }
        Assert.Equal(0m, _db.GetOutstandingBalance(_store, true));
        PaymentBatchDialog.ConfirmForTest = _ => true;
        try
        {
            // The batch covers _store2's single 20,000 slip. It saves one payment, which brings
            // that store's balance to 0.
            using var batch = new PaymentBatchDialog(_db, _db.GetLedgerRows(TransactionKind.Sale, _store2, Day, Day).Select(r => r.Id).ToList(), TransactionKind.Sale);
            batch.SaveForTest();
            Assert.Equal(1, batch.SavedCount);
        }
        finally { PaymentBatchDialog.ConfirmForTest = null; }
        Assert.Equal(0m, _db.GetOutstandingBalance(_store2, true));
    }

    [Fact]
    public void BatchCopyCopiesTheTickedSlipAfterTheGridIsSorted()
    {
        var first = Sale(_store, Day, 10_000);
        var second = Sale(_store2, Day, 20_000);
        SlipBatchCopyDialog.Quiet = true;
        try
        {
            using var dialog = new SlipBatchCopyDialog(_db, [first, second], TransactionKind.Sale);
            var grid = dialog.Controls.OfType<DataGridView>().Single();
            // Sorting by partner moves the rows, so the test checks that the tick stays with the
            // right slip rather than with the row's old position.
            grid.Sort(grid.Columns["Partner"], System.ComponentModel.ListSortDirection.Ascending);
            // 늘봄식당이 위로 온다 — 그 줄의 체크를 풀면 한빛마트만 복사된다.
            Assert.Equal("늘봄식당", grid.Rows[0].Cells["Partner"].Value);
            grid.Rows[0].Cells["Pick"].Value = false;
            dialog.SaveForTest();
            Assert.Equal(_store, _db.GetTransaction(Assert.Single(dialog.NewIds))!.PartnerId);
        }
        finally { SlipBatchCopyDialog.Quiet = false; }
    }

    [Fact]
    public void SaleProfitAndDailyClosingUseTheDaysSlips()
    {
        // Trace: 10 boxes bought at 20,000 each cost 200,000. One box sold for 28,000 shows a
        // profit of 8,000.
        _db.SaveTransaction(new TransactionDraft(0, DateTime.Today, TransactionKind.Purchase, _supplier, "가락청과", "",
            [new TransactionLine(0, "", "사과", "", "", "박스", 10, 20_000, 200_000, "")]));
        Sale(_store, DateTime.Today, 28_000);
        using var profit = new SaleProfitPage(_db);
        profit.SetViewForTest(false);
        Assert.Contains("이익 8,000원", profit.StatusForTest);
        using var closing = new DailyClosingPage(_db);
        // Collects the text of a control and of all its child controls, recursively, so the
        // closing page's amounts can be found anywhere on it.
        IEnumerable<string> Texts(Control c) => c.Controls.Cast<Control>().SelectMany(Texts).Prepend(c.Text);
        Assert.Contains("28,000원", Texts(closing));
        Assert.Contains("200,000원", Texts(closing));
    }
}

