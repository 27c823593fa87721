/*
 * Records hold a parsed voice intent, an answer with a success flag, and usage counts against
 * daily and monthly limits.
 */
namespace JalvaTec;

/// <summary>語音意圖判斷結果。</summary>
internal sealed record VoiceIntent(
    string Heard = "",
    string Intent = "unknown",
    string Page = "",
    string Period = "",
    string Partner = "",
    string Item = "",
    double Confidence = 0);

/// <summary>語音回答結果。</summary>
internal sealed record VoiceAnswer(bool Ok, string Text);

/// <summary>語音用量狀態。</summary>
internal sealed record VoiceStatus(
    bool Enabled,
    int Today,
    int DayLimit,
    int Month,
    int MonthLimit,
    string Note = "")
{
    /// <summary>
    /// Takes the smaller remaining quota, floored at zero: DayLimit 10, Today 3, MonthLimit 100,
    /// Month 98 gives 2.
    /// </summary>
    public int LeftToday => Math.Max(0, Math.Min(DayLimit - Today, MonthLimit - Month));
}
