/*
 * Records calls, visits and requests for each active partner and tracks follow-up tasks until they
 * are marked done. OnActivated reloads the partner list, then LoadNotes fills the grid; choosing a
 * partner or toggling the open-only box also reloads. The bottom editor adds a new note, or saves
 * over an existing one after a double-click loads it and sets _editing. ClearEditor returns the
 * editor to add mode. The done flag changes only through ToggleDone; saving an edited note carries
 * over its current value.
 */
namespace JalvaTec;

/// <summary>
/// 고객 관리 — 거래처와 나눈 전화·방문·요청을 기록(partner_notes)하고, 다음에 할 일을 적어 두었다가 마치면 표시한다.
/// </summary>
internal sealed class CustomerCarePage : UserControl, IPageActivated
{
    /// <summary>
    /// Suggestions for the editable kind box. Any text the user types is saved as the kind.
    /// </summary>
    private static readonly string[] Kinds = ["전화", "방문", "요청", "불만", "약속", "메모"];
    private readonly AppDb _db;
    private readonly ComboBox _partner = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 };
    private readonly CheckBox _openOnly = new() { AutoSize = true, Text = "할 일 남은 것만" };
    private readonly DataGridView _grid = UiHelpers.Grid("CustomerCare");
    private readonly DateTimePicker _date = new() { Width = 108, Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd" };
    private readonly ComboBox _kind = new() { DropDownStyle = ComboBoxStyle.DropDown, Width = 90 };
    private readonly TextBox _content = new() { Width = 360, PlaceholderText = "내용" };
    private readonly TextBox _follow = new() { Width = 240, PlaceholderText = "다음에 할 일 (없으면 비움)" };
    private readonly Label _summary = new StandardIconLabel { Dock = DockStyle.Bottom, Height = 26, ForeColor = UiTheme.TextSecondary };
    private List<Partner> _partners = [];
    private List<PartnerNote> _notes = [];
    /// <summary>
    /// Id of the note loaded in the editor. 0 means the next save creates a new note.
    /// </summary>
    private long _editing;

    public CustomerCarePage(AppDb db)
    {
        _db = db;
        BackColor = UiTheme.PanelBg;
        Padding = new Padding(6);
        var toolbar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Margin = new Padding(0, 0, 0, 4) };
        toolbar.Controls.Add(UiHelpers.ToolbarTitle("👥 고객 관리", "거래처와 나눈 이야기와 할 일을 적어 둡니다. 더블클릭 = 고치기"));
        toolbar.Controls.AddRange(new Control[] { new StandardIconLabel { Text = "거래처:", AutoSize = true, Padding = new Padding(0, 4, 2, 0) }, _partner, _openOnly });
        var done = UiHelpers.ToolbarButton("✔ 할 일 마침"); done.Click += (_, _) => ToggleDone();
        var delete = UiHelpers.ToolbarButton("🗑 지우기"); delete.Click += (_, _) => DeleteSelected();
        toolbar.Controls.AddRange(new Control[] { done, delete });

        _kind.Items.AddRange(Kinds);
        _kind.SelectedIndex = 0;
        _date.Value = DateTime.Today;
        var editor = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, WrapContents = true, Padding = new Padding(0, 4, 0, 4) };
        var save = UiHelpers.PrimaryButton("기록");
        save.Click += (_, _) => SaveNote();
        var clear = UiHelpers.SoftButton("새로");
        clear.Click += (_, _) => ClearEditor();
        editor.Controls.AddRange(new Control[] { _date, _kind, _content, _follow, save, clear });

        foreach (var (name, text, width) in new[] { ("Date", "날짜", 90), ("Partner", "거래처", 150), ("Kind", "구분", 60), ("Content", "내용", 320), ("Follow", "할 일", 200), ("Done", "마침", 50) })
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = name, HeaderText = text, Width = width });
        _grid.Columns["Content"]!.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0 && _grid.Rows[e.RowIndex].Tag is PartnerNote n) Edit(n); };
        _partner.SelectedIndexChanged += (_, _) => LoadNotes();
        _openOnly.CheckedChanged += (_, _) => LoadNotes();
        Controls.Add(_grid);
        Controls.Add(editor);
        Controls.Add(_summary);
        Controls.Add(toolbar);
        OnActivated();
    }

    public void OnActivated()
    {
        // Captured before Items.Clear resets the selection, so the same partner stays chosen after
        // the reload.
        var keep = SelectedPartnerId;
        _partners = _db.GetPartners(null, "").Where(p => p.IsActive).OrderBy(p => p.Name, StringComparer.CurrentCulture).ToList();
        _partner.Items.Clear();
        _partner.Items.Add("(전체)");
        foreach (var p in _partners) _partner.Items.Add(p.Name);
        // FindIndex returns -1 for a missing or inactive partner, which lands on 0, the '(전체)'
        // entry. LoadNotes is called explicitly because the index event does not fire when the
        // index stays the same.
        _partner.SelectedIndex = Math.Max(0, _partners.FindIndex(p => p.Id == keep) + 1);
        LoadNotes();
    }

    /// <summary>
    /// 0 means '(전체)'. Picker items are offset by one from _partners.
    /// </summary>
    private long SelectedPartnerId => _partner.SelectedIndex > 0 ? _partners[_partner.SelectedIndex - 1].Id : 0;

    private void LoadNotes()
    {
        // Only active partners are in the lookup, so notes of inactive partners show an empty
        // name.
        var names = _partners.ToDictionary(p => p.Id, p => p.Name);
        var all = _db.GetPartnerNotes(SelectedPartnerId);
        // Open-only keeps the notes that have a non-empty follow-up which is not yet done.
        _notes = all.Where(n => !_openOnly.Checked || (n.FollowUp.Length > 0 && !n.Done)).ToList();
        _grid.Rows.Clear();
        foreach (var n in _notes)
        {
            var i = _grid.Rows.Add(n.NoteDate, names.GetValueOrDefault(n.PartnerId, ""), n.Kind, n.Content, n.FollowUp, n.Done ? "✔" : "");
            _grid.Rows[i].Tag = n;
            if (n.FollowUp.Length > 0 && !n.Done) _grid.Rows[i].Cells["Follow"].Style.ForeColor = UiTheme.WarningDark;
        }
        // Counted on the unfiltered list, so the remaining-task total is the same whether or not
        // the box is checked.
        var open = all.Count(n => n.FollowUp.Length > 0 && !n.Done);
        _summary.Text = $"기록 {_notes.Count}건 · 남은 할 일 {open}건";
    }

    private PartnerNote? Selected => _grid.CurrentRow?.Tag as PartnerNote;

    private void Edit(PartnerNote n)
    {
        _editing = n.Id;
        // Switching the picker to the note's partner also reloads the grid for that partner.
        _partner.SelectedIndex = Math.Max(0, _partners.FindIndex(p => p.Id == n.PartnerId) + 1);
        // A stored date that cannot be parsed falls back to today.
        _date.Value = DateTime.TryParse(n.NoteDate, out var d) ? d : DateTime.Today;
        _kind.Text = n.Kind;
        _content.Text = n.Content;
        _follow.Text = n.FollowUp;
        _content.Focus();
    }

    private void ClearEditor()
    {
        _editing = 0;
        _content.Clear();
        _follow.Clear();
        _date.Value = DateTime.Today;
    }

    private void SaveNote()
    {
        // A note needs a concrete partner; '(전체)' gives 0 and is refused.
        if (SelectedPartnerId <= 0) { MessageBox.Show(this, "거래처를 먼저 고르세요.", "고객 관리"); return; }
        if (_content.Text.Trim().Length == 0) { _content.Focus(); return; }
        // A new note starts as not done. An edited note keeps the Done value of its entry in the
        // loaded list, or false if it is not there.
        var done = _editing > 0 && _notes.FirstOrDefault(n => n.Id == _editing)?.Done == true;
        _db.SavePartnerNote(new PartnerNote(_editing, SelectedPartnerId, _date.Value.ToString("yyyy-MM-dd"), _kind.Text, _content.Text, _follow.Text, done));
        // Kind and partner are left as they are, so several notes for one partner can be entered
        // in a row.
        ClearEditor();
        LoadNotes();
    }

    private void ToggleDone()
    {
        if (Selected is not { } n) return;
        // The record copy flips only Done and is saved under the same id.
        _db.SavePartnerNote(n with { Done = !n.Done });
        LoadNotes();
    }

    private void DeleteSelected()
    {
        if (Selected is not { } n) return;
        if (MessageBox.Show(this, "이 기록을 지울까요?", "고객 관리", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
        _db.DeletePartnerNote(n.Id);
        LoadNotes();
    }
}
