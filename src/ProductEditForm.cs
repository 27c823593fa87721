/*
 * Shows a modal editor for one product. It fills a four-column layout from the passed Product and,
 * when a database is given, from stored fix flags, margin rates, tier prices, recent prices and
 * linked barcodes. Save checks the input and builds Value and Pricing. Apart from remembering new
 * origin and unit options, it writes nothing; it sets DialogResult to OK. The caller stores Value,
 * then calls ApplyPricing with the saved id to persist tiers and pricing choices. Barcode and
 * split buttons write to the database at once, while the dialog is still open. Enter walks a fixed
 * field order and F5 saves.
 */
using System.Drawing;
using System.Globalization;
using System.Text.RegularExpressions;

namespace JalvaTec;

internal sealed class ProductEditForm : FitDialogForm
{
    /// <summary>
    /// Null when the dialog was opened without a database; barcode, split and tier loading only run
    /// when it is set and the product already has an id.
    /// </summary>
    private readonly AppDb _db;
    /// <summary>
    /// Zero for a product not yet saved; such a product gets no split row, no barcode editing and
    /// no stored pricing or tiers.
    /// </summary>
    private readonly long _id;
    private readonly TextBox _code, _name;
    private readonly ComboBox _category;
    /* 품목그룹 = 규격·등급이 다른 변형을 묶는 기준(예: '당근 1kg'·'당근 500g'). 비우면 품목명이 그룹이 된다. */
    private readonly ComboBox _standard;
    /* 원산지는 고정 목록이 아니라 여기서 고르거나 직접 적을 수 있다 */
    private readonly ComboBox _origin;
    private readonly TextBox _spec;
    /* 등급 — 품목명에 넣지 않고 따로 적는 칸. */
    private readonly TextBox _grade;
    private readonly ComboBox _unit;
    /* 설정에 적어 둔 원산지·단위 목록(줄마다 한 가지). 품목에 처음 적은 값도 여기에 저장해 다음에 고를 수 있게 한다. */
    internal const string OriginListKey = "product.origin_options";
    internal const string UnitListKey = "product.unit_options";
    /* 내용량: 규격에서 기준단위(kg·개·L) 기준 수량을 잡아 그룹환산에 쓴다. */
    private readonly NumericUpDown _nominalQuantity;
    /// <summary>
    /// Offers kg, 개 and L; Save insists this normalizes to a base unit whenever the group
    /// conversion quantity is above zero.
    /// </summary>
    private readonly ComboBox _baseUnit;
    private readonly CheckBox _taxable;
    private readonly NumericUpDown _purchase, _sale;
    private readonly CheckBox _fixPurchase, _fixSale;
    private readonly Label _recentPurchase, _recentSale;
    private readonly TextBox _targetRate, _minimumRate;
    /// <summary>
    /// Test switches: the first hides the zero-price notice, the second answers the spec/unit
    /// question in place of a message box, the third counts how often that question came up.
    /// </summary>
    internal static bool SuppressPricingNoticeForTest;
    internal static DialogResult? SpecWarningAnswerForTest;
    internal static int SpecWarningCountForTest;
    private readonly TextBox _splitSpec;
    private readonly ComboBox _splitUnit;
    /// <summary>
    /// When set, CreateSplit uses it as the Yes/No answer and also suppresses all of its message
    /// boxes.
    /// </summary>
    internal static Func<string, bool>? SplitConfirmForTest;
    /// <summary>
    /// One box per price tier; index i is tier i + 1 in PriceTiers.
    /// </summary>
    private readonly NumericUpDown[] _tiers;
    /// <summary>
    /// Snapshot of the tier boxes taken in Save, so ApplyPricing stores what was on screen at save
    /// time even if called later.
    /// </summary>
    private decimal[] _tierValues;
    /// <summary>
    /// Fields that Enter steps through, in this order; tier, barcode and split fields are
    /// deliberately outside it.
    /// </summary>
    private Control[] _enterOrder;
    /// <summary>
    /// Category, origin and unit combos whose list Enter has already opened once, so the next Enter
    /// moves on instead of reopening.
    /// </summary>
    private readonly HashSet<ComboBox> _comboOpened;
    /// <summary>
    /// Combos the user has typed into; Enter skips auto-opening their list because the value was
    /// already chosen by typing.
    /// </summary>
    private readonly HashSet<ComboBox> _comboTyped;
    private readonly TextBox _barcodeIn;
    private readonly NumericUpDown _barcodePack;
    private readonly ComboBox _barcodeList;
    /// <summary>
    /// When set, replaces the shared-barcode question in AddBarcode and receives the other
    /// products' names.
    /// </summary>
    internal static Func<string, bool>? ShareBarcodeForTest;
    /// <summary>
    /// Set only by a successful Save; reading it before then gives null despite the non-null type.
    /// </summary>
    public Product Value { get; private set; } = null!;
    public ProductPricingChoice Pricing { get; private set; } = null!;

