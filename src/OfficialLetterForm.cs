/*
 * Edits one official letter record, keeps a preview bitmap in step with the edits, and sends the
 * letter out by printing, PDF or clipboard image. The constructor builds the layout and loads the
 * record through SetData, which raises _loading so that its own field assignments do not queue
 * redraws. After that, every edit restarts a 300 ms timer, and the timer calls Redraw. Data()
 * reads the controls into a copy of _data, so fields without a control (Id, Status, Recipients,
 * Kind) carry through. Print, SavePdf and CopyImage each call Save with status "발송" once their
 * output succeeds.
 */
using System.ComponentModel;
using System.Drawing.Printing;
using System.Globalization;

namespace JalvaTec;

/// <summary>
/// 공문 편집·미리보기·저장. 미리보기는 실제 출력과 같은 그림(OfficialLetter)으로 그리므로
/// 미리보기가 곧 인쇄다.
/// 단가 인상 안내는 품목 표를 펼치고, 보낼 곳을 여럿 고르면 한 곳마다 따로 찍는다.
/// </summary>
internal sealed class OfficialLetterForm : FitDialogForm
{
    readonly AppDb _db;
    /// <summary>
    /// The current record. It is replaced by Save and by PickRecipients, and it is the only holder
    /// of Id, Status and Recipients between edits.
    /// </summary>
    OfficialLetterData _data;
    /// <summary>
    /// May be null. When it is, the stamp checkbox is disabled, and both SetData and Data() force
    /// Stamp to false. The form owns this bitmap and disposes it in FormClosed.
    /// </summary>
    readonly Bitmap? _stamp;

    readonly TextBox _docNo, _issue, _effective, _to, _cc, _title, _contact, _fax;
    readonly TextBox _body;
    readonly CheckBox _table, _stampBox;
    readonly Label _recipients;
    readonly DataGridView _items;
    readonly PictureBox _preview;
    readonly System.Windows.Forms.Timer _redraw;
    /// <summary>
    /// True only while SetData assigns controls; QueueRedraw ignores events raised during that
    /// time.
    /// </summary>
    bool _loading;

    /// <summary>테스트에서 MessageBox·Show를 끈다.</summary>
    internal static bool SuppressMessagesForTest;

    public OfficialLetterForm(AppDb db, OfficialLetterData data)
    {
        _db = db;
        _data = data;
        _stamp = EmploymentCertificate.CompanyStamp(db);
        Text = "📨 공문 — " + data.Kind;
        Font = UiHelpers.BaseFont;
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(1280, 920);
        MinimumSize = new Size(1000, 700);

        _docNo = new TextBox();
        _issue = new TextBox { PlaceholderText = "yyyy-MM-dd" };
        _effective = new TextBox { PlaceholderText = "yyyy-MM-dd" };
        _to = new TextBox();
        _cc = new TextBox();
        _title = new TextBox();
        _contact = new TextBox { PlaceholderText = "예: 영업부 김철수 010-0000-0000" };
        _fax = new TextBox();
        _body = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, AcceptsReturn = true, Height = 220 };
        _table = new CheckBox { Text = "품목 표 삽입(현행·조정 단가)", AutoSize = true };
        _stampBox = new CheckBox { Text = "회사 직인 날인(환경설정 도장)", AutoSize = true };
        _recipients = new Label { AutoSize = true, ForeColor = UiTheme.TextSecondary, MaximumSize = new Size(380, 0) };
        _items = UiHelpers.Grid("OfficialLetterItems");
        _preview = new ZoomPictureBox
        {
            Dock = DockStyle.Fill,
            SizeMode = PictureBoxSizeMode.Zoom,
            BackColor = Color.FromArgb(229, 231, 235)
        };
        _redraw = new System.Windows.Forms.Timer { Interval = 300 };

        var split = new SplitContainer { Dock = DockStyle.Fill, FixedPanel = FixedPanel.Panel1 };
        Controls.Add(split);
        // The splitter values depend on split.Width, so they are set once the form is shown. With
        // a width of 1264: 1264-460=804, Max(440, 804)=804, Min(560, 804)=560. With a width of
        // 800: 340 becomes 440.
        Shown += (_, _) =>
        {
            split.Panel1MinSize = 440;
            split.SplitterDistance = Math.Min(560, Math.Max(440, split.Width - 460));
        };

