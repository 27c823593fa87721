using System.Text.Json;

namespace JalvaTec.Tests;

/// <summary>주문: 매출 입력, 매출 수신함·고객 주문함, 주문 링크·카톡 주문번호, 배송, 거래처 명세서 주고받기, 휴·폐업 감시, 공동구매, 주문장, 파레트, 고객 관리, 견적서.</summary>
[Collection("orders")]
public class OrdersTests
{
    /// <summary>
    /// Read once when the class is first used, so every test and every date in the JSON bodies
    /// below share this one date.
    /// </summary>
    private static readonly DateTime Today = DateTime.Today;

    /// <summary>
    /// Adds an active store-kind partner with id 0 and an optional business number. It returns the
    /// new partner id, which tests compare against PartnerId and StoreId.
    /// </summary>
    private static long Store(AppDb db, string name, string biz = "") =>
        db.SavePartner(new Partner(0, PartnerKind.Store, name, biz, "", "", "", "", true));

    /// <summary>
    /// Adds an active product priced at salePrice and returns its id. Expected amounts in the tests
    /// come from this price, e.g. 3 망 × 12000 = 36000.
    /// </summary>
    private static long Product(AppDb db, string name, string unit, decimal salePrice) =>
        db.SaveProduct(new Product(0, "", name, "국산", "", unit, 0m, salePrice, true));

    // ── 매출 입력 ──

    [Fact]
    public void OrderInputTurnsPastedTextIntoASavedSaleAndDeliveryOrder()
    {
        // Disposing the test db at the end of the test cleans up its ledger.
        using var t = new SystemTestDb();
        var store = Store(t.Db, "한빛식당");
        var onion = Product(t.Db, "양파", "망", 12000m);
        // Static switch that stops the page from raising prompts. It stays on for later tests in
        // the class.
        OrderInputPage.SuppressPromptsForTest = true;
        using var page = new OrderInputPage(t.Db, _ => { });
        // CreateControl builds the page's controls without showing a window, so the ForTest
        // methods can drive it.
        page.CreateControl();
        page.SelectStoreForTest(store);
        // The pasted line must be matched to the onion product in row 0, with quantity 3 taken
        // from "3망".
        page.PasteTextForTest("양파 3망");
        Assert.Equal(onion, page.ProductIdAtForTest(0));
        // One save yields one sale entry in the last 7 days and one delivery order for the same
        // item and quantity: 3 × 12000 = 36000.
        page.SaveOrderForTest();
        var entry = t.Db.GetRecentEntries(TransactionKind.Sale, 7).Single();
        var sale = t.Db.GetTransaction(entry.TransactionId)!;
        Assert.Equal(store, sale.PartnerId);
        Assert.Equal((3m, 36000m), (sale.Lines.Single().Quantity, sale.Lines.Single().Amount));
        // The window runs from yesterday to a week ahead, so today's delivery order falls inside
        // it.
        Assert.Single(t.Db.GetDeliveryOrders(Today.AddDays(-1), Today.AddDays(7)), r => r.ProductName == "양파" && r.Quantity == 3m);
    }

    /// <summary>
    /// The blank line yields no item. "대파2단" splits even without a space, and a quantity in
    /// brackets, "(2)", is read as 2.
    /// </summary>
    [Fact]
    public void OrderTextParserReadsOneItemPerLineAndSkipsPricedReceipts()
    {
        var items = OrderTextParser.Parse("양파 3망\n대파2단\n\n깐마늘 (2)");
        Assert.Equal(new[] { ("양파", 3m), ("대파", 2m), ("깐마늘", 2m) }, items.Select(i => (i.Name, i.Qty)));
        // The unit word after the number is kept separately from the name.
        Assert.Equal("망", items[0].Unit);
        // 단가가 붙은 줄이 둘 이상이면 주문이 아니라 영수증으로 보고 읽지 않는다.
        Assert.Empty(OrderTextParser.Parse("양파 3망 12,000원\n대파 2단 5,000원"));
    }

    [Fact]
    public void AWholeNumberWithAFractionSignIsReadAsOneQuantity()
    {
        // A whole number followed by a fraction sign forms one value: 1 plus ½ gives 1.5.
        var item = Assert.Single(OrderTextParser.Parse("양파 1½망"));
        Assert.Equal(("양파", 1.5m), (item.Name, item.Qty));
    }

    [Fact]
    public void AlternatingBarcodeAndNameLinesPairEachNameWithItsOwnBarcode()
    {
        // Each barcode line is joined to the name line after it with a space, so two pairs become
        // two lines.
        Assert.Equal("8801234567890 양파\n8801234567891 대파",
            PastedTextPrep.MergeBarcodeGroups("8801234567890\n양파\n8801234567891\n대파"));
    }

    [Fact]
    public void OrderRevisionSendsOnlyTheIncreaseAndFlagsADecrease()
    {
        // Every line costs 1000 per unit, so an amount is just quantity × 1000.
        GeminiScanLine Line(string name, decimal qty) => new() { Name = name, Unit = "개", Quantity = qty, UnitPrice = 1000m };
        // The base order is 사과 2 and 배 1. Compute measures each revised quantity against these
        // totals.
        var baseQty = OrderRevision.Totals([Line("사과", 2m), Line("배", 1m)]);
        // 사과 goes from 2 to 5, so only the increase of 3 is sent, at 3 × 1000 = 3000. 배 is
        // unchanged and drops out, which is why Lines has a single entry.
        var more = OrderRevision.Compute([Line("사과", 5m), Line("배", 1m)], baseQty);
        Assert.True(more.DeltaOnly);
        Assert.Equal(("사과", 3m, 3000m), (more.Lines.Single().Name, more.Lines.Single().Quantity, more.Lines.Single().Amount));
        // A drop from 2 to 1 is not sent as a negative line. It sets Decreased, and the summary
        // records "사과 2→1".
        var less = OrderRevision.Compute([Line("사과", 1m), Line("배", 1m)], baseQty);
        Assert.True(less.Decreased);
        Assert.Contains("사과 2→1", less.Summary);
    }

