/*
 * Tests how outside data enters the purchase side. It covers a supplier's reply to a sent order
 * polled through a replaceable transport, item links learned per supplier, and copying slips to a
 * new date. It also covers a seller's statement link imported by a second ledger over a
 * CentralStandIn server. The reply and import tests each run twice to show a second pass adds
 * nothing.
 */
using System.Text.Json;

namespace JalvaTec.Tests;

/// <summary>발주 회신·거래처 품목 연결·일괄 복사 — 받은 것을 매입 쪽에 어떻게 들이는지.</summary>
public class PurchaseLinkTests : IDisposable
{
    private readonly SystemTestDb _t = new();

    public void Dispose()
    {
        // The fake transport is static, so leaving it set would route other tests' polls into this
        // test's closure.
        PurchaseOrderLink.TransportForTest = null;
        _t.Dispose();
    }

    private long Supplier() => _t.Db.SavePartner(new Partner(0, PartnerKind.Supplier, "가락상회", "", "", "", "", "", true));

    [Fact]
    public async Task SupplierReplyLandsInThePurchaseList()
    {
        long supplier = Supplier();
        var day = DateTime.Today;
        // Records order po1 as sent to the supplier today, which the reply's order_id and
        // order_date refer to.
        _t.Db.SavePoSent(day, supplier, "po1", "link", "1234");
        // $$ makes {{day:yyyy-MM-dd}} the interpolation while single braces stay JSON, and Clone
        // keeps the element usable apart from its document. Onion 3 at 12,000 gives the 36,000
        // total, and the leek is sold out with quantity 0.
        var reply = JsonDocument.Parse($$"""
            {"replies":[{"order_id":"po1","rev":1,"order_date":"{{day:yyyy-MM-dd}}","memo":"내일 배송",
              "items":[{"k":"0","name":"양파","unit":"망","qty":3,"price":12000},{"k":"0","name":"대파","qty":0,"soldout":true}]}]}
            """).RootElement.Clone();
        var acked = new List<object>();
        // The replies path returns the reply and any other path returns an empty object, while ack
        // payloads are collected.
        PurchaseOrderLink.TransportForTest = (path, payload) =>
        {
            if (path == "/o/pc/ack") acked.Add(payload);
            return JsonDocument.Parse(path == "/o/pc/replies" ? reply.GetRawText() : "{}");
        };
        // The 1 is the count of replies imported by this poll.
        Assert.Equal(1, await PurchaseOrderLink.PollOnceAsync(_t.Db));
        var scan = Assert.Single(_t.Db.GetAutoScanItemsForList("purchase", day));
        Assert.Equal(("스캔완료", 36000m, "가락상회"), (scan.Status, scan.TotalAmount, scan.PartnerName));
        Assert.Contains("품절 대파", scan.Memo);
        Assert.Single(acked);
        // The same revision again is not imported twice.
        Assert.Equal(0, await PurchaseOrderLink.PollOnceAsync(_t.Db));
    }

    [Fact]
    public void TradeItemLinkPrefersTheSendersCode()
    {
        long supplier = Supplier();
        long onion = _t.Db.SaveProduct(new Product(0, "", "양파", "국산", "15kg", "망", 0m, 0m, true));
        long leek = _t.Db.SaveProduct(new Product(0, "", "대파", "국산", "1단", "단", 0m, 0m, true));
        TradeLink.LearnItemLink(_t.Db, supplier, "A-7", "양파(중)", "15kg", onion);
        TradeLink.LearnItemLink(_t.Db, supplier, "", "대파", "1단", leek);
        Assert.Equal((onion, "code"), Short(TradeLink.FindItemLink(_t.Db, supplier, "A-7", "아무 이름", "")));
        // The onion, learned with code A-7, is found by code under another name. The leek, learned
        // with no code, is found by name even with spaces around the query.
        Assert.Equal((leek, "name"), Short(TradeLink.FindItemLink(_t.Db, supplier, "", " 대파 ", "1단")));
        // Links are per supplier.
        Assert.Null(TradeLink.FindItemLink(_t.Db, supplier + 1, "A-7", "양파(중)", "15kg"));

        static (long, string) Short((long ProductId, string By, DateTime LearnedAt)? link) => (link!.Value.ProductId, link.Value.By);
    }

