using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Cost;

/// <summary>An article a type is priced by: its code in the price lists, the part of the element it
/// measures (null for the whole element, "core", "layer:i", "material:&lt;id&gt;", "demolition", or a
/// named part), the chapter it goes to (null: the element's own), and the basis it is measured by
/// ("auto": the one its unit says).</summary>
public sealed record ArticleRef(string Code, string? Part = null, string? Chapter = null, string Basis = "auto")
{
    /// <summary>The articles a type carries under its `articles` attribute; none for no type.</summary>
    public static IReadOnlyList<ArticleRef> Of(Entity? type) =>
        type?.Attrs["articles"] is JsonArray a ? a.OfType<JsonObject>().Select(Read).OfType<ArticleRef>().ToList() : [];

    /// <summary>An article read from its JSON ({code, part?, chapter?, basis?}), or null with no code.</summary>
    public static ArticleRef? Read(JsonObject o) =>
        ((string?)o["code"])?.Trim() is { Length: > 0 } code
            ? new ArticleRef(code, (string?)o["part"], ((string?)o["chapter"])?.Trim() is { Length: > 0 } c ? c : null,
                (string?)o["basis"] is { Length: > 0 } b ? b : "auto")
            : null;
}
