using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
namespace Zensaren.Drawing;

/// <summary>Graphics styling on one view (<c>graphics</c> block).</summary>
public sealed record ViewGraphics(
    string? Hatch = null,
    double? HatchScale = null,
    string? Fill = null,
    int? HatchPen = null, double? HatchAngle = null, string? HatchAlign = null)
{
    /// <summary>Parse from a JSON node; null when the view carries no graphics block.</summary>
    public static ViewGraphics? From(JsonNode? n)
        => n is not JsonObject o ? null :
            new ViewGraphics(
                o.ContainsKey("hatch") ? (string?)o["hatch"] ?? "" : null,
                Json.Number(o["hatchScale"]),
                o.ContainsKey("fill") ? (string?)o["fill"] ?? "" : null,
                Json.Number(o["hatchPen"]) is { } hp ? (int?)hp : null,
                Json.Number(o["hatchAngle"]), (string?)o["hatchAlign"] is { } ha && (ha == Drawing.HatchAlign.Layer || ha == Drawing.HatchAlign.View) ? ha : null);
}

/// <summary>Where the hatch reference frame is anchored (<c>hatchAlign</c>).</summary>
public static class HatchAlign
{
    /// <summary>
    /// Only View and Layer are accepted when a view's graphics block is parsed; any other
    /// hatchAlign string, including Material or Axis, becomes null there. Material and Axis apply
    /// only to element borders, where Material is the default choice.
    /// </summary>
    public const string View = "view", Layer = "layer", Material = "material", Axis = "axis";
    /// <summary>Valid view/layer hatch-align values.</summary>
    public static readonly string[] All = { View, Layer };
    /// <summary>Valid element (border) hatch-align values, first the default.</summary>
    public static readonly string[] ElementChoices = { Material, Axis, View };
}

/// <summary>An element's own hatch reference frame: its in-mesh angle and model-space origin.</summary>
public sealed record ElementHatch(double? Angle, Vec2? Origin);
