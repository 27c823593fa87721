using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace JalvaTec
{
    // 매입전표 — 한 건의 전표(여러 품목). 하이브리드 스캔(Gemini Vision 1차 / 로컬 OCR 폴백) 지원.
    internal sealed partial class AutoPurchasePage : UserControl, IPageActivated
    {
        Dictionary<string, string>? _posNameByBarcode;
        private readonly AppDb _db;
        private readonly HashSet<long> _checkedScanIds;
        private readonly Button _trashButton;
        private readonly TreeView _tree;
        private readonly ScanImageViewer _viewer;
        private ScanZoomForm? _zoomPopup;
        private string? _lastLoadedImagePath;
        private readonly TextBox _pasteText;
        private readonly DataGridView _items;
        private readonly Label _total;
        private readonly Label _progress;
        private readonly TextBox _partner;
        private readonly TextBox _partnerSearch;
        private readonly FlowLayoutPanel _partnerMatchRow;
        private readonly Label _partnerHint;
        private readonly Panel _pairBanner;
        private readonly Label _pairText;
        private readonly Button _pairButton;
        private List<AutoScanItem>? _pairCandidates;
        private long _selectedSupplierId;
        private readonly HashSet<DataGridViewRow> _userPickedRows;
        private readonly Dictionary<DataGridViewRow, Product> _renamedFromProduct;
        private readonly Dictionary<DataGridViewRow, string> _lastEditedVariantField;
        private Dictionary<long, ProductGroupBadgeInfo> _groupBadges;
        private Button? _retryButton;
        private readonly List<AutoScanItem> _merged;
        private readonly Label _sheetBanner;
        private readonly List<PastedReceiptSplitter.Sheet> _pendingSheets;
        private readonly Label _checkBanner;
        private int _sheetIndex;
        private readonly System.Windows.Forms.Timer _partnerSearchDebounce;
        private readonly DateTimePicker _date;
        private readonly TextBox _batchName;
        private readonly ProgressBar _progressBar;
        private readonly CheckBox _photoMode;
        private AutoScanItem? _current;
        private int _rotation;
        private string? _pagePdf;
        private int _pageCount;
        private int _pageIndex;
        private Button? _pageButton;
        private bool _stopRequested;
        private bool _scanning;
        private bool _loadingGrid;
        private int _editCount;
        private long _currentPartnerId;
        private readonly Dictionary<string, PriceStat> _priceCache;
        private readonly List<CommissionVendor> _commissionVendors;
        private readonly HashSet<DataGridViewRow> _commissionOptOut;
        private const string EffectiveCostColumn = "EffectiveUnitCost";
        private string? _autoVendorPartnerName;
        private long _autoVendorPartnerId;
        private long _autoVendorId;
        private List<Partner> _supplierCache;
        private long _candPartnerId;
        private RecentPricePanel? _recent;
        private readonly HashSet<DataGridViewRow> _editedRows;
        private List<ItemSuggest.Cand> _cands;
        private Dictionary<long, Product> _productById;
        private GridItemAutoComplete? _autoComplete;
        private SplitContainer? _outerSplit;
        private SplitContainer? _innerSplit;
        private bool _splitReady;
        internal const int TreeMinWidth = 160;

        private SplitContainer? _imageSplit;
        private bool _imageSplitReady;
        private ScanView _scanView = ScanView.Image;
        private Button? _photoBigButton;
        private Button? _tableBigButton;
        private Button? _boxToggle;

        private readonly Label _offlineBanner;
        private readonly TableLayoutPanel _reviewStrip;
        private readonly FlowLayoutPanel _reviewItems;
        private readonly Button _nextIssueButton;
        private readonly CheckBox _openNextAfterSave;
        private readonly FlowLayoutPanel _legend;
        private readonly List<(Label Value, string Full, string Short)> _legendLabels;
        private TableLayoutPanel? _legendRow;
        private string _totalFull = "0", _totalShort = "0";
        private readonly ToolTip _totalTip;
        private bool _legendCompact;

        private readonly Label _explain;
        private readonly Label _statusLine;
        private readonly System.Windows.Forms.Timer _statusTimer;
        private readonly ToolTip _statusTip;
        internal const string ShortcutHint = "⌨ F8 다음 확인칸 · Ctrl+PgDn 다음 건 · F5 저장 · Ctrl+휠 사진 확대";

        internal const string OpenNextSettingKey = "autopurchase.open_next";
        private decimal _scanSupply, _scanVat, _scanDeposit, _scanGrand;
        private bool _scanIsOffline;
        private GeminiScanResult? _currentResult;
        private ScanChecks.BizNoResult? _scanBizNo; // 읽은 사업자등록번호 처리 결과
        private ScanChecks.TotalVerdict _lastTotalVerdict; // 검산 결과
        private readonly Dictionary<DataGridViewRow, HashSet<string>> _humanCells = new(); // 사람이 손댄 칸
        private object? _editBefore;        // 셀 편집 시작 시 값
        private string? _lastLearnedNotice; // 저장 뒤 학습 안내
        private List<Issue> _issues = new();
        private bool _selectingScan, _keepingTreeView;
        internal RawReceiptTextGuard.Verdict LastRawReceiptVerdictForTest;
        internal static bool SuppressMessagesForTest;

        private const string GlyphFullScreen = "\uE740";   // Segoe Fluent "전체 화면"
        private const string GlyphBackToWindow = "\uE73F"; // Segoe Fluent "창으로 돌아오기"
        private static Font? _iconFont;
        private readonly HelpTip _iconTips;
        private bool? _hasCommissionVendors; // 수수료 거래처 존재 캐시 — 다른 페이지에서 바뀌면 리셋된다
        private EntryStockColumn _stock;
        private readonly EntryDateMemo _dateMemo;
        private ContextMenuStrip? _commissionMenu;
        internal static Func<AutoScanItem, bool>? RereadDuplicateForTest;
        internal static Func<FreeAiReadDialog, bool>? FreeAiDialogForTest;
        internal static Func<string[]?>? FreeAiPickForTest;
        private string? _scanStopNotice;
        internal const int ScanListAheadDays = 30;

        // 같은 판정을 품목마다 다시 묻지 않게 하는 캐시
        private readonly Dictionary<(long pid, DateTime day, decimal price), bool> _similarTxCache = new();
        private long _similarTxVersion;

        private readonly Label _closedBanner;
        private Button[]? _closedEditButtons;
        private bool _closedView;
        private readonly ToolTip _stripTip;
        private string? _reviewFullText;
        private string? _stripSignature;
        private long _lastSavedTxId, _lastSavedPartnerId;

        internal Func<PaymentQuickDialog, DialogResult>? PaymentDialogForTest;
        internal static Func<string, bool>? ConfirmForTest; // 확인 창 대답 흉내
        internal static Func<BusinessCardEditForm, bool>? CardFormForTest;
        private List<DataGridViewRow> _menuRows = new();
        internal static Func<string, bool>? HhtSalePriceAnswerForTest; // null 이면 MessageBox
        private Dictionary<string, PosItem>? _posCacheForHht; // null=아직 없음

        internal const string MeatTraceColumn = "MeatTrace";      // 이력번호
        internal const string MeatPartColumn = "MeatPart";        // 부위
        internal const string MeatKgColumn = "MeatKg";            // 칸별 중량
        internal const string MeatBoxesColumn = "MeatBoxes";      // 칸별 상자 수
        private const string MeatSpeciesColumn = "MeatSpecies";   // 축종(냉장)
        private const string MeatGradeColumn = "MeatGrade";       // 등급(냉장)
        private const string MeatColdColumn = "MeatCold";         // 냉장/냉동(전표별)
        internal const string SrcPageColumn = "SrcPage";
        private bool _meatMode;
        private string? _docKind;
        private readonly List<(decimal, decimal)> _printedPages;
        private readonly FlowLayoutPanel _meatBar;
        private readonly Label _meatText;
        private Button? _meatSplitButton;
        private Button? _meatKeepButton;
        internal static MeatScan.SaveResult? LastMeatResultForTest;
        internal const string PackColumn = "PackInfo";
        private const string FoldSettingKey = "purchase.fold_charges";
        private readonly CheckBox _foldCharges;
        internal static string? PasteDirOverrideForTest;
        internal static Func<string>? SlipPromptForTest;
        private readonly Panel _pdaBanner;
        private readonly Label _pdaText;
        private int _pdaToken;
        internal static bool PdaReadSyncForTest;
        internal static Action<PdaMatchDialog>? PdaDialogForTest;
        private PdaGroup? _pdaMatchedGroup;
        internal const string DocVatColumn = "DocVat";
        private readonly Panel _xdocReconcileBanner;
        internal const string TradeSrcColumn = "TradeSrc";
        private const char TradeSrcSep = '\u001F';

        private string PosNameOf(string barcode)
        {
            // Built once on first use and reused afterwards. Keys are trimmed barcodes with
            // leading zeros stripped, so "0880123" and "880123" share one entry. When several till
            // items share a key, the first one's name and spec win. An unknown barcode gives an
            // empty string, not null.
            _posNameByBarcode ??= _db.GetPosItems()
                .GroupBy(x => x.Barcode.Trim().TrimStart('0'))
                .ToDictionary(g => g.Key, g => (g.First().Name.Trim() + " " + g.First().Spec.Trim()).Trim());
            return _posNameByBarcode.GetValueOrDefault(barcode.Trim().TrimStart('0'), "");
        }

        /// <summary>
        /// Runs only for a valid barcode on a row not already matched by barcode. Step order
        /// matters: zero-padding variants, then a check that the current link carries this barcode,
        /// then creating a product from the till list, then only a memo.
        /// </summary>
        private void GuardBarcodeMatch(DataGridViewRow row, GeminiScanLine line)
        {
            var barcode = (line.Barcode ?? "").Trim();
            if (!BarcodeCheck.IsValid(barcode) || Str(row, "MatchBy") == "barcode") return;
            // Variants cover leading-zero differences. For "0880123456789" they are "880123456789"
            // (twice, merged by Distinct) and "00880123456789". Variants shorter than 8 characters
            // or equal to the read barcode are dropped. The first active product found wins;
            // inactive products are skipped.
            foreach (var v in new[] { barcode.TrimStart('0'), "0" + barcode,
                barcode.Length == 13 && barcode[0] == '0' ? barcode.Substring(1) : "" }
                .Where(v => v.Length >= 8 && v != barcode).Distinct())
            {
                var fresh = _db.FindProductIdByBarcode(v);
                if (fresh <= 0) continue;
                var p = _db.GetProduct(fresh);
                if (p is null || !p.IsActive) continue;
                row.Cells["ProductId"].Value = p.Id;
                row.Cells["Code"].Value = p.Code;
                row.Cells["Name"].Value = p.Name;
                row.Cells["MatchBy"].Value = "barcode";
                return;
            }
            var posName = PosNameOf(barcode);
            var suspectPid = PidOf(row);
            if (suspectPid > 0)
            {
                var existing = _db.GetAllBarcodesOfProduct(suspectPid);
                // The link is kept when the product has no barcodes on file, or already has one
                // that counts as the same as the read one. It is cut only when the product has
                // barcodes and none of them match.
                if (existing.Count == 0 || existing.Any(k => PosPdaInbox.SameBarcode(k, barcode))) return;
                var wrongName = Str(row, "Name");
                // The row falls back to the name as read, so a product with a similar name but a
                // different barcode is not kept by mistake.
                row.Cells["ProductId"].Value = 0;
                row.Cells["Code"].Value = "";
                row.Cells["Name"].Value = line.Name;
                row.Cells["MatchBy"].Value = "";
                AddMemo(row, $"처음 보는 바코드 — 이름이 비슷한 '{wrongName}'(다른 바코드)에 붙이지 않았습니다");
            }
            // The till cache is loaded on first use and kept in the field, so later rows reuse it.
            // A positive id means a product now exists for this barcode.
            var invalidId = PosProductImport.CreateForBarcode(_db, barcode, _posCacheForHht ??= PosProductImport.PosCache(_db));
            if (invalidId > 0)
            {
                var created = _db.GetProduct(invalidId);
                if (created is not null)
                {
                    row.Cells["ProductId"].Value = created.Id;
                    row.Cells["Code"].Value = created.Code;
                    row.Cells["Name"].Value = created.Name;
                    row.Cells["MatchBy"].Value = "barcode";
                    AddMemo(row, "포스 상품으로 새 품목");
                    LastBarcodeGuardForTest = Str(row, "Memo");
                    return;
                }
            }
            // With no product created, the row stays unmatched and only the till name is noted,
            // when there is one.
            if (posName.Length > 0) AddMemo(row, "포스: " + posName);
            LastBarcodeGuardForTest = Str(row, "Memo");
        }

        private static void AddMemo(DataGridViewRow row, string text)
        {
            // Empty parts are skipped, so a first note has no leading separator.
            row.Cells["Memo"].Value = string.Join(" · ",
                new[] { Str(row, "Memo"), text }.Where(s => s.Length > 0));
        }
        internal string? LastBarcodeGuardForTest { get; private set; }
        private void ApplyZoneColors(Control top, Control totalRow, Control bottom)
        {
            if (!EntryZoneColors.Enabled) return;
            var pal = EntryZoneColors.For(TransactionKind.Purchase);
            top.BackColor = pal.Head;       // 상단 칸
            top.Margin = new Padding(0, 0, 0, 2);
            totalRow.BackColor = pal.Total; // 합계 줄
            bottom.BackColor = pal.Tools;   // 하단 칸
            var headStyle = _items.ColumnHeadersDefaultCellStyle;
            headStyle.BackColor = pal.GridHead;
            headStyle.ForeColor = pal.GridHeadText;
            // Selection colours equal the normal header colours, so a header does not change
            // colour when it is selected.
            headStyle.SelectionBackColor = pal.GridHead;
            headStyle.SelectionForeColor = pal.GridHeadText;
            EntryZoneColors.ApplyGridLines(_items, false);
        }

        internal System.Windows.Forms.Control PartnerMatchRowForTest => _partnerMatchRow;
        internal ScanView ScanViewForTest => _scanView;
    internal void SetScanView(ScanView view)
        {
            var split = _imageSplit;
            if (split is null) return;
            // Both panels are uncollapsed first, so switching directly between Photo and Table
            // leaves exactly one side hidden, and any other view shows both.
            _scanView = view;
            split.Panel1Collapsed = false;
            split.Panel2Collapsed = false;
            if (view == ScanView.Photo) split.Panel2Collapsed = true;
            else if (view == ScanView.Table) split.Panel1Collapsed = true;
            if (_photoBigButton is not null)
            {
                _photoBigButton.Text = view == ScanView.Photo ? GlyphBackToWindow : GlyphFullScreen;
                _iconTips.SetToolTip(_photoBigButton, view == ScanView.Photo
                    ? "같이 보기 — 품목 표를 다시 폅니다"
                    : "사진 크게 — 품목 표를 잠시 접고 사진을 크게 봅니다(다시 누르면 같이 보기)");
            }
            if (_tableBigButton is not null)
                _tableBigButton.Text = view == ScanView.Table ? "같이 보기" : "표 크게";
            if (view == ScanView.Table && _items.CanFocus) _items.Focus();
        }

        // 목록을 현재 데이터로 다시 그리되 선택한 건과 맨 위 줄을 그대로 둔다.
        public void RefreshScanList()
        {
            // 행 객체는 새로 그리는 순간 전부 교체된다 — 선택은 id 로, 맨 위 줄은 id 또는 묶음 제목 키로 다시 찾는다.
            var keepScanId = (_tree.SelectedNode?.Tag as AutoScanItem)?.Id ?? 0L;
            var topNode = _tree.TopNode;
            // Group nodes have no stable id, so they are keyed by title without their count. The
            // "id:" and "group:" prefixes keep a scan id from colliding with a group title.
            var topScanId = topNode?.Tag is AutoScanItem topItem ? "id:" + topItem.Id : "group:" + GroupTitleKey(topNode?.Text);
            RefreshTree();
            // Flattens two levels: each group node is followed by its children. Deeper nodes are
            // not searched.
            var nodes = _tree.Nodes.Cast<TreeNode>()
                .SelectMany(p => p.Nodes.Cast<TreeNode>().Prepend(p)).ToList();
            if (keepScanId > 0)
            {
                var node = nodes.FirstOrDefault(n => n.Tag is AutoScanItem it && it.Id == keepScanId);
                if (node is not null)
                {
                    _keepingTreeView = true;
                    try { _tree.SelectedNode = node; } finally { _keepingTreeView = false; }
                }
            }
            var topAgain = nodes.FirstOrDefault(n =>
                (n.Tag is AutoScanItem it ? "id:" + it.Id : "group:" + GroupTitleKey(n.Text)) == topScanId);
            // The scroll position is restored only if there was a top node before and an equal key
            // still exists.
            if (topNode is not null && topAgain is not null) _tree.TopNode = topAgain;
        }
        // 묶음 제목 뒤의 "(개수)…" 를 떼어 키로 쓴다
        private static string GroupTitleKey(string? text) => Regex.Replace(text ?? "", @"\s*\(\d+\).*$", "");

        public void OnActivated()
        {
            // Every cache is reloaded here because other pages may have changed partners,
            // products, vendors or transactions in the meantime.
            _dateMemo.Reset();
            // Null means the commission-vendor check will be asked again on next use.
            _hasCommissionVendors = null;
            // Must come before BuildItemCands, which looks up the supplier by name in this list.
            _supplierCache = _db.GetPartners(PartnerKind.Supplier);
            BuildItemCands();
            _commissionVendors.Clear();
            _commissionVendors.AddRange(_db.GetCommissionVendors());
            _recent?.InvalidateStock();
            _recent?.RefreshPrices();
            _similarTxCache.Clear(); // 페이지 재활성화 = 다른 곳에서 저장했을 수 있음
            ConsumeAiInboxHandoff();
        }

        // AI 읽기에서 넘어온 한 건이 이 페이지에 걸려 있으면 그 줄을 고른다.
        private void ConsumeAiInboxHandoff()
        {
            var item = AiInboxHandoff.PendingPurchase;
            if (item is null) return;
            // Cleared before the tree is searched, so the handoff is consumed once. An item not
            // found in the tree is dropped.
            AiInboxHandoff.PendingPurchase = null;
            RefreshTree();
            // Only child nodes are checked. Group headers never hold the handed-off item.
            foreach (TreeNode top in _tree.Nodes)
                foreach (TreeNode child in top.Nodes)
                    if (child.Tag is AutoScanItem found && found.Id == item.Id)
                    {
                        _tree.SelectedNode = child;
                        child.EnsureVisible();
                        return;
                    }
        }

        // 품목 후보 목록을 만든다 — 거래처 최근 매입 빈도·단가, 최근 매입일(묶음 포함)을 함께 싣는다.
        private void BuildItemCands()
        {
            var products = _db.GetProducts("");
            // Holds every product, including those that ForNewEntry filters out of the candidates.
            // This lets a row linked to such a product still be looked up.
            _productById = products.ToDictionary(p => p.Id);
            _groupBadges = ProductGroupHierarchy.Analyze(products);
            // With no supplier picked, the typed name is matched against active suppliers. No
            // match gives 0, so no partner-specific data is used.
            _candPartnerId = _selectedSupplierId > 0
                ? _selectedSupplierId
                : PartnerEntryFilter.FindActiveByName(_supplierCache, _partner.Text.Trim())?.Id ?? 0;
            // Frequencies cover the last 90 days, capped at 200.
            var freq = _db.GetRecentPartnerProductFrequency(TransactionKind.Purchase, _candPartnerId, 90, 200);
            var partnerRecent = _candPartnerId > 0
                ? _db.GetPartnerRecentProductPrices(_candPartnerId, TransactionKind.Purchase)
                    .Where(r => r.ProductId > 0)
                    .GroupBy(r => r.ProductId)
                    .ToDictionary(g => g.Key, g => g.First())
                : new Dictionary<long, PartnerPrice>();
            // Last purchase dates go back 1095 days. The group date is used only when the product
            // has none of its own.
            var lastPurchases = _db.GetRecentPurchaseDates(1095);
            var groupPurchases = ProductGroupConversion.BuildGroupLastDates(products, lastPurchases);
            _cands = ProductEntryFilter.ForNewEntry(products).Select(p =>
            {
                DateTime? last = lastPurchases.TryGetValue(p.Id, out var day) ? day : (DateTime?)null;
                DateTime? groupLast = last is null && groupPurchases.TryGetValue(p.Id, out var groupDay)
                    ? groupDay : (DateTime?)null;
                var hasRecent = partnerRecent.TryGetValue(p.Id, out var recent);
                ProductGroupRole role = _groupBadges.TryGetValue(p.Id, out var badge) ? badge.Role : default;
                return new ItemSuggest.Cand(p.Id, p.Code, p.Name, p.Origin, p.Spec, p.Unit,
                    p.DefaultSalePrice, p.DefaultPurchasePrice, freq.GetValueOrDefault(p.Id), p.Grade,
                    last, groupLast,
                    hasRecent ? recent!.UpdatedAt : (DateTime?)null,
                    hasRecent ? recent!.UnitPrice : 0m,
                    role);
            }).ToList();
        }

        // 규격칸이 비었으면 품목 규격을 넣는다. 읽은 규격이 다르고 측정값이 아니며 등급칸이 비어 있으면
        // 읽은 값을 등급으로 옮기고 품목 규격을 넣는다.
        internal static void ApplyProductSpec(DataGridViewRow row, string? productSpec)
        {
            var current = (Convert.ToString(row.Cells["Spec"].Value) ?? "").Trim();
            var spec = (productSpec ?? "").Trim();
            // An empty spec cell simply takes the product spec, even when that is empty too.
            if (current.Length == 0)
            {
                row.Cells["Spec"].Value = spec;
                return;
            }
            // The read text moves to Grade only if all of these hold: the product has a spec, the
            // read text differs in a case-insensitive check, it is not a measure, a Grade column
            // exists and Grade is empty. For example, a read "A" with a product spec of "10kg"
            // gives Grade "A" and Spec "10kg".
            if (spec.Length == 0
                || current.Equals(spec, StringComparison.OrdinalIgnoreCase)
                || LooksLikeMeasure(current)
                || row.DataGridView?.Columns["Grade"] is null
                || (Convert.ToString(row.Cells["Grade"].Value) ?? "").Trim().Length > 0)
                return;
            row.Cells["Grade"].Value = current;
            row.Cells["Spec"].Value = spec;
        }

        internal static bool LooksLikeMeasure(string spec) => MeasureRe.IsMatch(spec);

        private void OnPickItemCand(int rowIndex, ItemSuggest.Cand cand)
        {
            var row = _items.Rows[rowIndex];
            // Picking a candidate overrides any earlier hand edit or rename memory for this row.
            _editedRows.Remove(row);
            _userPickedRows.Add(row);
            _renamedFromProduct.Remove(row);
            row.Cells["ProductId"].Value = cand.ProductId;
            row.Cells["Code"].Value = cand.Code;
            row.Cells["Name"].Value = cand.Name;
            ApplyProductSpec(row, cand.Spec);
            row.Cells["MatchBy"].Value = "user";
            MarkHuman(row, "Name");
            ApplyRowDefaults(row);
            // 단가가 비었으면 최근 매입가·거래처 매입가·기본 매입가·판매가 순으로 채운다.
            if (UiHelpers.DecimalFrom(row.Cells["UnitPrice"].Value) == 0m)
            {
                // Looks the supplier up fresh from the database rather than from _supplierCache.
                var supplierId = _selectedSupplierId > 0
                    ? _selectedSupplierId
                    : PartnerEntryFilter.FindActiveByName(
                        _db.GetPartners(PartnerKind.Supplier), _partner.Text.Trim())?.Id ?? 0;
                // Fallback order: newer group price, this supplier's last purchase price, any last
                // purchase price, the product's default purchase price if positive, the last sale
                // price, then 0. A zero result leaves the cell untouched.
                var newer = _db.GetGroupNewerPurchasePrice(cand.ProductId, cand.Name, blankSkuPointOnly: false);
                decimal recent = newer
                    ?? (supplierId > 0
                            ? _db.GetPartnerItemLastPrice(supplierId, cand.ProductId, cand.Name,
                                TransactionKind.Purchase)
                            : null)
                        ?? _db.GetItemLastPrice(cand.ProductId, cand.Name, TransactionKind.Purchase)
                        ?? (cand.PurchasePrice > 0
                                ? cand.PurchasePrice
                                : _db.GetItemLastPrice(cand.ProductId, cand.Name,
                                    TransactionKind.Sale)) ?? 0m;
                if (recent > 0) row.Cells["UnitPrice"].Value = recent;
            }
            // The amount is recomputed even when the price was kept, so the total matches the
            // picked item.
            row.Cells["Amount"].Value = PurchaseMath.LineAmount(
                UiHelpers.DecimalFrom(row.Cells["Qty"].Value),
                UiHelpers.DecimalFrom(row.Cells["UnitPrice"].Value),
                UiHelpers.DecimalFrom(row.Cells["Amount"].Value));
            RefreshCommissionRow(row);
            RecolorRow(row);
            UpdateTotal();
        }

        // 손으로 바꾼 품명·규격에서 기존 품목을 다시 찾는다.
        private void ResolveEditedProduct(DataGridViewRow row)
        {
            var name = (Convert.ToString(row.Cells["Name"].Value) ?? "").Trim();
            // The id cell may hold a decimal or be empty; DecimalFrom turns it into a number
            // before the cast.
            var pid = Convert.ToInt64(UiHelpers.DecimalFrom(row.Cells["ProductId"].Value));

            // 연결된 품목과 이름이 같으면 그대로 둔다.
            if (_productById.TryGetValue(pid, out var current) &&
                current.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) return;

            var (hit, reason, fuzzyScore) = MatchProductEx(
                ProductEntryFilter.ForNewEntry(_productById.Values),
                name, Convert.ToString(row.Cells["Spec"].Value) ?? "", "", 0);
            var matched = reason == "fuzzy" ? null : hit;   // 비슷함은 자동 확정 근거가 아니다(OCR 오인식)
            // A product is used only when it is also among the entry candidates. Otherwise the row
            // is unlinked below.
            var hitCand = matched is null ? null : _cands.FirstOrDefault(x => x.ProductId == matched.Id);
            if (hitCand != null)
            {
                // 맞는 후보가 있으면 그 후보를 고른 것처럼 채운다
                OnPickItemCand(row.Index, hitCand);
                return;
            }
            // 품목명을 지우면 이름 변경 기록도 지운다. 사용자가 고른 품목의 이름만 바꿨으면 원래 품목을 기억한다.
            if (name.Length == 0)
            {
                _renamedFromProduct.Remove(row);
                _lastEditedVariantField.Remove(row);
            }
            else if (current is not null && _userPickedRows.Contains(row))
            {
                _renamedFromProduct[row] = current;
                _lastEditedVariantField[row] = "Name";
            }
            // 옛 매칭은 더 이상 참이 아니므로 비운다.
            row.Cells["ProductId"].Value = 0;
            row.Cells["Code"].Value = "";
            row.Cells["MatchBy"].Value = "user";
            _editedRows.Add(row);
        }

        /// <summary>
        /// Only the matched product is returned; the reason and score are dropped.
        /// </summary>
        private static Product? MatchProduct(IEnumerable<Product> source, string name, string spec, string unit, long preferredId = 0L) => MatchProductEx(source, name, spec, unit, preferredId).Item1;
    }
}
