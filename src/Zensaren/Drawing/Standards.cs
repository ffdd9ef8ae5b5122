using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization.Metadata;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Drawing;

// ┊ Standards — the file's levers made visible.
//   Text/dim/axis styles by id, resolved with standard fallback, with the
//   per-element overrides each record carries layered over the named style
//   (`o.*`). This class reads, writes, resolves, and formats.
public static class Standards
{
    public const string Standard = "standard";

    // ── The one geometry for mark glyphs and text height, per kind ───────────
    // Section marks and elevation marks share the same allowed range.
    public const double DefaultMarkSize = 10;        // paper mm, both kinds
    public const double MinMarkSize = 1, MaxMarkSize = 50;
    public const double MinMarkText = 0.5, MaxMarkText = 20;

    public static double? MarkValue(JsonNode? v, double min, double max)
        => Json.Number(v) is { } d && double.IsFinite(d) && d >= min && d <= max ? d : null;

    // Extension line off switches.  Strings, not a model change: absent (or
    // not one of these three) is "none" — both lines drawn.
    public static readonly string[] ExtSuppressChoices = ["none", "first", "second", "both"];

    public static string? ExtSuppressOf(JsonNode? v)
        => v is JsonValue j && j.TryGetValue(out string? s) && s is "first" or "second" or "both" ? s : null;

    // ── View scales — the standards' one scale scheme ────────────────────────
    // Scale denominators (1:n), finite and within [MinViewScale, MaxViewScale].
    public const double MinViewScale = 1;
    public const double MaxViewScale = 10000;

    // Upper bounds for the dimension pens (paper mm) and a fixed extension line.
    public const double MaxDimPen = 5;
    public const double MaxExtFixed = 100;

    // Finite within (0, max]; null otherwise.
    private static double? Within(JsonNode? v, double max)
        => Json.Number(v) is { } d && double.IsFinite(d) && d > 0 && d <= max ? d : null;

    public static double? ViewScale(JsonNode? v)
        => Json.Number(v) is { } d && double.IsFinite(d) && d >= MinViewScale && d <= MaxViewScale
            ? d : null;

    public static double? TextLeaderOf(JsonNode? v)
        => Json.Number(v) is { } d && double.IsFinite(d) && d >= 0
            && d <= MaxTextLeader ? d : null;

    // The zero choice (levelZeros) — the standardized three-way: leave zeros
    // to the project's choice (suppressZeros), or force keep / suppress over it.
    public static readonly string[] ZeroChoices = ["project", "keep", "suppress"];

    // The gap dimension text leaves for its leader, paper mm;
    // DefaultTextLeader when the standard is silent.
    public const double DefaultTextLeader = 5;
    public const double MaxTextLeader = 100;

    public const double BuildupWidth = 80;
    public const int MaxTableStyle = 2000000;
    public const int DefaultLevelDecimals = 2;
    public const int MaxLevelDecimals = 4;

    public static readonly TextStyle DefaultText = new(Standard, "Standard", 2.5, "sans", false, false, null);

    public static readonly DimStyle DefaultDim = new(Standard, "Standard", Standard, "tick", 1.5, 1, 1.5,
        "above", 0.8, -1, "project", null, "off", "project", "project",
        null, null, null, null, null, null, null, null, null);

    public static readonly AxisStyle DefaultAxis = new(Standard, "Standard", Standard, "circle", "both", 10,
        "dashdot", "1", null);

    public static readonly DraftLayer Layer0 = new("0", "0", "#18181b", true, false, null, null, null);

    public static readonly double[] DefaultViewScales =
        [1, 2, 5, 10, 20, 25, 50, 100, 200, 250, 500, 1000, 2000];

    public static readonly string[] Fonts = ["sans", "serif", "mono"];
    public static readonly string[] Arrows = ["tick", "arrow", "dot", "none"];
    public static readonly string[] AutoTextChoices = ["project", "on", "off"];

    public static IReadOnlyList<double>? ViewScales(JsonNode? v)
        => v is JsonArray a
           && a.Select(ViewScale).OfType<double>().Distinct().Order().ToList() is { Count: > 0 } list
            ? list
            : null;

    public static IReadOnlyList<double> ScalesOf(StyleBook b) => b.Scales ?? DefaultViewScales;

    public static double? DefaultScaleOf(StyleBook b, string kind) => kind switch
    {
        "plan" => b.PlanScale,
        "section" => b.SectionScale,
        "elevation" => b.ElevationScale,
        _ => null,
    };

    // The opening height notation a new project starts with.
    public const string NewProjectOpeningHeight = "number";

    public static readonly string[] OpeningHeights = ["off", "number", "h", "hp", "slash"];

