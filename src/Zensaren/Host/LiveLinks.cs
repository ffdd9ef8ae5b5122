using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Geometry;

namespace Zensaren.Host;

/// <summary>
/// Live links: a client may keep querying by hand, or it may register a measure — a named
/// query, a formula over one element, or a built-in — or a WATCH: a set of ids and the
/// measures to report when any of them changes.
///
///   defineMeasure name (+query args  |  +expr +id)
///   getMeasure name
///   removeMeasure name
///   listMeasures
///   watch ids[] measures[]        → { watch }
///   unwatch watch
///
/// A measure is evaluated once on definition and again when a change touches an id it
/// READ: the ids of the diff's nodes and render items, changed or removed. A query that
/// names no element reads everything. Built-in measures cover storey elevation, storey
/// height, element bbox and wall top. If a measure fails, its value is null and `error`
/// says why.
///
/// A watch pushes
///
///   { watch, ids, measures }   the touched ids it names, plus the new values of its measures.
///
/// A change by the watch's own author is not pushed to it.
///
/// A model element whose class is ZensarenScript keeps a watch in its attribute (WatchKey).
/// After a change that is not a script's own, the ids of the scripts it moved are reported.
/// </summary>
public sealed class LiveLinks
{
    public const int MaxMeasures = 200;
    public const int MaxWatches = 100;

    public const string ScriptClass = "ZensarenScript";
    public const string WatchKey = "watch";

    private Platform.Session _session;

    private readonly object _sync = new();
    private readonly Dictionary<object, Owner> _owners = new(ReferenceEqualityComparer.Instance);
    private readonly Dictionary<string, Dictionary<string, LiveMeasure>> _scripts = new();
    private int _nextWatch;

    public LiveLinks(Platform.Session session) => _session = session;

    private Owner Of(object owner)
    {
        lock (_sync)
        {
            if (!_owners.TryGetValue(owner, out var e)) _owners[owner] = e = new Owner();
            return e;
        }
    }

    /// <summary>The connection was closed: its measures and watches vanish with it.</summary>
    public void Forget(object owner)
    {
        lock (_sync) _owners.Remove(owner);
    }

    // ── commands ────────────────────────────────────────────────────────

    public JsonObject Define(object owner, JsonObject p)
    {
        var name = ((string?)p["name"])?.Trim();
        if (name is not { Length: > 0 and <= 300 })
            throw new Platform.CommandException("A measure needs a name (at most 300 characters).");
        var query = ((string?)p["query"])?.Trim() is { Length: > 0 } q ? q : null;
        var expr = ((string?)p["expr"])?.Trim() is { Length: > 0 } x ? x : null;
        if (query != null && expr != null)
            throw new Platform.CommandException("A measure is a query or a formula, not both.");
        var id = (string?)p["id"];
        if (expr != null && (id == null || _session.Model.Get(id) == null))
            throw new Platform.CommandException("A formula measures one element: give its id.");
        if (query == null && expr == null && !IsBuiltin(name))
            throw new Platform.CommandException($"„{name}” is no built-in measure " +
                "(storey.<name>.elevation, storey.<name>.height, element.<id>.bbox, wall.<id>.top): give a query or a formula.");

        var owned = Of(owner);
        var m = new LiveMeasure(name)
        {
            Query = query,
            Args = (p["args"] as JsonObject)?.DeepClone() as JsonObject,
            Expr = expr,
            Id = id,
        };
        lock (_sync)
        {
            // Redefining an existing name replaces it without counting against the limit.
            if (!owned.Measures.ContainsKey(name) && owned.Measures.Count >= MaxMeasures)
                throw new Platform.CommandException($"A connection keeps at most {MaxMeasures} measures.");
            owned.Measures[name] = m;
        }
        // Computing happens outside the lock, since evaluation may query the model and take time.
        Compute(m);
        return Json(m);
    }

    public JsonObject Get(object owner, string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            throw new Platform.CommandException("Which measure? (name)");
        LiveMeasure? m;
        lock (_sync) Of(owner).Measures.TryGetValue(name, out m);
        if (m == null)
        {
            if (!IsBuiltin(name)) throw new Platform.CommandException($"There is no measure „{name}”.");
            // A built-in that is not defined is evaluated once and not kept, so it is never
            // recomputed on a change.
            m = new LiveMeasure(name);
        }
        Compute(m);
        return Json(m);
    }

