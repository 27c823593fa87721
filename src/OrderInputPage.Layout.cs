namespace JalvaTec;

// 매출 입력 화면 짜기 — 위: 날짜·매출처·찾기·붙여넣기·스캔 도구줄과 후보 칩, 가운데: 주문 글 칸(붙여넣으면 품목 표) 위에 원본 사진,
// 오른쪽: 받은 주문 나무, 아래: 합계·경고·저장 단추, 오른쪽 접는 칸: 주문 내역과 최근 단가.
internal sealed partial class OrderInputPage
{
    public OrderInputPage(AppDb db, Action<string> openPage)
    {
        _db = db;
        _openPage = openPage;
        _pricing = new MarginPricingService(db);
        _recommendParts = RecommendDisplay.Load(db);
        Dock = DockStyle.Fill;
        BackColor = Color.White;
        Font = UiHelpers.BaseFont;

        _date = new DateTimePicker { Format = DateTimePickerFormat.Short, Width = 120, Value = DateTime.Today, Margin = new Padding(0, 3, 8, 0) };
        _selectedStore = new TextBox { ReadOnly = true, Width = 200, Margin = new Padding(0, 3, 6, 0), PlaceholderText = "매출처를 고르세요" };
        _search = new TextBox { Width = 160, Margin = new Padding(0, 3, 4, 0), PlaceholderText = "매출처 찾기 (F2)" };
        _search.KeyDown += OnSearchKeyDown;
        _matchRow = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true, Margin = Padding.Empty, Padding = new Padding(0, 2, 0, 2) };
        _matchHint = new Label { AutoSize = true, ForeColor = UiTheme.TextFaint, Margin = new Padding(0, 6, 0, 0) };
        _matchRow.Controls.Add(_matchHint);
        _orderText = new OrderPasteBox { Dock = DockStyle.Fill };
        _saleViewer = new ScanImageViewer { Dock = DockStyle.Fill };
        _parsed = new EnterFlowGrid { Dock = DockStyle.Fill, Visible = false, BackgroundColor = Color.White, BorderStyle = BorderStyle.None };
        _totalLabel = new Label { AutoSize = true, Font = UiHelpers.HeaderFont, ForeColor = UiTheme.TextStrong, Visible = false, Margin = new Padding(0, 10, 12, 0) };
        _recentEntries = UiHelpers.Grid();
        _entryDetail = UiHelpers.Grid();
        _recentEntries.Dock = _entryDetail.Dock = DockStyle.Fill;
        _busyLabel = new Label { Dock = DockStyle.Top, Height = 30, Visible = false, TextAlign = ContentAlignment.MiddleCenter, BackColor = Color.FromArgb(254, 243, 199), ForeColor = UiTheme.WarningDark };
        _warnTip = new ToolTip();
        _sheetBanner = new Label { Dock = DockStyle.Fill, AutoSize = true, Visible = false, BackColor = Color.FromArgb(239, 246, 255), ForeColor = Color.FromArgb(30, 64, 175), Padding = new Padding(6, 5, 6, 5), Margin = Padding.Empty };
        _pricingToolTip = new ToolTip();
        _newWarn = new Label { Dock = DockStyle.Fill, Visible = false, ForeColor = NewItemText, TextAlign = ContentAlignment.MiddleLeft };
        _dupWarn = new Label { Dock = DockStyle.Fill, Visible = false, ForeColor = DupText, TextAlign = ContentAlignment.MiddleLeft };
        _warnTip.SetToolTip(_dupWarn, "같은 품목이 두 줄 이상 있습니다");
        _scanTree = new TreeView { Dock = DockStyle.Fill, BorderStyle = BorderStyle.None, Font = UiHelpers.BaseFont };
        _recent = new RecentPricePanel(db, true, deferInitialLoad: true, entryKind: TransactionKind.Sale) { Dock = DockStyle.Fill };
        _recent.PriceApplied += ApplyRecentPrice;

        SetupParsedGrid();
        _parsed.CurrentCellChanged += (_, _) => { SyncRecentPanelToCurrentRow(); EnsureTrailingBlankRows(); };

