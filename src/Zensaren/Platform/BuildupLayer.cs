namespace Zensaren.Platform;

/// <summary>One layer of a build-up: its place in the type's order, thickness (metres), material id and name.</summary>
public sealed record BuildupLayer(int Index, double Thickness, string Material, string Name);
