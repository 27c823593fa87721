using System.ComponentModel;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace JalvaTec;

/// <summary>
/// Grid placement + pagination + page navigation for the A4 / 주문서지(열전사) renderers, so the
/// printed page and the editor preview use the same layout.
/// </summary>
internal static class A4OrderLayout
{
    /// <summary>
    /// Matches a phone number embedded in a name, together with its surrounding brackets.
    /// </summary>
    private static readonly Regex PhoneInName = new Regex(
        @"[\s(（\[]*0\d{1,2}[-.\s)]?\d{3,4}[-.\s]?\d{4}[)）\]]*", RegexOptions.Compiled);

    /// <summary>
    /// Strips an embedded phone number from a name for output. Falls back to the original name
    /// when nothing else is left (an empty string for a null name).
    /// </summary>
    internal static string PrintName(string? name)
    {
        // The phone number becomes a space rather than nothing, so the text on either side of it
        // stays separated.
        var stripped = PhoneInName.Replace(name ?? "", " ").Trim();
        // Collapses the whitespace runs left behind by the replacement.
        stripped = Regex.Replace(stripped, @"\s{2,}", " ");
        // A name that was only a phone number comes back unchanged rather than as an empty string.
        return stripped.Length > 0 ? stripped : name ?? "";
    }

    /// <summary>
    /// Rows a block place occupies in the print grid: 1 store-name cell + 1 cell per item, plus the
    /// block's own extra leading blanks. Always ≥ 1 row.
    /// </summary>
    public static int BlockRows(A4Block block) => Math.Max(1, 1 + block.Items.Count + block.ExtraBlankBefore);

    /// <summary>
    /// Resolves a column-move into pagination-state changes. Every block is pinned to its current
    /// column and the moved card to the target column (<see cref="A4Block.LockedCol"/>). When another
    /// block already sits in the target column, the moved card is placed right after it in the flow;
    /// a page break after the moved card stays with the block before it, and a page break after the
    /// other block moves to the moved card.
    /// </summary>
    public static void ApplyColumnMove(A4EditState state, IReadOnlyDictionary<string, int> currentCols, string movingId, int targetCol)
    {
        var moving = state.Find(movingId);
        // An unknown id changes nothing, not even the pins.
        if (moving == null) return;

        // Pin every block where it sits now so the repack moves only the dragged card. Blocks
        // missing from currentCols keep their existing LockedCol.
        foreach (var b in state.Blocks)
            if (currentCols.TryGetValue(b.Id, out var c)) b.LockedCol = c;
        moving.LockedCol = targetCol;

        A4Block? swapWith = null;
        foreach (var b in state.Blocks)
        {
            if (b.Id == movingId) continue;
            if (!currentCols.TryGetValue(b.Id, out var c)) continue;
            // The loop keeps overwriting, so this ends as the last block in flow order that sits
            // in the target column.
            if (c == targetCol) swapWith = b;
        }

        // An empty target column needs only the pin, and the flow order stays as it is.
        if (swapWith == null) return;

        var movingIdx = state.Blocks.IndexOf(moving);
        // A break after the moving card passes to its predecessor so the page boundary stays put.
        // When the card is first in the list, its break is dropped.
        if (state.PageBreakAfter.Remove(movingId) && movingIdx > 0)
            state.PageBreakAfter.Add(state.Blocks[movingIdx - 1].Id);
        state.Blocks.Remove(moving);
        // The index is taken after the removal, so it is an index into the list without the moving
        // card.
        state.Blocks.Insert(state.Blocks.IndexOf(swapWith) + 1, moving);

        // The card now follows swapWith. Moving swapWith's break onto the card keeps both on the
        // same page.
        if (state.PageBreakAfter.Remove(swapWith.Id))
            state.PageBreakAfter.Add(movingId);
    }

