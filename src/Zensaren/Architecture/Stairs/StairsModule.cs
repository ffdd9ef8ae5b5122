using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture.Stairs;

/// <summary>Stairs: the stair element (<c>addStair</c>), its types (each a <see cref="StairSpec"/>), and the
/// check of each stair against its rules. ArchitectureModule registers them.</summary>
public static class StairsModule
{
    public const string Class = "IfcStair";
    public const string TypeClass = "ZensarenStairType";

    /// <summary>The stair types of the model.</summary>
    public static IEnumerable<Entity> Types(IModelView m) => m.OfClass(TypeClass);

    public static void Register(IModuleRegistry r)
    {
        r.Class(new ClassDescriptor(TypeClass, "Stair type", [], "#cfc6b8", "type"));
        r.Class(new ClassDescriptor(Class, "Stair", [new("height", "Height", "length", 0.1, 20), new("angle", "Angle", "angle"),
            new("railings", "Railings", "choice", Options: ["none", "left", "right", "both"])], "#b9a98f", "element"));
        r.Geometry(Class, StairBodies.Geometry);
        r.Quantities(Class, StairBodies.Quantities);
        r.Service<IRuleCheck>(new StairChecks());
        r.Command("addStair", "Add a stair", Add);
    }

    /// <summary><c>addStair {x, y, angle?, height?, risers?, storeyId?, railings?, typeId? | width?, tread?,
    /// rules? (a set's name, or {set, …} its values), symbols? {numbers, up, label, aboveCut, break}, name?}</c>:
    /// a straight stair climbing from its foot at (x, y), of its type or of a new one.</summary>
    static JsonNode Add(ICommandContext ctx, JsonObject a)
    {
        var m = ctx.Model;
        string storeyId = (string?)a["storeyId"] ?? Spatial.Storeys(m).FirstOrDefault()?.Id ?? throw new CommandException("The project has no storey.");
        var storey = Spatial.Require(m, storeyId, Spatial.Storey);
        var foot = Args.Point(a, "x", "y");
        double height = Json.Number(a["height"]) ?? storey.Num("height", 3);
        if (!(height > 0 && height <= 20)) throw new CommandException("A stair climbs between 0 and 20 m.");
        int? risers = Json.Number(a["risers"]) is { } n ? (int)n : null;
        if (risers is < 1 or > 100) throw new CommandException("A stair has 1 to 100 risers.");
        var type = (string?)a["typeId"] is { } typeId ? Spatial.Require(m, typeId, TypeClass) : NewType(ctx, a);
        var attrs = new JsonObject { ["x"] = foot.X, ["y"] = foot.Y, ["angle"] = Json.Number(a["angle"]) ?? 0, ["height"] = height };
        if (risers is not null) attrs["risers"] = risers;
        if ((string?)a["railings"] is { } railings) attrs["railings"] = railings;
        var stair = new Entity(ctx.NewId(), Class, (string?)a["name"] ?? "Stair", attrs);
        ctx.Add(stair);
        Spatial.Contain(ctx, storeyId, stair.Id);
        ctx.AddRelation(new Relation(ctx.NewId(), "IfcRelDefinesByType", type.Id, [stair.Id]));
        return new JsonObject { ["id"] = stair.Id, ["typeId"] = type.Id };
    }

    /// <summary>A stair type from the request: the project's rules of its set, with the values it gives.</summary>
    static Entity NewType(ICommandContext ctx, JsonObject a)
    {
        string set = (a["rules"] is JsonObject o ? (string?)o["set"] : (string?)a["rules"]) ?? "residential";
        var rules = StairRuleSection.For(ctx.Model, ctx.Services, set);
        if (a["rules"] is JsonObject given) rules = StairRuleSection.Read(set, given, rules);
        double width = Json.Number(a["width"]) ?? rules.MinWidth;
        if (!(width >= 0.3 && width <= 10)) throw new CommandException("A stair is 0.3 to 10 m wide.");
        double? tread = Json.Number(a["tread"]);
        if (tread is < 0.1 or > 1) throw new CommandException("A tread is 0.1 to 1 m deep.");
        StairPlanSymbols? symbols = a["symbols"] is JsonObject s
            ? new((bool?)s["numbers"] ?? false, (bool?)s["up"] ?? false, (bool?)s["label"] ?? true,
                (string?)s["aboveCut"] ?? "dashed", (string?)s["break"] ?? "zigzag")
            : null;
        var spec = new StairSpec("straight", width, tread, rules, symbols);
        var type = new Entity(ctx.NewId(), TypeClass, (string?)a["typeName"] ?? $"Stair {Schedules.ScheduleLayout.Mm(width)} ({set})",
            new JsonObject { ["spec"] = spec.ToJson(), ["exportAs"] = "IfcStairType" });
        ctx.Add(type);
        return type;
    }
}
