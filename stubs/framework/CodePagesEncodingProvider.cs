// Stand-in for System.Text.CodePagesEncodingProvider (package System.Text.Encoding.CodePages).
// On .NET Framework and Mono every Windows code page (949 for Korean, 1252...) is already built in, and
// the package's net462 build calls Windows' GetCPInfoExW, which Mono lacks: once registered, every
// later GetEncoding (HttpListener's among them) failed. This provider adds no encoding of its own, so
// the program's Encoding.RegisterProvider(CodePagesEncodingProvider.Instance) leaves the built-in ones.
namespace System.Text;

internal sealed class CodePagesEncodingProvider : EncodingProvider
{
    public static EncodingProvider Instance { get; } = new CodePagesEncodingProvider();

    public override Encoding? GetEncoding(int codepage) => null;

    public override Encoding? GetEncoding(string name) => null;
}
