/*
 * Supplies the menu strip colors: a flat light-gray bar, a soft accent on hovered items and a
 * stronger tint on pressed ones, white drop-downs, and image margins in the panel color.
 */
namespace JalvaTec;

/// <summary>윗메뉴 색: 연회색 띠, 고른 항목은 연한 강조색.</summary>
internal sealed class MenuColorTable : ProfessionalColorTable
{
    private static readonly Color Strip = Color.FromArgb(241, 245, 249);

    /// <summary>
    /// With system colors turned off, the renderer uses the overrides below.
    /// </summary>
    public MenuColorTable() => UseSystemColors = false;

    /// <summary>
    /// Begin and end are the same color, so the strip is drawn without a visible gradient.
    /// </summary>
    public override Color MenuStripGradientBegin => Strip;
    public override Color MenuStripGradientEnd => Strip;
    public override Color MenuItemSelected => UiTheme.AccentSoft;
    public override Color MenuItemBorder => UiTheme.AccentTint;
    public override Color MenuBorder => UiTheme.Border;
    public override Color MenuItemSelectedGradientBegin => UiTheme.AccentSoft;
    public override Color MenuItemSelectedGradientEnd => UiTheme.AccentSoft;
    public override Color MenuItemPressedGradientBegin => UiTheme.AccentTint;
    public override Color MenuItemPressedGradientMiddle => UiTheme.AccentTint;
    public override Color MenuItemPressedGradientEnd => UiTheme.AccentTint;
    public override Color ToolStripDropDownBackground => Color.White;
    public override Color ImageMarginGradientBegin => UiTheme.PanelBg;
    public override Color ImageMarginGradientMiddle => UiTheme.PanelBg;
    public override Color ImageMarginGradientEnd => UiTheme.PanelBg;
    public override Color SeparatorDark => UiTheme.BorderLight;
    public override Color SeparatorLight => Color.White;
}