    /// <summary>
    /// Fills a <paramref name="rows"/> × <paramref name="cols"/> grid column by column. Each store
    /// block needs <see cref="BlockRows"/> rows, plus one gap row when its column already holds a block.
    /// Blocks pinned with <see cref="A4Block.LockedCol"/> keep their column; the others are seated
    /// biggest first (ties in original order) into the column with the least overflow, preferring
    /// the leftmost column — or, with <paramref name="thermal"/>, the least-loaded one.
    ///
    /// Items that don't fit are reported in <paramref name="truncated"/> (block id → number of items
    /// dropped). A pinned block that finds its column already full is drawn over the column's last
    /// row instead of being left out.
    /// </summary>
    public static A4Cell[][] BuildGrid(IReadOnlyList<A4Block> blocks, int rows, int cols,
        out Dictionary<string, int> truncated, bool thermal = false)
    {
        truncated = new Dictionary<string, int>();
        // The grid is always at least 1×1, even for non-positive sizes, so callers can read
        // grid[0].
        var grid = new A4Cell[Math.Max(1, rows)][];
        for (int r = 0; r < grid.Length; r++)
            grid[r] = Enumerable.Repeat(A4Cell.Blank, Math.Max(1, cols)).ToArray();
        // The early exit returns an all-blank grid and an empty truncated map.
        if (blocks.Count == 0 || rows <= 0 || cols <= 0) return grid;

        // Rows already committed to each column.
        var usedRows = new int[cols];
        // Rows a block needs *if it goes into this column*: its own rows plus one gap row when the
        // column already holds something.
        int ColCost(int col, A4Block block) => BlockRows(block) + (usedRows[col] > 0 ? 1 : 0);

        var placeIndex = new Dictionary<string, int>();
        var lockedIds = new HashSet<string>();
        foreach (var b in blocks)
            if (b.LockedCol is { } l && l >= 0 && l < cols)
            {
                placeIndex[b.Id] = l;
                lockedIds.Add(b.Id);
                // Pinned blocks are charged first, in list order. A LockedCol outside 0‥cols-1
                // counts as unpinned.
                usedRows[l] += ColCost(l, b);
            }

        var orderIndex = new Dictionary<string, int>();
        for (int i = 0; i < blocks.Count; i++) orderIndex[blocks[i].Id] = i;
        // Unpinned blocks are seated biggest first; equal sizes keep their original order.
        var ordered = blocks.Where(b => !lockedIds.Contains(b.Id))
            .OrderByDescending(BlockRows).ThenBy(b => orderIndex[b.Id]).ToList();

        foreach (var block in ordered)
        {
            int bestCol = 0;
            var best = (overflow: int.MaxValue, load: int.MaxValue, rows: int.MaxValue, col: int.MaxValue);
            for (int c = 0; c < cols; c++)
            {
                int after = usedRows[c] + ColCost(c, block);
                int overflow = Math.Max(0, after - rows);
                // A column that still fits scores better the fuller it ends up; an overflowing
                // column scores by its total.
                int loadKey = overflow == 0 ? rows - after : after;
                // Tuples compare field by field. Example: rows=20, usedRows=[10,0], block of 5
                // rows. Column 0 costs 10+5+1=16, column 1 costs 5, and neither overflows. The A4
                // key picks column 0 (leftmost); the thermal key picks column 1 (usedRows 0 < 10).
                var key = thermal
                    ? (overflow, usedRows[c], loadKey, c)
                    : (overflow, c, loadKey, usedRows[c]);
                if (key.CompareTo(best) < 0) { best = key; bestCol = c; }
            }
            placeIndex[block.Id] = bestCol;
            usedRows[bestCol] += ColCost(bestCol, block);
        }

        var byColumn = new List<A4Block>[cols];
        for (int c = 0; c < cols; c++) byColumn[c] = new List<A4Block>();
        // Within a column, unpinned blocks come first in original order, and pinned blocks follow
        // them.
        foreach (var b in blocks.Where(b => !lockedIds.Contains(b.Id))) byColumn[placeIndex[b.Id]].Add(b);
        foreach (var b in blocks.Where(b => lockedIds.Contains(b.Id))) byColumn[placeIndex[b.Id]].Add(b);

        // Each column is filled top-down: header row, item rows, then one gap row before the next block.
        for (int c = 0; c < cols; c++)
        {
            int displayPos = 0;
            for (int i = 0; i < byColumn[c].Count; i++)
            {
                var block = byColumn[c][i];
                if (displayPos >= rows)
                {
                    // A pinned block whose column is already full takes over the last row.
                    if (lockedIds.Contains(block.Id))
                    {
                        // The overwritten block loses at least one visible row. Max keeps a larger
                        // count already recorded for it.
                        var prev = grid[rows - 1][c];
                        if (prev.Block != null && prev.Block.Id != block.Id)
                            truncated[prev.Block.Id] = Math.Max(1, truncated.GetValueOrDefault(prev.Block.Id));
                        grid[rows - 1][c] = new A4Cell(A4CellKind.Header, block, -1);
                    }
                    // The entry is written even for a block with no items (value 0), so callers
                    // testing Count still see it.
                    truncated[block.Id] = block.Items.Count;
                    continue;
                }

                // Leading blanks are clamped to the bottom of the column.
                displayPos = Math.Min(rows, displayPos + block.ExtraBlankBefore);

                if (displayPos >= rows)
                {
                    if (lockedIds.Contains(block.Id))
                    {
                        var prev = grid[rows - 1][c];
                        if (prev.Block != null && prev.Block.Id != block.Id)
                            truncated[prev.Block.Id] = Math.Max(1, truncated.GetValueOrDefault(prev.Block.Id));
                        grid[rows - 1][c] = new A4Cell(A4CellKind.Header, block, -1);
                    }
                    truncated[block.Id] = block.Items.Count;
                    continue;
                }

                // Header row of the block.
                grid[displayPos][c] = new A4Cell(A4CellKind.Header, block, -1);
                displayPos += 1;

                // One row per item, as far as the column allows.
                int fitted = 0;
                for (int ii = 0; ii < block.Items.Count && displayPos < rows; ii++)
                {
                    grid[displayPos][c] = new A4Cell(A4CellKind.Item, block, ii);
                    displayPos += 1;
                    fitted++;
                }
                // Only partly shown blocks get an entry here; a block whose items all fit is not
                // listed.
                if (fitted < block.Items.Count)
                    truncated[block.Id] = block.Items.Count - fitted;

                // One blank display row between consecutive blocks in the same column.
                if (i < byColumn[c].Count - 1 && displayPos < rows) displayPos += 1;
            }
        }

        return grid;
    }

