/*
 * Procedurally builds a 160 m square forest zone as Godot nodes at runtime: terrain, a stream with
 * two stone bridges, two paths, instanced forest sectors, landmarks, pollen motes and audio.
 * Everything comes from the static height and stream functions plus fixed random seeds, so
 * repeated builds give the same layout. A caller runs BuildWorld once. It calls the builders in a
 * set order, retains every resource, records counts and timing, and then turns on per-frame
 * processing that animates the motes. After that, SetMood, SetPortalOpen and PlayCue adjust
 * lighting, the portal and sound, and _ExitTree stops audio and drops retained references.
 */
using System.Collections.Generic;
using System.Diagnostics;
using Godot;

namespace Valberex.Exploration.World;

/// <summary>
/// Deterministic from-source exploration terrain with non-animal procedural detail.
/// </summary>
public partial class EarthWorld : Node3D
{
    /// <summary>
    /// SafeMinimum and SafeMaximum sit at the inner faces of the boundary walls from
    /// BuildWorldLimits, whose centres are at ±79 and which are 2 m thick. BuildWater also uses
    /// them as the x range for the stream-bank collision boxes.
    /// </summary>
    public const float SafeMinimum = -78.0f;
    public const float SafeMaximum = 78.0f;
    /// <summary>
    /// Four sectors of 40 m per axis make 160 m, the same extent as the terrain grid. Sector
    /// origins fall at -60, -20, 20 and 60, so each sector covers its origin ±20 m.
    /// </summary>
    const int SectorsPerAxis = 4;
    const float SectorSize = 40.0f;
    /// <summary>
    /// Set true only at the end of BuildWorld and set back to false in _ExitTree. It blocks a
    /// second build and gates the mote animation in _Process.
    /// </summary>
    public bool ReadyForControl { get; private set; }
    /// <summary>
    /// Incremented once per forest sector in BuildForest, so it reads 16 after a build.
    /// </summary>
    public int VegetationSectorCount { get; private set; }
    /// <summary>
    /// Wall-clock time of the whole BuildWorld call, also stored as the "build_ms" meta.
    /// </summary>
    public double BuildMilliseconds { get; private set; }
    /// <summary>
    /// These return the live dictionaries through read-only interfaces, so callers see entries as
    /// the build adds them.
    /// </summary>
    public IReadOnlyDictionary<string, Node3D> Landmarks => _landmarks;
    public IReadOnlyDictionary<string, int> PerformanceCounts => _performanceCounts;

    /// <summary>
    /// The x positions of the two bridges. HeightAt flattens ramps here and BuildBridges anchors
    /// decks here. BuildWater and BuildStreamRocks repeat -12 and 35 as literals, so all of them
    /// must change together.
    /// </summary>
    static readonly float[] BridgeCenters = [-12.0f, 35.0f];
    /// <summary>
    /// The main route as ordered (x, z) waypoints from z = 72 to z = -72. Consecutive points must
    /// differ, because DistanceToPath divides by each segment's squared length. The route crosses
    /// the stream band near z = 20 at x = -12, the first bridge.
    /// </summary>
    static readonly Vector2[] MainPath =
    [
        new(0,72), new(0,65), new(-8,57), new(-24,48), new(-27,45), new(-22,35), new(-12,29), new(-12,20),
        new(-12,12), new(-20,5), new(-11,-4), new(0,-10), new(16,-15), new(28,-22), new(24,-34), new(12,-48),
        new(3,-56), new(0,-65), new(0,-72)
    ];
    /// <summary>
    /// A branch that leaves MainPath at (-22,35), crosses the stream at x = 35 (the second bridge)
    /// and rejoins MainPath at (24,-34). Through PathDistance, both arrays feed the terrain tint,
    /// the path mesh and every placement distance test.
    /// </summary>
    static readonly Vector2[] AlternativePath =
    [
        new(-22,35), new(-7,39), new(10,36), new(27,31), new(35,28), new(35,20), new(35,12), new(42,2), new(50,-12),
        new(48,-26), new(48,-35), new(40,-40), new(24,-34)
    ];
    /// <summary>
    /// Open areas kept free of trees and stones. Several match landmark anchors: (-27,45) is the
    /// dawn tree, (28,-22) the shrine, (48,-35) the hidden grove and (0,-65) the portal.
    /// ClearingRadii is indexed in parallel, so both arrays need the same length.
    /// </summary>
    static readonly Vector2[] ClearingCenters =
    [
        new(0,65), new(-27,45), new(-20,5), new(0,-10), new(28,-22), new(48,-35), new(12,-48), new(0,-65)
    ];
    /// <summary>
    /// Radius in metres for the ClearingCenters entry at the same index. InClearing adds a margin
    /// chosen by each caller.
    /// </summary>
    static readonly float[] ClearingRadii = [7, 7, 8, 6, 9, 6, 7, 8];

    /// <summary>
    /// Every resource the build creates or loads goes in here through Retain, so this node holds a
    /// reference until _ExitTree clears the list. Its size is reported as "retained_resources".
    /// </summary>
    readonly List<Resource> _retainedResources = [];
    readonly Dictionary<string, Node3D> _landmarks = [];
    /// <summary>
    /// Running statistics keyed by name. Helpers such as Mesh, PlaceMesh, Solid and Instances add
    /// to them with GetValueOrDefault, so a key starts from zero the first time it is used.
    /// </summary>
    readonly Dictionary<string, int> _performanceCounts = [];
    /// <summary>
    /// Positional ambience players created by LocalAudio. SetPortalOpen searches them by name and
    /// _ExitTree stops them.
    /// </summary>
    readonly List<AudioStreamPlayer3D> _localAudio = [];
    /// <summary>
    /// One-shot cue streams keyed by cue name. A cue is added only when its file exists and loads.
    /// </summary>
    readonly Dictionary<string, AudioStreamWav> _cues = [];
    /// <summary>
    /// Resting positions of the pollen motes, index-aligned with the instances of _motes. Each
    /// frame _Process adds a fresh drift to each position instead of accumulating motion.
    /// </summary>
    readonly List<Vector3> _moteOrigins = [];
    MultiMesh _motes;
    Environment _environment;
    DirectionalLight3D _sun;
    ShaderMaterial _portalMaterial;
    AudioStreamPlayer _forestAudio;
    AudioStreamPlayer _cuePlayer;
    Node3D _portal;
    /// <summary>
    /// Seconds accumulated in _Process, used as the phase of the mote drift.
    /// </summary>
    float _time;
    /// <summary>
    /// The mood last passed to SetMood. BuildWorld reapplies it once the environment and sun exist,
    /// so a mood set before the build is kept.
    /// </summary>
    string _mood = "arrival";

    /// <summary>
    /// If BuildWorld has not run yet, ReadyForControl is false and processing is switched off here.
    /// BuildWorld switches it on when it finishes.
    /// </summary>
    public override void _Ready()
    {
        SetProcess(ReadyForControl);
    }

    /// <summary>
    /// Runs the builders in a fixed order. BuildEnvironment goes first because SetMood at the end
    /// needs _environment and _sun. BuildBridges registers the two bridge landmarks before
    /// BuildLandmarks adds the rest. The four shader materials are loaded once and shared by
    /// several builders.
    /// </summary>
    public void BuildWorld()
    {
        // A second call returns at once, so nothing is added twice.
        if (ReadyForControl)
        {
            return;
        }
        var stopwatch = Stopwatch.StartNew();
        Name = "EarthWorld";
        BuildEnvironment();
        // Each Shader call wraps the file in a new ShaderMaterial. The ground material is shared
        // by the terrain and the paths, and the stone material by bridges, forest and landmarks.
        var groundShader = Shader("res://assets/shaders/earth_ground.gdshader");
        var stoneShader = Shader("res://assets/shaders/earth_stone.gdshader");
        var barkShader = Shader("res://assets/shaders/earth_bark.gdshader");
        var foliageShader = Shader("res://assets/shaders/earth_foliage.gdshader");
        BuildTerrain(groundShader);
        BuildWater();
        BuildBridges(stoneShader);
        BuildWorldLimits();
        BuildPaths(groundShader);
        BuildForest(barkShader, foliageShader, stoneShader);
        BuildLandmarks(barkShader, foliageShader, stoneShader);
        BuildMotes();
        BuildAudio();
        // This replaces the running total kept by BoxCollision with a count of every
        // CollisionShape3D under this node. That count also includes the terrain and deck
        // trimeshes and the tree and dawn-tree cylinders, which are added directly with AddChild.
        _performanceCounts["collision_shapes"] = CountDescendants<CollisionShape3D>(this);
        // The recursion counts every node below this one, not this node itself.
        _performanceCounts["world_nodes"] = CountDescendants<Node>(this);
        _performanceCounts["landmarks"] = _landmarks.Count;
        _performanceCounts["retained_resources"] = _retainedResources.Count;
        // Applies the stored mood now that _environment and _sun exist. With the default
        // "arrival", the values equal those set in BuildEnvironment.
        SetMood(_mood);
        stopwatch.Stop();
        BuildMilliseconds = stopwatch.Elapsed.TotalMilliseconds;
        ReadyForControl = true;
        SetMeta("zone_id", "earth-mosswood-v1");
        // 160 matches the terrain grid, which runs from -80 to 80 on both axes.
        SetMeta("terrain_extent_meters", 160);
        SetMeta("original_geometry", true);
        // Matches the two entries of BridgeCenters.
        SetMeta("water_crossings", 2);
        SetMeta("build_ms", BuildMilliseconds);
        // Turns on _Process so the motes start drifting.
        SetProcess(true);
    }

    /// <summary>
    /// Returns the z of the stream's centre line for a given x: a sine of amplitude 0.9 around z =
    /// 20, so the stream stays between z = 19.1 and 20.9. For x = 0 it returns exactly 20. Terrain
    /// carving, water quads, bank walls, rocks, placement tests and tinting all use it.
    /// </summary>
    public static float StreamCenterAt(float x)
    {
        return 20.0f + Mathf.Sin(x * 0.07f) * 0.9f;
    }

