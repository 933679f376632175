/*
 * Builds a glowing marker for an exploration point whose shape depends on Kind, and tags the node
 * with its id, kind and completion state as metadata. Id and Kind are init-only and are read once
 * in _Ready, so they must be set before the node enters the tree. SetCompleted hides or shrinks
 * parts of the marker. _Process bobs and spins the focal node until the marker is completed or
 * hidden.
 */
using Godot;
using Valberex.UI.Design;
namespace Valberex.Exploration;
public partial class EarthDiscovery : Node3D
{
    public string Id { get; init; } = "";
    public string Kind { get; init; } = "shard";
    public string Prompt { get; set; } = "";
    public bool Completed { get; private set; }
    private Node3D _light;
    private double _phase;
    /// <summary>
    /// Captured once in _Ready, so a later change to the reduce-motion setting does not start or
    /// stop the animation.
    /// </summary>
    private bool _reduced;
    public override void _Ready()
    {
        SetMeta("discovery_id", Id);
        SetMeta("kind", Kind);
        _reduced = FantasyMotion.ReduceMotion;
        // The base heights here (.65 for shards, 1.2 for every other kind) are repeated in
        // _Process and must stay in sync with it.
        _light = new Node3D { Name = "DiscoveryFocal", Position = new Vector3(0, Kind == "shard" ? .65f : 1.2f, 0) };
        AddChild(_light);
        // Any other kind, such as "earth-encounter" or "bot", gets only the sigil ring and an
        // empty focal node.
        if (Kind is "shard" or "memory" or "checkpoint")
        {
            using var crystal = new PrismMesh { Size = Kind == "shard" ? new Vector3(.24f, .48f, .24f) : new Vector3(.35f, .8f, .35f) };
            using var mat = Material(Kind == "memory" ? FantasyTokens.Ether : Kind == "checkpoint" ? FantasyTokens.Gold : FantasyTokens.Earth);
            _light.AddChild(new MeshInstance3D { Name = "RiftCrystal", Mesh = crystal, MaterialOverride = mat, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off, Rotation = new Vector3(0, .7f, .2f) });
        }
        using var sigil = new TorusMesh { InnerRadius = Kind == "shard" ? .22f : .8f, OuterRadius = Kind == "shard" ? .24f : .85f, Rings = 24, RingSegments = 6 };
        using var sigilMaterial = Material(Kind == "memory" ? FantasyTokens.Ether : FantasyTokens.Gold);
        AddChild(new MeshInstance3D { Name = "DiscoverySigil", Mesh = sigil, MaterialOverride = sigilMaterial, Position = new Vector3(0, .12f, 0), CastShadow = GeometryInstance3D.ShadowCastingSetting.Off });
        if (Kind is "memory" or "checkpoint")
        {
            // Seven dots sit on a circle of radius .7; for i = 1 the angle is Tau/7 ≈ 0.90 rad and
            // the height is sin(2) × .3 ≈ 0.27.
            for (int i = 0; i < 7; i++)
            {
                using var dot = new SphereMesh { Radius = .025f, Height = .05f, RadialSegments = 8, Rings = 4 };
                float a = i * Mathf.Tau / 7;
                _light.AddChild(new MeshInstance3D { Mesh = dot, MaterialOverride = sigilMaterial, Position = new Vector3(Mathf.Cos(a) * .7f, Mathf.Sin(i * 2f) * .3f, Mathf.Sin(a) * .7f), CastShadow = GeometryInstance3D.ShadowCastingSetting.Off });
            }
        }
    }
    private static StandardMaterial3D Material(Color color) => new() { AlbedoColor = color, Metallic = .45f, Roughness = .25f, EmissionEnabled = true, Emission = color, EmissionEnergyMultiplier = 1.25f };
    public void SetCompleted(bool complete)
    {
        Completed = complete;
        SetMeta("completed", complete);
        // A shard hides the whole node, sigil included. Encounters and bots hide only the focal
        // node. Other kinds shrink it to 55%.
        if (Kind == "shard") Visible = !complete;
        else if (Kind is "earth-encounter" or "bot") _light.Visible = !complete;
        else _light.Scale = complete ? Vector3.One * .55f : Vector3.One;
    }
    public override void _Process(double delta)
    {
        // A completed or hidden marker stops advancing _phase and keeps its last animated pose.
        if (_reduced || Completed || !Visible) return;
        _phase += delta;
        // The marker bobs ±.08 with a period of about 4.8 s (2π/1.3) and spins at .18 rad/s, about
        // 35 s per turn.
        _light.Position = new Vector3(0, (Kind == "shard" ? .65f : 1.2f) + Mathf.Sin((float)_phase * 1.3f) * .08f, 0);
        _light.Rotation = new Vector3(0, (float)_phase * .18f, 0);
    }
}
