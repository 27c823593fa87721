/*
 * Computes and records a payment discount (DC) for one partner over a date range, either for sales
 * (an amount to receive) or for purchases (an amount to pay). Any change to the range or to the
 * discount terms (rate, rounding mode, name, words and checked products) saves the terms and calls
 * Reload, which asks PayDc.Plan for a fresh plan and rebuilds both grids, the summary labels and
 * the record button. Ticking a slip or item checkbox writes the change first, then reloads. The
 * _busy flag keeps programmatic changes made during setup or reload from firing those handlers
 * again. Recording a payment and drawing the statement image both use the last plan, and only when
 * it has no review message and no overlap.
 */
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Imaging;

namespace JalvaTec;

/// <summary>
/// 매출처（받을 DC）· 매입처（낼 DC）공통 결제 DC 계산기.
/// </summary>
sealed class PayDcDialog : Form
{
    readonly AppDb _db;
    readonly TransactionKind _kind;
    readonly Partner _partner;
    readonly DateTimePicker _from;
    readonly DateTimePicker _to;
    readonly NumericUpDown _rate;
    readonly ComboBox _round;
    readonly TextBox _name;
    readonly TextBox _words;
    /// <summary>
    /// Product ids the user has ticked as separate items. They are saved with the terms and
    /// excluded from the discount by the planner.
    /// </summary>
    readonly HashSet<long> _items;
    readonly DataGridView _itemGrid;
    readonly DataGridView _grid;
    readonly Label _sums;
    readonly Label _toPay;
    readonly DateTimePicker _payDay;
    readonly TextBox _amount;
    readonly ComboBox _method;
    readonly Button _record;

    /// <summary>
    /// Holds the last plan that was computed successfully. It is set to null when planning throws,
    /// so Record and the statement image then do nothing.
    /// </summary>
    PayDcPlan? _plan;
    /// <summary>
    /// Set while the dialog itself changes pickers or grid cells. The event handlers return early
    /// while it is set, so a rebuild does not save terms or start another reload.
    /// </summary>
    bool _busy;

    /// <summary>
    /// When set, Say only stores the message and Record skips its confirmation box.
    /// </summary>
    internal static bool SuppressPromptsForTest;
    internal string? LastMessageForTest;

