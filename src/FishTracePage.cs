/*
 * Lets a user prepare seafood traceability reports: one grid lists report rows built from sales,
 * and another lists incoming import LOTs that those rows are assigned to. Every toolbar action
 * goes through Run, so a validation failure thrown as InvalidOperationException, ArgumentException
 * or IOException shows up as a warning box instead of crashing the page. After any change the
 * action calls OnActivated, which reloads both grids and the status line from AppDb and FishTrace.
 * Each grid row keeps its FishReport or FishLot in Tag, and SelectedReport and SelectedLot read it
 * back from there. The enabled flag and start date are written to settings by their control
 * events, and the _loading flag keeps OnActivated's own loading from being saved again.
 */
using System.Globalization;

namespace JalvaTec;

/// <summary>
/// 수입 수산물 유통이력 신고 — 대상 품목을 판 거래마다 신고할 줄을 만들고(판매일 + 5영업일 기한), 입고 LOT에 배정해
/// LOT별 신고 엑셀을 만든다. 사이트에 올린 뒤 [신고 완료 표시]는 사람이 한다.
/// </summary>
internal sealed class FishTracePage : UserControl, IPageActivated
{
    /// <summary>
    /// Database handle shared with FishTrace calls; every read and write on this page goes through
    /// it.
    /// </summary>
    private readonly AppDb _db;
    private readonly CheckBox _enabled = new() { Text = "사용", AutoSize = true, Padding = new Padding(6, 6, 0, 0) };
    private readonly DateTimePicker _since = new() { Format = DateTimePickerFormat.Short, Width = 115 };
    private readonly DataGridView _reports = UiHelpers.Grid("FishReports");
    private readonly DataGridView _lots = UiHelpers.Grid("FishLots");
    private readonly CheckBox _showDone = new() { Text = "신고 완료도 보기", AutoSize = true, Padding = new Padding(6, 6, 0, 0) };
    private readonly Label _status = new StandardIconLabel { Dock = DockStyle.Bottom, Height = 26, Font = UiHelpers.HeaderFont, ForeColor = UiTheme.TextSecondary, Padding = new(4, 4, 0, 0) };
    /// <summary>
    /// Set only while OnActivated copies the stored settings into _enabled and _since, so their
    /// change handlers neither save those values back nor start a second reload.
    /// </summary>
    private bool _loading;

    public FishTracePage(AppDb db)
    {
        _db = db;
        BackColor = UiTheme.PageBg;
        Padding = new Padding(6);
        // The column order here must match the argument order of Rows.Add in OnActivated, because
        // the rows are filled by position.
        Setup(_reports, "판매일", "기한", "거래처", "양수자유형", "대상 품목", "상품명", "원산지", "수량", "kg", "LOT", "상태", "보류 사유");
        Setup(_lots, "입고일", "수입신고번호", "차수", "품목", "원산지", "공급자", "입고 kg", "남은 kg", "메모");

        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true };
        bar.Controls.Add(UiHelpers.ToolbarTitle("🐟 수입 수산물 유통이력", "대상 품목(수입)을 판 거래를 모아 입고 LOT에 배정하고 신고 엑셀을 만듭니다. 판매일부터 5영업일 안에 신고합니다."));
        bar.Controls.AddRange(new Control[]
        {
            _enabled, new Label { Text = "시작일", AutoSize = true, Padding = new Padding(4, 8, 0, 0) }, _since,
            Tool("🔄 다시 계산", Recalculate), Tool("LOT 자동 배정", () => { FishTrace.AutoAssignLots(_db); OnActivated(); })
        });

