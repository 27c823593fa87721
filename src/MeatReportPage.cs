/*
 * Builds a page that pulls meat transactions for the picked period from the database and turns
 * each candidate into a MeatExport.MeatLine in _lines. It then lists those lines in an editable
 * grid and writes the chosen, complete ones to a CSV file. LoadRows fills _lines and RefreshGrid
 * rebuilds the grid from it. Each row's Tag points back to its line, so OnEdited can copy cell
 * edits into the model, and UpdateStatus and ExportCsv read only the model. After a successful
 * save, each exported item's lot number is stored so the next load offers it again.
 */
namespace JalvaTec;

/// <summary>수입축산물 수입신고(엑셀) — 육류 거래를 기간으로 찾아 품목별
/// 부위코드·이력번호를 붙여 표로 보여 주고, meatwatch.go.kr 일괄등록
/// 양식 CSV로 내보낸다. 이 화면의 일은 신고할 줄을 고르고 이력번호·부위를
/// 대는 것 — 내보낸 이력번호는 품목별로 저장해 다음에 받쳐 준다.</summary>
internal sealed class MeatReportPage : UserControl
{
    readonly AppDb _db;
    readonly DataGridView _grid;
    readonly PeriodPicker _period = new();
    readonly Label _status = new StandardIconLabel { Dock = DockStyle.Bottom, Height = 26,
        Font = UiHelpers.HeaderFont, ForeColor = UiTheme.TextSecondary, Padding = new(4, 4, 0, 0) };
    /// <summary>
    /// Each grid row's Tag holds its line, set by RefreshGrid. CurrentLine and OnEdited read it, so
    /// they still match after the grid is sorted.
    /// </summary>
    readonly List<MeatExport.MeatLine> _lines = new();

    /// <summary>
    /// The layout panel has three rows. The toolbar goes in auto-sized row 1 and the grid in row 2,
    /// whose 100% style gives it the remaining height.
    /// </summary>
    public MeatReportPage(AppDb db)
    {
        _db = db;
        BackColor = UiTheme.PageBg;

        var top = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, Padding = new(6) };
        top.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        top.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        top.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        Controls.Add(top);

