using Zensaren.Platform;
using static Zensaren.Ifc.Step;

namespace Zensaren.Ifc;

/// <summary>A section as IFC's parametric profiles write it (rectangle, circle, I, box), centred on the sweep's
/// axis, and its properties.</summary>
public static class ProfileIfc
{
    /// <summary>The profile, or null where the section has no parametric form (a polygon).</summary>
    public static string? Parametric(StepWriter f, Section s, double scale)
    {
        if (!s.HasIfcForm) return null;
        double w = s.Width * scale, d = s.Depth * scale;
        // The position is optional in IFC4, but readers look for one: the sweep's axis.
        string at = f.Add("IFCAXIS2PLACEMENT2D", f.Add("IFCCARTESIANPOINT", "(0.,0.)"), "$");
        return s.Kind switch
        {
            "rectangle" => f.Add("IFCRECTANGLEPROFILEDEF", E("AREA"), S(s.Name), at, R(w), R(d)),
            "circle" => f.Add("IFCCIRCLEPROFILEDEF", E("AREA"), S(s.Name), at, R(w / 2)),
            "I" => f.Add("IFCISHAPEPROFILEDEF", E("AREA"), S(s.Name), at, R(w), R(d), R(s.Web * scale), R(s.Flange * scale), "$", "$", "$"),
            "box" => f.Add("IFCRECTANGLEHOLLOWPROFILEDEF", E("AREA"), S(s.Name), at, R(w), R(d), R(s.Web * scale), "$", "$"),
            _ => null,
        };
    }

    /// <summary>The profile's properties: its cross-section area, in the area unit the file declares once.</summary>
    public static void WriteProperties(StepWriter f, Section s, string profile, Units units) =>
        f.Add("IFCPROFILEPROPERTIES", S(s.Label), "$",
            L(f.Add("IFCPROPERTYSINGLEVALUE", S("CrossSectionArea"), "$", Typed("IFCAREAMEASURE", R(s.Area)), units.Area)), profile);

    /// <summary>The units the profiles' properties are measured in, each written on first use.</summary>
    public sealed class Units(StepWriter f)
    {
        private string? _area;
        public string Area => _area ??= f.Add("IFCSIUNIT", "*", E("AREAUNIT"), "$", E("SQUARE_METRE"));
    }
}
