/*
 * A Godot control that shows one combatant on the battle stage as its creature art, with a
 * floating number label over it. Bind builds both children, records test metadata and starts a
 * looping idle breath unless motion is reduced. Place must follow Bind because it sets the art's
 * pivot. Place also fixes the rest position that every shake returns to. Present and PresentHealth
 * tint the art and store health, active and target in metadata, which _Draw reads to outline the
 * actor. Impact and Anticipate run short tweens, and _ExitTree stops all three tween slots.
 */
using Godot;
using Valberex.Domain;
using Valberex.UI.Cards;

namespace Valberex.UI.Playable;

internal partial class BattleStageActor : Control
{
    TextureRect _art = default!;
    Label _number = default!;
    Color _accent;
    Vector2 _rest;
    bool _reduceMotion;
    /// <summary>
    /// Separate slots let the idle loop, the shake and the number float each be stopped on its own
    /// before a replacement starts.
    /// </summary>
    Tween? _idle, _impact, _numberMotion;

    internal BattleSide Side { get; private set; }
    internal bool MainBond { get; private set; }

    /// The creature's own living art. No ad hoc circle or polygon creature enters the field.
    internal void Bind(Combatant combatant, bool mainBond, bool reduceMotion)
    {
        Side = combatant.Side;
        MainBond = mainBond;
        _reduceMotion = reduceMotion;
        _accent = CardStyle.ElementInfo(combatant.Definition.Element).Color;
        var texture = CreatureCharacterArtwork.Get(combatant.Definition);
        AddChild(_art = new TextureRect
        {
            Name = "LivingCreatureArtwork",
            Texture = texture,
            Material = BattleCharacterStage.FeatherMaterial(texture),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize,
            StretchMode = TextureRect.StretchModeEnum.KeepAspectCentered,
            MouseFilter = MouseFilterEnum.Ignore
        });
        _art.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        _number = CardStyle.Text("", 26, CardStyle.Parchment);
        _number.Name = "StageImpactNumber";
        _number.HorizontalAlignment = HorizontalAlignment.Center;
        _number.VerticalAlignment = VerticalAlignment.Center;
        AddChild(_number);
        _number.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        _number.Visible = false;
        // Test/debug facts: inspect the real living asset and health, never pixels
        // alone or a drawn-body fallback.
        SetMeta("combatant_id", combatant.Id);
        SetMeta("main_bond", mainBond);
        SetMeta("element", combatant.Definition.Element.ToString());
        SetMeta("art_missing", _art.Texture is null);
        // Seeds the active and target metadata as false, so _Draw finds values from the first
        // frame.
        Present(combatant.Health, false, false);
        if (reduceMotion) return;
        // SetLoops with no count repeats forever: scale up over 3.7 s, then back over 3.7 s, for a
        // 7.4 s breath.
        _idle = CreateTween().SetLoops();
        PresentationLifetime.Property(_idle, _art, "scale", new Vector2(1.009f, 1.016f), 3.7, Tween.TransitionType.Sine, Tween.EaseType.InOut);
        PresentationLifetime.Property(_idle, _art, "scale", Vector2.One, 3.7, Tween.TransitionType.Sine, Tween.EaseType.InOut);
    }

    internal void Place(Vector2 position, Vector2 size)
    {
        Position = _rest = position;
        Size = size;
        // The pivot sits centred and 90% down, so the idle scale swells from near the feet.
        _art.PivotOffset = size * new Vector2(0.5f, 0.9f);
    }

    internal void Present(int health, bool active, bool target)
    {
        PresentHealth(health);
        SetMeta("active", active);
        SetMeta("target", target);
        // A knock-out takes precedence over active; the active tint uses channels above 1 to
        // brighten slightly.
        _art.SelfModulate = health == 0 ? new Color(.42f,.43f,.52f,.58f) : active ? new Color(1.08f,1.07f,1.02f) : Colors.White;
        QueueRedraw();
    }

    internal void PresentHealth(int health)
    {
        SetMeta("health", health);
        SetMeta("knocked_out", health == 0);
        // Used alone, this tint drops any active highlight until Present runs again.
        _art.SelfModulate = health == 0 ? new Color(.42f,.43f,.52f,.58f) : Colors.White;
    }

    internal void Anticipate(bool enemy)
    {
        if (_reduceMotion) return;
        PresentationLifetime.Stop(ref _impact);
        // Snapping back to rest first keeps an interrupted shake from leaving the actor offset.
        Position = _rest;
        _impact = CreateTween();
        // An enemy leans 7 px left and an ally 7 px right over 0.1 s, then returns in 0.2 s.
        PresentationLifetime.Property(_impact, this, "position:x", _rest.X + (enemy ? -7 : 7), 0.1);
        PresentationLifetime.Property(_impact, this, "position:x", _rest.X, 0.2);
    }

    internal void Impact(int delta)
    {
        PresentationLifetime.Stop(ref _numberMotion);
        // For example, 12 shows "+12", -5 shows "-5", and 0 hides the label.
        _number.Text = delta > 0 ? "+" + delta : delta.ToString();
        _number.Visible = delta != 0;
        _number.Modulate = Colors.White;
        _number.Position = Vector2.Zero;
        _number.AddThemeColorOverride("font_color", delta > 0 ? new Color("c8e7b6") : new Color("ffdbc4"));
        // Fade and rise run together for 0.64 s; the chained callback hides the label after both.
        _numberMotion = CreateTween().SetParallel();
        PresentationLifetime.Property(_numberMotion, _number, "modulate:a", 0f, .64);
        if (!_reduceMotion) PresentationLifetime.Property(_numberMotion, _number, "position:y", -20f, .64);
        PresentationLifetime.Callback(_numberMotion.Chain(), () => _number.Hide());
        // Only damage shakes the actor: +5 px, then -4 px, then back to rest, 0.17 s in all.
        if (_reduceMotion || delta >= 0) return;
        PresentationLifetime.Stop(ref _impact);
        Position = _rest;
        _impact = CreateTween();
        PresentationLifetime.Property(_impact, this, "position:x", _rest.X + 5f, .04);
        PresentationLifetime.Property(_impact, this, "position:x", _rest.X - 4f, .05);
        PresentationLifetime.Property(_impact, this, "position:x", _rest.X, .08);
    }

    public override void _Draw()
    {
        var active = HasMeta("active") && GetMeta("active").AsBool();
        var target = HasMeta("target") && GetMeta("target").AsBool();
        // The outline appears only for an active, targeted or main-bond actor.
        if (!active && !target && !MainBond) return;
        var foot = new Vector2(Size.X * 0.5f, Size.Y * 0.92f);
        // Angles from 0.05 to π−0.05 sweep below the foot point, since y grows downward. Target
        // colour beats main bond, which beats element accent. Active gives alpha 0.8 and width 2.
        DrawArc(foot, Size.X * 0.37f, 0.05f, Mathf.Pi - 0.05f, 24,
            new Color(target ? CardStyle.Parchment : MainBond ? CardStyle.Gold : _accent, active ? 0.8f : 0.35f), active ? 2 : 1, true);
    }

    public override void _ExitTree()
    {
        // Stops every running tween when the actor leaves the tree.
        PresentationLifetime.Stop(ref _idle); PresentationLifetime.Stop(ref _impact); PresentationLifetime.Stop(ref _numberMotion);
    }
}
