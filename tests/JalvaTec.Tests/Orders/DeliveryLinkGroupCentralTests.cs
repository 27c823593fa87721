/*
 * Runs phone and guest flows end to end through a local central server that OrdersCentral starts
 * per test. Each test registers a ledger, posts JSON the way a phone or customer would, then calls
 * the PC-side sync methods and checks what lands in the ledger or screen. Those sync methods
 * return how many items they applied, so a second call returning 0 shows each item is taken only
 * once. The "orders" collection keeps these tests from running in parallel with each other.
 */
using System.Net.Http;
using System.Text.Json;

namespace JalvaTec.Tests;

/// <summary>중앙 서버 대역을 거치는 배송 담당자 폰(방문 예정·할인 약속·잔액확인서), 고객 주문 링크의 요청, 공동구매 초대.</summary>
[Collection("orders")]
public class DeliveryLinkGroupCentralTests
{
    /// <summary>
    /// Read once for the class, so every date posted to the server and every date compared
    /// afterwards agree.
    /// </summary>
    private static readonly DateTime Today = DateTime.Today;

    /// <summary>
    /// Returns the id SavePartner gives back, which the tests then post as "pid".
    /// </summary>
    private static long Store(AppDb db, string name, string biz = "") =>
        db.SavePartner(new Partner(0, PartnerKind.Store, name, biz, "", "", "", "", true));

    private static long Product(AppDb db, string name, string unit, decimal salePrice) =>
        db.SaveProduct(new Product(0, "", name, "국산", "", unit, 0m, salePrice, true));

    [Fact]
    public void VisitWrittenOnTheStaffPhoneShowsInThePanelAndBecomesSaleAndReturnStatements()
    {
        using var central = new OrdersCentral();
        var db = central.Ledger("바로상회", "1112233333");
        var store = Store(db, "한빛식당");
        var onion = Product(db, "양파", "망", 12000m);
        var cabbage = Product(db, "배추", "포기", 3000m);
        // Issuing a link for staff "s1" yields the PIN that every /d/m/ post below must carry.
        var staff = DeliveryLink.IssueAsync(db, new DeliveryStaff("s1", "김기사", "", "", "", 0)).GetAwaiter().GetResult();
        // The visit has one order line and one return line. The order is 3 nets of onion at
        // 12,000, making 36,000. The return is -2 heads of cabbage at 3,000, making -6,000. The
        // panel must show these as "1줄 · 36,000원" and "1줄 · 6,000원". The response holds the visit
        // id.
        var visit = central.Post("/d/m/visit", $$"""{"pin":"{{staff.Pin}}","pid":"{{store}}","store_label":"한빛식당","plan_day":"{{Today:yyyy-MM-dd}}","items":[{"k":"{{onion}}","name":"양파","qty":3},{"k":"{{cabbage}}","name":"배추","qty":-2,"why":"파손"}],"memo":"아침에"}""");
        var id = JsonDocument.Parse(visit).RootElement.GetProperty("id").GetString();

        // Prompts are turned off so no dialog waits for a click. CreateControl gives the panel a
        // handle. Clearing the synchronization context lets ReloadAsync finish without a message
        // loop.
        DeliveryVisitPanel.SuppressPromptsForTest = true;
        using var panel = new DeliveryVisitPanel(db);
        panel.CreateControl();
        SynchronizationContext.SetSynchronizationContext(null);
        panel.ReloadAsync().GetAwaiter().GetResult();
        var row = panel.GridForTest.Rows.Cast<DataGridViewRow>().Single();
        Assert.Equal(("김기사", "한빛식당", "1줄 · 36,000원", "1줄 · 6,000원"),
            (row.Cells["Staff"].Value, row.Cells["Store"].Value, row.Cells["Order"].Value, row.Cells["Return"].Value));

        // Confirming the one checked visit makes two statements, a sale and a return. Both are
        // recorded under the key "visit-" plus the visit id, with line sums of 36,000 and -6,000.
        panel.MakeCheckedAsync().GetAwaiter().GetResult();
        Assert.StartsWith("명세표 2장을 만들었습니다.", panel.LastMessageForTest);
        var rec = db.GetDeliveryRecord("visit-" + id)!;
        Assert.Equal((36000m, -6000m), (db.GetTransaction(rec.TxId)!.Lines.Sum(l => l.Amount), db.GetTransaction(rec.ReturnTxId)!.Lines.Sum(l => l.Amount)));
        // 확정한 방문은 목록에서 빠진다.
        Assert.Empty(panel.GridForTest.Rows.Cast<DataGridViewRow>());
    }

