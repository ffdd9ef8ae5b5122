using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using Zensaren.Drawing;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture;

/// <summary>
/// Finishes over a room's clear space, always per layer: the <b>floor</b> finish laid down
/// from the room's level, the <b>ceiling</b> finish hung under the soffit, and the <b>walls</b>
/// finish standing on the floor up to the ceiling. Finishes are typed
/// (<see cref="RoomFinishSpec"/> in the type's attrs) and laid per room (<c>roomId</c>,
/// <c>part</c>); wall finishes have the openings cut through them and their reveals lined.
/// <c>Laid</c> is the relation a room's schedule lists its finishes from.
/// </summary>
public static partial class RoomFinishes
{
    public const string Class = "ZensarenRoomFinish";
    public const string TypeClass = "ZensarenRoomFinishType";
    public const string HatchColor = "#7a7a7a";
    public static readonly string[] PartNames = ["floor", "walls", "ceiling"];

    public static void Register(IModuleRegistry r)
    {
        r.Class(new ClassDescriptor(TypeClass, "Room finish", [], "#d9cdb8", "type"));
        r.Class(new ClassDescriptor(Class, "Room finish", [], "#e6dccb", "element"));
        r.Geometry(Class, Geometry);
        r.Quantities(Class, Quantities);
        r.Service<IScheduleSource>(new RoomFinishSchedule());

        r.Catalog("roomFinishes", new System.Text.Json.Nodes.JsonObject
        {
            ["spec"] = RoomFinishSpec.Default("Room finish").ToJson(),
            ["library"] = new System.Text.Json.Nodes.JsonArray(RoomFinishSpec.Library.Select(s => s.ToJson()).ToArray()),
        });

        r.Command("createRoomFinishType", "New room finish", (ctx, a) =>
            new System.Text.Json.Nodes.JsonObject { ["id"] = CreateType(ctx, RoomFinishSpec.From(a["spec"])).Id });

        r.Command("updateRoomFinishType", "Change room finish", (ctx, a) =>
        {
            var type = Spatial.Require(ctx.Model, (string)a["id"], TypeClass);
            var spec = RoomFinishSpec.From(a["spec"]);
            EnsureMaterials(ctx, spec);
            var attrs = type.CloneAttrs();
            attrs["spec"] = spec.ToJson();
            ctx.Replace(type.With(spec.Name, attrs));
            var relatingType = ctx.Model.Get(type.Id);
            // Every room of this type is laid again so its finishes follow the changed spec.
            foreach (var occ in ctx.Model.OfClass("IfcSpace").Where(x => x.Str("finishType") == type.Id).ToList())
                Apply(ctx, occ, relatingType);
            return null;
        });

        r.Command("roomFinishTypeFromLibrary", "Room finish from the library", (ctx, a) =>
        {
            var name = (string)a["name"] ?? throw new CommandException("Which library finish?");
            var spec = RoomFinishSpec.Library.FirstOrDefault(s => string.Equals(s.Name, name, StringComparison.OrdinalIgnoreCase))
                ?? throw new CommandException($"The library has no room finish „{name}”.");
            // An existing type of the same name is reused so the library is not copied twice.
            var existing = ctx.Model.OfClass(TypeClass).FirstOrDefault(t => string.Equals(t.Name, spec.Name, StringComparison.OrdinalIgnoreCase));
            return new System.Text.Json.Nodes.JsonObject { ["id"] = (existing ?? CreateType(ctx, spec)).Id, ["created"] = existing == null };
        });

        r.Command("applyRoomFinish", "Finish rooms", (ctx, a) =>
        {
            var type = Spatial.Require(ctx.Model, (string)a["typeId"], TypeClass);
            var rooms = RoomsOf(ctx, a);
            foreach (var room in rooms) Apply(ctx, room, type);
            return new System.Text.Json.Nodes.JsonObject { ["rooms"] = new System.Text.Json.Nodes.JsonArray(rooms.Select(x => (System.Text.Json.Nodes.JsonNode)x.Id).ToArray()) };
        });

        r.Command("removeRoomFinish", "Take finishes off rooms", (ctx, a) =>
        {
            foreach (var room in RoomsOf(ctx, a))
            {
                Clear(ctx, room);
                var attrs = room.CloneAttrs();
                attrs.Remove("finishType");
                // The room's finish type goes too, so updating the type no longer reaches it.
                ctx.Replace(room.With(null, attrs));
            }

            return null;
        });
    }

    /// <summary>The rooms a command works on: the listed ids (<c>roomIds</c> or
    /// <c>roomId</c>), else the room at a point (<c>x</c>, <c>y</c>) on a storey
    /// (<c>storeyId</c>).</summary>
    private static List<Entity> RoomsOf(ICommandContext ctx, System.Text.Json.Nodes.JsonObject a)
    {
        var ids = a["roomIds"] is System.Text.Json.Nodes.JsonArray arr
            ? arr.Select(x => (string)x!).OfType<string>().ToList()
            : (string)a["roomId"] is { } one ? new List<string> { one } : [];
        if (ids.Count > 0)
            return ids.Select(id => Spatial.Require(ctx.Model, id, "IfcSpace")).ToList();
        var storeyId = (string)a["storeyId"] ?? throw new CommandException("Which rooms?");
        var at = Args.Point(a, "x", "y");
        // Takes the first room on the storey whose live outline holds the point.
        var room = ctx.Model.OfClass("IfcSpace").Where(x => Spatial.StoreyOf(ctx.Model, x.Id)?.Id == storeyId)
            .FirstOrDefault(x => Rooms.Live(x, ctx.Model, ctx.Services) is { } o && Polygon2.Contains(o.Outer, at))
            ?? throw new CommandException("No room there: place a room first (Architecture → Room), then finish it.");
        return [room];
    }

