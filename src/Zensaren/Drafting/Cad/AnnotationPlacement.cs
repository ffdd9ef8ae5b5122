using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Drafting.Cad;

////////////////////////////////////////////////////////////////////////////////////////////////////
// Placing annotations. A move is a rigid placement hit at a point, and an annotation rides it along
// rather than stretching: every literal point it keeps (a text's at, a drawing mark's points and
// boxes, a tag's element ref and end, a dimension's origins) goes through the placement, angles
// turn by its turn, and a direction by its Dir.
////////////////////////////////////////////////////////////////////////////////////////////////////

/// <summary>Moves and copies annotations and grids through a placement.</summary>
public sealed class AnnotationPlacement : IElementPlacement
{
    public bool Handles(Entity e) => e.Class is "IfcAnnotation" or "IfcGrid";

    /// <summary><c>s</c> carried through <c>t</c>: a line's points, a polyline's vertices, a
    /// circle's centre, an arc's centre and angles, an ellipse's centre and major.</summary>
    public static Shape Map(Shape s, Placement2D t) => s switch
    {
        Line ln => new Line(t.Point(ln.A), t.Point(ln.B)),
        Polyline p => new Polyline([.. p.Pts.Select(t.Point)], p.Closed),
        Circle c => c with { C = t.Point(c.C) },
        Arc a => t.Mirrored
            ? new Arc(t.Point(a.C), a.R, Geo.NormAngle(t.Angle(a.End)), Geo.NormAngle(t.Angle(a.Start)))
            : new Arc(t.Point(a.C), a.R, Geo.NormAngle(t.Angle(a.Start)), Geo.NormAngle(t.Angle(a.End))),
        Ellipse e => t.Mirrored
            // Mirrored, the parameter reverses (u = -v), so the sweep's ends trade places.
            ? new Ellipse(t.Point(e.C), t.Dir(e.M) * -1, e.Ratio,
                e.Whole ? 0 : Geo.NormAngle(Math.PI - e.End), e.Whole ? 0 : Geo.NormAngle(Math.PI - e.Start))
            : e with { C = t.Point(e.C), M = t.Dir(e.M) },
        _ => s,
    };

    private static Vec2 P(JsonNode n) => Args.PointOf(n);

    /// <summary>A placement carried onto the paper of the sheet the attrs name: a point goes to the
    /// view by the sheet's cant, through <c>t</c>, and back to paper; the turn holds and the axis
    /// turns by the cant. Without
    /// such a sheet <c>t</c> comes back untouched.</summary>
    public static Placement2D OnPaper(IModelView m, JsonObject attrs, Placement2D t)
    {
        // Anything without a sheet id naming a sheet keeps the placement as given.
        if ((string?)attrs["sheetId"] is not string sid || m.Get(sid) is not { } sheet || sheet.Class != "ZensarenSheet")
            return t;
        double cant = Sheets.PaperOf(sheet).Rotation;
        // The sheet's paper is canted against the view, so on paper the turn reads the same and
        // the axis turns by the cant (degrees, the axis radians).
        return new(P => PaperViews.ToPaper(t.Point(PaperViews.ToView(P, cant)), cant), t.Turn, t.Mirrored, t.Axis + cant * Math.PI / 180, t.Rise);
    }

    private static JsonArray J(Vec2 p) => [(JsonNode)p.X, (JsonNode)p.Y];

