namespace Zensaren.Structure;

/// <summary>How finely a body is asked for: with Fine, a profile takes its real shape. Structure's own until
/// Architecture's options (issue 14) are on main: the two are then one, and this one goes.</summary>
internal sealed class GeometryOptions
{
    public bool Fine { get; init; }
}
