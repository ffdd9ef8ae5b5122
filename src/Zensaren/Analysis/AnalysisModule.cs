/*
 * Registers the analysis queries, the options command, two table services and commands that add or
 * edit load cases, add point, line and area loads, and set bar end releases. Case commands keep
 * case codes unique regardless of case and share their optional fields through CaseFields. Load
 * commands share AddLoad, which resolves the case and storey, checks the value and direction, and
 * then lets a kind-specific callback store the geometry. Loads reads placed loads back as the
 * actions the solver maps, so a load can only name a case that already exists.
 */
using System.Text.Json.Nodes;
using Zensaren.Analysis.Solver;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Analysis;

/// <summary>
/// The analysis module: the load cases and the loads, the bars' end releases, the analysis
/// options, the table targets of loads and cases, and the queries that run the analysis and read
/// its results.
/// </summary>
public sealed class AnalysisModule : IZensarenModule
{
    public string Id => "analysis";
    public string Name => "Structural analysis";

    /// <summary>The loads the user placed, as the actions the analysis maps.</summary>
    public static IEnumerable<LoadAction> Loads(IModelView m)
    {
        // Each placed load becomes one action: its kind's "line" is mapped to "curve" and any
        // other non-point kind to "planar", and the force is the direction's vector times the
        // value, for example down with 5 gives 5 along the downward vector. A missing case id
        // becomes "".
        foreach (var (kind, cls) in UserLoads.Classes)
            foreach (var e in m.OfClass(cls))
            {
                var force = UserLoads.Along(e.Str("direction") ?? "down") * e.Num("value");
                yield return new LoadAction(e.Id, e.Str("caseId") ?? "", kind switch { "point" => "point", "line" => "curve", _ => "planar" },
                    UserLoads.Points(m, e), force);
            }
    }

    /// <summary>The actions of a report's cases.</summary>
    public static IEnumerable<LoadAction> Actions(IModelView m, LoadsReport rep) => rep.Actions;

