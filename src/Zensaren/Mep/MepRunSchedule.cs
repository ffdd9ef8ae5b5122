using Zensaren.Platform;

namespace Zensaren.Mep;

/// <summary>The run schedule: every run by system, with its material, size and length (both lines of a pair).</summary>
public sealed class MepRunSchedule : IScheduleSource
{
    public string Kind => "mepRuns";
    public string Label => "MEP run schedule";

    public ScheduleGrid Grid(IQueryContext q)
    {
        var m = q.Model;
        List<IReadOnlyList<string>> rows = [.. Systems.All(m).SelectMany(s => Runs.Of(m, s.Id).Select(r =>
        {
            var set = Runs.SettingOf(m, r);
            var length = Runs.Quantities(r, new ElementGeometry([]), m).First().Quantities.First(x => x.Name == "PipeLength").Value;
            return (IReadOnlyList<string>)[s.Name, r.Name, RunMaterials.Of(set.Service, set.Material).Label,
                MepEquipmentSchedule.N(set.Size * 1000), MepEquipmentSchedule.N(length)];
        }))];
        return new(Label, ["System", "Name", "Material", "Size (mm)", "Length (m)"], rows);
    }
}
