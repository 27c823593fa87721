/*
 * A block carrying only a float height and no text.
 */
namespace JalvaTec;

internal sealed record RSpace(float Height) : RBlock;
