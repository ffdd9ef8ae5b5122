using Zensaren.Geometry;

namespace Zensaren.Analysis.Solver;

/// <summary>
/// A flat shell of three or four nodes (kN, m): a membrane and a Mindlin plate on the bilinear
/// quadrilateral (a triangle as a quadrilateral whose last corner repeats), by 2×2 Gauss points;
/// the transverse shear is tied to the sides' midpoints (MITC4), so a thin plate neither locks
/// nor has modes that take no energy. A small spring holds the turn about the normal that the
/// plane itself does not stiffen.
/// </summary>
public sealed class ShellElement
{
    public string Id { get; init; } = "";
    /// <summary>The surface the element belongs to.</summary>
    public string? Group { get; init; }
    public int[] Nodes { get; init; } = [];
    /// <summary>Young's modulus, kN/m².</summary>
    public double E { get; init; }
    public double Thickness { get; init; }
    public double Nu { get; init; } = 0.2;

    public int Count => Nodes.Length;
    public int Size => 6 * Count;
    public double Area { get; private set; }

    private Vec3 _ex, _ey, _ez;
    private readonly double[] _x = new double[4], _y = new double[4];
    private int[] _corner = [];
    private double[] _kl = [];

    private static readonly double[] Xi = [-1, 1, 1, -1], Eta = [-1, -1, 1, 1];

    public void Prepare(IReadOnlyList<Vec3> nodes)
    {
        var p = Nodes.Select(n => nodes[n]).ToList();
        var normal = VecMath.NewellNormal(p);
        Area = normal.Length;
        _ez = normal.Normalized();
        _ex = (p[1] - p[0]).Normalized();
        _ey = Vec3.Cross(_ez, _ex);
        _corner = Count == 3 ? [0, 1, 2, 2] : [0, 1, 2, 3];
        var o = p.Aggregate(Vec3.Zero, (s, v) => s + v) / Count;
        for (int c = 0; c < 4; c++)
        {
            var d = p[_corner[c]] - o;
            _x[c] = Vec3.Dot(d, _ex);
            _y[c] = Vec3.Dot(d, _ey);
        }
        _kl = LocalStiffness();
    }

    // The shape functions, their ξ, η, x and y derivatives, and the Jacobian at (ξ, η).
    private (double[] N, double[] Dxi, double[] Deta, double[] Dx, double[] Dy, double Det, double[] J) Shape(double xi, double eta)
    {
        var n = new double[4];
        var dxi = new double[4];
        var deta = new double[4];
        for (int c = 0; c < 4; c++)
        {
            n[c] = 0.25 * (1 + xi * Xi[c]) * (1 + eta * Eta[c]);
            dxi[c] = 0.25 * Xi[c] * (1 + eta * Eta[c]);
            deta[c] = 0.25 * Eta[c] * (1 + xi * Xi[c]);
        }
        double j11 = 0, j12 = 0, j21 = 0, j22 = 0;
        for (int c = 0; c < 4; c++)
        {
            j11 += dxi[c] * _x[c]; j12 += dxi[c] * _y[c];
            j21 += deta[c] * _x[c]; j22 += deta[c] * _y[c];
        }
        double det = j11 * j22 - j12 * j21;
        var dx = new double[4];
        var dy = new double[4];
        for (int c = 0; c < 4; c++)
        {
            dx[c] = (j22 * dxi[c] - j12 * deta[c]) / det;
            dy[c] = (-j21 * dxi[c] + j11 * deta[c]) / det;
        }
        return (n, dxi, deta, dx, dy, det, [j11, j12, j21, j22]);
    }

    // A covariant transverse shear at (ξ, η), along ξ or along η: ∂w/∂s + x_s·βx + y_s·βy, where
    // the normal turns by βx = θy and βy = −θx.
    private double[] Covariant(double xi, double eta, bool alongXi)
    {
        var (n, dxi, deta, _, _, _, j) = Shape(xi, eta);
        var row = new double[Size];
        double xs = alongXi ? j[0] : j[2], ys = alongXi ? j[1] : j[3];
        for (int c = 0; c < 4; c++)
        {
            int at = 6 * _corner[c];
            row[at + 2] += alongXi ? dxi[c] : deta[c];
            row[at + 4] += n[c] * xs;
            row[at + 3] -= n[c] * ys;
        }
        return row;
    }

    private double[,] Plane(double k)
    {
        double c = k / (1 - Nu * Nu);
        return new[,] { { c, c * Nu, 0 }, { c * Nu, c, 0 }, { 0, 0, c * (1 - Nu) / 2 } };
    }

