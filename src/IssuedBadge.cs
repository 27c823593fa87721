/*
 * Draws the electronic-issue tag in a ledger grid cell, taking the arguments of a DataGridView
 * CellPainting event. A cell whose value equals LedgerPage.EinvIssued gets a green outlined box
 * with the text centred in it. Every other cell is left for the grid to draw.
 */
using System.Drawing.Drawing2D;

namespace JalvaTec;

/// <summary>원장의 계산서 칸 — 전자발행된 거래에 테두리 꼬리표("e발행")를 그린다.</summary>
internal static class IssuedBadge
{
    internal static readonly Color Color = System.Drawing.Color.FromArgb(21, 128, 61);

    /// <summary>전자발행 칸만 그리고, 장부 기록("기록")·빈칸은 표의 기본 그리기에 맡긴다.</summary>
    internal static void Paint(DataGridView grid, DataGridViewCellPaintingEventArgs e)
    {
        // Header rows (index below zero), a missing Graphics and any other value return without
        // setting Handled, so the grid paints them normally.
        if (e.RowIndex < 0 || e.Graphics is null || Convert.ToString(e.Value) != LedgerPage.EinvIssued) return;
        // Background, borders and selection paint as usual; only the text is left out, so the tag
        // takes its place.
        e.Paint(e.CellBounds, DataGridViewPaintParts.All & ~DataGridViewPaintParts.ContentForeground);
        var g = e.Graphics;
        var font = e.CellStyle?.Font ?? grid.Font;
        // Half a point smaller than the cell font, never below 8: a 9pt font gives 8.5pt bold, a
        // 7pt font gives 8pt.
        using var bold = new Font(font.FontFamily, Math.Max(8f, font.Size - 0.5f), FontStyle.Bold);
        var size = TextRenderer.MeasureText(g, LedgerPage.EinvIssued, bold, Size.Empty, TextFormatFlags.NoPadding);
        // The tag is the text plus 8 px across and 4 px down, with its height capped at the cell
        // height minus 4. The rectangle is then centred in the cell.
        int w = size.Width + 8, h = Math.Min(size.Height + 4, e.CellBounds.Height - 4);
        var badge = new Rectangle(e.CellBounds.X + (e.CellBounds.Width - w) / 2, e.CellBounds.Y + (e.CellBounds.Height - h) / 2, w, h);
        var smooth = g.SmoothingMode;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var pen = new Pen(Color, 1.4f)) g.DrawRectangle(pen, badge);
        // The caller's smoothing mode is put back so later painting on the shared Graphics is
        // unaffected.
        g.SmoothingMode = smooth;
        TextRenderer.DrawText(g, LedgerPage.EinvIssued, bold, badge, Color,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
        // Marks the cell as painted so the grid does not draw its default content over the tag.
        e.Handled = true;
    }
}
