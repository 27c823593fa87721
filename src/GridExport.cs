/*
 * Adds spreadsheet export to WinForms grids and saves their rows as .xlsx or .csv files.
 * AttachPage and AttachChildren walk a page's control tree, now and as controls are added later,
 * and call AttachGrid on each grid found; AttachGrid adds an export submenu to the grid's context
 * menu. Per-grid settings live in weak tables keyed by control, so nothing here keeps a closed
 * form alive. Each export, from the menu or from ExportPage, goes through Save, which uses Rows,
 * Columns and CellValue to build the table and WriteFile to write it.
 */
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;

namespace JalvaTec;

internal static class GridExport
{
    /// <summary>
    /// Per-grid export settings, created on first use by GetOrCreateValue, so every field starts at
    /// its default.
    /// </summary>
    private sealed class State
    {
        /// <summary>
        /// When set, export items go on this menu instead of the grid's ContextMenuStrip.
        /// </summary>
        public ContextMenuStrip? ManualMenu;
        /// <summary>
        /// Supplies the rows for "selected" export, which replaces the grid's own selection and the
        /// checkbox column.
        /// </summary>
        public Func<IEnumerable<DataGridViewRow>>? Selection;
        /// <summary>
        /// Wraps the save so the owning page can run it in its own way; when null, Save is called
        /// directly.
        /// </summary>
        public Action<Action>? RunAction;
        public string Title = "표";
    }

    private static readonly ConditionalWeakTable<DataGridView, State> States = new();
    /// <summary>
    /// Marks pages and grids already wired, so attaching twice adds no duplicate handlers.
    /// </summary>
    private static readonly ConditionalWeakTable<Control, object> Attached = new();
    /// <summary>
    /// Marks menus that already hold the export items, so a menu shared by several grids gets them
    /// only once.
    /// </summary>
    private static readonly ConditionalWeakTable<ContextMenuStrip, object> Menus = new();

    /// <summary>
    /// Depth-first search that also looks inside each grid's own child controls.
    /// </summary>
    internal static IEnumerable<DataGridView> Grids(Control parent)
    {
        foreach (Control child in parent.Controls)
        {
            if (child is DataGridView grid) yield return grid;
            foreach (var inner in Grids(child)) yield return inner;
        }
    }

    public static void AttachPage(Control page, string title)
    {
        // A page is wired only once, so repeated calls add no second set of ControlAdded handlers.
        if (Attached.TryGetValue(page, out _)) return;
        Attached.Add(page, new());
        if (page is LedgerPage ledger)
        {
            // For a ledger page, the page supplies the grid, the selection source and the run
            // wrapper.
            var state = States.GetOrCreateValue(ledger.ExportGrid);
            state.Title = title;
            state.Selection = ledger.ExportSelection;
            state.RunAction = ledger.RunExportMenuAction;
        }
        AttachChildren(page, title);
    }

    private static void AttachChildren(Control parent, string title)
    {
        foreach (Control child in parent.Controls)
        {
            if (child is DataGridView grid) AttachGrid(grid, title);
            AttachChildren(child, title);
        }
        // Each container gets a handler, so grids added later at any depth are attached too, and
        // so are grids inside added subtrees.
        parent.ControlAdded += (_, e) =>
        {
            if (e.Control is DataGridView grid) AttachGrid(grid, title);
            if (e.Control != null) AttachChildren(e.Control, title);
        };
    }

    internal static void AttachGrid(DataGridView grid, string title)
    {
        if (Attached.TryGetValue(grid, out _)) return;
        Attached.Add(grid, new());
        var state = States.GetOrCreateValue(grid);
        state.Title = title;
        // Full-row grids allow multi-select so the "selected rows" export can take several rows.
        if (grid.SelectionMode == DataGridViewSelectionMode.FullRowSelect)
            grid.MultiSelect = true;
        EnsureMenu();

        // Some grid pages create or replace a context menu afterwards. Keep the
        // export commands attached whenever the grid's normal menu comes back.
        grid.ContextMenuStripChanged += (_, _) => EnsureMenu();
        // EnsureMenu can itself assign ContextMenuStrip and fire ContextMenuStripChanged again;
        // that second call sees a non-null menu, and the Menus check stops duplicate items.
        grid.ReadOnlyChanged += (_, _) => EnsureMenu();
        grid.CellMouseDown += (_, e) =>
        {
            // Right-clicking a row that is not selected moves the current cell onto it, so the
            // selected-rows export uses the clicked row; an existing multi-row selection is kept.
            if (e.Button == MouseButtons.Right && e.RowIndex >= 0 && e.ColumnIndex >= 0
                && !grid.Rows[e.RowIndex].Selected) grid.CurrentCell = grid.Rows[e.RowIndex].Cells[e.ColumnIndex];
        };

        void EnsureMenu()
        {
            var manual = state.ManualMenu;
            if (manual != null) { AddExportMenu(grid, manual); return; }
            if (grid.ContextMenuStrip == null)
                grid.ContextMenuStrip = new() { Font = UiHelpers.BaseFont };
            AddExportMenu(grid, grid.ContextMenuStrip);
        }
    }

