/*
 * Enumerates two solver factor kinds, Sparse and Skyline.
 */
namespace Zensaren.Analysis.Solver;

public enum FactorKind
{
    Sparse,
    Skyline,
}
