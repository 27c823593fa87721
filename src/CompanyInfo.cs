namespace JalvaTec;

/// <summary>우리 가게 도장 그림(명세서에 찍히는 것) — 한 번 읽어 두고, 새로 고르면 캐시를 지운다.</summary>
internal static class CompanyInfo
{
    private static Image? _stamp;
    private static bool _loaded;
    private static readonly object Gate = new();

    /// <summary>도장 그림의 사본(부른 쪽이 Dispose). 없거나 읽지 못하면 null.</summary>
    public static Image? LoadStampImage()
    {
        lock (Gate)
        {
            if (!_loaded)
            {
                _loaded = true;
                try
                {
                    if (File.Exists(UiHelpers.StampFile))
                        using (var fs = new FileStream(UiHelpers.StampFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                            _stamp = new Bitmap(Image.FromStream(fs));
                }
                catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException) { _stamp = null; }
            }
            return _stamp == null ? null : new Bitmap(_stamp);
        }
    }

    public static void InvalidateCache()
    {
        lock (Gate)
        {
            _stamp?.Dispose();
            _stamp = null;
            _loaded = false;
        }
    }
}
