namespace JalvaTec;

internal static class CornerTools
{
    // Test seams for AskAppend and AskFillBlank.
    internal static Func<string, EntryChoice>? AppendAnswerForTest;
    internal static Func<string, int, bool>? FillBlankAnswerForTest;

    /// <summary>
    /// Characters dropped before names are compared, so brackets, colons, dashes and bullets around
    /// a name never stop a match.
    /// </summary>
    static readonly HashSet<char> Decorations = new("[](){}<>【】〔〕「」『』:：-=*#~·•★☆▶►■□◆◇|/.,!");

    // Suffixes a header line may carry after the corner name.
    static readonly string[] HeaderSuffixes = { "코너", "주문", "분", "팀", "용" };

    // Which known corner a standalone header line names, if any. Store names only add
    // candidates: the text after a leading store name is tried as a header too.
    public static string FindHeaderCorner(string line, IReadOnlyCollection<string> corners,
        IReadOnlyCollection<string>? storeNames = null)
    {
        var trimmed = (line ?? "").Trim();
        // An empty line, or an empty corner list, never names a header.
        if (trimmed.Length == 0 || corners.Count == 0) return "";

        var candidates = new List<string> { trimmed };
        candidates.AddRange(StoreNameRests(trimmed, storeNames ?? Array.Empty<string>()));

        // Longer corners are tried first, so a corner whose name contains a shorter one wins over
        // it.
        foreach (var corner in corners.Where(c => !string.IsNullOrWhiteSpace(c)).Select(c => c.Trim())
                                      .OrderByDescending(c => c.Length))
            if (candidates.Any(c => IsBareHeader(c, corner))) return corner;
        return "";
    }

    // For each leading run of up to three words (never all of them) that names a known store,
    // the rest of the text after it.
    static List<string> StoreNameRests(string text, IReadOnlyCollection<string> storeNames)
    {
        var rests = new List<string>();
        // Store names shorter than two glyphs after cleaning are dropped, so they never match.
        var names = storeNames.Select(NormalizeStoreName).Where(n => n.Length >= 2).Distinct().ToList();
        if (names.Count == 0) return rests;
        var tokens = text.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        // At most three words, and always at least one left over: a four-word line tries 1, 2 and
        // 3 words, and a one-word line tries none.
        for (int toks = 1; toks <= Math.Min(3, tokens.Length - 1); toks++)
        {
            // Words are joined without spaces, so a store name typed with or without spaces
            // matches the same way.
            var token = NormalizeStoreName(string.Join("", tokens.Take(toks)));
            if (names.Any(store => IsStoreToken(token, store)))
                rests.Add(string.Join(" ", tokens.Skip(toks)));
        }
        return rests;
    }

    static string NormalizeStoreName(string name) =>
        new(PastedPartyNames.Clean(name).Where(ch => !char.IsWhiteSpace(ch) && !Decorations.Contains(ch)).ToArray());

    // A token of at least two glyphs that is part of the store, starts with the store, or is
    // the store behind one leading 주.
    static bool IsStoreToken(string token, string store) =>
        token.Length >= 2 &&
        (store.Contains(token, StringComparison.OrdinalIgnoreCase) ||
         token.StartsWith(store, StringComparison.OrdinalIgnoreCase) ||
         (token.Length == store.Length + 1 && token[0] == '주' &&
          token.EndsWith(store, StringComparison.OrdinalIgnoreCase)));