    public void Register(IModuleRegistry r)
    {
        r.Query("analysis.run", (q, _) => AnalysisRun.Of(q).RunJson());
        r.Query("analysis.results", AnalysisRun.Results);
        r.Query("analysis.diagram", AnalysisRun.Diagram);
        r.Query("analysis.contours", AnalysisRun.Contours);
        // The settings are written first and then read back, so the reply shows what was actually
        // stored.
        r.Command("analysis.options", "Analysis options", (ctx, a) =>
        {
            AnalysisSettings.Write(ctx, a);
            return AnalysisSettings.Of(ctx.Model).ToJson();
        });
        r.Service(AnalysisTables.Loads);
        r.Service(AnalysisTables.Cases);

        r.Command("analysis.addCase", "Load case", (ctx, a) =>
        {
            // A blank or missing code is rejected. Because the duplicate check ignores case, "G1"
            // clashes with an existing "g1".
            var code = ((string?)a["code"])?.Trim() is { Length: > 0 } c ? c : throw new CommandException("A load case needs its code.");
            if (LoadCases.All(ctx.Model).Any(x => string.Equals(x.Code, code, StringComparison.OrdinalIgnoreCase)))
                throw new CommandException($"The project has a load case „{code}” already.");
            // A new case starts as VARIABLE_Q, and CaseFields may overwrite that. Its name falls
            // back to the code when none is given.
            var attrs = new JsonObject { ["code"] = code, ["actionType"] = "VARIABLE_Q" };
            CaseFields(a, attrs);
            var e = new Entity(ctx.NewId(), LoadCases.Class, ((string?)a["name"])?.Trim() is { Length: > 0 } n ? n : code, attrs, LoadCases.Predefined);
            ctx.Add(e);
            return new JsonObject { ["id"] = e.Id };
        });
        r.Command("analysis.updateCase", "Load case", (ctx, a) =>
        {
            var e = CaseOf(ctx.Model, (string?)a["id"]);
            // Edits go to a copy of the attributes, and the entity is replaced as a whole. A blank
            // code leaves the stored one unchanged.
            var attrs = e.CloneAttrs();
            if (((string?)a["code"])?.Trim() is { Length: > 0 } code)
            {
                // The case itself is excluded, so resending its own code passes.
                if (LoadCases.All(ctx.Model).Any(x => x.Id != e.Id && string.Equals(x.Code, code, StringComparison.OrdinalIgnoreCase)))
                    throw new CommandException($"The project has a load case „{code}” already.");
                attrs["code"] = code;
            }
            CaseFields(a, attrs);
            ctx.Replace(e.With(((string?)a["name"])?.Trim() is { Length: > 0 } n ? n : null, attrs));
            return new JsonObject { ["id"] = e.Id };
        });
        r.Command("analysis.addPointLoad", "Point load", (ctx, a) =>
            AddLoad(ctx, a, "point", attrs => attrs["at"] = Pair(Args.PointOf(a["at"]))));
        r.Command("analysis.addLineLoad", "Line load", (ctx, a) => AddLoad(ctx, a, "line", attrs =>
        {
            var (p, q) = (Args.PointOf(a["a"]), Args.PointOf(a["b"]));
            // Ends less than a millimetre apart are rejected.
            if ((q - p).Length < 1e-3) throw new CommandException("A line load needs two ends apart.");
            attrs["a"] = Pair(p);
            attrs["b"] = Pair(q);
        }));
        r.Command("analysis.addAreaLoad", "Area load", (ctx, a) => AddLoad(ctx, a, "area", attrs =>
        {
            var pts = a["points"] is JsonArray ps ? ps.Select(Args.PointOf).ToList() : throw new CommandException("An area load's outline is its points: [[x, y], …].");
            // Three collinear points have a signed area of 0 and are rejected, just as fewer than
            // three points are.
            if (pts.Count < 3 || Math.Abs(Polygon2.SignedArea(pts)) < 1e-6) throw new CommandException("An area load's outline needs three points at least, around an area.");
            attrs["points"] = new JsonArray([.. pts.Select(p => Pair(p))]);
        }));
        r.Command("analysis.setReleases", "End releases", (ctx, a) =>
        {
            // A missing id is looked up as "". Only beams and columns take releases.
            var e = ctx.Model.Get((string?)a["id"] ?? "") is { Class: "IfcBeam" or "IfcColumn" } m ? m
                : throw new CommandException("End releases are a beam's or a column's.");
            var attrs = e.CloneAttrs();
            var own = attrs[FrameReleases.Key] as JsonObject ?? [];
            foreach (var end in new[] { "i", "j" })
            {
                // An absent end is left as it is, and an explicit null clears it. Any other value
                // must parse through FrameReleases.Read and is stored as a deep clone.
                if (!a.ContainsKey(end)) continue;
                if (a[end] is null) { own.Remove(end); continue; }
                if (FrameReleases.Read(a[end]) is null)
                    throw new CommandException($"The end {end} is „pinned”, „fixed” or six flags (ux, uy, uz, rx, ry, rz in the bar's axes).");
                own[end] = a[end]!.DeepClone();
            }
            // The key is dropped and put back only if an end remains, so an empty releases object
            // is never stored.
            attrs.Remove(FrameReleases.Key);
            if (own.Count > 0) attrs[FrameReleases.Key] = own;
            // Only a JSON boolean counts: true sets the axial flag, false removes it, and any
            // other value is ignored.
            if (a["axial"] is JsonValue ax && ax.TryGetValue(out bool axial))
            {
                if (axial) attrs[FrameReleases.AxialKey] = true;
                else attrs.Remove(FrameReleases.AxialKey);
            }
            ctx.Replace(e.With(attrs: attrs));
            return new JsonObject { ["id"] = e.Id };
        });
    }

    private static JsonArray Pair(Vec2 p) => new(p.X, p.Y);

    /// <summary>
    /// An id is accepted only if it names an IfcStructuralLoadGroup whose predefined type is
    /// LOAD_CASE.
    /// </summary>
    private static Entity CaseOf(IModelView m, string? id) =>
        id is not null && m.Get(id) is { Class: LoadCases.Class, PredefinedType: LoadCases.Predefined } e ? e
            : throw new CommandException("There is no such load case.");