    public JsonObject Remove(object owner, string name)
    {
        lock (_sync) return new JsonObject { ["removed"] = name != null && Of(owner).Measures.Remove(name) };
    }

    public JsonObject List(object owner)
    {
        lock (_sync)
            return new JsonObject
            {
                ["measures"] = new JsonArray(Of(owner).Measures.Values.Select(m => (JsonNode?)Json(m)).ToArray()),
                ["watches"] = new JsonArray(Of(owner).Watches.Values.Select(w => (JsonNode?)WatchJson(w)).ToArray()),
            };
    }

    private static JsonObject Json(LiveMeasure m)
    {
        var obj = new JsonObject { ["name"] = m.Name, ["value"] = m.Value?.DeepClone() };
        if (m.Error != null) obj["error"] = m.Error;
        return obj;
    }

    // ── built-ins ───────────────────────────────────────────────────────

    public static bool IsBuiltin(string name) =>
        (name.StartsWith("storey.", StringComparison.Ordinal) &&
         ((name.EndsWith(".elevation", StringComparison.Ordinal) && name.Length > "storey..elevation".Length)
          || (name.EndsWith(".height", StringComparison.Ordinal) && name.Length > "storey..height".Length)))
        || (name.StartsWith("element.", StringComparison.Ordinal) && name.EndsWith(".bbox", StringComparison.Ordinal)
            && name.Length > "element..bbox".Length)
        || (name.StartsWith("wall.", StringComparison.Ordinal) && name.EndsWith(".top", StringComparison.Ordinal)
            && name.Length > "wall..top".Length);

    private void Compute(LiveMeasure m)
    {
        m.Error = null;
        m.Always = false;
        var reads = new HashSet<string>();
        try
        {
            if (m.Query != null)
            {
                // Args are cloned so the query cannot alter the stored definition between
                // evaluations.
                var args = (JsonObject?)m.Args?.DeepClone() ?? new JsonObject();
                // What the query asks about, read back from its own arguments.
                foreach (var x in Platform.Args.Ids(args)) reads.Add(x);
                if ((string?)args["id"] is { } one) reads.Add(one);
                // No element named: the query's universe is everything.
                m.Always = reads.Count == 0;
                m.Value = _session.Query(m.Query, args)?.DeepClone();
            }
            else if (m.Expr != null)
            {
                m.Value = Formula(m.Expr, m.Id!, reads);
            }
            else
            {
                m.Value = Builtin(m.Name, reads);
            }
        }
        catch (Exception e) when (e is Platform.CommandException or Platform.ExprException
            or Model.ModelException or InvalidOperationException or FormatException or KeyNotFoundException)
        {
            m.Value = null;
            m.Error = e.Message;
        }
        // Reads are replaced even after a failure, so the next change is matched against what this
        // evaluation managed to read.
        m.Reads = reads;
    }

    /// <summary>The built-in measures: storey elevation and height, element bounding box and
    /// wall top, each recording the id it read.</summary>
    private JsonNode Builtin(string name, HashSet<string> reads)
    {
        if (name.StartsWith("storey.", StringComparison.Ordinal))
        {
            var height = name.EndsWith(".height", StringComparison.Ordinal);
            // The slice drops "storey." (7 characters) in front and ".height" (7) or ".elevation"
            // (10) behind; for "storey.L2.height" the key is "L2". IsBuiltin's length check keeps
            // the key non-empty.
            var key = name[7..^(height ? 7 : 10)];
            // An id naming a storey wins over a storey name; names are matched case-insensitively
            // and the first match is taken.
            var storey = _session.Model.Get(key) is { Class: "IfcBuildingStorey" } e ? e
                : Platform.Spatial.Storeys(_session.Model).FirstOrDefault(s => string.Equals(s.Name, key, StringComparison.OrdinalIgnoreCase))
                  ?? throw new Platform.CommandException($"There is no storey „{key}”.");
            reads.Add(storey.Id);
            return Math.Round(storey.Num(height ? "height" : "elevation"), 9);
        }
        if (name.StartsWith("element.", StringComparison.Ordinal))
        {
            // "element." is 8 characters and ".bbox" 5, so "element.a1.bbox" yields "a1".
            var id = name[8..^5];
            // The id is recorded before the box is looked up, so a measure that fails because the
            // element has no body is recomputed once a change gives it one.
            reads.Add(id);
            var b = Box(id) ?? throw new Platform.CommandException($"{id} has no body.");
            return new JsonArray(new JsonArray(R(b.Item1.X), R(b.Item1.Y), R(b.Item1.Z)),
                                 new JsonArray(R(b.Item2.X), R(b.Item2.Y), R(b.Item2.Z)));
        }
        if (name.StartsWith("wall.", StringComparison.Ordinal))
        {
            // "wall." is 5 characters and ".top" 4; the wall top is the highest Z of the element's
            // box, whatever its class.
            var id = name[5..^4];
            reads.Add(id);
            var b = Box(id) ?? throw new Platform.CommandException($"{id} has no body.");
            return R(b.Item2.Z);
        }
        throw new Platform.CommandException($"There is no measure „{name}”.");
    }

