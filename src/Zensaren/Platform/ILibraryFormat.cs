using System.Text.Json.Nodes;

namespace Zensaren.Platform;

/// <summary>A library file format the project can merge from: what its entries are against the
/// project's, and the import of a file as the caller chose.</summary>
public interface ILibraryFormat
{
    LibraryFile.Spec Spec { get; }
    List<LibraryMerge.Row> Rows(IQueryContext q, string text);
    JsonObject Import(ICommandContext ctx, string text, JsonObject? choices, string? all);
}
