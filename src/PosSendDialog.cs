namespace JalvaTec;

/// <summary>핸드터미널 전송 — 고른 매입 전표의 품목을 포스의 핸드터미널 수신함(purhht)으로 보낸다.
/// 보내기 전에 보낼 줄과 막힌 까닭(연결 안 된 공급사·품목)을 보여 주고, 막힌 것이 있으면 보내지 않는다.</summary>
internal sealed class PosSendDialog : FitDialogForm
{
    private readonly AppDb _db;
    private readonly List<(TransactionDraft Tx, PosSendPlan Plan)> _batch;
    private readonly DataGridView _grid = UiHelpers.Grid("PosSend.rows");
    private readonly TextBox _blockers = new() { Dock = DockStyle.Bottom, Height = 90, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, ForeColor = Color.FromArgb(185, 28, 28) };
    private readonly Button _send = UiHelpers.PrimaryButton("포스로 보내기");
    internal static bool SuppressMessagesForTest;
    internal PosSendResult? Result { get; private set; }

    /// <summary>POS 상품을 바코드(앞뒤 공백 없이)로 찾는 표 — 같은 바코드가 여럿이면 처음 것.</summary>
    internal static Dictionary<string, PosItem> ItemsByBarcode(AppDb db) =>
        db.GetPosItems().GroupBy(x => x.Barcode.Trim()).ToDictionary(g => g.Key, g => g.First(), StringComparer.Ordinal);

    public PosSendDialog(AppDb db, List<TransactionDraft> txs)
    {
        _db = db;
        var items = ItemsByBarcode(db);
        var products = db.GetProducts().ToDictionary(p => p.Id);
        var itemMap = db.GetPosItemMap();
        var partnerMap = db.GetPosPartnerMap();
        var groupMap = db.GetPosGroupMap();
        _batch = txs.Select(tx => (tx, PosSend.BuildPlan(tx, itemMap, partnerMap, items, groupMap, products, PosSendKind.All))).ToList();
        Text = $"핸드터미널 전송 — 전표 {txs.Count}건";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(900, 560);
        MinimizeBox = false;
        ShowInTaskbar = false;
        Font = UiHelpers.BaseFont;
        _grid.Dock = DockStyle.Fill;
        foreach (var (name, head, w) in new[] { ("Tx", "전표", 180), ("Kind", "구분", 50), ("Name", "품목", 220), ("Barcode", "포스 바코드", 130), ("Qty", "수량", 60), ("Amount", "금액", 100), ("Sell", "판매가", 80) })
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = name, HeaderText = head, Width = w });
        foreach (var (tx, plan) in _batch)
            foreach (var r in plan.Rows)
                _grid.Rows.Add($"{tx.Date:M/d} {tx.PartnerName}", r.InOut == "R" ? "반품" : "매입", r.ProductName, r.Barcode, r.Qty, r.LineAmount.ToString("#,0"), r.SellPrice.ToString("#,0"));
        var blockers = _batch.SelectMany(x => x.Plan.Blockers).Distinct().ToList();
        var notes = _batch.SelectMany(x => x.Plan.Notes).Distinct().ToList();
        _blockers.Text = blockers.Count > 0
            ? "보내기 전에 해결할 것:\r\n - " + string.Join("\r\n - ", blockers)
            : notes.Count > 0 ? string.Join("\r\n", notes) : "막힌 것이 없습니다.";
        if (blockers.Count == 0) _blockers.ForeColor = Color.FromArgb(71, 85, 105);
        var head2 = new Label
        {
            Dock = DockStyle.Top, Height = 36, Padding = new Padding(10, 10, 10, 0),
            Text = $"보낼 줄 {_batch.Sum(x => x.Plan.Rows.Count)}개 — 보낸 뒤 포스 매입전표 화면 아래 '핸드터미널 수신리스트'에서 확인해 저장하세요.",
        };
        var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 52, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8, 8, 8, 6) };
        var cancel = UiHelpers.OutlineButton("닫기");
        cancel.Click += (_, _) => Close();
        _send.Enabled = blockers.Count == 0 && _batch.Any(x => x.Plan.Rows.Count > 0);
        _send.Click += (_, _) => Send();
        bottom.Controls.Add(cancel);
        bottom.Controls.Add(_send);
        Controls.Add(_grid);
        Controls.Add(head2);
        Controls.Add(_blockers);
        Controls.Add(bottom);
        CancelButton = cancel;
    }

    internal IReadOnlyList<(TransactionDraft Tx, PosSendPlan Plan)> BatchForTest => _batch;

    internal void Send()
    {
        _send.Enabled = false;
        Cursor = Cursors.WaitCursor;
        try { Result = PosSend.SendMany(_db, _batch); }
        finally { Cursor = Cursors.Default; }
        if (!SuppressMessagesForTest) MessageBox.Show(this, Result.Message, Text, MessageBoxButtons.OK, Result.Ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
        if (Result.Ok) { DialogResult = DialogResult.OK; Close(); }
        else _send.Enabled = true;
    }
}
