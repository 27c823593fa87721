/*
 * Manages food-traceability intake reporting: it lists intake rows made from purchases, lets the
 * user fill in the trace number and partner permit on each row, and writes an intake Excel file. A
 * second tab manages which products are tracked, together with their units-per-purchase and
 * starting stock, and a third shows stock computed by FoodTrace. Layout, grid setup and error
 * handling reuse the static helpers of FishTracePage, so failures thrown by actions appear as
 * warning boxes. Every change ends in OnActivated, which rebuilds all three grids and the status
 * line. The trace-number column is the only cell a user can edit, and it is saved through
 * CellEndEdit.
 */
using System.Globalization;

namespace JalvaTec;

/// <summary>
/// 식품이력추적관리(영유아식·특수의료용도식품 등) 입고 신고 — 대상 품목을 사들인 거래마다 입고 줄을 만들고,
/// 이력추적관리번호(바코드 + 소비기한)와 입고처 인허가번호를 채워 입고 엑셀을 만든다. 대상 품목별 재고도 본다.
/// </summary>
internal sealed class FoodTracePage : UserControl, IPageActivated
{
    private readonly AppDb _db;
    private readonly CheckBox _enabled = new() { Text = "사용", AutoSize = true, Padding = new Padding(6, 6, 0, 0) };
    private readonly DateTimePicker _since = new() { Format = DateTimePickerFormat.Short, Width = 115 };
    private readonly DataGridView _ins = UiHelpers.Grid("FoodIns");
    private readonly DataGridView _targets = UiHelpers.Grid("FoodTargets");
    private readonly DataGridView _stock = UiHelpers.Grid("FoodStock");
    private readonly Label _status = new StandardIconLabel { Dock = DockStyle.Bottom, Height = 26, Font = UiHelpers.HeaderFont, ForeColor = UiTheme.TextSecondary, Padding = new(4, 4, 0, 0) };
    /// <summary>
    /// Set for the whole of OnActivated, including the grid refill, so the edit handlers and
    /// SaveTrace ignore changes made while rows are being reloaded.
    /// </summary>
    private bool _loading;

    public FoodTracePage(AppDb db)
    {
        _db = db;
        BackColor = UiTheme.PageBg;
        Padding = new Padding(6);
        Setup(_ins, "입고일", "기한", "제품명", "바코드", "이력추적관리번호", "수량", "입고처", "인허가번호", "상태", "보류 사유");
        // The grid is made editable, and then every column except 이력추적관리번호 is locked again, so
        // only that column can be typed into.
        _ins.ReadOnly = false;
        foreach (DataGridViewColumn c in _ins.Columns) c.ReadOnly = c.Name != "이력추적관리번호";
        // A row index of -1 means the header row, which is not a data row and has nothing to save.
        _ins.CellEndEdit += (_, e) => { if (e.RowIndex >= 0) SaveTrace(_ins.Rows[e.RowIndex]); };
        Setup(_targets, "품목", "바코드", "매입 1단위 = 낱개", "시작 재고", "구분");
        Setup(_stock, "품목", "바코드", "시작", "입고", "판매", "지금");

        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true };
        bar.Controls.Add(UiHelpers.ToolbarTitle("🍼 식품이력추적 입고", "대상 식품을 사들인 거래를 모아 이력추적관리번호를 채우고 입고 엑셀을 만듭니다."));
        bar.Controls.AddRange(new Control[]
        {
            _enabled, new Label { Text = "시작일", AutoSize = true, Padding = new Padding(4, 8, 0, 0) }, _since,
            Tool("🔄 다시 계산", Recalculate), Tool("📄 입고 엑셀", MakeExcel), Tool("⚙ 입고유형", EditInType)
        });

