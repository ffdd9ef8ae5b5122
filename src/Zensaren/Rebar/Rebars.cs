using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Rebar;

/// <summary>
/// מוטות זיון וריצות מוטות: קריאת ה-attrs (צורה, סימון, כמות, מערך, ריצה), תוויות,
/// והסימון הבא לפי חניך.
/// </summary>
public static class Rebars
{
    public const string Class = "ZensarenRebar";

    /// <summary>מחלקת ה<b>ריצה</b> — שורת מוטות לאורך נתיב.</summary>
    public const string RunClass = "ZensarenRebarRun";

    /// <summary>חניך המוט או הריצה.</summary>
    public const string PartitionKey = "partition";

    /// <summary>חניך ה<b>חישוקים</b> בטיפוסי הקורה והעמוד.</summary>
    public const string StirrupsPartitionKey = "stirrupsPartition";

    /// <summary>חניך מוטות העמוד בטיפוסי העמוד.</summary>
    public const string ColumnBarsPartitionKey = "columnBarsPartition";

    /// <summary>כמות מוטות מרבית לפריט.</summary>
    public const int MaxCount = 10000;

    /// <summary>מספר עותקים מרבי בכל כיוון של מערך.</summary>
    public const int MaxArray = 1000;

    /// <summary>מספר עותקי מערך מרבי (nx · ny).</summary>
    public const int MaxArrayCopies = MaxCount;

    public static Vec2 P(System.Text.Json.Nodes.JsonNode n) => Args.PointOf(n);

    /// <summary>
    /// Rounding to six decimals limits float noise in the stored coordinates.
    /// </summary>
    public static System.Text.Json.Nodes.JsonArray J(Vec2 p) => [Math.Round(p.X, 6), Math.Round(p.Y, 6)];

    /// <summary>מפרט המוט מתוך ה-attrs: צורה (אחרת "straight"), פרמטרים עם ברירות המחדל של הצורה,
    /// קודקודים, קוטר, ווים, סיבוב, שיקוף ורדיוס כיפוף.</summary>
    public static RebarSpec SpecOf(Entity e)
    {
        // צורת משתמש השמורה על הפריט נרשמת לפני הקריאה.
        if (e.Attrs["shapeDef"] is System.Text.Json.Nodes.JsonObject df && (e.Str("shape")?.StartsWith("user:", System.StringComparison.Ordinal) ?? false))
            try { RebarShapeData.Register(df); } catch (Platform.CommandException) { }

        // An unknown or missing shape falls back to "straight", so Def always gets a known shape.
        var shape = RebarShapes.IsShape(e.Str("shape")) ? e.Str("shape") : "straight";

        var def = RebarShapes.Def(shape);
        var par = new Dictionary<string, double>();

        // Non-numeric param values are skipped, and those params then take the shape default.
        if (e.Attrs["params"] is System.Text.Json.Nodes.JsonObject po)
            foreach (var (k, v) in po)
                if (Json.Number(v) is { } value) par[k] = value;

        // Stored params come first and TryAdd only fills the gaps, so saved values win over the
        // shape defaults. Stored keys the shape does not declare are kept.
        foreach (var prm in def.Params)
            par.TryAdd(prm.Key, prm.Default);

        // Fewer than two vertices count as no vertices, giving null rather than an empty list.
        List<Vec2> vs = e.Attrs["vertices"] is System.Text.Json.Nodes.JsonArray va && va.Count >= 2
            ? [.. va.Select(P)] : null;

        var hk = e.Attrs["hooks"] as System.Text.Json.Nodes.JsonObject;
        return new RebarSpec(
            shape,
            par,
            vs,
            e.NumOrNull("diameter") ?? def.DefaultDiameter,
            Hook.From(hk?["start"]),
            Hook.From(hk?["end"]),
            e.Num("rotation", 0),
            e.Bool("mirrorX"),
            e.Bool("mirrorY"),
            e.NumOrNull("bendRadius"));
    }

    public static Vec2 At(Entity e) => P(e.Attrs["at"]);

    /// <summary>סימון המוט (attr mark), מעוגל ולפחות 1.</summary>
    public static int Mark(Entity e) => (int)Math.Max(1, Math.Round(e.Num("mark", 1)));

    /// <summary>חניך ה<b>מוטות</b> — "" = ללא.</summary>
    public static string Partition(Entity e) => e?.Str(PartitionKey)?.Trim() ?? "";

    /// <summary>כמות המוטות (attr count), מעוגלת ונחתכת ל-[1, MaxCount].</summary>
    public static int Count(Entity e) => (int)Math.Clamp(Math.Round(e.Num("count", 1)), 1, MaxCount);

    /// <summary>מיקום התווית השמור על הפריט; חסר או ריק → null.</summary>
    public static LabelPlace LabelPlaceOf(Entity e)
    {
        // An empty stored placement is treated the same as a missing one.
        var p = e.Attrs["label"] is System.Text.Json.Nodes.JsonObject jl ? LabelPlace.From(jl) : null;
        return p is { IsEmpty: false } ? p : null;
    }

