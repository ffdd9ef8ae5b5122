namespace Zensaren.Drafting;

/// <summary>One laid line of a build-up tag: where it starts (paper mm, down from the top), its text,
/// its role and the entry it writes, if it writes one.</summary>
public sealed record BuildupLine(double X, double Y, string Text, string Role, int? Entry);
