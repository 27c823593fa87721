/*
 * Builds the dialog for choosing partners to exchange statements with. The constructor lays out
 * the search box, list, hint row, manual number row and buttons, and wires their events.
 * LoadCandidates builds _all once, and Fill ranks it against the search text through Match and
 * redraws the list. Changing the selection updates the hint. AddSelected or AddNumber fills Bizs
 * and sets DialogResult to OK, which closes the modal dialog. LoadCandidates must run before Fill,
 * because Fill only reads _all.
 */
namespace JalvaTec;

internal sealed partial class TradeShareAddDialog
{
    /// <summary>
    /// already holds the 10-digit numbers that are already shared. The dialog only reads it, to
    /// grey out rows and to reject a typed number that repeats one of them.
    /// </summary>
    public TradeShareAddDialog(AppDb db, HashSet<string> already)
    {
        _db = db;
        _already = already;
        Text = "명세서를 주고받을 거래처 추가";
        Size = new Size(720, 640);
        StartPosition = FormStartPosition.CenterParent;
        Font = UiHelpers.BaseFont;
        KeyPreview = true;

        var page = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false,
            Padding = new Padding(16), AutoScroll = true
        };
        Controls.Add(page);

        page.Controls.Add(new StandardIconLabel { Text = "내 거래처(매입처·매출처)에서 찾아 선택하세요. 추가하면 그 거래처와 명세서를 서로 주고받습니다.", AutoSize = true, MaximumSize = new Size(640, 0), Font = UiHelpers.HeaderFont, Margin = new Padding(0, 0, 0, 8) });

        page.Controls.Add(_search);
        SetupListView();
        page.Controls.Add(_list);

        var hintRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        hintRow.Controls.Add(_hint);
        // Hidden at first; UpdateHint shows it only while exactly one selected row has no business
        // number.
        _openPartner.Visible = false;
        _openPartner.Click += (_, _) => OpenPartnerOfSelection();
        hintRow.Controls.Add(_openPartner);
        page.Controls.Add(hintRow);

        page.Controls.Add(new StandardIconLabel { Text = "거래처 목록에 없는 곳은 사업자번호 10자리를 넣으세요:", AutoSize = true, ForeColor = UiTheme.TextSecondary, Margin = new Padding(0, 14, 0, 4) });
        var numberRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
        InputFormat.Attach(_number, InputFormat.BusinessNumber);
        numberRow.Controls.Add(_number);
        var numberAdd = UiHelpers.SoftButton("이 번호로 추가");
        numberAdd.Click += (_, _) => AddNumber();
        numberRow.Controls.Add(numberAdd);
        page.Controls.Add(numberRow);

