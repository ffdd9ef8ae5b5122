/*
 * Turns rows of user tables into commands for two import targets, load cases and structural loads.
 * Each target pairs its columns with a step function that reads one TableRow, resolves words
 * through alias dictionaries, checks units, storeys and cases against the model, and returns
 * TableStep commands with JSON arguments and a readable summary. CaseSteps updates a case it finds
 * by code or name and otherwise adds one. LoadSteps may also queue an analysis.addCase step ahead
 * of its load, remembering in the row's Shared dictionary which missing cases it has already
 * queued.
 */
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Analysis;

/// <summary>
/// The user's lists as rows: the loads by their coordinates, each in its load case and storey; the load cases by
/// their code. The load cases are the project's own vocabulary: a case the project lacks is made here, its action
/// as the row names it (variable by default).
/// </summary>
public static class AnalysisTables
{
    /// <summary>
    /// Ids under which the two targets below are registered.
    /// </summary>
    public const string LoadsId = "analysis.loads";
    public const string CasesId = "analysis.cases";

    /// <summary>The loads' kinds a row says, by their names.</summary>
    private static readonly Dictionary<string, string[]> KindWords = new()
    {
        ["area"] = ["area", "areal", "planar", "surface", "surfacique", "suprafata", "arie", "flache", "flachenlast", "plane", "slab", "a"],
        ["line"] = ["line", "linear", "curve", "liniara", "linie", "linienlast", "lineique", "linea", "l"],
        ["point"] = ["point", "punct", "punctuala", "concentrata", "punktlast", "ponctuelle", "punto", "nodal", "p", "f"],
    };

    /// <summary>
    /// Maps each action type to its aliases; the same keys are what Describe reads back and what
    /// CaseSteps and LoadSteps send as actionType.
    /// </summary>
    private static readonly Dictionary<string, string[]> ActionWords = new()
    {
        ["PERMANENT_G"] = ["permanent", "permanenta", "permanente", "standig", "dead", "g", "permanentg"],
        ["VARIABLE_Q"] = ["variable", "variabila", "veranderlich", "live", "q", "variableq", "imposed"],
        ["EXTRAORDINARY_A"] = ["extraordinary", "exceptionala", "accidental", "accidentala", "aussergewohnlich", "a", "seismic", "seism"],
    };

    /// <summary>The case's source a row may give, by its names.</summary>
    private static readonly Dictionary<string, string[]> SourceWords = new()
    {
        ["DEAD_LOAD_G"] = ["dead", "deadload", "selfweight", "greutateproprie", "eigengewicht"],
        ["COMPLETION_G1"] = ["completion", "finishes", "finisaje", "ausbau"],
        ["LIVE_LOAD_Q"] = ["live", "liveload", "imposed", "utila", "nutzlast", "exploatare"],
        ["SNOW_S"] = ["snow", "zapada", "schnee", "neige"],
        ["WIND_W"] = ["wind", "vant", "vent"],
        ["EARTHQUAKE_E"] = ["earthquake", "seismic", "seism", "erdbeben", "seisme"],
        ["USERDEFINED"] = ["user", "userdefined", "other", "altele"],
    };

    /// <summary>
    /// Returns the first key whose normalised name or alias list matches the normalised text, or
    /// null. Aliases are compared as written, so an alias only matches when it is already in the
    /// form TableImport.Norm produces.
    /// </summary>
    private static string Word(Dictionary<string, string[]> words, string text)
    {
        // A missing cell gives null, so callers can tell "not given" from "not recognised", which
        // they turn into an error with ??.
        if (text == null) return null;
        var n = TableImport.Norm(text);
        foreach (var (key, aliases) in words)
            if (TableImport.Norm(key) == n || aliases.Contains(n)) return key;
        return null;
    }

    // ---------------- the load cases ----------------

