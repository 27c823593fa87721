using System.Drawing;
using System.Text.Json;

namespace JalvaTec;

/// <summary>Remembers each window's size across launches. One JSON map shared by every keyed form.</summary>
internal static class WindowSizeStore
{
    private static string _filePath = Path.Combine(AppPaths.DataDir, "window_sizes.json");
    private static Dictionary<string, int[]>? _cache;

    public static void OverridePathForTest(string path) { _filePath = path; _cache = null; }
    internal static string FilePath => _filePath;

    // Drops the cache so the next read reloads from disk.
    internal static void ReloadFromDisk() => _cache = null;

    /// <summary>
    /// A stored entry applies only if it holds exactly two numbers, is no smaller than the form's
    /// MinimumSize and fits within 8000 by 5000. Otherwise the form keeps its current size.
    /// </summary>
    public static void Attach(Form form, string key)
    {
        // Size alone, never location — existing monitors can shift between sessions, so only ever let Windows place the window.
        if (Cache().GetValueOrDefault(key) is [int w, int h] && w >= form.MinimumSize.Width && h >= form.MinimumSize.Height
            && w > 0 && w <= 8000 && h > 0 && h <= 5000) form.Size = new Size(w, h);

        void Save()
        {
            // Never persist a minimized or maximized size.
            if (form.WindowState != FormWindowState.Normal || form.IsDisposed) return;
            Cache()[key] = [form.Width, form.Height];
            Persist();
        }
        form.ResizeEnd += (_, _) => Save();
        form.FormClosing += (_, _) => Save();
    }

    private static void Persist()
    {
        try
        {
            // Write failures are swallowed. The new size then lives only in memory until the app
            // exits.
            File.WriteAllText(_filePath, JsonSerializer.Serialize(_cache, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch
        {
        }
    }

    private static Dictionary<string, int[]> Cache()
    {
        if (_cache == null)
        {
            try
            {
                // A missing, unreadable or malformed file, or a JSON null, starts an empty map
                // instead of failing the form.
                _cache = File.Exists(_filePath)
                    ? JsonSerializer.Deserialize<Dictionary<string, int[]>>(File.ReadAllText(_filePath)) ?? new()
                    : new();
            }
            catch
            {
                _cache = new();
            }
        }
        return _cache;
    }
}