    /// <summary>
    /// Terrain height at world (x, z), used for the mesh vertices and to seat every object. It adds
    /// rolling waves, a quadratic rise near the edges and a trough along the stream. Inside each
    /// bridge footprint the result is then blended toward a deck profile.
    /// </summary>
    public static float HeightAt(float x, float z)
    {
        // The first wave term swings ±0.48 and the second ±0.23 around 0.7, so before the edits
        // below the height stays between about -0.01 and 1.41.
        var value = 0.7f + Mathf.Sin(x * 0.075f) * Mathf.Cos(z * 0.065f) * 0.48f + Mathf.Cos(z * 0.13f + x * 0.025f) * 0.23f;
        var edgeDistance = Mathf.Max(Mathf.Abs(x), Mathf.Abs(z));
        // The edge rise is zero within 63 m of the centre on the larger axis. At 71 m it adds
        // ((71-63)/16)²·5.5 ≈ 1.38, and at 79 m exactly 5.5.
        value += Mathf.Pow(Mathf.Max(0.0f, (edgeDistance - 63.0f) / 16.0f), 2.0f) * 5.5f;
        var streamDistance = Mathf.Abs(z - StreamCenterAt(x));
        // At the stream's centre line the trough lowers the height by 2.9. At 4 m away the factor
        // is e^-2 ≈ 0.135, so the dip there is only about 0.39.
        value -= 2.9f * Mathf.Exp(-streamDistance * streamDistance / 8.0f);
        foreach (var bridgeCenter in BridgeCenters)
        {
            // The footprint spans 2.7 m either side of the bridge x and 11 m either side of z =
            // 20, a little wider than the 4.3 m deck.
            if (Mathf.Abs(x - bridgeCenter) <= 2.7f && Mathf.Abs(z - 20.0f) <= 11.0f)
            {
                var across = Mathf.Abs(z - 20.0f);
                // The deck profile is 1.43 at the stream centre (across = 0) and curves down to
                // 1.15 at 8 m. It stays flat beyond that because across is capped at 8.
                var deckValue = 1.15f + 0.28f * Mathf.Cos(Mathf.Min(across, 8.0f) * Mathf.Pi / 16.0f);
                // Full deck height holds up to 8 m from z = 20 and fades back to natural height by
                // 11 m. At 9.5 m SmoothStep gives 0.5, so the result is half deck and half
                // terrain.
                var influence = 1.0f - SmoothStep(8.0f, 11.0f, across);
                // Lerp replaces the height rather than adding to it, so the stream trough is
                // erased across the footprint and a walkable ramp is left.
                value = Mathf.Lerp(value, deckValue, influence);
            }
        }
        return value;
    }

    /// <summary>
    /// Hermite easing. It clamps the relative position of value between from and to into 0..1, then
    /// returns 3t² - 2t³. The two bounds must differ. Example: SmoothStep(1, 3, 2) gives t = 0.5
    /// and returns 0.5.
    /// </summary>
    static float SmoothStep(float from, float to, float value)
    {
        var amount = Mathf.Clamp((value - from) / (to - from), 0.0f, 1.0f);
        return amount * amount * (3.0f - 2.0f * amount);
    }

    /// <summary>
    /// Recursively counts descendants of type T, excluding parent itself. It visits every node in
    /// the subtree once.
    /// </summary>
    static int CountDescendants<T>(Node parent) where T : Node
    {
        var count = 0;
        foreach (var child in parent.GetChildren())
        {
            count += child is T ? 1 : 0;
            count += CountDescendants<T>(child);
        }
        return count;
    }

    /// <summary>
    /// Adds the resource to _retainedResources and returns it, so the call can wrap a constructor
    /// inline.
    /// </summary>
    T Retain<T>(T resource) where T : Resource
    {
        _retainedResources.Add(resource);
        return resource;
    }

    /// <summary>
    /// Loads a shader file and returns a new ShaderMaterial around it, retaining both. Calling it
    /// twice with the same path retains two separate materials.
    /// </summary>
    ShaderMaterial Shader(string path)
    {
        var shader = Retain(GD.Load<Shader>(path));
        return Retain(new ShaderMaterial { Shader = shader });
    }

    /// <summary>
    /// Builds a StandardMaterial3D with emission on only when an emission colour is given. Vertex
    /// colours are used as albedo together with AlbedoColor, so meshes built with white vertices
    /// show the material colour.
    /// </summary>
    StandardMaterial3D Material(Color color, float roughness = 0.85f, Color? emission = null)
    {
        var material = new StandardMaterial3D();
        material.AlbedoColor = color;
        material.Roughness = roughness;
        material.EmissionEnabled = emission.HasValue;
        material.Emission = emission ?? Colors.Black;
        material.VertexColorUseAsAlbedo = true;
        return Retain(material);
    }

    /// <summary>
    /// Converts geometry to a mesh with its material and retains it. Its triangles are added to
    /// "unique_mesh_triangles" once per mesh, however many nodes or MultiMesh instances later reuse
    /// it.
    /// </summary>
    ArrayMesh Mesh(EarthGeometry geometry, Material material)
    {
        _performanceCounts["unique_mesh_triangles"] = _performanceCounts.GetValueOrDefault("unique_mesh_triangles") + geometry.TriangleCount;
        return Retain(geometry.ToMesh(material));
    }

    /// <summary>
    /// Adds a MeshInstance3D under parent at a local position and counts it in "static_mesh_nodes".
    /// Shadow casting is on by default; terrain, water and paths turn it off.
    /// </summary>
    MeshInstance3D PlaceMesh(Node3D parent, string name, ArrayMesh mesh, Vector3 position, bool shadows = true)
    {
        var node = new MeshInstance3D
        {
            Name = name,
            Mesh = mesh,
            Position = position,
            CastShadow = shadows ? GeometryInstance3D.ShadowCastingSetting.On : GeometryInstance3D.ShadowCastingSetting.Off
        };
        parent.AddChild(node);
        _performanceCounts["static_mesh_nodes"] = _performanceCounts.GetValueOrDefault("static_mesh_nodes") + 1;
        return node;
    }

    /// <summary>
    /// Creates the sky, ambient light, tonemapping, depth fog and the one shadowed directional
    /// light. _environment and _sun are kept because SetMood later changes sun energy, ambient
    /// energy and fog colour.
    /// </summary>
    void BuildEnvironment()
    {
        var skyMaterial = Retain(new ProceduralSkyMaterial
        {
            SkyTopColor = new Color("263d4d"),
            SkyHorizonColor = new Color("78938f"),
            GroundBottomColor = new Color("10201f"),
            GroundHorizonColor = new Color("516d6b"),
            SkyCurve = 0.22f,
            GroundCurve = 0.35f,
            SunAngleMax = 6.0f,
            SunCurve = 0.12f
        });
        var sky = Retain(new Sky { SkyMaterial = skyMaterial, RadianceSize = Sky.RadianceSizeEnum.Size128 });
        _environment = Retain(new Environment
        {
            BackgroundMode = Environment.BGMode.Sky,
            Sky = sky,
            AmbientLightSource = Environment.AmbientSource.Color,
            AmbientLightColor = new Color("91a8ad"),
            AmbientLightEnergy = 0.55f,
            AmbientLightSkyContribution = 0.08f,
            ReflectedLightSource = Environment.ReflectionSource.Sky,
            TonemapMode = Environment.ToneMapper.Filmic,
            TonemapExposure = 0.92f,
            FogEnabled = true,
            FogMode = Environment.FogModeEnum.Depth,
            FogLightColor = new Color("68878b"),
            FogLightEnergy = 0.48f,
            FogDepthBegin = 28.0f,
            FogDepthEnd = 125.0f,
            FogDepthCurve = 1.45f,
            FogSunScatter = 0.08f
        });
        AddChild(new WorldEnvironment { Name = "ForestAtmosphere", Environment = _environment });
        // The only light in the zone; its shadows reach out to 44 m in two splits.
        _sun = new DirectionalLight3D
        {
            Name = "DawnThroughCanopy",
            RotationDegrees = new Vector3(-39.0f, -28.0f, 0.0f),
            LightColor = new Color("fff0d0"),
            LightEnergy = 1.02f,
            ShadowEnabled = true,
            DirectionalShadowMode = DirectionalLight3D.ShadowMode.Parallel2Splits,
            DirectionalShadowMaxDistance = 44.0f,
            DirectionalShadowFadeStart = 0.72f,
            ShadowBias = 0.045f,
            ShadowNormalBias = 1.1f,
            ShadowOpacity = 0.76f
        };
        AddChild(_sun);
        // Fixed counts: the build creates one directional light and no shadowed local lights.
        _performanceCounts["directional_lights"] = 1;
        _performanceCounts["shadowed_local_lights"] = 0;
    }

