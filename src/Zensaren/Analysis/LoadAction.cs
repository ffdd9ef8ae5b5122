using Zensaren.Geometry;

namespace Zensaren.Analysis;

/// <summary>One action the analysis maps: a point, a curve or a planar load with its corners in space
/// and its force per unit (kN, kN/m, kN/m²) in global axes.</summary>
public sealed record LoadAction(string Id, string CaseId, string Kind, IReadOnlyList<Vec3> Points, Vec3 Force, bool Derived = false, string? SourceId = null);
