using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace JalvaTec
{
    /// <summary>
    /// Side panel (cash-book show-price): last input prices of the same item by partner —
    /// the trader's quick price memory without leaving the slip. The item filter follows the caller;
    /// clicking either tab switches the feed to the purchase or sale side. It can also be detached
    /// into its own non-modal floating window for a bigger read, so the slip stays usable.
    /// </summary>
    sealed class RecentPricePanel : UserControl
    {
        private readonly AppDb _db;
        private readonly Button _buyTab = new StandardActionButton();
        private readonly Button _sellTab = new StandardActionButton();
        private readonly NumericUpDown _count = new()
        {
            Minimum = 3, Maximum = 30, Value = 8, Width = 44,
        };
        private readonly DataGridView _grid = UiHelpers.Grid("RecentPrice.inline");
        /// <summary>
        /// This is the tab currently selected. _rowsAreSale follows it only when a refresh runs.
        /// </summary>
        private bool _modeSale;
        private readonly Button _detachBtn = new StandardActionButton();
        private string _itemFilter = "";
        private readonly Label _title = new StandardIconLabel
        {
            AutoSize = true,
            Font = new Font("맑은 고딕", 9f, FontStyle.Bold),
            ForeColor = Color.FromArgb(20, 83, 45),
            Margin = new Padding(0, 5, 6, 0),
        };
        private readonly Label _hint = new StandardIconLabel
        {
            Dock = DockStyle.Fill,
            Font = new Font("맑은 고딕", 7.5f),
            ForeColor = UiTheme.TextSecondary,
            MinimumSize = new Size(0, 20),
        };
        // Debounce for rapid filter requests — the tick applies the last pending value.
        internal const int FilterDebounceMs = 180;
        private readonly Timer _filterDebounce = new() { Interval = FilterDebounceMs };
        private string? _pendingFilter;
        /// <summary>
        /// This counts batched on-hand queries, not individual product ids.
        /// </summary>
        internal int OnHandQueryCountForTest { get; private set; }
        /// <summary>Product on-hand cache, scoped to the snapshot DataVersion.</summary>
        private readonly Dictionary<long, decimal> _onHandCache = new();
        private long _onHandVersion = -1;
        public event Action<decimal>? PriceApplied;
        public event Action<bool>? DetachedChanged;
        private readonly TransactionKind? _entryKind;
        /// <summary>True until the first refresh runs after a deferred construction.</summary>
        private bool _initialLoadPending;
        // 예전 장부 이력 행은 옅은 회색으로 구분한다.
        private static readonly Color HistoryBack = Color.FromArgb(233, 237, 242);
        private static readonly Color HistoryFore = UiTheme.TextMuted;
        /// <summary>이력 행의 단가 칸 — 회색 줄 안에서 숫자만 푸른 계열로 강조한다.</summary>
        private static readonly Color HistoryPriceFore = Color.FromArgb(91, 118, 176);
        internal const string HistoryTip = "예전 장부에서 가져온 단가 기록입니다(전표 아님).\n단가를 참고하거나 적용할 수 있고, 잔액·재고에는 들어가지 않습니다.";
        private bool _rowsAreSale;   // whether the feed is the 매출처 side (prices = sale prices)
        private readonly bool _referenceOnly;   // reports reuse: show prices, never apply one
        // Shared fonts, created once rather than per control or per click.
        private static readonly Font CompactHeaderFont = new("맑은 고딕", 9f, FontStyle.Bold);
        private static readonly Font TabFontActive = new("맑은 고딕", 8.5f, FontStyle.Bold);   // 선택 탭
        private static readonly Font TabFontIdle = new("맑은 고딕", 8.5f, FontStyle.Regular);   // 비선택 탭
        public RecentPricePanel(AppDb db, bool defaultSale, bool referenceOnly = false, bool deferInitialLoad = false, TransactionKind? entryKind = null)
        {
            _db = db;
            _modeSale = defaultSale;
            _rowsAreSale = defaultSale;
            _referenceOnly = referenceOnly;
            _entryKind = entryKind;
            Dock = DockStyle.Fill;
            BackColor = Color.FromArgb(244, 247, 245);
            Padding = new Padding(6);
            _filterDebounce.Tick += (_, _) => FlushPendingFilter();
            BuildUI();
            if (deferInitialLoad)
            {
                // RefreshPrices normally styles the tabs. With the load deferred, the tabs are
                // styled now so they show the right side from the start.
                ApplyTabStyle(_buyTab, active: !_modeSale);
                ApplyTabStyle(_sellTab, active: _modeSale);
                _initialLoadPending = true;
                HandleCreated += (_, _) =>
                {
                    // HandleCreated can fire again when the handle is recreated. Once the first
                    // refresh has happened, later handle creations do nothing here.
                    if (!_initialLoadPending)
                        return;
                    // A one-shot 1 ms timer lets the first load run after handle creation has
                    // finished. It runs once the message loop takes over, not inside the
                    // HandleCreated callback.
                    var once = new Timer { Interval = 1 };
                    once.Tick += (_, _) =>
                    {
                        once.Stop(); once.Dispose();
                        // A RefreshPrices that ran in the meantime, for example from
                        // SetItemFilter, has already cleared the flag, so this deferred load is
                        // skipped. A panel disposed before the tick also skips it.
                        if (_initialLoadPending && !IsDisposed)
                            RefreshPrices();
                    };
                    once.Start();
                };
            }
            else
            {
                RefreshPrices();
            }
        }
        /// <summary>True while the first <see cref="RefreshPrices"/> is still deferred.</summary>
        internal bool InitialLoadPendingForTest { get => _initialLoadPending; }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Stopping the timer before disposal prevents a debounce tick from reaching a
                // panel that is going away.
                _filterDebounce.Stop();
                _filterDebounce.Dispose();
            }
            base.Dispose(disposing);
        }
        /// <summary>Non-null while the panel is detached into its own floating window.</summary>
        private Form? _float;
        public bool IsDetached => _float != null;

        private Control? _home;
        private TableLayoutPanel? _homeTable;
        private int _homeCol, _homeRow;

        /// <summary>Disposes the floating window without putting the panel back.</summary>
        public void CloseFloat()
        {
            if (_float == null) return;
            var floatForm = _float;
            // Clearing the field before disposing means any Restore reached while the window goes
            // away returns early. The panel is still a child of the window, so it is disposed
            // together with it and never returns home.
            _float = null;
            floatForm.Dispose();
        }

        private void BuildUI()
        {
            // Visible border — the grid has no edge of its own, so the panel boundary was easy to miss.
            Paint += (_, e) =>
            {
                // A pen is created and released on every paint.
                using var border = new Pen(Color.FromArgb(156, 163, 175));
                e.Graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
            };
            var left = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 4,
            };
            left.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            left.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));   // keeps the 매입처단가/매출처단가 tabs in view
            left.RowStyles.Add(new RowStyle(SizeType.Percent, 100));    // grid splits remaining with the fixed rows
            left.RowStyles.Add(new RowStyle(SizeType.AutoSize));        // hint growing up can't shrink the grid
            Controls.Add(left);

            var header = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = true, MinimumSize = new Size(0, 38) };
            _title.Text = "최근 입력단가";
            header.Controls.Add(_title);
            header.Controls.Add(new StandardIconLabel { Text = "표시:", AutoSize = true, Font = new Font("맑은 고딕", 8.5f), ForeColor = UiTheme.TextSecondary, Margin = new Padding(2, 7, 2, 0) });
            // Changing the row count (3 to 30) refreshes at once, with no debounce.
            _count.ValueChanged += (_, _) => RefreshPrices();
            header.Controls.Add(_count);
            _detachBtn.Text = "분리";
            _detachBtn.AutoSize = true;
            _detachBtn.MinimumSize = new Size(56, 24);
            _detachBtn.Size = new Size(56, 24);
            _detachBtn.FlatStyle = FlatStyle.Flat;
            _detachBtn.BackColor = Color.White;
            _detachBtn.ForeColor = UiTheme.TextStrong;
            _detachBtn.Font = new Font("맑은 고딕", 8.5f, FontStyle.Bold);
            _detachBtn.Cursor = Cursors.Hand;
            _detachBtn.Margin = new Padding(8, 3, 0, 0);
            _detachBtn.FlatAppearance.BorderColor = UiTheme.Border;
            new HelpTip().SetToolTip(_detachBtn, "최근단가 패널을 별도 창으로 분리해 크게 봅니다. 다시 누르면 원위치.");
            _detachBtn.Click += (_, _) => ToggleDetach();
            header.Controls.Add(_detachBtn);
            left.Controls.Add(header, 0, 0);
            var tabBar = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
            SetupTab(_buyTab, "매입처단가", isSale: false);
            SetupTab(_sellTab, "매출처단가", isSale: true);
            tabBar.Controls.Add(_buyTab);
            tabBar.Controls.Add(_sellTab);
            left.Controls.Add(tabBar, 0, 1);

            _grid.RowHeadersVisible = false;
            // Header-only tint: the header reads as a header, the body keeps the grid defaults.
            _grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(229, 235, 231);
            _grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.FromArgb(20, 83, 45);
            _grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = Color.FromArgb(229, 235, 231);
            _grid.ColumnHeadersDefaultCellStyle.SelectionForeColor = Color.FromArgb(20, 83, 45);
            _grid.DefaultCellStyle.SelectionBackColor = Color.FromArgb(209, 250, 229);
            _grid.DefaultCellStyle.SelectionForeColor = UiTheme.TextPrimary;
            _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            _grid.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.False;
            _grid.ColumnHeadersDefaultCellStyle.Font = CompactHeaderFont;
            _grid.Columns.Add("Partner", "업체");
            _grid.Columns.Add("Product", "품목");
            _grid.Columns.Add("Origin", "원산지");
            _grid.Columns.Add("Grade", "등급");
            _grid.Columns.Add("Spec", "규격");
            _grid.Columns.Add("UnitName", "단위");
            _grid.Columns.Add("Qty", "수량");
            _grid.Columns.Add("Stock", "재고");
            _grid.Columns.Add("Price", "단가");
            _grid.Columns.Add("RealCost", "실매입");
            _grid.Columns.Add("Date", "날짜");
            _grid.Columns["Partner"].Width = 72;
            _grid.Columns["Origin"].Width = 60;
            _grid.Columns["Grade"].Width = 44;
            _grid.Columns["Spec"].Width = 60;
            _grid.Columns["UnitName"].Width = 44;
            _grid.Columns["Qty"].Width = 44;
            _grid.Columns["Stock"].Width = 46;
            _grid.Columns["Price"].Width = 60;
            _grid.Columns["RealCost"].Width = 60;
            _grid.Columns["Date"].Width = 46;
            _grid.Columns["Qty"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            // 재고 is emphasized by weight only, never by size.
            _grid.Columns["Stock"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            _grid.Columns["Stock"].DefaultCellStyle.Font = new Font("맑은 고딕", 9f, FontStyle.Bold);
            _grid.Columns["Stock"].ToolTipText = "지금 남아 있는 수량입니다 — 매입하면 늘고 매출하면 줄어듭니다(실사·폐기 조정 반영).\n[재고 현황] 화면과 같은 값입니다.";
            ApplyDetailColumns();
            _grid.Columns["Product"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            _grid.Columns["Price"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            _grid.Columns["Price"].DefaultCellStyle.ForeColor = Color.FromArgb(30, 64, 175);
            var realCostCol = _grid.Columns["RealCost"];
            realCostCol.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            realCostCol.DefaultCellStyle.ForeColor = UiTheme.Danger;
            realCostCol.ToolTipText = "실매입단가 = 단가 + 상장수수료 ÷ 수량 (보기용)\n수수료가 없는 줄은 비어 있습니다. 단가 칸은 공판장 계산서 단가 그대로입니다.";
            // 실매입 is shown only when some feed row has a commission (see RefreshPrices).
            realCostCol.Visible = false;
            realCostCol.MinimumWidth = 44;
            _grid.CellDoubleClick += (_, e) =>
            {
                // Column index -1 is the row-header area, which falls through to ApplySelected.
                // That method rejects out-of-range rows.
                if (e.ColumnIndex >= 0 && _grid.Columns[e.ColumnIndex].Name == "Stock")
                    AdjustStock(e.RowIndex);
                else
                    ApplySelected(e.RowIndex);
            };
            _grid.KeyDown += (_, e) =>
            {
                if (e.KeyCode == Keys.Enter)
                {
                    ApplySelected(_grid.CurrentRow?.Index ?? -1);
                    // Suppressing the key stops the grid's default Enter behaviour of moving to
                    // the next row after applying.
                    e.Handled = true;
                    e.SuppressKeyPress = true;
                }
            };
            left.Controls.Add(_grid, 0, 2);
            // Nothing is loaded yet, so only the reference-only legend can show here.
            _hint.Text = HintText(false);   // legend only
            _hint.Visible = _hint.Text.Length > 0;
            left.Controls.Add(_hint, 0, 3);
        }
        /// <summary>Legend line: the history/reference-only note, plus the 실매입 note when a sale
        /// entry applies the purchase real cost.</summary>
        private string HintText(bool hasHistory, bool appliesRealCost = false)
        {
            var parts = new List<string>();
            if (hasHistory)
                parts.Add(_referenceOnly ? "회색 행 = 예전 장부 단가(참고용)" : "회색 행 = 예전 장부 단가");
            else if (_referenceOnly)
                parts.Add("참고용");
            // A reference-only panel applies nothing, so the note about which price gets applied
            // is left out.
            if (appliesRealCost && !_referenceOnly)
                parts.Add("수수료 붙은 매입 줄은 실매입 단가로 적용");
            // With no parts the result is an empty string, and the hint row is then hidden.
            return string.Join(" · ", parts);
        }
        private void SetupTab(Button button, string text, bool isSale)
        {
            button.Text = text;
            // Sized so both tabs fit on one row.
            button.Height = 26;
            button.Width = 76;
            button.FlatStyle = FlatStyle.Flat;
            // 활성/비활성 폰트는 ApplyTabStyle이 정적 인스턴스 중에서 고른다.
            button.Font = new Font("맑은 고딕", 8.5f);
            button.Cursor = Cursors.Hand;
            button.Margin = new Padding(0, 0, 4, 0);
            button.Click += (_, _) =>
            {
                _modeSale = isSale;
                RefreshPrices();
            };
        }
        /// <summary>Sets the item filter and refreshes; an unchanged value is ignored.</summary>
        public void SetItemFilter(string productName)
        {
            // A direct filter supersedes any pending debounced change — its stale tick must not
            // clobber it with the older value.
            CancelPendingFilter();
            // Null becomes an empty string and surrounding blanks are dropped. The comparison is
            // ordinal, so a change in case counts as a new filter.
            var trimmed = (productName ?? "").Trim();
            if (string.Equals(trimmed, _itemFilter, StringComparison.Ordinal))
                return;
            _itemFilter = trimmed;
            RefreshPrices();
        }

        /// <summary>Debounced filter change — a quick burst is coalesced into one
        /// SetItemFilter after the quiet window.</summary>
        public void RequestItemFilter(string productName)
        {
            var trimmed = (productName ?? "").Trim();
            // Nothing pending and the value is already applied: nothing to do.
            if (_pendingFilter is null && string.Equals(trimmed, _itemFilter, StringComparison.Ordinal))
                return;
            _pendingFilter = trimmed;
            // Stop then Start restarts the quiet window. Each new request pushes the flush a
            // further 180 ms out, so only the last value of a burst is applied.
            _filterDebounce.Stop();
            _filterDebounce.Start();
        }

        public void FlushPendingFilter()
        {
            // Stopping first keeps this to a single flush. The pending value is consumed even when
            // the panel is already disposed.
            _filterDebounce.Stop();
            var value = _pendingFilter;
            if (value is null) return;
            _pendingFilter = null;
            if (IsDisposed) return;
            // SetItemFilter also cancels pending state and ignores an unchanged value, so flushing
            // a value that is already applied does not refresh.
            SetItemFilter(value);
        }

        private void CancelPendingFilter()
        {
            _filterDebounce.Stop();
            _pendingFilter = null;
        }

        internal bool HasPendingFilterForTest => _pendingFilter is not null;
        internal string ItemFilterForTest => _itemFilter;

        /// <summary>Forget the cached stock figures so the next refresh queries them again.</summary>
        public void InvalidateStock()
        {
            _onHandCache.Clear();
            // Resetting the version means the next OnHandFor treats the cache as stale even if
            // DataVersion has not moved.
            _onHandVersion = -1;
        }

        /// <summary>On-hand per requested id, querying only the ids not yet cached for the
        /// current DataVersion.</summary>
        private Dictionary<long, decimal> OnHandFor(IEnumerable<long> productIds)
        {
            // The cache is valid for a single DataVersion. Any change in the version drops every
            // cached figure before the lookup.
            long version = AppDb.DataVersion;
            if (_onHandVersion != version)
            {
                _onHandCache.Clear();
                _onHandVersion = version;
            }
            // Ids of zero or below are never queried. Duplicates are collapsed, and only ids
            // missing from the cache reach the database, in one batched call.
            var wanted = productIds.Where(id => id > 0 && !_onHandCache.ContainsKey(id)).Distinct().ToList();
            if (wanted.Count > 0)
            {
                OnHandQueryCountForTest++;
                var snapshot = _db.GetOnHandByProducts(wanted);
                // An id that is absent from the snapshot is cached as 0, so it is not queried
                // again under the same version.
                foreach (var id in wanted) _onHandCache[id] = snapshot.GetValueOrDefault(id);
            }
            // This returns the live cache, not a copy. Its contents change on the next call or
            // after InvalidateStock.
            return _onHandCache;
        }

        public void RefreshPrices()
        {
            // Clearing this flag first is what cancels a still-queued deferred first load.
            _initialLoadPending = false;
            ApplyTabStyle(_buyTab, active: !_modeSale);
            ApplyTabStyle(_sellTab, active: _modeSale);
            _grid.SuspendLayout();
            _grid.Rows.Clear();
            var wantKind = _modeSale ? TransactionKind.Sale : TransactionKind.Purchase;
            var rows = _db.GetRecentItemPriceEntries(wantKind, (int)_count.Value, _itemFilter);
            // 재고 per product — only for real slip rows, never for history lines.
            var onHand = OnHandFor(rows
                .Where(entry => !entry.FromHistory)
                .Select(entry => entry.Row.ProductId));
            var stockColIdx = _grid.Columns["Stock"].Index;
            var priceColIdx = _grid.Columns["Price"].Index;
            // This records which side the displayed rows came from. PriceToApply uses it to decide
            // whether the 실매입 column holds purchase costs.
            _rowsAreSale = _modeSale;
            var anyRealCost = false;
            // Rows are built detached and added in one AddRange.
            var rowsToAdd = new List<DataGridViewRow>(rows.Count);
            foreach (var entry in rows)
            {
                var r = entry.Row;
                // History lines and lines without a product id get no stock, which leaves the cell
                // blank. Linked products with zero stock show "0".
                decimal? onHandQty = entry.FromHistory || r.ProductId <= 0
                    ? null
                    : onHand.GetValueOrDefault(r.ProductId);
                var realCost = RealCostOf(entry, _modeSale);
                anyRealCost |= realCost.HasValue;
                var gridRow = new DataGridViewRow();
                gridRow.CreateCells(_grid,
                    r.PartnerName, r.ProductName, r.Origin, r.Grade, r.Spec, r.Unit,
                    r.Quantity == 0m ? "" : r.Quantity.ToString("0.##"),
                    // 재고 — 음수는 음수로 그대로 보인다.
                    onHandQty is null ? "" : onHandQty.Value.ToString("0.##"),
                    UiHelpers.Money(r.UnitPrice), realCost is decimal cost ? UiHelpers.Money(cost) : "",
                    r.Date.ToString("MM-dd"));
                gridRow.Tag = entry;   // the real row or a history line
                var stockCell = gridRow.Cells[stockColIdx];
                if (entry.FromHistory)
                {
                    // 예전 장부 줄은 행 배경/글자를 옅게, 단가 칸만 옅은 파랑으로 구분한다.
                    gridRow.DefaultCellStyle.BackColor = HistoryBack;
                    gridRow.DefaultCellStyle.ForeColor = HistoryFore;
                    gridRow.Cells[priceColIdx].Style.ForeColor = HistoryPriceFore;
                    foreach (DataGridViewCell cell in gridRow.Cells)
                        cell.ToolTipText = HistoryTip;
                }
                else if (onHandQty is decimal qty)
                {
                    var value = qty;
                    // The unit is appended only when it is not blank after trimming.
                    var unit = r.Unit.Trim().Length > 0 ? " " + r.Unit.Trim() : "";
                    stockCell.ToolTipText = $"{r.ProductName} 현재고 {value:0.##}{unit}\n매입 − 매출 + 조정(실사·폐기)으로 계산합니다.";
                    // A negative stock is kept as is, colored red, and the tooltip gets an
                    // explanation. Zero is shown faint.
                    if (value < 0)
                    {
                        stockCell.Style.ForeColor = Color.FromArgb(185, 28, 28);
                        stockCell.ToolTipText += "\n기초재고를 아직 넣지 않았거나 매입 기록이 빠졌을 수 있습니다 ([재고 현황]에서 실사로 맞출 수 있습니다).";
                    }
                    else if (value == 0)
                    {
                        stockCell.Style.ForeColor = UiTheme.TextFaint;
                    }
                }
                else
                {
                    // No product id: a record not linked to the product master.
                    stockCell.ToolTipText = "품목이 연결되지 않은 예전 기록이라 재고를 셀 수 없습니다.";
                }
                rowsToAdd.Add(gridRow);
            }
            // All rows are added in a single call inside the suspended layout, so the grid lays
            // out once per refresh.
            _grid.Rows.AddRange(rowsToAdd.ToArray());
            GridColumnStore.SetColumnVisible(_grid, _grid.Columns["RealCost"], anyRealCost, width: 60);
            _grid.ResumeLayout();
            // There are three titles. Without a filter it shows the generic title. With a filter
            // and no rows it shows "X — 이력 없음", and otherwise "최근단가: X".
            _title.Text = _itemFilter.Length == 0
                ? "최근 입력단가"
                : rows.Count == 0 ? _itemFilter + " — 이력 없음" : "최근단가: " + _itemFilter;
            // RealCostOf yields nothing for sale rows, so the 실매입 note can appear only on the
            // purchase tab while a sale is being entered.
            _hint.Text = HintText(rows.Any(x => x.FromHistory), anyRealCost && _entryKind == TransactionKind.Sale);
            _hint.Visible = _hint.Text.Length > 0;   // 문구가 비면 빈 줄을 아예 숨긴다
        }

        /// <summary>Double-click on 재고: count the stock and save the difference as an
        /// adjustment line.</summary>
        private void AdjustStock(int rowIndex)
        {
            if (rowIndex < 0 || rowIndex >= _grid.Rows.Count
                || _grid.Rows[rowIndex].Tag is not RecentPriceEntry entry)
                return;
            var row = entry.Row;
            if (entry.FromHistory)
            {
                // A history line is reference-only — stock belongs to real slip rows.
                MessageBox.Show(this,
                    "이 줄(회색)은 예전 장부에서 가져온 단가 기록이라 재고를 셀 수 없습니다.\n" +
                    "재고는 [재고 현황] 화면이나 실제 매입·매출 줄의 [재고] 칸에서 맞춰 주세요.",
                    "재고 조정");
                return;
            }
            if (row.ProductId <= 0)
            {
                MessageBox.Show(this,
                    "이 줄은 품목이 연결되지 않은 예전 기록이라 재고를 셀 수 없습니다.\n" +
                    "품목을 한 번 고쳐 저장하면 그 다음부터 재고가 잡힙니다.",
                    "재고 조정");
                return;
            }
            // Queried directly rather than through the cache, so the dialog starts from the
            // current figure.
            var onHand = _db.GetOnHandByProducts(new[] { row.ProductId })
                .GetValueOrDefault(row.ProductId);
            using var dialog = new StockCountDialog(row.ProductName, row.Unit, onHand);
            // Cancel ends the adjustment as well, leaving stock untouched.
            if (dialog.ShowDialog(this) != DialogResult.OK || dialog.Difference == 0m)
                return;                              // 차이가 없는 확인은 조정 줄을 남기지 않는다
            // 실사 조정 줄로 남긴다.
            _db.SaveStockAdjustment(row.ProductId, DateTime.Today, dialog.Difference, "실사", "");
            // The adjustment changes stock, so the cached figures are dropped before the refresh
            // shows the new value.
            InvalidateStock();
            RefreshPrices();
        }

        /// <summary>Width the inline panel needs: floor widths of its columns, padding, the
        /// vertical scrollbar and a DPI-scaled margin.</summary>
        public int PreferredInlineWidth
        {
            get
            {
                // The margin scales with DPI. At 144 DPI the 44 becomes 66 pixels.
                const int detailWidth = 44;
                // Only the columns that are always visible count. The detail columns and 실매입 are
                // left out.
                int floor = new[] { "Partner", "Product", "Origin", "Qty", "Stock", "Price", "Date" }
                    .Sum(c => GridColumnStore.HeaderMinWidth(_grid.Columns[c]));
                return floor + Padding.Horizontal + SystemInformation.VerticalScrollBarWidth
                    + (int)(detailWidth * (this.DeviceDpi / 96f));
            }
        }

        /// <summary>Detail columns (등급·규격·단위) are shown only while the panel is detached.</summary>
        private void ApplyDetailColumns()
        {
            // This follows IsDetached, so callers must set or clear _float before calling it.
            var visible = IsDetached;
            foreach (var name in new[] { "Grade", "Spec", "UnitName" })
                _grid.Columns[name].Visible = visible;
        }

        internal string TitleForTest => _title.Text;
        internal int RowCountForTest => _grid.Rows.Count;
        internal bool DetailColumnsVisibleForTest => _grid.Columns["Grade"].Visible;
        /// <summary>재고 cell text at a grid row index.</summary>
        internal string StockAtForTest(int rowIndex) =>
            rowIndex < 0 || rowIndex >= _grid.Rows.Count ? "" : Convert.ToString(_grid.Rows[rowIndex].Cells["Stock"].Value) ?? "";
        internal bool StockColumnVisibleForTest => _grid.Columns["Stock"].Visible;
        /// <summary>Grid column index of 재고.</summary>
        internal int StockColumnIndexForTest => _grid.Columns["Stock"].Index;
        /// <summary>Product id backing a grid row (0 when there is none or the index is out of range).</summary>
        internal long ProductIdAtForTest(int rowIndex) =>
            rowIndex < 0 || rowIndex >= _grid.Rows.Count ? 0
            : _grid.Rows[rowIndex].Tag is RecentPriceEntry entry ? entry.Row.ProductId : 0;
        /// <summary>Whether the row carries a history line (회색 행).</summary>
        internal bool IsHistoryAtForTest(int rowIndex) =>
            rowIndex >= 0 && rowIndex < _grid.Rows.Count && _grid.Rows[rowIndex].Tag is RecentPriceEntry { FromHistory: true };
        internal string CellAtForTest(int rowIndex, string column) =>
            rowIndex < 0 || rowIndex >= _grid.Rows.Count ? "" : Convert.ToString(_grid.Rows[rowIndex].Cells[column].Value) ?? "";
        internal Color RowForeAtForTest(int rowIndex) => _grid.Rows[rowIndex].DefaultCellStyle.ForeColor;
        internal Color RowBackAtForTest(int rowIndex) => _grid.Rows[rowIndex].DefaultCellStyle.BackColor;
        internal string ToolTipAtForTest(int rowIndex, string column) => _grid.Rows[rowIndex].Cells[column].ToolTipText;
        internal string HintForTest => _hint.Text;

        private static void ApplyTabStyle(Button button, bool active)
        {
            // 선택 탭은 짙은파랑 배경+흰 글씨, 비선택 탭은 흰 배경.
            var tabBlue = Color.FromArgb(31, 58, 95);
            button.BackColor = active ? tabBlue : Color.White;
            button.ForeColor = active ? Color.White : UiTheme.TextStrong;
            button.Font = active ? TabFontActive : TabFontIdle;
            button.FlatAppearance.BorderColor = active ? Color.FromArgb(18, 38, 63) : UiTheme.TextFaint;
        }

        /// <summary>Emits the selected row's price, unless the panel is reference-only.</summary>
        private void ApplySelected(int rowIndex)
        {
            // A reference-only panel never emits a price. Index -1 arrives from a header
            // double-click or when Enter is pressed with no current row.
            if (_referenceOnly || rowIndex < 0 || rowIndex >= _grid.Rows.Count)
                return;
            // A pending debounced filter change means the grid is about to change — flush it
            // instead of applying a row from the old feed.
            if (_pendingFilter is not null)
            {
                FlushPendingFilter();
                return;
            }
            PriceApplied?.Invoke(PriceToApply(rowIndex));
        }

        /// <summary>The price ApplySelected emits: the 실매입 cost of a purchase row when entering
        /// a sale and that cell is filled, otherwise the 단가 cell.</summary>
        private decimal PriceToApply(int rowIndex)
        {
            var cells = _grid.Rows[rowIndex].Cells;
            // The real cost is applied only when entering a sale, the rows are purchase rows, and
            // the 실매입 cell is non-empty. The value is parsed back from the displayed text, so the
            // applied figure is the one the user sees.
            if (_entryKind == TransactionKind.Sale && !_rowsAreSale &&
                Convert.ToString(cells["RealCost"].Value) is { Length: > 0 } realCost)
                return UiHelpers.DecimalFrom(realCost);
            return UiHelpers.DecimalFrom(cells["Price"].Value);
        }
        /// <summary>Effective unit cost (단가 + 수수료 through PurchaseMath) for a purchase line
        /// with a commission; null for sale rows, history lines and lines without commission.</summary>
        private static decimal? RealCostOf(RecentPriceEntry entry, bool saleRows)
        {
            var r = entry.Row;
            // A real cost exists only for a non-history purchase line with a commission. The
            // column tooltip gives 단가 + 수수료 ÷ 수량, for example 10,000 with a 5,000 commission on 10
            // units gives 10,500.
            return saleRows || entry.FromHistory || !PurchaseMath.HasCommission(r.CommissionAmount, r.CommissionRate)
                ? null
                : PurchaseMath.EffectiveUnitCost(r.UnitPrice, r.Quantity, r.CommissionAmount, r.CommissionRate);
        }

        /// <summary>Moves the panel into its own floating window (removing it from its home slot);
        /// pressing again puts it back.</summary>
        private void ToggleDetach()
        {
            if (_float != null) { Restore(); return; }
            var owner = FindForm();
            // Without an owning form there is nothing to own the floating window, so the click
            // does nothing.
            if (owner == null) return;
            // The parent and, for a table, the exact cell are remembered so Restore puts the panel
            // back where it was.
            _home = Parent;
            _homeTable = _home as TableLayoutPanel;
            if (_homeTable != null)
            {
                var pos = _homeTable.GetCellPosition(this);
                _homeCol = pos.Column;
                _homeRow = pos.Row;
            }
            _home?.Controls.Remove(this);
            var floatForm = new FitDialogForm
            {
                Text = "최근 입력단가 (분리)",
                StartPosition = FormStartPosition.CenterScreen,
                ClientSize = new Size(560, 720),
                MinimumSize = new Size(360, 320),
                ShowInTaskbar = true,
                Icon = owner.Icon,
                Font = UiHelpers.BaseFont,
            };
            Dock = DockStyle.Fill;
            floatForm.Controls.Add(this);
            floatForm.FormClosing += (_, _) => Restore();   // handles the owner going away first
            _float = floatForm;
            // Detached = plenty of room — show the detail columns too.
            GridColumnStore.SetKey(_grid, "RecentPrice.float");
            ApplyDetailColumns();
            _detachBtn.Text = "원위치";
            DetachedChanged?.Invoke(true);
            floatForm.Show(owner);
            // A refresh after showing the window fills the newly visible detail columns.
            RefreshPrices();
        }

        /// <summary>Puts the panel back into its home slot and closes the window (if not already).</summary>
        private void Restore()
        {
            if (_float == null || _home == null) return;
            var wasDetached = _float;
            // Restore runs twice when the window is closed from the panel. It runs once here, then
            // again from the window's FormClosing when Close is called below. Clearing _float
            // first makes that second run return at the top.
            _float = null;                 // marks "restoring" — also disarms Restore's own re-entry
            wasDetached.Controls.Remove(this);
            // Dock is reset because the home slot may be a table cell or a plain container.
            Dock = DockStyle.Fill;
            if (_homeTable != null) _homeTable.Controls.Add(this, _homeCol, _homeRow);
            else _home.Controls.Add(this);
            // This switches back to the inline column settings before the detail columns are
            // hidden again.
            GridColumnStore.SetKey(_grid, "RecentPrice.inline");
            ApplyDetailColumns();
            _detachBtn.Text = "분리";
            DetachedChanged?.Invoke(false);
            // When the user closes the window, this method is already running from its FormClosing
            // handler, so only a window that is still alive is closed here.
            if (!wasDetached.IsDisposed)
                wasDetached.Close();
            RefreshPrices();
        }
        internal void ApplySelectedForTest(int rowIndex) => ApplySelected(rowIndex);
        internal bool RealCostColumnVisibleForTest => _grid.Columns["RealCost"].Visible;
        internal void ShowPurchaseTabForTest(bool purchase) { _modeSale = !purchase; RefreshPrices(); }
        internal void DetachForTest() => ToggleDetach();
        internal Form? FloatForTest => _float;
    }
}
