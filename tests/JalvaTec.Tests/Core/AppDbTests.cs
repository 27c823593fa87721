/*
 * Exercises the ledger database end to end: each test saves settings, partners, products, price
 * history or a sale through AppDb and asserts what AppDb reads back. Most tests use _t.Db; the
 * first opens two separate AppDb objects on ledger.db so that a value has to survive on disk. The
 * last test also starts a CentralStandIn and reads the shared page from its Url over HTTP.
 */
using System.Net.Http;
using System.Text.Json;

namespace JalvaTec.Tests;

/// <summary>The ledger database on a new file: settings, partners and products as the program saves and reads them.</summary>
public sealed class AppDbTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test and calls Dispose after it, so no test sees
    /// another's data.
    /// </summary>
    private readonly SystemTestDb _t = new();

    private string Ledger => Path.Combine(_t.Dir, "ledger.db");

    public void Dispose() => _t.Dispose();

    [Fact]
    public void NewLedgerKeepsASettingAcrossOpens()
    {
        // The second AppDb is a fresh object on the same path, so the value can only come from the
        // file the first one wrote.
        new AppDb(Ledger).SaveSetting("company.name", "바로상회");
        Assert.Equal("바로상회", new AppDb(Ledger).GetSetting("company.name"));
    }

    [Fact]
    public void SecretSettingIsStoredEncryptedAndNeverListed()
    {
        var db = _t.Db;
        // The raw stored value must start with enc:, GetSetting must give back the plain value,
        // and the prefix listing must leave this key out entirely.
        db.SaveSetting("telegram.bot_token", "123:abc");
        Assert.StartsWith("enc:", db.GetRawSetting("telegram.bot_token"));
        Assert.Equal("123:abc", db.GetSetting("telegram.bot_token"));
        Assert.DoesNotContain("telegram.bot_token", db.GetSettingsWithPrefix("telegram.").Keys);
    }

    [Fact]
    public void SavedPartnerIsFoundByKindNameAndBusinessNumber()
    {
        var db = _t.Db;
        // The name is padded with spaces, and the corner text repeats 채소 across a comma and a
        // newline; the save must trim the name and keep each corner once, in first-seen order.
        var id = db.SavePartner(new Partner(0, PartnerKind.Supplier, " 가나 상회 ", "123-45-67890", "김대표", "02-1", "서울", "", true,
            Corners: "채소,과일\n채소"));
        var saved = db.GetPartner(id)!;
        Assert.Equal("가나 상회", saved.Name);
        Assert.Equal(new[] { "채소", "과일" }, saved.CornerNames);
        Assert.Empty(db.GetPartners(PartnerKind.Store));
        // The number is passed without its dashes, so the lookup has to ignore them.
        Assert.Equal(id, db.FindPartnerByBizNo(PartnerKind.Supplier, "1234567890")?.Id);
        // The filter 가나 finds the partner, and ignoreSpaces lets 가나상회 match the stored 가나 상회.
        Assert.Equal(id, db.GetPartners(null, "가나").FindByName("가나상회", ignoreSpaces: true)?.Id);
    }

    [Fact]
    public void SavedSupplierKeepsTheKindTheLedgerQueriesLookFor()
    {
        // Purchase-order lists copy only to rows whose stored kind is the text 'Supplier'.
        var db = _t.Db;
        var source = db.SavePartner(new Partner(0, PartnerKind.Supplier, "가락청과", "", "", "", "", "", true));
        var target = db.SavePartner(new Partner(0, PartnerKind.Supplier, "나라청과", "", "", "", "", "", true));
        var apple = db.SaveProduct(new Product(0, "", "사과", "", "", "박스", 0m, 0m, true));
        db.ReplacePoVendorItems(source, new[] { (apple, "") });
        // One product copied to one target gives a count of 1.
        Assert.Equal(1, db.CopyPoVendorItems(source, new[] { target }, new[] { apple }));
    }

    [Fact]
    public void InactivePartnerStaysListedButIsNotOfferedForNewEntries()
    {
        var db = _t.Db;
        var id = db.SavePartner(new Partner(0, PartnerKind.Store, "다라마트", "123-45-67890", "", "", "", "", true));
        // The with-expression copies the saved record and only turns IsActive off.
        db.SavePartner(db.GetPartner(id)! with { IsActive = false });
        // GetPartners still includes the inactive row, while ForNewEntry and FindPartnerByBizNo
        // skip it.
        Assert.Single(db.GetPartners(PartnerKind.Store));
        Assert.Empty(db.GetPartners(PartnerKind.Store).ForNewEntry());
        Assert.Null(db.FindPartnerByBizNo(PartnerKind.Store, "123-45-67890"));
    }

    [Fact]
    public void ProductEditIsLoggedFieldByField()
    {
        var db = _t.Db;
        var id = db.SaveProduct(new Product(0, "P1", "사과", "국산", "5kg", "박스", 20000m, 25000m, true, IsTaxable: false));
        // Only Spec and DefaultSalePrice change, so exactly two log rows are expected; the last
        // two arguments become each row's Source and Context.
        db.SaveProduct(db.GetProduct(id)! with { DefaultSalePrice = 26000m, Spec = "10kg" }, "품목 관리", "가격 조정");
        var logs = db.GetProductChangeLogs(id);
        // The ordinal sort keeps the expected order fixed whatever the culture.
        Assert.Equal(new[] { "규격", "매출단가" }, logs.Select(l => l.FieldName).OrderBy(x => x, StringComparer.Ordinal));
        var price = logs.Single(l => l.FieldName == "매출단가");
        // Prices are logged as text with thousands separators: 25000 becomes 25,000 and 26000
        // becomes 26,000.
        Assert.Equal(("25,000", "26,000", "품목 관리", "가격 조정"), (price.OldValue, price.NewValue, price.Source, price.Context));
        // Products are records, so the entry keyed by id must equal GetProduct's result field by
        // field.
        Assert.Equal(db.GetProduct(id), db.GetProductsByIds(new[] { id })[id]);
    }

    [Fact]
    public void DeactivatedProductLeavesTheActiveList()
    {
        var db = _t.Db;
        var keep = db.SaveProduct(new Product(0, "", "배", "", "", "개", 0m, 0m, true));
        var drop = db.SaveProduct(new Product(0, "", "배추", "", "", "개", 0m, 0m, true));
        Assert.Equal(1, db.CleanupDeactivateProducts(new[] { drop }, "안 팖"));
        // Both names contain 배, so the search matches both; the active list keeps only keep, while
        // GetProducts still returns both.
        Assert.Equal(new[] { keep }, db.GetActiveProducts("배").Select(p => p.Id));
        Assert.Equal(2, db.GetProducts("배").Count);
    }

    [Fact]
    public void ImportedPriceHistoryGivesTheLastPriceByIdThenByNameOnRowsWithoutAnId()
    {
        // No slip holds these products: the price comes from the accumulated history alone.
        var db = _t.Db;
        var day = new DateTime(2026, 3, 2);
        // The first row carries product id 7; the second has id 0 and only the name 대파.
        db.AddPriceHistory("엑셀", new[]
        {
            new PriceHistoryRow("Purchase", day, 0, "", 7, "양파", "망", "", 2m, 12000m, 24000m, "a"),
            new PriceHistoryRow("Purchase", day.AddDays(1), 0, "", 0, "대파", "단", "", 1m, 3000m, 3000m, "b"),
        });
        Assert.Equal((12000m, day), db.GetItemLastPriceWithDate(7, "양파", TransactionKind.Purchase)!.Value);
        // No row holds id 9, so the lookup falls back to the name and finds the id-less 대파 row at
        // 3000, dated the next day.
        Assert.Equal((3000m, day.AddDays(1)), db.GetItemLastPriceWithDate(9, "대파", TransactionKind.Purchase)!.Value);
        // Only Purchase rows were added, so a Sale lookup gives null.
        Assert.Null(db.GetItemLastPriceWithDate(7, "양파", TransactionKind.Sale));
    }

    [Fact]
    public void SaleStatementIsSharedAsALinkOnTheCentralServer()
    {
        using var central = new CentralStandIn(Path.Combine(_t.Dir, "central"));
        var db = _t.Db;
        db.SaveSetting("central.base_url", central.Url);
        db.SaveSetting("central.enabled", "1");
        db.SaveSetting(AgentAccess.EnabledKey, "1");
        var store = db.SavePartner(new Partner(0, PartnerKind.Store, "다라마트", "", "", "", "", "", true));
        // One sale line: 2 boxes at 30,000 gives 60,000.
        var id = db.SaveTransaction(new TransactionDraft(0, DateTime.Today, TransactionKind.Sale, store, "다라마트", "",
            [new TransactionLine(0, "", "사과", "국산", "5kg", "박스", 2m, 30000m, 60000m, "")]));

        // The id goes as an invariant-culture string inside a JSON object, and the reply is turned
        // into a JsonElement so that its url and proof_code fields can be read.
        var reply = JsonSerializer.SerializeToElement(AgentAccess.Handle(db, "share",
            JsonSerializer.SerializeToElement(new { id = id.ToString(System.Globalization.CultureInfo.InvariantCulture) })));

        var url = reply.GetProperty("url").GetString()!;
        Assert.StartsWith(central.Url + "/s/", url);
        using var http = new HttpClient();
        // GetResult blocks until the page arrives; the page must show the store, the product and
        // the proof code returned with the link.
        var page = http.GetStringAsync(url).GetAwaiter().GetResult();
        Assert.Contains("다라마트", page);
        Assert.Contains("사과", page);
        Assert.Contains(reply.GetProperty("proof_code").GetString()!, page);
    }
}
