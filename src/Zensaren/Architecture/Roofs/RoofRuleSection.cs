using Zensaren.Model;

namespace Zensaren.Architecture.Roofs;

/// <summary>The project's rules for roofs: the least pitch a covering is laid at, the project's own
/// under its <c>roofMinPitch</c> map where it has one.</summary>
public static class RoofRuleSection
{
    public static double MinPitch(IModelView m, RoofCatalog.Covering covering) =>
        Json.Number(Zensaren.Platform.Spatial.Project(m)?.Attrs["roofMinPitch"]?[covering.Id]) ?? covering.MinPitch;
}
