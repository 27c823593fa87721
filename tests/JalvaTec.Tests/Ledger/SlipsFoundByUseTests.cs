/*
 * Exercises several screens through their controls and test hooks against a fresh test database,
 * which is disposed after each test. Modal dialogs opened by a button are answered by Answering,
 * which polls the open forms from a WinForms timer while the click's modal loop runs on the same
 * thread. Buttons are found by their exact caption, so changing a caption makes the lookup throw.
 * Each test builds its own rows, drives the screen, and then reads back stored rows or label texts
 * to check the result.
 */
namespace JalvaTec.Tests;

/// <summary>쓰다가 드러난 틈(issue 16): 도움말 안내, 수금 수정, 이력신고 올리기, 품목코드 매칭, 사원관리대장 안내 줄(등록·삭제).</summary>
public class SlipsFoundByUseTests : IDisposable
{
    private readonly SystemTestDb _t = new();
    /// <summary>
    /// Computed once per test run, ten days back; tests pass it as both ends of a range so a query
    /// covers exactly that day.
    /// </summary>
    private static readonly DateTime Day = DateTime.Today.AddDays(-10);

    public void Dispose() => _t.Dispose();

    /// <summary>The modal windows a click opens, answered in turn on the same thread (a timer ticks inside their loops).</summary>
    internal static void Answering(Action click, params Action<Form>[] answers)
    {
        // Answered forms are remembered so a dialog still open after its answer is not handed the
        // next answer on a later tick.
        var shown = new HashSet<Form>();
        var next = 0;
        using var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            // Takes the last unanswered, visible modal in Application.OpenForms, so a dialog
            // opened from another dialog is answered before its parent.
            var form = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && f.Visible && !shown.Contains(f));
            // Ticks before a dialog appears, or after every answer is used, do nothing, so extra
            // dialogs are left alone.
            if (form == null || next >= answers.Length) return;
            shown.Add(form);
            answers[next++](form);
        };
        // The timer must run before the click, because the click blocks inside the modal loop and
        // ticks arrive only through that loop's message pump.
        timer.Start();
        click();
        timer.Stop();
        // Fails when fewer dialogs appeared than answers were given; with two answers and one
        // dialog, next stops at 1.
        Assert.Equal(answers.Length, next);
    }

    /// <summary>
    /// First throws when no descendant button has exactly this text.
    /// </summary>
    private static Button ButtonOf(Control owner, string text) =>
        PartnerEditForm.EnumerateChildren(owner).OfType<Button>().First(b => b.Text == text);

    [Fact]
    public void HelpShowsTheGuideOfScreensWhoseGuideGoesByAnOlderName()
    {
        using var page = new HelpPage(_ => { }, _t.Db);
        page.ShowTopic("product_mgmt");
        // BodyForTest holds only the topic shown last, so each assertion checks the topic opened
        // just before it.
        Assert.Contains("③ 품목코드 읽는 법", page.BodyForTest);
        page.ShowTopic("partner_transaction_supplier");
        Assert.Contains("③ 명세서·지급까지 여기서", page.BodyForTest);
    }

    [Fact]
    public void EditingAPaymentKeepsItsAmountAndDate()
    {
        var store = _t.Db.SavePartner(new Partner(0, PartnerKind.Store, "한빛마트", "", "", "", "", "", true));
        var id = _t.Db.SavePayment(new PaymentRecord(0, store, "수금", Day, 50_000m, "현금"));
        var payment = _t.Db.GetPayments(store, "수금", Day, Day).Single(p => p.Id == id);
        using var dialog = new PaymentEditDialog(_t.Db, TransactionKind.Sale, "한빛마트", payment) { QuietForTest = true };
        // The dialog opens on the stored record, so its amount box must already show the stored
        // amount with a thousands separator.
        Assert.Equal("50,000", dialog.AmountTextForTest);
        // Only the statement flag changes; the save must write back the same date and amount,
        // which is read back by id within the one-day range.
        dialog.SetOnStatementForTest(true);
        Assert.True(dialog.SaveForTest());
        var saved = _t.Db.GetPayments(store, "수금", Day, Day).Single(p => p.Id == id);
        Assert.Equal((Day, 50_000m), (saved.Date, saved.Amount));
    }

    [Fact]
    public void ClosingTheSiteBeforeItValidatedLeavesTheUploadWaitingForStepFour()
    {
        var file = Path.Combine(_t.Dir, "sale.xlsx");
        File.WriteAllText(file, "x");
        // Recording a batch first makes the panel start with an upload already made and waiting.
        _t.Db.AddMeatReportBatch("매출", file, 1, new[] { ("move", 1L) });
        using var panel = new MeatwatchReportPanel(_t.Db);
        // The click opens two modals in turn; the first is answered OK and the second is
        // cancelled, and the label must still point to the final step.
        Answering(ButtonOf(panel, "③ 사이트 열어 올리기").PerformClick,
            box => box.DialogResult = DialogResult.OK, site => site.DialogResult = DialogResult.Cancel);
        Assert.Contains(PartnerEditForm.EnumerateChildren(panel).OfType<Label>(),
            l => l.Text.Contains("③ 사이트에서 [일괄등록]까지 마치고 확인하셨으면 [④ 신고 완료 표시]를 누르세요."));
    }

    [Fact]
    public void ItemCodeMatchingOpensWithThePartnersProductsAndCodes()
    {
        var store = _t.Db.SavePartner(new Partner(0, PartnerKind.Store, "늘봄식당", "", "", "", "", "", true));
        var apple = _t.Db.SaveProduct(new Product(0, "", "사과", "국산", "10kg", "박스", 0m, 30_000m, true));
        _t.Db.ReplacePartnerItemCodes(store, new Dictionary<long, string> { [apple] = "A-01" });
        using var form = new PartnerItemCodeForm(_t.Db, _t.Db.GetPartner(store)!);
        var row = PartnerEditForm.EnumerateChildren(form).OfType<DataGridView>().Single().Rows[0];
        // The code saved for the product must show beside the product name on the grid's first
        // row.
        Assert.Equal(("사과", "A-01"), (row.Cells["Product"].Value, row.Cells["Code"].Value));
    }

    [Fact]
    public void AddingOrDeletingAnEmployeeUpdatesTheGuideHeadcount()
    {
        using var page = new EmployeePage(_t.Db);
        Answering(ButtonOf(page, "＋ 직원 등록").PerformClick, form =>
        {
            var edit = (EmployeeEditForm)form;
            edit.FillForTest("김하나", "2024-03-02", "월급", 2_500_000m);
            // Save is called inside the answer, while the form is still modal, and the page's
            // headcount label is checked after the click returns.
            Assert.True(edit.Save());
        });
        Assert.Contains(PartnerEditForm.EnumerateChildren(page).OfType<Label>(), l => l.Text.StartsWith("👥 재직 1명"));
        // The flag is static, so it stays set for any test that runs later in the same process.
        EmployeePage.SuppressMessagesForTest = true; // as HrJobsTests sets it: no Yes/No box, in any order
        ButtonOf(page, "🗑 삭제").PerformClick();
        Assert.Contains(PartnerEditForm.EnumerateChildren(page).OfType<Label>(), l => l.Text.StartsWith("👥 재직 0명"));
    }
}
