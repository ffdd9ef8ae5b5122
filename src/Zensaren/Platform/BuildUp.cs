namespace Zensaren.Platform;

/// <summary>A type's layers, outside first; <see cref="Stack"/> when they lie stacked (a floor's or a roof's) rather than side by side.</summary>
public sealed record BuildUp(bool Stack, IReadOnlyList<BuildupLayer> Layers);
