/*
 * Detects and repairs clipping in Windows Forms dialogs. FindClipped walks the control tree and
 * tracks each child's position against the visible area its ancestors leave it. It reports Clip
 * records for controls cut off at an edge, text that does not fit, and lists too short to show
 * three rows. FitToContent runs a bounded loop: lay out, let FixStrips enlarge the docked control,
 * absolute table row or column, or fixed container responsible, then let TryGrow enlarge the form
 * within the work area and undo growth that does not help. Fit, Apply and ScrollWhenTall only
 * clamp an oversized form to the screen. The static test hooks are shared by every call.
 */
namespace JalvaTec;

using System.Reflection;

// 대화상자 창 크기 맞추기.
// 글꼴이 크거나 내용이 늘면 안의 컨트롤이 창 밖으로 밀려나므로, 창이 화면을 넘지 않게 하면서
// '보여 줄 크기'와 '줄일 수 있는 크기'를 따로 잡고, 잘린 컨트롤을 찾아 늘린다.
internal static class DialogFit
{
    // 테스트 전용: AreaFor·CurrentArea 대신 쓸 작업 영역.
    internal static Rectangle? AreaOverrideForTest;

    /// <summary>
    /// Shortfalls are compared with "&gt; Tolerance", so a 1 px overflow counts as none and a 2 px
    /// overflow is reported.
    /// </summary>
    private const int Tolerance = 1;        // 이하 넘침은 측정 오차로 보고 무시한다

    // 테스트 전용: FitToContent 의 진행 기록.
    internal static Action<string>? TraceForTest;

    /// <summary>
    /// Both sides are clamped to the area, then the minimum is clamped to the shown size, so the
    /// minimum never exceeds it. Example: want 900x700, minimum 600x650, area 1280x600 gives show
    /// 900x600 and minimum 600x600.
    /// </summary>
    public static (Size Show, Size Minimum) Fit(Size want, Size minimum, Rectangle area)
    {
        int w = Math.Min(want.Width, area.Width), h = Math.Min(want.Height, area.Height);
        return (new(w, h), new(Math.Min(minimum.Width, w), Math.Min(minimum.Height, h)));
    }

    /// <summary>
    /// Uses the screen under the mouse cursor, not the screen the form is on.
    /// </summary>
    public static Rectangle CurrentArea() => AreaOverrideForTest ?? Screen.FromPoint(Cursor.Position).WorkingArea;

    // 테스트 전용 가짜 배율.
    internal static float? DpiFactorOverrideForTest;

    /// <summary>
    /// Scale relative to 96 DPI: 96 gives 1.0 and 144 gives 1.5.
    /// </summary>
    public static float DpiFactor(Control control) => DpiFactorOverrideForTest ?? control.DeviceDpi / 96f;

    // 디버그: 형제 컨트롤이 서로 겹친 곳. 스스로 그리는 컨트롤 안은 보지 않는다.
    internal static List<(Control A, Control B)> FindOverlaps(Control root)
    {
        var found = new List<(Control A, Control B)>();
        void Visit(Control parent)
        {
            // Controls that draw their own interior are neither compared inside nor descended
            // into.
            if (parent is DataGridView or ListView or TextBoxBase or ComboBox or UpDownBase
                or DateTimePicker or PictureBox)
                return;
            if (parent is not (TableLayoutPanel or FlowLayoutPanel or SplitContainer or TabControl or ToolStrip))
            {
                // 칸을 나누는 패널의 자식끼리는 비교하지 않는다. 도킹된 형제와 크기가 0인 것도 뺀다 —
                // 고정 위치 형제끼리가 실제 겹침이다.
                var kids = parent.Controls.Cast<Control>()
                    .Where(c => OwnVisible(c) && c.Dock == DockStyle.None && c.Width > 0 && c.Height > 0).ToList();
                for (int a = 0; a < kids.Count; a++)
                {
                    for (int b = a + 1; b < kids.Count; b++)
                    {
                        var o = Rectangle.Intersect(kids[a].Bounds, kids[b].Bounds);
                        // An overlap must exceed 2 px in both directions, so touching edges and
                        // thin slivers are ignored. Each pair appears once because b starts after
                        // a.
                        if (o.Width > 2 && o.Height > 2) found.Add((kids[a], kids[b]));
                    }
                }
            }
            // Recursion also enters layout panels that were skipped for comparison. It uses each
            // child's own flag, so children of a hidden ancestor are still checked.
            foreach (Control c in parent.Controls)     // 자기 상태가 켜진 것만
                if (OwnVisible(c)) Visit(c);
        }
        Visit(root);
        return found;
    }

