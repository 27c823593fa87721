/*
 * Tracks how much of a customer order was actually shipped and runs the right-hand "received
 * orders" tree of pending inbox scans. RememberBackorder snapshots the grid's ordered lines; after
 * saving, OfferBackorder compares them with the live grid quantities and, once confirmed, stores
 * the shortfall as a new customer order due the next day. RefreshInboxCount queries the pending
 * scans, updates the inbox and orders buttons and rebuilds the tree, which groups recent scans by
 * declared partner name. Clicking a tree node clears the current table and opens one scan, or
 * merges several scans for the same partner into one order.
 */
using System.Drawing;
using System.Text;
using Microsoft.Data.Sqlite;
using System.Windows.Forms;

namespace JalvaTec
{
    internal sealed partial class OrderInputPage : UserControl, IPageActivated
    {
        /// <summary>
        /// Snapshot set by RememberBackorder and consumed by OfferBackorder, which reads and nulls
        /// it; null means no order is being tracked.
        /// </summary>
        private OrderInputPage.BackorderState? _backorder;
        /// <summary>
        /// When set, OfferBackorder passes it the prompt text instead of showing a MessageBox, and
        /// its return value decides whether the remainder is saved.
        /// </summary>
        internal static Func<string, bool>? BackorderAnswerForTest;
        private const double FuzzyCutoff = 0.75;
        private readonly AppDb _db;
        private readonly Action<string> _openPage;
        private readonly MarginPricingService _pricing ;
        private RecommendParts _recommendParts;
        private readonly DateTimePicker _date;
        private readonly TextBox _selectedStore;
        private readonly TextBox _search;
        private readonly FlowLayoutPanel _matchRow;
        private readonly Label _matchHint;
        private readonly OrderPasteBox _orderText;

        // 오른쪽 위 원본 사진 뷰어.
        private readonly ScanImageViewer _saleViewer;
        private Panel? _saleImageTop;         // 이미지+위 도구줄 상자
        private Panel? _saleEditorWrap;       // 매출 본문
        private TableLayoutPanel? _bottomBar; // 아래 정보 줄 — 폭에 맞춰 접힘
        private int _saleImageWanted; // 1 = 사진 영역 표시 0 = 숨김
        private Splitter? _saleSplitter;
        private ScanZoomForm? _saleZoomPopup; // 사진 카드에서 연 확대 창
        private string? _saleImagePath;   // 지금 올라간 사진
        private readonly DataGridView _parsed;
        private readonly Label _totalLabel;
        private RecentPricePanel _recent;
        private readonly DataGridView _recentEntries;
        private readonly DataGridView _entryDetail;
        private List<Partner> _stores = new();
        private long _selectedStoreId;
        private readonly List<PastedReceiptSplitter.Sheet> _pendingSheets = new();
        private readonly List<AutoScanItem> _sheetScans = new(); // 여러 장 붙여넣기 — 장과 수신함 항목의 연결
        // 병합된 수신함 항목.
        private readonly List<AutoScanItem> _mergedScans = new();
        private readonly Label _busyLabel;
        private FlowLayoutPanel? _actionButtons;
        private bool _scanBusy;
        private (bool Text, bool Grid) _busyHidden;
        private readonly ToolTip _warnTip;
        private int _sheetIndex;
        private readonly Label _sheetBanner;
        private readonly HashSet<DataGridViewRow> _editedRows = new();
        // 직접 가격을 적은 행 — 단가를 자동 값으로 덮어쓰지 않는다.
        private readonly HashSet<DataGridViewRow> _manualPriceRows = new();
        // 사진에서 인식된 행: 사용자가 제품 열에서 다른 제품을 직접 골랐는지.
        private readonly HashSet<DataGridViewRow> _userPickedRows = new();
        // 이름만 고친 행 → 원래 제품.
        private readonly Dictionary<DataGridViewRow, Product> _renamedFromProduct = new();
        // 행별로 마지막에 고친 규격/수량 칸.
        private readonly Dictionary<DataGridViewRow, string> _lastEditedVariantField = new();
        // 제품 그룹 배지.
        private Dictionary<long, ProductGroupBadgeInfo> _groupBadges = new();
        private readonly ToolTip _pricingToolTip;
        private CornerColumn? _corner;
        private readonly Dictionary<long, string> _lastCorner = new();
        private readonly CornerOrderSelector _cornerSelector = new();
        private readonly Dictionary<DataGridViewRow, string> _cornerHints = new();
        // 표 우클릭 때 대상 행들.
        private List<DataGridViewRow> _contextRows = new();
        private EntryStockColumn _stock = EntryStockColumn.Hidden;
        private readonly EntryDateMemo _dateMemo = new();
        /// <summary>
        /// In the code here, suppressing means going ahead when opening or trashing a scan, but
        /// declining in OfferBackorder unless BackorderAnswerForTest is set; the success toast is
        /// skipped too.
        /// </summary>
        internal static bool SuppressPromptsForTest; // 시험 중 확인창 끄기
        private readonly Dictionary<DataGridViewRow, int> _pasteBatch = new(); // 붙여넣기 건별 행 추적
        private int _pasteBatchSeq;
        private readonly HashSet<DataGridViewRow> _dupRows = new();
        // 저장 직전 중복 검사 결과 문구.
        private string? _dupNoticeText;
        private string? _newNoticeText;
        private readonly Label _newWarn;
        private FlowLayoutPanel? _legend;
        private Button? _draftButton;
        private Button? _saveButton;
        private readonly Label _dupWarn;
        private List<ItemSuggest.Cand>? _itemCands;
        private Dictionary<long, Product>? _productById;
        private GridItemAutoComplete? _itemAutoComplete;
        private SplitContainer? _rootSplit;
        private bool _splitReady;
        internal const int RootMin1 = 440; // 입력 영역(위쪽 패널) 최소 높이
        internal const int RootMin2 = 150; // 매출 영역(아래쪽 패널) 최소 높이
        private Button? _inboxScanButton;
        private readonly TreeView _scanTree;
        private StandardIconGroupBox? _scanBox;
        private Control? _scanHost;
        private bool _buildingScanTree;
        /// <summary>
        /// Logical pixels; BuildScanTree scales this with LogicalToDeviceUnits so the panel keeps
        /// its size at other DPI settings.
        /// </summary>
        internal const int ScanTreeWidth = 190;

