using Zensaren.Geometry;
using Zensaren.Model;
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;

namespace Zensaren.Platform;

public static class FilterNumbers
{
    /// Relative closeness, measured against the larger of the two scales.
    public static bool Near(double a, double b) =>
        Math.Abs(a - b) <= 1e-9 * Math.Max(1.0, Math.Max(Math.Abs(a), Math.Abs(b)));

    /// The number a text begins with, or `null` where it begins with anything else.
    public static double? Leading(string? text)
    {
        var trimmed = text?.TrimStart();
        if (string.IsNullOrEmpty(trimmed)) return null;
        var sign = trimmed[0] is '-' or '\u2212' or '+' or '.';
        return (char.IsDigit(trimmed[0]) || (sign && trimmed.Length > 1 && (char.IsDigit(trimmed[1]) || trimmed[1] == '.'))) ? First(trimmed) : null;
    }

    /// The first number a text carries. A comma between digits reads as a decimal point unless exactly three digits follow it. A space or an apostrophe before exactly three digits groups thousands. Anything else between digits ends the number.
    public static double? First(string? text) => TryNumber(text, out var v) ? v : null;

    static bool TryNumber(string? text, out double value)
    {
        value = 0;
        if (string.IsNullOrEmpty(text)) return false;
        var i = 0;
        while (i < text.Length && !char.IsDigit(text[i])) i++;
        if (i >= text.Length) return false;
        // Stepping back onto the dot keeps a leading point, so "-.5" reads as -0.5.
        if (i > 0 && text[i - 1] == '.') i--; // `-.5`
        // A minus counts only when it is not preceded by a digit, so in "3-4" the number read is
        // 3, not -4.
        var negative = i > 0 && (text[i - 1] == '-' || text[i - 1] == '\u2212') && (i < 2 || !char.IsDigit(text[i - 2]));
        var sb = new StringBuilder();
        var dot = false;
        for (; i < text.Length; i++)
        {
            var c = text[i];
            if (char.IsDigit(c)) { sb.Append(c); continue; }
            // A mark not followed directly by a digit always ends the number, so a trailing comma
            // or dot is never taken in.
            if (!(i + 1 < text.Length && char.IsDigit(text[i + 1]))) break;
            // A group separator is skipped only before the decimal point and before exactly three
            // digits: "1 234" reads 1234, "1 23" reads 1.
            if (c is ' ' or '\u00A0' or '\u202F' or '\'' && sb.Length > 0 && !dot && ThreeDigitsFollow(text, i + 1)) continue;
            if (c == '.' && !dot) { dot = true; sb.Append('.'); }
            else if (c != ',' || dot) break;
            else if (!ThreeDigitsFollow(text, i + 1)) { dot = true; sb.Append('.'); }
        }
        // A number needs digits; a lone mark is none.
        if (sb.Length == 0 || sb.ToString() == ".") return false;
        // The sign is applied afterwards because only the decimal point is allowed here.
        if (!double.TryParse(sb.ToString(), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out value)) return false;
        if (negative) value = -value;
        // Digit runs long enough to overflow to infinity are refused rather than returned.
        return double.IsFinite(value);
    }

    /// Whether exactly three digits follow at `at`, so that a separator there groups thousands.
    internal static bool ThreeDigitsFollow(string s, int at)
    {
        var j = 0;
        while (at + j < s.Length && char.IsDigit(s[at + j])) j++;
        // Four or more digits, as in "1,2345", do not count, so such a comma becomes a decimal
        // point.
        return j == 3;
    }
}

/// Where an elevation stands: its marker's place on the plan and the extent of the line it draws.
public static class ElevationMarkers
{
    /// The elevation's ends, in metres along its own face.
    public const string MinKey = "extentMin";
    public const string MaxKey = "extentMax";

    /// An older marker offset: along, then depth.
    public const string ShiftKey = "markerShift";

    /// The marker's place: depth along the view direction, and along the face.
    public const string DepthKey = "markerDepth";
    public const string AlongKey = "markerAlong";

    /// An elevation's extent, or `null` where the view is not an elevation or its ends are not set apart.
    public static (double Min, double Max)? Extent(Entity view)
    {
        if (view.Str("kind") != "elevation"
            || view.NumOrNull(MinKey) is not { } lo || view.NumOrNull(MaxKey) is not { } hi || !(hi > lo)) return null;
        return (lo, hi);
    }

