using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Cost;

/// <summary>A rule that prices whatever is made of a material by an article: the material named by
/// its id (<see cref="Material"/>), or by its name (<see cref="MaterialName"/>, for every material so
/// called). The rules are kept in the estimates' settings (`settings.rules`: {material, code, part?,
/// chapter?, basis?}).</summary>
public sealed record ArticleRule(string? Material, string? MaterialName, ArticleRef Article)
{
    /// <summary>Every rule of the model's estimates, in their order, the given estimate's own first.</summary>
    public static IReadOnlyList<ArticleRule> All(IModelView m, Entity? own = null) =>
        m.OfClass(Costing.Class).OrderBy(e => e.Id != own?.Id)
            .SelectMany(e => e.Attrs["settings"]?["rules"] as JsonArray ?? [])
            .OfType<JsonObject>()
            .Select(o => (Material: ((string?)o["material"])?.Trim(), Article: ArticleRef.Read(o)))
            .Where(x => x.Material is { Length: > 0 } && x.Article is not null)
            .Select(x => m.Get(x.Material!)?.Class == "IfcMaterial"
                ? new ArticleRule(x.Material, null, x.Article!)
                : new ArticleRule(null, x.Material, x.Article!))
            .ToList();

    /// <summary>Whether the rule cares for that material: the material bears the rule's name.</summary>
    public bool Matches(IModelView m, string materialId) =>
        MaterialName is not null && string.Equals(m.Get(materialId)?.Name, MaterialName, StringComparison.OrdinalIgnoreCase);
}