    // A known corner standing as a word of its own in a partner line: no letter or digit right
    // before it, and none right after it unless a header suffix follows. Longer names are tried
    // first; the earliest such corner in the line wins.
    public static string FindCornerInPartnerLine(string line, IReadOnlyCollection<string> corners)
    {
        var text = (line ?? "").Trim();
        if (text.Length == 0 || corners.Count == 0) return "";
        string found = "";
        int at = int.MaxValue;
        foreach (var corner in corners.Where(c => !string.IsNullOrWhiteSpace(c)).OrderByDescending(c => c.Length))
        {
            var c = corner.Trim();
            // Corners longer than the text are skipped without a search.
            for (int from = 0; from <= text.Length - c.Length;)
            {
                int idx = text.IndexOf(c, from, StringComparison.OrdinalIgnoreCase);
                if (idx < 0) break;
                int end = idx + c.Length;
                bool joined = idx > 0 && IsWordChar(text[idx - 1]);
                string rest = text.Substring(end);
                // A corner directly followed by a letter or digit still counts when a header
                // suffix comes next and that suffix ends the word. "X코너" passes for corner "X",
                // but "X코너A" does not.
                bool glued = end < text.Length && IsWordChar(text[end]) &&
                             !HeaderSuffixes.Any(s => rest.StartsWith(s, StringComparison.Ordinal) &&
                                                      (rest.Length == s.Length || !IsWordChar(rest[s.Length])));
                if (!joined && !glued)
                {
                    // Earliest start wins.
                    if (idx < at) { found = c; at = idx; }
                    // Later hits of this same corner start further right and cannot win, so the
                    // search stops here.
                    break;
                }
                // The search moves on by one glyph so that an embedded hit does not hide a
                // standalone one further on.
                from = idx + 1;
            }
        }
        return found;
    }

    // A text that is nothing but a known corner name plus decoration and header suffixes.
    public static bool IsBareHeader(string text, string corner)
    {
        var core = Squeeze(corner);
        // A corner made only of spaces and decoration never matches anything.
        if (core.Length == 0) return false;
        var stripped = Squeeze(text);
        while (true)
        {
            // Equality is checked before any suffix is stripped, so a corner whose own name ends
            // in a suffix still matches.
            if (stripped.Equals(core, StringComparison.OrdinalIgnoreCase)) return true;
            // Suffixes are stripped one at a time and never the whole text. "X코너주문" becomes "X코너"
            // and then "X". Suffixes match case-sensitively, while the final comparison ignores
            // case.
            var suffix = HeaderSuffixes.FirstOrDefault(s => stripped.Length > s.Length &&
                                                            stripped.EndsWith(s, StringComparison.Ordinal));
            if (suffix is null) return false;
            stripped = stripped[..^suffix.Length];
        }
    }

    // A line that is just a bracketed section label: "[...]" holding 1 to 12 characters,
    // none of them a digit or a colon.
    public static string BracketSection(string line)
    {
        var trimmed = (line ?? "").Trim();
        // At least three glyphs, so there is room for one glyph between the brackets.
        if (trimmed.Length < 3 || trimmed[0] != '[' || trimmed[^1] != ']') return "";
        var content = trimmed[1..^1].Trim();
        // Any digit or colon, ASCII or full-width, means the line is not a section label.
        if (content.Length is < 1 or > 12 ||
            content.Any(ch => char.IsDigit(ch) || ch is ':' or '[' or ']' or '：')) return "";
        return content;
    }

    static string Squeeze(string text) =>
        new((text ?? "").Where(ch => !char.IsWhiteSpace(ch) && !Decorations.Contains(ch)).ToArray());

    static bool IsWordChar(char ch) => char.IsLetterOrDigit(ch);

    // Split pasted text into per-corner chunks: blocks separated by a known corner name or a
    // bracketed section label. initialCorner is the corner of the first, leading chunk.
    public static List<(string Text, string Corner)> SplitByHeaders(string text,
        IReadOnlyCollection<string> corners, string initialCorner = "",
        IReadOnlyCollection<string>? storeNames = null)
    {
        // CR characters are removed so CRLF text splits cleanly; chunks are rejoined with LF only.
        var lines = (text ?? "").Replace("\r", "").Split('\n');
        // With no header line at all, the text comes back untouched as one chunk under
        // initialCorner.
        if (corners.Count == 0 ||
            !lines.Any(l => FindHeaderCorner(l, corners, storeNames).Length > 0 || BracketSection(l).Length > 0))
            return new() { (text ?? "", initialCorner) };
        var result = new List<(string, string)>();
        var block = new List<string>();
        var corner = initialCorner;

        foreach (var line in lines)
        {
            var header = FindHeaderCorner(line, corners, storeNames);
            // A known corner takes precedence over a bracket label on the same line.
            if (header.Length == 0) header = BracketSection(line);
            if (header.Length > 0)
            {
                // Header lines belong to no chunk, and blocks holding only blank lines are
                // dropped. Two headers in a row yield no chunk for the first one, and text made
                // only of headers yields an empty list.
                if (block.Any(l => l.Trim().Length > 0)) result.Add((string.Join("\n", block), corner));
                block.Clear();
                corner = header;
            }
            else
            {
                block.Add(line);
            }
        }

        if (block.Any(l => l.Trim().Length > 0)) result.Add((string.Join("\n", block), corner));
        return result;
    }

