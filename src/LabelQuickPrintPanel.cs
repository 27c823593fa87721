/*
 * Builds a label-printing screen from a list of products, each with a number of copies, and prints
 * them using a chosen label design. The constructor fills the grid and then selects a design,
 * which triggers the option, preview and count refreshes. Grid edits, option boxes and the
 * recipient list also refresh the preview. Labels() turns each grid row into label values,
 * repeated once per copy. Print passes those values and the number of cells to skip to
 * LabelQuick.CreateDocument. Both the printed values and the preview come from ValuesFor, so they
 * read the same settings and input boxes.
 */
using System.ComponentModel;
using System.Drawing.Printing;
using System.Globalization;

namespace JalvaTec;

/// <summary>
/// 라벨 만들기(라벨 출력 화면) — 양식을 고르고, 품목마다 장 수를 적어 라벨 QUICK 양식으로 인쇄한다.
/// 넘어온 품목이 있으면(불러오기·청구서에서) 그 품목과 수량으로 시작하고, 없으면 품목을 찾아 넣는다.
/// 날짜·입력 칸(중량 등)·이력번호·받는 곳은 양식이 쓰는 것만 보인다. 고른 양식과 날짜 칸은 다음에도 기억한다.
/// </summary>
internal sealed class LabelQuickPrintPanel : UserControl
{
    private readonly AppDb _db;
    private List<LabelQuickDesign> _designs;
    private readonly LabelQuickCompany _company;
    private readonly ComboBox _design = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 260 };
    private readonly TextBox _search = new() { Width = 220 };
    private readonly ListBox _found = new() { Width = 320, Height = 120, IntegralHeight = false };
    private readonly DataGridView _grid = UiHelpers.Grid("LabelQuickPrint.items");
    private readonly DateTimePicker _made = new() { Format = DateTimePickerFormat.Short, Width = 130, Value = DateTime.Today };
    private readonly TextBox _trace = new() { Width = 180 };
    private readonly ComboBox _to = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 220 };
    private readonly NumericUpDown _skip = new() { Minimum = 0, Maximum = 99, Width = 60 };
    private readonly FlowLayoutPanel _inputs = new() { AutoSize = true, WrapContents = true };
    /// <summary>
    /// Input boxes are cached by input name, so switching designs reuses the same box and keeps its
    /// text.
    /// </summary>
    private readonly Dictionary<string, TextBox> _inputBoxes = new(StringComparer.Ordinal);
    private readonly FlowLayoutPanel _options = new() { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Padding = new Padding(8, 2, 8, 2) };
    private readonly PreviewBox _preview = new() { Dock = DockStyle.Fill, BackColor = Color.FromArgb(241, 245, 249) };
    private readonly Label _count = new() { AutoSize = true, Margin = new Padding(10, 10, 0, 0), Font = new Font("맑은 고딕", 10.5f, FontStyle.Bold) };
    private List<Partner> _partners = new();
    private List<Product> _all = new();

    /// <param name="products">넘어온 품목(없으면 null — 빈 목록으로 시작).</param>
    /// <param name="qty">품목별 장 수(없으면 1장).</param>
    public LabelQuickPrintPanel(AppDb db, IEnumerable<Product>? products, IReadOnlyDictionary<long, decimal>? qty)
    {
        _db = db;
        _company = LabelQuickCompany.Load(db);
        _designs = LabelQuick.Load(db);
        BackColor = Color.White;
        Font = UiHelpers.BaseFont;

        var top = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Padding = new Padding(8, 8, 8, 2) };
        var edit = UiHelpers.OutlineButton("양식 편집");
        edit.Click += (_, _) => EditDesigns();
        top.Controls.AddRange(new Control[] { Caption("라벨 양식"), _design, edit, Caption("품목 찾기"), _search });
        // Any design change stores its name as the last-used design, then rebuilds the visible
        // options and the preview.
        _design.SelectedIndexChanged += (_, _) => { _db.SaveSetting(LabelQuick.LastKey, Current?.Name ?? ""); ShowOptions(); UpdatePreview(); };
        _search.TextChanged += (_, _) => Search();
        // Enter adds the first search hit. SuppressKeyPress stops the key from also reaching the
        // text box.
        _search.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter && _found.Items.Count > 0) { AddFound(0); e.SuppressKeyPress = true; } };
        _found.DoubleClick += (_, _) => { if (_found.SelectedIndex >= 0) AddFound(_found.SelectedIndex); };
        _found.Visible = false;
        top.Controls.Add(_found);

        _made.ValueChanged += (_, _) => UpdatePreview();
        _trace.TextChanged += (_, _) => UpdatePreview();
        _to.SelectedIndexChanged += (_, _) => UpdatePreview();
        _skip.ValueChanged += (_, _) => UpdateCount();

        _grid.ReadOnly = false;
        _grid.AllowUserToAddRows = false;
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Name", HeaderText = "품목", ReadOnly = true, Width = 220 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Spec", HeaderText = "규격", ReadOnly = true, Width = 80 });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Price", HeaderText = "판매가", ReadOnly = true, Width = 90, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight, Format = "#,0" } });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Qty", HeaderText = "장 수", Width = 70, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight } });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Discount", HeaderText = "할인가", Width = 90, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight, Format = "#,0" } });
        _grid.SelectionChanged += (_, _) => UpdatePreview();
        _grid.CellValueChanged += (_, _) => { UpdateCount(); UpdatePreview(); };
        _grid.KeyDown += (_, e) =>
        {
            // Delete only removes rows when no cell is being edited, so pressing Delete while
            // typing in a cell still edits the text.
            if (e.KeyCode != Keys.Delete || _grid.IsCurrentCellInEditMode) return;
            // SelectedRows is copied to a list first, so removing rows does not change the
            // collection being looped over.
            foreach (DataGridViewRow r in _grid.SelectedRows.Cast<DataGridViewRow>().ToList()) _grid.Rows.Remove(r);
            UpdateCount();
        };

        var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 52, Padding = new Padding(8, 8, 8, 4) };
        var print = UiHelpers.PrimaryButton("🖨 인쇄");
        var view = UiHelpers.OutlineButton("인쇄 미리 보기");
        print.Click += (_, _) => Print(false);
        view.Click += (_, _) => Print(true);
        bottom.Controls.AddRange(new Control[] { print, view, _count });

        var split = new SplitContainer { Dock = DockStyle.Fill, SplitterDistance = 560, FixedPanel = FixedPanel.None };
        _grid.Dock = DockStyle.Fill;
        split.Panel1.Controls.Add(_grid);
        split.Panel2.Controls.Add(_preview);
        Controls.Add(split);
        // Docked controls are laid out starting from the last one added. The bottom bar, then the
        // top bar, then the options row take their space first, and the Fill split gets what is
        // left.
        Controls.Add(_options);
        Controls.Add(top);
        Controls.Add(bottom);

        _partners = db.GetPartners(PartnerKind.Store).Where(p => p.IsActive).ToList();
        // Index 0 is the "no recipient" entry, so the partner at list position i appears at combo
        // index i+1. ValuesFor subtracts 1 to undo this.
        _to.Items.Add("(받는 곳 없음)");
        _to.Items.AddRange(_partners.Select(p => (object)p.Name).ToArray());
        _to.SelectedIndex = 0;
        var list = products?.ToList() ?? new List<Product>();
        // Quantities missing from the dictionary, or not above zero, start at 1 copy.
        foreach (var p in list) AddRow(p, qty is not null && qty.TryGetValue(p.Id, out var q) && q > 0 ? q : 1m);
        FillDesigns(PreferredDesign(list));
    }

    private static Label Caption(string text) => new() { Text = text, AutoSize = true, Margin = new Padding(8, 7, 4, 0) };

    /// <summary>
    /// The bounds check returns null instead of throwing if the combo index and the design list
    /// ever disagree in length.
    /// </summary>
    internal LabelQuickDesign? Current => _design.SelectedIndex >= 0 && _design.SelectedIndex < _designs.Count ? _designs[_design.SelectedIndex] : null;
    internal DataGridView GridForTest => _grid;

    /// <summary>넘어온 품목이 한 가지 양식을 '주로 쓰는 양식'으로 정해 두었으면 그 양식, 아니면 마지막에 쓴 양식.</summary>
    private string PreferredDesign(List<Product> products)
    {
        // Products with an Id of 0 or less are left out, because they have no stored label info to
        // read.
        var ids = products.Select(p => p.Id).Where(i => i > 0).Distinct().ToList();
        if (ids.Count > 0)
        {
            var chosen = _db.GetLabelInfo(ids).Values.Select(LabelInfo.DesignOf).Where(d => d.Length > 0).Distinct().ToList();
            // A design is chosen only when every stored, non-empty design choice among the
            // products is the same one and it still exists. For example, two products both set to
            // design A pick A. One set to A and one to B fall back to the last-used design.
            if (chosen.Count == 1 && _designs.FirstOrDefault(d => d.Id == chosen[0]) is { } one) return one.Name;
        }
        return _db.GetSetting(LabelQuick.LastKey, "");
    }

    private void FillDesigns(string name)
    {
        _design.Items.Clear();
        _design.Items.AddRange(_designs.Select(d => (object)d.Name).ToArray());
        var at = _designs.FindIndex(d => d.Name == name);
        // An unknown name gives FindIndex -1, which Math.Max turns into the first design. With no
        // designs the combo stays unselected.
        _design.SelectedIndex = _designs.Count == 0 ? -1 : Math.Max(0, at);
    }

    private void EditDesigns()
    {
        using var f = new LabelQuickDesignForm(_db, Current?.Name);
        f.ShowDialog(FindForm());
        // The designs are reloaded after the dialog closes so any edits, additions or deletions
        // are shown. The saved name is preferred when choosing which design to reselect.
        _designs = LabelQuick.Load(_db);
        FillDesigns(f.SavedName ?? Current?.Name ?? "");
    }

    /// <summary>양식이 쓰는 칸만 보인다 — 날짜, 입력 칸, 이력번호, 받는 곳, 시트의 시작 칸.</summary>
    private void ShowOptions()
    {
        var d = Current;
        _options.SuspendLayout();
        _options.Controls.Clear();
        _inputs.Controls.Clear();
        if (d is not null)
        {
            if (d.UsesDate) _options.Controls.AddRange(new Control[] { Caption(d.DateTitle), _made });
            foreach (var name in d.InputNames())
            {
                if (!_inputBoxes.TryGetValue(name, out var box))
                {
                    // A box's first text comes from the setting "labelq.input." plus its name.
                    // Each change writes the trimmed text back, so the values carry over to later
                    // sessions.
                    box = new TextBox { Width = 110, Text = _db.GetSetting("labelq.input." + name, "") };
                    box.TextChanged += (_, _) => { _db.SaveSetting("labelq.input." + name, box.Text.Trim()); UpdatePreview(); };
                    _inputBoxes[name] = box;
                }
                _inputs.Controls.AddRange(new Control[] { Caption(name), box });
            }
            if (_inputs.Controls.Count > 0) _options.Controls.Add(_inputs);
            if (d.UsesTrace) _options.Controls.AddRange(new Control[] { Caption("이력번호"), _trace });
            if (d.UsesPartner) _options.Controls.AddRange(new Control[] { Caption("받는 곳"), _to });
            if (d.Sheet)
            {
                // The skip count is capped at one less than the cells per page. For example, 24
                // cells allow skipping 0–23, so at least one cell is always left to print on.
                _skip.Maximum = Math.Max(0, d.PerPage - 1);
                _options.Controls.AddRange(new Control[] { Caption("시작 칸(건너뛸 칸 수)"), _skip });
            }
        }
        _options.ResumeLayout();
        // The count is redone here because the new design's per-page size and skip cap change the
        // number of sheets.
        UpdateCount();
    }

    private void Search()
    {
        var q = _search.Text.Trim();
        _found.Items.Clear();
        if (q.Length == 0) { _found.Visible = false; return; }
        // The active product list is loaded once, on the first non-empty search, and reused after
        // that. Products added later are not seen until the panel is recreated.
        if (_all.Count == 0) _all = _db.GetProducts("").Where(p => p.IsActive).ToList();
        // Matches name or code without regard to case, and shows at most 30 hits.
        foreach (var p in _all.Where(p => p.Name.Contains(q, StringComparison.OrdinalIgnoreCase) || p.Code.Contains(q, StringComparison.OrdinalIgnoreCase)).Take(30))
            _found.Items.Add(new FoundItem(p));
        _found.Visible = _found.Items.Count > 0;
    }

    private sealed record FoundItem(Product Product)
    {
        public override string ToString() => Product.Spec.Length > 0 ? $"{Product.Name} {Product.Spec}" : Product.Name;
    }

    private void AddFound(int index)
    {
        if (_found.Items[index] is not FoundItem f) return;
        AddRow(f.Product, 1m);
        _search.Clear();
        // The cursor moves to the new row's copy count so the number can be typed straight away.
        _grid.CurrentCell = _grid.Rows[^1].Cells["Qty"];
        UpdateCount();
    }

    private void AddRow(Product p, decimal qty)
    {
        // Price discounts are only looked up when there is a positive default price.
        var (price, applied) = p.DefaultSalePrice > 0 ? PriceDiscounts.Apply(_db, DateTime.Today, 0, p, p.DefaultSalePrice) : (p.DefaultSalePrice, null);
        // The copy count is rounded up to a whole number, so 2.3 becomes "3".
        int r = _grid.Rows.Add(p.Name, p.Spec, p.DefaultSalePrice, Math.Ceiling(qty).ToString("0", CultureInfo.InvariantCulture),
            applied is not null && price < p.DefaultSalePrice ? price : null);
        _grid.Rows[r].Tag = p;
    }

    private static int Qty(DataGridViewRow row) =>
        int.TryParse(Convert.ToString(row.Cells["Qty"].Value, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? Math.Max(0, n) : 0;

    /// <summary>줄 하나의 라벨 값 — 바코드는 품목의 첫 바코드, 라벨 정보는 항목마다 기본(없으면 첫) 값.</summary>
    internal LabelQuickValues ValuesFor(DataGridViewRow row, IReadOnlyDictionary<long, List<LabelInfoValue>>? infos = null)
    {
        // Only rows tagged with a Product reach this method. Callers filter out other rows first.
        var p = (Product)row.Tag!;
        var barcode = p.Id > 0 ? _db.GetProductBarcodes(p.Id).Select(b => b.Barcode).FirstOrDefault() ?? "" : "";
        // Labels() passes info already loaded in one batch for all rows. The preview passes
        // nothing, so info is read from the database for this product alone.
        var info = (infos is not null ? infos.GetValueOrDefault(p.Id) : p.Id > 0 ? _db.GetLabelInfo(p.Id) : null) ?? new List<LabelInfoValue>();
        // The "@양식" entry is skipped. For each remaining field, the value marked default is used,
        // otherwise the first one.
        var picked = info.Where(v => v.Field != "@양식").GroupBy(v => v.Field, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => (g.FirstOrDefault(v => v.IsDefault) ?? g.First()).Value, StringComparer.Ordinal);
        // The discount is read using the current culture, because the cell shows it formatted with
        // group separators. Only a positive amount counts.
        decimal? discount = row.Cells["Discount"].Value is { } dv && decimal.TryParse(Convert.ToString(dv, CultureInfo.CurrentCulture), NumberStyles.Number, CultureInfo.CurrentCulture, out var dp) && dp > 0 ? dp : null;
        var to = _to.SelectedIndex > 0 ? _partners[_to.SelectedIndex - 1] : null;
        // The date, input boxes, company, trace number and recipient are the same for every row.
        // Only the product, barcode, info and discount differ.
        return new LabelQuickValues(p, barcode, _made.Value.Date,
            _inputBoxes.ToDictionary(kv => kv.Key, kv => kv.Value.Text.Trim(), StringComparer.Ordinal),
            _company, discount, _trace.Text.Trim(), picked, to);
    }

    /// <summary>인쇄할 라벨 목록 — 줄마다 장 수만큼.</summary>
    internal List<LabelQuickValues> Labels()
    {
        // EndEdit commits a copy count still being typed, so it is included.
        _grid.EndEdit();
        var rows = _grid.Rows.Cast<DataGridViewRow>().Where(r => r.Tag is Product && Qty(r) > 0).ToList();
        var infos = _db.GetLabelInfo(rows.Select(r => ((Product)r.Tag!).Id));
        var labels = new List<LabelQuickValues>();
        foreach (var r in rows)
        {
            var v = ValuesFor(r, infos);
            // The same values object is added once per copy. For example, 3 copies add three
            // references to it.
            labels.AddRange(Enumerable.Repeat(v, Qty(r)));
        }
        return labels;
    }

    private void UpdateCount()
    {
        var d = Current;
        int n = _grid.Rows.Cast<DataGridViewRow>().Where(r => r.Tag is Product).Sum(Qty);
        // The sheet count includes the skipped cells. The text is blank when no design is
        // selected.
        _count.Text = d is null ? "" : $"라벨 {n:#,0}장 · 종이 {LabelQuick.PageCount(d, n, (int)_skip.Value):#,0}장";
    }

    private void UpdatePreview()
    {
        var d = Current;
        if (d is null) return;
        // With no current row, the first row is previewed. If there are no product rows, the
        // design's sample values are shown and the note says so.
        var row = _grid.CurrentRow ?? (_grid.Rows.Count > 0 ? _grid.Rows[0] : null);
        var v = row?.Tag is Product ? ValuesFor(row) : LabelQuick.Sample(d, _company);
        var old = _preview.Image;
        _preview.Image = LabelQuick.Preview(d, v, 8f);
        _preview.Note = $"{d.Name} · {d.WidthMm:0.#}×{d.HeightMm:0.#}mm" + (row?.Tag is Product ? "" : " · 보기 값");
        // The old image is disposed only after the new one is assigned, so the preview box never
        // holds a disposed image.
        old?.Dispose();
        _preview.Invalidate();
    }

    /// <summary>양식의 프린터로 인쇄한다(preview면 인쇄 미리 보기 창).</summary>
    private void Print(bool preview)
    {
        var d = Current;
        if (d is null) return;
        var labels = Labels();
        if (labels.Count == 0) { MessageBox.Show(FindForm(), "장 수를 적은 품목이 없습니다.", "라벨 출력"); return; }
        // The skip count is read at print time, so the first page starts that many cells in.
        using var doc = LabelQuick.CreateDocument(d, labels, (int)_skip.Value);
        try
        {
            if (preview)
            {
                using var dlg = new PrintPreviewDialog { Document = doc, Width = 900, Height = 700 };
                PrintSupport.MendPreviewPrint(dlg);
                dlg.ShowDialog(FindForm());
                return;
            }
            // StandardPrintController prints without the default printing-progress dialog.
            doc.PrintController = new StandardPrintController();
            doc.Print();
            MessageBox.Show(FindForm(), $"라벨 {labels.Count:#,0}장을 보냈습니다.", "라벨 출력");
        }
        catch (Exception ex) when (ex is InvalidPrinterException or Win32Exception or InvalidOperationException)
        {
            MessageBox.Show(FindForm(), "인쇄하지 못했습니다: " + ex.Message + "\n양식 편집에서 프린터를 확인해 주세요.", "라벨 출력");
        }
    }
}
