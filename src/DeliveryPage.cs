/*
 * A tabbed page over DeliveryLink and AppDb: toolbar sync and app-grant buttons, then tabs for one
 * day's records, planned visits, staff links, pending fix requests, and per-store settings. Reload
 * refills every grid and check box from the database and DeliveryLink under the _loading flag, so
 * the change events it raises don't write settings back. Each flag or store edit saves its setting
 * and clears DeliveryLink.HashSetting. The page listens to DeliveryLink.Changed for its lifetime
 * and reloads on the UI thread; Guard turns expected operation and network errors into a message
 * box.
 */
namespace JalvaTec;

/// <summary>
/// 배송 담당 — 담당자 폰이 보낸 배송 기록(전표로 바뀐 것·확인할 것), 방문 예정, 담당자 폰 링크, 배송 수정 요청 승인, 배송 설정(자동 전표·영수증
/// 단가·잔액·거래처별 서명·구역)을 한 화면에서 본다.
/// </summary>
internal sealed class DeliveryPage : UserControl, IPageActivated
{
    /// <summary>다음에 보일 때 수정 요청 칸을 먼저 연다(알림을 눌러 왔을 때).</summary>
    internal static bool OpenFixesOnShow;

    private readonly AppDb _db;
    /// <summary>
    /// Opens another page by key; used for the sales ledger button and passed on to the grants
    /// form.
    /// </summary>
    private readonly Action<string> _openPage;
    private readonly TabControl _tabs = new() { Dock = DockStyle.Fill };
    private readonly TabPage _fixTab = new("수정 요청");
    private readonly DateTimePicker _day = new() { Width = 120, Format = DateTimePickerFormat.Custom, CustomFormat = "yyyy-MM-dd" };
    private readonly DataGridView _records = UiHelpers.Grid("DeliveryRecords");
    private readonly DataGridView _staff = UiHelpers.Grid("DeliveryStaff");
    private readonly DataGridView _fixes = UiHelpers.Grid("DeliveryFixes");
    private readonly DataGridView _stores = UiHelpers.Grid("DeliveryStores");
    private readonly Label _status = new StandardIconLabel { Dock = DockStyle.Bottom, Height = 26, ForeColor = UiTheme.TextSecondary };
    private readonly CheckBox _autoSlip = new() { AutoSize = true, Text = "배송 기록이 오면 바로 매출 전표로 만들기" };
    private readonly CheckBox _price = new() { AutoSize = true, Text = "폰 영수증에 단가·금액 보이기" };
    private readonly CheckBox _balance = new() { AutoSize = true, Text = "폰 영수증에 받을 금액(미수) 보이기" };
    private List<DeliveryRecord> _recordRows = [];
    private List<DeliveryStaff> _staffRows = [];
    private List<Partner> _storeRows = [];
    /// <summary>
    /// True while Reload fills controls; SaveFlag and SaveStore return early so filled-in values
    /// are not saved again.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Kept so ShowOrUpdate can reuse one signature viewer instead of opening a new one each time.
    /// </summary>
    private ScanZoomForm? _signView;

    /// <summary>직원 권한으로 만든 배송 담당자의 고유 번호.</summary>
    internal static string EmployeeSid(long employeeId) => "e" + employeeId.ToString(System.Globalization.CultureInfo.InvariantCulture);

    public DeliveryPage(AppDb db, Action<string> openPage)
    {
        _db = db;
        _openPage = openPage;
        BackColor = UiTheme.PanelBg;
        Padding = new Padding(6);
        _day.Value = DateTime.Today;
        var toolbar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true, Margin = new Padding(0, 0, 0, 4) };
        toolbar.Controls.Add(UiHelpers.ToolbarTitle("🚚 배송", "담당자 폰에서 [배송 완료]를 누르면 기록이 오고, 매출 전표로 바뀝니다."));
        var sync = UiHelpers.ToolbarPrimaryButton("⟳ 지금 맞추기");
        // A manual sync reports the number of records received and reloads all tabs.
        sync.Click += async (_, _) => await Guard(async () => { var n = await DeliveryLink.SyncOnceAsync(_db, true); _status.Text = $"배송 기록 {n}건을 받았습니다."; Reload(); });
        var grants = UiHelpers.ToolbarButton("📱 직원 앱 권한");
        // The grants form is modal; the page reloads after it closes.
        grants.Click += (_, _) => { using var f = new AppGrantsForm(_db, _openPage, 0); f.ShowDialog(FindForm()); Reload(); };
        toolbar.Controls.AddRange(new Control[] { sync, grants });

