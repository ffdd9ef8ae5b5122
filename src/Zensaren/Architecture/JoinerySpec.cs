using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Architecture;

/// <summary>
/// What a door or window type is made as, kept on the type under <c>spec</c>: its kind (door,
/// window, bay, garage), its size, the sill a window sits at, its frame (offset from the wall's face
/// and depth) and the sills inside and out.
/// </summary>
public sealed record JoinerySpec(string Kind, double Width, double Height, double Sill, JoinerySpec.FrameSpec Frame, JoinerySpec.DetailSpec Details, double Projection = 0)
{
    public sealed record FrameSpec(double Offset, double Depth, double Width);
    public sealed record SillSpec(bool On, double Depth);
    public sealed record DetailSpec(SillSpec SillInside, SillSpec SillOutside);

    public bool IsDoor => Kind is "door" or "garage";

    /// <summary>The spec as stored, or null where it is missing or has no size.</summary>
    public static JoinerySpec? From(JsonNode? n)
    {
        if (n is not JsonObject o || Json.Number(o["width"]) is not > 0 || Json.Number(o["height"]) is not > 0) return null;
        var kind = (string?)o["kind"] ?? "window";
        var f = o["frame"] as JsonObject;
        var d = o["details"] as JsonObject;
        return new JoinerySpec(kind, Json.Number(o["width"])!.Value, Json.Number(o["height"])!.Value,
            Json.Number(o["sill"]) ?? (kind is "door" or "garage" ? 0 : 0.9),
            new FrameSpec(Json.Number(f?["offset"]) ?? 0, Json.Number(f?["depth"]) ?? 0.07, Json.Number(f?["width"]) ?? 0.07),
            new DetailSpec(new SillSpec((bool?)d?["sillInside"] ?? kind == "window", Json.Number(d?["sillDepth"]) ?? 0.05), new SillSpec((bool?)d?["sillOutside"] ?? kind == "window", Json.Number(d?["sillDepth"]) ?? 0.05)),
            Json.Number(o["projection"]) ?? 0);
    }

    public JsonObject ToJson() => new()
    {
        ["kind"] = Kind, ["width"] = Width, ["height"] = Height, ["sill"] = Sill, ["projection"] = Projection,
        ["frame"] = new JsonObject { ["offset"] = Frame.Offset, ["depth"] = Frame.Depth, ["width"] = Frame.Width },
        ["details"] = new JsonObject { ["sillInside"] = Details.SillInside.On, ["sillOutside"] = Details.SillOutside.On, ["sillDepth"] = Details.SillOutside.Depth },
    };
}