    /// <summary>
    /// Partitions the store-block sequence into print pages. Thermal prints everything on one page.
    /// With no blocks, the result is at least one empty page. Explicit page breaks (and
    /// <see cref="A4EditState.ExtraEmptyPages"/>) split the flow exactly as given. Otherwise, with
    /// auto-pagination on, each page takes the longest run of the remaining blocks (in original
    /// order) that fits without truncation; with it off, everything stays on one page.
    /// </summary>
    public static List<List<A4Block>> ComputePages(A4EditState state, int rows, int cols, bool autoPaginate, bool thermal = false)
    {
        var all = state.Blocks;
        // Thermal ignores page breaks and ExtraEmptyPages.
        if (thermal)
        {
            // One roll: the whole print is a single page.
            return new List<List<A4Block>> { all.ToList() };
        }
        if (all.Count == 0)
        {
            // An empty list still yields ExtraEmptyPages blank pages, and never fewer than one.
            int n = Math.Max(1, state.ExtraEmptyPages);
            return Enumerable.Range(0, n).Select(_ => new List<A4Block>()).ToList();
        }

        // Explicit page breaks: each page ends exactly at a break. ExtraEmptyPages → trailing blank pages.
        if (state.PageBreakAfter.Count > 0 || state.ExtraEmptyPages > 0)
        {
            var breaks = new List<List<A4Block>>();
            var cur = new List<A4Block>();
            foreach (var b in all)
            {
                cur.Add(b);
                // A break id that matches no block is never hit. A break on the last block leaves
                // cur empty, so it adds no page.
                if (state.PageBreakAfter.Contains(b.Id))
                {
                    breaks.Add(cur);
                    cur = new List<A4Block>();
                }
            }
            if (cur.Count > 0) breaks.Add(cur);
            for (int i = 0; i < state.ExtraEmptyPages; i++) breaks.Add(new List<A4Block>());
            return breaks;
        }

        // Auto-pagination off → never split; the grid just renders whatever it gets.
        if (!autoPaginate || rows <= 0 || cols <= 0)
        {
            return new List<List<A4Block>> { all.ToList() };
        }

        // Binary search for the longest prefix of the remaining blocks that fits on one page.
        var pages = new List<List<A4Block>>();
        var remaining = new List<A4Block>(all);
        // Each pass consumes at least one block, so the loop ends within all.Count passes; the
        // guard is only a backstop.
        int guard = all.Count + 5;
        while (remaining.Count > 0 && guard-- > 0)
        {
            // fits starts at 1, so a block too big for a page still gets a page of its own and the
            // loop always advances.
            int lo = 1, hi = remaining.Count, fits = 1;
            // The search assumes that once a prefix truncates, every longer prefix does too.
            while (lo <= hi)
            {
                int mid = (lo + hi) / 2;
                // Pins are honoured here, because BuildGrid reads LockedCol from the blocks
                // themselves.
                BuildGrid(remaining.Take(mid).ToList(), rows, cols, out var truncated);
                if (truncated.Count > 0) hi = mid - 1;
                else { fits = mid; lo = mid + 1; }
            }
            pages.Add(remaining.Take(fits).ToList());
            remaining = remaining.Skip(fits).ToList();
        }

        if (pages.Count <= 0) return new List<List<A4Block>> { all.ToList() };
        return pages;
    }

