/*
 * Draws one page of a period-based VAT aggregate table with GDI+: a title block, a shaded header
 * row, this page's slice of rows and, on the last page only, a totals row. All sizes scale by one
 * factor, the given width over a 726-unit design width. DrawPage and PageCount both size pages
 * through PerPage, so callers get the page count from PageCount and then call DrawPage once for
 * each index from 0 to that count minus one.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace JalvaTec;

/// <summary>
/// 기간별 자료 집계표 — 거래처별 분류집계표(간이)와 같은 접속표 형식.
/// 열: 사업자번호 / 거래처명 / 매수 / 공급가액 / 세액 / 합계 (카드매출은 +카드 / 현금영수증).
/// 행: 거래처별(세금계산서·카드) 또는 건별(현금영수증).
/// </summary>
internal static class VatAggregateReport
{
    private static readonly Color Ink = Color.FromArgb(30, 41, 59);
    private static readonly Color Line = Color.FromArgb(51, 65, 85);
    /// <summary>
    /// Base row height in design units, multiplied by the scale factor when drawn.
    /// </summary>
    private const float RowH = 24f;

    /// <remarks>Extra1/Extra2: 카드매출 출력시 "+카드"·"현금영수증" 열 제목</remarks>
    public sealed record Args(string Title, string Company, DateTime From, DateTime To,
        string Extra1, string Extra2, IReadOnlyList<VatAggRow> Rows);

    public static void DrawPage(Graphics g, float x, float y, float width, Args a, int pageIndex, int pageCount)
    {
        float k = width / 726f; // 설계 기준 폭 대비 배율(표 폭·여백과 같은 비례)
        using var line = new Pen(Line, Math.Max(1f, 1f * k));
        using var headerPen = new Pen(Ink, Math.Max(1.4f, 2f * k));
        using var titleBrush = new SolidBrush(Ink);
        using var bodyInk = new SolidBrush(Color.FromArgb(17, 24, 39));
        using var mutedBrush = new SolidBrush(Color.FromArgb(100, 116, 139));
        using var tFont = new Font("맑은 고딕", 15f * k, FontStyle.Bold);
        using var cellSmall = new Font("맑은 고딕", 8f * k);
        using var cellSmallB = new Font("맑은 고딕", 8.4f * k, FontStyle.Bold);
        using var bodyFont = new Font("맑은 고딕", 8.6f * k);
        using var totalFont = new Font("맑은 고딕", 9f * k, FontStyle.Bold);
        var left = new StringFormat { Alignment = StringAlignment.Near, LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.NoWrap, Trimming = StringTrimming.EllipsisCharacter };
        var rightF = new StringFormat { Alignment = StringAlignment.Far, LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.NoWrap, Trimming = StringTrimming.EllipsisCharacter };
        var center = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, FormatFlags = StringFormatFlags.NoWrap };
        var wrapCenter = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };

        // Running vertical cursor; each block draws at py and then advances it by its own height.
        float py = y;

        // -- 제목
        g.DrawString($"기간별 {a.Title} 자료집계", tFont, titleBrush, new RectangleF(x, py, width, 30f * k), left);
        py += 34f * k;
        g.DrawLine(headerPen, x, py, x + width, py);
        py += 6f * k;
        g.DrawString(a.Company, bodyFont, bodyInk, new RectangleF(x, py, width * 0.5f, 18f * k), left);
        g.DrawString($"보고기간 : {a.From:yyyy년 MM월 dd일} ~ {a.To:yyyy년 MM월 dd일}", cellSmall, mutedBrush, new RectangleF(x, py, width, 18f * k), rightF);
        py += 18f * k;
        g.DrawString($"출력일자 : {DateTime.Today:yyyy-MM-dd}", cellSmall, mutedBrush, new RectangleF(x, py, width, 16f * k), rightF);
        // The page label appears only for multi-page output; it shares a line with the print date
        // but sits on the left.
        if (pageCount > 1)
            g.DrawString($"( {pageIndex + 1} / {pageCount} 쪽 )", cellSmall, mutedBrush, new RectangleF(x, py, width * 0.4f, 16f * k), left);
        py += 20f * k;

        // -- 표: 사업자번호 / 거래처명 / 매수 / 공급가액 / 세액 / 합계 (+ +카드 / 현금영수증)
        var cols = new (string Label, float Width, int Align)[]
        {
            ("사업자등록번호", 100f * k, 1),
            ("거래처명", 0f, 0),
            ("매수", 40f * k, 2),
            ("공급가액", 90f * k, 3),
            ("세액", 78f * k, 3),
            ("합계", 90f * k, 3),
            (a.Extra1, 94f * k, 3),
            (a.Extra2, 94f * k, 3),
        };
        // With k = 1 the fixed widths add up to 100+40+90+78+90+94+94 = 586, so the name column
        // gets 726 − 586 = 140.
        float fixedTotal = cols.Where(c => c.Width > 0).Sum(c => c.Width);
        cols[1].Width = width - fixedTotal; // 거래처명이 나머지 폭을 흡수 → 우측 까지 딱 맞음

        float hh = 30f * k, rh = RowH * k, inset = 4f * k;
        // 헤더는 밝은 틴트 배경 + 선명 잉크 글씨
        using (var hdrBg = new SolidBrush(Color.FromArgb(238, 242, 251)))
            g.FillRectangle(hdrBg, x, py, width, hh);
        var cx = x;
        foreach (var (label, w, _) in cols)
        {
            g.DrawRectangle(line, cx, py, w, hh);
            // The header format allows wrapping, so long labels can break onto two lines within
            // the 30-unit header height.
            g.DrawString(label, cellSmallB, titleBrush, new RectangleF(cx + 1, py, w - 2, hh), wrapCenter);
            cx += w;
        }
        py += hh;

        // Rows per page come from the static height hint, so PageCount must be given the same
        // height or the page slices and the page count will not match.
        int per = PerPage(Page.ContentHeightHint, k);
        // Page n shows rows n·per through n·per + per − 1; an index past the end yields no body
        // rows.
        foreach (var r in a.Rows.Skip(pageIndex * per).Take(per))
        {
            var cells = new[]
            {
                VatAggregate.FormatBizNo(r.BizNo),
                r.Name,
                r.Count.ToString(),
                UiHelpers.Money(r.Supply),
                UiHelpers.Money(r.Tax),
                UiHelpers.Money(r.Total),
                r.Extra1 != 0 ? UiHelpers.Money(r.Extra1) : "",
                r.Extra2 != 0 ? UiHelpers.Money(r.Extra2) : "",
            };
            float cxx = x;
            for (int i = 0; i < cols.Length; i++)
            {
                g.DrawRectangle(line, cxx, py, cols[i].Width, rh);
                g.DrawString(cells[i], bodyFont, bodyInk, new RectangleF(cxx + inset, py, cols[i].Width - inset * 2, rh), Align(cols[i].Align, left, center, rightF));
                cxx += cols[i].Width;
            }
            py += rh;
        }

        // -- 합계행 (마지막 페이지)
        if (pageIndex == pageCount - 1 && a.Rows.Count > 0)
        {
            using var sumBg = new SolidBrush(Color.FromArgb(239, 246, 255));
            g.FillRectangle(sumBg, x, py, width, rh);
            var cxx = x;
            // The two extra columns stay blank when their totals are zero, which matches how the
            // body rows treat zero.
            var cells = new[] { "합  계", "", a.Rows.Sum(r => r.Count).ToString(), UiHelpers.Money(a.Rows.Sum(r => r.Supply)), UiHelpers.Money(a.Rows.Sum(r => r.Tax)), UiHelpers.Money(a.Rows.Sum(r => r.Total)),
                a.Rows.Sum(r => r.Extra1) != 0 ? UiHelpers.Money(a.Rows.Sum(r => r.Extra1)) : "", a.Rows.Sum(r => r.Extra2) != 0 ? UiHelpers.Money(a.Rows.Sum(r => r.Extra2)) : "" };
            for (int i = 0; i < cols.Length; i++)
            {
                g.DrawRectangle(line, cxx, py, cols[i].Width, rh);
                g.DrawString(cells[i], totalFont, bodyInk, new RectangleF(cxx + inset, py, cols[i].Width - inset * 2, rh), i == 1 ? left : Align(cols[i].Align, left, center, rightF));
                cxx += cols[i].Width;
            }
        }
    }

    /// <summary>
    /// Alignment codes: 1 and 2 center, 3 aligns right, and any other value, including the 0 used
    /// for the name column, aligns left.
    /// </summary>
    private static StringFormat Align(int align, StringFormat left, StringFormat center, StringFormat right) => align == 1 || align == 2 ? center : align == 3 ? right : left;

    /// <summary>
    /// An empty report still counts as one page because of the lower bound of 1. For example, 100
    /// rows at width 726 and height 1049 give 38 rows per page, so ceil(100/38) = 3 pages.
    /// </summary>
    public static int PageCount(int rowCount, float contentHeight, float width) => Math.Max(1, (int)Math.Ceiling(rowCount / (double)PerPage(contentHeight, width / 726f)));

    /// <summary>
    /// Reserves 130 scaled units for the title block and header, then fits whole rows into the
    /// rest, with at least 5 rows per page. At k = 1 and height 1049 this gives (1049 − 130) / 24 =
    /// 38.
    /// </summary>
    private static int PerPage(float contentHeight, float k)
        => Math.Max(5, (int)((contentHeight - 96f * k - 34f * k) / (RowH * k)));

    internal static class Page
    {
        /// <summary>
        /// A mutable static field read by DrawPage each time it computes rows per page.
        /// </summary>
        public static float ContentHeightHint = 1049f;
    }
}