        // ── 위 도구줄 ──
        var bar = new FlowLayoutPanel { Dock = DockStyle.Fill, AutoSize = true, WrapContents = true, Margin = Padding.Empty, Padding = new Padding(0, 4, 0, 2) };
        Button Tool(string text, Action click, string tip = "")
        {
            var b = UiHelpers.ToolbarButton(text);
            b.Click += (_, _) => click();
            if (tip.Length > 0) new HelpTip().SetToolTip(b, tip);
            bar.Controls.Add(b);
            return b;
        }
        bar.Controls.Add(new Label { Text = "납품일", AutoSize = true, Margin = new Padding(0, 7, 4, 0) });
        bar.Controls.Add(_date);
        bar.Controls.Add(new Label { Text = "매출처", AutoSize = true, Margin = new Padding(0, 7, 4, 0) });
        bar.Controls.Add(_selectedStore);
        bar.Controls.Add(_search);
        Tool("찾기", SearchStore, "이름 일부로 매출처를 찾습니다 (F2)");
        Tool("신규 매출처", AddNewStore, "새 매출처를 등록합니다 (F3)");
        Tool("📋 붙여넣기", PasteOrder, "카톡·문자로 받은 주문 글을 붙여 넣습니다 (Ctrl+V)");
        Tool("📷 주문서 스캔", () => _ = RunAiScanAsync(), "주문서 사진을 골라 AI로 읽습니다");
        _inboxScanButton = Tool("📲 수신사진", () => _ = LoadInboxScanAsync(), "폰·텔레그램으로 받은 주문 사진을 엽니다");
        _ordersButton = Tool("📬 받은 주문", () => ShowWaitingOrders(_ordersButton!), "주문 링크·QR로 들어온 주문");
        _cornerSelector.CornerChosen += OnOrderCornerChosen;
        _cornerSelector.Margin = new Padding(6, 2, 0, 0);
        bar.Controls.Add(_cornerSelector);
        _toolsButton = Tool("도구 ▾", ShowToolsMenu);
        _orderListShown = !ScreenMode.IsCompact;
        _orderListButton = Tool(_orderListShown ? "주문 내역 ◂" : "주문 내역 ▸", () => SetOrderListShown(!_orderListShown));

        var top = new TableLayoutPanel { Dock = DockStyle.Top, AutoSize = true, ColumnCount = 1, Padding = new Padding(8, 4, 8, 0) };
        top.Controls.Add(bar, 0, 0);
        top.Controls.Add(_matchRow, 0, 1);
        top.Controls.Add(_sheetBanner, 0, 2);

        // ── 가운데: 사진(위) + 글/표 ──
        _saleImageWanted = 320;
        _saleImageTop = new Panel { Dock = DockStyle.Top, Height = _saleImageWanted, Visible = false };
        _saleImageTop.Controls.Add(BuildSaleImagePanel());
        _saleSplitter = new Splitter { Dock = DockStyle.Top, Height = 5, Visible = false };
        _saleSplitter.SplitterMoved += (_, _) => { if (_saleImageTop != null) _saleImageWanted = _saleImageTop.Height; };
        _saleEditorWrap = new Panel { Dock = DockStyle.Fill, Padding = new Padding(8, 4, 4, 0) };
        _saleEditorWrap.Controls.Add(_parsed);
        _saleEditorWrap.Controls.Add(_orderText);
        _saleEditorWrap.Controls.Add(_saleSplitter);
        _saleEditorWrap.Controls.Add(_saleImageTop);
        _saleEditorWrap.Controls.Add(_busyLabel);
        _saleEditorWrap.Resize += (_, _) => FitSaleImage();

