namespace Zensaren.Architecture.Roofs;

/// <summary>What a roof edge is: an eave its plane falls to, or a gable the planes end against.</summary>
public enum EdgeKind { Eave, Gable }
