namespace JalvaTec;

/// <summary>
/// 프로그램 개선 참여(사용 통계 공유) — 한 번 묻고, 동의한 PC만 화면·기능 사용 횟수를 익명 통계(Telemetry)로 보낸다.
/// 환경설정의 '사용 통계 공유'로 언제든 바꿀 수 있다.
/// </summary>
internal static class ImproveProgram
{
    /// <summary>"1" 동의 · "0" 거부 · "" 아직 묻지 않음.</summary>
    public const string ConsentKey = "consent.improve";
    internal const int AskDelayMs = 20_000;

    public static bool Consented(AppDb db) => db.GetSetting(ConsentKey, "") == "1";

    public static void SetConsent(AppDb db, bool on, string where)
    {
        db.SaveSetting(ConsentKey, on ? "1" : "0");
        db.LogActivity("시스템", "사용 통계 공유", (on ? "동의" : "거부") + " — " + where, "", 0L, null, "");
        Telemetry.Configure(db);
    }

    /// <summary>화면·기능을 한 번 썼다 — 동의했을 때만 통계로 간다(Telemetry 가 동의를 다시 본다).</summary>
    public static void Hit(string key) => Telemetry.TrackPage(key);

    /// <summary>아직 묻지 않은 PC면 시작하고 조금 뒤 한 번 묻는다.</summary>
    public static void ScheduleAsk(Form owner, AppDb db)
    {
        if (db.GetSetting(ConsentKey, "").Length > 0 || AppMode.ReadOnly) return;
        var timer = new System.Windows.Forms.Timer { Interval = AskDelayMs };
        timer.Tick += (_, _) =>
        {
            timer.Dispose();
            if (owner.IsDisposed || db.GetSetting(ConsentKey, "").Length > 0) return;
            var yes = MessageBox.Show(owner,
                "바로장부를 더 좋게 만드는 데 참여해 주시겠어요?\n\n" +
                "어떤 화면·기능을 얼마나 쓰는지만 익명으로 보냅니다. 거래·거래처·금액 같은 장부 내용은 보내지 않습니다.\n" +
                "(환경설정 > 사용 통계에서 언제든 끌 수 있습니다)",
                "프로그램 개선 참여", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
            SetConsent(db, yes, "시작 안내");
        };
        timer.Start();
    }
}