    private static Entity CreateType(ICommandContext ctx, RoomFinishSpec spec)
    {
        EnsureMaterials(ctx, spec);

        var type = new Entity(ctx.NewId(), TypeClass, spec.Name, new System.Text.Json.Nodes.JsonObject
        {
            ["spec"] = spec.ToJson(),
            ["exportAs"] = "IfcCoveringType",
        });
        ctx.Add(type);
        return type;
    }

    /// <summary>Every material the spec names exists; a new one is filed as a finish,
    /// unless it is the material of the spec's slab.</summary>
    private static void EnsureMaterials(ICommandContext ctx, RoomFinishSpec spec)
    {
        foreach (var name in spec.Materials())
        {
            if (Materials.Find(ctx.Model, name) != null) continue;
            var m = Materials.Ensure(ctx, name);
            // The slab's own material is left uncategorised as a finish.
            if (spec.Slab?.Material.Equals(name, StringComparison.OrdinalIgnoreCase) != true)
            {
                var attrs = m.CloneAttrs();
                attrs["category"] = "Finish";
                ctx.Replace(m.With(null, attrs));
            }
        }
    }

    /// <summary>The spec of a finish or of its type; null when it is missing or unreadable.</summary>
    public static RoomFinishSpec SpecOf(IModelView m, Entity finishOrType)
    {
        var type = finishOrType.Class == TypeClass ? finishOrType : m.RelatingOf(finishOrType.Id, "IfcRelDefinesByType");
        if (type?.Attrs["spec"] is not { } n) return null;
        try { return JsonSerializer.Deserialize<RoomFinishSpec>(n, ArchitectureJson.Default.RoomFinishSpec); }
        catch (JsonException) { return null; }   // a wedged spec breaks no other room
    }

    /// <summary>The room's finishes — the relation a room's schedule reads.</summary>
    public static IEnumerable<Entity> Laid(IModelView m, string roomId) =>
        m.OfClass(Class).Where(e => e.Str("roomId") == roomId)
            .Concat(m.OfClass("ZensarenSkirting").Where(e => e.Str("finishOf") == roomId))
            .Concat(m.OfClass("IfcSlab").Where(e => e.Str("finishOf") == roomId));

    private static void Clear(ICommandContext ctx, Entity room)
    {
        // Types stay: only what was laid goes, slabs included
        foreach (var e in Laid(ctx.Model, room.Id).ToList()) ctx.Remove(e.Id);
    }

    /// <summary>Total thickness of the layers; zero when there are none.</summary>
    private static double Thickness(IReadOnlyList<FinishLayer> layers) =>
        layers == null ? 0 : layers.Sum(l => l.Thickness);

    /// <summary>The room's base level.</summary>
    private static double Level(IModelView m, Entity room) => Spatial.Base(m, room);

    private static Vec2 Centre(IReadOnlyList<Vec2> pts) =>
        new(pts.Average(p => p.X), pts.Average(p => p.Y));

    /// <summary>Holes of the slabs level with the floor whose centre lies in the room.</summary>
    private static List<IReadOnlyList<Vec2>> FloorHoles(IModelView m, Rooms.Outline o, double level) =>
        m.OfClass("IfcSlab").Where(s => Math.Abs(Slabs.Top(m, s) - level) < 0.6)
            .SelectMany(s => Slabs.Holes(m, s.Id)).Select(h => h.Contour)
            .Where(h => o.Holds(Centre(h))).ToList();

    /// <summary>The nearest slab overhead at the room's stamp point, with the level of its
    /// underside; slabs laid as finishes and slabs whose underside is not more than 1 above
    /// the room's level do not count.</summary>
    private static (Entity Slab, double Top)? SlabAbove(IModelView m, Entity room, Rooms.Outline o, double level)
    {
        var at = Rooms.StampPoint(room, o);
        (Entity, double)? hit = null;
        foreach (var s in m.OfClass("IfcSlab"))
        {
            if (s.Str("finishOf") != null) continue;   // another finish's object — stood on, not the ceiling
            var contour = Slabs.Contour(s);
            if (contour.Count < 3 || !Polygon2.Contains(contour, at)) continue;
            // The underside is the slab's top plus its lowest section offset.
            var bottom = Slabs.Top(m, s) + Slabs.Section(m, s).Min(b => b.From);
            // Slabs within 1 above the room's level are taken as the floor, not a ceiling.
            if (bottom <= level + 1) continue;         // not overhead
            if (hit == null || bottom < hit.Value.Item2) hit = (s, bottom);
        }

        return hit;
    }