    /// <summary>
    /// product: 고칠 품목(Id 0이면 새 품목, 넘겨준 값으로 칸을 채운다). db가 없으면 목록·바코드·최근 단가 없이 값만 고친다.
    /// groups: 품목그룹 추천에 쓸 그룹 이름(null이면 장부의 품목그룹).
    /// </summary>
    public ProductEditForm(Product product, AppDb? db, IReadOnlyList<string>? groups = null)
    {
        _db = db;
        _id = product.Id;
        Text = product.Id > 0 ? "품목 수정 — " + product.Name : "품목 등록";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(760, 700);
        MinimizeBox = false;
        ShowInTaskbar = false;
        Font = UiHelpers.BaseFont;
        KeyPreview = true;
        // Products are read once; the list feeds category choices and, when groups is null, the
        // group suggestions. Without a database it is empty.
        var all = db?.GetProducts("") ?? new List<Product>();
        // Default groups are the distinct trimmed non-empty group names, compared ordinally, so
        // names differing only in case stay separate.
        groups ??= all.Select(p => p.StandardName.Trim()).Where(g => g.Length > 0).Distinct(StringComparer.Ordinal).ToList();

        _code = new TextBox { Text = product.Code };
        _name = new TextBox { Text = product.Name };
        _category = new ComboBox { Text = product.Category };
        // Categories come from existing products, deduplicated ordinally and sorted by
        // current-culture rules.
        _category.Items.AddRange(all.Select(p => p.Category.Trim()).Where(c => c.Length > 0).Distinct(StringComparer.Ordinal).OrderBy(c => c, StringComparer.CurrentCulture).Cast<object>().ToArray());
        _standard = new ComboBox { Text = product.StandardName };
        _standard.Items.AddRange(groups.OrderBy(g => g, StringComparer.CurrentCulture).Cast<object>().ToArray());
        _origin = new ComboBox { Text = product.Origin };
        _origin.Items.AddRange(OptionList(db, OriginListKey, DefaultOrigins));
        _spec = new TextBox { Text = product.Spec };
        _grade = new TextBox { Text = product.Grade };
        _unit = new ComboBox { Text = product.Unit };
        _unit.Items.AddRange(OptionList(db, UnitListKey, DefaultUnits));
        // Clamped to 0 to 1,000,000 because assigning a NumericUpDown value outside its
        // Minimum/Maximum throws.
        _nominalQuantity = new NumericUpDown { Maximum = 1_000_000m, DecimalPlaces = 3, Value = Math.Max(0m, Math.Min(1_000_000m, product.NominalQuantityInBase)) };
        _baseUnit = new ComboBox { Text = product.BaseUnit };
        _baseUnit.Items.AddRange(new object[] { "kg", "개", "L" });
        _taxable = new CheckBox { Text = "과세 품목(부가세 10%)", Checked = product.IsTaxable, AutoSize = true };
        _purchase = new NumericUpDown { Maximum = 999_999_999m, DecimalPlaces = 2, Width = 140, ThousandsSeparator = true, Value = Math.Max(0m, product.DefaultPurchasePrice) };
        _sale = new NumericUpDown { Maximum = 999_999_999m, DecimalPlaces = 2, Width = 140, ThousandsSeparator = true, Value = Math.Max(0m, product.DefaultSalePrice) };
        _fixPurchase = new CheckBox { Text = "매입가 고정", AutoSize = true, Margin = new Padding(10, 6, 0, 0) };
        _fixSale = new CheckBox { Text = "판매가 고정", AutoSize = true, Margin = new Padding(10, 6, 0, 0) };
        _recentPurchase = new Label { AutoSize = true, Margin = new Padding(10, 8, 0, 0), ForeColor = UiTheme.TextMuted };
        _recentSale = new Label { AutoSize = true, Margin = new Padding(10, 8, 0, 0), ForeColor = UiTheme.TextMuted };
        _targetRate = new TextBox();
        _minimumRate = new TextBox();
        _splitSpec = new TextBox { Width = 100 };
        _splitUnit = new ComboBox { Width = 90 };
        // No DecimalPlaces, so tier prices are whole numbers.
        _tiers = Enumerable.Range(0, PriceTiers.Count).Select(_ => new NumericUpDown { Maximum = 999_999_999m, Width = 110, ThousandsSeparator = true }).ToArray();
        _tierValues = new decimal[PriceTiers.Count];
        _comboOpened = new HashSet<ComboBox>();
        _comboTyped = new HashSet<ComboBox>();
        _barcodeIn = new TextBox { Width = 150 };
        _barcodePack = new NumericUpDown { Minimum = 1, Maximum = 9999, Value = 1, Width = 60 };
        _barcodeList = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 170 };
        // TextUpdate is raised by user edits, not by setting Text in code, so only real typing
        // marks a combo as typed.
        foreach (var combo in new[] { _category, _origin, _unit }) combo.TextUpdate += (_, _) => _comboTyped.Add(combo);

