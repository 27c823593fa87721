using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;

namespace JalvaTec;

/// <summary>간판 동물 한 마리의 묶음. pet.json 과 포즈·소품·움직임 클립 그림을 읽어 들이고 검사한다.</summary>
internal sealed class PetBundle : IDisposable
{
    internal const string DefaultPetId = "otter";

    /// <summary>
    /// Set first thing in Dispose and checked by AdoptClip, so clip frames handed over after
    /// disposal are disposed at once instead of being stored.
    /// </summary>
    private bool _disposedBundle;

    public PetManifest Manifest { get; }

    public string Directory { get; }

    /// <summary>
    /// Counts only pose images decoded in Load. Props are counted in PropDecodeCount, and clip
    /// bitmaps in ClipDecodeCount when first used.
    /// </summary>
    public int DecodeCount { get; private set; }

    private readonly Dictionary<string, Bitmap> _images = new(StringComparer.Ordinal);
    /// <summary>
    /// All role lookups use ordinal keys, so "Carry" and "carry" are different roles.
    /// </summary>
    private readonly Dictionary<string, PetPose> _poses = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Bitmap> _propImages = new(StringComparer.Ordinal);
    private readonly Dictionary<string, PetProp> _props = new(StringComparer.Ordinal);
    /// <summary>
    /// One clip array can hold the same Bitmap at several indices, while _clipUnique holds each
    /// clip bitmap once, so Dispose frees each of them exactly once.
    /// </summary>
    private readonly Dictionary<string, Bitmap[]> _clipImages = new(StringComparer.Ordinal);
    private readonly List<Bitmap> _clipUnique = new();

    private PetBundle(PetManifest manifest, string directory)
    {
        Manifest = manifest;
        Directory = directory;
    }

    internal static string RootDir => Path.Combine(AppContext.BaseDirectory, "Resources", "Pets");

