/*
 * Builds a form that edits one PriceDiscounts.Discount, either new or existing. The constructor
 * lays out labelled rows through the local Field helper and fills each control from the given
 * discount or from defaults. It then wires both scope combos to SyncVisible, so only the picker
 * for the chosen scope is shown. Combo indexes are cast straight to and from the Scope, ItemScope
 * and Kind enums, so the order of the combo items must match the enum values. Save runs TryAccept,
 * which parses and validates the input, builds Result and only then sets DialogResult.OK. Cancel
 * closes the form without setting Result.
 */
namespace JalvaTec;

using System.Globalization;

/// <summary>
/// 할인 하나의 편집 창(새로/ 고쳐). 거래처 범위 = 전체 / 등급 / 직접 체크,
/// 품목 = 전체 / 분류 / 체크, 값 = % 또는 금액 또는 지정 가격, 10원·100원 단위 내림 선택.
/// </summary>
internal sealed class DiscountEditDialog : Form
{
    private readonly AppDb _db;
    /// <summary>
    /// Keeps the incoming Id when it is non-empty. Otherwise it is the first 12 hex characters of a
    /// new GUID, since the "N" format gives 32 digits with no dashes.
    /// </summary>
    private readonly string _id;
    /// <summary>
    /// Carried through unchanged, so an edited discount keeps its original creation time.
    /// </summary>
    private readonly DateTime _created;
    private readonly TextBox _name;
    private readonly DateTimePicker _from, _to;
    private readonly ComboBox _pScope, _iScope, _how, _round;
    private readonly CheckBox[] _tiers;
    private readonly FlowLayoutPanel _tierRow;
    private readonly PickList _partners, _categories;
    private readonly DiscountProductGrid _products;
    private readonly TextBox _value, _memo;
    private readonly CheckBox _useMemo;

    /// <summary>저장을 눌러 닫혔을 때만. 거래처는 현재 스냅숏, 품목은 체크한 품목의 ID.</summary>
    internal PriceDiscounts.Discount? Result { get; private set; }

    internal DiscountEditDialog(AppDb db, PriceDiscounts.Discount? d)
    {
        _db = db;
        _id = d?.Id is { Length: > 0 } x ? x : Guid.NewGuid().ToString("N")[..12];
        _created = d?.Created ?? DateTime.Now;
        Text = d == null || d.Id.Length == 0 ? "새 할인" : $"할인 수정 — {d.Name}";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(1040, 800);
        MinimumSize = new Size(820, 600);
        Font = UiHelpers.BaseFont;
        BackColor = Color.White;

        // Only active store partners are listed. Each key is the partner id formatted with the
        // invariant culture, so TryAccept can read it back with long.Parse.
        _partners = new PickList(db.GetPartners(PartnerKind.Store, "")
            .Where(p => p.IsActive).Select(p => (p.Id.ToString(CultureInfo.InvariantCulture), p.Name)));
        List<Product> products = db.GetProducts("").Where(p => p.IsActive).ToList();
        _products = new DiscountProductGrid(db) { Dock = DockStyle.Fill, Margin = Padding.Empty };
        // Categories are the distinct non-empty ones among active products, sorted. Each category
        // serves as both key and label.
        _categories = new PickList(products.Select(p => p.Category).Where(c => c.Length > 0)
            .Distinct().OrderBy(c => c).Select(c => (c, c)));

        TableLayoutPanel root = new() { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(12) };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        _name = new TextBox { Width = 300 };
        Field("할인 이름", _name);
        _from = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd", Width = 120 };
        _to = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd", Width = 120 };
        FlowLayoutPanel dateFlow = new() { AutoSize = true, WrapContents = false };
        dateFlow.Controls.AddRange(new Control[] { _from, new Label { Text = "~", AutoSize = true, Margin = new Padding(4, 6, 4, 0) }, _to });
        Field("기간", dateFlow);

        _pScope = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 170 };
        _pScope.Items.AddRange(new object[] { "모든 거래처", "등급(A·B·C)으로", "선택 거래처만" });
        _tiers = new[]
        {
            new CheckBox { Text = "A", AutoSize = true }, new CheckBox { Text = "B", AutoSize = true }, new CheckBox { Text = "C", AutoSize = true },
        };
        _tierRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        _tierRow.Controls.AddRange(_tiers);
        FlowLayoutPanel partFlow = new() { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        _partners.Size = new Size(560, 140);
        partFlow.Controls.AddRange(new Control[] { _pScope, _tierRow, _partners });
        Field("거래처", partFlow);

        _iScope = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 170 };
        _iScope.Items.AddRange(new object[] { "모든 품목", "분류로", "선택 품목만" });
        TableLayoutPanel itemFlow = new() { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 3, Margin = Padding.Empty };
        itemFlow.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        itemFlow.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        itemFlow.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        _categories.Size = new Size(560, 110);
        itemFlow.Controls.Add(_iScope, 0, 0);
        itemFlow.Controls.Add(_categories, 0, 1);
        itemFlow.Controls.Add(_products, 0, 2);
        // A height of -1 gives this row the percent style, so the product grid takes up the
        // leftover vertical space.
        Field("품목", itemFlow, height: -1);

