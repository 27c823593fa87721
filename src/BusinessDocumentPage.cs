using System.Globalization;

namespace JalvaTec;

/// <summary>
/// 발주장·영수증 — 같은 서류 기록(business_documents)을 종류별로 적고 찾고 인쇄한다. 발주장은 거래처에 낸 발주, 영수증은 손님에게
/// 써 준 영수증의 기록이다(서류 기록만 — 세금계산서·현금영수증 발행과는 따로).
/// </summary>
internal sealed class BusinessDocumentPage : UserControl, IPageActivated
{
    private readonly AppDb _db;
    private readonly string _kind;
    private readonly DateTimePicker _from = new() { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd", Width = 108 };
    private readonly DateTimePicker _to = new() { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd", Width = 108 };
    private readonly TextBox _search = new() { Width = 160, PlaceholderText = "거래처·제목 찾기" };
    private readonly DataGridView _grid = UiHelpers.Grid("BusinessDocuments");
    private readonly Label _summary = new StandardIconLabel { Dock = DockStyle.Fill, Font = UiHelpers.HeaderFont, TextAlign = ContentAlignment.MiddleLeft };
    private List<BusinessDocument> _docs = [];
    internal static bool SuppressMessagesForTest;

    /// <summary>종류별 상태 — 첫 값이 새 서류의 상태.</summary>
    internal static string[] StatusesOf(string kind) => kind == "영수증" ? ["발행", "취소"] : ["작성", "발송", "입고 완료", "취소"];

    public void OnActivated() => LoadRows();

    public BusinessDocumentPage(AppDb db, string kind)
    {
        _db = db;
        _kind = kind;
        BackColor = Color.White;
        _from.Value = DateTime.Today.AddMonths(-3);
        _to.Value = DateTime.Today;
        var main = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, Padding = new Padding(6) };
        main.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        main.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        main.RowStyles.Add(new RowStyle(SizeType.Absolute, 26));
        Controls.Add(main);

        var bar = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true, Margin = new Padding(0, 0, 0, 4) };
        bar.Controls.Add(UiHelpers.ToolbarTitle((kind == "영수증" ? "🧾 " : "📝 ") + kind,
            kind == "영수증" ? "손님에게 써 준 영수증을 기록하고 인쇄합니다.\n· 현금영수증·세금계산서 발행과는 따로인 기록입니다."
                            : "거래처에 낸 발주를 기록하고 발주서로 인쇄합니다.\n· 상태(작성·발송·입고 완료)로 진행을 봅니다."));
        var add = UiHelpers.ToolbarPrimaryButton("＋ 새 " + kind);
        add.Click += (_, _) => Edit(null);
        var edit = UiHelpers.ToolbarButton("✏ 수정");
        edit.Click += (_, _) => { if (Current() is { } d) Edit(d); };
        var copy = UiHelpers.ToolbarButton("📄 복사");
        copy.Click += (_, _) => { if (Current() is { } d) Edit(d with { Id = 0, DocDate = DateTime.Today, Status = StatusesOf(_kind)[0] }); };
        var del = UiHelpers.ToolbarButton("🗑 삭제");
        del.Click += (_, _) => Delete();
        var print = UiHelpers.ToolbarButton("🖨 인쇄");
        print.Click += (_, _) => { if (Current() is { } d) Print(d); };
        _from.ValueChanged += (_, _) => LoadRows();
        _to.ValueChanged += (_, _) => LoadRows();
        _search.TextChanged += (_, _) => LoadRows();
        bar.Controls.AddRange([_from, new Label { Text = "~", AutoSize = true, Padding = new Padding(0, 5, 0, 0) }, _to, _search, add, edit, copy, del, print]);
        main.Controls.Add(bar, 0, 0);

        _grid.ReadOnly = true;
        _grid.AllowUserToAddRows = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        foreach (var (n, h, w) in new[] { ("Id", "", 0), ("Date", "날짜", 96), ("Partner", kind == "영수증" ? "받는 분" : "발주처", 170), ("Title", "내용", 260),
                     ("Amount", "금액", 110), ("Status", "상태", 80), ("Memo", "메모", 240) })
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = n, HeaderText = h, Width = w > 0 ? w : 50, Visible = n != "Id",
                DefaultCellStyle = { Alignment = n == "Amount" ? DataGridViewContentAlignment.MiddleRight : DataGridViewContentAlignment.MiddleLeft } });
        _grid.Columns["Memo"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0 && Current() is { } d) Edit(d); };
        main.Controls.Add(_grid, 0, 1);
        main.Controls.Add(_summary, 0, 2);
        LoadRows();
    }

    private BusinessDocument? Current() =>
        _grid.CurrentRow?.Cells["Id"].Value is { } v ? _docs.FirstOrDefault(d => d.Id == Convert.ToInt64(v)) : null;

    internal void LoadRows()
    {
        var q = _search.Text.Trim();
        _docs = _db.GetBusinessDocuments(_kind, _from.Value.Date, _to.Value.Date)
            .Where(d => q.Length == 0 || d.PartnerName.Contains(q, StringComparison.OrdinalIgnoreCase) || d.Title.Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();
        _grid.Rows.Clear();
        foreach (var d in _docs)
        {
            int i = _grid.Rows.Add(d.Id, d.DocDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), d.PartnerName, d.Title, UiHelpers.Money(d.TotalAmount), d.Status, d.Memo);
            if (d.Status == "취소") _grid.Rows[i].DefaultCellStyle.ForeColor = Color.Gray;
        }
        var live = _docs.Where(d => d.Status != "취소").ToList();
        _summary.Text = $"  {_kind} {_docs.Count}건 · 합계 {UiHelpers.Money(live.Sum(d => d.TotalAmount))}원" + (live.Count < _docs.Count ? $" (취소 {_docs.Count - live.Count}건 빼고)" : "");
    }

    private void Edit(BusinessDocument? doc)
    {
        var seed = doc ?? new BusinessDocument(0, _kind, DateTime.Today, "", "", 0m, StatusesOf(_kind)[0], "");
        if (EditDialog(this, seed) is not { } value) return;
        var id = _db.SaveBusinessDocument(value);
        _db.LogActivity("서류", seed.Id == 0 ? _kind + " 작성" : _kind + " 수정", $"{value.PartnerName} {UiHelpers.Money(value.TotalAmount)}원");
        LoadRows();
        foreach (DataGridViewRow r in _grid.Rows)
            if (Convert.ToInt64(r.Cells["Id"].Value) == id) _grid.CurrentCell = r.Cells["Date"];
    }

    /// <summary>서류 한 건 입력 창. 취소하면 null.</summary>
    internal static BusinessDocument? EditDialog(IWin32Window owner, BusinessDocument seed)
    {
        using var form = new FitDialogForm
        {
            Text = seed.DocType + (seed.Id == 0 ? " 작성" : " 수정"), StartPosition = FormStartPosition.CenterParent, Font = UiHelpers.BaseFont,
            FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, BackColor = Color.White, ClientSize = new Size(470, 330),
        };
        var date = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd", Width = 120, Value = seed.DocDate };
        var partner = new TextBox { Width = 300, Text = seed.PartnerName };
        var bizNo = new TextBox { Width = 140, Text = seed.BizNo, PlaceholderText = "000-00-00000" };
        var title = new TextBox { Width = 300, Text = seed.Title };
        var amount = new TextBox { Width = 140, TextAlign = HorizontalAlignment.Right, Text = seed.TotalAmount == 0 ? "" : seed.TotalAmount.ToString("#,0", CultureInfo.InvariantCulture) };
        amount.KeyPress += (_, k) => UiHelpers.FilterDecimal(k);
        var status = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 120 };
        status.Items.AddRange(StatusesOf(seed.DocType));
        status.SelectedItem = StatusesOf(seed.DocType).Contains(seed.Status) ? seed.Status : StatusesOf(seed.DocType)[0];
        var memo = new TextBox { Width = 300, Height = 60, Multiline = true, Text = seed.Memo };
        var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(14, 12, 14, 0) };
        foreach (var (label, c) in new (string, Control)[] { ("날짜", date), (seed.DocType == "영수증" ? "받는 분" : "발주처", partner), ("사업자번호", bizNo), ("내용", title), ("금액(원)", amount), ("상태", status), ("메모", memo) })
        {
            grid.Controls.Add(new Label { Text = label, AutoSize = true, Padding = new Padding(0, 7, 8, 0) });
            grid.Controls.Add(c);
        }
        BusinessDocument? result = null;
        var ok = UiHelpers.PrimaryButton("저장");
        ok.Click += (_, _) =>
        {
            if (partner.Text.Trim().Length == 0) { MessageBox.Show(form, (seed.DocType == "영수증" ? "받는 분" : "발주처") + "을 입력하세요.", form.Text); return; }
            var total = decimal.TryParse(amount.Text.Replace(",", ""), NumberStyles.Number, CultureInfo.InvariantCulture, out var t) ? t : 0;
            result = seed with
            {
                DocDate = date.Value.Date, PartnerName = partner.Text.Trim(), BizNo = bizNo.Text.Trim(), Title = title.Text.Trim(),
                TotalAmount = total, Status = (string)status.SelectedItem!, Memo = memo.Text.Trim(),
            };
            form.DialogResult = DialogResult.OK;
        };
        var cancel = UiHelpers.SoftButton("취소");
        cancel.Click += (_, _) => form.DialogResult = DialogResult.Cancel;
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 46, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8) };
        buttons.Controls.AddRange([cancel, ok]);
        form.Controls.Add(grid);
        form.Controls.Add(buttons);
        form.CancelButton = cancel;
        return form.ShowDialog(owner) == DialogResult.OK ? result : null;
    }

    private void Delete()
    {
        if (Current() is not { } d) return;
        if (!SuppressMessagesForTest && MessageBox.Show(this, $"{d.DocDate:yyyy-MM-dd} {d.PartnerName} {_kind}을(를) 지울까요?", _kind,
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        _db.DeleteBusinessDocument(d.Id);
        LoadRows();
    }

    private void Print(BusinessDocument d)
    {
        using var stamp = EmploymentCertificate.CompanyStamp(_db);
        // 서류함 인쇄(미리보기 → 프린터 고르기 → A4 인쇄)로 보낸다 — 쪽은 A4(96 dpi)의 두 배 그림으로 그린다.
        DocCabinet.PrintPages(this, _db, [(() =>
        {
            var page = new Bitmap(1588, 2246);
            using var g = Graphics.FromImage(page);
            g.Clear(Color.White);
            g.ScaleTransform(2, 2);
            Draw(g, new Rectangle(96, 96, 602, 931), d, stamp);
            return page;
        }, $"{_kind}_{d.PartnerName}_{d.DocDate:yyyyMMdd}")], []);
    }

    /// <summary>한 쪽 서류 — 제목, 받는 쪽·보내는 쪽, 금액(한글·숫자), 내용, 날짜와 도장.</summary>
    internal void Draw(Graphics g, Rectangle area, BusinessDocument d, Image? stamp)
    {
        using var titleFont = new Font("맑은 고딕", 24f, FontStyle.Bold);
        using var body = new Font("맑은 고딕", 12f);
        using var bold = new Font("맑은 고딕", 13f, FontStyle.Bold);
        using var center = new StringFormat { Alignment = StringAlignment.Center };
        float y = area.Top;
        g.DrawString(string.Join(" ", (_kind == "영수증" ? "영수증" : "발주서").ToCharArray()), titleFont, Brushes.Black, new RectangleF(area.Left, y, area.Width, 50), center);
        y += 70;
        g.DrawString($"{d.PartnerName} 귀하" + (d.BizNo.Length > 0 ? $"  ({d.BizNo})" : ""), bold, Brushes.Black, area.Left, y);
        y += 40;
        g.DrawString("금 " + LegalForms.Hangul(d.TotalAmount) + "원정  (₩" + UiHelpers.Money(d.TotalAmount) + ")", bold, Brushes.Black, area.Left, y);
        y += 40;
        g.DrawString("내용: " + d.Title, body, Brushes.Black, new RectangleF(area.Left, y, area.Width, 60));
        y += 50;
        if (d.Memo.Length > 0) { g.DrawString(d.Memo, body, Brushes.Black, new RectangleF(area.Left, y, area.Width, 160)); y += 170; }
        g.DrawString(_kind == "영수증" ? "위 금액을 정히 영수합니다." : "위와 같이 발주합니다.", body, Brushes.Black, new RectangleF(area.Left, y, area.Width, 30), center);
        y += 50;
        g.DrawString(d.DocDate.ToString("yyyy년 M월 d일", CultureInfo.InvariantCulture), body, Brushes.Black, new RectangleF(area.Left, y, area.Width, 30), center);
        y += 50;
        var company = _db.GetSetting("company.name", "");
        var who = $"{company}   대표 {_db.GetSetting("company.representative", "")}   (인)";
        g.DrawString(who, bold, Brushes.Black, new RectangleF(area.Left, y, area.Width, 30), center);
        if (stamp != null)
        {
            var size = g.MeasureString(who, bold);
            float side = 60, x = area.Left + (area.Width + size.Width) / 2 - side / 2 - 10;
            g.DrawImage(stamp, new RectangleF(x, y - side / 2 + size.Height / 2, side, side * stamp.Height / Math.Max(1, stamp.Width)));
        }
        y += 36;
        g.DrawString($"{_db.GetSetting("company.business_number", "")}  ·  {_db.GetSetting("company.address", "")}  ·  {_db.GetSetting("company.phone", "")}", body, Brushes.DimGray,
            new RectangleF(area.Left, y, area.Width, 30), center);
    }

    internal int RowCountForTest => _grid.Rows.Count;
}
