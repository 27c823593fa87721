/*
 * Shows a modal dialog that lists the change entries in a read-only rich text box. Each entry
 * becomes a bold blue heading with a muted date, followed by bulleted items. Styling works by
 * setting the selection font and color before each AppendText call.
 */
namespace JalvaTec;

/// <summary>
/// 버전별 변경 내역 — 상단 v 버튼으로 조회. 첫 항목 = 현재 버전.
/// </summary>
internal static partial class ChangeLog
{
    /// <summary>
    /// If this array is empty, the dialog opens with a blank box.
    /// </summary>
    public static readonly Entry[] Entries = [];

    public static void ShowDialog(IWin32Window? owner)
    {
        var dlg = new FitDialogForm
        {
            Text = "버전별 업데이트 내역 — 현재 1.37.0",
            StartPosition = FormStartPosition.CenterParent,
            ClientSize = new Size(720, 560),
            MinimumSize = new Size(480, 360),
            ShowIcon = false,
            MinimizeBox = false,
            Font = UiHelpers.BaseFont,
        };

        var box = new RichTextBox
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            BorderStyle = BorderStyle.None,
            BackColor = Color.White,
            Font = new Font("맑은 고딕", 9.5f),
        };

        foreach (var e in Entries)
        {
            // Style is set at the caret before appending, so the appended run takes it.
            box.SelectionFont = new Font("맑은 고딕", 11f, FontStyle.Bold);
            box.SelectionColor = Color.FromArgb(30, 64, 175);
            box.AppendText("v" + e.Version + "  " + e.Title);
            box.SelectionFont = new Font("맑은 고딕", 8.5f);
            box.SelectionColor = UiTheme.TextMuted;
            box.AppendText("   (" + e.Date + ")\n");
            box.SelectionFont = new Font("맑은 고딕", 9.5f);
            box.SelectionColor = UiTheme.TextStrong;
            foreach (var item in e.Items) box.AppendText("  • " + item + "\n");
            box.AppendText("\n");
        }
        // Appending leaves the caret at the end, so this reopens the view at the first entry.
        box.SelectionStart = 0;
        box.ScrollToCaret();

        dlg.Controls.Add(box);
        // Blocks until the user closes the dialog.
        dlg.ShowDialog(owner);
    }
}
