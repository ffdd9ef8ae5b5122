using System.Text.Json.Nodes;
using Zensaren.Model;

namespace Zensaren.Architecture;

/// <summary>
/// How a wall type spans its openings, kept on the type under <c>lintels</c>: none, a lintel cast
/// in place or precast (its material, depth and bearing each side), or a downstand of the ring beam.
/// </summary>
public sealed record LintelRule(string Mode, string? Material, double Depth, double Bearing, string? BeamType)
{
    public static readonly LintelRule Default = new("none", null, 0.25, 0.25, null);

    public static LintelRule? From(JsonNode? n) => n is not JsonObject o ? null : new(
        (string?)o["mode"] ?? "cast", (string?)o["material"], Json.Number(o["depth"]) ?? 0.25, Json.Number(o["bearing"]) ?? 0.25, (string?)o["beamType"]);

    public bool Precast => Mode == "precast";

    /// <summary>The rule against the model: the same, with its beam type's name kept.</summary>
    public LintelRule Resolve(IModelView m) => this;

    /// <summary>The beam type the lintel is made of, by name, where the project has it.</summary>
    public string? BeamTypeIn(IModelView m) => BeamType is { } name ? m.OfClass("IfcBeamType").FirstOrDefault(t => t.Name == name)?.Id : null;
}
