/*
 * Computes the pet's animation frame for a point in time within a scene. At clamps the time, walks
 * the scene's steps in order to find the one whose end time covers it, and passes that step's
 * elapsed time to Step, which builds a PetFrame from the step's motion name and fixed screen
 * positions. Steps that share the same clip consecutively count clip time from the first of them.
 * A scene with no steps yields a default waving frame.
 */
namespace JalvaTec;

internal static class PetMotion
{
    internal const float GroundY = 246f;
    internal const float StartX = 200f;
    internal const float TruckX = 340f;
    internal const float DriveOut = 380f;
    /// <summary>
    /// 340 - 33 = 307, the spot beside the truck where most truck-side motions hold the pet.
    /// </summary>
    internal const float LoadX = TruckX - 33f;

    internal static PetFrame At(PetSceneDef scene, double t, string kindName)
    {
        // Negative times show the first step and times past Duration show the end of the last
        // step.
        t = Math.Clamp(t, 0.0, scene.Duration);
        var start = 0.0;
        for (var i = 0; i < scene.Steps.Length; i++)
        {
            var step = scene.Steps[i];
            // Steps are read as ending at ascending Until times; each step's start is the previous
            // step's Until, and the last step takes any remaining time even beyond its own Until.
            if (t > step.Until && i != scene.Steps.Length - 1) { start = step.Until; continue; }
            // The 0.001 floor keeps Step from dividing by zero when a step ends where the previous
            // one did.
            var length = Math.Max(0.001, step.Until - start);
            var local = Math.Clamp(t - start, 0.0, length);
            var nextH = i + 1 < scene.Steps.Length ? scene.Steps[i + 1].Height : step.Height;
            // A BubbleUntil of zero or less keeps the bubble for the whole step; otherwise it
            // disappears at that scene time.
            var bubble = step.Bubble.Length > 0 && (step.BubbleUntil <= 0 || t < step.BubbleUntil) ? step.Bubble.Replace("{kind}", kindName, StringComparison.Ordinal) : "";
            var clipStart = 0.0;
            var clipTime = local;
            if (step.Clip.Length > 0)
            {
                // 같은 클립이 이어지는 단계들은 그 첫 단계부터 클립 시간을 셉니다.
                var first = i;
                while (first > 0 && scene.Steps[first - 1].Clip == step.Clip) first--;
                clipStart = first == 0 ? 0.0 : scene.Steps[first - 1].Until;
                // Example: steps ending at 2, 5 and 8, with the steps at index 1 and 2 sharing a
                // clip; at t = 6, first = 1, clipStart = 2, so clipTime = 4 plus ClipFrom of step
                // 1.
                clipTime = t - clipStart + scene.Steps[first].ClipFrom;
            }
            var frame = Step(step, local, length, nextH, t, bubble);
            // Only the clip motions pass the step's clip into the frame, so the others never
            // receive clip timing.
            if (frame.Clip.Length > 0)
            {
                frame.ClipTime = clipTime;
                frame.ClipLoop = step.Loop;
            }
            return frame;
        }
        return new PetFrame("wave", StartX, GroundY, 160, 0, TruckX, false, "", "", 0, 1, false, -1);
    }

