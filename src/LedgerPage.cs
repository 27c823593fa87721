using System.Text.Json;
using ZXing;
using ZXing.Common;
using WinFormsControl = System.Windows.Forms.Control;

namespace JalvaTec;

/// <summary>Ledger for sales or purchases with per-transaction payment rows.</summary>
internal sealed partial class LedgerPage : UserControl, IPageActivated
{
    private System.Windows.Forms.ToolStripItem? _posMenuItem;
    private System.Windows.Forms.Button? _posSendButton;

    private readonly AppDb _db;
    private readonly TransactionKind _kind;
    private readonly bool _statementMode;
    private readonly Action<string> _openPage;
    private readonly DataGridView _grid = UiHelpers.Grid();
    private Partner? _selectedPartner;
    private readonly Label _partnerLabel = new StandardIconLabel { Text = "전체 (최근)", AutoSize = true, Font = UiHelpers.HeaderFont, Cursor = Cursors.Hand, Margin = new Padding(4, 1, 0, 1) };
    private readonly DateTimePicker _from = new() { Width = 110, Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd" };
    private readonly DateTimePicker _to = new() { Width = 110, Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd" };
    private readonly Label _balance = new StandardIconLabel { AutoSize = true, Font = UiHelpers.HeaderFont, ForeColor = UiTheme.DangerDark };
    private readonly DataGridView _detail = UiHelpers.Grid();
    private List<Partner> _partners = [];
    private bool _loadingRows;
    private readonly HashSet<long> _checked = [];
    private readonly HashSet<long> _pendingChecks = [];
    private readonly Dictionary<long, DataGridViewRow> _rowById = [];
    private bool _multiActive;
    private HashSet<long>? _multiSnapshot;
    private bool _selColumnPending;
    private readonly CheckBox _itemNames = new() { Text = "품목 모두 보기", AutoSize = true, Margin = new Padding(6, 1, 2, 1) };
    private readonly Label _checkedLabel = new StandardIconLabel { AutoSize = true, Font = UiHelpers.SummaryFont };
    internal const string EinvIssued = "e발행";
    private Dictionary<long, LedgerSameDay.Mark> _sameDay = [];
    private System.Windows.Forms.ToolStripItem? _sameDayOkMenuItem;

    private bool _suspendReload;
    private readonly FlowLayoutPanel _bar;
    private readonly Button _add;
    private readonly Control[] _toolbarPartnerBlock;
    private readonly Control[] _toolbarPeriodBlock;
    private readonly TableLayoutPanel _root;
    private readonly Control _addHost;
    private bool _toolbarLayoutQueued;
    private readonly Button _clearPartner = UiHelpers.QuickRangeButton("✕");
    private readonly Label _detailSummary = new StandardIconLabel { Dock = DockStyle.Fill, Font = UiHelpers.SummaryFont, ForeColor = UiTheme.TextSecondary };
    private readonly Label _countLabel = new StandardIconLabel { AutoSize = true, Font = UiHelpers.SummaryFont };
    private readonly Label _totalLabel = new StandardIconLabel { AutoSize = true, Font = UiHelpers.SummaryFont };
    private readonly Label _paidLabel = new StandardIconLabel { AutoSize = true, Font = UiHelpers.SummaryFont };
    private readonly Label _outstandingLabel = new StandardIconLabel { AutoSize = true, Font = UiHelpers.SummaryFont };
    // The two transaction kinds lay out differently, so each stores its own gridline split.
    internal const string SplitKeySale = "ledger.split.sale";
    internal const string SplitKeyPurchase = "ledger.split.purchase";
    private Panel? _bottomPanel;   // outer wrapper: totals label + blank request area
    private FlowLayoutPanel? _bottomLabels; // Stored so the two-row bottom bar can re-hang the
                                            // request area without finding it by type again.
    private FlowLayoutPanel? _bottomButtons;
    private Button? _batchDeleteButton;    // disabled to match the toolbar-row delete button
    private bool? _bottomTwoRows;// null until the first pass. Roomy (legacy stacked) vs cramped.
    private const int DetailCornerWidth = 80;
    // Shipper/drivers column width.
    private const int DetailShipperWidth = 90;
    private const string CornerSubtotalTag = "corner-subtotal";
    private HashSet<long>? _usedPartnerIds;
    private readonly System.Windows.Forms.ListBox _partnerList = new() { Dock = DockStyle.Fill, IntegralHeight = false, BorderStyle = BorderStyle.None, ItemHeight = 22 };
    private readonly System.Windows.Forms.TextBox _partnerListSearch = new() { BorderStyle = BorderStyle.None };
    private readonly Label _partnerListCount = new StandardIconLabel { Dock = DockStyle.Bottom, Height = 22, ForeColor = UiTheme.TextMuted, TextAlign = ContentAlignment.MiddleLeft };
    // Sentinel first row of the partner pick list.
    private const string AllPartnersRowText = "◀ 전체 거래처 (최근 거래)";
    private Panel _partnerSearchFrame = null!;
    private Control _allPartnersBar = null!;
    private List<Partner> _partnerListItems = [];
    // Re-entrancy guard for SelectPartner: clearing _partnerList.SelectedIndex fires SelectedIndexChanged
    // synchronously, which would re-enter SelectPartner before the first call finished.
    private bool _syncingPartnerList;
    // Collapsible wrapper around the active selector (_allPartnersBar or _partnerListSearch):
    // slim header row at the top holds the toggle button + one-line label summary; the panel
    // body hosts the real widget.
    private Panel _partnerPanelBody = null!;
    private Button _partnerPanelToggle = null!;
    // Container that holds whichever of _allPartnersBar / _partnerSearchFrame is currently resting
    // inside it.
    private TableLayoutPanel _partnerPanelHost = null!;
    /// <summary>
    /// Static hooks are shared by every LedgerPage instance, so one that is set applies to both
    /// ledgers until it is cleared.
    /// </summary>
    internal static Func<string, bool>? MoveConfirmForTest;
    internal static Func<List<Partner>, Partner?>? MovePickForTest;
    internal static bool MoveSkipBackupForTest;
    // One-shot "저장됨" inline notice wired to the partner-search row. This avoids covering the toolbar button
    // or the expanded grid with a modal dialog the user must dismiss.
    private FlowLayoutPanel _savedNotice = null!;
    private Label _savedNoticeText = null!;
    private SavedTransactionInfo? _savedNoticeTarget;
    private bool _savedNoticeShown;

    private FlowLayoutPanel _sameDayBar = null!;
    private Label _sameDayBarText = null!;
    private Button _sameDayFilterBtn = null!;
    private Button _sameDayConfirmBtn = null!;
    private bool _sameDayFilterOn;

    private const string DraftRowTag = "draft:";
    private ContextMenuStrip _gridMenu = null!;
    private System.Windows.Forms.ToolStripItem _copySlipMenuItem = null!;
    private System.Windows.Forms.ToolStripItem _payEditMenuItem = null!;
    private System.Windows.Forms.ToolStripItem _deleteMenuItem = null!;
    private System.Windows.Forms.ToolStripItem _batchDeleteMenuItem = null!;
    private System.Windows.Forms.ToolStripItem _batchPrintMenuItem = null!;
    private System.Windows.Forms.ToolStripItem _sendDocMenuItem = null!;
    private (int Row, int Col)? _pendingMenuCell;
    private (int Row, int Col)? _menuCell;
    private System.Windows.Forms.ToolStripItem _dayPrintMenuItem = null!;
    private System.Windows.Forms.ToolStripItem _doorSignMenuItem = null!;
    private System.Windows.Forms.ToolStripItem _batchPreviewMenuItem = null!;

    // Narrow row-select column at the grid's left.
    private const int SelColumnWidth = 36;
    // Set while a click on this column is being applied, so ColumnWidthChanged can tell it
    // apart from an operator's own drag on the column boundary.
    private bool _updatingSelColumn;

    internal static Func<string, DialogResult>? AskForTest;
    internal static Action<List<TransactionDraft>>? IssueForTest;
    internal Func<bool>? MousePressedForTest;
    internal Func<Keys>? ModifiersForTest;
    internal Func<PaymentEditDialog, DialogResult>? ShowPaymentDialogForTest;
    internal Func<PaymentRegisterDialog, DialogResult>? ShowRegisterDialogForTest;
    internal Action<string>? BatchDeleteWarnForTest;
    internal Func<string, bool>? ConfirmDeleteForTest;
    internal Action<TransactionDraft>? OpenStatementForTest;
    internal Func<string, BatchPrintChoice>? BatchPrintPromptForTest;
    internal Func<string, StatementPrintForm.QrMissingChoice>? BatchQrMissingPromptForTest;
    internal StatementBatchPrint? LastBatchForTest;

    /// <summary>
    /// Static and keyed by kind, so a request survives until the matching page is next activated,
    /// and every instance of the same kind shares one slot.
    /// </summary>
    private static readonly Dictionary<TransactionKind, long> PendingPartner = [];

    private void ApplyZoneColors(TableLayoutPanel root, WinFormsControl bar)
    {
        // With colours disabled this returns before the margin and padding below are applied, so
        // spacing also stays at its defaults.
        if (!EntryZoneColors.Enabled)
        {
            return;
        }
        EntryZoneColors.Palette p = EntryZoneColors.For(_kind);
        bar.BackColor = p.Head;

        // The 2-pixel bottom margin keeps a gap between the coloured header bar and the band below
        // it.
        bar.Margin = new Padding(0, 0, 0, 2);

        _detailSummary.BackColor = p.Info;
        // _bottomPanel must already be built before this runs; the null-forgiving operator only
        // silences the warning and does not guard it.
        _bottomPanel!.BackColor = p.Total;
        _bottomPanel!.Padding = new Padding(4, 0, 4, 0);
        // The one band both grids share. Setting only `ColumnHeadersDefaultCellStyle` would let the
        // light selection highlight sit on a dark band whenever a column header is clicked, so the
        // selection pair is pinned to the same colour.
        foreach (DataGridView g in new[] { _grid, _detail })
        {
            DataGridViewCellStyle b = g.ColumnHeadersDefaultCellStyle;
            b.BackColor = p.GridHead;
            b.ForeColor = p.GridHeadText;
            b.SelectionBackColor = p.GridHead;
            b.SelectionForeColor = p.GridHeadText;
            // The selection colours are pinned to the same pair as the normal colours, so clicking
            // a header leaves its band unchanged on both grids.
            EntryZoneColors.ApplyGridLines(g, false);
        }
    }

    /// <summary>
    /// Reached when ambient navigation lands here (both ledgers stay alive across page switches,
    /// so the constructor alone only runs once).
    /// </summary>
    public void OnActivated()
    {
        LoadPartners();
        // Keeping the visible rows' checks through a reload uses the old ids against a grid that
        // LoadRows throws away.
        ResetChecks();
        LoadRows();
        RefreshPosMenu();
        // After LoadPartners and LoadRows: SelectPartner repaints one slot's rows and the summary,
        // and consuming the request earlier would show the row pass built from no partner at all.
        TakePendingPartner();
    }

    /// <summary>
    /// Records the partner a transaction page should open with the next time it is activated.
    /// </summary>
    internal static void RequestPartner(TransactionKind kind, long partnerId)
    {
        // Only one request is kept per kind, so a later call replaces an earlier one that was not
        // yet taken.
        PendingPartner[kind] = partnerId;
    }

    private void TakePendingPartner()
    {
        // In statement mode the short-circuit returns before Remove runs, so the request stays
        // pending for the ledger page of the same kind instead of being taken here.
        if (_statementMode || !PendingPartner.Remove(_kind, out long id))
        {
            return;
        }
        // The request is already removed at this point, so if the partner no longer exists it is
        // dropped and no partner is selected.
        Partner? partner = _db.GetPartner(id);
        if (partner is not null)
        {
            SelectPartner(partner);
        }
    }

    internal string SelectedPartnerNameForTest => _selectedPartner?.Name ?? "";

    // POS is only meaningful in the purchase ledger, so the control relaxes itself to unavailable
    // in other places. Recomputed on every activation, so a toggle changed in this session shows up
    // without reopening the program.
    private void RefreshPosMenu()
    {
        // Both conditions must hold, so the sales ledger never shows POS even when the setting is
        // on.
        bool available = _kind == TransactionKind.Purchase && PosSettings.IsEnabled(_db);
        // Either control may not have been created, and each one is updated only when it exists.
        if (_posMenuItem is not null)
        {
            // Available removes the item from the menu layout, while the button below only changes
            // Visible.
            _posMenuItem.Available = available;
        }
        if (_posSendButton is not null)
        {
            _posSendButton.Visible = available;
        }
    }

    internal ToolStripItem? SameDayOkMenuItemForTest => _sameDayOkMenuItem;
}
