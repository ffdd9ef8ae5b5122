using Zensaren.Model;

namespace Zensaren.Cost;

/// <summary>An estimate as computed: its entity and settings, its chapters, the totals, the elements
/// nothing priced and the codes no price list holds.</summary>
public sealed record EstimateResult(Entity? Estimate, EstimateSettings Settings, IReadOnlyList<EstimateChapter> Chapters,
    Totals Totals, IReadOnlyList<Unpriced> Unpriced, IReadOnlyList<string> Missing);
