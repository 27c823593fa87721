/*
 * Notifies subscribers of a change and swallows any handler exception.
 */
namespace JalvaTec;

internal static class HhtEvents
{
    public static event System.Action? Changed;

    public static void Raise()
    {
        try { Changed?.Invoke(); } catch { }
    }
}
