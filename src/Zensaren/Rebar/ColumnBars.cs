using System.Globalization;
using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Structure;
using static Zensaren.Model.Json;
using static Zensaren.Platform.Args;

namespace Zensaren.Rebar;

/// <summary>
/// An IfcColumn's longitudinal cage, set on its IfcColumnType: bars spread round the faces of a rectangular section,
/// the corners included, inside the ties. Where another column stands on this one's top, the bars run the storey's
/// height plus a lap into it as starter bars; where none does (or the type says so), they stop under the top cover and
/// turn a 90-degree hook towards the middle.
/// </summary>
/// <remarks>
/// Drawn on the plan of the column's storey and on cuts through the column, and listed in the schedule.
/// </remarks>
public static class ColumnBars
{
    /// <summary>Columns whose base lies within this, in metres, of another's top stand on it.</summary>
    public const double Tolerance = 0.05;

    /// <summary>The cage set on the column's type, if it has one.</summary>
    public static ColumnBarsSpec SpecOf(IModelView m, Entity e) =>
        m.RelatingOf(e.Id, "IfcRelDefinesByType") is { } type ? ColumnBarsSpec.Of(type) : null;

    /// <summary>Computed on demand from the section, the lie and the storey.</summary>
    /// <returns>The cage and how long each bar runs.</returns>
    public static Laid Of(IModelView m, Entity e, Bases? bases = null)
    {
        if (e.Class != "IfcColumn" || SpecOf(m, e) is not { Enabled: true } spec) return null;
        var (section, _, height) = Structure.Columns.Spec(m, e);
        if (section.Kind != "rectangle" || height <= 1e-6) return null;

        var stirrups = TypeStirrups.SpecOf(m, e) ?? StirrupSpec.Default();
        // Cover is measured to the bar's centre: the concrete cover, plus the tie's diameter when
        // ties are drawn, plus half the bar. For example, 0.030 + 0.008 + 0.016/2 = 0.046, so a
        // 0.30 m face leaves halfW = 0.104.
        var cover = stirrups.Cover + (stirrups.Enabled ? stirrups.Diameter : 0) + spec.Diameter / 2;
        var halfW = section.Width / 2 - cover;
        var halfD = section.Depth / 2 - cover;
        // A section too small for the cover has no room for bars, so it gets no cage.
        if (halfW <= 0 || halfD <= 0) return null;

        var at = AtOf(e);
        var z = BaseOf(m, e);
        var rotation = e.Num("rotation") * Math.PI / 180;
        // u runs along the section's width and v across it, both turned by the column's rotation
        // in degrees.
        var u = new Vec2(Math.Cos(rotation), Math.Sin(rotation));
        var v = new Vec2(-Math.Sin(rotation), Math.Cos(rotation));
        var per = spec.PerFace;
        var points = new List<Vec2>();                          // around the face
        // The bottom face holds all `per` points, corners included. The right and top faces skip
        // the corner already placed. The left face also leaves out the first corner, so a cage
        // holds 4 * per - 4 bars; for example, per = 3 gives 8.
        foreach (var x in Rebar3D.Spread(per, -halfW, halfW)) points.Add(new Vec2(x, -halfD));
        foreach (var y in Rebar3D.Spread(per, -halfD, halfD).Skip(1)) points.Add(new Vec2(halfW, y));
        foreach (var x in Rebar3D.Spread(per, -halfW, halfW).Reverse().Skip(1)) points.Add(new Vec2(x, halfD));
        foreach (var y in Rebar3D.Spread(per, -halfD, halfD).Reverse().Skip(1).Take(per - 2)) points.Add(new Vec2(-halfW, y));

        // Where another column stands on this one's top, the bars run on past it as starter bars; where none does, they
        // stop under the top cover, hooked towards the middle. A top end given on the type (its Top) overrides the
        // detection: "hooks" always hooks, "auto" looks for the column above.
        var top = height - cover;
        // The column-base lookup is built only when detection is needed. When this is false, the
        // bars run straight through the storey height plus the lap.
        var hooked = spec.Top == "hooks" || (spec.Top == "auto" && !Continues(bases ??= new Bases(m), e, at, u, v, section.Width / 2, section.Depth / 2, z + height));
        if (!hooked)
            return new Laid(e, spec,
                points.Select(p => { var q = at + u * p.X + v * p.Y; return new[] { q.At(z), q.At(z + height + spec.Lap) }; }).ToList(),
                Enumerable.Repeat(height + spec.Lap, points.Count).ToList());

        // Hooks stop under the top cover, so each bar is `top` long plus its hook.
        var hook = RebarShapes.HookLength(spec.Diameter);
        var tails = points.Select(p =>
        {
            // A bar sits on a face across u when it lies proportionally farther out in x than in
            // y. The 1e-9 lets the corners count as on those faces.
            var acrossU = Math.Abs(p.X) / halfW >= Math.Abs(p.Y) / halfD - 1e-9;   // on the faces across u, corners included
            // A hook never reaches past the opposite bar line; for example, with halfW = 0.104 it
            // is capped at 0.208 m.
            return (acrossU, length: Math.Min(hook, 2 * (acrossU ? halfW : halfD)));
        }).ToList();

        return new Laid(e, spec, points.Select((p, i) =>
        {
            var q = at + u * p.X + v * p.Y;
            // The hook turns inwards, square to the bar's face, no longer than the section across.
            var side = tails[i].acrossU ? u * -Math.Sign(p.X) : v * -Math.Sign(p.Y);
            return new[] { q.At(z), q.At(z + top), (q + side * tails[i].length).At(z + top) };
        }).ToList(), tails.Select(t => top + t.length).ToList(), Hooked: true);
    }

