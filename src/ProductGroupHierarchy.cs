/*
 * Works out each product's role in its item group for the grid badges. Products are grouped by
 * trimmed standard name, ignoring case. In each group with at least two active members, one parent
 * is chosen, and every other member is marked subdivided or variant by comparing its measure with
 * the parent's. The resulting Id-keyed map is meant to be read back through the row resolver
 * passed to AttachGridBadges. That method hooks the tooltip and painting events, which do nothing
 * while the static BadgesEnabled flag is false. ShouldPreferSameGroup separately decides whether
 * an edited product should keep its existing group.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;

namespace JalvaTec
{
    /// <summary>상품의 품목그룹 내 계급 — 묶음·소분·파생을 같은 품목그룹으로 두고 시각적으로 구분한다.</summary>
    internal enum ProductGroupRole
    {
        /// <summary>
        /// No group role: BadgeLabel and BuildToolTip both give an empty string, and nothing is
        /// drawn.
        /// </summary>
        None,
        /// <summary>대표(부모) 상품 — 품목그룹의 기준 규격(예: 1kg)</summary>
        Parent,
        /// <summary>소분(하위) 상품 — 부모 규격의 나눔/분량 단위(예: 100g 소분)</summary>
        ChildSubdivided,
        /// <summary>파생(하위) 상품 — 부모 규격의 배수·묶음 등(예: 30kg 박스)</summary>
        ChildVariant
    }

    /// <summary>읽기전용 행의 품목그룹 배지 정보</summary>
    internal readonly record struct ProductGroupBadgeInfo(
        ProductGroupRole Role,
        string GroupName,
        int GroupCount,
        string ParentCode,
        string ParentName,
        string ParentSpecUnit)
    {
        /// <summary>
        /// A default instance has Role None, so a resolver can return default for rows that need no
        /// badge.
        /// </summary>
        public bool HasBadge => Role != ProductGroupRole.None;

        /// <summary>행에 표시하는 작은 계급 라벨</summary>
        public string BadgeLabel => Role switch
        {
            ProductGroupRole.Parent => "대표",
            ProductGroupRole.ChildSubdivided => "소분",
            ProductGroupRole.ChildVariant => "파생",
            _ => ""
        };

        /// <summary>마우스오버 설명 툴팁</summary>
        public string BuildToolTip() => Role switch
        {
            ProductGroupRole.Parent =>
                $"대표(부모) 상품 — 품목그룹 '{GroupName}' (총 {GroupCount}종 묶음 · 하위 소분·파생 {GroupCount - 1}종)",
            ProductGroupRole.ChildSubdivided =>
                $"└ 소분(자식) 상품 — 품목그룹 '{GroupName}' · 대표상품: {(ParentCode.Length > 0 ? "[" + ParentCode + "] " : "")}{ParentName}{(ParentSpecUnit.Length > 0 ? " (" + ParentSpecUnit + ")" : "")}",
            ProductGroupRole.ChildVariant =>
                $"└ 파생(자식) 상품 — 품목그룹 '{GroupName}' · 대표상품: {(ParentCode.Length > 0 ? "[" + ParentCode + "] " : "")}{ParentName}{(ParentSpecUnit.Length > 0 ? " (" + ParentSpecUnit + ")" : "")}",
            _ => ""
        };
    }

    /// <summary>
    /// The static BadgesEnabled flag is shared by every grid passed to AttachGridBadges and is read
    /// on each event, so toggling it takes effect on the next repaint or tooltip request.
    /// </summary>
    internal static class ProductGroupHierarchy
    {
        /// <summary>
        /// 부모-자식 위계 배지 토글. 비활성이면 배지 페인터 / 툴팁 핸들러가 즉시 반환한다.
        /// </summary>
        internal static bool BadgesEnabled = false;

        /// <summary>
        /// 품목그룹(자사표준제품명이 동일)별 계급을 분석한다.
        /// 그룹 내 표준코드 루트(뒤 두 자리 00)·규격(매입단위 기준 분량) 기준으로 대표/소분/파생을 판정한다.
        /// </summary>
        public static Dictionary<long, ProductGroupBadgeInfo> Analyze(IReadOnlyList<Product> products)
        {
            // Keys are product Ids; products in no ranked group simply have no entry, so lookups
            // should use TryGetValue or fall back to default.
            var result = new Dictionary<long, ProductGroupBadgeInfo>(products.Count);
            if (products.Count == 0) return result;

            // Grouping is case-insensitive, so "Apple" and "APPLE" land in one group.
            var byStd = new Dictionary<string, List<Product>>(StringComparer.OrdinalIgnoreCase);
            foreach (var p in products)
            {
                // Products with an Id of zero or less are left out, so they can never receive a
                // badge.
                if (p.Id <= 0) continue;
                // StandardName is trimmed without a null check, so every product passed in must
                // have a non-null StandardName.
                var standard = p.StandardName.Trim();
                // Blank standard names and one fixed category are excluded from grouping entirely.
                if (standard.Length == 0 || p.Category == "부대비용") continue;
                if (!byStd.TryGetValue(standard, out var list))
                {
                    list = new List<Product>();
                    byStd[standard] = list;
                }
                list.Add(p);
            }

            foreach (var (_, all) in byStd)
            {
                // 활성 상품이 2개 이상인 품목그룹만 계급 표시(단독 상품은 배지 없음)
                var active = all.Where(p => p.IsActive).ToList();
                // A group with fewer than two active members gets no entries at all, including for
                // its inactive members.
                if (active.Count < 2) continue;

                // The displayed group name comes from the first active member, so its casing may
                // differ from other members under the case-insensitive key.
                var standard = active[0].StandardName.Trim();
                var parent = PickParent(active, standard);
                var parentMeasure = EffectiveMeasure(parent);
                var parentSpecUnit = FormatSpecUnit(parent.Spec, parent.Unit);
                // GroupCount counts active members only; the parent tooltip shows GroupCount - 1
                // as the number of children.
                var groupCount = active.Count;

                // This loops over all members, not just active ones, so inactive products in a
                // ranked group still get a child role.
                foreach (var p in all)
                {
                    // Identity is compared by Id, so the parent is the single member marked
                    // Parent.
                    if (p.Id == parent.Id)
                    {
                        result[p.Id] = new ProductGroupBadgeInfo(
                            ProductGroupRole.Parent, standard, groupCount,
                            parent.Code.Trim(), parent.Name.Trim(), parentSpecUnit);
                        continue;
                    }

                    var measure = EffectiveMeasure(p);
                    // The two measures are comparable only when both exist, both are positive and
                    // both share the same base unit.
                    bool sameDim = parentMeasure is { Quantity: > 0 } pm && measure is { Quantity: > 0 } m
                                   && pm.BaseUnit == m.BaseUnit;
                    // For a 1 kg parent, a 0.1 kg member becomes subdivided, while a 30 kg member,
                    // another 1 kg member, or a piece-counted member all become variants.
                    var role = sameDim && measure!.Value.Quantity < parentMeasure!.Value.Quantity
                        ? ProductGroupRole.ChildSubdivided
                        : ProductGroupRole.ChildVariant;
                    result[p.Id] = new ProductGroupBadgeInfo(
                        role, standard, groupCount, parent.Code.Trim(), parent.Name.Trim(), parentSpecUnit);
                }
            }

            return result;
        }

        /// <summary>
        /// 그룹 내 대표(부모) 선정: ① 뒤 두 자리 00인 표준코드(루트) ② 이름이 그룹명과 같음
        /// ③ 규격이 큰 것 ④ 코드가 등록 순서상 작은(먼저 생성된) 것 순으로 우선한다.
        /// </summary>
        internal static Product PickParent(IReadOnlyList<Product> candidates, string groupName)
        {
            // Descending order on a bool puts true first, so a six-digit code ending in 00
            // outranks everything else, then an exact name match, then the larger measure. After
            // that the lower numeric code wins, and Id breaks any remaining tie. First throws on
            // an empty list; Analyze always passes at least two candidates.
            return candidates
                .OrderByDescending(p => IsOfficialRootCode(p.Code))
                .ThenByDescending(p => p.Name.Trim().Equals(groupName, StringComparison.OrdinalIgnoreCase))
                .ThenByDescending(p => EffectiveMeasure(p)?.Quantity ?? 0m)
                .ThenBy(p => NumericCodeOrder(p.Code))
                .ThenBy(p => p.Id)
                .First();
        }

        /// <summary>공식 표준코드 루트 — 6자리 숫자이며 뒤 두 자리가 00</summary>
        internal static bool IsOfficialRootCode(string? code)
        {
            // Examples: "123400" is a root, while "123401" and "12340" are not.
            var c = (code ?? "").Trim();
            return c.Length == 6 && c.All(char.IsDigit) && c.EndsWith("00", StringComparison.Ordinal);
        }

        private static long NumericCodeOrder(string? code)
        {
            // Codes that are empty, longer than 12 characters or not all digits sort last via
            // long.MaxValue. Twelve digits always fit in a long, and leading zeros are ignored, so
            // "000123" sorts as 123.
            var c = (code ?? "").Trim();
            return c.Length > 0 && c.Length <= 12 && c.All(char.IsDigit) && long.TryParse(c, out var n)
                ? n
                : long.MaxValue;
        }

        /// <summary>상품의 매입단위 기준 분량(NominalQuantityInBase 우선, 없으면 규격·단위 파싱)</summary>
        private static PackageMeasure? EffectiveMeasure(Product p)
        {
            // NominalQuantityInBase wins only when it is positive and the base unit normalizes to
            // a non-empty value (g and ml scaled to kg and L). Otherwise Spec and Unit are parsed,
            // giving null when parsing fails.
            return PackageMeasure.Resolve(p.NominalQuantityInBase, p.BaseUnit, p.Spec, p.Unit);
        }

        /// <summary>
        /// "1kg" with a different unit gives "1kg/unit", identical values give just one of them,
        /// and a missing side gives the other. Two blanks give "", which makes the tooltip omit the
        /// parentheses.
        /// </summary>
        private static string FormatSpecUnit(string? spec, string? unit)
        {
            var s = (spec ?? "").Trim();
            var u = (unit ?? "").Trim();
            if (s.Length > 0 && u.Length > 0)
                return s.Equals(u, StringComparison.OrdinalIgnoreCase) ? s : s + "/" + u;
            return s.Length > 0 ? s : u;
        }

        /// <summary>
        /// 지정 문자열 컬럼에 품목그룹 배지/툴팁을 부착한다(읽기전용 DataGridView).
        /// </summary>
        public static void AttachGridBadges(DataGridView grid, Func<int, ProductGroupBadgeInfo> resolver,
                                            string columnName = "Name")
        {
            // The resolver gets the grid row index and must map it to that row's badge info.
            grid.CellToolTipTextNeeded += (_, e) =>
            {
                if (!BadgesEnabled) return;
                // Header cells report index -1 and are skipped.
                if (e.RowIndex < 0 || e.ColumnIndex < 0) return;
                if (grid.Columns[e.ColumnIndex].Name != columnName) return;
                if (grid.Rows[e.RowIndex].IsNewRow) return;
                var info = resolver(e.RowIndex);
                // A tooltip already supplied for the cell is never overwritten.
                if (info.HasBadge && string.IsNullOrEmpty(e.ToolTipText))
                    e.ToolTipText = info.BuildToolTip();
            };

            grid.CellPainting += (_, e) =>
            {
                if (!BadgesEnabled) return;
                // The same guards as the tooltip handler apply, plus a null Graphics check.
                if (e.RowIndex < 0 || e.ColumnIndex < 0 || e.Graphics == null) return;
                if (grid.Columns[e.ColumnIndex].Name != columnName) return;
                if (grid.Rows[e.RowIndex].IsNewRow) return;
                // 편집 중인 셀은 편집 컨트롤이 칠해지므로 그리지 않음
                if (grid.IsCurrentCellInEditMode
                    && grid.CurrentCell?.RowIndex == e.RowIndex
                    && grid.CurrentCell?.ColumnIndex == e.ColumnIndex) return;

                var info = resolver(e.RowIndex);
                if (!info.HasBadge) return;

                // Selection state drives both the background and the parent badge's colour swap.
                bool selected = (e.State & DataGridViewElementStates.Selected) != 0;

                // Only the background, border, error icon and focus are drawn by the grid. The
                // cell's own content is omitted, because this handler draws the badge and text
                // itself and then marks the event handled.
                e.PaintBackground(e.ClipBounds, selected);
                e.Paint(e.ClipBounds,
                    DataGridViewPaintParts.Border | DataGridViewPaintParts.ErrorIcon | DataGridViewPaintParts.Focus);

                var g = e.Graphics;
                // Sizes are written for 96 DPI. S scales them and never returns less than 1 pixel;
                // at 144 DPI, S(5) gives 7.5, which rounds to 8.
                float scale = g.DpiX / 96f;
                int S(float v) => Math.Max(1, (int)Math.Round(v * scale));

                var cb = e.CellBounds;
                // x is a running left edge: it moves past the badge so the product name starts to
                // the right of it.
                int x = cb.X + S(5);

                // Antialiasing is turned on only for the badge shapes and restored in the finally
                // block.
                var oldSmooth = g.SmoothingMode;
                g.SmoothingMode = SmoothingMode.AntiAlias;
                try
                {
                    // The badge font is created and disposed on every paint.
                    using var badgeFont = new Font("맑은 고딕", 7.5f, FontStyle.Bold);
                    string label = info.BadgeLabel;

                    if (info.Role == ProductGroupRole.Parent)
                    {
                        // 대표 상품 — 별 도장 배지
                        var ts = TextRenderer.MeasureText(g, label, badgeFont, Size.Empty,
                                                          TextFormatFlags.NoPadding);
                        int starSize = S(9);
                        // Width = star area + label width + S(10) padding.
                        int bw = starSize + ts.Width + S(10);
                        // Height is at least S(17) or the text height plus S(3), whichever is
                        // larger, but capped at the cell height minus S(6). The badge is then
                        // centred vertically.
                        int bh = Math.Min(cb.Height - S(6), Math.Max(S(17), ts.Height + S(3)));
                        int by = cb.Y + (cb.Height - bh) / 2;
                        var rect = new Rectangle(x, by, bw, bh);

                        // In a selected row, the parent badge turns light with dark text so it
                        // stays readable on the selection colour.
                        var fill = selected ? Color.FromArgb(219, 234, 254) : Color.FromArgb(29, 78, 216);
                        var border = selected ? Color.FromArgb(30, 64, 175) : Color.FromArgb(30, 58, 138);
                        var textColor = selected ? Color.FromArgb(30, 58, 138) : Color.White;

                        using (var path = RoundedRect(rect, S(4)))
                        using (var brush = new SolidBrush(fill))
                        using (var pen = new Pen(border, 1f))
                        {
                            g.FillPath(brush, path);
                            g.DrawPath(pen, path);
                        }

                        // 별 마크(수제 폴리곤) — 대표 격식
                        int star = S(6);
                        // The mark sits S(4) in from the badge edge and is centred vertically.
                        int sx = rect.X + S(4);
                        int sy = rect.Y + (rect.Height - star) / 2;
                        using (var starBrush = new SolidBrush(textColor))
                        {
                            // Seven points: both bottom corners, raised sides, two dips and a
                            // centre peak touching the top; the bottom edge closes the shape.
                            var pts = new[]
                            {
                                new PointF(sx, sy + star),
                                new PointF(sx, sy + star * 0.35f),
                                new PointF(sx + star * 0.28f, sy + star * 0.62f),
                                new PointF(sx + star * 0.5f, sy + 0.5f),
                                new PointF(sx + star * 0.72f, sy + star * 0.62f),
                                new PointF(sx + star, sy + star * 0.35f),
                                new PointF(sx + star, sy + star)
                            };
                            g.FillPolygon(starBrush, pts);
                        }

                        // The label area starts after the mark so the text does not overlap it.
                        var textRect = new Rectangle(rect.X + starSize + S(4), rect.Y,
                                                     rect.Width - starSize - S(6), rect.Height);
                        TextRenderer.DrawText(g, label, badgeFont, textRect, textColor,
                            TextFormatFlags.Left | TextFormatFlags.VerticalCenter |
                            TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);

                        x = rect.Right + S(5);
                    }
                    else
                    {
                        // 자식 상품 — 디렉토리 트리 커넥터 + 태그
                        int elbow = S(9);
                        // Connector: a vertical line from near the cell top down to the middle,
                        // then a horizontal line to where the badge starts.
                        int lineX = x + S(2);
                        int midY = cb.Y + cb.Height / 2;
                        int top = cb.Y + S(5);

                        bool isSubdivided = info.Role == ProductGroupRole.ChildSubdivided;

                        // Teal is used for subdivided children and indigo for variants, with the
                        // line at least 1.4 pixels wide.
                        using (var pen = new Pen(
                            isSubdivided ? Color.FromArgb(13, 148, 136) : Color.FromArgb(99, 102, 241),
                            Math.Max(1.4f, 1.4f * scale)))
                        {
                            g.DrawLine(pen, lineX, top, lineX, midY);
                            // 가로 동선: 세로선 밑에서 배지까지는 여백 없이 잇는다
                            g.DrawLine(pen, lineX, midY, x + elbow, midY);
                        }

                        x += elbow + S(2);

                        var ts = TextRenderer.MeasureText(g, label, badgeFont, Size.Empty,
                                                          TextFormatFlags.NoPadding);
                        // Child badges have no mark, so their width is just the label plus S(9).
                        int bw = ts.Width + S(9);
                        int bh = Math.Min(cb.Height - S(6), Math.Max(S(17), ts.Height + S(3)));
                        int by = cb.Y + (cb.Height - bh) / 2;
                        var rect = new Rectangle(x, by, bw, bh);

                        // Child badge colours depend only on role, not on selection.
                        var fill = isSubdivided ? Color.FromArgb(204, 251, 241) : Color.FromArgb(224, 231, 255);
                        var border = isSubdivided ? Color.FromArgb(15, 118, 110) : Color.FromArgb(67, 56, 202);
                        var textColor = isSubdivided ? Color.FromArgb(17, 94, 89) : Color.FromArgb(55, 48, 163);

                        using (var path = RoundedRect(rect, S(4)))
                        using (var brush = new SolidBrush(fill))
                        using (var pen = new Pen(border, 1f))
                        {
                            g.FillPath(brush, path);
                            g.DrawPath(pen, path);
                        }

                        TextRenderer.DrawText(g, label, badgeFont, rect, textColor,
                            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter |
                            TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);

                        x = rect.Right + S(5);
                    }
                }
                finally
                {
                    g.SmoothingMode = oldSmooth;
                }

                // 상품명 텍스트(배지 오른쪽부터)
                string text = Convert.ToString(e.FormattedValue) ?? "";
                // The name is drawn only if more than S(4) pixels remain after the badge.
                if (text.Length > 0 && x < cb.Right - S(4))
                {
                    // Colours and font fall back to the grid's own values when the cell style
                    // lacks them.
                    var textFont = e.CellStyle?.Font ?? grid.Font;
                    var fore = selected
                        ? e.CellStyle?.SelectionForeColor ?? SystemColors.HighlightText
                        : e.CellStyle?.ForeColor ?? grid.ForeColor;
                    // S(3) is kept as a right margin, and EndEllipsis truncates long names.
                    var textRect = new Rectangle(x, cb.Y, cb.Right - x - S(3), cb.Height);
                    TextRenderer.DrawText(g, text, textFont, textRect, fore,
                        TextFormatFlags.Left | TextFormatFlags.VerticalCenter |
                        TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
                }

                // Marking the event handled stops the grid's default painting from drawing the
                // value over the badge.
                e.Handled = true;
            };
        }

        private static GraphicsPath RoundedRect(Rectangle rect, int radius)
        {
            var path = new GraphicsPath();
            // r is the arc diameter, twice the radius but no more than the shorter side. A
            // zero-sized rect falls back to a plain rectangle.
            int r = Math.Min(radius * 2, Math.Min(rect.Width, rect.Height));
            if (r <= 0) { path.AddRectangle(rect); return path; }
            // Four 90-degree corner arcs go clockwise from the top-left; CloseFigure joins them
            // with straight edges. The caller owns and disposes the path.
            path.AddArc(rect.X, rect.Y, r, r, 180, 90);
            path.AddArc(rect.Right - r, rect.Y, r, r, 270, 90);
            path.AddArc(rect.Right - r, rect.Bottom - r, r, r, 0, 90);
            path.AddArc(rect.X, rect.Bottom - r, r, r, 90, 90);
            path.CloseFigure();
            return path;
        }

        /// <summary>
        /// 편집 중인 제품이 기존 제품과 같은 품목그룹(자사표준제품명)에 남는 것이 맞는지 판정한다.
        /// </summary>
        public static bool ShouldPreferSameGroup(Product baseProduct, string newName, string? spec, string? unit, string? lastEditedField = null)
        {
            var baseName = baseProduct.Name?.Trim() ?? "";
            var currentName = newName?.Trim() ?? "";
            // An unchanged name, ignoring case and surrounding spaces, always keeps the group.
            if (currentName.Equals(baseName, StringComparison.OrdinalIgnoreCase)) return true;

            // Spec and unit are compared trimmed and case-insensitively, with null treated as
            // empty.
            bool specChanged = !(spec ?? "").Trim().Equals((baseProduct.Spec ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
            bool unitChanged = !(unit ?? "").Trim().Equals((baseProduct.Unit ?? "").Trim(), StringComparison.OrdinalIgnoreCase);

            // A renamed product whose spec and unit are unchanged is treated as a different item.
            if (!specChanged && !unitChanged) return false;

            bool isExplicitMeasureEdit = lastEditedField == "Spec" || lastEditedField == "Unit";
            // If the user last edited Spec or Unit directly, a measure change keeps the group
            // regardless of the name.
            if (isExplicitMeasureEdit) return true;

            string StripSpecAndParen(string s)
            {
                // Parenthesised segments are removed first.
                var noParen = System.Text.RegularExpressions.Regex.Replace(s, @"\([^)]*\)", "");
                // Runs of whitespace, digits and dots, each optionally followed by one of the
                // listed units, are removed. So "Apple 1kg (box)" and "Apple 500g" both reduce to
                // "Apple", and inner spaces vanish as well.
                return System.Text.RegularExpressions.Regex.Replace(noParen, @"[\s\d.]+(kg|g|KG|Kg|L|ml|mL|개|단|박스|봉|망|팩|통|소분)?", "").Trim();
            }

            var currentBaseName = StripSpecAndParen(currentName);
            var baseProductBaseName = StripSpecAndParen(baseName);

            // A base name that strips down to nothing never counts as a match.
            if (baseProductBaseName.Length > 0 && currentBaseName.Equals(baseProductBaseName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            return false;
        }
    }
}
