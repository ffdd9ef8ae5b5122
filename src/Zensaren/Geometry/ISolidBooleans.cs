namespace Zensaren.Geometry;

/// <summary>Booleans of closed solids; null where nothing is left. A body the operation cannot
/// handle throws InvalidOperationException.</summary>
public interface ISolidBooleans
{
    Solid? Intersection(Solid a, Solid b);
    Solid? Difference(Solid a, IEnumerable<Solid> cutters, string name);
    Solid? Union(IEnumerable<Solid> solids, string name);
}
