using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>
/// Openings in walls and the doors and windows that fill them. An opening (IfcOpeningElement) voids
/// its wall (IfcRelVoidsElement) and keeps its place on it: <c>along</c> (its centre, from the
/// wall's start), <c>width</c>, <c>height</c> and <c>sill</c>; a door or window fills it
/// (IfcRelFillsElement) and is of a type whose <c>spec</c> says what it is made as.
/// </summary>
public static class Openings
{
    public const string Voids = "IfcRelVoidsElement", Fills = "IfcRelFillsElement";

    public sealed record OpeningShape(string Kind);

    /// <summary>An opening where it sits on its wall.</summary>
    public sealed record Placed(Entity Opening, double Along, double Width, double Height, double Sill, double FillSill,
        JoinerySpec? Spec, OpeningShape Shape, Entity? Fill);

    /// <summary>A straight wall's frame: its start, its direction and left, its base level, and its faces.</summary>
    public sealed record WallFrame(Vec2 Start, Vec2 Dir, Vec2 Left, double Z, double YMin, double YMax)
    {
        public double Centre => (YMin + YMax) / 2;
        public double Base => Z;
        public Vec3 At(double along, double y, double z)
        {
            var p = Start + Dir * along + Left * y;
            return new Vec3(p.X, p.Y, Z + z);
        }
    }

    /// <summary>One body of solids: their faces kept side by side.</summary>
    public static Solid Combine(List<Solid> solids, string tag)
    {
        var verts = new List<Vec3>();
        var faces = new List<Face>();
        foreach (var s in solids)
        {
            int o = verts.Count;
            verts.AddRange(s.Vertices);
            faces.AddRange(s.Faces.Select(f => f with { Outer = [.. f.Outer.Select(i => i + o)], Holes = [.. f.Holes.Select(h => h.Select(i => i + o).ToArray())] }));
        }
        return new Solid([.. verts], [.. faces], tag);
    }

    public static IEnumerable<Placed> PlacedOn(IModelView m, string wallId) =>
        m.RelatedOf(wallId, Voids).Where(o => o.Class == "IfcOpeningElement").Select(o => Place(m, o));

    public static Placed Place(IModelView m, Entity opening)
    {
        var fill = FillOf(m, opening.Id);
        var spec = fill is null ? null : SpecOf(m, fill.Id);
        double sill = opening.Num("sill");
        return new Placed(opening, opening.Num("along"), opening.Num("width"), opening.Num("height"), sill, sill, spec, new OpeningShape("rect"), fill);
    }

    public static Entity? OpeningOf(IModelView m, string fillId) => m.RelatingOf(fillId, Fills) is { Class: "IfcOpeningElement" } o ? o : null;
    public static Entity? WallOf(IModelView m, string openingId) => m.RelatingOf(openingId, Voids) is { Class: "IfcWall" } w ? w : null;
    public static Entity? FillOf(IModelView m, string openingId) => m.RelatedOf(openingId, Fills).FirstOrDefault(f => f.Class is "IfcDoor" or "IfcWindow");

    public static WallFrame FrameOf(IModelView m, Entity wall, double along)
    {
        Vec2 s = Walls.Start(wall), dir = (Walls.End(wall) - s).Normalized();
        // On an arc the frame is the tangent one at that point along it, which it reaches at along.
        if (PathCurve.Of(wall) is { IsArc: true } arc)
        {
            Vec2 p = arc.PointAt(along / arc.Length), u = (p - arc.Centre).Normalized();
            dir = arc.Rise > 0 ? new Vec2(u.Y, -u.X) : new Vec2(-u.Y, u.X);
            s = p - dir * along;
        }
        var bands = Walls.Section(m, wall);
        double z = (Spatial.StoreyOf(m, wall.Id)?.Num("elevation", 0) ?? 0) + wall.Num("baseOffset", 0);
        return new WallFrame(s, dir, dir.Perp, z, bands.Min(b => b.From), bands.Max(b => b.To));
    }

    /// <summary>The opening's cutter through the wall it voids, and those of the other openings it overlaps.</summary>
    public static IEnumerable<(Placed Opening, Solid Solid)> OverlapCutters(IModelView m, Placed p)
    {
        if (WallOf(m, p.Opening.Id) is not { } wall) yield break;
        if (Cutter(FrameOf(m, wall, p.Along), p) is { } box) yield return (p, box);
    }

    /// <summary>The box an opening cuts, across the wall and a little past its faces.</summary>
    public static Solid? Cutter(WallFrame f, Placed p)
    {
        double a0 = p.Along - p.Width / 2, a1 = p.Along + p.Width / 2, y0 = f.YMin - 0.05, y1 = f.YMax + 0.05;
        Vec2 P(double a, double y) => f.Start + f.Dir * a + f.Left * y;
        return Prism.ExtrudeFootprint([P(a0, y0), P(a1, y0), P(a1, y1), P(a0, y1)], f.Z + p.Sill, p.Height, "opening");
    }

    /// <summary>Whether the opening breaks the wall's cut in plan: every opening that reaches the cut does.</summary>
    public static bool RoughRequested(Placed p) => p.Height > 1e-9 && p.Width > 1e-9;

    /// <summary>The stretch of the wall the opening takes, along it.</summary>
    public static (double, double) Band(Placed p) => (p.Along - p.Width / 2, p.Along + p.Width / 2);