    // ── 매출 수신함 · 고객 주문함 · 주문 링크 ──

    [Fact]
    public void CustomerOrderLinkOrderReachesTheInboxAndIsHandedToSaleEntryOnce()
    {
        using var central = new OrdersCentral();
        var (db, store, onion, link) = LinkedShop(central);
        // The first upload for this store creates a new link rather than reusing one.
        Assert.False(link.Reused);
        var linkId = link.OrderId;

        // A wrong PIN is refused, and the response body carries "bad_pin".
        var wrong = central.Post("/j/o/" + linkId, $$"""{"pin":"0000x","lines":[]}""");
        Assert.Contains("bad_pin", wrong);
        // Places a real order on the link: the correct PIN, today's delivery date, one line keyed
        // by the onion's product id with qty 4, and a memo.
        central.Post("/j/o/" + linkId, $$"""{"pin":"{{link.Pin}}","delivery_date":"{{Today:yyyy-MM-dd}}","lines":[{"k":"{{onion}}","qty":4}],"memo":"아침에"}""");
        // The first poll imports the one order and the second imports nothing, so polling never
        // duplicates an order.
        Assert.Equal(1, StoreOrderLink.PollOnceAsync(db).GetAwaiter().GetResult());
        Assert.Equal(0, StoreOrderLink.PollOnceAsync(db).GetAwaiter().GetResult());

        // The waiting order text lists "name (qty)" and appends the memo after the "※ 전할 말:"
        // prefix.
        var waiting = CustomerOrderInboxPage.Waiting(db).Single();
        Assert.Contains("양파 (4)", waiting.OrderJson);
        Assert.Contains("※ 전할 말: 아침에", waiting.OrderJson);
        // The inbox row in the New view is tied back to the store that owns the link.
        var row = OrderInbox.Load(db, 7).Single(r => r.View == OrderInboxView.New);
        Assert.Equal(store, row.StoreId);

        // A hand-off fills the static AiInboxHandoff fields that sale entry reads. The test clears
        // the text afterwards so later tests do not pick it up.
        Assert.NotNull(OrderInbox.HandOff(db, row.Pending!.Orders.Single()));
        Assert.Equal(store, AiInboxHandoff.PendingSaleStoreId);
        Assert.Contains("양파 (4)", AiInboxHandoff.PendingSaleText);
        AiInboxHandoff.PendingSaleText = null;
        // After a hand-off the order leaves the waiting list, and a second hand-off of the same
        // order returns null.
        Assert.Empty(CustomerOrderInboxPage.Waiting(db));
        Assert.Null(OrderInbox.HandOff(db, row.Pending.Orders.Single()));

        // 같은 링크의 주문서 그림(QR)도 주문함에 들어오고, 같은 그림은 두 번 들지 않는다.
        var qr = $$"""BJO1{"j":"{{linkId}}","d":"{{Today:yyyy-MM-dd}}","l":[["{{onion}}",2],["999",1]]}""";
        // After the BJO1 prefix the QR text is JSON: link id in j, date in d, and [product id,
        // qty] pairs in l. Id 999 matches no product and is shown as "품목번호 999(못 찾음)" instead of
        // being dropped.
        Assert.True(StoreOrderQr.ImportText(db, qr).Ok);
        Assert.Contains("품목번호 999(못 찾음)", CustomerOrderInboxPage.Waiting(db).Single().OrderJson);
        // Importing the same QR text again fails, so one picture gives one inbox order.
        Assert.False(StoreOrderQr.ImportText(db, qr).Ok);
    }

    /// <summary>한빛식당에 양파(채소)를 보이는 고객 주문 링크를 올린 장부.</summary>
    private static (AppDb Db, long Store, long Onion, PoLinkResult Link) LinkedShop(OrdersCentral central)
    {
        var db = central.Ledger("바로상회", "1112233333");
        var store = Store(db, "한빛식당");
        var onion = Product(db, "양파", "망", 12000m);
        db.AddCoStores([store]);
        db.ReplaceCoItems(store, [(onion, "채소")]);
        StoreOrderLink.SetConsent(db, true);
        var link = StoreOrderLink.UploadAsync(db, db.GetPartner(store)!).GetAwaiter().GetResult();
        return (db, store, onion, link);
    }

    /// <summary>
    /// Marks are keyed by order key and record who marked them.
    /// </summary>
    [Fact]
    public void OrderSeenMarksSurviveAndCanBeCleared()
    {
        using var t = new SystemTestDb();
        t.Db.MarkOrdersSeen(["s1", "c2"], "계산대");
        t.Db.MarkOrdersSeen(["s1"], "사무실");
        var seen = t.Db.GetOrderSeen();
        // s1 was marked twice and keeps the first marker, "계산대", not the later "사무실".
        Assert.Equal("계산대", seen["s1"].By);
        // Clearing removes only the listed keys, so c2 survives.
        t.Db.ClearOrdersSeen(["s1"]);
        Assert.Equal(new[] { "c2" }, t.Db.GetOrderSeen().Keys);
    }

