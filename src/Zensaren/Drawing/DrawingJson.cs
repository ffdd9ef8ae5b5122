using System.Text.Json.Serialization;

namespace Zensaren.Drawing;

/// <summary>The drafting standard's JSON contract, camelCase as the standards file keys are.</summary>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(StyleBook))]
[JsonSerializable(typeof(TextStyle))]
[JsonSerializable(typeof(DimStyle))]
[JsonSerializable(typeof(AxisStyle))]
public sealed partial class DrawingJson : JsonSerializerContext;
