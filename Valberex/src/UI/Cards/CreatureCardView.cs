/*
 * Builds a square creature card entirely in code, with a framed artwork area, a level badge,
 * element and name labels, an element badge, and health and magic bars. _Ready creates the
 * controls, and Refresh copies the bound data and artwork into them. Refresh runs from _Ready,
 * Bind and the Artwork setter, so values set before the node is ready are applied once the
 * controls exist. With no bound data, only the "ether" placeholder artwork is shown.
 */
using Godot;
using System;
using System.ComponentModel;
using V = Valberex.Domain;
using D = Valberex.UI.Design;

namespace Valberex.UI.Cards;

public partial class CreatureCardView : AspectRatioContainer
{
    CreatureCardData? _data; [Export] public Texture2D? Artwork { get => _artwork; set { _artwork = value; Refresh(); } }
    Texture2D? _artwork; CardArtworkView _art; Label _name, _elementName; ElementBadgeView _element;
    LevelBadgeView _level; HealthBarView _health; MagicBarView _magic;

    /// <summary>
    /// Null data throws instead of clearing the card, so once bound the card always shows some
    /// creature.
    /// </summary>
    public void Bind(CreatureCardData data) { _data = data ?? throw new ArgumentNullException(nameof(data)); Refresh(); }
    public override void _Ready()
    {
        Theme = D.FantasyTheme.Get(); Ratio = 1f; CustomMinimumSize = new(320,320);
        var frame = new PanelContainer { Name="Frame" }; using var panel = D.FantasyTheme.Panel(D.PanelKind.CardDetail,D.FantasyTokens.Gold,12);
        frame.AddThemeStyleboxOverride("panel",panel); AddChild(frame);
        var content = new VBoxContainer { Name="Content" }; content.AddThemeConstantOverride("separation",6); frame.AddChild(content);
        var art = new Control { Name="ArtworkArea", SizeFlagsVertical=Control.SizeFlags.ExpandFill, CustomMinimumSize=new(0,148) }; content.AddChild(art);
        // The full-rect preset is applied after the artwork view is parented, so it stretches to
        // fill the artwork area.
        _art = new CardArtworkView { Name="Artwork" }; art.AddChild(_art); _art.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // The badge is added after the artwork view, so it draws on top of it, 8 pixels in from
        // the top-left corner.
        _level = CardStyle.Component<LevelBadgeView>("LevelBadgeView"); art.AddChild(_level); _level.Position=new(8,8);
        var identity=new HBoxContainer{Name="Identity"}; content.AddChild(identity);
        var text=new VBoxContainer{SizeFlagsHorizontal=Control.SizeFlags.ExpandFill}; text.AddThemeConstantOverride("separation",0); identity.AddChild(text);
        _elementName=CardStyle.Text("ISTOTA",10,CardStyle.Gold); text.AddChild(_elementName); _name=CardStyle.Text("Niepowiązana karta",20,CardStyle.Parchment);
        // Long names are cut with an ellipsis; Refresh also puts the full name in the tooltip.
        _name.TextOverrunBehavior=TextServer.OverrunBehavior.TrimEllipsis; _name.ClipText=true; text.AddChild(_name);
        _element=CardStyle.Component<ElementBadgeView>("ElementBadgeView"); identity.AddChild(_element);
        _health=CardStyle.Component<HealthBarView>("HealthBarView"); _health.Name="Health"; content.AddChild(_health);
        _magic=CardStyle.Component<MagicBarView>("MagicBarView"); _magic.Name="Magic"; content.AddChild(_magic); Refresh();
    }
    void Refresh()
    {
        // Before _Ready these fields are null, so an early Bind or Artwork assignment only stores
        // the value here.
        if (_art is null || _name is null || _elementName is null || _element is null || _level is null || _health is null || _magic is null) return;
        if (_data is null) { _art.SetTexture(Artwork,CardStyle.Placeholder("ether")); return; }
        // The placeholder key is the element name in lower case, so a Fire element gives "fire".
        var c=_data.Creature; _art.SetTexture(Artwork,CardStyle.Placeholder(c.Element.ToString().ToLowerInvariant()));
        _name.Text=c.Name; _name.TooltipText=c.Name; _elementName.Text="ISTOTA  /  "+CardStyle.ElementInfo(c.Element).Name.ToUpperInvariant();
        // Each bar takes its current value from the card data and its maximum from the creature's
        // stats.
        _element.Element=c.Element; _level.Level=c.Level; _health.SetValue(_data.Health,c.Stats.MaxHealth); _magic.SetValue(_data.Magic,c.Stats.MaxMagic);
    }
}
