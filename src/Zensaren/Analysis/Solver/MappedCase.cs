using Zensaren.Geometry;

namespace Zensaren.Analysis.Solver;

/// <summary>A load case mapped onto the problem: its loads, and what found nothing to carry it.</summary>
public sealed class MappedCase(CaseLoads loads)
{
    public CaseLoads Loads { get; } = loads;
    public bool Snow { get; init; }
    /// <summary>kN that found nothing under them, in how many loads, from which elements.</summary>
    public double Unmapped { get; set; }
    public int UnmappedLoads { get; set; }
    public ICollection<string> UnmappedSources { get; } = new HashSet<string>();
    public double RoofsExpected { get; set; }
    public double RoofsPlaced { get; set; }
    /// <summary>The walls' own weight that goes straight to what holds them, kN.</summary>
    public double WallsOwn { get; set; }
    public int Spread { get; set; }
    public int OnCorners { get; set; }
    public int OnRoofs { get; set; }
    public Vec3 ToGround { get; set; }
}
