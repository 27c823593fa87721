/*
 * Turns one delivery day's work lines and its label note into a flat list of typed rows, then
 * prints that list as a paged A4 checklist through a PrintDocument. The constructor fetches the
 * data and builds the title, summary and rows once, and BuildRows fixes their order. OnPrintPage
 * then lays the rows out from top to bottom. _next is the row cursor shared across PrintPage calls
 * and _page counts pages; BeginPrint resets both, so a preview and a later real print each start
 * again from the first row.
 */
namespace JalvaTec;

using System.Drawing;
using System.Drawing.Printing;

/// <summary>
/// 라벨을 인쇄해 작업대에 붙이기 전에 보는 작업표.
/// A4 한 장에 ① 만들 양, ② 그것을 다시 납품처별로 나누는 표, 그리고 일정·메모.
/// </summary>
sealed class LabelWorkSheet : IDisposable
{
    public const string PrinterKey = "printer_작업표";

    /// <summary>
    /// Each kind selects both its drawing branch in OnPrintPage and its row height in Height.
    /// </summary>
    internal enum RowKind
    {
        Section,    // 큰 구획 제목
        ItemHead,   // 만들 양 표 머리
        Item,       // 품목 한 줄(합계)
        StoreHead,  // 나누기 표 머리
        Group,      // 품목별 덩어리 머리(어느 품목인지)
        Store,      // 납품처 한 줄
        Memo,       // 일정·메모
    }

    /// <summary>
    /// Qty is filled only for item, store and the two header rows, where the header rows carry the
    /// quantity column's caption.
    /// </summary>
    internal sealed record Row(RowKind Kind, string Text, string Qty = "");

    internal IReadOnlyList<Row> Rows => _rows;
    readonly List<Row> _rows;
    readonly string _title, _sub;
    /// <summary>
    /// _next is the index of the first row not yet printed, and it keeps its value between
    /// PrintPage calls.
    /// </summary>
    int _next, _page;
    public int PagesPrinted { get; private set; }

    public PrintDocument Document { get; } = new();

    public LabelWorkSheet(AppDb db, DateTime day)
    {
        var key = LabelLogic.Day(day);
        var lines = LabelLogic.WorkLines(db, key);
        var ci = System.Globalization.CultureInfo.GetCultureInfo("ko-KR");

        _title = $"작업표  {day.ToString("M월 d일 (ddd)", ci)} 납품";
        // Stores are counted by distinct name across all items, so two items that both go to the
        // same two stores give 2곳, not 4.
        _sub = lines.Count > 0
            ? $"품목 {lines.Count}가지 · 모두 {lines.Sum(w => w.Total):N0}개 · " +
              $"납품처 {lines.SelectMany(w => w.Stores).Select(s => s.Store).Distinct().Count()}곳" +
              $"      출력 {DateTime.Now.ToString("M/d HH:mm", System.Globalization.CultureInfo.InvariantCulture)}"
            : "이 날은 납품 주문이 없습니다.";

        _rows = BuildRows(lines, db.GetLabelNote(key));
        Document.DocumentName = $"작업표 {key}";
        Document.DefaultPageSettings.Landscape = false;
        Document.DefaultPageSettings.PaperSize = PrintSupport.A4(Document);
        Document.DefaultPageSettings.Margins = new Margins(50, 50, 50, 50);
        // Without this reset, a print started after the preview would begin past the last row and
        // print only the title block.
        Document.BeginPrint += (_, _) => { _next = 0; _page = 0; PagesPrinted = 0; };
        Document.PrintPage += OnPrintPage;
        // The sheet's own key is passed ahead of the shared A4 keys; an empty result leaves the
        // default printer in place.
        var saved = PrintSupport.SavedPrinter(db, [PrinterKey, .. PrintSupport.A4DocumentPrinterKeys]);
        if (saved.Length > 0) Document.PrinterSettings.PrinterName = saved;
    }

