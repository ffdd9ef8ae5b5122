/*
 * Declares what a symmetric matrix factor provides: accumulate entries, factor them, then solve.
 */
namespace Zensaren.Analysis.Solver;

public interface ISymmetricFactor
{
    int Size { get; }

    long Stored { get; }

    void Add(int i, int j, double v);

    int Factor(System.Func<int, double>? hold = null);

    void Solve(double[] b);
}
