using System;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Microsoft.Data.Sqlite;

namespace JalvaTec;

// 전표 등록 화면의 영역별 색.
// 설정으로 켜고 끄며, 끄면 원래 화면으로 돌아온다.
static class EntryZoneColors
{
    public const string Key = "ui.entry_zone_colors";
    internal static int RowMarksForTest;

    public static bool On(AppDb db)
    {
        try
        {
            // Only a stored "0" turns the colours off, so a missing or empty setting means on.
            return db.GetSetting(Key, "") != "0";
        }
        catch (SqliteException)
        {
            // If the settings read fails, the original colours stay.
            return false;
        }
    }

    public static void Set(AppDb db, bool on)
    {
        // "On" is stored as an empty string so it reads the same as a never-saved setting. Enabled
        // is updated here because On does not change it.
        db.SaveSetting(Key, on ? "" : "0");
        Enabled = on;
    }

    public static bool Enabled { get; internal set; }

    public static void Load(AppDb db) => Enabled = On(db);

    // 그리드 머리행을 다크 슬레이트로 — 기본 머리색을 쓰는 그리드에만.
    public static void ApplyGridHeader(DataGridView grid)
    {
        if (!Enabled) return;
        // Grid lines are restyled even when the header has a custom colour.
        ApplyGridLines(grid, false);
        var style = grid.ColumnHeadersDefaultCellStyle;
        // Only a header still using the theme's default colour is recoloured.
        if (style.BackColor.ToArgb() != UiTheme.HeaderBg.ToArgb()) return;
        style.BackColor = GridHead;
        style.ForeColor = Color.White;
        style.SelectionBackColor = GridHead;
        style.SelectionForeColor = Color.White;
    }

    public static void Band(Control c, Color back)
    {
        if (!Enabled) return;
        c.BackColor = back;
        // Padding set elsewhere is kept.
        if (c.Padding == Padding.Empty)
            c.Padding = new Padding(4, 2, 4, 2);
        c.Margin = new Padding(c.Margin.Left, c.Margin.Top, c.Margin.Right, Math.Max(c.Margin.Bottom, 2));
    }

    public static void ApplyGridLines(DataGridView grid, bool force = false)
    {
        // With force, lines are restyled even when the setting is off.
        if (!Enabled && !force) return;
        if (grid.GridColor.ToArgb() == UiTheme.GridLine.ToArgb() || grid.GridColor.ToArgb() == SystemColors.ControlDark.ToArgb())
            grid.GridColor = CellLine;
        var style = grid.DefaultCellStyle;
        int sel = style.SelectionBackColor.ToArgb();
        if (sel == UiTheme.AccentTint.ToArgb() || sel == Color.FromArgb(219, 234, 254).ToArgb() || sel == SystemColors.Highlight.ToArgb())
        {
            style.SelectionBackColor = SelectBack;
            style.SelectionForeColor = UiTheme.TextPrimary;
        }
        AttachRowMarker(grid);
    }

    static void AttachRowMarker(DataGridView grid)
    {
        // The table keeps handlers from being attached to the same grid twice. Being weak, it does
        // not keep closed grids alive.
        if (Marked.TryGetValue(grid, out _)) return;
        Marked.Add(grid, new object());

        // 색이 칠해진 셀은 선택되어도 제 바탕을 살짝 남색으로 섞어 보인다.
        grid.CellFormatting += (_, e) =>
        {
            if (e.RowIndex < 0) return;
            var style = e.CellStyle;
            if (style == null) return;
            // A cell whose selection colour was set on its own keeps that colour.
            if (style.SelectionBackColor.ToArgb() != grid.DefaultCellStyle.SelectionBackColor.ToArgb()) return;
            var back = style.BackColor;
            if (back.IsEmpty || back.A == 0 || IsPlain(grid, back)) return;
            // A tinted cell keeps 86% of its own colour and takes 14% of the navy when selected,
            // so the tint stays visible.
            style.SelectionBackColor = UiTheme.Blend(back, RowOutline, 0.14);
            style.SelectionForeColor = style.ForeColor.IsEmpty ? UiTheme.TextPrimary : style.ForeColor;
        };

        // 선택 행·현재 행에 남색 테두리를 그린다.
        grid.RowPostPaint += (_, e) =>
        {
            var g = e.Graphics;
            if (g == null) return;
            bool mark;
            if ((e.State & DataGridViewElementStates.Selected) != 0 || grid.Rows[e.RowIndex].Selected)
                mark = true;
            else if (grid.SelectionMode != DataGridViewSelectionMode.FullRowSelect)
                mark = grid.CurrentCell?.RowIndex == e.RowIndex;
            else
                mark = false;
            if (!mark) return;
            int left = e.RowBounds.Left + (grid.RowHeadersVisible ? grid.RowHeadersWidth : 0);
            // The outline stops at the right edge of the visible columns, even after horizontal
            // scrolling, so it never runs into the empty area.
            int width = Math.Min(e.RowBounds.Right - left,
                grid.Columns.GetColumnsWidth(DataGridViewElementStates.Visible) - grid.HorizontalScrollingOffset);
            if (width <= 4) return;
            RowMarksForTest++;
            // One pixel is taken off each size because DrawRectangle draws one pixel past the
            // given width and height.
            g.DrawRectangle(RowPen, left, e.RowBounds.Top, width - 2, e.RowBounds.Height - 2);
        };

        grid.Scroll += (_, e) =>
        {
            if (e.ScrollOrientation == ScrollOrientation.HorizontalScroll)
                grid.Invalidate();
        };

        int lastRow = -1;
        grid.CurrentCellChanged += (_, _) =>
        {
            // In full-row mode the outline follows the selection, and RowPostPaint already handles
            // that.
            if (grid.SelectionMode == DataGridViewSelectionMode.FullRowSelect) return;
            int row = grid.CurrentCell?.RowIndex ?? -1;
            if (row == lastRow) return;
            // The old row may have been removed since, so its index is checked before repainting.
            if (lastRow >= 0 && lastRow < grid.RowCount)
                grid.InvalidateRow(lastRow);
            if (row >= 0)
                grid.InvalidateRow(row);
            lastRow = row;
        };
    }