        var tabs = UiHelpers.Tabs();
        var reportTab = new TabPage("신고할 판매") { BackColor = Color.White };
        var reportBar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
        // Setting the LOT id to 0 unassigns the row; OnActivated then shows a blank LOT cell and
        // counts the row under LOT 없음.
        reportBar.Controls.AddRange(new Control[] { Tool("LOT 고르기", PickLot), Tool("LOT 빼기", () => { _db.SetFishReportLot(SelectedReport().Id, 0); OnActivated(); }),
            Tool("✅ 신고 완료 표시", MarkDone), _showDone });
        reportTab.Controls.Add(_reports);
        reportTab.Controls.Add(reportBar);
        var lotTab = new TabPage("입고 LOT") { BackColor = Color.White };
        var lotBar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true };
        lotBar.Controls.AddRange(new Control[] { Tool("+ LOT", () => EditLot(null)), Tool("고치기", () => EditLot(SelectedLot())), Tool("지우기", DeleteLot),
            Tool("📄 이 LOT 신고 엑셀", MakeExcel) });
        lotTab.Controls.Add(_lots);
        lotTab.Controls.Add(lotBar);
        tabs.TabPages.Add(reportTab);
        tabs.TabPages.Add(lotTab);

        // The Fill tabs go in first, so the later-added top bar and bottom status line take their
        // edges before the tabs fill what is left.
        Controls.Add(tabs);
        Controls.Add(bar);
        Controls.Add(_status);
        // Enabling is stored as "1" and disabling as an empty string, and the page reloads because
        // the status text depends on the flag.
        _enabled.CheckedChanged += (_, _) => { if (!_loading) { _db.SaveSetting(FishTrace.EnabledKey, _enabled.Checked ? "1" : ""); OnActivated(); } };
        // The start date is saved in invariant yyyy-MM-dd form with no reload; it only matters
        // when a recalculation runs.
        _since.ValueChanged += (_, _) => { if (!_loading) _db.SaveSetting(FishTrace.SinceKey, _since.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)); };
        _showDone.CheckedChanged += (_, _) => OnActivated();
        OnActivated();
    }

    /// <summary>읽기 전용·한 줄 선택 표로 맞추고 머리글 칸을 넣는다(식품이력추적 화면도 쓴다).</summary>
    internal static void Setup(DataGridView grid, params string[] headers)
    {
        grid.Dock = DockStyle.Fill;
        grid.ReadOnly = true;
        grid.AllowUserToAddRows = false;
        grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        grid.MultiSelect = false;
        // Each column's name equals its header text, so callers can reach cells by header text, as
        // FoodTracePage does with Cells["이력추적관리번호"].
        foreach (var h in headers) grid.Columns.Add(h, h);
    }

    /// <summary>
    /// Page-local shortcut that gives every button on this page the same warning caption.
    /// </summary>
    private Button Tool(string text, Action click) => Tool(this, "수산물 유통이력", text, click);

    /// <summary>누르면 Run(owner, caption, click)을 하는 도구 단추. 다른 신고·위생 화면도 쓴다.</summary>
    internal static Button Tool(Control owner, string caption, string text, Action click)
    {
        var b = UiHelpers.ToolbarButton(text);
        b.Click += (_, _) => Run(owner, caption, click);
        return b;
    }

    /// <summary>action을 하고, 막힌 까닭(예외 메시지)은 caption 제목의 경고로 보인다.</summary>
    internal static void Run(Control owner, string caption, Action action)
    {
        // Only these three exception types become a warning with the exception's message; any
        // other exception passes through unchanged.
        try { action(); }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or IOException)
        { MessageBox.Show(owner, ex.Message, caption, MessageBoxButtons.OK, MessageBoxIcon.Warning); }
    }

    public void OnActivated()
    {
        // The flag must be set before the checkbox and date are assigned, because those
        // assignments raise CheckedChanged and ValueChanged.
        _loading = true;
        try
        {
            _enabled.Checked = FishTrace.IsEnabled(_db);
            _since.Value = FishTrace.Since(_db);
        }
        finally { _loading = false; }
        var lots = _db.GetFishLots();
        // Remaining kg per LOT id; a LOT missing from this map is shown as 0 through
        // GetValueOrDefault.
        var left = FishTrace.Remaining(_db, lots);
        var lotNames = lots.ToDictionary(l => l.Id, l => $"{l.ImportNo}-{l.Line}");
        _reports.Rows.Clear();
        // Passes true when 신고 완료도 보기 is off and false when it is on.
        var reports = _db.GetFishReports(!_showDone.Checked);
        foreach (var r in reports)
        {
            // A LotId of 0, or one with no matching LOT, shows as an empty LOT cell. The deadline
            // shows only month and day.
            var i = _reports.Rows.Add(r.SaleDate.ToString("yyyy-MM-dd"), r.Deadline.ToString("MM-dd"), r.PartnerName, r.Buyer, r.Item, r.ProductName,
                r.Origin, r.Quantity.ToString("0.##") + r.Unit, r.Kg.ToString("0.##"), lotNames.GetValueOrDefault(r.LotId, ""), r.Status, r.Hold);
            _reports.Rows[i].Tag = r;
            // Rows on hold or needing correction are drawn in the danger colour, and completed
            // rows are muted.
            if (r.Status is "보류" or "정정 필요") _reports.Rows[i].DefaultCellStyle.ForeColor = UiTheme.DangerDark;
            else if (r.Status == "신고 완료") _reports.Rows[i].DefaultCellStyle.ForeColor = UiTheme.TextMuted;
        }
        _lots.Rows.Clear();
        foreach (var l in lots)
        {
            var i = _lots.Rows.Add(l.ReceivedDate.ToString("yyyy-MM-dd"), l.ImportNo, l.Line, l.Item, l.Origin, l.Supplier,
                l.Kg.ToString("0.##"), left.GetValueOrDefault(l.Id).ToString("0.##"), l.Memo);
            _lots.Rows[i].Tag = l;
        }
        var (urgent, hold) = _db.FishReportCounts(DateTime.Today);
        // Both counts in the text leave out completed rows. For example, 5 listed rows with 2
        // completed and 1 open row at LotId 0 give 신고할 줄 3건 and LOT 없음 1.
        _status.Text = !_enabled.Checked ? "꺼져 있습니다 — [사용]을 켜고 시작일을 정한 뒤 [다시 계산]을 누르세요."
            : $"신고할 줄 {reports.Count(r => r.Status != "신고 완료")}건 · 기한 임박 {urgent} · 보류 {hold} · LOT 없음 {reports.Count(r => r.LotId == 0 && r.Status != "신고 완료")}";
    }

    /// <summary>
    /// Throws when no row is current, so Run shows "select a row" instead of acting on nothing.
    /// </summary>
    private FishReport SelectedReport() => _reports.CurrentRow?.Tag as FishReport ?? throw new InvalidOperationException("신고 줄을 선택하세요.");
    private FishLot SelectedLot() => _lots.CurrentRow?.Tag as FishLot ?? throw new InvalidOperationException("LOT를 선택하세요.");

    private void Recalculate()
    {
        if (!FishTrace.IsEnabled(_db)) throw new InvalidOperationException("먼저 [사용]을 켜세요.");
        var n = FishTrace.Recalculate(_db);
        OnActivated();
        // OnActivated has just rewritten the status text, so the recalculated count is added in
        // front of the fresh text.
        _status.Text = $"판매 거래 {n}건을 다시 계산했습니다 — " + _status.Text;
    }

    private void PickLot()
    {
        var r = SelectedReport();
        var lots = _db.GetFishLots();
        var left = FishTrace.Remaining(_db, lots);
        // Candidates must have the same item name and a received date on or before the sale date,
        // comparing dates only. A LOT received on the sale day qualifies, but one received the
        // next day does not.
        var choices = lots.Where(l => l.Item == r.Item && l.ReceivedDate.Date <= r.SaleDate.Date).ToList();
        if (choices.Count == 0) throw new InvalidOperationException($"판매일 전에 들어온 '{r.Item}' LOT가 없습니다. [입고 LOT]에서 먼저 넣으세요.");
        using var form = new Form { Text = $"LOT 고르기 — {r.ProductName} {r.Kg:0.##}kg", Size = new Size(560, 360), StartPosition = FormStartPosition.CenterParent };
        var list = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
        list.Items.AddRange(choices.Select(l => (object)$"{l.ImportNo}-{l.Line} · {l.ReceivedDate:yyyy-MM-dd} · 남은 {left.GetValueOrDefault(l.Id):0.##}kg").ToArray());
        // The list items are built from choices in the same order, so the selected index points
        // straight into choices.
        list.SelectedIndex = 0;
        form.Controls.Add(list);
        form.Controls.Add(new Button { Text = "이 LOT에 배정", Dock = DockStyle.Bottom, Height = 36, DialogResult = DialogResult.OK });
        // Closing the dialog any other way than the assign button returns something other than OK,
        // and nothing is changed.
        if (form.ShowDialog(this) != DialogResult.OK || list.SelectedIndex < 0) return;
        _db.SetFishReportLot(r.Id, choices[list.SelectedIndex].Id);
        OnActivated();
    }

    private void MarkDone()
    {
        var r = SelectedReport();
        // Only 보류 rows are blocked here, and the hold reason is quoted; rows marked 정정 필요 can
        // still be marked as done.
        if (r.Status == "보류") throw new InvalidOperationException("보류 줄은 사유를 먼저 풀어 주세요: " + r.Hold);
        if (MessageBox.Show(this, $"{r.SaleDate:yyyy-MM-dd} {r.PartnerName} {r.ProductName} — 사이트에 올라간 것을 확인하셨나요?", "신고 완료 표시",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        // Stores the local time of marking as yyyy-MM-dd HH:mm next to the new status.
        _db.SetFishReportStatus(r.Id, "신고 완료", DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
        OnActivated();
    }

    private void EditLot(FishLot? lot)
    {
        using var dialog = new MeatFieldsDialog(lot == null ? "입고 LOT 넣기" : "입고 LOT 고치기",
            ["수입신고번호", "차수", "대상 품목(" + string.Join("·", FishTrace.Items.Take(4).Select(i => i.Name)) + "…)", "원산지", "공급자", "입고일 yyyy-MM-dd", "입고 kg", "메모"],
            [lot?.ImportNo ?? "", (lot?.Line ?? 1).ToString(CultureInfo.InvariantCulture), lot?.Item ?? "", lot?.Origin ?? "", lot?.Supplier ?? "",
             (lot?.ReceivedDate ?? DateTime.Today).ToString("yyyy-MM-dd"), lot?.Kg.ToString(CultureInfo.CurrentCulture) ?? "", lot?.Memo ?? ""]);
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        var v = dialog.Values;
        if (v[0].Length == 0) throw new ArgumentException("수입신고번호를 적으세요.");
        // The item must match one of FishTrace.Items exactly by name, because PickLot pairs LOTs
        // to report rows by this same name.
        if (!FishTrace.Items.Any(i => i.Name == v[2])) throw new ArgumentException("대상 품목은 목록의 이름으로 적으세요: " + string.Join(", ", FishTrace.Items.Select(i => i.Name)));
        if (!int.TryParse(v[1], out var line)) throw new ArgumentException("차수는 숫자로 적으세요.");
        if (!DateTime.TryParseExact(v[5], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date)) throw new ArgumentException("입고일을 yyyy-MM-dd로 적으세요.");
        // kg is parsed in the current culture, the same culture used to prefill it, and zero or
        // negative amounts are rejected.
        if (!decimal.TryParse(v[6], NumberStyles.Number, CultureInfo.CurrentCulture, out var kg) || kg <= 0) throw new ArgumentException("입고 kg를 숫자로 적으세요.");
        // An Id of 0 marks a new LOT, and an existing LOT keeps its Id so the save updates it.
        _db.SaveFishLot(new FishLot(lot?.Id ?? 0, v[0], line, v[2], v[3], v[4], date, kg, v[7]));
        // Automatic assignment runs again after every save, before the grids are reloaded.
        FishTrace.AutoAssignLots(_db);
        OnActivated();
    }

    private void DeleteLot()
    {
        var lot = SelectedLot();
        if (MessageBox.Show(this, $"LOT {lot.ImportNo}-{lot.Line}을 지울까요? 배정된 줄은 LOT 없음으로 돌아갑니다.", "입고 LOT", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        // A false return from the delete is reported as the LOT having completed rows, and the
        // grids stay unchanged.
        if (!_db.DeleteFishLot(lot.Id)) throw new InvalidOperationException("신고 완료된 줄이 있는 LOT는 지울 수 없습니다.");
        OnActivated();
    }

    private void MakeExcel()
    {
        var lot = SelectedLot();
        // The check runs before the save dialog, so the user is not asked for a file when there
        // are no rows to write.
        if (FishTrace.ReadyRows(_db, lot.Id).Count == 0) throw new InvalidOperationException("이 LOT에 배정된 신고할 줄(보류 아님)이 없습니다.");
        using var save = new SaveFileDialog { Filter = "엑셀|*.xlsx", FileName = FishTrace.FileNameFor(lot) };
        if (save.ShowDialog(this) != DialogResult.OK) return;
        // WriteExcel returns the number of rows written. The status is set after OnActivated so
        // the reload does not overwrite it.
        var n = FishTrace.WriteExcel(_db, lot, save.FileName);
        OnActivated();
        _status.Text = $"✅ {n}줄을 엑셀로 만들었습니다({save.FileName}) — 사이트에 올린 뒤 줄마다 [신고 완료 표시].";
    }
}
