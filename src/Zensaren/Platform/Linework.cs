using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;

namespace Zensaren.Platform;

/// <summary>A way to turn a drawn line into elements: its key and label, the group it shows in, the
/// shapes it accepts and the views it works in, the options it asks for, and the conversion itself,
/// which proposes the commands that make the elements.</summary>
public sealed record LineworkConverter(string Key, string Label, string Group, string Accepts, string[] Views,
    IReadOnlyList<LineworkOption> Options, Func<IQueryContext, Entity, LineworkShape, JsonObject, IReadOnlyList<TableStep>> Convert,
    string Description);

/// <summary>An option a converter asks for: its key, label, kind (type, length, bool, ...), default,
/// choices, and for a type the class it is of.</summary>
public sealed record LineworkOption(string Key, string Label, string Kind, JsonNode? Default = null,
    IReadOnlyList<string>? Choices = null, string? TypeClass = null);

/// <summary>A drawn shape: its kind (line, polyline, arc, circle, ...), its points, whether it closes,
/// and an arc's middle point.</summary>
public sealed class LineworkShape(string kind, IReadOnlyList<Vec2> points, bool closed, Vec2? mid = null)
{
    public string Kind { get; } = kind;
    public IReadOnlyList<Vec2> Points { get; } = points;
    public bool Closed { get; } = closed;
    public Vec2? Mid { get; } = mid;

    /// <summary>The middle of its points.</summary>
    public Vec2 Middle => Points.Count == 0 ? default : new(Points.Average(p => p.X), Points.Average(p => p.Y));

    /// <summary>Its straight pieces, the closing one too where it closes.</summary>
    public IEnumerable<(Vec2 A, Vec2 B)> Pieces()
    {
        for (int i = 0; i + 1 < Points.Count; i++) yield return (Points[i], Points[i + 1]);
        if (Closed && Points.Count > 2) yield return (Points[^1], Points[0]);
    }
}
