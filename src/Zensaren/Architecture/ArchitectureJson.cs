using System.Text.Json.Serialization;

namespace Zensaren.Architecture;

/// <summary>The JSON of room finish types, camelCase as the clients write them.</summary>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(RoomFinishSpec))]
public sealed partial class ArchitectureJson : JsonSerializerContext;
