using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Structure;

/// <summary>
/// Adopts an element we didn't author as a member of our own kind, when its shape has
/// the shape one of ours can have. A column is a vertical prism of footprint and
/// height; a beam of footprint, width, height and an axis; a footing of footprint and
/// height. Anything else of the class stays exactly as the sender wrote it.
///
/// The element keeps its GlobalId, so an IDS check and the next export both still find
/// it. Types are shared by section: a thousand columns of one section are one column type.
/// </summary>
public sealed class ForeignMembers : IIfcRecognizer
{
    private const double RoundTolerance = 0.005;   // 0.5%: how far a round section's area may be from the footprint's

    public bool Takes(string ifcClass) =>
        ifcClass == "IfcColumn" || ifcClass == "IfcBeam" || ifcClass == "IfcMember"
        || ifcClass == "IfcFooting";

    public string? Recognize(IEdit edit, ForeignElement e, RecognitionContext ctx) =>
        e.IfcClass switch
        {
            "IfcColumn" => Column(edit, e, ctx),
            "IfcBeam" or "IfcMember" => Beam(edit, e, ctx),
            "IfcFooting" => Footing(edit, e, ctx),
            _ => null,
        };

    /// <summary>
    /// After the rest: the beams made in this run are joined to what they meet, which
    /// needs those elements to be here first.
    /// </summary>
    public void Finish(IEdit edit, RecognitionContext ctx)
    {
        // Without a path-element service no beam is joined, and this is left silent.
        if (ctx.Services.Get<IPathElements>() is not { } host) return;
        var beams = ctx.Made.Where(id => edit.Model.Get(id)?.Class == "IfcBeam").ToList();
        // A failed join is kept as a note, so the beams already made stay.
        try { FoundJoins.Make(edit, host, beams, ctx.Footprints, 0.001, null); }
        catch (CommandException ex) { ctx.Notes.Add("Beams not joined: " + ex.Message); }
    }

    /// <summary>
    /// The footprint's section, where it reads as one of ours: a rectangle at its angle,
    /// a regular polygon of up to 64 sides, or a circle whose area agrees with the
    /// footprint's within <see cref="RoundTolerance"/>.
    /// </summary>
    private static (Section Section, Vec2 At, double Angle)? ColumnSection(IReadOnlyList<Vec2> plan)
    {
        if (Footprints.Rectangle(plan) is var (center, width, depth, turned))
            return (Section.Rectangle(Round(width), Round(depth)), center, Math.Round(turned, 3));

        var area = Math.Abs(Polygon2.SignedArea(plan));
        // The tolerance is relative to the footprint, so a 1 m² footprint allows 0.005 m² of
        // difference.
        bool Fits(Section k) => Math.Abs(Math.Abs(Polygon2.SignedArea(k.Outline())) - area) <= RoundTolerance * area;
        if (Footprints.RegularPolygon(plan) is var (rcenter, radius, n, rturned))
        {
            var circle = Section.Circle(Round(2 * radius));
            // Eight or more equal sides that hold the circle's area within 0.5% count as a circle,
            // which has no rotation; fewer sides, or a poorer fit, stay a polygon.
            if (n >= 8 && Fits(circle))
                return (circle, rcenter, 0);
            // A regular polygon of more than 64 sides that is not close enough to a circle falls
            // through to the circle test below.
            if (n <= 64)
                return (Section.Polygon(Round(2 * radius), n), rcenter, Math.Round(rturned, 3));
        }
        if (Footprints.Circle(plan) is var (ccenter, ccRadius))
        {
            // A circle section is given by its diameter, as in the polygon branch; the Fits test then
            // decides whether this reading is kept.
            var circle = Section.Circle(Round(2 * ccRadius));
            if (Fits(circle))
                return (circle, ccenter, 0);
        }
        return null;
    }

    /// <summary>
    /// A null section, such as one read from a type without a section attribute, never matches.
    /// </summary>
    private static bool Same(Section? a, Section b) =>
        a is not null && a.Kind == b.Kind && a.Sides == b.Sides
        && Math.Abs(a.Width - b.Width) < 1e-4 && Math.Abs(a.Depth - b.Depth) < 1e-4
        && Math.Abs(a.Web - b.Web) < 1e-4 && Math.Abs(a.Flange - b.Flange) < 1e-4;

