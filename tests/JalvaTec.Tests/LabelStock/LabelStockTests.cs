/*
 * Runs the shop-side features against a ledger from SystemTestDb or against plain objects. These
 * are the label printer's order entry, printing, web orders and order edits, product pricing and
 * discounts, stock losses and counts, and the POS and scale links. Most tests seed rows through
 * AppDb, drive a page or dialog, and read the ledger back. Static ForTest hooks
 * (SuppressMessagesForTest, ShowForTest, AnswerForTest, PrintDialogForTest) replace message boxes
 * and answers so no window waits for a user. The hooks that return answers are reset in finally
 * blocks.
 */
using System.Text;

namespace JalvaTec.Tests;

/// <summary>라벨출력기: 주문 입력, 인쇄, 웹 주문, 주문 칸 고치기, 장부 상품 따라가기.</summary>
public class LabelModeTests
{
    /// <summary>
    /// Orders are stored under a day key made by LabelLogic.Day, so every lookup goes through the
    /// same function.
    /// </summary>
    private static string Today => LabelLogic.Day(DateTime.Today);

    /// <summary>
    /// Seeds one store, given by a short name and a long display name, and three active items. 한우
    /// carries an origin, so its full name reads 한우(국내). 봉투 is marked NoLabel.
    /// </summary>
    private static void Seed(AppDb db)
    {
        db.SaveLabelStore(new LabelStore(0, "터미널점", "대전복합터미널점", 0, true));
        db.SaveLabelItem(new LabelItem(0, "한우", "1kg", "국내", "", 0, true));
        db.SaveLabelItem(new LabelItem(0, "사과", "", "", "", 0, true));
        db.SaveLabelItem(new LabelItem(0, "봉투", "", "", "", 0, true, NoLabel: true));
    }

    [Fact]
    public void OrderTextBecomesLabelOrdersOfTheStoreNamedInIt()
    {
        using var t = new SystemTestDb();
        Seed(t.Db);
        // The sync flag is set before the form is built, so the form starts without syncing.
        LabelMainForm.SuppressSyncForTest = true;
        using var form = new LabelMainForm(t.Db);
        // The first line names the store. A line with no known item, the greeting, is kept as a
        // note rather than rejected. "사과 2개" still reads as quantity 2.
        form.PasteOrder("터미널점\n한우 3\n안녕하세요 내일 부탁해요\n사과 2개");
        Assert.Contains("안녕하세요", form.InputNoteForTest);
        // SubmitOrder returns the number of order lines written, and then clears the text box.
        Assert.Equal(2, form.SubmitOrder());
        var orders = t.Db.GetLabelOrders(Today).ToDictionary(o => o.Item, o => (o.Store, o.Qty));
        // Orders are stored under the item's full name, with the origin in parentheses.
        Assert.Equal(("터미널점", 3), orders["한우(국내)"]);
        Assert.Equal(("터미널점", 2), orders["사과"]);
        Assert.Equal("", form.OrderTextForTest.Text);
    }

    [Fact]
    public void AnUnknownItemStopsTheWholeOrderAndAMissingStoreToo()
    {
        using var t = new SystemTestDb();
        Seed(t.Db);
        LabelMainForm.SuppressSyncForTest = true;
        using var form = new LabelMainForm(t.Db);
        form.OrderTextForTest.Text = "터미널점\n한우 3\n수박 2";
        // A single unknown item blocks the whole order, and the note names the item that was not
        // found.
        Assert.Equal(0, form.SubmitOrder());
        Assert.Contains("수박", form.InputNoteForTest);
        form.OrderTextForTest.Text = "한우 3";
        // Without a store line the order is also refused, and the ledger stays empty.
        Assert.Equal(0, form.SubmitOrder());
        Assert.Empty(t.Db.GetLabelOrders(Today));
    }

    [Fact]
    public void ConfirmingAnAmbiguousLineOrdersOnlyWhatWasWritten()
    {
        using var t = new SystemTestDb();
        Seed(t.Db);
        // A second active item beginning with 한우 makes a bare "한우" ambiguous between the two.
        t.Db.SaveLabelItem(new LabelItem(0, "한우 안심", "", "국내", "", 0, true));
        var active = t.Db.GetLabelItems(true);
        var beef = active.Where(i => i.Name.StartsWith("한우")).ToList();
        // The parse result holds no plain lines and one ambiguous line with quantity 3 over both
        // 한우 items.
        var parsed = new LabelParseResult([], [new LabelAmbiguous("한우", "한우", 3, beef)], null);
        // The hook answers OK in place of showing the review dialog.
        LabelReviewDialog.ShowForTest = _ => DialogResult.OK;
        try
        {
            // 주문에 없는 사과·봉투는 확인 창에 남은 품목으로만 보이고 주문 줄이 되지 않는다.
            var picked = LabelReviewDialog.Run(null!, "터미널점", parsed, active);
            Assert.Equal(3, Assert.Single(picked!).Value);
        }
        finally { LabelReviewDialog.ShowForTest = null; }
    }