    /// <summary>The level the ceiling finish hangs from and the holes of the slab there
    /// that lie in the room; without a slab overhead, the room's height over its level.</summary>
    private static (double Top, List<IReadOnlyList<Vec2>> Holes) Ceiling(IModelView m, Entity room, Rooms.Outline o, double level)
    {
        if (SlabAbove(m, room, o, level) is { } slab)
            return (slab.Top, Slabs.Holes(m, slab.Slab.Id).Select(h => h.Contour).Where(h => o.Holds(Centre(h))).ToList());
        return (level + Rooms.HeightOf(room, m), []);
    }

    /// <summary>Every door or window along the room's boundary walls, each reported once,
    /// in the frame of the wall it lies along (signed offset from the wall's own line).</summary>
    private static List<(Openings.WallFrame Frame, Openings.Placed Opening, double Off)> OpeningsAlong(IModelView m, string storeyId, Rooms.Outline o)
    {
        var hits = new List<(Openings.WallFrame, Openings.Placed, double)>();
        var walls = m.OfClass("IfcWall").Where(w => Spatial.StoreyOf(m, w.Id)?.Id == storeyId
            && w.Attrs["start"] != null && !PathCurve.Of(w).IsArc).ToList();
        foreach (var loop in o.Loops)
        {
            for (var i = 0; i < loop.Count; i++)
            {
                var s = loop[i];
                var b = loop[(i + 1) % loop.Count];
                var seg = b - s;
                var len = seg.Length;
                if (len < 1e-6) continue;
                var d = seg * (1 / len);
                foreach (var w in walls)
                    foreach (var op in Openings.PlacedOn(m, w.Id))
                    {
                        var f = Openings.FrameOf(m, w, op.Along);
                        // Only edges parallel to the wall within 0.05 of the cross product count
                        // as lying along it.
                        if (Math.Abs(Vec2.Cross(d, f.Dir)) > 0.05) continue;
                        var off = Vec2.Dot((s + b) * 0.5 - f.Start, f.Left);
                        // The 0.02 tolerance takes in small gaps between the room's edge and the
                        // wall's face.
                        if (off < f.YMin - 0.02 || off > f.YMax + 0.02) continue;   // the edge does not lie on this wall
                        var t = Vec2.Dot(f.Start + f.Dir * op.Along - s, d);
                        // An opening counts when some of its width overlaps the edge, even if its
                        // centre lies just past an end.
                        if (t < -op.Width / 2 || t > len + op.Width / 2) continue;
                        // An opening met again from a neighbouring edge on the same face is kept
                        // once.
                        if (hits.Any(x => x.Item2.Opening.Id == op.Opening.Id && Math.Abs(x.Item3 - off) < 0.001)) continue;   // one reveal per opening
                        hits.Add((f, op, off));
                    }
            }
        }

        return hits;
    }

    /// <summary>A rectangle in a wall's frame, x along the wall and y off it.</summary>
    private static List<Vec2> Rect(Openings.WallFrame f, double x0, double x1, double y0, double y1) =>
        [f.Start + f.Dir * x0 + f.Left * y0,
         f.Start + f.Dir * x1 + f.Left * y0,
         f.Start + f.Dir * x1 + f.Left * y1,
         f.Start + f.Dir * x0 + f.Left * y1];

    /// <summary>The reveal lining of one opening in its wall's frame: the opening spans
    /// <c>X0</c>..<c>X1</c> along the wall and <c>Z0</c>..<c>Z1</c> in height, the lining
    /// runs from the frame line to the finish's face; <c>Bottom</c> adds a sill step.</summary>
    private sealed record RevealLining(Openings.WallFrame F, double X0, double X1,
        double Face, double Frame, double Z0, double Z1, bool Bottom)
    {
        private Solid Box(double x0, double x1, double y0, double y1, double z0, double z1)
        {
            if (x1 - x0 <= 1e-6 || Math.Abs(y1 - y0) <= 1e-6 || z1 - z0 <= 1e-6) return null;
            return Prism.ExtrudeFootprint(Polygon2.EnsureCcw(Rect(F, x0, x1, Math.Min(y0, y1), Math.Max(y0, y1))), z0, z1 - z0, "reveal");
        }

        /// <summary>The jambs, head and sill step of the lining between depths
        /// <paramref name="d0"/> and <paramref name="d1"/> into the finish, clipped to the
        /// heights <paramref name="za"/>..<paramref name="zb"/>; <paramref name="last"/>
        /// keeps the head when it lies above the clip.</summary>
        public IEnumerable<Solid> Boxes(double d0, double d1, double za, double zb, bool last)
        {
            // The lining grows from the frame line toward the face, in whichever direction the
            // face lies.
            var dir = Face >= Frame ? 1 : -1;
            var (fa, fb) = (Frame, Face + dir * d1);
            var (y0, y1) = (Math.Min(fa, fb), Math.Max(fa, fb));
            // With a sill step, the jambs start above the step material already laid below them.
            var bottom = Bottom ? Z0 + d0 : Z0;
            var z1 = Math.Min(Z1 - d0, zb);
            var z0 = Math.Max(bottom, za);
            if (z1 - z0 > 1e-6)
            {
                if (Box(X0 + d0, X0 + d1, y0, y1, z0, z1) is { } l) yield return l;
                if (Box(X1 - d1, X1 - d0, y0, y1, z0, z1) is { } rt) yield return rt;
            }

            // The head is drawn only in the clip window that holds its underside, so stacked
            // pieces do not draw it twice.
            if (Z1 - d1 >= za - 1e-9 && (Z1 - d1 < zb || last))
                if (Box(X0 + d1, X1 - d1, y0, y1, Z1 - d1, Z1 - d0) is { } h) yield return h;
            if (Bottom && Z0 + d0 >= za - 1e-9 && Z0 + d0 < zb)
                if (Box(X0 + d1, X1 - d1, y0, y1, Z0 + d0, Z0 + d1) is { } s) yield return s;
        }
    }