    // 창이 화면보다 크면 화면에 맞게 줄이고, 스크롤 영역이 따로 없으면 창 자체를 스크롤하게 한다.
    public static bool ScrollWhenTall(Form form, Rectangle? area = null)
    {
        // Searches the whole subtree for a ScrollBody. If one exists, it is left to scroll the
        // content and the form itself is not made scrollable.
        bool HasScrollBody(Control g) => g is ScrollBody
            || g.Controls.Cast<Control>().Any(HasScrollBody);

        // Minimized and maximized forms are left alone. A false result means nothing was changed.
        if (form.IsDisposed || form.WindowState != FormWindowState.Normal) return false;
        // Area precedence is the argument first, then the test override, then the screen the form
        // overlaps.
        var work = area ?? AreaOverrideForTest ?? AreaFor(form);
        if (form.Height <= work.Height && form.Width <= work.Width) return false;
        // Captured before shrinking, so it holds the client size the content had room for.
        Size content = form.ClientSize;
        // The minimum is lowered first, because otherwise WinForms would raise the new Size back
        // up to MinimumSize.
        form.MinimumSize = new(Math.Min(form.MinimumSize.Width, work.Width),
            Math.Min(form.MinimumSize.Height, work.Height));
        form.Size = new(Math.Min(form.Width, work.Width), Math.Min(form.Height, work.Height));
        if (!HasScrollBody(form))
        {
            form.AutoScroll = true;
            // Only an axis that actually shrank gets a scroll extent, and 0 leaves the other axis
            // unscrolled. Example: content 800x900 and client 800x560 after shrinking give
            // AutoScrollMinSize 0x900.
            form.AutoScrollMinSize = new(content.Width > form.ClientSize.Width ? content.Width : 0,
                content.Height > form.ClientSize.Height ? content.Height : 0);
        }
        // Since the size now fits the work area, this keeps the whole frame on screen and moves it
        // only as far as needed.
        form.Location = new(Math.Max(work.Left, Math.Min(form.Left, work.Right - form.Width)),
            Math.Max(work.Top, Math.Min(form.Top, work.Bottom - form.Height)));
        return true;
    }

    /// <summary>
    /// Never grows the form, because the wanted size is its current size. Unlike ScrollWhenTall, it
    /// checks neither window state nor disposal, and it measures against the cursor's screen.
    /// </summary>
    public static void Apply(Form form, Rectangle? area = null)
    {
        var (show, minimum) = Fit(form.Size, form.MinimumSize, area ?? CurrentArea());
        form.MinimumSize = minimum;
        form.Size = show;
    }

    // 컨트롤 자신만의 보임 상태 — 상속한 Visible 은 부모가 숨으면 자식도 거짓이 된다.
    // 내부 _state 의 0x2 비트를 리플렉션으로 읽고, 못 읽으면 Visible 을 쓴다.
    private static readonly FieldInfo? StateField =
        typeof(Control).GetField("_state", BindingFlags.Instance | BindingFlags.NonPublic);

    /// <summary>
    /// Convert.ToInt64 accepts whatever integer type the boxed field has. If the field is not
    /// found, it falls back to the inherited Visible.
    /// </summary>
    internal static bool OwnVisible(Control control)
    {
        var state = StateField?.GetValue(control);
        return state is null ? control.Visible : (Convert.ToInt64(state) & 0x2L) != 0;
    }