    [Fact]
    public void KakaoMessageWithAnOrderNumberFillsSaleEntryFromTheCustomerOrder()
    {
        // The order is posted straight to the link. Its order_id from the response is the number
        // later quoted in the pasted message.
        using var central = new OrdersCentral();
        var (db, store, onion, link) = LinkedShop(central);
        using var sent = JsonDocument.Parse(central.Post("/j/o/" + link.OrderId, $$"""{"pin":"{{link.Pin}}","delivery_date":"{{Today:yyyy-MM-dd}}","lines":[{"k":"{{onion}}","qty":4}]}"""));
        var orderNo = sent.RootElement.GetProperty("order_id").GetString()!;
        OrderInputPage.SuppressPromptsForTest = true;
        // The confirm hook answers yes, so the found order is applied without a dialog. It is set
        // back to null at the end of the test.
        OrderInputPage.BaroOrderConfirmForTest = _ => true;
        using var page = new OrderInputPage(db, _ => { });
        page.CreateControl();
        // 주문함에 아직 없으면 링크 서버를 한 번 받아 와서 찾는다.
        page.PasteIncomingOrder($"한빛식당 주문입니다\n양파 4\n🔢 바로장부 주문번호 {orderNo.ToUpperInvariant()}");
        // The number was pasted in upper case and was still found, and "넣음" records that it was
        // applied. The order then leaves the waiting list.
        Assert.Equal("넣음", page.LastBaroOrderNoteForTest);
        Assert.Equal(onion, page.ProductIdAtForTest(0));
        Assert.Empty(CustomerOrderInboxPage.Waiting(db));
        // For a number that matches nothing, the paste-choice hook answers No, and the note
        // becomes "못 찾음".
        page.PasteChoiceForTest = _ => DialogResult.No;
        page.PasteIncomingOrder("🔢 바로장부 주문번호 0123456789ab");
        Assert.Equal("못 찾음", page.LastBaroOrderNoteForTest);
        OrderInputPage.BaroOrderConfirmForTest = null;
    }

    [Fact]
    public void AnOrderNumberFindsItsOwnOrderAndNotANewerOneItIsThePrefixOf()
    {
        // Two orders for the same store whose numbers share a prefix. The second number extends
        // the first.
        using var t = new SystemTestDb();
        var store = Store(t.Db, "한빛식당");
        var own = t.Db.SaveCustomerOrder(store, "한빛식당", Today, "주문 링크", "", "양파 4\n※ 주문 번호 C1a2b3c4d");
        t.Db.SaveCustomerOrder(store, "한빛식당", Today, "주문 링크", "", "대파 2\n※ 주문 번호 C1a2b3c4d5e6f");
        // A lookup in lower case returns the order whose number matches exactly, not the newer
        // order whose longer number merely starts with it.
        Assert.Equal(own, t.Db.FindCustomerOrderByCoOrderId("c1a2b3c4d")?.id);
    }

    // ── 배송 ──

    [Fact]
    public void DeliveryPhoneRecordBecomesASaleSlipAndHoldsDamagedReturns()
    {
        using var central = new OrdersCentral();
        var db = central.Ledger("바로상회", "1112233333");
        var store = Store(db, "한빛식당");
        var onion = Product(db, "양파", "망", 12000m);
        // Issuing a driver link yields a six-character PIN.
        var staff = DeliveryLink.IssueAsync(db, new DeliveryStaff("s1", "김기사", "", "", "", 0)).GetAwaiter().GetResult();
        Assert.Equal(6, staff.Pin.Length);
        // The driver's phone reports 5 delivered and 1 returned (qty -1, reason 파손), both at
        // 12000.
        central.Post("/d/m/done", $$"""{"pin":"{{staff.Pin}}","pid":"{{store}}","store_label":"한빛식당","day":"{{Today:yyyy-MM-dd}}","items":[{"k":"{{onion}}","qty":5,"price":12000},{"k":"{{onion}}","qty":-1,"price":12000,"why":"파손"}]}""");
        // One sync turns the one record into one slip.
        Assert.Equal(1, DeliveryLink.SyncOnceAsync(db, true).GetAwaiter().GetResult());

        var rec = db.GetDeliveryRecords(Today).Single();
        // Status "전표" means the record became a sale. Its total is the net quantity, (5 - 1) ×
        // 12000 = 48000.
        Assert.Equal("전표", rec.Status);
        var sale = db.GetTransaction(rec.TxId)!;
        Assert.Equal(4m * 12000m, sale.Lines.Sum(l => l.Amount));
        // The damaged unit is held as a return on this record, with a positive quantity of 1.
        Assert.Equal((onion, 1m), (db.GetReturnHolds(rec.Id).Single().Pid, db.GetReturnHolds(rec.Id).Single().Qty));
        // 같은 판은 다시 받지 않는다.
        Assert.Equal(0, DeliveryLink.SyncOnceAsync(db, true).GetAwaiter().GetResult());
    }

    [Fact]
    public void DeliveryOfAnUnknownItemIsMarkedForChecking()
    {
        using var t = new SystemTestDb();
        var store = Store(t.Db, "한빛식당");
        // A record whose only line names product 999, which does not exist, with a barcode and a
        // display name.
        var rec = new DeliveryRecord("d1", "s1", "김기사", Today, store, "한빛식당", """[{"k":"999","bc":"8801234567890","name":"모르는 것","qty":2}]""",
            "", false, DateTime.Now, 1, false, 0, 0, "", "", "");
        // No sale is made: the status is "확인 필요", the note names the unknown item, and TxId stays
        // 0.
        var made = DeliveryLink.MakeSlip(t.Db, rec);
        Assert.Equal("확인 필요", made.Status);
        Assert.Contains("모르는 품목 모르는 것", made.Note);
        Assert.Equal(0, made.TxId);
    }

