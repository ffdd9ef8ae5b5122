using Zensaren.Analysis.Solver;
using Zensaren.Geometry;

namespace Zensaren.Tests;

/// The structural analysis: its factorizers, the frame solver's bars, the combinations.
public class AnalysisTests
{
    [Fact]
    public void BothFactorizersSolveAKnownSystemAndNameAZeroPivot()
    {
        // A = [[4,1,0],[1,3,1],[0,1,2]], x = (1, 2, 3), b = A·x.
        ISymmetricFactor[] kinds = [new Skyline([0, 0, 1]), new SparseCholesky(3, [[0, 1], [1, 2]], [0, 1, 2])];
        foreach (var f in kinds)
        {
            f.Add(0, 0, 4); f.Add(0, 1, 1); f.Add(1, 1, 3); f.Add(1, 2, 1); f.Add(2, 2, 2);
            Assert.Equal(-1, f.Factor());
            double[] b = [6, 10, 8];
            f.Solve(b);
            Assert.Equal([1, 2, 3], b.Select(x => Math.Round(x, 12)));
        }
        // [[1,1],[1,1]] is singular at its second equation; a hold there makes it solvable.
        ISymmetricFactor[] singular = [new Skyline([0, 0]), new SparseCholesky(2, [[0, 1]], [0, 1])];
        foreach (var f in singular)
        {
            f.Add(0, 0, 1); f.Add(0, 1, 1); f.Add(1, 1, 1);
            Assert.Equal(1, f.Factor());
            Assert.Equal(-1, f.Factor(_ => 1));
            double[] b = [2, 3];
            f.Solve(b);
            Assert.Equal([1, 1], b.Select(x => Math.Round(x, 12)));
        }
    }

    static FrameProblem Beam(bool[] releaseJ, params SpanLoad[] loads)
    {
        var p = new FrameProblem();
        p.AddNode(new Vec3(0, 0, 0), "a", [true, true, true, true, false, false]);
        p.AddNode(new Vec3(6, 0, 0), "b", [false, true, true, false, false, false]);
        p.AddNode(new Vec3(6, 0, 0), "c", null);
        p.Elements.Add(new FrameElement { Id = "b1", I = 0, J = 1, Local2 = Vec3.UnitZ, E = 210e6, G = 80e6, A = 0.01, I22 = 5e-5, I33 = 1e-4, Jt = 1e-6, ReleaseJ = releaseJ });
        var c = new CaseLoads("q");
        foreach (var l in loads) c.Span.Add((0, l));
        p.Cases.Add(c);
        return p;
    }

    [Fact]
    public void ASimpleBeamGivesTheHandCalculationsMomentAndDeflectionWithEitherFactorizer()
    {
        // 10 kN/m over 6 m and 20 kN at midspan, EI = 21 000 kN·m²: M = wL²/8 + PL/4 = 75 kN·m,
        // δ = 5wL⁴/384EI + PL³/48EI.
        double ei = 210e6 * 1e-4, hand = 5 * 10 * Math.Pow(6, 4) / (384 * ei) + 20 * 216 / (48 * ei);
        foreach (var kind in new[] { FactorKind.Sparse, FactorKind.Skyline })
        {
            var p = Beam(new bool[6], SpanLoad.Uniform(0, 6, new Vec3(0, 0, -10)), SpanLoad.Point(3, new Vec3(0, 0, -20)));
            var s = FrameSolver.Solve(p, kind);
            Assert.True(s.Ok);
            var r = s.Cases[0];
            Assert.True(r.Balance < 1e-9);
            Assert.Equal(80, r.SumLoads.Length, 9);
            var e = p.Elements[0];
            Assert.Equal(75, Stations.At(e, r.Elements[0], 3)[Section.IndexOf("M3")], 6);
            Assert.Equal(-hand, Stations.Deflection(e, r.Elements[0], 3).Y, 9);
            var extremes = Stations.Extremes(e, r.Elements[0]);
            Assert.Equal(75, extremes[5].Max, 6);
            Assert.Equal(3, extremes[5].XMax, 6);
            // The shear jumps by the point load at midspan.
            Assert.Equal([3.0], Stations.Breaks(e, r.Elements[0]));
        }
    }

    [Fact]
    public void AReleasedEndCarriesNoMomentAndAnUnheldOneIsAMechanism()
    {
        // Fixed at a, the end at b released about both bending axes over its roller: a propped
        // cantilever, wL²/8 at the fixed end, none at the pin.
        var p = Beam(new bool[6], SpanLoad.Uniform(0, 6, new Vec3(0, 0, -10)));
        p.Held[0] = [true, true, true, true, true, true];
        p.Elements[0] = new FrameElement { Id = "b1", I = 0, J = 1, Local2 = Vec3.UnitZ, E = 210e6, G = 80e6, A = 0.01, I22 = 5e-5, I33 = 1e-4, Jt = 1e-6, ReleaseJ = [false, false, false, false, true, true] };
        var s = FrameSolver.Solve(p);
        Assert.True(s.Ok);
        var r = s.Cases[0].Elements[0];
        Assert.Equal(-45, Stations.At(p.Elements[0], r, 0)[5], 6);
        Assert.Equal(0, Stations.At(p.Elements[0], r, 6)[5], 6);
        // Nothing holds the beam along its axis.
        var loose = Beam(new bool[6]);
        loose.Held[0] = [false, true, true, true, false, false];
        var m = FrameSolver.Solve(loose);
        Assert.False(m.Ok);
        Assert.Equal("ux", FrameSolver.DofName(m.Mechanism!.Dof));
    }
}