    /// <summary>
    /// Right and Bottom are non-negative pixel amounts still needed. Why is a tag that FixStrips
    /// matches by exact string. The cutters are the ancestors whose inner edge does the cutting,
    /// and FixStrips starts growing from them.
    /// </summary>
    internal readonly record struct Clip(Control Control, int Right, int Bottom, string Why,
        Control? RightCutter = null, Control? BottomCutter = null)
    {
        public override string ToString()
        {
            // Trace text only: line breaks are flattened and the text is cut to 24 characters. A
            // cutter is shown only for a side that is actually short.
            string text = (Control.Text ?? "").Replace("\r", "").Replace("\n", " ");
            if (text.Length > 24) text = text[..24] + "…";
            return $"{Control.GetType().Name}[{Control.Name}]'{text}' {Why} +{Right}x+{Bottom} @{Control.Bounds}" +
                (BottomCutter is { } bc && Bottom > 0 ? $" (아래 끝: {bc.GetType().Name} {bc.Bounds})" : "") +
                (RightCutter is { } rc && Right > 0 ? $" (오른쪽 끝: {rc.GetType().Name} {rc.Bounds})" : "");
        }
    }

    /// <summary>
    /// A missing key counts as 0, so the largest request per key wins. Several clipped children of
    /// one panel do not add up.
    /// </summary>
    internal static void KeepMax<TKey>(Dictionary<TKey, int> map, TKey key, int value) where TKey : notnull => map[key] = Math.Max(map.GetValueOrDefault(key), value);
    internal static List<Clip> FindClipped(Control root, bool includeScroll = false)
    {
        List<Clip> clips = new();
        // Coordinates are relative to the root's client area, which is the first clip. The root is
        // the cutter until a deeper ancestor takes over.
        Walk(root, Point.Empty, new(Point.Empty, root.ClientSize), root, root, clips, includeScroll);
        return clips;
    }
    // 칸을 나누는 패널은 Padding 안쪽만 자식의 자리로 본다.
    private static bool KeepsPadding(Control c) => c is TableLayoutPanel or FlowLayoutPanel;

    /// <summary>
    /// Walk never descends into these, so their internal child controls are never judged. WebView2
    /// controls are matched by type-name prefix.
    /// </summary>
    private static bool Opaque(Control c) => c is DataGridView or ListView or TreeView or TextBoxBase or ListBox
        or ComboBox or UpDownBase or DateTimePicker or PictureBox or WebBrowser or PropertyGrid
        or MonthCalendar or ToolStrip or ProgressBar or TrackBar || c.GetType().Name.StartsWith("WebView2", StringComparison.Ordinal);
    // 잘렸을 때 눈에 보이는 컨트롤만 잘림 판정에 넣는다.
    private static bool Visual(Control c) => Opaque(c) || c.Controls.Count == 0 || c is GroupBox or TabControl || (c is Panel p && p.BorderStyle != BorderStyle.None);

