/*
 * Shows a batch of parsed Hometax invoice files for confirmation before they are applied, then
 * shows the text report afterwards. The preview dialog builds several parts from the batch plan: a
 * header with amount totals, a notice box that merges warnings and infos, a per-file summary grid
 * shown only for several files, and a row grid. In that grid, checkboxes flip rows needing a check
 * between matching and the alternative. Each toggle writes back onto the PlannedRow held in _rows,
 * and UpdateTotals then recounts the footer and run button. The result dialog displays the report
 * and can save it as a text file.
 */
using Button = System.Windows.Forms.Button;
using DataGridView = System.Windows.Forms.DataGridView;

namespace JalvaTec
{
    sealed class HometaxImportPreviewDialog : FitDialogForm
    {
        /// <summary>
        /// Returns OK when clicked; its caption and enabled state are rewritten by UpdateTotals
        /// after every checkbox change.
        /// </summary>
        private readonly Button _run;
        private readonly Label _total;
        /// <summary>
        /// Kept only so UpdateTotals can count the partner card changes held by the batch.
        /// </summary>
        private readonly HometaxImport.BatchPlan _batch;
        // 경고·안내 — 파일별로 접두를 붙여 다건 메시지를 구분합니다.
        private readonly Label _notice = new StandardIconLabel { AutoSize = true, Padding = new Padding(8, 6, 8, 6), Margin = new Padding(0, 0, 0, 6) };
        /// <summary>
        /// Main row grid: column 0 is the Pick checkbox, 1 is State, 3 is Direction and 8 is
        /// Supply, and the cell indexes used below depend on this order.
        /// </summary>
        private readonly DataGridView _grid = UiHelpers.Grid("HometaxImport.preview");
        // 표의 행과 같은 순서로 든 계획 줄. 체크박스 열이 인덱스를 어긋나게 하지 않도록 따로 들고 갑니다.
        private readonly List<HometaxImport.PlannedRow> _rows = new List<HometaxImport.PlannedRow>();

        /// <summary>
        /// Builds the whole layout in one pass and ends with UpdateTotals, so the footer and button
        /// start from each row's initial Alternative flag.
        /// </summary>
        public HometaxImportPreviewDialog(string title, HometaxImport.BatchPlan batch)
        {
            _batch = batch;
            Text = title;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(1160, 720);
            MinimumSize = new Size(900, 520);
            Font = UiHelpers.BaseFont;
            BackColor = Color.White;
            // Several files switch on the file-name message prefixes, the per-file summary grid
            // and the FileName column.
            bool multi = batch.Files.Count > 1;

            // 1파일: 제목 → 경고·안내 → 표 → 요약·버튼.
            // 다건:  제목 → 경고·안내 → 파일별 요약 → 표(합산) → 요약·버튼.
            var wrap = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 5, Padding = new Padding(14) };
            wrap.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            wrap.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // The summary row grows 30 px per file from a 34 px base and stops at 220: three files
            // give 124, while seven would give 244 and are capped; with one file the row collapses
            // to 0.
            wrap.RowStyles.Add(multi ? new RowStyle(SizeType.Absolute, Math.Min(34 + 30 * batch.Files.Count, 220))
                                   : new RowStyle(SizeType.Absolute, 0));
            wrap.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            wrap.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
            Controls.Add(wrap);

            var plans = batch.Files.Select(f => f.Plan).ToList();
            // Header totals leave out Unresolved rows, which are shown in the grid but never
            // counted as amounts.
            var all = plans.SelectMany(p => p.Rows).Where(r => r.State != HometaxImport.RowState.Unresolved).ToList();
            // The single-file branch reads Files[0] and plans[0], so the batch must hold at least
            // one file; the title part is appended only when it is non-empty.
            string head = !multi
                ? Path.GetFileName(batch.Files[0].Path) + (plans[0].File.Title.Length > 0 ? "  ·  " + plans[0].File.Title : "")
                  + "\n" + plans[0].File.Kind + " " + plans[0].File.Invoices.Count + "건"
                : $"파일 {batch.Files.Count}개 · {plans.Sum(p => p.File.Invoices.Count)}건";
            wrap.Controls.Add(UiHelpers.PageHeader("홈택스 파일 확인",
                head + $" · 공급가액 {UiHelpers.Money(all.Sum(r => r.Source.Supply))}원" +
                $" · 세액 {UiHelpers.Money(all.Sum(r => r.Source.Tax))}원",
                "   — 확인하고 [반영]을 누르세요."), 0, 0);

