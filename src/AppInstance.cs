using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace JalvaTec;

/// <summary>
/// "Single instance, second click" hand-off.
///
/// JalvaTec lives in the tray and is meant to be left running all day,
/// so only one copy may exist. Two named events carry the hand-off:
///   *_Show  — the second instance sets it; the first instance's background waiter
///             catches it and BeginInvokes Reveal onto the UI thread.
///   *_Shown — the first instance sets it once it is up; the second instance waits
///             for it before it exits.
/// </summary>
internal static class AppInstance
{
    /// <summary>
    /// How long the second instance waits for the first one to come up.
    /// </summary>
    internal const int HandOffWaitMs = 15000;

    /// <summary>ASFW_ANY — any process may take the foreground.</summary>
    private const int AsfwAny = -1;

    [System.Runtime.InteropServices.DllImportAttribute("user32.dll", EntryPoint = "AllowSetForegroundWindow")]
    [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Bool)]
    private static extern bool AllowSetForegroundWindow(int processId);

    [System.Runtime.InteropServices.DllImportAttribute("user32.dll", EntryPoint = "ShowWindow")]
    [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Bool)]
    private static extern bool ShowWindow(System.IntPtr hwnd, int command);

    [System.Runtime.InteropServices.DllImportAttribute("user32.dll", EntryPoint = "GetLastActivePopup")]
    private static extern System.IntPtr GetLastActivePopup(System.IntPtr hwnd);

    [System.Runtime.InteropServices.DllImportAttribute("user32.dll", EntryPoint = "SetForegroundWindow")]
    [return: System.Runtime.InteropServices.MarshalAsAttribute(System.Runtime.InteropServices.UnmanagedType.Bool)]
    private static extern bool SetForegroundWindow(System.IntPtr hwnd);

    private const int SwRestore = 9;

    private static EventWaitHandle _show;
    private static EventWaitHandle _shown;
    private static bool _closing;

    /// <summary>
    /// Test seam for the hand-off handshake. Left null in every production run, so the
    /// names stay derived from the data folder.
    /// </summary>
    internal static string KeyForTest;

    /// <summary>
    /// Per-data-folder names, lowercased first. Dev and real installs differ
    /// by folder, so they never hand off to each other either.
    /// </summary>
    private static string Name(string kind)
    {
        // KeyForTest replaces the folder only when set. Lowercasing makes two spellings of one
        // folder that differ only in case share one pair of events.
        var key = KeyForTest ?? AppPaths.DataDir.ToLowerInvariant();
        // Gives a fixed 16-character hex tag with no backslashes or other path characters from the
        // folder, which are not allowed after the namespace prefix.
        var hash = Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(key)))[..16];
        // The Local\ prefix scopes the event to the current logon session, so each user's session
        // keeps its own running copy.
        return @"Local\BaroJangbu_" + kind + "_" + hash;
    }

    /// <summary>
    /// Returns true when the running instance was signalled and raised itself within
    /// the wait — the caller should then exit. Returns false when this process is the
    /// first instance, or the running one did not answer in time: the caller then
    /// proceeds to start normally, so a click is never a dead click.
    /// </summary>
    public static bool TryHandOff(int waitMs = HandOffWaitMs)
    {
        // TickCount64 does not wrap, so the deadline compare stays valid however long the machine
        // has been up.
        var deadline = Environment.TickCount64 + waitMs;
        var signalled = false;

        // Each pass reopens both events. If the first instance exits between passes, this process
        // wins the name and becomes the running instance.
        while (true)
        {
            try
            {
                // Not a using: on the first-instance path this handle moves into _show and must
                // stay open for the whole run.
                var show = new EventWaitHandle(false, EventResetMode.AutoReset,
                    Name("Show"), out var firstInstance);
                using var shown = new EventWaitHandle(false, EventResetMode.ManualReset,
                    Name("Shown"));

                // We won the race for the name: we ARE the running instance.
                if (firstInstance)
                {
                    _show = show;
                    // The handle above is disposed on return, so a second handle of our own keeps
                    // Shown alive.
                    _shown = new EventWaitHandle(false, EventResetMode.ManualReset, Name("Shown"));
                    // Shown can outlive an earlier run while a waiting second instance still holds
                    // it, so any set state left behind is cleared.
                    _shown.Reset();
                    return false;
                }

                using (show)
                {
                    // Signal only once, so a leftover signal cannot pop the window a second time.
                    if (!signalled)
                    {
                        // Reset the ready flag BEFORE signalling, so a stale state cannot
                        // fake a fast acknowledgement.
                        shown.Reset();

                        // The foreground permission is granted by the sender.
                        AllowSetForegroundWindow(AsfwAny);
                        // Auto-reset: it releases exactly one wait in the listener, then clears
                        // itself.
                        show.Set();
                        signalled = true;
                    }
                }

                // The wait is short so the deadline gets checked. The total can overrun waitMs by
                // about one slice.
                if (shown.WaitOne(200))
                    return true;

                if (Environment.TickCount64 >= deadline)
                    return false;
            }
            // Named events can refuse in obscure setups; never let that break startup.
            catch (Exception ex) when (ex is UnauthorizedAccessException or System.IO.IOException
                                             or WaitHandleCannotBeOpenedException)
            {
                // Any failure means "start normally", never "exit".
                return false;
            }
        }
    }

    /// <summary>
    /// The running instance listens, so a later second click is never a dead click.
    /// A background waiter parks on the Show event and BeginInvokes Reveal.
    /// </summary>
    public static void Listen(Form form)
    {
        // Only set when TryHandOff found this process to be the first instance; otherwise there is
        // nothing to listen on.
        if (_show is not { } show || _shown is not { } shown)
            return;

        // Stays null if the form closes before it is ever shown; Release then skips the wake-up
        // and join.
        Thread? waiter = null;
        // The waiter starts only after Shown, so the form has a handle by the time it calls
        // BeginInvoke.
        form.Shown += (_, _) =>
        {
            waiter = new Thread(() =>
            {
                while (true)
                {
                    show.WaitOne();
                    // Release sets _closing before its wake-up Set, so that wake reads as "stop"
                    // rather than a reveal.
                    if (_closing || form.IsDisposed)
                        return;
                    try
                    {
                        // BeginInvoke, not Invoke: Release joins this thread from the UI thread,
                        // and a blocking Invoke there would deadlock.
                        form.BeginInvoke(() =>
                        {
                            // Re-check at invoke time: the form may have closed in the gap.
                            if (_show is null || form.IsDisposed)
                                return;
                            Reveal(form);
                            // Manual-reset acknowledgement. It stays set until the next second
                            // instance resets it before signalling.
                            shown.Set();
                        });
                    }
                    // No window handle any more — stop listening.
                    catch (InvalidOperationException)
                    {
                        return;
                    }
                }
            })
            { IsBackground = true, Name = "바로장부 깨우기" };
            // A background thread does not keep the process alive after the UI exits.
            waiter.Start();
        };

        // Closing the form stops the listener.
        form.FormClosed += (_, _) => Release(waiter);
    }

    /// <summary>
    /// Closes the listener for good and frees both named events.
    /// </summary>
    public static void Release(Thread waiter = null)
    {
        _closing = true;
        // Wake a waiter parked in WaitOne() so it can quit, then let it.
        if (waiter is not null)
        {
            _show?.Set();
            // The join is bounded, so a stuck waiter can delay close by at most two seconds.
            waiter.Join(2_000);
        }
        _show?.Dispose();
        _shown?.Dispose();
        _show = null;
        _shown = null;
        // Cleared so a later TryHandOff and Listen cycle in the same process starts listening
        // again.
        _closing = false;
    }

    private static bool OnWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;

    /// <summary>
    /// Brings the main window forward. Coming back from the tray it opens maximized;
    /// a window minimized to the taskbar is restored. A popup that was last active
    /// gets the foreground instead of the main window behind it.
    /// </summary>
    internal static void Reveal(Form form)
    {
        // Read before Show(), which makes the form visible.
        var wasTrayed = !form.Visible;
        form.Show();
        if (form.WindowState == FormWindowState.Minimized)
        {
            if (wasTrayed)
                form.WindowState = FormWindowState.Maximized;
            else if (!OnWindows)
                form.WindowState = FormWindowState.Normal; // Mono: user32 is not there outside Windows
            else
                ShowWindow(form.Handle, SwRestore);
        }

        form.Activate();
        if (!OnWindows) return; // Mono: no user32 popups to bring forward

        // Returns the main window itself when no popup owned by it was active last, hence the
        // second check.
        var popup = GetLastActivePopup(form.Handle);
        if (popup != IntPtr.Zero && popup != form.Handle)
            SetForegroundWindow(popup);
    }

    /// <summary>Test seam — returns false when no running instance has listened.</summary>
    internal static bool SignalForTest()
    {
        // Fails when no instance has created the Show event.
        if (!EventWaitHandle.TryOpenExisting(Name("Show"), out var show))
            return false;
        using (show) show.Set();
        return true;
    }
}
