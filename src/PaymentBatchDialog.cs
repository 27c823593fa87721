/*
 * A dialog that registers a collection (for sales) or payment (for purchases) for several checked
 * slips at once. PaymentBatch.Plan supplies one row per slip for the chosen date, and the grid
 * lets the user edit only the pick box and the amount. Each edit runs UpdateInfo, which refreshes
 * the footer totals and the register button. Saving runs four checks in order: amount range,
 * PaymentBatch.OverPaid, a final yes/no confirmation, and then PaymentBatch.Save. Grid row i
 * always matches _rows[i], because Reload rebuilds both together and the grid allows no added or
 * sorted rows.
 */
using System.Drawing;
using System.Windows.Forms;

namespace JalvaTec;

/// <summary>
/// 미수(매출)/미지급(매입) 현황 화면에서 체크한 전표들을 그 금액으로 한꺼번에
/// 수금·지급 등록하는 창. 금액 칸을 고치면 그 전표만 다른 금액으로 들어간다.
/// 이미 등록된 전표·같은 날 같은 금액이 있는 곳은 기본을 뺀다.
/// </summary>
sealed class PaymentBatchDialog : Form
{
    readonly AppDb _db;
    readonly List<long> _ids;
    readonly TransactionKind _kind;
    /// <summary>
    /// Holds the word for collection on Sale and for payment on any other kind. It feeds the title,
    /// labels and messages, and is passed to ConfirmText and Save.
    /// </summary>
    readonly string _payKind;
    readonly DateTimePicker _date = new() { Width = 130, Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd", Value = DateTime.Today };
    readonly ComboBox _method = new() { Width = 130, DropDownStyle = ComboBoxStyle.DropDownList };
    readonly TextBox _memo = new() { Width = 200 };
    readonly DataGridView _grid = UiHelpers.Grid("PaymentBatch");
    readonly Label _info = new() { AutoSize = true, Font = UiHelpers.HeaderFont, Margin = new Padding(0, 8, 12, 0) };
    readonly Button _ok = UiHelpers.PrimaryButton("등록");
    /// <summary>
    /// Index-aligned with the grid rows, so Picked can map a grid row index straight to its plan
    /// row.
    /// </summary>
    List<PaymentBatch.Row> _rows = [];
    /// <summary>
    /// Set once just before Save and never cleared, so a repeated SaveNow on the same dialog stops
    /// after the confirmation.
    /// </summary>
    bool _saving;

    /// <summary>테스트가 확인창 문구를 보고 답을 고르게 하는 훅(null이면 실제 대화상자). 켜 두면 알림창은 띄우지 않는다.</summary>
    internal static Func<string, bool>? ConfirmForTest;

    /// <summary>일괄 등록 성공 여부·건수 — 부모가 같이 변경됐음을 안다.</summary>
    internal int SavedCount { get; private set; }

    /// <param name="ids">체크한 전표 번호들</param>
    /// <param name="kind">매출(수금)/매입(지급)</param>
    internal PaymentBatchDialog(AppDb db, List<long> ids, TransactionKind kind)
    {
        _db = db;
        _ids = ids;
        _kind = kind;
        _payKind = kind == TransactionKind.Sale ? "수금" : "지급";
        Text = $"{_payKind} 일괄 등록 — 체크한 전표 {ids.Count}건, 전표마다 그 금액으로";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(900, 600);
        MinimumSize = new Size(680, 420);
        Font = UiHelpers.BaseFont;
        BackColor = UiTheme.PanelBg;

        // 위 — 날짜 + 결제수단·메모
        var top = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(12, 10, 12, 4), WrapContents = true };
        top.Controls.Add(new Label { Text = _payKind + " 날짜:", AutoSize = true, Margin = new Padding(0, 6, 4, 0), Font = UiHelpers.HeaderFont });
        top.Controls.Add(_date);
        _method.Items.AddRange(Methods);
        _method.SelectedIndex = 0;
        top.Controls.Add(new Label { Text = "  결제수단:", AutoSize = true, Margin = new Padding(0, 6, 4, 0) });
        top.Controls.Add(_method);
        top.Controls.Add(new Label { Text = "  메모:", AutoSize = true, Margin = new Padding(0, 6, 4, 0) });
        top.Controls.Add(_memo);

        var note = new Label
        {
            Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(12, 0, 12, 6),
            ForeColor = UiTheme.TextSecondary,
            Text = $"전표마다 그 금액으로 {_payKind}을 한 줄씩 적습니다(금액 칸은 고칠 수 있음).\n" +
                   $"⚠ 이미 {_payKind}된 전표·잔액이 없는 거래처·같은 날 같은 금액 {_payKind}이 있는 곳은 빼 두었습니다 — 넣으려면 체크하세요."
        };

        // The grid itself is left editable, and each text column sets its own ReadOnly, so only
        // Pick and Amount accept input.
        _grid.ReadOnly = false;          // 체크·금액 칸만 편집(그 밖은 개별 컬럼에서 잠금)
        _grid.AllowUserToAddRows = false;
        _grid.Dock = DockStyle.Fill;
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
        _grid.RowHeadersVisible = false;
        // Pick must stay the first column, because Reload passes the cell values to Rows.Add
        // positionally: Pick, Partner, Slip, Amount, Left, Check.
        _grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Pick", HeaderText = "등록", Width = 50 });
        foreach (var c in new (string name, string header, int width, bool ro)[]
        {
            ("Partner", "거래처",                180, true),
            ("Slip",    "전표 날짜",              95,  true),
            ("Amount",  _payKind + " 금액",       110, false),
            ("Left",    "현재 잔액",             110, true),
            ("Check",   "확인",                  230, true),
        })
            _grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = c.name, HeaderText = c.header, Width = c.width,
                ReadOnly = c.ro, AutoSizeMode = DataGridViewAutoSizeColumnMode.None, SortMode = DataGridViewColumnSortMode.NotSortable
            });
        UiHelpers.RightAlign(_grid, "Amount", "Left");
        _grid.Columns["Amount"].DefaultCellStyle.BackColor = Color.FromArgb(255, 251, 230); // 고칠 수 있는 칸 표시
        // 체크박스는 글자 칸이 아니라 체크 모양 — 클릭 즉시 커밋
        _grid.CurrentCellDirtyStateChanged += (_, _) =>
        {
            if (_grid.IsCurrentCellDirty && _grid.CurrentCell is DataGridViewCheckBoxCell)
                _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
        };
        _grid.CellValueChanged += (_, e) =>
        {
            if (e.RowIndex < 0)
                return;
            // Negative, zero or unparsable input ends up as an empty cell, which SaveNow later
            // rejects. Writing cell.Value raises this event again, but on that pass the text
            // already matches, so the inequality check ends the recursion.
            if (e.ColumnIndex == _grid.Columns["Amount"].Index)
            {
                // 직접 친 금액에 쉼표·원을 다시 붙인다 — 커밋 중 SetCurrentCellAddressCore
                // 재진입 예외를 피하려고 여기서 한 번만
                var cell = _grid.Rows[e.RowIndex].Cells["Amount"];
                var d = UiHelpers.DecimalFrom(Convert.ToString(cell.Value) ?? "");
                var text = d > 0 ? UiHelpers.Money(d) : "";
                if (Convert.ToString(cell.Value) != text)
                    cell.Value = text;
            }
            UpdateInfo();
        };

        // 아래 — 버튼
        var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(12, 8, 12, 10) };
        var close = UiHelpers.OutlineButton("닫기");
        close.Click += (_, _) => DialogResult = DialogResult.Cancel;
        _ok.Click += (_, _) => SaveNow();
        bottom.Controls.Add(_ok);
        bottom.Controls.Add(close);
        bottom.Controls.Add(_info);
        CancelButton = close;

        // The last-added docked control is laid out first. So bottom and top claim their edges
        // first, note sits under top, and the Fill grid takes what remains.
        Controls.Add(_grid);
        Controls.Add(note);
        Controls.Add(top);
        Controls.Add(bottom);

        // A new date rebuilds the plan, so the same-day duplicate warnings are recomputed, and any
        // hand-edited picks and amounts are discarded.
        _date.ValueChanged += (_, _) => Reload();
        Reload();
    }

    void Reload()
    {
        _rows = PaymentBatch.Plan(_db, _ids, _kind, _date.Value);
        _grid.Rows.Clear();
        foreach (var r in _rows)
        {
            // A row with a non-empty Warn starts unchecked, and a Total of 0 or less leaves the
            // amount cell blank.
            var i = _grid.Rows.Add(
                r.Warn.Length == 0,                       // 문제 없는 전표만 기본 체크
                r.PartnerName,
                r.SlipDate.ToString("yyyy-MM-dd"),
                r.Total > 0 ? UiHelpers.Money(r.Total) : "",
                UiHelpers.Money(r.Outstanding),
                r.Warn.Length > 0 ? "⚠ " + r.Warn : "");
            if (r.Warn.Length > 0)
                _grid.Rows[i].Cells["Check"].Style.ForeColor = UiTheme.Warning;
        }
        UpdateInfo();
    }

    // 체크·금액 칸이 정답
    List<(PaymentBatch.Row Row, decimal Amount)> Picked() =>
        Enumerable.Range(0, _grid.Rows.Count)
            .Where(i => _grid.Rows[i].Cells["Pick"].Value is bool b && b)
            .Select(i => ((Row: _rows[i], Amount: UiHelpers.DecimalFrom(Convert.ToString(_grid.Rows[i].Cells["Amount"].Value) ?? ""))))
            .ToList();

    void UpdateInfo()
    {
        var picked = Picked();
        // Example: three picked rows of 10,000 each across two partners show 3 slips, 2 partners
        // and 30,000 in total.
        _info.Text = $"{picked.Count}건 · 거래처 {picked.Select(p => p.Row.PartnerId).Distinct().Count()}곳 · 합계 {UiHelpers.Money(picked.Sum(p => p.Amount))}원";
        _ok.Text = $"{picked.Count}건 {_payKind} 등록";
        _ok.Enabled = picked.Count > 0;
    }

    void SaveNow()
    {
        var picked = Picked();
        if (picked.Count == 0)
            return;
        // Each picked amount must be above zero and at most 999,999,999, or nothing is saved.
        if (picked.Any(p => p.Amount <= 0 || p.Amount > 999999999))
        {
            Notify("금액이 비었거나 0원이거나 너무 큰 행이 있습니다 — 금액을 수정하거나 체크를 풀어 주세요.", warn: true);
            return;
        }
        // Over-paid partners come back as message lines, and at most the first 15 are shown.
        var over = PaymentBatch.OverPaid(_db, picked, _kind == TransactionKind.Sale);
        if (over.Count > 0)
        {
            Notify($"아래 거래처는 선택한 금액이 지금 {(_kind == TransactionKind.Sale ? "받을" : "줄")} 돈보다 많습니다 — 금액을 줄이거나 체크를 풀어 주세요.\n"
                   + $"(미리 받은 돈은 [💰 {_payKind} 등록]으로 따로 입력하세요)\n\n" + string.Join("\n", over.Take(15)), warn: true);
            return;
        }
        var method = Convert.ToString(_method.SelectedItem) ?? "";
        var msg = PaymentBatch.ConfirmText(picked, _date.Value, method, _payKind);
        // When the test hook is set, its answer replaces the message box. The real box defaults to
        // No, so pressing Enter cancels.
        if (!(ConfirmForTest?.Invoke(msg) ?? MessageBox.Show(this, msg, _payKind + " 일괄 등록 — 마지막 확인",
            MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes))
            return;
        // This guard sits after the confirmation, so a second call still shows the prompt but then
        // returns.
        if (_saving)
            return;
        _saving = true;
        _ok.Enabled = false;
        // Save reports a count and a list of failure messages, so a batch can partly succeed.
        var (done, failed) = PaymentBatch.Save(_db, picked, _date.Value, method, _memo.Text, _payKind);
        SavedCount = done;
        _db.LogActivity(_kind == TransactionKind.Sale ? "매출" : "매입", _payKind + " 일괄 등록",
            $"{_date.Value:yyyy-MM-dd} {method} {done}건 · 합계 {UiHelpers.Money(picked.Sum(p => p.Amount))}원" + (failed.Count > 0 ? $" (실패 {failed.Count}건)" : ""));
        Notify($"{_payKind} {done}건을 등록했습니다." + (failed.Count > 0 ? "\n\n" + string.Join("\n", failed) : ""), warn: failed.Count > 0);
        // OK is returned only when at least one row was saved, so an all-failed batch closes as
        // Cancel.
        DialogResult = done > 0 ? DialogResult.OK : DialogResult.Cancel;
    }

    void Notify(string text, bool warn)
    {
        // While the test hook is set, notices are not shown at all.
        if (ConfirmForTest is null)
            MessageBox.Show(this, text, _payKind + " 일괄 등록", MessageBoxButtons.OK,
                warn ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
    }

    // 테스트 훅
    internal void SetDateForTest(DateTime d) => _date.Value = d;
    internal bool PickedForTest(int row) => _grid.Rows[row].Cells["Pick"].Value is bool b && b;
    internal void SetPickForTest(int row, bool on)
    {
        _grid.Rows[row].Cells["Pick"].Value = on;
        // The footer and button are refreshed right after the programmatic change.
        UpdateInfo();
    }
    internal string WarnForTest(int row) => Convert.ToString(_grid.Rows[row].Cells["Check"].Value) ?? "";
    internal void SaveForTest() => SaveNow();

    /// <summary>
    /// Index 0 is the default selection set in the constructor.
    /// </summary>
    static readonly string[] Methods = ["계좌이체", "현금", "카드", "현금영수증", "상계", "기타"];
}
