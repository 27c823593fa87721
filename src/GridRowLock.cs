/*
 * Installs one application-wide message filter that turns off row resizing on any DataGridView
 * that the mouse moves over or left-clicks, and always lets the message through.
 */
using System.Windows.Forms;

namespace JalvaTec;

// 마우스가 그리드에 닿으면 행 높이 조절을 끈다.
internal sealed class GridRowLock : IMessageFilter
{
    private const int WmMouseMove = 0x0200;
    private const int WmLButtonDown = 0x0201;
    private const int WmLButtonDblClk = 0x0203;

    private static readonly GridRowLock Instance = new();
    private static bool _installed;

    public static void Install()
    {
        if (_installed) return;
        _installed = true;
        Application.AddMessageFilter(Instance);
    }

    public bool PreFilterMessage(ref Message m)
    {
        // Control.FromHandle matches only the grid's own window, so messages for child windows
        // such as editing controls are skipped.
        if ((m.Msg is WmMouseMove or WmLButtonDown or WmLButtonDblClk)
            && Control.FromHandle(m.HWnd) is DataGridView grid && grid.AllowUserToResizeRows)
            grid.AllowUserToResizeRows = false;
        // Always false, so the grid still receives every message.
        return false;
    }

    internal static bool PreFilterForTest(ref Message m) => Instance.PreFilterMessage(ref m);
}
