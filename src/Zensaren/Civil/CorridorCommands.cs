using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Civil;

/// <summary>Roads: a path laid out by the road template, in lanes of a width.</summary>
public static class CorridorCommands
{
    public static void Register(IModuleRegistry r)
    {
        r.Command("addRoad", "Road", (ctx, a) =>
        {
            var args = (JsonObject)a.DeepClone();
            args["template"] = "road";
            return SiteCommands.AddPath(ctx, args);
        });
    }

    /// <summary>The template a request asks for, written into the attributes: "road" lays the path out
    /// in lanes (its width their sum), anything else makes it a plain path again.</summary>
    public static JsonObject WithTemplate(JsonObject attrs, JsonObject args)
    {
        if (args["template"] is JsonValue v && v.TryGetValue(out string? template))
        {
            if (template == "road") attrs["template"] = "road";
            else { attrs.Remove("template"); attrs.Remove("laneWidth"); attrs.Remove("lanes"); }
        }
        if ((string?)attrs["template"] != "road") return attrs;
        double laneWidth = Json.Number(args["laneWidth"]) ?? Json.Number(attrs["laneWidth"]) ?? 3.5;
        int lanes = (int)(Json.Number(args["lanes"]) ?? Json.Number(attrs["lanes"]) ?? 2);
        if (laneWidth is < 1 or > 6 || lanes < 1) throw new CommandException("A road has one lane or more, each 1 to 6 m wide.");
        attrs["laneWidth"] = laneWidth;
        attrs["lanes"] = lanes;
        attrs["width"] = laneWidth * lanes;
        if (Json.Number(args["stationStart"]) is { } start) attrs["stationStart"] = start;
        return attrs;
    }
}
