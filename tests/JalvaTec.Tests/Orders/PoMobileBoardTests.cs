/*
 * Drives the phone purchase-order board through the local central server. The PC sets up a
 * supplier with onion and a "냉장고" stock area holding onion. The phone reads the board, posts a
 * line edit and a count, then sends the supplier's order. PoMobile.SyncOnceAsync and StockAreaSync
 * then bring these back into the ledger.
 */
using System.Net.Http;
using System.Text.Json;

namespace JalvaTec.Tests;

/// <summary>폰 발주판 — 중앙 서버 대역을 거쳐.</summary>
[Collection("orders")]
public class PoMobileBoardTests
{
    private static readonly DateTime Today = DateTime.Today;

    private static long Product(AppDb db, string name, string unit) =>
        db.SaveProduct(new Product(0, "", name, "국산", "", unit, 0m, 0m, true));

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
        // SetupAsync returns the board link and PIN used by every phone call. StockAreaSync runs
        // before the phone posts and again afterwards, and only the second run brings the count of
        // 7 into the area.
        var (link, pin) = PoMobile.SetupAsync(db).GetAwaiter().GetResult();
        StockAreaSync.SyncAsync(db).GetAwaiter().GetResult();

        // 폰: 발주판을 보고, 양파를 5망으로 고치고, 냉장고 양파를 7로 세고, 가락상회 발주를 보낸다.
        JsonElement Phone(object body) => JsonDocument.Parse(central.Post(new Uri(link).AbsolutePath, JsonSerializer.Serialize(body))).RootElement;
        using (var http = new HttpClient())
        using (var board = JsonDocument.Parse(http.GetStringAsync(link + "?pin=" + pin).GetAwaiter().GetResult()))
            Assert.Equal("양파", board.RootElement.GetProperty("board").GetProperty("boards")[0].GetProperty("vendors")[0].GetProperty("rows")[0].GetProperty("name").GetString());
        // The line edit and the count travel in one post. The send is a separate post whose
        // response carries "order_id".
        Phone(new { pin, lines = new[] { new { date = $"{Today:yyyy-MM-dd}", pid = $"{supplier}", k = $"{onion}", qty = 5, memo = "아침에" } },
            counts = new[] { new { area, k = $"{onion}", qty = 7 } } });
        var order = Phone(new { pin, send = new { date = $"{Today:yyyy-MM-dd}", pid = $"{supplier}" } });

        // The sync applies 2 items, matching the line edit and the sent order. The saved line has
        // 5 and "아침에", and the sent record holds the phone's order id. A second run applies
        // nothing.
        Assert.Equal(2, PoMobile.SyncOnceAsync(db).GetAwaiter().GetResult());
        Assert.Equal((5m, "아침에"), db.GetPoLines(Today).Single(l => l.ProductId == onion) is var l ? (l.Qty, l.Memo) : default);
        Assert.Equal(order.GetProperty("order_id").GetString(), db.GetPoSent(Today).Single().OrderId);
        Assert.Equal(0, PoMobile.SyncOnceAsync(db).GetAwaiter().GetResult());

        StockAreaSync.SyncAsync(db).GetAwaiter().GetResult();
        Assert.Equal(7m, db.GetStockAreaItems().Single().Quantity);
    }
}