    /// <summary>
    /// Builds a 160×160 grid of 1 m cells from -80 to 80 with two triangles per cell, 51,200 in
    /// all, with heights from HeightAt. The trimesh collider is made from the same mesh, so
    /// collision matches what is drawn.
    /// </summary>
    void BuildTerrain(Material material)
    {
        var geometry = new EarthGeometry();
        const int cells = 160;
        for (var zCell = 0; zCell < cells; zCell++)
        {
            for (var xCell = 0; xCell < cells; xCell++)
            {
                // Cell origins are whole metres: xCell 0 gives x0 = -80, and xCell 159 gives 79,
                // whose far edge reaches 80.
                var x0 = xCell - 80;
                var z0 = zCell - 80;
                var p00 = new Vector3(x0, HeightAt(x0, z0), z0);
                var p10 = new Vector3(x0 + 1, HeightAt(x0 + 1, z0), z0);
                var p11 = new Vector3(x0 + 1, HeightAt(x0 + 1, z0 + 1), z0 + 1);
                var p01 = new Vector3(x0, HeightAt(x0, z0 + 1), z0 + 1);
                // Path distance is sampled at the cell's corner and the whole cell takes one
                // colour, so the tint changes in 1 m steps.
                var mainDistance = DistanceToPath(new Vector2(x0, z0), MainPath);
                var alternateDistance = DistanceToPath(new Vector2(x0, z0), AlternativePath);
                var pathDistance = Mathf.Min(mainDistance, alternateDistance);
                var color = new Color("324b40");
                // The path tint is full within 1 m of either path and fades out by 3 m.
                color = color.Lerp(new Color("5b6254"), 1.0f - SmoothStep(1.0f, 3.0f, pathDistance));
                // The stream-bank tint is applied over the path tint: full within 3.5 m of the
                // stream centre and gone by 6 m.
                color = color.Lerp(new Color("455c59"), 1.0f - SmoothStep(3.5f, 6.0f, Mathf.Abs(z0 - StreamCenterAt(x0))));
                // The cross products are ordered so a flat cell gets normal (0, 1, 0). With p00 at
                // the origin, (1,0,1)×(1,0,0) = (0,1,0).
                geometry.Triangle(p00, p10, p11, color, (p11 - p00).Cross(p10 - p00).Normalized());
                geometry.Triangle(p00, p11, p01, color, (p01 - p00).Cross(p11 - p00).Normalized());
            }
        }
        var mesh = Mesh(geometry, material);
        PlaceMesh(this, "MossEarthTerrain", mesh, Vector3.Zero, shadows: false);
        var collision = Solid("TerrainCollision");
        // CreateTrimeshShape builds a concave collider from the drawn triangles, and it is
        // retained like every other resource.
        collision.AddChild(new CollisionShape3D { Shape = Retain(mesh.CreateTrimeshShape()) });
        _performanceCounts["terrain_triangles"] = geometry.TriangleCount;
    }

    /// <summary>
    /// Lays a 5 m wide water ribbon at a fixed height of -0.91 along StreamCenterAt, one quad per
    /// metre from x = -80 to 80. Both banks are then walled with invisible boxes, except at the
    /// bridges.
    /// </summary>
    void BuildWater()
    {
        var geometry = new EarthGeometry();
        for (var x = -80; x < 80; x++)
        {
            // Away from the bridges and the edge rise, the terrain at the centre line lies between
            // about -2.91 and -1.49, below this water plane.
            var a = new Vector3(x, -0.91f, StreamCenterAt(x) - 2.5f);
            var b = new Vector3(x + 1, -0.91f, StreamCenterAt(x + 1) - 2.5f);
            var c = new Vector3(x + 1, -0.91f, StreamCenterAt(x + 1) + 2.5f);
            var d = new Vector3(x, -0.91f, StreamCenterAt(x) + 2.5f);
            geometry.Quad(a, b, c, d, Colors.White, Vector3.Up);
        }
        PlaceMesh(this, "LivingStream", Mesh(geometry, Shader("res://assets/shaders/earth_water.gdshader")), Vector3.Zero, shadows: false);
        var body = Solid("ProtectedStreamBanks");
        // x runs from -78 to 77, which is 156 positions. Twelve are skipped at the bridges,
        // leaving 144 per bank and 288 boxes.
        for (var x = SafeMinimum; x < SafeMaximum; x += 1.0f)
        {
            // A box is left out when its centre, x + 0.5, lies within 2.7 m of x = -12 or x = 35:
            // half a deck (about 4.3 m wide) plus half a box, so no wall reaches the bridge decks.
            // These literals must stay in step with BridgeCenters.
            if (Mathf.Abs(x + 0.5f + 12.0f) < 2.7f || Mathf.Abs(x + 0.5f - 35.0f) < 2.7f)
            {
                continue;
            }
            foreach (var side in new[] { -1.0f, 1.0f })
            {
                // Walls stand 3.35 m from the centre line, outside the 2.5 m half-width of the
                // water.
                var z = StreamCenterAt(x) + side * 3.35f;
                // Each box is 3.5 m tall and centred 1.4 m above the ground height sampled at x,
                // so it reaches from 0.35 m below to 3.15 m above that height. Boxes are 1.05 m
                // long, so neighbours overlap by 0.05 m with no gaps.
                BoxCollision(body, new Vector3(x + 0.5f, HeightAt(x, z) + 1.4f, z), new Vector3(1.05f, 3.5f, 0.34f));
            }
        }
        _performanceCounts["water_triangles"] = geometry.TriangleCount;
    }

    /// <summary>
    /// For each bridge, creates a landmark anchor on z = 20 and builds everything in the anchor's
    /// local space. That covers a 16-strip deck from z = 12 to 28 that follows HeightAt, a trimesh
    /// collider from the deck mesh, parapets every 2 m with box colliders on the same body, and an
    /// arch below.
    /// </summary>
    void BuildBridges(Material stone)
    {
        // HeightAt shapes the ramps at the BridgeCenters x values.
        foreach (var centerX in BridgeCenters)
        {
            // The id is chosen by the sign of x, so BridgeCenters must hold one negative and one
            // non-negative value. Two of the same sign would repeat an id, and Landmark's
            // Dictionary.Add throws on that.
            var id = centerX < 0.0f ? "stream-bridge" : "east-bridge";
            var anchor = Landmark(id, new Vector2(centerX, 20.0f), centerX < 0.0f ? "Most Świtu" : "Most Korzeni", "crossing");
            var deckGeometry = new EarthGeometry();
            for (var z = 12; z < 28; z++)
            {
                // Heights are relative to the anchor, whose Y is HeightAt(centerX, 20) = 1.43. The
                // deck centre therefore sits at local y 0, and the ends at z = 12 and 28 sit at
                // about -0.28.
                var left = new Vector3(-2.15f, HeightAt(centerX, z) - anchor.Position.Y, z - 20.0f);
                var right = new Vector3(2.15f, left.Y, left.Z);
                var backRight = new Vector3(2.15f, HeightAt(centerX, z + 1) - anchor.Position.Y, z - 19.0f);
                var backLeft = new Vector3(-2.15f, backRight.Y, backRight.Z);
                deckGeometry.Quad(left, right, backRight, backLeft, new Color("829082"), Vector3.Up);
                // Under each strip, a 4.4 m by 0.4 m slab centred 0.22 m below the strip's mean
                // height gives the deck visible thickness.
                deckGeometry.Box(new Vector3(0.0f, (left.Y + backRight.Y) * 0.5f - 0.22f, z - 19.5f), new Vector3(4.4f, 0.4f, 0.98f), new Color("6d7b72"));
            }
            var deckMesh = Mesh(deckGeometry, stone);
            PlaceMesh(anchor, "AncientStoneDeck", deckMesh, Vector3.Zero, shadows: true);
            var deckBody = Solid(id + "-collision", anchor);
            deckBody.AddChild(new CollisionShape3D { Shape = Retain(deckMesh.CreateTrimeshShape()) });
            var railGeometry = new EarthGeometry();
            // At z = 13, 15, …, 27 there are eight parapet blocks per side. Each drawn block is
            // 1.9 m long, leaving 0.1 m gaps; the collision boxes are 2.0 m long and 1.0 m tall
            // and close those gaps.
            for (var z = 13; z < 28; z += 2)
            {
                foreach (var side in new[] { -1.0f, 1.0f })
                {
                    // Parapets are centred 0.48 m above the deck at their z, so the 0.95 m block
                    // starts at the deck surface.
                    var y = HeightAt(centerX, z) - anchor.Position.Y + 0.48f;
                    var position = new Vector3(side * 2.4f, y, z - 20.0f);
                    railGeometry.Box(position, new Vector3(0.48f, 0.95f, 1.9f), new Color("758578"));
                    BoxCollision(deckBody, position, new Vector3(0.48f, 1.0f, 2.0f));
                }
            }
            railGeometry.Arch(new Vector3(0, -1.4f, 0), 1.72f, 0.65f, 3.8f, new Color("68766c"), 0.0f, Mathf.Pi, 13);
            PlaceMesh(anchor, "MossParapetsAndArch", Mesh(railGeometry, stone), Vector3.Zero, shadows: true);
            // The width of 4.3 equals the deck span from -2.15 to 2.15.
            anchor.SetMeta("safe_crossing", true);
            anchor.SetMeta("width_meters", 4.3f);
        }
    }

    /// <summary>
    /// Four walls, each 2 m thick and 22 m tall. Centred at ±79, their inner faces sit at ±78,
    /// matching SafeMinimum and SafeMaximum. They span y from -5 to 17 and the full 160 m length.
    /// </summary>
    void BuildWorldLimits()
    {
        var body = Solid("SafeWorldBoundary");
        BoxCollision(body, new Vector3(-79.0f, 6.0f, 0.0f), new Vector3(2.0f, 22.0f, 160.0f));
        BoxCollision(body, new Vector3(79.0f, 6.0f, 0.0f), new Vector3(2.0f, 22.0f, 160.0f));
        BoxCollision(body, new Vector3(0.0f, 6.0f, -79.0f), new Vector3(160.0f, 22.0f, 2.0f));
        BoxCollision(body, new Vector3(0.0f, 6.0f, 79.0f), new Vector3(160.0f, 22.0f, 2.0f));
    }

