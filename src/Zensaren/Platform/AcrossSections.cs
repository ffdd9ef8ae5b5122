using System.Globalization;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>Sections across an element that runs along a path (a road, a line feature): the section
/// stands square to the path at a station (<c>station</c>), reaching <c>marginA</c> to its left and
/// <c>marginB</c> to its right, and looks along the path.</summary>
public static class AcrossSections
{
    /// <summary>How far a section reaches to each side of the path where it does not say.</summary>
    public const double DefaultMargin = 10;

    public static bool Is(Entity view) => view.Str("kind") == "section" && view.Str("across") is { Length: > 0 };

    /// <summary>Places the section across its element from the arguments (<c>across</c>, <c>station</c>,
    /// <c>marginA</c>, <c>marginB</c>), the attributes' values standing in for those not given; writes
    /// its line, and gives the name it has at that place.</summary>
    public static string Set(ICommandContext ctx, JsonObject attrs, JsonObject args)
    {
        var id = (string?)args["across"] ?? (string?)attrs["across"] ?? throw new CommandException("Across which element?");
        var element = ctx.Model.Get(id) ?? throw new CommandException($"There is no {id}.");
        var followed = ctx.Services.All<ISectionPaths>().Select(s => s.PathOf(ctx.Model, element)).FirstOrDefault(p => p is not null)
            ?? throw new CommandException($"{element.Name} runs along no path that a section goes across.");
        var path = followed.Path;
        var length = path.Zip(path.Skip(1), (a, b) => (b - a).Length).Sum();
        double Value(string key, double fallback) =>
            args.ContainsKey(key) ? Json.Number(args[key]) ?? throw new CommandException($"The {key} is a number.") : Json.Number(attrs[key]) ?? fallback;
        var station = Value("station", followed.StationStart + length / 2);
        double left = Value("marginA", DefaultMargin), right = Value("marginB", DefaultMargin);
        if (station < followed.StationStart - 1e-9 || station > followed.StationStart + length + 1e-9)
            throw new CommandException(FormattableString.Invariant($"{element.Name} runs from station {followed.StationStart:0.###} to {followed.StationStart + length:0.###}."));
        if (left < 0 || right < 0 || left + right <= 0) throw new CommandException("A section across reaches 0 or more to each side, and more than 0 in all.");

        // The point at the station, and the path's way there.
        var (at, along) = (path[0], (path[1] - path[0]).Normalized());
        var rest = station - followed.StationStart;
        for (int i = 0; i + 1 < path.Count; i++)
        {
            var piece = (path[i + 1] - path[i]).Length;
            if (piece < 1e-12) continue;
            along = (path[i + 1] - path[i]) / piece;
            at = path[i] + along * Math.Min(rest, piece);
            if (rest <= piece) break;
            rest -= piece;
        }
        // The line runs from the left of the path to its right, so the section looks along it.
        var side = along.Perp;
        Vec2 a = at + side * left, b = at - side * right;
        attrs["across"] = element.Id;
        attrs["station"] = Math.Round(station, 6);
        attrs["marginA"] = left;
        attrs["marginB"] = right;
        attrs["line"] = new JsonArray(new JsonArray(a.X, a.Y), new JsonArray(b.X, b.Y));
        attrs.Remove("flip");
        return $"{element.Name} at {station.ToString("0.00", CultureInfo.InvariantCulture)}";
    }
}
