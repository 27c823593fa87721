/*
 * Keeps per-grid layout state for DataGridView controls: which columns the program means to show,
 * which ones the user has turned off in the column chooser, standard widths, and a
 * collapsed/expanded view mode. Apply is the entry point. It builds a State, reads the saved mode,
 * wires the column events, attaches the width store and the chooser, and for grids with essential
 * columns installs one application-wide Ctrl+E message filter. Each column carries a
 * program-visibility flag that is kept apart from its actual Visible value. Visibility changes
 * made here run under the Quiet counter so the ColumnStateChanged handler does not record them as
 * program intent. All state lives in ConditionalWeakTables keyed by grid, column and form, so it
 * lasts only as long as those controls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace JalvaTec;

// 표(DataGridView)의 열 표시·폭과 줄여보기/펼쳐보기 두 상태를 한곳에서 다룬다.
internal static class GridLayoutKit
{
    // 줄여보기 ↔ 펼쳐보기 단축키(버튼 도움말에 표시).
    public const string ToggleShortcutText = "Ctrl+E";

    // 같은 화면에 한 개라도 IsInputKey가 컨트롤 키를 보면 WM_KEYDOWN이 자식에게만 닿고 폼 KeyPreview에는 안 온다.
    private static ShortcutFilter? _filter;
    // 0보다 크면 새로 붙는 그리드는 펼쳐진 상태로 시작한다(테스트용).
    private static int _startExpandedForTest;

    // 그리드별 상태.
    private static readonly ConditionalWeakTable<DataGridView, State> Grids = new();

    // 칸마다 따라 다니는 프로그램 표시 여부. 사용자의 열 선택과 구분할 때 쓴다.
    private static readonly ConditionalWeakTable<DataGridViewColumn, ColState> Cols = new();

    // 폼마다 마지막으로 포커스를 받은 그리드. 단축키가 포커스가 그리드 밖에 있어도 그 폼의 그리드에 닿게 한다.
    private static readonly ConditionalWeakTable<Form, WeakReference<DataGridView>> LastGrid = new();

    /// <summary>
    /// One grid's configuration: name sets that decide chooser eligibility and folding, width
    /// overrides, the chooser, the current mode and the Quiet depth.
    /// </summary>
    private sealed class State
    {
        public string Key = "";
        public HashSet<string> Required = new();
        public HashSet<string> HiddenByDefault = new();
        public HashSet<string> Exclude = new();
        public Dictionary<string, int> Widths = new();
        public GridColumnChooser? Chooser;
        /// <summary>
        /// Null means the grid has no collapsed/expanded modes; HasModes, IsDetail, ModeAllows and
        /// the shortcut installation all depend on this.
        /// </summary>
        public HashSet<string>? Essential;
        public HashSet<string> Detail = new();
        public bool Expanded;
        /// <summary>
        /// While above zero, ColumnStateChanged and ProgramRequest ignore visibility changes.
        /// </summary>
        public int Quiet;
        public event Action? ModeChanged;
        public void RaiseModeChanged() => ModeChanged?.Invoke();
    }

    /// <summary>
    /// Defaults to true for columns that GetOrCreateValue creates without a prior Register.
    /// </summary>
    private sealed class ColState { public bool ProgramVisible = true; }

    // Ctrl만 누른 채 E를 누른 WM_KEYDOWN만 본다.
    private sealed class ShortcutFilter : IMessageFilter
    {
        private const int WmKeyDown = 0x0100;
        public bool PreFilterMessage(ref Message m)
        {
            // The low 16 bits of WParam hold the virtual key; ModifierKeys must equal Keys.Control
            // exactly, so Ctrl+Shift+E passes through. A true result from ToggleFromFocus consumes
            // the key.
            if (m.Msg != WmKeyDown || ((int)m.WParam & 0xFFFF) != (int)Keys.E || Control.ModifierKeys != Keys.Control) return false;
            // Any exception lets the message through, so a failed toggle never blocks keyboard
            // input.
            try { return ToggleFromFocus(Control.FromChildHandle(m.HWnd)); }
            catch (Exception) { return false; }
        }
    }

    // 네스트 가능 — 깊이로 센다.
    private sealed class ExpandScope : IDisposable
    {
        private bool _done;
        /// <summary>
        /// Any positive count makes Apply start grids expanded and ignore the saved mode.
        /// </summary>
        public ExpandScope() => _startExpandedForTest++;
        public void Dispose()
        {
            // Guards against a second Dispose lowering the counter twice while other scopes are
            // still open.
            if (_done) return;
            _done = true;
            _startExpandedForTest--;
        }
    }

    // 이 범위 안의 열 표시 변경은 프로그램 표시로 기록하지 않는다. 네스트를 위해 Quiet를 카운터로 쓴다.
    internal readonly struct QuietScope : IDisposable
    {
        private readonly object? _state;
        /// <summary>
        /// A null argument gives a no-op scope, which Quiet() returns for grids Apply never set up.
        /// </summary>
        internal QuietScope(object? state) { _state = state; if (state is State s) s.Quiet++; }
        public void Dispose() { if (_state is State s) s.Quiet--; }
    }

    public static readonly Color EmptyAreaColor = Color.FromArgb(229, 231, 235);
    public const string LayoutVersion = "v385";

    public static GridColumnChooser? Apply(DataGridView grid, string key,
        IEnumerable<string>? required = null, IEnumerable<string>? hiddenByDefault = null,
        IReadOnlyDictionary<string, int>? widths = null, IEnumerable<string>? exclude = null,
        ContextMenuStrip? rowMenu = null,
        IEnumerable<string>? essential = null, IEnumerable<string>? detail = null,
        string? migrateFrom = null)
    {
        // Repeated Apply on a set-up grid returns the first chooser and ignores the new arguments;
        // a State without a chooser is replaced.
        if (Grids.TryGetValue(grid, out var existing) && existing.Chooser != null) return existing.Chooser;

        const string version = LayoutVersion;
        // Required names are merged into Essential so required columns never fold, e.g. essential
        // {A} and required {B} give {A, B}.
        var state = new State
        {
            Key = key,
            Required = new HashSet<string>(required ?? Array.Empty<string>()),
            HiddenByDefault = new HashSet<string>(hiddenByDefault ?? Array.Empty<string>()),
            Exclude = new HashSet<string>(exclude ?? Array.Empty<string>()),
            Widths = widths == null ? new() : widths.ToDictionary(x => x.Key, x => x.Value),
            Essential = essential == null ? null : [.. essential, .. required ?? Array.Empty<string>()],
            Detail = new HashSet<string>(detail ?? Array.Empty<string>()),
        };
        (int value, bool has) mode = _startExpandedForTest > 0
            ? (value: 1, has: true)
            : GridColumnStore.GetExtra(key + "|mode") is { } m
                && m.TryGetValue("expand", out var expand) ? (expand, true) : (0, false);
        // A live test scope forces expanded; otherwise only a saved "expand" value of 1 means
        // expanded, and a missing entry or any other value starts collapsed.
        state.Expanded = mode.has && mode.value == 1;
        Grids.AddOrUpdate(grid, state);

        // Autosizing is off so widths stay as set by the store and the user; Fill columns added
        // later are switched to None in ColumnAdded.
        grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
        grid.AllowUserToResizeColumns = true;
        grid.ScrollBars = ScrollBars.Both;
        grid.BackgroundColor = EmptyAreaColor;
        // Existing columns record their current Visible as program intent; later columns are
        // recorded in ColumnAdded.
        foreach (DataGridViewColumn col in grid.Columns) Register(col);
        grid.ColumnAdded += (_, e) =>
        {
            Register(e.Column);
            if (e.Column.InheritedAutoSizeMode == DataGridViewAutoSizeColumnMode.Fill)
                e.Column.AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
            HideIfUserHidden(grid, state, e.Column);
        };
        // 프로그램이 바꾼 표시 상태를 기억하고, 사용자가 끈 칸이면 다시 숨긴다.
        grid.ColumnStateChanged += (_, e) =>
        {
            // Only Visible changes outside a Quiet scope count, so hiding done for the user's
            // choice is never stored as program intent.
            if (e.StateChanged != DataGridViewElementStates.Visible || state.Quiet > 0) return;
            Cols.GetOrCreateValue(e.Column).ProgramVisible = e.Column.Visible;
            HideIfUserHidden(grid, state, e.Column);
        };

        // Widths are stored under key|version rather than the bare key.
        var identity = key + "|" + version;
        // The current widths are passed to MigrateFixed, grouped by the store's column key with
        // the first column of each group winning.
        if (migrateFrom != null)
            GridColumnStore.MigrateFixed(migrateFrom, identity,
                grid.Columns.Cast<DataGridViewColumn>().GroupBy(GridColumnStore.ColKey)
                    .ToDictionary(g => g.Key, g => g.First().Width));
        // A grid already attached in tests only has its key changed.
        if (GridColumnStore.IsAttachedForTest(grid)) GridColumnStore.SetKey(grid, identity);
        else GridColumnStore.Attach(grid, identity);
        // The store asks StandardWidth for each column's default width and numeric flag.
        GridColumnStore.UsePacked(grid, col => StandardWidth(grid, state, col));

        // HideIfUserHidden returns early until Chooser is set, so it acts only on changes made
        // after this line. Columns in HiddenByDefault start unchecked.
        state.Chooser = GridColumnChooser.AttachKit(grid, key, state.Required, name => !state.HiddenByDefault.Contains(name), rowMenu);
        // Only grids with modes track focus and get the shortcut.
        if (state.Essential != null)
        {
            grid.Enter += (_, _) => RememberFocus(grid);
            InstallShortcut();
        }
        return state.Chooser;
    }

    private static void RememberFocus(DataGridView grid)
    {
        var form = grid.FindForm();
        // The weak reference keeps the form table from holding a grid alive; each grid that gains
        // focus replaces the form's entry.
        if (form != null) LastGrid.AddOrUpdate(form, new(grid));
    }

    private static void InstallShortcut()
    {
        // One filter serves every grid for the rest of the application's life.
        if (_filter != null) return;
        _filter = new ShortcutFilter();
        Application.AddMessageFilter(_filter);
    }

    // RichTextBox 편집 중에는 Ctrl+E를 가로채지 않는다.
    internal static bool ToggleFromFocus(Control? focused)
    {
        if (focused == null || focused is RichTextBox) return false;
        var grid = TargetFor(focused);
        if (grid == null) return false;
        // A pending cell edit is committed before the columns change visibility.
        if (grid.IsCurrentCellInEditMode) grid.EndEdit();
        SetExpanded(grid, !IsExpanded(grid));
        return true;
    }

    // 포커스를 가진 그리드 ← 폼에서 마지막으로 포커스를 받은 그리드 ← 폼의 첫 그리드.
    internal static DataGridView? TargetFor(Control focused)
    {
        // Walking up the parents first lets a grid that contains the focus win over the remembered
        // one.
        for (var g = focused; g != null; g = g.Parent)
            if (g is DataGridView d && HasModes(d)) return d;
        var form = focused.FindForm();
        if (form == null) return null;
        // The remembered grid must still exist, be visible and belong to the same form. Otherwise
        // the first usable grid found depth-first in Controls order is used.
        if (LastGrid.TryGetValue(form, out var last) && last.TryGetTarget(out var remembered) && Usable(remembered, form))
            return remembered;
        return Descend(form).OfType<DataGridView>().FirstOrDefault(g => HasModes(g) && Usable(g, form));
    }

    private static bool Usable(DataGridView g, Form form) =>
        !g.IsDisposed && g.Visible && g.FindForm() == form;

    /// <summary>
    /// Yields each control before its children, recursively.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<Control> Descend(Control root)
    {
        foreach (Control c in root.Controls)
        {
            yield return c;
            foreach (var d in Descend(c)) yield return d;
        }
    }

    internal static IDisposable StartExpandedForTest() => new ExpandScope();

    internal static bool IsKit(DataGridView grid) => Grids.TryGetValue(grid, out _);

    internal static string? KeyOf(DataGridView grid) =>
        Grids.TryGetValue(grid, out var s) ? s.Key : null;

    internal static bool HasModes(DataGridView grid) =>
        Grids.TryGetValue(grid, out var s) && s.Essential != null;

    public static bool IsExpanded(DataGridView grid) =>
        Grids.TryGetValue(grid, out var s) && s.Expanded;

    // 줄여보기에서 접히는 칸: 필수·필요 칸이 아니고, 제외 칸이면 Detail로 지정된 것만.
    internal static bool IsDetail(DataGridView grid, DataGridViewColumn col) =>
        Grids.TryGetValue(grid, out var s) && IsDetail(s, col.Name, col.HeaderText);

    /// <summary>
    /// Example: with Essential {Date}, Required {Id}, Exclude {Memo} and Detail {Memo}, a titled
    /// "Amount" column folds, "Memo" folds only because Detail lists it, and "Date", "Id" and any
    /// headerless column never fold.
    /// </summary>
    private static bool IsDetail(State s, string name, string? header) =>
        s.Essential != null && !string.IsNullOrEmpty(name) && !string.IsNullOrWhiteSpace(header)
        && !s.Essential.Contains(name) && !s.Required.Contains(name)
        && (!s.Exclude.Contains(name) || s.Detail.Contains(name));

    /// <summary>
    /// Denies only a detail column in collapsed mode; unknown grids, expanded grids, grids without
    /// modes and names absent from the grid are all allowed.
    /// </summary>
    internal static bool ModeAllows(DataGridView grid, string name) =>
        !Grids.TryGetValue(grid, out var s) || s.Expanded || s.Essential == null
            || !grid.Columns.Contains(name) || !IsDetail(s, name, grid.Columns[name].HeaderText);

    public static void SetExpanded(DataGridView grid, bool expanded, bool persist = true)
    {
        // An unchanged mode returns early, so there is no save and no event.
        if (!Grids.TryGetValue(grid, out var s) || s.Expanded == expanded) return;
        s.Expanded = expanded;
        // Collapsed is saved by clearing the entry, which Apply reads back as collapsed.
        if (persist) GridColumnStore.SetExtra(s.Key + "|mode", expanded ? new Dictionary<string, int> { ["expand"] = 1 } : null);
        s.Chooser?.ApplyVisibility();
        s.RaiseModeChanged();
    }

    // 줄여보기에 접혀 있는 칸이면 펼쳐서(저장하지 않고) 보이게 한다.
    public static bool RevealColumn(DataGridView grid, string name)
    {
        var col = grid.Columns[name];
        if (col == null) return false;
        if (col.Visible) return true;
        // Only a collapsed kit grid can reveal; if it is already expanded, the column is hidden
        // for another reason.
        if (!Grids.TryGetValue(grid, out var s) || s.Expanded) return false;
        // The column must be program-visible, a folding detail column, and not switched off by the
        // user, or expanding would not show it.
        if (!IsProgramVisible(col) || !IsDetail(s, col.Name, col.HeaderText)
            || s.Chooser?.UserShown(name, null) == false) return false;
        SetExpanded(grid, true, persist: false);
        // Reports whether expanding actually made the column visible.
        return col.Visible;
    }

    public static Button CreateModeButton(DataGridView grid)
    {
        var button = UiHelpers.ToolbarButton("⇔ 자세히 보기");
        button.AutoSize = true;
        button.Name = "GridModeButton";
        var tip = new HelpTip();
        // The label names the action the next click takes, so an expanded grid shows the collapse
        // label.
        void Refresh()
        {
            var expanded = IsExpanded(grid);
            button.Text = expanded ? "⇔ 간단히 보기" : "⇔ 자세히 보기";
            tip.SetToolTip(button, (expanded
                ? "꼭 필요한 칸만 보이게 줄입니다(줄여보기)."
                : "자세한 칸까지 다 보입니다(펼쳐보기). 창보다 넓으면 옆으로 밀어 봅니다. 필요 없는 칸은 표 머리글 우클릭 → [열 선택]에서 끕니다.") + "\n단축키: " + ToggleShortcutText + " (줄여보기 ↔ 펼쳐보기)");
        }
        button.Click += (_, _) => SetExpanded(grid, !IsExpanded(grid));
        // For a grid Apply never set up, clicks do nothing because SetExpanded returns early.
        if (Grids.TryGetValue(grid, out var s))
        {
            s.ModeChanged += Refresh;
            // Unsubscribing on dispose keeps State from holding a disposed button.
            button.Disposed += (_, _) => s.ModeChanged -= Refresh;
        }
        Refresh();
        return button;
    }

    internal static void SubscribeModeForTest(DataGridView grid, Action handler)
    {
        if (Grids.TryGetValue(grid, out var s)) s.ModeChanged += handler;
    }

    private static void Register(DataGridViewColumn col) =>
        Cols.AddOrUpdate(col, new ColState { ProgramVisible = col.Visible });

    // 사용자가 열 선택에서 끈 칸이 보이게 되면 다시 숨긴다.
    private static void HideIfUserHidden(DataGridView grid, State state, DataGridViewColumn col)
    {
        // The Quiet bump stops ColumnStateChanged from recording the forced false as program
        // intent and from calling back into this method.
        if (!col.Visible || state.Chooser == null || state.Chooser.WantVisible(col.Name, null)) return;
        state.Quiet++;
        // If setting Visible throws InvalidOperationException, the column is left visible.
        try { col.Visible = false; }
        catch (InvalidOperationException) { }
        finally { state.Quiet--; }
    }

    // 표준 폭(DPI 반영)과 숫자 칸 여부. Widths에 음수를 적은 칸과 고정 폭 칸은 지금 폭을 그대로 쓴다.
    private static (int Width, bool Numeric) StandardWidth(DataGridView grid, State state, DataGridViewColumn col)
    {
        // Example: at 144 DPI the scale is 1.5, so a Widths entry of 80 yields 120.
        var scale = grid.DeviceDpi / 96f;
        var numeric = IsNumeric(col);
        if (state.Widths.TryGetValue(col.Name, out var width))
            return width >= 0 ? ((int)Math.Round(width * scale), numeric) : (col.Width, false);
        var kind = GridWidthStandard.Infer(col);
        if (kind == GridWidthStandard.Kind.Fixed) return (col.Width, false);
        // Fit columns that were Fill get 100 scaled pixels, other Fit columns keep their width,
        // and both report numeric.
        if (kind == GridWidthStandard.Kind.Fit)
            return (col.InheritedAutoSizeMode == DataGridViewAutoSizeColumnMode.Fill ? (int)Math.Round(100f * scale) : col.Width, true);
        // A kind with no standard width (Unknown) is fitted to its content, or a text column such as
        // a month would stay at its header's width.
        return ((int)Math.Round(GridWidthStandard.Base(kind) * scale),
            numeric || GridWidthStandard.IsNumberKind(kind) || kind == GridWidthStandard.Kind.Unknown);
    }

    private static bool IsNumeric(DataGridViewColumn col)
    {
        // Right alignment or a numeric value type counts, with nullable types unwrapped (int?
        // counts). A null ValueType becomes object and does not count.
        if (col.DefaultCellStyle.Alignment is DataGridViewContentAlignment.TopRight
            or DataGridViewContentAlignment.MiddleRight or DataGridViewContentAlignment.BottomRight)
            return true;
        var type = Nullable.GetUnderlyingType(col.ValueType ?? typeof(object)) ?? col.ValueType;
        return type == typeof(decimal) || type == typeof(int) || type == typeof(long) || type == typeof(double) || type == typeof(float);
    }

    internal static bool IsChoosable(DataGridView grid, DataGridViewColumn col)
    {
        if (!Grids.TryGetValue(grid, out var s) || string.IsNullOrEmpty(col.Name)
            || string.IsNullOrWhiteSpace(col.HeaderText) || s.Exclude.Contains(col.Name)) return false;
        // Unnamed, headerless or excluded columns are never offered. Required columns are offered
        // even when the program hides them; other columns only while program-visible.
        return s.Required.Contains(col.Name) || IsProgramVisible(col);
    }

    internal static bool IsExcluded(DataGridView grid, string name) =>
        Grids.TryGetValue(grid, out var s) && s.Exclude.Contains(name);

    public static bool IsProgramVisible(DataGridViewColumn col)
    {
        var grid = col.DataGridView;
        // Columns outside a kit grid, or never tracked, fall back to their actual Visible.
        if (grid == null || !Grids.TryGetValue(grid, out _) || !Cols.TryGetValue(col, out var cs)) return col.Visible;
        return cs.ProgramVisible;
    }

    // 프로그램이 칸을 보이거나 숨길 때 쓴다. 사용자가 끈 칸은 보이게 하지 않는다.
    public static void SetProgramVisible(DataGridViewColumn col, bool visible)
    {
        var grid = col.DataGridView;
        if (grid == null || !Grids.TryGetValue(grid, out var s))
        {
            col.Visible = visible;
            return;
        }
        Cols.GetOrCreateValue(col).ProgramVisible = visible;
        // The user's choice overrides the program, e.g. showing a column the user turned off gives
        // want false, while ProgramVisible still records true.
        var want = visible && (s.Chooser?.WantVisible(col.Name, null) ?? true);
        if (col.Visible == want) return;
        // Quiet keeps ColumnStateChanged from overwriting ProgramVisible with the filtered value.
        s.Quiet++;
        try { col.Visible = want; }
        finally { s.Quiet--; }
    }

    internal static bool ProgramRequest(DataGridView grid, DataGridViewColumn col, bool visible)
    {
        // Returns the visibility to apply. Inside Quiet or for unknown grids the request passes
        // through unrecorded; a hide request is recorded and returns false.
        if (!Grids.TryGetValue(grid, out var s) || s.Quiet > 0) return visible;
        Cols.GetOrCreateValue(col).ProgramVisible = visible;
        if (visible) return s.Chooser?.WantVisible(col.Name, null) ?? true;
        return false;
    }

    internal static QuietScope Quiet(DataGridView grid) =>
        new(Grids.TryGetValue(grid, out var s) ? s : null);
}
