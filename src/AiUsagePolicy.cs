/*
 * Decides how many usage units an AI scan costs and checks them against day and month limits.
 * Limits are reduced when the trial flag is set. It also asks the user for consent before paid
 * scans. Gate hands out one single-slot semaphore per database object, so callers can run AI
 * requests for that database one at a time.
 */
namespace JalvaTec;

using System.Runtime.CompilerServices;

/// <summary>AI 인식 사용량 한도와 차감 안내. 호출은 DB마다 하나씩만 나간다.
/// 3.5 Flash-Lite는 1회당 약 1.67회분으로 센다.</summary>
internal static class AiUsagePolicy
{
    internal const int DefaultDailyLimit = 200;
    internal const int DefaultMonthlyLimit = 3000;

    /// <summary>무료 체험의 호출 한도 축소 배율. 설정 한도(없으면 기본값)를 이 값으로 나눈다.</summary>
    internal const int TrialDivisor = 3;

    /// <summary>
    /// The weak table lets a database's semaphore go away with the database object.
    /// </summary>
    private static readonly ConditionalWeakTable<AppDb, SemaphoreSlim> Gates = new();

    internal static SemaphoreSlim Gate(AppDb db) => Gates.GetValue(db, _ => new SemaphoreSlim(1, 1));

    internal static decimal Units(string model)
        => model == "gemini-3.5-flash-lite" ? Flash35Units : 1m;

    /// <summary>
    /// Five thirds, so three calls add up to five units.
    /// </summary>
    internal const decimal Flash35Units = 1.6666666666666666666666666667m;

    /// <summary>이번 요청에 차감할 회분. 무료(모의 인식)는 0, Gemini 외 제공자는 1회분이다.</summary>
    internal static decimal ReserveUnits(AppDb db, IAiVisionProvider provider)
    {
        // A provider that is not paid costs nothing, whatever model is configured.
        if (!provider.IsPaid) return 0m;
        if (provider is not GeminiVisionProvider)
            return 1m;
        string model = db.GetSetting("ai.gemini_model", "gemini-3.5-flash-lite").Trim();
        // An empty model setting and the 2.5 model name both count as 3.5 Flash-Lite. Any other
        // model name costs 1 unit.
        if (model.Length == 0 || model == "gemini-2.5-flash-lite") model = "gemini-3.5-flash-lite";
        // 옛 2.5 Flash-Lite 설정도 3.5 가격으로 센다.
        return Units(model);
    }

    internal static string Notice(AppDb db, int count = 1)
    {
        var p = AiVisionService.ResolveProvider(db);
        if (!p.IsPaid) return "오프라인 모의 인식입니다. AI 사용량을 차감하지 않습니다.";
        if (p is CentralVisionProvider)
            return $"AI 인식 {count}건을 요청합니다. 중앙서버의 제공량 또는 포인트가 차감됩니다.";
        // For three scans on 3.5 Flash-Lite, 1.6667 × 3 prints as "5" because of the 0.## format.
        return $"AI 인식 {count}건: 이 PC의 사용 한도에서 최대 {ReserveUnits(db, p) * count:0.##}회분 차감\n3.5 Flash-Lite는 1회당 약 1.67회분(3회 = 5회분)입니다. Google API 요금은 별도로 적용됩니다.";
    }

    /// <summary>유료 인식이면 차감 안내를 보여 주고 동의를 받는다. 무료면 묻지 않는다.</summary>
    internal static bool Confirm(IWin32Window? owner, AppDb db, int count = 1, string detail = "")
    {
        if (!AiVisionService.ResolveProvider(db).IsPaid) return true;
        // The default button is No, so pressing Enter declines the charge.
        return MessageBox.Show(owner, Notice(db, count) + (detail.Length > 0 ? "\n\n" + detail : "")
            + "\n\nAI로 인식할까요? 텍스트 붙여넣기는 무료입니다.",
            "AI 사용량 차감 안내", MessageBoxButtons.YesNo, MessageBoxIcon.Information, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
    }

    /// <summary>작은 라벨에 툴팁을 단다. 읽을 시간이 있게 15초 동안 보인다.</summary>
    internal static void Tip(Control control, string text)
    {
        var tip = new HelpTip { AutoPopDelay = 15000 };
        tip.SetToolTip(control, text);
        // The tooltip is disposed along with its control.
        control.Disposed += (_, _) => tip.Dispose();
    }

    internal static void Ensure(AppDb db, decimal units)
    {
        (decimal day, decimal month) = db.GetAiBudgetUnits();
        (int dailyLimit, int monthlyLimit) = Limits(db);
        string trialNote = IsTrial(db)
            ? "\n무료 체험 중에는 설정 한도의 1/3만 사용할 수 있습니다."
            : " 한도 0은 무제한입니다.";
        // The rounding removes decimal residue: 3 × Flash35Units is 5.0000…0001 and would
        // otherwise exceed a limit of exactly 5. A limit of 0 or below skips that check.
        if ((dailyLimit > 0 && Math.Round(day + units, 6) > dailyLimit) ||
            (monthlyLimit > 0 && Math.Round(month + units, 6) > monthlyLimit))
        {
            throw new InvalidOperationException("AI 사용 한도가 부족해 인식을 시작하지 않았습니다.\n"
                + $"이번 인식에 필요한 한도: {units:0.##}회분\n"
                + $"오늘 사용 {day:0.##} / 한도 {dailyLimit} · 이번 달 {month:0.##} / 한도 {monthlyLimit}\n"
                + $"3.5 Flash-Lite는 1회에 약 1.67회분(3회 = 5회분)을 차감합니다.{trialNote}\n"
                + "텍스트 붙여넣기와 직접 입력은 무료로 계속 사용할 수 있습니다.");
        }
    }

    internal static bool IsTrial(AppDb db) => db.GetSetting("license.is_trial", "") == "1";

    /// <summary>일·월 호출 한도. 무료 체험이면 배율만큼 줄인다.</summary>
    internal static (int Daily, int Monthly) Limits(AppDb db)
    {
        // With the trial flag set, a limit of 0 or below falls back to its default before
        // dividing, so trial limits are never unlimited. The defaults give 66 a day and 1000 a
        // month, and the result is never below 1.
        static int Third(int v, int fallback) => Math.Max(1, (v > 0 ? v : fallback) / TrialDivisor);
        // Non-numeric settings fall back to the defaults.
        if (!int.TryParse(db.GetSetting("ai.daily_call_limit", DefaultDailyLimit.ToString()), out int daily)) daily = DefaultDailyLimit;
        if (!int.TryParse(db.GetSetting("ai.monthly_call_limit", DefaultMonthlyLimit.ToString()), out int monthly)) monthly = DefaultMonthlyLimit;
        return IsTrial(db) ? (Third(daily, DefaultDailyLimit), Third(monthly, DefaultMonthlyLimit)) : (daily, monthly);
    }
}