    /// <summary>The first door or window type of the project, or a plain one made for it.</summary>
    public static Entity EnsureType(ICommandContext ctx, string kind)
    {
        var cls = kind == "door" ? "IfcDoorType" : "IfcWindowType";
        if (ctx.Model.OfClass(cls).FirstOrDefault() is { } found) return found;
        var spec = kind == "door" ? JoinerySpec.From(new JsonObject { ["kind"] = "door", ["width"] = 0.9, ["height"] = 2.1 })!
                                  : JoinerySpec.From(new JsonObject { ["kind"] = "window", ["width"] = 1.2, ["height"] = 1.2, ["sill"] = 0.9 })!;
        var t = new Entity(ctx.NewId(), cls, kind == "door" ? "Door 90×210" : "Window 120×120", new JsonObject { ["spec"] = spec.ToJson() });
        ctx.Add(t);
        return t;
    }

    /// <summary>How far along the wall's axis a point lies, from its start.</summary>
    public static double AlongOf(Entity wall, Vec2 p)
    {
        Vec2 s = Walls.Start(wall), d = (Walls.End(wall) - s).Normalized();
        // On an arc, how far round it from its start (the arc's gap split between its ends).
        if (PathCurve.Of(wall) is { IsArc: true } arc)
        {
            Vec2 a = s - arc.Centre, q = p - arc.Centre;
            double turn = Math.Atan2(Vec2.Cross(a, q), Vec2.Dot(a, q)) * (arc.Rise > 0 ? -1 : 1);
            return (turn < arc.Sweep / 2 - Math.PI ? turn + 2 * Math.PI : turn) * arc.Radius;
        }
        return Vec2.Dot(p - s, d);
    }

    /// <summary>A door or window of the type, set in the wall at that place: an opening voids the wall
    /// and the fill fills it. Refused where it leaves the wall or runs into another opening.</summary>
    public static Entity AddFill(ICommandContext ctx, Entity wall, Entity type, double along, double? sill, double? width, double? height)
    {
        var m = ctx.Model;
        var spec = JoinerySpec.From(type.Attrs["spec"]) ?? throw new CommandException("The type's configuration is missing or unreadable.");
        double w = width ?? spec.Width, h = height ?? spec.Height, s = sill ?? spec.Sill;
        if (!(w > 0.05) || !(h > 0.05)) throw new CommandException("An opening is at least 5 cm wide and high.");
        if (s < 0) throw new CommandException("The sill is below the wall's base.");
        double length = PathCurve.Of(wall).Length;
        if (along - w / 2 < -1e-9 || along + w / 2 > length + 1e-9)
            throw new CommandException($"The opening ({w:0.###} m wide at {along:0.###} m) does not fit in the wall, {length:0.###} m long.");
        if (s + h > Walls.HeightOf(m, wall) + 1e-9) throw new CommandException("The opening reaches above the wall's top.");
        foreach (var other in PlacedOn(m, wall.Id))
            if (along - w / 2 < other.Along + other.Width / 2 - 1e-9 && other.Along - other.Width / 2 < along + w / 2 - 1e-9
                && s < other.Sill + other.Height - 1e-9 && other.Sill < s + h - 1e-9)
                throw new CommandException($"The opening runs into „{other.Fill?.Name ?? other.Opening.Name}”.");
        bool door = type.Class == "IfcDoorType";
        var opening = new Entity(ctx.NewId(), "IfcOpeningElement", "Opening", new JsonObject { ["along"] = along, ["width"] = w, ["height"] = h, ["sill"] = s }, "OPENING");
        ctx.Add(opening);
        ctx.AddRelation(new Relation(ctx.NewId(), Voids, wall.Id, [opening.Id]));
        var fill = new Entity(ctx.NewId(), door ? "IfcDoor" : "IfcWindow", type.Name, new JsonObject { ["flipSide"] = false, ["flipHand"] = false }, door ? "DOOR" : "WINDOW");
        ctx.Add(fill);
        ctx.AddRelation(new Relation(ctx.NewId(), Fills, opening.Id, [fill.Id]));
        ctx.AddRelation(new Relation(ctx.NewId(), "IfcRelDefinesByType", type.Id, [fill.Id]));
        if (Spatial.StoreyOf(m, wall.Id) is { } storey) Spatial.Contain(ctx, storey.Id, fill.Id);
        return ctx.Model.Get(fill.Id)!;
    }

    /// <summary>Turns a fill over: its hand (x) or the face it opens to (y).</summary>
    public static void Flip(ICommandContext ctx, Entity fill, string axis)
    {
        var key = axis == "x" ? "flipHand" : "flipSide";
        var a = fill.CloneAttrs();
        a[key] = !fill.Bool(key);
        ctx.Replace(fill.With(attrs: a));
    }

    /// <summary>What the fill is made as: its type's spec at the size of its opening.</summary>
    public static JoinerySpec? SpecOf(IModelView m, string fillId)
    {
        if (m.RelatingOf(fillId, "IfcRelDefinesByType") is not { } type || JoinerySpec.From(type.Attrs["spec"]) is not { } spec) return null;
        return OpeningOf(m, fillId) is { } o ? spec with { Width = o.Num("width", spec.Width), Height = o.Num("height", spec.Height), Sill = o.Num("sill", spec.Sill) } : spec;
    }

    /// <summary>The fill's own measures: its frame's run, and a window's glass.</summary>
    public static IEnumerable<(string Name, double Value, string Unit)> DetailQuantities(IModelView m, Entity fill)
    {
        if (SpecOf(m, fill.Id) is not { } spec) yield break;
        double fw = spec.Frame.Width;
        yield return ("FrameLength", spec.IsDoor ? 2 * spec.Height + spec.Width : 2 * (spec.Width + spec.Height), "LENGTH");
        if (!spec.IsDoor) yield return ("GlazingArea", Math.Max(0, spec.Width - 2 * fw) * Math.Max(0, spec.Height - 2 * fw), "AREA");
        if (spec.Details.SillOutside.On) yield return ("SillLength", spec.Width, "LENGTH");
    }
}