        // 배송 기록
        var recordTab = new TabPage("배송 기록");
        var recordBar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
        recordBar.Controls.Add(new Label { Text = "배송일", AutoSize = true, Margin = new Padding(0, 7, 4, 0) });
        recordBar.Controls.Add(_day);
        var slip = UiHelpers.ToolbarButton("전표 다시 만들기");
        slip.Click += (_, _) => RemakeSlip();
        var sign = UiHelpers.ToolbarButton("서명 보기");
        sign.Click += (_, _) => ShowSign();
        var open = UiHelpers.ToolbarButton("매출 원장");
        open.Click += (_, _) => _openPage("partner_transaction_store");
        recordBar.Controls.AddRange(new Control[] { slip, sign, open });
        foreach (var (col, text, width) in new[] { ("Staff", "담당자", 90), ("Store", "거래처", 160), ("Items", "품목", 220), ("Done", "완료", 70), ("Status", "상태", 110), ("Note", "확인", 240) })
            _records.Columns.Add(new DataGridViewTextBoxColumn { Name = col, HeaderText = text, Width = width });
        _records.Columns["Note"]!.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        // Changing the day reloads only the records grid.
        _day.ValueChanged += (_, _) => ReloadRecords();
        recordTab.Controls.Add(_records);
        recordTab.Controls.Add(recordBar);

        var visitTab = new TabPage("방문 예정");
        visitTab.Controls.Add(new DeliveryVisitPanel(db) { Dock = DockStyle.Fill });

        // 담당자
        var staffTab = new TabPage("담당자");
        var staffBar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
        var name = new TextBox { Width = 120, PlaceholderText = "담당자 이름" };
        var zones = new TextBox { Width = 160, PlaceholderText = "담당 구역(쉼표)" };
        var add = UiHelpers.ToolbarPrimaryButton("＋ 링크 만들기");
        add.Click += async (_, _) => await Guard(async () =>
        {
            if (name.Text.Trim().Length == 0) { _status.Text = "담당자 이름을 적으세요."; return; }
            // A new staff id is "s" plus the first 10 hex digits of a fresh GUID.
            var s = await DeliveryLink.IssueAsync(_db, new DeliveryStaff("s" + Guid.NewGuid().ToString("N")[..10], name.Text.Trim(), zones.Text.Trim(), "", "", _staffRows.Count));
            // The guide is copied straight after the link is issued, ready to send.
            CopyGuide(s);
            name.Clear(); zones.Clear();
            Reload();
        });
        var copy = UiHelpers.ToolbarButton("📋 안내문 복사");
        copy.Click += (_, _) => { if (SelectedStaff() is { } s) CopyGuide(s); };
        var boss = UiHelpers.ToolbarButton("관리자 폰 켜기/끄기");
        // Toggles the boss flag ("1" on, empty off) and clears HashSetting, as every settings
        // change on this page does.
        boss.Click += (_, _) => { if (SelectedStaff() is { } s) { _db.SaveSetting(DeliveryLink.BossKey(s.Sid), DeliveryLink.IsBoss(_db, s.Sid) ? "" : "1"); _db.SaveSetting(DeliveryLink.HashSetting, ""); Reload(); } };
        var remove = UiHelpers.ToolbarButton("🚫 내리기");
        remove.Click += async (_, _) => await Guard(async () =>
        {
            // Does nothing without a selection or when the answer is not Yes.
            if (SelectedStaff() is not { } s || MessageBox.Show(FindForm(), $"{s.Name} 담당자를 내릴까요? 그 폰 링크는 더 열리지 않습니다.", "배송", MessageBoxButtons.YesNo) != DialogResult.Yes) return;
            await DeliveryLink.RemoveAsync(_db, s.Sid);
            Reload();
        });
        staffBar.Controls.AddRange(new Control[] { name, zones, add, copy, boss, remove });
        foreach (var (col, text, width) in new[] { ("Name", "이름", 120), ("Zones", "구역", 160), ("Boss", "관리자", 60), ("Link", "링크", 360) })
            _staff.Columns.Add(new DataGridViewTextBoxColumn { Name = col, HeaderText = text, Width = width });
        _staff.Columns["Link"]!.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        staffTab.Controls.Add(_staff);
        staffTab.Controls.Add(staffBar);