    /// The marker's place as stored. The old shift supplies the along where none is given, and it also supplies the depth offset.
    public static (double Along, double? Depth, double Shift) Placed(Entity view)
    {
        // A shift with fewer than two entries is ignored, and an entry that is not a number counts
        // as zero.
        var shift = view.Attrs[ShiftKey] is JsonArray a && a.Count >= 2
            ? (Json.Number(a[0]) ?? 0.0, Json.Number(a[1]) ?? 0.0)
            : (0.0, 0.0);
        return (view.NumOrNull(AlongKey) ?? shift.Item1, view.NumOrNull(DepthKey), shift.Item2);
    }

    /// The plane's standing off the front where none was given: 1.5 of the marker's size and 25 mm of paper beyond it, at the given scale.
    public static double DefaultDepth(double front, double size, double mmPerPaper) => front - (1.5 * size + 25) * mmPerPaper;

    /// The depth a view clips at, or `null` where its plane does not stand beyond `front`.
    public static double? Clip(Entity view, double front) => Placed(view).Depth is { } at && at > front + 1e-6 ? at : null;

    /// The view with its marker placed at `depth` and `along`. The old shift is folded into these keys, save a depth offset that has no depth to fold into.
    public static Entity Placed(Entity view, double? depth, double? along)
    {
        var attrs = view.CloneAttrs();
        // Read before the shift is removed, so an unset along keeps the value the old shift gave
        // it.
        var (storedAlong, storedDepth, offset) = Placed(view);
        attrs.Remove(ShiftKey);
        var a = Math.Round(along ?? storedAlong, 6);
        // An along of zero is dropped instead of stored, so an unmoved marker carries no key.
        if (Math.Abs(a) < 1e-9) attrs.Remove(AlongKey);
        else attrs[AlongKey] = a;
        // A null depth leaves any stored depth as it was.
        if (depth is { } d) attrs[DepthKey] = Math.Round(d, 6);
        else if (storedDepth is null && Math.Abs(offset) >= 1e-9) attrs[ShiftKey] = new JsonArray(0.0, offset);
        return view.With(attrs: attrs);
    }

    /// The view with its marker moved by `by` in plan.
    public static Entity Moved(IQueryContext q, Entity view, Vec2 by)
    {
        var (d, right) = Axes(view);
        var (along, depth, shift) = Placed(view);
        // Without a stored depth, the move starts from the depth the plan would draw, the default
        // less the old shift, so the marker does not jump. The scale defaults to 100, giving 0.1
        // metres per paper millimetre.
        var dep = depth ?? DefaultDepth(Views.ModelFront(q, view) ?? 0, SectionMarkers.Sizes(DraftingResources.Book(q.Model), view, Zensaren.Drawing.Standards.ResolveText(DraftingResources.Book(q.Model), new JsonObject())).Size, (view.NumOrNull("scale") ?? 100) / 1000.0) - shift;
        // Along the look direction the move changes depth, and across it the move changes along.
        return Placed(view, dep + Vec2.Dot(by, d), along + Vec2.Dot(by, right));
    }

    static (Vec2 D, Vec2 Right) Axes(Entity view)
    {
        var look = Views.Look(view) ?? new Vec2(0, -1);
        // The right axis is the look direction turned a quarter clockwise: looking (0,-1) gives
        // right (-1,0).
        return (look, new Vec2(look.Y, -look.X));
    }

    /// Whether an elevation sees the point: in front of its plane and within its extent, where it has one.
    public static bool Sees(ViewContext c, Vec3 p)
    {
        if (c.Kind != "elevation") return true;
        if (c.Frame.Depth(p) < -1e-6) return false;
        if (Extent(c.View) is not { } extent) return true;
        var (from, to) = extent;
        // The extent is measured from the face's zero, but the frame maps points from its origin,
        // so the origin's offset along right is taken off both ends.
        var origin = Vec3.Dot(c.Frame.Origin, c.Frame.Right);
        var u = c.Frame.Map(p).X;
        return u >= from - origin - 1e-6 && u <= to - origin + 1e-6;
    }