    /// <summary>
    /// Builds both paths as strips of quads along each segment. Each step draws one quad on each
    /// side of the centre line, shading from the centre colour to the edge colour.
    /// </summary>
    void BuildPaths(Material ground)
    {
        // Raising each vertex by 0.018 m keeps the path drawn above the terrain instead of
        // z-fighting with it.
        Vector3 Point(Vector2 point) => new(point.X, HeightAt(point.X, point.Y) + 0.018f, point.Y);
        var geometry = new EarthGeometry();
        foreach (var path in new[] { MainPath, AlternativePath })
        {
            for (var segment = 0; segment < path.Length - 1; segment++)
            {
                var start = path[segment];
                var end = path[segment + 1];
                var length = start.DistanceTo(end);
                var direction = (end - start).Normalized();
                // side is direction turned 90°, so +side and -side give the two edges.
                var side = new Vector2(-direction.Y, direction.X);
                var width = path == MainPath ? 1.55f : 1.05f;
                // Steps advance 0.9 m but each quad is 0.93 m long, so neighbours overlap by 3 cm;
                // the last quad is clipped at the segment end. A 10 m segment runs the loop about
                // 12 times.
                for (float distance = 0.0f; distance < length; distance += 0.9f)
                {
                    var a = start + direction * distance;
                    var b = start + direction * Mathf.Min(distance + 0.93f, length);
                    // Only the +side edge gets the shimmer of up to ±0.18 m, so that edge wobbles
                    // while the other stays straight. It is sampled at a, so both outer corners of
                    // one quad share a width.
                    var shimmer = Mathf.Sin((a.X + a.Y) * 0.28f) * 0.18f;
                    var center = path == MainPath ? new Color("736e60") : new Color("626c5d");
                    var edge = new Color("405446");
                    geometry.GradientQuad(Point(a), Point(b), Point(b + side * (width + shimmer)), Point(a + side * (width + shimmer)), center, center, edge, edge, Vector3.Up);
                    geometry.GradientQuad(Point(a - side * width), Point(b - side * width), Point(b), Point(a), edge, edge, center, center, Vector3.Up);
                }
            }
        }
        PlaceMesh(this, "PilgrimsPaths", Mesh(geometry, ground), Vector3.Zero, shadows: false);
    }

    /// <summary>
    /// Builds the reusable tree, fern and stone meshes once, then fills a 4×4 grid of 40 m sectors
    /// from one seeded generator. Each sector draws its vegetation as MultiMesh instances in
    /// sector-local space. Tree colliders all go into one shared body in world space.
    /// </summary>
    void BuildForest(Material bark, Material foliage, Material stone)
    {
        var treeMeshes = new ArrayMesh[3];
        var crownMeshes = new ArrayMesh[3];
        var distantTreeMeshes = new ArrayMesh[3];
        var distantCrownMeshes = new ArrayMesh[3];
        // Three tree shapes. Each has a detailed version and a reduced distant version with fewer
        // segments, no buttresses or twigs, and coarser crowns.
        for (var variant = 0; variant < 3; variant++)
        {
            var trunk = new EarthGeometry();
            var crown = new EarthGeometry();
            BuildTreeGeometry(trunk, crown, variant, false);
            treeMeshes[variant] = Mesh(trunk, bark);
            crownMeshes[variant] = Mesh(crown, foliage);
            var distantTrunk = new EarthGeometry();
            var distantCrown = new EarthGeometry();
            BuildTreeGeometry(distantTrunk, distantCrown, variant, true);
            distantTreeMeshes[variant] = Mesh(distantTrunk, bark);
            distantCrownMeshes[variant] = Mesh(distantCrown, foliage);
        }
        var fern = new EarthGeometry();
        fern.Fern(Vector3.Zero, new Color("446c53"), 0.9f, 5);
        var fernMesh = Mesh(fern, foliage);
        var stoneFeature = new EarthGeometry();
        stoneFeature.Ellipsoid(Vector3.Zero, new Vector3(1.0f, 0.55f, 0.8f), new Color("657468"), 8, 4, 2.7f);
        var stoneMesh = Mesh(stoneFeature, stone);
        var forestBody = Solid("ForestTrunks");

        // The fixed seed gives the same layout on every build. Values are drawn in a fixed order,
        // so adding, removing or reordering any Next or NextDouble call moves everything generated
        // after it.
        var generator = new System.Random(461983);
        var treeCount = 0;
        var fernCount = 0;
        var stoneCount = 0;
        for (var sectorX = 0; sectorX < SectorsPerAxis; sectorX++)
        {
            for (var sectorZ = 0; sectorZ < SectorsPerAxis; sectorZ++)
            {
                var sector = new Node3D { Name = $"ForestSector_{sectorX}_{sectorZ}", Position = new Vector3(-60.0f + sectorX * SectorSize, 0.0f, -60.0f + sectorZ * SectorSize) };
                AddChild(sector);
                VegetationSectorCount++;
                sector.SetMeta("sector_extent", SectorSize);
                var treeTransforms = new[] { new List<Transform3D>(), new List<Transform3D>(), new List<Transform3D>() };
                var fernTransforms = new List<Transform3D>();
                var stoneTransforms = new List<Transform3D>();
                var treeColors = new[] { new List<Color>(), new List<Color>(), new List<Color>() };
                for (var gridX = 0; gridX < 6; gridX++)
                {
                    for (var gridZ = 0; gridZ < 6; gridZ++)
                    {
                        // Candidate trees sit on a 6×6 lattice 6.8 m apart with up to 3.2 m of
                        // jitter, covering about -18 to +19.2 m around the sector origin. Both
                        // jitter draws happen before the rejection test, so rejected candidates
                        // still use them up.
                        var x = sector.Position.X - 18.0f + gridX * 6.8f + (float)generator.NextDouble() * 3.2f;
                        var z = sector.Position.Z - 18.0f + gridZ * 6.8f + (float)generator.NextDouble() * 3.2f;
                        if (!CanPlantTree(new Vector2(x, z)))
                        {
                            continue;
                        }
                        // Scale ranges from 0.64 to 1.34. The basis then multiplies width by
                        // 0.84–1.16 and height by 0.82–1.11 of that scale, and leaves depth at the
                        // plain scale.
                        var scale = 0.64f + (float)generator.NextDouble() * 0.7f;
                        var rotation = (float)generator.NextDouble() * Mathf.Tau;
                        var variant = generator.Next(3);
                        var basis = new Basis(Vector3.Up, rotation)
                            .Scaled(new Vector3(scale * (0.84f + (float)generator.NextDouble() * 0.32f), scale * (0.82f + (float)generator.NextDouble() * 0.29f), scale));
                        // The tree is set 6 cm below the sampled height so its base meets sloped
                        // ground.
                        var position = new Vector3(x, HeightAt(x, z) - 0.06f, z);
                        // MultiMesh transforms are relative to the sector node, so the sector
                        // position is subtracted.
                        treeTransforms[variant].Add(new Transform3D(basis, position - sector.Position));
                        // A grey tint from 0.85 to 1.08 per channel, with blue cut by 5%. The
                        // trunk and crown of the same tree share it.
                        var tint = 0.85f + (float)generator.NextDouble() * 0.23f;
                        treeColors[variant].Add(new Color(tint, tint, tint * 0.95f, 1.0f));
                        // forestBody is a direct child of this node, so the collider uses the
                        // world position. The 6 m cylinder runs from the tree base to 6 m up, with
                        // radius 0.65·scale, which is 0.42 to 0.87 m.
                        forestBody.AddChild(new CollisionShape3D { Position = position + Vector3.Up * 3.0f, Shape = Retain(new CylinderShape3D { Radius = 0.65f * scale, Height = 6.0f }) });
                        treeCount++;
                    }
                }
                // Each sector gets 118 fern attempts. Rejected points are not retried, so fern
                // counts differ between sectors.
                for (var attempt = 0; attempt < 118; attempt++)
                {
                    var x = sector.Position.X - 19.0f + (float)generator.NextDouble() * 38.0f;
                    var z = sector.Position.Z - 19.0f + (float)generator.NextDouble() * 38.0f;
                    var point = new Vector2(x, z);
                    var pathDistance = PathDistance(point);
                    // Ferns stay 4.8 m from the stream centre, 1.9 m from paths and within 77 m of
                    // the centre. The -2.4 margin lets them grow in the outer 2.4 m of clearings;
                    // for the 7 m clearing at (0,65) they are kept out only within 4.6 m.
                    if (Mathf.Abs(z - StreamCenterAt(x)) < 4.8f || pathDistance < 1.9f || Mathf.Max(Mathf.Abs(x), Mathf.Abs(z)) > 77.0f || InClearing(point, -2.4f))
                    {
                        continue;
                    }
                    var scale = 0.45f + (float)generator.NextDouble() * 0.9f;
                    var basis = new Basis(Vector3.Up, (float)generator.NextDouble() * Mathf.Tau).Scaled(Vector3.One * scale);
                    fernTransforms.Add(new Transform3D(basis, new Vector3(x, HeightAt(x, z), z) - sector.Position));
                    fernCount++;
                }
                // Each sector gets 17 stone attempts. Stones keep 3.1 m from paths and 3.5 m from
                // the stream, and stay out of clearings at their plain radius.
                for (var attempt = 0; attempt < 17; attempt++)
                {
                    var x = sector.Position.X - 18.0f + (float)generator.NextDouble() * 36.0f;
                    var z = sector.Position.Z - 18.0f + (float)generator.NextDouble() * 36.0f;
                    var point = new Vector2(x, z);
                    if (PathDistance(point) < 3.1f || InClearing(point, 0.0f) || Mathf.Abs(z - StreamCenterAt(x)) < 3.5f)
                    {
                        continue;
                    }
                    var scale = 0.45f + (float)generator.NextDouble() * 1.9f;
                    // Stones are scaled from 0.45 to 2.35 and flattened to 80% of that height.
                    var basis = new Basis(Vector3.Up, (float)generator.NextDouble() * Mathf.Tau).Scaled(new Vector3(scale, scale * 0.8f, scale));
                    stoneTransforms.Add(new Transform3D(basis, new Vector3(x, HeightAt(x, z) + 0.04f, z) - sector.Position));
                    stoneCount++;
                }
                // The near and distant meshes share the same transforms and colours. The near set
                // shows from 0 to 62 m and the distant set from 62 to 135 m, each with 3 m
                // margins; only near trees cast shadows.
                for (var variant = 0; variant < treeMeshes.Length; variant++)
                {
                    var transformsForVariant = treeTransforms[variant];
                    // A variant with no trees in a sector gets no nodes, so "multimesh_nodes"
                    // depends on the layout.
                    if (transformsForVariant.Count == 0)
                    {
                        continue;
                    }
                    Instances(sector, "Trunks" + variant, treeMeshes[variant], transformsForVariant, treeColors[variant], 0.0f, 62.0f, shadows: true);
                    Instances(sector, "Crowns" + variant, crownMeshes[variant], transformsForVariant, treeColors[variant], 0.0f, 62.0f, shadows: true);
                    Instances(sector, "DistantTrunks" + variant, distantTreeMeshes[variant], transformsForVariant, treeColors[variant], 62.0f, 135.0f, shadows: false);
                    Instances(sector, "DistantCrowns" + variant, distantCrownMeshes[variant], transformsForVariant, treeColors[variant], 62.0f, 135.0f, shadows: false);
                }
                if (fernTransforms.Count > 0)
                {
                    // Ferns pass null colours, so their MultiMesh stores no per-instance colour.
                    Instances(sector, "UnderstoryFerns", fernMesh, fernTransforms, null, 0.0f, 55.0f, shadows: false);
                }
                if (stoneTransforms.Count > 0)
                {
                    Instances(sector, "WetStones", stoneMesh, stoneTransforms, null, 0.0f, 100.0f, shadows: true);
                }
            }
        }
        _performanceCounts["tree_instances"] = treeCount;
        _performanceCounts["fern_instances"] = fernCount;
        _performanceCounts["stone_instances"] = stoneCount;
        _performanceCounts["vegetation_sectors"] = VegetationSectorCount;
    }

