namespace Zensaren.Platform;

/// <summary>A piece of work that finished in the background: its label, its status ("done" or
/// "failed"), why it failed, and the change it brought.</summary>
public sealed record DeliveryOutcome(string Label, string Status, string? Error, Diff? Diff);
