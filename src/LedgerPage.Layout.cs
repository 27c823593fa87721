/*
 * Builds the ledger page's screen. A partner list sits in a left column, and a six-row table on
 * the right holds notices, the toolbar, the transaction grid, a summary/splitter row, the detail
 * grid and a bottom bar. The constructor wires the toolbar buttons and date pickers to LoadRows
 * and hooks grid painting and click handlers. It then applies saved column layouts and only
 * afterwards loads partners and rows. Whenever the bar resizes, the toolbar's height is recomputed
 * through QueueToolbarLayout. The grid/detail split percentage is read from and saved to settings
 * under a key chosen by kind, and is clamped to 35–85.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;

namespace JalvaTec;

/// <summary>
/// 매출 · 매입 원장 화면 한 개입니다. 탭에 따라 <c>kind</c>만 다릅니다.
/// 거래처를 고르면 그 거래처의 입금·지급과 잔액이 같이 보입니다.
/// </summary>
sealed partial class LedgerPage : UserControl, IPageActivated
{
    /// <summary>
    /// Fields are assigned first because LoadSavedSplitPercent reads _db and, through
    /// SplitSettingKey, _kind.
    /// </summary>
    public LedgerPage(AppDb db, TransactionKind kind, bool statementMode = false, Action<string>? openPage = null)
    {
        _db = db;
        _kind = kind;
        _statementMode = statementMode;
        _openPage = openPage;
        BackColor = UiTheme.PanelBg;
        Padding = new Padding(6);
        // The pickers get their start values before their ValueChanged handlers are attached
        // further down, so these assignments do not trigger LoadRows.
        _from.Value = DateTime.Today.AddMonths(-3);
        _to.Value = DateTime.Today;
        // The splitter row is at least 24 px, or the summary font height plus 3 when that is
        // taller.
        int splitterHeight = Math.Max(24, UiHelpers.SummaryFont.Height + 3);
        // For example, a saved "60" gives the grid row 60% and the detail row 40%.
        float topPercent = LoadSavedSplitPercent();

        // ---- 맨 위: 상태 박스 + 명령 툴바 -----------------------
        // 기간·거래처·잔액은 버튼과 따로 떼지 않고 같은 툴바 안에 둡니다.
        _root = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 6 };
        // Rows by index are 0 chrome, 1 toolbar, 2 grid, 3 summary/splitter, 4 detail, 5 bottom
        // bar. UpdateToolbarLayout and SetGridSplitPercent address RowStyles[1], [2] and [4] by
        // index, so reordering rows breaks them.
        _root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        _root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        // This toolbar height is only a starting value; UpdateToolbarLayout replaces it with a
        // measured one.
        _root.RowStyles.Add(new RowStyle(SizeType.Absolute, UiHelpers.ToolbarHeight + 6));
        _root.RowStyles.Add(new RowStyle(SizeType.Percent, topPercent));
        _root.RowStyles.Add(new RowStyle(SizeType.Absolute, splitterHeight));
        _root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f - topPercent));
        _root.RowStyles.Add(new RowStyle(SizeType.Absolute,
            Math.Max(UiHelpers.ToolbarHeight + 4, UiHelpers.SummaryFont.Height + 6)));
        // 거래처 목록은 화면 맨 왼쪽에 세로로 붙입니다. 오른쪽 툴바와 아래 표를 함께 밀지 않도록
        // 별도 열을 사용합니다.
        var outer = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
        // The AutoSize column takes the partner panel's preferred width, and the percent column
        // gives the rest to _root.
        outer.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        outer.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        outer.Controls.Add(BuildPartnerListPanel(), 0, 0);
        outer.Controls.Add(_root, 1, 0);
        Controls.Add(outer);
        var chrome = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = Padding.Empty, Padding = Padding.Empty };
        chrome.Controls.Add(BuildSavedNotice());
        chrome.Controls.Add(BuildSameDayReviewBar());
        _root.Controls.Add(chrome, 0, 0);
        // Statement mode decides the title before kind is looked at.
        string suffix = _statementMode ? "📄 거래명세서" : _kind == TransactionKind.Sale ? "📒 매출원장" : "📕 매입원장";
        string titleHelp = _kind == TransactionKind.Sale
            ? "줄 더블클릭 = 수정 | 스페이스바 = 체크 | 거래처를 선택하면 입금·잔액도 보임"
            : "줄 더블클릭 = 수정 | 스페이스바 = 체크 | 거래처를 선택하면 지급·잔액도 보임";
        Control title = UiHelpers.ToolbarTitle(suffix, titleHelp);

        var bar = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = true, Margin = new Padding(0, 1, 0, 1) };
        _bar = bar;
        // The add button is created here but placed in its own right-hand host further down, not
        // in the wrapping bar.
        _add = UiHelpers.ToolbarPrimaryButton(_kind == TransactionKind.Sale ? "+ 매출등록 (Ins)" : "+ 매입등록 (Ins)");
        _add.Click += (_, _) => AddTransaction();
        // SetDateRange raises _suspendReload while it moves both pickers, so the list is reloaded
        // once, by SetDateRange itself.
        _from.ValueChanged += (_, _) => { if (!_suspendReload) LoadRows(); };
        _to.ValueChanged += (_, _) => { if (!_suspendReload) LoadRows(); };
        var partner = UiHelpers.ToolbarButton(_kind == TransactionKind.Sale ? "매출처 (F3)" : "공급사 (F3)");
        partner.Margin = new Padding(4, 1, 0, 1);
        partner.Click += (_, _) => OpenPartnerSearch();
        // Clicking the partner name label opens the same search as the partner button.
        _partnerLabel.Click += (_, _) => OpenPartnerSearch();
        _clearPartner.Margin = new Padding(2, 1, 2, 1);
        _clearPartner.Click += (_, _) => ShowAllPartners();
        _clearPartner.Visible = false;
        new HelpTip().SetToolTip(_clearPartner, "거래처 필터를 해제하고 전체 거래를 봅니다.");
        bar.Controls.Add(title);
        bar.Controls.Add(partner);
        bar.Controls.Add(_partnerLabel);
        bar.Controls.Add(_clearPartner);
        bar.Controls.Add(_balance);

        var period = new FlowLayoutPanel { AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false, Margin = Padding.Empty };
        period.Controls.Add(new StandardIconLabel { Text = "기간:", AutoSize = true, Padding = new Padding(8, 0, 2, 0), Margin = Padding.Empty });
        period.Controls.Add(_from);
        period.Controls.Add(new StandardIconLabel { Text = "~", AutoSize = true, Padding = new Padding(3, 0, 3, 0), Margin = Padding.Empty });
        period.Controls.Add(_to);
        bar.Controls.Add(period);

        var today = UiHelpers.QuickRangeButton("오늘");
        today.Click += (_, _) => SetDateRange(DateTime.Today, DateTime.Today);
        var month = UiHelpers.QuickRangeButton("이번 달");
        // "This month" runs from the first day of the current month to today.
        month.Click += (_, _) => SetDateRange(new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1), DateTime.Today);
        var quarter = UiHelpers.QuickRangeButton("3개월");
        quarter.Click += (_, _) => SetDateRange(DateTime.Today.AddMonths(-3), DateTime.Today);
        today.Margin = new Padding(4, 1, 2, 1);
        month.Margin = new Padding(2, 1, 2, 1);
        quarter.Margin = new Padding(2, 1, 2, 1);
        bar.Controls.Add(today);
        bar.Controls.Add(month);
        bar.Controls.Add(quarter);

        var search = UiHelpers.ToolbarButton("🔍 검색 (F5)");
        search.Margin = new Padding(6, 1, 2, 1);
        search.Click += (_, _) => LoadRows();   // F5와 같다
        bar.Controls.Add(search);

        Button? dailyClosing = null;
        // 일일 요약은 매출(Sale) 전용입니다.
        if (_kind == TransactionKind.Sale)
        {
            dailyClosing = UiHelpers.ToolbarButton("📊 일일 요약");
            dailyClosing.Margin = new Padding(2, 1, 2, 1);
            new HelpTip().SetToolTip(dailyClosing, "날짜마다 매출을 현금·카드·이체·외상으로, 현장손님·거래처로 나눠 봅니다(지금 기간).");
            dailyClosing.Click += (_, _) => OpenDailySummary();
            bar.Controls.Add(dailyClosing);
        }

        // 품목요약의 '외 2건'을 풀어서 보여 주는 켜기/끄기입니다.
        _itemNames.Checked = _db.GetSetting(ItemNamesKey, "") == "1";
        _itemNames.CheckedChanged += (_, _) =>
        {
            // The choice is kept per ledger kind, and the rows are rebuilt to show it.
            _db.SaveSetting(ItemNamesKey, _itemNames.Checked ? "1" : "");
            LoadRows();
        };
        new HelpTip().SetToolTip(_itemNames, "품목요약 칸에 '외 2건' 대신 품목과 수량을 모두 표시합니다.");
        bar.Controls.Add(_itemNames);
        // UpdateToolbarLayout measures these two blocks. The daily summary button is in the period
        // block only for Sale, matching what was actually added to the bar.
        _toolbarPartnerBlock = [title, partner, _partnerLabel, _clearPartner, _balance];
        _toolbarPeriodBlock = dailyClosing == null
            ? [period, today, month, quarter, search, _itemNames]
            : [period, today, month, quarter, search, dailyClosing, _itemNames];
        // Anchoring to Left alone, without Top or Bottom, makes a FlowLayoutPanel center each
        // control vertically within its flow row.
        foreach (var control in _toolbarPartnerBlock.Concat(_toolbarPeriodBlock).Concat(period.Controls.Cast<Control>()))
        {
            control.Anchor = AnchorStyles.Left;
        }

        // The bar takes all remaining width, and the add button's column sizes to its content at
        // the right edge.
        var toolbarArea = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1, Margin = Padding.Empty };
        toolbarArea.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        toolbarArea.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        toolbarArea.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        toolbarArea.Controls.Add(bar, 0, 0);

        // 등록 버튼은 툴바 줄 오른쪽에 고정하고, 버튼이 끝선에 붙지 않도록 우측 여백을 둡니다.
        var addHost = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlowDirection = FlowDirection.RightToLeft, WrapContents = false, Padding = new Padding(0, 0, 2, 0), Margin = new Padding(4, 1, 0, 1) };
        _addHost = addHost;
        _add.Margin = new Padding(0, 1, 0, 1);
        addHost.Controls.Add(_add);
        toolbarArea.Controls.Add(addHost, 1, 0);
        _root.Controls.Add(toolbarArea, 0, 1);
        // Size and visibility changes only queue a layout pass, so bursts of resize events
        // collapse into one recomputation.
        bar.SizeChanged += (_, _) => QueueToolbarLayout();
        bar.VisibleChanged += (_, _) => QueueToolbarLayout();

        _grid.MultiSelect = true;
        _grid.ReadOnly = _detail.ReadOnly = true;   // 고치기는 두 번 눌러 여는 창에서
        _grid.Columns.Add("Id", "ID");
        _grid.Columns.Add("No", "No");
        _grid.Columns.Add("Date", "날짜");
        _grid.Columns.Add("Partner", "거래처");
        _grid.Columns.Add("Kind", "구분");
        _grid.Columns.Add("Summary", "품목요약");
        _grid.Columns.Add("Qty", "수량");
        _grid.Columns.Add("Supply", "공급가액");
        _grid.Columns.Add("Tax", "부가세");
        _grid.Columns.Add("Total", "합계금액");
        _grid.Columns.Add("Balance", "잔액");
        _grid.Columns.Add("Memo", "비고");
        // 체크(☑) 열을 맨 앞에.
        var sel = new DataGridViewCheckBoxColumn { Name = "Sel", HeaderText = "☑", FillWeight = 12, MinimumWidth = 34, SortMode = DataGridViewColumnSortMode.NotSortable, Visible = false };
        _grid.Columns.Add(sel);
        sel.DisplayIndex = 0;
        var einv = new DataGridViewTextBoxColumn { Name = "Einv", HeaderText = "계산서", FillWeight = 26, MinimumWidth = 50, SortMode = DataGridViewColumnSortMode.NotSortable, Visible = _kind == TransactionKind.Sale };
        _grid.Columns.Add(einv);
        // The invoice column is displayed right after Kind and is visible only on the Sale ledger.
        einv.DisplayIndex = _grid.Columns["Kind"].DisplayIndex + 1;
        var signCol = new DataGridViewTextBoxColumn { Name = "Sign", HeaderText = "서명", FillWeight = 22, MinimumWidth = 46, SortMode = DataGridViewColumnSortMode.NotSortable, Visible = _kind == TransactionKind.Sale };
        _grid.Columns.Add(signCol);
        signCol.DisplayIndex = einv.DisplayIndex + 1;
        _grid.CellPainting += (_, e) =>
        {
            if (e.ColumnIndex == einv.Index)
                IssuedBadge.Paint(_grid, e);
        };
        _grid.CellPainting += (_, e) =>
        {
            // Header rows, other columns and empty values fall through to default painting.
            if (e.RowIndex < 0 || e.ColumnIndex != signCol.Index || e.Graphics is null) return;
            if ((Convert.ToString(e.Value) ?? "").Length == 0) return;
            // Everything except the text is painted first, so the badge replaces the cell's own
            // text.
            e.Paint(e.CellBounds, DataGridViewPaintParts.All & ~DataGridViewPaintParts.ContentForeground);
            var g = e.Graphics;
            var font = e.CellStyle?.Font ?? _grid.Font;
            using var fw = new Font(font.FontFamily, Math.Max(8f, font.Size - 0.5f), FontStyle.Bold);
            var tsize = TextRenderer.MeasureText(g, "서명", fw, Size.Empty, TextFormatFlags.NoPadding);
            // The badge is the text width plus 8, and its height is the text height plus 4, capped
            // at the cell height minus 4. For example, a 24×15 text in a 22 px cell gives a 32×18
            // badge, centered in the cell.
            int bw = tsize.Width + 8, bh = Math.Min(tsize.Height + 4, e.CellBounds.Height - 4);
            var badge = new Rectangle(e.CellBounds.X + (e.CellBounds.Width - bw) / 2,
                e.CellBounds.Y + (e.CellBounds.Height - bh) / 2, bw, bh);
            var red = Color.FromArgb(211, 47, 47);
            using (var pen = new Pen(red, 1.6f))
            {
                // The previous smoothing mode is restored so antialiasing does not leak into later
                // painting on the same Graphics.
                var smooth = g.SmoothingMode;
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.DrawRectangle(pen, badge);
                g.SmoothingMode = smooth;
            }

            TextRenderer.DrawText(g, "서명", fw, badge, red,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            // Marking the event handled stops the default painter from drawing over the badge.
            e.Handled = true;
        };
        // 부가세 0은 빈칸으로(면세).
        _grid.CellFormatting += BlankZeroTax;
        // All three CellPainting handlers run for every cell. This one handles the Sel,
        // Total/Summary and Memo columns and returns early for all others.
        _grid.CellPainting += (_, e) =>
        {
            if (e.RowIndex < 0 || _grid.Columns.Count == 0) return;
            var name = _grid.Columns[e.ColumnIndex].Name;
            if (name == "Sel")
            {
                // Only rows whose hidden Id is a long found in _checked get the warning fill;
                // unchecked rows paint normally.
                if (_grid.Rows[e.RowIndex].Cells["Id"].Value is long id && _checked.Contains(id))
                {
                    e.Graphics!.FillRectangle(new SolidBrush(this.WarningColor), e.CellBounds);
                    e.Paint(e.ClipBounds, DataGridViewPaintParts.All & ~DataGridViewPaintParts.Background);
                    e.Handled = true;
                }
                return;
            }
            if (name == "Total" || name == "Summary")
            {
                // Summary passes the row's Qty text and Total passes null. The cell is tinted only
                // when LedgerChangeMark reports both success and clipped.
                var value = name == "Summary" ? _grid.Rows[e.RowIndex].Cells["Qty"].Value?.ToString() : null;
                if (LedgerChangeMark.TryGetDisplayValue(value, out int _, out bool clipped) && clipped)
                {
                    e.Graphics!.FillRectangle(new SolidBrush(UiTheme.DiffAccent), e.CellBounds);
                    e.Paint(e.ClipBounds, DataGridViewPaintParts.All & ~DataGridViewPaintParts.Background);
                    e.Handled = true;
                }
                return;
            }
            if (name != "Memo") return;
            // The Memo text is scanned, and only the two listed annotation kinds get a background
            // color; anything else keeps default painting.
            Color? colorKey = SpecialLanguage.Scan(e.Value?.ToString()) switch
            {
                SpecialAnnotationKind.Compatibility => UiTheme.DiffAccent,
                SpecialAnnotationKind.Adjustment => Color.FromArgb(30, 64, 175),
                _ => null,
            };
            if (colorKey is not { } key) return;
            e.Graphics!.FillRectangle(new SolidBrush(key), e.CellBounds);
            e.Paint(e.ClipBounds, DataGridViewPaintParts.All & ~DataGridViewPaintParts.Background);
            e.Handled = true;
        };
        _grid.CellClick += (_, e) =>
        {
            // Only clicks on the Sel column in data rows whose Id is a long reach OnSelCellClick.
            if (e.RowIndex >= 0 && _grid.Columns[e.ColumnIndex].Name == "Sel" && _grid.Rows[e.RowIndex].Cells["Id"].Value is long tid)
                OnSelCellClick(e.RowIndex);
        };
        UiHelpers.RightAlign(_grid, "Qty", "Supply", "Tax", "Total", "Balance");
        // Id stays in the grid while hidden, because the Sel painting and click handlers read it
        // to identify the transaction.
        _grid.Columns["Id"].Visible = false;
        // 번호는 13자리 거래번호 대신 1부터 흐름 순서로 보이고, 명령은 실제 거래번호로만 연결합니다.
        _grid.Columns["No"].FillWeight = 18;
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) EditSelected(); };
        // 선택 바뀜 → 아래 상세(품목·금액 칸)에 그 거래를 그려 줌.
        _grid.SelectionChanged += (_, _) => LoadDetail();

        // 우클릭 메뉴: 삭제·수정·체크.
        SetupContextMenu();
        _grid.Margin = new Padding(0, 2, 0, 0);
        // The transaction grid fills the percent-sized row 2.
        _root.Controls.Add(_grid, 0, 2);
        _detailSummary.Padding = new Padding(2, 2, 44, 0);
        _detailSummary.Margin = Padding.Empty;
        AttachDetailSplitter();
        // The summary label occupies the fixed-height row 3 between the two grids.
        _root.Controls.Add(_detailSummary, 0, 3);
        SetupDetailGrid();

        bool isSale = _kind == TransactionKind.Sale;
        // The saved layout key differs per kind, and Date and Total are passed as required
        // columns.
        GridLayoutKit.Apply(_grid, isSale ? "Ledger.sale" : "Ledger.purchase",
            required: ["Date", "Total"]);

        // 상세 표도 개별설정을 갖습니다. 품목명·수량·단가·금액은 늘 보이고
        // 나머지 칸(No·원산지·규격·단위·출하주·곳·비고)은 토글입니다.
        GridLayoutKit.Apply(_detail, isSale ? "Ledger.detail.sale" : "Ledger.detail.purchase",
            required: ["Name", "Qty", "Price", "Amount"], widths: new Dictionary<string, int> { ["Shipper"] = DetailShipperWidth, ["Corner"] = DetailCornerWidth });
        _root.Controls.Add(_detail, 0, 4);

        BuildDetailMenu();
        _root.Controls.Add(BuildBottomBar(), 0, 5);

        // Zone colors are applied after every control has been added to _root and the toolbar
        // area.
        ApplyZoneColors(_root, toolbarArea);

        LoadPartners();
        // Rows are loaded only once the whole layout exists, since LoadRows fills _grid.
        LoadRows();
        TutorialGuide.AttachBulb(this, _kind == TransactionKind.Sale ? "sale_ledger" : "purchase_ledger",
            _kind == TransactionKind.Sale ? "매출원장 사용법" : "매입원장 사용법",
            $"기간과 거래처를 선택해 거래를 찾는 화면입니다. 표의 거래나 {(_kind == TransactionKind.Sale ? "수금" : "지급")} 행을 두 번 누르면 자세한 내용을 고칠 수 있습니다.");
    }

    private void UpdateToolbarLayout()
    {
        // Hidden controls count as zero width; visible ones count their preferred width plus
        // horizontal margin.
        int Width(Control c) => c.Visible ? c.GetPreferredSize(Size.Empty).Width + c.Margin.Horizontal : 0;
        // Nothing is measured before both hosts exist, while the bar is hidden, or before it has
        // any width.
        if (_bar == null || _addHost == null || !_bar.Visible || _bar.ClientSize.Width <= 0) return;
        // 거래처 묶음과 기간 묶음이 한 줄에 다 들어가지 않으면, 각각은 들어갈 때 잔액 뒤에서 줄을 바꿉니다.
        int available = _bar.ClientSize.Width - _bar.Padding.Horizontal;
        int partnerMinimum = _toolbarPartnerBlock.Sum(Width);
        int periodMinimum = _toolbarPeriodBlock.Sum(Width);
        // A break after the balance label is forced only when both blocks together overflow but
        // each fits on its own. With 800 available, a partner block of 350 and a period block of
        // 500 total 850, so the break puts each block on its own line. If the period block were
        // 900, no break is forced and the flow wraps naturally.
        bool preferGroupBreak = partnerMinimum + periodMinimum > available
            && partnerMinimum <= available
            && periodMinimum <= available;
        // The break is set only when it changes, to avoid an extra layout pass.
        if (_bar.GetFlowBreak(_balance) != preferGroupBreak) _bar.SetFlowBreak(_balance, preferGroupBreak);
        _bar.PerformLayout();
        // 폭이 바뀌면 줄 수가 달라질 수 있으므로 보이는 컨트롤과 등록 버튼 높이로 툴바 높이를 잽니다.
        int chromeHeight = _bar.Controls.Cast<Control>().Where(c => c.Visible).Select(c => c.Bottom + c.Margin.Bottom).DefaultIfEmpty(0).Max() + _bar.Padding.Bottom;
        int barHeight = Math.Max(_bar.GetPreferredSize(new Size(_bar.ClientSize.Width, 0)).Height, chromeHeight) + _bar.Margin.Vertical + 2;
        Size addSize = _addHost.GetPreferredSize(Size.Empty);
        int addHeight = addSize.Height + _addHost.Margin.Vertical + _add.Margin.Vertical;
        // The row must fit whichever is taller: the wrapped bar or the add button host.
        int height = Math.Max(barHeight, addHeight);
        var style = _root.RowStyles[1];
        // The row style is rewritten only when the height differs by more than half a pixel.
        // Otherwise, if the laid-out row still has a different height, _root is laid out again.
        if (style.SizeType != SizeType.Absolute || Math.Abs(style.Height - height) > 0.5f)
        {
            style.SizeType = SizeType.Absolute;
            style.Height = height;
        }
        else if (_bar.Parent is Control row && row.Height != height && row.Height > 0)
        {
            _root.PerformLayout();
        }
    }

    /// <summary>
    /// Before the handle exists, layout runs at once. Afterwards, the flag keeps at most one
    /// BeginInvoke pending, and it is cleared before running so a later change can queue again. The
    /// IsDisposed check covers a page closed before the callback runs.
    /// </summary>
    private void QueueToolbarLayout()
    {
        if (!IsHandleCreated) { UpdateToolbarLayout(); return; }
        if (_toolbarLayoutQueued) return;
        _toolbarLayoutQueued = true;
        BeginInvoke(() =>
        {
            _toolbarLayoutQueued = false;
            if (!IsDisposed) UpdateToolbarLayout();
        });
    }

    private string SplitSettingKey => _kind == TransactionKind.Sale
        ? SplitKeySale
        : SplitKeyPurchase;

    /// <summary>
    /// The setting is parsed with the invariant culture, so "62.5" reads the same everywhere. A
    /// missing or unparseable value gives 70, and a saved 90 is clamped to 85.
    /// </summary>
    internal float LoadSavedSplitPercent()
    {
        if (!float.TryParse(_db.GetSetting(SplitSettingKey, "70"),
            NumberStyles.Float, CultureInfo.InvariantCulture, out float saved))
        {
            return 70f;
        }
        return Math.Clamp(saved, 35f, 85f);
    }

    private void SetGridSplitPercent(float topPercent, bool persist)
    {
        // Row 4 always gets the complement of row 2, so the two percent rows sum to 100. The
        // styles are touched only when either one is off by 0.1 or more.
        float value = Math.Clamp(topPercent, 35f, 85f);
        if (Math.Abs(_root.RowStyles[2].Height - value) >= 0.1f
            || Math.Abs(_root.RowStyles[4].Height - (100f - value)) >= 0.1f)
        {
            _root.RowStyles[2].Height = value;
            _root.RowStyles[4].Height = 100f - value;
        }
        if (persist)
        {
            try
            {
                // The value is rounded to one decimal with "0.#", so 62.46 is stored as "62.5" and
                // 70 as "70".
                _db.SaveSetting(SplitSettingKey, Math.Round(value, 1).ToString("0.#", CultureInfo.InvariantCulture));
            }
            catch (Exception)
            {
                // 분할 폭 저장 실패가 화면 사용을 막지 않게 합니다.
            }
        }
    }

    /// <summary>
    /// Test entry point that applies a split and persists it, going through the same clamping and
    /// saving path.
    /// </summary>
    internal void SetSplitPercentForTest(float topPercent) => SetGridSplitPercent(topPercent, persist: true);
    internal Label DetailSummaryControlForTest => _detailSummary;

}