    private static void Walk(Control parent, Point origin, Rectangle clip, Control rightCutter, Control bottomCutter, List<Clip> list, bool includeScroll)
    {
      if (Opaque(parent)) return;
      foreach (Control child in parent.Controls)
      {
        if (!OwnVisible(child)) continue;
        Rectangle r = new(origin.X + child.Left, origin.Y + child.Top, child.Width, child.Height);
        // 스크롤 영역 안(무한 클립)에서는 밖으로 나간 것을 잘림으로 보지 않는다.
        if (Visual(child) && clip.Width < 0x1FFFFFFF)
        {
            // Right and bottom overflow take precedence, and left or top overflow is recorded only
            // when neither exists. Example: clip right at 400 and a child spanning 350 to 420 give
            // rightCut 20.
            int rightCut = r.Right - clip.Right, bottomCut = r.Bottom - clip.Bottom;
            if (rightCut > Tolerance || bottomCut > Tolerance)
                list.Add(new(child, Math.Max(0, rightCut), Math.Max(0, bottomCut), "잘림(밖)", rightCutter, bottomCutter));
            else if (clip.Left - r.Left > Tolerance || clip.Top - r.Top > Tolerance)
                list.Add(new(child, Math.Max(0, clip.Left - r.Left), Math.Max(0, clip.Top - r.Top), "잘림(왼쪽·위)", rightCutter, bottomCutter));
        }
        // Text shortfall is recorded separately, so one control can appear twice in the list.
        if (TextShortfall(child) is { } text) list.Add(text);
        // 목록이 세 줄도 못 보일 만큼 납작하면 모자란 높이를 잡는다.
        if (child is DataGridView or ListBox or ListView or TreeView)
        {
            // With a font height of 15, the wanted height is 45, and a 30 px list yields a Bottom
            // of 15. FixStrips ignores this tag, so only form growth acts on it.
            int want = child.Font.Height * 3;
            if (child.Height < want) list.Add(new(child, 0, want - child.Height, "목록 납작", rightCutter, bottomCutter));
        }
        if (child.Controls.Count > 0 && !Opaque(child))
        {
            // The border is taken as equal on both sides. Example: width 200 with client width 196
            // puts the client area 2 px in.
            var center = new Point(Math.Max(0, (child.Width - child.ClientSize.Width) / 2),
                Math.Max(0, (child.Height - child.ClientSize.Height) / 2));
            Point inner = new(r.X + center.X, r.Y + center.Y);
            Rectangle innerClip = new(inner, child.ClientSize);
            // Table and flow panels place children only inside their Padding, so the clip shrinks
            // by it.
            if (KeepsPadding(child))
                innerClip = new(
                    inner.X + child.Padding.Left,
                    inner.Y + child.Padding.Top,
                    Math.Max(0, child.ClientSize.Width - child.Padding.Horizontal),
                    Math.Max(0, child.ClientSize.Height - child.Padding.Vertical));
            // 스크롤하는 컨트롤 안은 잘리지 않는다 — 내용이 스크롤 영역을 넘는 만큼만 따로 잡는다.
            if (child is ScrollableControl { AutoScroll: true } scroller)
            {
                // This is true only when FitToContent works on a fixed-border form.
                if (includeScroll)
                {
                    int width = 0, height = 0;
                    foreach (Control grandchild in scroller.Controls)
                    {
                        if (!OwnVisible(grandchild)) continue;
                        var m = grandchild.Dock == DockStyle.None ? grandchild.Margin : Padding.Empty;
                        width = Math.Max(width, grandchild.Right + m.Right);
                        height = Math.Max(height, grandchild.Bottom + m.Bottom);
                    }
                    // AutoScrollPosition is zero or negative when scrolled, so subtracting it
                    // gives unscrolled extents. Example: deepest bottom 500, margin 3, position 0,
                    // no padding and client height 400 give bottom 103. Docked children contribute
                    // no margin.
                    int right = width - scroller.AutoScrollPosition.X + scroller.Padding.Right - scroller.ClientSize.Width;
                    int bottom = height - scroller.AutoScrollPosition.Y + scroller.Padding.Bottom - scroller.ClientSize.Height;
                    if (right > Tolerance || bottom > Tolerance)
                        list.Add(new(child, Math.Max(0, right), Math.Max(0, bottom), "스크롤", child, child));
                }
                // Its width exceeds the 0x1FFFFFFF check above, which turns off edge clipping for
                // the scroller's children. A nested non-scrolling panel intersects it with its own
                // inner area, which makes it finite again.
                var scrolled = new Rectangle(-0x1FFFFFFF, -0x1FFFFFFF, 0x3FFFFFFF, 0x3FFFFFFF);
                Walk(child, inner, scrolled, child, child, list, includeScroll);
            }
            else
            {
                // 자식은 바깥 클립과 이 컨트롤 안쪽이 겹치는 곳에서만 보인다. 안쪽이 바깥 안에 다 들어오면
                // 이 컨트롤이 자르는 쪽이 된다.
                var limited = Rectangle.FromLTRB(
                    Math.Max(clip.Left, innerClip.Left), Math.Max(clip.Top, innerClip.Top),
                    Math.Min(clip.Right, innerClip.Right), Math.Min(clip.Bottom, innerClip.Bottom));
                // Whichever side of this control's inner area lies within the outer clip, this
                // control becomes that side's cutter; otherwise the outer cutter is kept.
                Walk(child, inner, limited,
                    innerClip.Right <= clip.Right ? child : rightCutter, innerClip.Bottom <= clip.Bottom ? child : bottomCutter, list, includeScroll);
            }
        }
      }
    }

