namespace Zensaren.Analysis.Solver;

/// <summary>The shells' resultants at their nodes, each surface's own: the mean of what the
/// surface's elements give at that corner.</summary>
public static class ShellSmoothing
{
    public static Dictionary<(string Group, int Node), ShellForces> Recovered(FrameProblem p, CaseResult r)
    {
        var sums = new Dictionary<(string, int), (ShellForces Sum, int Count)>();
        for (int k = 0; k < p.Shells.Count; k++)
        {
            var shell = p.Shells[k];
            var points = r.Shells[k].Points;
            for (int a = 0; a < shell.Count; a++)
            {
                var key = (shell.Group ?? "", shell.Nodes[a]);
                var (s, c) = sums.GetValueOrDefault(key);
                sums[key] = (s + points[a], c + 1);
            }
        }
        return sums.ToDictionary(x => x.Key, x => x.Value.Sum * (1.0 / x.Value.Count));
    }
}