    /// <summary>
    /// A column is one vertical prism without holes whose footprint reads as a
    /// rectangle, a regular polygon or a circle. Its type goes by section, height and
    /// material; a rectangle whose sides lie the other way round from a type's is that
    /// type turned a quarter.
    /// </summary>
    private string? Column(IEdit edit, ForeignElement e, RecognitionContext ctx)
    {
        if (!One(e, ctx, p => p.Vertical, "a column whose body is not one vertical prism", out var prism)) return null;
        if (prism!.Holes.Count > 0) { ctx.Skip("a column with holes in its section"); return null; }

        if (ColumnSection(Footprints.Plan(prism.Outer)) is not (var section, var center, var angle))
        {
            ctx.Skip("a column whose section is not a rectangle, a regular polygon or a circle");
            return null;
        }
        var storey = edit.Model.Get(e.StoreyId);
        if (storey is null) { ctx.Skip("a column without a storey"); return null; }

        var height = Round(prism.Height);
        // A 40x30 type also fits a 30x40 footprint, so both orders are tried when finding a type.
        var turned = section.Kind == "rectangle" ? Section.Rectangle(section.Depth, section.Width) : null;
        var type = Type(edit, ctx, "IfcColumnType", e, $"column:{section.Label}:{height}:{e.Material}",
            "Column " + section.Label, section.Label,
            name => Columns.CreateType(edit, name, section, height, e.Material ?? (section.IsProfile ? "Steel" : "Reinforced concrete")),
            t => { var s = Section.From(t.Attrs["section"]); return Same(s, section) || turned is not null && Same(s, turned); });
        // The type has only one width and one depth, in the order its own name reads:
        // a 40x30 placed at 30° and a 30x40 placed at 120° are the same column, and
        // the angle is what says which way round the sides lie in the footprint.
        if (turned is not null && !Same(Section.From(type.Attrs["section"]), section))
            angle = Math.Round(((angle + 90) % 360 + 360) % 360, 3);
        var attrs = new JsonObject { ["at"] = Place.Json2(center), ["rotation"] = angle };
        // The column's foot is on the storey's level; anything else is a base offset.
        double baseOffset = Math.Round(prism.BaseZ - storey.Num("elevation", 0), 6);
        if (Math.Abs(baseOffset) > 1e-6) attrs["baseOffset"] = baseOffset;
        // A height is stored on the column only where it differs from its type's.
        if (Math.Abs((type.NumOrNull("height") ?? 0) - height) > 1e-6) attrs["height"] = height;
        var column = new Entity(e.GlobalId, "IfcColumn", e.Name ?? type.Name, attrs, "COLUMN");
        edit.Add(column);
        Spatial.Contain(edit, storey.Id, column.Id);
        edit.Relate("IfcRelDefinesByType", type.Id, column.Id);
        ctx.Made.Add(column.Id);
        return column.Id;
    }

    /// <summary>
    /// A beam or member is one horizontal or vertical prism that reads as a rectangular
    /// section along an axis. Where the sender's type is already here, the body that
    /// reads as that type's section is the one taken.
    /// </summary>
    private string? Beam(IEdit edit, ForeignElement e, RecognitionContext ctx)
    {
        static bool HorizontalOrVertical(ShapePrism p) => p.Horizontal || p.Vertical;
        if (!One(e, ctx, HorizontalOrVertical, "a beam whose body is not one prism", out var prism)) return null;

        var storey = edit.Model.Get(e.StoreyId);
        if (storey is null) { ctx.Skip("a beam without a storey"); return null; }

        var typeKey = TypeKey("IfcBeamType", e);
        // When the sender's type is already here with a known section, the body whose rectangle
        // matches that section wins over the default choice, tallest first.
        if (typeKey is not null && ctx.TypeIds.TryGetValue(typeKey, out var already)
            && Section.From(edit.Model.Get(already)?.Attrs["section"]) is { } known)
        {
            foreach (var candidate in e.Prisms.Where(HorizontalOrVertical).OrderByDescending(p => p.Height))
            {
                // ReadBeam is called without a context here so rejected candidates leave no skip
                // notes.
                if (ReadBeam(candidate) is var (_, _, knownWide, knownDepth, _, _)
                    && Same(known, Section.Rectangle(knownWide, knownDepth)))
                {
                    prism = candidate;
                    break;
                }
            }
        }
        // The chosen body is read again with the context, so a failure now records why.
        if (ReadBeam(prism!, ctx) is not (var a, var b, var wide, var depth, var top, var outline)) return null;

        var section = Section.Rectangle(wide, depth);
        var type = Type(edit, ctx, "IfcBeamType", e, "beam:" + section.Label + ":" + e.Material, "Beam " + section.Label,
            section.Label,
            name => Beams.CreateType(edit, name, section, e.Material ?? "Reinforced concrete"),
            t => Same(Section.From(t.Attrs["section"]), section));
        // A beam's top is given against the top of its storey.
        double topOffset = Math.Round(top - storey.Num("elevation", 0) - storey.Num("height", 3), 6);
        var beam = new Entity(e.GlobalId, "IfcBeam", e.Name ?? type.Name,
            new JsonObject { ["start"] = Place.Json2(a), ["end"] = Place.Json2(b),
                ["topOffset"] = topOffset },
            "BEAM");
        edit.Add(beam);
        Spatial.Contain(edit, storey.Id, beam.Id);
        edit.Relate("IfcRelDefinesByType", type.Id, beam.Id);
        // A horizontal beam always has four points; a plan from the vertical branch may have fewer
        // and then is not stored.
        if (outline.Count >= 3)
            ctx.Footprints[beam.Id] = outline;
        ctx.Made.Add(beam.Id);
        return beam.Id;
    }

