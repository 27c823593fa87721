/*
 * Shows quotation documents in a grid, limited to a date range and, when one is picked, to a
 * single sales partner chosen in a left-hand list. The constructor builds two columns: the partner
 * panel on the left, and on the right a toolbar, the grid and a summary line. It then loads
 * partners and rows. Picking a list entry sets _selectedPartner and calls LoadRows, which reads
 * every quotation in the period from AppDb and narrows the result by partner name in memory. Each
 * grid action looks up its document again by the hidden Id through SelectedDoc, and reloads the
 * grid only when that action reports a change.
 */
using System.Drawing;
using System.Windows.Forms;

namespace JalvaTec;

/// <summary>
/// 영업 › 매출처 › 견적서 화면 (1.37.0).
///
/// 화면 구성은 영업전표 화면과 같은 "거래처 목록 + 우측 정보 패널" 구조를 사용합니다.
/// 왼쪽에서 거래처를 선택하면 그 거래처의 견적서만 보고, 전체 거래처를 선택하면 기간
/// 안의 모든 견적서를 봅니다.
/// </summary>
internal sealed class QuotationPage : UserControl, IPageActivated
{
    /// <summary>
    /// Passed to every GetBusinessDocuments call, stamped on new documents and used as the CSV
    /// export name, so changing it changes which stored documents this screen sees.
    /// </summary>
    private const string DocType = "견적서";
    private readonly AppDb _db;
    private readonly DataGridView _grid;
    private readonly DateTimePicker _from;
    private readonly DateTimePicker _to;
    private readonly Label _summary;

    // === 영업 목록 패널(영업전표 화면 일치) ===
    // 1.37.0: 견적서는 매출처(04 판매)만 다룹니다 — 거래처 대분류를 매출처(판매)로 고정.
    private Partner? _selectedPartner;
    /// <summary>
    /// Row 0 is always the pinned "all partners" entry added by RebuildPartnerList, so any index i
    /// of 1 or more maps to _partnerListItems[i - 1].
    /// </summary>
    private readonly ListBox _partnerList = new()
    {
        Dock = DockStyle.Fill,
        BorderStyle = BorderStyle.None,
        IntegralHeight = false,
        Font = new Font("맑은 고딕", 9.5f),
        BackColor = Color.White,
    };
    private readonly TextBox _partnerListSearch = new()
    {
        Dock = DockStyle.Top,
        PlaceholderText = "🔍 거래처 검색",
    };
    private readonly Label _partnerListCount = new()
    {
        Dock = DockStyle.Bottom,
        Height = 22,
        Font = new Font("맑은 고딕", 8.5f),
        ForeColor = UiTheme.TextFaint,
        TextAlign = ContentAlignment.MiddleLeft,
        Padding = new Padding(4, 0, 0, 0),
    };
    /// <summary>
    /// _partners holds every loaded sales partner, while _partnerListItems holds only the subset
    /// currently shown after the active and search filters.
    /// </summary>
    private List<Partner> _partners = [];
    private List<Partner> _partnerListItems = [];
    /// <summary>
    /// Set while code changes the list contents or selection itself, so the SelectedIndexChanged
    /// handler does not treat those changes as user picks and reload rows.
    /// </summary>
    private bool _syncingPartnerList;
    private Panel? _partnerPanelBody;
    private Button? _partnerPanelToggle;
    private TableLayoutPanel? _partnerPanelHost;
    private Panel? _partnerSearchFrame;
    private Control? _allPartnersBar;
    /// <summary>
    /// The stored value is "0" for a collapsed panel and "1" for an expanded one, and "1" is the
    /// default when nothing is saved.
    /// </summary>
    private const string PanelSettingKey = "ui.quotation_partner_panel";

