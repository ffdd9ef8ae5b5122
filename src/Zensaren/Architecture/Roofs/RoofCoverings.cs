using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture.Roofs;

/// <summary>What a roof is covered and decked with: its covering's and deck's materials (by name on the
/// roof, found in the project), their colours and names.</summary>
public static class RoofCoverings
{
    public static string? MaterialOf(Entity roof, IModelView m) => Materials.Find(m, roof.Str("coveringMaterial") ?? roof.Str("covering") ?? "")?.Id;

    public static string ColorOf(Entity roof, IModelView m, RoofCatalog.Covering covering) =>
        MaterialOf(roof, m) is { } id ? Materials.ColorOf(m, id) : covering.Color;

    public static string? DeckMaterialOf(Entity roof, IModelView m) => Materials.Find(m, DeckNameOf(roof))?.Id;

    public static string DeckColorOf(Entity roof, IModelView m) => DeckMaterialOf(roof, m) is { } id ? Materials.ColorOf(m, id) : "#c8a27a";

    public static string DeckNameOf(Entity roof) => roof.Str("deckMaterial") ?? "Timber boarding";

    public static string NameOf(Entity roof) => roof.Str("coveringMaterial") ?? roof.Str("covering") ?? "tiles";

    /// <summary>Carries the covering's material and thickness over where the new attributes lack them.</summary>
    public static void Follow(JsonObject from, JsonObject to)
    {
        foreach (var key in new[] { "coveringMaterial", "coveringThickness", "deckMaterial" })
            if (to[key] is null && from[key] is { } v) to[key] = v.DeepClone();
    }
}