    /// <summary>The opening's reveal lining, from the fill's frame (or the wall's line when
    /// it has no fill) to the finish's side; null for a zero-sized or shaped opening and
    /// where the frame already stands at the face.</summary>
    private static RevealLining Lining((Openings.WallFrame Frame, Openings.Placed Opening, double Off) x)
    {
        var (f, op, off) = x;
        if (op.Width < 1e-3 || op.Height < 1e-3) return null;
        var sp = op.Spec;
        if (sp == null ? op.Shape is { Kind: not "rect" } : JoineryShapes.Shaped(sp)) return null;
        var frame = 0.0;
        bool bottom;
        if (sp != null && op.Fill != null)
        {
            var dir = op.Fill.Bool("flipSide") ? -1 : 1;
            var inF = f.Centre - dir * (sp.Frame.Offset + sp.Frame.Depth / 2);
            var outF = f.Centre - dir * (sp.Frame.Offset - sp.Frame.Depth / 2);
            // The frame edge nearer the room's side of the wall is the one the lining starts from.
            frame = off >= f.Centre ? Math.Max(inF, outF) : Math.Min(inF, outF);
            var sideSill = Math.Sign(off - f.Centre) == dir ? sp.Details?.SillInside : sp.Details?.SillOutside;
            // Doors and sides with a sill detail of their own get no sill step.
            bottom = !sp.IsDoor && op.Sill > 1e-3 && !(sideSill?.On ?? false);
        }
        else
        {
            bottom = op.Sill > 1e-3;
        }

        // A frame already at the finish's face leaves nothing to line.
        if (Math.Abs(off - frame) < 1e-3) return null;
        var z0 = f.Base + op.Sill;
        return new RevealLining(f, op.Along - op.Width / 2, op.Along + op.Width / 2, off, frame, z0, z0 + op.Height, bottom);
    }

    /// <summary>How far the walls' finish reaches from the wall: the deepest face of a
    /// layer whose first part has a material and a thickness.</summary>
    public static double WallFace(RoomFinishSpec spec)
    {
        double face = 0, reach = 0;
        foreach (var layer in spec.Walls ?? [])
        {
            // A layer without parts counts as one full-height part of its own material.
            var piece = layer.Parts is { Count: > 0 } ? layer.Parts[0] : new FinishPart(layer.Material, double.PositiveInfinity);
            var thick = piece.Thickness ?? layer.Thickness;
            // Only a first part with a material and a thickness counts, so an empty or zero-thick
            // lowest part does not push the face out.
            if (piece.Material.Length > 0 && thick > 0)
                reach = Math.Max(reach, face + thick);
            face += layer.Thickness;
        }

        return reach;
    }

    /// <summary>A room as its finishes leave it: the outline inset by the walls' finish,
    /// the clear ceiling height and the floor's build-up.</summary>
    public sealed record Finished(Rooms.Outline Outline, double? CeilingHeight, double? FloorThickness);

    /// <summary>Null when the room is not finished.</summary>
    public static Finished FinishedOf(IModelView m, Entity room, Rooms.Outline o)
    {
        Rooms.Outline inner = null;
        double? ceiling = null, floor = null;
        foreach (var fin in m.OfClass(Class).Where(e => e.Str("roomId") == room.Id))
        {
            var spec = SpecOf(m, fin);
            if (spec == null) continue;
            switch (fin.Str("part"))
            {
                case "walls":
                    var trim = WallFace(spec);
                    if (trim > 0) inner = Inset(o, trim);
                    break;
                case "ceiling":
                    if (spec.Ceiling is { Count: > 0 } c)
                    {
                        var lvl = Level(m, room);
                        // Clear height is the soffit less the ceiling build-up, never below zero.
                        ceiling = Math.Max(0, Ceiling(m, room, o, lvl).Top - Thickness(c) - lvl);
                    }

                    break;
                case "floor":
                    if (spec.Floor is { Count: > 0 } f) floor = Thickness(f);
                    break;
            }
        }

        // A room whose finishes set no value counts as unfinished.
        return inner == null && ceiling == null && floor == null ? null : new Finished(inner ?? o, ceiling, floor);
    }

