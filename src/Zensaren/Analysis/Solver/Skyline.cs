namespace Zensaren.Analysis.Solver;

/// <summary>
/// A symmetric matrix kept by its profile (each column from its first stored row down to the
/// diagonal) and factored in place as L·D·Lᵀ: the plain solver for a band that nothing else
/// shares.
/// </summary>
public sealed class Skyline : ISymmetricFactor
{
    private readonly int[] _first;
    private readonly long[] _start;
    private readonly double[] _a;
    private double[] _l = [];
    private double[] _d = [];

    /// <param name="first">For each equation, the lowest equation its column reaches.</param>
    public Skyline(int[] first)
    {
        _first = first;
        _start = new long[first.Length + 1];
        for (int j = 0; j < first.Length; j++)
            _start[j + 1] = _start[j] + (j - first[j] + 1);
        _a = new double[_start[first.Length]];
    }

    public int Size => _first.Length;

    public long Stored => _a.LongLength;

    private long At(int i, int j) => _start[j] + (i - _first[j]);

    public void Add(int i, int j, double v)
    {
        if (i > j) (i, j) = (j, i);
        if (i < _first[j]) throw new InvalidOperationException($"The entry ({i}, {j}) lies outside the profile.");
        _a[At(i, j)] += v;
    }

    public int Factor(Func<int, double>? hold = null)
    {
        int n = Size;
        _l = (double[])_a.Clone();
        _d = new double[n];
        for (int j = 0; j < n; j++)
        {
            int fj = _first[j];
            // The column's entries become g = a - Σ l·g over the rows both columns reach; they are
            // divided by the pivots only once the whole column is reduced.
            for (int i = fj; i < j; i++)
            {
                double s = _l[At(i, j)];
                for (int k = Math.Max(_first[i], fj); k < i; k++)
                    s -= _l[At(k, i)] * _l[At(k, j)];
                _l[At(i, j)] = s;
            }
            double diagonal = _a[At(j, j)];
            double d = diagonal;
            for (int i = fj; i < j; i++)
            {
                double g = _l[At(i, j)];
                double l = g / _d[i];
                _l[At(i, j)] = l;
                d -= l * g;
            }
            if (!(d > Pivots.Floor * Math.Abs(diagonal)) || diagonal == 0d)
            {
                if (hold is null) return j;
                d += hold(j);
            }
            _d[j] = d;
        }
        return -1;
    }

    public void Solve(double[] b)
    {
        int n = Size;
        for (int j = 0; j < n; j++)
            for (int i = _first[j]; i < j; i++)
                b[j] -= _l[At(i, j)] * b[i];
        for (int j = 0; j < n; j++) b[j] /= _d[j];
        for (int j = n - 1; j >= 0; j--)
            for (int i = _first[j]; i < j; i++)
                b[i] -= _l[At(i, j)] * b[j];
    }
}
