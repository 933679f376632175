/*
 * Builds a square card for an Eos avatar: a themed frame holding a header with a kind label and
 * level badge, an artwork area with a living portrait overlaid on it, the name, a motto line and
 * an optional appearance line. Bind stores the avatar and the Artwork setter stores the texture,
 * and both call Refresh to push that state into the child controls. Refresh does nothing until
 * _Ready has created the controls, and _Ready calls it last, so values set before the node is
 * ready still appear.
 */
using System;
using System.ComponentModel;
using Godot;
using Valberex.Domain;
using Valberex.UI.Design;
using Valberex.UI.Appearance;
using Valberex.UI.Eos;

namespace Valberex.UI.Cards;

/// <summary>Karta Eosa/postaci: kadr, artwork, poziom, imię i opcjonalnie wygląd.</summary>
public partial class EosCardView : AspectRatioContainer
{
    private EosAvatar? _avatar;
    private Texture2D? _artwork;
    private CardArtworkView? _art;
    private LevelBadgeView? _level;
    private EosRitualPortrait? _livingPortrait;
    private Label? _name;
    private PanelContainer? _frame;
    private Label? _appearance;

    [Export] public bool ShowAppearance { get; set; }
    [Export] public Texture2D? Artwork { get => _artwork; set { _artwork = value; Refresh(); } }

    public void Bind(EosAvatar avatar)
    {
        // A null avatar throws before the field is touched, so any earlier binding stays in place.
        ArgumentNullException.ThrowIfNull(avatar);
        _avatar = avatar;
        Refresh();
    }

    public override void _Ready()
    {
        Theme = FantasyTheme.Get();
        Ratio = 1f;
        CustomMinimumSize = new Vector2(320, 320);
        _frame = new PanelContainer { Name = "Frame" };
        using var panel = FantasyTheme.Panel(PanelKind.CardDetail, FantasyTokens.Ether, 12);
        _frame.AddThemeStyleboxOverride("panel", panel);
        AddChild(_frame);
        var content = new VBoxContainer { Name = "Content" };
        content.AddThemeConstantOverride("separation", 6);
        _frame.AddChild(content);

        var top = new HBoxContainer();
        content.AddChild(top);
        var kind = CardStyle.Text("EOS  /  DOWÓDCA", 11, new("d0b5ef")); kind.SizeFlagsHorizontal = SizeFlags.ExpandFill; top.AddChild(kind);
        _level = CardStyle.Component<LevelBadgeView>(nameof(LevelBadgeView)); top.AddChild(_level);
        _art = new CardArtworkView { Name = "Artwork", SizeFlagsVertical = SizeFlags.ExpandFill, CustomMinimumSize = new(0, 150) };
        content.AddChild(_art);
        _livingPortrait = new EosRitualPortrait { Name = "LivingEosArtwork", MouseFilter = MouseFilterEnum.Ignore };
        _art.AddChild(_livingPortrait);
        _livingPortrait.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        _livingPortrait.Hide();
        _name = CardStyle.Text("Avatar EOS", 22, CardStyle.Parchment); _name.HorizontalAlignment = HorizontalAlignment.Center; _name.TextOverrunBehavior = TextServer.OverrunBehavior.TrimEllipsis; _name.ClipText = true;
        content.AddChild(_name);
        var form = CardStyle.Text("WOLA ŁĄCZY ŚWIATY", 10, new("c6a9df")); form.HorizontalAlignment = HorizontalAlignment.Center; content.AddChild(form);
        // ShowAppearance is read only here, so it must be set before _Ready runs; changing it
        // later neither adds nor removes the label.
        if (ShowAppearance)
        {
            _appearance = CardStyle.Text("", 12, CardStyle.Parchment);
            _appearance.Name = "Appearance";
            _appearance.HorizontalAlignment = HorizontalAlignment.Center;
            content.AddChild(_appearance);
        }
        Refresh();
    }

    /// <summary>
    /// Chooses the living portrait when no artwork is assigned or the artwork's path ends with the
    /// placeholder file name, using a case-sensitive ordinal match.
    /// </summary>
    private bool UseLivingPortrait => Artwork is null || Artwork.ResourcePath.EndsWith("eos_avatar_placeholder.jpg", StringComparison.Ordinal);

    private void Refresh()
    {
        // These controls are null before _Ready, so earlier calls only keep state in fields.
        if (_art is null || _name is null || _level is null) return;
        // With the living portrait both arguments are null, leaving the overlay as the visible
        // image; otherwise the assigned artwork goes in along with the eos placeholder.
        _art.SetTexture(UseLivingPortrait ? null : Artwork, UseLivingPortrait ? null : CardStyle.Placeholder("eos"));
        // With no avatar bound, only the artwork changes and the name and level keep their
        // defaults.
        if (_avatar is null) return;
        if (_livingPortrait is not null)
        {
            _livingPortrait.Bind(_avatar);
            _livingPortrait.Visible = UseLivingPortrait;
        }
        _name.Text = _avatar.DisplayName; _name.TooltipText = _avatar.DisplayName;
        _level.Level = _avatar.Level;
        // The aura frame and outfit tint are applied only when the appearance label was created.
        if (_appearance is not null && _frame is not null)
        {
            var aura = EosAppearancePresentation.AuraColor(_avatar.AuraStyle);
            _appearance.Text = EosAppearancePresentation.Summary(_avatar);
            _appearance.AddThemeColorOverride("font_color", aura);
            // Replaces the Ether-coloured frame set in _Ready with one in the avatar's aura
            // colour.
            using var panel = FantasyTheme.Panel(PanelKind.CardDetail, aura, 12);
            _frame.AddThemeStyleboxOverride("panel", panel);
            // White modulation leaves the living portrait untinted, while static artwork takes the
            // outfit colour.
            _art.Modulate = UseLivingPortrait ? Colors.White : EosAppearancePresentation.OutfitColor(_avatar.OutfitStyle);
        }
    }
}
