using System.Text.Json;

namespace JalvaTec;

// 풍선 도움말(말풍선 가이드) 켜기/끄기 설정 — 사용자별(PC) AppData에 보관.
internal static class TutorialStore
{
    private static string _path = Path.Combine(AppPaths.DataDir, "tutorial.json");
    private static bool? _showBulb;

    // 값이 바뀔 때 발행 — 설정 화면 토글이 떠 있는 동안에도 즉시 반영되게 한다.
    public static event Action? Changed;

    public static bool ShowBulb
    {
        get
        {
            if (_showBulb.HasValue) return _showBulb.Value;
            try
            {
                if (!File.Exists(_path)) _showBulb = true;
                else
                {
                    var s = JsonSerializer.Deserialize<Settings>(File.ReadAllText(_path));
                    // A file holding JSON null yields no record and defaults to on, like a missing
                    // file.
                    _showBulb = s?.ShowBulb ?? true;
                }
            }
            catch { _showBulb = true; }
            return _showBulb.Value;
        }
        set
        {
            // Cached before writing, so a failed save still keeps the choice for this session.
            _showBulb = value;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                File.WriteAllText(_path, JsonSerializer.Serialize(new Settings(value)));
            }
            catch { }
            // Raised even when the save failed or the value did not change, so listeners always
            // follow the cached value.
            Changed?.Invoke();
        }
    }

    // 테스트 전용 :: 저장소 경로를 임시 파일로 바꾸고 캐시를 비운다.
    internal static void OverridePathForTest(string path) { _path = path; _showBulb = null; }

    // 테스트 전용 :: Changed를 외부에서 발행한다(다른 필드가 true인 채로 바뀌는 경로 검증용).
    internal static void NotifyChanged() => Changed?.Invoke();

    private sealed record Settings(bool ShowBulb);
}
