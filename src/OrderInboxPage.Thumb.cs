namespace JalvaTec;

internal sealed partial class OrderInboxPage
{
    /// <summary>목록·상세에 보이는 받은 사진 — 장부 사진 폴더에서 찾아 작게 읽는다. 글(.txt)이거나 없으면 null.</summary>
    internal static Image? LoadThumb(string? path)
    {
        if (string.IsNullOrWhiteSpace(path) || path!.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)) return null;
        var found = File.Exists(path) ? path : ScanImagePath.Resolve(path);
        return found.Length > 0 && File.Exists(found) ? UiHelpers.LoadPreviewImage(found, 1200) : null;
    }
}
