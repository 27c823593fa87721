/*
 * Holds a list screen's content (columns, rows, summary facts and cards) and turns it into a
 * PrintDocument. FromGrid copies the grid's exported columns and the formatted cell text.
 * CreateDocument's PrintPage handler draws the header on every page and the facts on page one
 * only. It then draws either cards, three per row, or table rows until the next one would cross
 * the bottom edge. The captured next counter carries the position across pages, and BeginPrint
 * resets it for each print pass.
 */
using System.Drawing.Printing;

namespace JalvaTec;

/// <summary>
/// 리스트 화면을 A4 백지에 찍는 문서 — 머리(제목·회사·조건), 요약 줄(Facts), 그리고 표나 카드.
/// 미리보기와 실제 인쇄가 같은 CreateDocument로 그려지므로 쪽 수가 같다.
/// </summary>
internal sealed class ListReport
{
    /// <summary>카드 한 장: 이름, 큰 금액, 작은 설명, 꼬리 줄, 꼬리표, 흐리게(거래 없음).</summary>
    internal sealed record CardItem(string Name, string Amount, string Caption, string Detail, string Tag, bool Dim);

    public string Title { get; }
    public string Filter { get; }
    public string Company { get; }
    public List<(string Header, float Width, bool Right)> Columns { get; } = new();
    public List<string[]> Rows { get; } = new();
    public List<(string Label, string Value)> Facts { get; } = new();
    public List<CardItem> Cards { get; } = new();
    public bool Landscape { get; set; }
    public bool AsCards { get; set; }
    public bool HasCards => Cards.Count > 0;
    public bool HasTable => Rows.Count > 0;

    public ListReport(string title, string filter, string company)
    {
        Title = title;
        Filter = filter;
        Company = company;
    }

    /// <summary>표에 지금 보이는 칸과 줄 그대로. 칸이 많으면(8개 이상) 가로로 시작한다.</summary>
    public static ListReport FromGrid(DataGridView grid, string title, string filter, string company)
    {
        var report = new ListReport(title, filter, company);
        var columns = GridExport.Columns(grid);
        foreach (var c in columns)
            report.Columns.Add((c.HeaderText, Math.Max(20, c.Width),
                c.DefaultCellStyle.Alignment is DataGridViewContentAlignment.MiddleRight or DataGridViewContentAlignment.TopRight or DataGridViewContentAlignment.BottomRight));
        foreach (var row in GridExport.Rows(grid, false))
            report.Rows.Add(columns.Select(c => row.Cells[c.Index].FormattedValue?.ToString() ?? "").ToArray());
        report.Landscape = columns.Count > 7;
        return report;
    }

