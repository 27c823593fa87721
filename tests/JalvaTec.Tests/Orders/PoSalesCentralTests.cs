using System.Net.Http;
using System.Text.Json;

namespace JalvaTec.Tests;

/// <summary>발주판의 발주가 바로장부를 쓰는 거래처에 매출로 닿고 그 회신이 돌아오는 길, 폰 발주판 — 중앙 서버 대역을 거쳐.</summary>
[Collection("orders")]
public class PoSalesCentralTests
{
    private static readonly DateTime Today = DateTime.Today;

    /// <summary>서버 대역을 보는 장부 — 판매처가 아는 인증키(customers.json)로 발행키를 받는다.</summary>
    private static AppDb Ledger(List<SystemTestDb> keep, CentralStandIn central, string name, string biz, string serial)
    {
        var t = new SystemTestDb();
        keep.Add(t);
        t.Db.SaveSetting("central.base_url", central.Url);
        t.Db.SaveSetting("company.name", name);
        t.Db.SaveSetting("company.business_number", biz);
        t.Db.SaveSetting("license.key", serial);
        Assert.True(CentralPublisher.EnsureRegisteredAsync(t.Db).GetAwaiter().GetResult().Ok);
        return t.Db;
    }

    private static long Product(AppDb db, string name, string unit) =>
        db.SaveProduct(new Product(0, "", name, "국산", "", unit, 0m, 0m, true));

    [Fact]
    public void PurchaseOrderReachesTheSupplierLedgerAndItsSaleComesBackAsTheReply()
    {
        var keep = new List<SystemTestDb>();
        var dir = Path.Combine(Path.GetTempPath(), "bjb-central-" + Guid.NewGuid().ToString("N"));
        using var central = new CentralStandIn(dir, """
            [{"serial":"BJB-20250101-AAAA-0123456789ABCDEF0001","bizNo":"111-22-33333","store":"바로마트"},
             {"serial":"BJB-20250101-BBBB-0123456789ABCDEF0002","bizNo":"220-81-62517","store":"가락상회"}]
            """);
        try
        {
            // 바로마트(A)가 발주판에서 가락상회로 양파 3망·대파 2단을 보낸다.
            var a = Ledger(keep, central, "바로마트", "1112233333", "BJB-20250101-AAAA-0123456789ABCDEF0001");
            var supplier = a.SavePartner(new Partner(0, PartnerKind.Supplier, "가락상회", "220-81-62517", "", "", "", "", true));
            long onionA = Product(a, "양파", "망"), leekA = Product(a, "대파", "단");
            a.AddPoVendors([supplier]);
            a.ReplacePoVendorItems(supplier, [(onionA, ""), (leekA, "")]);
            a.SavePoLine(new PoLine(Today, supplier, onionA, null, 3m, "", ""));
            a.SavePoLine(new PoLine(Today, supplier, leekA, null, 2m, "", ""));
            var sent = PurchaseOrderLink.UploadAsync(a, Today, PurchaseOrders.BuildBoard(a, Today).Single()).GetAwaiter().GetResult();

            // 가락상회(B)에는 바로마트가 매출처로 있다: 연결을 묻고, 받아들이면 발주서가 매출 초안으로 온다.
            var b = Ledger(keep, central, "가락상회", "2208162517", "BJB-20250101-BBBB-0123456789ABCDEF0002");
            var store = b.SavePartner(new Partner(0, PartnerKind.Store, "바로마트", "111-22-33333", "", "", "", "", true));
            long onionB = Product(b, "양파", "망"), leekB = Product(b, "대파", "단");
            var invite = Assert.Single(PoSaleInvite.FetchAsync(b).GetAwaiter().GetResult());
            Assert.Equal((sent.OrderId, "1112233333", "바로마트"), (invite.OrderId, invite.BuyerBiz, invite.BuyerName));
            Assert.Equal("1112233333", PoSaleInvite.AcceptAsync(b, invite).GetAwaiter().GetResult());
            Assert.Empty(PoSaleInvite.FetchAsync(b).GetAwaiter().GetResult());
            Assert.Equal(1, PoSaleDraft.PollOpenOrdersAsync(b).GetAwaiter().GetResult());
            var draft = JsonSerializer.Deserialize<GeminiScanResult>(b.GetPoSaleScan(sent.OrderId)!.ResultJson)!;
            Assert.Equal(["양파", "대파"], draft.Items.Select(i => i.Name));

            // B가 그 초안을 단가를 넣어 매출로 저장하면 회신이 A로 간다.
            var txId = b.SaveTransaction(new TransactionDraft(0, Today, TransactionKind.Sale, store, "바로마트", "",
            [
                new TransactionLine(onionB, "", "양파", "국산", "", "망", 3m, 12000m, 36000m),
                new TransactionLine(leekB, "", "대파", "국산", "", "단", 2m, 3000m, 6000m),
            ]));
            Assert.True(PoSaleReply.SendFromSavedDraftAsync(b, draft, txId).GetAwaiter().GetResult());
            Assert.Equal(0, PoSaleDraft.PollOpenOrdersAsync(b).GetAwaiter().GetResult());

            Assert.Equal(1, PurchaseOrderLink.PollOnceAsync(a).GetAwaiter().GetResult());
            var scan = Assert.Single(a.GetAutoScanItemsForList("purchase", Today));
            Assert.Equal(("가락상회", 42000m), (scan.PartnerName, scan.TotalAmount));
        }
        finally
        {
            foreach (var t in keep) t.Dispose();
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }
    }

