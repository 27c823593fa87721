/*
 * Holds tutorial step data, each target rectangle computed on demand, and a navigator that keeps a
 * step index from moving below zero or past Count minus one.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace JalvaTec;

internal sealed record TutorialStep(Func<Rectangle?> TargetScreenRect, string Title, string Body);

internal sealed class TutorialNavigator(int count)
{
    public int Count { get; } = Math.Max(0, count);
    public int Index { get; private set; }

    public bool Previous()
    {
        if (Index <= 0) return false;
        Index--;
        return true;
    }

    public bool Next()
    {
        // With Count 0 or 1, Next returns false.
        if (Index + 1 >= Count) return false;
        Index++;
        return true;
    }
}
