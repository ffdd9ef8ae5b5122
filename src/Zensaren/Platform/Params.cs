using System.Text.Json.Nodes;

namespace Zensaren.Platform;

/// <summary>An element's parameters ("params": [{name, pset?, kind?, value?, formula?}]).</summary>
public static class Params
{
    /// <summary>The property set a parameter belongs to; "" for none.</summary>
    public static string SetOf(JsonObject p) => (string?)p["pset"] ?? "";
}