    private static Rooms.Outline Inset(Rooms.Outline o, double t)
    {
        var outer = Polygon2.Offset(Polygon2.EnsureCcw(o.Outer), [-t]);
        // A room too thin for the finish keeps its own outline rather than a collapsed one.
        if (Polygon2.SignedArea(outer) <= 1e-9) return o;   // a room too thin for its finish
        return o with
        {
            Outer = outer,
            Islands = o.Islands.Select<IReadOnlyList<Vec2>, IReadOnlyList<Vec2>>(i => Polygon2.Offset(Polygon2.EnsureCcw(i), [t])).ToList(),
        };
    }

    public sealed record PlanHatch(string Pattern, double Scale, double Angle, string Color);

    /// <summary>The hatch a floor or ceiling finish is drawn with on the plan: none when
    /// the part has no layers or its hatch is off, the finish's own pattern when it sets
    /// one, else the first layer (the room side first) whose material has a hatch or whose
    /// name reads as a known surface, else diagonal lines.</summary>
    public static PlanHatch HatchOf(IModelView m, RoomFinishSpec spec, string part)
    {
        var layers = part == "ceiling" ? spec.Ceiling : spec.Floor;
        var own = part == "ceiling" ? spec.CeilingHatch : spec.FloorHatch;
        if (layers == null || layers.Count == 0) return null;
        own ??= new FinishHatch("material", null, 1, 0);
        if (own.Mode == "none") return null;
        var tint = own.Color ?? HatchColor;
        if (own.Mode == "own" && own.Pattern is { } owned)
            return new PlanHatch(owned, own.Scale, own.Angle, tint);
        // Ceilings search from the last layer, the room side under the soffit.
        var order = part == "ceiling" ? layers.AsEnumerable().Reverse() : layers;
        foreach (var layer in order)
        {
            var gr = ViewGraphics.From(Materials.Find(m, layer.Material)?.Attrs["elevation"]);
            if (gr?.Hatch is { Length: > 0 } h)
                return new PlanHatch(h.ToUpperInvariant(), (gr.HatchScale ?? 1) * own.Scale, (gr.HatchAngle ?? 0) + own.Angle, tint);
            var mapped = SurfaceOf(layer.Material);
            if (mapped != null) return new PlanHatch(mapped, own.Scale, own.Angle, tint);
        }

        return new PlanHatch("LINES45", own.Scale, own.Angle, tint);
    }

    private static readonly (Regex, string)[] Surfaces =
    [
        (new Regex("tile|ceramic|porcelain|stone|marble|granit|terrazzo|gresie|faianta|piatra|marmura"), "TILES"),
        (new Regex("parquet|laminat|wood|timber|oak|beech|plank|board|deck|lemn|parchet|stejar"), "WOOD"),
        (new Regex("carpet|textile|mocheta|covor"), "CROSS"),
        (new Regex("vinyl|linoleum|pvc|rubber|lvt|cauciuc"), "HORIZONTAL"),
        (new Regex("epoxy|resin|concrete|screed|terrazzo|beton|sapa|rasina"), "CONCRETE"),
    ];

    private static string SurfaceOf(string name)
    {
        // Romanian letters are folded to plain ones so the patterns above match either spelling.
        var n = MaterialGraphics.Normalise(name).Replace('ă', 'a').Replace('â', 'a').Replace('î', 'i')
            .Replace('ș', 's').Replace('ş', 's').Replace('ț', 't').Replace('ţ', 't');
        foreach (var (re, hatch) in Surfaces)
            if (re.IsMatch(n)) return hatch;
        return null;
    }

    /// <summary>The regions a floor or ceiling finish is hatched over on the plan: the
    /// room's loops with the slab holes in it, plus one rectangle per threshold when the
    /// floor finish runs into the doorways.</summary>
    public static List<IReadOnlyList<IReadOnlyList<Vec2>>> PlanRegions(IModelView m, Entity room, Rooms.Outline o, RoomFinishSpec spec, string part)
    {
        var level = Level(m, room);
        var loops = o.Loops.ToList();
        if (part == "ceiling")
        {
            loops.AddRange(Ceiling(m, room, o, level).Holes);
            return [loops];
        }

        loops.AddRange(FloorHoles(m, o, level));
        List<IReadOnlyList<IReadOnlyList<Vec2>>> regions = [loops];
        if (spec.Thresholds)
            foreach (var x in OpeningsAlong(m, Spatial.StoreyOf(m, room.Id)?.Id, o).Where(x => x.Opening.Sill < 0.05))
                regions.Add([Rect(x.Frame, x.Opening.Along - x.Opening.Width / 2, x.Opening.Along + x.Opening.Width / 2, x.Off, 0)]);
        return regions;
    }

