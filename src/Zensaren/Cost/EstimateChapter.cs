namespace Zensaren.Cost;

/// <summary>A chapter of an estimate: its name, its place, and its lines.</summary>
public sealed record EstimateChapter(string Name, int Order, IReadOnlyList<EstimateLine> Lines)
{
    /// <summary>What the chapter's lines add up to.</summary>
    public Sums Sums { get; } = Sums.Of(Lines);
}
