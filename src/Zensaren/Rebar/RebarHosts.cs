using Zensaren.Platform;

namespace Zensaren.Rebar;

/// <summary>
/// Follows deletions for the rebar: bars whose host is being deleted
/// while they themselves stay.
/// </summary>
internal sealed class RebarHosts : IDeletionFollowers {
}