    public PayDcDialog(AppDb db, TransactionKind kind, Partner partner, DateTime? from = null, DateTime? to = null)
    {
        _db = db;
        _kind = kind;
        _partner = partner;
        var word = PayDc.KindWord(kind);
        Text = "결제 DC 계산 — " + partner.Name;
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(1040, 780);
        MinimumSize = new Size(860, 620);
        MinimizeBox = false;
        Font = UiHelpers.BaseFont;
        BackColor = Color.White;
        Padding = new Padding(14);
        // Stays set until the end of the constructor, so no control event started during setup can
        // save or reload. A single Reload runs once everything is built.
        _busy = true;

        static Control Lab(string t) => new StandardIconLabel { Text = t, AutoSize = true, Padding = new Padding(8, 8, 2, 0) };

        static DataGridViewTextBoxColumn Plain(string n, string h, int w, bool right = false) => new()
        {
            Name = n,
            HeaderText = h,
            Width = w,
            ReadOnly = true,
            SortMode = DataGridViewColumnSortMode.NotSortable,
            DefaultCellStyle = { Alignment = right ? DataGridViewContentAlignment.MiddleRight : DataGridViewContentAlignment.MiddleLeft }
        };

        _from = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd", Width = 120 };
        _to = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd", Width = 120 };
        _rate = new NumericUpDown { Width = 70, DecimalPlaces = 2, Minimum = 0, Maximum = 50, Increment = (decimal)0.5, TextAlign = HorizontalAlignment.Right };
        _round = new ComboBox { Width = 130, DropDownStyle = ComboBoxStyle.DropDownList };
        _name = new TextBox { Width = 110, MaxLength = 20 };
        _words = new TextBox { Width = 420, MaxLength = 300, PlaceholderText = "예: 종이컵, 부탄, 장갑, 업소용랩" };
        _items = [];
        _itemGrid = UiHelpers.Grid("PayDcItems");
        _grid = UiHelpers.Grid("PayDcSlips");
        _sums = new StandardIconLabel { AutoSize = true, Font = new Font("맑은 고딕", 11), Padding = new Padding(0, 4, 0, 4) };
        _toPay = new StandardIconLabel { AutoSize = true, Font = new Font("맑은 고딕", 15, FontStyle.Bold), Padding = new Padding(0, 2, 0, 6) };
        _payDay = new DateTimePicker { Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd", Width = 120 };
        _amount = new TextBox { Width = 120, TextAlign = HorizontalAlignment.Right };
        _method = new ComboBox { Width = 110, DropDownStyle = ComboBoxStyle.DropDownList };
        _record = UiHelpers.PrimaryButton("결제 기록");

        var d = db.GetDcTerms(partner.Id);
        // Assigning a NumericUpDown value outside Minimum..Maximum throws. A stored rate of 60,
        // for example, is shown as 50 instead.
        _rate.Value = Math.Clamp(d.Rate, _rate.Minimum, _rate.Maximum);
        _round.Items.AddRange(["원 미만 버림", "10원 미만 버림", "원 미만 반올림"]);
        // A stored rounding index outside the three listed modes falls back to the first one.
        _round.SelectedIndex = d.Round is >= 0 and <= 2 ? d.Round : 0;
        _name.Text = d.Name;
        _words.Text = d.Words;
        // Null stored items are treated as an empty set.
        _items.UnionWith(d.Items ?? []);
        // The default range is the whole previous calendar month. first is the 1st of this month,
        // so AddMonths(-1) gives the 1st of the prior month and AddDays(-1) gives that month's
        // last day.
        var first = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        _from.Value = (from ?? first.AddMonths(-1)).Date;
        _to.Value = (to ?? first.AddDays(-1)).Date;
        _payDay.Value = DateTime.Today;
        _method.Items.AddRange(["계좌이체", "현금", "카드", "현금영수증", "상계", "기타"]);
        _method.SelectedIndex = 0;

        var top = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true };
        var lastMonth = UiHelpers.QuickRangeButton("지난달");
        lastMonth.Click += (_, _) => SetRange(first.AddMonths(-1), first.AddDays(-1));
        var thisMonth = UiHelpers.QuickRangeButton("이번 달");
        thisMonth.Click += (_, _) => SetRange(first, DateTime.Today);
        top.Controls.AddRange([
            Lab("거래 기간:"), _from, new Label { Text = "~", AutoSize = true, Padding = new Padding(2, 8, 2, 0) }, _to, lastMonth, thisMonth,
            Lab("DC율:"), _rate, Lab("%"), _round,
            Lab("이름:"), _name]);
        top.SetFlowBreak(_name, true);
        top.Controls.AddRange([
            Lab("별도 품목 이름에 든 말:"), _words,
            new StandardIconLabel { Text = "또는 아래 품목 표에서 체크", AutoSize = true, ForeColor = UiTheme.TextMuted, Padding = new Padding(6, 8, 0, 0) }]);
        var existing = UiHelpers.OutlineButton("기존 결제 연결");
        // The dialog is modal, and linking payments can change what the plan counts as already
        // paid, so the plan is reloaded once it closes.
        existing.Click += (_, _) => { using var dialog = new PayDcExistingDialog(_db, _partner, _kind, _from.Value, _to.Value); dialog.ShowDialog(this); Reload(); };
        top.Controls.Add(existing);

        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _grid.AllowUserToAddRows = false;
        _grid.ReadOnly = false;
        _grid.Dock = DockStyle.Fill;
        _grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Exempt", HeaderText = "전표 전체 제외", Width = 104 });
        _grid.Columns.AddRange([
            Plain("Date", "날짜", 96), Plain("No", "전표", 66, true), Plain("What", "내용", 280),
            Plain("Amount", "금액", 110, true), Plain("Free", "DC 제외 금액", 110, true), Plain("Memo", "비고", 180)]);
        // A checkbox cell only commits when focus leaves it. Committing while the cell is dirty
        // makes CellValueChanged fire on the click itself.
        _grid.CurrentCellDirtyStateChanged += (_, _) =>
        {
            if (_grid.IsCurrentCellDirty && _grid.CurrentCell is DataGridViewCheckBoxCell)
                _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
        };
        _grid.CellValueChanged += (_, e) =>
        {
            // Skips header clicks, other columns, changes made by Reload, and rows that carry no
            // slip.
            if (_busy || e.RowIndex < 0 || _grid.Columns[e.ColumnIndex].Name != "Exempt") return;
            if (_grid.Rows[e.RowIndex].Tag is not PayDcSlip slip) return;
            var id = slip.Id;
            var value = _grid.Rows[e.RowIndex].Cells["Exempt"].Value;
            SetExempt(id, value is true);
        };
        // Suppresses the grid's default error dialog for values it cannot show.
        _grid.DataError += (_, e) => e.ThrowException = false;
        GridLayoutKit.Apply(_grid, "PayDcSlips",
            ["Exempt", "Date", "Amount"], null, null, null, null,
            ["No", "What", "Free", "Memo"]);

        _itemGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        _itemGrid.AllowUserToAddRows = false;
        _itemGrid.ReadOnly = false;
        _itemGrid.Dock = DockStyle.Fill;
        _itemGrid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Fixed", HeaderText = "별도 품목", Width = 76 });
        _itemGrid.Columns.AddRange([
            Plain("Name", "품목", 340), Plain("Qty", "수량", 80, true), Plain("Amount", "금액", 110, true), Plain("Reason", "DC", 150)]);
        _itemGrid.CurrentCellDirtyStateChanged += (_, _) =>
        {
            if (_itemGrid.IsCurrentCellDirty && _itemGrid.CurrentCell is DataGridViewCheckBoxCell)
                _itemGrid.CommitEdit(DataGridViewDataErrorContexts.Commit);
        };
        _itemGrid.CellValueChanged += (_, e) =>
        {
            if (_busy || e.RowIndex < 0 || _itemGrid.Columns[e.ColumnIndex].Name != "Fixed") return;
            // Rows without a real product id (0 or less) cannot be tracked in _items, and Reload
            // also makes their checkbox read-only.
            if (_itemGrid.Rows[e.RowIndex].Tag is not PayDcItem item || item.ProductId <= 0) return;
            var value = _itemGrid.Rows[e.RowIndex].Cells["Fixed"].Value;
            if (value is true) _items.Add(item.ProductId);
            else _items.Remove(item.ProductId);
            // The flag is cleared before TermsChanged is posted, so TermsChanged does not return
            // early.
            _busy = false;
            // Posted rather than called, because Reload clears and rebuilds this grid's rows.
            // Doing that inside the grid's own value-change event would remove the row still being
            // handled.
            BeginInvoke(new Action(TermsChanged));
        };
        _itemGrid.DataError += (_, e) => e.ThrowException = false;
        GridLayoutKit.Apply(_itemGrid, "PayDcItems",
            ["Fixed", "Name", "Amount"], null, null, null, null,
            ["Qty", "Reason"]);

        var tables = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            RowCount = 2,
            ColumnCount = 1
        };
        tables.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        tables.RowStyles.Add(new RowStyle(SizeType.Percent, 42));
        tables.RowStyles.Add(new RowStyle(SizeType.Percent, 58));
        tables.Controls.Add(_grid, 0, 0);
        tables.Controls.Add(_itemGrid, 0, 1);

