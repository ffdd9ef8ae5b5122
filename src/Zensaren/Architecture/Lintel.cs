namespace Zensaren.Architecture;

/// <summary>A lintel over an opening: its kind (lintel or downstand), the opening it spans, whether
/// precast, and its rule.</summary>
public sealed record Lintel(string Kind, string Key, bool Precast, LintelRule? Rule);