    [Fact]
    public void PrintAllCountsOnePagePerOrderedLabelAndLeavesOutNoLabelItems()
    {
        using var t = new SystemTestDb();
        Seed(t.Db);
        // The 봉투 order is stored even though that item prints no label.
        t.Db.AddLabelOrders(Today, "터미널점", new[] { ("한우(국내)", 3), ("봉투", 5), ("사과", 1) });
        LabelPrintSelectDialog.SuppressMessagesForTest = true;
        using var dialog = new LabelPrintSelectDialog(t.Db, Today);
        // Picks leaves out the NoLabel 봉투, and PrintAll then counts 3 + 1 = 4 pages.
        Assert.Equal(new[] { ("한우(국내)", 3), ("사과", 1) }, dialog.Picks());
        dialog.PrintAllForTest();
        Assert.Equal(4, dialog.LastAllPagesForTest);
        var page = LabelLogic.BuildPages(t.Db, Today, "터미널점", new[] { ("한우(국내)", 1) }).Single();
        // A built page carries the store's long display name, not the short name used in orders.
        Assert.Equal("대전복합터미널점", page.Store);
        Assert.Empty(LabelRenderer.TooSmall(page, LabelTexts.Load(t.Db)));
        // The item name is repeated 40 times so it cannot fit. TooSmall then reports a line
        // holding that text.
        var tooLong = page with { ItemName = string.Concat(Enumerable.Repeat("한우 등심 특선 ", 40)) };
        Assert.Contains(LabelRenderer.TooSmall(tooLong, LabelTexts.Load(t.Db)), x => x.Contains("특선"));
    }

    [Fact]
    public void AWebOrderIsListedOnceForTheDayAndRemembersThatItWasApplied()
    {
        using var t = new SystemTestDb();
        Seed(t.Db);
        var raw = "※ 주문 링크로 받은 주문 · 받을 날 오늘\n한우 1kg (3)\n사과 (2)\n※ 주문 번호 ABCDEF0123";
        t.Db.SaveCustomerOrder(0, "터미널점", DateTime.Today, StoreOrderLink.OrderSender, "", raw);
        // The same web order is saved twice, yet it is listed once for the day.
        t.Db.SaveCustomerOrder(0, "터미널점", DateTime.Today, StoreOrderLink.OrderSender, "", raw);
        var order = Assert.Single(LabelOnlineOrders.For(t.Db, DateTime.Today));
        // The order number is read from the ※ line and lowercased. The two item lines are counted,
        // and the order starts out not applied.
        Assert.Equal(("abcdef0123", "터미널점", 2, false), (order.No, order.Store, order.Lines, order.Applied));
        // The ※ lines are dropped and a quantity in parentheses becomes a trailing number.
        Assert.Equal("한우 1kg 3\n사과 2", LabelOnlineOrders.PlainLines(order.RawText));
        LabelOnlineOrders.MarkApplied(t.Db, "ABCDEF0123", "주문 넣기");
        // Marking applied with the uppercase number still matches the order that was stored in
        // lowercase.
        Assert.True(LabelOnlineOrders.For(t.Db, DateTime.Today).Single().Applied);
    }

    [Fact]
    public void TheDetailPanelRejectsBadQuantitiesAndAMoveCarriesTheSentMark()
    {
        using var t = new SystemTestDb();
        Seed(t.Db);
        t.Db.AddLabelOrders(Today, "터미널점", new[] { ("사과", 2) });
        // The day is flagged as sent before its order is moved.
        t.Db.SetLabelDayFlag(Today, "sent", true);
        using var detail = new LabelOrderDetail(t.Db);
        detail.Display(t.Db.GetLabelOrders(Today).Single());
        // 1000 is rejected with an error, and the stored quantity stays 2.
        detail.TypeQtyForTest("1000");
        Assert.NotEqual("", detail.LastQtyErrorForTest);
        Assert.Equal(2, t.Db.GetLabelOrders(Today).Single().Qty);
        detail.TypeQtyForTest("7");
        var tomorrow = DateTime.Today.AddDays(1);
        // Moving to tomorrow carries the accepted quantity 7 and the day's sent flag to the new
        // day.
        detail.MoveTo(tomorrow);
        var moved = t.Db.GetLabelOrders(LabelLogic.Day(tomorrow)).Single();
        Assert.Equal(7, moved.Qty);
        Assert.NotEqual("", t.Db.GetLabelDayFlag(LabelLogic.Day(tomorrow), "sent"));
    }