        var form = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, AutoScroll = true, Padding = new Padding(12) };
        form.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 92));
        form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        split.Panel1.Controls.Add(form);
        split.Panel2.Controls.Add(_preview);

        int row = 0;
        // Each call takes the next table row: the label goes in column 0, the control fills column
        // 1, and the row is h pixels high.
        void Add(string label, Control c, float h = 32)
        {
            c.Dock = DockStyle.Fill;
            form.RowStyles.Add(new RowStyle(SizeType.Absolute, h));
            form.Controls.Add(new Label { Text = label, AutoSize = true, Padding = new Padding(0, 7, 0, 0) }, 0, row);
            form.Controls.Add(c, 1, row);
            row++;
        }

        Add("문서번호", _docNo);
        Add("시행일자", _issue);
        // For the holiday and delivery notice, the same EffectiveDate field holds the closure
        // period, so only the label changes.
        Add(data.Kind == "휴무·배송 일정 안내" ? "휴무 기간" : "적용 일자", _effective);
        var toRow = new TableLayoutPanel { ColumnCount = 2, RowCount = 1, Margin = Padding.Empty };
        toRow.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        toRow.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        _to.Dock = DockStyle.Fill;
        var pick = new Button { Text = "거래처 선택…", AutoSize = true, Height = 26, Margin = new Padding(4, 0, 0, 0) };
        pick.Click += (_, _) => PickRecipients();
        toRow.Controls.Add(_to, 0, 0);
        toRow.Controls.Add(pick, 1, 0);
        Add("수    신", toRow);
        // Row with an empty label that holds the recipient summary written by ShowRecipients.
        Add("", _recipients, 22);
        Add("참    조", _cc);
        Add("제    목", _title);
        Add("본    문", _body, 226);
        // The hint sits in column 1 with no label, so its row style and row++ are handled here
        // instead of through Add.
        form.RowStyles.Add(new RowStyle(SizeType.Absolute, 22));
        form.Controls.Add(new Label
        {
            Text = "{적용일}·{회사명}은 인쇄할 때 위 적용 일자·회사명으로 바뀝니다.",
            AutoSize = true,
            ForeColor = UiTheme.TextSecondary
        }, 1, row++);

        var itemButtons = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Margin = Padding.Empty };
        var pickProducts = UiHelpers.OutlineButton("품목 불러오기…");
        pickProducts.Click += (_, _) => PickProducts();
        var modUp = UiHelpers.OutlineButton("모두 +원");
        modUp.Click += (_, _) => BulkAdjust(false);
        var modPer = UiHelpers.OutlineButton("모두 +%");
        modPer.Click += (_, _) => BulkAdjust(true);
        itemButtons.Controls.AddRange([_table, pickProducts, modUp, modPer]);
        form.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
        form.Controls.Add(itemButtons, 0, row);
        form.SetColumnSpan(itemButtons, 2);
        row++;

        _items.AllowUserToAddRows = true;
        _items.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
        // The column names ("Old", "New", "Diff" and so on) are the keys that FillDiffs, Data and
        // BulkAdjust use to read cells.
        foreach (var (prop, header, width) in new[]
        {
            ("Name", "품목", 150), ("Spec", "규격", 80), ("Unit", "단위", 50),
            ("Old", "현행 단가", 84), ("New", "조정 단가", 84), ("Diff", "증감", 90)
        })
        {
            var c = _items.Columns[_items.Columns.Add(prop, header)];
            c.Width = width;
            c.SortMode = DataGridViewColumnSortMode.NotSortable;
            if (prop is "Old" or "New" or "Diff")
                c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        }
        // Diff is never typed; FillDiffs recomputes it from Old and New.
        _items.Columns["Diff"].ReadOnly = true;
        // Diffs are recomputed before the redraw is queued, so the grid and the preview change
        // together after each cell edit.
        _items.CellEndEdit += (_, _) =>
        {
            FillDiffs();
            QueueRedraw();
        };
        _items.UserDeletedRow += (_, _) => QueueRedraw();
        form.RowStyles.Add(new RowStyle(SizeType.Absolute, 220));
        form.Controls.Add(_items, 0, row);
        form.SetColumnSpan(_items, 2);
        _items.Dock = DockStyle.Fill;
        row++;

        Add("담    당", _contact);
        Add("팩    스", _fax);
        _stampBox.Enabled = _stamp != null;
        Add("직    인", _stampBox);

        var actions = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Dock = DockStyle.Fill };
        // Mono only: its scroll area leaves out controls docked Fill, so the table never scrolled to this last row.
        if (GridColumnStore.OnMono) actions.Dock = DockStyle.None;
        var save = UiHelpers.PrimaryButton("💾 저장");
        save.Click += (_, _) =>
        {
            Save();
            ShowDone("저장했습니다.");
        };
        var print = UiHelpers.OutlineButton("🖨 인쇄");
        print.Click += (_, _) => Print();
        var pdf = UiHelpers.OutlineButton("📄 PDF 저장");
        pdf.Click += (_, _) => SavePdf();
        var image = UiHelpers.OutlineButton("💬 카톡용 그림 복사");
        image.Click += (_, _) => CopyImage(image);
        actions.Controls.AddRange([save, print, pdf, image]);
        form.RowStyles.Add(new RowStyle(SizeType.Absolute, 60));
        form.Controls.Add(actions, 0, row);
        form.SetColumnSpan(actions, 2);

        // 글이 바뀌면 미리보기를 다시 그린다(300ms 묶음).
        foreach (var t in new[] { _docNo, _issue, _effective, _to, _cc, _title, _body, _contact, _fax })
            t.TextChanged += (_, _) => QueueRedraw();
        _table.CheckedChanged += (_, _) => QueueRedraw();
        _stampBox.CheckedChanged += (_, _) => QueueRedraw();
        // The timer is stopped first, so each burst of edits draws one preview rather than one
        // every 300 ms.
        _redraw.Tick += (_, _) =>
        {
            _redraw.Stop();
            Redraw();
        };
        FormClosed += (_, _) =>
        {
            _preview.Image?.Dispose();
            _redraw.Dispose();
            _stamp?.Dispose();
        };

        // _loading blocks QueueRedraw during SetData, so the first preview is drawn directly here.
        SetData(data);
        Redraw();
    }

    void SetData(OfficialLetterData d)
    {
        _loading = true;
        _docNo.Text = d.DocNo;
        _issue.Text = d.IssueDate;
        _effective.Text = d.EffectiveDate;
        _to.Text = d.To;
        _cc.Text = d.Cc;
        _title.Text = d.Title;
        // The record stores bare \n line breaks. The TextBox needs \r\n, and Data() converts back.
        _body.Text = d.Body.Replace("\n", "\r\n");
        _contact.Text = d.Contact;
        _fax.Text = d.Fax;
        _table.Checked = d.ShowTable;
        _stampBox.Checked = d.Stamp && _stamp != null;
        _items.Rows.Clear();
        foreach (var l in d.Items)
            _items.Rows.Add(l.Name, l.Spec, l.Unit, Num(l.OldPrice), Num(l.NewPrice), "");
        FillDiffs();
        ShowRecipients(d.Recipients);
        _loading = false;
    }

    /// <summary>
    /// Zero or negative values become an empty string, so a missing price shows as a blank cell
    /// rather than 0.
    /// </summary>
    static string Num(decimal v) => v > 0 ? UiHelpers.Money(v) : "";

    /// <summary>
    /// Strips thousands commas and parses with the invariant culture, so "12,500" gives 12500.
    /// Null, blank or unparseable text gives 0.
    /// </summary>
    static decimal Parse(object? v)
        => decimal.TryParse(Convert.ToString(v)?.Replace(",", "").Trim(), NumberStyles.Number, CultureInfo.InvariantCulture, out var n) ? n : 0;

    /// <summary>표의 증감란 — 조정 단가를 채우면 차이를 원·%로 바로 보여 준다.</summary>
    void FillDiffs()
    {
        // A temporary LetterItem is built only to reuse its Diff and Rate. A row gets text only
        // when both prices are positive. Old 10000 and New 10500 give "+" followed by Money(500)
        // and the rate. A zero difference also gets "+", and a negative one gets the minus sign
        // character.
        foreach (DataGridViewRow r in _items.Rows)
        {
            if (r.IsNewRow) continue;
            var oldP = Parse(r.Cells["Old"].Value);
            var newP = Parse(r.Cells["New"].Value);
            var item = new LetterItem("", "", "", oldP, newP);
            r.Cells["Diff"].Value = oldP > 0 && newP > 0
                ? (item.Diff >= 0 ? "+" : "−") + UiHelpers.Money(Math.Abs(item.Diff)) + " " + item.Rate
                : "";
        }
    }

    void ShowRecipients(List<string> list)
    {
        // At most six names are listed. With 9 selected, the first six are shown followed by the
        // remaining count of 3.
        _recipients.Text = list.Count == 0
            ? "거래처를 선택하면 한 곳에 한 장씩 '○○ 대표님 귀하'로 찍습니다(안 선택하면 위 수신 그대로 한 장)."
            : $"선택한 거래처 {list.Count}곳 — 한 곳에 한 장씩: " + string.Join(", ", list.Take(6))
              + (list.Count > 6 ? $" 외 {list.Count - 6}곳" : "");
    }

    /// <summary>
    /// Rows with a blank item name are dropped even if they have prices. The result is a copy and
    /// does not change _data.
    /// </summary>
    internal OfficialLetterData Data()
    {
        var items = new List<LetterItem>();
        foreach (DataGridViewRow r in _items.Rows)
        {
            if (r.IsNewRow) continue;
            var name = (Convert.ToString(r.Cells["Name"].Value) ?? "").Trim();
            if (name.Length == 0) continue;
            items.Add(new LetterItem(
                name,
                (Convert.ToString(r.Cells["Spec"].Value) ?? "").Trim(),
                (Convert.ToString(r.Cells["Unit"].Value) ?? "").Trim(),
                Parse(r.Cells["Old"].Value),
                Parse(r.Cells["New"].Value)));
        }
        return _data with
        {
            DocNo = _docNo.Text.Trim(),
            IssueDate = _issue.Text.Trim(),
            EffectiveDate = _effective.Text.Trim(),
            To = _to.Text.Trim(),
            Cc = _cc.Text.Trim(),
            Title = _title.Text.Trim(),
            Body = _body.Text.Replace("\r\n", "\n"),
            Contact = _contact.Text.Trim(),
            Fax = _fax.Text.Trim(),
            ShowTable = _table.Checked,
            Items = items,
            Stamp = _stampBox.Checked && _stamp != null
        };
    }

    /// <summary>글이 바뀔 때마다 그리지 않고 묶어서 한 번에 그린다.</summary>
    void QueueRedraw()
    {
        // Stop then Start restarts the 300 ms interval, so typing triggers one redraw after the
        // last keystroke.
        if (_loading) return;
        _redraw.Stop();
        _redraw.Start();
    }

    void Redraw()
    {
        // Only the first recipient page is previewed. The old image is disposed after the new one
        // is assigned, so the PictureBox never shows a disposed bitmap.
        var d = Data();
        var old = _preview.Image;
        // 미리보기는 받는 곳이 여럿이면 첫 번째 곳 것(인쇄는 곳마다 따로 나간다).
        _preview.Image = OfficialLetter.Render(d, OfficialLetter.PageRecipients(d)[0], _stamp, scale: 1.2f);
        old?.Dispose();
    }

    internal long Save(string? status = null)
    {
        // A null status keeps the current one. The record is rebuilt from the controls first, so
        // unsaved edits are saved too.
        _data = Data() with { Status = status ?? _data.Status };
        var id = _db.SaveOfficialLetter(_data);
        // The id returned by the database is kept in _data, so later Data() copies carry it.
        _data = _data with { Id = id };
        OfficialLetter.TakeDocNo(_db, _data.DocNo);
        return id;
    }

    void ShowDone(string text)
    {
        if (!SuppressMessagesForTest)
            UiHelpers.ShowToast(this, text, UiHelpers.SaleColor, 3000);
    }

    void PickRecipients()
    {
        // Only active Store partners, sorted by name in the current culture. This order also sets
        // the order of the final Recipients list.
        var stores = _db.GetPartners(PartnerKind.Store, "").Where(p => p.IsActive)
            .OrderBy(p => p.Name, StringComparer.CurrentCulture).ToList();
        using var d = new FitDialogForm
        {
            Text = "공문 받을 거래처",
            StartPosition = FormStartPosition.CenterParent,
            Size = new Size(460, 620),
            Font = Font
        };
        var search = new TextBox { Dock = DockStyle.Top, PlaceholderText = "🔍 거래처 찾기" };
        var list = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true, IntegralHeight = false };
        // Selections are kept by name and start from the saved recipients. Names no longer among
        // active stores are dropped when the OK result is built.
        var picked = new HashSet<string>(_data.Recipients);

        // Rebuilds the visible list from the search text. Check marks come from picked, so
        // filtering never loses selections hidden by the filter.
        void Fill()
        {
            list.Items.Clear();
            foreach (var s in stores.Where(p => search.Text.Trim().Length == 0 || p.Name.Contains(search.Text.Trim(), StringComparison.OrdinalIgnoreCase)))
                list.Items.Add(s.Name, picked.Contains(s.Name));
        }
        // Keeps picked in step with every check change, including those made by SetItemChecked.
        list.ItemCheck += (_, e) =>
        {
            var name = (string)list.Items[e.Index];
            if (e.NewValue == CheckState.Checked) picked.Add(name);
            else picked.Remove(name);
        };
        search.TextChanged += (_, _) => Fill();
        Fill();

        var allVisible = UiHelpers.OutlineButton("보이는 것 모두");
        // Checks only the items currently shown by the search. Each SetItemChecked raises
        // ItemCheck, which adds the name to picked.
        allVisible.Click += (_, _) => { for (var i = 0; i < list.Items.Count; i++) list.SetItemChecked(i, true); };
        var none = UiHelpers.OutlineButton("모두 제외");
        // Clears picked entirely, including names hidden by the filter, then redraws the list.
        none.Click += (_, _) => { picked.Clear(); Fill(); };
        var ok = UiHelpers.PrimaryButton("확인");
        ok.DialogResult = DialogResult.OK;
        var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(0, 6, 0, 0) };
        bottom.Controls.AddRange([ok, none, allVisible]);
        d.Controls.Add(list);
        d.Controls.Add(search);
        d.Controls.Add(bottom);
        // Cancel or close leaves _data and the summary unchanged.
        if (d.ShowDialog(this) != DialogResult.OK) return;
        // Data() is used as the base, so edits made in the form so far are also moved into _data
        // here.
        _data = Data() with { Recipients = stores.Select(s => s.Name).Where(picked.Contains).ToList() };
        ShowRecipients(_data.Recipients);
        Redraw();
    }

    /// <summary>
    /// 단가 인상 안내의 품목 — 골라서 단품(수량 1) 단가를 현행 단가로 표에 넣는다
    /// (단품 단가가 없으면 기본 판매가).
    /// </summary>
    void PickProducts()
    {
        var products = _db.GetProducts("").Where(p => p.IsActive)
            .OrderBy(p => p.Name, StringComparer.CurrentCulture).ThenBy(p => p.Spec)
            .ToList();
        using var d = new FitDialogForm
        {
            Text = "표에 넣을 품목",
            StartPosition = FormStartPosition.CenterParent,
            Size = new Size(480, 640),
            Font = Font
        };
        var search = new TextBox { Dock = DockStyle.Top, PlaceholderText = "🔍 품목 찾기" };
        var list = new CheckedListBox { Dock = DockStyle.Fill, CheckOnClick = true, IntegralHeight = false };
        var picked = new HashSet<long>();
        var shown = new List<Product>();
        // Uses the quantity-1 tier price when it is positive, otherwise DefaultSalePrice.
        decimal Single(Product p) => PriceTiers.Load(_db, p.Id, 1) is var v && v > 0 ? v : p.DefaultSalePrice;
        void Fill()
        {
            list.Items.Clear();
            // shown lines up with the list items by index, and ItemCheck reads shown[e.Index], so
            // both must be rebuilt together. The search matches name and spec joined with no
            // space.
            shown = products.Where(p => search.Text.Trim().Length == 0
                || (p.Name + p.Spec).Contains(search.Text.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
            foreach (var p in shown)
                list.Items.Add($"{p.Name} {p.Spec} {p.Unit}  —  {UiHelpers.Money(Single(p))}원", picked.Contains(p.Id));
        }
        list.ItemCheck += (_, e) =>
        {
            var id = shown[e.Index].Id;
            if (e.NewValue == CheckState.Checked) picked.Add(id);
            else picked.Remove(id);
        };
        search.TextChanged += (_, _) => Fill();
        Fill();

        var ok = UiHelpers.PrimaryButton("표에 입력");
        ok.DialogResult = DialogResult.OK;
        var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(0, 6, 0, 0) };
        bottom.Controls.Add(ok);
        d.Controls.Add(list);
        d.Controls.Add(search);
        d.Controls.Add(bottom);
        // Nothing is added when the dialog is cancelled or no product is checked.
        if (d.ShowDialog(this) != DialogResult.OK || picked.Count == 0) return;
        // Rows are appended after any existing ones, in product order. Picking the same product
        // again adds a second row. New stays blank, so Diff stays blank until it is filled.
        foreach (var p in products.Where(p => picked.Contains(p.Id)))
            _items.Rows.Add(p.Name, p.Spec, p.Unit, Num(Single(p)), "", "");
        _table.Checked = true;
        FillDiffs();
        Redraw();
    }

    /// <summary>"모두 +원/+%" — 현행 단가에 같은 폭을 일괄로 더한다(비우면 현행 그대로).</summary>
    internal void BulkAdjust(bool percent, decimal? valueForTest = null)
    {
        // valueForTest skips the prompt. A cancelled prompt, empty input or unparseable text gives
        // null, and the method then returns without touching the grid. Only commas are stripped
        // before parsing.
        decimal? v = valueForTest ?? (decimal.TryParse(
            RemoteBackupForm.AskText(this, percent ? "모두 +%" : "모두 +원",
                percent ? "현행 단가에 몇 % 올릴까요? (내리면 -5)" : "현행 단가에 얼마를 더할까요? (원, 내리면 -500)", "")?.Replace(",", ""),
            NumberStyles.Number, CultureInfo.InvariantCulture, out var n) ? n : null);
        if (v == null) return;
        foreach (DataGridViewRow r in _items.Rows)
        {
            if (r.IsNewRow) continue;
            var oldP = Parse(r.Cells["Old"].Value);
            // Rows without a positive current price are left alone.
            if (oldP <= 0) continue;
            // % 조정은 10원 단위로 맞춘다(끝자리 0).
            var adjusted = percent
                ? Math.Round(oldP * (1 + v.Value / 100) / 10, 0, MidpointRounding.AwayFromZero) * 10
                : oldP + v.Value;
            // Negative results are clamped to 0, which Num shows as a blank. For example, -500 on
            // 300 gives a blank cell.
            r.Cells["New"].Value = Num(Math.Max(0, adjusted));
        }
        FillDiffs();
        Redraw();
    }

    void Print()
    {
        var d = Data();
        // One entry per printed page; with several recipients each gets its own page.
        var pages = OfficialLetter.PageRecipients(d);
        using var doc = new PicturePrintDocument { DocumentName = "공문_" + d.Title };
        doc.DefaultPageSettings.PaperSize = PrintSupport.A4(doc);
        doc.DefaultPageSettings.Landscape = false;
        doc.DefaultPageSettings.Margins = new Margins(0, 0, 0, 0);
        var page = 0;
        // The page counter restarts whenever a print run of this document begins.
        doc.BeginPrint += (_, _) => page = 0;
        doc.PrintPage += (_, e) =>
        {
            e.Graphics.PageUnit = GraphicsUnit.Display;
            e.Graphics.ScaleTransform(1.0416666f, 1.0416666f);
            OfficialLetter.Draw(e.Graphics, d, pages[page], _stamp);
            // Continues until every recipient page is drawn; 3 recipients print pages 0, 1 and 2.
            e.HasMorePages = ++page < pages.Count;
        };
        using var dlg = PrintSupport.CreatePrintDialog(doc);
        // If the print dialog is cancelled, nothing is printed or saved.
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        doc.Print();
        Save(status: "발송");
        ShowDone($"{pages.Count}장 인쇄했습니다.");
    }

    internal string? SavePdf()
    {
        var d = Data();
        Directory.CreateDirectory(OfficialLetter.Folder);
        // Characters that are invalid in file names are removed from the title. The file name is
        // then passed through UniqueFileName within the letter folder.
        var path = Path.Combine(OfficialLetter.Folder,
            UiHelpers.UniqueFileName(OfficialLetter.Folder,
                $"공문_{d.DocNo}_{string.Concat(d.Title.Split(Path.GetInvalidFileNameChars()))}.pdf"));
        // The PDF bytes are written before the record is saved as "발송".
        File.WriteAllBytes(path, OfficialLetter.Pdf(d, _stamp));
        Save(status: "발송");
        // In test mode the dialog is skipped and only the path is returned.
        if (!SuppressMessagesForTest && MessageBox.Show(this,
                $"PDF로 저장했습니다({OfficialLetter.PageRecipients(d).Count}장).\n{path}\n\n폴더를 열까요?",
                "공문 PDF", MessageBoxButtons.YesNo, MessageBoxIcon.Information) == DialogResult.Yes)
            System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + path + "\"");
        return path;
    }

    void CopyImage(Button source)
    {
        var d = Data();
        // Only the first recipient page is rendered, at a larger scale than the preview. The
        // bitmap is disposed after the copy, and the record is saved only when
        // ShareSupport.CopyImage reports success.
        using var bmp = OfficialLetter.Render(d, OfficialLetter.PageRecipients(d)[0], _stamp, scale: 1.6f);
        if (ShareSupport.CopyImage(this, bmp, "공문", source))
            Save(status: "발송");
    }
}