    public PrintDocument CreateDocument()
    {
        var doc = new PicturePrintDocument { DocumentName = Title };
        int next = 0, page = 0;
        // Without this reset, a second pass over the same document (preview, then print) would
        // start with next already at the end and print only a header page.
        doc.BeginPrint += (_, _) => { next = 0; page = 0; };
        doc.PrintPage += (_, e) =>
        {
            var g = e.Graphics!;
            var area = PrintSupport.SafeBounds(e);
            page++;
            using var titleFont = new Font("맑은 고딕", 14f, FontStyle.Bold);
            using var small = new Font("맑은 고딕", 8.5f);
            using var bold = new Font("맑은 고딕", 8.5f, FontStyle.Bold);
            using var big = new Font("맑은 고딕", 12f, FontStyle.Bold);
            float y = area.Top;
            g.DrawString(Title, titleFont, Brushes.Black, area.Left, y);
            g.DrawString($"{page}쪽 · {DateTime.Now:yyyy-MM-dd HH:mm}", small, Brushes.DimGray,
                new RectangleF(area.Left, y, area.Width, titleFont.GetHeight(g)), new StringFormat { Alignment = StringAlignment.Far });
            // Each header line moves y down by its font height plus 2 px.
            y += titleFont.GetHeight(g) + 2;
            var sub = string.Join(" · ", new[] { Company, Filter }.Where(s => !string.IsNullOrWhiteSpace(s)));
            if (sub.Length > 0) { g.DrawString(sub, small, Brushes.DimGray, area.Left, y); y += small.GetHeight(g) + 2; }
            if (page == 1 && Facts.Count > 0)
            {
                g.DrawString(string.Join("   ", Facts.Select(f => $"{f.Label} {f.Value}")), bold, Brushes.Black, area.Left, y);
                y += bold.GetHeight(g) + 2;
            }
            y += 4;
            using var left = new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap, LineAlignment = StringAlignment.Center };
            using var right = new StringFormat(left) { Alignment = StringAlignment.Far };
            // Card layout is used only when AsCards is set and there are cards. Otherwise the
            // table is drawn, even if AsCards is set.
            if (AsCards && HasCards)
            {
                // 세 칸씩 카드를 채운다.
                const int perRow = 3;
                // Card width is the area width minus two gaps, divided by three; e.g. 700 wide
                // gives (700 − 16) / 3 = 228. The height holds one big line and three small lines
                // plus 14 px of padding.
                float gap = 8, w = (area.Width - gap * (perRow - 1)) / perRow, h = big.GetHeight(g) + small.GetHeight(g) * 3 + 14;
                int col = 0;
                // A card is drawn only if its full height fits. y moves down only after the third
                // card of a row, so every card in a row is checked against the same y.
                while (next < Cards.Count && y + h <= area.Bottom)
                {
                    var card = Cards[next++];
                    var box = new RectangleF(area.Left + col * (w + gap), y, w, h);
                    var ink = card.Dim ? Brushes.Gray : Brushes.Black;
                    g.DrawRectangle(Pens.Silver, box.X, box.Y, box.Width, box.Height);
                    float cy = box.Y + 4;
                    // The name line is bold but advances by the small font's height; both fonts
                    // are 8.5 pt.
                    g.DrawString(card.Name + (card.Tag.Length > 0 ? $"  [{card.Tag}]" : ""), bold, ink, new RectangleF(box.X + 6, cy, w - 12, small.GetHeight(g) + 2), left);
                    cy += small.GetHeight(g) + 2;
                    g.DrawString(card.Amount, big, ink, new RectangleF(box.X + 6, cy, w - 12, big.GetHeight(g) + 2), left);
                    cy += big.GetHeight(g) + 2;
                    g.DrawString(card.Caption, small, Brushes.DimGray, new RectangleF(box.X + 6, cy, w - 12, small.GetHeight(g) + 2), left);
                    cy += small.GetHeight(g) + 2;
                    g.DrawString(card.Detail, small, Brushes.DimGray, new RectangleF(box.X + 6, cy, w - 12, small.GetHeight(g) + 2), left);
                    if (++col == perRow) { col = 0; y += h + gap; }
                }
                // While cards remain, another page is requested, and it resumes at next.
                e.HasMorePages = next < Cards.Count;
                return;
            }
            float total = Columns.Sum(c => c.Width);
            // Widths are proportional: column width / total × area width. E.g. 100 and 300 on an
            // area 800 wide give 200 and 600. Math.Max avoids dividing by zero when there are no
            // columns.
            var widths = Columns.Select(c => c.Width / Math.Max(1, total) * area.Width).ToArray();
            float rowH = small.GetHeight(g) + 6;
            void DrawRow(Func<int, string> text, Font font, bool header)
            {
                float x = area.Left;
                for (int i = 0; i < Columns.Count; i++)
                {
                    var cell = new RectangleF(x + 2, y, widths[i] - 4, rowH);
                    g.DrawString(text(i), font, Brushes.Black, cell, !header && Columns[i].Right ? right : left);
                    x += widths[i];
                }
                y += rowH;
                // After each row, the line is drawn in gray under the header and in lighter
                // Gainsboro under data rows.
                g.DrawLine(header ? Pens.Gray : Pens.Gainsboro, area.Left, y, area.Right, y);
            }
            // The header row is repeated at the top of every page.
            DrawRow(i => Columns[i].Header, bold, true);
            while (next < Rows.Count && y + rowH <= area.Bottom)
            {
                var row = Rows[next++];
                // Rows shorter than the column list are padded with empty cells.
                DrawRow(i => i < row.Length ? row[i] : "", small, false);
            }
            // An empty Rows list still prints one page with the header row.
            e.HasMorePages = next < Rows.Count;
        };
        return doc;
    }
}
