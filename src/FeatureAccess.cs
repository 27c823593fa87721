namespace JalvaTec;

/// <summary>
/// 아직 시범 중인 기능(AI 세부 설정·말로 시키기·농할·세무 준비·스캔 반품)을 누구에게 열지 정한다.
/// 시범 기능은 회사 운영자 PC(서버가 운영자로 확인한 PC)에서만 열린다.
/// </summary>
internal static class FeatureAccess
{
    /// <summary>시험 전용 — 정해 두면 운영자 여부를 이 값으로 본다.</summary>
    internal static bool? OperatorForTest;

    internal static bool IsOperator(AppDb db) => OperatorForTest ?? OperatorClient.Hint(db);

    internal static bool IsOpen(AppDb db, string feature) => IsOperator(db);

    /// <summary>텔레그램 보내기는 봇 설정이 된 장부(또는 운영자 PC)에서 연다.</summary>
    internal static bool TelegramOpen(AppDb db) =>
        IsOpen(db, "telegram") || db.GetSetting("telegram.bot_token", "").Trim().Length > 0;

    /// <summary>설정 화면의 칸이 딸린 시범 기능 — 지금은 모든 칸이 누구에게나 보인다(null).</summary>
    internal static string? FeatureOfSettingsSection(string section) => null;

    internal static bool SettingsSectionVisible(AppDb db, string section) =>
        FeatureOfSettingsSection(section) is not { } feature || IsOpen(db, feature);
}