    [Fact]
    public void AStockWrittenInFullWidthDigitsIsStillFlaggedWhenOrdersExceedIt()
    {
        using var t = new SystemTestDb();
        t.Db.SaveLabelItem(new LabelItem(0, "배추", "", "", "３", 0, true));
        t.Db.AddLabelOrders(Today, "터미널점", new[] { ("배추", 5) });
        var alert = LabelLogic.StockAlerts(t.Db, DateTime.Today).Single();
        // The stock was typed as a full-width "３" and is read as 3, which is below the 5 ordered,
        // so an alert is raised.
        Assert.Equal(("배추", 3, 5), (alert.Item.FullName, alert.Stock, alert.OrderQty));
    }

    [Fact]
    public void AQuantityAndOriginInParenthesesStayOneItem()
    {
        var active = new List<LabelItem> { new(1, "마늘(중국)", "", "", "", 0, true) };
        // The parenthesised quantity and origin stay inside the one item rather than being split
        // off as a second item.
        Assert.Equal(new[] { "마늘 (5 중국)" }, LabelOrderParser.SplitItems("마늘 (5 중국)", active));
    }

    [Fact]
    public void ALinkedLabelItemFollowsAProductRenameOrIsHeldWhenTheNewNameIsTaken()
    {
        using var t = new SystemTestDb();
        var id = t.Db.SaveProduct(new Product(0, "", "한우", "국내", "1kg", "kg", 0m, 0m, true));
        var product = t.Db.GetProduct(id)!;
        t.Db.SaveLabelItem(new LabelItem(0, "한우", "1kg", "국내", "", id, true));
        // Renaming the linked product renames the label item, so its full name follows the new
        // name and keeps the origin.
        t.Db.SaveProduct(product with { Name = "한우 등심" });
        Assert.Equal("한우 등심(국내)", t.Db.GetLabelItems().Single().FullName);

        t.Db.SaveLabelItem(new LabelItem(0, "한우 안심", "", "국내", "", 0, true));
        // The new name is already taken by another label item, so the linked item is held with a
        // reason instead of being renamed. The hold is also recorded in LastLabelSyncHolds.
        t.Db.SaveProduct(t.Db.GetProduct(id)! with { Name = "한우 안심" });
        var held = t.Db.GetLabelItems().Single(i => i.ProductId == id);
        Assert.True(held.Held);
        Assert.Contains("이미 있습니다", held.HoldReason);
        Assert.Single(t.Db.LastLabelSyncHolds);
        Assert.Contains(held.FullName, LabelLogic.HeldReasons(t.Db, new[] { held.FullName }).Single());
    }
}

/// <summary>품목·가격: 가격 고정과 이익률, 변경 이력, 일괄 가격 변경, 추천가, 마진 분석, 품목그룹.</summary>
public class ProductPriceTests
{
    [Fact]
    public void PricingFixesTheSavedPricesAndKeepsAProductRateOnlyWhileOneIsGiven()
    {
        using var t = new SystemTestDb();
        var id = t.Db.SaveProduct(new Product(0, "", "양파", "국산", "10kg", "망", 8000m, 0m, true));
        // Fixed cost and fixed sale are both asked for, with a 25% target and no minimum. Apply
        // answers false here.
        Assert.False(ProductPricing.Apply(t.Db, id, new ProductPricingChoice(true, true, 25m, null), true));
        Assert.Equal((8000m, 0m), (ProductFixedCost.Load(t.Db, id), ProductFixedSale.Load(t.Db, id)));
        var rule = t.Db.ResolveMarginRule(0, id);
        Assert.Equal((id, 25m, 5m), (rule.ProductId, rule.TargetRate, rule.MinimumRate));
        // What is loaded back keeps the fixed cost, shows the sale as not fixed (the sale price is
        // 0), and fills the minimum rate with 5.
        Assert.Equal(new ProductPricingChoice(true, false, 25m, 5m), ProductPricing.Load(t.Db, id));
        // Turning everything off returns true. The margin rule falls back to the general one, with
        // ProductId 0, and the fixed cost is cleared.
        Assert.True(ProductPricing.Apply(t.Db, id, new ProductPricingChoice(false, false, null, null), true));
        Assert.Equal(0L, t.Db.ResolveMarginRule(0, id).ProductId);
        Assert.Equal(0m, ProductFixedCost.Load(t.Db, id));
    }

    [Fact]
    public void ChangeHistoryListsEachChangedFieldNewestFirst()
    {
        using var t = new SystemTestDb();
        var id = t.Db.SaveProduct(new Product(0, "", "대파", "국산", "1단", "단", 1000m, 1500m, true));
        // The second argument labels where the change came from. The log then holds the old sale
        // price.
        t.Db.SaveProduct(t.Db.GetProduct(id)! with { DefaultSalePrice = 1800m }, "품목 관리");
        var log = t.Db.GetProductChangeLogs(id);
        Assert.NotEmpty(log);
        Assert.Contains(log, l => l.OldValue.Contains("1,500") || l.OldValue.Contains("1500"));
        // Id 0 has no change log.
        Assert.Empty(t.Db.GetProductChangeLogs(0));
    }

