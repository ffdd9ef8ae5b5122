using System.Text.Json.Nodes;

namespace Zensaren.Platform;

/// <summary>How a library's entries come into the project: each is compared with the project's own
/// entry of the same key, and a conflicting one goes as the caller chose for it.</summary>
public static class LibraryMerge
{
    /// <summary>How a library entry stands against the project.</summary>
    public enum Match { Absent, Same, Conflicting }

    /// <summary>One entry of a library against the project's: what the import menu shows.</summary>
    public sealed record Row(string Key, string Kind, string Name, Match Match, string[]? Fields = null)
    {
        /// <summary>The project has a different entry of this key: a choice to make.</summary>
        public bool Conflict => Match == Match.Conflicting;
    }

    /// <summary>What an import did.</summary>
    public sealed class Tally
    {
        public int Added, Kept, Skipped, Updated;
        public List<string> Renamed { get; } = [];

        public JsonObject ToJson() => new()
        {
            ["added"] = Added, ["updated"] = Updated, ["kept"] = Kept, ["skipped"] = Skipped,
            ["renamed"] = new JsonArray([.. Renamed.Select(x => (JsonNode)x)]),
        };
    }

    /// <summary>The choices a conflict may take: keep the project's, keep both (the library's under a
    /// numbered name), or replace the project's with the library's.</summary>
    public static readonly string[] Choices = ["skip", "both", "replace"];

    /// <summary>What to do with the entry: "add" an absent one, keep a "same" one, and for a
    /// conflict the caller's choice by the row's key, else the choice for all, else "skip" — the
    /// project's own entry is never replaced unasked.</summary>
    public static string Decide(Row row, JsonObject? choices, string? all)
    {
        if (row.Match == Match.Absent) return "add";
        if (row.Match == Match.Same) return "same";
        string choice = (string?)choices?[row.Key] ?? all ?? "skip";
        return Choices.Contains(choice) ? choice
            : throw new CommandException($"„{choice}” is not a choice for „{row.Name}” (skip, both or replace).");
    }
}