    [Fact]
    public void BossPhoneDiscountPromiseAndABalanceConfirmationReachTheLedger()
    {
        using var central = new OrdersCentral();
        var db = central.Ledger("바로상회", "1112233333");
        var store = Store(db, "한빛식당");
        var onion = Product(db, "양파", "망", 12000m);
        var staff = DeliveryLink.IssueAsync(db, new DeliveryStaff("s1", "김기사", "", "", "", 0)).GetAwaiter().GetResult();
        // The deal gives 1,000 off ("how":"amt") for seven days, to one store for one product. The
        // same body is posted twice below.
        var deal = $$"""{"pin":"{{staff.Pin}}","name":"양파 봄 할인","from":"{{Today:yyyy-MM-dd}}","to":"{{Today.AddDays(7):yyyy-MM-dd}}","how":"amt","value":1000,"pids":["{{store}}"],"ks":["{{onion}}"]}""";
        // While "s1" is not marked as boss, the server answers "not_boss". The boss setting is
        // saved and synced before the second post, and that post is then accepted.
        DeliveryLink.SyncOnceAsync(db, true).GetAwaiter().GetResult();
        Assert.Contains("not_boss", central.Post("/d/m/deal", deal));
        db.SaveSetting(DeliveryLink.BossKey("s1"), "1");
        DeliveryLink.SyncOnceAsync(db, true).GetAwaiter().GetResult();
        central.Post("/d/m/deal", deal);
        // An 8×8 PNG is sent base64-encoded as the balance document image.
        using var bmp = new Bitmap(8, 8);
        using var png = new MemoryStream();
        bmp.Save(png, System.Drawing.Imaging.ImageFormat.Png);
        central.Post("/d/m/baldoc", $$"""{"pin":"{{staff.Pin}}","pid":"{{store}}","store":"한빛식당","asof":"{{Today:yyyy-MM-dd}}","bal":48000,"role":"사장","name":"김한빛","doc":"{{Convert.ToBase64String(png.ToArray())}}"}""");

        // One sync brings in both items. The promise keeps its name, the value 1,000, the store
        // and onion. The document keeps the store, the 48,000 balance, the signer "김한빛" and the
        // staff name "김기사", and its image file is written to BalanceDocPath.
        DeliveryLink.SyncOnceAsync(db, true).GetAwaiter().GetResult();
        var promise = PriceDiscounts.Load(db).Single();
        Assert.Equal(("양파 봄 할인", 1000m, store, onion), (promise.Name, promise.Value, promise.PartnerIds.Single(), promise.ProductIds.Single()));
        var doc = DeliveryLink.BalanceDocs().Single();
        Assert.Equal((store, 48000m, "김한빛", "김기사"), (doc.PartnerId, doc.Balance, doc.Name, doc.Staff));
        Assert.True(File.Exists(DeliveryLink.BalanceDocPath(doc.Id)));
    }

