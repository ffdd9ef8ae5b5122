/*
 * Turns command arguments into bar and run entities and draws those entities back into views. Both
 * commands run the shared argument checks in Bar, add their own fields, then name and store the
 * entity through Add. When a view is drawn, Marks collects the column cages' marks and the drawn
 * bars' marks. As it goes it gathers one label request per element, and only then places every
 * label.
 */
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Rebar;

/// <summary>The rebar module: bars and runs of bars drawn in views, column cages set on their types, their
/// bodies, bending schedules and BVBS export, the bars' marks in views, and bars following their hosts.</summary>
public sealed class RebarModule : IZensarenModule, IViewAnnotations
{
    public string Id => "rebar";
    public string Name => "Rebar";

    public void Register(IModuleRegistry r)
    {
        // Fields shared by bars and runs; a run also gets a step of at least 0.01.
        FieldDescriptor[] common =
        [
            new("shape", "Shape", "text"), new("diameter", "Diameter", "length", 0.006, 0.040),
            new("count", "Bars", "number", 1, Rebars.MaxCount), new("mark", "Mark", "number", 1),
            new(Rebars.PartitionKey, "Partition", "text"), new("excludeSchedule", "Left out of the schedule", "bool"),
        ];
        r.Class(new ClassDescriptor(Rebars.Class, "Bar", common, "#c0392b", "element"));
        r.Class(new ClassDescriptor(Rebars.RunClass, "Run of bars", [.. common, new("step", "Step", "length", 0.01)], "#c0392b", "element"));
        RebarBvbs.Register(r);
        RebarBodies.Register(r);
        RebarSchedule.RegisterTemplate(r);
        r.Service<IScheduleSource>(new RebarSchedule());
        r.Service<ISplitFollower>(new RebarParts());
        r.Service<IDeletionFollowers>(new RebarHosts());
        r.Service<IViewAnnotations>(this);

        // Only the setting is done; the command answers nothing.
        r.Command("setColumnBars", "Column bars", (ctx, a) => { ColumnBars.Set(ctx, a); return null; });

        r.Command("addRebar", "Bar", (ctx, a) =>
        {
            var (attrs, partition) = Bar(ctx, a);
            attrs["at"] = Rebars.J(Args.Point(a, "x", "y"));
            // A count outside 1 to MaxCount is refused, not clamped; a valid one is rounded to a
            // whole number.
            if (Json.Number(a["count"]) is { } n)
                attrs["count"] = n is >= 1 and <= Rebars.MaxCount ? Math.Round(n) : throw new CommandException($"A bar is laid 1 to {Rebars.MaxCount} times.");
            if (a["array"] is JsonObject arr)
            {
                // Only nx and ny are range-checked. The whole array object, dx and dy included, is
                // copied as given.
                foreach (var k in new[] { "nx", "ny" })
                    if (Json.Number(arr[k]) is { } c && c is < 1 or > Rebars.MaxArray) throw new CommandException($"An array holds 1 to {Rebars.MaxArray} copies each way.");
                attrs["array"] = arr.DeepClone();
            }
            // Step and depth are stored as given, with no range check.
            foreach (var k in new[] { "step", "depth" }) if (Json.Number(a[k]) is { } v) attrs[k] = v;
            if (a["across"] is JsonArray across) attrs["across"] = across.DeepClone();
            var e = Add(ctx, Rebars.Class, attrs, partition);
            return new JsonObject { ["id"] = e.Id, ["mark"] = Rebars.Mark(e), ["label"] = Rebars.Label(e, Rebars.SpecOf(e)) };
        });

        r.Command("addRebarRun", "Run of bars", (ctx, a) =>
        {
            var (attrs, partition) = Bar(ctx, a);
            var (start, end) = (Args.Point(a, "x1", "y1"), Args.Point(a, "x2", "y2"));
            // Ends closer than a millimetre are refused, so the run's path has length to place
            // bars along.
            if ((end - start).Length < 0.001) throw new CommandException("A run needs two ends apart.");
            attrs["start"] = Rebars.J(start);
            attrs["end"] = Rebars.J(end);
            if (Json.Number(a["rise"]) is { } rise) attrs["rise"] = rise;
            if (Json.Number(a["step"]) is { } step) attrs["step"] = step > 0 ? step : throw new CommandException("The step between bars is more than nothing.");
            if (a["zones"] is JsonArray zones) attrs["zones"] = zones.DeepClone();
            // Unlike addRebar, a run's count is clamped into 1 to MaxCount instead of refused: 0
            // becomes 1.
            if (Json.Number(a["count"]) is { } n) attrs["count"] = Math.Clamp(Math.Round(n), 1, Rebars.MaxCount);
            var e = Add(ctx, Rebars.RunClass, attrs, partition);
            var run = Rebars.RunOf(e, Rebars.SpecOf(e));
            // "bars" is the places along the path times the bars at each place, for example 8
            // places × 2 = 16.
            return new JsonObject { ["id"] = e.Id, ["mark"] = Rebars.Mark(e), ["bars"] = run.Positions.Count * Rebars.Count(e), ["label"] = run.Count };
        });
    }

