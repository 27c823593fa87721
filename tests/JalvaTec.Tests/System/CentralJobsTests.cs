/*
 * Tests the jobs that go through the central server by starting its Python server script on a free
 * local port, each test with its own data folder, and pointing the ledger's central.base_url
 * setting at it. Each test then checks what the program's services return or throw. Every test
 * gets a fresh temporary ledger from SystemTestDb, so settings and files do not carry between
 * tests. Static hooks that a test changes (RemoteBackupService.State.PathOverride,
 * DemoMode.MarkerPathForTest) and PhoneLink's running state are reset afterwards.
 */
namespace JalvaTec.Tests;

/// <summary>The jobs that go through the central server, against its stand-in (stubs/central).</summary>
public class CentralJobsTests
{
    [Fact]
    public void CloudBackupIsALicensedJobRefusedWithTheProgramsOwnMessage()
    {
        using var t = new SystemTestDb();
        using var central = new CentralStandIn(Path.Combine(t.Dir, "central"));
        t.Db.SaveSetting("central.base_url", central.Url);
        // This ledger was just created, so the test expects both enabling the backup and listing
        // it to be refused.
        var on = Assert.Throws<InvalidOperationException>(() => RemoteBackupService.EnableAsync(t.Db, escrow: false).GetAwaiter().GetResult());
        // The restore side as this PC's form fills it: no key in the ledger.
        var back = Assert.Throws<InvalidOperationException>(() => RemoteBackupService.ListAsync(t.Db, "", "2208162517").GetAwaiter().GetResult());
        // The two refusals must carry exactly this text from the program itself, not the server's
        // own answer.
        Assert.All(new[] { on.Message, back.Message }, m => Assert.Equal("인증키 사용 기간이 끝났거나 이 PC가 등록되어 있지 않아 올릴 수 없습니다.", m));
    }

    [Fact]
    public void AnUploadThatCannotWriteThisPcsStateLetsTheNextUploadTry()
    {
        using var t = new SystemTestDb();
        // 이 PC의 상태 파일 자리에 폴더가 있어 쓰지 못한다.
        RemoteBackupService.State.PathOverride = Directory.CreateDirectory(Path.Combine(t.Dir, "state")).FullName;
        try
        {
            var first = Assert.Throws<InvalidOperationException>(() => RemoteBackupService.UploadAsync(t.Db, "snap.db", DateTime.Now).GetAwaiter().GetResult());
            var second = Assert.Throws<InvalidOperationException>(() => RemoteBackupService.UploadAsync(t.Db, "snap.db", DateTime.Now).GetAwaiter().GetResult());
            // Matching messages show that the first failed upload left nothing behind that blocks
            // or changes the next attempt.
            Assert.Equal(first.Message, second.Message);
        }
        finally { RemoteBackupService.State.PathOverride = null; }
    }

    [Fact]
    public void PhoneTextOrderIsFiledOnceAndThePhoneSeesTheNote()
    {
        using var t = new SystemTestDb();
        using var central = new CentralStandIn(Path.Combine(t.Dir, "central"));
        t.Db.SaveSetting("central.base_url", central.Url);
        try
        {
            // PairAsync returns the pairing URL and the count of phones already paired, which is 0
            // here. PhoneLink is stopped at once, so jobs below are fetched only by the explicit
            // PollOnceAsync calls.
            var (url, phones) = PhoneLink.PairAsync(t.Db).GetAwaiter().GetResult();
            PhoneLink.Stop();
            Assert.Equal(0, phones);
            // The code is the text after "pair=" up to any '#'. For example, "…?pair=AB12#k" gives
            // "AB12".
            var code = url.Substring(url.IndexOf("pair=", StringComparison.Ordinal) + 5).Split('#')[0];
            // The phone side joins with that code to get a token, then posts a text job in
            // purchase mode. The returned id is the key of the note read back below.
            var token = central.Post("/m/ph/join", new { code, device = "갤럭시" }).GetProperty("token").GetString();
            var job = central.Post("/m/ph/job", new { token, job = new { kind = "text", mode = "purchase", text = "가나상회\n배추 10포기 3000원" } })
                .GetProperty("id").GetString()!;

            // The first poll files exactly one job and the second files none, which is what "filed
            // once" means here.
            Assert.Equal(1, PhoneLink.PollOnceAsync(t.Db).GetAwaiter().GetResult());
            Assert.Equal(0, PhoneLink.PollOnceAsync(t.Db).GetAwaiter().GetResult());
            // The filed item is looked up in the range yesterday to today.
            var row = Assert.Single(t.Db.GetTelegramInboxForList(DateTime.Today.AddDays(-1), DateTime.Today));
            Assert.Equal("대기", row.Status);
            // The phone reads its notes by token, and the note under this job's id must start with
            // this inbox text.
            Assert.StartsWith("매입 검수함 · 글", central.Post("/m/ph/notes", new { token }).GetProperty("notes").GetProperty(job).GetString());
            Assert.Single(RelayLink.LoadPhonesAsync(t.Db).GetAwaiter().GetResult().Phones);
        }
        finally { PhoneLink.Stop(); }
    }