        // ── 아래: 합계·경고·단추 ──
        _legend = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Visible = false, Margin = new Padding(0, 8, 8, 0) };
        _legend.Controls.Add(new Label { Text = "표시:", AutoSize = true, ForeColor = UiTheme.TextSecondary });
        foreach (var (text, back, fore) in new[] { ("새 품목", NewItemHi, NewItemText), ("같은 품목 두 줄", DupHi, DupText), ("유통이력 신고", PassHi, PassText) })
            _legend.Controls.Add(new Label { Text = text, AutoSize = true, BackColor = back, ForeColor = fore, Padding = new Padding(3, 1, 3, 1), Margin = new Padding(2, 0, 2, 0) });
        _actionButtons = new FlowLayoutPanel { Dock = DockStyle.Right, AutoSize = true, WrapContents = false, FlowDirection = FlowDirection.RightToLeft, Margin = Padding.Empty };
        _saveButton = UiHelpers.PrimaryButton("💾 저장 (F5)");
        _saveButton.Click += (_, _) => SaveOrder();
        _draftButton = UiHelpers.SoftButton("임시저장");
        _draftButton.Click += (_, _) => SaveOrderAsDraft();
        var addItem = UiHelpers.SoftButton("+ 품목 추가");
        addItem.Click += (_, _) => AddManualItem();
        var reset = UiHelpers.SoftButton("새로 입력");
        reset.Click += (_, _) => ResetOrderInput();
        _tableBigButton = UiHelpers.SoftButton("표 크게");
        _tableBigButton.Visible = false;
        _tableBigButton.Click += (_, _) => SetSaleTableBig(!_saleTableBig);
        _actionButtons.Controls.AddRange(new Control[] { _saveButton, _draftButton, addItem, reset, _tableBigButton });
        var confirmRow = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty };
        var left = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = Padding.Empty };
        left.Controls.Add(_totalLabel);
        left.Controls.Add(_legend);
        left.Controls.Add(RecommendDisplay.CreateOptions(db, _recommendParts));
        confirmRow.Controls.Add(left);
        confirmRow.Controls.Add(_actionButtons);
        _bottomBar = new TableLayoutPanel { Dock = DockStyle.Bottom, ColumnCount = 1, RowCount = 3, Height = 44, Padding = new Padding(8, 0, 8, 0) };
        _bottomBar.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
        _bottomBar.RowStyles.Add(new RowStyle(SizeType.Absolute, 0));
        _bottomBar.RowStyles.Add(new RowStyle(SizeType.Absolute, 0));
        _bottomBar.Controls.Add(confirmRow, 0, 0);
        _bottomBar.Controls.Add(_dupWarn, 0, 1);
        _bottomBar.Controls.Add(_newWarn, 0, 2);
        _dupWarn.VisibleChanged += (_, _) => FitBottomBar();
        _newWarn.VisibleChanged += (_, _) => FitBottomBar();

        var input = new Panel { Dock = DockStyle.Fill };
        _scanHost = BuildScanTree();
        input.Controls.Add(_saleEditorWrap);
        input.Controls.Add(_scanHost);
        input.Controls.Add(_bottomBar);
        input.Controls.Add(top);

        // ── 오른쪽: 주문 내역 · 최근 단가 ──
        var side = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterWidth = 5 };
        side.Panel1.Controls.Add(BuildRightPanel());
        side.Panel2.Controls.Add(_recent);
        _recent.DetachedChanged += detached => side.Panel2Collapsed = detached;
        _rootSplit = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Vertical, SplitterWidth = 5, FixedPanel = FixedPanel.Panel2 };
        _rootSplit.Panel1.Controls.Add(input);
        _rootSplit.Panel2.Controls.Add(side);
        SplitStore.Attach(_rootSplit, "OrderInput.root");
        Controls.Add(_rootSplit);

        _itemAutoComplete = new GridItemAutoComplete(this, _parsed, "Name", EnsureItemCands, OnPickItemCand, MoveParsedToQty);
        Scan = new GridBarcodeScan((EnterFlowGrid)_parsed, db)
        {
            RowProductId = ProductIdAt,
            ProductIdByCode = FindProductIdByCode,
            FillRow = FillRowFromProductId,
            QtyChanged = RefreshRowAfterScan,
            PosMode = IsPosScanMode,
            BlankRow = FindOrAddBlankRow,
        };

        ProductFixedCost.Changed += OnFixedCostChanged;
        RecommendDisplay.Changed += OnRecommendDisplayChanged;
        Disposed += OnDisposedUnhookFixedCost;
        Disposed += OnDisposedUnhookRecommendDisplay;
        Disposed += OnDisposedResetDateMemo;
        Disposed += OnDisposedCloseRecentFloat;
        Disposed += OnDisposedDisposePricingToolTip;

        _stores = _db.GetPartners(PartnerKind.Store).Where(p => p.IsActive).ToList();
        BuildItemCands();
        RefreshRecentEntries();
        RefreshInboxCount();
        FitBottomBar();
    }

    /// <summary>도구 ▾ — 자주 쓰지 않는 일.</summary>
    private void ShowToolsMenu()
    {
        var menu = new ContextMenuStrip { Font = UiHelpers.BaseFont };
        menu.Items.Add("다른 대기 주문 이어 붙이기", null, (_, _) => AppendOtherPending());
        menu.Items.Add("발주서 품목 연결", null, (_, _) => OpenPoProductLinks());
        menu.Items.Add("인식 품목 연결", null, (_, _) => OpenRecognitionLinks());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("매출 수신함", null, (_, _) => _openPage("order_inbox"));
        menu.Closed += (_, _) => BeginInvoke(() => menu.Dispose());
        UiHelpers.ShowMenuSmart(menu, _toolsButton!);
    }

    /// <summary>품목 표 색 단추(진한 바탕·흰 글, 마우스를 올리면 hover 색).</summary>
    private static Button MakeColorButton(string text, Color back, Color hover, int width)
    {
        var b = new StandardActionButton
        {
            Text = text, Width = width, Height = 34, FlatStyle = FlatStyle.Flat, BackColor = back, ForeColor = Color.White,
            Font = new Font("맑은 고딕", 9.5f, FontStyle.Bold), Cursor = Cursors.Hand,
        };
        b.FlatAppearance.BorderSize = 0;
        b.FlatAppearance.MouseOverBackColor = hover;
        return b;
    }

    /// <summary>붙여넣기 확인(예/아니요). 시험은 BaroOrderConfirmForTest 로 답한다.</summary>
    private bool AskPasteYesNo(string message)
    {
        if (BaroOrderConfirmForTest is { } answer) return answer(message);
        if (SuppressPromptsForTest) return true;
        return MessageBox.Show(this, message, "바로장부 주문번호", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
    }
}

/// <summary>주문 글 칸 — 카톡·문자 주문을 붙여 넣거나 적는다. 붙여넣기(Ctrl+V)는 화면이 받아 품목 표로 읽는다.</summary>
internal sealed class OrderPasteBox : TextBox
{
    public OrderPasteBox()
    {
        Multiline = true;
        AcceptsReturn = true;
        ScrollBars = ScrollBars.Vertical;
        BorderStyle = BorderStyle.FixedSingle;
        Font = new Font("맑은 고딕", 11f);
        this.PlaceholderText = "카톡·문자로 받은 주문을 여기에 붙여 넣으세요 (Ctrl+V)\n예) 홍길동상회\n양파 3망\n대파 2단";
    }
}
