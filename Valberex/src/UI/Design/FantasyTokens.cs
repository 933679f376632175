/*
 * Holds the shared design values: spacing and size in pixels, type sizes, opacity and glow
 * factors, animation durations and the colour palette. The theme and motion code read these values
 * directly. ElementAccent maps each domain element to its palette colour.
 */
using Godot;

namespace Valberex.UI.Design;

public static class FantasyTokens
{
    public const int TouchTarget = 48, SpaceXs = 4, SpaceSmall = 8, Space = 12, SpaceMedium = 16, SpaceLarge = 24, SpaceXLarge = 32, RadiusSmall = 6, Radius = 12, RadiusLarge = 18, BorderWidth = 1, FocusWidth = 2;
    public const int DisplaySize = 38, HeadingSize = 28, SectionSize = 22, BodySize = 17, SecondarySize = 16, MetadataSize = 14, ButtonSize = 17, CaptionSize = 14, CombatNumberSize = 22;
    public const float DisabledOpacity = .58f, GlowIntensity = .13f;
    public const int ShadowDepth = 8;
    /// <summary>
    /// Durations in seconds; ButtonMotion and PanelEntrance are passed directly to TweenProperty.
    /// </summary>
    public const double ButtonMotion = .1, PanelEntrance = .24, SceneTransition = .65, AmbientLoop = 4.5;
    public static readonly Color Background = new("080e1b"), Surface = new("111a2d"), SurfaceRaised = new("1a2540"), SurfaceDeep = new("0b1324"), Text = new("f0eadc"), Muted = new("b4bfd2"), Subtle = new("8794ae"), Gold = new("d1b376"), GoldBright = new("f1d69b"), Border = new("46516d"), Focus = new("e8d4a6"), Disabled = new("919bab"), Danger = new("e5908b"), Success = new("99c7ad"), Earth = new("80b891"), Ether = new("b7a2e3"), Fire = new("e8a376"), Water = new("84bfde"), Air = new("c8deec");
    /// <summary>
    /// Any element without its own case, including values added later, gets Gold.
    /// </summary>
    public static Color ElementAccent(Valberex.Domain.Element element) => element switch { Valberex.Domain.Element.Earth => Earth, Valberex.Domain.Element.Ether => Ether, Valberex.Domain.Element.Fire => Fire, Valberex.Domain.Element.Water => Water, Valberex.Domain.Element.Air => Air, _ => Gold };
}
