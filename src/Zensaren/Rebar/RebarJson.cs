using System.Text.Json.Serialization;

namespace Zensaren.Rebar;

/// <summary>AOT-safe serialization of the rebar module's serialized attribute values.</summary>
[JsonSerializable(typeof(float[]))]
[JsonSerializable(typeof(int[]))]
internal partial class RebarJson : JsonSerializerContext { }
