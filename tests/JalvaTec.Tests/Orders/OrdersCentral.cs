namespace JalvaTec.Tests;

/// <summary>시험마다 띄우는 중앙 서버 대역(stubs/central/server.py)과, 그 서버를 보는 장부들.</summary>
internal sealed class OrdersCentral : IDisposable
{
    private readonly string _dataDir = Path.Combine(Path.GetTempPath(), "bjb-central-" + Guid.NewGuid().ToString("N"));
    private readonly CentralStandIn _central;
    private readonly List<SystemTestDb> _ledgers = [];
    public string BaseUrl => _central.Url;

    public OrdersCentral() => _central = new CentralStandIn(_dataDir);

    /// <summary>서버를 보는 새 장부 — 상호·사업자번호를 적고 발행키를 받아 둔다.</summary>
    public AppDb Ledger(string name, string biz)
    {
        var t = new SystemTestDb();
        _ledgers.Add(t);
        t.Db.SaveSetting("central.base_url", BaseUrl);
        t.Db.SaveSetting("company.name", name);
        t.Db.SaveSetting("company.business_number", biz);
        Assert.True(CentralPublisher.EnsureRegisteredAsync(t.Db).GetAwaiter().GetResult().Ok);
        return t.Db;
    }

    /// <summary>폰·손님·시험 칸처럼 서명 없이 부르는 길.</summary>
    public string Post(string path, string json) => _central.Post(path, json);

    public void Dispose()
    {
        _central.Dispose();
        foreach (var t in _ledgers) t.Dispose();
        try { Directory.Delete(_dataDir, true); } catch (IOException) { }
    }
}