        _how = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 130 };
        _how.Items.AddRange(new object[] { "% 할인", "원 할인", "이 가격으로" });
        _value = new TextBox { Width = 90, TextAlign = HorizontalAlignment.Right };
        _round = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 130 };
        _round.Items.AddRange(new object[] { "끝수 그대로", "10원 단위 내림", "100원 단위 내림" });
        FlowLayoutPanel valFlow = new() { AutoSize = true, WrapContents = false };
        valFlow.Controls.AddRange(new Control[] { _how, _value, _round });
        Field("할인", valFlow);

        _memo = new TextBox { Width = 300, PlaceholderText = "비우면 '행사 10% 할인(~11/15)'처럼" };
        _useMemo = new CheckBox { Text = "매출 행 메모(명세서 비고)에 입력", AutoSize = true, Checked = true, Margin = new Padding(8, 5, 0, 0) };
        FlowLayoutPanel memoFlow = new() { AutoSize = true, WrapContents = false };
        memoFlow.Controls.AddRange(new Control[] { _memo, _useMemo });
        Field("메모", memoFlow);

        // --- 채움 ---
        _name.Text = d?.Name ?? "";
        _from.Value = d?.From ?? DateTime.Today;
        _to.Value = d?.To ?? DateTime.Today.AddDays(6);
        // The enum value is used directly as the combo index. A new discount defaults to all
        // partners but to picked products.
        _pScope.SelectedIndex = (int?)d?.PartnerScope ?? (int)PriceDiscounts.Scope.All;
        // Tiers are stored as 1 to 3, so checkbox t maps to tier t+1: index 0 (A) is tier 1.
        for (int t = 0; t < 3; t++) _tiers[t].Checked = d?.Tiers.Contains(t + 1) ?? false;
        _partners.SetChecked(d?.PartnerIds.Select(x => x.ToString(CultureInfo.InvariantCulture)) ?? Array.Empty<string>());
        _iScope.SelectedIndex = (int?)d?.ProductScope ?? (int)PriceDiscounts.ItemScope.Picked;
        _categories.SetChecked(d?.Categories ?? new List<string>());
        _products.SetChecked(d?.ProductIds ?? new List<long>());
        _how.SelectedIndex = (int?)d?.How ?? (int)PriceDiscounts.Kind.Percent;
        _value.Text = d?.Value is { } vv ? vv.ToString("0.##", CultureInfo.InvariantCulture) : "";
        _round.SelectedIndex = d?.RoundDown switch { 10 => 1, 100 => 2, _ => 0 };
        _memo.Text = d?.Memo ?? "";
        // NoMemo is stored inverted: the box is checked unless NoMemo is true.
        _useMemo.Checked = d?.NoMemo != true;
        _pScope.SelectedIndexChanged += (_, _) => SyncVisible();
        _iScope.SelectedIndexChanged += (_, _) => SyncVisible();
        // Run once after the combos are filled, so the first visibility matches the loaded scopes.
        SyncVisible();

        FlowLayoutPanel btns = new() { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft,
            Padding = new Padding(12, 6, 12, 10) };
        // Save does not set DialogResult itself. TryAccept sets it only when validation passes, so
        // invalid input leaves the dialog open.
        Button ok = UiHelpers.PrimaryButton("저장"); ok.Click += (_, _) => TryAccept();
        Button cancel = UiHelpers.OutlineButton("취소"); cancel.DialogResult = DialogResult.Cancel;
        btns.Controls.AddRange(new Control[] { ok, cancel });
        CancelButton = cancel;
        Controls.Add(root);
        Controls.Add(btns);

        // Field는 라벨과 입력칸을 한 줄에 넣는다 — 레이아웃을 한 군데에서
        void Field(string label, Control c, float height = 0f)
        {
            // A negative height gives a percent row that fills the leftover space, a positive one
            // a fixed height, and zero an auto-size row. Each call adds the label and then the
            // control, so with two columns they share one row and the call order sets the row
            // order.
            root.RowStyles.Add(height < 0 ? new RowStyle(SizeType.Percent, 100) : height > 0 ? new RowStyle(SizeType.Absolute, height)
                : new RowStyle(SizeType.AutoSize));
            root.Controls.Add(new Label { Text = label, AutoSize = true, Margin = new Padding(0, 7, 6, 0), Font = UiHelpers.HeaderFont });
            root.Controls.Add(c);
        }
    }

    private void SyncVisible()
    {
        // Shows only the picker that matches the selected scope. This relies on combo indexes
        // matching the Scope and ItemScope values.
        _tierRow.Visible = _pScope.SelectedIndex == (int)PriceDiscounts.Scope.Grade;
        _partners.Visible = _pScope.SelectedIndex == (int)PriceDiscounts.Scope.Picked;
        _categories.Visible = _iScope.SelectedIndex == (int)PriceDiscounts.ItemScope.Category;
        _products.Visible = _iScope.SelectedIndex == (int)PriceDiscounts.ItemScope.Picked;
    }

    private void TryAccept()
    {
        // Each character goes through UiHelpers.ToAsciiDigit, and commas, "%" and "원" are stripped
        // before parsing with the invariant culture. For example "1,500원" parses as 1500.
        // Unparseable text becomes 0, which the checks below reject.
        decimal val = decimal.TryParse(new string(_value.Text.Select(UiHelpers.ToAsciiDigit).ToArray()).Replace(",", "").Replace("%", "").Replace("원", "").Trim(),
            NumberStyles.Number, CultureInfo.InvariantCulture, out decimal vv) ? vv : 0m;
        List<int> tiers = Enumerable.Range(1, 3).Where(t => _tiers[t - 1].Checked).ToList();
        List<long> partnerIds = _partners.Checked.Select(long.Parse).ToList();
        List<long> productIds = _products.Checked.ToList();
        // The first failing check supplies the message. A percent must lie strictly between 0 and
        // 100, and an amount or price between 0 (exclusive) and 999,999,999.
        string? err = _name.Text.Trim().Length == 0 ? "할인 이름을 입력해 주세요(예: 김장철 배추 할인)."
            : _to.Value.Date < _from.Value.Date ? "종료일이 시작일보다 빠릅니다."
            : _pScope.SelectedIndex == (int)PriceDiscounts.Scope.Grade && tiers.Count == 0 ? "할인할 등급(A·B·C)을 하나 이상 고르세요."
            : _pScope.SelectedIndex == (int)PriceDiscounts.Scope.Picked && partnerIds.Count == 0 ? "할인할 거래처를 하나 이상 체크하세요."
            : _iScope.SelectedIndex == (int)PriceDiscounts.ItemScope.Category && _categories.Checked.Count == 0 ? "할인할 분류를 하나 이상 체크하세요."
            : _iScope.SelectedIndex == (int)PriceDiscounts.ItemScope.Picked && productIds.Count == 0 ? "할인할 품목을 하나 이상 체크하세요."
            : _how.SelectedIndex == 0 && (val is <= 0 or >= 100) ? "할인율은 0보다 크고 100보다 작게 입력해 주세요(예: 10)."
            : _how.SelectedIndex != 0 && val is <= 0 or > 999999999 ? "금액을 입력해 주세요." : null;
        if (err != null) { MessageBox.Show(this, err, Text); return; }
        // Tier, partner, category and product lists are all saved as they stand, including those
        // for scopes that are not selected.
        Result = new PriceDiscounts.Discount(
            _id, _name.Text.Trim(), _from.Value.Date, _to.Value.Date,
            (PriceDiscounts.Scope)_pScope.SelectedIndex, tiers, partnerIds,
            (PriceDiscounts.ItemScope)_iScope.SelectedIndex, _categories.Checked.ToList(), productIds,
            (PriceDiscounts.Kind)_how.SelectedIndex, val, _round.SelectedIndex switch { 1 => 10, 2 => 100, _ => 0 },
            false, _created, _memo.Text.Trim(), !_useMemo.Checked);
        DialogResult = DialogResult.OK;
    }
}
