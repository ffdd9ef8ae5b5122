using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using Zensaren.Drawing;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.PointClouds;

namespace Zensaren.Platform;

/// <summary>
/// A point cloud linked into the drawing (a link of kind "pointcloud"): its file is
/// indexed into a point store (a tree of files on disk), and placed by a transform that is
/// kept in the attributes like any link.
///
/// The attributes:
///   key        which store this link reads (the file's identity — path, size, date — or the
///              bytes' fingerprint; equal to another link's key means the same store)
///   placement  { mode, units, offset[3], rotation } where mode is "shared" (the survey's
///              coordinates), "origin" (the file's own), "center" (the cloud's own centre)
///   cloud      the indexing result the browser needs - bounds, CRS, units, what the points
///              carry - filled in when indexing finishes
/// </summary>
public static class PointCloudLinks
{
    public const string Kind = "pointcloud";
    public const double DefaultSlice = 0.1;
    public const double MaxSlice = 100.0;

    private static readonly ConcurrentDictionary<string, byte[]> _bytes = new();
    private static readonly ConcurrentDictionary<string, Job> _jobs = new();

    /// <summary>Where the stores are, settable by a host (the <c>ZENSAREN_POINTCLOUD_CACHE</c>
    /// variable wins over it).</summary>
    public static string? CacheDir { get; set; }

    /// <summary>The cache of the point stores - safe to delete, it is filled again from the
    /// cloud's own file.</summary>
    public static string CacheRoot
    {
        get
        {
            // The environment variable wins over CacheDir. The application data folder is used
            // next, then the temp folder when there is none.
            var env = System.Environment.GetEnvironmentVariable("ZENSAREN_POINTCLOUD_CACHE");
            if (env is { Length: > 0 }) return env;
            if (CacheDir is { Length: > 0 } dir) return dir;
            var home = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
            return Path.Combine(home is { Length: > 0 } ? home : Path.GetTempPath(), "Zensaren", "PointClouds");
        }
    }

    #region What a link is
    /// <summary>Whether an entity is a point cloud link.</summary>
    public static bool Is(Entity e) => e.Class == "ZensarenLink" && e.Str("kind") == Kind;

    /// <summary>Every point cloud link in the model.</summary>
    public static IEnumerable<Entity> All(IModelView m) => Links.All(m).Where(Is);

    /// <summary>The axis units a cloud's coordinates can be in.</summary>
    public static readonly string[] Units = ["m", "cm", "mm", "ft", "usft", "in"];

    /// <summary>How a cloud is placed: against the survey's coordinates when there are any,
    /// at their own origin, or with its own centre at the drawing's origin.</summary>
    public static readonly string[] Modes = ["shared", "origin", "center"];
    #endregion

    #region Indexing
    /// <summary>Read the file (unless a store of this key is already there) and answer how
    /// it is going: a store ready, an indexing running (nothing to do), or one that has run
    /// already (started again from the file itself when the file is back). A failed job stays
    /// what it was: a finished job is a new link, or Reload.</summary>
    public static JsonObject Status(Entity link, IDeliveries? deliveries = null)
    {
        var key = link.Str("key") ?? "";
        var ready = StoreOf(link);
        if (ready is not null)
            return new JsonObject { ["state"] = "ready", ["points"] = ready.Points, ["nodes"] = ready.Nodes.Count };
        // Failure is checked before "indexing" because a failed job is also marked Finished. The
        // order matters: a failed job must not fall through to a restart.
        if (_jobs.TryGetValue(key, out var job) && job.Error is { } err)
            return new JsonObject { ["state"] = "failed", ["error"] = err };
        if (_jobs.TryGetValue(key, out job) && !job.Finished)
            return new JsonObject { ["state"] = "indexing", ["stage"] = job.Stage, ["done"] = Math.Round(job.Done, 3) };
        // A job that finished without error but left no store that can be opened falls through to
        // here. Start then returns at once because the key is already taken, and the answer is
        // "indexing" until the key changes.
        var src = SourceOf(link);
        if (src is not null)
        {
            Start(link, src, key, deliveries);
            // The fast file formats index as this is read; name the stage rather than the
            // browser's last poll's.
            return !_jobs.TryGetValue(key, out job) || job.Error is null
                ? (StoreOf(link) is null
                    ? new JsonObject { ["state"] = "indexing", ["stage"] = "Starting", ["done"] = 0 }
                    : new JsonObject { ["state"] = "ready" })
                : new JsonObject { ["state"] = "failed", ["error"] = job.Error };
        }
        return new JsonObject { ["state"] = "missing", ["error"] = link.Str("path") is { } p
            ? $"The file is gone: {p}."
            : "The cloud was linked from a browser in another session: link it again." };
    }

