namespace JalvaTec;

/// <summary>
/// 대화창 색 영역 — 바탕, 단추 줄, 제목 글씨를 칠해 영역이 한눈에 보이게 합니다.
/// </summary>
internal static class DialogZones
{
    public static readonly Color Body = Color.FromArgb(233, 237, 242);
    public static readonly Color Footer = Color.FromArgb(205, 217, 231);
    public static readonly Color SectionText = EntryZoneColors.GridHead;

    /// <summary>칠한 창에 붙이는 표시. 한 번 칠했으면 다시 하지 않습니다.</summary>
    private sealed class ZoneTag { }

    internal static bool AppliedForTest(Form f) => f.Tag is ZoneTag;

    public static void Apply(Form f)
    {
        // With EntryZoneColors.Enabled off, no form is colored.
        if (!EntryZoneColors.Enabled || f.Tag is ZoneTag) return;
        f.Tag ??= new ZoneTag();
        // If Tag already held another object, ??= keeps it and the form is left uncolored rather
        // than losing its Tag.
        if (f.Tag is not ZoneTag) return;
        // 단추 줄 = 기본 단추나 마지막 파란 「저장」 단추가 놓인 칸
        var buttonRow = (f.AcceptButton as Button
            ?? All(f).OfType<Button>().LastOrDefault(b => b.Text.StartsWith("저장", StringComparison.Ordinal)
                && b.BackColor.B > b.BackColor.R + 60))?.Parent;
        // 단추 칸이 아래에 붙은 패널 안에 있으면 그 패널까지 단추 줄로 봄
        if (buttonRow?.Parent is Panel host && host.Dock == DockStyle.Bottom)
            buttonRow = host;
        // 너무 높거나 입력 칸을 담은 칸은 단추 줄로 보지 않습니다
        if (buttonRow != null && (buttonRow.Height > 90
            || buttonRow.Controls.OfType<Control>().Any(c =>
                c is TextBoxBase or ComboBox or DataGridView)))
            buttonRow = null;

        f.BackColor = Body;
        foreach (Control c in All(f))
        {
            // The first matching case wins, so input controls listed first are never recolored by
            // the cases below.
            switch (c)
            {
                // 입력 칸은 칠하지 않음
                case TextBoxBase or ComboBox or NumericUpDown
                                            or DateTimePicker or ListBox or DataGridView
                                            or PictureBox:
                    break;
                // 흰 바탕의 납작한 단추만 단추 색으로
                case Button b when b.BackColor.R >= 240 && b.BackColor.G >= 240 && b.BackColor.B >= 240
                                   && b.FlatStyle == FlatStyle.Flat:
                    b.BackColor = EntryZoneColors.Button;
                    b.FlatAppearance.BorderColor = EntryZoneColors.ButtonBorder;
                    b.FlatAppearance.MouseOverBackColor = EntryZoneColors.ButtonHover;
                    break;
                // 굵은 제목 글씨(크거나 파란 글씨, 파랗거나 어두운 글씨)는 제목색으로
                case Label { Font.Bold: true } l when (l.Font.Size >= 10 || IsBlue(l.ForeColor))
                    && (IsBlue(l.ForeColor) || IsDark(l.ForeColor)):
                    l.ForeColor = SectionText;
                    break;
                case Panel or GroupBox or UserControl:
                    if (IsPlain(c.BackColor) && !DrawsItself(c))
                        c.BackColor = Body;
                    break;
            }
        }

        // Runs after the loop so Footer overrides the Body color set there. A button placed
        // directly on the form is not treated as a footer, which would recolor the whole form.
        // Only panels, including layout panels, get the footer color.
        if (buttonRow is not null && buttonRow != f)
            foreach (var pane in All(buttonRow).Prepend(buttonRow).OfType<Panel>())
                pane.BackColor = Footer;
    }

    /// <summary>
    /// Compared by ToArgb because Color equality also compares names, so a named color would not
    /// match the same ARGB value. Transparent counts as plain.
    /// </summary>
    private static bool IsPlain(Color c) =>
        c.A == 0 || c == SystemColors.Control
        || c.ToArgb() == Color.White.ToArgb()
        || c.ToArgb() == SystemColors.Control.ToArgb()
        || c.ToArgb() == Color.FromArgb(243, 244, 246).ToArgb()
        || c.ToArgb() == Color.FromArgb(248, 250, 252).ToArgb();

    /// <summary>
    /// Example: (30, 90, 220) is blue, since 220 ≥ 192, 220 &gt; 30 + 80 and 220 &gt; 90 + 40.
    /// </summary>
    private static bool IsBlue(Color c) => c.B >= 192 && c.B > c.R + 80 && c.B > c.G + 40;

    /// <summary>
    /// Example: (64, 64, 80) is dark, since all channels are low and red and green differ by under
    /// 32.
    /// </summary>
    private static bool IsDark(Color c) => c.ToArgb() == SystemColors.ControlText.ToArgb()
        || (c.R < 112 && c.G < 112 && c.B < 128 && Math.Abs(c.R - c.G) < 32);

    /// <summary>
    /// 이 프로그램 안에서 OnPaint·OnPaintBackground 를 다시 쓴 컨트롤은
    /// 스스로 그리므로 바탕색을 바꾸지 않습니다.
    /// </summary>
    private static bool DrawsItself(Control c)
    {
        var t = c.GetType();
        // Plain containers return early without reflection.
        if (t == typeof(Panel) || t == typeof(TableLayoutPanel)
            || t == typeof(FlowLayoutPanel) || t == typeof(GroupBox)) return false;
        // Finds the most-derived OnPaint, inherited or not. If it is declared in the control's own
        // assembly, the control counts as painting itself.
        Type? onPaint = t.GetMethod("OnPaint",
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance,
            null, new[] { typeof(PaintEventArgs) }, null)?.DeclaringType;
        Type? onBack = t.GetMethod("OnPaintBackground",
            System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance,
            null, new[] { typeof(PaintEventArgs) }, null)?.DeclaringType;
        return onPaint?.Assembly == t.Assembly || onBack?.Assembly == t.Assembly;
    }

    /// <summary>
    /// Depth-first, yielding each control before its children.
    /// </summary>
    private static IEnumerable<Control> All(Control parent)
    {
        foreach (Control c in parent.Controls)
        {
            yield return c;
            foreach (var child in All(c))
                yield return child;
        }
    }
}
