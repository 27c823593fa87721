namespace JalvaTec;

/// <summary>
/// 한 거래처의 기간 매출(매입)내역서 — 이월 잔액·기간 거래·입금(지급)·잔액, 또는 품목집계.
/// 미리 보고 인쇄, PDF·이미지 저장, 온라인(QR) 게시를 한다.
/// </summary>
internal sealed class PartnerStatementForm : FitDialogForm
{
    private readonly AppDb _db;
    private readonly TransactionKind _kind;
    private readonly Partner _partner;
    private readonly DateTimePicker _from = new() { Width = 110, Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd" };
    private readonly DateTimePicker _to = new() { Width = 110, Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd" };
    private readonly ComboBox _mode = new() { Width = 110, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly ComboBox _itemView = new() { Width = 170, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly CheckBox _newestFirst = new() { Text = "최근 거래부터", AutoSize = true, Margin = new Padding(8, 6, 4, 0) };
    private readonly TextBox _itemFilter = new() { Width = 150 };
    private readonly PictureBox _preview = new() { SizeMode = PictureBoxSizeMode.AutoSize };
    private readonly Label _summary = new StandardIconLabel { AutoSize = true, Font = UiHelpers.SummaryFont, Padding = new Padding(4, 8, 4, 4) };
    private bool _loading = true;

    /// <summary>지금 보이는 내역서(기간·보기를 바꿀 때마다 새로 만든다).</summary>
    internal IStatementRenderer Renderer { get; private set; } = null!;

    public PartnerStatementForm(AppDb db, TransactionKind kind, Partner partner)
    {
        _db = db;
        _kind = kind;
        _partner = partner;
        Text = $"{PartnerStatementRenderer.DocName(kind)} — {partner.Name}";
        Size = new Size(1000, 800);
        StartPosition = FormStartPosition.CenterParent;
        Font = UiHelpers.BaseFont;
        BackColor = UiTheme.PanelBg;

        _from.Value = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        _to.Value = DateTime.Today;
        _mode.Items.AddRange(["내역서", "품목집계"]);
        _mode.SelectedIndex = 0;
        _itemView.Items.AddRange(PartnerStatementRenderer.ItemViewNames);
        _itemView.SelectedIndex = PartnerStatementRenderer.ItemViewFor(db, partner.Id);
        _newestFirst.Checked = PartnerStatementRenderer.NewestFirstFor(db, partner.Id);
        new HelpTip().SetToolTip(_itemFilter, "품목집계에서 볼 품명/규격(쉼표로 여러 개). 비우면 전부.");

        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Padding = new Padding(6, 4, 6, 2) };
        bar.Controls.Add(new StandardIconLabel { Text = "기간:", AutoSize = true, Padding = new Padding(0, 7, 2, 0) });
        bar.Controls.Add(_from);
        bar.Controls.Add(new StandardIconLabel { Text = "~", AutoSize = true, Padding = new Padding(2, 7, 2, 0) });
        bar.Controls.Add(_to);
        foreach (var (label, months) in new[] { ("이번 달", 0), ("지난 달", -1), ("3개월", 3) })
        {
            var quick = UiHelpers.QuickRangeButton(label);
            quick.Click += (_, _) => SetRange(months);
            bar.Controls.Add(quick);
        }
        bar.Controls.Add(_mode);
        bar.Controls.Add(_itemView);
        bar.Controls.Add(_newestFirst);
        bar.Controls.Add(new StandardIconLabel { Text = "품목:", AutoSize = true, Padding = new Padding(6, 7, 2, 0) });
        bar.Controls.Add(_itemFilter);

        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(6) };
        var close = UiHelpers.SoftButton("닫기");
        close.Click += (_, _) => Close();
        var print = UiHelpers.PrimaryButton("🖨 인쇄");
        print.Click += (_, _) => PrintNow();
        var pdf = UiHelpers.OutlineButton("PDF 저장");
        pdf.Click += (_, _) => SaveFile("pdf");
        var image = UiHelpers.OutlineButton("이미지 저장");
        image.Click += (_, _) => SaveFile("png");
        var share = UiHelpers.OutlineButton("📱 온라인(QR) 보내기");
        share.Click += async (_, _) => await ShareAsync(share);
        buttons.Controls.AddRange([close, print, pdf, image, share]);

        var scroll = new Panel { Dock = DockStyle.Fill, AutoScroll = true, BackColor = Color.FromArgb(229, 231, 235) };
        scroll.Controls.Add(_preview);
        Controls.Add(scroll);
        Controls.Add(_summary);
        _summary.Dock = DockStyle.Top;
        Controls.Add(bar);
        Controls.Add(buttons);

        _from.ValueChanged += (_, _) => Rebuild();
        _to.ValueChanged += (_, _) => Rebuild();
        _mode.SelectedIndexChanged += (_, _) => Rebuild();
        _itemView.SelectedIndexChanged += (_, _) =>
        {
            if (!_loading) _db.SaveSetting(PartnerStatementRenderer.ItemViewKey(_partner.Id), _itemView.SelectedIndex.ToString());
            Rebuild();
        };
        _newestFirst.CheckedChanged += (_, _) =>
        {
            if (!_loading) _db.SaveSetting(PartnerStatementRenderer.NewestFirstKey(_partner.Id), _newestFirst.Checked ? "1" : "");
            Rebuild();
        };
        _itemFilter.Leave += (_, _) => Rebuild();
        _itemFilter.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Rebuild(); } };
        _loading = false;
        Rebuild();
    }