    // 글자가 컨트롤 안에 다 들어가지 않는 만큼.
    private static Clip? TextShortfall(Control c)
    {
        // Controls without text report no text shortfall.
        if (c.Text.Length == 0) return null;
        Size need;
        if (c is Label l)
        {
            if (l.AutoEllipsis) return null;       // 공간이 모자라면 ... 으로 줄인다 — 넘침이 아니다
            // Measured at the current width, so wrapping shows up as extra height rather than
            // width.
            need = l.GetPreferredSize(new(Math.Max(1, l.Width), 0));
            // 짧은 한 줄 라벨은 한 줄로 쓸 때의 폭이 모자라면 줄바뀜으로 잡는다.
            if (!(l.AutoSize && l.Parent is not TableLayoutPanel)
                && l.Text.Length <= 16 && !l.Text.Contains('\n'))
            {
                // Applies only to labels that are not freely auto-sized, or that sit in a
                // TableLayoutPanel, with at most 16 characters and no newline. It returns the
                // single-line width gap and skips the height check.
                int wrap = l.GetPreferredSize(Size.Empty).Width - l.Width;
                if (wrap > Tolerance) return new Clip(c, wrap, 0, "글 줄바뀜");
            }
        }
        else if (c is ButtonBase b) need = ButtonTextNeed(b);
        else return null;
        // Only labels and buttons reach here. Both axes go through Tolerance before a Clip is
        // made.
        int right = need.Width - c.Width, bottom = need.Height - c.Height;
        return right <= Tolerance && bottom <= Tolerance ? null
            : new Clip(c, Math.Max(0, right), Math.Max(0, bottom), "글 잘림");
    }

    // 단추·체크박스가 글자를 다 보이는 데 필요한 크기.
    private static Size ButtonTextNeed(ButtonBase button)
    {
        // Only the text part is measured. The image part matters only as empty or not.
        var (image, text) = StandardUiIcons.Split(button.Text);
        // With mnemonics off, the ampersand is drawn literally, hence NoPrefix.
        TextFormatFlags flags = TextFormatFlags.NoPadding
            | (button.UseMnemonic ? TextFormatFlags.Default : TextFormatFlags.NoPrefix);
        if (button is CheckBox or RadioButton)
        {
            int box = 18 + button.Padding.Horizontal;
            // AutoSize check boxes report their own preferred size.
            if (button.AutoSize) return button.PreferredSize;
            // Text wraps beside the box area. The result width is capped at the current width, so
            // a check box can only be reported too short, never too narrow.
            var checkText = TextRenderer.MeasureText(text, button.Font,
                new(Math.Max(1, button.Width - box), int.MaxValue), flags | TextFormatFlags.WordBreak);
            return new Size(Math.Min(button.Width, checkText.Width + box),
                checkText.Height + button.Padding.Vertical);
        }
        // Push-button text is measured on one unbounded line.
        Size textSize = text.Length == 0 ? Size.Empty
            : TextRenderer.MeasureText(text, button.Font,
                new Size(int.MaxValue, int.MaxValue), flags | TextFormatFlags.SingleLine);
        float dpi = button.DeviceDpi / 96f;
        // Extra width applies only to a StandardActionButton with an image part, scaled by DPI.
        // Example: text present at factor 1.5 gives ceil(40.5) = 41.
        int imageWidth = image.Length == 0 || button is not StandardActionButton ? 0
            : (int)Math.Ceiling((text.Length == 0 ? 20 : 27) * dpi);
        // Example: a flat border of size 1 gives 4, while any other style adds 6.
        int border = button.FlatStyle == FlatStyle.Flat ? button.FlatAppearance.BorderSize * 2 + 2 : 6;
        // Only side-by-side layouts add the image's own width.
        if (button.Image is not null && button.TextImageRelation is TextImageRelation.ImageBeforeText or TextImageRelation.TextBeforeImage)
            imageWidth += button.Image.Width;
        // Whenever image width was added, the height is at least 16 px scaled by DPI.
        return new Size(textSize.Width + imageWidth + button.Padding.Horizontal + border,
            Math.Max(textSize.Height, imageWidth > 0 ? (int)(16 * dpi) : 0) + button.Padding.Vertical + 2);
    }

