/*
 * Builds the shared theme and the style boxes for panels, labels, progress bars, line edits and
 * buttons. Get loads two fonts and a theme resource on first call and caches them in static
 * fields, and the other styling methods rely on that cache. Every style box comes from Box, so the
 * border, corner and margin values are uniform on all sides. StyleButton also hands the button to
 * FantasyMotion for its hover and press feedback.
 */
using Godot;

namespace Valberex.UI.Design;

public static class FantasyTheme
{
    private static Theme _theme;
    /// <summary>
    /// Null until Get runs, so StyleLabel must call Get before reading them.
    /// </summary>
    private static Font _bodyFont, _displayFont;

    public static Theme Get()
    {
        if (_theme != null) return _theme;
        _bodyFont = GD.Load<Font>("res://assets/fonts/DejaVuSans.ttf"); _displayFont = GD.Load<Font>("res://assets/fonts/DejaVuSerif.ttf");
        // Falls back to an empty Theme if the resource does not load; the default font and size
        // are then set on whichever theme is used.
        _theme = GD.Load<Theme>("res://assets/ui/themes/valberex.tres") ?? new Theme();
        _theme.DefaultFont = _bodyFont; _theme.DefaultFontSize = FantasyTokens.BodySize; return _theme;
    }

    public static StyleBoxFlat Panel(PanelKind kind, Color? accent = null, int margin = FantasyTokens.SpaceMedium)
    {
        // Hero kinds get a gold border of width 2 unless an accent is passed; other kinds get a
        // neutral border of width 1.
        var hero = kind is PanelKind.Hero or PanelKind.Modal or PanelKind.CardDetail or PanelKind.Reward;
        // Modal and Tooltip use the deeper surface at alpha .98; all other kinds use Surface at
        // .96.
        var fill = (kind is PanelKind.Modal or PanelKind.Tooltip ? FantasyTokens.SurfaceDeep : FantasyTokens.Surface)
            with { A = (kind is PanelKind.Modal or PanelKind.Tooltip) ? .98f : .96f };
        var box = Box(fill, accent ?? (hero ? FantasyTokens.Gold : FantasyTokens.Border), kind is PanelKind.BattleHud or PanelKind.Status ? FantasyTokens.RadiusSmall : FantasyTokens.Radius, hero ? 2 : 1, margin);
        // Tooltips cast a darker shadow (.45 alpha against .35), and BattleHud uses a 3-pixel
        // shadow instead of ShadowDepth.
        box.ShadowColor = new(0, 0, 0, kind == PanelKind.Tooltip ? .45f : .35f); box.ShadowSize = kind == PanelKind.BattleHud ? 3 : FantasyTokens.ShadowDepth; box.ShadowOffset = new(0, 4);
        return box;
    }

    public static void StyleLabel(Label label, TextRole role, Color? color = null)
    {
        // Display, Heading and Section roles use the serif display font and bright gold by
        // default; all other roles use the body font.
        Get(); var display = role is TextRole.Display or TextRole.Heading or TextRole.Section;
        label.AddThemeFontOverride("font", display ? _displayFont : _bodyFont);
        label.AddThemeFontSizeOverride("font_size", role switch { TextRole.Display => FantasyTokens.DisplaySize, TextRole.Heading => FantasyTokens.HeadingSize, TextRole.Section => FantasyTokens.SectionSize, TextRole.Secondary => FantasyTokens.SecondarySize, TextRole.Metadata => FantasyTokens.MetadataSize, TextRole.Button => FantasyTokens.ButtonSize, TextRole.Caption => FantasyTokens.CaptionSize, TextRole.CombatNumber => FantasyTokens.CombatNumberSize, _ => FantasyTokens.BodySize });
        // Colour precedence: an explicit colour, then gold for display roles, then muted for
        // Secondary, Metadata and Caption, then ordinary text.
        label.AddThemeColorOverride("font_color", color ?? (display ? FantasyTokens.GoldBright : role is TextRole.Secondary or TextRole.Metadata or TextRole.Caption ? FantasyTokens.Muted : FantasyTokens.Text));
        // Labels ignore the mouse, so they do not take clicks or hover from the controls under
        // them.
        label.MouseFilter = Control.MouseFilterEnum.Ignore;
    }

