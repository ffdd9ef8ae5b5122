namespace Zensaren.Drawing;

using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Zensaren.Model;

/// <summary>
/// How a material is drawn in the views that carry no specification of their own, and how its colour
/// reaches the 3D view. A material's own keys win; otherwise its name is matched against word tables.
/// </summary>
public static class MaterialGraphics
{
    /// <summary>Thickness of the layer a membrane occupies in section, in metres.</summary>
    public const double MembraneThickness = 0.002;

    public static string Normalise(string name) => Regex.Replace(name.Trim().ToLowerInvariant(), @"\s+", " ");

    private static string Fold(string name) =>
        Normalise(name).Replace('ă', 'a').Replace('â', 'a').Replace('î', 'i').Replace('ș', 's').Replace('ş', 's')
            .Replace('ț', 't').Replace('ţ', 't');

    /// <summary>
    /// Matches against the folded name, so Romanian names with or without diacritics (both comma
    /// and cedilla forms of ș and ț) hit the same ASCII patterns.
    /// </summary>
    private static Guess? GuessOf(string name, (Regex, Guess)[]? table = null)
    {
        string folded = Fold(name);
        // Order matters because the first match wins. For example, "rigid" must be tried before
        // "insul" so that rigid insulation gets RIGID, not BATT.
        foreach ((Regex pattern, Guess guess) in table ?? Guesses)
            if (pattern.IsMatch(folded)) return guess;
        return null;
    }

    private static Guess Suggested(string name) => GuessOf(name) ?? new Guess();

    /// <summary>
    /// rev selects an older word table. For rev 0 an unmatched name and a membrane both give null.
    /// For rev 1 a membrane gives null, but an unmatched name gives LINES45. Any other rev uses the
    /// current table.
    /// </summary>
    public static string? LegacyFromName(string name, int rev = 0) => rev switch
    {
        0 => GuessOf(name, Guesses325) is { Membrane: false } g325 ? g325.Hatch : null,
        1 => GuessOf(name, Guesses456) is { } g456 ? (g456.Membrane ? null : g456.Hatch) : "LINES45",
        _ => FromName(name).Pattern,
    };

    public static string? ElevationFromName(string name)
    {
        string folded = Fold(name);
        foreach ((Regex pattern, string? hatch) in ElevationGuesses)
            if (pattern.IsMatch(folded)) return hatch;
        return null;
    }

    public static (string? Pattern, bool Membrane) FromName(string name)
    {
        Guess guess = Suggested(name);
        return (guess.Hatch, guess.Membrane);
    }

    // ---------------------------------------------------------------- resolution

    /// <summary>What a material specifies for one view: the section's keys, the plan's laid over them,
    /// or the elevation's alone.</summary>
    private static ViewGraphics? Own(Entity? material, string kind)
    {
        if (material == null) return null;
        ViewGraphics? section = ViewGraphics.From(material.Attrs["section"]);
        return kind switch
        {
            "section" => section,
            "plan" => Merge(section, ViewGraphics.From(material.Attrs["plan"])),
            _ => ViewGraphics.From(material.Attrs["elevation"]),
        };
    }

    private static ViewGraphics? Merge(ViewGraphics? under, ViewGraphics? over)
    {
        if (under == null) return over;
        if (over == null) return under;
        // Each field falls back independently. A null in the upper layer never clears a value
        // below it.
        return new ViewGraphics(over.Hatch ?? under.Hatch, over.HatchScale ?? under.HatchScale, over.Fill ?? under.Fill,
            over.HatchPen ?? under.HatchPen, over.HatchAngle ?? under.HatchAngle, over.HatchAlign ?? under.HatchAlign);
    }