    /// <summary>An element's attrs with every world point it carries carried through <paramref name="t"/>:
    /// a grid's axes; a draft's vector ink and fills; a tag's <c>at</c>, leader <c>elbow</c> and its
    /// <c>end</c> when the tag has no element, its element moves or is gone; a text or table's
    /// <c>at</c> and its angle turned; a symbol's placement carried by
    /// <see cref="SymbolInstances.Carry"/> on its sheet's paper; and a dimension's feature points,
    /// origin, direction and offsets.</summary>
    public static JsonObject Carry(IModelView m, Entity e, Placement2D t, IReadOnlySet<string> moving)
    {
        JsonObject a = e.CloneAttrs();
        if (e.Class == "IfcGrid")
        {
            // A grid line is an axis segment; its ink, label and bubbles map from it at the view.
            if (a["axes"] is JsonArray axes)
                foreach (var ax in axes.OfType<JsonObject>())
                {
                    // Each axis end is carried as a point; the grid line's ink is derived from
                    // them, not stored.
                    ax["a"] = J(t.Point(P(ax["a"]!))); ax["b"] = J(t.Point(P(ax["b"]!)));
                }
            return a;
        }
        switch (e.PredefinedType)
        {
            case "DRAFT":
                // A draft's vector ink is carried like a drawing's, in its frame.
                if (Drafts.ShapeOf(e) is { } s) a["shape"] = Map(s, t).ToJson();
                if (a["hatch"] is JsonObject h)
                    h["loops"] = new JsonArray([.. Drafts.HatchLoops(e).Select(l => new JsonArray([.. l.Select(q => J(t.Point(q)))]))]);
                break;
            case "TAG" or "LEGEND":
                // A tag that has followed its element since it was tagged moves from where it is drawn.
                // In a section or elevation the element's shift is seen across the view's look, as the tag is drawn.
                var look = Views.Find(m, (string?)a["viewId"] ?? "") is { } tv ? Views.Look(tv) : null;
                if ((string?)a["element"] is string fe && !TagHold.Moves(m, fe, moving) && m.Get(fe) is { } held
                    && TagHold.Follow(m, e, held, look is { } l ? new(l.Y, -l.X, 0) : new(1, 0, 0), look is null ? new(0, 1, 0) : new(0, 0, 1), look is null) is { } follow && TagHold.PointOf(held) is { } now)
                {
                    foreach (var key in new[] { "at", "elbow", "end" }) if (a[key] is JsonArray) a[key] = J(follow(P(a[key]!)));
                    a["hold"] = J(now);
                }
                a["at"] = J(t.Point(P(a["at"]!)));
                if (a["elbow"] is JsonArray) a["elbow"] = J(t.Point(P(a["elbow"]!)));
                // An end tied to an element that stays put keeps its point; it is carried only
                // with no element, an element that moves, or one that no longer exists.
                if (a["end"] is JsonArray && ((string?)a["element"] is not string te || TagHold.Moves(m, te, moving) || m.Get(te) == null))
                    a["end"] = J(t.Point(P(a["end"]!)));
                // Where the element stood goes with it, so the tag doesn't follow it a second time.
                if (a["hold"] is JsonArray && (string?)a["element"] is string he && TagHold.Moves(m, he, moving))
                    a["hold"] = J(t.Point(P(a["hold"]!)));
                break;
            case "SYMBOL":
                SymbolInstances.Carry(a, OnPaper(m, a, t));
                break;
            case "TABLE" or "TEXT" or "TABLEPART":
                a["at"] = J(t.Point(P(a["at"]!)));
                double angle = Json.Number(a["angle"]) ?? 0;
                // Stored angles are degrees while the placement turns radians, so the value
                // converts both ways.
                a["angle"] = t.Angle(angle * Math.PI / 180) * 180 / Math.PI;
                break;
            case "DIMENSION":
                // A linear dimension follows its feature points: a held end's point follows its moved
                // element, and a free end's point is carried with the rest.
                if (Dimensions.IsLinear(e) && Held(e, t, moving) is { } d)
                {
                    a["at"] = J(P(a["at"]!) + d);
                    Dimensions.Write(a, [.. Dimensions.Stations(e).Select(s => (s.Ref is { } r && !moving.Contains(r.Element) ? s.Point : t.Point(s.Point), s.Ref))], null);
                }
                else if (Dimensions.IsLinear(e))
                {
                    var stations = Dimensions.Stations(e).Select(s => (t.Point(s.Point),
                        s.Ref is { } r && moving.Contains(r.Element) ? r : null)).ToList();
                    Dimensions.Write(a, stations, null);
                    if (a["at"] is JsonArray) a["at"] = J(t.Point(P(a["at"]!)));
                    if (a["dir"] is JsonArray) a["dir"] = J(t.Dir(P(a["dir"]!)));
                    // Offsets are directions, not points, so they turn with the placement but do
                    // not shift.
                    Dimensions.WriteOffsets(a, Dimensions.OffsetsOf(a, stations.Count - 1)
                        .Select(o => o is { } v ? t.Dir(v) : (Vec2?)null).ToList());
                }
                else
                    foreach (string key in new[] { "a", "b", "c", "at" })
                        if (a[key] is JsonArray) a[key] = J(t.Point(P(a[key]!)));
                break;
        }
        return a;
    }

    /// <summary>The shift that holds a linear dimension straddling a move's seam: the dimension line
    /// stays put across the mover, which rides along it, and each held end's origin follows its
    /// element. A span with no end held by an element outside the move, a rotated or mirrored move,
    /// or no linear dimension line, gives nothing (<see cref="Carry"/>'s plain path handles it).</summary>
    private static Vec2? Held(Entity e, Placement2D t, IReadOnlySet<string> moving)
    {
        var stations = Dimensions.Stations(e);
        // Only a pure shift can keep the line fixed; a turn or mirror, or no end tied to an
        // element left behind, takes the plain carry.
        if (t.Turn != 0 || t.Mirrored || moving.Count == 0 || e.Attrs["at"] is not JsonArray
            || stations.Count < 2
            || !stations.Any(s => s.Ref is { } r && !moving.Contains(r.Element))) return null;
        var u = Dimensions.Along(e.Attrs, stations[0].Point, stations[^1].Point);
        if (u == null) return null;
        // The shift is the placement of the origin; only its part across the dimension line moves
        // the line, so the mover slides along it. For a shift of (3, 4) on a horizontal line, the
        // line moves by (0, 4).
        Vec2 d = t.Point(default), n = u.Value.Perp;
        return n * Vec2.Dot(d, n);
    }

    public void Transform(ICommandContext ctx, Entity e, Placement2D t, IReadOnlySet<string> moving)
    {
        // A draft is checked before its attrs are rewritten.
        if (e.PredefinedType == "DRAFT") Drafts.Require(ctx.Model, e.Id);
        ctx.Replace(e.With(attrs: Carry(ctx.Model, e, t, moving)));
    }

    public string Copy(ICommandContext ctx, Entity e, Placement2D t)
    {
        // A copy is carried with an empty moving set: no element moves along, so held tag ends
        // stay where they are and dimension references are dropped.
        var copy = new Entity(ctx.NewId(), e.Class, e.Name, Carry(ctx.Model, e, t, new HashSet<string>()), e.PredefinedType);
        ctx.Add(copy); return copy.Id;
    }
}