    public static void StyleBar(ProgressBar bar, BarKind kind)
    {
        // Each bar kind maps to a palette colour; any unlisted kind falls back to gold.
        bar.Theme = Get(); var color = kind switch { BarKind.Health => FantasyTokens.Earth, BarKind.Magic => FantasyTokens.Water, BarKind.EnemyHealth => FantasyTokens.Danger, BarKind.Bond => FantasyTokens.Ether, BarKind.Chain => FantasyTokens.Fire, _ => FantasyTokens.Gold };
        // The fill is drawn 12% darker than the kind colour, with a border 12% lighter.
        using var background = Box(FantasyTokens.SurfaceDeep, FantasyTokens.Border, FantasyTokens.RadiusSmall, FantasyTokens.BorderWidth, 0); using var fill = Box(color.Darkened(.12f), color.Lightened(.12f), FantasyTokens.RadiusSmall, FantasyTokens.BorderWidth, 0);
        // Keeps the minimum height at 22 or more; the meta records the bar kind by name.
        bar.AddThemeStyleboxOverride("background", background); bar.AddThemeStyleboxOverride("fill", fill); bar.AddThemeColorOverride("font_color", FantasyTokens.Text); bar.AddThemeColorOverride("font_outline_color", FantasyTokens.Background); bar.AddThemeConstantOverride("outline_size", 2); bar.AddThemeFontSizeOverride("font_size", FantasyTokens.MetadataSize); bar.CustomMinimumSize = new(bar.CustomMinimumSize.X, Mathf.Max(22, bar.CustomMinimumSize.Y)); bar.SetMeta("fantasy_bar", kind.ToString());
    }

    public static void StyleInput(LineEdit field)
    {
        field.Theme = Get(); field.CustomMinimumSize = new(field.CustomMinimumSize.X, Mathf.Max(FantasyTokens.TouchTarget, field.CustomMinimumSize.Y));
        // The focus box has a transparent fill, so it adds only a focus-coloured outline.
        using var normal = Box(FantasyTokens.SurfaceDeep, FantasyTokens.Border, FantasyTokens.RadiusSmall, FantasyTokens.BorderWidth, FantasyTokens.Space); using var focus = Box(new(0, 0, 0, 0), FantasyTokens.Focus, FantasyTokens.RadiusSmall, FantasyTokens.FocusWidth, FantasyTokens.Space); using var readOnly = Box(FantasyTokens.Surface, FantasyTokens.Border, FantasyTokens.RadiusSmall, FantasyTokens.BorderWidth, FantasyTokens.Space);
        field.AddThemeStyleboxOverride("normal", normal); field.AddThemeStyleboxOverride("focus", focus); field.AddThemeStyleboxOverride("read_only", readOnly);
        field.AddThemeColorOverride("font_color", FantasyTokens.Text); field.AddThemeColorOverride("font_placeholder_color", FantasyTokens.Muted); field.AddThemeFontSizeOverride("font_size", FantasyTokens.BodySize);
    }