    private static LoadCase CaseNamed(IModelView m, string name) =>
        LoadCases.All(m).FirstOrDefault(c => string.Equals(c.Code, name, StringComparison.OrdinalIgnoreCase))
        ?? LoadCases.All(m).FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Reads one case row: the name is required, while action and source are optional but must
    /// resolve when given. A case the project has is updated by id; otherwise a new case is added.
    /// </summary>
    private static IReadOnlyList<TableStep> CaseSteps(IQueryContext q, TableRow row)
    {
        var code = row.Need("name", "The load case");
        var action = row.Text("action") is { } at
            ? Word(ActionWords, at) ?? throw new CommandException($"„{at}” is not permanent, variable or extraordinary.")
            : null;
        var source = row.Text("source") is { } s
            ? Word(SourceWords, s) ?? throw new CommandException($"„{s}” is not a source ({string.Join(", ", LoadCases.ActionSources)}).")
            : null;
        var args = new JsonObject();
        if (action != null) args["actionType"] = action;
        if (source != null) args["actionSource"] = source;
        if (row.Text("category") is { } c) args["category"] = c;

        if (CaseNamed(q.Model, code) is { } existing)
        {
            args["id"] = existing.Id;
            if (row.Text("title") is { } t) args["name"] = t;
            // Only the id was added, so the row gives no title, action, source or category; e.g. a
            // bare "G" row when G exists is refused rather than sent as an empty update.
            if (args.Count == 1) throw new CommandException($"„{code}” is the project's already, and the row changes nothing.");
            return [new TableStep("analysis.updateCase", args, $"Load case {existing.Code}: changed")];
        }

        args["code"] = code;
        args["name"] = row.Text("title") ?? code;
        // A new case without an action is variable, matching the default in Describe and in
        // LoadSteps.
        if (!args.ContainsKey("actionType")) args["actionType"] = "VARIABLE_Q";
        return [new TableStep("analysis.addCase", args, $"Load case {code}: new, {Describe((string)args["actionType"])}")];
    }

    /// <summary>
    /// Anything other than the two named actions, VARIABLE_Q included, reads as "variable".
    /// </summary>
    private static string Describe(string action) => action switch
    {
        "PERMANENT_G" => "permanent",
        "EXTRAORDINARY_A" => "extraordinary",
        _ => "variable",
    };

    // ---------------- the loads ----------------

