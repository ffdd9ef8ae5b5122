using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Analysis;

/// <summary>A load case as the project keeps it (an IfcStructuralLoadGroup of LOAD_CASE): its code,
/// its action (permanent, variable, extraordinary) and source, its category of use and its ψ.</summary>
public sealed class LoadCase
{
    public required string Id { get; init; }
    public required string Code { get; init; }
    public required string Name { get; init; }
    public string ActionType { get; init; } = "VARIABLE_Q";
    public string? ActionSource { get; init; }
    public string? Category { get; init; }
    /// <summary>The group of alternatives the case belongs to (snow arrangements, wind directions).</summary>
    public string? Exclusive { get; init; }
    /// <summary>A wind case's roof pressure coefficient: "max" presses the roof, anything else lifts it.</summary>
    public string? RoofCpe { get; init; }
    public Psi? OwnPsi { get; init; }

    public bool Permanent => ActionType == "PERMANENT_G";
    public bool Variable => ActionType == "VARIABLE_Q";
    public bool Wind => ActionSource == "WIND_W";
    public Psi? Psi => OwnPsi ?? Categories.TableOf(Category) ?? (Variable ? Categories.Default : null);

    public static LoadCase From(Entity e)
    {
        Psi? own = e.Attrs["psi"] is JsonObject p && Json.Number(p["psi0"]) is { } a && Json.Number(p["psi1"]) is { } b && Json.Number(p["psi2"]) is { } c
            ? new Psi(a, b, c) : null;
        var source = e.Str("actionSource");
        return new LoadCase
        {
            Id = e.Id, Code = e.Str("code") ?? e.Name, Name = e.Name,
            ActionType = e.Str("actionType") ?? "VARIABLE_Q", ActionSource = source,
            // Snow and wind are their own categories when the case names none.
            Category = e.Str("category") ?? source switch { "SNOW_S" => "snow", "WIND_W" => "wind", _ => null },
            Exclusive = e.Str("exclusive"), RoofCpe = e.Str("roofCpe"), OwnPsi = own,
        };
    }
}
