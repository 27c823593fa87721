using System.Runtime.Versioning;

namespace JalvaTec;

// 키를 누른 채 두면 나는 연타를 막는다.
// PreFilterMessage가 지정한 키의 반복(Repeat) KEYDOWN을 가로챈다.
internal sealed class HeldKeyRepeatFilter : IMessageFilter
{
    private readonly Keys _key;

    public HeldKeyRepeatFilter(Keys key)
        => _key = key;

    private const int WmKeyDown = 0x0100;

    /// <summary>
    /// Bit 30 of lParam (0x40000000) is set when the key was already down, which marks an
    /// auto-repeat.
    /// </summary>
    public static bool IsRepeat(Message m) => (m.LParam.ToInt64() & (1L << 30)) != 0;

    /// <summary>
    /// Returning true drops the message, so only the first press gets through.
    /// </summary>
    public bool PreFilterMessage(ref Message m)
        => m.Msg == WmKeyDown
           && (int)(m.WParam.ToInt64() & 0xFFFF) == (int)_key
           && IsRepeat(m);
}
