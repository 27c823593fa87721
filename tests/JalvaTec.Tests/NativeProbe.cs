namespace JalvaTec.Tests;
public class NativeProbe
{
    [Fact]
    public void Skia() { using var b = new SkiaSharp.SKBitmap(10, 10); Assert.Equal(10, b.Width); }
    [Fact]
    public void Sqlite() { using var c = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=:memory:"); c.Open(); using var cmd = c.CreateCommand(); cmd.CommandText = "select sqlite_version()"; Assert.NotNull(cmd.ExecuteScalar()); }
}
