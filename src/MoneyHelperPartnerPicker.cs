/*
 * Shows a modal WinForms dialog for choosing which partner a money row belongs to, and returns
 * that partner with an alias text and a remember flag, or null. Show loads the partner balances
 * and last trade dates once, then builds a header, a search box, a grid and a footer. Its local
 * Reload function calls Candidates to filter and rank partners by the search text, and calls
 * Sorted when a column header has been clicked. Typing and header clicks both call Reload, and
 * they share the captured sortColumn and sortDescending state. Tests can set ShownForTest to run
 * code once the dialog appears off-screen.
 */
using System.Globalization;
using System.Linq;

namespace JalvaTec;

internal static class MoneyHelperPartnerPicker
{
    // Auto-close hook for the tests — they drive the same dialog, never a different one.
    internal static Action<Form>? ShownForTest;

    /// <summary>
    /// Keeps only letters and digits and lowercases them, so "010-1234 5678" becomes "01012345678"
    /// and null becomes empty; both the query and the searched text pass through it, so spaces and
    /// punctuation never block a match.
    /// </summary>
    static string Strip(string text) => new string((text ?? "").Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();

    // The queue's own notion of "who this is", now as a dialog: the saved answer floats
    // to the top, then the partner whose whole free balance is exactly this amount, then
    // same-kind, then every other partner. The query also matches representative / phone /
    // mobile / business number and remembered payer names, not just the row name.
    internal static List<MoneyPickCandidate> Candidates(
        MoneyHelper.Context c,
        MoneyHelperRow row,
        string query,
        IReadOnlyDictionary<long, decimal> balances,
        IReadOnlyDictionary<long, DateTime>? lastTrades = null)
    {
        // Only the "지급" kind maps to suppliers; every other kind, empty included, maps to stores,
        // the same split TradeKind and Show use.
        var kind = row.Kind == "지급" ? PartnerKind.Supplier : PartnerKind.Store;
        var asked = MoneyHelper.AliasKey(row.Who);
        // Inverts the alias map (key to partner id) into partner id to that partner's keys, sorted
        // by current culture, so each partner's aliases can be searched and shown as one list.
        var aliases = c.Aliases
            .GroupBy(x => x.Value)
            .ToDictionary(g => g.Key, g => (IReadOnlyList<string>)g.Select(x => x.Key).OrderBy(x => x, StringComparer.CurrentCulture).ToList());

        // A query that strips to empty (for example "- ") applies no filter, so every partner is
        // listed.
        var needle = Strip(query);
        var list = new List<MoneyPickCandidate>();
        foreach (var p in c.Partners)
        {
            var known = aliases.GetValueOrDefault(p.Id, []);
            if (needle.Length > 0 && !Strip(string.Join(" ", [p.Name, p.Representative, p.Phone, p.Mobile, p.BusinessNumber, .. known])).Contains(needle, StringComparison.Ordinal))
                continue;

            var balance = balances.GetValueOrDefault(p.Id);
            // Needs an alias key of at least two characters, then any of three signals: a saved
            // alias, the same representative key, or a name score below 9.
            var remembered = asked.Length >= 2 && (known.Contains(asked) || MoneyHelper.AliasKey(p.Representative) == asked || BankMatcher.NameScore(row.Who, p.Name) < 9);
            // Example: a row amount of 150000 and a same-kind partner balance of exactly 150000
            // gives rank 1, unless the partner is already remembered and gets rank 0; a zero
            // amount never counts as exact.
            var exact = p.Kind == kind && row.Amount > 0 && balance == row.Amount;
            var hints = new List<string>();
            if (known.Contains(asked)) hints.Add("지난번 선택");
            else if (asked.Length >= 2 && MoneyHelper.AliasKey(p.Representative) == asked) hints.Add("대표자 이름 같음");
            if (exact) hints.Add("잔액이 금액과 같음");
            // Rank runs 0 to 3: remembered, exact balance, same kind, other. A partner missing
            // from lastTrades gets a null last trade.
            list.Add(new(p, balance, string.Join(" · ", hints), remembered ? 0 : exact ? 1 : p.Kind == kind ? 2 : 3, known,
                lastTrades is not null && lastTrades.TryGetValue(p.Id, out var last) ? last : null));
        }
        // Within a rank the most recent trade comes first, and a null date counts as
        // DateTime.MinValue so never-traded partners go last; the name breaks any remaining tie.
        return list
            .OrderBy(x => x.Rank)
            .ThenByDescending(x => x.LastTrade ?? DateTime.MinValue)
            .ThenBy(x => x.Partner.Name, StringComparer.CurrentCulture)
            .ToList();
    }

    // One column's own natural first direction: money and the trade date read best
    // largest-first. A second click on the same column always reverses it.
    internal static bool StartsDescending(string column) => column is "Balance" or "Last" or "Hint";

    /// <summary>
    /// Returns a new list and leaves the input untouched. LINQ ordering is stable, so rows with
    /// equal keys keep the rank order Candidates gave them. An unknown column name sorts by partner
    /// name.
    /// </summary>
    internal static List<MoneyPickCandidate> Sorted(IEnumerable<MoneyPickCandidate> list, string column, bool descending)
    {
        var text = StringComparer.CurrentCulture;
        List<MoneyPickCandidate> sorted = column switch
        {
            // Never-traded rows sit at the far end in both directions, so a click never
            // buries the whole ledger under rows that have nothing to say.
            "Last" => descending
                ? list.OrderByDescending(x => x.LastTrade ?? DateTime.MinValue).ToList()
                : list.OrderBy(x => x.LastTrade ?? DateTime.MaxValue).ToList(),
            "Balance" => descending ? list.OrderByDescending(x => x.Balance).ToList() : list.OrderBy(x => x.Balance).ToList(),
            _ => (descending ? list.OrderByDescending(x => column switch
            {
                "Rep" => x.Partner.Representative,
                "Phone" => x.Partner.Mobile.Length > 0 ? x.Partner.Mobile : x.Partner.Phone,
                "Hint" => x.Hint,
                "Alias" => string.Join(", ", x.Aliases),
                "Kind" => x.Partner.Kind == PartnerKind.Supplier ? "매입처" : "매출처",
                _ => x.Partner.Name,
            }, text) : list.OrderBy(x => column switch
            {
                "Rep" => x.Partner.Representative,
                "Phone" => x.Partner.Mobile.Length > 0 ? x.Partner.Mobile : x.Partner.Phone,
                "Hint" => x.Hint,
                "Alias" => string.Join(", ", x.Aliases),
                "Kind" => x.Partner.Kind == PartnerKind.Supplier ? "매입처" : "매출처",
                _ => x.Partner.Name,
            }, text)).ToList(),
        };
        return sorted;
    }

    // Every partner's free balance as of today: opening plus charges minus payments.
    //
    // NOT clamped at zero: an overpaid partner returns a negative here.
    internal static Dictionary<long, decimal> Balances(AppDb db, MoneyHelperRow row, DateTime today)
        => PartnerStatementRenderer.BulkTotals(db, TradeKind(row), today, today)
            .ToDictionary(x => x.Key, x => x.Value.OpeningBalance + x.Value.TotalCharges - x.Value.TotalPaid);

    /// <summary>
    /// Maps the "지급" kind to purchases and every other kind to sales.
    /// </summary>
    static TransactionKind TradeKind(MoneyHelperRow row) => row.Kind == "지급" ? TransactionKind.Purchase : TransactionKind.Sale;

    /// <summary>
    /// Returns null when the dialog is cancelled or closed, or when no partner row is current at
    /// close.
    /// </summary>
    public static MoneyPickResult? Show(IWin32Window owner, MoneyHelper.Context c, MoneyHelperRow row)
    {
        var isWithdrawal = row.Kind == "지급";
        var label = isWithdrawal ? "지급" : "입금";
        // Balances and last trade dates are loaded before the first Reload and reused on every
        // keystroke, so they are not refreshed while the dialog is open.
        var balances = Balances(c.Db, row, c.Today);
        // Looked up once per dialog, not once per candidate.
        var lastTrades = c.Db.GetLastTradeDates(TradeKind(row), new(2000, 1, 1), c.Today);

        // The using declarations dispose the tooltip and the form at method exit, after the result
        // is read from the grid, alias box and checkbox.
        using var hintTip = new ToolTip();
        using var f = new Form
        {
            Text = "거래처 선택",
            StartPosition = FormStartPosition.CenterParent,
            Size = new(1000, 680),
            MinimumSize = new(720, 480),
            MinimizeBox = false,
            MaximizeBox = false,
            Font = UiHelpers.BaseFont,
            BackColor = Color.White,
        };

        // Who and what on the left, the amount on the right across both rows.
        var header_ = new TableLayoutPanel { Dock = DockStyle.Top, Height = 86, BackColor = UiTheme.AccentSoft, ColumnCount = 2, RowCount = 2, Padding = new(20, 12, 20, 10) };
        // The first column takes all spare width and the amount column sizes to its text; the
        // amount spans both rows.
        header_.ColumnStyles.Add(new(SizeType.Percent, 100));
        header_.ColumnStyles.Add(new(SizeType.AutoSize));
        header_.RowStyles.Add(new(SizeType.AutoSize));
        header_.RowStyles.Add(new(SizeType.Percent, 100));
        var title = new StandardIconLabel { AutoSize = true, Font = new("맑은 고딕", 14F, FontStyle.Bold), ForeColor = UiTheme.TextStrong, Margin = new(0), Text = row.Who.Length > 0 ? row.Who : "이름 모름" };
        // Newlines are flattened to " / " so the meta line stays one line, while the tooltip keeps
        // the full raw text.
        var raw = row.Raw.Replace("\r", "").Replace("\n", " / ");
        var meta = new Label { Dock = DockStyle.Fill, AutoEllipsis = true, ForeColor = UiTheme.TextMuted, Margin = new(0, 4, 12, 0), Text = $"{row.ActualDate.Month}/{row.ActualDate.Day} {label}  ·  {raw}" };
        hintTip.SetToolTip(meta, row.Raw);
        var amount = new Label { AutoSize = true, Font = new("맑은 고딕", 17F, FontStyle.Bold), ForeColor = isWithdrawal ? UiTheme.Danger : UiTheme.Success, Margin = new(0), Text = UiHelpers.Money(row.Amount) + "원", TextAlign = ContentAlignment.MiddleRight };
        header_.Controls.Add(title, 0, 0);
        header_.Controls.Add(meta, 0, 1);
        header_.Controls.Add(amount, 1, 0);
        header_.SetRowSpan(amount, 2);

        var searchFrame = new Panel { Dock = DockStyle.Top, Height = 78, Padding = new(20, 14, 20, 0) };
        var searchBox = new Panel { Dock = DockStyle.Top, Height = 38, BackColor = UiHelpers.OutlineBorder, Padding = new(1) };
        var inner = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Padding = new(10, 7, 8, 0) };
        var search = new TextBox
        {
            Dock = DockStyle.Fill,
            BorderStyle = BorderStyle.None,
            Font = new("맑은 고딕", 11F),
        };
        inner.Controls.Add(search);
        searchBox.Controls.Add(inner);
        var searchHint = new Label { Dock = DockStyle.Bottom, Height = 22, ForeColor = UiTheme.TextMuted, Text = "상호·대표자·전화·사업자번호·기억한 입금자 일부를 넣으면 찾습니다." };
        searchFrame.Controls.Add(searchHint);
        searchFrame.Controls.Add(searchBox);

        var gridFrame = new Panel { Dock = DockStyle.Fill, Padding = new(20, 4, 20, 8), BackColor = Color.White };
        var grid = UiHelpers.Grid("MoneyHelperPicker");
        grid.Dock = DockStyle.Fill;
        grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
        grid.ReadOnly = true;
        grid.AllowUserToAddRows = false;
        grid.MultiSelect = false;
        grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        grid.BorderStyle = BorderStyle.None;
        grid.BackgroundColor = Color.White;
        grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
        grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;
        grid.GridColor = Line;
        grid.RowTemplate.Height = 38;
        grid.ColumnHeadersHeight = 34;
        var header = Color.FromArgb(241, 244, 248);
        grid.ColumnHeadersDefaultCellStyle.BackColor = header;
        grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = header;
        grid.ColumnHeadersDefaultCellStyle.ForeColor = UiTheme.TextStrong;
        grid.ColumnHeadersDefaultCellStyle.SelectionForeColor = UiTheme.TextStrong;
        grid.DefaultCellStyle.BackColor = Color.White;
        grid.DefaultCellStyle.SelectionBackColor = UiTheme.AccentTint;
        grid.DefaultCellStyle.SelectionForeColor = UiTheme.TextStrong;
        grid.AlternatingRowsDefaultCellStyle.BackColor = Color.White;
        grid.AlternatingRowsDefaultCellStyle.SelectionBackColor = UiTheme.AccentTint;
        grid.AlternatingRowsDefaultCellStyle.SelectionForeColor = UiTheme.TextStrong;
        var nameColumn = TextColumn("Name", "거래처", 205);
        nameColumn.DefaultCellStyle.Font = new("맑은 고딕", 10F, FontStyle.Bold);
        var hintColumn = TextColumn("Hint", "참고", 130);
        hintColumn.DefaultCellStyle.ForeColor = UiTheme.Success;
        hintColumn.DefaultCellStyle.SelectionForeColor = UiTheme.Success;
        // The column order here must match the positional values in grid.Rows.Add inside Reload,
        // or the cells land under the wrong headers.
        grid.Columns.AddRange(
            nameColumn, TextColumn("Balance", isWithdrawal ? "미지급 잔액" : "미수금 잔액", 112, right: true), TextColumn("Last", "최근 거래", 100),
            TextColumn("Rep", "대표자", 80), TextColumn("Phone", "전화", 120), hintColumn,
            TextColumn("Alias", "기억한 입금자", 112), TextColumn("Kind", "구분", 66));
        // These columns are hidden by default; Name and Balance always stay.
        var order = new[] { "Last", "Rep", "Phone", "Hint", "Alias", "Kind" };
        // Uses the same grid name passed to UiHelpers.Grid, after all columns exist.
        GridLayoutKit.Apply(grid, "MoneyHelperPicker",
            required: new[] { "Name", "Balance" },
            hiddenByDefault: order);
        gridFrame.Controls.Add(grid);

        var footer = new TableLayoutPanel { Dock = DockStyle.Bottom, Height = 66, ColumnCount = 4, BackColor = Foot, Padding = new(20, 14, 20, 10) };
        footer.ColumnStyles.Add(new(SizeType.AutoSize));
        footer.ColumnStyles.Add(new(SizeType.Percent, 100));
        footer.ColumnStyles.Add(new(SizeType.AutoSize));
        footer.ColumnStyles.Add(new(SizeType.AutoSize));
        // Checked by default only when the name's alias key has at least two characters, the same
        // threshold Candidates uses for remembered matches.
        var remember = new CheckBox { Text = "이 이름을 기억해 다음에 바로 연결:", AutoSize = true, Checked = MoneyHelper.AliasKey(row.Who).Length >= 2, Margin = new(0, 7, 4, 0), BackColor = Foot };
        var alias = new TextBox { Text = row.Who, Width = 150, MaxLength = 40, Margin = new(0, 4, 12, 0), Anchor = AnchorStyles.Left };
        var ok = UiHelpers.PrimaryButton("선택 거래처 저장");
        var cancel = UiHelpers.OutlineButton("취소");
        ok.Margin = new(0, 0, 8, 0);
        cancel.Margin = new(0);
        // Closes only when the current row carries a Partner tag, so an empty grid cannot confirm.
        ok.Click += (_, _) =>
        {
            if (grid.CurrentRow?.Tag is Partner) f.DialogResult = DialogResult.OK;
        };
        cancel.Click += (_, _) => f.DialogResult = DialogResult.Cancel;
        footer.Controls.Add(remember, 0, 0);
        footer.Controls.Add(alias, 1, 0);
        footer.Controls.Add(ok, 2, 0);
        footer.Controls.Add(cancel, 3, 0);

        // Enter in the search box confirms the highlighted row, and Esc cancels.
        f.AcceptButton = ok;
        f.CancelButton = cancel;
        // Never sorted between two dialog presentations.
        string? sortColumn = null;
        var sortDescending = false;

        // Rebuilds every row from the full partner list on each call, then resets the selection to
        // the top row.
        void Reload()
        {
            grid.Rows.Clear();
            var candidates = Candidates(c, row, search.Text, balances, lastTrades);
            foreach (var candidate in sortColumn is null ? candidates : Sorted(candidates, sortColumn, sortDescending))
            {
                // A zero balance shows as a dash; negative balances go through UiHelpers.Money
                // like any other value.
                var index = grid.Rows.Add(candidate.Partner.Name, candidate.Balance == 0 ? "–" : UiHelpers.Money(candidate.Balance), candidate.LastTrade?.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) ?? "", candidate.Partner.Representative, candidate.Partner.Mobile.Length > 0 ? candidate.Partner.Mobile : candidate.Partner.Phone, candidate.Hint, string.Join(", ", candidate.Aliases), candidate.Partner.Kind == PartnerKind.Supplier ? "매입처" : "매출처");
                // The Tag is what OK, double-click and the final result read back, so the shown
                // text never has to be parsed.
                grid.Rows[index].Tag = candidate.Partner;
            }

            // Selecting the first row lets Enter take the top-ranked candidate straight away.
            if (grid.Rows.Count > 0) grid.CurrentCell = grid.Rows[0].Cells["Name"];
            ok.Enabled = grid.Rows.Count > 0;
        }