    /// <summary>
    /// What a material draws in one view: its own keys first, then what its name suggests. A fill of
    /// <c>material</c> takes the material's colour; a membrane draws no hatch.
    /// </summary>
    public static ResolvedMaterial Resolve(Entity? material, string kind = "section", string? name = null)
    {
        // An explicit name overrides the material's name. With no material, an empty name matches
        // no table, unless a pattern matches empty text.
        name ??= material?.Name ?? "";
        ViewGraphics? own = Own(material, kind);
        bool elevation = kind == "elevation";
        Guess? guess = elevation ? null : Suggested(name);
        string? color = material?.Str("color");
        // An own hatch of "" is an explicit "no hatch" and is not replaced by a guess. Only a
        // missing hatch key falls back to the name, and in elevation that uses the elevation table
        // instead of Guesses.
        string? hatch = own?.Hatch is { } h
            ? (h.Length == 0 ? null : h.ToUpperInvariant())
            : elevation ? ElevationFromName(name) : guess?.Hatch;
        // An empty fill means no fill. The fill "material" borrows the material's colour and
        // yields null when the material has no colour.
        string? fill = own?.Fill is { Length: > 0 } f ? (f == "material" ? color : f) : null;
        // A bare "membrane" key counts as the material's own specification, even with no section,
        // plan or elevation keys, so the source reads "own".
        bool hasOwn = own != null || (material?.Attrs.ContainsKey("membrane") ?? false);
        // An explicit boolean "membrane" key overrides the name guess either way. A non-boolean
        // value is ignored, as if absent. Elevation never guesses a membrane, because guess is
        // null there.
        bool membrane = material?.Attrs["membrane"] is JsonValue mv && mv.TryGetValue(out bool mb) ? mb : guess?.Membrane ?? false;
        // Membranes draw no hatch even when the material's own keys name one. The fill and colour
        // still pass through.
        if (membrane) hatch = null;
        // Joints are drawn only for an explicit true.
        bool drawJoints = material?.Attrs["drawJoints"] is JsonValue jv && jv.TryGetValue(out bool jb) && jb;
        return new ResolvedMaterial(name, hatch, own?.HatchScale ?? 1, fill, own?.HatchPen, membrane, drawJoints, color,
            hasOwn ? "own" : "name", own?.HatchAngle ?? 0, own?.HatchAlign ?? "view", JoinsOf(material));
    }

    /// <summary>The three drawings of a material, as the client's strings.</summary>
    public static readonly string[] Kinds = ["section", "plan", "elevation"];

    /// <summary>The <c>joins</c> flag alone, for a caller that has not resolved.</summary>
    public static bool JoinsOf(Entity? material) =>
        material?.Attrs["joins"] is JsonValue v && v.TryGetValue(out bool b) ? b : true;

    /// <summary>One <c>ViewGraphics</c> from an IFC material's presentation, the way an importer turns an
    /// appearance into an object — a pattern when the source named a catalogue one, horizontal-or-not lines
    /// for an angle, a fill for a colour; nothing otherwise. A name the catalogue has no geometry for goes
    /// through the word guesser: IFC materials are named as words more often than a hand-drawn document's,
    /// and a hatch that does not draw is the same as a hatch that is not there.</summary>
    public static ViewGraphics? FromIfcHatch(string? pattern, double? scale, double? linesAngleDeg,
        string? background, IEnumerable<Hatch.HatchPattern>? extra = null)
    {
        ViewGraphics? g = null;
        if (pattern != null)
        {
            // A pattern the catalogue knows is kept, upper-cased. An unknown one is matched as
            // words, for example "Mineral wool" becomes BATT. An unknown word gives no pattern, so
            // the scale is dropped too.
            string? name = Hatch.HatchLibrary.Find(pattern, extra) is not null ? pattern.ToUpperInvariant()
                : MaterialGraphics.GuessOf(pattern)?.Hatch;
            if (name is not null)
                g = new ViewGraphics(name, scale ?? 1, null, null, null, null);
        }
        else if (linesAngleDeg is { } a)
        {
            // Folds any angle into 0..180 before the horizontal test, so -90 gives 90 and 540
            // gives 0. Only angles within one degree of 0 or 180 count as horizontal. Every other
            // angle draws LINES45, with no angle recorded.
            double d = ((a % 180) + 180) % 180;
            g = new ViewGraphics(Math.Abs(d) < 1 || Math.Abs(d - 180) < 1 ? "HORIZONTAL" : "LINES45", 1, null, null, null, null);
        }

        // A colour with no usable pattern still yields graphics, with an empty hatch, so the fill
        // survives. An empty hatch later reads as "no hatch" in Resolve and HatchJson.
        if (background != null) g = (g ?? new ViewGraphics("", null, null, null, null, null)) with { Fill = background };

        return g;
    }