    /// <summary>
    /// A horizontal prism is swept along the beam: its outline is the section, which
    /// must fill its bounding rectangle. A vertical one is the beam's plan extruded by
    /// its depth, and that plan must have an axis.
    /// </summary>
    private static (Vec2 Start, Vec2 End, double Width, double Depth, double Top, IReadOnlyList<Vec2> Outline)? ReadBeam(
        ShapePrism prism, RecognitionContext? ctx = null)
    {
        Vec2 start, end;
        double width, depth, top;
        IReadOnlyList<Vec2> outline;
        if (prism.Horizontal)
        {
            var along = new Vec2(prism.Sweep.X, prism.Sweep.Y).Normalized();
            var across = new Vec2(-along.Y, along.X);
            var origin = new Vec2(prism.Outer[0].X, prism.Outer[0].Y);
            // Profile coordinates are the offset across the axis and the height, so the area is
            // measured in the section's own plane.
            Vec2 Profile(Vec3 p) => new Vec2(Vec2.Dot(new Vec2(p.X, p.Y) - origin, across), p.Z);

            double lo = double.MaxValue, hi = double.MinValue, bottom = double.MaxValue, high = double.MinValue;
            foreach (var v in prism.Outer)
            {
                var t = Vec2.Dot(new Vec2(v.X, v.Y) - origin, across);
                lo = Math.Min(lo, t);
                hi = Math.Max(hi, t);
                bottom = Math.Min(bottom, v.Z);
                high = Math.Max(high, v.Z);
            }
            width = Round(hi - lo);
            depth = Round(high - bottom);
            top = high;
            var area = Math.Abs(Polygon2.SignedArea(prism.Outer.Select(Profile).ToArray()))
                - prism.Holes.Sum(h => Math.Abs(Polygon2.SignedArea(h.Select(Profile).ToArray())));
            if (area < 0.99 * (hi - lo) * (high - bottom))
            {
                ctx?.Skip("a beam whose profile is not a rectangle (a shaped section, or a sloping beam)");
                return null;
            }
            // The axis runs through the middle of the across range, starting from the first
            // outline point's plane and going the sweep length along.
            var at = origin + across * ((lo + hi) / 2);
            start = at;
            end = at + along * prism.Height;
            var left = at + across * ((lo - hi) / 2);
            var right = at + across * ((hi - lo) / 2);
            // The plan outline is the rectangle the section sweeps, kept so Finish can join beams
            // by footprint.
            outline = [left, right, right + along * prism.Height, left + along * prism.Height];
        }
        else
        {
            var plan = Footprints.Plan(prism.Outer);
            if (Footprints.Axis(plan) is not (var axisStart, var axisEnd, var axisWidth, var fill)
                || fill < 0.5 || axisWidth > (axisEnd - axisStart).Length)
            {
                ctx?.Skip("a beam whose footprint has no axis");
                return null;
            }
            start = axisStart;
            end = axisEnd;
            width = Round(axisWidth);
            depth = Round(prism.Height);
            top = prism.TopZ;
            outline = plan;
        }
        // A zero width or depth, or an axis shorter than 1 mm, gives no section.
        if (!(width > 0 && depth > 0) || (end - start).Length < 0.001)
        {
            ctx?.Skip("a beam without a section");
            return null;
        }
        return (start, end, width, depth, top, outline);
    }

