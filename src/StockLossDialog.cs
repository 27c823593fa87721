/*
 * Records discarded stock as a negative stock adjustment. The user picks an active product, a
 * positive quantity, a reason, a date and a memo. SaveLoss writes one adjustment whose reason is
 * ReasonPrefix plus the chosen reason, then sets Saved to the product id and the positive
 * quantity. For an imported product covered by FishTrace, a notice reminds the user to report the
 * loss on the traceability site. Tell keeps the last message in LastNotice and shows it unless
 * tests suppress it.
 */
using System.Globalization;

namespace JalvaTec;

/// <summary>[🗑 폐기·로스 등록] — 상해서 버린 물건을 사유와 함께 재고에서 뺀다(재고 조정, 사유 '폐기·로스: …').
/// 수입 수산물 유통이력 대상 품목이면 사이트 손실신고가 따로 필요하다고 알린다.</summary>
internal sealed class StockLossDialog : FitDialogForm
{
    public const string ReasonPrefix = "폐기·로스: ";
    internal static readonly string[] Reasons = { "부패", "파손", "유통기한 지남", "시식·견본", "기타" };
    internal static bool SuppressMessagesForTest;

    private readonly AppDb _db;
    private readonly List<Product> _products;
    private readonly ComboBox _product = new() { Width = 360, DropDownStyle = ComboBoxStyle.DropDown, AutoCompleteMode = AutoCompleteMode.SuggestAppend, AutoCompleteSource = AutoCompleteSource.ListItems };
    private readonly NumericUpDown _qty = new() { Minimum = 0, Maximum = 1_000_000, DecimalPlaces = 2, Width = 110, TextAlign = HorizontalAlignment.Right };
    private readonly ComboBox _reason = new() { Width = 160, DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly DateTimePicker _date = new() { Format = DateTimePickerFormat.Short, Width = 130, Value = DateTime.Today };
    private readonly TextBox _memo = new() { Width = 360 };
    private readonly Label _unit = new() { AutoSize = true, Margin = new Padding(4, 7, 0, 0) };

    /// <summary>저장한 뒤: 품목 id와 뺀 수량(양수). 알림 문구가 있으면 LastNotice.</summary>
    internal (long ProductId, decimal Qty)? Saved { get; private set; }
    internal string LastNotice { get; private set; } = "";

    public StockLossDialog(AppDb db)
    {
        _db = db;
        // The sorted list keeps the same order as the combo items, so a combo index maps straight
        // to a product.
        _products = db.GetProducts("").Where(p => p.IsActive).OrderBy(p => p.Name, StringComparer.CurrentCulture).ToList();
        Text = "폐기·로스 등록";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(520, 300);
        MinimizeBox = false;
        ShowInTaskbar = false;
        Font = UiHelpers.BaseFont;
        _product.Items.AddRange(_products.Select(Display).Cast<object>().ToArray());
        _product.SelectedIndexChanged += (_, _) => _unit.Text = Picked()?.Unit ?? "";
        _reason.Items.AddRange(Reasons.Cast<object>().ToArray());
        _reason.SelectedIndex = 0;
        var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(14, 12, 14, 4) };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        void Row(string label, Control c)
        {
            grid.Controls.Add(new Label { Text = label, AutoSize = true, Margin = new Padding(0, 8, 0, 0) });
            grid.Controls.Add(c);
        }
        var qtyRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        qtyRow.Controls.AddRange(new Control[] { _qty, _unit });
        Row("품목", _product);
        Row("버린 수량", qtyRow);
        Row("사유", _reason);
        Row("날짜", _date);
        Row("메모", _memo);
        var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 52, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(8, 8, 8, 6) };
        var cancel = UiHelpers.OutlineButton("취소");
        var save = UiHelpers.PrimaryButton("재고에서 빼기");
        cancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        save.Click += (_, _) => { if (SaveLoss()) { DialogResult = DialogResult.OK; Close(); } };
        bottom.Controls.Add(cancel);
        bottom.Controls.Add(save);
        Controls.Add(grid);
        Controls.Add(bottom);
        CancelButton = cancel;
    }

    private static string Display(Product p) => p.Spec.Length > 0 ? $"{p.Name} {p.Spec}" : p.Name;

    /// <summary>
    /// With no list selection, the typed text is matched exactly, after trimming, against each
    /// product's display string. "당근 1kg" finds the product named 당근 with spec 1kg, and the first
    /// match wins.
    /// </summary>
    private Product? Picked() =>
        _product.SelectedIndex >= 0 ? _products[_product.SelectedIndex]
        : _products.FirstOrDefault(p => Display(p) == _product.Text.Trim());

    internal void SetForTest(string product, decimal qty, int reason)
    {
        _product.Text = product;
        _product.SelectedIndex = _product.Items.IndexOf(product);
        _qty.Value = qty;
        _reason.SelectedIndex = reason;
    }

    /// <summary>검사 후 재고 조정 한 줄(−수량)을 남긴다. 품목·수량이 없으면 알리고 false.</summary>
    internal bool SaveLoss()
    {
        var product = Picked();
        if (product is null) { Tell("품목을 고르세요."); return false; }
        // The quantity box's minimum is 0, so only zero reaches this check.
        if (_qty.Value <= 0) { Tell("버린 수량을 넣으세요."); return false; }
        // Falls back to the last reason when nothing is selected; the constructor preselects the
        // first.
        var reason = ReasonPrefix + (_reason.SelectedItem as string ?? Reasons[^1]);
        // The quantity is negated so the adjustment lowers stock. For example, 2.5 discarded
        // writes -2.5 for that product on the chosen date.
        _db.SaveStockAdjustments(new[] { (product.Id, -_qty.Value) }, _date.Value.Date, reason, _memo.Text.Trim());
        Saved = (product.Id, _qty.Value);
        // The notice appears only when FishTrace is on for this database, the name matches a
        // traced item and the origin counts as imported. The save has already happened either way,
        // so SaveLoss still returns true.
        if (FishTrace.IsEnabled(_db) && FishTrace.Match(product.Name, out _) is not null && FishTrace.IsImported(product.Origin))
            Tell($"[{product.Name}]은(는) 수입 수산물 유통이력 대상입니다.\n재고에서는 뺐지만, 유통이력 사이트에 손실신고를 따로 해 주세요.");
        return true;
    }

    private void Tell(string text)
    {
        LastNotice = text;
        if (!SuppressMessagesForTest) MessageBox.Show(this, text, Text);
    }
}
