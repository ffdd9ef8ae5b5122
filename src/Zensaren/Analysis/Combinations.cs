using System.Text.Json.Nodes;

using Zensaren.Platform.Analysis;

namespace Zensaren.Analysis;

// The combinations, written down (EN 1990, §6.4.3).
//
// A combination is a list of load cases and the factors that each one carries — not a
// load. Nothing here is added up: the code combines EFFECTS, and the sums belong to the
// checks that read these lists.
//
// The factors are indicative: EN 1990 Annex A1, the recommended values.
public static class Combinations
{
    // γG unfavourable and favourable, γQ, for the permanent and the variable actions.
    public const double GammaG = 1.35;
    public const double GammaQ = 1.5;
    public const double GammaGFavourable = 1.0;

    public sealed record Factor(LoadCase Case, double Value);

    public sealed record Combination(string Key, string Kind, string Name, IReadOnlyList<Factor> Factors);

    private static double R(double v) => Math.Round(v, 4);

    // The term of a combination, as a letter reads it: a factor of 1 is written without
    // its number — "1.35 G1 + 1.5 Q2 + 0.9 Q3".
    private static string Term(Factor f) =>
        Math.Abs(f.Value - 1.0) < 1e-9 ? f.Case.Code : R(f.Value).ToString("0.####", System.Globalization.CultureInfo.InvariantCulture) + " " + f.Case.Code;

    private static Combination Make(string key, string kind, IEnumerable<Factor> factors)
    {
        // Zero factors are dropped and the rest rounded to four places, so a ψ of 0 leaves the
        // case out of the list and out of the name.
        List<Factor> list = [.. factors.Where(f => Math.Abs(f.Value) > 1e-12).Select(f => f with { Value = R(f.Value) })];
        return new Combination(key, kind, string.Join(" + ", list.Select(Term)), list);
    }

