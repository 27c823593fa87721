using System.Runtime.InteropServices;

namespace JalvaTec;

/// <summary>
/// 한글 입력 준비. 품명처럼 한글로 치는 칸은 들어가자마자 입력기가 한글이어야 첫 글자가 영문으로 새지 않는다.
/// </summary>
internal static class KoreanIme
{
    [DllImport("imm32.dll")]
    private static extern IntPtr ImmGetContext(IntPtr hWnd);

    [DllImport("imm32.dll")]
    private static extern bool ImmSetOpenStatus(IntPtr himc, bool open);

    [DllImport("imm32.dll")]
    private static extern bool ImmReleaseContext(IntPtr hWnd, IntPtr himc);

    /// <summary>
    /// 컨트롤의 입력기 모드를 한글로 둔다. arm이면 핸들이 있는 컨트롤의 입력기를 지금 바로 켠다
    /// (윈도우에서만; 다른 곳에서는 모드만 정한다).
    /// </summary>
    public static void Prepare(Control control, bool arm = true)
    {
        if (control.IsDisposed) return;
        control.ImeMode = ImeMode.Hangul;
        if (!arm || !control.IsHandleCreated || Environment.OSVersion.Platform != PlatformID.Win32NT) return;
        try
        {
            var context = ImmGetContext(control.Handle);
            if (context == IntPtr.Zero) return;
            ImmSetOpenStatus(context, true);
            ImmReleaseContext(control.Handle, context);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { }
    }
}
