/*
 * Turns scanned receipt lines into rows of the item grid, appends receipt VAT and deposit rows,
 * keeps the total line in step with the grid, and rebuilds the review strip of things to check.
 * Every method works on the shared _items grid. UpdateTotal stores _lastTotalVerdict before it
 * calls UpdateReviewStrip, and ReviewGroups and TotalGroup read that verdict, so totals must be
 * recomputed before the strip is redrawn. The strip and GoToIssue both rebuild _issues from
 * RowIssues on every grid row. GoToIssue walks those issues in screen order and wraps around at
 * either end.
 */
using System.Data;

namespace JalvaTec;

internal sealed partial class AutoPurchasePage : UserControl, IPageActivated
{
    // ───────────── 정상품목 ─────────────

    /// <summary>스캔 한 줄 → 그리드 한 행. 품목은 거래 연결 → 자체 코드 → 별칭·이름 유사도 순으로 찾는다.
    /// fold=true: 줄 합계(LineTotal)가 0보다 크면 행 금액을 그 값으로 하고 단가를 되계산한다.</summary>
    private DataGridViewRow AddScanLineRow(GeminiScanLine line, List<Product> products,
        long partnerId, long scanId, bool fold = false)
    {
        // Tidy the line first so that product matching and every cell below use the cleaned
        // values.
        ScanChecks.TidyLine(line);
        var byTrade = FindTradeLinkedProduct(line, products, partnerId);
        // Each lookup runs only when the ones before it found nothing, so an own-code match is
        // never tried after a trade link hit.
        var byCode = byTrade == null ? MatchByOwnCode(products, line.Code, line.Name) : null;
        // The alias lookup runs only when the first two lookups failed. Its product id (Item1)
        // goes to MatchProductEx as a hint, or 0 when there is no alias.
        var aliasHit = byTrade == null && byCode == null ? _db.FindAlias(partnerId, line.Name) : null;
        // A link or code hit fixes the ratio at 1.0. The matchBy label then becomes the link's own
        // text, "code", "fuzzy:" plus a whole percent (ratio 0.873 → "fuzzy:87"), or "alias:" plus
        // the alias date and "p" or "g" from its flag. It is empty when nothing matched.
        var (product, how, ratio) = byTrade != null ? (byTrade.Value.Item1, "link", 1.0)
            : (byCode != null ? (byCode, "code", 1.0)
            : MatchProductEx(products, line.Name, line.Spec, line.Unit, aliasHit?.Item1 ?? 0));
        // ↑ 3순위: 이 공급처의 기억한 연결(별칭)
        string matchBy = product == null ? "" : how == "link"
            ? byTrade!.Value.Item2
            : how == "alias"
                ? (aliasHit == null ? "alias" : $"alias:{aliasHit.Value.Item2:yyyy-MM-dd}:{(aliasHit.Value.Item3 ? "p" : "g")}")
                : how == "fuzzy" ? $"fuzzy:{ratio * 100:0}" : how;
        // The No cell is 1-based from the new row's index; RenumberItems corrects it later when
        // rows move.
        int idx = _items.Rows.Add();
        var r = _items.Rows[idx];
        r.Cells["No"].Value = idx + 1;
        // ProductId 0 marks an unmatched row. Code and Name then fall back to the scanned text,
        // while Raw always keeps the scanned name.
        r.Cells["ProductId"].Value = product?.Id ?? 0L;
        r.Cells["Raw"].Value = line.Name;
        r.Cells["Barcode"].Value = line.Barcode;
        r.Cells["Code"].Value = product?.Code ?? line.Code;
        r.Cells["Name"].Value = product?.Name ?? line.Name;
        r.Cells["Shipper"].Value = line.Shipper;
        r.Cells["Spec"].Value = (line.Spec ?? "").Trim();
        r.Cells["Grade"].Value = (line.Grade ?? "").Trim();
        // Runs only for matched rows, after the scanned Spec and Grade have been written.
        if (product != null)
            ApplyProductSpec(r, product.Spec);
        r.Cells["Origin"].Value = line.Origin.Trim();
        (decimal qty, string unit) = MeatScan.LineQuantity(line);
        // Qty and Unit come from MeatScan.LineQuantity rather than straight from the line's own
        // fields.
        r.Cells["Unit"].Value = (unit ?? "").Trim();
        r.Cells["Qty"].Value = qty;
        r.Cells["UnitPrice"].Value = line.UnitPrice;
        // A scanned Amount of 0 is replaced by line.Quantity × UnitPrice (3 × 1,200 = 3,600). This
        // uses the raw line quantity, not the Qty cell.
        r.Cells["Amount"].Value = line.Amount != 0 ? line.Amount : line.Quantity * line.UnitPrice;
        // Commission cells start empty or at zero, so a new row carries no commission.
        r.Cells["Commission"].Value = "";
        r.Cells[EffectiveCostColumn].Value = null;
        r.Cells["CommissionVendorId"].Value = 0;
        r.Cells["CommissionRate"].Value = 0;
        r.Cells["CommissionAmount"].Value = 0;
        r.Cells["Memo"].Value = line.Memo;
        // A confidence of 0 or less is left blank rather than shown as a number.
        r.Cells["Confidence"].Value = line.Confidence > 0 ? line.Confidence : null;
        r.Cells["MatchBy"].Value = matchBy;
        r.Cells["ScanId"].Value = scanId;
        // Box, page and scan id are stored together in one cell so the row can be traced back to
        // its place in the scan.
        r.Cells["Box"].Value = ScanChecks.EncodeBox(line.Box, line.Page, scanId);
        r.Cells[SrcPageColumn].Value = line.Page > 0 ? line.Page : null;
        r.Cells[DocVatColumn].Value = DocVatCell(line);
        r.Cells[TradeSrcColumn].Value = TradeSrcCell(line);
        FillMeatCells(r, line, product?.Id ?? 0L);
        // With fold set, a positive LineTotal replaces the scanned amount. A null or non-positive
        // LineTotal leaves the row as it is.
        if (fold)
        {
            decimal? lt = line.LineTotal;
            if (lt != null)
            {
                decimal supplySum = lt.Value;
                if (supplySum > 0)
                {
                    r.Cells["Amount"].Value = supplySum;
                    // The unit price is worked back from the Qty cell and the new total, and the
                    // document VAT cell is rebuilt from that same total.
                    r.Cells["UnitPrice"].Value = PurchaseMath.UnitFromAmount(UiHelpers.DecimalFrom(r.Cells["Qty"].Value), supplySum);
                    r.Cells[DocVatColumn].Value = FoldVatCell(line, supplySum);
                }
            }
        }
        // Only barcodes of 8 or more characters after trimming trigger barcode resolution and the
        // match guard.
        if (line.Barcode.Trim().Length >= 8)
        {
            ResolveTextRow(idx);
            GuardBarcodeMatch(r, line);
        }
        // Pack data and colouring come last so they see the final amount, price and product.
        ApplyPackToRow(r, line, partnerId);
        RecolorRow(r);
        return r;
    }

