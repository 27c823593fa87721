namespace JalvaTec;

/// <summary>
/// 설명 풍선. 환경설정의 [풍선 도움말]이 꺼져 있으면 뜨지 않고, 켜고 끄면 열린 화면에도 바로 적용된다.
/// </summary>
internal class HelpTip : ToolTip
{
    public HelpTip()
    {
        AutoPopDelay = 10000;
        InitialDelay = 500;
        ReshowDelay = 200;
        ShowAlways = true;
        Active = HelpTips.On;
        HelpTips.Register(this);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) HelpTips.Unregister(this);
        base.Dispose(disposing);
    }
}

/// <summary>풍선 도움말 켜기·끄기 설정(ui.help_tips, 기본 켬).</summary>
internal static class HelpTips
{
    public const string SettingKey = "ui.help_tips";
    private static readonly List<WeakReference<HelpTip>> Live = new();

    public static bool On { get; private set; } = true;

    public static void Load(AppDb db) => Apply(db.GetSetting(SettingKey, "1") != "0");

    public static void Set(AppDb db, bool on)
    {
        db.SaveSetting(SettingKey, on ? "1" : "0");
        Apply(on);
    }

    private static void Apply(bool on)
    {
        On = on;
        List<HelpTip> tips;
        lock (Live)
        {
            Live.RemoveAll(w => !w.TryGetTarget(out _));
            tips = Live.Select(w => w.TryGetTarget(out var t) ? t : null).OfType<HelpTip>().ToList();
        }
        foreach (var tip in tips) tip.Active = on;
    }

    internal static void Register(HelpTip tip)
    {
        lock (Live)
        {
            // Dead references are swept now and then so the list does not grow without bound.
            if (Live.Count > 256) Live.RemoveAll(w => !w.TryGetTarget(out _));
            Live.Add(new WeakReference<HelpTip>(tip));
        }
    }

    internal static void Unregister(HelpTip tip)
    {
        lock (Live) Live.RemoveAll(w => !w.TryGetTarget(out var t) || ReferenceEquals(t, tip));
    }
}