    // 잘린 컨트롤이 없어질 때까지 칸을 늘리고, 그래도 모자라면 화면 안에서 창을 키운다.
    // 키워도 나아지지 않는 쪽은 되돌린다.
    public static void FitToContent(Form form, Rectangle? area = null)
    {
        // Minimized, maximized and disposed forms are skipped.
        if (form.IsDisposed || form.WindowState != FormWindowState.Normal) return;
        var work = area ?? AreaOverrideForTest ?? AreaFor(form);
        Size startSize = form.Size;
        Point startLocation = form.Location;
        // 크기가 고정된 창은 스크롤 영역 안의 넘침도 창 크기로 채운다.
        bool fixedSize = form.FormBorderStyle is FormBorderStyle.FixedDialog or FormBorderStyle.FixedSingle
            or FormBorderStyle.FixedToolWindow or FormBorderStyle.Fixed3D;
        // This caps the grow-and-remeasure cycles even if shortfalls never vanish.
        const int maxPasses = 8;
        for (int pass = 0; pass < maxPasses; pass++)
        {
            // Layout first, so bounds reflect sizes changed in the previous pass.
            form.PerformLayout();
            bool corrected = FixStrips(FindClipped(form, fixedSize));
            if (corrected) form.PerformLayout();
            (int shortRight, int shortBottom) = Shortfall(form, fixedSize);
            if (TraceForTest is { } trace) trace($"pass {pass}: size {form.Size} 넘침 +{shortRight}x+{shortBottom} 띠 {(corrected ? "늘림" : "-")} | "
                + string.Join(" ; ", FindClipped(form, fixedSize).OrderByDescending(c => Math.Max(c.Right, c.Bottom)).Take(2)));
            // The form is done once no clip needs width or height.
            if (shortRight <= 0 && shortBottom <= 0) break;
            // Width is tried first. The bottom shortfall is measured again afterwards, because a
            // wider form can rewrap text and need less height.
            bool grew = TryGrow(form, work, fixedSize, true, shortRight);
            if (shortBottom > 0) grew |= TryGrow(form, work, fixedSize, false, Shortfall(form, fixedSize).bottom);
            // Stop when neither strips nor form changed; a pass with progress repeats.
            if (!grew && !corrected) break;
        }
        // If nothing grew, the location is left untouched.
        if (form.Size == startSize) return;
        Point location = form.Location;
        // A centered form that has not moved is shifted back by half its growth. Example: growing
        // 100 px wider moves it 50 px left.
        if (form.StartPosition is FormStartPosition.CenterScreen or FormStartPosition.CenterParent && location == startLocation)
            location = new(location.X - (form.Width - startSize.Width) / 2, location.Y - (form.Height - startSize.Height) / 2);
        // 처음 자리가 화면에 걸려 있던 창만 화면 안으로 끌어 들인다.
        if (work.IntersectsWith(new(startLocation, startSize)))
            location = new(Math.Max(work.Left, Math.Min(location.X, work.Right - form.Width)),
                Math.Max(work.Top, Math.Min(location.Y, work.Bottom - form.Height)));
        // A frame that started off all screens keeps its position, shifted only by recentering.
        form.Location = location;
    }

