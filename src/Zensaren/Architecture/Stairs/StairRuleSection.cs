/*
 * Provides the "stairs" rule section, with four built-in rule sets as its defaults. It validates
 * project entries, finds the rule set a stair type should follow, warns about stair types whose
 * stored rules differ from it, and rewrites those types on command. Each rule set is held as a
 * JSON object under its set name, without a "set" member. Read is the one parser that Check, For
 * and the command all use. For falls back to the standard set when the project entry is missing or
 * fails to read.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Zensaren.Model;
using Zensaren.Platform;

namespace Zensaren.Architecture.Stairs;

/// The stair standards, each a rule set ("residential", "public", "entrance", "ramp") under the "stairs" section.
public sealed class StairRuleSection : IRuleSection, IRuleCheck
{
    public const string SectionKey = "stairs";
    public string Key => SectionKey;
    public string Label => "Stairs";

    private static readonly StairRules[] Builtins =
        [StairRules.Residential, StairRules.Public, StairRules.Entrance, StairRules.Ramp];

    private static JsonObject Json(StairRules r)
    {
        var o = (JsonObject)JsonSerializer.SerializeToNode(r, ArchitectureCatalogJson.Default.StairRules)!;
        // The set name is already the entry's key in the section. Removing it also means Diff
        // never reports two sets as different only by name.
        o.Remove("set");
        return o;
    }

    public JsonObject Default =>
        new(Builtins.Select(b => KeyValuePair.Create(b.Set, (JsonNode?)Json(b))));

    /// One rule set from its section entry — every banded value a number between sensible limits.
    public static StairRules Read(string set, JsonObject o, StairRules d)
    {
        // The default value goes in as a one-entry object next to the given entry, together with
        // the allowed range and the label used in messages.
        double N(string k, double v, double min, double max, string label)
            => RulePacks.Num(o, new JsonObject { [k] = v }, k, min, max, label);
        var r = new StairRules(set,
            N("riserMin",   d.RiserMin,   0.05, 0.30, "The least riser"),
            N("riserMax",   d.RiserMax,   0.05, 0.30, "The most riser"),
            N("riserTarget", d.RiserTarget, 0.05, 0.30, "The riser aimed at"),
            N("treadMin",   d.TreadMin,   0.10, 0.60, "The least tread"),
            N("treadMax",   d.TreadMax,   0.10, 0.60, "The most tread"),
            N("treadTarget", d.TreadTarget, 0.10, 0.60, "The tread aimed at"),
            N("stepMin",    d.StepMin,    0.40, 0.80, "The least step (2 risers + a tread)"),
            N("stepMax",    d.StepMax,    0.40, 0.80, "The most step"),
            N("minWidth",   d.MinWidth,   0.50, 5.00, "The least width"),
            (int)N("maxRisers", d.MaxRisers, 1, 60, "The most risers in a flight"),
            N("headroom",   d.Headroom,   1.50, 4.00, "The headroom"),
            N("maxSlope",   d.MaxSlope,   0.00, 0.50, "The most slope"),
            (int)N("minRisers", d.MinRisers, 1, 20, "The least risers"));
        // Range checks alone would accept, for example, riserMin 0.25 with riserMax 0.15, so that
        // case is rejected here. The target values are not checked against their least and most
        // values.
        if (r.RiserMin > r.RiserMax || r.TreadMin > r.TreadMax || r.StepMin > r.StepMax)
            throw new CommandException($"{set}: a least value is above its most.");
        return r;
    }

    public JsonObject Check(JsonNode? section)
    {
        var given = section as JsonObject ?? new JsonObject();
        var checkedSection = new JsonObject();
        foreach (var b in Builtins)
            checkedSection[b.Set] = Json(Read(b.Set, given[b.Set] as JsonObject ?? new JsonObject(), b));
        foreach (var (set, entry) in given)
            if (checkedSection[set] is null && entry is JsonObject o && set.Length is > 0 and <= 40)
                checkedSection[set] = Json(Read(set, o, StairRules.Residential));
        return checkedSection;
    }

    /// The rule set a stair type obeys — the project's, falling back to the standard when reading fails or
    /// none is given.
    public static StairRules For(IModelView m, IServices s, string? set)
    {
        string key = set ?? "residential";
        var r = StairRules.Of(key);
        // The result is null when the section is absent, when the key is missing, or when the
        // entry is not an object.
        var o = RulePacks.TrySection(m, s, SectionKey)?[key] as JsonObject;
        if (o is not null)
            try
            {
                // The fallback is given the requested key as its Set, so a set read from the
                // project carries that name.
                return Read(key, o, r with { Set = key });
            }
            catch (CommandException) { /* a broken entry changes nothing */ }

        return r;
    }

    /// A stair whose rule set has since changed.
    public IEnumerable<RuleFinding> Check(IQueryContext q)
    {
        foreach (var t in StairsModule.Types(q.Model))
        {
            var spec = StairSpec.From(t.Attrs["spec"]);
            if (spec is null)
                continue;
            var rules = For(q.Model, q.Services, spec.Rules.Set);
            // The comparison uses the JSON form, so each differing member is named together with
            // both of its values.
            var diff = Diff(spec.Rules, rules).ToList();
            if (diff.Count > 0)
                yield return new RuleFinding("architecture", t.Id, "warning",
                    $"„{t.Name}” ({spec.Rules.Set}): {string.Join(", ", diff)} differ from the project's rules.");
        }
    }

    /// How two rule sets differ, member by member, with the values said.
    private static IEnumerable<string> Diff(StairRules a, StairRules b)
    {
        var jsonA = Json(a);
        var jsonB = Json(b);
        // Only the members of the project's set are visited. "set" was removed from both sides, so
        // it is never compared.
        foreach (var (k, v) in jsonB)
            if (!JsonNode.DeepEquals(jsonA[k], v))
                yield return $"{k} {jsonA[k]} (rules {v})";
    }

    public static void Register(IModuleRegistry r)
    {
        var section = new StairRuleSection();
        // One instance serves both as the section definition and as the rule check.
        r.Service<IRuleSection>(section);
        r.Service<IRuleCheck>(section);

        r.Query("stairRules", (q, a) => Json(For(q.Model, q.Services, (string?)a["set"])));

        r.Command("applyStairRules", "Apply rules to stair types", (ctx, a) =>
        {
            // A missing typeIds, or one that is not an array, gives null, which means every stair
            // type is considered. Items that are not strings are skipped.
            var ids = (a["typeIds"] as JsonArray)?.Select(x => (string?)x).OfType<string>().ToHashSet();
            int changed = 0;
            // The types are copied into a list first, so ctx.Replace works through a fixed list
            // while it changes the model.
            foreach (var t in StairsModule.Types(ctx.Model).ToList())
            {
                if (ids is not null && !ids.Contains(t.Id))
                    continue;
                var spec = StairSpec.From(t.Attrs["spec"]);
                if (spec is null)
                    continue;
                var rules = For(ctx.Model, ctx.Services, spec.Rules.Set);
                // This is value equality on the rule set, so a type whose rules already match is
                // left alone and is not counted.
                if (rules == spec.Rules)
                    continue;
                var attrs = t.CloneAttrs();
                attrs["spec"] = (spec with { Rules = rules }).ToJson();
                ctx.Replace(t.With(attrs: attrs));
                changed++;
            }
            return new JsonObject { ["changed"] = changed };
        });
    }
}
