using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Platform.Documents;

/// <summary>The images of a document: a picture or a view of the model, cropped to a boundary.</summary>
public static class DocumentImages
{
    /// <summary>Throws when an image names a view the model does not hold, or a boundary that is not
    /// [x0, y0, x1, y1] with x1 &gt; x0 and y1 &gt; y0, or a size that is not positive.</summary>
    public static void CheckBoundaries(IModelView m, JsonArray blocks)
    {
        foreach (var b in blocks.OfType<JsonObject>().Where(b => (string?)b["type"] == "image"))
        {
            if ((string?)b["view"] is { } view && m.Get(view) is null && Views.Find(m, view) is null)
                throw new CommandException($"The image's view „{view}” is not in the model.");
            if (b["boundary"] is { } bound && Boundary(bound) is null)
                throw new CommandException("An image's boundary is [x0, y0, x1, y1], with x1 > x0 and y1 > y0.");
            foreach (var key in new[] { "width", "height" })
                if (b[key] is not null && !(Json.Number(b[key]) > 0))
                    throw new CommandException($"An image's {key} is a length above 0 (mm).");
        }
    }

    /// <summary>The boundary as four numbers, or null when it is not one.</summary>
    public static double[]? Boundary(JsonNode? n) =>
        n is JsonArray { Count: 4 } a && a.Select(Json.Number).ToArray() is var v && v.All(x => x is not null)
        && v[2] > v[0] && v[3] > v[1] ? [.. v.Select(x => x!.Value)] : null;
}
