/*
 * Shows partners flagged as suspended or closed in a checkbox grid, so the user can tick some and
 * deactivate them. Reload pulls rows from BizWatch.Rows into _rows in the same order as the grid
 * rows, and Checked relies on that order to map ticked boxes back to rows by index. Every
 * committed checkbox change runs UpdateApply, which keeps the apply button's label and enabled
 * state in step with the ticked count. "Check now" runs the remote status lookup and then reloads,
 * while "dismiss" marks every listed business number as seen and closes with OK.
 */
using System.Net.Http;
using System.Text.Json;

namespace JalvaTec;

/// <summary>휴·폐업 거래처 목록 — 한 화면에서 고르고 무효로 보내는 관리 화면
/// (Express `openBizWatchModal`·`openBizWatchReviewModal`).</summary>
internal sealed class BizWatchForm : FitDialogForm {
    private readonly AppDb _db;
    private readonly PartnerKind? _kind;
    /// <summary>
    /// Passed through to BizWatch.Rows; when true, the dismiss button is not created.
    /// </summary>
    private readonly bool _includeDismissed;
    internal readonly DataGridView Grid = UiHelpers.Grid();
    private readonly Label _note = new() { Dock = DockStyle.Top, Height = 30, Padding = new Padding(10, 8, 10, 0),
        ForeColor = UiTheme.TextSecondary };
    private readonly Button _apply = UiHelpers.PrimaryButton("무효 처리");
    private readonly Button _check = UiHelpers.SoftButton("지금 조회");
    /// <summary>
    /// Parallel to the grid rows index for index, and replaced on every Reload.
    /// </summary>
    private List<BizWatch.Row> _rows = [];
    /// <summary>테스트에서 확인창을 끄고 돌리는 갈래(Express `confirmModal`).</summary>
    internal Func<string, bool>? ConfirmForTest;
    /// <summary>
    /// A running total across all Apply calls on this form, shown at the start of the note after
    /// each reload.
    /// </summary>
    internal int Deactivated { get; private set; }

    public BizWatchForm(AppDb db, PartnerKind? kind = null, bool includeDismissed = false) {
        _db = db; _kind = kind; _includeDismissed = includeDismissed;
        Text = kind switch { PartnerKind.Store => "매출처 휴·폐업",
                             PartnerKind.Supplier => "매입처 휴·폐업",
                             _ => "거래처 휴·폐업" };
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(980, 500);
        MinimizeBox = false;
        ShowInTaskbar = false;
        Font = new Font("맑은 고딕", 9.5f);

        Grid.Dock = DockStyle.Fill;
        // The grid must be editable so the checkbox column can be toggled; every text column is
        // made read-only on its own.
        Grid.ReadOnly = false;
        Grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
        Grid.Columns.Add(new DataGridViewCheckBoxColumn {
            Name = "Sel", HeaderText = "선택", Width = 46, SortMode = DataGridViewColumnSortMode.NotSortable });
        foreach (var (name, header, width) in new[] {
            ("Name", "거래처", 190), ("Kind", "구분", 60), ("BizNo", "사업자번호", 105),
            ("State", "상태", 54), ("Closed", "폐업일", 90), ("Last", "최근거래", 90),
            ("Balance", "잔액", 100), ("Note", "확인", 200)})
            Grid.Columns.Add(new DataGridViewTextBoxColumn {
                Name = name, HeaderText = header, Width = width, ReadOnly = true,
                SortMode = DataGridViewColumnSortMode.NotSortable });
        Grid.Columns["Balance"]!.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        Grid.Columns["Note"]!.DefaultCellStyle.ForeColor = UiTheme.WarningDark;
        // 체크는 한 번 누르면 바로 선택 상태가 돼야 한다(그리드 기본은 두 번째 클릭에 들어온다).
        Grid.CurrentCellDirtyStateChanged += (_, _) => {
            // Committing the dirty checkbox makes CellValueChanged fire at once, and UpdateApply
            // depends on that.
            if (Grid.IsCurrentCellDirty && Grid.CurrentCell is DataGridViewCheckBoxCell) Grid.CommitEdit(
                DataGridViewDataErrorContexts.Commit);
        };
        Grid.CellValueChanged += (_, e) => {
            // Column 0 is the Sel checkbox column, because it is added first.
            if (e.RowIndex >= 0 && e.ColumnIndex == 0) UpdateApply();
        };
        Grid.ColumnHeaderMouseClick += (_, e) => {
            // With an empty list, 0 < 0 is false, so the header click only sets false on no rows.
            if (e.ColumnIndex == 0) CheckAll(Checked().Count < _rows.Count);
        };

        // ---- 아래 버튼줄: 지금 조회 / 알림 그만 보기 / 닫기 / 무효 처리 ----
        var bar = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = 48, ColumnCount = 2,
            Padding = new Padding(8, 6, 8, 6) };
        // The stretching first column pushes the right-hand panel to the bar's right edge.
        bar.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        bar.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        var left = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        var right = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        _check.Click += async (_, _) => await CheckNowAsync();
        left.Controls.Add(_check);
        if (!includeDismissed) {
            var dismiss = UiHelpers.SoftButton("알림 그만 보기");
            dismiss.Click += (_, _) => {
                // 지금 보이는 목록을 본 것으로 둔다.
                BizWatch.Dismiss(_db, _rows.Select(r => r.Status.BizNo));
                DialogResult = DialogResult.OK;
                Close();
            };
            left.Controls.Add(dismiss);
        }
        var close = UiHelpers.SoftButton("닫기");
        close.Click += (_, _) => Close();
        _apply.Click += (_, _) => Apply();
        right.Controls.Add(close);
        right.Controls.Add(_apply);
        bar.Controls.Add(left, 0, 0);
        bar.Controls.Add(right, 1, 0);