    /// <summary>
    /// Can be called before or after AttachGrid; either way EnsureMenu then targets this menu.
    /// </summary>
    internal static void RegisterManualMenu(DataGridView grid, ContextMenuStrip menu, string title)
    {
        var state = States.GetOrCreateValue(grid);
        state.Title = title;
        state.ManualMenu = menu;
        AddExportMenu(grid, menu);
    }

    private static void AddExportMenu(DataGridView grid, ContextMenuStrip menu)
    {
        if (Menus.TryGetValue(menu, out _)) return;
        Menus.Add(menu, new());
        // The separator goes only after existing items, never at the top of an empty menu.
        if (menu.Items.Count > 0) menu.Items.Add(new ToolStripSeparator());
        void Run(bool selected)
        {
            // A shared menu reports the grid that opened it; if there is none, the grid that
            // registered the menu is used.
            var source = menu.SourceControl as DataGridView ?? grid;
            var state = States.GetOrCreateValue(source);
            if (state.RunAction != null) state.RunAction(() =>
            {
                var owner = source.FindForm();
                Save(owner ?? (IWin32Window)source, source, state.Title, selected);
            });
            else { var owner = source.FindForm(); Save(owner ?? (IWin32Window)source, source, state.Title, selected); }
        }
        var export = new ToolStripMenuItem("엑셀 저장") { Name = "ExportMenu" };
        export.DropDown.Font = menu.Font;
        export.DropDownItems.Add("선택 행", null, (_, _) => Run(true)).Name = "ExportSelectedRows";
        export.DropDownItems.Add("표 전체", null, (_, _) => Run(false)).Name = "ExportVisibleRows";
        menu.Items.Add(export);
    }

    internal static DataGridView? PrimaryGrid(Control page) =>
        page is LedgerPage ledger ? ledger.ExportGrid : null;