        // [📬 받은 주문] 단추 — 고객 주문함 대기 건수 표시.
        private Button? _ordersButton;
        internal Task? LastAppendMoreForTest;
        internal const int RecentPurchaseDays = 1095;
        private List<Product>? _productsCache;
        private Dictionary<long, DateTime>? _lastPurchaseCache;
        private Dictionary<long, DateTime>? _groupPurchaseCache;
        private bool _itemCandsDirty;
        // 제품·거래처별 기준 단가 조회 메모.
        private Dictionary<(long ProductId, long PartnerId, string Key), decimal?>? _priceMemo;
        private long _priceMemoVersion;
        private int _priceMemoDepth;
        // 우측 목록 접기/펼치기.
        private bool _orderListShown;
        private Button? _orderListButton;
        // 도구 줄 펼침 고정 설정 키.
        internal const string ToolsPinKey = "more.orderinput.tools";
        private Button? _toolsButton;
        private ContextMenuStrip? _parsedMenu;
        private ToolStripMenuItem? _cornerChangeMenu;
        private string? _newStoreName; // 방금 만든 거래처 이름
        internal Func<string, DialogResult>? PasteChoiceForTest; // 시험 주입 — null이면 실제 대화창
        internal Func<bool>? ResetChoiceForTest;
        internal Func<string, DialogResult>? PurchaseGuardForTest;
        internal string? OpenedPageForTest;
        internal static Func<string, bool>? BaroOrderConfirmForTest; // 시험 주입
        internal Func<IReadOnlyList<string>, bool>? AddCornersAnswerForTest;
        private string? _deliveryDateNote; // 납품일 안내 문구
        private string? _unknownCornerNote;
        // 한 번에 붙일 수 있는 주문서 장수 한도.
        internal const int MaxScanPages = 10;
        private bool _appendOnTop;
        internal bool AppendOnTopForTest;
        internal Func<IReadOnlyList<string>, int>? AppendPickForTest; // 시험 주입
        /// <summary>
        /// The inbox scan now loaded in the table. The tree marks it, a click on it is ignored, and
        /// trashing it also clears the table.
        /// </summary>
        private AutoScanItem? _currentInboxScan;
        private bool _offlineMockScan;
        internal const string OfflineMockNotice = "⚠ 오프라인 모의 결과입니다 — 실제 주문서 내용이 아닙니다";
        internal Func<IReadOnlyList<AutoScanItem>, (AutoScanItem Scan, InboxScanPickDialog.PickMode Mode)>? InboxPickForTest;
        private bool _saleTableBig;
        private bool _saleHasImage;
        private Button? _tableBigButton;
        // 매출 쪽 아이콘 단추 공통 글꼴.
        private static Font? _saleIconFont;
        // 붙여넣기 전 RawReceiptTextGuard 판정(시험 확인용).
        internal RawReceiptTextGuard.Verdict? LastRawReceiptVerdictForTest;
        // 표를 채우는 동안 값 변경 반응을 잠근다.
        private bool _fillingParsed;
        internal Func<bool>? AppendDraftAnswerForTest; // 시험 주입
        internal bool? NextScanAnswerForTest; // 시험 주입 — null이면 대화창
        private bool _fromCustomerOrder; // 고객 주문함에서 넘어온 주문서
        private long _handoffOrderId; // 그 고객 주문 번호
        private GeminiScanResult? _poSaleSource; // 발주서에서 넘어온 주문서
        internal Func<string, bool>? PoLearnConfirmForTest; // 시험 주입 — 단가 학습 확인

