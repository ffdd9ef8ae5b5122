using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Ifc;

/// <summary>What the IFC export reads of the session beside the model: each element's geometry (as the modules
/// make it, or with options), its quantities, and the modules' services.</summary>
public sealed class ExportSource(Func<string, GeometryOptions?, ElementGeometry?> geometry, Func<string, IReadOnlyList<QuantitySet>> quantities,
    ExportSource.Services catalog)
{
    public ElementGeometry? Geometry(string id) => geometry(id, null);

    public ElementGeometry? Geometry(string id, GeometryOptions options) => geometry(id, options);

    public IReadOnlyList<QuantitySet> Quantities(string id) => quantities(id);

    public Services Catalog => catalog;

    /// <summary>The modules' services, and which classes are paths (their axis is written by the path service).</summary>
    public sealed class Services(IServices services, IModelView m) : IServices
    {
        public T? Get<T>() where T : class => services.Get<T>();

        public IReadOnlyList<T> All<T>() where T : class => services.All<T>();

        public bool IsPath(string cls) => services.All<IPathElements>().Any(p => m.OfClass(cls).Any(p.Is));
    }
}