    /// <summary>작업표 줄 계획.</summary>
    internal static List<Row> BuildRows(IReadOnlyList<LabelLogic.WorkLine> lines, string memo)
    {
        var rows = new List<Row>();
        // With no work lines both tables are left out, and only the memo section prints if the
        // note has text.
        if (lines.Count > 0)
        {
            rows.Add(new(RowKind.Section, "① 만들 양 (품목별 합계)"));
            rows.Add(new(RowKind.ItemHead, "품목", "만들 수량"));
            // Quantities use invariant N0 formatting, so 1234 prints as 1,234.
            rows.AddRange(lines.Select(w => new Row(RowKind.Item, w.Name, w.Total.ToString("N0", System.Globalization.CultureInfo.InvariantCulture))));
            rows.Add(new(RowKind.Section, "② 다 만들면 납품처별로 나누기"));
            rows.Add(new(RowKind.StoreHead, "납품처", "나눌 수량"));
            foreach (var w in lines)
            {
                rows.Add(new(RowKind.Group, $"■ {w.Name}  (모두 {w.Total:N0})"));
                rows.AddRange(w.Stores.Select(s => new Row(RowKind.Store, s.Store, s.Qty.ToString("N0", System.Globalization.CultureInfo.InvariantCulture))));
            }
        }
        // 메모(줄 단위) — 빈 줄은 건너뛰고, 첫 줄 앞에 구획 제목을 둔다.
        foreach (var (line, i) in (memo ?? "").Replace("\r", "").Split('\n').Where(l => l.Trim().Length > 0).Select((l, n) => (l, n)))
        {
            if (i == 0) rows.Add(new(RowKind.Section, "※ 일정·메모"));
            rows.Add(new(RowKind.Memo, line.Trim()));
        }
        return rows;
    }

    private static int Height(RowKind k) => k switch
    {
        RowKind.Section => 50,
        RowKind.ItemHead or RowKind.StoreHead => 34,
        RowKind.Item => 46,
        RowKind.Group => 38,
        RowKind.Store => 36,
        _ => 30,
    };

    void OnPrintPage(object? sender, PrintPageEventArgs e)
    {
        var g = e.Graphics!;
        var b = PrintSupport.SafeBounds(e);
        _page++;
        using var titleFont = new Font("맑은 고딕", 22, FontStyle.Bold);
        using var subFont = new Font("맑은 고딕", 11);
        using var secFont = new Font("맑은 고딕", 15, FontStyle.Bold);
        using var nameFont = new Font("맑은 고딕", 17, FontStyle.Bold);
        using var qtyFont = new Font("맑은 고딕", 20, FontStyle.Bold);
        using var groupFont = new Font("맑은 고딕", 13.5f, FontStyle.Bold);
        using var storeFont = new Font("맑은 고딕", 14);
        using var storeQtyFont = new Font("맑은 고딕", 15, FontStyle.Bold);
        using var memoFont = new Font("맑은 고딕", 12);
        using var headFont = new Font("맑은 고딕", 11.5f, FontStyle.Bold);
        using var line = new Pen(Color.FromArgb(148, 163, 184), 1);
        using var thick = new Pen(Color.Black, 2);
        using var headBack = new SolidBrush(Color.FromArgb(226, 232, 240));
        using var groupBack = new SolidBrush(Color.FromArgb(224, 231, 255));
        using var groupBrush = new SolidBrush(Color.FromArgb(30, 58, 138));
        using var fmtLeft = new StringFormat
        {
            LineAlignment = StringAlignment.Center,
            Trimming = StringTrimming.EllipsisCharacter,
            FormatFlags = StringFormatFlags.NoWrap,
        };
        using var fmtCenter = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };

        // The title block always takes 48 + 26 + 10 = 84 units, so rows start 84 below the top of
        // the bounds.
        float y = b.Top;
        g.DrawString(_title + (_page > 1 ? $"  ({_page}쪽)" : ""), titleFont, Brushes.Black, b.Left, y);
        y += 48;
        g.DrawString(_sub, subFont, Brushes.DimGray, b.Left, y);
        y += 26;
        g.DrawLine(thick, b.Left, y, b.Right, y);
        y += 10;

        // The check and quantity columns are fixed and the name column takes the rest; on a
        // 650-wide area that is 650 − 140 − 90 = 420.
        const float checkW = 90, qtyW = 140;
        float nameW = b.Width - qtyW - checkW;

        float DrawHead(string name, string qty, string check, float top)
        {
            g.FillRectangle(headBack, b.Left, top, b.Width, 34);
            g.DrawRectangle(line, b.Left, top, nameW, 34);
            g.DrawRectangle(line, b.Left + nameW, top, qtyW, 34);
            g.DrawRectangle(line, b.Left + nameW + qtyW, top, checkW, 34);
            g.DrawString(name, headFont, Brushes.Black, new RectangleF(b.Left, top, nameW, 34), fmtCenter);
            g.DrawString(qty, headFont, Brushes.Black, new RectangleF(b.Left + nameW, top, qtyW, 34), fmtCenter);
            g.DrawString(check, headFont, Brushes.Black, new RectangleF(b.Left + nameW + qtyW, top, checkW, 34), fmtCenter);
            return top + 34;
        }