    /// <summary>Start indexing this link's file in the background; the answer is delivered
    /// to every session and stamped on the link when it finishes.</summary>
    static void Start(Entity link, IPointSource source, string key, IDeliveries? deliveries)
    {
        var job = new Job();
        // Only one job per key ever runs. A key that already has a job, running, finished or
        // failed, is never started again in this process. A failed key stays failed until the key
        // changes, through Reload or a new link.
        if (!_jobs.TryAdd(key, job)) return;
        // The stamp is taken before the job runs, so the finish is delivered against the model as
        // it was when indexing began. The delivery looks the link up again by id because the link
        // may be gone or changed by then.
        var stamp = deliveries?.Stamp();
        var linkId = link.Id;
        var run = () =>
        {
            try
            {
                var reader = PointReaders.Open(source);
                var store = Indexer.Build(reader, DirOf(key), key, source.Length,
                    (stage, done) => { job.Stage = stage; job.Done = done; });
                // The store is published before Finished is set. Status checks StoreOf first, so a
                // poll never sees a finished job with no store.
                Opened.Stores[key] = store;
                job.Finished = true;
                // On the browser path the job runs inline, so by now the store is already in
                // Opened. The caller's StoreOf afterwards reports "ready".
                if (deliveries is not null && stamp is { } s)
                    deliveries.Deliver("Index point cloud", s, ctx =>
                    {
                        var l = ctx.Model.Get(linkId);
                        if (l is null || !Is(l)) return; // deleted, or no longer a point cloud
                        var a = l.CloneAttrs();
                        a["cloud"] = Summary(store);
                        ctx.Replace(l.With(attrs: a));
                    }, [linkId]);
            }
            catch (Exception e) when (e is PointCloudException or IOException or InvalidDataException or UnauthorizedAccessException
                or OverflowException or IndexOutOfRangeException or ArgumentException)
            {
                job.Error = e is PointCloudException ? e.Message : $"The cloud could not be indexed: {e.Message}";
                job.Finished = true;
            }
        };
        // In the browser the indexing runs right here; everywhere else on the thread pool.
        if (OperatingSystem.IsBrowser())
            run();
        else
            _ = Task.Run(run);
    }

    /// <summary>A summary both the status poll and the delivered finish carry.</summary>
    public static JsonObject Summary(PointStore s)
    {
        var classes = new JsonObject();
        for (var c = 0; c < 256; c++)
            if (s.Classes[c] > 0) classes[c.ToString()] = s.Classes[c];
        return new JsonObject
        {
            ["format"] = s.Format,
            ["points"] = s.Points,
            ["bounds"] = new JsonArray(s.Bounds.Select(v => (JsonNode?)Math.Round(v, 4)).ToArray()),
            ["color"] = s.HasColor,
            ["intensity"] = s.HasIntensity,
            ["classification"] = s.HasClassification,
            ["classes"] = classes,
            ["intensityRange"] = new JsonArray(s.IntensityMin, s.IntensityMax),
            ["crs"] = s.Crs,
            ["units"] = s.Units,
        };
    }
    #endregion

    #region Transforms
    /// <summary>Metres per unit.</summary>
    public static double MetresOf(string? unit) => unit switch
    {
        "mm" => 0.001,
        "cm" => 0.01,
        "dm" => 0.1,
        "ft" => 0.3048,
        "usft" => 1200.0 / 3937.0,
        "in" => 0.0254,
        _ => 1.0,
    };