    // 잘린 만큼을 늘릴 수 있는 컨트롤·표의 행·열을 찾아 늘린다.
    private static bool FixStrips(List<Clip> clips)
    {
        // Requests are gathered first and applied once, so overlapping clips do not compound.
        var heights = new Dictionary<Control, int>();
        var widths = new Dictionary<Control, int>();
        var rows = new Dictionary<(TableLayoutPanel, int), int>();
        var columns = new Dictionary<(TableLayoutPanel, int), int>();

        // Climbs from start toward the form. It stops at the first ancestor that can take the
        // extra size: a docked edge strip, a single-span absolute table row or column, or a
        // fixed-size container. It continues only through stretched or Fill-docked ancestors.
        void WithNeed(Control? start, int add, bool vertical)
        {
            // It stops at the Form, because growing the window is left to TryGrow.
            for (Control? g = start; add > 0 && g != null && g is not Form; g = g.Parent)
            {
                bool docked = vertical ? g.Dock is DockStyle.Top or DockStyle.Bottom
                    : g.Dock is DockStyle.Left or DockStyle.Right;
                // Top and Bottom docking fixes only the height, so such a strip can take vertical
                // growth; AutoSize strips are passed over.
                if (docked && !g.AutoSize)
                {
                    KeepMax(vertical ? heights : widths, g, add);
                    return;
                }
                if (g.Parent is TableLayoutPanel table)
                {
                    var cell = table.GetPositionFromControl(g);
                    if (cell.Row >= 0 && cell.Column >= 0)
                    {
                        int index = vertical ? cell.Row : cell.Column;
                        int count = vertical ? table.RowStyles.Count : table.ColumnStyles.Count;
                        // Percent and AutoSize rows, and spanning controls, are not resized here.
                        if (index < count
                            && (vertical ? table.RowStyles[index].SizeType : table.ColumnStyles[index].SizeType) == SizeType.Absolute
                            && (vertical ? table.GetRowSpan(g) : table.GetColumnSpan(g)) == 1)
                        {
                            KeepMax(vertical ? rows : columns, (table, index), add);
                            return;
                        }
                        bool stretched = g.Dock == DockStyle.Fill || (vertical
                            ? (g.Anchor & (AnchorStyles.Top | AnchorStyles.Bottom)) == (AnchorStyles.Top | AnchorStyles.Bottom)
                            : (g.Anchor & (AnchorStyles.Left | AnchorStyles.Right)) == (AnchorStyles.Left | AnchorStyles.Right));
                        // An empty container other than the clipped control itself is not grown.
                        if (!stretched && !g.AutoSize && (g.Controls.Count > 0 || g == start))
                        {
                            KeepMax(vertical ? heights : widths, g, add);
                            return;
                        }
                        // A stretched cell follows its table, so the search moves on to the table.
                        if (stretched) continue;
                        return;
                    }
                }
                if (g.Parent is FlowLayoutPanel && g.Dock == DockStyle.None && !g.AutoSize
                    && (g.Controls.Count > 0 || g == start))
                {
                    KeepMax(vertical ? heights : widths, g, add);
                    return;
                }
                // Only Fill-docked controls pass the need to their parent; anything else ends the
                // search.
                if (g.Dock != DockStyle.Fill) return;
            }
        }

        foreach (var c in clips)
        {
            // Short lists are left to form growth.
            if (c.Why == "목록 납작") continue;
            // Text clips grow the control itself, while position clips grow the ancestor that cuts
            // it.
            if (c.Why is "글 잘림" or "글 줄바뀜") { WithNeed(c.Control, c.Bottom, true); WithNeed(c.Control, c.Right, false); }
            else { WithNeed(c.BottomCutter, c.Bottom, true); WithNeed(c.RightCutter, c.Right, false); }
        }
        // 모은 몫을 한꺼번에 늘린다.
        foreach (var (g, add) in heights) g.Height += add;
        foreach (var (g, add) in widths) g.Width += add;
        // Absolute row heights and column widths are pixels, so adding works directly.
        foreach (var ((table, row), add) in rows) table.RowStyles[row].Height += add;
        foreach (var ((table, column), add) in columns) table.ColumnStyles[column].Width += add;
        // True when any strip was resized, which keeps the FitToContent loop going.
        return heights.Count + widths.Count + rows.Count + columns.Count > 0;
    }

