using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Cost;

/// <summary>The quantity sets of the part of an element that an article measures.</summary>
public static class Parts
{
    /// <summary>The sets of the part: for none, the element's own sets (those no part keys, else all);
    /// for "core", its core layer's (the element's own when it has no layers); for "material:&lt;id&gt;",
    /// those of that material; else those keyed by the part, or by the part and more ("layer:2:…").</summary>
    public static IReadOnlyList<QuantitySet> Select(IModelView m, string id, IReadOnlyList<QuantitySet> sets, string? part)
    {
        var core = part == "core" ? LayerSets.BandsOf(m, id)?.FirstOrDefault(b => b.Core)?.Index : null;
        if (part is null || part == "core" && core is null)
            return sets.Where(s => s.Key is null).ToList() is { Count: > 0 } own ? own : sets;
        if (part == "core") part = "layer:" + core;
        if (part.StartsWith("material:", StringComparison.Ordinal))
            return sets.Where(s => s.Material == part["material:".Length..]).ToList();
        return sets.Where(s => s.Key == part || s.Key?.StartsWith(part + ":", StringComparison.Ordinal) == true).ToList();
    }

    /// <summary>The layer a part names ("layer:2" or "layer:2:…" → 2), or null.</summary>
    public static int? LayerIndex(string? part) =>
        part?.Split(':') is ["layer", var i, ..] && int.TryParse(i, out var n) ? n : null;
}
