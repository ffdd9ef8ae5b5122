using Zensaren.Analysis.Solver;
using Zensaren.Model;
using Zensaren.Platform;
using Zensaren.Platform.Analysis;

namespace Zensaren.Analysis;

/// <summary>Today's loads: the analytical model they act on, the project's load cases, the actions
/// in each, and the case the members' own weight goes into (the first permanent case whose source
/// is the dead load).</summary>
public sealed class LoadsReport
{
    public required AnalyticalModel Model { get; init; }
    public required IReadOnlyList<LoadCase> Cases { get; init; }
    public LoadCase? SelfWeightCase { get; init; }
    public required IReadOnlyList<LoadAction> Actions { get; init; }

    public static LoadsReport Compute(IQueryContext q)
    {
        var m = q.Model;
        var cases = LoadCases.All(m).ToList();
        var model = AnalyticalModel.Build(m);
        var self = cases.FirstOrDefault(c => c.Permanent && c.ActionSource == "DEAD_LOAD_G");
        return new LoadsReport { Model = model, Cases = cases, SelfWeightCase = self, Actions = [.. AnalysisModule.Loads(m)] };
    }

    /// <summary>A case that holds nothing: no action in it, and not the self-weight's.</summary>
    public bool Empty(LoadCase c) => c.Id != SelfWeightCase?.Id && !Actions.Any(a => a.CaseId == c.Id);

    /// <summary>The materials' densities (kg/m³), by their structural values.</summary>
    public sealed class Densities(IModelView m)
    {
        private readonly Dictionary<string, double?> _known = [];

        public double? Of(string? materialId)
        {
            if (materialId is null) return null;
            if (!_known.TryGetValue(materialId, out var rho))
                _known[materialId] = rho = m.Get(materialId) is { } e ? StructuralMaterials.Of(m, e).Density?.Value : null;
            return rho;
        }
    }
}
