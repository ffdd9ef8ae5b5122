namespace Zensaren.Architecture.Roofs;

/// <summary>The lines a roof's planes meet or end on.</summary>
public enum LineKind { Ridge, Hip, Valley, Break, Eave, Verge }