    // ── 거래처 명세서 주고받기 ──

    [Fact]
    public void StatementPrintedBySellerArrivesAtTheBuyerAndARevisionReplacesTheUnsavedItem()
    {
        using var central = new OrdersCentral();
        // With the loop off, the statement exchange advances only when CycleAsync is called. The
        // render hook stands in one blank page for the printed statement.
        TradeLink.LoopDisabledForTest = true;
        TradeLink.PagesRendererForTest = (_, _) => new TradeLink.StatementPages([new Bitmap(120, 160)], false, "");
        TradeLink.Register();
        var seller = central.Ledger("바로상회", "1112233333");
        var buyer = central.Ledger("한빛식당", "4445566666");
        foreach (var db in new[] { seller, buyer })
        {
            central.Post("/x/_test/enroll", $$"""{"install_id":"{{CentralPublisher.InstallId(db)}}"}""");
            db.SaveSetting(TradeLink.ConsentKey, TradeLink.PilotVersion);
            TradeLink.RefreshStateAsync(db).GetAwaiter().GetResult();
            TradeLink.TurnOnAsync(db).GetAwaiter().GetResult();
            Assert.True(TradeLink.Active(db));
        }
        // The seller holds the buyer as a store and the buyer holds the seller as a supplier, each
        // under the other's business number. That match lets the buyer's side allow the sender on
        // its own.
        var toBuyer = Store(seller, "한빛식당", "444-55-66666");
        buyer.SavePartner(new Partner(0, PartnerKind.Supplier, "바로상회", "111-22-33333", "", "", "", "", true));
        var onion = Product(seller, "양파", "망", 12000m);
        var txId = seller.SaveTransaction(new TransactionDraft(0, Today, TransactionKind.Sale, toBuyer, "한빛식당", "",
            [new TransactionLine(onion, "", "양파", "국산", "", "망", 3m, 12000m, 36000m)]));

        // Queuing one sale as a statement must succeed. On failure the message is shown in the
        // assertion.
        var queued = TradeLink.QueueStatement(seller, txId, true, null, TradeIssue.Choice.None);
        Assert.True(queued.Ok, queued.Message);
        TradeLink.CycleAsync(seller).GetAwaiter().GetResult();
        // After the seller's cycle the outbox entry is uploaded but not yet received, so its
        // status is "pending".
        Assert.Equal("pending", seller.GetXdocOutboxByTx(txId)!.Status);
        // 받는 쪽은 거래처 장부에 있는 보낸 곳을 스스로 허락하고 가져온다.
        TradeLink.ResetAutoAllowForTest();
        TradeLink.CycleAsync(buyer).GetAwaiter().GetResult();
        // The buyer's cycle adds one purchase scan item marked as a received statement, 3 × 12000
        // = 36000 from the seller.
        var item = buyer.GetAutoScanItemsForList("purchase", Today).Single(TradeLink.IsXdocScan);
        Assert.Equal((36000m, "바로상회"), (item.TotalAmount, item.PartnerName));

        // 보낸 곳이 전표를 고치면 새 판이 가고, 저장 전인 검수함 항목은 새 내용으로 바뀐다.
        seller.SaveTransaction(seller.GetTransaction(txId)! with { Lines = [new TransactionLine(onion, "", "양파", "국산", "", "망", 5m, 12000m, 60000m)] });
        // Saving the edited sale queues revision 2 on the same outbox entry, with no separate
        // queue call.
        Assert.Equal(2, seller.GetXdocOutboxByTx(txId)!.Rev);
        TradeLink.CycleAsync(seller).GetAwaiter().GetResult();
        TradeLink.CycleAsync(buyer).GetAwaiter().GetResult();
        // The unsaved scan item is replaced in place: 5 × 12000 = 60000. Its memo records the
        // revision and the change "양파 수량 3→5".
        var updated = buyer.GetAutoScanItem(item.Id)!;
        Assert.Equal(60000m, updated.TotalAmount);
        Assert.Contains("수정 발행", updated.Memo);
        Assert.Contains("양파 수량 3→5", updated.Memo);
        // One more seller cycle and a status refresh report that the buyer received it
        // ("delivered").
        TradeLink.CycleAsync(seller).GetAwaiter().GetResult();
        TradeLink.RefreshSentStatusAsync(seller).GetAwaiter().GetResult();
        Assert.Equal("delivered", seller.GetXdocOutboxByTx(txId)!.Status);
    }

    [Fact]
    public void StatementToAPartnerWithoutBusinessNumberIsRefused()
    {
        // Our own business number is set, so the partner's number can be checked against it.
        using var t = new SystemTestDb();
        t.Db.SaveSetting("company.business_number", "111-22-33333");
        var store = Store(t.Db, "현금손님");
        var draft = new TransactionDraft(1, Today, TransactionKind.Sale, store, "현금손님", "", [new TransactionLine(0, "", "양파", "", "", "망", 1m, 1000m, 1000m)]);
        // A partner with no business number is refused, and the error names the missing number.
        Assert.Null(TradeLink.BuildStatement(t.Db, draft, out var error));
        Assert.Contains("거래처 사업자번호", error);
        t.Db.SavePartner(t.Db.GetPartner(store)! with { BusinessNumber = "111-22-33333" });
        // Giving the partner our own number is also refused, as the same business.
        Assert.Null(TradeLink.BuildStatement(t.Db, draft, out error));
        Assert.Contains("같은 거래처", error);
    }

