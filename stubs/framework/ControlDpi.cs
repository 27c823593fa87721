// Stand-in for Control.DeviceDpi and Control.LogicalToDeviceUnits of .NET Framework 4.7, which Mono's
// Windows Forms lacks (the program compiles against Mono's own System.Windows.Forms, so that such
// gaps show at build time): the screen's DPI, read once, scales logical units to pixels.
namespace System.Windows.Forms;

internal static class ControlDpi
{
    private static readonly Lazy<int> ScreenDpi = new(() =>
    {
        using var g = System.Drawing.Graphics.FromHwnd(IntPtr.Zero);
        return (int)Math.Round(g.DpiX);
    });

    extension(Control control)
    {
        public int DeviceDpi => ScreenDpi.Value;

        public int LogicalToDeviceUnits(int value) => (int)Math.Round(value * (control.DeviceDpi / 96.0));
    }
}
