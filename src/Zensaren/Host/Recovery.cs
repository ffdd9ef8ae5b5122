namespace Zensaren.Host;

/// <summary>The journal of unsaved work that a crashed engine could be brought back from.
/// This build keeps none: the start hands the dispatcher no recovery.</summary>
public sealed class Recovery;
