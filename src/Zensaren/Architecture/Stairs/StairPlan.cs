using Zensaren.Geometry;

namespace Zensaren.Architecture.Stairs;

/// <summary>A stair's plan symbol in its own plan: its outline and riser lines, its walk line with the
/// arrow at the top, the break where the plan's cut passes through it, and the walk paths that riser
/// numbers keep clear of. Parts above the cut are marked <c>Above</c> (drawn dashed), left out
/// (<c>hidden</c>) or drawn as the rest (<c>whole</c>).</summary>
public sealed record StairPlan(List<StairPlanLine> Lines, List<StairPlanLine> Walk, List<Vec2[]> Breaks, List<Vec2[]> Paths)
{
    /// <summary>The symbol cut at <paramref name="cut"/> over the stair's foot (none where null);
    /// <paramref name="gap"/> is the break's zigzag.</summary>
    public static StairPlan Of(Resolved r, double? cut, string aboveCut, string brk, double gap)
    {
        var plan = new StairPlan([], [], [], []);
        void Add(List<StairPlanLine> into, Vec2[] pts, bool closed, bool above)
        {
            if (above && aboveCut == "hidden") return;
            into.Add(new StairPlanLine(pts, closed, above && aboveCut != "whole"));
        }
        foreach (var f in r.Flights)
        {
            double len = f.Risers * r.Tread, hw = r.WidthOf(f) / 2;
            Vec2 P(double x, double y) => f.Start + f.Dir * x + f.Left * y;
            // The cut meets the flight where its rise reaches it; a cut past the top leaves it whole.
            double? at = cut is { } z && z - f.Z0 < f.Risers * r.RiserHeight ? Math.Max(0, (z - f.Z0) / r.RiserHeight * r.Tread) : null;
            if (at is not { } xb)
                Add(plan.Lines, r.Outline(f), true, false);
            else
                foreach (double y in new[] { -hw, hw })
                {
                    Add(plan.Lines, [P(0, y), P(xb, y)], false, false);
                    Add(plan.Lines, [P(xb, y), P(len, y)], false, true);
                }
            for (int i = at is null ? 1 : 0; i <= (at is null ? f.Risers - 1 : f.Risers); i++)
                Add(plan.Lines, [P(i * r.Tread, -hw), P(i * r.Tread, hw)], false, at is { } b && i * r.Tread > b);
            // The walk line runs up the middle, its arrow at the top.
            double head = Math.Min(r.Tread, hw) * 0.6, split = at ?? len;
            Add(plan.Walk, [P(0, 0), P(split, 0)], false, false);
            if (split < len) Add(plan.Walk, [P(split, 0), P(len, 0)], false, true);
            Add(plan.Walk, [P(len - head, -head / 2), P(len, 0), P(len - head, head / 2)], false, at is not null);
            plan.Paths.Add([P(0, 0), P(len, 0)]);
            if (at is { } x && brk != "none")
                plan.Breaks.Add(brk == "zigzag"
                    ? [P(x, -hw), P(x, -gap), P(x + gap, -gap / 2), P(x - gap, gap / 2), P(x, gap), P(x, hw)]
                    : [P(x, -hw), P(x, hw)]);
        }
        return plan;
    }

    /// <summary>Whether riser numbers stand on the flights' left; they do, the walk line keeping the middle.</summary>
    public static bool NumbersOnLeft(Resolved r) => true;
}
