namespace JalvaTec;

/// <summary>
/// 화면 적응 모드 — 창 화면비만 믿고 레이아웃을 정하면 화면을 키운 사용자(논리
/// 해상도가 낮아진 대형 화면)에서 탭이 한 줄에 들어가지 않는다.
/// 판정은 창이 아니라 주 모니터의 실제 작업영역으로 한다.
/// </summary>
internal static class ScreenMode
{
    public const string SettingKey = "ui.screen_mode";
    public const string Auto = "auto";
    public const string Wide = "wide";
    public const string Compact = "compact";

    // 자동 판정에서 넓게 모드가 요구하는 논리 작업영역 크기.
    internal const int AutoMaxWidth = 1450;
    /// <summary>
    /// Both limits must be met for wide: 1440×900 is compact because its width is under 1450.
    /// </summary>
    internal const int AutoMaxHeight = 860;

    public static bool IsCompact { get; private set; }

    /// <summary>사용자 선택(auto/wide/compact). 실제 적용은 <see cref="IsCompact"/>.</summary>
    public static string Choice { get; private set; } = Auto;

    /// <summary>모드가 실제로 바뀔 때만(판정 결과가 달라질 때만) 발생한다.</summary>
    public static event Action? Changed;

    /// <summary>
    /// Case and surrounding spaces are ignored. Null or unknown values become auto.
    /// </summary>
    public static string Normalize(string? value) => value?.Trim().ToLowerInvariant() switch
    {
        Wide => Wide,
        Compact => Compact,
        _ => Auto,
    };

    internal static bool Decide(string choice, Size workingArea) => Normalize(choice) switch
    {
        Wide => false,
        Compact => true,
        _ => workingArea.Width < AutoMaxWidth || workingArea.Height < AutoMaxHeight,
    };

    internal static Size CurrentWorkingArea()
        => Screen.PrimaryScreen?.WorkingArea.Size ?? new Size(1920, 1040);

    public static void Load(AppDb db)
    {
        Choice = Normalize(db.GetSetting(SettingKey, Auto));
        // Load sets the mode silently and never raises Changed.
        IsCompact = Decide(Choice, CurrentWorkingArea());
    }

    public static void Set(AppDb db, string choice)
    {
        Choice = Normalize(choice);
        // The choice is saved even when the resulting mode stays the same.
        db.SaveSetting(SettingKey, Choice);
        bool next = Decide(Choice, CurrentWorkingArea());
        // Switching auto to wide on a large screen changes nothing, so no event fires.
        if (next == IsCompact) return;
        IsCompact = next;
        Changed?.Invoke();
    }

    /// <summary>콤보 항목 문구(자동/넓게/좁게).</summary>
    public static string Label(string choice) => Normalize(choice) switch
    {
        Wide => "넓게(큰 화면)",
        Compact => "좁게(화면 확대 사용 시)",
        _ => "자동",
    };

    /// <summary>지금 판정 요약 — 사용자 진단·문의용.</summary>
    public static string Describe()
    {
        var wa = CurrentWorkingArea();
        string now = IsCompact ? "좁게" : "넓게";
        return Choice == Auto
            ? $"자동 → 지금 {now} (화면 {wa.Width}×{wa.Height})"
            : $"{Label(Choice)} (화면 {wa.Width}×{wa.Height})";
    }

    internal static void SetForTest(bool compact) => IsCompact = compact;
}
