namespace Zensaren.Analysis.Solver;

/// <summary>
/// A symmetric matrix kept by the entries its members couple and factored as L·D·Lᵀ (the
/// square-root-free Cholesky), row by row along the elimination tree, so only the fill the
/// ordering leaves is stored.
/// </summary>
public sealed class SparseCholesky : ISymmetricFactor
{
    // The upper triangle by columns: the rows of column k (at or above the diagonal), sorted.
    private readonly int[] _ap;
    private readonly int[] _ai;
    private readonly double[] _ax;
    // The elimination tree and the factor's columns (below the diagonal).
    private readonly int[] _parent;
    private readonly int[] _lp;
    private readonly int[] _li;
    private readonly double[] _lx;
    private readonly double[] _d;

    /// <param name="size">The number of equations.</param>
    /// <param name="dofsOf">Each member's equations (−1 where held).</param>
    /// <param name="nodeOfEq">The node of each equation: a node's equations couple with one another
    /// and with those of every node a member joins it to.</param>
    public SparseCholesky(int size, int[][] dofsOf, int[] nodeOfEq)
    {
        Size = size;
        int nodes = size == 0 ? 0 : nodeOfEq.Max() + 1;
        var eqsOf = new List<int>[nodes];
        var near = new HashSet<int>[nodes];
        for (int n = 0; n < nodes; n++) { eqsOf[n] = []; near[n] = [n]; }
        for (int q = 0; q < size; q++) eqsOf[nodeOfEq[q]].Add(q);
        foreach (int[] dofs in dofsOf)
        {
            var touched = dofs.Where(q => q >= 0).Select(q => nodeOfEq[q]).Distinct().ToList();
            foreach (int a in touched)
                foreach (int b in touched)
                    near[a].Add(b);
        }
        _ap = new int[size + 1];
        var rows = new List<int>();
        for (int k = 0; k < size; k++)
        {
            var column = near[nodeOfEq[k]].SelectMany(n => eqsOf[n]).Where(i => i <= k).Order();
            rows.AddRange(column);
            _ap[k + 1] = rows.Count;
        }
        _ai = [.. rows];
        _ax = new double[_ai.Length];

        // The symbolic pass: the elimination tree and the entries of each column of L.
        _parent = new int[size];
        var count = new int[size];
        var flag = new int[size];
        for (int k = 0; k < size; k++)
        {
            _parent[k] = -1;
            flag[k] = k;
            for (int p = _ap[k]; p < _ap[k + 1]; p++)
            {
                // Row k of L reaches every equation on the tree's path from i up to k.
                for (int i = _ai[p]; flag[i] != k; i = _parent[i])
                {
                    if (_parent[i] == -1) _parent[i] = k;
                    count[i]++;
                    flag[i] = k;
                }
            }
        }
        _lp = new int[size + 1];
        for (int k = 0; k < size; k++) _lp[k + 1] = _lp[k] + count[k];
        _li = new int[_lp[size]];
        _lx = new double[_lp[size]];
        _d = new double[size];
    }

    public int Size { get; }

    public long Stored => _lx.LongLength + Size;

    public void Add(int i, int j, double v)
    {
        if (i > j) (i, j) = (j, i);
        int p = Array.BinarySearch(_ai, _ap[j], _ap[j + 1] - _ap[j], i);
        if (p < 0) throw new InvalidOperationException($"The entry ({i}, {j}) couples no member.");
        _ax[p] += v;
    }

    public int Factor(Func<int, double>? hold = null)
    {
        int n = Size;
        var y = new double[n];
        var flag = new int[n];
        Array.Fill(flag, -1);
        var pattern = new int[n];
        var filled = new int[n];
        for (int k = 0; k < n; k++)
        {
            // Row k of L: the column k of A scattered into y, and the rows it reaches along the
            // tree, in an order where each comes after those it depends on.
            int top = n;
            flag[k] = k;
            double diagonal = 0d;
            for (int p = _ap[k]; p < _ap[k + 1]; p++)
            {
                int i = _ai[p];
                y[i] += _ax[p];
                if (i == k) diagonal = _ax[p];
                int len = 0;
                for (; flag[i] != k; i = _parent[i])
                {
                    pattern[len++] = i;
                    flag[i] = k;
                }
                while (len > 0) pattern[--top] = pattern[--len];
            }
            double d = y[k];
            y[k] = 0d;
            for (; top < n; top++)
            {
                int i = pattern[top];
                double yi = y[i];
                y[i] = 0d;
                int end = _lp[i] + filled[i];
                for (int p = _lp[i]; p < end; p++) y[_li[p]] -= _lx[p] * yi;
                double l = yi / _d[i];
                d -= l * yi;
                _li[end] = k;
                _lx[end] = l;
                filled[i]++;
            }
            if (!(d > Pivots.Floor * Math.Abs(diagonal)) || diagonal == 0d)
            {
                if (hold is null) return k;
                d += hold(k);
            }
            _d[k] = d;
        }
        return -1;
    }

    public void Solve(double[] b)
    {
        int n = Size;
        for (int j = 0; j < n; j++)
            for (int p = _lp[j]; p < _lp[j + 1]; p++)
                b[_li[p]] -= _lx[p] * b[j];
        for (int j = 0; j < n; j++) b[j] /= _d[j];
        for (int j = n - 1; j >= 0; j--)
            for (int p = _lp[j]; p < _lp[j + 1]; p++)
                b[j] -= _lx[p] * b[_li[p]];
    }
}
