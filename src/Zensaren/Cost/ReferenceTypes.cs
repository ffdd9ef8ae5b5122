using Zensaren.Model;

namespace Zensaren.Cost;

/// <summary>How a type is named to the user where it stands for its elements.</summary>
public static class ReferenceTypes
{
    /// <summary>The type's name, or the name its record keeps.</summary>
    public static string? Name(Entity type) => type.Name is { Length: > 0 } n ? n : type.Str("name");
}