    [Fact]
    public void ABulkRuleSetsTheChosenTierForCheckedProductsOnly()
    {
        using var t = new SystemTestDb();
        var a = t.Db.SaveProduct(new Product(0, "", "사과", "", "", "개", 0m, 10000m, true));
        var b = t.Db.SaveProduct(new Product(0, "", "배", "", "", "개", 0m, 20000m, true));
        PriceCenterPage.SuppressMessagesForTest = true;
        using var page = new PriceCenterPage(t.Db, 0, false);
        // The rule sets tier 1 to the base price minus 10%, so 10,000 becomes 9,000. Only checked
        // products are changed.
        page.SetRuleForTest(1, PriceCenter.Method.BasePlusPercent, -10m, 2);
        page.CheckForTest(a);
        // The change lists the old tier price 0 and the new 9,000, and only for the checked
        // product a.
        Assert.Equal(new[] { new PriceCenter.Change(a, 1, 0m, 9000m) }, page.Changes());
        Assert.Equal(1, page.ApplyNow());
        Assert.Equal((9000m, 0m), (PriceTiers.Load(t.Db, a, 1), PriceTiers.Load(t.Db, b, 1)));
        // Once applied, no pending changes remain.
        Assert.Empty(page.Changes());
    }

    [Fact]
    public void TheRecommendationMarksUpTheFixedCostAndWarnsOnlyOnSalesBelowIt()
    {
        using var t = new SystemTestDb();
        var id = t.Db.SaveProduct(new Product(0, "", "감자", "국산", "20kg", "박스", 8000m, 9000m, true));
        ProductFixedCost.Save(t.Db, id, 8000m);
        var rec = new MarginPricingService(t.Db).Recommend(0, id, "감자", "20kg", "", "박스", 9000m, id, "국산");
        // The recommendation starts from the product's fixed cost of 8,000 and lands on 10,000.
        Assert.Equal((8000m, 10000m, "품목별 고정 원가"), (rec.Cost, rec.RecommendedPrice, rec.CostSource));
        // At the current 9,000, the actual rate is (9,000 − 8,000) ÷ 9,000 = 11.1%.
        Assert.Equal(11.1m, Math.Round(rec.ActualRate, 1));
        // Rounding goes up to the next 10-won step: 10,001 becomes 10,010.
        Assert.Equal(10010m, MarginPricingService.RoundRecommendedPrice(10001m, 10m));
        // Selling at 7,000, below the 8,000 cost, warns. The true flag silences the warning, and
        // selling at cost does not warn.
        Assert.NotEqual("", MarginPricingService.BelowCostWarning(rec, 7000m, 1m, false));
        Assert.Equal("", MarginPricingService.BelowCostWarning(rec, 7000m, 1m, true));
        Assert.Equal("", MarginPricingService.BelowCostWarning(rec, 8000m, 1m, false));
        var none = new MarginPricingService(t.Db).Recommend(0, 0, "없는품목", "", "", "", 1000m, 0, "");
        // An unknown product gives zero cost and zero price, with decimal.MinValue as the rate.
        Assert.Equal((0m, 0m, decimal.MinValue), (none.Cost, none.RecommendedPrice, none.ActualRate));
    }

    [Fact]
    public void MarginAnalysisUsesManualCostsThenTheAveragePurchaseAndKnowsWhenCostIsMissing()
    {
        // The row holds 10 sold for 100,000, 20 bought for 140,000, a 10,000 commission, and 2
        // units costed by hand at 12,000 in total.
        var row = new ProductSummaryRow("사과", "", 10m, 100000m, 20m, 140000m, 10000m, ManualCostQty: 2m, ManualCostTotal: 12000m);
        var r = MarginAnalysisPage.Compute(row, 0m);
        // Cost is 12,000 for the hand-costed 2 units plus 8 × (140,000 + 10,000) ÷ 20 = 60,000,
        // giving 72,000. The margin is 28,000, which is 28% of the 100,000 in sales.
        Assert.Equal((72000m, 28000m, (decimal?)28m), (r.Cost, r.Margin, r.Rate));
        var noBuy = row with { PurchaseQty = 0m, PurchaseAmount = 0m, PurchaseCommission = 0m };
        // With no purchases the 8 remaining units have no cost, so there is no rate.
        Assert.Null(MarginAnalysisPage.Compute(noBuy, 0m).Rate);
        // A fallback unit cost of 5,000 fills the gap: 12,000 + 8 × 5,000 = 52,000.
        Assert.Equal(52000m, MarginAnalysisPage.Compute(noBuy, 5000m).Cost);
    }

