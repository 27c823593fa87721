/*
 * Starts DataGridView cell editing when the IME swallows a keystroke, so the first typed character
 * reaches the cell editor instead of being lost. Once Install registers the single filter
 * instance, every WM_KEYDOWN aimed at a grid whose key is VK_PROCESSKEY goes through TryStart.
 * TryStart checks CanStart and resolves the real key. It opens the cell editor, then re-sends that
 * key with SendInput so the IME sees it again inside the text box. _lastInjectTick blocks a second
 * start for 300 ms and is cleared when a key reaches a text box.
 */
using System.Runtime.InteropServices;

namespace JalvaTec;

/// <summary>Start editing when a grid is selected and the first text-entry key is pressed.</summary>
internal sealed class GridImeStart : IMessageFilter
{
    private const int WmKeyDown = 0x0100;
    private const int WmSysKeyDown = 0x0104;
    private const int VkProcessKey = 0xE5;
    private const int VkShift = 0x10;
    private const uint KeyEventExtended = 0x0001;
    private const uint KeyEventUp = 0x0002;
    private const uint PmNoRemove = 0x0000;
    /// <summary>
    /// One shared instance, so Install adds the same filter at most once, guarded by _installed.
    /// </summary>
    private static readonly GridImeStart Instance = new();
    private static bool _installed;
    /// <summary>
    /// Zero means no injection is pending; TryStart compares it against Environment.TickCount64.
    /// </summary>
    private long _lastInjectTick;
    /// <summary>
    /// Test hooks that replace the SendInput call and the pending-key check, or turn the filter
    /// off.
    /// </summary>
    internal static Func<ushort, ushort, bool, bool>? InjectForTest;
    internal static bool? PendingKeyForTest;
    internal static bool DisabledForTest;

    [StructLayout(LayoutKind.Explicit)]
    private struct INPUT
    {
        [FieldOffset(0)] public uint type;
        [FieldOffset(8)] public KEYBDINPUT ki;
        /// <summary>
        /// Pad at offset 32 extends the struct to 40 bytes, the size passed to SendInput through
        /// Marshal.SizeOf.
        /// </summary>
        [FieldOffset(32)] public long Pad;
    }

    private struct KEYBDINPUT
    {
        public ushort wVk;
        public ushort wScan;
        public uint dwFlags;
        public uint time;
        public IntPtr dwExtraInfo;
    }

    private struct MSG
    {
        public IntPtr hwnd;
        public uint message;
        public IntPtr wParam;
        public IntPtr lParam;
        public uint time;
        public int x;
        public int y;
    }

    [DllImport("user32.dll")]
    private static extern uint SendInput(uint count, INPUT[] inputs, int size);

    [DllImport("user32.dll")]
    private static extern uint MapVirtualKey(uint code, uint mapType);