    /// <summary>최근 단가 패널에서 고른 단가 → 현재 행에 반영(금액 = 수량×단가).</summary>
    private void ApplyRecentPriceToCurrentRow(decimal price)
    {
        var r = _items.CurrentRow;
        // Does nothing without a current row or when the current row is the new row.
        if (r == null || r.IsNewRow)
            return;
        r.Cells["UnitPrice"].Value = price;
        // Quantity 2.5 at a price of 4,000 gives an amount of 10,000.
        r.Cells["Amount"].Value = UiHelpers.DecimalFrom(r.Cells["Qty"].Value) * price;
        MarkHuman(r, "UnitPrice"); // 사용자가 고른 단가
        // Commission and colour are refreshed before UpdateTotal, so the total reads the updated
        // amounts.
        RefreshCommissionRow(r);
        RecolorRow(r);
        UpdateTotal();
    }

    /// <summary>현재 행의 품목명을 최근 단가 패널의 품목 필터로 보낸다.</summary>
    private void SyncRecentPanelToCurrentRow()
    {
        // Skipped while the grid is loading, so bulk loading does not keep refiltering the panel.
        if (_loadingGrid)
            return;
        // With no current row, a null name is sent to the filter.
        try { _recent?.RequestItemFilter(Convert.ToString(_items.CurrentRow?.Cells["Name"].Value)); }
        catch (InvalidOperationException) { } // 재계산 중 행이 사라진 찰나
    }