    [Fact]
    public void ReceivedPagesAreStackedIntoOneImageAndDroppedFromTheStoredText()
    {
        // Encodes a blank 100-pixel-wide image of the given height as base64 JPEG.
        static string Jpeg(int h)
        {
            using var b = new Bitmap(100, h);
            using var ms = new MemoryStream();
            b.Save(ms, System.Drawing.Imaging.ImageFormat.Jpeg);
            return Convert.ToBase64String(ms.ToArray());
        }
        using var doc = JsonDocument.Parse($$"""{"date":"2025-03-04","pages":["{{Jpeg(50)}}","{{Jpeg(70)}}","not base64"]}""");
        // The entry that is not base64 is skipped, leaving two pages.
        var pages = TradeLink.ReadPages(doc.RootElement)!;
        Assert.Equal(2, pages.Count);
        // The pages are stacked vertically with PageGap between them: 50 + gap + 70 high, saved as
        // .jpg.
        var (bytes, ext) = TradeLink.ReceivedImageFile(pages)!.Value;
        using var stacked = new Bitmap(new MemoryStream(bytes));
        Assert.Equal((".jpg", 50 + TradeLink.PageGap + 70), (ext, stacked.Height));
        // For storage, the pages array is replaced by its page count.
        Assert.Equal("""{"date":"2025-03-04","pages":2}""", TradeLink.WithoutPages(doc.RootElement, 2));
    }

    // ── 휴·폐업 감시 ──

    [Fact]
    public void BusinessStatusCheckFindsClosedPartnersAndDismissHidesThem()
    {
        using var central = new OrdersCentral();
        var db = central.Ledger("바로상회", "1112233333");
        var store = Store(db, "문닫은식당", "222-33-44444");
        Store(db, "여는식당", "555-66-77777");
        central.Post("/pt/biz/_test/set", """{"bizNo":"2223344444","stateCode":"03","closedDate":"20250301"}""");
        central.Post("/pt/biz/_test/set", """{"bizNo":"5556677777","stateCode":"01"}""");
        // A check is due before running and is no longer due the same day after running.
        Assert.True(BizWatch.Due(db, Today));
        BizWatch.RunAsync(db, Today).GetAwaiter().GetResult();
        Assert.False(BizWatch.Due(db, Today));
        var hit = BizWatch.Hits(db).Single();
        // Only the partner given the closing state is a hit. 20250301 is shown as 2025-03-01.
        Assert.Equal(("문닫은식당", "폐업", "2025-03-01"), (hit.Names, hit.Label, hit.ClosedText));
        Assert.Equal(store, BizWatch.Rows(db).Single().Partner.Id);
        // Dismissing by business number hides the hit from the default list, but passing true
        // still includes it.
        BizWatch.Dismiss(db, [hit.Status.BizNo]);
        Assert.Empty(BizWatch.Hits(db));
        Assert.Single(BizWatch.Hits(db, true));
    }

    // ── 공동구매 ──

    [Fact]
    public void GroupBuyInviteeEntersQuantitiesAndTheOrganizerSeesTheTotals()
    {
        using var central = new OrdersCentral();
        var host = central.Ledger("바로상회", "1112233333");
        var guest = central.Ledger("한빛식당", "4445566666");
        // The guest refreshes its trade state before an invitation can reach it.
        TradeLink.RefreshStateAsync(guest).GetAwaiter().GetResult();
        var id = GroupBuy.CreateAsync(host, "딸기 공동구매", "", Today.AddDays(2), Today.AddDays(1).AddHours(18), false,
            [new GbItem(1, "딸기", "2kg", "박스", "국산", 20000m, 1m, "🍓")]).GetAwaiter().GetResult();
        // Inviting by the guest's registered name and business number finds an existing member.
        var invite = GroupBuy.InviteAsync(host, id, "한빛식당", "4445566666", false).GetAwaiter().GetResult();
        Assert.Equal("member", invite.Result);
        Assert.Equal(id, GroupBuy.InvitesAsync(guest).GetAwaiter().GetResult().Single().CampaignId);
        // The guest enters 3 of item 1.
        GroupBuy.EntryAsync(guest, id, [(1, 3m)]).GetAwaiter().GetResult();
        var sheet = GroupBuy.SheetAsync(host, id).GetAwaiter().GetResult();
        // The organizer's sheet totals that item at 3 across 1 store.
        Assert.Equal((3m, 1), (sheet.Totals.Single().Qty, sheet.Totals.Single().Stores));
    }