    public static void StyleButton(Button button, ButtonVariant variant, Color? accent = null, bool selected = false)
    {
        // Buttons keep at least the touch-target height (56 for LargeCta); CompactIcon buttons are square.
        button.Theme = Get(); var height = variant == ButtonVariant.LargeCta ? 56 : FantasyTokens.TouchTarget;
        // For example, a CompactIcon button with a minimum size of (30, 20) becomes (48, 48),
        // while a LargeCta keeps its width and gets a height of at least 56.
        button.CustomMinimumSize = new(Mathf.Max(variant == ButtonVariant.CompactIcon ? height : 0, button.CustomMinimumSize.X), Mathf.Max(height, button.CustomMinimumSize.Y));
        // Selected buttons and the strong variants take the accent (gold by default) as border; the rest a neutral one.
        var strong = selected || variant is ButtonVariant.Primary or ButtonVariant.LargeCta or ButtonVariant.Elemental or ButtonVariant.Danger;
        // Danger always uses the danger edge, even when an accent is given.
        var edge = variant == ButtonVariant.Danger ? FantasyTokens.Danger : strong ? accent ?? FantasyTokens.Gold : FantasyTokens.Border;
        var fill = variant == ButtonVariant.Ghost && !selected ? new Color(0, 0, 0, 0) : strong ? FantasyTokens.SurfaceRaised : FantasyTokens.Surface;
        // A selected button gets the wider focus border, and an unselected Ghost gets none. Hover
        // and pressed use at least 1, so a Ghost button shows an outline only while it is hovered
        // or pressed.
        var width = selected ? FantasyTokens.FocusWidth : variant == ButtonVariant.Ghost ? 0 : FantasyTokens.BorderWidth;
        using var normal = Box(fill, edge, FantasyTokens.RadiusSmall, width, FantasyTokens.Space); using var hover = Box(FantasyTokens.SurfaceRaised, edge.Lightened(.2f), FantasyTokens.RadiusSmall, Mathf.Max(width, 1), FantasyTokens.Space);
        using var pressed = Box(FantasyTokens.SurfaceDeep, edge, FantasyTokens.RadiusSmall, Mathf.Max(width, 1), FantasyTokens.Space); using var disabled = Box(FantasyTokens.SurfaceDeep, FantasyTokens.Border, FantasyTokens.RadiusSmall, FantasyTokens.BorderWidth, FantasyTokens.Space); using var focus = Box(new(0, 0, 0, 0), FantasyTokens.Focus, FantasyTokens.RadiusSmall, FantasyTokens.FocusWidth, FantasyTokens.Space);
        // The pressed box doubles as hover_pressed, so holding the button while hovering looks the
        // same as pressing it.
        button.AddThemeStyleboxOverride("normal", normal); button.AddThemeStyleboxOverride("hover", hover); button.AddThemeStyleboxOverride("pressed", pressed); button.AddThemeStyleboxOverride("hover_pressed", pressed); button.AddThemeStyleboxOverride("disabled", disabled); button.AddThemeStyleboxOverride("focus", focus);
        // Locked buttons show disabled-coloured text even while they are enabled.
        button.AddThemeColorOverride("font_color", variant == ButtonVariant.Locked ? FantasyTokens.Disabled : strong ? FantasyTokens.GoldBright : FantasyTokens.Text); button.AddThemeColorOverride("font_hover_color", FantasyTokens.GoldBright); button.AddThemeColorOverride("font_pressed_color", FantasyTokens.GoldBright); button.AddThemeColorOverride("font_disabled_color", FantasyTokens.Disabled);
        button.MouseDefaultCursorShape = Control.CursorShape.PointingHand; FantasyMotion.AttachButton(button);
    }

    /// <summary>
    /// Builds a flat box with the same border width, corner radius and content margin on all four
    /// sides.
    /// </summary>
    internal static StyleBoxFlat Box(Color fill, Color border, int radius, int borderWidth, int margin) => new() { BgColor = fill, BorderColor = border, BorderWidthLeft = borderWidth, BorderWidthTop = borderWidth, BorderWidthRight = borderWidth, BorderWidthBottom = borderWidth, CornerRadiusTopLeft = radius, CornerRadiusTopRight = radius, CornerRadiusBottomLeft = radius, CornerRadiusBottomRight = radius, ContentMarginLeft = margin, ContentMarginTop = margin, ContentMarginRight = margin, ContentMarginBottom = margin };
}
