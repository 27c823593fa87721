/*
 * Supports the optional sale-price column on the purchase-entry grid. It adds the column,
 * normalises edited values and reads them back. It also asks for a margin in a dialog that
 * remembers its choices, and writes marked-up prices into the selected rows. SaveAfterPurchase
 * runs after a slip is saved: it stores the column's prices with the slip and pushes changed
 * prices to the products. LoadInto puts the stored prices back into a loaded grid by position.
 * SendToPromotion collects the selected products and their prices for the promotion dialog.
 */
using System.Runtime.Versioning;

namespace JalvaTec;

// 상단바장부 매입 모드 전용 "판매단가" 열 + 판매단가 마진 기능.
//
// 여러 줄 선택 상자의 [판매단가 일괄 적용]은 여기서 처리한다.
internal static class PurchaseSalePrice
{
    /// <summary>
    /// Other code finds the column by this name in Value, ApplyMargin, LoadInto and the edit
    /// handler.
    /// </summary>
    internal const string ColumnName = "SalePrice";

    // 마진 대화상자가 기억하는 내용
    internal const string MarginModeKey = "purchase_entry.margin_mode";
    /// <summary>
    /// Only the won amount uses this key; the percent value and the rounding unit are stored under
    /// the purchase_slip keys.
    /// </summary>
    internal const string MarginWonKey = "purchase_entry.margin_won";

