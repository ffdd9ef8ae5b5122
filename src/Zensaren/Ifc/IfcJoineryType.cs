namespace Zensaren.Ifc;

/// <summary>A door's or window's operation as each edition names it, and the user-defined term where the
/// edition has none.</summary>
public sealed record IfcJoineryType(string? Operation4, string? Operation43, string? UserDefined)
{
    public (string? Operation, string? UserDefined)? In(bool ifc43) => (ifc43 ? Operation43 : Operation4, UserDefined);
}