    private double Formula(string expr, string id, HashSet<string> reads)
    {
        // The id is read first so that a failing formula still gets recomputed when its element
        // changes.
        reads.Add(id);
        var e = _session.Model.Get(id) ?? throw new Platform.CommandException($"There is no {id}.");
        (Vec3, Vec3)? box = null;
        IReadOnlyList<Platform.QuantitySet>? qty = null;
        return Platform.Expr.Eval(expr, n =>
        {
            if (n.StartsWith("attr.", StringComparison.Ordinal)) return Model.Json.Number(e.Attrs[n[5..]]);
            if (n.StartsWith("qty.", StringComparison.Ordinal))
            {
                // Quantities are fetched at most once per evaluation, on the first "qty." name; an
                // unknown quantity yields null.
                qty ??= _session.Quantities(id);
                return qty.SelectMany(s => s.Quantities).FirstOrDefault(q => q.Name == n[4..])?.Value;
            }
            if (n.StartsWith("bbox.", StringComparison.Ordinal))
            {
                // The box is also cached for the whole evaluation; a null box or an unknown
                // "bbox." suffix yields null.
                var b = box ??= Box(id);
                if (b == null) return null;
                return n[5..] switch { "xmin" => b.Value.Item1.X, "ymin" => b.Value.Item1.Y, "zmin" => b.Value.Item1.Z,
                    "xmax" => b.Value.Item2.X, "ymax" => b.Value.Item2.Y, "zmax" => b.Value.Item2.Z, _ => null };
            }
            return null;
        });
    }

    private static double R(double v) => Math.Round(v, 6);

    /// <summary>The union of an element's parts' bounding boxes, in the world.</summary>
    private (Vec3, Vec3)? Box(string id)
    {
        if (_session.Model.Get(id) == null || _session.Geometry(id) is not { } g) return null;
        // Parts without bounds are skipped; if none has bounds the element counts as having no
        // body.
        var bs = g.Parts.Select(p => Measure.Bounds(p.Solid)).OfType<(Vec3, Vec3)>().ToList();
        if (bs.Count == 0) return null;
        return (new Vec3(bs.Min(b => b.Item1.X), bs.Min(b => b.Item1.Y), bs.Min(b => b.Item1.Z)),
                new Vec3(bs.Max(b => b.Item2.X), bs.Max(b => b.Item2.Y), bs.Max(b => b.Item2.Z)));
    }

    /// <summary>A selection's record: per known element its id, class, name, storey, assembly
    /// path and, if it has a body, its bounding box.</summary>
    public JsonObject Selection(IReadOnlyList<string> ids)
    {
        var items = new JsonArray();
        // At most 10,000 elements get a record, while up to 100,000 ids are echoed back; unknown
        // ids are skipped silently.
        foreach (var id in ids.Take(10_000))
        {
            if (_session.Model.Get(id) is not { } e) continue;
            var o = new JsonObject
            {
                ["id"] = e.Id,
                ["globalId"] = e.Id,
                ["ifcClass"] = e.Class,
                ["name"] = e.Name,
                ["storey"] = Platform.Spatial.StoreyOf(_session.Model, e.Id)?.Id,
                ["path"] = new JsonArray(Platform.Assemblies.PathOf(_session.Model, e.Id).Select(x => (JsonNode?)x).ToArray()),
            };
            if (Box(e.Id) is (Vec3 min, Vec3 max))
                o["bbox"] = new JsonArray(new JsonArray(R(min.X), R(min.Y), R(min.Z)), new JsonArray(R(max.X), R(max.Y), R(max.Z)));
            items.Add((JsonNode?)o);
        }
        return new JsonObject { ["ids"] = new JsonArray(ids.Take(100_000).Select(x => (JsonNode?)x).ToArray()), ["items"] = items };
    }