    /// <summary>
    /// Height, in millimetres, of the thermal roll that prints the given grid, based on the
    /// fullest column and clamped to a sensible range.
    /// </summary>
    public static float ThermalHeightMm(A4Cell[][] grid)
    {
        int maxRows = 0;
        // The column count is read from row 0, since BuildGrid grids are rectangular.
        int colCount = grid.Length > 0 ? grid[0].Length : 0;
        for (int c = 0; c < colCount; c++)
        {
            // A header counts as two rows, an item as one.
            int used = 0;
            foreach (var row in grid)
            {
                var cell = row[c];
                if (cell.Kind == A4CellKind.Header) used += 2;
                else if (cell.Kind == A4CellKind.Item) used += 1;
            }
            maxRows = Math.Max(maxRows, used);
        }
        // Example: a fullest column with 4 headers and 20 items gives 28 units, so 64 + 28×7 = 260
        // mm. Any count of 9 or fewer is raised to 130 mm.
        return Math.Clamp(64f + maxRows * 7f, 130f, 2000f);
    }

    /// <summary>Which page (index into the page list) holds a given store-block id, or -1.</summary>
    public static int PageOf(List<List<A4Block>> pages, string blockId)
    {
        for (int i = 0; i < pages.Count; i++)
            if (pages[i].Any(b => b.Id == blockId)) return i;
        return -1;
    }

    /// <summary>Which column (0‥cols-1) a block's store-name (anchor) sits in, under the grid as actually packed.</summary>
    public static int? ColumnOf(A4Cell[][] grid, string blockId)
    {
        for (int r = 0; r < grid.Length; r++)
            for (int c = 0; c < grid[r].Length; c++)
                if (grid[r][c].Kind == A4CellKind.Header && grid[r][c].Block?.Id == blockId) return c;
        return null;
    }

    internal enum PageMoveResult { Ok, NoTargetPage, NotFound }

    /// <summary>
    /// Jumps a card `delta` pages (+1 = next page, −1 = previous) by moving its store block within
    /// <see cref="A4EditState.Blocks"/>. Every other block still on the departing page is first pinned
    /// to its current column (via <see cref="A4Block.LockedCol"/>) so that page keeps its layout.
    /// Forward: the card goes to the top of the target page, or fills an empty trailing page; its
    /// column and flow neighbours are remembered. Backward: the card returns next to its remembered
    /// neighbours and gets its remembered column back.
    /// </summary>
    /// <param name="state">Live edit state — mutated in place.</param>
    /// <param name="pages">Page decomposition of <paramref name="state"/> before this jump.</param>
    /// <param name="blockId">Card to move.</param>
    /// <param name="delta">+1 → next page, −1 → previous page.</param>
    /// <param name="currentCols">Block id → column, from building the departing page's grid.</param>
    /// <param name="rows">Rows in the print grid.</param>
    /// <param name="cols">Columns in the print grid.</param>
    internal static PageMoveResult JumpToPage(A4EditState state, List<List<A4Block>> pages, string blockId,
        int delta, IReadOnlyDictionary<string, int> currentCols, int rows, int cols)
    {
        var block = state.Find(blockId);
        if (block == null) return PageMoveResult.NotFound;
        // Positions come from the pages passed in, which must describe the current state.
        int curPage = PageOf(pages, blockId);
        if (curPage < 0) return PageMoveResult.NotFound;
        int target = curPage + delta;
        if (target < 0 || target >= pages.Count) return PageMoveResult.NoTargetPage;

        // Pins are set before any move, so the departing page keeps its layout after the card
        // leaves.
        foreach (var b in pages[curPage])
        {
            if (b.Id == blockId) continue;
            if (currentCols.TryGetValue(b.Id, out var c)) b.LockedCol = c;
        }

        return delta > 0
            ? JumpForward(state, pages, block, curPage, target, rows, cols)
            : JumpBackward(state, pages, block, target, rows, cols);
    }

