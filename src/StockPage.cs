/*
 * Shows one row per product with purchased, sold, adjusted and on-hand totals from AppDb, filtered
 * by search text, category and a "moved only" switch, and lets the user fill the editable Counted
 * column by typing, barcode scanning or an AI photo scan. UpdateDiff keeps the Diff cell in step
 * with each entered count. SaveStockCount and ZeroOutStock both re-read book quantities from the
 * database before writing, so rows shown on screen may be stale without harm. LoadRows records a
 * data stamp, and OnActivated skips the reload while that stamp is unchanged, because every reload
 * clears any counts that have been entered.
 */
using System.Data;
using System.Globalization;

namespace JalvaTec;

/// <summary>
/// 재고 화면 (WinForms 이식 2차).
/// 현재고 = 매입 − 매출 + 조정.
/// [실사 저장]은 실사수량과 장부의 차이를 '실사' 조정으로 기록하고,
/// [재고 0으로 정리]는 창고에 없는 품목을 골라 같은 방식으로 0으로 맞춘다.
/// [AI 사진 실사]는 창고 사진을 Gemini로 읽어 실사수량 칸을 채운다.
/// </summary>
sealed class StockPage : UserControl, IPageActivated
{
    readonly AppDb _db;
    readonly TextBox _search = new() { Width = 200, BorderStyle = BorderStyle.FixedSingle, PlaceholderText = "품목명 / 코드 검색" };
    readonly ComboBox _categoryFilter = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 110 };
    readonly CheckBox _movedOnly = new() { Text = "거래 있는 품목만", Checked = true, AutoSize = true, Padding = new Padding(0, 4, 0, 0) };
    readonly DataGridView _grid;
    readonly Label _status = new StandardIconLabel { Dock = DockStyle.Bottom, Height = 26, Font = UiHelpers.HeaderFont, ForeColor = Color.FromArgb(30, 64, 175), Padding = new Padding(4, 4, 0, 0) };
    /// <summary>
    /// Each keystroke restarts this 250 ms timer, so the list reloads once, only after typing
    /// pauses.
    /// </summary>
    readonly System.Windows.Forms.Timer _searchDebounce = new() { Interval = 250 };
    /// <summary>
    /// Set only while RefreshCategoryFilter rebuilds the combo box, so that clearing and
    /// reselecting items does not fire a LoadRows for each change.
    /// </summary>
    bool _suppressReload;

    /// <summary>현재 표시 중인 데이터가 뽑힌 시점의 DataStamp — 낡았는지 비교용.</summary>
    string? _loadedStamp;

    /// <param name="openPage">다른 페이지로 이동 요청 (창고별 재고·작업장).</param>
    public StockPage(AppDb db, Action<string>? openPage = null)
    {
        _db = db;
        BackColor = Color.White;

        // Rows 0 and 1 size to their content and row 2 takes the remaining height; the toolbar is
        // placed in row 1 and the grid group in row 2.
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, Padding = new Padding(6) };
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        Controls.Add(layout);

        bool compact = ScreenMode.IsCompact;   // 좁은 화면 — 이동 버튼을 더보기 메뉴로 모은다
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        var toolbar = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = true, AutoSize = true, Margin = new Padding(0, 0, 0, 2) };
        toolbar.Controls.Add(UiHelpers.ToolbarTitle("📦 재고 현황",
            "현재고 = 매입 − 매출 + 조정.\n" +
            "· 실제 세어 본 수량을 [실사수량] 칸에 적고 [실사 저장]을 누르면 차이가 조정으로 기록됩니다.\n" +
            "· 창고에 없는 품목은 세지 말고 [재고 0으로 정리]로 한 번에 맞추세요(마이너스만 선택해 정리 가능)."));
        toolbar.Controls.Add(new StandardIconLabel { Text = "검색:", AutoSize = true, Padding = new Padding(8, 4, 4, 0), Font = UiHelpers.HeaderFont });
        // The timer is stopped before reloading so that one pause produces exactly one LoadRows.
        _searchDebounce.Tick += (_, _) => { _searchDebounce.Stop(); LoadRows(); };
        _search.TextChanged += (_, _) => { _searchDebounce.Stop(); _searchDebounce.Start(); };
        toolbar.Controls.Add(_search);
        toolbar.Controls.Add(new StandardIconLabel { Text = "분류:", AutoSize = true, Padding = new Padding(10, 4, 4, 0), Font = UiHelpers.HeaderFont });
        // Ignored while RefreshCategoryFilter is repopulating the list; the user's own selection
        // changes still reload.
        _categoryFilter.SelectedIndexChanged += (_, _) => { if (!_suppressReload) LoadRows(); };
        toolbar.Controls.Add(_categoryFilter);
        _movedOnly.CheckedChanged += (_, _) => LoadRows();
        new HelpTip().SetToolTip(_movedOnly, "끄면 거래가 한 번도 없는 품목(가이드 품목 포함)까지 전부 보입니다.");
        toolbar.Controls.Add(_movedOnly);
        // On wide screens the navigation buttons appear only when a navigation callback was
        // supplied; on compact screens the same targets go into the more menu below.
        if (openPage != null && !compact)
        {
            var goAreas = UiHelpers.ToolbarButton("창고별 재고");
            goAreas.Click += (_, _) => openPage("stock_areas");
            toolbar.Controls.Add(goAreas);
            var goWorkshop = UiHelpers.ToolbarButton("작업장");
            goWorkshop.Click += (_, _) => openPage("workshop_stock");
            toolbar.Controls.Add(goWorkshop);
        }
        var saveBtn = UiHelpers.ToolbarPrimaryButton("✅ 실사 저장");
        saveBtn.Margin = new Padding(10, 1, 0, 0);
        saveBtn.Click += (_, _) => SaveStockCount();
        new HelpTip().SetToolTip(saveBtn, "[실사수량]을 적은 품목만 저장합니다. 장부수량과의 차이가 '실사' 조정으로 기록돼 현재고가 실사값과 같아집니다.");
        toolbar.Controls.Add(saveBtn);
        var aiBtn = UiHelpers.ToolbarButton("📷 AI 사진 실사");
        aiBtn.Margin = new Padding(6, 1, 0, 0);
        // The handler awaits the scan so the UI stays responsive; AiCountFromPhotoAsync catches
        // its own exceptions.
        aiBtn.Click += async (_, _) => await AiCountFromPhotoAsync();
        new HelpTip().SetToolTip(aiBtn,
            "창고/매대 사진 1장을 넣으면 AI가 박스·포대 개수를 세어 보이는 품목의 [실사수량]을 채웁니다.\n" +
            "(유료 AI 호출 1회 — 일/월 한도 검사 적용. 결과는 반드시 눈으로 확인 후 저장하세요.)");
        toolbar.Controls.Add(aiBtn);
        var lossBtn = UiHelpers.ToolbarButton("🗑 폐기·로스 등록");
        lossBtn.Margin = new Padding(6, 1, 0, 0);
        new HelpTip().SetToolTip(lossBtn,
            "상해서 버린 물건을 사유(부패·파손·유통기한 등)와 함께 재고에서 뺍니다.\n" +
            "수입 유통이력 대상 품목이면 사이트 손실신고가 따로 필요하다고 알려줍니다.");
        lossBtn.Click += (_, _) =>
        {
            using var dlg = new StockLossDialog(_db);
            if (dlg.ShowDialog(this) == DialogResult.OK) LoadRows();   // 폐기는 재고를 바로 바꾼다
        };
        toolbar.Controls.Add(lossBtn);
        var zeroBtn = UiHelpers.ToolbarButton("🧹 재고 0으로 정리");
        zeroBtn.Margin = new Padding(6, 1, 0, 0);
        new HelpTip().SetToolTip(zeroBtn,
            "창고에 없는 품목의 재고를 한 번에 0으로 맞춥니다.\n" +
            "세어 보지 않아도 되며, 마이너스만 선택해 정리할 수도 있습니다.\n" +
            "매입·매출 기록은 그대로 두고 차이만 조정으로 남습니다.");
        zeroBtn.Click += (_, _) => ZeroOutStock();
        toolbar.Controls.Add(zeroBtn);
        if (compact)
        {
            // 좁은 PC는 창고별 재고·작업장을 상단 압축 버튼으로.
            var more = UiHelpers.ToolbarMoreButton(
                openPage == null ? null : ("창고별 재고", (() => openPage("stock_areas"))),
                openPage == null ? null : ("작업장", (() => openPage("workshop_stock"))),
                ("실사 기록", ShowCountLog),
                ("엑셀", (() => UiHelpers.ExportGridToCsv(this, _grid, "재고현황"))));
            more.Margin = new Padding(6, 1, 0, 0);
            toolbar.Controls.Add(more);
        }
        else
        {
            var logBtn = UiHelpers.ToolbarMoreButton(
                ("실사 기록", ShowCountLog),
                ("엑셀", (() => UiHelpers.ExportGridToCsv(this, _grid, "재고현황"))));
            logBtn.Margin = new Padding(6, 1, 0, 0);
            toolbar.Controls.Add(logBtn);
        }
        layout.Controls.Add(toolbar, 0, 1);

        // _grid is assigned only here, but the menu lambdas above read _grid when clicked rather
        // than when they are created, so they see the finished grid.
        _grid = UiHelpers.Grid("Stock");
        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
        _grid.AllowUserToAddRows = false;
        // The grid as a whole is editable, but every column except Counted is marked ReadOnly, so
        // Counted is the only input cell.
        _grid.ReadOnly = false;   // 실사수량 칸만 입력 허용
        _grid.MultiSelect = true;  // 재고 0으로 정리에서 고른 품목 처리
        // The hidden Id cell holds the product id that counting, zeroing and barcode lookups all
        // rely on.
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Id", Visible = false });
        // 목록 순서대로 매긴 순번.
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "No", HeaderText = "순번", Width = 48, ReadOnly = true, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight } });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Code", HeaderText = "코드", Width = 80, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Name", HeaderText = "품목명", Width = 180, ReadOnly = true, AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Category", HeaderText = "분류", Width = 80, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Spec", HeaderText = "규격", Width = 80, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Unit", HeaderText = "단위", Width = 50, ReadOnly = true });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Purchased", HeaderText = "매입계", Width = 80, ReadOnly = true, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight, Format = "#,0.##" } });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Sold", HeaderText = "매출계", Width = 80, ReadOnly = true, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight, Format = "#,0.##" } });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Adjusted", HeaderText = "조정계", Width = 70, ReadOnly = true, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight, Format = "#,0.##" } });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "OnHand", HeaderText = "현재고", Width = 90, ReadOnly = true, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight, Format = "#,0.##", Font = new Font("맑은 고딕", 9f, FontStyle.Bold) } });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "LastDate", HeaderText = "최근거래일", Width = 90, ReadOnly = true });
        // Counted can hold an empty string, raw typed text or a decimal; UpdateDiff converts valid
        // text into a decimal.
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Counted", HeaderText = "실사수량 (입력)", Width = 100, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight, BackColor = Color.FromArgb(255, 253, 231) } });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Diff", HeaderText = "차이", Width = 80, ReadOnly = true, DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight } });
        _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Note", HeaderText = "비고", Width = 190, ReadOnly = true, DefaultCellStyle = { ForeColor = UiTheme.TextSecondary } });
        // Recomputes the difference as soon as a Counted edit is committed; edits to other columns
        // are ignored.
        _grid.CellEndEdit += (_, e) => { if (e.RowIndex >= 0 && _grid.Columns[e.ColumnIndex].Name == "Counted") UpdateDiff(e.RowIndex); };

        // 바코드를 찍으면 그 품목의 실사수량에 더한다.
        if (_grid is EnterFlowGrid flow)
            Scan = new GridBarcodeScan(flow, _db)
            {
                ScanColumns = new[] { "Counted" },
                QtyColumn = "Counted",
                RowProductId = r => long.TryParse(Convert.ToString(_grid.Rows[r].Cells["Id"].Value), out var t) ? t : 0,
                ProductIdByCode = code =>
                {
                    // Searches only the rows currently loaded, comparing codes exactly; it returns
                    // 0 when no row matches or the Id cannot be parsed.
                    var hit = _grid.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => Convert.ToString(r.Cells["Code"].Value) == code);
                    return hit != null && long.TryParse(Convert.ToString(hit.Cells["Id"].Value), out var id) ? id : 0;
                },
                ApplyOverride = (pid, pack) =>
                {
                    // Rows are matched by comparing the Id cell's text with the product id
                    // formatted in invariant culture.
                    var hit = _grid.Rows.Cast<DataGridViewRow>().FirstOrDefault(r => Convert.ToString(r.Cells["Id"].Value) == pid.ToString(CultureInfo.InvariantCulture));
                    if (hit == null)
                    {
                        // A scanned product can only be counted if it is in the current list;
                        // changing filters to reveal it reloads the list and erases counts already
                        // entered.
                        _status.Text = "찍은 품목이 지금 목록에 없습니다 — 실사 전에 '거래 있는 품목만'을 끄고 분류·찾기 칸을 비워 두세요(목록을 다시 불러오면 적은 실사 수량이 지워집니다).";
                        return false;
                    }
                    // Scans add to the existing count: thousands separators are removed, empty or
                    // invalid text counts as 0, so "1,200" plus a pack of 12 becomes 1212.
                    string raw = (Convert.ToString(hit.Cells["Counted"].Value) ?? "").Replace(",", "").Trim();
                    hit.Cells["Counted"].Value = (decimal.TryParse(raw, out var cur) ? cur : 0) + pack;
                    UpdateDiff(hit.Index);
                    // The cursor moves to the updated cell so the user can see or correct the
                    // scanned total.
                    _grid.CurrentCell = hit.Cells["Counted"];
                    _status.Text = $"📷 {Convert.ToString(hit.Cells["Name"].Value)} 실사 {hit.Cells["Counted"].Value}";
                    return true;
                },
            };

        GridLayoutKit.Apply(_grid, "Stock", ["Name", "OnHand", "Counted"], null, null, null, null,
            ["No", "Spec", "Unit", "Diff", "Note"], null, null);
        toolbar.Controls.Add(GridLayoutKit.CreateModeButton(_grid));

        var gridGroup = new StandardIconGroupBox { Dock = DockStyle.Fill, Text = "", Padding = new Padding(6) };
        gridGroup.Controls.Add(_grid);
        gridGroup.Controls.Add(_status);
        layout.Controls.Add(gridGroup, 0, 2);

        // Fills the category list before the first LoadRows, because LoadRows reads the selected
        // category.
        RefreshCategoryFilter();
        LoadRows();
    }

    /// <summary>화면이 보일 때(시작 또는 페이지 전환) 실행. 품목·조정·거래가 바뀐 적이 없으면
    /// AI 사진 실사로 채운 수량 칸은 유지하고 다시 그리지 않는다 — 그려야 할 이유가 생기면
    /// (다른 화면 저장 등) 어김없이 그린다.</summary>
    public void OnActivated()
    {
        // An unchanged stamp means no product, adjustment or ledger data has changed since the
        // last load, so the grid and any entered counts are kept.
        if (_loadedStamp != null && _loadedStamp == CurrentStamp()) return;
        RefreshCategoryFilter();
        LoadRows();
    }

    /// <summary>
    /// Joins the global data version with three table stamps; a change in any one part forces a
    /// reload on the next activation.
    /// </summary>
    string CurrentStamp() => $"{AppDb.DataVersion}|{_db.AggProductsStamp()}|{_db.AggStockAdjustmentsStamp()}|{_db.AggLedgerStamp()}";

    /// <summary>테스트용 — 실제로 다시 그린 횟수.</summary>
    internal int LoadCountForTest { get; private set; }

    /// <summary>[재고 0으로 정리] 팝업이 받는 현재 목록(선택 없음). 화면에 보이는 행만 후보가 된다.</summary>
    internal List<StockZeroDialog.Candidate> ZeroCandidatesForTest()
    {
        // Builds the same candidates as ZeroOutStock, but with nothing preselected.
        var list = new List<StockZeroDialog.Candidate>();
        foreach (DataGridViewRow row in _grid.Rows)
            list.Add(new StockZeroDialog.Candidate(
                Convert.ToInt64(row.Cells["Id"].Value ?? 0L),
                Convert.ToString(row.Cells["Name"].Value) ?? "",
                Convert.ToString(row.Cells["Unit"].Value) ?? "",
                Convert.ToDecimal(row.Cells["OnHand"].Value ?? 0m), false));
        return list;
    }

    void RefreshCategoryFilter()
    {
        _suppressReload = true;
        try
        {
            // The previous selection is restored if it still exists after the rebuild; otherwise
            // the filter falls back to index 0, "전체".
            string? keep = _categoryFilter.SelectedItem as string;   // 새 목록에 없을 수 있는 값
            _categoryFilter.Items.Clear();
            _categoryFilter.Items.Add("전체");
            // Categories are trimmed, blanks dropped, duplicates removed and sorted
            // case-insensitively using Korean culture rules.
            foreach (string category in _db.GetProducts("")
                         .Select(p => p.Category.Trim()).Where(c => c.Length > 0)
                         .Distinct()
                         .OrderBy(c => c, StringComparer.Create(new CultureInfo("ko-KR"), true)))
                _categoryFilter.Items.Add(category);
            int keepIndex = keep == null ? -1 : _categoryFilter.Items.IndexOf(keep);
            _categoryFilter.SelectedIndex = keepIndex >= 0 ? keepIndex : 0;
        }
        finally { _suppressReload = false; }
    }

    void LoadRows()
    {
        // The stamp is taken before querying, so if data changes during the load the stored stamp
        // is older and the next activation reloads again.
        string stamp = CurrentStamp();
        LoadCountForTest++;
        // Index 0 is "전체", which becomes an empty category meaning no category filter.
        string category = _categoryFilter.SelectedIndex > 0 ? (_categoryFilter.SelectedItem as string ?? "") : "";
        var rows = _db.GetStockRows(_search.Text.Trim(), category, _movedOnly.Checked);
        var lastCounts = _db.GetLastStockCounts();   // 품목별 가장 최근 1건만 한 번에
        _loadedStamp = stamp;
        _grid.SuspendLayout();
        // Clearing the rows also removes every entered count and difference.
        _grid.Rows.Clear();
        // 행을 모아 두었다가 한 번에 붙인다.
        var built = new List<DataGridViewRow>(rows.Count);
        foreach (var s in rows)
        {
            var row = new DataGridViewRow();
            // The note shows the last count's time and its difference: 0 becomes "일치", 3 becomes
            // "+3" and -1.5 becomes "-1.5".
            string lastNote = lastCounts.TryGetValue(s.ProductId, out var last)
                ? $"최근 실사 {last.Item1:yyyy-MM-dd HH:mm} ({(last.Item2 == 0 ? "일치" : last.Item2.ToString("+#,0.##;-#,0.##"))})"
                : "";
            // Cell values follow column order; No is the 1-based position in this list, and
            // Counted and Diff start empty.
            row.CreateCells(_grid, s.ProductId, built.Count + 1, s.Code, s.Name, s.Category, s.Spec, s.Unit, s.Purchased, s.Sold, s.Adjusted, s.OnHand, s.LastDate, "", "", lastNote);
            if (s.OnHand < 0) row.Cells[_grid.Columns["OnHand"].Index].Style.ForeColor = Color.Firebrick;
            built.Add(row);
        }
        // All rows are added in a single call while layout is suspended, rather than one at a
        // time.
        _grid.Rows.AddRange(built.ToArray());
        _grid.ResumeLayout();
        // The negative count is computed from the same rows that were just loaded.
        _status.Text = $"품목 {rows.Count:#,0}개 · 재고 음수 {rows.Count(s => s.OnHand < 0):#,0}개 (음수는 매입 입력 누락 가능성)";
    }

    /// <summary>
    /// Parses the Counted cell and shows its difference from the displayed on-hand value: for
    /// example, a count of 8 against an on-hand of 10 shows "-2" in red. Empty or invalid input
    /// clears both cells.
    /// </summary>
    void UpdateDiff(int rowIndex)
    {
        var row = _grid.Rows[rowIndex];
        string raw = (row.Cells["Counted"].Value?.ToString() ?? "").Replace(",", "").Trim();
        if (raw.Length == 0 || !decimal.TryParse(raw, out var counted))
        {
            row.Cells["Counted"].Value = "";
            row.Cells["Diff"].Value = "";
            return;
        }
        // This is the on-hand value from the last load; saving compares against fresh database
        // values instead, so the saved difference can differ from what is shown here.
        decimal onHand = Convert.ToDecimal(row.Cells["OnHand"].Value ?? 0m);
        decimal diff = counted - onHand;
        // Writing the parsed decimal back normalizes input such as "1,200" to 1200.
        row.Cells["Counted"].Value = counted;
        row.Cells["Diff"].Value = diff == 0 ? "일치" : diff.ToString("+#,0.##;-#,0.##");
        row.Cells["Diff"].Style.ForeColor = diff == 0 ? Color.SeaGreen : (diff < 0 ? Color.Firebrick : Color.RoyalBlue);
    }

    /// <summary>[실사] 행마다 실사 시점의 장부수량과 실사수량을 함께 넘긴다.</summary>
    List<(long productId, string name, decimal onHand, decimal counted)> CountedRows()
    {
        var list = new List<(long, string, decimal, decimal)>();
        // 장부수량은 화면 값이 아니라 DB에서 한 번에 다시 읽는다.
        var ids = _grid.Rows.Cast<DataGridViewRow>()
            .Where(r => (r.Cells["Counted"].Value?.ToString() ?? "").Trim().Length > 0)
            .Select(r => Convert.ToInt64(r.Cells["Id"].Value ?? 0L)).ToList();
        // All book quantities are fetched in one query rather than one per row.
        var onHandById = _db.GetOnHandByProducts(ids);
        foreach (DataGridViewRow row in _grid.Rows)
        {
            string raw = (row.Cells["Counted"].Value?.ToString() ?? "").Replace(",", "").Trim();
            if (raw.Length == 0 || !decimal.TryParse(raw, out var counted)) continue;
            long productId = Convert.ToInt64(row.Cells["Id"].Value ?? 0L);
            // A product missing from the database result gets a book quantity of 0.
            list.Add((productId, row.Cells["Name"].Value?.ToString() ?? "",
                onHandById.GetValueOrDefault(productId), counted));
        }
        return list;
    }

    void ShowCountLog()
    {
        using var dlg = new StockCountLogForm(_db);
        dlg.ShowDialog(this);
    }

    void SaveStockCount()
    {
        var counted = CountedRows();
        if (counted.Count == 0)
        {
            MessageBox.Show(this, "[실사수량] 칸에 세어 본 수량을 먼저 입력하세요.", "실사 저장");
            return;
        }
        // The differences are measured against the freshly read book quantities, not the Diff
        // column.
        var withDiff = counted.Where(c => c.counted != c.onHand).ToList();

        // Only the first 10 differences are listed; with 13, the text ends with "… 외 3건".
        string summary = string.Join("\n", withDiff.Take(10)
            .Select(p => $"  {p.name}: {p.counted - p.onHand:+#,0.##;-#,0.##}"));
        if (withDiff.Count > 10) summary += $"\n  … 외 {withDiff.Count - 10}건";
        int sameCount = counted.Count - withDiff.Count;
        string question = withDiff.Count == 0
            ? $"{counted.Count}개 품목이 모두 장부와 같습니다.\n실사 기록에 남길까요?"
            : $"{withDiff.Count}개 품목의 재고를 실사값으로 맞춥니다.\n\n{summary}"
              + (sameCount > 0 ? $"\n\n장부와 같은 {sameCount}개 품목도 실사 기록에 남깁니다." : "")
              + "\n\n계속할까요?";
        if (MessageBox.Show(this, question, "실사 저장", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;

        _db.SaveStockCounts(counted, DateTime.Now);   // 차이가 없는 품목도 '실사' 기록으로 남긴다
        // Reloading clears the entered counts and shows the new adjusted totals.
        LoadRows();
        MessageBox.Show(this, $"{counted.Count}개 품목 실사를 저장했습니다. (조정 {withDiff.Count}개)", "실사 저장");
    }

    /// <summary>창고에 없는 품목의 현재고를 한 번에 0으로 맞춘다. 고른 품목은 비고 '재고 정리(0)'인
    /// 조정으로 기록된다 — 되돌리는 방법은 메시지로 안내.</summary>
    void ZeroOutStock()
    {
        // Grid rows the user selected become the preselected candidates in the dialog.
        var selected = _grid.SelectedRows.Cast<DataGridViewRow>().Select(r => r.Index).ToHashSet();
        var rows = _grid.Rows.Cast<DataGridViewRow>().Select(row => new StockZeroDialog.Candidate(
            Convert.ToInt64(row.Cells["Id"].Value ?? 0L),
            Convert.ToString(row.Cells["Name"].Value) ?? "",
            Convert.ToString(row.Cells["Unit"].Value) ?? "",
            Convert.ToDecimal(row.Cells["OnHand"].Value ?? 0m),
            selected.Contains(row.Index))).ToList();

        // The check covers only the visible rows; if all of them already show 0 there is nothing
        // to zero.
        if (!rows.Any(x => x.OnHand != 0))
        {
            MessageBox.Show(this, "정리할 품목이 없습니다 — 지금 보이는 품목의 재고가 모두 0입니다.", "재고 0으로 정리");
            return;
        }
        using var dlg = new StockZeroDialog(rows);
        if (dlg.ShowDialog(this) != DialogResult.OK) return;

        // 저장은 팝업에 잡아 둔 장부수량이 아니라 지금 DB에서 다시 읽은 값으로 한다
        // (그 사이 다른 곳에서 매입·매출이 저장되면 잡아 둔 현재고가 어긋난다).
        var freshZero = _db.GetOnHandByProducts(dlg.Chosen.Select(x => x.ProductId));
        // Each adjustment is 0 minus the fresh on-hand value: an on-hand of 7 gives -7, and -4
        // gives +4.
        var lines = dlg.Chosen.Select(x => (x.ProductId, 0 - freshZero.GetValueOrDefault(x.ProductId)));
        // The adjustments are dated today with the note "재고 정리(0)", and done is the count the
        // database reports as saved.
        int done = _db.SaveStockAdjustments(lines, DateTime.Today, "재고 정리(0)", "");
        LoadRows();
        MessageBox.Show(this,
            $"{done:#,0}개 품목의 재고를 0으로 맞췄습니다.\n\n" +
            "되돌리려면 그 품목의 [실사수량] 칸에 원래 수량을 적고 [실사 저장]을 누르시면 됩니다.",
            "재고 0으로 정리");
    }

    /// <summary>창고/매대 사진을 AI로 읽어 실사수량 칸을 채운다.
    /// 목록에 있는 품목만 매칭하고, 숫자는 손님이 보고 고친다.</summary>
    async Task AiCountFromPhotoAsync()
    {
        using var openDialog = new OpenFileDialog
        {
            Title = "창고/매대 사진 선택",
            Filter = "사진 파일|*.jpg;*.jpeg;*.png;*.webp;*.bmp|모든 파일|*.*",
        };
        // If the user cancels the file dialog, the method returns before asking for AI consent or
        // making any call.
        if (openDialog.ShowDialog(this) != DialogResult.OK) return;

        // AI 사용 동의를 먼저 받는다.
        if (!AiConsent.EnsureInteractive(this, _db)) return;

        // The wait cursor is always reset in finally, whether the scan succeeds or throws.
        UseWaitCursor = true;
        try
        {
            var result = await AiVisionService.ScanAsync(_db, openDialog.FileName, AiScanPurpose.ProducePhoto);
            int matched = 0;
            var unmatched = new List<string>();
            // Items with a blank name or a quantity of zero or less are skipped; they are still
            // included in the recognized total reported below.
            foreach (var scanned in result.Items.Where(x => x.Name.Trim().Length > 0 && x.Quantity > 0))
            {
                string name = scanned.Name.Trim();
                DataGridViewRow? hit = null;
                // The first row in grid order wins, matching an exact name or either name
                // containing the other case-insensitively; for example, "양파" matches a row named
                // "양파 20kg".
                foreach (DataGridViewRow row in _grid.Rows)
                {
                    string candidate = row.Cells["Name"].Value?.ToString() ?? "";
                    if (candidate == name || candidate.Contains(name, StringComparison.OrdinalIgnoreCase) ||
                        name.Contains(candidate, StringComparison.OrdinalIgnoreCase))
                    { hit = row; break; }
                }
                if (hit == null)
                {
                    unmatched.Add($"{name} {scanned.Quantity:#,0.##}");
                    continue;
                }
                // The AI quantity replaces any existing count, whereas a barcode scan adds to it.
                hit.Cells["Counted"].Value = scanned.Quantity;
                UpdateDiff(hit.Index);
                matched++;
            }
            string msg = $"사진에서 {result.Items.Count}개 품목을 인식해 {matched}개의 실사수량을 채웠습니다.";
            if (unmatched.Count > 0)
                msg += "\n\n장부에 없어 건너뛴 품목:\n  " + string.Join("\n  ", unmatched.Take(10));
            msg += "\n\n수량을 눈으로 확인·수정한 뒤 [실사 저장]을 누르세요.";
            MessageBox.Show(this, msg, "AI 사진 실사");
        }
        catch (Exception ex)
        {
            // Any failure, from the AI call or while filling cells, is reported as a warning and
            // stops further processing.
            MessageBox.Show(this, "AI 인식에 실패했습니다.\n\n" + ex.Message, "AI 사진 실사", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally { UseWaitCursor = false; }
    }

    // ---- 검수 하네스용 진입점 ----
    internal int RowCountForTest => _grid.Rows.Count;
    /// <summary>
    /// Stays null when the grid is not an EnterFlowGrid, in which case no barcode counting is set
    /// up.
    /// </summary>
    internal GridBarcodeScan? Scan { get; private set; }
    internal DataGridView GridForTest => _grid;
    internal void ShowAllForTest() { _movedOnly.Checked = false; LoadRows(); }
    internal void SetCountedForTest(int rowIndex, decimal counted) { _grid.Rows[rowIndex].Cells["Counted"].Value = counted; UpdateDiff(rowIndex); }
    internal string DiffForTest(int rowIndex) => _grid.Rows[rowIndex].Cells["Diff"].Value?.ToString() ?? "";
    /// <summary>
    /// Saves without showing the confirmation or summary dialogs that SaveStockCount displays.
    /// </summary>
    internal void SaveStockCountForTest() { _db.SaveStockCounts(CountedRows(), DateTime.Now); LoadRows(); }
    internal string NoteForTest(int rowIndex) => _grid.Rows[rowIndex].Cells["Note"].Value?.ToString() ?? "";
    internal string NoForTest(int rowIndex) => _grid.Rows[rowIndex].Cells["No"].Value?.ToString() ?? "";
}