    /// <summary>The finishes a storey's plan hatches, under the model's cuts: each floor finish's hatch over its
    /// regions, or on a plan that looks up each ceiling finish's.</summary>
    public static IEnumerable<ViewMark> Marks(ViewContext c)
    {
        if (c.Kind != "plan") yield break;
        var m = c.Model;
        var part = c.View.Str("look") == "up" ? "ceiling" : "floor";
        foreach (var fin in m.OfClass(Class).Where(e => e.Str("part") == part && Spatial.StoreyOf(m, e.Id)?.Id == c.View.Str("storeyId")))
        {
            if (m.Get(fin.Str("roomId") ?? "") is not { Class: "IfcSpace" } room || Rooms.Live(room, m, c.Services) is not { } o
                || SpecOf(m, fin) is not { } spec || HatchOf(m, spec, part) is not { } hatch
                || Zensaren.Drawing.Hatch.HatchLibrary.Find(hatch.Pattern, DraftingResources.Patterns(m)) is not { } pattern) continue;
            var mark = new ViewMark(fin.Id) { Under = true };
            foreach (var region in PlanRegions(m, room, o, spec, part))
            {
                var loops = region.Select(l => (IReadOnlyList<Vec2>)[.. l.Select(p => c.Map(p))]).ToList();
                if (pattern.Solid) mark.Fills.Add((loops, hatch.Color));
                else
                    foreach (var s in Zensaren.Drawing.Hatch.HatchFill.Segments(loops, pattern, new(hatch.Scale * c.Mm, hatch.Angle, null, 20000)).lines)
                        mark.Line(s.A, s.B, "HATCH", Zensaren.Drawing.Views.Pens.Default.Overhead, hatch.Color);
            }
            yield return mark;
        }
    }

    private static Solid Slab(IReadOnlyList<Vec2> outer, IReadOnlyList<IReadOnlyList<Vec2>> holes, double z0, double t, string tag) =>
        Prism.Extrude(outer.Select(p => p.At(z0)).ToArray(),
            holes.Select(h => h.Select(p => p.At(z0)).ToArray()).ToList(),
            new Vec3(0, 0, t), tag);

    public sealed record FinishMeasure(string Part, int Layer, string Material, double Thickness, double Gross, double Net, double Volume, double Reveals = 0);

    private static readonly ConditionalWeakTable<ElementGeometry, List<FinishMeasure>> Built = new();