    /// <summary>
    /// Forward jump. Records the block's column (<see cref="A4EditState.PageJumpReturnCol"/>) and its
    /// neighbours on the departing page (<see cref="A4EditState.PageJumpReturnNeighbor"/>), then moves it.
    /// </summary>
    private static PageMoveResult JumpForward(A4EditState state, List<List<A4Block>> pages, A4Block block,
        int curPage, int target, int rows, int cols)
    {
        // 떠나기 전 그 페이지에서의 열과 앞뒤 블록을 기억해 둔다(돌아올 때 사용).
        var blockId = block.Id;
        var grid = BuildGrid(pages[curPage], rows, cols, out _);
        // An existing pin wins over the packed column. A card that is neither pinned nor drawn
        // gets no return column.
        if ((block.LockedCol ?? ColumnOf(grid, blockId)) is { } curCol) state.PageJumpReturnCol[blockId] = curCol;
        var curIdx = pages[curPage].FindIndex(b => b.Id == blockId);
        // Neighbours are taken only within the departing page; a card at either edge of the page
        // records null on that side.
        if (curIdx >= 0) state.PageJumpReturnNeighbor[blockId] = (
            curIdx > 0 ? pages[curPage][curIdx - 1].Id : null,
            curIdx + 1 < pages[curPage].Count ? pages[curPage][curIdx + 1].Id : null);

        int idx = state.Blocks.IndexOf(block);
        // Same break handoff as in ApplyColumnMove.
        if (state.PageBreakAfter.Remove(blockId) && idx > 0)
            state.PageBreakAfter.Add(state.Blocks[idx - 1].Id);
        state.Blocks.Remove(block);

        // 도착 페이지에 블록이 있으면 그 페이지의 맨 위에 넣는다.
        var targetPage = pages[target];
        if (targetPage.Count > 0)
        {
            var firstId = targetPage[0].Id;
            var firstIdx = state.Blocks.FindIndex(b => b.Id == firstId);
            // The target page's first block follows the break that opens that page, so inserting
            // before it puts the card at the top of the page. If that block is gone, the card is
            // appended.
            state.Blocks.Insert(firstIdx < 0 ? state.Blocks.Count : firstIdx, block);
        }
        else
        {
            state.Blocks.Add(block);
            // An empty target page becomes a real page: break before the block, one empty page fewer.
            if (state.Blocks.Count >= 2) state.PageBreakAfter.Add(state.Blocks[state.Blocks.Count - 2].Id);
            if (state.ExtraEmptyPages > 0) state.ExtraEmptyPages--;
        }

        // 도착 페이지에서는 첫 칸에 놓는다.
        block.LockedCol = 0;
        return PageMoveResult.Ok;
    }

