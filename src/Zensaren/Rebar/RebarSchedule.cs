using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Rebar;

/// <summary>
/// Bar bending schedule as a user-authored view (DATA.md §13.6): a `ZensarenSchedule` with
/// <c>sourceClass: "ZensarenRebar"</c> groups bars by mark (<c>rebarMark</c>, size and shape as in the drawing) and
/// totals count, length and mass — numbers in the user's unit and rounding via the format options. The
/// <see cref="IScheduleSource"/> below stays for projects that haven't migrated.
/// </summary>
public sealed class RebarSchedule : IScheduleSource
{
    public string Kind => "rebar";
    public string Label => "Bar bending schedule";

    public const string TemplateFields = """
        {
          "source": "rebar", "groupBy": ["rebarPartition", "rebarMark", "rebarVariant"], "groupColumns": false, "count": false, "totals": "always",
          "sort": ["rebarPartition", "rebarMark", "rebarLength"],
          "subtotals": ["rebarDiameter"],
          "columns": [
            { "field": "rebarMark", "heading": "Mark", "aggregate": "first" },
            { "field": "rebarDiameter", "heading": "Ø (mm)", "aggregate": "first", "format": "0.###" },
            { "field": "rebarShape", "heading": "Shape", "aggregate": "first" },
            { "field": "rebarCount", "heading": "No.", "aggregate": "sum", "decimals": 0 },
            { "field": "rebarLength", "heading": "Length (m)", "aggregate": "first", "decimals": 2 },
            { "field": "rebarTotal", "heading": "Total (m)", "aggregate": "sum", "decimals": 2 },
            { "field": "rebarMass", "heading": "Mass (kg)", "aggregate": "sum", "decimals": 2 }
          ]
        }
        """;

    /// <summary>One schedule row: bars of one mark — size, shape, dimensions in mm; when grouped by partition,
    /// the "Partition" column comes first.</summary>
    public static readonly string[] Columns =
        ["Mark", "Ø (mm)", "Shape", "No.", "Length (m)", "Total (m)", "Mass (kg)", "Note"];

    /// <summary>One scheduled bar group: mark, diameter (m), shape label, number of bars, bar length (m),
    /// whether it was derived from a type or instance, and its partition.</summary>
    public sealed record Entry(int Mark, double Diameter, string Shape, int Count, double Length,
        bool Derived = false, string Partition = "");

    // Numbers fixed-format in the data (model) unit — metres and millimetres; the user's display unit and rounding
    // preference are the viewer's chrome (Platform.Format) — exports (§19).
    private static string N(double v, int decimals = 2) =>
        v.ToString(decimals == 2 ? "0.00" : $"0.###", CultureInfo.InvariantCulture);

    /// <summary>Schedule entries: an explicit <c>ZensarenRebar</c> element gives one entry with its pieces; a
    /// <c>ZensarenRebarRun</c> gives one entry counting its pieces times the bar count; type stirrups and column
    /// bars follow.</summary>
    public static List<Entry> Entries(IModelView m)
        => Owned(m).Select(x => x.Entry).ToList();

    /// <summary>Every supported bending-schedule entry and the owning bar entity. Explicit bars and runs are
    /// included only when their authored view is available; derived identities remain attached to each piece.</summary>
    public static List<(Entity Element, Entry Entry)> Owned(IModelView m)
    {
        // A bar is scheduled only when it is not excluded and its viewId resolves to an existing
        // view; a missing viewId is looked up as an empty string.
        bool Drawn(Entity e) => !e.Bool("excludeSchedule")
            && Views.Find(m, e.Str("viewId") ?? "") is not null;
        var list = new List<(Entity, Entry)>();
        foreach (var bar in m.OfClass("ZensarenRebar"))
        {
            if (!Drawn(bar)) continue; // collected only in the drawn section (§11.10.2)
            var sp = Rebars.SpecOf(bar);
            list.Add((bar, new Entry(Rebars.Mark(bar), sp.Diameter, RebarShapes.Def(sp.Shape).Label,
                    Rebars.Pieces(bar), RebarShapes.Length(sp), Partition: Rebars.Partition(bar))));
        }
        foreach (var run in m.OfClass("ZensarenRebarRun"))
        {
            if (!Drawn(run)) continue;
            var sp = Rebars.SpecOf(run);
            var positions = Rebars.RunOf(run, sp).Positions;
            list.Add((run, new Entry(Rebars.Mark(run), sp.Diameter, RebarShapes.Def(sp.Shape).Label,
                    positions.Count * Rebars.Count(run),
                    RebarShapes.Length(sp), Partition: Rebars.Partition(run))));
        }
        list.AddRange(TypeStirrups.Owned(m));
        list.AddRange(ColumnBars.Owned(m)); // instance-override rebar pool (§13.9)
        return list;
    }