    // "project" = follow the project's units; the others fix the unit.
    public static readonly string[] Units = ["project", "m", "cm", "mm", "ft-in", "in"];

    // The units a project itself may be set to.
    public static readonly string[] ProjectUnits = ["mm", "cm", "m", "ft-in", "in"];

    public static readonly string[] LineCaps = ["round", "square"];

    // Which identifier a section bubble wears. Circle is the default;
    // the other option exists too.
    public static readonly string[] Bubbles = ["circle", "square"];

    // Where a dimension's text sits relative to its line.
    public static readonly string[] Placements = ["above", "centered", "below"];

    public static readonly string[] AxisEnds = ["both", "start", "end", "none"];

    // The built-in line types; a standard's own types come from its file (ReadLineType).
    public static readonly string[] LineTypes = ["continuous", "dashed", "dotted", "dashdot"];
    public static readonly string[] TextOverrides = ["height", "font", "bold", "italic", "color"];
    public static readonly string[] DimOverrides =
        ["arrow", "arrowSize", "placement", "textGap", "precision", "unit", "color",
         "openingHeight", "zeros", "autoText", "textLeader",
         "extSuppress", "extFixed"];
    public static readonly string[] AxisOverrides = ["bubble", "ends", "size", "lineType"];

    // ── Marker system ────────────────────────────────────────────────────────
    public static readonly string[] LeaderShapes = ["straight", "elbow"];
    public static readonly string[] Underlines = ["first", "each", "last", "none"];
    public static readonly string[] TagShapes = ["box", "opening", "room", "buildup"];
    // Stacking order, exterior first. in-out is offered too: some offices
    // read it from the inside.
    public static readonly string[] BuildupOrders = ["out-in", "in-out"];
    // One leader into the bracketed column, or one reaching each layer.
    public static readonly string[] BuildupLeaders = ["one", "per-layer"];
    // The build-up column every standard starts with.
    public static readonly TagType DefaultBuildupTag = new(
        "buildup", "Build-up (exterior → interior)",
        "{description}[, λ = {λ} W/mK]: {thickness} mm", ["IfcWall", "IfcSlab", "IfcRoof", "IfcCovering", "ZensarenRoomFinish"],
        "buildup", "", "mm", 6, Standard, "across", "EXTERIOR", "INTERIOR", "out-in", true, "one", "bullet",
        BuildupWidth, null, null, null, null);

    // ── The column's properties ──────────────────────────────────────────
    public static readonly string[] BuildupBullets = ["bullet", "dash", "number", "none"];
    public static readonly string[] TagOrientations = ["across", "along"];
    public static readonly string[] TagUnits = ["cm", "mm", "m", "ft-in", "in", "project"];

    // A room's stamp: name, number and area on three lines.
    public static readonly TagType DefaultRoomTag = new("room", "Room stamp",
        "{name}|{number}|{area}", ["IfcSpace"], "room", "", "cm", 6, Standard, "across",
        null, null, null, null, null, null, null, null, null, null, null);

    // What a fresh standards file seeds — a door, window, room, the three ratings
    // off their pset properties, and the build-up column.
    public static readonly IReadOnlyList<TagType> DefaultTagTypes =
    [
        new("door", "Door marker", "{mark}", ["IfcDoor"], "opening",
            "{width}/{height}", "cm", 6, Standard, "across",
            null, null, null, null, null, null, null, null, null, null, null),
        new("window", "Window marker", "{mark}", ["IfcWindow"], "opening",
            "{width}/{height}|sill {sill}", "cm", 6, Standard, "across",
            null, null, null, null, null, null, null, null, null, null, null),
        DefaultRoomTag,
        new("fire", "Fire rating", "{FireRating}", [], "box", "", "cm", 6, Standard, "across",
            null, null, null, null, null, null, null, null, null, null, null),
        new("acoustic", "Acoustic rating", "{AcousticRating}", [], "box", "", "cm", 6, Standard, "across",
            null, null, null, null, null, null, null, null, null, null, null),
        new("thermal", "Thermal transmittance", "U = {ThermalTransmittance}", [], "box", "", "cm", 6,
            Standard, "across",
            null, null, null, null, null, null, null, null, null, null, null),
        DefaultBuildupTag,
    ];

    // ── Field readers: malformed values fall back, never crash ───────────────
    private static string Str(JsonNode? v, string fallback)
        => v is JsonValue j && j.TryGetValue(out string? s) && s.Length > 0 ? s : fallback;

    private static double Num(JsonNode? v, double fallback)
        => Json.Number(v) is { } d && double.IsFinite(d) && d >= 0 ? d : fallback;

    private static bool True(JsonNode? v)
        => v is JsonValue j && j.TryGetValue(out bool b) && b;

