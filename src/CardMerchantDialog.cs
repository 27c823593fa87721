/*
 * Lists card spending for a fixed date range, grouped by merchant, and lets the user give the
 * selected groups a VAT deduction class or an expense category. The constructor builds the toolbar
 * menus and the grid, then Reload fetches the groups once from CardMerchants and Fill draws them.
 * Typing in the find box only re-runs Fill over the cached groups. Each apply writes through
 * CardMerchants, notes in Changed that something changed, and reloads so the counts and class
 * texts match the database. The tax-free export reads the same range straight from CardMerchants.
 */
namespace JalvaTec;

/// <summary>업체별 정리 — 카드 지출을 업체로 묶어 보여 주고, 업체마다 공제 구분(공제·불공제·면세 매입)과 분류를 정하면
/// 기존 거래에도 맞춘다. 면세로 정한 업체의 자료는 엑셀(증빙 파일과 함께)로 뽑는다.</summary>
internal sealed class CardMerchantDialog : FitDialogForm
{
    private readonly AppDb _db;
    private readonly DateTime _from, _to;
    private readonly DataGridView _grid = UiHelpers.Grid("CardMerchants");
    private readonly TextBox _find = new() { Width = 180, PlaceholderText = "업체 찾기" };
    private readonly Label _summary = new() { AutoSize = true, Padding = new Padding(0, 6, 0, 0) };
    /// <summary>
    /// Cached result of the last Reload. Fill filters this list without going back to the database.
    /// </summary>
    private List<CardMerchants.Group> _groups = new();

    /// <summary>거래의 구분·분류를 하나라도 바꿨으면 true.</summary>
    public bool Changed { get; private set; }

    internal DataGridView GridForTest => _grid;

    public CardMerchantDialog(AppDb db, DateTime from, DateTime to, string find)
    {
        _db = db;
        _from = from;
        _to = to;
        Text = $"업체별 정리 — {from:yyyy-MM-dd} ~ {to:yyyy-MM-dd}";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(980, 620);
        MinimumSize = new Size(760, 420);
        Font = UiHelpers.BaseFont;
        BackColor = Color.White;
        _find.Text = find;

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 4, Padding = new Padding(12) };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
        Controls.Add(layout);
        layout.Controls.Add(UiHelpers.PageHeader("업체별 정리",
            "같은 업체의 카드 결제를 묶었습니다. 공제 구분이나 분류를 정하면 그 업체의 지난 거래와 앞으로 들어올 거래에 함께 적용됩니다."), 0, 0);