    // The strains at (ξ, η), rows: εx, εy, γxy, κx, κy, κxy, γxz, γyz; columns: the local degrees.
    private double[,] Strains(double xi, double eta)
    {
        var (_, _, _, dx, dy, det, j) = Shape(xi, eta);
        var b = new double[8, Size];
        for (int c = 0; c < 4; c++)
        {
            int at = 6 * _corner[c];
            b[0, at] += dx[c];
            b[1, at + 1] += dy[c];
            b[2, at] += dy[c]; b[2, at + 1] += dx[c];
            // The normal turns by θy in the x-z plane and by −θx in the y-z plane.
            b[3, at + 4] += dx[c];
            b[4, at + 3] -= dy[c];
            b[5, at + 4] += dy[c]; b[5, at + 3] -= dx[c];
        }
        // MITC4: γξ from the midpoints of the sides η = ∓1, γη from those of ξ = ∓1, then turned to
        // x and y by the inverse Jacobian.
        var (gb, gd) = (Covariant(0, -1, true), Covariant(0, 1, true));
        var (ga, gc) = (Covariant(-1, 0, false), Covariant(1, 0, false));
        for (int s = 0; s < Size; s++)
        {
            double gx = 0.5 * (1 - eta) * gb[s] + 0.5 * (1 + eta) * gd[s];
            double ge = 0.5 * (1 - xi) * ga[s] + 0.5 * (1 + xi) * gc[s];
            b[6, s] = (j[3] * gx - j[1] * ge) / det;
            b[7, s] = (-j[2] * gx + j[0] * ge) / det;
        }
        return b;
    }

    private double[,] Rigidity()
    {
        double t = Thickness;
        var d = new double[8, 8];
        var m = Plane(E * t);
        var f = Plane(E * t * t * t / 12);
        for (int r = 0; r < 3; r++)
            for (int s = 0; s < 3; s++) { d[r, s] = m[r, s]; d[3 + r, 3 + s] = f[r, s]; }
        d[6, 6] = d[7, 7] = 5.0 / 6 * E / (2 * (1 + Nu)) * t;
        return d;
    }

    private double[] LocalStiffness()
    {
        int size = Size;
        var k = new double[size * size];
        var d = Rigidity();
        void Add(double xi, double eta, double weight, int from, int to)
        {
            var b = Strains(xi, eta);
            double w = weight * Shape(xi, eta).Det;
            for (int r = 0; r < size; r++)
                for (int s = 0; s < size; s++)
                {
                    double v = 0;
                    for (int a = from; a < to; a++)
                        for (int c = from; c < to; c++)
                            v += b[a, r] * d[a, c] * b[c, s];
                    k[r * size + s] += v * w;
                }
        }
        double g = 1 / Math.Sqrt(3);
        foreach (var (xi, eta) in new[] { (-g, -g), (g, -g), (g, g), (-g, g) }) Add(xi, eta, 1, 0, 8);
        // The turn about the normal: a spring a thousandth of the membrane's own stiffness.
        double drill = 1e-3 * E * Thickness * Area;
        for (int a = 0; a < Count; a++) k[(6 * a + 5) * size + 6 * a + 5] += drill;
        return k;
    }

    private double[] Turn(double[] v, bool back)
    {
        var r = new double[Size];
        Vec3[] axes = [_ex, _ey, _ez];
        for (int block = 0; block < 2 * Count; block++)
        {
            int at = 3 * block;
            var g = new Vec3(v[at], v[at + 1], v[at + 2]);
            if (!back)
                for (int i = 0; i < 3; i++) r[at + i] = Vec3.Dot(g, axes[i]);
            else
            {
                var w = _ex * v[at] + _ey * v[at + 1] + _ez * v[at + 2];
                r[at] = w.X; r[at + 1] = w.Y; r[at + 2] = w.Z;
            }
        }
        return r;
    }

    public double[] GlobalStiffness()
    {
        int size = Size;
        var g = new double[size * size];
        // Kg = Tᵀ·K·T, column by column: K·T·e, then turned back.
        for (int s = 0; s < size; s++)
        {
            var unit = new double[size];
            unit[s] = 1;
            var local = Turn(unit, false);
            var f = new double[size];
            for (int r = 0; r < size; r++)
            {
                double v = 0;
                for (int c = 0; c < size; c++) v += _kl[r * size + c] * local[c];
                f[r] = v;
            }
            var back = Turn(f, true);
            for (int r = 0; r < size; r++) g[r * size + s] = back[r];
        }
        return g;
    }

    /// <summary>A pressure (kN/m², global axes) over the element as loads on its nodes.</summary>
    public double[] Equivalent(Vec3 pressure)
    {
        var f = new double[Size];
        double g = 1 / Math.Sqrt(3);
        foreach (var (xi, eta) in new[] { (-g, -g), (g, -g), (g, g), (-g, g) })
        {
            var (n, _, _, _, _, det, _) = Shape(xi, eta);
            for (int c = 0; c < 4; c++)
            {
                int at = 6 * _corner[c];
                f[at] += n[c] * det * pressure.X;
                f[at + 1] += n[c] * det * pressure.Y;
                f[at + 2] += n[c] * det * pressure.Z;
            }
        }
        return f;
    }

    public double[] ToLocal(double[] global) => Turn(global, false);

    /// <summary>The resultants at the centre and at each corner.</summary>
    public (ShellForces Mean, ShellForces[] Points) Resultants(double[] local)
    {
        var d = Rigidity();
        double[] At(double xi, double eta)
        {
            var b = Strains(xi, eta);
            var e = new double[8];
            for (int a = 0; a < 8; a++)
                for (int s = 0; s < Size; s++) e[a] += b[a, s] * local[s];
            var f = new double[8];
            for (int a = 0; a < 8; a++)
                for (int c = 0; c < 8; c++) f[a] += d[a, c] * e[c];
            return f;
        }
        var centre = At(0, 0);
        var points = new ShellForces[Count];
        for (int c = 0; c < Count; c++)
        {
            points[c] = new ShellForces(At(Xi[c], Eta[c]));
        }
        return (new ShellForces(centre), points);
    }
}
