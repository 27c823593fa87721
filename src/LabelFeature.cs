namespace JalvaTec;

/// <summary>라벨출력기 기능을 쓰는가 — 환경설정 › 프로그램 시작의 '라벨출력기 사용'(기본 켬).
/// 끄면 라벨 메뉴·단추만 숨고 자료는 그대로 남는다.</summary>
internal static class LabelFeature
{
    public const string Key = "label.enabled";

    public static bool Enabled(AppDb db) => db.GetSetting(Key, "1") != "0";
}