    static PetFrame Step(PetStep step, double local, double length, float nextHeight, double t, string bubble)
    {
        // Progress through the step from 0 to 1.
        var r = (float)(local / length);
        switch (step.Motion)
        {
            case "carry":
            {
                // 걸으면서 아주 작게 흔들리고 들썩입니다.
                var e = r * r * (3 - 2 * r);
                var bounce = MathF.Sin(r * MathF.PI);
                var sway = MathF.Sin(r * MathF.PI * 6);
                return new PetFrame(step.Pose, StartX + e * (LoadX - StartX), GroundY - Math.Abs(sway) * 2.8f * bounce, step.Height, sway * 3.2f * bounce, TruckX, false, bubble, "", 0, 1, false, -1);
            }
            case "load":
                return new PetFrame(step.Pose, LoadX, GroundY, step.Height, 2 * MathF.Sin(r * MathF.PI * 2.2f), TruckX, true, bubble, "", 0, 1, false, -1);
            case "leave":
            {
                // 트럭과 함께 화면 오른쪽 밖으로 나갑니다.
                var e = r * r * 355.0f;
                return new PetFrame(step.Pose, LoadX + e, GroundY, step.Height, (float)Math.Sin(t * 12) * 1.5f, TruckX  + e, true, bubble, "", 0, 1, false, -1);
            }
            case "greet":
                return new PetFrame(step.Pose, LoadX, GroundY, step.Height, 0, TruckX + r * r * 355f, true, bubble, step.Clip, local, 1, false, -1);
            case "wave":
                return new PetFrame(step.Pose, StartX, GroundY, step.Height, 0, TruckX, false, bubble, step.Clip, local, 1, false, -1);
            case "handoff":
                // The final argument carries the eased progress and becomes -1, with the flag set,
                // only when the step has fully elapsed.
                return new PetFrame(step.Pose, LoadX, GroundY, step.Height, 0, TruckX, r >= 1f, bubble, step.Clip, local, 1, false, r >= 1f ? -1 : r * r * (3 - 2 * r));
            case "standwave":
                return new PetFrame(step.Pose, LoadX, GroundY, step.Height, 0, TruckX, true, bubble, step.Clip, local, 1, false, -1);
            case "ridewait":
                return new PetFrame(step.Pose, LoadX, GroundY, step.Height, 0, TruckX, false, bubble, step.Clip, local, 1, true, -1);
            case "ride":
            case "rideaway":
            {
                var e = r * r * DriveOut;
                // The two motions differ only in the flag, which is true for "ride"; the truck
                // moves up to 380 to the right.
                return new PetFrame(step.Pose, LoadX, GroundY, step.Height, 0, TruckX + e, step.Motion == "ride", bubble, step.Clip, local, 1, true, -1);
            }
            case "appear":
                // Fades in over the first 0.35 time units and out over the last 0.3, capped at 1;
                // vanish uses 0.15 and 0.45.
                return new PetFrame(step.Pose, StartX, GroundY, step.Height, 0, TruckX, false, bubble, "", 0, Math.Max(0, (float)Math.Min(1, Math.Min(local / 0.35, (length - local) / 0.3))), false, -1);
            case "vanish":
                return new PetFrame(step.Pose, StartX, GroundY, step.Height, 0, TruckX, false, bubble, "", 0, Math.Max(0, (float)Math.Min(1, Math.Min(local / 0.15, (length - local) / 0.45))), false, -1);
            case "startled":
            {
                // 눈에 보일 만큼만 좌우로 떨고, 몸 전체가 작게 뜹니다.
                var up = MathF.Sin(r * MathF.PI);
                var shake = MathF.Sin(r * MathF.PI * 4) * up;
                return new PetFrame(step.Pose, StartX + shake * 4, GroundY - up * 7, step.Height, shake * 3.5f, TruckX, false, bubble, "", 0, 1, false, -1);
            }
            default:
                return new PetFrame(step.Pose, StartX, GroundY, step.Height, 0, TruckX, false, bubble, "", 0, 1, false, -1);
        }
    }

    /// <summary>
    /// "still" has no case of its own and takes the default standing frame.
    /// </summary>
    internal static readonly string[] Known = ["carry", "load", "leave", "greet", "startled", "still", "appear", "vanish", "wave", "handoff", "standwave", "ride", "ridewait", "rideaway"];
    /// <summary>
    /// These are exactly the motions whose Step case passes the step's clip into the frame.
    /// </summary>
    internal static readonly string[] ClipMotions = ["greet", "wave", "handoff", "standwave", "ride", "ridewait", "rideaway"];
}
