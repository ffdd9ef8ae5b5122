/*
 * Checks a value sent for a field against the field's kind and returns it in the form that kind
 * keeps. Any value that does not fit throws a CommandException naming the field's label.
 */
using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>Values checked against the field they are given for.</summary>
public static class Fields
{
    public static JsonNode Check(FieldDescriptor f, JsonNode value)
    {
        switch (f.Type)
        {
            case "number" or "length" or "angle" or "area":
                var n = Json.Number(value) ?? throw new CommandException($"„{f.Label}” is a number.");
                // A null Min or Max makes its comparison false, so that end stays open: with Min 0
                // and no Max, -1 is refused and 1e9 passes.
                if (n < f.Min || n > f.Max) throw new CommandException($"„{f.Label}” is from {f.Min} to {f.Max}.");
                return n;
            case "bool":
                return value is JsonValue b && b.TryGetValue<bool>(out var on) ? on : throw new CommandException($"„{f.Label}” is true or false.");
            case "choice":
                var s = (string?)value;
                // A choice field with no Options takes any string.
                if (s is null || f.Options is { } o && !o.Contains(s)) throw new CommandException($"„{f.Label}” is one of {string.Join(", ", f.Options ?? [])}.");
                return s;
            case "color":
                var c = (string?)value;
                // Both #rrggbb and the short #rgb pass.
                return c is { Length: 7 or 4 } && c[0] == '#' && c.Skip(1).All(Uri.IsHexDigit) ? c : throw new CommandException($"„{f.Label}” is a colour, #rrggbb.");
            default:
                return (string?)value is { } text ? text : value is JsonValue v ? v.ToJsonString() : throw new CommandException($"„{f.Label}” is text.");
        }
    }
}
