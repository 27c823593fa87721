using Microsoft.Data.Sqlite;

namespace JalvaTec;

/// <summary>여러 대 연결(LAN)에서 장부가 함께 쓰는 이름들 — lan_meta 열쇠, 변경 추적 트리거, 안내 문구.</summary>
internal sealed partial class AppDb
{
    /// <summary>메인 컴이 공유 준비를 하지 않은 장부(lan_meta 없음·WAL 장부)에 서브 컴이 붙으려 할 때.</summary>
    internal const string LanNotSharedMessage =
        "메인 컴이 이 장부를 아직 함께 쓰도록 준비하지 않았습니다 — 메인 컴에서 바로장부를 한 번 켠 뒤 다시 연결해 주세요.";

    /// <summary>변경 추적 트리거 이름 앞머리(걷어낼 때 이 앞머리로 찾는다).</summary>
    internal const string LanTriggerPrefix = "lanchg_";

    /// <summary>다른 PC가 쓰면 이 PC 화면을 새로 읽게 하는 표들.</summary>
    internal static readonly string[] LanWatchedTables =
    {
        "transactions", "transaction_items", "payments", "partners", "products", "partner_prices",
        "money_records", "stock_adjustments", "telegram_inbox", "auto_scan_items",
    };

    internal const string LanMetaMainLicense = "main_license";
    internal const string LanMetaMainFingerprint = "main_fingerprint";
    internal const string LanMetaMainPcName = "main_pc_name";

    /// <summary>시험 전용 — 옛 자료 바로잡기가 쓰기를 마친 뒤, 검증 전에 끼어든다.</summary>
    internal static Action<SqliteConnection, SqliteTransaction>? LegacyFixBeforeVerifyForTest;
}