        // 수정 요청
        var fixBar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
        var ok = UiHelpers.ToolbarPrimaryButton("✔ 승인");
        ok.Click += async (_, _) => await DecideAsync(true);
        var no = UiHelpers.ToolbarButton("✖ 거절");
        no.Click += async (_, _) => await DecideAsync(false);
        fixBar.Controls.AddRange(new Control[] { ok, no });
        foreach (var (col, text, width) in new[] { ("Staff", "담당자", 90), ("Store", "거래처", 150), ("Day", "배송일", 90), ("Old", "전", 200), ("New", "후", 200), ("Reason", "이유", 160) })
            _fixes.Columns.Add(new DataGridViewTextBoxColumn { Name = col, HeaderText = text, Width = width });
        _fixTab.Controls.Add(_fixes);
        _fixTab.Controls.Add(fixBar);

        // 설정
        var settingTab = new TabPage("설정");
        var checks = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, FlowDirection = FlowDirection.TopDown, Padding = new Padding(8) };
        checks.Controls.AddRange(new Control[] { _autoSlip, _price, _balance,
            new Label { AutoSize = true, ForeColor = UiTheme.TextSecondary, Text = "아래 표에서 거래처별 구역과 받는 분 서명을 정합니다(칸을 고치면 바로 저장)." } });
        _autoSlip.CheckedChanged += (_, _) => SaveFlag(DeliveryLink.AutoSlipSetting, _autoSlip.Checked);
        _price.CheckedChanged += (_, _) => SaveFlag(DeliveryLink.ReceiptPriceSetting, _price.Checked);
        _balance.CheckedChanged += (_, _) => SaveFlag(DeliveryLink.ReceiptBalanceSetting, _balance.Checked);
        _stores.ReadOnly = false;
        _stores.AllowUserToAddRows = false;
        _stores.Columns.Add(new DataGridViewTextBoxColumn { Name = "Name", HeaderText = "거래처", Width = 200, ReadOnly = true });
        _stores.Columns.Add(new DataGridViewTextBoxColumn { Name = "Zone", HeaderText = "구역", Width = 120 });
        var signCol = new DataGridViewComboBoxColumn { Name = "Sign", HeaderText = "서명", Width = 160, FlatStyle = FlatStyle.Flat };
        // The empty item lets a store have no sign mode.
        signCol.Items.Add("");
        foreach (var m in DeliveryLink.SignModes) signCol.Items.Add(m.Label);
        _stores.Columns.Add(signCol);
        // A combo pick is committed at once so CellValueChanged saves it immediately rather than
        // when the cell is left.
        _stores.CurrentCellDirtyStateChanged += (_, _) => { if (_stores.IsCurrentCellDirty && _stores.CurrentCell is DataGridViewComboBoxCell) _stores.CommitEdit(DataGridViewDataErrorContexts.Commit); };
        _stores.CellValueChanged += (_, e) => SaveStore(e.RowIndex);
        settingTab.Controls.Add(_stores);
        settingTab.Controls.Add(checks);

        _tabs.TabPages.AddRange(new[] { recordTab, visitTab, staffTab, _fixTab, settingTab });
        Controls.Add(_tabs);
        Controls.Add(_status);
        Controls.Add(toolbar);
        DeliveryLink.Changed += OnChanged;
        // The handler is removed on dispose so the static Changed event does not keep calling into
        // this page.
        Disposed += (_, _) => DeliveryLink.Changed -= OnChanged;
        OnActivated();
    }

    public void OnActivated()
    {
        Reload();
        // OpenFixesOnShow is one-shot: it is cleared as the fix tab is selected.
        if (OpenFixesOnShow) { OpenFixesOnShow = false; _tabs.SelectedTab = _fixTab; }
    }

    private void OnChanged()
    {
        // Changed may come from another thread, so the reload is posted to the UI thread; without
        // a handle it is skipped, and the next activation reloads anyway.
        if (IsHandleCreated && !IsDisposed) BeginInvoke(Reload);
    }

    private void Reload()
    {
        // Covers the check box assignments below, which raise CheckedChanged.
        _loading = true;
        try
        {
            ReloadRecords();
            _staffRows = _db.GetDeliveryStaff();
            _staff.Rows.Clear();
            foreach (var s in _staffRows) _staff.Rows[_staff.Rows.Add(s.Name, s.Zones, DeliveryLink.IsBoss(_db, s.Sid) ? "✔" : "", s.Link)].Tag = s;
            _fixes.Rows.Clear();
            // Pending fixes come from DeliveryLink, not the database.
            foreach (var f in DeliveryLink.PendingFixes)
            {
                var i = _fixes.Rows.Add(f.Staff, f.Store, f.Day, DeliveryFix.Text(f.Old), DeliveryFix.Text(f.New), f.Reason);
                _fixes.Rows[i].Tag = f;
            }
            // The tab caption carries the count, e.g. "수정 요청 (3)", and drops it at zero.
            _fixTab.Text = DeliveryLink.PendingFixes.Count > 0 ? $"수정 요청 ({DeliveryLink.PendingFixes.Count})" : "수정 요청";
            _autoSlip.Checked = DeliveryLink.AutoSlip(_db);
            _price.Checked = DeliveryLink.ReceiptPrice(_db);
            _balance.Checked = DeliveryLink.ReceiptBalance(_db);
            var zones = _db.GetDeliveryZones();
            _storeRows = _db.GetPartners(PartnerKind.Store).Where(p => p.IsActive).ToList();
            _stores.Rows.Clear();
            foreach (var p in _storeRows)
            {
                var mode = DeliveryLink.SignMode(_db, p.Id);
                // The stored mode is shown by its label; a mode with no matching entry shows as
                // blank.
                _stores.Rows[_stores.Rows.Add(p.Name, zones.GetValueOrDefault(p.Id, ""), DeliveryLink.SignModes.FirstOrDefault(m => m.Value == mode).Label ?? "")].Tag = p;
            }
            // Any hold text from DeliveryLink is put in front of the staff and fix counts.
            _status.Text = (DeliveryLink.HoldText() is { Length: > 0 } hold ? hold + " · " : "") + $"담당자 {_staffRows.Count}명 · 확인할 수정 요청 {DeliveryLink.PendingFixes.Count}건";
        }
        finally { _loading = false; }
    }

    private void ReloadRecords()
    {
        _recordRows = _db.GetDeliveryRecords(_day.Value.Date);
        _records.Rows.Clear();
        foreach (var r in _recordRows)
        {
            var lines = DeliveryLink.ShadowLines(r.ItemsJson);
            // At most three items are shown, returns in parentheses; with five lines the cell ends
            // in " 외 2".
            var items = string.Join(", ", lines.Values.Take(3).Select(l => $"{l.Name} {l.Qty:#,0.###}" + (l.Ret > 0 ? $"(반품 {l.Ret:#,0.###})" : ""))) + (lines.Count > 3 ? $" 외 {lines.Count - 3}" : "");
            var i = _records.Rows.Add(r.StaffName, r.StoreLabel, items, r.DoneAt.ToString("HH:mm"), r.Status, r.Note);
            _records.Rows[i].Tag = r;
            // Cancelled records and any status containing "확인" are drawn in the warning colour.
            if (r.Cancelled || r.Status.Contains("확인")) _records.Rows[i].DefaultCellStyle.ForeColor = UiTheme.WarningDark;
        }
    }

    private DeliveryStaff? SelectedStaff() => _staff.CurrentRow?.Tag as DeliveryStaff;
    private DeliveryRecord? SelectedRecord() => _records.CurrentRow?.Tag as DeliveryRecord;

    private void CopyGuide(DeliveryStaff s)
    {
        // The clipboard can be held by another program, which shows up as ExternalException.
        try { Clipboard.SetText(DeliveryLink.GuideText(_db, s)); _status.Text = $"{s.Name} 님께 보낼 안내문을 복사했습니다."; }
        catch (System.Runtime.InteropServices.ExternalException) { _status.Text = "클립보드를 쓸 수 없습니다."; }
    }

    private void RemakeSlip()
    {
        // Cancelled records are never turned into a slip.
        if (SelectedRecord() is not { } r || r.Cancelled) return;
        foreach (var code in DeliveryLink.UnlinkedBarcodes(_db, r))
        {
            // The user picks a product for each unlinked barcode; cancelling stops asking, and the
            // slip is still made from what is linked.
            var product = ProductSearchDialog.Pick(FindForm() ?? (IWin32Window)this, _db, "", false, r.PartnerId, TransactionKind.Sale);
            if (product == null) break;
            // r is replaced so later links and MakeSlip see the updated record.
            r = DeliveryLink.LinkBarcode(_db, r, code, product.Id);
        }
        var made = DeliveryLink.MakeSlip(_db, r);
        _status.Text = $"{made.StoreLabel}: {made.Status} {made.Note}";
        ReloadRecords();
    }

    private void ShowSign()
    {
        if (SelectedRecord() is not { } r) return;
        var info = DeliveryLink.SignInfo(r.Id);
        // The signed document is preferred over the bare signature image, and the info file must
        // exist too.
        var path = File.Exists(DeliveryLink.SignDocPath(r.Id)) ? DeliveryLink.SignDocPath(r.Id) : DeliveryLink.SignPath(r.Id);
        if (info is null || !File.Exists(path)) { _status.Text = "받아 둔 서명이 없습니다."; return; }
        // The preview image is loaded with a 2000 limit.
        _signView = ScanZoomForm.ShowOrUpdate(FindForm(), ref _signView, UiHelpers.LoadPreviewImage(path, 2000), $"{r.StoreLabel} 서명 — {info.Value.Name} {info.Value.At:MM-dd HH:mm}", path);
    }

    private async Task DecideAsync(bool ok)
    {
        if (_fixes.CurrentRow?.Tag is not DeliveryFix fix) return;
        // The grid is reloaded whether the decision succeeded or was reported as an error.
        await Guard(() => DeliveryLink.DecideFixAsync(_db, fix, ok));
        Reload();
    }

    private void SaveFlag(string key, bool on)
    {
        if (_loading) return;
        _db.SaveSetting(key, on ? "1" : "0");
        _db.SaveSetting(DeliveryLink.HashSetting, "");
    }

    private void SaveStore(int row)
    {
        // A negative row index is a header event; edits made during Reload are ignored too.
        if (_loading || row < 0 || _stores.Rows[row].Tag is not Partner p) return;
        // An empty or null zone is saved as an empty string after trimming.
        _db.SaveDeliveryZone(p.Id, Convert.ToString(_stores.Rows[row].Cells["Zone"].Value)?.Trim() ?? "");
        var label = Convert.ToString(_stores.Rows[row].Cells["Sign"].Value) ?? "";
        // The chosen label is mapped back to its stored value; the blank item or an unknown label
        // saves an empty string.
        _db.SaveSetting(DeliveryLink.SignSettingKey(p.Id), DeliveryLink.SignModes.FirstOrDefault(m => m.Label == label).Value ?? "");
        _db.SaveSetting(DeliveryLink.HashSetting, "");
    }

    private async Task Guard(Func<Task> act)
    {
        // Only these three exception types are shown, and no box appears once the page is
        // disposed; any other error propagates.
        try { await act(); }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or TaskCanceledException)
        {
            if (!IsDisposed) MessageBox.Show(FindForm(), ex.Message, "배송");
        }
    }
}
