/*
 * Builds a settings dialog that edits the label printer's delivery destinations, label items and
 * label wording, all stored through AppDb, and adds a tab for launching the label printer and
 * checking the link to the workshop or main PC. The first two tabs share one layout: a left pick
 * grid is filled from the ledger's partners or products, or, in workshop "main PC list" mode, from
 * SiblingSync catalog choices. A send button copies the selected rows into the label tables, and
 * the editable right grid saves each cell change at once. LoadTargets redraws the right grids with
 * _loading set, so that values written by code do not come back through SaveStoreRow or
 * SaveItemRow. Duplicate-name failures go through TrySave, which warns and then redraws. When the
 * form is shown, a sync status check and a catalog refresh start without waiting; when it closes,
 * a main PC with pushing turned on sends its lists in the background.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace JalvaTec;

/// <summary>
/// 라벨출력기 설정 화면 — 창 하나, 컴팩트. 라벨출력기 화면과 같은 두-열 양식(왼쪽 찾기 표 → [넘기기] →
/// 오른쪽 보낸 목록).
/// </summary>
sealed class LabelSetupForm : Form
{
    /// <summary>
    /// Every read and write in this form goes through this database; it is passed in by the caller
    /// and is never disposed here.
    /// </summary>
    readonly AppDb _db;
    /// <summary>
    /// True while code is filling grid cells or text boxes. SaveStoreRow, SaveItemRow and the text
    /// preview handler check it and return, so that loading values never writes them back or
    /// redraws the preview once per box.
    /// </summary>
    bool _loading;

    // 이 작업장(사용자) 판 — 납품처·품목·라벨 문구(원산지 포함)는 작업장이 직접 정합니다. 메인 PC가
    // 보내기를 켜 두면(SiblingSync.HqPushOn) 그것이 받은 내용으로 바뀌어 덮어쓰는 대상이 됩니다.
    readonly bool _workshop;
    /// <summary>
    /// One status label shared by both variants of the launch tab; ShowSyncStatusAsync rewrites its
    /// text. MaximumSize with height 0 caps the width at 900 and lets the text wrap over several
    /// lines.
    /// </summary>
    readonly Label _syncInfo = new()
    {
        AutoSize = true, Font = new Font("맑은 고딕", 11F), Margin = new Padding(0, 6, 0, 8),
        MaximumSize = new Size(900, 0),
    };
    /// <summary>
    /// Holds the last notice built by SendProductsToHq or SendProductsToLabel, so that tests can
    /// read it even when the message box is suppressed.
    /// </summary>
    internal string SendNoticeForTest { get; private set; } = "";
    /// <summary>
    /// Set by LaunchTab to the workshop status text on a workshop PC, and to the push button
    /// caption on a main PC.
    /// </summary>
    internal string LaunchTextForTest { get; private set; } = "";
    /// <summary>
    /// ShowEmpty uses this when the main PC has published no catalog at all (count 0).
    /// </summary>
    internal const string NoHqListText =
        "메인 PC 목록이 아직 없습니다 — 메인 PC 바로장부 > 주문장 > [🏷 라벨출력기 설정] > ④ [📋 메인 PC 목록 올려 두기]를 눌러 주세요";
    /// <summary>
    /// ShowEmpty uses this when a catalog exists but no choices remain and the user is not
    /// searching.
    /// </summary>
    internal const string AllHqTakenText =
        "메인 PC 목록을 모두 넣었습니다 — 오른쪽 표에서 고치세요";
    readonly bool _hqStores;   // 납품처 탭을 메인 PC 목록에서 골라 넣는 모드
    readonly bool _hqItems;    // 품목 탭을 메인 PC 목록에서 골라 넣는 모드
    /// <summary>
    /// Both are assigned through the out parameter of TwoSides in StoreTab and ItemTab, which the
    /// constructor calls before anything reads them; hence the null! initialisers.
    /// </summary>
    Label _partnerTitle = null!, _productTitle = null!;
    internal DataGridView PartnerGrid => _partners;
    internal DataGridView ProductGrid => _products;
    internal DataGridView LabelItemGridForTest => _labelItems;   // 품목 편집표(테스트·별칭 편집 확인용)
    internal DataGridView LabelStoreGrid => _labelStores;        // 납품처 편집표(테스트용)
    internal DataGridView LabelItemGrid => _labelItems;          // 품목 편집표
    internal bool WorkshopForTest => _workshop;
    internal TabControl TabsForTest { get; }       // 탭(테스트용)
    internal Button? HqStoreImportButton { get; private set; }   // ① 납품처 탭의 📥 가져오기 단추(테스트용)
    internal Button? HqItemImportButton { get; private set; }    // ② 품목 탭의 📥 가져오기 단추(테스트용)
    internal bool HqStoresModeForTest => _hqStores;              // 납품처 탭이 메인 PC 목록 모드인지(테스트용)
    internal bool HqItemsModeForTest => _hqItems;                // 품목 탭이 메인 PC 목록 모드인지(테스트용)
    internal string PartnerTitleForTest => _partnerTitle?.Text ?? "";   // 매출처 패널 제목(메인 PC 목록 모드 점검)
    internal string ProductTitleForTest => _productTitle?.Text ?? "";   // 품목 패널 제목(테스트용)
    internal string PartnerEmptyForTest => _partnerEmpty.Tag as string ?? "";   // 매출처 비었을 때 안내
    internal string ProductEmptyForTest => _productEmpty.Tag as string ?? "";   // 품목 비었을 때 안내

    /// <summary>
    /// The two source grids are multi-select pick lists. The two target grids (from TargetGrid) are
    /// editable, and every edit made in them is saved to the label tables.
    /// </summary>
    readonly DataGridView _partners = SourceGrid(),
        _labelStores = TargetGrid(), _products = SourceGrid(), _labelItems = TargetGrid();
    readonly TextBox _partnerSearch = new() { Width = 200, PlaceholderText = "매출처 찾기" },
        _productSearch = new() { Width = 200, PlaceholderText = "품목 찾기" }, _seller = Multi(), _phones = Multi(),
        _process = new() { Width = 360 }, _storage = new() { Width = 360 }, _return = new() { Width = 360 };
    readonly PictureBox _sample = new()
    {
        SizeMode = PictureBoxSizeMode.Zoom, BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle,
        Width = 500, Height = 350,
    };
    // 납품처·품목 탭의 빈 안내 — 메인 PC 목록이 비었을 때 표 위에 메인 PC 조작 절차를 적습니다
    readonly Label _partnerEmpty = EmptyNote(), _productEmpty = EmptyNote();
    /// <summary>
    /// Each note is docked at the top and hidden until ShowEmpty gives it text. SidePanel places it
    /// between the toolbar and the grid.
    /// </summary>
    static Label EmptyNote()
        => new()
        {
            Dock = DockStyle.Top, AutoSize = false, Height = 64, Visible = false, Padding = new Padding(8, 6, 8, 0),
            BackColor = Color.FromArgb(254, 243, 199), ForeColor = Color.FromArgb(146, 64, 14),
            Font = new Font("맑은 고딕", 11F, FontStyle.Bold),
        };
    // 메인 PC 목록 패널의 빈 안내 — 목록이 아예 비었거나 넣을 것이 없을 때
    static void ShowEmpty(Label note, int catalog, int choices, bool searching)
    {
        // Worked cases: catalog 0 gives NoHqListText whatever the search is. Catalog 5 with
        // choices 0 and no search gives AllHqTakenText. Choices 0 while a search is typed gives
        // "", so a search with no hits does not claim that everything has already been taken.
        var text = catalog == 0 ? NoHqListText
            : choices == 0 && !searching ? AllHqTakenText : "";
        note.Text = text;
        // The text is mirrored into Tag because PartnerEmptyForTest and ProductEmptyForTest read
        // Tag rather than Text.
        note.Tag = text;
        // An empty text hides the note, so the grid sits directly under the toolbar again.
        note.Visible = text.Length > 0;
    }
    /// <summary>
    /// A static switch that affects every instance. When it is true, Shown skips the status check
    /// and catalog pull, FormClosed skips the push, ImportFromHqAsync skips its pull, tab Enter
    /// skips the status refresh, and SendProductsToLabel shows no message box.
    /// </summary>
    public static bool SuppressSyncForTest;

    public LabelSetupForm(AppDb db, bool? workshop = null)
    {
        _db = db;
        // An explicit workshop argument wins; otherwise the setting "sync.role" must equal
        // "branch".
        _workshop = workshop ?? db.GetSetting("sync.role", "") == "branch";
        // 작업장에 사용 중인 매출처·품목이 없을 때만 해당 탭을 메인 PC 목록에서 골라 넣는 모드로 돌림
        _hqStores = _workshop && !db.GetPartners(PartnerKind.Store).Any(p => p.IsActive);
        // As with stores, "main PC list" mode for items needs a workshop with no active product at
        // all; one active product is enough to keep the ledger list on the left.
        _hqItems = _workshop && !db.GetProducts().Any(p => p.IsActive);
        // This runs before any tab is built and before LoadAll, so the first LoadTargets already
        // shows the filled-in aliases.
        FillEmptyAliases();
        Text = _workshop ? "🏷 라벨 설정 — 이 작업장의 납품처·품목·라벨 문구" : "🏷 라벨출력기 설정 — 작업장 라벨출력기에 넘겨줄 납품처·품목·라벨 문구";
        StartPosition = FormStartPosition.CenterParent;
        Size = new Size(1320, 780);
        MinimumSize = new Size(980, 620);
        // 작업장에서는 글씨를 키움 — 이 폼 기본(탭·단추)은 11(작업장) / 10(메인)
        Font = new Font("맑은 고딕", _workshop ? 11F : 10F); // 이 폼 기본 — 자식이 지정 안 한 곳만 적용
        var tabs = new TabControl
        {
            Dock = DockStyle.Fill,
            Font = new Font("맑은 고딕", _workshop ? 13F : 11F),
        };
        // The tab order below fixes the ①–④ numbering. StoreTab and ItemTab also create the
        // titles, notes and import buttons that later loads rely on.
        TabsForTest = tabs;
        tabs.TabPages.Add(StoreTab());
        tabs.TabPages.Add(ItemTab());
        tabs.TabPages.Add(TextTab());
        tabs.TabPages.Add(LaunchTab());
        Controls.Add(tabs);
        // On a workshop PC a banner docked at the top says whether the main PC can overwrite these
        // lists. It is added after the tab control, so it takes the top strip and the Fill tab
        // control takes the space left below it.
        if (_workshop)
        {
            // The banner wording is chosen once, here. If the push setting changes while the form
            // is open, the banner is not redrawn.
            var pushOn = SiblingSync.HqPushOn(db);
            Controls.Add(new Label
            {
                Text = pushOn
                    ? "  이 PC는 작업장입니다 — 메인 PC → 작업장 보내기가 켜져 있어, 메인 PC가 보내면 메인 PC 내용으로 바뀝니다."
                    : "  이 PC는 작업장입니다 — 납품처·품목·라벨 문구(원산지)를 여기서 직접 고칩니다. 메인 PC가 덮어쓰지 않습니다.",
                Dock = DockStyle.Top, Height = 38, TextAlign = ContentAlignment.MiddleLeft,
                BackColor = Color.FromArgb(254, 243, 199), ForeColor = Color.FromArgb(146, 64, 14),
                Font = new Font("맑은 고딕", 12F, FontStyle.Bold),
            });
        }
        // LoadAll must come after the tab builders, because the load methods write into columns
        // and text boxes that those builders create.
        LoadAll();
        // Network work is deferred to Shown so the window appears first; both tasks are discarded
        // without being awaited.
        Shown += (_, _) =>
        {
            if (SuppressSyncForTest) return;   // 테스트·자리표시에서는 바로장부·인터넷을 건드리지 않음
            _ = ShowSyncStatusAsync();
            // 메인 PC 목록은 창을 열 때 최신으로 받습니다 — 받지 않으면 새로 올라온 목록이 "아직 없음"으로 보입니다.
            _ = RefreshHqListsAsync(fetch: true);
        };
        // The push runs on the thread pool, and any exception is swallowed, so closing the form
        // never shows a failure and never waits for the network.
        FormClosed += (_, _) =>
        {
            // 메인 PC이고 보내기가 켜져 있을 때만 창을 닫으면 작업장으로 보냅니다.
            if (!SuppressSyncForTest && db.GetSetting("sync.role", "") == "hq" && SiblingSync.HqPushOn(db))
                _ = Task.Run(async () => { try { await SiblingSync.PushMasterAsync(db).ConfigureAwait(false); } catch (Exception) { } });
        };
    }

    // ─── 작업장 연결 상태 — 창을 열면 바로 확인. 같은 라이선스의 작업장 PC를 찾고,
    // 마지막으로 받은 시각도 보여 줍니다.
    async Task ShowSyncStatusAsync()
    {
        // Shown while StatusAsync is awaited; the catch branch below always replaces it with an
        // error text.
        _syncInfo.Text = "작업장 연결 확인 중…";
        try
        {
            var st = await SiblingSync.StatusAsync(_db);
            var branches = st.Branches.ToList();
            var pushOn = SiblingSync.HqPushOn(_db);
            // Three outcomes: on a workshop PC, WorkshopStatusText; on a main PC with no approved
            // workshop, guidance text; otherwise one entry per workshop name, followed by a line
            // that depends on whether pushing is on.
            _syncInfo.Text = st.IsBranch ? WorkshopStatusText(_db, st.Label)
                : branches.Count == 0
                    ? "같은 라이선스에 승인된 작업장 PC가 아직 없습니다.\n(작업장 PC에 키를 넣고 관리 화면에서 '작업장·다른 곳'으로 승인하면 여기서 보낼 수 있습니다)"
                    : "작업장 PC: " + string.Join(", ", branches.Select(b =>
                        (b.Name.Length > 0 ? b.Name : "작업장")
                        + (b.LastPull.Length >= 16
                            ? " (마지막으로 받음 " + b.LastPull.Substring(5, 11).Replace('T', ' ') + ")"
                            : " (아직 받은 적 없음)")))
                    + (pushOn
                        ? "\n이 창을 닫으면 납품처·품목·라벨 문구가 작업장으로 보내집니다."
                        : "\n작업장은 납품처·품목·라벨 문구를 스스로 정합니다. 메인 PC → 작업장 자동 보내기는 잠시 꺼 두었습니다.");
        }
        catch (Exception ex)
        {
            // The exception message is matched by substring: either marker selects the
            // registration hint, and anything else is shown with the raw message appended.
            _syncInfo.Text = ex.Message.Contains("폰 연결") || ex.Message.Contains("license")
                ? "이 PC가 서버에 '등록 PC'로 확인되지 않았습니다.\n[도움말 > 라이선스]에서 [🔄 지금 확인]을 누른 뒤 다시 열어 주세요. (발행키가 다른 장부에 묶여 있어도 이렇게 나옵니다)"
                : "작업장 연결을 확인하지 못했습니다(인터넷·서버 확인): " + ex.Message;
        }
    }

    // 작업장 상태 줄 — 연결 상태 탭과 상태 확인이 함께 씁니다.
    internal static string WorkshopStatusText(AppDb db, string label = "")
    {
        // The last pull time is shown exactly as stored, and "아직 없음" is used when the setting is
        // empty.
        var last = db.GetSetting("sync.last_pull", "");
        // Any role other than "branch", including an unset one, counts as a standalone PC. The
        // label parameter is then ignored.
        if (db.GetSetting("sync.role", "") != "branch") return "이 PC는 메인 PC와 연결된 작업장이 아닙니다(혼자 쓰는 PC).";
        return $"이 PC는 작업장{(label.Length > 0 ? "(" + label + ")" : "")}입니다 · 메인 PC와 마지막 연동 {(last.Length > 0 ? last : "아직 없음")}\n"
            + "• 작업장 주문·재고는 메인 PC로 저절로 갑니다(메인 PC 재고주문판 [🔗 외부 재고]에서 같은 품목 재고를 봄).\n"
            + (SiblingSync.HqPushOn(db)
                ? "• 메인 PC → 작업장 보내기: 켜짐 — 메인 PC 납품처·품목·주문이 들어옵니다."
                : "• 메인 PC → 작업장 보내기: 잠시 꺼 둠 — 납품처·품목·문구는 이 PC에서 정합니다. 메인 PC 목록은 [📥 메인 PC 목록에서 가져오기]로 골라 넣습니다.");
    }

    // ─── 메인 PC 목록에서 골라 넣기(📥 단추) — 메인 PC가 올려 둔 목록에서
    //     사람이 고릅니다. 넣은 뒤엔 이 작업장 것이라 메인 PC가 바꾸지 않습니다.
    internal async Task<int> ImportFromHqAsync(bool stores)
    {
        // A failed or skipped pull is not an error: HqPick.Run then offers whatever catalog this
        // PC already holds.
        if (!SuppressSyncForTest)
            try { await SiblingSync.PullCatalogAsync(_db); }
            catch (Exception) { }   // 인터넷이 없어도 이 PC의 마지막 목록으로 고릅니다
        // HqPick.Run receives this form as owner, and its result is returned unchanged as the
        // count added.
        var added = HqPick.Run(this, _db, stores);
        // The right grids are always redrawn. The left grids are redrawn only in list mode,
        // because only then do they show catalog choices that an import could use up.
        LoadTargets();
        if (_hqStores) LoadPartners();
        if (_hqItems) LoadProducts();
        return added;
    }

    // 메인 PC 목록 모드일 때만: 목록을 한 번 받아(가능하면) 두 표를 새로 그립니다. 닫힌 폼에는
    //  그리지 않습니다. fetch=false는 이미 받은 목록을 그리기만(테스트·로컬).
    internal async Task RefreshHqListsAsync(bool fetch)
    {
        // Outside both list modes there is nothing catalog-based on screen, so no pull is made.
        if (!_hqStores && !_hqItems) return;
        if (fetch)
            try { await SiblingSync.PullCatalogAsync(_db); }
            catch (Exception) { }   // 인터넷이 없어도 이 PC의 마지막 목록으로 표를 그립니다
        // The form may have closed while the pull was awaited; drawing into disposed grids is
        // skipped.
        if (IsDisposed) return;
        if (_hqStores) LoadPartners();
        if (_hqItems) LoadProducts();
    }

    // 작업장 판의 📥 가져오기 단추(납품처·품목 탭 공통)
    Button HqImportButton(bool stores)
    {
        var button = Btn("📥 메인 PC 목록에서 가져오기", Color.FromArgb(14, 116, 144));
        new HelpTip().SetToolTip(button, "메인 PC " + (stores ? "납품처" : "품목") + " 중 이 PC에 없는 것을 골라 넣습니다. 넣은 뒤엔 이 작업장 것이라 메인 PC가 바꾸지 않습니다.");
        // The click handler awaits the import on the UI thread, so the grids are redrawn after
        // HqPick finishes.
        button.Click += async (_, _) => await ImportFromHqAsync(stores);
        return button;
    }

    // ─── ① 납품처: 왼쪽(바로장부 매출처) → 오른쪽(라벨출력기 납품처) ───────────
    TabPage StoreTab()
    {
        // In normal mode the left grid shows ledger partner name and phone. In list mode the same
        // two columns hold the catalog name and label text, as LoadPartners fills them.
        _partners.Columns.Add("name", "바로장부 매출처");
        _partners.Columns["name"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        _partners.Columns.Add("phone", "전화");
        _partners.Columns["phone"].Width = 120;
        if (_hqStores)   // 메인 PC 목록 모드에서는 머리글을 바꿈
        {
            _partners.Columns["name"].HeaderText = "메인 PC 목록";
            _partners.Columns["phone"].HeaderText = "라벨 이름";
            _partners.Columns["phone"].Width = 200;
        }
        // RowIndex is -1 for the header row, so only a double-click on a data row sends the
        // current selection.
        _partners.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) SendPartners(); };
        // Each keystroke reloads the left grid from the database or catalog; there is no delay or
        // caching.
        _partnerSearch.TextChanged += (_, _) => LoadPartners();

        // The column called "name" holds LabelStore.Name, which is the short alias; the printed
        // text lives in the "label" column (LabelText).
        _labelStores.Columns.Add(new DataGridViewTextBoxColumn { Name = "name", HeaderText = "✏ 별칭\n화면에 보이는 짧은 이름", Width = 200, ToolTipText = "작업장 화면에만 보이는 짧은 이름 — 주문 입력 단추·장부·달력. 라벨 종이엔 안 찍힙니다.", DefaultCellStyle = { BackColor = AliasBack, Font = new Font("맑은 고딕", 10.5F, FontStyle.Bold) } });
        _labelStores.Columns.Add(new DataGridViewButtonColumn { Name = "copy", HeaderText = "복사", Text = "▶", UseColumnTextForButtonValue = true, Width = 48, FlatStyle = FlatStyle.Flat, ToolTipText = "왼쪽 별칭을 라벨 이름 칸에 복사" });
        _labelStores.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "label", HeaderText = "🏷 라벨 이름\n종이에 찍히는 받는 곳 이름",
            ToolTipText = "라벨 종이에 찍히는 받는 곳 이름 — 받는 사람이 알아보게 자세히(상호·지점·전화).",
            AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, MinimumWidth = 150,
        });
        _labelStores.Columns.Add(new DataGridViewCheckBoxColumn { Name = "active", HeaderText = "사용", Width = 50 });
        // Every committed cell change saves its row. LoadTargets sets _loading, so filling the
        // grid does not trigger saves.
        _labelStores.CellValueChanged += (_, e) => SaveStoreRow(e.RowIndex);
        // CellContentClick fires for the button column; only clicks on the "copy" column of a data
        // row copy the alias.
        _labelStores.CellContentClick += (_, e) =>
        {
            if (e.RowIndex >= 0 && _labelStores.Columns[e.ColumnIndex].Name == "copy") CopyAliasToLabel(e.RowIndex);
        };
        // Without this commit a checkbox toggle stays pending until the cell loses focus, and the
        // "active" change would not be saved until then.
        _labelStores.CurrentCellDirtyStateChanged += (_, _) => CommitCheck(_labelStores);

        var top = new FlowLayoutPanel { Height = 38, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, MinimumSize = new Size(0, 38) };
        top.Controls.Add(_partnerSearch);
        if (_workshop)
        {
            // The import button exists only on a workshop PC. It is hidden while the left grid
            // already lists the catalog, because sending from there does the same job.
            top.Controls.Add(HqStoreImportButton = HqImportButton(stores: true));
            HqStoreImportButton.Visible = !_hqStores;
        }
        var bottom = new FlowLayoutPanel { Height = 38, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, MinimumSize = new Size(0, 38) };
        var up = Btn("▲ 위로", Color.FromArgb(100, 116, 139));
        var down = Btn("▼ 아래로", Color.FromArgb(100, 116, 139));
        var del = Btn("삭제", Color.FromArgb(220, 38, 38));
        // MoveRow passes the table name to ReorderLabel, so the order saved belongs to the store
        // table.
        up.Click += (_, _) => MoveRow(_labelStores, "label_stores", -1);
        down.Click += (_, _) => MoveRow(_labelStores, "label_stores", 1);
        // Deleting removes only label printer rows; the ledger partners are left as they are.
        del.Click += (_, _) => RemoveRows(_labelStores, _db.DeleteLabelStore, "납품처");
        var addStore = Btn("＋ 직접 추가", Color.FromArgb(5, 150, 105));
        addStore.Click += (_, _) => AddManualStore();
        var shorten = Btn("✂ 별칭 짧게", Color.FromArgb(124, 58, 237));
        new HelpTip().SetToolTip(shorten, "고른 납품처(안 고르면 전부)의 별칭을 짧게 — '주식회사 가나식품(터미널점)' → '터미널점'.\n라벨에는 원래 긴 이름이 그대로 찍힙니다.");
        shorten.Click += (_, _) => ShortenStoreNames();
        var fillLabels = Btn("📋 빈 라벨 이름 채우기", Color.FromArgb(14, 116, 144));
        new HelpTip().SetToolTip(fillLabels, "라벨 이름 칸이 빈 줄마다 별칭을 복사해 넣습니다(이미 쓴 칸은 그대로).\n그다음 라벨 이름은 자세히, 별칭은 짧게 고치세요.");
        fillLabels.Click += (_, _) => FillEmptyLabels();
        bottom.Controls.AddRange([addStore, fillLabels, shorten, up, down, del]);
        var send = Btn("넘기기 ▶", Color.FromArgb(37, 99, 235));
        send.Click += (_, _) => SendPartners();
        // TwoSides returns the left title label through out, which is kept so tests can read the
        // title, and places _partnerEmpty above the left grid.
        var tab = new TabPage("① 납품처"); tab.Controls.Add(TwoSides(
            (_hqStores ? "메인 PC 목록" : "바로장부 매출처") + " (여러 개 골라 [넘기기], 두 번 눌러도 됨)", top, _partners,
            "라벨출력기 납품처 — ✏ 별칭(노랑) = 화면에 보이는 짧은 이름(예: 터미널점) · 🏷 라벨 이름 = 종이에 찍히는 받는 곳", bottom, _labelStores, send, out _partnerTitle, _partnerEmpty));
        return tab;
    }

    // 납품처 별칭 자름 규칙 — 회사 꼴(주식회사·(주)·㈜)을 빼고, 괄호 속 지점 이름이 있으면 그것만,
    //  없으면 끝에 붙은 전화번호를 지움(남는 것이 없으면 원래 이름).
    internal static string ShortStoreName(string name)
    {
        // Company forms are removed first, so they never survive into the branch result. Trace for
        // "주식회사 가나식품(터미널점)": the prefix goes, leaving "가나식품(터미널점)".
        var s = (name ?? "").Replace("주식회사", "").Replace("(주)", "").Replace("㈜", "").Trim();
        // This matches only a bracketed part that ends in 점, such as "(터미널점)"; other bracketed
        // text is left alone.
        var branch = Regex.Match(s, @"\(([^)]*점)\)");
        // The captured name must be at least 2 characters after trimming, so a bare "(점)" does not
        // count as a branch and the phone rule runs instead.
        if (branch.Success && branch.Groups[1].Value.Trim().Length >= 2) return branch.Groups[1].Value.Trim();
        // This strips a trailing number shaped as 0, one or two digits, three or four digits and
        // four digits, with optional hyphens inside and any spaces or hyphens before it. Text in
        // the middle of the name is never touched.
        s = Regex.Replace(s, @"[\s\-]*0\d{1,2}-?\d{3,4}-?\d{4}\s*$", "").Trim();
        // If nothing is left, the trimmed original is returned, which may still contain the
        // company form.
        return s.Length > 0 ? s : (name ?? "").Trim();
    }

    // 고른 납품처(또는 전부)의 별칭을 짧게 — 라벨에는 원래 긴 이름이 찍힙니다
    internal int ShortenStoreNames()
    {
        // The selected rows are used; with no selection every row is processed.
        var rows = _labelStores.SelectedRows.Cast<DataGridViewRow>().ToList();
        if (rows.Count == 0) rows = _labelStores.Rows.Cast<DataGridViewRow>().ToList();
        var n = 0;
        foreach (var r in rows)
        {
            if (r.Tag is not LabelStore s) continue;
            var alias = ShortStoreName(s.Name);
            // Names that the rule leaves unchanged are skipped and not counted.
            if (alias == s.Name) continue;
            // Only the alias is shortened. An empty label text receives the old long name, so the
            // printed destination stays in full.
            var updated = s with { Name = alias, LabelText = s.LabelText.Trim().Length > 0 ? s.LabelText : s.Name };
            // n counts only the saves that succeeded; the return value is that count.
            try { _db.SaveLabelStore(updated); n++; }
            catch (LabelDuplicateException) { }   // 짧게 한 별칭이 다른 납품처와 겹치면 안 바꿈
        }
        // The grid is redrawn even when nothing changed, so rows show the stored values.
        LoadTargets();
        // A sync request is made only if at least one alias changed.
        if (n > 0) SiblingSync.RequestSync();
        return n;
    }

    // 별칭을 라벨 이름 칸에 복사하고 그 칸으로 옮김
    internal void CopyAliasToLabel(int row)
    {
        // Out-of-range indices are ignored, so the copy button handler cannot throw on a stale row
        // index.
        if (row < 0 || row >= _labelStores.Rows.Count) return;
        // This commits text still being typed in the alias cell, so the value read next is what
        // the user sees.
        _labelStores.EndEdit();
        var r = _labelStores.Rows[row];
        var alias = Convert.ToString(r.Cells["name"].Value, CultureInfo.InvariantCulture)?.Trim() ?? "";
        if (alias.Length == 0) return;
        // Writing the cell raises CellValueChanged, and SaveStoreRow then stores the new label
        // text at once.
        r.Cells["label"].Value = alias;
        // The cursor moves into the label cell so the user can go on typing a fuller name there.
        _labelStores.CurrentCell = r.Cells["label"];
    }

    // 라벨 이름이 비어 있는 줄마다 별칭을 채움
    internal int FillEmptyLabels()
    {
        // Grid values lag behind an open editor; EndEdit makes the typed text count.
        _labelStores.EndEdit();   // 편집 중 글자도 값으로 확정
        var n = 0;
        foreach (DataGridViewRow r in _labelStores.Rows)
        {
            var label = Convert.ToString(r.Cells["label"].Value, CultureInfo.InvariantCulture)?.Trim() ?? "";
            var alias = Convert.ToString(r.Cells["name"].Value, CultureInfo.InvariantCulture)?.Trim() ?? "";
            // Rows that already have a label, or that have no alias to copy, are left unchanged.
            if (label.Length != 0 || alias.Length == 0) continue;
            // Each write goes through CellValueChanged to SaveStoreRow, so every filled row is
            // saved one at a time.
            r.Cells["label"].Value = alias;
            n++;
        }
        return n;
    }

    // 방금 넣은 줄(별칭)로 비추고 눈앞으로 데려옴(넘기기 직후·추가 버튼 공통)
    void FocusAlias(DataGridView grid, string column, IReadOnlyCollection<long> ids)
    {
        if (ids.Count == 0) return;
        grid.ClearSelection();
        DataGridViewRow? first = null;
        foreach (DataGridViewRow r in grid.Rows)
        {
            // Ids are read from either tag type, so one routine serves both target grids. Rows
            // with other tags give 0.
            var id = r.Tag is LabelStore s ? s.Id : r.Tag is LabelItem i ? i.Id : 0L;
            if (ids.Contains(id))
            {
                r.Selected = true;
                // The first match in grid order becomes the current cell, even if later ids were
                // added first.
                first ??= r;
            }
        }
        if (first != null)
        {
            grid.CurrentCell = first.Cells[column];
            // This scrolls so that two rows above the first match stay visible; Math.Max keeps the
            // index at 0 or above near the top.
            grid.FirstDisplayedScrollingRowIndex = Math.Max(0, first.Index - 2);   // 바로 위 줄도 함께
            grid.Focus();
        }
    }

    void AddManualStore()
    {
        var name = LabelMainForm.Prompt(this, "납품처 직접 추가", "화면·단추에 보일 짧은 이름(별칭)을 넣어 주세요(예: 터미널점).\n라벨 종이에 찍힐 받는 곳 이름은 표의 '🏷 라벨 이름' 칸에 적습니다.", "");
        if (string.IsNullOrWhiteSpace(name)) return;
        // The new store has id 0, partner id 0 and an empty label text. A duplicate alias is
        // rejected by TrySave, and the grid is redrawn only on success.
        if (TrySave(() => _db.SaveLabelStore(new LabelStore(0, name.Trim(), "", 0, true)))) LoadTargets();
    }

    // 왼쪽 표 — 바로장부 매출처 또는 메인 PC 목록(hqStores=true인 상태)에서 채움
    void LoadPartners()
    {
        _partners.Rows.Clear();
        // In list mode the rows come from the main PC catalog and are filtered by the search text
        // against both name and label, ignoring case.
        if (_hqStores)
        {
            var q = _partnerSearch.Text.Trim();
            var choices = SiblingSync.HqStoreChoices(_db);
            foreach (var s in choices.Where(c => q.Length == 0
                || c.Name.Contains(q, StringComparison.OrdinalIgnoreCase)
                || c.Label.Contains(q, StringComparison.OrdinalIgnoreCase)))
            {
                var i = _partners.Rows.Add(s.Name, s.Label);
                // The choice object is kept in Tag; SendPartners picks it back out with OfType.
                _partners.Rows[i].Tag = s;
            }
            // The catalog size, the number of remaining choices and whether a search is active
            // decide which empty note is shown.
            ShowEmpty(_partnerEmpty, SiblingSync.HqCatalogCount(_db, true), choices.Count, q.Length > 0);
            return;
        }
        // In normal mode the search goes to GetPartners, and only active partners are listed.
        foreach (var p in _db.GetPartners(PartnerKind.Store, _partnerSearch.Text.Trim())
            .Where(p => p.IsActive))
        {
            var i = _partners.Rows.Add(p.Name, p.Phone);
            _partners.Rows[i].Tag = p;
        }
    }

    internal int SendPartners()
    {
        if (_hqStores)
        {
            // 메인 PC 목록에서 고른 납품처를 넣고, 새로 생긴 줄을 비춤
            var chosen = _partners.SelectedRows.Cast<DataGridViewRow>().OrderBy(r => r.Index)
                .Select(r => r.Tag).OfType<SiblingSync.HqStoreChoice>().ToList();
            // AddHqStores is not asked for the new ids; instead the ids are compared before and
            // after, which gives exactly the rows it created.
            var before = _db.GetLabelStores(false).Select(s => s.Id).ToHashSet();
            SiblingSync.AddHqStores(_db, chosen);
            var added = _db.GetLabelStores(false).Where(s => !before.Contains(s.Id)).Select(s => s.Id).ToList();
            LoadPartners(); LoadTargets();
            FocusAlias(_labelStores, "name", added);
            return added.Count;
        }
        // In normal mode every left row carries a Partner tag, as set by LoadPartners.
        var sent = _partners.SelectedRows.Cast<DataGridViewRow>().OrderBy(r => r.Index)
            .Select(r => (Partner)r.Tag!).ToList();
        var existing = _db.GetLabelStores(false).ToList();
        var aliasIds = new List<long>();
        foreach (var p in sent)
        {
            // 이미 넘긴 매출처는 건너뜀 — 별칭·라벨 이름은 매출처 이름을 그대로 씁니다
            if (existing.Any(s => s.PartnerId == p.Id || s.Name == p.Name.Trim())) continue;
            // Alias and label text both start as the trimmed partner name; the user can then
            // shorten the alias or extend the label text.
            var store = new LabelStore(0, p.Name.Trim(), p.Name.Trim(), p.Id, true);
            var newId = 0L;
            // A duplicate rejected by TrySave is skipped, and only saves that succeed are counted
            // and focused.
            if (!TrySave(() => newId = _db.SaveLabelStore(store))) continue;
            aliasIds.Add(newId);
            // The unsaved record keeps PartnerId and Name, which is all the check above compares.
            // So two selected partners with the same trimmed name add only one store.
            existing.Add(store);   // 같은 묶음의 뒤 줄도 이미 넘긴 것으로 봄
        }
        LoadTargets();
        FocusAlias(_labelStores, "name", aliasIds);
        return aliasIds.Count;
    }

    void SaveStoreRow(int row)
    {
        // Saving is skipped while loading, for header rows (-1), and for rows without a LabelStore
        // tag.
        if (_loading || row < 0 || _labelStores.Rows[row].Tag is not LabelStore s) return;
        var r = _labelStores.Rows[row];
        var alias = Convert.ToString(r.Cells["name"].Value, CultureInfo.InvariantCulture)?.Trim() ?? "";
        // An empty alias is not saved; the stored row keeps its previous name.
        if (alias.Length == 0) return;
        var label = Convert.ToString(r.Cells["label"].Value, CultureInfo.InvariantCulture)?.Trim() ?? "";
        // Example: a row stored as "가나식품(터미널점)" with no label text, whose alias is edited to
        // "터미널점" while the label cell stays blank. defaulted is then true, and the label becomes
        // "가나식품(터미널점)".
        var defaulted = alias != s.Name && label.Length == 0 && s.LabelText.Trim().Length == 0;
        if (defaulted) label = s.Name;   // 별칭을 바꾸면 빈 라벨 이름에 원래 이름을 넣어 둠
        // The active cell must hold a boxed true; null or false stores the row as inactive.
        var updated = s with { Name = alias, LabelText = label, IsActive = r.Cells["active"].Value is true };
        if (!TrySave(() => _db.SaveLabelStore(updated))) return;
        // After a failed save the Tag is not updated, and TrySave's deferred redraw puts the
        // stored values back.
        r.Tag = updated;   // 다음 저장이 비교하는 지난 값
        // The defaulted label is written back into the cell under _loading, so this write does not
        // start a second save.
        if (defaulted) { _loading = true; try { r.Cells["label"].Value = label; } finally { _loading = false; } }
    }

    // ─── ② 품목 ─────────────────────────────────────────────
    TabPage ItemTab()
    {
        // In normal mode the left grid shows ledger product fields plus the date of the latest
        // trade.
        _products.Columns.Add("code", "코드"); _products.Columns["code"].Width = 78;
        _products.Columns.Add("name", "바로장부 품목");
        _products.Columns["name"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        _products.Columns["name"].MinimumWidth = 110;
        _products.Columns.Add("spec", "규격"); _products.Columns.Add("unit", "단위");
        _products.Columns.Add("origin", "원산지");
        _products.Columns.Add("recent", "최근거래");
        _products.Columns["spec"].Width = 56; _products.Columns["unit"].Width = 44; _products.Columns["origin"].Width = 70;
        // 최근거래는 yy.MM.dd로 가운데 맞춤
        _products.Columns["recent"].Width = 74; _products.Columns["recent"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        _products.Columns["recent"].ToolTipText = "마지막으로 매입·매출한 날(칸 머리를 누르면 최근 순)";
        if (_hqItems)   // 메인 PC 목록 모드에서는 품명·중량·원산지만 보임
        {
            _products.Columns["name"].HeaderText = "메인 PC 목록";
            _products.Columns["spec"].HeaderText = "중량";
            // In list mode only name, weight and origin are filled by LoadProducts, so the other
            // columns are hidden.
            foreach (var n in new[] { "code", "unit", "recent" }) _products.Columns[n].Visible = false;
            _products.Columns["origin"].Width = 160;
        }
        _products.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) SendProducts(); };
        _productSearch.TextChanged += (_, _) => LoadProducts();

        // The code column is filled by LoadTargets from the linked product and cannot be edited.
        _labelItems.Columns.Add(new DataGridViewTextBoxColumn { Name = "code", HeaderText = "코드", Width = 76, ReadOnly = true });
        _labelItems.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "name", HeaderText = "품명(라벨)",
            AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, MinimumWidth = 150,
        });
        _labelItems.Columns.Add(new DataGridViewTextBoxColumn { Name = "alias", HeaderText = "✏ 별칭\n단추에 보이는 이름", Width = 200, ToolTipText = "주문 입력 단추에 보이는 이름 — 넘길 때 품명·중량·원산지로 저절로 채워집니다(고쳐 써도 됨). 라벨 종이엔 품명이 찍힙니다.", DefaultCellStyle = { BackColor = AliasBack, Font = new Font("맑은 고딕", 10.5F, FontStyle.Bold) } });
        _labelItems.Columns.Add(new DataGridViewTextBoxColumn { Name = "spec", HeaderText = "중량", Width = 60 });
        _labelItems.Columns.Add(new DataGridViewTextBoxColumn { Name = "origin", HeaderText = "원산지", Width = 110 });
        // Checked means print; SaveItemRow stores the inverse as NoLabel.
        _labelItems.Columns.Add(new DataGridViewCheckBoxColumn { Name = "print", HeaderText = "라벨인쇄", Width = 66, ToolTipText = "끄면 주문은 작업장으로 넘기되 라벨은 뽑지 않습니다(배추·쥬키니 등) — 라벨 인쇄 목록과 출고 확인에서 빠집니다" });
        _labelItems.Columns.Add(new DataGridViewTextBoxColumn { Name = "stock", HeaderText = "재고/메모", Width = 72 });
        _labelItems.Columns.Add(new DataGridViewCheckBoxColumn { Name = "active", HeaderText = "사용", Width = 50, ToolTipText = "끄면 이 품목을 아예 안 씁니다 — 주문 인식·품목 단추·재고주문판에서 빠집니다" });
        _labelItems.CellValueChanged += (_, e) => SaveItemRow(e.RowIndex);
        // The store grid is fitted here because StoreTab has already added its columns by this
        // point.
        FitHeaders(_labelItems); FitHeaders(_labelStores);
        _labelItems.Columns["print"].ToolTipText += "\n제목을 누르면 전부 끄기 ↔ 전부 켜기";
        _labelItems.ColumnHeaderMouseClick += (_, e) =>
        {
            // A click on the "print" header runs ToggleAllPrint; other headers keep their default
            // behaviour.
            if (e.ColumnIndex >= 0 && _labelItems.Columns[e.ColumnIndex].Name == "print") ToggleAllPrint();
        };
        // As in the store tab, checkbox toggles are committed at once so that the change reaches
        // SaveItemRow.
        _labelItems.CurrentCellDirtyStateChanged += (_, _) => CommitCheck(_labelItems);

        var top = new FlowLayoutPanel { Height = 38, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, MinimumSize = new Size(0, 38) };
        top.Controls.Add(_productSearch);
        if (_workshop)
        {
            top.Controls.Add(HqItemImportButton = HqImportButton(stores: false));
            HqItemImportButton.Visible = !_hqItems;
        }
        // Unlike the store tab, this bottom bar keeps a fixed height of 38.
        var bottom = new FlowLayoutPanel { Height = 38 };
        var add = Btn("＋ 직접 추가", Color.FromArgb(5, 150, 105));
        var up = Btn("▲ 위로", Color.FromArgb(100, 116, 139));
        var down = Btn("▼ 아래로", Color.FromArgb(100, 116, 139));
        var del = Btn("삭제", Color.FromArgb(220, 38, 38));
        add.Click += (_, _) => AddManualItem();
        up.Click += (_, _) => MoveRow(_labelItems, "label_items", -1);
        down.Click += (_, _) => MoveRow(_labelItems, "label_items", 1);
        del.Click += (_, _) => RemoveRows(_labelItems, _db.DeleteLabelItem, "품목");
        bottom.Controls.AddRange([add, up, down, del]);
        var send = Btn("넘기기 ▶", Color.FromArgb(37, 99, 235));
        send.Click += (_, _) => SendProducts();
        // The left title says that origin and weight travel with the item; the out parameter
        // stores the title label for tests.
        var tab = new TabPage("② 품목"); tab.Controls.Add(TwoSides(
            (_hqItems ? "메인 PC 목록 (여러 개 골라 [넘기기], 원산지·중량도 같이 넘어감)" : "바로장부 품목 (원산지·규격도 같이 넘어감)"), top, _products,
            "라벨출력기 품목 — ✏ 별칭(노랑) = 단추에 보이는 이름(예: 짬뽕믹스(야채)5kg 국산) · 라벨 종이엔 품명", bottom, _labelItems, send, out _productTitle, _productEmpty));
        return tab;
    }

    // 왼쪽 품목 표 — 자음만 넣으면 품명·원산지를 초성으로 찾습니다.
    void LoadProducts()
    {
        _products.Rows.Clear();
        var prodQuery = _productSearch.Text.Trim();
        // The query counts as initial consonants only when every character lies between ㄱ (U+3131)
        // and ㅎ (U+314E). For example, a query of ㄱㅇ is then matched against the initials of names
        // rather than as plain text.
        var chosungOnly = prodQuery.Length > 0 && prodQuery.All(c => c >= '\u3131' && c <= '\u314e');
        if (_hqItems)
        {
            var choices = SiblingSync.HqItemChoices(_db);
            // Catalog choices are matched by substring on FullName, ignoring case, or by initials
            // when the query is made only of consonants.
            foreach (var c in choices.Where(c => prodQuery.Length == 0
                || c.FullName.Contains(prodQuery, StringComparison.OrdinalIgnoreCase)
                || (chosungOnly && LabelQuickOrigins.MatchChosung(c.FullName, prodQuery))))
            {
                var i = _products.Rows.Add();
                var row = _products.Rows[i];
                row.Cells["name"].Value = c.Name;
                row.Cells["spec"].Value = c.Spec;
                row.Cells["origin"].Value = c.Origin;
                row.Tag = c;
            }
            ShowEmpty(_productEmpty, SiblingSync.HqCatalogCount(_db, false), choices.Count, prodQuery.Length > 0);
            return;
        }
        // The latest trade dates come back keyed by product id; products without a date are not
        // found in it.
        var recent = _db.AggCachedProductLastDates();
        // An initials query loads every product and filters by name or origin initials; any other
        // query is searched by GetProducts. Only active products are kept, and at most 1000 rows
        // are shown.
        foreach (var p in (chosungOnly
            ? _db.GetProducts(string.Empty).Where(p => p.IsActive && (LabelQuickOrigins.MatchChosung(p.Name, prodQuery) || LabelQuickOrigins.MatchChosung(p.Origin ?? "", prodQuery)))
            : _db.GetProducts(prodQuery).Where(p => p.IsActive)).Take(1000))
        {
            var i = _products.Rows.Add();
            var row = _products.Rows[i];
            row.Cells["code"].Value = p.Code;
            row.Cells["name"].Value = p.Name; row.Cells["spec"].Value = p.Spec; row.Cells["unit"].Value = p.Unit;
            row.Cells["origin"].Value = p.Origin;
            // Dates are shown as yy.MM.dd and sort as text in that order; products with no date
            // get an empty cell.
            row.Cells["recent"].Value = recent.TryGetValue(p.Id, out var d) ? d.ToString("yy.MM.dd", CultureInfo.InvariantCulture) : "";
            // After a failed lookup d is default, so the grey colour is used only for a real date
            // more than 90 days before today.
            if (d != default && d < DateTime.Today.AddDays(-90)) row.Cells["recent"].Style.ForeColor = Color.FromArgb(148, 163, 184);
            row.Tag = p;
        }
    }

    /// <summary>
    /// Both paths return the number of label items added, and both set SendNoticeForTest.
    /// </summary>
    internal int SendProducts() => _hqItems ? SendProductsToHq() : SendProductsToLabel();

    int SendProductsToHq()
    {
        // 메인 PC 목록에서 고른 품목을 넣고, 새로 생긴 줄을 비춤
        var chosen = _products.SelectedRows.Cast<DataGridViewRow>().OrderBy(r => r.Index)
            .Select(r => r.Tag).OfType<SiblingSync.HqItemChoice>().ToList();
        // As with stores, the new ids are found by comparing ids before and after AddHqItems.
        var before = _db.GetLabelItems(false).Select(i => i.Id).ToHashSet();
        SiblingSync.AddHqItems(_db, chosen);
        var added = _db.GetLabelItems(false).Where(i => !before.Contains(i.Id)).Select(i => i.Id).ToList();
        LoadProducts(); LoadTargets();
        FocusAlias(_labelItems, "alias", added);
        SendNoticeForTest = added.Count > 0 ? $"{added.Count}개 품목을 넘겼습니다." : "";
        return added.Count;
    }

    int SendProductsToLabel()
    {
        var sent = _products.SelectedRows.Cast<DataGridViewRow>().OrderBy(r => r.Index).Select(r => (Product)r.Tag!).ToList();
        var added = 0;
        var addedIds = new List<long>();
        var renamed = new List<string>();   // 이름·원산지가 같아 중량을 붙인 품목
        var existing = new List<string>();  // 라벨출력기에 그대로 있던 품목(원산지 칸은 고쳤을 수 있으니 확인해 줌)
        foreach (var p in sent)
        {
            // The list is read again for each product, so renames and additions made earlier in
            // this loop are seen by later checks.
            var items = _db.GetLabelItems(false);   // 사용 안 하는 것까지
            var name = p.Name.Trim();
            var origin = (p.Origin ?? "").Trim();
            var spec = (p.Spec ?? "").Trim();
            // A label item already linked to this product id is reported as existing and left
            // alone.
            var same = items.FirstOrDefault(i => i.ProductId == p.Id);
            if (same is not null) { existing.Add(same.FullName + (same.Spec.Length > 0 ? " " + same.Spec : "")); continue; }
            // A clash is a different label item with the same name and origin; the stored name
            // plus origin must be unique, so one of the two needs a distinguishing mark.
            var clash = items.FirstOrDefault(i => i.Name == name && i.Origin == origin);
            if (clash is not null)
            {
                var pUnit = (p.Unit ?? "").Trim();
                var classUnit = (_db.GetProduct(clash.ProductId)?.Unit ?? "").Trim();
                // 중량이 다르면 중량으로, 아니면 단위로 가른다. 둘 다 같으면 같은 품목으로 보고 그대로 둠.
                var specDiff = clash.Spec != spec && spec.Length > 0;
                var mark = specDiff ? spec : pUnit;                 // 새로 만드는 품목의 이름에 붙이는 구별자
                var classMark = specDiff ? clash.Spec : classUnit;      // 기존 품목에 붙이는 구별자
                // With the same weight and the same unit, or with no unit on the new product, the
                // two count as one item and nothing is added.
                if (!specDiff && (pUnit.Length == 0 || pUnit == classUnit)) { existing.Add(clash.FullName + (clash.Spec.Length > 0 ? " " + clash.Spec : "")); continue; }
                // If the marked name already exists for this origin, the product is reported as
                // existing instead of being added a second time.
                if (items.Any(i => i.Name == name + " " + mark && i.Origin == origin))
                { existing.Add($"{name} {mark}({origin})"); continue; }
                // 기존 품목 이름에도 구별자를 붙임
                var renamedName = clash.Name + " " + classMark;
                // The alias is rebuilt from the new name only when it was blank or still equal to
                // the default alias of the old record; an alias typed by hand is kept.
                var renamedAlias = clash.Alias.Trim().Length == 0 || clash.Alias.Trim() == LabelLogic.DefaultAlias(clash)
                    ? LabelLogic.DefaultAlias(renamedName, clash.Spec, clash.Origin) : clash.Alias;   // 손으로 쓴 별칭은 그대로 둠
                // An existing item whose own mark is empty is not renamed, but the new product
                // still receives its marked name below.
                if (classMark.Length > 0 && TrySave(() => _db.SaveLabelItem(clash with { Name = renamedName, Alias = renamedAlias })))
                    renamed.Add(clash.Name + " " + classMark);
                // The new item is saved under the marked name, and both names appear in the
                // notice.
                name = name + " " + mark;
                renamed.Add(name);
            }
            var newId = 0L;
            // A new item links to the product id, starts active with empty stock text, and gets
            // the default alias made from name, weight and origin.
            if (TrySave(() => newId = _db.SaveLabelItem(new LabelItem(
                0, name, spec, origin, "", p.Id, true,
                Alias: LabelLogic.DefaultAlias(name, spec, origin)))))   // 별칭은 품명+중량+원산지
            { added++; addedIds.Add(newId); }
        }
        LoadTargets();
        FocusAlias(_labelItems, "alias", addedIds);
        // 이름·원산지가 같아 하나로 합쳐질 품목은 라벨출력기 쪽에서만 — 바로장부 품목은 바꾸지 않음
        var notes = new List<string>();
        // The notes are joined with blank lines into one notice.
        if (added > 0) notes.Add($"{added}개 품목을 넘겼습니다.");
        if (renamed.Count > 0) notes.Add("이름·원산지가 같아 이름 뒤에 중량(또는 단위)을 붙였습니다: "
                                         + string.Join(", ", renamed.Distinct()) + "\n(주문 글에 중량 없이 쓰면 둘 중 고르게 됩니다)");
        if (existing.Count > 0) notes.Add("이미 라벨출력기에 있는 품목이라 그대로 두었습니다: "
                                          + string.Join(", ", existing.Distinct()));
        SendNoticeForTest = string.Join("\n\n", notes);
        // Plain additions produce no dialog; one appears only when a rename or an already-existing
        // item needs explaining, and never while suppressed.
        if (notes.Count > 0 && (renamed.Count > 0 || existing.Count > 0) && !SuppressSyncForTest)
            MessageBox.Show(this, SendNoticeForTest, "품목 넘기기");
        return added;
    }

    void AddManualItem()
    {
        var name = LabelMainForm.Prompt(this, "품목 직접 추가", "라벨에 찍을 품명을 넣어 주세요. (원산지·중량은 표에서 바로 고칩니다)", "");
        if (string.IsNullOrWhiteSpace(name)) return;
        // The new item has no weight, origin or product link, so LoadTargets marks its code as
        // added directly.
        if (TrySave(() => _db.SaveLabelItem(new LabelItem(0, name, "", "", "", 0, true)))) LoadTargets();
    }

    void SaveItemRow(int row)
    {
        if (_loading || row < 0 || _labelItems.Rows[row].Tag is not LabelItem item) return;
        var r = _labelItems.Rows[row];
        // Every cell is read as trimmed text, and null becomes "".
        string Cell(string c) => Convert.ToString(r.Cells[c].Value, CultureInfo.InvariantCulture)?.Trim() ?? "";
        // A row whose name is blank is not saved; the stored item keeps its old values.
        if (Cell("name").Length == 0) return;
        // All editable columns are saved together, so a change in any single cell writes the whole
        // row.
        var updated = item with { Name = Cell("name"), Spec = Cell("spec"), Origin = Cell("origin"), Stock = Cell("stock"), IsActive = r.Cells["active"].Value is true, Alias = Cell("alias"), NoLabel = r.Cells["print"].Value is not true };
        if (!TrySave(() => _db.SaveLabelItem(updated))) return;   // 같은 품명+원산지 → 되돌리고 알림
        // RenameItem is given the old and new FullName, so it runs even when only the weight or
        // stock changed and the full name is unchanged.
        LabelBoardPage.RenameItem(_db, item.FullName, updated.FullName);   // 찍힌 이름을 따른 발자국도 따라감
        r.Tag = updated;   // 다음 저장이 비교하는 지난 값
    }

    // 품명+원산지로 못박혔으니(AppDb) 충돌 시 그대로 둡니다 — 되돌려 놓고 왜 막혔는지 알림
    bool TrySave(Action save)
    {
        // Only LabelDuplicateException is caught; any other exception from the save reaches the
        // caller.
        try { save(); return true; }
        catch (LabelDuplicateException ex)
        {
            MessageBox.Show(this, ex.Message + "\n다른 이름(또는 원산지)으로 바꿔 주세요.", "같은 이름",
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            // The redraw is queued with BeginInvoke, so it runs after the cell edit event that
            // triggered the save has finished. Before the handle exists, as during
            // FillEmptyAliases in the constructor, no redraw is queued.
            if (IsHandleCreated) BeginInvoke(LoadTargets);   // 편집 도중 바로 다시 그리지 않음
            return false;
        }
    }

    // CheckBox셀은 커밋해야 값이 들어옵니다
    static void CommitCheck(DataGridView g) { if (g.IsCurrentCellDirty && g.CurrentCell is DataGridViewCheckBoxCell) g.CommitEdit(DataGridViewDataErrorContexts.Commit); }

    // 라벨출력기의 순서 바꾸기 — 선택한 줄을 위·아래로 옮기고 바로 저장.
    void MoveRow(DataGridView g, string table, int dir)
    {
        // The row to move is the current row, not the selection.
        var r = g.CurrentRow;
        if (r is null) return;
        // Every row must carry a LabelStore or LabelItem tag; the full list of ids in display
        // order becomes the new stored order.
        var ids = g.Rows.Cast<DataGridViewRow>().Select(x => x.Tag is LabelStore s ? s.Id : ((LabelItem)x.Tag!).Id).ToList();
        var i = r.Index; var j = i + dir;
        // Moving past either end does nothing; for example, the first row with dir -1 gives j =
        // -1.
        if (j < 0 || j >= ids.Count) return;
        (ids[i], ids[j]) = (ids[j], ids[i]);
        // The whole order is written in one call, and LoadTargets then shows it as stored.
        _db.ReorderLabel(table, ids);
        LoadTargets();
        // The cursor follows the moved row to its new index, so repeated clicks keep moving the
        // same row.
        g.CurrentCell = g.Rows[j].Cells[0];
    }

    void RemoveRows(DataGridView g, Action<long> delete, string what)
    {
        var rows = g.SelectedRows.Cast<DataGridViewRow>().ToList();
        // Without a selected row, the current row is the one deleted.
        if (rows.Count == 0 && g.CurrentRow is not null) rows.Add(g.CurrentRow);
        // The count shown in the question is the number of rows about to be deleted; any answer
        // other than Yes cancels.
        if (rows.Count == 0 || MessageBox.Show(this, $"라벨출력기에서 {what} {rows.Count}개를 뺄까요?\n(바로장부의 거래처·품목은 그대로입니다)", "삭제", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        // Each id is passed to the delete method given by the tab; LoadTargets then redraws both
        // target grids.
        foreach (var r in rows) delete(r.Tag is LabelStore s ? s.Id : ((LabelItem)r.Tag!).Id);
        LoadTargets();
    }

    // 라벨인쇄 체크박스의 열 머리를 누르면 전부 끄기 ↔ 전부 켜기
    internal int ToggleAllPrint()
    {
        // A checkbox clicked just before the header click is committed first, so it counts in the
        // decision below.
        _labelItems.EndEdit();   // 방금 누른 칸의 체크를 먼저 확정
        var items = _labelItems.Rows.Cast<DataGridViewRow>().Where(r => r.Tag is LabelItem).ToList();
        // If any row is unchecked, every row is turned on; only when all are checked are they all
        // turned off. Example: 2 of 3 checked gives one change; 3 of 3 checked gives three.
        var turnOn = items.Any(r => r.Cells["print"].Value is not true);
        var n = 0;
        // Only rows whose value differs from the target are written, so the returned n is the
        // number actually changed.
        foreach (var r in items.Where(r => (r.Cells["print"].Value is true) != turnOn))
        { r.Cells["print"].Value = turnOn; n++; }   // 저장은 값이 바뀐 즉시 일어남(SaveItemRow)
        return n;
    }

    // 열 머리 글씨가 잘리지 않도록 넓혀 줌(채움 열은 그대로)
    static void FitHeaders(DataGridView grid)
    {
        // Wrapping is turned off, so the width measured below is the width needed to show the
        // header text.
        grid.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.False;
        var f = grid.ColumnHeadersDefaultCellStyle.Font ?? grid.Font;
        foreach (DataGridViewColumn c in grid.Columns)
            if (c.AutoSizeMode != DataGridViewAutoSizeColumnMode.Fill && c.HeaderText.Length > 0)
                c.Width = Math.Max(c.Width, TextRenderer.MeasureText(c.HeaderText, f).Width + 22);
    }

    /// <summary>
    /// This setting key is set to "1" once the one-time alias fill has run.
    /// </summary>
    internal const string AliasFillKey = "label.alias_autofill";
    // 별칭이 비어 있는 품목에 기본 별칭(LabelLogic.DefaultAlias — 품명+중량+원산지)을 넣음.
    //  이미 있으면 손대지 않음. 한 번만 함.
    void FillEmptyAliases()
    {
        if (_db.GetSetting(AliasFillKey, "") == "1") return;
        // Only items whose alias is null or blank are changed; a duplicate rejected by TrySave is
        // skipped.
        foreach (var it in _db.GetLabelItems(false).Where(i => (i.Alias ?? "").Trim().Length == 0))
            TrySave(() => _db.SaveLabelItem(it with { Alias = LabelLogic.DefaultAlias(it) }));
        // The marker is saved even if some saves failed, so the fill is never tried again on later
        // openings.
        _db.SaveSetting(AliasFillKey, "1");
    }

    internal static readonly Color AliasBack = Color.FromArgb(254, 249, 195);   // 별칭 칸(노랑)

    // 오른쪽 두 표(라벨출력기 납품처·품목)를 새로 그림
    void LoadTargets()
    {
        // The flag stays set until finally, so even an exception during the fill clears it.
        _loading = true;
        try
        {
        _labelStores.Rows.Clear();
        foreach (var s in _db.GetLabelStores(false))
        {
            var i = _labelStores.Rows.Add();
            var row = _labelStores.Rows[i];
            row.Cells["name"].Value = s.Name;
            row.Cells["label"].Value = s.LabelText;
            row.Cells["active"].Value = s.IsActive;
            row.Tag = s;
        }

        _labelItems.Rows.Clear();
        // All products are indexed by id once, so each label item needs only a dictionary lookup
        // for its code.
        var products = _db.GetProducts("").ToDictionary(p => p.Id);
        foreach (var it in _db.GetLabelItems(false))
        {
            // A product id of 0 or below shows "(직접)"; a found product shows its code, with a
            // marker if it is inactive; a missing product shows a marker that it was deleted from
            // the ledger.
            var code = it.ProductId <= 0 ? "(직접)"
                : products.TryGetValue(it.ProductId, out var p) ? p.Code + (p.IsActive ? "" : " (사용 안 함)") : "(바로장부에서 지움)";
            var i = _labelItems.Rows.Add();
            var row = _labelItems.Rows[i];
            row.Cells["code"].Value = code;
            row.Cells["name"].Value = it.Name;
            row.Cells["alias"].Value = it.Alias;
            row.Cells["spec"].Value = it.Spec; row.Cells["origin"].Value = it.Origin;
            row.Cells["origin"].ToolTipText = it.Origin;
            row.Cells["stock"].Value = it.Stock; row.Cells["active"].Value = it.IsActive;
            row.Cells["print"].Value = !it.NoLabel;
            row.Tag = it;
            // The code turns red only for linked items whose product is inactive or deleted, which
            // are the codes with a bracket; items added directly stay grey.
            _labelItems.Rows[i].Cells["code"].Style.ForeColor = code.Contains('(') && it.ProductId > 0
                ? Color.FromArgb(185, 28, 28) : Color.FromArgb(100, 116, 139);
            // Held items get a red row and a "확인 필요" prefix on the code, and every cell's tooltip
            // gives the hold reason.
            if (it.Held)
            {
                row.DefaultCellStyle.BackColor = Color.FromArgb(254, 226, 226);
                row.Cells["code"].Value = "⚠ 확인 필요 · " + code;
                foreach (DataGridViewCell c in row.Cells) c.ToolTipText = it.HoldReason + "\n원산지·중량을 맞춰 저장하면 인쇄할 수 있습니다.";
            }
        }
        }
        finally { _loading = false; }
    }

    // ─── ③ 라벨 문구 ────────────────────────────────────────
    TabPage TextTab()
    {
        // A two-column form: 130 pixels for captions and the rest for the input boxes.
        var form = new TableLayoutPanel
        {
            Dock = DockStyle.Left, Width = 520, ColumnCount = 2, Padding = new Padding(10),
            AutoScroll = true,
        };
        form.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130));
        form.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Each call adds a caption and then its box, so the two columns pair them row by row.
        void Row(string label, Control box)
        {
            form.Controls.Add(new Label { Text = label, AutoSize = true, Margin = new Padding(0, 8, 0, 0), Font = new Font("맑은 고딕", 10F, FontStyle.Bold) });
            form.Controls.Add(box);
        }
        Row("판매처(왼쪽 아래)", _seller);
        Row("전화번호", _phones);
        Row("처리방법 칸", _process);
        Row("보관방법 칸", _storage);
        Row("반품방법 칸", _return);
        var save = Btn("💾 라벨 문구 저장", Color.FromArgb(37, 99, 235));
        save.Click += (_, _) => { SaveTexts(); MessageBox.Show(this, "저장했습니다. 라벨출력기에서 다음 인쇄부터 바뀝니다.", "라벨 문구"); };
        // Empty labels fill the caption column, so the button and the note sit in the input
        // column.
        form.Controls.Add(new Label());
        form.Controls.Add(save);
        form.Controls.Add(new Label());
        form.Controls.Add(new Label { Text = "판매처를 비우면 바로장부 사업자 정보(상호·주소)를,\n전화번호를 비우면 사업자 전화번호를 씁니다.\n라벨 크기: 100×70mm (글자는 칸에 맞춰 자동으로 줄어듭니다)", AutoSize = true, ForeColor = Color.FromArgb(100, 116, 139), Margin = new Padding(0, 10, 0, 0) });
        // Typing in any wording box redraws the preview at once, except while LoadAll fills the
        // boxes.
        foreach (var t in new[] { _seller, _phones, _process, _storage, _return }) t.TextChanged += (_, _) => { if (!_loading) DrawSample(Preview()); };   // 문구 바뀔 때 보기도 따라 그림

        // 라벨 보기 — 가장 긴 납품처 이름으로 그림
        var preview = new Panel { Dock = DockStyle.Fill, Padding = new Padding(10) };
        _sample.Dock = DockStyle.Top;
        preview.Controls.Add(_sample);
        preview.Controls.Add(new Label { Text = "보기 (가장 긴 납품처 이름으로 그림)", Dock = DockStyle.Top, Height = 26, Font = new Font("맑은 고딕", 10F, FontStyle.Bold) });
        // The preview panel is added before the form, so the form docked at the left takes its
        // width first and the preview fills the rest.
        return new TabPage("③ 라벨 문구") { Controls = { preview, form } };
    }

    // 지금 칸에 적힌 문구(빈 칸은 기본값)
    LabelTexts Preview() => new(
        _seller.Text.Trim().Length > 0 ? _seller.Text.Replace("\r", "") : LabelTexts.DefaultSeller(_db),
        _phones.Text.Trim().Length > 0 ? _phones.Text.Replace("\r", "") : _db.GetSetting("company.phone", ""),
        LabelTexts.Or(_process.Text, "처리방법:비살균제품"),
        LabelTexts.Or(_storage.Text, "보관방법:냉장보관"),
        LabelTexts.Or(_return.Text, "반품방법: 판매처 및 구매처"));

    void SaveTexts()
    {
        // Carriage returns are removed so that multi-line text is stored with \n only; LoadAll
        // turns them back into \r\n.
        _db.SaveSetting("label.seller", _seller.Text.Replace("\r", "").Trim());
        _db.SaveSetting("label.phones", _phones.Text.Replace("\r", "").Trim());
        // Single-line boxes are stored trimmed; an empty value falls back to the defaults in
        // Preview.
        _db.SaveSetting("label.process", _process.Text.Trim());
        _db.SaveSetting("label.storage", _storage.Text.Trim());
        _db.SaveSetting("label.return", _return.Text.Trim());
    }

    internal static Bitmap RenderSample(LabelTexts t, LabelPage p, int pxWidth = 1000)
    {
        // The height is 70% of the width: 1000 px gives 700 px.
        var bmp = new Bitmap(pxWidth, (int)(pxWidth * 70.0f / 100)); // 100×70mm 비율(세로 70mm)
        // 3.937008 inches equal 100 mm, so a 1000 px width gives about 254 dpi and the bitmap is
        // exactly 100 mm wide.
        bmp.SetResolution(pxWidth / 3.937008f, pxWidth / 3.937008f); // GraphicsUnit.Millimeter 기준
        using var g = Graphics.FromImage(bmp);
        g.Clear(Color.White);
        // This scales drawing units to millimetres: 254 dpi / 25.4 = 10 px per mm, so
        // LabelRenderer can draw in label millimetres.
        g.ScaleTransform(g.DpiX / 25.4f, g.DpiY / 25.4f);
        LabelRenderer.Draw(g, p, t, PointF.Empty);
        return bmp;
    }

    void DrawSample(LabelTexts t)
    {
        // 가장 긴 납품처 이름·첫 품목으로, 없으면 고정 값으로 그림
        var store = _db.GetLabelStores(false).Select(s => s.PrintName).OrderByDescending(s => s.Length).FirstOrDefault()
            ?? "샘플상가 중앙역점";
        var item = _db.GetLabelItems(false).FirstOrDefault();
        // The first label item supplies name, origin and weight, with fixed samples otherwise; the
        // date is today's.
        var sample = new LabelPage(item?.Name ?? "깐양파", item?.Origin ?? "중국산",
            DateTime.Today.ToString("yyyy.MM.dd", CultureInfo.InvariantCulture),
            item?.Spec ?? "10kg", store);
        // The old image is disposed only after the new one is shown, so the PictureBox never holds
        // a disposed bitmap.
        var old = _sample.Image;
        _sample.Image = RenderSample(t, sample, 1000);
        old?.Dispose();
    }

    // ─── ④ 라벨출력기 열기 ──────────────────────────────────
    TabPage LaunchTab()
    {
        var box = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(20), WrapContents = false,
        };
        box.Controls.Add(new Label
        {
            Text = "라벨출력기는 이 바로장부와 같은 프로그램·같은 장부를 씁니다.\n• 바탕화면 아이콘을 만들어 두면 작업장 직원은 그 아이콘만 누르면 됩니다.\n• 라벨출력기는 업데이트를 묻지 않습니다. 이 PC의 바로장부를 업데이트하면 라벨출력기도 함께 바뀝니다.\n• 이 PC의 라이선스(사용 기간)를 같이 씁니다.",
            AutoSize = true, Font = new Font("맑은 고딕", 11F), Margin = new Padding(0, 0, 0, 16),
        });
        var icon = Btn("🖥  바탕화면에 '라벨출력기' 아이콘 만들기", Color.FromArgb(5, 150, 105));
        icon.Font = new Font("맑은 고딕", 12F, FontStyle.Bold);
        icon.Height = 48;
        icon.Click += (_, _) =>
        {
            try
            {
                // CreateDesktopShortcut reports the path and whether a shortcut already existed,
                // and the message is chosen by that flag.
                var (path, existed) = LabelMode.CreateDesktopShortcut();
                MessageBox.Show(this,
                    existed ? "바탕화면에 라벨출력기 아이콘이 이미 있습니다(이름을 바꾼 것 포함). 새로 만들지 않았습니다.\n" + Path.GetFileName(path)
                            : "바탕화면에 만들었습니다.\n" + path,
                    "라벨출력기");
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "아이콘을 만들지 못했습니다.\n" + ex.Message, "라벨출력기", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        };
        var now = Btn("🏷  지금 라벨출력기 열기", Color.FromArgb(37, 99, 235));
        now.Font = new Font("맑은 고딕", 12F, FontStyle.Bold);
        now.Height = 48;
        now.Click += (_, _) => LabelMode.LaunchSeparate();

        box.Controls.AddRange([icon, now]);
        // A workshop PC gets a status section only; the main PC branch below adds the push and
        // connection-number buttons.
        if (_workshop)
        {
            box.Controls.Add(new Label { Text = "메인 PC 연결 상태", AutoSize = true, Font = new Font("맑은 고딕", 14F, FontStyle.Bold), Margin = new Padding(0, 24, 0, 4) });
            _syncInfo.Font = new Font("맑은 고딕", 12.5F);
            // The label gets its text without a network call here; entering the tab refreshes it.
            _syncInfo.Text = LaunchTextForTest = WorkshopStatusText(_db);
            box.Controls.Add(_syncInfo);
            var wtab = new TabPage("④ 라벨출력기 열기 · 메인 PC 연결") { Controls = { box } };
            wtab.Enter += (_, _) => { if (!SuppressSyncForTest) _ = ShowSyncStatusAsync(); };
            return wtab;
        }
        // Whether pushing is on is read once; the title, button caption and result message below
        // all use this value.
        var pushOn = SiblingSync.HqPushOn(_db);
        box.Controls.Add(new Label { Text = pushOn ? "작업장 PC로 보내기" : "작업장 PC (메인 PC → 작업장 보내기는 잠시 꺼 둠)", AutoSize = true, Font = new Font("맑은 고딕", 12.5F, FontStyle.Bold), Margin = new Padding(0, 24, 0, 0) });
        box.Controls.Add(_syncInfo);
        var push = Btn(pushOn ? "📤  작업장 PC로 지금 보내기" : "📋  메인 PC 목록 올려 두기 (작업장이 골라 가져감)", Color.FromArgb(124, 58, 237));
        LaunchTextForTest = push.Text;          // 테스트 점검용
        push.Font = new Font("맑은 고딕", 12F, FontStyle.Bold);
        push.Height = 48;
        push.Click += async (_, _) =>
        {
            // The button stays disabled while the push runs, so a second click cannot start
            // another; finally enables it again.
            push.Enabled = false;
            try
            {
                var n = await SiblingSync.PushMasterAsync(_db);
                // With pushing off the push only publishes the lists. With it on, n == 0 means the
                // workshop already had the same content, and otherwise n is the number of changes.
                MessageBox.Show(this, !pushOn
                    ? "메인 PC 납품처·품목 목록을 올려 두었습니다.\n작업장 라벨 설정의 [📥 메인 PC 목록에서 가져오기]에서 골라 넣을 수 있습니다(작업장 것은 바뀌지 않음)."
                    : n == 0
                        ? "작업장에 이미 같은 내용이 있습니다."
                        : $"작업장으로 보냈습니다({n}건 바뀜).\n작업장 라벨출력기가 5분 안에 받습니다.",
                    "작업장 PC로 보내기");
                // After a push the status line is refreshed, so the time of the last pull shown
                // for each workshop is current.
                await ShowSyncStatusAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "보내지 못했습니다.\n" + ex.Message, "작업장 PC로 보내기", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally { push.Enabled = true; }
        };
        box.Controls.Add(push);
        box.Controls.Add(new Label
        {
            Text = "작업장·다른 곳 PC 연결: 그 PC에 바로장부를 설치한 뒤, 여기서 만든 6자리 번호를 그 PC의\n[도움말 > 🔑 라이선스 등록·확인 > 🔗 메인 PC와 연결]에 사업자등록번호와 함께 넣으면 바로 연결됩니다(승인 대기 없음, 24시간·한 번).",
            AutoSize = true, ForeColor = Color.FromArgb(100, 116, 139), Margin = new Padding(0, 18, 0, 6),
        });
        var pin = Btn("🔗  원격지 PC 연결 번호 만들기", Color.FromArgb(5, 150, 105));
        pin.Font = new Font("맑은 고딕", 12F, FontStyle.Bold);
        pin.Height = 48;
        pin.Click += (_, _) =>
        {
            using var dlg = new PinIssueDialog(_db);
            dlg.ShowDialog(this);
            // The status is refreshed without waiting once the dialog closes.
            _ = ShowSyncStatusAsync();   // 작업장 관리 화면에 새 '(대기중)' 이름이 바로 보이도록
        };
        box.Controls.Add(pin);
        var tab = new TabPage("④ 라벨출력기 열기 · 작업장") { Controls = { box } };
        tab.Enter += (_, _) => { if (!SuppressSyncForTest) _ = ShowSyncStatusAsync(); };
        return tab;
    }

    /// <summary>
    /// Grids are loaded first; the wording boxes are then filled under _loading, and the preview is
    /// drawn once at the end.
    /// </summary>
    void LoadAll()
    {
        LoadPartners();
        LoadProducts();
        LoadTargets();
        _loading = true;
        // Stored text uses \n; the multi-line boxes need \r\n to show the line breaks.
        _seller.Text = _db.GetSetting("label.seller", "").Replace("\n", "\r\n");
        _phones.Text = _db.GetSetting("label.phones", "").Replace("\n", "\r\n");
        var t = LabelTexts.Load(_db);
        _process.Text = t.Process; _storage.Text = t.Storage; _return.Text = t.Return;
        _loading = false;
        // An explicit draw is needed because the TextChanged handlers skipped drawing while
        // _loading was set.
        DrawSample(Preview());
    }

    protected override void Dispose(bool disposing)
    {
        // The preview bitmap is created by this form, so it is disposed here along with the form.
        if (disposing) _sample.Image?.Dispose();
        base.Dispose(disposing);
    }

    // ─── 공용 ───────────────────────────────────────────────
    static DataGridView SourceGrid()
    {
        // The base grid comes from LabelMainForm.Grid; only selection and sizes are changed here.
        var g = LabelMainForm.Grid(10.5F);
        g.MultiSelect = true;
        g.RowTemplate.Height = 28;
        g.ColumnHeadersHeight = 32;
        return g;
    }

    static DataGridView TargetGrid()
    {
        var g = LabelMainForm.Grid(10.5F);
        g.ReadOnly = false;
        g.MultiSelect = true;
        // With row-header selection, a click on a row header selects the whole row, and
        // SelectedRows then feeds the shorten, send and delete actions.
        g.SelectionMode = DataGridViewSelectionMode.RowHeaderSelect;
        g.RowHeadersVisible = true;
        g.RowHeadersWidth = 28;
        g.RowTemplate.Height = 30;
        g.ColumnHeadersHeight = 48;
        // Editing starts as soon as a cell is entered, so a single click is enough to type into a
        // target cell.
        g.EditMode = DataGridViewEditMode.EditOnEnter;
        return g;
    }

    static TextBox Multi() => new() { Multiline = true, Width = 360, Height = 70, ScrollBars = ScrollBars.Vertical };

    /// <summary>
    /// Shared style for every action button; each caller passes the background colour.
    /// </summary>
    static Button Btn(string text, Color back) => new()
    {
        Text = text, AutoSize = true, Height = 34, FlatStyle = FlatStyle.Flat, BackColor = back,
        ForeColor = Color.White, Font = new Font("맑은 고딕", 10F, FontStyle.Bold), Cursor = Cursors.Hand,
        Margin = new Padding(4, 2, 0, 2),
    };

    static TableLayoutPanel TwoSides(string leftTitle, Control leftBar, DataGridView left,
        string rightTitle, Control rightBar, DataGridView right, Button send, out Label leftLabel,
        Control? leftNote = null)
    {
        // Three columns: 42% for the source, a fixed 130 px for the send button, and 58% for the
        // target.
        var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, Padding = new Padding(6) };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 42));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 58));
        var mid = new Panel { Dock = DockStyle.Fill };
        // The send button has a fixed size and is placed at a fixed point in the middle column; it
        // does not move when the window is resized.
        send.AutoSize = false; send.Size = new Size(120, 70); send.Location = new Point(4, 200);
        mid.Controls.Add(send);
        grid.Controls.Add(SidePanel(leftTitle, leftBar, left, leftNote, out leftLabel), 0, 0);
        grid.Controls.Add(mid, 1, 0);
        // The right side gets no empty note, and its title label is discarded.
        grid.Controls.Add(SidePanel(rightTitle, rightBar, right, null, out _), 2, 0);
        return grid;
    }

    // 제목·도구줄·(안내)·표를 한 칸에 쌓은 패널
    internal static Panel SidePanel(string title, Control bar, DataGridView grid, Control? note, out Label head)
    {
        // The controls are added from grid to title. Docked controls added later are laid out
        // first, so the title ends up on top, then the toolbar, then the note, and the Fill grid
        // takes the rest.
        var wrap = new Panel { Dock = DockStyle.Fill };
        grid.Dock = DockStyle.Fill;
        bar.Dock = DockStyle.Top;
        wrap.Controls.Add(grid);
        if (note is not null) wrap.Controls.Add(note);   // 안내는 도구줄 아래, 표 위에
        wrap.Controls.Add(bar);
        wrap.Controls.Add(head = new Label
        {
            Text = title, Dock = DockStyle.Top, Height = 28,
            Font = new Font("맑은 고딕", 11F, FontStyle.Bold),
        });
        return wrap;
    }
}