    [Fact]
    public void OperatorConsoleOpensOnlyOnADesignatedPcAndFiltersCustomers()
    {
        using var t = new SystemTestDb();
        DemoMode.MarkerPathForTest = Path.Combine(t.Dir, "operator_pc.dat"); // not this machine's own marker
        var data = Path.Combine(t.Dir, "central");
        // The seeded customers are c1 with -3 days left and c2 with 200, so only c1 counts as
        // expired.
        using var central = new CentralStandIn(data,
            """[{"cid":"c1","store":"가나상회","bizNo":"2208162517","daysLeft":-3,"status":"active"},{"cid":"c2","store":"다라마트","daysLeft":200,"status":"active"}]""");
        t.Db.SaveSetting("central.base_url", central.Url);
        // Registering gives this install the id that operators.json lists below.
        Assert.True(CentralPublisher.EnsureRegisteredAsync(t.Db).GetAwaiter().GetResult().Ok);

        // Before this install is listed as an operator, WhoAmI returns null and Hint is false.
        Assert.Null(OperatorClient.WhoAmIAsync(t.Db).GetAwaiter().GetResult());
        Assert.False(OperatorClient.Hint(t.Db));

        // Writing this install's id into the server's operators.json makes this PC an operator.
        File.WriteAllText(Path.Combine(data, "operators.json"), $"[\"{CentralPublisher.InstallId(t.Db)}\"]");
        Assert.NotNull(OperatorClient.WhoAmIAsync(t.Db).GetAwaiter().GetResult());
        Assert.True(OperatorClient.Hint(t.Db));
        var expired = OperatorClient.CustomersAsync(t.Db, "", "expired").GetAwaiter().GetResult();
        Assert.Equal("가나상회", Assert.Single(expired.Customers).Store);
        // An unknown filter with null search text is expected to leave both customers in Total.
        Assert.Equal(2, OperatorClient.CustomersAsync(t.Db, null, "nonsense").GetAwaiter().GetResult().Total);
        // Clears the static marker path so later tests use the default.
        DemoMode.MarkerPathForTest = null;
    }

    [Fact]
    public void ThePhonesLedgerTotalCountsEverySaleOfThePeriod()
    {
        using var t = new SystemTestDb();
        var store = t.Db.SavePartner(new Partner(0, PartnerKind.Store, "한빛식당", "", "", "", "", "", true));
        // 201 sales of 1,000 each, all dated today, give a total of 201,000.
        for (var i = 0; i < 201; i++)
            t.Db.SaveTransaction(new TransactionDraft(0, DateTime.Today, TransactionKind.Sale, store, "한빛식당", "",
                [new TransactionLine(0, "", "양파", "", "", "망", 1m, 1000m, 1000m, "")]));
        var q = new System.Collections.Specialized.NameValueCollection { ["kind"] = "sale", ["from"] = $"{DateTime.Today:yyyy-MM-dd}", ["to"] = $"{DateTime.Today:yyyy-MM-dd}" };
        var (status, payload) = WebShareService.ReadApi(t.Db, "ledger", q);
        var ledger = System.Text.Json.JsonDocument.Parse(System.Text.Json.JsonSerializer.Serialize(payload)).RootElement;
        // Count and total cover all 201 sales while rows stops at 200, so the totals cannot be
        // summed from the returned rows.
        Assert.Equal((200, 201, 201000m, 200), (status, ledger.GetProperty("count").GetInt32(), ledger.GetProperty("total").GetDecimal(), ledger.GetProperty("rows").GetArrayLength()));
    }
}
