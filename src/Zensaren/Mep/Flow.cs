namespace Zensaren.Mep;

/// <summary>Which way a port passes its medium, seen from the node: in, out, or either way.</summary>
public enum Flow { In, Out, Both }