    static bool IsPlain(DataGridView grid, Color back)
    {
        int argb = back.ToArgb();
        return argb == Color.White.ToArgb()
            || argb == InputCell.ToArgb()
            || argb == grid.DefaultCellStyle.BackColor.ToArgb()
            || argb == grid.AlternatingRowsDefaultCellStyle.BackColor.ToArgb()
            || argb == grid.RowsDefaultCellStyle.BackColor.ToArgb()
            || argb == UiTheme.PanelBg.ToArgb();
    }

    internal sealed record Palette(
        Color Gutter, Color Head, Color Tools, Color GridHead, Color Total, Color TotalText, Color Info,
        Color GridHeadText);

    // 족보별 파생 팔레트 — 값은 기존 상수이며 process-wide UI 상태는 만들지 않는다.
    public static Palette For(TransactionKind kind) => kind == TransactionKind.Sale ? Sale : Purchase;
    public static readonly Color GridHead = Color.FromArgb(70, 85, 104);     // 그리드 머리행과 같은 다크 슬레이트
    public static readonly Color CommonHead = Color.FromArgb(217, 225, 234);
    public static readonly Color CommonTotal = Color.FromArgb(242, 226, 198); // 그리드 합계행과 같은 따뜻한 흰색
    // 그리드 격자는 옅은 슬레이트 하나로 통일한다.
    public static readonly Color CellLine = Color.FromArgb(180, 189, 200);
    // 그리드 셀 선택 배경 — 여러 기본 선택색을 이 파란 음영 하나로 묶는다.
    public static readonly Color SelectBack = Color.FromArgb(182, 210, 243);
    // 행 강조의 색과 테두리 선.
    // 파랑(선택 계열)은 같은 색 음영에 묻혀 버려 지금은 진한 남색으로 돌렸다.
    public static readonly Color RowOutline = Color.FromArgb(30, 58, 138);
    static readonly Pen RowPen = new(RowOutline, 1);
    static readonly ConditionalWeakTable<DataGridView, object> Marked = new();

    // 일반 버튼 — 면색·테두리·호버.
    public static readonly Color Button = Color.FromArgb(238, 240, 242);
    public static readonly Color ButtonBorder = Color.FromArgb(169, 178, 189);
    public static readonly Color ButtonHover = Color.FromArgb(226, 230, 234);

    // 입력 셀(편집 가능 표시) — 품목 표 이름·수량·단가 셀.
    public static readonly Color InputCell = Color.FromArgb(255, 244, 217);

    static readonly Palette Sale = new(
        Color.FromArgb(201, 207, 203), Color.FromArgb(221, 232, 223), Color.FromArgb(228, 231, 229),
        Color.FromArgb(196, 211, 203), Color.FromArgb(242, 226, 198), Color.FromArgb(90, 52, 16),
        Color.FromArgb(230, 224, 240), Color.FromArgb(30, 43, 37));
    static readonly Palette Purchase = new(
        Color.FromArgb(196, 205, 216), Color.FromArgb(205, 221, 238), Color.FromArgb(226, 231, 238),
        Color.FromArgb(195, 211, 230), Color.FromArgb(242, 226, 198), Color.FromArgb(90, 52, 16),
        Color.FromArgb(230, 224, 240), Color.FromArgb(26, 42, 60));
}