        search.TextChanged += (_, _) => Reload();
        grid.ColumnHeaderMouseClick += (_, e) =>
        {
            if (e.Button != MouseButtons.Left || e.ColumnIndex < 0) return;
            var clicked = grid.Columns[e.ColumnIndex].Name;
            // Example: the first click on Balance sorts descending and a second click sorts
            // ascending; a later click on Name starts ascending.
            sortDescending = sortColumn == clicked ? !sortDescending : StartsDescending(clicked);
            sortColumn = clicked;
            // The glyphs are set by hand because the columns use programmatic sort mode; the rows
            // themselves are reordered in Reload.
            foreach (DataGridViewColumn column in grid.Columns)
                column.HeaderCell.SortGlyphDirection = column.Name != clicked ? SortOrder.None
                    : sortDescending ? SortOrder.Descending : SortOrder.Ascending;
            Reload();
        };
        // Up and Down move the grid selection while focus stays in the search box. The key is
        // swallowed even at the first or last row, so the caret never moves.
        search.KeyDown += (_, e) =>
        {
            if (e.KeyCode is not (Keys.Down or Keys.Up) || grid.CurrentRow is not { } current) return;
            var next = current.Index + (e.KeyCode == Keys.Down ? 1 : -1);
            if (next >= 0 && next < grid.Rows.Count) grid.CurrentCell = grid.Rows[next].Cells["Name"];
            e.Handled = true;
        };
        grid.CellDoubleClick += (_, e) =>
        {
            // A header double-click has row index -1 and is ignored.
            if (e.RowIndex >= 0) f.DialogResult = DialogResult.OK;
        };
        // WinForms docks the last-added control first, so the header takes the top, the search
        // frame sits below it, the footer takes the bottom and the grid fills the rest.
        f.Controls.Add(gridFrame);
        f.Controls.Add(footer);
        f.Controls.Add(searchFrame);
        f.Controls.Add(header_);