        /// <summary>
        /// Keeps the DataGridViewRow objects themselves, so later edits to a row's Qty show up as
        /// the shipped amount. Rows with a blank name or a quantity of zero or less are left out.
        /// </summary>
        private void RememberBackorder(long orderId, long storeId)
        {
            var lines = _parsed.Rows.Cast<DataGridViewRow>()
                .Where(r => !r.IsNewRow && (Convert.ToString(r.Cells["Name"].Value) ?? "").Trim().Length > 0 && UiHelpers.DecimalFrom(r.Cells["Qty"].Value) > 0)
                .Select(r => new OrderInputPage.BackorderLine(r, (Convert.ToString(r.Cells["Name"].Value) ?? "").Trim(),
                    (Convert.ToString(r.Cells["Spec"].Value) ?? "").Trim(), (Convert.ToString(r.Cells["Unit"].Value) ?? "").Trim(), UiHelpers.DecimalFrom(r.Cells["Qty"].Value)))
                .ToList();
            // With no qualifying rows nothing is tracked, so an empty order never produces a
            // backorder prompt.
            _backorder = lines.Count > 0 ? new OrderInputPage.BackorderState(orderId, storeId, lines) : null;
        }

        // 지금 표의 수량 기준 남은 양 — 주문보다 못 보낸 품목만.
        internal List<OrderInputPage.Remainder> BackorderRemainders()
        {
            // Reads the field once; the overload below swaps it temporarily.
            var state = _backorder;
            if (state is null)
            {
                return new List<OrderInputPage.Remainder>();
            }
            var result = new List<OrderInputPage.Remainder>();
            foreach (var line in state.Lines)
            {
                // A row deleted from the grid, or the new-row placeholder, counts as shipped 0, so
                // its whole ordered quantity stays outstanding.
                var live = line.Row.DataGridView == _parsed && !line.Row.IsNewRow;
                // Negative grid quantities are treated as 0. Example: ordered 10 with the grid now
                // at 6 gives shipped 6 and the row is listed; with the grid at 12 the row is not
                // listed.
                var shipped = live ? Math.Max(0m, UiHelpers.DecimalFrom(line.Row.Cells["Qty"].Value)) : 0m;
                if (shipped < line.Ordered)
                {
                    var liveName = live ? (Convert.ToString(line.Row.Cells["Name"].Value) ?? "").Trim() : "";
                    // Uses the row's current name if it is non-blank, otherwise the snapshot name.
                    // Spec, unit and ordered quantity always come from the snapshot.
                    result.Add(new OrderInputPage.Remainder(liveName.Length > 0 ? liveName : line.Name, line.Spec, line.Unit, line.Ordered, shipped));
                }
            }
            return result;
        }

