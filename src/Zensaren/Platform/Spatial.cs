using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>The spatial structure of the model: the storeys, and which storey holds an element.</summary>
public static class Spatial
{
    public const string Storey = "IfcBuildingStorey";
    public const string Contains = "IfcRelContainedInSpatialStructure";

    /// <summary>The project: its one IfcProject element.</summary>
    public static Entity? Project(IModelView m) => m.OfClass("IfcProject").FirstOrDefault();

    /// <summary>The storeys from the lowest up.</summary>
    public static IEnumerable<Entity> Storeys(IModelView m) => m.OfClass(Storey).OrderBy(s => s.Num("elevation"));

    /// <summary>The storey that holds the element, or null.</summary>
    public static Entity? StoreyOf(IModelView m, string id) =>
        m.Get(id) is { Class: Storey } self ? self : m.RelatingOf(id, Contains) is { Class: Storey } s ? s : null;

    /// <summary>The level of the storey that holds the element; 0 where none does.</summary>
    public static double Elevation(IModelView m, Entity e) => StoreyOf(m, e.Id)?.Num("elevation") ?? 0;
    /// <summary>The level an element stands on: its storey's elevation plus its own base offset.</summary>
    public static double Base(IModelView m, Entity e) => (StoreyOf(m, e.Id)?.Num("elevation") ?? 0) + e.Num("baseOffset");

    /// <summary>The element of that id and class, or the request is refused.</summary>
    public static Entity Require(IModelView m, string? id, string cls) =>
        id is not null && m.Get(id) is { } e && e.Class == cls ? e : throw new CommandException($"There is no such {cls}.");

    /// <summary>Puts the element in the storey: into the storey's containment, moved out of any other.</summary>
    public static void Contain(IEdit edit, string storeyId, string id)
    {
        if (edit.Model.Get(storeyId) is not { Class: Storey }) throw new CommandException("There is no such storey.");
        foreach (Relation r in edit.Model.Relations.Where(r => r.Kind == Contains && r.Related.Contains(id) && r.Relating != storeyId).ToList())
        {
            var rest = r.Related.Where(x => x != id).ToList();
            if (rest.Count == 0) edit.RemoveRelation(r.Id);
            else edit.ReplaceRelation(r with { Related = rest });
        }
        if (edit.Model.Relations.FirstOrDefault(r => r.Kind == Contains && r.Relating == storeyId) is { } own)
        {
            if (!own.Related.Contains(id)) edit.ReplaceRelation(own with { Related = [.. own.Related, id] });
        }
        else edit.AddRelation(new Relation(edit.NewId(), Contains, storeyId, [id]));
    }
}
