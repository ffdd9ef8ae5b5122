using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>A view's drawing: the elements' bodies cut and seen in the view, drawn by the line-work
/// generator, turned into pens by their styles and materials, and for elevations and sections with
/// the surfaces' hatches.</summary>
public static partial class Views
{
    /// <summary>How far a view sees where nothing bounds it.</summary>
    private const double Far = 1e5;

    /// <summary>A drawn view: its kind and scale, how it was drawn, the line-work and the pens.</summary>
    public sealed record Drawn(string Kind, double Scale, ViewSpec Spec, ViewDrawing Generated, List<Pen> Pens);

    /// <summary>The view's drawing as the client receives it.</summary>
    public static JsonNode Drawing(IQueryContext q, Entity view) => ToJson(Render(q, view));

    public static Drawn Render(IQueryContext q, Entity view)
    {
        var m = q.Model;
        var kind = view.Str("kind") ?? "plan";
        if (kind == "3d") throw new CommandException("A 3D view is drawn by the renderer, not as line-work.");
        if (PaperViews.Is(view)) throw new CommandException("A sheet's paper draws the views placed on it, not one of its own.");
        var scale = view.NumOrNull("scale") ?? 100;
        var parts = Bodies(q, view);
        var spec = SpecOf(q, view, parts);
        var specs = kind == "section" ? Laid(view, spec) : [spec];
        var drawn = specs.Select(s => Generator.Draw(parts, s, kind == "plan" ? Symbols(q, view) : null)).ToList();
        var drawing = drawn.Count == 1 ? drawn[0] : new ViewDrawing([.. drawn.SelectMany(d => d.Cuts)], [.. drawn.SelectMany(d => d.Lines)], null, null, null);
        var project = Spatial.Project(m);
        var book = DraftingResources.Book(m);
        var table = LineStyles.ReadTable(project?.Attrs["penTable"]);
        var set = GraphicsSets.Of(m, view);
        var options = new Pens.Options(scale, spec.Hidden,
            LineStyles.For(project?.Attrs["objectStyles"] as JsonObject, set?["categories"] as JsonObject, set?["elements"] as JsonObject, table, scale, book.LineTypes),
            null, DraftingResources.Patterns(m), Table: table, LineTypes: book.LineTypes);
        var pens = Pens.Of(drawing, Materials(q, drawing, kind == "plan" ? "plan" : "section"), options);
        if (kind is "elevation" or "section")
        {
            var pieces = specs.Select((s, k) => new SurfaceHatches.Piece(s, 0, () => new ViewFaces(s.Frame, [.. parts.Select((p, i) => (p.Solid, i))], s.Cut, s.Below), k)).ToList();
            // The surfaces' hatches lie under everything the drawing strokes.
            pens.InsertRange(0, SurfaceHatches.PensOf(m, view, pieces, parts, options, []));
        }
        return new Drawn(kind, scale, spec, drawing, pens);
    }

    /// <summary>The bodies of the elements a view shows: all but those its visibility hides.</summary>
    public static List<DrawPart> Bodies(IQueryContext q, Entity view)
    {
        var vis = VisibilityGraphics.Of(q.Model, view);
        var parts = new List<DrawPart>();
        foreach (var e in q.Model.Entities)
        {
            if (e.Class is Class or "IfcAnnotation" || vis.Hides(e)) continue;
            if (q.Geometry(e.Id) is not { } g) continue;
            // A terrain is a smooth surface: its soft edges between triangles are not lines.
            foreach (var p in g.Parts)
                parts.Add(new DrawPart(p.Solid, e.Id, e.Class, p.Key, p.Material, Smooth: e.Class == "IfcGeographicElement"));
        }
        return parts;
    }

