/*
 * Shows a modal dialog that edits one sales store or supplier. On Save it builds a new Partner
 * into Value and writes several per-partner settings straight to the database. The constructor
 * lays out a four-column TableLayoutPanel row by row through helpers that take a ref row counter.
 * Optional blocks for issuer, credit, price tier, statement balance and trade document appear only
 * when an AppDb is given, and most also need a store, a saved id or a feature switch; each one
 * that appears grows ClientSize by its own row heights. Each block keeps the value it loaded and a
 * "shown" flag, and its Save/Apply method writes only when the block was built and the choice
 * changed. Save does not write the Partner record itself; it leaves it in Value and closes with
 * OK.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Drawing;
using System.Windows.Forms;

namespace JalvaTec;

/// <summary>
/// Modal editor for a single partner; the partner's kind is fixed at construction and decides which
/// blocks are built.
/// </summary>
internal sealed class PartnerEditForm : FitDialogForm
{
    /// <summary>
    /// Credit-allow box; while it is unchecked, any text in the limit box is ignored on save.
    /// </summary>
    private readonly CheckBox _creditAllow = new CheckBox { Text = "외상 허용", AutoSize = true, Margin = new Padding(0, 6, 12, 0), AccessibleName = "외상 허용" };
    /// <summary>
    /// Credit limit as free text; empty means no limit and is parsed by TryLimit.
    /// </summary>
    private readonly TextBox _creditLimit = new TextBox { Width = 120, TextAlign = HorizontalAlignment.Right, AccessibleName = "외상 한도", PlaceholderText = "한도 없음" };
    /// <summary>
    /// Set only when AddCreditBlock really adds the row; validation and saving of credit both check
    /// it first.
    /// </summary>
    private bool _creditShown;
    /// <summary>
    /// Credit rule read when the dialog opened, kept so an unchanged rule is not written again.
    /// </summary>
    private CreditRules.Rule _creditLoaded;
    /// <summary>
    /// Folder for copied license images under AppPaths.ReceiptDir, created on every access so that
    /// copy, read and open never meet a missing folder.
    /// </summary>
    private static string LicenseDir
    {
        get
        {
            var d = Path.Combine(AppPaths.ReceiptDir, "licenses");
            Directory.CreateDirectory(d);
            return d;
        }
    }
    private readonly TextBox _name = Field(), _bizNo = Field(), _rep = Field(), _manager = Field();
    private readonly TextBox _bizType = Field(), _bizItem = Field();
    private readonly TextBox _phone = Field(), _mobile = Field(), _fax = Field();
    private readonly TextBox _managerPhone = Field(), _email = Field(), _email2 = Field();
    /// <summary>
    /// Fixed width because it shares a flow line with the address search button instead of filling
    /// the row.
    /// </summary>
    private readonly TextBox _zip = new TextBox { BorderStyle = BorderStyle.FixedSingle, Width = 90 };
    private readonly TextBox _address = Field(), _addressDetail = Field();
    private readonly TextBox _notes = new TextBox { Multiline = true, BorderStyle = BorderStyle.FixedSingle, ScrollBars = ScrollBars.Vertical };
    /// <summary>
    /// An 84×84 thumbnail that fits inside the 96-pixel license row built by AddLicenseRow.
    /// </summary>
    private readonly PictureBox _thumb = new PictureBox
    {
        Size = new Size(84, 84),
        SizeMode = PictureBoxSizeMode.Zoom,
        BorderStyle = BorderStyle.FixedSingle,
        BackColor = Color.FromArgb(241, 245, 249),
    };
    private readonly Label _licenseLabel = new StandardIconLabel { AutoSize = true, ForeColor = Muted, Padding = new Padding(0, 6, 0, 0) };
    private readonly Button _addrSearch = UiHelpers.SoftButton("🔍 주소검색");
    /// <summary>
    /// Corner names, one per line; only stores get this box in the layout, and for other kinds it
    /// is disposed by hand in Dispose.
    /// </summary>
    private readonly TextBox _corners = new TextBox
    {
        Multiline = true,
        AcceptsReturn = true,
        BorderStyle = BorderStyle.FixedSingle,
        ScrollBars = ScrollBars.Vertical,
        PlaceholderText = "예: 양식\r\n한식\r\n베이커리",
    };
    /// <summary>
    /// Index 0 is the "not used" entry, and index i+1 maps to _commissionVendors[i];
    /// CommissionVendorId relies on this offset.
    /// </summary>
    private readonly ComboBox _commissionVendor = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 240 };
    /// <summary>
    /// Active commission vendors, in the same order as the combo items after the first.
    /// </summary>
    private List<CommissionVendor> _commissionVendors = new List<CommissionVendor>();
    private readonly PartnerKind _kind;
    /// <summary>
    /// Zero for a new partner; the settings blocks and the immediate writes in Save depend on this
    /// being greater than zero.
    /// </summary>
    private readonly long _id;
    /// <summary>
    /// The form does not edit the active flag; it is carried into the new Value unchanged, and a
    /// new partner is active.
    /// </summary>
    private readonly bool _wasActive;
    /// <summary>
    /// File name relative to LicenseDir, or empty when nothing is attached; it reaches the partner
    /// only through Save.
    /// </summary>
    private string _licenseImage;
    /// <summary>
    /// Null when the form is opened without a database, so no lookup, status check or settings
    /// block is built.
    /// </summary>
    private readonly AppDb? _db;
    /// <summary>테스트 전용 — [예/아니오]를 묻는 창을 대신한다.</summary>
    internal static DialogResult? SameBizAnswerForTest;
    /// <summary>
    /// 사업자번호로 이미 있는 거래처 — 같은 번호를 두 줄로 만들지 않게 저장 때 보여 주는 곳.
    /// 막지 않고 '혹시 있는 곳인지' 묻는다.
    /// </summary>
    internal static List<Partner> SameBizTwins(AppDb db, PartnerKind kind, string bizNo)
    {
        // Keeps only the digits, so "123-45-67890" and "1234567890" compare the same.
        var digits = new string((bizNo ?? "").Where(char.IsDigit).ToArray());
        // Anything other than 10 digits, including an empty field, returns no twins, so the
        // duplicate question is skipped.
        if (digits.Length != 10) return new List<Partner>();
        // Only active partners of the same kind count; each stored number is reduced to its digits
        // before comparing.
        return db.GetPartners(kind, "").Where(p => p.IsActive
            && new string(p.BusinessNumber.Where(char.IsDigit).ToArray()) == digits).ToList();
    }

    private readonly ComboBox _issuer = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 330, AccessibleName = "발행 사업자" };
    /// <summary>
    /// Issuer profiles in the same order as the _issuer items; when the issuer block is not built
    /// it stays empty, and ApplyIssuerChoice then does nothing.
    /// </summary>
    private List<IssuerProfile> _issuerChoices = new List<IssuerProfile>();
    /// <summary>
    /// Issuer key read at open, compared on save to skip a write when nothing changed.
    /// </summary>
    private string _issuerLoaded = "";
    /// <summary>테스트 전용 — 과세·면세가 바뀌었을 때 지난 매출도 다시 계산할까 묻기.</summary>
    internal static Func<bool>? RecomputeAnswerForTest;

    /// <summary>
    /// The selected index is cast straight to and from StatementBalanceChoice, so
    /// StatementBalanceItems must stay in the enum's order.
    /// </summary>
    private readonly ComboBox _statementBalance = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 150, AccessibleName = "거래명세서 전잔액" };
    private StatementBalanceChoice _statementBalanceLoaded;
    private bool _statementBalanceShown;

    /// <summary>
    /// Built for stores only, inside the statement-balance block.
    /// </summary>
    private readonly CheckBox _depositLine = new CheckBox
    {
        Text = "입금이 있으면 다음 명세표에 표시(전잔액·입금액·총잔액)",
        AutoSize = true,
        Margin = new Padding(0, 6, 0, 0),
        AccessibleName = "입금 표시",
    };
    private bool _depositLineShown;

    /// <summary>
    /// The selected index is cast to TradeLink.PartnerSend, so TradeDocItems must match that enum's
    /// order.
    /// </summary>
    private readonly ComboBox _tradeDoc = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 190, AccessibleName = "거래처 명세서 보내기" };
    private readonly CheckBox _sameDaySaleAsk = new CheckBox
    {
        Text = "같은 날 같은 물건을 또 넣으면 합칠지·추가분인지 묻기 (사업자번호 있는 곳)",
        AutoSize = true,
        Margin = new Padding(0, 5, 0, 0),
    };
    private TradeLink.PartnerSend _tradeDocLoaded;
    private bool _tradeDocShown;
    /// <summary>
    /// Defaults to on until AddTradeDocBlock reads the stored flag.
    /// </summary>
    private bool _sameDayAskLoaded = true;
    private bool _sameDayAskShown;

    /// <summary>
    /// The index itself is the stored tier number: 0 means no tier, and 1 to 3 are the tiers.
    /// </summary>
    private readonly ComboBox _priceTier = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 190, AccessibleName = "단가 등급" };
    private int _priceTierLoaded;
    private bool _priceTierShown;
    /// <summary>
    /// The item order in these three arrays is the mapping between combo index and stored value.
    /// </summary>
    private static readonly string[] StatementBalanceItems = { "환경설정 따름", "찍기", "안 찍기" };
    private static readonly string[] TradeDocItems = { "자동 (명세서 인쇄 시)", "버튼으로만", "보내지 않음" };
    private static readonly string[] TierItems = { "없음(순위 단가 안 씀)", "1순위", "2순위", "3순위" };

    /// <summary>CreditRules가 On일 때만 화면에 보인다 — 기능이 꺼져 있으면 안 쓰는 칸을 두지 않는다.</summary>
    private void AddCreditBlock(TableLayoutPanel root, ref int row)
    {
        // Built only with a database, for a store, while CreditRules is switched on.
        if (_db == null || _kind != PartnerKind.Store || !CreditRules.On(_db)) return;
        // A new partner starts from a rule that is not allowed and has no limit.
        _creditLoaded = _id > 0 ? CreditRules.Get(_db, _id) : new CreditRules.Rule(false, 0);
        _creditAllow.Checked = _creditLoaded.Allowed;
        // A limit of 0 shows as empty (no limit); 50000 shows as "50,000".
        _creditLimit.Text = _creditLoaded.Limit > 0 ? _creditLoaded.Limit.ToString("N0", Inv) : "";
        _creditLimit.Enabled = _creditAllow.Checked;
        _creditAllow.CheckedChanged += (_, _) => _creditLimit.Enabled = _creditAllow.Checked;
        // On leaving the box, valid input is reformatted, for example "50000원" becomes "50,000".
        // Invalid text is left as typed so CreditInputValid can point to it.
        _creditLimit.Leave += (_, _) =>
        {
            if (TryLimit(out var v)) _creditLimit.Text = v > 0 ? v.ToString("N0", Inv) : "";
        };
        new HelpTip().SetToolTip(_creditAllow,
            "체크한 거래처만 외상(나중에 받기)을 줄 수 있습니다. 한도를 적으면 미수금이 한도를 넘는 외상은 매장 폰에서 막힙니다"
            + "(관리자 폰은 확인 뒤 가능, PC는 알림만).");
        var line = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = new Padding(0, 3, 0, 3) };
        line.Controls.Add(_creditAllow);
        line.Controls.Add(new StandardIconLabel { Text = "한도", AutoSize = true, Padding = new Padding(0, 5, 4, 0) });
        line.Controls.Add(_creditLimit);
        line.Controls.Add(new StandardIconLabel { Text = "원 (비우면 한도 없음)", AutoSize = true, ForeColor = Muted,
            Padding = new Padding(4, 5, 0, 0) });
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
        root.Controls.Add(Lab("외상"), 0, row);
        root.Controls.Add(line, 1, row);
        root.SetColumnSpan(line, 3);
        row++;
        _creditShown = true;
        // Grows the dialog by the 36-pixel row just added, then refits it to the screen.
        ClientSize = new Size(ClientSize.Width, ClientSize.Height + 36);
        DialogFit.Apply(this);
    }

    private bool TryLimit(out decimal value)
    {
        // Drops thousands commas and the won sign, so "50,000원" parses as 50000.
        var s = _creditLimit.Text.Replace(",", "").Replace("원", "").Trim();
        // An empty field counts as valid and means no limit.
        if (s.Length == 0) { value = 0; return true; }
        // Negative amounts fail, as does text that does not parse.
        return decimal.TryParse(s, System.Globalization.NumberStyles.Number, Inv, out value) && value >= 0;
    }

    /// <summary>형식이 잘못돼도 <b>조용히 저장하지 않는다</b> — 고객이 '한도 5만원'을 걸어 뒀다고 믿는 사이 막히지 않을 수 있다.</summary>
    private bool CreditInputValid()
    {
        // Passes when the block is hidden, when credit is not allowed (the limit is then ignored),
        // or when the limit parses.
        if (!_creditShown || !_creditAllow.Checked || TryLimit(out _)) return true;
        MessageBox.Show(this, "외상 한도는 숫자로 입력해 주세요(비우면 한도 없음).", "외상 한도");
        _creditLimit.Select();
        return false;
    }

    /// <summary><b>거래처 저장 때</b>에만 기록한다.</summary>
    private void SaveCreditChoice()
    {
        // Only an existing partner is written here; a new one needs ApplyCreditChoice called with
        // its new id.
        if (_id > 0) ApplyCreditChoice(_id);
    }

    internal void ApplyCreditChoice(long partnerId)
    {
        // Does nothing when the block was never built, when there is no database, or when the id
        // is not positive.
        if (!_creditShown || _db == null || partnerId <= 0) return;
        // The parse result is not checked here; Save has already called CreditInputValid.
        TryLimit(out var limit);
        // The limit is forced to 0 whenever credit is not allowed.
        var chosen = new CreditRules.Rule(_creditAllow.Checked, _creditAllow.Checked ? limit : 0);
        // The skip applies only to the form's own partner; for any other id the rule is always
        // written.
        if (partnerId == _id && chosen == _creditLoaded) return;
        CreditRules.Set(_db, partnerId, chosen.Allowed, chosen.Limit);
        _creditLoaded = chosen;
    }

    /// <summary>테스트 전용 — 다이얼로그를 띄우지 않고 칸에 직접 채운다.</summary>
    internal bool CreditShownForTest => _creditShown;
    internal void SetCreditForTest(bool allow, string limit) { _creditAllow.Checked = allow; _creditLimit.Text = limit; }

    /// <summary>
    /// The partner passed in, or a blank one for a new record; Save replaces it with the edited
    /// values.
    /// </summary>
    public Partner Value { get; private set; }

    public PartnerEditForm(PartnerKind kind, Partner? partner, AppDb? db = null)
    {
        UseZoneColors = true;
        _kind = kind;
        _db = db;
        _id = partner?.Id ?? 0;
        // An existing partner keeps its active flag, and a new one starts active.
        _wasActive = partner?.IsActive ?? true;
        Value = partner ?? new Partner(0, kind, "", "", "", "", "", "", true);
        _licenseImage = Value.LicenseImage;

        Text = (kind == PartnerKind.Store ? "매출처" : "매입처") + (_id == 0 ? " 등록" : " 수정");
        // Stores start taller because they have more rows than suppliers.
        var height = kind == PartnerKind.Store ? 880 : 700;
        // If the screen lookup throws, the default height is kept.
        try
        {
            // Caps the height at the working area minus 60, but never below 700. For example, a
            // store on a 800-pixel working area gets min(880, 740) = 740, and on a 700-pixel area
            // min(880, 640) = 640 rises to 700.
            height = Math.Max(700, Math.Min(height, Screen.FromPoint(Cursor.Position).WorkingArea.Height - 60));
        }
        catch (Exception)
        {
        }
        ClientSize = new Size(600, height);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        ModalWindowGuard.Attach(this);
        Font = UiHelpers.BaseFont;
        BackColor = Color.White;
        // Lets OnKeyDown see F5 before the focused child control does.
        KeyPreview = true;

        // AutoScroll lets the rows scroll when the clamped height is shorter than the content.
        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            Padding = new Padding(18, 14, 18, 12),
            ColumnCount = 4,
        };
        // Label/input pairs; the Full rows put the input in column 1 and span it across columns 1
        // to 3.
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 74));   // 라벨
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));    // 입력
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 88));   // 라벨
        root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));    // 입력
        Controls.Add(root);

        int r = 0;
        Section(root, ref r, "기본 정보");
        Full(root, ref r, "거래처명", _name);
        // Without a database there is no status check or twin lookup, so the number gets a plain
        // full row.
        if (_db == null)
        {
            Full(root, ref r, "사업자번호", _bizNo);
        }
        else
        {
            var bizLine = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = new Padding(0, 3, 0, 3) };
            _bizNo.Width = 190;
            _bizNo.Margin = new Padding(0, 0, 8, 0);
            // Added by hand because this box does not go through Full or Pair, which attach
            // NextOnEnter themselves.
            _bizNo.KeyDown += NextOnEnter;
            var check = UiHelpers.SoftButton("🔍 상태확인");
            check.Height = 26;
            check.Margin = new Padding(0, 0, 0, 0);
            // The button is a local variable, so CheckBusinessStatusAsync finds it again by its
            // text to disable it.
            check.Click += async (_, _) => await CheckBusinessStatusAsync();

            bizLine.Controls.Add(_bizNo);
            bizLine.Controls.Add(check);

            // 같은 사업자번호의 다른 거래처 — "나뉜 곳"이 눈으로 보이게.
            var accounts = new Label { Width = 210, Height = 28, AutoEllipsis = true,
                TextAlign = ContentAlignment.MiddleLeft, ForeColor = Color.FromArgb(30, 64, 110), Margin = new Padding(10, 0, 0, 0) };
            // 사업자번호가 바뀌면 그 번호의 다른 거래처를 다시 찾는다.
            _bizNo.TextChanged += (_, _) => RefreshAccountsLabel();
            RefreshAccountsLabel();
            bizLine.Controls.Add(accounts);

            void RefreshAccountsLabel()
            {
                // Excludes the partner being edited; with two other partners on the same number
                // the label reads "같은 번호 2곳 · 별도 관리 가능".
                var twins = _db.GetPartnerAccounts(_kind, _bizNo.Text).Where(p => p.Id != _id).ToList();
                accounts.Text = twins.Count > 0 ? $"같은 번호 {twins.Count}곳 · 별도 관리 가능" : "";
            }
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
            root.Controls.Add(Lab("사업자번호"), 0, r);
            root.Controls.Add(bizLine, 1, r);
            root.SetColumnSpan(bizLine, 3);
            r++;
        }
        Pair(root, ref r, "대표자", _rep, "담당자", _manager);
        Pair(root, ref r, "업태", _bizType, "종목", _bizItem);
        Section(root, ref r, "연락처");
        Pair(root, ref r, "전화", _phone, "휴대폰", _mobile);
        Pair(root, ref r, "팩스", _fax, "담당자전화", _managerPhone);
        Pair(root, ref r, "이메일 1", _email, "이메일 2", _email2);
        Section(root, ref r, "주소");
        AddZipRow(root, ref r);
        Full(root, ref r, "주소", _address);
        Full(root, ref r, "상세주소", _addressDetail);
        // The corner box and its hint are added only for stores; for other kinds _corners stays
        // unparented.
        if (_kind == PartnerKind.Store)
        {
            Section(root, ref r, "코너(세부 부서)");
            FullTall(root, ref r, "코너", _corners, 64);
            new HelpTip().SetToolTip(_corners,
                "한 업체 안에 코너가 여럿이면(예: 양식·한식·베이커리) 한 줄에 하나씩 입력하세요.\n"
                + "쉼표로 적어도 저장할 때 한 줄에 하나로 정리됩니다.");
            var hint = new StandardIconLabel
            {
                Text = "한 줄에 하나 — 예: 양식, 한식, 베이커리. 거래처에 코너가 여럿이면 매출 입력에 코너 칸이 생기고, 명세서 비고에 코너가 찍힙니다",
                Dock = DockStyle.Fill, ForeColor = Muted, Font = new Font("맑은 고딕", 8.5f),
                Margin = new Padding(0, 0, 0, 2),
            };
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
            root.Controls.Add(hint, 1, r);
            root.SetColumnSpan(hint, 3);
            r++;
        }
        // The commission row exists only for a supplier opened with a database; otherwise
        // CommissionVendorId returns 0.
        if (_kind == PartnerKind.Supplier && db != null)
        {
            Section(root, ref r, "상장수수료");
            _commissionVendors = db.GetCommissionVendors(true);
            _commissionVendor.Items.Add("사용 안 함 (품목마다 직접 지정)");
            foreach (var v in _commissionVendors)
                _commissionVendor.Items.Add($"{v.Name} ({v.CommissionRate:0.##}%)");
            // A new partner has no saved vendor and is treated as id 0.
            var savedVendor = partner == null ? 0 : db.GetPartnerCommissionVendor(partner.Id);
            // When nothing matches, FindIndex returns -1 and the selection falls to index 0 ("not
            // used"). When the saved vendor is second in the list, at is 1 and the index is 2.
            var at = _commissionVendors.FindIndex(x => x.Id == savedVendor);
            _commissionVendor.SelectedIndex = at >= 0 ? at + 1 : 0;
            new HelpTip().SetToolTip(_commissionVendor,
                "공판장처럼 사는 것마다 수수료가 붙는 매입처면 여기서 선택해 두세요.\n"
                + "그러면 이 매입처로 입력한 품목에 수수료가 자동으로 붙습니다(행마다 뺄 수도 있습니다).\n"
                + "고르지 않으면 지금처럼 품목마다 [상장수수료] 칸을 눌러 직접 지정합니다.");
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
            root.Controls.Add(Lab("자동 적용"), 0, r);
            root.Controls.Add(_commissionVendor, 1, r);
            root.SetColumnSpan(_commissionVendor, 3);
            r++;
        }
        // The block order here is the row order on screen; each optional block adds its own height
        // only when it is built.
        Section(root, ref r, "첨부 · 메모");
        AddLicenseRow(root, ref r);
        FullTall(root, ref r, "비고", _notes, 68);
        AddIssuerBlock(root, ref r);
        AddCreditBlock(root, ref r);
        // 순위(1·2·3) 단가 거래처 — 매출 규모에 따라 등급을 매기는 곳. 없으면 품목의 본단가.
        AddPriceTierBlock(root, ref r);

        AddStatementBalanceBlock(root, ref r);
        AddTradeDocBlock(root, ref r);

        var buttonBar = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 56,
            Padding = new Padding(18, 10, 18, 12),
            BackColor = Color.White,
        };
        var actions = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
        };
        // Right-to-left flow puts Save at the far right with Cancel to its left.
        var save = UiHelpers.PrimaryButton("저장(F5)");
        save.Click += (_, _) => Save();
        var cancel = UiHelpers.SoftButton("취소(Esc)");
        // Setting DialogResult closes the modal form without going through Save.
        cancel.Click += (_, _) => DialogResult = DialogResult.Cancel;
        actions.Controls.Add(save);
        actions.Controls.Add(cancel);
        buttonBar.Controls.Add(actions);
        buttonBar.Paint += (_, e) =>
        {
            using var pen = new Pen(UiTheme.BorderLight);
            e.Graphics.DrawLine(pen, 0, 0, buttonBar.Width, 0);
        };
        Controls.Add(buttonBar);
        // Makes Esc trigger the same cancel.
        CancelButton = cancel;

        InputFormat.Attach(_bizNo, InputFormat.BusinessNumber);
        InputFormat.Attach(_phone, InputFormat.Phone);
        InputFormat.Attach(_mobile, InputFormat.Phone);
        InputFormat.Attach(_fax, InputFormat.Phone);
        InputFormat.Attach(_managerPhone, InputFormat.Phone);
        // When ten digits have been typed into the focused box, focus jumps to the next control.
        // BeginInvoke defers the jump until the text change has finished, and the handle check
        // avoids posting before the window exists, which also keeps the text set by LoadFrom from
        // moving focus.
        _bizNo.TextChanged += (_, _) =>
        {
            if (IsHandleCreated && _bizNo.Focused && _bizNo.Text.Count(char.IsDigit) == 10)
                BeginInvoke(new Action(() => { if (!IsDisposed) SelectNextControl(_bizNo, true, true, true, true); }));
        };
        _addrSearch.Click += (_, _) => SearchAddress();

        // Loads the field values after every block and handler exists, so the text-change handlers
        // react to the loaded values.
        LoadFrom(Value);
        _name.Select();
    }

    private void LoadFrom(Partner p)
    {
        _name.Text = p.Name;
        _bizNo.Text = p.BusinessNumber;
        _rep.Text = p.Representative;
        _manager.Text = p.ManagerName;
        _bizType.Text = p.BusinessType;
        _bizItem.Text = p.BusinessItem;
        _phone.Text = p.Phone;
        _mobile.Text = p.Mobile;
        _fax.Text = p.Fax;
        _managerPhone.Text = p.ManagerPhone;
        _email.Text = p.Email;
        // An older record may have a null second e-mail address.
        _email2.Text = p.Email2 ?? "";
        _zip.Text = p.ZipCode;
        _address.Text = p.Address;
        _addressDetail.Text = p.AddressDetail;
        _notes.Text = p.Notes;
        // Corner names are shown one per line, matching how they are typed.
        _corners.Text = string.Join("\r\n", p.CornerNames);
        RefreshLicense();
    }

    private void Save()
    {
        // The name is the only required field.
        if (string.IsNullOrWhiteSpace(_name.Text))
        {
            MessageBox.Show(this, "거래처명을 입력하세요.", "알림");
            _name.Select();
            return;
        }
        // The credit limit is checked before the duplicate question, so an invalid limit stops the
        // save without asking.
        if (!CreditInputValid()) return;

        // 같은 사업자번호가 있으면 — 막지 않는다(배송·과세 구분이 필요해서). 다만 실수로 두 줄이 생기는 경우가 있어
        // '혹시 있는 곳인지' 한 번 받아 둔다.
        if (_id == 0 && _db != null)
        {
            var twins = SameBizTwins(_db, _kind, _bizNo.Text);
            if (twins.Count > 0)
            {
                // 테스트용 대답이 있으면 창을 띄우지 않고 그 답을 쓴다.
                var answer = SameBizAnswerForTest ?? MessageBox.Show(this,
                    $"같은 사업자번호의 {(_kind == PartnerKind.Store ? "매출처" : "매입처")}가 이미 있습니다:\n"
                    + $"{string.Join("\n", twins.Select(t => "· " + t.Name))}\n\n"
                    + "있는 거래처를 쓰시면 두 줄로 나뉘지 않습니다.\n"
                    + "그래도 새로 만들까요?\n"
                    + "(배송·과세 구분처럼 일부러 나눠 관리할 때만 [예])",
                    "같은 사업자번호", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
                // The default button is No, and any answer other than Yes cancels the save.
                if (answer != DialogResult.Yes) return;
            }
        }

        // Every text field is trimmed. SubBusinessNo and, for non-stores, Corners are read from
        // the previous Value before it is replaced, so they pass through unchanged.
        Value = new Partner(
            Id: _id,
            Kind: _kind,
            Name: _name.Text.Trim(),
            BusinessNumber: _bizNo.Text.Trim(),
            Representative: _rep.Text.Trim(),
            Phone: _phone.Text.Trim(),
            Address: _address.Text.Trim(),
            Notes: _notes.Text.Trim(),
            IsActive: _wasActive,
            Mobile: _mobile.Text.Trim(),
            Fax: _fax.Text.Trim(),
            Email: _email.Text.Trim(),
            ManagerName: _manager.Text.Trim(),
            ManagerPhone: _managerPhone.Text.Trim(),
            BusinessType: _bizType.Text.Trim(),
            BusinessItem: _bizItem.Text.Trim(),
            ZipCode: _zip.Text.Trim(),
            AddressDetail: _addressDetail.Text.Trim(),
            LicenseImage: _licenseImage,
            SubBusinessNo: Value.SubBusinessNo,
            Corners: _kind == PartnerKind.Store
                ? Partner.CornerText([_corners.Text])
                : Value.Corners,
            Email2: _email2.Text.Trim());
        // The commission vendor is written at once for an existing partner; a new partner's choice
        // stays available through CommissionVendorId.
        if (_db != null && _id > 0)
            _db.SetPartnerCommissionVendor(_id, CommissionVendorId);
        // Each side setting writes only for a block that was shown and a value that changed, and
        // the credit and issuer writes need an existing id.
        SavePriceTierChoice();
        SaveStatementBalanceChoice();
        SaveTradeDocChoice();
        SaveIssuerChoice();
        SaveCreditChoice();
        DialogResult = DialogResult.OK;
    }

    internal bool HasCornerBoxForTest => _corners.Parent != null;
    internal string CornersTextForTest => _corners.Text;
    internal void SetCornersTextForTest(string text) => _corners.Text = text;
    internal void SaveForTest() => Save();

    /// <summary>
    /// An index of 0, -1 (an empty combo) or past the list gives 0. Index 2 gives
    /// _commissionVendors[1].Id.
    /// </summary>
    public long CommissionVendorId
        => _commissionVendor.SelectedIndex <= 0 || _commissionVendor.SelectedIndex - 1 >= _commissionVendors.Count
            ? 0 : _commissionVendors[_commissionVendor.SelectedIndex - 1].Id;

    /// <summary>사업자등록번호로 국세청 상태 확인 → 결과는 거래처 정보에 저장하지 않고 보여 준다.</summary>
    private async Task CheckBusinessStatusAsync()
    {
        if (_db == null) return;
        // Maps each character with UiHelpers.ToAsciiDigit, then keeps only ASCII digits, so
        // separators drop out.
        var bizNo = new string(_bizNo.Text.Select(UiHelpers.ToAsciiDigit).Where(char.IsAsciiDigit).ToArray());
        if (bizNo.Length != 10)
        {
            MessageBox.Show(this, "사업자등록번호 10자리를 입력한 뒤 확인하세요.", "사업자 상태확인");
            return;
        }
        var checkButton = FindCheckButton();
        // Disabled while the request runs so it cannot be sent twice at once.
        if (checkButton != null) checkButton.Enabled = false;
        try
        {
            var statuses = await BizCheckClient.StatusAsync(_db, [bizNo]);
            // The dialog may have been closed while awaiting; in that case nothing more is shown.
            if (IsDisposed) return;
            var top = statuses.FirstOrDefault();
            var (label, warned) = TaxInvoiceEditForm.BizText(top, _kind == PartnerKind.Supplier, false);
            // The partner record is not changed, but the result is kept as a setting keyed
            // "bizcheck." plus the digits, in the form time|optional "!" then the label.
            _db.SaveSetting("bizcheck." + bizNo, $"{DateTime.Now:yyyy-MM-dd HH:mm}|{(warned ? "!" : "")}{label}");
            // The closing date is added only when the status carries a non-empty one.
            var closedNote = top?.ClosedDate is { Length: > 0 } ? "\n폐업일: " + top.ClosedDate : "";
            MessageBox.Show(this, $"{InputFormat.BusinessNumber(bizNo)}\n\n{label}{closedNote}\n\n(조회만 하며 거래처 정보에 자동 저장하지 않습니다.)",
                "사업자 상태확인", MessageBoxButtons.OK, warned ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.Net.Http.HttpRequestException or TaskCanceledException or System.Text.Json.JsonException or KeyNotFoundException)
        {
            if (IsDisposed) return;
            MessageBox.Show(this, "국세청 확인을 못 했습니다 — 인터넷 연결과 라이선스 등록을 확인해 주세요. 저장은 그대로 됩니다." + (ex.Message.Length > 0 ? "\n(" + ex.Message + ")" : ""),
                "사업자 상태확인", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            // Re-enabled even after a failure, unless the button has already been disposed with
            // the form.
            if (checkButton != null && !checkButton.IsDisposed) checkButton.Enabled = true;
        }
    }

    private Button? FindCheckButton()
        => EnumerateChildren(this)
            .OfType<Button>().FirstOrDefault(b => b.Text.Contains("상태확인"));

    /// <summary>
    /// Depth-first walk that yields each control before its children, at every nesting level.
    /// </summary>
    internal static IEnumerable<Control> EnumerateChildren(Control c)
        => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(EnumerateChildren(x)));

    /// <summary>우편번호 검색으로 주소 선택 → 우편번호·기본 주소를 칸에 채운다(상세주소는 직접).</summary>
    private async void SearchAddress()
    {
        // The button is disabled and relabeled during the search, then restored in finally.
        _addrSearch.Enabled = false;
        var original = _addrSearch.Text;
        _addrSearch.Text = "검색 중…";
        try
        {
            var picked = await PostcodeSearch.SearchDialogAsync(this);
            if (IsDisposed) return;
            // A null result is reported as the search failing to open, and the user is asked to
            // type the address.
            if (picked != null)
            {
                _zip.Text = picked.ZipCode;
                _address.Text = picked.BestAddress;
                // Moves to the detail box, because the search fills only the zip code and the base
                // address.
                _addressDetail.Select();
            }
            else
            {
                MessageBox.Show(this, "주소 검색을 열지 못했습니다. 우편번호·주소를 직접 입력해 주세요.\n(검색은 인터넷 연결이 필요합니다.)", "주소검색");
            }
        }
        finally
        {
            if (!IsDisposed && !_addrSearch.IsDisposed)
            {
                _addrSearch.Enabled = true;
                _addrSearch.Text = original;
            }
        }
    }

    // ------------------------------------------------------ 사업자등록증 사본

    private void AttachLicense()
    {
        using var dlg = new OpenFileDialog
        {
            Title = "사업자등록증 사본 선택",
            Filter = "이미지 파일|*.jpg;*.jpeg;*.png;*.bmp;*.gif|모든 파일|*.*",
        };
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        try
        {
            var ext = Path.GetExtension(dlg.FileName);
            // The copy gets a fresh name of the form "lic_" plus 32 hex digits and the original
            // extension, so two attachments never collide.
            var name = $"lic_{Guid.NewGuid():N}{ext}";
            File.Copy(dlg.FileName, Path.Combine(LicenseDir, name), overwrite: true);
            // Only the file name is kept; the partner refers to it once Save builds the new Value.
            _licenseImage = name;
            RefreshLicense();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, "사본을 저장하지 못했습니다.\n" + ex.Message, "사업자등록증");
        }
    }

    private void RemoveLicense()
    {
        // Clears the reference only; the copied file stays in LicenseDir.
        _licenseImage = "";
        RefreshLicense();
    }

    private void OpenLicense()
    {
        var path = LicensePath;
        if (path == null) return;
        try
        {
            // Opens the file with the shell's associated program.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch
        {
            // 연결된 프로그램이 없으면 열지 않는다.
        }
    }

    private string? LicensePath
    {
        get
        {
            if (string.IsNullOrWhiteSpace(_licenseImage)) return null;
            var path = Path.Combine(LicenseDir, _licenseImage);
            // Null when nothing is attached or the file no longer exists, so callers treat a
            // missing file as no attachment.
            return File.Exists(path) ? path : null;
        }
    }

    private void RefreshLicense()
    {
        // Disposes the previous thumbnail before replacing it, so each refresh does not hold onto
        // the old bitmap.
        _thumb.Image?.Dispose();
        _thumb.Image = null;
        var path = LicensePath;
        if (path == null)
        {
            _licenseLabel.Text = "첨부된 사본 없음";
            return;
        }
        try
        {
            // ReadWrite sharing lets the file be read while another process has it open.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var img = Image.FromStream(stream);
            // Copies into a new Bitmap so the stream can close; an image from Image.FromStream
            // needs its stream open for its whole life.
            _thumb.Image = new Bitmap(img);
        }
        catch
        {
            // An unreadable file leaves no thumbnail, but the label still reports an attachment.
            _thumb.Image = null;
        }
        _licenseLabel.Text = "첨부됨 (더블클릭·[보기]로 열기)";
    }

    // ------------------------------------------------------ 레이아웃 도우미

    private static readonly Color Ink = UiTheme.TextStrong;
    private static readonly Color Muted = UiTheme.TextMuted;
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// The default box for most fields; its size and dock are set when it is placed by Full or
    /// Pair.
    /// </summary>
    private static TextBox Field() => new TextBox { BorderStyle = BorderStyle.FixedSingle };

    private static Label Lab(string text) =>
        new Label { Text = text, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = Ink };

    /// <summary>
    /// A 30-pixel heading row across all four columns.
    /// </summary>
    private void Section(TableLayoutPanel root, ref int row, string title)
    {
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
        var head = new StandardIconLabel
        {
            Text = title,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.BottomLeft,
            Font = new Font("맑은 고딕", 9.5f, FontStyle.Bold),
            ForeColor = Color.FromArgb(37, 99, 235),
            Margin = new Padding(0, 6, 0, 2),
        };
        root.Controls.Add(head, 0, row);
        root.SetColumnSpan(head, 4);
        row++;
    }

    /// <summary>
    /// A 34-pixel row whose input spans columns 1 to 3, with Enter moving to the next field.
    /// </summary>
    private void Full(TableLayoutPanel root, ref int row, string label, Control input)
    {
        input.Dock = DockStyle.Fill;
        input.Margin = new Padding(0, 3, 0, 3);
        input.KeyDown += NextOnEnter;
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        root.Controls.Add(Lab(label), 0, row);
        root.Controls.Add(input, 1, row);
        root.SetColumnSpan(input, 3);
        row++;
    }

    /// <summary>
    /// Used for multiline boxes, so NextOnEnter is not attached and Enter still inserts a new line.
    /// </summary>
    private void FullTall(TableLayoutPanel root, ref int row, string label, Control input, int height)
    {
        input.Dock = DockStyle.Fill;
        input.Margin = new Padding(0, 3, 0, 3);
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
        root.Controls.Add(Lab(label), 0, row);
        root.Controls.Add(input, 1, row);
        root.SetColumnSpan(input, 3);
        row++;
    }

    /// <summary>
    /// Two label/input pairs on one 34-pixel row, using all four columns.
    /// </summary>
    private void Pair(TableLayoutPanel root, ref int row, string l1, Control c1, string l2, Control c2)
    {
        foreach (var c in new Control[] { c1, c2 })
        {
            c.Dock = DockStyle.Fill;
            c.Margin = new Padding(0, 3, 0, 3);
            c.KeyDown += NextOnEnter;
        }
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        root.Controls.Add(Lab(l1), 0, row);
        root.Controls.Add(c1, 1, row);
        root.Controls.Add(Lab(l2), 2, row);
        root.Controls.Add(c2, 3, row);
        row++;
    }

    private void AddZipRow(TableLayoutPanel root, ref int row)
    {
        var line = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = new Padding(0, 2, 0, 2) };
        _zip.Margin = new Padding(0, 2, 6, 0);
        _zip.KeyDown += NextOnEnter;
        _addrSearch.Margin = new Padding(0);
        _addrSearch.Height = 28;
        line.Controls.Add(_zip);
        line.Controls.Add(_addrSearch);

        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
        root.Controls.Add(Lab("우편번호"), 0, row);
        root.Controls.Add(line, 1, row);
        root.SetColumnSpan(line, 3);
        row++;
    }

    private void AddLicenseRow(TableLayoutPanel root, ref int row)
    {
        var line = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = new Padding(0, 2, 0, 2) };
        _thumb.Margin = new Padding(0, 0, 10, 0);
        _thumb.DoubleClick += (_, _) => OpenLicense();

        var right = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Margin = new Padding(0) };
        var btns = new FlowLayoutPanel { WrapContents = false, AutoSize = true, Margin = new Padding(0) };
        var attach = UiHelpers.SoftButton("📷 사본 첨부");
        attach.Click += (_, _) => AttachLicense();
        var open = UiHelpers.SoftButton("보기");
        open.Click += (_, _) => OpenLicense();
        var remove = UiHelpers.SoftButton("제거");
        remove.Click += (_, _) => RemoveLicense();
        foreach (var b in new[] { attach, open, remove })
        {
            b.Height = 28;
            b.Margin = new Padding(0, 0, 6, 0);
            btns.Controls.Add(b);
        }
        right.Controls.Add(btns);
        right.Controls.Add(_licenseLabel);

        line.Controls.Add(_thumb);
        line.Controls.Add(right);

        // 96 pixels fit the 84-pixel thumbnail plus the line margins.
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 96));
        root.Controls.Add(Lab("사업자\n등록증"), 0, row);
        root.Controls.Add(line, 1, row);
        root.SetColumnSpan(line, 3);
        row++;
    }

    /// <summary>Enter로 다음 칸 이동, Enter 삼킴.</summary>
    private void NextOnEnter(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Enter)
        {
            // Suppressing the key stops the Enter from reaching the box.
            e.SuppressKeyPress = true;
            // Moves forward through tab stops, including nested controls, and wraps at the end.
            SelectNextControl((Control)sender!, true, true, true, true);
        }
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
        // F5 saves from anywhere in the form, because KeyPreview routes keys here first.
        if (e.KeyCode == Keys.F5)
        {
            e.SuppressKeyPress = true;
            Save();
            return;
        }
        base.OnKeyDown(e);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _thumb.Image?.Dispose();
            // A control that was never added to the form is not disposed with it, so the unused
            // corner box is released here.
            if (_corners.Parent == null) _corners.Dispose();   // 화면에 붙지 않은 코너 칸은 직접 정리
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// 이 거래처 매출이 발행될 사업자 고르기(여러 사업자번호를 운영할 때만 보인다).
    /// </summary>
    private void AddIssuerBlock(TableLayoutPanel root, ref int row)
    {
        // Built only with a database, for a store, when IssuerProfiles reports more than one
        // business (HasSubs).
        if (_db == null || _kind != PartnerKind.Store || !IssuerProfiles.HasSubs(_db)) return;
        _issuerChoices = IssuerProfiles.IssueChoices(_db);
        // A new partner starts with no stored key.
        _issuerLoaded = _id > 0 ? PartnerIssuers.KeyOf(_db, _id) : "";
        foreach (var profile in _issuerChoices) _issuer.Items.Add(profile.DisplayName);
        // A key that is not in the list gives -1, which Math.Max turns into 0, so the first choice
        // is selected.
        _issuer.SelectedIndex = Math.Max(0, _issuerChoices.FindIndex(p => p.Key == _issuerLoaded));
        new HelpTip().SetToolTip(_issuer, "이 거래처 매출을 어느 사업자 것으로 볼지 선택합니다. 부가세 계산과 세금계산서 발행이 그 사업자로 됩니다.");
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
        root.Controls.Add(Lab("발행 사업자"), 0, row);
        root.Controls.Add(_issuer, 1, row);
        root.SetColumnSpan(_issuer, 3);
        row++;
        ClientSize = new Size(ClientSize.Width, ClientSize.Height + 36);
        DialogFit.Apply(this);
    }

    /// <summary>
    /// Returns an empty key when nothing valid is selected.
    /// </summary>
    private string IssuerChosen => _issuer.SelectedIndex < 0 || _issuer.SelectedIndex >= _issuerChoices.Count
        ? "" : _issuerChoices[_issuer.SelectedIndex].Key;

    private void SaveIssuerChoice()
    {
        if (_id > 0) ApplyIssuerChoice(_id);
    }

    /// <summary>거래처 저장 때만 기록한다.</summary>
    internal void ApplyIssuerChoice(long partnerId)
    {
        if (_db == null || partnerId <= 0 || _issuerChoices.Count == 0) return;
        var chosen = IssuerChosen;
        // Nothing is written when the form's own partner keeps the same key.
        if (partnerId == _id && chosen == _issuerLoaded) return;
        // Read before Set so that a switch between taxed and exempt can be detected afterward.
        var oldExempt = PartnerIssuers.ExemptSale(_db, partnerId);
        PartnerIssuers.Set(_db, partnerId, chosen);

        // 사업자를 바꾸면(과세↔면세) 전에 넣은 매출의 부가세도 바뀌어야 계산대·명세서·보고서가 서로 맞는다.
        // 되돌릴 수 없는 일이라 반드시 묻는다.
        if (partnerId == _id && oldExempt != PartnerIssuers.ExemptSale(_db, partnerId)
            && (RecomputeAnswerForTest ?? (() => MessageBox.Show(this,
                "과세·면세가 바뀌었습니다. 이 거래처의 지난 매출 중 세금계산서를 안 낸 전표의 부가세도 다시 계산할까요?",
                "발행 사업자", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes))())
        {
            // Returns how many sales were recomputed; the message is shown only for a real answer
            // and a count above 0.
            var changed = _db.RecomputePartnerSaleVats(partnerId);
            if (RecomputeAnswerForTest == null && changed > 0)
                MessageBox.Show(this, $"매출 {changed:#,0}건의 부가세를 다시 계산했습니다.", "발행 사업자");
        }
    }

    internal ComboBox IssuerBoxForTest => _issuer;

    /// <summary>거래처 전잔액 옵션. 매출처면 '입금이 있으면 다음 명세표에 표시'도 같이 정한다. 저장은 거래처 저장 때.</summary>
    private void AddStatementBalanceBlock(TableLayoutPanel root, ref int row)
    {
        // Needs a database and a saved partner, so this block never appears when registering a new
        // partner.
        if (_db == null || _id <= 0) return;   // 거래처가 있어야 적용한다(등록 때는 옵션을 못 고친다).

        Section(root, ref row, "거래명세서");
        _statementBalance.Items.AddRange(StatementBalanceItems.Cast<object>().ToArray());
        _statementBalanceLoaded = StatementBalanceSettings.GetPartnerChoice(_db, _id);
        // The stored choice is used directly as the index, in the StatementBalanceItems order.
        _statementBalance.SelectedIndex = (int)_statementBalanceLoaded;
        new HelpTip().SetToolTip(_statementBalance,
            "이 거래처 거래명세서에 전잔액·입금액·할인액·현잔액을 찍을지 정합니다.\n"
            + "'환경설정 따름'이면 [환경설정 > 프린터와 인쇄]의 '거래명세서에 전잔액·현잔액 찍기'를 따릅니다.");
        var top = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = new Padding(0, 3, 0, 3) };
        _statementBalance.Margin = new Padding(0, 0, 8, 0);
        top.Controls.Add(_statementBalance);
        // Shows the current global setting next to the choice, so "환경설정 따름" can be read at a
        // glance.
        top.Controls.Add(new StandardIconLabel
        {
            Text = "(지금 환경설정: " + (StatementBalanceSettings.GlobalOn(_db) ? "찍기" : "안 찍기") + ")",
            AutoSize = true, ForeColor = Muted, Padding = new Padding(0, 5, 0, 0),
        });
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
        root.Controls.Add(Lab("전잔액"), 0, row);
        root.Controls.Add(top, 1, row);
        root.SetColumnSpan(top, 3);
        row++;
        _statementBalanceShown = true;

        // Counts the two rows added above; a store adds 36 more for the deposit line.
        var height = 66;   // 제목 줄(30)과 전잔액 줄(36)
        if (_kind == PartnerKind.Store)
        {
            _depositLine.Checked = StatementBalanceSettings.ShowDeposits(_db, _id);
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
            root.Controls.Add(Lab("입금 표시"), 0, row);
            root.Controls.Add(_depositLine, 1, row);
            root.SetColumnSpan(_depositLine, 3);
            row++;
            _depositLineShown = true;
            height += 36;
        }
        ClientSize = new Size(ClientSize.Width, ClientSize.Height + height);
        DialogFit.Apply(this);
    }

    private void SaveStatementBalanceChoice()
    {
        // The deposit flag is compared with the value now in the database rather than a copy taken
        // at load.
        if (_depositLineShown && _db != null && _depositLine.Checked != StatementBalanceSettings.ShowDeposits(_db, _id))
            StatementBalanceSettings.SetShowDeposits(_db, _id, _depositLine.Checked);
        if (!_statementBalanceShown || _db == null || _statementBalance.SelectedIndex < 0) return;
        // The index is cast back to the enum with the same order used when loading.
        var chosen = (StatementBalanceChoice)_statementBalance.SelectedIndex;
        if (chosen == _statementBalanceLoaded) return;
        StatementBalanceSettings.SetPartnerChoice(_db, _id, chosen);
        _statementBalanceLoaded = chosen;
    }

    internal bool DepositLineShownForTest => _depositLineShown;
    internal bool DepositLineCheckedForTest => _depositLine.Checked;

    internal bool StatementBalanceShownForTest => _statementBalanceShown;
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    internal int StatementBalanceIndexForTest { get => _statementBalance.SelectedIndex; set => _statementBalance.SelectedIndex = value; }

    /// <summary>거래명세서를 이 거래처에 어떻게 보낼지(TradeLink, 사업자번호가 있는 곳만).</summary>
    private void AddTradeDocBlock(TableLayoutPanel root, ref int row)
    {
        // Only an existing store with a database gets these rows.
        if (_db == null || _id <= 0 || _kind != PartnerKind.Store) return;
        var extra = 0;
        // The same-day question row appears whenever this block is built, even when sending is
        // unavailable.
        _sameDayAskLoaded = SameDaySaleGuard.IsAskEnabled(_db, _id);
        _sameDaySaleAsk.Checked = _sameDayAskLoaded;
        new HelpTip().SetToolTip(_sameDaySaleAsk,
            "하루에 여러 번 납품해 매번 묻는 창이 불편한 거래처는 꺼 두세요(기본: 켬).");
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
        root.Controls.Add(Lab("중복·추가 확인"), 0, row);
        root.Controls.Add(_sameDaySaleAsk, 1, row);
        root.SetColumnSpan(_sameDaySaleAsk, 3);
        row++;
        _sameDayAskShown = true;
        extra += 32;
        // Without document sending, only the 32-pixel question row is added, and the dialog grows
        // by 32.
        if (!TradeLink.SendAvailable(_db)) { ClientSize = new Size(ClientSize.Width, ClientSize.Height + extra); DialogFit.Apply(this); return; }
        _tradeDoc.Items.AddRange(TradeDocItems.Cast<object>().ToArray());
        _tradeDocLoaded = TradeLink.GetPartnerSend(_db, _id);
        // The stored send mode is used as the index, in TradeDocItems order.
        _tradeDoc.SelectedIndex = (int)_tradeDocLoaded;
        new HelpTip().SetToolTip(_tradeDoc,
            "이 거래처가 바로장부를 쓰면 거래명세서를 거래처의 매입 검수함으로 보냅니다(시범).\n"
            + "'자동'이면 명세서를 인쇄할 때 함께 보내고, '버튼으로만'이면 [📨 명세서 보내기]를 눌렀을 때만 보냅니다.");
        var line = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = new Padding(0, 3, 0, 3) };
        _tradeDoc.Margin = new Padding(0, 0, 8, 0);
        line.Controls.Add(_tradeDoc);
        line.Controls.Add(new StandardIconLabel
        {
            Text = "(사업자번호가 있는 거래처만 · 받는 곳이 바로장부 시범 매장일 때만 들어갑니다)",
            AutoSize = true, ForeColor = Muted, Padding = new Padding(0, 5, 0, 0),
        });
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
        root.Controls.Add(Lab("명세서 보내기"), 0, row);
        root.Controls.Add(line, 1, row);
        root.SetColumnSpan(line, 3);
        row++;
        _tradeDocShown = true;
        // Adds the question row and the send row, 32 + 36 = 68 pixels.
        ClientSize = new Size(ClientSize.Width, ClientSize.Height + extra + 36);
        DialogFit.Apply(this);
    }

    private void SaveTradeDocChoice()
    {
        // The same-day flag is written only when it differs from the value loaded.
        if (_sameDayAskShown && _db != null && _sameDaySaleAsk.Checked != _sameDayAskLoaded)
        {
            SameDaySaleGuard.SetAskEnabled(_db, _id, _sameDaySaleAsk.Checked);
            _sameDayAskLoaded = _sameDaySaleAsk.Checked;
        }
        // The send mode is saved only when its row was built and a mode is selected.
        if (!_tradeDocShown || _db == null || _tradeDoc.SelectedIndex < 0) return;
        var chosen = (TradeLink.PartnerSend)_tradeDoc.SelectedIndex;
        if (chosen == _tradeDocLoaded) return;
        TradeLink.SetPartnerSend(_db, _id, chosen);
        _tradeDocLoaded = chosen;
    }

    internal bool TradeDocShownForTest => _tradeDocShown;
    internal bool SameDaySaleAskShownForTest => _sameDayAskShown;
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    internal bool SameDaySaleAskCheckedForTest { get => _sameDaySaleAsk.Checked; set => _sameDaySaleAsk.Checked = value; }
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    internal int TradeDocIndexForTest { get => _tradeDoc.SelectedIndex; set => _tradeDoc.SelectedIndex = value; }

    private void AddPriceTierBlock(TableLayoutPanel root, ref int row)
    {
        // Only an existing store with a database gets a tier row.
        if (_db == null || _id <= 0 || _kind != PartnerKind.Store) return;   // 등록은 옵션을 못 고친다
        _priceTier.Items.AddRange(TierItems.Cast<object>().ToArray());
        _priceTierLoaded = PriceTiers.PartnerTier(_db, _id);
        // The stored tier number is used as the index: 0 is none, 1 to 3 are the tiers.
        _priceTier.SelectedIndex = _priceTierLoaded;
        new HelpTip().SetToolTip(_priceTier,
            "매출 입력 때 이 거래처에 품목의 몇 순위 매출단가를 넣을지 정합니다.\n"
            + "순위 단가는 품목 수정 창에서 정합니다. 거래처 가격표에 따로 정한 값이 있으면 그게 먼저입니다.");
        var line = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = new Padding(0, 3, 0, 3) };
        _priceTier.Margin = new Padding(0, 0, 8, 0);
        line.Controls.Add(_priceTier);
        line.Controls.Add(new StandardIconLabel
        {
            Text = "(매출 규모에 따라 — 품목 수정 창의 1·2·3순위 단가)",
            AutoSize = true, ForeColor = Muted, Padding = new Padding(0, 5, 0, 0),
        });
        root.RowStyles.Add(new RowStyle(SizeType.Absolute, 36));
        root.Controls.Add(Lab("단가 등급"), 0, row);
        root.Controls.Add(line, 1, row);
        root.SetColumnSpan(line, 3);
        row++;
        _priceTierShown = true;
        ClientSize = new Size(ClientSize.Width, ClientSize.Height + 36);
        DialogFit.Apply(this);
    }

    private void SavePriceTierChoice()
    {
        // Writes nothing when the row is hidden, nothing is selected, or the tier is unchanged.
        if (!_priceTierShown || _db == null || _priceTier.SelectedIndex < 0
            || _priceTier.SelectedIndex == _priceTierLoaded) return;
        PriceTiers.SetPartnerTier(_db, _id, _priceTier.SelectedIndex);
        // Updates the loaded value so a second save with the same tier writes nothing.
        _priceTierLoaded = _priceTier.SelectedIndex;
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    internal int PriceTierIndexForTest { get => _priceTier.SelectedIndex; set => _priceTier.SelectedIndex = value; }
    internal bool PriceTierShownForTest => _priceTierShown;
}
