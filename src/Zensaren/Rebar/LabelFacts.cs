namespace Zensaren.Rebar;

/// <summary>One mark row’s facts as the labelling phrases them: the count, the diameter, the
/// element’s step, the cut length, the mark as its number and the steel grade.
/// Any may be absent: a row phrases the facts that it has.</summary>
public sealed record LabelFacts(string Count, double Diameter, string? Step = null, double? Length = null, int Mark = 0,
    string? Steel = null);
