/*
 * Covers value-added tax reporting: per-business-number aggregation through VatAggregate and its
 * page, the summary page that nets output tax against deductible input tax, and the
 * filing-deadline alert. Every invoice from Inv is dated today, so page ranges and summaries only
 * need to cover today.
 */
namespace JalvaTec.Tests;

/// <summary>부가세: 사업자별 자료집계(화면과 규칙), 부가세 집계표(신고서 칸), 신고 기한 알림.</summary>
[Collection("tax_money")]
public class VatTests
{
    private static readonly DateTime Today = DateTime.Today;

    /// <summary>
    /// Fixes the id to 0 and the date to today; the status defaults to 발행 and the tax type to 과세.
    /// </summary>
    private static TaxInvoiceRecord Inv(string dir, string biz, string name, decimal supply, decimal tax, string status = "발행",
        string type = "과세", bool card = false, bool fixedAsset = false)
        => new(0, Today, dir, name, biz, supply, tax, status, "", IsCard: card, IsFixedAsset: fixedAsset, TaxType: type);

    [Fact]
    public void TheAggregatePageSumsIssuedSalesPerBusinessNumber()
    {
        using var t = new SystemTestDb();
        t.Db.SaveTaxInvoice(Inv("매출", "222-33-44444", "한빛식당", 100000, 10000));
        t.Db.SaveTaxInvoice(Inv("매출", "2223344444", "한빛식당(본점)", 50000, 5000));
        t.Db.SaveTaxInvoice(Inv("매출", "222-33-44444", "한빛식당", 70000, 7000, status: "작성"));
        using var page = new VatAggregatePage(t.Db);
        page.CreateControl();
        page.SetRangeForTest(Today.AddDays(-1), Today.AddDays(1));
        // The hyphenated and plain forms of the same number fold into one partner despite
        // different names, and the 작성 draft is left out. That gives 2 sheets and 100000 + 50000
        // supply.
        Assert.Contains("거래처 1곳 · 매수 2 · 공급가액 150,000원 · 세액 15,000원", page.StatusForTest);
    }

    [Fact]
    public void AggregationSplitsKindsAndCarriesCardAndFixedAssetAmounts()
    {
        var rows = new[]
        {
            Inv("매출", "111-11-11111", "가게", 10000, 1000, card: true),
            Inv("매출", "111-11-11111", "가게", 20000, 0, type: "영세"),
            Inv("매출", "111-11-11111", "가게", 30000, 0, type: "면세", card: true),
            Inv("매출", "", " 이름만 ", 5000, 500),
            Inv("매출", "111-11-11111", "가게", 9000, 900, status: "취소"),
            Inv("매입", "999-99-99999", "설비상", 1000000, 100000, fixedAsset: true),
        };
        var tax = VatAggregate.Build(rows, "매출", true);
        Assert.Equal(2, tax.Count);
        // Hyphens are stripped from the key. The shop's count 2 and supply 30000 come from the
        // 10000 card row and the 20000 영세 row, so the 면세 and cancelled rows are out of this
        // result. Extra1 carries the card row's 10000 + 1000.
        var shop = tax.Single(r => r.BizNo == "1111111111");
        Assert.Equal((2, 30000m, 1000m, 11000m), (shop.Count, shop.Supply, shop.Tax, shop.Extra1));
        // An invoice with no business number still gets its own row, under an empty key.
        Assert.Equal("이름만", tax.Single(r => r.BizNo == "").Name.Trim());
        var plain = VatAggregate.Build(rows, "매출", false).Single();
        Assert.Equal((30000m, 30000m), (plain.Supply, plain.Extra2));
        var buy = VatAggregate.Build(rows, "매입", true).Single();
        Assert.Equal((1000000m, 100000m), (buy.Extra1, buy.Extra2));
        // FormatBizNo puts the hyphens back on the stored ten digits.
        Assert.Equal("999-99-99999", VatAggregate.FormatBizNo(buy.BizNo));
    }

    [Fact]
    public void TheSummaryPageNetsSalesTaxAgainstDeductibleInputTax()
    {
        using var t = new SystemTestDb();
        t.Db.SaveTaxInvoice(Inv("매출", "222-33-44444", "한빛식당", 300000, 30000));
        t.Db.SaveTaxInvoice(Inv("매입", "333-44-55555", "청과", 100000, 10000));
        t.Db.SaveTaxInvoice(Inv("매입", "333-44-55555", "청과", 100000, 10000, status: "취소"));
        t.Db.SaveMoneyRecord(new MoneyRecord(0, "카드지출", Today, "소모품", "문구점", 11000, "신한카드", ""));
        t.Db.SaveMoneyRecord(new MoneyRecord(0, "카드지출", Today, "접대비", "식당", 22000, "신한카드", "", VatClass: "불공제"));
        using var page = new VatSummaryPage(t.Db);
        page.CreateControl();
        page.LoadRows();
        // 매출세액 30,000 − (세금계산서 매입 10,000 + 카드 공제 1,000)
        Assert.Contains("예상 납부세액 19,000원", page.SummaryForTest);
        var lines = VatSummaryPage.Build(t.Db.GetTaxInvoices(Today, Today), t.Db.GetMoneyRecords("카드지출", Today, Today));
        // A card expense marked 불공제 keeps its whole 22000 as supply with no tax. The ordinary
        // 11000 one splits into 10000 supply and 1000 deductible tax.
        Assert.Equal((22000m, 0m), (lines.Single(l => l.Name == "신용카드 매입 (불공제)").Bucket.Supply, lines.Single(l => l.Name == "신용카드 매입 (불공제)").Bucket.Tax));
        Assert.Equal((10000m, 1000m), (lines.Single(l => l.Name == "신용카드 매입 (공제)").Bucket.Supply, lines.Single(l => l.Name == "신용카드 매입 (공제)").Bucket.Tax));
    }

    [Fact]
    public void TheTaxDueAlertUsesShortWindowsForWithholdingAndHidesExemptFilings()
    {
        using var t = new SystemTestDb();
        // 개인 일반과세자, 직원 없음: 1월 25일 부가세 확정신고가 14일 안에 들면 알린다.
        var jan25 = TaxCalendar.NextBusinessDay(new DateTime(2027, 1, 25));
        // Nine days ahead falls inside the window, so the title counts down to the due date after
        // it is shifted to a business day.
        var alert = TaxDueAlert.Next(t.Db, jan25.AddDays(-9));
        Assert.NotNull(alert);
        Assert.Equal(("세금 신고 기한 D-9", jan25), (alert!.Value.Title, alert.Value.Date));
        Assert.Contains("부가세 2기 확정신고", alert.Value.Message);
        Assert.Null(TaxDueAlert.Next(t.Db, jan25.AddDays(-20)));
        // 면세사업자 사업장현황신고(2월 10일)는 면세사업자가 아니면 빠진다.
        var feb10 = TaxCalendar.NextBusinessDay(new DateTime(2027, 2, 10));
        Assert.Null(TaxDueAlert.Next(t.Db, feb10.AddDays(-3)));
        // Withholding filings use a 5-day window.
        Assert.Equal(5, TaxDueAlert.WindowDays("원천세 신고·납부(전월분)"));
        t.Db.SaveSetting(TaxCalendar.SettingKey, "0");
        // Saving "0" under the calendar setting key silences alerts, even one day before a due
        // date.
        Assert.Null(TaxDueAlert.Next(t.Db, jan25.AddDays(-1)));
    }
}