            var warnings = new List<string>();
            var infos = new List<string>();
            // Collects messages from every file in file order; with several files each line gets a
            // bracketed file-name prefix.
            foreach (var bf in batch.Files)
            {
                string prefix = multi ? "[" + Path.GetFileName(bf.Path) + "] " : "";
                warnings.AddRange(bf.Plan.Warnings.Select(w => prefix + w));
                infos.AddRange(bf.Plan.InfoList.Select(w => prefix + w));
                // 사업자 안내 — ⚠로 시작하면 경고, 아니면 안내로 둡니다.
                if (bf.Plan.OwnerNotice.Length > 0)
                    (bf.Plan.OwnerNotice.StartsWith('⚠') ? warnings : infos).Add(prefix + bf.Plan.OwnerNotice);
                // 읽지 못한 줄 알림 — 차단하지 않고 남은 줄을 먼저 가져옵니다.
                if (bf.Plan.File.SkippedRows > 0)
                    infos.Add(prefix + $"승인번호·작성일자·금액을 읽지 못한 줄 {bf.Plan.File.SkippedRows}건은 빼고 가져옵니다(수정한 파일을 다시 올리면 그 줄만 들어갑니다).");
            }
            // FirstOrDefault yields null when no plan has a non-empty label, so the business line
            // is put at the top of the infos only when one exists.
            var ownLabel = plans.Select(p => p.OwnLabel).FirstOrDefault(x => x.Length > 0);
            if (ownLabel != null) infos.Insert(0, "🏢 " + ownLabel + " 사업자 자료로 가져옵니다.");
            // 자동으로 굳히지 않은 확인 필요 묶음 — 체크한 줄만 홈택스 값으로 바꿉니다.
            int checkCount = plans.Sum(p => p.CheckCount);
            if (checkCount > 0)
                infos.Add("확인 필요 " + checkCount + "건 — 장부의 같은 건과 종류(면세·영세·과세)만 다릅니다. 체크한 줄은 홈택스 값으로 맞추고, 체크를 풀면 새로 등록(또는 그대로 둠)합니다.");
            // Failed files become one warning, followed by the listing built by FailedText.
            if (batch.Failed.Count > 0)
                warnings.Add($"가져오지 못하는 파일 {batch.Failed.Count}개(빼고 진행합니다)\n" + HometaxImport.FailedText(batch.Failed));
            // 경고가 있으면 빨강, 없으면 노랑 = 안내.
            _notice.Text = string.Join("\n\n", warnings.Concat(infos));
            _notice.Visible = _notice.Text.Length > 0;
            // A zero maximum height with AutoSize lets the label wrap at 1120 px and grow
            // downward; the line above hides it when neither list has a message.
            _notice.MaximumSize = new Size(1120, 0);
            // A single warning makes the whole merged box bold and red, infos included.
            _notice.Font = new Font("맑은 고딕", 10F, warnings.Count > 0 ? FontStyle.Bold : FontStyle.Regular);
            _notice.ForeColor = warnings.Count > 0 ? UiTheme.DangerDark : UiTheme.WarningDark;
            _notice.BackColor = warnings.Count > 0 ? UiTheme.DangerTint : UiTheme.WarningTint;
            wrap.Controls.Add(_notice, 0, 1);