    // ── live links ──────────────────────────────────────────────────────

    public JsonObject AddWatch(object owner, JsonObject p)
    {
        // Null and duplicate ids are dropped, and every remaining id must exist when the watch is
        // made.
        var ids = ((p["ids"] as JsonArray) ?? new JsonArray()).Select(x => (string?)x).OfType<string>().Distinct().ToList();
        foreach (var id in ids)
            if (_session.Model.Get(id) == null) throw new Platform.CommandException($"There is no {id} to watch.");
        var measures = ((p["measures"] as JsonArray) ?? new JsonArray()).Select(x => (string?)x).OfType<string>().Distinct().ToList();
        if (ids.Count == 0 && measures.Count == 0)
            throw new Platform.CommandException("Watch what? (ids or measures)");

        // A named measure that does not exist yet is defined like a built-in: asking is safe.
        var owned = Of(owner);
        foreach (var name in measures)
        {
            bool known;
            lock (_sync) known = owned.Measures.ContainsKey(name);
            // This runs before the watch limit is checked, so a watch that is refused can still
            // leave new measures defined.
            if (!known) Define(owner, new JsonObject { ["name"] = name });
        }

        lock (_sync)
        {
            if (owned.Watches.Count >= MaxWatches)
                throw new Platform.CommandException($"A connection keeps at most {MaxWatches} watches.");
            // Watch ids come from a counter shared by all connections, so they stay unique across
            // the whole host.
            var w = new Watch($"w{++_nextWatch}", new HashSet<string>(ids), measures);
            owned.Watches[w.Id] = w;
            return WatchJson(w);
        }
    }

    public JsonObject Unwatch(object owner, string id)
    {
        lock (_sync) return new JsonObject { ["removed"] = id != null && Of(owner).Watches.Remove(id) };
    }

    private static JsonObject WatchJson(Watch w) => new()
    {
        [WatchKey] = w.Id,
        ["ids"] = new JsonArray(w.Ids.Select(x => (JsonNode?)x).ToArray()),
        ["measures"] = new JsonArray(w.Measures.Select(x => (JsonNode?)x).ToArray()),
    };

    // ── after a change ──────────────────────────────────────────────────

    /// <summary>Re-evaluate the measures whose reads the change touched, then report every
    /// watch whose ids were touched or whose measures' values changed. Unless the change
    /// came from a script, also list the scripts it moved.</summary>
    public (List<Note>, List<string>) Changed(Platform.Diff diff, object author, bool byScript)
    {
        // A reset touches everything: each measure is recomputed and each watch reports all of its
        // ids.
        var all = diff.Reset;
        var touched = new HashSet<string>(StringComparer.Ordinal);
        if (!all)
        {
            foreach (var n in diff.Nodes) touched.Add(n.Id);
            touched.UnionWith(diff.RemovedNodes);
            foreach (var r in diff.Render) touched.Add(r.NodeId);
            touched.UnionWith(diff.RenderRemoved);
            // A diff that touches nothing produces no notes and does not re-evaluate script
            // measures.
            if (touched.Count == 0) return ([], []);
        }

        var notes = new List<Note>();

        // Every owner's own measures and own watches; a script's measures are recomputed
        // below, but the script is not an owner.
        KeyValuePair<object, Owner>[] owners;
        // Owners and their contents are copied under the lock and processed outside it, so a
        // connection closing meanwhile does not disturb the loop.
        lock (_sync) owners = _owners.ToArray();
        foreach (var (owner, own) in owners)
        {
            LiveMeasure[] mine;
            Watch[] watches;
            lock (_sync)
            {
                mine = own.Measures.Values.ToArray();
                watches = own.Watches.Values.ToArray();
            }

            // A measure that read a touched entity: recompute it.
            var moved = new Dictionary<string, LiveMeasure>();
            foreach (var m in mine.Where(m => all || m.Always || m.Reads.Overlaps(touched)))
            {
                var was = m.Value?.DeepClone();
                var before = m.Error;
                Compute(m);
                // Only a change in value or in error produces a note; "was" carries the previous
                // value for the client.
                if (JsonNode.DeepEquals(was, m.Value) && before == m.Error) continue;
                moved[m.Name] = m;
                var data = Json(m);
                data["was"] = was;
                notes.Add(new Note(owner, "measure", data));
            }

            // Measure notes still go to the author; only its watch notes are skipped.
            if (owner == author) continue; // the author's own command returns the same answer
            foreach (var w in watches)
            {
                var reasons = all ? w.Ids.ToList() : w.Ids.Where(touched.Contains).ToList();
                // A watch reports only measures that moved in this pass, using the values just
                // computed.
                var measured = w.Measures.Where(moved.ContainsKey).ToList();
                if (reasons.Count == 0 && measured.Count == 0) continue;
                var values = new JsonObject();
                foreach (var name in measured) values[name] = moved[name].Value?.DeepClone();
                notes.Add(new Note(owner, WatchKey, new JsonObject
                {
                    [WatchKey] = w.Id,
                    ["ids"] = new JsonArray(reasons.Select(x => (JsonNode?)x).ToArray()),
                    ["measures"] = values,
                }));
            }
        }

        // The scripts whose watched things or measures moved.
        var hits = new List<string>();
        // Changes made by a script do not report scripts, so one script's edits cannot trigger
        // scripts again.
        if (!byScript) hits.AddRange(ScriptsHit(all, touched));
        return (notes, hits);
    }