    /// <summary>The affine transform - twelve numbers, column-major - that takes the cloud's
    /// own coordinates to the drawing's: where it sits, turned and in what unit. Derived from
    /// where its centre and its unit vectors go, so the survey's plan and elevation do the
    /// work.</summary>
    public static double[] TransformOf(IModelView m, Entity link)
    {
        var placement = link.Attrs["placement"] as JsonObject ?? new JsonObject();
        var k = MetresOf((string?)placement["units"]);
        var mode = (string?)placement["mode"] ?? "origin";
        var bounds = BoundsOf(link);
        // The centre is the midpoint of the box, ordered as min x, y, z then max x, y, z.
        var centre = bounds is not null
            ? new[] { (bounds[0] + bounds[3]) / 2, (bounds[1] + bounds[4]) / 2, (bounds[2] + bounds[5]) / 2 }
            : new double[3]; // The cloud's own origin stands in for its missing centre.
        (double X, double Y, double Z) Shared(double x, double y, double z)
        {
            var p = GeoRef.ToPlan(m, x * k, y * k);
            // Z is measured from the survey's elevation. With no survey location, the cloud's own
            // zero stays as the drawing's zero.
            return (p.X, p.Y, z * k - (Location.Survey(m)?.Elevation ?? 0.0));
        }
        (double X, double Y, double Z) T(double x, double y, double z) => mode switch
        {
            "shared" when GeoRef.Georeferenced(m) => Shared(x, y, z),
            "center" when bounds is not null =>
                ((x - centre[0]) * k, (y - centre[1]) * k, (z - bounds[2]) * k),
            _ => (x * k, y * k, z * k),
        };
        // T is sampled at the centre and one unit along each axis. The differences are the columns
        // of the linear part, so any affine T, including the survey's plan and elevation, becomes
        // twelve numbers. This only holds if T is affine over the cloud.
        var origin = T(centre[0], centre[1], centre[2]);
        var ax = T(centre[0] + 1, centre[1], centre[2]);
        var ay = T(centre[0], centre[1] + 1, centre[2]);
        var az = T(centre[0], centre[1], centre[2] + 1);
        var ux = new[] { ax.X - origin.X, ax.Y - origin.Y, ax.Z - origin.Z };
        var uy = new[] { ay.X - origin.X, ay.Y - origin.Y, ay.Z - origin.Z };
        var uz = new[] { az.X - origin.X, az.Y - origin.Y, az.Z - origin.Z };
        // The same linear part shifted so that the bounds' centre pivots in place, then the turn and the offset.
        var t = new[] { origin.X - ux[0] * centre[0] - uy[0] * centre[1] - uz[0] * centre[2],
                        origin.Y - ux[1] * centre[0] - uy[1] * centre[1] - uz[1] * centre[2],
                        origin.Z - ux[2] * centre[0] - uy[2] * centre[1] - uz[2] * centre[2] };
        // The rotation is applied after the linear part and translation, about the drawing's Z
        // axis through the drawing's origin, not the cloud's. The offset is added after it, so it
        // is never rotated.
        var theta = (Json.Number(placement["rotation"]) ?? 0) * Math.PI / 180.0;
        double s = Math.Sin(theta), c = Math.Cos(theta);
        double[] Rot(double[] v) => [c * v[0] - s * v[1], s * v[0] + c * v[1], v[2]];
        var linear = Rot(ux).Concat(Rot(uy)).Concat(Rot(uz)).ToArray();
        var shift = Rot(t);
        var off = placement["offset"] as JsonArray;
        double Off(int i) => off is null || off.Count <= i ? 0 : Json.Number(off[i]) ?? 0;
        return [.. linear, shift[0] + Off(0), shift[1] + Off(1), shift[2] + Off(2)];
    }

    /// <summary>The cloud's box in its own coordinates, from the file's header, or the
    /// indexed summary once the store is there.</summary>
    public static double[]? BoundsOf(Entity link)
    {
        if (StoreOf(link) is { } s) return s.Bounds;
        if ((link.Attrs["cloud"] as JsonObject)?["bounds"] is not JsonArray a || a.Count != 6) return null;
        return [.. a.Select(v => Json.Number(v) ?? 0)];
    }

    /// <summary>A point carried through the transform.</summary>
    public static (double X, double Y, double Z) Apply(double[] t, double x, double y, double z)
        => (t[0] * x + t[3] * y + t[6] * z + t[9],
            t[1] * x + t[4] * y + t[7] * z + t[10],
            t[2] * x + t[5] * y + t[8] * z + t[11]);

    /// <summary>The axis-aligned box that the eight corners of a source box come to - the box
    /// a tile or a hierarchy node is culled by.</summary>
    public static double[] BoxOf(double[] t, double x0, double y0, double z0, double x1, double y1, double z1)
    {
        // The box starts inverted so the first corner sets both ends.
        var box = new[] { double.MaxValue, double.MaxValue, double.MaxValue, double.MinValue, double.MinValue, double.MinValue };
        for (var i = 0; i < 8; i++)
        {
            // Bits 0, 1 and 2 of i choose the max or min of x, y and z, so i from 0 to 7 visits
            // all eight corners. Rotation can make the moved box larger than the source box.
            var c = Apply(t, (i & 1) != 0 ? x1 : x0, (i & 2) != 0 ? y1 : y0, (i & 4) != 0 ? z1 : z0);
            box[0] = Math.Min(box[0], c.X); box[1] = Math.Min(box[1], c.Y); box[2] = Math.Min(box[2], c.Z);
            box[3] = Math.Max(box[3], c.X); box[4] = Math.Max(box[4], c.Y); box[5] = Math.Max(box[5], c.Z);
        }
        return box;
    }