    public QuotationPage(AppDb db)
    {
        _db = db;
        BackColor = UiTheme.PanelBg;
        Padding = new Padding(6);

        _grid = UiHelpers.Grid("Quotation");
        _from = new DateTimePicker { Width = 108, Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd", Margin = new Padding(0, 1, 0, 1) };
        _to = new DateTimePicker { Width = 108, Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd", Margin = new Padding(0, 1, 2, 1) };
        _summary = new StandardIconLabel { Dock = DockStyle.Bottom, Height = 26, Font = UiHelpers.HeaderFont };
        // The default period runs from three months ago up to today.
        _from.Value = DateTime.Today.AddMonths(-3);
        _to.Value = DateTime.Today;

        // The three rows are the auto-sized toolbar, the grid taking the remaining height, and a
        // fixed 26-pixel summary line.
        var right = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3 };
        right.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        right.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        right.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        right.RowStyles.Add(new RowStyle(SizeType.Absolute, 26f));

        // === 영업전표 화면과 같은 목록 + 우측 패널 2분할 ===
        var split = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 1 };
        // The first column is auto-sized, so the partner panel's own width (216 expanded, 34
        // collapsed) decides how much room the grid gets.
        split.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        split.Controls.Add(BuildPartnerListPanel(), 0, 0);
        split.Controls.Add(right, 1, 0);
        Controls.Add(split);

        var toolbar = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            WrapContents = true,
            Margin = new Padding(0, 0, 0, 4),
            Padding = Padding.Empty,
        };
        toolbar.Controls.Add(UiHelpers.ToolbarTitle("📄 견적서", "왼쪽에서 거래처를 선택하면 그 거래처 견적만 보입니다. 더블클릭 = 수정 · 우클릭 = 양식 보기·복사·삭제"));
        toolbar.Controls.Add(new StandardIconLabel { Text = "기간:", AutoSize = true, Padding = new Padding(0, 4, 2, 0), Margin = new Padding(0, 1, 0, 1), Font = UiHelpers.ToolbarButtonFont });
        toolbar.Controls.Add(_from);
        toolbar.Controls.Add(new StandardIconLabel { Text = "~", AutoSize = true, Padding = new Padding(2, 4, 2, 0), Margin = new Padding(0, 1, 0, 1) });
        toolbar.Controls.Add(_to);
        var load = UiHelpers.ToolbarButton("🔍 조회"); load.Click += (_, _) => LoadRows();
        var add = UiHelpers.ToolbarPrimaryButton("＋ 견적서"); add.Click += (_, _) => EditDocument(null);
        var preview = UiHelpers.ToolbarButton("🖨 미리보기"); preview.Click += (_, _) => PrintSelected();
        var toSale = UiHelpers.ToolbarButton("📤 매출 전표로"); toSale.Click += (_, _) => ConvertSelected();
        var export = UiHelpers.ToolbarButton("📊 엑셀"); export.Click += (_, _) => UiHelpers.ExportGridToCsv(this, _grid, DocType, false);
        toolbar.Controls.Add(load);
        toolbar.Controls.Add(add);
        toolbar.Controls.Add(preview);
        toolbar.Controls.Add(toSale);
        toolbar.Controls.Add(export);
        right.Controls.Add(toolbar, 0, 0);

