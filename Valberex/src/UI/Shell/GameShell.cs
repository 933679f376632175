/*
 * Builds shared screen scaffolding. Install puts a full-rect LivingBackdrop behind a screen's
 * existing children and tags the screen with metadata. GoldButton and NavButton create themed
 * buttons, and NavButton builds on GoldButton.
 */
using Godot;
using System.Text.Json;
using Valberex.Application;
using Valberex.Domain;
using Valberex.Eos;
using Valberex.UI.Design;
namespace Valberex.UI.Shell;

/// <summary>Shared production shell: cinematic backdrop, reusable controls and persistent fantasy navigation.</summary>
public static class GameShell
{
    public const string RealmArtwork = "res://assets/ui/production/enchanted-realm.webp";

    public static LivingBackdrop Install(Control screen, string artworkPath, string world, Color? accent = null)
    {
        screen.Theme = FantasyTheme.Get();
        var backdrop = new LivingBackdrop { Name = "LivingBackdrop", ArtworkPath = artworkPath, Accent = accent ?? FantasyTokens.Ether };
        screen.AddChild(backdrop, false, Node.InternalMode.Disabled);
        // Moving the backdrop to index 0 makes it draw first, so it sits behind every child the
        // screen already had.
        screen.MoveChild(backdrop, 0);
        backdrop.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        screen.SetMeta("production_ui_revision", "living-shell-v1");
        screen.SetMeta("production_world", world);
        // environment_ready and presentation_ready store ArtworkReady as it reads at install time,
        // and this method never updates them later.
        screen.SetMeta("environment_ready", backdrop.ArtworkReady);
        screen.SetMeta("living_elements", "slow-parallax / drifting-lights / mist");
        screen.SetMeta("presentation_ready", backdrop.ArtworkReady);
        return backdrop;
    }
    public static Button GoldButton(string name, string text, bool primary = false)
    {
        var button = new Button { Name = name, Text = text };
        FantasyTheme.StyleButton(button, primary ? ButtonVariant.Primary : ButtonVariant.Secondary);
        // StyleButton applies the variant styling first. This panel then replaces only the normal
        // stylebox, giving corners of 12 on one diagonal and 3 on the other.
        using var normal = FantasyTheme.Panel(PanelKind.Standard, FantasyTokens.Gold, 14);
        normal.BgColor = new Color("10182deb");
        normal.CornerRadiusTopLeft = normal.CornerRadiusBottomRight = 12;
        normal.CornerRadiusTopRight = normal.CornerRadiusBottomLeft = 3;
        button.AddThemeStyleboxOverride("normal", normal);
        button.AddThemeColorOverride("font_color", new Color("f1dfb8"));
        button.AddThemeColorOverride("font_disabled_color", new Color("aaa58f"));
        button.AddThemeFontSizeOverride("font_size", primary ? 18 : 15);
        button.SetMeta("production_component", "gold-action");
        return button;
    }
    public static Button NavButton(string name, string text)
    {
        // NavButton keeps GoldButton's secondary styling, sets a square minimum of TouchTarget by
        // TouchTarget, and overwrites the production_component tag that GoldButton set.
        var button = GoldButton(name, text);
        button.CustomMinimumSize = new Vector2(FantasyTokens.TouchTarget, FantasyTokens.TouchTarget);
        button.SetMeta("production_component", "compact-navigation");
        return button;
    }
}
