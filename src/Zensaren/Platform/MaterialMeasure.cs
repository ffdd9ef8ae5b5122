using Zensaren.Model;
using Zensaren.Platform.Analysis;

namespace Zensaren.Platform;

/// <summary>What a material weighs and measures.</summary>
public static partial class MaterialMeasure
{
    /// <summary>The density in kg/m³: the material's own <c>density</c>, else its
    /// Pset_MaterialCommon.MassDensity; null when it says none.</summary>
    public static double? DensityOf(Entity material) =>
        material.NumOrNull("density")
        ?? Json.Number(MaterialFields.Of(material).Param("Pset_MaterialCommon.MassDensity")?.Value);
}