        Controls.Add(Grid);
        Controls.Add(_note);
        Controls.Add(bar);
        CancelButton = close;
        // Fills the grid before the form is shown.
        Reload();
    }

    private void Reload() {
        _rows = BizWatch.Rows(_db, _kind, _includeDismissed);
        Grid.Rows.Clear();
        foreach (var r in _rows) {
            // The first value, r.Safe, sets the row's initial tick. A closed date of exactly eight
            // characters is split 4-2-2 with hyphens, and any other length shows blank. A missing
            // last trade shows "-", and a zero balance shows blank.
            var i = Grid.Rows.Add(r.Safe, r.Partner.Name, r.Partner.Kind == PartnerKind.Store ? "매출처" : "매입처",
                InputFormat.BusinessNumber(r.Status.BizNo), r.Label,
                r.Status.Closed.Length == 8
                    ? $"{r.Status.Closed[..4]}-{r.Status.Closed.Substring(4, 2)}-{r.Status.Closed[6..]}"
                    : "",
                r.Last?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) ?? "-",
                r.Balance == 0m ? "" : UiHelpers.Money(r.Balance),
                r.Note);
            Grid.Rows[i].Cells["Kind"].Style.ForeColor = UiHelpers.KindColor(r.Partner.Kind == PartnerKind.Store);
        }
        // An empty setting means no lookup has run yet, which replaces the whole status part of
        // the note.
        var checkedAt = _db.GetSetting("bizwatch.checked", "");
        _note.Text = (Deactivated > 0 ? $"{Deactivated}곳을 무효로 바꿨습니다 · " : "")
                     + (checkedAt.Length == 0 ? "아직 국세청에 조회하지 않았습니다"
                        : (_rows.Count == 0 ? "휴·폐업한 거래처가 없습니다 · " : "") + "국세청 확인 " + checkedAt);
        UpdateApply();
    }

    /// <summary>
    /// A row counts only when its Sel cell holds boolean true, so a null cell stays unticked; the
    /// bound check skips _rows entries that have no grid row.
    /// </summary>
    internal List<BizWatch.Row> Checked() => _rows.Where((_, i) => i < Grid.Rows.Count
        && Grid.Rows[i].Cells["Sel"].Value is true).ToList();

    /// <summary>머리의 체크를 누르면 보이는 행 전부를 같은 상태로 — 모두 골라져 있으면
    /// 전부 푼다(Express `updateAll`).</summary>
    internal void CheckAll(bool on) {
        // Ends any pending checkbox edit so it cannot overwrite the values set below.
        Grid.EndEdit();
        foreach (DataGridViewRow r in Grid.Rows) r.Cells["Sel"].Value = on;
    }

    /// <summary>무효 처리 버튼의 글(Express `bizWatchApplyBtn` 의 없음→"무효 처리"·N곳→"무효 처리 N곳").</summary>
    private void UpdateApply() {
        var n = Checked().Count;
        _apply.Text = n > 0 ? $"무효 처리 {n}곳" : "무효 처리";
        _apply.Enabled = n > 0;
    }

    /// <summary>무효 처리 실행(Express `bizWatchDeactivateFromModal`).</summary>
    internal void Apply() {
        Grid.EndEdit();
        var targets = Checked();
        if (targets.Count == 0) return;
        // Rows whose note begins with 폐업 뒤 are counted as having traded after closing; together
        // with non-zero balances they add warning lines to the message.
        var okd = targets.Count(r => r.Note.StartsWith("폐업 뒤", StringComparison.Ordinal));
        var debt = targets.Count(r => r.Balance != 0m);
        var message = $"{targets.Count}곳을 무효로 바꿀까요?\n"
                      + "입력 검색과 목록에서 빠지고, 장부 기록과 잔액은 남습니다."
                      + (okd > 0 ? $"\n\n폐업 뒤에도 거래한 곳 {okd}곳이 들어 있습니다." : "")
                      + (debt > 0 ? (okd > 0 ? "\n" : "\n\n") + $"잔액이 있는 곳 {debt}곳이 들어 있습니다." : "");
        // When either warning applies, the box uses the warning icon and makes No the default
        // button.
        var warn = okd > 0 || debt > 0;
        // The test hook takes precedence, and otherwise only a Yes answer proceeds.
        var go = ConfirmForTest?.Invoke(message)
                 ?? MessageBox.Show(this, message, "무효", MessageBoxButtons.YesNo,
                     warn ? MessageBoxIcon.Warning : MessageBoxIcon.Question,
                     warn ? MessageBoxDefaultButton.Button2 : MessageBoxDefaultButton.Button1) == DialogResult.Yes;
        if (!go) return;
        try {
            // If Deactivate throws InvalidOperationException, the count and grid are left
            // unchanged, and the error is shown only when no test hook is set.
            Deactivated += BizWatch.Deactivate(_db, targets.Select(r => r.Partner.Id).ToList());
        } catch (InvalidOperationException ex) {
            if (ConfirmForTest == null) MessageBox.Show(this, ex.Message, Text);
            return;
        }
        // Reloading drops the deactivated rows and refreshes the note and button.
        Reload();
    }

    /// <summary>테스트에서 무효 처리 버튼의 지금 글을 확인하는 갈래.</summary>
    internal string ApplyTextForTest => _apply.Text;

    private async Task CheckNowAsync() {
        // Disabling the button during the lookup keeps a second run from starting.
        _check.Enabled = false;
        _check.Text = "조회 중…";
        try {
            await BizWatch.RunAsync(_db, DateTime.Today);
        } catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException
            or TaskCanceledException or JsonException) {
            if (!IsDisposed) MessageBox.Show(this, "국세청 확인을 못 했습니다(인터넷·라이선스 확인)."
                + "\n" + ex.Message, "국세청 확인");
        }
        // The form may have been closed during the await, so no controls are touched then;
        // otherwise the grid reloads even after a failed lookup.
        if (IsDisposed) return;
        _check.Text = "지금 조회";
        _check.Enabled = true;
        Reload();
    }
}
