/*
 * Collects raw trace-number scans for a date range and lets a person confirm each one against a
 * registered lot. OnActivated rebuilds the whole grid from the database after every refresh, date
 * change, add or confirm, and tags each row with its scan record so Confirm and ShowLog read the
 * selected scan straight from the row. Typed text and values decoded from a photo are stored as
 * read through AddMeatTraceScan. Confirm either sends a trace-report QR to ApplyTraceApp, which
 * registers lots for the purchase lines the user picks, or lists the lots found for the scan's
 * candidate numbers. Buttons and double-click route their actions through FishTracePage.Tool and
 * Run under this page's title.
 */
using System.Globalization;

namespace JalvaTec;

/// <summary>
/// 이력번호 스캔함 — 폰·스캐너·사진으로 읽은 글자를 원문 그대로 모으고, 사람이 로트와 맞춰 확정한다.
/// 이력신고 QR이면 QR의 줄마다 그날 같은 공급자의 매입 줄과 대조해 로트로 등록할 수 있다.
/// 확정·수집 기록은 스캔마다 남는다.
/// </summary>
internal sealed class MeatTraceScanPage : UserControl, IPageActivated
{
    private readonly AppDb _db;
    /// <summary>
    /// The default range runs from seven days ago to today, and changing either end reloads the
    /// grid.
    /// </summary>
    private readonly DateTimePicker _from = new() { Format = DateTimePickerFormat.Short, Width = 115, Value = DateTime.Today.AddDays(-7) };
    private readonly DateTimePicker _to = new() { Format = DateTimePickerFormat.Short, Width = 115 };
    private readonly TextBox _input = new() { Width = 300, PlaceholderText = "스캐너로 찍거나 번호를 적고 Enter" };
    private readonly DataGridView _grid = UiHelpers.Grid("MeatTraceScans");
    private readonly Label _status = new StandardIconLabel { Dock = DockStyle.Bottom, Height = 26, Font = UiHelpers.HeaderFont, ForeColor = UiTheme.TextSecondary, Padding = new(4, 4, 0, 0) };

    public MeatTraceScanPage(AppDb db)
    {
        _db = db;
        BackColor = UiTheme.PageBg;
        Padding = new Padding(6);
        _grid.Dock = DockStyle.Fill;
        _grid.ReadOnly = true;
        _grid.AllowUserToAddRows = false;
        _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _grid.MultiSelect = false;
        foreach (var h in new[] { "수집 시각", "종류", "출처", "수집한 사람", "읽은 글자", "번호 후보", "해석", "확정 번호", "로트", "상태", "같은 글자" })
            _grid.Columns.Add(h, h);
        // Double-clicking a data row confirms it; the header row has RowIndex -1 and is ignored.
        _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Run(Confirm); };