    /// <summary>ERP식 무한 그리드 — 현재 칸이 끝에서 두 줄 안에 있고 마지막 줄에 품목명이 있으면
    /// 빈 줄 하나를 덧붙인다(500줄 미만일 때만).</summary>
    private void EnsureTrailingBlankRows()
    {
        // 지정 인덱스 줄에 품목명이 있는지(범위 밖 = false).
        bool HasItemName(int r) =>
            r >= 0 && r < _items.Rows.Count
                   && !string.IsNullOrWhiteSpace(Convert.ToString(_items.Rows[r].Cells["Name"].Value));

        // No rows are added while the grid is loading.
        if (_loadingGrid)
            return;
        int current = _items.CurrentCell?.RowIndex ?? -1;
        // The current cell must be in one of the last two rows: with 10 rows, index 8 or 9
        // qualifies and index 7 does not. Without a current cell, or once there are 500 rows,
        // nothing is added.
        if (current < 0 || current < _items.Rows.Count - 2 || _items.Rows.Count >= 500)
            return;
        // 맨 끝 줄에 품목명이 있으면 = 빈 줄이 남지 않았다 — 한 줄 덧붙인다
        if (HasItemName(_items.Rows.Count - 1))
            AddOneBlankRow();
    }

    // ───────────── 합계 ─────────────

    private void UpdateTotal()
    {
        // 합계 = 품목 + 부가세 + 공병보증금(취소 행 제외)
        decimal sum = 0m;       // 품목(부가세·보증금 줄 제외)
        decimal vatSum = 0m;    // 부가세
        decimal depositSum = 0m; // 공병보증금
        decimal totalG = 0m;    // 전체(취소 제외)
        // Rows tagged true and the new row add nothing to any of the sums.
        foreach (DataGridViewRow r in _items.Rows)
        {
            if (r.IsNewRow || r.Tag is true)
                continue;
            var a = UiHelpers.DecimalFrom(r.Cells["Amount"].Value);
            totalG += a;
            var nm = Str(r, "Name");
            // Charge rows are found by exact name, the same names AddChargeRows writes.
            if (nm == "부가세")
                vatSum += a;
            else if (nm == "공병보증금")
                depositSum += a;
            else
                sum += a;
        }
        // 합계 검산 — 영수증에서 읽은 공급가·합계와 대조한다.
        _lastTotalVerdict = null;
        // The verdict is cleared first so that it never outlives its scan. A new one is made only
        // when a scan is loaded and a printed grand or supply total was read.
        if (_current != null && (_scanGrand > 0 || _scanSupply > 0))
        {
            // Item amounts and charge amounts are passed separately for comparison with the supply
            // and grand totals.
            var v = ScanChecks.CompareTotals(sum, vatSum + depositSum, _scanSupply, _scanGrand);
            _lastTotalVerdict = v;
            var parts = new List<string> { $"품목 {UiHelpers.Money(sum)}" };
            if (vatSum != 0) parts.Add($"부가세 {UiHelpers.Money(vatSum)}");
            if (depositSum != 0) parts.Add($"보증금 {UiHelpers.Money(depositSum)}");
            string verdict = string.Join(" · ", parts) + " · 합계 " + UiHelpers.Money(totalG) + "원";
            // A negative Diff reads as "less" than the receipt, anything else as "more": -500
            // shows 500 won less.
            string tail = v.Match ? "  ✔ 영수증 합계와 같음"
                                  : $"  ⚠ 영수증 합계보다 {UiHelpers.Money(Math.Abs(v.Diff))}원 {(v.Diff < 0 ? "적음" : "많음")}";
            // Passes a long text and a shorter one that starts from the total, with a colour
            // chosen by the match.
            SetTotalText(verdict + tail, "합계 " + UiHelpers.Money(totalG) + "원" + tail,
                v.Match ? UiTheme.Success : MathErrorText);
        }
        else
        {
            // 스캔합계 = 현재 스캔과 합친 스캔들의 합계
            decimal grandTotal = (_current?.TotalAmount ?? 0m) + _merged.Sum(m => m.TotalAmount);
            // The difference counts item rows only, without charges.
            decimal diff = grandTotal - sum;
            // Differences of up to 1 won are tolerated: a scan total of 10,000 against items of
            // 9,999 shows the normal total, while 9,998 warns.
            if (grandTotal > 0 && Math.Abs(diff) > 1m)
            {
                string msg = $"품목합계 {UiHelpers.Money(sum)}원   " +
                             $"⚠ 스캔합계와 {UiHelpers.Money(Math.Abs(diff))}원 차이";
                SetTotalText(msg, msg, MathErrorText);
            }
            else
            {
                string msg = "합계(취소 제외): " + UiHelpers.Money(totalG) + "원";
                SetTotalText(msg, msg, Color.FromArgb(30, 64, 175));
            }
        }
        // The strip is redrawn on every total update, so it always sees the verdict set above.
        UpdateLegendMode();
        UpdateReviewStrip();
    }

