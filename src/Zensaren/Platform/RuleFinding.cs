namespace Zensaren.Platform;

/// <summary>One finding of a rule check: the module that found it, the element, how grave, and what.</summary>
public sealed record RuleFinding(string Module, string Id, string Severity, string Message);