    public static JsonObject? Appearance(Entity material)
    {
        JsonObject? a = material.Attrs;
        // Returns null only when none of these keys exist. A material with only a colour still
        // yields an object, possibly with no hatches.
        if (!a.ContainsKey("section") && !a.ContainsKey("plan") && !a.ContainsKey("elevation") && !a.ContainsKey("color")) return null;

        JsonObject m = new();
        if (material.Str("color") is { } col) m["color"] = col;
        if (material.Attrs["transparency"] is { } tr) m["transparency"] = tr.DeepClone();

        JsonObject hatches = new();
        ResolvedMaterial rs = Resolve(material);
        // Membranes export no section entry at all, not even a fill.
        if (!rs.Membrane)
            if (HatchJson(new ViewGraphics(rs.Hatch, rs.HatchScale, rs.Fill, null, null, null)) is { } h)
                hatches["section"] = h;
        // Plan and elevation entries are written only when the material has its own key for them.
        // Otherwise readers fall back to the section entry.
        if (a.ContainsKey("plan"))
        {
            ResolvedMaterial rp = Resolve(material, "plan");
            if (HatchJson(new ViewGraphics(rp.Hatch, rp.HatchScale, rp.Fill, null, null, null)) is { } p) hatches["plan"] = p;
        }
        if (a.ContainsKey("elevation"))
        {
            ResolvedMaterial re = Resolve(material, "elevation");
            if (HatchJson(new ViewGraphics(re.Hatch, re.HatchScale, re.Fill, null, null, null)) is { } e) hatches["elevation"] = e;
        }
        if (hatches.Count > 0) m["hatches"] = hatches;

        return m;
    }

    // -------- word tables, matched against the folded name in order; the first match wins -----------------

    private static readonly (Regex, Guess)[] Guesses =
    [
        (new Regex(@"vapou?r|barrier|membrane|foil|\bdpc\b|damp|bitum|sheet|folie|barier"), new Guess(true, null)),
        (new Regex(@"eps\b|xps\b|polystyren|polistiren|pir\b|pur\b|rigid|extrudat|expandat"), new Guess(false, "RIGID")),
        (new Regex(@"insul|wool|vata|izola|batt|fibre|fiber"), new Guess(false, "BATT")),
        (new Regex(@"glass|glazing|sticla|geam|\bair\b|cavity|\baer\b|lama de aer"), new Guess(false, null)),
        (new Regex(@"block|\bcmu\b|bca|aac|ytong|boltari|blocuri"), new Guess(false, "BLOCK")),
        (new Regex(@"brick|masonry|caramid|zidari|clinker|stone|piatra"), new Guess(false, "MASONRY")),
        (new Regex(@"concrete|beton|screed|sapa|c\d\d/|reinforced|armat"), new Guess(false, "CONCRETE")),
        (new Regex(@"plywood|osb|\bclt\b|placaj"), new Guess(false, "WOODCROSS")),
        (new Regex(@"timber|wood|lemn|lumber|glulam"), new Guess(false, "WOOD")),
        (new Regex(@"steel|metal|otel|alumin"), new Guess(false, "STEEL")),
        (new Regex(@"\bsand\b|nisip"), new Guess(false, "SAND")),
        (new Regex(@"gravel|ballast|pietris|aggregate"), new Guess(false, "GRAVEL")),
        (new Regex(@"earth|soil|pamant|ground"), new Guess(false, "EARTH")),
        (new Regex(@"plaster|render|gypsum|tencuial|gips|stucco"), new Guess(false, "GYPSUM")),
        (new Regex(@"tile|ceramic|gresie|faianta|tigla|olan"), new Guess(false, "TILES")),
    ];

    private static readonly (Regex, Guess)[] Guesses325 =
    [
        (new Regex(@"vapou?r|barrier|membrane|foil|\bdpc\b|damp|bitum|sheet|folie|barier"), new Guess(true, null)),
        (new Regex(@"insul|wool|eps\b|xps\b|polystyren|pir\b|pur\b|vata|izola"), new Guess(false, "BATT")),
        (new Regex(@"brick|masonry|block|caramid|zidari|bca|aac"), new Guess(false, "BRICK")),
        (new Regex(@"concrete|beton|screed|sapa|c\d\d/"), new Guess(false, "CONCRETE")),
        (new Regex(@"timber|wood|clt|osb|plywood|lemn"), new Guess(false, "WOOD")),
        (new Regex(@"steel|metal|otel|alumin"), new Guess(false, "STEEL")),
        (new Regex(@"gravel|ballast|pietris|aggregate"), new Guess(false, "GRAVEL")),
        (new Regex(@"earth|soil|pamant|ground"), new Guess(false, "EARTH")),
        (new Regex(@"tile|ceramic|gresie|faianta"), new Guess(false, "TILES")),
        (new Regex(@"plaster|render|gypsum|tencuial|gips|finish|paint"), new Guess(false, null)),
    ];

