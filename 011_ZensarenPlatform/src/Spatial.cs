using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>The spatial structure of the model: the storeys, and which storey holds an element.</summary>
public static class Spatial
{
    public const string Storey = "IfcBuildingStorey";
    public const string Contains = "IfcRelContainedInSpatialStructure";

    /// <summary>The storeys from the lowest up.</summary>
    public static IEnumerable<Entity> Storeys(IModelView m) => m.OfClass(Storey).OrderBy(s => s.Num("elevation"));

    /// <summary>The storey that holds the element, or null.</summary>
    public static Entity? StoreyOf(IModelView m, string id) =>
        m.Get(id) is { Class: Storey } self ? self : m.RelatingOf(id, Contains) is { Class: Storey } s ? s : null;
}
