using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Ifc;

public static partial class IfcExport
{
    /// <summary>export.ifc {schema?: IFC4 | IFC4X3, grouped?}: the model as IFC text (grouped: elements of several
    /// parts, stairs with their flights, as assemblies of them), with the style sheet and its patterns
    /// that Bonsai reads beside it.</summary>
    public static JsonObject Query(Session s, IQueryContext q, JsonObject a)
    {
        string schema = ((string?)a["schema"] ?? "IFC4").Trim().ToUpperInvariant();
        bool ifc43 = schema switch
        {
            "IFC4" => false,
            "IFC4X3" or "IFC4X3_ADD2" or "IFC43" => true,
            _ => throw new CommandException($"The IFC export writes IFC4 or IFC4X3, not „{schema}”."),
        };
        string name = Zensaren.Mesh.UsdWriter.Identifier(Spatial.Project(q.Model)?.Name ?? "project") + ".ifc";
        var source = new ExportSource(Geometry, q.Quantities, new ExportSource.Services(q.Services, q.Model));
        var result = Export(q.Model, source, new ExportOptions(ifc43, (bool?)a["grouped"] ?? false), name);
        var sheet = BonsaiStyles.Of(q.Model);
        var (css, patterns) = BonsaiStyles.FileNames(name);
        return new JsonObject
        {
            ["name"] = name, ["schema"] = new ExportOptions(ifc43).Schema, ["text"] = result.Text,
            ["elements"] = result.Elements, ["parts"] = result.Parts, ["notes"] = new JsonArray([.. result.Notes]),
            ["styles"] = new JsonObject { ["name"] = css, ["text"] = sheet.Css },
            ["patterns"] = new JsonObject { ["name"] = patterns, ["text"] = sheet.Patterns },
        };

        // An element's bodies as its class makes them, asked for with the options where there are some.
        ElementGeometry? Geometry(string id, GeometryOptions? options)
        {
            if (options is null) return q.Geometry(id);
            if (q.Model.Get(id) is not { } e || s.Registry.Geometries.GetValueOrDefault(e.Class) is not { } make) return null;
            return make(e, q.Model, new WithOptions(q.Services, options));
        }
    }

    /// <summary>The services, with the options a body is asked for.</summary>
    private sealed class WithOptions(IServices services, GeometryOptions options) : IServices
    {
        public T? Get<T>() where T : class => options as T ?? services.Get<T>();

        public IReadOnlyList<T> All<T>() where T : class => services.All<T>();
    }
}