        void Cells(float top, float q, string name, Font nameFont, string qty, Font qtyFont)
        {
            g.DrawRectangle(line, b.Left, top, nameW, q);
            g.DrawRectangle(line, b.Left + nameW, top, qtyW, q);
            g.DrawRectangle(line, b.Left + nameW + qtyW, top, checkW, q);
            g.DrawString(name, nameFont, Brushes.Black, new RectangleF(b.Left + 8, top, nameW - 12, q), fmtLeft);
            g.DrawString(qty, qtyFont, Brushes.Black, new RectangleF(b.Left + nameW, top, qtyW, q), fmtCenter);
            // The box side is capped at 26 and kept at least 7 units from the top and bottom: an
            // item row of 46 gives min(32, 26) = 26, and a store row of 36 gives 22.
            var ap = Math.Min(q - 14, 26); // 체크하는 칸
            g.DrawRectangle(thick, b.Left + nameW + qtyW + (checkW - ap) / 2, top + (q - ap) / 2, ap, ap);
        }

        // 페이지를 넘겨 이어질 때 표 머리를 다시 둔다
        if (_next > 0)
        {
            // Scans back to the nearest table header so that a page continuing inside a table
            // repeats it; a page that begins with a section title or a memo gets no header.
            int p = _next - 1;
            while (p >= 0 && _rows[p].Kind is not (RowKind.ItemHead or RowKind.StoreHead)) p--;
            if (p >= 0 && _rows[_next].Kind is RowKind.Item or RowKind.Group or RowKind.Store)
            {
                var r = _rows[p];
                var name = r.Text + "|" + r.Qty;
                string[] v = name.Split('|');
                y = DrawHead(v[0], v[1], r.Kind == RowKind.ItemHead ? "다 만듦" : "담음", y);
            }
        }

        while (_next < _rows.Count)
        {
            var r = _rows[_next];
            int h = Height(r.Kind);
            // 제목·표 머리는 다음 줄과 떨어지지 않게 — 둘을 함께 수용할 공간이 없으면 다음 쪽으로
            int need = h + (r.Kind is RowKind.Section or RowKind.ItemHead or RowKind.StoreHead or RowKind.Group && _next + 1 < _rows.Count ? Height(_rows[_next + 1].Kind) : 0);
            // A page breaks only once y is more than 120 below the top, and a fresh page starts at
            // 84, or 118 with a repeated header, so every page places at least one row and an
            // oversized row cannot loop forever.
            if (y + need > b.Bottom && y > b.Top + 120) break;
            switch (r.Kind)
            {
                case RowKind.Section:
                    y += 8;
                    g.DrawString(r.Text, secFont, Brushes.Black, new RectangleF(b.Left, y, b.Width, h - 8), fmtLeft);
                    y += h - 8;
                    break;
                case RowKind.ItemHead: y = DrawHead(r.Text, r.Qty, "다 만듦", y); break;
                case RowKind.StoreHead: y = DrawHead(r.Text, r.Qty, "담음", y); break;
                case RowKind.Item:
                    Cells(y, h, r.Text, nameFont, r.Qty, qtyFont);
                    y += h;
                    break;
                case RowKind.Group:
                    g.FillRectangle(groupBack, b.Left, y, b.Width, h);
                    g.DrawRectangle(line, b.Left, y, b.Width, h);
                    g.DrawString(r.Text, groupFont, groupBrush, new RectangleF(b.Left + 8, y, b.Width - 16, h), fmtLeft);
                    y += h;
                    break;
                case RowKind.Store:
                    Cells(y, h, "      " + r.Text, storeFont, r.Qty, storeQtyFont);
                    y += h;
                    break;
                case RowKind.Memo:
                    g.DrawString("· " + r.Text, memoFont, Brushes.Black, new RectangleF(b.Left + 8, y, b.Width - 16, h), fmtLeft);
                    y += h;
                    break;
            }
            _next++;
        }

        // Another page is requested while rows remain, and _next carries the position into the
        // next call.
        e.HasMorePages = _next < _rows.Count;
        PagesPrinted++;
    }

    public void Dispose() => Document.Dispose();
}
