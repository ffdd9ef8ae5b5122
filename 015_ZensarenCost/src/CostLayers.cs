using Zensaren.Model;

namespace Zensaren.Cost;

/// <summary>Stand-in for the platform's LayerSets.BandsOf (issue 14 brings it with Architecture): the
/// layer bands of an element, of which costing reads the index and the core tick. No element class in
/// this build has a layer stack yet, so there are none; once LayerSets is in, Costing's and Parts' calls
/// go back to it and this file goes.</summary>
public static class CostLayers
{
    /// <summary>A band of an element's layer stack: its index, and whether it is the core.</summary>
    public sealed record Band(int Index, bool Core);

    /// <summary>The element's bands, or null when it has no layer stack.</summary>
    public static IReadOnlyList<Band>? BandsOf(IModelView m, string id) => null;

    /// <summary>The index of the element's core band, or null.</summary>
    public static int? CoreIndex(IModelView m, string id) => BandsOf(m, id)?.FirstOrDefault(b => b.Core)?.Index;
}
