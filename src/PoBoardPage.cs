namespace JalvaTec;

/// <summary>
/// 발주판 — 입고일을 고르면 발주 매입처마다 품목 표가 나오고, 수량을 적으면 바로 저장한다. 매입처별로 발주 링크를 보내고(글 복사),
/// A4 발주서를 인쇄하고, 발주를 마감한다. 휴대폰 발주판 연결도 여기서 켠다.
/// </summary>
internal sealed class PoBoardPage : UserControl, IPageActivated
{
    private readonly AppDb _db;
    private readonly Action<string>? _openPage;
    private readonly DateTimePicker _date = new() { Width = 120, Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd" };
    private readonly ListBox _vendors = new() { Dock = DockStyle.Fill, IntegralHeight = false, BorderStyle = BorderStyle.None, Font = new Font("맑은 고딕", 10f) };
    private readonly DataGridView _grid = UiHelpers.Grid("PoBoard");
    private readonly TextBox _note = new() { Dock = DockStyle.Bottom, PlaceholderText = "이 매입처에 보낼 메모 (발주서 아래에 붙습니다)" };
    private readonly Label _status = new StandardIconLabel { Dock = DockStyle.Bottom, Height = 26, ForeColor = UiTheme.TextSecondary };
    private List<PoBoardVendor> _board = [];
    private bool _loading;

    public PoBoardPage(AppDb db, Action<string>? openPage)
    {
        _db = db;
        _openPage = openPage;
        BackColor = UiTheme.PanelBg;
        Padding = new Padding(6);
        _date.Value = DateTime.Today.AddDays(1);
        var toolbar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Margin = new Padding(0, 0, 0, 4) };
        toolbar.Controls.Add(UiHelpers.ToolbarTitle("🧾 발주판", "입고일을 고르고 매입처별 품목에 수량을 적으면 바로 저장됩니다. [발주 보내기]로 링크를 만들어 카톡·문자로 보냅니다."));
        toolbar.Controls.Add(new StandardIconLabel { Text = "입고일:", AutoSize = true, Padding = new Padding(0, 4, 2, 0) });
        toolbar.Controls.Add(_date);
        Button Tool(string text, Func<Task> act, bool primary = false)
        {
            var b = primary ? UiHelpers.ToolbarPrimaryButton(text) : UiHelpers.ToolbarButton(text);
            b.Click += async (_, _) => await Guard(act);
            toolbar.Controls.Add(b);
            return b;
        }
        Tool("📤 발주 보내기", SendSelectedAsync, true);
        Tool("📋 글 복사", () => { CopyMessage(null); return Task.CompletedTask; });
        Tool("🖨 발주서 인쇄", () => { Print(); return Task.CompletedTask; });
        Tool("⏹ 발주 마감", () => CloseSelectedAsync(true));
        Tool("📱 휴대폰 연결", () => { ShowMobileDialog(); return Task.CompletedTask; });
        Tool("⚙ 매입처 발주 품목", () => { _openPage?.Invoke(PurchaseOrders.VendorsKey); return Task.CompletedTask; });
        _date.ValueChanged += (_, _) => Reload();
        _vendors.SelectedIndexChanged += (_, _) => ShowVendor();

        _grid.ReadOnly = false;
        _grid.AllowUserToAddRows = false;
        foreach (var (name, text, width, ro) in new[] { ("Name", "품목", 220, true), ("Unit", "단위", 60, true), ("Stock", "재고", 70, true),
                     ("Qty", "발주 수량", 90, false), ("Memo", "메모", 160, false) })
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = name, HeaderText = text, Width = width, ReadOnly = ro, SortMode = DataGridViewColumnSortMode.NotSortable });
        _grid.Columns.Insert(3, new DataGridViewComboBoxColumn { Name = "Slot", HeaderText = "자리", Width = 70, FlatStyle = FlatStyle.Flat });
        foreach (var c in new[] { "Stock", "Qty" }) _grid.Columns[c]!.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        _grid.Columns["Qty"]!.DefaultCellStyle.BackColor = Color.FromArgb(255, 251, 235);
        _grid.CellEndEdit += (_, e) => SaveRow(e.RowIndex);
        _note.Leave += (_, _) => SaveNote();

        var left = new Panel { Dock = DockStyle.Left, Width = 240, Padding = new Padding(0, 0, 6, 0) };
        left.Controls.Add(_vendors);
        var right = new Panel { Dock = DockStyle.Fill };
        right.Controls.Add(_grid);
        right.Controls.Add(_note);
        Controls.Add(right);
        Controls.Add(left);
        Controls.Add(_status);
        Controls.Add(toolbar);
        PoMobile.Changed += OnMobileChanged;
        Disposed += (_, _) => PoMobile.Changed -= OnMobileChanged;
    }

    // Filled when shown: a list box filled while its page is still hidden keeps a stale top row under Mono.
    public void OnActivated() => Reload();

    private void OnMobileChanged()
    {
        if (IsHandleCreated && !IsDisposed) BeginInvoke(Reload);
    }

    private PoBoardVendor? Current => _vendors.SelectedIndex >= 0 && _vendors.SelectedIndex < _board.Count ? _board[_vendors.SelectedIndex] : null;

    private void Reload()
    {
        var keep = Current?.PartnerId;
        _board = PurchaseOrders.BuildBoard(_db, _date.Value.Date);
        var sent = _db.GetPoSent(_date.Value.Date).ToDictionary(s => s.PartnerId);
        _loading = true;
        _vendors.Items.Clear();
        foreach (var v in _board)
        {
            var reply = PoDisplayState.Reply(_db, _date.Value.Date, v.PartnerId, sent.GetValueOrDefault(v.PartnerId));
            _vendors.Items.Add($"{v.Name}  {(v.OrderedCount > 0 ? v.OrderedCount + "품목" : "")}{(sent.ContainsKey(v.PartnerId) ? " · 보냄" : "")}{(reply.Length > 0 ? " · " + reply : "")}");
        }
        _loading = false;
        if (_board.Count > 0) _vendors.SelectedIndex = Math.Max(0, _board.FindIndex(v => v.PartnerId == keep));
        else ShowVendor();
        _status.Text = _board.Count == 0 ? "발주 매입처가 없습니다 — [⚙ 매입처 발주 품목]에서 매입처와 품목을 등록하세요."
            : $"매입처 {_board.Count}곳 · 발주한 곳 {_board.Count(v => v.OrderedCount > 0)}곳" + (PoMobile.WarningText(_db) is { Length: > 0 } w ? " · " + w : "");
    }

    private void ShowVendor()
    {
        _grid.Rows.Clear();
        var v = Current;
        _note.Text = v?.Note ?? "";
        if (v == null) return;
        SetSlotChoices(_grid, PurchaseOrders.Slots(_db), v.Rows.Select(r => PurchaseOrders.NormalizeSlot(r.Slot)));
        foreach (var r in v.Rows)
        {
            var i = _grid.Rows.Add(r.DisplayName, r.Unit, r.Stock is { } s ? PurchaseOrders.Num(s) : PurchaseOrders.Num(r.LedgerStock),
                PurchaseOrders.NormalizeSlot(r.Slot), PurchaseOrders.Num(r.Qty), r.Memo);
            _grid.Rows[i].Tag = r;
        }
    }

    private void SaveRow(int row)
    {
        if (_loading || row < 0 || Current is not { } v || _grid.Rows[row].Tag is not PoBoardRow r) return;
        var cells = _grid.Rows[row].Cells;
        decimal? qty = decimal.TryParse(Convert.ToString(cells["Qty"].Value), out var q) ? q : null;
        _db.SavePoLine(new PoLine(_date.Value.Date, v.PartnerId, r.ProductId, r.Stock, qty,
            PurchaseOrders.NormalizeSlot(Convert.ToString(cells["Slot"].Value)), Convert.ToString(cells["Memo"].Value) ?? ""), r.DefaultSlot);
        r.Qty = qty;
        _status.Text = $"{v.Name} 저장됨 · 발주 {v.OrderedCount}품목";
    }

    private void SaveNote()
    {
        if (Current is not { } v || _note.Text == v.Note) return;
        _db.SavePoNote(_date.Value.Date, v.PartnerId, _note.Text);
        v.Note = AppDb.PoNoteText(_note.Text);
    }

    /// <summary>자리 칸 선택지 — 자리 표의 자리에, 품목에 이미 적힌 자리를 덧붙인다.</summary>
    internal static void SetSlotChoices(DataGridView grid, IEnumerable<string> slots, IEnumerable<string> used)
    {
        if (grid.Columns["Slot"] is not DataGridViewComboBoxColumn column) return;
        column.Items.Clear();
        foreach (var s in new[] { "" }.Concat(slots).Concat(used).Distinct()) column.Items.Add(s);
    }

    private async Task SendSelectedAsync()
    {
        if (Current is not { } v) return;
        _grid.EndEdit();
        if (!v.HasAnything) { _status.Text = $"{v.Name}에 보낼 발주 수량이 없습니다."; return; }
        if (!PurchaseOrderLink.HasConsent(_db))
        {
            if (MessageBox.Show(FindForm(), PurchaseOrderLink.ConsentText, "발주 링크", MessageBoxButtons.YesNo, MessageBoxIcon.Information) != DialogResult.Yes) return;
            PurchaseOrderLink.SetConsent(_db, true);
        }
        var addition = PurchaseOrderLink.ShouldAskAddition(_db, _date.Value.Date, v)
            && MessageBox.Show(FindForm(), "이미 보낸 발주에 더 보탠 품목이 있습니다.\n" + PurchaseOrderLink.AdditionSummary(_db, _date.Value.Date, v)
                + "\n\n추가 발주로 보낼까요? (아니요 = 고친 발주서로 다시 보냄)", "추가 발주", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
        var result = await PurchaseOrderLink.UploadAsync(_db, _date.Value.Date, v, addition);
        CopyMessage(result);
        Reload();
    }

    private void CopyMessage(PoLinkResult? link)
    {
        if (Current is not { } v) return;
        var sent = link == null ? _db.GetPoSent(_date.Value.Date).FirstOrDefault(s => s.PartnerId == v.PartnerId) : null;
        var text = PurchaseOrders.MessageText(_db.GetSetting("company.name", ""), _date.Value.Date, v,
            link?.Link ?? sent?.Link ?? "", link?.Pin ?? sent?.Pin ?? "", PurchaseOrders.Slots(_db));
        try { Clipboard.SetText(text); }
        catch (System.Runtime.InteropServices.ExternalException) { _status.Text = "클립보드를 쓸 수 없습니다."; return; }
        PoDisplayState.MarkCopied(_db, _date.Value.Date, v.PartnerId);
        _status.Text = $"✔ {v.Name} 발주 글을 복사했습니다 — 카톡·문자에 붙여 넣으세요.";
    }

    private void Print()
    {
        _grid.EndEdit();
        var pages = PoPaper.Print(FindForm() ?? (IWin32Window)this, _db, _board, _date.Value.Date, true, true);
        if (pages > 0) _status.Text = $"발주서 {pages}장을 인쇄했습니다.";
    }

    private async Task CloseSelectedAsync(bool closed)
    {
        if (Current is not { } v) return;
        await PurchaseOrderLink.CloseAsync(_db, _date.Value.Date, v.PartnerId, closed);
        _status.Text = $"{v.Name} 발주를 마감했습니다 — 거래처가 더 고칠 수 없습니다.";
    }

    /// <summary>휴대폰 발주판 연결 — 켜면 링크·확인번호를 보여 주고, 켜져 있으면 끌 수 있다.</summary>
    internal void ShowMobileDialog()
    {
        var owner = FindForm();
        if (PoMobile.Enabled(_db))
        {
            if (MessageBox.Show(owner, "휴대폰 발주판이 켜져 있습니다. 끌까요?", "휴대폰 연결", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                _ = Guard(() => PoMobile.OffAsync(_db));
            return;
        }
        _ = Guard(async () =>
        {
            var (link, pin) = await PoMobile.SetupAsync(_db);
            var text = $"휴대폰에서 아래 주소를 열고 확인번호를 넣으세요.\n{link}\n{PinBadge.Line(pin)}";
            try { Clipboard.SetText(PinBadge.Plain(text)); } catch (System.Runtime.InteropServices.ExternalException) { }
            MessageBox.Show(owner, text + "\n\n(글을 복사해 두었습니다)", "휴대폰 연결");
        });
    }

    private async Task Guard(Func<Task> act)
    {
        try { await act(); }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or TaskCanceledException)
        {
            if (!IsDisposed) MessageBox.Show(FindForm(), ex.Message, "발주판");
        }
    }
}
