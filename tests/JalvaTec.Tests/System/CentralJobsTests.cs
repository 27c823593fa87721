namespace JalvaTec.Tests;

/// <summary>The jobs that go through the central server, against its stand-in (stubs/central).</summary>
public class CentralJobsTests
{
    private const string Serial = "BJB-20250101-ABCD-0123456789ABCDEF0123";

    [Fact]
    public void CloudBackupGoesUpSealedAndComesBackOnlyWithTheShopsNumberAndPhrase()
    {
        using var t = new SystemTestDb();
        using var central = new CentralStandIn(Path.Combine(t.Dir, "central"),
            $$"""[{"cid":"c1","store":"가나상회","serial":"{{Serial}}","bizNo":"220-81-62517"}]""");
        t.Db.SaveSetting("central.base_url", central.Url);
        t.Db.SaveSetting("license.key", Serial);
        BackupService.BackupDirOverride = Path.Combine(t.Dir, "backups");
        BackupService.DatabasePathOverride = t.Db.LedgerPath;
        RemoteBackupService.State.PathOverride = Path.Combine(t.Dir, "remote_backup.json");
        try
        {
            t.Db.SaveSetting("company.name", "가나상회");
            var phrase = RemoteBackupService.EnableAsync(t.Db, escrow: false).GetAwaiter().GetResult();
            Assert.Contains("클라우드에 올렸습니다", RemoteBackupService.UploadNowAsync(t.Db).GetAwaiter().GetResult());
            Assert.Equal(1, RemoteBackupService.StatusAsync(t.Db).GetAwaiter().GetResult().Count);

            var wrong = Assert.Throws<InvalidOperationException>(() => RemoteBackupService.ListAsync(t.Db, Serial, "1234567890").GetAwaiter().GetResult());
            Assert.Contains("사업자등록번호가 맞지 않습니다", wrong.Message);
            var list = RemoteBackupService.ListAsync(t.Db, Serial, "2208162517").GetAwaiter().GetResult();
            var file = Assert.Single(list.Files);
            var key = Assert.Single(list.Keys);
            Assert.Null(list.EscrowKey);
            Assert.Null(RemoteBackupService.OpenKey(key, RemoteBackupService.NewPhrase()));
            var dek = RemoteBackupService.OpenKey(key, phrase)!;
            RemoteBackupService.ProveAsync(t.Db, Serial, "2208162517", key.KeyId, dek).GetAwaiter().GetResult();
            Assert.NotEqual("", RemoteBackupService.RestoreTicket(t.Db, Serial));

            var restored = RemoteBackupService.DownloadAsync(t.Db, Serial, "2208162517", file, dek).GetAwaiter().GetResult();
            Assert.Equal("ok", BackupService.QuickCheck(restored));
            Assert.Equal("가나상회", new AppDb(restored).GetSetting("company.name", ""));
            var noEscrow = Assert.Throws<InvalidOperationException>(() => RemoteBackupService.AskEscrowAsync(t.Db, Serial, "2208162517").GetAwaiter().GetResult());
            Assert.Contains("맡긴 복구 문구가 없습니다", noEscrow.Message);
        }
        finally
        {
            BackupService.BackupDirOverride = null;
            BackupService.DatabasePathOverride = null;
            RemoteBackupService.State.PathOverride = null;
        }
    }

    [Fact]
    public void PhoneTextOrderIsFiledOnceAndThePhoneSeesTheNote()
    {
        using var t = new SystemTestDb();
        using var central = new CentralStandIn(Path.Combine(t.Dir, "central"));
        t.Db.SaveSetting("central.base_url", central.Url);
        try
        {
            var (url, phones) = PhoneLink.PairAsync(t.Db).GetAwaiter().GetResult();
            PhoneLink.Stop();
            Assert.Equal(0, phones);
            var code = url.Substring(url.IndexOf("pair=", StringComparison.Ordinal) + 5).Split('#')[0];
            var token = central.Post("/m/ph/join", new { code, device = "갤럭시" }).GetProperty("token").GetString();
            var job = central.Post("/m/ph/job", new { token, job = new { kind = "text", mode = "purchase", text = "가나상회\n배추 10포기 3000원" } })
                .GetProperty("id").GetString()!;

            Assert.Equal(1, PhoneLink.PollOnceAsync(t.Db).GetAwaiter().GetResult());
            Assert.Equal(0, PhoneLink.PollOnceAsync(t.Db).GetAwaiter().GetResult());
            var row = Assert.Single(t.Db.GetTelegramInboxForList(DateTime.Today.AddDays(-1), DateTime.Today));
            Assert.Equal("대기", row.Status);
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
        using var central = new CentralStandIn(data,
            """[{"cid":"c1","store":"가나상회","bizNo":"2208162517","daysLeft":-3,"status":"active"},{"cid":"c2","store":"다라마트","daysLeft":200,"status":"active"}]""");
        t.Db.SaveSetting("central.base_url", central.Url);
        Assert.True(CentralPublisher.EnsureRegisteredAsync(t.Db).GetAwaiter().GetResult().Ok);

        Assert.Null(OperatorClient.WhoAmIAsync(t.Db).GetAwaiter().GetResult());
        Assert.False(OperatorClient.Hint(t.Db));

        File.WriteAllText(Path.Combine(data, "operators.json"), $"[\"{CentralPublisher.InstallId(t.Db)}\"]");
        Assert.NotNull(OperatorClient.WhoAmIAsync(t.Db).GetAwaiter().GetResult());
        Assert.True(OperatorClient.Hint(t.Db));
        var expired = OperatorClient.CustomersAsync(t.Db, "", "expired").GetAwaiter().GetResult();
        Assert.Equal("가나상회", Assert.Single(expired.Customers).Store);
        Assert.Equal(2, OperatorClient.CustomersAsync(t.Db, null, "nonsense").GetAwaiter().GetResult().Total);
        DemoMode.MarkerPathForTest = null;
    }
}
