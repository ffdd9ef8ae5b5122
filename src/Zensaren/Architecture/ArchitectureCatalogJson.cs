using System.Text.Json.Serialization;
using Zensaren.Architecture.Stairs;

namespace Zensaren.Architecture;

/// <summary>The JSON of the architecture's catalogued records (stair types and their rules), camelCase as
/// the clients and the project's rule sections write them.</summary>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
[JsonSerializable(typeof(StairRules))]
[JsonSerializable(typeof(StairSpec))]
public sealed partial class ArchitectureCatalogJson : JsonSerializerContext;
