/*
 * Part of a transaction entry form whose item grid changes shape with _kind. SetupGrid builds the
 * grid's columns, widths and number formats, and wires cell events to handlers such as
 * OnCellEndEdit, the lot and commission pickers and row picking. Sales get a corner column, a
 * source-lot column and pricing tooltips, while purchases show shipper, commission and
 * effective-cost columns. ApplyZoneColors optionally repaints the layout zones and buttons with a
 * palette chosen by kind. ConfirmPartnerAndFocusItems turns typed partner text into a selection
 * before moving focus to the first item name. UpdatePartnerInfo toggles the VAT column and
 * refreshes the partner info labels, skipping the database read when its cache key is unchanged.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
namespace JalvaTec
{
    // 매입/매출 직접 입력·수정 창.
    internal sealed partial class TransactionEditForm : FitDialogForm
    {
        private readonly AppDb _db;
        /// <summary>
        /// Compared against Sale and Purchase throughout; it decides which columns are visible,
        /// which column helper SetupGrid creates, and which palette ApplyZoneColors uses.
        /// </summary>
        private readonly TransactionKind _kind;
        private readonly long _id;
        private readonly MarginPricingService _pricing;

        private readonly System.Windows.Forms.ComboBox _partner;
        private readonly PartnerSuggest _partnerSuggest;
        private readonly System.Windows.Forms.DateTimePicker _date;
        private readonly EnterFlowGrid _items;
        private readonly System.Windows.Forms.TextBox _memo;
        private readonly System.Windows.Forms.CheckBox _return;
        private readonly System.Windows.Forms.Label _total;
        private readonly System.Windows.Forms.Label _feeSummary;
        /// <summary>
        /// The column definition, the width table and the numeric-format list all refer to this
        /// constant, so the three always stay in step.
        /// </summary>
        private const string EffectiveCostColumn = "EffectiveUnitCost";
        private readonly System.Windows.Forms.Label _partnerInfo;
        private readonly System.Windows.Forms.Label _partnerInfoMore;
        private readonly System.Windows.Forms.Label _rowInfo;
        private List<Partner> _partners;
        private List<Partner> _partnersAll;
        private List<Product> _products;
        private List<CommissionVendor> _commissionVendors;
        /// <summary>
        /// Keyed by the row object rather than its index, so membership follows a row even when
        /// rows above it are added or removed.
        /// </summary>
        private readonly HashSet<System.Windows.Forms.DataGridViewRow> _autoCommissionRows;
        private readonly HashSet<System.Windows.Forms.DataGridViewRow> _commissionOptOut;
        private readonly HashSet<System.Windows.Forms.DataGridViewRow> _loadedRows;
        private System.Windows.Forms.ContextMenuStrip _lotMenu;
        private long _autoVendorPartnerId, _autoVendorId;

        private RecentPricePanel _recent;

        private readonly HashSet<System.Windows.Forms.DataGridViewRow> _editedRows;
        private readonly Dictionary<System.Windows.Forms.DataGridViewRow, Product> _renamedFromProduct;
        private readonly Dictionary<System.Windows.Forms.DataGridViewRow, string> _lastEditedVariantField;
        private Dictionary<long, ProductGroupBadgeInfo> _groupBadges;
        private readonly System.Windows.Forms.ToolTip _pricingToolTip;
        private RecommendParts _recommendParts;
        private CornerColumn _corner;
        private readonly Dictionary<long, string> _lastCorner;
        private readonly Dictionary<long, System.Windows.Forms.AutoCompleteStringCollection> _shipperSources;
        private System.Windows.Forms.Button _savePrintButton;
        private EntryStockColumn _stock;
        private readonly CornerOrderSelector _cornerSelector;
        private System.Windows.Forms.Label _gridHint;
        private DateTime? _originalDate;
        private DateTime? _dateConfirmedFor;
        private (long Partner, DateTime Date, decimal Total)? _loadedSlip;
        private readonly System.Windows.Forms.Timer _infoDateTimer;
        private List<System.Windows.Forms.DataGridViewRow> _contextRows;
        private List<ItemSuggest.Cand> _cands;
        private GridItemAutoComplete _autoComplete;
        private readonly ScanKeyBuffer _scanKeys;
        private long _candPartnerId;
        private int _candProductCount;
        private Dictionary<long, DateTime> _purchaseHistory;
        /// <summary>
        /// Holds partner id, partner name, AppDb.DataVersion, today's date and the slip date of the
        /// last successful read; UpdatePartnerInfo skips the read when a new key equals it.
        /// </summary>
        private (long, string, long, DateTime, DateTime)? _partnerInfoKey;
        /// <summary>
        /// Holds the last result of ReadPartnerInfo, and is null when no partner is resolved or the
        /// last read threw.
        /// </summary>
        private PartnerInfoData _partnerInfoData;
        private decimal _gridSavedTotal;
        private System.Windows.Forms.ContextMenuStrip _itemsMenu;
        private System.Windows.Forms.ToolStripMenuItem _cornerChangeMenu;
        private System.Windows.Forms.ContextMenuStrip _commissionMenu;
        /// <summary>
        /// A single picked row; the CurrentCellChanged handler in SetupGrid clears the highlight
        /// once the current cell leaves this row and _pickedRows.
        /// </summary>
        private System.Windows.Forms.DataGridViewRow _pickedRow;
        private readonly List<System.Windows.Forms.DataGridViewRow> _pickedRows;
        private DateTime _shownAt;
        private bool _renumbering;
        private bool _closedView;
        private PriceDiscounts.Discount _lastDiscount;
        private readonly Dictionary<System.Windows.Forms.DataGridViewRow, string> _autoMemo;
        private readonly Dictionary<(char, long, long, string, string, TransactionKind), decimal?> _priceMemo;
        private long _priceMemoVersion;
        internal Func<PaymentQuickDialog, System.Windows.Forms.DialogResult> PaymentDialogForTest;
        private System.Windows.Forms.Button _sendDocButton;
        private long _savedTransactionId;
        private long? _presetAppendTo;
        /// <summary>
        /// Holds the VAT column visibility last applied. It starts false, so the column stays
        /// visible until UpdatePartnerInfo decides a sale is exempt.
        /// </summary>
        private bool _vatHidden;
        private decimal? _risePercent;
        private readonly Dictionary<(long, long, string, DateTime), PurchaseRise.Basis> _riseBasis;
        internal bool SuppressMessagesForTest;
        private bool _savedForTest;
        private System.Windows.Forms.Button _keepDraftButton;
        private long _draftSourceId;
        private bool _keptAsDraft;
        internal Action<TransactionDraft> StatementOpenerForTest;
        internal MeatScan.SaveResult ManualMeatResultForTest;
        internal const string SalePriceColumn = "SalePrice";
        private TradeLink.RevisionPlan _tradePlan;
        private System.Windows.Forms.Label _tradeBannerText;
        private System.Windows.Forms.Button _tradeApply;
        private System.Windows.Forms.DataGridView _tradeDiff;
        internal static Func<string, bool> ConfirmTradeDeleteForTest;

        /// <summary>
        /// Returns at once unless EntryZoneColors.On enables the option, leaving the SetupGrid
        /// styling in place. It indexes root.RowStyles at 0, 1 and 5, so root must have at least
        /// six row styles.
        /// </summary>
        private void ApplyZoneColors(TableLayoutPanel root, Control top, Control gridBar, Control memoPanel, Control infoPanel, Control bottom)
        {
            // Gives each zone its palette background, a 4 px gap below, and 6 px of left and right
            // padding.
            void Zone(Control zone, Color back)
            {
                zone.BackColor = back;
                zone.Margin = new Padding(0, 0, 0, 4);
                zone.Padding = new Padding(6, 2, 6, 2);
            }

            if (!EntryZoneColors.On(_db)) return;
            var palette = EntryZoneColors.For(_kind);
            root.BackColor = palette.Gutter;
            Zone(top, palette.Head);
            Zone(gridBar, palette.Tools);
            Zone(memoPanel, palette.Total);
            Zone(infoPanel, palette.Info);
            Zone(bottom, palette.Tools);
            // These overrides come after the Zone calls so they win: the bottom zone loses its 4
            // px gap and the memo panel loses its right padding.
            bottom.Margin = Padding.Empty;
            memoPanel.Padding = new Padding(6, 2, 0, 2);
            _total.ForeColor = palette.TotalText;
            _items.ColumnHeadersDefaultCellStyle.BackColor = palette.GridHead;
            _items.ColumnHeadersDefaultCellStyle.ForeColor = palette.GridHeadText;
            _items.ColumnHeadersDefaultCellStyle.SelectionBackColor = palette.GridHead;
            _items.ColumnHeadersDefaultCellStyle.SelectionForeColor = palette.GridHeadText;
            EntryZoneColors.ApplyGridLines(_items, true);
            root.Padding = new Padding(8);
            root.RowStyles[0].Height = 40f;
            root.RowStyles[1].Height = 40f;
            root.RowStyles[5].Height = 44f;

            // Buttons in the top and grid bars are pinned to the font height plus 12 px, and
            // bottom buttons to plus 16; with a 15 px font that gives 27 px and 31 px.
            int buttonHeight = Font.Height + 12;
            foreach (var c in Descendants(top).Concat(Descendants(gridBar)))
                FitButton(c, buttonHeight);
            foreach (var c in Descendants(bottom))
                FitButton(c, Font.Height + 16);
            // Labels keep their left and right padding but get a 7 px top padding; checkboxes in
            // the top zone get a 3 px top margin and 6 px top padding.
            foreach (var label in Descendants(top).Concat(Descendants(gridBar)).OfType<Label>())
                label.Padding = new Padding(label.Padding.Left, 7, label.Padding.Right, 0);
            foreach (var check in Descendants(top).OfType<CheckBox>())
            {
                check.Margin = new Padding(check.Margin.Left, 3, check.Margin.Right, 0);
                check.Padding = new Padding(check.Padding.Left, 6, check.Padding.Right, 0);
            }
        }

        /// <summary>
        /// Walks depth-first, yielding each control before its children. It yields a Button but
        /// does not descend into it, so anything nested inside a button is never restyled.
        /// </summary>
        private static IEnumerable<Control> Descendants(Control parent)
        {
            foreach (Control c in parent.Controls)
            {
                yield return c;
                if (c is Button) continue;
                foreach (var d in Descendants(c))
                    yield return d;
            }
        }

        /// <summary>
        /// Non-buttons are ignored. Equal minimum and maximum heights fix the button's height, and
        /// a width of 0 leaves its width unconstrained.
        /// </summary>
        private static void FitButton(Control c, int height)
        {
            if (c is not Button button) return;
            button.MinimumSize = new Size(0, height);
            button.MaximumSize = new Size(0, height);
            button.Margin = new Padding(2, 3, 4, 2);
            var back = button.BackColor;
            // Only near-white backgrounds are replaced, meaning each channel is at least 240, so a
            // button that already has a colour keeps it; for example (255,255,255) is replaced but
            // (230,240,250) is not.
            if (back.R >= 240 && back.G >= 240 && back.B >= 240)
            {
                button.BackColor = EntryZoneColors.Button;
                button.FlatAppearance.BorderColor = EntryZoneColors.ButtonBorder;
                button.FlatAppearance.MouseOverBackColor = EntryZoneColors.ButtonHover;
            }
        }

        internal GridBarcodeScan Scan { get; private set; }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        internal bool StartAtItems { get; init; }

        /// <summary>
        /// Adds the WS_EX_COMPOSITED extended style, so Windows paints the form and its children
        /// double-buffered, which reduces flicker when many controls repaint together.
        /// </summary>
        protected override CreateParams CreateParams
        {
            get
            {
                var p = base.CreateParams;
                p.ExStyle |= 0x02000000; // WS_EX_COMPOSITED
                return p;
            }
        }

        /// <summary>
        /// ReapplyAutoCommission runs first on every path. If a partner already resolves, item
        /// candidates are built and focus moves on.
        /// </summary>
        private void ConfirmPartnerAndFocusItems()
        {
            ReapplyAutoCommission();
            if (ResolvePartner() != null)
            {
                BuildCands();
                FocusFirstNameCell();
                return;
            }
            string text = _partner.Text.Trim();
            if (text.Length > 0)
            {
                string normalized = PartnerMatch.Normalize(text);
                // With no resolved partner, the typed text is matched: a single filtered match
                // wins, otherwise a single rank-0 (exact) match wins. For example, two hits with
                // only one ranked 0 picks that one, while two rank-0 hits pick nothing.
                var matches = PartnerMatch.Filter(_partners, x => x.Name, text, int.MaxValue);
                var exact = matches.Where(x => PartnerMatch.Rank(x.Name, normalized) == 0).ToList();
                Partner picked = matches.Count == 1 ? matches[0] : exact.Count == 1 ? exact[0] : null;
                if (picked != null)
                {
                    // Relies on the combo's items being in the same order as _partners.
                    _partner.SelectedIndex = _partners.IndexOf(picked);
                    FocusFirstNameCell();
                    return;
                }
            }
            // When nothing matches or the match is ambiguous, the search dialog opens, and focus
            // moves to the items only if a partner resolves after it closes.
            OpenPartnerSearch();
            if (ResolvePartner() != null)
                FocusFirstNameCell();
        }

        /// <summary>
        /// Setting CurrentCell throws InvalidOperationException when the grid cannot leave its
        /// current cell, for example when a pending edit fails to commit; the exception is
        /// swallowed and focus stays where it was.
        /// </summary>
        private void FocusFirstNameCell()
        {
            try
            {
                if (_items.Rows.Count > 0)
                    _items.CurrentCell = _items.Rows[0].Cells["Name"];
                _items.Focus();
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>
        /// Columns must all be added before the width table and format loops run, because those
        /// look columns up by name.
        /// </summary>
        private void SetupGrid()
        {
            _items.BackgroundColor = Color.White;
            _items.BorderStyle = BorderStyle.FixedSingle;
            _items.ShowCellToolTips = false;
            _items.RowHeadersVisible = false;
            _items.GridColor = UiTheme.GridLine;
            _items.RowTemplate.Height = 28;
            _items.EnableHeadersVisualStyles = false;
            _items.ColumnHeadersHeight = 32;
            _items.ColumnHeadersDefaultCellStyle.BackColor = UiTheme.HeaderBg;
            _items.ColumnHeadersDefaultCellStyle.Font = UiHelpers.HeaderFont;
            _items.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.False;
            _items.DefaultCellStyle.SelectionBackColor = Color.FromArgb(219, 234, 254);
            _items.DefaultCellStyle.SelectionForeColor = UiTheme.TextPrimary;

            _items.Columns.Add(new DataGridViewTextBoxColumn { Name = "ProductId", HeaderText = "ProductId", Visible = false });
            _items.Columns.Add(new DataGridViewTextBoxColumn { Name = "No", HeaderText = "No", ReadOnly = true });
            // Purchases still get a hidden "Corner" text column, so name lookups such as the width
            // table find a column for both kinds.
            _items.Columns.Add(_kind != TransactionKind.Sale
                ? new DataGridViewTextBoxColumn { Name = "Corner", Visible = false }
                : CornerColumn.CreateColumn());
            _items.Columns.Add("Code", "품목코드");
            _items.Columns.Add("Name", "품목명");
            _items.Columns.Add("Origin", "원산지");
            _items.Columns.Add("Grade", "등급");
            _items.Columns.Add("Spec", "규격");
            _items.Columns.Add("Unit", "단위");
            _items.Columns.Add(EntryStockColumn.CreateColumn());
            _items.Columns.Add("Qty", "수량");
            _items.Columns.Add("UnitPrice", "단가");
            _items.Columns.Add("Amount", "금액");
            _items.Columns.Add(new DataGridViewTextBoxColumn { Name = "Vat", HeaderText = "과면", ReadOnly = true, ToolTipText = "과세 = 부가세 포함 품목(세액은 칸에 마우스를 올리면), 면세 = 부가세 없음" });
            _items.Columns.Add(new DataGridViewTextBoxColumn { Name = "Shipper", HeaderText = "출하자(생산자)", Visible = _kind == TransactionKind.Purchase, MaxInputLength = 60, ToolTipText = "이 물건의 출하자·생산자 이름입니다(품목 이름에 넣지 않고 여기에). 비워 둬도 됩니다.\n이 매입처·품목에 늘 같은 이름을 적었으면 품목을 고를 때 미리 채웁니다. 전에 적은 이름은 글자를 치면 목록으로 나옵니다.\n팔 때는 그 매입분의 출하자가 매출 줄과 명세서에 따라갑니다." });
            // Shown only on sales, and only when some recommendation part is selected; the header
            // text comes from the same _recommendParts.
            _items.Columns.Add(new DataGridViewTextBoxColumn { Name = "RecommendedSalePrice", HeaderText = RecommendDisplay.Header(_recommendParts), ReadOnly = true, Visible = _kind == TransactionKind.Sale && _recommendParts != default(RecommendParts) });
            _items.Columns.Add(new DataGridViewTextBoxColumn { Name = "Commission", HeaderText = "상장수수료", ReadOnly = true, Visible = _kind == TransactionKind.Purchase });
            _items.Columns.Add(new DataGridViewTextBoxColumn { Name = EffectiveCostColumn, HeaderText = "실매입단가", ReadOnly = true, Visible = _kind == TransactionKind.Purchase, ToolTipText = "실매입단가 = 단가 + 상장수수료 ÷ 수량 (보기용)\n단가·금액·미지급 잔액은 공판장 계산서 그대로이고, 수수료는 [상장수수료 관리]에서 따로 정산합니다." });
            AddPurchaseSalePriceColumn();
            _items.Columns.Add(new DataGridViewTextBoxColumn { Name = "CommissionVendorId", Visible = false, ReadOnly = true });
            _items.Columns.Add(new DataGridViewTextBoxColumn { Name = "CommissionRate", Visible = false, ReadOnly = true });
            _items.Columns.Add(new DataGridViewTextBoxColumn { Name = "CommissionAmount", Visible = false, ReadOnly = true });
            _items.Columns.Add(new DataGridViewTextBoxColumn { Name = "SourceLot", HeaderText = "매입분", ReadOnly = true, Visible = _kind == TransactionKind.Sale });
            _items.Columns.Add(new DataGridViewTextBoxColumn { Name = "SourceLotId", Visible = false, ReadOnly = true });
            _items.Columns.Add(new DataGridViewTextBoxColumn { Name = "LastModified", HeaderText = "최종수정", ReadOnly = true });
            _items.Columns.Add("Memo", "비고");
            if (_kind == TransactionKind.Sale)
                SaleManualCost.Attach(_items, _db);

            _items.Columns["Code"].Visible = false;
            UiHelpers.ShowCodeInName(_items, "Name", "Code");
            _items.Columns["Amount"].ToolTipText = "수량과 금액만 넣으면 단가는 자동으로 계산됩니다 (금액은 넣은 값 그대로 저장)";
            _items.Columns["No"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            _items.Columns["No"].DefaultCellStyle.ForeColor = UiTheme.TextFaint;
            _items.Columns["SourceLot"].DefaultCellStyle.ForeColor = Color.FromArgb(20, 83, 45);
            _items.Columns["SourceLot"].ToolTipText = "이 행을 어느 매입분에서 내보낼지 선택합니다(칸을 클릭).\n비워 두면 오래된 매입분부터 자동으로 나갑니다(선입선출).";
            _items.Columns["LastModified"].DefaultCellStyle.ForeColor = UiTheme.TextMuted;
            _items.Columns["LastModified"].DefaultCellStyle.Font = new Font("맑은 고딕", 8.5f);
            _items.Columns["LastModified"].ToolTipText = "이 행을 나중에 수정한 날짜·시각입니다. 처음 입력한 뒤 손대지 않았으면 비어 있습니다.";

            // Every name in this table must exist as a column, because the name indexer returns
            // null for an unknown name and setting Width on it throws.
            foreach (var (name, width) in new (string, int)[]
            {
                ("No", 40), ("Corner", 84), ("Name", 170), ("Origin", 72), ("Grade", 46), ("Spec", 60),
                ("Unit", 48), ("Stock", 58), ("Qty", 58), ("UnitPrice", 72), ("Amount", 82), ("Shipper", 72),
                ("RecommendedSalePrice", 215), ("Commission", 120), (EffectiveCostColumn, 96),
                ("SourceLot", 150), ("LastModified", 112),
            })
                _items.Columns[name].Width = width;

            // OpenStockAdjust is passed as the stock column's callback.
            _stock = new EntryStockColumn(_items, _db, OpenStockAdjust);
            // Sales get the corner picker with OnCornerPicked. Purchases pass each cell editor to
            // PrepareShipperEditor, and the value is null whenever the editor is not a TextBox.
            if (_kind == TransactionKind.Sale)
                _corner = new CornerColumn(_items, OnCornerPicked);
            else
                _items.EditingControlShowing += (_, e) => PrepareShipperEditor(e.Control as TextBox);

            _items.Columns["Memo"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            UiHelpers.EnableCellCursor(_items);
            // "#,0.##" groups thousands and keeps at most two decimals, so 1234.5 shows as
            // "1,234.5" and 1200 as "1,200".
            foreach (var name in new[] { "Qty", "UnitPrice", "Amount", "RecommendedSalePrice", "CommissionAmount", EffectiveCostColumn })
            {
                _items.Columns[name].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
                _items.Columns[name].DefaultCellStyle.Format = "#,0.##";
            }
            _items.Columns[EffectiveCostColumn].DefaultCellStyle.ForeColor = UiTheme.Danger;
            _items.Columns["RecommendedSalePrice"].DefaultCellStyle.Font = UiHelpers.HeaderFont;
            // With RecommendParts.All the 215 px from the width table is kept; otherwise the width
            // is recomputed for the parts shown.
            if (_recommendParts != RecommendParts.All)
            {
                var recommendColumn = _items.Columns["RecommendedSalePrice"];
                recommendColumn.Width = RecommendDisplay.SuggestedWidth(recommendColumn, _recommendParts);
            }

            _items.CellEndEdit += (_, e) => OnCellEndEdit(e.RowIndex, e.ColumnIndex);
            // Assigned rather than subscribed, so this replaces any handler previously set on
            // CellCleared.
            _items.CellCleared = OnCellEndEdit;
            // The total and the row numbers are recomputed after every add or remove, including
            // bulk ones.
            _items.RowsAdded += (_, _) => { UpdateTotalLabel(); Renumber(); };
            _items.RowsRemoved += (_, _) => { UpdateTotalLabel(); Renumber(); };
            _items.CurrentCellChanged += (_, _) => EnsureTrailingBlankRows();
            // Double-clicking a Name cell of an existing row fills the row from search. The cancel
            // is posted with BeginInvoke so it runs after the grid finishes handling the double
            // click and drops the edit mode that click started.
            _items.CellDoubleClick += (_, e) =>
            {
                if (e.RowIndex < 0 || _items.Rows[e.RowIndex].IsNewRow) return;
                if (_items.Columns[e.ColumnIndex].Name != "Name") return;
                FillRowFromSearch(e.RowIndex);
                BeginInvoke(new Action(() =>
                {
                    try { _items.CancelEdit(); }
                    catch (InvalidOperationException) { }
                }));
            };
            _items.CellClick += (_, e) =>
            {
                // The lot and commission pickers are posted so they open after the click is
                // processed. Before the window handle exists BeginInvoke would throw, so they run
                // directly instead.
                if (_kind == TransactionKind.Sale && e.RowIndex >= 0 && e.ColumnIndex >= 0 && _items.Columns[e.ColumnIndex].Name == "SourceLot")
                {
                    int lotRow = e.RowIndex;
                    if (IsHandleCreated) BeginInvoke(new Action(() => ShowLotPicker(lotRow)));
                    else ShowLotPicker(lotRow);
                }
                if (_kind == TransactionKind.Purchase && e.RowIndex >= 0 && e.ColumnIndex >= 0 && _items.Columns[e.ColumnIndex].Name == "Commission")
                {
                    int commissionRow = e.RowIndex;
                    if (IsHandleCreated) BeginInvoke(new Action(() => ShowCommissionPicker(commissionRow)));
                    else ShowCommissionPicker(commissionRow);
                }
                // Clicking the No cell picks the row, with the held modifier keys passed along.
                if (e.RowIndex >= 0 && e.ColumnIndex >= 0 && _items.Columns[e.ColumnIndex].Name == "No" && !_items.Rows[e.RowIndex].IsNewRow)
                    PickNoRow(_items.Rows[e.RowIndex], Control.ModifierKeys);
            };
            // With several rows picked, any move outside that set clears the highlight. A single
            // picked row is cleared only when the current row is neither it nor one of
            // _pickedRows.
            _items.CurrentCellChanged += (_, _) =>
            {
                if (_pickedRows.Count > 0)
                {
                    var cell = _items.CurrentCell;
                    if (cell == null || !_pickedRows.Contains(cell.OwningRow))
                    {
                        HighlightPickedRow(null);
                        return;
                    }
                }
                if (_pickedRow != null
                    && _items.CurrentCell?.OwningRow != _pickedRow
                    && !_pickedRows.Contains(_items.CurrentCell?.OwningRow))
                    HighlightPickedRow(null);
            };
            // ShowCellToolTips is off, so on sales a dedicated ToolTip shows the cell's non-empty
            // tooltip below the cell for 10 seconds, only in the recommended price and unit price
            // columns.
            _items.CellMouseEnter += (_, e) =>
            {
                if (_kind != TransactionKind.Sale || e.RowIndex < 0 || e.ColumnIndex < 0) return;
                string name = _items.Columns[e.ColumnIndex].Name;
                if (name != "RecommendedSalePrice" && name != "UnitPrice") return;
                var cell = _items.Rows[e.RowIndex].Cells[e.ColumnIndex];
                if (cell.ToolTipText.Length == 0) return;
                var rect = _items.GetCellDisplayRectangle(e.ColumnIndex, e.RowIndex, true);
                _pricingToolTip.Show(cell.ToolTipText, _items, new Point(rect.Left, rect.Bottom), 10000);
            };
            _items.CellMouseLeave += (_, e) =>
            {
                if (e.ColumnIndex < 0) return;
                string name = _items.Columns[e.ColumnIndex].Name;
                if (name == "RecommendedSalePrice" || name == "UnitPrice")
                    _pricingToolTip.Hide(_items);
            };
            // The pricing ToolTip is disposed together with the form.
            Disposed += (_, _) => _pricingToolTip.Dispose();
            BuildItemsContextMenu();
        }

        /// <summary>
        /// For sales the VAT column is hidden when the partner is an exempt sale per
        /// PartnerIssuers, or, with no partner, when VatPolicy marks the business exempt; purchases
        /// never hide it. The column and total change only when that state flips.
        /// </summary>
        private void UpdatePartnerInfo()
        {
            var partner = ResolvePartner();
            bool vatHidden = _kind == TransactionKind.Sale
                && (partner == null ? VatPolicy.IsExemptBusiness(_db) : PartnerIssuers.ExemptSale(_db, partner.Id));
            if (vatHidden != _vatHidden)
            {
                _vatHidden = vatHidden;
                GridLayoutKit.SetProgramVisible(_items.Columns["Vat"], !_vatHidden);
                UpdateTotalLabel();
            }
            if (partner == null)
            {
                _partnerInfoKey = null;
                _partnerInfoData = null;
                SetPartnerInfoText("거래처를 선택하면 전미수·최근 거래가 여기에 표시됩니다.", "");
                _partnerInfo.ForeColor = UiTheme.TextFaint;
                return;
            }
            (long, string, long, DateTime, DateTime) key = (partner.Id, partner.Name, AppDb.DataVersion, DateTime.Today, _date.Value.Date);
            if (_partnerInfoKey == key) return;
            _partnerInfoKey = key;
            // Counts only the reads actually attempted, after the cache check.
            PartnerInfoQueryCountForTest++;
            try
            {
                _partnerInfoData = ReadPartnerInfo(partner, true);
                RenderPartnerInfo();
            }
            catch (Exception)
            {
                _partnerInfoKey = null;
                _partnerInfoData = null;
                SetPartnerInfoText("", "");
            }
        }
    }
}