    #region 코너 창 / 이번 주문 코너

    // Rows a 코너 change applies to: every selected valid row when the right-click row is one of
    // them (or nothing is right-clicked), otherwise just the row the menu was opened on.
    public static List<DataGridViewRow> ContextRows(DataGridView grid, int clickedRow)
    {
        var chosen = new HashSet<int>();
        foreach (DataGridViewCell cell in grid.SelectedCells) chosen.Add(cell.RowIndex);
        foreach (DataGridViewRow row in grid.SelectedRows) chosen.Add(row.Index);
        // No clicked row (negative index) means the whole selection; a click outside the selection
        // means only the clicked row.
        var indexes = clickedRow >= 0 && !chosen.Contains(clickedRow)
            ? new List<int> { clickedRow } : chosen.OrderBy(i => i).ToList();
        // Indexes out of range, the new row and rows with a blank Name are filtered out, so the
        // result can be empty.
        return indexes.Where(i => i >= 0 && i < grid.Rows.Count).Select(i => grid.Rows[i])
                      .Where(r => !r.IsNewRow && Convert.ToString(r.Cells["Name"].Value)?.Trim().Length > 0).ToList();
    }

    // Moves the current cell to the right-clicked cell; when the click lies inside a selection
    // of several rows, that selection is selected again afterwards. Returns the context rows.
    public static List<DataGridViewRow> PrepareContextRows(DataGridView grid, int rowIndex, int columnIndex)
    {
        var rows = ContextRows(grid, rowIndex);
        // The selection is captured before the current cell moves, because moving it can change
        // which cells are selected.
        var keep = rows.Count > 1 && rows.Any(r => r.Index == rowIndex)
            ? grid.SelectedCells.Cast<DataGridViewCell>().ToList() : new List<DataGridViewCell>();
        // If the grid refuses the move, the current cell stays where it was and the rows are still
        // returned.
        try { grid.CurrentCell = grid.Rows[rowIndex].Cells[columnIndex]; } catch (InvalidOperationException) { }
        foreach (var cell in keep)
            if (ReferenceEquals(cell.DataGridView, grid) && cell.Visible) cell.Selected = true;
        return rows;
    }

    // Fill the 코너 변경 dropdown: the known corners in listed order, then the entry that blanks
    // the corner. apply() defines what a choice does.
    public static void FillChangeMenu(ToolStripMenuItem parent, IReadOnlyList<string> corners,
        int rowCount, Action<string> apply)
    {
        parent.DropDownItems.Clear();
        parent.Text = rowCount > 1 ? $"🏷 코너 변경 ({rowCount}행)" : "🏷 코너 변경";
        foreach (var corner in corners)
        {
            var captured = corner;
            parent.DropDownItems.Add(captured, null, (_, _) => apply(captured));
        }
        parent.DropDownItems.Add(new ToolStripSeparator());
        parent.DropDownItems.Add("코너 삭제(공란)", null, (_, _) => apply(""));
    }