    public static ElementGeometry Geometry(Entity e, IModelView m, IServices services)
    {
        string roomId = e.Str("roomId");
        if (roomId == null || m.Get(roomId) is not { Class: "IfcSpace" } room)
            return new ElementGeometry([], null, null, ["The finish's room is gone."]);
        if (Rooms.Live(room, m, services) is not { } o)
            return new ElementGeometry([], null, null, ["The room has no outline."]);
        if (SpecOf(m, e) is not { } spec)
            return new ElementGeometry([], null, null, ["The finish's type cannot be read."]);
        var part = e.Str("part") ?? "floor";
        var level = Level(m, room);
        var storeyId = Spatial.StoreyOf(m, room.Id)?.Id;
        IReadOnlyList<Vec2> outer = Polygon2.EnsureCcw(o.Outer);
        List<IReadOnlyList<Vec2>> islands = [.. o.Islands.Select(i => Polygon2.EnsureCcw(i))];

        var parts = new List<GeometryPart>();
        var errors = new List<string>();
        var booleans = services.Get<ISolidBooleans>();
        // per layer and material: the gross area, and the uncut volume of a wall slab (negative for floors and ceilings)
        var rows = new List<(int Layer, string Material, double Thickness, double Gross, double Uncut)>();
        var reveals = new List<(int Layer, string Material, double Volume)>();

        string MaterialId(string name) => name.Length != 0 ? Materials.Find(m, name)?.Id : null;

        void Add(string name, string material, Solid solid, string key)
        {
            if (solid != null && Measure.Volume(solid) > 1e-12)
                parts.Add(new GeometryPart(name, Materials.ColorOf(m, MaterialId(material)), solid, MaterialId(material), key));
        }

        // the band of a wall layer between depths d0 and d1 off the room's outline and its islands
        List<Solid> WallSlabs(double d0, double d1, double z0, double h)
        {
            var slabs = new List<Solid>();
            if (Slab(Polygon2.Offset(outer, [-d0]), [Polygon2.Offset(outer, [-d1])], z0, h, "walls") is { } ring) slabs.Add(ring);
            foreach (var island in islands)
                if (Slab(Polygon2.Offset(island, [d1]), [Polygon2.Offset(island, [d0])], z0, h, "walls") is { } around) slabs.Add(around);
            return slabs;
        }

        if (part == "floor" && spec.Floor is { Count: > 0 } floorLayers)
        {
            var holes = islands.Concat(FloorHoles(m, o, level)).ToList();
            var thresholds = spec.Thresholds
                ? OpeningsAlong(m, storeyId, o).Where(x => x.Opening.Sill < 0.05)
                    .Select(x => Rect(x.Frame, x.Opening.Along - x.Opening.Width / 2, x.Opening.Along + x.Opening.Width / 2, x.Off, 0)).ToList()
                : [];
            var top = level;                                    // layers stack downward from the room's level
            for (var j = 0; j < floorLayers.Count; j++)
            {
                var fl = floorLayers[j];
                if (fl.Thickness > 0) Add(fl.Material, fl.Material, Slab(outer, holes, top - fl.Thickness, fl.Thickness, "floor"), $"floor:{j}");
                // Floors and ceilings push -1 as Uncut so the measure below knows to take net area
                // as drawn volume over thickness.
                rows.Add((j, fl.Material, fl.Thickness, o.GrossArea, -1));
                if (fl.Thickness > 0)
                    foreach (var rect in thresholds)
                        Add(fl.Material, fl.Material, Prism.ExtrudeFootprint(Polygon2.EnsureCcw(rect), top - fl.Thickness, fl.Thickness, "threshold"), $"floor:{j}");
                top -= fl.Thickness;
            }
        }

        if (part == "ceiling" && spec.Ceiling is { Count: > 0 } ceilingLayers)
        {
            var (soffit, underHoles) = Ceiling(m, room, o, level);
            var holes = islands.Concat(underHoles).ToList();
            var bottom = soffit;                                // layers stack downward from the soffit
            for (var j = 0; j < ceilingLayers.Count; j++)
            {
                var cl = ceilingLayers[j];
                if (cl.Thickness > 0) Add(cl.Material, cl.Material, Slab(outer, holes, bottom - cl.Thickness, cl.Thickness, "ceiling"), $"ceiling:{j}");
                rows.Add((j, cl.Material, cl.Thickness, o.GrossArea, -1));
                bottom -= cl.Thickness;
            }
        }

        if (part == "walls" && spec.Walls is { Count: > 0 } wallLayers)
        {
            var soffit = Ceiling(m, room, o, level).Top;
            // An explicit wall height counts from the room's level; otherwise the walls run up to
            // the underside of the ceiling finish.
            var height = spec.WallHeight is { } h ? level + h : soffit - Thickness(spec.Ceiling);
            if (height - level < 1e-6)
                return new ElementGeometry([], null, null, ["The walls' finish has no height: the ceiling is at the floor."]);
            // The cut depth covers the deepest part of each layer, since a part may be thicker
            // than its layer.
            var total = wallLayers.Sum(l => Math.Max(l.Thickness, l.Parts is { Count: > 0 } ps ? ps.Max(p => p.Thickness ?? 0) : 0));
            var along = OpeningsAlong(m, storeyId, o);
            // each opening cut through the whole finish, a little beyond both of its faces
            var cuts = along.Select(x =>
            {
                // The cut starts 0.01 behind the finish line and reaches 0.01 beyond the whole
                // finish depth, on the side of the wall the room lies on, so both faces are
                // cleanly opened.
                var side = x.Off >= 0 ? 1 : -1;
                return Prism.ExtrudeFootprint(Polygon2.EnsureCcw(Rect(x.Frame, x.Opening.Along - x.Opening.Width / 2, x.Opening.Along + x.Opening.Width / 2,
                    x.Off - side * 0.01, x.Off + side * (total + 0.01))), x.Frame.Base + x.Opening.Sill, x.Opening.Height, "opening");
            }).OfType<Solid>().ToList();
            if (cuts.Count > 0 && booleans == null)
                errors.Add("Openings need the boolean library (manifold), missing here: the walls' finish is drawn uncut.");
            var linings = along.Select(Lining).OfType<RevealLining>().ToList();

            var depth = 0.0;                                    // how far the layer lies off the wall
            for (var j = 0; j < wallLayers.Count; j++)
            {
                var wl = wallLayers[j];
                var z0 = level;
                // Parts run up from the floor in order; a closing part of the layer's own material
                // with infinite height fills whatever height is left.
                foreach (var piece in (wl.Parts ?? []).Append(new FinishPart(wl.Material, double.PositiveInfinity)))
                {
                    // Once the pieces reach the wall finish's top, the later pieces are skipped.
                    if (z0 >= height - 1e-9) break;
                    var top = Math.Min(height, z0 + piece.Height);
                    var thick = piece.Thickness ?? wl.Thickness;
                    var hasThickness = thick > 0;
                    if (piece.Material.Length > 0 && top - z0 > 1e-9 && hasThickness)
                        foreach (var slab in WallSlabs(depth, depth + thick, z0, top - z0))
                        {
                            // Records the uncut band volume before the openings are subtracted;
                            // the net area later compares this with the drawn volume.
                            rows.Add((j, piece.Material, thick, 0, Measure.Volume(slab)));
                            var cut = slab;
                            if (cuts.Count > 0 && booleans != null)
                            {
                                // A failed boolean keeps the uncut slab and reports the error, so
                                // one bad opening does not lose the layer.
                                try { cut = booleans.Difference(slab, cuts, slab.Tag) ?? slab; }
                                catch (InvalidOperationException ex) { errors.Add(piece.Material + ": an opening could not be cut (" + ex.Message + ")."); }
                            }

                            Add(piece.Material, piece.Material, cut, $"walls:{j}");
                        }

                    if (piece.Material.Length > 0 && top - z0 > 1e-9)
                    {
                        // The gross wall area of this band is the net perimeter times the band
                        // height, recorded as a separate row with Uncut 0 so the sum of Uncut
                        // stays the band volumes.
                        rows.Add((j, piece.Material, thick, o.NetPerimeter * (top - z0), 0));
                        foreach (var lining in hasThickness ? linings : [])
                            foreach (var box in lining.Boxes(depth, depth + thick, z0, top, top >= height - 1e-9))
                            {
                                Add(piece.Material, piece.Material, box, $"walls:{j}");
                                reveals.Add((j, piece.Material, Measure.Volume(box)));
                            }
                    }

                    z0 = top;
                }

                depth += wl.Thickness;
            }
        }

        var result = new ElementGeometry(parts, [], [.. outer.Select(p => p.At(level))], errors.Count > 0 ? errors : null);

        // net area: drawn volume over thickness; for walls, the gross area less what the openings took, plus the reveals
        var measures = rows.GroupBy(x => (x.Layer, x.Material)).Select(gr =>
        {
            var id = MaterialId(gr.Key.Material);
            // Volumes are read back from the drawn parts by key and material id, so anything Add
            // dropped (null or about zero volume) counts as nothing.
            var volume = parts.Where(q => q.Key == $"{part}:{gr.Key.Layer}" && q.Material == id).Sum(q => Measure.Volume(q.Solid));
            var thickness = gr.First().Thickness;
            var gross = gr.Sum(x => x.Gross);
            // A zero, negative or NaN thickness cannot divide a volume into an area; NaN marks the
            // row so the loop below fills in its net area.
            if (!(thickness > 0))
                return new FinishMeasure(part, gr.Key.Layer, gr.Key.Material, 0, gross, double.NaN, 0);
            var revealed = reveals.Where(x => x.Layer == gr.Key.Layer && x.Material == gr.Key.Material).Sum(x => x.Volume);
            // A layer that only has a cut volume (Uncut >= 0) is a wall band: net area is gross
            // less the opened volume over thickness, plus the reveal volume over thickness.
            // Example: gross 30, thickness 0.02, uncut 0.6, drawn 0.56 of which reveals 0.02: 30 -
            // (0.6 - 0.54)/0.02 + 1 = 28 + 1 = 29.
            var net = gr.Any(x => x.Uncut < 0)
                ? volume / thickness
                : Math.Max(0, gross - (gr.Sum(x => x.Uncut) - (volume - revealed)) / thickness) + revealed / thickness;
            return new FinishMeasure(part, gr.Key.Layer, gr.Key.Material, thickness, gross, net, volume, revealed / thickness);
        }).ToList();

        // a layer without thickness takes its net share from the nearest layer that has one
        var below = part == "floor" ? 1 : -1;
        for (var i = 0; i < measures.Count; i++)
        {
            if (!double.IsNaN(measures[i].Net)) continue;
            var row = measures[i];
            var highest = measures.Max(y => y.Layer);
            // Searches outward one step at a time, first toward the next layer in the "below"
            // direction and then the other side, so the nearest layer with thickness wins and ties
            // go to the "below" side.
            var near = Enumerable.Range(1, highest + 1)
                .SelectMany(n => new[] { row.Layer + below * n, row.Layer - below * n })
                .Select(layer => measures.Where(y => y.Layer == layer && y.Thickness > 0).ToList())
                .FirstOrDefault(l => l.Count > 0);
            // With no such neighbour, or one with no gross area, the share is 1, so the net area
            // equals the gross area.
            var share = near is not { Count: > 0 } || !(near.Sum(y => y.Gross) > 1e-9)
                ? 1
                : near.Sum(y => y.Net) / near.Sum(y => y.Gross);
            measures[i] = row with { Net = row.Gross * share };
        }

        // The measures are tied to this geometry object; Measures reads them back for the
        // quantities.
        Built.AddOrUpdate(result, measures);
        return result;
    }