    /// <summary>How a view is drawn: its frame, where it cuts and how deep it sees.</summary>
    private static ViewSpec SpecOf(IQueryContext q, Entity view, IReadOnlyList<DrawPart> parts)
    {
        var m = q.Model;
        var kind = view.Str("kind") ?? "plan";
        var zs = parts.SelectMany(p => p.Solid.Vertices).Select(v => v.Z).DefaultIfEmpty(0).ToList();
        switch (kind)
        {
            case "plan" when SitePlans.Of(view) is not null:
                // A site plan sees the whole model from above, cutting nothing.
                var top = zs.Max() + 1;
                return new ViewSpec(kind, new ViewFrame(new Vec3(0, 0, top), new(1, 0, 0), new(0, 1, 0), new(0, 0, -1)), false, top - zs.Min() + 1);
            case "plan":
                var r = Range(m, view);
                return new ViewSpec(kind, new ViewFrame(new Vec3(0, 0, r.Cut), new(1, 0, 0), new(0, 1, 0), new(0, 0, -1)), true,
                    double.IsFinite(r.Depth) ? r.Cut - r.Depth : Far, double.IsFinite(r.Top) ? Math.Max(0, r.Top - r.Cut) : 0,
                    view.Str("look") == "up", HiddenOn(m, view, kind), BeyondFrom: double.IsFinite(r.Bottom) ? r.Cut - r.Bottom : null);
            case "section":
                var (path, look, depth, _, _) = SectionPaths.Resolve(m, q.Services, view);
                if (path is null) throw new CommandException("The section has no line.");
                var frame = Upright(new Vec3(path[0].X, path[0].Y, 0), new Vec3(look.X, look.Y, 0));
                var across = path.Select(p => frame.Map(new Vec3(p.X, p.Y, 0)).X).ToList();
                return new ViewSpec(kind, frame, true, depth, Hidden: HiddenOn(m, view, kind), Span: (across.Min(), across.Max()));
            case "elevation":
                var d = Look(view)!.Value;
                var front = parts.SelectMany(p => p.Solid.Vertices).Select(v => Vec2.Dot(v.Xy, d)).DefaultIfEmpty(0).Min();
                // An elevation whose marker stands beyond the model's front cuts there.
                var clip = ElevationMarkers.Clip(view, front);
                var at = d * (clip ?? front - 1e-3);
                var seen = Upright(new Vec3(at.X, at.Y, 0), new Vec3(d.X, d.Y, 0));
                var zero = Vec3.Dot(seen.Origin, seen.Right);
                return new ViewSpec(kind, seen, clip is not null, Far, Hidden: HiddenOn(m, view, kind),
                    Span: ElevationMarkers.Extent(view) is var (lo, hi) ? (lo - zero, hi - zero) : null);
            case "plane":
                var plane = RefPlanes.Of(view);
                return new ViewSpec(kind, Upright(plane.Origin, plane.Normal), true, view.NumOrNull("depth") ?? 10, Hidden: HiddenOn(m, view, kind));
            default:
                throw new CommandException("A view is a plan, a section, an elevation, a reference plane or a 3D view.");
        }
    }

    /// <summary>A section drawn a piece of its line at a time: each piece cuts on its own plane, looking
    /// to the same side of its run as the first, within its own reach, laid after the one before it.</summary>
    private static List<ViewSpec> Laid(Entity view, ViewSpec first)
    {
        var (path, _) = SectionPaths.LineOf(view)!.Value;
        var specs = new List<ViewSpec>();
        double x = 0;
        foreach (var piece in SectionPaths.Pieces(path))
        {
            var look = (piece.B - piece.A).Normalized().Perp * (view.Bool("flip") ? -1 : 1);
            var frame = Upright(new Vec3(piece.A.X, piece.A.Y, 0), new Vec3(look.X, look.Y, 0));
            frame = frame with { Origin = frame.Origin - frame.Right * x };
            var end = frame.Map(new Vec3(piece.B.X, piece.B.Y, 0)).X;
            specs.Add(first with { Frame = frame, Span = (Math.Min(x, end), Math.Max(x, end)) });
            x = end;
        }
        return specs;
    }

    /// <summary>A frame looking along <paramref name="dir"/> with up as near to up as it goes.</summary>
    private static ViewFrame Upright(Vec3 origin, Vec3 dir)
    {
        dir = dir.Normalized();
        var up = Math.Abs(dir.Z) > 0.999 ? new Vec3(0, 1, 0) : (Vec3.UnitZ - dir * dir.Z).Normalized();
        return new ViewFrame(origin, Vec3.Cross(dir, up), up, dir);
    }

