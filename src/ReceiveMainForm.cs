/*
 * Receives delivery statements sent from a phone under a six-digit code, stores each through
 * AppDb, and shows them as a list on the left and line items on the right. Fetching a code or
 * picking a list row goes through SetDoc, which fills the lines from mappings saved earlier for
 * the same supplier. Edits to the yellow columns go through OnCellEdited, which writes them back
 * into _doc.Lines by row index and saves a mapping for later statements. Scanner keystrokes are
 * buffered by KeyPress, taken on Enter in ProcessCmdKey and handed to ReceiveScan, which counts
 * checks per line. Export buttons write clipboard, CSV or hand-terminal files from _doc and record
 * the action on the stored statement.
 */
using System.Windows.Forms;
using System.Drawing;

namespace JalvaTec;

/// <summary>
/// 매입받기 — 폰에서 찍어 보낸 납품명세서(QR)를 받아 표로 보여 주고, 노란 칸(내 코드/상품명)을
/// 한 번 적어 두면 같은 공급자의 다음 명세서부터 자동으로 채워 주며, 엑셀 복사/저장을 합니다.
/// </summary>
sealed class ReceiveMainForm : Form
{
    public const string Title = "바로장부 매입받기";

    /// <summary>
    /// Every read and write of received statements, item mappings and per-supplier settings in this
    /// form goes through this store.
    /// </summary>
    readonly AppDb _db;
    private readonly TextBox _code = new() { Font = new Font("맑은 고딕", 22, FontStyle.Bold), Width = 220, TextAlign = HorizontalAlignment.Center, PlaceholderText = "000000" };
    private readonly Button _fetch = UiHelpers.PrimaryButton("⬇ 수신 (Enter)");
    private readonly Label _trial = new() { AutoSize = true, Font = new Font("맑은 고딕", 10, FontStyle.Bold), ForeColor = Color.FromArgb(22, 101, 52), Padding = new Padding(12, 14, 0, 0) };
    private readonly Label _status = new() { AutoSize = false, Dock = DockStyle.Bottom, Height = 26, ForeColor = UiTheme.TextMuted, Font = new Font("맑은 고딕", 9.5f), Padding = new Padding(4, 4, 0, 0) };
    private readonly DataGridView _docs = UiHelpers.Grid("ReceiveDocs");
    private readonly DataGridView _grid = UiHelpers.Grid("ReceiveLines");
    private readonly Label _docTitle = new() { AutoSize = false, Dock = DockStyle.Top, Height = 34, Font = new Font("맑은 고딕", 12, FontStyle.Bold), ForeColor = Color.FromArgb(30, 58, 138), TextAlign = ContentAlignment.MiddleLeft };
    private readonly TextBox _supplierCode = new() { Width = 90, PlaceholderText = "공급사코드" };
    private readonly Button _copy = UiHelpers.PrimaryButton("📋 엑셀로 복사");
    private readonly Button _csv = UiHelpers.SoftButton("💾 CSV 파일 저장");
    private readonly Button _hand = UiHelpers.SoftButton("🖨 핸드터미널 양식 저장");
    private readonly Button _done = UiHelpers.SoftButton("✔ 처리 완료 표시");
    private readonly ScanKeyBuffer _scanKeys = new();
    /// <summary>
    /// The statement on screen. Row i of _grid must always match _doc.Lines[i], because
    /// OnCellEdited and ReceiveScan write edits back by row index.
    /// </summary>
    private ReceivedDocData? _doc;
    /// <summary>
    /// Stays null until the first HelloAsync finishes, and a null state does not block fetching:
    /// only an Expired value of true does.
    /// </summary>
    private ReceiveTrial? _trialState;
    /// <summary>
    /// While set, OnCellEdited returns at once, so rows added by SetDoc are never saved back as
    /// mappings.
    /// </summary>
    private bool _loadingGrid;