    /// <summary>Is another column standing on this one's top? (Its base at the level of this one's top, within its section.)</summary>
    private static bool Continues(Bases bases, Entity e, Vec2 at, Vec2 u, Vec2 v, double hw, double hd, double topZ)
    {
        foreach (var (other, baseZ, id) in bases.Near(topZ))
        {
            // A column's own entry is passed over.
            if (id == e.Id) continue;
            var d = other - at;
            // The other column's base point must fall inside this section's half-width and
            // half-depth, allowing 1e-6 of slack.
            if (Math.Abs(Vec2.Dot(d, u)) <= hw + 1e-6 && Math.Abs(Vec2.Dot(d, v)) <= hd + 1e-6) return true;
        }
        return false;
    }

    /// <summary>The plan view's longitudinal bar dots and a section cut's ends, for each column, with their labels.</summary>
    public static IEnumerable<ViewMark> Marks(ViewContext c, RebarSettings st, List<LabelRequest> labels)
    {
        var m = c.Model;
        if (!Rebar3D.Shows(c, out var limit, out var plan)) yield break;
        var hidden = (c.View.Attrs["hiddenLayers"] as JsonArray)?.Select(x => (string?)x).OfType<string>().ToHashSet() ?? [];
        // With the longitudinal bar layer hidden, this view draws nothing from this class.
        if (hidden.Contains("Bare_Longitudinale")) yield break;
        // One lookup is built per view and shared by every column's Of call, instead of being
        // rebuilt each time.
        var bases = new Bases(m);
        foreach (var e in m.OfClass("IfcColumn"))
        {
            if (Of(m, e, bases) is not { } laid) continue;
            // A plan shows only the columns whose storey matches the view's storey.
            if (plan && Spatial.StoreyOf(m, e.Id)?.Id != c.View.Str("storeyId")) continue;   // the plan: this level's columns only

            var (dots, ends) = Rebar3D.Project(c, laid.Bars, limit, plan);
            // A column that projects to nothing in this view gets no mark and no label.
            if (dots.Count == 0 && ends.Count == 0) continue;
            var id = e.Id + ":columnBars";
            var mark = new ViewMark(id);
            var layer = Rebar3D.Draw(mark, c, st, dots, ends, laid.Spec.Diameter, "Bare_Longitudinale");

            var style = LabelStyle.Resolve("columnBars", st, laid.Spec.Label);
            var note = style.Text(new LabelFacts((laid.Bars.Count).ToString(CultureInfo.InvariantCulture), laid.Spec.Diameter,
                Length: laid.Length, Mark: laid.Spec.Mark, Steel: st.Steel));
            labels.Add(new LabelRequest(mark, e.Id, "columnBars", style, note, laid.Spec.Mark, layer, ends, dots,
                RebarLabels.AlongOf(ends), RebarLabels.PlacedOn(c.View, e.Id, "columnBars")));
            yield return mark;
        }
    }

    /// <summary>The schedule's rows.</summary>
    public static IEnumerable<RebarSchedule.Entry> Entries(IModelView m) => Owned(m).Select(x => x.Entry);

    /// <summary>The same rows, each with the column it belongs to.</summary>
    public static IEnumerable<(Entity Column, RebarSchedule.Entry Entry)> Owned(IModelView m)
    {
        var bases = new Bases(m);
        foreach (var e in m.OfClass("IfcColumn"))
            if (Of(m, e, bases) is { } laid)
                foreach (var same in laid.Lengths.GroupBy(x => Math.Round(x, 4)))   // a hooked cage holds two lengths
                {
                    // An empty string stands for no partition, the same as in HighestMark and Set.
                    var partition = m.RelatingOf(e.Id, "IfcRelDefinesByType")?.Str("columnBarsPartition")?.Trim() ?? "";
                    yield return (e, new RebarSchedule.Entry(laid.Spec.Mark, laid.Spec.Diameter,
                        laid.Hooked ? "L bar" : "Straight bar", same.Count(), same.First(), true, partition));
                }
    }

    /// <summary>The highest mark among the column types of a partition (0 when none): the next one's start.</summary>
    public static int HighestMark(IModelView m, string partition = "") => m.OfClass("IfcColumnType")
        .Where(t => (t.Str("columnBarsPartition")?.Trim() ?? "") == partition).Select(t => ColumnBarsSpec.Of(t)?.Mark ?? 0).DefaultIfEmpty(0).Max();

