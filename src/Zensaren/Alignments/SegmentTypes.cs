namespace Zensaren.Alignments;

/// <summary>The kinds of horizontal segment, as IFC 4.3's IfcAlignmentHorizontalSegmentTypeEnum.</summary>
public enum HorizontalType { Line, Tangent, CircularArc, ClothoidSpiral, CubicParabola, BlossSpiral, CosineSpiral, SinusoidSpiral, BiquadraticParabola, Bessel3Spiral, HelmertCurve, VienneseBend }

/// <summary>The kinds of vertical segment, as IfcAlignmentVerticalSegmentTypeEnum; a grade is a Line and a
/// circular arc a PowerCurve, as the LandXML writer names them.</summary>
public enum VerticalType { Line, ConstantGradient = Line, ParabolicArc, CircularArc, Clothoid, PowerCurve = CircularArc }

/// <summary>The kinds of cant segment, as IfcAlignmentCantSegmentTypeEnum.</summary>
public enum CantType { ConstantCant, LinearTransition, LinearClothoid, LinearBlossCurve, LinearCosineCurve, LinearSinusoidCurve, LinearBiquadraticParabola, LinearBessel3Spiral, HelmertCurve, VienneseBend }

/// <summary>The kinds as IFC spells them (CLOTHOID, CIRCULARARC, ...).</summary>
public static class SegmentTypes
{
    public static HorizontalType? Horizontal(string? ifc) => Parse<HorizontalType>(ifc);
    public static VerticalType? Vertical(string? ifc) => Parse<VerticalType>(ifc);
    public static CantType? Cant(string? ifc) => Parse<CantType>(ifc);

    private static T? Parse<T>(string? ifc) where T : struct, Enum
    {
        if (ifc is null) return null;
        string bare = ifc.Replace("_", "").Replace(".", "");
        if (bare.Equals("CLOTHOID", StringComparison.OrdinalIgnoreCase) && typeof(T) == typeof(HorizontalType)) bare = "ClothoidSpiral";
        return Enum.TryParse(bare, true, out T v) ? v : null;
    }
}
