namespace JalvaTec;

/// <summary>
/// 거래처 찾기 창. 이름·사업자번호·대표자·전화 일부나 초성으로 거른다. 후보 목록(candidates)을 주면
/// 그 안에서만 찾는다. 찾는 거래처가 없으면 [＋ 새로 등록]으로 만들어 바로 고른다.
/// </summary>
internal sealed class PartnerSearchDialog : FitDialogForm
{
    private readonly AppDb _db;
    private readonly PartnerKind _kind;
    private readonly IReadOnlyList<Partner>? _candidates;
    private readonly Action<Partner>? _created;
    private List<Partner> _all = new();
    private List<Partner> _shown = new();
    private readonly TextBox _search = new() { Dock = DockStyle.Top, Font = UiHelpers.BaseFont };
    private readonly DataGridView _grid = UiHelpers.Grid("PartnerSearch");

    public Partner? Selected { get; private set; }

    public PartnerSearchDialog(AppDb db, PartnerKind kind, IReadOnlyList<Partner>? candidates = null, string initialText = "", Action<Partner>? created = null)
    {
        _db = db;
        _kind = kind;
        _candidates = candidates;
        _created = created;
        Text = kind == PartnerKind.Supplier ? "매입처 찾기" : "매출처 찾기";
        Font = UiHelpers.BaseFont;
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(680, 520);
        MinimizeBox = false;

        _grid.ReadOnly = true;
        _grid.Columns.Add("Name", "거래처명");
        _grid.Columns.Add("BusinessNumber", "사업자번호");
        _grid.Columns.Add("Representative", "대표자");
        _grid.Columns.Add("Phone", "전화");
        _grid.Columns.Add("Status", "상태");
        _grid.Columns["Name"]!.FillWeight = 220;
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Accept(); };
        _grid.KeyDown += (_, e) =>
        {
            if (e.KeyCode != Keys.Enter) return;
            e.Handled = e.SuppressKeyPress = true;
            Accept();
        };
        _search.Text = initialText ?? "";
        _search.TextChanged += (_, _) => Fill();
        _search.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Down && _grid.Rows.Count > 0) { _grid.Focus(); e.Handled = true; }
            else if (e.KeyCode == Keys.Enter) { e.Handled = e.SuppressKeyPress = true; Accept(); }
        };
        var hint = new Label
        {
            Dock = DockStyle.Top, Height = 26, ForeColor = UiTheme.TextSecondary, Padding = new Padding(4, 6, 0, 0),
            Text = "이름·사업자번호·대표자·전화 일부나 초성(ㄱㄴㄷ)으로 찾습니다.",
        };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(6) };
        var ok = UiHelpers.PrimaryButton("선택");
        ok.Click += (_, _) => Accept();
        var cancel = UiHelpers.SoftButton("취소");
        cancel.DialogResult = DialogResult.Cancel;
        var add = UiHelpers.OutlineButton(kind == PartnerKind.Supplier ? "＋ 새 매입처 등록" : "＋ 새 매출처 등록");
        add.Click += (_, _) => CreatePartner();
        add.Visible = candidates == null && !AppMode.ReadOnly;
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(ok);
        buttons.Controls.Add(add);
        var body = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10, 8, 10, 4) };
        body.Controls.Add(_grid);
        body.Controls.Add(_search);
        body.Controls.Add(hint);
        Controls.Add(body);
        Controls.Add(buttons);
        CancelButton = cancel;
        Shown += (_, _) => { _search.Focus(); _search.SelectionStart = _search.TextLength; };
        Reload();
    }

    private void Reload()
    {
        _all = (_candidates ?? _db.GetPartners(_kind, "")).ToList();
        Fill();
    }

    /// <summary>이름·사업자번호·대표자·전화에 검색어가 들어 있거나(숫자는 '-' 없이 비교), 초성 검색어가 이름의 초성과 맞으면 true.</summary>
    internal static bool Matches(Partner p, string query)
    {
        var q = query.Trim();
        if (q.Length == 0) return true;
        if (p.Name.Contains(q, StringComparison.OrdinalIgnoreCase) || p.Representative.Contains(q, StringComparison.OrdinalIgnoreCase))
            return true;
        var digits = new string(q.Select(UiHelpers.ToAsciiDigit).Where(char.IsAsciiDigit).ToArray());
        if (digits.Length >= 3 && digits.Length == q.Count(c => c != '-' && c != ' ')
            && (Digits(p.BusinessNumber).Contains(digits) || Digits(p.Phone).Contains(digits) || Digits(p.Mobile).Contains(digits)))
            return true;
        var compact = q.Replace(" ", "");
        return compact.All(c => c >= 'ㄱ' && c <= 'ㅎ') && LabelQuickOrigins.MatchChosung(p.Name, compact);
    }

    private static string Digits(string s) => new((s ?? "").Select(UiHelpers.ToAsciiDigit).Where(char.IsAsciiDigit).ToArray());

    private void Fill()
    {
        var q = _search.Text;
        _shown = _all.Where(p => Matches(p, q))
            .OrderByDescending(p => p.IsActive)
            .ThenBy(p => p.Name, StringComparer.CurrentCulture)
            .ToList();
        _grid.Rows.Clear();
        foreach (var p in _shown)
            _grid.Rows[_grid.Rows.Add(p.Name, p.BusinessNumber, p.Representative, p.Phone, p.IsActive ? "" : "무효")].Tag = p;
    }

    private void Accept()
    {
        var row = _grid.CurrentRow;
        Selected = row?.Tag is Partner picked ? picked
            : _shown.Count == 1 ? _shown[0] : null;
        if (Selected == null) return;
        DialogResult = DialogResult.OK;
    }

    private void CreatePartner()
    {
        var name = _search.Text.Trim();
        var draft = new Partner(0, _kind, name, "", "", "", "", "", true);
        using var form = new PartnerEditForm(_kind, draft, _db);
        if (form.ShowDialog(this) != DialogResult.OK) return;
        var id = _db.SavePartner(form.Value);
        var saved = _db.GetPartner(id) ?? form.Value with { Id = id };
        _created?.Invoke(saved);
        Selected = saved;
        DialogResult = DialogResult.OK;
    }
}