    [Fact]
    public void AGroupBuyConversionThatFailsHalfwayLeavesNothingAndARetryMakesEachOrderOnce()
    {
        using var t = new SystemTestDb();
        // A closed campaign in which two invitees each want 3 of item 1.
        var campaign = new GbCampaign("gb-1", "딸기 공동구매", "", Today.AddDays(2), Today.AddDays(1), "closed", "", 1);
        GbInvitee Invitee(string id, string label) => new(id, "guest", label, "", false, false, false, [], new() { [1] = 3m }, "");
        var sheet = new GbSheet(campaign, [new GbItem(1, "딸기", "2kg", "박스", "국산", 20000m, 1m, "🍓")],
            [Invitee("a", "한빛식당"), Invitee("b", "두리식당")], [], 2);
        // 두 번째 집의 가매출을 쓰다가 장부가 실패한다.
        Exec(t.Dir, "create trigger gb_fail before insert on draft_transactions when new.partner_name = '두리식당' begin select raise(abort, '디스크 오류'); end");
        // The trigger aborts only the second store's draft insert.
        Assert.ThrowsAny<Exception>(() => GroupBuyConvert.Run(t.Db, sheet));
        // Nothing from the first store remains either: no delivery order and no draft sale.
        Assert.Empty(t.Db.GetDeliveryOrders(Today, Today.AddDays(7)));
        Assert.Equal(0, t.Db.CountDraftTransactions(TransactionKind.Sale));

        Exec(t.Dir, "drop trigger gb_fail");
        // With the trigger dropped, the same sheet converts fully, giving one delivery order and
        // one draft per store.
        Assert.True(GroupBuyConvert.Run(t.Db, sheet).Done);
        Assert.Equal(2, t.Db.GetDeliveryOrders(Today, Today.AddDays(7)).Count);
        Assert.Equal(2, t.Db.CountDraftTransactions(TransactionKind.Sale));
    }