        // Fix flags and rates are loaded only for a saved product; new products start unfixed with
        // empty rates, which means "use the global setting".
        if (db is not null && product.Id > 0)
        {
            var pricing = ProductPricing.Load(db, product.Id);
            _fixPurchase.Checked = pricing.FixPurchase;
            _fixSale.Checked = pricing.FixSale;
            // Formatted with "0.##" under invariant culture, e.g. 12.5 shows "12.5" and 25 shows
            // "25", matching how Rate parses the text back.
            _targetRate.Text = pricing.TargetRate?.ToString("0.##", CultureInfo.InvariantCulture) ?? "";
            _minimumRate.Text = pricing.MinimumRate?.ToString("0.##", CultureInfo.InvariantCulture) ?? "";
        }
        // Shows the label, last price and month/day of that price, or the label followed by 없음
        // when no earlier transaction is found.
        _recentPurchase.Text = RecentText(db is null ? null : db.GetItemLastPriceWithDate(product.Id, product.Name, TransactionKind.Purchase), "최근 매입");
        _recentSale.Text = RecentText(db is null ? null : db.GetItemLastPriceWithDate(product.Id, product.Name, TransactionKind.Sale), "최근 매출");
        // 품목그룹이 비어 있으면 품목명을 칠 때 비슷한 그룹을 옅게 권한다.
        _name.Leave += (_, _) =>
        {
            // Fills the group only while it is blank, so a group the user typed or loaded is never
            // overwritten.
            if (_standard.Text.Trim().Length == 0 && SuggestGroup(_name.Text, groups) is { } g) _standard.Text = g;
        };
        _targetRate.PlaceholderText = "비우면 전체 설정";
        _minimumRate.PlaceholderText = "비우면 전체 설정";

