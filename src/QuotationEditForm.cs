/*
 * Dialog for entering or editing one quotation. It has header fields (date, partner, business
 * number, title, validity days, VAT mode), an item grid, auto-written notes, a totals line, and
 * save, draft and preview buttons. The constructor builds the layout, wires the events, and only
 * then fills the controls from the seed document. Item rows are filled by name autocomplete,
 * barcode scan or direct typing, through OnPickItemCand or OnItemCellEdited, and each path
 * recomputes the totals from ItemsFromGrid. Save checks the input, works out a status and stores
 * the built document in Value with DialogResult OK. The internal members at the end expose state
 * to tests.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace JalvaTec;

sealed class QuotationEditForm : FitDialogForm
{
    readonly AppDb _db;
    /// <summary>
    /// Zero means a new document, which also picks the window title. The id is passed unchanged
    /// into BuildValue.
    /// </summary>
    readonly long _id;
    readonly DateTimePicker _date;
    readonly TextBox _partner, _bizNo, _title, _notes;
    readonly NumericUpDown _validDays;
    readonly RadioButton _vatExcl, _vatIncl, _vatFree;
    readonly DataGridView _items;
    /// <summary>
    /// Filled by BuildItemCands. The autocomplete and scan lambdas read this field each time they
    /// run, so they see a reassigned list.
    /// </summary>
    List<ItemSuggest.Cand> _itemCands;
    GridItemAutoComplete? _itemAutoComplete;
    readonly Label _totals;
    /// <summary>
    /// Status of the seed document. Save and ShowPreview use it so that reopening an already issued
    /// document does not reset its status.
    /// </summary>
    readonly string _status;

    // 견적서는 관례상 "특기사항" 칸에 작성 메모를 적는다. 사용자가 직접 고치기 전까지는
    // 부가세 방식·유효기간에 따라 자동 작성한다
    // (임시저장한 건을 다시 열 때 날아가지 않도록 여기에 보관).
    bool _notesUserEdited;
    /// <summary>
    /// True only while SetNotes writes, so the TextChanged handler can tell code writes apart from
    /// typing.
    /// </summary>
    bool _settingNotes;

    /// <summary>
    /// Starts as the seed and is replaced only by a successful Save, so a cancelled dialog leaves
    /// the seed here.
    /// </summary>
    public BusinessDocument? Value { get; private set; }

    public QuotationEditForm(AppDb db, BusinessDocument seed)
    {
        _db = db;
        _id = seed.Id;
        _status = seed.Status;
        Value = seed;
        Text = _id == 0 ? "견적서 입력" : "견적서 수정";
        Size = new Size(880, 720);
        StartPosition = FormStartPosition.CenterParent;
        Font = UiHelpers.BaseFont;
        BackColor = Color.White;

        // Adds a header-font label in front of the next control in a row panel.
        void L(FlowLayoutPanel bg, string t) =>
            bg.Controls.Add(new StandardIconLabel { Text = t, AutoSize = true, Padding = new Padding(8, 8, 2, 0), Font = UiHelpers.HeaderFont });

        _date = new DateTimePicker { Width = 120, Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd" };
        _partner = new TextBox { Width = 180 };
        // 사업자번호는 거래처(상대방)의 것을 받는다
        _bizNo = new TextBox { Width = 120, PlaceholderText = "000-00-00000" };
        _title = new TextBox { Width = 260 };
        // Validity is limited to 1 to 365 days and starts at 30. Loaded values are clamped to the
        // same range further down.
        _validDays = new NumericUpDown { Minimum = 1, Maximum = 365, Value = 30, Width = 60 };
        _validDays.TextAlign = HorizontalAlignment.Right;
        _vatExcl = new RadioButton { Text = "부가세 별도", AutoSize = true, Checked = true };
        _vatIncl = new RadioButton { Text = "부가세 포함", AutoSize = true };
        _vatFree = new RadioButton { Text = "면세", AutoSize = true };

        _items = UiHelpers.Grid("QuotationItems");
        _itemCands = new List<ItemSuggest.Cand>();
        _notes = new TextBox { Multiline = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };
        _totals = new StandardIconLabel
        {
            AutoSize = true,
            Font = new Font("맑은 고딕", 12, FontStyle.Bold),
            ForeColor = Color.FromArgb(29, 78, 216),
            Padding = new Padding(10, 8, 0, 0),
        };

        var outer = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(16),
            RowCount = 6,
        };
        outer.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
        outer.RowStyles.Add(new RowStyle(SizeType.Absolute, 40));
        outer.RowStyles.Add(new RowStyle(SizeType.Percent, 62));
        outer.RowStyles.Add(new RowStyle(SizeType.Percent, 38));
        outer.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
        outer.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));
        Controls.Add(outer);

        // ① 견적일자 · 거래처 · 사업자번호
        var l1 = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
        L(l1, "견적일자");
        l1.Controls.Add(_date);
        L(l1, "거래처");
        l1.Controls.Add(_partner);
        L(l1, "사업자번호");
        l1.Controls.Add(_bizNo);
        outer.Controls.Add(l1, 0, 0);

        // ② 견적제목 · 유효기간 · 부가세 방식
        var l2 = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
        L(l2, "견적제목");
        l2.Controls.Add(_title);
        L(l2, "유효기간");
        l2.Controls.Add(_validDays);
        l2.Controls.Add(new StandardIconLabel { Text = "일", AutoSize = true, Padding = new Padding(2, 8, 8, 0) });
        _vatExcl.Padding = _vatIncl.Padding = _vatFree.Padding = new Padding(4, 8, 4, 0);
        l2.Controls.AddRange(new Control[] { _vatExcl, _vatIncl, _vatFree });
        outer.Controls.Add(l2, 0, 1);

        // ③ 품목
        _items.ReadOnly = false;
        _items.AllowUserToAddRows = false;
        _items.AllowUserToDeleteRows = true;
        _items.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
        _items.RowTemplate.Height = 28;
        // These column names are the string keys used by every cell lookup in this class. Renaming
        // one means changing every index that uses it.
        foreach (var (name, header, width) in new[]
        {
            ("Code", "품목코드", 80), ("Name", "품          목", 220), ("Spec", "규격", 80),
            ("Unit", "단위", 55), ("Qty", "수량", 70), ("Price", "단  가", 95), ("Amount", "공 급 가 액", 110),
        })
            _items.Columns.Add(new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = width });
        // 품명만 남는 폭을 모두 쓴다
        _items.Columns["Name"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        foreach (var c in new[] { "Qty", "Price", "Amount" })
        {
            _items.Columns[c].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            // Shows thousands separators and at most two decimals, so 1234.5 displays as 1,234.5
            // and 1500 as 1,500.
            _items.Columns[c].DefaultCellStyle.Format = "#,0.##";
        }
        // Every typed edit in the grid goes through OnItemCellEdited once the cell leaves edit
        // mode.
        _items.CellEndEdit += (_, e) => OnItemCellEdited(e.RowIndex, e.ColumnIndex);
        // The Enter-flow settings apply only when UiHelpers.Grid returned an EnterFlowGrid.
        // Otherwise the grid keeps its default Enter behavior.
        if (_items is EnterFlowGrid ueg)
        {
            ueg.EnterMovesRight = true;                    // 단가까지 채우면 금액에 멈추고 Enter면 행 이동
            ueg.EnterCommitColumn = "Amount";
            // 품목코드는 들어올 수도 있으나(스캔·클릭) 품명에서 Enter로 넘어가지 않는다
            ueg.FlowSkipColumns.Add("Code");
        }

        var itemsBox = new StandardIconGroupBox
        {
            Dock = DockStyle.Fill,
            Text = "품목  (품목명 입력 → 목록에서 ↑↓·Enter로 선택 → 규격·단위·단가 자동, 수량·단가 입력 후 Enter면 다음 품목으로. 품목코드는 필요시 마우스 클릭)",
            Padding = new Padding(6),
            Font = UiHelpers.HeaderFont,
        };
        itemsBox.Controls.Add(_items);
        outer.Controls.Add(itemsBox, 0, 2);
        BuildItemCands();
        // Watches the Name column and reads candidates through the lambda. On a pick it calls
        // OnPickItemCand, then MoveToQty puts the caret in the quantity cell.
        _itemAutoComplete = new GridItemAutoComplete(
            this,
            _items,
            "Name",
            () => _itemCands,
            OnPickItemCand,
            MoveToQty,
            pickLeavesEditing: false);

        // Scan stays null unless the grid is an EnterFlowGrid, so barcode input exists only in
        // that case.
        if (_items is EnterFlowGrid egScan)
            Scan = new GridBarcodeScan(egScan, _db)
            {
                RowProductId = row =>
                {
                    // 이름으로 고른 품목과 바코드로 찍은 품목이 같은 매핑을 쓰도록
                    string nm = Convert.ToString(_items.Rows[row].Cells["Name"].Value) ?? "";
                    string cd = Convert.ToString(_items.Rows[row].Cells["Code"].Value) ?? "";
                    // Returns 0 when the name cell is empty or no candidate matches both the name
                    // and the code of the row.
                    return nm.Length == 0 ? 0 : _itemCands.FirstOrDefault(c => c.Name == nm && c.Code == cd)?.ProductId ?? 0L;
                },
                FillRow = (row, pid) =>
                {
                    // Returns false when the scanned product id is not among the active-product
                    // candidates, and the row is left as it was.
                    var c = _itemCands.FirstOrDefault(c => c.ProductId == pid);
                    if (c == null) return false;
                    _items.Rows[row].Cells["Name"].Value = c.Name;
                    OnPickItemCand(row, c);                // 규격·단위·판매단가·확정행 보정은 이름 선택과 같은 경로
                    return true;
                },
                QtyChanged = row =>
                {
                    var r = _items.Rows[row];
                    // Always rewrites Amount as quantity times price. For example, 3 × 1500 gives
                    // 4500, even when the result is 0, unlike the edit path, which writes only
                    // positive amounts.
                    r.Cells["Amount"].Value = UiHelpers.DecimalFrom(r.Cells["Qty"].Value) * UiHelpers.DecimalFrom(r.Cells["Price"].Value);
                    RecomputeTotals();
                },
                PosMode = () => GridBarcodeScan.PosModeFor(_db, "quote", true),
                OnCommand = _ => { System.Media.SystemSounds.Hand.Play(); return true; },  // 견적서에는 재고가 없다
                ProductIdByCode = code => _itemCands.FirstOrDefault(c => c.Code == code)?.ProductId ?? 0L,
                BlankRow = () =>
                {
                    // Reuses the first row whose name is blank. Only when every row has a name is
                    // a new row appended, and its index is returned.
                    for (int r = 0; r < _items.Rows.Count; r++)
                        if (string.IsNullOrWhiteSpace(Convert.ToString(_items.Rows[r].Cells["Name"].Value))) return r;
                    return _items.Rows.Add();
                },
            };

        var notesBox = new StandardIconGroupBox
        {
            Dock = DockStyle.Fill,
            Text = "특기사항  (부가세 방식·유효기간에 따라 자동 작성됩니다. 직접 고칠 수 있어요)",
            Padding = new Padding(6),
            Font = UiHelpers.HeaderFont,
        };
        notesBox.Controls.Add(_notes);
        outer.Controls.Add(notesBox, 0, 3);

        // ⑤ 합계
        var l3 = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
        l3.Controls.Add(_totals);
        outer.Controls.Add(l3, 0, 4);

        // ⑥ 버튼
        var l4 = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
        var ok = UiHelpers.PrimaryButton("저장(F5)");
        ok.Click += (_, _) => Save(false);
        var draft = UiHelpers.SoftButton("임시저장");
        draft.Click += (_, _) => Save(true);
        var cancel = UiHelpers.SoftButton("취소(Esc)");
        cancel.Click += (_, _) => DialogResult = DialogResult.Cancel;
        var preview = UiHelpers.SoftButton("🖨 견적서 미리보기 (F9)");
        preview.Width = 190;
        preview.Click += (_, _) => ShowPreview();
        l4.Controls.AddRange(new Control[] { ok, draft, cancel, preview });
        outer.Controls.Add(l4, 0, 5);

        CancelButton = cancel;                         // 일부러 AcceptButton 없음: Enter는 거래처 칸 보완 뒤 다음 칸으로만
        KeyPreview = true;                             // F9 미리보기·푸터 단축키는 폼이 직접 받는다
        KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.F9) { ShowPreview(); e.Handled = true; }
            else if (e.KeyCode == Keys.F5) { Save(false); e.Handled = true; }
        };

        // ---- 거래처: 목록 검색 후보 + Tab/Enter 이탈 시 사업자번호 자동 ----
        var partnerNames = _db.GetPartners(PartnerKind.Store).Where(x => x.IsActive).Select(x => x.Name).ToList();
        PartnerSuggest.Attach(_partner, () => partnerNames);
        // Leaving the partner box and pressing Enter both look up the business number. Enter then
        // jumps to the title, past the business-number box.
        _partner.Leave += (_, _) => FillFromPartner();
        _partner.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter) { e.Handled = e.SuppressKeyPress = true; FillFromPartner(); _title.Focus(); }
        };

        // ---- 사업자번호·견적제목 칸에서 Enter는 다음 칸으로 ----
        _bizNo.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter) { e.Handled = e.SuppressKeyPress = true; _title.Focus(); }
        };
        _title.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter) { e.Handled = e.SuppressKeyPress = true; FocusFirstItemNameCell(); }
        };

        // ---- 부가세 방식·유효기간이 바뀌면 특기사항도 다시 적는다 ----
        _vatExcl.CheckedChanged += (_, _) => { RefreshNotesIfAuto(); RecomputeTotals(); };
        _vatIncl.CheckedChanged += (_, _) => { RefreshNotesIfAuto(); RecomputeTotals(); };
        _vatFree.CheckedChanged += (_, _) => { RefreshNotesIfAuto(); RecomputeTotals(); };
        _validDays.ValueChanged += (_, _) => RefreshNotesIfAuto();
        // Any change not made through SetNotes marks the notes as user-edited. From then on
        // RefreshNotesIfAuto stops writing the default text.
        _notes.TextChanged += (_, _) => { if (!_settingNotes) _notesUserEdited = true; };

        // ---- 기존 건 채우기 ----
        _date.Value = seed.DocDate;
        _partner.Text = seed.PartnerName;
        _bizNo.Text = seed.BizNo;
        _title.Text = seed.Title;
        _validDays.Value = Math.Clamp(seed.ValidDays, 1, 365);    // 범위를 벗어난 값은 1~365로 맞춘다
        // Exactly one radio ends up checked. Any stored VatMode other than "포함" or "면세" loads as
        // "별도".
        _vatIncl.Checked = seed.VatMode == "포함";
        _vatFree.Checked = seed.VatMode == "면세";
        _vatExcl.Checked = !_vatIncl.Checked && !_vatFree.Checked;

        var items = QuotationItems.Parse(seed.ItemsJson);
        // Zero quantities, prices and amounts load as empty strings, so those cells show blank
        // instead of 0.
        foreach (var it in items)
            _items.Rows.Add(it.Code, it.Name, it.Spec, it.Unit,
                it.Qty != 0 ? (object)it.Qty : "", it.Price != 0 ? (object)it.Price : "", it.Amount != 0 ? (object)it.Amount : "");
        // 모두 8줄이 되도록 이어서 적을 빈 줄을 채운다
        for (int i = items.Count; i < 8; i++) _items.Rows.Add();

        // 임시저장한 메모가 있으면 그대로 두고, 없으면 자동 작성문을 채운다
        if (seed.Memo.Trim().Length > 0)
        {
            _notesUserEdited = true;
            _notes.Text = seed.Memo;
        }
        else
            SetNotes(QuotationMath.DefaultNotes(VatMode, (int)_validDays.Value));

        RecomputeTotals();
    }

    /// <summary>
    /// The VAT mode is read from the radios and falls back to "별도" when neither of the other two is
    /// checked.
    /// </summary>
    string VatMode => _vatIncl.Checked ? "포함" : _vatFree.Checked ? "면세" : "별도";

    // ---- 품목 자동완성 후보(활성 상품 전체)
    void BuildItemCands()
    {
        // Maps every active product to a candidate with a zero in the fifth slot, null in the
        // three optional slots and no group role.
        _itemCands = _db.GetActiveProducts().Select(p => new ItemSuggest.Cand(p.Id, p.Code, p.Name, p.Origin, p.Spec, p.Unit, p.DefaultSalePrice, p.DefaultPurchasePrice, 0, p.Grade, null, null, null, 0m, ProductGroupRole.None)).ToList();
    }

    void OnPickItemCand(int rowIndex, ItemSuggest.Cand cand)
    {
        var row = _items.Rows[rowIndex];
        row.Cells["Code"].Value = cand.Code;
        row.Cells["Spec"].Value = cand.Spec;
        row.Cells["Unit"].Value = cand.Unit;
        // Fills the price only when the cell is zero or blank and the product has a positive sale
        // price, so a price the user typed is kept.
        if (UiHelpers.DecimalFrom(row.Cells["Price"].Value) == 0 && cand.SalePrice > 0)
            row.Cells["Price"].Value = cand.SalePrice;
        var amt = UiHelpers.DecimalFrom(row.Cells["Qty"].Value) * UiHelpers.DecimalFrom(row.Cells["Price"].Value);
        // Amount is written only when quantity times price is positive. With a blank quantity, any
        // earlier amount stays.
        if (amt > 0) row.Cells["Amount"].Value = amt;
        RecomputeTotals();
        // Runs after every pick, so picking into the last row always opens a new blank row below
        // it.
        EnsureTrailingBlankRow();                      // 확정행 보정
    }

    internal GridBarcodeScan? Scan { get; private set; }    // 시험이 바코드 입력 경로를 그대로 찌르는 창구

    internal DataGridView ItemsGridForTest => _items;      // 바코드 시험이 행을 직접 확인할 창구

    void MoveToQty(int rowIndex)
    {
        // Errors from setting CurrentCell or starting the edit are ignored, and focus stays where
        // it was.
        try { _items.CurrentCell = _items.Rows[rowIndex].Cells["Qty"]; _items.BeginEdit(true); }
        catch (InvalidOperationException) { }
        catch (ArgumentException) { }
    }

    void FocusFirstItemNameCell()
    {
        try
        {
            // Picks the first row with a blank name and falls back to the first row. With no rows
            // at all, nothing happens.
            var row = _items.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => string.IsNullOrWhiteSpace(Convert.ToString(r.Cells["Name"].Value)))
                      ?? (_items.Rows.Count > 0 ? _items.Rows[0] : null);
            if (row != null)
            {
                _items.Focus();
                _items.CurrentCell = row.Cells["Name"];
                _items.BeginEdit(true);
            }
        }
        catch (InvalidOperationException) { }
        catch (ArgumentException) { }
    }

    void EnsureTrailingBlankRow()
    {
        // Adds at most one row, and only when the last row already has a name. An empty grid is
        // left empty.
        if (_items.Rows.Count == 0) return;
        var rows = _items.Rows;
        if (!string.IsNullOrWhiteSpace(Convert.ToString(rows[rows.Count - 1].Cells["Name"].Value)))
            _items.Rows.Add();
    }

    // ---- 특기사항 ----
    void SetNotes(string text)
    {
        _settingNotes = true;
        _notes.Text = text;
        _settingNotes = false;
    }

    void RefreshNotesIfAuto()
    {
        // While the notes are auto, they are regenerated from scratch. Once edited, the current
        // text goes to QuotationMath.NotesFor with the mode and days, and the result is written
        // back.
        if (!_notesUserEdited)
            SetNotes(QuotationMath.DefaultNotes(VatMode, (int)_validDays.Value));
        else
            SetNotes(QuotationMath.NotesFor(_notes.Text, VatMode, (int)_validDays.Value));
    }

    // ---- 거래처 → 사업자번호 자동 ----
    void FillFromPartner()
    {
        var name = _partner.Text.Trim();
        // A blank partner name skips the lookup, so the business number stays as it is.
        if (name.Length == 0) return;
        var partners = _db.GetPartners(PartnerKind.Store);
        // Tries FindByName as is, then again with the extra true argument, if the first lookup
        // finds nothing.
        var p = PartnerEntryFilter.FindByName(partners, name) ?? PartnerEntryFilter.FindByName(partners, name, true);
        // The number is replaced only when the registered number is not blank. An empty
        // registration keeps whatever the user typed.
        if (p != null && p.BusinessNumber.Trim().Length > 0)
            _bizNo.Text = p.BusinessNumber.Trim();      // 비어 있을 때만이 아니라 등록값으로 갱신
    }

    void OnItemCellEdited(int rowIndex, int columnIndex)
    {
        // Negative indices, such as a header cell, are ignored.
        if (rowIndex < 0 || columnIndex < 0) return;
        var row = _items.Rows[rowIndex];
        decimal D(string c) => UiHelpers.DecimalFrom(row.Cells[c].Value);
        var col = _items.Columns[columnIndex].Name;

        if (col == "Name")
        {
            var name = (Convert.ToString(row.Cells["Name"].Value) ?? "").Trim();
            if (name.Length > 0)
            {
                // 상품 원장에서 품명으로 찾아 걸리면 비어 있는 품목코드·규격·단위와 단가를
                // 채운다. 품명이 같은 품목이 여럿이면 활성 품목 중 앞의 것.
                var prod = _db.GetActiveProducts(name).FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (prod != null)
                {
                    // Code, spec and unit are filled only where the cell is blank, so values
                    // entered earlier are kept.
                    if (string.IsNullOrWhiteSpace(Convert.ToString(row.Cells["Code"].Value))) row.Cells["Code"].Value = prod.Code;
                    if (string.IsNullOrWhiteSpace(Convert.ToString(row.Cells["Spec"].Value))) row.Cells["Spec"].Value = prod.Spec;
                    if (string.IsNullOrWhiteSpace(Convert.ToString(row.Cells["Unit"].Value))) row.Cells["Unit"].Value = prod.Unit;
                    // A fixed sale price for this product wins over the product's default sale
                    // price. Either one is written only when the current price is zero and the
                    // chosen price is positive.
                    var fixedP = TransactionEditForm.FixedPrice(_db, prod.Id, TransactionKind.Sale);
                    var p = fixedP ?? prod.DefaultSalePrice;
                    if (D("Price") == 0 && p > 0) row.Cells["Price"].Value = p;
                }
            }
        }

        // 수량·단가·금액은 숫자만 남긴다. 비운 칸은 빈 칸 그대로 둔다("" 저장).
        if (col is "Qty" or "Price" or "Amount")
        {
            string raw = (Convert.ToString(row.Cells[col].Value) ?? "").Trim();
            // Non-blank text is replaced by the decimal that UiHelpers.DecimalFrom parses from it.
            // Blank text becomes "", so the cell stays empty instead of showing 0.
            row.Cells[col].Value = raw.Length == 0 ? "" : (object)D(col);
        }

        // Editing Amount itself skips this step, so a typed amount survives until quantity, price
        // or name is edited again.
        if (col is "Qty" or "Price" or "Name")
        {
            var amt = D("Qty") * D("Price");
            if (amt > 0) row.Cells["Amount"].Value = amt;
        }
        RecomputeTotals();
        // 품명을 새로 채우면 아래에 이어서 적을 빈 줄을 한 줄 보장한다
        if (col == "Name") EnsureTrailingBlankRow();
    }

    /// <summary>
    /// Builds the saved and totalled item list from the grid. Rows with a blank name are skipped,
    /// even if they hold numbers.
    /// </summary>
    List<QuotationItem> ItemsFromGrid()
    {
        var list = new List<QuotationItem>();
        foreach (DataGridViewRow row in _items.Rows)
        {
            string S(string c) => (Convert.ToString(row.Cells[c].Value) ?? "").Trim();
            decimal D(string c) => UiHelpers.DecimalFrom(row.Cells[c].Value);
            var name = S("Name");
            if (name.Length == 0) continue;
            var qty = D("Qty");
            var price = D("Price");
            var amount = D("Amount");
            // A blank or zero amount falls back to quantity times price. For example, quantity 2
            // and price 700 give 1400, while a typed amount of 5000 is kept even if it differs.
            if (amount == 0) amount = qty * price;
            list.Add(new QuotationItem(S("Code"), name, S("Spec"), S("Unit"), qty, price, amount));
        }
        return list;
    }

    void RecomputeTotals()
    {
        // Totals always come from the current grid and VAT mode. In the exempt mode, the word "면세"
        // is shown instead of a tax figure.
        var (supply, vat, total) = QuotationMath.Compute(ItemsFromGrid(), VatMode);
        _totals.Text = $"공급가액 {UiHelpers.Money(supply)}     세액 {(VatMode == "면세" ? "면세" : UiHelpers.Money(vat))}     합계 {UiHelpers.Money(total)} 원";
    }

    BusinessDocument BuildValue(string status)
    {
        var items = ItemsFromGrid();
        // The stored total is the Total that QuotationMath.Compute gives for the same items and
        // mode, so it matches the totals line.
        var total = QuotationMath.Compute(items, VatMode).Total;
        return new BusinessDocument(
            _id, "견적서", _date.Value.Date, _partner.Text.Trim(), _title.Text.Trim(), total,
            status, _notes.Text.Trim(), QuotationItems.ToJson(items),
            VatMode, (int)_validDays.Value, _bizNo.Text.Trim());
    }

    void ShowPreview()
    {
        if (string.IsNullOrWhiteSpace(_partner.Text))
        {
            MessageBox.Show(this, "거래처를 입력하세요.", "견적서");
            return;
        }
        // The preview is built with the seed status, or "작성" when that is empty. It does not
        // change Value or the seed.
        using var f = new QuotationPrintForm(_db, BuildValue(_status.Length > 0 ? _status : "작성"), false);
        f.ShowDialog(this);
        // 미리보기에서 부가세 방식을 바꾸면 입력 폼에도 반영한다
        if (f.ChangedVatMode is { } m) SetVatModeForTest(m);
    }

    void Save(bool draft)
    {
        if (string.IsNullOrWhiteSpace(_partner.Text))
        {
            MessageBox.Show(this, "거래처를 입력하세요.", "견적서");
            return;
        }
        // At least one row must have a name. Rows with only numbers do not count.
        if (ItemsFromGrid().Count == 0)
        {
            MessageBox.Show(this, "품목을 1행 이상 입력하세요.", "견적서");
            return;
        }
        // 임시저장은 '작성' 상태 유지. 이미 발행·종결된 문서를 다시 연 경우
        // 그 상태를 되돌리지는 않는다.
        var status = _status == "작성" || _status.Length == 0 ? (draft ? "작성" : "발행") : _status;
        Value = BuildValue(status);
        // Setting DialogResult closes the modal dialog, and the caller reads Value.
        DialogResult = DialogResult.OK;
    }

    // ---- 시험 보조 ----
    internal void SetPartnerForTest(string name) => _partner.Text = name;
    internal void SetItemForTest(string name, decimal qty, decimal price)
    {
        // Throws when no row has a blank name, because First finds no match.
        var row = _items.Rows.Cast<DataGridViewRow>().First(r => string.IsNullOrWhiteSpace(Convert.ToString(r.Cells["Name"].Value)));
        row.Cells["Name"].Value = name;
        row.Cells["Qty"].Value = qty;
        row.Cells["Price"].Value = price;
        row.Cells["Amount"].Value = qty * price;
        RecomputeTotals();
    }
    internal void SetVatModeForTest(string mode)
    {
        _vatIncl.Checked = mode == "포함";
        _vatFree.Checked = mode == "면세";
        // Applies the mode through the radios, so the same CheckedChanged handlers run as for a
        // click.
        _vatExcl.Checked = mode == "별도";
    }
    internal string NotesForTest => _notes.Text;
    internal bool SaveForTest(bool draft = false)
    {
        Save(draft);
        // Returns true only when the checks passed and the dialog result became OK.
        return DialogResult == DialogResult.OK;
    }
    internal int ItemCandCountForTest => _itemCands.Count;
    internal List<long> ItemCandIdsForTest => _itemCands.Select(c => c.ProductId).ToList();
    internal string ItemCellForTest(int row, string column) => Convert.ToString(_items.Rows[row].Cells[column].Value) ?? "";
    internal void ShowSuggestForTest(int row, string query) => _itemAutoComplete?.ShowForTest(row, query);
    internal int SuggestVisibleCountForTest => _itemAutoComplete?.VisibleCountForTest ?? 0;
    internal int ItemRowCountForTest => _items.Rows.Count;
    // Enter가 저장 버튼을 누르는 길을 끊어 뒀는지 확인(거래처 칸 Enter가 바로 저장으로 튀지 않도록)
    internal bool HasNoAcceptButtonForTest => AcceptButton == null;
    // 품목코드 칸이 Enter 흐름에서 빠졌는지(스캔·클릭으로 들어오므로 Tab 이동은 그대로)
    internal bool CodeSkippedForTest => _items is EnterFlowGrid g && g.FlowSkipColumns.Contains("Code");
    internal string BizNoForTest => _bizNo.Text;
    internal void SetBizNoForTest(string v) => _bizNo.Text = v;
    internal void FillFromPartnerForTest() => FillFromPartner();
    /// <summary>품목 칸에 품명을 손으로 친 상황을 그대로 흉내 낸다(Tab으로 행을 넘어가는 경우)</summary>
    internal void TypeItemNameForTest(int row, string name)
    {
        // Setting the cell value in code raises no CellEndEdit, so the edit handler is called
        // directly, as typing and tabbing away would do.
        _items.Rows[row].Cells["Name"].Value = name;
        OnItemCellEdited(row, _items.Columns["Name"].Index);
    }
}
