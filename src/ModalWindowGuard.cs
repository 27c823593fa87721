using System.Media;
using System.Runtime.InteropServices;

namespace JalvaTec;

/// <summary>
/// 모달 창이 열려 있는 동안 소유자 창의 닫기 요청을 가로챈다.
/// 소유자 창의 닫기를 누르면 창을 닫는 대신 모달 창을 다시 앞으로 불러내고 알림음을 낸다.
/// </summary>
internal static class ModalWindowGuard
{
    /// <summary>
    /// GW_OWNER. GetWindow returns the owner's handle, or zero when there is none.
    /// </summary>
    private const uint GwOwner = 4;

    [DllImport("user32.dll")]
    private static extern nint GetWindow(nint hwnd, uint command);

    internal static void RestoreDialog(Form dialog)
    {
        // A minimized window does not come back from Activate alone, so it is restored first.
        if (dialog.WindowState == FormWindowState.Minimized)
            dialog.WindowState = FormWindowState.Normal;
        dialog.Show();
        dialog.Activate();
        dialog.BringToFront();
    }

    public static void Attach(Form dialog)
    {
        OwnerCloseFilter? filter = null;
        dialog.Shown += (_, _) =>
        {
            // ShowDialog는 활성 창을 네이티브 소유자로 둔다. 창을 짓는 동안이 아니라
            // 실제로 열린 순간에 소유자를 찾아 필터를 설치한다.
            nint ownerHandle;
            // Without user32 (Mono off Windows) only an explicit Owner is used.
            try { ownerHandle = GetWindow(dialog.Handle, GwOwner); }
            catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { ownerHandle = 0; }
            var windowFromHandle = ownerHandle == IntPtr.Zero ? null : Control.FromHandle(ownerHandle);
            // An explicit Owner wins. Otherwise the native owner is used, and FindForm covers a
            // handle that belongs to a child control. With no owner found, no filter is installed.
            var owner = dialog.Owner ?? windowFromHandle as Form ?? windowFromHandle?.FindForm();
            if (owner is not null)
            {
                filter = new OwnerCloseFilter(owner, dialog);
                Application.AddMessageFilter(filter);
            }
        };
        // Removing the filter here keeps it from outliving the dialog. filter stays null if Shown
        // never ran or no owner was found.
        dialog.FormClosed += (_, _) =>
        {
            if (filter is not null)
                Application.RemoveMessageFilter(filter);
        };
    }

    private sealed class OwnerCloseFilter : IMessageFilter
    {
        private readonly Form owner;
        private readonly Form dialog;
        private const int WmNcLButtonDown = 0x00A1;
        private const int HtClose = 20;
        private const int WmSysCommand = 0x0112;
        private const int ScClose = 0xF060;

        public OwnerCloseFilter(Form owner, Form dialog)
        {
            this.owner = owner;
            this.dialog = dialog;
        }

        public bool PreFilterMessage(ref Message m)
        {
            // Only messages addressed to the owner's own handle are checked. Messages to its child
            // controls pass through.
            if (dialog.IsDisposed || m.HWnd != owner.Handle)
                return false;
            // ScClose 하위 비트 4개는 시스템 명령의 세부 표시라서 마스크로 떼어낸다.
            var closeRequested = m.Msg == WmNcLButtonDown && (int)m.WParam == HtClose
                || m.Msg == WmSysCommand && ((int)m.WParam & 0xFFF0) == ScClose;
            if (!closeRequested)
                return false;

            RestoreDialog(dialog);
            SystemSounds.Asterisk.Play();
            // Returning true swallows the message, so the owner never receives the close request.
            return true;
        }
    }
}
