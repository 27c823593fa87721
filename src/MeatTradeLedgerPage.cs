/*
 * Shows the period's purchase lines that look like meat in a ledger grid whose only editable
 * column is the trace number. A line is kept if it already has a trace number, if its memo holds a
 * well-formed number, or if LooksLikeMeat accepts its name or category. Finishing an edit calls
 * SaveTrace, which validates the comma-separated numbers, writes them and replaces the row's tag.
 * EditDetail opens the detail dialog and reloads the whole grid afterwards. The _filling flag
 * stops SaveTrace from acting while OnActivated is filling rows.
 */
using System.Text.RegularExpressions;

namespace JalvaTec;

/// <summary>
/// 축산물 거래내역서 — 기간의 축산물 매입 줄(매입일자·매입처·사업자번호·품목·규격·수량·단위·물량·원산지·이력번호)을
/// 한 표로 보여 준다. 이력번호 칸을 고치면 그 매입 줄의 이력번호로 저장되고, [축산물 정보]로 축종·부위·등급 등을 검수한다.
/// 축산물인지는 이력번호·메모의 번호 후보·품목 분류·품목 이름으로 가린다.
/// </summary>
internal sealed class MeatTradeLedgerPage : UserControl, IPageActivated
{
    /// <summary>분류 이름에 이 말이 있으면 축산물 분류로 본다.</summary>
    private static readonly string[] MeatCategoryWords = ["축산", "정육", "육류", "고기"];
    /// <summary>12자리·L+14자리·24자리 번호가 다른 글자·숫자에 붙지 않고 따로 있을 때만.</summary>
    private static readonly Regex TraceToken = new(@"(?<![0-9A-Za-z])(L[0-9]{14}|[0-9]{24}|[0-9]{12})(?![0-9A-Za-z])", RegexOptions.CultureInvariant);

    private readonly AppDb _db;
    private readonly PeriodPicker _period = new();
    private readonly DataGridView _grid = UiHelpers.Grid("MeatTradeLedger");
    private readonly Label _status = new StandardIconLabel { Dock = DockStyle.Bottom, Height = 26, Font = UiHelpers.HeaderFont, ForeColor = UiTheme.TextSecondary, Padding = new(4, 4, 0, 0) };
    /// <summary>
    /// True only while OnActivated is rebuilding the rows; SaveTrace returns at once while it is
    /// set.
    /// </summary>
    private bool _filling;

    /// <summary>글(메모·원문)에 적힌 이력번호 후보 — 형식이 맞는 번호만, 처음 나온 순서로 한 번씩.</summary>
    public static List<string> MemoTraceCandidates(string? text) =>
        TraceToken.Matches(TextWidth.Half(text ?? "")).Cast<Match>().Select(m => m.Value)
            .Where(MeatManagementRules.TraceFormat).Distinct().ToList();

    /// <summary>품목 분류나 이름으로 보아 축산물인지 — 분류에 축산·정육·육류·고기, 또는 이름에 축종·부위 말.</summary>
    public static bool LooksLikeMeat(string? name, string? category)
    {
        // The category test is a plain substring match, so a category such as "수입육류" counts
        // because it contains "육류".
        var c = category ?? "";
        if (MeatCategoryWords.Any(c.Contains)) return true;
        var n = name ?? "";
        // If the category does not match, only the name is tried: a species guessed from the name,
        // or a cut name detected in it.
        return Mtrace.GuessSpecies("", n, "").Length > 0 || MeatExport.DetectPart(n) != null;
    }

