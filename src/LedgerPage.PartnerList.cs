/*
 * Runs the partner list panel on the left of the sale or purchase ledger page, along with helpers
 * that group transaction lines by corner, add corner subtotal rows, label customs reports and
 * handle page shortcut keys. LoadPartners reads partners and the IDs that have transactions from
 * _db. RebuildPartnerList then filters them by the search box into _partnerListItems and fills
 * _partnerList. Row 0 of the list is always the fixed "all" row, so list index N maps to
 * _partnerListItems[N - 1]. SelectPartner records the current partner and highlights its row. The
 * shared _syncingPartnerList flag marks selection changes made in code, so the
 * SelectedIndexChanged handler does not react to them.
 */
using Ui = JalvaTec.UiHelpers;

namespace JalvaTec;

internal sealed partial class LedgerPage : UserControl, IPageActivated
{
    /// <summary>
    /// Buckets lines by cleaned corner, keeping the first spelling seen, then orders the groups
    /// stably. Corners listed in partnerCorners come first, in that list's order, and the rest
    /// follow in order of first appearance. Example: corners B, a, C, A with order ["A","C"] give
    /// groups B, a (holding both a and A), C with keys 2, 0, 1, so the result is a, C, B.
    /// </summary>
    internal static List<(string Corner, List<TransactionLine> Lines)> GroupByCorner(
        IEnumerable<TransactionLine> lines, IReadOnlyList<string>? partnerCorners)
    {
        var groups = new List<(string Corner, List<TransactionLine> Lines)>();
        // Maps each corner to its slot in groups; ignoring case merges "A" and "a" into one group.
        var indexByCorner = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var line in lines)
        {
            string corner = CleanText(line.Corner);
            if (!indexByCorner.TryGetValue(corner, out int index))
            {
                index = groups.Count;
                indexByCorner[corner] = index;
                groups.Add((corner, new List<TransactionLine>()));
            }
            groups[index].Lines.Add(line);
        }
        // 거래처에 정해 둔 코너 순서가 먼저, 그 밖의 코너는 나온 순서대로
        var order = partnerCorners ?? Array.Empty<string>();
        return groups
            .Select((g, i) => (Group: g, Index: i))
            .OrderBy(x =>
            {
                // Linear scan for the first matching position; a corner not in the list gets
                // order.Count, so it sorts after every listed corner, and a null list gives every
                // group key 0.
                for (int k = 0; k < order.Count; k++)
                    if (string.Equals(order[k], x.Group.Corner, StringComparison.OrdinalIgnoreCase))
                        return k;
                return order.Count;
            })
            .ThenBy(x => x.Index)
            .Select(x => x.Group)
            .ToList();
    }

    /// <summary>
    /// Appends a bold subtotal row to _detail carrying the line count, the summed quantity and the
    /// summed amount, with the display name repeated in a later column; an empty corner gets the
    /// fallback name. The quantity format "#,0.##" turns 1234.5 into "1,234.5" and 3 into "3".
    /// </summary>
    private void AddCornerSubtotalRow(string corner, IReadOnlyCollection<TransactionLine> lines)
    {
        string name = corner.Length > 0 ? corner : "코너 없음";
        int index = _detail.Rows.Add("", "", $"└ {name} 소계 ({lines.Count}품목)", "", "", "", "",
            lines.Sum(l => l.Quantity).ToString("#,0.##"), "", "",
            UiHelpers.Money(lines.Sum(l => l.Amount)), "", "", "", name, "");
        var row = _detail.Rows[index];
        // CornerSubtotalTag marks this row as a subtotal rather than a transaction line.
        row.Tag = CornerSubtotalTag;
        row.DefaultCellStyle.BackColor = CornerSubtotalBack;
        // Selection colours are set equal to the normal ones so a selected subtotal row keeps its
        // look.
        row.DefaultCellStyle.SelectionBackColor = CornerSubtotalBack;
        row.DefaultCellStyle.ForeColor = CornerSubtotalText;
        row.DefaultCellStyle.SelectionForeColor = CornerSubtotalText;
        row.DefaultCellStyle.Font = BoldCell;
    }

    /// <summary>
    /// Resolves a product to its customs report status label and colour. It returns empty text and
    /// a null colour when there are no reports, the name is blank, no pass item matches, no report
    /// has that exact ItemName, or the report is cancelled. Unlisted statuses fall to the waiting
    /// label.
    /// </summary>
    private (string Text, Color? Color) PassLabelFor(List<PassReport> reports, string productName)
    {
        if (reports.Count == 0 || string.IsNullOrWhiteSpace(productName))
            return ("", null);
        string? passName = PassService.MatchPassItem(_db, productName);
        if (passName == null)
            return ("", null);
        var report = reports.FirstOrDefault(x => x.ItemName == passName);
        if (report == null)
            return ("", null);
        switch (report.Status)
        {
            case "제출완료":
            {
                // SubmittedAt is shown as MM-dd; if parsing fails the date is empty and TrimEnd
                // drops the trailing space.
                string date = DateTime.TryParse(report.SubmittedAt, out var submitted)
                    ? submitted.ToString("MM-dd") : "";
                return (("🛃 신고완료 " + date).TrimEnd(), UiTheme.Success);
            }
            case "제출중":
                return ("🛃 파일 만듦(업로드 전)", Color.FromArgb(29, 78, 216));
            case "보류":
            case "오류":
                return ("🛃 보류", UiTheme.Warning);
            case "정정필요":
                return ("🛃 정정필요", UiTheme.Danger);
            case "취소":
                return ("", null);
            default:
                return ("🛃 신고 대기", UiTheme.TextSecondary);
        }
    }

    /// <summary>
    /// The search box's own keys get first chance. After that, F3 opens the partner dialog, F5
    /// reloads, Insert or Ctrl+N adds a transaction, and Delete and Space act only while the grid
    /// has focus. Returning true consumes the key; anything else goes to the base handler.
    /// </summary>
    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // 거래처 목록 검색칸 전용 키 — 다른 전표 키보다 먼저 처리
        if (_partnerListSearch.Focused && PartnerSearchKey(keyData))
            return true;
        // Insert 단축키는 텍스트칸에 글을 쓰고 있을 땐 양보
        switch (keyData)
        {
            case Keys.F3: OpenPartnerSearch(); return true;
            case Keys.F5: LoadRows(); return true;
            // This case has no body, so when its guard passes it falls through to the Ctrl+N body.
            // Insert typed while a text input has focus reaches the base handler instead.
            case Keys.Insert when !UiHelpers.TextInputFocused(this):
            case Keys.Control | Keys.N:
                AddTransaction();
                return true;
            case Keys.Delete when _grid.Focused:
                DeleteSelected();
                return true;
            case Keys.Space when _grid.Focused && _grid.CurrentRow != null:
                ToggleCheckedBySpace();
                return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>
    /// _usedPartnerIds is loaded before the list is rebuilt, because RebuildPartnerList reads it.
    /// </summary>
    private void LoadPartners()
    {
        // 그 거래처에 실제 거래(전표)가 남아 있으면 — 다른 구분의 거래처여도 — 목록에 보인다
        var own = _kind == TransactionKind.Sale ? PartnerKind.Store : PartnerKind.Supplier;
        _usedPartnerIds = _db.GetPartnerIdsWithTransactions(_kind);
        // A partner of the other kind is loaded only if it has transactions of this page's kind.
        _partners = _db.GetPartners().Where(p => p.Kind == own || _usedPartnerIds.Contains(p.Id)).ToList();
        RebuildPartnerList();
    }

    // ----- 전표 화면 왼쪽 거래처 목록(매출/매입) -----
    // 검색칸·목록·거래처 수·우클릭 추가/수정/무효/합치기

    internal void SetPartnerSearchForTest(string text)
    {
        // The list is rebuilt explicitly after the text is set, so the test sees the filtered list
        // at once.
        _partnerListSearch.Text = text;
        RebuildPartnerList();
    }

    /// <summary>목록 첫 줄(전체)을 뺀 거래처 이름 목록 — 테스트용</summary>
    internal List<string> PartnerListTextsForTest =>
        _partnerList.Items.Cast<object>().Skip(1).Select(o => o.ToString() ?? "").ToList();

    // 사용 안 함·다른 구분이면 꼬리표를 붙이고, 둘 다 아니면 거래처 이름만.
    // 같은 이름이 둘 이상일 때만 ‘같은 이름 #N’을 덧붙인다.
    internal static string PartnerListLabel(Partner p, PartnerKind own, IReadOnlyCollection<Partner> shown)
    {
        var tags = new List<string>();
        if (!p.IsActive)
            tags.Add("사용 안 함");
        if (p.Kind != own)
            tags.Add(p.Kind == PartnerKind.Store ? "매출처" : "매입처");
        if (shown.Count(x => string.Equals(x.Name.Trim(), p.Name.Trim(), StringComparison.OrdinalIgnoreCase)) > 1)
            tags.Add($"같은 이름 #{p.Id}");
        return tags.Count == 0 ? p.Name : p.Name + "  (" + string.Join(" · ", tags) + ")";
    }

    // 전체 표시: 가장 위 한 줄은 검색과 무관하게 늘 보이는 고정 줄이고,
    // 그 아래 거래처 목록이 옮겨 다닌다.
    internal Control AllPartnersBarForTest => _allPartnersBar;

    /// <summary>검색칸에 글을 쓰고 있어도 「전체 보기」가 동작하는지 — 테스트용</summary>
    internal void ShowAllPartnersForTest() => ShowAllPartners();

    /// <summary>
    /// Clearing the search box fires TextChanged, which rebuilds the list. SelectPartner(null) runs
    /// with the flag off so it highlights row 0. Row 0 and the scroll position are then set under
    /// the flag, because the handler would otherwise see index 0 and call this method again.
    /// </summary>
    private void ShowAllPartners()
    {
        _syncingPartnerList = true;
        if (_partnerListSearch.TextLength > 0)
            _partnerListSearch.Clear();
        _syncingPartnerList = false;
        SelectPartner(null);
        _syncingPartnerList = true;
        if (_partnerList.Items.Count > 0)
        {
            _partnerList.SelectedIndex = 0;
            _partnerList.TopIndex = 0;
        }
        _syncingPartnerList = false;
    }

    internal Panel PartnerSearchFrameForTest => _partnerSearchFrame;

    /// <summary>
    /// The panel is 216 wide when open and 34 when collapsed, so 100 separates the two states.
    /// </summary>
    internal bool PartnerPanelCollapsedForTest => _partnerPanelHost.Width < 100;

    /// <summary>
    /// The key differs for sale and purchase and for compact mode; a sale page in compact mode
    /// gives "ui.ledger_partner_panel.sale.compact".
    /// </summary>
    private string PanelSettingKey => "ui.ledger_partner_panel." +
        (_kind == TransactionKind.Sale ? "sale" : "purchase") + (ScreenMode.IsCompact ? ".compact" : "");

    /// <summary>
    /// Builds a two-row table: a title bar holding the collapse toggle and the heading, and a body
    /// holding the list, count, pinned "all" row and search frame. It wires search, selection and a
    /// right-click menu, then applies the saved collapsed state.
    /// </summary>
    private Control BuildPartnerListPanel()
    {
        _partnerPanelHost = new TableLayoutPanel
        {
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Bottom,
            RowCount = 2,
            ColumnCount = 1,
            Width = 216,
            Margin = new Padding(0, 0, 12, 0),
        };
        // The title row sizes to its content, and the body row takes all the remaining height.
        _partnerPanelHost.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _partnerPanelHost.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

        var title = new Panel { Dock = DockStyle.Top, Height = 30 };
        _partnerPanelToggle = new StandardActionButton
        {
            Text = "◀", Dock = DockStyle.Left, Width = 28, FlatStyle = FlatStyle.Flat,
            BackColor = UiTheme.BorderLight, ForeColor = UiTheme.TextSecondary,
            Font = new Font("맑은 고딕", 8.5F), Cursor = Cursors.Hand,
        };
        _partnerPanelToggle.FlatAppearance.BorderSize = 0;
        new HelpTip().SetToolTip(_partnerPanelToggle, "거래처 목록을 접거나 펼칩니다.");
        _partnerPanelToggle.Click += (_, _) => TogglePartnerPanel(save: true);
        var titleLabel = new StandardIconLabel
        {
            Text = _kind == TransactionKind.Sale ? "매출처 목록" : "매입처 목록",
            Dock = DockStyle.Fill, Font = BoldMoney, ForeColor = UiTheme.TextStrong,
            TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(6, 0, 0, 0),
        };
        title.Controls.Add(titleLabel);
        // The toggle is added after the Fill label, so WinForms, which docks in reverse z-order,
        // docks it to the left first and the label fills what remains.
        title.Controls.Add(_partnerPanelToggle);
        _partnerPanelHost.Controls.Add(title, 0, 0);

        _partnerPanelBody = new Panel
        {
            Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(1),
        };
        _allPartnersBar = UiHelpers.PinAllRow(_partnerList, ShowAllPartners);
        _partnerSearchFrame = UiHelpers.ListSearchBox(
            _partnerListSearch, _kind == TransactionKind.Sale ? "매출처 찾기" : "매입처 찾기");
        _partnerPanelBody.Controls.Add(_partnerList);
        _partnerPanelBody.Controls.Add(_partnerListCount);
        _partnerPanelBody.Controls.Add(_allPartnersBar);
        _partnerPanelBody.Controls.Add(_partnerSearchFrame);
        _partnerPanelHost.Controls.Add(_partnerPanelBody, 0, 1);

        _partnerListSearch.TextChanged += (_, _) => RebuildPartnerList();
        // Ignores selections made in code (flag set) and deselection (-1). Row 0 means "all"; any
        // other row selects _partnerListItems[index - 1] with the flag set, so SelectPartner skips
        // re-highlighting.
        _partnerList.SelectedIndexChanged += (_, _) =>
        {
            if (_syncingPartnerList || _partnerList.SelectedIndex < 0) return;
            if (_partnerList.SelectedIndex == 0)
            {
                ShowAllPartners();
                return;
            }
            _syncingPartnerList = true;
            SelectPartner(_partnerListItems![_partnerList.SelectedIndex - 1]);
            _syncingPartnerList = false;
        };
        var listMenu = new ContextMenuStrip { Font = UiHelpers.BaseFont };
        listMenu.Items.Add(_kind == TransactionKind.Sale ? "➕ 매출처 추가" : "➕ 매입처 추가",
            null, (_, _) => AddPartnerFromList());
        listMenu.Items.Add("✏ 거래처 수정", null, (_, _) => EditPartnerFromList());
        listMenu.Items.Add("⛔ 무효", null, (_, _) => DeactivatePartnerFromList());
        listMenu.Items.Add("↪ 거래처 합치기", null, (_, _) => MovePartnerFromList());
        _partnerList.ContextMenuStrip = listMenu;
        // Items 1 to 3 (edit, deactivate, merge) need a partner row, so they are disabled on row 0
        // or with no selection; add stays enabled. These positions follow the order the items were
        // added.
        listMenu.Opening += (_, e) =>
        {
            bool isPartner = _partnerList.SelectedIndex >= 1;
            listMenu.Items[1].Enabled = isPartner;
            listMenu.Items[2].Enabled = isPartner;
            listMenu.Items[3].Enabled = isPartner;
        };
        // A right-click first selects the row under the cursor so the menu acts on it; this also
        // selects that partner through SelectedIndexChanged. Empty space returns -1 and leaves the
        // selection unchanged.
        _partnerList.MouseDown += (_, e) =>
        {
            if (e.Button != MouseButtons.Right) return;
            int clicked = _partnerList.IndexFromPoint(e.Location);
            if (clicked >= 0) _partnerList.SelectedIndex = clicked;
        };

        // The default is open normally and collapsed in compact mode. Since the body starts
        // visible, one toggle collapses it, and save:false avoids rewriting the stored value.
        if (_db.GetSetting(PanelSettingKey, ScreenMode.IsCompact ? "0" : "1") == "0")
            TogglePartnerPanel(save: false);
        return _partnerPanelHost;
    }

    private PartnerKind ListPartnerKind =>
        _kind == TransactionKind.Sale ? PartnerKind.Store : PartnerKind.Supplier;

    /// <summary>
    /// Returns null for the "all" row, for no selection, or for an index past _partnerListItems.
    /// </summary>
    private Partner? ListMenuTarget()
    {
        if (_partnerList.SelectedIndex < 1 || _partnerList.SelectedIndex - 1 >= _partnerListItems!.Count)
            return null;
        return _partnerListItems[_partnerList.SelectedIndex - 1];
    }

    private void AddPartnerFromList()
    {
        using var dialog = new PartnerEditForm(ListPartnerKind, null, _db);
        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;
        _db.SavePartner(dialog.Value);
        LoadPartners();
        // The new partner is found again by exact name after the reload; if names repeat, the
        // first match wins.
        var added = _partners.FirstOrDefault(p => p.Name == dialog.Value.Name);
        if (added != null) SelectPartner(added);
    }

    private void EditPartnerFromList()
    {
        var target = ListMenuTarget();
        if (target == null) return;
        using var dialog = new PartnerEditForm(ListPartnerKind, target, _db);
        if (dialog.ShowDialog(this) != DialogResult.OK)
            return;
        _db.SavePartner(dialog.Value);
        LoadPartners();
        // The partner is reselected only if it is the current one, using the reloaded object so
        // the label shows edited values.
        if (_selectedPartner?.Id == target.Id)
            SelectPartner(_partners.FirstOrDefault(p => p.Id == target.Id));
    }

    internal void MovePartnerFromListForTest(long partnerId)
    {
        // An unknown ID gives FindIndex -1, which selects row 0, so ListMenuTarget returns null
        // and the merge does nothing.
        int index = _partnerListItems!.FindIndex(p => p.Id == partnerId);
        _partnerList.SelectedIndex = index + 1;
        MovePartnerFromList();
    }

    /// <summary>
    /// 거래처 합치기 — 잘못 적힌 쪽의 전표를 맞는 쪽으로 옮겨 놓는 일입니다(거래처 정보는 남음).
    /// 되돌릴 수 없으니 먼저 자동 백업합니다.
    /// </summary>
    private void MovePartnerFromList()
    {
        // 이름 + 사업자번호 + 사용 안 함을 한 묶음으로 보입니다 — 같은 이름의 거래처가 둘이어도 구분됩니다.
        static string Label(Partner p) => p.Name
            + (p.IsActive ? "" : " (사용 안 함)")
            + (p.BusinessNumber.Trim().Length > 0 ? " · " + p.BusinessNumber.Trim() : "");

        // Moves the selected partner's records to another partner only after a count check,
        // choosing a target, confirmation and a full backup.
        var from = ListMenuTarget();
        if (from == null) return;

        PartnerMoveCounts counts = _db.CountPartnerRecords(from.Id);
        if (counts.Empty)
        {
            Ui.Info(from.Name + "에는 옮길 거래가 없습니다.");
            return;
        }

        var candidates = _db.PartnerMergeCandidates(from);
        Partner? to;
        // A test hook picks the target first; a single candidate is used directly, and otherwise
        // the user picks from a search dialog of the source's kind.
        if (MovePickForTest != null) to = MovePickForTest(candidates);
        else if (candidates.Count == 1) to = candidates[0];
        else
        {
            using var search = new PartnerSearchDialog(_db, from.Kind);
            to = search.ShowDialog(this) == DialogResult.OK ? search.Selected : null;
        }
        // Cancelling, or picking the source itself, stops here.
        if (to == null || to.Id == from.Id) return;

        string ask =
            $"보내는 곳: {Label(from)}\n받는 곳: {Label(to)}\n"
            + $"대상: 전표 {counts.Transactions}건 · 결제 {counts.Payments}건"
            + (counts.Drafts > 0 ? $" · 임시 {counts.Drafts}건" : "")
            + (counts.TaxInvoices > 0 ? $" · 세금계산서 {counts.TaxInvoices}건" : "")
            + "\n\n거래를 합칠까요? 되돌릴 수 없어 먼저 자동 백업합니다(거래처 정보는 남음).";
        if (!Ui.Confirm(ask)) return;

        if (!MoveSkipBackupForTest)
        {
            // If the local backup fails, the user can still choose to continue.
            BackupRunResult backup = BackupService.BackupNowFull(_db);
            if (!backup.LocalOk && !Ui.Confirm("장부 백업을 만들지 못했습니다.\n" + backup.Error + "\n\n그래도 옮길까요?"))
                return;
        }

        try
        {
            // Only LedgerClosedException and InvalidOperationException are caught and reported;
            // any other exception propagates.
            PartnerMoveCounts moved = _db.MovePartnerRecords(from.Id, to.Id);
            LoadPartners();
            SelectPartner(_partners.FirstOrDefault(x => x.Id == to.Id));
            Ui.Info($"옮겼습니다: 전표 {moved.Transactions}건 · 결제 {moved.Payments}건 → {to.Name}"
                + (moved.Note.Length > 0 ? "\n\n" + moved.Note + "." : ""));
        }
        catch (Exception ex) when (ex is LedgerClosedException or InvalidOperationException)
        {
            Ui.Info(ex is LedgerClosedException
                ? "마감된 기간의 거래가 있어 옮길 수 없습니다.\n" + ex.Message : ex.Message);
        }
    }

    /// <summary>
    /// The confirmation defaults to No. The partner is saved as an inactive copy made with `with`.
    /// The selection is cleared before reloading so the rebuild highlights row 0.
    /// </summary>
    private void DeactivatePartnerFromList()
    {
        var target = ListMenuTarget();
        if (target == null) return;
        if (MessageBox.Show(this, target.Name
                + " 거래처를 무효로 할까요?\n지난 장부 기록은 남고 거래처 관리 [무효보기]에서 복원할 수 있습니다.",
                "무효", MessageBoxButtons.YesNo, MessageBoxIcon.Question,
                MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            return;
        _db.SavePartner(target with { IsActive = false });
        if (_selectedPartner?.Id == target.Id)
            SelectPartner(null);
        LoadPartners();
    }

    private void TogglePartnerPanel(bool save)
    {
        // Flips the current visibility; 216 matches the width the panel was built with.
        bool show = !_partnerPanelBody!.Visible;
        _partnerPanelBody.Visible = show;
        _partnerPanelHost!.Width = show ? 216 : 34;
        _partnerPanelToggle!.Text = show ? "◀" : "▶";
        if (save) _db.SaveSetting(PanelSettingKey, show ? "1" : "0");
    }

    // 거래처 추가·수정·무효 바로 뒤에도 화면에 보이는 모양이 늘 맞아야 합니다
    private void RebuildPartnerList()
    {
        // Keeps active partners of this page's kind plus any partner with transactions here. With
        // an empty search, inactive partners are dropped and counted in hidden; any search text
        // lets them through, and matches are by name or representative. Example: three inactive
        // partners and no search text make the count show "· 3" hidden.
        string keyword = _partnerListSearch!.Text.Trim();
        int hidden = 0;
        _partnerListItems = _partners
            .Where(p => (p.IsActive && p.Kind == (_kind == TransactionKind.Sale ? PartnerKind.Store : PartnerKind.Supplier))
                || _usedPartnerIds!.Contains(p.Id))
            .Where(p =>
            {
                if (p.IsActive || keyword.Length > 0) return true;
                // The lambda runs once per partner during ToList, so hidden is final before it is
                // read below.
                hidden++;
                return false;
            })
            .Where(p => keyword.Length == 0
                || p.Name.Contains(keyword, StringComparison.OrdinalIgnoreCase)
                || p.Representative.Contains(keyword, StringComparison.OrdinalIgnoreCase))
            .OrderBy(p => p.Name)
            .ToList();

        // The flag covers Clear and the re-highlight, so rebuilding never selects a partner by
        // itself.
        _syncingPartnerList = true;
        _partnerList!.BeginUpdate();
        UiHelpers.ResetTopRow(_partnerList);
        _partnerList.Items.Clear();
        // Row 0 is the "all" row, so each label's list index is its _partnerListItems index plus
        // 1.
        _partnerList.Items.Add(AllPartnersRowText);
        var own = _kind == TransactionKind.Sale ? PartnerKind.Store : PartnerKind.Supplier;
        _partnerList.Items.AddRange(_partnerListItems
            .Select(p => (object)PartnerListLabel(p, own, _partnerListItems)).ToArray());
        HighlightPartnerInList();
        _partnerList.EndUpdate();
        _syncingPartnerList = false;
        _partnerListCount!.Text = hidden > 0
            ? $"{_partnerListItems.Count}곳 · 사용 안 함 {hidden}곳은 찾을 때만"
            : $"{_partnerListItems.Count}곳";
    }

    // 검색칸에서 목록 방향키 탐색 + Enter/Esc.
    private bool PartnerSearchKey(Keys keyData)
    {
        // Down from no selection or from row 0 goes to the first partner; Up from no selection
        // goes to row 0. Both stop at the ends: with 5 rows, Down on row 4 stays on row 4. These
        // moves only highlight rows under the flag, and Enter commits the choice.
        switch (keyData)
        {
            case Keys.Down:
            case Keys.Up:
            {
                int count = _partnerList!.Items.Count;
                if (count == 0)
                    return true;                       // 방향키 글자칸 커서 이동 차단
                int current = _partnerList.SelectedIndex;
                int next = keyData == Keys.Down
                    ? current < 1 ? Math.Min(1, count - 1) : Math.Min(current + 1, count - 1)
                    : current < 0 ? 0 : Math.Max(current - 1, 0);
                if (next != current)
                {
                    _syncingPartnerList = true;
                    _partnerList.SelectedIndex = next;
                    _syncingPartnerList = false;
                }
                return true;
            }
            case Keys.Enter:
            {
                // With no selection, Enter takes the first partner if one exists; with only the
                // "all" row present, index stays -1 and the key is simply consumed.
                int index = _partnerList!.SelectedIndex;
                if (index < 0 && _partnerList.Items.Count > 1)
                    index = 1;                         // 첫 거래처 선택
                if (index < 0)
                    return true;
                if (index == 0)
                {
                    ShowAllPartners();                 // Enter와 마우스 클릭은 같은 뜻
                    return true;
                }
                _syncingPartnerList = true;
                _partnerList.SelectedIndex = index;
                _syncingPartnerList = false;
                SelectPartner(_partnerListItems![index - 1]);
                return true;
            }
            case Keys.Escape:
                // Clearing the text also rebuilds the list through TextChanged.
                if (_partnerListSearch!.TextLength > 0)
                {
                    _partnerListSearch.Clear();        // 글자 지우기
                    return true;
                }
                return false;                          // 이미 비어 있으면 기본 동작
        }
        // Other keys return false, so typed characters reach the search box.
        return false;
    }

    internal bool PartnerSearchKeyForTest(Keys keyData) => PartnerSearchKey(keyData);

    private void HighlightPartnerInList()
    {
        // With no partner selected this gives row 0. A selected partner that is filtered out gets
        // FindIndex -1 plus 1, which is also 0; the next check tells the two cases apart.
        int index = _selectedPartner == null ? 0 : _partnerListItems!.FindIndex(p => p.Id == _selectedPartner.Id) + 1;
        // 선택한 거래처가 목록에 안 보일 때는 아무 줄도 고르지 않습니다 — 다른 줄을 강조하면
        // 누구와 거래 중인지 잘못 믿게 됩니다
        if (_selectedPartner != null && index == 0)
        {
            _partnerList.ClearSelected();
            return;
        }
        // Selection is set only within range and only when it differs from the current row.
        if (index < _partnerList.Items.Count && _partnerList.SelectedIndex != index)
            _partnerList.SelectedIndex = index;
    }

    private void OpenPartnerSearch()
    {
        // The dialog lists partners of this page's kind.
        using var dialog = new PartnerSearchDialog(_db, _kind == TransactionKind.Sale ? PartnerKind.Store : PartnerKind.Supplier);
        if (dialog.ShowDialog(this) == DialogResult.OK && dialog.Selected != null)
            SelectPartner(dialog.Selected);
    }

    private void SelectPartner(Partner? partner)
    {
        // Checks are reset only when the partner ID actually changes; null counts as its own
        // value.
        if (_selectedPartner?.Id != partner?.Id)
            ResetChecks();
        _selectedPartner = partner;
        _partnerLabel.Text = partner?.Name ?? "전체 (최근)";
        _partnerLabel.ForeColor = partner == null ? UiTheme.TextStrong : UiTheme.Accent;
        _clearPartner.Visible = partner != null;
        // When the list itself triggered the call, the flag is already set and the row is already
        // selected.
        if (!_syncingPartnerList)
        {
            _syncingPartnerList = true;
            HighlightPartnerInList();
            _syncingPartnerList = false;
        }
        RefreshBalance();
    }

    private long? SelectedPartnerId() => _selectedPartner?.Id;
}