    /// <summary>
    /// A strip: the footprint runs along its long way about the rectangle's centre, and
    /// its type goes by width, height and base.
    /// </summary>
    private string? StripFooting(IEdit edit, ForeignElement e, ShapePrism prism,
        (Vec2 At, double Length, double Width, double Angle) r, Entity storey, RecognitionContext ctx)
    {
        var turn = r.Angle * Math.PI / 180;
        var along = new Vec2(Math.Cos(turn), Math.Sin(turn));
        // The long side becomes the strip's length, and the axis turns a quarter when the
        // rectangle's own length is the short side.
        var (length, width) = r.Length >= r.Width ? (r.Length, r.Width) : (r.Width, r.Length);
        if (r.Length < r.Width) along = along.Perp;

        var height = Round(prism.Height);
        double bottom = Math.Round(prism.BaseZ - storey.Num("elevation", 0), 6);
        var material = e.Material ?? "Reinforced concrete";
        var type = Type(edit, ctx, "IfcFootingType", e,
            $"strip:{Round(width)}:{height}:{bottom}",
            $"SF {width * 100:0}×{height * 100:0}",
            name => StripFootings.CreateType(edit, name,
                [new LayerSpec(material, Round(width))],
                height / 2, Round(width), height / 2, bottom, material));
        var start = r.At - along * (length / 2);
        var end = r.At + along * (length / 2);
        var footing = new Entity(e.GlobalId, "IfcFooting", e.Name ?? type.Name,
            new JsonObject { ["start"] = Place.Json2(start), ["end"] = Place.Json2(end) },
            "STRIP_FOOTING");
        edit.Add(footing);
        Spatial.Contain(edit, storey.Id, footing.Id);
        StripFootings.SetType(edit, footing, type);
        ctx.Made.Add(footing.Id);
        return footing.Id;
    }

    /// <summary>
    /// A footing is one vertical prism with a rectangular footprint: one more than four
    /// times as long as it is wide is a strip, anything else a pad.
    /// </summary>
    private string? Footing(IEdit edit, ForeignElement e, RecognitionContext ctx)
    {
        if (!One(e, ctx, p => p.Vertical, "a footing whose body is not one vertical prism", out var prism)) return null;
        if (Footprints.Rectangle(Footprints.Plan(prism!.Outer)) is not { } r)
        {
            ctx.Skip("a footing that is not a rectangle");
            return null;
        }
        var (at, length, width, angle) = r;
        var storey = edit.Model.Get(e.StoreyId);
        if (storey is null)
        {
            ctx.Skip("a footing without a storey");
            return null;
        }
        // Strips are more than four times as long as wide; exactly four times is still a pad.
        if (Math.Max(length, width) > 4 * Math.Min(length, width))
            return StripFooting(edit, e, prism, r, storey, ctx);

        var height = Round(prism.Height);
        // The base is against the storey's elevation and is part of the type key, so pads at
        // different depths do not share a type.
        double bottom = Math.Round(prism.BaseZ - storey.Num("elevation", 0), 6);
        var step = new PadStep(Round(length), Round(width), height);
        var type = Type(edit, ctx, "IfcFootingType", e, $"pad:{step.Length}:{step.Width}:{step.Height}:{bottom}",
            $"PF {step.Length * 100:0}×{step.Width * 100:0}",
            name => PadFootings.CreateType(edit, name, [step], bottom,
                e.Material ?? "Reinforced concrete"));
        var footing = new Entity(e.GlobalId, "IfcFooting", e.Name ?? type.Name,
            new JsonObject { ["at"] = Place.Json2(at),
                ["rotation"] = Math.Round(angle, 3), ["followColumn"] = false },
            "PAD_FOOTING");
        edit.Add(footing);
        Spatial.Contain(edit, storey.Id, footing.Id);
        edit.Relate("IfcRelDefinesByType", type.Id, footing.Id);
        ctx.Made.Add(footing.Id);
        return footing.Id;
    }

    /// <summary>The key of the type the sender named, if it named one.</summary>
    private static string? TypeKey(string cls, ForeignElement e)
    {
        var typeName = e.TypeName;
        if (string.IsNullOrEmpty(typeName)) return null;
        return cls + ":type:" + typeName;
    }

