/*
 * Opens a dialog where the user picks a new date, whether quantities and memos carry over, and a
 * price basis, while a grid shows each line's earlier and current unit price. On open, the price
 * basis starts on "now" if any line's current price differs from its earlier one, and on "then"
 * otherwise. Changing the date rebuilds the preview and refills the grid. Pressing save builds the
 * new draft through SlipCopy.Build, stores it in Result and closes with OK, leaving the caller to
 * open the edit form.
 */
namespace JalvaTec;

/// <summary>
/// 전표 복사 설정 창 — 새 날짜, 단가 기준(이전/지금)을 고르고 품목별 이전·현재 단가를 미리 보여 준다.
/// [복사]를 누르면 채워진 새 전표(<see cref="TransactionEditForm"/>)가 이어서 열린다(Dialog는 닫고 Result를 돌려준다).
/// </summary>
sealed class SlipCopyDialog : Form
{
    readonly AppDb _db;
    readonly TransactionDraft _source;
    /// <summary>
    /// Replaced on every date change. The grid and the save button both read this same list.
    /// </summary>
    List<SlipCopy.LinePreview> _preview;
    internal TransactionDraft? Result { get; private set; }
    /// <summary>
    /// Both radio buttons sit in basisBox, so checking one unchecks the other and this property
    /// reflects a single choice.
    /// </summary>
    internal SlipCopy.PriceBasis Basis => _now.Checked ? SlipCopy.PriceBasis.Now : SlipCopy.PriceBasis.Then;

    readonly Label _basisInfo = new() { AutoSize = true };
    readonly DateTimePicker _date = new() { Width = 130, Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd", Value = DateTime.Today };
    readonly RadioButton _then = new() { Text = "이전 단가 그대로", AutoSize = true };
    readonly RadioButton _now = new() { Text = "지금 단가 (전표 입력 때 자동으로 채워지는 단가)", AutoSize = true };
    readonly CheckBox _qty = new() { Text = "수량도 복사", AutoSize = true, Checked = true };
    readonly CheckBox _memo = new() { Text = "메모도 복사", AutoSize = true, Checked = true };
    readonly DataGridView _grid = UiHelpers.Grid();

    internal SlipCopyDialog(AppDb db, TransactionDraft source)
    {
        _db = db;
        _source = source;
        // The first preview passes no date, so current prices are worked out without a reference
        // date until the user changes the date.
        _preview = SlipCopy.Preview(db, source);
        Text = $"전표 복사 — {source.PartnerName} {source.Date:yyyy-MM-dd}";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(820, 560);
        MinimumSize = new Size(640, 420);
        Font = UiHelpers.BaseFont;
        BackColor = UiTheme.PanelBg;
        (_preview.Any(p => p.ThenPrice != p.NowPrice) ? _now : _then).Checked = true;

        var head = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(12, 10, 12, 4), WrapContents = true };
        head.Controls.Add(new Label { Text = "새 날짜:", AutoSize = true, Margin = new Padding(0, 6, 4, 0) });
        head.Controls.Add(_date);
        head.Controls.Add(new Label { Text = "   ", AutoSize = true });
        head.Controls.Add(_qty);
        head.Controls.Add(_memo);
        var basisBox = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(12, 0, 12, 6), FlowDirection = FlowDirection.TopDown, WrapContents = false };
        basisBox.Controls.Add(_basisInfo);
        basisBox.Controls.Add(_then);
        basisBox.Controls.Add(_now);

        _grid.ReadOnly = true;
        _grid.AllowUserToAddRows = false;
        _grid.Dock = DockStyle.Fill;
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grid.RowHeadersVisible = false;
        _grid.Columns.Add("Name", "품목");
        _grid.Columns.Add("Qty", "수량");
        _grid.Columns.Add("Then", "이전 단가");
        _grid.Columns.Add("Now", "현재 단가");
        _grid.Columns.Add("Diff", "차이");
        foreach (var (name, width) in new[] { ("Name", 280), ("Qty", 80), ("Then", 110), ("Now", 110), ("Diff", 140) })
        {
            _grid.Columns[name].Width = width;
            _grid.Columns[name].AutoSizeMode = DataGridViewAutoSizeColumnMode.None;
            if (name != "Name") _grid.Columns[name].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        }
        FillPreview();

