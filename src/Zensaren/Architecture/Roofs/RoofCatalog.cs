namespace Zensaren.Architecture.Roofs;

/// <summary>The roof styles and coverings the engine offers.</summary>
public static class RoofCatalog
{
    /// <summary>A covering: its thickness, whether it takes snow guards, the least pitch it is laid at, its colour.</summary>
    public sealed record Covering(string Id, double Thickness, bool SnowGuards, double MinPitch, string Color);

    public sealed record Style(string Id, string Shape, double Pitch, double Overhang, double GableOverhang, string Covering,
        string GutterProfile, string GutterMaterial, string GutterColor, bool? SnowGuards = null, string? Structure = null,
        string? RafterSection = null, double? RafterSpacing = null, string? TimberGrade = null, string? WebSection = null,
        double UpperPitch = 70, double MansardInset = 1, double BarrelRise = 0.25);

    public static readonly IReadOnlyList<Covering> Coverings =
    [
        new("tiles", 0.05, true, 22, "#a0522d"), new("slate", 0.02, true, 25, "#4a4f57"), new("metal", 0.01, true, 5, "#6b7178"),
        new("shingles", 0.01, true, 15, "#5a4a42"), new("membrane", 0.01, false, 0, "#555b61"),
    ];

    public static readonly IReadOnlyList<Style> Styles =
    [
        new("gable", "gable", 35, 0.5, 0.3, "tiles", "half-round", "zinc_titanium", ""),
        new("hip", "hip", 30, 0.5, 0.3, "tiles", "half-round", "zinc_titanium", ""),
        new("shed", "shed", 15, 0.4, 0.3, "metal", "box", "painted", "#3c4247"),
        new("mansard", "mansard", 60, 0.3, 0.3, "slate", "box", "zinc_titanium", "", UpperPitch: 30, MansardInset: 1),
        new("barrel", "barrel", 30, 0.3, 0.3, "metal", "box", "painted", "#3c4247", false, "none", BarrelRise: 0.25),
        new("flat", "flat", 0, 0.3, 0.3, "membrane", "box", "painted", "", false, "none"),
    ];

    public static Style? StyleOf(string? key) => Styles.FirstOrDefault(s => s.Id == key);

    /// <summary>The covering of that id; tiles where there is none of it.</summary>
    public static Covering CoveringOf(string? id) => Coverings.FirstOrDefault(c => c.Id == id) ?? Coverings[0];
}
