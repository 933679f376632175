/*
 * Collects an unindexed list of triangles in four parallel lists (position, normal, color, UV),
 * where index i in each list describes one vertex. The shape builders (tube, ellipsoid, box, arch,
 * fern) break their shapes into Triangle, SmoothTriangle or Quad calls, and all of these end in
 * Add. ToMesh then packs the lists into a single surface. Each primitive flips its winding so the
 * geometric face normal agrees with the normal it is given. Vertex colors are scaled per face or
 * per band to fake shading.
 */
using Godot;
using Godot.Collections;

namespace Valberex.Exploration.World;

/// <summary>Small procedural mesh builder.</summary>
internal sealed class EarthGeometry
{
    private readonly System.Collections.Generic.List<Vector3> _vertices = new();
    private readonly System.Collections.Generic.List<Vector3> _normals = new();
    private readonly System.Collections.Generic.List<Color> _colors = new();
    private readonly System.Collections.Generic.List<Vector2> _uvs = new();
    /// <summary>
    /// Every primitive adds exactly three vertices per triangle, so this division is exact.
    /// </summary>
    public int TriangleCount => _vertices.Count / 3;

    public void Triangle(Vector3 a, Vector3 b, Vector3 c, Color color, Vector3? normal = null)
    {
        // With no normal given, n comes from the same cross product tested below, so no swap
        // happens; a zero-area triangle gives a zero normal and a dot of 0, which also does not
        // swap.
        var n = normal ?? (c - a).Cross(b - a).Normalized();
        // Swapping b and c reverses the winding so (c-a)x(b-a) points along n, whatever order the
        // caller passed the corners in.
        if ((c - a).Cross(b - a).Dot(n) < 0) (b, c) = (c, b);
        Add(a, n, color);
        Add(b, n, color);
        Add(c, n, color);
    }

    public void SmoothTriangle(Vector3 a, Vector3 b, Vector3 c, Vector3 na, Vector3 nb, Vector3 nc, Color color)
    {
        var normal = (c - a).Cross(b - a);
        // The sum of the three vertex normals stands in for the intended facing; each normal is
        // swapped along with its vertex so it stays attached to the same point.
        if (normal.Dot(na + nb + nc) < 0)
        {
            (b, c) = (c, b);
            (nb, nc) = (nc, nb);
        }
        Add(a, na, color); Add(b, nb, color); Add(c, nc, color);
    }

