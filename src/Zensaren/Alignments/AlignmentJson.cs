using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Alignments;

/// <summary>An alignment as an element of the model keeps it: its layouts under "alignment", segment kinds by name.</summary>
public static class AlignmentJson
{
    public const string Class = "IfcAlignment";

    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { Converters = { new JsonStringEnumConverter(), new PointConverter() } };

    public static JsonNode ToJson(Alignment a) => JsonSerializer.SerializeToNode(a, Options)!;

    /// <summary>The alignment an element keeps, or null where it keeps none.</summary>
    public static Alignment? Of(Entity e) => e.Attrs["alignment"] is JsonObject o ? o.Deserialize<Alignment>(Options) : null;

    /// <summary>A plan point as [x, y].</summary>
    private sealed class PointConverter : JsonConverter<Vec2>
    {
        public override Vec2 Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options) =>
            JsonSerializer.Deserialize<double[]>(ref reader) is [var x, var y] ? new Vec2(x, y) : throw new JsonException("a point is [x, y]");

        public override void Write(Utf8JsonWriter writer, Vec2 p, JsonSerializerOptions options)
        {
            writer.WriteStartArray();
            writer.WriteNumberValue(p.X);
            writer.WriteNumberValue(p.Y);
            writer.WriteEndArray();
        }
    }
}
