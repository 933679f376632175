/*
 * Shows a level as a gold "POZ. n" badge with a matching tooltip. The label is built in _Ready
 * from the current Level, so a level set before then still appears.
 */
using System;
using Godot;
using Valberex.UI.Design;

namespace Valberex.UI.Cards;

/// <summary>Złota plakietka poziomu.</summary>
public partial class LevelBadgeView : PanelContainer
{
    private int _level = 1;
    private Label? _label;
    /// <summary>
    /// Zero or negative values throw before any state changes.
    /// </summary>
    [Export] public int Level { get => _level; set { ArgumentOutOfRangeException.ThrowIfNegativeOrZero(value); _level = value; if (_label is not null) _label.Text = $"POZ. {value}"; TooltipText = $"Poziom {value}"; } }

    public override void _Ready()
    {
        Theme = FantasyTheme.Get();
        MouseFilter = MouseFilterEnum.Pass;
        CustomMinimumSize = new Vector2(64, 32);
        using var panel = FantasyTheme.Panel(PanelKind.Status, FantasyTokens.Gold, 6);
        AddThemeStyleboxOverride("panel", panel);
        _label = CardStyle.Text($"POZ. {Level}", 14, FantasyTokens.GoldBright); _label.HorizontalAlignment = HorizontalAlignment.Center; AddChild(_label);
    }
}
