/*
 * Builds a read-only modal window for one product, with four tabs: basic info with a summary card,
 * purchase lines, sale lines, and a log of changes to the product's fields. Create queries AppDb
 * once for change logs and once for price history. It hands the same price rows to the info page
 * and to both price pages, and each page filters them by TransactionKind itself. Show wraps Create
 * so the form is disposed after it closes, while a caller of Create owns the returned form.
 * AverageText and EffectiveCostText are the shared formatters behind the summary card, the grids
 * and the footers.
 */
using System.Drawing;
using System.Windows.Forms;

namespace JalvaTec;

internal static class ProductHistoryDialog
{
    public static void Show(IWin32Window? owner, AppDb db, Product product)
    {
        // The using declaration disposes the form and its child controls once the blocking
        // ShowDialog call returns.
        using var dialog = Create(db, product);
        dialog.ShowDialog(owner);
    }

    internal static Form Create(AppDb db, Product product)
    {
        // The 500 is forwarded to AppDb with each query, and every tab, total and average below is
        // computed only from the rows these two calls return.
        var logRows = db.GetProductChangeLogs(product.Id, 500);
        var priceRows = db.GetProductPriceHistory(product, 500);
        var dialog = new FitDialogForm
        {
            Text = "품목 상세 — " + product.Name,
            StartPosition = FormStartPosition.CenterParent,
            ClientSize = new Size(1060, 620),
            MinimumSize = new Size(820, 460),
            Font = UiHelpers.BaseFont,
            ShowIcon = false
        };
        var tabs = UiHelpers.Tabs();
        // The same priceRows list feeds three pages, and each page filters it for itself rather
        // than sharing a pre-split copy.
        tabs.TabPages.Add(CreateInfoPage(product, priceRows));
        tabs.TabPages.Add(CreatePricePage(product, priceRows, TransactionKind.Purchase));
        tabs.TabPages.Add(CreatePricePage(product, priceRows, TransactionKind.Sale));
        tabs.TabPages.Add(CreateChangePage(logRows));
        dialog.Controls.Add(tabs);
        return dialog;
    }

    /// <summary>
    /// Gives the weighted average unit price, total amount ÷ total quantity rounded by Math.Round.
    /// For example, quantities 2 and 3 with amounts 10000 and 16000 give 26000 ÷ 5 = 5200. A
    /// commission total of 500 appends (26000 + 500) ÷ 5 = 5300 as the "수수료 포함" part. When total
    /// quantity is zero or less, including an empty list, the text shows 0 and the commission part
    /// is skipped.
    /// </summary>
    internal static string AverageText(IReadOnlyList<ProductPriceHistoryRow> rows)
    {
        var quantityTotal = rows.Sum(r => r.Quantity);
        var amountTotal = rows.Sum(r => r.Amount);
        var commissionTotal = rows.Sum(r => r.CommissionAmount);
        var text = UiHelpers.Money(Math.Round(quantityTotal > 0 ? amountTotal / quantityTotal : 0)) + "원";
        if (commissionTotal != 0 && quantityTotal > 0)
        {
            text += $" (수수료 포함 {UiHelpers.Money(Math.Round((amountTotal + commissionTotal) / quantityTotal))}원)";
        }
        return text;
    }

    /// <summary>
    /// Rows without commission show "-". Other rows go to PurchaseMath.EffectiveUnitCost with 0 as
    /// its fourth argument, and the purchase grid's tooltip describes this as unit price plus
    /// commission ÷ quantity.
    /// </summary>
    internal static string EffectiveCostText(ProductPriceHistoryRow row)
    {
        return row.CommissionAmount == 0
            ? "-"
            : UiHelpers.Money(PurchaseMath.EffectiveUnitCost(row.UnitPrice, row.Quantity, row.CommissionAmount, 0));
    }