    public static void ExportPage(IWin32Window owner, Control page, string title)
    {
        ImproveProgram.Hit("act.excel");
        var primary = PrimaryGrid(page);
        // A page with a primary grid skips the grid picker.
        if (primary != null) { Save(owner, primary, title); return; }
        // Only visible grids with at least one exportable column count.
        var grids = Grids(page).Where(g => g.Visible && Columns(g).Count > 0).ToList();
        if (grids.Count == 0) { MessageBox.Show(owner, "현재 화면에 저장할 표가 없습니다.", "엑셀 저장"); return; }
        if (grids.Count == 1) { Save(owner, grids[0], title); return; }
        using var form = new FitDialogForm { Text = "엑셀로 저장할 표 선택", ClientSize = new(570, 285), StartPosition = FormStartPosition.CenterParent, Font = UiHelpers.BaseFont, MinimizeBox = false, MaximizeBox = false };
        var prompt = new Label { Dock = DockStyle.Top, Height = 48, Padding = new(12), Text = "화면에 표가 여러 개 있습니다. 저장할 표를 선택하세요." };
        var list = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
        // Each entry shows the grid's accessible name or its first five headers, plus the row
        // count Rows would export.
        foreach (var g in grids) list.Items.Add($"{g.AccessibleName ?? string.Join(" · ", Columns(g).Take(5).Select(c => c.HeaderText))} — {Rows(g, false).Count}행");
        list.SelectedIndex = 0;
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, FlowDirection = FlowDirection.RightToLeft };
        var next = UiHelpers.PrimaryButton("다음"); next.DialogResult = DialogResult.OK;
        var cancel = UiHelpers.SoftButton("취소"); cancel.DialogResult = DialogResult.Cancel;
        buttons.Controls.Add(cancel); buttons.Controls.Add(next);
        // The Fill list is added first so that the bottom and top bars, added after it, take their
        // edges before the list fills the rest.
        form.Controls.Add(list); form.Controls.Add(buttons); form.Controls.Add(prompt);
        form.AcceptButton = next; form.CancelButton = cancel;
        if (form.ShowDialog(owner) == DialogResult.OK && list.SelectedIndex >= 0)
            Save(owner, grids[list.SelectedIndex], title);
    }

    /// <summary>
    /// Drops hidden, button and image columns and columns whose names mark them as selection
    /// columns, then orders the rest as the user sees them.
    /// </summary>
    internal static List<DataGridViewColumn> Columns(DataGridView grid) =>
        grid.Columns.Cast<DataGridViewColumn>()
            .Where(c => c.Visible && c is not DataGridViewButtonColumn && c is not DataGridViewImageColumn
                && c.Name is not ("Sel" or "Select" or "Selected" or "Check"))
            .OrderBy(c => c.DisplayIndex)
            .ToList();

    internal static List<DataGridViewRow> Rows(DataGridView grid, bool selected)
    {
        IEnumerable<DataGridViewRow> rows = grid.Rows.Cast<DataGridViewRow>();
        if (selected)
        {
            // Selected rows come from the state's Selection delegate, else from SelectedRows, else
            // from the rows of the selected cells; duplicate rows are removed below.
            rows = States.TryGetValue(grid, out var state) && state.Selection != null
                ? state.Selection()
                : grid.SelectedRows.Count > 0 ? grid.SelectedRows.Cast<DataGridViewRow>()
                : grid.SelectedCells.Cast<DataGridViewCell>().Select(c => grid.Rows[c.RowIndex]);
            // Pages that do not maintain State.Selection can still checkbox-select
            // arbitrary rows.
            if ((!States.TryGetValue(grid, out var stateForChecks) || stateForChecks.Selection == null)
                && grid.Columns.Cast<DataGridViewColumn>().FirstOrDefault(c => c is DataGridViewCheckBoxColumn
                    && c.Name is "Check" or "Sel" or "Selected") is { } checkColumn)
            {
                var checkedRows = grid.Rows.Cast<DataGridViewRow>()
                    .Where(r => !r.IsNewRow && r.Cells[checkColumn.Index].Value is bool picked && picked).ToList();
                // Checked rows win only when at least one box is ticked; otherwise the normal
                // selection stays.
                if (checkedRows.Count > 0) rows = checkedRows;
            }
        }
        // Keeps only visible, non-new rows that belong to this grid, each once, in grid order.
        return rows.Where(r => !r.IsNewRow && r.Visible && ReferenceEquals(r.DataGridView, grid)).Distinct().OrderBy(r => r.Index).ToList();
    }

    internal static object? CellValue(DataGridViewCell cell)
    {
        var value = cell.Value;
        // Null and DBNull both become an empty cell.
        if (value is null or DBNull) return "";
        var raw = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
        // Keep identifiers as text even when they consist only of digits.
        var header = cell.OwningColumn?.HeaderText ?? "";
        // Headers with any of these words keep the invariant-culture text, so a stored number or
        // date there stays text.
        if (new[] { "코드", "번호", "바코드", "연락처", "전화" }.Any(header.Contains)) return raw;
        // A date at midnight is written without its time, such as 2024-03-05; any other time adds
        // HH:mm:ss.
        if (value is DateTime date) return date.ToString(date.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm:ss");
        if (value is bool b) return b ? "예" : "아니오";
        // Numeric values pass through unchanged, so the writer receives a number.
        if (value is decimal or double or float or int or long or short) return value;
        var trimmed = raw.Trim();
        // Zero-led text such as "0123" stays text, while "0", "0.5" and text not starting with
        // zero go on to the numeric check.
        if (trimmed.Length == 0 || trimmed[0] == '0' && trimmed.Length > 1 && !trimmed.StartsWith("0.", StringComparison.Ordinal))
            return raw; // Preserve plate numbers, zero-padded codes, and other identifiers.
        // Numeric-looking codes/telephone/business IDs must remain text. Only
        // columns named as quantities, amounts or counts, or right-aligned
        // columns, are converted; fractions such as 3/12 remain text.
        var numericColumn = new[] { "금액", "수량", "단가", "잔액", "합계", "세액", "부가세",
            "공급가", "원가", "매출", "매입", "수금", "지급", "이익", "급여", "재고", "건수" }.Any(header.Contains)
            || header is "No" or "순번";
        // In a numeric or right-aligned column, "1,234.5" parses to 1234.5m; text with more than
        // 15 digits, or text that does not parse, stays a string.
        return numericColumn || cell.InheritedStyle.Alignment == DataGridViewContentAlignment.MiddleRight
            ? decimal.TryParse(trimmed, NumberStyles.Number, CultureInfo.InvariantCulture, out var d)
                && trimmed.Count(char.IsDigit) <= 15 ? d : raw
            : raw;
    }

    internal static void WriteFile(string path, DataGridView grid, bool selected = false)
    {
        var columns = Columns(grid);
        // The header row comes first, then one row per exported grid row, with cells in Columns
        // order.
        var data = new List<object?[]> { columns.Select(c => (object?)c.HeaderText).ToArray() };
        data.AddRange(Rows(grid, selected).Select(r => columns.Select(c => CellValue(r.Cells[c.Index])).ToArray()));
        // The format depends only on the path's extension; any extension other than .csv goes to
        // MiniXlsx.
        if (Path.GetExtension(path).Equals(".csv", StringComparison.OrdinalIgnoreCase))
        {
            // UTF8Encoding(true) writes a byte-order mark before the lines.
            File.WriteAllLines(path, data.Select(r => string.Join(",", r.Select(Csv))), new UTF8Encoding(true));
        }
        else MiniXlsx.Write(path, "조회 결과", data, true);
    }

    /// <summary>
    /// Every field is quoted and inner quotes are doubled, so "a"b" becomes "a""b".
    /// </summary>
    internal static string Csv(object? value)
    {
        var text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
        // Spreadsheet viewers can execute leading =+-@ as a formula; keep
        // text values literal while leaving ordinary dates unchanged.
        if (value is string && text.TrimStart().StartsWithAnyFormulaPrefix()) text = "'" + text;
        return "\"" + text.Replace("\"", "\"\"") + "\"";
    }

    private static bool StartsWithAnyFormulaPrefix(this string s) =>
        s.Length > 0 && s[0] is '+' or '-' or '=' or '@';

    public static void Save(IWin32Window owner, DataGridView grid, string title, bool selected = false)
    {
        // Checked before the dialog opens, so an empty export never asks for a file name.
        if (Rows(grid, selected).Count == 0 || Columns(grid).Count == 0)
        { MessageBox.Show(owner, selected ? "저장할 행을 먼저 선택하세요." : "현재 조회 결과에 저장할 행이 없습니다.", "엑셀 저장"); return; }
        // Characters not allowed in file names are replaced with underscores, so a title such as
        // "A/B" gives "A_B".
        var name = string.Concat(title.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
        using var save = new SaveFileDialog { Title = selected ? "선택한 행만 엑셀로 저장" : "현재 조회 결과를 엑셀로 저장", Filter = "엑셀 파일 (*.xlsx)|*.xlsx|CSV 파일 (*.csv)|*.csv", FileName = $"{name}{(selected ? "_선택" : "")}_{DateTime.Today:yyyyMMdd}.xlsx" };
        if (save.ShowDialog(owner) != DialogResult.OK) return;
        // Serialize into a unique temporary file in the target folder, then
        // replace the visible result. A partial write never becomes the
        // user's workbook.
        string temp = save.FileName + "." + Guid.NewGuid().ToString("N") + Path.GetExtension(save.FileName);
        try
        {
            WriteFile(temp, grid, selected);
            // overwrite: true lets the Move replace a file that already exists at the chosen path.
            File.Move(temp, save.FileName, overwrite: true);
        }
        catch (Exception ex) { MessageBox.Show(owner, "저장하지 못했습니다. 파일이 열려 있는지와 저장 위치를 확인하세요.\n" + ex.Message, "엑셀 저장"); return; }
        finally { try { if (File.Exists(temp)) File.Delete(temp); } catch (IOException) { } }
        // Reached only after a successful move; a failed save returns earlier.
        OpenSavedFile(owner, save.FileName);
    }

    internal static void OpenSavedFile(IWin32Window owner, string path)
    {
        try
        {
            // Shell execution opens the file with the program registered for its extension.
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception)
        {
            // The file is already saved here, so only opening it failed; the path is shown so the
            // user can find it.
            MessageBox.Show(owner,
                "파일은 저장했지만 연결된 프로그램을 열지 못했습니다.\n" + path,
                "엑셀 저장 완료");
        }
    }
}