        _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        foreach (var (name, text, width) in new[] {
            ("Id", "ID", 1),
            ("Date", "견적일자", 100),
            ("Partner", "거래처", 170),
            ("Title", "제목/요약", 220),
            ("Items", "품목수", 60),
            ("Vat", "부가세", 60),
            ("Total", "합계금액", 110),
            ("Status", "상태", 70),
        })
        {
            UiHelpers.AddTextColumn(_grid, name, text, width);
        }
        // The Id column stays hidden but must exist, because SelectedDoc reads it to find the
        // document.
        _grid.Columns["Id"].Visible = false;
        _grid.Columns["Title"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        GridLayoutKit.Apply(_grid, "Quotation");
        _grid.Columns["Total"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
        _grid.Columns["Items"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        _grid.Columns["Vat"].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
        _grid.CellDoubleClick += (_, _) => EditSelected();
        var menu = new ContextMenuStrip { Font = UiHelpers.BaseFont };
        menu.Items.Add("✏ 수정", null, (_, _) => EditSelected());
        menu.Items.Add("🖨 미리보기", null, (_, _) => PrintSelected());
        menu.Items.Add("📄 복사", null, (_, _) => CopySelected());
        menu.Items.Add("📤 매출 전표로", null, (_, _) => ConvertSelected());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("🗑 삭제", null, (_, _) => DeleteSelected());
        _grid.ContextMenuStrip = menu;
        // 1.37.0: 선택되지 않은 행을 우클릭하면 그 행으로 현재 셀을 옮겨 메뉴가 그 행에 적용되게 합니다.
        _grid.CellMouseDown += (_, e) =>
        {
            // A right-click on an unselected row moves the current cell there, so the context menu
            // acts on the row under the mouse. If the grid refuses the move with
            // InvalidOperationException, the menu acts on the previous current row.
            if (e.Button == MouseButtons.Right && e.RowIndex >= 0 && e.ColumnIndex >= 0
                && !_grid.Rows[e.RowIndex].Selected)
            {
                try { _grid.CurrentCell = _grid.Rows[e.RowIndex].Cells[e.ColumnIndex]; }
                catch (InvalidOperationException) { }
            }
        };
        right.Controls.Add(_grid, 0, 1);
        right.Controls.Add(_summary, 0, 2);
        // Partners load before rows, and _selectedPartner is still null here, so the first grid
        // shows every quotation in the default period.
        LoadPartners();
        LoadRows();
    }

    /// <summary>화면이 보일 때(모듈 전환 등) 영업 거래처 목록까지 최신으로 맞춥니다.</summary>
    public void OnActivated()
    {
        LoadPartners();
        LoadRows();
    }

    // 1.37.0: 거래처를 고르면 그 거래처 견적만, 전체면 기간 안의 견적 전부 보여주도록 필터를 더합니다.
    private void LoadRows()
    {
        _grid.Rows.Clear();
        var rows = _db.GetBusinessDocuments(DocType, _from.Value.Date, _to.Value.Date);
        if (_selectedPartner is not null)
        {
            // Matching uses the trimmed partner name, exactly and case-sensitively, not the
            // partner Id. A quotation whose stored name differs from the partner's current name in
            // anything but surrounding spaces is therefore not shown.
            rows = rows.Where(x => x.PartnerName.Trim() == _selectedPartner.Name.Trim()).ToList();
        }
        foreach (var d in rows)
        {
            var items = QuotationItems.Parse(d.ItemsJson);
            var (_, _, total) = QuotationMath.Compute(items, d.VatMode);
            // 품목으로 계산한 합계가 있으면 그 금액을, 없으면 저장된 합계금액을 보여줍니다.
            decimal amount = total > 0 ? total : d.TotalAmount;
            _grid.Rows.Add(d.Id, d.DocDate.ToString("yyyy-MM-dd"), d.PartnerName, d.Title, items.Count, d.VatMode, UiHelpers.Money(amount), d.Status);
        }
        // The footer total applies the same items-first rule to each row, so it always equals the
        // sum of the Total column shown.
        var sumTotal = rows.Sum(x =>
        {
            var t = QuotationMath.Compute(QuotationItems.Parse(x.ItemsJson), x.VatMode).Total;
            return t > 0 ? t : x.TotalAmount;
        });
        _summary.Text = $"건수: {rows.Count:#,0}   합계: {UiHelpers.Money(sumTotal)}원"
                        + (_selectedPartner is not null ? $"   (거래처: {_selectedPartner.Name})" : "");
    }

    private BusinessDocument? SelectedDoc()
    {
        // Returns null when there is no current row or its Id cell is empty.
        if (_grid.CurrentRow?.Cells["Id"].Value is null)
        {
            return null;
        }
        // 전 기간 문서에서 Id로 찾습니다.
        var id = Convert.ToInt64(_grid.CurrentRow.Cells["Id"].Value);
        // The document is read again over a wide date window, so the edit, copy, print, convert
        // and delete actions work on the stored record rather than on grid text. The result is
        // null if the record no longer exists.
        return _db.GetBusinessDocuments(DocType, DateTime.Today.AddYears(-30), DateTime.Today.AddYears(5))
            .FirstOrDefault(x => x.Id == id);
    }

    private void EditSelected()
    {
        var document = SelectedDoc();
        if (document is not null)
        {
            EditDocument(document);
        }
    }

    private void EditDocument(BusinessDocument? document)
    {
        // 1.37.0: 목록에서 고른 거래처로 새 견적서가 시작합니다(영업전표 화면 흐름).
        var doc = document ?? new BusinessDocument(
            0, DocType, DateTime.Today,
            _selectedPartner?.Name ?? "", "", 0m, "작성", "", "", "별도", 30, _selectedPartner?.BusinessNumber ?? "");
        using var form = new QuotationEditForm(_db, doc);
        if (form.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }
        // The save happens only when the dialog returns OK, so cancelling leaves the database and
        // grid untouched.
        _db.SaveBusinessDocument(form.Value);
        LoadRows();
    }

    private void PrintSelected()
    {
        var document = SelectedDoc();
        if (document is null)
        {
            MessageBox.Show(this, "양식으로 볼 견적서를 먼저 선택하세요.", "견적서 양식");
            return;
        }
        // The grid reloads after preview only if the print form reports a changed VAT mode,
        // because that mode feeds QuotationMath and so the displayed totals.
        using var preview = new QuotationPrintForm(_db, document, true);
        preview.ShowDialog(this);
        if (preview.ChangedVatMode is not null)
        {
            LoadRows();
        }
    }

    /// <summary>문서 복사: 같은 내용의 새 견적서(ID 0, 상태 작성, 오늘 날짜)를 폼에 띄워 저장 전까지 기존 문서는 그대로 둡니다.</summary>
    private void CopySelected()
    {
        var document = SelectedDoc();
        if (document is null)
        {
            MessageBox.Show(this, "복사할 견적서를 먼저 선택하세요.", "복사");
            return;
        }
        // The record copy keeps partner, title and items and resets only Id, date and status.
        // Because the copy goes through EditDocument, nothing is stored unless the form is
        // confirmed.
        var copy = document with { Id = 0, DocDate = DateTime.Today, Status = "작성" };
        EditDocument(copy);
    }

    private void ConvertSelected()
    {
        var document = SelectedDoc();
        if (document is null)
        {
            MessageBox.Show(this, "매출 전표로 넘길 견적서를 먼저 선택하세요.", "매출 전표로");
            return;
        }
        // The sale conversion is owned by the containing form when there is one, otherwise by this
        // control.
        var owner = FindForm() ?? (IWin32Window)this;
        if (QuotationToSale.Run(owner, _db, document))
        {
            LoadRows();
        }
    }

    private void DeleteSelected()
    {
        var document = SelectedDoc();
        if (document is null)
        {
            return;
        }
        // The default button is No (Button2), so pressing Enter on the prompt does not delete.
        if (MessageBox.Show(this, $"{document.DocDate:yyyy-MM-dd} · {document.PartnerName} 견적서를 삭제할까요?",
                "삭제", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes)
        {
            _db.DeleteBusinessDocument(document.Id);
            LoadRows();
        }
    }

    // === 매출처 목록 패널(영업전표 화면 일치) ===
    /// <summary>거래처 전체(선택 풀림) 고정 줄 — 테스트용.</summary>
    internal Control? AllPartnersBarForTest => _allPartnersBar;

    private Control BuildPartnerListPanel()
    {
        // The width of 216 must match the expanded width restored in TogglePartnerPanel.
        _partnerPanelHost = new TableLayoutPanel { Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left, RowCount = 2, ColumnCount = 1, Width = 216, Margin = new Padding(0, 0, 12, 0) };
        _partnerPanelHost.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        _partnerPanelHost.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

        var toolbar = new Panel { Dock = DockStyle.Top, Height = 30 };
        _partnerPanelToggle = new StandardActionButton { Text = "◀", Dock = DockStyle.Right, Width = 28, FlatStyle = FlatStyle.Flat, BackColor = UiTheme.BorderLight, ForeColor = UiTheme.TextSecondary, Font = new Font("맑은 고딕", 8.5f), Cursor = Cursors.Hand };
        _partnerPanelToggle.FlatAppearance.BorderSize = 0;
        new HelpTip().SetToolTip(_partnerPanelToggle, "거래처 목록을 접거나 펼칩니다.");
        // Clicks pass save = true so the user's choice persists. The startup restore passes false,
        // to avoid rewriting the setting it just read.
        _partnerPanelToggle.Click += (_, _) => TogglePartnerPanel(true);
        toolbar.Controls.Add(new StandardIconLabel { Text = "매출처 목록", Dock = DockStyle.Fill, Font = new Font("맑은 고딕", 9.5f, FontStyle.Bold), ForeColor = UiTheme.TextStrong, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(6, 0, 0, 0) });
        toolbar.Controls.Add(_partnerPanelToggle);
        _partnerPanelHost.Controls.Add(toolbar, 0, 0);

        _partnerPanelBody = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new Padding(1) };
        // 1.37.0: 전체 매출처는 항상 첫 줄에 고정(손님 화면과 같은 규칙)
        _allPartnersBar = UiHelpers.PinAllRow(_partnerList, () =>
        {
            // The partner is cleared before the search box, because clearing the search triggers
            // RebuildPartnerList, which selects row 0 only when _selectedPartner is null. LoadRows
            // then runs once after the list is settled.
            _selectedPartner = null;
            _syncingPartnerList = true;
            try
            {
                if (_partnerListSearch.TextLength > 0)
                {
                    _partnerListSearch.Clear();
                }
                if (_partnerList.Items.Count > 0)
                {
                    _partnerList.SelectedIndex = 0;
                }
                _partnerList.TopIndex = 0;
            }
            finally
            {
                _syncingPartnerList = false;
            }
            LoadRows();
        });
        // 1.37.0: 다른 화면(손님·방문)과 같은 검색 칸.
        _partnerSearchFrame = UiHelpers.ListSearchBox(_partnerListSearch, "매출처 찾기");
        _partnerListSearch.KeyDown += (_, e) =>
        {
            // Escape empties a non-empty search, which rebuilds the full list. SuppressKeyPress
            // keeps the key from being processed further by the text box.
            if (e.KeyCode == Keys.Escape && _partnerListSearch.TextLength > 0)
            {
                _partnerListSearch.Clear();
                e.SuppressKeyPress = true;
            }
        };
        // WinForms lays out docked controls from the last added inward. The Fill list is added
        // first so it gets only the space left after the count label, the pinned row and the
        // search frame.
        _partnerPanelBody.Controls.Add(_partnerList);
        _partnerPanelBody.Controls.Add(_partnerListCount);
        _partnerPanelBody.Controls.Add(_allPartnersBar);
        _partnerPanelBody.Controls.Add(_partnerSearchFrame);
        _partnerPanelHost.Controls.Add(_partnerPanelBody, 0, 1);

        _partnerListSearch.TextChanged += (_, _) => RebuildPartnerList();
        _partnerList.SelectedIndexChanged += (_, _) =>
        {
            // Skips changes made by code under the sync flag and the -1 index that occurs while
            // the list is empty.
            if (_syncingPartnerList || _partnerList.SelectedIndex < 0)
            {
                return;
            }
            // 1.37.0 hotfix(손님·날짜와 동일 규칙): 첫 줄(전체 매출처)을 누르면 검색창을
            // 비우고 전체 목록을 보여 다른 매출처로 넘어갈 수 있게 합니다.
            if (_partnerList.SelectedIndex == 0 && _partnerListSearch.TextLength > 0)
            {
                _selectedPartner = null;
                _partnerListSearch.Clear();
                LoadRows();
                return;
            }
            // Any other row maps through the offset of one, or to "all" for row 0, and the grid
            // reloads for the new filter.
            _selectedPartner = _partnerList.SelectedIndex == 0 ? null : _partnerListItems[_partnerList.SelectedIndex - 1];
            LoadRows();
        };
        var listMenu = new ContextMenuStrip { Font = UiHelpers.BaseFont };
        listMenu.Items.Add("➕ 매출처 추가", null, (_, _) => AddPartnerFromList());
        listMenu.Items.Add("✏ 거래처 수정", null, (_, _) => EditPartnerFromList());
        _partnerList.ContextMenuStrip = listMenu;
        // Editing is enabled only when a real partner row (index 1 or more) is selected, never for
        // the "all" row.
        listMenu.Opening += (_, _) => listMenu.Items[1].Enabled = _partnerList.SelectedIndex >= 1;
        // A right-click first selects the row under the pointer, so the menu edits that partner.
        // IndexFromPoint returns -1 off the items, which leaves the selection as is. Selecting
        // this way also switches the grid filter to that partner.
        _partnerList.MouseDown += (_, e) => { if (e.Button == MouseButtons.Right) { var i = _partnerList.IndexFromPoint(e.Location); if (i >= 0) _partnerList.SelectedIndex = i; } };
        // The body starts visible, so one toggle restores a saved collapsed state without saving
        // it again.
        if (_db.GetSetting(PanelSettingKey, "1") == "0")
        {
            TogglePartnerPanel(false);
        }
        return _partnerPanelHost;
    }

    private void AddPartnerFromList()
    {
        // 1.37.0: 견적서는 매출처(판매)입니다 — 추가 창도 매출처로 엽니다.
        using var form = new PartnerEditForm(PartnerKind.Store, null, _db);
        if (form.ShowDialog(this) == DialogResult.OK) { _db.SavePartner(form.Value); LoadPartners(); }
    }

    private void EditPartnerFromList()
    {
        if (_partnerList.SelectedIndex < 1)
        {
            return;
        }
        var partner = _partnerListItems[_partnerList.SelectedIndex - 1];
        using var form = new PartnerEditForm(PartnerKind.Store, partner, _db);
        if (form.ShowDialog(this) == DialogResult.OK) { _db.SavePartner(form.Value); LoadPartners(); }
    }

    private void TogglePartnerPanel(bool save)
    {
        // The current visibility is flipped. Hiding the body shrinks the host to a 34-pixel strip
        // with a "▶" button and stores "0"; showing it restores 216 pixels and stores "1".
        var show = _partnerPanelBody!.Visible;
        _partnerPanelBody.Visible = !show;
        _partnerPanelHost!.Width = show ? 34 : 216;
        _partnerPanelToggle!.Text = show ? "▶" : "◀";
        if (save)
        {
            _db.SaveSetting(PanelSettingKey, show ? "0" : "1");
        }
    }

    private void LoadPartners()
    {
        // 1.37.0: 견적서는 매출처(04 판매)만 다룹니다.
        _partners = _db.GetPartners(PartnerKind.Store, "");
        RebuildPartnerList();
    }

    private void RebuildPartnerList()
    {
        var keyword = _partnerListSearch.Text.Trim();
        // Inactive partners are hidden unless one is the current selection, which keeps the
        // selected partner in the list. The keyword filter is a case-insensitive substring match
        // on the name.
        _partnerListItems = _partners
            .Where(p => p.IsActive || p.Id == _selectedPartner?.Id)
            .Where(p => keyword.Length == 0 || p.Name.Contains(keyword, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // Clearing and refilling the list, and setting SelectedIndex below, would otherwise fire
        // the selection handler and reload rows during the rebuild.
        _syncingPartnerList = true;
        _partnerList.BeginUpdate();
        UiHelpers.ResetTopRow(_partnerList);
        _partnerList.Items.Clear();
        _partnerList.Items.Add("◀ 전체 매출처");
        _partnerList.Items.AddRange(_partnerListItems.Select(p => (object)p.Name).ToArray());
        _partnerList.EndUpdate();
        _partnerListCount.Text = $"{_partnerListItems.Count}곳";
        // A selected partner at position 2 of the filtered list maps to list index 3. If the
        // search hides it, FindIndex returns -1 and the result is 0: row "all" is highlighted
        // while _selectedPartner and the grid filter stay unchanged, because the handler is
        // suppressed.
        var selected = _selectedPartner is null ? 0 : _partnerListItems.FindIndex(p => p.Id == _selectedPartner.Id) + 1;
        if (selected >= 0 && selected < _partnerList.Items.Count)
        {
            _partnerList.SelectedIndex = selected;
        }
        _syncingPartnerList = false;
    }

    /// <summary>
    /// These read-only accessors expose the grid row count and the partner list controls for tests.
    /// </summary>
    internal int RowCountForTest => _grid.Rows.Count;
    internal ListBox PartnerListForTest => _partnerList;
    internal TextBox PartnerListSearchForTest => _partnerListSearch;
}
