/*
 * Builds a battle backdrop from a scenery image, a vertical darkening veil and two caption labels,
 * then adds one BattleStageActor per combatant and lays them out by side. Bind creates the actors
 * and keys them by combatant id. Fit places heroes on the left and enemies on the right, uses a
 * compact arrangement below 600 px width, and runs again on every resize. Present,
 * PresentSnapshot, Anticipate and Impact pass battle events to the actor with the matching id.
 * FeatherMaterial supplies a cached shader material that fades artwork edges, and _ExitTree
 * releases the veil's gradient resources.
 */
using System.ComponentModel;
using System.Linq;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Godot;
using Valberex.Domain;
using Valberex.Application;
namespace Valberex.UI.Playable
{
public partial class BattleCharacterStage : Control
{
    /// <summary>
    /// Static and assigned with ??=, so the first texture loaded here is reused by every later
    /// stage, whichever asset that later stage records in its metadata.
    /// </summary>
    static Texture2D _environment;
    static Shader _featherShader;
    /// <summary>
    /// Holds one material per texture, shared across all stages; entries are only added here.
    /// </summary>
    static readonly Dictionary<Texture2D, ShaderMaterial> FeatherMaterials = new();
    readonly Dictionary<string, BattleStageActor> _actors = new();
    TextureRect _landscape, _veil;
    GradientTexture2D _veilTexture;
    Gradient _veilGradient;
    Label _enemy, _bond;
    bool _reduceMotion;
    /// <summary>
    /// Returns null for an id that Bind never registered.
    /// </summary>
    public Control Actor(string id) => _actors.GetValueOrDefault(id);
    public override void _Ready()
    {
        ClipContents = true; MouseFilter = MouseFilterEnum.Ignore;
        // Prefers the generated arena image when it exists and falls back to the photo otherwise;
        // the metadata records which one was chosen.
        var useGenerated = ResourceLoader.Exists("res://assets/art/worlds/earth/fantasy-arena.png");
        var asset = useGenerated ? "res://assets/art/worlds/earth/fantasy-arena.png" : "res://assets/art/worlds/earth/forest-stream.jpg";
        SetMeta("scenery_asset", asset);
        SetMeta("scenery_art_state", asset.EndsWith("fantasy-arena.png", System.StringComparison.Ordinal) ? "GENERATED_OWNED" : "TEMPORARY_PHOTO");
        AddChild(_landscape = new TextureRect { Name = "BattleScenery", Texture = _environment ??= GD.Load<Texture2D>(asset),
            ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize, StretchMode = TextureRect.StretchModeEnum.KeepAspectCovered,
            MouseFilter = MouseFilterEnum.Ignore, Modulate = new Color("a8b4ad") });
        _landscape.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        // The last byte of each colour is alpha: partly dark at the top, nearly clear at 40%, and
        // almost opaque at the bottom.
        _veilGradient = new Gradient { Offsets = new float[] { 0, .4f, .8f, 1 }, Colors = new[] { new Color("090f2090"), new Color("11152a30"), new Color("080d1660"), new Color("080d16f2") } };
        // FillFrom and FillTo run straight down, so the 4×128 texture is a vertical ramp that
        // IgnoreSize stretches over the whole stage.
        _veilTexture = new GradientTexture2D { Width = 4, Height = 128, FillFrom = Vector2.Zero, FillTo = new Vector2(0, 1), Gradient = _veilGradient };
        AddChild(_veil = new TextureRect { Name = "BattleDepthVeil", MouseFilter = MouseFilterEnum.Ignore, Texture = _veilTexture, ExpandMode = TextureRect.ExpandModeEnum.IgnoreSize });
        _veil.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        _enemy = Valberex.UI.Cards.CardStyle.Text("", 15, Valberex.UI.Cards.CardStyle.Parchment); _enemy.Name = "StagedEnemyName"; _enemy.HorizontalAlignment = HorizontalAlignment.Right; _enemy.ClipText = true; AddChild(_enemy);
        _bond = Valberex.UI.Cards.CardStyle.Text("", 15, Valberex.UI.Cards.CardStyle.Gold); _bond.Name = "StagedMainBondName"; _bond.ClipText = true; AddChild(_bond);
        Resized += Fit;
        SetMeta("rendering_strategy", "layered-2.5D-owned-illustrations");
        SetMeta("art_state", "TEMPORARY");
        SetMeta("screen_blur", false);
    }
    /// <summary>
    /// Dictionary.Add throws on a repeated combatant id, so the ids must be unique and each
    /// combatant may be bound only once.
    /// </summary>
    public void Bind(IEnumerable<Combatant> combatants, System.Guid? primaryBond, bool reduceMotion)
    {
        _reduceMotion = reduceMotion;
        foreach (var combatant in combatants)
        {
            // Only side-A combatants whose definition id equals primaryBond count as main; if
            // several match, the label shows the last one.
            var main = combatant.Side == BattleSide.A && primaryBond is { } id && combatant.Definition.Id == id;
            // Colons are stripped from the node name, so the id "a:1" becomes "Charactera1".
            var actor = new BattleStageActor { Name = $"Character{combatant.Id.Replace(":", "")}", MouseFilter = MouseFilterEnum.Ignore };
            AddChild(actor); actor.Bind(combatant, main, reduceMotion); _actors.Add(combatant.Id, actor);
            if (main) _bond.Text = "✦ GŁÓWNA WIĘŹ · " + combatant.Definition.DisplayName;
            // The target caption starts with the first side-B combatant and is only rewritten
            // later by Present.
            if (combatant.Side == BattleSide.B && _enemy.Text.Length == 0) _enemy.Text = "CEL · " + combatant.Definition.DisplayName;
        }
        // Moving both labels to the end of the child list draws them above the actors that were
        // added after them.
        MoveChild(_bond, -1); MoveChild(_enemy, -1); Fit();
    }
    internal static ShaderMaterial FeatherMaterial(Texture2D texture)
    {
        if (texture is null) return null;
        if (FeatherMaterials.TryGetValue(texture, out var cached)) return cached;
        // quad maps UV into 0..1 across the texture's own region. Alpha then fades over 15% at the
        // left and right, 8.5% at the top and 22% at the bottom.
        _featherShader ??= new Shader { Code = "shader_type canvas_item; uniform vec2 uv_origin = vec2(0.0); uniform vec2 uv_size = vec2(1.0); void fragment(){ vec2 quad = (UV-uv_origin)/uv_size; vec4 art = texture(TEXTURE, UV); float edge = smoothstep(0.0, 0.15, quad.x) * smoothstep(0.0, 0.15, 1.0-quad.x) * smoothstep(0.0, 0.085, quad.y) * smoothstep(0.0, 0.22, 1.0-quad.y); COLOR = vec4(art.rgb, art.a * edge) * COLOR; }" };
        var material = new ShaderMaterial { Shader = _featherShader };
        var source = Vector2.Zero; var sourceSize = Vector2.One;
        // An atlas region's UVs cover the whole sheet, so the region is normalised. For example,
        // region (256,0) 256×512 on a 1024×512 sheet gives origin (0.25,0) and size (0.25,1).
        if (texture is AtlasTexture atlasTexture && atlasTexture.Atlas is Texture2D sheet) { var atlasSize = sheet.GetSize(); source = atlasTexture.Region.Position / atlasSize; sourceSize = atlasTexture.Region.Size / atlasSize; }
        material.SetShaderParameter("uv_origin", source); material.SetShaderParameter("uv_size", sourceSize);
        FeatherMaterials.Add(texture, material);
        return material;
    }
    public void Present(Combatant combatant, bool active, bool target)
    {
        if (_actors.TryGetValue(combatant.Id, out var actor)) actor.Present(combatant.Health, active, target);
        // The caption changes for any target, even if no actor matches the id.
        if (target) _enemy.Text = "◎ CEL · " + combatant.Definition.DisplayName;
    }
    public void PresentSnapshot(BattleCombatantSnapshot snapshot)
    {
        if (_actors.TryGetValue(snapshot.Id, out var actor)) actor.PresentHealth(snapshot.Health);
    }
    public void Anticipate(string id, bool enemy) => _actors.GetValueOrDefault(id)?.Anticipate(enemy);
    public void Impact(string id, int delta) => _actors.GetValueOrDefault(id)?.Impact(delta);
    void Fit()
    {
        // Resized can fire before _Ready has built the children; this guard skips layout until
        // then.
        if (_landscape is null) return;
        var stacked = Size.X < 600f;
        var heroes = _actors.Values.Where(actor => actor.Side == BattleSide.A).ToArray();
        var enemies = _actors.Values.Where(actor => actor.Side == BattleSide.B).ToArray();
        // The first hero flagged MainBond is main, otherwise the first hero; every other hero is a
        // companion.
        var main = heroes.FirstOrDefault(actor => actor.MainBond) ?? heroes.FirstOrDefault();
        var companions = heroes.Where(actor => actor != main).ToArray();
        // Reserves 32 px at the bottom for the bond caption, with a floor of 1.
        float portraitHeight = Mathf.Max(1, Size.Y - 32);
        for (int index = 0; index < companions.Length; index++)
        {
            // At 1000×500 in the wide layout: top 60, height min(320, 468−60) = 320, width 220.8.
            float top = Size.Y * (stacked ? .03f : .12f), fitHeight = Mathf.Min(Size.Y * (stacked ? .43f : .64f), portraitHeight - top), fitWidth = fitHeight * .69f;
            // The first companion sits at the far left, and every later companion shares a single
            // x.
            float left = Size.X * (index == 0 ? (stacked ? .015f : .065f) : (stacked ? .34f : .33f));
            companions[index].Place(new Vector2(left, top), new Vector2(fitWidth, fitHeight));
        }
        if (main is not null)
        {
            float top = Size.Y * (stacked ? .28f : .08f), fitHeight = Mathf.Min(Size.Y * (stacked ? .61f : .8f), portraitHeight - top), fitWidth = fitHeight * .69f;
            main.Place(new Vector2(Size.X * (stacked ? .16f : .18f), top), new Vector2(fitWidth, fitHeight));
            // After Bind the two captions are the last children, so this puts main above the other
            // actors but under the captions.
            MoveChild(main, System.Math.Max(0, GetChildCount() - 3));
        }
        for (int index = 0; index < enemies.Length; index++)
        {
            // Each further enemy starts 10 px lower.
            float top = Size.Y * .1f + index * 10;
            float fitHeight = Mathf.Min(Size.Y * (enemies.Length == 1 ? .78f : .66f), portraitHeight - top);
            float fitWidth = fitHeight * .69f;
            if (stacked && enemies.Length == 1) { fitWidth = Mathf.Min(fitWidth, Size.X * .34f); fitHeight = fitWidth / .69f; }
            // With three enemies at 1000×500: height 330 gives width 227.7, which is capped to 180
            // (height 260.9). With an overlap of 85, the lefts are 540, 625 and 710.
            if (enemies.Length > 2) { fitWidth = Mathf.Min(fitWidth, Size.X * .18f); fitHeight = fitWidth / .69f; }
            float overlap = enemies.Length > 2 ? Size.X * .085f : Size.X * .13f;
            var left = enemies.Length == 1 ? Size.X * (stacked ? .64f : .62f) : Size.X * .54f + index * overlap;
            // Keeps at least 8 px between the portrait and the right edge, for example 1000−180−8
            // = 812.
            left = Mathf.Min(left, Size.X - fitWidth - 8);
            enemies[index].Place(new Vector2(left, top), new Vector2(fitWidth, fitHeight));
        }
        _enemy.Position = new Vector2(Size.X * .45f, 8); _enemy.Size = new Vector2(Size.X * .52f, 24);
        _bond.Position = new Vector2(14, Size.Y - 28); _bond.Size = new Vector2(Size.X - 28, 24);
        // _Draw reads Size, so a redraw is queued after every layout.
        QueueRedraw();
    }
    public override void _Draw()
    {
        var floor = new Vector2(Size.X * .47f, Size.Y * .85f);
        // With y pointing down, the sweep from 0.05 to π−0.05 traces a faint lower half-ellipse
        // floor line through 48 points.
        DrawArc(floor, Size.X * .34f, .05f, System.MathF.PI - .05f, 48, new Color("c6a96925"), 2, true);
        DrawLine(new Vector2(12, Size.Y - 1), new Vector2(Size.X - 12, Size.Y - 1), new Color("c6a96970"), 1, true);
        DrawLine(Vector2.Zero, new Vector2(Size.X, 0), new Color("c6a96950"), 1, true);
    }
    public override void _ExitTree()
    {
        // The rect drops the texture, and the texture drops the gradient, before each is disposed;
        // nulling the fields makes a repeated exit do nothing.
        if (_veil is not null) _veil.Texture = null;
        if (_veilTexture is not null) { _veilTexture.Gradient = null; _veilTexture.Dispose(); _veilTexture = null; }
        _veilGradient?.Dispose(); _veilGradient = null;
    }
}
}