    private static string OneOf(JsonNode? v, string[] values, string fallback)
        => v is JsonValue j && j.TryGetValue(out string? s) && values.Contains(s) ? s : fallback;

    private static string? Color(JsonNode? v) => HexColor.Read(v, null, false);

    private static double Positive(JsonNode? v, double fallback)
        => Num(v, fallback) is var n && n > 0 ? n : fallback;

    static TextStyle ReadText(JsonObject v)
    {
        var d = DefaultText;
        return new(Str(v["id"], d.Id), Str(v["name"], d.Name), Positive(v["height"], d.Height),
            OneOf(v["font"], Fonts, d.Font), True(v["bold"]), True(v["italic"]), Color(v["color"]));
    }

    static DimStyle ReadDim(JsonObject v) => ReadDim(v, LineTypes);

    static DimStyle ReadDim(JsonObject v, string[] lineTypes)
    {
        var d = DefaultDim;
        // Gives null for a missing or unknown line type, so the style inherits it instead of
        // getting a wrong default.
        string? LineType(JsonNode? x) => OneOf(x, lineTypes, "") is { Length: > 0 } s ? s : null;
        // Rounds a fractional precision; anything below -1 becomes -1, the "unit's usual" marker.
        int precision = v["precision"] is JsonValue pv && Json.Number(pv) is { } p && double.IsFinite(p)
            ? Math.Max(-1, (int)Math.Round(p)) : d.Precision;
        return new(Str(v["id"], d.Id), Str(v["name"], d.Name), Str(v["textStyle"], d.TextStyle),
            OneOf(v["arrow"], Arrows, d.Arrow), Num(v["arrowSize"], d.ArrowSize), Num(v["extGap"], d.ExtGap),
            Num(v["extOver"], d.ExtOver), OneOf(v["placement"], Placements, d.Placement),
            Num(v["textGap"], d.TextGap), precision, OneOf(v["unit"], Units, d.Unit), Color(v["color"]),
            OneOf(v["openingHeight"], OpeningHeights, d.OpeningHeight), OneOf(v["zeros"], ZeroChoices, d.Zeros),
            OneOf(v["autoText"], AutoTextChoices, d.AutoText), TextLeaderOf(v["textLeader"]),
            ExtSuppressOf(v["extSuppress"]), Within(v["extFixed"], MaxExtFixed), Within(v["extWeight"], MaxDimPen),
            Color(v["extColor"]), LineType(v["extLineType"]), Within(v["dimLineWeight"], MaxDimPen),
            Color(v["dimLineColor"]), LineType(v["dimLineType"]));
    }

    static AxisStyle ReadAxis(JsonObject v) => ReadAxis(v, LineTypes);

    static AxisStyle ReadAxis(JsonObject v, string[] lineTypes)
    {
        var a = DefaultAxis;
        // The label is trimmed and must be non-blank; otherwise the axis counts from the default
        // "1".
        string firstLabel = v["firstLabel"] is JsonValue fl && fl.TryGetValue(out string? s) && s.Trim().Length > 0
            ? s.Trim() : a.FirstLabel;
        return new(Str(v["id"], a.Id), Str(v["name"], a.Name), Str(v["textStyle"], a.TextStyle),
            OneOf(v["bubble"], Bubbles, a.Bubble), OneOf(v["ends"], AxisEnds, a.Ends), Positive(v["size"], a.Size),
            OneOf(v["lineType"], lineTypes, a.LineType), firstLabel, Color(v["color"]));
    }

    // A marker type needs an id and a template; everything else falls back.
    static TagType? ReadTag(JsonObject v)
    {
        // The id must be a non-empty string. The template may be empty but must be a string.
        if (v["id"] is not JsonValue idv || !idv.TryGetValue(out string? id) || id.Length == 0) return null;
        if (v["template"] is not JsonValue tv || !tv.TryGetValue(out string? template)) return null;
        string? Opt(string key) => v[key] is JsonValue j && j.TryGetValue(out string? s) && s.Length > 0 ? s : null;
        string? Pick(string key, string[] values)
            => v[key] is JsonValue j && j.TryGetValue(out string? s) && values.Contains(s) ? s : null;

        // Classes: an array, or one comma-separated string.
        List<string> classes = v["classes"] is JsonArray ca
            ? [.. ca.Select(c => c is JsonValue cv && cv.TryGetValue(out string? s) ? s.Trim() : "")
                .Where(s => s.Length > 0)]
            : v["classes"] is JsonValue cs && cs.TryGetValue(out string? list)
                ? [.. list.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)]
                : [];

