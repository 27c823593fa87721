namespace JalvaTec;

/// <summary>
/// Pose + animation descriptor for a pet body.
/// </summary>
internal sealed record PetPose(string Role, string File, int Width, int Height,
    float AnchorX, float AnchorY, float CanvasWidth, float CanvasHeight,
    string Sha256, string SourceFile = "", string SourceSha256 = "",
    float MouthX = float.NaN, float MouthY = float.NaN); // NaN if unknown

/// <summary>One script step: pose/motion for a span, optional bubble + talking clip.</summary>
internal sealed record PetStep(double Until, string Pose, string Motion, float Height = 160,
    string Bubble = "", double BubbleUntil = 0, string Clip = "", double ClipFrom = 0, bool Loop = false);

/// <summary>One frame of a talking clip.</summary>
internal sealed record PetClipFrame(string File, int X, int Y, int Width, int Height, string Sha256);

/// <summary>
/// One canvas height and anchor are held per clip, not per frame.
/// </summary>
internal sealed record PetClip(string Role, int Fps, float CanvasHeight, float AnchorX, float AnchorY,
    PetClipFrame[] Frames, string Source = "")
{
    /// <summary>
    /// Seconds = frame count / Fps, e.g. 12 frames at 24 fps is 0.5 s; an Fps of zero or below
    /// counts as 1 to avoid dividing by zero, and no frames give 0.
    /// </summary>
    public double Duration => Frames.Length / (double)Math.Max(1, Fps);
}