        // The grid is filled before showing, so the first row is already selected when the form
        // appears.
        Reload();
        f.Shown += (_, _) =>
        {
            // No theme pass may leave it gray.
            grid.BackgroundColor = Color.White;
            // Focus goes to the search box so typing filters at once.
            search.Focus();
        };
        // The hook is copied to a local, so a later change to the static field does not affect a
        // dialog already open. It is subscribed after the focus handler and so runs after it.
        var shownForTest = ShownForTest;
        if (shownForTest is not null)
        {
            f.StartPosition = FormStartPosition.Manual;
            f.Location = new(-3000, -3000);
            f.ShowInTaskbar = false;
            f.Shown += (_, _) => shownForTest(f);
        }
        // Reads the current row after ShowDialog returns but before disposal.
        if (f.ShowDialog(owner) is not DialogResult.OK || grid.CurrentRow?.Tag is not Partner partner) return null;
        return new(partner, alias.Text.Trim(), remember.Checked);
    }

    /// <summary>
    /// Line colours the grid lines, and Foot is the background of the footer and the checkbox.
    /// </summary>
    static readonly Color Line = Color.FromArgb(208, 214, 223);
    static readonly Color Foot = Color.FromArgb(248, 250, 252);

    /// <summary>
    /// Programmatic sort mode lets headers show sort glyphs without the grid reordering rows
    /// itself; only the balance column is right-aligned.
    /// </summary>
    internal static DataGridViewTextBoxColumn TextColumn(string name, string text, int width, bool right = false)
        => new()
        {
            Name = name, HeaderText = text, Width = width,
            SortMode = DataGridViewColumnSortMode.Programmatic,
            DefaultCellStyle = { Alignment = right ? DataGridViewContentAlignment.MiddleRight : DataGridViewContentAlignment.MiddleLeft },
        };
}
