using System.Collections.Concurrent;
using System.Reflection;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>
/// The one shared session: the model, its history, and what the modules registered. A command
/// runs on an edit of the current version; when it returns, the edit becomes the next version and
/// its diff is what the clients are sent. The session is not thread-safe: the engine runs one
/// request at a time.
/// </summary>
public sealed class Session : IDeliveries
{
    /// <summary>The engine's version, as the build stamps it.</summary>
    public static string AppVersion { get; } =
        typeof(Session).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0] ?? "0.0.0";

    public Product Product { get; }
    public History History { get; } = new();
    public ModuleRegistry Registry { get; } = new();

    /// <summary>The project file the session was opened from or last saved to.</summary>
    public string? Path { get; set; }

    public ModelData Data { get; private set; } = NewProject();
    public IModelView Model => Data;

    private readonly ConcurrentQueue<Func<DeliveryOutcome>> _deliveries = new();
    private long _opened;
    private int _nextId;

    public Session(Product product, IEnumerable<IZensarenModule> modules)
    {
        Product = product;
        History.Clear(Data);
        Registry.Service<ISolidBooleans>(new SolidBooleans());
        Registry.Service<IGeometryProducers>(Registry);
        CoreQueries.Register(Registry, this);
        foreach (IZensarenModule m in modules)
        {
            Registry.Module = m.Id;
            Registry.ModuleNames[m.Id] = m.Name;
            m.Register(Registry);
        }
        Registry.Module = "core";
    }

    // ── commands and queries ────────────────────────────────────────────

    /// <summary>Runs a registered command; the change it made becomes a version of the history.</summary>
    public (JsonNode? Result, Diff Diff) Run(string name, JsonObject args, string author)
    {
        var (label, run) = Registry.Commands.GetValueOrDefault(name);
        if (run is null) throw new CommandException($"There is no command „{name}”.");
        var edit = new Edit(this, author);
        JsonNode? result = run(edit, args);
        if (edit.Touched.Count == 0) return (result, new Diff());
        Data = edit.Data;
        History.Add(label, author, Data);
        return (result, DiffOf(edit.Touched));
    }

    /// <summary>Runs a registered query on the model as it is.</summary>
    public JsonNode? Query(string name, JsonObject args)
    {
        var run = Registry.Queries.GetValueOrDefault(name) ?? throw new CommandException($"There is no query „{name}”.");
        return run(new QueryContext(this), args);
    }

    public bool Knows(string name) => Registry.Commands.ContainsKey(name) || Registry.Queries.ContainsKey(name);
    public bool IsCommand(string name) => Registry.Commands.ContainsKey(name);

    /// <summary>The element's bodies, made by its class's geometry; null where it has none.</summary>
    public ElementGeometry? Geometry(string id)
    {
        if (Data.Get(id) is not { } e || Registry.Geometries.GetValueOrDefault(e.Class) is not { } make) return null;
        return make(e, Data, Registry);
    }

    /// <summary>The element's quantities, from its class's quantities and its geometry.</summary>
    public IReadOnlyList<QuantitySet> Quantities(string id)
    {
        if (Data.Get(id) is not { } e || Registry.QuantitySets.GetValueOrDefault(e.Class) is not { } make) return [];
        return make(e, Geometry(id), Data).ToList();
    }

    /// <summary>Replaces the whole model with what a project file held.</summary>
    public Diff Load(IReadOnlyList<Entity> entities, IReadOnlyList<Relation> relations, string path, IReadOnlyDictionary<string, string> classes)
    {
        var data = ModelData.Empty;
        foreach (Entity e in entities) data = data.Put(e);
        foreach (Relation r in relations) data = data.Put(r);
        Data = data;
        Path = path;
        _opened++;
        History.Clear(Data);
        return DiffOf(data.Ids, reset: true);
    }

    /// <summary>A new project: the project, its site and building, and one storey at ±0.00.</summary>
    private static ModelData NewProject()
    {
        var data = ModelData.Empty
            .Put(new Entity("project", "IfcProject", "Project", new JsonObject { ["drafting"] = new JsonObject { ["dimStyles"] = new JsonArray(new JsonObject
            {
                ["id"] = Zensaren.Drawing.Standards.Standard, ["openingHeight"] = Zensaren.Drawing.Standards.NewProjectOpeningHeight,
            }) } }))
            .Put(new Entity("site", "IfcSite", "Site", []))
            .Put(new Entity("building", "IfcBuilding", "Building", []))
            .Put(new Entity("storey", Spatial.Storey, "Ground floor", new JsonObject { ["elevation"] = 0.0, ["height"] = 3.0 }));
        data = data.Put(new Relation("project-site", Assemblies.Aggregates, "project", ["site"]))
            .Put(new Relation("site-building", Assemblies.Aggregates, "site", ["building"]))
            .Put(new Relation("building-storey", Assemblies.Aggregates, "building", ["storey"]));
        return data;
    }

    string NewId()
    {
        string id;
        do id = "z" + (++_nextId).ToString(System.Globalization.CultureInfo.InvariantCulture);
        while (Data.ById.ContainsKey(id) || Data.RelationsById.ContainsKey(id));
        return id;
    }

    /// <summary>The diff of the ids a change touched, against the model as it is now.</summary>
    private Diff DiffOf(IEnumerable<string> ids, bool reset = false)
    {
        var diff = new Diff { Reset = reset };
        var touched = ids.Distinct().ToList();
        foreach (string id in touched)
        {
            if (Data.Get(id) is { } e)
            {
                diff.Nodes.Add(new DiffNode(id, e.ToJson()));
                diff.RenderRemoved.Add(id);
                if (Geometry(id) is { } g)
                    foreach (GeometryPart p in g.Parts)
                        diff.Render.Add(Mesh(id, p));
            }
            else if (Data.RelationsById.GetValueOrDefault(id) is { } r) diff.Nodes.Add(new DiffNode(id, r.ToJson()));
            else { diff.RemovedNodes.Add(id); diff.RenderRemoved.Add(id); }
        }
        // An element's body may depend on those it is related to (a terrain on the platforms that
        // void it): they are drawn again too. Containment and assembly say where, not what.
        var near = touched.SelectMany(id => Data.RelationsOf(id).Concat(Data.RelationsById.GetValueOrDefault(id) is { } r ? [r] : []))
            .Where(r => r.Kind is not (Spatial.Contains or Assemblies.Aggregates)).ToList();
        // What a touched element relates to with no body of its own hands the change on to what it
        // relates to in turn: a wall's opening to the door or window that fills it.
        var beyond = near.Where(r => touched.Contains(r.Relating)).SelectMany(r => r.Related)
            .Where(x => Data.Get(x) is { } e && !Registry.Geometries.ContainsKey(e.Class))
            .SelectMany(x => Data.RelationsOf(x).Where(r => r.Relating == x && r.Kind is not (Spatial.Contains or Assemblies.Aggregates)));
        var again = near.Concat(beyond)
            .SelectMany(r => r.Related.Prepend(r.Relating)).Distinct().Where(x => !touched.Contains(x) && Data.Get(x) is not null);
        // A room's finishes lie over the room as its storey's walls close it now, cut by their openings (they
        // name only their roomId): a change that draws a wall again draws them again.
        if (touched.Concat(again).Any(x => Data.Get(x)?.Class == "IfcWall"))
            again = again.Concat(Data.OfClass("ZensarenRoomFinish").Select(e => e.Id)).Distinct().Where(x => !touched.Contains(x));
        foreach (string id in again)
        {
            diff.RenderRemoved.Add(id);
            if (Geometry(id) is { } g)
                foreach (GeometryPart p in g.Parts) diff.Render.Add(Mesh(id, p));
        }
        return diff;
    }

    /// <summary>A body as triangles.</summary>
    private static RenderItem Mesh(string id, GeometryPart p)
    {
        var positions = new float[p.Solid.Vertices.Length * 3];
        for (int i = 0; i < p.Solid.Vertices.Length; i++)
        {
            Vec3 v = p.Solid.Vertices[i];
            positions[3 * i] = (float)v.X; positions[3 * i + 1] = (float)v.Y; positions[3 * i + 2] = (float)v.Z;
        }
        var indices = new List<int>();
        foreach (Face f in p.Solid.Faces)
            foreach (var (a, b, c) in FaceTriangles.Of(p.Solid.Vertices, f)) indices.AddRange([a, b, c]);
        return new RenderItem(id, p.Key, p.Color, positions, [.. indices]);
    }

    // ── work steps ──────────────────────────────────────────────────────

    // No command of this build opens a work step (a connection's changes kept or undone together),
    // so none is ever open, and a connection that leaves has none to undo.
    public bool StepOpen => false;

    public bool OwnsStep(object key) => false;

    public Diff? RollbackFor(object key) => null;

    // ── deliveries ──────────────────────────────────────────────────────

    /// <summary>Raised when background work has finished and waits to be handed out.</summary>
    public event Action? DeliveryWaiting;

    public bool DeliveriesWaiting => !_deliveries.IsEmpty;

    /// <summary>Makes the changes that finished work brought, each a version of the history. Run
    /// by the engine in its turn, as a command is; they wait while a work step is open.</summary>
    public IEnumerable<DeliveryOutcome> TakeDeliveries()
    {
        while (!StepOpen && _deliveries.TryDequeue(out var d)) yield return d();
    }

    public long Stamp() => _opened;

    public void Deliver(string label, long stamp, Action<ICommandContext> change, IReadOnlyList<string> ids)
    {
        _deliveries.Enqueue(() =>
        {
            // A project opened since the work began may use the same ids for other elements.
            if (stamp != _opened) return new(label, "failed", "The project it was for is no longer open.", null);
            var edit = new Edit(this, "me");
            try { change(edit); }
            catch (Exception e) when (e is CommandException or ModelException) { return new(label, "failed", e.Message, null); }
            if (edit.Touched.Count == 0) return new(label, "done", null, null);
            Data = edit.Data;
            History.Add(label, "me", Data);
            return new(label, "done", null, DiffOf(edit.Touched));
        });
        DeliveryWaiting?.Invoke();
    }

    // ── the edit a command runs on ──────────────────────────────────────

    private sealed class Edit(Session session, string author) : ICommandContext
    {
        public ModelData Data = session.Data;
        public readonly List<string> Touched = [];
        public IModelView Model => Data;
        public IServices Services => session.Registry;
        public string Author => author;
        public string NewId() => session.NewId();
        public IDeliveries Deliveries => session;

        public void Add(Entity e)
        {
            if (Data.ById.ContainsKey(e.Id) || Data.RelationsById.ContainsKey(e.Id)) throw new ModelException($"{e.Id} is in the model already.");
            Put(e.Id, Data.Put(e));
        }

        public void Replace(Entity e)
        {
            if (!Data.ById.ContainsKey(e.Id)) throw new ModelException($"There is no {e.Id} to change.");
            Put(e.Id, Data.Put(e));
        }

        public void Remove(string id)
        {
            if (!Data.ById.ContainsKey(id)) throw new ModelException($"There is no {id} to remove.");
            Put(id, Data.Drop(id));
            // Relations name what they relate: one left with nothing on a side goes too.
            foreach (Relation r in Data.RelationsOf(id).ToList())
            {
                var related = r.Related.Where(x => x != id).ToList();
                if (r.Relating == id || related.Count == 0) Put(r.Id, Data.Drop(r.Id));
                else Put(r.Id, Data.Put(r with { Related = related }));
            }
        }

        public void AddRelation(Relation r)
        {
            if (Data.ById.ContainsKey(r.Id) || Data.RelationsById.ContainsKey(r.Id)) throw new ModelException($"{r.Id} is in the model already.");
            Put(r.Id, Data.Put(r));
        }

        public void ReplaceRelation(Relation r)
        {
            if (!Data.RelationsById.ContainsKey(r.Id)) throw new ModelException($"There is no relation {r.Id} to change.");
            Put(r.Id, Data.Put(r));
        }

        public void RemoveRelation(string id)
        {
            if (!Data.RelationsById.ContainsKey(id)) throw new ModelException($"There is no relation {id} to remove.");
            Put(id, Data.Drop(id));
        }

        private void Put(string id, ModelData data) { Data = data; Touched.Add(id); }
    }

    private sealed class QueryContext(Session session) : IQueryContext
    {
        public IModelView Model => session.Data;
        public IServices Services => session.Registry;
        public ElementGeometry? Geometry(string id) => session.Geometry(id);
        public IReadOnlyList<QuantitySet> Quantities(string id) => session.Quantities(id);
        public ClassDescriptor? Describe(string cls) => session.Registry.Classes.GetValueOrDefault(cls);
        public IDeliveries Deliveries => session;
    }
}