    public static void RegisterTemplate(IModuleRegistry r)
    {
        r.Service<IPartSource>(new Parts());
        r.Service(ShippedScheduleTemplate.Of(
            "rebarMarks", "Bars by mark", null, TemplateFields));
    }

    /// <summary>Rows of the bar schedule: one per mark and variant (noted when diameter or length differ within
    /// it), per-diameter totals and a grand total; the owning partition is included only when
    /// <paramref name="byPartition"/> is true.</summary>
    public static List<IReadOnlyList<string>> Rows(IEnumerable<Entry> entries, out double totalMass, bool byPartition = false)
    {
        var rows = new List<IReadOnlyList<string>>();
        var sizes = new SortedDictionary<int, (double Len, double Mass)>();
        totalMass = 0;
        var all = entries.ToList();
        // With partitions, each distinct partition name is its own block; names that differ only
        // in case are ordered together but still form separate blocks, because the filter below
        // compares them exactly.
        var partitions = byPartition
            ? all.Select(x => x.Partition).Distinct().Order(StringComparer.OrdinalIgnoreCase).ToList()
            : [""]; // a single group holding everything
        IReadOnlyList<string> Row(string partition, string[] cells)
            => byPartition ? [partition, .. cells] : cells;
        foreach (var part in partitions)
        {
            double partMass = 0;
            var pool = byPartition ? all.Where(x => x.Partition == part) : all;
            foreach (var g in pool.GroupBy(x => (x.Mark, Variant: Variant(x))).OrderBy(g => g.Key.Mark)
                         .ThenBy(g => g.First().Length))
            {
                var first = g.First();
                int n = g.Sum(x => x.Count);
                // A group shares one mark and variant but can still hold bars whose diameter
                // differs by more than 1e-9 m or whose length differs by more than half a
                // millimetre; the row then shows the first bar's values and flags the difference
                // in the Note column.
                bool mixed = g.Any(x => Math.Abs(x.Diameter - first.Diameter) > 1e-9 || Math.Abs(x.Length - first.Length) > 5e-4);
                // Total length counts every bar, so two entries of 4 bars at 2.5 m and 2 bars at
                // 2.5 m give 15.0 m.
                double len = g.Sum(x => x.Count * x.Length);
                double mass = g.Sum(x => x.Count * x.Length * RebarShapes.MassPerMetre(x.Diameter));
                rows.Add(Row(part, [g.Key.Mark.ToString(CultureInfo.InvariantCulture), N(first.Diameter * 1000, 3),
                    first.Shape, n.ToString(CultureInfo.InvariantCulture), N(first.Length), N(len), N(mass),
                    mixed ? "Ø or length differs" : ""]));
                // Per-diameter subtotals are keyed by whole millimetres, so 0.0119 m and 0.0121 m
                // both land in the 12 mm total even though the row shows each size to three
                // decimals.
                int sizeKey = (int)Math.Round(first.Diameter * 1000);
                var s = sizes.TryGetValue(sizeKey, out var e) ? e : (0.0, 0.0);
                sizes[sizeKey] = (s.Item1 + len, s.Item2 + mass);
                partMass += mass;
                totalMass += mass;
            }
            // A partition subtotal is added only when there are at least two partitions, since
            // with one it would just repeat the grand total.
            if (byPartition && partitions.Count > 1)
                rows.Add(Row(part, ["", "", "Total", "", "", "", N(partMass), ""]));
        }
        // The diameter totals come after all partitions, span every partition, and appear in
        // ascending order of millimetres because the dictionary is sorted.
        foreach (var (d, (len, mass)) in sizes)
            rows.Add(Row("", ["", d.ToString(CultureInfo.InvariantCulture), "Total", "", "", N(len), N(mass), ""]));
        // The grand total is skipped when there are no entries, so an empty model produces no rows
        // at all.
        if (rows.Count > 0) rows.Add(Row("", ["Total", "", "", "", "", "", N(totalMass), ""]));
        return rows;
    }

