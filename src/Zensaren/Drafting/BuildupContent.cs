namespace Zensaren.Drafting;

/// <summary>What a build-up tag writes: its lines, the layer entries (one a layer line, in the lines'
/// order), each line's role (header, layer, footer) and whether the layers lie stacked.</summary>
public sealed record BuildupContent(string[] Lines, BuildupEntry[] Entries, string[] Roles, bool Stack);