    /// <summary>Edits an IfcColumnType's longitudinal cage.</summary>
    public static void Set(ICommandContext ctx, JsonObject a)
    {
        var type = ctx.Model.Get((string?)a["id"] ?? "");
        if (type is null || type.Class != "IfcColumnType")
            throw new CommandException("Longitudinal bars are set on a column type (a beam's are drawn by hand).");
        var spec = ColumnBarsSpec.Of(type) ?? ColumnBarsSpec.Default();
        bool Bool(string k, bool d) => a[k] is JsonValue v && v.TryGetValue<bool>(out var b) ? b : d;

        var enabled = Bool("enabled", spec.Enabled);
        // A fractional count is rounded before the 2–20 check.
        var perFace = (int)Math.Round(Number(a["perFace"]) ?? spec.PerFace);
        if (perFace is < 2 or > 20) throw new CommandException("A column has 2 to 20 bars on each face (its corners counted).");
        var diameter = Number(a["diameter"]) ?? spec.Diameter;
        // Diameters and lengths are in metres, so 0.006 to 0.040 is 6 to 40 mm.
        if (diameter is < 0.006 or > 0.040) throw new CommandException("A bar is between 6 and 40 mm thick.");
        var lap = Number(a["lap"]) ?? spec.Lap;
        if (lap is < 0 or > 5) throw new CommandException("The starter bars run 0 to 5 m past the top.");

        var partition = a.ContainsKey("partition") ? (((string?)a["partition"]) ?? "").Trim() : (type.Str("columnBarsPartition")?.Trim() ?? "");
        // Moving a type to another partition drops its old mark unless a mark is given explicitly.
        var moved = partition != (type.Str("columnBarsPartition")?.Trim() ?? "");   // a new partition takes a new mark
        var mark = (int)(Number(a["mark"]) ?? (moved ? 0 : spec.Mark));
        // An enabled cage always ends up with a positive mark. A disabled one may keep 0.
        if (enabled && mark <= 0) mark = Rebars.NextMark(ctx.Model, partition);
        var top = (string?)a["top"] ?? spec.Top;
        if (!ColumnBarsSpec.Tops.Contains(top))
            throw new CommandException("A column's bars end as starter bars, with hooks, or by the column above (auto).");
        var label = a.ContainsKey("label") ? LabelStyle.Patch(spec.Label, a["label"]) : spec.Label;

        var attrs = type.CloneAttrs();
        // The partition attribute is removed rather than stored empty, so readers treat it as
        // absent.
        if (partition.Length > 0) attrs["columnBarsPartition"] = partition; else attrs.Remove("columnBarsPartition");
        attrs["bars"] = new ColumnBarsSpec(enabled, perFace, diameter, lap, mark, label, top).ToJson();
        // The type is replaced with an edited copy of its attributes, never modified in place.
        ctx.Replace(type.With(attrs: attrs));
    }

    /// <summary>One column's cage: the bars laid on the element, each bar's actual length and whether the ends are
    /// hooked rather than starter bars.</summary>
    /// <param name="Lengths">How long each bar comes out: hooked bars may run different lengths.</param>
    /// <param name="Hooked">Are the ends hooked (no column above) rather than starter bars?</param>
    public sealed record Laid(Entity Element, ColumnBarsSpec Spec, List<Vec3[]> Bars, IReadOnlyList<double> Lengths, bool Hooked = false)
    {
        /// <summary>
        /// The label shows the longest bar in the cage.
        /// </summary>
        public double Length => Lengths.Max();
    }

    /// <summary>The columns' bases by height: which columns stand at a level.</summary>
    public sealed class Bases
    {
        private readonly ILookup<long, (Vec2 At, double Z, string Id)> _byLevel;

        public Bases(IModelView m) => _byLevel = m.OfClass("IfcColumn")
            .Where(o => o.Attrs["at"] is not null)   // a column kept with its file's body has no point to stand at
            .Select(o => (At: AtOf(o), Z: BaseOf(m, o), o.Id)).ToLookup(x => Key(x.Z));
        /// <summary>
        /// Levels are bucketed at the tolerance's width. For example, z = 3.02 falls in bucket 60.
        /// </summary>
        private static long Key(double z) => (long)Math.Floor(z / ColumnBars.Tolerance);

        /// <summary>The columns whose base is within the tolerance of height z (any plan position: who is asked first filters).</summary>
        public IEnumerable<(Vec2 At, double Z, string Id)> Near(double z)
        {
            var k = Key(z);
            // Any base within the tolerance of z lies in bucket k or one of its neighbours. The
            // exact distance test then drops the rest.
            return _byLevel[k - 1].Concat(_byLevel[k]).Concat(_byLevel[k + 1]).Where(x => Math.Abs(x.Z - z) <= ColumnBars.Tolerance);
        }
    }

    private static Vec2 AtOf(Entity e) => PointOf(e.Attrs["at"]);
    private static double BaseOf(IModelView m, Entity e) => Spatial.Base(m, e);
}
