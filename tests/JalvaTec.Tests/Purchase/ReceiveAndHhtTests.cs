/*
 * Covers the receive-only mode and the handheld terminal API. ReceiveMode decides from arguments
 * and the saved PC mode whether to start. ReceiveMainForm fetches a slip by code through static
 * hooks. The HHT test starts WebShareService on a free port and drives pairing, lookup and batch
 * upload over HTTP. Hooks, the server and pairing state outlive a test, so Dispose resets them
 * before the ledger goes.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace JalvaTec.Tests;

/// <summary>매입받기 모드와 PDA(HHT) 창구.</summary>
public class ReceiveAndHhtTests : IDisposable
{
    private readonly SystemTestDb _t = new();

    public void Dispose()
    {
        ReceiveClient.FetchForTest = null;
        ReceiveClient.HelloForTest = null;
        WebShareService.Stop();
        HhtPairing.Clear();
        _t.Dispose();
    }

    [Fact]
    public void ReceiveModeStartsFromTheArgumentOrTheSavedPcMode()
    {
        Assert.True(ReceiveMode.ShouldStart(["--receive"], _t.Db));
        Assert.False(ReceiveMode.ShouldStart([], _t.Db));
        _t.Db.SaveSetting("app.pc_mode", ReceiveMode.PcModeValue);
        Assert.True(ReceiveMode.ShouldStart([], _t.Db));
        // --full wins over a saved receive PC mode, while --receive starts it with no saved mode.
        Assert.False(ReceiveMode.ShouldStart(["--full"], _t.Db));
    }

    [Fact]
    public async Task ReceivedCodeOpensTheSlipUntilTheTrialEnds()
    {
        const string json = """{"token":"t1","supplier":"가락상회","store_name":"우리가게","sale_date":"2026-03-02","items":[{"name":"양파","quantity":3,"unit_price":12000,"amount":36000},{"name":"대파","quantity":1,"unit_price":5000,"amount":5000}]}""";
        // Only code 123456 yields the slip JSON. Under the first trial answer the fetch succeeds
        // with the supplier and 2 lines.
        ReceiveClient.FetchForTest = code => code == "123456" ? json : null;
        ReceiveClient.HelloForTest = () => new ReceiveTrial(10, false, "2026-03-01", false);
        using var form = new ReceiveMainForm(_t.Db) { SuppressMessagesForTest = true };
        await form.RefreshTrialAsync();
        form.CodeBoxForTest.Text = "123456";
        await form.FetchAsync();
        Assert.Equal(("가락상회", 2), (form.DocForTest!.Supplier, form.DocForTest.Lines.Count));

        // RefreshTrialAsync runs again so the form picks up this answer; the same code then opens
        // no slip and the status mentions 체험.
        ReceiveClient.HelloForTest = () => new ReceiveTrial(0, true, "2026-03-01", false);
        await form.RefreshTrialAsync();
        form.CodeBoxForTest.Text = "123456";
        await form.FetchAsync();
        Assert.Contains("체험", form.StatusForTest);
    }

    /// <summary>
    /// Serializes an anonymous object into a UTF-8 JSON request body.
    /// </summary>
    private static StringContent Json(object value) => new(JsonSerializer.Serialize(value), Encoding.UTF8, "application/json");

    [Fact]
    public async Task PairedTerminalSendsABatchIntoThePurchaseList()
    {
        var db = _t.Db;
        long supplier = db.SavePartner(new Partner(0, PartnerKind.Supplier, "가락상회", "", "", "", "", "", true));
        long onion = db.SaveProduct(new Product(0, "", "양파", "국산", "15kg", "망", 0m, 0m, true));
        db.SaveProductBarcode("8801234567893", onion, 1m, "낱개", "시험");
        db.SaveSetting(HhtBatches.PurchaseInboxKey, "1");
        // A free port keeps the listener off ports already in use.
        db.SaveSetting("api.port", LicenseTests.FreePort().ToString());
        Assert.True(WebShareService.TryStart(db).ok);
        using var http = new HttpClient { BaseAddress = new Uri($"http://localhost:{WebShareService.Port}/api/hht/") };

        // Without the code shown in the settings, no terminal is let in.
        Assert.Equal(403, (int)(await http.PostAsync("pair", Json(new { code = "000000", deviceId = "pda-1" }))).StatusCode);
        // No code exists before NewCode, so 000000 above got 403. The token from pairing must then
        // be sent as a Bearer header, since ping without it answers 401.
        var code = HhtPairing.NewCode();
        var paired = await http.PostAsync("pair", Json(new { code, deviceId = "pda-1", name = "창고 PDA" }));
        var token = JsonDocument.Parse(await paired.Content.ReadAsStringAsync()).RootElement.GetProperty("token").GetString();
        Assert.Equal(401, (int)(await http.GetAsync("ping")).StatusCode);
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);

        var lookup = JsonDocument.Parse(await http.GetStringAsync("lookup?barcode=8801234567893")).RootElement;
        Assert.Equal(onion, lookup.GetProperty("item").GetProperty("id").GetInt64());
        // One line of 4 at 3,000 makes the 12,000 total checked below. The same batch, key
        // included, is sent twice.
        var batch = new
        {
            key = "pda-1#1", mode = "P", tradeDay = DateTime.Today.ToString("yyyy-MM-dd"), supplierId = supplier,
            lines = new[] { new { barcode = "8801234567893", qty = 4, buyPrice = 3000 } },
        };
        var sent = JsonDocument.Parse(await (await http.PostAsync("batches", Json(batch))).Content.ReadAsStringAsync()).RootElement;
        Assert.True(sent.GetProperty("received").GetBoolean());
        // The batch lands as one scan in today's purchase list, marked as an HHT scan.
        var scan = Assert.Single(db.GetAutoScanItemsForList("purchase", DateTime.Today));
        Assert.True(HhtBatches.IsHhtScan(scan));
        Assert.Equal(("가락상회", 12000m), (scan.PartnerName, scan.TotalAmount));
        // Sending the same batch again only confirms it.
        var again = JsonDocument.Parse(await (await http.PostAsync("batches", Json(batch))).Content.ReadAsStringAsync()).RootElement;
        Assert.True(again.GetProperty("duplicate").GetBoolean());
        Assert.Single(db.GetAutoScanItemsForList("purchase", DateTime.Today));
    }
}