    [Fact]
    public void CustomersRequestsOnTheOrderLinkReachThePcAndAPhoneMadeLinkIsAdopted()
    {
        using var central = new OrdersCentral();
        var db = central.Ledger("바로상회", "1112233333");
        var store = Store(db, "한빛식당");
        var onion = Product(db, "양파", "망", 12000m);
        // The store is added as a co-store with onion in group "채소", and consent is given, before
        // its order link is uploaded. The link supplies the order id and PIN used in every /j/o/
        // path below.
        db.AddCoStores([store]);
        db.ReplaceCoItems(store, [(onion, "채소")]);
        StoreOrderLink.SetConsent(db, true);
        var link = StoreOrderLink.UploadAsync(db, db.GetPartner(store)!).GetAwaiter().GetResult();
        var at = "/j/o/" + link.OrderId;

        // 손님이 주문서의 품목 묶음을 바꾸고 한 품목을 숨긴다.
        central.Post(at + "/group", $$"""{"pin":"{{link.Pin}}","k":"{{onion}}","group":"매일"}""");
        central.Post(at + "/hide", $$"""{"pin":"{{link.Pin}}","k":"{{onion}}"}""");
        // The group change is applied once (1, then 0) and moves onion from "채소" to "매일". The hide
        // is not applied to the item list; GuestHiddenAsync reports it under
        // StoreOrderLink.Ref(store).
        Assert.Equal(1, StoreOrderLink.ApplyPhoneGroupsAsync(db).GetAwaiter().GetResult());
        Assert.Equal(0, StoreOrderLink.ApplyPhoneGroupsAsync(db).GetAwaiter().GetResult());
        Assert.Equal("매일", db.GetCoItems(store).Single().Group);
        Assert.Equal(["양파"], StoreOrderLink.GuestHiddenAsync(db, true).GetAwaiter().GetResult()[StoreOrderLink.Ref(store)]);

        // PC가 올린 명세서를 손님이 보고, 기간을 정해 다시 달라고 하면 한 번 다시 온다.
        db.SaveTransaction(new TransactionDraft(0, Today, TransactionKind.Sale, store, "한빛식당", "",
            [new TransactionLine(onion, "", "양파", "국산", "", "망", 2m, 12000m, 24000m)]));
        // The single sale of 2 × 12,000 = 24,000 is uploaded as one document, and the guest's docs
        // page then shows a total of 24000.
        Assert.Equal(1, StoreOrderLink.SyncDocsAsync(db, true).GetAwaiter().GetResult());
        using var http = new HttpClient();
        string Docs() => http.GetStringAsync(central.BaseUrl + at + "/docs?pin=" + link.Pin).GetAwaiter().GetResult();
        Assert.Contains("\"total\": 24000", Docs());
        // After the guest asks for today to tomorrow, the next sync sends once more and the one
        // after sends nothing.
        central.Post(at + "/doc-request", $$"""{"pin":"{{link.Pin}}","from":"{{Today:yyyy-MM-dd}}","to":"{{Today.AddDays(1):yyyy-MM-dd}}"}""");
        Assert.Equal(1, StoreOrderLink.SyncDocsAsync(db, true).GetAwaiter().GetResult());
        Assert.Equal(0, StoreOrderLink.SyncDocsAsync(db, true).GetAwaiter().GetResult());

        // 사장님 폰이 만든 링크는 이름이 같은 매출처에 붙는다.
        var other = Store(db, "새봄마트");
        // Pairing returns a URL whose text after '=' is the code the phone joins with. The join
        // token then creates a link labelled "새봄마트". Adoption attaches it once to the partner of
        // that name.
        using var pair = PhoneLink.PostAsync(db, "/m/pc/pair", new { }).GetAwaiter().GetResult();
        var code = pair.RootElement.GetProperty("url").GetString()!.Split('=')[1];
        var token = JsonDocument.Parse(central.Post("/m/ph/join", $$"""{"code":"{{code}}","device":"사장님 폰"}""")).RootElement.GetProperty("token").GetString();
        central.Post("/j/m/link", $$"""{"token":"{{token}}","label":"새봄마트"}""");
        Assert.Equal(1, StoreOrderLink.AdoptPhoneLinksAsync(db).GetAwaiter().GetResult());
        Assert.Equal(0, StoreOrderLink.AdoptPhoneLinksAsync(db).GetAwaiter().GetResult());
        Assert.Contains(db.GetCoLinks(), l => l.PartnerId == other);
    }

