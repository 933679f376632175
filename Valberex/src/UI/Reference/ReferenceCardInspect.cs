/*
 * Builds a full-screen, modal inspector overlay for one codex card and later tears it down,
 * handing focus back to the control that opened it. Show adds the overlay under the current scene,
 * and its fields must be set before AddChild, because _Ready immediately disables focus on the
 * rest of the scene and builds a fixed 400×900 page from the model. The page is made of cropped
 * artwork, header labels, optional combat stats and a scrolling text column, and Fit scales that
 * page to the viewport. Close defers FinishClose; FinishClose and _ExitTree both funnel into
 * RestoreFocus, which runs once to undo the scene changes.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using Valberex.Application;
using Valberex.Domain;
using Valberex.UI.Gestures;

namespace Valberex.UI.Reference;

/// <summary>Accessible, world-scaled codex inspector translated from Spell Card Inspect.html.</summary>
public partial class ReferenceCardInspect : CanvasLayer
{
    private static readonly Color Gold = new("c5a778");
    private static readonly Color BrightGold = new("ead8af");
    private static readonly Color Text = new("ddd8ce");

    private Control _scene = null!;
    private Control _opener = null!;
    private Control _surface = null!;
    private Control _page = null!;
    private ScrollContainer _scroll = null!;
    private TextureRect _art = null!;
    private Button _close = null!;
    private CardInspectModel _model = null!;
    private Action? _closed;
    private Font? _serif;
    private Font? _sans;
    private Control.FocusBehaviorRecursiveEnum _previousFocus;
    private bool _closing;
    private bool _restored;
    private Rect2 _sourceRegion;

    /// <summary>
    /// True only when the current scene has an overlay under the fixed name that has not begun
    /// closing, so an inspector in its deferred close already counts as shut.
    /// </summary>
    public static bool IsOpen(SceneTree tree) => tree.CurrentScene?.GetNodeOrNull<ReferenceCardInspect>("CardInspectOverlay") is { _closing: false };

    /// <summary>
    /// Throws if opener or model is null, or if the current scene is not a Control. All fields are
    /// set in the initializer before AddChild, since _Ready runs during AddChild and reads _scene
    /// and _model at once.
    /// </summary>
    public static ReferenceCardInspect Show(Control opener, CardInspectModel model, Action? closed = null)
    {
        ArgumentNullException.ThrowIfNull(opener);
        ArgumentNullException.ThrowIfNull(model);
        var scene = opener.GetTree().CurrentScene as Control ?? throw new InvalidOperationException("The reference inspector requires a current Control scene.");
        var existing = scene.GetNodeOrNull<ReferenceCardInspect>("CardInspectOverlay");
        // Only one inspector exists per scene; a second call returns the open one and ignores the
        // new opener, model and callback. One still closing is finished and taken out at once, so
        // the new one opens under its name.
        if (existing is { _closing: true }) { existing.FinishClose(); scene.RemoveChild(existing); }
        else if (existing != null) return existing;
        // Layer 100 draws this canvas layer above any lower-numbered layers in the scene.
        var overlay = new ReferenceCardInspect { Name = "CardInspectOverlay", Layer = 100, _scene = scene, _opener = opener, _model = model, _closed = closed };
        scene.AddChild(overlay);
        return overlay;
    }

    public override void _Ready()
    {
        _serif = GD.Load<Font>("res://assets/fonts/DejaVuSerif.ttf");
        _sans = GD.Load<Font>("res://assets/fonts/DejaVuSans.ttf");
        // The scene's recursive focus behaviour is saved before being disabled, so keyboard and
        // gamepad navigation cannot reach controls behind the overlay; RestoreFocus writes this
        // saved value back.
        _previousFocus = _scene.FocusBehaviorRecursive;
        _scene.FocusBehaviorRecursive = Control.FocusBehaviorRecursiveEnum.Disabled;
        _scene.SetMeta("detail_card", _model.Id);
        SetMeta("card_id", _model.Id);
        SetMeta("artwork_path", _model.ArtworkPath);
        SetMeta("source_art_path", _model.ArtworkPath);
        SetMeta("reference_inspect", true);
        // The surface stops mouse events and re-enables focus for its own subtree, so the overlay
        // stays interactive while the scene beneath it does not.
        AddChild(_surface = new Control { Name = "InspectSurface", MouseFilter = Control.MouseFilterEnum.Stop, FocusBehaviorRecursive = Control.FocusBehaviorRecursiveEnum.Enabled });
        _surface.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        var backdrop = new ColorRect { Name = "InspectBackdrop", Color = new Color("080c14"), MouseFilter = Control.MouseFilterEnum.Stop };
        _surface.AddChild(backdrop);
        backdrop.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        // Accepting every GUI event on the backdrop keeps clicks and scrolls from reaching
        // anything behind it.
        backdrop.GuiInput += _ => backdrop.AcceptEvent();
        // All page coordinates below are in a fixed 400×900 logical space; Fit scales the whole
        // page rather than laying it out per resolution.
        _page = new Control { Name = "CardDetail", Size = new Vector2(400, 900), ClipContents = true, MouseFilter = Control.MouseFilterEnum.Stop, FocusBehaviorRecursive = Control.FocusBehaviorRecursiveEnum.Enabled };
        _surface.AddChild(_page);
        // BuildHeader creates _close and BuildDetails creates _scroll, so these calls must run
        // before the focus wiring below. The engraving is added last so it draws over the earlier
        // children.
        BuildArt();
        BuildHeader();
        BuildDetails();
        _page.AddChild(new ReferenceChronicleCanvas { Name = "InspectEngraving", Kind = "InspectPage", Size = new Vector2(400, 900) });
        // Focus neighbours point both ways between the close button and the scroll area, so Tab
        // and Shift+Tab only cycle between these two controls.
        _close.FocusNext = _close.GetPathTo(_scroll);
        _close.FocusPrevious = _close.GetPathTo(_scroll);
        _scroll.FocusNext = _scroll.GetPathTo(_close);
        _scroll.FocusPrevious = _scroll.GetPathTo(_close);
        // Fit runs once now and again whenever the full-rect surface is resized, such as on a
        // window resize.
        _surface.Resized += Fit;
        Fit();
        _close.GrabFocus();
    }

    private void BuildArt()
    {
        // If the texture fails to load, size becomes 1×1 and the artwork is left without a
        // texture, which ReferenceAudit reports as art_ready false.
        var source = GD.Load<Texture2D>(_model.ArtworkPath);
        var size = source?.GetSize() ?? Vector2.One;
        // Centralized source crops translated from the approved HTML. These isolate
        // the illustration body from its printed rules, rarity bar and legend panel.
        _sourceRegion = _model.ArtworkPath.Contains("/starters/", StringComparison.Ordinal)
            ? new Rect2(size.X * 0.12f, size.Y * 0.17f, size.X * 0.76f, size.Y * 0.65f)
            : _model.ArtworkPath.Contains("/spiderweb/", StringComparison.Ordinal)
                ? new Rect2(size.X * 0.13f, size.Y * 0.14f, size.X * 0.74f, size.Y * 0.54f)
                : new Rect2(5, size.Y * 0.08f, size.X - 10, size.Y * 0.9f);
        // The window clips its children, so art covering more than 362×462 is cut at its edges.
        var window = new Control { Name = "IllustrationWindow", Position = new Vector2(19, 93), Size = new Vector2(362, 462), ClipContents = true, MouseFilter = Control.MouseFilterEnum.Ignore };
        _page.AddChild(window);
        // KeepAspectCovered scales the cropped region to fill the window without distortion,
        // cropping whatever overflows. For example, a 1000×1400 starter image gives a region at
        // (120, 238) sized 760×910.
        _art = new TextureRect { Name = "Artwork", Texture = source is null ? null : new AtlasTexture { Atlas = source, Region = _sourceRegion, FilterClip = true }, ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered, MouseFilter = Control.MouseFilterEnum.Ignore };
        // Discovery state is a world-space visual filter, not overlay chrome.
        window.AddChild(_art);
        _art.SetAnchorsAndOffsetsPreset(Control.LayoutPreset.FullRect);
        // For undiscovered cards, the shader replaces each pixel with a dark blue-grey chosen by
        // its luminance and keeps the alpha, so only a silhouette of the shape shows.
        if (!_model.IsDiscovered)
            _art.Material = new ShaderMaterial
            {
                Shader = new Shader
                {
                    Code = """
shader_type canvas_item;
void fragment() {
    vec4 source = texture(TEXTURE, UV);
    float light = dot(source.rgb, vec3(0.299, 0.587, 0.114));
    float shape = smoothstep(0.16, 0.72, light);
    COLOR = vec4(mix(vec3(0.018, 0.024, 0.037), vec3(0.12, 0.145, 0.18), shape), source.a);
}
""",
                },
            };
        // The four gradient strips are added after the window, so they draw over the art and blend
        // its top, bottom and sides into the page background.
        Fade("IllustrationHeaderFade", new Rect2(19, 93, 362, 98), new[] { new Color("080c14eb"), new Color("080c1400") });
        Fade("IllustrationFooterFade", new Rect2(19, 396, 362, 161), new[] { new Color("080c1400"), new Color("080c14ed"), new Color("080c14") });
        Fade("IllustrationLeftFade", new Rect2(19, 93, 23, 462), new[] { new Color("080c14ad"), new Color("080c1400") }, horizontal: true);
        Fade("IllustrationRightFade", new Rect2(358, 93, 23, 462), new[] { new Color("080c1400"), new Color("080c14ad") }, horizontal: true);
    }

    private void BuildHeader()
    {
        // Every header element is placed at fixed page coordinates through FixedLabel, so long
        // text relies on the label's own wrapping or clipping.
        FixedLabel("InspectChapter", "KSIĘGA ISTOT  /  " + CollectionName(_model.Collection).ToUpperInvariant(), new Rect2(23, 19, 308, 18), 9, Gold, false);
        var name = FixedLabel("DetailName", _model.DisplayName, new Rect2(22, 42, 312, 64), 24, BrightGold, true);
        // The name box is 64 units tall, so word-wrapping lets long names take two centred lines.
        name.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        name.VerticalAlignment = VerticalAlignment.Center;
        _close = new Button { Name = "InspectCloseButton", Text = "×", Position = new Vector2(339, 17), Size = new Vector2(44, 48), CustomMinimumSize = new Vector2(44, 48), FocusMode = Control.FocusModeEnum.All, MouseFilter = Control.MouseFilterEnum.Stop, TooltipText = "Zamknij podgląd (Esc)" };
        _close.AddThemeFontOverride("font", _serif);
        _close.AddThemeFontSizeOverride("font_size", 28);
        _close.AddThemeColorOverride("font_color", BrightGold);
        _close.AddThemeColorOverride("font_focus_color", BrightGold);
        _close.AddThemeColorOverride("font_hover_color", BrightGold);
        _close.AddThemeColorOverride("font_pressed_color", Gold);
        using var empty = new StyleBoxEmpty();
        // One empty style box is shared by every button state, which removes the default frame;
        // the focus state shows only as the modulate tint set below.
        foreach (var state in new[] { "normal", "hover", "pressed", "hover_pressed", "disabled", "focus" }) _close.AddThemeStyleboxOverride(state, empty);
        _page.AddChild(_close);
        _close.Pressed += Close;
        // Focus is shown by tinting the glyph a warmer colour on FocusEntered and resetting to
        // white on FocusExited.
        _close.FocusEntered += () => _close.Modulate = new Color("fff1d4");
        _close.FocusExited += () => _close.Modulate = Colors.White;
        FixedLabel("ElementSigil", ElementSymbol(_model.Element), new Rect2(27, 116, 31, 34), 23, BrightGold, true, HorizontalAlignment.Center);
        FixedLabel("DetailElement", ElementName(_model.Element), new Rect2(67, 115, 172, 23), 14, BrightGold, true);
        FixedLabel("DetailMetadata", RarityName(_model.Rarity).ToUpperInvariant(), new Rect2(67, 137, 172, 16), 9, Gold, false);
        FixedLabel("DiscoveryState", _model.IsDiscovered ? "✦ ODKRYTA" : "NIEODKRYTA", new Rect2(242, 119, 117, 25), 9, _model.IsDiscovered ? new Color("d8cbaa") : new Color("a5adbb"), false, HorizontalAlignment.Right);
        // Without combat data, only a centred caption fills the stats row, and no stat labels are
        // created.
        if (_model.Combat is not { } combat)
        {
            FixedLabel("CatalogRecord", "ZAPIS W KSIĘDZE", new Rect2(28, 519, 344, 25), 11, Gold, true, HorizontalAlignment.Center);
            return;
        }

        var stats = combat.BaseStats;
        var snapshot = _model.BattleSnapshot;
        // Battle snapshots preserve joined/capture-recovered state: such creatures
        // must not masquerade as their fresh definition's full health and magic.
        (string Label, string Value)[] values =
        [
            ("ŻYCIE", snapshot is null ? stats.MaxHealth.ToString() : $"{snapshot.Health}/{stats.MaxHealth}"),
            ("MANA", snapshot is null ? stats.MaxMagic.ToString() : $"{snapshot.Magic}/{stats.MaxMagic}"),
            ("ATK", stats.Attack.ToString()),
            ("DEF", stats.Defense.ToString()),
            ("SPD", stats.Speed.ToString()),
        ];
        // Five columns are placed 70 units apart. For i = 4, the label starts at x = 307 and ends
        // at 371, inside the 400-wide page.
        for (var i = 0; i < values.Length; i++)
        {
            FixedLabel("StatLabel" + i, values[i].Label, new Rect2(27 + i * 70, 502, 64, 18), 9, Gold, false, HorizontalAlignment.Center);
            // Values such as "35/120" from a battle snapshot are longer, so they drop from size 23
            // to 17 to fit the 68-unit cell.
            FixedLabel("StatValue" + i, values[i].Value, new Rect2(25 + i * 70, 520, 68, 30), values[i].Value.Contains('/') ? 17 : 23, BrightGold, true, HorizontalAlignment.Center);
        }
    }

    private void BuildDetails()
    {
        // The scroll area spans y 566 to 859, leaving room for the footer at 880. FollowFocus is
        // only on for keyboard or gamepad, and _Input keeps it updated.
        _scroll = new ScrollContainer
        {
            Name = "InspectScroll",
            Position = new Vector2(28, 566),
            Size = new Vector2(344, 293),
            HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled,
            VerticalScrollMode = ScrollContainer.ScrollMode.Auto,
            FollowFocus = CardGestureController.IsKeyboardOrGamepad,
            FocusMode = Control.FocusModeEnum.All,
            MouseFilter = Control.MouseFilterEnum.Stop,
        };
        _page.AddChild(_scroll);
        // The vertical bar is given a transparent track and a 3-unit-wide translucent gold grabber
        // for all grabber states.
        var bar = _scroll.GetVScrollBar();
        using var transparentScroll = new StyleBoxEmpty();
        using var goldGrabber = new StyleBoxFlat { BgColor = new Color("b99c6859"), CornerRadiusTopLeft = 1, CornerRadiusTopRight = 1, CornerRadiusBottomLeft = 1, CornerRadiusBottomRight = 1 };
        bar.AddThemeStyleboxOverride("scroll", transparentScroll);
        foreach (var state in new[] { "grabber", "grabber_highlight", "grabber_pressed" }) bar.AddThemeStyleboxOverride(state, goldGrabber);
        bar.CustomMinimumSize = new Vector2(3, 0);
        var content = new VBoxContainer { Name = "InspectCodexText", SizeFlagsHorizontal = Control.SizeFlags.ExpandFill };
        content.AddThemeConstantOverride("separation", 9);
        _scroll.AddChild(content);
        // Sections appear in this order: abilities, then active statuses, then lore. The ability
        // and status sections are skipped when they have no entries, but the lore section always
        // appears, with a fallback line when the text is blank.
        if (_model.Abilities.Count > 0)
        {
            FlowLabel(content, "AbilityHeading", "M O C  I S T O T Y", 9, Gold, false);
            foreach (var ability in _model.Abilities)
            {
                FlowLabel(content, "AbilityName", ability.DisplayName, 18, BrightGold, true);
                // A blank description adds no label, so that ability shows only its name and cost.
                if (!string.IsNullOrWhiteSpace(ability.Description)) FlowLabel(content, "AbilityDescription", ability.Description, 13, Text, false);
                FlowLabel(content, "AbilityCost", $"KOSZT MOCY · {ability.Ability.MagicCost} MP", 9, Gold, false);
            }
        }
        if (_model.BattleSnapshot is { Statuses: { Count: > 0 } } snapshot)
        {
            FlowLabel(content, "StatusHeading", "A K T Y W N E  E F E K T Y", 9, Gold, false);
            // All statuses go into one label, one per line, each with its caption and remaining
            // turns.
            FlowLabel(content, "CombatStatuses", string.Join("\n", snapshot.Statuses.Select(status => $"{StatusName(status.Type)} · pozostałe tury: {status.RemainingTurns}")), 12, Text, false);
        }
        FlowLabel(content, "LoreHeading", "Z A P I S  K R O N I K I", 9, Gold, false);
        FlowLabel(content, "Lore", string.IsNullOrWhiteSpace(_model.Lore) ? "Brak zapisu kroniki." : _model.Lore, 13, Text, false);
        FixedLabel("InspectFooter", "VALBEREX  ·  HISTORIA ISTOTY", new Rect2(40, 880, 320, 17), 8, new Color("8f887b"), false, HorizontalAlignment.Center);
    }

    private void Fade(string name, Rect2 rect, Color[] colors, bool horizontal = false)
    {
        // Gradient stops are evenly spaced from 0 to 1. Three colours give offsets 0, 0.5 and 1,
        // and two colours give 0 and 1.
        var offsets = Enumerable.Range(0, colors.Length).Select(i => (float)i / (colors.Length - 1)).ToArray();
        // The small gradient texture is stretched to the rect, filling left to right when
        // horizontal and top to bottom otherwise.
        _page.AddChild(new TextureRect
        {
            Name = name,
            Position = rect.Position,
            Size = rect.Size,
            MouseFilter = Control.MouseFilterEnum.Ignore,
            Texture = new GradientTexture2D { Gradient = new Gradient { Colors = colors, Offsets = offsets }, Width = horizontal ? 64 : 4, Height = horizontal ? 4 : 128, FillFrom = Vector2.Zero, FillTo = horizontal ? new Vector2(1, 0) : new Vector2(0, 1) },
        });
    }

    /// <summary>
    /// Places a label at absolute page coordinates with vertical centring, for fixed layout
    /// elements. The label is returned so callers can tweak it further.
    /// </summary>
    private Label FixedLabel(string name, string text, Rect2 rect, int fontSize, Color color, bool serif, HorizontalAlignment alignment = HorizontalAlignment.Left)
    {
        var label = NewLabel(name, text, fontSize, color, serif);
        label.Position = rect.Position;
        label.Size = rect.Size;
        label.HorizontalAlignment = alignment;
        label.VerticalAlignment = VerticalAlignment.Center;
        _page.AddChild(label);
        return label;
    }

    /// <summary>
    /// Adds a label to a container instead of the page; it fills the container width and
    /// word-wraps, so its height follows its text.
    /// </summary>
    private void FlowLabel(Node parent, string name, string text, int fontSize, Color color, bool serif)
    {
        var label = NewLabel(name, text, fontSize, color, serif);
        label.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
        label.AutowrapMode = TextServer.AutowrapMode.WordSmart;
        parent.AddChild(label);
    }

    /// <summary>
    /// Shared label setup: picks the serif or sans font, sets size and colour, and adds a one-unit
    /// dark drop shadow. The label ignores the mouse so input reaches the scroll area.
    /// </summary>
    private Label NewLabel(string name, string text, int fontSize, Color color, bool serif)
    {
        var label = new Label { Name = name, Text = text, MouseFilter = Control.MouseFilterEnum.Ignore };
        label.AddThemeFontOverride("font", serif ? _serif : _sans);
        label.AddThemeFontSizeOverride("font_size", fontSize);
        label.AddThemeColorOverride("font_color", color);
        label.AddThemeColorOverride("font_shadow_color", new Color(0, 0, 0, .75f));
        label.AddThemeConstantOverride("shadow_offset_y", 1);
        return label;
    }

    /// <summary>
    /// Uses the smaller axis ratio so the entire page fits, then centres it. For a 1920×1080
    /// viewport, scale = min(4.8, 1.2) = 1.2, giving a 480×1080 page at (720, 0).
    /// </summary>
    private void Fit()
    {
        var viewport = GetViewport().GetVisibleRect().Size;
        var scale = Math.Min(viewport.X / 400f, viewport.Y / 900f);
        _page.Scale = Vector2.One * scale;
        _page.Position = (viewport - new Vector2(400, 900) * scale) / 2;
    }

    /// <summary>
    /// Every input is passed to the gesture controller first so the keyboard-or-gamepad mode is
    /// current before the scroll's FollowFocus is refreshed. The null check covers input that
    /// arrives before BuildDetails runs.
    /// </summary>
    public override void _Input(InputEvent input)
    {
        CardGestureController.ObserveInput(input);
        if (_scroll is not null) _scroll.FollowFocus = CardGestureController.IsKeyboardOrGamepad;
        // Only a fresh Escape press closes the overlay, and held-key repeats are ignored. Marking
        // the input handled keeps Escape from reaching other nodes after this one.
        if (input is InputEventKey { Pressed: true, Echo: false, Keycode: Key.Escape })
        {
            GetViewport().SetInputAsHandled();
            Close();
        }
    }

    /// <summary>
    /// Repeated calls do nothing. Setting _closing at once makes IsOpen false and lets Show replace
    /// this overlay, while the deferred FinishClose waits until current input or signal handling is
    /// done.
    /// </summary>
    public void Close()
    {
        if (_closing) return;
        _closing = true;
        Callable.From(FinishClose).CallDeferred();
    }

    /// <summary>
    /// Show may call this directly before detaching the node; the deferred call that follows then
    /// finds the node outside the tree and returns. The order is: hide the overlay, give focus
    /// back, free the node, then notify the caller.
    /// </summary>
    private void FinishClose()
    {
        if (!IsInsideTree()) return;
        _surface.Visible = false;
        RestoreFocus();
        QueueFree();
        _closed?.Invoke();
    }

    /// <summary>
    /// Runs once, whether reached from FinishClose or from _ExitTree. The detail_card meta is
    /// removed whenever the scene object is still valid, but focus is only restored if the scene is
    /// still in the tree.
    /// </summary>
    private void RestoreFocus()
    {
        if (_restored) return;
        _restored = true;
        if (!GodotObject.IsInstanceValid(_scene)) return;
        _scene.RemoveMeta("detail_card");
        if (!_scene.IsInsideTree()) return;
        _scene.FocusBehaviorRecursive = _previousFocus;
        CardGestureController.RestoreOpenerFocus(_opener);
    }

    /// <summary>
    /// Covers removal paths that skip Close, such as the scene being freed, so the scene's focus
    /// behaviour is still restored.
    /// </summary>
    public override void _ExitTree() => RestoreFocus();

    /// <summary>
    /// Returns a snapshot of the model fields, crop region and closing state. It reads _art, so it
    /// is meant for use after _Ready; opener_path is empty if the opener was freed.
    /// </summary>
    public Godot.Collections.Dictionary ReferenceAudit() => new()
    {
        ["model_id"] = _model.Id,
        ["source_art_path"] = _model.ArtworkPath,
        ["art_ready"] = _art.Texture is not null,
        ["source_crop"] = _sourceRegion,
        ["discovered"] = _model.IsDiscovered,
        ["has_combat_data"] = _model.Combat is not null,
        ["has_battle_snapshot"] = _model.BattleSnapshot is not null,
        ["ability_count"] = _model.Abilities.Count,
        ["full_lore"] = _model.Lore,
        ["opener_path"] = GodotObject.IsInstanceValid(_opener) ? _opener.GetPath().ToString() : "",
        ["closing"] = _closing,
    };

    // Portable category captions use the same linguistic register as codex cards.
    private static string CollectionName(CardCollection value) => value switch
    {
        CardCollection.Mythology => "Mitologia",
        CardCollection.SpiderWeb => "Pajęcza Sieć",
        CardCollection.Folklore => "Folklor",
        CardCollection.ValberexOriginals => "Valberex",
        CardCollection.Cosmos => "Kosmos",
        CardCollection.Anime => "Anime",
        CardCollection.DarkFantasy => "Mroczna fantastyka",
        _ => value.ToString(),
    };
    /// <summary>
    /// Enum values without a caption fall back to their enum name.
    /// </summary>
    private static string ElementName(Element value) => value switch
    {
        Element.Earth => "Ziemia",
        Element.Water => "Woda",
        Element.Fire => "Ogień",
        Element.Air => "Powietrze",
        Element.Ether => "Eter",
        _ => value.ToString(),
    };
    /// <summary>
    /// Unmapped elements fall back to a neutral dot so the sigil slot never goes blank.
    /// </summary>
    private static string ElementSymbol(Element value) => value switch
    {
        Element.Earth => "◆",
        Element.Water => "≈",
        Element.Fire => "△",
        Element.Air => "≋",
        Element.Ether => "✦",
        _ => "·",
    };
    /// <summary>
    /// Like ElementName, unknown rarities fall back to the enum name, which is then upper-cased in
    /// the header.
    /// </summary>
    private static string RarityName(CardRarity value) => value switch
    {
        CardRarity.Common => "Pospolita",
        CardRarity.Rare => "Rzadka",
        CardRarity.Epic => "Epicka",
        CardRarity.Legendary => "Legendarna",
        _ => value.ToString(),
    };
    /// <summary>
    /// Unmapped status types share one generic caption rather than showing their enum name.
    /// </summary>
    private static string StatusName(StatusEffectType value) => value switch
    {
        StatusEffectType.Fear => "Strach",
        StatusEffectType.Stun => "Ogłuszenie",
        StatusEffectType.DamageOverTime => "Obrażenia okresowe",
        StatusEffectType.HealOverTime => "Leczenie okresowe",
        _ => "Efekt",
    };
}