    private static readonly (Regex, Guess)[] Guesses456 =
    [
        (new Regex(@"vapou?r|barrier|membrane|foil|\bdpc\b|damp|bitum|sheet|folie|barier"), new Guess(true, null)),
        (new Regex(@"insul|wool|eps\b|xps\b|polystyren|pir\b|pur\b|vata|izola"), new Guess(false, "BATT")),
        (new Regex(@"glass|glazing|sticla|geam|\bair\b|cavity|\baer\b|lama de aer"), new Guess(false, null)),
        (new Regex(@"reinforced|armat|\brc\b|stahlbeton"), new Guess(false, "RCONCRETE")),
        (new Regex(@"brick|masonry|block|caramid|zidari|bca|aac"), new Guess(false, "LINES45")),
        (new Regex(@"concrete|beton|screed|sapa|c\d\d/"), new Guess(false, "CONCRETE")),
        (new Regex(@"timber|wood|clt|osb|plywood|lemn"), new Guess(false, "WOOD")),
        (new Regex(@"steel|metal|otel|alumin"), new Guess(false, "STEEL")),
        (new Regex(@"gravel|ballast|pietris|aggregate"), new Guess(false, "GRAVEL")),
        (new Regex(@"earth|soil|pamant|ground"), new Guess(false, "EARTH")),
        (new Regex(@"tile|ceramic|gresie|faianta"), new Guess(false, "TILES")),
        (new Regex(@"plaster|render|gypsum|tencuial|gips|finish|paint|vopsea|stucco"), new Guess(false, null)),
    ];

    private static readonly (Regex, string?)[] ElevationGuesses =
    [
        (new Regex(@"clay tile|concrete tile|roof ?tile|tigla|olan|shingle|sindrila|slate|ardezie"), "HORIZONTAL"),
        (new Regex(@"vapou?r|barrier|membrane|foil|\bdpc\b|damp|bitum|folie|barier"), null),
        (new Regex(@"insul|wool|eps\b|xps\b|polystyren|pir\b|pur\b|vata|izola"), null),
        (new Regex(@"plaster|render|gypsum|tencuial|gips|paint|vopsea|stucco|adhesive|adeziv"), null),
        (new Regex(@"brick|masonry|block|caramid|zidari|bca|aac|clinker"), "BRICK"),
        (new Regex(@"stone|piatra|granit|marble|marmura|travertin|limestone|calcar|sandstone|ashlar"), "STONE"),
        (new Regex(@"timber|wood|lemn|larch|cedar|pine|spruce|lambriu|siding|weatherboard|scandura"), "BOARDS"),
        (new Regex(@"clad|placare|sandwich|trapez|tabla|zinc|copper|cupru|standing seam|faltuit|corrugated|cutat|metal sheet|steel sheet|roof sheet"), "VERTICAL"),
        (new Regex(@"concrete|beton|screed|sapa|c\d\d/"), null),
        (new Regex(@"\bsand\b|nisip"), "SAND"),
        (new Regex(@"gravel|ballast|pietris|aggregate"), "GRAVEL"),
        (new Regex(@"earth|soil|pamant|ground"), "EARTH"),
        (new Regex(@"tile|ceramic|gresie|faianta|porcelain"), "TILES"),
    ];

    internal static JsonObject? HatchJson(ViewGraphics? g)
    {
        // Graphics with neither hatch nor fill serialise to nothing, so callers can skip the view.
        if (g == null || (string.IsNullOrEmpty(g.Hatch) && string.IsNullOrEmpty(g.Fill))) return null;
        JsonObject o = new();
        if (!string.IsNullOrEmpty(g.Hatch)) o["pattern"] = g.Hatch.ToUpperInvariant();
        // Scale is written only alongside a pattern, and only when it differs from the default 1.
        if (!string.IsNullOrEmpty(g.Hatch) && g.HatchScale is { } s && s != 1) o["scale"] = s;
        if (!string.IsNullOrEmpty(g.Fill)) o["background"] = g.Fill;
        return o;
    }

    private sealed record Guess(bool Membrane = false, string? Hatch = null);
}