    /// <summary>Where a cloud is put when the user hasn't said: against the survey when
    /// there is one and the file has a CRS or huge coordinates. Coordinates too big for the
    /// drawing's renderer (UTM runs to millions of metres) put the cloud's centre at the
    /// drawing's origin instead; other clouds sit at their own origin.</summary>
    public static JsonObject DefaultPlacement(IModelView m, PointCloudHeader h)
    {
        // Only X and Y are tested against 10 000 units, in the file's own units, before any
        // scaling. A large Z alone never makes a cloud huge.
        var huge = h.Bounds is not null
            && (Math.Abs(h.Bounds[0]) > 10000 || Math.Abs(h.Bounds[1]) > 10000
                || Math.Abs(h.Bounds[3]) > 10000 || Math.Abs(h.Bounds[4]) > 10000);
        // The survey is used only when the drawing is georeferenced and the file either has a CRS
        // or is huge. Huge coordinates without a survey fall to "center". A file with a CRS but no
        // bounds, and no survey, also gets "center".
        var mode = GeoRef.Georeferenced(m) && (h.Crs is not null || huge) ? "shared"
            : !huge && (h.Bounds is not null || h.Crs is null) ? "origin"
            : "center";
        return new JsonObject { ["mode"] = mode, ["units"] = h.Units ?? "m", ["offset"] = new JsonArray(0, 0, 0), ["rotation"] = 0 };
    }

    /// <summary>A warning when the size given to a cloud's own units puts it far from the
    /// size an aerial scan or a building would be - or when the file itself says other units.</summary>
    public static string? UnitWarning(double[]? bounds, string units, string? fileUnits)
    {
        // A declared unit that disagrees with the chosen one is reported first, without checking
        // the size.
        if (fileUnits is not null && fileUnits != units)
            return $"The file says its coordinates are in {UnitName(fileUnits)}; the cloud is placed as {UnitName(units)}.";
        if (bounds is null) return null;
        var k = MetresOf(units);
        var span = Math.Max(Math.Max(bounds[3] - bounds[0], bounds[4] - bounds[1]), bounds[5] - bounds[2]) * k;
        // The span is the largest side of the box in metres. Example: a 150-unit cloud taken as mm
        // is 0.15 m, which warns as 150 mm. The same cloud as ft is 45.72 m, with no warning.
        if (span < 0.2) return $"The cloud is {span * 1000:0} mm across in {UnitName(units)}: check its unit.";
        if (span > 50000) return $"The cloud is {span / 1000:0} km across in {UnitName(units)}: check its unit.";
        return null;
    }

    public static string UnitName(string? u) => u switch
    {
        "mm" => "millimetres",
        "cm" => "centimetres",
        "dm" => "decimetres",
        "ft" => "feet",
        "usft" => "US survey feet",
        "in" => "inches",
        _ => "metres",
    };
    #endregion

    #region Streaming data
    /// <summary>The cloud's node tree with every node's box in the drawing's coordinates, so
    /// the browser culls and lods it as it would any other tree (its tiles are fetched by
    /// node name).</summary>
    public static JsonObject? Hierarchy(IModelView m, Entity link)
    {
        if (StoreOf(link) is not { } s) return null;
        var t = TransformOf(m, link);
        // The length of the first column is how far one source unit travels in the drawing, i.e.
        // the unit's metres times any survey scale. A node's screen size is its cube edge over 128
        // times that. Example: a 12.8 m cube in feet gives 12.8 / 128 × 0.3048 ≈ 0.03048.
        var size = Math.Sqrt(t[0] * t[0] + t[1] * t[1] + t[2] * t[2]); // Unit size share, for each node's screen size.
        var nodes = new JsonArray();
        foreach (var n in s.Nodes)
        {
            var (x, y, z, edge) = s.CubeOf(n.Name);
            var box = BoxOf(t, x, y, z, x + edge, y + edge, z + edge);
            nodes.Add(new JsonArray(n.Name, n.Count, Q(box[0]), Q(box[1]), Q(box[2]),
                Q(box[3]), Q(box[4]), Q(box[5]), Math.Round(edge / 128.0 * size, 5)));
        }
        var cloudBox = BoxOf(t, s.Bounds[0], s.Bounds[1], s.Bounds[2], s.Bounds[3], s.Bounds[4], s.Bounds[5]);
        return new JsonObject
        {
            ["id"] = link.Id,
            ["points"] = s.Points,
            ["nodes"] = nodes,
            ["box"] = new JsonArray(cloudBox.Select(v => (JsonNode?)Q(v)).ToArray()),
            ["intensityRange"] = new JsonArray(s.IntensityMin, s.IntensityMax),
            ["color"] = s.HasColor,
            ["intensity"] = s.HasIntensity,
            ["classification"] = s.HasClassification,
        };
    }

    static JsonNode? Q(double v) => Math.Round(v, 4);

