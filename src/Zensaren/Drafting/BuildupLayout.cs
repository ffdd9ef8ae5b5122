namespace Zensaren.Drafting;

/// <summary>A build-up tag laid out (paper mm): its size, its lines, and the middle height of each
/// entry's lines, where a leader's arrow comes in.</summary>
public sealed record BuildupLayout(double Height, double Width, IReadOnlyList<BuildupLine> Texts, IEnumerable<double> EntryMid);
