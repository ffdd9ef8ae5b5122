namespace Zensaren.Platform.Documents;

/// <summary>An image of a filled document: the name its picture is sent under (its src, else "view:" and the
/// view's id), the view and boundary it shows, its size in mm when set, and its caption.</summary>
public sealed record DocImage(string Src, string? View, double[]? Boundary, double? Width, double? Height, string? Caption);