        var bar = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Dock = DockStyle.Fill };
        var vat = UiHelpers.SoftButton("공제 구분 정하기 ▾");
        var vatMenu = new ContextMenuStrip { Font = UiHelpers.MenuFont };
        // Each entry carries the value passed to ApplyVat. Deductible is an empty string and the
        // clear entry is null, so the two stay distinct values.
        foreach (var (text, value) in new (string, string?)[] { ("공제", ""), ("불공제", "불공제"), ("면세 매입", "면세매입"), ("정한 구분 지우기", null) })
            vatMenu.Items.Add(text, null, (_, _) => ApplyVat(value));
        vat.Click += (_, _) => UiHelpers.ShowMenuSmart(vatMenu, vat);
        var category = UiHelpers.SoftButton("분류 정하기 ▾");
        var catMenu = new ContextMenuStrip { Font = UiHelpers.MenuFont };
        category.Click += (_, _) =>
        {
            // The menu is rebuilt on every click, so it always lists the categories ExpenseLists
            // returns at that moment.
            catMenu.Items.Clear();
            foreach (var c in ExpenseLists.CategoryItems(_db, CardMerchants.Kind)) { var name = c; catMenu.Items.Add(name, null, (_, _) => ApplyCategory(name)); }
            UiHelpers.ShowMenuSmart(catMenu, category);
        };
        var export = UiHelpers.SoftButton("면세 매입 자료 엑셀");
        export.Click += (_, _) => ExportTaxFree();
        bar.Controls.AddRange(new Control[] { _find, vat, category, export, _summary });
        layout.Controls.Add(bar, 0, 1);

        foreach (var (k, t) in new[] { ("Name", "업체"), ("BizNo", "사업자번호"), ("Count", "건수"), ("Total", "금액"), ("Vat", "공제 구분"), ("Rule", "정한 구분") })
            _grid.Columns.Add(k, t);
        UiHelpers.RightAlign(_grid, "Count", "Total");
        _grid.ReadOnly = true;
        _grid.MultiSelect = true;
        layout.Controls.Add(_grid, 0, 2);

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
        var close = UiHelpers.OutlineButton("닫기");
        close.Click += (_, _) => DialogResult = DialogResult.OK;
        buttons.Controls.Add(close);
        layout.Controls.Add(buttons, 0, 3);
        CancelButton = close;
        _find.TextChanged += (_, _) => Fill();
        Reload();
    }

    private void Reload()
    {
        _groups = CardMerchants.Groups(_db, _from, _to);
        Fill();
    }

    private void Fill()
    {
        var q = _find.Text.Trim();
        _grid.Rows.Clear();
        // Matching is a case-insensitive substring test in the current culture. An empty or
        // all-whitespace query shows every group.
        foreach (var g in _groups.Where(g => q.Length == 0 || g.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase)))
        {
            // Only a ten-character business number is reformatted. Any other length, including
            // empty, is shown as stored.
            int i = _grid.Rows.Add(g.Name, g.BizNo.Length == 10 ? InputFormat.BusinessNumber(g.BizNo) : g.BizNo, g.Count,
                UiHelpers.Money(g.Total), g.VatText, g.RuleText);
            // The group rides on the row so Picked can map selected rows back to groups.
            _grid.Rows[i].Tag = g;
            if (g.UnknownMerchant) _grid.Rows[i].DefaultCellStyle.ForeColor = UiTheme.TextMuted;
        }
        // The summary counts and totals every loaded group, not only those that pass the find
        // filter.
        _summary.Text = $"업체 {_groups.Count}곳 · 합계 {UiHelpers.Money(_groups.Sum(g => g.Total))}원";
    }

    /// <summary>
    /// OfType drops rows whose Tag is not a group, so an empty selection gives an empty list.
    /// </summary>
    private List<CardMerchants.Group> Picked => _grid.SelectedRows.Cast<DataGridViewRow>().Select(r => r.Tag).OfType<CardMerchants.Group>().ToList();

    internal void ApplyVat(string? vatClass)
    {
        var picked = Picked;
        if (picked.Count == 0) return;
        int n = picked.Sum(g => CardMerchants.Apply(_db, g, vatClass));
        // Changed becomes true whenever at least one group was picked, even when no transaction
        // changed (n is 0).
        Changed |= n > 0 || picked.Count > 0;
        UiHelpers.ShowToast(this, $"공제 구분을 정했습니다 — 바뀐 거래 {n}건");
        Reload();
    }

    internal void ApplyCategory(string category)
    {
        var picked = Picked;
        if (picked.Count == 0) return;
        int n = picked.Sum(g => CardMerchants.ApplyCategory(_db, g, category));
        // Unlike ApplyVat, Changed is set here only when at least one transaction's category
        // actually changed.
        Changed |= n > 0;
        UiHelpers.ShowToast(this, $"분류를 정했습니다 — 바뀐 거래 {n}건");
        Reload();
    }

    private void ExportTaxFree()
    {
        using var dlg = new SaveFileDialog { Filter = "엑셀 파일|*.xlsx", FileName = $"카드면세매입_{_from:yyyyMMdd}_{_to:yyyyMMdd}.xlsx" };
        // Cancelling the file dialog returns before any export work starts.
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        // Only IO and access errors are caught and shown. Any other exception from the export
        // propagates to the caller.
        try
        {
            var r = CardMerchants.ExportTaxFree(_db, _from, _to, dlg.FileName);
            MessageBox.Show(this, $"면세 매입 {r.Rows}건(업체 {r.Merchants}곳, {UiHelpers.Money(r.Total)}원)을 저장했습니다."
                + (r.Evidence > 0 ? $"\n증빙 파일 {r.Evidence}개: {r.EvidenceDir}" : ""), Text);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { MessageBox.Show(this, "저장하지 못했습니다: " + ex.Message, Text); }
    }
}