    /// Elevation markers on a plan. Each marker is the elevation's line plus a head symbol. Where no extent is set, the line spans the drawing's bounds.
    public static IEnumerable<ViewMark> Marks(ViewContext c, Zensaren.Drawing.TextStyle text)
    {
        if (c.Kind != "plan") yield break;
        var bounds = c.Drawing.Bounds;
        foreach (var view in c.Model.OfClass("ZensarenView").Where(v => v.Str("kind") == "elevation" && !Callouts.IsDetail(v)))
        {
            var (d, right) = Axes(view);
            var (size, textSize) = SectionMarkers.Sizes(c.Book, view, text);
            var span = size * c.Mm;
            Vec2[] corners = bounds is { } b
                ? [b.Lo, new Vec2(b.Hi.X, b.Lo.Y), b.Hi, new Vec2(b.Lo.X, b.Hi.Y)]
                : [];
            var extent = Extent(view);
            // With neither an extent nor drawing bounds there is nothing to span, so the marker is
            // skipped.
            if (extent is null && corners.Length == 0) continue;
            var (along, placedDepth, shift) = Placed(view);
            // The front is the bounds corner least far along the look direction; without bounds
            // the stored plane depth stands in.
            var front = corners.Length != 0 ? corners.Min(p => Vec2.Dot(p, d)) : view.Num("planeDepth", 0);
            var depth = placedDepth ?? DefaultDepth(front, size, c.Mm) - shift;
            Vec2 At(double t) => right * t + d * depth;
            // Without an extent, the line runs across the bounds and half a marker size past each
            // side.
            var (from, to) = extent ?? (corners.Min(p => Vec2.Dot(p, right)) - 0.5 * span, corners.Max(p => Vec2.Dot(p, right)) + 0.5 * span);
            var start = At(from);
            var end = At(to);
            var mark = new ViewMark(view.Id);
            mark.Line(start, end, "ELEVATION", Zensaren.Drawing.Views.Pens.Default.Overhead, "#000000", Zensaren.Drawing.LineStyles.DashOf("center"));
            var radius = span / 2;
            // The head sits at the line's middle shifted by along, drawn back by one radius so it
            // stays in front of the line.
            var head = At((from + to) / 2 + along) - d * radius;
            var symbol = SymbolSlots.SymbolFor(c.Model, "elevationHead", view);
            if (symbol != null)
            {
                SymbolSlots.Draw(c, mark, symbol, head, d, false, size / 10, "ELEVATION", "#000000", SymbolSlots.MarkTokens(c.Model, view, null));
            }
            else
            {
                mark.Polyline(ViewMark.Circle(head, radius, 32), true, "ELEVATION", Zensaren.Drawing.Views.Pens.Default.Seen, "#000000", null);
                Vec2[] arrow = [head + d * (1.6 * radius), head + right * (0.8 * radius), head - right * (0.8 * radius)];
                mark.Fills.Add(([arrow], "#000000"));
                mark.Polyline(arrow, true, "ELEVATION", Zensaren.Drawing.Views.Pens.Default.Seen, "#000000", null);
                var away = d * -1;
                // Labels above or below the head get an extra 0.6 text height so the text clears
                // the circle.
                var gap = radius + 0.3 * radius + (Math.Abs(away.Y) > 0.5 ? 0.6 * textSize * c.Mm : 0);
                var anchor = away.X > 0.5 ? "start" : away.X < -0.5 ? "end" : "middle";
                mark.Text(new Zensaren.Drawing.Views.PenText(head + away * gap, view.Name, textSize, 0, anchor, "middle", false, text.Font, false), "#000000");
            }
            mark.Snaps.AddRange([start, end]);
            mark.Data = new JsonObject
            {
                ["ends"] = new JsonArray(
                    new JsonArray(Math.Round(start.X, 6), Math.Round(start.Y, 6)),
                    new JsonArray(Math.Round(end.X, 6), Math.Round(end.Y, 6))),
                ["right"] = new JsonArray(Math.Round(right.X, 9), Math.Round(right.Y, 9)),
                ["min"] = Math.Round(from, 6),
                ["max"] = Math.Round(to, 6),
                ["own"] = extent.HasValue,
                ["symbol"] = new JsonArray(Math.Round(head.X, 6), Math.Round(head.Y, 6)),
                ["depth"] = Math.Round(depth, 6),
                ["along"] = Math.Round(along, 6),
            };
            yield return mark;
        }
    }

