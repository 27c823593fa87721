/*
 * Remembers splitter panel sizes per key in a JSON file, which is loaded lazily into one shared
 * dictionary. Attach hooks a SplitContainer so that the saved or default size is reapplied on
 * handle creation and on every resize until the user drags. A drag records the new panel size and
 * rewrites the file. An optional per-key minimum makes saved values below it count as absent.
 */
using System.IO;
using System.Text.Json;
using System.Windows.Forms;

namespace JalvaTec;

/// <summary>
/// SplitContainer 드래그 위치를 폭/높이 변경 후에도 보존합니다.
/// 사용자가 직접 드래그한 칸 크기를 저장하고, 핸들 생성·크기 변경 때마다 저장한 칸 크기를 다시 적용합니다.
/// </summary>
internal static class SplitStore
{
    /// <summary>
    /// OverridePathForTest also clears the cache, so the next Cache() call reads from the new path.
    /// </summary>
    private static string _filePath = Path.Combine(AppPaths.DataDir, "split_positions.json");

    /// <summary>테스트 격리용 — 실제 split_positions.json을 건드리지 않고 임시 경로를 씁니다.</summary>
    public static void OverridePathForTest(string path)
    {
        _filePath = path;
        _cache = null;
    }

    internal static string FilePath => _filePath;
    private static Dictionary<string, int>? _cache;
    private static readonly Dictionary<string, Func<int>> _minimums = new();

    internal static void ReloadFromDisk() => _cache = null;

    /// <summary>사용자가 저장해 둔 칸 크기가 있고 하한 이상인가.</summary>
    public static bool HasSaved(string key)
    {
        // -1 marks "no value". The minimum function is evaluated on every call, so the minimum can
        // change over time.
        var v = Cache().GetValueOrDefault(key, -1);
        return v > 0 && v >= MinimumOf(key);
    }

    /// <summary>저장된 값 — 없으면 -1입니다(테스트용).</summary>
    internal static int SavedValueForTest(string key) => HasSaved(key) ? Cache()[key] : -1;

    private static int MinimumOf(string key) => _minimums.TryGetValue(key, out var minSaved) ? minSaved() : 0;

    /// <param name="defaultSize">저장값이 없을 때(첫 실행) 줄 칸 크기(px)</param>
    /// <param name="minSaved">저장된 칸 크기의 하한 — 필요 없으면 null</param>
    public static void Attach(SplitContainer split, string key, int defaultSize = -1, Func<int>? minSaved = null)
    {
        // Attaching without a minimum removes any minimum registered earlier for the same key.
        if (minSaved != null) _minimums[key] = minSaved;
        else _minimums.Remove(key);
        // These flags are per-attach closure state. layoutReady is set once a valid range exists,
        // userMoving once a drag starts, and userMoved stops all later reapplication.
        bool layoutReady = false;
        bool userMoving = false;
        bool userMoved = false;
        int SplitAxis() => split.Orientation == Orientation.Vertical ? split.Width : split.Height;
        // With Panel2 fixed, the stored size is Panel2's width or height. Otherwise it is the
        // splitter distance, which is Panel1's size.
        int PanelSizeOf() => split.FixedPanel == FixedPanel.Panel2
            ? (split.Orientation == Orientation.Vertical ? split.Panel2.Width : split.Panel2.Height)
            : split.SplitterDistance;
        void ApplySaved()
        {
            if (minSaved != null && split.FixedPanel != FixedPanel.Panel2 && split.Panel1Collapsed)
                split.Panel1Collapsed = false;
            if (userMoved || !split.IsHandleCreated || split.Panel1Collapsed || split.Panel2Collapsed) return;
            int axisSize = SplitAxis();
            int lo = Math.Max(split.Panel1MinSize, 0);
            // For a width of 800, Panel2MinSize 25 and SplitterWidth 4, hi is 771. An empty or
            // inverted range skips the whole step.
            int hi = axisSize - Math.Max(split.Panel2MinSize, 0) - split.SplitterWidth;
            if (hi <= lo) return;
            layoutReady = true;
            var saved = Cache().GetValueOrDefault(key, -1);
            if (saved <= 0 || saved < MinimumOf(key)) saved = defaultSize; // 저장값 없음(첫 실행) → 앱 초기 위치
            if (saved <= 0 || PanelSizeOf() == saved) return;
            // With Panel2 fixed, an axis of 800, a saved size of 200 and a splitter of 4 give a
            // distance of 596.
            int target = split.FixedPanel == FixedPanel.Panel2 ? axisSize - saved - split.SplitterWidth : saved;
            try { split.SplitterDistance = Math.Clamp(target, lo, hi); }
            catch (InvalidOperationException) { }
            catch (ArgumentOutOfRangeException) { }
        }
        split.SplitterMoving += (_, _) => userMoving = true;
        split.SplitterMoved += (_, _) =>
        {
            // SplitterMoved also fires when code sets the distance. Only a move preceded by
            // SplitterMoving after layout is ready gets saved.
            if (!userMoving || !layoutReady) return;
            userMoving = false;
            userMoved = true;
            Cache()[key] = PanelSizeOf();
            Persist();
        };
        split.HandleCreated += (_, _) => ApplySaved();
        split.SizeChanged += (_, _) => ApplySaved();
        ApplySaved();
    }

    private static void Persist()
    {
        try
        {
            // The whole cache is written, and write failures are ignored.
            File.WriteAllText(_filePath, JsonSerializer.Serialize(_cache, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }

    private static Dictionary<string, int> Cache()
    {
        if (_cache == null)
        {
            try
            {
                // A missing, unreadable or JSON-null file yields an empty dictionary.
                _cache = File.Exists(_filePath)
                    ? JsonSerializer.Deserialize<Dictionary<string, int>>(File.ReadAllText(_filePath)) ?? new()
                    : new();
            }
            catch { _cache = new(); }
        }
        return _cache;
    }
}
