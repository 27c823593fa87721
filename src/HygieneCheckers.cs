/*
 * Stores the hygiene checker names as a JSON string array plus a separate main-checker string in
 * app settings, and provides a dialog for editing both. Load reads the list and falls back to the
 * legacy single setting only when the list setting is empty. Every read and Save passes the names
 * through Clean, so the length, duplicate and count limits hold on both paths. The dialog edits
 * its own copy of the names and main name and writes nothing to settings itself; the caller reads
 * Names and MainName after an OK result.
 */
using System.Text.Json;

namespace JalvaTec;

/// <summary>위생점검 담당자 목록 — 여러 명과 메인. 아래 점검 화면의 담당자 칸(드롭다운+직접입력)에 뜬다.
/// 폰 위생점검에도 같은 목록이 보인다.
/// 예전 단일 설정(hygiene.checker)은 첫 목록 항목으로 승격해 읽는다.</summary>
internal static class HygieneCheckers
{
    internal const string ListKey = "hygiene.checkers"; // JSON 문자열 배열
    internal const string MainKey = "hygiene.checker_main";
    internal const int MaxCount = 20;

    internal static List<string> Load(AppDb db)
    {
        // An unparseable or null JSON value gives an empty list here, and in that case the legacy
        // setting is not consulted.
        var raw = db.GetSetting(ListKey, "");
        var list = new List<string>();
        if (raw.Length > 0)
        {
            try { list = JsonSerializer.Deserialize<List<string>>(raw) ?? new List<string>(); }
            catch (JsonException) { list = new List<string>(); }
        }
        else
        {
            // 옛 단일 설정 승격 — 비어 있으면 목록은 그대로 비어 있는 채다.
            var old = db.GetSetting("hygiene.checker", "").Trim();
            if (old.Length > 0) list = new List<string> { old };
        }
        return Clean(list);
    }

    /// <summary>
    /// Nulls become "", names are trimmed, and only 1–80 characters are kept. Duplicates are
    /// removed by exact ordinal match, keeping the first, and the result is capped at 20. Example:
    /// [" A", "A", ""] gives ["A"].
    /// </summary>
    internal static List<string> Clean(IEnumerable<string> names)
        => names.Select(n => (n ?? "").Trim()).Where(n => n.Length > 0 && n.Length <= 80)
                .Distinct(StringComparer.Ordinal).Take(MaxCount).ToList();

    /// <summary>목록에 없는 '메인'이면 빈 문자열을 돌려준다.</summary>
    internal static string MainOf(AppDb db)
    {
        var main = db.GetSetting(MainKey, "").Trim();
        // The stored main name counts only while it is still in the cleaned list, so removing a
        // name from the list also drops it as main on the next read.
        return main.Length > 0 && Load(db).Contains(main) ? main : "";
    }

    /// <summary>점검 화면이 처음 띄울 값 — 메인이 있으면 메인, 없으면 예전 단일 설정.</summary>
    internal static string Default(AppDb db)
    {
        var main = MainOf(db);
        // This fallback applies even when the list is non-empty but no main name is valid.
        return main.Length > 0 ? main : db.GetSetting("hygiene.checker", "").Trim();
    }

    internal static void Save(AppDb db, IEnumerable<string> names, string main)
    {
        var clean = Clean(names);
        db.SaveSetting(ListKey, JsonSerializer.Serialize(clean));
        // A main name that is not in the cleaned list is stored as "", which keeps MainOf and the
        // saved list consistent.
        db.SaveSetting(MainKey, clean.Contains(main.Trim()) ? main.Trim() : "");
    }
}

internal sealed class HygieneCheckersDialog : FitDialogForm
{
    private readonly ListBox _list = new() { Dock = DockStyle.Fill, IntegralHeight = false };
    private readonly TextBox _name = new() { Width = 200, MaxLength = 80, PlaceholderText = "이름" };
    private readonly List<string> _names;
    private readonly AppDb _db;

    /// <summary>
    /// Returns a copy, so callers cannot change the dialog's working list.
    /// </summary>
    public List<string> Names => _names.ToList();
    public string MainName { get; private set; }

    public HygieneCheckersDialog(AppDb db, List<string> names, string main)
    {
        _db = db;
        _names = names.ToList();
        // The incoming main name is not checked against the names; Refill just marks no row if it
        // is absent.
        MainName = main;
        Text = "위생점검 담당자 목록";
        Font = UiHelpers.BaseFont;
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(520, 480);

        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill, RowCount = 4, ColumnCount = 2, Padding = new Padding(12)
        };
        // Column 0 stretches and column 1 sizes to the side buttons. The rows are: the note, the
        // add row, the list filling the remaining space, and a fixed 48 px row for the buttons.
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        root.ColumnStyles.Add(new ColumnStyle());
        root.RowStyles.Add(new RowStyle());
        root.RowStyles.Add(new RowStyle());
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        Controls.Add(root);