    private void SetRange(int months)
    {
        var today = DateTime.Today;
        var monthStart = new DateTime(today.Year, today.Month, 1);
        var (from, to) = months switch
        {
            0 => (monthStart, today),
            -1 => (monthStart.AddMonths(-1), monthStart.AddDays(-1)),
            _ => (today.AddMonths(-months), today),
        };
        _loading = true;
        _from.Value = from;
        _to.Value = to;
        _loading = false;
        Rebuild();
    }

    /// <summary>고른 기간·보기로 내역서를 새로 만들고 미리보기·합계 줄을 바꾼다.</summary>
    internal void Rebuild()
    {
        if (_loading) return;
        var from = _from.Value.Date;
        var to = _to.Value.Date < from ? from : _to.Value.Date;
        bool items = _mode.SelectedIndex == 1;
        _itemView.Enabled = _newestFirst.Enabled = !items;
        _itemFilter.Enabled = items;
        if (items)
        {
            var itemRenderer = new PartnerItemStatementRenderer(_db, _kind, _partner, from, to, _itemFilter.Text);
            Renderer = itemRenderer;
            _summary.Text = $"품목 {itemRenderer.ItemGroups}가지 · 합계 {UiHelpers.Money(itemRenderer.TotalAmount)}원";
            var names = new AutoCompleteStringCollection();
            names.AddRange(PartnerItemStatementRenderer.PeriodItemNames(_db, _kind, _partner.Id, from, to).ToArray());
            _itemFilter.AutoCompleteCustomSource = names;
            _itemFilter.AutoCompleteMode = AutoCompleteMode.SuggestAppend;
            _itemFilter.AutoCompleteSource = AutoCompleteSource.CustomSource;
        }
        else
        {
            var statement = new PartnerStatementRenderer(_db, _kind, _partner, from, to, _newestFirst.Checked, _itemView.SelectedIndex);
            Renderer = statement;
            string paid = _kind == TransactionKind.Sale ? "입금" : "지급";
            string left = _kind == TransactionKind.Sale ? "미수 잔액" : "미지급 잔액";
            _summary.Text = $"이월 {UiHelpers.Money(statement.OpeningBalance)}원 · 기간 거래 {UiHelpers.Money(statement.TotalCharges)}원"
                            + $" · {paid} {UiHelpers.Money(statement.TotalPaid)}원 · {left} {UiHelpers.Money(statement.FinalBalance)}원";
        }
        var old = _preview.Image;
        _preview.Image = Renderer.RenderImage(1);
        old?.Dispose();
    }

    private void PrintNow()
    {
        using var doc = Renderer.CreateDocument();
        using var preview = new PrintPreviewDialog { Document = doc, Width = 1000, Height = 800, UseAntiAlias = true, Text = Text };
        PrintSupport.MendPreviewPrint(preview);
        preview.ShowDialog(this);
    }

    private void SaveFile(string ext)
    {
        using var dialog = new SaveFileDialog
        {
            Filter = ext == "pdf" ? "PDF 파일|*.pdf" : "PNG 이미지|*.png",
            FileName = $"{PartnerStatementRenderer.DocName(_kind)}_{_partner.Name}_{_from.Value:yyyyMMdd}_{_to.Value:yyyyMMdd}.{ext}",
        };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            if (ext == "png") Renderer.SaveImage(dialog.FileName);
            // 「Microsoft Print to PDF」가 없는 PC는 같은 모양으로 직접 PDF를 만든다.
            else if (!Renderer.SavePdf(dialog.FileName))
            {
                if (Renderer is PartnerStatementRenderer statement) File.WriteAllBytes(dialog.FileName, statement.BuildPdfDirect());
                else { MessageBox.Show(this, "이 PC에는 PDF 프린터가 없습니다. 이미지로 저장해 주세요.", "PDF 저장"); return; }
            }
            UiHelpers.ShowToast(this, "저장했습니다: " + Path.GetFileName(dialog.FileName));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            MessageBox.Show(this, "저장하지 못했습니다.\n" + ex.Message, "저장");
        }
    }

    private async Task ShareAsync(Button button)
    {
        button.Enabled = false;
        try
        {
            if (!await Renderer.PublishToCloudAsync(_db) || Renderer.CloudUrl is not { Length: > 0 } url)
            {
                MessageBox.Show(this, "온라인 주소를 만들지 못했습니다. 인터넷 연결을 확인해 주세요.", "온라인 보내기");
                return;
            }
            // 같은 내역서를 다시 그려 종이 QR이 게시한 주소를 담게 한다.
            var old = _preview.Image;
            _preview.Image = Renderer.RenderImage(1);
            old?.Dispose();
            UiHelpers.ShowShareQrDialog(this, "온라인 " + PartnerStatementRenderer.DocName(_kind), _partner.Name + " — 휴대폰으로 QR을 찍어 보세요.", url,
                $"{PartnerStatementRenderer.DocName(_kind)}_{_partner.Name}");
        }
        finally
        {
            if (!button.IsDisposed) button.Enabled = true;
        }
    }
}