    /// <summary>The points of the named nodes, already placed: a drawing-local Float32Array,
    /// packed RGB, and intensity-in-the-low-word with the class above it.</summary>
    public static List<PointTile> Tiles(IModelView m, Entity link, IEnumerable<string> names)
    {
        var store = StoreOf(link) ?? throw new CommandException("The point cloud is not indexed yet.");
        var t = TransformOf(m, link);
        var tiles = new List<PointTile>();
        // At most 64 tiles are served per request. Names the store does not have are skipped
        // silently.
        foreach (var name in names.Take(64))
        {
            if (store.Get(name) is null) continue;
            var p = store.Read(name);
            var pos = new float[3 * p.Count];
            var col = new int[p.Count];
            var data = new int[p.Count];
            for (var i = 0; i < p.Count; i++)
            {
                var (x, y, z) = Apply(t, p.X(i), p.Y(i), p.Z(i));
                // Positions are cast to float after the transform, so precision is kept only when
                // the placed coordinates are near the drawing's origin.
                pos[3 * i] = (float)x; pos[3 * i + 1] = (float)y; pos[3 * i + 2] = (float)z;
                // Each channel is assumed to fit in a byte. RGB is packed as 0xRRGGBB, e.g. (255,
                // 128, 0) becomes 0xFF8000.
                col[i] = p.R(i) << 16 | p.G(i) << 8 | p.B(i);
                // Intensity takes the low 16 bits and the class the bits above it. An intensity
                // above 65535 would overlap the class.
                data[i] = p.Intensity(i) | p.Class(i) << 16;
            }
            tiles.Add(new PointTile(link.Id, name, pos, col, data));
        }
        return tiles;
    }
    #endregion

    #region Commands and queries
    /// <summary>Link a point cloud file as its own link: the file is read and indexed, and the
    /// placement chosen from the file's header with anything given overriding it.</summary>
    public static JsonObject Link(ICommandContext ctx, JsonObject? a)
    {
        IPointSource source; string? path = null;
        string key;
        if ((string?)a!["data"] is { Length: > 0 } b64)
        {
            byte[] bytes;
            try { bytes = Convert.FromBase64String(b64); }
            catch (FormatException) { throw new CommandException("The file's data is not base64."); }
            var name = (string?)a["name"] ?? "cloud.las";
            source = new BytesSource(name, bytes);
            key = KeyOfBytes(name, bytes);
            _bytes[key] = bytes;
        }
        else
        {
            path = HostFiles.Check((string?)a["path"] ?? throw new CommandException("Which file?"));
            if (!File.Exists(path)) throw new CommandException($"There is no file at {path}.");
            source = new FileSource(path);
            key = KeyOfPath(path);
        }
        PointCloudHeader header;
        try { header = PointReaders.Open(source).Header; }
        catch (PointCloudException e) { throw new CommandException(e.Message); }
        catch (Exception e) when (e is IOException or ArgumentException)
        { throw new CommandException($"{source.Name} could not be read: {e.Message}"); }
        var placement = DefaultPlacement(ctx.Model, header);
        // The options the browser may choose with, overriding the file's own header.
        if (a["placement"] is JsonObject given)
            foreach (var (k, v) in given) placement[k] = v?.DeepClone();
        CheckPlacement(placement);
        var link = Links.Create(ctx, Kind, source.Name, path);
        var attrs = link.CloneAttrs();
        attrs["key"] = key;
        attrs["placement"] = placement;
        attrs["colorMode"] = header.HasColor ? "rgb" : header.HasIntensity ? "intensity" : "elevation";
        attrs["pointSize"] = 2;
        attrs["cloud"] = new JsonObject
        {
            ["format"] = header.Format,
            ["points"] = header.Count,
            ["color"] = header.HasColor,
            ["intensity"] = header.HasIntensity,
            ["classification"] = header.HasClassification,
            ["crs"] = header.Crs,
            ["units"] = header.Units,
            ["bounds"] = header.Bounds is { } hb ? new JsonArray(hb.Select(v => (JsonNode?)Math.Round(v, 4)).ToArray()) : null,
        };
        ctx.Replace(link.With(name: ((string?)a["name"])?.Trim() is { Length: > 0 } n ? Path.GetFileNameWithoutExtension(n) : link.Name, attrs: attrs));
        var status = Status(ctx.Model.Get(link.Id)!, ctx.Deliveries);
        var notes = new JsonArray(header.Notes.Select(n => (JsonNode?)n).ToArray());
        // The warning is checked against the final placed unit, after the overrides, compared with
        // the unit the file declares.
        if (UnitWarning(header.Bounds, (string?)placement["units"] ?? "m", header.Units) is { } warning) notes.Add(warning);
        return new JsonObject
        {
            ["id"] = link.Id,
            ["format"] = header.Format,
            ["points"] = header.Count,
            ["crs"] = header.Crs,
            ["units"] = header.Units,
            ["placement"] = placement.DeepClone(),
            ["status"] = status,
            ["notes"] = notes,
        };
    }