    /// <summary>
    /// The type the sender named, where the one already made under that name fits this
    /// element (one that doesn't gets the shape's label added to its name and key);
    /// without a sender's name, the one keyed by shape. Each key is made once per run.
    /// </summary>
    private static Entity Type(IEdit edit, RecognitionContext ctx, string cls, ForeignElement e, string key,
        string fallbackName, string label, Func<string, Entity> create,
        Func<Entity, bool> fits)
    {
        var name = fallbackName;
        var keyed = TypeKey(cls, e);
        if (keyed is not null)
        {
            name = e.TypeName!;
            key = keyed;
            // A type made earlier under the sender's name that does not fit this shape leads to a
            // second key and name with the shape's label added.
            if (ctx.TypeIds.TryGetValue(key, out var already)
                && edit.Model.Get(already) is { } beside && !fits(beside))
            {
                key = keyed + ":" + label;
                name = e.TypeName + " " + label;
            }
        }
        // A key whose entity is no longer in the model is made again and its entry replaced.
        if (ctx.TypeIds.TryGetValue(key, out var id) && edit.Model.Get(id) is { } found)
            return found;
        var type = create(name);
        ctx.CreatedTypes.Add(type.Id);
        ctx.TypeIds[key] = type.Id;
        return type;
    }

    private static Entity Type(IEdit edit, RecognitionContext ctx, string cls, ForeignElement e, string key,
        string fallbackName, Func<string, Entity> create) =>
        Type(edit, ctx, cls, e, key, fallbackName, "", create, _ => true);

    /// <summary>
    /// Four places is 0.1 mm in metres; sizes are rounded so that near-equal sections share one
    /// type key.
    /// </summary>
    private static double Round(double v) => Math.Round(v, 4);

    /// <summary>The box that a body's outline and its swept copy span.</summary>
    private static ValueTuple<Vec3, Vec3> Span(ShapePrism p)
    {
        var pts = p.Outer.Concat(p.Outer.Select(q => q + p.Sweep)).ToList();
        return (new Vec3(pts.Min(q => q.X), pts.Min(q => q.Y), pts.Min(q => q.Z)),
                new Vec3(pts.Max(q => q.X), pts.Max(q => q.Y), pts.Max(q => q.Z)));
    }

    /// <summary>
    /// The one body the element is made of that the shape rule wants, or a note of why
    /// not. Several bodies are not one member, except brep bodies that all span the same
    /// box, which count as one. Of the wanted ones, a vertical body comes first for
    /// anything but a beam, then the tallest.
    /// </summary>
    private static bool One(ForeignElement e, RecognitionContext ctx, Func<ShapePrism, bool> wanted,
        string reason, out ShapePrism? prism)
    {
        prism = null;
        if (e.Prisms.Count == 0)
        {
            // With a shape note, only the part of the reason before " whose" is kept, e.g. "a
            // column: " followed by the note.
            ctx.Skip(e.ShapeNote is null ? reason : reason.Split(" whose")[0] + ": " + e.ShapeNote);
            return false;
        }
        var breps = e.Prisms.Where(p => p.Source == "brep")
            .Select(Span).ToList();
        // Brep bodies count as one only when every span lies within 1e-3 of the first's on both
        // corners; an empty list passes All, and the count below then adds nothing for breps.
        bool repeated = breps.All(b => (b.Item1 - breps[0].Item1).Length <= 1e-3
            && (b.Item2 - breps[0].Item2).Length <= 1e-3);
        // Non-brep bodies count one each, brep bodies one if they all repeat and two otherwise, so
        // any mix above one body is skipped.
        if (e.Prisms.Count(p => p.Source != "brep")
            + (breps.Count == 0 ? 0 : repeated ? 1 : 2) > 1)
        {
            ctx.Skip(reason.Split(" whose")[0] + " made of several bodies");
            return false;
        }
        var wants = e.Prisms.Where(wanted).ToList();
        if (wants.Count == 0)
        {
            ctx.Skip(reason);
            return false;
        }
        prism = wants
            .OrderByDescending(p => wanted(p) && p.Vertical && e.IfcClass != "IfcBeam" ? 1 : 0)
            .ThenByDescending(p => p.Height)
            .First();
        return true;
    }
}
