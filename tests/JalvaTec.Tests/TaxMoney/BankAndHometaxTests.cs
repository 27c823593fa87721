using System.Text;

namespace JalvaTec.Tests;

/// <summary>은행 거래내역 올리기와 장부 맞추기, 홈택스 세금계산서·카드 내역 가져오기.</summary>
[Collection("tax_money")]
public class BankAndHometaxTests
{
    private static readonly DateTime Today = DateTime.Today;

    private static string Csv(string dir, string name, params string[] lines)
    {
        var path = Path.Combine(dir, name);
        File.WriteAllText(path, string.Join("\n", lines) + "\n", new UTF8Encoding(true));
        return path;
    }

    private static string Statement(string dir) => Csv(dir, "신한_거래내역.csv",
        "신한은행 거래내역 조회",
        "계좌번호,110-123-456789,예금주,바로상회",
        "거래일시,적요,입금,출금,잔액,의뢰인/수취인",
        $"{Today:yyyy-MM-dd} 09:10,타행이체,\"50,000\",,\"1,050,000\",(주)한빛식당",
        $"{Today:yyyy-MM-dd} 11:00,체크카드,,\"30,000\",\"1,020,000\",문구점",
        $"{Today:yyyy-MM-dd} 15:30,타행이체,\"70,000\",,\"1,090,000\",청솔마트",
        "합계,,\"120,000\",\"30,000\",,");

    [Fact]
    public void UploadingAStatementMakesTheAccountAndSkipsLinesAlreadyThere()
    {
        using var t = new SystemTestDb();
        var file = Statement(t.Dir);
        var notices = new List<string>();
        BankLedgerPage.PickFilesForTest = () => [file];
        BankLedgerPage.NoticeForTest = notices.Add;
        try
        {
            using var page = new BankLedgerPage(t.Db);
            page.UploadFiles();
            page.UploadFiles();
            Assert.Contains("새로 3줄 · 이미 있음 0줄 · 건너뛴 줄 1", notices[0]);
            Assert.Contains("새로 0줄 · 이미 있음 3줄", notices[1]);
            var account = Assert.Single(t.Db.GetBankAccounts());
            Assert.Equal(("신한은행", "110-123-456789", "바로상회"), (account.Bank, account.AccountNo, account.Holder));
            Assert.Equal(3, page.GridForTest.Rows.Cast<DataGridViewRow>().Count(r => !r.IsNewRow));
        }
        finally { BankLedgerPage.PickFilesForTest = null; BankLedgerPage.NoticeForTest = null; }
    }

    [Fact]
    public void MatchingLinksRecordedMoneyAndProposesNewCollectionsByName()
    {
        using var t = new SystemTestDb();
        var hanbit = t.Db.SavePartner(new Partner(0, PartnerKind.Store, "한빛식당", "", "", "", "", "", true));
        var mart = t.Db.SavePartner(new Partner(0, PartnerKind.Store, "청솔마트", "", "", "", "", "", true));
        var pay = t.Db.SavePayment(new PaymentRecord(0, hanbit, "수금", Today.AddDays(-1), 50000m, ""));
        var expense = t.Db.SaveMoneyRecord(new MoneyRecord(0, "비용", Today, "소모품", "문구점", 30000, "체크카드", ""));
        var file = BankStatement.Read(Statement(t.Dir));
        Assert.NotNull(BankStatement.Import(t.Db, file, "신한_거래내역.csv"));

        var s = BankMatcher.Suggest(t.Db, Today, Today);
        Assert.Equal(3, s.Count);
        Assert.Contains(s, x => x.Action == "pay" && x.RefId == pay);
        Assert.Contains(s, x => x.Action == "money" && x.RefId == expense);
        var create = s.Single(x => x.IsCreate);
        Assert.Equal(("collect", mart), (create.Action, create.PartnerId));

        BankMatcher.Apply(t.Db, s.Single(x => x.Action == "pay"));
        BankMatcher.Apply(t.Db, create);
        var again = BankMatcher.Suggest(t.Db, Today, Today);
        Assert.Single(again);
        Assert.Equal("money", again[0].Action);
        Assert.Contains(t.Db.GetPayments(mart, "수금", Today.AddDays(-1), Today.AddDays(1)), p => p.Amount == 70000m);
    }

    [Fact]
    public void ADatedLineAboveTheAccountIsNotTakenForTheAccountNumber()
    {
        var file = BankStatement.Parse([
            ["신한은행 거래내역 조회"],
            ["조회기간", "2024-01-01 ~ 2024-01-31"],
            ["계좌번호", "110-123-456789"],
            ["거래일시", "적요", "입금", "출금", "잔액"],
            ["2024-01-05 09:10", "타행이체", "50,000", "", "1,050,000"]]);
        Assert.Equal("110-123-456789", file.AccountNo);
    }

    [Fact]
    public void AnOverdraftStatementKeepsItsNegativeBalances()
    {
        using var t = new SystemTestDb();
        var path = Csv(t.Dir, "국민_거래내역.csv",
            "거래일시,적요,입금액,출금액,잔액",
            $"{Today:yyyy-MM-dd},체크카드,,\"30,000\",\"-30,000\"",
            $"{Today:yyyy-MM-dd},체크카드,,\"20,000\",\"(50,000)\"");
        var result = BankImport.RunFromFile(t.Db, path);
        Assert.Equal(2, result.NewCount);
        Assert.Equal(new[] { -30000m, -50000m }, t.Db.GetBankTransactionRaws(result.BatchId).Select(r => r.BalanceAmount).OrderByDescending(b => b));
    }