    public static List<FinishMeasure> Measures(ElementGeometry g) => g is null || !Built.TryGetValue(g, out var m) ? [] : m;

    /// <summary>The covering's base quantities from its facing layer, then one set per
    /// layer and material: thickness, gross and net area, net volume and, for walls, the
    /// reveals.</summary>
    public static IEnumerable<QuantitySet> Quantities(Entity e, ElementGeometry g, IModelView m)
    {
        var ms = Measures(g);
        if (ms.Count == 0) yield break;
        // the facing layer: the room-side one for walls, the first for floors and ceilings
        var facing = ms.Where(x => x.Layer == (e.Str("part") == "walls" ? ms.Max(y => y.Layer) : 0)).ToList();
        yield return new QuantitySet("Qto_CoveringBaseQuantities",
        [
            new Quantity("Width", ms.GroupBy(x => x.Layer).Sum(gr => gr.Max(x => x.Thickness)), "LENGTH"),
            new Quantity("GrossArea", facing.Sum(x => x.Gross), "AREA", "Gross area"),
            new Quantity("NetArea", facing.Sum(x => x.Net), "AREA", "Net area"),
        ]);
        foreach (var x in ms)
            yield return new QuantitySet("Zensaren_FinishLayerQuantities",
            [
                new Quantity("Width", x.Thickness, "LENGTH"),
                new Quantity("GrossArea", x.Gross, "AREA", "Gross area"),
                new Quantity("NetArea", x.Net, "AREA", "Net area"),
                new Quantity("NetVolume", x.Volume, "VOLUME", "Net volume"),
                ..x.Part == "walls" ? new[] { new Quantity("RevealArea", x.Reveals, "AREA", "Reveals") } : [],
            ], $"{x.Part}:{x.Layer}:{x.Material}", x.Material, Materials.Find(m, x.Material)?.Id);
    }
}
