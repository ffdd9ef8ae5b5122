using System.Text.Json.Nodes;
using Zensaren.Drawing.Views;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Architecture;

/// <summary>
/// The pieces of a tag drawn on a line (its ends, its text lines), each kept under the tag's
/// <c>parts</c> by key as a user dragged it: how far its end runs out (ext, paper mm), how far it is
/// moved along the line and out from it (along, out, paper mm), and how far it is turned (rot,
/// degrees). What the marks carry back for a drag says where each piece landed.
/// </summary>
public static class LabelParts
{
    public sealed record Part(double? Ext, double? Rot, double Along, double Out);

    public static Part Of(JsonObject? parts, string key) =>
        parts?[key] is JsonObject o
            ? new Part(Json.Number(o["ext"]), Json.Number(o["rot"]), Json.Number(o["along"]) ?? 0, Json.Number(o["out"]) ?? 0)
            : new Part(null, null, 0, 0);

    /// <summary>An angle in degrees turned to read upright: within (-90, 90].</summary>
    public static double Upright(double deg)
    {
        var a = ((deg % 360) + 360) % 360;
        if (a > 180) a -= 360;
        return a > 90 ? a - 180 : a <= -90 ? a + 180 : a;
    }

    public static double AngleOf(Vec2 v) => Math.Atan2(v.Y, v.X) * 180 / Math.PI;

    public static Vec2 Dir(double deg) => new(Math.Cos(deg * Math.PI / 180), Math.Sin(deg * Math.PI / 180));

    /// <summary>The point moved as the part was dragged: along the line and out from it.</summary>
    public static Vec2 Moved(Vec2 at, Part part, Vec2 along, Vec2 outward, double mm) =>
        at + along * (part.Along * mm) + outward * (part.Out * mm);

    /// <summary>The box a text takes: its centre, half its length and half its height, and its turn.</summary>
    public static (Vec2, double, double, double) BoxOf(PenText text, double mm)
    {
        double half = Math.Max(1, text.Text.Length) * text.Height * 0.6 * mm / 2, high = text.Height * mm / 2;
        var dir = Dir(text.Angle);
        var centre = text.Anchor switch { "start" => text.At + dir * half, "end" => text.At - dir * half, _ => text.At };
        return (centre, half, high, text.Angle);
    }

    /// <summary>Where an end of the line landed: its point, where it starts from, and which way it runs out.</summary>
    public static JsonObject EndData(string key, Vec2 end, Vec2 from, Vec2 outward, double mm, Part part) => new()
    {
        ["key"] = key, ["at"] = P(end), ["from"] = P(from), ["out"] = P(outward), ["ext"] = part.Ext ?? 0, ["mm"] = mm,
    };

    /// <summary>Where a text piece landed: its spot, the point it was moved from, the line's axes, its
    /// turn and the line's, the point a drag turns it by, and its box.</summary>
    public static JsonObject TextData(string key, Vec2 spot, Vec2 from, Vec2 along, Vec2 outward, double mm, double rot, double lineRot,
        Vec2 handle, Part part, (Vec2, double, double, double) box) => new()
    {
        ["key"] = key, ["at"] = P(spot), ["from"] = P(from), ["along"] = P(along), ["out"] = P(outward), ["mm"] = mm,
        ["rot"] = Math.Round(rot, 6), ["lineRot"] = Math.Round(lineRot, 6), ["handle"] = P(handle), ["moved"] = new JsonArray(part.Along, part.Out),
        ["box"] = new JsonObject { ["centre"] = P(box.Item1), ["halfWidth"] = box.Item2, ["halfHeight"] = box.Item3, ["rot"] = box.Item4 },
    };

    private static JsonArray P(Vec2 p) => new(Math.Round(p.X, 6), Math.Round(p.Y, 6));
}
