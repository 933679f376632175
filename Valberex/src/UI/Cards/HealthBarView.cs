using Godot;
using Valberex.UI.Design;

namespace Valberex.UI.Cards;

/// <summary>Pasek HP w palecie bursztynu i ziemi.</summary>
public partial class HealthBarView : ResourceBarView
{
    /// <summary>
    /// Unlike the magic bar, this one overrides the presentation kind to mark itself as a health
    /// bar.
    /// </summary>
    protected override BarKind PresentationKind => BarKind.Health;
    protected override string Caption => "HP";
    protected override Color FillColor => FantasyTokens.Earth;
}