        var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        var actions = new FlowLayoutPanel { AutoSize = true, WrapContents = true, Margin = new Padding(0, 4, 0, 0) };
        _record.Margin = new Padding(12, 0, 8, 0);
        _record.Click += (_, _) => Record();
        var copy = UiHelpers.OutlineButton("내역서 복사");
        copy.Margin = new Padding(0, 0, 8, 0);
        copy.Click += (_, _) => CopyStatement();
        var save = UiHelpers.OutlineButton("내역서 저장");
        save.Margin = new Padding(0, 0, 8, 0);
        save.Click += (_, _) => SaveStatement();
        var close = UiHelpers.OutlineButton("닫기");
        close.Margin = new Padding(0);
        close.Click += (_, _) => Close();
        CancelButton = close;
        actions.Controls.AddRange([
            Lab(word + " 날짜:"), _payDay, Lab(word + " 금액:"), _amount, _method,
            _record, copy, save, close]);
        bottom.Controls.AddRange([_sums, _toPay, actions]);
        // Docking lays out controls in reverse order of addition. Adding the Fill table first lets
        // the top and bottom panels claim their space before it fills what remains.
        Controls.Add(tables);
        Controls.Add(bottom);
        Controls.Add(top);

        // Range changes made by SetRange are skipped here, so that method can reload once after
        // setting both ends.
        _from.ValueChanged += (_, _) => { if (!_busy) Reload(); };
        _to.ValueChanged += (_, _) => { if (!_busy) Reload(); };
        _rate.ValueChanged += (_, _) => TermsChanged();
        _round.SelectedIndexChanged += (_, _) => TermsChanged();
        _name.Leave += (_, _) => TermsChanged();
        _words.Leave += (_, _) => TermsChanged();
        _words.KeyDown += (_, e) =>
        {
            // Enter applies the words at once. SuppressKeyPress stops the key from reaching the
            // single-line text box.
            if (e.KeyCode == Keys.Enter) { TermsChanged(); e.SuppressKeyPress = true; }
        };
        _busy = false;
        Reload();
    }

    /// <summary>
    /// Builds the current terms from the controls. A blank name becomes the default label, and
    /// product ids are sorted so the same set always gives the same array, e.g. {5, 2} becomes [2,
    /// 5].
    /// </summary>
    PayDcTerms Terms => new(_rate.Value, _round.SelectedIndex,
        _name.Text.Trim().Length > 0 ? _name.Text.Trim() : "결제할인",
        _words.Text.Trim(), _items.OrderBy(x => x).ToArray());

    /// <summary>
    /// Saves the terms, then recomputes. In read-only mode the save is skipped silently, but the
    /// plan is still recomputed from the on-screen terms.
    /// </summary>
    void TermsChanged()
    {
        if (_busy) return;
        try { _db.SaveDcTerms(_partner.Id, Terms); }
        catch (ReadOnlyModeException) { }
        Reload();
    }

    void SetRange(DateTime from, DateTime to)
    {
        // Both pickers change while the flag is set, so there is a single reload, and it never
        // runs with a new start date and an old end date.
        _busy = true;
        _from.Value = from.Date;
        _to.Value = to.Date;
        _busy = false;
        Reload();
    }

    void SetExempt(long id, bool exempt)
    {
        // After a read-only refusal the reload rebuilds the row from stored data, which undoes the
        // tick. The reload is posted for the same reason as the item grid's.
        try { _db.SetDcExempt(id, exempt); }
        catch (ReadOnlyModeException ex) { Say(ex.Message); }
        BeginInvoke(new Action(Reload));
    }

    /// <summary>
    /// Asks the planner for the current range and terms, then rebuilds everything that depends on
    /// the plan. A planning error leaves the grids as they were, clears the plan, disables
    /// recording and shows the error text in the summary.
    /// </summary>
    internal void Reload()
    {
        if (IsDisposed) return;
        _busy = true;
        PayDcPlan plan;
        try { plan = PayDc.Plan(_db, _kind, _partner.Id, _from.Value, _to.Value, Terms); }
        catch (Exception ex) when (ex is InvalidOperationException or Microsoft.Data.Sqlite.SqliteException)
        {
            _plan = null;
            _record.Enabled = false;
            _toPay.Text = "다시 계산이 필요합니다.";
            _sums.Text = ex.Message;
            _busy = false;
            return;
        }
        _plan = plan;
        var word = PayDc.KindWord(_kind);

        _grid.Rows.Clear();
        foreach (var s in plan.Slips)
        {
            var index = _grid.Rows.Add(
                s.WholeExempt,
                s.Date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                s.Id,
                s.What,
                UiHelpers.Money(s.Amount),
                s.ExemptAmount != 0 ? UiHelpers.Money(s.ExemptAmount) : "",
                s.Memo);
            // The tag gives the checkbox handler the slip id behind each row.
            _grid.Rows[index].Tag = s;
            if (s.WholeExempt)
                _grid.Rows[index].DefaultCellStyle.BackColor = Color.FromArgb(254, 243, 199);
        }
        _itemGrid.Rows.Clear();
        foreach (var item in plan.Items)
        {
            // Maps the planner's exclusion reason to a display label. An empty or unknown reason
            // means the item counts toward the discount.
            var reason = item.Reason switch
            {
                "품목" => "제외 · 정해 둔 품목",
                "단어" => "제외 · 이름에 든 말",
                "전표" => "제외 · 전표 전체",
                "별도 품목 세액" => "제외 · 별도 품목 세액",
                _ => "DC 대상"
            };
            // The separate-item box is ticked only for items excluded because of their product.
            // Items excluded by a word, by a whole-slip exemption or as separate-item tax show
            // unticked.
            var index = _itemGrid.Rows.Add(item.Reason == "품목", item.Name, UiHelpers.Money(item.Qty), UiHelpers.Money(item.Amount), reason);
            _itemGrid.Rows[index].Tag = item;
            _itemGrid.Rows[index].Cells["Fixed"].ReadOnly = item.ProductId <= 0;
            // Any excluded item (one with a non-empty reason) gets the same highlight as an exempt
            // slip.
            if (item.Reason.Length > 0) _itemGrid.Rows[index].DefaultCellStyle.BackColor = Color.FromArgb(254, 243, 199);
        }

        var rate = _rate.Value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        // The line about amounts already paid in this period appears only when either figure is
        // non-zero. The note on the earlier balance appears only when there is one, and a negative
        // balance adds a hint to link it through the existing-payment dialog.
        _sums.Text =
            $"DC 대상 {UiHelpers.Money(plan.Target)}원 × {rate}% = DC {UiHelpers.Money(plan.Dc)}원   ·   " +
            $"DC 제외(별도) {UiHelpers.Money(plan.Exempt)}원   ·   전표 합계 {UiHelpers.Money(plan.Total)}원" +
            (plan.Paid != 0 || plan.DcDone != 0 ? $"\n이 기간에 이미 {word} {UiHelpers.Money(plan.Paid)}원 · DC {UiHelpers.Money(plan.DcDone)}원" : "") +
            (plan.Opening != 0 ? "\n이전 잔액 " + UiHelpers.Money(plan.Opening)
                               + "원은 이 계산에 넣지 않았습니다." + (plan.Opening < 0 ? " 미리 낸 돈이면 [기존 결제 연결]에서 이 기간에 연결해 주세요." : "") : "");
        _toPay.Text = (_kind == TransactionKind.Sale ? "받을" : "낼") + " 금액 " + UiHelpers.Money(plan.ToPay) + "원"
                      + (plan.DcDue > 0 ? "  (DC " + UiHelpers.Money(plan.DcDue) + "원 함께 기록)" : "");
        // The payment box is pre-filled with the amount due in invariant grouping, e.g. 1234567
        // becomes "1,234,567". It is left empty when nothing is due.
        _amount.Text = plan.ToPay > 0 ? plan.ToPay.ToString("#,0", System.Globalization.CultureInfo.InvariantCulture) : "";
        // An overlap message takes precedence over the planner's review text. Either one blanks
        // the amount and disables recording.
        var blocked = plan.Overlap ? "이미 결제한 기간의 일부만 포함됩니다. 기존 결제 기간 전체를 선택해 주세요." : plan.Review;
        if (blocked.Length > 0)
        {
            _toPay.Text = "결제 연결·세액 확인 필요";
            _sums.Text += "\n" + blocked;
            _amount.Text = "";
        }
        // Recording needs an unblocked plan and something to record: a positive amount or a
        // discount to book.
        _record.Enabled = blocked.Length == 0 && (plan.ToPay > 0 || plan.DcDue > 0);
        _busy = false;
    }

    void Say(string text)
    {
        LastMessageForTest = text;
        if (!SuppressPromptsForTest) MessageBox.Show(this, text, "결제 DC");
    }

    void Record()
    {
        // Checks the plan again here, because test hooks can call this without the button being
        // enabled.
        if (_busy || _plan is not { Review.Length: 0, Overlap: false } plan) return;
        var word = PayDc.KindWord(_kind);
        var amount = UiHelpers.DecimalFrom(_amount.Text);
        // The amount must lie between 0 and the computed amount due. Zero is allowed only for a
        // discount-only entry; with 100000 due, 120000 is refused, while 90000 passes with a
        // warning in the confirmation.
        if (amount < 0 || amount > plan.ToPay || (amount == 0 && plan.DcDue <= 0))
        {
            Say("금액을 확인해 주세요."); return;
        }
        var method = Convert.ToString(_method.SelectedItem) ?? "계좌이체";
        var note = amount != plan.ToPay ? "\n\n⚠ 계산한 금액 " + UiHelpers.Money(plan.ToPay) + "원과 다릅니다." : "";
        // The confirmation defaults to No, so pressing Enter does not write to the ledger.
        if (!SuppressPromptsForTest &&
            MessageBox.Show(this, $"{_partner.Name}\n\n{word} {UiHelpers.Money(amount)}원 ({method})\nDC {UiHelpers.Money(plan.DcDue)}원\n\n장부에 기록할까요?{note}",
                "결제 DC", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
        var reference = PayDc.DcNote(Terms, plan, _from.Value, _to.Value);
        try
        {
            // The flag and the disabled button block a second click while the save runs. The
            // finally block clears the flag on both success and failure.
            _busy = true;
            _record.Enabled = false;
            _db.SavePayDcSettlement(
                new PaymentRecord(0, _partner.Id, word, _payDay.Value.Date, amount,
                    PaymentEditDialog.JoinMemo(method, reference), 0, 0),
                plan, _from.Value.Date, _to.Value.Date, PaymentRegisterDialog.DcMemo(reference));
        }
        catch (Exception ex) when (ex is ReadOnlyModeException or LedgerClosedException or InvalidOperationException or Microsoft.Data.Sqlite.SqliteException)
        {
            // After a failure the dialog reloads before showing the message, so the screen
            // reflects what is stored.
            Reload();
            Say(ex.Message);
            return;
        }
        finally
        {
            _busy = false;
        }
        Reload();
        Say(word + " " + UiHelpers.Money(amount) + "원, DC " + UiHelpers.Money(plan.DcDue) + "원을 기록했습니다.");
    }

    /// <summary>
    /// Returns null when there is no plan or the plan is blocked. Callers dispose the bitmap.
    /// </summary>
    Bitmap? StatementImage() => _plan is { Review.Length: 0, Overlap: false } plan
        ? PayDc.Render(_db.GetSetting("company.name", "").Trim(), _partner, _kind, _from.Value, _to.Value, Terms, plan)
        : null;

    void CopyStatement()
    {
        using var image = StatementImage();
        if (image is null) return;
        Clipboard.SetImage(image);
        // Confirms that the statement image is on the clipboard, ready to paste into a chat.
        Say("내역서 그림을 복사했습니다. 카톡 창에 붙여넣어 보내세요.");
    }

    void SaveStatement()
    {
        using var image = StatementImage();
        if (image is null) return;
        using var dialog = new SaveFileDialog
        {
            Filter = "그림|*.png",
            FileName = $"결제내역서_{_partner.Name}_{_from.Value:yyyyMM}.png"
        };
        if (dialog.ShowDialog(this) == DialogResult.OK)
            image.Save(dialog.FileName, ImageFormat.Png);
    }

    internal DataGridView GridForTest => _grid;
    internal DataGridView ItemGridForTest => _itemGrid;
    /// <summary>
    /// Leave does not fire when text is set in code, so this calls TermsChanged directly.
    /// </summary>
    internal void SetWordsForTest(string words) { _words.Text = words; TermsChanged(); }
    internal PayDcPlan? PlanForTest => _plan;
    internal string ToPayTextForTest => _toPay.Text;
    internal Button RecordForTest => _record;
    internal void ClickRecordForTest() => Record();
    /// <summary>
    /// Setting the value goes through the rate's ValueChanged handler, which saves the terms and
    /// reloads.
    /// </summary>
    internal void SetRateForTest(decimal rate) => _rate.Value = rate;
    internal Bitmap? StatementForTest() => StatementImage();
}
