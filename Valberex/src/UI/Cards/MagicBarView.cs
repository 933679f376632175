/*
 * Styles the base resource bar for magic, overriding only the caption and the water fill colour.
 */
using Godot;
using Valberex.UI.Design;

namespace Valberex.UI.Cards;

/// <summary>Pasek Magicaliów w palecie wody.</summary>
public partial class MagicBarView : ResourceBarView
{
    protected override string Caption => "MAGIA";
    protected override Color FillColor => FantasyTokens.Water;
}