    /// <summary>Every model element that is a script keeps its watch in its attribute:
    /// "ids" is the watched entities, "measures" the built-in measures it reads. Its measures
    /// are recomputed when something they read moved.</summary>
    private IEnumerable<string> ScriptsHit(bool all, HashSet<string> touched)
    {
        var hit = new List<string>();
        var seen = new HashSet<string>();
        foreach (var e in _session.Model.OfClass(ScriptClass).ToList())
        {
            // A script without an object under WatchKey is ignored and its cached measures are
            // dropped below.
            if (e.Attrs[WatchKey] is not JsonObject w) continue;
            seen.Add(e.Id);
            var targets = ((w["ids"] as JsonArray) ?? new JsonArray()).Select(x => (string?)x).OfType<string>();
            var measured = ((w["measures"] as JsonArray) ?? new JsonArray()).Select(x => (string?)x).OfType<string>()
                .Where(IsBuiltin).ToList();
            Dictionary<string, LiveMeasure>? mine;
            lock (_sync)
                if (!_scripts.TryGetValue(e.Id, out mine)) _scripts[e.Id] = mine = new Dictionary<string, LiveMeasure>();

            // On a reset, the watched ids alone do not mark a script; only a change in one of its
            // measures does.
            var moved = !all && targets.Any(touched.Contains);
            foreach (var name in measured)
                if (!mine.TryGetValue(name, out var m))
                {
                    mine[name] = m = new LiveMeasure(name);
                    // A newly seen measure never marks the script as hit.
                    Compute(m); // the first read: nothing was there to move yet
                }
                else if (all || m.Reads.Overlaps(touched))
                {
                    var was = m.Value?.DeepClone();
                    var before = m.Error;
                    Compute(m);
                    if (!JsonNode.DeepEquals(was, m.Value) || before != m.Error) moved = true;
                }

            if (moved) hit.Add(e.Id);
        }

        lock (_sync)
            foreach (var id in _scripts.Keys.Where(k => !seen.Contains(k)).ToList()) _scripts.Remove(id);
        return hit;
    }

    /// <summary>One measure's state in a connection.</summary>
    private sealed class LiveMeasure(string name)
    {
        public string Name { get; } = name;
        public string? Query { get; init; }
        public JsonObject? Args { get; init; }
        public string? Expr { get; init; }
        public string? Id { get; init; }
        public JsonNode? Value { get; set; }
        public string? Error { get; set; }
        /// <summary>What the last evaluation read — the reverse index a change is looked up in.</summary>
        public HashSet<string> Reads { get; set; } = [];
        /// <summary>A query with no element named reads everything: every change may move it.</summary>
        public bool Always { get; set; }
    }

    /// <summary>One watch: these ids, these measures.</summary>
    private sealed record Watch(string Id, HashSet<string> Ids, List<string> Measures);

    private sealed class Owner
    {
        public Dictionary<string, LiveMeasure> Measures { get; } = [];
        public Dictionary<string, Watch> Watches { get; } = [];
    }

    /// <summary>An event for one connection.</summary>
    public sealed record Note(object Owner, string Event, JsonObject Data);
}