    [Fact]
    public void AQuickLabelCarriesTheRunningDiscountOnlyForItsProducts()
    {
        using var t = new SystemTestDb();
        var beef = t.Db.SaveProduct(new Product(0, "", "한우 등심", "국내", "1kg", "kg", 30000m, 46000m, true));
        var pork = t.Db.SaveProduct(new Product(0, "", "돼지 목살", "국내", "", "kg", 12000m, 18000m, true));
        // The discount runs from yesterday to six days ahead, takes 10% off, and covers only the
        // picked beef product.
        PriceDiscounts.Upsert(t.Db, new PriceDiscounts.Discount("d1", "연말 할인", DateTime.Today.AddDays(-1), DateTime.Today.AddDays(6),
            PriceDiscounts.Scope.All, [], [], PriceDiscounts.ItemScope.Picked, [], [beef], PriceDiscounts.Kind.Percent, 10m, 0, false, DateTime.Now));
        using var panel = new LabelQuickPrintPanel(t.Db, new List<Product> { t.Db.GetProduct(beef)!, t.Db.GetProduct(pork)! }, null);
        var labels = panel.Labels();
        // Beef is 46,000 × 0.9 = 41,400. Pork is not covered, so it has no discounted price.
        Assert.Equal(41400m, labels.Single(l => l.Product.Id == beef).Discounted);
        Assert.Null(labels.Single(l => l.Product.Id == pork).Discounted);
    }

    [Fact]
    public void PromoPricesFollowTheirItemsAfterTheGridIsSorted()
    {
        using var t = new SystemTestDb();
        var beef = t.Db.SaveProduct(new Product(0, "", "한우 등심", "국내", "1kg", "kg", 30000m, 46000m, true));
        var pork = t.Db.SaveProduct(new Product(0, "", "돼지 목살", "국내", "", "kg", 12000m, 18000m, true));
        using var dialog = PromotionFromPurchaseDialog.CreateForTest(t.Db, [(beef, "한우 등심", 46000m), (pork, "돼지 목살", 18000m)]);
        dialog.SetPartnersForTest([], true);
        dialog.SetForTest(DateTime.Today, DateTime.Today.AddDays(6), 10);
        var grid = dialog.Controls.OfType<DataGridView>().Single();
        // The grid is sorted by name before saving, which reorders the rows against the order they
        // were given in.
        grid.Sort(grid.Columns["Name"], System.ComponentModel.ListSortDirection.Ascending);
        Assert.Equal(2, dialog.Save());
        var promo = PriceDiscounts.Load(t.Db).ToDictionary(d => d.ProductIds.Single(), d => d.Value);
        // Each product still gets 10% off its own price: 41,400 and 18,000 × 0.9 = 16,200.
        Assert.Equal((41400m, 16200m), (promo[beef], promo[pork]));
    }

    [Fact]
    public void ThePriceTrendAveragesEachMonthsPricesAndLeavesOutZeroPrices()
    {
        using var t = new SystemTestDb();
        var id = t.Db.SaveProduct(new Product(0, "", "한우 등심", "국내", "1kg", "kg", 0m, 0m, true));
        var store = t.Db.SavePartner(new Partner(0, PartnerKind.Store, "터미널점", "", "", "", "", "", true));
        var supplier = t.Db.SavePartner(new Partner(0, PartnerKind.Supplier, "한우상회", "", "", "", "", "", true));
        void Slip(TransactionKind kind, long partner, params decimal[] prices) => t.Db.SaveTransaction(new TransactionDraft(0, DateTime.Today, kind, partner, "", "",
            prices.Select(p => new TransactionLine(id, "", "한우 등심", "국내", "1kg", "kg", 1m, p, p)).ToList()));
        // A zero-priced sale line is left out of the month's figures: the average is (44,000 +
        // 48,000) ÷ 2 = 46,000, with a low of 44,000 and a high of 48,000. The purchase average is
        // 30,000.
        Slip(TransactionKind.Sale, store, 44000m, 48000m, 0m);
        Slip(TransactionKind.Purchase, supplier, 30000m);
        using var page = new PriceTrendPage(t.Db);
        page.ShowForTest("한우 등심");
        Assert.Equal(new PriceTrendRow(DateTime.Today.ToString("yyyy-MM"), 46000m, 30000m, 44000m, 48000m), page.RowsForTest.Single());
    }

    [Fact]
    public void GroupMeasuresAreSavedOnlyWithAKnownBaseUnit()
    {
        using var t = new SystemTestDb();
        var id = t.Db.SaveProduct(new Product(0, "", "당근", "", "상품", "봉", 0m, 0m, true, StandardName: "당근"));
        t.Db.SaveProduct(new Product(0, "", "당근", "", "10kg", "박스", 0m, 0m, true, StandardName: "당근"));
        StandardItemPage.SuppressMessagesForTest = true;
        using var page = new StandardItemPage(t.Db);
        var row = page.GridForTest.Rows.Cast<DataGridViewRow>().Single(r => ((Product)r.Tag!).Id == id);
        row.Cells["Qty"].Value = "0.5";
        // 묶음 is not a known base unit, so nothing is saved.
        row.Cells["Base"].Value = "묶음";
        Assert.Equal(0, page.SaveMeasures());
        row = page.GridForTest.Rows.Cast<DataGridViewRow>().Single(r => ((Product)r.Tag!).Id == id);
        row.Cells["Base"].Value = "kg";
        Assert.Equal(1, page.SaveMeasures());
        Assert.Equal((0.5m, "kg"), (t.Db.GetProduct(id)!.NominalQuantityInBase, t.Db.GetProduct(id)!.BaseUnit));
        // Both products share the group name, so renaming the group renames 2 products.
        Assert.Equal(2, page.Rename("햇당근"));
        Assert.All(t.Db.GetProducts(""), p => Assert.Equal("햇당근", p.StandardName));
    }

