/*
 * Loads the skinned explorer model and instantiates it under this node. It finds the skeleton and
 * animation player and builds an animation tree that blends idle, walk and run clips by speed,
 * with a one-shot interact clip on top. Each frame, _Process smooths the requested speed into the
 * blend, counts down the reaction timer and moves seven ribbon wisps around and up the body.
 * Configure or ConfigureGuardian may be called before or after _Ready; if called before, the
 * appearance is applied once _Ready has built the model.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using Valberex.Domain;
using Valberex.UI.Appearance;
using Mathf = Godot.Mathf;

namespace Valberex.Exploration.Player;

/// <summary>Skinned EOS player avatar.</summary>
public partial class EosWorldAvatar : Node3D
{
    public const string AssetPath = "res://assets/3d/eos/eos-explorer.glb";
    /// <summary>
    /// Shared by every instance, so the asset loads only on the first _Ready.
    /// </summary>
    private static PackedScene? _scene;

    private EosAvatar? _appearance;
    private Node3D? _model;
    private AnimationTree? _animationTree;
    private readonly List<MeshInstance3D> _meshes = new();
    private readonly List<Node3D> _wisps = new();
    private bool _guardian;
    /// <summary>
    /// _speed is the target set by SetLocomotion, _blendSpeed the smoothed value fed to the tree,
    /// _reaction the seconds left of an interaction and _clock the running time for the wisps.
    /// </summary>
    private float _speed, _blendSpeed, _reaction, _clock;

    public bool IsPresentationReady => _model is not null && _animationTree is not null;
    /// <summary>
    /// A reaction overrides speed; otherwise, for example, speed 2 gives "Walk" and 4 gives "Run".
    /// </summary>
    public string MovementState => _reaction > 0f ? "Interact" : _speed > 3.5f ? "Run" : _speed > 0.12f ? "Walk" : "Idle";
    public string ArtState => "TEMPORARY";
    public Skeleton3D? Skeleton { get; private set; }

    /// <summary>
    /// Clears guardian mode; before _Ready there are no meshes yet, so applying waits for _Ready.
    /// </summary>
    public void Configure(EosAvatar appearance) { _appearance = appearance ?? throw new ArgumentNullException(nameof(appearance)); _guardian = false; if (_model is not null) ApplyAppearance(); }
    public void ConfigureGuardian() { _guardian = true; if (_model is not null) ApplyAppearance(); }
    public void SetLocomotion(float planarSpeed) => _speed = Mathf.Max(0f, planarSpeed);
    /// <summary>
    /// The 1.45 seconds count down in _Process, and MovementState reports "Interact" for that
    /// window even if the tree is not built yet.
    /// </summary>
    public void React() { _reaction = 1.45f; _animationTree?.Set("parameters/Reaction/request", (int)AnimationNodeOneShot.OneShotRequest.Fire); }

    public override void _Ready()
    {
        _scene ??= ResourceLoader.Load<PackedScene>(AssetPath)
            ?? throw new InvalidOperationException("EOS explorer asset could not be loaded.");
        _model = _scene.Instantiate<Node3D>();
        _model.Name = "OriginalSkinnedEOS";
        AddChild(_model);
        // Meshes must be collected before ApplyAppearance, which tints only the meshes in _meshes.
        Gather(_model);
        Skeleton = Find<Skeleton3D>(_model);
        var player = Find<AnimationPlayer>(_model) ?? throw new InvalidOperationException("EOS explorer has no authored animations.");
        BuildAnimationTree(player);
        ApplyAppearance();
        // Evaluates the tree once at zero time so the model is posed before its first drawn frame.
        _animationTree!.Advance(0);
    }

    public override void _Process(double delta)
    {
        var d = (float)delta;
        _clock += d;
        _reaction = Mathf.Max(0f, _reaction - d);
        // The smoothing is frame-rate independent: at 60 fps, 1 - exp(-11/60) is about 0.17, so
        // roughly 17% of the remaining gap closes each frame.
        _blendSpeed = Mathf.Lerp(_blendSpeed, _speed, 1 - Mathf.Exp(-11 * d));
        _animationTree?.Set("parameters/Locomotion/blend_position", _blendSpeed);

        for (var i = 0; i < _wisps.Count; i++)
        {
            // Each wisp gets an even angular offset around the circle and a slightly faster orbit
            // than the one before it.
            var phase = _clock * (.31f + i * .028f) + i * Mathf.Tau / _wisps.Count;
            // Cycle runs through [0,1) and drives the climb from 0.13 to 1.0; wisp 0 wraps about
            // every 8.3 seconds.
            var cycle = (_clock * .12f + i * .217f) % 1f;
            var radius = .35f + .12f * Mathf.Sin(phase * .7f);
            _wisps[i].Position = new Vector3(Mathf.Cos(phase) * radius, .13f + cycle * .87f, Mathf.Sin(phase) * radius);
            _wisps[i].Rotation = new Vector3(0, phase, .22f * Mathf.Sin(phase));
            var breathing = Mathf.Sin(cycle * Mathf.Pi) * (.72f + .18f * Mathf.Sin(_clock * 2.1f + i));
            // Sin(cycle·π) is zero at both ends of the climb, and the 0.07 floor keeps the wisp
            // from vanishing there.
            _wisps[i].Scale = Vector3.One * Mathf.Max(.07f, breathing);
        }
    }

    private void Gather(Node root)
    {
        if (root is MeshInstance3D mesh) _meshes.Add(mesh);
        foreach (Node child in root.GetChildren()) Gather(child);
    }

    private static T? Find<T>(Node root) where T : Node
    {
        // The search is depth-first pre-order, so the first match found wins.
        if (root is T typed) return typed;
        foreach (Node child in root.GetChildren())
        {
            T? result = Find<T>(child);
            if (result is not null) return result;
        }
        return null;
    }

    private void BuildAnimationTree(AnimationPlayer player)
    {
        string Clip(string prefix)
        {
            // Matches a case-insensitive prefix, taking the first clip in list order; for example
            // "Walk_Loop" satisfies "walk". A missing clip throws.
            var name = player.GetAnimationList().FirstOrDefault(n => n.ToLowerInvariant().StartsWith(prefix, StringComparison.Ordinal))
                ?? throw new InvalidOperationException($"EOS animation '{prefix}' is missing.");
            // Interact stays unlooped because the one-shot plays it once.
            if (prefix != "interact") player.GetAnimation(name).LoopMode = Animation.LoopModeEnum.Linear;
            return name;
        }

        using var idle = new AnimationNodeAnimation { Animation = Clip("idle") };
        using var walk = new AnimationNodeAnimation { Animation = Clip("walk") };
        using var run = new AnimationNodeAnimation { Animation = Clip("run") };
        using var interact = new AnimationNodeAnimation { Animation = Clip("interact") };
        // Blend positions use the controller's speed constants, so SetLocomotion values map
        // directly onto the clips; Sync keeps their phases aligned.
        using var locomotion = new AnimationNodeBlendSpace1D { MinSpace = 0, MaxSpace = EosExplorerController.RunSpeed, Sync = true };
        locomotion.AddBlendPoint(idle, 0);
        locomotion.AddBlendPoint(walk, EosExplorerController.WalkSpeed);
        locomotion.AddBlendPoint(run, EosExplorerController.RunSpeed);
        using var reaction = new AnimationNodeOneShot { FadeInTime = .16f, FadeOutTime = .24f };
        using var graph = new AnimationNodeBlendTree();
        graph.AddNode("Locomotion", locomotion);
        graph.AddNode("Interact", interact);
        graph.AddNode("Reaction", reaction);
        // Port 0 is the one-shot's main input and port 1 the shot itself; the node names set up
        // here form the parameter paths used in React and _Process.
        graph.ConnectNode("Reaction", 0, "Locomotion");
        graph.ConnectNode("Reaction", 1, "Interact");
        graph.ConnectNode("output", 0, "Reaction");

        _animationTree = new AnimationTree
        {
            Name = "AuthoredAnimationBlend", TreeRoot = graph
        };
        AddChild(_animationTree);
        // The path is computed after AddChild, from the tree's own place in the scene to the
        // player.
        _animationTree.AnimPlayer = _animationTree.GetPathTo(player);
        _animationTree.CallbackModeProcess = AnimationMixer.AnimationCallbackModeProcess.Idle;
        _animationTree.Active = true;
    }

    private void ApplyAppearance()
    {
        // The outfit tone is laid over every mesh of the model; the guardian keeps the authored look.
        using var overlay = _guardian || _appearance is null ? null : new StandardMaterial3D
        {
            AlbedoColor = new Color(EosAppearancePresentation.OutfitColor(_appearance.OutfitStyle), .35f),
            Transparency = BaseMaterial3D.TransparencyEnum.Alpha, ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded
        };
        // A null overlay clears any earlier tint, which restores the authored look.
        foreach (var mesh in _meshes) mesh.MaterialOverlay = overlay;
        BuildAura();
    }

    private void BuildAura()
    {
        // Old wisps are detached at once and only freed later, so old and new wisps never sit
        // together as children.
        foreach (Node3D old in _wisps.ToArray()) { RemoveChild(old); old.QueueFree(); }
        _wisps.Clear();
        // With no appearance, the Ether style is used for both height and colour.
        var style = _appearance?.AuraStyle ?? AuraStyle.Ether;
        // Guardian mode overrides only the colour; the ribbon height still follows the style.
        Color color = _guardian ? new Color(.32f, .65f, .27f) : style switch
        {
            AuraStyle.Fire => new Color(1, .48f, .12f),
            AuraStyle.Water => new Color(.22f, .67f, .88f),
            _ => new Color(.6f, .36f, .93f),
        };
        using var material = new StandardMaterial3D
        {
            AlbedoColor = new Color(color, .57f), Transparency = BaseMaterial3D.TransparencyEnum.Alpha,
            ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded, EmissionEnabled = true, Emission = color,
            EmissionEnergyMultiplier = 1.2f, CullMode = BaseMaterial3D.CullModeEnum.Disabled
        };

        // Form an authored finite ribbon.
        using var mesh = new ArrayMesh();
        // Nine vertex pairs give 18 vertices and 8 quads, which is 16 triangles and 48 indices.
        const int Pairs = 9;
        var vertices = new Vector3[Pairs * 2];
        var indices = new int[(Pairs - 1) * 6];
        for (var p = 0; p < Pairs; p++)
        {
            var t = p / (float)(Pairs - 1);
            // The width tapers to zero at both ends and peaks at the middle, t = 0.5.
            var width = Mathf.Sin(t * Mathf.Pi) * (_guardian ? .017f : .012f);
            var lift = Mathf.Sin(t * Mathf.Pi * 1.4f) * .013f;
            var height = t * style switch
            {
                AuraStyle.Water => .12f,
                AuraStyle.Fire => .18f,
                _ => .15f,
            };
            vertices[p * 2] = new Vector3(lift - width, height, 0);
            vertices[p * 2 + 1] = new Vector3(lift + width, height, 0);
            if (p == Pairs - 1) continue;
            var i = p * 6;
            // Two triangles join pair p to pair p + 1, with indices 2p, 2p+1, 2p+3 and 2p, 2p+3,
            // 2p+2.
            indices[i] = p * 2; indices[i + 1] = p * 2 + 1; indices[i + 2] = p * 2 + 3;
            indices[i + 3] = p * 2; indices[i + 4] = p * 2 + 3; indices[i + 5] = p * 2 + 2;
        }
        using var arrays = new Godot.Collections.Array();
        // The array is sized so every Mesh.ArrayType slot index is valid; unused slots stay empty.
        arrays.Resize((int)Mesh.ArrayType.Max);
        arrays[(int)Mesh.ArrayType.Vertex] = vertices;
        arrays[(int)Mesh.ArrayType.Index] = indices;
        mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);
        mesh.SurfaceSetMaterial(0, material);
        // All seven wisps share one mesh.
        for (var i = 0; i < 7; i++)
        {
            var wisp = new MeshInstance3D { Name = "BondAura" + i, Mesh = mesh, CastShadow = GeometryInstance3D.ShadowCastingSetting.Off };
            AddChild(wisp);
            _wisps.Add(wisp);
            var angle = i * Mathf.Tau / 7;
            // This starting ring is replaced by the orbit positions on the next _Process.
            wisp.Position = new Vector3(Mathf.Cos(angle) * .36f, .16f + i * .13f, Mathf.Sin(angle) * .36f);
        }
    }
}
