/*
 * Stand-in for the reader of the 아이탑시드 Access data file (Data\default.mdb). Like the 판매틀
 * reader it needs the Access database engine (OleDb), which does not run under Mono on this machine,
 * so opening a file here refuses with a message that says so.
 */
namespace JalvaTec;

/// <summary>아이탑시드 Access 자료 읽기 — 이 PC에서는 Access 엔진이 없어 열지 않는다.</summary>
internal sealed class ITopSeedMdbSource : AccessEngineMissingSource
{
    internal const string NotHereMessage =
        "이 PC에서는 아이탑시드 Access 파일(default.mdb)을 열 수 없습니다(Access 엔진 없음). 윈도 PC에서 이전 파일을 만들어 주세요.";

    public ITopSeedMdbSource(string path) : base(path, "아이탑시드", NotHereMessage) { }
}