    // Makes them from today's loads. A load that holds nothing is left out. Each variable
    // leads in turn; the alternatives of one exclusive group act one at a time, never
    // together. The wind that lifts the roof takes its own combination, with the
    // permanent loads at their favourable value.
    public static (List<Combination> Combinations, List<string> Notes) Of(LoadsReport report)
    {
        List<string> notes = [];
        List<LoadCase> cases = [];
        foreach (LoadCase c in report.Cases)
        {
            if (report.Empty(c)) notes.Add($"„{c.Code}” holds nothing: left out of the combinations.");
            else cases.Add(c);
        }
        List<LoadCase> g = [.. cases.Where(c => c.Permanent)];
        List<LoadCase> q = [.. cases.Where(c => c.Variable)];
        foreach (LoadCase c in cases.Where(c => !c.Permanent && !c.Variable))
            notes.Add($"„{c.Code}” is an accidental action: the accidental combination is not made yet.");
        foreach (LoadCase c in q.Where(c => c.OwnPsi is null && Categories.TableOf(c.Category) is null))
            notes.Add($"„{c.Code}” has no category: its ψ are category A's (0.7, 0.5, 0.3).");
        // Two variables of ONE exclusive group may not act in one combination, but each
        // of them may act ALONE. So the variables are grouped in slots, one variable of
        // each group per combination, and the leaders run over the slots.
        List<List<LoadCase>> slots = [];
        foreach (LoadCase c in q)
        {
            // A variable without an exclusive group always opens its own slot; grouped ones join
            // the first slot whose head shares the group.
            List<LoadCase>? slot = c.Exclusive is { } ex ? slots.FirstOrDefault(s => s[0].Exclusive == ex) : null;
            if (slot is not null) slot.Add(c);
            else slots.Add([c]);
        }
        // Only variables that have a rival in their slot are named in the tags.
        HashSet<LoadCase> multi = [.. slots.Where(s => s.Count > 1).SelectMany(s => s)];
        IEnumerable<HashSet<LoadCase>> Others(LoadCase? lead)
        {
            // Starts from one empty set, so with no other slot the leader still gets exactly one
            // combination.
            IEnumerable<HashSet<LoadCase>> res = [[]];
            foreach (List<LoadCase> slot in slots)
            {
                if (lead is not null && slot.Contains(lead)) continue;
                // Cartesian product over the slots: two slots of two alternatives each give four
                // sets per leader. The leader's own slot is skipped, so its alternatives never
                // join it.
                res = res.SelectMany(x => slot.Select(c => new HashSet<LoadCase>(x) { c })).ToList();
            }
            return res;
        }
        List<Combination> list = [];
        // Each variable, in turn, is the leading action — the one left at its full value,
        // its γQ: EN 1990 Table A1.2 (STR/GEO, set B), ψ₀·γQ of the rest.
        void Multi(string key, string kind, LoadCase? lead, HashSet<LoadCase> others, double permanentFactor, double leadFactor, Func<LoadCase, double> otherFactor)
        {
            // The leader sits at its own factor, the others at otherFactor; variables outside the chosen
            // set are left out entirely, not set to zero.
            List<Factor> factors = [.. g.Select(c => new Factor(c, permanentFactor)), .. q.Where(c => c == lead || others.Contains(c)).Select(c => new Factor(c, c == lead ? leadFactor : otherFactor(c)))];
            // The alternative of a variable that ACTS at its ψ (companion or accessory)
            // belongs to the name: two alternatives of a combination would otherwise
            // be one combination read twice.
            string tag = string.Concat(q.Where(c => c != lead && others.Contains(c) && multi.Contains(c) && Math.Abs(otherFactor(c)) > 1e-12).Select(c => "+" + c.Id));
            string full = key + tag;
            // The key carries the leader and every acting alternative, so an identical key means
            // an identical factor list; the first one made is kept and repeats are dropped.
            if (list.Any(x => x.Key == full)) return;
            list.Add(Make(full, kind, factors));
        }
        foreach (LoadCase lead in q)
            foreach (HashSet<LoadCase> others in Others(lead))
                Multi($"uls/{lead.Id}", "uls", lead, others, GammaG, GammaQ, c => GammaQ * c.Psi!.Psi0);
        // Permanent loads alone, so a building with no variable still gets an ultimate
        // combination.
        if (g.Count > 0) list.Add(Make("uls/permanent", "uls", g.Select(c => new Factor(c, GammaG))));
        // Any wind whose roof Cpe is not "max" counts as uplift; the permanent loads then take the
        // favourable factor 1.0.
        List<LoadCase> uplift = [.. q.Where(c => c.Wind && c.RoofCpe != "max")];
        foreach (LoadCase c in uplift)
            list.Add(Make(uplift.Count == 1 ? "uls/wind-uplift" : $"uls/wind-uplift/{c.Id}", "uls",
                [.. g.Select(c => new Factor(c, GammaGFavourable)), new Factor(c, GammaQ)]));
        foreach (LoadCase lead in q)
            foreach (HashSet<LoadCase> others in Others(lead))
                Multi($"slsc/{lead.Id}", "sls-characteristic", lead, others, 1.0, 1.0, c => c.Psi!.Psi0);
        foreach (LoadCase lead in q)
            foreach (HashSet<LoadCase> others in Others(lead))
                Multi($"slsf/{lead.Id}", "sls-frequent", lead, others, 1.0, lead.Psi!.Psi1, c => c.Psi!.Psi2);
        // The quasi-permanent combination, without a leading action.
        if (g.Count > 0 || q.Count > 0)
            foreach (HashSet<LoadCase> others in Others(null))
                Multi("slsq", "sls-quasi", null, others, 1.0, 0.0, c => c.Psi!.Psi2);
        // Clears out combinations whose every factor rounded to zero.
        list.RemoveAll(c => c.Factors.Count == 0);
        if (multi.Count > 0)
            notes.Add($"The arrangements of the snow and the directions of the wind are alternatives: each combination takes one of them ({list.Count} combinations).");
        notes.Add("Indicative: EN 1990 Annex A1, the recommended values (γG 1.35, γQ 1.5, ψ by Table A1.1, snow for sites up to 1000 m).");
        notes.Add("Not made yet: expressions 6.10a and 6.10b, snow with the imposed load on roofs (EN 1991-1-1 3.3.2), the seismic combination, CR 0-2012's values.");
        return (list, notes);
    }

    public static JsonObject ToJson(Combination c) => new()
    {
        ["key"] = c.Key,
        ["kind"] = c.Kind,
        ["name"] = c.Name,
        ["factors"] = new JsonArray([.. c.Factors.Select(f => new JsonObject { ["caseId"] = f.Case.Id, ["code"] = f.Case.Code, ["factor"] = f.Value })]),
    };

    // The platform's view of a combination.
    public static StructuralCombinationData ToData(Combination c) =>
        new(c.Key, c.Kind, c.Name, [.. c.Factors.Select(f => (f.Case.Id, f.Value))]);
}
