/*
 * The core of the column store: the cache backed by grid_columns.json, the fitting arithmetic, and
 * the restore and save steps. Cache() lazily loads one map from key to a column-to-int map, shared
 * by width maps, "|fixed" sets and extra maps, and every write serializes all of it. Apply fills
 * the Hook from the cache. FitToEdge turns Desired, Need and Fixed into actual widths, using
 * ShrinkBySlack and LevelDown when the columns overflow. FitContent and OnUserResize update
 * Desired, and Persist merges Desired back. Widths are stored as raw pixels.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;

namespace JalvaTec;

internal static partial class GridColumnStore
{
    /// <summary>Extra per-grid key/value store in the same file as the column
    /// widths; its own map, widths stay untouched.</summary>
    public static Dictionary<string, int>? GetExtra(string key)
        => Cache().TryGetValue(key, out var map) ? new(map) : null;

    /// <summary>
    /// Null or empty removes the entry; otherwise a copy is stored, so later edits to the caller's
    /// dictionary do not reach the cache. The key shares one namespace with grid keys and their
    /// "|fixed" entries.
    /// </summary>
    public static void SetExtra(string key, Dictionary<string, int>? value)
    {
        var cache = Cache();
        if (value == null || value.Count == 0) cache.Remove(key);
        else cache[key] = new(value);
        WriteCache();
    }

    /// <summary>Follow a grid's key rename: copy the old key's user widths to
    /// the new key when the new key has none. User widths are the old key's
    /// fixed columns or, without those, widths that differ from the given
    /// defaults by more than 4 px.</summary>
    internal static void MigrateFixed(string oldKey, string newKey,
        IReadOnlyDictionary<string, int>? defaults = null)
    {
        var cache = Cache();
        // Never overwrites anything: nothing happens when the new key already has widths or when
        // the old key has none.
        if (cache.ContainsKey(newKey)
            || !cache.TryGetValue(oldKey, out var oldWidths)) return;
        Func<string, int, bool> mineOf;
        // The old fixed set wins. Without it, the defaults decide; with neither, nothing is
        // copied. Example: default 100 and stored 103 is not copied, but stored 110 is.
        if (cache.TryGetValue(FixedKey(oldKey), out var fixedOld))
            mineOf = (k, _) => fixedOld.ContainsKey(k);
        else if (defaults != null)
            mineOf = ((string k, int v) =>
                defaults.TryGetValue(k, out int d) && Math.Abs(d - v) > 4);
        else return;
        // Only widths from 1 to 2000 carry over, the same range Apply accepts.
        var kept = oldWidths.Where(kv => kv.Value is > 0 and <= 2000
            && mineOf(kv.Key, kv.Value)).ToDictionary(kv => kv.Key, kv => kv.Value);
        if (kept.Count == 0) return;
        cache[newKey] = kept;
        // Every copied width counts as user-fixed under the new key.
        cache[FixedKey(newKey)] = kept.Keys.ToDictionary(k => k, _ => 1);
        WriteCache();
    }

    /// <summary>Column keys the user fixed on this grid, for tests.</summary>
    internal static List<string> FixedColumnsForTest(DataGridView grid) =>
        Hooks.TryGetValue(grid, out var h)
            ? h.Fixed.OrderBy(x => x).ToList() : new();

    /// <summary>Force the pending grid_columns save now (same save a drag
    /// triggers), for tests; the UI path stays debounced.</summary>
    internal static void FlushForTest(DataGridView grid)
    {
        if (Hooks.TryGetValue(grid, out var h)) Persist(h, grid);
    }

    private static List<DataGridViewColumn> VisibleColumns(DataGridView grid)
        => grid.Columns.Cast<DataGridViewColumn>()
            .Where(c => c.Visible).OrderBy(c => c.DisplayIndex).ToList();

    /// <summary>
    /// Width available to columns: the client width minus the row headers, minus the vertical bar
    /// when it is shown, minus 2. Example: client 800, row headers 41 and a bar width of 17 give
    /// 740.
    /// </summary>
    private static int AvailWidth(DataGridView grid)
    {
        var scroll = grid.Controls.OfType<VScrollBar>().FirstOrDefault();
        return grid.ClientSize.Width
               - (grid.RowHeadersVisible ? grid.RowHeadersWidth : 0)
               - (scroll?.Visible == true ? SystemInformation.VerticalScrollBarWidth : 0)
               - 2;
    }

    /// <summary>
    /// Stretch the last free visible column so the widths exactly fill the client
    /// width. Stored widths are kept, a width below a column's minimum is raised,
    /// and missing width comes out of the columns down to their floors.
    /// </summary>
    private static void FitToEdge(DataGridView grid, Hook hook)
    {
        // The Suppress check also stops the width events caused by this method from re-entering it
        // through other fits.
        if (!hook.Applied || hook.Suppress || !grid.IsHandleCreated || grid.IsDisposed) return;
        var cols = VisibleColumns(grid);
        if (cols.Count == 0) return;
        // Packed grids only enforce each column's minimum and Desired width; they do nothing else
        // here.
        if (hook.Packed)
        {
            // Packed layout: width = max(minimum, desired), never sized to fill
            // the client, horizontal scrolling shows the rest.
            hook.Suppress = true;
            try
            {
                foreach (var col in cols)
                {
                    int want = Math.Max(col.MinimumWidth,
                        hook.Desired.GetValueOrDefault(ColKey(col), col.Width));
                    if (col.Width != want) col.Width = want;
                }
            }
            finally { hook.Suppress = false; }
            return;
        }
        int avail = AvailWidth(grid);

        hook.Suppress = true;
        try
        {
            // The target for each column is max(minimum, Desired), with the current width as
            // fallback.
            int[] w = cols
                .Select(col => Math.Max(col.MinimumWidth,
                    hook.Desired.GetValueOrDefault(ColKey(col), col.Width)))
                .ToArray();
            // Columns the user fixed keep their width on keep-user grids.
            bool[] keep = cols.Select(col => hook.KeepUser
                && hook.Fixed.Contains(ColKey(col))).ToArray();
            void HoldKept(int[] floorArr)
            {
                for (int i = 0; i < floorArr.Length; i++)
                    if (keep[i]) floorArr[i] = w[i];
            }
            // Example: avail 740 and targets 200+300+200 give diff 40, which goes to the last
            // column not kept, 200 becoming 240. When every column is kept, the last column takes
            // it anyway.
            int diff = avail - w.Sum();
            if (diff > 0)
            {
                int last = Array.FindLastIndex(keep, k => !k);
                w[last < 0 ? w.Length - 1 : last] += diff;
            }
            else if (diff < 0)
            {
                // Shrinking: first down to the measured content needs, then
                // right-aligned columns down to their need and the others down
                // to their minimum, levelled from the widest column down.
                int[] floor = cols.Select((col, i) => Math.Max(col.MinimumWidth,
                    hook.Need.TryGetValue(ColKey(col), out int n) ? n : w[i])).ToArray();
                // Kept columns get their own width as floor, so no shrink step takes from them.
                HoldKept(floor);
                // The first pass takes only width above the content need. Columns without a Need
                // entry have their width as floor and give nothing here.
                diff = ShrinkBySlack(w, floor, diff);
                // For the second floors, right-aligned columns go down to their need, capped at
                // their current width (or keep their width when unmeasured), and all other columns
                // go down to their minimum.
                int[] floor2 = cols.Select((col, i) => Math.Max(col.MinimumWidth,
                    IsRightAligned(col)
                        ? (hook.Need.TryGetValue(ColKey(col), out int n) ? Math.Max(col.MinimumWidth, Math.Min(n, w[i])) : w[i])
                        : col.MinimumWidth)).ToArray();
                HoldKept(floor2);
                // This pass runs only on keep-user grids, or when all floors fit. Otherwise the
                // widths stay above the available width.
                if (diff < 0 && (hook.KeepUser || floor2.Sum() <= avail))
                {
                    // Except on keep-user grids, unmeasured columns are capped at their own width,
                    // so levelling skips them and only the right-to-left pass below shrinks them.
                    int[] cap = cols.Select((col, i) => hook.KeepUser
                        || hook.Need.ContainsKey(ColKey(col)) ? floor2[i] : w[i]).ToArray();
                    diff = LevelDown(w, cap, diff);
                    // What levelling could not take comes out right to left,
                    // down to the floors.
                    for (int i = w.Length - 1; i >= 0 && diff < 0; i--)
                    {
                        int take = Math.Min(w[i] - floor2[i], -diff);
                        if (take > 0) { w[i] -= take; diff += take; }
                    }
                }
            }
            // Only widths that differ are written, so unchanged columns raise no width events.
            for (int i = 0; i < cols.Count; i++)
                if (cols[i].Width != w[i]) cols[i].Width = w[i];
        }
        finally { hook.Suppress = false; }
    }

    /// <summary>
    /// Take up to -<paramref name="need"/> pixels out of <paramref name="w"/> without
    /// taking any column under its own floor: each column gives a share of its
    /// slack (width above the floor) in proportion to it. Returns what is left
    /// to take beyond the floors.
    /// </summary>
    private static int ShrinkBySlack(int[] w, int[] floor, int need)
    {
        // Example: need -30, widths 100 and 60, floors 40 and 40 give slack 60 and 20. The shares
        // are 22 and 7, and the last pixel comes from the right, ending at 78 and 52 and returning
        // 0.
        int remaining = -need;
        int[] slack = w.Select((x, i) => Math.Max(0, x - floor[i])).ToArray();
        int total = slack.Sum();
        if (remaining <= 0 || total <= 0) return need;
        // When all the slack is not enough, every column goes to its floor and the shortfall is
        // returned as a negative value.
        if (total <= remaining)
        {
            for (int i = 0; i < w.Length; i++) w[i] -= slack[i];
            return need + total;
        }
        int took = 0;
        // Proportional shares first; the rounding rest comes from the right.
        for (int i = 0; i < w.Length; i++)
        {
            int m = (int)((long)remaining * slack[i] / total);
            w[i] -= m; slack[i] -= m; took += m;
        }
        // This ends because the total slack exceeds what is still to take.
        while (took < remaining)
        {
            for (int i = w.Length - 1; i >= 0 && took < remaining; i--)
            {
                if (slack[i] > 0) { w[i]--; slack[i]--; took++; }
            }
        }
        return need + took;
    }

    /// <summary>
    /// Shrink <paramref name="w"/> by -<paramref name="need"/> pixels by capping the
    /// widest columns at a common width (found by binary search), never below
    /// <paramref name="floor"/>. Returns what is left to take.
    /// </summary>
    private static int LevelDown(int[] w, int[] floor, int need)
    {
        // Excess(cap) is the number of pixels freed if every column were cut to cap, but not below
        // its floor; it falls as cap grows.
        int Excess(int cap) => w.Select((x, i) => x - Math.Max(floor[i], Math.Min(x, cap))).Sum();
        int remaining = -need;
        if (remaining <= 0 || Excess(0) <= 0) return need;
        // When even cutting to the floors is not enough, every column goes to its floor and the
        // rest is returned.
        if (Excess(0) <= remaining)
        {
            int keep = Excess(0);
            for (int i = 0; i < w.Length; i++)
                w[i] = Math.Max(floor[i], Math.Min(w[i], 0));
            return need + keep;
        }
        // A binary search finds the highest cap that still frees enough. Example: widths 300, 200
        // and 100, floors 50, remaining 150: Excess(175) = 150 and Excess(176) = 148, so the
        // widths become 175, 175 and 100.
        int lo = 0, hi = w.Max();
        while (lo < hi)
        {
            int mid = (lo + hi + 1) / 2;
            if (Excess(mid) >= remaining) lo = mid; else hi = mid - 1;
        }
        // The overshoot goes back as one pixel each to the columns cut exactly to the cap, from
        // left to right.
        int slack = Excess(lo) - remaining;
        for (int i = 0; i < w.Length; i++)
        {
            int nw = Math.Max(floor[i], Math.Min(w[i], lo));
            if (slack > 0 && nw < w[i] && nw == lo) { nw++; slack--; }
            w[i] = nw;
        }
        return 0;
    }

    internal static readonly bool OnMono = Type.GetType("Mono.Runtime") != null;

    /// <summary>
    /// Widest cell of the column over all rows, or over the displayed rows only, header left out.
    /// Mono differs: its DataGridViewColumn.GetPreferredWidth is unfinished and returns
    /// MinimumWidth whatever the cells hold, so there each cell's PreferredSize is measured instead.
    /// </summary>
    private static int ContentWidth(DataGridViewColumn col, DataGridViewAutoSizeColumnMode mode)
    {
        if (!OnMono) return col.GetPreferredWidth(mode, true);
        bool displayedOnly = mode == DataGridViewAutoSizeColumnMode.DisplayedCellsExceptHeader;
        int widest = 0;
        foreach (DataGridViewRow row in col.DataGridView!.Rows)
            if (row.Visible && (!displayedOnly || row.Displayed))
                widest = Math.Max(widest, row.Cells[col.Index].PreferredSize.Width);
        return widest;
    }

    /// <summary>
    /// Only the column's default cell style is checked; per-cell alignment is ignored.
    /// </summary>
    private static bool IsRightAligned(DataGridViewColumn col)
        => col.DefaultCellStyle.Alignment is DataGridViewContentAlignment.MiddleRight
            or DataGridViewContentAlignment.TopRight
            or DataGridViewContentAlignment.BottomRight;

    /// <summary>One pass after the first paint with displayed rows: unstored
    /// text columns (on packed grids only the fit columns) are measured over
    /// their displayed content plus 4 DIP, capped for numbers, packed and text
    /// columns. The result is recorded as Need and raises the desired width.
    /// </summary>
    private static void FitContent(DataGridView grid, Hook hook)
    {
        if (!hook.ContentPending || !hook.Applied || grid.IsDisposed || !grid.IsHandleCreated) return;
        // Grids with a new-row line, and grids whose columns all had stored widths, skip the
        // content fit for good.
        if (grid.AllowUserToAddRows || hook.Unsaved.Count == 0)
        {
            hook.ContentPending = false;
            return;
        }
        // Edit mode, or no displayed rows, leaves ContentPending set, so a later paint posts
        // another try.
        if (grid.IsCurrentCellInEditMode || grid.Rows.Count == 0
            || grid.Rows.GetFirstRow(DataGridViewElementStates.Displayed) < 0) return;
        hook.ContentPending = false;
        float dpi = grid.DeviceDpi / 96f;
        foreach (var col in VisibleColumns(grid))
        {
            string key = ColKey(col);
            bool skip = !hook.Unsaved.Contains(key)
                || col is DataGridViewCheckBoxColumn or DataGridViewImageColumn
                    or DataGridViewButtonColumn;
            if (skip) continue;
            // Packed grids fit only the columns their standard function flagged.
            if (hook.Packed && !hook.FitCols.Contains(key)) continue;
            // Example at 120 DPI: a right-aligned column caps at 225, a packed text column at 200,
            // and another text column at 400.
            int preferredCap = (int)((IsRightAligned(col) ? ContentCapNumber
                : hook.Packed ? ContentCapPacked : ContentCapText) * dpi);
            int preferred;
            try
            {
                preferred = ContentWidth(col, DataGridViewAutoSizeColumnMode.DisplayedCellsExceptHeader)
                          + (int)Math.Ceiling(4 * dpi);
            }
            catch (InvalidOperationException) { continue; } // handle teardown
            preferred = Math.Max(col.MinimumWidth, Math.Min(preferred, preferredCap));
            // Need is always recorded, but Desired only grows, so a width already larger is never
            // reduced here.
            hook.Need[key] = preferred;
            if (preferred > hook.Desired.GetValueOrDefault(key, col.Width))
                hook.Desired[key] = preferred;
        }
        FitToEdge(grid, hook);
    }

    /// <summary>
    /// Adopt the width the user dragged to. Keep-user grids fix the dragged column
    /// and refit; other grids give or take the difference from the other columns
    /// right to left (the dragged column last) and record all widths as desired.
    /// </summary>
    private static void OnUserResize(DataGridView grid, Hook hook, DataGridViewColumn changed)
    {
        if (!grid.IsHandleCreated || grid.IsDisposed) return;
        var cols = VisibleColumns(grid);
        if (cols.Count == 0) return;

        // On keep-user grids the dragged column becomes fixed at its width and the edge fit
        // handles the rest.
        if (hook.KeepUser)
        {
            string key = ColKey(changed);
            hook.Fixed.Add(key);
            hook.Desired[key] = changed.Width;
            hook.Unsaved.Remove(key);
            FitToEdge(grid, hook);
            return;
        }

        int avail = AvailWidth(grid);
        // When the columns cannot all fit at their minimums, the others are left alone and only
        // the widths are recorded.
        if (avail >= cols.Sum(c => c.MinimumWidth))
        {
            // Example: avail 700 and widths summing to 740 give over -40. Starting from the
            // rightmost other column, each gives up to its width above its minimum until 40 px are
            // taken, and the dragged column gives last. A positive over goes wholly to the
            // rightmost other column.
            int over = avail - cols.Sum(c => c.Width);
            if (over != 0)
            {
                hook.Suppress = true;
                try
                {
                    var order = cols.AsEnumerable().Reverse().Where(c => c != changed).ToList();
                    order.Add(changed);
                    foreach (var col in order)
                    {
                        if (over > 0) { col.Width += over; over = 0; break; }
                        int d = Math.Min(col.Width - col.MinimumWidth, -over);
                        if (d > 0) { col.Width -= d; over += d; }
                        if (over == 0) break;
                    }
                }
                finally { hook.Suppress = false; }
            }
        }

        foreach (var col in cols)
            hook.Desired[ColKey(col)] = col.Width;
    }

    private static void Apply(DataGridView grid, Hook hook)
    {
        // With no columns, Applied stays false, so every paint tries again until columns exist.
        if (grid.Columns.Count == 0) return;
        hook.Suppress = true;
        try
        {
            var saved = Cache().GetValueOrDefault(hook.Key);
            // A grid turning packed does not restore Fill columns whose stored
            // width is past their stretch cap.
            var dropped = new HashSet<string>();
            // Packing is decided here, on every Apply, before the stored widths are used.
            if (AutoPack(grid, hook) && saved != null)
            {
                foreach (DataGridViewColumn col in grid.Columns)
                    if (col.InheritedAutoSizeMode == DataGridViewAutoSizeColumnMode.Fill
                        && saved.TryGetValue(ColKey(col), out int w) && w > StretchCap(grid, col))
                        dropped.Add(ColKey(col));
                if (dropped.Count > 0)
                    saved = saved.Where(kv => !dropped.Contains(kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value);
            }
            var dict = Cache();
            // The fixed set is reloaded from the "|fixed" entry; dropped columns lose their fixed
            // mark.
            hook.Fixed = dict.TryGetValue(FixedKey(hook.Key), out var fixedStored)
                ? new(fixedStored.Keys) : new();
            hook.Fixed.ExceptWith(dropped);
            // Packed grids treat every restored width as fixed.
            if (hook.Packed && saved != null) hook.Fixed.UnionWith(saved.Keys);
            hook.Desired.Clear();
            hook.Need.Clear();
            hook.Unsaved.Clear();

            // Also on re-applies: headers may have changed since the attach.
            EnsureHeaderMins(grid);
            // Refreshes the signature, so the first paint after Apply does not run the header fit
            // again.
            HeaderChanged(grid);

            if (hook.Packed)
            {
                // Packed: no auto sizing, every column starts at its standard width.
                hook.FitCols.Clear();
                if (grid.AutoSizeColumnsMode != DataGridViewAutoSizeColumnsMode.None)
                    grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
                foreach (DataGridViewColumn col in grid.Columns)
                {
                    // Without a standard function, a column keeps its width and is not fitted to
                    // content.
                    var (width, fit) = hook.Standard?.Invoke(col) ?? (col.Width, false);
                    if (col.InheritedAutoSizeMode != DataGridViewAutoSizeColumnMode.None)
                        col.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
                    col.Width = Math.Max(Math.Max(col.MinimumWidth, MinVisibleWidth), width);
                    hook.Defaults[ColKey(col)] = col.Width;
                    if (fit) hook.FitCols.Add(ColKey(col));
                }
            }
            foreach (DataGridViewColumn col in grid.Columns)
            {
                // Fill columns are turned into plain fixed widths, so the store, not the grid,
                // decides their size.
                if (col.InheritedAutoSizeMode == DataGridViewAutoSizeColumnMode.Fill)
                {
                    int toFill = Math.Max(col.MinimumWidth, col.Width);
                    col.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
                    col.Width = toFill;
                }
                // TryAdd keeps the default from the first Apply when Apply runs again; packed
                // grids overwrite it above.
                hook.Defaults.TryAdd(ColKey(col), col.Width);
                if (col.Visible && col.MinimumWidth < MinVisibleWidth)
                    col.MinimumWidth = MinVisibleWidth; // column may shrink, never vanish
                // Stored widths outside 1 to 2000 are ignored, and the column counts as unsaved.
                if (saved != null && saved.TryGetValue(ColKey(col), out int w)
                    && w > 0 && w <= 2000)
                    col.Width = Math.Max(col.MinimumWidth, w);
                else
                    hook.Unsaved.Add(ColKey(col));
                hook.Desired[ColKey(col)] = col.Width;
            }
            // Columns without a stored width get a content fit once rows are shown.
            hook.ContentPending = hook.Unsaved.Count > 0;
        }
        finally { hook.Suppress = false; }
        // Applied is set only after the whole restore; until then the width events it causes are
        // ignored.
        hook.Applied = true;
    }

    /// <summary>Which visible columns are narrower than their header text,
    /// for tests.</summary>
    internal static List<string> NarrowColumnsForTest(DataGridView grid) =>
        VisibleColumns(grid)
            .Select(c => (Column: c, Min: HeaderMinWidth(c)))
            .Where(x => x.Column.Width < x.Min)
            .Select(x => $"{x.Column.Name}('{x.Column.HeaderText}'):{x.Column.Width}<{x.Min}")
            .ToList();

    internal static bool IsAttachedForTest(DataGridView grid) => Hooks.ContainsKey(grid);
    internal static bool ContentPendingForTest(DataGridView grid)
        => Hooks.TryGetValue(grid, out var h) && h.ContentPending;

    /// <summary>
    /// Unnamed columns are keyed by index, for example "#2", so their stored width follows the
    /// position, not the column.
    /// </summary>
    internal static string ColKey(DataGridViewColumn col)
        => string.IsNullOrEmpty(col.Name) ? $"#{col.Index}" : col.Name;

    private static void Persist(Hook hook, DataGridView grid)
    {
        if (grid.IsDisposed || !hook.Applied || hook.Desired.Count == 0) return;
        // Stored entries of columns this grid does not have are kept.
        var cache = Cache();
        var present = grid.Columns.Cast<DataGridViewColumn>().Select(ColKey).ToHashSet();
        // Stored entries for columns this grid does not have are kept when its map is rewritten.
        Dictionary<string, int> KeepOther(string key)
            => cache.TryGetValue(key, out var old)
                ? old.Where(kv => !present.Contains(kv.Key)).ToDictionary(kv => kv.Key, kv => kv.Value)
                : new();
        // An empty map removes the key instead of storing an empty object.
        void Store(string key, Dictionary<string, int> value)
        {
            if (value.Count > 0) cache[key] = value;
            else cache.Remove(key);
        }
        var map = KeepOther(hook.Key);
        // Packed grids store only their fixed columns.
        if (hook.Packed)
            foreach (var kv in hook.Desired.Where(kv => hook.Fixed.Contains(kv.Key)))
                map[kv.Key] = kv.Value;
        else
            foreach (var kv in hook.Desired) map[kv.Key] = kv.Value;
        Store(hook.Key, map);
        // The fixed set is saved only on keep-user grids, each column marked 1.
        if (hook.KeepUser)
        {
            var usr = KeepOther(FixedKey(hook.Key));
            foreach (var k in hook.Fixed.Where(present.Contains)) usr[k] = 1;
            Store(FixedKey(hook.Key), usr);
        }
        WriteCache();
    }

    /// <summary>Write the cache back, best effort: column widths are a nicety,
    /// a read only FS or a full disk must not take the module down.</summary>
    private static void WriteCache()
    {
        var cache = Cache();
        try
        {
            // Rewrites the whole file on each save.
            File.WriteAllText(_filePath,
                JsonSerializer.Serialize(cache, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }

    private static Dictionary<string, Dictionary<string, int>>? _cache;
    private static Dictionary<string, Dictionary<string, int>> Cache()
    {
        if (_cache == null)
        {
            try
            {
                // A missing file, invalid JSON or a null document all give an empty map, and the
                // next write replaces the file.
                _cache = File.Exists(_filePath)
                    ? JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, int>>>(File.ReadAllText(_filePath))
                      ?? new()
                    : new();
            }
            catch { _cache = new(); }
        }
        return _cache;
    }
}
