using Zensaren.Geometry;

namespace Zensaren.Architecture;

/// <summary>A line in plan that cuts a layer: a point on it and its direction.</summary>
public readonly record struct Cutter(Vec2 Point, Vec2 Dir);