    // 숫자 열: 우측 정렬·소수 둘째 자리까지 표시.
    internal static void AddColumn(DataGridView grid, bool visible)
    {
        // "#,0.##" shows 12345.5 as "12,345.5".
        grid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = ColumnName,
            HeaderText = "판매단가",
            Visible = visible,
            Width = 76,
            ToolTipText = "이 품목을 팔 값입니다. 저장하면 품목의 판매가도 이 값으로 바뀝니다.\n" +
                          "여러 줄을 선택하고 오른쪽 클릭 [판매단가 일괄 적용]으로 마진을 한 번에 넣을 수 있습니다.",
            DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight, Format = "#,0.##", Font = UiHelpers.HeaderFont },
        });

        // A hidden column gets no edit handler, so its values are not normalised.
        if (!visible)
        {
            return;
        }

        // 0 이하이거나 비우면 미적용(null).
        grid.CellEndEdit += (_, e) =>
        {
            if (e.RowIndex < 0 || e.ColumnIndex < 0 || grid.Columns[e.ColumnIndex].Name != ColumnName)
            {
                return;
            }

            var cell = grid.Rows[e.RowIndex].Cells[ColumnName];
            var under = UiHelpers.DecimalFrom(cell.Value);
            // The cell then holds a positive decimal or null, not the typed text.
            cell.Value = under > 0 ? under : null;
        };
    }

    // 열이 없거나 값이 0 이하이면 null(미적용).
    internal static decimal? Value(DataGridViewRow row)
    {
        // A row that is not in a grid has a null DataGridView, so the comparison is false and the
        // result is null.
        var under = row.DataGridView?.Columns.Contains(ColumnName) == true
            ? UiHelpers.DecimalFrom(row.Cells[ColumnName].Value)
            : 0;

        return under > 0 ? under : null;
    }

    // 원가+금액을 단위로 올림
    internal static decimal? MarkupWon(decimal unitCost, decimal won, int roundTo)
    {
        // A zero or negative cost gives null, which ApplyMargin skips.
        if (unitCost <= 0)
        {
            return null;
        }

        // A rounding unit below 1 is treated as 1, which means no rounding.
        var under = Math.Max(1, roundTo);

        // Example: cost 12,340, amount 1,000, unit 100 gives 13,340 / 100 = 133.4, ceiling 134, so
        // 13,400. A negative amount counts as 0.
        return Math.Ceiling((unitCost + Math.Max(0, won)) / under) * under;
    }

    // percent=true: PurchaseSlip.Markup / false: unitCost+value — 둘 다 roundTo로 올림
    // (값이 나오지 않는 품목은 건너뜀)
    internal static int ApplyMargin(
        DataGridView grid,
        IReadOnlyList<DataGridViewRow> rows,
        bool percent,
        decimal value,
        int roundTo,
        Func<DataGridViewRow, decimal> cost)
    {
        // Counts the rows actually written; this count is the return value.
        var count = 0;

        foreach (var row in rows)
        {
            var unit = cost(row);
            var price = percent ? PurchaseSlip.Markup(unit, value, roundTo) : MarkupWon(unit, value, roundTo);

            // Skips both null and non-positive results, so those rows keep their current value.
            if (price is not > 0)
            {
                continue;
            }

            // A positive result overwrites whatever the cell held.
            row.Cells[ColumnName].Value = price.Value;
            count++;
        }

        if (count > 0)
        {
            // The column is revealed only when at least one row got a price.
            GridLayoutKit.RevealColumn(grid, ColumnName);
        }

        return count;
    }

    // 마진 방식·값·올림 단위를 묻는다. 고른 값은 설정에 저장한다.
    internal static (bool ByPercent, decimal Value, int Round)? AskMargin(
        IWin32Window owner, AppDb db, int rowCount)
    {
        // Any stored mode other than "won", including a missing setting, starts in percent mode.
        var byPct = db.GetSetting(MarginModeKey, "pct") != "won";
        using var form = new Form
        {
            Text = $"판매단가 일괄 적용 — {rowCount}행",
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MinimizeBox = false,
            MaximizeBox = false,
            StartPosition = FormStartPosition.CenterParent,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Font = UiHelpers.BaseFont,
            ShowIcon = false,
        };

        var rbPct = new RadioButton { Text = "마진율", AutoSize = true, Checked = byPct };
        // Parsed with the invariant culture and clamped to 0–90; an unparsable setting falls back
        // to 30.
        var numPct = new NumericUpDown
        {
            Minimum = 0,
            Maximum = 90,
            Width = 70,
            TextAlign = HorizontalAlignment.Right,
            Value = decimal.TryParse(db.GetSetting("purchase_slip.markup", "30"),
                System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var p)
                ? Math.Clamp(p, 0, 90) : 30,
        };

        var rbWon = new RadioButton { Text = "마진 금액", AutoSize = true, Checked = !byPct };
        // Clamped to 0–9,999,999; an unparsable setting falls back to 1000.
        var numWon = new NumericUpDown
        {
            Minimum = 0,
            Maximum = 9999999,
            Increment = 100,
            ThousandsSeparator = true,
            Width = 100,
            TextAlign = HorizontalAlignment.Right,
            Value = decimal.TryParse(db.GetSetting(MarginWonKey, "1000"),
                System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var w)
                ? Math.Clamp(w, 0, 9999999) : 1000,
        };

        // Item positions match Units, so SelectedIndex maps straight back to a unit.
        var cbRound = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 100 };
        foreach (var unit in Units)
        {
            cbRound.Items.Add(unit == 1 ? "올림 안 함" : $"{unit:N0}원 올림");
        }

        var round = int.TryParse(db.GetSetting("purchase_slip.round", "100"), out var r) ? r : 100;
        // A stored unit that is not in Units gives IndexOf -1, which becomes index 0; for example,
        // 250 turns into "no rounding".
        cbRound.SelectedIndex = Math.Max(0, Array.IndexOf(Units, round));

        // Controls fill the three columns row by row: the percent row, the amount row, then the
        // unit label, the combo and a cost note.
        var grid = new TableLayoutPanel { ColumnCount = 3, AutoSize = true, Padding = new Padding(12) };
        grid.Controls.Add(rbPct);
        grid.Controls.Add(numPct);
        grid.Controls.Add(MakeLabel("%  판매가 = 원가 ÷ (1 − %)"));
        grid.Controls.Add(rbWon);
        grid.Controls.Add(numWon);
        grid.Controls.Add(MakeLabel("원  판매가 = 원가 + 금액"));
        grid.Controls.Add(MakeLabel("단위"));
        grid.Controls.Add(cbRound);
        grid.Controls.Add(MakeLabel("원가 = 상장수수료를 더한 실매입단가", UiTheme.TextMuted));

        // 값 칸에 들어가면 그 칸의 방식을 고른다.
        numPct.Enter += (_, _) => rbPct.Checked = true;
        numWon.Enter += (_, _) => rbWon.Checked = true;

        var ok = UiHelpers.PrimaryButton("적용");
        var cancel = UiHelpers.OutlineButton("닫기");
        ok.DialogResult = DialogResult.OK;
        cancel.DialogResult = DialogResult.Cancel;

        var buttons = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.RightToLeft,
            AutoSize = true,
            Dock = DockStyle.Fill,
            Padding = new Padding(8),
        };
        // With RightToLeft flow the apply button sits rightmost.
        buttons.Controls.AddRange([ok, cancel]);

        var layout = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Dock = DockStyle.Fill };
        layout.Controls.Add(grid);
        layout.Controls.Add(buttons);
        form.Controls.Add(layout);
        form.AcceptButton = ok;
        form.CancelButton = cancel;

        // On cancel nothing is saved and null is returned.
        if (form.ShowDialog(owner) != DialogResult.OK)
        {
            return null;
        }

        // Max guards against an index of -1.
        var round2 = Units[Math.Max(0, cbRound.SelectedIndex)];
        var value = rbPct.Checked ? numPct.Value : numWon.Value;

        db.SaveSetting(MarginModeKey, rbPct.Checked ? "pct" : "won");
        // Only the active mode's value is saved; the other mode keeps its stored value.
        db.SaveSetting(rbPct.Checked ? "purchase_slip.markup" : MarginWonKey, value.ToString(System.Globalization.CultureInfo.InvariantCulture));
        db.SaveSetting("purchase_slip.round", round2.ToString(System.Globalization.CultureInfo.InvariantCulture));

        return (rbPct.Checked, value, round2);
    }

    // 선택한 품목 행을 행사로 넘긴다(품목당 한 번). 판매단가 칸 값이 없으면 품목의 판매가를 쓴다.
    internal static void SendToPromotion(IWin32Window owner, AppDb db, IEnumerable<DataGridViewRow> rows)
    {
        var items = new List<(long Id, string Name, decimal SalePrice)>();

        foreach (var row in rows)
        {
            // Rows without a positive product id (unsaved items) are skipped, and for a repeated
            // product the first selected row wins.
            var id = Convert.ToInt64(UiHelpers.DecimalFrom(row.Cells["ProductId"].Value));

            if (id <= 0 || items.Any(i => i.Id == id))
            {
                continue;
            }

            // The price comes from this row's column if it is positive, otherwise from the
            // product's default sale price, otherwise 0.
            items.Add((
                id,
                (Convert.ToString(row.Cells["Name"].Value) ?? "").Trim(),
                Value(row) ?? db.GetProduct(id)?.DefaultSalePrice ?? 0));
        }

        // When nothing qualifies, a message is shown and the promotion dialog does not open.
        if (items.Count == 0)
        {
            MessageBox.Show(owner, "품목이 등록된 행을 선택하세요. 새 품목은 먼저 저장해야 합니다.", "행사로 넘기기");
            return;
        }

        PromotionFromPurchaseDialog.Ask(owner, db, items);
    }

    // 전표 저장이 끝난 곳에서 호출한다. 판매단가를 전표에 저장하고, 품목의 판매가와
    // 다른 값은 품목에 반영한다. 반영한 품목 수를 돌려준다.
    internal static int SaveAfterPurchase(
        AppDb db,
        long txId,
        IReadOnlyList<TransactionLine> lines,
        IReadOnlyList<decimal?> prices,
        string partnerName,
        Control? toastOwner)
    {
        // A non-positive slip id means nothing is stored and 0 is returned.
        if (txId <= 0)
        {
            return 0;
        }

        try
        {
            // Also saves when the slip already had stored prices, so clearing every price on an
            // edited slip still overwrites the old ones.
            if (prices.Any(x => x is > 0) || PurchaseSlip.LoadPrices(db, txId).Count > 0)
            {
                PurchaseSlip.SavePrices(db, txId, prices);
            }

            var changes = new List<PriceCenter.Change>();

            // Lines and prices are paired by index; the loop stops at the shorter list.
            for (var i = 0; i < lines.Count && i < prices.Count; i++)
            {
                var price = prices[i];
                var productId = lines[i].ProductId;

                // Only the first positive price per product counts; later lines for the same
                // product are ignored.
                if (price is not > 0 || productId <= 0 || changes.Any(c => c.ProductId == productId))
                {
                    continue;
                }

                var current = db.GetProduct(productId)?.DefaultSalePrice ?? 0;

                // Products whose sale price already equals the new price are left out of the
                // batch.
                if (current != price.Value)
                {
                    changes.Add(new PriceCenter.Change(productId, 0, current, price.Value));
                }
            }

            // Returns the count reported by the batch update, tagged with the purchase-slip source
            // and the partner name.
            return changes.Count == 0 ? 0 : db.ApplyPriceChangesBatch(changes, "매입 전표", partnerName);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or Microsoft.Data.Sqlite.SqliteException)
        {
            // Only these three exception types are caught: a toast is shown when an owner is given
            // and 0 is returned. Any other exception propagates.
            if (toastOwner != null)
            {
                UiHelpers.ShowToast(toastOwner, "판매단가를 품목에 저장하지 못했습니다: " + ex.Message, UiHelpers.PurchaseColor, 8000);
            }

            return 0;
        }
    }

    internal static void LoadInto(AppDb db, long txId, DataGridView grid)
    {
        // Does nothing for an unsaved slip or when the grid has no sale-price column.
        if (txId <= 0 || !grid.Columns.Contains(ColumnName))
        {
            return;
        }

        var prices = PurchaseSlip.LoadPrices(db, txId);

        if (prices.Count == 0)
        {
            return;
        }

        var index = 0;

        // Stored prices are matched by position to rows with a non-blank Name; blank rows use up
        // no price, and extra prices past the last row are ignored.
        foreach (DataGridViewRow row in grid.Rows)
        {
            if (row.IsNewRow || string.IsNullOrWhiteSpace(Convert.ToString(row.Cells["Name"].Value)))
            {
                continue;
            }

            // Null or non-positive stored entries leave the cell unchanged but still advance the
            // position.
            if (index < prices.Count && prices[index] is > 0)
            {
                row.Cells[ColumnName].Value = prices[index];
            }

            index++;
        }
    }

    /// <summary>
    /// Rounding units offered in the dialog; 1 means no rounding.
    /// </summary>
    private static readonly int[] Units = [1, 10, 100, 500, 1000];

    /// <summary>
    /// The top margin lines the label up with the inputs in the same row; the colour defaults to
    /// the primary text colour.
    /// </summary>
    internal static Label MakeLabel(string s, Color? c = null) => new()
    {
        Text = s,
        AutoSize = true,
        Margin = new Padding(0, 6, 0, 0),
        ForeColor = c ?? UiTheme.TextPrimary,
    };
}
