/*
 * Provides a base for report pages made of a period picker and a grid, plus three pages built on
 * it: monthly purchase and sales totals, a partner ranking and a per-product summary. The base
 * constructor builds a toolbar with the title, the PeriodPicker and a right-aligned CSV export
 * button, puts the grid and a summary label in a group box below it, and wires Period.Changed to
 * the abstract Reload. Reload also runs when the handle is created, after subclass constructors
 * have added their columns. Each Reload clears the grid, reads records for Period.From to
 * Period.To from AppDb, adds one row per record, appends a styled total row only when there are
 * records, and writes the totals to Status.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Ui = JalvaTec.UiHelpers;

namespace JalvaTec
{
    /// <summary>
    /// 기간+표 형태의 관리·집계 화면 기본형. 상단 도구줄에 제목·기간·"엑셀 내보내기"(세무사 제출용 CSV),
    /// 중앙 표, 하단 요약 한 줄을 둔다.
    /// </summary>
    internal abstract class ReportPageBase : UserControl
    {
        protected readonly AppDb Db;
        protected readonly DataGridView Grid;
        protected readonly FlowLayoutPanel Tools;
        /// <summary>
        /// The base name passed to the CSV export for the file it writes.
        /// </summary>
        private readonly string _excelName;
        protected readonly PeriodPicker Period = new()
        {
            Dock = DockStyle.None,
            AutoSize = true,
            Margin = Padding.Empty
        };
        /// <summary>
        /// At least 26 pixels tall, or the summary font height plus 6 when that is larger.
        /// </summary>
        protected readonly Label Status = new StandardIconLabel
        {
            Dock = DockStyle.Bottom,
            Height = Math.Max(26, UiHelpers.SummaryFont.Height + 6),
            AutoEllipsis = true,
            Font = UiHelpers.SummaryFont,
            ForeColor = Color.FromArgb(30, 64, 175),
            Padding = new Padding(4, 3, 0, 0)
        };

        protected ReportPageBase(AppDb db, string title, string subtitle, string gridKey, string excelName,
            IEnumerable<string>? essential = null)
        {
            Db = db;
            _excelName = excelName;
            Grid = Ui.Grid(gridKey);
            // Column widths come from AddCol and from GridLayoutKit rather than automatic sizing;
            // the empty new-row line is also turned off.
            Grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None;
            Grid.AllowUserToAddRows = false;
            GridLayoutKit.Apply(Grid, gridKey, essential: essential);
            BackColor = Color.White;

            // Row 0 sizes to the toolbar, and row 1 takes all remaining height for the grid.
            var root = new TableLayoutPanel { Dock = DockStyle.Fill, RowCount = 2, Padding = new Padding(6) };
            root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            Controls.Add(root);

            var top = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
                                            WrapContents = true, Margin = new Padding(0, 0, 0, 4), Padding = Padding.Empty };
            top.Controls.Add(Ui.ToolbarTitle(title, subtitle));
            top.Controls.Add(Period);
            // Both handlers run on every period change, with Reload subscribed first.
            Period.Changed += Reload;
            Period.Changed += () => PetEvents.NotifyMoment(PetMoment.Calc);
            // 우측 도구: 엑셀 내보내기.
            var rightTools = new FlowLayoutPanel
            {
                Dock = DockStyle.None,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                AutoSize = true,
                AutoSizeMode = AutoSizeMode.GrowAndShrink,
                Margin = Padding.Empty,
                Padding = Padding.Empty
            };
            var tools = rightTools;
            // Exposed so subclasses can add tools to the right panel; with RightToLeft flow, each
            // control added later appears to the left of earlier ones.
            Tools = rightTools;
            var excel = Ui.ToolbarButton("📊 엑셀 내보내기");
            // Exports the grid as it is currently filled, under _excelName.
            excel.Click += (_, _) => Ui.ExportGridToCsv(this, Grid, _excelName);
            tools.Controls.Add(excel);
            tools.Margin = new Padding(12, 0, 0, 0);
            top.Controls.Add(tools);
            root.Controls.Add(top, 0, 0);

            var body = new StandardIconGroupBox { Dock = DockStyle.Fill, Text = "전표", Padding = new Padding(4), Margin = Padding.Empty };
            body.Controls.Add(Grid);
            body.Controls.Add(Status);
            root.Controls.Add(body, 0, 1);
        }

        /// <summary>핸들이 생기면 표를 채운다.</summary>
        protected override void OnHandleCreated(EventArgs e) { base.OnHandleCreated(e); Reload(); }
        /// <summary>기간이 바뀔 때 표를 다시 그린다(서브클래스에서 구현).</summary>
        protected abstract void Reload();

        /// <summary>
        /// Text column; right alignment is the default, for numbers, while name and label columns
        /// pass false.
        /// </summary>
        protected void AddCol(string name, string head, int width, bool right = true)
        {
            var col = new DataGridViewTextBoxColumn { Name = name, HeaderText = head, Width = width };
            if (right) col.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            Grid.Columns.Add(col);
        }
        protected static string Money(decimal v) => UiHelpers.Money(v);
        /// <summary>
        /// Zero shows as an empty cell; for example, 1234.5 gives "1,234.5" and 3 gives "3". The
        /// invariant culture fixes the comma and dot separators.
        /// </summary>
        protected static string Qty(decimal v) => v == 0 ? "" : v.ToString("#,##0.##", System.Globalization.CultureInfo.InvariantCulture);
        /// <summary>표 맨 아래 합계 줄(굵고 연한 배경).</summary>
        protected void StyleTotalRow(int index)
        {
            // Takes the index that Grid.Rows.Add returns for the total row.
            var row = Grid.Rows[index];
            row.DefaultCellStyle.Font = new Font("맑은 고딕", 9.5f, FontStyle.Bold);
            row.DefaultCellStyle.BackColor = Color.FromArgb(239, 246, 255);
        }
    }

    /// <summary>월별 매출·매입 요약표 — 세무사·은행에 보내는 월별 자료.</summary>
    internal sealed class PurchaseSalesSummaryPage : ReportPageBase
    {
        public PurchaseSalesSummaryPage(AppDb db)
            : base(db, "📊 매입매출 현황표", "기간을 선택하면 월별 매출·매입 합계와 차익을 보여줍니다. 세무사·은행 제출용으로 엑셀로 내보낼 수 있습니다.",
                "PurchaseSalesSummary", "매입매출현황표")
        {
            AddCol("Month", "월", 110, false);
            AddCol("Sale", "매출", 150, true);
            AddCol("SaleCount", "매출건수", 90, true);
            AddCol("Purchase", "매입", 150, true);
            AddCol("PurchaseCount", "매입건수", 90, true);
            AddCol("Net", "차익(매출-매입)", 160, true);
            // Month takes the leftover width, and the other columns keep their fixed widths.
            Grid.Columns["Month"]!.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        }

        protected override void Reload()
        {
            Grid.Rows.Clear();
            var rows = Db.GetMonthlySummary(Period.From, Period.To);
            decimal sale = 0, purchase = 0; int sCnt = 0, pCnt = 0;
            foreach (var m in rows)
            {
                // Each row's difference comes from the record's Net, and the totals sum the record
                // columns.
                Grid.Rows.Add(m.Month, Money(m.Sale), m.SaleCount.ToString("#,##0"), Money(m.Purchase), m.PurchaseCount.ToString("#,##0"), Money(m.Net));
                sale += m.Sale; purchase += m.Purchase; sCnt += m.SaleCount; pCnt += m.PurchaseCount;
            }
            if (rows.Count > 0)
            {
                // The total difference is recomputed from the summed columns: with sales 100 and
                // 80 and purchases 30 and 50, it is 180 - 130 = 50.
                var total = Grid.Rows.Add("합계", Money(sale), sCnt.ToString("#,##0"), Money(purchase), pCnt.ToString("#,##0"), Money(sale - purchase));
                StyleTotalRow(total);
            }
            // Written even when there are no rows, then showing zero amounts and 0 months.
            Status.Text = $"  기간 매출 {Money(sale)}원 · 매입 {Money(purchase)}원 · 차익 {Money(sale - purchase)}원 ({rows.Count}개월)";
        }
    }

    /// <summary>거래처 매출순위 — 어떤 거래처에 가장 많이 팔았는지 한눈에(여신 심사·거래처 정산).</summary>
    internal sealed class PartnerRankingPage : ReportPageBase
    {
        public PartnerRankingPage(AppDb db)
            : base(db, "🏆 거래처 매출순위", "기간별 거래처 매출·매입 합계를 큰 순으로 보여줍니다. 거래처 정산·여신 자료로 엑셀 내보내기 가능.",
                "PartnerRanking", "거래처별집계")
        {
            AddCol("Rank", "순위", 55, true);
            AddCol("Name", "거래처", 200, false);
            AddCol("Kind", "구분", 60, false);
            AddCol("Sale", "매출", 150, true);
            AddCol("Purchase", "매입", 150, true);
            AddCol("Count", "거래건수", 90, true);
            // Name takes the leftover width.
            Grid.Columns["Name"]!.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
        }

        protected override void Reload()
        {
            Grid.Rows.Clear();
            var rows = Db.GetPartnerSummary(Period.From, Period.To);
            decimal sale = 0, purchase = 0;
            int rank = 0;
            foreach (var r in rows)
            {
                // Rank is the 1-based position in the order GetPartnerSummary returns; this page
                // does no sorting of its own.
                rank++;
                // Only a store partner shows 매출처; every other kind shows 매입처.
                Grid.Rows.Add(rank.ToString(), r.Name, r.Kind == PartnerKind.Store ? "매출처" : "매입처", Money(r.Sale), Money(r.Purchase), r.TxCount.ToString("#,##0"));
                sale += r.Sale; purchase += r.Purchase;
            }
            if (rows.Count > 0)
            {
                // Rank, kind and count are left blank in the total row; only the amounts are
                // summed.
                var total = Grid.Rows.Add("", "합계", "", Money(sale), Money(purchase), "");
                StyleTotalRow(total);
            }
            Status.Text = $"  거래처 {rows.Count}곳 · 매출 {Money(sale)}원 · 매입 {Money(purchase)}원";
        }
    }

    /// <summary>품목별 판매량·매출 집계 — 품목을 두 번 누르면 상세가 열린다.</summary>
    internal sealed class ProductSummaryPage : ReportPageBase
    {
        public ProductSummaryPage(AppDb db)
            : base(db, "📦 품목별 집계", "기간별 품목 판매량·매출액과 매입량·매입액을 보여줍니다. 품목을 두 번 누르면 상세(기본정보·매입·판매 내역)가 열립니다.",
                "ProductSummary", "품목별집계")
        {
            AddCol("Rank", "순위", 55, true);
            AddCol("Name", "품목", 200, false);
            AddCol("Spec", "규격", 90, false);
            AddCol("SaleQty", "판매량", 90, true);
            AddCol("SaleAmount", "매출액", 150, true);
            AddCol("PurchaseQty", "매입량", 90, true);
            AddCol("PurchaseAmount", "매입액", 150, true);
            Grid.Columns["Name"]!.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            Grid.CellDoubleClick += (_, e) => OpenDetail(e.RowIndex);
        }

        /// <summary>행에 표시된 이름(과 규격)으로 품목을 찾아 상세창을 연다.</summary>
        private void OpenDetail(int rowIndex)
        {
            // A negative index is a header double-click.
            if (rowIndex < 0) return;
            var name = Convert.ToString(Grid.Rows[rowIndex].Cells["Name"].Value) ?? "";
            var spec = Convert.ToString(Grid.Rows[rowIndex].Cells["Spec"].Value) ?? "";
            // Empty names and the total row, whose Name cell holds 합계, open nothing.
            if (name.Length == 0 || name == "합계") return;
            // GetProducts results are narrowed to exact name matches. A product whose spec matches
            // the row is preferred; otherwise the first product with that name opens. For example,
            // a row "Apple" with spec "10kg" opens the first "Apple" when none has spec "10kg".
            var candidates = Db.GetProducts(name).Where(p => p.Name == name).ToList();
            var found = candidates.FirstOrDefault(p => p.Spec == spec) ?? candidates.FirstOrDefault();
            if (found is null)
            {
                // Shown when no registered product has the row's exact name.
                UiHelpers.ShowToast(this, $"'{name}'은(는) 품목관리에 등록되지 않은 품목명입니다.", UiTheme.Warning);
                return;
            }
            ProductHistoryDialog.Show(this, Db, found);
        }

        protected override void Reload()
        {
            Grid.Rows.Clear();
            var rows = Db.GetProductSummary(Period.From, Period.To);
            decimal sale = 0, purchase = 0;
            int rank = 0;
            foreach (var r in rows)
            {
                rank++;
                // Zero quantities show as empty cells through Qty, while amounts always go through
                // Money.
                Grid.Rows.Add(rank.ToString(), r.Name, r.Spec, Qty(r.SaleQty), Money(r.SaleAmount), Qty(r.PurchaseQty), Money(r.PurchaseAmount));
                sale += r.SaleAmount; purchase += r.PurchaseAmount;
            }
            if (rows.Count > 0)
            {
                // Quantity columns stay blank in the total row; only the sale and purchase amounts
                // are summed.
                var total = Grid.Rows.Add("", "합계", "", "", Money(sale), "", Money(purchase));
                StyleTotalRow(total);
            }
            Status.Text = $"  품목 {rows.Count}종 · 매출 {Money(sale)}원 · 매입 {Money(purchase)}원";
        }
    }
}
