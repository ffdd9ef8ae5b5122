namespace Zensaren.Platform;

/// <summary>How a body is asked for: with its facets and its makers' marks, in its fine shape, and with
/// its openings cut (they are, unless asked not to be).</summary>
public sealed class GeometryOptions(bool facets = true, bool makers = true)
{
    public bool Facets => facets;
    public bool Makers => makers;
    public bool Fine { get; init; }
    public bool CutOpenings { get; init; } = true;
}
