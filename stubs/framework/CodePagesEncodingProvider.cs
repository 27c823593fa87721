// Stand-in for System.Text.CodePagesEncodingProvider (package System.Text.Encoding.CodePages).
// On .NET Framework and Mono every Windows code page (949 for Korean, 1252...) is already built in, and
// the package's net462 build calls Windows' GetCPInfoExW, which Mono lacks: once registered, every
// later GetEncoding (HttpListener's among them) failed. This provider hands each request on to the
// built-in encodings; while it does so it answers null, so Encoding.GetEncoding does not ask it again.
namespace System.Text;

internal sealed class CodePagesEncodingProvider : EncodingProvider
{
    [ThreadStatic] private static bool _asking;

    public static EncodingProvider Instance { get; } = new CodePagesEncodingProvider();

    public override Encoding? GetEncoding(int codepage) => BuiltIn(() => Encoding.GetEncoding(codepage));

    public override Encoding? GetEncoding(string name) => BuiltIn(() => Encoding.GetEncoding(name));

    private static Encoding? BuiltIn(Func<Encoding> get)
    {
        if (_asking) return null;
        _asking = true;
        try { return get(); }
        catch (ArgumentException) { return null; }
        catch (NotSupportedException) { return null; }
        finally { _asking = false; }
    }
}