        var toolbar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true,
            WrapContents = true, Margin = new(0, 0, 0, 2) };
        toolbar.Controls.Add(UiHelpers.ToolbarTitle("🥩 수입축산물 신고(엑셀)",
            "기간의 축산물 거래를 찾아 meatwatch.go.kr 일괄등록 양식 CSV로 내보냅니다.\n" +
            "· 이력번호만 확인하면 됩니다"));
        toolbar.Controls.Add(_period);
        var load = UiHelpers.ToolbarButton("🔍 축산물 거래 불러오기");
        load.Click += (_, _) => LoadRows();
        toolbar.Controls.Add(load);
        var export = UiHelpers.ToolbarButton("📄 신고 CSV 내보내기");
        export.Click += (_, _) => ExportCsv();
        toolbar.Controls.Add(export);
        top.Controls.Add(toolbar, 0, 1);

        _grid = UiHelpers.Grid("MeatReport");
        _grid.ReadOnly = false;   // 이력번호·부위·수량·중량을 표 위에서 고침
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
        _grid.Columns.Add(new DataGridViewCheckBoxColumn { Name = "Sel", HeaderText = "신고", Width = 44 });
        Col("Date", "일자", 88, true);
        Col("Kind", "구분", 52, true);
        Col("Partner", "거래처", 140, true);
        Col("Item", "품목명", 170, true);
        Col("Origin", "원산지", 80, true);
        // 부위는 목록에서 고른다.
        var partCol = new DataGridViewComboBoxColumn { Name = "Part", HeaderText = "부위코드",
            Width = 150, FlatStyle = FlatStyle.Flat, DisplayStyle = DataGridViewComboBoxDisplayStyle.DropDownButton };
        // Part cell values must exactly equal one of these strings, so RefreshGrid maps a line's
        // code onto this same list.
        partCol.Items.AddRange(MeatExport.PartChoices().Cast<object>().ToArray());
        partCol.Items.Add("");   // '미정'을 고를 수 있게
        _grid.Columns.Add(partCol);
        // Only Sel, Part, Lot, Qty and Kg stay editable; every column made through Col with true
        // is read-only.
        Col("Lot", "이력번호 (필수)", GridWidthStandard.Base(GridWidthStandard.Kind.Trace), false);
        Col("Qty", "수량(박스)", 80, false);
        Col("Kg", "중량(Kg)", 90, false);
        // Column auto-sizing is off, so only the item-name column stretches to take up spare
        // width.
        _grid.Columns["Item"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        UiHelpers.RightAlign(_grid, "Qty", "Kg");
        UiHelpers.EnableCellCursor(_grid);
        // Reads the whole edited row back into its line, not just the cell that changed.
        _grid.CellEndEdit += (_, e) => OnEdited(e.RowIndex);
        // 체크·부위 선택은 한 번에 반영
        _grid.CurrentCellDirtyStateChanged += (_, _) =>
        {
            // Checkbox and combo values are otherwise held in the editor until the cell is left;
            // committing stores the click or choice in the cell straight away.
            if (_grid.IsCurrentCellDirty && _grid.CurrentCell is DataGridViewCheckBoxCell or DataGridViewComboBoxCell)
                _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
        };
        // 표에 없는 값은 시스템 경고창 대신 조용히 거른다.
        _grid.DataError += (_, e) => e.ThrowException = false;
        SetupContextMenu();
        top.Controls.Add(_grid, 0, 2);

        Controls.Add(_status);
    }

    /// <summary>
    /// The menu's exclude action drops every line with the current item name by saving it to the
    /// excluded list and reloading from the database.
    /// </summary>
    void SetupContextMenu()
    {
        var menu = new ContextMenuStrip { Font = UiHelpers.MenuFont };
        menu.Items.Add("축산물 후보 제외", null, (_, _) =>
        {
            var line = CurrentLine();
            if (line == null) return;
            MeatExport.AddExcluded(_db, line.ItemName);
            LoadRows();
            UiHelpers.ShowToast(this, $"'{line.ItemName}'을(를) 축산물 후보에서 제외했습니다.", UiTheme.Warning);
        });
        GridExport.RegisterManualMenu(_grid, menu, "수입축산물 신고");
        _grid.MouseDown += (_, e) =>
        {
            if (e.Button != MouseButtons.Right) return;
            var hit = _grid.HitTest(e.X, e.Y);
            if (hit.RowIndex < 0) return;
            // A right-click on an unselected row moves the current cell there, so CurrentLine
            // reads that row; on an already selected row the current cell is left as it was.
            if (!_grid.Rows[hit.RowIndex].Selected) _grid.CurrentCell = _grid.Rows[hit.RowIndex].Cells["Item"];
            UiHelpers.ShowMenuAtCursorSmart(menu);
        };
    }

    /// <summary>
    /// Returns null when there is no current cell or the row's Tag holds no line.
    /// </summary>
    MeatExport.MeatLine CurrentLine()
    {
        var row = _grid.CurrentCell?.RowIndex ?? -1;
        return row >= 0 ? _grid.Rows[row].Tag as MeatExport.MeatLine : null;
    }

    /// <summary>
    /// Replaces _lines entirely, so checks and edits made before reloading are discarded.
    /// </summary>
    void LoadRows()
    {
        var excluded = MeatExport.GetExcluded(_db);
        _lines.Clear();
        foreach (var r in _db.GetMeatScanRows(_period.From, _period.To).Where(r =>
                     MeatExport.IsCandidate(r.ItemName, r.Origin, excluded)))
        {
            var part = MeatExport.DetectPart(r.ItemName);
            // Weight is quantity times unit weight, for example 3 boxes × 12.5 kg = 37.5. With no
            // unit weight it stays 0, which keeps the line out of the export until a weight is
            // typed in.
            _lines.Add(new MeatExport.MeatLine
            {
                TransactionId = r.TransactionId,
                Date = r.Date,
                Kind = r.Kind,
                PartnerName = r.PartnerName,
                PartnerBizNo = r.PartnerBizNo,
                PartnerRep = r.PartnerRep,
                ItemName = r.ItemName,
                Origin = r.Origin,
                Quantity = r.Quantity,
                // 박스당 무게 × 박스 수(박스 무게를 모르면 0)
                WeightKg = r.UnitWeightKg > 0m ? Math.Round(r.Quantity * r.UnitWeightKg, 2) : 0m,
                LotNo = MeatExport.GetLastLot(_db, r.ItemName),   // 같은 품목의 마지막 이력번호를 받쳐 준다
                PartCode = part?.Code ?? "",
                PartName = part?.PartName ?? "",
            });
        }
        RefreshGrid();
    }

    void RefreshGrid()
    {
        _grid.Rows.Clear();
        // A part code "12" picks the choice starting "12 " but not one starting "120 ", because of
        // the added space. A code with no matching choice leaves the cell empty.
        foreach (var l in _lines)
        {
            // 목록에 있는 항목으로만 고른다
            string part = l.PartCode.Length > 0
                ? MeatExport.PartChoices().FirstOrDefault(c => c.StartsWith(l.PartCode + " ", StringComparison.Ordinal)) ?? ""
                : "";
            // Values follow the column order Sel, Date, Kind, Partner, Item, Origin, Part, Lot,
            // Qty, Kg. A quantity of 2.50 shows as "2.5", and a zero weight shows blank.
            var r = _grid.Rows.Add(l.Selected, l.Date.ToString("yyyy-MM-dd"),
                l.Kind == TransactionKind.Purchase ? "매입" : "매출", l.PartnerName, l.ItemName, l.Origin,
                part, l.LotNo, l.Quantity.ToString("0.##"),
                l.WeightKg > 0m ? l.WeightKg.ToString("0.##") : "");
            var row = _grid.Rows[r];
            // This link lets edits reach the right line even after the grid is re-sorted.
            row.Tag = l;
            row.Cells["Kind"].Style.ForeColor = UiHelpers.KindColor(l.Kind == TransactionKind.Sale);
            // 등록 전 손볼 곳 — 노랑(부위 미정)·빨강(이력번호 없음).
            if (l.PartCode.Length == 0) row.Cells["Part"].Style.BackColor = UiTheme.WarningTint;
            if (l.LotNo.Length == 0) row.Cells["Lot"].Style.BackColor = UiTheme.DangerTint;
        }
        UpdateStatus();
    }

    /// <summary>셀을 고치면 모델에 반영하고 셀 착색 — 신고/부위/이력번호/수량/중량 한정
    /// (표의 나머지 열은 읽기 전용이다).</summary>
    void OnEdited(int rowIndex)
    {
        // A negative index, such as a header row, is ignored.
        if (rowIndex < 0 || _grid.Rows[rowIndex].Tag is not MeatExport.MeatLine l) return;
        var row = _grid.Rows[rowIndex];
        // An unset or unchecked box reads as false.
        l.Selected = row.Cells["Sel"].Value is true;
        (l.PartCode, l.PartName) = MeatExport.ParseChoice(Convert.ToString(row.Cells["Part"].Value) ?? "");
        l.LotNo = (Convert.ToString(row.Cells["Lot"].Value) ?? "").Trim();
        l.Quantity = UiHelpers.DecimalFrom(row.Cells["Qty"].Value);
        l.WeightKg = UiHelpers.DecimalFrom(row.Cells["Kg"].Value);
        // Unlike RefreshGrid, this also clears a tint back to Surface once the value is filled in.
        row.Cells["Part"].Style.BackColor = l.PartCode.Length == 0 ? UiTheme.WarningTint : UiTheme.Surface;
        row.Cells["Lot"].Style.BackColor = l.LotNo.Length == 0 ? UiTheme.DangerTint : UiTheme.Surface;
        UpdateStatus();
    }

    void UpdateStatus()
    {
        var selected = _lines.Where(l => l.Selected).ToList();
        // Uses the same three conditions as the export filter. For example, 5 selected lines with
        // 2 lacking a lot number report 2 missing, and those 2 will be skipped.
        var incomplete = selected.Count(l => l.LotNo.Length == 0 || l.PartCode.Length == 0 || l.WeightKg <= 0m);
        _status.Text = $"  후보 {_lines.Count}건 · 신고 선택 {selected.Count}건"
            + (incomplete > 0 ? $" · ⚠ 이력번호/부위/중량 미입력 {incomplete}건 (내보내기에서 제외됨)" : "");
    }

    void ExportCsv()
    {
        _grid.EndEdit();   // 손보던 줄이 저장에 들어가도록
        // A line is exported only if it is selected and has a lot number, a part code and a
        // positive weight.
        var toExport = _lines.Where(l => l.Selected && l.LotNo.Length > 0 && l.PartCode.Length > 0 && l.WeightKg > 0m).ToList();
        if (toExport.Count == 0)
        {
            MessageBox.Show(this, "내보낼 행이 없습니다.\n신고할 줄에 이력번호·부위코드·중량이 모두 있어야 합니다.",
                "수입축산물 신고");
            return;
        }
        // For example, 5 selected lines with 3 exportable gives 2 skipped, which is mentioned in
        // the final message.
        var skipped = _lines.Count(l => l.Selected) - toExport.Count;
        using var dlg = new SaveFileDialog
        {
            Title = "meatwatch 일괄등록 CSV 저장",
            Filter = "CSV 파일 (*.csv)|*.csv",
            FileName = $"수입축산물_거래내역_{_period.From:yyyyMMdd}_{_period.To:yyyyMMdd}.csv",
        };
        // Cancelling the dialog writes nothing and stores no lot numbers.
        if (dlg.ShowDialog(this) != DialogResult.OK) return;
        MeatExport.WriteCsvFile(dlg.FileName, toExport);
        // Lot numbers are saved only after the file is written, so a failed write leaves the
        // stored lots unchanged.
        foreach (var l in toExport) MeatExport.SaveLastLot(_db, l.ItemName, l.LotNo);
        MessageBox.Show(this,
            $"{toExport.Count}건을 저장했습니다." + (skipped > 0 ? $"\n(입력 누락 {skipped}건은 제외)" : "") +
            "\n\n다음 순서로 등록하세요 (등록 버튼은 꼭 직접 확인 후 누르세요):\n" +
            "1. meatwatch.go.kr 영업자시스템 로그인\n" +
            "2. 거래내역 > 일괄등록(엑셀)\n" +
            "3. [파일 선택]으로 방금 저장한 CSV 선택 → [파일읽기]\n" +
            "4. 정상/오류 건수 확인 후 [일괄등록]",
            "수입축산물 신고 CSV 완료");
    }

    /// <summary>
    /// Adds a text column, and the flag decides whether users may type into it.
    /// </summary>
    void Col(string name, string header, int width, bool readOnly)
        => _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = width, ReadOnly = readOnly });
}
