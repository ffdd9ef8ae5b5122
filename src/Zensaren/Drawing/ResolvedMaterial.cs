using System.Text.Json.Nodes;
namespace Zensaren.Drawing;

/// <summary>One material's fully-resolved drawing properties, ready to send to the client.</summary>
public sealed record ResolvedMaterial(
    string Name, string Hatch, double HatchScale, string Fill,
    int? HatchPen, bool Membrane, bool DrawJoints, string? Color, string Source,
    double HatchAngle = 0.0, string HatchAlign = Drawing.HatchAlign.View, bool Joins = true)
{
    /// <summary>JSON wire shape consumed by the client. Absent values are null.</summary>
    public JsonObject ToJson()
    {
        // These keys are always written. HatchAngle and HatchAlign fall back to 0.0 and "view"
        // when the record was built without them.
        var o = new JsonObject
        {
            ["name"] = Name, ["hatch"] = Hatch, ["hatchScale"] = HatchScale,
            ["fill"] = Fill, ["membrane"] = Membrane, ["drawJoints"] = DrawJoints, ["source"] = Source,
            ["hatchAngle"] = HatchAngle, ["hatchAlign"] = HatchAlign, ["joins"] = Joins,
        };
        // hatchPen is added only when a pen is set; otherwise the key is left out of the object.
        if (HatchPen is { } p) o["hatchPen"] = p;
        // color follows the same rule: the key appears only for a non-null value.
        if (Color is not null) o["color"] = Color;
        return o;
    }
}
