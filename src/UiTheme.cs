/*
 * Holds the application's colour palette: fixed neutral and status colours, plus accent colours
 * taken from one selectable preset. Load picks the preset from a stored setting. The accent
 * properties and StyleButton read Current each time they run, so anything styled before Load gets
 * the first preset's colours. Tint colours are computed from a base colour with Blend rather than
 * stored.
 */
using System.Drawing;

namespace JalvaTec;

internal static class UiTheme
{
    /// <summary>사용자가 고른 색상표는 기능별 의미색(위험/성공)과 분리해 유지한다.</summary>
    internal sealed record ThemePreset(string Key, string Name, Color Accent, Color AccentDark, Color HeaderStart);

    /// <summary>
    /// The first entry is the fallback preset. It is the initial Current and is also used whenever
    /// the stored key matches no preset.
    /// </summary>
    public static readonly ThemePreset[] Presets =
    [
        new("blue", "바로장부 블루 (기본)", Color.FromArgb(37, 99, 235), Color.FromArgb(29, 78, 216), Color.FromArgb(30, 58, 95)),
        new("naver", "초록", Color.FromArgb(3, 199, 90), Color.FromArgb(2, 161, 75), Color.FromArgb(11, 92, 46)),
        new("douzone", "청록", Color.FromArgb(0, 166, 160), Color.FromArgb(0, 139, 134), Color.FromArgb(4, 74, 71)),
        new("hometax", "남색", Color.FromArgb(31, 58, 95), Color.FromArgb(18, 38, 63), Color.FromArgb(16, 30, 51)),
        new("market", "도매시장 오렌지", Color.FromArgb(245, 158, 11), Color.FromArgb(217, 119, 6), Color.FromArgb(124, 68, 4)),
    ];

    public static readonly Color PageBg = Color.FromArgb(244, 246, 248);
    public static readonly Color PanelBg = Color.FromArgb(248, 250, 252);
    public static readonly Color Surface = Color.White;
    public static readonly Color HeaderBg = Color.FromArgb(238, 242, 247);
    public static readonly Color Border = Color.FromArgb(203, 213, 225);
    public static readonly Color BorderLight = Color.FromArgb(226, 232, 240);
    public static readonly Color GridLine = Color.FromArgb(209, 213, 219);
    public static readonly Color TextPrimary = Color.FromArgb(15, 23, 42);
    public static readonly Color TextStrong = Color.FromArgb(30, 41, 59);
    public static readonly Color TextSecondary = Color.FromArgb(71, 85, 105);
    public static readonly Color TextMuted = Color.FromArgb(100, 116, 139);
    public static readonly Color TextFaint = Color.FromArgb(148, 163, 184);
    public static readonly Color Success = Color.FromArgb(5, 150, 105);
    public static readonly Color Warning = Color.FromArgb(217, 119, 6);
    public static readonly Color Danger = Color.FromArgb(220, 38, 38);
    public static readonly Color DangerDark = Color.FromArgb(185, 28, 28);
    public static readonly Color WarningDark = Color.FromArgb(180, 83, 9);
    public static Font F(float pt, FontStyle style = FontStyle.Regular) => LabelFonts.Get(pt, style);   // 공유 글꼴 — Dispose 하지 않는다
    public static readonly Color DiffAccent = Color.FromArgb(237, 233, 254);   // 원장에서 따로 짚는 칸의 바탕
    public static readonly Color BackgroundDeep = Color.FromArgb(241, 245, 249);   // 명단 화면처럼 한 겹 깊은 바탕
    public static readonly Color SidebarBg = Color.FromArgb(241, 245, 249);
    /// <summary>
    /// Static fields initialise in declaration order, so these aliases must stay below Border and
    /// BorderLight to receive their values.
    /// </summary>
    public static readonly Color FrameLine = Border;
    /// <summary>설정 묶음(섹션) 머리의 테두리.</summary>
    public static readonly Color SectionBorder = BorderLight;

    /// <summary>이미 만든 단추에 바로장부 단추 모양을 입힌다(accent 면 강조색).</summary>
    public static void StyleButton(ButtonBase b, bool accent = false)
    {
        b.FlatStyle = FlatStyle.Flat;
        b.UseVisualStyleBackColor = false;
        // Accent and AccentDark are read at call time, so a button styled before Load changes the
        // preset keeps the old colours until it is styled again.
        b.BackColor = accent ? Accent : Color.White;
        b.ForeColor = accent ? Color.White : TextStrong;
        b.FlatAppearance.BorderColor = accent ? AccentDark : BorderLight;
        b.Cursor = Cursors.Hand;
    }

    /// <summary>
    /// Declared after Presets, so the array already exists when this initialiser runs; only Load
    /// changes it.
    /// </summary>
    public static ThemePreset Current { get; private set; } = Presets[0];
    public static Color Accent => Current.Accent;
    public static Color AccentDark => Current.AccentDark;
    /// <summary>
    /// With the first preset's accent (37, 99, 235) and ratio 0.84: red is 37 + 218 × 0.84 =
    /// 220.12, which becomes 220; green becomes 230; blue is 235 + 20 × 0.84 = 251.8, which becomes
    /// 251.
    /// </summary>
    public static Color AccentTint => Blend(Current.Accent, Color.White, 0.84);
    public static Color AccentSoft => Blend(Current.Accent, Color.White, 0.90);
    public static Color TitleColor => Current.HeaderStart;
    public static Color SuccessTint => Blend(Success, Color.White, 0.88);
    public static Color WarningTint => Blend(Warning, Color.White, 0.88);
    public static Color DangerTint => Blend(Danger, Color.White, 0.88);

    public static void Load(AppDb db)
    {
        string key = db.GetSetting("ui.theme", "");
        // Keys are compared ordinally and case-sensitively; a key that matches no preset falls
        // back to Presets[0] instead of failing.
        Current = Presets.FirstOrDefault(x => x.Key == key) ?? Presets[0];
        HelpTips.Load(db);
        // 입력 칸 묶음색은 색상표를 바꿔도 같은 값이다.
        EntryZoneColors.Load(db);
    }

    /// <summary>
    /// Moves each channel from color towards background by backgroundRatio: 0 returns color, 1
    /// returns background, and the int cast truncates fractions. Keep the ratio between 0 and 1 so
    /// every channel stays within the 0 to 255 that FromArgb accepts; the result is always opaque.
    /// </summary>
    public static Color Blend(Color color, Color background, double backgroundRatio) => Color.FromArgb(
        (int)(color.R + (background.R - color.R) * backgroundRatio),
        (int)(color.G + (background.G - color.G) * backgroundRatio),
        (int)(color.B + (background.B - color.B) * backgroundRatio));
}