    [Fact]
    public void UploadingForALinkTakenFromThePhoneIssuesItsAddressAndPin()
    {
        using var central = new OrdersCentral();
        var db = central.Ledger("바로상회", "1112233333");
        var store = Store(db, "새봄마트");
        StoreOrderLink.SetConsent(db, true);
        using var pair = PhoneLink.PostAsync(db, "/m/pc/pair", new { }).GetAwaiter().GetResult();
        var code = pair.RootElement.GetProperty("url").GetString()!.Split('=')[1];
        var token = JsonDocument.Parse(central.Post("/m/ph/join", $$"""{"code":"{{code}}","device":"사장님 폰"}""")).RootElement.GetProperty("token").GetString();
        central.Post("/j/m/link", $$"""{"token":"{{token}}","label":"새봄마트"}""");
        // The adopted phone link exists before the upload. Even so, UploadAsync reports Reused as
        // false and returns a non-empty address. The store's saved co-link holds that same address
        // and PIN.
        Assert.Equal(1, StoreOrderLink.AdoptPhoneLinksAsync(db).GetAwaiter().GetResult());
        var link = StoreOrderLink.UploadAsync(db, db.GetPartner(store)!).GetAwaiter().GetResult();
        Assert.False(link.Reused);
        Assert.NotEqual("", link.Link);
        Assert.Equal((link.Link, link.Pin), db.GetCoLinks().Where(l => l.PartnerId == store).Select(l => (l.Link, l.Pin)).Single());
    }

    [Fact]
    public void GroupBuySheetListsAStoreThatIsNoMemberOnceAsAGuestThatSendsThroughItsLink()
    {
        using var central = new OrdersCentral();
        var host = central.Ledger("바로상회", "1112233333");
        // The store carries a business number and is not a member, so the invite list holds it as
        // kind "guest" with its own link and PIN.
        var store = Store(host, "한빛식당", "444-55-66666");
        // UI prompts are suppressed. The campaign is dated Today+2, with a second time of Today+1
        // at 18:00, and offers two items numbered 1 and 2.
        GroupBuyUi.SuppressForTest = true;
        using var dialog = new GroupBuyEditorDialog(host, null, Today.AddDays(2));
        dialog.CreateControl();
        SynchronizationContext.SetSynchronizationContext(null);
        dialog.SetForTest("딸기 공동구매", Today.AddDays(2), Today.AddDays(1).AddHours(18),
            [new GbItem(1, "딸기", "2kg", "박스", "국산", 20000m, 1m, "🍓"), new GbItem(2, "참외", "5kg", "박스", "국산", 30000m, 1m, "🍈")], [store]);
        Assert.True(dialog.SaveForTest().GetAwaiter().GetResult());
        var sheet = GroupBuy.SheetAsync(host, dialog.CampaignId!).GetAwaiter().GetResult();
        Assert.Equal("한빛식당", sheet.Invitees.Single().Label);
        var guest = host.GetGroupBuyInvitees(dialog.CampaignId!).Single();
        Assert.Equal("guest", guest.Kind);

        // 링크로 초대받은 가게가 확인번호로 수량을 보내고, 주최가 고치면 취합표에 '주최 수정'으로 남는다.
        central.Post(new Uri(guest.Link!).AbsolutePath, $$"""{"pin":"{{guest.Pin}}","entries":[{"item_no":1,"qty":4},{"item_no":2,"qty":1}]}""");
        var sent = GroupBuy.SheetAsync(host, dialog.CampaignId!).GetAwaiter().GetResult().Invitees.Single();
        Assert.Equal((4m, 1m, "guest"), (sent.Qty[1], sent.Qty[2], sent.Actor));
        GroupBuy.AdjustAsync(host, dialog.CampaignId!, guest.InviteeId, 2, 3m).GetAwaiter().GetResult();
        var adjusted = GroupBuy.SheetAsync(host, dialog.CampaignId!).GetAwaiter().GetResult().Invitees.Single();
        Assert.Equal((3m, "organizer"), (adjusted.Qty[2], adjusted.Actor));
    }
}
