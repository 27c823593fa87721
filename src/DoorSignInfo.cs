/*
 * Same fields as DoorSign without the bytes, and Rid may be null.
 */
namespace JalvaTec;

internal sealed record DoorSignInfo(string? Rid, string Name, string SignedAt, string ReceivedAt);
