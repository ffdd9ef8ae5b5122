using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Rebar;

/// <summary>Where the mark label of a distribution goes on the sheet: which facts it says, whether it has
/// a balloon, on which side of the bars and at what distance, and whether the text runs horizontally or
/// along the bars. The defaults are what a drawing looks like; the doctrine picks up a „labels” block
/// (per distribution kind) that replaces them; a type and an element may carry their own as well.</summary>
public sealed record LabelStyle(
    IReadOnlyList<string> Parts,
    bool Balloon,
    string Direction,
    string Side,
    double Offset,
    string Leader,
    string Line)
{
    /// <summary>The document-level key of the doctrine’s label block.</summary>
    public const string Key = "label";

    /// <summary>The text facts a token can name.</summary>
    public static readonly string[] Tokens = { "count", "diameter", "step", "length", "mark", "steel" };
    /// <summary>The supported directions — and, through „angle:<degrees>”, any other slope.</summary>
    public static readonly string[] Directions = { "horizontal", "along" };
    /// <summary>The supported sides.</summary>
    public static readonly string[] Sides = { "auto", "above", "below", "left", "right" };
    /// <summary>The supported leaders for packets.</summary>
    public static readonly string[] Leaders = { "none", "one", "each" };
    /// <summary>The supported distribution lines of an elevation frame.</summary>
    public static readonly string[] Lines = { "none", "string" };
    /// <summary>The element kinds a label style can belong to.</summary>
    public static readonly string[] Kinds = { "bars", "stirrups", "columnBars", "runs" };

    /// <summary>
    /// Kind is carried through every Apply so that a yes leader at any layer still resolves to this
    /// kind's default.
    /// </summary>
    public string Kind { get; init; } = "bars";

    /// <summary>A kind’s built-in way of labelling.</summary>
    public static LabelStyle Default(string kind) => kind switch
    {
        // A strip is elongated and long; its schedule is a count, a diameter and a pitch written along it.
        "stirrups" or "runs" => new LabelStyle(["count", "diameter", "step"], true, "along", "auto", 4, "one", "string") { Kind = kind },
        // The bars of a column are shown side by side in one cloud, each with its count and diameter.
        "columnBars" => new LabelStyle(["count", "diameter"], true, "horizontal", "auto", 4, "each", "none") { Kind = kind },
        _ => new LabelStyle(["count", "diameter", "length"], true, "horizontal", "auto", 4, "each", "none") { Kind = kind },
    };

    /// <summary>One object’s „labels” — what, whether, where, how, whether a leader, whether a frame
    /// line; the missing ones stay as they are.</summary>
    public LabelStyle Apply(JsonObject? o)
    {
        if (o is null) return this;
        // Non-string items are dropped; an array that ends up empty counts as absent, so the
        // inherited parts stay.
        var parts = o["parts"] is JsonArray ja ? ja.Select(x => (string?)x).OfType<string>().ToList() : null;
        var l = o["leader"];
        string? leader = null;
        // A yes/no leader means the kind's own default, not the leader inherited from the doctrine
        // or type layer: yes restores Default(Kind).Leader, no turns it off.
        if (l is JsonValue lv && lv.TryGetValue<bool>(out var yes)) leader = yes ? Default(Kind).Leader : "none";
        else if ((string?)o["leader"] is { } s && Leaders.Contains(s)) leader = s;
        // Direction and side are taken as given here, without checking them against Directions and
        // Sides; only Patch validates them.
        return new LabelStyle(
            parts is { Count: > 0 } ? parts : Parts,
            o["balloon"] is JsonValue lb && lb.TryGetValue<bool>(out var b) ? b : Balloon,
            (string?)o["direction"] ?? Direction,
            (string?)o["side"] ?? Side,
            Zensaren.Model.Json.Number(o["offset"]) is { } x ? x : Offset,
            leader ?? Leader,
            (string?)o["line"] is { } ln && Lines.Contains(ln) ? ln : Line) { Kind = Kind };
    }

    /// <summary>The doctrine’s labelling of a kind, under its type and the element’s own.</summary>
    public static LabelStyle Resolve(string kind, RebarSettings st, JsonObject? type = null, JsonObject? element = null)
        => Default(kind).Apply(st.Labels.GetValueOrDefault(kind)).Apply(type).Apply(element);

    /// <summary>The JSON form of this labelling.</summary>
    public JsonObject ToJson() => new()
    {
        ["parts"] = new JsonArray(Parts.Select(p => (JsonNode)p).ToArray()),
        ["balloon"] = Balloon,
        ["direction"] = Direction,
        ["side"] = Side,
        ["offset"] = Offset,
        ["leader"] = Leader,
        ["line"] = Line,
    };

    /// <summary>The angle of a free direction (in degrees), when it is one.</summary>
    public static double? AngleOf(string direction)
        => direction.StartsWith("angle:", StringComparison.Ordinal) && double.TryParse(
               direction.AsSpan(6), NumberStyles.Float, CultureInfo.InvariantCulture, out var a)
            ? a : null;

    /// <summary>The „labels” of a distribution before the patch; the patched JSON, or null when nothing
    /// is left to keep.</summary>
    public static JsonObject? Patch(JsonObject? now, JsonNode? patch)
    {
        // A null patch drops every override of the distribution, not just one field.
        if (patch is null) return null;   // a reset — the labelling of the kind stays in force
        // Anything other than an object or null, such as a string or an array, is refused.
        if (patch is not JsonObject d) throw new CommandException("A label style is an object: parts, balloon, direction, side, offset, leader, line.");
        // The current object is cloned so a failing field later in the patch leaves the stored
        // labelling untouched.
        var o = now?.DeepClone() as JsonObject ?? new JsonObject();
        foreach (var (k, v) in d)
        {
            // A null field removes just that override, letting the next layer down show through.
            if (v is null) { o.Remove(k); continue; }          // the way of labelling the kind then applies
            switch (k)
            {
                case "parts":
                    // Parts come either as an array or as one space-separated string such as
                    // "count diameter step"; any text:… part passes as free text.
                    var list = v as JsonArray is { } ja ? ja.Select(x => (string?)x).OfType<string>().ToList()
                        : ((string?)v ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
                    foreach (var q in list)
                        if (!Tokens.Contains(q) && !q.StartsWith("text:", StringComparison.Ordinal))
                            throw new CommandException($"„{q}” is not a part of a label ({string.Join(", ", Tokens)}, text:…).");
                    // An empty list removes the override rather than storing a label with no
                    // parts.
                    if (list.Count == 0) o.Remove(k);
                    else o[k] = new JsonArray(list.Select(t => (JsonNode)t).ToArray());
                    break;
                case "balloon":
                    if (v is not JsonValue bv || !bv.TryGetValue<bool>(out var bx)) throw new CommandException("balloon is yes or no.");
                    o[k] = bx;
                    break;
                case "leader":
                    // yes/no: yes keeps the kind's own leader, no is none.
                    if (v is JsonValue lv && lv.TryGetValue<bool>(out var ly))
                    {
                        // yes is stored as no entry at all, so Apply falls back to the layers
                        // beneath and in the end to the kind's leader.
                        if (ly) o.Remove(k);
                        else o[k] = "none";
                    }
                    else
                    {
                        var ls = (string?)v ?? "";
                        if (!Leaders.Contains(ls)) throw new CommandException("The leader is none, one, or one to each bar (each).");
                        o[k] = ls;
                    }
                    break;
                case "line":
                    var lines = (string?)v ?? "";
                    if (!Lines.Contains(lines)) throw new CommandException("A distribution is marked with a dimension string (string) or without a line (none).");
                    o[k] = lines;
                    break;
                case "direction":
                    var dir = (string?)v ?? "";
                    // Besides the named directions, any „angle:<degrees>” that parses invariantly
                    // is accepted, such as angle:30 or angle:-12.5.
                    if (!Directions.Contains(dir) && AngleOf(dir) is null)
                        throw new CommandException("The text runs horizontal, along the bars, or at an angle (angle:30).");
                    o[k] = dir;
                    break;
                case "side":
                    var side = (string?)v ?? "";
                    if (!Sides.Contains(side)) throw new CommandException("The label stands above, below, left or right of the bars, or where it fits (auto).");
                    o[k] = side;
                    break;
                case "offset":
                    if (Zensaren.Model.Json.Number(v) is not { } x) throw new CommandException("The offset is in mm on paper.");
                    // Written as a negated range so that NaN is rejected as well.
                    if (!(x >= 0 && x <= 100)) throw new CommandException("The offset is between 0 and 100 mm.");
                    o[k] = x;
                    break;
                default:
                    // Unknown fields fail the whole patch; nothing of it is kept.
                    throw new CommandException("„" + k + "” is not a field of a label style.");
            }
        }
        // An object with no fields left is returned as null so that no empty labels block is
        // stored.
        return o.Count > 0 ? o : null;
    }

    /// <summary>Whether the balloon, if the labelling has one, is drawn — no balloon without a mark.</summary>
    public bool ShowsBalloon(int mark) => Balloon && mark > 0;

    /// <summary>The label text of one row: its used parts, left to right, separated by spaces
    /// (a count right before a diameter and a step have none). Parts without a value simply drop out.</summary>
    public string Text(LabelFacts f)
    {
        var sb = new StringBuilder();
        string? prev = null;
        foreach (var part in Parts)
        {
            string? v = part switch
            {
                "count" => f.Count,
                "diameter" => RebarShapes.Dia(f.Diameter),
                "step" => f.Step is null ? null : "/" + f.Step,
                "length" => f.Length is { } len ? "L=" + RebarShapes.Mm(len) : null,
                "mark" => f.Mark > 0 ? f.Mark.ToString(CultureInfo.InvariantCulture) : null,
                "steel" => f.Steel,
                _ => part.StartsWith("text:", StringComparison.Ordinal) ? part[5..] : null,
            };
            // A part with no value leaves no trace, not even a separator, so a row without a step
            // or a length reads as if those parts were not listed.
            if (string.IsNullOrEmpty(v)) continue;
            // Only a diameter right after a count and a step join the text before them without a
            // space, so count, diameter and step 12, 16 and 150 read „12⌀16/150” (with whatever
            // RebarShapes.Dia renders). A diameter after any other part, or first after a dropped
            // count, gets its space.
            if (sb.Length > 0 && part != "step" && !(part == "diameter" && prev == "count")) sb.Append(' ');
            sb.Append(v);
            // prev records only the parts that produced text, so a dropped count does not glue the
            // following diameter to whatever came before it.
            prev = part;
        }
        return sb.ToString();
    }
}