    /// <summary>
    /// Backward jump. Pins the target page's blocks to their columns, moves the block back next to
    /// the neighbours recorded by <see cref="JumpForward"/> (else at the end of the target page),
    /// rebuilds the page break / <see cref="A4EditState.ExtraEmptyPages"/> around it,
    /// and restores the recorded column.
    /// </summary>
    private static PageMoveResult JumpBackward(A4EditState state, List<List<A4Block>> pages, A4Block block,
        int target, int rows, int cols)
    {
        var blockId = block.Id;
        var targetPage = pages[target];
        // Returns with no flow change; the departing-page pins set by JumpToPage stay.
        if (targetPage.Count == 0) return PageMoveResult.NoTargetPage;

        // Keep the target page's layout: pin each of its blocks to its current column.
        var grid = BuildGrid(targetPage, rows, cols, out _);
        foreach (var b in targetPage)
            if ((b.LockedCol ?? ColumnOf(grid, b.Id)) is { } col) b.LockedCol = col;

        int idx = state.Blocks.IndexOf(block);

        // Consume the nearest page break above the block, else one trailing empty page.
        string? consumedBreakId = null;
        // The nearest break above is the one opening the card's current page. Removing it merges
        // that page into the target.
        for (int i = idx - 1; i >= 0; i--)
            if (state.PageBreakAfter.Contains(state.Blocks[i].Id)) { consumedBreakId = state.Blocks[i].Id; break; }
        if (consumedBreakId != null) state.PageBreakAfter.Remove(consumedBreakId);
        else if (state.ExtraEmptyPages > 0) state.ExtraEmptyPages--;

        // A break after the card passes to its predecessor, unless that predecessor's break was
        // the one just consumed.
        if (state.PageBreakAfter.Remove(blockId) && idx > 0 && state.Blocks[idx - 1].Id != consumedBreakId)
            state.PageBreakAfter.Add(state.Blocks[idx - 1].Id);

        // Snapshot the departing page's first other card, else the flow successor, before removing
        // the block.
        var returnNeighbor = state.PageJumpReturnNeighbor.GetValueOrDefault(blockId);
        // Taken before the removal, which shifts the indices.
        string? firstRemainingNext = pages[PageOf(pages, blockId)].FirstOrDefault(b => b.Id != blockId)?.Id
            ?? ((idx + 1 < state.Blocks.Count) ? state.Blocks[idx + 1].Id : null);
        state.Blocks.Remove(block);
        // The recorded neighbours are used once.
        state.PageJumpReturnNeighbor.Remove(blockId, out _);

        int insertAt = -1;
        // Lands first before the old next neighbour, then after the old previous neighbour.
        if (returnNeighbor.Item2 != null)
        {
            insertAt = state.Blocks.FindIndex(b => b.Id == returnNeighbor.Item2);
        }
        if (insertAt < 0 && returnNeighbor.Item1 != null)
        {
            int pIdx = state.Blocks.FindIndex(b => b.Id == returnNeighbor.Item1);
            if (pIdx >= 0) insertAt = pIdx + 1;
        }
        // No recorded neighbour found → land after the target page's last block, else at the end.
        if (insertAt < 0)
        {
            int lastIdx = state.Blocks.FindIndex(b => b.Id == targetPage[targetPage.Count - 1].Id);
            if (lastIdx >= 0) insertAt = lastIdx + 1;
        }
        if (insertAt < 0) insertAt = state.Blocks.Count;
        state.Blocks.Insert(insertAt, block);

        // Put a page break back before the rest of the departed page (else the former successor), or
        // add a trailing empty page when there is no successor and a break was consumed above.
        if (firstRemainingNext != null)
        {
            int nextIdx = state.Blocks.FindIndex(b => b.Id == firstRemainingNext);
            // Re-adding the consumed break before the successor leaves the rest of the departed
            // page where it was. Example: [a,b]|[c,d], moving c back gives [a,b,c]|[d].
            if (nextIdx > 0) state.PageBreakAfter.Add(state.Blocks[nextIdx - 1].Id);
        }
        else if (consumedBreakId != null)
        {
            // Keeps the page count: the departed page survives as an empty page.
            state.ExtraEmptyPages++;
        }
        // With no recorded column, the card is unpinned and reseated by BuildGrid.
        block.LockedCol = state.PageJumpReturnCol.Remove(blockId, out var retCol) ? retCol : null;
        return PageMoveResult.Ok;
    }

    /// <summary>
    /// 페이지에서 잘리는 차수를 새 블록으로 분리해 원래 블록 바로 뒤에 넣는다(같은 가게 이름 유지).
    /// 잘리는 차수가 없거나 원래 블록에 남길 차수가 없으면 아무 것도 하지 않는다.
    /// </summary>
    public static A4Block? SplitOverflow(A4EditState state, string blockId, int rows, int cols, bool autoPaginate, bool thermal = false)
    {
        var block = state.Find(blockId);
        // A block with one item or fewer cannot be split.
        if (block == null || block.Items.Count <= 1) return null;
        var pages = ComputePages(state, rows, cols, autoPaginate, thermal);
        int pageIdx = PageOf(pages, blockId);
        if (pageIdx < 0) return null;
        BuildGrid(pages[pageIdx], rows, cols, out var truncated, thermal);
        // Despite its name, this holds the number of items dropped from the block on its page.
        int fitted = truncated.GetValueOrDefault(blockId); // 잘린 차수 수
        if (fitted <= 0) return null;
        // At least one item stays behind. Example: 10 items with 4 dropped keeps 6 and spills 4;
        // with all 10 dropped it keeps 1 and spills 9.
        int keep = Math.Max(1, block.Items.Count - fitted);
        if (keep >= block.Items.Count) return null;
        // Counts same-named blocks, including this one, plus one. A block with no earlier split
        // gets "#2".
        int n = state.Blocks.Count(b => b.StoreName == block.StoreName) + 1;
        // The spill takes no order ids and no LockedCol, so it is packed as an unpinned block.
        var spill = new A4Block {
            Id = $"{block.Id}#{n}",
            StoreName = block.StoreName,
            DisplayName = $"{block.StoreName} #{n}",
            Items = block.Items.Skip(keep).ToList(),
            OrderIds = new List<long>(),
        };
        block.Items = block.Items.Take(keep).ToList();
        var at = state.Blocks.FindIndex(b => b.Id == blockId);
        state.Blocks.Insert(at + 1, spill);
        return spill;
    }
}
