using Zensaren.Geometry;
using Zensaren.Model;
using System.Text.Json.Nodes;

namespace Zensaren.Platform;

/// An element's type. The first source is the `IfcRelDefinesByType` relationship. Failing that, it is the record that the element's own `ifc.type.record` reference names. `typeClass` asks only for a relating type of that class.
public static class Types
{
    public static Entity? Of(IModelView m, Entity e, string? typeClass = null)
    {
        var relating = m.RelatingOf(e.Id, "IfcRelDefinesByType");
        // With a class asked for, only the relationship counts, and a relating type of another
        // class gives null rather than the fallback record.
        if (typeClass is not null) return relating?.Class == typeClass ? relating : null;
        if (relating is not null) return relating;
        // Without the relationship, fall back to the record the element references.
        var id = e.Attrs["ifc"]?["type"]?["record"]?.GetValue<string>();
        // An absent or empty reference reads no record at all.
        var record = id is not { Length: > 0 } ? null : m.Get(id);
        // A referenced entity of any other class is not taken as a type.
        return record?.Class == "ZensarenIfcRecord" ? record : null;
    }

    public static Entity? Of(IModelView m, string id, string? typeClass = null)
    {
        var e = m.Get(id);
        return e is null ? null : Of(m, e, typeClass);
    }
}

/// A query context over a model alone: it has no geometry and no quantities, and it describes classes only through the resolver it is given.
public sealed class ModelQuery : IQueryContext
{
    public ModelQuery(IModelView m, IServices? services = null, Func<string, ClassDescriptor?>? describe = null)
    {
        Model = m;
        // Callers can always ask services for something; with none given, every lookup finds
        // nothing.
        Services = services ?? new None();
        _describe = describe;
    }

    public IModelView Model { get; }

    public IServices Services { get; }

    public ElementGeometry? Geometry(string entityId) => null;

    public IReadOnlyList<QuantitySet> Quantities(string id) => [];

    public ClassDescriptor? Describe(string ifcClass) => _describe?.Invoke(ifcClass);

    Func<string, ClassDescriptor?>? _describe;

    /// Services that offer nothing.
    sealed class None : IServices
    {
        public T? Get<T>() where T : class => null;

        public IReadOnlyList<T> All<T>() where T : class => [];
    }
}
