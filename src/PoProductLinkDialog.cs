/*
 * Lets the user link the items a business-number peer wrote on its purchase orders to our own
 * products, each with a conversion factor, one peer and one managed store account at a time. The
 * constructor fills the business-number list. Picking a number runs LoadAccounts, which lists the
 * matching active store partners, and picking an account runs LoadRows, which rebuilds the grid.
 * Grid rows line up by index with _remote, so PickProduct and SaveRow both read _remote[row].
 * Every save writes through AppDb and then reloads the whole grid, and SelectedPartnerId scopes
 * every link read and write.
 */
using System.Globalization;
using System.Text.Json;

namespace JalvaTec;

/// <summary>
/// 발주 품목 연결 — 바로장부 거래처(사업자번호)가 발주서에 쓴 품목을 우리 품목과 환산 수량으로 잇는다(po_product_links).
/// 같은 사업자번호의 관리 거래처가 여럿이면 고른 거래처에만 잇는다. 고른 거래처는 SelectedPartnerId.
/// </summary>
internal sealed class PoProductLinkDialog : FitDialogForm
{
    private readonly AppDb _db;
    /// <summary>
    /// When given, and its business number matches the selected one, its scanned lines are shown
    /// instead of the remote items stored in the database.
    /// </summary>
    private readonly GeminiScanResult? _source;
    private readonly ComboBox _biz = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 160 };
    private readonly ComboBox _account = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
    private readonly DataGridView _grid = UiHelpers.Grid("PoProductLinks");
    private readonly Label _status = new() { Dock = DockStyle.Bottom, Height = 24, ForeColor = UiTheme.TextSecondary, Padding = new Padding(8, 4, 8, 0) };
    /// <summary>
    /// _accounts lines up by index with the _account combo items, and _remote with the grid rows;
    /// the grid allows no sorting or added rows, so those indexes stay aligned.
    /// </summary>
    private List<Partner> _accounts = [];
    private List<GeminiScanLine> _remote = [];

    /// <summary>고른 관리 거래처(없으면 0).</summary>
    internal long SelectedPartnerId => _account.SelectedIndex >= 0 && _account.SelectedIndex < _accounts.Count ? _accounts[_account.SelectedIndex].Id : 0;

    public PoProductLinkDialog(AppDb db, string? bizNo, GeminiScanResult? source, long partnerId)
    {
        _db = db;
        _source = source;
        Text = "발주 품목 연결";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(900, 600);
        Font = UiHelpers.BaseFont;
        // A 10-digit number passed in that has no stored links yet is put first so it is selected
        // on open; a number that does not reduce to 10 digits is not added.
        var bizes = db.GetPoLinkedBizNumbers().ToList();
        var biz = PoSaleDraft.Digits(bizNo);
        if (biz.Length == 10 && !bizes.Contains(biz)) bizes.Insert(0, biz);
        // Ten-digit numbers are shown formatted, and PeerBiz runs the displayed text back through
        // PoSaleDraft.Digits, so the display text and the compared value can differ.
        foreach (var b in bizes) _biz.Items.Add(b.Length == 10 ? InputFormat.BusinessNumber(b) : b);
        var top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 40, Padding = new Padding(8, 6, 8, 4) };
        top.Controls.AddRange(new Control[] { new Label { Text = "사업자번호", AutoSize = true, Margin = new Padding(0, 6, 4, 0) }, _biz,
            new Label { Text = "관리 거래처", AutoSize = true, Margin = new Padding(12, 6, 4, 0) }, _account });
        _grid.ReadOnly = false;
        _grid.AllowUserToAddRows = false;
        foreach (var (name, text, width, ro) in new[] { ("Remote", "거래처 품목", 240, true), ("Product", "우리 품목(더블클릭)", 260, true),
                     ("Factor", "환산(거래처 1 = 우리 ?)", 150, false), ("State", "", 90, true) })
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = name, HeaderText = text, Width = width, ReadOnly = ro });
        _grid.Columns["Factor"]!.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        foreach (DataGridViewColumn column in _grid.Columns) column.SortMode = DataGridViewColumnSortMode.NotSortable;
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) PickProduct(e.RowIndex); };
        // Editing the factor saves at once with no pick, so SaveRow keeps whichever product is
        // already linked for that row.
        _grid.CellEndEdit += (_, e) => { if (e.RowIndex >= 0 && _grid.Columns[e.ColumnIndex].Name == "Factor") SaveRow(e.RowIndex, null); };
        var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 46, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8, 6, 8, 6) };
        var ok = UiHelpers.PrimaryButton("확인");
        ok.Click += (_, _) => { DialogResult = DialogResult.OK; Close(); };
        var cancel = UiHelpers.SoftButton("닫기");
        cancel.Click += (_, _) => Close();
        bottom.Controls.AddRange(new Control[] { ok, cancel });
        Controls.Add(_grid);
        Controls.Add(_status);
        Controls.Add(top);
        Controls.Add(bottom);
        CancelButton = cancel;
        // The handlers are wired before the first selection. Setting _biz.SelectedIndex fires
        // LoadAccounts(0), and the explicit LoadAccounts(partnerId) that follows runs again so the
        // caller's partner ends up preselected.
        _biz.SelectedIndexChanged += (_, _) => LoadAccounts(0);
        _account.SelectedIndexChanged += (_, _) => LoadRows();
        if (_biz.Items.Count > 0) { _biz.SelectedIndex = 0; LoadAccounts(partnerId); }
        else _status.Text = "아직 발주서를 받은 바로장부 거래처가 없습니다.";
    }

    /// <summary>
    /// Empty when no business number is selected.
    /// </summary>
    private string PeerBiz => _biz.SelectedIndex >= 0 ? PoSaleDraft.Digits(Convert.ToString(_biz.SelectedItem)) : "";

    private void LoadAccounts(long partnerId)
    {
        // Only active store partners whose business number reduces to the same digits qualify.
        _accounts = _db.GetPartners(PartnerKind.Store).Where(p => p.IsActive && PoSaleDraft.Digits(p.BusinessNumber) == PeerBiz).ToList();
        _account.Items.Clear();
        foreach (var p in _accounts) _account.Items.Add(p.Name);
        // Selects the row for partnerId, or the first account when it is absent (FindIndex gives
        // -1, clamped to 0), and the index change then calls LoadRows. With no accounts, LoadRows
        // is called directly so the grid is still refreshed.
        if (_accounts.Count > 0) _account.SelectedIndex = Math.Max(0, _accounts.FindIndex(p => p.Id == partnerId));
        else LoadRows();
    }

    private void LoadRows()
    {
        var biz = PeerBiz;
        // Scanned lines without a RemoteKey are dropped because links are keyed by it. Otherwise
        // the stored remote items are rebuilt from their key and JSON signature.
        _remote = _source is { } s && PoSaleDraft.Digits(s.BizNo) == biz
            ? s.Items.Where(i => i.RemoteKey.Length > 0).ToList()
            : _db.GetPoRemoteItems(biz, SelectedPartnerId).Select(r => FromSignature(r.Item1, r.Item2)).ToList();
        _grid.Rows.Clear();
        foreach (var r in _remote)
        {
            // Each row shows the remote item, the linked product or blank, and the saved factor,
            // which defaults to 1 with no link; the invariant format prints 12.5 as "12.5" and 1
            // as "1".
            var link = _db.GetPoProductLink(biz, r.RemoteKey, SelectedPartnerId);
            var product = link is { ProductId: > 0 } ? _db.GetProduct(link.ProductId) : null;
            _grid.Rows.Add(Describe(r.Name, r.Spec, r.Unit), product is null ? "" : Describe(product.Name, product.Spec, product.Unit),
                (link?.Factor ?? 1m).ToString("0.######", CultureInfo.InvariantCulture), product is null ? "연결 안 됨" : "연결됨");
        }
        _status.Text = _accounts.Count == 0 ? "이 사업자번호의 매출처를 먼저 등록하세요." : $"거래처 품목 {_remote.Count}개 · 더블클릭으로 우리 품목을 고릅니다.";
    }

    private static string Describe(string name, string spec, string unit)
        => name + (spec.Length > 0 ? " " + spec : "") + (unit.Length > 0 ? " (" + unit + ")" : "");

    /// <summary>
    /// Reads the signature as a JSON string array of name, spec and unit. Missing entries fall back
    /// to the key for the name and to empty text otherwise, and malformed JSON gives just the key
    /// as the name.
    /// </summary>
    private static GeminiScanLine FromSignature(string key, string signature)
    {
        string[] parts;
        try { parts = JsonSerializer.Deserialize<string[]>(signature) ?? []; }
        catch (JsonException) { parts = []; }
        return new GeminiScanLine { RemoteKey = key, Name = parts.ElementAtOrDefault(0) ?? key, Spec = parts.ElementAtOrDefault(1) ?? "", Unit = parts.ElementAtOrDefault(2) ?? "" };
    }

    private void PickProduct(int row)
    {
        var remote = _remote[row];
        // Searches products seeded with the remote name, limited to the chosen account and to
        // sales; cancelling returns null and nothing is saved.
        var picked = ProductSearchDialog.Pick(this, _db, remote.Name, false, SelectedPartnerId, TransactionKind.Sale);
        if (picked != null) SaveRow(row, picked);
    }

    private void SaveRow(int row, Product? picked)
    {
        var remote = _remote[row];
        var biz = PeerBiz;
        // An explicit pick wins. Otherwise the product of the currently stored link is kept, or
        // null if there is none.
        var product = picked ?? (_db.GetPoProductLink(biz, remote.RemoteKey, SelectedPartnerId) is { ProductId: > 0 } l ? _db.GetProduct(l.ProductId) : null);
        // A factor that does not parse, such as "abc", is saved as 1.
        if (!decimal.TryParse(Convert.ToString(_grid.Rows[row].Cells["Factor"].Value), NumberStyles.Number, CultureInfo.InvariantCulture, out var factor)) factor = 1m;
        try
        {
            _db.SavePoProductLink(biz, remote, product, factor, SelectedPartnerId);
            // Reloading rebuilds every row, so the grid shows what the database now holds rather
            // than what was typed.
            LoadRows();
        }
        catch (InvalidOperationException ex) { _status.Text = ex.Message; }
    }
}