    /// <summary>
    /// The soft flag decides whether overflow inside scrollers counts. Example: width 800, add 120
    /// and work width 880 try 880.
    /// </summary>
    private static bool TryGrow(Form form, Rectangle work, bool soft, bool horizontal, int add)
    {
        if (add <= 0) return false;
        var size = form.Size;
        var minimum = form.MinimumSize;
        Size next = horizontal ? new(Math.Min(work.Width, size.Width + add), size.Height)
            : new(size.Width, Math.Min(work.Height, size.Height + add));
        if (next == size) return false;
        Resize(form, next);
        form.PerformLayout();
        var (right, bottom) = Shortfall(form, soft);
        // Growth is kept only when the shortfall on that axis fell below the added amount.
        // Example: add 120 and still 120 short means undo.
        if ((horizontal ? right : bottom) < add) return true;
        // Resize can lower the minimum or, for AutoSize forms, set it to the size, so the minimum
        // is restored before and after.
        form.MinimumSize = minimum;
        Resize(form, size);
        form.MinimumSize = minimum;
        form.PerformLayout();
        if (TraceForTest is { } trace) trace($"  {(horizontal ? "가로" : "세로")} +{add} 키워도 그대로 — 되돌림");
        return false;
    }

    private static (int right, int bottom) Shortfall(Form form, bool soft)
    {
        var clips = FindClipped(form, soft);
        // Each axis takes its own maximum, possibly from different controls.
        return clips.Count == 0 ? (0, 0) : (clips.Max(c => c.Right), clips.Max(c => c.Bottom));
    }

    private static void Resize(Form form, Size size)
    {
        // A MaximumSize side of 0 means no limit. Only a limit that would block the new size is
        // raised.
        if (form.MaximumSize.Width > 0 && form.MaximumSize.Width < size.Width || form.MaximumSize.Height > 0 && form.MaximumSize.Height < size.Height)
            form.MaximumSize = new(form.MaximumSize.Width > 0 ? Math.Max(form.MaximumSize.Width, size.Width) : 0,
                form.MaximumSize.Height > 0 ? Math.Max(form.MaximumSize.Height, size.Height) : 0);
        // An auto-sized form takes its size from layout, so the size is imposed through
        // MinimumSize.
        if (form.AutoSize)
        {
            form.MinimumSize = size;
            return;
        }
        // The minimum is lowered when it would stop the form from shrinking back.
        if (form.MinimumSize.Width > size.Width || form.MinimumSize.Height > size.Height)
            form.MinimumSize = new(Math.Min(form.MinimumSize.Width, size.Width),
                Math.Min(form.MinimumSize.Height, size.Height));
        form.Size = size;
    }

    // 창이 걸친 화면의 작업 영역. 어느 화면에도 걸치지 않으면 마우스가 있는 화면.
    private static Rectangle AreaFor(Form form)
    {
        // The loop only checks that some screen overlaps the frame. Screen.FromRectangle then
        // picks the screen with the largest overlap.
        var frame = form.Bounds;
        foreach (var screen in Screen.AllScreens)
            if (screen.WorkingArea.IntersectsWith(frame))
                return Screen.FromRectangle(frame).WorkingArea;
        return CurrentArea();
    }

    // 컨트롤이 root 까지 모든 부모의 안쪽에 다 들어가 있는지.
    internal static bool FullyInside(Control control, Control root)
    {
        // Uses the inherited Visible, so a control under a hidden parent fails.
        if (!control.Visible) return false;
        var m = control.Bounds;
        for (Control? p = control.Parent; p != null; p = p.Parent)
        {
            // m starts in the parent's client coordinates and is offset by each parent's position
            // to climb one level. It fails if root is never reached.
            if (!p.ClientRectangle.Contains(m)) return false;
            if (p == root) return true;
            m.Offset(p.Left, p.Top);
        }
        return false;
    }
}
