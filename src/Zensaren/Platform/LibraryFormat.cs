using System.Text.Json.Nodes;

namespace Zensaren.Platform;

/// <summary>A library format made of its spec and the two steps its owner supplies.</summary>
public sealed class LibraryFormat(LibraryFile.Spec spec, Func<IQueryContext, string, List<LibraryMerge.Row>> rows,
    Func<ICommandContext, string, JsonObject?, string?, JsonObject> import) : ILibraryFormat
{
    public LibraryFile.Spec Spec => spec;
    public List<LibraryMerge.Row> Rows(IQueryContext q, string text) => rows(q, text);
    public JsonObject Import(ICommandContext ctx, string text, JsonObject? choices, string? all) => import(ctx, text, choices, all);
}