    /// <summary>A case's fields from a request: its action and source by IFC's words, its category, its group of alternatives, its roof's Cpe and its own ψ.</summary>
    private static void CaseFields(JsonObject a, JsonObject attrs)
    {
        // An absent action type or source keeps the stored value, and an unknown one is rejected.
        if ((string?)a["actionType"] is { } type)
            attrs["actionType"] = LoadCases.ActionTypes.Contains(type) ? type : throw new CommandException($"The action is one of {string.Join(", ", LoadCases.ActionTypes)}.");
        if ((string?)a["actionSource"] is { } source)
            attrs["actionSource"] = LoadCases.ActionSources.Contains(source) ? source : throw new CommandException($"The source is one of {string.Join(", ", LoadCases.ActionSources)}.");
        foreach (var key in new[] { "category", "exclusive", "roofCpe" })
            if (a.ContainsKey(key))
            {
                // A present key with a blank or null value removes the field. Otherwise the
                // trimmed text is stored.
                if (((string?)a[key])?.Trim() is { Length: > 0 } v) attrs[key] = v;
                else attrs.Remove(key);
            }
        if (a["psi"] is JsonObject psi)
        {
            // All three factors must be numbers from 0 to 1. A missing one fails too, because null
            // matches no range.
            if (new[] { "psi0", "psi1", "psi2" }.Any(k => Json.Number(psi[k]) is not (>= 0 and <= 1)))
                throw new CommandException("ψ0, ψ1 and ψ2 are each from 0 to 1.");
            attrs["psi"] = psi.DeepClone();
        }
    }

    /// <summary>A load on a storey in its case: the case by its id, or by the code or name of one made earlier (in the same import).</summary>
    private static JsonNode AddLoad(ICommandContext ctx, JsonObject a, string kind, Action<JsonObject> place)
    {
        var m = ctx.Model;
        // caseId takes precedence over caseName. A name is matched first against codes, then
        // against names, ignoring case, and the first case in model order wins.
        var caseId = (string?)a["caseId"] is { } id ? CaseOf(m, id).Id
            : (string?)a["caseName"] is { } name
                ? (LoadCases.All(m).FirstOrDefault(c => string.Equals(c.Code, name, StringComparison.OrdinalIgnoreCase))
                   ?? LoadCases.All(m).FirstOrDefault(c => string.Equals(c.Name, name, StringComparison.OrdinalIgnoreCase)))?.Id
                  ?? throw new CommandException($"There is no load case „{name}”.")
                : throw new CommandException("Say the load case: caseId, or caseName.");
        var storey = Spatial.Require(m, (string?)a["storeyId"], Spatial.Storey);
        var value = Json.Number(a["value"]) ?? throw new CommandException("A load's value is a number.");
        UserLoads.CheckValue(value);
        var direction = (string?)a["direction"] ?? "down";
        if (!UserLoads.Directions.Contains(direction)) throw new CommandException($"The direction is one of {string.Join(", ", UserLoads.Directions)}.");
        var attrs = new JsonObject { ["caseId"] = caseId, ["storeyId"] = storey.Id, ["value"] = value, ["direction"] = direction };
        // z is stored only when it is a number.
        if (Json.Number(a["z"]) is { } z) attrs["z"] = z;
        // The kind's callback runs after the shared checks and before ctx.Add, so if its geometry
        // is rejected, no entity is added.
        place(attrs);
        var label = kind switch { "point" => "Point load", "line" => "Line load", _ => "Area load" };
        // The invariant culture keeps the label as "2.5" rather than "2,5" under a comma-decimal
        // locale.
        var e = new Entity(ctx.NewId(), UserLoads.Classes[kind], $"{label} {value.ToString(System.Globalization.CultureInfo.InvariantCulture)} {UserLoads.Unit(kind)}", attrs);
        ctx.Add(e);
        return new JsonObject { ["id"] = e.Id };
    }
}
