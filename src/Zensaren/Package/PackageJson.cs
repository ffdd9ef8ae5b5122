using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Zensaren.Package;

/// <summary>The project file's JSON contract, camelCase.</summary>
[JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(JsonObject))]
[JsonSerializable(typeof(PackageManifest))]
[JsonSerializable(typeof(PackageVersionIndex))]
public sealed partial class PackageJson : JsonSerializerContext
{
    /// <summary>The same contract, indented, for the entries a person may read.</summary>
    public static PackageJson Indented => s_indented ??= new(new JsonSerializerOptions(Default.Options) { WriteIndented = true });

    private static PackageJson? s_indented;
}
