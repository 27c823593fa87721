/*
 * Holds the state of the automatic purchase-entry page and checks that each scanned line in the
 * item grid is matched to the right product. GuardBarcodeMatch runs per row. It first tries other
 * forms of the scanned barcode against registered products. Next it clears a match whose product
 * does not carry that barcode. Then it tries to create the product from the POS catalogue, and
 * failing that it notes the POS name in the row's memo. POS names and POS items are loaded lazily
 * into the two dictionary fields and kept for the page's lifetime. SetScanView switches the
 * photo/table split, and ApplyZoneColors paints the purchase palette.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using BaroJangbu;
using QRCoder;

namespace JalvaTec
{
    /// <summary>
    /// 자동매입 화면.
    /// </summary>
    internal sealed partial class AutoPurchasePage : UserControl, IPageActivated
    {
        private readonly AppDb _db;
        /// <summary>
        /// Stays null until the first PosNameOf call, and the shown code never reloads it.
        /// </summary>
        private Dictionary<string, string> _posNameByBarcode;
        private ScanZoomForm _zoomPopup;
        private string _lastLoadedImagePath;
        private long _selectedSupplierId;
        private Button _retryButton;
        private int _sheetIndex;
        private AutoScanItem _current;
        private int _rotation;

        /// <summary>바코드(앞의 0 제외) → 포스 상품명(Name + Spec, Trim). 첫 호출에 로드 후 캐시.</summary>
        private string PosNameOf(string barcode)
        {
            // Filled once, keyed by barcode with leading zeros stripped, so "00880123" and
            // "880123" share the key "880123". When several POS items share a key, only the first
            // one's name and spec are kept.
            if (_posNameByBarcode == null)
                _posNameByBarcode = _db.GetPosItems()
                    .GroupBy(x => x.Barcode.Trim().TrimStart('0'))
                    .ToDictionary(g => g.Key, g => (g.First().Name.Trim() + " " + g.First().Spec.Trim()).Trim());
            // The lookup strips zeros the same way as the keys, and an unknown barcode gives an
            // empty string rather than an error.
            return _posNameByBarcode.GetValueOrDefault(barcode.Trim().TrimStart('0'), "");
        }

        // 읽은 바코드가 엉뚱한 상품에 자동매칭되지 않게 막는다.
        private void GuardBarcodeMatch(DataGridViewRow row, GeminiScanLine line)
        {
            // A null barcode is treated as empty, so BarcodeCheck.IsValid decides about it instead
            // of the code throwing.
            string barcode = (line.Barcode ?? "").Trim();
            // When BarcodeCheck.IsValid rejects the barcode, the row is left exactly as it was.
            if (!BarcodeCheck.IsValid(barcode)) return;
            // A row already matched by barcode is trusted and not re-checked.
            if (Str(row, "MatchBy") == "barcode") return;
            // ① 다른 형태(앞의 0 유무, 0으로 시작하는 13자리 → 12자리)로 등록 상품을 다시 찾는다.
            foreach (string cand in new[] {
                barcode.TrimStart('0'),
                "0" + barcode,
                barcode.Length == 13 && barcode[0] == '0' ? barcode.Substring(1) : ""
            }.Where(v => v.Length >= 8 && v != barcode).Distinct())
            {
                // For "0880123456789" the candidates are "880123456789", "00880123456789" and
                // "880123456789" again, which Distinct drops. Forms shorter than 8 characters, the
                // empty third form and the unchanged barcode are filtered out before any lookup.
                long candPid = _db.FindProductIdByBarcode(cand);
                if (candPid <= 0) continue;
                var p = _db.GetProduct(candPid);
                // Missing or inactive products are skipped, so a retired item is never attached.
                if (p == null || !p.IsActive) continue;
                // The first active hit wins: the row is rebound, marked "barcode" so later checks
                // skip it, and steps ② and ③ are not run.
                row.Cells["ProductId"].Value = p.Id;
                row.Cells["Code"].Value = p.Code;
                row.Cells["Name"].Value = p.Name;
                row.Cells["MatchBy"].Value = "barcode";
                return;
            }
            // ② 매칭된 상품에 이 바코드가 없으면 매칭을 푼다.
            string posName = PosNameOf(barcode);
            long pid = PidOf(row);
            if (pid > 0)
            {
                var codes = _db.GetAllBarcodesOfProduct(pid);
                // A product with no registered barcodes has nothing to contradict the scan, so its
                // match is kept, as is one whose barcodes include this scan under
                // PosPdaInbox.SameBarcode.
                if (codes.Count == 0 || codes.Any(x => PosPdaInbox.SameBarcode(x, barcode))) return;
                // The old name is captured before the cells are overwritten so the memo can say
                // which product was refused.
                string suspect = Str(row, "Name");
                // The row goes back to unmatched, with the name read from the slip, so step ③ runs
                // on a clean row.
                row.Cells["ProductId"].Value = 0;
                row.Cells["Code"].Value = "";
                row.Cells["Name"].Value = line.Name;
                row.Cells["MatchBy"].Value = "";
                AddMemo(row, "처음 보는 바코드 — 이름이 비슷한 '" + suspect + "'(다른 바코드)에 붙이지 않았습니다");
            }
            // ③ 포스 카탈로그에 있으면 새 품목으로 만든다.
            long cat = PosProductImport.CreateForBarcode(_db, barcode,
                _posCacheForHht ?? (_posCacheForHht = PosProductImport.PosCache(_db)));
            // This step is reached only when the row is unmatched. The POS cache is built on first
            // use and reused afterwards, and a positive result is the id of the product that was
            // created.
            if (cat > 0) {
                var p2 = _db.GetProduct(cat);
                // If the new id cannot be loaded, the code falls through to the POS-name memo as
                // though nothing had been created.
                if (p2 != null)
                {
                    row.Cells["ProductId"].Value = p2.Id;
                    row.Cells["Code"].Value = p2.Code;
                    row.Cells["Name"].Value = p2.Name;
                    row.Cells["MatchBy"].Value = "barcode";
                    AddMemo(row, "포스 상품으로 새 품목");
                    // Records the final memo for self-tests; each exit path that reaches here sets
                    // it.
                    LastBarcodeGuardForTest = Str(row, "Memo");
                    return;
                }
            }
            // No item could be created, so the POS name is left as a hint for manual matching.
            if (posName.Length > 0) AddMemo(row, "포스: " + posName);
            LastBarcodeGuardForTest = Str(row, "Memo");
        }

        /// <summary>비고 붙이기 — 기존 비고 뒤에 잇는다(비어 있으면 그대로).</summary>
        private static void AddMemo(DataGridViewRow row, string text)
        {
            // Empty parts are dropped before joining: an existing memo "A" plus "B" gives "A · B",
            // and an empty existing memo gives just "B".
            row.Cells["Memo"].Value = string.Join(" · ", new[] { Str(row, "Memo"), text }.Where(s => s.Length > 0));
        }

        private void ApplyZoneColors(Control top, Control totalRow, Control bottom)
        {
            // When zone colours are turned off, the controls keep their default look.
            if (!EntryZoneColors.Enabled) return;
            var palette = EntryZoneColors.For(TransactionKind.Purchase);
            top.BackColor = palette.Head;
            top.Margin = new Padding(0, 0, 0, 2);
            totalRow.BackColor = palette.Total;
            bottom.BackColor = palette.Tools;
            // Header selection colours match the normal colours, so selecting a header does not
            // change its look.
            var head = _items.ColumnHeadersDefaultCellStyle;
            head.BackColor = palette.GridHead;
            head.ForeColor = palette.GridHeadText;
            head.SelectionBackColor = palette.GridHead;
            head.SelectionForeColor = palette.GridHeadText;
            EntryZoneColors.ApplyGridLines(_items, false);
        }

        /// <summary>
        /// Marks a grid load in progress.
        /// </summary>
        private bool _loadingGrid;
        private bool _scanning;
        private int _pageCount;
        private int _pageIndex;
        private int _editCount;
        private string _pagePdf;
        private long _currentPartnerId;
        private readonly List<CommissionVendor> _commissionVendors;
        private const string EffectiveCostColumn = "EffectiveUnitCost";
        private bool _stopRequested;
        private long _autoVendorPartnerId;
        private long _autoVendorId;
        private long _candPartnerId;
        private RecentPricePanel _recent;
        private GridItemAutoComplete _autoComplete;
        private readonly DataGridView _items;
        private readonly FlowLayoutPanel _partnerMatchRow;
        private readonly HelpTip _iconTips;
        private SplitContainer _outerSplit;
        private SplitContainer _innerSplit;
        private bool _splitReady;

        /// <summary>가로분할 하한.</summary>
        internal const int TreeMinWidth = 160;
        internal Control PartnerMatchRowForTest { get { return _partnerMatchRow; } }
        private SplitContainer _imageSplit;
        private bool _imageSplitReady;

        private ScanView _scanView;
        private Button _photoBigButton;
        private Button _tableBigButton;
        private Button _boxToggle;
        private TableLayoutPanel _legendRow;
        private bool _legendCompact;
        internal const string ShortcutHint = "⌨ F8 다음 확인칸 · Ctrl+PgDn 다음 건 · F5 저장 · Ctrl+휠 사진 확대";
        /// <summary>
        /// Key under which the "open next slip" choice is stored in settings.
        /// </summary>
        internal const string OpenNextSettingKey = "autopurchase.open_next";
        private decimal _scanSupply;
        private decimal _scanVat;
        private decimal _scanDeposit;
        private decimal _scanGrand;
        private bool _scanIsOffline;
        private GeminiScanResult _currentResult;
        private ScanChecks.BizNoResult _scanBizNo;
        private ScanChecks.TotalVerdict _lastTotalVerdict;
        private object _editBefore;
        private bool _selectingScan;
        private bool _phoneFixWaiting;
        internal bool? PhoneFixAnswerForTest;

        internal ScanView ScanViewForTest { get { return _scanView; } }

        /// <summary>사진/품목 표 보기 전환 — 사진 크게면 표를, 표 크게면 사진을 접는다.</summary>
        internal void SetScanView(ScanView view)
        {
            // Returns before recording the view if the image split has not been built yet, so
            // _scanView changes only when the layout actually changes.
            SplitContainer split = _imageSplit;
            if (split == null) return;
            _scanView = view;
            // Both panels are opened first so that each call starts from a known state. Any view
            // other than Photo or Table leaves both panels shown.
            split.Panel1Collapsed = false;
            split.Panel2Collapsed = false;
            if (view == ScanView.Photo)
                split.Panel2Collapsed = true;
            else if (view == ScanView.Table)
                split.Panel1Collapsed = true;
            if (_photoBigButton != null)
            {
                // The glyph and tooltip describe what the next click will do: go back to the
                // shared view from Photo, or enlarge the photo otherwise.
                _photoBigButton.Text = view == ScanView.Photo ? GlyphBackToWindow : GlyphFullScreen;
                _iconTips.SetToolTip(_photoBigButton, view == ScanView.Photo
                    ? "같이 보기 — 품목 표를 다시 폅니다"
                    : "사진 크게 — 품목 표를 잠시 접고 사진을 크게 봅니다(다시 누르면 같이 보기)");
            }
            if (_tableBigButton != null)
                _tableBigButton.Text = view == ScanView.Table ? "같이 보기" : "표 크게";
            // The grid takes keyboard focus only when it can accept it, so a hidden or disabled
            // grid is not forced.
            if (view == ScanView.Table && _items.CanFocus)
                _items.Focus();
        }

        private bool _keepingTreeView;

        /// <summary>
        /// Fields ending in ForTest are hooks and records read or set by self-tests; when a hook is
        /// left null, the normal dialogs and prompts run.
        /// </summary>
        internal RawReceiptTextGuard.Verdict LastRawReceiptVerdictForTest;
        /// <summary>자가시험 전용 — true면 팝업을 막고 기본값으로 지나간다.</summary>
        internal static bool SuppressMessagesForTest;

        private const string GlyphFullScreen = "\uE740";
        private const string GlyphBackToWindow = "\uE73F";
        private static Font _iconFont;

        private bool? _hasCommissionVendors;

        private EntryStockColumn _stock;
        private ContextMenuStrip _commissionMenu;

        internal static System.Func<AutoScanItem, bool> RereadDuplicateForTest;

        internal static System.Func<FreeAiReadDialog, bool> FreeAiDialogForTest;
        internal static System.Func<string[]> FreeAiPickForTest;

        /// <summary>마지막 스캔이 정지로 끝났을 때의 안내.</summary>
        private string _scanStopNotice;

        internal const int ScanListAheadDays = 30;

        private bool _closedView;
        private long _lastSavedTxId;
        private long _lastSavedPartnerId;

        internal System.Func<PaymentQuickDialog, DialogResult> PaymentDialogForTest;
        internal static System.Func<string, bool> ConfirmForTest;
        internal static System.Func<BusinessCardEditForm, bool> CardFormForTest;
        internal static System.Func<string, bool> HhtSalePriceAnswerForTest;
        /// <summary>
        /// Built lazily inside GuardBarcodeMatch from PosProductImport.PosCache and then shared by
        /// every later row.
        /// </summary>
        private Dictionary<string, PosItem> _posCacheForHht;

        /// <summary>
        /// Grid column names used for meat-specific fields; the internal ones are also referenced
        /// outside this page.
        /// </summary>
        internal const string MeatTraceColumn = "MeatTrace";
        internal const string MeatPartColumn = "MeatPart";
        internal const string MeatKgColumn = "MeatKg";
        internal const string MeatBoxesColumn = "MeatBoxes";
        private const string MeatSpeciesColumn = "MeatSpecies";
        private const string MeatGradeColumn = "MeatGrade";
        private const string MeatColdColumn = "MeatCold";
        internal const string SrcPageColumn = "SrcPage";
        private bool _meatMode;
        private Button _meatSplitButton;
        private Button _meatKeepButton;
        internal static MeatScan.SaveResult LastMeatResultForTest;
        internal const string PackColumn = "PackInfo";
        private const string FoldSettingKey = "purchase.fold_charges";
        internal static string PasteDirOverrideForTest;
        internal static System.Func<string> SlipPromptForTest;
        private int _pdaToken;
        internal static bool PdaReadSyncForTest;
        internal static System.Action<PdaMatchDialog> PdaDialogForTest;
        private PdaGroup _pdaMatchedGroup;
        internal const string DocVatColumn = "DocVat";
        internal const string TradeSrcColumn = "TradeSrc";
        private const char TradeSrcSep = '\u001F';
    }
}