        // 저장 뒤: 덜 보낸 품목이 있으면 확인을 받아 고객 주문함에 미출고 주문으로 남긴다.

        private void OfferBackorder(long storeId, string storeName)
        {
            // The field is cleared before any check, so each remembered order is offered at most
            // once, even when this returns early.
            var state = _backorder;
            _backorder = null;
            // A save for a different store than the one remembered makes no offer, and the
            // snapshot is still dropped.
            if (state is null || state.StoreId != storeId)
            {
                return;
            }
            // Computes against the taken snapshot because the field has already been nulled.
            var remainders = BackorderRemainders(state);
            if (remainders.Count == 0)
            {
                return;
            }
            // The message shows at most 12 lines plus a count of the rest. Example: 15 remainders
            // give 12 lines and "외 3품목". The spec is added only when the name does not already
            // contain it (ordinal match).
            var list = string.Join("\n", remainders.Take(12).Select(r => $" · {r.Name}{(r.Spec.Length > 0 && !r.Name.Contains(r.Spec, StringComparison.Ordinal) ? " " + r.Spec : "")}: 주문 {FormatQty(r.Ordered)} → 보냄 {FormatQty(r.Shipped)} (남음 {FormatQty(r.Left)}{r.Unit})"))
                + (remainders.Count > 12 ? $"\n · 외 {remainders.Count - 12}품목" : "");
            // The new order's due date is the entry date plus one day, the same value used in the
            // saved order and in the toast.
            var message = $"{storeName} 주문보다 덜 보낸 품목이 있습니다.\n\n{list}\n\n남은 수량을 고객 주문함에 '📦 미출고' 주문(받을 날 {_date.Value.Date.AddDays(1):M/d})으로 남길까요?\n(다음에 더블클릭하면 그대로 매출 입력으로 넘어갑니다. [아니요] = 남기지 않음)";
            LastBackorderPromptForTest = message; // 시험 확인용
            // Precedence: the test hook if set, then "no" while prompts are suppressed, otherwise
            // the user's Yes/No.
            var remain = BackorderAnswerForTest is { } answerForTest ? answerForTest(message) : !SuppressPromptsForTest && MessageBox.Show(this, message, "미출고 남기기", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
            if (!remain)
            {
                return;
            }
            // Unlike the prompt, the saved body lists every remainder as "title (left)", followed
            // by a note line with the entry date and the original order id.
            var sb = new StringBuilder();
            foreach (var r in remainders)
            {
                var title = r.Spec.Length > 0 && !r.Name.Contains(r.Spec, StringComparison.Ordinal) ? r.Name + " " + r.Spec : r.Name;
                sb.Append(title).Append(" (").Append(FormatQty(r.Left)).Append(")").Append('\n');
            }
            sb.Append($"※ 미출고 잔량 — {_date.Value.Date:M/d} 납품 때 못 보낸 것(고객 주문함 {state.OrderId}번 주문)");
            // The returned id is written into the activity log so the new backorder can be traced
            // to the original order.
            var backOrderId = _db.SaveCustomerOrder(storeId, storeName, _date.Value.Date.AddDays(1), "📦 미출고", "", sb.ToString());
            _db.LogActivity("매출", "미출고 남김", $"{storeName} {remainders.Count}품목 미출고(고객 주문함 {backOrderId}번, 원 주문 {state.OrderId}번)", "customer_order", backOrderId);
            if (!SuppressPromptsForTest)
            {
                UiHelpers.ShowToast(this, $"📦 {storeName} 미출고 {remainders.Count}품목을 고객 주문함에 남겼습니다(받을 날 {_date.Value.Date.AddDays(1):M/d}).", UiHelpers.SaleColor, 6000);
            }
        }

        // 주어진 상태 기준으로 남은 양을 구한다.
        private List<OrderInputPage.Remainder> BackorderRemainders(OrderInputPage.BackorderState state)
        {
            // Temporarily points the field at the given state so the parameterless overload
            // computes from it. The finally block restores the previous value even if reading the
            // grid throws.
            var saved = _backorder;
            _backorder = state;
            try { return BackorderRemainders(); }
            finally { _backorder = saved; }
        }

        internal bool BackorderRememberedForTest => _backorder is not null;

        // 수신사진 단추의 대기 건수를 고치고 받은 주문 목록도 다시 그린다.
        private void RefreshInboxCount()
        {
            // The button does not exist until the page is built; before that there is nothing to
            // update.
            if (_inboxScanButton == null)
            {
                return;
            }
            int pending;
            // On any failure the button text stays as it was, and the orders count and tree are
            // not refreshed either.
            try
            {
                pending = PendingInboxScans(_db).Count;
            }
            catch (Exception)
            {
                return; // 받은 사진함 손상/없음 — 목록·주문서는 멀쩡하도록
            }
            _inboxScanButton.Text = pending > 0 ? $"📲 수신사진 ({pending})" : "📲 수신사진";
            RefreshOrdersCount();
            RefreshScanTree();
        }

        // 오른쪽 받은 주문 목록 — 대기 건을 거래처별로 묶는다. 클릭 = 열기, 오른쪽 클릭 = 메뉴.
        private Control BuildScanTree()
        {
            // Starts hidden; RefreshScanTree shows it once recent scans exist and the host is wide
            // enough.
            _scanBox = new StandardIconGroupBox
            {
                Text = "받은 주문",
                Dock = DockStyle.Right,
                Width = this.LogicalToDeviceUnits(ScanTreeWidth),
                Font = new Font("맑은 고딕", 9.5f, FontStyle.Bold),
                Padding = new Padding(4),
                Visible = false // 대기 건이 있을 때만 보인다(RefreshScanTree)
            }; _scanBox.Controls.Add(_scanTree);
            // Rebuilding the nodes can raise clicks or selection changes; the _buildingScanTree
            // flag makes these no-ops.
            _scanTree.NodeMouseClick += async (_, e) =>
            {
                if (_buildingScanTree)
                {
                    return;
                }
                // A group node's children carry the scans in Tag. With more than one, any mouse
                // button offers only the merge menu.
                var all = e.Node.Nodes.Cast<TreeNode>().Select(n => n.Tag).OfType<AutoScanItem>().ToList();
                if (all.Count > 1)
                {
                    _scanTree.SelectedNode = e.Node;
                    var merge = new ContextMenuStrip();
                    merge.Items.Add($"주문 {all.Count}건 모두 합쳐 열기", null, async (_, _) => await OpenAllFromTreeAsync(all));
                    merge.Show(_scanTree, e.Location);
                    return;
                }
                // A leaf carries its own scan. A group with a single child resolves to that child.
                // Nodes without a scan, such as the "older" note, do nothing.
                var scan = e.Node.Tag as AutoScanItem ?? (all.Count == 1 ? all[0] : null);
                if (scan is null)
                {
                    return;
                }
                _scanTree.SelectedNode = e.Node;
                if (e.Button == MouseButtons.Right)
                {
                    var menu = new ContextMenuStrip();
                    menu.Items.Add("이 주문 열기", null, async (_, _) => await OpenScanFromTreeAsync(scan));
                    var group = e.Node.Parent;
                    // The merge entry appears only when the clicked scan's partner group has more
                    // than one order.
                    if (group is not null && group.Nodes.Count > 1)
                    {
                        var siblings = group.Nodes.Cast<TreeNode>().Select(n => n.Tag).OfType<AutoScanItem>().ToList();
                        menu.Items.Add($"이 거래처 주문 {siblings.Count}건 모두 합쳐 열기", null, async (_, _) => await OpenAllFromTreeAsync(siblings));
                    }
                    menu.Items.Add("휴지통으로", null, (_, _) => TrashScanFromTree(scan));
                    menu.Show(_scanTree, e.Location);
                    return;
                }
                // Left click opens the scan directly, with no menu.
                await OpenScanFromTreeAsync(scan);
            };
            return _scanBox;
        }

        // 최근 며칠(ProvisionalOrders.Days) 것만 거래처별로 보여 주고, 오래된 건수는 맨 아래에 적는다.
        private void RefreshScanTree()
        {
            if (_scanBox == null)
            {
                return;
            }
            List<AutoScanItem> recent;
            var older = 0;
            try
            {
                // Recency is judged on CreatedAt, falling back to ScanDate, against the configured
                // number of days. Everything else is only counted in "older".
                var days = ProvisionalOrders.Days(_db);
                var pending = PendingInboxScans(_db);
                recent = pending.Where(x => ProvisionalOrders.IsRecent(x.CreatedAt ?? x.ScanDate, days)).ToList();
                older = pending.Count - recent.Count;
            }
            catch (Exception ex) when (ex is SqliteException || ex is InvalidOperationException)
            {
                return;
            }
            // The flag and BeginUpdate stay on for the whole rebuild; the finally block releases
            // both even if a node fails to build.
            _buildingScanTree = true;
            _scanTree.BeginUpdate();
            try
            {
                _scanTree.Nodes.Clear();
                // 0 when nothing is loaded, so no node gets the ◀ marker.
                var currentId = _currentInboxScan?.Id ?? 0L;
                TreeNode? currentNode = null;
                // Groups are keyed by the declared partner name and sorted by current-culture
                // string order; the key text is also the group node's label.
                foreach (var group in recent.GroupBy(x => ProvisionalOrders.DeclaredName(x)).OrderBy(g => g.Key, StringComparer.CurrentCulture))
                {
                    var count = group.Count();
                    var groupNode = new TreeNode($"{group.Key} ({count})")
                    {
                        ForeColor = ScanPending,
                        ToolTipText = count > 1 ? "눌러서 [주문 모두 합쳐 열기]" : ""
                    };
                    // Within a group, scans are shown in id order, and the loaded one gets a
                    // distinct font, a ◀ suffix and the selection.
                    foreach (var scan in group.OrderBy(x => x.Id))
                    {
                        var received = scan.CreatedAt ?? scan.ScanDate;
                        var node = new TreeNode($"{received:M'/'d HH:mm} {ProvisionalOrders.SourceOf(scan)}") { Tag = scan };
                        if (scan.Id == currentId)
                        {
                            node.NodeFont = ScanCurrentFont;
                            node.Text += " ◀";
                            currentNode = node;
                        }
                        groupNode.Nodes.Add(node);
                    }
                    _scanTree.Nodes.Add(groupNode);
                }
                // This note node has no Tag and no children, so clicks ignore it and
                // RefreshScanTreeVisibility does not count it.
                if (older > 0)
                {
                    _scanTree.Nodes.Add(new TreeNode($"(오래된 {older}건은 수신함에)") { ForeColor = UiTheme.TextFaint });
                }
                _scanTree.ExpandAll();
                if (currentNode != null)
                {
                    _scanTree.SelectedNode = currentNode;
                }
                _scanBox.Text = $"받은 주문 ({recent.Count})";
                // Hidden when there are no recent scans, or when the host is narrower than 690
                // logical pixels, so the tree never squeezes the main editor.
                _scanBox.Visible = recent.Count > 0 && (_scanHost == null || _scanHost.Width >= this.LogicalToDeviceUnits(690));
            }
            finally
            {
                _scanTree.EndUpdate();
                _buildingScanTree = false;
            }
        }

        private void RefreshScanTreeVisibility()
        {
            if (_scanBox == null || _scanHost == null)
            {
                return;
            }
            // Re-checks visibility from the existing nodes without a database query, for example
            // after a resize. Only group nodes with children count.
            var hasScans = _scanTree.Nodes.Cast<TreeNode>().Any(n => n.Nodes.Count > 0);
            _scanBox.Visible = hasScans && _scanHost.Width >= this.LogicalToDeviceUnits(690);
        }

        private async Task OpenScanFromTreeAsync(AutoScanItem scan)
        {
            // A click on the scan that is already open, or during a scan, does nothing.
            if (_scanBusy || scan.Id == (_currentInboxScan?.Id ?? 0L))
            {
                return;
            }
            // Asks only when the table has filled rows. On "no", the tree is rebuilt so the
            // selection returns to the ◀ node.
            if (FilledRowCount() > 0 && !SuppressPromptsForTest
                && MessageBox.Show(this, "지금 표에 있는 내용을 지우고 선택한 주문을 엽니다.\n(지금 내용은 저장되지 않습니다. 받은 주문은 목록에 그대로 남습니다.)", "받은 주문 열기", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                RefreshScanTree();
                return;
            }
            // Table, store choice, search box and match row are all reset before the scan loads,
            // so nothing from the previous order carries over.
            ClearOrder();
            ClearStoreSelection();
            _search.Clear();
            ShowMatches(new List<Partner>(), null, false);
            await OpenInboxScanAsync(scan);
            RefreshScanTree();
        }

        private async Task OpenAllFromTreeAsync(List<AutoScanItem> scans)
        {
            // Sorted by id, the first scan is opened as the base and the others are appended to
            // it.
            var list = scans.OrderBy(x => x.Id).ToList();
            if (list.Count == 0 || _scanBusy)
            {
                return;
            }
            // On "no" the tree is not rebuilt here, unlike the single-open path.
            if (FilledRowCount() > 0 && !SuppressPromptsForTest
                && MessageBox.Show(this, $"지금 표에 있는 내용을 지우고 이 거래처 주문 {list.Count}건을 합쳐 엽니다.\n(지금 내용은 저장되지 않습니다)", "주문 합쳐 열기", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }
            ClearOrder();
            ClearStoreSelection();
            _search.Clear();
            ShowMatches(new List<Partner>(), null, false);
            await OpenInboxScanAsync(list[0]);
            // Appends only if the base scan actually became the current scan; if opening failed or
            // was cancelled, the rest are not merged into an unrelated table.
            if (_currentInboxScan?.Id == list[0].Id)
            {
                await AppendMoreScansAsync(list.Skip(1).ToList());
            }
            RefreshScanTree();
        }

        internal Task OpenAllFromTreeForTest(List<AutoScanItem> scans) => OpenAllFromTreeAsync(scans);

        private void TrashScanFromTree(AutoScanItem scan)
        {
            if (!SuppressPromptsForTest
                && MessageBox.Show(this, scan.PartnerName + " 주문을 휴지통으로 보낼까요?\n\n· 매출 원장에는 영향이 없습니다.\n· 30일 안에 [휴지통]에서 복원할 수 있습니다.", "휴지통으로", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }
            // If the trashed scan is the one on screen, the table and store selection are cleared
            // so the order can't be saved against a trashed scan.
            _db.TrashAutoScanItems([scan]);
            if (_currentInboxScan?.Id == scan.Id)
            {
                _currentInboxScan = null;
                ClearOrder();
                ClearStoreSelection();
            }
            // Also refreshes the orders count and rebuilds the tree, so the trashed scan
            // disappears from both.
            RefreshInboxCount();
        }

        internal TreeView ScanTreeForTest => _scanTree;
        internal bool ScanBoxVisibleForTest => _scanBox?.Visible ?? false;
        internal Task OpenScanFromTreeForTest(AutoScanItem scan) => OpenScanFromTreeAsync(scan); // 시험용
        internal void TrashScanFromTreeForTest(AutoScanItem scan) => TrashScanFromTree(scan); // 시험용

        // [📬 받은 주문] 단추에 대기 건수를 표시.
        private void RefreshOrdersCount()
        {
            // Same pattern as RefreshInboxCount: the button may not exist yet.
            if (_ordersButton == null)
            {
                return;
            }
            int waiting;
            // If the customer order inbox can't be read, the button text, colour and
            // WaitingOrdersForTest keep their previous values.
            try
            {
                waiting = CustomerOrderInboxPage.Waiting(_db).Count;
            }
            catch (Exception)
            {
                return; // 고객 주문함 손상/없음 — 수신사진 쪽은 멀쩡하도록
            }
            _ordersButton.Text = waiting > 0 ? $"📬 받은 주문 ({waiting})" : "📬 받은 주문";
            // The button is highlighted in the danger colour only while orders are waiting.
            _ordersButton.ForeColor = waiting > 0 ? UiTheme.DangerDark    : UiTheme.TextStrong;
            WaitingOrdersForTest = waiting; // 시험용
        }

        /// <summary>
        /// Stays 0 until RefreshOrdersCount succeeds at least once.
        /// </summary>
        internal int WaitingOrdersForTest { get; private set; } // RefreshOrdersCount가 채운다
    }
}
