using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>The project's symbols (ZensarenSymbol elements, by name) and the "zensaren-symbols"
/// library file that carries them: {format, version, symbols: [{name, def}]}.</summary>
public static class Symbols
{
    public const string FileFormat = "zensaren-symbols";

    /// <summary>A symbol the file carries.</summary>
    public sealed record Entry(string Name, SymbolDef Def);

    /// <summary>The name of the project symbol of that id, or null.</summary>
    public static string? NameOf(IModelView m, string? id) =>
        id is not null && m.Get(id) is { Class: SymbolSlots.SymbolClass } e ? e.Name : null;

    /// <summary>The file's symbols; one without a name or a drawing is refused.</summary>
    public static List<Entry> Read(string json)
    {
        var root = LibraryFile.Read(json, LibraryFile.Of(FileFormat)).Root;
        return [.. (root["symbols"] as JsonArray ?? []).OfType<JsonObject>().Select(s =>
            ((string?)s["name"])?.Trim() is { Length: > 0 } name
                ? new Entry(name, SymbolDef.From(s["def"]) ?? throw new CommandException($"The symbol „{name}” has no stroke to draw."))
                : throw new CommandException("A symbol of the file has no name."))];
    }

    static Entity? Own(IModelView m, string name) =>
        m.OfClass(SymbolSlots.SymbolClass).FirstOrDefault(e => e.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    static LibraryMerge.Match MatchOf(IModelView m, Entry s) =>
        Own(m, s.Name) is not { } have ? LibraryMerge.Match.Absent
        : SymbolDef.From(have.Attrs["def"]) is { } ours && JsonNode.DeepEquals(ours.ToJson(), s.Def.ToJson()) ? LibraryMerge.Match.Same
        : LibraryMerge.Match.Conflicting;

    /// <summary>The file's symbols against the project's, keyed by the prefix and the name.</summary>
    public static IEnumerable<LibraryMerge.Row> Rows(IModelView m, List<Entry> lib, string prefix) =>
        lib.Select(s => new LibraryMerge.Row(prefix + s.Name, "symbol", s.Name, MatchOf(m, s)));

    /// <summary>The file's symbols into the project: absent ones added, conflicting ones as chosen by name.</summary>
    public static JsonObject Import(ICommandContext ctx, string json, JsonObject choices)
    {
        var tally = new LibraryMerge.Tally();
        foreach (Entry s in Read(json))
        {
            var row = new LibraryMerge.Row(s.Name, "symbol", s.Name, MatchOf(ctx.Model, s));
            switch (LibraryMerge.Decide(row, choices, null))
            {
                case "add": Add(ctx, s.Name, s.Def); tally.Added++; break;
                case "same": tally.Kept++; break;
                case "skip": tally.Skipped++; break;
                case "both":
                    int k = 2;
                    while (Own(ctx.Model, $"{s.Name} ({k})") != null) k++;
                    string name = $"{s.Name} ({k})";
                    Add(ctx, name, s.Def); tally.Added++; tally.Renamed.Add(name); break;
                default:
                    Entity have = Own(ctx.Model, s.Name)!;
                    JsonObject a = have.CloneAttrs();
                    a["def"] = s.Def.ToJson();
                    ctx.Replace(have.With(attrs: a)); tally.Updated++; break;
            }
        }
        return tally.ToJson();
    }

    static void Add(ICommandContext ctx, string name, SymbolDef def) =>
        ctx.Add(new Entity(ctx.NewId(), SymbolSlots.SymbolClass, name, new JsonObject { ["def"] = def.ToJson() }));
}
