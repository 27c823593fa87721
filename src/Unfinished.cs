namespace JalvaTec;

/// <summary>
/// 아직 끝나지 않은 기능을 한곳에 모아, 화면에서 숨기거나 "준비 중"으로 표시하게 한다.
/// 여러 화면이 같은 규칙을 쓰게 하려고 만들었다.
/// </summary>
internal static class Unfinished
{
    public sealed record Item(string Key, string Title, string Where, Func<AppDb, bool>? AvailableWhen = null);

    /// <summary>
    /// These keys are matched by exact, case-sensitive comparison, both in Items and in Enabled.
    /// </summary>
    public const string VoiceOrder = "voice_order";
    public const string RemoteSupport = "remote_support";
    public const string RemoteLounge = "remote_support_lounge";
    public const string SavePdf = "menu.save_pdf";
    public const string NewLedger = "menu.new_ledger";
    public const string FreeAiRead = "btn.free_ai_read";
    public const string AiPromptText = "btn.ai_prompt";
    public const string HelpVideo = "btn.help_video";

    /// <summary>아직 준비 중인 기능 목록.</summary>
    public static readonly IReadOnlyList<Item> Items = new[]
    {
        new Item(VoiceOrder, "전화·음성 주문", "위쪽 메뉴 '전화·음성 주문(준비)' · 사용설명서 14장"),
        new Item(RemoteSupport, "원격 지원", "8.시스템 > 06.원격 지원", JalvaTec.RemoteSupport.Available),
        new Item(RemoteLounge, "원격지원 대기실", "8.시스템 > 07.원격지원 대기실", JalvaTec.RemoteSupport.Available),
        new Item(SavePdf, "화면 PDF로 저장", "위쪽 메뉴 인쇄 > PDF로 저장"),
        new Item(NewLedger, "장부 여러 개(새 장부 만들기)", "위쪽 메뉴 장부 > 새 장부 만들기 · 사용설명서 13장 '장부를 여러 개로'"),
        new Item(FreeAiRead, "다른 AI로 읽기", "매입 입력(자동) 단추·[도구 ▾]"),
        new Item(AiPromptText, "AI 정리 문장", "매입·매출 입력(자동) 단추·[도구 ▾]"),
        new Item(HelpVideo, "사용법 영상", "매입 입력(자동) [▶ 사용법 영상]"),
    };

    /// <summary>여기 넣은 열쇠는 준비 중에서 뺀다.</summary>
    internal static readonly System.Collections.Generic.HashSet<string> Enabled = new(StringComparer.Ordinal);

    public static bool IsListed(string key) => Items.Any(x => x.Key == key);

    /// <summary>목록에 있고 아직 쓸 수 없는 기능인가.</summary>
    public static bool IsPending(AppDb? db, string key)
    {
        var item = Items.FirstOrDefault(x => x.Key == key);
        // Keys not in Items are never pending. A key in Enabled overrides its AvailableWhen check.
        if (item is null || Enabled.Contains(key)) return false;
        // Without a db, or without an AvailableWhen check, the item stays pending. With both, it
        // is pending unless the check returns true, and a check that throws counts as unavailable.
        return db is not null && item.AvailableWhen is { } available ? !SafeAvailable(available, db) : true;
    }

    /// <summary>업무 화면에서 숨길 항목. 운영자 PC에서는 숨기지 않는다.</summary>
    public static bool IsHidden(AppDb? db, string key) => IsPending(db, key) && !IsOperator(db);

    /// <summary>운영자 PC에서 보이는 글씨에 붙이는 "(준비 중)" 표시.</summary>
    public static string Label(AppDb? db, string key, string label)
        => IsPending(db, key) && IsOperator(db) && !label.Contains("준비") ? label + " (준비 중)" : label;

    private static bool IsOperator(AppDb? db)
    {
        // If the operator check throws, the PC counts as a non-operator, so pending items stay
        // hidden.
        try { return db is not null && OperatorClient.Hint(db); }
        catch (Exception) { return false; }
    }

    private static bool SafeAvailable(Func<AppDb, bool> available, AppDb? db)
    {
        try { return db is not null && available(db); }
        catch (Exception) { return false; }
    }
}