    private static IReadOnlyList<TableStep> LoadSteps(IQueryContext q, TableRow row)
    {
        var m = q.Model;
        // An explicit kind wins; otherwise the columns decide in order: points means area, x1 or
        // x2 means line, x means point. A row with both x1 and x is therefore a line load.
        var kind = row.Text("kind") is { } k
            ? Word(KindWords, k) ?? throw new CommandException($"„{k}” is not area, line or point.")
            : row.Has("points") ? "area"
            : row.Has("x1") || row.Has("x2") ? "line"
            : row.Has("x") ? "point"
            : throw new CommandException("Where is the load? Give x and y, x1 y1 x2 y2, or the outline's points.");
        // The unit group a value's unit must belong to, derived from the kind.
        var group = kind switch { "area" => "areaLoad", "line" => "lineLoad", _ => "force" };

        // its value, in the unit the row gives (or by the column's heading)
        var given = row.Need("value", "The value");
        // Split gives the number and any unit written with it in the cell; no match means the cell
        // is not a number.
        if (TableUnits.Split(given) is not (var value, var unit))
            throw new CommandException($"„{given}” is not a number.");
        // Unit precedence: the one in the value cell, then the unit column, then the unit of the
        // value column's heading.
        unit ??= row.Text("unit") ?? row.Unit("value");
        var factor = 1.0;
        // With no unit anywhere the factor stays 1 and the number is taken as already in base
        // units.
        if (unit != null)
        {
            if (TableUnits.Find(unit) is not { } u)
                throw new CommandException($"„{unit}” is not a unit of loads.");
            // The unit must fit the kind: kN/m on a point load, for instance, is refused with the
            // expected group named.
            if (u.Group != group)
                throw new CommandException($"„{unit}” is not a unit of {(group == "force" ? "force" : group == "lineLoad" ? "load per metre" : "load per square metre")} ({kind} load).");
            // Converts the number into the group's base unit before it is flipped, checked and
            // rounded.
            factor = u.Def.Factor;
        }
        var v = value * factor;

        // its direction; a negative value is flipped the other way round
        var directionText = row.Text("direction");
        var dir = directionText == null
            ? "down"
            // The exact word first: the folded one drops the sign, so "-x" would read as "+x".
            : UserLoads.Directions.FirstOrDefault(d => d == directionText.Trim().ToLowerInvariant())
              ?? UserLoads.Directions.FirstOrDefault(d => TableImport.Norm(d) == TableImport.Norm(directionText))
              ?? (TableImport.Norm(directionText) is "jos" or "unten" or "bas" or "gravity" or "z" ? "down"
                  : TableImport.Norm(directionText) is "sus" or "oben" or "haut" ? "up"
                  : throw new CommandException($"„{directionText}” is not a direction ({string.Join(", ", UserLoads.Directions)})."));
        // A negative value becomes positive with the opposite direction: -5 down gives 5 up, and
        // -5 -y gives 5 +y through the default arm.
        if (v < 0)
        {
            v = -v;
            dir = dir switch { "down" => "up", "up" => "down", "+x" => "-x", "-x" => "+x", "+y" => "-y", _ => "+y" };
        }
        // Checked after the flip, so CheckValue only sees values of zero or more.
        UserLoads.CheckValue(v);

        // its storey — its place
        var storeyName = row.Need("storey", "The storey");
        // A storey matches by exact id or by name ignoring case; the first match in
        // Spatial.Storeys order is used.
        var storey = Spatial.Storeys(m).FirstOrDefault(s => s.Id == storeyName || string.Equals(s.Name, storeyName, StringComparison.OrdinalIgnoreCase))
                     ?? throw new CommandException($"The project has no storey „{storeyName}”.");
        // Rounding to nine decimals keeps unit conversion noise out of the stored value.
        var args = new JsonObject { ["storeyId"] = storey.Id, ["value"] = Math.Round(v, 9), ["direction"] = dir };
        // The height above the storey is optional and read as a length.
        if (row.Num("z", "length") is { } z) args["z"] = z;

        var steps = new List<TableStep>();
        // A case the project has is referenced by id; an unknown one is referenced by name and may
        // have to be added first.
        if (row.Text("case") is { } caseKey)
        {
            if (CaseNamed(m, caseKey) is { } existing)
            {
                args["caseId"] = existing.Id;
            }
            else
            {
                args["caseName"] = caseKey;
                // The set of queued case names lives in row.Shared under "cases", created on first
                // use and compared ignoring case.
                if (!row.Shared.TryGetValue("cases", out var seen))
                    row.Shared["cases"] = seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var made = (HashSet<string>)seen;
                // Only the row that first adds the name queues the addCase step, placed before its
                // own load step so the case exists when the load needs it.
                if (made.Add(caseKey))
                {
                    // caseType counts only on that first row; a caseType on later rows naming the
                    // same case is ignored.
                    var caseAction = row.Text("caseType") is { } ct ? Word(ActionWords, ct) ?? throw new CommandException($"„{ct}” is not permanent, variable or extraordinary.") : "VARIABLE_Q";
                    steps.Add(new TableStep("analysis.addCase",
                        new JsonObject { ["code"] = caseKey, ["name"] = caseKey, ["actionType"] = caseAction },
                        $"Load case {caseKey}: new, {Describe(caseAction)}"));
                }
            }
        }

        var unitWord = UserLoads.Unit(kind);
        // The summary shows the converted value with at most three decimals in invariant culture,
        // e.g. 1.2.
        var shown = v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);
        switch (kind)
        {
            case "point":
                // The point goes as [x, y]; a missing x or y throws through X.
                args["at"] = new JsonArray(
                    X("x", "x"), X("y", "y"));
                steps.Add(new("analysis.addPointLoad", args, $"Point load {shown} {unitWord} {dir} at ({F(X("x", "x"))}, {F(X("y", "y"))}) on {storey.Name}"));
                break;
            case "line":
                // Start and end points go as a and b, each read with its own column unit.
                args["a"] = new JsonArray(X("x1", "x1"), X("y1", "y1"));
                args["b"] = new JsonArray(X("x2", "x2"), X("y2", "y2"));
                steps.Add(new("analysis.addLineLoad", args, $"Line load {shown} {unitWord} {dir} from ({F(X("x1", "x1"))}, {F(X("y1", "y1"))}) to ({F(X("x2", "x2"))}, {F(X("y2", "y2"))}) on {storey.Name}"));
                break;
            default:
                // Outline coordinates use the length factor of the points column heading's unit.
                var pts = Points(row.Need("points", "The outline's points"), TableUnits.Factor("length", row.Unit("points")));
                // Fewer than three corners cannot enclose an area.
                if (pts.Count < 3) throw new CommandException("An area load's outline needs three points at least.");
                args["points"] = new JsonArray(pts.Select(p => (JsonNode)new JsonArray(p.X, p.Y)).ToArray());
                // The summary uses the absolute signed area, so clockwise and anticlockwise
                // outlines read the same.
                steps.Add(new("analysis.addAreaLoad", args, $"Area load {shown} {unitWord} {dir}, {pts.Count} corners, {F(Math.Abs(Polygon2.SignedArea(pts)))} m², on {storey.Name}"));
                break;
        }
        return steps;