    /// <summary>What a bar and a run share: the view they are drawn in, the shape and its dimensions, the diameter,
    /// hooks, turn and mirrors, how it shows, its steel, and its partition.</summary>
    private static (JsonObject Attrs, string Partition) Bar(ICommandContext ctx, JsonObject a)
    {
        var view = Views.Find(ctx.Model, (string?)a["viewId"] ?? "") ?? throw new CommandException("Bars are drawn in a view: which? (viewId)");
        var attrs = new JsonObject { ["viewId"] = view.Id };
        // A shape defined in the same call is registered before the shape name is checked, so
        // IsShape already knows it.
        if (a["shapeDef"] is JsonObject def)
        {
            RebarShapeData.Register(def);
            attrs["shapeDef"] = def.DeepClone();
        }
        var shape = (string?)a["shape"] ?? "straight";
        if (!RebarShapes.IsShape(shape)) throw new CommandException($"„{shape}” is not a bar shape (straight, L, U, stirrup, dot, polyline, or one of the project's).");
        attrs["shape"] = shape;
        if (a["params"] is JsonObject p)
        {
            // A missing or non-numeric dimension fails the same way as a zero or negative one.
            foreach (var (k, v) in p)
                if (Json.Number(v) is not > 0) throw new CommandException($"The shape's „{k}” is a length of more than nothing.");
            attrs["params"] = p.DeepClone();
        }
        if (a["vertices"] is JsonArray vs) attrs["vertices"] = new JsonArray([.. vs.Select(v => Rebars.J(Args.PointOf(v)))]);
        if (Json.Number(a["diameter"]) is { } d)
            attrs["diameter"] = d is >= 0.006 and <= 0.040 ? d : throw new CommandException("A bar is between 6 and 40 mm thick.");
        foreach (var k in new[] { "rotation", "bendRadius" }) if (Json.Number(a[k]) is { } v) attrs[k] = v;
        // A flag is taken only when it is a JSON boolean; anything else leaves it unset.
        foreach (var k in new[] { "mirrorX", "mirrorY", "excludeSchedule" }) if (a[k] is JsonValue b && b.TryGetValue(out bool yes)) attrs[k] = yes;
        if (a["hooks"] is JsonObject hooks) attrs["hooks"] = hooks.DeepClone();
        if ((string?)a["view"] is { } shown) attrs["view"] = Rebars.Views.Contains(shown) ? shown : throw new CommandException($"A bar is drawn from the {string.Join(", ", Rebars.Views)}.");
        if ((string?)a["show"] is { } show) attrs["show"] = Rebars.Shows.Contains(show) ? show : throw new CommandException($"A bar shows {string.Join(", ", Rebars.Shows)}.");
        if ((string?)a["steel"] is { Length: > 0 } steel) attrs["steel"] = steel;
        if ((string?)a["host"] is { } host) attrs["host"] = ctx.Model.Get(host) is not null ? host : throw new CommandException("The host is not in the project.");
        // A missing partition is kept as the empty string, and only a non-empty partition is
        // stored on the bar.
        var partition = ((string?)a[Rebars.PartitionKey])?.Trim() ?? "";
        if (partition.Length > 0) attrs[Rebars.PartitionKey] = partition;
        // A mark below 1 or missing falls back to the next free mark in the bar's partition.
        attrs["mark"] = Json.Number(a["mark"]) is { } mark && mark >= 1 ? Math.Round(mark) : Rebars.NextMark(ctx.Model, partition);
        return (attrs, partition);
    }

