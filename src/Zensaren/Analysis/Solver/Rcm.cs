namespace Zensaren.Analysis.Solver;

/// <summary>The reverse Cuthill–McKee order of a graph's nodes, which keeps the profile of the
/// matrix they number narrow.</summary>
public static class Rcm
{
    public static int[] Order(int n, IReadOnlyList<int>[] adjacency)
    {
        var order = new List<int>(n);
        var seen = new bool[n];
        // Each piece of the graph starts from its node of fewest neighbours, taken breadth first,
        // neighbours by rising degree.
        foreach (int start in Enumerable.Range(0, n).OrderBy(v => adjacency[v].Count))
        {
            if (seen[start]) continue;
            seen[start] = true;
            int head = order.Count;
            order.Add(start);
            while (head < order.Count)
            {
                int v = order[head++];
                foreach (int w in adjacency[v].Where(w => !seen[w]).OrderBy(w => adjacency[w].Count))
                {
                    seen[w] = true;
                    order.Add(w);
                }
            }
        }
        order.Reverse();
        return [.. order];
    }
}
