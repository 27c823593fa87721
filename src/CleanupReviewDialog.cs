/*
 * Lists products or partners that have had no transactions for longer than a chosen period, lets
 * the user tick rows, and deactivates the ticked ones in a single AppDb call. Reload fetches
 * candidates from CleanupReview into _rows and rebuilds the grid so that grid row i always shows
 * _rows[i]; RowData depends on this, and columns are not sortable, so the order stays fixed. The
 * _loading flag mutes the CellValueChanged handler while code sets checkboxes, so the per-row
 * warning prompt runs only for the user's own clicks. Apply confirms a summary, deactivates, adds
 * the returned count to Changed and reloads. Confirm and the ForTest members let tests run the
 * whole flow without message boxes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using WinFormsCursor = System.Windows.Forms.Cursor;
using WinFormsCursors = System.Windows.Forms.Cursors;

namespace JalvaTec
{
    // 정리할 품목·거래처 검토 — "얼마나" 거래가 없는지(기간) 고르고, 기간이 지난 것들을 본 뒤 한꺼번에 정리합니다.
    //
    // ⚠ 지우기가 아닙니다. '사용 안 함' 또는 '무효'로만 바꾸고 행은 남깁니다 — 전표·재고·수금 기록은
    //    손대지 않습니다. 새 입력 검색에서만 빠집니다.
    //    잔액(미수금·미지급금)이 남았거나 임시저장 전표가 남은 거래처는 처음에 고르지 않고 ⚠ 경고합니다.
    internal sealed class CleanupReviewDialog : FitDialogForm
    {
        private readonly AppDb _db;
        /// <summary>
        /// True for product mode, false for partner mode; this one flag picks the column layout,
        /// the finder, the deactivate call and every message text.
        /// </summary>
        private readonly bool _products;
        /// <summary>
        /// Partner kind filter passed to FindPartners; it also picks the window title, and null
        /// gives the generic title.
        /// </summary>
        private readonly PartnerKind? _kind;
        /// <summary>
        /// Cutoff reference date passed to both finders; fixed once in the constructor, so it does
        /// not move while the dialog stays open.
        /// </summary>
        private readonly DateTime _today;

        private readonly DataGridView _grid;
        private readonly ComboBox _period;
        private readonly CheckBox _showInactive;
        private readonly Label _info;
        private readonly Label _result;

        /// <summary>
        /// Candidates in grid row order; replaced as a whole on every Reload.
        /// </summary>
        private List<CleanupCandidate> _rows = new List<CleanupCandidate>();
        /// <summary>
        /// True while code rather than the user changes checkbox values; the CellValueChanged
        /// handler returns early while it is set.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// When set, it answers every confirmation in place of a message box and also suppresses
        /// the plain notice boxes in Apply.
        /// </summary>
        internal static Func<string, bool>? ConfirmForTest;
        /// <summary>
        /// Running total of rows deactivated across all Apply calls while this dialog is open,
        /// taken from the database's returned counts.
        /// </summary>
        public int Changed { get; private set; }

        private string Word => _products ? "품목" : "거래처";
        /// <summary>
        /// Products are counted with 개 and partners with 곳; N0 adds group separators from the
        /// current culture, e.g. 1234 becomes "1,234개".
        /// </summary>
        private string CountWord(int n) => _products ? $"{n:N0}개" : $"{n:N0}곳";

        public CleanupReviewDialog(AppDb db, bool products, PartnerKind? kind = null, DateTime? today = null)
        {
            _db = db;
            _products = products;
            _kind = kind;
            // The optional date lets a caller pin the cutoff date; .Date drops any time part.
            _today = (today ?? DateTime.Today).Date;

            _grid = UiHelpers.Grid(products ? "CleanupReviewProduct" : "CleanupReviewPartner");
            _period = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 90 };
            _showInactive = new CheckBox { AutoSize = true, Padding = new Padding(10, 8, 0, 0) };
            _info = new StandardIconLabel { AutoSize = true, ForeColor = UiTheme.TextSecondary, Padding = new Padding(10, 9, 0, 0) };
            _result = new StandardIconLabel { AutoSize = true, ForeColor = UiTheme.Success, Font = UiHelpers.HeaderFont, Padding = new Padding(0, 4, 0, 0) };

            // Any kind other than Store or Supplier, including null, gets the generic partner
            // title.
            Text = products ? "품목 정리 검토" : kind switch
            {
                PartnerKind.Store => "매출처 정리 검토",
                PartnerKind.Supplier => "매입처 정리 검토",
                _ => "거래처 정리 검토"
            };
            Size = new Size(1100, 700);
            MinimumSize = new Size(820, 480);
            StartPosition = FormStartPosition.CenterParent;
            Font = UiHelpers.BaseFont;
            BackColor = Color.White;
            ShowIcon = false;
            MinimizeBox = false;
            KeyPreview = true;
            // KeyPreview lets the form see Escape before the focused grid handles it.
            KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); };

            // Five rows: the heading, the toolbar, the grid (which takes all spare height), the
            // legend and the button bar.
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 5, Padding = new Padding(14) };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            Controls.Add(root);

            root.Controls.Add(new StandardIconLabel
            {
                Text = products
                    ? "오래 거래가 없는 품목을 선택해 한 번에 '사용 안 함'으로 바꿉니다. 지우지 않습니다 — 옛 전표·재고 기록은 그대로입니다."
                    : "오래 거래가 없는 거래처를 선택해 한 번에 '무효'로 바꿉니다. 지우지 않습니다 — 전표·수금 기록과 잔액은 그대로입니다.",
                AutoSize = true,
                MaximumSize = new Size(1000, 0),
                Font = UiHelpers.HeaderFont,
                ForeColor = UiTheme.TextStrong,
                Margin = new Padding(0, 0, 0, 6)
            }, 0, 0);

            var topBar = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = true };
            topBar.Controls.Add(new StandardIconLabel { Text = "거래 없는 기간:", AutoSize = true, Padding = new Padding(0, 9, 4, 0) });
            foreach (var (label, _) in CleanupReview.Periods)
                _period.Items.Add(label);
            // Defaults to the 12-month period; if no period has 12 months, FindIndex gives -1, and
            // Months then falls back to the first period.
            _period.SelectedIndex = Array.FindIndex(CleanupReview.Periods, p => p.Months == 12);
            // The handler is attached after the default index is set, so no Reload runs before the
            // grid has its columns.
            _period.SelectedIndexChanged += (_, _) => Reload();
            topBar.Controls.Add(_period);
            topBar.Controls.Add(new StandardIconLabel { Text = "넘게", AutoSize = true, Padding = new Padding(4, 9, 0, 0) });
            _showInactive.Text = products ? "사용 안 함도 보기" : "무효 거래처도 보기";
            _showInactive.CheckedChanged += (_, _) => Reload();
            topBar.Controls.Add(_showInactive);
            var pickSafe = UiHelpers.SoftButton("안전한 것만 선택");
            new HelpTip().SetToolTip(pickSafe, "⚠ 표시(잔액·재고·특수 품목)가 없는 줄만 선택합니다.");
            pickSafe.Click += (_, _) => SelectSafe();
            var unpick = UiHelpers.SoftButton("전체 해제");
            unpick.Click += (_, _) => SetAll(false);
            topBar.Controls.Add(pickSafe);
            topBar.Controls.Add(unpick);
            topBar.Controls.Add(_info);
            root.Controls.Add(topBar, 0, 1);

            BuildGrid();
            root.Controls.Add(_grid, 0, 2);

            root.Controls.Add(new StandardIconLabel
            {
                Text = products
                    ? "⚠ 표시는 재고가 남았거나 자동으로 다시 쓰이는 특수 품목이라 처음엔 고르지 않았습니다.   복원하기: 품목 관리 → 상태 '무효 품목만' → 우클릭 → ✅ 사용재개"
                    : "⚠ 표시는 미수금·미지급금이나 임시저장 전표가 남은 거래처라 처음엔 고르지 않았습니다.   복원하기: 거래처 관리 → [무효보기] → 우클릭 → ✅ 거래활성",
                AutoSize = true,
                MaximumSize = new Size(1000, 0),
                ForeColor = UiTheme.TextMuted,
                Margin = new Padding(0, 8, 0, 4)
            }, 0, 3);

            var bottom = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, AutoSize = true };
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            bottom.Controls.Add(_result, 0, 0);
            var close = UiHelpers.SoftButton("닫기");
            close.Click += (_, _) => Close();
            var apply = UiHelpers.PrimaryButton("🧹 선택 정리");
            apply.Click += (_, _) => Apply();
            bottom.Controls.Add(close, 1, 0);
            bottom.Controls.Add(apply, 2, 0);
            root.Controls.Add(bottom, 0, 4);
            CancelButton = close;

            // First load runs only after every control exists, because Reload writes into the grid
            // and into _info.
            Reload();
        }

        private void BuildGrid()
        {
            // The grid is editable, but every text column is marked ReadOnly below, so only the
            // Sel checkbox can change.
            _grid.ReadOnly = false;
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _grid.MultiSelect = false;
            _grid.Columns.Add(new DataGridViewCheckBoxColumn
            {
                Name = "Sel",
                HeaderText = "정리",
                Width = 46,
                SortMode = DataGridViewColumnSortMode.NotSortable
            });
            // Hidden Id column at index 1; the test helpers find rows by this value.
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Id", HeaderText = "ID", Visible = false });
            // The two column sets must match the CreateCells argument order in Reload. Both sets
            // include Name, Group, Last, Count, Amount, Links and Warn, so the lookups by name
            // below work in either mode.
            foreach (var (name, header, width) in _products
                         ? new[]
                         {
                             ("Code", "코드", 80), ("Name", "품목명", 200), ("Group", "분류", 80),
                             ("Last", "마지막 거래일", 100), ("Count", "거래 건수", 76), ("Amount", "재고", 80),
                             ("Links", "연결", 170), ("Warn", "주의", 170)
                         }
                         : new[]
                         {
                             ("Name", "이름", 180), ("Group", "구분", 60), ("Last", "마지막 거래일", 100),
                             ("Count", "거래 건수", 76), ("Amount", "잔액", 120), ("Links", "연결", 170),
                             ("Memo", "메모", 120), ("Warn", "주의", 170)
                         })
            {
                _grid.Columns.Add(new DataGridViewTextBoxColumn
                {
                    Name = name,
                    HeaderText = header,
                    Width = width,
                    ReadOnly = true,
                    SortMode = DataGridViewColumnSortMode.NotSortable
                });
            }
            _grid.Columns["Name"]!.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            _grid.Columns["Count"]!.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            _grid.Columns["Amount"]!.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            _grid.Columns["Warn"]!.DefaultCellStyle.ForeColor = UiTheme.WarningDark;
            _grid.Columns["Last"]!.ToolTipText = _products ? "매입·매출 전표 최종 발생일" : "매입·매출 전표 또는 수금·지급이 마지막으로 있었던 날";
            _grid.Columns["Count"]!.ToolTipText = _products ? "전표 품목 행 수(전체 기간)" : "전표 + 수금·지급 건수(전체 기간)";

            // A checkbox edit normally stays pending until the cell loses focus; committing it on
            // the dirty event makes CellValueChanged fire at once, so the warning prompt and the
            // counts react to the click itself.
            _grid.CurrentCellDirtyStateChanged += (_, _) =>
            {
                if (_grid.IsCurrentCellDirty && _grid.CurrentCell is DataGridViewCheckBoxCell)
                    _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            };
            _grid.CellValueChanged += (_, e) =>
            {
                // Ignores changes made by code, header-row events and every column other than Sel.
                if (_loading || e.RowIndex < 0 || _grid.Columns[e.ColumnIndex].Name != "Sel") return;
                OnChecked(_grid.Rows[e.RowIndex]);
                UpdateInfo();
            };
        }

        // ---------- 데이터 ----------

        private int Months => CleanupReview.Periods[Math.Max(0, _period.SelectedIndex)].Months;

        private void Reload()
        {
            // The wait cursor and the _loading flag are both restored in finally, even if a finder
            // throws.
            var oldCursor = Cursor;
            Cursor = WinFormsCursors.WaitCursor;
            _loading = true;
            try
            {
                // _rows is replaced before the grid is rebuilt, so row indices and RowData stay
                // aligned.
                _rows = _products
                    ? CleanupReview.FindProducts(_db, Months, _showInactive.Checked, _today)
                    : CleanupReview.FindPartners(_db, Months, _kind, _showInactive.Checked, _today);

                _grid.SuspendLayout();
                _grid.Rows.Clear();
                // Rows are built into an array and added in one AddRange call rather than added
                // one by one.
                var built = new DataGridViewRow[_rows.Count];
                for (int i = 0; i < _rows.Count; i++)
                {
                    var c = _rows[i];
                    var row = new DataGridViewRow();
                    // An empty LastDate means the item has no transactions at all.
                    var last = c.LastDate.Length > 0 ? c.LastDate : "거래 없음";
                    // A warning gets a ⚠ prefix; rows without a warning show "already inactive"
                    // text only when inactive, and active rows without a warning show nothing.
                    var warn = c.Warning.Length > 0 ? "⚠ " + c.Warning : (c.IsActive ? "" : (_products ? "이미 사용 안 함" : "이미 무효"));
                    // The invariant "#,0" pattern gives 1234 as "1,234" whatever the current
                    // culture is.
                    var count = c.Count.ToString("#,0", CultureInfo.InvariantCulture);
                    // The first cell is c.Safe, so safe rows start ticked and warning rows start
                    // unticked.
                    if (_products)
                        row.CreateCells(_grid, c.Safe, c.Id, c.Code, c.Name, c.Group, last, count, c.AmountText, c.Links, warn);
                    else
                        row.CreateCells(_grid, c.Safe, c.Id, c.Name, c.Group, last, count, c.AmountText, c.Links, c.Memo, warn);
                    // Inactive rows are greyed, and that takes precedence over the warning tint.
                    if (!c.IsActive)
                        row.DefaultCellStyle.ForeColor = UiTheme.TextFaint;
                    else if (c.Warning.Length > 0)
                        row.DefaultCellStyle.BackColor = UiTheme.WarningTint;
                    // In the partner layout cell 3 is Group (Sel 0, Id 1, Name 2); it is coloured
                    // by whether the group is 매출처.
                    if (!_products)
                        row.Cells[3].Style.ForeColor = UiHelpers.KindColor(c.Group == "매출처");
                    built[i] = row;
                }
                _grid.Rows.AddRange(built);
                // Inactive rows get a read-only checkbox once they are in the grid, so they cannot
                // be ticked; Checked also filters them out.
                for (int i = 0; i < _rows.Count; i++)
                    if (!_rows[i].IsActive)
                        _grid.Rows[i].Cells["Sel"].ReadOnly = true;
                _grid.ResumeLayout();
            }
            finally
            {
                _loading = false;
                Cursor = oldCursor;
            }
            // Called after _loading is cleared, so the counts reflect the new rows.
            UpdateInfo();
        }

        /// <summary>
        /// Maps a grid row to its candidate by index; an index outside _rows gives null.
        /// </summary>
        private CleanupCandidate? RowData(DataGridViewRow row)
            => row.Index < 0 || row.Index >= _rows.Count ? null : _rows[row.Index];

        /// <summary>사용자가 체크했을 때 ⚠(주의) 행이면 한 번 묻는다 — 거부하면 체크를 되돌린다.
        /// 프로그램이 일괄 체크(안전한 것만/전체 해제)할 때는 _loading이라 거치지 않는다.</summary>
        private void OnChecked(DataGridViewRow row)
        {
            // Reacts only when a row becomes ticked; unticking, or a null value, needs no prompt.
            if (row.Cells["Sel"].Value is not true) return;
            var c = RowData(row);
            if (c == null || c.Warning.Length == 0) return;
            var ok = Confirm(
                $"'{c.Name}' — {c.Warning}\n\n그래도 정리 대상에 넣을까요?\n(정리해도 {(_products ? "재고·전표" : "잔액·전표")} 기록은 그대로 남습니다.)",
                MessageBoxIcon.Warning);
            if (!ok)
            {
                // The revert runs under _loading, so the change it causes does not call OnChecked
                // again.
                _loading = true;
                try { row.Cells["Sel"].Value = false; }
                finally { _loading = false; }
            }
        }

        /// <summary>
        /// The test hook's answer wins when it is set; otherwise a Yes/No box opens with No as the
        /// default button, so pressing Enter declines.
        /// </summary>
        private bool Confirm(string text, MessageBoxIcon icon)
            => ConfirmForTest?.Invoke(text)
               ?? MessageBox.Show(this, text, Text, MessageBoxButtons.YesNo, icon, MessageBoxDefaultButton.Button2) == DialogResult.Yes;

        /// <summary>
        /// Returns ticked rows that map to an active candidate; rows with no candidate or an
        /// inactive one are dropped.
        /// </summary>
        private List<CleanupCandidate> Checked()
            => _grid.Rows.Cast<DataGridViewRow>()
                .Where(r => r.Cells["Sel"].Value is true)
                .Select(RowData)
                .Where(c => c != null && c.IsActive)
                .Select(c => c!)
                .ToList();

        private void UpdateInfo()
        {
            // The counts come from _rows, while picked reads the grid. With 10 active rows, 3 of
            // them warned and 7 ticked, the text reads "후보 10개 · 고름 7개 · ⚠ 3개"; the ⚠ part is left
            // out when the count is zero.
            int shown = _rows.Count(r => r.IsActive);
            int risky = _rows.Count(r => r.IsActive && r.Warning.Length > 0);
            int picked = Checked().Count;
            _info.Text = $"후보 {CountWord(shown)} · 고름 {CountWord(picked)}" + (risky > 0 ? $" · ⚠ {CountWord(risky)}" : "");
        }

        /// <summary>
        /// Touches only active rows, and runs under _loading so no warning prompts appear; the
        /// "clear all" button calls it with false.
        /// </summary>
        private void SetAll(bool value)
        {
            _loading = true;
            try
            {
                foreach (DataGridViewRow row in _grid.Rows)
                {
                    var c = RowData(row);
                    if (c != null && c.IsActive)
                        row.Cells["Sel"].Value = value;
                }
            }
            finally { _loading = false; }
            UpdateInfo();
        }

        /// <summary>경고가 없는(Safe) 줄만 체크한다 — 그 외 줄은 체크를 해제한다. 실제 정리 전에 한 번 더 요약을
        /// 보여주므로 여기서는 조용히 처리한다(일괄 동작이라 경고 확인창을 줄줄이 띄우면 거부하기 어렵다).</summary>
        private void SelectSafe()
        {
            // Each active row is set to its Safe value, so a warned row that was ticked earlier
            // becomes unticked.
            _loading = true;
            try
            {
                foreach (DataGridViewRow row in _grid.Rows)
                {
                    var c = RowData(row);
                    if (c != null && c.IsActive)
                        row.Cells["Sel"].Value = c.Safe;
                }
            }
            finally { _loading = false; }
            UpdateInfo();
        }

        private void Apply()
        {
            // Commits any pending checkbox edit so that Checked reads the latest value.
            _grid.EndEdit();
            var picked = Checked();
            if (picked.Count == 0)
            {
                if (ConfirmForTest == null)
                    MessageBox.Show(this, "정리할 " + Word + "을(를) 먼저 선택하세요.", Text);
                return;
            }
            // Warnings are counted among the picked rows only, and the count is added to the
            // summary.
            int risky = picked.Count(t => t.Warning.Length > 0);
            string message = _products
                ? $"품목 {CountWord(picked.Count)}를 사용 안 함으로 바꿉니다(장부 기록은 그대로)."
                : $"거래처 {CountWord(picked.Count)}을 무효로 바꿉니다(장부 기록은 그대로).";
            message += _products
                ? "\n새 입력(매입·매출·주문장) 검색에서 빠집니다."
                : "\n매출·매입 입력 검색에서 빠집니다.";
            if (risky > 0)
                message += $"\n\n⚠ 주의 표시가 있는 {CountWord(risky)}도 들어 있습니다.";
            message += _products
                ? "\n\n복원하기: 품목 관리 → 상태 '무효 품목만' → 우클릭 → ✅ 사용재개"
                : "\n\n복원하기: 거래처 관리 → [무효보기] → 우클릭 → ✅ 거래활성";
            // Nothing is changed unless this summary is accepted.
            if (!Confirm(message, MessageBoxIcon.Question)) return;

            // The stored reason is the period label followed by the fixed phrase, so it records
            // which cutoff was used.
            string reason = CleanupReview.PeriodLabel(Months) + " 넘게 거래 없음";
            var ids = picked.Select(t => t.Id).ToList();
            int n;
            try
            {
                // n is the count returned by the database, and the totals and result text use it
                // rather than the number of ids sent.
                n = _products ? _db.CleanupDeactivateProducts(ids, reason) : _db.CleanupDeactivatePartners(ids, reason);
            }
            catch (InvalidOperationException ex)
            {
                // For InvalidOperationException only, the message is shown and the dialog state
                // stays as it was; other exception types propagate.
                if (ConfirmForTest == null)
                    MessageBox.Show(this, ex.Message, Text);
                return;
            }
            Changed += n;
            // Reload runs before the result text is set; Reload rebuilds the rows but leaves
            // _result alone, so the message stays visible.
            Reload();
            _result.Text = _products
                ? "✅ 품목 " + CountWord(n) + "를 사용 안 함으로 바꿨습니다."
                : "✅ 거래처 " + CountWord(n) + "을 무효로 바꿨습니다.";
        }

        /// <summary>
        /// Reads each grid row's displayed cell values as strings, with nulls as empty strings.
        /// </summary>
        internal List<(long Id, bool Checked, string Last, string Count, string Amount, string Links, string Warn)> RowsForTest()
            => _grid.Rows.Cast<DataGridViewRow>().Select(r => (
                    Convert.ToInt64(r.Cells["Id"].Value, CultureInfo.InvariantCulture),
                    r.Cells["Sel"].Value is true,
                    Convert.ToString(r.Cells["Last"].Value, CultureInfo.InvariantCulture) ?? "",
                    Convert.ToString(r.Cells["Count"].Value, CultureInfo.InvariantCulture) ?? "",
                    Convert.ToString(r.Cells["Amount"].Value, CultureInfo.InvariantCulture) ?? "",
                    Convert.ToString(r.Cells["Links"].Value, CultureInfo.InvariantCulture) ?? "",
                    Convert.ToString(r.Cells["Warn"].Value, CultureInfo.InvariantCulture) ?? ""))
                .ToList();

        /// <summary>
        /// Changing the index fires SelectedIndexChanged and so a Reload; a month count not in
        /// Periods selects -1.
        /// </summary>
        internal void SetPeriodForTest(int months)
            => _period.SelectedIndex = Array.FindIndex(CleanupReview.Periods, p => p.Months == months);

        /// <summary>
        /// Changing the value fires CheckedChanged and so a Reload.
        /// </summary>
        internal void SetShowInactiveForTest(bool value) => _showInactive.Checked = value;

        /// <summary>
        /// Sets Sel directly with _loading off, so CellValueChanged runs and a warned row goes
        /// through the OnChecked prompt just like a click; First throws if the id is not in the
        /// grid.
        /// </summary>
        internal void CheckForTest(long id, bool value)
            => _grid.Rows.Cast<DataGridViewRow>().First(r => Convert.ToInt64(r.Cells["Id"].Value, CultureInfo.InvariantCulture) == id).Cells["Sel"].Value = value;

        internal void ApplyForTest() => Apply();

        internal string ResultTextForTest => _result.Text;

        internal DataGridView GridForTest => _grid;
    }
}