        var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = true };
        bar.Controls.Add(UiHelpers.ToolbarTitle("🥩 이력번호 스캔함", "읽은 글자는 그대로 보관하고, 로트와 맞춰 본 뒤 사람이 확정합니다. 폰 스캔도 여기에 모입니다."));
        bar.Controls.AddRange(new Control[]
        {
            _from, _to, Tool("새로고침", OnActivated), _input, Tool("넣기", AddTyped), Tool("📷 사진에서 읽기", AddPhoto),
            Tool("✅ 로트로 확정", Confirm), Tool("기록 보기", ShowLog)
        });
        // Enter adds the typed text. SuppressKeyPress keeps the box from handling the key any
        // further.
        _input.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; Run(AddTyped); } };
        _from.ValueChanged += (_, _) => OnActivated();
        _to.ValueChanged += (_, _) => OnActivated();

        Controls.Add(_grid);
        Controls.Add(bar);
        Controls.Add(_status);
        OnActivated();
    }

    private Button Tool(string text, Action click) => FishTracePage.Tool(this, "이력번호 스캔함", text, click);

    private void Run(Action action) => FishTracePage.Run(this, "이력번호 스캔함", action);

    /// <summary>
    /// Each stored scan and each confirmation records the user name of the current Windows session.
    /// </summary>
    private static string Who => Environment.UserName;

    public void OnActivated()
    {
        // Lots are loaded once into a dictionary keyed by Id. Each scan's LotId then needs only a
        // lookup, and a scan with no matching lot gets an empty lot cell.
        _grid.Rows.Clear();
        var scans = _db.GetMeatTraceScans(_from.Value.Date, _to.Value.Date);
        var lots = _db.GetMeatLots().ToDictionary(l => l.Id);
        foreach (var s in scans)
        {
            // This is one count query per scan row. A count of 0 leaves the column blank, and a
            // count of 2 shows "2번 더".
            var same = _db.CountSameRawScans(s);
            // Raw text longer than 80 characters is cut to its first 80 plus an ellipsis. The full
            // text stays on the tagged scan, and ShowLog displays it.
            var i = _grid.Rows.Add(s.CreatedAt, s.Kind, s.Source, s.Who, s.Raw.Length > 80 ? s.Raw[..80] + "…" : s.Raw, s.Candidates, s.CandidateKind,
                s.TraceNo, lots.TryGetValue(s.LotId, out var lot) ? $"{lot.Date} {lot.Name}" : "", s.Status, same > 0 ? $"{same}번 더" : "");
            _grid.Rows[i].Tag = s;
            // Scans that are still only collected and whose candidate reading is not a whole match
            // are tinted for attention.
            if (s.Status == MeatTraceScans.Collected && s.CandidateKind != MeatTraceScans.WholeMatch)
                _grid.Rows[i].DefaultCellStyle.BackColor = UiTheme.WarningTint;
        }
        _status.Text = $"스캔 {scans.Count}건 · 확정 전 {scans.Count(s => s.Status == MeatTraceScans.Collected)}건";
    }

    /// <summary>
    /// Throws with a prompt message when no row is current, so Confirm and ShowLog do not check for
    /// a selection themselves.
    /// </summary>
    private MeatTraceScan Selected() => _grid.CurrentRow?.Tag as MeatTraceScan ?? throw new InvalidOperationException("스캔을 선택하세요.");

    private void AddTyped()
    {
        var raw = _input.Text;
        // Whitespace-only input is ignored. Non-blank input is stored untrimmed, so the raw text
        // is kept exactly as entered.
        if (raw.Trim().Length == 0) return;
        // 스캐너는 글자를 한꺼번에 빠르게 넣고 Enter를 친다 — 사람이 친 것과 가리지 않고 '스캐너'로 둔다.
        _db.AddMeatTraceScan(raw, "스캐너", "PC", Who);
        _input.Clear();
        OnActivated();
    }

    private void AddPhoto()
    {
        using var open = new OpenFileDialog { Filter = "사진|*.jpg;*.jpeg;*.png;*.bmp" };
        if (open.ShowDialog(this) != DialogResult.OK) return;
        // Every decoded value becomes its own scan with the kind reported by the decoder, and the
        // file name is recorded as the source.
        var found = MeatTraceScans.DecodeImage(File.ReadAllBytes(open.FileName));
        if (found.Count == 0) throw new InvalidOperationException("사진에서 QR·바코드를 찾지 못했습니다. 더 가까이·밝게 찍어 보세요.");
        foreach (var (value, kind) in found) _db.AddMeatTraceScan(value, kind, "PC 사진 " + Path.GetFileName(open.FileName), Who);
        OnActivated();
        // OnActivated has just overwritten the status line, so the photo count is put in front of
        // the new text.
        _status.Text = $"사진에서 {found.Count}개를 읽었습니다 — " + _status.Text;
    }

    /// <summary>이력신고 QR이면 매입 줄 대조 창, 아니면 번호 후보의 로트 중에서 골라 확정.</summary>
    private void Confirm()
    {
        var s = Selected();
        // A trace-report QR goes down the purchase-line path and never reaches the lot list below.
        if (TraceAppQr.TryParse(s.Raw) is { } doc)
        {
            ApplyTraceApp(doc, s.Raw);
            return;
        }
        // Only candidates that pass TraceFormat are used. Each is looked up separately and paired
        // with its lot, so a lot found under two numbers appears twice.
        var traces = s.CandidateList.Where(MeatManagementRules.TraceFormat).ToList();
        if (traces.Count == 0) throw new InvalidOperationException("이 글자에서 이력번호를 찾지 못했습니다 — 원문을 보고 [넣기]로 번호를 직접 적으세요.");
        var lots = traces.SelectMany(t => _db.FindMeatLotsByTrace(t).Select(l => (Trace: t, Lot: l))).ToList();
        if (lots.Count == 0) throw new InvalidOperationException($"이 번호({string.Join(", ", traces)})로 들어온 로트가 없습니다 — 축산물 관리 › 매입·이력번호에서 로트를 먼저 등록하세요.");
        using var form = new Form { Text = "확정할 로트 고르기 — " + string.Join(", ", traces), Size = new Size(640, 360), StartPosition = FormStartPosition.CenterParent };
        var list = new ListBox { Dock = DockStyle.Fill, IntegralHeight = false };
        list.Items.AddRange(lots.Select(x => (object)$"{x.Trace} · {x.Lot.Date} {x.Lot.Name} · {x.Lot.InKg:0.##}kg (잔량 {x.Lot.RemainingKg:0.##})").ToArray());
        // The list is known not to be empty here, so the first entry is preselected. The button
        // closes the dialog through its DialogResult.
        list.SelectedIndex = 0;
        form.Controls.Add(list);
        form.Controls.Add(new Button { Text = "이 로트로 확정", Dock = DockStyle.Bottom, Height = 36, DialogResult = DialogResult.OK });
        if (form.ShowDialog(this) != DialogResult.OK || list.SelectedIndex < 0) return;
        var pick = lots[list.SelectedIndex];
        _db.ConfirmMeatTraceScan(s.Id, pick.Lot.Id, pick.Trace, Who, s.UpdatedAt);
        OnActivated();
    }

    /// <summary>QR 줄을 매입 줄과 대조해, 사람이 고른 줄만 다시 확인한 뒤 로트로 등록한다(이미 있는 로트는 그대로).</summary>
    private void ApplyTraceApp(TraceAppDoc doc, string raw)
    {
        // The dialog receives the plan built from the database for this QR. Nothing changes unless
        // the user confirms with at least one picked line.
        using var dialog = new TraceAppConfirmDialog(doc, TraceAppQr.Plan(_db, doc), raw);
        if (dialog.ShowDialog(this) != DialogResult.OK || dialog.Picked.Count == 0) return;
        // Picked lines are checked against the database again after the dialog closes, before any
        // lot is added.
        TraceAppQr.ValidatePicked(_db, doc, dialog.Picked);
        var added = 0;
        // Picks that already have a lot are skipped, as are picks whose item already holds a lot
        // with the same trace number. Applying the same QR twice therefore adds no second lot.
        foreach (var p in dialog.Picked.Where(p => p.ExistingLot == null
                     && !_db.FindMeatLotsByTrace(p.Line.Trace).Any(l => l.PurchaseItemId == p.Row.ItemId)))
        {
            // The note holds the QR kind, the QR date and the QR line number, followed by the
            // review reason after "대조:" when there is one. The box count is stored as 0.
            var note = $"{TraceAppQr.Kind} {doc.Date:yyyy-MM-dd} {p.Line.No}줄" + (p.ReviewReason.Trim().Length > 0 ? " · 대조: " + p.ReviewReason.Trim() : "");
            _db.AddMeatLot(p.Row.ItemId, p.Line.Trace, p.Line.Kg, 0m, note);
            added++;
        }
        OnActivated();
        // Counts picked lines and newly added lots separately, because picks that were skipped
        // above add nothing.
        _status.Text = $"이력신고 QR {dialog.Picked.Count}줄 확인 · 새 로트 {added}개 등록 — " + _status.Text;
    }

    private void ShowLog()
    {
        var s = Selected();
        var log = _db.GetMeatTraceScanLog(s.Id);
        MessageBox.Show(this, $"읽은 글자:\n{s.Raw}\n\n" + string.Join("\n", log.Select(l => $"{l.At} · {l.Who} · {l.Action} {l.Detail}")), "스캔 기록");
    }
}
