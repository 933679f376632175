/*
 * Shows a progress bar with a centred "caption  current / maximum" label laid over it, both
 * filling the control. Subclasses supply the caption and may change the bar style. SetValue
 * validates and stores the pair, and Refresh copies it into the child controls, which exist only
 * after _Ready.
 */
using System;
using Godot;
using Valberex.UI.Design;

namespace Valberex.UI.Cards;

/// <summary>Visible capacity bar with a plain text equivalent; colour is never the sole cue.</summary>
public abstract partial class ResourceBarView : Control
{
    protected abstract string Caption { get; }
    protected abstract Color FillColor { get; }
    protected virtual BarKind PresentationKind => BarKind.Magic;
    private ProgressBar _bar;
    private Label _label;
    private int _current;
    private int _maximum = 1;
    public int Current => _current;
    public int Maximum => _maximum;
    public override void _Ready()
    {
        Theme = FantasyTheme.Get();
        CustomMinimumSize = new Vector2(0, 30);
        MouseFilter = MouseFilterEnum.Ignore;
        _bar = new ProgressBar { ShowPercentage = false, MouseFilter = MouseFilterEnum.Ignore };
        FantasyTheme.StyleBar(_bar, PresentationKind);
        AddChild(_bar);
        _bar.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        _label = CardStyle.Text("", 16, FantasyTokens.Text);
        _label.HorizontalAlignment = HorizontalAlignment.Center;
        _label.VerticalAlignment = VerticalAlignment.Center;
        _label.AddThemeColorOverride("font_shadow_color", FantasyTokens.Background);
        _label.AddThemeColorOverride("font_outline_color", FantasyTokens.Background);
        _label.AddThemeConstantOverride("outline_size", 2);
        _label.AddThemeConstantOverride("shadow_offset_x", 1);
        _label.AddThemeConstantOverride("shadow_offset_y", 1);
        // The label is added after the bar, so it draws on top; the background-coloured outline
        // and shadow keep it readable over the fill.
        AddChild(_label);
        _label.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        Refresh();
    }
    public void SetValue(int current, int maximum)
    {
        // Both checks run before any field changes, so a rejected call leaves the previous value
        // on screen.
        if (maximum < 0) throw new ArgumentOutOfRangeException(nameof(maximum));
        if (current < 0 || current > maximum) throw new ArgumentOutOfRangeException(nameof(current));
        _current = current; _maximum = maximum; Refresh();
    }
    private void Refresh()
    {
        // Before _Ready the children are null; values set earlier are kept and then shown when
        // _Ready calls Refresh.
        if (_bar == null || _label == null) return;
        // A maximum of 0 is allowed, and current must then be 0. The bar range stays at least 1,
        // so this gives an empty bar with the text 0 / 0.
        _bar.MaxValue = Math.Max(1, _maximum);
        _bar.Value = _current;
        _label.Text = $"{Caption}  {_current} / {_maximum}";
    }
}
