/*
 * Draws a month of hygiene logs onto one A4 landscape bitmap. It has a title, a grid with items as
 * rows and days as columns, a final checker row, a list of failed results with their corrective
 * actions, and a footer. Row names come from the logs' results, or from the template's items when
 * no log has results. Cells are matched to logs by their "yyyy-MM-dd" date string. Drawing is done
 * in unscaled units, and scale only enlarges the bitmap.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Linq;

namespace JalvaTec;

/// <summary>A4 가로 1자 시트 — 세로=점검 항목, 가로=날짜(31열). 표준서식 배치(상단 기본정보·
/// 점검결과 표 + 하단 조치내용). 조치내용은 표 안에 넣지 않고(칸이 좁으니) 하단에 날짜별로 적는다.</summary>
internal static class HygieneSheet
{
    public const int W = 1123, H = 794; // A4 landscape @96dpi

    public static Bitmap Render(AppDb db, DateTime month, string template, List<HygieneLog> logs, float scale = 1f)
    {
        var bmp = new Bitmap((int)(W * scale), (int)(H * scale));
        using var g = Graphics.FromImage(bmp);
        g.Clear(Color.White);
        // After this transform every coordinate below is in 1123×794 units whatever the output
        // size.
        g.ScaleTransform(scale, scale);
        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
        using var title = new Font("맑은 고딕", 18, FontStyle.Bold, GraphicsUnit.Pixel);
        using var font = new Font("맑은 고딕", 10.5f, GraphicsUnit.Pixel);
        using var small = new Font("맑은 고딕", 9.5f, GraphicsUnit.Pixel);
        using var pen = new Pen(Color.FromArgb(85, 85, 85), 0.8f);

        // ToDictionary throws on a repeated Date, so logs must hold at most one entry per day.
        var byDate = logs.ToDictionary(l => l.Date);
        // Names appear in order of first appearance across the logs.
        var names = logs.SelectMany(l => l.Results.Select(r => r.Name)).Distinct().ToList();
        if (names.Count == 0) names = HygieneTemplates.Load(db, template).Select(i => i.Name).ToList();

        int days = DateTime.DaysInMonth(month.Year, month.Month);
        float left = 30, top = 30;
        g.DrawString("자체위생관리 점검일지 — " + month.ToString("yyyy년 M월"), title, Brushes.Black, left, top);
        g.DrawString(db.GetSetting("company.name", "") + "   업종: " + template + "   (○ 적합 · × 부적합 · 숫자 = ℃)", font, Brushes.DimGray, left, top + 30);

        // === 점검결과 표 — 세로 항목 × 가로 날짜(1~31) ===
        float gridTop = top + 56;
        float itemW = 230;
        // Day columns share the width left after the margins and the item column. For a 31-day
        // month that is 833 / 31 ≈ 26.9 units each.
        float colW = (W - 30 - itemW - 30) / days;
        float rowH = 21;
        g.DrawRectangle(pen, left, gridTop, itemW, rowH);
        g.DrawString("점검 항목 \\ 날짜", small, Brushes.Black, left + 4, gridTop + 4);
        for (int dy = 1; dy <= days; dy++)
        {
            float x = left + itemW + (dy - 1) * colW;
            var d = new DateTime(month.Year, month.Month, dy);
            // Days whose kind is not Weekday get a light grey header.
            g.FillRectangle(KoreanDayStyle.Kind(d) == KoreanDayKind.Weekday ? Brushes.White : Brushes.WhiteSmoke, x, gridTop, colW, rowH);
            g.DrawRectangle(pen, x, gridTop, colW, rowH);
            g.DrawString(dy.ToString(), small, Brushes.Black, new RectangleF(x, gridTop + 4, colW, rowH), new StringFormat { Alignment = StringAlignment.Center });
        }
        float y = gridTop + rowH;
        foreach (var name in names.Concat(new[] { "점검자" }))
        {
            g.DrawRectangle(pen, left, y, itemW, rowH);
            g.DrawString(name, small, Brushes.Black, new RectangleF(left + 3, y + 4, itemW - 4, rowH - 2));
            for (int dy = 1; dy <= days; dy++)
            {
                float x = left + itemW + (dy - 1) * colW;
                g.DrawRectangle(pen, x, y, colW, rowH);
                string key = new DateTime(month.Year, month.Month, dy).ToString("yyyy-MM-dd");
                if (byDate.TryGetValue(key, out var log))
                {
                    string val; Brush br = Brushes.Black;
                    // The checker name is cut to its first two characters to fit the narrow cell,
                    // so "ABC" shows as "AB".
                    if (name == "점검자") val = log.Checker.Length > 2 ? log.Checker[..2] : log.Checker;
                    else
                    {
                        var r = log.Results.FirstOrDefault(x => x.Name == name);
                        // Skips only this cell and leaves it blank, so missing or empty results
                        // draw nothing.
                        if (r == null || r.Empty) continue;
                        // Temperature items show the recorded text. Other items show ○ or ×, and
                        // failures are drawn in red.
                        val = r.Max != null ? r.Value : (r.Ok ? "○" : "×");
                        if (!r.Ok) br = Brushes.Firebrick;
                    }
                    g.DrawString(val, small, br, new RectangleF(x, y + 4, colW, rowH), new StringFormat { Alignment = StringAlignment.Center });
                }
            }
            y += rowH;
        }

        // === 조치내용 (하단) ===
        y += 10;
        g.DrawString("부적합 조치 내용", font, Brushes.Black, left, y);
        y += 18;
        foreach (var log in logs)
            foreach (var r in log.Results.Where(r => !r.Empty && !r.Ok))
            {
                // Once y passes 754, every remaining entry is skipped, which keeps the list clear
                // of the footer drawn at 770.
                if (y > 754) break;
                g.DrawString($"{log.Date}  {r.Name}: {r.Value}  → {(r.Action.Length > 0 ? r.Action : "(조치 미기재)")}", small, Brushes.Black, left, y);
                y += 15;
            }

        g.DrawString($"출력 {DateTime.Now:yyyy-MM-dd HH:mm} · 바로장부 전산 보관(작성자·저장 시각·수정한 기록 보존) · 보관 의무: 축산물판매업 점검일지 최종 기재일부터 3개월", small, Brushes.Gray, left, 770);
        return bmp;
    }
}