        var tabs = UiHelpers.Tabs();
        var inTab = new TabPage("입고 목록") { BackColor = Color.White };
        var inBar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
        inBar.Controls.AddRange(new Control[] { Tool("번호 만들기(바코드+소비기한)", MakeTrace), Tool("입고처 인허가번호", EditPermit), Tool("✅ 전송 완료 표시", MarkSent) });
        inTab.Controls.Add(_ins);
        inTab.Controls.Add(inBar);
        var targetTab = new TabPage("대상 품목") { BackColor = Color.White };
        var targetBar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
        targetBar.Controls.AddRange(new Control[] { Tool("대상으로 넣기·고치기", EditTarget), Tool("대상에서 빼기", RemoveTarget) });
        targetTab.Controls.Add(_targets);
        targetTab.Controls.Add(targetBar);
        var stockTab = new TabPage("재고") { BackColor = Color.White };
        var stockBar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
        stockBar.Controls.Add(Tool("✅ 오늘 재고 확인함", () => { _db.SaveSetting(FoodTrace.StockDoneKey, DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)); OnActivated(); }));
        stockTab.Controls.Add(_stock);
        stockTab.Controls.Add(stockBar);
        tabs.TabPages.AddRange(new[] { inTab, targetTab, stockTab });

        Controls.Add(tabs);
        Controls.Add(bar);
        Controls.Add(_status);
        _enabled.CheckedChanged += (_, _) => { if (!_loading) { _db.SaveSetting(FoodTrace.EnabledKey, _enabled.Checked ? "1" : ""); OnActivated(); } };
        _since.ValueChanged += (_, _) => { if (!_loading) _db.SaveSetting(FoodTrace.SinceKey, _since.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)); };
        OnActivated();
    }

    private static void Setup(DataGridView grid, params string[] headers) => FishTracePage.Setup(grid, headers);

    private Button Tool(string text, Action click) => FishTracePage.Tool(this, "식품이력추적", text, click);

    public void OnActivated()
    {
        _loading = true;
        try
        {
            _enabled.Checked = FoodTrace.IsEnabled(_db);
            _since.Value = FoodTrace.Since(_db);
            _ins.Rows.Clear();
            // Passes true, the same argument MarkSent uses when it looks for rows to mark.
            var ins = _db.GetFoodIns(true);
            foreach (var r in ins)
            {
                var hold = FoodTrace.HoldOf(_db, r);
                var i = _ins.Rows.Add(r.InDate.ToString("yyyy-MM-dd"), r.Deadline.ToString("MM-dd"), r.ProductName, r.Barcode, r.TraceNo,
                    r.Quantity.ToString("0"), r.PartnerName, r.Permit, r.Status, hold);
                _ins.Rows[i].Tag = r;
                // A missing trace number, whether null or empty, tints that cell as a warning.
                if ((r.TraceNo ?? "").Length == 0) _ins.Rows[i].Cells["이력추적관리번호"].Style.BackColor = UiTheme.WarningTint;
                // && binds tighter than ||, so a row turns red when it needs correction, or when
                // it has a hold reason and its deadline is already past.
                if (r.Status == "정정 필요" || hold.Length > 0 && r.Deadline < DateTime.Today) _ins.Rows[i].DefaultCellStyle.ForeColor = UiTheme.DangerDark;
            }
            _targets.Rows.Clear();
            // Targets maps a product id to its Target settings. If the product no longer exists, a
            // placeholder name with the id is shown instead.
            foreach (var (id, t) in FoodTrace.Targets(_db))
            {
                var i = _targets.Rows.Add(_db.GetProduct(id)?.Name ?? $"(품목 {id})", FoodTrace.BarcodeOf(_db, id), t.Per.ToString("0.##"), t.Start.ToString("0"), "대상");
                // The Tag holds the product id as a long, which EditTarget and RemoveTarget
                // pattern-match on.
                _targets.Rows[i].Tag = id;
            }
            foreach (var p in FoodTrace.Candidates(_db))
            {
                // Candidate rows are also tagged with a product id, so EditTarget can turn one
                // into a real target, while RemoveTarget rejects them.
                var i = _targets.Rows.Add(p.Name, FoodTrace.BarcodeOf(_db, p.Id), "", "", "후보(이름으로 짐작)");
                _targets.Rows[i].Tag = p.Id;
                _targets.Rows[i].DefaultCellStyle.ForeColor = UiTheme.TextMuted;
            }
            _stock.Rows.Clear();
            foreach (var s in FoodTrace.Stock(_db))
                _stock.Rows.Add(s.Name, s.Barcode, s.Start.ToString("0"), s.In.ToString("0"), s.Out.ToString("0"), s.Now.ToString("0"));
            var due = FoodTrace.StockDue(_db);
            _status.Text = !_enabled.Checked ? "꺼져 있습니다 — [사용]을 켜고 대상 품목을 넣은 뒤 [다시 계산]을 누르세요."
                : $"입고 줄 {ins.Count}건 · 엑셀로 보낼 수 있는 줄 {FoodTrace.ReadyRows(_db).Count}건 · 재고 확인 {(due < DateTime.Today ? "기한 지남" : "기한")} {due:MM-dd}";
        }
        finally { _loading = false; }
    }

    private FoodIn SelectedIn() => _ins.CurrentRow?.Tag as FoodIn ?? throw new InvalidOperationException("입고 줄을 선택하세요.");

    private void Recalculate()
    {
        if (!FoodTrace.IsEnabled(_db)) throw new InvalidOperationException("먼저 [사용]을 켜세요.");
        var n = FoodTrace.Recalculate(_db);
        OnActivated();
        _status.Text = $"매입 거래 {n}건을 다시 계산했습니다 — " + _status.Text;
    }

    private void SaveTrace(DataGridViewRow row)
    {
        // Rows refilled during a load, and rows not backed by a FoodIn, are ignored.
        if (_loading || row.Tag is not FoodIn r) return;
        var value = (Convert.ToString(row.Cells["이력추적관리번호"].Value) ?? "").Trim();
        // The trimmed text is compared with the stored number, with null counted as empty, so an
        // edit that changes nothing does not write to the database.
        if (value == (r.TraceNo ?? "")) return;
        _db.SetFoodInTrace(r.Id, value);
        BeginInvoke(new Action(OnActivated));   // 표의 CellEndEdit 안에서 행을 다시 채우지 않도록
    }

    private void MakeTrace()
    {
        var r = SelectedIn();
        // A number can only be built when the product has a barcode; without one, the user has to
        // type the number into the grid.
        if ((r.Barcode ?? "").Length == 0) throw new InvalidOperationException("이 품목에 바코드가 없습니다 — 번호를 표에 직접 적으세요.");
        using var dialog = new MeatFieldsDialog($"{r.ProductName} — 소비기한", ["소비기한 yyyy-MM-dd"], [""]);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        if (!DateTime.TryParseExact(dialog.Values[0], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var expiry))
            throw new ArgumentException("소비기한을 yyyy-MM-dd로 적으세요.");
        // The trace number is derived by FoodTrace.TraceFrom from the barcode and the parsed
        // expiry date.
        _db.SetFoodInTrace(r.Id, FoodTrace.TraceFrom(r.Barcode!, expiry));
        OnActivated();
    }

    private void EditPermit()
    {
        var r = SelectedIn();
        // The dialog is prefilled with the permit currently stored for this row's partner.
        using var dialog = new MeatFieldsDialog($"{r.PartnerName} — 인허가번호", ["인허가번호(숫자)"], [FoodTrace.Permit(_db, r.PartnerId)]);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        FoodTrace.SetPermit(_db, r.PartnerId, dialog.Values[0]);
        // The permit is read back through FoodTrace.Permit rather than taken from the typed text,
        // so the intake rows get whatever value FoodTrace stored for the partner.
        _db.SetFoodInPermit(r.PartnerId, FoodTrace.Permit(_db, r.PartnerId));
        OnActivated();
    }

    private void MarkSent()
    {
        // Every row with status 엑셀 만듦 is marked, not just the selected row.
        var sent = _db.GetFoodIns(true).Where(r => r.Status == "엑셀 만듦").ToList();
        if (sent.Count == 0) throw new InvalidOperationException("엑셀로 만든 줄이 없습니다.");
        if (MessageBox.Show(this, $"엑셀로 만든 {sent.Count}줄을 '전송 완료'로 표시할까요? 사이트에 올라간 것을 확인한 뒤에만 누르세요.", "식품이력추적",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        // One timestamp is shared by all rows marked in this batch.
        var now = DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        foreach (var r in sent) _db.SetFoodInStatus(r.Id, "전송 완료", now);
        OnActivated();
    }

    private void MakeExcel()
    {
        // Readiness is checked before the save dialog, so no file is asked for when nothing can be
        // written.
        if (FoodTrace.ReadyRows(_db).Count == 0) throw new InvalidOperationException("보낼 수 있는 입고 줄이 없습니다 — 이력추적관리번호와 인허가번호(또는 주소)를 채우세요.");
        using var save = new SaveFileDialog { Filter = "엑셀|*.xlsx", FileName = $"식품이력추적_입고_{DateTime.Today:yyyyMMdd}.xlsx" };
        if (save.ShowDialog(this) != DialogResult.OK) return;
        var n = FoodTrace.WriteExcel(_db, save.FileName);
        OnActivated();
        _status.Text = $"✅ {n}줄을 엑셀로 만들었습니다({save.FileName}) — 사이트에 올린 뒤 [전송 완료 표시].";
    }

    private void EditInType()
    {
        // The input type is a free-text setting that defaults to an empty string; it is saved only
        // when the dialog returns OK.
        using var dialog = new MeatFieldsDialog("입고 엑셀의 입고유형", ["입고유형(사이트 양식의 값)"], [_db.GetSetting(FoodTrace.InTypeKey, "")]);
        if (dialog.ShowDialog(this) == DialogResult.OK) _db.SaveSetting(FoodTrace.InTypeKey, dialog.Values[0]);
    }

    private void EditTarget()
    {
        // Works on either a target or a candidate row, because both carry a long product id.
        if (_targets.CurrentRow?.Tag is not long id) throw new InvalidOperationException("품목을 선택하세요.");
        // A product that is not yet a target starts from a default Target.
        var cur = FoodTrace.Targets(_db).GetValueOrDefault(id) ?? new FoodTrace.Target();
        using var dialog = new MeatFieldsDialog($"{_db.GetProduct(id)?.Name} — 이력추적 대상",
            ["매입 1단위에 든 낱개 수(예: 1박스 = 6)", "시작 재고(낱개)"],
            [cur.Per.ToString(CultureInfo.InvariantCulture), cur.Start.ToString(CultureInfo.InvariantCulture)]);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        // The units per purchase must parse and be greater than 0, while the starting stock only
        // has to parse as a number.
        if (!decimal.TryParse(dialog.Values[0], NumberStyles.Number, CultureInfo.CurrentCulture, out var per) || per <= 0
            || !decimal.TryParse(dialog.Values[1], NumberStyles.Number, CultureInfo.CurrentCulture, out var start))
            throw new ArgumentException("숫자로 적으세요(낱개 수는 0보다 크게).");
        FoodTrace.SetTarget(_db, id, new FoodTrace.Target(per, start));
        OnActivated();
    }

    private void RemoveTarget()
    {
        // Only products that are real targets can be removed; candidate rows fail this check.
        if (_targets.CurrentRow?.Tag is not long id || !FoodTrace.Targets(_db).ContainsKey(id)) throw new InvalidOperationException("대상 품목을 선택하세요.");
        // Passing null removes the target setting for this product.
        FoodTrace.SetTarget(_db, id, null);
        OnActivated();
    }
}