    [Fact]
    public void BatchCopyMovesTheDateAndFlagsDuplicates()
    {
        long supplier = Supplier();
        var first = new DateTime(2026, 3, 2);
        long id = _t.Db.SaveTransaction(new TransactionDraft(0, first, TransactionKind.Purchase, supplier, "가락상회", "메모",
            new List<TransactionLine> { new(0, "", "양파", "국산", "15kg", "망", 3, 12000, 36000) }));
        var next = first.AddDays(7);
        // Plan marks each source slip as a duplicate or not for the target date, seven days later
        // here.
        var plan = SlipBatchCopy.Plan(_t.Db, [id], next);
        Assert.False(Assert.Single(plan).Duplicate);
        var (ids, skipped) = SlipBatchCopy.Save(_t.Db, plan.Select(p => p.Source), next);
        Assert.Empty(skipped);
        var copy = _t.Db.GetTransaction(Assert.Single(ids))!;
        Assert.Equal((next, 36000m, "메모"), (copy.Date.Date, copy.Lines.Sum(l => l.Amount), copy.Memo));
        // Planning again flags the slip as a duplicate, since its copy now exists on that date.
        Assert.True(Assert.Single(SlipBatchCopy.Plan(_t.Db, [id], next)).Duplicate);
    }
}

/// <summary>다른 매장이 보낸 명세표 링크를 매입 검수함으로 — 중앙 서버 대역을 거쳐, 사진 없이, 한 번만.</summary>
public class SlipImportTests
{
    [Fact]
    public async Task SellersStatementLinkIsImportedOnceOverTheCentralServer()
    {
        using var seller = new SystemTestDb();
        using var buyer = new SystemTestDb();
        // Both ledgers point central.base_url at one CentralStandIn whose data lives under the
        // seller's folder.
        using var central = new CentralStandIn(Path.Combine(seller.Dir, "central"));
        foreach (var db in new[] { seller.Db, buyer.Db }) db.SaveSetting("central.base_url", central.Url);
        // The door QR and sign QR switches are on before registration and before the statement
        // link is made.
        seller.Db.SaveSetting(DoorQrLink.OnKey, "1");
        seller.Db.SaveSetting(DoorQrLink.SignQrKey, "1");
        Assert.True((await CentralPublisher.EnsureRegisteredAsync(seller.Db)).Ok);
        long store = seller.Db.SavePartner(new Partner(0, PartnerKind.Store, "우리가게", "", "", "", "", "", true));
        long sale = seller.Db.SaveTransaction(new TransactionDraft(0, DateTime.Today, TransactionKind.Sale, store, "우리가게", "",
            new List<TransactionLine> { new(0, "", "양파", "국산", "15kg", "망", 3, 12000, 36000) }));
        var view = await DoorQrLink.StatementQrAsync(seller.Db, seller.Db.GetTransaction(sale)!);

        // Find picks the link out of surrounding chat text.
        var link = SlipImport.Find("명세표 " + view + " 확인 부탁");
        Assert.NotNull(link);
        var (ok, _, id) = await SlipImport.ImportAsync(buyer.Db, link!, "시험");
        Assert.True(ok);
        var scan = buyer.Db.GetAutoScanItem(id)!;
        // The stand-in names the sender by the PC name it registered with.
        Assert.Equal((Environment.MachineName, "스캔완료", 36000m), (scan.PartnerName, scan.Status, scan.TotalAmount));
        // The second import returns false with the first import's id, so no new scan is made.
        var (again, _, sameId) = await SlipImport.ImportAsync(buyer.Db, link!, "시험");
        Assert.False(again);
        Assert.Equal(id, sameId);
    }
}
