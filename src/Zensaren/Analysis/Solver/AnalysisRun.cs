/*
 * Builds one structural analysis of a model and answers result queries against it as JSON. Of
 * keeps one run per model object and reuses it while the model's revision is unchanged; otherwise
 * Compute derives the loads report, the combinations and the structural problem from the model,
 * solves every mapped case together and gathers the notes. The query methods (Results, Diagram,
 * Contours) pass through Select, which refuses when the run is not Ok, and then Combine scales and
 * sums the per-case fields into one state per set: one for a case or a combination, one per
 * combination for an envelope, which reports the minimum and maximum over them. The shell queries
 * share node keys and per-case recovered forces that are built lazily and kept on the run.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Zensaren.Geometry;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Platform.Analysis;

namespace Zensaren.Analysis.Solver;

// A model of the analysis: its loads, mapped; its cases, solved; their combinations, kept. Cached on the model's revision, so several queries (a case, the deformed shape, a bar's diagrams) share one solve.
public sealed class AnalysisRun
{
    // The relative imbalance of the reactions against the loads up to which a case counts as balanced; also the floor below which the notes leave small quantities unsaid.
    public const double Balanced = 1e-06;

    public required LoadsReport Report { get; init; }
    public required StructuralProblem Problem { get; init; }
    // null when the analysis could not run (the reason among the notes or the refused bars)
    public FrameSolution? Solution { get; init; }
    public required List<Combinations.Combination> Combinations { get; init; }
    // the analysis's notes: its reductions (to beams, to line supports), what was left out and why, its balance warnings
    public required List<string> Notes { get; init; }
    // total milliseconds: loads, mapping, combinations and solve
    public double TotalMs { get; init; }
    /// <summary>
    /// False both when there is no solution and when the solver returned one that is not Ok, as
    /// with a mechanism; Select refuses every query in either case.
    /// </summary>
    public bool Ok => Solution is { Ok: true };

    // ------ the cache: one run per model revision -----------

    private readonly object _gate = new();
    /// <summary>
    /// Filled lazily by Keys. Every shell-indexed array here uses its order: the per-case forces, a
    /// set's summed forces and normal displacements, and the lookup index in Contours.
    /// </summary>
    private (string Group, int Node)[]? _keys;
    /// <summary>
    /// Each surface group's positions in _keys. It is set only inside Keys, so code that reads it
    /// (ShellResults) must call Keys first.
    /// </summary>
    private Dictionary<string, List<int>>? _bySurface;
    /// <summary>
    /// Recovered nodal shell forces, indexed by solution case index and filled one case at a time
    /// under _gate.
    /// </summary>
    private ShellForces[][]? _perCase;
    /// <summary>
    /// Keyed on the model object's identity. ConditionalWeakTable holds its keys weakly, so an
    /// entry goes away with its model and the cache never keeps a model alive.
    /// </summary>
    private static readonly ConditionalWeakTable<IModelView, Hit> Cache = new();
    /// <summary>
    /// Pairs a run with the revision it was computed at, so a lookup can tell a stale run from a
    /// current one.
    /// </summary>
    private sealed class Hit(long revision, AnalysisRun run)
    {
        public long Revision { get; } = revision;
        public AnalysisRun Run { get; } = run;
    }

    /// <summary>
    /// A cached run stored at revision 7 is returned as it is while the model still reports 7; a
    /// later revision triggers a new Compute, which replaces the entry.
    /// </summary>
    public static AnalysisRun Of(IQueryContext q)
    {
        var model = q.Model;
        // Reusing the same run object also keeps its lazily built shell keys and per-case shell
        // forces, so repeated queries against one revision pay for them once.
        if (Cache.TryGetValue(model, out var hit) && hit.Revision == model.Revision)
            return hit.Run;
        var run = Compute(q);
        // AddOrUpdate overwrites the stale entry for this model rather than throwing on the
        // existing key.
        Cache.AddOrUpdate(model, new(model.Revision, run));
        return run;
    }

    /// <summary>
    /// The order is fixed: the loads report comes first because both the combinations and the
    /// structural problem are built from it, and the timer wraps every step.
    /// </summary>
    private static AnalysisRun Compute(IQueryContext q)
    {
        var watch = Stopwatch.StartNew();
        var report = LoadsReport.Compute(q);
        var (combinations, builtNotes) = Zensaren.Analysis.Combinations.Of(report);
        var problem = StructuralProblem.Build(q.Model, report);

        // the notes, the problem's own first
        var notes = new List<string>(problem.Notes);
        // the solve, every case at once; null when bars were refused or the solver gave up
        FrameSolution? solution = null;
        // The solve runs only when no bar was refused. Otherwise Solution stays null, Ok is false,
        // and the refused bars explain why through RunJson.
        if (problem.Refused.Count == 0)
        {
            // The mapped cases' loads are appended to the built problem's case list before the
            // solve, since the solver reads the cases from the problem. This changes the problem
            // object that the run then keeps.
            problem.Problem.Cases.AddRange(problem.Cases.Select(c => c.Loads));
            try
            {
                // Only InvalidOperationException is caught; its message becomes a note and the
                // solution stays null. Any other exception leaves Compute.
                solution = FrameSolver.Solve(problem.Problem, FactorKind.Sparse);
            }
            catch (InvalidOperationException ex)
            {
                notes.Add(ex.Message);
            }
        }

        // Shown when nothing structural was built at all; the wording depends on whether any of
        // the model's shells has a wall as its source.
        if (problem.Refused.Count == 0 && problem.Problem.Elements.Count == 0 && problem.Problem.Shells.Count == 0)
            notes.Add(problem.Model.Shells.Any(x => x.Source.Kind == "wall")
                ? "No bars and no shells: the slabs' loads go straight into the load-bearing walls under them, their reactions."
                : "No bars, no shells and no load-bearing walls: nothing carries the loads.");
        if (problem.Problem.Shells.Count == 0)
            notes.Add("No shells: the bars carry everything; the slabs only carry loads to them (the 45° rule), the load-bearing walls are line supports (every node of theirs held in translation, free to turn).");
        if (problem.Problem.Elements.Count > 0)
            notes.Add("Bars as Timoshenko beams, their shear areas from the section (EN 1993-1-1 §6.2.6(3) for steel, 5/6·A for a rectangle).");
        if (problem.Model.LevelJoins > 0)
            notes.Add($"{problem.Model.LevelJoins} beam end{(problem.Model.LevelJoins == 1 ? "" : "s")} of another depth meet{(problem.Model.LevelJoins == 1 ? "s" : "")} a column at its joint: {(problem.Model.LevelJoins == 1 ? "its" : "their")} own level kept, a rigid arm to the joint.");
        if (problem.Model.Frames.Any(f => f.Eccentric))
            notes.Add($"{problem.Model.Frames.Count(f => f.Eccentric)} bars with eccentric ends, joined to their nodes by rigid arms.");
        // Releases are told apart only by the prefix of their Source text: "pinned: " counts as a
        // default pin and "pinned about" as an axis pin.
        int defaultPinned = problem.Releases.Values.Count(r => r.Source.StartsWith("pinned: ")),
            axisPinned = problem.Releases.Values.Count(r => r.Source.StartsWith("pinned about"));
        if (defaultPinned > 0)
            notes.Add($"{defaultPinned} bar end piece{(defaultPinned == 1 ? "" : "s")} pinned by default (the members a connection joins); analysis.setReleases changes them.");
        if (axisPinned > 0)
            notes.Add($"{axisPinned} timber roof member piece{(axisPinned == 1 ? "" : "s")} pinned at their ends about their strong axis by default, held across it (S1 has no deck to hold the roof sideways); analysis.setReleases changes them.");
        // The property pattern both checks for a solution with a positive spring count and binds
        // it for the message.
        if (solution is { Springs: > 0 } sol)
            notes.Add($"{sol.Springs} node{(sol.Springs == 1 ? "" : "s")} free to turn without moving anything (only pinned ends meet there): held by a spring that takes no force.");
        if (solution?.Refused is { } refusal)
            notes.Add(refusal);
        foreach (var c in problem.Cases)
        {
            // The note name opens with a quote mark that each note below closes. First throws if
            // the report has no case with this id, so each mapped case has to come from the
            // report's cases.
            var name = $"„{report.Cases.First(x => x.Id == c.Loads.Id).Code}";
            // Unmapped load is compared in absolute kN against Balanced. At most six of its source
            // ids are listed, shown by the model object's name where Get finds one, with an
            // ellipsis when there are more.
            if (c.Unmapped > Balanced)
                notes.Add($"{name}”: {R(c.Unmapped, 3)} kN of {c.UnmappedLoads} load{(c.UnmappedLoads == 1 ? "" : "s")} find nothing under them (no bar, slab or wall within reach) and are left out: {string.Join(", ", c.UnmappedSources.Take(6).Select(id => q.Model.Get(id)?.Name ?? id))}{(c.UnmappedSources.Count > 6 ? "…" : "")}.");
            // The tolerance is 1% of the expected load. With 50 kN expected, 49.4 kN placed
            // differs by 0.6 > 0.5 and gets a note, while 49.6 kN does not. Roofs expecting
            // practically nothing are skipped.
            if (c.RoofsExpected > 1e-9 && Math.Abs(c.RoofsPlaced - c.RoofsExpected) > 0.01 * c.RoofsExpected)
                notes.Add($"{name}”: {R(c.RoofsPlaced, 2)} kN placed on the framed roofs' members where their area calls for {R(c.RoofsExpected, 2)} kN: check that the roof's members meet.");
            if (c.ToGround.Length > Balanced)
                notes.Add($"{name}”: {R(c.ToGround.Length, 2)} kN of the wind on the façades goes straight to the ground (the strip at their foot), outside the bars' sums.");
            if (c.WallsOwn > Balanced)
                notes.Add($"{name}”: the load-bearing walls' own weight ({R(c.WallsOwn, 2)} kN) goes straight to what holds them in S1, outside the bars' sums.");
        }
        // Both counts are summed over every case, so a slab load present in three cases counts
        // three times.
        int spread = problem.Cases.Sum(c => c.Spread), onCorners = problem.Cases.Sum(c => c.OnCorners);
        if (spread > 0)
            notes.Add($"{spread} stretch{(spread == 1 ? "" : "es")} of line loads on a slab with no bar under {(spread == 1 ? "it" : "them")}: shared by the slab piece's corners as the point loads are, integrated along {(spread == 1 ? "it" : "them")}.");
        if (onCorners > 0)
            notes.Add($"{onCorners} point load{(onCorners == 1 ? "" : "s")} on a slab with no bar under {(onCorners == 1 ? "it" : "them")}: shared by the slab piece's corners (barycentric, bilinear on a quadrilateral), statically consistent.");
        if (problem.Cases.Any(c => c.OnRoofs > 0))
            notes.Add("Area loads on a framed roof: each rafter (or truss top chord; purlins where there are none) takes the load over its tributary width, half way to its neighbours (an edge one to the roof's edge); snow per horizontal projection (q·w·cos α along a sloping bar), other loads per true area.");
        // the balance: the reactions take the loads
        if (solution is { Ok: true })
            foreach (var r in solution.Cases.Where(r => r.Balance > Balanced))
                notes.Add($"„{report.Cases.First(x => x.Id == r.Id).Code}”: the reactions do not balance the loads (off by {r.Balance:0.###e+0} of them).");
        // The combinations' own notes go last, after the balance warnings.
        notes.AddRange(builtNotes);

        // TotalMs is read while the object is initialised, so it covers the loads, the mapping,
        // the combinations, the solve and the notes.
        return new()
        {
            Report = report,
            Problem = problem,
            Solution = solution,
            Combinations = combinations,
            Notes = notes,
            TotalMs = watch.Elapsed.TotalMilliseconds,
        };
    }

    // --------- JSON shared by the tools and the inspector ---------

    private static double R(double v, int digits = 6) => Math.Round(v, digits);

    /// <summary>
    /// Gives a three-number array with each coordinate rounded, by default to six decimals.
    /// </summary>
    private static JsonArray V3(Vec3 v, int digits = 6) =>
        new(R(v.X, digits), R(v.Y, digits), R(v.Z, digits));

    /// <summary>
    /// Each value is rounded and cast to JsonNode so the collection expression can fill the
    /// JsonArray.
    /// </summary>
    private static JsonArray Arr(IEnumerable<double> xs, int digits = 6) =>
        new([.. xs.Select(x => (JsonNode)R(x, digits))]);

    // the run: how it went (`analysis.run`, and the inspector's status line)
    public JsonObject RunJson()
    {
        // Dofs and the solve time fall back to 0 when there is no solution, so the status reads
        // the same whether or not the solve ran. "nodes" counts only the distinct end nodes of
        // bars; nodes that belong only to shells are not counted.
        var p = Problem.Problem;
        var run = new JsonObject
        {
            ["ok"] = Ok,
            ["dofs"] = Solution?.Dofs ?? 0,
            ["elements"] = Problem.Members.Count,
            ["nodes"] = Problem.Members.SelectMany(e => new[] { e.I, e.J }).Distinct().Count(),
            ["settings"] = Problem.Settings.ToJson(),
            ["solveMs"] = R(Solution?.SolveMs ?? 0, 2),
            ["totalMs"] = R(TotalMs, 2),
            ["profile"] = Solution?.Profile ?? 0,
        };
        // Every case of the report is listed, even one that was not mapped or not solved; its
        // solved fields are then null.
        var cases = new JsonArray();
        foreach (var c in Report.Cases)
        {
            // The load sum comes from the solution where there is one, else from the mapped loads,
            // else it is zero. toGround is left out (null) below 1e-9 kN.
            var mapped = Problem.Cases.FirstOrDefault(x => x.Loads.Id == c.Id);
            var result = Solution?.Cases.FirstOrDefault(x => x.Id == c.Id);
            cases.Add(new JsonObject
            {
                ["id"] = c.Id,
                ["code"] = c.Code,
                ["sumLoads"] = V3(result?.SumLoads ?? mapped?.Loads.Sum ?? Vec3.Zero),
                ["sumReactions"] = result is null ? null : V3(result.SumReactions),
                ["balance"] = result?.Balance,
                ["balanced"] = result is null ? null : result.Balance <= Balanced,
                ["unmapped"] = R(mapped?.Unmapped ?? 0),
                ["toGround"] = mapped is null || mapped.ToGround.Length <= 1e-9 ? null : V3(mapped.ToGround),
            });
        }
        run["cases"] = cases;
        // Shell elements are counted per group, and elements without a group count under "". Each
        // listed surface looks up its count by key and gets 0 when the key is absent.
        var perGroup = p.Shells.GroupBy(s => s.Group ?? "").ToDictionary(g => g.Key, g => g.Count());
        // The "shells" block appears only when the problem carries shell info, and its surfaces
        // are ordered by name with ordinal comparison.
        if (Problem.ShellInfo is { } info)
        {
            run["shells"] = new JsonObject
            {
                ["surfaces"] = info.Surfaces,
                ["elements"] = info.Elements,
                ["quads"] = info.Quads,
                ["triangles"] = info.Triangles,
                ["nodes"] = info.Nodes,
                ["meshSize"] = info.MeshSize,
                ["list"] = new JsonArray([.. Problem.Surfaces
                    .OrderBy(x => x.Value.Name, StringComparer.Ordinal).Select(x => new JsonObject
                    {
                        ["id"] = x.Key, ["sourceId"] = x.Value.Source, ["name"] = x.Value.Name, ["kind"] = x.Value.Kind,
                        ["elements"] = perGroup.GetValueOrDefault(x.Key),
                    })]),
            };
        }
        // the combinations
        run["combinations"] = new JsonArray([.. Combinations.Select(c => new JsonObject { ["key"] = c.Key, ["kind"] = c.Kind, ["name"] = c.Name })]);
        // A mechanism names the node and the freedom left unheld, the bars meeting there and the
        // nodes and bars that move with it; ids map through the problem's NodeIds and element
        // list.
        if (Solution?.Mechanism is { } mech)
        {
            var at = p.Nodes[mech.Node];
            // The message names at most six distinct bar names, or says that no bar reaches the
            // node when the list is empty.
            run["mechanism"] = new JsonObject
            {
                ["node"] = p.NodeIds[mech.Node],
                ["at"] = V3(at),
                ["dof"] = FrameSolver.DofName(mech.Dof),
                ["elements"] = new JsonArray([.. mech.Elements.Select(k => (JsonNode)p.Elements[k].Id)]),
                ["sources"] = new JsonArray([.. mech.Elements.Select(k => p.Elements[k].SourceId).Distinct().Select(x => (JsonNode)x)]),
                ["names"] = new JsonArray([.. mech.Elements.Select(k => p.Elements[k].Name).Distinct().Select(x => (JsonNode)x)]),
                ["moving"] = new JsonArray([.. mech.Moving.Select(n => new JsonObject { ["node"] = p.NodeIds[n], ["at"] = V3(p.Nodes[n]) })]),
                ["movingElements"] = new JsonArray([.. mech.MovingElements.Select(k => (JsonNode)p.Elements[k].Id)]),
                ["movingNames"] = new JsonArray([.. mech.MovingElements.Select(k => p.Elements[k].Name).Distinct().Select(x => (JsonNode)x)]),
                ["message"] = $"A mechanism at node {p.NodeIds[mech.Node]} ({R(at.X, 3)}, {R(at.Y, 3)}, {R(at.Z, 3)}), {FrameSolver.DofName(mech.Dof)}: nothing holds it" +
                    (mech.Elements.Count > 0 ? " (" + string.Join(", ", mech.Elements.Select(k => p.Elements[k].Name).Distinct().Take(6)) + ")." : " (no bar reaches it)."),
            };
        }
        // Refused bars are reported by their frame's id and its source's id and name, together
        // with the reason they were refused.
        if (Problem.Refused.Count > 0)
            run["refused"] = new JsonArray([.. Problem.Refused.Select(r => new JsonObject
                { ["id"] = r.Frame.Id, ["sourceId"] = r.Frame.Source.SourceId, ["name"] = r.Frame.Source.Name, ["reason"] = r.Reason })]);
        run["notes"] = new JsonArray([.. Notes.Select(n => (JsonNode)n)]);
        return run;
    }

    // ------- a result: one element's quantity, by combination or envelope -------

    // the selection of a `analysis.results`/`analysis.diagram` query, validated: a case, else a combination, else an envelope
    private sealed record Selection(string Kind, string Key, string Name, List<(string Key, string Name, List<(int Case, double Factor)> Terms)> Sets);

    /// <summary>
    /// The query as it arrives. Select decides which of Case, Combination or Envelope counts;
    /// ElementId and ShellId only narrow what Results, Diagram and Contours report.
    /// </summary>
    public sealed record Ask(string? Case, string? Combination, string? Envelope, string? ElementId = null, string? ShellId = null);

    /// <summary>
    /// One set's superposed fields: U holds six freedoms per node in node order, Reactions holds
    /// six components per supported node index, and Elements holds one result per problem element.
    /// </summary>
    private sealed class State
    {
        public required double[] U;
        public required Dictionary<int, double[]> Reactions;
        public required ElementResult[] Elements;
    }

    /// <summary>
    /// Every query entry point starts here, so no result is read from a missing or failed solution;
    /// the message depends on whether a mechanism was found.
    /// </summary>
    private Selection Select(Ask ask)
        => !Ok
            ? throw new CommandException(Solution?.Mechanism is not null
                ? "The analysis met a mechanism: analysis.run says where."
                : "The analysis did not run: analysis.run says why.")
            : SelectOutcome(ask.Case, ask.Combination, ask.Envelope);

    // the selection of the ask's case, combination or envelope against this run's cases
    private Selection SelectOutcome(string? caseId, string? combination, string? envelope)
    {
        // The precedence is fixed: a case wins over a combination, which wins over an envelope,
        // and only the first one given is looked at.
        var cases = Solution!.Cases;
        if (caseId is not null)
        {
            // A case is matched by id first and by code second, so "G" finds the case whose code
            // is G when no case has the id "G".
            var c = Report.Cases.FirstOrDefault(x => x.Id == caseId) ?? Report.Cases.FirstOrDefault(x => x.Code == caseId)
                ?? throw new CommandException($"There is no load case „{caseId}”.");
            // A case becomes a single set with the single term (its solution index, 1.0).
            return new("case", c.Id, c.Code, [(c.Id, c.Code, [(cases.FindIndex(x => x.Id == c.Id), 1.0)])]);
        }
        if (combination is not null)
        {
            var c = Combinations.FirstOrDefault(x => x.Key == combination) ?? throw new CommandException($"There is no combination „{combination}”.");
            // Each factor's case is found by id among the solved cases, and a factor whose case is
            // not there (index −1) is dropped from the terms.
            return new("combination", c.Key, c.Name,
                [(c.Key, c.Name, c.Factors.Select(f => (cases.FindIndex(x => x.Id == f.Case.Id), f.Value)).Where(x => x.Item1 >= 0).ToList())]);
        }
        if (envelope is null)
            throw new CommandException("Say a case, a combination or an envelope (uls, sls).");
        // "uls" takes combinations of kind exactly "uls"; "sls" takes every kind starting with
        // "sls", so several SLS kinds fall into one envelope.
        var combos = envelope switch
        {
            "uls" => Combinations.Where(c => c.Kind == "uls").ToList(),
            "sls" => Combinations.Where(c => c.Kind.StartsWith("sls")).ToList(),
            _ => throw new CommandException("An envelope is „uls” or „sls”."),
        };
        // An envelope over zero combinations is refused because the min and max over an empty set
        // are undefined.
        if (combos.Count == 0)
            throw new CommandException("There are no " + envelope.ToUpperInvariant() + " combinations.");
        // Each combination in the envelope becomes its own set, in the order the combinations are
        // stored.
        return new("envelope", envelope, envelope == "uls" ? "ULS envelope" : "SLS envelope",
            [.. combos.Select(c => (c.Key, c.Name, c.Factors.Select(f => (cases.FindIndex(x => x.Id == f.Case.Id), f.Value)).Where(x => x.Item1 >= 0).ToList()))]);
    }

    // the results of a set of (case, factor) terms: the nodes' displacements, the reactions and the elements' results, summed by the factors
    private State Combine(List<(int Case, double Factor)> terms)
    {
        // Every field is the factor-weighted sum of the cases' fields. For terms (G, 1.35) and (Q,
        // 1.5) each displacement is 1.35·uG + 1.5·uQ, and the reactions and element results are
        // summed the same way.
        var cases = Solution!.Cases;
        var problem = Problem.Problem;
        // Six freedoms per node: node n owns entries 6n to 6n+5.
        var u = new double[problem.Nodes.Count * 6];
        var reactions = new Dictionary<int, double[]>();
        foreach (var (ci, f) in terms)
        {
            var c = cases[ci];
            for (var i = 0; i < u.Length; i++)
                u[i] += c.U[i] * f;
            foreach (var (n, r) in c.Reactions)
            {
                // A node gets a reaction if any term's case has one there; a case without a
                // reaction at that node adds nothing.
                if (!reactions.TryGetValue(n, out var acc)) reactions[n] = acc = new double[6];
                for (var d = 0; d < 6; d++) acc[d] += r[d] * f;
            }
        }
        var elements = new ElementResult[problem.Elements.Count];
        // ElementResult.Combine receives element i of each term's case paired with the term's
        // factor.
        for (var i = 0; i < elements.Length; i++)
            elements[i] = ElementResult.Combine(terms.Select(t => (cases[t.Case].Elements[i], t.Factor)));
        return new() { U = u, Reactions = reactions, Elements = elements };
    }

    // the members a selection speaks of: the bar `id` (by its id or its source's), else every bar
    private List<int> ElementsFor(string? id)
    {
        // With no id every member is chosen. An id matches a member's own id or its source's, so a
        // source split into several members gives all of them.
        var members = Problem.Members;
        if (id is null) return [.. Enumerable.Range(0, members.Count)];
        var result = Enumerable.Range(0, members.Count).Where(k => members[k].Id == id || members[k].SourceId == id).ToList();
        return result.Count > 0 ? result : throw new CommandException("That element is not a bar of the analysis.");
    }

    // the piece of member `m` covering its axis position `x`, its element index and the piece's start on the member's axis
    private (FrameElement E, int K, double X0) PieceAt(int m, double x)
    {
        // Takes the first piece whose end reaches x, with 1e-12 of slack for rounding. With pieces
        // [0, 2] and [2, 5], x = 2 lands in the first piece and x = 3.1 in the second; an x past
        // every piece falls to the last one.
        var pieces = Problem.PieceMap[m];
        var pc = pieces.Count == 1 ? pieces[0] : pieces.FirstOrDefault(q => x <= q.X1 + 1e-12) ?? pieces[^1];
        return (Problem.Problem.Elements[pc.Element], pc.Element, pc.X0);
    }

    // a set's section of a member at its axis position `x`
    private Section MemberAt(int m, ElementResult[] els, double x)
    {
        // The section is evaluated at the local distance from the piece's start, and its X is then
        // set back to the position on the member's axis.
        var (e, k, x0) = PieceAt(m, x);
        var s = Stations.At(e, els[k], x - x0);
        s.X = x;
        return s;
    }

    // a set's sections of a member at eleven stations along its axis
    private List<Section> MemberAlong(int m, ElementResult[] els)
    {
        // Stations at tenths of the length: for L = 5 they fall at 0, 0.5, …, 5.
        var lm = Problem.Members[m].L;
        return [.. Enumerable.Range(0, 11).Select(i => MemberAt(m, els, lm * i / 10))];
    }

    // a set's extremes of a member per component, their positions on the member's axis
    private Extreme[]? MemberExtremes(int m, ElementResult[] els)
    {
        // The first piece seeds the result and the later pieces only replace a component's bound
        // that they beat strictly, so on a tie the earlier piece's position stays. Positions are
        // shifted by each piece's start onto the member's axis. The result is null only for a
        // member without pieces.
        Extreme[]? all = null;
        foreach (var pc in Problem.PieceMap[m])
        {
            var e = Stations.Extremes(Problem.Problem.Elements[pc.Element], els[pc.Element]);
            if (all is null)
            {
                all = [.. e.Select(x => x with { XMax = x.XMax + pc.X0, XMin = x.XMin + pc.X0 })];
                continue;
            }
            for (var d = 0; d < 6; d++)
            {
                if (e[d].Max > all[d].Max) { all[d].Max = e[d].Max; all[d].XMax = e[d].XMax + pc.X0; }
                if (e[d].Min < all[d].Min) { all[d].Min = e[d].Min; all[d].XMin = e[d].XMin + pc.X0; }
            }
        }
        return all;
    }

    // where a member's diagram can jump: its pieces' breaks, on the member's axis
    private List<double> MemberBreaks(int m, ElementResult[] els)
        => [.. Problem.PieceMap[m].SelectMany(pc => Stations.Breaks(Problem.Problem.Elements[pc.Element], els[pc.Element]).Select(b => b + pc.X0)).Distinct().Order()];

    // a case's displacement of a member at its axis position `x`, in the member's local axes
    public (double X, double Y, double Z) MemberDeflection(int member, int caseIndex, double x)
        => MemberDeflection(member, Solution!.Cases[caseIndex].Elements, x);

    /// <summary>
    /// The returned displacement is in the member's local axes and is evaluated at the distance
    /// into the piece that covers x.
    /// </summary>
    private (double X, double Y, double Z) MemberDeflection(int m, ElementResult[] els, double x)
    {
        var (e, k, x0) = PieceAt(m, x);
        return Stations.Deflection(e, els[k], x - x0);
    }

    // a set's end displacements of a member in its local axes: the first piece's start and the last piece's end
    private double[] MemberEnds(int m, ElementResult[] els)
    {
        // Takes entries 0 to 5 of the first piece's local end vector (the start node) and entries
        // 6 to 11 of the last piece's (the end node). Entries 1, 2, 7 and 8 are the transverse end
        // displacements that the chord in Results uses.
        var pieces = Problem.PieceMap[m];
        var (a, b) = (els[pieces[0].Element].ULocal, els[pieces[^1].Element].ULocal);
        var result = new List<double>();
        result.AddRange(a.Take(6));
        result.AddRange(b.Skip(6).Take(6));
        return [.. result];
    }

    // `analysis.results`: the nodes' displacements and the reactions; the bars' forces and moments at eleven stations, their extremes and their deflection from the chord; the shells' extremes; the model's maxima. One case or combination gives values, an envelope their bounds over the combinations.
    public static JsonObject Results(IQueryContext q, JsonObject a)
        => Of(q).Results(new((string?)a["case"], (string?)a["combination"], (string?)a["envelope"], (string?)a["elementId"], (string?)a["shellId"]));

    /// <summary>
    /// Fields are gathered over every set and then either written as they are (one set) or as min
    /// and max (an envelope); the model maxima are tracked while the bars and nodes are walked.
    /// </summary>
    public JsonObject Results(Ask ask)
    {
        var sel = Select(ask);
        var p = Problem.Problem;
        var ms = Problem.Members;
        // `elementId` asks one bar; `shellId` alone asks one shell and no bars; neither asks the whole model
        var shellOnly = ask.ShellId is not null && ask.ElementId is null;
        var memberIndices = shellOnly ? [] : ElementsFor(ask.ElementId);
        // The whole model lists every bar's end nodes, one bar lists its two ends, a shell-only
        // query lists none. Nodes that belong only to shells never appear here.
        var nodes = (shellOnly
                ? []
                : ask.ElementId is null ? ms.SelectMany(e => new[] { e.I, e.J }) : memberIndices.SelectMany(k => new[] { ms[k].I, ms[k].J }))
            .Distinct().OrderBy(n => n).ToList();
        // One state per set: a case or a combination gives one, an envelope one per combination.
        var states = sel.Sets.Select(s => Combine(s.Terms)).ToList();
        var result = new JsonObject
        {
            ["kind"] = sel.Kind, ["key"] = sel.Key, ["name"] = sel.Name,
            ["units"] = new JsonObject { ["length"] = "m", ["rotation"] = "rad", ["force"] = "kN", ["moment"] = "kN·m" },
        };
        if (sel.Kind == "envelope")
            result["combinations"] = new JsonArray([.. sel.Sets.Select(s => (JsonNode)s.Key)]);
        // the nodes' displacements (and the biggest one)
        var nodeArr = new JsonArray();
        (string Id, double Value)? maxD = null;
        foreach (var n in nodes)
        {
            // Each set contributes the six freedoms of node n.
            var ds = states.Select(s => s.U.Skip(n * 6).Take(6).ToArray()).ToList();
            foreach (var d in ds)
            {
                // Only the three translations count towards the biggest displacement: (0.003,
                // 0.004, 0) gives 0.005. For an envelope it is taken over every combination.
                var m = Math.Sqrt(d[0] * d[0] + d[1] * d[1] + d[2] * d[2]);
                if (maxD is null || m > maxD.Value.Value) maxD = (p.NodeIds[n], m);
            }
            var node = new JsonObject { ["id"] = p.NodeIds[n], ["at"] = V3(p.Nodes[n]) };
            if (sel.Kind == "envelope")
            {
                // Displacements keep nine decimals, since millimetre-scale values in metres would
                // otherwise lose their digits.
                node["min"] = Arr(Enumerable.Range(0, 6).Select(d => ds.Min(x => x[d])), 9);
                node["max"] = Arr(Enumerable.Range(0, 6).Select(d => ds.Max(x => x[d])), 9);
            }
            else
                node["d"] = Arr(ds[0], 9);
            nodeArr.Add(node);
        }
        result["nodes"] = nodeArr;
        // Reactions are filtered to the listed nodes only when a bar or a shell was asked; the
        // whole-model query lists every supported node.
        var supported = nodes.ToHashSet();
        var reactArr = new JsonArray();
        foreach (var n in states.SelectMany(s => s.Reactions.Keys).Distinct().OrderBy(n => n))
        {
            if ((ask.ElementId is not null || shellOnly) && !supported.Contains(n)) continue;
            // A set without a reaction at this node contributes zeros, so an envelope's bound
            // there can be 0.
            var rs = states.Select(s => s.Reactions.TryGetValue(n, out var r) ? r : new double[6]).ToList();
            var o = new JsonObject { ["node"] = p.NodeIds[n], ["at"] = V3(p.Nodes[n]) };
            if (sel.Kind == "envelope")
            {
                o["min"] = Arr(Enumerable.Range(0, 6).Select(d => rs.Min(x => x[d])));
                o["max"] = Arr(Enumerable.Range(0, 6).Select(d => rs.Max(x => x[d])));
            }
            else
                o["f"] = Arr(rs[0]);
            reactArr.Add(o);
        }
        result["reactions"] = reactArr;
        // the bars: eleven stations along the bar, each component's extremes, the deflection from the chord
        var frames = new JsonArray();
        (string Id, double X, double Value)? maxDef = null;
        var exMax = new (string Id, double X, double Value)?[6];
        var exMin = new (string Id, double X, double Value)?[6];
        foreach (var k in memberIndices)
        {
            var e = ms[k];
            var o = new JsonObject { ["id"] = e.Id, ["sourceId"] = e.SourceId, ["name"] = e.Name, ["length"] = R(e.L) };
            // For each set the member's eleven station sections. An envelope writes each component
            // as [min, max] over the sets at the same station.
            var packs = states.Select(s => MemberAlong(k, s.Elements)).ToList();
            var stations = new JsonArray();
            for (var i = 0; i < 11; i++)
            {
                // Station positions depend only on the member's length, so the first set's x holds
                // for every set.
                var station = new JsonObject { ["x"] = R(packs[0][i].X) };
                for (var d = 0; d < 6; d++)
                    station[Section.Names[d]] = sel.Kind == "envelope"
                        ? new JsonArray(R(packs.Min(st => st[i][d])), R(packs.Max(st => st[i][d])))
                        : R(packs[0][i][d]);
                stations.Add(station);
            }
            o["stations"] = stations;
            var ext = new JsonObject();
            var exts = states.Select(s => MemberExtremes(k, s.Elements)).ToList();
            for (var d = 0; d < 6; d++)
            {
                // hi is the set whose maximum of component d is largest and lo the set whose
                // minimum is smallest, so for an envelope the max and min can come from different
                // combinations.
                var hi = exts.MaxBy(x => x[d].Max)![d];
                var lo = exts.MinBy(x => x[d].Min)![d];
                ext[Section.Names[d]] = new JsonObject
                {
                    ["max"] = R(hi.Max), ["xMax"] = R(hi.XMax),
                    ["min"] = R(lo.Min), ["xMin"] = R(lo.XMin),
                };
                // Model-wide bounds per component, each with its bar and its position along it; a
                // strict comparison keeps the first bar on a tie.
                if (exMax[d] is null || hi.Max > exMax[d]!.Value.Value) exMax[d] = (e.Id, hi.XMax, hi.Max);
                if (exMin[d] is null || lo.Min < exMin[d]!.Value.Value) exMin[d] = (e.Id, lo.XMin, lo.Min);
            }
            o["extremes"] = ext;
            // the deflection: the biggest transverse displacement from the chord between the member's ends, at 21 points, over every set
            var defX = 0.0;
            // The search starts from zero, so a member that stays straight in every set reports a
            // deflection of 0 at x = 0.
            var defBest = 0.0;
            foreach (var s in states)
                for (var i = 0; i <= 20; i++)
                {
                    var x = e.L * i / 20;
                    var (_, uy, uz) = MemberDeflection(k, s.Elements, x);
                    var ends = MemberEnds(k, s.Elements);
                    var t = x / e.L;
                    var dy = uy - (ends[1] + (ends[7] - ends[1]) * t);
                    var dz = uz - (ends[2] + (ends[8] - ends[2]) * t);
                    var dv = Math.Sqrt(dy * dy + dz * dz);
                    if (dv > defBest) (defBest, defX) = (dv, x);
                }
            o["deflection"] = new JsonObject { ["max"] = R(defBest, 9), ["x"] = R(defX) };
            // The biggest member deflection of the model, with the bar's id and its position along
            // it.
            if (maxDef is null || defBest > maxDef.Value.Value) maxDef = (e.Id, defX, defBest);
            frames.Add(o);
        }
        result["frames"] = frames;
        // the model's extremes: the biggest displacement, the biggest deflection and each component's bounds with their bar and station
        var maxima = new JsonObject();
        // Displacement and deflection maxima are written only when a node or a bar was walked, and
        // the component bounds only when both of a component's bounds were found.
        if (maxD is not null) maxima["displacement"] = new JsonObject { ["node"] = maxD.Value.Id, ["value"] = R(maxD.Value.Value, 9) };
        if (maxDef is not null) maxima["deflection"] = new JsonObject { ["frame"] = maxDef.Value.Id, ["x"] = R(maxDef.Value.X), ["value"] = R(maxDef.Value.Value, 9) };
        for (var d = 0; d < 6; d++)
            if (exMax[d] is not null && exMin[d] is not null)
                maxima[Section.Names[d]] = new JsonObject
                {
                    ["max"] = new JsonObject { ["frame"] = exMax[d]!.Value.Id, ["x"] = R(exMax[d]!.Value.X), ["value"] = R(exMax[d]!.Value.Value) },
                    ["min"] = new JsonObject { ["frame"] = exMin[d]!.Value.Id, ["x"] = R(exMin[d]!.Value.X), ["value"] = R(exMin[d]!.Value.Value) },
                };
        // the shells
        if (p.Shells.Count > 0 && (ask.ElementId is null || ask.ShellId is not null))
        {
            // ShellResults works over the same selection's sets; its shell maxima are merged into
            // the maxima object under their own names.
            var (shellArr, shellMaxima) = ShellResults(sel, ask.ShellId);
            result["shells"] = shellArr;
            foreach (var (name, value) in shellMaxima) maxima[name] = value;
        }
        result["maxima"] = maxima;
        return result;
    }

    // ------ `analysis.diagram`: one quantity's diagram over the model's bars ------

    // the quantities a diagram can show: the bar's section components (`Section.Names`), then the deformed shape; the shell quantities are `analysis.contours`'
    public static readonly string[] Quantities = [.. Section.Names, "deformed"];
    /// <summary>
    /// The order here is the order of the per-node values and the per-quantity extremes in the
    /// shell outputs; "w" is the normal displacement and has no force index.
    /// </summary>
    public static readonly string[] ShellQuantities = ["w", "mx", "my", "mxy", "nx", "ny", "nxy", "vx", "vy"];
    // the unit of a shell quantity: w (m), moments (kN·m/m), forces (kN/m)
    public static string ShellUnit(string q) => q == "w" ? "m" : q[0] == 'm' ? "kN·m/m" : "kN/m";

    /// <summary>
    /// A scale counts only when it reads as a finite number; anything else leaves the automatic
    /// scale in force.
    /// </summary>
    public static JsonObject Diagram(IQueryContext q, JsonObject a)
    {
        var run = Of(q);
        var ask = new Ask((string?)a["case"], (string?)a["combination"], (string?)a["envelope"], ElementId: (string?)a["elementId"]);
        var quantity = (string?)a["quantity"];
        return run.Diagram(ask, quantity, a["scale"] is { } ss && Zensaren.Model.Json.Number(ss) is { } sv && double.IsFinite(sv) ? sv : null);
    }

    /// <summary>
    /// Validates the quantity against Quantities before any state is built.
    /// </summary>
    public JsonObject Diagram(Ask ask, string? quantityArg, double? scaleArg)
    {
        var sel = Select(ask);
        var quantity = quantityArg ?? throw new CommandException("Say the quantity: " + string.Join(", ", Quantities) + ".");
        if (!Quantities.Contains(quantity))
            throw new CommandException($"„{quantity}” is not a quantity: one of {string.Join(", ", Quantities)}.");
        var p = Problem.Problem;
        // A diagram for one bar still scales against the whole model's extent, but only against
        // that bar's values.
        var memberIndices = ElementsFor(ask.ElementId);
        var states = sel.Sets.Select(s => Combine(s.Terms)).ToList();
        var envelope = sel.Kind == "envelope";
        // the model's extent (the members' ends and the shells' nodes), at least 1; an explicit `scale` wins over the automatic one
        var pts = Problem.Members.SelectMany(e => new[] { e.Pi, e.Pj }).Concat(p.Shells.SelectMany(s => s.Nodes.Select(n => p.Nodes[n]))).ToList();
        // The extent is the diagonal of the bounding box of the bar ends and shell nodes. A 10 × 4
        // × 3 m box gives √125 ≈ 11.18, and the result is never less than 1.
        var extent = pts.Count == 0
            ? 1.0
            : Math.Max((new Vec3(pts.Max(x => x.X), pts.Max(x => x.Y), pts.Max(x => x.Z)) - new Vec3(pts.Min(x => x.X), pts.Min(x => x.Y), pts.Min(x => x.Z))).Length, 1);
        var polylines = new JsonArray();
        var scale = scaleArg;
        // The deformed shape samples 21 points per member for each set and returns straight away;
        // the branch below handles only section components.
        if (quantity == "deformed")
        {
            const string unit = "m";
            var maxU = 0.0;
            // Curves are keyed by (set index, member index), so an envelope draws one deformed
            // polyline per combination.
            var curves = new Dictionary<(int Set, int Frame), List<(double X, double Ux, double Uy, double Uz)>>();
            for (var st = 0; st < states.Count; st++)
                foreach (var k in memberIndices)
                {
                    var e = Problem.Members[k];
                    var c = new List<(double X, double Ux, double Uy, double Uz)>();
                    for (var i = 0; i <= 20; i++)
                    {
                        var x = e.L * i / 20;
                        var (ux, uy, uz) = MemberDeflection(k, states[st].Elements, x);
                        c.Add((x, ux, uy, uz));
                        // maxU is the largest translation over every member, point and set, and it
                        // drives the automatic scale.
                        maxU = Math.Max(maxU, Math.Sqrt(ux * ux + uy * uy + uz * uz));
                    }
                    curves[(st, k)] = c;
                }
            // The largest displacement is drawn at 5% of the extent: with an extent of 11.18 and
            // maxU 0.02 m, s ≈ 27.95. The scale is 1 when nothing moved.
            var s = scale ?? (maxU > 1e-15 ? 0.05 * extent / maxU : 1);
            foreach (var ((st, k), cs) in curves)
            {
                var e = Problem.Members[k];
                JsonObject o = new() { ["frame"] = e.Id, ["sourceId"] = e.SourceId, ["base"] = new JsonArray(V3(e.Pi), V3(e.Pj)) };
                // Each point is the undeformed point on the axis plus the local displacement
                // turned to global through the member's axes Ex, Ey and Ez, scaled by s.
                o["points"] = new JsonArray([.. cs.Select(x => V3(e.Pi + e.Ex * x.X + (e.Ex * x.Ux + e.Ey * x.Uy + e.Ez * x.Uz) * s))]);
                o["values"] = Arr(cs.Select(x => Math.Sqrt(x.Ux * x.Ux + x.Uy * x.Uy + x.Uz * x.Uz)), 9);
                if (envelope) o["combination"] = sel.Sets[st].Key;
                polylines.Add(o);
            }
            return new()
            {
                ["kind"] = sel.Kind, ["key"] = sel.Key, ["quantity"] = quantity, ["unit"] = unit,
                ["scale"] = s, ["max"] = R(maxU, 9),
                ["polylines"] = polylines,
            };
        }
        // The quantity is known to be a section component here, so IndexOf gives its position
        // among Section.Names.
        var comp = Section.IndexOf(quantity);
        // Components 0 to 2 are forces and 3 to 5 moments.
        var unitU = comp is 0 or 1 or 2 ? "kN" : "kN·m";
        // the force or moment at 21 stations along each member, plus either side of its breaks and at its extremes, bounded over the sets
        var curvesU = new Dictionary<int, (List<double> Xs, List<double> Lo, List<double> Hi)>();
        var maxV = 0.0;
        foreach (var k in memberIndices)
        {
            var e = Problem.Members[k];
            var xs = new List<double>();
            // Besides the 21 regular stations, each break is sampled Balanced (1e-6 m) to either
            // side and clamped to [0, L]. A break at 2.0 adds 1.999999 and 2.000001, so a jump is
            // drawn as a near-vertical step. Each set's extreme positions are added as well, so
            // peaks are not cut off between stations.
            for (var i = 0; i <= 20; i++) xs.Add(e.L * i / 20);
            foreach (var st in states)
            {
                foreach (var b in MemberBreaks(k, st.Elements)) { xs.Add(Math.Max(0, b - Balanced)); xs.Add(Math.Min(e.L, b + Balanced)); }
                foreach (var m in MemberExtremes(k, st.Elements)!) { xs.Add(m.XMax); xs.Add(m.XMin); }
            }
            // Exact duplicates are removed and the positions sorted, so the polyline runs along
            // the axis.
            xs = xs.Distinct().OrderBy(x => x).ToList();
            List<double> lo = [], hi = [];
            foreach (var x in xs)
            {
                // Each position is evaluated for each set; with a single set lo and hi are the
                // same list.
                var vs = states.Select(s => MemberAt(k, s.Elements, x)[comp]).ToList();
                lo.Add(vs.Min());
                hi.Add(vs.Max());
                // maxV is the largest absolute value anywhere, so negative peaks count for the
                // scale too.
                maxV = Math.Max(maxV, Math.Max(Math.Abs(vs.Min()), Math.Abs(vs.Max())));
            }
            curvesU[k] = (xs, lo, hi);
        }
        // the scale over the model's biggest value (an explicit `scale` wins)
        scale = scale ?? (maxV > 1e-12 ? 0.1 * extent / maxV : 1);
        // one polyline per member, drawn along the component's local direction; an envelope's bounds as two
        foreach (var k in memberIndices)
        {
            // The automatic scale draws the largest value at 10% of the extent: an extent of 11.18
            // and 250 kN·m give about 0.00447 m per kN·m, so the peak stands 1.118 m off the bar.
            var e = Problem.Members[k];
            // The offset direction depends on the component: 5 is drawn along −Ey, 2 and 4 along
            // Ez, and the rest along Ey.
            var dir = comp switch { 5 => -e.Ey, 2 or 4 => e.Ez, _ => e.Ey };
            var (xs, lo, hi) = curvesU[k];
            // Without an envelope a single polyline with no bound is drawn from hi, which then
            // equals lo.
            if (envelope) Add(hi, "max"); else Add(hi, null);
            if (envelope) Add(lo, "min");

            // The local function captures this member's e, xs and dir, so it writes the polyline
            // for the current member only.
            void Add(List<double> vs, string? bound)
            {
                JsonObject o = new()
                {
                    ["frame"] = e.Id,
                    ["sourceId"] = e.SourceId,
                    ["base"] = new JsonArray(V3(e.Pi), V3(e.Pj)),
                    ["points"] = new JsonArray([.. xs.Select((x, i) => V3(e.Pi + e.Ex * x + dir * (vs[i] * scale.Value)))]),
                    ["values"] = Arr(vs),
                };
                if (bound is not null) o["bound"] = bound;
                polylines.Add(o);
            }
        }
        return new()
        {
            ["kind"] = sel.Kind, ["key"] = sel.Key, ["quantity"] = quantity, ["unit"] = unitU,
            ["scale"] = scale, ["max"] = R(maxV), ["polylines"] = polylines,
        };
    }

    // a shell force by its wire spelling, as the index into a node's forces
    private static int ForceIndex(string q) => q switch { "nx" => 0, "ny" => 1, "nxy" => 2, "mx" => 3, "my" => 4, "mxy" => 5, "vx" => 6, "vy" => 7, _ => -1 };

    // the shells' (surface, node) keys in mesh order, and each surface's positions among them
    private (string Group, int Node)[] Keys()
    {
        // Each (surface, node) pair appears once, in the order the shell elements list them. A
        // node shared by two elements of one surface is kept once, while a node on the edge of two
        // surfaces gets a key for each, so each surface keeps its own values there.
        if (_keys is not null) return _keys;
        var list = new List<(string Group, int Node)>();
        var seen = new HashSet<(string, int)>();
        foreach (var s in Problem.Problem.Shells)
            foreach (var n in s.Nodes)
                if (seen.Add((s.Group ?? "", n)))
                    list.Add((s.Group ?? "", n));
        // Built together with the keys, since ShellResults reads each surface's positions from it.
        _bySurface = list.Select((k, i) => (k.Group, Index: i)).GroupBy(x => x.Group).ToDictionary(g => g.Key, g => g.Select(x => x.Index).ToList());
        return _keys = [.. list];
    }

    // a case's recovered nodal shell forces by the keys' order, kept once computed
    private ShellForces[] CaseNodal(int ci)
    {
        // The lock covers the lazy keys, the array allocation and the per-case fill, so each
        // case's forces are recovered once and stored once.
        lock (_gate)
        {
            var keys = Keys();
            // Sized by the number of solved cases, since ci is a solution case index.
            _perCase ??= new ShellForces[Solution!.Cases.Count][];
            if (_perCase[ci] is { } done) return done;
            // The recovered forces are looked up by (surface, node), and a key without a recovered
            // value stays at default, which is zero forces.
            var recovered = ShellSmoothing.Recovered(Problem.Problem, Solution!.Cases[ci]);
            var forces = new ShellForces[keys.Length];
            for (var i = 0; i < keys.Length; i++)
                forces[i] = recovered.TryGetValue(keys[i], out var f) ? f : default;
            return _perCase[ci] = forces;
        }
    }

    // a set's nodal shell forces and its displacement along each surface's normal, summed by the factors, by the keys' order
    private (ShellForces[] Forces, double[] Normal) SetNodal(List<(int Case, double Factor)> terms)
    {
        // The forces are summed by the factors just as Combine sums the bar fields. The normal
        // displacement is the dot product of the node's three translations with the surface's
        // normal, also summed by the factors.
        var keys = Keys();
        var sum = new ShellForces[keys.Length];
        var normal = new double[keys.Length];
        foreach (var (ci, f) in terms)
        {
            var ns = CaseNodal(ci);
            var u = Solution!.Cases[ci].U;
            for (var i = 0; i < keys.Length; i++)
            {
                sum[i] += ns[i] * f;
                // A group not among the surfaces, such as the "" of ungrouped shells, uses the
                // global Z axis. With normal (0, 0, 1), w is the node's uz.
                var normalOf = Problem.Surfaces.TryGetValue(keys[i].Group, out var s) ? s.Normal : Vec3.UnitZ;
                var at = keys[i].Node * 6;
                normal[i] += (u[at] * normalOf.X + u[at + 1] * normalOf.Y + u[at + 2] * normalOf.Z) * f;
            }
        }
        return (sum, normal);
    }

    // a shell quantity of a node: "w" is the displacement along the normal, the others its forces
    private static double Value(string q, ShellForces f, double w) => q == "w" ? w : f[ForceIndex(q)];

    // the surfaces a selection speaks of: the shell `id` (by its id or its source's), else every one; ascending by name
    private IEnumerable<string> SurfacesFor(string? id)
    {
        // Surfaces are sorted by name and then by key, both ordinal, so equal names still come in
        // a stable order.
        var order = Problem.Surfaces.Keys.OrderBy(k => Problem.Surfaces[k].Name, StringComparer.Ordinal).ThenBy(k => k, StringComparer.Ordinal).ToList();
        if (id is null) return order;
        // A shell id matches a surface's own key or its source, so a source meshed into several
        // surfaces gives all of them.
        var result = order.Where(k => k == id || Problem.Surfaces[k].Source == id).ToList();
        return result.Count > 0 ? result : throw new CommandException("That element is not a shell of the analysis.");
    }

    // the shells' extremes per quantity with where they are; for one shell also its nodes' values and its elements' centre forces; the model's bounds per quantity under "shells"
    private (JsonArray Shells, List<(string Name, JsonNode Value)> ShellMaxima) ShellResults(Selection sel, string? shellId)
    {
        // Each set's nodal forces and normal displacements are computed once and reused for every
        // surface and quantity.
        var p = Problem.Problem;
        var keys = Keys();
        var sets = sel.Sets.Select(s => SetNodal(s.Terms)).ToList();
        var envelope = sel.Kind == "envelope";
        var arr = new JsonArray();
        var bounds = new Dictionary<string, ((string Group, double Value, int Node) A, (string Group, double Value, int Node) B)>();
        foreach (var g in SurfacesFor(shellId))
        {
            var s = Problem.Surfaces[g];
            // A surface whose key has no shell nodes has nothing to report and is skipped.
            if (!_bySurface!.TryGetValue(g, out var idx)) continue;
            var extremes = new JsonObject();
            foreach (var q in ShellQuantities)
            {
                // Each quantity's highest and lowest value over every set and every node of the
                // surface, with the node where it occurs.
                var (hi, hn, lo, ln) = (double.NegativeInfinity, -1, double.PositiveInfinity, -1);
                foreach (var (f, w) in sets)
                    foreach (var i in idx)
                    {
                        var v = Value(q, f[i], w[i]);
                        if (v > hi) (hi, hn) = (v, keys[i].Node);
                        if (v < lo) (lo, ln) = (v, keys[i].Node);
                    }
                extremes[q] = new JsonObject
                {
                    ["max"] = R(hi, q == "w" ? 9 : 6), ["atMax"] = V3(p.Nodes[hn]),
                    ["min"] = R(lo, q == "w" ? 9 : 6), ["atMin"] = V3(p.Nodes[ln]),
                };
                // Bounds across surfaces start as infinite sentinels and are replaced only by
                // strictly larger or smaller values, so the first surface reached keeps a tie.
                if (!bounds.TryGetValue(q, out var b))
                    b = ((g, double.NegativeInfinity, -1), (g, double.PositiveInfinity, -1));
                if (hi > b.A.Value) b.A = (g, hi, hn);
                if (lo < b.B.Value) b.B = (g, lo, ln);
                bounds[q] = b;
            }
            var o = new JsonObject
            {
                ["id"] = g, ["sourceId"] = s.Source, ["name"] = s.Name, ["kind"] = s.Kind,
                ["normal"] = V3(s.Normal),
                ["thickness"] = p.Shells.FirstOrDefault(sh => sh.Group == g)?.Thickness,
                ["extremes"] = extremes,
            };
            // Only a single shell query adds the per-node values and the per-element centre
            // forces, to keep whole-model replies short.
            if (shellId is not null)
            {
                o["nodes"] = new JsonArray([.. idx.Select(k => new JsonObject
                {
                    ["node"] = p.NodeIds[keys[k].Node], ["at"] = V3(p.Nodes[keys[k].Node]),
                    ["values"] = new JsonObject(ShellQuantities.Select(q => KeyValuePair.Create(q, envelope
                        ? (JsonNode)new JsonArray(R(sets.Min(x => Value(q, x.Forces[k], x.Normal[k])), 9), R(sets.Max(x => Value(q, x.Forces[k], x.Normal[k])), 9))
                        : R(Value(q, sets[0].Forces[k], sets[0].Normal[k]), 9))))
                })]);
                // For each set a dictionary from this surface's shell element indices to their
                // results, combined by the set's factors from each case's shell results.
                var shellStates = sel.Sets.Select(set => Enumerable.Range(0, p.Shells.Count).Where(k => p.Shells[k].Group == g)
                    .ToDictionary(k => k, k => ShellResult.Combine(set.Terms.Select(t => (Solution!.Cases[t.Case].Shells[k], t.Factor))))).ToList();
                o["elements"] = new JsonArray([.. shellStates[0].Keys.Select(k => new JsonObject
                {
                    ["id"] = p.Shells[k].Id,
                    ["centre"] = V3(p.Shells[k].Nodes.Aggregate(Vec3.Zero, (a, n) => a + p.Nodes[n]) * (1.0 / p.Shells[k].Count)),
                    ["values"] = new JsonObject(ShellQuantities.Where(q => q != "w").Select(q => KeyValuePair.Create(q, envelope
                        ? (JsonNode)new JsonArray(R(shellStates.Min(x => x[k].Centre[ForceIndex(q)])), R(shellStates.Max(x => x[k].Centre[ForceIndex(q)])))
                        : R(shellStates[0][k].Centre[ForceIndex(q)]))))
                })]);
            }
            arr.Add(o);
        }
        var shellMaxima = new JsonObject();
        // A quantity whose bound never took a node (sentinel −1) is left out.
        foreach (var (name, (a, b)) in bounds)
            if (a.Node >= 0)
                shellMaxima[name] = new JsonObject
                {
                    ["max"] = new JsonObject { ["surface"] = a.Group, ["sourceId"] = Problem.Surfaces[a.Group].Source, ["value"] = R(a.Value, 9), ["at"] = V3(p.Nodes[a.Node]) },
                    ["min"] = new JsonObject { ["surface"] = b.Group, ["sourceId"] = Problem.Surfaces[b.Group].Source, ["value"] = R(b.Value, 9), ["at"] = V3(p.Nodes[b.Node]) },
                };
        // Returned as a list of named entries so Results can merge it into its maxima object; here
        // it holds the single "shells" entry.
        return (arr, [("shells", shellMaxima)]);
    }

    // `analysis.contours`: a shell quantity's field per surface, as the surface's own mesh: positions (triples), faces (four node indices each, a triangle's last corner repeated), and per node its value; an envelope gives its bounds instead
    public static JsonObject Contours(IQueryContext q, JsonObject a)
        => Of(q).Contours(new((string?)a["case"], (string?)a["combination"], (string?)a["envelope"], ShellId: (string?)a["shellId"]), (string?)a["quantity"]);

    /// <summary>
    /// Each selected surface gets its own mesh with renumbered nodes, so a client can draw it
    /// without the global node numbering.
    /// </summary>
    public JsonObject Contours(Ask ask, string? quantity)
    {
        var sel = Select(ask);
        if (quantity is null || !ShellQuantities.Contains(quantity))
            throw new CommandException("Say the quantity: one of " + string.Join(", ", ShellQuantities) + ".");
        var p = Problem.Problem;
        var result = new JsonObject { ["kind"] = sel.Kind, ["key"] = sel.Key, ["quantity"] = quantity, ["unit"] = ShellUnit(quantity) };
        // A model without shells returns empty surfaces and a range of 0 to 0 rather than infinite
        // bounds.
        if (p.Shells.Count == 0)
        {
            result["surfaces"] = new JsonArray();
            result["min"] = 0;
            result["max"] = 0;
            return result;
        }
        var keys = Keys();
        // Maps each (surface, node) key to its position in the keys, where the set arrays hold its
        // values.
        var index = new Dictionary<(string, int), int>();
        for (var i = 0; i < keys.Length; i++) index[keys[i]] = i;
        var sets = sel.Sets.Select(s => SetNodal(s.Terms)).ToList();
        var envelope = sel.Kind == "envelope";
        // "w" keeps nine decimals, as a normal displacement is small in metres, and the forces
        // keep four.
        var digits = quantity == "w" ? 9 : 4;
        var min = double.PositiveInfinity;
        var max = double.NegativeInfinity;
        var surfaces = new JsonArray();
        // Shell elements grouped by surface key, with ungrouped ones under "", matching how Keys
        // names them.
        var byGroup = p.Shells.GroupBy(s => s.Group ?? "").ToDictionary(g => g.Key, g => g.ToList());
        foreach (var g in SurfacesFor(ask.ShellId))
        {
            var s = Problem.Surfaces[g];
            if (!byGroup.TryGetValue(g, out var grouped)) continue;
            // the surface's own mesh: its nodes renumbered, four indices per element (a triangle's last corner repeated)
            var local = new Dictionary<int, int>();
            var positions = new JsonArray();
            var cells = new JsonArray();
            List<int> nodes = [];
            foreach (var e in grouped)
            {
                // Nodes are numbered in the order they are first seen within the surface. Elements
                // [12, 40, 41, 13] and then [40, 55, 41] give cells 0,1,2,3 and 1,4,2, the second
                // padded to 1,4,2,2; positions grow by three coordinates per new node.
                var cell = e.Nodes.Select(n =>
                {
                    if (local.TryGetValue(n, out var li)) return li;
                    local[n] = nodes.Count;
                    nodes.Add(n);
                    var v = p.Nodes[n];
                    positions.Add(R(v.X, 4));
                    positions.Add(R(v.Y, 4));
                    positions.Add(R(v.Z, 4));
                    return nodes.Count - 1;
                }).ToArray();
                foreach (var i in cell) cells.Add(i);
                if (cell.Length == 3) cells.Add(cell[2]);
            }
            var lo = new double[nodes.Count];
            var hi = new double[nodes.Count];
            for (var i = 0; i < nodes.Count; i++)
            {
                // The key is always present, since Keys drew its pairs from the same shell
                // elements and group names.
                var k = index[(g, nodes[i])];
                var vs = sets.Select(x => Value(quantity, x.Forces[k], x.Normal[k])).ToList();
                (lo[i], hi[i]) = (vs.Min(), vs.Max());
                min = Math.Min(min, lo[i]);
                max = Math.Max(max, hi[i]);
            }
            JsonObject face = new()
            {
                ["id"] = g, ["sourceId"] = s.Source, ["name"] = s.Name, ["kind"] = s.Kind, ["normal"] = V3(s.Normal),
                ["thickness"] = grouped[0].Thickness,
                ["positions"] = positions, ["faces"] = cells,
            };
            // Without an envelope there is only one set, so hi equals lo and is written as the
            // values.
            if (envelope) { face["min"] = Arr(lo, digits); face["max"] = Arr(hi, digits); } else face["values"] = Arr(hi, digits);
            surfaces.Add(face);
        }
        // The bounds stay infinite when no surface contributed a node, as with a shell id whose
        // surfaces all lacked elements; they are written as 0 then.
        result["min"] = double.IsFinite(min) ? R(min, digits) : 0;
        result["max"] = double.IsFinite(max) ? R(max, digits) : 0;
        result["surfaces"] = surfaces;
        return result;
    }
}