    // ───────────── 확인할 것 스트립 ─────────────

    private List<Issue> CollectIssues()
    {
        var issues = new List<Issue>();
        // Every row is passed in, the new row included; RowIssues decides which rows produce
        // issues.
        foreach (DataGridViewRow row in _items.Rows)
            issues.AddRange(RowIssues(row));
        return issues;
    }

    private (string Title, string ShortText, Action? Go) TotalGroup()
    {
        // Shows the size of the difference without its sign, or 0 when there is no verdict.
        string diff = UiHelpers.Money(Math.Abs(_lastTotalVerdict?.Diff ?? 0m));
        return ($"영수증 합계와 {diff}원 차이", $"합계 {diff}원 차이",
            () =>
            {
                // 마지막 품목 행의 금액 칸으로 이동
                var last = _items.Rows.Cast<DataGridViewRow>().LastOrDefault(r =>
                    !r.IsNewRow && r.Tag is not true && Str(r, "Name").Length > 0);
                if (last != null)
                    SetCurrentCell(last, "Amount");
            });
    }

    /// <summary>스트립에 들어가는 라벨 한 개.</summary>
    private static Label StripLabel(string text, Color fore, Font font) => new StandardIconLabel
    {
        Text = text, AutoSize = true, ForeColor = fore, Font = font,
        Margin = new Padding(0, 0, 2, 0), Padding = new Padding(0, 1, 0, 0),
    };

    private void GoToIssue(bool forward)
    {
        // 사진만 보이면 표도 함께 보이게 한다
        if (_scanView == ScanView.Photo)
            SetScanView(ScanView.Both);
        // The cell being edited is committed first so the issues reflect what was typed.
        if (_items.IsCurrentCellInEditMode) _items.EndEdit();
        _issues = CollectIssues(); // 순서 없이 등장순 — 아래에서 화면순으로 정렬
        // Issues on removed rows or missing columns are dropped, duplicate cells are merged, and
        // the rest are sorted by row and then by column display order.
        var starts = _issues
            .Where(i => i.Row.Index >= 0 && _items.Columns.Contains(i.Column))
            .Select(i => (Row: i.Row.Index, Col: _items.Columns[i.Column].DisplayIndex, Column: i.Column))
            .Distinct()
            .OrderBy(x => x.Row).ThenBy(x => x.Col)
            .ToList();
        if (starts.Count == 0)
        {
            ShowStatus("✔ 확인할 것이 없습니다 — 저장(F5)하셔도 됩니다", UiTheme.Success);
            return;
        }
        // 순서 키는 (행, 열 표시순서) — 현재 칸 다음/이전 항목으로, 끝에 닿으면 반대쪽 끝으로 돌아간다.
        var cur = _items.CurrentCell;
        var key = (Row: cur?.RowIndex ?? -1,
            Col: cur == null ? -1 : _items.Columns[cur.ColumnIndex].DisplayIndex);
        // At the end of the list the search wraps around: with issues on rows 2 and 5, moving
        // forward from row 5 goes back to row 2. With no current cell the key is (-1, -1), so
        // moving forward picks the first issue.
        var target = forward
            ? starts.FirstOrDefault(x => x.Row > key.Row || (x.Row == key.Row && x.Col > key.Col), starts[0])
            : starts.LastOrDefault(x => x.Row < key.Row || (x.Row == key.Row && x.Col < key.Col), starts[^1]);
        SetCurrentCell(_items.Rows[target.Row], target.Column);
        _items.Focus(); // 다음 항목으로 바로 수정할 수 있게
    }
}