    static void CheckPlacement(JsonObject p)
    {
        if ((string?)p["mode"] is { } m && !Modes.Contains(m))
            throw new CommandException($"A cloud is placed by {string.Join(", ", Modes)}.");
        if ((string?)p["units"] is { } u && !Units.Contains(u))
            throw new CommandException($"A cloud's unit is one of {string.Join(", ", Units)}.");
        // Each offset value must be a finite number within 1e7 metres. A missing offset, mode or
        // unit is accepted and falls back to a default later.
        if (p["offset"] is JsonArray o && (o.Count != 3 || o.Any(v => Json.Number(v) is not { } c || !double.IsFinite(c) || Math.Abs(c) > 1e7)))
            throw new CommandException("A cloud's offset is three distances (x, y, z) within 10 000 km.");
    }

    /// <summary>The cloud's effective look: the link's colour mode, point size and halftone,
    /// overridden for this drawing by the view's graphics row.</summary>
    public sealed record Look(bool Shown, bool Halftone, string ColorMode, IReadOnlySet<int> HiddenClasses,
        double Slice, double PointSize);

    public static Look LookIn(JsonObject? graphics, Entity link)
    {
        var row = (graphics?["pointClouds"]?[link.Id] as JsonObject);
        // The view row wins over the link. A colour mode that is not in ColorModes is ignored
        // rather than rejected, falling back to "rgb".
        var mode = (string?)row?["colorMode"] is { } m && ColorModes.Contains(m) ? m
            : link.Str("colorMode") is { } lm && ColorModes.Contains(lm) ? lm : "rgb";
        var hidden = (row?["hiddenClasses"] as JsonArray)?.Select(x =>
            Json.Number(x) is { } n ? (int)n : (int?)null).OfType<int>().ToHashSet() ?? [];
        // A slice that is not positive falls back to DefaultSlice. A row that passed CheckViewRow
        // is already within (0.001, MaxSlice].
        var slice = Json.Number(row?["slice"]) is { } s && s > 0 ? s : DefaultSlice;
        return new Look(Links.Visible(link) && !IsTrue(row?["hidden"]),
            Links.IsHalftone(link) || IsTrue(row?["halftone"]), mode, hidden, slice,
            link.NumOrNull("pointSize") ?? 2);
    }

    internal static bool IsTrue(JsonNode? n) => n is JsonValue v && v.TryGetValue<bool>(out var b) && b;

    /// <summary>The colour modes.</summary>
    public static readonly string[] ColorModes = ["rgb", "intensity", "elevation", "classification"];

    /// <summary>Checks a cloud's own row in a view's graphics: only a cloud's settings, each
    /// within its bounds. Returns the row as it is to be kept, or null when nothing is left of it.</summary>
    public static JsonObject? CheckViewRow(JsonObject? v)
    {
        if (v is null) return null;
        var clean = new JsonObject();
        foreach (var (k, x) in v)
        {
            switch (k)
            {
                case "hidden" or "halftone":
                    // Only a true flag is kept. False or non-boolean values are dropped, because
                    // absent already means off.
                    if (x is JsonValue b && b.TryGetValue<bool>(out var f) && f) clean[k] = true;
                    break;
                case "colorMode":
                    if ((string?)x is not { } s) break;
                    if (!ColorModes.Contains(s))
                        throw new CommandException($"A cloud is coloured by {string.Join(", ", ColorModes)}.");
                    clean[k] = s;
                    break;
                case "hiddenClasses":
                    if (x is not JsonArray classes) break;
                    // Classes are whole numbers from 0 to 255, with duplicates removed and sorted,
                    // so equal rows compare equal. An empty list is dropped.
                    var cs = classes.Select(v => Json.Number(v) is { } n && n >= 0 && n <= 255 && n == Math.Floor(n)
                        ? (int)n : throw new CommandException("A class is a number from 0 to 255.")).Distinct().Order().ToList();
                    if (cs.Count > 0) clean[k] = new JsonArray(cs.Select(c => (JsonNode?)c).ToArray());
                    break;
                case "slice":
                    if (Json.Number(x) is { } s2) clean[k] = s2 is > 0.001 and <= MaxSlice ? s2
                        : throw new CommandException("A cloud's slice is between 1 mm and 100 m thick.");
                    break;
                default:
                    throw new CommandException($"„{k}” is not a point cloud's setting.");
            }
        }
        // A row with no settings left is given back as null, so the caller removes it instead of
        // storing an empty object.
        return clean.Count > 0 ? clean : null;
    }
    #endregion