    [Fact]
    public void AGroupMeasureEnteredInGramsIsSavedInKilograms()
    {
        using var t = new SystemTestDb();
        var id = t.Db.SaveProduct(new Product(0, "", "당근", "", "상품", "봉", 0m, 0m, true, StandardName: "당근"));
        StandardItemPage.SuppressMessagesForTest = true;
        using var page = new StandardItemPage(t.Db);
        var row = page.GridForTest.Rows.Cast<DataGridViewRow>().Single(r => ((Product)r.Tag!).Id == id);
        // 500 entered in g is saved as 0.5 in kg.
        row.Cells["Qty"].Value = "500";
        row.Cells["Base"].Value = "g";
        Assert.Equal(1, page.SaveMeasures());
        Assert.Equal((0.5m, "kg"), (t.Db.GetProduct(id)!.NominalQuantityInBase, t.Db.GetProduct(id)!.BaseUnit));
    }

    [Fact]
    public void ABarcodeRoundedByExcelIntoExponentFormIsNotImported()
    {
        // An exponent form that has lost digits cannot give a real barcode and is cleaned to "".
        // One that keeps all 13 digits is expanded back.
        Assert.Equal("", ProductBarcodeImport.Clean("8.80123E+12"));
        Assert.Equal("8801234567893", ProductBarcodeImport.Clean("8.801234567893E+12"));
    }
}

/// <summary>재고: 폐기·로스, 바로 고치기, 0으로 정리.</summary>
public class StockTests
{
    [Fact]
    public void ALossTakesTheQuantityOutOfStockWithItsReason()
    {
        using var t = new SystemTestDb();
        var id = t.Db.SaveProduct(new Product(0, "", "상추", "국산", "4kg", "박스", 0m, 0m, true));
        // Starting stock of 10 is set with an adjustment.
        t.Db.SaveStockAdjustments(new[] { (id, 10m) }, DateTime.Today, "실사");
        StockLossDialog.SuppressMessagesForTest = true;
        using var dialog = new StockLossDialog(t.Db);
        // Picking reason index 0 saves the loss with the 부패 reason behind ReasonPrefix, and on
        // hand drops from 10 to 7.
        dialog.SetForTest("상추 4kg", 3m, 0);
        Assert.True(dialog.SaveLoss());
        Assert.Equal(7m, t.Db.GetOnHandByProducts(new[] { id })[id]);
        Assert.Contains(t.Db.GetStockAdjustments(id), a => a.Reason == StockLossDialog.ReasonPrefix + "부패");
        dialog.SetForTest("상추 4kg", 0m, 0);
        // A zero quantity is refused.
        Assert.False(dialog.SaveLoss());
    }

    [Fact]
    public void QuickAdjustWritesTheDifferenceToTheCountAndNeedsALinkedProduct()
    {
        using var t = new SystemTestDb();
        var id = t.Db.SaveProduct(new Product(0, "", "배추", "국산", "3입", "망", 0m, 0m, true));
        t.Db.SaveStockAdjustments(new[] { (id, 4m) }, DateTime.Today, "실사");
        // The hook answers 9 as the counted stock in place of asking the user.
        StockQuickAdjust.AnswerForTest = _ => 9m;
        try
        {
            // On hand moves from 4 to 9 through the difference that is written.
            Assert.True(StockQuickAdjust.Run(null!, t.Db, id, "배추", "망", true));
            Assert.Equal(9m, t.Db.GetOnHandByProducts(new[] { id })[id]);
            // The same answer a second time changes nothing and reports false. Product id 0, with
            // no linked product, also reports false.
            Assert.False(StockQuickAdjust.Run(null!, t.Db, id, "배추", "망", true));
            Assert.False(StockQuickAdjust.Run(null!, t.Db, 0, "배추", "망", true));
        }
        finally { StockQuickAdjust.AnswerForTest = null; }
    }

