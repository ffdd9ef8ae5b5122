/*
 * Turns the acts and warnings of a fill into the JSON object clients read. Each act becomes one
 * block object, in the same order, keyed by its kind and holding only the keys that kind uses.
 * Images lets a caller walk the same acts for their pictures alone.
 */
using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Platform.Documents;

/// <summary>A filled document as the clients read it.</summary>
public static class DocumentJson
{
    /// <summary>
    /// The page is deep-cloned so the reply holds its own node rather than the entity's, since a
    /// JsonNode can have only one parent.
    /// </summary>
    public static JsonObject Document(List<DocAct> acts, List<string> warnings, Entity doc) => new()
    {
        ["id"] = doc.Id,
        ["name"] = doc.Name,
        ["page"] = doc.Attrs["page"]?.DeepClone(),
        ["blocks"] = new JsonArray([.. acts.Select(Act)]),
        ["warnings"] = new JsonArray([.. warnings.Select(w => (JsonNode)w)]),
    };

    private static JsonNode Act(DocAct a)
    {
        var o = new JsonObject { ["type"] = a.Kind };
        // Only these three kinds carry text here; a table's title goes under title, and image or
        // pageBreak blocks carry none.
        if (a.Kind is "heading" or "paragraph" or "item") o["text"] = a.Text;
        if (a.Kind == "heading") o["level"] = a.Level;
        if (a.Table is { } t)
        {
            o["title"] = t.Title;
            o["columns"] = new JsonArray([.. t.Columns.Select(c => (JsonNode)c)]);
            // Each row becomes a nested array whose cells keep the order of the columns.
            o["rows"] = new JsonArray([.. t.Rows.Select(r => (JsonNode)new JsonArray([.. r.Select(c => (JsonNode)c)]))]);
        }
        if (a.Image is { } img) o["image"] = Image(img);
        return o;
    }

    /// <summary>
    /// Acts without an image are skipped, so the pictures come out in document order.
    /// </summary>
    public static IEnumerable<DocImage> Images(List<DocAct> acts) => acts.Select(a => a.Image).OfType<DocImage>();

    public static JsonNode Image(DocImage img) => new JsonObject
    {
        ["src"] = img.Src, ["view"] = img.View,
        ["boundary"] = img.Boundary is { } b ? new JsonArray([.. b.Select(x => (JsonNode)x)]) : null,
        ["width"] = img.Width, ["height"] = img.Height, ["caption"] = img.Caption,
    };
}