    /// <summary>
    /// Splits the page 46/54 between the product master card on the left and the purchase/sale
    /// summary card on the right.
    /// </summary>
    private static TabPage CreateInfoPage(Product product, IReadOnlyList<ProductPriceHistoryRow> rows)
    {
        var page = new TabPage("기본정보") { BackColor = UiTheme.PanelBg };
        var grid = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(16) };
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 46));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 54));
        grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));

        var info = FieldTable("📋 품목 정보");
        // Blank text fields show "-". .Length is read directly, so these product strings must not
        // be null.
        AddField(info, "품목코드", product.Code.Length == 0 ? "-" : product.Code);
        AddField(info, "품목명", product.Name, bold: true);
        AddField(info, "분류", product.Category.Length == 0 ? "-" : product.Category);
        AddField(info, "품목그룹", product.StandardName.Length == 0 ? "-" : product.StandardName);
        AddField(info, "규격 / 단위", (product.Spec.Length == 0 ? "-" : product.Spec) + " / " + (product.Unit.Length == 0 ? "-" : product.Unit));
        AddField(info, "등급 / 원산지", (product.Grade.Length == 0 ? "-" : product.Grade) + " / " + (product.Origin.Length == 0 ? "-" : product.Origin));
        AddField(info, "과세 구분", product.IsTaxable ? "과세" : "비과세(면세)");
        AddField(info, "기본 매입가", UiHelpers.Money(product.DefaultPurchasePrice) + "원");
        AddField(info, "기본 매출가", UiHelpers.Money(product.DefaultSalePrice) + "원");
        AddField(info, "사용 여부", product.IsActive ? "사용 중" : "사용 안 함", color: product.IsActive ? UiTheme.Success : UiTheme.Danger);

        var summary = FieldTable("📊 실적 요약 (전체 기간)");
        // Each call receives its own filtered list, so the counts and totals never mix purchases
        // with sales.
        AddSummary(summary, "매입", rows.Where(r => r.Kind == TransactionKind.Purchase).ToList(), UiTheme.TitleColor);
        AddSummary(summary, "매출", rows.Where(r => r.Kind == TransactionKind.Sale).ToList(), UiTheme.Danger);

        grid.Controls.Add(Card(info), 0, 0);
        grid.Controls.Add(Card(summary), 1, 0);
        page.Controls.Add(grid);
        var note = new StandardIconLabel
        {
            Dock = DockStyle.Bottom,
            Height = 30,
            Padding = new Padding(16, 6, 0, 0),
            ForeColor = UiTheme.TextMuted,
            BackColor = UiTheme.PanelBg,
            Text = "이 창은 조회 전용입니다. 품목 정보 수정은 [2-01 품목관리]에서 하세요."
        };
        // The note is added after the Fill grid. WinForms docks later-added controls first, so the
        // note takes the bottom strip and the grid fills what remains.
        page.Controls.Add(note);
        return page;
    }

    /// <summary>
    /// The heading sits in row 0 across both columns. RowCount = 1 marks the next free row for
    /// AddField.
    /// </summary>
    private static TableLayoutPanel FieldTable(string title)
    {
        var table = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 2,
            Padding = new Padding(12, 8, 12, 10)
        };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        var heading = new StandardIconLabel
        {
            Text = title,
            AutoSize = true,
            Font = new Font("맑은 고딕", 11F, FontStyle.Bold),
            ForeColor = UiTheme.TextStrong,
            Margin = new Padding(0, 0, 0, 8)
        };
        table.Controls.Add(heading, 0, 0);
        table.SetColumnSpan(heading, 2);
        table.RowCount = 1;
        return table;
    }

    private static void AddField(TableLayoutPanel table, string label, string value, bool bold = false, Color? color = null)
    {
        // The post-increment uses the current RowCount as this field's row and grows the table by
        // one, so fields stack in call order. After FieldTable, the first AddField writes row 1
        // and leaves RowCount at 2.
        var row = table.RowCount++;
        table.Controls.Add(new StandardIconLabel
        {
            Text = label,
            AutoSize = true,
            ForeColor = UiTheme.TextMuted,
            Margin = new Padding(0, 5, 14, 5),
            MinimumSize = new Size(86, 0)
        }, 0, row);
        table.Controls.Add(new StandardIconLabel
        {
            Text = value,
            AutoSize = true,
            Font = bold ? new Font("맑은 고딕", 9.75F, FontStyle.Bold) : UiHelpers.BaseFont,
            ForeColor = color ?? UiTheme.TextPrimary,
            Margin = new Padding(0, 5, 0, 5)
        }, 1, row);
    }

    /// <summary>
    /// Adds four rows per kind: count, quantity/amount, average price and latest date. An empty
    /// list shows "없음" for the count and "-" for the rest.
    /// </summary>
    private static void AddSummary(TableLayoutPanel table, string label, IReadOnlyList<ProductPriceHistoryRow> rows, Color accent)
    {
        var quantity = rows.Sum(r => r.Quantity);
        var amount = rows.Sum(r => r.Amount);
        // The Count guard matters because Max throws on an empty sequence.
        var latest = rows.Count == 0 ? "-" : rows.Max(r => r.Date).ToString("yyyy-MM-dd");
        AddField(table, label + " 건수", rows.Count == 0 ? "없음" : $"{rows.Count:#,0}건", bold: true, color: accent);
        AddField(table, label + " 수량 / 금액", rows.Count == 0 ? "-" : $"{quantity:#,0.##} / {UiHelpers.Money(amount)}원");
        AddField(table, label + " 평균단가", rows.Count == 0 ? "-" : AverageText(rows));
        AddField(table, "최근 " + label + "일", latest);
    }

    private static Panel Card(Control content)
    {
        // Padding of 1 keeps the content inside the 1-pixel border drawn below.
        var card = new Panel { Dock = DockStyle.Fill, BackColor = UiTheme.Surface, Margin = new Padding(6), Padding = new Padding(1) };
        card.Paint += (_, e) =>
        {
            using var pen = new Pen(UiTheme.BorderLight);
            // Width - 1 and Height - 1 are used because DrawRectangle with a 1-pixel pen covers
            // one pixel past the given size, which would clip the right and bottom edges.
            e.Graphics.DrawRectangle(pen, 0, 0, card.Width - 1, card.Height - 1);
        };
        card.Controls.Add(content);
        return card;
    }

    /// <summary>
    /// Shows one kind's lines in a grid. Purchases get an extra EffectiveCost column between
    /// Commission and Amount, so the column list and each row's values must apply the isPurchase
    /// checks in the same order.
    /// </summary>
    private static TabPage CreatePricePage(Product product, IReadOnlyList<ProductPriceHistoryRow> allRows, TransactionKind kind)
    {
        var isPurchase = kind == TransactionKind.Purchase;
        var rows = allRows.Where(r => r.Kind == kind).ToList();
        var page = new TabPage(isPurchase ? "매입내역" : "판매내역");
        var grid = UiHelpers.Grid(isPurchase ? "ProductPurchaseHistory" : "ProductSaleHistory");
        grid.Dock = DockStyle.Fill;
        // Turning off grid-wide autosizing lets the fixed widths hold, and then only Partner is
        // set to Fill to take the leftover width.
        grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
        var columns = new List<(string Name, string Header, int Width)>
        {
            ("Date", "일자", 90),
            ("Partner", "거래처", 150),
            ("Shipper", "출하자", 80),
            ("Origin", "원산지", 75),
            ("Grade", "등급", 55),
            ("Spec", "규격", 75),
            ("Unit", "단위", 55),
            ("Qty", "수량", 72),
            ("Price", "단가", 95),
            ("Commission", "상장수수료", 95)
        };
        if (isPurchase)
        {
            columns.Add(("EffectiveCost", "실매입단가", 95));
        }
        columns.AddRange(new[] { ("Amount", "금액", 105), ("Tx", "전표", 70) });
        foreach (var (name, header, width) in columns)
        {
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = width });
        }
        grid.Columns["Partner"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        UiHelpers.RightAlign(grid, "Qty", "Price", "Commission", "EffectiveCost", "Amount");
        if (isPurchase)
        {
            grid.Columns["EffectiveCost"].DefaultCellStyle.ForeColor = UiTheme.Danger;
            grid.Columns["EffectiveCost"].ToolTipText = "실매입단가 = 단가 + 상장수수료 ÷ 수량 (보기용). 수수료가 없는 줄은 '-'입니다.";
        }
        foreach (var row in rows)
        {
            // Cells are built in the exact order of the columns above, because Rows.Add places
            // values by position.
            var values = new List<object?>
            {
                row.Date.ToString("yyyy-MM-dd"),
                row.PartnerName,
                row.Shipper,
                row.Origin,
                row.Grade,
                row.Spec,
                row.Unit,
                row.Quantity.ToString("0.####"),
                UiHelpers.Money(row.UnitPrice),
                row.CommissionAmount == 0 ? "-" : UiHelpers.Money(row.CommissionAmount)
            };
            if (isPurchase)
            {
                values.Add(EffectiveCostText(row));
            }
            values.Add(UiHelpers.Money(row.Amount));
            values.Add($"#{row.TransactionId}");
            grid.Rows.Add(values.ToArray());
        }
        // The footer shows either an empty-state message or the count, quantity and amount totals.
        // Only purchases add the weighted average, and each kind ends with the product's default
        // price for that kind.
        var quantityTotal = rows.Sum(r => r.Quantity);
        var amountTotal = rows.Sum(r => r.Amount);
        var footer = new StandardIconLabel
        {
            Dock = DockStyle.Bottom,
            Height = 30,
            Padding = new Padding(8, 6, 0, 0),
            ForeColor = UiTheme.TextSecondary,
            Text = rows.Count == 0
                ? "연결된 " + (isPurchase ? "매입" : "매출") + " 전표가 없습니다. 이후 입력되는 전표가 이곳에 누적됩니다."
                : $"총 {rows.Count}건 · 수량 {quantityTotal:#,0.##} · 금액 {UiHelpers.Money(amountTotal)}원" +
                  (isPurchase ? " · 평균단가 " + AverageText(rows) : "") +
                  $" · 기본 {(isPurchase ? "매입가" : "매출가")} {UiHelpers.Money(isPurchase ? product.DefaultPurchasePrice : product.DefaultSalePrice)}원"
        };
        page.Controls.Add(grid);
        // Added after the Fill grid so the footer is docked first at the bottom.
        page.Controls.Add(footer);
        return page;
    }

    /// <summary>
    /// One row per change-log entry, in the order AppDb returned them, with the new value tinted so
    /// it stands out from the old one.
    /// </summary>
    private static TabPage CreateChangePage(IReadOnlyList<ProductChangeLogRow> rows)
    {
        var page = new TabPage("품목 정보 변경이력");
        var grid = UiHelpers.Grid("ProductChangeLog");
        grid.Dock = DockStyle.Fill;
        grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
        foreach (var (name, header, width) in new[]
        {
            ("When", "일시", 130), ("Field", "항목", 100), ("Old", "이전 값", 170),
            ("New", "변경 값", 170), ("Source", "발생 화면", 130), ("Context", "비고", 160)
        })
        {
            grid.Columns.Add(new DataGridViewTextBoxColumn { Name = name, HeaderText = header, Width = width });
        }
        // Context is the only column that stretches, and the others keep their fixed widths.
        grid.Columns["Context"].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        grid.Columns["New"].DefaultCellStyle.ForeColor = Color.FromArgb(30, 64, 175);
        foreach (var row in rows)
        {
            grid.Rows.Add(row.ChangedAt.ToString("yyyy-MM-dd HH:mm"), row.FieldName, row.OldValue, row.NewValue, row.Source, row.Context);
        }
        var footer = new StandardIconLabel
        {
            Dock = DockStyle.Bottom,
            Height = 30,
            Padding = new Padding(8, 6, 0, 0),
            ForeColor = UiTheme.TextSecondary,
            Text = rows.Count == 0
                ? "아직 품목 정보 변경 기록이 없습니다."
                : $"총 {rows.Count}건 · 품목명·규격·기본 매입/매출가·환산기준 등의 변경을 기록합니다."
        };
        page.Controls.Add(grid);
        // Added after the grid so the footer is docked first and the grid fills the space above
        // it.
        page.Controls.Add(footer);
        return page;
    }
}
