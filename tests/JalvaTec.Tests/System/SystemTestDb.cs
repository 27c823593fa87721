namespace JalvaTec.Tests;

/// <summary>시험마다 따로 쓰는 임시 장부(끝나면 지운다).</summary>
internal sealed class SystemTestDb : IDisposable
{
    public string Dir { get; } = Path.Combine(Path.GetTempPath(), "bjb-sys-" + Guid.NewGuid().ToString("N"));
    public AppDb Db { get; }

    public SystemTestDb()
    {
        Directory.CreateDirectory(Dir);
        Db = new AppDb(Path.Combine(Dir, "barojangbu_cs.db"));
    }

    public void Dispose()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}
