using System.Text.Json.Nodes;

namespace Zensaren.Ifc;

/// <summary>What an element read from an IFC file carries of it (its "ifc" attribute): the class it was, its
/// arguments as STEP text, and its type and material.</summary>
public static class IfcCarry
{
    public static class Writer
    {
        /// <summary>The carried class and how many arguments it has, or null where it carries none.</summary>
        public static (string Name, int Count)? ClassOf(JsonObject src) =>
            (string?)src["class"] is { Length: > 0 } name && src["args"] is JsonArray args ? (name.ToUpperInvariant(), args.Count) : null;

        /// <summary>The carried argument at that place, as STEP text, or null.</summary>
        public static string? ArgOf(JsonObject src, int i) =>
            src["args"] is JsonArray args && i < args.Count && args[i] is JsonValue v && v.TryGetValue(out string? s) ? s : null;
    }
}