    [Fact]
    public void BankNamesMatchWithoutCorporateMarksAndUnrelatedNamesDoNot()
    {
        Assert.True(BankMatcher.NameScore("(주)한빛식당", "한빛식당") < BankMatcher.NameScore("한빛", "청솔마트"));
        Assert.Equal(9, BankMatcher.NameScore("문구점", "청솔마트"));
    }

    private static string Invoices(string dir, string name, string approval, string supplierBiz = "333-44-55555") => Csv(dir, name,
        "전자세금계산서 목록(매입)",
        "작성일자,승인번호,발급일자,공급자사업자등록번호,종사업장번호,상호,대표자명,주소,공급받는자사업자등록번호,종사업장번호,상호,대표자명,주소,합계금액,공급가액,세액,전자세금계산서분류,전자세금계산서종류,비고",
        $"{Today:yyyy-MM-dd},{approval},{Today:yyyy-MM-dd},{supplierBiz},,청과도매,이도매,서울 송파구,123-45-67890,,바로상회,김대표,대전,\"110,000\",\"100,000\",\"10,000\",세금계산서,일반,");

    [Fact]
    public void HometaxInvoicesArePurchasesForOurNumberAndAreNotImportedTwice()
    {
        using var t = new SystemTestDb();
        t.Db.SaveSetting("company.business_number", "123-45-67890");
        var file = Invoices(t.Dir, "매입.csv", "20261216-41000000-12345678");
        var batch = HometaxImport.PlanFiles(t.Db, [file, Csv(t.Dir, "빈.csv", "아무,내용")], HometaxImport.Mode.Auto);
        Assert.Single(batch.Failed);
        var row = batch.Files.Single().Plan.Rows.Single();
        Assert.Equal(("매입", HometaxImport.RowState.New), (row.Direction, row.State));
        Assert.Contains(batch.PartnerChanges, c => c.Action == HometaxImport.PartnerChangeAction.Create && c.BizNo == "3334455555");
        using (var preview = new HometaxImportPreviewDialog("매입 세금계산서", batch)) // 가져오기 전에 프로그램이 보여 주는 확인 창
        {
            Assert.Equal("반영 (새로 1 · 연결 0)", preview.RunTextForTest);
            var grid = PartnerEditForm.EnumerateChildren(preview).OfType<DataGridView>().Single(g => g.Columns.Contains("Pick"));
            Assert.Equal(("매입", "청과도매"), (grid.Rows[0].Cells["Direction"].Value, grid.Rows[0].Cells["Partner"].Value));
        }
        HometaxImport.Apply(t.Db, batch, batch.PartnerChanges);

        var saved = t.Db.GetTaxInvoices(Today, Today).Single();
        Assert.Equal(("매입", "청과도매", 100000m, 10000m), (saved.Direction, saved.PartnerName, saved.SupplyAmount, saved.TaxAmount));
        Assert.Single(t.Db.GetPartners(PartnerKind.Supplier), p => p.Name == "청과도매");
        var again = HometaxImport.PlanFiles(t.Db, [file], HometaxImport.Mode.Auto);
        Assert.Equal(HometaxImport.RowState.Duplicate, again.Files.Single().Plan.Rows.Single().State);
        using var page = new HometaxImportPage(t.Db);
        Assert.True(page.GridForTest.Rows.Count >= 1);
    }

    [Fact]
    public void HometaxCardRowsBecomeCardSpendingOnceWithTheirDeductionStatus()
    {
        using var t = new SystemTestDb();
        var path = Csv(t.Dir, "카드.csv",
            "신용카드 매입내역",
            "승인일자,카드사,카드번호,가맹점명,가맹점사업자번호,공급가액,세액,봉사료,합계,공제여부결정,승인번호,업종",
            $"{Today:yyyy-MM-dd},신한카드,1234-****-****-5678,문구점,111-22-33333,\"10,000\",\"1,000\",0,\"11,000\",공제,12345678,문구",
            $"{Today:yyyy-MM-dd},신한카드,1234-****-****-5678,골프장,222-33-44444,\"50,000\",\"5,000\",0,\"55,000\",불공제,87654321,골프");
        var file = HometaxCardFile.ParseFile(path)!;
        var outcome = HometaxCardImport.Execute(t.Db, HometaxCardImport.BuildPlan(t.Db, file), HometaxCardImport.AutoMethod);
        Assert.Equal((2, 66000m), (outcome.Imported, outcome.Total));
        var records = t.Db.GetMoneyRecords("카드지출", Today, Today);
        Assert.Equal(("", "불공제"), (records.Single(r => r.PartnerName == "문구점").VatClass, records.Single(r => r.PartnerName == "골프장").VatClass));
        Assert.StartsWith("신한카드", records[0].PaymentMethod);
        var second = HometaxCardImport.Execute(t.Db, HometaxCardImport.BuildPlan(t.Db, file), HometaxCardImport.AutoMethod);
        Assert.Equal((0, 2), (second.Imported, second.Duplicates));
    }
}
