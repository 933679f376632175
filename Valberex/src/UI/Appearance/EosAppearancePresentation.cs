using Godot;
using Domain = Valberex.Domain;

namespace Valberex.UI.Appearance;

/// <summary>Godot-only display tokens; the domain holds canonical values.</summary>
internal static class EosAppearancePresentation
{
    /// <summary>
    /// The hair style number is shown starting from 1, while the enum counts from 0.
    /// </summary>
    internal static string Summary(Domain.EosAvatar avatar) =>
        $"Styl {(int)avatar.HairStyle + 1} · {avatar.HairColor} · {avatar.OutfitStyle} · {avatar.AuraStyle}";

    /// <summary>
    /// Every aura other than Fire and Water gets the violet colour.
    /// </summary>
    internal static Color AuraColor(Domain.AuraStyle aura) => aura switch
    {
        Domain.AuraStyle.Fire    => new Color("edab82"),
        Domain.AuraStyle.Water   => new Color("86c8ef"),
        _                        => new Color("bba0ee")
    };

    /// <summary>
    /// Every outfit other than Violet and Crimson gets the grey-blue colour.
    /// </summary>
    internal static Color OutfitColor(Domain.OutfitStyle outfit) => outfit switch
    {
        Domain.OutfitStyle.Violet    => new Color("c5a1ef"),
        Domain.OutfitStyle.Crimson     => new Color("e79ea8"),
        _                              => new Color("b5bccf")
    };
}
