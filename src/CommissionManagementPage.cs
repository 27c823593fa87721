namespace JalvaTec;

/// <summary>위수탁 수수료 관리 — 대행사별 발생·지급·미지급 요약(<see cref="AppDb.GetCommissionSummary"/>), 매입 상세,
/// 지급 이력 등록·삭제, 대행사 등록·기본값.</summary>
internal sealed class CommissionManagementPage : UserControl
{
    private readonly AppDb _db;
    private readonly PeriodPicker _period = new();
    private readonly DataGridView _summary = UiHelpers.Grid("CommissionSummary");
    private readonly DataGridView _details = UiHelpers.Grid("CommissionDetails");
    private readonly DataGridView _payments = UiHelpers.Grid("CommissionPayments");
    private readonly TextBox _search = new() { Width = 150, PlaceholderText = "품목·매입처 찾기" };
    private readonly Label _total = new StandardIconLabel { Dock = DockStyle.Bottom, Height = 26, Font = UiHelpers.SummaryFont };

    internal DataGridView SummaryForTest => _summary;
    internal DataGridView PaymentsForTest => _payments;

    public CommissionManagementPage(AppDb db)
    {
        _db = db;
        BackColor = UiTheme.PanelBg;
        Padding = new Padding(6);
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 5 };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 40));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 60));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
        Controls.Add(layout);

        var bar = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true };
        bar.Controls.Add(UiHelpers.ToolbarTitle("🤝 위수탁 수수료",
            "위탁 매입 품목의 대행사 수수료를 대행사별로 모아 지급한 돈과 견줍니다. 대행사를 고르면 아래에 매입 상세와 지급 이력이 보입니다."));
        var pay = UiHelpers.ToolbarPrimaryButton("+ 지급 등록");
        pay.Click += (_, _) => AddPayment();
        var delete = UiHelpers.ToolbarButton("지급 삭제");
        delete.Click += (_, _) => DeletePayment();
        var vendors = UiHelpers.ToolbarButton("대행사 관리");
        vendors.Click += (_, _) => EditVendors();
        bar.Controls.AddRange(new Control[] { _search, pay, delete, vendors });
        layout.Controls.Add(bar, 0, 0);
        layout.Controls.Add(_period, 0, 1);

        foreach (var (k, t) in new[] { ("Vendor", "대행사"), ("Rate", "수수료율"), ("Items", "매입 건수"), ("Purchase", "매입가 합계"), ("Commission", "수수료"), ("Paid", "지급"), ("Unpaid", "미지급") })
            _summary.Columns.Add(k, t);
        UiHelpers.RightAlign(_summary, "Rate", "Items", "Purchase", "Commission", "Paid", "Unpaid");
        _summary.ReadOnly = true;
        _summary.MultiSelect = false;
        _summary.SelectionChanged += (_, _) => LoadDetail();
        layout.Controls.Add(_summary, 0, 2);

        var split = new SplitContainer { Dock = DockStyle.Fill, SplitterDistance = 600 };
        foreach (var (k, t) in new[] { ("Date", "날짜"), ("Supplier", "거래처"), ("Product", "품목"), ("Qty", "수량"), ("Price", "단가"), ("Amount", "금액"), ("Rate", "수수료율"), ("Commission", "수수료"), ("Vendor", "매입처") })
            _details.Columns.Add(k, t);
        UiHelpers.RightAlign(_details, "Qty", "Price", "Amount", "Rate", "Commission");
        _details.ReadOnly = true;
        _details.Dock = DockStyle.Fill;
        foreach (var (k, t) in new[] { ("Date", "지급일"), ("Vendor", "대행사"), ("Amount", "지급액"), ("Method", "지급수단"), ("Memo", "비고") })
            _payments.Columns.Add(k, t);
        UiHelpers.RightAlign(_payments, "Amount");
        _payments.ReadOnly = true;
        _payments.Dock = DockStyle.Fill;
        split.Panel1.Controls.Add(_details);
        split.Panel2.Controls.Add(_payments);
        layout.Controls.Add(split, 0, 3);
        layout.Controls.Add(_total, 0, 4);

        _period.Changed += LoadRows;
        _search.KeyDown += (_, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; LoadDetail(); } };
        LoadRows();
    }

    private long VendorId => _summary.CurrentRow?.Tag is CommissionSummaryRow r ? r.VendorId : 0;

    internal void LoadRows()
    {
        var rows = _db.GetCommissionSummary(_period.From, _period.To);
        _summary.Rows.Clear();
        foreach (var r in rows)
        {
            int i = _summary.Rows.Add(r.VendorName, r.Rate.ToString("0.##") + "%", r.ItemCount, UiHelpers.Money(r.PurchaseAmount),
                UiHelpers.Money(r.CommissionAmount), UiHelpers.Money(r.PaidAmount), UiHelpers.Money(r.UnpaidAmount));
            _summary.Rows[i].Tag = r;
            if (r.UnpaidAmount > 0) _summary.Rows[i].Cells["Unpaid"].Style.ForeColor = UiTheme.DangerDark;
        }
        var totals = _db.GetCommissionTotals();
        _total.Text = $"기간 수수료 {UiHelpers.Money(rows.Sum(r => r.CommissionAmount))}원 · 지급 {UiHelpers.Money(rows.Sum(r => r.PaidAmount))}원 · 미지급 {UiHelpers.Money(rows.Sum(r => r.UnpaidAmount))}원"
                      + $"   (전체 기간 미지급 {UiHelpers.Money(totals.Values.Sum(t => t.Unpaid))}원)";
        LoadDetail();
    }

    private void LoadDetail()
    {
        _details.Rows.Clear();
        _payments.Rows.Clear();
        var vendor = VendorId;
        foreach (var d in _db.GetCommissionDetails(_period.From, _period.To, vendor, _search.Text.Trim()))
            _details.Rows.Add(d.Date.ToString("yyyy-MM-dd"), d.SupplierName, d.ProductName, d.Quantity.ToString("#,0.##"), UiHelpers.Money(d.UnitPrice),
                UiHelpers.Money(d.Amount), d.CommissionRate.ToString("0.##") + "%", UiHelpers.Money(d.CommissionAmount), d.VendorName);
        foreach (var p in _db.GetCommissionPayments(_period.From, _period.To, vendor))
        {
            int i = _payments.Rows.Add(p.PaymentDate.ToString("yyyy-MM-dd"), p.VendorName, UiHelpers.Money(p.Amount), p.PaymentMethod, p.Memo);
            _payments.Rows[i].Tag = p;
        }
    }

    private void AddPayment()
    {
        var vendors = _db.GetCommissionVendors(true);
        if (vendors.Count == 0) { MessageBox.Show(this, "먼저 [대행사 관리]에서 대행사를 등록해 주세요.", "지급 등록"); return; }
        using var form = new Form { Text = "수수료 지급 등록", StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(400, 250), Font = UiHelpers.BaseFont,
            FormBorderStyle = FormBorderStyle.FixedDialog, MinimizeBox = false, MaximizeBox = false, BackColor = Color.White };
        var vendor = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
        vendor.Items.AddRange(vendors.Select(v => (object)v.Name).ToArray());
        vendor.SelectedIndex = Math.Max(0, vendors.FindIndex(v => v.Id == VendorId));
        var date = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd", Width = 130 };
        var summary = _summary.CurrentRow?.Tag as CommissionSummaryRow;
        var amount = new TextBox { Width = 130, TextAlign = HorizontalAlignment.Right, Text = summary is { UnpaidAmount: > 0 } s ? UiHelpers.Money(s.UnpaidAmount) : "" };
        var method = new ComboBox { Width = 130 };
        UiHelpers.FillPaymentMethodCombo(method);
        var memo = new TextBox { Width = 220 };
        var table = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(14) };
        foreach (var (label, c) in new (string, Control)[] { ("대행사", vendor), ("지급일", date), ("지급액", amount), ("지급수단", method), ("비고", memo) })
        { table.Controls.Add(new Label { Text = label, AutoSize = true, Padding = new Padding(0, 6, 0, 0) }); table.Controls.Add(c); }
        var ok = UiHelpers.PrimaryButton("저장");
        ok.Click += (_, _) => { if (UiHelpers.DecimalFrom(amount.Text) > 0) form.DialogResult = DialogResult.OK; };
        table.Controls.Add(ok);
        form.Controls.Add(table);
        form.AcceptButton = ok;
        if (form.ShowDialog(this) != DialogResult.OK) return;
        var v = vendors[vendor.SelectedIndex];
        _db.SaveCommissionPayment(new CommissionPayment(0, v.Id, v.Name, date.Value.Date, UiHelpers.DecimalFrom(amount.Text),
            method.Text == "(없음)" ? "" : method.Text, memo.Text.Trim()));
        LoadRows();
    }

    private void DeletePayment()
    {
        if (_payments.CurrentRow?.Tag is not CommissionPayment p) return;
        if (MessageBox.Show(this, $"{p.PaymentDate:yyyy-MM-dd} {p.VendorName} 지급 {UiHelpers.Money(p.Amount)}원을 지울까요?", "지급 삭제", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
        _db.DeleteCommissionPayment(p.Id);
        LoadRows();
    }

    /// <summary>대행사 목록 — 이름·수수료율·계좌·기본값을 고치고 더한다(표에서 바로 고침).</summary>
    private void EditVendors()
    {
        using var form = new Form { Text = "대행사 관리", StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(760, 420), Font = UiHelpers.BaseFont, BackColor = Color.White };
        var grid = UiHelpers.Grid("CommissionVendors");
        grid.Dock = DockStyle.Fill;
        grid.ReadOnly = false;
        grid.AllowUserToAddRows = true;
        foreach (var (k, t) in new[] { ("Id", "Id"), ("Code", "코드"), ("Name", "대행사"), ("Rate", "수수료율(%)"), ("Bank", "계좌"), ("Memo", "비고") })
            grid.Columns.Add(k, t);
        grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Active", HeaderText = "사용" });
        grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Default", HeaderText = "기본" });
        grid.Columns["Id"]!.Visible = false;
        var list = _db.GetCommissionVendors();
        foreach (var v in list) grid.Rows.Add(v.Id, v.Code, v.Name, v.CommissionRate.ToString("0.##"), v.BankAccount, v.Memo, v.IsActive, v.IsDefault);
        var bar = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        var save = UiHelpers.PrimaryButton("저장");
        save.Click += (_, _) => form.DialogResult = DialogResult.OK;
        bar.Controls.Add(save);
        form.Controls.Add(grid);
        form.Controls.Add(bar);
        if (form.ShowDialog(this) != DialogResult.OK) return;
        grid.EndEdit();
        int order = 0;
        foreach (DataGridViewRow row in grid.Rows)
        {
            if (row.IsNewRow) continue;
            var name = Convert.ToString(row.Cells["Name"].Value)?.Trim() ?? "";
            if (name.Length == 0) continue;
            long id = row.Cells["Id"].Value is { } v ? Convert.ToInt64(v) : 0;
            _db.SaveCommissionVendor(new CommissionVendor(id, Convert.ToString(row.Cells["Code"].Value) ?? "", name,
                UiHelpers.DecimalFrom(row.Cells["Rate"].Value), Convert.ToString(row.Cells["Bank"].Value) ?? "",
                row.Cells["Active"].Value is not false, row.Cells["Default"].Value is true, order++, Convert.ToString(row.Cells["Memo"].Value) ?? ""));
        }
        LoadRows();
    }
}
