using Zensaren.Geometry;

namespace Zensaren.Drafting;

/// <summary>One measured point of a linear dimension, and the element it is held on, if any.</summary>
public sealed record Station(Vec2 Point, StationRef? Ref);