    public static JsonObject? VisibilityInfo(Entity link)
    {
        var cloud = link.Attrs["cloud"] as JsonObject;
        // The open store is preferred. The summary's class keys are used otherwise, and keys that
        // are not numbers are dropped.
        var classes = StoreOf(link) is { } s
            ? Enumerable.Range(0, 256).Where(c => s.Classes[c] > 0).ToList()
            : (cloud?["classes"] as JsonObject)?.Select(kv => int.TryParse(kv.Key, out var c) ? c : -1)
                .Where(c => c >= 0).Order().ToList() ?? [];
        return new JsonObject
        {
            ["id"] = link.Id,
            ["name"] = link.Name,
            ["visible"] = Links.Visible(link),
            ["halftone"] = Links.IsHalftone(link),
            ["colorMode"] = link.Str("colorMode") ?? "rgb",
            ["color"] = (bool?)cloud?["color"] ?? false,
            ["intensity"] = (bool?)cloud?["intensity"] ?? false,
            ["classification"] = (bool?)cloud?["classification"] ?? false,
            ["classes"] = new JsonArray(classes.Select(c => (JsonNode?)c).ToArray()),
        };
    }

    /// <summary>The one store a link's file indexed into, opened once and kept; none when
    /// the link points at a file no store was made of yet.</summary>
    public static PointStore? StoreOf(Entity link)
    {
        if (link.Str("key") is not { } key) return null;
        if (Opened.Stores.TryGetValue(key, out var s)) return s;
        var opened = PointStore.Open(DirOf(key));
        // GetOrAdd keeps whichever store was added first when two threads open the same key. The
        // other opened instance is dropped.
        return opened is null ? null : Opened.Stores.GetOrAdd(key, opened);
    }

    /// <summary>Where the link's file comes from: the bytes received from a browser, or the
    /// file it is linked to while it is there.</summary>
    static IPointSource? SourceOf(Entity link)
    {
        if (link.Str("key") is { } key && _bytes.TryGetValue(key, out var b))
            return new BytesSource(link.Str("file") ?? "cloud", b);
        return (link.Str("path") is { } p && File.Exists(p)) ? new FileSource(p) : null;
    }

    /// <summary>Identify a file on disk by its path, size and last-write time - cheap, and
    /// a new store is made when any of them change.</summary>
    public static string KeyOfPath(string path)
    {
        var fi = new FileInfo(path);
        // A changed size or write time gives a new key, and so a new store directory. Stores under
        // old keys are left in the cache.
        return Hash($"{Path.GetFullPath(path)}|{fi.Length}|{fi.LastWriteTimeUtc.Ticks}");
    }

    /// <summary>Identify bytes by their name and a fingerprint of the bytes themselves.</summary>
    public static string KeyOfBytes(string name, byte[] bytes)
        => Hash($"{name}|{bytes.Length}|{Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes))}");