    [DllImport("user32.dll")]
    private static extern short GetKeyState(int vk);

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vk);

    [DllImport("user32.dll")]
    private static extern bool PeekMessage(out MSG msg, IntPtr hwnd, uint filterMin, uint filterMax, uint remove);

    [DllImport("imm32.dll")]
    private static extern uint ImmGetVirtualKey(IntPtr hwnd);

    public static void Install()
    {
        if (_installed) return;
        _installed = true;
        Application.AddMessageFilter(Instance);
    }

    public bool PreFilterMessage(ref Message m)
    {
        if (DisabledForTest || m.Msg != WmKeyDown) return false;

        var control = Control.FromHandle(m.HWnd);
        if (control is not DataGridView grid)
        {
            // A key reaching a text box means the editor is receiving input, so the guard is
            // cleared early.
            if (_lastInjectTick != 0 && control is TextBoxBase)
                _lastInjectTick = 0;
            return false;
        }

        if ((int)m.WParam != VkProcessKey) return false;
        // Returning true consumes the original key-down. Any exception lets it pass through
        // unchanged.
        try { return TryStart(grid, m); }
        catch (Exception) { return false; }
    }

    internal static bool PreFilterForTest(ref Message m) => Instance.PreFilterMessage(ref m);

    internal static void ResetForTest() => Instance._lastInjectTick = 0;

    private bool TryStart(DataGridView grid, Message m)
    {
        if (!CanStart(grid)) return false;
        if (Environment.TickCount64 - _lastInjectTick < 300) return false;
        // If another key-down is already queued, injecting now could put this key after it, so
        // nothing is started.
        if (PendingKeyForTest ?? HasPendingKey()) return false;

        var lparam = (long)m.LParam;
        // Bits 16 to 23 of lParam hold the scan code and bit 24 the extended flag; 0x011D0001
        // gives scan 0x1D, extended true.
        var scan = (ushort)((lparam >> 16) & 0xff);
        var extended = ((lparam >> 24) & 1) != 0;
        var key = ImmGetVirtualKey(m.HWnd);
        // Map type 3 turns a scan code into a virtual key; extended keys need the 0xE0 prefix in
        // the high byte.
        if (key is 0 or VkProcessKey) key = MapVirtualKey(extended ? 0xE000u | scan : scan, 3);
        if (key is 0 or VkProcessKey) return false;
        var cell = grid.CurrentCell;
        // Current modifiers are added so the cell judges, for example, Shift+A rather than A
        // alone.
        if (cell == null || !cell.KeyEntersEditMode(new KeyEventArgs((Keys)((int)key | (int)Control.ModifierKeys)))) return false;
        if (!grid.BeginEdit(true) || !grid.IsCurrentCellInEditMode) return false;
        var editor = grid.EditingControl;
        if (editor is { CanFocus: true, Focused: false }) editor.Focus();
        _lastInjectTick = Environment.TickCount64;
        // The stamp is set before sending. If sending fails it is cleared so the next key can
        // retry, yet the original stays consumed.
        if (!Inject((ushort)key, scan, extended)) _lastInjectTick = 0;
        return true;
    }

    internal static bool CanStart(DataGridView grid)
    {
        if (!grid.Enabled || grid.ReadOnly || grid.IsCurrentCellInEditMode) return false;
        if (grid.EditMode is not DataGridViewEditMode.EditOnKeystroke and not DataGridViewEditMode.EditOnKeystrokeOrF2)
            return false;
        var cell = grid.CurrentCell;
        if (cell == null || cell.ReadOnly || cell.RowIndex < 0) return false;
        if (cell.OwningColumn is not { Visible: true }) return false;
        var type = cell.EditType;
        // Only editors derived from TextBox qualify, because the re-sent key must land in a text
        // field.
        return type != null && typeof(TextBox).IsAssignableFrom(type);
    }

    /// <summary>
    /// PM_NOREMOVE only looks at the queue; both plain and system key-downs count.
    /// </summary>
    private static bool HasPendingKey() =>
        PeekMessage(out _, IntPtr.Zero, WmKeyDown, WmKeyDown, PmNoRemove) ||
        PeekMessage(out _, IntPtr.Zero, WmSysKeyDown, WmSysKeyDown, PmNoRemove);

    private static bool Inject(ushort vk, ushort scan, bool extended)
    {
        if (InjectForTest != null) return InjectForTest(vk, scan, extended);
        var flags = extended ? KeyEventExtended : 0;
        var inputs = new List<INPUT>();
        // GetKeyState gives Shift as it was when the message was queued, GetAsyncKeyState its
        // state now. If Shift was held but since released, Shift is pressed around the key and
        // released after.
        var restoreShift = (GetKeyState(VkShift) & 0x8000) != 0;
        var physicalShift = (GetAsyncKeyState(VkShift) & 0x8000) != 0;
        if (restoreShift != physicalShift)
            inputs.Add(Key((ushort)VkShift, restoreShift ? 0u : KeyEventUp));
        inputs.Add(Key(vk, flags, scan));
        inputs.Add(Key(vk, flags | KeyEventUp, scan));
        if (restoreShift != physicalShift)
            inputs.Add(Key((ushort)VkShift, restoreShift ? KeyEventUp : 0u));
        var array = inputs.ToArray();
        // Success means every event was inserted; a partial send counts as failure.
        return SendInput((uint)array.Length, array, Marshal.SizeOf<INPUT>()) == array.Length;
    }

    /// <summary>
    /// Type 1 marks keyboard input. A zero scan is looked up from the virtual key with map type 0.
    /// </summary>
    private static INPUT Key(ushort vk, uint flags, ushort scan = 0) =>
        new()
        {
            type = 1,
            ki = new()
            {
                wVk = vk,
                wScan = scan == 0 ? (ushort)MapVirtualKey(vk, 0) : scan,
                dwFlags = flags,
            },
        };
}
