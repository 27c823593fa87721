namespace JalvaTec;

internal sealed partial class TradeShareAddDialog
{
    /// <summary>테스트에서 대화상자 띄우기를 대신합니다. null이면 취소.</summary>
    internal static Func<IWin32Window, AppDb, HashSet<string>, List<string>?> ShowHook = (owner, db, already) =>
    {
        // Bizs is read before the dialog is disposed.
        using var dlg = new TradeShareAddDialog(db, already);
        return dlg.ShowDialog(owner) == DialogResult.OK ? dlg.Bizs : null;
    };

    /// <summary>테스트에서 거래처 정보 화면을 띄우지 않고 true(저장한 거래처로 간주)를 돌려보냅니다 — 기본은 실제 대화상자.</summary>
    internal static Func<IWin32Window, AppDb, Partner, bool> EditPartnerHook = (owner, db, partner) =>
    {
        // The edit form opens with the partner's own kind.
        using var form = new PartnerEditForm(partner.Kind, partner, db);
        return form.ShowDialog(owner) == DialogResult.OK;
    };
}
