/*
 * Checks each stair against the rules of its type: Check resolves every stair of the stairs
 * module's class and turns each message from Broken into an architecture warning naming the stair
 * and its rule set. Broken tests riser, tread and step against their bands, the width against its
 * least, and each flight's risers, writing sizes in whole millimetres.
 */
using Zensaren.Architecture.Schedules;
using Zensaren.Platform;

namespace Zensaren.Architecture.Stairs;

/// <summary>Each stair against the rules its type is built by: its riser, tread and step within their
/// bands, its width, and the risers of each flight.</summary>
public sealed class StairChecks : IRuleCheck
{
    public IEnumerable<RuleFinding> Check(IQueryContext q)
    {
        foreach (var stair in q.Model.OfClass(StairsModule.Class))
        {
            // A stair whose type spec cannot be read, whose height is not above 0 or whose risers
            // fall under one is passed over without a finding.
            if (StairBuilder.Resolve(q.Model, stair) is not (var r, _, var spec)) continue;
            var rules = spec.Rules;
            foreach (var broken in Broken(r, rules))
                yield return new RuleFinding("architecture", stair.Id, "warning", $"„{stair.Name}” ({rules.Set}): {broken}.");
        }
    }

    /// <summary>What of the stair breaks the rules, said in millimetres.</summary>
    public static IEnumerable<string> Broken(Resolved r, StairRules rules)
    {
        // The 1e-9 slack lets a size lying on a bound pass despite rounding.
        static bool Out(double v, double min, double max) => v < min - 1e-9 || v > max + 1e-9;
        string Band(string what, double v, double min, double max) =>
            $"the {what} {ScheduleLayout.Mm(v)} mm lies outside {ScheduleLayout.Mm(min)}–{ScheduleLayout.Mm(max)} mm";
        if (Out(r.RiserHeight, rules.RiserMin, rules.RiserMax)) yield return Band("riser", r.RiserHeight, rules.RiserMin, rules.RiserMax);
        if (Out(r.Tread, rules.TreadMin, rules.TreadMax)) yield return Band("tread", r.Tread, rules.TreadMin, rules.TreadMax);
        // For example, a riser of 0.175 and a tread of 0.28 give 0.63, inside the residential band
        // of 0.60 to 0.65.
        double step = 2 * r.RiserHeight + r.Tread;
        if (Out(step, rules.StepMin, rules.StepMax)) yield return Band("step", step, rules.StepMin, rules.StepMax);
        if (r.Width < rules.MinWidth - 1e-9) yield return $"the width {ScheduleLayout.Mm(r.Width)} mm is under {ScheduleLayout.Mm(rules.MinWidth)} mm";
        // Riser counts are whole numbers, so they are compared without slack.
        foreach (var f in r.Flights)
            if (f.Risers > rules.MaxRisers || f.Risers < rules.MinRisers)
                yield return $"a flight of {f.Risers} risers, where {rules.MinRisers} to {rules.MaxRisers} are allowed";
    }
}
