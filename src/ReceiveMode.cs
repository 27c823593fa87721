using System;
using System.Linq;
using System.Windows.Forms;

namespace JalvaTec;

/// <summary>
/// 매입받기(상품수령) 전용 모드.
///
/// 런타임에 진입 UI 만 ReceiveMainForm 으로 분기한다.
///
/// ── 전환 조건 ──
///   1) 실행 인자에 "--receive" 가 있는 경우
///   2) app.pc_mode = receive 로 저장된 경우 --full 없이 일반 실행
/// 모두 ShouldStart() 한 곳으로 수렴한다.
/// </summary>
static class ReceiveMode
{
    public const string Arg = "--receive";
    public const string ShortcutName = "바로장부 매입받기";
    public const string PcModeValue = "receive";

    public static bool IsRequested(string[] args)
        => args.Any(a => string.Equals(a, Arg, StringComparison.OrdinalIgnoreCase));

    public static bool ShouldStart(string[] args, AppDb db)
    {
        // An explicit --receive wins even alongside --full; otherwise the stored pc_mode applies
        // only without --full, and a missing setting defaults to empty.
        if (!IsRequested(args))
            return db.GetSetting("app.pc_mode", "") == PcModeValue
                   && !args.Any(a => string.Equals(a, "--full", StringComparison.OrdinalIgnoreCase));
        return true;
    }

    public static void Run(AppDb db)
    {
        // Disposed after Application.Run returns when the window closes.
        using var f = new ReceiveMainForm(db);
        Application.Run(f);
    }
}
