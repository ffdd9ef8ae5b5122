namespace Zensaren.Platform;

/// <summary>What this build of the engine is: its id, its name, and the modules it holds.</summary>
public sealed record Product(string Id, string Name, IReadOnlyList<string> Modules);