        var actions = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 16, 0, 0) };
        var add = UiHelpers.PrimaryButton("＋ 선택 거래처 추가");
        add.Click += (_, _) => AddSelected();
        var cancel = UiHelpers.SoftButton("닫기");
        cancel.Click += (_, _) => { DialogResult = DialogResult.Cancel; };
        actions.Controls.Add(add);
        actions.Controls.Add(cancel);
        page.Controls.Add(actions);
        // Makes Esc act like the close button.
        CancelButton = cancel;

        // 검색은 타이핑이 멎은 뒤 한 번에 거름 — 거래처 수천 개에서도 한 글자마다 멈칫하지 않게
        _filterTimer.Tick += (_, _) => { _filterTimer.Stop(); Fill(); };
        Disposed += (_, _) => _filterTimer.Dispose();
        // Each keystroke restarts the 120 ms timer, so Fill runs once after typing pauses rather
        // than once per character.
        _search.TextChanged += (_, _) => { _filterTimer.Stop(); _filterTimer.Start(); };
        _search.KeyDown += (_, e) =>
        {
            // Enter stops any pending timer and runs Fill at once, so AddSelected sees rows for
            // the current text rather than rows from a query up to 120 ms old.
            if (e.KeyCode == Keys.Enter) { e.Handled = e.SuppressKeyPress = true; _filterTimer.Stop(); Fill(); AddSelected(); }
            else if (e.KeyCode == Keys.Down && _list.Items.Count > 0)
            {
                // 이름으로 찾다가 화살표로 고른 뒤 Enter — 그 줄이 추가됨
                e.Handled = true; _list.Focus();
                // If nothing is selected yet, selecting the first row lets Enter in the list add
                // it.
                if (_list.SelectedItems.Count == 0) { _list.Items[0].Selected = true; _list.Items[0].Focused = true; }
            }
        };
        _number.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter) { e.Handled = e.SuppressKeyPress = true; AddNumber(); }
        };
        _list.KeyDown += (_, e) =>
        {
            if (e.KeyCode == Keys.Enter) { e.Handled = e.SuppressKeyPress = true; AddSelected(); }
        };
        _list.DoubleClick += (_, _) => AddSelected();
        _list.SelectedIndexChanged += (_, _) => UpdateHint();

        // Order matters: Fill reads _all, which LoadCandidates fills.
        LoadCandidates();
        Fill();
        Shown += (_, _) => _search.Focus();
    }

    /// <summary>쓰는 거래처 모두 — 매입처 먼저, 그다음 이름순으로 한 번만 만들어 둡니다.</summary>
    private void LoadCandidates()
    {
        // Inside the with expression, c.Biz is still the raw digit string, so Already needs
        // exactly 10 digits. For example, 9 digits give Biz "" and Already false, and the row
        // shows "사업자번호 없음". Suppliers sort first (key 0), then all other kinds, then by name in
        // the current culture.
        _all = _db.GetPartners()
            .Where(p => p.IsActive)
            .Select(p => new Candidate(p, ScanChecks.Digits(p.BusinessNumber), false))
            .Select(c => c with { Biz = c.Biz.Length == 10 ? c.Biz : "", Already = c.Biz.Length == 10 && _already.Contains(c.Biz) })
            .OrderBy(c => c.Partner.Kind == PartnerKind.Supplier ? 0 : 1)
            .ThenBy(c => c.Partner.Name, StringComparer.CurrentCulture)
            .ToList();
    }

    /// <summary>검색 — 거래처 이름 우선, 사업자번호는 숫자가 있을 때만, 그다음 대표자.</summary>
    internal static List<Candidate> Match(IReadOnlyList<Candidate> all, string query)
    {
        string q = PartnerMatch.Normalize(query);
        // An empty normalized query returns every candidate, as a new list, in the loaded order.
        if (q.Length == 0) return all.ToList();
        var digits = ScanChecks.Digits(query);
        // The query is number-like when it has at least two digits and they make up at least half
        // of the normalized query once hyphens are removed. For example, "ab12cd" has 2 digits in
        // 6 characters, 4 < 6, so it is not a number search.
        bool numberLike = digits.Length >= 2 && digits.Length * 2 >= q.Replace("-", "").Length;

        // Candidates ranked -1 are dropped. Ties keep their index order, so equal ranks stay
        // supplier-first and then by name.
        return all.Select((c, i) => (c, i, r: Rank(c))).Where(x => x.r != -1)
            .OrderBy(x => x.r).ThenBy(x => x.i).Select(x => x.c).ToList();

        int Rank(Candidate c)
        {
            int r = PartnerMatch.Rank(c.Partner.Name, q);
            // The number match (rank 3) and the representative match (rank 4) are fallbacks, tried
            // only when the name gives -1.
            if (r == -1 && numberLike && c.Biz.Contains(digits, StringComparison.Ordinal)) r = 3;
            if (r == -1 && PartnerMatch.Normalize(c.Partner.Representative).Contains(q, StringComparison.Ordinal)) r = 4;
            return r;
        }
    }

    private void Fill()
    {
        // At most 500 matching rows are shown; the rest appear only once the query narrows them
        // down.
        var rows = Match(_all, _search.Text).Take(500).ToList();
        _list.BeginUpdate();
        _list.Items.Clear();
        foreach (var c in rows)
        {
            // A missing number takes precedence over the already-added note.
            string note = c.Biz.Length == 0 ? "사업자번호 없음" : c.Already ? AlreadyText : "";
            var item = new ListViewItem(new[] { c.KindText, c.Partner.Name, c.Biz.Length == 10 ? InputFormat.BusinessNumber(c.Biz) : "", note }) { Tag = c };
            // Greyed rows can still be selected; AddSelected skips them when it collects numbers.
            if (c.Biz.Length == 0 || c.Already) item.ForeColor = UiTheme.TextMuted;
            _list.Items.Add(item);
        }
        _list.EndUpdate();
        // 검색했을 때만 앞줄(그중 추가할 수 있는 줄)에 커서 — 검색어 없는 기본 화면에는 강제로 채우지 않음
        if (_search.Text.Trim().Length > 0)
        {
            // Picks the first row that can actually be added, skipping greyed rows.
            var first = _list.Items.Cast<ListViewItem>().FirstOrDefault(x => x.Tag is Candidate { Biz.Length: 10 } c && !c.Already);
            if (first != null) { first.Selected = true; first.Focused = true; first.EnsureVisible(); }
        }
        UpdateHint();
    }

    /// <summary>
    /// The cast holds because Fill gives every item a Candidate Tag.
    /// </summary>
    private List<Candidate> Selected() => _list.SelectedItems.Cast<ListViewItem>().Select(x => (Candidate)x.Tag).ToList();

    private void UpdateHint()
    {
        var sel = Selected();
        var noBiz = sel.Where(c => c.Biz.Length == 0).ToList();
        // NoBizHint wins over the "already added" text. That text appears only when every selected
        // row is already added.
        _hint.Text = noBiz.Count > 0 ? NoBizHint
            : sel.Count > 0 && sel.All(c => c.Already) ? "이미 목록에 있는 거래처입니다." : "";
        // 사업자번호가 없는 거래처는 한 줄씩 거래처 정보에서 넣어 주도록 바로 연결(한 줄만 선택됐을 때)
        _openPartner.Visible = noBiz.Count == 1;
    }

    private void OpenPartnerOfSelection()
    {
        var c = Selected().FirstOrDefault(a => a.Biz.Length == 0);
        if (c == null) return;
        // 목록에서 건 거래처와 같은 줄을 다시 고를 수 있도록, 저장 뒤 목록을 새로 만듭니다
        if (EditPartnerHook(this, _db, _db.GetPartner(c.Partner.Id) ?? c.Partner))
        {
            // The edit may have set a number, so the candidates are rebuilt. Fill may auto-select
            // a different row, so the selection is cleared and the edited partner is selected
            // again.
            LoadCandidates();
            Fill();
            var again = _list.Items.Cast<ListViewItem>().FirstOrDefault(x => ((Candidate)x.Tag).Partner.Id == c.Partner.Id);
            if (again != null) { _list.SelectedItems.Clear(); again.Selected = true; again.EnsureVisible(); }
        }
    }

    private void AddSelected()
    {
        var sel = Selected();
        // Distinct removes repeats, so two partners with the same number add it once.
        var bizs = sel.Where(c => c.Biz.Length == 10 && !c.Already).Select(c => c.Biz).Distinct().ToList();
        if (bizs.Count == 0)
        {
            // 목록에 없는 번호를 손으로 쳐 놓고 아래 '추가' 버튼 대신 여기(검색칸 Enter)를 눌렀을 때도 닫히게 함.
            var digits = ScanChecks.Digits(_search.Text);
            // Every character left after removing hyphens and spaces must be a digit. For example,
            // "123-45-67890" passes, while text mixing letters with ten digits does not. AddNumber
            // then validates it.
            if (digits.Length == 10 && _search.Text.Trim().Replace("-", "").Replace(" ", "").All(char.IsDigit))
            {
                _number.Text = digits;
                AddNumber();
                return;
            }
            // Selection-specific hints come first; the generic messages below are used only when
            // UpdateHint left the hint empty.
            UpdateHint();
            if (_hint.Text.Length == 0)
                _hint.Text = sel.Count == 0 ? "목록에서 거래처를 고르거나 아래 칸에 사업자번호를 넣어 주세요." : "이미 목록에 있는 거래처입니다.";
            return;
        }
        // Bizs is cleared first, so it holds only the numbers from this press.
        Bizs.Clear();
        Bizs.AddRange(bizs);
        // Setting DialogResult closes the modal form, and ShowHook then returns Bizs.
        DialogResult = DialogResult.OK;
    }

    private void AddNumber()
    {
        var d = ScanChecks.Digits(_number.Text);
        // The length is checked first, so IsValidBizNo only sees exactly 10 digits.
        if (d.Length != 10 || !ScanChecks.IsValidBizNo(d))
        {
            _hint.Text = d.Length != 10 ? "사업자번호 10자리를 넣어 주세요." : "사업자번호가 맞지 않습니다 — 한 번 더 확인해 주세요.";
            // The open-partner button is hidden because this hint concerns the number box, not a
            // selected row.
            _openPartner.Visible = false;
            return;
        }
        if (_already.Contains(d)) { _hint.Text = "이미 목록에 있는 사업자번호입니다."; return; }
        Bizs.Clear();
        Bizs.Add(d);
        DialogResult = DialogResult.OK;
    }

    // ── 테스트용 속성/메서드 ──
    internal void SetQueryForTest(string q) { _search.Text = q; _filterTimer.Stop(); Fill(); }
    /// <summary>
    /// Each row becomes its column texts joined by "|", for example kind|name|formatted
    /// number|note.
    /// </summary>
    internal List<string> RowsForTest => _list.Items.Cast<ListViewItem>().Select(x => string.Join("|", x.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text))).ToList();
    internal bool RowGreyForTest(int i) => _list.Items[i].ForeColor == UiTheme.TextMuted;

    /// <summary>찾기에서 고른다 — 여럿을 한 번에 담는 모습 그대로.</summary>
    internal void SelectForTest(params int[] indexes)
    {
        _list.SelectedItems.Clear();
        foreach (int i in indexes) _list.Items[i].Selected = true;
        // Refreshes the hint directly, so the test sees the same hint and button state as after a
        // user selection.
        UpdateHint();
    }
    /// <summary>
    /// Runs the same path as Enter in the list or search box.
    /// </summary>
    internal void EnterForTest() => AddSelected();
    internal string HintForTest => _hint.Text;
    internal bool OpenPartnerShownForTest => _openPartner.Visible;
    internal void OpenPartnerForTest() => OpenPartnerOfSelection();

    internal TextBox NumberBoxForTest => _number;
    /// <summary>'이 번호로 추가'·Enter와 같은 처리 — 사업자번호 10자리 칸에서.</summary>
    internal void AddNumberForTest() => AddNumber();
}