    /// <summary>pet.json 이 있는 하위 폴더 이름을 차례대로 돌려준다.</summary>
    internal static IReadOnlyList<string> Available(string root = null)
    {
        // A null root falls back to the Resources/Pets folder under the application base
        // directory.
        root ??= RootDir;
        try
        {
            // A missing root gives an empty list rather than an error, and ordinal sorting keeps
            // the order stable across runs.
            return System.IO.Directory.Exists(root)
                ? System.IO.Directory.GetDirectories(root)
                    .Where(d => File.Exists(Path.Combine(d, "pet.json")))
                    .Select(Path.GetFileName)
                    .OfType<string>()
                    .OrderBy(x => x, StringComparer.Ordinal)
                    .ToList()
                : new List<string>();
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
        {
            // Only IO and permission failures are turned into an empty result; any other exception
            // still propagates.
            return Array.Empty<string>();
        }
    }

    internal static PetBundle Load(string directory)
    {
        string json = File.ReadAllText(Path.Combine(directory, "pet.json"));
        // Case-insensitive binding lets "poses" and "Poses" both fill the same property.
        var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
        PetManifest manifest = JsonSerializer.Deserialize<PetManifest>(json, options)
            ?? throw new InvalidDataException("pet.json 이 비었습니다.");
        // Validation runs before any image is read, so every file name has passed SafeFileName
        // before it is combined with the directory.
        Validate(manifest);

        var bundle = new PetBundle(manifest, directory);
        // A failed decode or a duplicate key from Add disposes whatever was decoded so far before
        // rethrowing, so no bitmaps leak from a half-built bundle.
        try
        {
            foreach (PetPose pose in manifest.Poses)
            {
                bundle._images.Add(pose.Role, Decode(directory, pose.File, pose.Sha256, pose.Width, pose.Height));
                bundle._poses.Add(pose.Role, pose);
                bundle.DecodeCount++;
            }

            // Props are optional and a null list counts as empty. Clip frames are not decoded here
            // but on first use in ClipImages.
            foreach (PetProp prop in manifest.Props ?? Array.Empty<PetProp>())
            {
                bundle._propImages.Add(prop.Role, Decode(directory, prop.File, prop.Sha256, prop.Width, prop.Height));
                bundle._props.Add(prop.Role, prop);
                bundle.PropDecodeCount++;
            }
        }
        catch
        {
            bundle.Dispose();
            throw;
        }
        return bundle;
    }

    /// <summary>해시와 크기를 확인하고 미리 곱한 알파의 32비트 그림으로 옮긴다.</summary>
    private static Bitmap Decode(string directory, string file, string sha256, int width, int height)
    {
        byte[] bytes = File.ReadAllBytes(Path.Combine(directory, file));
        // The hash is rendered as hex and compared ignoring case, so the manifest may give it in
        // upper or lower case. A mismatch throws before the image is decoded.
        if (!Convert.ToHexString(SHA256.HashData(bytes)).Equals(sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("그림 해시가 다릅니다: " + file);

        using var stream = new MemoryStream(bytes);
        using var source = System.Drawing.Image.FromStream(stream);
        if (source.Width != width || source.Height != height)
            throw new InvalidDataException("그림 크기가 다릅니다: " + file);

        // The source is redrawn into a fresh premultiplied 32-bit bitmap of the declared size, so
        // the returned image does not depend on the stream and source disposed when this method
        // returns.
        var bitmap = new Bitmap(width, height, PixelFormat.Format32bppPArgb);
        using (var g = Graphics.FromImage(bitmap))
        {
            g.Clear(Color.Transparent);
            g.DrawImage(source, new Rectangle(0, 0, width, height), 0, 0, width, height, GraphicsUnit.Pixel);
        }
        return bitmap;
    }

    private static bool SafeFileName(string file)
    {
        // Rejects any separator or "..", so only plain .png names in the pet folder pass. For
        // example, "a/b.png" and "x..png" both fail.
        return !file.Contains('/') && !file.Contains('\\') && !file.Contains("..")
            && file.EndsWith(".png", StringComparison.OrdinalIgnoreCase);
    }

    internal static void Validate(PetManifest m)
    {
        if (string.IsNullOrWhiteSpace(m.Id) || string.IsNullOrWhiteSpace(m.Name) || m.Poses == null || m.Scenes == null)
            throw new InvalidDataException("pet.json 에 id·name·poses·scenes 가 있어야 합니다.");

        List<string> roles = m.Poses.Select(p => p.Role).ToList();
        // Comparing the distinct count with the full count catches a repeated role. For example,
        // roles carry, wave, carry give 2 against 3.
        if (roles.Distinct(StringComparer.Ordinal).Count() != roles.Count)
            throw new InvalidDataException("같은 역할의 포즈가 둘 있습니다.");

        // Throws on the first missing required role, so a manifest with only "carry" fails on
        // "wave".
        foreach (string missing in RequiredRoles.Where(r => !roles.Contains(r)))
            throw new InvalidDataException("필요한 포즈가 없습니다: " + missing);

        foreach (PetPose pose in m.Poses)
        {
            if (!SafeFileName(pose.File))
                throw new InvalidDataException("그림 파일 이름이 올바르지 않습니다: " + pose.File);
            // Anchors may lie on the image edge, inclusive, and the canvas size must be within 1
            // of the pixel size. A Width of 120 passes with CanvasWidth 120.5 and fails with
            // 121.5.
            if (pose.Width <= 0 || pose.Height <= 0 || pose.CanvasHeight <= 0f || pose.CanvasWidth <= 0f
                || pose.AnchorX < 0f || pose.AnchorX > pose.Width || pose.AnchorY < 0f || pose.AnchorY > pose.Height
                || Math.Abs(pose.CanvasWidth - pose.Width) > 1f || Math.Abs(pose.CanvasHeight - pose.Height) > 1f)
                throw new InvalidDataException("포즈 크기·앵커가 올바르지 않습니다: " + pose.Role);
        }

        List<string> propRoles = (m.Props ?? Array.Empty<PetProp>()).Select(p => p.Role).ToList();
        if (propRoles.Distinct(StringComparer.Ordinal).Count() != propRoles.Count)
            throw new InvalidDataException("같은 역할의 소품이 둘 있습니다.");

        foreach (PetProp prop in m.Props ?? Array.Empty<PetProp>())
        {
            // Bottom must lie between 1 and the prop's Height inclusive.
            if (!SafeFileName(prop.File) || prop.Width <= 0 || prop.Height <= 0 || prop.Bottom <= 0 || prop.Bottom > prop.Height)
                throw new InvalidDataException("소품 그림이 올바르지 않습니다: " + prop.Role);
        }

        List<string> clipRoles = (m.Clips ?? Array.Empty<PetClip>()).Select(c => c.Role).ToList();
        foreach (PetClip clip in m.Clips ?? Array.Empty<PetClip>())
        {
            // Clip roles are not checked for duplicates here. Fps must be 1 to 60, and every clip
            // needs at least one frame.
            if (clip.Fps <= 0 || clip.Fps > 60 || clip.CanvasHeight <= 0f
                || clip.Frames is not { Length: > 0 }
                || clip.Frames.Any(f => !SafeFileName(f.File) || f.Width <= 0 || !(f.Height > 0)))
                throw new InvalidDataException("움직임 클립이 올바르지 않습니다: " + clip.Role);
        }

        if (!roles.Contains(m.IconPose))
            throw new InvalidDataException("아이콘 포즈가 없습니다: " + m.IconPose);

        foreach (string missing in RequiredScenes.Where(s => !m.Scenes.ContainsKey(s)))
            throw new InvalidDataException("필요한 장면이 없습니다: " + missing);

        foreach (var (name, scene) in m.Scenes)
        {
            // A null scene prop is treated as "" (no prop). Any value other than "" or "truck" is
            // rejected.
            if (scene.Steps is not { Length: > 0 } || !KnownProps.Contains(scene.Prop ?? ""))
                throw new InvalidDataException("장면 정의가 올바르지 않습니다: " + name);

            // A scene that uses the truck needs both the "truck" and "box" prop images declared.
            if (PropImages.TryGetValue(scene.Prop ?? "", out string[] needed))
            {
                string missing = needed.FirstOrDefault(r => !propRoles.Contains(r));
                if (missing != null)
                    throw new InvalidDataException("장면 '" + name + "' 에 필요한 소품 그림이 없습니다: " + missing);
            }

            // 토막의 끝 시각은 앞 토막보다 늦고 10초를 넘지 않는다.
            double last = 0d;
            foreach (PetStep step in scene.Steps)
            {
                // Each step must end strictly after the previous one. For example, Until values 2,
                // 5, 5 fail at the third step because 5 <= 5. A motion listed as a clip motion
                // must also name a clip.
                bool valid = !(step.Until <= last) && !(step.Until > 10d)
                    && roles.Contains(step.Pose)
                    && PetMotion.Known.Contains(step.Motion)
                    && !(step.Height <= 0f) && !(step.Height > 200f)
                    && (string.IsNullOrEmpty(step.Clip) || clipRoles.Contains(step.Clip))
                    && !(PetMotion.ClipMotions.Contains(step.Motion) && string.IsNullOrEmpty(step.Clip))
                    && !(step.ClipFrom < 0d);
                if (!valid)
                    throw new InvalidDataException($"장면 '{name}' 의 토막이 올바르지 않습니다: {step.Pose}/{step.Motion}");
                last = step.Until;
            }
        }
    }

    /// <summary>
    /// Throws KeyNotFoundException for an unknown role, so check Has first when a role may be
    /// absent.
    /// </summary>
    public Bitmap Image(string role) => _images[role];

    public Bitmap PropImage(string role) => _propImages[role];

    public PetProp Prop(string role) => _props[role];

    public int PropDecodeCount { get; private set; }

    public int ClipDecodeCount { get; private set; }

    public bool HasClip(string role) => Manifest.Clips?.Any(c => c.Role == role) ?? false;

    /// <summary>
    /// Throws when no clip matches. If two clips share a role, the first one listed wins.
    /// </summary>
    public PetClip Clip(string role) => Manifest.Clips.First(c => c.Role == role);

    /// <summary>클립 그림은 처음 쓸 때 풀어 둔다.</summary>
    public Bitmap[] ClipImages(string role)
    {
        // A cache hit returns the same array instance every time.
        if (_clipImages.TryGetValue(role, out Bitmap[] cached))
            return cached;

        // Decoding is kept apart from storing: the static DecodeClip builds the frames, and
        // AdoptClip decides whether the bundle keeps them.
        var (frames, unique) = DecodeClip(Directory, Clip(role));
        AdoptClip(role, frames, unique);
        return _clipImages[role];
    }

    /// <summary>같은 해시의 프레임은 한 번만 풀어 함께 쓴다.</summary>
    internal static (Bitmap[] Frames, List<Bitmap> Unique) DecodeClip(string directory, PetClip clip)
    {
        // Keys ignore case, so frames whose hashes differ only in letter case share one bitmap.
        // Hashes A, B, A give frames [bA, bB, bA] and unique [bA, bB].
        var byHash = new Dictionary<string, Bitmap>(StringComparer.OrdinalIgnoreCase);
        var unique = new List<Bitmap>();
        var frames = new Bitmap[clip.Frames.Length];
        try
        {
            for (int i = 0; i < clip.Frames.Length; i++)
            {
                PetClipFrame frame = clip.Frames[i];
                if (!byHash.TryGetValue(frame.Sha256, out Bitmap bitmap))
                {
                    bitmap = Decode(directory, frame.File, frame.Sha256, frame.Width, frame.Height);
                    byHash[frame.Sha256] = bitmap;
                    unique.Add(bitmap);
                }
                else if (bitmap.Width != frame.Width || bitmap.Height != frame.Height)
                {
                    throw new InvalidDataException("같은 해시인데 크기가 다른 프레임: " + frame.File);
                }
                frames[i] = bitmap;
            }
        }
        catch
        {
            // Only the unique list is disposed, since frames repeat entries and disposing it would
            // free some bitmaps twice.
            foreach (Bitmap bitmap in unique)
                bitmap.Dispose();
            throw;
        }
        return (frames, unique);
    }

    internal bool AdoptClip(string role, Bitmap[] frames, List<Bitmap> unique)
    {
        // When the role is already stored or the bundle is disposed, ownership still passes in and
        // the bitmaps are disposed, so the caller must not use frames after a false result.
        if (_clipImages.ContainsKey(role) || _disposedBundle)
        {
            foreach (Bitmap bitmap in unique)
                bitmap.Dispose();
            return false;
        }
        _clipImages[role] = frames;
        _clipUnique.AddRange(unique);
        // Counts distinct bitmaps, so the A, B, A clip adds 2.
        ClipDecodeCount += unique.Count;
        return true;
    }

    public bool ClipReady(string role) => _clipImages.ContainsKey(role);

    public PetPose Pose(string role) => _poses[role];

    public bool Has(string role) => _images.ContainsKey(role);

    public void Dispose()
    {
        _disposedBundle = true;
        // Clip bitmaps are freed through _clipUnique rather than _clipImages because the arrays
        // share entries. _poses and _props hold no images and are left as they are.
        foreach (Bitmap bitmap in _images.Values.Concat(_propImages.Values).Concat(_clipUnique))
            bitmap.Dispose();
        _images.Clear();
        _propImages.Clear();
        _clipImages.Clear();
        _clipUnique.Clear();
    }

    internal static readonly string[] RetiredPetIds = ["panda"];

    /// <summary>
    /// Validate requires every pet to have these pose roles.
    /// </summary>
    internal static readonly string[] RequiredRoles = ["carry", "wave"];

    /// <summary>
    /// Validate requires every pet to define these scenes.
    /// </summary>
    internal static readonly string[] RequiredScenes = ["save", "tap", "simple"];

    internal static readonly string[] KnownProps = ["", "truck"];

    /// <summary>
    /// Maps a scene prop to the prop image roles that Validate requires for it.
    /// </summary>
    internal static readonly Dictionary<string, string[]> PropImages = new(StringComparer.Ordinal)
    {
        ["truck"] = ["truck", "box"],
    };
}

/// <summary>간판 동물을 한 번 그릴 때의 상태.</summary>
internal record struct PetFrame(
    string Pose,
    float X,
    float Y,
    float Height,
    float Tilt,
    float TruckX,
    bool Loaded,
    string Bubble,
    string Clip = "",
    double ClipTime = 0d,
    float Opacity = 1f,
    bool Rider = false,
    float BoxT = -1f,
    bool ClipLoop = false);