    public static HashSet<string>? PartitionsOf(Entity? schedule)
    {
        // A missing, non-array or empty partitions list returns null, meaning no filter; names are
        // trimmed, and null items become an empty string, which matches bars that have no
        // partition.
        if (schedule?.Attrs["partitions"] is not JsonArray arr || arr.Count == 0) return null;
        return arr.Select(x => ((string?)x)?.Trim() ?? "").ToHashSet();
    }

    /// <summary>
    /// Only derived entries get a variant, so bars of one mark that come from types or instances
    /// split by shape, diameter rounded to 0.1 mm and length rounded to 1 mm, while explicit bars
    /// of one mark always share the null variant and stay in one group.
    /// </summary>
    internal static string? Variant(Entry x) => x.Derived
        ? FormattableString.Invariant($"{x.Shape}|{Math.Round(x.Diameter * 1000, 1)}|{Math.Round(x.Length, 3)}")
        : null;

    private sealed class Parts : IPartSource
    {
        public string Source => "rebar";
        public string Label => "Reinforcing bars";
        public IReadOnlyList<(string Key, string Heading)> Fields =>
        [
            ("rebarMark", "Mark"), ("rebarDiameter", "Ø (mm)"), ("rebarShape", "Shape"), ("rebarCount", "No."),
            ("rebarLength", "Length (m)"), ("rebarTotal", "Total length (m)"), ("rebarMass", "Mass (kg)"),
            ("rebarPartition", "Partition"),
            ("rebarVariant", "A type's bars of one mark: shape, Ø, length")
        ];
        public IEnumerable<ElementPart> PartsOf(IQueryContext q, Entity element) => [];
        public IEnumerable<(Entity Element, ElementPart Part)> LooseParts(IQueryContext q)
        {
            var keys = new Dictionary<string, int>();
            foreach (var (host, e) in RebarSchedule.Owned(q.Model))
            {
                // Parts are numbered per owning entity from 0 upward, so one host that contributes
                // several entries still gets a distinct part key for each.
                int n = keys[host.Id] = keys.GetValueOrDefault(host.Id) + 1;
                // This builds the same key as Variant, but uses an empty string rather than null
                // for explicit bars, because the part field needs a value.
                string variant = e.Derived
                    ? FormattableString.Invariant($"{e.Shape}|{Math.Round(e.Diameter * 1000, 1)}|{Math.Round(e.Length, 3)}")
                    : "";
                yield return (host, ElementPart.Of((n - 1).ToString(CultureInfo.InvariantCulture),
                    ("rebarMark", (double)e.Mark),
                    ("rebarDiameter", Math.Round(e.Diameter * 1000, 3)),
                    ("rebarShape", e.Shape),
                    ("rebarCount", (double)e.Count),
                    ("rebarLength", e.Length),
                    ("rebarTotal", e.Count * e.Length),
                    ("rebarMass", e.Count * e.Length * RebarShapes.MassPerMetre(e.Diameter)),
                    ("rebarPartition", e.Partition),
                    ("rebarVariant", variant)));
            }
        }
    }

    public ScheduleGrid Grid(IQueryContext q) => Table(q, null);

    /// <summary>Explicit editor output (§11.12.17): its <c>partitions[]</c>; with none, all of them. The
    /// Partition column appears only when some bar has one — without partitions, output is unchanged.</summary>
    public ScheduleGrid Grid(IQueryContext q, Entity schedule) => Table(q, schedule);

    private static ScheduleGrid Table(IQueryContext q, Entity? schedule)
    {
        var entries = Entries(q.Model);
        // The column is decided before the partition filter, so a filtered schedule still shows
        // the Partition column whenever any bar in the model has a partition.
        bool anyPartition = entries.Any(x => x.Partition.Length > 0);
        if (PartitionsOf(schedule) is { } only)
            entries = entries.Where(x => only.Contains(x.Partition)).ToList();
        return new("Bar bending schedule",
            anyPartition ? ["Partition", .. RebarSchedule.Columns] : RebarSchedule.Columns,
            Rows(entries, out _, anyPartition));
    }
}
