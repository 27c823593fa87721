/*
 * Holds one positioned piece of text with its font, bounds, colour and optional drawing flags.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Printing;

namespace JalvaTec;

internal sealed record CalRun(string Text, Font Font, Rectangle Bounds, Color Color, string Kind = "",
    bool Strike = false, Color? Dot = null, bool Check = false, Color? Back = null,
    int InsetL = 0, int InsetR = 0);