        root.Controls.Add(new Label
        {
            Text = "★메인 담당자가 새 일지의 점검자로 먼저 들어갑니다(바꿔 적을 수 있음). 폰 위생점검에도 같은 목록이 보입니다.",
            AutoSize = true, MaximumSize = new Size(470, 0), ForeColor = UiTheme.TextMuted
        }, 0, 0);
        root.SetColumnSpan(root.GetControlFromPosition(0, 0)!, 2);

        var addRow = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = false };
        var addBtn = UiHelpers.OutlineButton("+ 더하기");
        addBtn.Click += (_, _) => AddName(_name.Text);
        // SuppressKeyPress stops Enter from also reaching the form's default handling.
        _name.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; AddName(_name.Text); } };
        addRow.Controls.AddRange(new Control[] { _name, addBtn });
        root.Controls.Add(addRow, 0, 1);
        root.SetColumnSpan(addRow, 2);

        root.Controls.Add(_list, 0, 2);

        var side = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false };
        var toMain = UiHelpers.SoftButton("★ 메인으로");
        toMain.Click += (_, _) => { var s = Selected; if (s != null) { MainName = s; Refill(s); } };
        var ren = UiHelpers.SoftButton("이름 변경");
        ren.Click += (_, _) => RenameSelected(_name.Text);
        var del = UiHelpers.SoftButton("삭제");
        del.Click += (_, _) => RemoveSelected();
        var import = UiHelpers.SoftButton("직원 목록에서 가져오기");
        import.Click += (_, _) => ImportEmployees();
        foreach (var b in new[] { toMain, ren, del, import }) b.Width = 170;
        side.Controls.AddRange(new Control[] { toMain, ren, del, import });
        root.Controls.Add(side, 1, 2);

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
        var save = UiHelpers.PrimaryButton("저장");
        save.Click += (_, _) => { DialogResult = DialogResult.OK; };
        var cancel = UiHelpers.SoftButton("취소");
        cancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; };
        buttons.Controls.AddRange(new Control[] { save, cancel });
        root.Controls.Add(buttons, 0, 3);
        root.SetColumnSpan(buttons, 2);

        // Copying the selection into the text box lets the rename button edit the selected name in
        // place.
        _list.SelectedIndexChanged += (_, _) => { var s = Selected; if (s != null) _name.Text = s; };
        Refill(null);
    }

    /// <summary>
    /// List rows are rebuilt from _names in the same order, so the ListBox index maps directly onto
    /// _names. The bounds check covers -1 (no selection).
    /// </summary>
    private string? Selected => _list.SelectedIndex >= 0 && _list.SelectedIndex < _names.Count ? _names[_list.SelectedIndex] : null;

    private void Refill(string? select)
    {
        _list.Items.Clear();
        // The stored value is the display text with the marker, which is why lookups go through
        // _names rather than the list items.
        foreach (var n in _names) _list.Items.Add(n == MainName ? "★ " + n + "  (메인)" : "   " + n);
        if (select != null)
        {
            var i = _names.IndexOf(select);
            if (i >= 0) _list.SelectedIndex = i;
        }
    }

    internal void AddName(string name)
    {
        name = name.Trim();
        // Same limits as Clean: an empty name, a name over 80 characters, a duplicate, or a list
        // already holding 20 names are all silently ignored.
        if (name.Length == 0 || name.Length > 80 || _names.Contains(name) || _names.Count >= HygieneCheckers.MaxCount) return;
        _names.Add(name);
        // The first name added to a list with no main name becomes the main name.
        if (MainName.Length == 0) MainName = name;
        _name.Text = "";
        Refill(name);
    }

    internal void RenameSelected(string name)
    {
        name = name.Trim();
        var cur = Selected;
        // Renaming to the current name is allowed, but renaming to another existing name is not.
        if (cur == null || name.Length == 0 || name.Length > 80 || (_names.Contains(name) && name != cur)) return;
        _names[_names.IndexOf(cur)] = name;
        if (MainName == cur) MainName = name;
        Refill(name);
    }

    internal void RemoveSelected()
    {
        var cur = Selected;
        if (cur == null) return;
        _names.Remove(cur);
        // When the main name is removed, the first remaining name takes over, or "" once the list
        // is empty.
        if (MainName == cur) MainName = _names.FirstOrDefault() ?? "";
        Refill(null);
    }

    /// <summary>
    /// An unknown name gives IndexOf -1, which clears the selection.
    /// </summary>
    internal void SelectForTest(string name) => _list.SelectedIndex = _names.IndexOf(name);

    /// <summary>직원 명부(재직중)에서 빠진 이름만 덧붙인다. 돌려주는 값은 더한 수.</summary>
    internal int ImportEmployees()
    {
        var before = _names.Count;
        // Each active employee goes through AddName, so duplicates are skipped and additions stop
        // at the 20-name cap. The return value is the count actually added, for example 3 names
        // before and 5 after returns 2.
        foreach (var e in _db.GetEmployees(false).Where(e => e.IsActive)) AddName(e.Name);
        Refill(MainName.Length > 0 ? MainName : null);
        return _names.Count - before;
    }
}