    static string Hash(string s)
        => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(s)))[..24].ToLowerInvariant();

    static string DirOf(string key) => Path.Combine(CacheRoot, key);

    /// <summary>The cloud's points, placed and coloured, coarsest levels first, up to about
    /// <paramref name="max"/> of them.</summary>
    public static (float[] P, byte[] Col) Sample(IModelView m, Entity link, Look look, int max)
        => Opened.Sample(m, link, look, max);

    /// <summary>The store of each key this process has opened, shared by every session.</summary>
    static class Opened
    {
        public static readonly ConcurrentDictionary<string, PointStore> Stores = new();

        /// <summary>The points of whole node levels, coarsest first, placed in the drawing,
        /// leaving out the hidden classes.</summary>
        public static (float[] P, byte[] Col) Sample(IModelView m, Entity link, Look look, int max)
        {
            if (StoreOf(link) is not { } store) return ([], []);
            var t = TransformOf(m, link);
            // The coarsest levels first, whole, till the next one would pass the maximum.
            var levels = store.Nodes.GroupBy(n => n.Name.Length).OrderBy(g => g.Key);
            var pts = new List<float>(); var cols = new List<byte>();
            foreach (var level in levels)
            {
                // A whole level is skipped, and every deeper level with it, once adding it would
                // pass max. The first level is always taken, even when it alone is over max, so a
                // non-empty store never samples to nothing. Points of hidden classes still count
                // toward the size, though they are left out.
                if (cols.Count / 3 + level.Sum(n => n.Count) > max && cols.Count > 0) break;
                foreach (var node in level)
                {
                    var p = store.Read(node.Name);
                    for (var i = 0; i < p.Count; i++)
                    {
                        if (look.HiddenClasses.Contains(p.Class(i))) continue;
                        var (x, y, z) = Apply(t, p.X(i), p.Y(i), p.Z(i));
                        pts.Add((float)x); pts.Add((float)y); pts.Add((float)z);
                        var (r, g, b) = store.HasColor ? (p.R(i), p.G(i), p.B(i))
                            : ((byte)200, (byte)200, (byte)200); // No colours: grey.
                        cols.Add(r); cols.Add(g); cols.Add(b);
                    }
                }
            }
            return (pts.ToArray(), cols.ToArray());
        }
    }

    sealed class Job { public double Done; public string? Error; public bool Finished; public volatile string Stage = "Starting"; }

    #region Module wiring
    /// <summary>This module's trade with the drawing: the link, its placement, the reload.</summary>
    public static void Register(IModuleRegistry r)
    {
        r.Command("pointcloud.link", "Link point cloud", (ctx, a) => Link(ctx, a));
        r.Command("pointcloud.place", "Place point cloud", (ctx, a) =>
        {
            var link = Links.Require(ctx.Model, (string?)a["id"]);
            if (!Is(link)) throw new CommandException("That link is not a point cloud.");
            var attrs = link.CloneAttrs();
            var placement = (attrs["placement"] as JsonObject)?.DeepClone() as JsonObject ?? new JsonObject();
            foreach (var key in new[] { "mode", "units", "offset", "rotation" })
                if (a.ContainsKey(key)) placement[key] = a[key]?.DeepClone();
            // A non-finite rotation is rejected here because CheckPlacement does not check
            // rotation. A rotation that is not a number at all is read as 0 by TransformOf.
            if (Json.Number(placement["rotation"]) is { } deg && !double.IsFinite(deg))
                throw new CommandException("A cloud's rotation is a number of degrees.");
            CheckPlacement(placement);
            attrs["placement"] = placement;
            ctx.Replace(link.With(attrs: attrs));
            return null;
        });
        r.Command("pointcloud.update", "Change point cloud", (ctx, a) =>
        {
            var link = Links.Require(ctx.Model, (string?)a["id"]);
            if (!Is(link)) throw new CommandException("That link is not a point cloud.");
            var attrs = link.CloneAttrs();
            if ((string?)a["colorMode"] is { } cm)
            {
                if (!ColorModes.Contains(cm))
                    throw new CommandException($"A cloud is coloured by {string.Join(", ", ColorModes)}.");
                attrs["colorMode"] = cm;
            }
            if (Json.Number(a["pointSize"]) is { } ps)
                attrs["pointSize"] = Math.Clamp(Math.Round(ps, 1), 1, 12);
            ctx.Replace(link.With(attrs: attrs));
            return null;
        });
        // The file is read again: a new identity means a new store, and indexing it starts here.
        r.Command("pointcloud.reload", "Reload point cloud", (ctx, a) =>
        {
            var link = Links.Require(ctx.Model, (string?)a["id"]);
            if (!Is(link)) throw new CommandException("That link is not a point cloud.");
            var path = HostFiles.Check(link.Str("path") ?? throw new CommandException("This cloud has no file to read again (it was linked from a browser)."));
            if (!File.Exists(path)) throw new CommandException($"The file is gone: {path}.");
            var key = KeyOfPath(path);
            // An unchanged identity leaves the link alone and starts no indexing.
            if (key == link.Str("key")) return new JsonObject { ["changed"] = false };
            var attrs = link.CloneAttrs();
            attrs["key"] = key;
            ctx.Replace(link.With(attrs: attrs));
            // Calling Status starts indexing under the new key at once, instead of on the
            // browser's next poll.
            Status(ctx.Model.Get(link.Id)!, ctx.Deliveries);
            return new JsonObject { ["changed"] = true };
        });
        r.Query("pointcloud.status", (q, a) => Status(Links.Require(q.Model, (string?)a["id"]), q.Deliveries));
        r.Query("pointcloud.hierarchy", (q, a) => Hierarchy(q.Model, Links.Require(q.Model, (string?)a["id"])));
        // The warning a placement gets when its unit makes the cloud plainly the wrong size.
        r.Query("pointcloud.check", (q, a) =>
        {
            var link = Links.Require(q.Model, (string?)a["id"]);
            var units = (string?)a["units"]
                ?? (string?)(link.Attrs["placement"] as JsonObject)?["units"] ?? "m";
            CheckPlacement(new JsonObject { ["units"] = units }); // refused as pointcloud.place refuses it, not checked as metres
            var bounds = BoundsOf(link);
            var k = MetresOf(units);
            return new JsonObject
            {
                ["size"] = bounds is null ? null
                    : new JsonArray(Math.Round((bounds[3] - bounds[0]) * k, 3),
                        Math.Round((bounds[4] - bounds[1]) * k, 3),
                        Math.Round((bounds[5] - bounds[2]) * k, 3)),
                ["warning"] = UnitWarning(bounds, units, (string?)((link.Attrs["cloud"] as JsonObject))?["units"]),
            };
        });
    }
    #endregion
}
