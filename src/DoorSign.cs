/*
 * Immutable record holding a byte array with a name and two time strings.
 */
namespace JalvaTec;

internal sealed record DoorSign(string Rid, byte[] Png, string Name, string SignedAt,
    string ReceivedAt);