            // 파일별 요약(여러 파일일 때) — 파일 단위로 문제를 찾도록 파일명을 앞에 둡니다.
            var files = UiHelpers.Grid("HometaxImport.files");
            files.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            // Each tuple gives column name, header text, width and whether the column is
            // right-aligned numbers.
            foreach (var (col, head2, w, right) in new[]{("File","파일",300,false),("Kind","구분",140,false),("Period","기간",160,false),
                ("Count","건수",60,true),("New","새로",60,true),("Dup","이미 있음",80,true),("Link","연결",60,true),
                ("Check","확인 필요",80,true),("Skip","못 가져옴",80,true)})
            {
                var c = new DataGridViewTextBoxColumn { Name = col, HeaderText = head2, Width = w };
                if (right) c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                files.Columns.Add(c);
            }
            files.Columns["File"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            foreach (var bf in batch.Files)
            {
                var p = bf.Plan;
                // The period shows the earliest date in full and the latest as month-day only; Min
                // and Max need at least one invoice in the file. The last column adds unresolved
                // rows to skipped unreadable lines.
                int ri = files.Rows.Add(Path.GetFileName(bf.Path), HometaxImport.DirectionOf(p) + " " + p.File.Kind,
                    $"{p.File.Invoices.Min(x => x.WriteDate):yyyy-MM-dd} ~ {p.File.Invoices.Max(x => x.WriteDate):MM-dd}",
                    p.File.Invoices.Count, p.NewCount, p.DuplicateCount, p.ManualMatchCount, p.CheckCount,
                    p.UnresolvedCount + p.File.SkippedRows);
                // A file with nothing new, linked or to check is greyed out, and its New cell
                // shows the no-change text instead of zero.
                if (p.NewCount + p.ManualMatchCount + p.CheckCount == 0)
                {
                    files.Rows[ri].Cells["New"].Value = "변경 없음";
                    files.Rows[ri].DefaultCellStyle.ForeColor = UiTheme.TextMuted;
                }
            }
            wrap.Controls.Add(files, 0, 2);
            // With one file this grid is still added but hidden, matching its zero-height row.
            files.Visible = multi;

            // 표 — 모든 줄. 미확인 줄은 장부를 건드리지 않고 표시만 하며, 위의 금액 합계에서는 뺍니다.
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            // 처리 칸 체크박스(확인 필요 줄만 조작) — 일반 줄에는 그림을 숨깁니다.
            _grid.ReadOnly = false;
            _grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Pick", HeaderText = "맞춤", Width = 50,
                ToolTipText = "확인 필요 줄: 체크 = 홈택스 값으로 맞춤(연결·종류 고침), 해제 = 새로 등록/그대로 둠" });
            foreach (var (col, head2, w, right) in new[]{("State","처리",80,false),("FileName","파일",150,false),
                ("Direction","구분",50,false),("Date","작성일자",95,false),("Doc","종류",110,false),
                ("Partner","거래처(상호)",190,false),("BizNo","사업자번호",110,false),
                ("Supply","공급가액",105,true),("Tax","세액",85,true),("Total","합계",105,true),
                ("Item","첫 품목",120,false),("Approval","승인번호",200,false)})
            {
                var c = new DataGridViewTextBoxColumn { Name = col, HeaderText = head2, Width = w, ReadOnly = true, SortMode = DataGridViewColumnSortMode.NotSortable };
                if (right) c.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                _grid.Columns.Add(c);
            }
            _grid.Columns["FileName"].Visible = multi;
            _grid.Columns["Partner"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            var rows = new List<DataGridViewRow>();
            foreach (var bf in batch.Files)
            {
                var f = bf.Plan.File;
                foreach (var r in bf.Plan.Rows)
                {
                    var inv = r.Source;
                    // 미확인 줄은 공급자, 나머지는 연결된 거래처를 보입니다.
                    var p = r.State == HometaxImport.RowState.Unresolved ? inv.Supplier : r.Partner;
                    // Example: a modified invoice whose file tax type is 영세 gets 수정, then the
                    // kind, then (영세).
                    string doc = (inv.IsModified ? "수정" : "") + f.Kind + (r.FileTaxType == "영세" ? "(영세)" : "");
                    var cells = new DataGridViewRow();
                    // Values follow column order; Pick starts ticked only for rows that need a
                    // check and are not set to Alternative.
                    cells.CreateCells(_grid, r.NeedsCheck && !r.Alternative, r.StateText, Path.GetFileName(bf.Path), r.Direction, inv.WriteDate.ToString("yyyy-MM-dd"), doc,
                        p.Name, p.BizNo.Length == 10 ? InputFormat.BusinessNumber(p.BizNo) : p.BizNo,
                        UiHelpers.Money(inv.Supply), UiHelpers.Money(inv.Tax), UiHelpers.Money(inv.Total), inv.FirstItem.Name, inv.ApprovalNo);
                    if (!r.NeedsCheck)
                    {   // 일반 줄에는 체크박스 숨김 — 빼고 끼운다(Mono의 칸 대입은 바꾸지 않고 끼워 넣어 칸이 밀린다).
                        cells.Cells.RemoveAt(0);
                        cells.Cells.Insert(0, new DataGridViewTextBoxCell { Value = "" });
                    }
                    // Cell 1 is State: its tooltip carries the row detail, and its colour is green
                    // for New, red for Unresolved, amber for the two kind states and muted
                    // otherwise.
                    cells.Cells[1].ToolTipText = r.DetailText;
                    cells.Cells[1].Style.ForeColor =
                        r.State == HometaxImport.RowState.New ? UiTheme.Success :
                        r.State == HometaxImport.RowState.Unresolved ? UiTheme.DangerDark :
                        r.State is HometaxImport.RowState.KindMismatch or HometaxImport.RowState.KindFix ? UiTheme.WarningDark :
                        UiTheme.TextMuted;
                    if (r.NeedsCheck) cells.Cells[1].Style.Font = new Font("맑은 고딕", 9F, FontStyle.Bold);
                    // The Direction cell is coloured by whether it is 매출.
                    if (r.Direction.Length > 0) cells.Cells[3].Style.ForeColor = UiHelpers.KindColor(r.Direction == "매출");
                    // 음수(수정세금계산서 음수분)는 공급가액 칸을 빨강으로 표시합니다.
                    if (inv.Supply < 0) cells.Cells[8].Style.ForeColor = UiTheme.DangerDark;
                    rows.Add(cells);
                    // The plan row is added in the same step as its grid row, so grid row i and
                    // _rows[i] refer to the same line.
                    _rows.Add(r);
                }
            }
            _grid.Rows.AddRange(rows.ToArray());
            // 체크박스는 확인 필요 줄에서만 조작합니다.
            for (int i = 0; i < _rows.Count; i++) _grid.Rows[i].Cells["Pick"].ReadOnly = !_rows[i].NeedsCheck;
            // A checkbox edit stays pending until the cell is left; committing on the dirty event
            // fires CellValueChanged at the click, so the totals update at once.
            _grid.CurrentCellDirtyStateChanged += (_, _) => { if (_grid.IsCurrentCellDirty && _grid.CurrentCell?.OwningColumn?.Name == "Pick") _grid.CommitEdit(DataGridViewDataErrorContexts.Commit); };
            _grid.CellValueChanged += (_, e) =>
            {
                // Header events (row -1), other columns and rows not needing a check are ignored.
                if (e.RowIndex >= 0 && e.RowIndex < _rows.Count && e.ColumnIndex == 0 && _rows[e.RowIndex].NeedsCheck)
                {
                    var r = _rows[e.RowIndex];
                    // Ticked means match to Hometax values, so Alternative is the inverse:
                    // unticking sets Alternative to true.
                    r.Alternative = _grid.Rows[e.RowIndex].Cells["Pick"].Value is not true;
                    UpdateTotals();
                }
            };
            wrap.Controls.Add(_grid, 0, 3);

            var bottom = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2 };
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            bottom.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            _total = new StandardIconLabel { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, Font = UiHelpers.HeaderFont, ForeColor = Color.FromArgb(30, 64, 175) };
            bottom.Controls.Add(_total, 0, 0);
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
            _run = UiHelpers.PrimaryButton("반영");
            _run.Click += (_, _) => DialogResult = DialogResult.OK;
            var cancel = UiHelpers.SoftButton("닫기");
            cancel.Click += (_, _) => DialogResult = DialogResult.Cancel;
            buttons.Controls.Add(_run);
            buttons.Controls.Add(cancel);
            bottom.Controls.Add(buttons, 1, 0);
            wrap.Controls.Add(bottom, 0, 4);
            // Escape maps to the close button and returns Cancel.
            CancelButton = cancel;
            UpdateTotals();
        }

        /// <summary>
        /// Recounts the footer and run button from the current Alternative flags. KindMismatch rows
        /// count as new when Alternative and as links otherwise; KindFix rows count as already
        /// present when Alternative. Any row needing a check that is not Alternative also adds to
        /// the kind-fix figure.
        /// </summary>
        private void UpdateTotals()
        {
            var rows = _rows;
            // 확인 필요 줄은 체크 상태에 맞는 묶음으로 셉니다 —
            // 이중 계산되거나 집계에서 빠지는 일이 없도록, 실제 처리와 같은 분류입니다.
            int unique = rows.Count(r => r.State == HometaxImport.RowState.New || (r.State == HometaxImport.RowState.KindMismatch && r.Alternative));
            int manual = rows.Count(r => r.State == HometaxImport.RowState.ManualMatch || (r.State == HometaxImport.RowState.KindMismatch && !r.Alternative));
            int check = rows.Count(r => r.NeedsCheck && !r.Alternative);
            int dup = rows.Count(r => r.State == HometaxImport.RowState.Duplicate || (r.State == HometaxImport.RowState.KindFix && r.Alternative));
            int unmatched = rows.Count(r => r.State == HometaxImport.RowState.Unresolved);
            var parts = new List<string> { $"새로 {unique}건", $"연결 {manual}건" };
            if (check > 0) parts.Add($"종류 수정 {check}건");
            parts.Add($"이미 있음 {dup}건");
            if (unmatched > 0) parts.Add($"못 가져옴 {unmatched}건");
            // 거래처 카드 정리 — 사업자번호 기준으로 셉니다.
            int partnerFix = _batch.PartnerChanges.Select(c => c.BizNo).Distinct().Count();
            if (partnerFix > 0) parts.Add($"거래처 카드 정리 {partnerFix}곳 (다음 화면)");
            _total.Text = string.Join(" · ", parts);
            bool anyAct = unique + manual + check > 0;
            // Example: with 2 new, 1 link and no check, the caption reads 반영 (새로 2 · 연결 1). With
            // nothing to act on, it falls back to the partner-only step or to the no-data caption.
            _run.Text = anyAct ? $"반영 (새로 {unique} · 연결 {manual}{(check > 0 ? $" · 종류 고침 {check}" : "")})"
                               : (partnerFix > 0 ? "다음 (거래처 정보만 정리)" : "새로 가져올 건이 없습니다");
            _run.Enabled = anyAct || partnerFix > 0;   // 금액은 안 바뀌어도 거래처 카드 정리는 진행합니다
        }

        internal string NoticeTextForTest => _notice.Text;
        internal string RunTextForTest => _run.Text;
        internal bool RunEnabledForTest => _run.Enabled;
        /// <summary>
        /// Warning state is read from the background colour chosen in the constructor.
        /// </summary>
        internal bool NoticeIsWarningForTest => _notice.BackColor == UiTheme.DangerTint;
        internal string TotalTextForTest => _total.Text;
        /// <summary>
        /// Setting Value directly raises CellValueChanged, so the same handler updates Alternative
        /// and the totals.
        /// </summary>
        internal void SetPickForTest(int index, bool on) => _grid.Rows[index].Cells["Pick"].Value = on;
    }

    /// <summary>
    /// Read-only view of the import report, with its first line repeated as a bold heading and a
    /// button to save the full text.
    /// </summary>
    sealed class HometaxResultDialog : FitDialogForm
    {
        private readonly TextBox _text;
        public HometaxResultDialog(string report)
        {
            Text = "홈택스 가져오기 결과";
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(900, 520);
            MinimumSize = new Size(640, 360);
            Font = UiHelpers.BaseFont;
            BackColor = Color.White;
            var wrap = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, Padding = new Padding(14) };
            wrap.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            wrap.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            wrap.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
            Controls.Add(wrap);
            // Splitting on '\n' and then Trim drop a trailing '\r', so the heading is the first
            // line even for CRLF text; an empty report gives an empty heading.
            var firstLine = report.Split('\n')[0].Trim();
            wrap.Controls.Add(new StandardIconLabel
            {
                Text = firstLine, AutoSize = true, MaximumSize = new Size(860, 0),
                Font = new Font("맑은 고딕", 11F, FontStyle.Bold), ForeColor = UiTheme.TextStrong,
                Margin = new Padding(0, 0, 0, 8),
            }, 0, 0);
            // With WordWrap off and both scroll bars, long report lines stay unbroken.
            _text = new TextBox
            {
                Dock = DockStyle.Fill, Multiline = true, ReadOnly = true,
                ScrollBars = ScrollBars.Both, WordWrap = false,
                BackColor = Color.White, Font = new Font("맑은 고딕", 10F),
                Text = report,
            };
            wrap.Controls.Add(_text, 0, 1);
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.RightToLeft, WrapContents = false };
            var ok = UiHelpers.PrimaryButton("확인");
            ok.Click += (_, _) => DialogResult = DialogResult.OK;
            var save = UiHelpers.OutlineButton("파일로 저장");
            save.Click += (_, _) => Save();
            buttons.Controls.Add(ok);
            buttons.Controls.Add(save);
            wrap.Controls.Add(buttons, 0, 2);
            // Enter and Escape both close the dialog with OK.
            AcceptButton = ok;
            CancelButton = ok;
        }

        /// <summary>
        /// Suggests a timestamped name of the form 홈택스가져오기결과_yyyyMMdd_HHmm.txt; cancelling the
        /// picker leaves without writing.
        /// </summary>
        private void Save()
        {
            using var dlg = new SaveFileDialog
            {
                Title = "결과 저장", Filter = "글 파일|*.txt",
                FileName = "홈택스가져오기결과_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + ".txt",
            };
            if (dlg.ShowDialog(this) != DialogResult.OK) return;
            // UTF8Encoding(true) writes a byte order mark. Only IO and access errors are caught
            // and shown in a message box; others propagate.
            try { File.WriteAllText(dlg.FileName, _text.Text, new System.Text.UTF8Encoding(true)); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            { MessageBox.Show(this, "저장하지 못했습니다: " + ex.Message, Text); }
        }

        internal string TextForTest => _text.Text;
    }
}
