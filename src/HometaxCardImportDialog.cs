/*
 * Shows a preview grid of parsed card or cash-receipt rows so the user can tick which rows to
 * import, correct categories and pick a payment method, closing with OK only when there is
 * something to do. Each grid row's Tag holds the same PlannedRow object found in _plan.Rows, and
 * grid events change those objects in place, so the caller reads the user's choices straight from
 * the plan after the dialog closes. UpdateSummary rebuilds the footer text from _plan.Rows and
 * decides whether the run button is enabled. SetCategory spreads a category edit to every other
 * non-duplicate row that shares the edited row's first merchant key.
 */
using System.Data;

namespace JalvaTec {
    // ── 홈택스 사업용신용카드·현금영수증 불러오기 미리보기 ─────────────────

    /// <summary>
    /// 파일에서 읽어 온 카드 승인 내역을 미리 보는 창입니다. 결제수단은 사람이 정하고,
    /// 분류는 칸을 눌러 고칠 수 있습니다.
    /// </summary>
    internal sealed class HometaxCardImportDialog : FitDialogForm {
        /// <summary>
        /// Shared with the caller: Selected, Category and CategoryChanged on its rows are changed
        /// here and are not copied back anywhere else.
        /// </summary>
        private readonly HometaxCardImport.Plan _plan;
        private readonly DataGridView _grid = UiHelpers.Grid("HometaxCard.preview");
        private readonly ComboBox _method;
        private readonly Label _summary = new StandardIconLabel { AutoSize = true, Padding = new Padding(0, 12, 0, 0) };
        private readonly Button _run = UiHelpers.PrimaryButton("가져오기(F5)");

        /// <summary>선택한 결제수단을 돌려줍니다. 비어 있으면 자동입니다.</summary>
        public string PaymentChoice => _method.Text.Trim().Length > 0 ? _method.Text.Trim() : "자동 — 카드사·끝번호로";

        /// <summary>
        /// The form layout has four rows: header, toolbar, grid and buttons. BuildGrid must run
        /// before UpdateSummary so that the run button's first enabled state reflects the rows the
        /// plan already marked Selected.
        /// </summary>
        public HometaxCardImportDialog(AppDb db, string fileName, HometaxCardImport.Plan plan) {
            _plan = plan;
            Text = "홈택스 카드 내역 가져오기";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(1180, 680);
            MinimumSize = new Size(900, 480);
            Font = UiHelpers.BaseFont;
            BackColor = Color.White;
            // KeyPreview lets the form's KeyDown see F5 even while the grid or the combo box has
            // focus.
            KeyPreview = true;

            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 4, Padding = new Padding(14) };
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
            Controls.Add(layout);

            HometaxCardFile.ParseResult file = plan.File;
            // Builds the header's count text from the file's kind text and the number of parsed
            // rows, with skipped lines noted separately.
            var count = file.KindText + " " + file.Rows.Count + "건";
            layout.Controls.Add(UiHelpers.PageHeader("💳 홈택스 카드 내역 확인",
                                                     fileName + "  ·  " + count +
                                                     (file.SkippedRows > 0 ? " (읽지 못한 줄 " + file.SkippedRows + "건 제외)" : "") +
                                                     "\n분류 칸을 눌러 고칠 수 있습니다 — 수정한 분류는 그 사용처에 기억됩니다. 회색 줄은 이미 가져온 내역입니다."), 0, 0);

            // 결제수단 선택
            var toolbar = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
            toolbar.Controls.Add(new StandardIconLabel { Text = "결제수단:", AutoSize = true, Padding = new Padding(0, 9, 0, 0) });
            _method = new ComboBox { Width = 260, DropDownStyle = ComboBoxStyle.DropDown };
            _method.Items.Add("자동 — 카드사·끝번호로");
            try {
                // Offers previously used payment methods from card-expense records dated from
                // three years ago to one year ahead: trimmed, blanks dropped, duplicates removed,
                // at most 30 after the auto entry. Any failure is ignored so the dialog still
                // opens with only the auto entry.
                foreach (var method in db.GetMoneyRecords("카드지출", DateTime.Today.AddYears(-3), DateTime.Today.AddYears(1))
                             .Select(r => r.PaymentMethod.Trim()).Where(m => m.Length > 0).Distinct().Take(30)) {
                    _method.Items.Add(method);
                }
            }
            catch (Exception) {
            }
            // Index 0 is the auto entry, so PaymentChoice starts out as auto.
            _method.SelectedIndex = 0;
            toolbar.Controls.Add(_method);
            var pickNew = UiHelpers.SoftButton("신규 내역 전체 선택");
            pickNew.Click += (_, _) => SetAll(true);
            var pickNone = UiHelpers.SoftButton("전체 해제");
            pickNone.Click += (_, _) => SetAll(false);
            toolbar.Controls.Add(pickNew);
            toolbar.Controls.Add(pickNone);
            layout.Controls.Add(toolbar, 0, 1);

