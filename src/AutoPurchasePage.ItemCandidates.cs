/*
 * Supports the purchase-slip page: the scan view toggle, the product candidate list for the item
 * grid, and linking grid rows to products. BuildItemCands loads every product and replaces
 * _productById, _groupBadges and _cands, adding the chosen supplier's purchase frequency, last
 * price and last purchase dates. ResolveEditedProduct depends on those maps, so BuildItemCands has
 * to run before any row name is edited. When a hand-typed name matches a candidate, it hands the
 * row to OnPickItemCand, which fills the row and a fallback unit price and then calls
 * RecomputeLine. Otherwise it unlinks the row. The row-keyed sets _userPickedRows, _editedRows and
 * _renamedFromProduct record how each row got or lost its product.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace JalvaTec
{
    // 매입전표 — 한 건의 전표(여러 품목). 하이브리드 스캔(Gemini Vision 1차 / 로컬 OCR 폴백) 지원.
    internal sealed partial class AutoPurchasePage : UserControl, IPageActivated
    {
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
        /// <summary>
        /// Rows whose product came from a candidate pick. ResolveEditedProduct checks this set to
        /// decide whether a rename should remember the product the row was linked to before.
        /// </summary>
        private readonly HashSet<DataGridViewRow> _userPickedRows;
        /// <summary>
        /// The product a user-picked row was linked to before its name was edited by hand. A new
        /// pick or an emptied name removes the entry.
        /// </summary>
        private readonly Dictionary<DataGridViewRow, Product> _renamedFromProduct;
        /// <summary>
        /// Set to "Name" when a picked row is renamed, and removed together with the rename record
        /// when the name is cleared.
        /// </summary>
        private readonly Dictionary<DataGridViewRow, string> _lastEditedVariantField;
        /// <summary>
        /// Product id to group badge, rebuilt by BuildItemCands. Products with no entry get the
        /// default role in their candidate.
        /// </summary>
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
        /// <summary>
        /// Supplier list that BuildItemCands searches for an active partner matching the typed
        /// partner name.
        /// </summary>
        private List<Partner> _supplierCache;
        /// <summary>
        /// Partner that the current candidate list was built for, or 0 when no partner is selected
        /// or none matches the typed name.
        /// </summary>
        private long _candPartnerId;
        private RecentPricePanel? _recent;
        /// <summary>
        /// Rows whose name was edited so that their product link was cleared. Picking a candidate
        /// removes the row again.
        /// </summary>
        private readonly HashSet<DataGridViewRow> _editedRows;
        /// <summary>
        /// Candidate list that BuildItemCands replaces as a whole. ResolveEditedProduct only
        /// accepts matches whose product id is in this list.
        /// </summary>
        private List<ItemSuggest.Cand> _cands;
        /// <summary>
        /// Every product keyed by id, rebuilt together with _cands. ToDictionary throws if two
        /// products share an id.
        /// </summary>
        private Dictionary<long, Product> _productById;
        private GridItemAutoComplete? _autoComplete;
        private SplitContainer? _outerSplit;
        private SplitContainer? _innerSplit;
        private bool _splitReady;
        internal const int TreeMinWidth = 160;

        private SplitContainer? _imageSplit;
        private bool _imageSplitReady;
        /// <summary>
        /// Starts with photo and table side by side. SetScanView changes it only once the image
        /// split exists.
        /// </summary>
        private ScanView _scanView = ScanView.Both;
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
        internal static bool SuppressMessagesForTest;

        private const string GlyphFullScreen = "\uE740";   // Segoe Fluent "전체 화면"
        private const string GlyphBackToWindow = "\uE73F"; // Segoe Fluent "창으로 돌아오기"
        private static Font? _iconFont;
        private readonly HelpTip _iconTips;
        private bool? _hasCommissionVendors; // 수수료 거래처 존재 캐시 — 다른 페이지에서 바뀌면 리셋된다
        private EntryStockColumn _stock;
        private readonly EntryDateMemo _dateMemo;
        private ContextMenuStrip? _commissionMenu;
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
        private List<DataGridViewRow> _menuRows = new();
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
        private readonly List<(decimal Grand, decimal TaxFree)> _printedPages;
        private readonly FlowLayoutPanel _meatBar;
        private readonly Label _meatText;
        private Button? _meatSplitButton;
        private Button? _meatKeepButton;
        internal static MeatScan.SaveResult? LastMeatResultForTest;
        internal const string PackColumn = "PackInfo";
        private const string FoldSettingKey = "purchase.fold_charges";
        private readonly CheckBox _foldCharges;
        internal static string? PasteDirOverrideForTest;
        private readonly Panel _pdaBanner;
        private readonly Label _pdaText;
        private int _pdaToken;
        internal static bool PdaReadSyncForTest;
        private PdaGroup? _pdaMatchedGroup;
        internal const string DocVatColumn = "DocVat";
        private readonly Panel _xdocReconcileBanner;
        internal const string TradeSrcColumn = "TradeSrc";
        private const char TradeSrcSep = '\u001F';
        internal string? LastBarcodeGuardForTest { get; private set; }

        internal System.Windows.Forms.Control PartnerMatchRowForTest => _partnerMatchRow;
    /// <summary>
    /// Switches the image split between photo only, table only and both. It also updates the
    /// big-view button glyphs and tooltips. Before _imageSplit is created the call returns without
    /// recording the view.
    /// </summary>
    internal void SetScanView(ScanView view)
        {
            var split = _imageSplit;
            if (split is null) return;
            _scanView = view;
            // Both panels are opened first so a collapse left by the previous view does not carry
            // over. ScanView.Both then needs no further change.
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
            // In table view, keyboard focus moves to the grid. CanFocus keeps this from focusing a
            // grid that cannot take focus.
            if (view == ScanView.Table && _items.CanFocus) _items.Focus();
        }

        // 품목 후보 목록을 만든다 — 거래처 최근 매입 빈도·단가, 최근 매입일(묶음 포함)을 함께 싣는다.
        private void BuildItemCands()
        {
            var products = _db.GetProducts("");
            // ResolveEditedProduct reads this map as well, so it has to be rebuilt in step with
            // _cands.
            _productById = products.ToDictionary(p => p.Id);
            _groupBadges = ProductGroupHierarchy.Analyze(products);
            // A supplier picked explicitly wins. Otherwise the trimmed partner text is looked up
            // among active suppliers in the cache, and 0 means no partner.
            _candPartnerId = _selectedSupplierId > 0
                ? _selectedSupplierId
                : PartnerEntryFilter.FindActiveByName(_supplierCache, _partner.Text.Trim())?.Id ?? 0;
            var freq = _db.GetRecentPartnerProductFrequency(TransactionKind.Purchase, _candPartnerId, 90, 200);
            // Keeps only rows with a real product id. Duplicates for one product are reduced to
            // the first row the query returned, which also keeps ToDictionary from throwing. With
            // no partner the map is empty, so no candidate carries a partner price.
            var partnerRecent = _candPartnerId > 0
                ? _db.GetPartnerRecentProductPrices(_candPartnerId, TransactionKind.Purchase)
                    .Where(r => r.ProductId > 0)
                    .GroupBy(r => r.ProductId)
                    .ToDictionary(g => g.Key, g => g.First())
                : new Dictionary<long, PartnerPrice>();
            var lastPurchases = _db.GetRecentPurchaseDates(1095);
            // Gives products a last date taken from their group, used only when the product has no
            // purchase date of its own.
            var groupPurchases = ProductGroupConversion.BuildGroupLastDates(products, lastPurchases);
            _cands = ProductEntryFilter.ForNewEntry(products).Select(p =>
            {
                // For example, a product bought itself gets last = that day and groupLast = null,
                // even if its group was bought more recently. A never-bought product in a bought
                // group gets last = null and groupLast = the group date.
                DateTime? last = lastPurchases.TryGetValue(p.Id, out var day) ? day : (DateTime?)null;
                DateTime? groupLast = last is null && groupPurchases.TryGetValue(p.Id, out var groupDay)
                    ? groupDay : (DateTime?)null;
                var hasRecent = partnerRecent.TryGetValue(p.Id, out var recent);
                ProductGroupRole role = _groupBadges.TryGetValue(p.Id, out var badge) ? badge.Role : default;
                // Products without partner history get frequency 0, no partner date and partner
                // price 0. Only products allowed for new entry become candidates.
                return new ItemSuggest.Cand(p.Id, p.Code, p.Name, p.Origin, p.Spec, p.Unit,
                    p.DefaultSalePrice, p.DefaultPurchasePrice, freq.GetValueOrDefault(p.Id), p.Grade,
                    last, groupLast,
                    hasRecent ? recent!.UpdatedAt : (DateTime?)null,
                    hasRecent ? recent!.UnitPrice : 0m,
                    role);
            }).ToList();
        }

        internal static bool LooksLikeMeasure(string spec) => MeasureRe.IsMatch(spec);

        /// <summary>
        /// Fills a grid row from the chosen candidate as a user decision. It also clears any
        /// earlier hand-edit or rename record for that row.
        /// </summary>
        private void OnPickItemCand(int rowIndex, ItemSuggest.Cand cand)
        {
            var row = _items.Rows[rowIndex];
            _editedRows.Remove(row);
            _userPickedRows.Add(row);
            _renamedFromProduct.Remove(row);
            row.Cells["ProductId"].Value = cand.ProductId;
            row.Cells["Code"].Value = cand.Code;
            row.Cells["Name"].Value = cand.Name;
            ApplyProductSpec(row, cand.Spec);
            // Marks the link as user-made and the Name cell as human-touched before row defaults
            // are applied.
            row.Cells["MatchBy"].Value = "user";
            MarkHuman(row, "Name");
            ApplyRowDefaults(row);
            // 단가가 비었으면 최근 매입가·거래처 매입가·기본 매입가·판매가 순으로 채운다.
            if (UiHelpers.DecimalFrom(row.Cells["UnitPrice"].Value) == 0m)
            {
                // Unlike BuildItemCands, this reads the supplier list fresh from the database
                // instead of using _supplierCache.
                var supplierId = _selectedSupplierId > 0
                    ? _selectedSupplierId
                    : PartnerEntryFilter.FindActiveByName(
                        _db.GetPartners(PartnerKind.Supplier), _partner.Text.Trim())?.Id ?? 0;
                // The first non-null value wins. The order is a newer group price, then this
                // supplier's last purchase price (only with a known supplier), then the last
                // purchase price from any supplier, then the candidate's default purchase price if
                // positive, otherwise the last sale price. For example, with no newer price, no
                // supplier, no purchase history, a default price of 0 and a last sale at 1200, the
                // row gets 1200.
                var newer = _db.GetGroupNewerPurchasePrice(cand.ProductId, cand.Name, false);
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
                // Zero or negative results leave the empty price cell as it was.
                if (recent > 0) row.Cells["UnitPrice"].Value = recent;
            }
            // Runs even when no price was found, so the amount and totals reflect the newly linked
            // product.
            RecomputeLine(row);
        }

        // 수량·단가로 금액을 다시 잡고 수수료 줄·색·합계를 고친다.
        private void RecomputeLine(DataGridViewRow row)
        {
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
            var pid = Convert.ToInt64(UiHelpers.DecimalFrom(row.Cells["ProductId"].Value));

            // 연결된 품목과 이름이 같으면 그대로 둔다.
            if (_productById.TryGetValue(pid, out var current) &&
                current.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) return;

            // Matching only considers products allowed for new entry and uses the edited name and
            // the row's spec.
            var (hit, reason, fuzzyScore) = MatchProductEx(
                ProductEntryFilter.ForNewEntry(_productById.Values),
                name, Convert.ToString(row.Cells["Spec"].Value) ?? "", "", 0);
            var matched = reason == "fuzzy" ? null : hit;   // 비슷함은 자동 확정 근거가 아니다(OCR 오인식)
            // A match whose product is missing from _cands, for example when the list has not been
            // rebuilt, is handled like no match.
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
            // The row stays in _userPickedRows, so a later rename can still record the product it
            // came from.
            _editedRows.Add(row);
        }
    }
}