    private static Entity Add(ICommandContext ctx, string cls, JsonObject attrs, string partition)
    {
        var e = new Entity(ctx.NewId(), cls, "", attrs);
        // The entity is built before it is named, because the mark and label are read from its
        // attributes. For example, partition "P1" and mark 3 give "P1 3: …".
        e = e with { Name = $"{(partition.Length > 0 ? partition + " " : "")}{Rebars.Mark(e)}: {(cls == Rebars.RunClass ? Rebars.RunOf(e, Rebars.SpecOf(e)).Count : Rebars.Label(e, Rebars.SpecOf(e)))}" };
        ctx.Add(e);
        return e;
    }

    /// <summary>The column cages' and the drawn bars' marks in the view, and their labels placed.</summary>
    public IEnumerable<ViewMark> Marks(ViewContext c)
    {
        var st = RebarSettings.Of(c.Model);
        var labels = new List<LabelRequest>();
        // ToList runs the lazy Drawn iterator to the end, so every label request is in the list
        // before Place reads it.
        var marks = ColumnBars.Marks(c, st, labels).Concat(Drawn(c, st, labels)).ToList();
        RebarLabels.Place(c, st, labels);
        return marks;
    }

    /// <summary>The bars and runs laid in this view, where they were laid: a bar's shape at its point and at its
    /// array's copies, a run's at each of its bars' places along its path; a bar seen end on is a dot.</summary>
    private static IEnumerable<ViewMark> Drawn(ViewContext c, RebarSettings st, List<LabelRequest> labels)
    {
        // A 3D view, or any other kind Shows refuses, draws no bars at all.
        if (!Rebar3D.Shows(c, out var limit, out _)) yield break;
        // Hiding the layer in the view hides all drawn bars and runs, and their labels too.
        if ((c.View.Attrs["hiddenLayers"] as JsonArray)?.Any(x => (string?)x == "Bare_Longitudinale") == true) yield break;
        foreach (var e in Rebars.On(c.Model, c.View.Id, Rebars.Class).Concat(Rebars.On(c.Model, c.View.Id, Rebars.RunClass)))
        {
            var spec = Rebars.SpecOf(e);
            var run = e.Class == Rebars.RunClass ? Rebars.RunOf(e, spec) : default;
            var (nx, dx, ny, dy) = Rebars.Array(e);
            // A run's positions are distances along its path, turned into fractions of the path
            // for PointAt; a path of zero length puts every bar at its start. A bar uses its array
            // instead: nx = 2, dx = 0.2, ny = 1 gives At and At + (0.2, 0).
            List<Vec2> places = run.Path is { } path
                ? [.. run.Positions.Select(x => path.PointAt(path.Length > 0 ? x / path.Length : 0))]
                : [.. from i in Enumerable.Range(0, nx) from j in Enumerable.Range(0, ny) select Rebars.At(e) + new Vec2(i * dx, j * dy)];
            var line = RebarBodies.Sample(RebarShapes.Segments(spec));
            var (dots, ends) = (new List<Vec2>(), new List<(Vec2 A, Vec2 B)>());
            // The limit is checked before each place, so the last place taken still adds all of
            // its pieces.
            foreach (var p in places.TakeWhile(_ => dots.Count + ends.Count < limit))
                if (spec.Shape == "dot") dots.Add(p);
                else for (int i = 0; i + 1 < line.Count; i++) ends.Add((p + line[i], p + line[i + 1]));
            var mark = new ViewMark(e.Id);
            var layer = Rebar3D.Draw(mark, c, st, dots, ends, spec.Diameter, "Bare_Longitudinale");
            var kind = run.Path is not null ? "runs" : spec.Shape == "stirrup" ? "stirrups" : "bars";
            // A run counts its places times the bars at each place; a bar counts through Pieces.
            var count = run.Path is not null ? run.Positions.Count * Rebars.Count(e) : Rebars.Pieces(e);
            var style = LabelStyle.Resolve(kind, st);
            // A run's step text comes from the run; a bar writes its own step, 0.15 by default,
            // giving "150".
            var note = style.Text(new LabelFacts(count.ToString(System.Globalization.CultureInfo.InvariantCulture), spec.Diameter,
                run.Plan ?? RebarShapes.Mm(e.NumOrNull("step") ?? 0.15), RebarShapes.Length(spec), Rebars.Mark(e), e.Str("steel") ?? st.Steel));
            // A place stored on the bar itself wins over the one kept in the view under "id:kind".
            labels.Add(new LabelRequest(mark, e.Id, kind, style, note, Rebars.Mark(e), layer, ends, dots,
                RebarLabels.AlongOf(ends), Rebars.LabelPlaceOf(e) ?? RebarLabels.PlacedOn(c.View, e.Id, kind)));
            yield return mark;
        }
    }
}
