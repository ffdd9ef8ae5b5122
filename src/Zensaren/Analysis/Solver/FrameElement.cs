using Zensaren.Geometry;

namespace Zensaren.Analysis.Solver;

/// <summary>
/// One bar as a Timoshenko beam between two nodes (kN, m): axis 1 along the bar from I to J,
/// axis 2 the section's own (<see cref="Local2"/>), axis 3 across both. Its ends sit on rigid arms
/// (<see cref="OffI"/>, <see cref="OffJ"/>) from the nodes, and a released end degree carries no
/// force: it is condensed out of the stiffness and recovered from the others.
/// </summary>
public sealed class FrameElement
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string SourceId { get; init; } = "";
    public int I { get; init; }
    public int J { get; init; }
    public Vec3 OffI { get; init; }
    public Vec3 OffJ { get; init; }
    public Vec3 Local2 { get; init; }
    /// <summary>Young's and the shear modulus, kN/m².</summary>
    public double E { get; init; }
    public double G { get; init; }
    public double A { get; init; }
    public double I22 { get; init; }
    public double I33 { get; init; }
    public double Jt { get; init; }
    /// <summary>Shear areas along axes 2 and 3; zero leaves shear deformation out.</summary>
    public double As2 { get; init; }
    public double As3 { get; init; }
    public bool[] ReleaseI { get; init; } = new bool[6];
    public bool[] ReleaseJ { get; init; } = new bool[6];

    public double L { get; private set; }
    public Vec3 Pi { get; private set; }
    public Vec3 Pj { get; private set; }
    public Vec3 Ex { get; private set; }
    public Vec3 Ey { get; private set; }
    public Vec3 Ez { get; private set; }

    private double[] _k = [];
    private double[] _kc = [];
    private double[] _t = [];
    private int[] _released = [];
    private int[] _kept = [];
    private double[] _inverse = [];

    /// <summary>Places the bar on its nodes: its ends, its axes, and its stiffnesses.</summary>
    public void Prepare(IReadOnlyList<Vec3> nodes)
    {
        Pi = nodes[I] + OffI;
        Pj = nodes[J] + OffJ;
        var d = Pj - Pi;
        L = d.Length;
        Ex = d.Normalized();
        Ey = (Local2 - Ex * Vec3.Dot(Local2, Ex)).Normalized();
        Ez = Vec3.Cross(Ex, Ey);
        _k = LocalStiffness();
        _t = Transform();
        _released = [.. Enumerable.Range(0, 12).Where(r => r < 6 ? ReleaseI[r] : ReleaseJ[r - 6])];
        _inverse = Invert(_released.Select(a => _released.Select(b => _k[a * 12 + b]).ToArray()).ToArray(), out var singular);
        // A released degree nothing else stiffens (a bar free to spin about its axis) takes no
        // part in the condensation: its row stays empty.
        _released = [.. _released.Where((_, i) => !singular[i])];
        _inverse = Invert(_released.Select(a => _released.Select(b => _k[a * 12 + b]).ToArray()).ToArray(), out _);
        _kept = [.. Enumerable.Range(0, 12).Except(_released)];
        _kc = new double[144];
        foreach (int a in _kept)
            foreach (int b in _kept)
                _kc[a * 12 + b] = _k[a * 12 + b] - Across(a, b);
        foreach (int r in Enumerable.Range(0, 12).Where(r => r < 6 ? ReleaseI[r] : ReleaseJ[r - 6]))
            for (int s = 0; s < 12; s++) { _kc[r * 12 + s] = 0; _kc[s * 12 + r] = 0; }
    }

    // Σ K[a,c] · K⁻¹cc · K[c,b] over the released degrees c.
    private double Across(int a, int b)
    {
        double s = 0;
        int n = _released.Length;
        for (int p = 0; p < n; p++)
            for (int q = 0; q < n; q++)
                s += _k[a * 12 + _released[p]] * _inverse[p * n + q] * _k[_released[q] * 12 + b];
        return s;
    }

    private static double[] Invert(double[][] m, out bool[] singular)
    {
        int n = m.Length;
        singular = new bool[n];
        var a = m.Select(r => r.ToArray()).ToArray();
        var inv = new double[n][];
        for (int i = 0; i < n; i++) { inv[i] = new double[n]; inv[i][i] = 1; }
        double scale = n == 0 ? 0 : Enumerable.Range(0, n).Max(i => Math.Abs(a[i][i]));
        for (int c = 0; c < n; c++)
        {
            if (Math.Abs(a[c][c]) <= 1e-12 * scale || scale == 0) { singular[c] = true; continue; }
            double p = a[c][c];
            for (int j = 0; j < n; j++) { a[c][j] /= p; inv[c][j] /= p; }
            for (int r = 0; r < n; r++)
            {
                if (r == c || a[r][c] == 0) continue;
                double f = a[r][c];
                for (int j = 0; j < n; j++) { a[r][j] -= f * a[c][j]; inv[r][j] -= f * inv[c][j]; }
            }
        }
        return [.. inv.SelectMany(r => r)];
    }

    private double[] LocalStiffness()
    {
        var k = new double[144];
        void Set(int r, int s, double v) { k[r * 12 + s] += v; }
        double l = L, l2 = l * l, l3 = l2 * l;
        double ea = E * A / l, gj = G * Jt / l;
        Set(0, 0, ea); Set(6, 6, ea); Set(0, 6, -ea); Set(6, 0, -ea);
        Set(3, 3, gj); Set(9, 9, gj); Set(3, 9, -gj); Set(9, 3, -gj);
        // Bending in the 1-2 plane (v, θ3) takes I33 and the shear area along 2; in the 1-3 plane
        // (w, θ2), I22 and the shear area along 3, with the coupling's sign turned.
        void Bend(int v1, int t1, int v2, int t2, double ei, double gas, double sign)
        {
            double phi = gas > 0 ? 12 * ei / (gas * l2) : 0;
            double c = ei / ((1 + phi) * l3);
            int[] dofs = [v1, t1, v2, t2];
            double[,] m =
            {
                { 12, 6 * l * sign, -12, 6 * l * sign },
                { 6 * l * sign, (4 + phi) * l2, -6 * l * sign, (2 - phi) * l2 },
                { -12, -6 * l * sign, 12, -6 * l * sign },
                { 6 * l * sign, (2 - phi) * l2, -6 * l * sign, (4 + phi) * l2 },
            };
            for (int r = 0; r < 4; r++)
                for (int s = 0; s < 4; s++)
                    Set(dofs[r], dofs[s], c * m[r, s]);
        }
        Bend(1, 5, 7, 11, E * I33, G * As2, 1);
        Bend(2, 4, 8, 10, E * I22, G * As3, -1);
        return k;
    }

    // local = T · global: each end's degrees turned into the bar's axes, its translation moved
    // along the rigid arm (u + θ × arm).
    private double[] Transform()
    {
        var t = new double[144];
        Vec3[] axes = [Ex, Ey, Ez];
        void End(int at, Vec3 arm)
        {
            for (int r = 0; r < 3; r++)
            {
                var e = axes[r];
                t[(at + r) * 12 + at + 0] = e.X; t[(at + r) * 12 + at + 1] = e.Y; t[(at + r) * 12 + at + 2] = e.Z;
                t[(at + 3 + r) * 12 + at + 3] = e.X; t[(at + 3 + r) * 12 + at + 4] = e.Y; t[(at + 3 + r) * 12 + at + 5] = e.Z;
                // e · (θ × arm) = θ · (arm × e)
                var c = Vec3.Cross(arm, e);
                t[(at + r) * 12 + at + 3] = c.X; t[(at + r) * 12 + at + 4] = c.Y; t[(at + r) * 12 + at + 5] = c.Z;
            }
        }
        End(0, OffI);
        End(6, OffJ);
        return t;
    }

    private static double[] Times(double[] m, double[] v)
    {
        var r = new double[12];
        for (int i = 0; i < 12; i++)
        {
            double s = 0;
            for (int j = 0; j < 12; j++) s += m[i * 12 + j] * v[j];
            r[i] = s;
        }
        return r;
    }

    /// <summary>The condensed stiffness in global axes, 12×12 row-major: Tᵀ·Kc·T.</summary>
    public double[] GlobalStiffness()
    {
        var kt = new double[144];
        for (int i = 0; i < 12; i++)
            for (int j = 0; j < 12; j++)
            {
                double s = 0;
                for (int m = 0; m < 12; m++) s += _kc[i * 12 + m] * _t[m * 12 + j];
                kt[i * 12 + j] = s;
            }
        var g = new double[144];
        for (int i = 0; i < 12; i++)
            for (int j = 0; j < 12; j++)
            {
                double s = 0;
                for (int m = 0; m < 12; m++) s += _t[m * 12 + i] * kt[m * 12 + j];
                g[i * 12 + j] = s;
            }
        return g;
    }

    public LocalLoad ToLocal(SpanLoad load) =>
        new(load.A, load.B, Vec3.Dot(load.W, Ex), Vec3.Dot(load.W, Ey), Vec3.Dot(load.W, Ez), load.Concentrated);

    public double[] ToLocal(double[] global12) => Times(_t, global12);

    /// <summary>Local forces back onto the nodes, in global axes: Tᵀ·f.</summary>
    public double[] ToNodes(double[] local12)
    {
        var r = new double[12];
        for (int j = 0; j < 12; j++)
        {
            double s = 0;
            for (int i = 0; i < 12; i++) s += _t[i * 12 + j] * local12[i];
            r[j] = s;
        }
        return r;
    }

    /// <summary>The span loads' equivalent nodal loads in local axes (the fixed-end forces turned
    /// round): the cantilever from I takes the loads, and the force at J that brings its tip back
    /// is what the fixed end there gives.</summary>
    public double[] Equivalent(List<LocalLoad> loads)
    {
        // The cantilever's end at I holds the whole load.
        var fixedI = new double[6];
        double beyond = L + 1;
        foreach (var q in loads)
        {
            // Σ w·(s − x) taken past the bar's end gives Σ w·s, the loads' moments about I.
            var (f1, f2, f3, s2, s3) = q.UpTo(beyond);
            fixedI[0] -= f1; fixedI[1] -= f2; fixedI[2] -= f3;
            // e1 × w has components (0, −w3, w2).
            fixedI[4] += s3 + beyond * f3;
            fixedI[5] -= s2 + beyond * f2;
        }
        var tip = Walk(fixedI, new double[6], loads, L);
        var kjj = new double[36];
        for (int r = 0; r < 6; r++)
            for (int s = 0; s < 6; s++) kjj[r * 6 + s] = _k[(6 + r) * 12 + 6 + s];
        var fj = new double[6];
        for (int r = 0; r < 6; r++)
            for (int s = 0; s < 6; s++) fj[r] -= kjj[r * 6 + s] * tip[s];
        // The end at I then balances the loads and the force at J.
        var fi = (double[])fixedI.Clone();
        for (int r = 0; r < 6; r++) fi[r] -= fj[r];
        // Moment of fJ about I: L·e1 × fJ = (0, −L·fJ3, L·fJ2).
        fi[4] += L * fj[2];
        fi[5] -= L * fj[1];
        var peq = new double[12];
        for (int r = 0; r < 6; r++) { peq[r] = -fi[r]; peq[6 + r] = -fj[r]; }
        return peq;
    }

    /// <summary>The equivalent loads with the released degrees condensed onto the others.</summary>
    public double[] Condense(double[] peq)
    {
        var pc = (double[])peq.Clone();
        int n = _released.Length;
        foreach (int a in _kept)
            for (int p = 0; p < n; p++)
                for (int q = 0; q < n; q++)
                    pc[a] -= _k[a * 12 + _released[p]] * _inverse[p * n + q] * peq[_released[q]];
        foreach (int r in Enumerable.Range(0, 12).Where(r => r < 6 ? ReleaseI[r] : ReleaseJ[r - 6])) pc[r] = 0;
        return pc;
    }

    /// <summary>Sets the released degrees' displacements, which carry no force: Kcc·uc = pc − Kca·ua.</summary>
    public void Recover(double[] local, double[] peq)
    {
        int n = _released.Length;
        if (n == 0) return;
        var rhs = new double[n];
        for (int p = 0; p < n; p++)
        {
            double s = peq[_released[p]];
            foreach (int a in _kept) s -= _k[_released[p] * 12 + a] * local[a];
            rhs[p] = s;
        }
        for (int p = 0; p < n; p++)
        {
            double s = 0;
            for (int q = 0; q < n; q++) s += _inverse[p * n + q] * rhs[q];
            local[_released[p]] = s;
        }
    }

    /// <summary>The forces the nodes put on the bar's ends, in local axes: Kc·u − pc.</summary>
    public double[] EndForces(double[] local, double[] pc)
    {
        var f = Times(_kc, local);
        for (int i = 0; i < 12; i++) f[i] -= pc[i];
        return f;
    }

    /// <summary>The internal forces on the cut at x (N, V2, V3, T, M2, M3), taking the part of
    /// the bar from I: what its end at I and its loads leave, turned round.</summary>
    public double[] Internal(double[] endI, IEnumerable<LocalLoad> loads, double x)
    {
        double f1 = endI[0], f2 = endI[1], f3 = endI[2], s2 = 0, s3 = 0;
        foreach (var q in loads)
        {
            var (a, b, c, d, e) = q.UpTo(x);
            f1 += a; f2 += b; f3 += c; s2 += d; s3 += e;
        }
        return
        [
            -f1, -f2, -f3,
            -endI[3],
            // M about 2: −(M2,I + x·F3,I − Σ w3·(s − x)); about 3: −(M3,I − x·F2,I + Σ w2·(s − x)).
            -(endI[4] + x * endI[2] - s3),
            -(endI[5] - x * endI[1] + s2),
        ];
    }

    /// <summary>The displacements at x (u1, u2, u3, θ1, θ2, θ3 in local axes), from those at I and
    /// the curvatures and shears along the way: exact for these loads, Gauss points between the
    /// places the diagrams break.</summary>
    public double[] Walk(double[] endI, double[] uI, List<LocalLoad> loads, double x)
    {
        var cuts = new List<double> { 0, x };
        foreach (var q in loads)
        {
            if (q.A > 0 && q.A < x) cuts.Add(q.A);
            if (!q.Concentrated && q.B > 0 && q.B < x) cuts.Add(q.B);
        }
        cuts = [.. cuts.Distinct().Order()];
        double[] gx = [-Math.Sqrt(0.6), 0, Math.Sqrt(0.6)];
        double[] gw = [5.0 / 9, 8.0 / 9, 5.0 / 9];
        double ea = E * A, gj = G * Jt, ei3 = E * I33, ei2 = E * I22, gs2 = G * As2, gs3 = G * As3;
        double n = 0, t = 0, k3 = 0, m3 = 0, v2 = 0, k2 = 0, m2 = 0, v3 = 0;
        for (int c = 0; c + 1 < cuts.Count; c++)
        {
            double a = cuts[c], b = cuts[c + 1], h = (b - a) / 2;
            for (int g = 0; g < 3; g++)
            {
                double s = a + h * (1 + gx[g]), w = gw[g] * h;
                var f = Internal(endI, loads, s);
                n += w * f[0] / ea;
                t += gj > 0 ? w * f[3] / gj : 0;
                k3 += w * f[5] / ei3;
                m3 += w * (x - s) * f[5] / ei3;
                k2 += w * f[4] / ei2;
                m2 += w * (x - s) * f[4] / ei2;
                if (gs2 > 0) v2 += w * f[1] / gs2;
                if (gs3 > 0) v3 += w * f[2] / gs3;
            }
        }
        return
        [
            uI[0] + n,
            uI[1] + uI[5] * x + m3 + v2,
            uI[2] - uI[4] * x - m2 + v3,
            uI[3] + t,
            uI[4] + k2,
            uI[5] + k3,
        ];
    }
}