    public MeatTradeLedgerPage(AppDb db)
    {
        _db = db;
        BackColor = UiTheme.PageBg;
        Padding = new Padding(6);

        _grid.Dock = DockStyle.Fill;
        _grid.ReadOnly = false;
        _grid.AllowUserToAddRows = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.MultiSelect = false;
        // Column titles and widths come from the inspection PDF's trade layout, widened by 1.2, so
        // a width of 80 becomes 96. Only the column titled 이력번호 is editable.
        foreach (var (title, width) in MeatInspectionPdf.TradeCols)
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = title, HeaderText = title, Width = (int)(width * 1.2f), ReadOnly = title != "이력번호" });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "상세", HeaderText = "축산물 정보", Width = 260, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "메모 번호", HeaderText = "메모의 번호 후보", Width = 200, ReadOnly = true });
        _grid.CellEndEdit += (_, e) => { if (e.RowIndex >= 0) SaveTrace(_grid.Rows[e.RowIndex]); };
        // A double-click in the trace column stays an ordinary cell edit; anywhere else it opens
        // the detail review.
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0 && _grid.Columns[e.ColumnIndex].Name != "이력번호") EditDetail(); };
        _grid.DataError += (_, e) => e.ThrowException = false;

        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true };
        bar.Controls.Add(UiHelpers.ToolbarTitle("📒 축산물 거래내역서", "기간의 축산물 매입을 거래내역서 칸 그대로 보여 줍니다. 이력번호 칸은 바로 고칠 수 있습니다."));
        bar.Controls.Add(_period);
        var load = UiHelpers.ToolbarButton("🔍 불러오기");
        load.Click += (_, _) => OnActivated();
        var detail = UiHelpers.ToolbarButton("축산물 정보 검수");
        detail.Click += (_, _) => EditDetail();
        bar.Controls.AddRange(new Control[] { load, detail });
        _period.Changed += OnActivated;

        Controls.Add(_grid);
        Controls.Add(bar);
        Controls.Add(_status);
        OnActivated();
    }

    public void OnActivated()
    {
        // The flag is cleared in finally, so a failed load does not leave trace edits switched
        // off.
        _filling = true;
        try
        {
            _grid.Rows.Clear();
            // Because || stops at the first true test, MeatCategoryOf runs only for rows that have
            // neither a trace number nor a memo candidate.
            var rows = _db.GetMeatTradeRows(_period.From, _period.To)
                .Where(r => r.TraceNo.Length > 0 || MemoTraceCandidates(r.Memo).Count > 0 || LooksLikeMeat(r.Name, _db.MeatCategoryOf(r.ItemId)))
                .ToList();
            foreach (var r in rows)
            {
                var i = _grid.Rows.Add(r.Date.ToString("yyyy-MM-dd"), r.Supplier, InputFormat.BusinessNumber(r.SupplierBiz), r.Name, r.Spec,
                    r.Qty.ToString("0.###"), r.Unit, r.WeightKg > 0 ? r.WeightKg.ToString("0.##") : "", r.Origin, r.TraceNo, r.DetailText,
                    string.Join(", ", MemoTraceCandidates(r.Memo)));
                _grid.Rows[i].Tag = r;
                if (r.TraceNo.Length == 0) _grid.Rows[i].Cells["이력번호"].Style.BackColor = UiTheme.WarningTint;
                // 로트에서 온 번호는 로트에서 고친다.
                if (r.TraceFromLots) _grid.Rows[i].Cells["이력번호"].ReadOnly = true;
            }
            // The status shows the row count, the number of rows with no trace number and the
            // total weight in kg.
            _status.Text = $"축산물 매입 {rows.Count}줄 · 이력번호 빈 줄 {rows.Count(r => r.TraceNo.Length == 0)} · 총 {rows.Sum(r => r.WeightKg):0.##}kg";
        }
        finally { _filling = false; }
    }

    private void SaveTrace(DataGridViewRow row)
    {
        // Ignores edits made during a reload and rows that carry no ledger row tag.
        if (_filling || row.Tag is not MeatTradeRow r) return;
        var value = (Convert.ToString(row.Cells["이력번호"].Value) ?? "").Trim();
        if (value == r.TraceNo) return;
        // Each comma-separated part is checked and empty parts are skipped, so an empty value
        // clears the number. For example, "A1, 123456789012" gives bad = ["A1"].
        var bad = value.Split(',').Select(v => v.Trim()).Where(v => v.Length > 0 && !MeatManagementRules.TraceFormat(v)).ToList();
        if (bad.Count > 0)
        {
            MessageBox.Show(this, $"이력번호 형식이 아닙니다: {string.Join(", ", bad)}\n({MeatManagementRules.FormatHint}, 여러 개는 쉼표로)", "거래내역서", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // A rejected edit puts the stored number back into the cell.
            row.Cells["이력번호"].Value = r.TraceNo;
            return;
        }
        _db.SetMeatTraceNo(r.ItemId, value);
        // The tag is replaced with a copy holding the new number, so the next edit is compared
        // against what was saved.
        row.Tag = r with { TraceNo = value };
        // Color.Empty removes the warning tint and lets the cell fall back to its default color.
        row.Cells["이력번호"].Style.BackColor = value.Length == 0 ? UiTheme.WarningTint : Color.Empty;
    }

    private void EditDetail()
    {
        if (_grid.CurrentRow?.Tag is not MeatTradeRow r) return;
        using var dialog = new MeatDetailDialog(r.Detail, r.Name, r.TraceNo, r.Memo, canReview: true);
        if (dialog.ShowDialog(this) != DialogResult.OK || dialog.Value is null) return;
        // A refused save is shown as a warning, and the grid is reloaded whether or not the save
        // succeeded.
        try { _db.SaveMeatDetail(r.ItemId, dialog.Value, false); }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException)
        { MessageBox.Show(this, ex.Message, "거래내역서", MessageBoxButtons.OK, MessageBoxIcon.Warning); }
        OnActivated();
    }
}
