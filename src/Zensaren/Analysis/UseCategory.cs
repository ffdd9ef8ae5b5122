namespace Zensaren.Analysis;

/// <summary>
/// A category of use of a structure's surfaces and the characteristic value of its imposed load.
/// </summary>
public sealed record UseCategory(string Key, string Label, double Qk);
