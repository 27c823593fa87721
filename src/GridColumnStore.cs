/*
 * Keeps per-grid column widths in a static registry keyed by DataGridView. Attach installs a Hook
 * whose paint handler restores stored widths once, fits the columns to the edge, and later posts a
 * one-time content fit. A width change the user makes goes through OnUserResize and then a
 * debounced Persist. The programmatic setters (SetColumnVisible, SetColumnWidth, FitWidths,
 * ResetWidths) raise Hook.Suppress while they change widths, so the width-changed handler does not
 * take their changes for drags, and they call FitToEdge themselves afterwards. Header minimum
 * widths are measured with TextRenderer and memoized, and all of the state is touched from the UI
 * thread only.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace JalvaTec;

/// <summary>
/// Tracks user column widths per grid and restores them across app restarts.
/// Stored in grid_columns.json in the app's data folder.
/// Attach() hooks a grid and fits its columns (header minimums, stored widths,
/// content widths for columns without a stored width); the last free column
/// fills the client edge.
///
/// Packed: a grid with at least three visible columns with headers switches to
/// the packed layout: every column gets a standard or stored width, nothing is
/// stretched to the edge, and the grid scrolls horizontally.
/// </summary>
internal static partial class GridColumnStore
{
    /// <summary>
    /// Pixel floor for every visible column's minimum width; unlike the content caps below, it is
    /// not scaled by DPI.
    /// </summary>
    private const int MinVisibleWidth = 24;
    /// <summary>
    /// The content caps are in DIP and are multiplied by DeviceDpi/96 where they are used: one cap
    /// for plain text columns, one for right-aligned or number columns, and one for fit columns of
    /// packed grids.
    /// </summary>
    private const int ContentCapText = 320;
    private const int ContentCapNumber = 180;
    private const int ContentCapPacked = 160;

    /// <summary>
    /// Cache key of the set of columns the user fixed on a grid. It sits beside the width map in
    /// the same file, with each column mapped to 1; a grid key "ledger" keeps its fixed set under
    /// "ledger|fixed".
    /// </summary>
    private static string FixedKey(string key) => key + "|fixed";

    /// <summary>grid_columns.json in the data folder (tests swap it out).</summary>
    private static string _filePath =
        Path.Combine(AppPaths.DataDir, "grid_columns.json");
    internal static string FilePath => _filePath;

    /// <summary>
    /// Points the store at another file and drops the cache, so the next Cache() call reads that
    /// file; grids already attached keep their in-memory Hook state.
    /// </summary>
    public static void OverridePathForTest(string path)
    {
        _filePath = path;
        _cache = null;
    }

    /// <summary>The next Cache() read comes from disk.</summary>
    internal static void ReloadFromDisk() => _cache = null;

    /// <summary>Smallest header-complete width per (header text, header font,
    /// sortable, style padding, DPI). TextRenderer.MeasureText is costly and
    /// the same headers recur. Dictionary access from the UI thread only.</summary>
    private static readonly Dictionary<(string Header, Font? Font, bool Sortable,
        int Pad, int Dpi), int> HeaderMinCache = new();

    /// <summary>Smallest width that shows the header text whole on one line plus
    /// the header cell's padding and a fixed margin; the sort glyph space is
    /// added when the column shows a sort glyph.</summary>
    public static int HeaderMinWidth(DataGridViewColumn col)
    {
        string header = col.HeaderText ?? "";
        DataGridView? grid = col.DataGridView;
        // Blank headers, and columns not yet in a grid, report 0, so the callers that only raise
        // minimums leave such a column's minimum as it is.
        if (header.Trim().Length == 0 || grid == null) return 0;

        // The font falls back from the header cell's own style to the grid's header default and
        // then to the grid font. The chosen font is part of the cache key.
        Font? font = col.HeaderCell.Style.Font
                     ?? grid.ColumnHeadersDefaultCellStyle.Font
                     ?? grid.Font;
        // Glyph space is reserved only while the column is sortable and currently shows a glyph.
        // When a glyph appears, the key changes and the width is measured again.
        bool sortable = col.SortMode != DataGridViewColumnSortMode.NotSortable &&
                        col.HeaderCell.SortGlyphDirection != SortOrder.None;
        // Padding from the cell's own style and from the grid's header default style both count.
        int hPad = col.HeaderCell.Style.Padding.Horizontal +
                   grid.ColumnHeadersDefaultCellStyle.Padding.Horizontal;
        var key = (header, font, sortable, hPad, grid.DeviceDpi);
        if (HeaderMinCache.TryGetValue(key, out int cached)) return cached;

        float dpi = grid.DeviceDpi / 96f;
        // Multi-line headers are split on newlines and the widest line decides. Each line is
        // measured as a single line without prefix handling, so an ampersand counts as a plain
        // character.
        int widest = header.Split('\n').Max(line =>
            TextRenderer.MeasureText(line, font!, Size.Empty,
                TextFormatFlags.NoPadding | TextFormatFlags.SingleLine |
                TextFormatFlags.NoPrefix).Width);
        // Example at 144 DPI (scale 1.5): a 60 px line with 4 px padding and a sort glyph gives 60
        // + 4 + ceil(25.5)=26 + ceil(28.5)=29 = 119.
        int width = widest + hPad +
              (int)Math.Ceiling(17f * dpi) +
              (sortable ? (int)Math.Ceiling(19f * dpi) : 0);
        width = Math.Max(MinVisibleWidth, width);
        HeaderMinCache[key] = width;
        return width;
    }

    /// <summary>
    /// Raise each column's MinimumWidth to its HeaderMinWidth (never lowered).
    /// </summary>
    private static void EnsureHeaderMins(DataGridView grid)
    {
        foreach (DataGridViewColumn col in grid.Columns)
        {
            int min = HeaderMinWidth(col);
            // Only raises the minimum, so a larger minimum already set on the column stays.
            if (min > col.MinimumWidth) col.MinimumWidth = min;
        }
    }

    /// <summary>Signature over the default header font and every column's header
    /// text and sort glyph; true when it changed since the last call for this grid.</summary>
    private static bool HeaderChanged(DataGridView grid)
    {
        // HashCode is randomly seeded per process, which does no harm here because signatures are
        // only compared within one run.
        var sig = new HashCode();
        sig.Add(grid.ColumnHeadersDefaultCellStyle.Font);
        foreach (DataGridViewColumn col in grid.Columns)
        {
            sig.Add(col.HeaderText);
            sig.Add(col.HeaderCell.SortGlyphDirection);
        }
        int value = sig.ToHashCode();
        // The box lives in a ConditionalWeakTable, so it goes away with the grid. A new box starts
        // at 0, so the first call reports a change unless the hash happens to be 0.
        var box = HeaderSig.GetValue(grid, _ => new IntBox(0));
        if (box.Value == value) return false;
        box.Value = value;
        return true;
    }

    /// <summary>
    /// Mutable holder, because a ConditionalWeakTable value has to be a reference type for the
    /// signature to be updated in place.
    /// </summary>
    private sealed class IntBox(int value) { public int Value = value; }
    private static readonly ConditionalWeakTable<DataGridView, IntBox>
        HeaderSig = new();

    /// <summary>
    /// For grids that skip Attach(): keep the header minimums up to date as
    /// columns, fonts or headers change. No width fitting.
    /// </summary>
    public static void EnforceHeaderMins(DataGridView grid)
    {
        // Ensure checks Hooks again when the event fires, so once the grid is attached later these
        // handlers stop and Attach's own handlers take over the minimums.
        void Ensure()
        {
            if (!Hooks.ContainsKey(grid)) EnsureHeaderMins(grid);
        }
        if (Hooks.ContainsKey(grid)) return;
        EnsureHeaderMins(grid);
        grid.ColumnAdded += (_, _) => Ensure();
        grid.FontChanged += (_, _) => Ensure();
        grid.ColumnHeadersDefaultCellStyleChanged += (_, _) => Ensure();
        // Header text and sort glyph changes are caught by comparing the header signature on each
        // paint, and the minimums are applied again only when the signature differs.
        grid.Paint += (_, _) =>
        {
            if (!Hooks.ContainsKey(grid) && HeaderChanged(grid)) Ensure();
        };
    }

    /// <summary>
    /// Registry of attached grids. An entry is removed in the grid's Disposed handler, and until
    /// then the dictionary holds a strong reference to the grid.
    /// </summary>
    private static readonly Dictionary<DataGridView, Hook> Hooks = new();

    /// <summary>
    /// Per-grid state: Applied means widths are restored for the current Key; Suppress marks width
    /// changes made by code; ContentPending and ContentQueued mean a content fit is still owed and
    /// already posted. Desired is the width the edge fit aims for, Need the measured content floor
    /// used when shrinking, Unsaved the columns without a stored width, Fixed the columns the user
    /// fixed, Defaults the widths before restore, FitCols the packed columns allowed to widen to
    /// content.
    /// </summary>
    private sealed class Hook
    {
        public bool Applied;
        public bool Suppress;
        public bool ContentPending;
        public bool ContentQueued;
        public bool KeepUser;
        public bool Packed;
        public Func<DataGridViewColumn, (int width, bool fit)>? Standard;
        public string Key = "";
        public Dictionary<string, int> Desired = new();
        public Dictionary<string, int> Need = new();
        public HashSet<string> Unsaved = new();
        public HashSet<string> Fixed = new();
        public Dictionary<string, int> Defaults = new();
        public HashSet<string> FitCols = new();
    }

    /// <summary>Switch an attached grid to another column key. Saves the current
    /// widths under the old key first; no-op for grids that never attached.</summary>
    public static void SetKey(DataGridView grid, string newKey)
    {
        if (!Hooks.TryGetValue(grid, out Hook? hook)) return;
        if (string.Equals(hook.Key, newKey, StringComparison.Ordinal)) return;
        // Saving before the swap writes the old key's widths under the old key. Clearing Applied
        // makes the next paint run Apply for the new key.
        if (hook.Applied) Persist(hook, grid);
        hook.Key = newKey;
        hook.Applied = false;
        grid.Invalidate();
    }

    /// <summary>
    /// Show or hide a column through the store: a column shown again gets the
    /// given width (on keep-user grids the user's fixed width), recorded as
    /// desired so the edge fit keeps it.
    /// </summary>
    public static void SetColumnVisible(DataGridView grid, DataGridViewColumn column,
        bool visible, int width)
    {
        // Only the visibility that GridLayoutKit.ProgramRequest returns is applied, and nothing
        // happens if the column already has it.
        visible = GridLayoutKit.ProgramRequest(grid, column, visible);
        if (column.Visible == visible) return;
        using var _ = GridLayoutKit.Quiet(grid);
        // Grids that are not attached, or not yet applied, just get the visibility and the width,
        // not below the minimum; Fill columns are left to size themselves.
        if (!Hooks.TryGetValue(grid, out Hook? hook) || !hook.Applied)
        {
            column.Visible = visible;
            if (visible && column.InheritedAutoSizeMode != DataGridViewAutoSizeColumnMode.Fill)
                column.Width = Math.Max(column.MinimumWidth, width);
            return;
        }
        int restore = Math.Max(column.MinimumWidth, width);
        // On keep-user grids a column the user fixed comes back at its recorded width instead of
        // the passed one. Example: width 80, fixed desired 140 and minimum 60 give 140.
        if (hook.KeepUser && hook.Fixed.Contains(ColKey(column)) &&
            hook.Desired.TryGetValue(ColKey(column), out int desired))
            restore = Math.Max(column.MinimumWidth, desired);
        // Suppress stops the ColumnWidthChanged handler from treating this change as a user drag.
        hook.Suppress = true;
        try
        {
            column.Visible = visible;
            if (visible) column.Width = restore;
            // The width is recorded when hiding as well, so the next Persist stores it for the
            // hidden column.
            hook.Desired[ColKey(column)] = restore;
        }
        finally { hook.Suppress = false; }
        FitToEdge(grid, hook);
    }

    /// <summary>Set a column's minimum and its width through the edge fit,
    /// recording the width so FitToEdge keeps it.</summary>
    public static void SetColumnWidth(DataGridView grid, DataGridViewColumn column,
        int width)
    {
        // The minimum is recomputed from the header, so this call can also lower a minimum raised
        // earlier. Example: header minimum 90 and width 50 set both the minimum and the width to
        // 90.
        int min = Math.Max(MinVisibleWidth, HeaderMinWidth(column));
        width = Math.Max(min, width);
        if (!Hooks.TryGetValue(grid, out Hook? hook) || !hook.Applied)
        {
            column.MinimumWidth = min;
            column.Width = width;
            return;
        }
        hook.Suppress = true;
        try
        {
            column.MinimumWidth = min;
            column.Width = width;
            hook.Desired[ColKey(column)] = width;
            // Refreshes the stored header signature, so the next paint does not see a change and
            // run the minimum pass and fit again.
            HeaderChanged(grid);
        }
        finally { hook.Suppress = false; }
        FitToEdge(grid, hook);
    }

    /// <summary>Hook a grid: restore its stored widths under <paramref name="gridKey"/>
    /// on first paint, fit the columns and save user resizes.</summary>
    public static void Attach(DataGridView grid, string gridKey)
    {
        // Attaching the same grid again replaces its Hook in the registry.
        var hook = new Hook { Key = gridKey };
        Hooks[grid] = hook;

        EnsureHeaderMins(grid);
        grid.Paint += (_, _) =>
        {
            // Widths are restored on the first paint, once the handle exists, because FitToEdge
            // does nothing without a handle and Apply does nothing without columns.
            if (!hook.Applied) { Apply(grid, hook); FitToEdge(grid, hook); }
            else if (HeaderChanged(grid))
            {
                // Headers or fonts changed after the first paint: raise the
                // mins and re-fit, the stored widths keep winning.
                hook.Suppress = true;
                try { EnsureHeaderMins(grid); } finally { hook.Suppress = false; }
                FitToEdge(grid, hook);
            }
            // One content fit once the grid has rows.
            if (hook.ContentPending && !hook.ContentQueued && grid.Rows.Count > 0)
            {
                // BeginInvoke runs the content fit after this paint, when displayed rows are
                // known. ContentQueued stops repeated paints from posting it twice, and FitContent
                // keeps ContentPending set when it cannot run yet, so a later paint tries again.
                hook.ContentQueued = true;
                grid.BeginInvoke(() => { hook.ContentQueued = false; FitContent(grid, hook); });
            }
        };

        // Empty default grids gain their columns after first paint.
        grid.ColumnAdded += (_, e) =>
        {
            // A new column undoes the restore, so the next paint runs Apply again over all
            // columns, and Apply raises its header minimum. Raising it here already would make
            // a width the page sets next below the minimum, which Mono refuses.
            hook.Applied = false;
        };

        // Debounced: a drag fires width events per pixel.
        var save = new System.Windows.Forms.Timer { Interval = 500 };
        // Each width event restarts the timer, so Persist runs once, 500 ms after the last change.
        save.Tick += (_, _) => { save.Stop(); Persist(hook, grid); };
        grid.ColumnWidthChanged += (_, e) =>
        {
            // Only changes outside Suppress count as user resizes, and nothing counts before the
            // first Apply.
            if (hook.Applied && !hook.Suppress)
            {
                OnUserResize(grid, hook, e.Column);
                save.Stop(); save.Start();
            }
        };

        // Keep the last visible column filling the edge across resizes.
        grid.ClientSizeChanged += (_, _) => FitToEdge(grid, hook);
        // The grid's vertical scroll bar is looked up among its child controls; showing or hiding
        // it changes the width available to the columns.
        var scroll = grid.Controls.OfType<VScrollBar>().FirstOrDefault();
        if (scroll != null) scroll.VisibleChanged += (_, _) => FitToEdge(grid, hook);

        // Stops and frees the save timer, so a drag still pending when the grid goes away is not
        // saved.
        grid.Disposed += (_, _) => { save.Stop(); save.Dispose(); Hooks.Remove(grid); };
    }

    /// <summary>Re-run the edge fit after rows change later: a vertical scroll
    /// bar appearing or disappearing changes the width, the last column fills
    /// the edge again.</summary>
    public static void Refit(DataGridView grid)
    {
        if (Hooks.TryGetValue(grid, out Hook? hook)) FitToEdge(grid, hook);
    }

    /// <summary>Keep the user's dragged widths fixed instead of letting the
    /// edge fit move them.</summary>
    public static void KeepUserWidths(DataGridView grid)
    {
        // Only sets the flag and has no effect on grids that were never attached; it takes effect
        // on the next drag or edge fit.
        if (Hooks.TryGetValue(grid, out Hook? hook)) hook.KeepUser = true;
    }

    /// <summary>Packed layout with the given standard width per column; edge
    /// fitting stays out of the way. Applies again on the next paint.</summary>
    internal static void UsePacked(DataGridView grid,
        Func<DataGridViewColumn, (int width, bool fit)>? standard)
    {
        if (!Hooks.TryGetValue(grid, out Hook? hook)) return;
        hook.KeepUser = true;
        hook.Packed = true;
        hook.Standard = standard;
        // Clearing Applied makes the next paint run Apply again, which sizes every column from the
        // standard function.
        hook.Applied = false;
    }

    /// <summary>True when the grid uses the packed layout, for tests.</summary>
    internal static bool IsPackedForTest(DataGridView grid)
        => Hooks.TryGetValue(grid, out Hook? hook) && hook.Packed;

    /// <summary>
    /// Switch an attached grid to the packed layout when it has at least three
    /// visible columns with headers.
    /// </summary>
    private static bool AutoPack(DataGridView grid, Hook hook)
    {
        // Called from Apply. Once packed, a grid stays packed even if its visible headed columns
        // later drop below three.
        if (hook.Packed) return false;
        if (grid.Columns.Cast<DataGridViewColumn>()
            .Count(c => c.Visible && !string.IsNullOrWhiteSpace(c.HeaderText)) < 3) return false;
        hook.Packed = true;
        hook.KeepUser = true;
        hook.Standard = col => AutoStandardWidth(grid, col);
        // The grid now scrolls instead of fitting the edge, so the area right of the last column
        // shows this background.
        grid.BackgroundColor = GridLayoutKit.EmptyAreaColor;
        grid.ScrollBars = ScrollBars.Both;
        return true;
    }

    /// <summary>Packed standard width for one column and whether its content may
    /// widen it. Fixed and Fit kinds keep their width (Fill columns get a fixed
    /// default); other kinds take their base width, at least the current width
    /// unless the column is Fill.</summary>
    internal static (int width, bool fit) AutoStandardWidth(DataGridView grid, DataGridViewColumn col)
    {
        float dpi = grid.DeviceDpi / 96f;
        var kind = GridWidthStandard.Infer(col);
        // Example at 120 DPI: a Fill column of the Fixed kind gets round(60 × 1.25) = 75 with no
        // fit, and a Fill column of the Fit kind gets 125 with fit.
        if (kind == GridWidthStandard.Kind.Fixed)
            return (col.InheritedAutoSizeMode == DataGridViewAutoSizeColumnMode.Fill
                       ? (int)Math.Round(60f * dpi)
                       : col.Width, false);
        if (kind == GridWidthStandard.Kind.Fit)
            return (col.InheritedAutoSizeMode == DataGridViewAutoSizeColumnMode.Fill
                       ? (int)Math.Round(100f * dpi)
                       : col.Width, true);
        // For other kinds, content may widen the column only when it is right-aligned or of a
        // number kind.
        bool right = IsRightAligned(col) || GridWidthStandard.IsNumberKind(kind);
        int mark = (int)Math.Round(GridWidthStandard.Base(kind) * dpi);
        return (col.InheritedAutoSizeMode == DataGridViewAutoSizeColumnMode.Fill
                   ? mark : Math.Max(mark, col.Width), right);
    }

    /// <summary>Upper bound for the stored width of a Fill column in a packed
    /// grid: twice its standard width, at least 300 DIP.</summary>
    private static int StretchCap(DataGridView grid, DataGridViewColumn col)
    {
        // Example at 96 DPI: standard 120 gives max(240, 300) = 300; standard 200 gives 400.
        int std = AutoStandardWidth(grid, col).width;
        return Math.Max(std * 2, (int)Math.Round(300 * grid.DeviceDpi / 96f));
    }

    /// <summary>For tests: the default width of one column (-1 when the grid
    /// is not attached or the column never got one).</summary>
    internal static int DefaultWidthForTest(DataGridView grid, string column)
        => Hooks.TryGetValue(grid, out Hook? hook) && hook.Defaults.TryGetValue(column, out int w)
            ? w : -1;

    /// <summary>
    /// Re-fit one grid mid-session to its content. <paramref name="expand"/>
    /// measures all rows and allows wider columns; off it only displayed rows
    /// count and the usual caps apply.
    /// </summary>
    public static void FitWidths(DataGridView grid, bool expand)
    {
        if (!Hooks.TryGetValue(grid, out Hook? hook) || !hook.Applied || grid.IsDisposed) return;
        // An open cell editor is committed first.
        if (grid.IsCurrentCellInEditMode) grid.EndEdit();
        float dpi = grid.DeviceDpi / 96f;
        hook.Suppress = true;
        try
        {
            foreach (DataGridViewColumn col in VisibleColumns(grid))
            {
                string key = ColKey(col);
                // Checkbox, image and button columns keep their width.
                int w;
                if (col is DataGridViewCheckBoxColumn or DataGridViewImageColumn
                    or DataGridViewButtonColumn)
                    w = col.Width;
                else
                {
                    // With expand the cap is 600 DIP for every column; without it, right-aligned
                    // columns cap at 180 and the others at 200 DIP, which is narrower than the
                    // one-time content fit's text cap.
                    int preferredCap = expand
                        ? (int)(600 * dpi)
                        : IsRightAligned(col) ? (int)(ContentCapNumber * dpi) : (int)(200 * dpi);
                    int preferred;
                    try
                    {
                        // Measures cell content only and adds 4 DIP. With no rows the preferred
                        // width is 0, so the column ends at its minimum. Example at 96 DPI,
                        // without expand: a text column needing 250 gives min(254, 200) = 200.
                        preferred = grid.Rows.Count == 0
                            ? 0
                            : ContentWidth(col, expand
                                  ? DataGridViewAutoSizeColumnMode.AllCellsExceptHeader
                                  : DataGridViewAutoSizeColumnMode.DisplayedCellsExceptHeader)
                              + (int)Math.Ceiling(4 * dpi);
                    }
                    catch (InvalidOperationException) { preferred = 0; }
                    w = Math.Max(col.MinimumWidth, Math.Min(preferred, preferredCap));
                }
                col.Width = w;
                hook.Desired[key] = w; // a later edge fit must not shrink the fit
                // Need makes later shrinks keep this fit, Fixed makes keep-user edge fits hold it,
                // and leaving Unsaved stops the one-time content fit from overriding it.
                hook.Need[key] = w;
                hook.Unsaved.Remove(key);
                hook.Fixed.Add(key);
            }
            hook.ContentPending = false;
        }
        finally { hook.Suppress = false; }
        FitToEdge(grid, hook);
        // Saved at once, not through the debounce timer.
        Persist(hook, grid);
    }

    /// <summary>Throw away this grid's saved widths (file + in memory) and refit,
    /// for when the layout gets into a bad state.
    /// No-op for grids that never attached.</summary>
    public static void ResetWidths(DataGridView grid)
    {
        if (!Hooks.TryGetValue(grid, out Hook? hook) || !hook.Applied || grid.IsDisposed) return;
        var cache = Cache();
        // Both the width map and the fixed set go, and the file is rewritten immediately.
        cache.Remove(hook.Key);
        cache.Remove(FixedKey(hook.Key));
        WriteCache();
        hook.Fixed.Clear();
        hook.Need.Clear();
        hook.Unsaved.Clear();
        hook.Suppress = true;
        try
        {
            foreach (DataGridViewColumn col in grid.Columns)
            {
                string key = ColKey(col);
                // Each column returns to the width recorded in Defaults at its first Apply, or to
                // its current width if none was recorded, not below its minimum, and it counts as
                // unsaved again.
                int w = Math.Max(col.MinimumWidth, hook.Defaults.GetValueOrDefault(key, col.Width));
                hook.Desired[key] = w;
                hook.Unsaved.Add(key);
                if (col.Visible) col.Width = w;
            }
        }
        finally { hook.Suppress = false; }
        // Lets the next paint with rows measure content for every column again.
        hook.ContentPending = true;
        FitToEdge(grid, hook);
        grid.Invalidate();
    }
}
