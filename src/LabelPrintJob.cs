using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Linq;

namespace JalvaTec;

/// <summary>미리보기·인쇄가 한 <see cref="PrintDocument"/> 를 공유하는 라벨 인쇄 단위.</summary>
sealed class LabelPrintJob : IDisposable
{
    private readonly List<LabelPage> _pages;
    public LabelTexts Texts { get; set; }
    internal IReadOnlyList<LabelPage> Pages => _pages;
    public float OffsetXmm { get; set; }          // ← = 왼쪽으로 보정
    public float OffsetYmm { get; set; }          // ↑ = 위로 보정
    public int Sets { get; set; } = 1;
    private int _next;
    /// <summary>
    /// A Sets value below 1 counts as one set.
    /// </summary>
    public int TotalPages => _pages.Count * Math.Max(1, Sets);

    public PrintDocument Document { get; } = new()
    {
        DocumentName   = "바로장부 라벨",
        OriginAtMargins = false,
        // PrintPage 핸들러는 아래 생성자에서 단 1회만 등록한다(미리보기와 인쇄가 공유).
    };

    public LabelPrintJob(IReadOnlyList<LabelPage> pages, LabelTexts texts, string printerName)
    {
        _pages = pages.ToList();
        Texts  = texts;
        SetPrinter(printerName);
        // The counter is reset on every run, so preview and a following print both start from the
        // first label.
        Document.BeginPrint += (_, _) => _next = 0;
        Document.PrintPage  += OnPrintPage;
    }

    /// <summary>
    /// 이름 기반 메모(품명·원산지) 변경을 같은 이름의 모든 라벨에 일괄 적용한다.
    /// </summary>
    internal int UpdateItem(string oldName, string oldOrigin, string newName, string newOrigin, string newWeight)
    {
        int n = 0;
        for (int i = 0; i < _pages.Count; i++)
        {
            var p = _pages[i];
            // Name and origin must both match. The return value is zero when no label matches.
            if (p.ItemName != oldName || p.Origin != oldOrigin) { continue; }
            _pages[i] = p with { ItemName = newName, Origin = newOrigin, Weight = newWeight };
            n++;
        }
        return n;
    }

    public void SetPrinter(string printerName)
    {
        // An empty name keeps the currently selected printer.
        if (printerName.Length > 0) { Document.PrinterSettings.PrinterName = printerName; }

        var (paper, landscape) = PickPaper(Document.PrinterSettings);
        Document.DefaultPageSettings.PaperSize = paper;
        Document.DefaultPageSettings.Landscape = landscape;
        // 여백은 0 으로 받고 인쇄가능 영역 보정은 인쇄 시 직접 한다.
        Document.DefaultPageSettings.Margins   = new Margins(0, 0, 0, 0);
    }

    /// <summary>네임택(라벨) 용지를 드라이버에서 골라 방향까지 반환한다 — 폭/높이(0.01인치) 기준.</summary>
    internal static (PaperSize paper, bool landscape) PickPaper(PrinterSettings settings)
    {
        try
        {
            if (settings.IsValid)
            {
                // 100 x 70mm 계열.
                var hit = settings.PaperSizes.Cast<PaperSize>()
                    .FirstOrDefault(s => Math.Abs(s.Width - 394) <= 8
                                      && Math.Abs(s.Height - 276) <= 8);   // 세로 위치
                if (hit is not null) { return (hit, false); }

                hit = settings.PaperSizes.Cast<PaperSize>()
                    .FirstOrDefault(s => Math.Abs(s.Width - 276) <= 8
                                      && Math.Abs(s.Height - 394) <= 8);   // 가로 위치
                if (hit is not null) { return (hit, true); }
            }
        }
        catch (Exception) { }

        // This is used when the settings are invalid, nothing matches, or the driver query throws.
        return (new PaperSize("라벨 100x70mm", 394, 276), false);
    }

    private void OnPrintPage(object? sender, PrintPageEventArgs e)
    {
        var g = e.Graphics!;
        g.PageUnit = GraphicsUnit.Millimeter;

        float dx = OffsetXmm;
        float dy = OffsetYmm;

        // 인쇄는 용지의 인쇄가능 영역에서 오프셋을 잰다 — 드라이버가 왼쪽/위 여백을
        // 비워 두면 실측은 같은데 출력이 어긋난다.
        // (미리보기는 화면 좌상단이 기준이라 영역 보정을 빼야 한다.)
        if (!Document.PrintController.IsPreview)
        {
            try
            {
                var ps = e.PageSettings!;
                // In landscape the driver's X and Y margins are swapped relative to the label, so
                // they are crossed here.
                float hardL = ps.Landscape ? ps.HardMarginY : ps.HardMarginX;   // 맨 왼쪽 여백
                float hardT = ps.Landscape ? ps.HardMarginX : ps.HardMarginY;   // 맨 위 여백
                // Hard margins come in hundredths of an inch, and 0.254 turns them into
                // millimetres. For example, a hard margin of 25 becomes 6.35 mm.
                dx -= hardL * 0.254f;
                dy -= hardT * 0.254f;
            }
            catch (Exception) { }
        }

        if (_pages.Count > 0)
        {
            // The modulo repeats the pages for each set. With 3 pages and 2 sets, six pages print
            // in the order 1,2,3,1,2,3.
            // The label goes to the page as a 300 dpi picture drawn in millimetres: Mono's printer
            // Graphics places text wrongly in millimetre page units, pictures it places right.
            using var picture = LabelSetupForm.RenderSample(Texts, _pages[_next % _pages.Count], 1181);
            g.DrawImage(picture, dx, dy, LabelRenderer.WidthMm, LabelRenderer.HeightMm);
        }
        _next++;
        e.HasMorePages = _next < TotalPages;
    }

    public void Dispose() => Document.Dispose();
}