        // Only the date feeds the price calculation, so only it triggers a rebuild. The quantity,
        // memo and basis controls leave the preview as it is.
        _date.ValueChanged += (_, _) => { _preview = SlipCopy.Preview(_db, _source, _date.Value.Date); FillPreview(); };

        var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(12, 8, 12, 10) };
        var save = UiHelpers.PrimaryButton("복사해 새 전표 열기");
        var cancel = UiHelpers.OutlineButton("취소");
        // With the "now" basis, Build computes its own preview for this date. With "then", it
        // builds rows from the _preview passed here. Setting DialogResult closes the modal dialog.
        save.Click += (_, _) => { Result = SlipCopy.Build(_db, _source, _date.Value.Date, Basis, _qty.Checked, _memo.Checked, _preview); DialogResult = DialogResult.OK; };
        cancel.Click += (_, _) => DialogResult = DialogResult.Cancel;
        bottom.Controls.Add(save);
        bottom.Controls.Add(cancel);
        bottom.Controls.Add(new Label { Text = "새 전표 입력 창이 채워진 채로 열립니다 — [저장]을 눌러야 장부에 들어갑니다.", AutoSize = true, Margin = new Padding(0, 8, 12, 0), ForeColor = UiTheme.TextSecondary });

        AcceptButton = save;
        CancelButton = cancel;
        Controls.Add(_grid);
        Controls.Add(basisBox);
        Controls.Add(head);
        Controls.Add(bottom);
    }

    void FillPreview()
    {
        // For example, a slip with 3 lines where one line's current price moved gives "품목 3개 중 1개"
        // and the warning colour.
        var changed = _preview.Count(p => p.ThenPrice != p.NowPrice);
        _basisInfo.Text = changed > 0 ? $"단가 기준 — 품목 {_preview.Count}개 중 {changed}개의 지금 단가가 이전과 다릅니다(아래 '차이')." : "단가 기준 — 지금 단가도 이전과 같습니다.";
        _basisInfo.ForeColor = changed > 0 ? UiTheme.Warning : UiTheme.TextSecondary;
        _grid.Rows.Clear();
        foreach (var p in _preview)
        {
            var diff = p.NowPrice - p.ThenPrice;
            // The name column joins product name and spec with a space. Trim drops the space left
            // when the name is empty.
            var row = _grid.Rows.Add(
                (p.Line.ProductName + (p.Line.Spec.Length > 0 ? " " + p.Line.Spec : "")).Trim(),
                p.Line.Quantity.ToString("#,0.##"), p.ThenPrice.ToString("#,0"), p.NowPrice.ToString("#,0"),
                diff == 0 ? "" : (diff > 0 ? "+" : "") + diff.ToString("#,0") + (p.ThenPrice > 0 ? $" ({diff / p.ThenPrice:+0.#%;-0.#%})" : ""));
            // A price rise is drawn in the danger colour and a drop in the success colour.
            if (diff != 0) _grid.Rows[row].Cells["Diff"].Style.ForeColor = diff > 0 ? UiTheme.Danger : UiTheme.Success;
        }
    }

    internal string NowCellForTest(int row) => Convert.ToString(_grid.Rows[row].Cells["Now"].Value) ?? "";
    internal TransactionDraft BuildForTest() => SlipCopy.Build(_db, _source, _date.Value.Date, Basis, _qty.Checked, _memo.Checked, _preview);
    /// <summary>
    /// Setting the date here runs the ValueChanged handler only if the value actually changes. Both
    /// radios are set explicitly so the basis is fixed either way.
    /// </summary>
    internal void SetForTest(DateTime date, bool now, bool qty, bool memo) { _date.Value = date; _now.Checked = now; _then.Checked = !now; _qty.Checked = qty; _memo.Checked = memo; }
    internal int RowCountForTest => _grid.Rows.Count;
    internal string DiffForTest(int row) => Convert.ToString(_grid.Rows[row].Cells["Diff"].Value) ?? "";
    internal bool NowCheckedForTest => _now.Checked;
}