    /// Hands an elevation to the engine's move: its marker goes where the placement takes it in plan;
    /// a copy is the view duplicated, its marker so moved.
    sealed class MarkerPlacement : IElementPlacement
    {
        public bool Handles(Entity e) => e.Class == Views.Class && e.Str("kind") == "elevation";

        public void Transform(ICommandContext ctx, Entity e, Placement2D t, IReadOnlySet<string> moving)
        {
            Pins.Refuse([e]);
            ctx.Replace(Moved(new Reading(ctx), e, By(e, t)));
        }

        public string Copy(ICommandContext ctx, Entity e, Placement2D t)
        {
            var copy = Views.Duplicate(ctx, e.Id, null, null, false).Copy;
            ctx.Replace(Moved(new Reading(ctx), copy, By(e, t)));
            return copy.Id;
        }

        /// How far the placement takes the marker's stored place.
        static Vec2 By(Entity e, Placement2D t)
        {
            var (d, right) = Axes(e);
            var at = d * (Placed(e).Depth ?? 0) + right * Placed(e).Along;
            return t.Point(at) - at;
        }
    }

    /// A command's model read as a query: the bodies its classes make, for the model's front.
    sealed class Reading(ICommandContext ctx) : IQueryContext
    {
        public IModelView Model => ctx.Model;
        public IServices Services => ctx.Services;
        public ElementGeometry? Geometry(string id) =>
            ctx.Model.Get(id) is { } e ? ctx.Services.Get<IGeometryProducers>()?.Geometry(e.Class)?.Invoke(e, ctx.Model, ctx.Services) : null;
        public IReadOnlyList<QuantitySet> Quantities(string id) => [];
        public ClassDescriptor? Describe(string cls) => null;
    }

    public static void Register(IModuleRegistry r)
    {
        r.Service<IElementPlacement>(new MarkerPlacement());
        r.Command("view.moveMarker", "Move elevation marker", (ctx, a) => {
            var e = ctx.Model.Get((string?)a["id"] ?? "") is { Class: "ZensarenView" } v && v.Str("kind") == "elevation" ? v
                : throw new CommandException("Only an elevation's marker is moved this way.");
            double? Metres(string key) => a[key] is null ? null
                : Json.Number(a[key]) is { } n && double.IsFinite(n) ? n : throw new CommandException("A marker's place is in metres.");
            // Runs before the replace, so a refused elevation is never changed.
            Pins.Refuse([e]);
            ctx.Replace(Placed(e, Metres("depth"), Metres("along")));
            return null;
        });
        // The elevation's ends, in face metres: a null removes one, and both must be set or neither.
        r.Command("view.setExtent", "Elevation extent", (ctx, a) => {
            var e = ctx.Model.Get((string?)a["id"] ?? "") is { Class: "ZensarenView" } v && v.Str("kind") == "elevation" ? v
                : throw new CommandException("Only an elevation's line is stretched or shortened.");
            var attrs = e.CloneAttrs();
            foreach (var (key, name) in (ReadOnlySpan<(string, string)>)[("min", MinKey), ("max", MaxKey)])
                if (a.ContainsKey(key)) { if (a[key] is null) attrs.Remove(name); else attrs[name] = Math.Round(Json.Number(a[key]) is { } n && double.IsFinite(n) ? n : throw new CommandException("An elevation's end is a length."), 6); }
            // Checked on the result of the update, so giving only one end is accepted where the
            // other is already stored.
            if ((Json.Number(attrs[MinKey])) is var lo && (Json.Number(attrs[MaxKey])) is var hi)
            {
                if ((lo is null) != (hi is null)) throw new CommandException("An elevation reaches between two ends: give both.");
                // Ends must be at least 0.01 apart and in order; reversed ends are refused too.
                if (lo is { } l && hi is { } h && h - l < 0.01) throw new CommandException("An elevation's ends must lie apart, the first before the second.");
            }
            ctx.Replace(e.With(attrs: attrs));
            return null;
        });
    }
}