    /// <summary>
    /// Runs raw SQL on its own connection. It reaches the test ledger only because that ledger's
    /// file is barojangbu_cs.db inside dir.
    /// </summary>
    private static void Exec(string dir, string sql)
    {
        using var conn = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + Path.Combine(dir, "barojangbu_cs.db"));
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        cmd.ExecuteNonQuery();
    }

    // ── 발주 ──

    [Fact]
    public void ClosingTheVendorItemsPageWithASupplierSelectedLeavesTheProgramRunning()
    {
        // The test passes if activating and disposing the page with a selected supplier raises no
        // exception.
        using var t = new SystemTestDb();
        var vendor = t.Db.SavePartner(new Partner(0, PartnerKind.Supplier, "농협공판장", "", "", "", "", "", true));
        t.Db.AddPoVendors([vendor]);
        t.Db.ReplacePoVendorItems(vendor, [(Product(t.Db, "양파", "망", 12000m), "")]);
        var page = new PoVendorsPage(t.Db) { Size = new Size(1200, 800) };
        page.CreateControl();
        page.OnActivated();
        page.Dispose();
    }

    [Fact]
    public void PurchaseOrderBoardSendsTheVendorsQuantitiesAsALink()
    {
        using var central = new OrdersCentral();
        var db = central.Ledger("바로상회", "1112233333");
        var vendor = db.SavePartner(new Partner(0, PartnerKind.Supplier, "농협공판장", "", "", "", "", "", true));
        var onion = Product(db, "양파", "망", 12000m);
        db.AddPoVendors([vendor]);
        db.ReplacePoVendorItems(vendor, [(onion, "")]);
        var day = Today.AddDays(1);
        // Tomorrow's purchase-order line asks the vendor for 7 of the onion.
        db.SavePoLine(new PoLine(day, vendor, onion, null, 7m, "", ""));
        PurchaseOrderLink.SetConsent(db, true);
        using var page = new PoBoardPage(db, _ => { }) { Size = new Size(1200, 800) };
        page.CreateControl();
        page.OnActivated();
        // Under Mono the Forms context posts to the thread of an earlier test's controls, which nothing pumps here.
        SynchronizationContext.SetSynchronizationContext(null);
        // Exactly one button whose text contains "발주 보내기" must sit in a FlowLayoutPanel directly
        // on the page.
        page.Controls.OfType<FlowLayoutPanel>().SelectMany(f => f.Controls.OfType<Button>()).Single(b => b.Text.Contains("발주 보내기")).PerformClick();
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // The send finishes asynchronously. Messages are pumped for up to 10 seconds until a sent
        // record appears.
        while (db.GetPoSent(day).Count == 0 && sw.ElapsedMilliseconds < 10000) { Application.DoEvents(); Thread.Sleep(20); }
        var sent = db.GetPoSent(day).Single();
        Assert.Equal(vendor, sent.PartnerId);
        Assert.StartsWith(central.BaseUrl, sent.Link);
    }

    // ── 주문장 · 파레트 · 고객 관리 ──

    [Fact]
    public void DeliveryOrderCornersFollowTheSlipOrderInALongList()
    {
        using var t = new SystemTestDb();
        var store = Store(t.Db, "한빛식당");
        var sale = t.Db.SaveTransaction(new TransactionDraft(0, Today, TransactionKind.Sale, store, "한빛식당", "", new List<TransactionLine>
            { new(0, "", "양파", "국산", "", "망", 3m, 10000m, 30000m, Corner: "1"), new(0, "", "양파", "국산", "", "망", 2m, 10000m, 20000m, Corner: "2") }));
        DeliveryOrderRow Row(string name) => new(0, "한빛식당", Today, name, "", "국산", 1m, "망", "매출입력", "", false, "");
        // The two onion rows are tied to the sale. The 400 rows of 대파 are tied to sale id 0.
        t.Db.AppendDeliveryOrders([Row("양파"), Row("양파")], sale);
        t.Db.AppendDeliveryOrders(Enumerable.Range(0, 400).Select(_ => Row("대파")), 0);
        var onions = t.Db.GetDeliveryOrders(Today, Today, "").Where(r => r.ProductName == "양파").Select(r => r.Id).OrderBy(id => id).ToList();
        var others = t.Db.GetDeliveryOrders(Today, Today, "").Where(r => r.ProductName == "대파").Select(r => r.Id);
        // The later onion order comes first and the earlier one after 400 others.
        var corners = t.Db.GetDeliveryOrderCorners(new[] { onions[1] }.Concat(others).Append(onions[0]));
        // The earlier onion row gets corner "1" and the later one "2", following slip order, not
        // the order of ids in the request.
        Assert.Equal(("1", "2"), (corners[onions[0]], corners[onions[1]]));
    }

    [Fact]
    public void DeliveryOrderPagePrintsTheDayAndMarksItPrinted()
    {
        using var t = new SystemTestDb();
        t.Db.SaveDeliveryOrders([new DeliveryOrderRow(0, "한빛식당", Today, "양파", "", "국산", 3m, "망", "매출입력", "", false, "")]);
        List<(string Dest, DateTime Delivery, List<DeliveryOrderRow> Rows)>? printed = null;
        // The print hook captures the batches instead of printing and reports success. The finally
        // block removes it even if the test fails.
        DeliveryOrderPrint.PrintForTest = b => { printed = b; return true; };
        try
        {
            // Static date the page opens on. It is left set after the test.
            DeliveryOrderPage.ShowDateOnOpen = Today;
            using var page = new DeliveryOrderPage(t.Db);
            page.CreateControl();
            var print = page.Controls.OfType<FlowLayoutPanel>().SelectMany(f => f.Controls.OfType<Button>()).Single(b => b.Text.Contains("인쇄"));
            print.PerformClick();
        }
        finally { DeliveryOrderPrint.PrintForTest = null; }
        // One batch goes to the one destination, and the printed row is flagged IsPrinted.
        Assert.Equal("한빛식당", printed!.Single().Dest);
        Assert.True(t.Db.GetDeliveryOrders(Today, Today).Single().IsPrinted);
    }

    [Fact]
    public void PalletMemosCountAsMovesAndBalances()
    {
        // Company codes are upper-cased, and a code with no number counts as 1: "aju 10 · KPP"
        // gives AJU 10 and KPP 1.
        Assert.Equal(new[] { ("AJU", 10m), ("KPP", 1m) }, AppDb.PalletsInMemo("aju 10 · KPP"));
        using var t = new SystemTestDb();
        var store = Store(t.Db, "한빛식당");
        t.Db.SaveTransaction(new TransactionDraft(0, Today, TransactionKind.Sale, store, "한빛식당", "",
            [new TransactionLine(0, "", "양파", "", "", "망", 1m, 1000m, 1000m, "AJU 4")]));
        var balance = t.Db.GetPalletBalances().Single();
        // A sale line memo "AJU 4" counts 4 pallets sent out: 4 uncollected and -4 on hand.
        Assert.Equal(("AJU", 4m, -4m), (balance.Company, balance.Uncollected, balance.OnHand));
    }

    [Fact]
    public void CustomerCareNotesKeepFollowUpsUntilDone()
    {
        using var t = new SystemTestDb();
        var store = Store(t.Db, "한빛식당");
        var id = t.Db.SavePartnerNote(new PartnerNote(0, store, "2025-03-04", "전화", "단가 문의", "견적서 보내기", false));
        // A note with follow-up text and Done false is an open follow-up.
        Assert.Single(t.Db.GetPartnerNotes(store), n => n.FollowUp.Length > 0 && !n.Done);
        // Saving the same note with Done true keeps it under the same id.
        t.Db.SavePartnerNote(t.Db.GetPartnerNotes(store).Single() with { Done = true });
        Assert.True(t.Db.GetPartnerNotes(store).Single(n => n.Id == id).Done);
    }

    // ── 매장 QR ──

    [Fact]
    public void DoorSignSyncBringsACustomersOrderAShopPhoneSlipAndItsSignatureIntoTheLedger()
    {
        using var central = new OrdersCentral();
        var db = central.Ledger("바로상회", "1112233333");
        var store = Store(db, "한빛식당");
        var onion = Product(db, "양파", "망", 12000m);
        // Turns the door link on, lists the onion as its only item and marks the layout dirty so
        // the next sync publishes it.
        db.SaveSetting(DoorQrLink.OnKey, "1");
        DoorQrLink.SaveIds(db, DoorQrLink.ItemsKey, [onion]);
        db.SaveSetting(DoorQrLink.LayoutDirtyKey, "1");
        // The first sync imports nothing (0). It stores the published door link and clears the
        // dirty flag.
        Assert.Equal(0, DoorQrLink.SyncOnceAsync(db).GetAwaiter().GetResult());
        var door = db.GetSetting(DoorQrLink.LinkKey, "");
        Assert.StartsWith(central.BaseUrl + "/q/d/", door);
        // Only the path is kept, because Post takes a path.
        door = door.Substring(central.BaseUrl.Length);
        Assert.Equal("", db.GetSetting(DoorQrLink.LayoutDirtyKey, ""));

        // 손님 폰의 주문서는 임시저장 전표로, 고친 판은 같은 전표에 차이만 더한다.
        var placed = JsonDocument.Parse(central.Post(door,
            $$"""{"partner":"한빛식당","deliver":"{{Today:yyyy-MM-dd}}","lines":[{"id":"p{{onion}}","qty":4}]}""")).RootElement;
        // The first order becomes a draft sale. The next post repeats its order id with qty 6 as a
        // revision.
        DoorQrLink.SyncOnceAsync(db).GetAwaiter().GetResult();
        central.Post(door, $$"""{"partner":"한빛식당","deliver":"{{Today:yyyy-MM-dd}}","order":"{{placed.GetProperty("order").GetString()}}","lines":[{"id":"p{{onion}}","qty":6}]}""");
        DoorQrLink.SyncOnceAsync(db).GetAwaiter().GetResult();
        var draft = db.GetDraftTransaction(db.GetDraftLedgerRows(TransactionKind.Sale, store, Today, Today).Single().Id)!;
        // A single draft remains, now at 6, so the revision changed the same draft.
        Assert.Equal((onion, 6m), (draft.Lines.Single().ProductId, draft.Lines.Single().Quantity));

        // 매장 폰 명세표는 매출 전표와 수금으로, 받는 분 서명은 그 전표 곁에 남는다.
        var staff = db.GetSetting(DoorQrLink.StaffKey, "");
        // The shop-phone slip is posted with the staff key. The response rid identifies the slip
        // for the signature.
        var rid = JsonDocument.Parse(central.Post("/q/m/slip", $$"""{"key":"{{staff}}","to":"한빛식당","pay":"cash","lines":[{"id":"p{{onion}}","qty":2}]}"""))
            .RootElement.GetProperty("rid").GetString()!;
        using var bmp = new Bitmap(8, 8);
        using var png = new MemoryStream();
        bmp.Save(png, System.Drawing.Imaging.ImageFormat.Png);
        // The signature is sent as a PNG data URL tied to that rid.
        central.Post("/q/m/sign", $$"""{"key":"{{staff}}","rid":"{{rid}}","name":"김한빛","img":"data:image/png;base64,{{Convert.ToBase64String(png.ToArray())}}"}""");
        // One sync imports the slip and signature, and a second finds nothing new.
        Assert.Equal(1, DoorQrLink.SyncOnceAsync(db).GetAwaiter().GetResult());
        Assert.Equal(0, DoorQrLink.SyncOnceAsync(db).GetAwaiter().GetResult());
        var sale = db.GetTransaction(DoorQrLink.SignedTxIds(db).Single().Key)!;
        // The slip becomes a sale of 2 × 12000 = 24000 for the store, with one payment of the same
        // amount.
        Assert.Equal((store, 24000m), (sale.PartnerId, sale.Lines.Sum(l => l.Amount)));
        Assert.Equal(24000m, db.GetPaymentsByTransaction(sale.Id).Single().Amount);
        Assert.Equal("김한빛", db.GetDoorSign(rid)!.Name);
    }

    [Fact]
    public void APaymentChangeWithAClockTimeIsAppliedOnce()
    {
        using var t = new SystemTestDb();
        var store = Store(t.Db, "한빛식당");
        var tx = t.Db.SaveTransaction(new TransactionDraft(0, Today, TransactionKind.Sale, store, "한빛식당", "매장 QR 명세표 250304-1 · 현금",
            [new TransactionLine(0, "", "양파", "", "", "망", 1m, 12000m, 12000m, "")]));
        // Maps slip id r1 to the sale so repays can find it.
        t.Db.SaveSetting(DoorQrLink.SlipTxKey, $$"""{"r1":{{tx}}}""");
        var sync = JsonDocument.Parse($$"""{"repays":[{"rid":"r1","pay":"card","at":"{{Today:yyyy-MM-dd}} 10:30"}]}""").RootElement;
        // A change of payment to card with a clock time is applied the first time only. Repeating
        // the same sync data changes nothing.
        Assert.Equal(1, DoorQrLink.ApplyRepays(t.Db, sync));
        Assert.Equal(0, DoorQrLink.ApplyRepays(t.Db, sync));
    }

    // ── 견적서 ──

    [Fact]
    public void QuotationFromTheEditorBecomesASaleDraftWithItsVatLine()
    {
        using var t = new SystemTestDb();
        var store = Store(t.Db, "한빛식당");
        var onion = Product(t.Db, "양파", "망", 12000m);
        // A blank quotation passed to the editor, which is then filled through its test methods.
        using (var form = new QuotationEditForm(t.Db, new BusinessDocument(0, "견적서", Today, "", "", 0m, "작성", "", "", "별도", 30, "")))
        {
            form.CreateControl();
            form.SetPartnerForTest("한빛식당");
            form.SetItemForTest("양파", 5m, 12000m);
            Assert.True(form.SaveForTest());
            // The form's Value is saved explicitly, and Build reads it back from the database.
            t.Db.SaveBusinessDocument(form.Value!);
        }
        var plan = QuotationToSale.Build(t.Db, t.Db.GetBusinessDocuments("견적서", Today, Today).Single(), Today);
        // 5 × 12000 = 60000 plus a VAT line of 6000, a tenth of 60000, makes the 66000 total.
        Assert.Equal((store, 66000m), (plan.Draft.PartnerId, plan.QuoteTotal));
        // The VAT line has product id 0.
        Assert.Equal(new[] { (onion, 60000m), (0L, 6000m) }, plan.Draft.Lines.Select(l => (l.ProductId, l.Amount)));
        // 견적서의 한글 금액은 0인 자리를 건너뛴다.
        Assert.Equal("일금 일억이천원정", KoreanMoney.Formal(100_002_000m));
    }

    [Fact]
    public void ASubmittedQuotationSavedAsADraftKeepsItsStatus()
    {
        using var t = new SystemTestDb();
        Store(t.Db, "한빛식당");
        // The quotation starts with status "제출".
        using var form = new QuotationEditForm(t.Db, new BusinessDocument(0, "견적서", Today, "한빛식당", "", 0m, "제출", "", "", "별도", 30, ""));
        form.CreateControl();
        form.SetItemForTest("양파", 5m, 12000m);
        // Saving as a draft succeeds and leaves the status at "제출".
        Assert.True(form.SaveForTest(draft: true));
        Assert.Equal("제출", form.Value!.Status);
    }
}