    public void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Color color, Vector3 normal)
    {
        // Splits along the a-c diagonal, so the corners must be given in order around a planar
        // outline.
        Triangle(a, b, c, color, normal);
        Triangle(a, c, d, color, normal);
    }

    public void GradientQuad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Color ca, Color cb, Color cc, Color cd, Vector3 normal)
    {
        void Face(Vector3 p, Vector3 q, Vector3 r, Color cp, Color cq, Color cr)
        {
            // Works like Triangle's flip, but the colors are swapped too, so each gradient color
            // stays on its own corner.
            if ((r - p).Cross(q - p).Dot(normal) < 0) { (q, r) = (r, q); (cq, cr) = (cr, cq); }
            Add(p, normal, cp); Add(q, normal, cq); Add(r, normal, cr);
        }
        Face(a, b, c, ca, cb, cc);
        Face(a, c, d, ca, cc, cd);
    }

    private void Add(Vector3 vertex, Vector3 normal, Color color)
    {
        _vertices.Add(vertex);
        _normals.Add(normal);
        _colors.Add(color);
        // UVs are a top-down projection onto X/Z, so a face in the XY plane gets UVs that change
        // only along U.
        _uvs.Add(new Vector2(vertex.X, vertex.Z));
    }

    public ArrayMesh ToMesh(Material material)
    {
        using var arrays = new Array();
        // The array is sized to ArrayType.Max and only the four used slots are filled.
        arrays.Resize((int)Mesh.ArrayType.Max);
        arrays[(int)Mesh.ArrayType.Vertex] = _vertices.ToArray();
        arrays[(int)Mesh.ArrayType.Normal] = _normals.ToArray();
        arrays[(int)Mesh.ArrayType.Color] = _colors.ToArray();
        arrays[(int)Mesh.ArrayType.TexUV] = _uvs.ToArray();
        var mesh = new ArrayMesh();
        mesh.AddSurfaceFromArrays(Mesh.PrimitiveType.Triangles, arrays);
        // Surface 0 is the only surface on this new mesh. The lists are not cleared, so a later
        // ToMesh call includes all geometry added before it.
        mesh.SurfaceSetMaterial(0, material);
        return mesh;
    }

    /// <summary>Tapered tube joining two points.</summary>
    public void Tube(Vector3 from, Vector3 to, float radiusFrom, float radiusTo, Color color, int sides = 8)
    {
        var axis = (to - from).Normalized();
        // Near-vertical axes use Right as the helper, so the cross product never collapses toward
        // zero.
        var helper = Mathf.Abs(axis.Y) > .85f ? Vector3.Right : Vector3.Up;
        var u = axis.Cross(helper).Normalized();
        var v = axis.Cross(u).Normalized();
        for (var i = 0; i < sides; i++)
        {
            var p0 = i * Mathf.Tau / sides;
            var p1 = (i + 1) * Mathf.Tau / sides;
            var n0 = u * Mathf.Cos(p0) + v * Mathf.Sin(p0);
            var n1 = u * Mathf.Cos(p1) + v * Mathf.Sin(p1);
            var a = from + n0 * radiusFrom;
            var b = from + n1 * radiusFrom;
            var c = to + n1 * radiusTo;
            var d = to + n0 * radiusTo;
            // Shade stays within 0.79 to 1.03 of the base color as p0 goes around. Multiplying a
            // Color also scales alpha, so alpha is reset to 1.
            var shade = color * (0.91f + .12f * Mathf.Sin(p0 + .4f));
            shade.A = 1;
            // Each side gives two wall triangles with smooth radial normals and one flat cap
            // triangle at each end, so 4 triangles per side, or 32 with the default 8 sides.
            SmoothTriangle(a, b, c, n0, n1, n1, shade);
            SmoothTriangle(a, c, d, n0, n1, n0, shade);
            Triangle(to, d, c, shade, axis);
            Triangle(from, b, a, shade, -axis);
        }
    }

    public void Ellipsoid(Vector3 center, Vector3 radius, Color color, int segments = 10, int rings = 6, float seed = 0)
    {
        Vector3 Point(int row, int col)
        {
            var phi = row * Mathf.Pi / rings;
            var theta = col * Mathf.Tau / segments;
            // Coarse animal-like bumps remain closed at the seam because they use trigonometric position, not triangle order.
            var bump = 1f + .1f * Mathf.Sin(theta * 3 + seed) * Mathf.Sin(phi * 2) + .055f * Mathf.Cos(theta * 5 + phi * 3 + seed);
            return new Vector3(Mathf.Sin(phi) * Mathf.Cos(theta), Mathf.Cos(phi), Mathf.Sin(phi) * Mathf.Sin(theta)) * radius * bump + center;
        }
        // This is the unbumped ellipsoid's gradient, so lighting follows a smooth shape while the
        // positions carry the bumps.
        Vector3 Normal(Vector3 point) => ((point - center) / (radius * radius)).Normalized();
        for (var row = 0; row < rings; row++)
            for (var col = 0; col < segments; col++)
            {
                var a = Point(row, col); var b = Point(row, col + 1); var c = Point(row + 1, col + 1); var d = Point(row + 1, col);
                var shade = color * (.9f + .13f * Mathf.Sin(col * 1.7f + row * 2.1f + seed));
                shade.A = 1;
                // In the top row a and b both sit on the Y axis (sin φ = 0), so only a-c-d is
                // emitted there. The bottom row mirrors this, giving 2·rings·segments − 2·segments
                // triangles (100 with the defaults).
                if (row > 0) SmoothTriangle(a, b, c, Normal(a), Normal(b), Normal(c), shade);
                if (row < rings - 1) SmoothTriangle(a, c, d, Normal(a), Normal(c), Normal(d), shade);
            }
    }

    /// <summary>A yawed block.</summary>
    public void Box(Vector3 center, Vector3 size, Color color, float yaw = 0)
    {
        var basis = new Basis(Vector3.Up, yaw);
        // Maps unit-cube corners (±1) to half the size, yawed around Up.
        Vector3 P(float x, float y, float z) => center + basis * (new Vector3(x, y, z) * size * .5f);
        Quad(P(-1, 1, -1), P(1, 1, -1), P(1, 1, 1), P(-1, 1, 1), color, Vector3.Up);
        // Each face gets a fixed darkening factor to fake directional light. Top and bottom
        // normals need no rotation because the yaw is around Up.
        Quad(P(-1, -1, 1), P(1, -1, 1), P(1, -1, -1), P(-1, -1, -1), color * .7f, Vector3.Down);
        Quad(P(-1, -1, -1), P(1, -1, -1), P(1, 1, -1), P(-1, 1, -1), color * .88f, basis * Vector3.Forward);
        Quad(P(1, -1, 1), P(-1, -1, 1), P(-1, 1, 1), P(1, 1, 1), color * .83f, basis * Vector3.Back);
        Quad(P(-1, -1, 1), P(-1, -1, -1), P(-1, 1, -1), P(-1, 1, 1), color * .8f, basis * Vector3.Left);
        Quad(P(1, -1, -1), P(1, -1, 1), P(1, 1, 1), P(1, 1, -1), color * .9f, basis * Vector3.Right);
    }

    /// <summary>An arch built from rectangular blocks, giving it real thickness rather than flat slats.</summary>
    public void Arch(Vector3 center, float radius, float thickness, float depth, Color color, float start = 0, float end = Mathf.Pi, int segments = 13)
    {
        for (var i = 0; i < segments; i++)
        {
            var a = Mathf.Lerp(start, end, (i + .5f) / segments);
            var p = center + new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0) * radius;
            // Each block takes 90% of its arc length, leaving gaps. For example, radius 2 over π
            // with 13 segments gives an arc of about 0.483 and a block width of about 0.435.
            var size = new Vector3(radius * (end - start) / segments * .9f, thickness, depth);
            var tangent = new Vector3(-Mathf.Sin(a), Mathf.Cos(a), 0);
            var outward = new Vector3(Mathf.Cos(a), Mathf.Sin(a), 0);
            var half = size * .5f;
            // The local frame is the tangent (block width), the outward radial (thickness) and
            // world Z (depth); the arch lies in the XY plane.
            Vector3 P(float x, float y, float z) => p + tangent * x * half.X + outward * y * half.Y + Vector3.Back * z * half.Z;
            Quad(P(-1, -1, -1), P(1, -1, -1), P(1, 1, -1), P(-1, 1, -1), color, Vector3.Forward);
            Quad(P(1, -1, 1), P(-1, -1, 1), P(-1, 1, 1), P(1, 1, 1), color, Vector3.Back);
            Quad(P(-1, 1, -1), P(1, 1, -1), P(1, 1, 1), P(-1, 1, 1), color, outward);
            Quad(P(1, -1, -1), P(-1, -1, -1), P(-1, -1, 1), P(1, -1, 1), color * .8f, -outward);
            Quad(P(-1, -1, 1), P(-1, -1, -1), P(-1, 1, -1), P(-1, 1, 1), color * .9f, -tangent);
            Quad(P(1, -1, -1), P(1, -1, 1), P(1, 1, 1), P(1, 1, -1), color * .9f, tangent);
        }
    }

    /// <summary>Foliage is geometry, not a particle cloud: each frond has a real midrib and paired leaf planes.</summary>
    public void Fern(Vector3 center, Color color, float scale = 1, int fronds = 7)
    {
        for (var f = 0; f < fronds; f++)
        {
            // The 0.3 rad offset turns the whole fan; the fronds are spaced evenly around it.
            var angle = f * Mathf.Tau / fronds + .3f;
            var outward = new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle));
            var side = new Vector3(-outward.Z, 0, outward.X);
            var previous = center;
            for (var step = 1; step <= 6; step++)
            {
                var t = step / 6f;
                // The height sin(2.25t) peaks near t ≈ 0.7 and drops to about 0.78 at the tip, so
                // each frond arches and then droops.
                var point = center + outward * t * scale * .85f + Vector3.Up * Mathf.Sin(t * 2.25f) * scale * .85f;
                Tube(previous, point, .014f * scale, .009f * scale, color * .75f, 3);
                // sin(πt) makes the leaves widest at mid-frond and zero-width at the tip (t = 1).
                var leaf = Mathf.Sin(t * Mathf.Pi) * scale * .23f;
                for (var halfSide = -1; halfSide <= 1; halfSide += 2)
                {
                    var tip = point + side * halfSide * leaf - outward * scale * .15f + Vector3.Up * scale * .03f;
                    // Forcing Up as the normal makes both leaves wind upward on either side. Each
                    // step adds 12 tube triangles and 2 leaves, so the defaults give 588 triangles
                    // in total.
                    Triangle(point + outward * .12f * scale, tip, point - outward * .1f * scale, color, Vector3.Up);
                }
                previous = point;
            }
        }
    }
}