    /// <summary>테스트: WM_CHAR 경로(KeyPress)를 재현하는 입구.</summary>
    internal ScanKeyBuffer ScanKeysForTest => _scanKeys;
    internal ReceivedDocData? DocForTest => _doc;
    internal DataGridView GridForTest => _grid;
    internal DataGridView DocsForTest => _docs;
    internal string StatusForTest => _status.Text;
    /// <summary>
    /// When true, Say skips its message box, and the hand-terminal warning prompt is skipped as if
    /// the user had answered Yes.
    /// </summary>
    internal bool SuppressMessagesForTest;
    internal TextBox CodeBoxForTest => _code;

    public ReceiveMainForm(AppDb db)
    {
        _db = db;
        Text = "바로장부 매입받기 1.37.0" + AppPaths.LedgerMark;
        Icon = Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath);
        Font = UiHelpers.BaseFont;
        BackColor = UiTheme.PanelBg;
        Size = new Size(1280, 780);
        MinimumSize = new Size(960, 600);
        StartPosition = FormStartPosition.CenterScreen;
        // The form sees keys before the focused control does, so the KeyPress handler below can
        // buffer scanner input whatever control has focus.
        KeyPreview = true;

        // ── 맨 위: 코드 넣기 ──
        var top = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 3, Padding = new Padding(14) };
        top.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        top.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        top.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        Controls.Add(top);
        // The status strip is docked at the bottom, and the layout panel fills the space that is
        // left.
        Controls.Add(_status);

        var go = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = false, Padding = new Padding(0, 0, 0, 8) };
        go.Controls.Add(new Label { Text = "폰에서 받은 6자리 코드", AutoSize = true, Font = new Font("맑은 고딕", 11, FontStyle.Bold), Padding = new Padding(0, 16, 8, 0) });
        go.Controls.Add(_code);
        _fetch.Height = 46; _fetch.Width = 150; _fetch.Margin = new Padding(8, 2, 0, 0);
        go.Controls.Add(_fetch);
        go.Controls.Add(_trial);
        var help = UiHelpers.SoftButton("? 사용법");
        help.Margin = new Padding(16, 6, 0, 0);
        help.Click += (_, _) => System.Windows.Forms.MessageBox.Show(this,
            "1. 납품받은 거래명세서의 QR을 폰으로 찍습니다.\n" +
            "2. 폰 화면의 [💻 PC에서 받기]를 누르면 6자리 코드가 나옵니다(14일 동안 유효).\n" +
            "3. 여기 코드를 넣고 [수신]를 누르면 품목 표가 나옵니다.\n" +
            "4. 노란 칸(내 코드/바코드·내 상품명·입수)을 한 번 적어 두면 같은 공급자의 다음 명세서부터 자동으로 채워집니다.\n" +
            "5. [엑셀로 복사] 뒤 엑셀에 붙여 넣거나, [핸드터미널 양식 저장]으로 포스 수신 양식(구분·공급사코드·바코드·수량·금액)을 만듭니다.\n\n" +
            "바로장부를 정식으로 쓰면 같은 코드로 매입장부에 바로 넣고 미지급까지 관리합니다.",
            "사용법", MessageBoxButtons.OK, MessageBoxIcon.Information);
        go.Controls.Add(help);
        top.Controls.Add(go, 0, 0);

        // ── 가운데: 명세서 목록(왼쪽) + 품목 표(오른쪽) ──
        var split = new SplitContainer { Dock = DockStyle.Fill, FixedPanel = FixedPanel.Panel1 };
        // 폼 크기가 정해지기 전에는 Panel1MinSize가 SplitterDistance와 충돌해 예외가 납니다.
        Shown += (_, _) =>
        {
            split.Panel1MinSize = 240;
            // The left panel is kept between 240 and 320 pixels wide. At a width of 1200,
            // 1200−500=700 gives 320. At a width of 700, 700−500=200 is raised to 240.
            split.SplitterDistance = Math.Min(320, Math.Max(240, split.Width - 500));
        };
        foreach (var (name, header, width) in new[] { ("Date", "거래일", 80), ("Supplier", "공급자", 110), ("Items", "품목", 44), ("Action", "처리", 60) })
            _docs.Columns.Add(new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = width });
        // This hidden column holds each statement's token, which OpenSelectedDoc uses to look up
        // the stored payload.
        _docs.Columns.Add(new DataGridViewTextBoxColumn { Name = "Token", Visible = false });
        _docs.ReadOnly = true;
        _docs.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _docs.SelectionChanged += DocsSelectionChanged;
        var left = new Panel { Dock = DockStyle.Fill };
        left.Controls.Add(_docs);
        left.Controls.Add(new Label { Text = "📥 받은 명세서", Dock = DockStyle.Top, Height = 28, Font = new Font("맑은 고딕", 10.5f, FontStyle.Bold), TextAlign = ContentAlignment.MiddleLeft });
        split.Panel1.Controls.Add(left);

        // Each entry is name, header, width and editable. Only MyCode, MyName and UnitQty can be
        // edited and are painted yellow. MyQty is only ever written from the line's computed
        // value.
        foreach (var (name, header, width, writable) in new[] { ("No", "No", 40, false), ("Name", "품목", 170, false), ("Spec", "규격", 70, false), ("Unit", "단위", 46, false), ("Qty", "수량", 60, false), ("Price", "단가", 76, false), ("Amount", "금액", 90, false), ("MyCode", "내 코드/바코드", 130, true), ("MyName", "내 상품명", 160, true), ("UnitQty", "입수", 52, true), ("MyQty", "내 수량", 64, false), ("Remark", "비고", 110, false), ("Check", "📷 확인", 60, false) })
        {
            var col = new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = width, ReadOnly = !writable };
            if (writable) col.DefaultCellStyle.BackColor = Yellow;
            if (name is "Qty" or "Price" or "Amount" or "UnitQty" or "MyQty" or "Check") col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            _grid.Columns.Add(col);
        }
        _grid.Columns["Name"]!.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        _grid.ReadOnly = false;
        _grid.EditMode = DataGridViewEditMode.EditOnEnter;
        // Ending a cell edit is the only path from user typing into _doc and the mapping store.
        _grid.CellEndEdit += (_, e) => OnCellEdited(e.RowIndex);
        var right = new Panel { Dock = DockStyle.Fill };
        right.Controls.Add(_grid);
        right.Controls.Add(_docTitle);
        split.Panel2.Controls.Add(right);
        top.Controls.Add(split, 0, 1);

        // ── 아래: 내보내기 ──
        var bottom = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, WrapContents = false, Padding = new Padding(0, 8, 0, 0) };
        _copy.Click += (_, _) => CopyTsv();
        _csv.Click += (_, _) => SaveCsv();
        _hand.Click += (_, _) => SaveHandTerminal();
        _done.Click += (_, _) => MarkDone();
        bottom.Controls.Add(_copy);
        bottom.Controls.Add(_csv);
        bottom.Controls.Add(new Label { Text = "포스 공급사코드:", AutoSize = true, Padding = new Padding(16, 9, 2, 0) });
        bottom.Controls.Add(_supplierCode);
        bottom.Controls.Add(_hand);
        bottom.Controls.Add(_done);
        new HelpTip().SetToolTip(_hand, "투게더포스 핸드터미널 수신함(purhht)과 같은 칸 순서의 CSV — 구분(P)·공급사코드·바코드·수량·금액·판매단가. 바코드 빈 줄은 뒤에 모읍니다.");
        new HelpTip().SetToolTip(_supplierCode, "포스에 등록된 이 공급자의 공급사 코드(숫자). 공급자마다 기억합니다.");
        top.Controls.Add(bottom, 0, 2);

        // Every character that reaches the form is buffered, including digits typed into the code
        // box. ProcessCmdKey decides on Enter whether the buffer was a scan.
        KeyPress += (_, e) => _scanKeys.OnChar(e.KeyChar);
        _fetch.Click += (_, _) => FetchAsync();
        // SuppressKeyPress keeps Enter out of the text box. The task is discarded because
        // FetchAsync reports its own errors.
        _code.KeyDown += (_, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; _ = FetchAsync(); } };
        // The supplier code is saved when focus leaves the box, under a key for the current
        // supplier, so SetDoc can fill it in again for that supplier's next statement.
        _supplierCode.Leave += (_, _) => { if (_doc != null) _db.SaveSetting(SupplierCodeKey(_doc.Supplier), _supplierCode.Text.Trim()); };
        // Starts with no statement, so the prompt title shows and the export buttons are disabled.
        // LoadDocs then clears the selection, so nothing opens by itself.
        SetDoc(null);
        LoadDocs();
        Shown += async (_, _) =>
        {
            _code.Focus();
            await RefreshTrialAsync();
            // If the update check fails, the error is swallowed and the form stays usable.
            try { await UpdateService.CheckAsync(this, _db, true); } catch (Exception) { /* 갱신 확인 실패는 조용히 */ }
        };
    }

    /// <summary>
    /// For a supplier of " ABC " the key is "receive.supplier_code.ABC". The trim makes spacing
    /// variants share one setting.
    /// </summary>
    static string SupplierCodeKey(string supplier) => "receive.supplier_code." + supplier.Trim();

    internal async Task RefreshTrialAsync()
    {
        _trialState = await ReceiveClient.HelloAsync(_db);
        ApplyTrial();
    }

    private void ApplyTrial()
    {
        // A null state means the server was not reached. The label says so, and the fetch button
        // keeps its current state.
        if (_trialState == null) { _trial.Text = "서버 연결 전"; _trial.ForeColor = UiTheme.TextMuted; return; }
        _trial.Text = _trialState.Text + (_trialState.FromCache ? " (오프라인)" : "");
        // Red when expired, amber for 5 days or fewer left, green otherwise. For example, 5 days
        // shows amber and 6 days shows green.
        _trial.ForeColor = _trialState.Expired ? Color.FromArgb(185, 28, 28)
                        : _trialState.DaysLeft <= 5 ? Color.FromArgb(180, 83, 9)
                        : Color.FromArgb(22, 101, 52);
        // Only fetching is disabled on expiry. Statements already stored can still be opened from
        // the list and exported.
        _fetch.Enabled = !_trialState.Expired;
        if (_trialState.Expired) _status.Text = "체험이 끝났습니다 — 받은 명세서는 계속 볼 수 있습니다. 계속 쓰려면 바로장부 구독을 문의해 주세요.";
    }

    private void LoadDocs()
    {
        // The handler is detached while rows are rebuilt, so clearing and adding rows cannot fire
        // selection events that would reopen a statement.
        _docs.SelectionChanged -= DocsSelectionChanged;
        _docs.Rows.Clear();
        foreach (var d in _db.GetReceivedDocs(200))
            _docs.Rows.Add(d.SaleDate, d.Supplier, d.ItemCount, d.LastAction, d.Token);
        _docs.ClearSelection();
        _docs.SelectionChanged += DocsSelectionChanged;
    }

    private void DocsSelectionChanged(object? s, EventArgs e) => OpenSelectedDoc();

    private void OpenSelectedDoc()
    {
        if (_docs.SelectedRows.Count == 0) return;
        var token = Convert.ToString(_docs.SelectedRows[0].Cells["Token"].Value) ?? "";
        // Clicking the statement already shown does nothing, so check counts and edits on screen
        // are not reset.
        if (_doc?.Token == token) return;
        var row = _db.FindReceivedDoc(token);
        // The stored JSON is parsed again and SetDoc reapplies the mappings, so saved edits
        // reappear. An unknown token changes nothing.
        if (row != null) SetDoc(ReceiveLogic.Parse(row.PayloadJson));
    }

    internal async Task FetchAsync()
    {
        var code = ReceiveLogic.NormalizeCode(_code.Text);
        // An empty result from NormalizeCode means the text was rejected as a code.
        if (code.Length == 0) { Say("코드는 숫자 6자리입니다."); return; }
        if (_trialState?.Expired == true) { Say("체험이 끝나 새로 받을 수 없습니다."); return; }
        _fetch.Enabled = false;
        _status.Text = "받는 중…";
        try
        {
            var json = await ReceiveClient.FetchAsync(_db, code);
            // A null payload means the server had no such code. The finally block below still
            // re-enables the button.
            if (json == null) { Say("코드가 없거나 14일이 지났습니다. 폰에서 QR을 다시 찍어 새 코드를 받아 주세요."); return; }
            var doc = ReceiveLogic.Parse(json);
            // The lookup runs before saving, so a statement fetched again keeps its earlier last
            // action and gets the "opened again" message instead of the first-time one.
            var existed = _db.FindReceivedDoc(doc.Token);
            // The raw JSON is stored with the record, so opening it later from the list parses the
            // same payload. The receive time is local time as yyyy-MM-dd HH:mm.
            _db.SaveReceivedDoc(new ReceivedDoc(0, doc.Token, code, doc.Supplier, doc.StoreName, doc.SaleDate, doc.Lines.Count, DateTime.Now.ToString("yyyy-MM-dd HH:mm"), json, existed?.LastAction ?? ""));
            SetDoc(doc);
            // LoadDocs ends by clearing the selection, so the refreshed list does not replace the
            // statement just set.
            LoadDocs();
            _code.Clear();
            _status.Text = existed == null
                ? $"받았습니다 — {doc.Supplier} {doc.SaleDate} {doc.Lines.Count}품목. 노란 칸을 채우면 다음부터 자동으로 들어갑니다."
                : "전에 받은 명세서입니다(" + existed.ReceivedAt + ") — 다시 열었습니다.";
            ReceiveClient.Log(_db, "fetch", doc, code);
        }
        catch (Exception ex)
        {
            Say("서버에 연결하지 못했습니다: " + ex.Message);
        }
        finally
        {
            // Runs after the early return for a missing code and after a failure too, re-enabling
            // fetch unless the trial has expired.
            _fetch.Enabled = _trialState?.Expired != true;
        }
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // USB 바코드 스캐너는 키보드 입력입니다 — 받은 명세서 화면에서 찍힌 바코드를
        // 품목에 '이어' 넣습니다. 6자리 코드는 받기(Enter)로 그대로 흘려 보냅니다.
        if (keyData == Keys.Enter && _doc != null && !_code.Focused)
        {
            var code = _scanKeys.TakeOnEnter();
            if (code != null)
            {
                // Cancelling first throws away whatever the scanner's keystrokes typed into an
                // open cell editor, so they do not land in that cell.
                if (_grid.IsCurrentCellInEditMode) { _grid.CancelEdit(); _grid.EndEdit(); }
                ReceiveScan(code);
                return true;
            }
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }

    /// <summary>스캔한 바코드를 품목에 잇습니다. 이미 내 코드로 연결된 줄과 일치하면
    /// 그 줄의 📷 확인을 1개 올리고, 아니면 커서가 있는 빈 줄에 바코드를 이어 줍니다.</summary>
    internal void ReceiveScan(string code)
    {
        if (_doc == null) return;
        // Command barcodes are refused with a sound, and no row changes.
        if (ScanCommands.Of(code) != ScanCommands.Command.None)
        {
            System.Media.SystemSounds.Hand.Play();
            _status.Text = "⚠ 메뉴용 명령 바코드는 매입받기에서 쓰지 않습니다.";
            return;
        }
        // A row matches when its trimmed MyCode equals the scanned code or any form returned by
        // Candidates. Empty MyCode cells never match.
        var variants = HhtBarcode.Candidates(code);
        var matched = _grid.Rows.Cast<DataGridViewRow>()
            .Where(r => { var t = (Convert.ToString(r.Cells["MyCode"].Value) ?? "").Trim(); return t.Length > 0 && (t == code || variants.Contains(t)); }).ToList();
        DataGridViewRow row;
        if (matched.Count > 0)
        {
            // With two matched rows, the first at Check 3 of Qty 3 and the second at 0 of 2, the
            // second gets the count. If every match is already full, the first one is
            // over-counted.
            row = matched.FirstOrDefault(r => CellNumber(r, "Check") < CellNumber(r, "Qty")) ?? matched[0]; // 아직 덜 확인한 줄부터
            row.Cells["Check"].Value = (CellNumber(row, "Check") + 1).ToString("0.###");
            _status.Text = $"📷 {row.Cells["Name"].Value} 확인 {row.Cells["Check"].Value}/{row.Cells["Qty"].Value}";
        }
        else if (_grid.CurrentRow is { } cur && (Convert.ToString(cur.Cells["MyCode"].Value) ?? "").Trim().Length == 0)
        {
            // 이 명세서에 아직 안 붙은 바코드 — 커서가 있는 빈 줄에 이어 주고 그 자리에서 확인까지 올립니다.
            row = cur;
            cur.Cells["MyCode"].Value = code;
            // This saves the mapping and copies it to rows with the same name and spec. The check
            // count goes up only on this row.
            OnCellEdited(cur.Index); // 노란 칸과 마찬가지로 다음 명세서부터 자동
            cur.Cells["Check"].Value = (CellNumber(cur, "Check") + 1).ToString("0.###");
            _status.Text = $"📷 {cur.Cells["Name"].Value} 줄에 바코드 {code}를 이었습니다(다음 명세서부터 자동). 확인 {cur.Cells["Check"].Value}/{cur.Cells["Qty"].Value}";
        }
        else
        {
            System.Media.SystemSounds.Hand.Play();
            _status.Text = "⚠ 명세서에 없는 바코드 " + code + " — 이을 줄(내 코드가 빈 줄)을 먼저 누르고 다시 찍으세요.";
            return;
        }
        // The row is recoloured, and the cursor moves to the counted row's Check cell, so the
        // count change is visible.
        PaintChecks();
        _grid.ClearSelection();
        _grid.CurrentCell = row.Cells["Check"];
        row.Selected = true;
    }

    private void PaintChecks()
    {
        foreach (DataGridViewRow row in _grid.Rows)
        {
            // Unreadable values count as 0. Check 2 of Qty 2 turns green, 3 of 2 orange, 1 of 2
            // yellow, and 0 leaves the row uncoloured.
            var v = decimal.TryParse(Convert.ToString(row.Cells["Check"].Value), out var c) ? c : 0m;
            var q = decimal.TryParse(Convert.ToString(row.Cells["Qty"].Value), out var x) ? x : 0m;
            row.DefaultCellStyle.BackColor = v <= 0m ? Color.Empty
                : v == q ? Color.FromArgb(220, 252, 231)   // 다 셌음(딱 맞음)
                : v > q ? Color.FromArgb(255, 237, 213)    // 수량보다 많이 셌음
                : Color.FromArgb(254, 249, 195);           // 진행 중
        }
        if (_doc != null)
        {
            // 맨 위 줄 제목에 '몇 줄을 다 셌는지'를 함께 둡니다 — 창을 넓히지 않아도 보이게.
            var done = _grid.Rows.Cast<DataGridViewRow>().Count(r =>
            {
                var v = decimal.TryParse(Convert.ToString(r.Cells["Check"].Value), out var c) ? c : 0m;
                var q = decimal.TryParse(Convert.ToString(r.Cells["Qty"].Value), out var x) ? x : 0m;
                // Only rows with a count above zero that exactly equals the quantity are counted
                // as finished. A line with Qty 0 never counts as finished.
                return v > 0m && v == q;
            });
            // Cuts off the suffix from the previous call, so repeated scans replace the "확인 끝 n/m"
            // part instead of stacking it.
            var baseTitle = _docTitle.Text.Split("  ·  📷")[0];
            _docTitle.Text = $"{baseTitle}  ·  📷 확인 끝 {done}/{_grid.Rows.Count}줄";
        }
    }

    private void SetDoc(ReceivedDocData? doc)
    {
        _doc = doc;
        // Raised before the rows are cleared and filled, so no mapping is saved while the grid is
        // rebuilt.
        _loadingGrid = true;
        _grid.Rows.Clear();
        if (doc == null)
        {
            _docTitle.Text = "코드를 넣고 [수신]를 누르세요";
            _supplierCode.Text = "";
        }
        else
        {
            // 이전에 기억해 둔 연결을 같은 공급자의 새 명세서에 자동으로 채웁니다(표·파일 모두).
            var maps = _db.GetReceiveItemMaps(doc.Supplier);
            // The mapped copy becomes _doc, so the grid, the exports and OnCellEdited all work on
            // the filled-in lines.
            doc = doc with { Lines = ReceiveLogic.ApplyMaps(doc.Lines, maps) };
            _doc = doc;
            _docTitle.Text = $"{doc.Supplier} → {doc.StoreName} · {doc.SaleDate} · {doc.Lines.Count}품목 · 합계 {UiHelpers.Money(doc.Total)}원";
            foreach (var l in doc.Lines)
                _grid.Rows.Add(l.No, l.Name, l.Spec, l.Unit, l.Qty.ToString("0.###"), UiHelpers.Money(l.UnitPrice), UiHelpers.Money(l.Amount), l.MyCode, l.MyName, l.MyUnitQty.ToString("0.###"), l.MyQty.ToString("0.###"), l.Remark);
            _supplierCode.Text = _db.GetSetting(SupplierCodeKey(doc.Supplier), "");
        }
        _loadingGrid = false;
        // Exports need a statement with at least one line. An empty statement leaves all four
        // buttons disabled.
        foreach (var b in new[] { _copy, _csv, _hand, _done }) b.Enabled = doc != null && doc.Lines.Count > 0;
    }

    /// <summary>노란 칸을 손보면 그 품목을 기억해 둡니다 — 같은 공급자의 다음 명세서부터 자동으로 채워집니다.</summary>
    private void OnCellEdited(int rowIndex)
    {
        // Ignored during grid loads, with no statement, or for indexes outside _doc.Lines.
        if (_loadingGrid || _doc == null || rowIndex < 0 || rowIndex >= _doc.Lines.Count) return;
        var row = _grid.Rows[rowIndex];
        var code = (Convert.ToString(row.Cells["MyCode"].Value) ?? "").Trim();
        var name = (Convert.ToString(row.Cells["MyName"].Value) ?? "").Trim();
        // An empty, unreadable, zero or negative unit quantity becomes 1. For example, "abc" gives
        // 1, "0" gives 1 and "12" gives 12.
        if (!decimal.TryParse(Convert.ToString(row.Cells["UnitQty"].Value), out var unit) || unit <= 0) unit = 1m;
        var line = _doc.Lines[rowIndex] with { MyCode = code, MyName = name, MyUnitQty = unit };
        _doc.Lines[rowIndex] = line;
        row.Cells["UnitQty"].Value = unit.ToString("0.###");
        // MyQty is read from the updated line record, so the shown value follows the new unit
        // quantity.
        row.Cells["MyQty"].Value = line.MyQty.ToString("0.###");
        // Stores the supplier, the item name and spec, and the chosen code, name and unit
        // quantity. SetDoc passes these to ApplyMaps for that supplier's later statements.
        _db.SaveReceiveItemMap(new ReceiveItemMap(_doc.Supplier, line.Name, line.Spec, code, name, unit));
        // 같은 품목이 여러 줄이면 같은 칸에 함께 두고, 내 수량도 다시 씁니다.
        for (var i = 0; i < _doc.Lines.Count; i++)
        {
            // Only other lines with exactly the same name and spec take the same values. The
            // edited row itself was handled above.
            if (i == rowIndex || _doc.Lines[i].Name != line.Name || _doc.Lines[i].Spec != line.Spec) continue;
            _doc.Lines[i] = _doc.Lines[i] with { MyCode = code, MyName = name, MyUnitQty = unit };
            _grid.Rows[i].Cells["MyCode"].Value = code;
            _grid.Rows[i].Cells["MyName"].Value = name;
            _grid.Rows[i].Cells["UnitQty"].Value = unit.ToString("0.###");
            _grid.Rows[i].Cells["MyQty"].Value = _doc.Lines[i].MyQty.ToString("0.###");
        }
    }

    /// <summary>
    /// Sets a cell and runs the same save path as a finished user edit.
    /// </summary>
    internal void EditCellForTest(int rowIndex, string column, string value)
    {
        _grid.Rows[rowIndex].Cells[column].Value = value;
        OnCellEdited(rowIndex);
    }

    private void CopyTsv()
    {
        if (_doc == null) return;
        try
        {
            // Clipboard failures are caught below and reported, and the action is then not
            // recorded.
            Clipboard.SetText(ReceiveLogic.Tsv(_doc));
            UiHelpers.ShowCopyCompleted(_copy);
            _status.Text = $"{_doc.Lines.Count}줄을 복사했습니다 — 엑셀에서 Ctrl+V 로 붙여 넣으세요(칸이 바로 나뉩니다).";
            Touch("excel");
        }
        catch (Exception ex)
        {
            Say("복사하지 못했습니다: " + ex.Message);
        }
    }

    private void SaveCsv()
    {
        if (_doc == null) return;
        // The suggested file name built from the supplier and date is passed through SafeFileName.
        using var d = new SaveFileDialog { Filter = "CSV (엑셀)|*.csv", FileName = ReceiveLogic.SafeFileName($"매입_{_doc.Supplier}_{_doc.SaleDate}.csv") };
        if (d.ShowDialog(this) != DialogResult.OK) return;
        // UTF8Encoding(false) writes UTF-8 without a byte-order mark. Only I/O and access errors
        // are caught here.
        try { File.WriteAllText(d.FileName, ReceiveLogic.Csv(_doc), new System.Text.UTF8Encoding(false)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Say("저장하지 못했습니다: " + ex.Message); return; }
        _status.Text = "저장했습니다: " + d.FileName;
        Touch("file");
    }

    /// <summary>투게더포스 핸드터미널 수신함(purhht)과 같은 칸 순서로 저장합니다.</summary>
    private void SaveHandTerminal()
    {
        if (_doc == null) return;
        var warnings = ReceiveLogic.HandTerminalWarnings(_doc);
        // A missing supplier code is put first among the warnings.
        if (_supplierCode.Text.Trim().Length == 0) warnings.Insert(0, "포스 공급사코드가 비어 있습니다.");
        // The user is asked only when there are warnings, and saving goes ahead only on Yes.
        if (warnings.Count > 0 && !SuppressMessagesForTest
            && System.Windows.Forms.MessageBox.Show(this, string.Join("\n", warnings) + "\n\n그래도 저장할까요?", "핸드터미널 양식", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            return;
        // The supplier code is saved before the file dialog, so it is kept even if the save is
        // cancelled.
        _db.SaveSetting(SupplierCodeKey(_doc.Supplier), _supplierCode.Text.Trim());
        using var d = new SaveFileDialog { Filter = "CSV|*.csv", FileName = ReceiveLogic.SafeFileName($"핸드터미널_{_doc.Supplier}_{_doc.SaleDate}.csv") };
        if (d.ShowDialog(this) != DialogResult.OK) return;
        try { File.WriteAllText(d.FileName, ReceiveLogic.HandTerminalCsv(_doc, _supplierCode.Text), new System.Text.UTF8Encoding(false)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Say("저장하지 못했습니다: " + ex.Message); return; }
        _status.Text = "저장했습니다: " + d.FileName;
        Touch("handterm");
    }

    private void MarkDone()
    {
        if (_doc == null) return;
        // The stored action becomes "완료", and LoadDocs shows it in the list's Action column.
        _db.SetReceivedDocAction(_doc.Token, "완료");
        LoadDocs();
        _status.Text = "처리 완료로 표시했습니다.";
    }

    private void Touch(string action)
    {
        if (_doc == null) return;
        // Known actions are turned into list labels, and any other value is stored as given. The
        // log entry is sent with an empty code.
        _db.SetReceivedDocAction(_doc.Token, action == "excel" ? "엑셀" : action == "file" ? "CSV" : action == "handterm" ? "핸드터미널" : action);
        LoadDocs();
        ReceiveClient.Log(_db, action, _doc, "");
    }

    private void Say(string text)
    {
        _status.Text = text;
        // The status line is always set, so the message stays visible after the box closes.
        if (!SuppressMessagesForTest) System.Windows.Forms.MessageBox.Show(this, text, Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private static readonly Color Yellow = Color.FromArgb(255, 249, 196);

    /// <summary>
    /// An empty or unreadable cell reads as 0, which the scan counting treats as "not yet checked".
    /// </summary>
    internal static decimal CellNumber(DataGridViewRow r, string col) => decimal.TryParse(Convert.ToString(r.Cells[col].Value), out var v) ? v : 0m;
}