    /// <summary>
    /// Packs the transforms, plus colours when given, into a retained MultiMesh and adds it under
    /// parent with a visibility range. When colors is given it must have at least as many entries
    /// as transforms, at matching indices.
    /// </summary>
    MultiMeshInstance3D Instances(Node3D parent, string name, Mesh mesh, List<Transform3D> transforms, List<Color> colors, float begin, float end, bool shadows)
    {
        // Object initializers assign in the order written, so the format flags are set while the
        // instance count is still zero. MultiMesh requires this before any instances exist.
        var multiMesh = Retain(new MultiMesh
        {
            TransformFormat = MultiMesh.TransformFormatEnum.Transform3D,
            UseColors = colors != null,
            Mesh = mesh,
            InstanceCount = transforms.Count
        });
        for (var index = 0; index < transforms.Count; index++)
        {
            multiMesh.SetInstanceTransform(index, transforms[index]);
            if (colors != null)
            {
                multiMesh.SetInstanceColor(index, colors[index]);
            }
        }
        var instance = new MultiMeshInstance3D
        {
            Name = name,
            Multimesh = multiMesh,
            VisibilityRangeBegin = begin,
            VisibilityRangeEnd = end,
            VisibilityRangeBeginMargin = 3.0f,
            VisibilityRangeEndMargin = 3.0f,
            CastShadow = shadows ? GeometryInstance3D.ShadowCastingSetting.On : GeometryInstance3D.ShadowCastingSetting.Off
        };
        parent.AddChild(instance);
        _performanceCounts["multimesh_nodes"] = _performanceCounts.GetValueOrDefault("multimesh_nodes") + 1;
        return instance;
    }

    /// <summary>
    /// Appends one tree at the origin: bark tubes go into trunk and foliage ellipsoids into crown.
    /// variant picks colour, height (13.5, 16.2 or 11.5 m), lean and trunk radius, and distant
    /// lowers detail. It uses no randomness, so the same arguments always give the same shape.
    /// </summary>
    static void BuildTreeGeometry(EarthGeometry trunk, EarthGeometry crown, int variant, bool distant)
    {
        var bark = variant == 2 ? new Color("555d54") : new Color("514a43");
        var height = variant == 0 ? 13.5f : variant == 1 ? 16.2f : 11.5f;
        var segments = distant ? 5 : 8;
        var lean = variant == 0 ? new Vector3(1.15f, 0.0f, -0.85f) : variant == 1 ? new Vector3(-0.7f, 0.0f, 1.2f) : new Vector3(2.3f, 0.0f, 1.1f);
        var previous = Vector3.Zero;
        // The trunk is four tubes. Each joint rises a quarter of the height, follows the lean
        // along a sine that flattens near the top, and adds a small sideways wobble that grows
        // with height.
        for (var step = 1; step <= 4; step++)
        {
            var ratio = step / 4.0f;
            var current = Vector3.Up * height * ratio + lean * Mathf.Sin(ratio * 1.6f) + new Vector3(Mathf.Sin(ratio * 4.5f + variant), 0.0f, Mathf.Sin(ratio * 3.6f)) * ratio * 0.23f;
            var radius = variant == 2 ? 0.61f : variant == 1 ? 0.94f : 0.78f;
            // The radius tapers linearly from the base value to 0.14 at the top, and each tube
            // starts where the previous one ended, so the joints match. For variant 1 (0.94), the
            // first tube runs from 0.94 to 0.74.
            trunk.Tube(previous, current, Mathf.Lerp(radius, 0.14f, (step - 1) / 4.0f), Mathf.Lerp(radius, 0.14f, ratio), bark, segments);
            previous = current;
        }
        if (!distant)
        {
            // Six root buttresses at 60° steps, rotated by the variant number in radians. Each
            // runs from 0.65 m up on the trunk to a point about 2.5 to 3.1 m out near the ground.
            for (var buttress = 0; buttress < 6; buttress++)
            {
                var angle = buttress * Mathf.Tau / 6.0f + variant;
                var direction = new Vector3(Mathf.Cos(angle), 0.0f, Mathf.Sin(angle));
                var outer = direction * (2.8f + 0.3f * Mathf.Sin(buttress));
                trunk.Tube(Vector3.Up * 0.65f, outer + Vector3.Up * 0.06f, 0.42f, 0.04f, bark * 0.88f, 6);
            }
        }
        var branches = distant ? 4 : variant == 2 ? 6 : 7;
        for (var branch = 0; branch < branches; branch++)
        {
            // Each branch turns by the same fixed angle from the one before, so successive
            // branches spread around the trunk instead of lining up.
            var angle = branch * 2.399963f + variant * 0.8f;
            var span = (variant == 2 ? 4.6f : 3.7f) + Mathf.Sin(branch * 2.7f + variant) * 0.9f;
            // Each branch index starts higher, from half the height up, and ends at 79% of the
            // height or above. Both ends are offset by the lean so branches follow the bent trunk.
            var start = Vector3.Up * height * (0.5f + branch * 0.045f) + lean * 0.6f;
            var outer = Vector3.Up * height * (0.79f + branch * 0.026f) + new Vector3(Mathf.Cos(angle), 0.0f, Mathf.Sin(angle)) * span + lean;
            // The midpoint drops 0.5 m below the straight line, giving each branch a sag.
            var middle = start.Lerp(outer, 0.55f) - Vector3.Up * 0.5f;
            trunk.Tube(start, middle, 0.34f - branch * 0.025f, 0.18f, bark, segments);
            trunk.Tube(middle, outer, 0.18f, 0.055f, bark, segments);
            if (!distant)
            {
                var twig = outer + new Vector3(Mathf.Sin(angle), 0.6f, -Mathf.Cos(angle)) * 1.2f;
                trunk.Tube(middle, twig, 0.11f, 0.025f, bark, 6);
            }
            var foliageColor = branch % 3 == 0 ? new Color("496b51") : branch % 3 == 1 ? new Color("2c4b40") : new Color("3e6050");
            // One foliage ellipsoid sits just above each branch tip, cycling through three greens
            // by branch index.
            crown.Ellipsoid(outer + Vector3.Up * 0.5f, new Vector3(3.1f + Mathf.Sin(branch * 1.9f) * 0.4f, variant == 2 ? 1.75f : 2.4f + Mathf.Cos(branch) * 0.5f, 2.7f + Mathf.Cos(branch * 1.4f) * 0.55f), foliageColor, distant ? 6 : 11, distant ? 4 : 6, branch + variant * 4.2f);
        }
        // After the trunk loop, previous holds the trunk top, which gets a final crown cluster.
        crown.Ellipsoid(previous + Vector3.Up * 0.4f, new Vector3(3.25f, variant == 2 ? 1.8f : 2.4f, 3.2f), new Color("496e55"), distant ? 6 : 11, distant ? 4 : 6, variant + 3.5f);
    }

    /// <summary>
    /// Returns the shortest distance from point to the polyline by projecting onto each segment and
    /// clamping to the segment's ends. Example: for (3,50) and the segment (0,72)–(0,65), the
    /// projection clamps to (0,65), giving about 15.3.
    /// </summary>
    static float DistanceToPath(Vector2 point, Vector2[] path)
    {
        var best = float.MaxValue;
        for (var index = 0; index < path.Length - 1; index++)
        {
            var segment = path[index + 1] - path[index];
            var amount = Mathf.Clamp((point - path[index]).Dot(segment) / segment.LengthSquared(), 0.0f, 1.0f);
            best = Mathf.Min(best, point.DistanceTo(path[index] + segment * amount));
        }
        return best;
    }

    /// <summary>
    /// Distance to whichever path is nearer.
    /// </summary>
    static float PathDistance(Vector2 point) => Mathf.Min(DistanceToPath(point, MainPath), DistanceToPath(point, AlternativePath));

