/*
 * Carries a PNG image's bytes together with a name and a time string.
 */
namespace JalvaTec;

sealed record ReceiverSignDraw(byte[] Png, string Name, string When);