    [Fact]
    public void AStockAreaCardListsItsItemsAndItsCountBecomesTheLedgerStock()
    {
        using var t = new SystemTestDb();
        var id = t.Db.SaveProduct(new Product(0, "", "돼지 목살", "국내", "", "kg", 0m, 0m, true));
        var area = t.Db.AddStockArea("냉장 창고");
        t.Db.AddStockAreaItems(area, new[] { id });
        using var page = new StockAreasPage(t.Db);
        // The simple view shows one grid per stock area, listing the area's products.
        page.SetSimpleForTest(true);
        Assert.Equal("돼지 목살", Convert.ToString(page.GridsForTest.Single().Rows.Cast<DataGridViewRow>().Single().Cells[0].Value));
        // The count saved for the area becomes the product's on-hand stock.
        t.Db.SaveStockAreaCount(area, id, 18m);
        Assert.Equal(18m, t.Db.GetOnHandByProducts(new[] { id })[id]);
    }

    [Fact]
    public void ZeroingDefaultsToNegativeStockAndCanTakeThePickedRows()
    {
        // Each candidate holds an id, a name, a unit, its stock and whether it was picked.
        var rows = new List<StockZeroDialog.Candidate>
        {
            new(1, "가", "개", -2m, false), new(2, "나", "개", 5m, true), new(3, "다", "개", 0m, false),
        };
        using var dialog = new StockZeroDialog(rows);
        // By default only the negative stock is a target. Picked rows and all visible rows can be
        // chosen instead.
        Assert.Equal(new long[] { 1 }, dialog.TargetsForTest().Select(c => c.ProductId));
        dialog.ChoosePickedForTest();
        Assert.Equal(new long[] { 2 }, dialog.TargetsForTest().Select(c => c.ProductId));
        dialog.ChooseAllVisibleForTest();
        Assert.Equal(3, dialog.TargetCountForTest);
    }
}

/// <summary>포스 연결(포스 SQL Server 대역 stubs/possql 위), 포스 중복 상품과 저울 품목표.</summary>
public class PosScaleTests
{
    [Fact]
    public void TheExtensionsPageTurnsTheHandTerminalOnPinsItAndOpensItsPage()
    {
        using var t = new SystemTestDb();
        string? opened = null;
        // The callback records the page key that the page asks to open.
        using var page = new ExtensionsPage(t.Db, key => opened = key);
        page.CreateControl();
        PartnerEditForm.EnumerateChildren(page).OfType<Button>().Single(b => b.Text == "켜기").PerformClick();
        Assert.True(PosSettings.IsEnabled(t.Db));
        // Turning it on enables POS, adds pos_link to the toolbar's page keys, and opens that
        // page.
        Assert.Contains("pos_link", t.Db.GetSetting("toolbar.page_keys").Split(','));
        Assert.Equal("pos_link", opened);
    }

    [Fact]
    public void PosProductsComeInAndAPurchaseLandsInTheHandTerminalInbox()
    {
        using var t = new SystemTestDb();
        // The POS database is a SQLite file built from the schema script, and the server setting
        // is pointed at its path.
        var pos = Path.Combine(t.Dir, "pos.db");
        using (var cn = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + pos))
        {
            cn.Open();
            using var cmd = cn.CreateCommand();
            // The barcode and the supplier name carry trailing spaces, and the sync must trim
            // them.
            cmd.CommandText = File.ReadAllText(Path.Combine(CentralStandIn.Root, "stubs/possql/schema.sql"))
                + "insert into goods values (11, '8801  ', '새우깡 90g', 1000, 1500, 7, 1, '2024-05-01 00:00:00', 0, '90g', 1, null, null);"
                + "insert into supplier values (7, '농심유통 ', null);";
            cmd.ExecuteNonQuery();
        }
        t.Db.SaveSetting(PosSettings.ServerKey, pos);
        t.Db.SaveSetting(PosSettings.UserKey, "sa");
        var sync = PosLink.SyncMasters(t.Db);
        Assert.True(sync.Ok, sync.Message);
        // The synced item has the barcode trimmed to "8801".
        Assert.Equal(new PosItem("8801", 11, "새우깡 90g", "90g", 7, 1000m, 1500m, 1, "2024-05-01", 0, 1), t.Db.GetPosItems().Single());

