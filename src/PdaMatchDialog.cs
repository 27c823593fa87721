namespace JalvaTec;

/// <summary>
/// 명세서와 포스 수신리스트의 PDA 묶음 맞춰 보기 — 바코드로 짝을 지어 수량이 같은지, 한쪽에만 있는지
/// 보여 주고 줄마다 처리(PDA 수량·명세서 수량·제외·입력·무시)를 고르게 한다. 고른 결과는
/// <see cref="Decisions"/>, 맞춰 본 묶음은 <see cref="Group"/>.
/// </summary>
internal sealed class PdaMatchDialog : Form
{
    internal sealed record Decision(PdaMatchRow Row, string Choice);

    private readonly AppDb _db;
    private readonly long _code;
    private readonly List<ReceiptMatchLine> _lines;
    private readonly List<PdaGroup> _groups;
    private readonly ComboBox _groupPick = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
    private readonly DataGridView _grid = UiHelpers.Grid();
    private readonly Label _summary = new() { AutoSize = true, Margin = new Padding(12, 8, 0, 0), ForeColor = UiTheme.TextMuted };
    private List<PdaMatchRow> _rows = new();

    internal IReadOnlyList<Decision> Decisions { get; private set; } = Array.Empty<Decision>();
    internal PdaGroup? Group { get; private set; }

    /// <summary>이 공급사에서 '같은 단가 묶음'을 입력으로 받아들인 횟수를 두는 설정 이름.</summary>
    internal static string PriceGroupKey(long supplierCode) => "pda.price_group_used." + supplierCode;

    internal PdaMatchDialog(AppDb db, string supplierName, long code, DateTime date,
        List<ReceiptMatchLine> lines, List<PdaGroup> groups)
    {
        _db = db;
        _code = code;
        _lines = lines;
        _groups = groups;
        Text = $"PDA와 맞춰 보기 — {supplierName} {date:yyyy-MM-dd}";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(900, 560);
        MinimumSize = new Size(680, 400);
        Font = UiHelpers.BaseFont;
        BackColor = UiTheme.PanelBg;

        var head = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(12, 10, 12, 4), WrapContents = true };
        head.Controls.Add(new Label { Text = "PDA 묶음:", AutoSize = true, Margin = new Padding(0, 6, 4, 0) });
        foreach (var g in groups)
            _groupPick.Items.Add($"{g.TimeText} · {g.Rows.Count}줄 · 수량 {g.Rows.Sum(r => r.Qty)}");
        head.Controls.Add(_groupPick);
        head.Controls.Add(_summary);

        _grid.ReadOnly = false;
        _grid.SelectionMode = DataGridViewSelectionMode.CellSelect;
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "State", HeaderText = "맞춤", ReadOnly = true, FillWeight = 60 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Name", HeaderText = "명세서 품목", ReadOnly = true, FillWeight = 150 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Qty", HeaderText = "명세서 수량", ReadOnly = true, FillWeight = 55 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "PdaQty", HeaderText = "PDA 수량", ReadOnly = true, FillWeight = 55 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Barcode", HeaderText = "바코드", ReadOnly = true, FillWeight = 90 });
        _grid.Columns.Add(new DataGridViewComboBoxColumn { Name = "Choice", HeaderText = "처리", FillWeight = 80, FlatStyle = FlatStyle.Flat });
        _grid.Columns["Qty"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        _grid.Columns["PdaQty"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        // A combo edit is committed at once so the summary follows the pick.
        _grid.CurrentCellDirtyStateChanged += (_, _) => { if (_grid.IsCurrentCellDirty) _grid.CommitEdit(DataGridViewDataErrorContexts.Commit); };

        var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(12, 8, 12, 10) };
        var ok = UiHelpers.PrimaryButton("고른 대로 고치기");
        var cancel = UiHelpers.OutlineButton("취소");
        ok.Click += (_, _) => { CollectForTest(); DialogResult = DialogResult.OK; };
        cancel.Click += (_, _) => DialogResult = DialogResult.Cancel;
        bottom.Controls.Add(ok);
        bottom.Controls.Add(cancel);
        CancelButton = cancel;

        Controls.Add(_grid);
        Controls.Add(head);
        Controls.Add(bottom);

        _groupPick.SelectedIndexChanged += (_, _) => Fill();
        // The group sharing the most barcodes with the slip is offered first.
        _groupPick.SelectedIndex = groups.Count == 0 ? -1 : groups
            .Select((g, i) => (i, hits: g.Rows.Count(r => lines.Any(l => l.Barcodes.Any(b => PosPdaInbox.SameBarcode(b, r.Barcode))))))
            .OrderByDescending(x => x.hits).ThenBy(x => x.i).First().i;
    }

    private void Fill()
    {
        Group = _groupPick.SelectedIndex >= 0 ? _groups[_groupPick.SelectedIndex] : null;
        _rows = PdaReceiptMatch.Compare(_lines, Group?.Rows ?? new List<PdaRow>());
        bool priceGroupsUsed = int.TryParse(_db.GetSetting(PriceGroupKey(_code), ""), out int used) && used > 0;
        _grid.Rows.Clear();
        foreach (var row in _rows)
        {
            int i = _grid.Rows.Add(PdaReceiptMatch.Label(row.State), row.Receipt?.Name ?? "",
                row.Receipt is null ? "" : row.Receipt.Qty.ToString("#,0.##"), row.PdaRows.Count == 0 ? "" : row.PdaQty.ToString("#,0"),
                row.Barcode);
            var choice = (DataGridViewComboBoxCell)_grid.Rows[i].Cells["Choice"];
            var (options, initial) = row.State switch
            {
                PdaMatchState.Same => (new[] { "그대로" }, "그대로"),
                PdaMatchState.QtyDiff => (new[] { "PDA 수량", "명세서 수량", "제외" }, "PDA 수량"),
                PdaMatchState.ReceiptOnly => (new[] { "명세서 수량", "제외" }, "명세서 수량"),
                PdaMatchState.PriceGroup when row.Receipt is not null => (new[] { "명세서 수량", "제외" }, "명세서 수량"),
                PdaMatchState.PriceGroup => (new[] { "입력", "무시" }, priceGroupsUsed ? "입력" : "무시"),
                _ => (new[] { "입력", "무시" }, "무시"),
            };
            choice.Items.AddRange(options);
            choice.Value = initial;
            if (row.State != PdaMatchState.Same)
                _grid.Rows[i].DefaultCellStyle.BackColor = Color.FromArgb(255, 247, 230);
        }
        int same = _rows.Count(r => r.State == PdaMatchState.Same);
        _summary.Text = $"일치 {same} · 다름 {_rows.Count - same}";
    }

    /// <summary>표에서 고른 처리를 Decisions 에 모은다(확인 단추와 같은 길).</summary>
    internal void CollectForTest()
    {
        if (_grid.IsCurrentCellInEditMode) _grid.EndEdit();
        Decisions = _rows.Select((row, i) => new Decision(row, Convert.ToString(_grid.Rows[i].Cells["Choice"].Value) ?? "")).ToList();
    }

    /// <summary>테스트용 — i번째 줄의 처리를 고른다.</summary>
    internal void ChooseForTest(int index, string choice) => _grid.Rows[index].Cells["Choice"].Value = choice;
}
