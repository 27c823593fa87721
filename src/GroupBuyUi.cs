using System.Runtime.InteropServices;

namespace JalvaTec;

/// <summary>
/// 공동구매 화면 조각.
/// 에디터·수신함·취합표가 같이 쓰는 안내·확인창·금액 칸.
/// </summary>
internal static class GroupBuyUi
{
    /// <summary>자동화: 모달 창을 띄우지 않고 마지막 문구만 기록한다.</summary>
    internal static bool SuppressForTest;

    /// <summary>자동화: 확인창 대신 이 답을 쓴다(DataAuto로만 채운다).</summary>
    internal static Func<string, bool>? ConfirmForTest;

    /// <summary>마지막으로 보인 문구(자동화·검증용).</summary>
    internal static string LastNotice = "";

    /// <summary>모달 안내(제목=공동구매).</summary>
    public static void Notice(IWin32Window? owner, string text, string title = "공동구매")
    {
        // The text is recorded before the suppression check, so automation can read it even when
        // no box is shown.
        LastNotice = text;
        if (SuppressForTest) return;
        MessageBox.Show(owner, text, title);
    }

    /// <summary>예/아니요 확인창. 아니요·×는 false(매장 확인창 규칙).</summary>
    public static bool Confirm(IWin32Window? owner, string text, string title = "공동구매")
    {
        LastNotice = text;
        // A test answer takes precedence over suppression; suppressed without an answer counts as
        // No.
        if (ConfirmForTest is { } ans) return ans(text);
        if (SuppressForTest) return false;
        return MessageBox.Show(owner, text, title, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
    }

    /// <summary>글을 클립보드에 놓는다. 화면(RDP)·보안 프로그램이 막으면 false.</summary>
    public static bool Copy(string text)
    {
        LastNotice = text;
        // When suppressed, the clipboard is never touched and the copy reports success.
        if (SuppressForTest) return true;
        // SetText throws ExternalException when another process holds the clipboard; that is
        // reported as false.
        try { Clipboard.SetText(text); return true; } catch (ExternalException) { return false; }
    }

    /// <summary>우리 가게 이름(초대 알림·안내문에 쓴다).</summary>
    public static string StoreName(AppDb db)
    {
        string n = (db.GetSetting("company.name", "") ?? "").Trim();
        // A blank or whitespace-only setting falls back to the default name.
        return n.Length > 0 ? n : "우리 가게";
    }

    public static Label Label(string text, float size = 9.5f, bool bold = false, Color? color = null)
    {
        var l = new StandardIconLabel { Text = text, AutoSize = true,
            Font = new Font("맑은 고딕", size, bold ? FontStyle.Bold : FontStyle.Regular),
            ForeColor = color ?? UiTheme.TextStrong, Margin = new Padding(0, 4, 8, 4) };
        return l;
    }

    /// <summary>금액 칸의 값 → 소수(빈 칸·숫자 아님 = 0).</summary>
    public static decimal Num(object? v) => UiHelpers.DecimalFrom(v);
}