    [Fact]
    public void PhoneBoardEditsCountsAndSentOrderArePulledIntoThePc()
    {
        using var central = new OrdersCentral();
        var db = central.Ledger("바로마트", "1112233333");
        var supplier = db.SavePartner(new Partner(0, PartnerKind.Supplier, "가락상회", "", "", "", "", "", true));
        var onion = Product(db, "양파", "망");
        db.AddPoVendors([supplier]);
        db.ReplacePoVendorItems(supplier, [(onion, "")]);
        var area = db.AddStockArea("냉장고");
        db.AddStockAreaItems(area, [onion]);
        var (link, pin) = PoMobile.SetupAsync(db).GetAwaiter().GetResult();
        StockAreaSync.SyncAsync(db).GetAwaiter().GetResult();

        // 폰: 발주판을 보고, 양파를 5망으로 고치고, 냉장고 양파를 7로 세고, 가락상회 발주를 보낸다.
        JsonElement Phone(object body) => JsonDocument.Parse(central.Post(new Uri(link).AbsolutePath, JsonSerializer.Serialize(body))).RootElement;
        using (var http = new HttpClient())
        using (var board = JsonDocument.Parse(http.GetStringAsync(link + "?pin=" + pin).GetAwaiter().GetResult()))
            Assert.Equal("양파", board.RootElement.GetProperty("board").GetProperty("boards")[0].GetProperty("vendors")[0].GetProperty("rows")[0].GetProperty("name").GetString());
        Phone(new { pin, lines = new[] { new { date = $"{Today:yyyy-MM-dd}", pid = $"{supplier}", k = $"{onion}", qty = 5, memo = "아침에" } },
            counts = new[] { new { area, k = $"{onion}", qty = 7 } } });
        var order = Phone(new { pin, send = new { date = $"{Today:yyyy-MM-dd}", pid = $"{supplier}" } });

        Assert.Equal(2, PoMobile.SyncOnceAsync(db).GetAwaiter().GetResult());
        Assert.Equal((5m, "아침에"), db.GetPoLines(Today).Single(l => l.ProductId == onion) is var l ? (l.Qty, l.Memo) : default);
        Assert.Equal(order.GetProperty("order_id").GetString(), db.GetPoSent(Today).Single().OrderId);
        Assert.Equal(0, PoMobile.SyncOnceAsync(db).GetAwaiter().GetResult());

        StockAreaSync.SyncAsync(db).GetAwaiter().GetResult();
        Assert.Equal(7m, db.GetStockAreaItems().Single().Quantity);
    }
}
