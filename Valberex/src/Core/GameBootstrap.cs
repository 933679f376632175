using Godot;

namespace Valberex.Core;

/// <summary>
/// Boot node registered in project.godot. Keeps a Godot-side pointer only.
/// All game rules live in C# domain/application layers.
/// </summary>
public partial class GameBootstrap : Node
{
    public override void _Ready()
    {
        // Holds no state; this only confirms the boot node entered the tree.
        GD.Print("Valberex: foundation boot ready.");
    }
}
