namespace Zensaren.Drawing;

/// <summary>The project's drafting standard: its text, dimension and axis styles, marker types and
/// rules, layers, line types, units, level and number rules, view scales and table styles, as
/// <see cref="Standards.Read"/> reads them.</summary>
public sealed record StyleBook(
    IReadOnlyList<TextStyle> TextStyles, IReadOnlyList<DimStyle> DimStyles, IReadOnlyList<AxisStyle> AxisStyles,
    string DefaultAxisStyle, IReadOnlyList<TagType> TagTypes, IReadOnlyList<DraftLayer> Layers,
    IReadOnlyList<LayerGroup> LayerGroups, string LineCap, string Units,
    double? SectionMarkSize, double? SectionMarkText, double? ElevationMarkSize, double? ElevationMarkText,
    double AreaRounding, IReadOnlyList<double>? Scales, double? PlanScale, double? SectionScale, double? ElevationScale,
    IReadOnlyList<LineTypeDef>? LineTypes, bool SuppressZeros, int LevelDecimals, string LevelZeros,
    bool DimAutoText, double DimTextLeader, IReadOnlyList<TagRule>? TagRules, IReadOnlyList<TableStyleDef>? TableStyles,
    IReadOnlyDictionary<string, double>? FrameWeights = null);

/// <summary>A named text style: height in paper mm, font, weight, slant and colour.</summary>
public sealed record TextStyle(string Id, string Name, double Height, string Font, bool Bold, bool Italic, string? Color);

/// <summary>A named dimension style.</summary>
public sealed record DimStyle(string Id, string Name, string TextStyle, string Arrow, double ArrowSize, double ExtGap,
    double ExtOver, string Placement, double TextGap, int Precision, string Unit, string? Color, string OpeningHeight,
    string Zeros, string AutoText, double? TextLeader, string? ExtSuppress, double? ExtFixed, double? ExtWeight,
    string? ExtColor, string? ExtLineType, double? DimLineWeight, string? DimLineColor, string? DimLineType);

/// <summary>A named grid axis style.</summary>
public sealed record AxisStyle(string Id, string Name, string TextStyle, string Bubble, string Ends, double Size,
    string LineType, string FirstLabel, string? Color);

/// <summary>A drafting layer.</summary>
public sealed record DraftLayer(string Id, string Name, string Color, bool Visible, bool Locked, string? Group,
    double? LineWeight, string? LineType);

/// <summary>A group of layers switched together.</summary>
public sealed record LayerGroup(string Id, string Name, bool Visible, bool Locked);

/// <summary>A marker type: what a tag of elements of its classes writes, and how it looks.</summary>
public sealed record TagType(string Id, string Name, string Template, IReadOnlyList<string> Classes, string Shape,
    string Inner, string Unit, double Reach, string TextStyle, string TextOrientation, string? Header, string? Footer,
    string? Order, bool? ZeroLayers, string? Leaders, string? Bullet, double? Width, string? LeaderShape,
    string? Underline, double? Extension, string? Symbol);

/// <summary>Which marker type elements of a class get while a condition holds.</summary>
public sealed record TagRule(string Id, string Class, string When, string TagType);

/// <summary>A named table layout of the library.</summary>
public sealed record TableStyleDef(string Id, string Name, System.Text.Json.Nodes.JsonObject Table, bool Cells);

/// <summary>A line type of the standard: its dashes in paper mm, dash first.</summary>
public sealed record LineTypeDef(string Id, string Name, double[] Dashes, string? Description);