        // Reads a required length from the row, naming the column in the error when it is empty.
        double X(string key, string label)
        {
            return row.Num(key, "length") ?? throw new CommandException($"{label} is empty.");
        }
    }

    /// <summary>
    /// Rounds to three decimals and prints without trailing zeros in invariant culture, e.g. 2.5 or
    /// 6.
    /// </summary>
    private static string F(double v) => Math.Round(v, 3).ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>An area's outline the way a row says it — <paramref name="factor"/> to metres.</summary>
    public static List<Vec2> Points(string text, double factor)
    {
        // Parentheses are dropped and points split on ';' or '|', so "(0 0); (6 0)" and "0 0 | 6
        // 0" both give two points. Each coordinate is multiplied by factor.
        var points = new List<Vec2>();
        foreach (var token in text.Replace("(", "").Replace(")", "")
                                  .Split([';', '|'], StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = token.Trim().Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
            // When whitespace does not give exactly two parts, the point is split on commas
            // instead, so "6,4" reads as x 6 and y 4.
            if (parts.Length != 2) parts = token.Trim().Split(',', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length != 2 || TableUnits.Parse(parts[0]) is not { } x || TableUnits.Parse(parts[1]) is not { } y)
                throw new CommandException($"„{token.Trim()}” is not a point (x y).");
            points.Add(new Vec2(x * factor, y * factor));
        }
        return points;
    }

    // ---------------- the targets ----------------

    public static readonly TableTarget Loads = new(
        LoadsId, "Structural loads", "analysis",
        [
            new("kind", "Kind", "text", false, ["Type", "Tip", "Fel", "Typ", "Art", "Load type", "Tipul"],
                Description: "area, line or point (any language); none: read from the coordinates given"),
            new("case", "Load case", "text", false, ["Case", "Caz", "Ipoteza", "Ipoteză", "Lastfall", "Cas", "LC", "Load case code"]),
            new("storey", "Storey", "text", false, ["Level", "Nivel", "Etaj", "Geschoss", "Niveau", "Floor", "Storey name"]),
            new("x", "x", "length"), new("y", "y", "length"),
            new("x1", "x1", "length", Aliases: ["xa", "xstart"]), new("y1", "y1", "length", Aliases: ["ya", "ystart"]),
            new("x2", "x2", "length", Aliases: ["xb", "xend"]), new("y2", "y2", "length", Aliases: ["yb", "yend"]),
            new("points", "Outline points", "length", Aliases: ["Points", "Puncte", "Outline", "Contur", "Polygon", "Punkte", "Coordinates", "Coordonate"], Description: "x y; x y; … (an area load's outline)"),
            new("value", "Value", "load", true, ["Load", "Value", "Valoare", "Wert", "Valeur", "q", "p", "F", "Magnitude", "Intensity", "Intensitate", "Incarcare", "Încărcare"]),
            new("unit", "Unit", "text", false, ["Unit", "UM", "U.M.", "Unitate", "Einheit", "Unité", "Units"], Description: "kN, kN/m, kN/m², daN/m², kPa, psf… on the row"),
            new("direction", "Direction", "text", false, ["Dir", "Directie", "Direcție", "Richtung", "Sens"], Description: string.Join(", ", UserLoads.Directions)),
            new("z", "Height above the storey", "length", false, ["z", "Height", "Inaltime", "Înălțime", "Höhe", "Hauteur", "dz"]),
            new("caseType", "Case action", "text", false, ["Action", "Actiune", "Acțiune", "Einwirkung"], Description: "permanent, variable or extraordinary, for a case the project lacks"),
        ],
        LoadSteps, false,
        "Point, line and area loads by their coordinates, each in its load case and storey; a case the project lacks is made.",
        [
            ["point", "Q-A", "Ground floor", "2.5", "3", "", "", "", "", "", "12", "kN", "down", "", ""],
            ["line", "G", "Ground floor", "", "", "0", "0", "6", "0", "", "4.5", "kN/m", "down", "", ""],
            ["area", "S", "Ground floor", "", "", "", "", "", "", "0 0; 6 0; 6 4; 0 4", "1,2", "kN/m²", "down", "", "variable"],
        ]);

    /// <summary>
    /// Only the case's name is required; the sample rows show one permanent case and two variable
    /// ones, with housing category A on the imposed case.
    /// </summary>
    public static readonly TableTarget Cases = new(
        CasesId, "Load cases", "analysis",
        [
            new("name", "Load case", "text", true, ["Case", "Caz", "Name", "Nume", "Code", "Cod", "Lastfall", "Cas"]),
            new("title", "Description", "text", false, ["Title", "Descriere", "Beschreibung", "Description", "Denumire"]),
            new("action", "Action", "text", false, ["Type", "Tip", "Actiune", "Acțiune", "Einwirkung", "Action type"], Description: "permanent, variable or extraordinary"),
            new("source", "Source", "text", false, ["Sursa", "Sursă", "Quelle", "Origine", "Action source"],
                Description: "dead, completion, live, snow, wind, earthquake, user"),
            new("category", "Category of use", "text", false, ["Category", "Categorie", "Kategorie", "Catégorie"]),
        ],
        CaseSteps, false,
        "Load cases made or changed by their code: action, source and category of use.",
        [
            ["G", "Permanent", "permanent", "dead", ""],
            ["Q-A", "Imposed, housing", "variable", "live", "A"],
            ["S", "Snow", "variable", "snow", ""],
        ]);
}
