using Zensaren.Platform;

namespace Zensaren.Mep;

/// <summary>The fire devices: every node of a fire detection or fire water system, with the reach it covers.</summary>
public sealed class FireSchedule : IScheduleSource
{
    public string Kind => "fireDevices";
    public string Label => "Fire devices";

    public ScheduleGrid Grid(IQueryContext q)
    {
        var m = q.Model;
        List<IReadOnlyList<string>> rows = [.. Systems.All(m).Where(s => Systems.Service(s) is "fireAlarm" or "fireWater")
            .SelectMany(s => Nodes.Of(m, s.Id).Select(n => (IReadOnlyList<string>)[s.Name, n.Name, Nodes.RoleOf(n)!.Label,
                Spatial.StoreyOf(m, n.Id)?.Name ?? "", MepEquipmentSchedule.N(Nodes.Coverage(n, Nodes.RoleOf(n)!))]))];
        return new(Label, ["System", "Name", "Device", "Storey", "Reach (m)"], rows);
    }
}