    /// <summary>מערך הפריט: nx,ny נחתכים ל-[1, MaxArray] כך ש-nx·ny לא יעבור את MaxArrayCopies;
    /// dx,dy חסרים → 0.</summary>
    public static (int Nx, double Dx, int Ny, double Dy) Array(Entity e)
    {
        if (e.Attrs["array"] is not System.Text.Json.Nodes.JsonObject a) return (1, 0, 1, 0);
        var nx = (int)Math.Clamp(Json.Number(a["nx"]) ?? 1, 1, MaxArray);
        // ny is capped by MaxArrayCopies / nx, so nx·ny stays within MaxArrayCopies; with nx =
        // 1000, ny can be at most 10.
        var ny = (int)Math.Clamp(Json.Number(a["ny"]) ?? 1, 1, Math.Max(1, Math.Min(MaxArray, MaxArrayCopies / nx)));
        return (nx, Json.Number(a["dx"]) ?? 0, ny, Json.Number(a["dy"]) ?? 0);
    }

    /// <summary>
    /// Total pieces: count × nx × ny × the across count, which is 1 when Rebar3D.Across gives
    /// nothing.
    /// </summary>
    public static int Pieces(Entity e)
    {
        var (nx, _, ny, _) = Array(e);
        // The product is done in long and capped at int.MaxValue. 10000 bars × 10000 array copies
        // × many across-copies could exceed int.
        return (int)Math.Min(int.MaxValue, (long)Count(e) * nx * ny * (Rebar3D.Across.Of(e)?.Count ?? 1));
    }

    /// <summary>הפריטים של מחלקה נתונה שעל מבט {viewId}.</summary>
    public static IEnumerable<Entity> On(IModelView m, string viewId, string cls)
        => m.OfClass(cls).Where(e => e.Str("viewId") == viewId);

    /// <summary>תווית: {pieces}{dia} L={mm(length)}.</summary>
    public static string Label(Entity e, RebarSpec s)
        => $"{Pieces(e)}{RebarShapes.Dia(s.Diameter)} L={RebarShapes.Mm(RebarShapes.Length(s))}";

    /// <summary>ריצת מוטות: הנתיב (start/end/rise), מיקומי המוטות לפי step ו-zones,
    /// טקסט הפסיעה ותווית הכמות.</summary>
    public static (PathCurve Path, List<double> Positions, string Plan, string Count) RunOf(Entity e, RebarSpec s)
    {
        var path = new PathCurve(P(e.Attrs["start"]), P(e.Attrs["end"]), e.Num("rise", 0));
        List<Runs.Zone> zones = e.Attrs["zones"] is System.Text.Json.Nodes.JsonArray za
            ? [.. za.Select(Runs.Zone.From).OfType<Runs.Zone>()] : null;
        // A missing step defaults to 0.15, the same spacing passed to both Positions and StepText.
        var step = e.NumOrNull("step") ?? 0.15;
        var positions = Runs.Positions(path.Length, step, zones);
        var plan = Runs.StepText(path.Length, step, zones);
        return (path, positions, plan,
            $"{positions.Count * Count(e)}{RebarShapes.Dia(s.Diameter)}/{plan}");
    }

    /// <summary>
    /// הסימון הבא בחניך: 1 + הסימון המרבי של המוטות והריצות בחניך, של חישוקי הטיפוסים
    /// ושל מוטות העמודים בו.
    /// </summary>
    public static int NextMark(IModelView m, string partition = null)
    {
        // null, empty and whitespace-only partitions all match the "" partition, in the same way
        // that Partition trims stored values.
        var p = partition?.Trim() ?? "";
        // DefaultIfEmpty(0) keeps Max from throwing on an empty partition, so the first mark is 1.
        var mx = m.OfClass(Class).Concat(m.OfClass(RunClass)).Where(e => Partition(e) == p).Select(Mark).DefaultIfEmpty(0).Max();
        // Type stirrups and column bars share the numbering, so a new mark never clashes with
        // theirs.
        return 1 + Math.Max(mx, Math.Max(TypeStirrups.HighestMark(m, p), ColumnBars.HighestMark(m, p)));
    }

    /// <summary>החניכים שבשימוש — של מוטות וריצות, של טיפוסים עם חישוקים פעילים ושל טיפוסי
    /// עמוד עם מוטות פעילים; ייחודיים וממוינים.</summary>
    public static List<string> Partitions(IModelView m)
        => [.. m.OfClass(Class).Concat(m.OfClass(RunClass)).Select(Partition)
            .Concat(m.OfClass("IfcBeamType").Concat(m.OfClass("IfcColumnType"))
                .Where(t => StirrupSpec.Of(t) is { Enabled: true })
                .Select(t => t.Str(StirrupsPartitionKey)?.Trim() ?? ""))
            .Concat(m.OfClass("IfcColumnType")
                .Where(t => ColumnBarsSpec.Of(t) is { Enabled: true })
                .Select(t => t.Str(ColumnBarsPartitionKey)?.Trim() ?? ""))
            .Distinct().Order(StringComparer.OrdinalIgnoreCase)];

    /// <summary><c>["front","top","side","section"]</c> — המבטים של מוט.</summary>
    public static readonly string[] Views = ["front", "top", "side", "section"];

    public static readonly string[] Shows = ["all", "ends", "one"];
}