        // Four columns: fixed label, flexible field, fixed label, flexible field, with the two
        // fields sharing width equally.
        var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 4, AutoScroll = true, Padding = new Padding(14, 10, 14, 6) };
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 100));
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110));
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        int row = 0;
        AddPairRow(root, ref row, "품목명", _name, "코드", _code);
        AddPairRow(root, ref row, "품목그룹", _standard, "분류", _category);
        AddPairRow(root, ref row, "원산지", _origin, "규격", _spec);
        AddPairRow(root, ref row, "단위", _unit, "등급", _grade);
        AddPairRow(root, ref row, "그룹환산 수량", _nominalQuantity, "기준단위", _baseUnit);
        AddSpanRow(root, ref row, "과세", _taxable);
        AddSpanRow(root, ref row, "매입단가", PriceRow(_purchase, _fixPurchase, _recentPurchase));
        AddSpanRow(root, ref row, "판매단가", PriceRow(_sale, _fixSale, _recentSale));
        AddPairRow(root, ref row, "목표 이익률 %", _targetRate, "최소 이익률 %", _minimumRate);
        AddSpanRow(root, ref row, "단가 등급", TierRow());
        AddSpanRow(root, ref row, "바코드", BarcodeRow());
        // Splitting needs the source product in the database, so the row appears only for saved
        // products.
        if (_id > 0) AddSpanRow(root, ref row, "소분", SplitRow());
        root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 52, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(10, 8, 10, 6) };
        var cancel = UiHelpers.OutlineButton("취소");
        var save = UiHelpers.PrimaryButton("저장 (F5)");
        cancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; Close(); };
        // Save does not call Close; setting DialogResult to OK on a modal form closes it, while a
        // failed check leaves the dialog open.
        save.Click += (_, _) => Save();
        bottom.Controls.Add(cancel);
        bottom.Controls.Add(save);
        Controls.Add(root);
        Controls.Add(bottom);
        // Escape triggers Cancel; there is no AcceptButton, so Enter is handled entirely by
        // ProcessCmdKey.
        CancelButton = cancel;
        _enterOrder = new Control[] { _name, _code, _standard, _category, _origin, _spec, _unit, _grade, _nominalQuantity, _baseUnit, _taxable,
            _purchase, _sale, _targetRate, _minimumRate };
        ActiveControl = _name;
    }
    /// <summary>
    /// Call after the caller has stored Value and knows its id; does nothing unless Save succeeded.
    /// Tiers are written one-based, e.g. _tierValues[0] goes to tier 1.
    /// </summary>
    public void ApplyPricing(AppDb db, long savedId)
    {
        if (savedId <= 0 || DialogResult != DialogResult.OK) return;
        for (int t = 0; t < _tierValues.Length; t++) PriceTiers.Save(db, savedId, t + 1, _tierValues[t]);
        /* 0원은 고정하지 않는다 — 0원은 '단가표를 따른다'이지 '정한 값'이 아니다. */
        if (!ProductPricing.Apply(db, savedId, Pricing, true) && !SuppressPricingNoticeForTest)
            MessageBox.Show("단가가 0원인 칸은 고정하지 않았습니다. 단가를 넣고 다시 고정해 주세요.", "가격 고정");
    }
    /// <summary>
    /// Test accessors for the controls and results; the form itself never reads them.
    /// </summary>
    internal CheckBox FixPurchaseForTest => _fixPurchase;
    internal CheckBox FixSaleForTest => _fixSale;
    internal NumericUpDown PurchaseForTest => _purchase;
    internal NumericUpDown SaleForTest => _sale;
    internal TextBox TargetRateForTest => _targetRate;
    internal TextBox MinimumRateForTest => _minimumRate;
    internal string RecentPurchaseTextForTest => _recentPurchase.Text;
    internal void SaveForTest() => Save();
    internal TextBox NameBoxForTest => _name;
    internal ComboBox StandardBoxForTest => _standard;
    internal ComboBox CategoryBoxForTest => _category;
    internal ComboBox OriginBoxForTest => _origin;
    internal ComboBox UnitBoxForTest => _unit;
    internal TextBox SpecBoxForTest => _spec;
    internal TextBox GradeBoxForTest => _grade;
    internal string StandardTextForTest => _standard.Text;
    /// <summary>
    /// Suggests an existing group in three stages. First comes an exact key match. Next, the
    /// longest group key of at least 4 characters found inside the name's key. Last, the best
    /// LabelOrderParser ratio of at least 0.75 among such groups. Example: "당근 1kg (국내)" keys to
    /// "당근", so only a group keyed exactly "당근" can match. Names whose key is shorter than 2
    /// characters get no suggestion.
    /// </summary>
    internal static string? SuggestGroup(string name, IReadOnlyList<string> groups)
    {
        var key = GroupKey(name);
        if (key.Length < 2) return null;
        var exact = groups.FirstOrDefault(g => GroupKey(g) == key);
        if (exact is not null) return exact;
        var prefix = groups
            .Where(g => GroupKey(g).Length >= 4 && key.Contains(GroupKey(g), StringComparison.Ordinal))
            .OrderByDescending(g => GroupKey(g).Length)
            .FirstOrDefault();
        if (prefix is not null) return prefix;
        return groups.Where(g => GroupKey(g).Length >= 4)
            .Select(g => (g, ratio: LabelOrderParser.Ratio(GroupKey(g), key)))
            .Where(x => x.ratio >= 0.75)
            .OrderByDescending(x => x.ratio)
            .Select(x => x.g)
            .FirstOrDefault();
    }
    /* 기본 목록 + 설정에 저장된 목록(대소문자 무시 중복 제거). */
    private static object[] OptionList(AppDb? db, string key, string[] defaults)
    {
        // Settings hold one option per line; blank lines are dropped and entries trimmed.
        var saved = (db?.GetSetting(key, "") ?? "")
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Defaults come first, so on a case-insensitive duplicate the default's spelling is the
        // one kept.
        return defaults.Concat(saved).Distinct(StringComparer.OrdinalIgnoreCase).Cast<object>().ToArray();
    }
    /// <summary>
    /// Appends a new option to the newline-separated setting. Values are normalized with
    /// TextWidth.Half and trimmed first. Empty values, values over 20 characters, defaults and
    /// already saved values (ignoring case) are skipped. Repeated saves therefore add nothing.
    /// </summary>
    internal static void RememberOption(AppDb db, string key, string[] defaults, string value)
    {
        value = TextWidth.Half(value).Trim();
        if (value.Length == 0 || value.Length > 20 || defaults.Contains(value, StringComparer.OrdinalIgnoreCase)) return;
        var list = db.GetSetting(key, "").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
        if (list.Contains(value, StringComparer.OrdinalIgnoreCase)) return;
        list.Add(value);
        db.SaveSetting(key, string.Join('\n', list));
    }
    /* 소분: 같은 이름·원산지·등급·품목그룹으로 다른 규격의 품목을 만든다. 그룹환산은 규격에서 저절로 잡힌다. */
    internal TextBox SplitSpecForTest => _splitSpec;
    internal ComboBox SplitUnitForTest => _splitUnit;
    internal Product? SplitCreatedForTest { get; private set; }
    internal bool SplitWasNewForTest { get; private set; }
    /// <summary>
    /// The split unit box uses the same option source as the main unit box, so units remembered
    /// earlier appear in both.
    /// </summary>
    private FlowLayoutPanel SplitRow()
    {
        var row = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
        _splitUnit.Items.AddRange(OptionList(_db, UnitListKey, DefaultUnits));
        _splitSpec.Margin = new Padding(0, 3, 6, 0);
        _splitUnit.Margin = new Padding(0, 3, 6, 0);
        row.Controls.Add(new StandardIconLabel { Text = "규격", AutoSize = true, Margin = new Padding(0, 7, 4, 0) });
        row.Controls.Add(_splitSpec);
        row.Controls.Add(new StandardIconLabel { Text = "단위", AutoSize = true, Margin = new Padding(0, 7, 4, 0) });
        row.Controls.Add(_splitUnit);
        var create = UiHelpers.SoftButton("➕ 신규 등록");
        create.Click += (_, _) => CreateSplit();
        row.Controls.Add(create);
        new HelpTip().SetToolTip(row,
            "이 품목과 같은 이름·원산지·등급·품목그룹으로 다른 규격(예: 1kg 봉)의 품목을 만듭니다.\n"
            + "코드는 이 품목 코드 체계를 따라 붙고, 그룹환산은 규격에서 저절로 잡힙니다. 이미 있는 규격이면 새로 만들지 않습니다.");
        return row;
    }
    /// <summary>
    /// Resolves a sibling product that differs only in spec and unit. Name, origin, grade and group
    /// are copied. It works from the stored product, so unsaved edits in this dialog are not used.
    /// </summary>
    internal void CreateSplit()
    {
        if (_db is null || _id <= 0) return;
        var silent = SplitConfirmForTest is not null;   // 시험에서는 알림 창을 띄우지 않는다
        var spec = TextWidth.Half(_splitSpec.Text).Trim();
        var unit = TextWidth.Half(_splitUnit.Text).Trim();
        // The unit is mandatory; focus returns to the unit box even in silent test mode.
        if (unit.Length == 0) { if (!silent) MessageBox.Show(this, "소분할 단위(예: kg·개·봉)를 선택해 주세요.", "소분 만들기"); _splitUnit.Focus(); return; }
        // A missing spec defaults to one of the unit, e.g. unit "kg" gives spec "1kg".
        if (spec.Length == 0) spec = "1" + unit;
        // Here origin is the stored product being split, not the place of production.
        var origin = _db.GetProduct(_id);
        if (origin is null) return;
        // Used only in the question text; it mirrors Save's rule that a blank group falls back to
        // the product name.
        var group = origin.StandardName.Trim().Length > 0 ? origin.StandardName.Trim() : origin.Name;
        var question = $"{origin.Name} {spec} / {unit} 품목을 만들까요?\n(같은 품목그룹 '{group}', 코드는 저절로)";
        if (!(SplitConfirmForTest?.Invoke(question)
              ?? MessageBox.Show(this, question, "소분 만들기", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)) return;
        /* 규격·등급·원산지가 같은 품목이 이미 있으면 새로 만들지 않고 그 품목을 쓴다(MasterEnrichmentService). */
        var products = _db.GetProducts("");
        var result = MasterEnrichmentService.Resolve(
            _db, products, origin.Name, origin.Origin, spec, unit, origin.Grade, 0);
        // Several candidates or no product means nothing is created; the user is only told to
        // check the list.
        if (result.Choices.Count > 0 || result.Product is null)
        {
            /* 후보가 여럿이거나 정하지 못하면 알리기만 하고 만들지 않는다. */
            if (!silent) MessageBox.Show(this, "같은 규격의 품목이 여럿이라 고르지 못했습니다. 품목 목록에서 확인해 주세요.", "소분 만들기");
            return;
        }
        SplitCreatedForTest = result.Product;
        SplitWasNewForTest = result.CreatedVariant;
        // Only a resolved split remembers its unit, so abandoned attempts do not add options.
        RememberOption(_db, UnitListKey, DefaultUnits, unit);
        if (!silent) MessageBox.Show(this,
            result.CreatedVariant ? $"만들었습니다: [{result.Product.Code}] {result.Product.Name} {result.Product.Spec} / {result.Product.Unit}\n(품목 목록에서 확인할 수 있습니다)"
                                  : $"이미 있는 품목입니다: [{result.Product.Code}] {result.Product.Name} {result.Product.Spec} / {result.Product.Unit}",
            "소분 만들기");
        // Only the spec is cleared; the unit stays selected for another split in the same unit.
        _splitSpec.Clear();
    }
    internal NumericUpDown[] TierBoxesForTest => _tiers;
    /// <summary>
    /// Builds one labelled box per tier. Stored values for a saved product are capped at the box
    /// Maximum so loading cannot throw. A tier left at 0 is treated as unused.
    /// </summary>
    private FlowLayoutPanel TierRow()
    {
        var row = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
        for (int i = 0; i < _tiers.Length; i++)
        {
            row.Controls.Add(new StandardIconLabel { Text = $"{i + 1}순위", AutoSize = true,
                Margin = new Padding(i == 0 ? 0 : 8, 7, 4, 0) });
            _tiers[i].Margin = new Padding(0, 3, 0, 0);
            if (_db is not null && _id > 0)
                _tiers[i].Value = Math.Min(_tiers[i].Maximum, PriceTiers.Load(_db, _id, i + 1));
            UiHelpers.SelectAllOnFocus(_tiers[i]);
            row.Controls.Add(_tiers[i]);
        }
        new HelpTip().SetToolTip(row,
            "매출 규모에 따라 거래처마다 다른 매출단가(주로 공산품). 매출처 수정 창의 '단가 등급'(1·2·3순위)에 맞는 값이 매출 입력에 들어갑니다.\n"
            + "비워 두면(0) 그 순위는 안 씁니다. 거래처 가격표에 따로 정한 값이 있으면 그게 먼저입니다.");
        return row;
    }
    /// <summary>
    /// Runs before the focused control sees the key, so F5 saves from any field. Enter is swallowed
    /// only when EnterKey reports it handled it.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        /* F5 = 저장. */
        if (keyData == Keys.F5) { Save(); return true; }
        if (keyData == Keys.Enter && EnterKey()) return true;   /* Enter 한 번 = 다음 칸으로 한 칸 */
        return base.ProcessCmdKey(ref msg, keyData);
    }
    /* 바코드 칸에서 Enter = 바코드 추가. */
    internal bool PressEnterForTest() => EnterKey();
    /// <summary>
    /// Barcodes belong to a product id, so without a database or a saved id the row only shows a
    /// note.
    /// </summary>
    private Control BarcodeRow()
    {
        var row = new FlowLayoutPanel { WrapContents = false, AutoSize = false };
        if (_id <= 0 || _db is null)
        {
            row.Controls.Add(new StandardIconLabel { Text = "품목을 저장한 뒤 다시 열면 바코드를 이을 수 있습니다.",
                AutoSize = true, Margin = new Padding(0, 7, 0, 0), ForeColor = UiTheme.TextMuted });
            return row;
        }
        var add = UiHelpers.SoftButton("추가");
        var del = UiHelpers.SoftButton("삭제");
        add.Click += (_, _) => AddBarcode();
        del.Click += (_, _) => RemoveBarcode();
        // Alpha IME mode keeps a Korean input method from composing characters while codes are
        // typed or scanned.
        _barcodeIn.ImeMode = ImeMode.Alpha;
        row.Controls.Add(_barcodeIn);
        row.Controls.Add(new StandardIconLabel { Text = "입수", AutoSize = true, Margin = new Padding(4, 7, 2, 0) });
        row.Controls.Add(_barcodePack);
        row.Controls.Add(add);
        row.Controls.Add(_barcodeList);
        row.Controls.Add(del);
        var create = UiHelpers.SoftButton("만들기");
        create.Click += (_, _) => MakePrivateBarcode();
        new HelpTip().SetToolTip(create, "바코드가 없는 품목에 가게 전용 바코드(2로 시작하는 13자리)를 만들어 이어 둡니다.");
        row.Controls.Add(create);
        new HelpTip().SetToolTip(_barcodePack, "한 번 찍으면 몇 개인지 — 낱개 1, 24입 박스 바코드면 24");
        ReloadBarcodes();
        return row;
    }
    /// <summary>
    /// Items show the code, plus the per-scan count in parentheses when above 1. RemoveBarcode
    /// relies on the code being the first space-separated word. The placeholder is added but not
    /// selected, so nothing is selected when there are no barcodes.
    /// </summary>
    private void ReloadBarcodes()
    {
        _barcodeList.Items.Clear();
        foreach (var bar in _db!.GetProductBarcodes(_id))
            _barcodeList.Items.Add(bar.QtyPerScan > 1m ? $"{bar.Barcode} ({bar.QtyPerScan:0.##}개)" : bar.Barcode);
        if (_barcodeList.Items.Count > 0) _barcodeList.SelectedIndex = 0;
        else _barcodeList.Items.Add("(바코드 없음)");
    }
    internal ComboBox BarcodeListForTest => _barcodeList;
    internal void AddBarcodeForTest(string code, decimal pack) { _barcodeIn.Text = code; _barcodePack.Value = pack; AddBarcode(); }
    /// <summary>
    /// Rejects with a beep anything shorter than 4 characters, anything not all ASCII digits, and
    /// scan commands. A leading "]C1" prefix is removed first.
    /// </summary>
    private void AddBarcode()
    {
        var code = _barcodeIn.Text.Trim();
        if (code.StartsWith("]C1", StringComparison.Ordinal)) code = code[3..];
        if (code.Length < 4 || !code.All(char.IsAsciiDigit) || ScanCommands.Of(code) != ScanCommands.Command.None)
        { System.Media.SystemSounds.Hand.Play(); _barcodeIn.SelectAll(); return; }
        /* 다른 품목에 이어져 있으면 묻는다 — 같은 낱병 바코드를 여러 묶음 품목에 함께 잇는 경우가 있다.
           [예]는 함께 이어 두기, [아니요]는 그대로 돌아간다. */
        var owners = _db.FindBarcodeAll(code).Where(b => b.ProductId != _id).ToList();
        // Asks before linking a code that other products already use; the default button is No, so
        // a stray Enter does not share the code.
        if (owners.Count > 0)
        {
            var names = string.Join(", ", owners.Select(o => _db.GetProduct(o.ProductId)?.Name ?? "?"));
            if (!(ShareBarcodeForTest?.Invoke(names) ?? MessageBox.Show(this,
                $"이 바코드는 이미 [{names}]에 이어져 있습니다.\n\n" +
                "같은 낱병이 든 다른 묶음(24입·20입 등)이면 [예]로 함께 이어 두세요(찍을 때 고르게 됩니다).\n" +
                "잘못 이은 것이면 [아니요] 뒤 그 품목에서 빼 주세요.",
                "같은 바코드", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes)) return;
        }
        /* 검사 숫자가 틀리면 소리로 알리기만 하고 그대로 등록한다(자동으로 고치지 않는다). */
        if (BarcodeCheck.CanCheck(code) && !BarcodeCheck.IsValid(code))
            System.Media.SystemSounds.Asterisk.Play();
        /* 입수 = 한 번 찍으면 몇 개인지 — 낱개 바코드는 1, 24입 박스 바코드는 24. */
        var pack = _barcodePack.Value;
        // The pack count decides the kind label: above 1 is a box, 1 is a single unit. HhtCatalog
        // is invalidated after each write so the catalog does not keep the old mapping.
        _db!.SaveProductBarcode(code, _id, pack, pack > 1 ? "박스" : "낱개", "품목관리");
        HhtCatalog.Invalidate();
        _barcodeIn.Clear(); _barcodePack.Value = 1; ReloadBarcodes(); _barcodeIn.Focus();
    }
    /// <summary>
    /// Creates a store barcode only for a product with none linked; otherwise it shows a notice and
    /// stops.
    /// </summary>
    internal void MakePrivateBarcode()
    {
        if (_db is null || _id <= 0) return;
        if (_db.GetProductBarcodes(_id).Count > 0)
        {
            MessageBox.Show(this, "이 품목은 바코드가 이미 있습니다. 새로 만들려면 있는 바코드를 먼저 삭제해 주세요.", "바코드 만들기");
            return;
        }
        PrivateBarcode.Assign(_db, new[] { _id });
        ReloadBarcodes();
    }
    /// <summary>
    /// Takes the code from the first word of the selected item. No selection gives an empty string,
    /// which is rejected. Only this product's link is deleted; other products sharing the code keep
    /// theirs.
    /// </summary>
    private void RemoveBarcode()
    {
        var code = (Convert.ToString(_barcodeList.SelectedItem) ?? "").Split(' ')[0];
        if (code.Length == 0 || !code.All(char.IsAsciiDigit)) return;
        _db!.DeleteProductBarcode(code, _id); HhtCatalog.Invalidate(); ReloadBarcodes();
    }
    /// <summary>
    /// Returns true when Enter was consumed. It descends through nested ActiveControl chains, e.g.
    /// into a NumericUpDown's inner edit box. The ContainsFocus test then maps that inner control
    /// back to its entry in _enterOrder.
    /// </summary>
    private bool EnterKey()
    {
        var active = ActiveControl;
        while (active is ContainerControl { ActiveControl: { } inner } && !ReferenceEquals(inner, active)) active = inner;
        if (ReferenceEquals(active, _barcodeIn)) { AddBarcode(); return true; }
        if (active is Button) return false;   /* 단추에서 Enter = 그 단추 누르기(저장·취소)이지 칸 이동 아님 */
        // Fields outside the order, such as tiers and the barcode list, return false and get
        // default Enter handling, except the split fields.
        var current = _enterOrder.FirstOrDefault(c => ReferenceEquals(c, active) || c.ContainsFocus);
        if (current is null) return ReferenceEquals(active, _splitSpec) || ReferenceEquals(active, _splitUnit);   /* 소분 줄 칸은 저장 묶음 밖이지만 Enter로 창이 닫히지 않게 한다 */
        // For category, origin and unit combos, the first Enter opens the list unless the user
        // typed. An Enter while the list is open only closes it. The following Enter moves on.
        if (current is ComboBox combo && (ReferenceEquals(combo, _category) || ReferenceEquals(combo, _origin) || ReferenceEquals(combo, _unit)))
        {
            if (combo.DroppedDown) { combo.DroppedDown = false; _comboOpened.Add(combo); return true; }
            if (!_comboOpened.Contains(combo) && !_comboTyped.Contains(combo))
            {
                _comboOpened.Add(combo);
                combo.DroppedDown = true;
                return true;
            }
        }
        // Skips hidden, disabled, unfocusable and read-only fields. Text boxes get their text
        // selected so typing replaces it.
        for (int i = Array.IndexOf(_enterOrder, current) + 1; i < _enterOrder.Length; i++)
        {
            var target = _enterOrder[i];
            if (target.Visible && target.Enabled && target.CanFocus && target is not TextBox { ReadOnly: true })
            {
                target.Focus();
                if (target is TextBox typed) typed.SelectAll();
                return true;
            }
        }
        // On the last field, or when no later field can take focus, Enter is still consumed and
        // focus stays put.
        return true;
    }
    private static FlowLayoutPanel PriceRow(NumericUpDown box, CheckBox fix, Label recent)
    {
        var row = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
        box.Margin = new Padding(0, 3, 0, 0);
        row.Controls.Add(box);
        row.Controls.Add(fix);
        row.Controls.Add(recent);
        return row;
    }
    private static string RecentText((decimal Price, DateTime Date)? last, string label)
        => last is { } value ? $"{label} {UiHelpers.Money(value.Price)}원 ({value.Date.ToString("M'/'d", CultureInfo.InvariantCulture)})" : $"{label} 없음";
    /// <summary>
    /// Trailing % is allowed, e.g. "25%" gives 25. Blank or non-numeric text gives null, which Save
    /// treats as "follow the global setting" only when the box is empty.
    /// </summary>
    private static decimal? Rate(TextBox box)
        => decimal.TryParse(box.Text.Trim().TrimEnd('%'), NumberStyles.Number, CultureInfo.InvariantCulture, out var result) ? result : null;
    /// <summary>
    /// Each pair row is a fixed 38 pixels high; the second label is indented to separate the two
    /// pairs.
    /// </summary>
    private static void AddPairRow(TableLayoutPanel root, ref int row, string l1, Control c1, string l2, Control c2)
    {
        c1.Dock = DockStyle.Fill; c2.Dock = DockStyle.Fill;
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
        root.Controls.Add(new StandardIconLabel { Text = l1, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, row);
        root.Controls.Add(c1, 1, row);
        root.Controls.Add(new StandardIconLabel { Text = l2, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(10, 0, 0, 0) }, 2, row);
        root.Controls.Add(c2, 3, row); row++;
    }
    /// <summary>
    /// The input spans the three columns after the label.
    /// </summary>
    private static void AddSpanRow(TableLayoutPanel root, ref int row, string label, Control input, int height = 38)
    {
        input.Dock = DockStyle.Fill;
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
        root.Controls.Add(new StandardIconLabel { Text = label, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, row);
        root.Controls.Add(input, 1, row); root.SetColumnSpan(input, 3); row++;
    }
    /// <summary>
    /// Checks run in order: name, positive fixed prices, numeric rates, base unit, then spec/unit
    /// conflict. The first failure focuses the field and returns, leaving Value and DialogResult
    /// unchanged.
    /// </summary>
    private void Save()
    {
        if (string.IsNullOrWhiteSpace(_name.Text)) { MessageBox.Show(this, "품목명을 입력하세요.", "알림"); return; }
        /* 고정하려면 값이 있어야 한다 — 0원은 고정하지 않는다. */
        if ((_fixPurchase.Checked && _purchase.Value <= 0m) || (_fixSale.Checked && _sale.Value <= 0m))
        { MessageBox.Show(this, "고정하려면 단가를 0원보다 크게 넣어 주세요.", "가격 고정");
          (_fixPurchase.Checked && _purchase.Value <= 0m ? _purchase : _sale).Focus(); return; }
        /* 비우면 "전체 설정을 따른다"(null)지만, 글자가 적혀 있으면 숫자여야 한다. */
        if ((_targetRate.Text.Trim().Length > 0 && Rate(_targetRate) is null)
            || (_minimumRate.Text.Trim().Length > 0 && Rate(_minimumRate) is null))
        { MessageBox.Show(this, "이익률은 숫자로 넣어 주세요(예: 25). 비워 두면 전체 설정을 따릅니다.", "이익률");
          _targetRate.Focus(); return; }
        // A quantity without a base unit would make group conversion meaningless, so a positive
        // quantity requires kg, 개 or L.
        if (_nominalQuantity.Value > 0 && PackageMeasure.NormalizeBaseUnit(_baseUnit.Text).Length == 0)
        { MessageBox.Show(this, "그룹환산 수량의 기준단위(kg / 개 / L)를 선택하세요.", "환산기준 확인"); _baseUnit.Focus(); return; }
        // A blank unit is treated as 개, the same default Value uses below, so the conflict check
        // sees the unit that will be stored.
        var unitNow = string.IsNullOrWhiteSpace(_unit.Text) ? "개" : _unit.Text;
        /* 규격과 단위가 어긋나면 저장 전에 묻는다. */
        if (PackageMeasure.SpecUnitConflict(_spec.Text, unitNow, out var unitWarning))
        {
            // Counted before asking, so tests see every conflict regardless of the answer.
            SpecWarningCountForTest++;
            // No is the default; any answer other than Yes returns to the spec box with its text
            // selected.
            if ((SpecWarningAnswerForTest
                 ?? MessageBox.Show(this, unitWarning + "\n\n그래도 이대로 저장할까요? ([아니요]를 누르면 규격 칸으로 돌아갑니다)", "규격·단위 확인",
                     MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2)) != DialogResult.Yes)
            { _spec.Focus(); _spec.SelectAll(); return; }
        }
        // 500 g is kept as 0.5 kg: the quantity is scaled with the unit.
        var measure = PackageMeasure.Resolve(_nominalQuantity.Value, _baseUnit.Text, "", "");
        // A blank group becomes the trimmed name. Code and name are kept untrimmed while category,
        // group and grade are trimmed. When Resolve returns nothing, quantity 0 and an empty base
        // unit are stored.
        Value = new Product(_id, _code.Text, _name.Text, _origin.Text, _spec.Text, string.IsNullOrWhiteSpace(_unit.Text) ? "개" : _unit.Text,
            _purchase.Value, _sale.Value, true, _category.Text.Trim(),
            string.IsNullOrWhiteSpace(_standard.Text) ? _name.Text.Trim() : _standard.Text.Trim(),
            _grade.Text.Trim(), _taxable.Checked,
            measure?.Quantity ?? 0m, measure?.BaseUnit ?? "");
        Pricing = new ProductPricingChoice(_fixPurchase.Checked, _fixSale.Checked, Rate(_targetRate), Rate(_minimumRate));
        // Snapshot used later by ApplyPricing.
        _tierValues = _tiers.Select(t => t.Value).ToArray();
        /* 저장하면서 원산지·단위 목록에 새 값을 기억해 둔다 */
        if (_db is not null)
        {
            // The stored unit is remembered, so the 개 default is skipped as a default.
            RememberOption(_db, OriginListKey, DefaultOrigins, _origin.Text);
            RememberOption(_db, UnitListKey, DefaultUnits, Value.Unit);
        }
        DialogResult = DialogResult.OK;
    }
    /// <summary>
    /// These defaults lead both option lists and are never written to settings.
    /// </summary>
    internal static readonly string[] DefaultOrigins = ["국내산", "중국산", "미국산", "호주산"];
    internal static readonly string[] DefaultUnits = ["박스", "개", "kg", "g", "L", "mL"];
    /// <summary>
    /// Builds a comparison key by removing parenthesised text and then every run of spaces, digits
    /// and dots with an optional unit. Example: "사과(특) 5kg" gives "사과" and "양파 1.5 망" gives "양파".
    /// Unit spellings outside the list, such as "mL", are left in the key.
    /// </summary>
    internal static string GroupKey(string? s) => Regex.Replace(
        Regex.Replace(s ?? "", @"\([^)]*\)", ""),                 /* ① 괄호 전체 */
        @"[\s\d.]+(kg|g|KG|Kg|L|ml|개|단|박스|봉|망)?", "");        /* ② 숫자+단위 토큰 */
}
