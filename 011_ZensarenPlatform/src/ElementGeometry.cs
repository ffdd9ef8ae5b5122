using Zensaren.Geometry;

namespace Zensaren.Platform;

/// <summary>An element's bodies, made from its attributes by its class's geometry.</summary>
public sealed record ElementGeometry(IReadOnlyList<GeometryPart> Parts);

/// <summary>One body of an element, with its colour and material.</summary>
public sealed record GeometryPart(string Name, string Color, Solid Solid, string? Material, string Key);
