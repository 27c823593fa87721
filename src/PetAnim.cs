using System.Collections.Generic;

namespace JalvaTec;

/// <summary>
/// One pet scene: the item it holds, named by role, and its timed steps.
/// </summary>
internal sealed record PetSceneDef(string Prop, PetStep[] Steps)
{
    /// <summary>How long the scene runs: the last step's <c>until</c> is when
    /// it ends.</summary>
    public double Duration => Steps.Length == 0 ? 0 : Steps[^1].Until;
}

/// <summary>
/// A stock desk item a scene may hold, named by ROLE rather than by path.
/// </summary>
internal sealed record PetProp(
    string Role, string File, int Width, int Height,
    int Bottom, string Sha256, string Source = "");

/// <summary>
/// A pet manifest: its poses, scenes, items and clips.
/// </summary>
internal sealed record PetManifest(
    string Id, string Name, int Version, string IconPose,
    PetPose[] Poses, Dictionary<string, PetSceneDef> Scenes,
    PetProp[] Props = null, PetClip[] Clips = null);
