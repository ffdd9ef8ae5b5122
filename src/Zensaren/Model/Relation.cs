using System.Text.Json.Nodes;

namespace Zensaren.Model;

/// <summary>A relation of the model, IFC's way: one relating element and the elements related to it
/// by a kind such as IfcRelContainedInSpatialStructure or IfcRelVoidsElement.</summary>
public sealed record Relation(string Id, string Kind, string Relating, IReadOnlyList<string> Related, JsonObject? Attrs = null)
{
    public JsonObject ToJson()
    {
        var o = new JsonObject
        {
            ["id"] = Id, ["kind"] = Kind, ["relating"] = Relating,
            ["related"] = new JsonArray(Related.Select(r => (JsonNode?)r).ToArray()),
        };
        if (Attrs is not null) o["attrs"] = Attrs.DeepClone();
        return o;
    }
}