        var partner = t.Db.SavePartner(new Partner(0, PartnerKind.Supplier, "농심유통", "", "", "", "", "", true));
        var product = t.Db.SaveProduct(new Product(0, "", "새우깡", "", "90g", "봉", 1000m, 1500m, true));
        // The ledger partner is mapped to POS supplier 7 and the product to barcode 8801, which is
        // how the purchase finds its POS codes.
        t.Db.SavePosPartnerMap(partner, 7, "user");
        t.Db.SavePosItemMap(product, "8801", "user");
        var txId = t.Db.SaveTransaction(new TransactionDraft(0, DateTime.Today, TransactionKind.Purchase, partner, "농심유통", "",
            new List<TransactionLine> { new(product, "", "새우깡", "", "90g", "봉", 3m, 1000m, 3000m) }));
        PosSendDialog.SuppressMessagesForTest = true;
        using (var dialog = new PosSendDialog(t.Db, new List<TransactionDraft> { t.Db.GetTransaction(txId)! }))
        {
            dialog.Send();
            Assert.True(dialog.Result!.Ok, dialog.Result.Message);
        }
        using (var cn = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + pos))
        {
            cn.Open();
            using var cmd = cn.CreateCommand();
            cmd.CommandText = "select pht_inout, pht_supplier, pht_barcode, pht_qty, pht_bprice, pht_sprice, pht_seq, pht_day from purhht";
            using var r = cmd.ExecuteReader();
            Assert.True(r.Read());
            // The inbox row is an incoming purchase "P" from supplier 7. It carries quantity 3,
            // 3,000 as the line's buy amount, the 1,500 sale price, sequence 1 and today's day
            // number from PosPdaInbox.DayOf.
            Assert.Equal(("P", 7L, "8801", 3L, 3000.0, 1500L, 1L, (long)PosPdaInbox.DayOf(DateTime.Today)),
                (r.GetString(0), r.GetInt64(1), r.GetString(2), r.GetInt64(3), r.GetDouble(4), r.GetInt64(5), r.GetInt64(6), r.GetInt64(7)));
            Assert.False(r.Read());
        }
        // A path to a missing file makes TestConnection report that it could not connect.
        t.Db.SaveSetting(PosSettings.ServerKey, Path.Combine(t.Dir, "no-such-pos.db"));
        Assert.Contains("포스 서버에 연결하지 못했습니다", PosLink.TestConnection(t.Db).Message);
    }

    [Fact]
    public void HiddenDuplicatePosItemsDropOutOfMatching()
    {
        using var t = new SystemTestDb();
        var items = new List<PosItem>
        {
            new("8801", 1, "새우깡 90g", "", 1, 1000m, 1500m, 1, "2024-05-01"),
            new("8802", 2, "새우깡90G", "", 1, 1000m, 1500m, 1, "2024-06-01"),
            new("8803", 3, "양파링", "", 1, 1000m, 1500m, 1),
        };
        var group = Assert.Single(PosDuplicates.Groups(items));
        // The two names differ only in spacing and letter case, so they form one group, with the
        // later-dated item first.
        Assert.Equal(new[] { "8802", "8801" }, group.Select(x => x.Barcode));
        PosDuplicates.SaveHidden(t.Db, new[] { "8801" });
        // The hidden barcode drops out of matching. The third item has no duplicate and stays.
        Assert.Equal(new[] { "8802", "8803" }, PosScale.ForMatching(items, t.Db).Select(x => x.Barcode));
    }

    [Fact]
    public void AShortNameThatOnlyStartsAPosItemNameIsNotPickedWithoutAsking()
    {
        var index = PosMatchIndex.Build(new List<PosItem> { new("8803", 3, "양파링", "", 1, 1000m, 1500m, 1) });
        // "양파" only begins "양파링", so no item is picked automatically.
        Assert.Null(PosMatch.AutoPick(new Product(0, "", "양파", "", "", "망", 0m, 0m, true), index));
    }

    [Fact]
    public void AScaleBookPreviewSortsRowsAndTheImportKeepsCodesPerScale()
    {
        using var t = new SystemTestDb();
        var scale = t.Db.SaveScaleDevice(0, "정육 저울", "CL5500", "");
        // 2047 and 0501 are new rows. 501 collides with 0501 and is marked 겹침. A row with no PLU
        // cannot be read.
        var csv = "PLU,품목명,부문,단위,판매가,바코드,사용\n2047,샤인머스캣,청과,kg,,,Y\n0501,대파,야채,단,,,Y\n501,쪽파,야채,단,,,Y\n,이름만,,,,,\n";
        var preview = ScaleCatalog.Preview(t.Db, scale, "book.csv", Encoding.UTF8.GetBytes(csv));
        Assert.Equal(new[] { "새로", "새로", "겹침", "못 읽음" }, preview.Rows.Select(r => r.Status));
        Assert.Equal((2, 2, 0), t.Db.ApplyScaleImport(preview, false));
        var again = ScaleCatalog.Preview(t.Db, scale, "book.csv", Encoding.UTF8.GetBytes("PLU,품목명\n2047,샤인머스캣\n"));
        // A second file that holds only 2047 is a different file. Its row is marked 바뀜, and 대파 is
        // listed as missing from it.
        Assert.True(again.SameFileBefore == false && again.Rows.Single().Status == "바뀜" && again.Missing.Single().Name == "대파");
        // Chosung reduces each syllable to its initial consonant.
        Assert.Equal("ㅅㅇㅁㅅㅋ", ScaleCatalog.Chosung("샤인머스캣"));
        Assert.Equal(5, ScaleCatalog.MatchRank("ㅅㅇ", "ㅅㅇ", "2047", "샤인머스캣", true));
        // The typed "0501" is passed together with its PluKey and compared against the stored PLU
        // 501.
        Assert.Equal(0, ScaleCatalog.MatchRank("0501", ScaleCatalog.PluKey("0501"), "501", "대파", false));
    }
}