    /// <summary>Whether a view draws hidden lines: its own choice, else the project's for its kind.</summary>
    private static bool HiddenOn(IModelView m, Entity view, string kind) => view.Str("hiddenLines") switch
    {
        "show" => true,
        "hide" => false,
        _ => (string?)Spatial.Project(m)?.Attrs["viewDefaults"]?["hiddenLines"]?[kind] == "show",
    };

    /// <summary>What the elements drawn as symbols in a plan draw of themselves: their plan lines.</summary>
    private static List<DrawSymbol> Symbols(IQueryContext q, Entity view)
    {
        var vis = VisibilityGraphics.Of(q.Model, view);
        var symbols = new List<DrawSymbol>();
        // A storey's plan draws the symbols of what stands on it or on no storey; a site plan all of them.
        bool On(Entity e) => SitePlans.Of(view) is not null || Spatial.StoreyOf(q.Model, e.Id) is not { } s || s.Id == view.Str("storeyId");
        foreach (var e in q.Model.Entities.Where(e => Generator.SymbolicInPlan.Contains(e.Class) && !vis.Hides(e) && On(e)))
            foreach (var item in q.Geometry(e.Id)?.Plan ?? [])
                if (item.Points.Count >= 2)
                    symbols.Add(new DrawSymbol(null, item.Points, item.Closed,
                        item.Kind switch { "cut" or "heavy" => "cut", "hidden" or "overhead" or "beyond" => item.Kind, _ => "projection" }, e.Id, e.Class));
        return symbols;
    }

    /// <summary>The cuts' fills and hatches: a module's own fill for the element (a studio cut's
    /// paper), else its material's fill and hatch.</summary>
    private static MaterialDrawingResult Materials(IQueryContext q, ViewDrawing d, string look)
    {
        var m = q.Model;
        var cutFills = q.Services.All<ICutFill>();
        var fills = new Dictionary<int, string>();
        var hatches = new List<MaterialHatch>();
        for (int i = 0; i < d.Cuts.Count; i++)
        {
            var cut = d.Cuts[i];
            if (m.Get(cut.Element) is { } e && cutFills.Select(f => f.FillOf(m, e)).FirstOrDefault(f => f is not null) is { } paper)
            {
                fills[i] = paper;
                continue;
            }
            if (cut.Material is not { } id) continue;
            var mat = m.Get(id) is { } me ? MaterialGraphics.Resolve(me, look) : MaterialGraphics.Resolve(null, look, id);
            if (mat.Membrane) continue;
            if (mat.Fill is { Length: > 0 } fill) fills[i] = fill;
            if (mat.Hatch is { Length: > 0 } hatch)
                hatches.Add(new MaterialHatch(cut.Loops, hatch, mat.HatchScale, mat.HatchPen, cut.Class, mat.HatchAngle, null));
        }
        return new MaterialDrawingResult(new HashSet<int>(), fills, hatches, new HashSet<int>(), []);
    }

    private static JsonArray P(Vec2 p) => new(Math.Round(p.X, 6), Math.Round(p.Y, 6));

    private static JsonNode ToJson(Drawn d) => new JsonObject
    {
        ["kind"] = d.Kind,
        ["scale"] = d.Scale,
        ["bounds"] = d.Generated.Bounds is var (lo, hi) ? new JsonArray(P(lo), P(hi)) : null,
        ["cuts"] = d.Generated.Cuts.Count,
        ["pens"] = new JsonArray([.. d.Pens.Select(p => (JsonNode)new JsonObject
        {
            ["layer"] = p.Layer, ["stroke"] = p.Stroke, ["width"] = p.Width, ["fill"] = p.Fill,
            ["dash"] = p.Dash is null ? null : new JsonArray([.. p.Dash.Select(x => (JsonNode)x)]),
            ["loops"] = new JsonArray([.. p.Loops.Select(l => (JsonNode)new JsonArray([.. l.Select(x => (JsonNode)P(x))]))]),
            ["segments"] = new JsonArray([.. p.Segments.Select(s => (JsonNode)new JsonArray(P(s.A), P(s.B)))]),
            ["texts"] = new JsonArray([.. p.Texts.Select(t => (JsonNode)new JsonObject
            {
                ["at"] = P(t.At), ["text"] = t.Text, ["height"] = t.Height, ["angle"] = t.Angle, ["anchor"] = t.Anchor, ["baseline"] = t.Baseline,
            })]),
        })]),
    };
}