    /// <summary>
    /// True when point lies strictly inside any clearing grown by extra metres; a negative extra
    /// shrinks the clearing. It returns at the first match.
    /// </summary>
    static bool InClearing(Vector2 point, float extra)
    {
        for (var index = 0; index < ClearingCenters.Length; index++)
        {
            if (point.DistanceTo(ClearingCenters[index]) < ClearingRadii[index] + extra)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// A tree is allowed only if all four tests pass: within 77 m of the centre on both axes, more
    /// than 4.3 m from a path, more than 5.6 m from the stream centre line, and outside every
    /// clearing grown by 1 m.
    /// </summary>
    static bool CanPlantTree(Vector2 point)
    {
        return Mathf.Max(Mathf.Abs(point.X), Mathf.Abs(point.Y)) < 77.0f
            && PathDistance(point) > 4.3f
            && Mathf.Abs(point.Y - StreamCenterAt(point.X)) > 5.6f
            && !InClearing(point, 1.0f);
    }

    /// <summary>
    /// Creates an anchor node on the terrain at (x, z), tags it with id, title and kind meta, and
    /// registers it. Dictionary.Add throws on a repeated id, so each id can be used only once per
    /// build.
    /// </summary>
    Node3D Landmark(string id, Vector2 point, string title, string kind)
    {
        var node = new Node3D { Name = id, Position = new Vector3(point.X, HeightAt(point.X, point.Y), point.Y) };
        node.SetMeta("landmark_id", id);
        node.SetMeta("display_name", title);
        node.SetMeta("kind", kind);
        AddChild(node);
        _landmarks.Add(id, node);
        return node;
    }

    /// <summary>
    /// Builds the remaining landmarks and trail detail; the bridges were already registered by
    /// BuildBridges. Only BuildPortal keeps state, _portal and _portalMaterial, which SetPortalOpen
    /// uses later.
    /// </summary>
    void BuildLandmarks(Material bark, Material foliage, Material stone)
    {
        BuildDawnTree(bark, foliage);
        BuildShrine(stone);
        BuildHiddenGrove(bark, foliage, stone);
        BuildPortal(stone);
        BuildStreamRocks(stone);
        BuildTrailDetails(bark, stone);
    }

    /// <summary>
    /// Places an enlarged variant-1 tree offset by (-4, 0, -3) from the anchor and scaled 1.7 wide
    /// and 1.35 tall. It gets one 10 m cylinder collider of radius 1.42 and a thin gold seam on the
    /// bark.
    /// </summary>
    void BuildDawnTree(Material bark, Material foliage)
    {
        var anchor = Landmark("dawn-tree", new Vector2(-27.0f, 45.0f), "Drzewo Pierwszego Świtu", "ancient-tree");
        var trunk = new EarthGeometry();
        var crown = new EarthGeometry();
        BuildTreeGeometry(trunk, crown, 1, false);
        var trunkMesh = PlaceMesh(anchor, "AncientBranchedTrunk", Mesh(trunk, bark), new Vector3(-4.0f, 0.0f, -3.0f));
        trunkMesh.Scale = new Vector3(1.7f, 1.35f, 1.7f);
        // The canopy copies the trunk's scale so the two stay aligned.
        PlaceMesh(anchor, "GreatDawnCanopy", Mesh(crown, foliage), new Vector3(-4.0f, 0.0f, -3.0f)).Scale = trunkMesh.Scale;
        var body = Solid("DawnTreeTrunk", anchor);
        body.AddChild(new CollisionShape3D { Position = new Vector3(-4.0f, 5.0f, -3.0f), Shape = Retain(new CylinderShape3D { Height = 10.0f, Radius = 1.42f }) });
        var goldMaterial = Material(new Color("caa557"), 0.6f, new Color("806523"));
        var seam = new EarthGeometry();
        // Seven short tubes stacked 0.5 m apart from 1.8 m up form a zigzag line, each shifted
        // sideways by up to 0.15 m.
        for (var index = 0; index < 7; index++)
        {
            var height = 1.8f + index * 0.5f;
            seam.Tube(new Vector3(-3.6f + Mathf.Sin(index) * 0.15f, height, -1.58f), new Vector3(-3.6f + Mathf.Sin(index + 1) * 0.15f, height + 0.34f, -1.58f), 0.026f, 0.019f, Colors.White, 5);
        }
        PlaceMesh(anchor, "GoldenRoseInBark", Mesh(seam, goldMaterial), Vector3.Zero, shadows: false);
        anchor.SetMeta("anchor_clear_radius", 3.0f);
    }

    /// <summary>
    /// Six columns stand at x = ±5 and z = -5.5, -1 and 4.1, each with a base, a capital and a box
    /// collider. An arch, lintel blocks, fallen stones, ferns and a gold rose seal are added around
    /// them.
    /// </summary>
    void BuildShrine(Material stone)
    {
        var shrine = Landmark("shrine", new Vector2(28.0f, -22.0f), "Kaplica Złotej Róży", "ruin-shrine");
        var geometry = new EarthGeometry();
        var body = Solid("ShrineStones", shrine);
        var stoneColor = new Color("849183");
        foreach (var side in new[] { -5.0f, 5.0f })
        {
            foreach (var z in new[] { -5.5f, -1.0f, 4.1f })
            {
                // Only the column at x = 5, z = 4.1 gets the short 2.5 m height; the other five
                // are 4.9 m.
                var height = z > 2.0f && side > 0.0f ? 2.5f : 4.9f;
                geometry.Box(new Vector3(side, height * 0.5f, z), new Vector3(1.05f, height, 1.05f), stoneColor);
                geometry.Box(new Vector3(side, 0.23f, z), new Vector3(1.5f, 0.45f, 1.5f), stoneColor);
                geometry.Box(new Vector3(side, height, z), new Vector3(1.4f, 0.38f, 1.4f), stoneColor);
                // Colliders cover only the shafts, at 1.1 m slightly wider than the 1.05 m drawn
                // shaft.
                BoxCollision(body, new Vector3(side, height * 0.5f, z), new Vector3(1.1f, height, 1.1f));
            }
        }
        geometry.Arch(new Vector3(0, 3.1f, -5.5f), 5.0f, 0.85f, 1.1f, stoneColor, 0.15f, Mathf.Pi - 0.15f, 15);
        geometry.Box(new Vector3(-5, 3.5f, -5.5f), new Vector3(1.1f, 2.2f, 1.1f), stoneColor);
        geometry.Box(new Vector3(5, 3.5f, -5.5f), new Vector3(1.1f, 2.2f, 1.1f), stoneColor);
        geometry.Box(new Vector3(-5, 5.0f, 1.3f), new Vector3(1.2f, 0.5f, 5.7f), stoneColor);
        geometry.Box(new Vector3(6.0f, 0.45f, 2.8f), new Vector3(1.6f, 0.9f, 1.2f), stoneColor, 0.6f);
        geometry.Box(new Vector3(-6.0f, 0.4f, 3.8f), new Vector3(1.4f, 0.8f, 1.7f), stoneColor, -0.35f);
        geometry.Box(new Vector3(3.8f, 0.9f, -6.8f), new Vector3(1.0f, 1.8f, 1.1f), stoneColor, 0.2f);
        PlaceMesh(shrine, "RuinedColonnadeAndArch", Mesh(geometry, stone), Vector3.Zero, shadows: true);
        var ferns = new EarthGeometry();
        ferns.Fern(new Vector3(-5.7f, 0.0f, -2.4f), new Color("4c7634"), 1.15f, 7);
        ferns.Fern(new Vector3(5.8f, 0.0f, -4.5f), new Color("395e31"), 1.3f, 7);
        // This loads a new foliage material instead of taking one as a parameter, so it is
        // retained separately from the forest's.
        PlaceMesh(shrine, "ShrineFerns", Mesh(ferns, Shader("res://assets/shaders/earth_foliage.gdshader")), Vector3.Zero, shadows: false);
        var goldMaterial = Material(new Color("d1b15d"), 0.5f, new Color("a38b36"));
        var gold = new EarthGeometry();
        Rose(gold, new Vector3(0, 5.9f, -4.88f), 0.8f);
        PlaceMesh(shrine, "RoseSealAboveArch", Mesh(gold, goldMaterial), Vector3.Zero, shadows: false);
        shrine.SetMeta("anchor_clear_radius", 3.8f);
    }

    /// <summary>
    /// Adds a flat rose in the XY plane: eight petal ellipsoids evenly spaced on a circle of radius
    /// 0.45·scale around a slightly thicker centre disc. All vertices are white so the material
    /// colour shows.
    /// </summary>
    static void Rose(EarthGeometry geometry, Vector3 center, float scale)
    {
        for (var index = 0; index < 8; index++)
        {
            var angle = index * Mathf.Tau / 8.0f;
            var offset = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0.0f);
            geometry.Ellipsoid(center + offset * scale * 0.45f, new Vector3(scale * 0.25f, scale * 0.25f, scale * 0.07f), Colors.White, 6, 4, index);
        }
        geometry.Ellipsoid(center, new Vector3(scale * 0.23f, scale * 0.23f, scale * 0.09f), Colors.White, 8, 4, 0.0f);
    }

    /// <summary>
    /// Adds a ring of six standing stones at 5.8 m, a root arch of three chained tubes tapering
    /// from 0.4 to 0.07 m, and nine ferns at 4.7 m. No collision body is created here.
    /// </summary>
    void BuildHiddenGrove(Material bark, Material foliage, Material stone)
    {
        var grove = Landmark("hidden-grove", new Vector2(48.0f, -35.0f), "Zagajnik Cichego Echa", "hidden-area");
        var standing = new EarthGeometry();
        // The angles run from 0.2 to 3.45 rad, so the stones cover a little more than half the
        // circle and leave the rest open.
        foreach (var angle in new[] { 0.2f, 0.7f, 1.3f, 2.4f, 2.9f, 3.45f })
        {
            var point = new Vector3(Mathf.Cos(angle), 0.0f, Mathf.Sin(angle)) * 5.8f;
            standing.Ellipsoid(point + Vector3.Up * 0.65f, new Vector3(1.3f, 1.1f, 1.2f), new Color("728475"), 8, 4, angle);
        }
        PlaceMesh(grove, "GroveStandingStones", Mesh(standing, stone), Vector3.Zero, shadows: true);
        var roots = new EarthGeometry();
        roots.Tube(new Vector3(-5.2f, 0.13f, -2.6f), new Vector3(-4.3f, 1.8f, -3.7f), 0.4f, 0.33f, new Color("655940"), 7);
        roots.Tube(new Vector3(-4.3f, 1.8f, -3.7f), new Vector3(-1.2f, 3.7f, -4.8f), 0.33f, 0.2f, new Color("655940"), 7);
        roots.Tube(new Vector3(-1.2f, 3.7f, -4.8f), new Vector3(4.8f, 0.3f, -4.2f), 0.2f, 0.07f, new Color("655940"), 7);
        PlaceMesh(grove, "ShelteringRootArch", Mesh(roots, bark), Vector3.Zero, shadows: true);
        var ferns = new EarthGeometry();
        for (var index = 0; index < 9; index++)
        {
            var angle = index * Mathf.Tau / 9.0f;
            ferns.Fern(new Vector3(Mathf.Cos(angle), 0.0f, Mathf.Sin(angle)) * 4.7f, new Color("4d813b"), 0.7f, 7);
        }
        PlaceMesh(grove, "QuietGroveFerns", Mesh(ferns, foliage), Vector3.Zero, shadows: false);
        grove.SetMeta("discovery", "memory-echo");
        grove.SetMeta("anchor_clear_radius", 3.3f);
    }

    /// <summary>
    /// Builds the portal: two pillars and an arch, colliders, a 40-segment shader disc and gold
    /// seals. It stores _portal and _portalMaterial for SetPortalOpen and starts the portal closed.
    /// </summary>
    void BuildPortal(Material stone)
    {
        _portal = Landmark("portal", new Vector2(0.0f, -65.0f), "Przejście Złotej Róży", "portal");
        var pillars = new EarthGeometry();
        pillars.Box(new Vector3(-3.4f, 1.4f, -1.5f), new Vector3(1.4f, 2.8f, 1.5f), new Color("7c887d"));
        pillars.Box(new Vector3(3.4f, 1.4f, -1.5f), new Vector3(1.4f, 2.8f, 1.5f), new Color("7c887d"));
        pillars.Arch(new Vector3(0.0f, 2.8f, -1.5f), 3.4f, 1.05f, 1.5f, new Color("7c887d"), 0.0f, Mathf.Pi, 15);
        pillars.Box(new Vector3(-3.4f, 0.3f, -1.5f), new Vector3(2.1f, 0.6f, 2.2f), new Color("7c887d"));
        pillars.Box(new Vector3(3.4f, 0.3f, -1.5f), new Vector3(2.1f, 0.6f, 2.2f), new Color("7c887d"));
        PlaceMesh(_portal, "RosePortalArch", Mesh(pillars, stone), Vector3.Zero, shadows: true);
        var wallBody = Solid("PortalPillars", _portal);
        BoxCollision(wallBody, new Vector3(-3.4f, 1.8f, -1.5f), new Vector3(1.4f, 3.6f, 1.5f));
        BoxCollision(wallBody, new Vector3(3.4f, 1.8f, -1.5f), new Vector3(1.4f, 3.6f, 1.5f));
        // This 5.5 m by 4.8 m thin panel fills the gap between the pillars, so the portal cannot
        // be walked through whether it is open or not.
        BoxCollision(wallBody, new Vector3(0.0f, 2.4f, -1.6f), new Vector3(5.5f, 4.8f, 0.2f));
        var disc = new EarthGeometry();
        const int segments = 40;
        const float PortalRadius = 2.95f;
        for (var index = 0; index < segments; index++)
        {
            var first = index * Mathf.Tau / segments;
            var second = (index + 1) * Mathf.Tau / segments;
            // A fan of triangles around the disc centre, facing +Z (Vector3.Back), with radius
            // 2.95.
            disc.Triangle(Vector3.Zero, new Vector3(Mathf.Cos(first), Mathf.Sin(first), 0.0f) * PortalRadius, new Vector3(Mathf.Cos(second), Mathf.Sin(second), 0.0f) * PortalRadius, Colors.White, Vector3.Back);
        }
        _portalMaterial = Shader("res://assets/shaders/earth_portal.gdshader");
        PlaceMesh(_portal, "LivingRiftSurface", Mesh(disc, _portalMaterial), new Vector3(0.0f, 2.9f, -1.51f), shadows: false);
        var rose = new EarthGeometry();
        var material = Material(new Color("ccab5c"), 0.48f, new Color("927337"));
        Rose(rose, new Vector3(0.0f, 6.35f, -0.7f), 0.47f);
        for (var index = 0; index < 9; index++)
        {
            // Nine seals spread evenly from 0.2 rad to π - 0.2 on a 3.4 m radius around (0, 2.8),
            // about 0.343 rad apart.
            var angle = 0.2f + index * (Mathf.Pi - 0.4f) / 8.0f;
            var point = new Vector3(Mathf.Cos(angle) * 3.4f, 2.8f + Mathf.Sin(angle) * 3.4f, -0.71f);
            rose.Ellipsoid(point, new Vector3(0.045f, 0.13f, 0.025f), Colors.White, 5, 3, index);
        }
        PlaceMesh(_portal, "GoldenPortalSeals", Mesh(rose, material), Vector3.Zero, shadows: false);
        // This runs before BuildAudio, so only the shader parameter and meta are set here. The
        // portal hum is created later at -29 dB, the same volume as the closed state.
        SetPortalOpen(false);
        _portal.SetMeta("anchor_clear_radius", 3.0f);
    }

    /// <summary>
    /// Scatters up to 115 stones along both banks. x steps 1.34 m from -77 to about 75.8, sides
    /// alternate, and points within 3.2 m of either bridge are skipped. All stones go into one mesh
    /// with no collision.
    /// </summary>
    void BuildStreamRocks(Material stone)
    {
        var geometry = new EarthGeometry();
        var generator = new System.Random(71184);
        for (var index = 0; index < 115; index++)
        {
            var x = -77.0f + index * 1.34f;
            // Skipped indices draw no random numbers, so only placed stones use the sequence from
            // seed 71184.
            if (Mathf.Abs(x + 12.0f) < 3.2f || Mathf.Abs(x - 35.0f) < 3.2f)
            {
                continue;
            }
            var side = index % 2 == 0 ? -1.0f : 1.0f;
            // Stones sit 3.9 to 5.1 m from the centre line, outside the 2.5 m water half-width and
            // the 3.35 m bank walls.
            var z = StreamCenterAt(x) + side * (3.9f + (float)generator.NextDouble() * 1.2f);
            var scale = 0.42f + (float)generator.NextDouble() * 0.95f;
            geometry.Ellipsoid(new Vector3(x, HeightAt(x, z) + 0.18f, z), new Vector3(scale, scale * 0.75f, scale * 0.8f), new Color("728074"), 7, 4, index);
        }
        PlaceMesh(this, "WetMossRiverStones", Mesh(geometry, stone), Vector3.Zero, shadows: true);
    }

    /// <summary>
    /// Adds a root and a stone beside every other interior MainPath waypoint, indices 1, 3, …, 17.
    /// Waypoints within 12 m of z = 20 are skipped.
    /// </summary>
    void BuildTrailDetails(Material bark, Material stone)
    {
        var roots = new EarthGeometry();
        var stones = new EarthGeometry();
        for (var index = 1; index < MainPath.Length - 1; index += 2)
        {
            var point = MainPath[index];
            if (Mathf.Abs(point.Y - 20.0f) < 12.0f)
            {
                continue;
            }
            // index % 4 < 2 puts indices 1, 5, 9, 13 and 17 on side -1, and 3, 7, 11 and 15 on +1.
            // The stone goes on the side opposite the root.
            var side = index % 4 < 2 ? -1.0f : 1.0f;
            var root = point + new Vector2(side * 2.4f, 1.0f);
            var rootEnd = point + new Vector2(side * 4.5f, -1.5f);
            roots.Tube(new Vector3(root.X, HeightAt(root.X, root.Y) + 0.055f, root.Y), new Vector3(rootEnd.X, HeightAt(rootEnd.X, rootEnd.Y) + 0.13f, rootEnd.Y), 0.06f, 0.2f, new Color("66583b"), 6);
            var stoneAt = point + new Vector2(-side * 2.7f, -0.5f);
            stones.Ellipsoid(new Vector3(stoneAt.X, HeightAt(stoneAt.X, stoneAt.Y) + 0.1f, stoneAt.Y), new Vector3(0.6f, 0.18f, 0.42f), new Color("87917c"), 7, 4, index);
        }
        PlaceMesh(this, "OldRootsBesideTrail", Mesh(roots, bark), Vector3.Zero, shadows: false);
        PlaceMesh(this, "PilgrimStoneTraces", Mesh(stones, stone), Vector3.Zero, shadows: false);
    }

    /// <summary>
    /// Creates a static body on collision layer 1 that scans mask 2, adds it under parent or this
    /// node, and counts it.
    /// </summary>
    StaticBody3D Solid(string name, Node3D parent = null)
    {
        var body = new StaticBody3D
        {
            Name = name,
            CollisionLayer = 1,
            CollisionMask = 2
        };
        (parent ?? this).AddChild(body);
        _performanceCounts["static_collision_bodies"] = _performanceCounts.GetValueOrDefault("static_collision_bodies") + 1;
        return body;
    }

    /// <summary>
    /// Adds one box collider to body at a body-local position and increments "collision_shapes".
    /// BuildWorld later replaces that running figure with a full count.
    /// </summary>
    void BoxCollision(StaticBody3D body, Vector3 position, Vector3 size)
    {
        body.AddChild(new CollisionShape3D { Position = position, Shape = Retain(new BoxShape3D { Size = size }) });
        _performanceCounts["collision_shapes"] = _performanceCounts.GetValueOrDefault("collision_shapes") + 1;
    }

    /// <summary>
    /// Places 32 tiny unshaded glowing motes in three clusters. Twelve fall in x -18..10, z 44..64;
    /// eleven in x 19..38, z -29..-11 around the shrine; and nine in x 43..53, z -40..-31 around
    /// the hidden grove. Each is 0.6 to 2.7 m above the ground.
    /// </summary>
    void BuildMotes()
    {
        var geometry = new EarthGeometry();
        geometry.Ellipsoid(Vector3.Zero, new Vector3(0.025f, 0.038f, 0.025f), Colors.White, 5, 3, 0.0f);
        var material = Material(new Color("d4c87c"), 1.0f, new Color("bbaa54"));
        material.ShadingMode = BaseMaterial3D.ShadingModeEnum.Unshaded;
        var mesh = Mesh(geometry, material);
        var transforms = new List<Transform3D>();
        var generator = new System.Random(12494);
        for (var index = 0; index < 32; index++)
        {
            var anchor = index < 12 ? new Vector2(-18.0f + (float)generator.NextDouble() * 28.0f, 44.0f + (float)generator.NextDouble() * 20.0f)
                : index < 23 ? new Vector2(19.0f + (float)generator.NextDouble() * 19.0f, -29.0f + (float)generator.NextDouble() * 18.0f)
                    : new Vector2(43.0f + (float)generator.NextDouble() * 10.0f, -40.0f + (float)generator.NextDouble() * 9.0f);
            var position = new Vector3(anchor.X, HeightAt(anchor.X, anchor.Y) + 0.6f + (float)generator.NextDouble() * 2.1f, anchor.Y);
            _moteOrigins.Add(position);
            transforms.Add(new Transform3D(Basis.Identity, position));
        }
        // _motes keeps the MultiMesh so _Process can move its instances each frame.
        _motes = Instances(this, "QuietGoldenPollen", mesh, transforms, null, 0.0f, 100.0f, shadows: false).Multimesh;
        _performanceCounts["ambient_motes"] = transforms.Count;
    }

    /// <summary>
    /// Starts looping forest ambience, three stream emitters along z = 20 and two hums at the grove
    /// and portal, each only if its file exists. It then loads the one-shot cues and creates a
    /// single cue player.
    /// </summary>
    void BuildAudio()
    {
        var forest = LoadLoop("res://assets/audio/exploration/forest-wind.wav");
        if (forest != null)
        {
            _forestAudio = new AudioStreamPlayer { Name = "OwnedForestAmbience", Stream = forest, VolumeDb = -26.0f };
            AddChild(_forestAudio);
            _forestAudio.Play();
        }
        var water = LoadLoop("res://assets/audio/exploration/stream-flow.wav");
        if (water != null)
        {
            foreach (var x in new[] { -38.0f, 0.0f, 40.0f })
            {
                // Emitters at x = -38, 0 and 40 carry up to 42 m. They sit at y 0, not at terrain
                // height.
                LocalAudio("StreamFlow", water, new Vector3(x, 0.0f, 20.0f), -24.0f, 42.0f, 9.0f);
            }
        }
        var rose = LoadLoop("res://assets/audio/exploration/rose-hum.wav");
        if (rose != null)
        {
            LocalAudio("MemoryRoseHum", rose, new Vector3(48.0f, HeightAt(48.0f, -35.0f) + 1.0f, -35.0f), -27.0f, 17.0f, 4.0f);
            LocalAudio("PortalRoseHum", rose, new Vector3(0.0f, HeightAt(0.0f, -65.0f) + 2.0f, -65.0f), -29.0f, 24.0f, 5.0f);
        }
        foreach (var cue in new[] { "discovery", "encounter", "memory", "portal" })
        {
            var cuePath = "res://assets/audio/exploration/" + cue + "-cue.wav";
            if (ResourceLoader.Exists(cuePath))
            {
                var stream = GD.Load<AudioStreamWav>(cuePath);
                if (stream != null)
                {
                    stream.LoopMode = AudioStreamWav.LoopModeEnum.Disabled;
                    _cues.Add(cue, Retain(stream));
                }
            }
        }
        _cuePlayer = new AudioStreamPlayer { Name = "OwnedDiscoveryCues", VolumeDb = -23.0f, MaxPolyphony = 1 };
        AddChild(_cuePlayer);
        // Counts only players that were actually created, so missing files lower the figure.
        _performanceCounts["ambient_audio_players"] = _localAudio.Count + (_forestAudio != null ? 1 : 0);
        _performanceCounts["cue_audio_players"] = 1;
    }

    /// <summary>
    /// Returns a retained, looping WAV, or null when the path does not exist or fails to load. The
    /// loop end is in samples, length in seconds times mix rate, so a 4 s file at 44,100 Hz loops
    /// at 176,400.
    /// </summary>
    AudioStreamWav LoadLoop(string path)
    {
        if (!ResourceLoader.Exists(path))
        {
            return null;
        }
        var stream = GD.Load<AudioStreamWav>(path);
        if (stream == null)
        {
            return null;
        }
        stream.LoopMode = AudioStreamWav.LoopModeEnum.Forward;
        stream.LoopBegin = 0;
        stream.LoopEnd = (int)(stream.GetLength() * stream.MixRate);
        return Retain(stream);
    }

    /// <summary>
    /// Adds a positional player with inverse-distance falloff, records it in _localAudio, and
    /// starts it at once.
    /// </summary>
    void LocalAudio(string name, AudioStream stream, Vector3 position, float db, float maxDistance, float unitSize)
    {
        var node = new AudioStreamPlayer3D
        {
            Name = name,
            Stream = stream,
            Position = position,
            VolumeDb = db,
            MaxDistance = maxDistance,
            UnitSize = unitSize,
            AttenuationModel = AudioStreamPlayer3D.AttenuationModelEnum.InverseDistance,
            MaxPolyphony = 1
        };
        AddChild(node);
        _localAudio.Add(node);
        node.Play();
    }

    /// <summary>
    /// Sets the portal shader's open_amount to 1 or 0, records the portal_open meta, and sets the
    /// portal hum to -23 dB when open or -29 dB when closed. The null-conditional calls skip the
    /// portal parts if BuildPortal has not run.
    /// </summary>
    public void SetPortalOpen(bool open)
    {
        _portalMaterial?.SetShaderParameter("open_amount", open ? 1.0f : 0.0f);
        _portal?.SetMeta("portal_open", open);
        foreach (var node in _localAudio)
        {
            // The hum is found by name prefix, so renaming PortalRoseHum in BuildAudio would stop
            // this from matching it.
            if (node.Name.ToString().StartsWith("PortalRoseHum", System.StringComparison.Ordinal))
            {
                node.VolumeDb = open ? -23 : -29;
            }
        }
    }

    /// <summary>
    /// Plays a named one-shot cue and replaces any cue still playing. Unknown names, and cues whose
    /// file was missing, are ignored. Volume is -21 dB for "encounter", -22 dB for "portal" and -23
    /// dB for the rest.
    /// </summary>
    public void PlayCue(string cue)
    {
        if (_cuePlayer == null || !_cues.TryGetValue(cue, out var stream))
        {
            return;
        }
        _cuePlayer.Stop();
        _cuePlayer.Stream = stream;
        _cuePlayer.VolumeDb = cue == "encounter" ? -21.0f : cue == "portal" ? -22.0f : -23.0f;
        _cuePlayer.Play();
    }

    /// <summary>
    /// Stores the mood and, once the environment exists, derives sun energy, ambient energy, fog
    /// colour and forest volume from it. "elemental" and "encounter" are intense, "memory", "ruins"
    /// and "pause" are solemn, and any other value uses the build defaults. Example: "ruins" gives
    /// sun 0.89, ambient 0.50 and forest -29 dB; "memory" and "pause" drop the forest to -33 and
    /// -31 dB.
    /// </summary>
    public void SetMood(string mood)
    {
        _mood = mood;
        if (_environment == null || _sun == null)
        {
            return;
        }
        var intense = mood == "elemental" || mood == "encounter";
        var solemn = mood == "memory" || mood == "ruins" || mood == "pause";
        _sun.LightEnergy = intense ? 0.79f : solemn ? 0.89f : 1.02f;
        _environment.AmbientLightEnergy = intense ? 0.46f : solemn ? 0.50f : 0.55f;
        _environment.FogLightColor = intense ? new Color("526e7c") : solemn ? new Color("5e7c86") : new Color("68878b");
        if (_forestAudio != null)
        {
            _forestAudio.VolumeDb = mood == "memory" ? -33.0f : mood == "pause" ? -31.0f : solemn ? -29.0f : -26.0f;
        }
        // This is reached only after the build; before that the mood is kept in _mood alone.
        SetMeta("emotional_state", mood);
    }

    /// <summary>
    /// Moves each mote to its origin plus a slow periodic offset of at most 0.17, 0.16 and 0.12 m
    /// on x, y and z. A per-index phase keeps the motes out of step. The offset is recomputed from
    /// _time each frame, so no drift builds up.
    /// </summary>
    public override void _Process(double delta)
    {
        if (!ReadyForControl || _motes == null)
        {
            return;
        }
        _time += (float)delta;
        for (var index = 0; index < _moteOrigins.Count; index++)
        {
            var moteOrigin = _moteOrigins[index];
            var drift = new Vector3(Mathf.Sin(_time * 0.23f + index * 1.7f) * 0.17f, Mathf.Sin(_time * 0.38f + index * 0.9f) * 0.16f, Mathf.Cos(_time * 0.18f + index) * 0.12f);
            _motes.SetInstanceTransform(index, new Transform3D(Basis.Identity, moteOrigin + drift));
        }
    }

    /// <summary>
    /// Marks the world not ready so _Process stops, then stops and detaches every audio stream. It
    /// also clears the cue table and the retained-resource list.
    /// </summary>
    public override void _ExitTree()
    {
        ReadyForControl = false;
        if (GodotObject.IsInstanceValid(_forestAudio))
        {
            _forestAudio.Stop();
            _forestAudio.Stream = null;
        }
        if (GodotObject.IsInstanceValid(_cuePlayer))
        {
            _cuePlayer.Stop();
            _cuePlayer.Stream = null;
        }
        foreach (var node in _localAudio)
        {
            if (GodotObject.IsInstanceValid(node))
            {
                node.Stop();
                node.Stream = null;
            }
        }
        _localAudio.Clear();
        _cues.Clear();
        _retainedResources.Clear();
    }
}