    // Whether rows with no corner of their own get the chosen corner too. suppress answers yes
    // without asking.
    public static bool AskFillBlank(IWin32Window? owner, string corner, int blankRows, bool suppress)
    {
        // The test seam wins over suppress.
        if (FillBlankAnswerForTest is { } answer) return answer(corner, blankRows);
        if (suppress) return true;
        var text = $"코너가 빈 줄 {blankRows}개도 '{corner}'(으)로 채울까요?";
        var dialog = owner is null
            ? MessageBox.Show(text, "이번 주문 코너", MessageBoxButtons.YesNo, MessageBoxIcon.Question)
            : MessageBox.Show(owner, text, "이번 주문 코너", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        return dialog == DialogResult.Yes;
    }

    public static int BlankCornerRows(DataGridView grid) =>
        grid.Rows.Cast<DataGridViewRow>().Count(r => !r.IsNewRow && CornerColumn.Get(r).Length == 0 &&
                                                     Convert.ToString(r.Cells["Name"].Value)?.Trim().Length > 0);

    #endregion

    #region 같은 날 전표에 이어 붙이기 ★#19

    // The newest same-day sale of the partner that is not locked against appending.
    public static LedgerRow? FindSameDaySale(AppDb db, long partnerId, DateTime date)
    {
        if (partnerId <= 0) return null;
        var sale = db.GetLedgerRows(TransactionKind.Sale, partnerId, date.Date, date.Date)
            .Where(r => r.TotalAmount >= 0).OrderByDescending(r => r.Id).ToList();
        if (sale.Count == 0) return null;
        // One lock lookup covers all candidates; a locked newest sale falls through to the next
        // older one.
        var locked = db.GetAppendLockedTransactionIds(sale.Select(r => r.Id));
        return sale.FirstOrDefault(r => !locked.Contains(r.Id));
    }

    // Add to the existing sale or start a new sheet. suppress skips the question and answers
    // EntryChoice.Second.
    public static EntryChoice AskAppend(IWin32Window? owner, string partnerName, LedgerRow existing,
        bool suppress, bool withPayment = false)
    {
        // The test seam wins over suppress.
        if (AppendAnswerForTest is { } answer) return answer(partnerName);
        if (suppress) return EntryChoice.Second;
        return EntryChoiceDialog.Ask(owner, "같은 날 전표", $"같은 날 {partnerName} 전표가 있습니다. 그 전표에 이 코너 품목을 더할까요?",
            $"{existing.Date:yyyy-MM-dd} 전표 {UiHelpers.Money(existing.TotalAmount)}원 ({existing.Summary})\n" +
            (withPayment
                ? "[더하기]를 누르면 그 전표 아래에 이어 붙고, 결제 창에는 그 전표의 받은 돈·에누리가 함께 나옵니다(합쳐서 수정합니다)."
                : "[더하기]를 누르면 그 전표 아래에 이어 붙고, 그 전표에 받은 돈·에누리는 그대로 남습니다."),
            "더하기", "새 전표로");
    }

    // Appends lines to an existing, unlocked sale, adding extraMemo to its memo once.
    // Returns 0 when the sale cannot take them.
    public static long AppendLines(AppDb db, long transactionId, IReadOnlyList<TransactionLine> lines,
        string extraMemo = "")
    {
        var current = db.GetTransaction(transactionId);
        // Returns 0 when the transaction is missing, is not a sale, or is locked against
        // appending.
        if (current is null || current.Kind != TransactionKind.Sale ||
            db.GetAppendLockedTransactionIds(new[] { transactionId }).Count > 0) return 0;
        var memo = current.Memo;
        var extra = (extraMemo ?? "").Trim();
        // A memo that already contains extraMemo is left as it is, so repeated appends do not
        // stack it. Memo "A" with extra "B" gives "A / B".
        if (extra.Length > 0 && !memo.Contains(extra, StringComparison.Ordinal))
            memo = memo.Trim().Length == 0 ? extra : memo.Trim() + " / " + extra;
        // The new lines are placed after the existing ones.
        return db.SaveTransaction(current with { Memo = memo, Lines = current.Lines.Concat(lines).ToList() },
            null, null, false);
    }

    #endregion
}