            BuildGrid();
            layout.Controls.Add(_grid, 0, 2);

            // RightToLeft flow puts the first control added, the run button, at the far right,
            // with cancel and then the summary to its left.
            var bottom = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft };
            _run.Click += (_, _) => Accept();
            var cancel = UiHelpers.SoftButton("취소(Esc)");
            cancel.Click += (_, _) => DialogResult = DialogResult.Cancel;
            bottom.Controls.Add(_run);
            bottom.Controls.Add(cancel);
            bottom.Controls.Add(_summary);
            layout.Controls.Add(bottom, 0, 3);

            CancelButton = cancel;
            KeyDown += (_, e) => {
                if (e.KeyCode == Keys.F5) {
                    // SuppressKeyPress stops F5 from also reaching the focused control; the same
                    // Accept checks then apply as for a click.
                    e.SuppressKeyPress = true;
                    Accept();
                }
            };
            UpdateSummary();
        }

        // ── 격자 ────────────────────────────────────────────────────────────

        private void BuildGrid() {
            // The grid as a whole is editable, but each text column except Category is set
            // ReadOnly below, so only Pick and Category can be edited.
            _grid.ReadOnly = false;
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _grid.SelectionMode = DataGridViewSelectionMode.CellSelect;
            _grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Pick", HeaderText = "가져오기", Width = 70 });
            foreach (var (name, header, width, right) in new[] {
                ("State",    "처리", 170, false),
                ("Date",     "승인일자", 95, false),
                ("Card",     "카드", 130, false),
                ("Merchant", "가맹점", 200, false),
                ("Industry", "업종", 120, false),
                ("Supply",   "공급가액", 95, true),
                ("Tax",      "세액", 80, true),
                ("Total",    "합계", 100, true),
                ("Category", "분류", 110, false),
                ("Basis",    "분류 근거", 80, false),
                ("Deduct",   "공제", 140, false)
            }) {
                var column = new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = width, ReadOnly = name != "Category" };
                if (right) {
                    column.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                }
                _grid.Columns.Add(column);
            }
            _grid.Columns["Merchant"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            _grid.Columns["Category"].DefaultCellStyle.BackColor = UiTheme.WarningTint;

            foreach (var p in _plan.Rows) {
                var r = p.Source;
                // For card files, company "X" with tail "1234" becomes "X *1234", and an empty
                // tail leaves just the company. Cash-receipt files show a fixed label instead.
                var card = _plan.File.Kind == HometaxCardFile.FileKind.Card
                    ? (r.CardCompany + (r.CardTail.Length > 0 ? " *" + r.CardTail : "")).Trim()
                    : "현금영수증";
                var index = _grid.Rows.Add(p.Selected, p.StateText, r.Date.ToString("yyyy-MM-dd"), card,
                                           r.Merchant, r.Industry.Length > 0 ? r.Industry : r.BizType,
                                           UiHelpers.Money(r.Supply), UiHelpers.Money(r.Tax), UiHelpers.Money(r.Total),
                                           p.Category, p.SourceText,
                                           p.ByRule ? OverseasExpense.VatName(p.Vat) + "(업체 규칙)" : r.Deduction);
                var row = _grid.Rows[index];
                row.Tag = p;
                // The checks are ordered: a row that is both VatChanged and a duplicate takes this
                // branch, so its Pick cell stays editable, and UpdateSummary counts such a row as
                // a VAT-only change.
                if (p.VatChanged) {
                    // 공제 여부가 바뀐 줄은 분류를 고칠 수 없게 하고 처리 칸을 강조합니다.
                    row.Cells["Category"].ReadOnly = true;
                    row.Cells["Category"].Style.BackColor = UiTheme.PanelBg;
                    row.Cells["State"].Style.ForeColor = UiTheme.DangerDark;
                }
                else if (p.IsDuplicate) {
                    // Making the whole row read-only blocks both the Pick and Category edits for
                    // rows that were already imported.
                    row.ReadOnly = true;
                    row.DefaultCellStyle.ForeColor = UiTheme.TextFaint;
                    row.DefaultCellStyle.BackColor = UiTheme.PanelBg;
                    row.Cells["Category"].Style.BackColor = UiTheme.PanelBg;
                }
                else if (r.IsCancel) {
                    row.DefaultCellStyle.ForeColor = UiTheme.DangerDark;
                }
            }

            // A checkbox edit normally raises CellValueChanged only after the cell loses focus.
            // Committing as soon as the cell is dirty makes a tick update Selected and the summary
            // immediately.
            _grid.CurrentCellDirtyStateChanged += (_, _) => {
                if (_grid.IsCurrentCellDirty && _grid.CurrentCell is DataGridViewCheckBoxCell) {
                    _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
                }
            };
            _grid.CellValueChanged += (_, e) => {
                if (e.RowIndex < 0 || _grid.Rows[e.RowIndex].Tag is not HometaxCardImport.PlannedRow p) {
                    return;
                }
                if (_grid.Columns[e.ColumnIndex].Name == "Pick") {
                    // Selected becomes true only when the row can be picked and the cell holds a
                    // boxed true. A null or false value gives false.
                    p.Selected = p.CanPick && _grid.Rows[e.RowIndex].Cells["Pick"].Value is true and true;
                    UpdateSummary();
                }
                else if (_grid.Columns[e.ColumnIndex].Name == "Category") {
                    // A null cell value becomes an empty string, which SetCategory then trims.
                    SetCategory(e.RowIndex, Convert.ToString(_grid.Rows[e.RowIndex].Cells["Category"].Value) ?? "");
                }
            };
        }

        /// <summary>
        /// 한 줄의 분류를 바꾸고, 같은 가맹점 키를 가진 다른 줄에도 같은 분류를 적용합니다.
        /// </summary>
        internal void SetCategory(int rowIndex, string category) {
            if (_grid.Rows[rowIndex].Tag is not HometaxCardImport.PlannedRow p) {
                return;
            }
            category = category.Trim();
            var key = HometaxCardImport.MerchantKeys(p.Source.Merchant, p.Source.MerchantBizNo).FirstOrDefault() ?? "";
            foreach (DataGridViewRow r in _grid.Rows) {
                var q = r.Tag as HometaxCardImport.PlannedRow;
                if (q is null || q.IsDuplicate) {
                    continue;
                }
                var same = ReferenceEquals(q, p) ||
                           (key.Length > 0 && HometaxCardImport.MerchantKeys(q.Source.Merchant, q.Source.MerchantBizNo).FirstOrDefault() == key);
                if (!same || (q.Category == category && q.CategoryChanged)) {
                    continue;
                }
                q.Category = category;
                q.CategoryChanged = true;
                r.Cells["Basis"].Value = "직접 수정";
                // The edited row's own cell already holds the new value. Writing another row's
                // cell raises CellValueChanged, which calls SetCategory again for that row. The
                // recursion stops because every matching row now has this category with
                // CategoryChanged set and is skipped.
                if (!ReferenceEquals(q, p) && !Equals(r.Cells["Category"].Value, category)) {
                    r.Cells["Category"].Value = category;
                }
            }
            UpdateSummary();
        }

        private void SetAll(bool on) {
            // EndEdit commits any edit in progress first, so its CellValueChanged runs before the
            // bulk overwrite. Rows that cannot be picked, such as read-only duplicates, are left
            // as they are.
            _grid.EndEdit();
            foreach (DataGridViewRow r in _grid.Rows) {
                if (r.Tag is HometaxCardImport.PlannedRow p && p.CanPick) {
                    p.Selected = on;
                    r.Cells["Pick"].Value = on;
                }
            }
            UpdateSummary();
        }

        private void UpdateSummary() {
            // New rows and VAT-only corrections are counted apart. For example, 5 ticked new rows
            // and 2 ticked duplicates with VatChanged give "선택 5건" with the total of those 5 rows
            // and "공제 여부 수정 2건".
            var chosen = _plan.Rows.Where(r => r.Selected && !r.IsDuplicate).ToList();
            var vatOnly = _plan.Rows.Count(r => r.Selected && r.IsDuplicate && r.VatChanged);
            _summary.Text = "선택 " + chosen.Count + "건 · 합계 " + UiHelpers.Money(chosen.Sum(r => r.Source.Total)) + "원" +
                            (vatOnly > 0 ? " · 공제 여부 수정 " + vatOnly + "건" : "") +
                            (_plan.DuplicateCount > 0 ? "   (이미 있음 " + _plan.DuplicateCount + "건)" : "");
            // A category edit alone enables the run button, even when no row is ticked, because
            // the edit still has to be saved.
            _run.Enabled = chosen.Count > 0 || vatOnly > 0 || _plan.Rows.Any(r => r.CategoryChanged);
        }

        private void Accept() {
            // Committing the current edit first lets a Category typed but not yet committed go
            // through SetCategory and possibly enable the button before the check.
            _grid.EndEdit();
            if (!_run.Enabled) {
                return;
            }
            DialogResult = DialogResult.OK;
        }
    }
} // namespace JalvaTec