        // The older top-down / bottom-up spellings read as out-in / in-out.
        string? order = Pick("order", [.. BuildupOrders, "top-down", "bottom-up"]) switch
        {
            "top-down" => "out-in",
            "bottom-up" => "in-out",
            var other => other,
        };
        bool? zeroLayers = v["zeroLayers"] is JsonValue zl && zl.TryGetValue(out bool zlv) ? zlv : null;
        // A positive width is clamped to [DefaultMarkSize, 1000]; 3 becomes 10. Zero or a negative
        // width is treated as unset.
        double? width = Json.Number(v["width"]) is { } w && double.IsFinite(w) && w > 0
            ? Math.Clamp(w, DefaultMarkSize, 1000) : null;
        // Zero is allowed here, and anything above 100 is capped at 100.
        double? extension = Json.Number(v["extension"]) is { } e && double.IsFinite(e) && e >= 0
            ? Math.Min(e, 100) : null;

        return new(id, Str(v["name"], "Tag"), template, classes,
            OneOf(v["shape"], TagShapes, "box"),
            v["inner"] is JsonValue iv && iv.TryGetValue(out string? inner) ? inner : "",
            OneOf(v["unit"], TagUnits, "cm"), Positive(v["reach"], 6), Str(v["textStyle"], Standard),
            OneOf(v["textOrientation"], TagOrientations, "across"), Opt("header"), Opt("footer"), order,
            zeroLayers, Pick("leaders", BuildupLeaders), Pick("bullet", BuildupBullets), width,
            Pick("leaderShape", LeaderShapes), Pick("underline", Underlines), extension, Opt("symbol"));
    }

    // A tag rule: class + condition → marker type. Malformed ones drop.
    static TagRule? ReadTagRule(JsonObject v)
    {
        string Text(string key) => v[key] is JsonValue j && j.TryGetValue(out string? s) ? s.Trim() : "";
        string cls = Text("class"), when = Text("when"), tagType = Text("tagType");
        // The condition is limited to 2000 characters; longer rules are dropped and not truncated.
        if (cls.Length == 0 || when.Length is 0 or > 2000 || tagType.Length == 0) return null;
        string id = Text("id");
        // Without an id, the id is built from class and type. Two such rules for the same pair
        // collide, and DistinctBy keeps only the first.
        return new(id.Length > 0 ? id : "rule-" + cls + "-" + tagType, cls, when, tagType);
    }

    // A marker type by id; with no id, the first non-build-up type for the class.
    public static TagType? TagTypeOf(StyleBook b, string? id, string? ifcClass = null)
    {
        // An id that is given but not found returns null; the class lookup is used only when no id
        // is given at all.
        var found = id != null ? b.TagTypes.FirstOrDefault(t => t.Id == id) : null;
        if (found is null)
        {
            if (ifcClass == null || id != null) return null;
            // Build-up columns are never picked by class alone; they must be named by id.
            found = b.TagTypes.FirstOrDefault(t => t.Classes.Contains(ifcClass) && t.Shape != "buildup");
        }
        return found;
    }

    // User line types live in the file: name + paper dashes. Built-ins are
    // not re-definable.
    public static LineTypeDef? ReadLineType(JsonObject v)
    {
        string name = v["name"] is JsonValue n && n.TryGetValue(out string? t) ? t.Trim() : "";
        // Names are compared ignoring case, so "Dashed" cannot hide the built-in "dashed".
        if (name.Length is 0 or > 64
            || LineTypes.Contains(name, StringComparer.OrdinalIgnoreCase)
            || LineStyles.Patterns.Contains(name, StringComparer.OrdinalIgnoreCase)
            || v["dashes"] is not JsonArray d) return null;   // built-in catalog names reserve the spelling
        double[] dashes = [.. d.Select(x => Json.Number(x) ?? double.NaN)];
        // Takes 2 to 24 dashes, each strictly between 0 and 100; a non-number becomes NaN and
        // fails this check.
        if (dashes.Length is < 2 or > 24 || dashes.Any(x => !(x > 0 && x < 100))) return null;
        return new(name, name, [.. dashes.Select(x => Math.Round(x, 4))],
            v["description"] is JsonValue dsc && dsc.TryGetValue(out string? desc) && desc.Trim() is { Length: > 0 } text ? text : null);
    }

    // Every thing a line type name can be: the built-ins, the remaining
    // catalog patterns, and the project's own.
    public static string[] LineTypeNames(StyleBook? b) =>
    [
        ..LineTypes,
        ..LineStyles.Patterns.Where(p => !LineTypes.Contains(p)),
        ..(b?.LineTypes ?? []).Select(l => l.Name),
    ];

    // A list always carries its standard entry: prepended when the file lacks it.
    static List<T> WithStandard<T>(List<T> list, T standard, Func<T, string> id, string key = Standard)
        => list.Any(s => id(s) == key) ? list : [standard, .. list];

    /// <summary>
    /// Frame lines are layered over the book read from the same raw object.
    /// </summary>
    public static StyleBook Read(JsonNode? raw) => FrameLines.With(ReadBook(raw), raw as JsonObject);

    static StyleBook ReadBook(JsonNode? raw)
    {
        var o = raw as JsonObject ?? new JsonObject();
        // When two line types share a name (compared ignoring case), the later one in the file
        // wins.
        var lts = ((o["lineTypes"] as JsonArray)?.OfType<JsonObject>()
            .Select(ReadLineType).OfType<LineTypeDef>().ToList() ?? [])
                .GroupBy(l => l.Name, StringComparer.OrdinalIgnoreCase).Select(g => g.Last()).ToList();
        // Readers check line types against this list, so a style may only name a type known in
        // this same file.
        string[] names =
            [.. LineTypes, .. LineStyles.Patterns.Where(p => !LineTypes.Contains(p)), .. lts.Select(l => l.Name)];
        IEnumerable<JsonObject> objs(string key) =>
            (o[key] as JsonArray)?.OfType<JsonObject>() ?? [];

        // Built before the default axis id is checked, so that id must name an axis in this list,
        // the standard one included.
        var axes = WithStandard(objs("axisStyles")
            .Select(v => ReadAxis(v, names))
            .ToList(), DefaultAxis, a => a.Id);
        var dstyle = o["defaultAxisStyle"] is JsonValue d
                     && d.TryGetValue(out string? dv)
                     && axes.Any(a => a.Id == dv)
            ? dv
            : Standard;
        // The id must be a string; an empty id is dropped after reading. Visibility defaults to
        // true when it is missing or not a bool.
        var groups = objs("layerGroups")
            .Where(g => g["id"] is JsonValue)
            .Select(g => new LayerGroup(Str(g["id"], ""), Str(g["name"], "Group"),
                g["visible"] is not JsonValue gv || !gv.TryGetValue(out bool gvv) || gvv,
                True(g["locked"])))
            .Where(g => g.Id.Length > 0)
            .ToList();
        var tagRules = objs("tagRules").Select(ReadTagRule).OfType<TagRule>()
            .DistinctBy(r => r.Id).ToList();
        var tableStyles = objs("tableStyles").Select(ReadTableStyle).OfType<TableStyleDef>()
            .DistinctBy(t => t.Id).ToList();
        return new StyleBook(
            WithStandard(objs("textStyles").Select(ReadText).ToList(), DefaultText, t => t.Id),
            WithStandard(objs("dimStyles").Select(v => ReadDim(v, names)).ToList(), DefaultDim, s => s.Id),
            axes,
            dstyle,
            // A file without tagTypes gets the default set; an empty array stays empty.
            o["tagTypes"] is JsonArray
                ? objs("tagTypes").Select(ReadTag).OfType<TagType>().ToList()
                : [.. DefaultTagTypes],
            WithStandard(objs("layers").Select(v => ReadLayer(v, names)).ToList(), Layer0, l => l.Id, "0"),
            groups,
            o["lineCap"] is JsonValue cap && cap.TryGetValue(out string? capV) && LineCaps.Contains(capV) ? capV : "round",
            o["units"] is JsonValue u && u.TryGetValue(out string? unitV) && ProjectUnits.Contains(unitV) ? unitV : "mm",
            MarkValue(o["sectionMarkSize"] ?? o["markSize"], MinMarkSize, MaxMarkSize),
            MarkValue(o["sectionMarkText"] ?? o["markText"], MinMarkText, MaxMarkText),
            MarkValue(o["elevationMarkSize"] ?? o["markSize"], MinMarkSize, MaxMarkSize),
            MarkValue(o["elevationMarkText"] ?? o["markText"], MinMarkText, MaxMarkText),
            AreaRounding.Read(Json.Number(o["areaRounding"])), ViewScales(o["scales"]),
            ViewScale(o["planScale"]), ViewScale(o["sectionScale"]), ViewScale(o["elevationScale"]),
            lts.Count > 0 ? lts : null,
            o["suppressZeros"] is JsonValue sz && sz.TryGetValue(out bool szv) && szv,
            LevelDecimalsOf(o["levelDecimals"]) ?? DefaultLevelDecimals,
            o["levelZeros"] is JsonValue lz && lz.TryGetValue(out string? lzv) && ZeroChoices.Contains(lzv) ? lzv : "project",
            o["dimAutoText"] is not JsonValue av || !av.TryGetValue(out bool avv) || avv,
            TextLeaderOf(o["dimTextLeader"]) ?? DefaultTextLeader,
            tagRules.Count > 0 ? tagRules : null,
            tableStyles.Count > 0 ? tableStyles : null);
    }

    // The table types library — name + table JSON; the document carries only
    // the type id. Malformed ones drop, never crash.
    static TableStyleDef? ReadTableStyle(JsonObject v)
    {
        if (v["table"] is not JsonObject t
            || t["rows"] is not JsonArray { Count: > 0 } || t["cols"] is not JsonArray { Count: > 0 }) return null;
        string Txt(string k) => v[k] is JsonValue j && j.TryGetValue(out string? s) ? s.Trim() : "";
        string name = Txt("name");
        // The size limit is on the serialised table JSON, so a large table is dropped whole.
        if (name.Length is 0 or > 80 || t.ToJsonString().Length > MaxTableStyle) return null;
        string id = Txt("id");
        return new(id.Length > 0 ? id : "table-" + name,
            name, (JsonObject)t.DeepClone(), v["cells"] is JsonValue es && es.TryGetValue(out bool esv) && esv);
    }

    public static JsonObject ToJson(StyleBook b) =>
        (JsonObject)JsonSerializer.SerializeToNode(b, DrawingJson.Default.StyleBook)!;

    static DraftLayer ReadLayer(JsonObject v) => ReadLayer(v, LineTypes);

    static DraftLayer ReadLayer(JsonObject v, string[] lineTypes)
    {
        // A layer without an id becomes "0". If Layer0 is also in the file, both carry id "0".
        string id = Str(v["id"], "0");
        return new(id, Str(v["name"], Str(v["id"], "0")),
            Color(v["color"]) ?? Layer0.Color,
            v["visible"] is not JsonValue vi || !vi.TryGetValue(out bool viv) || viv,
            True(v["locked"]),
            v["group"] is JsonValue g && g.TryGetValue(out string? gv) && gv.Length > 0 ? gv : null,
            Num(v["lineWeight"], -1) is > 0 and var lw ? lw : null,
            OneOf(v["lineType"], lineTypes, "") is { Length: > 0 } lt ? lt : null);
    }

    public static TextStyle TextOf(StyleBook b, string id) =>
        b.TextStyles.FirstOrDefault(t => t.Id == id)
        ?? b.TextStyles.FirstOrDefault(t => t.Id == Standard)
        ?? DefaultText;

    public static DimStyle DimOf(StyleBook b, string id) =>
        b.DimStyles.FirstOrDefault(d => d.Id == id)
        ?? b.DimStyles.FirstOrDefault(d => d.Id == Standard)
        ?? DefaultDim;

    public static AxisStyle AxisOf(StyleBook b, string id) =>
        b.AxisStyles.FirstOrDefault(a => a.Id == id)
        ?? b.AxisStyles.FirstOrDefault(a => a.Id == Standard)
        ?? DefaultAxis;

    // A record's `o.*` fields replace named style properties; everything else
    // comes from the style. A number replaces a number, a bool a bool, a
    // string anything; an unset property takes any override.
    static T Overridden<T>(T style, JsonTypeInfo<T> info, JsonObject p, string[] fields) where T : class
    {
        // The style is serialised afresh each time, so the shared default records are never
        // changed.
        var node = (JsonObject)JsonSerializer.SerializeToNode(style, info)!;
        foreach (string f in fields)
            if (p["o." + f] is JsonValue v)
            {
                // Overrides apply only where the kinds match: a number for a number (a whole one for an
                // integer), a bool for a bool, or any value where the style property is null or absent.
                // A string is taken everywhere by the check below.
                bool sameKind = node[f] is not JsonValue cur
                    || cur.GetValueKind() == JsonValueKind.Number && v.GetValueKind() == JsonValueKind.Number
                       && (info.Properties.FirstOrDefault(q => q.Name == f)?.PropertyType != typeof(int)
                           || v.TryGetValue(out int _))
                    || (cur.GetValueKind() is JsonValueKind.True or JsonValueKind.False)
                       && (v.GetValueKind() is JsonValueKind.True or JsonValueKind.False);
                // A string may replace a number. If deserialising then fails on that type, the
                // exception reaches the caller.
                if (sameKind || v.GetValueKind() == JsonValueKind.String)
                    node[f] = v.DeepClone();
            }
        // The round trip through JSON goes by the source-generated contract, so the field names in
        // the override lists have to match its property names.
        return JsonSerializer.Deserialize(node, info)!;
    }

    public static TextStyle ResolveText(StyleBook b, JsonObject p) =>
        Overridden(p["textStyle"] is JsonValue ts
            ? TextOf(b, (string)ts!)
            : p["axisStyle"] is JsonValue ax
                ? TextOf(b, AxisOf(b, (string)ax!).TextStyle) : TextOf(b, DimOf(b, (string)p["dimStyle"]!).TextStyle),
            DrawingJson.Default.TextStyle, p, TextOverrides);

    public static DimStyle ResolveDim(StyleBook b, JsonObject p)
    {
        // Reads p["dimStyle"] as a string; a missing key gives a null id, which falls through
        // DimOf to the standard style.
        var s = Overridden(DimOf(b, (string)p["dimStyle"]!),
            DrawingJson.Default.DimStyle, p, DimOverrides);
        // "project" and the deferring choices resolve here against the book, so callers only ever
        // see concrete values.
        if (s.Unit == "project") s = s with { Unit = b.Units };
        if (s.Zeros is not ("keep" or "suppress")) s = s with {
            Zeros = b.SuppressZeros ? "suppress" : "keep" };
        if (s.AutoText is not ("on" or "off")) s = s with { AutoText = b.DimAutoText ? "on" : "off" };
        // A null or negative leader, including one that came through an override, takes the book's
        // default.
        if (s.TextLeader is not { } tl || tl < 0) s = s with { TextLeader = b.DimTextLeader };
        if (s.ExtSuppress is not ("first" or "second" or "both")) s = s with { ExtSuppress = null };
        if (s.ExtFixed is not > 0) s = s with { ExtFixed = null };  // off — never an invalid number
        return s;
    }

    public static AxisStyle ResolveAxis(StyleBook b, JsonObject p)
    {
        var s = Overridden(AxisOf(b, (string)p["axisStyle"]!),
            DrawingJson.Default.AxisStyle, p, AxisOverrides);
        // Checked after the generic overrides, so o.lineColor wins over o.color.
        return p["o.lineColor"] is JsonValue c && c.TryGetValue(out string? hex)
            ? s with { Color = hex } : s;
    }

    // The precision a unit shows when a style leaves it unset (-1).
    public static int UsualPrecision(string unit) => unit switch
    {
        "mm" => 0,
        "cm" => 1,
        _ => 2,   // m, ft-in, in
    };

    public static string FormatDimension(double metres, string unit, int precision,
        bool suppressZeros = false)
    {
        // The -1 sentinel resolves to the unit's usual precision.
        if (precision < 0) precision = UsualPrecision(unit);
        if (unit is "ft-in" or "in") return FormatImperial(metres, unit == "ft-in", precision);
        double scale = unit == "mm" ? 1000 : unit == "cm" ? 100 : 1;
        // Decimals are limited to 0..6, whatever the precision.
        string text = (metres * scale).ToString("F" + Math.Clamp(precision, 0, 6),
            CultureInfo.InvariantCulture);
        return suppressZeros ? TrimZeros(text) : text;
    }

    // The zeros rule: drops trailing zeros and a bare point, and never trims
    // a number down to its sign, a negative zero or nothing.
    public static string TrimZeros(string text)
    { if (!text.Contains('.')) return text;
    // "1.500" gives "1.5", and "2.000" gives "2"; text without a point is left as it is.
    string s = text.TrimEnd('0').TrimEnd('.');
    // Guards cases like "-0.000", which would otherwise trim to "-0".
    return s is "" or "-" or "-0" ? "0" : s; }

    // Feet-inches or inches, to a binary fraction of an inch (precision 0 → quarters).
    public static string FormatImperial(double metres, bool feet, int precision)
    {
        // Steps per inch are 2^(precision+2), capped at 64: precision 0 gives quarters, 1 eighths,
        // 2 sixteenths; a negative precision clamps to whole inches.
        int steps = 1 << Math.Clamp(precision + 2, 0, 6);
        // Rounds on the magnitude so the sign is applied once at the end; 1 m at precision 0 is
        // 39.37 in × 4 = 157.48, which rounds to 157 quarters.
        long total = (long)Math.Round(Math.Abs(metres) / 0.0254 * steps);
        long inches = total / steps;
        // The remainder in steps; 157 quarters gives 39 inches and 1/4.
        long num = total % steps;
        int den = steps;
        // Reads num and den when it is called, so the calls after the reduction loop see the
        // reduced fraction.
        string Inches(long inch) =>
            inch == 0 && num > 0 ? $"{num}/{den}\""
            : num > 0 ? $"{inch} {num}/{den}\""
            : $"{inch}\"";
        // Reduces the fraction by halving: 8/16 becomes 1/2. It stops at an odd numerator or at
        // zero.
        while (num > 0 && num % 2 == 0)
        {
            num /= 2;
            den /= 2;
        }
        // The sign comes from the input, so a value that rounds to 0" can still print as "-0\"".
        string sign = metres < 0 ? "-" : "";
        if (!feet) return sign + Inches(inches);
        long ft = inches / 12;
        // Below one foot the feet part is left out; 39 inches prints 3'-3" and 11 inches prints
        // 11".
        return ft > 0 ? $"{sign}{ft}'-{Inches(inches % 12)}" : sign + Inches(inches);
    }

    public static int? LevelDecimalsOf(JsonNode? v)
        => Json.Number(v) is { } d && double.IsFinite(d) && Math.Abs(d - Math.Round(d)) < 1e-9
            && d is >= 0 and <= MaxLevelDecimals ? (int)Math.Round(d) : null;

    // The zero rule's effective reading for levels: "keep"/"suppress" decide,
    // anything else defers to the project's suppressZeros.
    public static bool SuppressesLevelZeros(StyleBook b) => b.LevelZeros switch
    {
        "keep" => false,
        "suppress" => true,
        _ => b.SuppressZeros,
    };

    public static string FormatLevel(double z) => FormatLevel(z, DefaultLevelDecimals, false);

    // Signed reading: "+" for above, "−" (true minus) for below, and "±" (or
    // "+" when asked) when the value rounds to zero — never a false sign on
    // the datum level.
    public static string FormatLevel(double z, int decimals, bool suppressZeros, bool plusAtZero = false)
    {
        decimals = Math.Clamp(decimals, 0, MaxLevelDecimals);
        // Formats the magnitude; the sign is prefixed afterwards, so "−" stays the true minus and
        // not a hyphen.
        string text = Math.Abs(z).ToString("F" + decimals, CultureInfo.InvariantCulture);
        if (suppressZeros) text = TrimZeros(text);
        // The sign comes from the rounded text, not from z: -0.004 at 2 decimals prints "±0.00"
        // and not "−0.00".
        return (text.All(c => c is '.' or '0') ? plusAtZero ? "+" : "±" : z > 0 ? "+" : "−") + text;
    }

    // A level in the standard's own units, decimals and zero rule.
    public static string FormatLevel(double z, StyleBook b, bool plusAtZero = false)
        => IsImperial(b.Units)
            ? FormatLevel(z, b.Units)
            : FormatLevel(z, b.LevelDecimals, SuppressesLevelZeros(b), plusAtZero);

    public static bool IsImperial(string? unit) => unit is "ft-in" or "in";

    // The imperial form of a level: feet-inches is canonical; "in" reads as inches.
    public static string FormatLevel(double z, string units)
    {
        // A metric unit falls back to the fixed two-decimal form and ignores the book's decimals
        // and zero rule.
        if (!IsImperial(units)) return FormatLevel(z);
        string text = FormatImperial(Math.Abs(z), units == "ft-in", 2);
        // A zero reading gets "±"; any other value is signed from z, and the text is built from
        // |z|.
        return text is "0\"" ? "±0\"" : (z > 0 ? "+" : "−") + text;
    }

    // ── The cross's angle ────────────────────────────────────────────────────
    // Folds an angle into [-90, 90) so that text along it never reads upside down.
    public static double ReadableDeg(double deg)
    {
        // Wraps any angle into [-180, 180), negatives included: 450 gives ((90 + 540) % 360) - 180
        // = 90.
        double r = (deg % 360 + 540) % 360 - 180;
        // The 1e-6 tolerance sends values a hair under 90 to -90, so near-vertical text flips the
        // same way every time; 90 becomes -90.
        if (r >= 90 - 1e-6) r -= 180; else if (r < -90 - 1e-6) r += 180;
        return r + 0;   // normalize -0 so formatted readouts never print "-0"
    }

    // ── The one line-type resolver ───────────────────────────────────────────
    // The standards file's user types first, then the built-ins.
    public static double[]? DashOf(StyleBook? b, string? lineType)
        => Dashes.Of(lineType, b?.LineTypes);

    // Built-ins only — for strokes that have no book.
    public static double[]? DashOf(string lineType) => Dashes.Of(lineType);

    // Is a drawn line on? The layer's own switch, then its group's switch,
    // then the view's and the viewport's hidden layers (an unset list hides nothing).
    public static bool LayerShows(DraftLayer layer, IEnumerable<LayerGroup> groups,
        IEnumerable<string>? viewHides = null, IEnumerable<string>? viewportHides = null)
    {
        if (!layer.Visible) return false;
        // A layer whose group id is unknown is treated as visible.
        if (layer.Group is { } gv && groups.FirstOrDefault(g => g.Id == gv) is { } ge && !ge.Visible)
            return false;
        // Layers are matched by id, not by name; a null hide list hides nothing.
        return viewHides?.Contains(layer.Id) != true
            && (viewportHides is null || !viewportHides.Contains(layer.Id));
    }
}
