using System.Runtime.InteropServices;

namespace JalvaTec;

/// <summary>읽기 전용 안내문 상자 — 눌러도 깜빡이는 글자 커서가 생기지 않는다(링크는 그대로 눌린다).</summary>
internal sealed class NoCaretRichTextBox : RichTextBox
{
    [DllImport("user32.dll")]
    private static extern bool HideCaret(IntPtr hWnd);

    private void Hide()
    {
        // Mono는 Win32 커서가 없어 부를 곳이 없다.
        try { HideCaret(Handle); }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { }
    }

    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Hide(); }
    protected override void OnMouseUp(MouseEventArgs mevent) { base.OnMouseUp(mevent); Hide(); }
    protected override void OnSelectionChanged(EventArgs e) { base.OnSelectionChanged(e); Hide(); }
}
