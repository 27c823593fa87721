/*
 * Simulates a left-button drag inside a WinForms control by sending mouse messages to its handle:
 * hover, press, six horizontal moves, release, pumping events after each.
 */
using System.Runtime.InteropServices;

namespace JalvaTec;

internal static class NativeMouse
{
    [DllImport("user32.dll")]
    public static extern IntPtr SendMessage(IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam);
    private const uint WM_MOUSEMOVE = 0x0200;
    private const uint WM_LBUTTONDOWN = 0x0201;
    private const uint WM_LBUTTONUP = 0x0202;
    private const int MK_LBUTTON = 0x0001;

    /// <summary>
    /// Packs coordinates into lParam, y high and x masked low: x=10, y=20 gives 0x0014000A.
    /// </summary>
    private static IntPtr Lp(int x, int y) => (IntPtr)((y << 16) | (x & 0xffff));

    public static void DragClient(Control target, int x, int y, int deltaX)
    {
        SendMessage(target.Handle, WM_MOUSEMOVE, IntPtr.Zero, Lp(x, y));
        Application.DoEvents();
        SendMessage(target.Handle, WM_LBUTTONDOWN, (IntPtr)MK_LBUTTON, Lp(x, y));
        Application.DoEvents();
        var steps = 6;
        for (var i = 1; i <= steps; i++)
        {
            // Integer division spaces moves evenly: deltaX=30 gives x+5, x+10, through x+30.
            SendMessage(target.Handle, WM_MOUSEMOVE, (IntPtr)MK_LBUTTON, Lp(x + deltaX * i / steps, y));
            Application.DoEvents();
        }
        SendMessage(target.Handle, WM_LBUTTONUP, IntPtr.Zero, Lp(x + deltaX, y));
        Application.DoEvents();
    }
}
